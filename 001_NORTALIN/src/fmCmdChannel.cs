using System;

namespace NORTALIN
{
    /// <summary>
    /// Тип канала передачи команд и шаблонов.
    /// </summary>
    [Serializable]
    public enum fmCmdChannel
    {
        /// <summary>
        /// GSM - канал
        /// </summary>
        SMS = 0x01,
        /// <summary>
        /// GPRS - канал
        /// </summary>
        GPRS = 0x02
    }
}
