/*
 * Builds a table of mileage, engine hours, measured and norm-based fuel use, and driving and
 * stopping time for one object. Rows are grouped by work shift and appended to a shared report
 * structure. The header table is created only while the report is empty, so a later call for
 * another object just appends its own rows to the first table. Each of up to three shifts from the
 * object's schedule is expanded into periods, and every period queries the object's reports
 * manager; results are collected as shiftInfo rows and per-shift WorkTime sums. Rows are then
 * written in time order, followed by a total row per shift and, when the shifts leave at least a
 * minute uncovered, an off-hours row found by subtracting the shift sums from whole-range figures.
 */
using NORTALIN.Schedules;
using NORTALIN.Sensors;
using NORTALIN.Web;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace NORTALIN.ReportStructure
{
    public class ShiftsReport2
    {
        /// <summary>
        /// One output row, for one period of one shift. Probeg holds the reported distance divided
        /// by 1000. The time fields are compared with TimeSpan.TotalSeconds below, so they are
        /// treated as seconds.
        /// </summary>
        private class shiftInfo
        {
            public fmSchedule shift;
            public double Probeg;
            public int TimeDriving;
            public int TimeStopping;
            public int MotoHours;
            public double TotalConsumption;
            public double TotalConsumptionByNorma;
            public DateTime start_time;
            public DateTime end_time;                        
        }        

        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, NORTALIN.Base.fmSession sess, Structure report, ObjectsManager OM)
        {
            // Nine columns. The count also sets the colspan of the object-name row and is passed
            // in each row's clickData, and the widths are applied to all cells at the end.
            List<int> column_width = new List<int>()
            {              
                90, 90, 90, 90, 100, 110, 110, 110, 110
            };

            try
            {
                // Defaults for the norm calculation. Each one is replaced by the matching object
                // property further down when that conversion succeeds.
                double summerFuelCost = 10;
                int winterConsumptionIncrease = 10;
                int beginWinterPeriod = 11;
                int endWinterPeriod = 5;
                double fixedParkingConsumption = 1;


                // Sum of the column widths: 4×90 + 100 + 4×110 = 900, used as the header width.
                int width = 0;
                foreach (var item in column_width)
                    width += item;

                // Only the first call on an empty report creates the table, header row, period
                // text and name; later calls rely on items[0] already being this table.
                if (report.items.Count == 0)
                {
                    Table table = new Table();
                    table.style.font_color = "#4c4c4c";
                    table.header = 1;

                    var header = new CSSStyle();
                    header.font_color = "#4c4c4c";
                    header.font_bold = true;
                    header.width = width;                

                    var row = new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("Shift", sess.Lang),
                        NORTALIN.Web.WebStatic.lang.translate("BeginPeriod", sess.Lang), 
                        NORTALIN.Web.WebStatic.lang.translate("EndPeriod", sess.Lang), 
                        NORTALIN.Web.WebStatic.lang.translate("Mileage", sess.Lang),
                        NORTALIN.Web.WebStatic.lang.translate("MotoHours", sess.Lang),
                        NORTALIN.Web.WebStatic.lang.translate("TotalConsumption_l", sess.Lang),                    
                        NORTALIN.Web.WebStatic.lang.translate("TotalConsumptionByNorma_l", sess.Lang),
                        NORTALIN.Web.WebStatic.lang.translate("TimeDriving", sess.Lang),
                        NORTALIN.Web.WebStatic.lang.translate("TimeStopping", sess.Lang) }, header);
                    table.rows.Add(row);

                    report.items.Add(new itemClass(table));

                    // Start and stop are shifted by the session's hour offset for display only.
                    // Every data query below uses the unshifted values.
                    report.rep_data = NORTALIN.Web.WebStatic.lang.translate("PeriodFrom", sess.Lang) + ' '
                                  + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang)
                                  + ' ' + NORTALIN.Web.WebStatic.lang.translate("PeriodTo", sess.Lang) + ' ' 
                                  + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang)
                                  + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = NORTALIN.Web.WebStatic.lang.translate("ShiftsReport", sess.Lang);
                }

                // This instance is replaced by each getReportData result before it is read.
                RepProbeg repProbeg = new RepProbeg();
                var obj = OM.getObject(obj_uid);
                // An unknown object adds nothing but returns the report, so a header created above
                // stays in place.
                if (obj == null)                
                    return report;

                var cell = new CSSStyle();
                cell.colspan = column_width.Count;
                cell.bg_color = "#D7E4F2";
                cell.font_size = "14";
                // The object name spans all nine columns. The same style object is then reused,
                // with a pink background, for the warning rows below.
                report.items[0].table.rows.Add(new TableRow(new List<string>() { obj.object_name }, cell));
                cell.font_size = "";

                if (obj.schedule == null)
                {
                    cell.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("No_assigned_shedule", sess.Lang) }, cell));
                    return report;
                }

                // A fixed "." separator lets values such as "10.5" parse the same way whatever the
                // server culture is.
                var NfmtInfo = new NumberFormatInfo();
                NfmtInfo.NumberDecimalSeparator = ".";

                // Each property is converted on its own, and an exception from a conversion leaves
                // that default unchanged without affecting the others.
                try { summerFuelCost = Convert.ToDouble(obj.ObjectProperties["objSummerFuelCost"], NfmtInfo); }
                catch { }
                try { winterConsumptionIncrease = Convert.ToInt32(obj.ObjectProperties["winterFuelConsumptionIncrease"], NfmtInfo); }
                catch { }
                try { beginWinterPeriod = Convert.ToInt32(obj.ObjectProperties["beginWinterPeriod"], NfmtInfo); }
                catch { }
                try { endWinterPeriod = Convert.ToInt32(obj.ObjectProperties["endWinterPeriod"], NfmtInfo); }
                catch { }
                try { fixedParkingConsumption = Convert.ToDouble(obj.ObjectProperties["objMotoHoursFuel"], NfmtInfo); }
                catch { }                

                // Without a GPS sensor the object gets a single warning row and no figures.
                Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                if (gps_sensor == null)
                {
                    cell.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("no_GPS", sess.Lang) }, cell));
                    return report;
                }
                // Colours are keyed by shift name, with index i picking the colour. Two shifts
                // with the same name share one entry, and the later one's colour wins.
                Hashtable hRowColors = new Hashtable();
                string[] colors = new string[3] { "#E1FFE1", "#C7E6FA", "#FADAC7" };
                // Empty shift slots stay null. Their workTime entry then stays null too, which the
                // totals loop uses to skip them.
                fmSchedule[] shifts = new fmSchedule[3];
                shifts[0] = obj.schedule.Shift1;
                shifts[1] = obj.schedule.Shift2;
                shifts[2] = obj.schedule.Shift3;

                WorkTime[] workTime = new WorkTime[3];

                // Engine-hour data is fetched once for the whole range and sliced per period by
                // getMotohours. When it is null, the engine-hours column is left blank in every
                // row.
                var moto_hours_sensor = obj.reports_manager.getSensor4Report("motohours");
                ApiRepDI api_moto_hours = null;
                if (moto_hours_sensor != null)
                {
                    api_moto_hours = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours" + ";dtz=" + sess.Time_zone.ToString());
                }

                // A null fuel sensor leaves the measured-consumption column blank.
                Fsensor fuelSensor = obj.reports_manager.getSensor4Report("fuel");

                List<shiftInfo> shifts_list = new List<shiftInfo>();
                // Sum of all shift period lengths. It is compared later with the full range to
                // decide whether an off-hours row is needed.
                TimeSpan total_shift_time = new TimeSpan();

                for (int i = 0; i < shifts.Length; i++)
                {
                    if (shifts[i] == null)
                        continue;

                    // Turns the shift's schedule into the concrete periods inside start..stop.
                    // Each period becomes one shiftInfo row.
                    List<ReportsManager.Periods> shift_periods = ReportsManager.getPeriodsFromSchedule(start, stop, shifts[i], false);
                    workTime[i] = new WorkTime();

                    hRowColors[shifts[i].name] = colors[i];
                    for (int g = 0; g < shift_periods.Count; ++g)
                    {
                        shiftInfo si = new shiftInfo();
                        si.shift = shifts[i];
                        si.start_time = shift_periods[g].begin;
                        si.end_time = shift_periods[g].end;
                        total_shift_time += (shift_periods[g].end - shift_periods[g].begin);
                        repProbeg = (RepProbeg)obj.reports_manager.getReportData(shift_periods[g].begin, shift_periods[g].end, "repprobeg", "repprobeg=0" + ";dtz=" + sess.Time_zone.ToString());
                        // When the mileage report has no Total, distance and times stay 0, so the
                        // norm consumption then comes only from engine hours.
                        if (repProbeg.Total != null)
                        {
                            si.Probeg = repProbeg.Total.probeg / 1000;

                            si.TimeDriving = repProbeg.Total.duration;
                            si.TimeStopping = repProbeg.Total.stop_duration;
                            workTime[i].Probeg += repProbeg.Total.probeg / 1000;
                            workTime[i].TimeDriving += repProbeg.Total.duration;
                            workTime[i].TimeStopping += repProbeg.Total.stop_duration;
                        }
                        // Distance is passed back multiplied by 1000. The month of the period
                        // start selects winter or summer norms using the configured winter months.
                        var moveConsumption = obj.reports_manager.moveConsumptionByNorma(si.Probeg*1000, shift_periods[g].begin.Month, summerFuelCost, winterConsumptionIncrease,
                            beginWinterPeriod, endWinterPeriod);
                        double idleHoursConsumption = 0;
                        if (api_moto_hours != null)
                        {
                            TimeSpan motohours = obj.reports_manager.getMotohours(shift_periods[g].begin, shift_periods[g].end, api_moto_hours);
                            si.MotoHours = (int)motohours.TotalSeconds;
                            workTime[i].MotoHours += (int)motohours.TotalSeconds;
                            // Idle time is engine hours minus driving time. For example, 5400 s of
                            // engine hours and 3600 s of driving give 1800 s, which is 0.5 h
                            // passed to idleConsumptionByNorma. If engine hours are below driving
                            // time, idle consumption stays 0.
                            if ((long)motohours.TotalSeconds >= si.TimeDriving)
                            {
                                TimeSpan fixedParking = new TimeSpan(0, 0, (int)(motohours.TotalSeconds - si.TimeDriving));
                                idleHoursConsumption = obj.reports_manager.idleConsumptionByNorma(fixedParking.TotalHours, fixedParkingConsumption);
                            }
                        }
                        si.TotalConsumptionByNorma = idleHoursConsumption + moveConsumption;
                        workTime[i].TotalConsumptionByNorma += idleHoursConsumption + moveConsumption;

                        // Measured consumption comes from the fuel sensor over the period. A null
                        // result leaves it at 0.
                        if (fuelSensor != null)
                        {                            
                            var foundVals = obj.reports_manager.getFuelConsumption(fuelSensor, shift_periods[g].begin, shift_periods[g].end, null, -1, false, sess.Time_zone);
                            if (foundVals != null)
                            {
                                si.TotalConsumption = foundVals.consumption;
                                workTime[i].TotalConsumption += foundVals.consumption;
                            }
                        }
                        shifts_list.Add(si);
                    }
                }
                // Periods of different shifts are interleaved chronologically. OrderBy is stable,
                // so periods with equal starts keep shift order.
                shifts_list = shifts_list.OrderBy(x => x.start_time).ToList();
                CSSStyle style = new CSSStyle();
                foreach (var t in shifts_list)
                {
                    // Each row takes its shift's colour from hRowColors.
                    style.bg_color = hRowColors[t.shift.name].ToString();
                    var trsh = new TableRow(new List<string>() { t.shift.name,
                    worker.GetCultureDateTime(t.start_time.AddHours(sess.Time_zone), sess.Lang),
                    worker.GetCultureDateTime(t.end_time.AddHours(sess.Time_zone), sess.Lang),
                    Math.Round(t.Probeg,1).ToString(),
                    (api_moto_hours!= null) ? NORTALIN.Web.WebStatic.ToStringTime((System.Int64)t.MotoHours, NORTALIN.Web.WebStatic.lang, sess.Lang) : "",
                    (fuelSensor != null) ? Math.Round(t.TotalConsumption, 1).ToString() : "",
                    Math.Round(t.TotalConsumptionByNorma, 1).ToString(),
                    NORTALIN.Web.WebStatic.ToStringTime((System.Int64)t.TimeDriving, NORTALIN.Web.WebStatic.lang, sess.Lang),
                    NORTALIN.Web.WebStatic.ToStringTime((System.Int64)t.TimeStopping, NORTALIN.Web.WebStatic.lang, sess.Lang)
                    }, style);

                    // Click payload: 'track', the object id, the unshifted period bounds in
                    // datePatt format, and the column count, each single-quoted and
                    // comma-separated.
                    trsh.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", 
                        obj_uid, 
                        t.start_time.ToString(NORTALIN.Web.WebStatic.datePatt), 
                        t.end_time.ToString(NORTALIN.Web.WebStatic.datePatt), 
                        column_width.Count);

                    report.items[0].table.rows.Add(trsh);                    
                }

                // Shift and off-hours total rows below are bold.
                style.font_bold = true;
                
                double totalProbeg = 0;
                int totalMotoHours = 0;
                int totalTimeDriving = 0;
                int totalTimeStopping = 0;
                double totalTotalConsumption = 0;
                double totalTotalConsumptionByNorma = 0;
                // Index i lines up workTime, shifts and colours, so the skipped null entries are
                // exactly the empty shift slots.
                for (int i = 0; i < workTime.Length; i++)
                {
                    if (workTime[i] == null)
                        continue;
                    style.bg_color = hRowColors[shifts[i].name].ToString();
                    // Eight cells for nine columns: the "InTotal" cell spans the begin and end
                    // columns via colspan 2.
                    TableRow tr = new TableRow(new List<string>() { shifts[i].name, NORTALIN.Web.WebStatic.lang.translate("InTotal", sess.Lang),
                    Math.Round(workTime[i].Probeg,1).ToString(), 
                    (api_moto_hours!= null) ? NORTALIN.Web.WebStatic.ToStringTime((System.Int64)workTime[i].MotoHours, NORTALIN.Web.WebStatic.lang, sess.Lang) : "", 
                    (fuelSensor != null) ? Math.Round(workTime[i].TotalConsumption, 1).ToString() : "",
                    Math.Round(workTime[i].TotalConsumptionByNorma, 1).ToString(),
                    NORTALIN.Web.WebStatic.ToStringTime((System.Int64)workTime[i].TimeDriving, NORTALIN.Web.WebStatic.lang, sess.Lang),
                    NORTALIN.Web.WebStatic.ToStringTime((System.Int64)workTime[i].TimeStopping, NORTALIN.Web.WebStatic.lang, sess.Lang)
                    }, style);

                    tr.cells[1].style.colspan = 2;
                    report.items[0].table.rows.Add(tr);

                    // Grand sums over shifts, used only to work out the off-hours remainder.
                    totalProbeg += workTime[i].Probeg;
                    totalMotoHours += workTime[i].MotoHours;
                    totalTotalConsumption += workTime[i].TotalConsumption;
                    totalTotalConsumptionByNorma += workTime[i].TotalConsumptionByNorma;
                    totalTimeDriving += workTime[i].TimeDriving;
                    totalTimeStopping += workTime[i].TimeStopping;
                }

                // The off-hours row appears when at least 60 s of the range lies outside shift
                // periods. Example: a 24 h range with two 8 h shifts leaves 8 h, so the row is
                // added.
                if ((stop - start).TotalSeconds - total_shift_time.TotalSeconds >= 60)
                {
                    // Whole-range mileage. Each off-hours figure is the whole value minus the
                    // shift sum, clamped at 0 when the shifts add up to more.
                    repProbeg = (RepProbeg)obj.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=1" + ";dtz=" + sess.Time_zone.ToString());
                    style.bg_color = "";
                    double rProbeg = 0;
                    int motoHours = 0;
                    int timeDriving = 0;
                    int timeStopping = 0;
                    double totalConsumption = 0;
                    if (repProbeg.Total != null)
                    {
                        rProbeg = repProbeg.Total.probeg / 1000 - totalProbeg;
                        if (rProbeg < 0)
                            rProbeg = 0;

                        timeDriving = repProbeg.Total.duration - totalTimeDriving;
                        if (timeDriving < 0)
                            timeDriving = 0;
                        timeStopping = repProbeg.Total.stop_duration - totalTimeStopping;
                        if (timeStopping < 0)
                            timeStopping = 0;
                    }

                    // Norm movement consumption for the remainder uses the month of the range
                    // start for the whole remainder.
                    var rMoveConsumption = obj.reports_manager.moveConsumptionByNorma(rProbeg * 1000, start.Month, summerFuelCost, 
                        winterConsumptionIncrease, beginWinterPeriod, endWinterPeriod);
                    double rIdleHoursConsumption = 0;
                    if (api_moto_hours != null)
                    {
                        // Engine hours for the whole range minus the shift sum, clamped at 0, then
                        // the same idle rule as for single periods.
                        motoHours = (int)obj.reports_manager.getMotohours(start, stop, api_moto_hours).TotalSeconds - totalMotoHours;
                        if (motoHours < 0)
                            motoHours = 0;
                        if (motoHours >= timeDriving)
                        {
                            TimeSpan rFixedParking = new TimeSpan(0, 0, (int)(motoHours - timeDriving));
                            rIdleHoursConsumption = obj.reports_manager.idleConsumptionByNorma(rFixedParking.TotalHours, fixedParkingConsumption);
                        }
                    }

                    double totalConsumptionByNorma = rIdleHoursConsumption + rMoveConsumption;

                    if (fuelSensor != null)
                    {
                        var foundFuelValues = obj.reports_manager.getFuelConsumption(fuelSensor, start, stop, null, -1, false, sess.Time_zone);
                        if (foundFuelValues != null)
                        {
                            // Whole-range measured fuel minus the shift sum, clamped at 0.
                            totalConsumption = foundFuelValues.consumption - totalTotalConsumption;
                            if (totalConsumption < 0)
                                totalConsumption = 0;
                        }
                    }

                    // Off-hours row with no background colour, laid out like the shift total rows.
                    TableRow tro = new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("OffHours", sess.Lang), NORTALIN.Web.WebStatic.lang.translate("InTotal", sess.Lang),
                        Math.Round(rProbeg,1).ToString(), 
                        (api_moto_hours!= null) ? NORTALIN.Web.WebStatic.ToStringTime((System.Int64)motoHours, NORTALIN.Web.WebStatic.lang, sess.Lang) : "",
                        (fuelSensor != null) ? Math.Round(totalConsumption, 1).ToString() : "",
                        Math.Round(totalConsumptionByNorma, 1).ToString(),
                        NORTALIN.Web.WebStatic.ToStringTime((System.Int64)timeDriving, NORTALIN.Web.WebStatic.lang, sess.Lang),
                        NORTALIN.Web.WebStatic.ToStringTime((System.Int64)timeStopping, NORTALIN.Web.WebStatic.lang, sess.Lang)
                        }, style);

                    tro.cells[1].style.colspan = 2;

                    report.items[0].table.rows.Add(tro);
                }

            }
            catch (Exception ex)
            {
                // Any exception is logged with the object id. Rows added before it stay in the
                // report, which is still returned.
                worker.AddError("getShiftsReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            // Runs after normal completion or a caught exception. The early returns inside the try
            // skip it.
            if (report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(column_width);
            }

            return report;
        }


    }
}
