/*
 * Computes a time-scaled amount from a measured input, optionally gated by an ignition input.
 * Inputs are sorted by kind: discrete kinds become the ignition gate and any other kind becomes
 * the measured value. SetSensorInputs reads the units, drt_max_time, calibration and filtering
 * properties. BeginSensorWork seeds LastTime and the ignition state from stored last states.
 * CalcNewData then handles live points, pushing the calibrated value to foi2. ReCalcData backfills
 * the OutSensorName column of f_d_<object_id> with calibrated value × gap seconds / 3600, under a
 * lock obtained from isNeedReCalc. GetSensorData serves graphs from that column, either as a
 * running sum or per row, and serves a "laststate" lookup that walks back past filtered readings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NORTALIN.Web;

namespace NORTALIN.Sensors
{
    public class f_sensor_drt_inst : Fsensor
    {
        /// <summary>
        /// Longest gap between points, in seconds, that still counts as continuous; it defaults to
        /// 60 and can be overridden by the drt_max_time property.
        /// </summary>
        private double drt_max_time = 0;
        private Fsensor InSens = null, InIgn = null;
        private calibration Calibration;
        /// <summary>
        /// Ignition state carried over from the previous point; with no ignition input it is
        /// treated as always on.
        /// </summary>
        private bool IgnState = false;

        /// <summary>
        /// Prefers an explicit output column name, then the input's column; returns an empty string
        /// when no measured input is set.
        /// </summary>
        public override string getDBcolName()
        {
            if (InSens == null) return "";
            else
                if (!string.IsNullOrEmpty(OutSensorName)) return OutSensorName;
                else return InSens.sensor_sys_name;
        }

        public override void SensInit()
        {
            drt_max_time = 60;
            Calibration = null;
            Filter = null;

            InSens = null;
            InIgn = null;
            IgnState = false;
            // Unlike a pure display sensor, this one produces a value per point, so it takes part
            // in new-data calculation.
            mustCalcNewData = true;
        }

        public override void SetSensorInputs()
        {
            if (InSensors == null || InSensors.Count == 0)
            {
                worker.Add("f_sensor_drt_inst Missing InSensorS", "sensor_id=" + sensor_id.ToString());
            }
            else
            {
                foreach (SensorInDescr sid in InSensors)
                {
                    if (sid.SensorIn != null)
                    {
                        // These discrete kinds become the ignition gate and every other kind
                        // becomes the measured value; if several inputs share a role, the last one
                        // in the list wins.
                        switch (sid.SensorIn.sensor_sys_name_simple)
                        {
                            case "di":
                            case "dop_di":
                            case "ign":
                            case "di_ai":
                            case "dikey":
                                InIgn = sid.SensorIn;
                                break;
                            default: InSens = sid.SensorIn;
                                break;
                        }
                    }
                }

                if (InSens == null)
                {
                    worker.Add("f_sensor_drt_inst Missing InSensors", "sensor_id=" + sensor_id.ToString());
                }
                else
                {
                    // Missing properties are tolerated: an exception from the indexer is swallowed
                    // and the default is kept.
                    try { SensorUnits = SensorProperties["units"]; }
                    catch { }

                    try
                    {
                        // A value that fails to parse also falls back to 60 seconds.
                        if (!WebStatic.StrToDbl(SensorProperties["drt_max_time"], out drt_max_time)) drt_max_time = 60;
                    }
                    catch { }

                    string _cal = "";
                    try { _cal = SensorProperties["calibration"]; }
                    catch { }
                    // Calibration and Filter are built here, possibly from an empty string, and
                    // only when a measured input exists; every caller that uses them first returns
                    // early when InSens is null.
                    Calibration = new calibration(_cal);

                    _cal = "";
                    try { _cal = SensorProperties["filtering"]; }
                    catch { }
                    Filter = new sensor_filter(_cal);

                }
            }
        }

        public override void BeginSensorWork(bool fillFOI)
        {
           if (InSens == null) return;

            try
            {
                // When CheckForNullData reports true, the latest calibrated reading seeds LastTime
                // and is pushed to foi2. If no reading is found and the input's own check is
                // false, SetNullFlag is called instead.
                if (CheckForNullData())
                {
                    var curr_point = GetSensorData(DateTime.Now, DateTime.Now, "laststate");
                    if (curr_point != null)
                    {
                        KeyValuePair<DateTime, double> point = (KeyValuePair<DateTime, double>)curr_point;
                        
                        LastTime = point.Key;

                        sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime, point.Value);
                    }
                    else
                    {
						
						if (!InSens.CheckForNullData()) SetNullFlag();
                    }
                }
            }
            catch (Exception ex) { worker.AddError("f_sensor_drt_inst BeginSensorWork laststate, sensor_id=" + sensor_id.ToString(), ex); }

            if (InIgn != null)
                try
                {
                    // The ignition state is read from its stored last state only when the ignition
                    // input has no newer data in this cycle.
                    if (!InIgn.NewerDataRecieved)
                    {
                        var _igns = InIgn.GetSensorData(DateTime.Now, DateTime.Now, "laststate");
                        if (_igns != null)
                        {
                            // The ignition input's laststate result is expected to be a
                            // KeyValuePair<DateTime, bool>; any other type throws, and the error
                            // is logged.
                            KeyValuePair<DateTime, bool> point = (KeyValuePair<DateTime, bool>)_igns;
                            IgnState = point.Value;
                        }
                    }
                }
                catch (Exception ex) { worker.AddError("f_sensor_drt_inst BeginSensorWork IgnState, sensor_id=" + sensor_id.ToString(), ex); }
        }

        /// <summary>
        /// Returns false when there is no input or the point is older than LastTime. With an
        /// ignition input, it also returns false when that input has no new data at this point.
        /// </summary>
        public override bool CalcNewData(DateTime newTime)
        {
            if (InSens == null) return false;
            if (newTime < LastTime) return false;
            bool calcOut = true;
            // Snapshot of the previous ignition state. An interval counts only if ignition was on
            // both at the previous point and now; e.g. off then on gives 0 for this point, and
            // IgnState becomes true for the next one.
            bool tek_IgnState = IgnState;
            if (InIgn != null)
            {
                if (InIgn.newData)
                {
                    // Any nonzero ignition value counts as on.
                    if (InIgn.getValue() == 0) calcOut = false;
                    IgnState = calcOut;
                }
                else { return false; }
            }
            else
            {
                IgnState = true;
                tek_IgnState = true;
            }
            try
            {
                TekValue = 0;
                if (calcOut & tek_IgnState)
                {
                    // Seconds since LastTime; with drt_max_time 60, a 30 s gap is counted, while a
                    // 90 s gap sets OutSensorValue to 0.
                    double dif_time = (newTime - LastTime).TotalSeconds;
                    if (dif_time <= drt_max_time)
                    {
                        if (CalcOutSensorValue(InSens.getValue(), dif_time))
                        {
                        }
                    }
                    else OutSensorValue = 0;
                }
                else OutSensorValue = 0;

                // The calibrated instantaneous value (TekValue), not the time-scaled amount, is
                // what goes to foi2; it is 0 when ignition is off, the gap is too long or the
                // reading is filtered.
                sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, TekValue);
                return true;
            }
            catch (Exception ex) { worker.AddError("f_sensor_drt_inst CalcNewData, sensor_id=" + sensor_id.ToString(), ex); }
            return false;
        }

        /// <summary>
        /// A filtered reading zeroes both values and returns false. Otherwise TekValue is the
        /// calibrated reading and OutSensorValue is the amount at that hourly rate over the gap;
        /// e.g. calibrated 12 over 30 s gives 12 × 30 / 3600 = 0.1.
        /// </summary>
        private bool CalcOutSensorValue(double tek_val, double dif_time)
        {
            TekValue = 0;
            if (Filter.IsFiltered(tek_val))
            {
                OutSensorValue = 0;
                TekValue = 0;
                return false;
            }   
            else
            {
                TekValue = Calibration.getCalibrValue(tek_val);
                OutSensorValue = TekValue * dif_time / 3600.0;
                return true;
            }
     
        }

        /// <summary>
        /// Rewrites the OutSensorName column for rows of f_d_&lt;object_id&gt; in [From, To] and
        /// does nothing without an output column. isNeedReCalc may adjust the range and returns a
        /// lock id, where 0 means nothing to do; the finally block releases the lock.
        /// </summary>
        public override void ReCalcData(DateTime From, DateTime To)
        {
            if (InSens == null) return;
            if (string.IsNullOrEmpty(OutSensorName)) return;
            ulong lock_id = 0;
            string _comment = "";

            try
            {
                DateTime start_time = DateTime.Now;
                long _s = worker.CountSelect, _i = worker.CountInsert;
                
                #region check and prepare

                string inSenosName = "";
                inSenosName = InSens.getDBcolName();
                lock_id = isNeedReCalc(ref From, ref To, inSenosName);
                if (lock_id == 0) return;
                #endregion

                #region вычисления

                List<string> _cols = new List<string>();
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                _cols.Add("id");
                _cols.Add("p_time");
                _cols.Add(InSens.sensor_sys_name);
                // sb holds extra filter clauses that require the value column (and the ignition
                // column) to be non-null; it is reused below for the lookup of the row after the
                // range.
                sb.Append(" and ");
                sb.Append(InSens.sensor_sys_name);
                sb.Append(" is not null");
                string ign_sensor_name = "";
                if (InIgn != null)
                {
                    // If reading the ignition column name fails, that column is left out of both
                    // the column list and the filter.
                    try { ign_sensor_name = InIgn.getDBcolName(); _cols.Add(ign_sensor_name) ;sb.Append(" and ");sb.Append(ign_sensor_name);sb.Append(" is not null"); }
                    catch { }
                }

                
                
                _cols.Add(OutSensorName);

                // Rows are sorted on p_time, which the gap computation between consecutive rows
                // relies on.
                DataTable _packs = worker.SelectTable(new List<string>() { "f_d_" + object_id.ToString() }, _cols, "p_time>="
                    + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + sb.ToString(), "p_time", true, false, "");
                if (_packs == null || _packs.Rows.Count == 0) return;

                List<FMWupdate> updates = new List<FMWupdate>();
                // Ignition starts as on and keeps its last valid reading across rows whose
                // ignition value is invalid.
                double _ignVal = 1;
                // Starting from DateTime.MinValue makes the first row's gap exceed drt_max_time,
                // so the first row in the range always gets 0.
                DateTime cuurTIme = DateTime.MinValue;
                for (int ii = 0; ii < _packs.Rows.Count; ii++)
                {
                    DataRow _dr = _packs.Rows[ii];
                    string _pid = _dr["id"].ToString();

                    // Previously stored output, compared below so that unchanged rows are not
                    // rewritten.
                    string _oldVal = _dr[OutSensorName].ToString();
                    double maxTime = 0;
                    OutSensorValue = 0;

                    // Raw input reading for this row, passed to CalcOutSensorValue.
                    maxTime = Web.WebStatic.StrToDbl(_dr[InSens.sensor_sys_name]);
                    DateTime _prevTime = Convert.ToDateTime(_dr["p_time"]);

                    if (InIgn != null)
                    {
                        double _ignTest = InIgn.GetSensorData(_dr);
                        if (SensorManager.IsValidDoubleValue(_ignTest)) _ignVal = _ignTest;
                    }
                    if (_ignVal == 1)
                    {
                        double _dif_time = (_prevTime - cuurTIme).TotalSeconds;
                        if (_dif_time <= drt_max_time)
                        {
                            CalcOutSensorValue(maxTime, _dif_time);
                        }
                        else OutSensorValue = 0;
                    }
                    else OutSensorValue = 0;
                    cuurTIme = _prevTime;

                    // An update is queued only when the stored value is empty or differs from the
                    // new one; values are written with '.' as the decimal separator.
                    if (string.IsNullOrEmpty(_oldVal) || OutSensorValue != Web.WebStatic.StrToDbl(_oldVal))
                    {
                        updates.Add(new FMWupdate() { table_name = "f_d_" + object_id.ToString(), col_name = OutSensorName, col_val = OutSensorValue.ToString().Replace(',', '.'), where = "id=" + _pid });
                        // If the last row in the range is updated, the first later row that passes
                        // the same filters has its output cleared to null.
                        if (ii == _packs.Rows.Count - 1)
                        {
                            string endZero = worker.SelectField("f_d_" + object_id.ToString(),
                                "id", "p_time>" + worker.GetDateTime(To) + sb.ToString(), "p_time", true,"");
                            if (!string.IsNullOrEmpty(endZero)) updates.Add(new FMWupdate() { table_name = "f_d_" + object_id.ToString(),
                                col_name = OutSensorName, col_val = "null", where = "id=" + endZero });
                        }
                    }
                }
                #endregion

                if (updates.Count > 0)
                {
                    double _db_sec = 0;
                    try
                    {
                        DateTime _db_start = DateTime.Now;
                        DateTime updateTimer = DateTime.UtcNow;
                        foreach (FMWupdate _upd in updates)
                        {
                            worker.UpdateWhere(_upd.table_name, _upd.col_name, _upd.col_val, _upd.where, _comment);
                            // During long update runs, dt_last in f_recalc for this lock is
                            // refreshed every 3 minutes.
                            if ((DateTime.UtcNow - updateTimer).TotalMinutes > 3)
                            {
                                updateTimer = DateTime.UtcNow;
                                worker.UpdateWhere("f_recalc", "dt_last", worker.GetDateTime(updateTimer), "uid=" + lock_id.ToString(), _comment);
                            }
                        }

                        _db_sec = (DateTime.Now - _db_start).TotalMilliseconds / 1000;
                    }
                    catch (Exception ex) { worker.AddError("f_sensor_drt_inst ReCalcData In TranZ, sensor_id=" + sensor_id.ToString(), ex); }
                    // The timing entry is written only when there were updates; it reports total
                    // and database seconds plus the select and insert counters used.
                    worker.AddDebug("ReCalcData f_sensor_drt_inst time",
                        string.Format ("{0} s total ({1} s db) on {2} BB of {3} total pakets",
                        ((DateTime.Now - start_time).TotalMilliseconds / 1000).ToString("0.00"), _db_sec.ToString("0.00"),
                            updates.Count, _packs.Rows.Count), "oid=" + object_id.ToString() + ", s_id=" + sensor_id.ToString()
                        + ", Selects=" + (worker.CountSelect - _s).ToString() + ", Updates=" + (worker.CountInsert - _i).ToString());
                }
            }
            catch (Exception ex) { worker.AddError("f_sensor_drt_inst ReCalcData, sensor_id=" + sensor_id.ToString(), ex); }
            finally { if (lock_id != 0) UnLockSensorDB(lock_id); }
        }

        /// <summary>
        /// Handles the modes graph, graphrt, graphrt_distr and laststate; other modes go to the
        /// base class. Any exception is logged, and the base result is returned.
        /// </summary>
        public override object GetSensorData(DateTime From, DateTime To, string _param)
        {
            if (InSens == null) return base.GetSensorData(From, To, _param);
            try
            {

                params_helper ph = new params_helper(_param, "graph");

                switch (ph.parameter)
                {
                    case "graph":
                        if (!CheckForNullData()) return getEmptyApiParamValues(ph.parameter);
                        // Stored outputs are brought up to date before reading them.
                        ReCalcData(From, To);
                        // Falls back to the input column when there is no output column; in that
                        // case ReCalcData has returned without writing anything.
                        string _colName = string.IsNullOrEmpty(OutSensorName) ? InSens.sensor_sys_name : OutSensorName;
                        DataTable _vals = worker.SelectTable("f_d_" + object_id.ToString(), new List<string>() { "id", "p_time", _colName }, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " + _colName + " is not null", "p_time", true, false, "");
                        ApiParamValues apvv = new ApiParamValues();
                        apvv.oid = object_id;
                        apvv.sid = sensor_id;
                        apvv.param = ph.parameter;
                        if (_vals.Rows.Count > 0) apvv.vals = new List<ValuePoint>();
                        
                        double valSpeed = 0;

                        double prevVal = 0;
                        foreach (DataRow _dr in _vals.Rows)
                        {
                            ValuePoint vp = new ValuePoint();
                            vp.tm = Convert.ToDateTime(_dr["p_time"]).ToString(WebStatic.datePatt);
                            vp.id = _dr["id"].ToString();
                            double val = WebStatic.StrToDbl(_dr[_colName]);
                            bool ok = true;
                            // A positive reading with the same time and value as the previous kept
                            // point is skipped as a duplicate. Every other reading adds to a
                            // running sum; e.g. 0.1, 0.2, 0.1 at distinct times yields 0.1, 0.3,
                            // 0.4.
                            if (val > 0 && apvv.vals.Count>0)
                            {
                                if (apvv.vals[apvv.vals.Count-1].time == vp.time && prevVal == val) ok = false;
                            }
                            if (!ok)
                            {
                            }
                            else
                            {
                                prevVal = val;
                                valSpeed += val;
                                vp.val = valSpeed;
                                apvv.vals.Add(vp);
                            }
                        }
                        apvv.result = "Ok";
                        return apvv;

                     case "graphrt":
                    case "graphrt_distr":
                        if (!CheckForNullData()) return getEmptyApiParamValues(ph.parameter);
                        ReCalcData(From, To);
                        string _colNameRt = string.IsNullOrEmpty(OutSensorName) ? InSens.sensor_sys_name : OutSensorName;
		                DataTable _valsRt = worker.SelectTable("f_d_" + object_id.ToString(), new List<string>() { "id", "p_time", _colNameRt }, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " + _colNameRt + " is not null", "p_time", true, false, "");
		                ApiParamValues apvvRt = new ApiParamValues();
		                apvvRt.oid = object_id;
		                apvvRt.sid = sensor_id;
		                apvvRt.param = ph.parameter;
		
		                if (_valsRt.Rows.Count > 0) apvvRt.vals = new List<ValuePoint>();
		
		                foreach (DataRow _dr in _valsRt.Rows)
		                {
		                    ValuePoint vp = new ValuePoint();
		                    vp.tm = Convert.ToDateTime(_dr["p_time"]).ToString(WebStatic.datePatt);
		                    vp.val = WebStatic.StrToDbl(_dr[_colNameRt]);
		                    vp.id = _dr["id"].ToString();
		                    // Per-row values: a positive value is kept unless both its time and
		                    // value match the last kept point. Zero and negative values are
		                    // dropped, except in graphrt_distr, where they are kept when their
		                    // time differs from the last kept point.
		                    if (vp.val > 0)
		                    {
		                        if (apvvRt.vals.Count > 0)
		                            {
		                            if (apvvRt.vals[apvvRt.vals.Count-1].time!=vp.time) apvvRt.vals.Add(vp);
		                            else if (apvvRt.vals[apvvRt.vals.Count-1].val!=vp.val) apvvRt.vals.Add(vp);
		                            }
		                        else apvvRt.vals.Add(vp);
		                    }
		                    else
		                    {
		                        if (ph.parameter == "graphrt_distr")
		                        {
		                            if (apvvRt.vals.Count > 0) { if (apvvRt.vals[apvvRt.vals.Count-1].time!=vp.time) apvvRt.vals.Add(vp); }
		                            else apvvRt.vals.Add(vp);
		
		                        }
		                    }
		                }
		                apvvRt.result = "Ok";
		                return apvvRt;

                    // Walks backwards from the newest row with a non-null input, skipping filtered
                    // readings. Returns the first calibrated (time, value) pair it finds, or null
                    // if none is found.
                    case "laststate":
                        if (!CheckForNullData()) return null;
                        DataRow _prev_rec = null;
                        int _maxTimeRange = 1000;
                        DateTime _startTime = DateTime.MaxValue;
                        bool _lastStateSearch;
                        do
                        {
                            // The first pass has no time bound; later passes take only rows
                            // strictly earlier than the last rejected one.
                            if (_startTime == DateTime.MaxValue) _prev_rec = worker.SelectRow("f_d_" + object_id.ToString(), new List<string>() { "p_time", InSens.getDBcolName() }, InSens.getDBcolName() + " is not null", "p_time", false, "");
                            else _prev_rec = worker.SelectRow("f_d_" + object_id.ToString(), new List<string>() { "p_time", InSens.getDBcolName() }, "p_time<" + worker.GetDateTime(_startTime) + " AND " + InSens.getDBcolName() + " is not null", "p_time", false, "");
                            if (_prev_rec != null)
                            {
                                double _tek_val = Web.WebStatic.StrToDbl(_prev_rec[InSens.getDBcolName()]);
                                if (!Filter.IsFiltered(_tek_val))
                                {

                                    _tek_val = Calibration.getCalibrValue(_tek_val);
                                    var outVal = new KeyValuePair<DateTime, double>(Convert.ToDateTime(_prev_rec["p_time"]), _tek_val);
                                    return outVal;
                                }
                                _startTime = Convert.ToDateTime(_prev_rec["p_time"]);
                            }
                            // Stops when no older row exists or after 1000 rejected rows.
                            _lastStateSearch = (_prev_rec != null && --_maxTimeRange > 0);
                        }
                        while (_lastStateSearch);
                        return null;

                    default:
                        return base.GetSensorData(From, To, _param);
                }
            }
            catch (Exception ex) { worker.AddError("f_sensor_drt_inst GetSensorData, sensor_id=" + sensor_id.ToString(), ex); }
            return base.GetSensorData(From, To, _param);

        }

    }
}
