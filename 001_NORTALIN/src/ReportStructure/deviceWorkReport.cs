/*
 * Builds the device-work report: for one object it finds periods when the GPS, GSM or external
 * power sensor reported no signal. These are listed with times, duration and address in a table
 * shared across calls. getAlarms scans a sensor's value series for runs at or below a threshold
 * that last long enough. getReport runs it for each available sensor and appends an object-name
 * row, one row per alarm and a totals row. The first call on an empty report also creates the
 * table header and the report period and title.
 */
using System;
using NORTALIN.Sensors;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    public class DeviceWorkReport
    {
        /// <summary>
        /// One detected loss interval: the translation key of its kind, UTC start and stop, and a
        /// position that stays 0/0 when none was found.
        /// </summary>
        public class deviceWorkAlarmInfo
        {
            public string alrm_type;
            public DateTime start;
            public DateTime stop;
            public double lat = 0;
            public double lon = 0;
        }

        /// <summary>
        /// Scans data.vals in order, which must be sorted by time. A run starts at the first value
        /// &lt;= alarm_value and ends at the first later value above it; that later point's time is
        /// the stop. Example with threshold 0 and min_duration 60: values 1 at 10:00, 0 at 10:01, 0
        /// at 10:03 and 1 at 10:04 give one alarm 10:01 to 10:04 (180 s). Null or empty data gives
        /// an empty list.
        /// </summary>
        public static List<deviceWorkAlarmInfo> getAlarms(FMWork worker, NORTALIN.Base.FObject obj, ApiParamValues data, string alarm_type, int min_duration, double alarm_value)
        {
            List<deviceWorkAlarmInfo> infos = new List<deviceWorkAlarmInfo>();
            if (data == null || data.vals.Count == 0)
                return infos;
            // DateTime.MinValue marks that no run is currently open.
            DateTime begin = DateTime.MinValue;
            foreach (ValuePoint vp in data.vals)
            {
                if (vp.val <= alarm_value)
                {
                    if (begin == DateTime.MinValue)
                        begin = vp.time;
                }
                else
                {
                    if (begin != DateTime.MinValue)
                    {
                        int diff = (int)(vp.time - begin).TotalSeconds;
                        // A closed run is kept when it lasts at least min_duration seconds;
                        // shorter runs are dropped silently.
                        if (diff >= min_duration)
                        {
                            deviceWorkAlarmInfo newInfo = new deviceWorkAlarmInfo();
                            newInfo.alrm_type = alarm_type;
                            newInfo.start = begin;
                            newInfo.stop = vp.time;
                            // Position comes from the GPS lookup for the interval; without one the
                            // alarm keeps lat/lon 0.
                            GPSinfo gps = (GPSinfo)obj.reports_manager.getReportData(newInfo.start, newInfo.stop, "prevgpsinfo", "prevgpsinfo");
                            if (gps != null)
                            {
                                newInfo.lat = gps.lat;
                                newInfo.lon = gps.lon;
                            }
                            infos.Add(newInfo);
                        }
                        begin = DateTime.MinValue;
                    }
                }
            }
            // A run still open at the end of the data is closed at the last sample. Here it must
            // last strictly longer than min_duration, unlike a run closed inside the data.
            if (begin != DateTime.MinValue)
            {
                int diff = (int)(data.vals[data.vals.Count - 1].time - begin).TotalSeconds;
                if (diff > min_duration)
                {
                    deviceWorkAlarmInfo newInfo = new deviceWorkAlarmInfo();
                    newInfo.alrm_type = alarm_type;
                    newInfo.start = begin;
                    newInfo.stop = data.vals[data.vals.Count - 1].time;
                    GPSinfo gps = (GPSinfo)obj.reports_manager.getReportData(newInfo.start, newInfo.stop, "prevgpsinfo", "prevgpsinfo");
                    if (gps != null)
                    {
                        newInfo.lat = gps.lat;
                        newInfo.lon = gps.lon;
                    }
                    infos.Add(newInfo);
                }
                begin = DateTime.MinValue;
            }
            return infos;
        }

        /// <summary>
        /// Appends one object's alarms to report and returns it; a missing object or no alarms
        /// leaves report unchanged. A negative minimum duration turns that sensor's check off, and
        /// each sensor counts as lost while its value is 0 or below. When report.items is not
        /// empty, item 0 must already hold the table this method builds, because rows are added to
        /// it directly. Exceptions are logged and the partly filled report is returned.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, NORTALIN.Base.fmSession sess, Structure report, ObjectsManager OM, int min_gps_durat, int min_pwr_durat, int min_gsm_durat, bool show_no_data)
        {
            try
            {
                NORTALIN.Base.FObject obj = OM.getObject(obj_uid);
                if (obj == null)
                    return report;
                // Five column widths matching the five header cells; their sum, 870, is the header
                // row width.
                List<int> colWidth = new List<int>() { 200, 150, 150, 120, 250 };
                int allWidth = 0;
                foreach (int col in colWidth)
                    allWidth += col;
                NORTALIN.Base.FMAclient aclient = new NORTALIN.Base.FMAclient(worker, sess.Current_company, sess.Lang);
                Sensors.Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                Sensors.Fsensor pwr_sensor = obj.reports_manager.getSensor4Report("extpwr");
                Sensors.Fsensor gsm_sensor = obj.reports_manager.getSensor4Report("gsm");

                List<deviceWorkAlarmInfo> infos = new List<deviceWorkAlarmInfo>();
                int gps_count = 0, gsm_count = 0, pwr_count = 0;
                if (gps_sensor != null && min_gps_durat >= 0)
                {
                    ApiParamValues gps_data = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph", gps_sensor);
                    List<deviceWorkAlarmInfo> gps_infos = getAlarms(worker, obj, gps_data, "gps_loose", min_gps_durat, 0);
                    gps_count = gps_infos.Count;
                    infos.AddRange(gps_infos);
                }
                if (gsm_sensor != null && min_gsm_durat >= 0)
                {
                    ApiParamValues gsm_data = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph", gsm_sensor);
                    List<deviceWorkAlarmInfo> gsm_infos = getAlarms(worker, obj, gsm_data, "gsm_loose", min_gsm_durat, 0);
                    gsm_count = gsm_infos.Count;
                    infos.AddRange(gsm_infos);
                }
                if (pwr_sensor != null && min_pwr_durat >= 0)
                {
                    ApiParamValues pwr_data = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph", pwr_sensor);
                    List<deviceWorkAlarmInfo> pwr_infos = getAlarms(worker, obj, pwr_data, "ext_pwr_loose", min_pwr_durat, 0);
                    pwr_count = pwr_infos.Count;
                    infos.AddRange(pwr_infos);
                }
                if (show_no_data)
                {
                    int time_idle = 300;
                    string time_idle_str = obj.getObjectProperty("time_idle");
                    if (!string.IsNullOrEmpty(time_idle_str))
                    {
                        time_idle = Convert.ToInt32(time_idle_str);
                    }
                }
                // Nothing, not even the object-name row, is written for an object without alarms.
                if (infos.Count > 0)
                {
                    //Создаю стиль для строки с именем объекта
                    CSSStyle objsStyle = new CSSStyle();
                    objsStyle.colspan = colWidth.Count;
                    objsStyle.bg_color = "#D7E4F2";
                    objsStyle.font_size = "14";
                    // Alarms from the three sensors are merged into one list in start order.
                    infos = (from x in infos orderby x.start select x).ToList();
                    // Only the first object processed into an empty report creates the header and
                    // the period and title text; later objects reuse them.
                    if (report.items.Count == 0)
                    {
                        Table table = new Table();
                        table.style.font_color = "#4c4c4c";//в шапке таблицы
                        table.header = 1;

                        CSSStyle rowStyle = new CSSStyle();
                        rowStyle.font_color = "#4c4c4c";
                        rowStyle.font_bold = true;
                        rowStyle.width = allWidth;

                        TableRow mainRow = new TableRow(new List<string>() {
                    NORTALIN.Web.WebStatic.lang.translate("ViolationName",sess.Lang),
                    NORTALIN.Web.WebStatic.lang.translate("BeginTime",sess.Lang),
                    NORTALIN.Web.WebStatic.lang.translate("EndTime",sess.Lang),
                    NORTALIN.Web.WebStatic.lang.translate("Duration",sess.Lang),
                    NORTALIN.Web.WebStatic.lang.translate("Address",sess.Lang)}, rowStyle);

                        table.rows.Add(mainRow);
                        report.items.Add(new NORTALIN.ReportStructure.itemClass(table));

                        report.rep_data = NORTALIN.Web.WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " +
                            worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + NORTALIN.Web.WebStatic.lang.translate("PeriodTo", sess.Lang) +
                            " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                        report.rep_name = NORTALIN.Web.WebStatic.lang.translate("DeviceWorkReport", sess.Lang);
                    }

                    // Object-name row spanning all five columns, so each object's alarms are
                    // grouped under it.
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { obj.object_name }, objsStyle));
                    foreach (var info in infos)
                    {
                        // Times are shifted from UTC to the session's timezone for display;
                        // duration is the stop-start difference in whole seconds.
                        TableRow row = new TableRow(new List<string>() {
                            NORTALIN.Web.WebStatic.lang.translate(info.alrm_type, sess.Lang),
                            worker.GetCultureDateTime(info.start.AddHours(sess.Time_zone), sess.Lang),
                            worker.GetCultureDateTime(info.stop.AddHours(sess.Time_zone), sess.Lang),
                            WebStatic.ToStringTime(Convert.ToInt64((info.stop - info.start).TotalSeconds), sess.Lang),
                            info.lat > 0 ? aclient.getAddress(info.lat,info.lon) : "" }, new CSSStyle());
                        // Only a positive latitude counts as a known position, so alarms left at
                        // the default 0 get no address and no click data.
                        if (info.lat > 0)
                            row.clickData = string.Format("'parking','{0}','{1}','{2}','{3}'",
                                obj_uid, Math.Round(info.lon, 5).ToString("0.000000",
                                new System.Globalization.CultureInfo("en-US")),
                                Math.Round(info.lat, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")),colWidth.Count);
                        report.items[0].table.rows.Add(row);
                    }
                    // Totals row lists only the sensor kinds that produced alarms, for example "In
                    // total: gps_loose: 2; ext_pwr_loose: 1;" before translation.
                    if (gps_count > 0 || pwr_count > 0 || gsm_count > 0)
                    {
                        CSSStyle totalStyle = new CSSStyle();
                        totalStyle.font_bold = true;
                        string totaltext = WebStatic.lang.translate("InTotal", sess.Lang) + ":";
                        if (gps_count > 0)
                            totaltext += string.Format(" {0}: {1};", WebStatic.lang.translate("gps_loose", sess.Lang), gps_count);
                        if (gsm_count > 0)
                            totaltext += string.Format(" {0}: {1};", WebStatic.lang.translate("gsm_loose", sess.Lang), gsm_count);
                        if (pwr_count > 0)
                            totaltext += string.Format(" {0}: {1};", WebStatic.lang.translate("ext_pwr_loose", sess.Lang), pwr_count);
                        TableRow totalRow = new TableRow(new List<string>()
                        {
                            totaltext
                        }, totalStyle);
                        totalRow.cells[0].style.colspan = colWidth.Count;
                        report.items[0].table.rows.Add(totalRow);
                    }
                    // Widths are applied again after every object, so rows added by this call get
                    // them too.
                    report.items[0].table.setWidthToCells(colWidth);
                }
            }
            catch (Exception e) { worker.AddError("DeviceWorkReport. obj_uid=" + obj_uid.ToString(), e); }
            return report;
        }
    }
}
