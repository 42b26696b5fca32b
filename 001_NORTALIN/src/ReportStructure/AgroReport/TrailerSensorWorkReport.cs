/*
 * Builds a per-object, per-day report that splits fuel, engine hours, distance and time between
 * trailer work and plain moving, then renders it as landscape tables. GetObjectInfo pulls the
 * track, ignition periods, stops and fuel data from the object's reports_manager, then walks each
 * local day and each on-period of the trailer sensor, storing figures in ObjectReportInfo,
 * ObjectDayInfo and TrailersPeriodWork. FillMoveInfo treats moving as whatever the day has beyond
 * trailer work, and FillTotal appends a synthetic total day. GetReport turns a list of these
 * results into one table per object, merging each day's periods per trailer through
 * GetSummaryByTrailers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;
using NORTALIN.geoZones;
using NORTALIN.ReportDesigner;
using NORTALIN.Reference;
using static NORTALIN.ReportsManager;

namespace NORTALIN.ReportStructure.AgroReport
{
    /// <summary>
    /// An unload record whose dates travel as strings. Only members marked DataMember take part in
    /// DataContract serialization, so receiverRFID, start, stop, allTrack and geoZone are not
    /// serialized.
    /// </summary>
    [DataContract]
    public class HarvesterUnloadInfo
    {
        /// <summary>
        /// Reading formats the start field with WebStatic.datePatt. Writing parses through
        /// Convert.ToDateTime with the current culture rather than datePatt, so a string it cannot
        /// parse throws FormatException.
        /// </summary>
        [DataMember]
        public string startUnload
        {
            get
            {
                return start.ToString(WebStatic.datePatt);
            }
            set
            {
                start = Convert.ToDateTime(value);
            }
        }

        [DataMember]
        public string endUnload
        {
            get
            {
                return stop.ToString(WebStatic.datePatt);
            }
            set
            {
                stop = Convert.ToDateTime(value);
            }
        }

        [DataMember]
        public string harvesterName { get; set; } = "";

        [DataMember]
        public ulong harvesterId { get; set; }

        [DataMember]
        public string geozoneName { get; set; } = "";

        [DataMember]
        public ulong geozoneId { get; set; }

        [DataMember]
        public string agricultureName { get; set; } = "";

        [DataMember]
        public string receiverName { get; set; } = "";

        [DataMember]
        public ulong receiverId { get; set; }

        public string receiverRFID = "";

        [DataMember]
        public string driverName { get; set; } = "";

        [DataMember]
        public ulong driverId { get; set; }

        public DateTime start;
        public DateTime stop;

        [DataMember]
        public bool isAlarmUnload { get; set; }

        public ApiTrack allTrack = null;

        public fmGeoZone geoZone = null;
    }

    /// <summary>
    /// Holds one on-period of the trailer sensor together with the trailer and driver found for it.
    /// GetSummaryByTrailers reuses the type for a per-trailer sum, and FillTotal reuses it for a
    /// per-day sum with trailerId left at 0.
    /// </summary>
    public class TrailersPeriodWork
    {
        public ulong trailerId { get; set; }
        public string trailerName { get; set; } = "";
        public double trailerWidth { get; set; } = 0;
        public ReportPeriodApi period = new ReportPeriodApi();

        /// <summary>
        /// The per-hectare fuel norm copied from the trailer; GetReport multiplies it by the worked
        /// area for the norm column.
        /// </summary>
        public double NormalFuelBy1Ha;

        public ulong driverId { get; set; }
        public string driverName { get; set; } = "";

        public ReportPeriodWorkInfoApi workInfo = new ReportPeriodWorkInfoApi();
    }

    /// <summary>
    /// Figures for one local day, or, when isTotal is set, the sum row appended by FillTotal.
    /// </summary>
    public class ObjectDayInfo
    {
        public ReportPeriodApi period = new ReportPeriodApi();

        public TimeSpan allMotoHours = new TimeSpan();
        public double allFuel = 0;
        public double allDistanceKm = 0;
        public double allMoveTimeHours = 0;

        /// <summary>
        /// The moving part of the day, derived by FillMoveInfo as the day totals minus trailer
        /// work.
        /// </summary>
        public ReportPeriodWorkInfoApi moveInfo = new ReportPeriodWorkInfoApi();

        public List<TrailersPeriodWork> trailersWorks = new List<TrailersPeriodWork>();

        public bool isTotal = false;
    }

    public class ObjectReportInfo
    {
        public ulong objectId;
        public string objectName;

        /// <summary>
        /// Both flags start true and are cleared by GetObjectInfo when it returns early; GetReport
        /// checks hasTrack first.
        /// </summary>
        public bool hasTrailerSensor = true;
        public bool hasTrack = true;

        public List<ObjectDayInfo> days = new List<ObjectDayInfo>();

        /// <summary>
        /// Must run before FillTotal, which sums moveInfo; running it afterwards would also process
        /// the total row.
        /// </summary>
        public void FillMoveInfo()
        {
            foreach (ObjectDayInfo day in days)
            {
                // Moving is the remainder: a day with 50 l in total and trailer periods of 20 l
                // and 10 l gets 20 l of moving fuel.
                day.moveInfo.fuel = day.allFuel - day.trailersWorks.Sum(x => x.workInfo.fuel);
                day.moveInfo.distance = day.allDistanceKm - day.trailersWorks.Sum(x => x.workInfo.distance);
                day.moveInfo.durationHours = day.allMoveTimeHours - day.trailersWorks.Sum(x => x.workInfo.moveHours);

                // Only the duration is clamped, so fuel and distance can come out below zero when
                // trailer figures exceed the day's figures.
                if (day.moveInfo.durationHours < 0) day.moveInfo.durationHours = 0;
            }
        }

        /// <summary>
        /// Call it once: a second call would add the earlier total row into the new one.
        /// </summary>
        public void FillTotal()
        {
            ObjectDayInfo itog = new ObjectDayInfo();
            itog.isTotal = true;

            foreach (ObjectDayInfo day in days)
            {
                itog.allDistanceKm += day.allDistanceKm;
                itog.allFuel += day.allFuel;
                itog.allMotoHours += day.allMotoHours;
                itog.allMoveTimeHours += day.allMoveTimeHours;

                itog.moveInfo.distance += day.moveInfo.distance;
                itog.moveInfo.durationHours += day.moveInfo.durationHours;
                itog.moveInfo.fuel += day.moveInfo.fuel;
                itog.moveInfo.motoHours += day.moveInfo.motoHours;
                itog.moveInfo.moveHours += day.moveInfo.moveHours;
                itog.moveInfo.square += day.moveInfo.square;

                // Adds one TrailersPeriodWork per day, summing all of that day's trailers with
                // trailerId left at 0. GetReport later groups these by id, so they collapse into a
                // single summary on the total row.
                TrailersPeriodWork twork = new TrailersPeriodWork();
                foreach (TrailersPeriodWork w in day.trailersWorks)
                {
                    twork.workInfo.distance += w.workInfo.distance;
                    twork.workInfo.durationHours += w.workInfo.durationHours;
                    twork.workInfo.fuel += w.workInfo.fuel;
                    twork.workInfo.motoHours += w.workInfo.motoHours;
                    twork.workInfo.moveHours += w.workInfo.moveHours;
                    twork.workInfo.square += w.workInfo.square;
                }
                itog.trailersWorks.Add(twork);
            }

            days.Add(itog);
        }
    }

    public class TrailerSensorWorkReport
    {
        /// <summary>
        /// Returns a result even on failure. A missing sensor or track returns with no days. Any
        /// exception is logged through worker.AddError, and the days built so far are returned,
        /// possibly before FillMoveInfo or FillTotal has run.
        /// </summary>
        public static ObjectReportInfo GetObjectInfo(FMWork worker, DateTime start, DateTime stop, FObject obj, fmSession sess)
        {
            ObjectReportInfo result = new ObjectReportInfo() { objectId = obj.oid, objectName = obj.object_name };

            try
            {
                // The sensor check comes before the track check, so an object lacking the sensor
                // keeps hasTrack true and GetReport shows the missing-sensor message.
                Fsensor trailerSensor = obj.reports_manager.getSensor4Report("trailerwork");
                if (trailerSensor == null)
                {
                    result.hasTrailerSensor = false;
                    return result;
                }

                ApiTrack track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                if (track == null || track.coords.Count == 0)
                {
                    result.hasTrack = false;
                    return result;
                }

                ApiRepDI motoHours = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());
                // Ignition periods cover the whole range and are later clipped per day and per
                // trailer period. If the motohours data is null, the list stays empty and all
                // engine hours are 0.
                List<Period> ignitionPeriods = new List<Period>();
                if (motoHours != null)
                {
                    foreach (RepDIon ign in motoHours.Igns) ignitionPeriods.Add(new Period() { start = ign.dt, stop = ign.endDT });
                }

                List<ReportPeriodApi> dayPeriods = new List<ReportPeriodApi>();
                // Days are cut in UTC according to the session time zone, while each row is named
                // by its local date in dd.MM.yy form.
                List<Periods> utcDays = obj.reports_manager.getUTCPeriodsByDays(start, stop, sess.Time_zone);
                for (int i = 0; i < utcDays.Count; i++)
                {
                    dayPeriods.Add(new ReportPeriodApi() { name = sess.GetLocalTime(utcDays[i].begin).ToString("dd.MM.yy"), start = utcDays[i].begin, stop = utcDays[i].end });
                }

                // Stops are fetched once for the whole range and passed to drain detection and to
                // every fuel consumption call.
                ApiStops stops = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=0;dtz=" + sess.Time_zone.ToString());

                Fsensor fuelSensor = obj.reports_manager.getSensor4Report("fuel");
                ApiParamValues fuelValues = null;
                List<RefulDrain> drains = new List<RefulDrain>();
                // Without a fuel sensor all fuel figures stay 0. For isFuelDRT sensors the
                // graphrt_distr data is used and no drains are collected. Otherwise the graph data
                // also feeds getDrains, whose result goes to each consumption call.
                if (fuelSensor != null)
                {
                    if (fuelSensor.isFuelDRT())
                    {
                        fuelValues = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graphrt_distr", "graphrt_distr", fuelSensor);
                    }
                    else
                    {
                        fuelValues = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), fuelSensor);
                        drains.AddRange(obj.reports_manager.getDrains(fuelSensor, fuelValues, motoHours, track, stops, null));
                    }
                }

                foreach (ReportPeriodApi dayPeriod in dayPeriods)
                {
                    ObjectDayInfo day = new ObjectDayInfo() { period = dayPeriod };
                    result.days.Add(day);

                    // Day mileage divides probeg by 1000 and duration by 3600, so 12500 and 5400
                    // give 12.5 km and 1.5 h.
                    RepProbeg dayProbeg = (RepProbeg)obj.reports_manager.getReportData(dayPeriod.start, dayPeriod.stop, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone.ToString());
                    if (dayProbeg != null)
                    {
                        day.allDistanceKm = dayProbeg.Total.probeg / 1000d;
                        day.allMoveTimeHours = dayProbeg.Total.duration / 3600f;
                    }

                    if (fuelSensor != null)
                    {
                        // Consumption reuses the range-wide track, ignitions, stops, values and
                        // drains, and is rounded to 2 decimals.
                        FuelConsumption dayFuel = obj.reports_manager.getFuelConsumption(fuelSensor, dayPeriod.start, dayPeriod.stop, drains, -1d, false, sess.Time_zone, track, motoHours, stops, fuelValues);
                        if (dayFuel != null) day.allFuel = Math.Round(dayFuel.consumption, 2);
                    }

                    // truncatePeriods is given the day bounds, and the durations of the periods it
                    // returns are summed into the day's engine hours.
                    List<Period> dayIgnitions = ReportHelper.truncatePeriods(ignitionPeriods, dayPeriod.start, dayPeriod.stop);
                    day.allMotoHours = TimeSpan.FromHours(dayIgnitions.Sum(x => x.Duration.TotalHours));

                    // Trailer work periods are the on-periods of the trailer sensor, read through
                    // the motohours report with that sensor passed in. A null result skips trailer
                    // work but keeps the day, so all of its activity counts as moving.
                    ApiRepDI trailerWork = (ApiRepDI)obj.reports_manager.getReportData(dayPeriod.start, dayPeriod.stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), trailerSensor);
                    if (trailerWork == null) continue;
                    foreach (RepDIon workPeriod in trailerWork.Igns)
                    {
                        TrailersPeriodWork work = new TrailersPeriodWork();
                        work.period = new ReportPeriodApi() { start = workPeriod.dt, stop = workPeriod.endDT };

                        // Periods with no trailer found for those dates are dropped, which leaves
                        // their distance and fuel in the moving figures.
                        fmTrailer trailer = WebStatic.getTrailerObjectOnDate(worker, obj, work.period.start, work.period.stop);
                        if (trailer == null) continue;

                        RepProbeg workProbeg = (RepProbeg)obj.reports_manager.getReportData(work.period.start, work.period.stop, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone.ToString());
                        if (workProbeg != null)
                        {
                            work.workInfo.distance = workProbeg.Total.probeg / 1000d;
                            work.workInfo.moveHours = workProbeg.Total.duration / 3600f;
                        }

                        work.trailerId = trailer.Uid;
                        work.trailerName = trailer.Name;
                        work.trailerWidth = trailer.Width;
                        work.NormalFuelBy1Ha = trailer.NormaFuelOn1Hectare;
                        // ign_duration is divided by 3600, giving the sensor on-time in hours,
                        // separate from moveHours, which comes from mileage.
                        work.workInfo.durationHours = workPeriod.ign_duration / 3600f;

                        if (fuelSensor != null)
                        {
                            FuelConsumption workFuel = obj.reports_manager.getFuelConsumption(fuelSensor, work.period.start, work.period.stop, drains, -1d, false, sess.Time_zone, track, motoHours, stops, fuelValues);
                            if (workFuel != null) work.workInfo.fuel = Math.Round(workFuel.consumption, 2);
                        }

                        List<Period> workIgnitions = ReportHelper.truncatePeriods(ignitionPeriods, work.period.start, work.period.stop);
                        work.workInfo.motoHours = workIgnitions.Sum(x => x.Duration.TotalHours);
                        // Area is width times distance: a 6 m trailer over 12 km gives 6 * 12 *
                        // 1000 / 10000 = 7.2 ha, with Width taken in metres.
                        work.workInfo.square = work.trailerWidth * work.workInfo.distance * 1000d / 10000d;

                        string driverInfo = "";
                        // The driverInfo text is not used further; name and id stay empty and 0
                        // when no driver is found.
                        fmDriver driver = fmDriver.getDriverOnDate(worker, obj, work.period.start, work.period.stop, out driverInfo);
                        if (driver != null)
                        {
                            work.driverName = driver.Name;
                            work.driverId = driver.Uid;
                        }

                        day.trailersWorks.Add(work);
                    }
                }

                // Order matters here because the total sums the moving figures filled by
                // FillMoveInfo.
                result.FillMoveInfo();
                result.FillTotal();
            }
            catch (Exception ex)
            {
                worker.AddError("TrailerSensorWorkReport GetObjectInfo. oid=" + obj.oid, ex);
            }

            return result;
        }

        /// <summary>
        /// Renders each ObjectReportInfo as its own table, headed by the object name, in one
        /// landscape Structure. Objects without a track or trailer sensor get a single pink message
        /// row instead of data.
        /// </summary>
        public static Structure GetReport(FMWork worker, DateTime start, DateTime stop, List<ObjectReportInfo> data, fmSession sess)
        {
            Structure report = new Structure();
            report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(sess.GetLocalTime(start), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(sess.GetLocalTime(stop), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
            report.rep_name = "Отчет по работе датчика прицепного устройства";
            report.land_scape = true;

            // Nineteen column widths; the cell lists built below and the caption spans (3 + 5 + 10
            // + 1) must keep this count.
            List<int> widths = new List<int>() { 80, 75, 80, 60, 75, 75, 90, 75, 75, 75, 75, 90, 75, 75, 75, 75, 75, 75, 75 };
            int totalWidth = 0;
            foreach (int w in widths) totalWidth += w;

            CSSStyle titleStyle = new CSSStyle();
            titleStyle.bg_color = "#D7E4F2";
            titleStyle.font_size = "14";
            titleStyle.font_bold = true;
            titleStyle.width = totalWidth;
            titleStyle.colspan = widths.Count;

            foreach (ObjectReportInfo info in data)
            {
                Table tbl = new Table();
                tbl.style.margin = "20 0 0 0";
                tbl.width = totalWidth.ToString();
                tbl.rows.Add(new TableRow(new List<string>() { info.objectName }, titleStyle));
                report.items.Add(new itemClass(tbl));

                if (!info.hasTrack)
                {
                    CSSStyle noDataStyle = new CSSStyle();
                    noDataStyle.colspan = widths.Count;
                    noDataStyle.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    tbl.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoData", sess.Lang) }, noDataStyle));
                }
                else if (!info.hasTrailerSensor)
                {
                    CSSStyle noSensorStyle = new CSSStyle();
                    noSensorStyle.colspan = widths.Count;
                    noSensorStyle.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    tbl.rows.Add(new TableRow(new List<string>() { "Отсутствует датчик работы прицепного устройства" }, noSensorStyle));
                }
                else
                {
                    // Adds two caption rows; together with the title row they make the 3 rows
                    // given to tbl.header below.
                    FillFirtsTableCaptions(ref tbl, sess.Lang);

                    foreach (ObjectDayInfo day in info.days)
                    {
                        // Several sensor periods of the same trailer become one line. On the total
                        // row, all per-day sums share trailerId 0 and merge into one.
                        List<TrailersPeriodWork> trailers = GetSummaryByTrailers(day.trailersWorks);

                        // Cells 0–7 hold the day and moving figures; cells 8–18 start empty and
                        // are filled per trailer.
                        TableRow row = new TableRow(new List<string>()
                        {
                            day.isTotal ? "Итого" : day.period.name,
                            WebStatic.doubleToStr(day.allFuel, 1),
                            WebStatic.ToStringTime(day.allMotoHours, sess.Lang, true),
                            WebStatic.doubleToStr(day.moveInfo.fuel, 1),
                            WebStatic.doubleToStr(day.moveInfo.fuelPer100Km, 1),
                            WebStatic.doubleToStr(day.moveInfo.fuelPer1Hour, 1),
                            WebStatic.ToStringTime(TimeSpan.FromHours(day.moveInfo.durationHours), sess.Lang, true),
                            WebStatic.doubleToStr(day.moveInfo.distance, 1),
                            "", "", "", "", "", "", "", "", "", "", ""
                        }, new CSSStyle(day.isTotal));
                        // clickData carries the object id, the day bounds and the column count for
                        // the row's click; the total row gets none.
                        if (!day.isTotal) row.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", info.objectId, day.period.start.ToString(WebStatic.datePatt), day.period.stop.ToString(WebStatic.datePatt), widths.Count);

                        // The first trailer fills the day row itself, and each later trailer gets
                        // a fresh all-empty row. A day with two trailers therefore shows the day
                        // figures once and two trailer lines.
                        for (int i = 0; i < trailers.Count; i++)
                        {
                            row.cells[8].data = WebStatic.doubleToStr(trailers[i].workInfo.fuel, 1);
                            row.cells[9].data = WebStatic.doubleToStr(trailers[i].workInfo.fuelPer100Km, 1);
                            row.cells[10].data = WebStatic.doubleToStr(trailers[i].workInfo.fuelPer1Hour, 1);
                            row.cells[11].data = WebStatic.ToStringTime(TimeSpan.FromHours(trailers[i].workInfo.durationHours), sess.Lang, true);
                            row.cells[12].data = WebStatic.doubleToStr(trailers[i].workInfo.avgSpeed, 1);
                            row.cells[13].data = WebStatic.doubleToStr(trailers[i].workInfo.distance, 1);
                            row.cells[14].data = WebStatic.doubleToStr(trailers[i].workInfo.square, 2);
                            // Per-hectare fuel, trailer name, norm fuel and driver are blanked on
                            // the total row, whose summary mixes all trailers.
                            row.cells[15].data = day.isTotal ? "" : WebStatic.doubleToStr(trailers[i].workInfo.fuelPer1Ha, 1);
                            row.cells[16].data = day.isTotal ? "" : trailers[i].trailerName;
                            // Norm fuel is the per-hectare norm times the worked area: 8 l/ha over
                            // 7.2 ha shows 57.6.
                            row.cells[17].data = day.isTotal ? "" : WebStatic.doubleToStr(trailers[i].NormalFuelBy1Ha * trailers[i].workInfo.square, 1);
                            row.cells[18].data = day.isTotal ? "" : trailers[i].driverName;
                            tbl.rows.Add(row);
                            tbl.style.font_size = "10";

                            row = new TableRow(new List<string>() { "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" }, new CSSStyle(day.isTotal));
                            if (!day.isTotal) row.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", info.objectId, day.period.start.ToString(WebStatic.datePatt), day.period.stop.ToString(WebStatic.datePatt), widths.Count);
                        }

                        // With no trailer work the day row has not been added yet, so it is added
                        // here with cells 8–18 empty. When trailers exist, the spare row made
                        // after the last one is discarded.
                        if (trailers.Count == 0) tbl.rows.Add(row);
                    }

                    tbl.header = 3;
                    tbl.setWidthToCells(widths);
                }
            }

            return report;
        }

        /// <summary>
        /// Builds the two header rows. Period, total consumption and engine hours span both rows;
        /// Moving spans 5 columns (cells 3–7); Working spans 10 (cells 8–17); Driver spans both
        /// rows as column 18.
        /// </summary>
        internal static void FillFirtsTableCaptions(ref Table tbl, string Lang)
        {
            CSSStyle style = new CSSStyle();
            tbl.style.font_color = "#4c4c4c";
            style.font_color = "#4c4c4c";
            style.font_bold = true;

            TableRow first = new TableRow(new List<string>()
            {
                WebStatic.lang.translate("Period", Lang),
                WebStatic.lang.translate("TotalConsumption_l", Lang),
                WebStatic.lang.translate("MotoHours", Lang),
                WebStatic.lang.translate("Moving", Lang),
                WebStatic.lang.translate("Working", Lang),
                WebStatic.lang.translate("Driver", Lang)
            }, style);
            first.cells[0].style.rowspan = 2;
            first.cells[1].style.rowspan = 2;
            first.cells[2].style.rowspan = 2;
            first.cells[5].style.rowspan = 2;
            first.cells[3].style.colspan = 5;
            first.cells[4].style.colspan = 10;
            tbl.rows.Add(first);

            // Fifteen sub-captions: five under Moving, then ten under Working in the same order as
            // cells 8–17 of the data rows.
            TableRow second = new TableRow(new List<string>()
            {
                WebStatic.lang.translate("Consumption_l", Lang),
                WebStatic.lang.translate("AverageConsumptionShort", Lang),
                WebStatic.lang.translate("AverageConsumtionOnOneHour", Lang),
                WebStatic.lang.translate("Time", Lang),
                WebStatic.lang.translate("Mileage", Lang),
                WebStatic.lang.translate("Consumption_l", Lang),
                WebStatic.lang.translate("AverageConsumptionShort", Lang),
                WebStatic.lang.translate("AverageConsumtionOnOneHour", Lang),
                WebStatic.lang.translate("Time", Lang),
                WebStatic.lang.translate("SpeedAvg", Lang),
                WebStatic.lang.translate("Mileage", Lang),
                WebStatic.lang.translate("Area", Lang) + " (" + WebStatic.lang.translate("UnitAreaHa", Lang) + ")",
                WebStatic.lang.translate("AverageConsumptionAreaShort", Lang),
                WebStatic.lang.translate("Trailer", Lang),
                WebStatic.lang.translate("FuelByNorma1Ha", Lang)
            }, style);
            tbl.rows.Add(second);
        }

        /// <summary>
        /// Merges periods by trailerId, keeping the order in which trailers first appear. Names,
        /// driver, width and norm come from each trailer's first period, and only distance,
        /// duration, fuel, engine hours and area are summed. Periods A 3 km, B 4 km and A 2 km give
        /// A 5 km, then B 4 km.
        /// </summary>
        private static List<TrailersPeriodWork> GetSummaryByTrailers(List<TrailersPeriodWork> allTrailerPeriods)
        {
            List<TrailersPeriodWork> result = new List<TrailersPeriodWork>();
            HashSet<ulong> processed = new HashSet<ulong>();

            foreach (TrailersPeriodWork work in allTrailerPeriods)
            {
                if (processed.Contains(work.trailerId)) continue;

                IEnumerable<TrailersPeriodWork> sameTrailer = allTrailerPeriods.Where(x => x.trailerId == work.trailerId);
                TrailersPeriodWork summary = new TrailersPeriodWork()
                {
                    driverId = work.driverId,
                    driverName = work.driverName,
                    trailerId = work.trailerId,
                    trailerName = work.trailerName,
                    trailerWidth = work.trailerWidth,
                    NormalFuelBy1Ha = work.NormalFuelBy1Ha,
                    workInfo = new ReportPeriodWorkInfoApi()
                    {
                        distance = sameTrailer.Sum(x => x.workInfo.distance),
                        durationHours = sameTrailer.Sum(x => x.workInfo.durationHours),
                        fuel = sameTrailer.Sum(x => x.workInfo.fuel),
                        motoHours = sameTrailer.Sum(x => x.workInfo.motoHours),
                        square = sameTrailer.Sum(x => x.workInfo.square)
                    }
                };
                result.Add(summary);
                processed.Add(work.trailerId);
            }

            return result;
        }
    }
}
