/*
 * Builds a work-time report that splits each object's mileage, engine hours, measured fuel, fuel
 * by norm, driving time and stopping time into time inside the object's work schedule and time
 * outside it. Calls share one Structure. The first call creates the single table, its header and
 * the period text, and each call appends the object's name row, optional per-interval rows and two
 * total rows. Working figures come from repprobeg totals for each schedule period. Off-hours
 * figures are the totals of each interval from a second repprobeg call, minus the working periods
 * lying inside that interval. A missing schedule or GPS sensor adds a pink message row and ends
 * the call.
 */
using System;
using System.Collections.Generic;
using System.Web;
using NORTALIN.Web;
using NORTALIN.Sensors;
using NORTALIN.Base;


namespace NORTALIN.ReportStructure
{
    public class WorkTimeReport
    {
        /// <summary>
        /// start and stop are shifted by sess.Time_zone hours only for display and date comparison.
        /// group_by_day adds a working row and an off-hours row for every interval, in addition to
        /// the totals.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, bool group_by_day, Structure report, ObjectsManager OM)
        {
           // Eight column widths in header order; their sum, 780, is the header style width.
           List<int> table_widths = new List<int> { 90, 90, 90, 100, 130, 160, 110, 110 };

            try
            {
                int total_width = 0;
                foreach (int w in table_widths)
                {
                    total_width += w;
                }

               

            
               
                 
                    //это только по первому обьекту
                    if (report.items.Count == 0)
                    {
                        Table t = new Table();
                        t.style.font_color = "#4c4c4c";
                        t.header = 1;
                        CSSStyle h_style_1 = new CSSStyle();
                        h_style_1.font_color = "#4c4c4c";
                        h_style_1.font_bold = true;
                        h_style_1.width = total_width;

                        TableRow head2 = new TableRow(new List<string> { WebStatic.lang.translate("Date", sess.Lang),
                                                                        WebStatic.lang.translate("Period", sess.Lang),
                                                                        WebStatic.lang.translate("Mileage", sess.Lang),
                                                                        WebStatic.lang.translate("MotoHours", sess.Lang),
                                                                        WebStatic.lang.translate("TotalConsumption_l", sess.Lang),
                                                                        WebStatic.lang.translate("TotalConsumptionByNorma_l", sess.Lang),
                                                                        WebStatic.lang.translate("TimeDriving", sess.Lang),
                                                                        WebStatic.lang.translate("TimeStopping", sess.Lang)
                        }, h_style_1);
                        t.rows.Add(head2);
                        report.items.Add(new itemClass(t));
                        report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
                            " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                        report.rep_name = WebStatic.lang.translate("WorkTimeReport", sess.Lang);
                    }

                    RepProbeg rpr = new RepProbeg();
                    int rep_type = 0;
                    if (group_by_day)
                        rep_type = 1;
                    // An unknown uid returns without adding a name row.
                    FObject obj = OM.getObject(obj_uid);
                    if (obj == null)
                        return report;
                    // Object name row spanning all eight columns. The same style is reused for the
                    // message rows below, with its font size cleared.
                    CSSStyle s = new CSSStyle();
                    s.colspan = 8;
                    s.bg_color = "#D7E4F2";
                    s.font_size = "14";
                    report.items[0].table.rows.Add(new TableRow(new List<string> { obj.object_name }, s));
                    s.font_size = String.Empty;

                    // Without a schedule there are no working periods, so a message row ends the
                    // call. This early return skips the width step at the end.
                    if (obj.schedule == null || obj.schedule.WorkTime == null)
                    {
                        s.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                        report.items[0].table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("No_assigned_shedule", sess.Lang) }, s));
                        return report;
                    }



                    // Each object property falls back to its default when reading or parsing
                    // fails. Parsing uses "." as decimal separator, so "12.5" reads as 12.5 under
                    // any culture.
                    double fuel_summer_cost = 10;
                    try
                    {
                        fuel_summer_cost = Convert.ToDouble(obj.ObjectProperties["objSummerFuelCost"], new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "." });
                    }
                    catch { }


                    // The integer settings throw on a fractional text such as "12.5", and the
                    // default is then kept.
                    int fuel_winter_increase = 10;
                    try
                    {
                        fuel_winter_increase = Convert.ToInt32(obj.ObjectProperties["winterFuelConsumptionIncrease"], new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "." });
                    }
                    catch { }

                    // Winter begins in month 11 and ends in month 5 by default; both are passed
                    // with a month number to moveConsumptionByNorma.
                    int winter_begin = 11;
                    try
                    {
                        winter_begin = Convert.ToInt32(obj.ObjectProperties["beginWinterPeriod"], new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "." });
                    }
                    catch { }

                    int winter_end = 5;
                    try
                    {
                        winter_end = Convert.ToInt32(obj.ObjectProperties["endWinterPeriod"], new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "." });
                    }
                    catch { }

                    double fuel_normaliz_motohours = 1;
                    try
                    {
                        fuel_normaliz_motohours = Convert.ToDouble(obj.ObjectProperties["objMotoHoursFuel"], new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "." });
                    }
                    catch { }




                    // The GPS sensor is required; without it a message row ends the call.
                    Sensors.Fsensor gps_sens = obj.reports_manager.getSensor4Report("gps");
                    if (gps_sens == null)
                    {
                        s.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                        report.items[0].table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("no_GPS", sess.Lang) }, s));
                        return report;
                    }

                    // Working periods of the schedule between start and stop; every figure in
                    // WTimes is per period.
                    List<ReportsManager.Periods> periods = ReportsManager.getPeriodsFromSchedule(start, stop, obj.schedule.WorkTime, true);

                    // Engine-hour data is loaded once for the whole range, then sliced per period
                    // and per interval by getMotohours.
                    Fsensor motohours_sens = obj.reports_manager.getSensor4Report("motohours");
                    ApiRepDI rep_motohours = null;
                    if(motohours_sens!=null)
                    {
                        rep_motohours = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());
                    }

                    // The fuel sensor is optional; without it the measured fuel columns stay empty
                    // and only the norm is filled.
                    Fsensor fuel_sens = obj.reports_manager.getSensor4Report("fuel");


                    // WTimes keeps one entry per working period for the off-hours subtraction;
                    // TotalTime sums them for the working total row.
                    List<WorkTime> WTimes = new List<WorkTime>();
                    WorkTime TotalTime = new WorkTime();
                    for (int i = 0; i < periods.Count; i++)
                    {
                        WorkTime WTime = new WorkTime();

                        // repprobeg=0 gives period totals. When Total is null, the period keeps
                        // zero mileage and times but still gets a norm and fuel.
                        rpr = (RepProbeg)obj.reports_manager.getReportData(periods[i].begin, periods[i].end, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone.ToString());
                        if (rpr.Total != null)
                        {
                            WTime.Probeg = rpr.Total.probeg;
                            TotalTime.Probeg += rpr.Total.probeg;
                            WTime.TimeDriving = rpr.Total.duration;
                            TotalTime.TimeDriving += rpr.Total.duration;
                            WTime.TimeStopping = rpr.Total.stop_duration;
                            TotalTime.TimeStopping += rpr.Total.stop_duration;
                        }

                        // Norm for driving, from mileage and the month of the period start.
                        double norma = obj.reports_manager.moveConsumptionByNorma(WTime.Probeg, periods[i].begin.Month, fuel_summer_cost,
                                                                                fuel_winter_increase, winter_begin, winter_end);
                        double norma_idle = 0;
                        if (rep_motohours != null)
                        {
                            TimeSpan motohours = obj.reports_manager.getMotohours(periods[i].begin, periods[i].end, rep_motohours);
                            WTime.MotoHours = (int)motohours.TotalSeconds;
                            TotalTime.MotoHours += (int)motohours.TotalSeconds;
                            // Idle time is engine time minus driving time, counted only when it is
                            // not negative. Example: 10800 s of engine time and 7200 s of driving
                            // give 3600 s, passed as 1.0 hours to idleConsumptionByNorma.
                            if (motohours.TotalSeconds >= WTime.TimeDriving)
                            {
                                TimeSpan idle_time = new TimeSpan(0,0, (int)(motohours.TotalSeconds - WTime.TimeDriving));
                                norma_idle = obj.reports_manager.idleConsumptionByNorma(idle_time.TotalHours, fuel_normaliz_motohours);
                            }
                        }
                        WTime.TotalConsumptionByNorma = norma_idle + norma;
                        WTime.Period = periods[i];
                        TotalTime.TotalConsumptionByNorma += norma_idle + norma;


                        if(fuel_sens!=null)
                        {
                            // Measured fuel for the period, called with a start level of -1.
                            ReportsManager.FuelConsumption cons = obj.reports_manager.getFuelConsumption(fuel_sens, periods[i].begin, periods[i].end, null, -1, false, sess.Time_zone);
                            if(cons!=null)
                            {
                                 WTime.TotalConsumption = cons.consumption;
                                 TotalTime.TotalConsumption += cons.consumption;
                            }
                        }


                        WTimes.Add(WTime);
                    }

                    // repprobeg=1 over the whole range gives the list of intervals in rpr.data
                    // that the off-hours rows are built from.
                    rpr = (RepProbeg)obj.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=1;dtz=" + sess.Time_zone.ToString());


                    WorkTime MotionTime = new WorkTime();
                    // f_start passes the previous interval's stop_value into the next fuel call;
                    // the first interval gets -1.
                    double f_start = -1;
                    foreach (RepProbegData pdata in rpr.data)
                    {
                        WorkTime TTime = new WorkTime();
                        // Sums the working periods lying entirely inside the interval; a period
                        // crossing its start or end is not subtracted.
                        for (int i = 0; i < WTimes.Count; i++)
                        {
                            if (pdata.dt_from <= WTimes[i].Period.begin && pdata.dt_end >= WTimes[i].Period.end)
                            {
                                TTime.Probeg += WTimes[i].Probeg;
                                TTime.TimeDriving += WTimes[i].TimeDriving;
                                TTime.TimeStopping += WTimes[i].TimeStopping;
                                TTime.MotoHours += WTimes[i].MotoHours;
                                TTime.TotalConsumptionByNorma += WTimes[i].TotalConsumptionByNorma;
                                TTime.TotalConsumption += WTimes[i].TotalConsumption;
                            }
                        }
                        CSSStyle ss = new CSSStyle();
                        ss.bg_color = "#E1FFE1";
                        if(group_by_day)
                        {
                            TableRow t_row = new TableRow(new List<string> { 
                                    worker.GetCultureDateTimeShort(pdata.dt_from.AddHours(sess.Time_zone), sess.Lang),
                                    WebStatic.lang.translate("WorkingTime2", sess.Lang),
                                    Math.Round(TTime.Probeg/1000.0,1).ToString(),
                                   rep_motohours != null ? WebStatic.ToStringTime(TTime.MotoHours, WebStatic.lang, sess.Lang) : "",
                                   fuel_sens != null ? Math.Round(TTime.TotalConsumption,1).ToString() : "",
                                   Math.Round(TTime.TotalConsumptionByNorma,1).ToString(),
                                   WebStatic.ToStringTime(TTime.TimeDriving, WebStatic.lang, sess.Lang),
                                   WebStatic.ToStringTime(TTime.TimeStopping, WebStatic.lang, sess.Lang)

                            }, ss);
                            // clickData packs "track", the uid, both interval bounds in
                            // WebStatic.datePatt format and 8 for the row's click action.
                            t_row.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, pdata.dt_from.ToString(WebStatic.datePatt), pdata.dt_end.ToString(WebStatic.datePatt), 8);
                            report.items[0].table.rows.Add(t_row);
                        }


                        string m_hours = "";
                        double idle_norma = 0;
                        if(rep_motohours!=null)
                        {
                            // Off-hours engine time is the interval's engine time minus the engine
                            // time of its working periods.
                            TimeSpan mhours = obj.reports_manager.getMotohours(pdata.dt_from, pdata.dt_end, rep_motohours);
                            m_hours = WebStatic.ToStringTime((int)mhours.TotalSeconds - TTime.MotoHours, WebStatic.lang, sess.Lang);
                            MotionTime.MotoHours += ((int)mhours.TotalSeconds - TTime.MotoHours);
                             // Off-hours idle time is off-hours engine time minus off-hours
                             // driving time, counted only when not negative. Example: 5400 s of
                             // engine time and 3600 s of driving give 1800 s, so 0.5 hours of idle
                             // norm.
                             if (mhours.TotalSeconds - TTime.MotoHours >= (pdata.duration - TTime.TimeDriving))
                            {
                                 TimeSpan idle_time = new TimeSpan(0, 0, (int)(mhours.TotalSeconds - TTime.MotoHours - (pdata.duration - TTime.TimeDriving)));
                                 idle_norma = obj.reports_manager.idleConsumptionByNorma(idle_time.TotalHours, fuel_normaliz_motohours);
                            }
                        }
                        // Norm for off-hours driving, from off-hours mileage and the month of the
                        // interval start.
                        double move_norma = obj.reports_manager.moveConsumptionByNorma(pdata.probeg - TTime.Probeg, pdata.dt_from.Month, fuel_summer_cost,
                                                                                fuel_winter_increase, winter_begin, winter_end);

                        string consumption = "";
                        if(fuel_sens!=null)
                        {
                            ReportsManager.FuelConsumption cons = obj.reports_manager.getFuelConsumption(fuel_sens, pdata.dt_from, pdata.dt_end, null, f_start, false, sess.Time_zone);
                            if(cons!=null)
                            {
                                // Off-hours fuel is the interval total minus working fuel.
                                // Example: 50.3 − 42.1 shows 8.2. A zero or negative difference
                                // shows "0" and is not added to the off-hours total.
                                if(cons.consumption - TTime.TotalConsumption>0)
                                {
                                    consumption = Math.Round(cons.consumption - TTime.TotalConsumption, 1).ToString(); 
                                    MotionTime.TotalConsumption += cons.consumption - TTime.TotalConsumption;
                                }
                                else
                                    consumption = "0";

                                // Kept as the start level for the next interval.
                                f_start = cons.stop_value;
                            }
                            else
                            {
                                consumption = "0";
                            }
                        }

                        // The off-hours row leaves the date cell empty, so it reads as the second
                        // line of the interval above.
                        if (group_by_day)
                        {
                            TableRow t_row = new TableRow(new List<string> {
                                    "",
                                    WebStatic.lang.translate("OffHours2", sess.Lang),
                                    Math.Round((pdata.probeg - TTime.Probeg)/1000.0,1).ToString(),
                                    m_hours,
                                    consumption,
                                    Math.Round(idle_norma+move_norma,1).ToString(),
                                    WebStatic.ToStringTime(pdata.duration - TTime.TimeDriving, WebStatic.lang, sess.Lang),
                                    WebStatic.ToStringTime(pdata.stop_duration - TTime.TimeStopping, WebStatic.lang, sess.Lang)
                            }, new CSSStyle());
                            t_row.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, pdata.dt_from.ToString(WebStatic.datePatt), pdata.dt_end.ToString(WebStatic.datePatt), 8);
                            report.items[0].table.rows.Add(t_row);
                        }


                        // Off-hours totals are summed even when group_by_day hides the
                        // per-interval rows.
                        MotionTime.Probeg += pdata.probeg - TTime.Probeg;
                        MotionTime.TotalConsumptionByNorma += idle_norma + move_norma;
                        MotionTime.TimeDriving += pdata.duration - TTime.TimeDriving;
                        MotionTime.TimeStopping += pdata.stop_duration - TTime.TimeStopping;

                    }
                    bool need_ittotalrow = true;
                    // When start and stop fall on the same local date and per-day rows are shown,
                    // the single interval already holds the totals, so the total rows are skipped.
                    if (start.AddHours(sess.Time_zone).Date == stop.AddHours(sess.Time_zone).Date & group_by_day)
                        need_ittotalrow = false;
                    if (need_ittotalrow)
                    {
                        // Working total row from TotalTime, using the same columns and rounding as
                        // the interval rows.
                        CSSStyle star = new CSSStyle(true);
                        star.bg_color = "#E1FFE1";
                        TableRow t_row_ = new TableRow(new List<string> {
                                                                    WebStatic.lang.translate("InTotal", sess.Lang),
                                                                    WebStatic.lang.translate("WorkingTime2", sess.Lang ),
                                                                    Math.Round(TotalTime.Probeg/1000.0,1).ToString(),
                                                                    rep_motohours != null ? WebStatic.ToStringTime(TotalTime.MotoHours, WebStatic.lang, sess.Lang):"",
                                                                    fuel_sens != null ? Math.Round(TotalTime.TotalConsumption,1).ToString() : "",
                                                                    Math.Round(TotalTime.TotalConsumptionByNorma,1).ToString(),
                                                                    WebStatic.ToStringTime(TotalTime.TimeDriving, WebStatic.lang, sess.Lang ),
                                                                    WebStatic.ToStringTime(TotalTime.TimeStopping,  WebStatic.lang, sess.Lang) }, star);
                        report.items[0].table.rows.Add(t_row_);

                        // Off-hours total row from MotionTime.
                        t_row_ = new TableRow(new List<string> {
                                                                    "",
                                                                    WebStatic.lang.translate("OffHours2", sess.Lang),
                                                                    Math.Round(MotionTime.Probeg/1000.0,1).ToString(),
                                                                   rep_motohours != null ? WebStatic.ToStringTime(MotionTime.MotoHours, WebStatic.lang, sess.Lang):"",
                                                                   fuel_sens != null ? Math.Round(MotionTime.TotalConsumption,1).ToString() : "",
                                                                    Math.Round(MotionTime.TotalConsumptionByNorma,1).ToString(),
                                                                    WebStatic.ToStringTime(MotionTime.TimeDriving, WebStatic.lang, sess.Lang ),
                                                                    WebStatic.ToStringTime(MotionTime.TimeStopping,  WebStatic.lang, sess.Lang) }, new CSSStyle(true));
                        report.items[0].table.rows.Add(t_row_);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged with the uid; rows added before the failure stay in
                    // the report.
                    worker.AddError("getWorkTimeReport. obj_uid=" + obj_uid.ToString(), ex);
                }


            // Widths go to every cell of the shared table, including rows from earlier calls.
            // Calls that returned early never reach this step.
            if(report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(table_widths);
            }
            return report; 
        }
        }
    }
