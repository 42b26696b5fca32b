using System;
using NORTALIN.Web;

namespace NORTALIN.Event
{
    /// <summary>
    /// Критичность.
    /// </summary>
    [Serializable]
    public enum fmEventCrit
    {
        /// <summary>
        /// Критическая.
        /// </summary>
        Critical=0x01,
        /// <summary>
        /// Серьезная
        /// </summary>
        Serious=0x02,
        /// <summary>
        /// Не серьезная
        /// </summary>
        NotSerious=0x03,
        /// <summary>
        /// Информационная
        /// </summary>
        Info=0x04
    }

    /// <summary>
    /// Типы сравнения.
    /// </summary>
    [Serializable]
    public enum fmEventRatio
    {
        /// <summary>
        /// Больше.
        /// </summary>
        Larger=0x01,
        /// <summary>
        /// Меньше.
        /// </summary>
        Less=0x02,
        /// <summary>
        /// РАвно.
        /// </summary>
        Equal=0x03
    }
    /// <summary>
    /// Типы действий событий.
    /// </summary>
    [Serializable]
    public enum fmEventTypeAction
    {
        /// <summary>
        /// SMS
        /// </summary>
        SMS = 0x01,
        /// <summary>
        /// E-mail
        /// </summary>
        Email = 0x02,
        /// <summary>
        /// Терминальная команда.
        /// </summary>
        Command = 0x03
    }
    /// <summary>
    /// Типы рабочего времени.
    /// </summary>
    [Serializable]
    public enum fmEventWorkTime
    {
        /// <summary>
        /// Всегда.
        /// </summary>
        Always = 0x01,
        /// <summary>
        /// В рабочее время.
        /// </summary>
        Work = 0x02,
        /// <summary>
        /// Не в рабочее время.
        /// </summary>
        NotWork = 0x03,
        /// <summary>
        /// В смену.
        /// </summary>
        Shift=0x04,
        /// <summary>
        /// Не в смену
        /// </summary>
        NotShift=0x05
    }
    
}
