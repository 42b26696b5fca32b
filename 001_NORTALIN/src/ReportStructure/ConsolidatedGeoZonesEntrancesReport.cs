/*
 * Builds a consolidated geozone report by appending rows to a shared Structure, one object per
 * call. The first call creates the header table and period caption, and later calls reuse
 * report.items[0].table. Each call adds a name-and-group row for the object. It then adds either
 * one pink message row (no GPS sensor, no assigned zones, no track) or one row per non-restricted
 * zone. Each zone row holds the number of zone periods found in the track, their summed distance,
 * duration, motohours and additional equipment time. Errors are logged and the partly filled
 * report is returned.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using NORTALIN.Web;
namespace NORTALIN.ReportStructure
{
	public class ConsolidatedGeoZonesEntrancesReport
	{
		public static Structure getReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, NORTALIN.Base.fmSession sess, Structure report, ObjectsManager OM)
		{
			// Six widths, one per column, reused for header width and cell widths.
			List<int> table_widths = new List<int>{180, 150, 130, 150, 150, 150};
			try
			{
				//считаем ширину таблицы
				int table_w = 0;
				// Sum of the widths, 910 for the values above, used as the header row width.
				foreach (int width_col in table_widths) table_w += width_col;

				//шапка таблицы
				Table table = new Table();
				// An empty report means this is the first object, so the header row, period
				// caption and report name are created only once.
				if (report.items.Count == 0)
				{
					table.style.margin = "20 0 0 0";
					table.style.font_color = "#4c4c4c";
					table.header = 1;

					CSSStyle head_row_style = new CSSStyle();
					head_row_style.font_color = "#4c4c4c";
					head_row_style.font_bold = true;
					head_row_style.width = table_w;
					TableRow head = new TableRow(new List<string>{
						WebStatic.lang.translate("Geozone", sess.Lang),
						WebStatic.lang.translate("ZonesOutCount", sess.Lang), 
						WebStatic.lang.translate("Mileage", sess.Lang),
						WebStatic.lang.translate("DurationTime", sess.Lang),
						WebStatic.lang.translate("MotoHours", sess.Lang),
						WebStatic.lang.translate("AddEquipWorkTime", sess.Lang)
                    	}, head_row_style);
					table.rows.Add(head);
					table.setWidthToCells(table_widths);

					report.items.Add(new itemClass(table));
					// Period bounds are shifted by the session time zone hours before formatting.
					report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + 
						" " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + 
						worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);
					report.rep_name = WebStatic.lang.translate("ConsolidatedZonesReport", sess.Lang);
				}
				else table = report.items[0].table;

				ApiTrack track = new ApiTrack();

				NORTALIN.Base.FObject obj = OM.getObject(obj_uid);
				// An unknown object adds nothing, not even its name row.
				if (obj == null) return report;

				Sensors.Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");

				//Передаем имя объекта и группу
				CSSStyle obj_row_style = new CSSStyle();
				// The name row spans all six columns.
				obj_row_style.colspan = 6;
				obj_row_style.bg_color = "#D7E4F2";
				obj_row_style.font_size = "14";
				string grp_name = WebStatic.getGroupName(worker, obj.group_id);
				table.rows.Add(new TableRow(new List<string>{obj.object_name + ". " + WebStatic.lang.translate("Group", sess.Lang) + ": " + grp_name }, obj_row_style));
				// The same style object serves the no-GPS message row below, without the 14 font
				// size.
				obj_row_style.font_size = string.Empty;

				//если нет gps, то так и передаем
				if (gps_sensor == null)
				{
					obj_row_style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
					table.rows.Add(new TableRow(new List<string>{WebStatic.lang.translate("no_GPS", sess.Lang)}, obj_row_style));
					return report;
				}

				//все привязанные к объекту геозоны
				List<NORTALIN.geoZones.fmGeoZoneControl> zones = WebStatic.getGeoZonesControlByObjectId(worker, obj.oid);
				
				// Without assigned zones there is nothing to aggregate, so a single spanning
				// message row is added and the method stops.
				if (zones.Count == 0)
				{
					CSSStyle zeroRow = new CSSStyle();
					zeroRow.colspan = 6;
					zeroRow.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
					table.rows.Add(new TableRow(new List<string>{WebStatic.lang.translate("noAssignment", sess.Lang)}, zeroRow));
					return report;
				}
				//трек объекта
				track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");

				// A missing track or a track without coordinates is reported as no movement.
				if (track == null || track.coords == null)
				{
					CSSStyle zeroRow = new CSSStyle();
					zeroRow.colspan = 6;
					zeroRow.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
					table.rows.Add(new TableRow(new List<string>{WebStatic.lang.translate("NoMove", sess.Lang)}, zeroRow));
					return report;
				}

				//Получение данных по моточасам и доп. оборудованию
				ApiRepDI mtz = new ApiRepDI();
				// Motohours are read once for the whole period and later cut per zone period by
				// getMotohours.
				mtz = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());

				Sensors.Fsensor sensor4 = obj.reports_manager.getSensor4Report("addequip");
				ApiRepDI mtz4 = new ApiRepDI();
				// Without an additional equipment sensor, mtz4 stays a new empty ApiRepDI that is
				// still passed to getMotohours below.
				if (sensor4 != null)
                    mtz4 = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), sensor4);
              
                for (int i = 0; i < zones.Count; i++)
				{
					// Restricted zones get no row at all.
					if (zones[i].Type == NORTALIN.geoZones.fmGeoZoneType.Restricted) continue;
					int alarmCount = 0; //количество тревог
					double dist = 0;
					//Продолжительность тревоги
					TimeSpan duration = new TimeSpan();
					TimeSpan motohours = new TimeSpan();
					TimeSpan addequip = new TimeSpan();
                   
					// Each returned period is one stay in the zone, with begin, end and distance
					// covered.
					List<ReportsManager.PeriodsWithDist> zoneAlarmsReport = zones[i].getZoneAlarms(worker, track);

					// Every period adds one to the count and accumulates its duration, distance
					// and both motohour figures for the same time window.
					for (int j = 0; j < zoneAlarmsReport.Count; j++)
					{
						duration += zoneAlarmsReport[j].end - zoneAlarmsReport[j].begin;
						dist += zoneAlarmsReport[j].dist;
						motohours += obj.reports_manager.getMotohours(zoneAlarmsReport[j].begin, zoneAlarmsReport[j].end, mtz);
						addequip += obj.reports_manager.getMotohours(zoneAlarmsReport[j].begin, zoneAlarmsReport[j].end, mtz4);
						alarmCount++;
					}

					// Distance is divided by 1000 and rounded to one decimal, e.g. 12345 becomes
					// "12.3".
					TableRow row = new TableRow(new List<string>{
						zones[i].Name,
						alarmCount.ToString(),
						Math.Round(dist / 1000.0, 1).ToString(),
						timeSpanToStr(duration),
						timeSpanToStr(motohours),
						   timeSpanToStr(addequip)
				    }, new CSSStyle());
					table.rows.Add(row);
				}
				// Widths are reapplied so the rows just added also get them.
				table.setWidthToCells(table_widths);
			}
			catch (Exception exp)
			{
				// Logged with obj_uid, and rows added before the failure stay in the report.
				worker.AddError("getConsolidatedGeoZonesEntrancesReport. obj_uid=" + obj_uid.ToString(), exp);
			}
			return report;
		}

		/// <summary>
		/// Formats a span as total hours and minutes, folding days into hours and dropping seconds,
		/// e.g. 1 day 2:05:30 gives "26:05".
		/// </summary>
		private static string timeSpanToStr(TimeSpan ts)
		{
			string res = ts.ToString();
			try
			{
				// Rebuilding without milliseconds leaves seconds, which the floors below discard.
				TimeSpan duration_no_days = new TimeSpan(ts.Days, ts.Hours, ts.Minutes, ts.Seconds);
				int fullH = (int)Math.Floor(duration_no_days.TotalHours);
				int fullM = (int)Math.Floor(duration_no_days.TotalMinutes - fullH * 60);

				// "#00" pads hours to at least two digits but allows more, e.g. 120 hours gives
				// "120".
				res = fullH.ToString("#00") + ":" + fullM.ToString("00");
			}
			catch (Exception) { }
			// If formatting fails, the default TimeSpan.ToString text set above is returned.
			return res;
		}
	}
}
