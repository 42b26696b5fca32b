/*
 * Turns numeric action codes from an input sensor into readable state labels. The sensor uses its
 * first input sensor's system name as the column key. GetStrVal looks the code up in
 * f_protocols_states by protocol id, that column name and the code. It translates the state name
 * through WebStatic.lang and caches the resulting suffix per code in LangHash. The static
 * fixParamDoi does the same lookup for a web display object, without a cache, and writes the
 * result into the OIdynamic value. getDBcolName returns an empty string until SetSensorInputs has
 * found an input, so lookups made before then use an empty column name.
 */
using System;

using NORTALIN.Web;

namespace NORTALIN.Sensors
{
    public class f_sensor_act : Fsensor
    {
        /// <summary>
        /// DDL for the lookup table read by both lookups; the composite index covers the protocol
        /// id, column name and code filter they use.
        /// </summary>
        public static string table_create = "CREATE TABLE IF NOT EXISTS f_protocols_states (protocol_id INT(10) UNSIGNED NOT NULL,	protocol_sensor_id BIGINT(20) UNSIGNED NOT NULL, col_name VARCHAR(30) NOT NULL,	act_id INT(10) UNSIGNED NOT NULL, state_name TINYTEXT NULL, INDEX protocol_id_col_name_act_id(protocol_id,col_name,act_id)) CHARACTER SET=utf8";

        private Fsensor InSens = null;

        /// <summary>
        /// Cache from a numeric code to its formatted suffix (" - label" or empty), keyed by the
        /// code only; SensInit does not clear it, so it lasts for the life of the instance.
        /// </summary>
        private System.Collections.Hashtable LangHash = new System.Collections.Hashtable();

        public override string getDBcolName()
        {
            if (InSens == null) return "";
            else return InSens.sensor_sys_name;
        }
        public override void SensInit()
        {
            InSens = null;
            // This sensor only produces labels on demand and computes no per-point values, so it
            // opts out of new-data calculation.
            mustCalcNewData = false;
        }

        public override void SetSensorInputs()
        {
            if (InSensors == null || InSensors.Count == 0)
            {
                worker.Add("f_sensor_act Missing InSensorS", "sensor_id=" + sensor_id.ToString());
            }
            else
            {
                // Only the first input descriptor is used; any others are ignored.
                InSens = InSensors[0].SensorIn;
                if (InSens == null)
                {
                    worker.Add("f_sensor_act Missing InSensor", "sensor_id=" + sensor_id.ToString());
                    return;
                }
            }
        }


        /// <summary>
        /// Returns the code followed by its label, e.g. code 3 with state "Open" gives "3 - Open",
        /// and a code with no stored state gives "3"; any exception yields the bare code.
        /// </summary>
        public override string GetStrVal(double d, string lang= "en-us")
        {
			string atext = "";
			try
			{
                object cc = LangHash[d];
                if (cc != null) atext = cc.ToString();
                else
                {
                    // Single quotes in the column name and code are doubled before they are placed
                    // into the filter text.
                    string _t = worker.SelectField("f_protocols_states", "state_name", string.Format("protocol_id={0} and col_name={1} and act_id={2}",
                        sensorManager.protocol_id, getDBcolName().Replace("'", "''"), d.ToString().Replace("'", "''")), "");
                    if (!string.IsNullOrEmpty(_t))
                    {
                        atext = WebStatic.lang.translate(_t, lang);
                        // A "Not found key" reply from the translator means there is no
                        // translation, so the raw state name is shown after " - " instead.
                        if (atext.StartsWith("Not found key"))
                        {
                            if (string.IsNullOrEmpty(_t)) atext = ""; else atext = " - " + _t;
                        }
                        else atext = " - " + atext;
                    }
                    // Empty results are cached too, so a code with no stored state is not queried
                    // again.
                    LangHash[d] = atext;
                }
                return d.ToString() + atext;
            }
            catch { return d.ToString(); }
		}

        public static void fixParamDoi(FMWork w, ref OIdynamic oi, WebSimpleObjectSensors wsos, ulong sid)
        {
            oi.haveChart = true;
            string val = oi.val.Trim();

            if (string.IsNullOrEmpty(val)) oi.val = "---";
            else
            {

                WebSimpleSensor wss = wsos.getSensor(sid);
                // If the sensor or its column name is missing, oi.val keeps its original,
                // untrimmed value.
                if (wss == null) return;
                string sname = wss.s_col;
                if (string.IsNullOrEmpty(sname)) return;

                string _t = w.SelectField("f_protocols_states", "state_name", string.Format("protocol_id={0} and col_name={1} and act_id={2}", wsos.proto_id, sname.Replace("'", "''"), val.Replace("'", "''")), "");
                // With no stored state name, the trimmed value is shown on its own.
                if (string.IsNullOrEmpty(_t)) oi.val = val;
                else
                {
                    string atext = WebStatic.lang.translate(_t, wsos.lng);
                    if (atext.StartsWith("Not found key"))
                    {
                        if (string.IsNullOrEmpty(_t)) atext = ""; else atext = " - " + _t;
                    }
                    else atext = " - " + atext;
                    oi.val = val + atext;
                }
            }
        }
    }
}
