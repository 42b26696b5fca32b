/*
 * Static helpers for the web layer. They decide whether a user group may edit geozones,
 * references, the object tree or companies, and they load geozones, zone controls, speed limits
 * and object ids for a user, a company, a group or an object. The edit checks first grant or
 * refuse a fixed set of permission types, and then look for a specific action id among the rows of
 * f_users_actions. Every loader reads through the same FMWork instance and logs failures with
 * worker.AddError. On failure a loader returns null, false, an empty string or an empty list,
 * depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORTALIN.Base;
using static NORTALIN.FMUsers;
using System.Web;
using System.Security.Cryptography;
using NORTALIN.Billing;
using NORTALIN.geoZones;
using NORTALIN.SpeedLimit;


namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        /// <summary>
        /// Загрузка всех зон тревог для объекта
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="oid">идентификатор объекта мониторинга</param>
        /// <param name="lng">идентификтор языка</param>
        public static List<OIdynamic> getZOI(FMWork worker, ulong oid, string lng)
        {
            // The list is created before the try, so an exception part way through still returns
            // the zones loaded up to that point instead of null.
            List<OIdynamic> l = new List<OIdynamic>();
            try
            {
                // Gets the zone ids linked to the object. A null result means nothing to load and
                // gives an empty list.
                List<string> zois = worker.SelectList("f_z_i", "zid", "oid=" + oid.ToString());
                if (zois == null) return l;
                foreach (string z in zois)
                {
                    // Convert.ToUInt64 throws on an id that is not numeric. The catch then ends
                    // the loop and keeps the zones already added. A null from the loader is
                    // skipped.
                    OIdynamic o = OIdynamic.getAlarmZoneOIdinamic(worker, Convert.ToUInt64(z), lng);
                    if (o != null) l.Add(o);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getZOI in WebStatic.cs", ex);
            }
            return l;
        }

       
       
        /// <summary>
        /// Есть ли права на редактирование геозон
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="user_group_id">настоящая группа пользователя</param>
        public static bool IsEditGeozone(FMWork worker, ulong user_group_id)
        {
            try
            {
                // If the lookup returns null, reading per.Type throws and the catch returns false.
                fmPermissionsClass per = getPermissionByGroupId(worker, user_group_id);
                // These four types may always edit geozones, whatever actions are stored for them.
                if (per.Type == fmPermisType.Admin_Server
                || per.Type == fmPermisType.Admin_Company
                || per.Type == fmPermisType.User_Exp
                || per.Type == fmPermisType.Dealer)
                    return true;
                
                else if(isRNIS)
                    return true;

                else if (per.Type == fmPermisType.Operator)
                    return false;                
                else
                {
                    // Any other type is granted only when its permission has action id "4". The
                    // comparison is an exact string match against the stored values.
                    List<string> idActionsDb = worker.SelectList("f_users_actions", "users_actions_base_id", "users_permissions_id=" + per.Uid);

                    for (int index = 0; index < idActionsDb.Count; index++)
                        if (idActionsDb[index] == "4") return true;
                    return false;
                }

            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsEditGeozone(id_user_group: {0})", user_group_id), ex);
                return false;
            }
        }

        /// <summary>
        /// Есть ли права на редактирование справочников
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="user_group_id">настоящая группа пользователя</param>
        public static bool IsEditReferences(FMWork worker, ulong user_group_id)
        {
            try
            {
                fmPermissionsClass per = getPermissionByGroupId(worker, user_group_id);

                // The same four types are granted first, as in IsEditGeozone.
                if (per.Type == fmPermisType.Admin_Server
                    || per.Type == fmPermisType.Admin_Company
                    || per.Type == fmPermisType.User_Exp
                    || per.Type == fmPermisType.Dealer)
                    return true;


                // Operator is refused before the RNIS check. All four RNIS types are then granted,
                // unlike in IsEditTree, where they are refused.
                if (per.Type == fmPermisType.Operator)
                    return false;

                if (per.Type == fmPermisType.RNIS_analithic
                    || per.Type == fmPermisType.RNIS_chiefe
                    || per.Type == fmPermisType.RNIS_operator
                    || per.Type == fmPermisType.RNIS_user)
                    return true;

                else
                {

                    // Remaining types need action id "5" in f_users_actions.
                    List<string> idActionsDb = worker.SelectList("f_users_actions", "users_actions_base_id", "users_permissions_id=" + per.Uid);
                    for (int index = 0; index < idActionsDb.Count; index++) if (idActionsDb[index] == "5") return true;
                    return false;
                }

            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsEditReferences(id_user_group: {0})", user_group_id), ex);
                return false;
            }
        }

        /// <summary>
        /// Shared check behind IsEditTreeGrp and IsEditTreeObj. index is the action id to look for,
        /// compared as a string. transId is passed to both the permission lookup and the action
        /// query.
        /// </summary>
        private static bool IsEditTree(FMWork worker, ulong user_group_id, string index, string transId="")
        {
            try
            {

                fmPermissionsClass per = getPermissionByGroupId(worker, user_group_id, transId);
                // Any error, including a null permission, is caught and logged, and the method
                // returns false.
                if (per.Type == fmPermisType.Admin_Company
                    || per.Type == fmPermisType.Admin_Server
                    || per.Type == fmPermisType.User_Exp
                    || per.Type == fmPermisType.Dealer)
                    return true;

                if (per.Type == fmPermisType.Operator)
                    return false;

                // RNIS types are refused here, even though IsEditReferences grants them.
                if (per.Type == fmPermisType.RNIS_analithic
                    || per.Type == fmPermisType.RNIS_chiefe
                    || per.Type == fmPermisType.RNIS_operator
                    || per.Type == fmPermisType.RNIS_user)
                    return false;

                else
                {
                    // Only the Custom type and any other type not listed above reach this action
                    // lookup.
                    List<string> idActionsDb = worker.SelectList("f_users_actions", "users_actions_base_id", "users_permissions_id=" + per.Uid, false, transId);

                    for (int i = 0; i < idActionsDb.Count; i++)
                        if (idActionsDb[i] == index) return true;

                    return false;
                }
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsEditTreeObject({0})", user_group_id), ex);
                return false;
            }
        }
        /// <summary>
        /// Group tree editing uses action id "1".
        /// </summary>
        public static bool IsEditTreeGrp(FMWork worker, ulong user_group_id, string transId = "")
        {
            return IsEditTree(worker, user_group_id, "1", transId);
        }
        /// <summary>
        /// Object tree editing uses action id "2".
        /// </summary>
        public static bool IsEditTreeObj(FMWork worker, ulong user_group_id, string transId = "")
        {
            return IsEditTree(worker, user_group_id, "2",transId);
        }
        /// <summary>
        /// Both outputs start at DateTime.MinValue, so a missing value or one that cannot be parsed
        /// leaves MinValue. This method has no try, so errors from the database calls reach the
        /// caller.
        /// </summary>
        public static void getLastPacketTimes(FMWork worker, ulong oid,
            out DateTime pktTime, out DateTime srvTime)
        {
            pktTime = DateTime.MinValue;
            srvTime = DateTime.MinValue;
            // получаем данные
            string pkt_time_str = worker.SelectField("f_d_" + oid.ToString(),
                "p_time", fmFunctionDB.MAX, "");
            if (pkt_time_str != null)
            {
                // TryParse uses the current culture. On failure the value is set to MinValue
                // explicitly.
                if (!DateTime.TryParse(pkt_time_str,
                     out pktTime))
                {
                    pktTime = DateTime.MinValue;
                }
            }
            // получаем данные
            DataRow dr = worker.SelectRow("f_d_" + oid.ToString(),
                "id", false, "");
            if (dr != null)
            {
                string srv_time_str = dr["s_time"].ToString();
                if (!DateTime.TryParse(srv_time_str,
                     out srvTime))
                {
                    srvTime = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Loads every row of f_geozones_control with no company filter. It returns null on error,
        /// so callers can tell a failure from an empty table.
        /// </summary>
        public static List<fmGeoZoneControl> getGeoZonesControlAll(FMWork worker)
        {
            try
            {
                List<fmGeoZoneControl> lst_res = new List<fmGeoZoneControl>();

                // If SelectTable returns null, reading Rows throws and the method returns null.
                DataTable dt = worker.SelectTable("f_geozones_control", false, "");


                for (int dtIndex = 0; dtIndex < dt.Rows.Count; dtIndex++)
                    lst_res.Add(fmGeoZoneControl.Parse(worker, dt.Rows[dtIndex]));

                return lst_res;
            }
            catch (Exception ex)
            {
                worker.AddError("getGeozonesControlAll() in WebStatic.cs", ex);
                return null;
            }
        }
        /// <summary>
        /// Same parsing as getGeoZonesControlAll, limited to one company, with "name" passed to
        /// SelectTable.
        /// </summary>
        public static List<fmGeoZoneControl> getGeoZonesControlList(FMWork worker, ulong current_company)
        {
            try
            {
                List<fmGeoZoneControl> lst_res = new List<fmGeoZoneControl>();

                DataTable dt = worker.SelectTable("f_geozones_control", "company_id=" + current_company, "name", true, false, "");


                for (int dtIndex = 0; dtIndex < dt.Rows.Count; dtIndex++)
                    lst_res.Add(fmGeoZoneControl.Parse(worker, dt.Rows[dtIndex]));

                return lst_res;
            }
            catch (Exception ex)
            {
                worker.AddError("getGeoZonesControlList() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// The table name comes from fmFuelingZoneControl.table_name, not a literal. Otherwise this
        /// follows the same pattern as the geozone control list.
        /// </summary>
        public static List<fmFuelingZoneControl> getFuelingZonesControlList(FMWork worker, ulong current_company)
        {
            try
            {
                List<fmFuelingZoneControl> lst_res = new List<fmFuelingZoneControl>();
                 
                DataTable dt = worker.SelectTable(fmFuelingZoneControl.table_name, "company_id=" + current_company, "name", true, false, "");


                for (int dtIndex = 0; dtIndex < dt.Rows.Count; dtIndex++)
                    lst_res.Add(fmFuelingZoneControl.Parse(worker, dt.Rows[dtIndex]));

                return lst_res;
            }
            catch (Exception ex)
            {
                worker.AddError("getFuelingZonesControlList() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Company-scoped speed limits, built with fmSpeedLimit.Parse. It returns null on error.
        /// </summary>
        public static List<fmSpeedLimit> getSpeedLimitList(FMWork worker, ulong current_company)
        {
            try
            {
                List<fmSpeedLimit> lst_res = new List<fmSpeedLimit>();

                DataTable dt = worker.SelectTable("f_speed_limit", "company_id=" + current_company, "name", true, false, "");


                for (int dtIndex = 0; dtIndex < dt.Rows.Count; dtIndex++)
                    lst_res.Add(fmSpeedLimit.Parse(worker, dt.Rows[dtIndex]));

                return lst_res;
            }
            catch (Exception ex)
            {
                worker.AddError("getSpeedLimitList() in WebStatic.cs", ex);
                return null;
            }
        }


        /// <summary>
        /// Works in two steps: first the speed limit ids linked to the object, then the matching
        /// speed limit rows. Unlike its siblings, it returns an empty list on error rather than
        /// null.
        /// </summary>
        public static List<fmSpeedLimit> getSpeedLimitListByObject(FMWork worker, ulong obj_uid)
        {
            try
            {
                List<fmSpeedLimit> lst_res = new List<fmSpeedLimit>();

                List<string> data = worker.SelectList("f_speed_limit_obj", "speed_limit_id", "object_id=" + obj_uid.ToString(),true);

                // Returning early here means the IN clause below is never built from an empty id
                // list.
                if (data == null || data.Count == 0) return lst_res;

                // получение данных
                string strLicParam1 = "";
                // Joins the ids with commas. For example, ids 3, 8 and 12 give "3,8,12", and the
                // filter becomes "speed_limit_id in(3,8,12)".
                foreach (string s in data)
                {
                    if (strLicParam1 == "")
                        strLicParam1 = s;
                    else
                        strLicParam1 = strLicParam1 + "," + s;
                }


                // This query gets no ordering argument, so the sort is done in memory below.
                DataTable dt = worker.SelectTable("f_speed_limit",
                    "speed_limit_id in(" + strLicParam1 + ")",false,"");


                for (int dtIndex = 0; dtIndex < dt.Rows.Count; dtIndex++)
                    lst_res.Add(fmSpeedLimit.Parse(worker, dt.Rows[dtIndex]));



                // Sorts by Name only when there is more than one item to order.
                if (lst_res.Count > 1)
                    lst_res = lst_res.OrderBy(sm => sm.Name).ToList();

                return lst_res;
            }
            catch (Exception ex)
            {
                worker.AddError("getSpeedLimitListByObject() in WebStatic.cs", ex);
                return new List<fmSpeedLimit>();
            }
        }






        /// <summary>
        /// Возвращает список идентификторов объектов мониторинга в определённых группах
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="groups">нады группы</param>
        public static List<ulong> getObjectsIdByGroup(FMWork worker, List<Fgroup> groups)
        {
            // Compares ids as strings. The group ids are turned into text, and each f_objects
            // row's group_id is read as trimmed text and looked up in that list.
            try
            {
                List<ulong> lstObjectsId = new List<ulong>();
                string groupsId = string.Empty;
                List<string> lstStrGrp = new List<string>();
                // A null group list leaves lstStrGrp empty, so no object matches and the result is
                // an empty list.
                if (groups != null)
                {
                    for (int index = 0; index < groups.Count; index++)
                        lstStrGrp.Add(groups[index].group_id.ToString());
                }

                // Reads the whole f_objects table and filters it in memory rather than in the
                // query.
                DataTable dtObjects = worker.SelectTable("f_objects", false, "");
                if (dtObjects != null)
                {
                    //ищем объекты и выставляем флаг. Если в группе нет объектов - ищем а список объектов мониторинга
                    for (int index1 = 0; index1 < dtObjects.Rows.Count; index1++)
                    {
                        // Trim removes padding, so a stored group_id " 15" still matches group 15.
                        // A matching object_id that is not numeric makes Convert throw, and the
                        // method returns null.
                        if (lstStrGrp.Contains(dtObjects.Rows[index1]["group_id"].ToString().Trim()))
                            lstObjectsId.Add(Convert.ToUInt64(dtObjects.Rows[index1]["object_id"]));
                    }
                }
                return lstObjectsId;
            }
            catch (Exception ex)
            {
                worker.AddError("getObjectByGroup() in WebStatic.cs", ex);
                return null;
            }
        }


        /// <summary>
        /// Возвращает группу по её идентификатору
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="group_id">Идентификатор группы</param>
        public static Fgroup getGroupById(FMWork worker, ulong group_id)
        {
            try
            {
                // A missing row gives null. The same happens when the lookup throws.
                DataRow drGroup = worker.SelectRow("f_groups", "group_id=" + group_id, "");
                if (drGroup != null)
                    return new Fgroup(drGroup, true);
                return null;
            }
            catch (Exception ex)
            {
                worker.AddError("getGroupById() in WebStatic.cs", ex);
                return null;
            }
        }


        [Obsolete()]
        /// <summary>
        /// КАК ЭТО РАБОТАЕТ ПОКА НЕ ПОНЯТНО, НО КОРРЕКТНАЯ РАБОТА ЭТОЙ ФУНКЦИИ ТРЕБУЕТ ЧТОБЫ ВСЕ ОБЪЕКТЫ МОНИТОРИНГА
        /// ВСЕХ ПОЛЬЗОВАТЕЛЕЙ ИМЕЛИ РОДИТЕЛЬСКУЮ ГРУППУ ИЛИ БЫЛИ ТАККОВЫМИ
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="company_id">Идентификатор организации</param>
        public static List<ulong> getObjectsIdByCompanyId_Old_ForUpdate_12(FMWork worker, ulong company_id)
        {
            // Builds the group list from the company's group plus the groups returned by
            // makingGroups from the full group list, then collects the objects of those groups
            // through getObjectsIdByGroup.
            try
            {
                List<Fgroup> lstGroups = new List<Fgroup>();


                // The company's group id is resolved first, because both the single-group lookup
                // and the makingGroups call start from it.
                ulong groupWasId = getGroupIdCompany(worker, company_id);
                lstGroups.Add(getGroupById(worker, groupWasId));
                lstGroups.AddRange(makingGroups(worker, groupWasId, getGroupsAll(worker)));


                return getObjectsIdByGroup(worker, lstGroups);
            }
            catch (Exception ex)
            {
                worker.AddError("getObjectByCompanyId() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads object ids directly from the company_id column of f_objects. transId is passed
        /// through to SelectList.
        /// </summary>
        public static List<ulong> getObjectsIdByCompanyId(FMWork worker, ulong company_id, string transId = "")
        {
            try
            {
                List<string> dataList = worker.SelectList("f_objects", "object_id", "company_id=" + company_id.ToString(),false,transId);

                List<ulong> res = new List<ulong>();

                // A null list from SelectList makes the foreach throw, so the method returns null.
                // A value that is not numeric does the same.
                foreach (string data in dataList)
                    res.Add(Convert.ToUInt64(data));

                return res;
            }
            catch (Exception ex)
            {
                worker.AddError("getObjectByCompanyId() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Возвращает имя пользователя
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="user_id">Идентификатор пользователя</param>
        public static string getUserName(FMWork worker, ulong user_id)
        {
            // Gives an empty string both for an unknown user and after an error, so callers cannot
            // tell the two apart.
            string username = "";
            try
            {
                string result = worker.SelectField("f_users", "users_name", "users_id=" + user_id.ToString(), "");
                if (result != null)
                    username = result;
            }
            catch (Exception ex)
            {
                worker.AddError("getUserName() in WebStatic.cs", ex);
                return username;
            }
            return username;
        }

        /// <summary>
        /// Возвращает номер счёта
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="acc_id">Идентификатор счёта</param>
        public static string getAccountNumber(FMWork worker, ulong acc_id)
        {
            string account_number = "";
            try
            {
                // Looks up the account by uid. A missing account or an error both give an empty
                // string.
                string result = worker.SelectField("f_accounts", "number", "uid=" + acc_id.ToString(), "");
                if (result != null)
                    account_number = result;
            }
            catch (Exception ex)
            {
                worker.AddError("getAccountNumber() in WebStatic.cs", ex);
                return account_number;
            }
            return account_number;
        }

        /// <summary>
        /// блокировка или разблокировка объекта мониторинга
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="user_id">Идентификатор пользователя</param>
        public static string blockUnblockObjects(FMWork worker, ulong user_id, List<ulong> objUids, string descr, bool block)
        {
            // The result is whatever fmAccount returns. On an exception the method instead returns
            // the exception text, so callers get a string in both cases.
            string result = null;
            try
            {
                // Blocking stamps the current UTC time. Unblocking passes no time. Both calls give
                // fmBlockReason.user and the calling user's id.
                if (block)
                    result = fmAccount.blockObjects(worker, objUids,
                        fmBlockReason.user, descr, user_id, DateTime.UtcNow);
                else
                result = fmAccount.unblockObjects(worker, objUids,
                fmBlockReason.user, descr, user_id);
                                  
                         
            }
            catch (Exception ex)
            {
                worker.AddError("blockObjects() in WebStatic.cs", ex);
                result = ex.Message;
                return result;
            }
            return result;
        }

        /// <summary>
        /// Есть ли права на редактирование компаний
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="user_group_id">настоящая группа пользователя</param>
        public static bool IsEditCompany(FMWork worker, ulong user_group_id)
        {
            try
            {

                // Company editing is narrower than the other checks. Only Admin_Server and Dealer
                // are granted outright, and Admin_Company and User_Exp are refused.
                fmPermissionsClass per = getPermissionByGroupId(worker, user_group_id);
                if (per.Type == fmPermisType.Admin_Server
                    || per.Type == fmPermisType.Dealer)
                    return true;

                
                else if (per.Type == fmPermisType.Operator
                    || per.Type == fmPermisType.Admin_Company
                    || per.Type == fmPermisType.User_Exp)
                    return false;
                
                else
                {
                    // All other types, the RNIS types among them, need action id "6". The isRNIS
                    // flag is not consulted here.
                    List<string> idActionsDb = worker.SelectList("f_users_actions", "users_actions_base_id", "users_permissions_id=" + per.Uid);

                    for (int index = 0; index < idActionsDb.Count; index++)
                        if(idActionsDb[index] == "6")
                            return true;
                    
                    return false;
                }
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsEditCompany(id_user: {0})", user_group_id), ex);
                return false;
            }
        }








        /// <summary>
        /// Возвращает настройки зон объектов
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="object_id">Идентификатор объекта мониторинга</param>
        public static List<fmGeoZoneControl> getGeoZonesControlByObjectId(FMWork worker, ulong object_id)
        {
            try
            {
                List<fmGeoZoneControl> lst_res = new List<fmGeoZoneControl>();

                // Reads the control ids linked to the object, then loads each one with its own
                // fmGeoZoneControl.Load call. Whatever Load returns is added without a null check.
                List<string> data = worker.SelectList("f_geozones_control_obj", "geozones_control_id", "object_id=" + object_id);
                // A null list from SelectList makes data.Count throw, and the method returns null.
                for (int index = 0; index < data.Count; index++)
                    lst_res.Add(fmGeoZoneControl.Load(worker, Convert.ToUInt64(data[index])));
                return lst_res;
            }
            catch (Exception ex)
            {
                worker.AddError("getGeoZonesControlByObjectId() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Возвращает список геозон, доступных пользователю
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="user_id">Идентификатор пользователя</param>
        
        public static List<fmGeoZone> getGeoZonesList(FMWork worker, 
            ulong user_id, bool loadPoints = true)
        {
            try
            {
                List<fmGeoZone> lstRes = new List<fmGeoZone>();

                // The permission type of the user's group decides the scope. Full-access types get
                // every geozone, Admin_Company gets its own company's zones, and the Custom-like
                // types get the zones of every company they can reach. Any other type gets null.
                fmPermissAndCompany pac = fmPermissAndCompany.LoadByUserId(worker, user_id);
                if (pac.Permiss.Type == fmPermisType.Admin_Server
                    || pac.Permiss.Type == fmPermisType.RNIS_analithic
                    || pac.Permiss.Type == fmPermisType.RNIS_chiefe
                    || pac.Permiss.Type == fmPermisType.RNIS_operator)
                {
                    // вытаскиваем всё
                    return getGeoZonesAll(worker, loadPoints);
                }
                // текущая организация админа компани
                else if (pac.Permiss.Type == fmPermisType.Admin_Company)
                {
                    // The company is resolved from the user id rather than from pac.Company.
                    DataTable dt = worker.SelectTable("f_geozones", "company_id=" + getCompanyIdByUserId(worker, user_id), false, "");
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmGeoZone gz = new fmGeoZone(dt.Rows[i], loadPoints, worker);
                        // A row that yields geo_id 0 is left out. The same filter is used in the
                        // other geozone loaders.
                        if (gz.geo_id != 0) lstRes.Add(gz);
                    }
                    return lstRes;
                }
                else if (pac.Permiss.Type == fmPermisType.Custom 
                    || pac.Permiss.Type == fmPermisType.Dealer
                    || pac.Permiss.Type == fmPermisType.User_Exp
                    || pac.Permiss.Type == fmPermisType.Operator
                    || pac.Permiss.Type == fmPermisType.RNIS_user)
                {
                    // Companies reachable by the user's group through getCompanyIDsByCustom.
                    List<ulong> accessiblyCompanyIds = getCompanyIDsByCustom(worker, getUserGroupIdByUserId(worker, user_id));
                    // No reachable company gives an empty list, so no query is built with an empty
                    // filter.
                    if (accessiblyCompanyIds.Count == 0) return lstRes;
                    string param = string.Empty;
                    // Builds an OR chain. For example, companies 4 and 9 give "company_id=4 or
                    // company_id=9".
                    for (int index = 0; index < accessiblyCompanyIds.Count; index++)
                    {
                        if (string.IsNullOrEmpty(param))
                            param = "company_id=" + accessiblyCompanyIds[index].ToString();
                        else
                            param = param + " or company_id=" + accessiblyCompanyIds[index].ToString();
                    }
                    DataTable dt = worker.SelectTable("f_geozones", param, false, "");
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmGeoZone gz = new fmGeoZone(dt.Rows[i], loadPoints, worker);
                        if (gz.geo_id != 0) lstRes.Add(gz);
                    }
                    return lstRes;
                }
                else return null;
            }
            catch (Exception ex)
            {
                worker.AddError("getGeoZonesList() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Возвращает список геозон для текущей организации.
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        /// <param name="current_company">текущая компания</param>
        public static List<fmGeoZone> getGeoZonesByCompany(FMWork worker, 
            ulong user_id, ulong current_company, bool needLoadPoints = true)
        {
            try
            {
                List<fmGeoZone> lstRes = new List<fmGeoZone>();

                // Unlike getGeoZonesList, this always limits the result to current_company, and it
                // checks whether the user may see that company.
                fmPermissAndCompany pac = fmPermissAndCompany.LoadByUserId(worker, user_id);
                // dt starts as an empty table. A permission type that falls in neither branch
                // therefore reaches the loop with no rows and returns an empty list, not null.
                DataTable dt = new DataTable();

                if (pac.Permiss.Type == fmPermisType.Admin_Company
                    || pac.Permiss.Type == fmPermisType.Admin_Server
                    || pac.Permiss.Type == fmPermisType.RNIS_analithic
                    || pac.Permiss.Type == fmPermisType.RNIS_chiefe
                    || pac.Permiss.Type == fmPermisType.RNIS_operator)
                {
                    // An Admin_Company user asking for another company gets null.
                    if(pac.Permiss.Type== fmPermisType.Admin_Company)
                        if (pac.Company.Uid != current_company) return null;

                    dt = worker.SelectTable("f_geozones", "company_id=" + current_company, false, "");
                }

                 if (pac.Permiss.Type == fmPermisType.Custom
                     || pac.Permiss.Type == fmPermisType.Dealer
                    || pac.Permiss.Type == fmPermisType.User_Exp
                    || pac.Permiss.Type == fmPermisType.Operator
                    || pac.Permiss.Type == fmPermisType.RNIS_user)
                {
                    List<ulong> l_company_id = getCompanyIDsByCustom(worker, getUserGroupIdByUserId(worker, user_id, ""));
                    bool okay = false;
                    // A company the user cannot reach gives an empty list. This differs from the
                    // null returned to an Admin_Company user in the same situation.
                    if (l_company_id.Contains(current_company)) okay = true; else return lstRes;
                    if (okay) dt = worker.SelectTable("f_geozones", "company_id=" + current_company, false, "");
                }

                // Only a null from SelectTable leads here.
                if (dt == null) return null;

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    fmGeoZone gz = new fmGeoZone(dt.Rows[i], needLoadPoints, worker);
                    if (gz.geo_id != 0) lstRes.Add(gz);
                }
                return lstRes;
            }
            catch (Exception ex)
            {
                worker.AddError("getGeoZonesByCompany() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Возвращает список всех геозон
        /// </summary>
        /// <param name="worker">рабочая схема</param>
        public static List<fmGeoZone> getGeoZonesAll(FMWork worker, bool loadPoints = true)
        {
            try
            {
                List<fmGeoZone> lstRes = new List<fmGeoZone>();
                // A null table gives an empty list rather than null. Only an exception yields
                // null.
                DataTable dt = worker.SelectTable("f_geozones", false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmGeoZone gz = new fmGeoZone(dt.Rows[i], loadPoints, worker);
                        if (gz.geo_id != 0) lstRes.Add(gz);
                    }
                }
                return lstRes;
            }
            catch (Exception ex)
            {
                worker.AddError("getGeoZonesAll() in WebStatic.cs", ex);
                return null;
            }
        }

        
        public static bool checkDefence(FMWork worker, out uint terminal_count, 
            out DateTime expireTime)
        {
            // Convenience overload that supplies worker.ConfigFilePath and forwards both out
            // values unchanged.
            return checkDefence(worker, worker.ConfigFilePath, out terminal_count, 
                out expireTime);
        }
    }
}
