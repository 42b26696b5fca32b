/*
 * Appends one object's fuel-norm rows to a shared report table. The header is created only on the
 * first call, and each call adds a row with the object's name followed by one row per period.
 * Periods come from the periods string or, if none of its entries parse, the whole requested
 * interval. For each period, GPS mileage gives a norm consumption, extra fuel for carried cargo is
 * added, and the sum is raised by the period's percentage. Start and end addresses are looked up
 * from the period's first and last GPS fixes.
 */
using System;
using System.Collections.Generic;
using NORTALIN.Routes;
using NORTALIN.Web;
using System.Drawing;
using System.Globalization;
using NORTALIN.SpeedLimit;
using NORTALIN.Base;
using NORTALIN.Sensors;

namespace NORTALIN.RNIS
{
	public class NormalFuelReport
	{
		/// <summary>
		/// One period to evaluate: its UTC bounds, the cargo weight used for extra fuel, and a
		/// percentage by which the total is raised.
		/// </summary>
		private class routePeriod {
			public DateTime start;
			public DateTime stop;
			public Double weight;
			public Double percent;
		}

		public static ReportStructure.Structure getReport(FMWork worker,
			DateTime start, DateTime stop, ulong obj_uid,
			Base.fmSession sess, ReportStructure.Structure report, ObjectsManager OM, string periods)
		{
			// These defaults stay in effect when the matching object property is missing or fails
			// to parse below.
			double fuelCost = 0; //Дополнительный расход топлива на 100 единиц массы груза
			int winterAbove = 10; //увеличение расхода в зимнее время %
			int winterBegin = 11; //зимний период месяц с которого началось увеличения расхода топлива
			int winterEnd = 5;	//зимний период месяц с которого прекращается увеличения расхода топлива
			double price = 0;		//Цена 100% расхода (автомобильного бензина)

			List<int> cells = new List<int> { 120, 150, 120, 150, 100, 100, 100 };//длина ячеек в таблице
			try
			{
				int width = 0;
				foreach (int i in cells)
					width += i;

				// Only the first call for a shared report builds the header, period text and
				// title; later calls append under the same header.
				if (report.items.Count == 0)
				{
					//Header
					ReportStructure.Table start_header = new ReportStructure.Table();
					start_header.style.font_color = "#4c4c4c";
					start_header.header = 1;
					ReportStructure.CSSStyle hs_1 = new ReportStructure.CSSStyle();
					hs_1.font_color = "#4c4c4c";
					hs_1.font_bold = true;
					hs_1.width = width;
					ReportStructure.TableRow hr_1 = new ReportStructure.TableRow(new List<string>() { "Начало периода", "Адрес начала",  "Конец периода", "Адрес конца",  "Пробег (км)", "Расход (л)", "Масса груза (т)"}, hs_1);
					start_header.rows.Add(hr_1);
					report.items.Add(new ReportStructure.itemClass(start_header));
					report.rep_data = Web.WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
						" " + Web.WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);
					report.rep_name = Web.WebStatic.lang.translate("NormaFuelReport", sess.Lang);
				}

				Web.RepProbeg rep;
				FObject obj = OM.getObject(obj_uid);
				// An unknown object adds nothing, not even a name row.
				if (obj == null) return report;
				Fsensor gpsSensor = obj.sensorManager.getSensor("gps");

				ReportStructure.CSSStyle css = new ReportStructure.CSSStyle();
				css.colspan = cells.Count;
				css.bg_color = "#D7E4F2";
				css.font_size = "14";
				//Добавим название объекта
				ReportStructure.TableRow tr = new ReportStructure.TableRow(new List<string>() { obj.object_name }, css);
				report.items[0].table.rows.Add(tr);
				// The same css is reused for the pink notice rows, so the heading font size is
				// cleared first.
				css.font_size = string.Empty;

				// Without a gps sensor the name row is followed by a pink notice and no period
				// rows.
				if (gpsSensor == null)
				{
					css.bg_color = ReportStructure.CSSStyle.colorToHex(Color.LightPink);
					tr = new ReportStructure.TableRow(new List<string>() { Web.WebStatic.lang.translate("no_GPS", sess.Lang) }, css);
					report.items[0].table.rows.Add(tr);
					return report;
				}

				// Переводим нормы расхода из свойств в необходимые величины
				//Стоимость 1% расхода (автомобильного бензина)
				var NF = new System.Globalization.NumberFormatInfo();
				NF.NumberDecimalSeparator = ".";
				// Numbers are parsed with "." as the decimal separator. A missing key or bad value
				// throws, the empty catch swallows it, and the default above remains.
				try { price = Convert.ToDouble(obj.ObjectProperties["objSummerFuelCost"], NF); }
				catch { }
				
				//увеличение расхода в зимнее время %
				try { winterAbove = Convert.ToInt32(obj.ObjectProperties["winterFuelConsumptionIncrease"], NF); }
				catch { }
				//зимний период месяц с которого начинается увеличение расхода топлива
				try { winterBegin = Convert.ToInt32(obj.ObjectProperties["beginWinterPeriod"], NF); }
				catch { }
				//зимний период месяц с которого прекращается увеличения расхода топлива
				try { winterEnd = Convert.ToInt32(obj.ObjectProperties["endWinterPeriod"], NF); }
				catch { }
				//Количество топлива за 100 единиц массы – при работе подъемного устройства
				try { fuelCost = Convert.ToDouble(obj.ObjectProperties["workFuelCost"], NF); }
				catch { }

                //Client для запроса адреса
                FMAclient ACli = new FMAclient(worker, sess.Current_company, sess.Lang);

                List<routePeriod> routePeriods = new List<routePeriod>();
				//если указаны дополнительные периоды
				if (!string.IsNullOrEmpty(periods))
				{
					// Entries are separated by "$", each as "start|stop|weight|percent"; entries
					// without exactly four non-empty fields are skipped. Bounds are given in local
					// time and moved to UTC by subtracting Time_zone hours, e.g. 10:00 with
					// Time_zone 3 becomes 07:00.
					string[] strPeriods = periods.Split(new string[] { "$" }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string str in strPeriods)
					{
						string[] strone = str.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
						if (strone.Length != 4)
							continue;
						routePeriod r = new routePeriod();
						r.start = Convert.ToDateTime(strone[0]).AddHours(-sess.Time_zone);
						r.stop = Convert.ToDateTime(strone[1]).AddHours(-sess.Time_zone);
						r.weight = Web.WebStatic.StrToDbl(strone[2]);
						r.percent = Web.WebStatic.StrToDbl(strone[3]);
						routePeriods.Add(r);
					}
				}
				//если мы не нашли или не указали отдельных периодов - добавим текущий
				if (routePeriods.Count == 0)
				{
					// Fallback period: the whole requested range with no cargo and no surcharge,
					// so needFuel equals the norm alone.
					routePeriod r = new routePeriod();
					r.start = start;
					r.stop = stop;
					r.percent = 0;
					r.weight = 0;
					routePeriods.Add(r);
				}
				//поехали по каждому полученому периоду
				foreach (routePeriod r in routePeriods)
				{
					rep = (Web.RepProbeg)gpsSensor.GetSensorData(r.start, r.stop, "repprobeg=0;dtz="+sess.Time_zone);
					// Missing totals or zero mileage give a pink no-movement row and no figures
					// for that period.
					if ( (rep.Total==null)  || (rep.Total.probeg == 0))
					{
						css.bg_color = ReportStructure.CSSStyle.colorToHex(Color.LightPink);
						report.items[0].table.rows.Add(new ReportStructure.TableRow(new List<string>() { Web.WebStatic.lang.translate("NoMove", sess.Lang) }, css));
						continue;
						
					}
					// probeg is in metres, since it is divided by 1000 for the km column. The norm
					// call gets it along with the month the data starts in and the price and
					// winter settings read above.
					Web.RepProbegData data = rep.Total;

					//посчитаем нормы расхода
					double fuel = obj.reports_manager.moveConsumptionByNorma(data.probeg, data.dt_from.Month,
											price, winterAbove, winterBegin, winterEnd);

					// Example: fuelCost 1.3, weight 5 and probeg 20000 give 0.013 × 5 × 20 = 1.3.
					double workFuel = (fuelCost / 100) * r.weight * (data.probeg / 1000.0);
					// With a norm of 4.7, workFuel 1.3 and percent 10, needFuel is 6.0 × 1.1 =
					// 6.6.
					double needFuel = (fuel + workFuel) * (1 + 0.01 * r.percent);

					//Показываем первое и последнее местположение:
					GPSinfo frst_gps_info = (GPSinfo)gpsSensor.GetSensorData(r.start, r.stop, "firstgpsinfo;dtz=" + sess.Time_zone);
					GPSinfo lst_gps_info = (GPSinfo)gpsSensor.GetSensorData(r.start, r.stop, "lastgpsinfoperiod;dtz=" + sess.Time_zone);

					//Определим местоположения:
					string first_address = "Не определен";
					// A missing fix leaves the address as the "not determined" text; otherwise
					// ACli resolves the coordinates to an address.
					if (frst_gps_info != null) 
						first_address = ACli.getAddress(frst_gps_info.lat, frst_gps_info.lon);
					string last_address = "Не определен";
					if (lst_gps_info != null) 
						last_address = ACli.getAddress(lst_gps_info.lat, lst_gps_info.lon);

					// Bounds are shown in local time by adding Time_zone back to the UTC values.
					ReportStructure.TableRow oneLine = new ReportStructure.TableRow(new List<string>() { 
																r.start.AddHours(sess.Time_zone).ToString("dd.MM.yy HH:mm:ss"), 
																first_address,
																r.stop.AddHours(sess.Time_zone).ToString("dd.MM.yy HH:mm:ss"), 
																last_address,
																Math.Round(data.probeg / 1000.0, 1).ToString(), 
																Math.Round(needFuel, 1).ToString(),
																Math.Round(r.weight, 1).ToString() }, new ReportStructure.CSSStyle());
					report.items[0].table.rows.Add(oneLine);
				}
			}
			catch (Exception e)
			{
				worker.AddError("getNormalFuelReport. obj_uid=" + obj_uid, e);
			}
			// Guards the case where an exception came before the header table was added.
			if (report.items.Count > 0)
			{
				report.items[0].table.setWidthToCells(cells);
			}
			return report;
		}
	}
}
