/*
 * Adds one object's geozone-control violations for a period to a shared report Structure. The
 * first call on an empty report creates a single table at items[0], with a translated header row,
 * a period caption and a report name, and every call then appends to that table. For the object it
 * adds a name row, then either a pink notice row (no GPS sensor, no track, or no control assigned)
 * or, for each control, a summary row followed by one row per alarm. Exceptions are logged through
 * worker, and column widths are applied to the table on every path.
 */
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Holds no state: getReport is static, and everything it builds goes into the Structure passed
    /// in and returned.
    /// </summary>
    public class GeoZonesControlReport
    {
        /// <summary>
        /// Контроль нахождения объекта в геозонах по времени за период- возвращаем структуру
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="obj_uid"></param>
        /// <param name="sess"></param>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, Base.fmSession sess, Structure report, ObjectsManager OM)
        {
            //Ширина столбцов//  Название геозоны   Время входа      per/Время выхода     per/Нахождение в геозоне per/ Пройденный путь 
            List<int> widths = new List<int> { 300, 170, 170, 130, 120 };
            // Everything up to the width step is wrapped, so a failure for one object is logged
            // rather than thrown, and rows already added stay in the report.
            try
            {
                // Header width is the sum of the column widths: 300+170+170+130+120 = 890.
                int totalWidth = 0;
                foreach (int w in widths) totalWidth += w;

                // Only the first object processed builds the table, so when callers pass the same
                // Structure for several objects, all rows go into one table and the code below
                // always indexes items[0].
                if (report.items.Count == 0)
                { //// Добавление строки заголовка
                    Table table = new Table();
                    table.style.font_color = "#4c4c4c";
                    table.header = 1;

                    CSSStyle tableHeader = new CSSStyle();
                    tableHeader.font_color = "#4c4c4c";
                    tableHeader.font_bold = true;
                    tableHeader.width = totalWidth;

                    TableRow row = new TableRow(new List<string> {
                        WebStatic.lang.translate("GeoZoneControl", sess.Lang),
                        WebStatic.lang.translate("BeginTime",sess.Lang),
                        WebStatic.lang.translate("EndTime", sess.Lang),
                        WebStatic.lang.translate("ViolationDuration", sess.Lang),
                        WebStatic.lang.translate("Mileage", sess.Lang)},
                        tableHeader);
                    table.rows.Add(row);
                    report.items.Add(new itemClass(table));
                    // Start and stop are shifted by the session's hour offset only for display;
                    // the track query below uses the unshifted values.
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("GeoZonesControlReport", sess.Lang);
                }
                NORTALIN.Base.FObject obj = OM.getObject(obj_uid);
                // An unknown object adds nothing, not even its name row.
                if (obj == null) return report;
                NORTALIN.Web.ApiTrack track = new Web.ApiTrack();
                NORTALIN.Sensors.Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                CSSStyle subHeader = new CSSStyle();
                // colspan 5 makes the object name row cover all five columns.
                subHeader.colspan = 5;
                subHeader.bg_color = "#D7E4F2";
                subHeader.font_size = "14";
                report.items[0].table.rows.Add(new TableRow(new List<string> { obj.object_name }, subHeader));
                subHeader.font_size = string.Empty;
                // Without a GPS sensor the object gets a pink no_GPS row instead of any violation
                // rows.
                if (gps_sensor == null)
                {
                    subHeader.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("no_GPS", sess.Lang) }, subHeader));
                    return report;
                }
                // A null track or a track without coords is reported as a NoMove row, and the
                // object's zones are not checked.
                track =(Web.ApiTrack) obj.reports_manager.getReportData(start, stop, "track","track");
                if(track == null || track.coords == null)
                {
                    CSSStyle f_subHeader = new CSSStyle();
                    f_subHeader.colspan = 5;
                    f_subHeader.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoMove", sess.Lang) }, f_subHeader));
                    return report;
                }

                // An object with no assigned geozone controls gets a noAssignment row.
                List<NORTALIN.geoZones.fmGeoZoneControl> gzones = WebStatic.getGeoZonesControlByObjectId(worker, obj.oid);
                if (gzones.Count == 0) //// Контроль геозон по объекту отсутствует
                {
                    CSSStyle f_subHeader = new CSSStyle();
                    f_subHeader.colspan = 5;
                    f_subHeader.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("noAssignment", sess.Lang) }, f_subHeader));
                    return report;
                }

                for (int i = 0; i < gzones.Count; i++)
                {
                    int count = 0;
                    int sec_total = 0;
                    double probeg = 0;
                    // Violation intervals for this control are computed over the whole loaded
                    // track.
                    var alarms = gzones[i].getZoneAlarms(worker, track);
                    if (alarms.Count == 0)
                    {
                        // With no alarms, the control name is followed by NoViolation, spanning
                        // the remaining four columns.
                        var row = new TableRow(new List<string> { gzones[i].Name, WebStatic.lang.translate("NoViolation", sess.Lang) }, new CSSStyle(true));
                        row.cells[1].style.colspan = 4;
                        report.items[0].table.rows.Add(row);
                    }
                    else
                    {
                        // The summary row is added before its alarm rows so it shows above them.
                        // Its cells 2 and 3 are placeholders filled once the loop has the totals.
                        // With cell 1 later spanning two columns, 1+2+1+1 = 5 columns, so the
                        // totals land under duration and mileage.
                        var summary_row = new TableRow(new List<string> { gzones[i].Name, WebStatic.lang.translate("InTotal", sess.Lang) + ": " + alarms.Count.ToString(), "", "" }, new CSSStyle(true));
                        report.items[0].table.rows.Add(summary_row);

                        // Joins the control's zone ids with "@" (zones 12 and 40 give "12@40") for
                        // the click data of every alarm row.
                        var single_uid = "";
                        for (var n = 0; n < gzones[i].GeoZones.Count; n++)
                        {
                            if (n != 0)
                                single_uid += "@" + gzones[i].GeoZones[n].ToString();
                            else
                                single_uid = gzones[i].GeoZones[n].ToString();
                        }
                        for (var j = 0; j < alarms.Count; j++)
                        {
                            // Duration in whole seconds, truncated toward zero.
                            int sec = (int)(alarms[j].end - alarms[j].begin).TotalSeconds;
                            // Distance is shown divided by 1000 and rounded to one decimal, e.g.
                            // 12345 gives 12.3; an unended alarm leaves the exit cell blank.
                            var row = new TableRow(new List<string> {
                                "",
                                worker.GetCultureDateTime(alarms[j].begin.AddHours(sess.Time_zone), sess.Lang),
                                alarms[j].unEnded ? "" : worker.GetCultureDateTime(alarms[j].end.AddHours(sess.Time_zone), sess.Lang),
                                WebStatic.ToStringTime(sec, WebStatic.lang, sess.Lang),
                                Math.Round(alarms[j].dist / 1000, 1).ToString()
                            }, new CSSStyle());
                            // Click data carries the zone ids, the object uid and the unshifted
                            // interval; an unended alarm uses the report stop as its end.
                            row.clickData = String.Format("'geo','{0}','{1}','{2}','{3}','{4}'", single_uid, obj_uid, alarms[j].begin.ToString(WebStatic.datePatt), (alarms[j].unEnded ? stop.ToString(WebStatic.datePatt) : alarms[j].end.ToString(WebStatic.datePatt)), 5);
                            report.items[0].table.rows.Add(row);

                            count++;
                            // Totals for the summary row are kept unrounded and rounded only once
                            // when written.
                            probeg += alarms[j].dist;
                            sec_total += sec;
                        }
                        summary_row.cells[1].style.colspan = 2;
                        summary_row.cells[2].data = WebStatic.ToStringTime(sec_total, WebStatic.lang, sess.Lang);
                        summary_row.cells[3].data = Math.Round(probeg / 1000, 1).ToString();
                        
                    }
                }

            }
            catch (Exception ex)
            {
                // On failure the report is returned with whatever was added before the exception.
                worker.AddError("GeoZonesControlReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            // items can still be empty if the exception happened before the header table was
            // created.
            if(report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(widths);
            }
            return report;

        }

    }
}
