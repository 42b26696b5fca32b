using System;
using NORTALIN.Web;
using System.Net.Json;
using DotSpatial.Topology;
using DotSpatial.Topology.GeometriesGraph;
using DotSpatial.Topology.Operation.Overlay.Snap;
using DotSpatial.Topology.Geometries;
using DotSpatial.Serialization;
using DotSpatial.Projections;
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
