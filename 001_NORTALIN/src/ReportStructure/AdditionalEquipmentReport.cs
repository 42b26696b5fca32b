/*
 * Builds, for one tracked object, a table report on how long each of its additional-equipment
 * sensors ran and how much fuel that took, next to mileage, driving and stop time, and engine
 * motohours. getReport fetches mileage, stops, motohours, track and fuel data through the object's
 * reports_manager. For each equipment sensor it then appends a header row, optional per-day rows
 * and a totals row to the main table. When showParkInfo is set, each sensor also gets its own
 * stop/move table with the header from fillSecondTableCaptions, and every sensor after the first
 * starts a fresh main table. When showParkInfo is off and the report already has items, rows go
 * into that report's first table, so successive calls for several objects share one table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Web;
using System.Globalization;
using System.Drawing;
using NORTALIN.Sensors;
using NORTALIN.Base;

namespace NORTALIN.ReportStructure
{
  /// <summary>
  /// Holds no state; all data travels through the parameters and the returned Structure.
  /// </summary>
  public class AdditionalEquipmentReport
  {
    /// <summary>
    /// Appends to report and returns the same instance. start and stop are shifted by
    /// sess.Time_zone hours only for display and for the same-day check. Any exception thrown
    /// inside is logged, and the report is returned as far as it was built.
    /// </summary>
    public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, bool group_by_day, bool showParkInfo, int parkTime) {

      // Nine widths for the main table: date, mileage, driving, stopping, motohours, the three
      // equipment work-time sub-columns and fuel, 880 in total.
      List<int> table1_widths = new List<int>() { 90,90,100, 100, 100, 100, 100, 100, 100 };
      // Six widths for the stop/move table, matching its six header cells, also 880 in total.
      List<int> table2_widths = new List<int>() { 130, 170, 130,170, 100, 180 };
      try {
        // The checked additions throw OverflowException on overflow, which the outer catch logs.
        int all_width1 = 0;
        foreach (int width1 in table1_widths) {
          all_width1 = checked(all_width1 + width1);
        }
        int all_width2 = 0;
        foreach (int width2 in table2_widths) {
          all_width2 = checked(all_width2 + width2);
        }
        Table reportTable = new Table();
        bool add_captions = true;
        // Reusing the first existing table without captions lets a later object's rows continue
        // the table a previous call created.
        if (!showParkInfo && report.items.Count > 0) {
          reportTable = report.items[0].table;
          add_captions = false;
        }
        FObject obj = OM.getObject(obj_uid);
        if (obj == null) return report;

        CSSStyle obj_captionStyle = new CSSStyle();
        obj_captionStyle.colspan = table1_widths.Count;
        obj_captionStyle.bg_color = "#D7E4F2";
        obj_captionStyle.font_size = "14";
        obj_captionStyle.width = all_width1;
        reportTable.rows.Add(new TableRow(new List<string>(){obj.object_name}, obj_captionStyle));
        // Cleared so that later error rows built from this same style object use the default font
        // size.
        obj_captionStyle.font_size = "";

        if(add_captions){
          fillFirstCaption(sess, table1_widths, all_width1, ref reportTable);
          report.items.Add(new itemClass(reportTable));
          report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
          report.rep_name = WebStatic.lang.translate("AddEquipReport", sess.Lang);
        }

        RepProbeg repProbeg = new RepProbeg();
        // 1 asks for per-day mileage rows and 0 for none. With time zone 3 and grouping on, the
        // options string is "repprobeg=1;dtz=3".
        int rep_probeg_type = 0;
        if (group_by_day) rep_probeg_type = 1;
        Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
        // Each early return leaves the object caption row in place and skips all further rows for
        // this object.
        if (gps_sensor == null) {
          obj_captionStyle.bg_color = CSSStyle.colorToHex(Color.LightPink);
          reportTable.rows.Add(new TableRow(new List<string>(){ WebStatic.lang.translate("no_GPS", sess.Lang) }, obj_captionStyle));
          return report;
        }

        List<Fsensor> equip_sensors = obj.reports_manager.getSensorList4Report("addequip");
        if (equip_sensors == null || equip_sensors.Count==0) {
          obj_captionStyle.bg_color = CSSStyle.colorToHex(Color.LightPink);
          reportTable.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("No_AddEquip", sess.Lang) }, obj_captionStyle));
          return report;
        }

        repProbeg = (RepProbeg)obj.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=" + rep_probeg_type.ToString()+";dtz=" + sess.Time_zone.ToString());
        if (repProbeg.data == null) {
          CSSStyle row_style = new CSSStyle();
          row_style.colspan = table1_widths.Count;
          row_style.bg_color = CSSStyle.colorToHex(Color.LightPink);
          reportTable.rows.Add(new TableRow(new List<string>(){ WebStatic.lang.translate("NoData", sess.Lang) }, row_style));
          return report;
        }

        FMAclient client = new FMAclient(worker, sess.Current_company, sess.Lang);
        // The determAddress toggles below act on this client.
        obj.reports_manager.FMA = client;

        bool fuel_by_norm_table = false;
        // "1" or "true" in any letter case turns on norm-based fuel for every sensor. Any other
        // value leaves consumption to the fuel sensor unless the sensor's own useFuelByNorma is
        // set.
        string fuelByNorm = WebStatic.getServerProperty(worker, "dopSensReportFuelByNorm");
        if(!string.IsNullOrEmpty(fuelByNorm)){
          if (fuelByNorm == "1" || fuelByNorm.ToLower()=="true") fuel_by_norm_table = true;
        }

        double spec_fuelrate = 0;
        // A missing or unparsable property leaves the rate at 0, so norm-based consumption then
        // comes out as zero.
        try {
          spec_fuelrate = WebStatic.StrToDbl(obj.ObjectProperties["objAdditEquipFuel"]);
        }
        catch {

        }

        // Engine motohours for the whole period with no specific sensor. They feed the motohours
        // columns and the fuel calculations.
        ApiRepDI motoHours = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());
        string moving_str = WebStatic.lang.translate("Moving",sess.Lang);
        string stopping_str = WebStatic.lang.translate("Stopping", sess.Lang);
        CSSStyle addorder_style = new CSSStyle();
        addorder_style.bg_color ="#E1FFE1";

        // Address lookup is switched off while stops are fetched if the stop table, the only place
        // addresses appear, is not shown. It is set back to true afterwards.
        if (!showParkInfo) obj.reports_manager.FMA.determAddress = false;
        // A zero parkTime becomes 1. A negative value makes the checked cast to uint below throw,
        // and the outer catch logs it.
        if (parkTime == 0) parkTime = 1;
        RepStops repStops = (RepStops)obj.reports_manager.getReportData(start, stop, "repstops", "repstops=" + parkTime.ToString()+";dtz=" + sess.Time_zone.ToString());

        // Drops stops shorter than parkTime.
        repStops.filterByMinTime(checked((uint)parkTime));

        if (!showParkInfo) obj.reports_manager.FMA.determAddress = true;

        Fsensor fuel_sens = obj.reports_manager.getSensor4Report("fuel");
        List<ReportsManager.RefulDrain> refueldrains = new List<ReportsManager.RefulDrain>();
        bool equateFL = false;
        bool useDUT4stopsConsumption = false;

        ApiParamValues param_vals2 = null;

        // Without a fuel sensor, refueldrains stays empty and param_vals2 stays null, so only
        // norm-based consumption can produce nonzero fuel.
        if(fuel_sens != null){
          string equateFL_str = fuel_sens.getSensorsProperty("equateFuelLevels");
          try {
            if (!string.IsNullOrEmpty(equateFL_str)) equateFL = Convert.ToBoolean(equateFL_str);
          }
          catch {
          }
          try {
            useDUT4stopsConsumption = Convert.ToBoolean(fuel_sens.SensorProperties["useDUT4stopsConsumption"]);
          }
          catch {
          }
          // For a DRT-type fuel sensor only distribution data is fetched and no refuelings or
          // drains are collected. Otherwise drains and refuelings from the level graph are merged
          // into one list that every getFuelConsumption call receives.
          if (fuel_sens.isFuelDRT())
            param_vals2 = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graphrt_distr", "graphrt_distr", fuel_sens);
          else {
            param_vals2 = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), fuel_sens);
            List<ReportsManager.RefulDrain> drains = obj.reports_manager.getDrains(fuel_sens, param_vals2, motoHours, null,null,null);
            List<ReportsManager.RefulDrain> refuels = obj.reports_manager.getRefuelings(fuel_sens, param_vals2,null,null);

            refueldrains.AddRange(drains);
            refueldrains.AddRange(refuels);

          }
        }

        // Used only by the per-day fuel calls; the totals fuel call passes null for both.
        ApiStops stops_repstops = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + parkTime.ToString());
        ApiTrack track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");

        // Counts processed sensors; a nonzero value means the current main table already holds a
        // sensor's rows.
        int addequip_num = 0;
        foreach (Fsensor equipment_sens in equip_sensors) {
          #region Точки для каждого датчика
          // add_captions is false only when showParkInfo is off, so inside this branch it is
          // always true. The report items then run main1, park1, main2, park2 and so on.
          if (showParkInfo && addequip_num!=0) {
            reportTable.setWidthToCells(table1_widths);
            reportTable = new Table();
            if (add_captions) {
              fillFirstCaption(sess, table1_widths, all_width1, ref reportTable);
              report.items.Add(new itemClass(reportTable));
              report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);
              report.rep_name = WebStatic.lang.translate("AddEquipReport", sess.Lang);
            }
          }
          addequip_num = checked(addequip_num + 1);
          CSSStyle addorder_header_style = new CSSStyle(true);
          addorder_header_style.colspan = table1_widths.Count;
          addorder_header_style.align = "center";
          reportTable.rows.Add(new TableRow(new List<string>(){ equipment_sens.SensorName }, addorder_header_style));

          // On-periods of this equipment sensor; each Igns entry's dt and endDT bound one interval
          // used below.
          ApiRepDI addEquip_workTime = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), equipment_sens);
          double fuel_consumption_sum = 0;
          TimeSpan motohoursMov = new TimeSpan();
          TimeSpan motohoursStop = new TimeSpan();

          long full_Duration_addorder = 0;
          long full_stop_duration_addorder = 0;
          double probeg_all = 0;

          // A per-sensor switch to norm-based fuel with the same effect as the server property; a
          // missing or unreadable value leaves it false.
          bool useFuelByNorma = false;
          try {
            useFuelByNorma = Convert.ToBoolean(equipment_sens.SensorProperties["useFuelByNorma"]);
          }
          catch { 
          }

          // Recasts each stop as a start plus a duration in seconds, so getEditedPeriods can cut
          // stops to an equipment interval. A stop from 10:00 to 10:20 becomes dt 10:00 with
          // ign_duration 1200.
          ApiRepDI igns = new ApiRepDI();
          for (int j = 0; j < repStops.stops.Count; j++) {
            RepDIon dion = new RepDIon();
            dion.dt = repStops.stops[j].dt_from;
            dion.ign_duration = checked((int)(repStops.stops[j].dt_end - repStops.stops[j].dt_from).TotalSeconds);
            igns.Igns.Add(dion);
          };

          // Without day grouping no day rows are written, and each sensor gets only its totals
          // row.
          if (group_by_day) {
            foreach (RepProbegData item in repProbeg.data) {
              TimeSpan motohoursStop1 = new TimeSpan();
              TimeSpan motohours_currentAddequip_motohoursMov1 = new TimeSpan();
              // Total equipment work inside the day, shown in the General sub-column.
              TimeSpan motohours = obj.reports_manager.getMotohours(item.dt_from, item.dt_end, addEquip_workTime);
              double fuel_consumption1 = 0;

              double probeg_current = 0;
              long full_Duration_currentAddequip = 0;
              long full_stop_duration_currentAddequip = 0;
              
              // Equipment intervals inside the day. Fuel, engine motohours and stop overlap are
              // summed over each of them.
              ApiRepDI edited_period = obj.reports_manager.getEditedPeriods(item.dt_from, item.dt_end, addEquip_workTime);
              for (int q = 0; q < edited_period.Igns.Count; q = checked(q + 1)) {
                DateTime dt_start = edited_period.Igns[q].dt;
                DateTime dt_end = edited_period.Igns[q].endDT;
                if (fuel_by_norm_table || useFuelByNorma) {
                  // With a rate of 4.5 and a 2-hour interval, this adds 9.
                  fuel_consumption1 = fuel_consumption1 + spec_fuelrate * (dt_end - dt_start).TotalHours;
                } else {
                  if (fuel_sens != null) {
                    ReportsManager.FuelConsumption fuel_consumption = obj.reports_manager.getFuelConsumption(fuel_sens, dt_start, dt_end, refueldrains, -1, false,sess.Time_zone,track,motoHours,stops_repstops,param_vals2);

                    // A null result from the fuel calculation adds nothing for that interval.
                    if (fuel_consumption != null) fuel_consumption1 = fuel_consumption1 + fuel_consumption.consumption;
                  };
                }

                // Despite the name, this is engine motohours from motoHours that fall inside the
                // equipment interval.
                motohours_currentAddequip_motohoursMov1 = motohours_currentAddequip_motohoursMov1 + obj.reports_manager.getMotohours(dt_start, dt_end, motoHours);
                // Stops overlapping the equipment interval. Their summed durations give the
                // equipment time spent standing still.
                ApiRepDI stops = obj.reports_manager.getEditedPeriods(dt_start, dt_end, igns);
                for (int i = 0; i < stops.Igns.Count; i = checked(i + 1)) {
                  motohoursStop1 = motohoursStop1 + new TimeSpan(0, 0, stops.Igns[i].ign_duration);
                }
              }
              // These per-day values equal the day item's own values. They also feed the running
              // sums, though the totals row later replaces mileage and durations with
              // repProbeg.Total.
              probeg_current = probeg_current + item.probeg;
              full_Duration_currentAddequip = checked(full_Duration_currentAddequip + item.duration);
              full_stop_duration_currentAddequip = checked(full_stop_duration_currentAddequip + item.stop_duration);

              // The fuel and motohoursStop sums carry over into the totals row when grouping by
              // day.
              fuel_consumption_sum = fuel_consumption_sum + fuel_consumption1;
              
              motohoursMov = motohoursMov + motohours_currentAddequip_motohoursMov1;
              motohoursStop = motohoursStop + motohoursStop1;
              probeg_all = probeg_all + probeg_current;
              full_Duration_addorder = checked(full_Duration_addorder + full_Duration_currentAddequip);
              full_stop_duration_addorder = checked(full_stop_duration_addorder + full_stop_duration_currentAddequip);



              // Nine cells in caption order; 12345 m of mileage shows as 12.3. The Moving
              // sub-column is General minus Stopping, for example 3600 s minus 1200 s gives 2400
              // s.
              TableRow tableRow = new TableRow(
                new List<string>() { 
                worker.GetCultureDateTimeShort(item.dt_from.AddHours(sess.Time_zone), sess.Lang), 
                Math.Round(probeg_current / 1000, 1).ToString(), 
                WebStatic.ToStringTime((long)(full_Duration_currentAddequip), WebStatic.lang, sess.Lang),
                WebStatic.ToStringTime((long)(full_stop_duration_currentAddequip), WebStatic.lang, sess.Lang),
                WebStatic.ToStringTime((long)motohours_currentAddequip_motohoursMov1.TotalSeconds, WebStatic.lang, sess.Lang),
                WebStatic.ToStringTime((long)motohours.TotalSeconds, WebStatic.lang, sess.Lang), 
                WebStatic.ToStringTime((long)motohours.TotalSeconds - (long)motohoursStop1.TotalSeconds, WebStatic.lang, sess.Lang),
                WebStatic.ToStringTime((long)motohoursStop1.TotalSeconds, WebStatic.lang, sess.Lang),
                Math.Round(fuel_consumption1, 1).ToString()
                  
                }, new CSSStyle());
              // The click payload carries the day bounds and the column count, 9.
              tableRow.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, item.dt_from.ToString(WebStatic.datePatt), item.dt_end.ToString(WebStatic.datePatt), table1_widths.Count);
              reportTable.rows.Add(tableRow);
              
            }
           
          }

          #region Блок парковок

          // One stop/move table per sensor, listing stops and the movements between them with the
          // equipment work inside each.
          if (showParkInfo) {
            Table reportTable2 = new Table();
            fillSecondTableCaptions(ref reportTable2, sess.Lang);
            reportTable2.style.width = all_width2;
            reportTable2.table_type = 2;
            reportTable2.setWidthToCells(table2_widths);

            // The sum_*_all totals add up every stop or movement span. The sum_* totals and the
            // counts add up only the equipment time and on-periods inside those spans.
            int sum_parking_stops = 0;
            int sum_move_stops = 0;
            TimeSpan sum_parking_time = new TimeSpan(), sum_move_time = new TimeSpan(),sum_parking_time_all = new TimeSpan(), sum_move_time_all = new TimeSpan();
            for (int i = 0; i < repStops.stops.Count; i = checked(i + 1)) {
              int addorder_count;
              // addorder_count receives how many equipment on-periods overlap this stop.
              TimeSpan addOrderTime = obj.reports_manager.getMotohours(repStops.stops[i].dt_from, repStops.stops[i].dt_end, addEquip_workTime, out addorder_count);

              // Movement before the first stop is reported only when that stop starts after the
              // period start.
              if (i == 0) {
                if (repStops.stops[i].dt_from > start) {
                  int addorder_count1;
                  TimeSpan timeSpan1 = obj.reports_manager.getMotohours(start, repStops.stops[i].dt_from, addEquip_workTime, out addorder_count1);
                  TableRow tableRow0 = new TableRow(new List<string>(){ 
                    moving_str, 
                    worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang),
                    WebStatic.ToStringTime(Convert.ToInt64((repStops.stops[i].dt_from - start).TotalSeconds), WebStatic.lang, sess.Lang),
                    WebStatic.ToStringTime(Convert.ToInt64(timeSpan1.TotalSeconds), WebStatic.lang, sess.Lang),
                    addorder_count1.ToString(),
                    ""
                  }, addorder_style);
                  // Rows appear only when the equipment worked in that span at least once, but the
                  // totals include every span.
                  if(addorder_count1>0)reportTable2.rows.Add(tableRow0);
                  tableRow0.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, start.ToString(WebStatic.datePatt), repStops.stops[i].dt_from.ToString(WebStatic.datePatt), table2_widths.Count);
                  
                  sum_move_stops = checked(sum_move_stops + addorder_count1);
                  sum_move_time_all = sum_move_time_all + (repStops.stops[i].dt_from - start);
                  sum_move_time = sum_move_time + timeSpan1;
                };
              };

              TableRow tableRow=new TableRow(new List<string>(){ 
                stopping_str, 
                worker.GetCultureDateTime(repStops.stops[i].dt_from.AddHours(sess.Time_zone), sess.Lang), 
                WebStatic.ToStringTime(Convert.ToInt64((repStops.stops[i].dt_end - repStops.stops[i].dt_from).TotalSeconds), WebStatic.lang, sess.Lang),
                WebStatic.ToStringTime(Convert.ToInt64(addOrderTime.TotalSeconds), WebStatic.lang, sess.Lang),
                addorder_count.ToString(),
                repStops.stops[i].address
              }, new CSSStyle());
              if(addorder_count>0)reportTable2.rows.Add(tableRow);
              // Coordinates are rounded to 5 decimals and printed with 6 in en-US culture so the
              // decimal point is always a dot. 37.6173456 becomes "37.617350".
              tableRow.clickData = string.Format("'parking','{0}','{1}','{2}','{3}'", obj_uid, Math.Round(repStops.stops[i].lon, 5).ToString("0.000000", new CultureInfo("en-US")), Math.Round(repStops.stops[i].lat, 5).ToString("0.000000", new CultureInfo("en-US")), table2_widths.Count);
              
              sum_parking_stops = checked(sum_parking_stops + addorder_count);
              sum_parking_time_all = sum_parking_time_all + (repStops.stops[i].dt_end - repStops.stops[i].dt_from);
              sum_parking_time = sum_parking_time + addOrderTime;
              
              // A movement runs until the next stop begins or, after the last stop, until the
              // report end.
              DateTime next_start_move = stop;
              if (i != checked(repStops.stops.Count - 1)) next_start_move = repStops.stops[checked(i + 1)].dt_from;
              // If the last stop ends exactly at the report end, no trailing movement row or total
              // is produced.
              if ((i == checked(repStops.stops.Count - 1) && repStops.stops[i].dt_end == stop)) continue;
              TimeSpan addOrderTime1 = obj.reports_manager.getMotohours(repStops.stops[i].dt_end, next_start_move, addEquip_workTime, out addorder_count);
              TableRow tableRow1 = new TableRow(new List<string>(){ 
                moving_str, 
                worker.GetCultureDateTime(repStops.stops[i].dt_end.AddHours(sess.Time_zone), sess.Lang), 
                WebStatic.ToStringTime(Convert.ToInt64((next_start_move - repStops.stops[i].dt_end).TotalSeconds), WebStatic.lang, sess.Lang),
                WebStatic.ToStringTime(Convert.ToInt64(addOrderTime1.TotalSeconds), WebStatic.lang, sess.Lang),
                addorder_count.ToString(),
                ""
              }, addorder_style);
              if(addorder_count>0)reportTable2.rows.Add(tableRow1);
              
              tableRow1.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, repStops.stops[i].dt_end.ToString(WebStatic.datePatt), next_start_move.ToString(WebStatic.datePatt), table2_widths.Count);
              

              sum_move_stops = checked(sum_move_stops + addorder_count);
              sum_move_time_all = sum_move_time_all + (next_start_move - repStops.stops[i].dt_end);
              sum_move_time = sum_move_time + addOrderTime1;
            }
            // The Stopping totals row, followed by the Moving totals row styled like the movement
            // rows.
            TableRow total = new TableRow(new List<string>(){ 
              WebStatic.lang.translate("InTotal", sess.Lang), stopping_str, 
              WebStatic.ToStringTime(Convert.ToInt64(sum_parking_time_all.TotalSeconds), WebStatic.lang, sess.Lang),
              WebStatic.ToStringTime(Convert.ToInt64(sum_parking_time.TotalSeconds), WebStatic.lang, sess.Lang),
              sum_parking_stops.ToString(),
              ""
            }, new CSSStyle(true));
            reportTable2.rows.Add(total);
            // addorder_style is shared by every movement row of all sensors, so bold is switched
            // on only for this totals row and then switched back off.
            addorder_style.font_bold = true;
            TableRow total2 = new TableRow(new List<string>() { 
              "", moving_str, 
              WebStatic.ToStringTime(Convert.ToInt64(sum_move_time_all.TotalSeconds), WebStatic.lang, sess.Lang),
              WebStatic.ToStringTime(Convert.ToInt64(sum_move_time.TotalSeconds), WebStatic.lang, sess.Lang),
              sum_move_stops.ToString(),
              ""
            }, addorder_style);
            reportTable2.rows.Add(total2);
            reportTable2.setWidthToCells(table2_widths);
            addorder_style.font_bold = false;

            // Each stop/move table is appended right after its sensor's main table.
            report.items.Add(new itemClass(reportTable2));
          }
          #endregion Блок парковок

          bool is_one_month = true;
          // With day grouping, when start and stop fall on the same date after the zone shift, the
          // single day row already holds the totals, so the totals row is skipped.
          if (start.AddHours(sess.Time_zone).Date == stop.AddHours(sess.Time_zone).Date && group_by_day) is_one_month = false;
          if (repProbeg.Total != null && is_one_month) {
            double fuel_consumption2 = fuel_consumption_sum;
            
            TimeSpan motohours = new TimeSpan();
            // Without grouping, the day loop never ran, so fuel and stop overlap are computed here
            // over the full, unclipped equipment intervals. With grouping, the day sums are used
            // as they are.
            if (!group_by_day) {
              ApiRepDI edited_period2 = addEquip_workTime;
              for (int q = 0; q < edited_period2.Igns.Count; q = checked(q + 1)) {
                DateTime dt_start2 = edited_period2.Igns[q].dt;
                DateTime dt_end2 = edited_period2.Igns[q].endDT;
                
                if (fuel_by_norm_table || useFuelByNorma) {
                  fuel_consumption2 = fuel_consumption2 + spec_fuelrate * (dt_end2 - dt_start2).TotalHours;
                } else {
                  if (fuel_sens != null) {
                    // Unlike the per-day call, this passes null for track and stops.
                    ReportsManager.FuelConsumption fuel_consumption = obj.reports_manager.getFuelConsumption(fuel_sens, dt_start2, dt_end2, refueldrains, -1,false, sess.Time_zone, null, motoHours, null, param_vals2);
                  if (fuel_consumption != null) fuel_consumption2 = fuel_consumption2 + fuel_consumption.consumption;
                  }
                
                }
                motohours = motohours + obj.reports_manager.getMotohours(dt_start2, dt_end2, motoHours);
                ApiRepDI stops1 = obj.reports_manager.getEditedPeriods(dt_start2, dt_end2, igns);
                for (int j = 0; j < stops1.Igns.Count; j = checked(j + 1)) {
                  motohoursStop = motohoursStop + new TimeSpan(0, 0, stops1.Igns[j].ign_duration);
                }
              }
            }

            RepProbegData rp = (RepProbegData)repProbeg.Total;
            CSSStyle total_style = new CSSStyle();
            total_style.font_bold = true;
            // Mileage and durations come from repProbeg.Total, replacing any day sums.
            probeg_all = rp.probeg;
            full_Duration_addorder = rp.duration;
            full_stop_duration_addorder = rp.stop_duration;

            // Engine and equipment motohours over the whole Total period, for the fifth and sixth
            // cells.
            TimeSpan motoh = obj.reports_manager.getMotohours(rp.dt_from,rp.dt_end,motoHours);
            TimeSpan motohAdd = obj.reports_manager.getMotohours(rp.dt_from, rp.dt_end, addEquip_workTime);

            TableRow tableRow5 = new TableRow(new List<string>(){ 
              WebStatic.lang.translate("InTotal", sess.Lang), 
              Math.Round(probeg_all / 1000, 1).ToString(), 
              WebStatic.ToStringTime((long)full_Duration_addorder, WebStatic.lang, sess.Lang),
              WebStatic.ToStringTime((long)full_stop_duration_addorder, WebStatic.lang, sess.Lang),
              WebStatic.ToStringTime((long)(motoh.TotalSeconds), WebStatic.lang, sess.Lang),
              WebStatic.ToStringTime((long)(motohAdd.TotalSeconds), WebStatic.lang, sess.Lang),
              WebStatic.ToStringTime((long)motohAdd.TotalSeconds - (long)motohoursStop.TotalSeconds, WebStatic.lang, sess.Lang),
              WebStatic.ToStringTime((long)(motohoursStop.TotalSeconds), WebStatic.lang, sess.Lang),
              Math.Round(fuel_consumption2, 1).ToString() 
            }, total_style);
            reportTable.rows.Add(tableRow5);
          }
          #endregion Точки для каждого датчика
        }
        // Applies widths to the last main table; earlier ones got theirs when the next sensor
        // replaced them.
        reportTable.setWidthToCells(table1_widths);
      }
      catch (Exception ex) {
        // The object uid is logged with the exception so a failing object can be identified.
        worker.AddError("getAddEquipReport. obj_uid=" + obj_uid.ToString(), ex);
      }

      return report;
    }

    /// <summary>
    /// Writes a two-row column header for the main table into tbl and sets the table's margin,
    /// colour and width.
    /// </summary>
    private static void fillFirstCaption(fmSession sess, List<int> table1_widths, int all_width1, ref Table tbl) {
      tbl.style.margin = "10 0 0 0";
      tbl.style.font_color = "#4c4c4c";

      tbl.header = 3;
      CSSStyle css = new CSSStyle();
      css.font_color = "#4c4c4c";
      css.font_bold = true;
      css.width = all_width1;

      TableRow tableRow = new TableRow(new List<string>(){ 
          WebStatic.lang.translate("Date", sess.Lang),
          WebStatic.lang.translate("Mileage", sess.Lang),
          WebStatic.lang.translate("TimeDriving", sess.Lang),
          WebStatic.lang.translate("TimeStopping", sess.Lang),
          WebStatic.lang.translate("MotoHours", sess.Lang),
          WebStatic.lang.translate("AddEquipWorkTime", sess.Lang), 
          WebStatic.lang.translate("AddEquipConsumption", sess.Lang) 
           }, css);
      // The work-time cell spans three columns over General, Moving and Stopping. The other six
      // cells span both rows, so the two rows together give 6 + 3 = 9 columns.
      tableRow.cells[5].style.colspan = 3;
      tableRow.cells[0].style.rowspan = 2;
      tableRow.cells[1].style.rowspan = 2;
      tableRow.cells[2].style.rowspan = 2;
      tableRow.cells[3].style.rowspan = 2;
      tableRow.cells[4].style.rowspan = 2;
      tableRow.cells[6].style.rowspan = 2;
      tbl.rows.Add(tableRow);

      TableRow tableRow2 = new TableRow(new List<string>(){ 
        WebStatic.lang.translate("General", sess.Lang),
        WebStatic.lang.translate("Moving", sess.Lang), 
        WebStatic.lang.translate("Stopping", sess.Lang)
      }, css);

      tbl.rows.Add(tableRow2);
      tbl.setWidthToCells(table1_widths);
      tbl.style.width = all_width1;
    }

    /// <summary>
    /// Writes the single header row of the stop/move table. Its six cells follow the data rows'
    /// order: action, start, duration, equipment work time, on-period count and address.
    /// </summary>
    internal static void fillSecondTableCaptions(ref Table tbl, string Lang) {
      tbl.table_type = 2;
      tbl.style.font_color = "#4c4c4c";
      CSSStyle css2 = new CSSStyle();
      css2.font_color = "#4c4c4c";
      css2.font_bold = true;
      TableRow tableRow3 = new TableRow(new List<string>(){ 
        WebStatic.lang.translate("Action", Lang),
        WebStatic.lang.translate("BeginTime", Lang), 
        WebStatic.lang.translate("Duration", Lang), 
        WebStatic.lang.translate("AddEquipWorkTime", Lang), 
        WebStatic.lang.translate("AddEquipNumber", Lang), 
        WebStatic.lang.translate("Address", Lang)
      }, css2);
      tbl.rows.Add(tableRow3);
      // The top margin separates this table from the main table above it.
      tbl.style.margin = "20 0 0 0";
    }
  }
}
