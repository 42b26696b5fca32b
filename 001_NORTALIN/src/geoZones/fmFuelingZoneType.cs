/*
 * Sets where fueling is controlled: always, inside zones, or outside zones.
 */
using NORTALIN.Web;
using Newtonsoft.Json;
using ProjNet.CoordinateSystems.Transformations;
using ProjNet.CoordinateSystems;
using System.Xml.Serialization;

namespace NORTALIN.geoZones
{
    public enum fmFuelingZoneType
    {
        /// <summary>
        /// Zero, always, is the default value.
        /// </summary>
        always = 0,
        in_zones = 1,
        out_zones = 2
    }
}
