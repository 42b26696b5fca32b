/*
 * Builds a consolidated fuel report for one object over a period. The constructor gathers movement
 * and per-sensor fuel data through FuelConsolidObjectData.GetObjectData. The static getReport
 * writes that data into a chain of report items. The first table summarises movement by day or in
 * total. Then, for each fuel sensor, it adds a consumption table, a table of refuelings and drains
 * when there are any, and a fuel level graph. In each graph, drain segments are drawn in red and
 * refuel segments in green. splitByDay decides whether per-day rows are shown or only the total
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    public class FuelConsolidReport
    {
        internal DateTime start;
        internal DateTime stop;
        internal Boolean splitByDay;
        internal FuelConsolidObjectData objectData = new FuelConsolidObjectData();

        /// <summary>
        /// Stores the period and mode, then replaces the empty objectData initializer with the data
        /// computed for obj.
        /// </summary>
        public FuelConsolidReport(FMWork worker, DateTime startPeriod, DateTime stopPeriod, Boolean splitByDay, FObject obj, fmSession sess)
        {
            start = startPeriod;
            stop = stopPeriod;
            this.splitByDay = splitByDay;

            objectData = FuelConsolidObjectData.GetObjectData(worker, startPeriod, stopPeriod, splitByDay, obj, sess);
        }

        //id - ulong, start - DateTime, stop - DateTime, splitByDay - Boolean
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, Boolean splitByDay = false)
        {
            // The three width lists each sum to 905, so the movement table (6 columns), the sensor
            // table (11 columns) and the refuel table (6 columns) line up. The graph uses 905 - 50
            // = 855.
            List<int> widths = new List<int> { 155, 150, 150, 150, 150, 150 };
            List<int> widths2 = new List<int> { 130, 70, 70, 65, 80, 75, 75, 75, 75, 90, 100 };
            List<int> widths3 = new List<int> { 110, 120, 110, 110, 140, 315 };

            report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
                 " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
            report.rep_name = WebStatic.lang.translate("FuelConsolidReport", sess.Lang);

            FObject obj = OM.getObject(obj_uid);

            if (obj == null)
                return report;

            try
            {
                Table first_table = new Table();
                first_table.style.font_color = "#4c4c4c";
                first_table.header = 0;
                first_table.width = widths.Sum().ToString();
                first_table.style.margin = "20 0 0 0";
                CSSStyle css = new CSSStyle();
                css.bg_color = "#D7E4F2";
                css.font_size = "14";
                css.width = widths.Sum();//1000+100 рессурсов
                css.colspan = widths.Count;//рессурсов (для детализации отчета необходимо новую константу создавать и только для адекватных значений)
                // Title row with the object name, spanning all six columns; the table is added to
                // the report before the sensor check, so it appears even when there are no fuel
                // sensors.
                first_table.rows.Add(new TableRow(new List<string> { obj.object_name }, css));
                css.font_size = string.Empty;
                report.items.Add(new itemClass(first_table));

                //заголовок
                List<Fsensor> fuel_sensors = obj.reports_manager.getSensorList4Report("fuel");
                // With no fuel sensor, a single pink message row ends the report after the object
                // title.
                if (fuel_sensors.Count == 0)
                {
                    CSSStyle error_css = new CSSStyle();
                    error_css.font_size = "12";
                    error_css.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    first_table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoFuelSensor", sess.Lang) }, error_css));
                    return report;
                }

                FuelConsolidReport report_data = new FuelConsolidReport(worker, start, stop, splitByDay, obj, sess);

                //заполнение заголовков
                fillFirtsTableCaptions(ref first_table, sess.Lang);
                List<FuelConsolidSensorData> sensorsTotalData = new List<FuelConsolidSensorData>();

                // Sensor figures of every day are collected before the skip below, so the
                // per-sensor tables get all days even when only the total movement row is shown.
                foreach (FuelConsolidObjectDayData dayData in report_data.objectData.daysData)
                {
                    if (dayData.sensorsData.Count > 0)
                        sensorsTotalData.AddRange(dayData.sensorsData);
                    if (!splitByDay)
                        if (!dayData.isTotal)
                            continue;
                    // Movement times are blank when there was no movement. Day rows show only the
                    // time of day, while total rows show the full local date and time because they
                    // span several days.
                    string startMoveTime = dayData.moveTimeSeconds == 0 ? "" : dayData.startMove.AddHours(sess.Time_zone).ToLongTimeString();  // конвертируем время передвижения в местное время клиента
                    if (dayData.isTotal)
                        startMoveTime = dayData.moveTimeSeconds == 0 ? "" : worker.GetCultureDateTime(dayData.startMove.AddHours(sess.Time_zone), sess.Lang);
                    string stopMoveTime = dayData.moveTimeSeconds == 0 ? "" : dayData.stopMove.AddHours(sess.Time_zone).ToLongTimeString(); // конвертируем время остановки в местное время клиента
                    if (dayData.isTotal)
                        stopMoveTime = dayData.moveTimeSeconds == 0 ? "" : worker.GetCultureDateTime(dayData.stopMove.AddHours(sess.Time_zone), sess.Lang);
                    //строки
                    TableRow localRow = new TableRow(new List<string>{dayData.isTotal ? WebStatic.lang.translate("InTotal", sess.Lang) :
                                                    worker.GetCultureDateTimeShort(dayData.startPeriod.AddHours(sess.Time_zone), sess.Lang),
                                                     startMoveTime,
                                                     stopMoveTime,
                                                     Math.Round(dayData.distanceKm, 1).ToString(),
                                                    WebStatic.ToStringTime(Convert.ToInt64(dayData.moveTimeSeconds), WebStatic.lang, sess.Lang),
                                                    WebStatic.ToStringTime(Convert.ToInt64(dayData.stopTimeSeconds), WebStatic.lang, sess.Lang)
                    }, new CSSStyle(dayData.isTotal));
                    // Click data opens the track for the row's period. Its dates use
                    // WebStatic.datePatt without the time zone shift applied to the visible cells,
                    // and the last value is the column count, 6.
                    localRow.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid,
                                            dayData.startPeriod.ToString(WebStatic.datePatt),
                                            dayData.stopPeriod.ToString(WebStatic.datePatt), widths.Count);
                    first_table.rows.Add(localRow);
                }
                // Widths are applied after all rows exist, so that every added row gets them.
                first_table.setWidthToCells(widths);

                // Client for the object's company, used below to resolve refuel and drain
                // addresses.
                FMAclient fmac = new FMAclient(worker, WebStatic.getCompanyIdByObjectId(worker, obj.oid), sess.Lang);
                //по датчикам
                foreach (Fsensor sens in fuel_sensors)
                {
                    Table second_table = new Table();
                    second_table.style.font_color = "#4c4c4c";
                    second_table.header = 0;
                    second_table.style.margin = "20 0 0 0";
                    CSSStyle css1 = new CSSStyle();
                    css1.bg_color = "#D7E4F2";
                    css1.font_size = "14";
                    second_table.width = widths2.Sum().ToString();//1000+70 ресурсов
                    css1.width = widths2.Sum();//1000+70 ресурсов
                    css1.colspan = widths2.Count;//ресурсов
                    // Sensor name row spanning all eleven columns of the sensor table.
                    second_table.rows.Add(new TableRow(new List<string> { sens.SensorName }, css1));
                    report.items.Add(new itemClass(second_table));

                    //заголовок
                    fillSecondsTableCaptions(ref second_table, sess.Lang);

                    // All daily entries of this sensor plus one total built from them by
                    // FuelConsolidSensorData.GetTotal.
                    List<FuelConsolidSensorData> sensorData = sensorsTotalData.Where(x => x.sid == sens.Sensor_id).ToList();
                    sensorData.Add(FuelConsolidSensorData.GetTotal(sensorData));

                    foreach (FuelConsolidSensorData objSensorData in sensorData)
                    {
                        if (!splitByDay)
                            if (!objSensorData.isTotal)
                                continue;
                        //строки
                        TableRow localRow1 = new TableRow(new List<string>{objSensorData.isTotal?  WebStatic.lang.translate("InTotal", sess.Lang) :
                                                    worker.GetCultureDateTimeShort(objSensorData.day.AddHours(sess.Time_zone), sess.Lang),
                                                     sens.isFuelDRT()?"": Math.Round(objSensorData.startFuelLevel, 1).ToString(),
                                                     sens.isFuelDRT()?"": Math.Round(objSensorData.stopFuelLevel, 1).ToString(),
                                                    Math.Round(objSensorData.moveConsumption, 1).ToString(),
                                                    Math.Round(objSensorData.moveConsumption100km, 1).ToString(),
                                                    Math.Round(objSensorData.distanceKm, 1).ToString(),
                                                    Math.Round(objSensorData.stopConsumption, 1).ToString(),
                                                    Math.Round(objSensorData.stopConsumption1hour, 1).ToString(),
                                                    WebStatic.ToStringTime(Convert.ToInt64(objSensorData.stopMotohoursSeconds), WebStatic.lang, sess.Lang),
                                                    WebStatic.ToStringTime(Convert.ToInt64(objSensorData.allMotohoursSeconds), WebStatic.lang, sess.Lang),
                                                    Math.Round(objSensorData.allConsumption, 1).ToString()
                        }, new CSSStyle(objSensorData.isTotal));
                        second_table.rows.Add(localRow1);
                    }
                    second_table.setWidthToCells(widths2);

                    // DRT sensors get only the consumption table: no refuel table and no graph.
                    if (sens.isFuelDRT())
                        continue;

                    //Графики
                    FuelConsolidSensorData data = null;
                    // The total entry supplies the refuelings and graph values used for the rest
                    // of this sensor's section.
                    data = sensorData.First(x => x.isTotal);
                    if (data == null)
                        continue;
                    //заправки-сливы
                    if (data.refuelings.Count > 0)
                    {
                        Table third_table = new Table();
                        third_table.style.font_color = "#4c4c4c";
                        third_table.header = 0;
                        third_table.style.margin = "20 0 0 0";
                        CSSStyle css2 = new CSSStyle();
                        css2.bg_color = "#D7E4F2";
                        css2.font_size = "14";
                        third_table.width = widths3.Sum().ToString();
                        css2.width = widths3.Sum();//ресурсов
                        css2.colspan = widths3.Count;//ресурсов
                        fillThirdsTableCaptions(ref third_table, sess.Lang);

                        foreach (ReportsManager.RefulDrain refDrain in data.refuelings) // одна строка
                        {
                            // A refueling fills the Refueling column and a drain fills the Drain
                            // column; the other column stays blank.
                            TableRow localRow2 = new TableRow(new List<string>{
                                worker.GetCultureDateTime(refDrain.dt.AddHours(sess.Time_zone), sess.Lang),                       //время
                                Math.Round(refDrain.start_level,1).ToString(),      //до заправки
                                refDrain.drain?"":Math.Round(refDrain.value,1).ToString(),                  //заправлено
                                refDrain.drain?Math.Round(refDrain.value,1).ToString():"",                  //слито
                                Math.Round(refDrain.stop_level,1).ToString(),       //после заправки
                                fmac.getAddress(refDrain.lat,refDrain.lon, true), //адрес
                            }, new CSSStyle());
                            // Map link only when a longitude is known, in the same en-US 6-decimal
                            // format as the movement table; the last value is the refuel table's
                            // column count, 6.
                            if (refDrain.lon != 0)
                                localRow2.clickData = String.Format("'parking','{0}','{1}','{2}','{3}'", obj_uid,
                                    Math.Round(refDrain.lon, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")),
                                    Math.Round(refDrain.lat, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")), widths3.Count);
                            third_table.rows.Add(localRow2);
                        }
                        
                        //итого по заправкам
                        TableRow localRow3 = new TableRow(new List<string>{                             //итого заправок за день
                                WebStatic.lang.translate("InTotal", sess.Lang),                   //время
                                "",                                                         //до заправки                                                         
                                Math.Round(data.refuelings.Where(x=>!x.drain).Sum(x=>x.value),1).ToString(),     //заправлено                                                         
                                Math.Round(data.refuelings.Where(x=>x.drain).Sum(x=>x.value),1).ToString(),      //слито                                                         
                                "",                                                         //после заправки                                                         
                                ""                                                          //адрес
                            }, new CSSStyle(true));
                        third_table.rows.Add(localRow3);
                        report.items.Add(new itemClass(third_table));
                        third_table.setWidthToCells(widths3);
                    }

                    //гафик уровня топлива
                    ApiParamValues fuel_level = data.sensorGraphVals;

                    // Hour offset used to move graph points to the client's local time.
                    TimeSpan timeOffset = new TimeSpan((int)sess.Time_zone, 0, 0);

                    Graph gr = new Graph();
                    gr.height = 300;
                    gr.width = widths.Sum() - 50;
                    gr.style.width = widths.Sum() - 50;
                    gr.style.margin = "20 0 0 0";
                    gr.name = WebStatic.lang.translate("FuelLevelByTime", sess.Lang);
                    //основной график
                    GraphCurve gc = new GraphCurve();
                    // X is milliseconds since 1970-01-01 plus the offset, so local wall-clock time
                    // is encoded as epoch milliseconds: a point at 01:00 with a 3 hour offset
                    // gives 14,400,000. Y is the level rounded to 2 places.
                    for (int i = 0; i < fuel_level.vals.Count; i++)
                    {
                        gc.points_list.Add(new GraphPoint((fuel_level.vals[i].time - new DateTime(1970, 1, 1)).Add(timeOffset).TotalMilliseconds, Math.Round(fuel_level.vals[i].val, 2)));
                    }
                    gr.addCurve(gc);
                    //сливы
                    List<ReportsManager.RefulDrain> drains = data.refuelings.Where(x=>x.drain).ToList();
                    // Each drain gets its own red curve made from the level points inside its
                    // start_dt to stop_dt window (inclusive), so separate events are not joined
                    // into one line.
                    for (int i = 0; i < drains.Count; i++)
                    {
                        GraphCurve gvc = new GraphCurve();
                        gvc.color = "#FF0000";
                        List<ValuePoint> vals = fuel_level.vals.Where(x => x.time >= drains[i].start_dt && x.time <= drains[i].stop_dt).ToList();
                        for (int j = 0; j < vals.Count; j++)
                        {
                            gvc.points_list.Add(new GraphPoint((vals[j].time - new DateTime(1970, 1, 1)).Add(timeOffset).TotalMilliseconds, Math.Round(vals[j].val, 2)));
                        }
                        gr.addCurve(gvc);
                    }
                    //заправки
                    List<ReportsManager.RefulDrain> refuels = data.refuelings.Where(x=>!x.drain).ToList();
                    // Refuelings are overlaid the same way as green curves.
                    for (int i = 0; i < refuels.Count; i++)
                    {
                        GraphCurve gvc = new GraphCurve();
                        gvc.color = "#00FF00";
                        List<ValuePoint> vals = fuel_level.vals.Where(x => x.time >= refuels[i].start_dt && x.time <= refuels[i].stop_dt).ToList();
                        for (int j = 0; j < vals.Count; j++)
                        {
                            gvc.points_list.Add(new GraphPoint((vals[j].time - new DateTime(1970, 1, 1)).Add(timeOffset).TotalMilliseconds, Math.Round(vals[j].val, 2)));
                        }
                        gr.addCurve(gvc);
                    }
                    // One graph per non-DRT sensor, placed after that sensor's refuel table when
                    // there is one.
                    report.items.Add(new itemClass(gr));
                }
            }
            catch (Exception er)
            {
                // Any failure is logged with obj_uid, and the items built so far are still
                // returned.
                worker.AddError("FuelConsolidReport. obj_uid=" + obj_uid.ToString(), er);
            }

            return report;
        }

        /// <summary>
        /// Adds the single caption row of the movement table; its six captions follow the cell
        /// order of the day rows.
        /// </summary>
        internal static void fillFirtsTableCaptions(ref Table tbl, String Lang)
        {
            CSSStyle tblVal = new CSSStyle();
            tbl.style.font_color = "#4c4c4c";
            tblVal.font_color = "#4c4c4c";
            tblVal.font_bold = true;

            TableRow tblRow = new TableRow(new List<string>{WebStatic.lang.translate("Time",Lang),
                                                            WebStatic.lang.translate("TimeMoveBeg",Lang),
                                                            WebStatic.lang.translate("TimeMoveEnd",Lang),
                                                            WebStatic.lang.translate("Mileage",Lang),
                                                            WebStatic.lang.translate("TimeDriving",Lang),
                                                            WebStatic.lang.translate("station_time",Lang)
        }, tblVal);
            tbl.rows.Add(tblRow);
        }

        /// <summary>
        /// Adds two caption rows for the eleven-column sensor table. Time, MotoHours and
        /// TotalConsumption span both rows. Level spans 2 columns (begin, end), Moving spans 3
        /// (consumption, average, mileage) and WorkAtParking spans 3 (consumption, hourly average,
        /// time): 1+2+3+3+1+1 = 11.
        /// </summary>
        internal static void fillSecondsTableCaptions(ref Table tbl, String Lang)
        {
            CSSStyle tblVal = new CSSStyle();
            tbl.style.font_color = "#4c4c4c";

            tblVal.font_color = "#4c4c4c";
            tblVal.font_bold = true;

            TableRow tblRow = new TableRow(new List<string>
            {   WebStatic.lang.translate("Time",Lang),
                WebStatic.lang.translate("Level_l",Lang),
                WebStatic.lang.translate("Moving",Lang),
                WebStatic.lang.translate("WorkAtParking",Lang),
                WebStatic.lang.translate("MotoHours",Lang),
                WebStatic.lang.translate("TotalConsumption_l",Lang)
            }, tblVal);
            tblRow.cells[0].style.rowspan = 2;
            tblRow.cells[4].style.rowspan = 2;
            tblRow.cells[5].style.rowspan = 2;
            tblRow.cells[1].style.colspan = 2;
            tblRow.cells[2].style.colspan = 3;
            tblRow.cells[3].style.colspan = 3;
            tbl.rows.Add(tblRow);

            // These eight sub-captions fill the spanned columns in order, so the caption order
            // must match the data row cells in getReport.
            TableRow tblRow2 = new TableRow(new List<string>
            {   WebStatic.lang.translate("Begin",Lang),
                WebStatic.lang.translate("End",Lang),
                WebStatic.lang.translate("Consumption_l",Lang),
                WebStatic.lang.translate("AverageConsumption",Lang),
                WebStatic.lang.translate("Mileage",Lang),
                WebStatic.lang.translate("Consumption_l",Lang),
                WebStatic.lang.translate("AverageConsumtionOnOneHour",Lang),
                WebStatic.lang.translate("Time",Lang)
            }, tblVal);
            tbl.rows.Add(tblRow2);
        }

        /// <summary>
        /// Adds the single caption row of the refuel table, with one caption for each of the six
        /// cells of a refuel row.
        /// </summary>
        internal static void fillThirdsTableCaptions(ref Table tbl, String Lang)
        {
            tbl.style.font_color = "#4c4c4c";
            CSSStyle tblVal = new CSSStyle();
            tblVal.font_color = "#4c4c4c";
            tblVal.font_bold = true;

            TableRow tblRow = new TableRow(new List<string>{WebStatic.lang.translate("Time",Lang),
                                                            WebStatic.lang.translate("LevelBefore",Lang),
                                                            WebStatic.lang.translate("Refueling",Lang),
                                                            WebStatic.lang.translate("Drain",Lang),
                                                            WebStatic.lang.translate("LevelAfter",Lang),
                                                            WebStatic.lang.translate("Address",Lang)
        }, tblVal);
            tbl.rows.Add(tblRow);
        }
    }
}
