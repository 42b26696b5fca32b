/*
 * Data holders for one zone vertex: fmGeoZonePoint is what fmGeoZone loads, sorts by pointNum and
 * projects, and ApiGeoZonePoint carries the same three values as DataContract members.
 */
using System.Runtime.Serialization;

namespace NORTALIN.geoZones
{
    /// <summary>
    /// geo zone point
    /// </summary>
    public class fmGeoZonePoint
    {
        public int pointNum;
        public double latitude;
        public double longitude;

        public fmGeoZonePoint() { }

        /// <summary>
        /// Latitude comes first; the projection helpers pass the projected y here and x as lon.
        /// </summary>
        public fmGeoZonePoint(double lat, double lon , int num)
        {
            latitude = lat;
            longitude = lon;
            pointNum = num;
        }
    }

    [DataContract]
    public class ApiGeoZonePoint
    {
        [DataMember]
        public int num { get; set; }
        [DataMember]
        public double lat { get; set; }
        [DataMember]
        public double lon { get; set; }
    }
}
