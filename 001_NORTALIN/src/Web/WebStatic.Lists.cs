/*
 * Serves web requests for geozones, events, permissions, sessions, users, user groups and
 * companies, all through the FMWork worker passed in. Creating, editing and deleting a geozone
 * follow one sequence: log the request, check the caller's group may edit geozones, check company
 * ownership, run the zone's own operation, then write an action log. Each returns "Ok -
 * id:<geo_id>" on success or a translated message otherwise. The listing methods load the caller's
 * permission type through fmPermissAndCompany and filter by it: Admin_Server sees everything,
 * Admin_Company sees its own company, and Custom or Dealer (and for company lists also User_Exp
 * and Operator) see the companies resolved from their user group. Most methods catch exceptions,
 * record them with worker.AddError and return null, so callers must handle a null result.
 */
using System;
using System.Data;
using System.Collections.Generic;
using NORTALIN.Event;
using static NORTALIN.FMUsers;
using NORTALIN.Base;
using NORTALIN.Billing;
using NORTALIN.geoZones;
using NORTALIN.Routes;
using NORTALIN.SpeedLimit;
using NORTALIN.CompositSensor;
using NORTALIN.Agriculture;
using NORTALIN.Reference;

namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        /// <summary>
        /// Returns a status string rather than throwing: "Ok - id:&lt;geo_id&gt;" on success, a
        /// message translated into lng on any refusal, or the raw exception message if something
        /// throws.
        /// </summary>
        public static string createGeoZone(FMWork worker, ulong Id_User, fmGeoZone zone, UInt64 current_company, string lng)
        {
            try
            {
                // Each step writes a log entry whose text is translated with "en-us", while the
                // string returned to the caller uses lng. The two must be kept in step when a
                // message is changed.
                worker.Add("Creating a geozone", "Request to create", "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                // Permission is judged from the caller's user group, not the user, so the group is
                // looked up from Id_User first.
                if (!IsEditGeozone(worker, getUserGroupIdByUserId(worker, Id_User)))
                {
                    worker.Add("Creating a geozone", lang.translate("PermissionsNotEnough", "en-us"), "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                    return lang.translate("PermissionsNotEnough", lng);
                }
                // If canCreate on the zone returns false, creation stops with ErrorGeoExists
                // before any company check or write.
                if (!zone.canCreate(worker))
                {
                    worker.Add("Creating a geozone", lang.translate("ErrorGeoExists", "en-us"), "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                    return lang.translate("ErrorGeoExists", lng);
                }
                //Проверка компании
                if (zone.group_id != 0)
                {
                    // A group_id of 0 skips this block, so an ungrouped zone needs no group check.
                    // Otherwise the zone may only be put in a group owned by the caller's current
                    // company.
                    fmGeoZoneGroup g = new fmGeoZoneGroup(worker, zone.group_id);
                    if (current_company != g.company_id)
                    {
                        // ErrorGeoCompCreate3params is filled with the current company's name, the
                        // group name and the group owner's company name, in that order. Both the
                        // log and the returned text load the companies again.
                        worker.Add("Creating a geozone", string.Format(lang.translate("ErrorGeoCompCreate3params", "en-us"), fmCompanyClass.Load(worker, current_company).Name, g.group_name, fmCompanyClass.Load(worker, g.company_id).Name), "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                        return string.Format(lang.translate("ErrorGeoCompCreate3params", lng), fmCompanyClass.Load(worker, current_company).Name, g.group_name, fmCompanyClass.Load(worker, g.company_id).Name);
                    }
                }
                // The owner is taken from current_company and overrides whatever company_id the
                // request carried. This must happen before createGeoZone so the stored zone
                // belongs to the caller's company.
                zone.company_id = current_company;
                string res = zone.createGeoZone(worker);
                // A null result from createGeoZone means success. Any other value is used as a
                // translation key, and worker.Error is appended to it.
                if (res != null)
                {
                    worker.Add("Creating a geozone", lang.translate(res, "en-us") + ". " + worker.Error, "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                    return lang.translate(res, lng) + ". " + worker.Error;
                }
                worker.Add("Creating a geozone", "Geozone created", "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                // Action code 22 marks a geozone creation in the user action log. update uses 23
                // and delete uses 24.
                BaseManager.UserActionLog(worker, Id_User, 22, "", string.Format("Name: {0}, uid: {1}, parent_id: {2}, company_id: {3}", zone.geo_name, zone.geo_id, zone.group_id, zone.company_id));
                // The id is read from the zone after createGeoZone, so it reflects whatever geo_id
                // the zone holds then, for example "Ok - id:15".
                return "Ok - id:" + zone.geo_id.ToString();
            }
            catch (Exception ex)
            {
                // The exception message is returned untranslated, while the full exception is
                // recorded through AddError with the zone's id and name.
                worker.Add("Creating a geozone", "Error!", ex.Message);
                worker.AddError(string.Format("createGeoZone(geo_id={0}, geo_name={1})", zone.geo_id, zone.geo_name), ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Same return contract as createGeoZone: "Ok - id:&lt;geo_id&gt;", a message translated
        /// into lng, or the raw exception message.
        /// </summary>
        public static string updateGeoZone(FMWork worker, ulong Id_User, fmGeoZone zone, UInt64 current_company, string lng)
        {
            try
            {
                worker.Add("Editing a geozone", "Request to edit", "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                if (!IsEditGeozone(worker, getUserGroupIdByUserId(worker, Id_User)))
                {
                    worker.Add("Editing a geozone", lang.translate("PermissionsNotEnough", "en-us"), "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                    return lang.translate("PermissionsNotEnough", lng);
                }
                // Editing runs the same canCreate check as creation and refuses with
                // ErrorGeoExists when it fails.
                if (!zone.canCreate(worker))
                {
                    worker.Add("Creating a geozone", lang.translate("ErrorGeoExists", "en-us"), "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                    return lang.translate("ErrorGeoExists", lng);
                }
                //Проверка компании
                zone.company_id = new fmGeoZone(worker, zone.geo_id, true).company_id;
                // company_id has just been replaced by the company of the zone stored under
                // geo_id, so a company sent by the client is ignored. The edit is refused unless
                // that stored owner equals current_company.
                if (zone.company_id != current_company)
                {
                    worker.Add("Editing a geozone", string.Format(lang.translate("ErrorGeoCompEdit2params", "en-us"), fmCompanyClass.Load(worker, current_company).Name, fmCompanyClass.Load(worker, zone.company_id).Name), "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                    return string.Format(lang.translate("ErrorGeoCompEdit2params", lng), fmCompanyClass.Load(worker, current_company).Name, fmCompanyClass.Load(worker, zone.company_id).Name);
                }
                // When a group is given, it must belong to the same company as the zone. Group 0
                // skips the check.
                if (zone.group_id != 0)
                {
                    fmGeoZoneGroup g = new fmGeoZoneGroup(worker, zone.group_id);
                    if (g.company_id != zone.company_id)
                    {
                        worker.Add("Editing a geozone", string.Format(lang.translate("ErrorGeoCompEdit3params", "en-us"), fmCompanyClass.Load(worker, zone.company_id).Name, g.group_name, fmCompanyClass.Load(worker, g.company_id).Name), "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                        return string.Format(lang.translate("ErrorGeoCompEdit3params", lng), fmCompanyClass.Load(worker, zone.company_id).Name, g.group_name, fmCompanyClass.Load(worker, g.company_id).Name);
                    }
                }

                // At this point zone.company_id is the stored owner, which already equals
                // current_company. That value is what updateGeoZone writes and what the action log
                // records.
                string res = zone.updateGeoZone(worker);
                if (res != null)
                {
                    worker.Add("Editing a geozone", lang.translate(res, "en-us") + ". " + worker.Error, "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                    return lang.translate(res, lng) + ". " + worker.Error;
                }
                worker.Add("Editing a geozone", "Geozone updated", "geo_id: " + zone.geo_id + ", geo_name: " + zone.geo_name);
                // Action code 23 marks a geozone edit. parent_id in the log text is the zone's
                // group_id.
                BaseManager.UserActionLog(worker, Id_User, 23, "", string.Format("Name: {0}, uid: {1}, parent_id: {2}, company_id: {3}", zone.geo_name, zone.geo_id, zone.group_id, zone.company_id));
                return "Ok - id:" + zone.geo_id.ToString();
            }
            catch (Exception ex)
            {
                worker.Add("Edit a geozone", "Error!", ex.Message);
                worker.AddError(string.Format("updateGeoZone(geo_id={0}, geo_name={1})", zone.geo_id, zone.geo_name), ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Deletes by id only. The zone is loaded from storage, so the logged name, group and
        /// company come from the stored record rather than from the request.
        /// </summary>
        public static string deleteGeoZone(FMWork worker, UInt64 Id_User, UInt64 geo_id, string lng)
        {
            try
            {
                // The caller's group is resolved once and reused for both the edit-permission
                // check and the company-visibility check.
                UInt64 group_id = getUserGroupIdByUserId(worker, Id_User);
                worker.Add("Deleting a geozone", "Request to delete", "geo_id: " + geo_id);
                if (!IsEditGeozone(worker, group_id))
                {
                    worker.Add("Deleting a geozone", lang.translate("PermissionsNotEnough", "en-us"), "geo_id: " + geo_id);
                    return lang.translate("PermissionsNotEnough", lng);
                }

                // The zone is loaded to learn its owning company. A caller whose group cannot see
                // that company gets the same PermissionsNotEnough answer as one lacking edit
                // rights.
                fmGeoZone z = new fmGeoZone(worker, geo_id, true);
                if (!IsVisibleCompany(worker, group_id, z.company_id))
                {
                    worker.Add("Deleting a geozone", lang.translate("PermissionsNotEnough", "en-us"), "geo_id: " + geo_id);
                    return lang.translate("PermissionsNotEnough", lng);
                }

                // Deletion is blocked while anything still refers to the zone. The checks run in a
                // fixed order: controls, routes, speed limits, agriculture, tasks, then composite
                // sensors. The first non-empty list of names wins, for example "<ErrorGeoRoutes>:
                // Route A, Route B", and later checks are not run.
                string names = fmGeoZoneControl.getControlNameByGeoZoneId(worker, geo_id);
                if (!string.IsNullOrEmpty(names))
                {
                    worker.Add("Deleting a geozone", lang.translate("ErrorGeoControl", "en-us") + ": " + names, "geo_id: " + geo_id);
                    return lang.translate("ErrorGeoControl", lng) + ": " + names;
                }

                names = fmRoute.getRouteNameByGeoZoneId(worker, geo_id);
                if (!string.IsNullOrEmpty(names))
                {
                    worker.Add("Deleting a geozone", lang.translate("ErrorGeoRoutes", "en-us") + ": " + names, "geo_id: " + geo_id);
                    return lang.translate("ErrorGeoRoutes", lng) + ": " + names;
                }

                names = fmSpeedLimit.getSpeedNameByGeoZoneId(worker, geo_id);
                if (!string.IsNullOrEmpty(names))
                {
                    worker.Add("Deleting a geozone", lang.translate("ErrorGeoSpeedLimits", "en-us") + ": " + names, "geo_id: " + geo_id);
                    return lang.translate("ErrorGeoSpeedLimits", lng) + ": " + names;
                }

                names = fmAgriculture.getAgriNameByGeoZoneId(worker, geo_id);
                if (!string.IsNullOrEmpty(names))
                {
                    worker.Add("Deleting a geozone", lang.translate("ErrorAgriLimits", "en-us") + ": " + names, "geo_id: " + geo_id);
                    return lang.translate("ErrorAgriLimits", lng) + ": " + names;
                }

                // Task references are checked here, and the refusal uses the ErrorTasksLimits key.
                names = fmTask.getTasksNameByGeoZoneId(worker, geo_id);
                if (!string.IsNullOrEmpty(names))
                {
                    worker.Add("Deleting a geozone", lang.translate("ErrorTasksLimits", "en-us") + ": " + names, "geo_id: " + geo_id);
                    return lang.translate("ErrorTasksLimits", lng) + ": " + names;
                }
                //составные датчики
                names = FCompositSensor.GetCompositSensorsNamesForGeoZone(worker, geo_id, lng);
                // Unlike the other lookups, the composite sensor lookup receives lng, so the names
                // it returns may depend on the caller's language.
                if (!string.IsNullOrEmpty(names))
                {
                    worker.Add("Deleting a geozone", lang.translate("ErrorGeoComposit", "en-us") + ": " + names, "geo_id: " + geo_id);
                    return lang.translate("ErrorGeoComposit", lng) + ": " + names;
                }

                // Deletion goes through the loaded instance z, and a non-null result is treated as
                // a translation key as in create and update.
                string res = z.deleteGeoZone(worker);
                if (res != null)
                {
                    worker.Add("Deleting a geozone", lang.translate(res, "en-us") + ". " + worker.Error, "geo_id: " + geo_id);
                    return lang.translate(res, lng) + ". " + worker.Error;
                }
                worker.Add("Edit a geozone", "Geozone deleted", "geo_id: " + z.geo_id + ", geo_name: " + z.geo_name);
                // Action code 24 marks a deletion. The values come from z as it was loaded before
                // deleting.
                BaseManager.UserActionLog(worker, Id_User, 24, "", string.Format("Name: {0}, uid: {1}, parent_id: {2}, company_id: {3}", z.geo_name, z.geo_id, z.group_id, z.company_id));
                return "Ok - id:" + z.geo_id.ToString();
            }
            catch (Exception ex)
            {
                worker.Add("Edit a geozone", "Error!", ex.Message);
                worker.AddError(string.Format("deleteGeoZone(geo_id={0})", geo_id), ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns every row of f_events with no company filter. Any exception, including one
        /// raised while parsing a row, makes the whole result null.
        /// </summary>
        public static List<fmEvent> getEventsAll(FMWork worker)
        {
            try
            {
                List<fmEvent> res = new List<fmEvent>();
                // The table is not checked for null here, unlike getEventsList. A null table
                // therefore ends in the catch block and a null result.
                DataTable DT = worker.SelectTable("f_events");
                for (int i = 0; i < DT.Rows.Count; i++)
                    res.Add(fmEvent.Parse(worker, DT.Rows[i]));
                return res;
            }
            catch (Exception ex)
            {
                worker.AddError("getEvents() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Only events whose company_id equals current_company are returned. A null table yields an
        /// empty list, while an exception yields null.
        /// </summary>
        public static List<fmEvent> getEventsList(FMWork worker, UInt64 current_company)
        {
            try
            {
                List<fmEvent> res = new List<fmEvent>();
                DataTable DT = worker.SelectTable("f_events", "company_id=" + current_company, "name");
                if (DT != null)
                {
                    for (int i = 0; i < DT.Rows.Count; i++)
                        res.Add(fmEvent.Parse(worker, DT.Rows[i]));
                }
                return res;
            }
            catch (Exception ex)
            {
                worker.AddError("getEventsList() in WebStatic.cs", ex);
                return null;
            }
        }

        public static fmEvent getEventById(FMWork worker, UInt64 id_event)
        {
            try
            {
                // Looks the event up by event_id and hands the row, whatever SelectRow returned,
                // straight to fmEvent.Parse. An exception yields null.
                DataRow DR = worker.SelectRow("f_events", "event_id=" + id_event);
                return fmEvent.Parse(worker, DR);
            }
            catch (Exception ex)
            {
                worker.AddError("getEventById() in WebStatic.cs", ex);
                return null;
            }
        }

        public static fmPermissionsClass getPermissionByGroupId(FMWork worker, UInt64 user_group_id, string transId = "")
        {
            try
            {
                // transId is passed through unchanged. Any exception is logged and turned into
                // null.
                return fmPermissionsClass.LoadByGroupsUserId(worker, user_group_id, transId);
            }
            catch (Exception ex)
            {
                worker.AddError("getPermissionByGroupId() in WebStatic.cs", ex);
                return null;
            }
        }

        public static fmPermissionsClass getPermissionByUserId(FMWork worker, UInt64 user_id)
        {
            try
            {
                // Joins the user to its group and the group to its permission record in a single
                // row lookup keyed by user_id.
                DataRow DR = worker.SelectRow(
                    new List<string> { "f_users", "f_users_groups", "f_users_permissions" }, 
                    "f_users.users_groups_id=f_users_groups.users_groups_id " +
                    "AND f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id " +
                    "and f_users.users_id=" + user_id.ToString());
                // No matching row, such as an unknown user or a group without a permission record,
                // gives null rather than an exception.
                if (DR == null) return null;
                else return fmPermissionsClass.Parse(worker, DR);
            }
            catch (Exception ex)
            {
                worker.AddError("getPermissionByGroupId() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Admin_Server gets all sessions. Admin_Company and Dealer get only sessions whose
        /// user_group_id belongs to a group of a visible company. Every other permission type gets
        /// an empty list.
        /// </summary>
        public static List<fmSession> getSessionList(FMWork worker, ulong user_id)
        {
            try
            {
                List<fmSession> SL = new List<fmSession>();

                fmPermissAndCompany info = fmPermissAndCompany.LoadByUserId(worker, user_id);
                // Starting with an empty table lets the final loop add nothing for permission
                // types that match neither branch.
                DataTable DT = new DataTable();
                if (info.Permiss.Type == fmPermisType.Admin_Server) 
                    DT = worker.SelectTable("f_sessions");
                if (info.Permiss.Type == fmPermisType.Admin_Company || info.Permiss.Type == fmPermisType.Dealer)
                {
                    string sWhere = "";
                    if (info.Permiss.Type == fmPermisType.Admin_Company)
                        sWhere = "users_company_id=" + info.Company.Uid;
                    else
                    {
                        // A dealer sees the companies returned for its user group. With none, an
                        // empty list is returned before any query is built.
                        List<ulong> AL = WebStatic.getCompanyIDsByCustom(worker, getUserGroupIdByUserId(worker, user_id));
                        if (AL.Count == 0) return SL;

                        // The filter is OR-joined, so companies 3 and 7 give "users_company_id=3
                        // or users_company_id=7".
                        for (int i = 0; i < AL.Count; i++)
                        {
                            if (sWhere == "")
                                sWhere = "users_company_id=" + AL[i];
                            else
                                sWhere += " or users_company_id=" + AL[i];
                        }
                    }
                    List<string> DT1 = worker.SelectList("f_users_groups", "users_groups_id", sWhere);
                    string query = string.Empty;
                    // Every group id is followed by " or ", so groups 10 and 11 give
                    // "user_group_id=10 or user_group_id=11 or ".
                    for (int i = 0; i < DT1.Count; i++)
                            query += "user_group_id=" + DT1[i] + " or ";
                    // With no groups the query would be empty, which would not filter at all, so
                    // an empty list is returned instead.
                    if (string.IsNullOrEmpty(query)) return SL;
                    // Removes the trailing four characters " or " left by the loop above.
                    query = query.Remove(query.Length - 4);
                    DT = worker.SelectTable("f_sessions", query);
                }
                // fmSession.Parse takes only the row, unlike the other Parse calls, which also
                // receive the worker.
                for (int i = 0; i < DT.Rows.Count; i++)
                    SL.Add(fmSession.Parse(DT.Rows[i]));
                
                return SL;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getSessionList({0}) in WebStatic.cs", user_id), ex);
                return null;
            }
        }

        /// <summary>
        /// No exception handling here. The result is whatever SelectField returns for that
        /// object_id.
        /// </summary>
        public static string getObjectName(FMWork worker, ulong id_object)
        {
            return worker.SelectField("f_objects", "object_name", "object_id=" + id_object);
        }

        /// <summary>
        /// Same as getObjectName, but reading group_name from f_groups by group_id.
        /// </summary>
        public static string getGroupName(FMWork worker, ulong id_group)
        {
            return worker.SelectField("f_groups", "group_name", "group_id=" + id_group);
        }

        /// <summary>
        /// A user counts as deleted when DateDeleted differs from the default DateTime. Such a
        /// user's company id is kept in Description. Deleted users are skipped unless viewDeleted
        /// is set. Permission types other than the three handled here get an empty list.
        /// </summary>
        public static List<fmUsersClass> getUsersList(FMWork worker, UInt64 user_id, bool viewDeleted)
        {
            try
            {
                List<fmUsersClass> res = new List<fmUsersClass>();
                fmPermissAndCompany info = fmPermissAndCompany.LoadByUserId(worker, user_id);
                DataTable DT = worker.SelectTable("f_users");
                if (DT != null)
                {
                    if (info.Permiss.Type == fmPermisType.Admin_Server)
                    {
                        for (int i = 0; i < DT.Rows.Count; i++)
                        {
                            fmUsersClass user = fmUsersClass.Parse(worker, DT.Rows[i]);
                            if (!viewDeleted && user.DateDeleted != new DateTime()) continue;
                            res.Add(user);
                        }
                    }
                    if (info.Permiss.Type == fmPermisType.Admin_Company)
                    {
                        // The group list leaves out the "deleted_users" group, so an active user's
                        // group is resolved only against real groups.
                        List<fmGroupsUsersClass> GL = getUserGroupsAll(worker);
                        for (int i = 0; i < DT.Rows.Count; i++)
                        {
                            fmUsersClass user = fmUsersClass.Parse(worker, DT.Rows[i]);
                            if (!viewDeleted && user.DateDeleted != new DateTime()) continue;
                            // Active users are matched through their group's company. Deleted
                            // users are matched by parsing Description as a company id.
                            if (user.DateDeleted == new DateTime())
                            {
                                if (getUserGroupByUserGroupId(worker, GL, user.IdUsersGroup).IdCompany == info.Company.Uid)
                                    res.Add(user);
                            }
                            else
                            {
                                try
                                {
                                    // If Description does not parse as a number, the empty catch
                                    // drops that user silently instead of failing the whole list.
                                    if (Convert.ToUInt64(user.Description) == info.Company.Uid)
                                        res.Add(user);
                                }
                                catch { }
                            }
                        }
                    }
                    // Custom and Dealer users see users of every company returned by
                    // getCompanyList. Each user is added at most once because the loop breaks on
                    // the first match.
                    if (info.Permiss.Type == fmPermisType.Custom || info.Permiss.Type == fmPermisType.Dealer)
                    {
                        List<fmGroupsUsersClass> GL = getUserGroupsAll(worker);
                        List<fmCompanyClass> CL = getCompanyList(worker, user_id);
                        for (int i = 0; i < DT.Rows.Count; i++)
                        {
                            fmUsersClass user = fmUsersClass.Parse(worker, DT.Rows[i]);
                            if (!viewDeleted && user.DateDeleted != new DateTime()) continue;
                            // Deleted users are compared with each visible company's Uid via
                            // Description, and a parse failure for one company simply moves on to
                            // the next.
                            if (user.DateDeleted != new DateTime())
                            {
                                for (int j = 0; j < CL.Count; j++)
                                {
                                    try
                                    {
                                        if (Convert.ToUInt64(user.Description) == CL[j].Uid)
                                        {
                                            res.Add(user);
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                // getUserGroupByUserGroupId is called again for every company in
                                // CL, so its cost grows with the number of visible companies.
                                for (int j = 0; j < CL.Count; j++)
                                    if (getUserGroupByUserGroupId(worker, GL, user.IdUsersGroup).IdCompany == CL[j].Uid)
                                    {
                                        res.Add(user);
                                        break;
                                    }
                            }
                        }
                    }
                }
                return res;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getUsersList({0}) in WebStatic.cs", user_id), ex);
                return null;
            }
        }
        /// <summary>
        /// Deleted users are always left out, with no viewDeleted option. Errors return null, and a
        /// null table returns an empty list.
        /// </summary>
        public static List<fmUsersClass> getUsersByGroup(FMWork worker, ulong user_group_id)
        {
            List<fmUsersClass> res = new List<fmUsersClass>();
            try
            {
                DataTable DT = worker.SelectTable("f_users", "users_groups_id=" + user_group_id.ToString());
                if (DT != null)
                {
                    for (int i = 0; i < DT.Rows.Count; i++)
                    {
                        fmUsersClass user = fmUsersClass.Parse(worker, DT.Rows[i]);
                        if (user.DateDeleted != new DateTime()) continue;
                        res.Add(user);
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getUsersByGroup({0}) in WebStatic.cs", user_group_id), ex);
                return null;
            }
            return res;
        }
        /// <summary>
        /// Пользователи компании; удалённые (их компания записана в описании) - если viewDeleted
        /// </summary>
        public static List<fmUsersClass> getUserByCompanyId(FMWork worker, ulong company_id, bool viewDeleted)
        {
            List<fmUsersClass> res = new List<fmUsersClass>();
            try
            {
                // Group ids come back as strings, so each user's group id is converted to a string
                // before the Contains test.
                List<string> groups = worker.SelectList("f_users_groups", "users_groups_id", "users_company_id=" + company_id, true, "");
                DataTable DT = worker.SelectTable("f_users", false, "");
                for (int i = 0; i < DT.Rows.Count; i++)
                {
                    fmUsersClass user = fmUsersClass.Parse(worker, DT.Rows[i]);
                    // Active users are kept only if their group belongs to the company. Deleted
                    // users are matched by exact string equality between Description and the
                    // company id, with no numeric parsing.
                    if (user.DateDeleted == new DateTime())
                    {
                        if (groups.Contains(user.IdUsersGroup.ToString())) res.Add(user);
                    }
                    else if (viewDeleted && user.Description == company_id.ToString())
                        res.Add(user);
                }
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getUserByCompanyId({0}) in WebStatic.cs", company_id), ex);
                return null;
            }
            return res;
        }

        /// <summary>
        /// Reads every user group except the one named "deleted_users". Several methods here
        /// resolve group-to-company links through this list.
        /// </summary>
        static private List<fmGroupsUsersClass> getUserGroupsAll(FMWork worker)
        {
            try
            {
                List<fmGroupsUsersClass> res = new List<fmGroupsUsersClass>();
                DataTable DT = worker.SelectTable("f_users_groups");
                if (DT != null)
                {
                    for (int i = 0; i < DT.Rows.Count; i++)
                        if (!DT.Rows[i]["users_groups_name"].ToString().Equals("deleted_users"))
                            res.Add(fmGroupsUsersClass.Parse(worker, DT.Rows[i]));
                }
                return res;
            }
            catch (Exception ex)
            {
                worker.AddError("getUserGroupsAll() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the user groups the caller may see, using the same permission split as
        /// getUsersList.
        /// </summary>
        public static List<fmGroupsUsersClass> getUsersGroupsList(FMWork worker, UInt64 user_id)
        {
            try
            {
                List<fmGroupsUsersClass> res = new List<fmGroupsUsersClass>();
                fmPermissAndCompany info = fmPermissAndCompany.LoadByUserId(worker, user_id);
                
                List<fmGroupsUsersClass> GL = getUserGroupsAll(worker);
                // Admin_Server receives the list from getUserGroupsAll itself, so "deleted_users"
                // is excluded even for them.
                if (info.Permiss.Type == fmPermisType.Admin_Server)
                    return GL;
                if (info.Permiss.Type == fmPermisType.Admin_Company)
                {
                    for (int i = 0; i < GL.Count; i++)
                        if (GL[i].IdCompany == info.Company.Uid)
                            res.Add(GL[i]);
                }
                // Each group is added at most once, on the first visible company that owns it.
                // Types not covered by the branches above get an empty list.
                if (info.Permiss.Type == fmPermisType.Custom || info.Permiss.Type == fmPermisType.Dealer)
                {
                    List<fmCompanyClass> CL = getCompanyList(worker, user_id);
                    for (int i = 0; i < GL.Count; i++)
                    {
                        for (int j = 0; j < CL.Count; j++)
                            if (GL[i].IdCompany == CL[j].Uid)
                            {
                                res.Add(GL[i]);
                                break;
                            }
                    }
                }
                return res;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getGroupsUsersList({0})", user_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Maps the caller's permission type to the visible companies: all companies, the caller's
        /// own company, or those resolved from the caller's group for Custom, Dealer, User_Exp and
        /// Operator. Any other type yields an empty list.
        /// </summary>
        public static List<fmCompanyClass> getCompanyList(FMWork worker, UInt64 user_id)
        {
            try
            {
                List<fmCompanyClass> res = new List<fmCompanyClass>();
                fmPermissAndCompany info = fmPermissAndCompany.LoadByUserId(worker, user_id);
                if (info.Permiss.Type == fmPermisType.Admin_Server)
                    return getCompanyAll(worker);
                if (info.Permiss.Type == fmPermisType.Admin_Company) 
                    return new List<fmCompanyClass> { info.Company };
                if (info.Permiss.Type == fmPermisType.Custom || info.Permiss.Type == fmPermisType.Dealer || 
                    info.Permiss.Type == fmPermisType.User_Exp || info.Permiss.Type == fmPermisType.Operator)
                    return getCompanyGroupsByCustom(worker, getUserGroupIdByUserId(worker, user_id));
                return res;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompanyList({0})", user_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Works like getCompanyList but returns only company ids, drawing on the id-only helpers.
        /// </summary>
        public static List<ulong> getCompaniesIdList(FMWork worker, UInt64 user_id)
        {
            try
            {
                List<ulong> res = new List<ulong>();
                fmPermissAndCompany info = fmPermissAndCompany.LoadByUserId(worker, user_id);
                if (info.Permiss.Type == fmPermisType.Admin_Server)
                    return getCompanyIdAll(worker);
                if (info.Permiss.Type == fmPermisType.Admin_Company)
                    return new List<ulong> { info.Company.Uid };
                if (info.Permiss.Type == fmPermisType.Custom || info.Permiss.Type == fmPermisType.Dealer ||
                    info.Permiss.Type == fmPermisType.User_Exp || info.Permiss.Type == fmPermisType.Operator)
                    return getCompanyIDsByCustom(worker, getUserGroupIdByUserId(worker, user_id));
                return res;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompaniesIdList({0})", user_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Works like getCompaniesIdList but starts from a user group, so the group id goes
        /// directly to getCompanyIDsByCustom without a user lookup.
        /// </summary>
        public static List<ulong> getCompanyIDsByUserGroupId(FMWork worker, ulong user_group_id)
        {
            try
            {
                List<ulong> res = new List<ulong>();
                fmPermissAndCompany info = fmPermissAndCompany.LoadByGroupsUserId(worker, user_group_id);
                if (info.Permiss.Type == fmPermisType.Admin_Server)
                    return getCompanyIdAll(worker);
                if (info.Permiss.Type == fmPermisType.Admin_Company)
                    return new List<ulong> { info.Company.Uid };
                if (info.Permiss.Type == fmPermisType.Custom || info.Permiss.Type == fmPermisType.Dealer ||
                    info.Permiss.Type == fmPermisType.User_Exp || info.Permiss.Type == fmPermisType.Operator)
                    return getCompanyIDsByCustom(worker, user_group_id);
                return res;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompanyIDsByUserGroupId({0})", user_group_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Loads the visible companies as getCompanyList does, then fills each company's
        /// objectsInfo with object, blocked-object and user counts labelled in lng.
        /// </summary>
        public static List<fmCompanyClass> getCompanyListWithObjectsInfo(FMWork worker, UInt64 user_id, string lng)
        {
            try
            {
                List<fmCompanyClass> res = new List<fmCompanyClass>();
                fmPermissAndCompany info = fmPermissAndCompany.LoadByUserId(worker, user_id);
                if (info.Permiss.Type == fmPermisType.Admin_Server)
                    res = getCompanyAll(worker);
                if (info.Permiss.Type == fmPermisType.Admin_Company)
                    res = new List<fmCompanyClass> { info.Company };
                if (info.Permiss.Type == fmPermisType.Custom || info.Permiss.Type == fmPermisType.Dealer ||
                    info.Permiss.Type == fmPermisType.User_Exp || info.Permiss.Type == fmPermisType.Operator)
                    res = getCompanyGroupsByCustom(worker, getUserGroupIdByUserId(worker, user_id));
                // The list can be null when the group-based lookup returns null, and then it is
                // returned without adding counts.
                if (res != null)
                    foreach (fmCompanyClass c in res)
                    {
                        List<fmAccountObject> AL = fmAccount.getObjectsByCompany(worker, c.Uid);
                        int blocked = 0; int count = 0;
                        UInt32 users_count = fmCompanyClass.getUsersCountInCompany(worker, c.Uid);
                        if (AL != null)
                        {
                            // Blocked objects are counted as of the current UTC time. When no
                            // object list comes back, both counts stay 0.
                            blocked = fmAccountObject.getBlockedCount(AL, DateTime.UtcNow);
                            count = AL.Count;
                        }
                        // For 12 objects, 2 blocked and 5 users the text reads "<CountObjects>:
                        // 12;", then a line break, then "<BlockedObjects>: 2;", then a line break,
                        // then "<CountUsers>: 5".
                        c.objectsInfo = string.Format("{1}: {0};{6}{3}: {2};{6}{5}: {4}", count, lang.translate("CountObjects", lng), blocked,
                            lang.translate("BlockedObjects", lng), users_count, lang.translate("CountUsers", lng), Environment.NewLine);
                    }
                return res;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getActiveUsersList({0})", user_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Unlike most methods here, an error returns an empty list instead of null. Any uids
        /// already collected before the exception are discarded.
        /// </summary>
        public static List<ulong> getVisibleAccountsUids(FMWork worker, ulong user_group_id)
        {
            List<ulong> res = new List<ulong>();
            try
            {
                fmPermissAndCompany info = fmPermissAndCompany.LoadByGroupsUserId(worker, user_group_id);
                if (info.Permiss.Type == fmPermisType.Admin_Server)
                {
                    // Admin_Server gets every account uid, each parsed from its string value. A
                    // value that does not parse throws, and the caller gets an empty list.
                    List<string> AL = worker.SelectList("f_accounts", "uid");
                    foreach (string a in AL)
                    {
                        res.Add(UInt64.Parse(a));
                    }

                }
                if (info.Permiss.Type == fmPermisType.Admin_Company)
                {
                    List<fmAccount> AL = fmAccount.getAccountsByCompanies(worker, new List<ulong> { info.Company.Uid }, "", false);
                    foreach (fmAccount a in AL)
                    {
                        // A company administrator sees only accounts tied to exactly this one
                        // company. Accounts shared with more than one company are skipped.
                        if (a.compUids.Count > 1) continue;
                        res.Add(a.Uid);
                    }
                }
                // Custom and Dealer see every account of their visible companies, shared accounts
                // included. Other permission types get an empty list.
                if (info.Permiss.Type == fmPermisType.Custom || info.Permiss.Type == fmPermisType.Dealer)
                {
                    List<ulong> CL = getCompanyIDsByCustom(worker, user_group_id);
                    List<fmAccount> AL = fmAccount.getAccountsByCompanies(worker, CL, "", false);
                    foreach (fmAccount a in AL)
                    {
                        res.Add(a.Uid);
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getVisibleAccountsUids({0})", user_group_id), ex);
                return new List<ulong>();
            }
            return res;
        }
    }
}
