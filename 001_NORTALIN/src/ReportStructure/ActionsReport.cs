/*
 * Builds, or extends, a one-table report of an object's alternating stop and movement intervals
 * over a period. The first call on an empty Structure adds the header table and the report title.
 * Later calls append their rows into that same table at items[0], so several objects can share one
 * report. Stops come from the reports manager's "repstops" data. Distances come from summing the
 * per-point dst of the "track" data between interval bounds, converted from metres to kilometres.
 * A closing row gives total mileage, driving time and stopping time, and column widths are applied
 * in the finally block even after an error.
 */
namespace NORTALIN.ReportStructure
{
  using System;
  using System.Collections.Generic;
  using NORTALIN.Web;

  public class ActionsReport
  {
    public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, NORTALIN.Base.fmSession sess, uint time_stopping, Structure report, ObjectsManager OM)
    {
      // Four column widths in pixels; their sum, 900, becomes the table width, and the list is
      // applied to the table's cells at the end.
      List<int> widths = new List<int>() { 150, 170, 150, 430 };
      int decimalPlaces = 1; // количество десятичных знаков при округлении
      try
      {
        int total_width = 0;
        foreach (int width in widths)
          total_width = total_width + width;

        // Header, period text and title are set only while the Structure has no items, so a
        // repeated call for another object appends under the same header instead of adding a
        // second table.
        if (report.items.Count == 0)
        {
          var tbl = new Table();
          tbl.width = total_width.ToString();
          tbl.style.font_color = "#4c4c4c";
          tbl.header = 1;

          var tbl_style = new CSSStyle();
          tbl_style.font_color = "#4c4c4c";
          tbl_style.font_bold = true;
          tbl_style.width = total_width;

          var row = new TableRow(new List<string>{
            WebStatic.lang.translate("Action", sess.Lang),
            WebStatic.lang.translate("BeginTime", sess.Lang),
            WebStatic.lang.translate("Duration", sess.Lang),
            WebStatic.lang.translate("Probeg", sess.Lang) + " / " + WebStatic.lang.translate("Address", sess.Lang)}, tbl_style);
          tbl.rows.Add(row);
          report.items.Add(new itemClass(tbl));
          // Times are shifted by the session's Time_zone hours only for display; the clickData
          // strings below keep the unshifted values.
          report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " "
            + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " "
            + WebStatic.lang.translate("PeriodTo", sess.Lang) + " "
            + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang)
            + Structure.GetGMTStringForReport(sess.Time_zone);
          report.rep_name = WebStatic.lang.translate("ActionsReport", sess.Lang);
        }

        // An unknown object returns the report unchanged, with no row for it.
        NORTALIN.Base.FObject obj = OM.getObject(obj_uid);
        if (obj == null)
          return report;

        NORTALIN.Base.FMAclient fma = new NORTALIN.Base.FMAclient(worker, sess.Current_company, sess.Lang);

        NORTALIN.Web.RepStops rs = new NORTALIN.Web.RepStops();
        NORTALIN.Sensors.Fsensor gps_sens = obj.reports_manager.getSensor4Report("gps");

        var tr_style = new CSSStyle();
        tr_style.colspan = 4;
        tr_style.bg_color = "#D7E4F2";
        tr_style.font_size = "14";
        // Object name row spanning all four columns; tr_style is reused right after, with its font
        // size cleared, for the pink no-GPS row.
        report.items[0].table.rows.Add(new TableRow(new List<string>{obj.object_name}, tr_style));
        tr_style.font_size = string.Empty;

        if (gps_sens == null)
        {
          tr_style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
          report.items[0].table.rows.Add(new TableRow(new List<string>{WebStatic.lang.translate("no_GPS", sess.Lang)}, tr_style));
          return report;
        }

        gps_sens.FMA = fma;
        obj.reports_manager.FMA = fma;

        // A zero threshold is raised to 1, so the value passed in the repstops parameter and to
        // filterByMinTime is at least one.
        if (time_stopping == 0)
          time_stopping = 1;
        rs = (NORTALIN.Web.RepStops)obj.reports_manager.getReportData(start, stop, "repstops", "repstops=" + time_stopping.ToString() + ";dtz=" + sess.Time_zone);

        // Missing stop data ends the object's section with a single pink NoMove row and no totals
        // row.
        if (rs == null || rs.stops == null)
        {
          var red_style = new CSSStyle();
          red_style.colspan = 4;
          red_style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
          report.items[0].table.rows.Add(new TableRow(new List<string>{WebStatic.lang.translate("NoMove", sess.Lang)}, red_style));
          return report;
        }

        // Short stops are dropped and the rest clipped to start..stop before any row is built, so
        // the rows below are built from the filtered and clipped stops.
        rs.filterByMinTime(time_stopping);
        rs.TruncateByPeriod(start, stop);

        NORTALIN.Web.ApiTrack at = (NORTALIN.Web.ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");

        double total_dist_km = 0;
        TimeSpan total_dur_move = new TimeSpan(), total_dur_stops = new TimeSpan();
        string moving = WebStatic.lang.translate("Moving", sess.Lang);
        string stopping = WebStatic.lang.translate("Stopping", sess.Lang);
        var second_column_style = new CSSStyle();
        second_column_style.bg_color = "#E1FFE1";
        for (int ir = 0; ir < rs.stops.Count; ++ir)
        {
          var item = rs.stops[ir];

          // Only before the first stop: if it begins after start, the time from start to that stop
          // is reported as movement. For example, start 08:00 and a first stop at 08:40 give a
          // Moving row of 40 minutes.
          if (ir == 0)
          {
            if (item.dt_from > start)
            {
              double dist = 0;
              var at_2 = obj.reports_manager.filterTrackByPeriod(at, start, item.dt_from, true);
              if (at_2 != null)
              {
                foreach (var tp in at_2.coords)
                {
                  dist += tp.dst;
                }
              }
              // Track dst values are summed in metres; the running total keeps the unrounded
              // kilometres and only the displayed value is rounded to one decimal.
              dist = dist / 1000.0;
              total_dist_km = total_dist_km + dist;
              dist = Math.Round(dist, decimalPlaces);

              report.items[0].table.rows.Add(new TableRow(new List<string> {
                moving,
                worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang),
                WebStatic.ToStringTime(Convert.ToInt64((item.dt_from - start).TotalSeconds), WebStatic.lang, sess.Lang),
                string.Format("{0} ({1}: {2} {3})", Math.Round(dist, decimalPlaces).ToString(), WebStatic.lang.translate("TotalMileage", sess.Lang), Math.Round(total_dist_km, decimalPlaces).ToString(), WebStatic.lang.translate("kilometer", sess.Lang))},
                second_column_style) { clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, start.ToString(WebStatic.datePatt), item.dt_from.ToString(WebStatic.datePatt), 4) });
              total_dur_move = total_dur_move.Add(item.dt_from - start);
            }
          }

          var row = new TableRow(new List<string> {
                stopping,
                worker.GetCultureDateTime(item.dt_from.AddHours(sess.Time_zone), sess.Lang),
                WebStatic.ToStringTime(Convert.ToInt64(item.duration), WebStatic.lang, sess.Lang),
                item.address},
            new CSSStyle());
          // Coordinates are rounded to 5 places and written with six decimals in en-US culture, so
          // the decimal separator is a dot whatever the session language.
          row.clickData = string.Format("'parking','{0}','{1}','{2}','{3}'", obj_uid, Math.Round(item.lon, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")), Math.Round(item.lat, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")), 4);
          report.items[0].table.rows.Add(row);
          total_dur_stops = total_dur_stops.Add(TimeSpan.FromSeconds(item.duration));

          // The movement after a stop runs to the next stop's start, or to stop for the last one.
          // For example, stops 10:00–10:30 and 11:00–11:20 with stop at 12:00 give Moving rows of
          // 30 and 40 minutes.
          DateTime dt_end = stop;
          if (ir != rs.stops.Count - 1)
            dt_end = rs.stops[ir + 1].dt_from;

          double dist_km = 0;
          var at_1 = obj.reports_manager.filterTrackByPeriod(at, item.dt_from, dt_end, false);
          if (at_1 != null)
          {
            foreach (var tp in at_1.coords)
            {
              dist_km = dist_km + tp.dst;
            }
          }
          dist_km = dist_km / 1000.0;

          // When the last stop ends exactly at stop, the following movement has zero length, so
          // neither its distance nor its duration enters the totals.
          if (ir == rs.stops.Count - 1 && item.dt_end == stop)
          {
          }
          else
          {
            total_dist_km = total_dist_km + dist_km;
            total_dur_move = total_dur_move.Add(dt_end - item.dt_end);
          }
          dist_km = Math.Round(dist_km, decimalPlaces);

          var ro = new TableRow(new List<string> {
            moving,
            worker.GetCultureDateTime(item.dt_end.AddHours(sess.Time_zone), sess.Lang),
            WebStatic.ToStringTime(Convert.ToInt64((dt_end - item.dt_end).TotalSeconds), WebStatic.lang, sess.Lang),
            string.Format("{0} ({1}: {2} {3})", Math.Round(dist_km, decimalPlaces).ToString(), WebStatic.lang.translate("TotalMileage", sess.Lang), Math.Round(total_dist_km, decimalPlaces).ToString(), WebStatic.lang.translate("kilometer", sess.Lang))},
            second_column_style);
          ro.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, item.dt_end.ToString(WebStatic.datePatt), dt_end.ToString(WebStatic.datePatt), 4);
          if (ir == rs.stops.Count - 1 && item.dt_end == stop)
          {
            // this row have zero length -> skip.
          }
          else
          {
            report.items[0].table.rows.Add(ro);
          }
        }

        // it mast be after foreach loop.
        if (rs.stops.Count == 0)
        {
          var red_style = new CSSStyle();
          red_style.colspan = 4;
          red_style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
          report.items[0].table.rows.Add(new TableRow(new List<string>{WebStatic.lang.translate("NoMove", sess.Lang)}, red_style));
        }
        else
        {
          // The total mileage is recomputed from all points of the track fetched for the period,
          // not from the per-row running sum, and then rounded to one decimal.
          total_dist_km = 0;
          if (at != null)
          {
            foreach (NORTALIN.Web.TrackPoint tp_1 in at.coords)
              total_dist_km += tp_1.dst;
          }
          total_dist_km = Math.Round(total_dist_km / 1000.0, decimalPlaces);

          var in_total_tr_style = new CSSStyle(true);
          in_total_tr_style.colspan = 4;
          var in_total_string = WebStatic.lang.translate("InTotal", sess.Lang) + string.Format(": {2}: {3},  {0}: {4},  {1}: {5}", WebStatic.lang.translate("TimeDriving", sess.Lang), WebStatic.lang.translate("TimeStopping", sess.Lang), WebStatic.lang.translate("Mileage", sess.Lang), total_dist_km, WebStatic.ToStringTime((long)total_dur_move.TotalSeconds, WebStatic.lang, sess.Lang), WebStatic.ToStringTime((long)total_dur_stops.TotalSeconds, WebStatic.lang, sess.Lang));
          var in_total_tr = new TableRow(new List<string> { in_total_string }, in_total_tr_style);
          in_total_tr.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, start.ToString(WebStatic.datePatt), stop.ToString(WebStatic.datePatt), 4);
          report.items[0].table.rows.Add(in_total_tr);
        }
      }
      catch (Exception ex)
      {
        // Errors are logged with the object id and not rethrown; rows added before the failure
        // stay in the report.
        worker.AddError("getActionsReport. obj_uid=" + obj_uid.ToString(), ex);
      }
      finally
      {
        // Runs on every path, including the early returns inside try, so widths are set whenever a
        // table exists.
        if (report.items.Count > 0)
        {
          report.items[0].table.setWidthToCells(widths);
        }
      }

      return report;
    }
  }
}
