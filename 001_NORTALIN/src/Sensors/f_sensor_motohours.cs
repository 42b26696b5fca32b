/*
 * Tracks an object's cumulative engine hours from a discrete input sensor. Daily totals are stored
 * in f_objects_motohours. getAllMoto sums them and adds the input's "motohours" duration since the
 * day after the last stored day, and it negates the total when that span exceeds two days. Live,
 * BeginSensorWork seeds the total and the previous state, and CalcNewData adds elapsed hours
 * whenever the previous state was on. ReCalcData recomputes days flagged is_bb and inserts missing
 * whole days. setStartValue resets the table to a given total. GetParamD and fixParamDval strip
 * the negative sign and clear the timestamp.
 */
using System;
using System.Data;
using System.Collections.Generic;
using NORTALIN.Web;

namespace NORTALIN.Sensors
{
    public class f_sensor_motohours : Fsensor
    {
        /// <summary>
        /// Running total in hours; its sign carries the stale marker from getAllMoto and is
        /// preserved as hours are added.
        /// </summary>
        private double LastAllMoto = 0;

        public static string table_name = "f_objects_motohours";
        public static string table_create = "CREATE TABLE IF NOT EXISTS " + table_name + " (id bigint UNSIGNED NOT NULL AUTO_INCREMENT, data_day datetime, object_id bigint not null default 0, day_moto double default 0, is_bb int default 0, PRIMARY KEY (id), index oid_day_idx(object_id,data_day), index oid_bb_idx(object_id,is_bb)) CHARACTER SET=utf8";

        private Fsensor InSens;

        /// <summary>
        /// Input state at the previous point; the hours between points are credited only when it
        /// was on.
        /// </summary>
        private bool lastState = false;

        public override void SensInit()
        {
            InSens = null;
        }

        public override void SetSensorInputs()
        {
            if (InSensors == null || InSensors.Count == 0)
            {
                worker.Add("f_sensor_motohours Missing InSensorS", "sensor_id=" + sensor_id.ToString());
            }
            else
            {
                try
                {
                    InSens = InSensors[0].SensorIn;
                    if (InSens == null)
                    {
                        worker.Add("f_sensor_motohours Missing InSensor 2", "sensor_id=" + sensor_id.ToString());
                        return;
                    }
                    else
                    {
                        mustCalcNewData = true;
                    }

                }
                catch (Exception ex) { worker.AddError("f_sensor_motohours SetSensorInputs error, sensor_id=" + sensor_id.ToString(), ex); }
            }
        }

        private double getAllMoto()
        {
            double ret = 0;
            try
            {
                // The data_day of the row chosen here is treated as the last stored day; the sum
                // below covers all of the object's rows.
                var lastLevel = worker.SelectRow(table_name, "object_id=" + object_id.ToString(), "data_day", false, "");
                if (lastLevel != null)
                {
                    string _moto = worker.SelectField(table_name, "day_moto", "object_id=" + object_id.ToString(), fmFunctionDB.SUM_DECIMAL, "");
                    if (!string.IsNullOrEmpty(_moto)) ret = Convert.ToDouble (_moto);
                    DateTime start = Convert.ToDateTime(lastLevel["data_day"]);
                    start = start.AddDays(1);
                    DateTime fin = DateTime.UtcNow;
                    // Example: if the last stored day was three days ago, start is two days ago at
                    // midnight; at midday now the span is 2.5 days, so the sum is negated instead
                    // of extended.
                    if ((fin - start).TotalDays <= 2)
                    {
                        ApiRepDI _res = (ApiRepDI)InSens.GetSensorData(start, fin, "motohours");
                        ret += _res.getDurationHours();
                    }
                    else ret *= -1;
                }
                else
                {
                    // With no stored days, only today's duration since UTC midnight is counted.
                    ApiRepDI _res = (ApiRepDI)InSens.GetSensorData(DateTime.UtcNow.Date, DateTime.UtcNow, "motohours");
                    ret += _res.getDurationHours();
                }
            }
            catch (Exception ex) { worker.AddError("f_sensor_motohours getAllMoto error, sensor_id=" + sensor_id.ToString(), ex); }
            return ret;
        }


        public override void BeginSensorWork(bool fillFOI)
        {
            LastAllMoto = getAllMoto();

            // The laststate result is expected to be a KeyValuePair<DateTime, bool>; a null result
            // leaves lastState and LastTime unchanged.
            var objectState = InSens.GetSensorData(DateTime.MinValue, DateTime.MinValue, "laststate");
            if (objectState != null)
            {
                KeyValuePair<DateTime, bool> point = (KeyValuePair<DateTime, bool>)objectState;
                lastState = point.Value;
                LastTime = point.Key;
            }

            // The foi2 entry is stamped with the input's LastTime, not this sensor's.
            if (fillFOI) sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, InSens.LastTime, LastAllMoto);
        }


        public override bool CalcNewData(DateTime newTime)
        {
           if (InSens == null) return false;
            try
            {
                // The first point only seeds LastTime; an out-of-order point is rejected.
                if (!checkValid(newTime)) return false;

                try
                {
                    bool newState = !(InSens.getSimpleValue(InSens.getValue()) == 0);

                    double ss = 0;
                    // The interval is credited using the previous state: on at 10:00, then any
                    // state at 10:30, adds 0.5 h at the 10:30 point.
                    if (lastState)
                    {
                        ss = (newTime - LastTime).TotalHours;
                    }

                    // Grows the magnitude while keeping the sign, e.g. -100 plus 0.5 h becomes
                    // -100.5.
                    if (LastAllMoto >= 0) LastAllMoto += ss; else LastAllMoto -= ss;

                    sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, LastAllMoto);
                    lastState = newState;
                    LastTime = newTime;
                }
                catch { }
                
                return true;
            }
            catch (Exception ex) { worker.AddError("f_sensor_motohours CalcNewData, sensor_id=" + sensor_id.ToString(), ex); }
            return false;

        }

        private bool checkValid(DateTime newTime)
        {
            bool _ret = true;
            if (LastTime == DateTime.MinValue)
            {
                LastTime = newTime;
                return false;
            }

            // An out-of-order point sets is_bb=1 on that day's stored row, so the next ReCalcData
            // recomputes that day.
            if (newTime < LastTime)
            {
                _ret = false;
                worker.UpdateWhere(table_name, "is_bb", "1", string.Format("object_id={0} and data_day={1}", object_id, worker.GetDateTime(newTime.Date)), "");

            }
            return _ret;
        }

        public override OIdynamic GetParamD(FMWork w, DataRow dr_foi)
        {
            try
            {
                OIdynamic oi = base.GetParamD(w, dr_foi);

                if (oi != null)
                {
                    oi.haveChart = false;
                    // A negative total has its minus sign removed and its dtt set to
                    // DateTime.MinValue.
                    if (oi.val.Contains("-"))
                    {
                        oi.val = oi.val.Replace("-", "");
                        oi.dtt = DateTime.MinValue;
                    }
                }
                return oi;
            }
            catch (Exception ex) { w.AddError("f_sensor_motohours GetParamD", ex); }

            return null;
        }

        public static void fixParamDval(FMWork w, ref OIdynamic oi, ref WebSimpleObjectSensors wsos, ulong sid)
        {
            oi.haveChart = false;
            WebSimpleSensor wss = wsos.getSensor(sid);
            // The same sign handling is applied to a web sensor value: a negative value is flipped
            // and the timestamp is cleared.
            if (wss.val < 0) 
            {
                wss.val *= -1;
                oi.dtt = DateTime.MinValue;
            }
        }

        public override void ReCalcData(DateTime From, DateTime To)
        {
            if (InSens == null) return;

            try
            {
                DateTime _start_time = DateTime.Now;
                bool _newData = false;
                
                // Latest stored day; a flagged row for that same day is skipped in the loop below.
                string start_days = worker.SelectField(table_name, "data_day", "object_id=" + object_id.ToString(), fmFunctionDB.MAX_DATE, "");
            
                #region пересчет неправильных записей в суммарной таблице

                // проверяем надо ли пересчитывать всего объекта 
                List<string> recalc_list = worker.SelectList(table_name, "data_day", string.Format("object_id={0} and is_bb=1", object_id), false, "");
                if (recalc_list != null && recalc_list.Count > 0)
                {
                    foreach (string _rec in recalc_list)
                    {
                        if (start_days == _rec) continue;
                        _newData = true;
                        DateTime needRecalcDay = Convert.ToDateTime(_rec);

                        // пересчитываем конкретно эти сутки
                        InSens.ReCalcData(From, To);
                        ApiRepDI repo_data = (ApiRepDI)InSens.GetSensorData(needRecalcDay, needRecalcDay.AddDays(1), "motohours");
                        double _moto_day = repo_data.getDurationHours();

                        // Day totals are written with 4 decimals, and the flag is cleared.
                        worker.UpdateWhere(table_name, new List<string>() { "day_moto", "is_bb" }, new List<string>() { Web.WebStatic.doubleToStr(_moto_day, 4), "0" }, string.Format("object_id={0} and data_day={1}", object_id, worker.GetDateTime(needRecalcDay)), "");
                    }
                }
                #endregion

                #region новые данные пересчет


                string start_days1 = worker.SelectField(table_name, "data_day", "object_id=" + object_id.ToString(), fmFunctionDB.MAX, "");

                // With no stored rows, filling starts from yesterday; otherwise it starts the day
                // after the latest row. Each whole day before today is inserted; e.g. with the
                // latest row three days ago, it inserts the days two days ago and yesterday.
                DateTime end_time = DateTime.Now.Date;
                DateTime NeedStartTime = end_time.AddDays(-1);
                if (!string.IsNullOrEmpty(start_days1)) 
                    { end_time = Convert.ToDateTime(start_days1);
                    NeedStartTime = end_time.AddDays(1);}
                DateTime cur_time = DateTime.Now.Date;


                if (NeedStartTime != DateTime.MinValue)
                {
                    while (NeedStartTime < cur_time)
                    {
                        InSens.ReCalcData(From, To);
                        ApiRepDI repo_data = (ApiRepDI)InSens.GetSensorData(NeedStartTime, NeedStartTime.AddDays(1), "motohours");
                        double _moto_day = repo_data.getDurationHours();

                        worker.Insert(table_name, new List<string>() { "data_day", "object_id", "day_moto", "is_bb" }, new List<string>() { worker.GetDateTime(NeedStartTime), object_id.ToString(), Web.WebStatic.doubleToStr(_moto_day, 4), "0" }, "");
                        NeedStartTime = NeedStartTime.AddDays(1);
                        _newData = true;
                    }
                }
                #endregion

                // The object's last_change is touched only when a day row was updated or inserted.
                if (_newData) worker.UpdateWhere("f_objects", "last_change", worker.SelectUTCdbTime(""), "object_id=" + object_id.ToString(), "");

                worker.AddDebug("ReCalcData f_sensor_motohours time", string.Format("{0} s", ((DateTime.Now - _start_time).TotalMilliseconds / 1000).ToString("0.00")));
                }
            catch (Exception ex) { worker.AddError("f_sensor_motohours ReCalcData, sensor_id=" + sensor_id.ToString(), ex); }
        }


        public override object GetSensorData(DateTime From, DateTime To, string _param)
        {
            // The parameter and range only drive the recalculation; the result is always the
            // cumulative total from getAllMoto.
            ReCalcData(From, To);
            return getAllMoto();
            
        }

        /// <summary>
        /// The DataRow is not read. The value comes from the object's f_o_i row with sid=0, parsed
        /// by FOI2 to pick this sensor; the result is NaN when that row is absent or on error.
        /// </summary>
        public override double GetSensorData(DataRow dr)
        {
            try
            {
                string fullSens = worker.SelectField("f_o_i", "sens", string.Format("oid={0} and sid=0", object_id), "");
                if (!string.IsNullOrEmpty(fullSens))
                {
                    FOI2 fooo = new FOI2(worker, false, object_id);
                    fooo.ParseState(DateTime.Now, fullSens);
                    return fooo.getSensorFOI(sensor_id).val;
                }
                else return double.NaN;
            }
            catch (Exception ex) { worker.AddError("f_sensor_motohours GetSensorData DataRow", ex); }
            return double.NaN;
        }

        /// <summary>
        /// Seeds a single row for the day before date carrying val, rebuilds the following days,
        /// and returns the new total; returns -1 on error. timeZone shifts the input range, e.g. 3
        /// gives 21:00 of the previous day to midnight.
        /// </summary>
        public double setStartValue(DateTime date, double val, double timeZone)
        {
            double ret = -1;
            try
            {
                DateTime _date = date.Date;

                InSens.ReCalcData(_date.AddHours(-timeZone), _date);
                ApiRepDI moto = (ApiRepDI)InSens.GetSensorData(_date.AddHours(-timeZone), _date, "motohours");
                double _newMoto = moto.getDurationHours();

                // удаляем все и создаем 1
                
                
                worker.Delete(table_name, "object_id=" + object_id.ToString(), "");

                worker.Insert(table_name,
                    new List<string>() { "data_day", "object_id", "day_moto", "is_bb" },
                    new List<string>() { worker.GetDateTime(_date.AddDays(-1)), object_id.ToString(), WebStatic.doubleToStr(val, 4), "0" }, "");

                // Inserts the days after the seed row up to yesterday, so getAllMoto then sums val
                // plus those days.
                ReCalcData(_date, _date);
                ret = getAllMoto();
				worker.UpdateWhere("f_objects", "last_change", worker.SelectUTCdbTime(""), "object_id=" + object_id.ToString(), "");

            }
            catch (Exception ex) { worker.AddError("f_sensor_motohours setStartValue, sensor_id=" + sensor_id.ToString(), ex); }
            return ret;
        }
    }
}
