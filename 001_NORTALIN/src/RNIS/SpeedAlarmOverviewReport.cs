/*
 * Appends one summary row per object to a shared speeding report: the number of episodes found by
 * SpeedAlarms.getAlarms and their summed duration. As in the detailed report, the header is built
 * only for an empty report, so calls for several objects share one numbered table.
 */
using System;
using System.Collections.Generic;

namespace NORTALIN.RNIS
{
    //Сводный отчет по отклонениям скоростного режима
	public class SpeedAlarmOverviewReport
	{
		public static ReportStructure.Structure getReport(FMWork worker,
						  DateTime start, DateTime stop, ulong obj_uid,
						  Base.fmSession sess,
						  bool use_references,
						  int min_speed,
						  ReportStructure.Structure report,
						  ObjectsManager OM)
		{
            // Column widths sum to 830, which is used for the header width.
            List<int> cells = new List<int> { 50, 140, 220, 150, 140, 130 };
		try
		{
				int width = 0;
				foreach (int i in cells)
					width += i;

				Base.FMAclient ACli = null;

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
									"Количество превышений", 
									"Длительность превышений (чч:мм)", 
									"Максимальная скорость (км/ч)" 
								}, hs_1);
					start_header.rows.Add(hr_1);
					report.items.Add(new ReportStructure.itemClass(start_header));
					report.rep_data = Web.WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
						" " + Web.WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);
					report.rep_name = "Сводный отчeт по отклонениям скоростного режима";
				}

					// An unknown object adds no row.
					Base.FObject obj = OM.getObject(obj_uid);

                    if (obj == null)
                    {
                        return report;
                    }


					string balans = worker.SelectField("f_rnis_balansowner", "name", "uid=" + obj.RNISOwner, "");

					double dist;
					List<ReportStructure.SpeedAlarms> list = ReportStructure.SpeedAlarms.getAlarms(worker, start, stop, obj, use_references, min_speed, ACli, out dist);
					// The count and the total duration cover every episode in the period; for
					// example, episodes of 5 and 12 minutes give 2 and 17 minutes.
					int j = list.Count;
					TimeSpan ts = new TimeSpan();
					foreach (ReportStructure.SpeedAlarms sa in list)
					{
						ts += sa.stop - sa.start;
					}

					// Numbered by the current row count, so with only the header present the first
					// object gets 1 and later objects continue from there.
					ReportStructure.TableRow tr = new ReportStructure.TableRow(
							  new List<string>() {
									report.items[0].table.rows.Count.ToString(),
                                        obj.getObjectProperty("state_number"),
									balans,
									j.ToString(),
									Web.WebStatic.ToStringTime(ts, Web.WebStatic.lang, sess.Lang, false, true),
									Math.Round(dist, 1).ToString(), 
								}, new ReportStructure.CSSStyle());
					report.items[0].table.rows.Add(tr);
			}
			catch (Exception e)
			{
				worker.AddError("SpeedAlarmOverviewReport. obj_uid=" + obj_uid, e);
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
