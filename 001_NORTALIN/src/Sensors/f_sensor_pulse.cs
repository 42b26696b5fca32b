/*
 * Produces a calibrated, filtered reading from one input sensor, optionally gated by an
 * ignition-type input so that values recorded with the ignition off are ignored. SetSensorInputs
 * sorts the inputs into the value source and the ignition source and loads units, calibration and
 * filtering from the sensor properties. The methods that read values return early while the value
 * input is unset. BeginSensorWork seeds the FOI and the cached ignition state from stored data,
 * and CalcNewData handles live samples. GetSensorData serves graphs, the last usable value and
 * single-row conversion, while GetParamDstatic runs a similar last-value search without an
 * instance, reading calibration and filtering from f_properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using NORTALIN.Web;

namespace NORTALIN.Sensors
{
    public class f_sensor_pulse : Fsensor
    {
        /// <summary>
        /// InSens supplies the measured value and its stored column; InIgn, when set, decides
        /// whether a sample counts.
        /// </summary>
        private Fsensor InSens = null;
        private Fsensor InIgn = null;
        /// <summary>
        /// The last ignition state seen by CalcNewData or read in BeginSensorWork.
        /// </summary>
        private bool IgnState = false;
        private calibration Calibration;

        /// <summary>
        /// The sensor has no column of its own: it reads and reports the column of its value input,
        /// or an empty name while that input is unset.
        /// </summary>
        public override string getDBcolName()
        {
            if (InSens == null) return "";
            return InSens.sensor_sys_name;
        }
        public override void SensInit()
        {
            Calibration = null;
            Filter = null;
            InSens = null;
            InIgn = null;
            IgnState = false;
            mustCalcNewData = true;
        }
        public override void SetSensorInputs()
        {

            if (InSensors == null || InSensors.Count == 0)
            {
                    worker.Add("f_sensor_pulse Missing InSensorS", "sensor_id=" + sensor_id);
                return;
            }
            // Inputs whose simple name is di, dop_di, ign, di_ai or dikey become the ignition
            // source, and any other input becomes the value source. With several of one kind, the
            // last one wins.
            foreach (SensorInDescr sid in InSensors)
            {
                if (sid.SensorIn != null)
                {
                    switch (sid.SensorIn.sensor_sys_name_simple)
                    {
                        case "di":
                        case "dop_di":
                        case "ign":
                        case "di_ai":
                        case "dikey":
                            InIgn = sid.SensorIn; break;
                        default:
                            InSens = sid.SensorIn; break;
                    }
                }
            }

            if (InSens == null)
            {
                    worker.Add("f_sensor_pulse Missing InSensor", "sensor_id=" + sensor_id);
                return;
            }
            try
            {
                // A missing units key throws and is ignored, keeping the current unit.
                this.SensorUnits = SensorProperties["units"];
            }
            catch { }

            string s = "";
            try
            {
                // A missing calibration or filtering key leaves s empty, and the object is still
                // built from that empty string.
                s = SensorProperties["calibration"];
            }
            catch { }
            Calibration = new calibration(s);

            s = "";
            try
            {
                s = SensorProperties["filtering"];
            }
            catch { }
            Filter = new sensor_filter(s);
        }

        public override void BeginSensorWork(bool fillFOI)
        {
            // Runs only when the FOI is to be filled.
            if (!fillFOI) return;
            // When stored data exists, the latest usable value seeds the FOI, the current value
            // and LastTime, so CalcNewData later rejects samples older than it.
            if (CheckForNullData())
            {

                object o = GetSensorData(DateTime.MinValue, DateTime.MinValue, FMQuery.SensorParameter.laststate.ToString());
                if (o != null)
                {
                    KeyValuePair<DateTime, double> VT = (KeyValuePair<DateTime, double>)o;
                    sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, VT.Key, VT.Value);
                    NewData(VT.Value);
                    LastTime = VT.Key;
                }
                else
                {
                    // With no result, the null flag is set only when the value input is a
                    // different sensor that itself has no stored data.
                    if (!ReferenceEquals(InSens, this) && !InSens.CheckForNullData()) SetNullFlag();
                }
            }
            if (InIgn != null)
            {
                try
                {
                    // The stored ignition state is loaded into IgnState only when the ignition
                    // input has received no newer data. A result of another type throws and is
                    // logged.
                    if (!InIgn.NewerDataRecieved)
                    {
                        object o = InIgn.GetSensorData(DateTime.Now, DateTime.Now, FMQuery.SensorParameter.laststate.ToString());
                        if (o != null)
                        {
                            KeyValuePair<DateTime, bool> VT = (KeyValuePair<DateTime, bool>)o;
                            IgnState = VT.Value;
                        }
                    }
                }catch(Exception ex)
                {
                    worker.AddError("Fsensor_pulse BeginSensorWork IgnState, sensor_id=" + sensor_id, ex);
                }
            }
        }

        public override bool CalcNewData(DateTime newTime)
        {
            if (InSens == null) return false;
            // Samples older than LastTime are ignored.
            if (newTime < LastTime) return false;

            try
            {
                bool ignstate = true;
                // With an ignition input, the sample is handled only when that input also has new
                // data. Ignition 0 sets the output to 0 and any other value lets the reading
                // through. Example: ignition 0 gives output 0 and true; ignition 1 with raw 10
                // gives the calibrated value, stored unless filtered.
                if (InIgn != null)
                {
                    if (InIgn.newData)
                    {
                        if (InIgn.getValue() == 0) ignstate = false;
                        IgnState = ignstate;
                    }
                    else return false;
                }
                if (ignstate)
                {
                    double d = InSens.getValue();
                    d = Calibration.getCalibrValue(d);
                    // A filtered value changes neither the current value nor the FOI, yet the call
                    // still returns true.
                    if (!Filter.IsFiltered(d))
                    {
                        NewData(d);
                        sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, d);
                    }
                }
                else OutSensorValue = 0;
                return true;
            }
            catch (Exception ex)
            {
                worker.AddError("Fsensor_pulse CalcNewData, sensor_id=" + sensor_id, ex);
            }
            return false;
        }

        /// <summary>
        /// From To
        /// Для получения последнего сообщения, в параметре указываем _param = "laststate"
        /// </summary>
        public override object GetSensorData(DateTime From, DateTime To, string _param)
        {
            if (InSens == null) return base.GetSensorData(From, To, _param);
            try
            {

                // graph serves the calibrated series for a period; laststate and pulsestate find
                // the newest usable value.
                params_helper parH = new params_helper(_param, FMQuery.SensorParameter.graph.ToString());

                switch (parH.parameter)
                {
                    case "graph":
                        {
                            // Without stored data, an empty result object is returned instead of
                            // running a query.
                            if (!CheckForNullData())
                            {
                                return getEmptyApiParamValues(parH.parameter);
                            }
                            List<string> cols = new List<string>();
                            StringBuilder whereQuery = new StringBuilder();
                            cols.Add("id"); cols.Add("p_time"); cols.Add(InSens.getDBcolName());
                            whereQuery.Append(" and ");whereQuery.Append( InSens.getDBcolName()); whereQuery.Append(" is not null");
                            string ignColName = "";
                            if (InIgn != null)
                            {
                                try
                                {
                                    ignColName = InIgn.getDBcolName();
                                    cols.Add(ignColName);
                                    whereQuery.Append( " and "); whereQuery.Append( ignColName); whereQuery.Append(" is not null");
                                }
                                catch { }
                            }

                            // The query filters only by time, so rows with a null value or
                            // ignition cell are read too and handled in the loop.
                            DataTable dt = worker.SelectTable(new List<string>() { "f_d_" + object_id }, cols,
                                            "p_time" + ">=" + worker.GetDateTime(From) + " and " + "p_time" + "<=" + worker.GetDateTime(To),
                                            "p_time", true, false, "");

                            ApiParamValues apv = new ApiParamValues();
                            apv.oid = object_id;
                            apv.sid = sensor_id;
                            apv.param = parH.parameter;
                            // vals stays null when the period has no rows.
                            if (dt.Rows.Count > 0) apv.vals = new List<ValuePoint>();

                            string igns = "1";
                            bool actual = true;
                            bool _ignState = false;
                            // The ignition state carries from row to row. A row with an empty
                            // ignition cell keeps the previous row's state, and for the first row
                            // the state comes from the ignition sensor's ignstate answer. Example:
                            // ignition cells 1, empty, 0, empty give on, on, off, off.
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                DataRow r = dt.Rows[i];

                                if (InIgn != null)
                                {
                                    igns = r[ignColName].ToString();
                                    if (!string.IsNullOrEmpty(igns))
                                    {
                                        int ig = (int)InIgn.getSimpleValue(Web.WebStatic.StrToDbl(igns));
                                        if (ig == 0)
                                            actual = false;
                                        else
                                            actual = true;
                                    }

                                    if (i == 0)
                                    {
                                        if (string.IsNullOrEmpty(igns))
                                        {
                                            try
                                            {
                                                object objIgn = InIgn.GetSensorData(From, To, FMQuery.SensorParameter.ignstate.ToString());
                                                if (objIgn != null)
                                                {
                                                    if (((KeyValuePair<DateTime, bool>)objIgn).Value) _ignState = true;
                                                    else _ignState = false;
                                                }
                                            }
                                            catch { _ignState = false; }
                                        }
                                    }
                                    if (string.IsNullOrEmpty(igns)) actual = _ignState;
                                    _ignState = actual;
                                }

                                // Rows with no value, or recorded with the ignition off, are left
                                // out, as are values removed by the filter after calibration.
                                if (Convert.IsDBNull(r[InSens.sensor_sys_name])) continue;
                                if (r[InSens.sensor_sys_name] == null || string.IsNullOrEmpty(r[InSens.sensor_sys_name].ToString())) continue;
                                if (!actual && InIgn != null) continue;
                                ValuePoint vp = new ValuePoint();
                                vp.tm = Convert.ToDateTime(r["p_time"]).ToString(WebStatic.datePatt);
                                vp.id = r["id"].ToString();
                                vp.val = Calibration.getCalibrValue(Web.WebStatic.StrToDbl(r[InSens.sensor_sys_name]));
                                if (!Filter.IsFiltered(vp.val))
                                {
                                    apv.vals.Add(vp);
                                }
                                
                            }
                            apv.result = "Ok";
                            return apv;
                        }
                    case "laststate":
                    case "pulsestate":
                        {
                            if (!CheckForNullData()) return null;
                            DataRow dr = null;

                            // At most 1000 rows are examined, newest first, before giving up with
                            // null.
                            int cycl = 1000;
                            DateTime dd = DateTime.MaxValue;
                            // pulsestate searches only before From; laststate starts from the
                            // newest row.
                            if (parH.parameter == FMQuery.SensorParameter.pulsestate.ToString()) dd = From;

                            List<string> _cols = new List<string>() { "p_time", InSens.getDBcolName() };
                            if (InIgn != null) _cols.Add(InIgn.getDBcolName());
                            do
                            {
                                cycl--;
                                // Each pass reads the newest row before dd that has a value; dd
                                // moves back whenever a row is rejected.
                                if (dd == DateTime.MaxValue)
                                    dr = worker.SelectRow("f_d_" + object_id, _cols, InSens.getDBcolName() + " is not null", "p_time", false, "");
                                else
                                    dr = worker.SelectRow("f_d_" + object_id, _cols, "p_time" + "<" + worker.GetDateTime(dd) + " AND " +
                                        InSens.getDBcolName()+" is not null", "p_time", false, "");
                                if (dr != null)
                                {
                                    if (InIgn != null)
                                    {
                                        bool _ignState = false;
                                        string igns = dr[InIgn.DBColumnName].ToString();
                                        if (!string.IsNullOrEmpty(igns))
                                        {
                                            int ig = (int)InIgn.getSimpleValue(Web.WebStatic.StrToDbl(igns));
                                            // Ignition off moves dd to this row, so the next pass
                                            // looks at an earlier row.
                                            if (ig == 0)
                                            {
                                                _ignState = false;
                                                dd = Convert.ToDateTime(dr["p_time"]);
                                            }
                                            else
                                                _ignState = true;
                                        }
                                        // An empty ignition cell is resolved through the ignition
                                        // sensor's ignstate for the period; if that reports off,
                                        // dd moves to the time it returns.
                                        if (string.IsNullOrEmpty(igns))
                                        {
                                            try
                                            {
                                                object objIgn = InIgn.GetSensorData(From, To, FMQuery.SensorParameter.ignstate.ToString());
                                                if (objIgn != null)
                                                {
                                                    KeyValuePair<DateTime, bool> VT = (KeyValuePair<DateTime, bool>)objIgn;
                                                    if (VT.Value) _ignState = true;
                                                    else
                                                    {
                                                        _ignState = false; 
                                                        dd=VT.Key;
                                                    }
                                                }
                                            }
                                            catch { _ignState = false; }
                                        }
                                        // In a do-while, continue jumps to the loop condition, so
                                        // the rejected row starts the next pass.
                                        if (!_ignState) continue;
                                    }

                                    double val = Web.WebStatic.StrToDbl(dr[InSens.getDBcolName()]);
                                    val = Calibration.getCalibrValue(val);
                                    if (!Filter.IsFiltered(val))
                                    {
                                        KeyValuePair<DateTime, Double> kv = new KeyValuePair<DateTime, double>
                                        (
                                            Convert.ToDateTime(dr["p_time"]),
                                            val
                                        );
                                        // Example: newest rows t3 (value 5, ignition 0) and t2
                                        // (value 4, ignition 1). t3 is rejected, dd becomes t3,
                                        // and the result is t2 with the calibrated 4.
                                        return kv;
                                    }
                                    else
                                    {
                                        dd = Convert.ToDateTime(dr["p_time"]);
                                    }
                                }
                            } while (dr != null && cycl > 0);
                            return null;
                        }
                    default: break;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_dutdrt GetSensorData, sensor_id=" + sensor_id, ex);
            }
            return base.GetSensorData(From, To, _param);
        }

        /// <summary>
        /// Сразу конвертированные в выходные данные
        /// </summary>
        public override double GetSensorData(DataRow dr)
        {
            try
            {
                // Converts one stored row through this sensor's DBColumnName. NaN comes back for a
                // null or empty cell, a row with ignition 0, a value at or below
                // WebStatic.NANvalue2, or a filtered value.
                string sc_name = DBColumnName;
                if (string.IsNullOrEmpty(sc_name)) return double.NaN;
                if (!Convert.IsDBNull(dr[sc_name]))
                {
                    bool actual = true;
                    try
                    {
                        // A missing ignition column throws and is ignored, leaving the row treated
                        // as ignition on.
                        if (InIgn != null)
                        {
                            string igns = "1";
                            igns = dr[InIgn.getDBcolName()].ToString();
                            if (!string.IsNullOrEmpty(igns))
                            {
                                int ig = (int)InIgn.getSimpleValue(Web.WebStatic.StrToDbl(igns));
                                if (ig == 0)
                                    actual = false;
                                else
                                    actual = true;
                            }
                        }
                    }catch { }
                    if (!actual && InIgn != null) return double.NaN;

                    string vs = dr[sc_name].ToString();
                    if (string.IsNullOrEmpty(vs)) return double.NaN;
                    double val = Web.WebStatic.StrToDbl(vs);
                    if (val <= WebStatic.NANvalue2) return Double.NaN;

                   val = Calibration.getCalibrValue(val);
                   // Here a null Filter lets every calibrated value through.
                   if (Filter == null || !Filter.IsFiltered(val))
                       return val;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("Fsensor pulse GetSensorData DataRow", ex);
            }
            return Double.NaN;
        }

        /// <summary>
        /// Finds the latest usable value of sensor sid at or before dt without a sensor instance.
        /// It reads the column name from wsos and calibration and filtering from f_properties, then
        /// stores the value in the sensor's val and the row time in the returned object.
        /// </summary>
        public static OIdynamic GetParamDstatic(FMWork w, DateTime dt, WebSimpleObjectSensors wsos, ulong sid, DataRow fdRow)
        {
            try
            {

                Web.WebSimpleSensor wss = wsos.getSensor(sid);
                string d_name = "";
                
                if (wss == null) return null;

                d_name = wss.s_col;
                if (string.IsNullOrEmpty(d_name)) return null;

                OIdynamic oi = new OIdynamic();
                // val is reset first. If no row qualifies, the object is still returned with its
                // time unset and val at 0, while a sensor without stored data returns null.
                wss.val = 0;
                if (!Fsensor.CheckForNullData(w, sid)) return null;
                DataRow r = null;

                // Up to 1000 rows are tried.
                int cycl = 1000;
                DateTime end = dt;
                // The first pass includes a row exactly at dt; after a filtered row the bound
                // becomes strict, so that row is not read again.
                string endCmp = "<=";
                
                List<string> _cols = new List<string>() { "p_time", d_name };

                string calibr = w.SelectField("f_properties", "value", "sensor_id=" + sid + " AND key=" + NORTALIN.Protocols.sensor_proporties_list.calibration, "");
                calibration calibration = new calibration(calibr);
                calibr = w.SelectField("f_properties", "value", "sensor_id=" + sid + " AND key=" + NORTALIN.Protocols.sensor_proporties_list.filtering, "");
                sensor_filter filter = new sensor_filter (calibr);

                do
                {
                    cycl--;
                    // Each pass looks only within two days before the current bound, so the window
                    // slides back with each filtered row. Example: dt at 12:00 on day 10 reads day
                    // 8 12:00 to day 10 12:00; a filtered row at day 9 09:00 moves the next window
                    // to day 7 09:00 through just before day 9 09:00.
                    r = w.SelectRow("f_d_" + wsos.oid, _cols,
                               "p_time" + endCmp + w.GetDateTime(end) +" and " + "p_time" +">=" + w.GetDateTime(end.AddDays(-2)) + " AND " +
                                d_name + " is not null", "p_time", false, "");
                    if (r != null)
                    {
                        double val = NORTALIN.Web.WebStatic.StrToDbl(r[d_name]);
                        val = calibration.getCalibrValue(val);
                        if (!filter.IsFiltered(val))
                        {
                            oi.dtt = Convert.ToDateTime(r["p_time"]);
                            wss.val = val;
                            break;
                        }
                        else
                        {
                            end = Convert.ToDateTime(r["p_time"]);
                            endCmp = "<";
                        }
                    }
                } while (r != null && cycl > 0);
                return oi;
            }
            catch (Exception ex)
            {
                w.AddError("Fsensor GetParamDD, dt=" + dt, ex);
                return null;
            }
        }
   }
}
