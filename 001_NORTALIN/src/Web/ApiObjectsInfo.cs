/*
 * Data shapes for object lists, fuel summaries, RFID periods and the periodic web update.
 * RFIDPeriods is a working record rather than a data contract, with a copy method and a filter
 * that picks the periods sharing its rfid. The fuel classes nest per-sensor figures and
 * FuelingPoint lists inside a per-object contract, and ApiObjectFullInfo nests id/name pairs for
 * company, group and type. ApiWebUpdateInfo bundles object updates, alarms, one object's info and
 * command messages into one response. In ObjUpdInfo only the members marked DataMember are
 * published; the internal tracking fields stay on the server.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;
using System.Web;
using NORTALIN;

namespace NORTALIN.Web
{
    public class RFIDPeriods
    {
        public UInt64 oid;
        public DateTime start = DateTime.MinValue;
        public DateTime stop = DateTime.MinValue;
        public String rfid = "";
        public String fio = "";
        public String obj_name = "";

        /// <summary>
        /// Field-by-field copy. Every field is a value type or an immutable string, so changes to
        /// the copy never reach the original.
        /// </summary>
        public RFIDPeriods Clone()
        {
            RFIDPeriods ret = new RFIDPeriods();
            ret.fio = fio;
            ret.rfid = rfid;
            ret.start = start;
            ret.stop = stop;
            ret.oid = oid;
            ret.obj_name = obj_name;
            return ret;
        }

        /// <summary>
        /// Returns the entries of all whose rfid equals this instance's rfid, compared as ordinal
        /// strings and kept in their original order. The same objects are returned, not clones, and
        /// an empty list comes back when none match.
        /// </summary>
        public List<RFIDPeriods> filterByRfid(List<RFIDPeriods> all)
        {
            List<RFIDPeriods> ret = new List<RFIDPeriods>();
            foreach (var a in all)
            {
                if (a.rfid == rfid) ret.Add(a);
            }
            return ret;
        }
    }

    [DataContract]
    public class ApiFuelSensorInfo
    {
        /// <summary>
        /// The list starts empty, so fuelings is not null unless null is assigned through the
        /// setter.
        /// </summary>
        private List<FuelingPoint> _fuelings = new List<FuelingPoint>();
        [DataMember]
        public List<FuelingPoint> fuelings { get { return _fuelings; } set { _fuelings= value; } }
        [DataMember]
        public String sensor_name { get; set; }
        [DataMember]
        public UInt64 sensor_id { get; set; }

        [DataMember]
        public double beginLevel { get; set; }
        [DataMember]
        public double endLevel { get; set; }
        [DataMember]
        public double consumption { get; set; }

        [DataMember]
        public double summ_drains { get; set; }
        [DataMember]
        public double summ_refuelings { get; set; }

    }
    [DataContract]
    public class ApiObjectFuelInfo
    {
        private List<ApiFuelSensorInfo> _sensors = new List<ApiFuelSensorInfo>();

        [DataMember]
        public List<ApiFuelSensorInfo> sensors { get { return _sensors; } set { _sensors=value; } }
        [DataMember]
        public String object_name { get; set; }
        [DataMember]
        public UInt64 object_id { get; set; }
    }

    [DataContract]
    public class ApiObjectFullInfo
    {
        [DataMember]
        public UInt64 id;

        [DataMember]
        public String name;

        [DataMember]
        public String imei;

        [DataMember]
        public String state_number;

        [DataMember]
        public String phone;

        [DataMember]
        public String ico;

        [DataMember]
        public int block;

        /// <summary>
        /// The three nested elements are created up front so their id and name can be filled in
        /// without allocating them first.
        /// </summary>
        [DataMember]
        public ApiObjectElement company = new ApiObjectElement();
        [DataMember]
        public ApiObjectElement group = new ApiObjectElement();
        [DataMember]
        public ApiObjectElement objType = new ApiObjectElement();
    }
    [DataContract]
    public class ApiObjectElement
    {
        [DataMember]
        public UInt64 id;
        [DataMember]
        public String name;
    }

    [DataContract]
    public class ApiObjectFullInfoList
    {
        [DataMember]
        public List<ApiObjectFullInfo> objects= new List<ApiObjectFullInfo>();

        [DataMember]
        public string result;

        /// <summary>
        /// Nothing here ties total to objects.Count; it is filled independently.
        /// </summary>
        [DataMember]
        public int total;

    }

    [DataContract]
    public class ApiObjectsUpdateInfo
    {
        [DataMember]
        public List<ObjUpdInfo> objs { get; set; }

        [DataMember]
        public String result { get; set; }
    }

    [DataContract]
    public class ApiCommandMsgList
    {
        [DataMember]
        public String result { get; set; }
        [DataMember]
        public List<ApiCommandMsg> msgs { get; set; }
    }

    [DataContract]
    public class ApiCommandMsg
    {
        [DataMember]
        public UInt64 id { get; set; }
        [DataMember]
        public String source { get; set; }
        [DataMember]
        public String type { get; set; }
        [DataMember]
        public String date_create { get; set; }
        [DataMember]
        public String date { get; set; }
        [DataMember]
        public String objName { get; set; }
        [DataMember]
        public String channel { get; set; }
        [DataMember]
        public String user { get; set; }
        [DataMember]
        public String text { get; set; }
    }

    [DataContract]
    public class ApiWebUpdateInfo
    {
        [DataMember]
        public ApiObjectsUpdateInfo objsInfo { get; set; }
        [DataMember]
        public ApiAlarmsInfo alarms { get; set; }
        [DataMember]
        public ApiObjInfo objInfo { get; set; }
        [DataMember]
        public ApiCommandMsgList cmdInfo { get; set; }
        [DataMember]
        public String result { get; set; }
    }

    [DataContract]
    public class ObjUpdInfo
    {
        /// <summary>
        /// dtt is public but has no DataMember, so under DataContract opt-in rules only its dt
        /// string form is serialized.
        /// </summary>
        public DateTime dtt = DateTime.MinValue;

        [DataMember]
        public UInt64 oid;
        [DataMember]
        public int move;
        [DataMember]
        public int st;
        internal DateTime ldt;

        [DataMember]
        public String dt
        {
            get { return dtt.ToString(WebStatic.datePatt); }
            set { dtt = Convert.ToDateTime(value); }
        }

        [DataMember]
        public double lat = 0;
        [DataMember]
        public double lon = 0;
        [DataMember]
        public double dir = 0;
        /// <summary>
        /// These internal fields, like ldt, have no DataMember and are not part of the response.
        /// </summary>
        internal int move_tek = 0;
        internal int maxConTime = 5;
        internal int sat = 0;
    }

    [DataContract]
    public class ApiSensorsData
    {

        /// <summary>
        /// Each inner list is one record of string cells, so any typing is left to the client.
        /// </summary>
        [DataMember]
        public List<List<String>> records { get; set; }

        [DataMember]
        public String result { get; set; }
    }
}
