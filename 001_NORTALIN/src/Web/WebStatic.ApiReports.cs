/*
 * Builds and stores report data for the web layer, and decides which records a user group may see.
 * getApiReport is the main path. It numbers formula columns, then for each object builds the
 * periods, fills their column values, shifts them to the user's time zone and, when the report is
 * split, adds a total period. The other methods follow one of three patterns. Some are thin
 * wrappers over report classes or database calls. Some are create/change/delete operations that
 * check the user's right to edit references before acting and log each step. The rest pick table
 * rows by the user group's permission type and its companies, then parse them into domain objects.
 * Most methods catch exceptions, record them through the worker and return null, an empty string,
 * 0 or the exception message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using NORTALIN.Base;
using NORTALIN.Event;
using NORTALIN.geoZones;
using NORTALIN.ReportStructure;
using NORTALIN.Reference;
using NORTALIN.RNIS;
using NORTALIN.Routes;
using NORTALIN.Sensors;
using static NORTALIN.FMUsers;
 
namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        /// <summary>
        /// метод формирующий данные для отчета по API. если включено ередление по этапам. сначала first, потом по нужным диапазонам "сплит"
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="oids"></param>
        /// <param name="split"></param>
        /// <param name="prms"></param>
        /// <param name="timeZone"></param>
        /// <returns></returns>
        public static List<ReportObjectInfo> getApiReport(FMWork worker, DateTime start, DateTime stop, List<ulong> oids, string split, List<reportConstructorCell> prms, double timeZone, string userLang, ObjectsManager OM, List<ulong> addit_uids)
        {
            // The result holds one ReportObjectInfo per object that the manager can resolve; ids
            // it cannot resolve are skipped silently. On any exception the method returns null
            // rather than a partial list, so callers can tell a failure from an empty report.
            List<ReportObjectInfo> list = new List<ReportObjectInfo>();
            try {
                // A manager passed in by the caller is reused as is. Otherwise a new one is built
                // for exactly these oids, and its work reports are set up before any object is
                // read from it.
                if (OM == null) {// если нету кеша, то объявляем
                    OM = new ObjectsManager(worker, oids, userLang);
                    OM.SetWorkReports();//нужно для расчета, на будущее
                }

                // добавление сенсоров-формул еще до формирования периода.
                int f_counter = 1;// для формул. т.к. если несколько формул, то для каждой своя попытка добавить столбец из-за одинакового названия необходимо Formula переписывать поэтому отдельный цикл для подсчета вычисляемых параметров
                // задачи попадают в перменные виду List<reportConstructorCell> prms
                bool driver_rep_temp = false;
                // This loop changes the caller's prms items in place, and it runs once, before the
                // object loop, so every object sees the same column names. For example, the names
                // formula, speed, formula become formula1, speed, formula2. Items already renamed
                // no longer equal "formula", so a second call leaves them alone.
                foreach (reportConstructorCell tmp_prms in prms) {
                    if (tmp_prms.name == "formula") {
                        tmp_prms.name = "formula" + (f_counter.ToString());
                        f_counter++;// выравниваем счетчик, чтобы даже между объектами счетчик одинаковый
                    }// конец if для формул "formula"
                    // One column named driver is enough to turn on the RFID recalculation for
                    // every object below.
                    if (tmp_prms.name == "driver") driver_rep_temp = true;
                } // конец foreach

                // Every parameter for one object is taken from the same OM instance, so objects,
                // sensors and report managers cached in it are shared across the whole call.
                foreach (ulong id_object in oids) {
                    FObject tmp_object = OM.getObject(id_object);
                    if (tmp_object == null) continue;

                    // если включены водители
                    if (driver_rep_temp) {
                        // Only sensors whose simple system name is rfid_tar are recalculated. This
                        // happens over the unshifted start..stop range, before the periods are
                        // built, so the driver columns are computed from the recalculated data.
                        List<Fsensor> list_urf = tmp_object.reports_manager.getSensorList4Report("rfid");// для RFID (идентификация водителя) нужен пересчет.
                        foreach (Fsensor tmp_s in list_urf) if (tmp_s.sensor_sys_name_simple == "rfid_tar") {
                                // надо пересчитать.
                                tmp_s.ReCalcData(start, stop);// recalculating
                            }
                    }// конец if водители driver

                    // The periods are built from the UTC start/stop together with the time zone
                    // and the extra uids. Their bounds stay unshifted until their values have been
                    // computed in the loop below.
                    List<ReportPeriodInfo> list_periods = ReportPeriodInfo.getPeriods(worker, start, stop, split, timeZone, userLang, tmp_object, addit_uids);

                    // здесь рассчитываются значения по колонкам для каждого периода!
                    double prog1 = -1d;
                    // prog1 starts at -1 for each object and goes by ref through every period of
                    // that object, so a period's call can depend on what the previous period left
                    // in it. The 1-based period number is passed along too.
                    for (int i = 0; i < list_periods.Count; i++) {
                        list_periods[i] = tmp_object.reports_manager.getParamsValuesForReport(list_periods[i], prms, timeZone, userLang, (i + 1), ref prog1);
                        // The shift comes after the values are computed, so the calculation uses
                        // the bounds as getPeriods returned them. For example, with timeZone 3, a
                        // bound of 00:00 UTC is shown as 03:00.
                        list_periods[i].begin_period = list_periods[i].begin_period.AddHours(timeZone);
                        list_periods[i].end_period = list_periods[i].end_period.AddHours(timeZone);
                    }

                    // When split is null, empty or "none", only the periods go out. Otherwise a
                    // total period is appended as the last element, built from the already
                    // computed periods. Its bounds are the whole requested range, shifted by the
                    // same time zone.
                    if (split != "none" && !(string.IsNullOrEmpty(split))) {
                        // тотал период формируем
                        ReportPeriodInfo total_period = ReportPeriodInfo.getTotalPeriod(list_periods, prms, userLang, worker);
                        total_period.begin_period = start.AddHours(timeZone);
                        total_period.end_period = stop.AddHours(timeZone);
                        list_periods.Add(total_period);
                    }

                    ReportObjectInfo roi = new ReportObjectInfo();
                    roi.list_periods = list_periods;
                    roi.oid = id_object;
                    roi.obj_name = tmp_object.object_name;
                    list.Add(roi);
                }
            } catch (Exception ex) {
                // The error is recorded under this method's name, and the null return drops every
                // object built so far.
                worker.AddError("WebStatic getApiReport()", ex);
                return null;
            }
            return list;
        }

        /// <summary>
        /// Reads the name column of the f_constructor_report row whose uid equals rep_id. When the
        /// query throws, the error is logged and an empty string comes back.
        /// </summary>
        public static string getApiReportName(FMWork worker, ulong rep_id)
        {
            try {
                return worker.SelectField("f_constructor_report", "name", "uid=" + rep_id, "");
            } catch (Exception ex) {
                worker.AddError("WebStatic getApiReportName()", ex);
                return "";
            }
        }

        /// <summary>
        /// Reads the split column of the same report row. The value is what getApiReport takes as
        /// its split argument, where an empty string or "none" means no total period.
        /// </summary>
        public static string getApiReportSplitType(FMWork worker, ulong rep_id)
        {
            try {
                return worker.SelectField("f_constructor_report", "split", "uid=" + rep_id, "");
            } catch (Exception ex) {
                worker.AddError("WebStatic getApiReportSplitType()", ex);
                return "";
            }
        }

        /// <summary>
        /// Журнал запросов отчетов (f_logs_report_stats): запись о начале построения отчета. Возвращает id записи
        /// </summary>
        public static ulong addReportLogInfo(FMWork worker, DateTime from, DateTime to, int obj_cnt, string rep_type, ulong user_id)
        {
            // The row records the server start time in UTC together with the requested period, the
            // object count, the report type and the user. The new row id is returned, and 0 when
            // the insert throws. updateReportLogInfo needs that id later.
            try {
                return worker.InsertAndLastId("f_logs_report_stats", new List<string> { "srv_start", "period_start", "period_stop", "obj_cnt", "rep_type", "user_uid" },
                    new List<string> { worker.GetDateTime(DateTime.UtcNow), worker.GetDateTime(from), worker.GetDateTime(to), obj_cnt.ToString(), rep_type, user_id.ToString() });
            } catch (Exception ex) {
                worker.AddError("WebStatic addReportLogInfo()", ex);
                return 0;
            }
        }

        /// <summary>
        /// Журнал запросов отчетов: отметка об окончании построения отчета
        /// </summary>
        public static void updateReportLogInfo(FMWork worker, ulong id)
        {
            // Sets srv_stop to the current UTC time on the row created by addReportLogInfo. There
            // is no try block here, so a database exception reaches the caller.
            worker.UpdateWhere("f_logs_report_stats", "srv_stop", worker.GetDateTime(DateTime.UtcNow), "uid=" + id, "");
        }


        /// <summary>
        /// Searches the list linearly for id_group and follows parent_id upward until it reaches a
        /// group whose parent_id is 0, which is the root returned. If any id along the chain is not
        /// in the list, the result is null.
        /// </summary>
        public static Fgroup getGroupRoot(FMWork worker, List<Fgroup> AllGroups, ulong id_group)
        {
            try {
                for (int i = 0; i < AllGroups.Count; i++)
                    if (AllGroups[i].group_id == id_group) {
                        if (AllGroups[i].parent_id == 0)
                            return AllGroups[i];
                        else {
                            return getGroupRoot(worker, AllGroups, AllGroups[i].parent_id);
                        }
                    }
                return null;
            } catch (Exception ex) {
                worker.AddError("WebStatic getGroupRoot()", ex);
                return null;
            }
        }
        /// <summary>
        /// Same walk as the list overload, but with a lookup per step. A Hashtable compares boxed
        /// keys, so the table must be keyed by ulong values; a key stored as another integer type
        /// with the same number is not found. The result is null when a group in the chain is
        /// missing.
        /// </summary>
        public static Fgroup getGroupRoot(FMWork worker, Hashtable AllGroups, ulong id_group)
        {
            try {
                if (!AllGroups.ContainsKey(id_group)) return null;

                Fgroup FG = (Fgroup)AllGroups[id_group];

                if (FG.parent_id == 0)
                    return FG;

                return getGroupRoot(worker, AllGroups, FG.parent_id);

            } catch (Exception ex) {
                worker.AddError("WebStatic getGroupRoot()", ex);
                return null;
            }

        }
        /// <summary>
        /// Корневая группа для группы объектов, группы загружаются из базы
        /// </summary>
        public static Fgroup getGroupRoot(FMWork worker, ulong id_group)
        {
            // The groups are loaded from the database again on every call, so callers that resolve
            // many groups should load them once and use the Hashtable overload.
            return getGroupRoot(worker, getGroupsAllHash(worker), id_group);
        }

        /// <summary>
        /// Возвращает список какие отчеты доступны для данной группы пользов.
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="users_groups_id"></param>
        /// <returns></returns>
        public static List<string> getUsersGroupsReports(FMWork worker, ulong users_groups_id)
        {
            // The returned list holds rep_id values as strings, exactly as stored for the group.
            // isAllowedReport treats an id found in this list as a denied report.
            List<string> list = worker.SelectList("f_users_groups_rep", "rep_id", "users_groups_id=" + users_groups_id, false, "");
            return list;
        }
        /// <summary>
        /// Добавдение соответсвтующих отчетов в список доступных по группам пользователей
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="users_groups_id"></param>
        /// <returns></returns>
        public static string saveUsersGroupsReports(FMWork worker, ulong users_groups_id, ListItemCollection Items)
        {
            try {
                // All of the group's rows are deleted first, and then one row is inserted per list
                // item that is not selected. The table therefore stores the unchecked items,
                // matching the way isAllowedReport reads it. The method returns null on success
                // and the exception message on failure. If an insert throws, the rows inserted
                // before it remain.
                worker.Delete("f_users_groups_rep", "users_groups_id=" + users_groups_id, "");
                for (int i = 0; i < Items.Count; i++)
                    if (!Items[i].Selected)
                        worker.Insert("f_users_groups_rep", new List<string>() { "users_groups_id", "rep_id" }, new List<string>() { users_groups_id.ToString(), Items[i].Value }, "");
                return null;
            } catch (Exception ex) {
                worker.AddError("WebStatic saveUsersGroupsReports()", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Возвращает список какие справочники доступны для данной группы пользов.
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="users_groups_id"></param>
        /// <returns></returns>
        public static List<string> getUsersGroupsReferences(FMWork worker, ulong users_groups_id)
        {
            // The stored ref_id values for the group come first. Then "inform" is appended when
            // the group has no permission record, or when its type is none of Admin_Server and the
            // three RNIS roles. For those four types the list is left as stored.
            List<string> list = worker.SelectList("f_users_groups_ref", "ref_id", "users_groups_id=" + users_groups_id, false, "");
            // группа админов и РНИС имеют всегда права.
            fmPermissionsClass fpc = getPermissionByGroupId(worker, users_groups_id, "");

            if (fpc == null) list.Add("inform");
            else if (!(fpc.Type == fmPermisType.Admin_Server || fpc.Type == fmPermisType.RNIS_analithic || fpc.Type == fmPermisType.RNIS_chiefe || fpc.Type == fmPermisType.RNIS_operator)) list.Add("inform");

            return list;
        }
        public static string saveUsersGroupsReferences(FMWork worker, ulong users_groups_id, ListItemCollection Items)
        {
            try {
                // Works the same way as saveUsersGroupsReports: the group's rows are deleted, then
                // only the unselected items are inserted. It returns null on success and the
                // exception message otherwise.
                worker.Delete("f_users_groups_ref", "users_groups_id=" + users_groups_id, "");
                for (int i = 0; i < Items.Count; i++)
                    if (!Items[i].Selected)
                        worker.Insert("f_users_groups_ref", new List<string>() { "users_groups_id", "ref_id" }, new List<string>() { users_groups_id.ToString(), Items[i].Value }, "");
                return null;
            } catch (Exception ex) {
                worker.AddError("WebStatic saveUsersGroupsReferences()", ex);
                return ex.Message;
            }
        }



        /// <summary>
        /// Удаление отчета (в т.ч. из БД)
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="Id_User"></param>
        /// <param name="control"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public static string DeleteEmailReport(FMWork worker, ulong Id_User, EmailReport control, string lng)
        {
            try {
                // The request is logged before any check, so refused and failed deletions also
                // leave a trace.
                worker.Add("Deleting a email report", "Request to delete", control.uid.ToString());

                // если контрол на удаление выполняет пользователь, надо проверить права пользователя
                if (Id_User != 0) {
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Deleting a email report", lang.translate("PermissionsNotEnough", "en-us"), control.uid.ToString());
                        return lang.translate("PermissionsNotEnough", lng);
                    }
                }

                // Success means control.delete returned null or an empty string. On failure the
                // worker's Error text is returned, not the string delete returned.
                if (string.IsNullOrEmpty(control.delete(worker))) {
                    worker.Add("Deleting a email report", "Email report deleted", control.uid.ToString());
                    BaseManager.UserActionLog(worker, Id_User, (ulong)69, "", control.uid.ToString(), "");
                    return null;
                } else {
                    worker.Add("Deleting a email report", lang.translate("Error", "en-us") + ". " + worker.Error, control.uid.ToString());
                    return worker.Error;
                }
            } catch (Exception ex) {
                worker.Add("Deleting a email report", "Error!", ex.Message);//в лог базы
                worker.AddError(string.Format("Delete email report({0})", control.uid.ToString()), ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Follows the same rule as DeleteEmailReport: a user id of 0 skips the edit-rights check.
        /// </summary>
        public static string CreateEmailReport(FMWork worker, ulong Id_User, EmailReport control, string lng)
        {
            try {
                worker.Add("Creating a email report", "Request to create");

                // если контрол на создание выполняет пользователь, надо проверить права пользователя
                if (Id_User != 0) {
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Creating a email report", lang.translate("PermissionsNotEnough", "en-us"));
                        return lang.translate("PermissionsNotEnough", lng);
                    }
                }

                // Success is judged by control.uid being non-zero after create, not by the
                // returned string. Success gives "Ok" and an action-log entry. Failure hands
                // create's own result back to the caller.
                string result = control.create(worker);
                if (control.uid != 0) {
                    worker.Add("Creating a email report", "Email report created");
                    BaseManager.UserActionLog(worker, Id_User, (ulong)67, "", "", "");
                    return "Ok";
                } else {
                    worker.Add("Creating a email report", lang.translate("Error", "en-us") + ". " + worker.Error);
                    return result;
                }
            } catch (Exception ex) {
                worker.Add("Creating a email report", "Error!", ex.Message);//в лог базы
                worker.AddError(string.Format("CreateEmailReport({0})", control.ToString()), ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Follows the same permission rule as the create and delete methods: a user id of 0 skips
        /// the edit-rights check.
        /// </summary>
        public static string ChangeEmailReport(FMWork worker, ulong Id_User, EmailReport control, string lng)
        {
            try {
                worker.Add("Changing a email report", "Request to change");

                // если контрол на изменение выполняет пользователь, надо проверить права пользователя
                if (Id_User != 0) {
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Changing a email report", lang.translate("PermissionsNotEnough", "en-us"));
                        return lang.translate("PermissionsNotEnough", lng);
                    }
                }

                // As in CreateEmailReport, the outcome is read from control.uid and not from
                // update's string. A control whose uid is 0 therefore counts as a failure even if
                // update reported nothing.
                string result = control.update(worker);
                if (control.uid != 0) {
                    worker.Add("Changing a email report", "Email report changed");
                    BaseManager.UserActionLog(worker, Id_User, (ulong)68, "", "", "");
                    return "Ok";
                } else {
                    worker.Add("Changing a email report", lang.translate("Error", "en-us") + ". " + worker.Error);
                    return result;
                }
            } catch (Exception ex) {
                worker.Add("Changing a email report", "Error!", ex.Message);//в лог базы
                worker.AddError(string.Format("ChangeEmailReport({0})", control.ToString()), ex);
                return ex.Message;
            }
        }


        /// <summary>
        /// Passes every argument straight to FuelDistributionReport.getReport. The optional flags
        /// default to false.
        /// </summary>
        public static Structure getFuelDistributionReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, bool diff_chart = false, bool speed_chart = false, bool ign_chart = false, bool group_by_sensors = false, bool controlRecieveFuel = false, bool showSensorInfo = false)
        {
            return FuelDistributionReport.getReport(worker, start, stop, obj_uid, sess, report, OM, diff_chart, speed_chart, ign_chart, group_by_sensors, controlRecieveFuel, showSensorInfo);
        }
        /// <summary>
        /// Passes every argument straight to WeightReport.getReport.
        /// </summary>
        public static Structure getWeightReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, bool show_chart, bool group_by_day, Structure report, ObjectsManager OM)
        {
            return WeightReport.getReport(worker, start, stop, obj_uid, sess, show_chart, group_by_day, report, OM);
        }


        /// <summary>
        /// Passes every argument straight to TahoReport.getReport.
        /// </summary>
        public static Structure getTahoReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM)
        {
            return TahoReport.getReport(worker, start, stop, obj_uid, sess, report, OM);
        }
        /// <summary>
        /// метод возвращает uid-ы объектов с тахографами
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="user_group"></param>
        /// <returns></returns>
        public static List<ulong> getOidsTahographs(FMWork worker, ulong user_group)
        {
            // The result is the intersection of the objects visible to the user group and the
            // objects whose protocol name matches the tachograph pattern. An empty list comes back
            // when nothing is visible, when nothing matches, or when the query throws. In every
            // case the return is a list, never null.
            List<ulong> list = new List<ulong>();
            List<ulong> objs = getVisibleObjects(worker, user_group);
            if (objs == null || objs.Count == 0) return list;
            try {
                List<string> UIds = worker.SelectList(new List<string>() { "f_objects", "f_protocols" }, "f_objects.object_id",
                    "f_protocols.protocol_name like %111 taho% and f_objects.protocol_id=f_protocols.protocol_id", true, "");

                if (UIds == null || UIds.Count == 0) return list;
                // Each matched id is parsed from its string form and kept only if it is in the
                // visible set. For example, visible [3,8] and matched ["8","12"] give [8].
                foreach (string uid in UIds) if (objs.Contains(Convert.ToUInt64(uid))) list.Add(Convert.ToUInt64(uid));

            } catch (Exception ex) {
                worker.Add("getOidsTahographs", "Error!", ex.Message);
            }
            return list;
        }
        /// <summary>
        /// отчет тахографа по водителю
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="driver"></param>
        /// <param name="sess"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        public static Structure getTahoDriverReport(FMWork worker, DateTime start, DateTime stop, fmDriver driver, fmSession sess, Structure report)
        {
            // Passes every argument straight to TahoDriverReport.getReport.
            return TahoDriverReport.getReport(worker, start, stop, driver, sess, report);
        }
        /// <summary>
        /// водители, видные по группе пользователя
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="id_group_user"></param>
        /// <returns></returns>
        public static List<fmDriver> getVisibleDrivers(FMWork worker, ulong id_group_user)
        {
            // The permission type of the group decides the scope. Admin_Server reads every driver,
            // Admin_Company reads its own company's drivers, and Custom, Dealer, User_Exp and
            // Operator read the drivers of the companies assigned to the group. Any other type
            // leaves dt as an empty table, so the result is an empty list. An exception gives
            // null.
            try {
                List<fmDriver> list = new List<fmDriver>();
                var pac = FMUsers.fmPermissAndCompany.LoadByGroupsUserId(worker, id_group_user);
                DataTable dt = new DataTable();
                if (pac.Permiss.Type == fmPermisType.Admin_Server) {
                    dt = worker.SelectTable("f_drivers", false, "");
                }
                if (pac.Permiss.Type == fmPermisType.Admin_Company) {
                    dt = worker.SelectTable("f_drivers", "company_id=" + pac.Company.Uid, false, "");
                }
                if (pac.Permiss.Type == fmPermisType.Custom || pac.Permiss.Type == fmPermisType.Dealer || pac.Permiss.Type == fmPermisType.User_Exp
                                        || pac.Permiss.Type == fmPermisType.Operator) {
                    List<ulong> companies = getCompanyIDsByCustom(worker, id_group_user);
                    if (companies.Count == 0) return list;
                    // Up to 200 companies are joined into one OR filter; for example [5,7] gives
                    // "company_id=5 or company_id=7". With more companies the whole table is read
                    // and filtered in memory instead.
                    if (companies.Count <= 200) {
                        string where = "";
                        for (int i = 0; i < companies.Count; i++) {
                            if (where == "") where = "company_id=" + companies[i];
                            else where += " or company_id=" + companies[i];
                        }
                        dt = worker.SelectTable("f_drivers", where, false, "");
                    } else {
                        DataTable t = worker.SelectTable("f_drivers", false, "");
                        if (t == null) return list;

                        // Copy keeps the table schema. The rows are cleared so that only rows
                        // whose company_id is in the list are imported back.
                        dt = t.Copy();
                        dt.Rows.Clear();

                        foreach (DataRow dr in t.Rows) {
                            if (!companies.Contains(Convert.ToUInt64(dr["company_id"]))) continue;
                            dt.ImportRow(dr);
                        }
                    }
                }
                // Each remaining row becomes one fmDriver through Parse, in table order.
                foreach (DataRow dr in dt.Rows) {
                    fmDriver drv = new fmDriver();
                    drv.Parse(dr);
                    list.Add(drv);
                }
                return list;
            } catch (Exception ex) {
                worker.AddError("getVisibleDrivers in WebStatic.cs", ex);
                return null;
            }
        }
        /// <summary>
        /// возвращает список доступных событий
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="id_group_user"></param>
        /// <returns></returns>
        public static List<fmEvent> getVisibleEvents(FMWork worker, ulong id_group_user)
        {
            // Same scope rules as getVisibleDrivers, applied to f_events: the full table, one
            // company, or the group's company list. Other permission types give an empty list, and
            // an exception gives null.
            try {
                List<fmEvent> list = new List<fmEvent>();
                var pac = FMUsers.fmPermissAndCompany.LoadByGroupsUserId(worker, id_group_user);
                DataTable dt = new DataTable();
                if (pac.Permiss.Type == fmPermisType.Admin_Server) {
                    dt = worker.SelectTable("f_events", false, "");
                }
                if (pac.Permiss.Type == fmPermisType.Admin_Company) {
                    dt = worker.SelectTable("f_events", "company_id=" + pac.Company.Uid, false, "");
                }
                if (pac.Permiss.Type == fmPermisType.Custom || pac.Permiss.Type == fmPermisType.Dealer || pac.Permiss.Type == fmPermisType.User_Exp
                                        || pac.Permiss.Type == fmPermisType.Operator) {
                    List<ulong> companies = getCompanyIDsByCustom(worker, id_group_user);
                    if (companies.Count == 0) return list;
                    // Same split as for drivers. Up to 200 companies are put in an OR filter in
                    // the query; beyond that the whole table is filtered in memory by company_id.
                    if (companies.Count <= 200) {
                        string where = "";
                        for (int i = 0; i < companies.Count; i++) {
                            if (where == "") where = "company_id=" + companies[i];
                            else where += " or company_id=" + companies[i];
                        }
                        dt = worker.SelectTable("f_events", where, false, "");
                    } else {
                        DataTable t = worker.SelectTable("f_events", false, "");
                        if (t == null) return list;

                        dt = t.Copy();
                        dt.Rows.Clear();

                        foreach (DataRow dr in t.Rows) {
                            if (!companies.Contains(Convert.ToUInt64(dr["company_id"]))) continue;
                            dt.ImportRow(dr);
                        }
                    }
                }
                foreach (DataRow dr in dt.Rows) {
                    // Each row is parsed with a null third argument and true as the fourth
                    // argument.
                    fmEvent evnt = fmEvent.Parse(worker, dr, null, true);
                    list.Add(evnt);
                }
                return list;
            } catch (Exception ex) {
                worker.AddError("getVisibleEvents in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Same permission-based scope as for drivers and events, applied to f_geozones_control.
        /// Other permission types give an empty list, and an exception gives null.
        /// </summary>
        public static List<fmGeoZoneControl> getVisibleGeozonesControls(FMWork worker, ulong id_group_user)
        {
            try {
                List<fmGeoZoneControl> list = new List<fmGeoZoneControl>();
                var pac = fmPermissAndCompany.LoadByGroupsUserId(worker, id_group_user);
                DataTable dt = new DataTable();
                if (pac.Permiss.Type == fmPermisType.Admin_Server) {
                    dt = worker.SelectTable("f_geozones_control", false, "");
                }
                if (pac.Permiss.Type == fmPermisType.Admin_Company) {
                    dt = worker.SelectTable("f_geozones_control", "company_id=" + pac.Company.Uid, false, "");
                }
                if (pac.Permiss.Type == fmPermisType.Custom || pac.Permiss.Type == fmPermisType.Dealer || pac.Permiss.Type == fmPermisType.User_Exp
                                        || pac.Permiss.Type == fmPermisType.Operator) {
                    List<ulong> companies = getCompanyIDsByCustom(worker, id_group_user);
                    if (companies.Count == 0) return list;
                    // Up to 200 companies go into an OR filter; more are handled by reading the
                    // whole table and filtering rows in memory.
                    if (companies.Count <= 200) {
                        string where = "";
                        for (int i = 0; i < companies.Count; i++) {
                            if (where == "") where = "company_id=" + companies[i];
                            else where += " or company_id=" + companies[i];
                        }
                        dt = worker.SelectTable("f_geozones_control", where, false, "");
                    } else {
                        DataTable t = worker.SelectTable("f_geozones_control", false, "");
                        if (t == null) return list;

                        dt = t.Copy();
                        dt.Rows.Clear();

                        foreach (DataRow dr in t.Rows) {
                            if (!companies.Contains(Convert.ToUInt64(dr["company_id"]))) continue;
                            dt.ImportRow(dr);
                        }
                    }
                }
                foreach (DataRow dr in dt.Rows) {
                    fmGeoZoneControl evnt = fmGeoZoneControl.Parse(worker, dr);
                    list.Add(evnt);
                }
                return list;
            } catch (Exception ex) {
                worker.AddError("getVisibleGeozonesControls in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// метод возвращате формированный список полей отчета по RNIS-у
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="uids"></param>
        /// <returns></returns>
        public static List<RnisObject> getObjectsByListId(FMWork worker, List<ulong> uids, string dopWhere)
        {
            // Only objects that have an owner, a group and both the state_number and invent_code
            // properties come back from the join. Objects missing any of them are absent from the
            // result.
            List<RnisObject> list = new List<RnisObject>();
            try {
                string where = "";
                // dopWhere is appended with a leading " and " and joins the fixed conditions as
                // written.
                if (!string.IsNullOrEmpty(dopWhere)) where = " and " + dopWhere;

                DataTable allData = worker.SelectTable(
                    new List<string>() { "f_objects as o", "f_rnis_balansowner as b", "f_groups as g", "f_properties as p1", "f_properties as p2" },
                    new List<string>() { "o.*", "b.name", "g.group_name", "p1.value as number", "p2.value as invent" },
                    "o.owner_uid=b.uid and g.group_id=o.group_id and p1.object_id=o.object_id and p1.key=state_number and p2.object_id=o.object_id and p2.key=invent_code" + where, false, "");
                // With a uid list, the output follows the order of uids. Each uid takes the first
                // row with that object_id, unknown uids are skipped and repeated uids give
                // repeated entries. For example, uids [9,2,9] with rows for 2 and 9 give 9,2,9. A
                // null list returns every row in query order.
                if (uids != null) {
                    for (int i = 0; i < uids.Count; i++) {
                        for (int j = 0; j < allData.Rows.Count; j++)
                            if (uids[i] == Convert.ToUInt64(allData.Rows[j]["object_id"])) {
                                list.Add(new RnisObject(allData.Rows[j]));
                                break;
                            }
                    }
                } else {
                    for (int j = 0; j < allData.Rows.Count; j++) list.Add(new RnisObject(allData.Rows[j]));
                }
                return list;
            } catch (Exception ex) {
                worker.AddError("getObjectsByListId in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// A district or balanceowner of 0 applies no filter for that field. The query counts
        /// objects per owner_uid into cnt, and the owners are ordered by name.
        /// </summary>
        public static List<RnisContract> getContractsByDistrict(FMWork worker, ulong subsystem, ulong district, ulong balanceowner, int typeDoc)
        {
            List<RnisContract> list = new List<RnisContract>();
            try {
                string where = "";
                if (district != 0) where = " and b.distr_uid=" + district;
                if (balanceowner != 0) where += " and b.uid=" + balanceowner;
                DataTable allData = worker.SelectTable(
                    new List<string>() { "f_objects as o", "f_rnis_balansowner as b" },
                    new List<string>() { "b.uid", "b.name", "owner_uid as cnt" },
                    new List<fmFunctionDB> { 0, 0, fmFunctionDB.Count },
                    "o.owner_uid=b.uid" + where, "owner_uid", "b.name", true, false, "");

                // When a subsystem group is given, each owner's cnt is replaced by the number of
                // its objects in that group. For example, owners_obj ["4","4","9"] gives counts
                // 4→2 and 9→1. Every other owner is set to 0.
                if (subsystem != 0) {//если необходимо отсортировать по кол-ву объектов выбранной подсистемы для формируемого документа
                    List<string> owners_obj = worker.SelectList("f_objects", "owner_uid", "group_id=" + subsystem, false, "");
                    //для каждого документа получение балансодержателя
                    Dictionary<string, int> cnt_owner_obj = new Dictionary<string, int>();
                    for (int j = 0; j < owners_obj.Count; j++)//подсчитывание кол-ва кажд структурного подразделения в группе
                        if (cnt_owner_obj.ContainsKey(owners_obj[j]))
                            cnt_owner_obj[owners_obj[j]]++;
                        else
                            cnt_owner_obj.Add(owners_obj[j], 1);
                    //теперь необходимо в таблице заменить cnt на значение из словаря
                    for (int i = 0; i < allData.Rows.Count; i++) {
                        if (cnt_owner_obj.ContainsKey(allData.Rows[i]["uid"].ToString()))
                            allData.Rows[i]["cnt"] = cnt_owner_obj[allData.Rows[i]["uid"].ToString()];
                        else allData.Rows[i]["cnt"] = "0";
                    }
                }

                //получение всех необходимых файлов
                DataTable all_files = worker.SelectTable(
                    new List<string>() { "f_rnis_balansowner as b", "f_rnis_files as f" },
                    new List<string>() { "b.uid", "f.doc_name", "f.file_name", "f.file_path", "f.uid as file_id", "f.doc_end_date" }, "b.uid=f.owner_uid and f.owner_type=" + (int)documentOwnerType.balans + " and doc_type=" + typeDoc, false, "");
                // Each owner row is paired with every file row of the requested document type that
                // belongs to it. An owner with two such files gives two contracts, and an owner
                // with none gives one contract with a null file.
                for (int i = 0; i < allData.Rows.Count; i++) {
                    bool exist = false;
                    for (int j = 0; j < all_files.Rows.Count; j++)
                        if (allData.Rows[i]["uid"].ToString() == all_files.Rows[j]["uid"].ToString()) {
                            list.Add(new RnisContract(allData.Rows[i], all_files.Rows[j]));
                            exist = true;
                        }
                    if (!exist) list.Add(new RnisContract(allData.Rows[i], null));
                }

                return list;
            } catch (Exception ex) {
                worker.AddError("getContractsByDistrict in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Each visible object is read with its own row query and filled into one
        /// terminalPacketsInfo. An empty list comes back when no objects are visible, and null when
        /// anything throws.
        /// </summary>
        public static List<terminalPacketsInfo> getTerminalsPackectsInfo(FMWork worker, ulong user_group_id)
        {
            List<terminalPacketsInfo> list = new List<terminalPacketsInfo>();
            try {
                List<ulong> obj_uids = getVisibleObjects(worker, user_group_id);
                if (obj_uids == null || obj_uids.Count == 0) return list;

                // Both tables are passed by ref to every fillInfo call in the loop, so anything
                // fillInfo stores in them for one object is visible when the next object is
                // filled.
                Hashtable ht_s = new Hashtable();
                Hashtable objs_protocols = new Hashtable();

                foreach (ulong uid in obj_uids) {
                    terminalPacketsInfo t_p_i = new terminalPacketsInfo();
                    DataRow objRow = worker.SelectRow("f_objects", "object_id=" + uid, "");
                    t_p_i.fillInfo(objRow, ref ht_s, ref objs_protocols, worker);
                    list.Add(t_p_i);
                }
                // The ascending sort followed by Reverse gives descending avg_packs_min. For
                // example, 3,10,7 becomes 10,7,3. Objects with equal values come out in the
                // reverse of their input order.
                list = list.OrderBy(x => x.avg_packs_min).ToList<terminalPacketsInfo>();//сортировка по возрастанию
                list.Reverse();//переворот

            } catch (Exception ex) {
                worker.AddError("getTerminalsPackectsInfo in WebStatic.cs", ex);
                return null;
            }
            return list;
        }

        /// <summary>
        /// The scope is taken from the user, not the group. Admin_Server and the three RNIS roles
        /// get every route. Admin_Company gets its company's routes. Custom, Dealer, User_Exp,
        /// Operator and RNIS_user get the routes of their group's companies. Any other type gets
        /// null, which differs from the empty list given when there are no companies.
        /// </summary>
        public static List<fmRoute> getVisibleRoutesList(FMWork worker, ulong user_id)
        {
            try {
                List<fmRoute> list = new List<fmRoute>();
                var pac = fmPermissAndCompany.LoadByUserId(worker, user_id);
                if (pac.Permiss.Type == fmPermisType.Admin_Server || pac.Permiss.Type == fmPermisType.RNIS_analithic || pac.Permiss.Type == fmPermisType.RNIS_chiefe
                    || pac.Permiss.Type == fmPermisType.RNIS_operator) return fmRoute.LoadAll(worker);
                if (pac.Permiss.Type == fmPermisType.Admin_Company) {
                    DataTable dt = worker.SelectTable("f_routes", "company_id=" + getCompanyIdByUserId(worker, user_id), false, "");
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        fmRoute r = fmRoute.Parse(worker, dt.Rows[i]);
                        if (r != null)
                            list.Add(r);
                    }
                    return list;
                }
                if (pac.Permiss.Type == fmPermisType.Custom || pac.Permiss.Type == fmPermisType.Dealer || pac.Permiss.Type == fmPermisType.User_Exp
                                     || pac.Permiss.Type == fmPermisType.Operator || pac.Permiss.Type == fmPermisType.RNIS_user) {
                    List<ulong> companies = getCompanyIDsByCustom(worker, getUserGroupIdByUserId(worker, user_id, ""));
                    if (companies.Count == 0) return list;
                    string where = string.Empty;
                    for (int i = 0; i < companies.Count; i++) {
                        if (string.IsNullOrEmpty(where)) where = "company_id=" + companies[i];
                        else where += " or company_id=" + companies[i];
                    }
                    DataTable dt = worker.SelectTable("f_routes", where, false, "");
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        fmRoute r = fmRoute.Parse(worker, dt.Rows[i]);
                        if (r != null)
                            list.Add(r);
                    }
                    return list;
                }
                return null;
            } catch (Exception ex) {
                worker.AddError("getVisibleRoutesList() in WebStatic.cs", ex);
                return null;
            }
        }
        /// <summary>
        /// Маршруты, назначенные объекту (f_routes_obj)
        /// </summary>
        public static List<fmRoute> getRoutesByObjectId(FMWork worker, ulong object_id)
        {
            List<fmRoute> list = new List<fmRoute>();
            try {
                // Each assigned route_id is loaded one by one, and routes that fail to load as
                // null are left out. If an exception occurs, the routes loaded before it are still
                // returned.
                List<string> ids = worker.SelectList("f_routes_obj", "route_id", "object_id=" + object_id, true, "");
                for (int i = 0; i < ids.Count; i++) {
                    fmRoute r = fmRoute.Load(worker, Convert.ToUInt64(ids[i]));
                    if (r != null)
                        list.Add(r);
                }
            } catch (Exception ex) {
                worker.AddError("getRoutesByObjectId() in WebStatic.cs", ex);
            }
            return list;
        }
        /// <summary>
        /// Маршруты компании
        /// </summary>
        public static List<fmRoute> getRoutesList(FMWork worker, ulong current_company)
        {
            try {
                List<fmRoute> list = new List<fmRoute>();
                // Rows that fail to parse are skipped. A database or parse exception is logged and
                // gives null.
                DataTable dt = worker.SelectTable("f_routes", "company_id=" + current_company, false, "");
                for (int i = 0; i < dt.Rows.Count; i++) {
                    fmRoute r = fmRoute.Parse(worker, dt.Rows[i]);
                    if (r != null)
                        list.Add(r);
                }
                return list;
            } catch (Exception ex) {
                worker.AddError("getRoutesList() in WebStatic.cs", ex);
                return null;
            }
        }
        /// <summary>
        /// Удаление шаблона репортов
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="Id_User"></param>
        /// <param name="templ_id"></param>
        /// <returns></returns>
        public static string DeleteReportTemplate(FMWork worker, ulong Id_User, ulong templ_id)
        {
            // The email-report methods return translated text, but this method returns fixed keys:
            // "PermissionsNotEnough", "Ok" or "ErrorReportTemplateNotDelete". Translating them is
            // left to the caller. A user id of 0 skips the edit-rights check.
            try {
                worker.Add("Deleting a report template", "Request to delete", "id=" + templ_id);
                // если контрол на удаление выполняет пользователь, надо проверить права пользователя
                if (Id_User != 0) {
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Deleting a report template", lang.translate("PermissionsNotEnough", "en-us"), "id=" + templ_id);
                        return "PermissionsNotEnough";
                    }
                }
                // An empty or null result from reportTemplate.delete means success. Any other text
                // counts as failure, and the log entry shows the worker's Error text with it.
                string test = reportTemplate.delete(worker, templ_id);
                if (string.IsNullOrEmpty(test)) {
                    worker.Add("Deleting a report template", "Report template deleted", "id=" + templ_id);
                    BaseManager.UserActionLog(worker, Id_User, (ulong)83, "", "id=" + templ_id, "");
                    return "Ok";
                } else {
                    worker.Add("Deleting a report template", lang.translate("ErrorReportTemplateNotDelete", "en-us") + ". " + worker.Error, "id=" + templ_id);
                    return "ErrorReportTemplateNotDelete";
                }
            } catch (Exception ex) {
                worker.Add("Deleting a report template", "Error!", ex.Message);//в лог базы
                worker.AddError(string.Format("DeleteReportTemplate({0})", "id=" + templ_id), ex);
                return "ErrorReportTemplateNotDelete";
            }
        }
        /// <summary>
        /// Проверка, разрешен ли отчет по данному проекту.
        /// обратные tag
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="id_group_user"></param>
        /// <param name="rep_type"></param>
        /// <returns></returns>
        public static bool isAllowedReport(FMWork worker, ulong id_group_user, string rep_type)
        {
            // ВАЖНО! если запрашивается ФМ системный отчет, то надо проверить, имеет ли группа пользователя огранияения на просмотра.
            if (rep_type == "system") {
                // The system report is allowed only to Admin_Server groups. Every other group is
                // refused before the stored list is read.
                if (!IsAdminServer(worker, id_group_user)) return false;
            }
            List<string> list = getUsersGroupsReports(worker, id_group_user);
            // The stored list holds denied ids, so a match means the report is not allowed. For
            // example, if the list holds "fuel", then "fuel" returns false and "weight" returns
            // true.
            if (list.Contains(rep_type)) return false;
            return true;
        }



    }
}
