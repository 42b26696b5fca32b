/*
 * Data-contract types for fuel quality results: each object holds its sensors, and each sensor
 * holds fuel-level events and density change events. Times are kept in DateTime fields and reach
 * serialization only as strings formatted with WebStatic.datePatt.
 */
using NORTALIN.Sensors;
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NORTALIN.ReportStructure
{
    [DataContract]
    public class LCardFuelQualitySensorRefuelingsData
    {
        /// <summary>
        /// startTime and stopTime are not data members; the start and stop strings below are their
        /// serialized form.
        /// </summary>
        public DateTime startTime;
        public DateTime stopTime;

        [DataMember]
        public string start {
            get
            {
                return startTime.ToString(WebStatic.datePatt);
            }
            set
            {
                // Parsed with Convert.ToDateTime, which uses the current culture, so the incoming
                // string must be readable in it.
                startTime = Convert.ToDateTime(value);
            }
        }
        [DataMember]
        public string stop
        {
            get
            {
                return stopTime.ToString(WebStatic.datePatt);
            }
            set
            {
                stopTime = Convert.ToDateTime(value);
            }
        }
        [DataMember]
        public double levelBefore { get; set; }
        [DataMember]
        public double levelAfter { get; set; }
        [DataMember]
        public double volume { get;  set; }
        [DataMember]
        public double density { get; set; }
        [DataMember]
        public bool isDrain { get; set; }
        /// <summary>
        /// Rounded to one decimal: 50 litres at 840 gives 42.0. The empty setter discards any
        /// incoming value, so mass is always derived from volume and density.
        /// </summary>
        [DataMember]
        public double mass {
            get
            {
                return Math.Round(volume * density * 0.001f, 1);// (кг) = (л) * (кг/м3) * 0.001
            }
            set { }
        }
        [DataMember]
        public double therm { get; set; }
        [DataMember]
        public string address { get; set; }
        [DataMember]
        public string rfid { get; set; }
        [DataMember]
        public double lat { get; set; }
        [DataMember]
        public double lon { get; set; }
    }

    [DataContract]
    public class LCardFuelQualitySensorDensityData
    {
        /// <summary>
        /// As in the refuelling type, these fields back the start and stop strings and are not
        /// serialized themselves.
        /// </summary>
        public DateTime startTime;
        public DateTime stopTime;

        [DataMember]
        public string start
        {
            get
            {
                return startTime.ToString(WebStatic.datePatt);
            }
            set
            {
                // Same culture-dependent parse as the refuelling type.
                startTime = Convert.ToDateTime(value);
            }
        }
        [DataMember]
        public string stop
        {
            get
            {
                return stopTime.ToString(WebStatic.datePatt);
            }
            set
            {
                stopTime = Convert.ToDateTime(value);
            }
        }
        [DataMember]
        public double densityBefore { get; set; }
        [DataMember]
        public double densityAfter { get; set; }
        [DataMember]
        public double volume { get; set; }
        [DataMember]
        public string address { get; set; }
        [DataMember]
        public double lat { get; set; }
        [DataMember]
        public double lon { get; set; }
    }

    [DataContract]
    public class LCardFuelQualitySensorData
    {
        [DataMember]
        public ulong sensorID { get;  set; }
        [DataMember]
        public string sensorName { get;  set; }
        /// <summary>
        /// Both event lists start empty for instances created in code, so events can be added
        /// without a null check.
        /// </summary>
        [DataMember]
        public List<LCardFuelQualitySensorRefuelingsData> fuelVolumes { get;  set; } = new List<LCardFuelQualitySensorRefuelingsData>();
        [DataMember]
        public List<LCardFuelQualitySensorDensityData> densityVolumes { get;  set; } = new List<LCardFuelQualitySensorDensityData>();
        /// <summary>
        /// The three value series are not data members, so they stay out of the serialized output.
        /// </summary>
        public ApiParamValues fuelVals = null;
        public ApiParamValues densityVals = null;
        public ApiParamValues thermVals = null;
    }

    [DataContract]
    public class LCardFuelQualityObjectData
    {
        [DataMember]
        public ulong objectID { get;  set; }
        [DataMember]
        public string objectName { get;  set; }
        /// <summary>
        /// Starts empty for instances created in code; each entry is one sensor's events for this
        /// object.
        /// </summary>
        [DataMember]
        public List<LCardFuelQualitySensorData> sensors { get;  set; } = new List<LCardFuelQualitySensorData>();
    }
}
