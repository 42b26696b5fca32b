/*
 * Turns the numeric reading of one input sensor into a 0/1 digital state, using a strict "greater
 * than threshold" test and an optional inversion. SetSensorInputs reads the input sensor and the
 * settings. CalcNewData and NewData then turn live samples into stored state and write records
 * through sensorManager.foi2.Add2foi. GetSensorData answers named queries in one of two ways: when
 * the input has a nonzero protocol_sensor_id it reads the input's column from the object's f_d_
 * table itself, and otherwise it calls the input sensor and converts what it returns. The
 * "periods"/"motohours" query builds on-intervals from the "graphfm2" series. GetParamDstatic
 * applies the same conversion to one row without an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using NORTALIN.Web;
using System.Web;

namespace NORTALIN.Sensors
{
    public class f_sensor_di : Fsensor
    {
        /// <summary>
        /// Set from the "di_inverse" sensor property; when true every computed state is flipped, so
        /// 1 becomes 0 and 0 becomes 1.
        /// </summary>
        bool inverse = false;
        /// <summary>
        /// Set from "di_threshold"; a reading strictly above it counts as on. With threshold 12.5,
        /// a reading of 13 gives 1 and a reading of 12.5 gives 0.
        /// </summary>
        double threshold = 0;
        /// <summary>
        /// Set from the object property "di_foi_reset"; when true, NewData and ObjectDisconnected
        /// write a 0 record at LastTime when samples stop arriving.
        /// </summary>
        bool di_foi_reset = false;
        
        bool use_idle_time = false;
        /// <summary>
        /// Idle time in minutes, read from the object property "time_idle"; it is multiplied by 60
        /// wherever it is compared with a TimeSpan in seconds. Defaults to 5.
        /// </summary>
        int const_IdleTime = 5;

        /// <summary>
        /// The first input sensor; every value is derived from it. It stays null until
        /// SetSensorInputs succeeds, and most methods then return early or fall back to the base
        /// class.
        /// </summary>
        Fsensor InSens = null;
        /// <summary>
        /// Records that a 0 has already been written for the current idle gap, so one long gap
        /// produces exactly one reset record.
        /// </summary>
        bool idle_in_foi = false;
        //**************************************
        public override void SensInit()
        {
            // Restores the defaults so that values from an earlier configuration do not survive
            // when SetSensorInputs finds a property missing or unparseable.
            inverse = false;
            threshold = 0;
            di_foi_reset = false;
            use_idle_time = false;
            const_IdleTime = 5;
            InSens = null;
            mustCalcNewData = true;
        }
        //***********************************
        public override void SetSensorInputs()
        {
            // Only InSensors[0] is used. With no input the problem is logged through worker.Add,
            // InSens is left null, and the settings are not read.
            if (InSensors == null || InSensors.Count == 0)
            {
                worker.Add("f_sensor_di Missing InSensorS", "sensor_id=" + sensor_id);
                return;
            }
            InSens = InSensors[0].SensorIn;
            if (InSens == null)
            {
                worker.Add("f_sensor_di Missing InSensor", "sensor_id=" + sensor_id);
                return;
            }
            try
            {
                // A missing or unparseable value makes TryParse yield false. The empty catch keeps
                // the default when reading the property throws.
                bool.TryParse(SensorProperties["di_inverse"], out inverse);

            }
            catch
            {
            }


            try
            {
                // If StrToDbl reports failure, threshold is forced back to 0, which makes any
                // positive reading count as on in the paths that always threshold.
                if (!WebStatic.StrToDbl(SensorProperties["di_threshold"], out threshold))
                    threshold = 0.0;
            }
            catch
            {
            }

            // Without object properties the idle time stays at 5 minutes and di_foi_reset stays
            // false.
            if (ObjectProperties != null)
            {
                try
                {
                    // The upper limit keeps const_IdleTime * 60 within int range in NewData:
                    // 35791394 * 60 = 2,147,483,640, which fits. Larger values are replaced with
                    // 5000000.
                    if (!int.TryParse(ObjectProperties["time_idle"], out const_IdleTime)) const_IdleTime = 5;
                    if (const_IdleTime > 35791394)
                        const_IdleTime = 5000000;
                }
                catch
                {
                }
                try
                {
                    bool.TryParse(ObjectProperties["di_foi_reset"], out di_foi_reset);
                }
                catch
                {
                }
            }
        }
        //***********************************
        public override void BeginSensorWork(bool fillFOI)
        {
            // Only when CheckForNullData returns true and fillFOI is requested does this seed the
            // record store with the last known state. The "laststate" query returns a time and a
            // bool; the bool is written as 1 or 0 and the time becomes LastTime. When no state is
            // found, SetNullFlag is called instead.
            if (this.CheckForNullData())
            {
                if (!fillFOI)
                    return;
                object o = GetSensorData(DateTime.MinValue, DateTime.MinValue, "laststate");
                if (o != null)
                {
                    KeyValuePair<DateTime, bool> kp = (KeyValuePair<DateTime, bool>)o;

                    sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, kp.Key, kp.Value ? 1 : 0);
                    LastTime = kp.Key;
                }
                else
                    SetNullFlag();
            }
        }
        //***********************************
        public override string getDBcolName()
        {
            // Resolves the column through the input sensor. When the input is this same instance
            // it returns its own sys name, which stops endless recursion. With no input it returns
            // an empty string.
            if (InSens == null)
                return "";
            if (this == InSens)
                return InSens.sensor_sys_name;
            else
                return InSens.getDBcolName();
        }
        //***********************************
        public override string getDBindexes()
        {
            // Index columns are supplied only for the "ign" and "motohours" report types, as
            // p_time plus the input column.
            if (reportType == "ign" || reportType == "motohours")
                return "p_time," + getDBcolName();
            else
                return "";
        }
        /// <summary>
        /// Chooses the data path: a nonzero protocol_sensor_id on the input means queries read the
        /// input's column from the f_d_&lt;object_id&gt; table, and zero means the input sensor
        /// itself is called. InSens must not be null here.
        /// </summary>
        bool IsNeedSelectTable()
        {
            if (InSens.protocol_sensor_id == 0) return false; else return true;
        }
		//***********************************
        public override double getSimpleValue(double p)
        {
            // Unlike CalcNewData, this applies the threshold only when it is positive, so with
            // threshold 0 the value passes through unchanged. For example, p = 3 gives 3, or 0
            // when inverse is set.
            try
            {
                if (InSens == null)
                    return p;
                // On the table path p is already a raw column value and is used as it is;
                // otherwise the input sensor converts it first.
                if(!IsNeedSelectTable())
                {
                    p = InSens.getSimpleValue(p);
                }

                if (threshold > 0)
                {
                    if (p > threshold)
                        p = 1;
                    else
                        p = 0;
                }

                if (inverse)
                {
                    if (p == 0)
                        return 1;
                    else
                        return 0;
                }
            }
            catch
            {
            }
            // If anything throws, p is returned as it stood when the exception occurred.
            return p;
        }

        public override bool NewData(DateTime newTime)
        {
            //dI_foi_reset
            if(di_foi_reset)
            {
                // Checked before base.NewData runs. With an idle time of 5, LastTime at 10:00 and
                // newTime at 10:06, the gap is 360 s > 300 s, so a single 0 is recorded at 10:00.
                // Later gap samples are skipped through idle_in_foi, and the flag clears once
                // samples arrive within the idle time again.
                if ((newTime - LastTime).TotalSeconds > const_IdleTime * 60)
                {
                    // LastTime still at MinValue means no sample has been seen, so no reset record
                    // is written.
                    if (LastTime > DateTime.MinValue)
                        if (!idle_in_foi)
                            sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime, 0);
                    idle_in_foi = true;
                }
                else
                    idle_in_foi = false;
            }

            // The base class update runs whether or not a reset record was written.
            return base.NewData(newTime);
        }
        public override bool CalcNewData(DateTime newTime)
        {
            if (InSens == null)
                return false;
            // Samples older than the last processed time are ignored and reported as not handled.
            if (newTime < LastTime)
                return false;

            try
            {
                double val = InSens.getValue();
                // Here the threshold is always applied, even at 0: any positive reading gives 1,
                // and zero or negative gives 0. Inversion then selects which state is passed to
                // the base NewData overload.
                if (val > threshold)
                    val = 1;
                else
                    val = 0;
                if (inverse)
                {
                    if (val == 0) NewData(1); else NewData(0);
                }
                else
                {
                    if (val == 0) NewData(0); else NewData(1);
                }
                // The record is written from getValue() after NewData, so it holds the state the
                // base class stored, at newTime.
                sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, getValue());
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as not handled, and no record is written.
                worker.AddError("Fsensor CalcNewData, sensor_id=" + sensor_id, ex);
                return false;
            }
        }
        //********************************
        public override void ObjectDisconnected()
        {
            // Nothing is written if no sample was ever processed. Otherwise, with di_foi_reset, a
            // 0 is recorded at the last sample time.
            if (LastTime == DateTime.MinValue) return;
            if (di_foi_reset)
                sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime, 0);
        }
        //***********************************
        public override object GetSensorData(DateTime From, DateTime To, string _param)
        {
            // Without an input sensor every query is handled by the base class.
            if (InSens == null)
                return base.GetSensorData(From, To, _param);
            string err_val = "";
            try
            {
                // params_helper splits _param; "graph" is the default. p.parameter selects the
                // branch below, and p.dtz is used as an hour offset in the periods calculation.
                params_helper p = new params_helper(_param, "graph");
                switch (p.parameter)
                {
                    // "graph": the table path reads only rows where the input column is not null,
                    // and FillapiParamVals runs with mh false, so extra points are added at each
                    // state change to draw steps.
                    case "graph":
                        if(IsNeedSelectTable())
                        {
                            // When CheckForNullData returns false, an empty result for this
                            // parameter is returned without querying.
                            if (!this.CheckForNullData())
                                return getEmptyApiParamValues(p.parameter);
                            DataTable dt = worker.SelectTable("f_d_" + (object_id), new List<string> { "id", "p_time", InSens.getDBcolName() }, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " + InSens.getDBcolName() + " is not null", "p_time", true, false, "");
                            ApiParamValues ap = FillapiParamVals(p.parameter, dt, false);
                            return ap;
                        }else
                        {
                            // Delegated path: the input's series is taken, re-labelled with this
                            // sensor's id, and each point is thresholded and inverted in place, so
                            // every point, negative markers included, ends up as 0 or 1.
                            object val = InSens.GetSensorData(From, To, "graph");
                            if(val is ApiParamValues)
                            ((ApiParamValues)val).sid = sensor_id;
                            ApiParamValues ap = (ApiParamValues)val;
                            foreach (ValuePoint vp in ap.vals)
                            {
                                bool lv = false;
                                if (vp.val > threshold)
                                    lv = true;
                                else
                                    lv = false;
                                if (inverse)
                                    lv = !lv;
                                if (lv)
                                    vp.val = 1;
                                else
                                    vp.val = 0;
                            }
                            return ap;
                        }
                    // "graphfm2": unlike "graph", the table query keeps rows whose column is null
                    // (FillapiParamVals turns them into -1), and mh true suppresses the extra step
                    // points.
                    case "graphfm2":
                        if (IsNeedSelectTable())
                        {
                            if (!this.CheckForNullData())
                                return getEmptyApiParamValues(p.parameter);
                            DataTable dt = worker.SelectTable("f_d_" + (object_id), new List<string> { "id", "p_time", InSens.getDBcolName() }, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To), "p_time", true, false, "");
                            ApiParamValues ap = FillapiParamVals(p.parameter, dt, true);
                            return ap;
                        }
                        else
                        {
                            ApiParamValues ap = (ApiParamValues)InSens.GetSensorData(From, To, "graphfm2");
                            ap.sid = sensor_id;

                            bool val_fm2 = false;
                            try
                            {
                                // The FM2server flag is on only when f_server_properties holds "1"
                                // for that key; any failure leaves it off.
                                string ss = worker.SelectField("f_server_properties", "value", "key=FM2server", "");
                                if (ss == "1") val_fm2 = true;
                            }
                            catch
                            {
                            }

                            // A new ValuePoint is built for each kept point, so the returned list
                            // holds its own points, with this sensor's id and the input's oid,
                            // param and result.
                            ApiParamValues newapval = new ApiParamValues();
                            newapval.oid = ap.oid;
                            newapval.param = ap.param;
                            newapval.result = ap.result; 
                            newapval.sid = ap.sid;
                            newapval.vals = new List<ValuePoint>();
                            foreach (ValuePoint vp in ap.vals)
                            {
                                // Without FM2server, -1 markers are dropped and the other points
                                // are thresholded and inverted. With FM2server, threshold and
                                // inverse are not used: positive gives 0, zero gives 1, and
                                // negatives stay as they are. For example, 5, 0, -1 become 0, 1,
                                // -1.
                                if (!val_fm2)
                                {
                                    if (vp.val == -1)
                                        continue;
                                    bool lv = false;
                                    if (vp.val > threshold)
                                        lv = true;
                                    else
                                        lv = false;
                                    if (inverse)
                                        lv = !lv;
                                    if (lv)
                                        vp.val = 1;
                                    else
                                        vp.val = 0;
                                }
                                else
                                {
                                    if (vp.val > 0)
                                        vp.val = 0;
                                    else if(vp.val == 0)
                                        vp.val = 1;
                                }
                                newapval.vals.Add(new ValuePoint { time = vp.time, val = vp.val });
                            }

                            return newapval;
                        }
                    // "periods"/"motohours" build an ApiRepDI listing on-intervals, each a RepDIon
                    // with a start dt and ign_duration in seconds, from the "graphfm2" series. The
                    // idle time is read again here and does not get the upper limit applied in
                    // SetSensorInputs.
                    case "periods":
                    case "motohours":
                        int const_idle_time = 5;

                        if (ObjectProperties != null && ObjectProperties.ContainsKey("time_idle"))
                        {
                            try
                            {
                                if (!int.TryParse(ObjectProperties["time_idle"], out const_idle_time)) const_idle_time = 5;
                            }
                            catch (Exception ex)
                            {
                                worker.AddError("f_sensor_di time_idle error, sensor_id=" + sensor_id, ex);
                            }
                        }
                        bool fm2server = false;
                        try
                        {
                            string ss = worker.SelectField("f_server_properties", "value", "key=FM2server", "");
                            if (ss == "1") fm2server = true;
                        }
                        catch
                        {
                        }
                        // Calls this same method with "graphfm2", so the points arrive already
                        // converted on the delegated path, or as raw values with -1 and idle
                        // markers on the table path.
                        ApiParamValues iapval = (ApiParamValues)GetSensorData(From, To, "graphfm2");
                        ApiRepDI di = new ApiRepDI();
                        di.oid = object_id;
                        // The Igns list is created only when there are points. The final step
                        // creates it if it is still null before adding.
                        if (iapval.vals.Count > 0)
                            di.Igns = new List<RepDIon>();
                        RepDIon di_on = null;
                        bool lv_on = false;
                        DateTime FirstTime = From;
                        // Without FM2server, the state just before From is looked up with
                        // "ignstate". If it was on, an interval is opened at that time, and lv_on
                        // carries the prior state into the loop.
                        if (!fm2server)
                        {
                            object _val = GetSensorData(From, To, "ignstate");
                            if (_val != null)
                            {
                                KeyValuePair<DateTime, bool> istate = (KeyValuePair<DateTime, bool>)_val;
                                if (istate.Value)
                                {
                                    di_on = new RepDIon();
                                    di_on.dt = Convert.ToDateTime(istate.Key);
                                    FirstTime = di_on.dt;
                                }
                                lv_on = istate.Value;
                            }
                        }
                        DateTime LASTDAYdt = From;
                        // Computes the next day boundary after From using the hour offset dtz.
                        // With dtz 3 and From at 10:00, 10:00 − 3 h = 07:00; adding one day and
                        // taking the date gives 00:00 of the next day, and − 3 h gives 21:00 on
                        // From's day. The boundary is pushed one day later if it is not after
                        // From, and capped at To.
                        DateTime NEXTDAYdt = LASTDAYdt.AddHours(-p.dtz).AddDays(1).Date.AddHours(-p.dtz);
                        if (NEXTDAYdt <= LASTDAYdt)
                            NEXTDAYdt = NEXTDAYdt.AddDays(1);
                        if (NEXTDAYdt > To)
                            NEXTDAYdt = To;
                        DateTime last_idle_time = DateTime.MinValue;
                        // Without FM2server, an interval carried in from before From is dropped
                        // when there is no valid point or the first valid point comes more than
                        // the idle time after its start. Otherwise its start is clipped to From.
                        if (di_on != null && !fm2server)
                            if (iapval.vals.Count > 0)
                            {
                                ValuePoint _vp = iapval.vals.FirstOrDefault(x => x.val >= 0);
                                if (_vp == null || (_vp.time - di_on.dt).TotalSeconds > const_idle_time * 60)
                                    di_on = null;
                                if (di_on != null && di_on.dt < From)
                                    di_on.dt = From;
                                
                            }
                        for (int i = 0; i < iapval.vals.Count; i++)
                        {
                            ValuePoint v = iapval.vals[i];
                            bool b = false;
                            // A positive value means on and zero means off. Negative markers leave
                            // b false.
                            if (v.val > 0)
                                b = true;
                            if(v.val == 0)
                                b = false;

                            // A negative marker while the previous state was on only moves
                            // FirstTime to the marker time and skips the point, so the interval
                            // stays open across it.
                            if (v.val < 0 && lv_on)
                            {
                                FirstTime = v.time;
                                continue;
                            }
                            DateTime dt = v.time;
                            DateTime dt2 = DateTime.MinValue;
                            bool b2 = false;
                            // b2 is the next point's state. When the next point is negative, b2
                            // copies b and dt2 stays at MinValue, so the equal-time check below
                            // cannot match it.
                            if (i < iapval.vals.Count - 1)
                            {
                                if (iapval.vals[i + 1].val >= 0)
                                {
                                    dt2 = iapval.vals[i + 1].time;
                                    if (iapval.vals[i + 1].val > 0)
                                        b2 = true;
                                }
                                else
                                    b2 = b;
                            }
                            // Two points with the same timestamp but different states (only
                            // without FM2server) are resolved by looking at the third point, b3.
                            // If the previous state was off and b3 is on, the pair becomes on. If
                            // it was on and b3 is off, the pair becomes off. If both are on, it
                            // stays on. For example, with lv_on false and points 10:00=0, 10:00=1,
                            // 10:01=1, b becomes true and the second point is set to 1. Near the
                            // end of the list, b simply follows lv_on.
                            if (dt == dt2)
                                if (!fm2server)
                                if (b != b2)
                                {
                                    if (i < iapval.vals.Count - 2)
                                    {
                                        bool b3 = false;
                                        if (iapval.vals[i + 2].val >= 0)
                                        {
                                            if (iapval.vals[i + 2].val > 0)
                                                b3 = true;
                                        }
                                        else
                                            b3 = b2;
                                        if (!lv_on && b3)
                                        {
                                            b = true;
                                            iapval.vals[i + 1].val = 1;
                                        }
                                        if (lv_on && !b3)
                                        {
                                            b = false;
                                            iapval.vals[i + 1].val = 0;
                                        }
                                        if (lv_on && b3)
                                        {
                                            b = lv_on;
                                            iapval.vals[i + 1].val = lv_on ? 1 : 0;//dt равны и в средних значениях
                                        }
                                    }
                                    else
                                        b = lv_on;
                                }
                            // Without FM2server, a gap longer than the idle time between
                            // consecutive points closes the open interval at the earlier point's
                            // time. With an idle time of 5, points at 10:00 and 10:07 are 420 s >
                            // 300 s apart, so the interval ends at 10:00.
                            if (last_idle_time != DateTime.MinValue)
                                if (!fm2server)
                                    if (di_on != null)
                                        if ((dt - last_idle_time).TotalSeconds > const_idle_time * 60)
                                        {
                                            di_on.ign_duration = (int)(last_idle_time - di_on.dt).TotalSeconds;
                                            di.Igns.Add(di_on);
                                            di_on = null;
                                        }
                            // Updated for every point that is not skipped, so the gap check above
                            // always compares neighbouring processed points.
                            last_idle_time = dt;
                            // An open interval is also closed when the latest on point (FirstTime)
                            // is more than the idle time behind this point, and it ends at
                            // FirstTime. An interval that started before From is kept only if it
                            // reaches past From, and it is then re-started at From.
                            if (!fm2server)
                                if (di_on != null)
                                    if ((dt - FirstTime).TotalSeconds > const_idle_time * 60)
                                    {
                                        di_on.ign_duration = (int)(FirstTime - di_on.dt).TotalSeconds;
                                        if (di_on.dt < From)
                                        {
                                            DateTime _dt = di_on.dt.AddSeconds(di_on.ign_duration);
                                            if (_dt > From)
                                            {
                                                di_on.dt = From;
                                                di_on.ign_duration = (int)(FirstTime - di_on.dt).TotalSeconds;
                                                di.Igns.Add(di_on);
                                            }
                                        }
                                        else
                                            di.Igns.Add(di_on);
                                        di_on = null;
                                    }

                            // With FM2server, a point outside the current day window closes any
                            // open interval at the last on time (both branches do the same), so
                            // intervals are split at day boundaries.
                            if (fm2server)
                            {
                                if (dt < LASTDAYdt || dt > NEXTDAYdt)
                                {
                                    if (di_on != null)
                                    {
                                            if(b == false)
                                            {
                                                DateTime ddt = FirstTime;
                                                di_on.ign_duration = (int)(ddt - di_on.dt).TotalSeconds;
                                                di.Igns.Add(di_on);
                                            }
                                            else
                                            {
                                                di_on.ign_duration = (int)(FirstTime - di_on.dt).TotalSeconds;
                                                di.Igns.Add(di_on);
                                            }
                                    }
                                    di_on = null;
                                }
                                // The window moves forward until it no longer starts after the
                                // point. Each new end is the next day boundary after the point's
                                // time, capped at To.
                                while (dt < LASTDAYdt)
                                {
                                    LASTDAYdt = NEXTDAYdt;
                                    NEXTDAYdt = dt.AddHours(-p.dtz).AddDays(1).Date.AddHours(-p.dtz);
                                    if (NEXTDAYdt <= dt)
                                        NEXTDAYdt = NEXTDAYdt.AddDays(1);
                                    if (NEXTDAYdt > To)
                                        NEXTDAYdt = To;
                                }
                                // For a point past the window's end, the window restarts at the
                                // old end, and the new end is the next day boundary after the
                                // point, capped at To.
                                if (dt > NEXTDAYdt)
                                {
                                        LASTDAYdt = NEXTDAYdt;
                                        NEXTDAYdt = dt.AddHours(-p.dtz).AddDays(1).Date.AddHours(-p.dtz);
                                        if (NEXTDAYdt <= dt)
                                            NEXTDAYdt = NEXTDAYdt.AddDays(1);
                                        if (NEXTDAYdt > To)
                                            NEXTDAYdt = To;
                                }
                            }
                            // An on point opens an interval at its time if none is open. An off
                            // point closes the open interval: at the point's time without
                            // FM2server, or at the last on time with it.
                            if (b)
                            {
                                if (di_on == null)
                                {
                                    di_on = new RepDIon();
                                    di_on.dt = dt;
                                }
                            }
                            else
                            {
                                if (di_on != null)
                                {
                                    DateTime ddt = dt;
                                    if (fm2server)
                                        ddt = FirstTime;
                                    di_on.ign_duration = (int)(ddt - di_on.dt).TotalSeconds;
                                    // Clipping at From: an interval from 09:50 that ends at 10:20,
                                    // with From at 10:00, is kept as starting at 10:00 with a
                                    // duration of 1200 s. If it ended at or before From it is
                                    // discarded.
                                    if (di_on.dt < From)
                                    {
                                        DateTime _dt = di_on.dt.AddSeconds(di_on.ign_duration);
                                        if (_dt > From)
                                        {
                                            di_on.dt = From;
                                            di_on.ign_duration = (int)(_dt - di_on.dt).TotalSeconds;
                                            di.Igns.Add(di_on);
                                        }
                                    }
                                    else
                                        di.Igns.Add(di_on);
                                }
                                di_on = null;
                            }
                            // FirstTime tracks the latest on point and lv_on the previous state,
                            // and both feed the idle and equal-time checks of the next iteration.
                            if (b)
                                FirstTime = dt;
                            lv_on = b;
                        }
                        // An interval still open after the loop is closed. To is first capped at
                        // the current UTC time. Without FM2server it ends at To, or at the last on
                        // time if that is more than the idle time before To. With FM2server it
                        // ends at the last on time. It is added only when its duration is
                        // positive.
                        if (di_on != null)
                        {
                            if (iapval.vals.Count > 0)
                            {
                                DateTime dt = DateTime.Now;
                                if (To > dt.ToUniversalTime())
                                    To = DateTime.Now.ToUniversalTime();
                                if (!fm2server)
                                {
                                    if ((To - FirstTime).TotalSeconds > const_idle_time * 60)
                                        di_on.ign_duration = (int)(FirstTime - di_on.dt).TotalSeconds;
                                    else
                                    di_on.ign_duration = (int)(To - di_on.dt).TotalSeconds;
                                }
                                else
                                    di_on.ign_duration = (int)(FirstTime - di_on.dt).TotalSeconds;
                                if (di_on.ign_duration > 0)
                                {
                                    if (di.Igns == null)
                                        di.Igns = new List<RepDIon>();
                                    di.Igns.Add(di_on);
                                }
                            }
                        }
                        di.result = "Ok";
                        return di;
                    // "laststate": the table path takes the row SelectRow returns from rows with a
                    // non-null column ordered on p_time, thresholds and inverts it, and returns
                    // (time, state). The delegated path only inverts the input's own pair and does
                    // not apply the threshold again. It returns null when nothing is found.
                    case "laststate":
                        if (IsNeedSelectTable())
                        {
                            if (!this.CheckForNullData())
                                return null;
                            DataRow row = worker.SelectRow("f_d_" + (object_id), new List<string> { "p_time", InSens.getDBcolName() }, InSens.getDBcolName() + " is not null", "p_time", false, "");
                            if (row != null)
                            {
                                bool lv = false;
                                if (WebStatic.StrToDbl(row[InSens.getDBcolName()]) > threshold)
                                    lv = true;
                                if (inverse)
                                    lv = !lv;
                                KeyValuePair<DateTime, bool> kp = new KeyValuePair<DateTime, bool>(Convert.ToDateTime(row["p_time"]), lv);
                                return kp;
                            }
                            return null;
                        }
                        else
                        {
                            object _val = InSens.GetSensorData(From, To, "laststate");
                            if (_val != null)
                            {
                                KeyValuePair<DateTime, bool> kp = (KeyValuePair<DateTime, bool>)_val;
                                if (inverse)
                                {
                                    return new KeyValuePair<DateTime, bool>(kp.Key, !kp.Value);
                                }
                                else
                                    return kp;
                            }
                            return null;
                        }
                    // "ignstate" is the state before From: the table path restricts the rows to
                    // p_time < From. The input may answer with an ApiParamValues (its first point
                    // is used, and an empty list gives null) or with a (time, state) pair.
                    case "ignstate":
                        if (IsNeedSelectTable())
                        {
                            if (!this.CheckForNullData())
                                return null;
                            DataRow row = worker.SelectRow("f_d_" + (object_id), new List<string> { "p_time", InSens.getDBcolName() }, "p_time<" + worker.GetDateTime(From) + " and " + InSens.getDBcolName() + " is not null", "p_time", false, "");
                            if (row != null)
                            {
                                bool lv = false;
                                if (WebStatic.StrToDbl(row[InSens.getDBcolName()]) > threshold)
                                    lv = true;
                                if (inverse)
                                    lv = !lv;
                                KeyValuePair<DateTime, bool> kp = new KeyValuePair<DateTime, bool>(Convert.ToDateTime(row["p_time"]), lv);
                                return kp;
                            }
                            return null;
                        }
                        else
                        {
                            object _val = InSens.GetSensorData(From, To, "ignstate");
                            if (_val != null)
                            {
                                if (_val is ApiParamValues)
                                {
                                    ApiParamValues av = _val as ApiParamValues;
                                    if (av != null)
                                    {
                                        bool lv = false;
                                        if (av.vals != null)
                                            if (av.vals.Count > 0)
                                            {
                                                if (av.vals[0].val > threshold)
                                                    lv = true;
                                                if (inverse)
                                                    lv = !lv;
                                                KeyValuePair<DateTime, bool> kp = new KeyValuePair<DateTime, bool>(av.vals[0].time, lv);
                                                return kp;
                                            }
                                    }
                                }
                                else
                                {
                                    KeyValuePair<DateTime, bool> _kp = (KeyValuePair<DateTime, bool>)_val;
                                    if (inverse)
                                    {
                                        return new KeyValuePair<DateTime, bool>(_kp.Key, !_kp.Value);
                                    }
                                    else
                                        return _kp;
                                }
                            }
                            return null;
                        }
                    // "ignonafter": the SQL condition keeps only on rows at or after From,
                    // comparing the column with "> threshold", or "<= threshold" when inverse is
                    // set. With threshold 0.5 and inverse it is "col<=0.5". The delegated path
                    // uses the last point of a returned series.
                    case "ignonafter":
                        if (IsNeedSelectTable())
                        {
                            if (!this.CheckForNullData())
                                return null;
                            string qq = ">";
                            if (inverse)
                                qq = "<=";
                            qq = qq + threshold;
                            DataRow row = worker.SelectRow("f_d_" + (object_id), new List<string> { "p_time", InSens.getDBcolName() }, "p_time>=" + worker.GetDateTime(From) + " and " + InSens.getDBcolName() + qq, "p_time", false, "");
                            if (row != null)
                            {
                                bool lv = false;
                                if (WebStatic.StrToDbl(row[InSens.getDBcolName()]) > threshold)
                                    lv = true;
                                if (inverse)
                                    lv = !lv;
                                KeyValuePair<DateTime, bool> kp = new KeyValuePair<DateTime, bool>(Convert.ToDateTime(row["p_time"]), lv);
                                return kp;
                            }
                            return null;
                        }
                        else
                        {
                            object _val = InSens.GetSensorData(From, To, "ignonafter");
                            if (_val != null)
                            {
                                if (_val is ApiParamValues)
                                {
                                    ApiParamValues av = _val as ApiParamValues;
                                    if (av != null)
                                    {
                                        bool lv = false;
                                        if (av.vals != null)
                                            if (av.vals.Count > 0)
                                            {
                                                if (av.vals[av.vals.Count -1].val > threshold)
                                                    lv = true;
                                                if (inverse)
                                                    lv = !lv;
                                                KeyValuePair<DateTime, bool> kp = new KeyValuePair<DateTime, bool>(av.vals[av.vals.Count - 1].time, lv);
                                                return kp;
                                            }
                                    }
                                }
                                else
                                {
                                    KeyValuePair<DateTime, bool> _kp = (KeyValuePair<DateTime, bool>)_val;
                                    if (inverse)
                                    {
                                        return new KeyValuePair<DateTime, bool>(_kp.Key, !_kp.Value);
                                    }
                                    else
                                        return _kp;
                                }
                            }
                            return null;
                        }
                    // "getdbignonexpression" returns SQL condition text that is true for on rows.
                    // On the delegated path, inverse flips the input's condition: "v<=0" becomes
                    // "v>0", and "v>0" becomes "v<=0".
                    case "getdbignonexpression":
                        if (IsNeedSelectTable())
                        {
                            if (inverse)
                                return InSens.getDBcolName() + "<=" + threshold;
                            else
                                return InSens.getDBcolName() + ">" + threshold;
                        }
                        else
                        {
                            object _val = InSens.GetSensorData(From, To, "getdbignonexpression");
                            if (_val != null)
                            {
                                if (inverse)
                                {
                                    string _qq = (string)_val;
                                    if (_qq.Contains("<="))
                                        _qq = _qq.Replace("<=", ">");
                                    else
                                        _qq = _qq.Replace(">", "<=");
                                    return _qq;
                                }
                                else
                                    return _val;
                            }
                            return null;
                        }
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_di GetSensorData, sensor_id=" + sensor_id + ",err_val=" + err_val, ex);
            }
            // Unknown parameters, and any branch that threw, are answered by the base class.
            return base.GetSensorData(From, To, _param);
        }
        /// <summary>
        /// Converts f_d_ rows into points: null or empty cells, and values that
        /// InSens.checkDBval4filtering turns into NaN, become -1. Positive thresholds give 0/1, and
        /// inverse maps 0 to 1 and anything else to 0. The idle time is read here the same way as
        /// in "periods".
        /// </summary>
        private ApiParamValues FillapiParamVals(string param, DataTable dt1, bool mh)
        {
            ApiParamValues ap = new ApiParamValues();
            ap.oid = object_id;
            ap.sid = sensor_id;
            ap.param = param;
            ap.vals = new List<ValuePoint>();
            double val_prev = 0;
            string di_name = InSens.getDBcolName();

            int const_idle_time = 5;

            if (ObjectProperties != null && ObjectProperties.ContainsKey("time_idle"))
            {
                try
                {
                    if (!int.TryParse(ObjectProperties["time_idle"], out const_idle_time)) const_idle_time = 5;
                }
                catch (Exception ex)
                {
                    worker.AddError("f_sensor_di time_idle error, sensor_id=" + sensor_id, ex);
                }
            }
            // Starting at MaxValue makes the first row's gap negative, so no idle marker is ever
            // inserted before the first row.
            DateTime last_vp_time = DateTime.MaxValue;
            foreach (DataRow dr in dt1.Rows)
            {
                ValuePoint v = new ValuePoint();
                v.time = Convert.ToDateTime(dr["p_time"]);
                v.id = dr["id"].ToString();
                // A gap longer than the idle time adds a WebStatic.NANvalue marker at the previous
                // row's time, which the periods loop treats as a break.
                if ((v.time - last_vp_time).TotalSeconds > const_idle_time * 60)
                    ap.vals.Add(new ValuePoint { time = last_vp_time, val = WebStatic.NANvalue });
                last_vp_time = v.time;
                string ssval = dr[di_name].ToString();
                if(!string.IsNullOrEmpty(ssval))
                {
                    double val = WebStatic.StrToDbl(ssval);
                    val = InSens.checkDBval4filtering(val);
                    if(double.IsNaN(val))
                    {
                        v.val = -1;
                    }else
                    {
                        if (threshold > 0)
                        {
                            if (val > threshold)
                                val = 1;
                            else
                                val = 0;
                        }
                        Classes_DB.smallcorrectValuebyColumnType("bool", val);
                        if (inverse)
                        {
                            if (val == 0)
                                val = 1;
                            else
                                val = 0;
                        }
                        v.val = val;

                        // For "graph" (mh false), a change from the previous value adds a point at
                        // the same time holding the opposite of the new value, so the series draws
                        // vertical steps. val_prev starts at 0, so a first value of 1 is preceded
                        // by a 0 point.
                        if(val_prev != v.val && !mh)
                        {
                                ValuePoint vp = new ValuePoint();
                                vp.time = v.time;
                                // The extra point is 1 when the new value is 0, and 0 otherwise.
                                if (v.val == 0) vp.val = 1; else vp.val = 0;
                                ap.vals.Add(vp);
                        }
                        val_prev = v.val;
                    }
                }else
                    v.val = -1;
                ap.vals.Add(v);
            }
            ap.result = "Ok";
            return ap;
        }

        /// <summary>
        /// Converts one stored row: the base class reads it on the table path, and the input sensor
        /// reads it otherwise. Values that IsValidDoubleValue rejects are returned untouched.
        /// Others are always thresholded, even at 0, then inverted. Exceptions are logged and give
        /// NaN.
        /// </summary>
        public override double GetSensorData(DataRow dr)
        {
            try
            {
                double val = double.NaN;
                if(IsNeedSelectTable())
                    val = base.GetSensorData(dr);
                else
                {
                    val = InSens.GetSensorData(dr);
                }
                if (!SensorManager.IsValidDoubleValue(val))
                {
                    return val;
                }
                if (val > threshold)
                    val = 1;
                else
                    val = 0;
                if(inverse)
                {
                    if (val > 0)
                        val = 0;
                    else
                        val = 1;
                }
                return val;
            }
            catch (Exception ex)
            {
                worker.AddError("Fsensor DI GetSensorData DataRow", ex);
            }
            return double.NaN;
        }

        /// <summary>
        /// Static form used without a sensor instance. It reads the sensor's column from fdRow, or,
        /// when that cell is null or empty and CheckForNullData(w, sid) returns true, from the
        /// newest non-null row between two days before dt and dt. The state goes into sensor.val,
        /// and the returned OIdynamic carries only the row time.
        /// </summary>
        public static OIdynamic GetParamDstatic(FMWork w, DateTime dt, WebSimpleObjectSensors wsos,
            UInt64 sid, DataRow fdRow)
        {
            try
            {
                WebSimpleSensor sensor = wsos.getSensor(sid);
                string col_name = "";
                if (sensor == null)
                    return null;
                col_name = sensor.s_col;
                if (String.IsNullOrEmpty(col_name))
                    return null;
                DataRow lastRow = fdRow;
                bool lastRowCorrect = false;
                // The given row is used only if its cell for the column is neither DBNull nor
                // empty text; otherwise a query is needed.
                if (lastRow != null)
                {
                    if (!Convert.IsDBNull(lastRow[col_name]))
                    {
                        string fd_s = lastRow[col_name].ToString();
                        if (!string.IsNullOrEmpty(fd_s))
                            lastRowCorrect = true;
                    }
                }
                if (!lastRowCorrect)
                    if (Fsensor.CheckForNullData(w, sid))
                        lastRow = w.SelectRow("f_d_" + (wsos.oid), new List<string> { "p_time", col_name },
                        col_name + " is not null and p_time<=" + w.GetDateTime(dt) + " and p_time>=" + w.GetDateTime(dt.AddDays(-2)), "p_time", false, "");
                if (lastRow != null)
                {
                    OIdynamic ool = new OIdynamic();
                    ool.dtt = Convert.ToDateTime(lastRow["p_time"]);
                    double val = WebStatic.StrToDbl(lastRow[col_name]);
                    // Invalid readings give null rather than a state.
                    if (!SensorManager.IsValidDoubleValue(val))
                        return null;
                    bool inverse = false;
                    double threshold = 0;


                    // Inverse and threshold are read from f_properties for this sensor on every
                    // call. Missing or unparseable values leave false and 0, so any positive
                    // reading then counts as on.
                    string prop = w.SelectField("f_properties", "value", "sensor_id=" + sid + " AND key=di_inverse", "");

                    try
                    {
                        bool.TryParse(prop, out inverse);
                    }
                    catch
                    {
                    }
                    try
                    {
                        prop = w.SelectField("f_properties", "value", "sensor_id=" + sensor.sid + " AND key=di_threshold", "");

                        if (!WebStatic.StrToDbl(prop, out threshold))
                            threshold = 0;
                    }
                    catch
                    {
                    }
                    // The threshold is always applied here, as in CalcNewData: above it gives 1,
                    // otherwise 0, then inversion flips the result.
                    if (val > threshold)
                        val = 1;
                    else
                        val = 0;
                    if (inverse)
                    {
                        if (val > 0)
                            val = 0;
                        else
                            val = 1;
                    }

                    sensor.val = val;
                    return ool;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the sensor id and time, and null is returned.
                w.AddError("f_sensor_di GetParamDstatic, sid=" + sid + ", dt=" + dt, ex);
                return null;
            }
            return null;
        }
        
    }
}
