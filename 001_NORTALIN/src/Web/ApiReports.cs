/*
 * Report contracts for stops, mileage, movements and parameter values. RepStops holds RepStopPoint
 * entries and offers the post-processing steps. filterByMinTime drops short stops and recomputes
 * per-stop mileage from the running total, TruncateByPeriod clips stop boundaries to a requested
 * period, and convertToRepDI re-expresses the stops as an ApiRepDI period list. Times live in
 * DateTime fields outside the contract and are exposed as strings formatted with
 * WebStatic.datePatt. In the stop and mileage classes an empty or null string maps to
 * DateTime.MinValue, and RepProbegData also writes MinValue back out as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;

namespace NORTALIN.Web
{
    [DataContract]
    public class RepStops
    {
        private List<RepStopPoint> _stops = new List<RepStopPoint>();
        public DateTime dt_from = DateTime.MinValue;
        public DateTime dt_end = DateTime.MinValue;

        [DataMember]
        public int StopDuration;

        [DataMember]
        public double TotalProbeg;

        [DataMember]
        public UInt64 oid { get; set; }

        [DataMember]
        public List<RepStopPoint> stops
        {
            get { return _stops; }
            set { _stops = value; }
        }

        /// <summary>
        /// Empty or null input maps to MinValue instead of throwing, but the getter still formats
        /// MinValue rather than returning an empty string; end_time behaves the same.
        /// </summary>
        [DataMember]
        public String from_time
        {
            get { return dt_from.ToString(WebStatic.datePatt); }
            set { dt_from = string.IsNullOrEmpty(value) ? DateTime.MinValue : Convert.ToDateTime(value); }
        }

        [DataMember]
        public String end_time
        {
            get { return dt_end.ToString(WebStatic.datePatt); }
            set { dt_end = string.IsNullOrEmpty(value) ? DateTime.MinValue : Convert.ToDateTime(value); }
        }

        [DataMember]
        public String result { get; set; }

        /// <summary>
        /// Keeps stops whose duration is at least minStopSeconds; int and uint compare as long, so
        /// negative durations are dropped. From the second kept stop on, probeg becomes the
        /// difference in tatalprobeg from the previous kept stop, taken in the list's existing
        /// order before the sort by dt_from. For durations 120, 30 and 300 with tatalprobeg 10, 12
        /// and 25 and a minimum of 60, the first and third stay and the third gets probeg 25 − 10 =
        /// 15, while the first keeps its old probeg. An empty list is left untouched.
        /// </summary>
        public void filterByMinTime(uint minStopSeconds)
        {
            if (_stops.Count == 0) return;
            List<RepStopPoint> nstops = new List<RepStopPoint>();
            for (int i = 0; i < _stops.Count; i++)
                if (_stops[i].duration >= minStopSeconds) nstops.Add(_stops[i]);
            if (nstops.Count > 1)
                for (int i = 1; i < nstops.Count; i++)
                    nstops[i].probeg = nstops[i].tatalprobeg - nstops[i - 1].tatalprobeg;
            _stops = nstops;
            _stops = _stops.OrderBy(x => x.dt_from).ToList<RepStopPoint>();
        }

        /// <summary>
        /// Clips each stop to the given bounds in place and recomputes duration in whole seconds,
        /// since the cast drops fractions. For example, a stop from 09:50 to 10:20 with start 10:00
        /// becomes 10:00 to 10:20 with duration 1200. Stops are never removed and probeg is not
        /// touched.
        /// </summary>
        public void TruncateByPeriod(DateTime start, DateTime stop)
        {
            if (_stops.Count == 0) return;
            for (int i = 0; i < _stops.Count; i++)
            {
                if (_stops[i].dt_from < start)
                {
                    _stops[i].dt_from = start;
                    _stops[i].duration = (int)(_stops[i].dt_end - _stops[i].dt_from).TotalSeconds;
                }
                if (_stops[i].dt_end > stop)
                {
                    _stops[i].dt_end = stop;
                    _stops[i].duration = (int)(_stops[i].dt_end - _stops[i].dt_from).TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Maps each stop's dt_from and duration to one RepDIon, relying on ApiRepDI's Igns
        /// starting as an empty list; oid and result are not copied.
        /// </summary>
        public ApiRepDI convertToRepDI()
        {
            ApiRepDI ret = new ApiRepDI();
            for (int i = 0; i < stops.Count; i++)
            {
                RepDIon vv = new RepDIon();
                vv.dt = stops[i].dt_from;
                vv.ign_duration = stops[i].duration;
                ret.Igns.Add(vv);
            }
            return ret;
        }
    }

    [DataContract]
    public class RepStopPoint
    {
        public DateTime dt_from = DateTime.MinValue;
        public DateTime dt_end = DateTime.MinValue;
        /// <summary>
        /// Not a data member, so it never reaches the client.
        /// </summary>
        public bool byIgn = false;

        [DataMember]
        public int duration;

        [DataMember]
        public double lat;

        [DataMember]
        public double lon;


        [DataMember]
        public String from_time
        {
            get { return dt_from.ToString(WebStatic.datePatt); }
            set { dt_from = string.IsNullOrEmpty(value) ? DateTime.MinValue : Convert.ToDateTime(value); }
        }

        [DataMember]
        public String end_time
        {
            get { return dt_end.ToString(WebStatic.datePatt); }
            set { dt_end = string.IsNullOrEmpty(value) ? DateTime.MinValue : Convert.ToDateTime(value); }
        }

        [DataMember]
        public String address;

        [DataMember]
        public double probeg;

        /// <summary>
        /// Running mileage total at this stop; filterByMinTime derives probeg from the differences
        /// between these totals.
        /// </summary>
        [DataMember]
        public double tatalprobeg;
    }

    [DataContract]
    public class RepProbeg
    {
        /// <summary>
        /// Separate RepProbegData entry alongside the data list; nothing here creates it, so it
        /// stays null until assigned.
        /// </summary>
        [DataMember]
        public RepProbegData Total;

        private List<RepProbegData> _data = new List<RepProbegData>();

        [DataMember]
        public UInt64 oid { get; set; }

        [DataMember]
        public List<RepProbegData> data
        {
            get { return _data; }
            set { _data = value; }
        }

        [DataMember]
        public String result { get; set; }

        // Группировка пробега: значение параметра "repprobeg=N" запроса данных GPS (0 - только итог)
        public enum GroupType { Day = 1 }
    }

    [DataContract]
    public class RepProbegData
    {
        public DateTime dt_from = DateTime.MinValue;
        public DateTime dt_end = DateTime.MinValue;
        public DateTime dt_move_from = DateTime.MinValue;
        public DateTime dt_move_end = DateTime.MinValue;
        /// <summary>
        /// These DateTime fields and stops_count stay on the server; the client sees only the
        /// string forms below.
        /// </summary>
        public int stops_count = 0;

        [DataMember]
        public double probeg;

        [DataMember]
        public int duration;

        [DataMember]
        public int stop_duration;

        [DataMember]
        public double avg_speed;

        [DataMember]
        public double max_speed;

        [DataMember]
        public String from_time
        {
            // Returns an empty string while dt_from is unset, so an empty value goes back through
            // the setter to MinValue; the other three times work the same way.
            get
            {
                if (dt_from > DateTime.MinValue)
                    return dt_from.ToString(WebStatic.datePatt);
                return "";
            }
            set { dt_from = string.IsNullOrEmpty(value) ? DateTime.MinValue : Convert.ToDateTime(value); }
        }

        [DataMember]
        public String end_time
        {
            get
            {
                if (dt_end > DateTime.MinValue)
                    return dt_end.ToString(WebStatic.datePatt);
                return "";
            }
            set { dt_end = string.IsNullOrEmpty(value) ? DateTime.MinValue : Convert.ToDateTime(value); }
        }

        [DataMember]
        public String move_from_time
        {
            get
            {
                if (dt_move_from > DateTime.MinValue)
                    return dt_move_from.ToString(WebStatic.datePatt);
                return "";
            }
            set { dt_move_from = string.IsNullOrEmpty(value) ? DateTime.MinValue : Convert.ToDateTime(value); }
        }

        [DataMember]
        public String move_end_time
        {
            get
            {
                if (dt_move_end > DateTime.MinValue)
                    return dt_move_end.ToString(WebStatic.datePatt);
                return "";
            }
            set { dt_move_end = string.IsNullOrEmpty(value) ? DateTime.MinValue : Convert.ToDateTime(value); }
        }
    }

    [DataContract]
    public class ApiMoves
    {
        private List<MovePoint> _moves = new List<MovePoint>();

        [DataMember]
        public UInt64 oid { get; set; }

        [DataMember]
        public List<MovePoint> moves
        {
            get { return _moves; }
            set { _moves = value; }
        }

        [DataMember]
        public String result { get; set; }
    }

    [DataContract]
    public class MovePoint
    {
        /// <summary>
        /// StopByIgn and ldt are not data members and are not serialized.
        /// </summary>
        public bool StopByIgn = false;
        public DateTime dt = DateTime.MinValue;
        public DateTime ldt = DateTime.MinValue;

        [DataMember]
        public int duration;

        [DataMember]
        public String move_time
        {
            get { return dt.ToString(WebStatic.datePatt); }
            set { dt = Convert.ToDateTime(value); }
        }
    }

    [DataContract]
    public class ApiParamValues
    {
        private List<ValuePoint> _vals = new List<ValuePoint>();

        [DataMember]
        public UInt64 oid { get; set; }

        [DataMember]
        public UInt64 sid { get; set; }

        [DataMember]
        public String param { get; set; }

        [DataMember]
        public List<ValuePoint> vals
        {
            get { return _vals; }
            set { _vals = value; }
        }

        [DataMember]
        public String result { get; set; }
    }

    [DataContract]
    public class ApiParamsValues
    {
        private List<ApiParamValues> _vals = new List<ApiParamValues>();

        /// <summary>
        /// Each entry carries its own oid, sid, param and result alongside its values.
        /// </summary>
        [DataMember]
        public List<ApiParamValues> lparams
        {
            get { return _vals; }
            set { _vals = value; }
        }

        [DataMember]
        public String result { get; set; }
    }

    [DataContract]
    public class ValuePoint
    {
        /// <summary>
        /// id and time are not data members; only val and the formatted tm string are sent.
        /// </summary>
        public String id = "0";
        public DateTime time;

        [DataMember]
        public double val;

        [DataMember]
        public String tm
        {
            get { return time.ToString(WebStatic.datePatt); }
            set { time = Convert.ToDateTime(value); }
        }
    }

    [DataContract]
    public class SidPidArray
    {
        [DataMember]
        public UInt64 oid;

        /// <summary>
        /// Nested list of ids under one oid, created empty so it can be filled directly.
        /// </summary>
        [DataMember]
        public List<List<UInt64>> sidpids = new List<List<UInt64>>();
    }

}
