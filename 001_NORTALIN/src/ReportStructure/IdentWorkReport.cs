/*
 * Builds a driver work report for one object: each RFID identification period in the window
 * becomes a row with its date, driver name, local start and stop times, and the idle and moving
 * durations derived from engine hours and stops. Periods from all RFID sensors are merged,
 * optionally restricted to a list of card ids, and sorted by start time. Engine-hour data and
 * stops are fetched once for the whole window and then split per period through the reports
 * manager. A bold total row closes the table; errors are logged and the report is returned as
 * built so far.
 */
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Resources;

namespace NORTALIN.ReportStructure
{
    public class IdentWorkReport
    {
        /// <summary>
        /// Appends the bold six-column caption row matching the widths in getReport. It is called
        /// after the object-name row, so the captions sit under it.
        /// </summary>
        internal static void fillFirstTableCaptions(ref Table tbl, string Lang)
        {
            tbl.style.font_color = "#4c4c4c";
            CSSStyle tabs = new CSSStyle();
            tabs.font_color = "#4c4c4c";
            tabs.font_bold = true;
            TableRow headrow1 = new TableRow(new List<string> { WebStatic.lang.translate("Date", Lang), WebStatic.lang.translate("Driver", Lang), WebStatic.lang.translate("BeginTime", Lang), WebStatic.lang.translate("EndTime", Lang), WebStatic.lang.translate("EngineRunnigParkingTime", Lang), WebStatic.lang.translate("MotoHours", Lang) }, tabs);
            tbl.rows.Add(headrow1);
            tbl.style.margin = "20 0 0 0";
        }

        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, List<string> filter_drivers_rfids)
        {
            // Six column widths summing to 820, applied to the cells with setWidthToCells after
            // rows are added.
            List<int> widths = new List<int> { 150, 250, 110, 110, 100, 100 };

            try
            {
                int summary_width = 0;
                foreach (int x in widths)
                    summary_width += x;

                // Minimum stop length in seconds, used when fetching stops. It stays 180 unless
                // the object property overrides it.
                int min_stop_time = 180;

                report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                report.rep_name = "Отчет по наработке";

                FObject obj = OM.getObject(obj_uid);
                if (obj == null)
                    return report;

                Table maintbl = new Table();
                CSSStyle browncs = new CSSStyle();
                browncs.colspan = widths.Count;
                browncs.bg_color = "#D7E4F2";
                browncs.font_size = "14";
                maintbl.rows.Add(new TableRow(new List<string> { obj.object_name }, browncs));
                browncs.font_size = string.Empty;
                fillFirstTableCaptions(ref maintbl, sess.Lang);

                List<Fsensor> sensors = obj.reports_manager.getSensorList4Report("rfid");
                List<Fsensor> validsensors = new List<Fsensor>();
                validsensors = sensors;

                maintbl.style.font_color = "#4c4c4c";
                maintbl.header = 1;
                maintbl.style.width = summary_width;
                maintbl.setWidthToCells(widths);
                report.items.Add(new itemClass(maintbl));
                // With no RFID sensors the table ends with a pink notice row, and the method
                // returns before any data is fetched.
                if (validsensors == null || validsensors.Count == 0)
                {
                    browncs.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    maintbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("No_rfid", sess.Lang) }, browncs));
                    maintbl.setWidthToCells(widths);

                    return report;
                }

                try
                {
                    // The property is in minutes: "5" gives 300 seconds. If the conversion throws,
                    // the 180-second default stays.
                    min_stop_time = Convert.ToInt32(obj.ObjectProperties["min_stop_time"]) * 60;
                }
                catch { }

                List<RFIDPeriods> lstprds = new List<RFIDPeriods>();

                foreach (Fsensor rsens in validsensors)
                {
                    List<RFIDPeriods> prds = (List<RFIDPeriods>)obj.reports_manager.getReportData(start, stop, "periods", "periods", rsens);
                    if (prds == null || prds.Count == 0)
                        continue;

                    // A non-empty filter keeps only periods whose rfid is in the list; a null or
                    // empty filter keeps them all.
                    if (filter_drivers_rfids != null && filter_drivers_rfids.Count > 0)
                    {
                        foreach (RFIDPeriods prd in prds)
                        {
                            if (!filter_drivers_rfids.Contains(prd.rfid))
                                continue;

                            lstprds.Add(prd);
                        }
                    }
                    else
                        lstprds.AddRange(prds);
                }
                // Periods from different sensors are merged, so sorting by start puts the rows in
                // time order across sensors.
                lstprds = lstprds.OrderBy(x => x.start).ToList();

                // Also reached when periods exist but none of them match the driver filter.
                if (lstprds.Count == 0)
                {
                    browncs.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    maintbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoIdents", sess.Lang) }, browncs));
                    maintbl.setWidthToCells(widths);

                    return report;
                }

                ApiStops apis = new ApiStops();
                Fsensor gpssensor = obj.reports_manager.getSensor4Report("gps");
                // Stops are requested only when a GPS sensor exists; otherwise the empty ApiStops
                // instance is passed on.
                if (gpssensor != null)
                {
                    apis = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + min_stop_time.ToString());
                }
                ApiRepDI apird = new ApiRepDI();
                // Engine-hour data is fetched once for the whole window with the session offset,
                // then reused for every period.
                apird = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());

                TimeSpan drvIdleSpan = new TimeSpan();
                TimeSpan drvMoveSpan = new TimeSpan();
                foreach (RFIDPeriods prd in lstprds)
                {
                    RepProbeg repprobeg = (RepProbeg)obj.reports_manager.getReportData(prd.start, prd.stop, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone.ToString());

                    // Splits the period into idle and moving intervals using the engine-hour data
                    // and the stops. The two durations below are summed from that list, with the
                    // flag selecting idle (true) or moving (false).
                    List<ReportsManager.IdleMoveTimes> splitted_list = obj.reports_manager.getIdleMoveTimes(prd.start, prd.stop, apird, apis);
                    TimeSpan duration_idle = obj.reports_manager.getIdleMoveDuration(splitted_list, true);
                    TimeSpan duration_move = obj.reports_manager.getIdleMoveDuration(splitted_list, false);
                    TimeSpan duration_total = duration_idle + duration_move;

                    // Column five gets the idle duration and column six the moving duration. Start
                    // and stop are shifted by the session offset before formatting.
                    TableRow tr = new TableRow(new List<string> { worker.GetCultureDateTimeShort(prd.start.AddHours(sess.Time_zone), sess.Lang), prd.fio, prd.start.AddHours(sess.Time_zone).ToString("HH:mm:ss"), prd.stop.AddHours(sess.Time_zone).ToString("HH:mm:ss"), WebStatic.ToStringTime(TimeSpan.FromSeconds(duration_idle.TotalSeconds), WebStatic.lang, sess.Lang, true, true), WebStatic.ToStringTime(TimeSpan.FromSeconds(duration_move.TotalSeconds), WebStatic.lang, sess.Lang, true, true) }, new CSSStyle());
                    drvMoveSpan += duration_move;
                    drvIdleSpan += duration_idle;

                    maintbl.rows.Add(tr);
                }

                CSSStyle greencs = new CSSStyle();
                greencs.font_bold = true;
                // The totals row sums idle and moving time over all listed periods and leaves the
                // middle columns blank.
                TableRow subtotalstr = new TableRow(new List<string> { WebStatic.lang.translate("InTotal", sess.Lang), "", "", "", WebStatic.ToStringTime(TimeSpan.FromSeconds(drvIdleSpan.TotalSeconds), WebStatic.lang, sess.Lang, true, true), WebStatic.ToStringTime(TimeSpan.FromSeconds(drvMoveSpan.TotalSeconds), WebStatic.lang, sess.Lang, true, true) }, greencs);
                maintbl.rows.Add(subtotalstr);
                maintbl.setWidthToCells(widths);
            }
            catch (Exception ex) { worker.AddError("IdentWorkReport", ex); }

            return report;
        }
    }
}
