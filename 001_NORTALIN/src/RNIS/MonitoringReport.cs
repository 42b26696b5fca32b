/*
 * Produces a monitoring table of mileage, speeding episodes and alarm button activations per
 * vehicle. getObjState is called per vehicle. It reads the GPS track and counts speeding episodes,
 * either against the object's speed-limit references or against a fixed min_speed. It also sums
 * the track's point distances into kilometres and counts input periods from every sos sensor.
 * getReport takes the resulting objectMonInfo list and lays it out as one table: either flat with
 * a district column, or split into district blocks with numbering restarting in each. Failures are
 * logged through the worker, and the partial result is returned.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using NORTALIN.Sensors;
using NORTALIN.Web;
using NORTALIN.ReportStructure;

namespace NORTALIN.RNIS
{
    public class MonitoringReport
    {
        /// <summary>
        /// Per-vehicle record filled by getObjState and rendered as one row by getReport.
        /// </summary>
        public class objectMonInfo
        {
            /// <summary>
            /// наименование района ТС
            /// </summary>
            public string distr_name;
            /// <summary>
            /// getReport uses distr_uid to form district blocks. The owner fields are looked up the
            /// same way as the district.
            /// </summary>
            public ulong distr_uid;

            public string owner_name;
            public ulong owner_uid;

            /// <summary>
            /// наименование ТС
            /// </summary>
            public string obj_name;

            /// <summary>
            /// uid ТС
            /// </summary>
            public ulong obj_uid;

            /// <summary>
            /// Гос. номер ТС
            /// </summary>
            public string gos_num;

            /// <summary>
            /// Пробег
            /// </summary>
            public double dist;

            /// <summary>
            /// Количество превышений скорости
            /// </summary>
            public int speed_alarm;

            /// <summary>
            /// Количество срабатываний тревожной кнопки
            /// </summary>
            public int sos_alarm;

            public ulong route_uid;
            public string route_name;


            /// <summary>
            /// Returns every record sharing this record's distr_uid, in list order, including this
            /// record itself when it is in the list.
            /// </summary>
            public List<objectMonInfo> filterByDistrict(List<objectMonInfo> all)
            {
                List<objectMonInfo> result = new List<objectMonInfo>();

                foreach (var o in all)
                    if (o.distr_uid == distr_uid)
                        result.Add(o);

                return result;
            }

            /// <summary>
            /// Returns every record sharing this record's owner_uid, in list order.
            /// </summary>
            public List<objectMonInfo> filterByOwner(List<objectMonInfo> all)
            {
                List<objectMonInfo> result = new List<objectMonInfo>();

                foreach (var o in all)
                    if (o.owner_uid == owner_uid)
                        result.Add(o);

                return result;
            }
        }

        /// <summary>
        /// Returns null if the object is missing. A missing gps sensor or an empty track leaves
        /// dist and speed_alarm at zero, but SOS counts are still gathered. use_references selects
        /// the speed-limit list check instead of the min_speed threshold.
        /// </summary>
        public static objectMonInfo getObjState(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, ObjectsManager OM, 
            bool use_references, int min_speed)
        {
            objectMonInfo result = null;
            try
            {
                var obj = OM.getObject(obj_uid);
                if (obj == null)
                    return null;

                result = new objectMonInfo();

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

                // Removes the "(state number) " prefix from the name, so this must follow reading
                // gos_num.
                result.obj_name = result.obj_name.Replace("(" + result.gos_num + ") ", "");

                var gps = obj.sensorManager.getSensor("gps");
                if (gps != null)
                {
                    ApiTrack track = null;

                    // The cast relies on the "track" option producing an ApiTrack with
                    // time-ordered points.
                    track = (ApiTrack)gps.GetSensorData(start, stop, "track");

                    if (track.coords != null && track.coords.Count > 0)
                    {
                        if (use_references)
                        {
                            // Loads the object's speed-limit list. For each point, an entry
                            // decides from position and integer speed whether it is an alarm.
                            var sl_list = NORTALIN.Web.WebStatic.getSpeedLimitListByObject(worker, obj.oid);

                            TableRow cur_row = null;
                            double cur_max_speed = 0;
                            double cur_dist = 0;
                            DateTime cur_start_time = DateTime.MinValue;

                            // Each limit scans the whole track separately, so a stretch that
                            // breaks two limits is counted twice. An episode is a run of
                            // consecutive alarm points. It is counted when a non-alarm point ends
                            // it, or after the scan when the track ends inside it.
                            for (int lim_indx = 0; lim_indx < sl_list.Count; lim_indx++)
                            {
                                for (int track_indx = 0; track_indx < track.coords.Count; track_indx++)
                                {
                                    var tp = track.coords[track_indx];
                                    if (sl_list[lim_indx].IsAlarm(worker, tp.lat, tp.lon, (int)tp.speed))
                                    {
                                        if (cur_row == null)
                                        {
                                            cur_max_speed = Math.Max(cur_max_speed, tp.speed);
                                            // cur_row only marks that an episode is open.
                                            cur_row = new TableRow(new List<string>(), new CSSStyle());

                                            cur_start_time = tp.dt;
                                        }
                                        else
                                        {
                                            cur_dist += tp.dst;
                                            cur_max_speed = Math.Max(cur_max_speed, tp.speed);
                                        }
                                    }
                                    else
                                    {
                                        if (cur_row != null)
                                        {
                                            int cur_duration = (int)(track.coords[track_indx].dt - cur_start_time).TotalSeconds;

                                            cur_dist += tp.dst;
                                            
                                            // A non-alarm point closes the open episode and counts
                                            // it.
                                            result.speed_alarm++;
                                            

                                            cur_row = null;
                                            cur_dist = 0;
                                            cur_max_speed = 0;
                                        }
                                    }
                                }

                                // Counts an episode still open at the end of the track and clears
                                // the marker, so the next limit starts with no open episode.
                                if (cur_row != null)
                                {
                                    result.speed_alarm++;                                    
                                    cur_row = null;
                                }

                            }
                        }
                        else
                        {
                            // Without references, an episode is a run of consecutive points with
                            // speed at or above min_speed. For example, speeds 40, 70, 75, 30, 80
                            // with min_speed 60 give two episodes, the second closed after the
                            // loop.
                            TableRow cur_row = null;
                            double cur_max_speed = 0;
                            double cur_dist = 0;
                            DateTime cur_start_time = DateTime.MinValue;

                            for (int track_indx = 0; track_indx < track.coords.Count; track_indx++)
                            {
                                var tp = track.coords[track_indx];
                                if (tp.speed >= min_speed)
                                {
                                    if (cur_row == null)
                                    {
                                        cur_max_speed = Math.Max(cur_max_speed, tp.speed);
                                        cur_row = new TableRow(new List<string>(), new CSSStyle());

                                        cur_start_time = tp.dt;
                                    }
                                    else
                                    {
                                        cur_dist += tp.dst;
                                        cur_max_speed = Math.Max(cur_max_speed, tp.speed);
                                    }
                                }
                                else
                                {
                                    if (cur_row != null)
                                    {
                                        result.speed_alarm++;                                   


                                        cur_row = null;
                                        cur_dist = 0;
                                        cur_max_speed = 0;

                                    }
                                }
                            }

                            if (cur_row != null)
                            {
                                result.speed_alarm++;
                                cur_row = null;
                            }
                        }


                        // Sums every point's dst over the whole track, independently of the
                        // episode logic, then divides by 1000 to give the kilometres shown in the
                        // report.
                        for (int track_indx = 0; track_indx < track.coords.Count; track_indx++)
                            result.dist += track.coords[track_indx].dst;

                        result.dist /= 1000.0;
                    }
                }

                // Asks each sos sensor for its active periods and adds the number of periods in
                // Igns, so sensors with 2 and 1 periods give 3. A null result from a sensor adds
                // nothing.
                var sos_list = obj.sensorManager.getSensors("sos", false);
                if (sos_list != null && sos_list.Count > 0)
                {
                    for (int i = 0; i < sos_list.Count; i++)
                    {
                        var didata = (ApiRepDI)sos_list[i].GetSensorData(start, stop, "periods");
                        if (didata != null)
                            result.sos_alarm += didata.Igns.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs with the object uid. The partly filled record is still returned.
                worker.AddError("MonitoringReport getObjState. obj_uid=" + obj_uid.ToString(), ex);
            }

            return result;
        }

        /// <summary>
        /// Returns a Structure with one table holding a header row and one row per record in
        /// obj_info order. When group_by_distr is set, the rows are arranged under district title
        /// rows, numbered from 1 in each district.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, List<objectMonInfo> obj_info, bool group_by_distr, NORTALIN.Base.fmSession sess)
        {
            // Eight columns for the flat layout (sum 870). Seven when grouped (sum 840), because
            // the district moves into the block titles.
            List<int> cell_width = new List<int>() { 50, 180, 180, 100, 80, 80, 100, 100 };

            if (group_by_distr)
                cell_width = new List<int>() { 50, 200, 160, 100, 130, 100, 100};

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

                // The flat header includes the district column. The grouped header below drops it
                // to match the seven widths.
                TableRow header50 = new TableRow(new List<string>() { "#", 
                    "Муниципальное образование", "Балансодержатель", "Марка и модель ТС", "Гос. номер ТС", 
                    "Пробег (км)", "Превышений скорости", "Срабатываний тревожной кнопки" }, header_style50);

                if (group_by_distr)
                    header50 = new TableRow(new List<string>() { "#",
                    "Балансодержатель", "Марка и модель ТС", "Гос. номер ТС", 
                    "Пробег (км)", "Превышений скорости", "Срабатываний тревожной кнопки" }, header_style50);
                
                // ручная вставка заголовка
                table50.rows.Add(header50);                

                {
                    // The table is the first item. Rows are later added through Report.items[0].
                    itemClass it = new itemClass(table50);
                    Report.items.Add(it);
                }

                Report.rep_name = "Отчет по результатам мониторинга";
                
                int table_number = 1;
                
                // Rows are numbered from 1 across the whole list, with distance rounded to one
                // decimal.
                if (!group_by_distr)
                {
                    foreach (var o in obj_info)
                    {
                        TableRow row3 = new TableRow(new List<string>() {                             
                            table_number.ToString(), o.distr_name, o.owner_name, o.obj_name, o.gos_num, 
                            Math.Round(o.dist, 1).ToString(), 
                            o.speed_alarm.ToString(), o.sos_alarm.ToString() }, new CSSStyle());

                        table_number++;

                        Report.items[0].table.rows.Add(row3);
                    }                
                }
                else
                {
                    // Districts in order of first appearance. Each gets a title row spanning all
                    // seven columns, followed by its vehicles.
                    List<ulong> use_uids = new List<ulong>();

                    foreach (var o in obj_info)
                    {
                        if (use_uids.Contains(o.distr_uid))
                            continue;

                        use_uids.Add(o.distr_uid);
                        table_number = 1;
                        var objects_in_distr = o.filterByDistrict(obj_info);

                        // A fresh style per title row, spanning all columns, with the full table
                        // width.
                        CSSStyle distr_style = new CSSStyle();
                        distr_style.colspan = cell_width.Count;
                        distr_style.bg_color = "#D7E4F2";
                        distr_style.font_size = "14";
                        distr_style.width = width;

                        var hn = new TableRow(new List<string>() {"Муниципальное образование: " + o.distr_name }, distr_style);
                        Report.items[0].table.rows.Add(hn);

                        foreach (var o2 in objects_in_distr)
                        {
                            TableRow row3 = new TableRow(new List<string>() {                             
                                table_number.ToString(), o2.owner_name, o2.obj_name, o2.gos_num, 
                                Math.Round(o2.dist, 1).ToString(), 
                                o2.speed_alarm.ToString(), o2.sos_alarm.ToString() }, new CSSStyle());

                            table_number++;

                            Report.items[0].table.rows.Add(row3);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failure. Rows already added remain in the report.
                worker.AddError("MonitoringReport getReport", ex);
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
