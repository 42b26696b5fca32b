/*
 * Builds or extends a speed-violation table for one tracked object over a time range and returns
 * the same Structure it was given. The first call on an empty report creates the header row, the
 * period text and the report name. Each call then appends an object-name row, the violation rows
 * and a totals or status row, so repeated calls with one Structure stack several objects in a
 * single table. Violations come either from the object's speed-limit references, checked point by
 * point, or from fixed upper and lower speed bounds. Intervals shorter than min_duration are
 * dropped, and exceptions are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using NORTALIN;
using NORTALIN.Base;
using NORTALIN.Web;
using NORTALIN.Sensors;

namespace NORTALIN.ReportStructure
{
    public class SpeedAlarmsReport
    {
        /// <summary>
        /// An interval opens on the first violating point, grows while the following points keep
        /// violating, and closes at the first conforming point or at the end of the track. Early
        /// returns (no object, no GPS sensor, no track data, no references) skip the final
        /// setWidthToCells call.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess,
            bool use_references, int max__allowed_speed, int min_duration, Structure report, ObjectsManager OM,int min_allowed_speed)
        {
            // Widths of the eight columns in header order. Their sum is the header width, their
            // count is the colspan of full-width rows and the last value in each row's clickData,
            // and the list goes to setWidthToCells at the end.
            List<int> s = new List<int>() { 130, 120, 120, 110, 90, 90, 100, 140 };
            try
            {
                // Ширина колонок
                int width = 0;
                foreach (int w in s) width += w;

                // Address lookup client, called once per kept violation with the coordinates of
                // the point that opened it.
                FMAclient fma = new FMAclient(worker, sess.Current_company, sess.Lang);
                // Создание таблицы
                if (report.items.Count == 0)
                {
                    // Only the first call on a Structure gets here; later calls reuse
                    // items[0].table and append to it.
                    Table table = new Table();
                    table.style.font_color = "#4c4c4c";
                    table.header = 1;

                    CSSStyle sH = new CSSStyle();
                    sH.font_color = "#4c4c4c";
                    sH.font_bold = true;
                    sH.width = width;
                    TableRow hRow = new TableRow(new List<string>() { 
                        WebStatic.lang.translate("Time",sess.Lang),
                        WebStatic.lang.translate("Duration",sess.Lang),
                        WebStatic.lang.translate("SpeedLimitShort",sess.Lang),
                        WebStatic.lang.translate("SpeedMax",sess.Lang),
                        WebStatic.lang.translate("SpeedOverLimit",sess.Lang),
                        WebStatic.lang.translate("Mileage",sess.Lang),
                        WebStatic.lang.translate("Driver",sess.Lang),
                        WebStatic.lang.translate("Address",sess.Lang) }, sH);
                    table.rows.Add(hRow);

                    report.items.Add(new itemClass(table));

                    // Both period boundaries are shifted by the session time zone in hours before
                    // formatting, the same shift applied to every row time in the table.
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " +
                                        worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang)
                                        + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " +
                                        worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang)
                                        + Structure.GetGMTStringForReport(sess.Time_zone);

                    report.rep_name = WebStatic.lang.translate("SpeedReport", sess.Lang);
                }

                ApiTrack track = new ApiTrack();

                // Получаем объект
                FObject obj = OM.getObject(obj_uid);
                // A missing object returns without adding any row for it.
                if (obj == null) return report;
                Fsensor gps = obj.reports_manager.getSensor4Report("gps");

                // One style object is reused. The name row uses it with font size 14; afterwards
                // the font size is cleared and only bg_color changes for the later status rows, so
                // those also span all eight columns.
                CSSStyle style = new CSSStyle();
                style.colspan = s.Count;
                style.bg_color = "#D7E4F2";
                style.font_size = "14";
                report.items[0].table.rows.Add(new TableRow(new List<string>() { obj.object_name }, style));

                style.font_size = String.Empty;

                if (gps == null)
                {
                    style.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("no_GPS", sess.Lang) }, style));
                    return report;
                }

                // Сумма
                // Приведён км
                double total_probeg = 0;
                // Время нарушений
                long total_duration = 0;
                // Количество
                int count = 0;

                // Highest maximum over kept intervals only, so dropped short intervals never raise
                // it. Together with total_probeg, total_duration and count it feeds the totals
                // row.
                double speed_max = 0;

                // Point order is relied on: durations are differences between point times, and an
                // interval's end in clickData is the point just before the first conforming one.
                track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");

                if (track.coords == null || track.coords.Count == 0)
                {
                    style.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoData", sess.Lang) }, style));
                    return report;
                }

                // In reference mode each speed limit is checked against the whole track
                // separately, so one stretch of track may give rows under several limits. Rows are
                // collected in a list so they can be sorted before being added.
                if (use_references)
                {
                    List<NORTALIN.SpeedLimit.fmSpeedLimit> lo_list = WebStatic.getSpeedLimitListByObject(worker,
                        obj.oid);

                    if (lo_list.Count == 0)
                    {
                        style.bg_color = CSSStyle.colorToHex(Color.LightGreen);
                        report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoSpeedLimit", sess.Lang) }, style));
                        return report;
                    }

                    // State of the interval being built; a null nRow means no interval is open.
                    // lat and lon keep the opening point for the address lookup.
                    TableRow nRow = null;
                    double m_max_speed = 0;
                    double m_probeg = 0;
                    DateTime m_start = DateTime.MinValue;

                    double lat = 0;
                    double lon = 0;

                    List<TableRow> rows = new List<TableRow>();

                    // The outer loop runs over limits and the inner loop over the whole track, so
                    // with L limits and N points IsAlarm runs L × N times.
                    for (int i = 0; i < lo_list.Count; i++)
                    {
                        for (int j = 0; j < track.coords.Count; j++)
                        {
                            NORTALIN.Web.TrackPoint point = track.coords[j];
                            // IsAlarm gets the position and the speed cast to int, so any
                            // fractional part is dropped before the check against limit i.
                            if (lo_list[i].IsAlarm(worker, point.lat, point.lon,(int)point.speed))
                            {                              
                                // The maximum includes the opening point's speed, but the opening
                                // point's dst is not added. Distance counts only from the second
                                // violating point onward, plus the closing point.
                                m_max_speed = Math.Max(m_max_speed, point.speed);

                                if (nRow == null)
                                {
                                    nRow = new TableRow(new List<string>() {
                                        worker.GetCultureDateTime(point.dt.AddHours(sess.Time_zone), sess.Lang), 
                                        "", lo_list[i].Name, "", "", "", "", "" },
                                        new CSSStyle());
                                    m_start = point.dt;
                                    lat = point.lat;
                                    lon = point.lon;
                                }
                                else
                                {
                                    m_probeg += point.dst;
                                }
                            }
                            else
                            {
                                // Нет сохранённого нарушения - пропускаем
                                if (nRow == null)
                                {
                                    // A conforming point with no open interval has nothing to
                                    // close.
                                    continue;
                                }

                                // The interval closes here, with its duration measured to this
                                // first conforming point, whose dst is also added. Example: start
                                // 10:00:00 and this point at 10:02:30 give 150 s; with
                                // min_duration 180 the interval is dropped below.
                                int duration = (int)(track.coords[j].dt - m_start).TotalSeconds;
                                m_probeg += point.dst;

                                nRow.cells[1].data = NORTALIN.Web.WebStatic.ToStringTime(Convert.ToInt64(duration), NORTALIN.Web.WebStatic.lang, sess.Lang);

                                // clickData ends at the previous point, the last violating one. j
                                // - 1 is always valid here because an open interval means an
                                // earlier point opened it.
                                nRow.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, m_start.ToString(WebStatic.datePatt),
                                    track.coords[j - 1].dt.ToString(WebStatic.datePatt), s.Count);

                                nRow.cells[3].data = Math.Round(m_max_speed, 1).ToString();
                                // Excess over the limit's MaxSpeed, left empty when the maximum
                                // does not exceed it; for example, a maximum of 97.46 against 90
                                // gives 7.5.
                                nRow.cells[4].data = m_max_speed > lo_list[i].MaxSpeed ? Math.Round(m_max_speed - lo_list[i].MaxSpeed, 1).ToString() : "";
                                // The distance sum is divided by 1000 and rounded to one decimal,
                                // so 12345 becomes 12.3.
                                nRow.cells[5].data = Math.Round(m_probeg / 1000, 1).ToString();

                                // Пропускаем по времени
                                if (duration < min_duration)
                                {
                                    // Too short: the prepared row is discarded and nothing reaches
                                    // the totals. m_start needs no reset because it is set again
                                    // when the next interval opens.
                                    nRow = null;
                                    m_probeg = 0;
                                    m_max_speed = 0;
                                    lat = 0;
                                    lon = 0;
                                    continue;
                                }

                                // Driver assigned to the object from the interval start to the
                                // closing point; column 6 stays empty when none is found.
                                NORTALIN.Reference.fmDriver driver = WebStatic.getDriverOnDate(worker, obj, m_start,
                                    track.coords[j].dt);

                                if (driver != null) nRow.cells[6].data = driver.Name;
                                nRow.cells[7].data = fma.getAddress(lat, lon);

                                speed_max = Math.Max(speed_max, m_max_speed);

                                rows.Add(nRow);

                                total_duration += duration;
                                count++;
                                total_probeg += m_probeg;
                                // Reset so that the next violating point opens a fresh interval.
                                nRow = null;
                                m_probeg = 0;
                                m_max_speed = 0;
                                lat = 0;
                                lon = 0;
                            }
                        } // row foreach

                        // Сохранение последней записи
                        if (nRow != null)
                        {
                            // An interval still open after the last point is closed there. That
                            // point is itself violating, so both the duration and the clickData
                            // end at it, and no extra dst is added.
                            int duration = (int)(track.coords[track.coords.Count - 1].dt - m_start).TotalSeconds;
                            nRow.cells[1].data = NORTALIN.Web.WebStatic.ToStringTime(Convert.ToInt64(duration), NORTALIN.Web.WebStatic.lang, sess.Lang);

                            nRow.cells[3].data = Math.Round(m_max_speed, 1).ToString();
                            nRow.cells[4].data = m_max_speed > lo_list[i].MaxSpeed ? Math.Round(m_max_speed - lo_list[i].MaxSpeed, 1).ToString() : "";
                            nRow.cells[5].data = Math.Round(m_probeg / 1000, 1).ToString();

                            nRow.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, m_start.ToString(WebStatic.datePatt),
                                track.coords[track.coords.Count - 1].dt.ToString(WebStatic.datePatt), s.Count);

                            // Пропускаем по времени
                            if (duration >= min_duration)
                            {
                                NORTALIN.Reference.fmDriver driver = WebStatic.getDriverOnDate(worker, obj, m_start,
                                    track.coords[track.coords.Count - 1].dt);

                                if (driver != null) nRow.cells[6].data = driver.Name;
                                nRow.cells[7].data = fma.getAddress(lat, lon);

                                speed_max = Math.Max(speed_max, m_max_speed);


                                rows.Add(nRow);

                                total_duration += duration;
                                total_probeg += m_probeg;
                                count++;
                            }

                            // Reset before the next limit so an interval never carries over
                            // between limits. lat and lon are not cleared, but they are
                            // overwritten when the next interval opens.
                            nRow = null;
                            m_probeg = 0;
                            m_max_speed = 0;
                        }
                    }

                    // Сортировка если нарушений больше 1
                    if (rows.Count > 1)
                    {
                        // Rows arrive grouped by limit, so they are sorted by start time. The
                        // column 0 text is parsed back with the culture of the session language,
                        // the same language used to format it.
                        System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(sess.Lang);

                        // Swap sort: after pass i, position i holds the earliest remaining row.
                        // For example, 10:05, 09:00, 09:30 becomes 09:00, 10:05, 09:30 after pass
                        // 0 and 09:00, 09:30, 10:05 after pass 1.
                        for (int i = 0; i < rows.Count; i++)
                            for (int j = i; j < rows.Count; j++)
                            {
                                if (rows[i].cells.Count > 3 && rows[j].cells.Count > 3)
                                {
                                    if (DateTime.Parse(rows[j].cells[0].data,ci) < DateTime.Parse(rows[i].cells[0].data,ci))
                                    {
                                        TableRow tr = rows[j];
                                        rows[j] = rows[i];
                                        rows[i] = tr;
                                    }
                                }
                            }
                    }

                    // Sorted rows go after this object's name row.
                    for (int i = 0; i < rows.Count; i++)
                        report.items[0].table.rows.Add(rows[i]);

                }// Их эталонов
                else // С фиксированной скоростью
                {
                    // In fixed-limit mode a point violates when its speed is above
                    // max__allowed_speed or below min_allowed_speed. Rows go straight into the
                    // table in track order, so no sort is needed.
                    TableRow row = null;
                    double max_speed = 0;
                    double probeg = 0;
                    DateTime row_start = DateTime.MinValue;

                    double lat = 0;
                    double lon = 0;

                    for (int i = 0; i < track.coords.Count; i++)
                    {
                        NORTALIN.Web.TrackPoint point = track.coords[i];

                        // Запись в отчёт
                        if (point.speed > max__allowed_speed || point.speed < min_allowed_speed)
                        {
                            // Первая запись в отчёте
                            if (row == null)
                            {
                                // The opening point sets the interval maximum and fills column 3
                                // at once. As in the reference branch, its dst is not counted.
                                max_speed = Math.Max(max_speed, point.speed);
                                row = new TableRow(new List<string>() {
                                    worker.GetCultureDateTime(point.dt.AddHours(sess.Time_zone), sess.Lang),
                                    "", "", Math.Round(max_speed, 1).ToString(), "", "", "", "" },
                                        new CSSStyle());
                                row_start = point.dt;
                                lat = point.lat;
                                lon = point.lon;
                            }
                            else
                            {
                                probeg += point.dst;
                                max_speed = Math.Max(max_speed, point.speed);
                            }
                        }
                        else // Записей пока нет
                        {
                            // Нет сохранённого нарушения - пропускаем
                            if (row == null)
                            {
                                continue;
                            }

                            // The closing logic mirrors the reference branch: the duration runs to
                            // this conforming point, its dst is included, and clickData ends at
                            // the previous point.
                            int duration = (int)(track.coords[i].dt - row_start).TotalSeconds;
                            probeg += point.dst;

                            row.cells[1].data = NORTALIN.Web.WebStatic.ToStringTime(Convert.ToInt64(duration), NORTALIN.Web.WebStatic.lang, sess.Lang);

                            row.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, row_start.ToString(WebStatic.datePatt),
                                track.coords[i - 1].dt.ToString(WebStatic.datePatt), s.Count);

                            row.cells[3].data = Math.Round(max_speed, 1).ToString();
                            // Excess is max_speed minus max__allowed_speed, computed without the
                            // empty-cell check of the reference branch; for example, 104.26
                            // against 90 gives 14.3.
                            row.cells[4].data = Math.Round(max_speed - max__allowed_speed, 1).ToString();
                            row.cells[5].data = Math.Round(probeg / 1000, 1).ToString();

                            // Пропускаем по времени
                            if (duration < min_duration)
                            {
                                row = null;
                                probeg = 0;
                                max_speed = 0;
                                lat = 0;
                                lon = 0;
                                continue;
                            }

                            NORTALIN.Reference.fmDriver driver = WebStatic.getDriverOnDate(worker, obj, row_start, 
                                track.coords[i].dt);

                            if (driver != null) row.cells[6].data = driver.Name;
                            row.cells[7].data = fma.getAddress(lat, lon);

                            speed_max = Math.Max(speed_max, max_speed);

                            report.items[0].table.rows.Add(row);

                            total_duration += duration;
                            count++;
                            total_probeg += probeg;
                            row = null;
                            probeg = 0;
                            max_speed = 0;
                            lat = 0;
                            lon = 0;
                        }
                    } // foreach

                    if (row != null)
                    {
                        // An interval still open at the end of the track is closed at the last
                        // point, exactly as in the reference branch.
                        int duration = (int)(track.coords[track.coords.Count - 1].dt - row_start).TotalSeconds;
                        row.cells[1].data = NORTALIN.Web.WebStatic.ToStringTime(Convert.ToInt64(duration), NORTALIN.Web.WebStatic.lang, sess.Lang);

                        row.cells[3].data = Math.Round(max_speed, 1).ToString();
                        row.cells[4].data = Math.Round(max_speed - max__allowed_speed, 1).ToString();
                        row.cells[5].data = Math.Round(probeg / 1000, 1).ToString();

                        row.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, row_start.ToString(WebStatic.datePatt),
                            track.coords[track.coords.Count - 1].dt.ToString(WebStatic.datePatt), s.Count);

                        // Пропускаем по времени
                        if (duration >= min_duration)
                        {
                            NORTALIN.Reference.fmDriver driver = WebStatic.getDriverOnDate(worker, obj, row_start,
                                track.coords[track.coords.Count - 1].dt);

                            if (driver != null) row.cells[6].data = driver.Name;
                            row.cells[7].data = fma.getAddress(lat, lon);

                            speed_max = Math.Max(speed_max, max_speed);

                            report.items[0].table.rows.Add(row);
                            total_duration += duration;
                            count++;
                            total_probeg += probeg;
                        }

                        row = null;
                    }// last  row
                }

                // Есть нарушения
                if (count > 0)
                {
                    // The totals row holds the count, the summed duration, the highest maximum,
                    // and the summed distance divided by 1000 and rounded; columns 2, 4, 6 and 7
                    // stay empty.
                    CSSStyle cTitle = new CSSStyle();
                    cTitle.font_bold = true;
                    TableRow rTitle = new TableRow(new List<string>() { 
                                        WebStatic.lang.translate("InTotal",sess.Lang)+": "+count.ToString(),
                                        WebStatic.ToStringTime(total_duration,WebStatic.lang,sess.Lang),
                                        "",
                                        Math.Round(speed_max,1).ToString(),
                                        "",
                                        Math.Round(total_probeg/1000,1).ToString(),"","" },
                                        cTitle);

                    report.items[0].table.rows.Add(rTitle);
                }
                else
                {
                    // No kept interval, including the case where every interval was shorter than
                    // min_duration, gives a green full-width message row.
                    style.bg_color = CSSStyle.colorToHex(Color.LightGreen);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoViolation", sess.Lang) }, style));
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with the object uid, and the partly filled report is
                // still returned.
                worker.AddError("getSpeedAlarmsReport. obj_uid=" + obj_uid.ToString(),ex);
            }
            if (report.items.Count > 0)
            {
                // Column widths are applied to the shared table. This runs on normal completion or
                // after an exception, not on the early returns.
                report.items[0].table.setWidthToCells(s);
            }
            return report;
        }
    }
}
