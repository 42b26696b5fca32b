/*
 * Splits an object's GPS track over a period into visits to one geozone. Consecutive points inside
 * the zone form one visit, with its entry time, exit time, duration and summed distance. The two
 * DataContract classes are the serializable result: entry and exit times travel as formatted
 * strings, not DateTime values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using NORTALIN.Base;
using NORTALIN.Web;

namespace NORTALIN.geoZones
{
public class fmGeoZoneReports
{
    /// <summary>
    /// Returns result "Ok" with the list of visits. When the geozone can't be loaded (geo_id 0), it
    /// returns an empty list and leaves result null. Any exception gives a null list and result
    /// "Error: " plus the message.
    /// </summary>
    public GeoZoneEntrancesData getGeoZoneEntrances(BaseManager FM3BM, UInt64 oid, UInt64 geo_id, DateTime from, DateTime to)
    {
        var result = new GeoZoneEntrancesData();
        result.geo_id = geo_id;
        result.oid = oid;
        result.entrances = new List<GeoZoneEntrance>();
        try
        {
            var track = new ApiTrack();
            track = (ApiTrack)FM3BM.Objects_manager.getObject(oid).sensorManager.getSensor("gps").GetSensorData(from, to, "track");
            var gz = new fmGeoZone(FM3BM.Worker, geo_id, true);
            if (gz.geo_id == 0) return result;
            GeoZoneEntrance curEntr = null;
            for(int i=0; i < track.coords.Count; i++)
            {
                var p = track.coords[i];
                // The cheap bounding-box test runs first, so pointIntoZone is called only for
                // points inside the zone's rectangle.
                if (p.lon >= gz.min_x && p.lon <= gz.max_x && p.lat >= gz.min_y && p.lat <= gz.max_y)
                {
                    if (gz.pointIntoZone(p.lat, p.lon))
                    {
                        if (curEntr == null)
                        {
                            curEntr = new GeoZoneEntrance();
                            curEntr.dt_in = p.dt;
                            // Distance starts at 0, so the first inside point's dst is not
                            // counted. Later inside points add their dst.
                            curEntr.probeg = 0;
                        }
                        else
                        {
                            curEntr.probeg += p.dst;
                        }
                    }
                    else
                    {
                        if (curEntr != null)
                        {
                            // The exit time is the last point that was still inside, i-1. For
                            // example, entering at 10:00:00 with the last inside point at 10:05:30
                            // gives duration 330.
                            curEntr.dt_out = track.coords[i-1].dt;
                            curEntr.duration = (int)((curEntr.dt_out - curEntr.dt_in).TotalSeconds);
                            result.entrances.Add(curEntr);
                            curEntr = null;
                        }
                    }
                }
                else
                {
                    if (curEntr != null)
                    {
                        curEntr.dt_out = track.coords[i-1].dt;
                        curEntr.duration = (int)((curEntr.dt_out - curEntr.dt_in).TotalSeconds);
                        result.entrances.Add(curEntr);
                        curEntr = null;
                    }
                }
            }
            // A track that ends inside the zone closes the visit at its last point.
            if (curEntr != null)
            {
                curEntr.dt_out = track.coords[track.coords.Count - 1].dt;
                curEntr.duration = (int)((curEntr.dt_out - curEntr.dt_in).TotalSeconds);
                result.entrances.Add(curEntr);
                curEntr = null;
            }
            result.result = "Ok";
            return result;
        }
        catch (Exception e)
        {
            return new GeoZoneEntrancesData() { oid = oid, geo_id = geo_id, entrances = null, result = "Error: " + e.Message };
        }
    }

    [DataContract]
    public class GeoZoneEntrancesData
    {
        [DataMember]
        public UInt64 oid { get; set; }
        [DataMember]
        public UInt64 geo_id { get; set; }
        [DataMember]
        public string result { get; set; }
        [DataMember]
        public List<GeoZoneEntrance> entrances { get; set; }
    }

    [DataContract]
    public class GeoZoneEntrance
    {
        [DataMember]
        public int duration;
        [DataMember]
        public double probeg;
        /// <summary>
        /// Sent as text formatted with WebStatic.datePatt. On input the text is parsed back with
        /// Convert.ToDateTime.
        /// </summary>
        [DataMember]
        public string in_time
        {
            get { return dt_in.ToString(WebStatic.datePatt); }
            set { dt_in = Convert.ToDateTime(value); }
        }
        [DataMember]
        public string out_time
        {
            get { return dt_out.ToString(WebStatic.datePatt); }
            set { dt_out = Convert.ToDateTime(value); }
        }
        /// <summary>
        /// Not data members: these are serialized only through in_time and out_time.
        /// </summary>
        public DateTime dt_in = DateTime.MinValue;
        public DateTime dt_out = DateTime.MinValue;
    }
}
}
