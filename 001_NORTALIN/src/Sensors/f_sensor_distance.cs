/*
 * Keeps a running distance total in kilometres for one object, built from a GPS input sensor whose
 * readings are in metres. Finished days are stored as one row per day in f_objects_distance. The
 * live total is that table's sum plus the GPS distance since the last stored day, and CalcNewData
 * then grows it packet by packet and pushes it to sensorManager.foi2. A negative total marks the
 * figure as stale, and the display code strips the sign and clears the timestamp. SetSensorInputs
 * must run first, because the other methods return early or fail while the GPS input is null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORTALIN.Web;

namespace NORTALIN.Sensors {
	/* vals:
	 * 0 - distance
	*/

	public class f_sensor_distance : Fsensor {
		public static string table_name = "f_objects_distance";
        /// <summary>
        /// One row per object and day; is_bb=1 flags a day that received a backdated packet and
        /// must be recomputed by ReCalcData.
        /// </summary>
        public static string table_create = "CREATE TABLE IF NOT EXISTS " + table_name + " (" +
		"id bigint UNSIGNED NOT NULL AUTO_INCREMENT, " +
		"data_day datetime, " +
		"object_id bigint not null default 0, " +
		"day_dist double default 0, " +
		"is_bb int default 0, " +
		"PRIMARY KEY (id), index oid_day_idx(object_id,data_day), index oid_bb_idx(object_id,is_bb)) CHARACTER SET=utf8";

		private Fsensor InSensGPS;
		/// <summary>
		/// Multiplier applied to each GPS increment in CalcNewData; read from the GPS sensor's
		/// probeg_qualifier property.
		/// </summary>
		double probeg_qualifier = 1;
		/// <summary>
		/// Current total in km; its sign carries the stale marker, so every update must preserve
		/// the sign.
		/// </summary>
		double LastAllDist = 0;


		public override void SensInit() {
			InSensGPS = null;
		}

		public override void SetSensorInputs() {
			if (InSensors == null || InSensors.Count == 0) {
				worker.Add("f_sensor_distance Missing InSensorS", "sensor_id=" + sensor_id);
				return;
			}
			try {
				// Only the first input is used, and it is taken to be the GPS sensor.
				InSensGPS = InSensors[0].SensorIn;
				if (InSensGPS == null) {
					worker.Add("f_sensor_distance Missing InSensor 2", "sensor_id=" + sensor_id);
					return;
				}
				string str= InSensGPS.getSensorsProperty("probeg_qualifier");
				if (string.IsNullOrEmpty(str)) str = "1";
				// An empty or unparsable property falls back to 1, so increments pass unscaled.
				if (!WebStatic.StrToDbl(str, out probeg_qualifier)) probeg_qualifier = 1;
				mustCalcNewData = true;
			} catch (Exception ex) {
				worker.AddError("f_sensor_distance SetSensorInputs error, sensor_id=" + sensor_id, ex);
			}
		}

		/// <summary>
		/// Returns stored days plus GPS metres converted to km, negated when the stored data is too
		/// old to extend; 0 on error.
		/// </summary>
		double getAllDist() {
			double res = 0;
			try {
				DataRow dr_d = worker.SelectRow(table_name, "object_id=" + object_id.ToString(), "data_day", false, "");
				if (dr_d != null) { //Есть данные за период хранения
					string str= worker.SelectField(table_name, "day_dist", "object_id=" + object_id.ToString(), fmFunctionDB.Sum, "");
					if (!string.IsNullOrEmpty(str)) 
						res = Convert.ToDouble(str);
					DateTime date = Convert.ToDateTime(dr_d["data_day"]).AddDays(1);
					DateTime now = DateTime.UtcNow;
					// Example: with a last stored day two days ago, date becomes yesterday and the
					// gap is about one day, so a stored sum of 1200 and 35000 m from GPS give
					// 1235.
					if ((now - date).TotalDays <= 2) { //за последние дни добиваем
						double d = (double)InSensGPS.GetSensorData(date, now, "probeg=0;dtz=0");
						res += d / 1000;
					} else {
						// Stored days end more than two days back, so no catch-up is added and the
						// sum is returned negated as stale.
						res = -1*res;
					}
				} else { //за период хранения данных еще ничего нет
					// With no stored rows, only today's distance from UTC midnight is counted.
					double d = (double)InSensGPS.GetSensorData(DateTime.UtcNow.Date, DateTime.UtcNow, "probeg=0;dtz=0");
					res += (d / 1000);
				}
			} catch (Exception ex) {
                worker.AddError("f_sensor_distance getAllDist error, sensor_id=" + sensor_id, ex);
			}
			return res;
		}

		public override void BeginSensorWork(bool fillFOI) {//Вызывать после всех расчетов датчиков				
			LastAllDist = getAllDist();
			// The total is stamped with the GPS sensor's last time rather than the current time.
			if(fillFOI)sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, InSensGPS.LastTime, LastAllDist);
		}

		
		public override bool CalcNewData(DateTime newTime) {//Вызывать после создания создания всех классов и перед калькуляцией состояний
			if (InSensGPS == null) return false;
			try {
				if (!checkValid(newTime)) return false;
				try {
					// Example: an increment of 500 m with qualifier 1.05 adds 0.525 km.
					double dDist = (InSensGPS.OutSensorValue * probeg_qualifier)/1000;
					// A negative total moves further from zero, so its magnitude grows while the
					// stale sign stays; zero counts as positive.
					if(LastAllDist>=0)LastAllDist += dDist;
					else LastAllDist -= dDist;
					sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, LastAllDist);
				} catch { }
				return true;
			} catch (Exception ex) {
				worker.AddError("f_sensor_distance CalcNewData, sensor_id=" + sensor_id, ex);
				return false;
			}
		}


		private bool checkValid(DateTime newTime) {//проверка валидности входных данных
			bool res = true;
			// A backdated packet flags its day for recomputation and turns the running total
			// stale.
			if (newTime < LastTime) {//значит пакет историчный(назад во времени) и его вставить нельзя
				res = false;
				worker.UpdateWhere(f_sensor_distance.table_name, "is_bb", "1",
					string.Format("object_id={0} and data_day={1}", object_id, worker.GetDateTime(newTime.Date)), "");
				if(LastAllDist>0)LastAllDist = -1*LastAllDist;
			}
			// Invalid, zero or negative GPS output is rejected.
			if (!SensorManager.IsValidDoubleValue(InSensGPS.OutSensorValue) || InSensGPS.OutSensorValue <= 0) res = false;//попытка из null(не валидных данных) создать положительную скорость, не логично такое
			return res;
		}
		public override OIdynamic GetParamD(FMWork w, DataRow dr_foi) {
			try {
				OIdynamic res = base.GetParamD(w, dr_foi);
				if (res != null) {
					res.haveChart = false; //только для общей статистики
                    // A minus sign in the stored value is the stale marker: it is removed for
                    // display and the time is cleared.
                    if (res.val.Contains("-")) {
                        res.val = res.val.Replace("-", "");
                        res.dtt = DateTime.MinValue;
                    }
				}
				return res;
			} catch (Exception ex) {
				w.AddError("f_sensor_distance GetParamD", ex);
				return null;
			}
		}
		/// <summary>
		/// Applies the same sign-stripping as GetParamD to a numeric sensor value.
		/// </summary>
		public static void fixParamDval(FMWork w, ref OIdynamic oi, ref WebSimpleObjectSensors wsos, ulong sid) {
            oi.haveChart = false;
			WebSimpleSensor wss = wsos.getSensor(sid);
			if (wss.val < 0) {
				wss.val *= -1;
				oi.dtt = DateTime.MinValue;
			}
		}
		public override void ReCalcData(DateTime From, DateTime To) {
			if (InSensGPS == null) return;
			try {
				DateTime dt1 = DateTime.Now;
				bool newData = false;
				string day = worker.SelectField(table_name, "data_day", "object_id=" + object_id.ToString(), fmFunctionDB.Min, "");
				List<string> lstUpdatedDays = worker.SelectList(table_name, "data_day", string.Format("object_id={0} and is_bb=1", object_id), false, "");
				if (lstUpdatedDays != null && lstUpdatedDays.Count > 0) {
					foreach (string s in lstUpdatedDays) {
						// The earliest row is skipped because setStartValue may store a whole
						// starting total there, which a GPS recount of that day would overwrite.
						if (day == s) continue;
						newData = true;
						DateTime dayTmp = Convert.ToDateTime(s);
						InSensGPS.ReCalcData(From, To);
						double d = (double)InSensGPS.GetSensorData(dayTmp, dayTmp.AddDays(1), "probeg=0;dtz=0");
						double day_dist = 0;
						day_dist = d / 1000;
						worker.UpdateWhere(table_name, new List<string>(){"day_dist", "is_bb"}, new List<string>(){
							WebStatic.doubleToStr(day_dist, 6), "0"}, string.Format("object_id={0} and data_day={1}", object_id, worker.GetDateTime(dayTmp)), "");
					}
				}

				// Missing days run from the day after the newest row up to, but not including,
				// today; with no rows only yesterday is inserted.
				string max_day = worker.SelectField(table_name, "data_day", "object_id=" + object_id.ToString(), fmFunctionDB.Max, "");
				DateTime d1 = DateTime.Now.Date.AddDays(-1);
				DateTime d2 = DateTime.Now.Date;
				if (!string.IsNullOrEmpty(max_day)) {
					d1 = Convert.ToDateTime(max_day);
					d1 = d1.AddDays(1);					
				}
				d2 = DateTime.Now.Date;

				if (d1 != DateTime.MinValue) {
					while (d1 < d2) {
						InSensGPS.ReCalcData(From, To);
						double d = (double)InSensGPS.GetSensorData(d1, d1.AddDays(1), "probeg=0;dtz=0");
						double day_dist=0;
						day_dist = d / 1000;
						worker.Insert(table_name, new List<string>() { "data_day", "object_id", "day_dist", "is_bb" },
							new List<string>() { worker.GetDateTime(d1), object_id.ToString(), WebStatic.doubleToStr(day_dist,6), "0" }, "");
						d1 = d1.AddDays(1);
						newData = true;
					}
				}
				// Touches the object's last_change only when some day row was rewritten or added.
				if(newData)worker.UpdateWhere("f_objects", "last_change", worker.SelectUTCdbTime(""), "object_id=" + object_id.ToString(), "");
				if ((DateTime.Now - dt1).TotalSeconds>5) worker.AddDebug("ReCalcData f_sensor_distance time", string.Format("{0} s", ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString("0.00")));
			} catch (Exception ex) {
				worker.AddError("f_sensor_distance ReCalcData, sensor_id=" + sensor_id, ex);
			}
		}
		/// <summary>
		/// Brings the day table up to date, then returns the total, which ignores From and To apart
		/// from the recalculation.
		/// </summary>
		public override Object GetSensorData(DateTime From, DateTime To, string _param) {//Для выборки через модуль
			ReCalcData(From, To);
			return getAllDist();
		}
        public override double GetSensorData(DataRow dr) {//При сборке состояний, это будет единственный метод, для сборки значения                            
            try {
                // Reads the saved state string for this object (sid=0) and extracts this sensor's
                // value; NaN when none is stored or on error.
                string fs = worker.SelectField("f_o_i", "sens", string.Format("oid={0} and sid=0", object_id), "");
                if (!string.IsNullOrEmpty(fs)) {
                    FOI2 foi2 = new FOI2(worker, false, object_id);
                    foi2.ParseState(DateTime.Now, fs);
                    return foi2.getSensorFOI(sensor_id).val;
                }
                return Double.NaN;
            } catch (Exception ex) {
                worker.AddError("f_sensor_distance GetSensorData DataRow", ex);
                return Double.NaN;
            }
		}

		/// <summary>
		/// Replaces all stored history with one row dated the day before date, holding dist plus
		/// the GPS distance of the last timeZone hours before midnight, then fills later days;
		/// returns the new total or -1 on error.
		/// </summary>
		public double setStartValue(DateTime date, double dist,double timeZone) {
			//Удаляем все прежние данные и рассчитываем идспользуем новые
			double res = -1;
			try {
				DateTime dt = date.Date;
				// Example: timeZone 3 covers 21:00 to 00:00 before date's midnight.
				InSensGPS.ReCalcData(dt.AddHours(-timeZone), dt);
				double d = (double)InSensGPS.GetSensorData(dt.AddHours(-timeZone), dt, "probeg=0;dtz=0");
				double day_dist = 0;
				day_dist = d / 1000;
                dist += day_dist;
				worker.Delete(table_name, "object_id=" + object_id.ToString(), "");
				worker.Insert(table_name, new List<string>() { "data_day", "object_id", "day_dist", "is_bb" },
					new List<string>() { worker.GetDateTime(dt.AddDays(-1)), object_id.ToString(), WebStatic.doubleToStr(dist, 6), "0" }, "");
				// With the start row dated dt-1, ReCalcData fills rows from dt through yesterday.
				ReCalcData(dt, dt);
				res = getAllDist();
				worker.UpdateWhere("f_objects", "last_change", worker.SelectUTCdbTime(""), "object_id=" + object_id.ToString(), "");
			} catch (Exception ex) {
				worker.AddError("f_sensor_distance setStartValue, sensor_id=" + sensor_id, ex);
			}
			return res;
		}
	}
}
