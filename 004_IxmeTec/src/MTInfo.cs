/*
 * Stores one telemetry record: an object id, terminal and server timestamps, and sensor readings
 * kept in three hashtables by value type (double, ulong, string). The numeric adders remove the
 * key from the other numeric table, so a numeric key sits in only one of the two, and the numeric
 * readers fall back across both tables and across "name"/"name1" spellings. GetStr writes the
 * record as one comma-separated line that GetMTI parses back, marking ulong values with "=u" and
 * strings with "==". GetStrFm4 writes only the sensor pairs and leaves out position fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace IxmeTec
{
    public class MTInfo
    {
        public ulong MTid = 0;
        public string IMEI;
        public Hashtable Sensors = new Hashtable();
        public Hashtable SensorsUInt64 = new Hashtable();
        public Hashtable StringSensors = new Hashtable();
        public DateTime MTDate;
        public DateTime SRVDate;

        public MTInfo()
        {

        }

        /// <summary>
        /// Dropping the key from the ulong table keeps GetStr from writing it twice and
        /// getSensorsCount from counting it twice.
        /// </summary>
        public void addSensor(string key,double val)
        {
            SensorsUInt64.Remove(key);
            Sensors[key] = val;
        }

        /// <summary>
        /// Leaves both numeric tables untouched, so the same key can be present here and in one
        /// numeric table at once.
        /// </summary>
        public void addSensor(string key, string val)
        {
            StringSensors[key]  = val;
        }

        public void addSensorUInt64(string key, ulong val)
        {
            Sensors.Remove(key);
            SensorsUInt64[key] = val;
        }

        /// <summary>
        /// Lookup order in Sensors is the exact key, then key+"1" when the key does not end in a
        /// digit, then the key minus a trailing "1" when the character before it is not a digit;
        /// the same three steps then run on SensorsUInt64. "temp" finds "temp1" and "temp1" finds
        /// "temp", but "ain11" never falls back to "ain1". A miss or any exception gives NaN.
        /// </summary>
        public double getSensorValue(string key)
        {
            try
            {
                if (Sensors.ContainsKey(key)) return (double)Sensors[key];
                if (key.Length>0 && !Char.IsNumber(key[key.Length-1]) && Sensors.ContainsKey(key+"1")) return (double)Sensors[key + "1"];
                if (key.Length > 1 && key[key.Length-1]=='1' && !Char.IsNumber(key[key.Length - 2]) && Sensors.ContainsKey(key.Substring(0,key.Length-1))) return (double)Sensors[key.Substring(0, key.Length - 1)];

                if (SensorsUInt64.ContainsKey(key)) return Convert.ToDouble(SensorsUInt64[key]);
                if (key.Length > 0 && !Char.IsNumber(key[key.Length - 1]) && SensorsUInt64.ContainsKey(key + "1")) return Convert.ToDouble(SensorsUInt64[key + "1"]);
                if (key.Length > 1 && key[key.Length - 1] == '1' && !Char.IsNumber(key[key.Length - 2]) && SensorsUInt64.ContainsKey(key.Substring(0, key.Length - 1))) return Convert.ToDouble(SensorsUInt64[key.Substring(0, key.Length - 1)]);
            }
            catch
            {
            }
            return double.NaN;
        }

        /// <summary>
        /// Mirror of getSensorValue with the ulong table searched first. A miss returns 0, the same
        /// as a stored 0. Convert.ToUInt64 rounds a double (2.5 becomes 2) and throws on NaN or
        /// values below zero that round below 0; the exception is swallowed and 0 is returned.
        /// </summary>
        public ulong getSensorUInt64Value(string key)
        {
            try
            {
                if (SensorsUInt64.ContainsKey(key)) return (ulong)SensorsUInt64[key];
                if (key.Length > 0 && !Char.IsNumber(key[key.Length - 1]) && SensorsUInt64.ContainsKey(key + "1")) return (ulong)SensorsUInt64[key + "1"];
                if (key.Length > 1 && key[key.Length - 1] == '1' && !Char.IsNumber(key[key.Length - 2]) && SensorsUInt64.ContainsKey(key.Substring(0, key.Length - 1))) return (ulong)SensorsUInt64[key.Substring(0, key.Length - 1)];

                if (Sensors.ContainsKey(key)) return Convert.ToUInt64(Sensors[key]);
                if (key.Length > 0 && !Char.IsNumber(key[key.Length - 1]) && Sensors.ContainsKey(key + "1")) return Convert.ToUInt64(Sensors[key + "1"]);
                if (key.Length > 1 && key[key.Length - 1] == '1' && !Char.IsNumber(key[key.Length - 2]) && Sensors.ContainsKey(key.Substring(0, key.Length - 1))) return Convert.ToUInt64(Sensors[key.Substring(0, key.Length - 1)]);
            }
            catch
            {
            }
            return ulong.MinValue;
        }

        /// <summary>
        /// Exact key only, without the "1" fallback that the getters use.
        /// </summary>
        public bool ContainsSensor(string key)
        {
            if (Sensors.ContainsKey(key)) return true;
            if (SensorsUInt64.ContainsKey(key)) return true;
            if (StringSensors.ContainsKey(key)) return true;
            return false;
        }

        public void delSensVal(string key)
        {
            if (Sensors.ContainsKey(key)) Sensors.Remove(key);
            if (SensorsUInt64.ContainsKey(key)) SensorsUInt64.Remove(key);
            if (StringSensors.ContainsKey(key)) StringSensors.Remove(key);
        }

        /// <summary>
        /// A key held both in StringSensors and in a numeric table is counted twice.
        /// </summary>
        public int getSensorsCount()
        {
            return Sensors.Count + SensorsUInt64.Count + StringSensors.Count;
        }

        /// <summary>
        /// Produces "MTid,MTDate,SRVDate,key=val,key=uval,key==text". For example, id 7 with temp
        /// 21.5 and a ulong odo of 900 gives "7,&lt;MTDate&gt;,&lt;SRVDate&gt;,temp=21.5,odo=u900".
        /// </summary>
        public string GetStr()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(MTid);
            // The leading comma inside the format string is a literal, so it supplies the field
            // separator.
            sb.Append(MTDate.ToString(",yyyy-MM-dd HH:mm:ss"));
            sb.Append(SRVDate.ToString(",yyyy-MM-dd HH:mm:ss"));
            foreach (DictionaryEntry kvp in Sensors)
            {
                sb.Append(",");
                sb.Append(kvp.Key.ToString());
                sb.Append("=");
                // A comma decimal separator from the current culture would split the field, so it
                // becomes '.', which is the form GetMTI parses.
                sb.Append(kvp.Value.ToString().Replace(',', '.'));
            }
            foreach (DictionaryEntry kvp in SensorsUInt64)
            {
                sb.Append(",");
                sb.Append(kvp.Key.ToString());
                sb.Append("=u");
                sb.Append(kvp.Value.ToString());
            }
            foreach (DictionaryEntry kvp in StringSensors)
            {
                sb.Append(",");
                sb.Append(kvp.Key.ToString());
                sb.Append("==");
                // Commas in text become '|' so the value stays one field. GetMTI turns every '|'
                // back into ',', so a '|' already in the text also comes back as a comma.
                sb.Append(kvp.Value.ToString().Replace(',', '|'));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keys matched case-sensitively and skipped by GetStrFm4 in all three tables.
        /// </summary>
        private static List<string> excludeFM4Sensors = new List<string>() { "lat", "lon", "sat", "speed" };
        /// <summary>
        /// Writes only the pairs, with no id or dates, and writes ulong values without the "u"
        /// marker. The result has no leading comma and is empty when nothing is left after
        /// exclusion.
        /// </summary>
        public string GetStrFm4()
        {
            StringBuilder sb = new StringBuilder();

            foreach (DictionaryEntry kvp in Sensors)
            {
                if (excludeFM4Sensors.Contains(kvp.Key.ToString()))
                {
                    continue;
                }
                
                sb.Append(",");
                sb.Append(kvp.Key.ToString());
                sb.Append("=");
                sb.Append(kvp.Value.ToString().Replace(',', '.'));
            }
            foreach (DictionaryEntry kvp in SensorsUInt64)
            {
                if (excludeFM4Sensors.Contains(kvp.Key.ToString()))
                {
                    continue;
                }
                sb.Append(",");
                sb.Append(kvp.Key.ToString());
                sb.Append("=");
                sb.Append(kvp.Value.ToString());
            }
            foreach (DictionaryEntry kvp in StringSensors)
            {
                if (excludeFM4Sensors.Contains(kvp.Key.ToString()))
                {
                    continue;
                }
                sb.Append(",");
                sb.Append(kvp.Key.ToString());
                sb.Append("==");
                sb.Append(kvp.Value.ToString().Replace(',', '|'));
            }
            if (sb.Length == 0) return "";
            return sb.ToString().Substring(1);
        }

        /// <summary>
        /// Fields 0–2 must be the id and two "yyyy-MM-dd HH:mm:ss" dates. A missing or malformed
        /// one throws to the caller, because those parses sit outside any try. Each later field is
        /// parsed in its own try, so a bad sensor field is silently skipped.
        /// </summary>
        public static MTInfo GetMTI(string line)
        {
            MTInfo MT = new MTInfo();
            // A copy of ru-RU with '.' as decimal separator, used only for double.Parse, so values
            // written by GetStr read back.
            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("ru-RU");
            ci.NumberFormat.NumberDecimalSeparator = ".";
            System.Globalization.CultureInfo provider = CultureInfo.InvariantCulture;
            string format = "yyyy-MM-dd HH:mm:ss";
            string[] data = line.Split(',');

            MT.MTDate = DateTime.ParseExact(data[1], format, provider);
            MT.SRVDate = DateTime.ParseExact(data[2], format, provider);

            MT.MTid = ulong.Parse(data[0]);
            for (int i = 3; i < data.Length; i++)
            {
                try
                {
                    // "==" has to be tested before "=u". A field like "mode==up" contains "=u" and
                    // would otherwise be read as a ulong.
                    if (data[i].Contains("=="))
                    {
                        // With empty entries removed, "k==" yields one part and is dropped. Text
                        // containing another "==" yields three parts and is dropped too.
                        string[] sp = data[i].Split(new string[] { "==" }, StringSplitOptions.RemoveEmptyEntries);
                        if (sp.Length == 2) MT.addSensor(sp[0], sp[1].Replace('|',','));
                    }
                    else
                    {
                        if (data[i].Contains("=u"))
                        {
                            string[] sp = data[i].Split(new string[] { "=u" }, StringSplitOptions.RemoveEmptyEntries);
                            MT.addSensorUInt64(sp[0], ulong.Parse(sp[1]));
                        }
                        else
                        {
                            // Only the first two parts are used, so anything after a second '=' is
                            // ignored.
                            string[] sp = data[i].Split('=');
                            MT.addSensor(sp[0], double.Parse(sp[1],ci.NumberFormat));
                        }
                    }
                }
                catch
                {
                }
            }
            return MT;
        }
    }
}
