/*
 * Data contracts for ignition-period and fuel reports. Each class keeps its times in DateTime
 * fields that are not serialized and exposes them as string members. Those strings are formatted
 * with WebStatic.datePatt and parsed back with Convert.ToDateTime. ApiRepDI holds a list of
 * RepDIon periods, can be built from StopPoint records through ConvertFromStops, and sums their
 * ign_duration values into seconds or hours. ApiDutFilling wraps DutFilling entries, and RepFuel
 * wraps RepFuelData intervals with start and end levels and the rashod value; each container also
 * carries an object id and a result string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;
using NORTALIN;

namespace NORTALIN.Web
{
    [DataContract]
    public class RepDIon
    {
        /// <summary>
        /// Computed on first read as dt plus ign_duration seconds and then cached in _end, so dt
        /// and ign_duration must be set before that first read; later changes to them do not move
        /// the cached value.
        /// </summary>
        public DateTime endDT
        {
            get
            {
                if (_end == DateTime.MinValue) _end = dt.AddSeconds(ign_duration);
                return _end;
            }
        }

        [DataMember]
        public int ign_duration;

        [DataMember]
        public String tm
        {
            get { return dt.ToString(WebStatic.datePatt); }
            set { dt = Convert.ToDateTime(value); }
        }

        public DateTime dt = DateTime.MinValue;
        /// <summary>
        /// Cache behind endDT; MinValue means it has not been computed yet.
        /// </summary>
        private DateTime _end = DateTime.MinValue;
    }

    [DataContract]
    public class ApiRepDI
    {
        private List<RepDIon> _Igns = new List<RepDIon>();

        [DataMember]
        public UInt64 oid { get; set; }

        [DataMember]
        public List<RepDIon> Igns
        {
            get { return _Igns; }
            set { _Igns = value; }
        }

        [DataMember]
        public String result { get; set; }

        /// <summary>
        /// Divides the summed seconds by 3600 in float arithmetic, for example 5400 s gives 1.5
        /// hours.
        /// </summary>
        public double getDurationHours()
        {
            return (float)getDurationSeconds() / (float)3600.0;
        }

        /// <summary>
        /// Adds ign_duration over every entry. A null or empty Igns yields 0, and the setter does
        /// accept null. With entries of 600 and 1200 s the result is 1800.
        /// </summary>
        public int getDurationSeconds()
        {
            int ret = 0;

            if ((Igns == null) || (Igns.Count == 0)) return ret;
            foreach (RepDIon r in Igns)
            {
                ret += r.ign_duration;
            }
            return ret;
        }

        /// <summary>
        /// Copies each stop's start time and duration into a new RepDIon, keeping the input order;
        /// oid and result are left unset.
        /// </summary>
        static public ApiRepDI ConvertFromStops(List<StopPoint> stops)
        {
            ApiRepDI ret = new ApiRepDI();
            ret.Igns = new List<RepDIon>();
            foreach (var s in stops)
            {
                RepDIon v = new RepDIon();
                v.dt = s.dt;
                v.ign_duration = s.duration;
                ret.Igns.Add(v);
            }
            return ret;
        }
    }

    [DataContract]
    public class ApiDutFilling
    {
        private List<DutFilling> _dutfills = new List<DutFilling>();

        [DataMember]
        public UInt64 oid { get; set; }

        [DataMember]
        public List<DutFilling> dutfills
        {
            get { return _dutfills; }
            set { _dutfills = value; }
        }

        [DataMember]
        public String result { get; set; }
    }

    [DataContract]
    public class DutFilling
    {
        public DateTime dt = DateTime.MinValue;

        [DataMember]
        public int duration;

        [DataMember]
        public double start_level;

        [DataMember]
        public double end_level;

        [DataMember]
        public String filling_time
        {
            get { return dt.ToString(WebStatic.datePatt); }
            set { dt = Convert.ToDateTime(value); }
        }
    }

    [DataContract]
    public class RepFuel
    {
        private List<RepFuelData> _fuel_data = new List<RepFuelData>();

        /// <summary>
        /// Report period bounds, serialized only through their from_time and end_time string forms.
        /// </summary>
        public DateTime dt_from = DateTime.MinValue;
        public DateTime dt_end = DateTime.MinValue;


        [DataMember]
        public UInt64 oid { get; set; }

        [DataMember]
        public List<RepFuelData> fuel_data
        {
            get { return _fuel_data; }
            set { _fuel_data = value; }
        }

        [DataMember]
        public String from_time
        {
            get { return dt_from.ToString(WebStatic.datePatt); }
            set { dt_from = Convert.ToDateTime(value); }
        }

        [DataMember]
        public String end_time
        {
            get { return dt_end.ToString(WebStatic.datePatt); }
            set { dt_end = Convert.ToDateTime(value); }
        }

        [DataMember]
        public String result { get; set; }
    }

    [DataContract]
    public class RepFuelData
    {
        public DateTime dt_from = DateTime.MinValue;
        public DateTime dt_end = DateTime.MinValue;

        [DataMember]
        public double start_level;

        [DataMember]
        public double end_level;

        [DataMember]
        public double rashod;

        [DataMember]
        public String from_time
        {
            get { return dt_from.ToString(WebStatic.datePatt); }
            set { dt_from = Convert.ToDateTime(value); }
        }

        [DataMember]
        public String end_time
        {
            get { return dt_end.ToString(WebStatic.datePatt); }
            set { dt_end = Convert.ToDateTime(value); }
        }
    }
}
