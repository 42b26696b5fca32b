/*
 * Object-info contracts for the web API. ApiObjInfo describes one object with its static
 * properties and its OIdynamic sensor entries, and each date is kept in an ignored DateTime dtt
 * that is exposed as a formatted dt string. OIdynamic.getAlarmZoneOIdinamic turns a geozone
 * control record into a sensor-like entry. It queries the geozone control and event tables through
 * FMWork.SelectRow, then maps the zone name, event criticality and zone type onto val, st, name
 * and ico.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NORTALIN.Web
{
    [DataContract]
    public class ApiObjInfo
    {
        [IgnoreDataMember]
        public DateTime dtt = DateTime.MinValue;

        [DataMember]
        public UInt64 oid;

        [DataMember]
        public UInt64 cid;

        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public String IMEI { get; set; }

        [DataMember]
        public String dt
        {
            get { return dtt.ToString(WebStatic.datePatt); }
            set { dtt = Convert.ToDateTime(value); }
        }

        /// <summary>
        /// Both lists start empty, so a freshly built object serializes with empty arrays rather
        /// than null until it is filled.
        /// </summary>
        [DataMember]
        public List<OIstatic> properties { get; set; } = new List<OIstatic>();

        [DataMember]
        public List<OIdynamic> sensors { get; set; } = new List<OIdynamic>();

        [DataMember]
        public String result { get; set; }
    }

    [DataContract]
    public class OIdynamic
    {
        [IgnoreDataMember]
        public DateTime dtt = DateTime.MinValue;

        [DataMember]
        public UInt64 sid;

        [DataMember]
        public bool haveChart;

        [DataMember]
        public String val = "";

        [DataMember]
        public String ico = "";

        [DataMember]
        public String name = "";

        [DataMember]
        public int st = 5;

        [DataMember]
        public String dt
        {
            get { return dtt.ToString(WebStatic.datePatt); }
            set { dtt = Convert.ToDateTime(value); }
        }

        /// <summary>
        /// Returns null when no row matches, and also when anything in the lookup or conversion
        /// throws, because the catch swallows every exception; callers must check for null. The
        /// WHERE clause joins the two tables on event_id, selects by zone_id, and the columns are
        /// then read by their short names. Type 1 gives the localized safeguard label with zone.png
        /// and type 2 the restricted label with zone_no.png; any other type leaves name and ico as
        /// empty strings.
        /// </summary>
        static public OIdynamic getAlarmZoneOIdinamic(FMWork worker, UInt64 zone_id, String localiz)
        {
            try
            {
                OIdynamic ret = new OIdynamic();

                List<string> tNames = new List<string>();
                List<string> fNames = new List<string>();
                tNames.Add("f_geozones_control");
                tNames.Add("f_events");
                fNames.Add("f_geozones_control.name");
                fNames.Add("f_geozones_control.type");
                fNames.Add("f_events.crit");
                string where = String.Format("f_geozones_control.geozones_control_id={0} and f_geozones_control.event_id=f_events.event_id", zone_id);

                System.Data.DataRow dr = worker.SelectRow(tNames, fNames, where, "");
                if (dr == null) return null;

                ret.val = dr["name"].ToString();
                ret.sid = zone_id;
                ret.st = Convert.ToInt32(dr["crit"]);
                if (dr["type"].ToString() == "1")
                {
                    ret.name = WebStatic.lang.translate("GeoZoneSafeguard", localiz);
                    ret.ico = "zone.png";
                }
                if (dr["type"].ToString() == "2")
                {
                    ret.name = WebStatic.lang.translate("GeoZoneRestricted", localiz);
                    ret.ico = "zone_no.png";
                }
                return ret;
            }
            catch
            {
            }
            return null;
        }
    }
}
