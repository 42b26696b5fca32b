/*
 * Builds a technical-economic summary table of vehicle work over a period. getObjState is called
 * once per vehicle and turns the GPS sensor's mileage report into an objectEconInfo holding
 * per-entry averages, totals and the dates the vehicle counted as working. getReport takes the
 * list of those records and aggregates it into one table, either for all balance owners together
 * or as one block per owner. Both methods shift stored times by sess.Time_zone hours before taking
 * calendar dates and apply the same optional work-day schedule, so that work_dates entries can be
 * matched against the calendar days getReport walks. Errors are logged through the worker, not
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using NORTALIN.Sensors;
using NORTALIN.Web;
using NORTALIN.ReportStructure;
using System.Linq;
using NORTALIN.Schedules;

namespace NORTALIN.RNIS
{
    public class EconomycReport
    {
        /// <summary>
        /// Per-vehicle result of getObjState. Distances are in kilometres after its conversion,
        /// shift_time is a per-entry average and machine_time is a total.
        /// </summary>
        public class objectEconInfo
        {
            /// <summary>
            /// District and owner names are looked up by uid in reference tables. The uids are what
            /// getReport groups by.
            /// </summary>
            public string distr_name;
            public ulong distr_uid;

            public string owner_name;
            public ulong owner_uid;

            public string obj_name;
            public ulong obj_uid;

            public string gos_num;
            /// <summary>
            /// Average length, per counted entry, of the span from first to last movement.
            /// </summary>
            public TimeSpan shift_time = new TimeSpan();
            /// <summary>
            /// Kilometres per counted entry.
            /// </summary>
            public double avg_dist;
            /// <summary>
            /// Sum of the movement spans of all counted entries, not an average.
            /// </summary>
            public TimeSpan machine_time = new TimeSpan();
            /// <summary>
            /// Counted kilometres divided by the driving hours of the whole period.
            /// </summary>
            public double avg_speed;
            public TimeSpan run_time = new TimeSpan();
            public TimeSpan parking_time = new TimeSpan();

            public DateTime start_move;
            public DateTime stop_move;

            /// <summary>
            /// Returns every record in all whose owner_uid equals this record's, in list order,
            /// including this record itself when it is in the list.
            /// </summary>
            public List<objectEconInfo> filterByOwner(List<objectEconInfo> all)
            {
                List<objectEconInfo> result = new List<objectEconInfo>();

                foreach (var o in all)
                    if (o.owner_uid == owner_uid)
                        result.Add(o);

                return result;
            }

            /// <summary>
            /// Shifted calendar dates of the counted entries. getReport counts vehicles on line per
            /// day from it, and uses its Count to weight avg_dist back into total distance.
            /// </summary>
            public List<DateTime> work_dates = new List<DateTime>();
        }

        /// <summary>
        /// Returns null when the object or its gps sensor is missing. Returns a record with only
        /// names and ids filled when the period's total mileage is below rnisMinActivityDist. On an
        /// exception it returns the record as filled so far, which is null if the failure came
        /// before creation.
        /// </summary>
        public static objectEconInfo getObjState(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, ObjectsManager OM, 
            NORTALIN.Base.fmSession sess, fmSchedule work_days)
        {
            objectEconInfo result = null;
            try
            {
                var obj = OM.getObject(obj_uid);
                if (obj == null)
                    return null;

                result = new objectEconInfo();

                result.obj_name = obj.object_name;
                result.obj_uid = obj_uid;

                // Owner and district names are read by uid from their reference tables, with an
                // empty default.
                result.owner_name = worker.SelectField("f_rnis_balansowner", 
                                                        "name", "uid=" + obj.RNISOwner.ToString(), "");
                result.owner_uid = obj.RNISOwner;

                result.gos_num = obj.getObjectProperty("state_number");

                result.distr_name = worker.SelectField("f_rnis_district", "name", "uid=" + obj.RNISDistrict.ToString(), "");
                result.distr_uid = obj.RNISDistrict;

                // Strips the "(state number) " prefix from the object name, so "(X1) Bus" becomes
                // "Bus". It must run after gos_num is read.
                result.obj_name = result.obj_name.Replace("(" + result.gos_num + ") ", "");

                var gps = obj.sensorManager.getSensor("gps");
                if (gps == null)
                    return null;

                // Asks the sensor for its mileage report, with the session time zone in the option
                // string. The cast relies on that option producing a RepProbeg.
                RepProbeg infoReport = (RepProbeg)gps.GetSensorData(start, stop, "repprobeg=1;dtz=" + sess.Time_zone.ToString());

                // probeg is divided by 1000 to give kilometres before comparing it with the
                // kilometre threshold. A low total skips all averaging.
                if (infoReport.data == null || (infoReport.Total.probeg / 1000.0) < WebStatic.rnisMinActivityDist)
                    return result;
                
                TimeSpan all_shift_time = new TimeSpan();
                double avg_dist = 0;
                double avg_speed = 0;
                int count_valid_days = 0;

                // Each entry is checked on its own. It counts only if it reached the minimum
                // distance and, when a schedule is given, its shifted movement start falls on a
                // work day.
                foreach (var data in infoReport.data)
                {
                    if ((data.probeg / 1000.0) < WebStatic.rnisMinActivityDist)
                        continue;

                    if(work_days != null)
                        if (!work_days.isWorkDay(data.dt_move_from.AddHours(sess.Time_zone).Date))
                            continue;

                    count_valid_days++;

                    avg_dist += data.probeg;
                    all_shift_time += data.dt_move_end - data.dt_move_from;
                    avg_speed += data.avg_speed;

                    // Records the shifted date so getReport can tell which days this vehicle was
                    // out.
                    result.work_dates.Add(data.dt_from.AddHours(sess.Time_zone).Date);
                }
                
                // Example: counted entries of 40000, 50000 and 60000 give 150 km / 3 = 50 km. With
                // no counted entry the result is 0.
                result.avg_dist = count_valid_days > 0 ? (avg_dist / 1000.0) / count_valid_days : 0;
                
                // Example: 150 counted km over a total duration of 10800 s (3 h) gives 50 km/h. A
                // zero duration gives 0.
                result.avg_speed = infoReport.Total.duration > 0 ? (avg_dist / 1000.0) / TimeSpan.FromSeconds(infoReport.Total.duration).TotalHours : 0;
                
                // Averages the movement span per counted entry, so 9 h over 3 entries gives 3 h.
                result.shift_time = count_valid_days > 0 ? TimeSpan.FromHours(all_shift_time.TotalHours / count_valid_days) : new TimeSpan();
                
                // Start, stop, run and parking times come from the report total, so they cover the
                // whole period regardless of the filters above.
                result.start_move = infoReport.Total.dt_move_from;
                result.stop_move = infoReport.Total.dt_move_end;
                result.run_time = TimeSpan.FromSeconds(infoReport.Total.duration);
                result.parking_time = TimeSpan.FromSeconds(infoReport.Total.stop_duration);
                // Machine time is the undivided total of counted spans. getReport sums it across
                // vehicles.
                result.machine_time = all_shift_time;
            }
            catch (Exception ex)
            {
                // Logs with the object uid and falls through to return the partial result.
                worker.AddError("EconomycReport getObjState. obj_uid=" + obj_uid.ToString(), ex);
            }

            return result;
        }

        /// <summary>
        /// Returns a Structure with one table: a header row, then either one block for the whole
        /// list (group_by_owner false) or one block per owner in order of first appearance. Each
        /// block is a coloured title row followed by five indicator rows. obj_info should come from
        /// getObjState called with the same period and schedule. On an exception the report keeps
        /// the rows added so far.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, List<objectEconInfo> obj_info, NORTALIN.Base.fmSession sess, bool group_by_owner,
            fmSchedule work_days)
        {
            // Widths of the five columns. Their sum of 870 sets the header width, and they are
            // applied to the cells at the end.
            List<int> cell_width = new List<int>() { 50, 320, 120, 130, 250 };

            Structure Report = new Structure();
            // Period caption, with both bounds shifted by the session time zone and formatted for
            // the session language.
            Report.rep_data = NORTALIN.Web.WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang)
                + " " + NORTALIN.Web.WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);

            try
            {
                int width = 0;
                foreach (int _w in cell_width)
                    width += _w;

                Table table50 = new Table();
                table50.style.font_color = "#4c4c4c";
                table50.header = 1;

                CSSStyle header_style50 = new CSSStyle();
                header_style50.font_color = "#4c4c4c";
                header_style50.font_bold = true;
                header_style50.width = width;

                TableRow header50 = new TableRow(new List<string>() { "#", "Показатель", "Единица измерения", "Значение показателя", "Примечание" }, header_style50);
                
                // ручная вставка заголовка
                table50.rows.Add(header50);                

                {
                    // The table is the first item, so later code reaches it as Report.items[0].
                    itemClass it = new itemClass(table50);
                    Report.items.Add(it);
                }

                Report.rep_name = "Технико-экономические показатели работы автотранспорта";

                

                if (!group_by_owner)
                {
                    // Collects distinct owner names in first-seen order to title the single block,
                    // so owners A, B, A give "A, B".
                    List<ulong> use_uids = new List<ulong>();
                    List<string> ownerNames = new List<string>();

                    foreach (var o in obj_info)
                    {
                        if (use_uids.Contains(o.owner_uid))
                            continue;

                        ownerNames.Add(o.owner_name);
                        use_uids.Add(o.owner_uid);
                    }

                    string owners = string.Join(", ", ownerNames);

                    // Reuses header_style50 with a span over all five columns and a background
                    // colour for the title row.
                    header_style50.colspan = cell_width.Count;
                    header_style50.bg_color = "#D7E4F2";

                    var owner_header = new TableRow(new List<string>() { owners }, header_style50);                
                    table50.rows.Add(owner_header);
                    
                    #region get max and all param
                    TimeSpan all_shift_time = new TimeSpan();
                    double avg_dist = 0;
                    double avg_speed = 0;
                    TimeSpan all_machine_time = new TimeSpan();
                    int count_valid = 0;
                    // Sums per-vehicle values. count_valid counts vehicles whose daily average is
                    // strictly above rnisMinActivityDist, and it is the divisor for rows 2 and 3.
                    foreach (var o in obj_info)
                    {
                        all_shift_time += o.shift_time;
                        avg_dist += o.avg_dist;

                        all_machine_time += o.machine_time;

                        avg_speed += o.avg_speed;
                        if (o.avg_dist > WebStatic.rnisMinActivityDist)
                            count_valid++;
                    }
                    #endregion

                    #region count_valid

                    // Walks every calendar day from start to stop inclusive in the shifted time
                    // zone, skipping non-work days when a schedule is given. It counts how many
                    // vehicles have each day in work_dates.
                    DateTime curr_date = start.AddHours(sess.Time_zone).Date;

                    int count_works_on_line = 0;
                    int count_valid_days = 0;
                    while (curr_date <= stop.AddHours(sess.Time_zone).Date)
                    {
                        if (work_days != null)
                        {
                            if (!work_days.isWorkDay(curr_date.Date))
                            {
                                curr_date = curr_date.AddDays(1);
                                continue;
                            }
                        }

                        count_valid_days++;
                        int curr_count_works = 0;
                        foreach (var o in obj_info)
                        {
                            if (o.work_dates.Contains(curr_date))
                                curr_count_works++;
                        }

                        curr_date = curr_date.AddDays(1);

                        count_works_on_line += curr_count_works;
                    }

                    // Average vehicles on line per counted day, rounded to two decimals. For
                    // example, 12 vehicle-days over 4 work days gives 3.
                    var row_work_on_line = new TableRow(new List<string>() { "1", "Средний выход автомобилей на линию", "ед", Math.Round((double)count_works_on_line / count_valid_days, 2).ToString(), "" }, new CSSStyle());
                    Report.items[0].table.rows.Add(row_work_on_line);
                    #endregion

                    #region
                    // Rows 2 and 3 average the per-vehicle averages over active vehicles. Shift
                    // times of 6 h and 8 h, both active, give 7.
                    var row1 = new TableRow(new List<string>() { "2", "Средняя продолжительность машино-смены", "час", Math.Round(all_shift_time.TotalHours / count_valid, 1).ToString(), "" }, new CSSStyle());
                    Report.items[0].table.rows.Add(row1);

                    var row2 = new TableRow(new List<string>() { "3", "Среднесуточный пробег ТС", "км", Math.Round(avg_dist / count_valid, 1).ToString(), "" }, new CSSStyle());
                    Report.items[0].table.rows.Add(row2);

                    // Total machine hours across all vehicles.
                    var row3 = new TableRow(new List<string>() { "4", "Объем отработанных машино-часов", "маш-час", Math.Round(all_machine_time.TotalHours, 1).ToString(), "" }, new CSSStyle());
                    Report.items[0].table.rows.Add(row3);

                    // avg_dist times the number of worked dates restores each vehicle's counted
                    // kilometres. This row is therefore total distance over total machine hours:
                    // 50 km × 3 plus 40 km × 2 = 230 km over 23 h gives 10.
                    var row4 = new TableRow(new List<string>() { "5", "Средняя скорость", "км/час", all_machine_time.TotalHours > 0 ? Math.Round(obj_info.Sum(x => x.avg_dist * x.work_dates.Count) / all_machine_time.TotalHours, 1).ToString() : "0", "" }, new CSSStyle());
                    Report.items[0].table.rows.Add(row4);
                    #endregion
                }
                else
                {
                    // One block per distinct owner in first-seen order. Each block repeats the
                    // single-block calculation over that owner's vehicles only.
                    List<ulong> use_uids = new List<ulong>();

                    foreach (var o in obj_info)
                    {
                        if (use_uids.Contains(o.owner_uid))
                            continue;

                        use_uids.Add(o.owner_uid);
                        var objects_owner = o.filterByOwner(obj_info);

                        #region get max and all param
                        TimeSpan all_shift_time = new TimeSpan();
                        double avg_dist = 0;
                        double avg_speed = 0;
                        TimeSpan all_machine_time = new TimeSpan();

                        // If the first record's owner name is empty, a later non-empty name from
                        // the same owner's records titles the block.
                        string owner_name = o.owner_name;
                        foreach (var no in objects_owner)
                        {
                            all_shift_time += no.shift_time;
                            avg_dist += no.avg_dist;

                            all_machine_time += no.machine_time;

                            avg_speed += no.avg_speed;
                            if (string.IsNullOrEmpty(owner_name))
                                owner_name = no.owner_name;
                        }

                        #endregion
                        string last_words = owner_name;
                        header_style50.colspan = cell_width.Count;
                        header_style50.bg_color = "#D7E4F2";

                        var hn = new TableRow(new List<string>() { last_words }, header_style50);
                        table50.rows.Add(hn);

                        #region count_valid

                        // Same day walk as above, restricted to this owner's vehicles. The number
                        // of counted days is the same for every owner.
                        DateTime curr_date = start.AddHours(sess.Time_zone).Date;

                        int count_works_on_line = 0;
                        int count_valid_days = 0;
                        while (curr_date <= stop.AddHours(sess.Time_zone).Date)
                        {
                            if (work_days != null)
                            {
                                if (!work_days.isWorkDay(curr_date.Date))
                                {
                                    curr_date = curr_date.AddDays(1);
                                    continue;
                                }
                            }

                            count_valid_days++;
                            int curr_count_works = 0;
                            foreach (var o2 in objects_owner)
                            {
                                if (o2.work_dates.Contains(curr_date))
                                    curr_count_works++;
                            }

                            curr_date = curr_date.AddDays(1);

                            count_works_on_line += curr_count_works;
                        }

                        var row_work_on_line = new TableRow(new List<string>() { "1", "Средний выход автомобилей на линию", "ед", Math.Round((double)count_works_on_line / count_valid_days, 2).ToString(), "" }, new CSSStyle());
                        Report.items[0].table.rows.Add(row_work_on_line);
                        #endregion

                        #region
                        // Here the divisor is floored at 1, so an owner with no active vehicle
                        // shows the plain sum.
                        var row1 = new TableRow(new List<string>() { "2", "Средняя продолжительность машино-смены", "час", Math.Round(all_shift_time.TotalHours / Math.Max(1, objects_owner.Count(x => x.avg_dist > WebStatic.rnisMinActivityDist)), 1).ToString(), "" }, new CSSStyle());
                        Report.items[0].table.rows.Add(row1);

                        var row2 = new TableRow(new List<string>() { "3", "Среднесуточный пробег ТС", "км", Math.Round(avg_dist / Math.Max(1, objects_owner.Count(x => x.avg_dist > WebStatic.rnisMinActivityDist)), 1).ToString(), "" }, new CSSStyle());
                        Report.items[0].table.rows.Add(row2);

                        var row3 = new TableRow(new List<string>() { "4", "Объем отработанных машино-часов", "маш-час", Math.Round(all_machine_time.TotalHours, 1).ToString(), "" }, new CSSStyle());
                        Report.items[0].table.rows.Add(row3);

                        // Same total-distance over machine-hours rule as the single block, over
                        // this owner's vehicles.
                        var row4 = new TableRow(new List<string>() { "5", "Средняя скорость", "км/час", all_machine_time.TotalHours > 0 ? Math.Round(objects_owner.Sum(x => x.avg_dist * x.work_dates.Count) / all_machine_time.TotalHours, 1).ToString() : "0", "" }, new CSSStyle());
                        Report.items[0].table.rows.Add(row4);
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                
                // Logs the failure. The caption and any rows already added are still returned.
                worker.AddError("EconomycReport getReport", ex);
            }

            // Widths are applied even after a failure, as long as the table item was added.
            if (Report.items.Count > 0)
            {
                Report.items[0].table.setWidthToCells(cell_width);
            }

            return Report;
        }
    }
}
