/*
 * Appends one object's speeding episodes to a shared report table, one row per episode returned by
 * SpeedAlarms.getAlarms. use_references chooses between reference limits and min_speed. The
 * header, period text and title are created only while the report is empty, so calls for several
 * objects extend one table with continuous numbering. Each row carries click data that asks for
 * the track between the episode's bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORTALIN.RNIS
{
	/// <summary>
	/// Детальный отчет по превышению спидометра
	/// </summary>
	public class SpeedAlarmDetailReport
	{
		public static ReportStructure.Structure getReport(FMWork worker, 
			DateTime start, DateTime stop, ulong obj_uid,
			Base.fmSession sess,
			bool use_references,
			int min_speed,
			ReportStructure.Structure report,
			ObjectsManager OM)
		{
			// Column widths sum to 900, which is used for the header width.
			List<int> cells = new List<int> { 50, 90, 120, 100, 100, 100, 120, 220};
			try
			{
				int width = 0;
				foreach (int i in cells)
					width += i;

				Base.FMAclient ACli = new Base.FMAclient(worker, sess.Current_company, sess.Lang);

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
					ReportStructure.TableRow hr_1 = new ReportStructure.TableRow(
								new List<string>() {
									"№ п/п", 
									"Гос. номер ТС",
									"Балансодержатель",
									"Время начала превышения (чч:мм)",
									"Время окончания превышения (чч:мм)",
									"Длительность (чч:мм)",
									"Максимальная скорость (км/ч)",
									"Место превышения" 
								}, hs_1);
					start_header.rows.Add(hr_1);
					report.items.Add(new ReportStructure.itemClass(start_header));
					report.rep_data = Web.WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
						" " + Web.WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);
					report.rep_name = "Детальный отчет по отклонениям скоростного режима";
				}

				Base.FObject obj = OM.getObject(obj_uid);
				if (obj == null) return report;
				string balans = worker.SelectField("f_rnis_balansowner", "name", "uid=" + obj.RNISOwner, "");

				double dist;
				// ACli is passed in, and each episode's address fills the last column.
				List<ReportStructure.SpeedAlarms> list = ReportStructure.SpeedAlarms.getAlarms(worker, start , stop, obj, use_references, min_speed, ACli, out dist);
				foreach (ReportStructure.SpeedAlarms alarm in list)
				{
					// The row number is the current row count: the header is row 0, so the first
					// episode gets 1, and rows from earlier objects keep the count going. Start
					// and end are shown as local HH:mm, and the duration is stop minus start.
					ReportStructure.TableRow tr = new ReportStructure.TableRow(
							  new List<string>() {
									report.items[0].table.rows.Count.ToString(),
									obj.getObjectProperty("state_number"),
									balans,
									alarm.start.AddHours(sess.Time_zone).ToString("HH:mm"),
									alarm.stop.AddHours(sess.Time_zone).ToString("HH:mm"),
									Web.WebStatic.ToStringTime(alarm.stop - alarm.start, Web.WebStatic.lang, sess.Lang, false, true),
									Math.Round(alarm.max_speed, 1).ToString(),
									alarm.address 
								}, new ReportStructure.CSSStyle());
					// Click data holds the object id, the episode bounds in UTC formatted with
					// datePatt, and the column count.
					tr.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, alarm.start.ToString(Web.WebStatic.datePatt), alarm.stop.ToString(Web.WebStatic.datePatt), cells.Count);
					report.items[0].table.rows.Add(tr);
				}
			}
			catch (Exception e)
			{
				worker.AddError("SpeedAlarmDetailReport. obj_uid=" + obj_uid, e);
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
