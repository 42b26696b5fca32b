/*
 * Builds a five-day location grid: one row per object with a GPS sensor and one column per day up
 * to today in the session's local time. For each day the last fix before the day's end is placed
 * in the first geozone containing it, or else turned into an address by reverse lookup. The cell
 * is green, yellow when the di100 sensor shows a positive first value that day, or coral when the
 * fix is from an earlier day or no packets arrived that day. Geozone lists come from
 * cGuardZonesReport.GetZones, cached per company across objects.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Web;
using System.Globalization;
using System.Drawing;
using NORTALIN.geoZones;
using NORTALIN.Sensors;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// One grid cell: the day's address and the colour that marks how current the position is and
    /// how it was obtained.
    /// </summary>
    internal class objectLocationDayInfo // информация о местонахождении объекта за день
    {
        public System.DateTime day = System.DateTime.MinValue;
        public string Address = "";
        public string coordType = "";
        /// <summary>
        /// Stays green unless GetReportInfo finds a reason for yellow or coral.
        /// </summary>
        public Color color = Color.LightGreen;
    }

    /// <summary>
    /// One report row: an object and its five day cells, kept in ascending date order.
    /// </summary>
    internal class objectLocationInfo // информация о местонахождении объекта
    {
        public ulong objectId;
        public string objectName;
        public List<objectLocationDayInfo> days = new List<objectLocationDayInfo>();
    }
    /// <summary>
    /// класс формирования отчета о контроле перемещения объектов
    /// </summary>
    public class cGuardLocationReport
    {
        /// <summary>
        /// Получение информации о местонахождении объектов
        /// </summary>
        /// <param name="worker">текущий FMWork</param>
        private static List<objectLocationInfo> GetReportInfo(FMWork worker, List<ulong> oids, fmSession sess)
        {
            List<objectLocationInfo> res = new List<objectLocationInfo>();
            try
            {
                // Per-company cache of geozone lists shared by all objects in this call.
                Hashtable zonesHash = new Hashtable();
                ObjectsManager OM = new ObjectsManager(worker, oids, sess.Lang);
                OM.SetWorkReports(); // загружаем менеджеры объектов для работы с отчетами
                FMAclient FMAcli = new FMAclient(worker, 0, sess.Lang);

                foreach (FObject obj in OM.Objs)
                {
                    List<fmGeoZone> gzs = cGuardZonesReport.GetZones(worker, ref zonesHash, obj.CompanyId);
                    objectLocationInfo oli = new objectLocationInfo { objectId = obj.oid, objectName = obj.object_name };
                    Fsensor gpsSensor = obj.reports_manager.getSensor4Report("gps");
                    Sensors.Fsensor lbsSensor = obj.sensorManager.getSensor("di100");

                    // Objects without a GPS sensor get no row at all.
                    if (gpsSensor == null) continue;

                    // day is today's local midnight and after_the_day its 23:59:59; both are
                    // converted to UTC for each query and move back one day per step.
                    System.DateTime day = sess.GetLocalTime(System.DateTime.UtcNow).Date;
                    System.DateTime after_the_day = day.AddDays(1).AddSeconds(-1);

                    for (int i = 0; i < 5; i++) // проверяем последние 5 дней
                    {
                        objectLocationDayInfo gldi = new objectLocationDayInfo { day = day };
                        // prevgpsinfo at the end of the day gives the last known fix up to that
                        // moment, which may be from an earlier day.
                        GPSinfo lastGpsInfo = gpsSensor.GetSensorData(sess.GetUTCTime(after_the_day), sess.GetUTCTime(after_the_day), "prevgpsinfo") as GPSinfo;
                        // Number of packets stored for the object in the day's UTC range, in table
                        // f_d_ plus the object id; zero later makes the cell coral.
                        int lastPaketsCount = worker.SelectCount("f_d_" + obj.oid, "id",
                            string.Format("p_time>={0} and p_time<={1}", worker.GetDateTime(sess.GetUTCTime(day)), worker.GetDateTime(sess.GetUTCTime(after_the_day))));
                        if (lastGpsInfo != null)
                        {
                            foreach (fmGeoZone gz in gzs) // проходим по зонам. если координаты внутри какой-то зоны - ставим её в адрес
                            {
                                if (gz.pointIntoZone(lastGpsInfo.lat, lastGpsInfo.lon))
                                {
                                    gldi.Address = gz.geo_name;
                                    break;
                                }
                            }

                            if (string.IsNullOrEmpty(gldi.Address)) // нет геозон. определяем местоположение по координатам
                                gldi.Address = FMAcli.getAddress(lastGpsInfo.lat, lastGpsInfo.lon, false);

                            // A fix older than the day's local midnight means no position arrived
                            // that day, e.g. with the last fix two days back both later cells turn
                            // coral.
                            if (sess.GetLocalTime(lastGpsInfo.time) < day) gldi.color = Color.LightCoral;
                            else
                            {
                                if (lbsSensor != null) // если были посылки, то пробуем узнать тип координат
                                {
                                    NORTALIN.Web.ApiParamValues lbsData = lbsSensor.GetSensorData(sess.GetUTCTime(day), sess.GetUTCTime(after_the_day), "graph") as NORTALIN.Web.ApiParamValues;
                                    if ((lbsData != null) && (lbsData.vals.Count > 0))
                                    {
                                        // A positive first di100 graph value within the day turns
                                        // the cell yellow; this is checked only when the fix is
                                        // from the day itself.
                                        if (lbsData.vals[0].val>0) gldi.color = Color.Yellow;
                                    }
                                }
                            }
                        }
                        // Applied last, so it overrides green or yellow.
                        if (lastPaketsCount == 0) gldi.color = Color.LightCoral;
                        day = day.AddDays(-1);
                        after_the_day = after_the_day.AddDays(-1);
                        oli.days.Add(gldi);
                    }
                    // Days were collected newest first; sorting puts the oldest day in the first
                    // column.
                    oli.days = (from x in oli.days orderby x.day select x).ToList(); // сортируем по дате
                    res.Add(oli);
                }
            }
            catch (System.Exception ex)
            {
                // An exception drops the object being processed and all later ones; objects
                // finished before it are still returned, sorted by name.
                worker.AddError("GetReportInfo in cGuardLocationReport", ex);
            }
            List<objectLocationInfo> rr = (from x in res orderby x.objectName select x).ToList();
            return rr;
        }
        /// <summary>
        /// генерация отчета по контролю местонахождения объектов
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="objUids">список uid'ов объектов</param>
        /// <param name="sess">сессия пользователя</param>
        /// <returns></returns>
        public static Structure getReport(FMWork worker, List<ulong> objUids, fmSession sess)
        {
            Structure structure = new Structure();
            // cols - ширины колонок.
            List<int> cols = new List<int> { 150, 140, 140, 140, 140, 140 };
            // Month names in the column titles use the culture named by sess.Lang, falling back to
            // the invariant culture when it cannot be created.
            System.Globalization.CultureInfo ci = CultureInfo.InvariantCulture;
            try { ci = System.Globalization.CultureInfo.CreateSpecificCulture(sess.Lang); } catch { };
            List<objectLocationInfo> objs = GetReportInfo(worker, objUids, sess);
            Table header_tbl = new Table();

            // создаем шапку таблицы
            header_tbl.style.font_color = "#4c4c4c";
            header_tbl.header = 1;
            CSSStyle header_cell_st = new CSSStyle();
            header_cell_st.font_color = "#4c4c4c";
            header_cell_st.font_bold = true;
            header_cell_st.width = cols.Sum();
            // The object column plus five day columns whose titles are filled from the objects'
            // days below; cols sum to 850.
            TableRow head_row = new TableRow(new List<string> { WebStatic.lang.translate("Object", sess.Lang), "", "", "", "", "" }, header_cell_st);
            header_tbl.rows.Add(head_row);
            structure.items.Add(new itemClass(header_tbl));
            System.DateTime minDate = System.DateTime.MinValue;
            System.DateTime maxDate = System.DateTime.MinValue;
            structure.rep_name = WebStatic.lang.translate("LocationReport", sess.Lang);
            foreach (objectLocationInfo oi in objs)
            {
                TableRow tr = new TableRow(new List<string> { oi.objectName, "", "", "", "", "" }, new CSSStyle());
                // Cell 0 holds the name, so day cells start at 1; every collected object has
                // exactly five days, so c ends at 6 and each object writes the header titles
                // again.
                int c = 1;
                foreach(objectLocationDayInfo gldi in oi.days)
                {
                    head_row.cells[c].data = gldi.day.ToString("dd MMMM", ci);
                    tr.cells[c].data = gldi.Address;
                    tr.cells[c].style.bg_color = CSSStyle.colorToHex(gldi.color);
                    c++;
                    // minDate is the first day of the first object and maxDate the end of the last
                    // day seen; with no objects both stay DateTime.MinValue.
                    if (minDate == System.DateTime.MinValue) minDate = gldi.day.Date;
                    maxDate = gldi.day.Date.AddDays(1).AddSeconds(-1);
                }
                header_tbl.rows.Add(tr);
            }
            structure.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTimeShort(minDate, sess.Lang) +
                " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTimeShort(maxDate, sess.Lang) +
                Structure.GetGMTStringForReport(sess.Time_zone);
            header_tbl.setWidthToCells(cols);
            return structure;
        }
    }
}
