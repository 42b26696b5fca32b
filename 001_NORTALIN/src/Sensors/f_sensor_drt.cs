/*
 * Derives one value from one or more counter inputs, optionally gated by an on/off input. It takes
 * each input's increment since the last accepted reading, combines the increments with a
 * one-character formula, then calibrates and filters the result. SetSensorInputs sorts the inputs
 * and reads the settings. BeginSensorWork seeds LastCnts and the start point from stored history
 * through the laststate4begin query. CalcNewData then handles each live point and pushes accepted
 * values to sensorManager.foi2, while ReCalcData replays stored f_d_<object_id> rows through the
 * same CalcOutSensorValue path and writes changed results back to the OutSensorName column.
 * GetSensorData serves running-total and per-point graphs, last-state lookups that also reload
 * LastCnts, and single-row reads, so LastCnts is the state shared by every path.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Text;
using System.Data;
using System.Linq;

namespace NORTALIN.Sensors
{
    public class f_sensor_drt : Fsensor
    {
        /// <summary>
        /// When true, input readings are used as they are instead of being differenced against
        /// LastCnts; the graph queries also use it to drop repeated points.
        /// </summary>
        private bool drtdif = false;
        private double minfueling = 0.0;
        /// <summary>
        /// Counter inputs in the order they were attached; this order matches LastCnts index by
        /// index and fixes the operand order of the '-' formula.
        /// </summary>
        private List<Fsensor> InSens = new List<Fsensor>();
        /// <summary>
        /// Optional on/off input; when several qualifying inputs are attached, only the last one
        /// seen is kept.
        /// </summary>
        private Fsensor InIgn = null;
        /// <summary>
        /// Last accepted raw reading of each input, aligned by index with InSens; getDifs subtracts
        /// it from the current readings, so it needs at least as many entries as InSens.
        /// </summary>
        private List<double> LastCnts = new List<double>();
        /// <summary>
        /// Latest on/off state taken from InIgn, either from stored history at start or from live
        /// points.
        /// </summary>
        private bool IgnState = false;
        /// <summary>
        /// Only its first character matters; getFormulaValue truncates this field in place and
        /// treats an empty value as '+'.
        /// </summary>
        private string formula = "";
        /// <summary>
        /// Chooses where Filter applies. True checks the uncalibrated combined value and keeps
        /// LastCnts on rejection; false checks the calibrated value and advances LastCnts past the
        /// rejected reading.
        /// </summary>
        private bool filterSourceData = false;
        private calibration Calibration;
        /// <summary>
        /// Without inputs there is no column; otherwise the configured output column wins, and a
        /// sensor without one reads straight from its first input's column.
        /// </summary>
        public override string getDBcolName()
        {
            if (InSens == null || InSens.Count == 0) return "";
            else if (!string.IsNullOrEmpty(OutSensorName)) return OutSensorName;
            else
                return InSens[0].getDBcolName();
        }

        public override string getDBindexes()
        {
            // Index spec on time plus the output column, produced only when an output column is
            // configured; otherwise empty.
            string s = "";
            if (!string.IsNullOrEmpty(OutSensorName))
                s = "p_time," + OutSensorName;
            return s;
        }

        /// <summary>
        /// Returns the sensor to its unconfigured state. SetSensorInputs appends to InSens, so
        /// running it twice without this reset would add every input again.
        /// </summary>
        public override void SensInit()
        {
            minfueling = 0.0;
            drtdif = false;
            Calibration = null;
            Filter = null;
            formula = "";
            InSens = new List<Fsensor>();
            InIgn = null;
            IgnState = false;
            LastCnts.Clear();
            mustCalcNewData = true;
        }

        public override void SetSensorInputs()
        {
            // Nothing can be computed without inputs; the problem is only logged and the sensor
            // stays unconfigured.
            if (InSensors == null || InSensors.Count == 0)
            {
                worker.Add($"f_sensor_drt Missing InSensorS", $"sensor_id={sensor_id}");

            }
            else
            {
                foreach (SensorInDescr sr in InSensors)
                {
                    if (sr.SensorIn != null)
                    {
                        // Inputs with these simplified system names become the gating input; every
                        // other input is treated as a counter to difference.
                        switch (sr.SensorIn.sensor_sys_name_simple)
                        {
                            case "di":
                            case "dop_di":
                            case "ign":
                            case "di_ai":
                            case "dikey":
                                InIgn = sr.SensorIn;
                                break;
                            default:
                                InSens.Add(sr.SensorIn);
                                break;
                        }
                    }
                }
                // Only on/off inputs were given, so no counter exists and the settings below are
                // not read.
                if (InSens.Count == 0)
                {
                    worker.Add($"f_sensor_drt Missing InSensors", $"sensor_id={sensor_id}");
                }
                else
                {
                    // Starts every counter at zero. Unless BeginSensorWork or a laststate query
                    // reseeds it, the first difference equals the full raw reading: a first
                    // reading of 1200 gives 1200.
                    LastCnts = initLastCnts(InSens.Count);
                    // Each property is read in its own try, so a missing or bad entry only leaves
                    // that one setting at its default.
                    try
                    {
                        SensorUnits = SensorProperties["units"];
                    }
                    catch { };
                    try
                    {
                        formula = SensorProperties["formula"];
                    }
                    catch { };

                    try
                    {
                        // Text that fails to parse resets the threshold to zero.
                        if (!NORTALIN.Web.WebStatic.StrToDbl(SensorProperties["minfueling"], out minfueling))
                            minfueling = 0.0;
                    }
                    catch { };
                    string sCalibrations = "";
                    try
                    {
                        sCalibrations = SensorProperties["calibration"];
                    }
                    catch { };
                    // Built even from an empty string, so Calibration exists after this branch
                    // even when no calibration property could be read; later getCalibrValue calls
                    // depend on it.
                    Calibration = new calibration(sCalibrations);
                    string sFiltering = "";
                    try
                    {
                        sFiltering = SensorProperties["filtering"];
                    }
                    catch { };
                    // Filter is likewise always built here, even without a filtering property.
                    Filter = new sensor_filter(sFiltering);
                    try
                    {
                        // TryParse writes false when the text does not parse, so a malformed value
                        // switches the option off.
                        bool.TryParse(SensorProperties["drtdif"], out drtdif);
                    }
                    catch { };
                    try
                    {
                        bool.TryParse(SensorProperties["filtering_source"], out filterSourceData);
                    }
                    catch { };

                }

            }
        }
        public override void BeginSensorWork(bool fillFOI)
        {
            try
            {
                if (CheckForNullData())
                {
                    // From = DateTime.MaxValue drops the upper time bound in the laststate query.
                    // The query also refills LastCnts, so the next CalcNewData difference starts
                    // from that stored reading and not from zero.
                    var last = GetSensorData(DateTime.MaxValue, DateTime.Now, "laststate4begin");
                    if (last != null)
                    {
                        KeyValuePair<DateTime, double> val = (KeyValuePair<DateTime, double>)last;
                        LastTime = val.Key;
                        // LastTime makes CalcNewData ignore any older point. The stored point is
                        // replayed into foi2 at its original time as the calibrated combined raw
                        // reading.
                        sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime, Calibration.getCalibrValue(val.Value));
                    }
                    else
                    {
                        // With no stored state, the null flag is set when the first input is a
                        // separate sensor whose own CheckForNullData returns false.
                        if (InSens[0] != this) //не однопараметрический сенсор
                            if (!InSens[0].CheckForNullData())
                                SetNullFlag();
                    }
                }

            }
            catch (Exception ex)
            {
                worker.AddError($"Fsensor_drt BeginSensorWork laststate, sensor_id={sensor_id}", ex);
            }

            if (InIgn != null)
            {
                try
                {
                    // The stored last state initialises IgnState only when the on/off input has no
                    // fresher data of its own.
                    if (!InIgn.NewerDataRecieved)
                    {
                        var lastIgn = InIgn.GetSensorData(DateTime.Now, DateTime.Now, "laststate");
                        if (lastIgn != null)
                        {
                            KeyValuePair<DateTime, bool> vel = (KeyValuePair<DateTime, bool>)lastIgn;
                            IgnState = vel.Value;
                        }
                    }

                }
                catch (Exception ex)
                {
                    worker.AddError($"Fsensor_drt BeginSensorWork IgnState, sensor_id={sensor_id}", ex);
                }
            }
        }


        /// <summary>
        /// Handles one live point. It returns false when the point is skipped (older than LastTime,
        /// no new on/off data, or an exception) and true once the point is processed, even if its
        /// value was filtered out.
        /// </summary>
        public override bool CalcNewData(DateTime newTime)
        {
            if (InSens == null)
                return false;
            if (newTime < LastTime)
                return false;
            bool ignState = true;
            if (InIgn != null)
            {
                // With a gating input, a point is processed only when that input also has new data
                // on this call; otherwise nothing changes and false is returned.
                if (InIgn.newData)
                {
                    // Any non-zero reading counts as on.
                    if (InIgn.getValue() == 0)
                        ignState = false;
                    IgnState = ignState;
                }
                else
                {
                    return false;
                }
            }
            {
                try
                {
                    // While off, the output is zeroed but LastCnts is kept, so the first point
                    // after switching on includes everything counted during the off period.
                    if (ignState)
                    {
                        List<double> cntvals = new List<double>();
                        foreach (Fsensor fs in InSens)
                        {
                            cntvals.Add(fs.getValue());
                        }
                        // On acceptance, foi2 receives the calibrated formula of the raw readings,
                        // not the increment held in OutSensorValue.
                        if (CalcOutSensorValue(cntvals))
                            sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, Calibration.getCalibrValue(getFormulaValue(cntvals)));
                    }
                    else
                        OutSensorValue = 0;
                    return true;
                }
                catch (Exception ex)
                {
                    worker.AddError($"f_sensor_drt CalcNewData, sensor_id={sensor_id}", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Turns raw readings into OutSensorValue and decides acceptance. LastCnts takes the
        /// readings on acceptance and on a calibrated-filter rejection. It is kept on a raw-filter
        /// rejection or a zero first reading from a can_drt sensor, so those readings are
        /// differenced again later.
        /// </summary>
        private bool CalcOutSensorValue(List<double> tek_vals)
        {
            // Differences are always computed, so LastCnts must be sized to the inputs even when
            // drtdif discards them in favour of the raw readings.
            List<double> ld = getDifs(tek_vals);
            if (drtdif)
                ld = tek_vals;
            TekValue = getFormulaValue(ld);
            OutSensorValue = TekValue;
            // For a can_drt sensor, a zero first reading zeroes the output here and is rejected
            // further down.
            if (sensor_sys_name_simple == "can_drt")
                if (tek_vals[0] == 0.0) OutSensorValue = 0;

            // Example: LastCnts [100], reading [130], and the increment 30 is rejected. In this
            // branch LastCnts stays at 100, so a next reading of 140 yields 40.
            if (filterSourceData)
            {
                if (Filter.IsFiltered(OutSensorValue))
                {
                    OutSensorValue = 0;
                    return false;
                }

            }
            else
            {
                // Here the filter sees the calibrated value, and only values above NANvalue are
                // checked. On rejection LastCnts moves to the reading, so in the example above the
                // next reading of 140 yields 10 and the rejected 30 is dropped.
                if (OutSensorValue > Web.WebStatic.NANvalue && Filter.IsFiltered(Calibration.getCalibrValue(OutSensorValue)))
                {
                    OutSensorValue = 0;
                    LastCnts = tek_vals;
                    return false;
                }
            }

            // A zero first reading that got through the filter is still rejected here, leaving
            // LastCnts unchanged.
            if (sensor_sys_name_simple == "can_drt")
                if (tek_vals[0] == 0.0) return false;

            // The caller's list itself becomes the new baseline.
            LastCnts = tek_vals;
            return true;
        }

        /// <summary>
        /// Per-input increment since LastCnts. A negative step counts as a counter restart: last
        /// 65530 and now 20 gives 20 because 20 is below 500, while last 1000 and now 900 gives 0.
        /// </summary>
        private List<double> getDifs(List<double> tek_vals)
        {
            List<double> ld = new List<double>();
            for (int i = 0; i < tek_vals.Count; i++)
            {
                ld.Add(tek_vals[i] - LastCnts[i]);
                if (ld[i] < 0)
                { //c переполнением
                    if (tek_vals[i] < 500) ld[i] = tek_vals[i]; else ld[i] = 0;
                }
            }
            return ld;
        }

        /// <summary>
        /// Combines per-input values into one number. -666 marks an empty list or a failure, a
        /// single value is passed through, and for several values the formula's first character
        /// picks subtraction, averaging or summing.
        /// </summary>
        private double getFormulaValue(List<double> ld)
        {
            if (ld.Count == 0) return -666;
            else if (ld.Count == 1)
            {
                return ld[0];
            }
            else
            {
                try
                {
                    double d1 = -666;
                    // Truncates the field itself, so later calls see only the single character.
                    if (formula.Length >= 1)
                        formula = formula.Substring(0, 1);
                    else
                        formula = "+";
                    switch (formula)
                    {
                        case "-":
                            d1 = ld[0];
                            // Exactly four values are paired as (a-b)+(c-d): [10,3,8,2] gives 7+6
                            // = 13. Any other count subtracts every later value from the first:
                            // [10,3,2] gives 5.
                            if (ld.Count == 4) { //два датчика и обе работают
                                d1 = ld[0] - ld[1] + (ld[2] - ld[3]);
                            }
                            else
                            {
                                for (int i = 1; i < ld.Count; i++)
                                {
                                    d1 = d1 - ld[i];
                                }
                            }
                            break;
                        // Averages the values: [10,20] gives 15.
                        case "/":
                            d1 = 0;
                            for (int i = 0; i < ld.Count; i++)
                            {
                                d1 = d1 + ld[i];
                            }
                            d1 = d1 / ld.Count;
                            break;
                        // Any other character falls through to a plain sum.
                        case "+":
                        default:
                            d1 = 0;
                            for (int i = 0; i < ld.Count; i++)
                            {
                                d1 = d1 + ld[i];
                            }
                            break;
                    }
                    return d1;
                }
                catch
                {
                    return -666;
                }
            }
        }

        /// <summary>
        /// Handles a sensor that lists itself as an input and has its own column. The raw column
        /// named by sensor_sys_name is used, because this class's getDBcolName would otherwise
        /// return OutSensorName and read back the output instead of the input.
        /// </summary>
        string GetInSensDBColumnName(Fsensor inSens)
        {
            if (inSens == this && inSens.HasAcolumn)
                return inSens.sensor_sys_name;
            return inSens.getDBcolName();
        }

        /// <summary>
        /// Rewrites the stored output column over a time range by replaying its rows through
        /// CalcOutSensorValue; without an output column it does nothing.
        /// </summary>
        public override void ReCalcData(DateTime From, DateTime To)
        {
            if (InSens == null) return;
            if (string.IsNullOrEmpty(OutSensorName)) return;
            // A non-zero recalc_uid means isNeedReCalc handed out a recalculation entry. The
            // finally block releases it through UnLockSensorDB on every exit, including early
            // returns and errors.
            UInt64 recalc_uid = 0;
            string wherestr = "";
            try
            {
                var sw = DateTime.Now;
                long cs = worker.CountSelect;
                long Ci = worker.CountInsert;

                string ColFirstTableFirstInSens = "";
                if (InSens.Count > 0)
                {
                    ColFirstTableFirstInSens = GetInSensDBColumnName(InSens[0]);
                }
                // isNeedReCalc may narrow From and To through ref, and returns 0 when the range
                // needs no work.
                recalc_uid = isNeedReCalc(ref From, ref To, ColFirstTableFirstInSens);
                if (recalc_uid == 0) return;

                // Only rows where every input, and the on/off input if any, is non-null are read;
                // the same condition string is reused for the row after To.
                List<string> lstCols = new List<string>(); //запрос на чтение
                StringBuilder req = new StringBuilder();
                lstCols.Add("id");
                lstCols.Add("p_time");
                foreach (Fsensor fs in InSens)
                {
                    lstCols.Add(GetInSensDBColumnName(fs));
                    req.Append(" and ");
                    req.Append(GetInSensDBColumnName(fs));
                    req.Append(" is not null");
                }
                string ignName = "";
                if (InIgn != null)
                {
                    try
                    {
                        ignName = InIgn.getDBcolName();
                        lstCols.Add(ignName);
                        req.Append(" and ");
                        req.Append(ignName);
                        req.Append(" is not null");
                    }
                    catch { }
                }
                lstCols.Add(OutSensorName);

                // Rows are ordered by p_time, and differencing against LastCnts relies on handling
                // them in time order.
                DataTable dtCnts = worker.SelectTable(new List<string>() { "f_d_" + object_id }, lstCols, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + req.ToString(), "p_time", true, false);
                if (dtCnts == null || dtCnts.Rows.Count == 0) return;

                List<FMWupdate> lstUpd = new List<FMWupdate>();

                // Declared outside the loop, so a row whose on/off value is invalid keeps the
                // previous row's state; it starts as on.
                double ignState = 1;
                for (int i = 0; i < dtCnts.Rows.Count; i++)
                { //для каждого рекорда затираем что было в поле OutSensorName и записываем новое значение
                    DataRow dr = dtCnts.Rows[i];
                    string id = dr["id"].ToString();
                    string oldVal = dr[OutSensorName].ToString();
                    try
                    {
                        // The laststate query runs only for its side effect. It reloads LastCnts
                        // from the last usable row before the first row, so the first difference
                        // in the range is taken against stored history instead of leftover
                        // in-memory state.
                        if (i == 0)
                        {
                            var first = GetSensorData(Convert.ToDateTime(dr["p_time"]), DateTime.Now, "laststate");
                        }
                    }
                    catch (Exception ex)
                    {
                        worker.AddError($"f_sensor_drt ReCalcData firstpoint, sensor_id={sensor_id}", ex);
                    }
                    List<double> tek_vals = new List<double>();
                    OutSensorValue = 0;
                    bool FilterFail = false;
                    // A reading rejected by its input's own Filter_proto fails the whole row; that
                    // row gets output 0 and leaves LastCnts untouched.
                    foreach (Fsensor fs in InSens)
                    {
                        double dfn = Web.WebStatic.StrToDbl(dr[GetInSensDBColumnName(fs)]);
                        if (fs.Filter_proto != null)
                        {
                            if (fs.Filter_proto.IsFiltered(dfn))
                                FilterFail = true;
                        }

                        tek_vals.Add(dfn);
                    }
                    if (InIgn != null)
                    {
                        double igsts = InIgn.GetSensorData(dr);
                        if (SensorManager.IsValidDoubleValue(igsts))
                        {
                            ignState = igsts;
                        }

                    }
                    // Only a state of exactly 1 counts as on here, unlike CalcNewData, where any
                    // non-zero value does.
                    if (ignState == 1 && !FilterFail)
                    {
                        CalcOutSensorValue(tek_vals);
                    }
                    else OutSensorValue = 0;
                    // Writes are queued only for rows whose stored value is empty or differs from
                    // the new one.
                    if (string.IsNullOrEmpty(oldVal) || OutSensorValue != Web.WebStatic.StrToDbl(oldVal))
                    {
                        lstUpd.Add(new FMWupdate()
                        {
                            table_name = "f_d_" + object_id,
                            col_name = OutSensorName,
                            col_val = OutSensorValue.ToString().Replace(',', '.'),
                            where = "id=" + id
                        });

                        // When the last row of the range changed, the first matching row after To
                        // also has its output set to null.
                        if (i == dtCnts.Rows.Count - 1)
                        {
                            string nextID = worker.SelectField("f_d_" + object_id, "id", "p_time>" + worker.GetDateTime(To) + req.ToString(), "p_time", true);
                            if (!string.IsNullOrEmpty(nextID))
                                lstUpd.Add(new FMWupdate()
                                {
                                    table_name = "f_d_" + object_id,
                                    col_name = OutSensorName,
                                    col_val = "null",
                                    where = "id=" + nextID
                                });
                        }
                    }
                }

                if (lstUpd.Count > 0)
                {
                    double dbtime = 0;
                    try
                    {
                        DateTime transactStart = DateTime.Now;
                        DateTime LastDtNow = DateTime.UtcNow;
                        // Updates are sent one at a time. During a long batch, the dt_last field
                        // of this entry in f_recalc is refreshed at most once every three minutes.
                        foreach (FMWupdate x in lstUpd)
                        {
                            worker.UpdateWhere(x.table_name, x.col_name, x.col_val, x.where, wherestr);
                            if ((DateTime.UtcNow - LastDtNow).TotalMinutes > 3)
                            {
                                LastDtNow = DateTime.UtcNow;
                                worker.UpdateWhere("f_recalc", "dt_last", worker.GetDateTime(LastDtNow), "uid=" + recalc_uid, wherestr);
                            }
                        }
                        dbtime = (DateTime.Now - transactStart).TotalMilliseconds / 1000.0;
                    }
                    catch (Exception ex)
                    {
                        worker.AddError($"f_sensor_dutdrt ReCalcData In TranZ, sensor_id={sensor_id}", ex);
                    }
                    // Logs total and database time, plus how much the worker's select and insert
                    // counters grew during this run.
                    worker.AddDebug("ReCalcData f_sensor_drt time", $"{((DateTime.Now - sw).TotalMilliseconds / 1000.0).ToString("0.00")} s total ({dbtime.ToString("0.00")} s db) on {lstUpd.Count} BB of {dtCnts.Rows.Count} total pakets",
                        $"oid={object_id}, s_id={sensor_id}, Selects={worker.CountSelect - cs}, Updates={worker.CountInsert - Ci}");
                }
            }
            catch (Exception ex)
            {
                worker.AddError($"f_sensor_drt ReCalcData, sensor_id={sensor_id}", ex);
            }
            finally
            {
                if (recalc_uid != 0)
                    UnLockSensorDB(recalc_uid);
            }
        }

        /// <summary>
        /// Answers parameter queries; without counter inputs, for unknown parameters, or after an
        /// error, it falls back to the base implementation.
        /// </summary>
        public override object GetSensorData(DateTime From, DateTime To, string _param)
        {
            if (InSens == null || InSens.Count == 0)
            {
                return base.GetSensorData(From, To, _param);
            }
            try
            {
                params_helper ph = new params_helper(_param, "graph");
                switch (ph.parameter)
                {
                    case "graph":
                        {
                            if (!CheckForNullData())// если входной - легкий то все по старому
                            {
                                return getEmptyApiParamValues(ph.parameter);
                            }

                            // Recalculates the range first, so the output column read next is
                            // current.
                            ReCalcData(From, To);
                            bool OutSensorNameGenetated = false;
                            string outCol = OutSensorName;
                            // Without an output column, the first input's raw column is shown, and
                            // that input's filter is then applied to each row.
                            if (string.IsNullOrEmpty(outCol))
                            {
                                OutSensorNameGenetated = true;
                                outCol = InSens[0].getDBcolName();
                            }
                            DataTable dt = worker.SelectTable("f_d_" + object_id,
                                new List<string>() { "id", "p_time", outCol },
                                "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To)
                                + " and " + outCol + " is not null", "p_time", true, false);

                            var AFValues = new Web.ApiParamValues();
                            AFValues.oid = object_id;
                            AFValues.sid = sensor_id;
                            AFValues.param = ph.parameter;
                            // vals stays unset when no rows match; the loop below then does not
                            // run.
                            if (dt.Rows.Count > 0)
                                AFValues.vals = new List<Web.ValuePoint>();

                            // This local TekValue hides the field and holds the running total, so
                            // the graph is cumulative: calibrated values 2, 3, 0 plot as 2, 5, 5.
                            double TekValue = 0;
                            double LastValue = 0;
                            foreach (DataRow dr in dt.Rows)
                            {
                                Web.ValuePoint vl = new Web.ValuePoint();
                                vl.tm = Convert.ToDateTime(dr["p_time"]).ToString(Web.WebStatic.datePatt);
                                vl.id = dr["id"].ToString();
                                double dvl = Web.WebStatic.StrToDbl(dr[outCol]);
                                if (OutSensorNameGenetated && InSens[0].Filter_proto != null)
                                {
                                    if (InSens[0].Filter_proto.IsFiltered(dvl))
                                        continue;
                                }

                                double vrH = Calibration.getCalibrValue(dvl);
                                // With drtdif, a positive value equal to the last kept value at
                                // the same time as the last point is skipped, so it isn't added to
                                // the total twice.
                                if (drtdif) //если у нас дифы
                                {
                                    bool db = true;
                                    if (vrH > 0)
                                        if (AFValues.vals.Count > 0)
                                        {
                                            if (AFValues.vals[AFValues.vals.Count - 1].time == vl.time)
                                                if (LastValue == vrH)
                                                    db = false;
                                        }
                                    if (!db)
                                        continue;
                                    LastValue = vrH;
                                }
                                TekValue += vrH;
                                vl.val = TekValue;
                                AFValues.vals.Add(vl);
                            }
                            AFValues.result = "Ok";
                            return AFValues;
                        }
                    case "graphrt":
                    case "graphrt_distr":
                        {
                            if (!CheckForNullData())
                            {
                                return getEmptyApiParamValues(ph.parameter);
                            }

                            ReCalcData(From, To);
                            bool OutSensorNameGenerated = false;
                            string outCol = OutSensorName;
                            if (string.IsNullOrEmpty(outCol))
                            {
                                OutSensorNameGenerated = true;
                                outCol = InSens[0].getDBcolName();
                            }
                            DataTable dt = worker.SelectTable("f_d_" + object_id,
                                new List<string>() { "id", "p_time", outCol },
                                "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " + outCol +
                                " is not null", "p_time", true, false);



                            var AFValues = new Web.ApiParamValues();
                            AFValues.oid = object_id;
                            AFValues.sid = sensor_id;
                            AFValues.param = ph.parameter;
                            if (dt.Rows.Count > 0)
                                AFValues.vals = new List<Web.ValuePoint>();

                            // Points here are per-row calibrated values, not a running total.
                            foreach (DataRow dr in dt.Rows)
                            {

                                double vrH = Web.WebStatic.StrToDbl(dr[outCol]);
                                if (OutSensorNameGenerated && InSens[0].Filter_proto != null)
                                {
                                    if (InSens[0].Filter_proto.IsFiltered(vrH))
                                        continue;
                                }
                                Web.ValuePoint vl = new Web.ValuePoint();
                                vl.tm = Convert.ToDateTime(dr["p_time"]).ToString(Web.WebStatic.datePatt);
                                vl.val = Calibration.getCalibrValue(vrH);
                                vl.id = dr["id"].ToString();
                                // Positive values are kept, except that with drtdif a repeat of
                                // the last point's time and value is dropped.
                                if (vl.val > 0)
                                { //записываем ненулевые значения
                                    if (AFValues.vals.Count > 0 && drtdif) //есть уже точки
                                    {
                                        if (AFValues.vals[AFValues.vals.Count - 1].time != vl.time)
                                            AFValues.vals.Add(vl);
                                        else { if (AFValues.vals[AFValues.vals.Count - 1].val != vl.val) AFValues.vals.Add(vl); }
                                    }
                                    else
                                        AFValues.vals.Add(vl);
                                }
                                else if (ph.parameter == "graphrt_distr")
                                {
                                    if (AFValues.vals.Count > 0)
                                    { //есть уже точки
                                        if (AFValues.vals[AFValues.vals.Count - 1].time != vl.time)
                                            AFValues.vals.Add(vl);
                                    }
                                    else
                                        AFValues.vals.Add(vl);
                                }
                            }

                            AFValues.result = "Ok";

                            return AFValues;
                        }
                    // Finds the stored readings before From that pass the input filters, reloads
                    // LastCnts from them, and returns their time with a value. The value is the
                    // raw reading for one input, or the formula of the raw readings for several.
                    case "laststate":
                    case "laststate4begin":
                        {
                            try
                            {
                                if (!CheckForNullData())// если входной - легкий то все по старому
                                {
                                    return null;
                                }

                                List<string> lstCols = new List<string>(); //запрос на чтение
                                StringBuilder req = new StringBuilder();
                                lstCols.Add("p_time");
                                foreach (Fsensor fs in InSens)
                                {
                                    lstCols.Add(GetInSensDBColumnName(fs));
                                    if (req.Length > 0) req.Append(" and ");
                                    req.Append(GetInSensDBColumnName(fs));
                                    req.Append(" is not null");
                                }
                                // If the on/off input's last state is off, the condition string it
                                // returns for getdbignonexpression is added to the query.
                                bool ignstateok = true;
                                if (InIgn != null)
                                {
                                    try
                                    {
                                        var gls = InIgn.GetSensorData(DateTime.Now, DateTime.Now, "laststate");
                                        if (gls != null) ignstateok = ((KeyValuePair<DateTime, bool>)gls).Value;

                                    }
                                    catch (Exception ex)
                                    {
                                        worker.AddError($"Fsensor_drt GetSensorData laststate IgnState, sensor_id={sensor_id}", ex);
                                    }
                                }

                                if (!ignstateok)
                                {
                                    var gls = InIgn.GetSensorData(From, To, "getdbignonexpression");
                                    if (gls != null)
                                    {
                                        string ss = (string)gls;
                                        if (req.Length > 0) req.Append(" and ");
                                        req.Append(ss);
                                    }
                                }

                                // From equal to DateTime.MaxValue means no upper bound, which is
                                // how BeginSensorWork calls it.
                                string strTimeTo = From < DateTime.MaxValue ? "p_time<" + worker.GetDateTime(From) + " and " : "";

                                // One row is taken by p_time ordering; retries below step to rows
                                // earlier than the current one.
                                DataRow dr = worker.SelectRow("f_d_" + object_id, lstCols, strTimeTo + req.ToString(), "p_time", false);
                                if (dr != null)
                                {
                                    if (InSens.Count == 1)
                                    {
                                        double dblValue = double.NaN;
                                        DateTime dtime = DateTime.MinValue;
                                        // Caps the backward search at about 10000 rows; if it runs
                                        // out, NaN is what gets stored and returned.
                                        int z = 10000;
                                        do
                                        {
                                            dblValue = Web.WebStatic.StrToDbl(dr[GetInSensDBColumnName(InSens[0])].ToString());
                                            dtime = Convert.ToDateTime(dr["p_time"]);
                                            // A filtered reading moves the search to the next
                                            // earlier row with all inputs present; if none is
                                            // left, null is returned.
                                            if (InSens[0].Filter_proto != null && InSens[0].Filter_proto.IsFiltered(dblValue))
                                            {
                                                dr = worker.SelectRow("f_d_" + object_id, lstCols, $"p_time<{worker.GetDateTime(dtime)} AND " + req.ToString(), "p_time", false);
                                                if (dr == null)
                                                    return null;
                                                dblValue = double.NaN;
                                            }
                                            else if ((dblValue == 0.0) && (sensor_sys_name_simple == "can_drt"))
                                            {
                                                dr = worker.SelectRow("f_d_" + object_id, lstCols, strTimeTo + GetInSensDBColumnName(InSens[0]) + ">0", "p_time", false);
                                                if (dr != null)
                                                {
                                                    dblValue = Web.WebStatic.StrToDbl(dr[GetInSensDBColumnName(InSens[0])].ToString());
                                                    dtime = Convert.ToDateTime(dr["p_time"]);
                                                }
                                            }
                                        }
                                        while (double.IsNaN(dblValue) && z-- > 0);
                                        // Assigned, not appended, so this relies on LastCnts
                                        // already holding one entry from initLastCnts.
                                        LastCnts[0] = dblValue;
                                        return new KeyValuePair<DateTime, double>(dtime, dblValue);
                                    }
                                    else
                                    {
                                        // All inputs must pass their filters in the same row. The
                                        // first filtered one discards the row's partial values and
                                        // retries one row earlier, so LastCnts ends with one entry
                                        // per input in InSens order.
                                        LastCnts.Clear();
                                        DateTime dtime = DateTime.MinValue;
                                        int zp = 10000;
                                        do
                                        {
                                            dtime = Convert.ToDateTime(dr["p_time"]);
                                            foreach (Fsensor fs in InSens)
                                            {
                                                double dblValue = Web.WebStatic.StrToDbl(dr[GetInSensDBColumnName(fs)].ToString());
                                                if (fs.Filter_proto != null && fs.Filter_proto.IsFiltered(dblValue))
                                                {
                                                    dr = worker.SelectRow("f_d_" + object_id, lstCols, $"p_time<{worker.GetDateTime(dtime)} AND " + req.ToString(), "p_time", false);
                                                    if (dr == null)
                                                        return null;
                                                    LastCnts.Clear();
                                                    break;
                                                }
                                                else
                                                    LastCnts.Add(dblValue);
                                            }
                                        }
                                        while ((LastCnts.Count == 0) && (zp-- > 0));
                                        // If the retries run out, LastCnts is empty and
                                        // getFormulaValue gives -666.
                                        return new KeyValuePair<DateTime, double>(dtime, getFormulaValue(LastCnts));
                                    }
                                }
                                return null;
                            }
                            catch
                            {
                                return null;
                            }
                        }
                    default:
                        return base.GetSensorData(From, To, _param);
                }


            }
            catch (Exception ex)
            {
                worker.AddError($"f_sensor_drt GetSensorData, sensor_id={sensor_id}", ex);

            }
            return base.GetSensorData(From, To, _param);
        }

        /// <summary>
        /// Reads this sensor's own column from a row fetched elsewhere and returns it calibrated;
        /// empty, DBNull or unreadable values, and values at or below NANvalue2, give NaN.
        /// </summary>
        public override double GetSensorData(DataRow dr)
        {
            try
            {
                string sCol = DBColumnName;
                if (string.IsNullOrEmpty(sCol)) return double.NaN;
                if (!Convert.IsDBNull(dr[sCol]))
                {
                    string ddr = dr[sCol].ToString();
                    if (string.IsNullOrEmpty(ddr)) return double.NaN;

                    double d = Web.WebStatic.StrToDbl(ddr);

                    if (d <= Web.WebStatic.NANvalue2) return double.NaN;
                    d = Calibration.getCalibrValue(d);
                    return d;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("Fsensor drt GetSensorData DataRow", ex);
            }
            return double.NaN;
        }

        /// <summary>
        /// Builds the zero baseline used before any stored reading has been loaded, one entry per
        /// counter input.
        /// </summary>
        private List<double> initLastCnts(int size)
        {
            List<double> ld = new List<double>();
            for (int i = 0; i < size; i++)
                ld.Add(0);
            return ld;
        }
    }
}
