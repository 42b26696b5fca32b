/*
 * Builds a report of the vehicles that take grain from harvesters. For each unload into a vehicle,
 * it finds when the vehicle left the unload geozone and when an RFID reader on an object marked
 * isHPP first saw the vehicle's tag after that. GetReportData loads per-company data once (all
 * harvester unloads plus the RFID periods of the HPP objects) into a cache the caller supplies. It
 * then keeps the unloads whose receiver is the given vehicle and can add distance, duration,
 * parking, low-speed stop and external-power-loss figures. getReport turns a list of
 * HarvesterTSInfo into a Structure of tables; times are shifted by the session time zone only when
 * they are formatted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Sensors;
using NORTALIN.Web;
using NORTALIN.Base;

namespace NORTALIN.ReportStructure.AgroReport
{
    public class HarvesterTSReport
    {

        /// <summary>
        /// Starts from the unload stop time, which is returned unchanged when there is no geozone
        /// or no track points. Otherwise it cuts the track from the unload stop to its last point
        /// and takes the end of the first zone entrance period. For example, with stop 10:00 and a
        /// first period ending at 10:07, the result is 10:07; with no entrances it stays 10:00.
        /// </summary>
        private static DateTime GetZoneLeaveTime(HarvesterUnloadInfo unloadInfo)
        {
            DateTime retVal = unloadInfo.stop;
            if (unloadInfo.geoZone == null)
                return retVal;
            if (unloadInfo.allTrack == null || unloadInfo.allTrack.coords.Count == 0)
                return retVal;
            ApiTrack filteredTrack = ReportsManager.filterTrackByPeriodStatic(unloadInfo.allTrack, unloadInfo.stop, unloadInfo.allTrack.coords[unloadInfo.allTrack.coords.Count - 1].dt);
            List<ReportsManager.PeriodsWithDist> zoneEntrances = unloadInfo.geoZone.getZoneEntrances(filteredTrack);
            if (zoneEntrances.Count > 0)
                retVal = zoneEntrances[0].end;
            return retVal;
        }

        private static List<FObject> GetHPPObjects(FMWork worker, UInt64 companyId)
        {
            List<FObject> retVal = new List<FObject>();
            // Selects the ids of objects in the company whose isHPP property is true.
            List<string> hppObjIds = worker.SelectList(new List<string>() { "f_objects", "f_properties" }, "f_objects.object_id",
                "f_properties.key=isHPP and f_properties.value=true and f_properties.object_id=f_objects.object_id and f_objects.company_id=" + companyId,
                true, "");
            if (hppObjIds == null || hppObjIds.Count == 0)
                return retVal;

            // The try wraps the whole loop, so one object that fails to load stops the loop, logs
            // the error and returns only the objects loaded before it.
            try
            {
                foreach (string hppOID in hppObjIds)
                {
                    FObject curObj = new FObject(worker, Convert.ToUInt64(hppOID), true, "ru-ru", null);
                    curObj.SetWorkReport();
                    retVal.Add(curObj);
                }

            }
            catch (Exception ex)
            {
                worker.AddError("GetHPPObjects", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Gathers the periods from every rfid sensor of every HPP object. Each period is copied
        /// into a new record that also carries the object's name, so a later match can show where
        /// the tag was read.
        /// </summary>
        private static List<RFIDPeriods> GetHPPIdents(FMWork worker, DateTime start, DateTime stop, UInt64 companyId)
        {
            List<RFIDPeriods> retVal = new List<RFIDPeriods>();
            List<FObject> hppObjects = GetHPPObjects(worker, companyId);
            if (hppObjects.Count == 0)
                return retVal;
            foreach (FObject curObj in hppObjects)
            {
                List<Fsensor> rfidSensorList = curObj.reports_manager.getSensorList4Report("rfid");
                List<RFIDPeriods> curObjIdents = new List<RFIDPeriods>();
                foreach (var rfidSen in rfidSensorList)
                {
                    var rfidData = (List<RFIDPeriods>)curObj.reports_manager.getReportData(start, stop, "periods", "periods", rfidSen);
                    if (rfidData == null || rfidData.Count == 0)
                        continue;
                    for (int i = 0; i < rfidData.Count; i++)
                    {

                        RFIDPeriods rData = new RFIDPeriods();
                        rData.start = rfidData[i].start;
                        rData.rfid = rfidData[i].rfid;
                        rData.stop = rfidData[i].stop;
                        rData.obj_name = curObj.object_name;
                        curObjIdents.Add(rData);
                    }
                    
                }
                retVal.AddRange(curObjIdents);
            }
            // The ascending sort by start matters: the FirstOrDefault in GetReportData relies on
            // it to pick the earliest read after the zone leave time.
            retVal = retVal.OrderBy(x => x.start).ToList();
            return retVal;
        }

        private static ApiStops GetStops(FObject obj, DateTime start, DateTime stop)
        {
            // min_stop_time is stored in minutes and converted to seconds, so 5 becomes 300. If
            // the property is missing or does not convert, the default of 180 seconds is used.
            int minStopTime = 180;
            try
            {
                minStopTime = Convert.ToInt32(obj.ObjectProperties["min_stop_time"]) * 60;
            }
            catch { }
            return  (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + minStopTime);

        }


        /// <summary>
        /// companyCache is keyed by company id only, so the first call for a company fixes its
        /// unloads and RFID periods for the start, stop and minDurationBetweenUnloads of that call.
        /// Later calls that share the cache reuse that data, so they should pass the same period
        /// and threshold.
        /// </summary>
        public static HarvesterTSInfo GetReportData(FMWork worker, DateTime start, DateTime stop, FObject obj, int minDurationBetweenUnloads,
            bool needAdditInfo, ref List<HarvesterUnloadsForCompany> companyCache)
        {
            HarvesterUnloadsForCompany curCData = companyCache.FirstOrDefault(x => x.companyId == obj.CompanyId);
            if (curCData == null)
            {
                // Loads every harvester of the company, not only those linked to obj, because any
                // of them may have unloaded into this vehicle.
                List<UInt64> harvOIDs = WebStatic.getOidsHarvesters(worker, obj.CompanyId);
                
                HarvesterUnloadsForCompany cData = new HarvesterUnloadsForCompany();
                cData.companyId = obj.CompanyId;
                cData.hppIdents = GetHPPIdents(worker, start, stop, obj.CompanyId);
                foreach (UInt64 curHarvOID in harvOIDs)
                {
                    FObject curObj = new FObject(worker, curHarvOID, true, "ru-ru", null);
                    curObj.SetWorkReport();
                    List<HarvesterUnloadInfo> unloadData = HarvesterUnloadsReport.getReportData(worker, start, stop, curObj, minDurationBetweenUnloads);
                    cData.unloads.AddRange(unloadData);
                }
                companyCache.Add(cData);
                curCData = cData;
            }
            HarvesterTSInfo ret = new HarvesterTSInfo();
            ret.tsId = obj.oid;
            ret.tsName = obj.object_name;
            // Keeps only the unloads whose receiver is this vehicle. With none, the result has a
            // name and id but an empty operations list.
            List<HarvesterUnloadInfo> relatedUnloaded= curCData.unloads.Where(x=>x.receiverId==ret.tsId).ToList();
            if (relatedUnloaded == null || relatedUnloaded.Count == 0)
                return ret;
            ApiStops stops = null;
            // A point counts as stopped at or below 2 unless the gps sensor's min_speed parses.
            // The sensor is only read when additional info is requested.
            double min_stop_speed = 2;
            if (needAdditInfo)
            {
                stops = GetStops(obj, start, stop);
                Fsensor sensor = obj.reports_manager.getSensor4Report("gps");
                if (!WebStatic.StrToDbl(sensor.getSensorsProperty("min_speed"), out min_stop_speed))
                    min_stop_speed = 2;
            }

            foreach (var unload in relatedUnloaded)
            {
                TSOperation op = new TSOperation();
                op.unload = unload;
                op.zoneLeaveTime = GetZoneLeaveTime(unload);
                // Matches the receiver's RFID tag and needs a read that starts strictly after the
                // zone leave time. Because hppIdents is sorted by start, this is the earliest such
                // read.
                RFIDPeriods rData = curCData.hppIdents.FirstOrDefault(x => x.rfid == unload.receiverRFID && x.start > op.zoneLeaveTime);
                if (rData != null)
                {
                    op.HPPEnterTime = rData.start;
                    op.hppName = rData.obj_name;
                }

                // HPPEnterTime stays at DateTime.MinValue when no read matched, so additional
                // figures are built only for trips that reached an HPP object.
                if (needAdditInfo && op.HPPEnterTime != DateTime.MinValue)
                {
                    op.addInfo = new TSAdditionalInfo();
                    ApiTrack tsTrack = ReportsManager.filterTrackByPeriodStatic(unload.allTrack, op.zoneLeaveTime, op.HPPEnterTime);
                    // The distance comes only from the part of the track between the zone leave
                    // time and the HPP entry, divided by 1000 for distKm.
                    op.addInfo.distKm = tsTrack.CountDistance() / 1000;
                    op.addInfo.durationSpan = op.HPPEnterTime - op.zoneLeaveTime;
                    Fsensor ext_sensor = obj.reports_manager.getSensor4Report("extpwr");
                    // The external power data and its ext_pwr_loose alarms cover the whole
                    // start–stop report period passed in.
                    ApiParamValues extPwrData = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph", ext_sensor);
                    List<DeviceWorkReport.deviceWorkAlarmInfo> alarms = DeviceWorkReport.getAlarms(worker, obj, extPwrData, "ext_pwr_loose", 0, 0);
                    op.addInfo.extPwrOffCount = alarms.Count;
                    foreach (var alarm in alarms)
                        op.addInfo.extPwrOffDurationSpan += alarm.stop - alarm.start;
                    // The loop skips stops that ended at or before the zone leave time and breaks
                    // at the first stop that begins at or after the HPP entry. The break assumes
                    // the stops are ordered by time. Each counted stop adds its full duration in
                    // seconds, even the part outside the trip.
                    foreach(StopPoint st in stops.stops)
                    {
                        if(st.endTime<=op.zoneLeaveTime)
                        {
                            continue;
                        }
                        if(st.dt>=op.HPPEnterTime)
                        {
                            break;
                        }
                        op.addInfo.parkingCount++;
                        op.addInfo.parkingDurationSpan = op.addInfo.parkingDurationSpan.Add(TimeSpan.FromSeconds(st.duration));
                        
                    }
                    //artificial stops
                    int startStop = -1;
                    // Counts runs of track points at or below min_stop_speed that end at a faster
                    // point and span more than 3 points. Slow points at indices 2..5 with a fast
                    // point at 6 give 6-2=4 and are counted; slow points 2..4 with a fast point at
                    // 5 give 3 and are not. A slow run that lasts to the end of the track is never
                    // counted.
                    for (int i = 0; i < tsTrack.coords.Count; i++)
                    {
                        if (tsTrack.coords[i].speed<= min_stop_speed)
                        {
                            if (startStop == -1)
                                startStop = i;
                        }
                        else
                        {
                            if (startStop != -1 && i - startStop > 3)
                                op.addInfo.stopsCount++;
                            startStop = -1;
                        }
                    }
                }

                ret.operations.Add(op);
            }


            // Operations are ordered by unload start, whatever order the cached unloads had.
            ret.operations = ret.operations.OrderBy(x => x.unload.start).ToList();
            return ret;
        }

        public static Structure getReport(FMWork worker, List<HarvesterTSInfo> info, DateTime start, DateTime stop,
            NORTALIN.Base.fmSession sess)
        {
            Structure structure = new Structure();
            // The header shows the period converted by the session's hour offset, followed by the
            // GMT suffix for that offset.
            structure.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
                " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
            structure.rep_name = WebStatic.lang.translate("HarvesterTSReport", sess.Lang);
            structure.land_scape = true;
            // Eight widths for the main table and six for the additional table; these counts must
            // match the cells built by the caption and row methods, and their sums set the table
            // widths.
            List<int> colWidths = new List<int>() { 150, 200, 150, 180, 180, 150, 180, 150 };
            List<int> colWidthsAddit = new List<int>() { 150, 200, 110, 140, 140, 170 };

            for (int i = 0; i < info.Count; i++)
            {
                Table tbl = new Table();
                tbl.style.font_color = "#4c4c4c";
                tbl.header = 1;
                tbl.width = colWidths.Sum().ToString();
                tbl.style.margin = "10 0 0 0";

                var capRow = new CSSStyle() { bg_color = "#D7E4F2", font_size = "14" };
                // The vehicle caption table holds a single cell with the vehicle name.
                tbl.rows.Add(new TableRow(new List<string>() { info[i].tsName }, capRow));
                structure.items.Add(new itemClass(tbl));

                foreach (var operation in info[i].operations)
                {
                    // Each operation gets its own table with a caption row and one data row,
                    // rather than sharing one table per vehicle.
                    Table dataTable = new Table();
                    dataTable.style.font_color = "#4c4c4c";
                    dataTable.header = 1;
                    dataTable.width = colWidths.Sum().ToString();
                    dataTable.style.margin = "10 0 0 0";
                    FillTableCaptions(ref dataTable, sess.Lang);

                    dataTable.rows.Add(GetRow(worker,sess, operation));
                    dataTable.setWidthToCells(colWidths);
                    structure.items.Add(new itemClass(dataTable));
                    if (operation.addInfo != null)
                    {
                        // The caption spans all six additional columns.
                        var capStyleAdd = new CSSStyle() { font_size = "14", colspan = colWidthsAddit.Count };
                        Table tbl2 = new Table();
                        tbl2.style.font_color = "#4c4c4c";
                        tbl2.header = 1;
                        tbl2.width = colWidthsAddit.Sum().ToString();
                        tbl2.style.margin = "10 0 0 0";
                        tbl2.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("ExtInfo", sess.Lang) }, capStyleAdd));
                        FillTableAdditCaptions(ref tbl2, sess.Lang);

                        tbl2.rows.Add(GetRowAddit(worker, sess, operation.addInfo));
                        tbl2.setWidthToCells(colWidthsAddit);
                        structure.items.Add(new itemClass(tbl2));
                    }
                }
            }
            return structure;
        }

        /// <summary>
        /// Adds a bold header row of eight translated captions, in the same order as the cells
        /// built by GetRow.
        /// </summary>
        internal static void FillTableCaptions(ref Table tbl, string Lang)
        {
            tbl.style.font_color = "#4c4c4c";

            CSSStyle st = new CSSStyle();
            st.font_color = "#4c4c4c";
            st.font_bold = true;

            TableRow r = new TableRow(new List<string>()
            {
                WebStatic.lang.translate("Time", Lang),
                WebStatic.lang.translate("CombineHarvester", Lang),
                WebStatic.lang.translate("ScrewDuration", Lang),
                WebStatic.lang.translate("Geozone", Lang),
                WebStatic.lang.translate("Agriculture",Lang),
                WebStatic.lang.translate("departure", Lang),
                WebStatic.lang.translate("property_isHPP_name",Lang),
                WebStatic.lang.translate("hppTime",Lang)
            }, st);

            tbl.rows.Add(r);
        }

        /// <summary>
        /// The HPP name and time cells are empty when no RFID read matched.
        /// </summary>
        private static TableRow GetRow(FMWork worker, fmSession sess, TSOperation unload)
        {
            TableRow retVal = new TableRow(new List<string>()
            {
                worker.GetCultureDateTime(unload.unload.start.AddHours(sess.Time_zone),sess.Lang),
                unload.unload.harvesterName,
                WebStatic.ToStringTime(unload.unload.stop-unload.unload.start,sess.Lang),
                unload.unload.geozoneName,
                unload.unload.agricultureName,
                worker.GetCultureDateTime(unload.zoneLeaveTime.AddHours(sess.Time_zone), sess.Lang),
                unload.HPPEnterTime==DateTime.MinValue ? "":unload.hppName,
                unload.HPPEnterTime==DateTime.MinValue ? "" :
                worker.GetCultureDateTime(unload.HPPEnterTime.AddHours(sess.Time_zone), sess.Lang)
            }, new CSSStyle());
            // Click data is set only for matched trips. It carries the receiver id, the zone leave
            // and HPP entry times in WebStatic.datePatt in UTC, and the cell count, which is 8
            // here.
            if(unload.HPPEnterTime!=DateTime.MinValue)
                retVal.clickData= string.Format("'track','{0}','{1}','{2}','{3}'", unload.unload.receiverId,
                    unload.zoneLeaveTime.ToString(WebStatic.datePatt), unload.HPPEnterTime.ToString(WebStatic.datePatt),
                    retVal.cells.Count);
            return retVal;
        }

        /// <summary>
        /// The last two captions share the ext_pwr_loose label, and the second adds the translated
        /// "Duration" in parentheses.
        /// </summary>
        internal static void FillTableAdditCaptions(ref Table tbl, string Lang)
        {
            tbl.style.font_color = "#4c4c4c";

            CSSStyle st = new CSSStyle();
            st.font_color = "#4c4c4c";
            st.font_bold = true;

            TableRow r = new TableRow(new List<string>()
            {
                WebStatic.lang.translate("ParkingCount", Lang),
                WebStatic.lang.translate("StopsCount", Lang),
                WebStatic.lang.translate("Mileage",Lang),
                WebStatic.lang.translate("Duration",Lang),
                WebStatic.lang.translate("ext_pwr_loose",Lang),
                WebStatic.lang.translate("ext_pwr_loose", Lang)+ string.Format(" ({0})",WebStatic.lang.translate("Duration",Lang))
            }, st);

            tbl.rows.Add(r);
        }
        /// <summary>
        /// Mileage is rounded to one decimal place; the counts and durations follow the caption
        /// order of FillTableAdditCaptions.
        /// </summary>
        private static TableRow GetRowAddit(FMWork worker, fmSession sess, TSAdditionalInfo addit)
        {
            TableRow retVal = new TableRow(new List<string>()
            {
                addit.parkingCount.ToString(),
                addit.stopsCount.ToString(),
                Math.Round(addit.distKm,1).ToString(),
                WebStatic.ToStringTime(addit.durationSpan,sess.Lang),
                addit.extPwrOffCount.ToString(),
                WebStatic.ToStringTime(addit.extPwrOffDurationSpan,sess.Lang)
            }, new CSSStyle());
            return retVal;
        }
    }
}
