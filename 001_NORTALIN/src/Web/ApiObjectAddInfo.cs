/*
 * Plain data contracts returned by the web API. Two of them give minimum, maximum and average, or
 * start, stop and difference, values for one sensor (sid) of one object (oid), each with a result
 * string. The third is a vehicle track made of points that carry a time string, coordinates, and
 * sp and sat values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;

namespace NORTALIN.Web
{
    [DataContract]
    public class MinMaxAvgVal
    {
        [DataMember]
        public UInt64 oid { get; set; }

        [DataMember]
        public UInt64 sid { get; set; }

        [DataMember]
        public double min { get; set; }

        [DataMember]
        public double max { get; set; }

        [DataMember]
        public double avg { get; set; }

        [DataMember]
        public String result { get; set; }
    }

    [DataContract]
    public class StartStopValues
    {
        [DataMember]
        public UInt64 oid { get; set; }

        [DataMember]
        public UInt64 sid { get; set; }

        [DataMember]
        public double start { get; set; }

        [DataMember]
        public double stop { get; set; }

        [DataMember]
        public double diff { get; set; }

        [DataMember]
        public String result { get; set; }
    }

    [DataContract]
    public class ApiVehicleTrack
    {
        [DataMember]
        public List<ApiVehicleTrackPoint> Track { get; set; }

        /// <summary>
        /// Starts Track as an empty list so callers can add points straight away.
        /// </summary>
        public ApiVehicleTrack()
        {
            Track = new List<ApiVehicleTrackPoint>();
        }
    }

    [DataContract]
    public class ApiVehicleTrackPoint
    {
        /// <summary>
        /// Time is carried as a plain string here, whereas the other contracts format a DateTime
        /// field.
        /// </summary>
        [DataMember]
        public String t { get; set; }

        [DataMember]
        public double lat { get; set; }

        [DataMember]
        public double lon { get; set; }

        [DataMember]
        public int sp { get; set; }

        [DataMember]
        public int sat { get; set; }
    }
}
