/*
 * Computes a sensor value from a formula over other sensors' inputs, working from a composite
 * definition that is loaded from the database. SensInit clears the definition, SensInitComposit
 * loads it and binds the input sensors, FillSensorOrderLevel takes the ordering level from it, and
 * BeginSensorWork seeds the last time and value. After that, live values arrive through
 * NewData/CalcNewData. ReCalcData fills stored rows of the f_d_ table whose output column is still
 * null, under a database lock that is released in a finally block. GetSensorData serves either the
 * last boolean state or a time series of stored or recomputed points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Odbc;
using NORTALIN.Web;
using NORTALIN.CompositSensor;

namespace NORTALIN.Sensors
{
    public class f_sensor_composit: Fsensor
    {
        /// <summary>
        /// Resets the sensor so that the next SensInitComposit call reloads the composite
        /// definition instead of reusing an old one.
        /// </summary>
        public override void SensInit()
        {
            mustCalcNewData = true;
            compositSensor = null;
        }

        /// <summary>
        /// Must run after SensInit and after allSensors is populated. An existing definition is
        /// kept, so a repeated call only rebinds the inputs.
        /// </summary>
        public void SensInitComposit(List<Fsensor> allSensors)
        {
            if (compositSensor == null)
                compositSensor = FCompositSensor.LoadByFSensorId(worker, Sensor_id,false);
            if (compositSensor == null)
            {
                // Overwrites any earlier text. In the success path below, loader errors are
                // appended instead.
                detailsNotLoaded = "Not found by sensorId or error parsing from DB";
                return;
            }
            try
            {
                compositSensor.InitInputSensors(worker, allSensors);
                detailsNotLoaded += compositSensor.loadingError;
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_composit SensInitComposit, sensor_id=" + sensor_id, ex);
            }
        }

        /// <summary>
        /// Left empty; the input sensors are bound through SensInitComposit instead.
        /// </summary>
        public override void SetSensorInputs()
        {
        }

        /// <summary>
        /// If no definition is loaded, SensorOrderLevel keeps its previous value.
        /// </summary>
        public override void FillSensorOrderLevel()
        {
            if (compositSensor == null)
                return;
            SensorOrderLevel = compositSensor.GetSensorOrderLevel();
        }

        public override void BeginSensorWork(bool fillFOI)
        {
            // Seeding happens only when the caller asks for FOI filling; otherwise the method does
            // nothing.
            if (!fillFOI)
                return;

            try
            {
                if (compositSensor == null)
                {
                    worker.Add("f_sensor_composit compositSensor not loaded", "sensor_id=" + sensor_id);
                    return;
                }

                foreach (FCompositElement fce in compositSensor.elements)
                {
                    fce.LoadLastInputValue(worker);
                    // LastTime only moves forward, to the newest time among the elements' last
                    // inputs. Example: inputs at 10:00 and 10:05 leave 10:05.
                    LastTime = fce.currentTime > LastTime ? fce.currentTime : LastTime;
                }

                // When no element has any input, LastTime stays at MinValue and no initial value
                // is published.
                if (LastTime != DateTime.MinValue)
                    sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime, compositSensor.CountFormulaValue());
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_composit BeginSensorWork, sensor_id=" + sensor_id, ex);
            }
        }

        public override string getDBcolName()
        {
            return base.getDBcolName();
        }

        /// <summary>
        /// Entry point used by the sensor manager. It adds a second exception guard so that
        /// failures return false rather than propagating.
        /// </summary>
        public override bool NewData(DateTime newTime)
        {
            try
            {
                return CalcNewData(newTime);
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_composit CalcNewData, sensor_id=" + sensor_id, ex);
                return false;
            }
        }

        public override bool CalcNewData(DateTime newTime)
        {
            // Times earlier than the last known time are ignored, so out-of-order inputs never
            // produce a value.
            if (newTime < LastTime)
                return false;
            if (compositSensor == null)
                return false;
            try
            {
                // A true result means the composite has a new formula result for newTime; false
                // means nothing is published.
                bool recalc = compositSensor.CalcNewData(newTime);
                if (recalc)
                {
                    double NewVal = compositSensor.CountFormulaValue();
                    NewData(NewVal);
                    // The value is stored twice: through the double overload of NewData and as
                    // OutSensorValue. Then it is pushed to the FOI using getValue().
                    OutSensorValue = NewVal;
                    sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, getValue());
                }
                else
                    return false;
                return true; //Есть новое значение
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_composit CalcNewData, sensor_id=" + sensor_id, ex);
                return false;
            }
        }

        public override void ReCalcData(DateTime From, DateTime To)
        {
            if (compositSensor == null) return;
            // A non-zero value is the lock uid from isNeedReCalc. The finally block checks it so
            // that the lock is released only when one was taken.
            UInt64 need_unlock = 0;
            string add_to_msg = "";
            try
            {
                DateTime tdt = DateTime.Now;
                uint selects_c = worker.CountSelect;
                uint updates_c = worker.CountInsert;

                need_unlock = isNeedReCalc(ref From, ref To, "");
                // Zero means no recalculation is needed for this range, and the finally block then
                // skips the unlock.
                if (need_unlock == 0) return;

                List<string> cols = new List<string>();
                cols.Add("id");
                cols.Add("p_time");
                // The selected columns are id, p_time, every element's input column and the output
                // column, so GetSensorData(DataRow) can evaluate each row.
                cols.AddRange(compositSensor.GetElementsDBColumnNames());
                cols.Add(OutSensorName);

                // Only rows with a null output are read, so rows that were already calculated are
                // never rewritten.
                DataTable dta = worker.SelectTable(new List<string>() { "f_d_" + object_id }, cols, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " + OutSensorName + " is null", "p_time", true, false, "");
                if (dta == null || dta.Rows.Count == 0) return;
                List<FMWupdate> dts = new List<FMWupdate>();
                
                for (int i = 0; i < dta.Rows.Count; i++)
                {
                    DataRow DR = dta.Rows[i];
                    string id = DR["id"].ToString();
                    double val = compositSensor.GetSensorData(DR);
                    // Invalid results are stored as -1.0. The graph path later drops negative
                    // values, so these rows count as calculated but stay hidden.
                    if (!SensorManager.IsValidDoubleValue(val)) val = -1.0;
                    // Invariant culture keeps '.' as the decimal separator in the SQL value
                    // whatever the machine locale is.
                    dts.Add(new FMWupdate() { table_name = ("f_d_" + object_id), col_name = OutSensorName, col_val = val.ToString(System.Globalization.CultureInfo.InvariantCulture), where = "id=" + id });
                }
                double calctime = 0;
                // All values are computed first and written afterwards, so this timing covers only
                // the database updates.
                try
                {
                    DateTime selec_beg = DateTime.Now;
                    DateTime last_i_said_to_database = DateTime.UtcNow;
                    foreach (FMWupdate upd in dts)
                    {
                        worker.UpdateWhere(upd.table_name, upd.col_name, upd.col_val, upd.where, add_to_msg);
                        // Acts as a heartbeat: after more than 3 minutes since the last write to
                        // f_recalc, dt_last for this lock uid is refreshed. Ten minutes of updates
                        // therefore produce about three refreshes.
                        if ((DateTime.UtcNow - last_i_said_to_database).TotalMinutes > 3)
                        {
                            last_i_said_to_database = DateTime.UtcNow;
                            worker.UpdateWhere("f_recalc", "dt_last", worker.GetDateTime(last_i_said_to_database), "uid=" + need_unlock, add_to_msg);
                        }
                    }
                    calctime = (DateTime.Now - selec_beg).TotalMilliseconds / 1000.0;
                }
                catch (Exception ex)
                {
                    worker.AddError("f_sensor_composit ReCalcData, sensor_id=" + sensor_id, ex);
                }
                // Logs total and database seconds together with the select and update counts spent
                // by this call, taken as differences from the counters saved at the start.
                if (dts.Count > 0) worker.AddDebug("ReCalcData f_sensor_composit time", string.Format("{0} s total ({1} s db) on {2} BB of {3} total pakets", ((DateTime.Now - tdt).TotalMilliseconds / 1000.0).ToString("0.00"), calctime.ToString("0.00"), dts.Count, dta.Rows.Count), string.Format("oid={0}, s_id={1}, Selects={2}, Updates={3}", new object[] { object_id, sensor_id, worker.CountSelect - selects_c, worker.CountInsert - updates_c }));
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_composit ReCalcData, sensor_id=" + sensor_id, ex);
            }
            finally
            {
                // Runs even after an exception or an early return, so the recalculation lock is
                // not left held.
                if (need_unlock != 0)
                    UnLockSensorDB(need_unlock);
            }
        }

        public override object GetSensorData(DateTime From, DateTime To, string param)
        {
            try
            {
                // "graph" is the default parameter when param names none.
                params_helper par_help = new params_helper(param, "graph");
                switch (par_help.parameter)
                {
                    case "laststate":
                        foreach (FCompositElement fce in compositSensor.elements)
                        {
                            fce.LoadLastInputValue(worker);
                            LastTime = fce.currentTime > LastTime ? fce.currentTime : LastTime;
                        }
                        if (LastTime != DateTime.MinValue)
                        {
                            // The state is true when the current formula value is positive, and
                            // false when it is zero or negative.
                            return new KeyValuePair<DateTime, bool>(LastTime, compositSensor.CountFormulaValue() > 0 ? true : false);
                        }
                        return null;

                    case "graph":
                    default:
                        // Stored rows in the range are filled in first, so the select below sees
                        // calculated outputs.
                        ReCalcData(From, To);

                        ApiParamValues res = new ApiParamValues();
                        res.oid = object_id;
                        res.sid = sensor_id;
                        res.param = param;
                        if (compositSensor == null)
                            return res;
                        List<string> what_has_selected = new List<string>() { "id", "p_time" };
                        // Without an output column only id and p_time are read, and values are
                        // recomputed from the element graphs below.
                        if (!String.IsNullOrEmpty(OutSensorName))
                            what_has_selected.Add(OutSensorName);
                        DataTable answ = worker.SelectTable("f_d_" + object_id, what_has_selected, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To), "p_time", true, false, "");
                        if (answ == null || answ.Rows.Count == 0)
                            return res;

                        if (!String.IsNullOrEmpty(OutSensorName))
                        {
                            foreach (DataRow dr in answ.Rows)
                            {
                                ValuePoint val = new ValuePoint();
                                val.val = WebStatic.StrToDbl(dr[OutSensorName]);
                                // Skips the -1.0 marker that ReCalcData writes for invalid
                                // results.
                                if (val.val < 0) continue;
                                val.time = Convert.ToDateTime(dr["p_time"]);
                                val.id = dr["id"].ToString();
                                res.vals.Add(val);
                            }
                        }
                        else
                        {
                            // Each element supplies its own points, keyed by time, for the range
                            // and the time zone taken from the parameters.
                            FCompositSensorsGraphData CSGD = compositSensor.GetGraph(worker, From, To, par_help.dtz);
                            if (CSGD == null)
                                return res;

                            foreach (DataRow dr in answ.Rows)
                            {
                                DateTime dr_t = Convert.ToDateTime(dr["p_time"]);
                                bool founded = true;
                                foreach (FCompositElementGraphData fc in CSGD.sensorsValues)
                                {
                                    // A point is used only when every element has a value at
                                    // exactly this row's p_time. Matching elements still have
                                    // their values set, but the row is dropped afterwards.
                                    if (!fc.pointsHash.ContainsKey(dr_t))
                                    {
                                        founded = false; continue;
                                    }
                                    fc.element.currentSensorValue = ((FCompositSensorsGraphPoint)fc.pointsHash[dr_t]).val;
                                }
                                if (!founded) continue;
                                // The formula is evaluated with the currentSensorValue of each
                                // element set in the loop above.
                                res.vals.Add(new ValuePoint { time = dr_t, val = compositSensor.CountFormulaValue(), id = dr["id"].ToString() });
                            }
                        }
                        return res;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_composit GetSensorData, sensor_id=" + sensor_id, ex);
                // On any failure the base class answer is returned instead of a partial result.
                return base.GetSensorData(From, To, param);
            }
        }
        public override double GetSensorData(DataRow dr)
        {
            // NaN is returned both when no definition is loaded and when evaluation throws.
            // ReCalcData turns NaN into -1.0 if IsValidDoubleValue rejects it.
            if (compositSensor == null) return double.NaN;
            try
            {
                return compositSensor.GetSensorData(dr);
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_composit GetSensorData dataRow, sensor_id=" + sensor_id, ex);
                return double.NaN;
            }
        }

        /// <summary>
        /// Null until SensInitComposit loads it successfully. Every method checks for null before
        /// use, except the "laststate" branch.
        /// </summary>
        internal FCompositSensor compositSensor = null;
        /// <summary>
        /// Collects the reasons the definition failed to load or bind; an empty string means no
        /// reason was recorded.
        /// </summary>
        internal string detailsNotLoaded = "";
    }
}
