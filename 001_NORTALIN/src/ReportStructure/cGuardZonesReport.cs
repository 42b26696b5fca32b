/*
 * Builds a report of where objects are relative to geozones, listing either the objects found in a
 * zone or those outside every zone. GetReportInfo collects for each object the last fix in the
 * requested period, its coordinate type from the di100 sensor and the first company geozone
 * containing it. For objects outside zones it also looks up the address of that fix and of the
 * previous one, and an object with no packets today is marked NC. getReport filters these by
 * zoneId, sorts by name and lays out a four- or five-column table, while GetZones caches each
 * company's geozone list for this report and cGuardLocationReport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.geoZones;
using NORTALIN.Sensors;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// служебный класс информации о местонахождении объекта
    /// </summary>
    public class objectInfo
    {
        public ulong objectId;
        public string objectName;
        /// <summary>
        /// Id of the first geozone containing the last fix; 0 means none was found, and getReport
        /// uses exactly this to split objects into in-zone and out-of-zone lists.
        /// </summary>
        public ulong zoneId;
        public string zoneName;
        /// <summary>
        /// Time of the last fix in the period; MinValue when there was none, which getReport prints
        /// as an empty cell.
        /// </summary>
        public System.DateTime lastTime = System.DateTime.MinValue;
        public string Address = "";
        /// <summary>
        /// GPS or LBS from the di100 value at the fix time, or NC when no packets arrived today;
        /// empty if neither applies.
        /// </summary>
        public string coordType = "";
        /// <summary>
        /// Address of the fix before the last one, filled only for objects outside zones.
        /// </summary>
        public string prevAddress = "";
    }
    /// <summary>
    /// класс формирования отчета о контроле перемещения объектов
    /// </summary>
    public class cGuardZonesReport
    {
        /// <summary>
        /// Получение информации о местонахождении объектов
        /// </summary>
        /// <param name="worker">текущий FMWork</param>
        public static List<objectInfo> GetReportInfo(FMWork worker, List<ulong> oids, DateTime start, DateTime stop, fmSession sess)
        {
            List<objectInfo> res = new List<objectInfo>();

            // Geozone lists per company, loaded once and reused by every object of the same
            // company.
            Hashtable zonesHash = new Hashtable();

            try
            {
                ObjectsManager OM = new ObjectsManager(worker, oids, sess.Lang);
                OM.SetWorkReports(); // загружаем менеджеры объектов для работы с отчетами

                // Address lookup client whose CompanyID is switched to each object's company
                // before its lookups.
                FMAclient FMAcli = new FMAclient(worker, 0, sess.Lang);

                foreach (FObject obj in OM.Objs)
                {
                    List<fmGeoZone> gzs = GetZones(worker, ref zonesHash, obj.CompanyId);
                    objectInfo oi = new objectInfo { objectId = obj.oid, objectName = obj.object_name };
                    Fsensor gpsSensor = obj.reports_manager.getSensor4Report("gps");
                    Sensors.Fsensor gsmSensor = obj.sensorManager.getSensor("di100");

                    // Objects without a GPS sensor are left out; an object with a sensor but no
                    // fix in the period is still added with zoneId 0, so it appears in the
                    // out-of-zone list.
                    if (gpsSensor == null) continue;

                    // The position comes from start..stop, while the packet count below covers
                    // today's local day regardless of the requested period.
                    GPSinfo lastGpsInfo = gpsSensor.GetSensorData(start, stop, "lastgpsinfo") as GPSinfo;
                    System.DateTime day = sess.GetLocalTime(System.DateTime.UtcNow).Date;
                    System.DateTime after_the_day = day.AddDays(1).AddSeconds(-1);
                    int lastPaketsCount = worker.SelectCount("f_d_" + obj.oid, "id",
                        String.Format("p_time>={0} and p_time<={1}", worker.GetDateTime(sess.GetUTCTime(day)), worker.GetDateTime(sess.GetUTCTime(after_the_day))));
                    if (lastGpsInfo != null)
                    {
                        oi.lastTime = lastGpsInfo.time;
                        FMAcli.CompanyID = obj.CompanyId;
                        if (gsmSensor != null)
                        {
                            // The di100 value at the exact fix time decides the type: positive
                            // gives LBS, otherwise GPS; with no value the type stays empty.
                            NORTALIN.Web.ApiParamValues gsmHist = gsmSensor.GetSensorData(lastGpsInfo.time, lastGpsInfo.time, "graph") as NORTALIN.Web.ApiParamValues;
                            if ((gsmHist != null) && (gsmHist.vals.Count > 0))
                            {
                                if (gsmHist.vals[0].val > 0) oi.coordType = "LBS"; else oi.coordType = "GPS";
                            }
                        }
                        foreach (fmGeoZone gz in gzs) // проходим по зонам. если координаты внутри какой-то зоны - ставим её в адрес
                        {
                            if (gz.pointIntoZone(lastGpsInfo.lat, lastGpsInfo.lon))
                            {
                                oi.zoneId = gz.geo_id;
                                oi.zoneName = gz.geo_name;
                                break;
                            }
                        }

                        // Only objects outside all zones get addresses: the last fix and the fix
                        // before it, found by prevgpsinfo at the last fix's time.
                        if ((oi.zoneId == 0) && (oi.lastTime > System.DateTime.MinValue))
                        { // нет геозон. определяем местоположение по координатам
                            oi.Address = FMAcli.getAddress(lastGpsInfo.lat, lastGpsInfo.lon, false);
                            GPSinfo prevGpsInfo = gpsSensor.GetSensorData(oi.lastTime, oi.lastTime, "prevgpsinfo") as GPSinfo;
                            if (prevGpsInfo != null)
                                oi.prevAddress = FMAcli.getAddress(prevGpsInfo.lat, prevGpsInfo.lon, false);
                        }
                    }
                    // No packets today replaces any GPS/LBS type with NC.
                    if (lastPaketsCount == 0)
                    {
                        oi.coordType = "NC";
                    }
                    res.Add(oi);
                }
            }
            catch (Exception ex)
            {
                // An exception stops collection; objects processed before it are still returned.
                worker.AddError("GetReportInfo in cGuardZonesReport", ex);
            }
            return res;
        }
        /// <summary>
        /// генерация отчета по контролю местонахождения объектов в зонах
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="objUids">список uid'ов объектов</param>
        /// <param name="sess">сессия пользователя</param>
        /// <param name="inZonesOnly">true - только объекты в зонах, false - только объекты не в зонах</param>
        /// <returns></returns>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, List<ulong> objUids, fmSession sess, bool inZonesOnly=true)
        {
            Structure structure = new Structure();
            // cols - ширины колонок.
            List<int> cols = new List<int> { 250, 150, 120, 300 };
            // Out-of-zone mode adds a previous-address column; both layouts total 820.
            if (!inZonesOnly) cols = new List<int> { 150, 150, 120, 200,200 };
            List<objectInfo> objs = GetReportInfo(worker, objUids, start, stop, sess);
            Table tbl = new Table();

            tbl.style.font_color = "#4c4c4c";
            tbl.header = 1;
            CSSStyle header_cell_st = new CSSStyle();
            header_cell_st.font_color = "#4c4c4c";
            header_cell_st.font_bold = true;
            header_cell_st.width = cols.Sum();
            // The coordinate type column header is fixed text and is not translated.
            TableRow head_row = new TableRow(new List<string> { WebStatic.lang.translate("Object", sess.Lang), WebStatic.lang.translate("LastPakTime", sess.Lang), "GPS/LBS/NC", WebStatic.lang.translate("Geozone", sess.Lang) }, header_cell_st);
            if (!inZonesOnly)
            {
                head_row = new TableRow(new List<string> { WebStatic.lang.translate("Object", sess.Lang), WebStatic.lang.translate("LastPakTime", sess.Lang), "GPS/LBS/NC", WebStatic.lang.translate("Address", sess.Lang),WebStatic.lang.translate("PreviousAddress",sess.Lang) }, header_cell_st);
            }
            tbl.rows.Add(head_row);
            structure.items.Add(new itemClass(tbl));
            structure.rep_name = WebStatic.lang.translate("LocationReportInZones", sess.Lang);
            if (!inZonesOnly)  structure.rep_name = WebStatic.lang.translate("LocationReportOutZones", sess.Lang);

            CSSStyle obj_style = new CSSStyle();
            obj_style.colspan = cols.Count;
            obj_style.bg_color = "#D7E4F2";
            obj_style.font_size = "14";
            obj_style.font_size = string.Empty;
            // zoneId > 0 marks objects found in a zone; the list is built in both modes.
            List<objectInfo> objsInZones = (from x in objs where x.zoneId > 0 orderby x.objectName select x).ToList(); // объекты в зонах
            if (inZonesOnly)
            {
                if (objsInZones.Count>0)
                {
                    foreach(objectInfo oi in objsInZones)
                    {
                        // lastTime is converted to the session's local time for display; a missing
                        // fix gives an empty cell.
                        TableRow cur_row = new TableRow(new List<string> { 
                            oi.objectName, oi.lastTime==DateTime.MinValue?"": worker.GetCultureDateTime(sess.GetLocalTime(oi.lastTime),sess.Lang), oi.coordType,
                            oi.zoneName},
                        new CSSStyle()
                        );
                        tbl.rows.Add(cur_row);
                    }
                }
                else tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoData", sess.Lang) }, new CSSStyle {colspan= cols.Count, font_bold = true})); // нет данных
            }
            else
            {
                // Objects with zoneId 0 include those with no fix in the period, shown with empty
                // time and address.
                List<objectInfo> objsOutZones = (from x in objs where x.zoneId == 0 orderby x.objectName select x).ToList(); // объекты вне зон
                if (objsOutZones.Count > 0)
                {
                    foreach (objectInfo oi in objsOutZones)
                    {
                        TableRow cur_row = new TableRow(new List<string> {
                            oi.objectName, oi.lastTime==DateTime.MinValue?"": worker.GetCultureDateTime(sess.GetLocalTime(oi.lastTime),sess.Lang), oi.coordType,
                           oi.Address, oi.prevAddress},
                        new CSSStyle()
                        );
                        tbl.rows.Add(cur_row);
                    }
                }
                else tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoData", sess.Lang) }, new CSSStyle { colspan = cols.Count, font_bold = true })); // нет данных
            }
            tbl.setWidthToCells(cols);
            // The report is stamped with the current local time of generation, not with start and
            // stop.
            structure.rep_data = worker.GetCultureDateTime(sess.GetLocalTime(System.DateTime.UtcNow), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
            return structure;
        }


        /// <summary>
        /// Returns the cached list for companyId, or loads it with fmGeoZone.GetListByCompanyId and
        /// stores it, so every object of that company receives the same list instance.
        /// </summary>
        internal static List<fmGeoZone> GetZones(FMWork worker, ref Hashtable zonesHash, ulong companyId)
        {
            if (zonesHash.ContainsKey(companyId)) return zonesHash[companyId] as List<fmGeoZone>;
            List<fmGeoZone> res = fmGeoZone.GetListByCompanyId(worker, companyId);
            zonesHash[companyId] = res;
            return res;
        }
    }
}
