/*
 * Builds a task report for one object. For each task assigned in the range, it finds the actual
 * start and end from the object's track and lists fuel, mileage, engine hours, violation count and
 * additional-equipment count for that actual interval. The report stops early with a pink message
 * row when the object has no gps sensor, no tasks or no track points. A task without both actual
 * times gets an UnrealizedTask row and is left out of all sums. Optional sub-rows list point
 * visits and violations, and a totals row follows when more than one task was realized.
 */
using NORTALIN.Base;
using NORTALIN.Reference;
using NORTALIN.Sensors;
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace NORTALIN.ReportStructure
{
    public class TaskReport
    {
        /// <summary>
        /// showAlarms and showPointsVisits only control the extra sub-rows; the counts in each task
        /// row and in the totals are gathered either way.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, bool showAlarms, bool showPointsVisits)
        {
            //widths
            List<int> basicWidhts = new List<int> { 120, 120, 140, 130, 90, 100, 100, 100 };

            try
            {
                int totalTablewidth = 0;
                foreach (int w in basicWidhts)
                    totalTablewidth += w;
                report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                report.rep_name = WebStatic.lang.translate("TaskReport", sess.Lang);
                FObject obj = OM.getObject(obj_uid);
                // Without the object, only the report name and period caption are set.
                if (obj == null) return report;
                Fsensor gpssens = obj.reports_manager.getSensor4Report("gps");
                Table tbl = new Table();
                tbl.style.font_color = "#4c4c4c";
                tbl.header = 1;
                tbl.style.width = totalTablewidth;
                //
                CSSStyle css = new CSSStyle();
                css.colspan = basicWidhts.Count;
                css.bg_color = "#D7E4F2";
                css.font_size = "14";
                // получаем заголовок отчета
                tbl.rows.Add(new TableRow(new List<string> { obj.object_name }, css));
                tbl.setWidthToCells(basicWidhts);
                // The table joins the report before its data rows, and each early exit below
                // appends its message row to it.
                report.items.Add(new itemClass(tbl));
                css.font_size = String.Empty;

                if (gpssens == null)
                {
                    css.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("no_GPS", sess.Lang) }, css));

                    return report;
                }

                List<fmTask> tasks = fmTask.getTasksOnPeriodByObjectId(worker, obj_uid, start, stop);
                if (tasks.Count == 0)
                {

                    css.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("No_assigned_tasks", sess.Lang) }, css));
                    return report;
                }

                // The full-range track is loaded once and reused by the getPostAlarms call of
                // every task.
                ApiTrack track_all = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                if (track_all.coords == null || track_all.coords.Count == 0)
                {

                    css.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoData", sess.Lang) }, css));
                    return report;
                }
                NORTALIN.Base.FMAclient FMA = new FMAclient(worker, sess.Current_company, sess.Lang);

                // An FMA client built from the session's company and language is set on the
                // object's reports manager before the per-task queries.
                obj.reports_manager.FMA = FMA;
                Fsensor motohours = obj.reports_manager.getSensor4Report("motohours");
                Fsensor fuelSens = obj.reports_manager.getSensor4Report("fuel");

                Fsensor addequip = obj.reports_manager.getSensor4Report("addequip");
                double fuel_all = 0;
                TimeSpan tasks_duration = new TimeSpan();
                TimeSpan motohours_all = new TimeSpan();
                double probeg_all = 0;
                int addequip_all = 0;
                int alarms_number = 0;
                int tasks_processed = 0;
                for (int j = 0; j < tasks.Count; j++)
                {
                    CSSStyle css1 = new CSSStyle();
                    tasks[j].View_events = true;// отображать события с систему событий. особенность этого задания
                    // The task header row spans all eight columns.
                    css1.colspan = 8;
                    css1.font_size = "12";
                    css1.font_color = "#4c4c4c";
                    css1.font_bold = true;
                    css1.bg_color = CSSStyle.colorToHex(Color.LightGray);
                    string drv_name = "";
                    // A prefix like "Driver: name. " is inserted only when the task has a driver
                    // name; the planned start and finish follow, shifted to the session time zone.
                    if (!string.IsNullOrEmpty(tasks[j].Driver_name)) drv_name = String.Format("{0}: {1}. ",WebStatic.lang.translate("Driver",sess.Lang),tasks[j].Driver_name);

                    tbl.rows.Add(new TableRow(new List<string> { tasks[j].Name + " (" + drv_name +  worker.GetCultureDateTime(tasks[j].Date_start.AddHours(sess.Time_zone),sess.Lang) + " - " + worker.GetCultureDateTime(tasks[j].Date_finish.AddHours(sess.Time_zone),sess.Lang) + ")" }, css1));

                    // Matches the track against the task to get the actual begin and end, the
                    // violations and the point visits.
                    fmTaskVisit real_lens = tasks[j].getPostAlarms(worker, track_all.coords, obj, sess.Lang);
                    //фактическое начало и фактический конец задания
                    if (real_lens.realBegin == DateTime.MinValue || real_lens.realEnd == DateTime.MinValue)
                    {
                        css.bg_color = CSSStyle.colorToHex(Color.LightPink);
                        tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("UnrealizedTask", sess.Lang) }, css));
                        continue;

                    }
                    // Only tasks with both actual times count toward the condition for the totals
                    // row.
                    tasks_processed++;

                    // The caption row is repeated for each realized task, just above its data row.
                    fillFirstTableCaptions(ref tbl, sess.Lang);
                    TimeSpan motohours_total = new TimeSpan(0);
                    // Engine hours and their running sum are computed only when a motohours sensor
                    // exists; otherwise that cell stays empty.
                    if (motohours != null)
                    {
                        ApiRepDI motohour_graph = new ApiRepDI();


                            motohour_graph = (ApiRepDI)obj.reports_manager.getReportData(real_lens.realBegin, real_lens.realEnd, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());
                            motohours_total = obj.reports_manager.getMotohours(real_lens.realBegin, real_lens.realEnd,motohour_graph);
                            motohours_all += motohours_total;

                    }
                    double fuel_total = 0;
                    if (fuelSens != null)
                    {

                            // A null result leaves this task's fuel at 0 and adds nothing to
                            // fuel_all.
                            ReportsManager.FuelConsumption result = obj.reports_manager.getFuelConsumption(fuelSens, real_lens.realBegin, real_lens.realEnd, null, -1, false, sess.Time_zone);
                            if (result != null)
                            {
                                fuel_total = result.consumption;
                                fuel_all += fuel_total;
                            }

                    }
                    double probeg_total = 0;
                    {
                        // Mileage over the actual interval; a null Total leaves it at 0.
                        RepProbeg probegs = (RepProbeg)obj.reports_manager.getReportData(real_lens.realBegin, real_lens.realEnd, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone.ToString());
                        if (probegs.Total != null)
                        {
                            probeg_total = probegs.Total.probeg;
                            probeg_all += probeg_total;
                        }
                    }
                    int addequips = 0;
                    if (addequip != null)
                    {
                        
                            // The motohours report is run on the addequip sensor, and the number
                            // of Igns entries is taken as the equipment count.
                            ApiRepDI addequips_g = (ApiRepDI)obj.reports_manager.getReportData(real_lens.realBegin, real_lens.realEnd, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), addequip);
                            addequips = addequips_g.Igns.Count;
                            addequip_all += addequips;
                    }
                    // Cells follow the caption order. Empty strings mark columns whose sensor is
                    // missing, and mileage is probeg divided by 1000 with one decimal.
                    TableRow nr = new TableRow(new List<string> { worker.GetCultureDateTime(real_lens.realBegin.AddHours(sess.Time_zone),sess.Lang),
                        worker.GetCultureDateTime(real_lens.realEnd.AddHours(sess.Time_zone),sess.Lang),
                        WebStatic.ToStringTime(Convert.ToInt64((long)(real_lens.realEnd-real_lens.realBegin).TotalSeconds),WebStatic.lang,sess.Lang),
                        fuelSens!=null? Math.Round(fuel_total,1).ToString() : "",
                        Math.Round(probeg_total/1000,1).ToString(),
                        motohours!=null? WebStatic.ToStringTime(Convert.ToInt64((long)motohours_total.TotalSeconds),WebStatic.lang,sess.Lang) : "",
                        real_lens.alarms.Count.ToString(),
                        addequip!=null? addequips.ToString() : ""
                    }, new CSSStyle());
                    // The click data opens the track for the actual interval; its last argument is
                    // the column count.
                    nr.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, real_lens.realBegin.ToString(WebStatic.datePatt), real_lens.realEnd.ToString(WebStatic.datePatt), 8);//8 - количество колонок таблицы
                    tbl.rows.Add(nr);
                    //alarms_report
                    if (showPointsVisits)
                    {
                        if (real_lens.pointVisits.Count > 0)
                        {
                            CSSStyle cx = new CSSStyle(true);
                            cx.colspan = 8;
                            tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("VisitingPoints", sess.Lang) }, cx));
                            for (int i = 0; i < real_lens.pointVisits.Count; i++)
                            {
                                int addequips1 = 0;
                                if (addequip != null)
                                {
                                    // The equipment count is queried again over each visit's own
                                    // interval.
                                    ApiRepDI addequips_g = (ApiRepDI)obj.reports_manager.getReportData(real_lens.pointVisits[i].visit.begin, real_lens.pointVisits[i].visit.end, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), addequip);
                                    addequips1 = addequips_g.Igns.Count;
                                }
                                TableRow new__tr = new TableRow(new List<string> {
                                    real_lens.pointVisits[i].visit.begin.AddHours(sess.Time_zone).ToLongTimeString(),
                                    real_lens.pointVisits[i].visit.end.AddHours(sess.Time_zone).ToLongTimeString(),
                                    WebStatic.ToStringTime((long)(real_lens.pointVisits[i].visit.end-real_lens.pointVisits[i].visit.begin).TotalSeconds,WebStatic.lang,sess.Lang),
                                    real_lens.pointVisits[i].point.Geo_name,
                                    addequip!=null?addequips1.ToString():""                                   
                                }, new CSSStyle());
                                // A visit row has five cells; the point name spans four columns,
                                // so 3 + 4 + 1 fills all eight.
                                new__tr.cells[3].style.colspan = 4;
                                
                                tbl.rows.Add(new__tr);
                                // The click data points at the visited geo zone and the interval
                                // of the visit.
                                new__tr.clickData = string.Format("'geo','{0}','{1}','{2}','{3}','{4}'", real_lens.pointVisits[i].point.zone.geo_id, obj_uid, real_lens.pointVisits[i].visit.begin.ToString(WebStatic.datePatt), real_lens.pointVisits[i].visit.end.ToString(WebStatic.datePatt), 8);
                            }
                        }
                    }
                    if (showAlarms)
                    {
                        if (real_lens.alarms.Count > 0)
                        {
                            CSSStyle cx = new CSSStyle(true);
                            cx.colspan = 8;
                            tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("Violations", sess.Lang) }, cx));
                            for (int i = 0; i < real_lens.alarms.Count; i++)
                            {
                                TableRow new__tr = new TableRow(new List<string> {
                                    real_lens.alarms[i].period.begin.AddHours(sess.Time_zone).ToLongTimeString(),
                                    real_lens.alarms[i].period.end.AddHours(sess.Time_zone).ToLongTimeString(),
                                    WebStatic.ToStringTime((long)(real_lens.alarms[i].period.end-real_lens.alarms[i].period.begin).TotalSeconds,WebStatic.lang,sess.Lang),
                                    real_lens.alarms[i].text
                                }, new CSSStyle());
                                // The violation text spans five columns after three time cells,
                                // filling all eight.
                                new__tr.cells[3].style.colspan = 5;
                                tbl.rows.Add(new__tr);
                            }
                        }
                    }
                    // Violations are counted into the total even when their rows are hidden.
                    alarms_number += real_lens.alarms.Count;
                    tasks_duration += real_lens.realEnd - real_lens.realBegin;
                }
                // The totals row is added only when at least two tasks were realized.
                if (tasks_processed > 1)
                {
                    // The totals row has seven cells, and the first spans two columns to make
                    // eight. Its label counts all assigned tasks, while the sums cover only
                    // realized ones.
                    TableRow new__tr = new TableRow(new List<string> { WebStatic.lang.translate("InTotal", sess.Lang) + ": " + tasks.Count.ToString(),
                        WebStatic.ToStringTime((long)tasks_duration.TotalSeconds,WebStatic.lang,sess.Lang),
                        fuelSens!=null? Math.Round(fuel_all,1).ToString() : "",
                        Math.Round(probeg_all/1000,1).ToString(),
                        motohours!=null? WebStatic.ToStringTime((long)motohours_all.TotalSeconds,WebStatic.lang,sess.Lang) : "",
                        alarms_number.ToString(),
                        addequip!=null? addequip_all.ToString() : ""
                    },
                    new CSSStyle(true));
                    new__tr.cells[0].style.colspan = 2;
                    tbl.rows.Add(new__tr);
                }
                //end запросы
                tbl.setWidthToCells(basicWidhts);
            }
            catch (Exception err)
            {
                // Errors are logged with the object id, and the report is returned with what was
                // built so far.
                worker.AddError("getTaskReport. obj_uid=" + obj_uid.ToString(), err);
            }
            return report;
        }

        /// <summary>
        /// Adds a bold caption row of eight headers in the order of each task data row; unlike the
        /// other report's version, it leaves the table name unset.
        /// </summary>
        internal static void fillFirstTableCaptions(ref Table tbl, string Lang)
        {

            tbl.style.font_color = "#4c4c4c";
            CSSStyle css2 = new CSSStyle();
            css2.font_color = "#4c4c4c";
            css2.font_bold = true;
            TableRow new_row = new TableRow(new List<string> {
                WebStatic.lang.translate("ActualStart",Lang), WebStatic.lang.translate("ActualEnd",Lang),
                WebStatic.lang.translate("Duration",Lang),WebStatic.lang.translate("Consumption_l",Lang),
                WebStatic.lang.translate("Mileage",Lang),WebStatic.lang.translate("MotoHours",Lang),
                WebStatic.lang.translate("ViolationNumber",Lang),WebStatic.lang.translate("AddEquipNumber",Lang)
                    },
                    css2);
            tbl.rows.Add(new_row);
            tbl.style.margin = "20 0 0 0";
        }
    }
}
