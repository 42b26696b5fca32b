/*
 * Derives an address sensor from a GPS sensor. The first input sensor is the GPS source, and its
 * own inputs named lat, lon and sat supply the coordinates and the satellite count.
 * SetSensorInputs must run first to resolve those inputs and the min_sat threshold.
 * BeginSensorWork and CalcNewData then pack latitude and longitude into one double with
 * FMAclient.getDoubleLatLon and write it to the FOI store when enough satellites are seen.
 * GetParamD and GetParamDaddress turn a stored FOI row into a display object, resolving the packed
 * value to address text through FMA.getAddress.
 */
using System;
using System.Web;
using System.Windows.Forms;
using System.Data;
using Newtonsoft.Json;

using NORTALIN.Base;
using NORTALIN.Web;

namespace NORTALIN.Sensors
{
    public class f_sensor_address : Fsensor
    {
        /// <summary>
        /// Set by SetSensorInputs and null until then, or when the GPS sensor has no matching
        /// input; CalcNewData returns false while any of lat, lon or sat is null.
        /// </summary>
        Fsensor InSensLat = null;
        Fsensor InSensLon = null;
        Fsensor InSensSat = null;
        Fsensor InSensGPS = null;
       
        /// <summary>
        /// Last packed coordinate written to the FOI store, which lets CalcNewData skip unchanged
        /// positions; SensInit resets it to 0, so the first fix is written unless it packs to 0.
        /// </summary>
        double LastLatLon = 0;
        /// <summary>
        /// Minimum satellite count for a fix to be used; replaced by the GPS sensor's min_sat
        /// property in SetSensorInputs.
        /// </summary>
        double minsat = 4;
        public override void SensInit()
        {
            InSensLat = null;
            InSensLon = null;
            InSensSat = null;
            InSensGPS = null;
            LastLatLon = 0;
        }
        public override void SetSensorInputs()
        {
             // Only the first entry of InSensors is used; an empty list is logged and every input
             // stays null.
             if (InSensors == null || InSensors.Count == 0 ) { worker.Add("f_sensor_address Missing InSensorS", "sensor_id=" + sensor_id); return; }
            try
            {
                InSensGPS = InSensors[0].SensorIn;

                // Inputs are matched on sensor_sys_name_simple; if several share a name, the last
                // one in the list is kept.
                foreach (SensorInDescr SensorS in InSensGPS.InSensors)
                {
                    if (SensorS.SensorIn == null) continue;
                    if (SensorS.SensorIn.sensor_sys_name_simple == "lat") InSensLat = SensorS.SensorIn;
                    if (SensorS.SensorIn.sensor_sys_name_simple == "lon") InSensLon = SensorS.SensorIn;
                    if (SensorS.SensorIn.sensor_sys_name_simple == "sat") InSensSat = SensorS.SensorIn;
                }

                // If any of the three is missing, the method logs and returns without setting
                // mustCalcNewData.
                if (InSensGPS == null || InSensLat == null || InSensLon == null || InSensSat == null)
                {
                    worker.Add("f_sensor_address Missing InSensor 2", "sensor_id=" + sensor_id); return;
                }
                string tmin = InSensGPS.getSensorsProperty("min_sat");
                if (string.IsNullOrEmpty(tmin)) tmin = "4";
                // A min_sat value that does not parse makes TryParse leave minsat at 0.
                double.TryParse(tmin, out minsat);
                mustCalcNewData = true;
            }
            catch (Exception e)
            {
                worker.AddError("f_sensor_address SetSensorInputs error, sensor_id=" + sensor_id, e);
            }
        }
        public override void BeginSensorWork(bool fillFOI)
        {
            try
            {
                // Writes one initial FOI record stamped with the GPS sensor's LastTime when the
                // fix has at least minsat satellites and both coordinates are valid; if the inputs
                // were never resolved, the resulting exception is caught and logged below.
                if (InSensSat.getValue() >= minsat)
                {
                    if (SensorManager.IsValidDoubleValue(InSensLat.getValue()) && SensorManager.IsValidDoubleValue(InSensLon.getValue()))
                    {
                        // Errors while packing or writing are dropped without logging, unlike the
                        // outer handler.
                        try
                        {
                            LastLatLon = FMAclient.getDoubleLatLon(InSensLat.getValue(), InSensLon.getValue());                            
                            worker.Add2foi(object_id, sensor_id, sensor_type_id, InSensGPS.LastTime, LastLatLon);
                        }
                        catch
                        {
                        }

                    }
                }
            }
            catch (Exception e)
            {
                worker.AddError("f_sensor_address BeginSensorWork FOI, sensor_id=" + sensor_id, e);
            }
        }
        public override bool CalcNewData(DateTime newTime)
        {
            if (InSensLat == null || InSensLon == null || InSensSat == null) return false;
            try
            {
                // A timestamp before LastTime or a satellite count below minsat ends the
                // calculation with false; see checkValid.
                if (!checkValid(newTime, InSensSat.getValue())) return false;               
                try
                {
                        double ll = FMAclient.getDoubleLatLon(InSensLat.getValue(), InSensLon.getValue());
                        // Writes only when the packed position changed; a vehicle standing still
                        // yields the same value and adds no FOI record.
                        if (ll != LastLatLon)
                        {
                            LastLatLon = ll;                            
                            worker.Add2foi(object_id, sensor_id, sensor_type_id, newTime, LastLatLon);
                        }
                    }                    
                catch
                {
                }
                // Returns true even when packing or writing failed, because the inner block
                // swallows that error.
                return true;

            }
            catch (Exception e)
            {
                worker.AddError("f_sensor_address CalcNewData, sensor_id=" + sensor_id, e);
                return false;
            }
        }

        /// <summary>
        /// Both checks always run: with minsat 4, p = 3 returns false and sets OutSensorValue to 0,
        /// while an early time with p = 5 returns false and leaves OutSensorValue unchanged.
        /// </summary>
        private bool checkValid(DateTime newTime, double p)
        {
            bool ret = true;
            if (newTime < LastTime)
            {
                ret = false;
            }
            if (p < minsat)
            {
                OutSensorValue = 0;
                ret = false;

            }
            return ret;
        }

        public override OIdynamic GetParamD(FMWork w, DataRow dr_foi)
        {
            try
            {
                // A row whose sensor is not marked visible gives null instead of a display object.
                if (dr_foi["sensor_vis"].ToString() == "1")
                {
                    OIdynamic o = new OIdynamic();
                    o.dtt = Convert.ToDateTime(dr_foi["dt"]);
                    o.haveChart = false;
                    o.ico = dr_foi["sensor_icon"].ToString();
                    // A non-empty per-row icon overrides the sensor's default icon.
                    if (!Convert.IsDBNull(dr_foi["icon"]) && !string.IsNullOrEmpty(dr_foi["icon"].ToString())) o.ico = dr_foi["icon"].ToString();
                    if (string.IsNullOrEmpty(o.ico)) o.ico = "";
                    o.name = dr_foi["sensor_name"].ToString();
                    o.sid = UInt64.Parse(dr_foi["sid"].ToString());
                    double dd = WebStatic.StrToDbl(dr_foi["val"].ToString());
                    string v = dd.ToString();
                    string ut = dr_foi["sensor_units_type"].ToString();
                    if (string.IsNullOrEmpty(ut)) ut = "";
                    string u = dr_foi["sensor_units"].ToString();
                    // Only the address unit type turns val into text here.
                    if (ut == "address")
                    {
                        string ambient = dr_foi["tval"].ToString();
                        string ambOld = ambient;
                        string valstr = dr_foi["val"].ToString();
                        double val = 0;
                        if (!string.IsNullOrEmpty(valstr)) double.TryParse(valstr, out val);                        
                        // tval holds cached address text, and getAddress may replace it through
                        // the ref argument. A changed text is written back to the FOI store with
                        // the same time and packed value, so later reads can reuse it.
                        o.val = FMA.getAddress(val, ref ambient);
                        if (ambOld != ambient)
                        {
                            try
                            {
                                UInt64 oid = UInt64.Parse(dr_foi["oid"].ToString());
                                // An object id of 0 skips the write-back; parse or write errors
                                // are logged as debug and the display object is still returned.
                                if (oid != 0)
                                {
                                    string res = w.Add2foi(oid, o.sid, sensor_type_id, o.dtt, val, ambient);
                                    if (string.IsNullOrEmpty(res)) res = "IsNullOrEmpty";
                                }
                            }
                            catch (Exception e) { w.AddDebug("address GetParamD", e.ToString()); }
                        }
                    }
                    return o;
                }
                return null;
            }
            catch(Exception e)
            {
                w.AddError("f_sensor_address GetParamD",e);
                return null;
            }
        }
        /// <summary>
        /// Same resolution and write-back as the address branch of GetParamD, but with no
        /// visibility check, icon or name, so every row is treated as an address.
        /// </summary>
        public OIdynamic GetParamDaddress(FMWork w, DataRow dr_foi)
        {
            try
            {
                OIdynamic o = new OIdynamic();
                    o.dtt = Convert.ToDateTime(dr_foi["dt"]);
                    o.haveChart = false;                    
                    o.sid = UInt64.Parse(dr_foi["sid"].ToString());
                    double dd = WebStatic.StrToDbl(dr_foi["val"].ToString());
                    string v = dd.ToString();
                    string ambient = dr_foi["tval"].ToString();
                    string ambOld = ambient;
                    string valstr = dr_foi["val"].ToString();
                    double val = 0;
                    // An empty or unparsable val is resolved as 0.
                    if (!string.IsNullOrEmpty(valstr)) double.TryParse(valstr, out val);
                    o.val =  FMA.getAddress(val, ref ambient);
                    if (ambOld != ambient)
                    {
                        try
                        {
                            UInt64 oid = UInt64.Parse(dr_foi["oid"].ToString());
                            if (oid != 0)
                            {
                                string res = w.Add2foi(oid, o.sid, sensor_type_id, o.dtt, val, ambient);
                                if (string.IsNullOrEmpty(res)) res = "IsNullOrEmpty";
                            }
                        }
                        catch (Exception e) { w.AddDebug("address GetParamDaddress", e.ToString()); }
                    }
                return o;
            }
            catch (Exception e)
            {
                w.AddError("f_sensor_address GetParamDaddress", e);
                return null;
            }
        }


    }
}
