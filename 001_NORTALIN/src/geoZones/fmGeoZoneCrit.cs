using System;
using NORTALIN.Web;
using Newtonsoft.Json;

namespace NORTALIN.geoZones
{
    /// <summary>
    /// Приоритеты геозон
    /// </summary>
    [Serializable]
    public enum fmGeoZoneCrit
    {
        /// <summary>
        /// критическая зона
        /// </summary>
        Critical = 0x01,
        /// <summary>
        /// серьезная зона
        /// </summary>
        Serious = 0x02,
        /// <summary>
        /// не серьезная зона
        /// </summary>
        NotSerious = 0x03,
        /// <summary>
        /// информационная зона
        /// </summary>
        Info = 0x04
    }
}
