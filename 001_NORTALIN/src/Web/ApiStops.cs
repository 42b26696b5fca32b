using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NORTALIN.Web
{
    /// <summary>
    /// Ответ для запросов GetMachineStops getMachineStops
    /// </summary>
    [DataContract]
    public class ApiStops
    {
        [DataMember]
        public ulong oid { get; set; } //Идентификатор машины

        [DataMember]
        public List<StopPoint> stops { get { return _stops; } set { _stops = value; } }

        [DataMember]
        public string result { get; set; } //Код ответа

        List<StopPoint> _stops = new List<StopPoint>();

        /// <summary>
        /// Фильтрация остановок (удаление быстрых)
        /// </summary>
        /// <param name="minStopSeconds"></param>
        public void filterByMinTime(int minStopSeconds)
        {
            // An empty list is left as the same instance.
            if (_stops.Count == 0) return;

            List<StopPoint> res = new List<StopPoint>();

            for (int i = 0; i < _stops.Count; i++)
            {
                // The bound is inclusive. With minStopSeconds 60, durations 30, 60 and 90 keep 60
                // and 90.
                if (_stops[i].duration >= minStopSeconds)
                    res.Add(_stops[i]);
            }
            // This swaps in a new list, so a reference taken earlier through stops still holds the
            // unfiltered stops.
            _stops = res;
        }
    }



    /// <summary>
    /// Элемент трэка - остановка
    /// </summary>
    [DataContract]
    public class StopPoint
    {
        [DataMember]
        public int duration;

        /// <summary>
        /// This serializes dt, the stop start, not endTime.
        /// </summary>
        [DataMember]
        public string stop_time { get { return dt.ToString(WebStatic.datePatt); } set { dt = Convert.ToDateTime(value); } }

        [DataMember]
        public double lat;

        [DataMember]
        public double lon;

        /// <summary>
        /// Время окончания остановки (расчетное поле)
        /// </summary>
        public DateTime endTime
        {
            get
            {
                // MinValue marks "not yet computed". After the first read, later changes to dt or
                // duration are not reflected. Example: dt 10:00:00 with duration 300 gives
                // 10:05:00.
                if (_stopTime == DateTime.MinValue)
                    _stopTime = dt.AddSeconds(duration);
                return _stopTime;
            }
        }
        /// <summary>
        /// Начало остановки
        /// </summary>
        public DateTime dt = DateTime.MinValue;
        private DateTime _stopTime = DateTime.MinValue;

        /// <summary>
        /// Был ли заглушен мотор в процессе остановки
        /// </summary>
        public bool byIgn = false; // Была ли остановка по зажиганию
    }
}
