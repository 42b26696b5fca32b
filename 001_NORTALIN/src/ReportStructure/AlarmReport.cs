/*
 * Builds one object's section of a violation report: zone-control, speed-limit and task alarms
 * come from the GPS track, drain and lost-connection periods come from each fuel sensor, and
 * lost-connection periods of the object itself are added when requested. A parseFromList overload
 * turns each source into a common alarmForAlarmReport entry. The entries are sorted by start time
 * and each becomes a row of the first table in the given Structure. The address comes from a GPS
 * fix or, for task alarms, from the task text. The header table and title are created only while
 * the Structure has no items, so repeated calls with the same Structure append one object after
 * another.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

using NORTALIN.Web;
using NORTALIN.Base;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Класс для построения отчета по нарушениям
    /// </summary>
    public class AlarmReport
    {
        /// <summary>
        /// класс с кратким описанием нарушения, применяется для построения этого отчета
        /// </summary>
        private class alarmForAlarmReport
        {
            /// <summary>
            /// Alarm period bounds as taken from the source record; they are shifted by the session
            /// time zone only when printed.
            /// </summary>
            public DateTime start;
            public DateTime stop;
            /// <summary>
            /// тип нарушения, заполняется в parseFromList()
            /// </summary>
            public alarmType atype = alarmType.unkhown;
            /// <summary>
            /// зона, датчик слива... - что нарушено. Для нарушений задачи - название задачи.
            /// </summary>
            public string name;
            /// <summary>
            /// Extra text: the drain value rounded to one decimal for drain alarms, the alarm text
            /// for task alarms, empty for the other types; for task alarms it is printed in the
            /// address column.
            /// </summary>
            public string addit_info = string.Empty;
            /// <summary>
            /// Each overload copies every source period into a new entry with the given type and
            /// name; a null or empty list gives an empty list, so callers can AddRange the result
            /// without checks.
            /// </summary>
            public static List<alarmForAlarmReport> parseFromList(List<ReportsManager.PeriodsWithDist> lst, alarmType atype, string name)
            {
                List<alarmForAlarmReport> res = new List<alarmForAlarmReport>();
                if ((lst == null) || (lst.Count == 0)) return res;
                foreach (ReportsManager.PeriodsWithDist li in lst)
                {
                    alarmForAlarmReport li2 = new alarmForAlarmReport();
                    li2.atype = atype;
                    li2.name = name;
                    li2.start = li.begin;
                    li2.stop = li.end;
                    res.Add(li2);
                }
                return res;
            }
            /// <summary>
            /// Same conversion for plain periods, used for speed-limit alarms and for
            /// lost-connection periods of fuel sensors and of the object.
            /// </summary>
            public static List<alarmForAlarmReport> parseFromList(List<ReportsManager.Periods> lst, alarmType atype, string name)
            {
                List<alarmForAlarmReport> res = new List<alarmForAlarmReport>();
                if ((lst == null) || (lst.Count == 0)) return res;
                foreach (ReportsManager.Periods li in lst)
                {
                    alarmForAlarmReport li2 = new alarmForAlarmReport();
                    li2.atype = atype;
                    li2.name = name;
                    li2.start = li.begin;
                    li2.stop = li.end;
                    res.Add(li2);
                }
                return res;
            }
            /// <summary>
            /// Drain records use start_dt/stop_dt and keep the value as text rounded to one decimal
            /// place, e.g. 12.34 becomes "12.3", with the decimal separator of the current culture.
            /// </summary>
            public static List<alarmForAlarmReport> parseFromList(List<ReportsManager.RefulDrain> lst, alarmType atype, string name)
            {
                List<alarmForAlarmReport> res = new List<alarmForAlarmReport>();
                if ((lst == null) || (lst.Count == 0)) return res;
                foreach (ReportsManager.RefulDrain li in lst)
                {
                    alarmForAlarmReport li2 = new alarmForAlarmReport();
                    li2.atype = atype;
                    li2.name = name;
                    li2.start = li.start_dt;
                    li2.stop = li.stop_dt;
                    li2.addit_info = Math.Round(li.value, 1).ToString();
                    res.Add(li2);
                }
                return res;
            }
            /// <summary>
            /// Task alarms take their bounds from the alarm's period and keep its text, which the
            /// report later shows instead of a looked-up address.
            /// </summary>
            public static List<alarmForAlarmReport> parseFromList(List<Reference.fmTaskAlarm> lst, alarmType atype, string name)
            {
                List<alarmForAlarmReport> res = new List<alarmForAlarmReport>();
                if ((lst == null) || (lst.Count == 0)) return res;
                foreach (Reference.fmTaskAlarm li in lst)
                {
                    alarmForAlarmReport li2 = new alarmForAlarmReport();
                    li2.atype = atype;
                    li2.name = name;
                    li2.start = li.period.begin;
                    li2.stop = li.period.end;
                    li2.addit_info = li.text;
                    res.Add(li2);
                }
                return res;
            }
            /// <summary>
            /// возвращает строковое описание типа (зона, слив, датчик связи, скорость)
            /// </summary>
            public string getTypeString()
            {
                // Returns a key for WebStatic.lang.translate rather than display text; an entry
                // still at alarmType.unkhown yields "ErrorUnknown".
                string res = "ErrorUnknown";
                switch (atype)
                {
                    case alarmType.drain: res = "Drain";  break;
                    case alarmType.dut_nodata: res = "DUTLooseConn"; break;
                    case alarmType.obj_nodata: res = "ObjectLooseConn"; break;
                    case alarmType.speed: res = "SpeedLimit"; break;
                    case alarmType.zone: res = "GeoZoneControl"; break;
                    case alarmType.task: res = "Task"; break;
                }
                return res;
            }
        }
        /// <summary>
        /// unkhown is only the field default, since every parseFromList call in getReport passes
        /// one of the other values.
        /// </summary>
        private enum alarmType { unkhown, zone, speed, drain, dut_nodata, obj_nodata, task } // типы нарушений, по которым собирается отчет
        /// <summary>
        /// Appends the rows for object obj_uid over start..stop to report and returns the same
        /// instance. min_duration_minutes drops shorter lost-connection periods, show_connect_loose
        /// adds the object's own lost-connection periods, and showOnlyWithAlarms suppresses the
        /// name and "no violations" rows for an object without alarms. An unknown object adds no
        /// rows; any exception is logged with obj_uid and the partly filled report is still
        /// returned.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, int min_duration_minutes, bool show_connect_loose, Structure report, ObjectsManager OM, bool showOnlyWithAlarms=false)
        {
            // Widths of the five columns (name, type, begin, end, address), 820 in total; the sum
            // becomes the header cell width and the list is applied to the first table in finally.
            List<int> columnwidths = new List<int>() { 170, 120, 140, 140, 250 };
            try
            {
                FObject obj = OM.getObject(obj_uid);
                if (obj == null)
                    return report;
                int full_width = 0;
                foreach (int i in columnwidths) full_width += i; // полная ширина отчета
                // Address lookup client for the session's company and language, used below for
                // each alarm that has a GPS fix.
                FMAclient FMAcli = new FMAclient(worker, sess.Current_company, sess.Lang);
                // Only a call on an empty Structure builds the header row and period text; the
                // bounds are shown shifted by sess.Time_zone hours, e.g. start 09:00 with
                // Time_zone 3 prints 12:00.
                if (report.items.Count == 0)
                {
                    Table header_tbl = new Table();
                    header_tbl.style.font_color = "#4c4c4c";
                    header_tbl.header = 1;
                    CSSStyle header_cell_st = new CSSStyle();
                    header_cell_st.font_color = "#4c4c4c";
                    header_cell_st.font_bold = true;
                    header_cell_st.width = full_width;
                    TableRow head_row = new TableRow(new List<string>() { WebStatic.lang.translate("Nazvanie", sess.Lang), WebStatic.lang.translate("Type", sess.Lang),
                        WebStatic.lang.translate("BeginTime", sess.Lang), WebStatic.lang.translate("EndTime", sess.Lang), WebStatic.lang.translate("Address", sess.Lang)},
                    header_cell_st
                    );
                    header_tbl.rows.Add(head_row);
                    report.items.Add(new itemClass(header_tbl));
                    report.rep_data =
                        WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
                        " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) +
                        Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("AlarmReport", sess.Lang);
                }

                // Replaced by the loaded track only when the object has a GPS sensor; geozone,
                // speed and task checks below run only when the track has coordinates.
                NORTALIN.Web.ApiTrack track_info = new NORTALIN.Web.ApiTrack();
                Sensors.Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                // Style of the object name row, spanning all five columns.
                CSSStyle obj_style = new CSSStyle();
                obj_style.colspan = columnwidths.Count;
                obj_style.bg_color = "#D7E4F2";
                obj_style.font_size = "14";
                string state_number = obj.getObjectProperty("state_number");
                // Wraps a non-empty state number in parentheses so it can be appended to the
                // object name, e.g. "A123" gives " (A123)".
                if (!string.IsNullOrEmpty(state_number)) state_number = " (" + state_number + ")";
                if (gps_sensor != null)
                {
                    track_info = (NORTALIN.Web.ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                }
                List<alarmForAlarmReport> alarms = new List<alarmForAlarmReport>();
                if ((track_info != null) && (track_info.coords.Count > 0))
                {
                    // получить срез по зонам контроля
                    List<NORTALIN.geoZones.fmGeoZoneControl> gzc = NORTALIN.Web.WebStatic.getGeoZonesControlByObjectId(worker, obj.oid);
                    // Each geozone control checks the whole track and yields the periods it was
                    // violated, reported under the control's name.
                    for (int i = 0; i < gzc.Count; i++)
                    {
                        List<ReportsManager.PeriodsWithDist> pds = gzc[i].getZoneAlarms(worker, track_info);
                        alarms.AddRange( alarmForAlarmReport.parseFromList(pds, alarmType.zone, gzc[i].Name));
                    }

                    List<NORTALIN.SpeedLimit.fmSpeedLimit> speedLimitReport = NORTALIN.Web.WebStatic.getSpeedLimitListByObject(worker, obj.oid);
                    for (int i = 0; i < speedLimitReport.Count; i++)
                    {
                        List<ReportsManager.Periods> speed_periods = speedLimitReport[i].getAlarmsPeriods(worker, track_info);
                        alarms.AddRange(alarmForAlarmReport.parseFromList(speed_periods, alarmType.speed, speedLimitReport[i].Name));
                    }

                    // Tasks of the object within the period; a task is skipped when its visit has
                    // no real begin or end, so none of its alarms are reported.
                    List<Reference.fmTask> tasks = Reference.fmTask.getTasksOnPeriodByObjectId(worker, obj_uid, start, stop);
                    for (int i = 0; i < tasks.Count; i++)
                    {
                        Reference.fmTaskVisit tv = tasks[i].getPostAlarms(worker, track_info.coords, obj, sess.Lang);
                        if ((tv.realBegin == DateTime.MinValue) || (tv.realEnd == DateTime.MinValue)) continue; // если нет реальных времен выполнения задачи - исключить её из обработки
                        alarms.AddRange(alarmForAlarmReport.parseFromList(tv.alarms,  alarmType.task, tasks[i].Name));
                    }
                }

                List<Sensors.Fsensor> fuel_sensors = obj.reports_manager.getSensorList4Report("fuel");
                // Minimum stop length in seconds for the stops request: the property min_stop_time
                // in minutes times 60, e.g. 5 gives 300; if reading or converting it throws, the
                // default 180 is kept.
                int fuelStopSecondMinLimit = 180;
                try
                {
                    fuelStopSecondMinLimit = Convert.ToInt32(obj.ObjectProperties["min_stop_time"])*60;
                }
                catch { };
                // Stops and both motohours series are loaded lazily at the first fuel sensor that
                // needs them and reused for every later sensor; they stay null when the related
                // sensor is missing or every fuel sensor is skipped by isFuelDRT.
                NORTALIN.Web.ApiStops stops = null;
                Sensors.Fsensor motohours_sensor = obj.reports_manager.getSensor4Report("motohours");
                NORTALIN.Web.ApiRepDI mh_api1 = null;
                NORTALIN.Web.ApiRepDI mh_api2 = null;

                Sensors.Fsensor addequip_sensor = obj.reports_manager.getSensor4Report("addequip");

                for (int i = 0; i < fuel_sensors.Count; i++)
                {
                    // Sensors for which isFuelDRT returns true get neither drain nor
                    // lost-connection alarms.
                    if (fuel_sensors[i].isFuelDRT()) continue;
                    if ((stops == null) && (gps_sensor != null))
                        stops = (NORTALIN.Web.ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + fuelStopSecondMinLimit.ToString());
                    if ((mh_api1 == null) && (motohours_sensor != null))
                    {
                        mh_api1 = (NORTALIN.Web.ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());
                    }
                    // The second motohours series is requested for the additional-equipment sensor
                    // and passed to getDrains as its last argument.
                    if ((mh_api2 == null) && (addequip_sensor != null)) mh_api2 = (NORTALIN.Web.ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), addequip_sensor);
                    // This sensor's fuel graph is passed to getDrains together with the shared
                    // motohours, track and stops data to find its drain periods.
                    NORTALIN.Web.ApiParamValues pv = (NORTALIN.Web.ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph","graph;dtz="+sess.Time_zone.ToString(), fuel_sensors[i]);
                    List<ReportsManager.RefulDrain> drain_info = obj.reports_manager.getDrains(fuel_sensors[i], pv, mh_api1, track_info, stops, mh_api2);
                    alarms.AddRange(alarmForAlarmReport.parseFromList(drain_info, alarmType.drain, fuel_sensors[i].SensorName));
                    // Lost-connection periods are filtered by a minimum of min_duration_minutes*60
                    // seconds (10 minutes gives 600); a failure here is swallowed, so the drains
                    // already added for this sensor stay in the report.
                    try
                    {
                        List<ReportsManager.Periods> loose_periods = (List<ReportsManager.Periods>)fuel_sensors[i].GetSensorData(start, stop, "loose_connect");
                        loose_periods = ReportsManager.Periods.filterByDuration(loose_periods, min_duration_minutes * 60);
                        alarms.AddRange(alarmForAlarmReport.parseFromList(loose_periods, alarmType.dut_nodata, fuel_sensors[i].SensorName));
                    }
                    catch { }
                }
                // Lost-connection periods of the object itself, with an empty name since they
                // belong to no zone or sensor.
                if (show_connect_loose)
                {
                    List<ReportsManager.Periods> loose_periods = WebStatic.getObjectLooseConnectionPeriods(worker, obj.oid, start, stop, min_duration_minutes);
                    alarms.AddRange(alarmForAlarmReport.parseFromList(loose_periods, alarmType.obj_nodata,""));
                }
                // With no alarms the object gets its name row and a green "no violations" row, or
                // nothing at all when showOnlyWithAlarms is set.
                if (alarms.Count == 0)
                {
                    if (!showOnlyWithAlarms)
                    {
                    report.items[0].table.rows.Add(new TableRow(new List<string> { obj.object_name + state_number }, obj_style));
                    obj_style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                    report.items[0].table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoViolation", sess.Lang) }, obj_style)); // нет нарушений
                    }
                    return report;
                }
                else
                {
                    report.items[0].table.rows.Add(new TableRow(new List<string> { obj.object_name + state_number }, obj_style));
                    // OrderBy is stable, so alarms with equal start keep their collection order:
                    // zones, speeds, tasks, then per-sensor drains and lost connections, then the
                    // object's lost connections.
                    alarms = (from x in alarms orderby x.start select x).ToList(); // список нарушений, сортированный по дате начала
                    foreach (alarmForAlarmReport li in alarms)
                    {
                        // получить адрес отклонения
                        NORTALIN.Sensors.GPSinfo dev_state = null;
                        string addrs = "";
                            // For an object lost connection the address comes from the last fix
                            // before the gap (prevgpsinfo), for other non-task alarms from the
                            // first fix in the period (firstgpsinfo); without a GPS sensor or fix
                            // it stays empty and NoData is printed.
                            if (li.atype != alarmType.task)
                            {
                                if (gps_sensor != null)
                                {
                                    if (li.atype == alarmType.obj_nodata)
                                        dev_state = (Sensors.GPSinfo)obj.reports_manager.getReportData(li.start, li.stop, "prevgpsinfo", "prevgpsinfo", gps_sensor);
                                    else
                                        dev_state = (Sensors.GPSinfo)obj.reports_manager.getReportData(li.start, li.stop, "firstgpsinfo", "firstgpsinfo", gps_sensor);
                                }
                                if (dev_state != null)
                                {
                                    addrs = FMAcli.getAddress(dev_state.lat, dev_state.lon);
                                }
                            }
                            else // задача
                            {
                                // Task alarms carry their text instead of a coordinate, so it is
                                // shown in the address column.
                                addrs = li.addit_info;
                            }
                            // Begin and end are shifted by sess.Time_zone hours, like the header
                            // period.
                            TableRow cur_row = new TableRow(new List<string> { li.name, WebStatic.lang.translate(li.getTypeString(), sess.Lang), worker.GetCultureDateTime(li.start.AddHours(sess.Time_zone), sess.Lang), 
                            worker.GetCultureDateTime(li.stop.AddHours(sess.Time_zone), sess.Lang), String.IsNullOrEmpty(addrs) ? WebStatic.lang.translate("NoData", sess.Lang) : addrs },
                            new CSSStyle()
                            );
                        // Rows other than object lost-connection rows get click data for opening
                        // the track of the alarm period: object id, start and stop in
                        // WebStatic.datePatt, and the column count.
                        if (li.atype != alarmType.obj_nodata)
                            cur_row.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj.oid, 
                                li.start.ToString(WebStatic.datePatt), li.stop.ToString(WebStatic.datePatt), columnwidths.Count);
                        report.items[0].table.rows.Add(cur_row);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the object id and the partly built report is still
                // returned.
                worker.AddError("getAlarmReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            finally
            {
                // Widths are applied to the first table whenever it exists, also after the early
                // return or an exception.
                if (report.items.Count>0)
                {
                    report.items[0].table.setWidthToCells(columnwidths);
                }
            }
            return report;
        }
    }
}
