/*
 * Builds the harvester unload report: each period in which the screw sensor was on becomes one
 * unload record, and the records are then laid out as one or more report tables. getReportData
 * reads the screw periods and, if asked, merges those separated by short gaps. For each period it
 * then adds an alarm flag, the agricultural geozone where the unload happened, and the receiving
 * vehicle and driver found by RFID. getReport takes that list and a grouping choice and builds
 * either one table or one table per group. FillTableCaptions and the GetRowFor* helpers must keep
 * the same column order for each grouping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Web;
using NORTALIN.Sensors;
using NORTALIN.geoZones;
using NORTALIN.Agriculture;
using NORTALIN.ReportStructure;
using NORTALIN.Reference;
using NORTALIN.Base;

namespace NORTALIN.ReportStructure.AgroReport
{
    /// <summary>
    /// Static helpers only; no state is kept between calls, so getReportData's output list is the
    /// only link between the data step and the layout step.
    /// </summary>
    public class HarvesterUnloadsReport
    {
        /// <summary>
        /// Selects how getReport splits unloads into tables; the numeric values are set explicitly,
        /// and any value not listed here gives a report with no tables.
        /// </summary>
        public enum GroupUnloadsEnum
        {
            None = 0,
            Harvester = 1,
            Agizone = 2,
            Receiver = 3,
            Driver = 4,
        }

        /// <summary>
        /// Merges neighbouring screw periods whose gap is shorter than minDurationBetweenUnloads
        /// seconds. The gap is measured from the end of period i to the start of period i+1.
        /// Example with a 60 s limit: A at 10:00:00 for 60 s, B at 10:01:20 for 30 s, C at 10:10:00
        /// for 40 s. The A–B gap is 20 s, so A is stretched to B's end (110 s). The B–C gap is 490
        /// s, so A is emitted, and C is emitted too because it is the last pair. The result is
        /// A(110 s), C.
        /// </summary>
        private static ApiRepDI FilterByMinDuratuinBetweenUnloads(int minDurationBetweenUnloads, ApiRepDI screwPeriods)
        {
            // With zero or one period there is nothing to merge, so the input object itself is
            // returned and not a copy.
            if (screwPeriods.Igns.Count <= 1) return screwPeriods;
            // Only oid and result are carried over; the merged period list is rebuilt from scratch
            // in ret.Igns.
            ApiRepDI ret = new ApiRepDI();
            ret.oid = screwPeriods.oid;
            ret.result = screwPeriods.result;
            // Holds the first period of the current run of merged periods, or null when no run is
            // open. That element is changed in place, so the caller's list sees the longer
            // duration too.
            RepDIon unite = null;
            for (int i = 0; i < screwPeriods.Igns.Count - 1; i++)
            {
                // Math.Abs turns an overlap into a positive gap, so two periods that overlap by
                // more than the limit are not merged.
                double dur = Math.Abs((screwPeriods.Igns[i].dt.AddSeconds(screwPeriods.Igns[i].ign_duration) - screwPeriods.Igns[i + 1].dt).TotalSeconds);
                // A short gap absorbs period i+1 into the open run; the run's duration is
                // recomputed each time, from its own start to the end of i+1.
                if (dur < minDurationBetweenUnloads)
                {
                    // Opens a run on period i; period i+1 is never added on its own, because the
                    // run now covers it.
                    if (unite == null) unite = screwPeriods.Igns[i];
                    // Duration is truncated to whole seconds by the int cast.
                    unite.ign_duration = (int)(screwPeriods.Igns[i + 1].dt.AddSeconds(screwPeriods.Igns[i + 1].ign_duration) - unite.dt).TotalSeconds;
                }
                else
                {
                    // A long gap closes the open run; period i was already absorbed into it, so
                    // only the run itself is emitted.
                    if (unite != null)
                    {
                        ret.Igns.Add(unite);
                        unite = null;
                        // The loop stops one short of the last index, so on the final pair the
                        // trailing period must be added here, or it would be lost.
                        if(i == screwPeriods.Igns.Count-2) ret.Igns.Add(screwPeriods.Igns[i+1]);
                    }
                    else
                    {
                        // Period i stands alone: it was not absorbed by an earlier run and is not
                        // merged with the next.
                        ret.Igns.Add(screwPeriods.Igns[i]);
                        // Same last-pair rule as above, for the case where no run was open.
                        if(i == screwPeriods.Igns.Count-2) ret.Igns.Add(screwPeriods.Igns[i+1]);
                    }
                }
            }
            // A run still open after the loop reaches to the last period and has not been emitted
            // yet.
            if (unite != null) ret.Igns.Add(unite);
            return ret;
        }
        /// <summary>
        /// Returns one HarvesterUnloadInfo per screw-on period of obj between start and stop, in
        /// the order the periods come from the screw data. Setting minDurationBetweenUnloads to 0
        /// or less turns off the merging of close periods.
        /// </summary>
        public static List<HarvesterUnloadInfo> getReportData(FMWork worker, DateTime start, DateTime stop, FObject obj, int minDurationBetweenUnloads)
        {
            List<HarvesterUnloadInfo> ret = new List<HarvesterUnloadInfo>();
            // Any exception is logged with the object id, and the list built so far is returned,
            // so a failure partway gives a partial report and not an error.
            try
            {
                // Without a "screw" sensor there are no unload periods, so an empty list is
                // returned before any other data is loaded.
                Fsensor screw = obj.reports_manager.getSensor4Report("screw");
                if (screw == null)
                {
                    return ret;
                }
                // The alarm sensor is optional; it is only used below when it is not null.
                Fsensor screw_alarm = obj.reports_manager.getSensor4Report("screw_alarm");
                // Screw-on intervals are read through the "motohours" report, so each interval is
                // a period with a start dt and an ign_duration in seconds.
                ApiRepDI screw_periods = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours", screw);
                // Merging happens before any per-unload lookups, so each merged period is enriched
                // once, as a single unload.
                if (minDurationBetweenUnloads > 0) screw_periods = FilterByMinDuratuinBetweenUnloads(minDurationBetweenUnloads, screw_periods);
                // Every RFID sensor of the object is tried in turn when looking for the receiver.
                List<Fsensor> rfids = obj.reports_manager.getSensorList4Report("rfid");
                UInt64 companyId = obj.CompanyId;
                // The company's agriculture list decides whether geozone lookup runs at all; an
                // empty list leaves geozone and culture fields unset.
                List<fmAgriculture> agro = WebStatic.getAgricultureList(worker, companyId);
                bool isBreak = false;
                // The full track, the stops and the alarm periods are loaded once for the whole
                // range, then cut down to each unload's window inside the loop.
                ApiTrack allTrack = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                // Stop points are only used as a fallback when the track has no points inside an
                // unload window.
                ApiStops stops = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + 10);
                ApiRepDI alarm_periods = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours", screw_alarm);

                // Each pass builds one unload record; its window runs from the period start to
                // start plus ign_duration seconds.
                foreach (RepDIon screw_period in screw_periods.Igns)
                {
                    // The full track is stored on every unload record, not just the slice for its
                    // own window.
                    HarvesterUnloadInfo unload = new HarvesterUnloadInfo
                    {
                        start = screw_period.dt,
                        stop = screw_period.dt.AddSeconds(screw_period.ign_duration),
                        harvesterId = obj.oid,
                        harvesterName = obj.object_name,
                        allTrack = allTrack
                    };
                    // An unload is flagged as an alarm unload when any alarm-sensor period falls
                    // inside its window, as returned by getEditedPeriods.
                    if (screw_alarm != null)
                    {
                        // mSens holds the alarm periods cut down to this unload's start and stop.
                        ApiRepDI mSens = obj.reports_manager.getEditedPeriods(unload.start, unload.stop, alarm_periods);
                        if (mSens.Igns.Count > 0) unload.isAlarmUnload = true;
                    }
                    // Zone matching first uses track points inside the unload window and falls
                    // back to stop points only when there are none.
                    if (agro.Count > 0)
                    {
                        // The track is cut down to the unload window; the trailing true is passed
                        // as given to filterTrackByPeriod.
                        ApiTrack ptrack = obj.reports_manager.filterTrackByPeriod(allTrack, unload.start, unload.stop, true);
                        // When the slice is empty the else branch tries stop points instead, so an
                        // unload with neither keeps geozoneId 0.
                        if (ptrack.coords.Count > 0)
                        {
                            // The zone list is rebuilt from every geozone of every agriculture for
                            // each unload; zones whose geo_id is 0 are left out.
                            List<fmGeoZone> zones = new List<fmGeoZone>();
                            for (int i = 0; i < agro.Count; i++)
                                for (int j = 0; j < agro[i].GeoZones.Count; j++)
                                {
                                    fmGeoZone gz = new fmGeoZone(worker, agro[i].GeoZones[j], true);
                                    // Zones with geo_id 0 are skipped, which keeps 0 free to mean
                                    // "no zone" in the Agizone grouping of getReport.
                                    if (gz.geo_id != 0) zones.Add(gz);
                                }

                            // isBreak is shared with the stop and RFID searches below, so it is
                            // reset before each search.
                            isBreak = false;
                            // The first track point, in time order, that lies in any zone wins.
                            // Zones are checked in list order, so if zones overlap, the earlier
                            // agriculture's zone is chosen.
                            foreach (TrackPoint tp in ptrack.coords)
                            {
                                foreach (fmGeoZone zone in zones)
                                {
                                    if (zone.pointIntoZone(tp.lat, tp.lon))
                                    {
                                        unload.geozoneId = zone.geo_id;
                                        unload.geozoneName = zone.geo_name;
                                        unload.agricultureName = zone.culture_name;
                                        unload.geoZone = zone;
                                        isBreak = true;
                                        break;
                                    }
                                }
                                if (isBreak)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Fallback: stop points inside the unload window are matched against
                            // the same zone set, with the same first-match rule.
                            List<StopPoint> stopPoints = obj.reports_manager.filterStopsByPeriod(stops, unload.start, unload.stop);
                            if (stopPoints.Count > 0) {
                                // Same zone list as in the track branch, rebuilt here because that
                                // branch did not run.
                                List<fmGeoZone> zones = new List<fmGeoZone>();
                                for (int i = 0; i < agro.Count; i++)
                                    for (int j = 0; j < agro[i].GeoZones.Count; j++)
                                    {
                                        fmGeoZone gz = new fmGeoZone(worker, agro[i].GeoZones[j], true);
                                        if (gz.geo_id != 0) zones.Add(gz);
                                    }

                                // Stops are scanned in the order filterStopsByPeriod returns them,
                                // and the first stop inside any zone decides the geozone.
                                isBreak = false;
                                foreach (StopPoint sp in stopPoints)
                                {
                                    foreach (fmGeoZone zone in zones)
                                    {
                                        if (zone.pointIntoZone(sp.lat, sp.lon))
                                        {
                                            unload.geozoneId = zone.geo_id;
                                            unload.geozoneName = zone.geo_name;
                                            unload.agricultureName = zone.culture_name;
                                            unload.geoZone = zone;
                                            isBreak = true;
                                            break;
                                        }
                                    }
                                    if (isBreak)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // lastRFID keeps the last tag read, so there is still a receiver to look up or
                    // show if no driver record matches.
                    string lastRFID = "";
                    isBreak = false;
                    foreach (Fsensor rfid in rfids)
                    {
                        // RFID periods are requested only for this unload's window, one sensor at
                        // a time.
                        List<RFIDPeriods> rfid_periods = (List<RFIDPeriods>)obj.reports_manager.getReportData(unload.start, unload.stop, "periods", "periods", rfid);
                        if (rfid_periods.Count == 0) continue;
                        // Periods are scanned from last to first, so the latest tag in the window
                        // that maps to a driver is chosen.
                        for (int i = rfid_periods.Count - 1; i >= 0; i--)
                        {
                            string rfidNumber = rfid_periods[i].rfid;
                            // Set before the lookup, so if nothing matches, lastRFID ends up as
                            // the earliest tag of the last sensor that had periods.
                            lastRFID = rfidNumber;
                            // The driver binding is looked up at the end of the RFID period, not
                            // at the end of the unload.
                            fmDriverObj driver_obj = fmDriverObj.LoadByDriverRFIDAndPeriod(worker, rfidNumber, rfid_periods[i].stop);
                            // An unknown tag does not stop the search; earlier periods and later
                            // sensors are still tried.
                            if (driver_obj == null) continue;
                            unload.receiverId = driver_obj.Object_id;
                            unload.receiverName = driver_obj.NameObject;
                            unload.receiverRFID = rfidNumber;
                            unload.driverId = driver_obj.Driver_id;
                            unload.driverName = driver_obj.NameDriver;
                            isBreak = true;
                            break;
                        }
                        if (isBreak) break;
                    }
                    // Second try when no driver matched: look the tag up as bound to an object at
                    // the unload's stop time, which gives a receiver but no driver.
                    if (unload.receiverId == 0 && !string.IsNullOrEmpty(lastRFID))
                    {
                        // This lookup uses unload.stop, unlike the driver lookup, which uses the
                        // RFID period's stop.
                        fmRFIDToObj obj_rfid = fmRFIDToObj.LoadByDriverRFIDAndPeriod(worker, lastRFID, unload.stop);
                        if (obj_rfid != null)
                        {
                            unload.receiverId = obj_rfid.Object_id;
                            unload.receiverName = obj_rfid.NameObject;
                            unload.receiverRFID = lastRFID;
                        }
                    }
                    // Last resort: the raw tag is shown as the receiver name while receiverId
                    // stays 0, so in Receiver grouping such unloads fall into the "No" group.
                    if (unload.receiverId == 0 && !string.IsNullOrEmpty(lastRFID))
                    {
                        unload.receiverName = lastRFID;
                        unload.receiverRFID = lastRFID;
                    }
                    // Each screw period produces exactly one record, whether or not zone, receiver
                    // or driver were found.
                    ret.Add(unload);
                }                
            }
            catch (Exception ex)
            {
                // Logged message names the method, the class and the object id.
                worker.AddError("getReportData in " + "HarvesterUnloadsReport" + ". obj_uid=" + obj.oid, ex);
            }
            // Empty if the object has no screw sensor; partial if an exception cut the loop short.
            return ret;
        }

        /// <summary>
        /// Turns unload records into a Structure whose header shows the period in the session's
        /// time zone. grouping picks one table for all unloads or one table per distinct harvester,
        /// geozone, receiver or driver. info may come from several objects, because grouping by
        /// harvesterId is supported.
        /// </summary>
        public static Structure getReport(FMWork worker, List<HarvesterUnloadInfo> info, DateTime start, DateTime stop, fmSession sess, GroupUnloadsEnum grouping)
        {
            // Start and stop are shifted by sess.Time_zone hours for display, and the GMT suffix
            // shows which offset was used; landscape layout fits the wide tables.
            Structure ret = new Structure()
            {
                rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " +
                            worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " +
                            WebStatic.lang.translate("PeriodTo", sess.Lang) + " " +
                            worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone),
                rep_name = WebStatic.lang.translate("HarvesterUnloadsReport", sess.Lang),
                land_scape = true
            };

            // In every branch the caption row, the row builder and colWidths must have the same
            // number of columns, because setWidthToCells assigns widths by position.
            switch (grouping)
            {
                // A single table of all unloads sorted by start time, numbered 1..n, with 9
                // columns whose widths sum to 1400.
                case GroupUnloadsEnum.None:
                    {
                        // The sorted copy replaces the local info only, so the caller's list keeps
                        // its order.
                        info = info.OrderBy(x => x.start).ToList();
                        // Nine widths for the nine cells that FillTableCaptions and
                        // GetRowForNoneGrouping produce.
                        List<int> colWidths = new List<int> { 40, 160, 200, 150, 150, 150, 200, 200, 150 };
                        Table tbl = new Table();
                        tbl.style.font_color = "#4c4c4c";
                        tbl.header = 1;
                        tbl.width = colWidths.Sum().ToString();
                        FillTableCaptions(ref tbl, sess.Lang, grouping);
                        // num is i + 1, so row numbers start at 1.
                        for (int i = 0; i < info.Count; i++) tbl.rows.Add(GetRowForNoneGrouping(worker, sess, info[i], i + 1));
                        tbl.setWidthToCells(colWidths);
                        ret.items.Add(new itemClass(tbl));
                        break;
                    }
                // One table per harvesterId, in order of each id's first appearance in info; rows
                // within a table are sorted by start. The harvester column is dropped because the
                // group title row shows it.
                case GroupUnloadsEnum.Harvester:
                    {
                        // Tracks ids that already have a table, so each group is built once even
                        // though the outer loop visits every unload.
                        var uniqueIDs = new System.Collections.Generic.HashSet<UInt64>();
                        foreach (HarvesterUnloadInfo unload in info)
                        {
                            if (uniqueIDs.Contains(unload.harvesterId)) continue;
                            uniqueIDs.Add(unload.harvesterId);
                            // The group always contains at least the current unload, so the count
                            // check below never skips and ofObj[0] exists.
                            List<HarvesterUnloadInfo> ofObj = info.Where(x => x.harvesterId == unload.harvesterId).ToList();
                            // Count is never 0 here, because the current unload matches its own
                            // harvesterId.
                            if (ofObj.Count == 0) continue;
                            ofObj = ofObj.OrderBy(x => x.start).ToList();
                            List<int> colWidths = new List<int> { 60, 170, 200, 150, 150, 200, 200, 150 };
                            Table tbl = new Table();
                            tbl.style.font_color = "#4c4c4c";
                            tbl.header = 1;
                            tbl.width = colWidths.Sum().ToString();
                            // Group title row: one cell spanning all columns (colspan = column
                            // count), with a shaded background.
                            CSSStyle lineStyle = new CSSStyle();
                            lineStyle.colspan = colWidths.Count;
                            lineStyle.bg_color = "#D7E4F2";
                            lineStyle.font_size = "14";
                            // The title row goes before the captions, so each table reads: title,
                            // captions, data rows.
                            tbl.rows.Add(new TableRow(new List<string>() { ofObj[0].harvesterName }, lineStyle));
                            // Captions come from the same grouping value, so they match
                            // GetRowForHarvesterGrouping's 8 cells.
                            FillTableCaptions(ref tbl, sess.Lang, grouping);
                            // Numbering restarts at 1 in each group.
                            for (int i = 0; i < ofObj.Count; i++) tbl.rows.Add(GetRowForHarvesterGrouping(worker, sess, ofObj[i], i + 1));
                            tbl.setWidthToCells(colWidths);
                            ret.items.Add(new itemClass(tbl));
                        }
                        break;
                    }
                // One table per geozoneId; unloads with no matched zone share id 0 and are grouped
                // together. Seven columns (widths sum 1140), since zone and culture appear in the
                // title.
                case GroupUnloadsEnum.Agizone:
                    {
                        var uniqueIDs = new System.Collections.Generic.HashSet<UInt64>();
                        foreach (HarvesterUnloadInfo unload in info)
                        {
                            if (uniqueIDs.Contains(unload.geozoneId)) continue;
                            uniqueIDs.Add(unload.geozoneId);
                            // All unloads in the same zone, including the shared no-zone group
                            // when geozoneId is 0.
                            List<HarvesterUnloadInfo> ofObj = info.Where(x => x.geozoneId == unload.geozoneId).ToList();
                            if (ofObj.Count == 0) continue;
                            ofObj = ofObj.OrderBy(x => x.start).ToList();
                            // Seven widths matching the 7 cells of GetRowForZonesGrouping and the
                            // Agizone captions.
                            List<int> colWidths = new List<int> { 60, 170, 200, 160, 200, 200, 150 };
                            Table tbl = new Table();
                            tbl.style.font_color = "#4c4c4c";
                            tbl.header = 1;
                            tbl.width = colWidths.Sum().ToString();
                            CSSStyle lineStyle = new CSSStyle();
                            lineStyle.colspan = colWidths.Count;
                            lineStyle.bg_color = "#D7E4F2";
                            lineStyle.font_size = "14";
                            // Title is "zone (culture)" for a real zone and the translated "No"
                            // for the id 0 group.
                            tbl.rows.Add(new TableRow(new List<string>() { ofObj[0].geozoneId > 0 ? ofObj[0].geozoneName + " (" + ofObj[0].agricultureName + ")" : WebStatic.lang.translate("No", sess.Lang) }, lineStyle));
                            FillTableCaptions(ref tbl, sess.Lang, grouping);
                            for (int i = 0; i < ofObj.Count; i++) tbl.rows.Add(GetRowForZonesGrouping(worker, sess, ofObj[i], i + 1));
                            tbl.setWidthToCells(colWidths);
                            ret.items.Add(new itemClass(tbl));
                        }
                        break;
                    }
                // One table per receiverId; unloads whose receiver was not resolved, including
                // those with only a raw RFID, share id 0.
                case GroupUnloadsEnum.Receiver:
                    {
                        var uniqueIDs = new System.Collections.Generic.HashSet<UInt64>();
                        foreach (HarvesterUnloadInfo unload in info)
                        {
                            if (uniqueIDs.Contains(unload.receiverId)) continue;
                            uniqueIDs.Add(unload.receiverId);
                            List<HarvesterUnloadInfo> ofObj = info.Where(x => x.receiverId == unload.receiverId).ToList();
                            if (ofObj.Count == 0) continue;
                            ofObj = ofObj.OrderBy(x => x.start).ToList();
                            List<int> colWidths = new List<int> { 60, 170, 200, 150, 150, 200, 200, 150 };
                            Table tbl = new Table();
                            tbl.style.font_color = "#4c4c4c";
                            tbl.header = 1;
                            tbl.width = colWidths.Sum().ToString();
                            CSSStyle lineStyle = new CSSStyle();
                            lineStyle.colspan = colWidths.Count;
                            lineStyle.bg_color = "#D7E4F2";
                            lineStyle.font_size = "14";
                            // Receiver id 0 is titled with the translated "No", even when
                            // individual rows had a raw RFID as receiver name.
                            tbl.rows.Add(new TableRow(new List<string>() { ofObj[0].receiverId > 0 ? ofObj[0].receiverName : WebStatic.lang.translate("No", sess.Lang) }, lineStyle));
                            FillTableCaptions(ref tbl, sess.Lang, grouping);
                            for (int i = 0; i < ofObj.Count; i++) tbl.rows.Add(GetRowForReceiverGrouping(worker, sess, ofObj[i], i + 1));
                            tbl.setWidthToCells(colWidths);
                            ret.items.Add(new itemClass(tbl));
                        }
                        break;
                    }
                // One table per driverId; unloads with no matched driver share id 0.
                case GroupUnloadsEnum.Driver:
                    {
                        var uniqueIDs = new System.Collections.Generic.HashSet<UInt64>();
                        foreach (HarvesterUnloadInfo unload in info)
                        {
                            if (uniqueIDs.Contains(unload.driverId)) continue;
                            uniqueIDs.Add(unload.driverId);
                            List<HarvesterUnloadInfo> ofObj = info.Where(x => x.driverId == unload.driverId).ToList();
                            if (ofObj.Count == 0) continue;
                            ofObj = ofObj.OrderBy(x => x.start).ToList();
                            List<int> colWidths = new List<int> { 60, 170, 200, 150, 150, 200, 200, 150 };
                            Table tbl = new Table();
                            tbl.style.font_color = "#4c4c4c";
                            tbl.header = 1;
                            tbl.width = colWidths.Sum().ToString();
                            CSSStyle lineStyle = new CSSStyle();
                            lineStyle.colspan = colWidths.Count;
                            lineStyle.bg_color = "#D7E4F2";
                            lineStyle.font_size = "14";
                            // Driver id 0 is titled with the translated "UnknownDriver" text.
                            tbl.rows.Add(new TableRow(new List<string>() { ofObj[0].driverId > 0 ? ofObj[0].driverName : WebStatic.lang.translate("UnknownDriver", sess.Lang) }, lineStyle));
                            FillTableCaptions(ref tbl, sess.Lang, grouping);
                            for (int i = 0; i < ofObj.Count; i++) tbl.rows.Add(GetRowForDriverGrouping(worker, sess, ofObj[i], i + 1));
                            tbl.setWidthToCells(colWidths);
                            ret.items.Add(new itemClass(tbl));
                        }
                        break;
                    }
            }

            // An unrecognized grouping value skips every case and returns the header with no
            // tables.
            return ret;
        }

        /// <summary>
        /// Adds one bold caption row whose columns match, in order, the cells built by the
        /// GetRowFor* method for the same grouping. The grouped column is left out because the
        /// group title row shows it. An unrecognized grouping adds no row.
        /// </summary>
        internal static void FillTableCaptions(ref Table tbl, string Lang, HarvesterUnloadsReport.GroupUnloadsEnum grouping)
        {
            // Repeats the table font colour that getReport already sets, so the method gives the
            // same look when called on its own.
            tbl.style.font_color = "#4c4c4c";
            CSSStyle style = new CSSStyle();
            style.font_color = "#4c4c4c";
            style.font_bold = true;
            // Changing a column here needs the same change in the matching row builder and in
            // getReport's colWidths list.
            switch (grouping)
            {
                case GroupUnloadsEnum.None:
                    {
                        // Nine captions for the ungrouped table: number, time, harvester, zone,
                        // culture, screw duration, receiver, driver, alarm flag.
                        TableRow row = new TableRow(new List<System.String>(){"#", 
                                                               WebStatic.lang.translate("Time", Lang),
                                                               WebStatic.lang.translate("CombineHarvester", Lang),
                                                               WebStatic.lang.translate("Geozone", Lang),
                                                               WebStatic.lang.translate("Agriculture", Lang),
                                                               WebStatic.lang.translate("ScrewDuration", Lang),
                                                               WebStatic.lang.translate("Recipient", Lang),
                                                               WebStatic.lang.translate("Driver", Lang),
                                                               WebStatic.lang.translate("AlarmUnload", Lang)}, style);
                        tbl.rows.Add(row);
                    }
                    break;
                case GroupUnloadsEnum.Harvester:
                    {
                        TableRow row = new TableRow(new List<System.String>(){"#", 
                                                               WebStatic.lang.translate("Time", Lang),
                                                               WebStatic.lang.translate("Geozone", Lang),
                                                               WebStatic.lang.translate("Agriculture", Lang),
                                                               WebStatic.lang.translate("ScrewDuration", Lang),
                                                               WebStatic.lang.translate("Recipient", Lang),
                                                               WebStatic.lang.translate("Driver", Lang),
                                                               WebStatic.lang.translate("AlarmUnload", Lang)}, style);
                        tbl.rows.Add(row);
                    }
                    break;
                case GroupUnloadsEnum.Agizone:
                    {
                        TableRow row = new TableRow(new List<System.String>(){"#", 
                                                               WebStatic.lang.translate("Time", Lang),
                                                               WebStatic.lang.translate("CombineHarvester", Lang),
                                                               WebStatic.lang.translate("ScrewDuration", Lang),
                                                               WebStatic.lang.translate("Recipient", Lang),
                                                               WebStatic.lang.translate("Driver", Lang),
                                                               WebStatic.lang.translate("AlarmUnload", Lang)}, style);
                        tbl.rows.Add(row);
                    }
                    break;
                case GroupUnloadsEnum.Receiver:
                    {
                        TableRow row = new TableRow(new List<System.String>(){"#", 
                                                               WebStatic.lang.translate("Time", Lang),
                                                               WebStatic.lang.translate("CombineHarvester", Lang),
                                                               WebStatic.lang.translate("Geozone", Lang),
                                                               WebStatic.lang.translate("Agriculture", Lang),
                                                               WebStatic.lang.translate("ScrewDuration", Lang),
                                                               WebStatic.lang.translate("Driver", Lang),
                                                               WebStatic.lang.translate("AlarmUnload", Lang)}, style);
                        tbl.rows.Add(row);
                    }
                    break;
                case GroupUnloadsEnum.Driver:
                    {
                        TableRow row = new TableRow(new List<System.String>(){"#", 
                                                               WebStatic.lang.translate("Time", Lang),
                                                               WebStatic.lang.translate("CombineHarvester", Lang),
                                                               WebStatic.lang.translate("Geozone", Lang),
                                                               WebStatic.lang.translate("Agriculture", Lang),
                                                               WebStatic.lang.translate("ScrewDuration", Lang),
                                                               WebStatic.lang.translate("Recipient", Lang),
                                                               WebStatic.lang.translate("AlarmUnload", Lang)}, style);
                        tbl.rows.Add(row);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds one data row of the ungrouped table. Time is shifted to the session time zone,
        /// and duration is stop minus start. Alarm unloads get a light pink background.
        /// </summary>
        private static TableRow GetRowForNoneGrouping(FMWork worker, fmSession sess, HarvesterUnloadInfo unload, int num)
        {
            TableRow ret = new TableRow(new List<System.String>(){num.ToString(),
                    worker.GetCultureDateTime(unload.start.AddHours(sess.Time_zone), sess.Lang),
                    unload.harvesterName,
                    unload.geozoneName,
                    unload.agricultureName,
                    WebStatic.ToStringTime(unload.stop - unload.start, sess.Lang, true),
                    unload.receiverName,
                    unload.driverName,
                    unload.isAlarmUnload?WebStatic.lang.translate("Yes", sess.Lang):WebStatic.lang.translate("No", sess.Lang)}, new CSSStyle());
            // Highlights alarm unloads so they stand out in any grouping; the same rule appears in
            // every row builder.
            if (unload.isAlarmUnload) ret.style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
            // Click data holds the harvester id and the unshifted start and stop in
            // WebStatic.datePatt format, plus the row's cell count, unlike the displayed time,
            // which is shifted.
            ret.clickData = string.Format("'track','{0}','{1}','{2}','{3}'",
                                         unload.harvesterId,
                                         unload.start.ToString(WebStatic.datePatt),
                                         unload.stop.ToString(WebStatic.datePatt),
                                         ret.cells.Count);
            return ret;
        }

        /// <summary>
        /// Row for the per-harvester table: the same cells as the ungrouped row, minus the
        /// harvester name, giving 8 cells.
        /// </summary>
        private static TableRow GetRowForHarvesterGrouping(FMWork worker, fmSession sess, HarvesterUnloadInfo unload, int num)
        {
            TableRow ret = new TableRow(new List<System.String>(){num.ToString(),
                    worker.GetCultureDateTime(unload.start.AddHours(sess.Time_zone), sess.Lang),
                    unload.geozoneName,
                    unload.agricultureName,
                    WebStatic.ToStringTime(unload.stop - unload.start, sess.Lang, true),
                    unload.receiverName,
                    unload.driverName,
                    unload.isAlarmUnload?WebStatic.lang.translate("Yes", sess.Lang):WebStatic.lang.translate("No", sess.Lang)}, new CSSStyle());
            if (unload.isAlarmUnload) ret.style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
            ret.clickData = string.Format("'track','{0}','{1}','{2}','{3}'",
                                         unload.harvesterId,
                                         unload.start.ToString(WebStatic.datePatt),
                                         unload.stop.ToString(WebStatic.datePatt),
                                         ret.cells.Count);
            return ret;
        }

        /// <summary>
        /// Row for the per-zone table: drops zone and culture, giving 7 cells; the click data still
        /// points to the harvester's track.
        /// </summary>
        private static TableRow GetRowForZonesGrouping(FMWork worker, fmSession sess, HarvesterUnloadInfo unload, int num)
        {
            TableRow ret = new TableRow(new List<System.String>(){num.ToString(),
                    worker.GetCultureDateTime(unload.start.AddHours(sess.Time_zone), sess.Lang),
                    unload.harvesterName,
                    WebStatic.ToStringTime(unload.stop - unload.start, sess.Lang, true),
                    unload.receiverName,
                    unload.driverName,
                    unload.isAlarmUnload?WebStatic.lang.translate("Yes", sess.Lang):WebStatic.lang.translate("No", sess.Lang)}, new CSSStyle());
            if (unload.isAlarmUnload) ret.style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
            ret.clickData = string.Format("'track','{0}','{1}','{2}','{3}'",
                                         unload.harvesterId,
                                         unload.start.ToString(WebStatic.datePatt),
                                         unload.stop.ToString(WebStatic.datePatt),
                                         ret.cells.Count);
            return ret;
        }

        /// <summary>
        /// Row for the per-receiver table: drops the receiver name, giving 8 cells.
        /// </summary>
        private static TableRow GetRowForReceiverGrouping(FMWork worker, fmSession sess, HarvesterUnloadInfo unload, int num)
        {
            TableRow ret = new TableRow(new List<System.String>(){num.ToString(),
                    worker.GetCultureDateTime(unload.start.AddHours(sess.Time_zone), sess.Lang),
                    unload.harvesterName,
                    unload.geozoneName,
                    unload.agricultureName,
                    WebStatic.ToStringTime(unload.stop - unload.start, sess.Lang, true),
                    unload.driverName,
                    unload.isAlarmUnload?WebStatic.lang.translate("Yes", sess.Lang):WebStatic.lang.translate("No", sess.Lang)}, new CSSStyle());
            if (unload.isAlarmUnload) ret.style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
            ret.clickData = string.Format("'track','{0}','{1}','{2}','{3}'",
                                         unload.harvesterId,
                                         unload.start.ToString(WebStatic.datePatt),
                                         unload.stop.ToString(WebStatic.datePatt),
                                         ret.cells.Count);
            return ret;
        }

        /// <summary>
        /// Row for the per-driver table: drops the driver name, giving 8 cells.
        /// </summary>
        private static TableRow GetRowForDriverGrouping(FMWork worker, fmSession sess, HarvesterUnloadInfo unload, int num)
        {
            TableRow ret = new TableRow(new List<System.String>(){num.ToString(),
                    worker.GetCultureDateTime(unload.start.AddHours(sess.Time_zone), sess.Lang),
                    unload.harvesterName,
                    unload.geozoneName,
                    unload.agricultureName,
                    WebStatic.ToStringTime(unload.stop - unload.start, sess.Lang, true),
                    unload.receiverName,
                    unload.isAlarmUnload?WebStatic.lang.translate("Yes", sess.Lang):WebStatic.lang.translate("No", sess.Lang)}, new CSSStyle());
            if (unload.isAlarmUnload) ret.style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
            ret.clickData = string.Format("'track','{0}','{1}','{2}','{3}'",
                                         unload.harvesterId,
                                         unload.start.ToString(WebStatic.datePatt),
                                         unload.stop.ToString(WebStatic.datePatt),
                                         ret.cells.Count);
            return ret;
        }

    }
}
