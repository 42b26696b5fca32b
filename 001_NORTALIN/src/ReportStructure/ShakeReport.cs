/*
 * Builds one object's row of a driving-quality table and appends it to a report shared across
 * calls. The first call on an empty report adds a two-row header, the period text and the title;
 * later calls reuse that table. For the object it gathers mileage and moving time from the mileage
 * report, and seconds in speed-limit alarm from the track. It counts hard braking, sharp
 * acceleration and lateral acceleration from either three counter sensors or the shake sensors.
 * Counts are scaled per 100 km and combined with the alarm share into one quality score; objects
 * lacking sensors or movement get a single pink message row instead.
 */
using System;
using System.Collections.Generic;
using NORTALIN.Sensors;
using NORTALIN.Base;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    public class ShakeReport
    {
        /// <summary>
        /// Returns the same report that was passed in, so callers can run it per object against one
        /// Structure. Any exception is logged with the object uid, and the partly filled report is
        /// still returned.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM)
        {
            // Widths of the seven data columns: object, mileage, alarm percent, the three per-100
            // km counts and quality. Their sum, 915, becomes the table width.
            List<int> widths = new List<int> { 175, 75, 140, 120, 130, 130, 145 };
            try
            {
                //prepare header
                int all_width = 0;
                foreach (int w in widths)
                    all_width += w;
                // The header is built only while the report has no items. In a multi-object run
                // only the first call creates the table, and every later call finds it at
                // items[0].
                if (report.items.Count == 0)
                {
                    Table table = new Table();
                    table.width = all_width.ToString();
                    CSSStyle ths = new CSSStyle();
                    table.style.font_color = "#4c4c4c";
                    ths.font_color = "#4c4c4c";
                    ths.font_bold = true;
                    table.header = 2;
                    ths.width = all_width;
                    TableRow tr = new TableRow(new List<string> { WebStatic.lang.translate("Object", sess.Lang), WebStatic.lang.translate("Mileage", sess.Lang), WebStatic.lang.translate("SpeedAlarmTime", sess.Lang), WebStatic.lang.translate("SensorEventOn100km", sess.Lang), WebStatic.lang.translate("BalancedQuality", sess.Lang) }, ths);
                    // Cells 0, 1, 2 and 4 span both header rows and cell 3 spans three columns.
                    // The five top cells therefore cover seven columns, and the three cells of the
                    // second row sit under cell 3.
                    tr.cells[0].style.rowspan = 2;
                    tr.cells[1].style.rowspan = 2;
                    tr.cells[2].style.rowspan = 2;
                    tr.cells[4].style.rowspan = 2;
                    tr.cells[3].style.colspan = 3;
                    table.rows.Add(tr);
                    TableRow tr2 = new TableRow(new List<string> { WebStatic.lang.translate("HeavyBrakings", sess.Lang), WebStatic.lang.translate("SharpAccelerations", sess.Lang), WebStatic.lang.translate("LateralAccelerations", sess.Lang) }, ths);
                    table.rows.Add(tr2);
                    report.items.Add(new itemClass(table));
                    // Start and stop are shifted by the session's hour offset before formatting,
                    // and the offset text is appended after the period.
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("ShakeReport", sess.Lang);
                }
                FObject obj = OM.getObject(obj_uid);
                if (obj == null) return report;
                CSSStyle ts = new CSSStyle();
                Fsensor send_sensor = obj.reports_manager.getSensor4Report("cnt_acc");
                Fsensor pull_sensor = obj.reports_manager.getSensor4Report("cnt_brake");
                Fsensor lat = obj.reports_manager.getSensor4Report("cnt_acc_y");
                bool haveLateral = false;
                // Any one of the three counter sensors switches the object to counter mode, in
                // which the shake sensor list is not used for counting.
                if (send_sensor != null || pull_sensor != null || lat != null) haveLateral = true;
                List<Fsensor> sensorsList = obj.reports_manager.getSensorList4Report("shake");
                // With neither shake sensors nor counter sensors there is nothing to count. The
                // message cell spans six columns so that, with the name cell, the row covers all
                // seven.
                if ((sensorsList == null || sensorsList.Count == 0) && !haveLateral)
                {
                    TableRow noSensor = new TableRow(new List<string> { obj.object_name, WebStatic.lang.translate("NoShakeSensor", sess.Lang) }, ts);
                    noSensor.cells[1].style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    noSensor.cells[1].style.colspan = 6;
                    report.items[0].table.rows.Add(noSensor);
                    return report;
                }
                //делаем отчет Shake
                double alarmTime = 0;
                int moveTime = 0;
                double mileage = 0;
                // Without a gps sensor, moving time stays zero, which leads to the no-movement row
                // below.
                Fsensor gps = obj.reports_manager.getSensor4Report("gps");
                if (gps != null)
                {
                    RepProbeg rp = (RepProbeg)obj.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone.ToString());
                    if (rp != null)
                    {
                        mileage = rp.Total.probeg;
                        moveTime = rp.Total.duration;
                    }
                    List<SpeedLimit.fmSpeedLimit> speedLimitList = WebStatic.getSpeedLimitListByObject(worker, obj.oid);
                    if (speedLimitList.Count > 0)
                    {
                        ApiTrack at = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                        if (at != null && at.coords != null && at.coords.Count > 0)
                        {
                            // Each speed limit scans the whole track separately, and its alarm
                            // seconds are added to the same total.
                            for (int sli = 0; sli < speedLimitList.Count; sli++)
                            {
                                DateTime alarmTimeBegin = DateTime.MinValue;
                                for (int i = 0; i < at.coords.Count; i++)
                                {
                                    TrackPoint tp = at.coords[i];
                                    // A run of alarming points opens at the first alarming point
                                    // and closes at the last alarming point, not the first normal
                                    // one. For example, alarms at 10:00:00 and 10:00:30 followed
                                    // by a normal point at 10:01:00 add 30 seconds.
                                    if (speedLimitList[sli].IsAlarm(worker, tp.lat, tp.lon, (int)tp.speed))
                                    {
                                        if (alarmTimeBegin == DateTime.MinValue)
                                        {
                                            alarmTimeBegin = tp.dt;
                                        }
                                    }
                                    else
                                    {
                                        if (alarmTimeBegin != DateTime.MinValue)
                                        {
                                            // i is at least 1 here, because alarmTimeBegin can
                                            // only have been set by an earlier point.
                                            alarmTime += (at.coords[i - 1].dt - alarmTimeBegin).TotalSeconds;
                                            alarmTimeBegin = DateTime.MinValue;
                                        }
                                    }
                                }
                                // A run still open when the track ends is closed at the final
                                // point.
                                if (alarmTimeBegin != DateTime.MinValue)
                                {
                                    alarmTime += (at.coords[at.coords.Count - 1].dt - alarmTimeBegin).TotalSeconds;
                                }
                            }
                        }
                    }
                }
                double alarmPercent = 0;
                // Zero moving time would make the alarm percentage divide by zero, so such objects
                // get a message row and no figures.
                if (moveTime == 0)
                {
                    TableRow noSensor = new TableRow(new List<string> { obj.object_name, WebStatic.lang.translate("NoMove", sess.Lang) }, ts);
                    noSensor.cells[1].style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    noSensor.cells[1].style.colspan = 6;
                    report.items[0].table.rows.Add(noSensor);
                    return report;
                }
                // Alarm seconds as a percentage of moveTime, to one decimal; 90 over a moveTime of
                // 1800 gives 5.0.
                alarmPercent = Math.Round((double)alarmTime / (double)moveTime * 100.0, 1);
                int break_cnt = 0;
                int acc_cnt = 0;
                int lat_cnt = 0;
                if (!haveLateral)
                {
                    if (sensorsList != null) foreach (Fsensor sensor in sensorsList)
                        {
                            //выборка данных
                            ApiParamValues res = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", sensor);
                            if (res == null)
                            {
                                continue;
                            }
                            if (res.result == "Empty data")
                            {
                                continue;
                            }
                            // Codes 1, 2 and 3 are counted as braking, acceleration and lateral
                            // events only when the value changes from the previous sample. last is
                            // reset per sensor and starts at 0, so the series 1, 1, 0, 1, 2 gives
                            // two brakings and one acceleration.
                            double last = 0;
                            foreach (ValuePoint vp in res.vals)
                            {
                                if (last != vp.val)
                                {
                                    if (vp.val == 1) break_cnt++;
                                    if (vp.val == 2) acc_cnt++;
                                    if (vp.val == 3) lat_cnt++;
                                }
                                last = vp.val;
                            }
                        }
                }
                else
                {
                    if (send_sensor != null)
                    {
                        ApiParamValues res = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", send_sensor);
                        if (res != null)
                            if (res.result != "Empty data")
                            {
                                // Counter sensors are summed value by value (each truncated to
                                // int), not edge-detected; send_sensor feeds accelerations and
                                // pull_sensor feeds brakings.
                                foreach (ValuePoint vp in res.vals)
                                {
                                    acc_cnt += (int)vp.val;
                                }
                            }
                    }
                    if (pull_sensor != null)
                    {
                        ApiParamValues res = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", pull_sensor);
                        if (res != null)
                            if (res.result != "Empty data")
                            {
                                foreach (ValuePoint vp in res.vals)
                                {
                                    break_cnt += (int)vp.val;
                                }
                            }
                    }
                    if (lat != null)
                    {
                        ApiParamValues res = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", lat);
                        if (res != null)
                            if (res.result != "Empty data")
                            {
                                foreach (ValuePoint vp in res.vals)
                                {
                                    lat_cnt += (int)vp.val;
                                }
                            }
                    }
                }
                double breakPerHundredKm = 0;
                double latPerHundredKm = 0;
                double sendPerHundredKm = 0;
                // Mileage divided by 1000 gives kilometres; the per-100 km rates stay 0 unless
                // that is positive. For example, 3 brakings over a mileage of 150000 give 150 km
                // and 3 × 100 / 150 = 2.
                if (mileage / 1000.0 > 0)
                {
                    breakPerHundredKm = Math.Round((double)break_cnt * 100.0 / (mileage / 1000.0), 2);
                    latPerHundredKm = Math.Round((double)lat_cnt / (mileage / 1000.0) * 100.0, 2);
                    sendPerHundredKm = Math.Round((double)acc_cnt / (mileage / 1000.0) * 100.0, 2);
                }

                double procnt_2 = Math.Round((double)alarmTime / (double)moveTime * 100.0, 1);
                if (moveTime == 0) procnt_2 = 0;
                // Quality starts at 100, loses one point per event per 100 km, and is then scaled
                // by the share of time outside alarm. Rates of 2, 1 and 1 with 5 % alarm give (100
                // − 4) × 95 / 100 = 91.2; negative results are floored at 0.
                double equality = Math.Round((100 - (double)breakPerHundredKm - (double)latPerHundredKm - (double)sendPerHundredKm) * (100 - (double)procnt_2) / 100.0, 2);
                if (equality < 0) equality = 0;
                // Seven cells in header order, with mileage in km to one decimal.
                TableRow tr_new = new TableRow(new List<string> { obj.object_name, Math.Round(mileage / 1000.0, 1).ToString(), Math.Round(alarmPercent, 2).ToString(), breakPerHundredKm.ToString(), sendPerHundredKm.ToString(), latPerHundredKm.ToString(), equality.ToString() }, new CSSStyle());
                report.items[0].table.rows.Add(tr_new);
            }
            catch (Exception ex)
            {
                worker.AddError("getShakeReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            // Column widths are applied after both normal completion and a caught exception, but
            // not on the early returns above.
            if (report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(widths);
            }
            return report;
        }
    }
}
