/*
 * Combines the readings of several input sensors into one value, then calibrates and filters it.
 * The first character of the "formula" property picks the combination: mean, difference, product,
 * or by default the sum. The value can be gated by one ignition-type input. SetSensorInputs splits
 * the inputs into the gating sensor and the combined list and reads the settings, BeginSensorWork
 * restores the last stored state, and CalcNewData produces each live value and passes it to
 * NewData and foi2. In Dif_tanks mode the latest reading of each input is held per column, so
 * inputs reporting at different times still combine, and nothing is stored in a column of this
 * sensor's own. Otherwise ReCalcData fills the stored column row by row and GetSensorData reads it
 * back. A positive otkidindex marks the first point after ignition comes on with NANvalue2, and
 * readers skip that many points.
 */
namespace NORTALIN.Sensors
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Text;
	using NORTALIN.Web;
	using static NORTALIN.Web.WebStatic;

	/// <summary>
    /// Класс датчика
    /// </summary>
	public class f_sensor_sumdut : Fsensor
    {
		#region Сенсор
		/// <summary>
		/// Parsed from the "minfueling" property; set to 0 when the text does not parse as a
		/// number.
		/// </summary>
		private double minfueling = 0;
		/// <summary>
		/// Window passed to Calibration.getSimpleMovingAverageValue when GetSensorData builds
		/// per-period output; 0 turns smoothing off.
		/// </summary>
		private int aliaswindow = 0;
        /// <summary>
        /// Non-ignition inputs, kept in the order of InSensors; the order matters for the "-"
        /// formula, where the first input is reduced by all the others.
        /// </summary>
        private List<Fsensor> InSens = new List<Fsensor>();
        /// <summary>
        /// Gating input: the last InSensors entry whose simple type is di, dop_di, ign, di_ai or
        /// dikey. When it is null, values are computed with no ignition check.
        /// </summary>
        private Fsensor TotalInIgn = null;
        /// <summary>
        /// Ignition state seen at the previous CalcNewData call, used to detect the off-to-on
        /// switch.
        /// </summary>
        private bool TotalIgnState = false;
        private bool Dif_tanks = false;
        /// <summary>
        /// Last known reading of each input, keyed by the input's DB column name and stored as a
        /// boxed double; filled in Dif_tanks mode so an input without new data keeps contributing
        /// its previous value.
        /// </summary>
        private Hashtable Tanks = new Hashtable();
        /// <summary>
        /// Read from "otkidindex"; when above 0 the off-to-on ignition switch is marked with
        /// NANvalue2, and readers use it as the number of points to skip.
        /// </summary>
        private int TotalOtkidIndex = 0;
        /// <summary>
        /// Only the first character is read by getFormulaValue; empty or unknown text means
        /// summation.
        /// </summary>
        private string formula = "";

        /// <summary>
        /// Инициализация внутренних для класса-датчика параметров
        /// </summary>
        public override void SensInit()
        {
            // Clears everything SetSensorInputs and CalcNewData build up, so a repeated
            // SetSensorInputs does not add the same inputs to InSens twice or reuse stale tank
            // readings.
            formula = "";
            InSens = new List<Fsensor>();
            TotalInIgn = null;
            TotalIgnState = false;
            TotalOtkidIndex = 0;
            mustCalcNewData = true;
			Tanks.Clear();
        }

		/// <summary>
		/// Получение входных датчиков с проверкой и их регистрация
		/// </summary>
		public override void SetSensorInputs()
		{
			// Returns before any property is read, so formula, Calibration and Filter are not set
			// up by this call.
			if (InSensors == null || InSensors.Count == 0)
			{
				worker.Add("f_sensor_sumdut Missing InSensorS", "sensor_id=" + sensor_id.ToString());
				return;
			}
            foreach (SensorInDescr sd in InSensors)
            {
                if (sd.SensorIn != null)
                {
                    // Each ignition-type input overwrites TotalInIgn, so with two such inputs only
                    // the later one gates; every other type becomes a summed input.
                    switch (sd.SensorIn.sensor_sys_name_simple)
                    {
                        case "di":
                        case "dop_di":
                        case "ign":
                        case "di_ai":
                        case "dikey":
                            TotalInIgn = sd.SensorIn;
                            break;
                        default:
                            InSens.Add(sd.SensorIn);
                            break;
                    }
                }
            }
            // A configuration with only an ignition input has nothing to combine, so it is logged
            // and setup stops here.
            if (InSens.Count == 0)
			{
				worker.Add("f_sensor_sumdut Missing InSensors", "sensor_id=" + sensor_id.ToString());
				return;
			}
			// Each property lookup has its own try block, so a lookup that throws leaves just that
			// setting at its current value and the remaining properties are still read.
			try
			{
				formula = SensorProperties["formula"];
			}
			catch
			{ ;}
			try
			{
				// bool.TryParse writes false when the text does not parse, so an invalid
				// "dif_tanks" turns the mode off; the type check at the end can still turn it on.
				bool.TryParse(SensorProperties["dif_tanks"], out Dif_tanks);
			}
			catch
			{ ;}
			try
			{
				// int.TryParse writes 0 when the text does not parse, which disables
				// ignition-switch marking.
				int.TryParse(SensorProperties["otkidindex"], out TotalOtkidIndex);
			}
			catch
			{ ;}
			try
			{
				SensorUnits = SensorProperties["units"];
			}
			catch
			{ ;}
			try
			{
				if (!WebStatic.StrToDbl(SensorProperties["minfueling"], out minfueling)) minfueling = 0;
			}
			catch
			{ ;}
			try
			{
				int.TryParse(SensorProperties["aliaswindow"], out aliaswindow);
			}
			catch
			{ ;}
			// s stays empty when the lookup fails, so a calibration object is still built and
			// Calibration is not left null.
			string s = "";
			try
			{
				s = SensorProperties["calibration"];
			}
			catch
			{ ;}
			Calibration = new calibration(s);
            s = "";
            try
            {
                s = SensorProperties["filtering"];
            }
            catch
            { ;}
            // Filter is likewise built from an empty string when "filtering" cannot be read.
            Filter = new sensor_filter(s);
            // Types sumweight and summator force Dif_tanks on whatever the property says; this
            // must stay after the dif_tanks parse, which would otherwise overwrite it.
            if (sensor_sys_name_simple == "sumweight" || sensor_sys_name_simple == "summator")
                Dif_tanks = true;
                
        }
		/// <summary>
		/// Shared by CalcNewData, ReCalcData and both GetSensorData overloads, for calibration and
		/// for moving-average smoothing.
		/// </summary>
		private calibration Calibration;
		/// <summary>
		/// Начальная загрузка последних сохраненных значений
		/// </summary>
		public override void BeginSensorWork(bool fillFOI)
		{
            // Restores the previous ignition state from the gating sensor's "laststate" answer,
            // which is cast to KeyValuePair<DateTime, bool>; a failed cast is logged and the state
            // stays false.
            if (TotalInIgn != null)
            {
                try
                {
                    // Skipped when the ignition sensor has already received newer data.
                    if (!TotalInIgn.NewerDataRecieved)
                    {
                        object o = TotalInIgn.GetSensorData(DateTime.Now, DateTime.Now, "laststate");
                        if (o != null)
                        {
                            KeyValuePair<DateTime, bool> dtib = (KeyValuePair<DateTime, bool>)o;
                            TotalIgnState = dtib.Value;
                        }
                    }
                }
                catch(Exception exc)
                {
                    worker.AddError(string.Format("Fsensor_sumdut BeginSensorWork IgnState, sensor_id={0}", sensor_id), exc);
                }
            }
            
            // The rest restores the last output value only when CheckForNullData returns true.
            if (CheckForNullData())
            {
                if (Dif_tanks)
                {
                    try
                    {
                        // For each input without newer data, takes its latest row with a value
                        // above NANvalue2, seeds Tanks with it and moves LastTime forward to the
                        // newest such time. The combined value is then pushed to foi2; when no
                        // input yields a row, lvals is empty and getFormulaValue gives -666.
                        List<double> lvals = new List<double>();
                        foreach (Fsensor fs in InSens)
						{
							if (!fs.NewerDataRecieved)
							{
								DataRow rdf = worker.SelectRow("f_d_" + object_id.ToString(), new List<string>() { "p_time", fs.getDBcolName() }, fs.getDBcolName() + ">" + NANvalue2.ToString(), "p_time", false);
								if (rdf != null)
									{
										DateTime dtf = Convert.ToDateTime(rdf["p_time"]);
										if (dtf > LastTime) LastTime = dtf;
											Tanks[fs.getDBcolName()] = StrToDbl(rdf[fs.getDBcolName()]);
                                        lvals.Add((double)Tanks[fs.getDBcolName()]);
								}
							}
						}
                        sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime, getFormulaValue(lvals));
					}
					catch (Exception ex)
					{
						worker.AddError(string.Format("Fsensor_sumdut BeginSensorWork Dif_tanks vals, sensor_id={0}", sensor_id), ex);
					}
				}
				else
				{
					// Outside Dif_tanks mode the value is restored from the latest stored row of
					// this sensor's own column that is above NANvalue2, and LastTime is set to
					// that row's time.
					DataRow r = worker.SelectRow("f_d_" + object_id.ToString(), new List<string>() { "p_time", OutSensorName }, OutSensorName + ">" + NANvalue2.ToString(), "p_time", false);
					if (r != null)
					{
						LastTime = Convert.ToDateTime(r["p_time"]);
						sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime, StrToDbl(r[OutSensorName]));
					}
					else
					{
						// With no stored row, the null flag is set when the first input's
						// CheckForNullData returns false.
						if (!InSens[0].CheckForNullData()) SetNullFlag();
					}
				}
			}
		}

		public override string getDBcolName()
		{
			// Dif_tanks values are computed on request rather than stored, so no column name is
			// returned.
			if (Dif_tanks) return "";
			else return base.getDBcolName();
		}

		public override string getDBindexes()
		{
			// For example, with OutSensorName "s5" this returns "p_time,s5"; with no output name
			// it returns an empty string.
			string idxs = "";
			if (!string.IsNullOrEmpty(OutSensorName))
				idxs += "p_time," + OutSensorName;
			return idxs;
		}

		public override bool NewData(DateTime newTime)
		{
			// Outside Dif_tanks mode the base class drives the update; in Dif_tanks mode every
			// call goes straight to CalcNewData, and any exception is logged and counts as no new
			// value.
			if (!Dif_tanks) return base.NewData(newTime);
			if (InSensors.Count == 0) return false;
			try
			{
				return CalcNewData(newTime);
			}
			catch (Exception ex)
			{
				worker.AddError(string.Format("Fsensor_sumdut CalcNewData, sensor_id={0}", sensor_id), ex);
				return false;
			}			
		}

		/// <summary>
		/// Расчет нового значения
		/// </summary>
		/// <returns>расчет выполнен = true иначе = false</returns>
		public override bool CalcNewData(DateTime newTime)
		{
			if (InSens == null) return false;
            // A time earlier than LastTime produces no value and returns false.
            if (newTime < LastTime) return false;
			try
			{
                bool ignVal = false;

                // With a gating sensor, nothing is computed until that sensor has new data in this
                // step; ignition counts as on when its value is above 0.
                if (TotalInIgn != null)
                {
                    if (TotalInIgn.newData)
                    {
                        if (TotalInIgn.getValue() > 0)
                            ignVal = true;
                    }
                    else
                    {
                        return false;
                    }
                }

                // On the off-to-on switch the output becomes NANvalue2 for this one point. The
                // method returns before NewData and foi2 are called, and the state is saved so the
                // next call is not treated as a switch again.
                if (TotalInIgn  != null && TotalOtkidIndex > 0)
                {
                    if (ignVal == true && TotalIgnState==false)
                    {
                        OutSensorValue = NANvalue2;
                        TotalIgnState = ignVal;
                        return true;
                    }
                    else
				{
                        TotalIgnState = ignVal;
                    }
                }

                // Starts below every marker (NANvalue - 10) and scans the inputs. NANvalue on any
                // input wins and stops the scan; NANvalue2 is kept unless a later NANvalue
                // overrides it. Example: inputs [5, NANvalue2, 7] give NANvalue2, and [NANvalue2,
                // NANvalue] give NANvalue. A marker result returns true without a formula value.
                if (ignVal || TotalInIgn == null)
				{
					OutSensorValue = NANvalue - 10;//максимально низкое значение
					foreach (Fsensor fs in InSens)
					{
						if (fs.getValue() == NANvalue) { OutSensorValue = NANvalue; break; }
						if (fs.getValue() == NANvalue2) { OutSensorValue = NANvalue2; }
					}
					if (OutSensorValue == NANvalue) return true;
					if (OutSensorValue == NANvalue2) return true;
					OutSensorValue = NANvalue;
					List<double> lvals = new List<double>();
					foreach (Fsensor fs in InSens)
					{
						// Dif_tanks: an input with new data refreshes its tank entry, and a stale
						// input uses its stored value, or 0 if it never had one. Example: A new at
						// 40 and B stale with 25 stored give [40, 25] and a sum of 65.
						if (Dif_tanks)
						{
							if (fs.newData)
							{
								lvals.Add(fs.getValue());
								Tanks[fs.getDBcolName()] = fs.getValue();
							}
							else
							{
                                object o = Tanks[fs.getDBcolName()];
                                if (o != null)
                                    lvals.Add((double)o);
                                else
                                    lvals.Add(0);
							}
						}
						else
						{
							lvals.Add(fs.getValue());
						}						
					}
					OutSensorValue = getFormulaValue(lvals);
					// Calibration is applied to the combined result, not to each input.
					OutSensorValue = Calibration.getCalibrValue(OutSensorValue);
			    }
				else OutSensorValue = NANvalue;

                // Only values above NANvalue go through the filter; a rejected value becomes
                // NANvalue.
                if (OutSensorValue > NANvalue && Filter.IsFiltered(OutSensorValue))
                    OutSensorValue = NANvalue;

                NewData(OutSensorValue);
				// Only real values reach foi2; NewData still receives the NANvalue result.
				if (OutSensorValue > NANvalue)
					sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, getValue());
				return true;
			}
			catch (Exception ex)
			{
				worker.AddError(string.Format("f_sensor_sumdut CalcNewData, sensor_id={0}", sensor_id), ex);
				return false;
			}
		}

		/// <summary>
		/// Расчет значения по формуле
		/// </summary>
		/// <param name="ld">Исходные данные</param>
		/// <returns>Значение или -666</returns>
		double getFormulaValue(List<double> ld)
		{
			// An empty list gives -666 here, and so does any exception while computing.
			if (ld.Count == 0) return -666;
			try
			{
				string op = "+";
				double val = -666;
				// Only the first character counts, so a formula like "-abc" still means
				// subtraction.
				if (formula.Length >= 1) op = formula.Substring(0, 1);
				switch(op)
				{
					// Mean of all values; Count is above 0 here, so there is no division by zero.
					// Example [10, 4, 1] gives 5.
					case "/":
						val = 0;
						for (int i = 0; i < ld.Count; i++)
							val += ld[i];
						val /= ld.Count;
						break;
					// First value minus all the rest. Example [10, 4, 1] gives 5.
					case "-":
						val = ld[0];
						for (int i = 1; i < ld.Count; i++)
							val -= ld[i];
						break;
					// Product of all values. Example [10, 4, 1] gives 40.
					case "*":
						val = 1;
						for (int i = 0; i < ld.Count; i++)
							val *= ld[i];						
						break;
					// Any other character, and an empty formula, sum the values. Example [10, 4,
					// 1] gives 15.
					default:
						val = 0;
						for (int i = 0; i < ld.Count; i++)
							val += ld[i];
						break;
				}
				return val;
			}
			catch
			{
				return -666;
			}
		}

		/// <summary>
		/// Перерасчет значений от:до
		/// </summary>
		public override void ReCalcData(DateTime From, DateTime To)
		{
			if (InSens == null) return;
			ulong uidreсalc = 0;
			string key = "";
			try
			{
				DateTime dtt = DateTime.Now;
				uint dtsel = this.worker.CountSelect;
				uint dtins = this.worker.CountInsert;

				// Inputs are recalculated first, so their columns are current before this sensor
				// reads them.
				foreach (Fsensor s in InSens)
				{
					s.ReCalcData(From, To);
				}
				// Dif_tanks has no stored column, so only the inputs are recalculated.
				if (Dif_tanks) return;
				string onecol = "";
				if (InSens.Count > 0) onecol = InSens[0].getDBcolName();
				// isNeedReCalc may narrow From and To, and returns a recalculation uid based on
				// the first input's column; 0 means there is nothing to do. A non-zero uid is
				// released in the finally block on every later exit path.
				uidreсalc = isNeedReCalc(ref From, ref To, onecol);
				if (uidreсalc == 0) return;
				List<string> lcols = new List<string>();
				StringBuilder sb = new StringBuilder();
				lcols.Add("id"); lcols.Add("p_time");
				// The row filter requires every input column, and the ignition column when there
				// is one, to be non-null.
				foreach (Fsensor fs in InSens)
				{
					lcols.Add(fs.getDBcolName());
					sb.Append(" and ");
					sb.Append(fs.getDBcolName());
					sb.Append(" is not null");
				}
				string col_iin = "";
				if (TotalInIgn != null)
				{
					try
					{
						col_iin = TotalInIgn.getDBcolName();
						lcols.Add(col_iin);
						sb.Append(" and ");
						sb.Append(col_iin);
						sb.Append(" is not null");
					}
					catch { ;}
				}
				lcols.Add(OutSensorName);

				DataTable dt = worker.SelectTable(new List<string>() { "f_d_" + object_id.ToString() }, lcols, "p_time>="+worker.GetDateTime(From)+" and p_time<="+worker.GetDateTime(To)+sb.ToString(), "p_time",true,false);
				if (dt == null || dt.Rows.Count == 0) return;
				List<FMWupdate> updts = new List<FMWupdate> { };
				int iil = 0;
				int ii = 1;
                // The Tanks field is cleared, although this row-by-row path reads inputs from each
                // row and does not fill Tanks.
                Tanks.Clear();
                for (int i = 0; i < dt.Rows.Count; i++)
				{
					DataRow dr = dt.Rows[i];
					string id = dr["id"].ToString();
					string val = dr[OutSensorName].ToString();
					try
					{
						// For the first row only, the previous ignition state iil is taken from
						// the latest earlier row with a non-null ignition value, so a switch on
						// the very first row of the range is still detected.
						if (i == 0 && TotalInIgn != null && TotalOtkidIndex > 0)
						{
							{
								DataRow rif = worker.SelectRow("f_d_" + object_id.ToString(), lcols, col_iin + " is not null and p_time<" + worker.GetDateTime(dr["p_time"]), "p_time", false);
								if (rif != null)
								{
									iil = (int)TotalInIgn.getSimpleValue(WebStatic.StrToDbl(rif[col_iin]));
								}
							}
						}
					}
					catch (Exception ex)
					{
						worker.AddError(string.Format("f_sensor_dut ReCalcData firstpoint, sensor_id={0}", sensor_id), ex);
					}
					try
					{
						// Without a gating sensor ignition counts as on (1); with one, an empty
						// ignition cell keeps the previous row's state.
						ii = 1;
						if (TotalInIgn != null)
						{
							if (!string.IsNullOrEmpty(dr[col_iin].ToString()))
							{
								try
								{
									ii = (int)TotalInIgn.getSimpleValue(WebStatic.StrToDbl(dr[col_iin]));
								}
								catch
								{ ;}
							}
							else
								ii = iil;

							// Off-to-on switch: NANvalue2 is queued for this row unless the stored
							// text already equals it, and the row is not computed.
							if (TotalOtkidIndex > 0 && ii == 1 && iil == 0)
							{
                                if ((string.IsNullOrEmpty(val) || val != WebStatic.NANvalue2.ToString()))
                                updts.Add(new FMWupdate()
								{
									table_name = "f_d_" + object_id.ToString(),
									col_name = OutSensorName,
									col_val = NANvalue2.ToString(),
                                    where = "id=" + id
								});
								iil = ii;
								continue;
							}
						}
						// Only rows whose output column is still empty are computed; rows that
						// already hold a value keep it.
						if (string.IsNullOrEmpty(val))
						{
							if (ii == 0)
							{
								updts.Add(new FMWupdate()
									{
										table_name = "f_d_" + object_id.ToString(),
										col_name = OutSensorName,
										col_val = NANvalue.ToString(),
                                        where = "id=" + id
									});
							}
							else
							{
								// Same marker scan as CalcNewData, with a DB null on any input
								// treated like NANvalue.
								double outval = NANvalue - 10;//максимально низкое значение
								List<double> lsvals = new List<double>();
								foreach (Fsensor fs in InSens)
								{
									if (Convert.IsDBNull(dr[fs.OutSensorName])) { outval = NANvalue; break; }
									double tmpDbl = StrToDbl(dr[fs.OutSensorName]);
									if (tmpDbl == NANvalue) { outval = NANvalue; break; }
									if (tmpDbl == NANvalue2) { outval = NANvalue2; }
									lsvals.Add(tmpDbl);
								}
								// Above the starting value means a marker was found, and that
								// marker is written instead of a formula value.
								if (outval > NANvalue - 10)
								{
									updts.Add(new FMWupdate()
									{
										table_name = "f_d_" + object_id.ToString(),
										col_name = OutSensorName,
										col_val = outval.ToString(),
                                        where = "id=" + id
									});
									continue;
								}
                                double res_val = getFormulaValue(lsvals);
                                res_val = Calibration.getCalibrValue(res_val);
                                if (res_val > NANvalue && Filter.IsFiltered(res_val)) 
                                    res_val = NANvalue;
                                if (SensorManager.IsValidDoubleValue(res_val))
                                    updts.Add(new FMWupdate() { table_name = "f_d_" + object_id.ToString(), col_name = OutSensorName, col_val = res_val.ToString().Replace(',', '.'), where = "id=" + id });
							}
						}
						// The current row's state becomes the previous state for the next row.
						iil = ii;
					}
					catch (Exception ex)
					{
						worker.AddError(string.Format("f_sensor_sumdut ReCalcData nullign, sensor_id={0}", sensor_id), ex);
					}
				}

				if (updts.Count > 0)
				{
					double translate = 0;
					try
					{
						DateTime td1 = DateTime.Now;
                        DateTime td0 = DateTime.UtcNow;
                        foreach (FMWupdate a in updts)
							{
								// At most once every three minutes of UTC time, the current time
								// is also written to f_recalc.dt_last for this recalculation uid.
								worker.UpdateWhere(a.table_name, a.col_name, a.col_val, a.where, key);
                                if ((DateTime.UtcNow - td0).TotalMinutes > 3)
                                {
                                    td0 = DateTime.UtcNow;
                                    worker.UpdateWhere("f_recalc", "dt_last", worker.GetDateTime(td0), "uid="+uidreсalc.ToString(), key);
                                }
							}
						translate = (DateTime.Now - td1).TotalMilliseconds / 1000;
					}
					catch (Exception ex)
					{
						worker.AddError(string.Format("f_sensor_sumdut ReCalcData In TranZ, sensor_id={0}", sensor_id), ex);
					}
					// Logs total seconds, seconds spent updating, the number of updates against
					// rows read, and the select and insert counts added during the run.
					worker.AddDebug("ReCalcData f_sensor_sumdut time", string.Format("{0} s total ({1} s db) on {2} BB of {3} total pakets", ((DateTime.Now - dtt).TotalMilliseconds / 1000).ToString("0.00"), translate.ToString("0.00"), updts.Count, dt.Rows.Count), string.Format("oid={0}, s_id={1}, Selects={2}, Updates={3}", new object[] { object_id, sensor_id, this.worker.CountSelect - dtsel, this.worker.CountInsert - dtins }));
				}
			}
			catch(Exception ex)
			{
				worker.AddError(string.Format("f_sensor_sumdut ReCalcData, sensor_id={0}", sensor_id), ex);
			}
			finally
			{
				if (uidreсalc != 0)
					UnLockSensorDB(uidreсalc);
			}
		}

		/// <summary>
		/// Получить данные за выбранный период
		/// </summary>
		public override object GetSensorData(DateTime From, DateTime To, string param)
		{
			if (InSens == null) return base.GetSensorData(From, To, param);
			try
			{
				params_helper ph = new params_helper(param, "graph");
				if (Dif_tanks)
				{
					// In Dif_tanks mode this only recalculates the inputs, because ReCalcData
					// returns before its own column work.
					this.ReCalcData(From, To);
					List<string> lcols = new List<string>();
					StringBuilder sb = new StringBuilder();
					lcols.Add("id");  lcols.Add("p_time");
					foreach (Fsensor fs in InSens)
					{
						lcols.Add(fs.getDBcolName());
						sb.Append(" and ");
						sb.Append(fs.getDBcolName());
						sb.Append(" is not null");
					}
					string col_iin = "";
					if (TotalInIgn != null)
					{
						try
						{
							col_iin = TotalInIgn.getDBcolName();
							lcols.Add(col_iin);
							sb.Append(" and ");
							sb.Append(col_iin);
							sb.Append(" is not null");
						}
						catch { ;}
					}

                    DataTable dt = worker.SelectTable(new List<string>() { "f_d_" + object_id.ToString() }, lcols, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To), "p_time", true, false);
					ApiParamValues apv = new ApiParamValues();
					apv.oid = object_id;
					apv.sid = sensor_id;
					apv.param = param;
					// vals is created only when rows exist; with no rows it stays unset and the
					// loops below add nothing.
					if (dt.Rows.Count > 0) apv.vals = new List<ValuePoint>();

					int otk_count = 0;
					int otk_max = TotalOtkidIndex;
					// With no own otkidindex, the largest otkidindex among the inputs is used as
					// the skip count.
					if (TotalOtkidIndex == 0)
					{
						foreach (Fsensor f in this.InSens)
						{
							int indos = 0;
							try
							{
								int.TryParse(f.SensorProperties["otkidindex"], out indos);
							}
							catch { ;}
							if (indos > otk_max)
							{
								otk_max = indos;
							}
						}
					}

					string col_value = "1";
					bool ignon = true;
					bool beffon = false;
					DataRow dtb = null;
                    // This local table hides the field of the same name, so building a graph does
                    // not disturb the live tank readings; each input starts at 0.0.
                    Hashtable Tanks = new Hashtable();
                    foreach (Fsensor f in InSens)
                    {
                        Tanks[f.getDBcolName()] = 0.0;
                    }
					// "nsgraph" returns one point per row, with no per-day grouping or smoothing.
					if (ph.parameter == "nsgraph")
					{
						for (int i = 0; i < dt.Rows.Count; i++)
						{
							dtb = dt.Rows[i];						
							if (TotalInIgn != null)
							{
								col_value = dtb[col_iin].ToString();
								if (!string.IsNullOrEmpty(col_value))
								{
									int ii = (int)TotalInIgn.getSimpleValue(WebStatic.StrToDbl(col_value));
									if (ii == 0) ignon = false; else ignon = true;
								}	

								// When the first row has no ignition value and skipping is
								// enabled, the previous state beffon is seeded from the gating
								// sensor's "ignstate" answer; failures count as off.
								if (i == 0 && otk_max > 0)
								{
									if (string.IsNullOrEmpty(col_value))
									{
										try
										{
											object o = TotalInIgn.GetSensorData(From, To, "ignstate");
											if (o != null)
											{
												KeyValuePair<DateTime, bool> dtib = (KeyValuePair<DateTime, bool>)o;
												if (dtib.Value) beffon = true; else beffon = false;
											}
										}
										catch
										{
											beffon = false;
										}
									}
								}

								// An empty ignition cell keeps the previous row's state.
								if (string.IsNullOrEmpty(col_value))
									ignon = beffon;
							}
							// On the first row, each tank is seeded from the row if its value is
							// above NANvalue2, otherwise from the latest earlier row before From
							// that has such a value; failing both, it stays 0.0.
							if (i == 0)
							{
								foreach (Fsensor f in InSens)
								{
									bool bt = false;
									if (!Convert.IsDBNull(dtb[f.getDBcolName()]))
									{
										double dtd = StrToDbl(dtb[f.getDBcolName()]);
										if (dtd > NANvalue2)
										{
											Tanks[f.getDBcolName()] = dtd;
											bt = true;
										}
									}
									if (!bt)
									{
										DataRow drt = worker.SelectRow("f_d_" + object_id.ToString(), "p_time<" + worker.GetDateTime(From) + " AND " + f.getDBcolName() + ">" + NANvalue2, "p_time", false);
										if (drt != null)
										{
											Tanks[f.getDBcolName()] = StrToDbl(drt[f.getDBcolName()]);
										}
									}
								}
							}
							if (ignon || TotalInIgn == null)
							{
								// Nulls and values at or below NANvalue2 leave the previous tank
								// reading in place.
								foreach (Fsensor f in InSens)
								{ 
						            if (!Convert.IsDBNull(dtb[f.getDBcolName()]))
									{
										double dtd = StrToDbl(dtb[f.getDBcolName()]);
										if (dtd > NANvalue2)
											Tanks[f.getDBcolName()] = dtd;
									}
								}
								try
								{
									// Ignition just came on, so the skip counter is loaded. With
									// otk_max 2, the switch row and the next row are skipped and
									// the third is output; the counter then goes negative, which
									// has no effect because it is only compared with 0.
									if (otk_max > 0 & ignon & !beffon)
									{
										otk_count = otk_max;
									}
									if (otk_count-- > 0) { beffon = ignon; continue; }
									List<double> lvals = new List<double>();
									foreach (Fsensor fs in InSens)
									{
	                                    try
	                                    {
	                                        lvals.Add(Convert.ToDouble(Tanks[fs.getDBcolName()]));
	                                    }
	                                    catch (Exception ex)
	                                    {
	                                        worker.AddError(string.Format("f_sensor_dut GetSensorData Dif_tanks nsgraph ld.Add, sensor_id={0}, getDBcolName={1}", sensor_id, fs.getDBcolName()), ex);
	                                    }
									}
									ValuePoint vp = new ValuePoint();
									vp.time = Convert.ToDateTime(dtb["p_time"]);
									vp.val = getFormulaValue(lvals);
									vp.val = Calibration.getCalibrValue(vp.val);
									vp.id = dtb["id"].ToString();
	                                // A point rejected by the filter is dropped, and beffon is
	                                // still updated before moving on.
	                                if (vp.val > NANvalue && Filter.IsFiltered(vp.val))
	                                {
	                                    beffon = ignon;
	                                    continue;
	                                }
	                                
	                                apv.vals.Add(vp);
								}
								catch (Exception ex)
								{
									worker.AddError(string.Format("f_sensor_dut GetSensorData Dif_tanks nsgraph, sensor_id={0}", sensor_id), ex);
								}
							}
							// beffon holds the previous row's ignition state, including rows where
							// ignition is off.
							beffon = ignon;
						}
					}
					else
					{
						// Output is grouped into periods by day in the caller's time zone
						// (ph.dtz); each period is smoothed and flushed on its own.
						List<ReportsManager.Periods> periods = ReportsManager.getUTCPeriodsByDaysStatic(From, To, ph.dtz);
						int period_idx = 0;
						ReportsManager.Periods period = periods[period_idx++];
						List<double> pvals = new List<double>();
						List<DateTime> ptimes = new List<DateTime>();
						List<string> pids = new List<string>();
						for (int i = 0; i < dt.Rows.Count; i++)
						{
							DateTime dtt = Convert.ToDateTime(dt.Rows[i]["p_time"]);
							string id = dt.Rows[i]["id"].ToString();
							dtb = dt.Rows[i];
							bool allnull = true;
							foreach (Fsensor f in InSens)
							{
								if (!Convert.IsDBNull(dtb[f.getDBcolName()]))
								{
									allnull = false;
									break;
								}
							}
							// Rows with no input value at all are skipped before ignition
							// tracking, so they do not change beffon.
							if (allnull) continue;

							// Crossing the period end flushes the buffered points, smoothed when
							// aliaswindow is set. It then resets the skip counter and moves
							// forward by exactly one period per row. When periods run out, this is
							// logged and the last period is kept.
							if (dtt > period.end)
							{
								if (aliaswindow > 0) Calibration.getSimpleMovingAverageValue(pvals, ptimes, out pvals, aliaswindow);
								for (int k = 0; k < pvals.Count; k++)
								{
									ValuePoint pvp = new ValuePoint();
									pvp.time = ptimes[k];
									pvp.val = pvals[k];
									pvp.id = pids[k];
									apv.vals.Add(pvp);
								}
								otk_count = 0;
								pvals.Clear();
								ptimes.Clear();
								pids.Clear();
								if (periods.Count > period_idx)
									period = periods[period_idx++];
								else
									worker.Add("f_sensor_sumdut GetSensorData, sensor_id=" + sensor_id.ToString(), "Bad periods");
							}

							if (TotalInIgn != null)
							{
								col_value = dtb[col_iin].ToString();
								if (!string.IsNullOrEmpty(col_value))
								{
									int ii = (int)TotalInIgn.getSimpleValue(WebStatic.StrToDbl(col_value));
									if (ii == 0) ignon = false; else ignon = true;
								}

								if (i == 0 && otk_max > 0)
								{
									if (string.IsNullOrEmpty(col_value))
									{
										try
										{
											object o = TotalInIgn.GetSensorData(From, To, "ignstate");
											if (o != null)
											{
												KeyValuePair<DateTime, bool> dtib = (KeyValuePair<DateTime, bool>)o;
												if (dtib.Value) beffon = true; else beffon = false;
											}
										}
										catch
										{
											beffon = false;
										}
									}
								}

								if (string.IsNullOrEmpty(col_value))
									ignon = beffon;
							}
							if (i == 0)
							{
								foreach (Fsensor f in InSens)
								{
									bool bt = false;
									if (!Convert.IsDBNull(dtb[f.getDBcolName()]))
									{
										double dtd = StrToDbl(dtb[f.getDBcolName()]);
										if (dtd > NANvalue2)
										{
											Tanks[f.getDBcolName()] = dtd;
											bt = true;
										}
									}
									if (!bt)
									{
										DataRow drt = worker.SelectRow("f_d_" + object_id.ToString(), "p_time<" + worker.GetDateTime(From) + " AND " + f.getDBcolName() + ">" + NANvalue2, "p_time", false);
										if (drt != null)
										{
											Tanks[f.getDBcolName()] = StrToDbl(drt[f.getDBcolName()]);
										}
									}
								}
							}
							if (ignon || TotalInIgn == null)
							{
								foreach (Fsensor f in InSens)
								{
									if (!Convert.IsDBNull(dtb[f.getDBcolName()]))
									{
										double dtd = StrToDbl(dtb[f.getDBcolName()]);
										if (dtd > NANvalue2)
											Tanks[f.getDBcolName()] = dtd;
									}
								}
								try
								{
									if (otk_max > 0 & ignon & !beffon)
									{
										otk_count = otk_max;
									}
									if (otk_count-- > 0) { beffon = ignon; continue; }
									List<double> lvals = new List<double>();
									foreach (Fsensor fs in InSens)
									{
										try
										{
											lvals.Add(Convert.ToDouble(Tanks[fs.getDBcolName()]));
										}
										catch (Exception ex)
										{
											worker.AddError(string.Format("f_sensor_sumdut GetSensorData Dif_tanks graph ld.Add, sensor_id={0}, getDBcolName={1}, value={2}", sensor_id, fs.getDBcolName(), Tanks[fs.getDBcolName()]), ex);
										}
									}
									double val = getFormulaValue(lvals);
									val = Calibration.getCalibrValue(val);
									// Here the filter is applied to every value, not just those
									// above NANvalue, and rejected points are left out.
									if (!Filter.IsFiltered(val))
									{
										pvals.Add(val);
										ptimes.Add(dtt);
										pids.Add(id);
									}
								}
								catch (Exception ex)
								{
									worker.AddError(string.Format("f_sensor_sumdut GetSensorData Dif_tanks graph, sensor_id={0}", sensor_id), ex);
								}
							}
							beffon = ignon;
						}
						// Flushes the points of the last period.
						if (aliaswindow > 0) Calibration.getSimpleMovingAverageValue(pvals, ptimes, out pvals, aliaswindow);
						for (int k = 0; k < pvals.Count; k++)
						{
							ValuePoint pvp = new ValuePoint();
							pvp.time = ptimes[k];
							pvp.val = pvals[k];
							pvp.id = pids[k];
							apv.vals.Add(pvp);
						}
					}
					apv.result = "Ok";
					return apv;
				}
				else
				{
					// When CheckForNullData returns false, an empty result is returned without
					// recalculating.
					if (!CheckForNullData()) return getEmptyApiParamValues(param);
					this.ReCalcData(From, To);
                    // Reads the stored column after it has been recalculated, only rows that are
                    // non-null and above NANvalue.
                    DataTable dt = worker.SelectTable("f_d_" + object_id.ToString(), new List<string>() { "id", "p_time", OutSensorName }, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " + OutSensorName + " is not null and " + OutSensorName + ">" + NANvalue, "p_time",true,false);
					ApiParamValues apv = new ApiParamValues();
					apv.oid = object_id;
					apv.sid = sensor_id;
					apv.param = param;
					if (dt.Rows.Count > 0) apv.vals= new List<ValuePoint>();

					List<ReportsManager.Periods> periods = null;
					int period_idx = 0;
					ReportsManager.Periods period = null;
					if (ph.parameter != "nsgraph")
					{
						periods = ReportsManager.getUTCPeriodsByDaysStatic(From, To, ph.dtz);
						period = periods[period_idx++];
					}

					int otk_count = 0;
					int otk_max = TotalOtkidIndex;
					if (TotalOtkidIndex == 0)
					{
						foreach (Fsensor f in this.InSens)
						{
							int indos = 0;
							try
							{
								int.TryParse(f.SensorProperties["otkidindex"], out indos);
							}
							catch { ;}
							if (indos > otk_max)
							{
								otk_max = indos;
							}
						}
					}
					if (ph.parameter == "nsgraph")
					{
						foreach(DataRow r in dt.Rows)
						{
							double val = StrToDbl(r[OutSensorName]);
							// A NANvalue2 row is never output, and it makes the next otk_max rows
							// be skipped as well. Example: with otk_max 3, the marker and the
							// three rows after it are dropped.
							if (val == NANvalue2)
							{
								if (otk_max > 0) otk_count = otk_max;
							}
							else
							{
								if (otk_count-- > 0) continue;
								ValuePoint vp = new ValuePoint();
								vp.time = Convert.ToDateTime(r["p_time"]);
								vp.val = val;
								vp.id = r["id"].ToString();
								apv.vals.Add(vp);
							}
						}
					}
					else
					{
						List<double> pvals = new List<double>();
						List<DateTime> ptimes = new List<DateTime>();
						List<string> pids = new List<string>();
						for (int i = 0; i < dt.Rows.Count; i++)
						{
							DateTime dtt = Convert.ToDateTime(dt.Rows[i]["p_time"]);
							string id = dt.Rows[i]["id"].ToString();
							// Same period flushing as the Dif_tanks branch, including the
							// skip-counter reset at each period boundary.
							if (dtt > period.end)
							{
								if (aliaswindow > 0) Calibration.getSimpleMovingAverageValue(pvals, ptimes, out pvals, aliaswindow);
								for (int k = 0; k < pvals.Count; k++)
								{
									ValuePoint pvp = new ValuePoint();
									pvp.time = ptimes[k];
									pvp.val = pvals[k];
									pvp.id = pids[k];
									apv.vals.Add(pvp);
								}
								otk_count = 0;
								pvals.Clear();
								ptimes.Clear();
								pids.Clear();
								if (periods.Count > period_idx)
									period = periods[period_idx++];
								else
									worker.Add("f_sensor_sumdut GetSensorData, sensor_id=" + sensor_id.ToString(), "Bad periods");
							}
							double val = StrToDbl(dt.Rows[i][OutSensorName]);
							if (val == NANvalue2)
							{
								if (otk_max > 0) otk_count = otk_max;
							}
							else
							{
								if (otk_count-- > 0) continue;
								pvals.Add(val);
								ptimes.Add(dtt);
								pids.Add(id);
							}
						}
						if (aliaswindow > 0) Calibration.getSimpleMovingAverageValue(pvals, ptimes, out pvals, aliaswindow);
						for (int k = 0; k < pvals.Count; k++)
						{
							ValuePoint pvp = new ValuePoint();
							pvp.time = ptimes[k];
							pvp.val = pvals[k];
							pvp.id = pids[k];
							apv.vals.Add(pvp);
						}
					}
					apv.result = "Ok";
					return apv;
				}
				
			}
			catch (Exception ex)
			{
				worker.AddError(string.Format("f_sensor_sumdut GetSensorData, sensor_id={0}", sensor_id), ex);
			}
			// Reached only after an exception, because both branches return from inside the try
			// block.
			return base.GetSensorData(From, To, param);
		}
		/// <summary>
		/// Получить данные по строке из БД для одной строки
		/// </summary>
		public override double GetSensorData(DataRow dr)
		{
			try
			{
				if (Dif_tanks)
				{
					// Computes a Dif_tanks value for one stored row without using the live Tanks
					// field; each input starts at 0.0.
					Hashtable Tanks = new Hashtable();
					foreach (Fsensor f in InSens)
					{
                        Tanks[f.getDBcolName()] = 0.0;
                    }
                    DateTime datetime = Convert.ToDateTime(dr["p_time"]);
					bool ignon = true;
					string col_value = "1";
					if (TotalInIgn != null)
					{
						// With a gating sensor, ignition is taken from the row or, when the cell
						// is null or empty, from the sensor's "ignstate" answer at the row's time.
						// A null answer or an exception leaves it off.
						ignon = false;
						col_value = dr[TotalInIgn.getDBcolName()].ToString();
						if (!Convert.IsDBNull(dr[TotalInIgn.getDBcolName()]) && !string.IsNullOrEmpty(col_value))
						{
							int ii = (int)TotalInIgn.getSimpleValue(WebStatic.StrToDbl(col_value));
							if (ii == 0) ignon = false; else ignon = true;
						}
						else
						{
							try
							{
								object o = TotalInIgn.GetSensorData(datetime, datetime, "ignstate");
								if (o != null)
								{
									KeyValuePair<DateTime, bool> dtib = (KeyValuePair<DateTime, bool>)o;
									if (dtib.Value) ignon = true; else ignon = false;
								}
							}
							catch
							{
								ignon = false;
							}
						}
					}
					// With ignition off the row has no value, and NaN is returned.
					if (!ignon) return double.NaN;
                    foreach (Fsensor f in InSens)
                    {
                        bool bt = false;
						if (!Convert.IsDBNull(dr[f.getDBcolName()]))
						{
							double dtd = StrToDbl(dr[f.getDBcolName()]);
							if (dtd > NANvalue2)
							{
								Tanks[f.getDBcolName()] = dtd;
								bt = true;
							}
						}
						// An input without a usable value in this row takes its latest earlier
						// value above NANvalue2 from the database, and otherwise stays 0.0.
						if (!bt)
						{
							DataRow drt = worker.SelectRow("f_d_" + object_id.ToString(), "p_time<" + worker.GetDateTime(datetime) + " AND " + f.getDBcolName() + ">" + NANvalue2, "p_time", false);
							if (drt != null)
							{
								Tanks[f.getDBcolName()] = StrToDbl(drt[f.getDBcolName()]);
							}
						}
					}
					List<double> lvals = new List<double>();
					foreach (Fsensor fs in InSens)
					{
                        try
                        {
                            lvals.Add(Convert.ToDouble(Tanks[fs.getDBcolName()]));
                        }
                        catch (Exception ex)
                        {
                            worker.AddError(string.Format("f_sensor_sumdut GetSensorData Dif_tanks dr ld.Add, sensor_id={0}, getDBcolName={1}", sensor_id, fs.getDBcolName()), ex);
                        }
					}
					// The result is calibrated but not passed through the filter.
					double val = getFormulaValue(lvals);
					val = Calibration.getCalibrValue(val);

                    return val;
				}
				else return base.GetSensorData(dr);
			}
			catch (Exception ex)
			{
				worker.AddError("Fsensor sumdut GetSensorData DataRow", ex);
            }
            // Reached after a logged exception; NaN signals no value.
            return double.NaN;
		}

        #endregion
    }
}
