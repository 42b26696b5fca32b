/*
 * Builds a driver report with three parts: a header giving the period, a table of the driver's
 * work periods on the vehicles of the driver's company, and a summary table of totals. getReport
 * first keeps the company objects on which the driver's RFID is found, either by querying RFID
 * sensor columns or, failing that, by checking the driver assigned for the period. It then gathers
 * each object's RFID periods for that driver and splits them by status sensor into driving, work,
 * rest and availability lists. Each period, sorted by start, becomes a row of mileage, fuel and
 * stop data, and these values are summed for the summary. fillFirstTableCaptions writes the eleven
 * column captions, and getPeriodsTime adds up period lengths for the summary rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Globalization;
using NORTALIN.Base;
using NORTALIN.Reference;
using NORTALIN.Sensors;
using NORTALIN.Web;
using NORTALIN.SpeedLimit;

namespace NORTALIN.ReportStructure
{
    public class TahoDriverReport
    {
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, fmDriver driver, fmSession sess, Structure report)
        {
            // Eleven widths, one for each caption written by fillFirstTableCaptions and for each
            // cell of a period row; they add up to 890.
            var colWidths = new List<int> { 120, 80, 80, 80, 80, 70, 70, 80, 80, 70, 80 };
            int TableWidth = 0;
            foreach (int w in colWidths)
                TableWidth += w;

            // Widths of the four-column summary table, laid out as caption, value, caption, value;
            // 800 in total.
            var colWidthsDrivers = new List<int> { 250, 150, 250, 150 };
            int TableWidthDrivers = 0;
            foreach (int w in colWidthsDrivers)
                TableWidthDrivers += w;

            // Any exception below is logged in the catch, and the report is still returned with
            // whatever items were added before the failure.
            try
            {
                // Start and stop are shifted by the session time zone in hours before formatting,
                // so the header shows local times followed by the GMT offset text.
                report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " +
                                       worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " +
                                       WebStatic.lang.translate("PeriodTo", sess.Lang) + " " +
                                       worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) +
                                       Structure.GetGMTStringForReport(sess.Time_zone);
                report.rep_name = WebStatic.lang.translate("TahoDriverReport", sess.Lang);
                Table tbl = new Table();
                // One style object is reused for both header rows and changed between them. Its
                // colspan covers all eleven columns, the first row gets the driver name at font
                // size 14, the second row gets another background, and the font size is cleared
                // afterwards.
                CSSStyle hdr = new CSSStyle();
                hdr.colspan = colWidths.Count;

                hdr.bg_color = "#D7E4F2";
                hdr.font_size = "14";
                tbl.rows.Add(new TableRow(new List<string> { driver.Name }, hdr));
                hdr.bg_color = "#A1D3D3";
                tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("WorkingTS", sess.Lang) }, hdr));
                hdr.font_size = string.Empty;
                fillFirstTableCaptions(ref tbl, sess.Lang);

                // The candidates are all objects of the driver's company, and each one is kept in
                // objs only if the driver's RFID shows up on it within the period.
                List<ulong> oids = WebStatic.getObjectsIdByCompanyId(worker, driver.Company_id, "");
                ObjectsManager man = new ObjectsManager(worker, oids, sess.Lang);
                man.SetWorkReports();
                List<FObject> objs = new List<FObject>();

                foreach (ulong oid in oids)
                {
                    FObject obj = man.getObject(oid);
                    // Objects the manager does not return are skipped.
                    if (obj == null)
                        continue;
                    List<Fsensor> rfid_sensors = obj.reports_manager.getSensorList4Report("rfid");
                    // An object without RFID sensors is kept when getDriverOnDate returns a driver
                    // with the same RFID for the period.
                    if ((rfid_sensors == null) || (rfid_sensors.Count == 0))
                    {
                        string tmp = "";
                        var d = fmDriver.getDriverOnDate(worker, obj, start, stop, out tmp);
                        if (d != null && d.RFID == driver.RFID)
                        {
                            objs.Add(obj);
                        }
                    }
                    else
                    {
                        string rfidValue = null;
                        decimal rfidNumber;
                        // The RFID goes through a decimal parse with the invariant culture, so a
                        // value like "00457" becomes "457". If it does not parse, rfidValue stays
                        // null, no query is built and the fallback below decides.
                        if (decimal.TryParse(Convert.ToString(driver.RFID, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out rfidNumber))
                            rfidValue = rfidNumber.ToString(CultureInfo.InvariantCulture);
                        string sql = "";
                        if (rfidValue != null)
                        {
                            string sensors = "";
                            foreach (Fsensor sn in rfid_sensors)
                            {
                                // Builds an OR condition over every RFID sensor column. Each new
                                // term is put in front, so columns a then b give "b=457 or a=457".
                                if (sensors == "")
                                    sensors = string.Format("{0}={1}", sn.DBColumnName, rfidValue);
                                else
                                    sensors = string.Format("{2} or {0}={1}", sn.DBColumnName, rfidValue, sensors);
                            }
                            // Asks the object's data table f_d_<oid> for an id whose row falls
                            // inside the period and has a matching RFID column; a non-empty result
                            // means at least one such record exists.
                            sql = worker.SelectField("f_d_" + obj.oid.ToString(), "id",
                                string.Format(@"p_time>={0} and p_time<={1} and ({2})",
                                worker.GetDateTime(start), worker.GetDateTime(stop), sensors), "");
                        }
                        // If no record was found, or no query was made, the object is still kept
                        // when getDriverOnDate gives a driver with the same RFID.
                        if (sql != null && !string.IsNullOrEmpty(sql))
                            objs.Add(obj);
                        else
                        {
                            string tmp = "";
                            var d = fmDriver.getDriverOnDate(worker, obj, start, stop, out tmp);
                            if (d != null && d.RFID == driver.RFID)
                            {
                                objs.Add(obj);
                            }
                        }
                    }
                }
                // Widths are applied while tbl holds only the header and caption rows; they are
                // applied again at the end, after the period rows.
                tbl.setWidthToCells(colWidths);

                // The table is handed to the report before the period rows are appended to tbl.
                report.items.Add(new itemClass(tbl));
                // With no matching object, the report ends here with a single No_TS row on a light
                // pink background, and no summary table is built.
                if (objs.Count == 0)
                {
                    hdr.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("No_TS", sess.Lang) }, hdr));
                    return report;
                }

                // The four status lists are filled from the RFID status sensor, one per status
                // code, and feed only the summary table; lstAll holds every matching period and
                // drives the rows.
                List<RFIDPeriods> lstDrive = new List<RFIDPeriods>();
                List<RFIDPeriods> lstRest = new List<RFIDPeriods>();
                List<RFIDPeriods> lstWork = new List<RFIDPeriods>();
                List<RFIDPeriods> lstAvailable = new List<RFIDPeriods>();
                var lstAll = new List<RFIDPeriods>();

                for (int i = 0; i < objs.Count; i++)
                {
                    List<Fsensor> rfid_sensors = objs[i].reports_manager.getSensorList4Report("rfid");
                    // countBefore shows whether this object added any RFID period; if it added
                    // none, the periods come from GetPeriodsForDriver instead.
                    int countBefore = lstAll.Count;
                    if (rfid_sensors != null)
                    foreach (Fsensor rfid in rfid_sensors)
                    {
                        Fsensor rfid_status_sensor = objs[i].sensorManager.getRFIDStatusSensor(rfid);
                        List<RFIDPeriods> period_list = (List<RFIDPeriods>)objs[i].reports_manager.getReportData(start, stop, "periods", "periods", rfid);
                        if (period_list == null)
                            continue;
                        if (period_list.Count == 0)
                            continue;
                        foreach (RFIDPeriods period in period_list)
                        {
                            // Only periods whose RFID equals the driver's are used, and each is
                            // tagged with the object id and name so its row and later lookups know
                            // the vehicle.
                            if (period.rfid == driver.RFID)
                            {
                                if (rfid_status_sensor != null)
                                {
                                    // The status graph for the period is cut into sub-periods by
                                    // code: 3 goes to driving, 2 to work, 0 to rest and 1 to
                                    // availability.
                                    ApiParamValues list_graph = (ApiParamValues)objs[i].reports_manager.getReportData(period.start, period.stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), rfid_status_sensor);
                                    lstDrive.AddRange(TahoReport.getStatusPeriods(period, list_graph, 3, objs[i]));
                                    lstWork.AddRange(TahoReport.getStatusPeriods(period, list_graph, 2, objs[i]));
                                    lstRest.AddRange(TahoReport.getStatusPeriods(period, list_graph, 0, objs[i]));
                                    lstAvailable.AddRange(TahoReport.getStatusPeriods(period, list_graph, 1, objs[i]));
                                }
                                period.oid = objs[i].oid;
                                period.obj_name = objs[i].object_name;
                                lstAll.Add(period);
                            }
                        }
                    }
                    // Fallback for an object that has no RFID sensors or none of whose periods
                    // matched the driver.
                    if (rfid_sensors == null || rfid_sensors.Count == 0 || lstAll.Count == countBefore)
                    {
                        List<RFIDPeriods> tmp_period = fmDriverObj.GetPeriodsForDriver(worker, start, stop, objs[i]);
                        lstAll.AddRange(tmp_period);
                    }
                }
                // Sorting by start puts the rows from different vehicles in time order.
                lstAll = lstAll.OrderBy(x => x.start).ToList();
                // Running totals for the summary: distinct object ids, mileage in km, stop time
                // and driving time in seconds, stop count, fuel, the speed violation count kept in
                // TimePeriod, and the highest max speed.
                var oidList = new List<ulong>();
                var mil = 0.0;
                var stopTimeGlob = 0;
                var TimeGlob = 0;
                var countGlob = 0;
                var conGlob = 0.0;
                var TimePeriod = 0;
                var maxSpeed = 0.0;

                foreach (var period in lstAll)
                {
                    if (!oidList.Contains(period.oid)) oidList.Add(period.oid);
                    // The vehicle is looked up again in the same manager by the period's oid,
                    // which the RFID branch above sets.
                    var obj = man.getObject(period.oid);
                    var gpsSensor = obj.reports_manager.getSensor4Report("gps");
                    var rep_flags = 0;
                    // Mileage data for exactly this period, with rep_flags at 0 and the time zone
                    // passed in the options string.
                    var rp = (RepProbeg)obj.reports_manager.getReportData(period.start, period.stop, "repprobeg", "repprobeg=" + rep_flags.ToString() + ";dtz=" + sess.Time_zone);
                    Fsensor fuel_sensor = obj.reports_manager.getSensor4Report("fuel");

                    double consumption = 0;
                    // Consumption stays 0 when the object has no fuel sensor or getFuelConsumption
                    // returns null.
                    if (fuel_sensor != null)
                    {
                        ReportsManager.FuelConsumption fl = obj.reports_manager.getFuelConsumption(fuel_sensor, period.start, period.stop, null, -1, false, sess.Time_zone, null, null, null, null);
                        if (fl != null)
                        {
                            consumption = fl.consumption;
                        }
                    }

                    // Cells follow the caption order. Mileage comes in metres and is shown in km.
                    // Average consumption is litres per 100 km, so 12 l over 80 km gives 12 / 80 *
                    // 100 = 15.0, and it shows "0" when mileage is 0 to avoid dividing by zero.
                    var tableRow = new TableRow(new List<string> {
                        period.obj_name,
                        worker.GetCultureDateTime(period.start.AddHours(sess.Time_zone), sess.Lang),
                        worker.GetCultureDateTime(period.stop.AddHours(sess.Time_zone), sess.Lang),
                        WebStatic.ToStringTime(Convert.ToInt64((period.stop - period.start).TotalSeconds), WebStatic.lang, sess.Lang),
                        (Math.Round(rp.Total.probeg / 1000.0, 1)).ToString(),
                        (Math.Round(consumption, 1)).ToString(),
                        (rp.Total.probeg / 1000.0 > 0) ? (Math.Round((consumption / (rp.Total.probeg / 1000.0) * 100), 1)).ToString() : "0",
                        WebStatic.ToStringTime(Convert.ToInt64((rp.Total.duration)), WebStatic.lang, sess.Lang),
                        WebStatic.ToStringTime(Convert.ToInt64(rp.Total.stop_duration), WebStatic.lang, sess.Lang),
                        rp.Total.stops_count.ToString(),
                        Math.Round(rp.Total.avg_speed, 1).ToString()
                    }, new CSSStyle());
                    // высчитываем кол-во превышений по лимитам
                    var speedLimits = WebStatic.getSpeedLimitListByObject(worker, obj.oid);
                    // Counts the alarm periods of every speed limit of the object on this period's
                    // track; the track is loaded only when limits exist.
                    var LimitCount = 0;
                    if (speedLimits.Count > 0)
                    {
                        var track = (ApiTrack)obj.reports_manager.getReportData(period.start, period.stop, "track", "track");
                        foreach (var limit in speedLimits)
                        {
                            LimitCount += limit.getAlarmsPeriods(worker, track).Count;
                        }
                    }

                    // The totals mirror the row values: mileage in km, durations in seconds, and
                    // the violation count added to TimePeriod.
                    conGlob += consumption;
                    mil += rp.Total.probeg / 1000.0;
                    stopTimeGlob += rp.Total.stop_duration;
                    TimeGlob += rp.Total.duration;
                    countGlob += rp.Total.stops_count;
                    TimePeriod += LimitCount;

                    // Maximum speed is the highest value over all periods, not a sum.
                    maxSpeed = Math.Max(maxSpeed, rp.Total.max_speed);
                    tbl.rows.Add(tableRow);
                }
                // таблицы с общей информацией
                var tl = new Table();
                // Summary table; the shared hdr style now spans its four columns and uses the same
                // background as the second header row.
                tl.name = WebStatic.lang.translate("WorkingDrivers", sess.Lang);
                tl.style.font_color = "#4c4c4c";
                tl.style.margin = "20 0 0 0";
                hdr.bg_color = "#A1D3D3";
                hdr.colspan = colWidthsDrivers.Count;
                tl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("PeriodStatistic", sess.Lang) }, hdr));
                // строки
                TableRow tr = new TableRow(new List<string> { WebStatic.lang.translate("Mileage", sess.Lang), (Math.Round(mil, 1)).ToString(), WebStatic.lang.translate("StatusDriving", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(getPeriodsTime(lstDrive).TotalSeconds), WebStatic.lang, sess.Lang) }, new CSSStyle());
                // выделяшки
                tr.cells[0].style.bg_color = "#D3D3D3";
                // Caption cells 0 and 2 get a grey background and left alignment, while the values
                // stay in cells 1 and 3; every summary row repeats this.
                tr.cells[2].style.bg_color = "#D3D3D3";
                tr.cells[0].style.align = "left";
                tr.cells[2].style.align = "left";
                tl.rows.Add(tr);
                // строки
                tr = new TableRow(new List<string> { WebStatic.lang.translate("StoppingCount", sess.Lang), countGlob.ToString(), WebStatic.lang.translate("StatusWork", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(getPeriodsTime(lstWork).TotalSeconds), WebStatic.lang, sess.Lang) }, new CSSStyle());
                // выделяшки
                tr.cells[0].style.bg_color = "#D3D3D3";
                tr.cells[2].style.bg_color = "#D3D3D3";
                tr.cells[0].style.align = "left";
                tr.cells[2].style.align = "left";
                tl.rows.Add(tr);
                // строки
                tr = new TableRow(new List<string> { WebStatic.lang.translate("Consumption_l", sess.Lang), (Math.Round(conGlob, 1)).ToString(), WebStatic.lang.translate("StatusRest", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(getPeriodsTime(lstRest).TotalSeconds), WebStatic.lang, sess.Lang) }, new CSSStyle());
                // выделяшки
                tr.cells[0].style.bg_color = "#D3D3D3";
                tr.cells[2].style.bg_color = "#D3D3D3";
                tr.cells[0].style.align = "left";
                tr.cells[2].style.align = "left";
                tl.rows.Add(tr);
                // строки
                tr = new TableRow(new List<string> { WebStatic.lang.translate("TimeDriving", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(TimeGlob), WebStatic.lang, sess.Lang), WebStatic.lang.translate("StatusAvailability", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(getPeriodsTime(lstAvailable).TotalSeconds), WebStatic.lang, sess.Lang) }, new CSSStyle());
                // выделяшки
                tr.cells[0].style.bg_color = "#D3D3D3";
                tr.cells[2].style.bg_color = "#D3D3D3";
                tr.cells[0].style.align = "left";
                tr.cells[2].style.align = "left";
                tl.rows.Add(tr);
                // строки
                var avgSpeed = 0.0;
                // Average speed is km per hour of driving time, so 90 km over 5400 s gives 90 /
                // 1.5 = 60.0; with no driving time it stays 0.
                if (TimeGlob > 0) avgSpeed = (mil / (TimeGlob / 3600.0));
                tr = new TableRow(new List<string> { WebStatic.lang.translate("TimeStopping", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(stopTimeGlob), WebStatic.lang, sess.Lang), WebStatic.lang.translate("SpeedAvg", sess.Lang), Math.Round(avgSpeed, 1).ToString() }, new CSSStyle());
                // выделяшки
                tr.cells[0].style.bg_color = "#D3D3D3";
                tr.cells[2].style.bg_color = "#D3D3D3";
                tr.cells[0].style.align = "left";
                tr.cells[2].style.align = "left";
                tl.rows.Add(tr);
                // строки
                tr = new TableRow(new List<string> { WebStatic.lang.translate("Duration", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(getPeriodsTime(lstAll).TotalSeconds), WebStatic.lang, sess.Lang), WebStatic.lang.translate("SpeedMax", sess.Lang), Math.Round(maxSpeed, 1).ToString() }, new CSSStyle());
                // выделяшки
                tr.cells[0].style.bg_color = "#D3D3D3";
                // The Duration value in this row adds up the lengths of all periods in lstAll, so
                // periods that overlap in time are each counted in full.
                tr.cells[2].style.bg_color = "#D3D3D3";
                tr.cells[0].style.align = "left";
                tr.cells[2].style.align = "left";
                tl.rows.Add(tr);
                // строки
                tr = new TableRow(new List<string> { "", "", WebStatic.lang.translate("SpeedViolations", sess.Lang), TimePeriod.ToString() }, new CSSStyle());
                // выделяшки
                tr.cells[2].style.bg_color = "#D3D3D3";
                // The last two rows fill only the right half, and SpeedViolations shows the count
                // summed in TimePeriod.
                tr.cells[2].style.align = "left";
                tl.rows.Add(tr);
                // строки
                tr = new TableRow(new List<string> { "", "", WebStatic.lang.translate("TS", sess.Lang), oidList.Count.ToString() }, new CSSStyle());
                // выделяшки
                tr.cells[2].style.bg_color = "#D3D3D3";
                // TS shows the number of distinct vehicles that had at least one period in lstAll.
                tr.cells[2].style.align = "left";
                tl.rows.Add(tr);
                // задаем ширину ячеек
                tl.setWidthToCells(colWidthsDrivers);

                report.items.Add(new itemClass(tl));
                // Applies the column widths again now that the period rows are in tbl.
                tbl.setWidthToCells(colWidths);
            }
            catch (Exception ex)
            {
                // Logged under the report name; the method then falls through and returns the
                // partly built report.
                worker.AddError("TahoDriverReport", ex);
            }
            return report;

        }

        /// <summary>
        /// Заполнение верхней таблицы названиями столбцов
        /// </summary>
        static internal void fillFirstTableCaptions(ref Table tbl, string Lang)
        {
            // Captions use a grey bold font, and the order of the eleven captions must match both
            // the cell order of each period row and colWidths.
            tbl.style.font_color = "#4c4c4c";
            CSSStyle hdr = new CSSStyle();
            hdr.font_color = "#4c4c4c";
            hdr.font_bold = true;
            TableRow tr = new TableRow(
                    new List<string> { WebStatic.lang.translate("TS_Name", Lang), WebStatic.lang.translate("BeginTime", Lang),
                                       WebStatic.lang.translate("EndTime", Lang), WebStatic.lang.translate("Duration", Lang), WebStatic.lang.translate("Mileage", Lang),
                                      WebStatic.lang.translate("Consumption_l", Lang), WebStatic.lang.translate("AverageConsumption", Lang), WebStatic.lang.translate("TimeDriving", Lang), WebStatic.lang.translate("TimeStopping", Lang), WebStatic.lang.translate("StoppingCount", Lang), WebStatic.lang.translate("SpeedAvg", Lang) },
                    hdr);
            tbl.rows.Add(tr);
            // Uses the same margin string as the summary table.
            tbl.style.margin = "20 0 0 0";
        }

        /// <summary>
        /// Получаем общее время выполнения всех периодов, т.е. суммируем все значения
        /// </summary>
        /// <param name="periods">набор периодов</param>
        static internal TimeSpan getPeriodsTime(List<RFIDPeriods> periods)
        {
            // A plain sum of stop minus start over the list: an empty list gives a zero TimeSpan,
            // and overlaps are not merged.
            TimeSpan res = new TimeSpan();
            foreach (var period in periods)
            {
                res += (period.stop - period.start);
            }
            return res;
        }
    }
}
