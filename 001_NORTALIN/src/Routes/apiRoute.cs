/*
 * Serializable data shapes for returning a route to API callers. Each ApiRoutePoint is one
 * geo-zone of the route, and its points list holds that zone's outline as numbered
 * latitude/longitude vertices, empty from construction.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NORTALIN.Routes {
    [DataContract]
    public class ApiRoutePoint {
        [DataMember]
        public ulong zone_id { get; set; }
        [DataMember]
        public string zone_name { get; set; }
        [DataMember]
        public List<ApiGeoRoutePoint> points { get; set; }
        public ApiRoutePoint() {
            points = new List<ApiGeoRoutePoint>();
        }
    }
    [DataContract]
    public class ApiGeoRoutePoint {
        [DataMember]
        public int num { get; set; }
        [DataMember]
        public double lat { get; set; }
        [DataMember]
        public double lon { get; set; }
    }
}
