/*
 * Data contracts for a fueling response, giving a vehicle id, a result code and a list of fuelings
 * with volume, fuel type, position and start and stop times.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NORTALIN.Web
{
    [DataContract]
    public class ApiFuelings
    {
        [DataMember]
        public ulong oid { get; set; } //Идентификатор машины

        [DataMember]
        public List<FuelingPoint> fuelings { get { return _fuelings; } set { _fuelings = value; } }

        [DataMember]
        public string result { get; set; } //Код ответа

        List<FuelingPoint> _fuelings = new List<FuelingPoint>();

    }

    /// <summary>
    /// Класс описывающий заправку
    /// </summary>
    [DataContract]
    public class FuelingPoint
    {
        [DataMember]
        public double volume;

        /// <summary>
        /// Only the string forms are serialized: they are formatted with WebStatic.datePatt and
        /// parsed back with Convert.ToDateTime. The times stay DateTime.MinValue until set.
        /// </summary>
        public DateTime start_dt = DateTime.MinValue;
        [DataMember]
        public string start_time { get { return start_dt.ToString(WebStatic.datePatt); } set { start_dt = Convert.ToDateTime(value); } }

        public DateTime stop_dt = DateTime.MinValue;
        [DataMember]
        public string stop_time { get { return stop_dt.ToString(WebStatic.datePatt); } set { stop_dt = Convert.ToDateTime(value); } }

        [DataMember]
        public string fuel_type;

        [DataMember]
        public double lat;
        [DataMember]
        public double lon;
    }
}
