/*
 * Builds the agricultural report for one object. getReportInfo splits the range into periods,
 * either the whole range or schedule shifts, and computes per-period agrozone visits, worked area,
 * fuel, motohours, optional speed alarms and movement outside zones. getReport renders that data
 * into the single table held as the report's first item. It creates the header only on the first
 * call, so calls for several objects append their rows to one table. getCountPixels counts the
 * pixels of one color in a bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using NORTALIN.Base;
using NORTALIN.Web;
using NORTALIN.Reference;
using NORTALIN.ReportDesigner;

namespace NORTALIN.ReportStructure.AgroReport
{
	public class AgroReport
	{
		/// <summary>
		/// Количество пикселей указанного цвета на картинке
		/// </summary>
		public static int getCountPixels(Color color, Bitmap map)
		{
			// The bitmap is locked as 32-bit ARGB, so each pixel is one int and can be compared
			// with color.ToArgb().
			int count = 0;
			int argb = color.ToArgb();
			BitmapData data = map.LockBits(new Rectangle(0, 0, map.Width, map.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			try
			{
				// Stride is in bytes, so Stride / 4 ints make up one row, including any padding.
				int[] pixels = new int[data.Stride / 4 * data.Height];
				Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
				for (int y = 0; y < data.Height; y++)
					for (int x = 0; x < data.Width; x++)
						if (pixels[y * data.Stride / 4 + x] == argb) count++;
			}
			finally
			{
				// The bits are unlocked in finally, so the bitmap is released even if the copy
				// throws.
				map.UnlockBits(data);
			}
			return count;
		}

		/// <summary>
		/// Asks a data source for its value over one period for this helper, with an empty data
		/// filter, and returns the out value. getReportInfo calls PrepareDataForReport on each
		/// source it uses before calling this.
		/// </summary>
		static double GetValue(DataSource ds, ReportHelper helper, Period period)
		{
			double val;
			ds.GetValueByPeriod(new List<ReportHelper>() { helper }, new List<Period>() { period }, out val, new FilterForData(), null);
			return val;
		}

		/// <summary>
		/// Данные агроотчета по объекту: заезды в агрозоны, обработанная площадь, расход, превышения скорости. По сменам, если нужно.
		/// </summary>
		public static AgroReportApiInfo getReportInfo(FMWork worker, DateTime start, DateTime stop, FObject obj, fmSession sess, bool group_by_shift, bool disable_track_overlay, int min_work_area, bool showAlarms)
		{
			AgroReportApiInfo info = new AgroReportApiInfo();
			// Object info is filled before the GPS check, so it is returned even when there is no
			// GPS.
			info.objectInfo = new ReportObjectInfoApi() { objectID = obj.oid, objectName = obj.object_name, stateNumber = obj.getObjectProperty("state_number"), IMEI = obj.IMEI };
			// Without a gps sensor, the result has hasGPS false and no periods.
			if (obj.reports_manager.getSensor4Report("gps") == null)
			{
				info.objectInfo.hasGPS = false;
				return info;
			}

			List<Period> periods = new List<Period>();
			if (group_by_shift)
			{
				foreach (ReportsManager.Periods p in obj.reports_manager.getPeriodsFromObjectSchedules(start, stop, obj.schedule))
					periods.Add(new Period() { start = p.begin, stop = p.end, name = p.name });
				info.objectInfo.hasSchedules = periods.Count > 0;
			}
			// When not grouping by shift, or when the schedules yield no shifts, a single unnamed
			// period covers the whole range.
			if (periods.Count == 0) periods.Add(new Period() { start = start, stop = stop });

			ReportHelper helper = new ReportHelper(new ReportSettings() { from = start, to = stop, objUids = new List<ulong>() { obj.oid } }, obj, sess);
			// The track-overlay and minimum-area settings are applied before
			// CountAgrozonesPeriods, whose agroZonesVisits feed the loop below.
			helper.agroItems.disableAgroZonesTrackOverlay = disable_track_overlay;
			helper.agroItems.minAgrozonesSquarePercent = min_work_area;
			helper.CountAgrozonesPeriods();

			List<DataSource> all = DataSource.GetAll(sess.Lang);
			// First throws if a sysName is missing. getReportInfo does not catch that exception,
			// but the catch in getReport does.
			DataSource fuel = all.First(x => x.sysName == "all_fuel"), moto = all.First(x => x.sysName == "motohours");
			DataSource dist = all.First(x => x.sysName == "dist"), runTime = all.First(x => x.sysName == "run_time");
			// Each source is prepared once and then queried for every period and visit.
			foreach (DataSource ds in new List<DataSource>() { fuel, moto, dist, runTime })
				ds.PrepareDataForReport(helper);

			foreach (Period period in periods)
			{
				ReportPeriodApi pa = new ReportPeriodApi() { start = period.start, stop = period.stop, name = period.name };
				pa.fuel = GetValue(fuel, helper, period);
				// The motohours value is divided by 3600 to give hours.
				pa.motoHours = GetValue(moto, helper, period) / 3600;
				fmTrailer trailer = WebStatic.getTrailerObjectOnDate(worker, obj, period.start, period.stop);
				if (trailer != null)
				{
					pa.trailerId = trailer.Uid;
					pa.trailerName = trailer.Name;
					pa.trailerWidth = trailer.Width;
				}
				string unknownRfid;
				fmDriver driver = fmDriver.getDriverOnDate(worker, obj, period.start, period.stop, out unknownRfid);
				if (driver != null)
				{
					pa.driverRfid = driver.RFID;
					pa.driverFIO = driver.Name;
				}

				//заезды, начавшиеся в периоде, по агрозонам и прицепам
				foreach (AgroZoneVisit v in helper.agroItems.agroZonesVisits.Where(x => x.period.start >= period.start && x.period.start < period.stop))
				{
					// Trailer id 0 means no trailer. Rows are grouped by zone and trailer, so one
					// zone worked with two trailers produces two zone entries.
					ulong trailerId = v.trailer == null ? 0 : v.trailer.Uid;
					ReportZoneApi zone = pa.zonesInfo.FirstOrDefault(x => x.zoneInfo.id == v.geoZone.geo_id && x.trailerId == trailerId);
					if (zone == null)
					{
						zone = new ReportZoneApi();
						// The zone area is rounded to 2 decimals here, and that rounded value is
						// used later for the percentage.
						zone.zoneInfo = new ReportZoneInfoApi() { id = v.geoZone.geo_id, zoneName = v.geoZone.geo_name, cultureName = v.cultureName, square = Math.Round(v.geoZoneSquareHa, 2) };
						if (v.trailer != null)
						{
							zone.trailerId = trailerId;
							zone.trailerName = v.trailer.Name;
							zone.trailerWidth = v.trailer.Width;
							zone.trailerMaxSpeed = v.trailer.MaxAllowedSpeed;
							zone.trailerNormaFuelBy1Ha = v.trailer.NormaFuelOn1Hectare;
							zone.trailerCostBy1Ha = v.trailer.CostWorkOn1Hectare;
						}
						pa.zonesInfo.Add(zone);
					}

					ReportZoneVisitsApi visit = new ReportZoneVisitsApi() { startVisit = v.period.start, stopVisit = v.period.stop };
					visit.workInfo.distance = v.distanceKm;
					visit.workInfo.durationHours = v.period.Duration.TotalHours;
					visit.workInfo.square = v.workedSquareHa;
					visit.workInfo.squarePercent = v.workedSquarePercent;
					visit.workInfo.fuel = GetValue(fuel, helper, v.period);
					visit.workInfo.motoHours = GetValue(moto, helper, v.period) / 3600;
					// Speed alarms are computed only when requested and the trailer has a maximum
					// speed above 0. A visit without a trailer therefore never gets speed alarms.
					if (showAlarms && zone.trailerMaxSpeed > 0)
						visit.SpeedAlarms = ReportZoneAlarmApi.GetSpeedAlarms(worker, zone.trailerMaxSpeed, obj.reports_manager.filterTrackByPeriod(helper.track, v.period.start, v.period.stop, true));
					zone.zoneVisits.Add(visit);

					// The zone totals accumulate over the period's visits. The percentage is
					// recomputed from the summed worked area: for example, a 10 ha zone with
					// visits covering 2.5 ha and 1.5 ha gives 40%.
					zone.workInfo.distance += visit.workInfo.distance;
					zone.workInfo.durationHours += visit.workInfo.durationHours;
					zone.workInfo.square += visit.workInfo.square;
					zone.workInfo.fuel += visit.workInfo.fuel;
					zone.workInfo.motoHours += visit.workInfo.motoHours;
					if (zone.zoneInfo.square > 0)
						zone.workInfo.squarePercent = Math.Round(zone.workInfo.square / zone.zoneInfo.square * 100, 2);
				}
				pa.CountTotalZonesInfo();

				//работа - в агрозонах, переезды - остальное движение
				pa.workInfo = pa.totalZonesInfo.workInfo;
				// Movement outside the zones is the total minus the work inside them, clamped at
				// zero. Example: 50 km in total with 30 km in zones gives 20 km.
				pa.runInfo.distance = Math.Max(0, GetValue(dist, helper, period) - pa.workInfo.distance);
				pa.runInfo.durationHours = Math.Max(0, GetValue(runTime, helper, period) / 3600 - pa.workInfo.durationHours);
				pa.runInfo.fuel = Math.Max(0, pa.fuel - pa.workInfo.fuel);
				pa.runInfo.motoHours = Math.Max(0, pa.motoHours - pa.workInfo.motoHours);
				info.periodsInfo.Add(pa);
			}
			info.CountTotalPeriodsInfo(start, stop);
			return info;
		}

		/// <summary>
		/// Агроотчет по объекту: добавляет строки объекта в таблицу отчета
		/// </summary>
		public static Structure getReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, fmSession sess, Boolean group_by_shift, Structure report, ObjectsManager OM, Boolean disable_track_overlay, int min_work_area, Boolean showAlarms = false)
		{
			// There are 15 column widths, one for each cell GetRow produces. Their count also sets
			// the colspan of the full-width rows.
			List<int> widths = new List<int> { 130, 100, 70, 110, 60, 110, 110, 80, 70, 70, 60, 70, 70, 70, 70 };
			string lang = sess.Lang;
			try
			{
				// The header and report titles are set only when the report has no items yet, so
				// later objects reuse the table.
				if (report.items.Count == 0)
				{
					Table table = new Table();
					table.style.font_color = "#4c4c4c";
					table.header = 1;
					CSSStyle ths = new CSSStyle(true);
					ths.font_color = "#4c4c4c";
					table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("AgroZoneName", lang), WebStatic.lang.translate("Agriculture", lang),
						WebStatic.lang.translate("AgrozoneArea", lang) + " (" + WebStatic.lang.translate("UnitAreaHa", lang) + ")", WebStatic.lang.translate("Trailer", lang),
						WebStatic.lang.translate("TrailerWidth", lang), WebStatic.lang.translate("BeginTime", lang), WebStatic.lang.translate("EndTime", lang),
						WebStatic.lang.translate("Duration", lang), WebStatic.lang.translate("Mileage", lang),
						WebStatic.lang.translate("WorkedArea", lang) + " (" + WebStatic.lang.translate("UnitAreaHa", lang) + ")", WebStatic.lang.translate("WorkedArea", lang) + " (%)",
						WebStatic.lang.translate("Consumption_l", lang), WebStatic.lang.translate("FuelBy1Ha", lang), WebStatic.lang.translate("FuelByNorma1Ha", lang),
						WebStatic.lang.translate("CostWork", lang) }, ths));
					report.items.Add(new itemClass(table));
					// The period bounds are shown shifted by the session's time zone in hours.
					report.rep_data = WebStatic.lang.translate("PeriodFrom", lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), lang) + " " + WebStatic.lang.translate("PeriodTo", lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), lang) + Structure.GetGMTStringForReport(sess.Time_zone);
					report.rep_name = WebStatic.lang.translate("AgroReport", lang);
					report.land_scape = true;
				}
				Table tbl = report.items[0].table;
				FObject obj = OM.getObject(obj_uid);
				// An unknown object returns the report without adding even a caption row.
				if (obj == null) return report;
				CSSStyle caption = new CSSStyle() { colspan = widths.Count, bg_color = "#D7E4F2", font_size = "14" };
				tbl.rows.Add(new TableRow(new List<string> { obj.object_name }, caption));

				AgroReportApiInfo info = getReportInfo(worker, start, stop, obj, sess, group_by_shift, disable_track_overlay, min_work_area, showAlarms);
				CSSStyle note = new CSSStyle() { colspan = widths.Count, bg_color = CSSStyle.colorToHex(Color.LightPink) };
				if (!info.objectInfo.hasGPS)
				{
					tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("No_gps", lang) }, note));
					return report;
				}
				if (group_by_shift && !info.objectInfo.hasSchedules)
					tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoObjectSchedules", lang) }, note));

				CSSStyle bold = new CSSStyle(true);
				foreach (ReportPeriodApi p in info.periodsInfo)
				{
					if (group_by_shift && info.objectInfo.hasSchedules)
						tbl.rows.Add(new TableRow(new List<string> { p.name + ": " + worker.GetCultureDateTime(p.start.AddHours(sess.Time_zone), lang) + " - " + worker.GetCultureDateTime(p.stop.AddHours(sess.Time_zone), lang) },
							new CSSStyle() { colspan = widths.Count, bg_color = "#E1F5E6" }));
					if (p.zonesInfo.Count == 0)
						tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoData", lang) }, new CSSStyle() { colspan = widths.Count, bg_color = CSSStyle.colorToHex(Color.LightGoldenrodYellow) }));
					foreach (ReportZoneApi z in p.zonesInfo)
					{
						// The norm fuel and the cost are per-hectare rates multiplied by the
						// worked area. Example: a norm of 8 l/ha over 12.5 ha gives 100 l.
						tbl.rows.Add(GetRow(z.zoneInfo.zoneName, z.zoneInfo.cultureName, WebStatic.doubleToStr(z.zoneInfo.square, 2), z.trailerName, WebStatic.doubleToStr(z.trailerWidth, 1), "", "",
							z.workInfo, z.trailerNormaFuelBy1Ha * z.workInfo.square, z.trailerCostBy1Ha * z.workInfo.square, lang, bold));
						foreach (ReportZoneVisitsApi v in z.zoneVisits)
						{
							TableRow row = GetRow("", "", "", "", "", worker.GetCultureDateTime(v.startVisit.AddHours(sess.Time_zone), lang), worker.GetCultureDateTime(v.stopVisit.AddHours(sess.Time_zone), lang),
								v.workInfo, z.trailerNormaFuelBy1Ha * v.workInfo.square, z.trailerCostBy1Ha * v.workInfo.square, lang, new CSSStyle());
							// The click data carries the object and the visit bounds in unshifted
							// time, plus the column count.
							row.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, v.startVisit.ToString(WebStatic.datePatt), v.stopVisit.ToString(WebStatic.datePatt), widths.Count);
							tbl.rows.Add(row);
							foreach (ReportZoneAlarmApi a in v.SpeedAlarms)
								tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("SpeedViolations", lang) + ": " + worker.GetCultureDateTime(a.startAlarm.AddHours(sess.Time_zone), lang) + " - " +
									worker.GetCultureDateTime(a.stopAlarm.AddHours(sess.Time_zone), lang) + ", " + WebStatic.lang.translate("SpeedMax", lang) + " " + WebStatic.doubleToStr(a.maxSpeed, 1) + ", " +
									WebStatic.lang.translate("Mileage", lang) + " " + WebStatic.doubleToStr(a.distance, 2) }, new CSSStyle() { colspan = widths.Count, font_color = "#D9534F" }));
						}
					}
					tbl.rows.Add(GetRow(WebStatic.lang.translate("InTotal", lang), "", WebStatic.doubleToStr(p.totalZonesInfo.zoneInfo.square, 2), p.trailerName, "", "", "",
						p.workInfo, p.NormaFuelBy1Ha, p.CostBy1Ha, lang, bold));
					TableRow run = GetRow(WebStatic.lang.translate("Moving", lang), "", "", "", "", "", "", p.runInfo, 0, 0, lang, new CSSStyle());
					// In the movement row, the area, percent, fuel-per-hectare, norm and cost
					// cells are blanked, and only cell 11, fuel, is kept among columns 9 to 14.
					for (int i = 9; i < run.cells.Count; i++)
						if (i != 11) run.cells[i].data = "";
					tbl.rows.Add(run);
				}
				// A grand total row is added only when there is more than one period.
				if (info.periodsInfo.Count > 1)
					tbl.rows.Add(GetRow(WebStatic.lang.translate("InTotal", lang), "", "", "", "", "", "", info.totalPeriodsInfo.workInfo,
						info.totalPeriodsInfo.NormaFuelBy1Ha, info.totalPeriodsInfo.CostBy1Ha, lang, bold));
			}
			catch (Exception ex)
			{
				// On an error, the message is logged and the rows added so far stay in the report.
				worker.AddError("getAgroReport. obj_uid=" + obj_uid.ToString(), ex);
			}
			finally
			{
				// Widths are applied in finally, so they are set even after an error whenever the
				// table exists.
				if (report.items.Count > 0)
					report.items[0].table.setWidthToCells(widths);
			}
			return report;
		}

		/// <summary>
		/// Builds a 15-cell row in the order of the header columns. The duration is stored in hours
		/// and converted to a TimeSpan for display.
		/// </summary>
		static TableRow GetRow(string zone, string culture, string square, string trailer, string width, string begin, string end, ReportPeriodWorkInfoApi w, double normaFuel, double cost, string lang, CSSStyle style)
		{
			return new TableRow(new List<string> { zone, culture, square, trailer, width, begin, end,
				WebStatic.ToStringTime(TimeSpan.FromHours(w.durationHours), lang, true), WebStatic.doubleToStr(w.distance, 1),
				WebStatic.doubleToStr(w.square, 2), WebStatic.doubleToStr(w.squarePercent, 1), WebStatic.doubleToStr(w.fuel, 1),
				WebStatic.doubleToStr(w.fuelPer1Ha, 1), WebStatic.doubleToStr(normaFuel, 1), WebStatic.doubleToStr(cost, 2) }, style);
		}
	}
}
