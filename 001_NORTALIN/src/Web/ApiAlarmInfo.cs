/*
 * Data contracts for an alarm list reply: ApiAlarmsInfo carries a list of ApiAlarm entries and a
 * result string. Each ApiAlarm serializes its start and end times as strings formatted with
 * WebStatic.datePatt. The DateTime fields behind those strings are not data members, so they never
 * appear in the JSON themselves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;

namespace NORTALIN.Web
{
    [DataContract]
    public class ApiAlarmsInfo
    {
        /// <summary>
        /// Starts with an empty list, so callers can add alarms without a null check.
        /// </summary>
        public ApiAlarmsInfo()
        {
            alarms = new List<ApiAlarm>();
        }

        [DataMember]
        public List<ApiAlarm> alarms { get; set; }
        [DataMember]
        public string result { get; set; }
    }

    [DataContract]
    public class ApiAlarm
    {
        [DataMember] public ulong id;
        [DataMember] public ulong oid;
        /// <summary>
        /// Parsing goes through Convert.ToDateTime. An empty string throws here rather than
        /// resetting the time the way ztime does.
        /// </summary>
        [DataMember] public string atime {
            get {
                return atm.ToString(WebStatic.datePatt);
            }
            set
            {
                atm = Convert.ToDateTime(value);
            }
        }
        public DateTime atm = DateTime.MinValue;
        /// <summary>
        /// An unset end time (DateTime.MinValue) serializes as an empty string. An empty or null
        /// string read back restores MinValue, so "no end time" survives a round trip.
        /// </summary>
        [DataMember] public string ztime {
            get
            {
                string ret = ztm.ToString(WebStatic.datePatt);
                if (ztm == DateTime.MinValue)
                    ret = "";
                return ret;
            }
            set
            {
                ztm = string.IsNullOrEmpty(value) ? DateTime.MinValue : Convert.ToDateTime(value);
            }
        }
        public DateTime ztm = DateTime.MinValue;
        [DataMember] public uint prior = 5;
        [DataMember] public string text = "";
        [DataMember] public string objName = "";
        [DataMember] public string sensName = "";
        [DataMember] public string iconName = "";
        [DataMember] public ulong sid = 0;
        [DataMember] public ulong atype = 0;
        [DataMember] public bool show_window = false;
        [DataMember] public string sound_file = "";
    }
}
