using NORTALIN.Web;
using NORTALIN.postgreSQLProvider;
using Newtonsoft.Json;
using ProjNet.CoordinateSystems.Transformations;
using ProjNet.CoordinateSystems;
using System.Xml.Serialization;
using NORTALIN.AtlantaServices;
using StyleAttributes;

namespace NORTALIN.geoZones
{
    public enum fmFuelingZoneType
    {
        always = 0,
        in_zones = 1,
        out_zones = 2
    }
}
