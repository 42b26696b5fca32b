/*
 * Turns a terminal's latest MTInfo into an API record that holds the IMEI, the device and server
 * times, every sensor value as a name/value string pair, and a result code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using NORTALIN.Web;
using IxmeTec;

namespace NORTALIN.Base {
    [DataContract]
    public class MTInfoApi {

        [DataMember]
        public UInt64 oid { get; set; } = 0;

        [DataMember]
        public String imei { get; set; } = "";

        /// <summary>
        /// The DateTime properties are not serialized themselves; tm and recieve_tm expose them as
        /// text in WebStatic.datePatt.
        /// </summary>
        public DateTime recieveTime { get; set; } = new DateTime(2000, 1, 1);

        public DateTime time { get; set; } = new DateTime(2000, 1, 1);

        [DataMember]
        public String tm { get { return this.time.ToString(WebStatic.datePatt); } set { } }

        [DataMember]
        public String recieve_tm { get { return this.recieveTime.ToString(WebStatic.datePatt); } set { } }

        [DataMember]
        public List<OIstatic> sensors { get; set; } = new List<OIstatic>();

        /// <summary>
        /// GetFromInfo overwrites this with "NoData" or "Ok"; "NoAuth" remains only on instances
        /// built elsewhere.
        /// </summary>
        [DataMember]
        public String result { get; set; } = "NoAuth";

        public static MTInfoApi GetFromInfo(FMWork worker, LoggingTerminalSource info) {
            MTInfoApi res = new MTInfoApi();
            // next try's to get data //
            if (!res.FillOtherInfo(info.mtInfo)) {
                res.result = "NoData";
                return res;
            }

            res.sensors = FillSensorsList(info.mtInfo);
            res.result = "Ok";
            return res;

        }

        /// <summary>
        /// returns other info - by mtinfo - by latest message, if was got otherwise by aids
        /// </summary>
        /// <returns>true if all ok</returns>
        public bool FillOtherInfo(MTInfo mtInfo) {
            bool res = false;
            if (mtInfo == null)
                return res;
            imei = mtInfo.IMEI;
            recieveTime = mtInfo.SRVDate;
            time = mtInfo.MTDate;
            res = true;
            return res;
        }

        public static List<OIstatic> FillSensorsList(MTInfo mtInfo) {
            List<OIstatic> res = new List<OIstatic>();
            if (mtInfo == null)
                return res;

            // Double sensors come first, then UInt64, then string sensors; each value is cast to
            // double, so this table must hold boxed doubles.
            foreach (System.Collections.DictionaryEntry DE in mtInfo.Sensors) {
                int round = 2;
                // Keys "lat" and "lon", in any case, keep 6 decimals and all other double sensors
                // keep 2.
                if (DE.Key.ToString().ToLower() == "lat" || DE.Key.ToString().ToLower() == "lon")
                    round = 6;
                OIstatic oi = new OIstatic() { name = DE.Key.ToString(), val = WebStatic.doubleToStr((double)DE.Value, round) };
                res.Add(oi);
            }
            foreach (System.Collections.DictionaryEntry DE in mtInfo.SensorsUInt64) {
                // UInt64 and string values are copied through ToString without rounding.
                OIstatic oi = new OIstatic() { name = DE.Key.ToString(), val = DE.Value.ToString() };
                res.Add(oi);
            }
            foreach (System.Collections.DictionaryEntry DE in mtInfo.StringSensors) {
                OIstatic oi = new OIstatic() { name = DE.Key.ToString(), val = DE.Value.ToString() };
                res.Add(oi);
            }

            return res;
        }
    }
}
