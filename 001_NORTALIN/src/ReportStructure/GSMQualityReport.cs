/*
 * Builds a GSM link quality report for one object over a time window: a summary table headed by
 * the object name, then a chart with one curve per parameter returned for "gsmquality". One pass
 * over each parameter's samples both fills the chart points and adds up the totals. Transmit-time
 * values above max_seconds are counted as filtered and left out of both the average and the chart.
 * Zero GSM levels mark connection losses. Any exception is logged through the worker with the
 * object uid, and the partly built report is returned.
 */
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Resources;

namespace NORTALIN.ReportStructure
{
    public class GSMQualityReport
    {

        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, int max_seconds, int min_gsmlost_duration)
        {
            // Column widths of the summary table. Their sum (880) sets the table width, and the
            // chart is drawn 50 narrower (830).
            List<int> widths = new List<int> { 180, 180, 180, 180, 160 };

            int summary_width = 0;
            foreach (int x in widths)
                summary_width += x;

            // Period bounds are shifted by the session time zone in hours before formatting, so
            // the header shows local time.
            report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
            report.rep_name = WebStatic.lang.translate("GSMQualityReport", sess.Lang);

            try
            {
                FObject obj = OM.getObject(obj_uid);
                // For an unknown object the report returns with only its name and period filled.
                if (obj == null)
                    return report;

                Table maintbl = new Table();
                maintbl.style.font_color = "#4c4c4c";
                maintbl.header = 0;
                maintbl.width = summary_width.ToString();
                maintbl.style.margin = "20 0 0 0";
                CSSStyle browncs = new CSSStyle();
                browncs.colspan = widths.Count;
                browncs.bg_color = "#D7E4F2";
                browncs.font_size = "14";
                browncs.width = summary_width;
                maintbl.rows.Add(new TableRow(new List<string> { obj.object_name }, browncs));
                browncs.font_size = string.Empty;

                report.items.Add(new itemClass(maintbl));

                // Without a "gsm" sensor the table gets a pink notice row under the object name,
                // and no chart or statistics are produced.
                if (obj.reports_manager.getSensor4Report("gsm") == null)
                {                    
                    CSSStyle redcs = new CSSStyle();
                    redcs.colspan = widths.Count;
                    redcs.font_size = "12";
                    redcs.width = summary_width;
                    redcs.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    maintbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoGSMSensor", sess.Lang) }, redcs));
                    
                    return report;
                }

                Graph graph = new Graph();
                graph.height = 300;
                graph.width = summary_width - 50;
                graph.style.width = summary_width - 50;
                graph.style.margin = "20 0 0 0";
                graph.name = "";

                ApiParamsValues apiPVs = obj.sensorManager.GetSpecValues( start, stop, "gsmquality");
                
                int total = 0;
                int summcount = 0;
                double gsmlevel = 0;
                double delta_t = 0;
                int filteredcount = 0;
                // Curve colours are picked by the number of curves already added. Past the
                // eleventh curve the index is out of range, the exception is swallowed and the
                // curve keeps its default colour.
                Color[] colors = new Color[] { Color.Red, Color.Green, Color.Blue, Color.Aquamarine, Color.LightGreen, Color.Orange, Color.Black, Color.Gray, Color.Chocolate, Color.Coral, Color.DeepPink };
                // Whole-hour offset added to each point's epoch time so the chart axis reads in
                // session local time.
                TimeSpan tsTZ = new TimeSpan(Convert.ToInt32(sess.Time_zone), 0, 0);
                int gsmLostCount = 0;
                // Start time of the current run of zero GSM readings; MinValue means no run is
                // open. It is declared outside the parameter loop.
                DateTime errorTime = DateTime.MinValue;
                int gsmLostIn = 0;
                for (int pv = 0; pv < apiPVs.lparams.Count; pv++)
                {
                    string label = "";
                    if (apiPVs.lparams[pv].param == "delta_t")
                    {
                        label = WebStatic.lang.translate("TransmitTime", sess.Lang);
                        // total counts all transmit-time samples, including those filtered out
                        // below.
                        total = apiPVs.lparams[pv].vals.Count;
                    }
                    else
                    {
                        // Any parameter other than delta_t is treated as a GSM level series.
                        label = WebStatic.lang.translate("sensor_gsm_name", sess.Lang);
                        summcount = apiPVs.lparams[pv].vals.Count;
                    }

                    GraphCurve linechart = new GraphCurve();
                    linechart.label = label;
                    try
                    {
                        linechart.color = CSSStyle.colorToHex(colors[graph.curves.Count]);
                    }
                    catch { }

                    for (int i = 0; i < apiPVs.lparams[pv].vals.Count; i++)
                    {
                        if (apiPVs.lparams[pv].param == "delta_t")
                        {
                            // Samples over max_seconds are counted and skipped by continue, so
                            // they add no chart point either.
                            if (apiPVs.lparams[pv].vals[i].val > max_seconds)
                            {
                                filteredcount++;
                                continue;
                            }
                            else
                                delta_t += apiPVs.lparams[pv].vals[i].val;
                        }
                        else
                        {
                            gsmlevel += apiPVs.lparams[pv].vals[i].val;
                            // A zero level opens a loss run at its timestamp; later zeros in the
                            // same run leave that start unchanged.
                            if (apiPVs.lparams[pv].vals[i].val == 0)
                            {
                                if (errorTime == DateTime.MinValue)
                                    errorTime = apiPVs.lparams[pv].vals[i].time;
                            }
                            else
                            {
                                if (errorTime != DateTime.MinValue)
                                {
                                    if (i > 0)
                                    {
                                        // Loss duration runs from the first zero to the last zero
                                        // before this non-zero sample. Example: zeros at 10:00:00,
                                        // 10:00:30 and 10:01:00, then a reading at 10:01:30, give
                                        // 60 s, which counts when min_gsmlost_duration is 60 or
                                        // less.
                                        TimeSpan ts = apiPVs.lparams[pv].vals[i - 1].time - errorTime;
                                        if (ts.TotalSeconds >= min_gsmlost_duration)
                                            gsmLostCount++;
                                    }
                                    // Every closed run counts here regardless of its length. A run
                                    // still open at the end of the data is counted in neither
                                    // total.
                                    gsmLostIn++;
                                    errorTime = DateTime.MinValue;
                                }
                            }
                        }

                        // X is milliseconds since 1970-01-01 plus the time zone offset; Y is the
                        // value rounded to two decimals.
                        linechart.points_list.Add(new GraphPoint((double)(apiPVs.lparams[pv].vals[i].time - new DateTime(1970, 1, 1) + tsTZ).TotalMilliseconds, Math.Round(apiPVs.lparams[pv].vals[i].val, 2)));
                    }

                    graph.addCurve(linechart);
                }

                CSSStyle greencs = new CSSStyle();
                greencs.font_color = "#4c4c4c";
                greencs.font_bold = true;
                TableRow strow = new TableRow(new List<string> { WebStatic.lang.translate("AllPackets", sess.Lang), WebStatic.lang.translate("AvgGSMLevel", sess.Lang) + ", %", WebStatic.lang.translate("AvgTransmitTime", sess.Lang), WebStatic.lang.translate("FilteredCount", sess.Lang), WebStatic.lang.translate("GSMLostCount", sess.Lang) }, greencs);
                maintbl.rows.Add(strow);
                
                // Average transmit time divides by the unfiltered count: total 10, filtered 2 and
                // sum 40 give 5.0, and it shows 0 when every sample was filtered. The last cell
                // shows losses at least min_gsmlost_duration long, with all losses in brackets.
                maintbl.rows.Add(new TableRow(new List<string> { total.ToString(), Math.Round(gsmlevel / summcount, 1).ToString(), Math.Round(total > filteredcount ? delta_t / (total - filteredcount) : 0, 1).ToString(), filteredcount.ToString(), gsmLostCount.ToString() + " (" + WebStatic.lang.translate("InTotal", sess.Lang) + ": " + gsmLostIn.ToString() + ")" }, new CSSStyle()));
                maintbl.setWidthToCells(widths);
                // The chart is appended after the table, and only when the whole pass finished
                // without an exception.
                report.items.Add(new itemClass(graph));
            }
            catch (Exception ex) { worker.AddError("GSMQualityReport. obj_uid=" + obj_uid.ToString(), ex); }

            return report;
        }

    }
}
