/*
 * Builds localized event-violation reports as Structure objects made of tables. getReportByEvent
 * gathers alarms for one event. It finds the event's objects, optionally narrows them to a filter,
 * reads each object's sensor graph for the period, runs the event's sensor rules over it and drops
 * short alarms. It then either renders one table of all alarms, or, when grouping by object is
 * requested, returns the alarms through its out parameter and leaves the table with only its title
 * and header. getReportByObject renders an alarm list as one table per object, sorted by start
 * time, with a totals row. Displayed times are shifted by the session's time-zone hours, while
 * click data keeps the unshifted times.
 */
using System;
using System.Collections.Generic;
using System.Web.Security;
using System.Web.SessionState;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using NORTALIN.Alarms;
using NORTALIN.Base;
using NORTALIN.Event;
using NORTALIN.Reference;
using NORTALIN.Sensors;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Each method builds its own tables and its own local width list on every call.
    /// </summary>
    public class EventsReport
    {
        static List<int> table1_widths = new List<int> { 130, 150, 130, 130, 100, 270 };

        /// <summary>
        /// Returns a new list of the alarms whose oid equals the given one, kept in their original
        /// order. A null input gives an empty list. getReportByObject calls this once per distinct
        /// object, and each call scans the whole alarm list.
        /// </summary>
        private static List<fmAlarm> filterAlarmsByOid(List<fmAlarm> all_alarms, UInt64 oid)
        {
            List<fmAlarm> returnlist = new List<fmAlarm>();

            if (all_alarms == null)
                return returnlist;


            foreach (fmAlarm alr in all_alarms)
            {
                if (alr.oid == oid)
                    returnlist.Add(alr);
            }
            return returnlist;
        }

        /// <summary>
        /// all_alarms is read for Count before any null handling, so the caller must pass a list,
        /// possibly empty. need_rfid swaps the six-column layout (criticality, event, begin, end,
        /// duration, address) for four columns (criticality, event, time, driver).
        /// </summary>
        public static Structure getReportByObject(FMWork worker, DateTime start, DateTime stop, fmSession sess, List<fmAlarm> all_alarms, bool need_rfid = false)
        {
            List<int> table1_widths = new List<int> { 130, 150, 130, 130, 100, 270 };
            Structure ret_struct = new Structure();
            // start and stop are shifted by sess.Time_zone hours before formatting, followed by
            // the GMT offset label. Example: 08:00 with Time_zone 3 shows as 11:00.
            ret_struct.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
            ret_struct.rep_name = WebStatic.lang.translate("EventsReport", sess.Lang);
            // Ids of objects already rendered, so the loop below emits one table per object even
            // though it walks the alarms one at a time.
            List<UInt64> oids = new List<ulong>();
            // An empty list yields a single table with one light-green NoViolation row spanning
            // all six columns, and the loop below adds nothing.
            if (all_alarms.Count == 0)
            {
                Table empt_table = new Table();
                CSSStyle rcs = new CSSStyle();
                rcs.colspan = table1_widths.Count; rcs.bg_color = "#D7E4F2";
                rcs.font_size = "14";
                rcs.bg_color = CSSStyle.colorToHex(Color.LightGreen);
                empt_table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoViolation", sess.Lang) }, rcs));
                empt_table.setWidthToCells(table1_widths);
                ret_struct.items.Add(new itemClass(empt_table));
            }
            // Objects appear in the order their first alarm appears in all_alarms. Example: alarms
            // for objects A, B, A give a table for A holding both of its alarms, then one for B.
            // The third alarm is skipped by the Contains check.
            foreach (fmAlarm alarm in all_alarms)
            {
                if (oids.Contains(alarm.oid))
                    continue;

                List<fmAlarm> obj_alarms = filterAlarmsByOid(all_alarms, alarm.oid);
                oids.Add(alarm.oid);

                // Within one object, rows are ordered by alarm start time regardless of input
                // order.
                obj_alarms = obj_alarms.OrderBy(x => x.atime).ToList();
                // The RFID layout is four columns wide, so the colspans and the trailing value in
                // click data become 4 instead of 6.
                if (need_rfid)
                {
                    table1_widths = new List<int>() { 130, 200, 130, 370 };
                }

                Table table1 = new Table();
                CSSStyle csr_1 = new CSSStyle();
                csr_1.colspan = table1_widths.Count; csr_1.bg_color = "#D7E4F2";
                csr_1.font_size = "14";
                // Title row with the object name, spanning every column; csr_1 is reused further
                // down for the NoViolation row.
                table1.rows.Add(new TableRow(new List<string>() { alarm.objName }, csr_1));
                csr_1.font_size = string.Empty;
                CSSStyle csr_h1 = new CSSStyle();
                csr_h1.font_color = "#4c4c4c";
                csr_h1.font_bold = true;

                if (!need_rfid)
                {
                    TableRow trh = new TableRow(new List<string>()
                    { WebStatic.lang.translate("Criticality", sess.Lang),WebStatic.lang.translate("Event", sess.Lang),
                        WebStatic.lang.translate("BeginPeriod", sess.Lang),WebStatic.lang.translate("EndPeriod", sess.Lang),
                        WebStatic.lang.translate("Duration", sess.Lang),WebStatic.lang.translate("Address", sess.Lang)  }, csr_h1);
                    table1.rows.Add(trh);
                }
                else
                {
                    TableRow trh = new TableRow(new List<string>()
                    { WebStatic.lang.translate("Criticality", sess.Lang),WebStatic.lang.translate("Event", sess.Lang),
                        WebStatic.lang.translate("Time", sess.Lang),WebStatic.lang.translate("Driver", sess.Lang)}, csr_h1);


                    table1.rows.Add(trh);
                }
                table1.setWidthToCells(table1_widths);

                ret_struct.items.Add(new itemClass(table1));
                if (obj_alarms.Count == 0)
                {
                    csr_1.bg_color = CSSStyle.colorToHex(Color.LightGreen);
                    table1.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoViolation", sess.Lang) }, csr_1));
                    continue;
                }

                // A manager holding only this object, with SetWorkReports called before any object
                // is taken from it. It is read only in the RFID branch but is built for every
                // object.
                ObjectsManager om_sec = new ObjectsManager(worker, new List<UInt64>() { alarm.oid }, sess.Lang);
                om_sec.SetWorkReports();
                    // Running sum of alarm durations for the totals row.
                    TimeSpan ats_time = new TimeSpan();
                foreach (fmAlarm src in obj_alarms)
                {
                        if(!need_rfid)
                        {
                            // Duration is whole seconds from begin to end, formatted by
                            // ToStringTime. Example: 10:00:00 to 10:12:30 gives 750 seconds. A
                            // missing or empty address shows the translated NoData text.
                            TableRow tr = new TableRow(new List<string>()
                                { fmAlarm.getPriorText(src.prior,sess.Lang), src.alText,
                                    worker.GetCultureDateTime(src.atime.AddHours(sess.Time_zone),sess.Lang),
                                    worker.GetCultureDateTime(src.ztime.AddHours(sess.Time_zone),sess.Lang), 
                                    WebStatic.ToStringTime(Convert.ToInt64((src.ztime - src.atime).TotalSeconds), WebStatic.lang, sess.Lang),
                                    string.IsNullOrEmpty(src.address) ? WebStatic.lang.translate("NoData", sess.Lang) : src.address}, new CSSStyle());

                            // Only the criticality cell is coloured, using the colour for the
                            // alarm's priority.
                            tr.cells[0].style.font_color = CSSStyle.colorToHex(fmAlarm.getPriorColor(src.prior));
                            // Click data carries the object id, the unshifted begin and end times
                            // in WebStatic.datePatt, and the column count.
                            tr.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", src.oid, src.atime.ToString(WebStatic.datePatt), src.ztime.ToString(WebStatic.datePatt), table1_widths.Count);

                            table1.rows.Add(tr);
                        } else
                        {
                            // Driver lookup: the last rfid sensor value in the five hours ending
                            // at the alarm's end time is mapped to a driver name for the object's
                            // company. If the object, the sensor or a value is missing, the driver
                            // cell stays empty.
                            FObject fobj = om_sec.getObject(src.oid);
                            ulong comp_id = fobj != null ? WebStatic.getCompanyIdByObjectId(worker, fobj.oid) : 0;
                            string address_rfid = "";
                            if (fobj != null)
                            {
                                Fsensor rfid_sens = fobj.reports_manager.getSensor4Report("rfid");
                                if (rfid_sens != null)
                                {
                                    string strrfid = (string)fobj.reports_manager.getReportData(src.ztime.AddHours(-5), src.ztime, "last", "last", rfid_sens);
                                    if (!string.IsNullOrEmpty(strrfid))
                                    {
                                        address_rfid = fmDriver.getNameByRFID(worker,strrfid, comp_id,false);
                                    }
                                }
                            }
                            TableRow tr = new TableRow(new List<string>()
                                { fmAlarm.getPriorText(src.prior,sess.Lang), src.alText,
                                    worker.GetCultureDateTime(src.atime.AddHours(sess.Time_zone),sess.Lang),
                                    address_rfid}, new CSSStyle());

                            tr.cells[0].style.font_color = CSSStyle.colorToHex(fmAlarm.getPriorColor(src.prior));
                            tr.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", src.oid, src.atime.ToString(WebStatic.datePatt), src.ztime.ToString(WebStatic.datePatt), table1_widths.Count);

                            table1.rows.Add(tr);
                        }
                    // Durations are summed in both layouts, even though the RFID layout shows no
                    // per-row duration. Example: alarms of 5 and 20 minutes give a total of 1500
                    // seconds.
                    ats_time += src.ztime - src.atime;
                }
                List<string> totals = new List<string>();
                totals.Add(String.Format("{0}: {1}, {2}: {3}", WebStatic.lang.translate("InTotal", sess.Lang), obj_alarms.Count,
                    WebStatic.lang.translate("Duration", sess.Lang),
                    WebStatic.ToStringTime(Convert.ToInt64(ats_time.TotalSeconds), WebStatic.lang, sess.Lang)));
                // The totals row puts the alarm count and the summed duration into one cell
                // spanning all columns.
                TableRow tr_total = new TableRow(totals, new CSSStyle(true) { colspan = table1_widths.Count });
                table1.rows.Add(tr_total);

                // Widths are applied again now that the data and totals rows exist.
                table1.setWidthToCells(table1_widths);
            }

            return ret_struct;
        }
        /// <summary>
        /// Fills and returns the report it is given rather than creating one. An empty
        /// filter_obj_uids means no filtering, and a min_duration_secs of zero or less disables the
        /// duration filter. evnt_alarms stays the empty list set below unless group_by_obj is true.
        /// </summary>
        public static Structure getReportByEvent(FMWork worker, DateTime start, DateTime stop, fmEvent evnt, fmSession sess, Structure report,
            List<UInt64> filter_obj_uids, int min_duration_secs, out List<fmAlarm> evnt_alarms, bool group_by_obj,bool need_rfid=false)
        {
            evnt_alarms = new List<fmAlarm>();
            List<int> table1_widths = new List<int> { 130, 150, 130, 130, 100, 270 };
            try
            {
                // Unlike getReportByObject, this period header has no GMT offset label.
                report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);
                report.rep_name=WebStatic.lang.translate("EventsReport",sess.Lang);
                
                // One table serves the whole event; the column after criticality names the object
                // rather than the event.
                Table table1 = new Table();

                if (need_rfid)
                {
                    table1_widths = new List<int>() { 130, 200, 130, 370 };
                }

                CSSStyle csr_1 = new CSSStyle();
                csr_1.colspan = table1_widths.Count; csr_1.bg_color = "#D7E4F2";
                csr_1.font_size = "14";
                table1.rows.Add(new TableRow(new List<string>() { evnt.Name }, csr_1));
                csr_1.font_size = string.Empty;
                CSSStyle csr_h1 = new CSSStyle();
                csr_h1.font_color = "#4c4c4c";
                csr_h1.font_bold = true;
                if (!need_rfid)
                {
                    TableRow trh = new TableRow(new List<string>()
                    { WebStatic.lang.translate("Criticality",sess.Lang),WebStatic.lang.translate("Object",sess.Lang),
                        WebStatic.lang.translate("BeginPeriod",sess.Lang),WebStatic.lang.translate("EndPeriod",sess.Lang),
                        WebStatic.lang.translate("Duration",sess.Lang),WebStatic.lang.translate("Address",sess.Lang)  }, csr_h1);

                    table1.rows.Add(trh);
                    
                } else
                {
                    TableRow trh = new TableRow(new List<string>()
                    { WebStatic.lang.translate("Criticality",sess.Lang),WebStatic.lang.translate("Object",sess.Lang),
                        WebStatic.lang.translate("Time",sess.Lang),WebStatic.lang.translate("Driver",sess.Lang)}, csr_h1);

                    

                    table1.rows.Add(trh);
                }
                table1.setWidthToCells(table1_widths);

                report.items.Add(new itemClass(table1));

                // When the filter is non-empty, Intersect keeps the event's object order and also
                // drops duplicate ids.
                List<UInt64> business_objects = evnt.GetObjectsOids(worker);
                if (filter_obj_uids.Count > 0)
                {
                    business_objects = business_objects.Intersect(filter_obj_uids).ToList();
                }
                // With no assigned objects, or none left after filtering, a light-pink
                // noAssignment row is added and the report returned. evnt_alarms is then empty
                // whatever group_by_obj is.
                if (business_objects.Count == 0)
                {
                    csr_1.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    table1.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("noAssignment", sess.Lang) }, csr_1));

                    return report;
                }
                // All remaining objects are loaded together, and SetWorkReports is called before
                // getObject or reports_manager are used.
                ObjectsManager om = new ObjectsManager(worker, business_objects, sess.Lang);
                om.SetWorkReports();

                List<fmAlarm> rep1 = new List<fmAlarm>();

                // One FMAclient, built for the event's company, is shared by every rule evaluation
                // below.
                FMAclient fma = new FMAclient(worker, evnt.Company_id, sess.Lang);
                foreach (UInt64 oid in business_objects)
                {
                    List<UInt64> event_sensors = evnt.getSensors(worker, oid);
                    if (event_sensors.Count == 0)
                        continue;

                    FObject obj = om.getObject(oid);
                    if (obj == null) continue;
                    // Sensors missing on the object, and those whose simple system name is
                    // distance or allmotohours, are skipped and give no alarms.
                    foreach (UInt64 ev_sens in event_sensors)
                    {
                        Fsensor senSens = obj.sensorManager.getSensor(ev_sens);
                        if (senSens == null) continue;
                        if (senSens.sensor_sys_name_simple == "distance" || senSens.sensor_sys_name_simple == "allmotohours")
                            continue;
                        // Rules linking this sensor to this event; with none, the graph is never
                        // loaded.
                        List<fmEventSensor> fmsL = fmEventSensor.getEventsSensorsBySensorId(worker, ev_sens, evnt.Event_id);
                        if (fmsL.Count == 0)
                            continue;

                        // Graph values cover the whole period, with the session time zone passed
                        // in the options string as dtz. A null or empty result skips the sensor.
                        ApiParamValues graphvals = (ApiParamValues)obj.reports_manager.getReportData(start, stop,
                            "graph", "graph;dtz=" + sess.Time_zone.ToString(), senSens);


                        if (graphvals == null || graphvals.vals.Count == 0)
                            continue;
                        // Alarms from every rule are appended as they come, with no deduplication
                        // or sorting.
                        foreach (fmEventSensor fms in fmsL)
                        {
                            rep1.AddRange(fms.getAlarmsList(graphvals, obj, senSens, fma));
                        }
                    }
                }
                // Keeps alarms lasting at least min_duration_secs. Example: with 60, an alarm of
                // 59 seconds is dropped and one of exactly 60 seconds is kept.
                if (min_duration_secs > 0)
                {
                    List<fmAlarm> rep2 = new List<fmAlarm>();
                    foreach (fmAlarm a in rep1)
                    {
                        if ((a.ztime - a.atime).TotalSeconds >= min_duration_secs)
                            rep2.Add(a);
                    }
                    rep1 = rep2;
                }
                // In grouped mode the table keeps only its title and header, and the filtered
                // alarms go to the caller through evnt_alarms.
                if (group_by_obj)
                {
                    evnt_alarms = rep1;
                    return report;
                }
                // No alarms left after filtering gives a single light-green NoViolation row.
                if (rep1.Count == 0)
                {
                    csr_1.bg_color = CSSStyle.colorToHex(Color.LightGreen);
                    table1.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoViolation", sess.Lang) }, csr_1));

                    return report;
                }

                TimeSpan ats_time = new TimeSpan();
                // Rows follow rep1's order (object, then sensor, then rule), not one overall time
                // order.
                foreach (fmAlarm src in rep1)
                {
                    if(!need_rfid)
                    {
                        TableRow tr = new TableRow(new List<string>()
                                {   fmAlarm.getPriorText(src.prior,sess.Lang),src.objName,
                                    worker.GetCultureDateTime(src.atime.AddHours(sess.Time_zone),sess.Lang),
                                    worker.GetCultureDateTime(src.ztime.AddHours(sess.Time_zone),sess.Lang), 
                                    WebStatic.ToStringTime(Convert.ToInt64((src.ztime - src.atime).TotalSeconds), WebStatic.lang, sess.Lang),
                                    string.IsNullOrEmpty(src.address) ? WebStatic.lang.translate("NoData", sess.Lang) : src.address}, new CSSStyle());

                        tr.cells[0].style.font_color = CSSStyle.colorToHex(fmAlarm.getPriorColor(src.prior));
                        tr.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", src.oid, src.atime.ToString(WebStatic.datePatt), src.ztime.ToString(WebStatic.datePatt), table1_widths.Count);

                        table1.rows.Add(tr);
                    } else
                    {
                        // Same RFID driver lookup as in getReportByObject, using the manager that
                        // holds all the event's objects.
                        FObject fobj = om.getObject(src.oid);
                        ulong comp_id = fobj != null ? WebStatic.getCompanyIdByObjectId(worker, fobj.oid) : 0;
                        string address_rfid = "";
                        if (fobj != null)
                        {
                            Fsensor rfid_sens = fobj.reports_manager.getSensor4Report("rfid");
                            if (rfid_sens != null)
                            {
                                string strrfid = (string)fobj.reports_manager.getReportData(src.ztime.AddHours(-5), src.ztime, "last", "last", rfid_sens);
                                if (!string.IsNullOrEmpty(strrfid))
                                {
                                    address_rfid = fmDriver.getNameByRFID(worker,strrfid, comp_id,false);
                                }
                            }
                        }
                        TableRow tr = new TableRow(new List<string>()
                                {   fmAlarm.getPriorText(src.prior,sess.Lang),src.objName,
                                    worker.GetCultureDateTime(src.atime.AddHours(sess.Time_zone),sess.Lang),
                                    address_rfid
                                }, new CSSStyle());

                        tr.cells[0].style.font_color = CSSStyle.colorToHex(fmAlarm.getPriorColor(src.prior));
                        tr.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", src.oid, src.atime.ToString(WebStatic.datePatt), src.ztime.ToString(WebStatic.datePatt), table1_widths.Count);

                        table1.rows.Add(tr);

                    }
                    // Sum of durations for the totals row, added in both layouts.
                    ats_time += src.ztime - src.atime;
                }
                List<string> totals = new List<string>();
                totals.Add(String.Format("{0}: {1}, {2}: {3}", WebStatic.lang.translate("InTotal", sess.Lang), rep1.Count,
                    WebStatic.lang.translate("Duration", sess.Lang),
                    WebStatic.ToStringTime(Convert.ToInt64(ats_time.TotalSeconds), WebStatic.lang, sess.Lang)));
                // Totals row with count and summed duration spanning all columns, as in
                // getReportByObject.
                TableRow tr_total = new TableRow(totals, new CSSStyle(true) { colspan = table1_widths.Count });

                table1.rows.Add(tr_total);
                table1.setWidthToCells(table1_widths);
            }
            catch (Exception e)
            {
                // Any exception is logged under the EventsReport key, and the report is returned
                // as far as it was built, with evnt_alarms still the empty list.
                worker.AddError("EventsReport", e);
            }
            return report;
        }
    }
}
