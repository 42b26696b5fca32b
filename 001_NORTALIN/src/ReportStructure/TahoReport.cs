/*
 * Builds a driver-shift report for one object over a time range. A first table lists each driver
 * work period with mileage, fuel, driving time and stop time, and a second table gives statistics
 * for the whole range. Driver periods come from the period data of each rfid sensor, narrowed by
 * getStatusPeriods to samples where the paired status sensor reads 3. When the object has no rfid
 * sensor but a driver is on record, they come from driver shift records instead. Periods are
 * sorted by start, trailer tags are dropped, and each remaining period becomes a row, followed by
 * a row of whole-range totals minus the summed period values.
 */
using NORTALIN.Base;
using NORTALIN.Reference;
using NORTALIN.Sensors;
using NORTALIN.SpeedLimit;
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace NORTALIN.ReportStructure
{
    public class TahoReport
    {
        /// <summary>
        /// Fills report with its title, period caption and tables for object obj_uid between start
        /// and stop, and returns that same Structure. Times read from data are shifted by
        /// sess.Time_zone hours for display. It returns early when the object is not found, or when
        /// there is neither an rfid sensor nor a driver on record.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, NORTALIN.Base.fmSession sess, Structure report, ObjectsManager OM)
        {
            //widths
            List<int> basicWidhts = new List<int> { 120, 80, 80, 80, 80, 70, 70, 80, 80, 70, 80 };
            int totalTablewidth = 0;
            foreach (int w in basicWidhts)
                totalTablewidth += w;

            // Four column widths for the statistics table, whose rows are laid out as label,
            // value, label, value.
            List<int> widths1 = new List<int> { 250, 150, 250, 150 };
            int totalTablewidth1 = 0;
            foreach (int w in widths1)
                totalTablewidth1 += w;

            // Default minimum stop length in seconds (3 minutes), kept when the object has no
            // usable min_stop_time property.
            int min_stop_time = 60 * 3;
            try
            {
                // Both ends of the period are shifted by the session time-zone offset in hours,
                // and the GMT suffix is appended.
                report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                report.rep_name = WebStatic.lang.translate("TahoReport", sess.Lang);
                FObject obj = OM.getObject(obj_uid);
                // Without the object, the report keeps only its name and period caption.
                if (obj == null) return report;
                Table tbl = new Table();
                CSSStyle css = new CSSStyle();
                // The header rows span all eleven columns.
                css.colspan = basicWidhts.Count;
                css.bg_color = "#D7E4F2";
                css.font_size = "14";
                tbl.rows.Add(new TableRow(new List<string> { obj.object_name }, css));
                css.bg_color = "#A1D3D3";
                tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("WorkingDrivers", sess.Lang) }, css));
                css.font_size = String.Empty;
                // The column caption row comes after the object name row and the section row.
                fillFirstTableCaptions(ref tbl, sess.Lang);
                //firstly find driver_name sensors
                List<Fsensor> lst_sens = obj.reports_manager.getSensorList4Report("rfid");
                List<Fsensor> sensors = new List<Fsensor>();
                sensors = lst_sens;
                tbl.style.font_color = "#4c4c4c";
                tbl.header = 1;
                tbl.style.width = totalTablewidth;
                tbl.setWidthToCells(basicWidhts);
                report.items.Add(new itemClass(tbl));
                if (sensors == null || sensors.Count == 0)
                {
                    string drv_number;
                    // If no driver is on record for the range, a pink No_rfid row ends the report.
                    // Otherwise work continues with an empty sensor list, so the shift-record
                    // branch further down supplies the periods.
                    fmDriver drv_current = fmDriver.getDriverOnDate(worker, obj, start, stop, out drv_number);
                    if (drv_current == null)
                    {
                        css.bg_color = CSSStyle.colorToHex(Color.LightPink);
                        tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("No_rfid", sess.Lang) }, css));
                        return report;
                    }
                    else
                    {
                        if (sensors == null)
                            sensors = new List<Fsensor>();
                    }
                }
                try
                {
                    // The property is read in minutes and converted to seconds, e.g. "5" gives
                    // 300; a missing or non-numeric value leaves the 180-second default.
                    min_stop_time = Convert.ToInt32(obj.ObjectProperties["min_stop_time"])*60;
                }
                catch { };
                //find stops between all sessions in report
                ApiStops st_all = new ApiStops(); //листы для проверки отрезка на нахождение в стоянке - гасим work_time кадрами
                // Stops are requested only when a gps sensor exists; otherwise st_all stays an
                // empty ApiStops and is still passed to getIdleMoveTimes for the engine figures.
                Fsensor gps = obj.reports_manager.getSensor4Report("gps");
                if(gps!=null)
                st_all = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + min_stop_time.ToString());
                //end find stops
                List < RFIDPeriods> periods_all = new List<RFIDPeriods>(); //все работы водг=ителей
                foreach (var sensor in sensors)
                {
                    // When a paired status sensor exists, each rfid period is cut down to the
                    // stretches where that sensor reads 3.
                    Fsensor status4rfid = obj.sensorManager.getRFIDStatusSensor(sensor);//ищем сенсор rfid_connected
                    List<RFIDPeriods> periods = (List<RFIDPeriods>)obj.reports_manager.getReportData(start, stop, "periods", "periods", sensor);//выбираем периоды работы в навигаторе только с идентификатором
                    // Sensors without periods contribute nothing.
                    if (periods == null || periods.Count == 0) continue;
                    foreach (RFIDPeriods per in periods)
                        {
                            if (status4rfid != null)
                            {
                                // The status graph is fetched only over the current rfid period,
                                // so the sub-periods from getStatusPeriods stay inside it.
                                ApiParamValues tempFICValues = (ApiParamValues)obj.reports_manager.getReportData(per.start, per.stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), status4rfid);
                                periods_all.AddRange(getStatusPeriods(per, tempFICValues, 3));
                            }
                            else periods_all.Add(per);//вдруг status не распознается

                    }
                }
                //если нет сенсоров идентификаторов так берем периоды работы смен из графа и пытаемся найти координаты по выбранному гос.номеру
                if (sensors.Count == 0)
                {
                    List<RFIDPeriods> temp_ = fmDriverObj.GetPeriodsForDriver(worker, start, stop, obj);
                            periods_all.AddRange(temp_);
                }
                    periods_all = periods_all.OrderBy(x => x.start).ToList();//отсортируем все периоды по времени начала
                //teperь для каждого одителя найден свой период или несколько
                //строим строки в таблице
                List<string> driver_names = new List<string>();
                double all_probeg = 0;
                int all_stop = 0;
                int all_duration = 0;
                int all_count = 0;
                double all_fuel = 0;
                Fsensor fuel_sens = obj.reports_manager.getSensor4Report("fuel");
                // Tag numbers of the company's trailers, taken as strings from RFID10. A period
                // whose rfid matches one is skipped entirely: it adds no row, no driver and
                // nothing to the sums. The list is loaded only when there are periods.
                HashSet<string> trailers = new HashSet<string>();
                if (periods_all.Count>0) { 
                    List<fmTrailer> tr = WebStatic.getTrailerList(worker, WebStatic.getCompanyIdByObjectId(worker, obj_uid));
                    foreach (var tr1 in tr)
                        trailers.Add(tr1.RFID10.ToString());
                }
                foreach (var per in periods_all)
                {
                    if (trailers.Contains(per.rfid)) continue;
                    // driver_names holds distinct rfid values; its count is shown as the number of
                    // working drivers in the statistics table.
                    if (driver_names.Contains(per.rfid) == false)
                        driver_names.Add(per.rfid);//фио для подсчёта количества водителей за все смены
                                                   //работаем с одним периодом. здесь последовательно дорабатывая отдельные проекты
                                                   //1. строим строку с параметрами обломок прототипа
                    RepProbeg rep = (RepProbeg)obj.reports_manager.getReportData(per.start, per.stop, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone.ToString());
                    double temp_fuel = 0;
                    // Fuel stays 0 when the object has no fuel sensor or the consumption call
                    // returns null.
                    if (fuel_sens != null)
                    {                                                 
                            ReportsManager.FuelConsumption result = obj.reports_manager.getFuelConsumption(fuel_sens, per.start, per.stop, null, -1, false, sess.Time_zone);
                            if (result != null)
                            {
                                temp_fuel = result.consumption;
                            }
                    }
                    // Cells follow the caption order. Mileage is probeg divided by 1000 and
                    // rounded to one decimal. Average consumption is fuel per 100 of that figure:
                    // 12 fuel over probeg 150000 gives 12/150*100 = 8.0. Zero mileage shows 0
                    // instead of dividing.
                    TableRow new_row = new TableRow(new List<string> {
                        per.fio, worker.GetCultureDateTime(per.start.AddHours(sess.Time_zone),sess.Lang), worker.GetCultureDateTime(per.stop.AddHours(sess.Time_zone),sess.Lang), WebStatic.ToStringTime(Convert.ToInt64((per.stop-per.start).TotalSeconds),WebStatic.lang,sess.Lang),
                        Math.Round(rep.Total.probeg/1000,1).ToString(),
                        Math.Round((temp_fuel),1).ToString(),
                        rep.Total.probeg/1000>0? Math.Round((temp_fuel)/(rep.Total.probeg / 1000)*100,1).ToString() : "0",
                        WebStatic.ToStringTime(Convert.ToInt64(rep.Total.duration),WebStatic.lang,sess.Lang),
                        WebStatic.ToStringTime(Convert.ToInt64(rep.Total.stop_duration),WebStatic.lang,sess.Lang),
                        rep.Total.stops_count.ToString(),Math.Round(rep.Total.avg_speed,1).ToString()
                    },new CSSStyle());
                    //11. суммируем общие параметры
                    all_probeg += rep.Total.probeg / 1000;
                    // The per-period sums are kept so that the closing row can show how much the
                    // whole-range figures hold beyond the driver periods.
                    all_stop += rep.Total.stop_duration;
                    all_duration += rep.Total.duration;
                    all_count += rep.Total.stops_count;
                    all_fuel += temp_fuel;
                    tbl.rows.Add(new_row);
                }
                //строка итогов
                RepProbeg all_rep = (RepProbeg)obj.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone.ToString());
                double all_fuel1 = 0;
                if (fuel_sens != null)
                {
                        ReportsManager.FuelConsumption result = obj.reports_manager.getFuelConsumption(fuel_sens, start, stop,null,-1,false,sess.Time_zone);
                        if (result != null)
                        {
                            all_fuel1 = result.consumption;
                        }
                }
                // Each speed limit bound to the object is checked against the full track, and its
                // alarm periods are counted into speedpunish; the track is loaded only when at
                // least one limit exists.
                List<fmSpeedLimit> sp = WebStatic.getSpeedLimitListByObject(worker,obj.oid);
                int speedpunish = 0;
                if (sp.Count > 0)
                {
                    ApiTrack track_all = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                    foreach (var l in sp)
                    {
                        speedpunish += l.getAlarmsPeriods(worker, track_all).Count;
                    }
                }

                Fsensor di = obj.reports_manager.getSensor4Report("motohours");
                ApiRepDI rep_ = new ApiRepDI();
                // Without a motohours sensor, rep_ stays an empty ApiRepDI and is passed as is to
                // getIdleMoveTimes.
                if (di != null)
                {
                        rep_ = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());
                }
                List <ReportsManager.IdleMoveTimes> idlstop = obj.reports_manager.getIdleMoveTimes(start,stop,rep_,st_all);
                // The result for true is shown under EngineRunnigParkingTime, and the sum of both
                // results is shown under MotoHours.
                TimeSpan engine_work = obj.reports_manager.getIdleMoveDuration(idlstop, true);
                TimeSpan engine_stop = obj.reports_manager.getIdleMoveDuration(idlstop, false);
                TimeSpan engine_all = engine_stop + engine_work;
                //замеры в строку
                Table tbl1 = new Table();
                tbl1.name = WebStatic.lang.translate("WorkingDrivers", sess.Lang);
                tbl1.style.font_color = "#4c4c4c";
                tbl1.style.margin = "20 0 0 0";
                css.bg_color = "#A1D3D3";
                // The same css instance is reused with colspan 4, so the section row spans the
                // four columns of the second table.
                css.colspan = widths1.Count;

                tbl1.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("PeriodStatistic", sess.Lang) }, css));

                TableRow new_row1 = new TableRow(new List<string> { WebStatic.lang.translate("Mileage", sess.Lang),
                    Math.Round(all_rep.Total.probeg / 1000, 1).ToString(), WebStatic.lang.translate("EngineRunnigParkingTime", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(engine_work.TotalSeconds), WebStatic.lang, sess.Lang) },
                    new CSSStyle());
                new_row1.cells[0].style.bg_color = "#D3D3D3";
                new_row1.cells[2].style.bg_color = "#D3D3D3";
                tbl1.rows.Add(new_row1);

                new_row1 = new TableRow(new List<string> { WebStatic.lang.translate("StoppingCount", sess.Lang),
                        all_rep.Total.stops_count.ToString(),
                        WebStatic.lang.translate("SpeedAvg", sess.Lang),
                        Math.Round(all_rep.Total.avg_speed, 1).ToString()
                    },
                    new CSSStyle());
                new_row1.cells[0].style.bg_color = "#D3D3D3";
                new_row1.cells[2].style.bg_color = "#D3D3D3";
                tbl1.rows.Add(new_row1);
                new_row1 = new TableRow(new List<string> { WebStatic.lang.translate("Consumption_l", sess.Lang),
                    Math.Round(all_fuel1, 1).ToString(), WebStatic.lang.translate("SpeedMax", sess.Lang), Math.Round(all_rep.Total.max_speed, 1).ToString() },
                    new CSSStyle());
                new_row1.cells[0].style.bg_color = "#D3D3D3";
                new_row1.cells[2].style.bg_color = "#D3D3D3";
                tbl1.rows.Add(new_row1);

                new_row1 = new TableRow(new List<string> { WebStatic.lang.translate("TimeDriving", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(all_rep.Total.duration), WebStatic.lang, sess.Lang), WebStatic.lang.translate("SpeedViolations", sess.Lang), speedpunish.ToString() },
                     new CSSStyle());
                new_row1.cells[0].style.bg_color = "#D3D3D3";
                new_row1.cells[2].style.bg_color = "#D3D3D3";
                tbl1.rows.Add(new_row1);

                new_row1 = new TableRow(new List<string> { WebStatic.lang.translate("TimeStopping", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(all_rep.Total.stop_duration), WebStatic.lang, sess.Lang), WebStatic.lang.translate("WorkingDrivers", sess.Lang), driver_names.Count.ToString() },
                     new CSSStyle());
                new_row1.cells[0].style.bg_color = "#D3D3D3";
                new_row1.cells[2].style.bg_color = "#D3D3D3";
                tbl1.rows.Add(new_row1);

                // The last row carries only one pair; the right-hand pair is left blank and
                // unshaded.
                new_row1 = new TableRow(new List<string> { WebStatic.lang.translate("MotoHours", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(engine_all.TotalSeconds), WebStatic.lang, sess.Lang), "", "" },
                     new CSSStyle());
                new_row1.cells[0].style.bg_color = "#D3D3D3";
                tbl1.rows.Add(new_row1);


                //строка общих итогов и того
                double other_fuel = all_fuel1 - all_fuel;
                if (other_fuel < 0) other_fuel = 0;
                // This remainder row sits under the period rows, and each numeric column holds the
                // whole-range value minus the period sum, shown as 0 when not positive. For
                // example, whole-range probeg 200000 gives 200, and minus a period sum of 150 that
                // leaves 50; the consumption cell is then other_fuel/50*100. Apart from the dash
                // in the first cell, the first four cells and the last cell stay empty.
                TableRow new_row2 = new TableRow(new List<string> { "---",//1 bank
                    "",//2 
                    "",//3
                    "",//4
                    all_rep.Total.probeg/1000-all_probeg>0 ? Math.Round(all_rep.Total.probeg/1000-all_probeg,1).ToString() : "0",
                    Math.Round(other_fuel,1).ToString(),
                    all_rep.Total.probeg/1000-all_probeg>0 ? Math.Round(other_fuel/ (all_rep.Total.probeg/1000-all_probeg)*100,1).ToString() : "0",
                    WebStatic.ToStringTime(Convert.ToInt64(all_rep.Total.duration-all_duration>0? all_rep.Total.duration - all_duration : 0),WebStatic.lang,sess.Lang),
                    WebStatic.ToStringTime(Convert.ToInt64(all_rep.Total.stop_duration-all_stop>0? all_rep.Total.stop_duration-all_stop:0),WebStatic.lang,sess.Lang),
                    all_rep.Total.stops_count-all_count>0? (all_rep.Total.stops_count-all_count).ToString() : "0",
                    "",
                    
                },new CSSStyle());
                // This row goes into the first table, which was added to report.items earlier.
                tbl.rows.Add(new_row2);


                tbl1.setWidthToCells(widths1);
                report.items.Add(new itemClass(tbl1));
            }
            catch (Exception exx)
            {
                // Any failure is logged under TahoReport, and the report is returned with whatever
                // was added before it.
                worker.AddError("TahoReport", exx);
            }
            return report;
        }

        /// <summary>
        /// Names the first table and adds the bold caption row of eleven headers, in the same order
        /// as the cells of each period row and of the remainder row.
        /// </summary>
        internal static void fillFirstTableCaptions(ref Table tbl, string Lang)
        {

            tbl.name = WebStatic.lang.translate("WorkingDrivers", Lang);
            tbl.style.font_color = "#4c4c4c";
            CSSStyle css2 = new CSSStyle();
            css2.font_color = "#4c4c4c";
            css2.font_bold = true;
            TableRow new_row = new TableRow(new List<string> {
                WebStatic.lang.translate("Driver",Lang), WebStatic.lang.translate("BeginTime",Lang),WebStatic.lang.translate("EndTime",Lang),
                        WebStatic.lang.translate("Duration",Lang),WebStatic.lang.translate("Mileage",Lang), WebStatic.lang.translate("Consumption_l",Lang),
                        WebStatic.lang.translate("AverageConsumption",Lang),WebStatic.lang.translate("TimeDriving",Lang),WebStatic.lang.translate("TimeStopping",Lang),
                WebStatic.lang.translate("StoppingCount",Lang),WebStatic.lang.translate("SpeedAvg",Lang)
                    },
                    css2);
            tbl.rows.Add(new_row);
            tbl.style.margin = "20 0 0 0";
        }

        /// <summary>
        /// Splits period into runs of samples whose value equals needStatus. A run opens at its
        /// first matching sample as a clone of period, with start and stop set to that time, and it
        /// closes at the time of the first non-matching sample. For example, values 3,3,1,3 at
        /// t0..t3 with needStatus 3 give [t0,t2] and [t3,t3]. When obj is given, each run gets its
        /// object_name and oid.
        /// </summary>
        internal static List<RFIDPeriods> getStatusPeriods(RFIDPeriods period, ApiParamValues vals, int needStatus, FObject obj = null)
        {
            List<RFIDPeriods> periods = new List<RFIDPeriods>();
            // Any exception, null vals included, is swallowed, and the runs collected so far are
            // returned.
            try
            {
                RFIDPeriods newPeriod = null;
                for (int i = 0; i < vals.vals.Count; i++)
                {
                    if (vals.vals[i].val == needStatus)
                    {
                        if (newPeriod == null)
                        {
                            newPeriod = period.Clone();
                            newPeriod.start = vals.vals[i].time;
                            newPeriod.stop = vals.vals[i].time;
                        }
                        else
                        {
                            newPeriod.stop = vals.vals[i].time;
                        }
                    }
                    else
                    {
                        if (newPeriod != null)
                        {
                            newPeriod.stop = vals.vals[i].time;
                            if (obj != null)
                            {
                                newPeriod.obj_name = obj.object_name;
                                newPeriod.oid = obj.oid;
                            }
                            // A clone is added, and newPeriod is then reset so that the next
                            // matching sample opens a fresh run.
                            periods.Add(newPeriod.Clone());
                        }
                        newPeriod = null;
                    }
                }
                // A run still open after the last sample keeps its last matching time as stop.
                if (newPeriod != null)
                {
                    if (obj != null)
                    {
                        newPeriod.obj_name = obj.object_name;
                        newPeriod.oid = obj.oid;
                    }
                    periods.Add(newPeriod.Clone());
                }
            }
            catch (Exception exx)
            {

            }
            return periods;
        }
    }
}
