/*
 * Splits a vehicle's period into intervals classified by movement, engine ignition and the on/off
 * state of each additional-equipment sensor, and renders them as a table. GetReportInfo gets
 * move/stop periods, the object's ignition periods from the "motohours" sensor and, for each
 * "addequip" sensor, that sensor's own on-periods. It intersects these period lists to produce
 * five kinds of action, then measures each action's engine time, equipment working time and
 * distances from the track. getReport calls GetReportInfo once per grouping period (the whole
 * range, days or shifts) and writes detail rows followed by per-kind totals for each sensor.
 */
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace NORTALIN.ReportStructure
{
  /// <summary>
  /// One classified interval; its measures are filled by GetReportInfo after the interval itself is
  /// chosen. Action defaults to Parking.
  /// </summary>
  public class AdditionalEquipmentAction
  {
    public AdditionalEquipmentActionEnum action = AdditionalEquipmentActionEnum.Parking;
    public ReportsManager.Periods period = new ReportsManager.Periods();
    public TimeSpan motohours = new TimeSpan();
    public TimeSpan additEquipWorkingTime = new TimeSpan();
    public double distWithAdditEquipWorkingKm = 0;
    public double distKm = 0;
    /// <summary>
    /// Maps the action kind to a translated label; a kind not listed here yields an empty string.
    /// </summary>
    public string GetActionName(string lang)
    {
      var a = "";
      switch (action)
      {
        case AdditionalEquipmentActionEnum.Move:
          a = WebStatic.lang.translate("Moving", lang);
          break;
        case AdditionalEquipmentActionEnum.MoveWorking:
          a = WebStatic.lang.translate("WorkOnMoving", lang);
          break;
        case AdditionalEquipmentActionEnum.Parking:
          a = WebStatic.lang.translate("Stopping", lang);
          break;
        case AdditionalEquipmentActionEnum.ParkingWithIgnition:
          a = WebStatic.lang.translate("EngineRunnigParkingTime", lang);
          break;
        case AdditionalEquipmentActionEnum.ParkingWorking:
          a = WebStatic.lang.translate("WorkAtParking", lang);
          break;
      }
      return a;
    }
    /// <summary>
    /// Fixed background colour per action kind, used for both detail and total rows; unlisted kinds
    /// get an empty string.
    /// </summary>
    public string GetActionBackgroundColor()
    {
      var a = "";
      switch (action)
      {
        case AdditionalEquipmentActionEnum.Move:
          a = "#D6FFFA";
          break;
        case AdditionalEquipmentActionEnum.MoveWorking:
          a = "#D3FFD8";
          break;
        case AdditionalEquipmentActionEnum.Parking:
          a = "#E8FFF9";
          break;
        case AdditionalEquipmentActionEnum.ParkingWithIgnition:
          a = "#FFD8DA";
          break;
        case AdditionalEquipmentActionEnum.ParkingWorking:
          a = "#FCFFDD";
          break;
      }
      return a;
    }
  }

  /// <summary>
  /// Results for one equipment sensor: its id, display name and its actions, which GetReportInfo
  /// sorts by start time.
  /// </summary>
  public class AdditionalEquipmentSensorInfo
  {
    public ulong sensorId = 0;
    public string sensorName;
    public List<AdditionalEquipmentAction> actions = new List<AdditionalEquipmentAction>();
  }

  public class AdditionalEquipmentActionReport
  {
    /// <summary>
    /// Returns one entry per addequip sensor, or an empty list when the object has none; on an
    /// exception the entries completed so far are returned.
    /// </summary>
    public static List<AdditionalEquipmentSensorInfo> GetReportInfo(FMWork worker, FObject obj, DateTime start, DateTime stop, fmSession sess)
    {
      var  additEquips = new List<AdditionalEquipmentSensorInfo>();
      try
      {
        Fsensor sensorMotohours = obj.reports_manager.getSensor4Report("motohours");
        List<Fsensor> sensorsAddEquips = obj.reports_manager.getSensorList4Report("addequip");
        if (sensorsAddEquips.Count == 0)
          return additEquips;

        var movesStopsPeriods = obj.reports_manager.getMovesAndStopsPeriods(start, stop, sess.Time_zone);
        ApiTrack at = (NORTALIN.Web.ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
        var movesPeriods = new List<ReportsManager.Periods>();
        var stopsPeriods = new List<ReportsManager.Periods>();
        var movesAndStopsPeriod_Ignitions = new List<ReportsManager.Periods>();
        // Periods named "Moving" go into stopsPeriods and all others into movesPeriods; the
        // classifications below use the lists by these names.
        foreach (ReportsManager.Periods p in movesStopsPeriods)
        {
          if (p.name == "Moving") stopsPeriods.Add(p);
          else movesPeriods.Add(p);
        }
        var ignPeriodParking = new List<ReportsManager.Periods>();
        var ignPeriodMoving = new List<ReportsManager.Periods>();
        // Without a motohours sensor, ignPeriodParking stays empty, so no ParkingWithIgnition
        // action is produced. The ignition list also stays empty, so motohours stay zero, and
        // ignPeriodMoving takes all of movesPeriods.
        if (sensorMotohours != null)
        {
          var rep = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());
          // Each ignition record becomes a period starting at its dt and lasting ign_duration
          // seconds.
          foreach (var p in rep.Igns)
            movesAndStopsPeriod_Ignitions.Add(new ReportsManager.Periods() { begin = p.dt, end = p.dt.AddSeconds(p.ign_duration) });

          ignPeriodParking = ReportsManager.getIntersectsPeriods(movesPeriods, movesAndStopsPeriod_Ignitions);
          ignPeriodMoving = ReportsManager.getIntersectsPeriods(movesPeriods, ReportsManager.getInvertedPeriods(start, stop, movesAndStopsPeriod_Ignitions));
        }
        else
          ignPeriodMoving = movesPeriods;
        foreach (Fsensor fs in sensorsAddEquips)
        {
          var addEquipIgnitions = new List<ReportsManager.Periods>();
          // The same motohours report, requested for this sensor, yields the intervals when the
          // equipment is on; inverting them within start..stop yields when it is off.
          var rep = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), fs);
          foreach (var p in rep.Igns)
          {
            addEquipIgnitions.Add(new ReportsManager.Periods() { begin = p.dt, end = p.dt.AddSeconds(p.ign_duration) });
          }
          var addEquipIgnitionsInverted = ReportsManager.getInvertedPeriods(start, stop, addEquipIgnitions);
          var additEquipInfo = new AdditionalEquipmentSensorInfo() { sensorId = fs.Sensor_id, sensorName = fs.SensorName };
          // Five kinds come from intersections: ParkingWithIgnition is ignPeriodParking with
          // equipment off, and ParkingWorking is movesPeriods with equipment on. Move is
          // stopsPeriods with equipment off, MoveWorking is stopsPeriods with equipment on, and
          // Parking is ignPeriodMoving with equipment off. Zero-length results are discarded.
          var additEquipWorkOnStop = ReportsManager.getIntersectsPeriods(ignPeriodParking, addEquipIgnitionsInverted);
          foreach (var p in additEquipWorkOnStop)
          {
            var a = new AdditionalEquipmentAction() { action = AdditionalEquipmentActionEnum.ParkingWithIgnition };
            a.period = p;
            if (a.period.duration.TotalSeconds > 0)
              additEquipInfo.actions.Add(a);
          }

          var parkingWorking = ReportsManager.getIntersectsPeriods(movesPeriods, addEquipIgnitions);
          foreach (var p in parkingWorking)
          {
            var a = new AdditionalEquipmentAction() { action = AdditionalEquipmentActionEnum.ParkingWorking };
            a.period = p;
            if (a.period.duration.TotalSeconds > 0)
              additEquipInfo.actions.Add(a);
          }

          var moving = ReportsManager.getIntersectsPeriods(stopsPeriods, addEquipIgnitionsInverted);
          foreach (var p in moving)
          {
            var a = new AdditionalEquipmentAction() { action = AdditionalEquipmentActionEnum.Move };
            a.period = p;
            if (a.period.duration.TotalSeconds > 0)
              additEquipInfo.actions.Add(a);
          }

          var movingWorking = ReportsManager.getIntersectsPeriods(stopsPeriods, addEquipIgnitions);
          foreach (var p in movingWorking)
          {
            var a = new AdditionalEquipmentAction() { action = AdditionalEquipmentActionEnum.MoveWorking };
            a.period = p;
            if (a.period.duration.TotalSeconds > 0)
              additEquipInfo.actions.Add(a);
          }

          var parking = ReportsManager.getIntersectsPeriods(ignPeriodMoving, addEquipIgnitionsInverted);
          foreach (var p in parking)
          {
            var a = new AdditionalEquipmentAction() { action = AdditionalEquipmentActionEnum.Parking };
            a.period = p;
            if (a.period.duration.TotalSeconds > 0)
              additEquipInfo.actions.Add(a);
          }

          // Sorting by begin interleaves the five kinds chronologically for the detail rows.
          additEquipInfo.actions = additEquipInfo.actions.OrderBy(x => x.period.begin).ToList();

          foreach (var a in additEquipInfo.actions)
          {
            // Each action is intersected with the equipment-on periods to get working time and the
            // distance covered while working. For example, an action 10:00–11:00 overlapping
            // on-periods 10:10–10:20 and 10:40–10:50 gets 20 minutes of working time.
            var addEquipWorkingPeriods = ReportsManager.getIntersectsPeriods(new List<ReportsManager.Periods>() { a.period }, addEquipIgnitions);
            foreach (var b in addEquipWorkingPeriods)
            {
              a.additEquipWorkingTime += (b.end - b.begin);
              a.distWithAdditEquipWorkingKm = a.distWithAdditEquipWorkingKm + CountDistFromTrack(obj.reports_manager.filterTrackByPeriod(at, b.begin, b.end, true));
            }


            // Engine time is the overlap with the object's ignition periods, and distKm is the
            // distance over the whole action.
            var ignPeriodsInWorking = ReportsManager.getIntersectsPeriods(new List<ReportsManager.Periods>() { a.period }, movesAndStopsPeriod_Ignitions);
            foreach (var c in ignPeriodsInWorking)
              a.motohours += (c.end - c.begin);

            a.distKm = CountDistFromTrack(obj.reports_manager.filterTrackByPeriod(at, a.period.begin, a.period.end, true));
          }
          additEquips.Add(additEquipInfo);
        }
      }
      catch (Exception o)
      {
        worker.AddError("AdditionalEquipmentActionReport GetReportInfo. obj_uid=" + obj.oid.ToString(), o);
      }
      return additEquips;
    }

    /// <summary>
    /// Sums per-point dst in metres and returns kilometres; a null or empty track gives 0. For
    /// example, points of 250 and 750 m give 1.0.
    /// </summary>
    private static double CountDistFromTrack(ApiTrack track)
    {
      double dist = 0;
      if (track == null || track.coords.Count == 0)
        return dist;
      for (int jj = 0; jj < track.coords.Count; jj++)
        dist = dist + track.coords[jj].dst;
      return dist / 1000.0;
    }

    /// <summary>
    /// Adds a new table to the report on each call, with an object name row and then the caption,
    /// and fills it per grouping period. groupBy values other than "day" and "shifts" keep one
    /// period covering start..stop.
    /// </summary>
    public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong objUid, NORTALIN.Base.fmSession sess, Structure report, ObjectsManager OM, string groupBy = "none")
    {
      // Eight column widths (sum 890); widths.Count is also used as the colspan of spanning rows
      // and as the last clickData argument.
      var widths = new List<int>() { 150, 120,120,100,100,100,100,100 };
      try
      {
        var obj = OM.getObject(objUid);
        if (obj == null)
          return report;
        var tbl = new Table();

        // tr_style is used for the object name row and, with its font size cleared, for each
        // sensor name row.
        var tr_style = new CSSStyle();
        tr_style.colspan = widths.Count;
        tr_style.bg_color = "#D7E4F2";
        tr_style.font_size = "14";
        tr_style.width = widths.Sum();
        tbl.rows.Add(new TableRow(new List<string> { obj.object_name }, tr_style));
        tr_style.font_size = string.Empty;

        fillTableCaption(sess, widths, ref tbl);
        report.items.Add(new itemClass(tbl));
        report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " "
          + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " "
          + WebStatic.lang.translate("PeriodTo", sess.Lang) + " "
          + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang)
          + Structure.GetGMTStringForReport(sess.Time_zone);
        report.rep_name = WebStatic.lang.translate("AdditionalEquipmentActionReport", sess.Lang);


        var periods = new List<ReportsManager.Periods>() { new ReportsManager.Periods() { begin = start, end = stop } };
        if (groupBy == "day")
          periods = obj.reports_manager.getUTCPeriodsByDays(start, stop, sess.Time_zone);
        if (groupBy == "shifts")
          periods = obj.reports_manager.getPeriodsFromObjectSchedules(start, stop, obj.schedule);
        foreach (var p in periods)
        {
          // Unnamed periods are labelled with the short date-time of their begin. The label heads
          // the period only when there is more than one period, and is then appended to the totals
          // heading.
          if (string.IsNullOrEmpty(p.name))
            p.name = worker.GetCultureDateTimeShort(p.begin, sess.Lang);

          var additEquips = GetReportInfo(worker, obj, p.begin, p.end, sess);
          // A period whose object has no equipment sensors gets a single pink No_AddEquip row.
          if (additEquips.Count == 0)
          {
            tbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("No_AddEquip", sess.Lang) },
              new CSSStyle(false) { bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink), colspan = widths.Count }));
          }
          if (periods.Count > 1)
          {
            tbl.rows.Add(new TableRow(new List<string> { p.name }, new CSSStyle(true)
            { }));
          }
          foreach (var additEquip in additEquips)
          {
            tbl.rows.Add(new TableRow(new List<string> { additEquip.sensorName }, tr_style));
            // Action kinds in order of first appearance, so the totals rows below follow the order
            // in which kinds first occur in the period.
            var actionsDone = new List<AdditionalEquipmentActionEnum>();
            foreach (var a in additEquip.actions)
            {                                                      //150              120       120           100                                    100                                100                               100                                                             100                    100       
              tbl.rows.Add(new TableRow(new List<string> { a.GetActionName(sess.Lang), worker.GetCultureDateTime(a.period.begin.AddHours(sess.Time_zone), sess.Lang), worker.GetCultureDateTime(a.period.end.AddHours(sess.Time_zone), sess.Lang), WebStatic.ToStringTime(a.period.duration, sess.Lang, true), WebStatic.ToStringTime(a.motohours, sess.Lang, true), WebStatic.ToStringTime(a.additEquipWorkingTime, sess.Lang, true),
                Math.Round(a.distWithAdditEquipWorkingKm, 1).ToString(), Math.Round(a.distKm, 1).ToString()}, 
                new CSSStyle() { bg_color = a.GetActionBackgroundColor() }) { clickData = string.Format("'track','{0}','{1}','{2}','{3}'", objUid, a.period.begin.ToString(WebStatic.datePatt), a.period.end.ToString(WebStatic.datePatt), widths.Count) });
              if (!actionsDone.Contains(a.action))
                actionsDone.Add(a.action);
            }

            tbl.rows.Add(new TableRow(new List<string> {
              WebStatic.lang.translate("InTotal", sess.Lang) + (periods.Count > 1 ? " " + p.name : "")
            },
            new CSSStyle(true) {colspan = widths.Count }
            ));
             
            foreach (var act in actionsDone)
            {
              var actiDone = additEquip.actions.Where(x => x.action == act).ToList();
              if (actiDone.Count == 0)
                continue;
              // Totals per kind sum duration, engine time, working time and both distances over
              // all actions of that kind; the begin and end cells are left blank.
              tbl.rows.Add(new TableRow(new List<string> { actiDone[0].GetActionName(sess.Lang), "", "", WebStatic.ToStringTime((long)actiDone.Sum(x => x.period.duration.TotalSeconds), WebStatic.lang, sess.Lang), WebStatic.ToStringTime((long)actiDone.Sum(x => x.motohours.TotalSeconds), WebStatic.lang, sess.Lang), WebStatic.ToStringTime((long)actiDone.Sum(x => x.additEquipWorkingTime.TotalSeconds), WebStatic.lang, sess.Lang), Math.Round(actiDone.Sum(x => x.distWithAdditEquipWorkingKm), 1).ToString(),
                Math.Round(actiDone.Sum(x => x.distKm), 1).ToString()
              }, new CSSStyle(true) { bg_color = actiDone[0].GetActionBackgroundColor() })
                );
            }
          }
          // Applied after each period so the widths also reach the rows just added.
          tbl.setWidthToCells(widths);
        }
      }
      catch (Exception o)
      {
        worker.AddError("AdditionalEquipmentActionReport. objUid=" + objUid.ToString(), o);
      }
      return report;
    }

    /// <summary>
    /// Sets table style and the caption row with the eight column titles, in the same order as the
    /// detail cells, then sets the table width to the sum of the column widths.
    /// </summary>
    private static void fillTableCaption(NORTALIN.Base.fmSession sess, List<int> tableWidths, ref Table tbl)
    {
      tbl.style.margin = "10 0 0 0";
      tbl.style.font_color = "#4c4c4c";
      tbl.header = 3;

      var tbl_style = new CSSStyle();
      tbl_style.font_color = "#4c4c4c";
      tbl_style.font_bold = true;
      tbl_style.width = tableWidths.Sum();

      var row = new TableRow(new List<string>{
        WebStatic.lang.translate("Action", sess.Lang),
        WebStatic.lang.translate("BeginPeriod", sess.Lang),
        WebStatic.lang.translate("EndPeriod", sess.Lang),
        WebStatic.lang.translate("Duration", sess.Lang),
        WebStatic.lang.translate("MotoHours", sess.Lang),
        WebStatic.lang.translate("AddEquipWorkTime", sess.Lang),
        WebStatic.lang.translate("AddEquipWorkMileage", sess.Lang),
        WebStatic.lang.translate("Mileage", sess.Lang)}, tbl_style);
      tbl.rows.Add(row);
      tbl.style.width = tableWidths.Sum();
      tbl.setWidthToCells(tableWidths);
    }
  }
}
