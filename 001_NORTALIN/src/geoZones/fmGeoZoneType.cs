using System;
using NORTALIN.Web;
using Newtonsoft.Json;

namespace NORTALIN.geoZones
{
    /// <summary>
    /// Типы геозон
    /// </summary>
    [Serializable]
    public enum fmGeoZoneType
    {
        /// <summary>
        /// зона безопасности
        /// </summary>
        Safeguard = 0x01,
        /// <summary>
        /// зона запрета
        /// </summary>
        Restricted = 0x02
    }
}
