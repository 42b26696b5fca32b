/*
 * Reads subsystems from the f_subsystems table, decides whether a user group may log in to a named
 * subsystem, and writes daily per-subsystem statistics. Every method goes through the passed
 * FMWork for its queries, inserts and error logging. Errors are logged rather than thrown, so
 * callers get a default or partial result. fillDayStatistics maps each group to a subsystem id of
 * group_id minus one, keeping 0 for the all-subsystems total.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using NORTALIN;
using NORTALIN.Base;
using NORTALIN.Web;


namespace NORTALIN.RNIS
{
    public class SubSystem
    {
        public static string table = "f_subsystems";

        public UInt64 uid { get; set; }
        public String name { get; set; }
        public String sys_name { get; set; }

        /// <summary>
        /// Returns null instead of throwing when a column is missing or uid is not numeric, so
        /// callers must skip null results.
        /// </summary>
        public static SubSystem parse(DataRow row)
        {
            SubSystem new_obj = new SubSystem();
            try
            {
                new_obj.uid = Convert.ToUInt64(row["uid"]);
                new_obj.name = row["name"].ToString();
                new_obj.sys_name = row["sys_type_name"].ToString();
            }
            catch
            {
                new_obj = null;
            }
            
            return new_obj;
        }
        /// <summary>
        /// все подсистемы
        /// </summary>
        /// <param name="work"></param>
        /// <returns></returns>
        public static List<SubSystem> getAll(FMWork work)
        {
            List<SubSystem> list = new List<SubSystem>();
            try
            {
                DataTable tbl = work.SelectTable(table, false, "");
                if (tbl == null) return list;
                foreach (DataRow row in tbl .Rows)
                {
                    SubSystem ss = SubSystem.parse(row);
                    if (ss != null) list.Add(ss);
                }
                // Sorts by name first and then inserts the "any" entry, so that entry always stays
                // at index 0 with uid 0 and never takes part in the sort. If the query throws, the
                // list is returned without it.
                list = list.OrderBy(x => x.name).ToList();
                //вставляем ==любая==
                SubSystem ss_any = new SubSystem();
                ss_any.name = "Любая";
                ss_any.sys_name = "admin";
                ss_any.uid = 0;
                list.Insert(0, ss_any);
            }
            catch (Exception ex)
            {
                work.AddError("SubSystem.cs getAll", ex);
            }
            return list;
        }

        /// <summary>
        /// Если группа пользователя не привязана к подсистеме, то вход разрешен,
        /// иначе выясняем в какой подсистеме находится эта группа. Сравниваем со значением поля в сессии
        /// </summary>
        /// <param name="work"></param>
        /// <param name="user_group_id"></param>
        /// <param name="login_subsys_name"></param>
        /// <returns></returns>
        public static bool allowLogin(FMWork work, UInt64 user_group_id, String login_subsys_name)
        {
            bool allow = false;
            try
            {
                // смотрим по подсистеме
                String uid_str = work.SelectField("f_users_groups", "sub_sys_uid", "users_groups_id=" + user_group_id.ToString(), "");
                // A sub_sys_uid of "0" means the group is bound to no subsystem, so login is
                // allowed without checking the session value.
                if (uid_str == "0") return true;
                String ssystem_str = work.SelectField(table, "sys_type_name", "uid=" + uid_str, "");
                // The comparison ignores case, so "Admin" and "admin" match. An empty or missing
                // sys_type_name leaves allow false. A null login_subsys_name throws, which the
                // catch turns into false.
                if (!String.IsNullOrEmpty(ssystem_str) && ssystem_str.ToLower() == login_subsys_name.ToLower()) allow = true;
            }
            catch (Exception ex)
            {
                work.AddError("SubSystem allowLogin", ex);
            }
            return allow;
        }
        /// <summary>
        /// получить название подсистемы
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="uid">uid подсистемы</param>
        /// <returns></returns>
        public static String getSubsysName(FMWork worker, UInt64 uid)
        {
            return worker.SelectField(table, "name", "uid=" + uid.ToString(), "");
        }

        /// <summary>
        /// Получить статистику для РНИС за день
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="day"></param>
        public static void fillDayStatistics(FMWork worker, DateTime day)
        {
            DateTime start = DateTime.UtcNow;
            try
            {
                worker.AddDebug("start process day statistic");
                BaseManager manager = new BaseManager(worker, null);
                ObjectsManager OM = new ObjectsManager(manager);
                OM.SetWorkWeb("en-us");
                if (OM.Objs == null) return;
                // ToUniversalTime treats an Unspecified or Local date as local time, so the window
                // covers the local day. For example, at UTC+3 a day starting at local midnight
                // gives 21:00 UTC of the previous day through 20:59:59.
                DateTime start_time = day.Date.ToUniversalTime();
                DateTime end_time = start_time.AddDays(1).AddSeconds(-1);
                
                // на сколько часов смещение UTC
                Double time_zone = (start_time.ToLocalTime () - start_time).TotalHours;
                
                List<String> all_groups = worker.SelectList("f_groups", "group_id", false, "");
                Int32 total_count = 0;
                foreach (String str_g_uid in all_groups)
                {
                    // Group id 1 is the disabled_user group and gets no statistics row.
                    if (str_g_uid == "1") continue; // группа disabled_user
                    String g_obj_count = worker.SelectField("f_objects", "object_id", "group_id=" + str_g_uid, fmFunctionDB.Count, "");
                    // The subsystem id is the group id minus one, so group 3 is written as
                    // subsystem 2. The day is stored as the local date, not as the UTC window
                    // start.
                    worker.Insert("f_rnis_stat_subsys", new List<String>()
                        {
                            "stat_day", "subsys_id", "obj_count"
                        },
                    new List<string>()
                        {
                            worker.GetDateTime (day.Date), (Convert.ToInt64(str_g_uid)-1).ToString(), g_obj_count
                        }, "");
                    // A count that does not convert to an integer throws here. The catch then ends
                    // the whole run, and the rows inserted so far stay in the table.
                    total_count += Convert.ToInt32(g_obj_count);
                }


                // записываем всего
                worker.Insert("f_rnis_stat_subsys", new List<String>()
                        {
                            "stat_day", "subsys_id", "obj_count"
                        },
                new List<string>()
                        {
                            worker.GetDateTime (day.Date), 0.ToString(), total_count.ToString()
                        }, "");
                
                foreach (var obj in OM.Objs)
                {
                    MonitoringReport.objectMonInfo info = MonitoringReport.getObjState(worker, start_time, end_time, obj.oid, OM, true, 0);
                    if (info == null) continue;
                    
                    // проверка на минимальную активность ТС
                    if (info.dist < WebStatic.rnisMinActivityDist) continue;

                    // The subsystem id again comes from the object's group_id minus one, matching
                    // the per-group rows above.
                    worker.Insert("f_rnis_stat", new List<string>() { "stat_day", "subsys_id", "oid", "alarm_count", "speed_count", "dist" },
                        new List<string>() {
                            worker.GetDateTime (day.Date), (obj.group_id-1).ToString(), obj.oid.ToString(),
                            info.sos_alarm.ToString(), info.speed_alarm.ToString(), WebStatic.doubleToStr (info.dist) }, "");
                }
            }
            catch (Exception ex)
            {
                worker.AddError("SubSystem fillDayStatistics", ex);
            }
            worker.AddDebug("day statistic finished", (DateTime.UtcNow - start).ToString());
        }
    }
}
