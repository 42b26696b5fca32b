/*
 * Builds two report layouts for one tracked object and appends them to a caller-supplied
 * Structure. ThermoReport gives each thermometer sensor a table of daily minimum, average and
 * maximum values, a total row for the whole range and, optionally, a value curve.
 * TransportUsingReport adds the object's rows to one shared wide table at report.items[0], which
 * it creates only when the report has no items yet, so repeated calls with the same Structure
 * stack several objects into one table. Its rows break each mileage entry into trips per
 * RFID-identified driver, with the work and non-work time of each trip. Both getReport methods log
 * exceptions through worker.AddError and return the same Structure, possibly partly filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using NORTALIN.Sensors;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
  #region ThermoReport

  /// <summary>
  /// Отчет по температуре
  /// </summary>
  public class ThermoReport
  {
    /// <summary>
    /// Возвращает структуру отчет
    /// </summary>
    public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, NORTALIN.Base.fmSession sess, bool show_graph, Structure report, ObjectsManager OM)
    {
      // Four column widths for date, min, avg and max; their sum (830) sets the sensor tables and
      // graphs, and the title table gets 80 more (910).
      List<int> column_width = new List<int>() { 140, 230, 230, 230 };
      try
      {
        int width = 0;
        foreach (int w in column_width) width += w;

        // An unknown object returns the report untouched: nothing is appended and no name or
        // period text is set.
        NORTALIN.Base.FObject obj = OM.getObject(obj_uid);
        if (obj == null) return report;

        // The title table is added to report.items right away but changed later, so the no-sensor
        // and no-data alert rows still land inside it, under the object name.
        Table t = new Table();
        t.style.font_color = "#4c4c4c";
        t.header = 0;
        t.width = (width + 80).ToString();
        t.style.margin = "20 0 0 0";

        CSSStyle style = new CSSStyle();
        style.colspan = 4;
        style.bg_color = "#D7E4F2";
        style.font_size = "14";
        style.width = width + 80;
        t.rows.Add(new TableRow(new List<string>() { obj.object_name }, style));
        style.font_size = string.Empty;
        report.items.Add(new itemClass(t));

        NORTALIN.Web.ApiTrack apiTrack = new NORTALIN.Web.ApiTrack();

        // Only sensors returned for the "therm" tag are reported. With none, a pink alert row is
        // added and the method returns without setting rep_name or rep_data.
        List<Fsensor> targetSensors = obj.reports_manager.getSensorList4Report("therm");
        if (targetSensors == null || targetSensors.Count == 0)
        {
          CSSStyle styleRedAlert = new CSSStyle();
          styleRedAlert.colspan = 4;
          styleRedAlert.font_size = "12";
          styleRedAlert.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
          t.rows.Add(new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("NoTermoSensor", sess.Lang) }, styleRedAlert));
          return report;
        }

        // The range is cut into day periods in UTC using the session time zone, and each period
        // with data becomes one table row.
        List<ReportsManager.Periods> periods = obj.reports_manager.getUTCPeriodsByDays(start, stop, sess.Time_zone);

        int num_data = 0;

        //Делаем обход всех видимых датчиков термометров
        foreach (Fsensor sensor in targetSensors)
        {
          //Создаем таблицу и графики
          Table table = new Table();
          // Counts the days that produced a row for this sensor; a sensor's table and graph are
          // added only when this is above zero.
          int total_row = 0;

          foreach (ReportsManager.Periods p in periods)
          {
            NORTALIN.Web.ApiParamValues graphData = 
              (NORTALIN.Web.ApiParamValues)obj.reports_manager.getReportData(p.begin, p.end, "graph", "graph;dtz=" + sess.Time_zone.ToString(), sensor);

            NORTALIN.Web.MinMaxAvgVal minMaxAvg = ReportsManager.getMinMaxAvg(graphData);

            // Days whose min/max/avg result is the literal "Empty data" are skipped and leave no
            // row, so gaps in the data show as missing dates.
            if (minMaxAvg.result == "Empty data")
            {
              //No data (Нет данных)
              continue;
            }

            // The sensor's table is set up lazily on its first day with data. A sensor with no
            // data at all therefore adds nothing. header is set to 2 here while exactly two
            // leading rows are added: the sensor name and the column titles.
            if (table.rows.Count == 0)
            {
              CSSStyle style_thermo = new CSSStyle();
              style_thermo.colspan = 4;
              style_thermo.bg_color = "#D7E4F2";
              style_thermo.font_size = "12";
              style_thermo.width = width;
              table.rows.Add(new TableRow(new List<string>() { sensor.SensorName }, style_thermo));

              table.style.font_color = "#4c4c4c";
              table.header = 2;
              table.style.margin = "20 0 0 0";

              CSSStyle style_bold = new CSSStyle();
              style_bold.font_color = "#4c4c4c";
              style_bold.font_bold = true;
              style_bold.width = width;

              TableRow th = new TableRow(new List<string>() {NORTALIN.Web.WebStatic.lang.translate("Date", sess.Lang),
                                                             NORTALIN.Web.WebStatic.lang.translate("MinTemp", sess.Lang),
                                                             NORTALIN.Web.WebStatic.lang.translate("AvgTemp", sess.Lang),
                                                             NORTALIN.Web.WebStatic.lang.translate("MaxTemp", sess.Lang)}, style_bold);

              table.rows.Add(th);

              // rep_data and rep_name are written again for every sensor that has data, always
              // with the same values. The UTC bounds are shifted by the session offset, e.g. start
              // 00:00 with Time_zone 3 is shown as 03:00.
              report.rep_data = NORTALIN.Web.WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " +
                                               NORTALIN.Web.WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);

              //Отчет по температуре
              report.rep_name = NORTALIN.Web.WebStatic.lang.translate("TermoReport", sess.Lang);
            }

            // The date cell is the period start moved to local time. The values are rounded to two
            // decimals, e.g. 21.4567 becomes 21.46.
            TableRow tr = new TableRow(new List<string>() { worker.GetCultureDateTimeShort(p.begin.AddHours(sess.Time_zone), sess.Lang), 
                                                            Math.Round(minMaxAvg.min, 2).ToString(),
                                                            Math.Round(minMaxAvg.avg, 2).ToString(), 
                                                            Math.Round(minMaxAvg.max, 2).ToString()}, new CSSStyle());
              table.rows.Add(tr);
              total_row++;
          }

          if (total_row > 0)
          {
            // The total row comes from a fresh query over the whole start..stop range, not from
            // the daily rows. The same graphData feeds the curve further down.
            NORTALIN.Web.ApiParamValues graphData =
              (NORTALIN.Web.ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), sensor);

            NORTALIN.Web.MinMaxAvgVal minMaxAvg = ReportsManager.getMinMaxAvg(graphData);

            // Counted before the empty check, so a sensor with at least one daily row counts as
            // data even if the full-range query comes back empty.
            num_data++;
            if (minMaxAvg.result != "Empty data")
            {
              CSSStyle style_thermo = new CSSStyle();
              style_thermo.font_bold = true;
              TableRow tr = new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("InTotal", sess.Lang), 
                                                              Math.Round(minMaxAvg.min, 2).ToString(),
                                                              Math.Round(minMaxAvg.avg, 2).ToString(), 
                                                              Math.Round(minMaxAvg.max, 2).ToString()}, style_thermo);
              table.rows.Add(tr);
            }

            table.setWidthToCells(column_width);
            report.items.Add(new itemClass(table));

            if (show_graph)
            {
              // Time_zone is cast to int hours here, so a fractional offset such as 5.5 becomes 5
              // hours on the graph's time axis.
              TimeSpan ts = new TimeSpan((int)sess.Time_zone, 0, 0);

              if (graphData != null)
              {
                Graph graph = new Graph();
				        graph.height = 300;
                graph.width = width;

                GraphCurve curve = new GraphCurve();
                graph.style.width = width;
                graph.style.margin = "20 0 0 0";

                for (int i = 0; i < graphData.vals.Count; i++)
                {
                  // The X value is milliseconds since the Unix epoch plus the session offset, so
                  // the curve reads in local time. For example, a sample at 01:00 UTC on the epoch
                  // day with offset 3 plots at 14,400,000 ms.
                  TimeSpan time = (graphData.vals[i].time - new DateTime(1970, 1, 1));
                  time = time.Add(ts);
                  curve.points_list.Add(new GraphPoint(time.TotalMilliseconds, Math.Round(graphData.vals[i].val, 2)));
                }

                graph.addCurve(curve);
                report.items.Add(new itemClass(graph));
              }
            }
          }
        }

        // When no sensor produced a daily row, a pink NoData row is added to the title table.
        if (num_data == 0)
        {
          CSSStyle styleRedAlert = new CSSStyle();
          styleRedAlert.colspan = 4;
          styleRedAlert.font_size = "12";
          styleRedAlert.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
          t.rows.Add(new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("NoData", sess.Lang) }, styleRedAlert));
        }
      }
      catch (Exception ex)
      {
        // On any exception the error is logged with the object uid, and whatever was appended
        // before the failure stays in the report.
        worker.AddError("getReport() in ThermoReport.cs. obj_uid=" + obj_uid.ToString(), ex);
      }
      return report;
    }
  }

  #endregion
  #region TransportUsingReport
  /// <summary>
  /// Отчет по использованию транспорта
  /// </summary>
  public class TransportUsingReport
  {
    /// <summary>
    /// Возвращает структуру отчет
    /// </summary>
    public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, NORTALIN.Base.fmSession sess, uint time_stopping, Structure report, ObjectsManager OM)
    {
      // Twelve column widths matching the twelve header titles; their sum of 1420 is the table
      // width. The finally block applies them to items[0] again on every call.
      List<int> column_width = new List<int>() { 100, 150, 120, 130, 120, 120, 120, 100, 100, 130, 130, 100 };
      try
      {
        int width = 0;
        foreach (int w in column_width) width += w;

        // Only the first call on an empty Structure builds the landscape header table and sets the
        // period text and report name. Later calls for other objects reuse items[0].
        if (report.items.Count == 0)
        {
          report.land_scape = true;
          Table table = new Table();
          table.width = width.ToString();
          table.style.font_color = "#4c4c4c";
          table.header = 1;

          CSSStyle style_bold = new CSSStyle();
          style_bold.font_color = "#4c4c4c";
          style_bold.font_bold = true;
          style_bold.width = width;

          TableRow th = new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("Date", sess.Lang),
                                                          NORTALIN.Web.WebStatic.lang.translate("Driver", sess.Lang), 
                                                          NORTALIN.Web.WebStatic.lang.translate("WorkingTime", sess.Lang),
                                                          NORTALIN.Web.WebStatic.lang.translate("OffHours", sess.Lang), 
                                                          NORTALIN.Web.WebStatic.lang.translate("TimeTripBeg", sess.Lang),
                                                          NORTALIN.Web.WebStatic.lang.translate("TimeTripEnd", sess.Lang),
                                                          NORTALIN.Web.WebStatic.lang.translate("Duration", sess.Lang),
                                                          NORTALIN.Web.WebStatic.lang.translate("TimeDriving", sess.Lang),
                                                          NORTALIN.Web.WebStatic.lang.translate("MotoHours", sess.Lang),
                                                          NORTALIN.Web.WebStatic.lang.translate("SpeedAvg", sess.Lang), 
                                                          NORTALIN.Web.WebStatic.lang.translate("SpeedMax", sess.Lang),
                                                          NORTALIN.Web.WebStatic.lang.translate("Mileage", sess.Lang)}, style_bold);

          table.rows.Add(th);

          report.items.Add(new itemClass(table));
          report.rep_data = report.rep_data = NORTALIN.Web.WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " +
                                              NORTALIN.Web.WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);

          //Отчет об использовании ТС
          report.rep_name = NORTALIN.Web.WebStatic.lang.translate("TransportUsingReport", sess.Lang);
        }

        // The lookup comes after the header is built, so a missing object leaves the header but
        // adds no rows for that object.
        NORTALIN.Base.FObject obj = OM.getObject(obj_uid);
        if (obj == null) return report;

        // The object's own min_stop_time overrides the time_stopping argument when it parses as
        // uint, and is multiplied by 60, e.g. "5" becomes 300. Empty or unparseable text keeps the
        // argument.
        string str_time = obj.getObjectProperty("min_stop_time");
        if (!string.IsNullOrEmpty(str_time))
        {
          uint time = 0;
          if (uint.TryParse(str_time, out time)) time_stopping = time * 60;
        }

        Fsensor sensor = obj.reports_manager.getSensor4Report("gps");
        CSSStyle headerStyle = new CSSStyle();
        headerStyle.colspan = column_width.Count;
        headerStyle.bg_color = "#D7E4F2";
        headerStyle.font_size = "14";
        // The object-name row spans all twelve columns of the shared table. The same style object
        // is then reused for the no-GPS row, with its font size cleared and its background made
        // pink.
        report.items[0].table.rows.Add(new TableRow(new List<string>() { obj.object_name }, headerStyle));
        headerStyle.font_size = string.Empty;

        if (sensor == null)
        {
          //GPS отсутствует
          headerStyle.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
          report.items[0].table.rows.Add(new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("no_GPS", sess.Lang) }, headerStyle));
          return report;
        }

        NORTALIN.Web.RepProbeg data = (NORTALIN.Web.RepProbeg)obj.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=1;dtz=" + sess.Time_zone.ToString());
        
        // No mileage entries or a zero total distance ends this object's block with a single
        // NoData row.
        if (data.data == null || data.Total.probeg == 0)
        {
          CSSStyle noDataStyle = new CSSStyle();
          noDataStyle.colspan = column_width.Count;
          noDataStyle.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
          report.items[0].table.rows.Add(new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("NoData", sess.Lang) }, noDataStyle));
          return report;
        }

        Fsensor fsensor = obj.reports_manager.getSensor4Report("motohours");
        
        NORTALIN.Web.ApiRepDI data_ign = null;
        // Ignition-hour data is fetched only when a motohours sensor exists. Otherwise data_ign
        // stays null, trips keep motohours at 0, and null is passed to the later motohours and
        // idle calls.
        if (fsensor != null) data_ign = (NORTALIN.Web.ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());

        // A stop threshold of 0 is raised to 1 before it goes into the stops query string.
        if (time_stopping == 0) time_stopping = 1;
        NORTALIN.Web.ApiStops data_stops = (NORTALIN.Web.ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + time_stopping.ToString() + ";dtz=" + sess.Time_zone.ToString());

        // Moving periods are derived from the stops. getDayInfo later clips them to each driver
        // identification period to form trips.
        NORTALIN.Web.ApiRepDI data_idle_etd = obj.reports_manager.getMovesPeriods(start, stop, data_stops);

        List<Fsensor> rfidSensors = obj.reports_manager.getSensorList4Report("rfid");

        // Totals for the whole range, summed from the per-entry figures below and written into the
        // InTotal row.
        int work_time_sum = 0;
        int not_work_time_sum = 0;
        int move_time_sum = 0;
        int motohours_sum = 0;
        int probeg_time_sum = 0;
        double avg_speed_sum = 0;
        double max_speed_sum = 0;
        double probeg_sum = 0;
        // Each mileage entry has its own dt_from..dt_end range and yields one bold row labelled
        // with its local start date, followed by one row per trip.
        foreach (NORTALIN.Web.RepProbegData pd in data.data)
        {
          List<NORTALIN.Web.RFIDPeriods> all_idents = new List<NORTALIN.Web.RFIDPeriods>();
          if (rfidSensors != null && rfidSensors.Count > 0)
          {
            foreach (Fsensor rfid in rfidSensors)
            {
              // Identification periods from every RFID sensor over this entry's range are merged
              // into one list. Sensors that return null or nothing add nothing.
              List<NORTALIN.Web.RFIDPeriods> idents = (List<NORTALIN.Web.RFIDPeriods>)obj.reports_manager.getReportData(pd.dt_from, pd.dt_end, "periods", "periods", rfid);
              if (idents == null || idents.Count == 0) continue;

              all_idents.AddRange(idents);
            }
          }

          List<string> rfid_show = new List<string>();

          List<driverDayInfo> dayInfo = new List<driverDayInfo>();
          int work_time = 0;
          int not_work_time = 0;
          int move_time = 0;
          int motohours = 0;
          int probeg_time = 0;
          double avg_speed = 0;
          double max_speed = 0;
          double probeg = 0;
          // The entry row starts with twelve cells and only the date filled. After the trip loop,
          // cells 2, 3 and 6 to 11 are overwritten with the entry totals; cells 1, 4 and 5 stay
          // empty.
          TableRow dayRow = new TableRow(new List<string>() { worker.GetCultureDateTimeShort(pd.dt_from.AddHours(sess.Time_zone), sess.Lang), "", "", "", "", "", "", "", "", "", "", "" }, new CSSStyle(true));

          report.items[0].table.rows.Add(dayRow);

          foreach (NORTALIN.Web.RFIDPeriods driver_day in all_idents)
          {
            // rfid_show makes each card be handled once: its first period triggers processing of
            // all its periods through filterByRfid, and later periods with the same rfid are
            // skipped.
            if (rfid_show.Contains(driver_day.rfid)) continue;
            rfid_show.Add(driver_day.rfid);

            List<NORTALIN.Web.RFIDPeriods> driver_rfid = driver_day.filterByRfid(all_idents);
            driverDayInfo dayTripInfo = driverDayInfo.getDayInfo(worker, obj, data_idle_etd, driver_rfid, sess.Time_zone, data_ign);
            if (dayTripInfo == null)
            {
              //No driver idents
              continue;
            }

            // The driver name is printed only on the driver's first trip row and then blanked, so
            // later trips of that driver show an empty driver cell.
            string driverText = dayTripInfo.driver_fio;

            foreach (driverTripInfo trip in dayTripInfo.trips)
            {
              // Time columns are seconds formatted by ToStringTime. Duration is end minus begin,
              // while TimeDriving is the moving time reported inside that span.
              TableRow tableRow = new TableRow(new List<string>()
                {                                                     
                 "",                                                      
                 driverText,                                                                      
                 WebStatic.ToStringTime(trip.work_time, WebStatic.lang, sess.Lang),
                 WebStatic.ToStringTime(trip.not_work_time, WebStatic.lang, sess.Lang),
                 trip.begin.AddHours(sess.Time_zone).ToShortTimeString(),
                 trip.end.AddHours(sess.Time_zone).ToShortTimeString(),
                 WebStatic.ToStringTime(Convert.ToInt64((trip.end - trip.begin).TotalSeconds), WebStatic.lang, sess.Lang),                                                      
                 WebStatic.ToStringTime(trip.move_time, WebStatic.lang, sess.Lang),
                 WebStatic.ToStringTime(trip.motohours, WebStatic.lang, sess.Lang),
                 Math.Round(trip.avg_speed,1).ToString(),                                                      
                 Math.Round(trip.max_speed,1).ToString(),
                 Math.Round(trip.dist,2).ToString(),                                                                                                           
                }, new CSSStyle());

              // The click payload carries the object uid, the trip bounds in UTC (not shifted),
              // formatted with datePatt, and the column count.
              tableRow.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", new object[] { obj_uid, trip.begin.ToString(NORTALIN.Web.WebStatic.datePatt), trip.end.ToString(NORTALIN.Web.WebStatic.datePatt), column_width.Count.ToString() });

              report.items[0].table.rows.Add(tableRow);
              driverText = "";
              probeg += trip.dist;
              probeg_time += (int)(trip.end - trip.begin).TotalSeconds;
              // The maximum speed is taken as a maximum; distances and the time figures are plain
              // sums over the trips.
              max_speed = Math.Max(max_speed, trip.max_speed);
              motohours += trip.motohours;
              move_time += trip.move_time;
              not_work_time += trip.not_work_time;
              work_time += trip.work_time;
            }
          }

          // Average speed is distance over moving hours, e.g. 30 over 5400 seconds is 30 / 1.5 =
          // 20. With no moving time it stays 0 instead of dividing by zero.
          if (move_time > 0) avg_speed = probeg / (move_time / 60f / 60f);
          dayRow.cells[2].data = WebStatic.ToStringTime(work_time, WebStatic.lang, sess.Lang);
          dayRow.cells[3].data = WebStatic.ToStringTime(not_work_time, WebStatic.lang, sess.Lang);
          dayRow.cells[6].data = WebStatic.ToStringTime(probeg_time, WebStatic.lang, sess.Lang);
          dayRow.cells[7].data = WebStatic.ToStringTime(move_time, WebStatic.lang, sess.Lang);
          dayRow.cells[8].data = WebStatic.ToStringTime(motohours, WebStatic.lang, sess.Lang);
          dayRow.cells[9].data = Math.Round(avg_speed, 1).ToString();
          dayRow.cells[10].data = Math.Round(max_speed, 1).ToString();
          dayRow.cells[11].data = Math.Round(probeg, 2).ToString();

          probeg_sum += probeg;
          probeg_time_sum += probeg_time;
          max_speed_sum = Math.Max(max_speed, max_speed_sum);
          motohours_sum += motohours;
          move_time_sum += move_time;
          not_work_time_sum += not_work_time;
          work_time_sum += work_time;
        }

        // The period average is recomputed from the summed distance and moving time, not averaged
        // from the daily averages.
        if (move_time_sum > 0) avg_speed_sum = probeg_sum / (move_time_sum / 60f / 60f);
        
        TableRow inTotal = new TableRow(new List<string>() { NORTALIN.Web.WebStatic.lang.translate("InTotal", sess.Lang),
                                                             "",                                                                                                                         
                                                             WebStatic.ToStringTime(work_time_sum, WebStatic.lang, sess.Lang),
                                                             WebStatic.ToStringTime(not_work_time_sum, WebStatic.lang, sess.Lang),
                                                             "",
                                                             "",
                                                             WebStatic.ToStringTime(probeg_time_sum, WebStatic.lang, sess.Lang),
                                                             WebStatic.ToStringTime(move_time_sum, WebStatic.lang, sess.Lang),
                                                             WebStatic.ToStringTime(motohours_sum, WebStatic.lang, sess.Lang),
                                                             Math.Round(avg_speed_sum,1).ToString(),
                                                             Math.Round(max_speed_sum, 1).ToString(),
                                                             Math.Round(probeg_sum, 2).ToString(),
                                                            }, new CSSStyle(true));
        report.items[0].table.rows.Add(inTotal);

        // Moving time not covered by any identified driver's trips. A separate row is added only
        // when it exceeds 60, so small remainders are hidden.
        int noDriver_duration = data.Total.duration - move_time_sum;
        if (noDriver_duration > 60)
        {
          int noDriver_st = (int)(stop-start).TotalSeconds - probeg_time_sum;
          // Unattributed distance is the total mileage divided by 1000 minus the summed trip
          // distances.
          double noDriver_probeg = ((double)data.Total.probeg / 1000) - probeg_sum;

          // Unattributed motohours are the whole range's motohours minus those counted in driver
          // trips, shown in the MotoHours column.
          int motohours = (int)obj.reports_manager.getMotohours(start, stop, data_ign).TotalSeconds;

          List<ReportsManager.IdleMoveTimes> noDriver_intervals = obj.reports_manager.getIdleMoveTimes(start, stop, data_ign, data_stops);
          int noDriver_duration_move = (int)obj.reports_manager.getIdleMoveDuration(noDriver_intervals, false).TotalSeconds;
          double noDriver_avg_speed = 0;
          // Average speed for the unattributed part is its distance over its duration in hours,
          // using the same formula as the driver rows.
          if (noDriver_duration > 0) noDriver_avg_speed = noDriver_probeg / (noDriver_duration / 60f / 60f);


          // Eleven cells: the first spans two columns, so the row lines up with the twelve columns
          // and the values fall under TimeDriving, MotoHours, SpeedAvg, SpeedMax and Mileage. The
          // maximum is the overall one, not excluding driver trips.
          TableRow tableRow = new TableRow(new List<string>()
            {
              WebStatic.lang.translate("WithoutDriverIdents", sess.Lang),
              "",
              "",
              "",
              "",
              "",
              WebStatic.ToStringTime(noDriver_duration, WebStatic.lang, sess.Lang),
              WebStatic.ToStringTime(motohours - motohours_sum, WebStatic.lang, sess.Lang),
              Math.Round(noDriver_avg_speed, 1).ToString(),
              Math.Round(data.Total.max_speed, 1).ToString(),                
              Math.Round(noDriver_probeg, 2).ToString(),
            }, new CSSStyle(true));
          tableRow.cells[0].style.colspan = 2;
          report.items[0].table.rows.Add(tableRow);
        }
      }
      catch (Exception ex)
      {
        worker.AddError("getReport in TransportUsingReport. obj_uid=" + obj_uid.ToString(), ex);
      }
      finally
      {
        // Runs even after an early return or an exception, so the widths are set whenever any item
        // exists. It expects items[0] to be the usage table.
        if (report.items.Count > 0)
        {
          report.items[0].table.setWidthToCells(column_width);
        }
      }
      return report;
    }

    #region driverInfoClasses
    /// <summary>
    /// Figures for one trip. Times are in seconds, begin and end are UTC, and dist is the raw
    /// mileage divided by 1000.
    /// </summary>
    private class driverTripInfo
    {
      public int work_time;
      public int not_work_time;
      public int move_time;
      public int motohours;
      public DateTime begin = DateTime.MinValue;
      public DateTime end = DateTime.MinValue;
      public double max_speed;
      public double avg_speed;
      public double dist;
    }

    /// <summary>
    /// Groups all trips of one RFID card, named after the card's first identification period.
    /// </summary>
    private class driverDayInfo
    {
      public string driver_fio;
      public string rfid;
      public List<driverTripInfo> trips = new List<driverTripInfo>();

      /// <summary>
      /// ident_periods must not be empty, because name and rfid come from element 0. Each
      /// identification period is cut into trips from the moving periods inside it, each trip gets
      /// its own mileage query, and its ignition time is computed when ign_periods is present.
      /// </summary>
      public static driverDayInfo getDayInfo(FMWork worker, NORTALIN.Base.FObject obj, NORTALIN.Web.ApiRepDI moves_periods, List<NORTALIN.Web.RFIDPeriods> ident_periods, double timeZone, NORTALIN.Web.ApiRepDI ign_periods)
      {
        driverDayInfo dayInfo = new driverDayInfo();
        dayInfo.driver_fio = ident_periods[0].fio; ;
        dayInfo.rfid = ident_periods[0].rfid;

        Fsensor sensor = obj.reports_manager.getSensor4Report("gps");

        foreach (NORTALIN.Web.RFIDPeriods period in ident_periods)
        {
          NORTALIN.Web.ApiRepDI moves = obj.reports_manager.getEditedPeriods(period.start, period.stop, moves_periods);

          foreach (NORTALIN.Web.RepDIon p in moves.Igns)
          {
            driverTripInfo trip = new driverTripInfo();
            trip.begin = p.dt;
            trip.end = p.dt.AddSeconds(p.ign_duration);

            // One mileage query per trip. If it returns null, speed, moving time and distance stay
            // at 0 for that trip.
            NORTALIN.Web.RepProbeg rep_probeg = (NORTALIN.Web.RepProbeg)obj.reports_manager.getReportData(trip.begin, trip.end, "repprobeg", "repprobeg=1;dtz=" + timeZone.ToString());
            if (rep_probeg != null)
            {
              trip.avg_speed = rep_probeg.Total.avg_speed;
              trip.move_time = rep_probeg.Total.duration;
              trip.dist = rep_probeg.Total.probeg / 1000d;
              trip.max_speed = rep_probeg.Total.max_speed;
            }

            if (ign_periods != null)
              trip.motohours = (int)obj.reports_manager.getMotohours(trip.begin, trip.end, ign_periods).TotalSeconds;

            getWorkTimes(obj, ref trip, timeZone, worker);

            dayInfo.trips.Add(trip);
          }
        }

        return dayInfo;
      }

      /// <summary>
      /// Splits a trip into work and non-work seconds using the object's schedule. Without a
      /// schedule, the whole trip counts as work time and not_work_time stays 0.
      /// </summary>
      private static void getWorkTimes(NORTALIN.Base.FObject obj, ref driverTripInfo trip, double timeZone, FMWork worker)
      {
        if (obj.schedule == null || obj.schedule.WorkTime == null)
        {
          trip.work_time = (int)(trip.end - trip.begin).TotalSeconds;
          return;
        }

        // The day bounds are the trip's local date at 00:00 and 23:00, shifted back by the
        // schedule offset in minutes. For example, an offset of 180 moves the start to 21:00 on
        // the previous day.
        DateTime dt = trip.begin.AddHours(timeZone);
        DateTime start = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0).AddMinutes(-obj.schedule.WorkTime.timezone);
        DateTime stop = new DateTime(dt.Year, dt.Month, dt.Day, 23, 0, 0).AddMinutes(-obj.schedule.WorkTime.timezone);

        // Only the first schedule period of that day is used; any later periods are ignored.
        List<ReportsManager.Periods> periods = ReportsManager.getPeriodsFromSchedule(start, stop, obj.schedule.WorkTime, true);

        if (periods.Count > 0)
        {
          NORTALIN.Web.ApiRepDI schedule = new NORTALIN.Web.ApiRepDI();
          NORTALIN.Web.RepDIon rd = new NORTALIN.Web.RepDIon();
          rd.dt = periods[0].begin;
          rd.ign_duration = (int)(periods[0].end - periods[0].begin).TotalSeconds;
          schedule.Igns.Add(rd);

          // Work time is the overlap of the trip with that schedule period, and the rest of the
          // trip is non-work time. For example, a 2-hour trip overlapping 1.5 hours gives 5400 and
          // 1800.
          trip.work_time = (int)obj.reports_manager.getMotohours(trip.begin, trip.end, schedule).TotalSeconds;
          trip.not_work_time = (int)(trip.end - trip.begin).TotalSeconds - trip.work_time;
        }
        else
        {
          // With no schedule period that day, the whole trip counts as non-work time and work_time
          // stays 0.
          trip.not_work_time = (int)(trip.end - trip.begin).TotalSeconds;
        }
      }
    }
    #endregion
  }
  #endregion

  #region Support Class
  /// <summary>
  /// Класс описывает некоторый временной интервал, в рамках которого происходило движение
  /// </summary>
  public class WorkTime
  {
    #region Variables

    /// <summary>
    /// Временной интервал
    /// </summary>
    public ReportsManager.Periods Period;

    /// <summary>
    /// Пробег в метрах
    /// </summary>
    public double Probeg = 0;

    /// <summary>
    /// Время движения
    /// </summary>
    public int TimeDriving = 0;

    /// <summary>
    /// Время остановок
    /// </summary>
    public int TimeStopping = 0;

    /// <summary>
    /// Моточасы
    /// </summary>
    public int MotoHours = 0;

    /// <summary>
    /// Суммарный расход
    /// </summary>
    public double TotalConsumption = 0;

    /// <summary>
    /// Суммарный расход по норме
    /// </summary>
    public double TotalConsumptionByNorma = 0;
    #endregion
  }
  #endregion
}
