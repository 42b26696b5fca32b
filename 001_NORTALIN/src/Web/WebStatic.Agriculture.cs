/*
 * Static helpers of WebStatic that turn id lists, date ranges and names into SQL condition
 * strings, run them through the FMWork worker and build model objects from the result rows, for
 * agricultures, maintenance notices, retranslators, trailers and command messages. Creating,
 * changing and deleting an agriculture first checks edit rights and uniqueness, then saves, writes
 * the outcome to the worker's journal and logs a user action. Other methods record command
 * acceptance data, clear an object's rows from reference tables, estimate licence days and climb
 * the group hierarchy to find a company. Most methods catch every exception, record it with
 * worker.AddError and return null, an empty list or the exception message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using System.Data;
using NORTALIN.Agriculture;
using NORTALIN.Base;
using NORTALIN.geoZones;
using NORTALIN.Maintenance;
using NORTALIN.Reference;
using NORTALIN.ReportStructure;
using NORTALIN.ReportStructure.AgroReport;
using NORTALIN.Event;

namespace NORTALIN.Web
{
    public static partial class WebStatic
    {


        /// <summary>
        /// Возвращает список всех уведомлений в системе о техобсдуживании, отсортированных по имени объекта
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД</param>
        /// <returns>Список уведомлений о ТО.</returns>
        public static List<fmMaintenance> getMaintenanceList(FMWork worker, ulong current_company, List<ulong> objects, DateTime begTime, DateTime endTime, List<int> numbers)
        {
            try
            {
                // The filter starts with the company and then gains an OR group for objects, a
                // date range and an OR group for numbers. For company 1, objects [5, 9] and
                // numbers [2] it reads company_id=1 and (object_id=5 or object_id=9) and date>=…
                // and date<=… and (number=2).
                String where = "company_id=" + current_company;
                //object_id
                if (objects != null && objects.Count > 0)
                {
                    where += " and (";
                    // Each id is appended with a trailing " or ", and Remove(Length - 4) cuts that
                    // four-character tail before the group is closed. A null or empty list adds no
                    // group, so all objects of the company match.
                    for (int i = 0; i < objects.Count; i++)
                        where += "object_id=" + objects[i].ToString() + " or ";
                    where = where.Remove(where.Length - 4);
                    where += ")";
                }

                where += " and date>=" + worker.GetDateTime(begTime) + " and date<=" + worker.GetDateTime(endTime);

                // Numbers use the same OR-group pattern. A null or empty list leaves the number
                // filter off.
                if (numbers != null && numbers.Count > 0)
                {
                    where += " and (";
                    for (int i = 0; i < numbers.Count; i++)
                        where += "number=" + numbers[i].ToString() + " or ";
                    where = where.Remove(where.Length - 4);
                    where += ")";
                }

                List<fmMaintenance> list = new List<fmMaintenance>();

                // Rows become fmMaintenance objects through fmMaintenance.Parse, which gets the
                // worker as well as the row. When SelectTable yields null the list stays empty.
                DataTable dt = worker.SelectTable("f_maintenance", where, false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                        list.Add(fmMaintenance.Parse(worker, dt.Rows[i]));
                }
                // Sorting happens in memory after parsing, by the parsed Object_name rather than
                // by a column of f_maintenance.
                list = list.OrderBy(mm => mm.Object_name).ToList<fmMaintenance>();
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError("getMaintenanceList() in WebStatic.cs", ex);
                // Callers get null, not an empty list, when anything throws, so they must tell a
                // failed load apart from an empty result.
                return null;
            }
        }

        /// <summary>
        /// Обрамляет строку кавычками для подстановки в условие запроса.
        /// </summary>
        private static string quoteSqlText(string value)
        {
            // Backslashes are doubled first and single quotes second, then the result is wrapped
            // in single quotes. A null value becomes ''. Example: O'Brien becomes 'O''Brien', and
            // a\b becomes 'a\\b'.
            return "'" + (value ?? String.Empty).Replace("\\", "\\\\").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Создает новый участок.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД</param>
        /// <param name="Id_User">Текущий пользователь</param>
        /// <param name="agri">Данные об участке</param>
        /// <returns>Результат выполнения операции: Ok</returns>
        public static string CreateAgriculture(FMWork worker, UInt64 Id_User, fmAgriculture agri, string lng)
        {
            try
            {
                // Each outcome goes to the worker's journal under the same action name with
                // English text, while the returned text is translated into the caller's language
                // lng.
                worker.Add("Creating a agriculture", "Request to create", agri.getFields());
                // A user id of 0 skips the permission check altogether. Any other id must resolve
                // to a user group for which IsEditReferences holds.
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User)))
                    {
                        worker.Add("Creating a agriculture", lang.translate("PermissionsNotEnough", "en-us"), agri.getFields());
                        return lang.translate("PermissionsNotEnough", lng);// "You have not enough permission.";
                    }
                // Names are unique per company. A non-empty agriculture_id found for the same name
                // and company_id rejects the request before anything is saved.
                String main_zone_name = worker.SelectField("f_agriculture", "agriculture_id", "name=" + quoteSqlText(agri.Name) + " and company_id=" + agri.Company_id);
                if (!String.IsNullOrEmpty(main_zone_name))
                {
                    worker.Add("Creating a agriculture", lang.translate("ErrorAgriExists", "en-us"), agri.getFields());
                    return lang.translate("ErrorAgriExists", lng);// "Agriculture with such a name already exists";
                }

                // Each geozone may belong to at most one agriculture. A count above zero in
                // f_agriculture_geo for any listed geo_id aborts the request, with that zone's
                // name read from f_geozones and formatted into the message.
                for (int i = 0; i < agri.GeoZones.Count; i++)
                    if (Convert.ToInt32(worker.SelectField("f_agriculture_geo", "agriculture_id", "geo_id=" + agri.GeoZones[i], fmFunctionDB.Count)) > 0)
                    {
                        worker.Add("Creating a agriculture", String.Format(lang.translate("ErrorAgriGeoExists1params", "en-us"), worker.SelectField("f_geozones", "geo_name", "geo_id=" + agri.GeoZones[i])), agri.getFields());
                        return String.Format(lang.translate("ErrorAgriGeoExists1params", lng), worker.SelectField("f_geozones", "geo_name", "geo_id=" + agri.GeoZones[i]));
                    }

                // Save returns the new id, which is stored back into Uid. A value of 0 means
                // failure, and the worker's Error text is then appended to the reply.
                agri.Uid = agri.Save(worker);
                if (agri.Uid != 0)
                {
                    worker.Add("Creating a agriculture", "Agriculture created", agri.getFields());
                    // Code 51 is the action-log entry for creation; ChangeAgriculture and
                    // DeleteAgriculture log 52 and 53.
                    BaseManager.UserActionLog(worker, Id_User, 51ul, "", agri.getFields()); 
                    return "Ok";
                }
                else
                {
                    worker.Add("Creating a agriculture", lang.translate("ErrorAgriNotCreate", "en-us") + ". " + worker.Error, agri.getFields());
                    return lang.translate("ErrorAgriNotCreate", lng) + ". " + worker.Error;
                }
            }
            catch (Exception ex)
            {
                worker.Add("Creating a agriculture", "Error!", ex.Message);
                worker.AddError(String.Format("CreateAgriculture({0})", agri.ToString()), ex);
                // An exception is recorded in both the journal and the error log, and its raw
                // message is returned in place of a translated one.
                return ex.Message;
            }
        }


        /// <summary>
        /// Меняет данные участка.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД</param>
        /// <param name="Id_User">Текущий пользователь</param>
        /// <param name="agri">Данные об участке</param>
        /// <returns>Результат выполнения операции: Ok</returns>
        public static string ChangeAgriculture(FMWork worker, UInt64 Id_User, fmAgriculture agri, string lng)
        {
            try
            {
                worker.Add("Editing a agriculture", "Request to edit", agri.getFields());
                // Unlike creation and deletion, no user id is exempt here: the permission check
                // runs for every Id_User.
                if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User)))
                {
                    worker.Add("Editing a agriculture", lang.translate("PermissionsNotEnough", "en-us"), agri.getFields());
                    return lang.translate("PermissionsNotEnough", lng);// "You have not enough permission.";
                }

                // The duplicate-name check excludes the row being edited through
                // agriculture_id<>Uid, so keeping the same name passes.
                String main_zone_name = worker.SelectField("f_agriculture", "agriculture_id", "name=" + quoteSqlText(agri.Name) + " and company_id=" + agri.Company_id + " and agriculture_id<>" + agri.Uid);
                if (!String.IsNullOrEmpty(main_zone_name))
                {
                    worker.Add("Editing a agriculture", lang.translate("ErrorAgriExists", "en-us"), agri.getFields());
                    return lang.translate("ErrorAgriExists", lng);// "Agriculture with such a name already exists";
                }

                // Links between these geozones and this same agriculture are ignored through
                // agriculture_id<>Uid. Only a link held by another agriculture blocks the edit.
                for (int i = 0; i < agri.GeoZones.Count; i++)
                    if (Convert.ToInt32(worker.SelectField("f_agriculture_geo", "agriculture_id", "geo_id=" + agri.GeoZones[i] + " and agriculture_id<>" + agri.Uid, fmFunctionDB.Count)) > 0)
                    {
                        worker.Add("Editing a agriculture", String.Format(lang.translate("ErrorAgriGeoExists1params", "en-us"), worker.SelectField("f_geozones", "geo_name", "geo_id=" + agri.GeoZones[i])), agri.getFields());
                        return String.Format(lang.translate("ErrorAgriGeoExists1params", lng), worker.SelectField("f_geozones", "geo_name", "geo_id=" + agri.GeoZones[i]));
                    }

                // Update reports failure as -1. Zero or more counts as success, so an update that
                // changes no rows still returns Ok.
                int update = agri.Update(worker);
                if (update > -1)
                {
                    worker.Add("Editing a agriculture", "Agriculture updated", agri.getFields());
                    BaseManager.UserActionLog(worker, Id_User, 52ul, "", agri.getFields()); 
                    return "Ok";
                }
                else
                {
                    worker.Add("Editing a agriculture", lang.translate("ErrorAgriNotUpdate", "en-us") + ". " + worker.Error, agri.getFields());
                    return lang.translate("ErrorAgriNotUpdate", lng) + ". " + worker.Error;
                }
            }
            catch (Exception ex)
            {
                worker.Add("Editing a agriculture", "Error!", ex.Message);
                worker.AddError(String.Format("ChangeAgriculture({0})", agri.ToString()), ex);
                return ex.Message;
            }
        }


        /// <summary>
        /// Удаляет указанную зону.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД</param>
        /// <param name="Id_User">Текущий пользователь</param>
        /// <param name="agri">Данные об удаляемом участке</param>
        /// <returns>Результат выполнения операции: Ok</returns>
        public static string DeleteAgriculture(FMWork worker, UInt64 Id_User, fmAgriculture agri, string lng)
        {
            try
            {
                worker.Add("Deleting a agriculture", "Request to create", agri.getFields());
                // As in creation, Id_User 0 bypasses the permission check. No uniqueness checks
                // are needed before a delete.
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User)))
                    {
                        worker.Add("Deleting a agriculture", lang.translate("PermissionsNotEnough", "en-us"), agri.getFields());
                        return lang.translate("PermissionsNotEnough", lng);// "You have not enough permission.";
                    }

                // Delete signals success with a null or empty string, and any other text counts as
                // failure. The reply then carries worker.Error rather than that returned text.
                String del = agri.Delete(worker);
                if (String.IsNullOrEmpty(del))
                {
                    worker.Add("Deleting a agriculture", "Agriculture deleted", agri.getFields());
                    BaseManager.UserActionLog(worker, Id_User, 53ul, "", agri.getFields()); 
                    return "Ok";
                }
                else
                {
                    worker.Add("Deleting a agriculture", lang.translate("ErrorAgriNotDelete", "en-us") + ". " + worker.Error, agri.getFields());
                    return lang.translate("ErrorAgriNotDelete", lng) + ". " + worker.Error;
                }
            }
            catch (Exception ex)
            {
                worker.Add("Deleting a agriculture", "Error!", ex.Message);
                worker.AddError(String.Format("DeleteAgriculture({0})", agri.ToString()), ex);
                return ex.Message;
            }
        }



        /// <summary>
        /// Возвращает список всех участков в базе данных, отсортированных по имени.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД</param>
        /// <returns>Список участков.</returns>
        public static List<fmAgriculture> getAgricultureList(FMWork worker, UInt64 current_company)
        {
            try
            {
                List<fmAgriculture> list = new List<fmAgriculture>();

                // Rows are filtered by company, and the "name" argument passed with the filter is
                // the only ordering applied; no in-memory sort follows.
                DataTable dt = worker.SelectTable("f_agriculture", "company_id=" + current_company, "name", true, false);
                for (int i = 0; i < dt.Rows.Count; i++)
                    list.Add(fmAgriculture.Parse(worker, dt.Rows[i]));
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError("getAgricultureList() in WebStatic.cs", ex);
                // On any exception the caller receives null instead of a partial list.
                return null;
            }
        }

        /// <summary>
        /// Возвращает все ретрансляторы для указанной компании.
        /// </summary>
        /// <param name="worker">Обработчик осроса к БД.</param>
        /// <param name="current_company">Текущая компания.</param>
        /// <returns>Список ретрансляторов.</returns>
        public static List<fmRetranslation> getRetranslationsByCompany(FMWork worker, UInt64 current_company, Boolean needLoadObjects = true)
        {
            try
            {
                List<fmRetranslation> listItems = new List<fmRetranslation>();

                DataTable list = worker.SelectTable("f_transfer_servers", "company_id=" + current_company, false, "");
                for (int i = 0; i < list.Rows.Count; i++)
                {
                    fmRetranslation obj = new fmRetranslation();
                    // needLoadObjects is handed straight to Parse, so callers that need only the
                    // server rows can pass false.
                    obj.Parse(list.Rows[i], needLoadObjects);
                    listItems.Add(obj);
                }

                // The sort by Name is skipped for an empty list, which is returned as it is.
                if (listItems.Count > 0)
                    listItems = listItems.OrderBy(x => x.Name).ToList<fmRetranslation>();

                return listItems;
            }
            catch (Exception ex)
            {
                worker.AddError("getRetranslationsByCompany() in WebStatic.cs", ex);
                return null;
            }
        }




        /// <summary>
        /// Works like getRetranslationsByCompany but without a company filter. It reads every row
        /// of f_transfer_servers, parses each with the single-argument Parse overload and sorts by
        /// Name.
        /// </summary>
        public static List<fmRetranslation> getRetranslationsAll (FMWork worker)
        {
            try
            {
                List<fmRetranslation> listItems = new List<fmRetranslation>();

                DataTable list = worker.SelectTable("f_transfer_servers", false, "");
                for (int i = 0; i < list.Rows.Count; i++)
                {
                    fmRetranslation obj = new fmRetranslation();
                    obj.Parse(list.Rows[i]);
                    listItems.Add(obj);
                }

                if (listItems.Count > 0)
                    listItems = listItems.OrderBy(x => x.Name).ToList<fmRetranslation>();

                return listItems;
            }
            catch (Exception ex)
            {
                worker.AddError("getRetranslationsAll() in WebStatic.cs", ex);
                return null;
            }

        }



        /// <summary>
        /// Возвращает все ретрансляторы для компании, в группе которой состоит пользователь.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="user_id">Пользователь.</param>
        /// <returns>Список ретрансляторов.</returns>
        public static List<fmRetranslation> getRetranslationsForUser(FMWork worker, UInt64 user_id,Boolean needLoadObjects = true)
        {
            try
            {
                List<fmRetranslation> listItems = new List<fmRetranslation>();

                // The user's group is resolved first, then the companies that group reaches, and
                // each company is loaded separately.
                List<ulong> companies = getCompanyIDsByUserGroupId(worker, getUserGroupIdByUserId(worker, user_id));
                for (int i = 0; i < companies.Count; i++)
                {
                    // A company whose load fails returns null and is skipped. A partial list can
                    // therefore come back with no sign of that failure other than the error log.
                    List<fmRetranslation> list = getRetranslationsByCompany(worker, companies[i],needLoadObjects);
                    if(list!=null)
                        listItems.AddRange(list);
                }

                // The merged list is sorted again because each per-company list was sorted only
                // within itself.
                if (listItems.Count > 0)
                    listItems = listItems.OrderBy(x => x.Name).ToList<fmRetranslation>();

                return listItems;
            }
            catch (Exception ex)
            {
                worker.AddError("getRetranslationsForUser() in WebStatic.cs", ex);
                return null;
            }
        }


        /// <summary>
        /// Возвращает все прицепы для указанной компании.
        /// </summary>
        /// <param name="worker">Обработчик осроса к БД.</param>
        /// <param name="current_company">Текущая компания.</param>
        /// <returns>Список прицепов.</returns>
        public static List<fmTrailer> getTrailerList(FMWork worker, UInt64 current_company)
        {
            try
            {
                List<fmTrailer> listItems = new List<fmTrailer>();

                // Trailers are parsed with the row-only Parse and then sorted by Name. A company
                // with no trailers yields an empty list.
                DataTable list = worker.SelectTable("f_trailers", "company_id=" + current_company, false, "");
                for (int i = 0; i < list.Rows.Count; i++)
                {
                    fmTrailer obj = new fmTrailer();
                    obj.Parse(list.Rows[i]);
                    listItems.Add(obj);
                }

                if (listItems.Count > 0)
                    listItems = listItems.OrderBy(x => x.Name).ToList<fmTrailer>();

                return listItems;
            }
            catch (Exception ex)
            {
                worker.AddError("getTrailerList() in WebStatic.cs", ex);
                // On any exception the caller receives null.
                return null;
            }
        }


         
        /// <summary>
        /// При удалении объекта, удаляет информацию из справочных таблиц.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="object_id">ID объекта.</param>
        /// <returns>Результат выполнения операции: Ok</returns>
        public static string deleteRefertenceObj(FMWork worker, UInt64 object_id)
        {
            try
            {
                // Sensor events are keyed by sensor, not by object, so the object's sensor ids are
                // gathered first and joined into sensor_id=… or sensor_id=… conditions.
                List<String> list = worker.SelectList("f_sensors", "sensor_id", "object_id=" + object_id);
                String up = string.Empty;
                for (int i = 0; i < list.Count; i++)
                    up += "sensor_id=" + list[i] + " or ";
                // With no sensors the string stays empty and the events delete is skipped, so no
                // empty condition reaches Delete.
                if (up.Length > 0)
                {
                    up = up.Remove(up.Length - 4);
                    worker.Delete("f_events_sensors", up);
                }
                // The remaining tables are cleared one at a time, each by its own object-id column
                // (object_id, oid, o_uid, o_id, obj_uid). The results of these Delete calls are
                // not checked.
                worker.Delete("f_schedules_obj", "object_id=" + object_id);
                worker.Delete("f_geozones_control_obj", "object_id=" + object_id);
                worker.Delete("f_z_i", "oid=" + object_id);
                worker.Delete("f_routes_obj", "object_id=" + object_id);
                worker.Delete("f_speed_limit_obj", "object_id=" + object_id);
                worker.Delete("f_maintenance", "object_id=" + object_id);
                worker.Delete("f_alarm_history", "o_uid=" + object_id);
                worker.Delete("f_alarms", "o_id=" + object_id);
                worker.Delete("f_events_objects", "object_id=" + object_id);
                worker.Delete("f_trailers_obj", "object_id=" + object_id);
                worker.Delete("f_email_objs", "obj_uid=" + object_id);
                // RFID bindings, tasks and fueling-zone controls are removed through their
                // classes' DeleteByObjectId helpers rather than by direct table deletes.
                NORTALIN.Reference.fmRFIDToObj.DeleteByObjectId(worker, object_id);
                NORTALIN.Reference.fmTask.DeleteByObjectId(worker, object_id);
                fmFuelingZoneControl.DeleteByObjectId(worker, object_id);
                return "Ok";
            }
            catch (Exception ex)
            {
                worker.AddError("deleteRefertenceObj() in WebStatic.cs", ex);
                // An exception stops the sequence, so tables handled before the failing call are
                // already cleared when its message is returned.
                return ex.Message;
            }
        }




        /// <summary>
        /// Возвращает список ID компаний в указанных группах.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="groups">Список групп.</param>
        /// <returns>Список ID компаний.</returns>
        public static List<ulong> getCompanyIdsByGroupsIds(FMWork worker, List<ulong> groups)
        {
            try
            {
                List<ulong> ret = new List<ulong>();
                // Each group is mapped to its company's Uid, and duplicates are dropped while the
                // order of first appearance is kept. Groups 1 and 2 in company 4 plus group 3 in
                // company 6 give [4, 6].
                for (int i = 0; i < groups.Count; i++)
                {
                    ulong id = getCompanyByGroupId(worker, groups[i]).Uid;
                    if (!ret.Contains(id))
                        ret.Add(id);
                }
                return ret;
            }
            catch (Exception ex)
            {
                worker.AddError("getCompanyIdsByGroupsIds() in WebStatic.cs", ex);
                // A null groups list throws inside the try, so it also yields null.
                return null;
            }
        }


        /// <summary>
        /// Список закреплений прицепов к трактору 
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="date_from">Дата начала.</param>
        /// <param name="date_to">Дата конца.</param>
        /// <param name="objects">Список объектов.</param>
        /// <param name="trailers">Список прицепов.</param>
        /// <param name="current_company">Текущая компания.</param>
        /// <returns>Список закреплений прицепов.</returns>
        public static List<fmTrailerObj> getTrailerListByParams(FMWork worker, DateTime date_from, DateTime date_to, List<ulong> objects, List<ulong> trailers, ulong current_company)
        {
            try
            {
                List<fmTrailerObj> list = new List<fmTrailerObj>();

                // The base condition joins the three tables. Optional filters are appended after
                // it, each connected to the previous part with " and ".
                String where = "tro.trailer_id=t.trailer_id and o.object_id=tro.object_id";
                bool or = false, time = false, trailer = false;
                // The date range is applied only when both bounds are set. If either one equals
                // DateTime.MinValue, dates are not filtered at all.
                if (date_from != DateTime.MinValue && date_to != DateTime.MinValue)
                    time = true;
                if (objects != null && objects.Count > 0)
                    or = true;
                if (trailers != null && trailers.Count > 0)
                    trailer = true;

                // The three flags decide where connectors go, so no " and " is left dangling. For
                // object 5 alone, with no trailers or dates, the condition ends in … and
                // (o.object_id=5).
                if (time || or || trailer)
                    where += " and ";

                if (time)
                {
                    where += "date>=" + worker.GetDateTime(date_from) + " and date<=" + worker.GetDateTime(date_to);
                    if (or || trailer)
                        where += " and ";
                }

                if (or)
                {
                    where += "(";
                    // As elsewhere, each id ends with " or ", and the last four characters are cut
                    // before the group closes.
                    for (int i = 0; i < objects.Count; i++)
                    {
                        where += "o.object_id=" + objects[i] + " or ";
                    }
                    where = where.Remove(where.Length - 4);
                    where += ")";

                    if (trailer)
                        where += " and ";
                }
                if (trailer)
                {
                    where += "(";
                    for (int i = 0; i < trailers.Count; i++)
                    {
                        where += "t.trailer_id=" + trailers[i] + " or ";
                    }
                    where = where.Remove(where.Length - 4);
                    where += ")";
                }



                // The select returns every column of the trailer link plus the trailer's name,
                // aliased as trailer_name, and the object's object_name.
                DataTable frs = worker.SelectTable(new List<string>{ "f_trailers_obj as tro", "f_trailers as t", "f_objects as o" }, 
                                                   new List<string> { "tro.*", "t.name as trailer_name","object_name" }, where, false, "");

                if (frs != null && frs.Rows.Count > 0)
                {
                    List<ulong> real_trailers = new List<ulong>();
                    // Results are then restricted to the current company. A row survives only if
                    // its trailer is in the company's trailer list and its object is among the
                    // company's objects, whatever the SQL filters matched.
                    List<ulong> current_objects = getObjectsIdByCompanyId(worker, current_company);
                    List<fmTrailer> trailers_obj = getTrailerList(worker, current_company);
                    foreach (var item in trailers_obj)
                    {
                        real_trailers.Add(item.Uid);
                    }

                    for (int i = 0; i < frs.Rows.Count; i++)
                    {
                        fmTrailerObj fail = fmTrailerObj.Parse(frs.Rows[i]);
                        if (!real_trailers.Contains(fail.Trailer_id))
                            continue;
                        if (!current_objects.Contains(fail.Object_id))
                            continue;
                        list.Add(fail);
                    }
                }
                // An empty list is returned when the query finds nothing.
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError("getTrailerListByParams() in WebStatic.cs", ex);
                return null;
            }
        }





        /// <summary>
        /// Обновляет время принятия команды.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="uid">UID команды.</param>
        /// <param name="date_io">Дата принятия команды.</param>
        /// <returns>Null.</returns>
        public static string updateCommandMsg(FMWork worker, UInt64 uid, DateTime date_io)
        {
            try
            {
                // date_io records when the command was accepted. last_change is stamped with the
                // current UTC time, so getCommandMsgList, which filters on last_change, picks the
                // row up again.
                Int32 update = worker.UpdateWhere("f_command_msg", new List<String> { "date_io", "last_change" }, new List<String> { worker.GetDateTime(date_io), worker.GetDateTime(DateTime.UtcNow) }, "uid=" + uid);
                // Success is reported as null, and only a -1 from UpdateWhere turns into the
                // worker's error text. An update that matches no uid therefore still returns null.
                if (update == -1)
                    return worker.Error;
                return null;
            }
            catch (Exception ex)
            {
                worker.AddError("updateCommandMsg(uid=" + uid + "date_io=" + date_io.ToString() + ") in WebStatic.cs", ex);
                return ex.Message;
            }
        }


        /// <summary>
        /// Обновляет время принятия и ответ на команду.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="uid">UID команды.</param>
        /// <param name="date_io">Дата принятия команды.</param>
        /// <param name="message">Ответ.</param>
        /// <returns>Null.</returns>
        public static string updateCommandMsg(FMWork worker, UInt64 uid, DateTime date_io, string message)
        {
            try
            {


                // This is the same update as the shorter overload, with the reply text also stored
                // in message.
                Int32 update = worker.UpdateWhere("f_command_msg", new List<String> { "date_io", "message", "last_change" }, new List<String> { worker.GetDateTime(date_io), message, worker.GetDateTime(DateTime.UtcNow) }, "uid=" + uid);
                if (update == -1)
                    return worker.Error;
                return null;
            }
            catch (Exception ex)
            {
                worker.AddError("updateCommandMsg(uid=" + uid + "date_io=" + date_io.ToString() + ") in WebStatic.cs", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Возвращает список команд, объектов в группе, за указанный период.
        /// с фильтрами по объекту и пользователю и лимитом на количество записей
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="user_group_id">ID группы пользователей.</param>
        /// <param name="date">Период.</param>
        /// <returns>Список команд.</returns>
        public static List<fmCommandMsg> getCommandMsgList(FMWork worker, UInt64 user_group_id, DateTime date)
        {
            // A limit of 0 means no limit.
            return getCommandMsgList(worker, user_group_id, date, 0);
        }
        /// <summary>
        /// Возвращает список команд, объектов в группе, за указанный период.
        /// с фильтрами по клиенту и пользователю и лимитом на количество записей
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="user_group_id">ID группы пользователей.</param>
        /// <param name="date">Период.</param>
        /// <param name="limit">Лимит на количество записей.</param>
        /// <returns>Список команд.</returns>
        public static List<fmCommandMsg> getCommandMsgList(FMWork worker, UInt64 user_group_id, DateTime date, Int32 limit)
        {
            // The visible objects of the user group become the object filter for the main
            // overload.
            List<UInt64> objs = getVisibleObjects(worker, user_group_id);
            return getCommandMsgList(worker, user_group_id, date, limit, objs);
        }

        /// <summary>
        /// Возвращает список команд, объектов в группе, за указанный период.
        /// с фильтрами по клиенту и пользователю и лимитом на количество записей
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="user_group_id">ID группы пользователей.</param>
        /// <param name="date">Период.</param>
        /// <param name="limit">Лимит на количество записей.</param>
        /// <param name="objs">Объекты.</param>
        /// <returns>Список команд.</returns>
        public static List<fmCommandMsg> getCommandMsgList(FMWork worker, UInt64 user_group_id, DateTime date, Int32 limit, List<UInt64> objs)
        {
            try
            {
                List<fmCommandMsg> list = new List<fmCommandMsg>();

                DataTable dt = new DataTable();
                // A null list is treated as empty, and an empty list turns the object filter off,
                // so every matching row is kept.
                if (objs == null)
                    objs = new List<ulong>();

                // SQL selects rows only by last_change and the join to f_objects. Object
                // visibility and the limit are applied in memory afterwards.
                dt = worker.SelectTable(new List<String> { "f_command_msg as c", "f_objects as o"},
                                        new List<String> {"c.*", "o.object_name"}, 
                                        String.Format("c.last_change>={0} and o.object_id=c.object_id", worker.GetDateTime(date)), false, "");
                if (dt != null)
                {
                    // The user table is loaded once and passed to every Parse call instead of
                    // being queried per row.
                    DataTable users_tbl = worker.SelectTable("f_users", new List<String> { "users_id", "users_name" }, false, "");

                    // The view is sorted by date_create descending and copied back, so the newest
                    // commands come first and the limit keeps the most recent ones.
                    dt.DefaultView.Sort = "date_create desc";
                    dt = dt.DefaultView.ToTable();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        UInt64 obj_id = Convert.ToUInt64(dt.Rows[i]["object_id"]);
                        if (objs.Count > 0)
                        {
                            if (!objs.Contains(obj_id))
                                continue;
                        }
                        list.Add(fmCommandMsg.Parse(worker, users_tbl, dt.Rows[i], true));
                        // With a limit of 20, the loop stops after the 20th accepted row. Rows
                        // skipped by the object filter do not count toward the limit.
                        if (limit > 0)
                            if (list.Count >= limit)
                                break;
                    }
                   
                }                
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError("getCommandMsgList() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the commands of the given objects, newest first. On any exception it returns an
        /// empty list instead of null, unlike the other overloads.
        /// </summary>
        public static List<fmCommandMsg> getCommandMsgList(FMWork worker, List<ulong> objects, DateTime date_from, DateTime date_to)
        {            
            try
            {
                List<fmCommandMsg> list = new List<fmCommandMsg>();
                string where = "c.object_id=o.object_id";
                // An empty object list returns an empty list before any query runs; a null list
                // throws and ends in the catch.
                if (objects.Count == 0)
                    return list;
                // The period is applied only when date_to is set. A row matches when its creation
                // or acceptance time is at or after date_from, and its creation or acceptance time
                // is at or before date_to. A command created before the period but accepted inside
                // it is therefore included.
                if (date_to != DateTime.MinValue)
                    where += String.Format(" and (date_create>={1} or date_io>={1}) and (date_create<={0} or date_io<={0})", worker.GetDateTime(date_to), worker.GetDateTime(date_from));

                bool more100 = false;
                // Up to 100 ids go into the SQL as an OR group. Longer lists are not sent to the
                // database; their rows are filtered against the list in memory instead. more100 is
                // true exactly when the SQL already filters, so the in-memory check runs only for
                // lists over 100.
                if (objects.Count <= 100)
                {
                    where += " and (";
                    for (int i = 0; i < objects.Count; i++)
                    {
                        where += "c.object_id=" + objects[i].ToString() + " or ";
                    }
                    where = where.Remove(where.Length - 4);
                    where += ")";
                    more100 = true;
                }

                DataTable dt = worker.SelectTable(new List<String> { "f_command_msg as c", "f_objects as o" },
                                                  new List<String> { "c.*", "object_name" }, where, false, "");
                // Sorting by date_create descending puts the newest commands first.
                DataView dv = dt.DefaultView;
                dv.Sort = "date_create desc";
                dt = dv.ToTable();
                if (dt != null)
                {
                    DataTable users = worker.SelectTable("f_users", new List<String> { "users_id", "users_name" },false, "");
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmCommandMsg obj = fmCommandMsg.Parse(worker, users, dt.Rows[i], true);                        
                        // Rows for which Parse returns null are dropped.
                        if (obj != null)
                        {
                            if (!more100)
                            {
                                if (!objects.Contains(obj.Object_id))
                                    continue;
                            }
                            list.Add(obj);
                        }
                    }
                }                  
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError("getCommandMsgList() in WebStatic.cs", ex);
                return new List<fmCommandMsg>();
            }
        }

        /// <summary>
        /// Возвращает список уникальных комманд и ответов на них 
        /// передает фильтры Тип, ID объекта 
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="object_id">ID объекта.</param>
        /// <param name="type">Тип команды.</param>
        /// <returns>Список команд.</returns>
        public static List<string> getCommandMsgListUnique(FMWork worker, UInt64 object_id, fmCmdType type, int n)
        {
            try
            {
                List<string> list = new List<string>();
                DataTable dt = new DataTable();
                // An object id of 0 drops the object filter, so distinct messages of that type are
                // gathered from all objects.
                if (object_id != 0)
                    dt = worker.SelectTable("f_command_msg", new List<string> { "message", "date_create" }, "object_id=" + object_id + " and type=" + (int)type, false, "");
                else
                    dt = worker.SelectTable("f_command_msg", new List<string> { "message", "date_create" }, "type=" + (int)type, false, "");

                if (dt != null)
                {
                    // Rows are sorted newest first, so the occurrence kept for each message text
                    // is its most recent use.
                    DataView dv = dt.DefaultView;
                    dv.Sort = "date_create desc";
                    dt = dv.ToTable();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string msg = dt.Rows[i]["message"].ToString();
                        if (!list.Contains(msg))
                        {
                            list.Add(msg);
                            // Collection stops as soon as n distinct texts are found. Because the
                            // check runs after an add, n of 0 or 1 both yield at most one message.
                            // Example: texts A, B, A, C, newest first, with n=2 give [A, B].
                            if (list.Count >= n)
                                return list;
                        }
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError("getCommandMsgListUnique() in WebStatic.cs", ex);
                return null;
            }
        }


        /// <summary>
        /// Возвращает список команд, которые не получили ответа.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="user_group_id">ID группы пользователей.</param>
        /// <param name="date">Период.</param>
        /// <returns>Список команд.</returns>
        public static List<fmCommandMsg> getCommandMsgUnsent(FMWork worker, UInt64 user_group_id, DateTime date, fmCmdChannel channel)
        {
            try
            {
                List<fmCommandMsg> list = new List<fmCommandMsg>();

                String where = string.Empty;
                List<ulong> objs = new List<ulong>();

                // Group id 0 skips the visibility lookup. With a null or empty object list, every
                // unsent row passes.
                if (user_group_id != 0)
                {
                    objs = getVisibleObjects(worker, user_group_id);                    
                }
                if (objs == null)
                    objs = new List<ulong>();

                // Unsent means date_io is null: the command was created at or after date on the
                // given channel and has no acceptance time yet. where is still empty here, so the
                // condition starts directly with date_create.
                DataTable dt = worker.SelectTable(new List<String> { "f_command_msg as c"},
                                                  new List<String> {"c.*"}, 
                                                  String.Format(where + "date_create>={0} and channel={1} and date_io is null", worker.GetDateTime(date), (int)channel), 
                                                  "date_create", true, false, "");
                DataTable users_tbl = null;
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        //Если есть список объектов, на которые мы имеем права, проверим
                        if (objs.Count > 0)
                        {
                            UInt64 obj_id = Convert.ToUInt64(dt.Rows[i]["object_id"]);
                            if (!objs.Contains(obj_id))
                                continue;
                        }

                        // users_tbl stays null and false is passed to Parse, so rows here are
                        // built without the user-name table.
                        list.Add(fmCommandMsg.Parse(worker, users_tbl, dt.Rows[i], false));
                    }

                    

                }
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError("getCommandMsgUnsent() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Возвращает приблизительное кол-во дней службы
        /// -1 значит бесконечно
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public static Int32 getLicEstimatedDays(FMWork worker, ulong user_id)
        {
            Int32 res = -1;
            try
            {
                // Only server administrators get a figure. Everyone else receives -1, the same
                // value that stands for an unlimited licence.
                if (!IsAdminServerByUserId(worker, user_id))
                {
                    return res;
                }
                UInt32 edition;
                DateTime license_date;
                // checkDefence provides the licence date through its out parameter. A MinValue
                // date stands for no expiry and gives -1.
                checkDefence(worker, out edition, out license_date);

                if (license_date == DateTime.MinValue)
                    return res;
               
                // The cast truncates the remaining days toward zero: 10.7 days ahead gives 10, and
                // a date already past gives a negative count. checked makes an out-of-range value
                // throw, and the empty catch then leaves -1 in res.
                res = checked((Int32)(license_date - DateTime.UtcNow).TotalDays);
            }
            catch
            { 
            }
            return res;
        }


        /// <summary>
        /// Возвращает пробеговый отчет для указанного периода и объекта.
        /// Используется в отчетах и на карте.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="start">Начало.</param>
        /// <param name="stop">Конец.</param>
        /// <param name="obj_uid">ID объекта.</param>
        /// <param name="sess">сессия пользователя.</param>
        /// <param name="group_by_day">группировка по дням.</param>
        /// <param name="report">Структура отчета.</param>
        /// <param name="info">Историческая информация по объекту.</param>
        /// <returns>Структура отчета.</returns>
        public static Structure getMileageReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, fmSession sess, Boolean group_by_day, Structure report, ObjectsManager OM, out NORTALIN.ReportStructure.MileageReport.MileageReportObjectsData info)
        {
            // info is initialized here, but getReport also receives it as out and must assign it,
            // so the object created here is replaced.
            info = new NORTALIN.ReportStructure.MileageReport.MileageReportObjectsData();
            return MileageReport.getReport(worker, start, stop, obj_uid, sess, group_by_day, report, OM, out info);

        }

        /// <summary>
        /// Возвращает агроотчет для указанного периода и объекта.
        /// </summary>
        /// <param name="worker">Обработчик запросов к БД.</param>
        /// <param name="start">Начало.</param>
        /// <param name="stop">Конец.</param>
        /// <param name="obj_uid">ID объекта.</param>
        /// <param name="sess">сессия пользователя.</param>
        /// <param name="group_by_shift">группировка по сменам.</param>
        /// <param name="report">Структура отчета.</param>
        /// <returns>Структура отчета.</returns>
        public static Structure getAgroReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, fmSession sess, Boolean group_by_shift, Structure report, ObjectsManager OM,Boolean disable_track_overlay, int min_work_area, Boolean showAlarms = false)
        {
            // Passes every argument unchanged to AgroReport.getReport, including the overlay
            // switch, the minimum work area and the alarm flag.
            return AgroReport.getReport(worker, start, stop, obj_uid, sess, group_by_shift, report, OM, disable_track_overlay, min_work_area, showAlarms);
        }



        /// <summary>
        /// Возвращает ID компании, которая владеет группой объекта
        /// </summary>
        /// <param name="worker">Object-gateway to database.</param>
        /// <param name="obj_group_id">Identifier of object-group</param>
        /// <returns>UInt64 identifier of company-owner</returns>
        public static UInt64 getCompanyIdByObjectGroupId(FMWork worker, UInt64 obj_group_id)
        {
            UInt64 ret = 0;
            try
            {
                // An unknown group id returns 0.
                DataRow row = worker.SelectRow("f_groups", "group_id=" + obj_group_id.ToString(), "");
                if (row == null) return ret;

                Int32 count = 0;
                // The parent chain is climbed until a group with parent_id 0 is reached, and that
                // root group is looked up as a company group. Example: group 7 with parent 3, and
                // group 3 with parent 0, ends on the row of group 3.
                while ((row["parent_id"].ToString()) != "0")
                {
                    row = worker.SelectRow("f_groups", "group_id=" + row["parent_id"].ToString(), "");
                    if (row == null) return ret;

                    // The climb gives up and returns 0 after 100 steps, which also ends the loop
                    // if the parent chain is cyclic.
                    if (++count >= 100) return ret; // max parent-level = 100
                }

                // The company is the f_users_company row whose users_company_group equals the root
                // group. When there is no such row, ret stays 0.
                String str = worker.SelectField("f_users_company", "users_company_id", "users_company_group=" + row["group_id"].ToString());
                if (!String.IsNullOrEmpty(str))
                    ret = Convert.ToUInt64(str);
            }
            catch (Exception ex)
            {
                worker.AddError("getCompanyIdByObjectGroupId() in WebStatic.cs. obj_group_id=" + obj_group_id.ToString(), ex);
                // Exceptions are logged with the group id and also yield 0, so 0 is the only
                // result on every failure path.
                return 0;
            }
            return ret;
        }
    }
}
