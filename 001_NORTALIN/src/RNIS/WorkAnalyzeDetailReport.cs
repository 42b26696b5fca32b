/*
 * Builds two work analysis tables from per-object economic data: a detailed one with shift times,
 * mileage and idle time, and a shorter summary. Both take the same list of
 * EconomycReport.objectEconInfo and the session. The session supplies the language for labels and
 * the time zone offset in hours applied to printed times. Both tables mark shifts over 10 hours
 * and average speeds over 40 km/h in light coral.
 */
using System;
using System.Collections.Generic;

using NORTALIN.Base;
using NORTALIN.ReportStructure;
using NORTALIN.Web;

namespace NORTALIN.RNIS
{
    public class WorkAnalyzeDetailReport
    {

        /// <summary>
        /// Produces one row per object with 13 columns, in the order of the widths list. The report
        /// is set to landscape because of the width.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, List<EconomycReport.objectEconInfo> obj_info, fmSession sess)
        {
            List<int> widths = new List<int>() { 
                    50, //№
                    170,//Балансодержатель
                    120,//Марка и модель ТС
                    110,//Гос. знак
                    80, // новое - смена
                    110,//Время выезда
                    110,//Время заезда
                    120,// Продолжительность смены (ч)
                    100,//Машино-часы
                    100,//Сменный пробег (км)
                    100,//Время движения (ч)
                    100,//Время простоя (ч)
                    100//Сред. скорость (км/ч)
                };
            Structure report = new Structure();
            report.land_scape = true;
            // The period bounds are stored in UTC and shifted by the session's time zone hours
            // only for display. For example, a 21:00 UTC start at Time_zone 3 prints as 00:00 of
            // the next day.
            report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " +
               WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);
            try
            {
                Int32 all_width = 0;
                foreach (int w in widths) all_width += w;
                Table tbl = new Table();
                tbl.style.font_color = "#4c4c4c";
                tbl.header = 1;
                CSSStyle st = new CSSStyle();
                st.font_color = "#4c4c4c";
                st.font_bold = true;
                st.width = all_width;
                TableRow header = new TableRow(new List<String>(){"#","Балансодержатель","Марка и модель ТС","Гос. знак",
                        "№ смены",
                        "Время выезда","Время заезда",
                        "Продолжительность смены (ч)","Машино-часы","Сменный пробег (км)",
                        "Время движения (ч)","Время простоя (ч)","Сред. скорость (км/ч)"},
                    st);
                tbl.rows.Add(header);
                tbl.width = all_width.ToString();
                report.items.Add(new itemClass(tbl));
                report.rep_name = WebStatic.lang.translate("WorkAnalyzeDetailReport", sess.Lang);
                Int32 i = 1;
                foreach (EconomycReport.objectEconInfo eco in obj_info)
                {
                    // shift_count is reset for each object and never incremented, so every row
                    // shows shift number 1.
                    Int32 shift_count = 1;
                    // Times with a year of 2010 or earlier, such as DateTime.MinValue, count as
                    // unset. Their shift number and out/in time cells are left blank. Durations,
                    // distance and speed are rounded to one decimal.
                    TableRow row_new = new TableRow(new List<String>() {i.ToString(),
                        eco.owner_name,eco.obj_name,eco.gos_num,
                        eco.start_move.Year > 2010? shift_count.ToString ():"",
                        eco.start_move.Year > 2010? eco.start_move.AddHours(sess.Time_zone).ToString("HH:mm"):"",
                        eco.stop_move.Year > 2010? eco.stop_move.AddHours(sess.Time_zone).ToString("HH:mm"):"",
                        Math.Round(eco.shift_time.TotalHours,1).ToString (),
                        Math.Round(eco.machine_time.TotalHours,1).ToString (),
                        Math.Round(eco.avg_dist,1).ToString (), // AVG dist

                        Math.Round(eco.run_time.TotalHours,1).ToString (),
                        Math.Round(eco.parking_time.TotalHours,1).ToString (),

                        Math.Round(eco.avg_speed,1).ToString () // avg speed
                    },
                        new CSSStyle());
                    i++;
                    // Index 7 is the shift duration column and index 12 is average speed, counted
                    // from the "#" column at index 0.
                    if (eco.shift_time.TotalHours > 10) row_new.cells[7].style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                    if (eco.avg_speed > 40) row_new.cells[12].style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                    tbl.rows.Add(row_new);
                }
                tbl.setWidthToCells(widths);
            }
            catch (Exception ex) { worker.AddError("WorkAnalyzeDetailReport getReport", ex); }
            if (report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(widths);
            }
            return report;
        }
    }

    public class WorkAnalyzeReport
    {
        /// <summary>
        /// A summary with 8 columns over the same per-object data. It shows the shift duration,
        /// machine hours, distance and average speed from the same fields the detailed report uses.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, List<EconomycReport.objectEconInfo> obj_info, fmSession sess)
        {
            List<int> widths = new List<int>() { 
                    50, //№
                    170,//Балансодержатель
                    120,//Марка и модель ТС
                    110,//Гос. знак
                    110,// Продолжительность смены (ч)
                    110,//Машино-часы
                    120,//Сменный пробег (км)
                    120//Сред. скорость (км/ч)
                };
            Structure report = new Structure();
            report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " +
               WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);
            try
            {
                Int32 all_width = 0;
                foreach (int w in widths) all_width += w;
                Table tbl = new Table();
                tbl.style.font_color = "#4c4c4c";
                tbl.header = 1;
                CSSStyle st = new CSSStyle();
                st.font_color = "#4c4c4c";
                st.font_bold = true;
                st.width = all_width;
                TableRow header = new TableRow(new List<String>(){"#","Балансодержатель","Марка и модель ТС","Гос. знак",
                        "Сред. продолжительность смены (ч)","Машино-часы","Среднесменный пробег (км)",
                        "Сред. скорость (км/ч)"},
                    st);
                tbl.rows.Add(header);
                report.items.Add(new itemClass(tbl));
                report.rep_name = WebStatic.lang.translate("WorkAnalyzeReport", sess.Lang);
                Int32 i = 1;
                foreach (EconomycReport.objectEconInfo eco in obj_info)
                {
                    // Values are rounded to one decimal, with no time columns, so the start and
                    // stop times are not checked here.
                    TableRow row_new = new TableRow(new List<String>() {i.ToString(),
                        eco.owner_name,eco.obj_name,eco.gos_num,
                        Math.Round(eco.shift_time.TotalHours,1).ToString (),
                        Math.Round(eco.machine_time.TotalHours,1).ToString (),
                        Math.Round(eco.avg_dist,1).ToString (), // AVG dist

                        Math.Round(eco.avg_speed,1).ToString () // avg speed
                    },
                        new CSSStyle());
                    i++;
                    // Index 4 is the shift duration column and index 7 is average speed in this
                    // layout. The thresholds are the same as in the detailed report.
                    if (eco.shift_time.TotalHours > 10) row_new.cells[4].style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                    if (eco.avg_speed > 40) row_new.cells[7].style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                    tbl.rows.Add(row_new);
                }
            }
            catch (Exception ex) { worker.AddError("WorkAnalyzeReport getReport", ex); }
            if (report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(widths);
            }
            return report;
        }
    }
}
