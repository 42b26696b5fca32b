/*
 * Static entry points that create, edit and delete a company's reference records (maintenance
 * entries, geozone and fueling-zone controls, routes, schedules and speed limits), plus two
 * readers for users' companies and a company's maintenance list. Every write method follows the
 * same order. It logs the request through worker.Add and checks through IsEditReferences that the
 * caller's user group may edit references. It then rejects a name or number already used within
 * the same company_id, calls the record's own save, update or delete method, writes a user action
 * log entry and returns "Ok". Problems come back as short status keys such as
 * "PermissionsNotEnough" rather than as exceptions: each body catches Exception, records it
 * through worker.AddError and returns a key. The FMWork instance passed in carries the database
 * access, the request log and the last error text, which is appended to failure log lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using NORTALIN.geoZones;
using static NORTALIN.FMUsers;

using Company = NORTALIN.FMUsers.fmCompanyClass;

namespace NORTALIN.Web
{
    /// <summary>
    /// Статические методы использующие операции методов BasePrivate
    /// </summary>

    public static partial class WebStatic
    {
        #region maintenance

        /// <summary>
        /// Inserts a maintenance entry and returns "Ok" or an untranslated status key; only the log
        /// lines go through lang.translate, so translating the result is left to the caller.
        /// </summary>
        public static string CreateMaintenance(FMWork worker, ulong Id_User, NORTALIN.Maintenance.fmMaintenance main) {
            try {
                // The request is logged before any check, so refused and failed requests still
                // leave a trace in the worker log.
                worker.Add("Creating a maintenance", "Request to create", main.getFields());
                // An Id_User of 0 skips the permission check entirely, so a zero id is treated as
                // an unrestricted caller; the Change methods below have no such bypass.
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Creating a maintenance", lang.translate("PermissionsNotEnough"), main.getFields());
                        return "PermissionsNotEnough";
                    }


                //проверить есть ли такой контроль от одной компании
                string str = worker.SelectField("f_maintenance", "maintenance_id",
                    "number=" + main.Number +
                    " and company_id="+main.Company_id,"");
                // SelectField yields the maintenance_id of a row with the same number in the same
                // company, or an empty value when there is none; any hit means the number is
                // taken. Number and Company_id enter the condition as their plain string forms,
                // e.g. "number=12 and company_id=3".
                if (!String.IsNullOrEmpty(str)) {
                    worker.Add("Creating a maintenance", lang.translate("ErrorMaintenanceExists"), main.getFields());
                    return "ErrorMaintenanceExists";
                }

                // Save returns the new id, and 0 means the insert did not happen; the id is stored
                // back on main so the logged fields include it.
                main.Uid = main.Save(worker);
                if (main.Uid != 0) {
                    worker.Add("Creating a maintenance", "Maintenance created", main.getFields());
                    // The action log receives Id_User exactly as passed, including 0 when the
                    // permission check was skipped.
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.MaintenanceCreate, "", main.getFields(), "");
                    return "Ok";
                }

                // worker.Error is appended so the log shows the database-side reason next to the
                // translated message.
                worker.Add("Creating a maintenance", lang.translate("ErrorMaintenanceNotCreate") + ". " + worker.Error, main.getFields());
                return "ErrorMaintenanceNotCreate";

            } catch (Exception ex) {
                // Exceptions are not rethrown: the message goes to the request log, the full
                // exception to AddError with main's string form for context, and the caller gets
                // the same key as for a failed insert.
                worker.Add("Creating a maintenance", "Error!", ex.Message);
                worker.AddError(String.Format("CreateMaintenance({0})",main.ToString()), ex);
                return "ErrorMaintenanceNotCreate";
            }
        }

        /// <summary>
        /// Removes a maintenance entry with no existence or dependency check; the result depends
        /// only on how many rows Delete reports.
        /// </summary>
        public static string DeleteMaintenance(FMWork worker, ulong Id_User, NORTALIN.Maintenance.fmMaintenance main) {
            try {
                worker.Add("Deleting a maintenance", "Request to create", main.getFields());
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Deleting a maintenance", lang.translate("PermissionsNotEnough"), main.getFields());
                        return "PermissionsNotEnough";
                    }


                // A result of 0 means nothing matched, which is reported as
                // ErrorMaintenanceNotDelete rather than as already deleted.
                int del = main.Delete(worker);
                if (del > 0) {
                    worker.Add("Deleting a maintenance", "Maintenance deleted", main.getFields());
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.MaintenanceDelete, "", main.getFields(), "");
                    return "Ok";
                }
                worker.Add("Deleting a maintenance", lang.translate("ErrorMaintenanceNotDelete") + ". " + worker.Error, main.getFields());
                return "ErrorMaintenanceNotDelete";
            } catch (Exception ex) {
                worker.Add("Deleting a maintenance", "Error!", ex.Message);
                worker.AddError(String.Format("DeleteMaintenance({0})", main.ToString()), ex);
                return "ErrorMaintenanceNotDelete";
            }
        }

        /// <summary>
        /// Updates a maintenance entry. The permission check runs for every Id_User here, including
        /// 0, so a zero id gets whatever group getUserGroupIdByUserId finds for it.
        /// </summary>
        public static string ChangeMaintenance(FMWork worker, ulong Id_User, NORTALIN.Maintenance.fmMaintenance main) {
            try {
                worker.Add("Editing a maintenance", "Request to edit", main.getFields());
                if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                    worker.Add("Editing a maintenance", lang.translate("PermissionsNotEnough"), main.getFields());
                    return "PermissionsNotEnough";
                }


                // The duplicate search excludes the record's own maintenance_id, so saving an
                // entry without changing its number does not collide with itself; e.g. Uid 8 with
                // number 12 fails only if another row in the same company also has number 12.
                string str = worker.SelectField("f_maintenance", "maintenance_id",
                    "number=" + main.Number +
                    " and maintenance_id<>" + main.Uid +
                    " and company_id="+main.Company_id, "");
                if (!String.IsNullOrEmpty(str)) {
                    worker.Add("Editing a maintenance", lang.translate("ErrorMaintenanceExists"), main.getFields());
                    return "ErrorMaintenanceExists";
                }

                // Update's result counts as success whenever it is 0 or more, so an update that
                // changed no rows still returns "Ok"; only a negative value is a failure.
                int upd = main.Update(worker);
                if (upd > -1) {
                    worker.Add("Editing a maintenance", "Maintenance updated", main.getFields());
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.MaintenanceChange, "", main.getFields(), "");
                    return "Ok";
                }
                worker.Add("Editing a maintenance", lang.translate("ErrorMaintenanceNotUpdate") + ". " + worker.Error, main.getFields());
                return "ErrorMaintenanceNotUpdate";
            } catch (Exception ex) {
                worker.Add("Editing a maintenance", "Error!", ex.Message);
                worker.AddError(String.Format("ChangeMaintenance({0})", main.ToString()), ex);
                return "ErrorMaintenanceNotUpdate";
            }
        }
        #endregion maintenance


        #region geo
        /// <summary>
        /// Creates a geozone control; names must be unique per company and are compared as the
        /// quoted SQL literal built by quoteSqlText.
        /// </summary>
        public static string CreateGeozoneControl(FMWork worker, ulong Id_User, fmGeoZoneControl control) {
            try {
                worker.Add("Creating a control geozone", "Request to create", control.getFields());
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Creating a control geozone", lang.translate("PermissionsNotEnough"), control.getFields());
                        return "PermissionsNotEnough";
                    }


                //проверить есть ли такой контроль от одной компании
                string strС_id = worker.SelectField("f_geozones_control", "geozones_control_id",
                    "name=" + quoteSqlText(control.Name) +
                    " and company_id="+control.Сompany_id,
                    "");
                // A non-empty geozones_control_id means another control in this company already
                // has exactly this name; the same name in another company is allowed.
                if (!String.IsNullOrEmpty(strС_id)) {
                    worker.Add("Creating a control geozone", lang.translate("ErrorGeoControlExists"), control.getFields());
                    return "ErrorGeoControlExists";
                }

                // Insert returns the new id; 0 signals that the row was not created.
                control.Uid = control.Insert(worker);
                if (control.Uid != 0) {
                    worker.Add("Creating a control geozone", "Control geozone created", control.getFields());
                    // The action log is written only after a successful insert, so rejected or
                    // failed requests add nothing to the user action log.
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.GeozoneControlCreate, "", control.getFields(), "");
                    return "Ok";
                }

                worker.Add("Creating a control geozone", lang.translate("ErrorGeoControlNotCreate") + ". " + worker.Error, control.getFields());
                return "ErrorGeoControlNotCreate";

            } catch (Exception ex) {
                worker.Add("Creating a control geozone", "Error!", ex.Message);
                worker.AddError(String.Format("CreateGeozoneControl({0})", control.ToString()), ex);
                return "ErrorGeoControlNotCreate";
            }
        }

        /// <summary>
        /// создание контрольной зоны заправок
        /// </summary>
        public static string CreateFuelingzoneControl(FMWork worker, ulong Id_User, fmFuelingZoneControl control)
        {
            // Runs the same steps as CreateGeozoneControl, but against the table named by
            // fmFuelingZoneControl.table_name, keyed by fuelings_control_id, and with
            // fueling-specific status keys.
            try
            {
                worker.Add("Creating a control Fueling zone", "Request to create", control.getFields());
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, "")))
                    {
                        worker.Add("Creating a control Fueling zone", lang.translate("PermissionsNotEnough"), control.getFields());
                        return "PermissionsNotEnough";
                    }


                //проверить есть ли такой контроль от одной компании
                string strС_id = worker.SelectField(fmFuelingZoneControl.table_name, "fuelings_control_id",
                    "name=" + quoteSqlText(control.Name) +
                    " and company_id=" + control.Сompany_id,
                    "");
                // Uniqueness is per name within one company_id.
                if (!String.IsNullOrEmpty(strС_id))
                {
                    worker.Add("Creating a control Fueling zone", lang.translate("ErrorFuelingControlExists"), control.getFields());
                    return "ErrorFuelingControlExists";
                }

                // Uid takes the id returned by Insert, and the check below treats 0 as a failed
                // insert.
                control.Uid = control.Insert(worker);
                if (control.Uid != 0)
                {
                    worker.Add("Creating a control geozone", "Control geozone created", control.getFields());
                    // The action code FuelingzoneControlCreate keeps fueling-zone events apart
                    // from geozone ones in the user action log.
                    BaseManager.UserActionLog(worker, Id_User, (ulong)Base.fmLogAction.FuelingzoneControlCreate, "", control.getFields(), "");
                    return "Ok";
                }

                worker.Add("Creating a control Fueling zone", lang.translate("ErrorFuelingControlNotCreate") + ". " + worker.Error, control.getFields());
                return "ErrorFuelingControlNotCreate";

            }
            catch (Exception ex)
            {
                worker.Add("Creating a control Fueling zone", "Error!", ex.Message);
                worker.AddError(String.Format("CreateGeozoneControl({0})", control.ToString()), ex);
                return "ErrorFuelingControlNotCreate";
            }
        }

        /// <summary>
        /// Edits a geozone control. The permission check is unconditional, and the name must stay
        /// unique in the company apart from the control itself.
        /// </summary>
        public static string ChangeGeozoneControl(FMWork worker, ulong Id_User, fmGeoZoneControl control) {
            try {
                worker.Add("Editing a control geozone", "Request to edit", control.getFields());
                if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                    worker.Add("Editing a control geozone", lang.translate("PermissionsNotEnough"), control.getFields());
                    return "PermissionsNotEnough";
                }


                //проверить есть ли такой контроль от одной компании
                string strС_id = worker.SelectField("f_geozones_control", "geozones_control_id",
                    "name=" + quoteSqlText(control.Name) +
                    " and geozones_control_id<>" + control.Uid +
                    " and company_id="+control.Сompany_id, "");
                // Excluding geozones_control_id equal to Uid lets a control keep its current name
                // through an edit.
                if (!String.IsNullOrEmpty(strС_id)) {
                    worker.Add("Editing a control geozone", lang.translate("ErrorGeoControlExists"), control.getFields());
                    return "ErrorGeoControlExists";
                }

                // As with the other edits, only a result below 0 is a failure; 0 updated rows
                // still returns "Ok".
                int upd = control.Update(worker);
                if (upd > -1) {
                    worker.Add("Editing a control geozone", "Control geozone updated", control.getFields());
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.GeozoneControlChange, "", control.getFields(), "");
                    return "Ok";
                }
                worker.Add("Editing a control geozone", lang.translate("ErrorGeoControlNotUpdate") + ". " + worker.Error, control.getFields());
                return "ErrorGeoControlNotUpdate";
            } catch (Exception ex) {
                worker.Add("Editing a control geozone", "Error!", ex.Message);
                worker.AddError(String.Format("ChangeGeozoneControl({0})", control.ToString()), ex);
                return "ErrorGeoControlNotUpdate";
            }
        }

        /// <summary>
        /// изменение контрльной зоны заправок
        /// </summary>
        public static string ChangeFuelingzoneControl(FMWork worker, ulong Id_User, fmFuelingZoneControl control)
        {
            // Edits a fueling-zone control with the same permission and uniqueness rules as the
            // geozone version; failures here use the general "ErrorSave" key instead of a
            // fueling-specific one.
            try
            {
                worker.Add("Editing a control Fueling zone", "Request to edit", control.getFields());
                if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, "")))
                {
                    worker.Add("Editing a control Fueling zone", lang.translate("PermissionsNotEnough"), control.getFields());
                    return "PermissionsNotEnough";
                }


                //проверить есть ли такой контроль от одной компании
                string strС_id = worker.SelectField(fmFuelingZoneControl.table_name, "fuelings_control_id",
                    "name=" + quoteSqlText(control.Name) +
                    " and fuelings_control_id<>" + control.Uid +
                    " and company_id=" + control.Сompany_id, "");
                // The control's own row is excluded through fuelings_control_id<>Uid, so only a
                // different control with the same name in the same company blocks the edit.
                if (!String.IsNullOrEmpty(strС_id))
                {
                    worker.Add("Editing a control Fueling zone", lang.translate("ErrorFuelingControlExists"), control.getFields());
                    return "ErrorFuelingControlExists";
                }

                // Any result of 0 or above is taken as a successful save.
                int upd = control.Update(worker);
                if (upd > -1)
                {
                    worker.Add("Editing a control Fueling zone", "Control Fueling zone updated", control.getFields());
                    BaseManager.UserActionLog(worker, Id_User, (ulong)Base.fmLogAction.FuelingzoneControlChange, "", control.getFields(), "");
                    return "Ok";
                }
                // Both this path and the exception path return "ErrorSave", so callers cannot tell
                // a failed update from an exception by the key alone.
                worker.Add("Editing a control Fueling zone", lang.translate("ErrorSave") + ". " + worker.Error, control.getFields());
                return "ErrorSave";
            }
            catch (Exception ex)
            {
                worker.Add("Editing a control Fueling zone", "Error!", ex.Message);
                worker.AddError(String.Format("ChangeFuelingzoneControl({0})", control.ToString()), ex);
                return "ErrorSave";
            }
        }
        /// <summary>
        /// Удаление контрольной зоны
        /// </summary>
        public static string DeleteGeozoneControl(FMWork worker, ulong Id_User, fmGeoZoneControl control, string lng)
        {
            // Deletes a geozone control. Unlike the other methods, its refusal and failure results
            // are text already translated into lng, while success still returns the bare "Ok", so
            // callers must compare against "Ok" and not against status keys.
            try
            {
                worker.Add("Deleting a control geozone", "Request to create", control.getFields());
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, "")))
                    {
                        // The log text is translated into en-us whatever lng is, so the log stays
                        // in one language while the caller receives text in its own.
                        worker.Add("Deleting a control geozone", lang.translate("PermissionsNotEnough", "en-us"), control.getFields());
                        return lang.translate("PermissionsNotEnough", lng);
                    }


                // Composite sensors that refer to this control block its deletion; the call
                // returns their names for lng, and an empty or null result means nothing refers to
                // the control.
                string compositSensorsNames = NORTALIN.CompositSensor.FCompositSensor.GetCompositSensorsNamesForGeoZoneControl(worker, 
                    (ulong)control.Uid, lng);
                if (!String.IsNullOrEmpty(compositSensorsNames))
                {
                    worker.Add("Deleting a control geozone", 
                        lang.translate("ErrorControlGeoComposit") + ": " + compositSensorsNames, 
                        "control_id: " + control.Uid
                        );
                    // The returned message lists the blocking sensor names after ": ", so the user
                    // can see which sensors to change before the control can be removed.
                    return lang.translate("ErrorControlGeoComposit", lng) + ": " + compositSensorsNames;
                }

                // Delete is reached only when no composite sensor depends on the control, and a
                // result of 0 rows is reported as a failure.
                int del = control.Delete(worker);
                if (del > 0) {
                    worker.Add("Deleting a control geozone", "Control geozone deleted", control.getFields());
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.GeozoneControlDelete, "", control.getFields(), "");
                    return "Ok";
                }
                worker.Add("Deleting a control geozone", lang.translate("ErrorGeoControlNotDelete") + ". " + worker.Error, control.getFields());
                return lang.translate("ErrorGeoControlNotDelete", lng);

            }
            catch (Exception ex) {
                worker.Add("Deleting a control geozone", "Error!", ex.Message);
                worker.AddError(String.Format("DeleteGeozoneControl({0})", control.ToString()), ex);
                // Even an exception ends in translated text in the caller's language rather than
                // in the exception message.
                return lang.translate("ErrorGeoControlNotDelete", lng);
            }
        }

        /// <summary>
        /// Удаление контрольной зоны заправок
        /// </summary>
        public static string DeleteFuelingzoneControl(FMWork worker, ulong Id_User, fmFuelingZoneControl control)
        {
            // Deletes a fueling-zone control. Unlike DeleteGeozoneControl it does not look for
            // composite sensors first and returns untranslated keys.
            try
            {
                worker.Add("Deleting a control Fueling zone", "Request to delete", control.getFields());
                if (Id_User != 0)
                {
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, "")))
                    {
                        worker.Add("Deleting a control Fueling zone", lang.translate("PermissionsNotEnough"), control.getFields());
                        return "PermissionsNotEnough";
                    }
                }
                // Success needs at least one deleted row; 0 becomes ErrorFuelingControlNotDelete.
                int del = control.Delete(worker);
                if (del > 0)
                {
                    worker.Add("Deleting a control Fueling zone", "Control Fueling zone deleted", control.getFields());
                    BaseManager.UserActionLog(worker, Id_User, (ulong)Base.fmLogAction.FuelingzoneControlDelete, "", control.getFields(), "");
                    return "Ok";
                }
                worker.Add("Deleting a control Fueling zone", lang.translate("ErrorFuelingControlNotDelete") + ". " + worker.Error, control.getFields());
                return "ErrorFuelingControlNotDelete";

            }
            catch (Exception ex)
            {
                worker.Add("Deleting a control Fueling zone", "Error!", ex.Message);
                worker.AddError(String.Format("DeleteGeozoneControl({0})", control.ToString()), ex);
                return "ErrorFuelingControlNotDelete";
            }
        }
        #endregion geo


        #region route
        /// <summary>
        /// Creates a route. Route names must be unique within a company, and the new id is kept in
        /// Route_id rather than Uid.
        /// </summary>
        public static string CreateRoute(FMWork worker, ulong Id_User, NORTALIN.Routes.fmRoute route) {
            try {
                worker.Add("Creating a route", "Request to create", route.getFields());
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Creating a route", lang.translate("PermissionsNotEnough"), route.getFields());
                        return "PermissionsNotEnough";
                    }


                //проверить есть ли такой контроль от одной компании
                string str = worker.SelectField("f_routes", "route_id",
                    "name=" + quoteSqlText(route.Name) +
                    " and company_id="+route.Company_id,
                    "");
                // Any route_id returned for the same quoted name and company_id rejects the
                // request.
                if (!String.IsNullOrEmpty(str)) {
                    worker.Add("Creating a route", lang.translate("ErrorRouteExists"), route.getFields());
                    return "ErrorRouteExists";
                }

                // Save returns the new route id; 0 means the route was not stored.
                route.Route_id = route.Save(worker);
                if (route.Route_id != 0) {
                    worker.Add("Creating a route", "Route created", route.getFields());
                    BaseManager.UserActionLog(worker, Id_User, (ulong)Base.fmLogAction.RouteCreate, "", route.getFields(), "");
                    return "Ok";
                }

                worker.Add("Creating a route", lang.translate("ErrorRouteNotCreate") + ". " + worker.Error, route.getFields());
                return "ErrorRouteNotCreate";

            } catch (Exception ex) {
                worker.Add("Creating a route", "Error!", ex.Message);
                worker.AddError(String.Format("CreateRoute({0})", route.ToString()), ex);
                return "ErrorRouteNotCreate";
            }
        }

        /// <summary>
        /// Edits a route; the duplicate search leaves out the route's own Route_id, so an unchanged
        /// name is allowed.
        /// </summary>
        public static string ChangeRoute(FMWork worker, ulong Id_User, NORTALIN.Routes.fmRoute route) {
            try {
                worker.Add("Editing a route", "Request to edit", route.getFields());
                if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                    worker.Add("Editing a route", lang.translate("PermissionsNotEnough"), route.getFields());
                    return "PermissionsNotEnough";
                }


                //проверить есть ли такой контроль от одной компании
                string str = worker.SelectField("f_routes", "route_id",
                    "name=" + quoteSqlText(route.Name) +
                    " and route_id<>" + route.Route_id +
                    " and company_id="+route.Company_id, "");
                if (!String.IsNullOrEmpty(str)) {
                    worker.Add("Editing a route", lang.translate("ErrorRouteExists"), route.getFields());
                    return "ErrorRouteExists";
                }

                // Update counts as successful for any result above -1.
                int upd = route.Update(worker);
                if (upd > -1) {
                    worker.Add("Editing a route", "Route updated", route.getFields());
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.RouteChange, "", route.getFields(), "");
                    return "Ok";
                }
                worker.Add("Editing a route", lang.translate("ErrorRouteNotUpdate") + ". " + worker.Error, route.getFields());
                return "ErrorRouteNotUpdate";
            } catch (Exception ex) {
                worker.Add("Editing a route", "Error!", ex.Message);
                worker.AddError(String.Format("ChangeRoute({0})", route.ToString()), ex);
                return "ErrorRouteNotUpdate";
            }
        }

        /// <summary>
        /// Deletes a route. Unlike the other delete methods, it passes back whatever reason
        /// route.Delete gives for refusing instead of a fixed key.
        /// </summary>
        public static string DeleteRoute(FMWork worker, ulong Id_User, NORTALIN.Routes.fmRoute route) {
            try {
                worker.Add("Deleting a route", "Request to create", route.getFields());
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Deleting a route", lang.translate("PermissionsNotEnough"), route.getFields());
                        return "PermissionsNotEnough";
                    }


                // route.Delete reports by string: empty or null means the route was removed, and
                // anything else is a reason for refusal.
                string del = route.Delete(worker);
                if (String.IsNullOrEmpty(del)) {
                    worker.Add("Deleting a route", "Route deleted", route.getFields());
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.RouteDelete, "", route.getFields(), "");
                    return "Ok";
                }

                // When the reason is a known translation key it is logged translated, but the
                // caller still receives the raw key and can translate it itself.
                if (lang.ContainsKey(del)) {
                    worker.Add("Deleting a route", lang.translate(del)+ ". " + worker.Error, route.getFields());
                    return del;
                }
                // Reasons that are not translation keys are logged and returned as plain text.
                worker.Add("Deleting a route", del + ". " + worker.Error, route.getFields());
                return del;
            } catch (Exception ex) {
                worker.Add("Deleting a route", "Error!", ex.Message);
                worker.AddError(String.Format("DeleteRoute({0})", route.ToString()), ex);
                // The exception message itself goes back to the caller here, not a fixed key.
                return ex.Message;
            }
        }
        #endregion route


        #region schedule
        /// <summary>
        /// Creates a schedule when schedule_id is 0 and otherwise edits the existing one, each
        /// branch with its own try block and log titles. A null schedule returns the literal
        /// "schedule==null" without logging anything.
        /// </summary>
        public static string CreateOrChangeSchedule(FMWork worker, ulong Id_User, NORTALIN.Schedules.fmSchedule schedule) {
            if (schedule != null) {
                #region Создание расписания
                if (schedule.schedule_id == 0) {
                    try {
                        worker.Add("Creating a schedule", "Request to create", schedule.getFields());
                        // Only the creation branch lets Id_User 0 skip the permission check.
                        if (Id_User != 0)
                            if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                                worker.Add("Creating a schedule", lang.translate("PermissionsNotEnough"), schedule.getFields());
                                return "PermissionsNotEnough";
                            }


                        //проверить есть ли такой контроль от одной компании
                        string str = worker.SelectField("f_schedules", "uid",
                            "sch_name=" + quoteSqlText(schedule.name) +
                            " and company_id="+schedule.company_id,
                            "");
                        // Schedule names, stored in sch_name, must be unique per company_id; a
                        // match comes back as its uid.
                        if (!String.IsNullOrEmpty(str)) {
                            worker.Add("Creating a schedule", lang.translate("ErrorScheduleExists"), schedule.getFields());
                            return "ErrorScheduleExists";
                        }

                        // With isRNIS on, a new work schedule is refused if one already exists.
                        // The count covers all rows with is_work_shed=1 and has no company filter,
                        // so a work schedule in any company blocks another.
                        if (isRNIS && schedule.isWorkShedule)
                        {
                            // Passing fmFunctionDB.Count makes SelectField return a count of uid
                            // values, so the result is a number held as text.
                            string strIsWorkShed = worker.SelectField("f_schedules", "uid",
                                "is_work_shed=" + 1,
                                fmFunctionDB.Count,
                                "");
                            // Both an empty result and "0" mean no work schedule exists yet; e.g.
                            // "1" rejects the request.
                            if (!String.IsNullOrEmpty(strIsWorkShed) && strIsWorkShed != "0")
                            {
                                // The log message for this case is translated into ru-ru
                                // regardless of other settings.
                                worker.Add("Creating a schedule", lang.translate("ErrorScheduleReportExists", "ru-ru"), schedule.getFields());
                                return "ErrorScheduleReportExists";//"В системе уже создан отчет по графику работы";
                            }
                        }

                        // For creation the return value of Save2db is not used; success is judged
                        // by schedule_id being non-zero afterwards.
                        schedule.Save2db(worker);
                        if (schedule.schedule_id != 0) {
                            worker.Add("Creating a schedule", "Schedule created", schedule.getFields());
                            BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.ScheduleCreate, "", schedule.getFields(), "");
                            return "Ok";
                        }

                        worker.Add("Creating a schedule", lang.translate("ErrorScheduleNotCreate") + ". " + worker.Error, schedule.getFields());
                        return "ErrorScheduleNotCreate";
                    } catch (Exception ex) {
                        worker.Add("Creating a schedule", "Error!", ex.Message);
                        worker.AddError(String.Format("CreateOrChangeSchedule({0})", schedule.ToString()), ex);
                        return "ErrorScheduleNotUpdate";
                    }
                }
                #endregion Создание расписания

                #region обновление расписания или копирование
                else {
                    try {
                        worker.Add("Editing a schedule", "Request to edit", schedule.getFields());
                        // Editing always checks permissions, including for Id_User 0.
                        if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                            worker.Add("Editing a schedule", lang.translate("PermissionsNotEnough"), schedule.getFields());
                            return "PermissionsNotEnough";
                        }

                        //проверить есть ли такой контроль от одной компании
                        string str = worker.SelectField("f_schedules", "uid",
                            "sch_name=" + quoteSqlText(schedule.name) +
                            " and company_id="+schedule.company_id+
                            " and uid<>" + schedule.schedule_id,
                            "");
                        // The schedule's own uid is excluded, so keeping its current name is not a
                        // conflict.
                        if (!String.IsNullOrEmpty(str)) {
                            worker.Add("Editing a schedule", lang.translate("ErrorScheduleExists"), schedule.getFields());
                            return "ErrorScheduleExists";
                        }

                        if (isRNIS && schedule.isWorkShedule)
                        {
                            // The schedule's own uid is excluded here, so re-saving the one
                            // existing work schedule does not trip the check against a second one.
                            string strIsWorkShed = worker.SelectField("f_schedules", "uid",
                                "is_work_shed=" + 1 +
                                " and uid<>" + schedule.schedule_id,
                                fmFunctionDB.Count,
                                "");
                            if (!String.IsNullOrEmpty(strIsWorkShed) && strIsWorkShed != "0")
                            {
                                worker.Add("Creating a schedule", lang.translate("ErrorScheduleReportExists", "ru-ru"), schedule.getFields());
                                return "ErrorScheduleReportExists";//"В системе уже создан отчет по графику работы";
                            }
                        }

                        // Here the result of Save2db decides: any value above -1 counts as a
                        // successful update.
                        int upd = schedule.Save2db(worker);
                        if (upd > -1) {
                            worker.Add("Editing a schedule", "Schedule updated", schedule.getFields());
                            BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.ScheduleChange, "", schedule.getFields(), "");
                            return "Ok";
                        }
                        worker.Add("Editing a schedule", lang.translate("ErrorScheduleNotUpdate") + ". " + worker.Error, schedule.getFields());
                        return "ErrorScheduleNotUpdate";
                    }
                    catch (Exception ex) {
                        worker.Add("Editing a schedule", "Error!", ex.Message);
                        worker.AddError(String.Format("CreateOrChangeSchedule({0})", schedule.ToString()), ex);
                        return "ErrorScheduleNotUpdate";
                    }
                }
                #endregion обновление расписания или копирование
            }
            // Reached only when schedule is null, since every path inside both branches returns.
            return "schedule==null";
        }

        /// <summary>
        /// Deletes a schedule with no check for records that use it; success needs Delete to report
        /// at least one row.
        /// </summary>
        public static string DeleteSchedule(FMWork worker, ulong Id_User, NORTALIN.Schedules.fmSchedule schedule) {
            try {
                worker.Add("Deleting a schedule", "Request to create", schedule.getFields());
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Deleting a schedule", lang.translate("PermissionsNotEnough"), schedule.getFields());
                        return "PermissionsNotEnough";
                    }


                int del = schedule.Delete(worker);
                if (del > 0) {
                    worker.Add("Deleting a schedule", "Schedule deleted", schedule.getFields());
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.ScheduleDelete, "", schedule.getFields(), "");
                    return "Ok";
                }
                worker.Add("Deleting a schedule", lang.translate("ErrorScheduleNotDelete") + ". " + worker.Error, schedule.getFields());
                // A result of 0 rows ends here as ErrorScheduleNotDelete, with worker.Error added
                // to the log line.
                return "ErrorScheduleNotDelete";
            } catch (Exception ex) {
                worker.Add("Deleting a schedule", "Error!", ex.Message);
                worker.AddError(String.Format("DeleteSchedule({0})", schedule.ToString()), ex);
                return "ErrorScheduleNotDelete";
            }
        }

        #endregion schedule



        #region speedlim
        /// <summary>
        /// Creates a speed limit, rejecting a name already used in the same company; Id_User 0
        /// skips the permission check, as in the other create methods.
        /// </summary>
        public static string CreateSpeedLimit(FMWork worker, ulong Id_User, NORTALIN.SpeedLimit.fmSpeedLimit speedLim) {
            try {
                worker.Add("Creating a speed limit", "Request to create", speedLim.getFields());
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Creating a speed limit", lang.translate("PermissionsNotEnough"), speedLim.getFields());
                        return "PermissionsNotEnough";
                    }


                //проверить есть ли такой контроль от одной компании
                string str = worker.SelectField("f_speed_limit", "speed_limit_id",
                    "name=" + quoteSqlText(speedLim.Name) +
                    " and company_id="+speedLim.Сompany_id, "");
                if (!String.IsNullOrEmpty(str)) {
                    worker.Add("Creating a speed limit", lang.translate("ErrorSpeedLimitExists"), speedLim.getFields());
                    return "ErrorSpeedLimitExists";
                }

                // Insert's return value becomes the Uid; 0 means nothing was created.
                speedLim.Uid = speedLim.Insert(worker);
                if (speedLim.Uid != 0) {
                    worker.Add("Creating a speed limit", "Speed limit created", speedLim.getFields());
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.SpeedLimitCreate, "", speedLim.getFields(), "");
                    return "Ok";
                }

                worker.Add("Creating a speed limit", lang.translate("ErrorSpeedLimitNotCreate") + ". " + worker.Error, speedLim.getFields());
                return "ErrorSpeedLimitNotCreate";

            } catch (Exception ex) {
                worker.Add("Creating a speed limit", "Error!", ex.Message);
                worker.AddError(String.Format("CreateSpeedLimit({0})", speedLim.ToString()), ex);
                return "ErrorSpeedLimitNotCreate";
            }
        }

        /// <summary>
        /// Edits a speed limit; the duplicate search excludes speed_limit_id equal to the limit's
        /// own Uid, so its current name stays valid.
        /// </summary>
        public static string ChangeSpeedLimit(FMWork worker, ulong Id_User, NORTALIN.SpeedLimit.fmSpeedLimit speedLim) {
            try {
                worker.Add("Editing a speed limit", "Request to edit", speedLim.getFields());
                if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                    worker.Add("Editing a speed limit", lang.translate("PermissionsNotEnough"), speedLim.getFields());
                    return "PermissionsNotEnough";
                }


                //проверить есть ли такой контроль от одной компании
                string str = worker.SelectField("f_speed_limit", "speed_limit_id",
                    "name=" + quoteSqlText(speedLim.Name) +
                    " and company_id="+speedLim.Сompany_id+
                    " and speed_limit_id<>"+speedLim.Uid, "");
                if (!String.IsNullOrEmpty(str)) {
                    worker.Add("Editing a speed limit", lang.translate("ErrorSpeedLimitExists"), speedLim.getFields());
                    return "ErrorSpeedLimitExists";
                }

                // An update result of 0 or more is taken as success.
                int upd = speedLim.Update(worker);
                if (upd > -1) {
                    worker.Add("Editing a speed limit", "Speed limit updated", speedLim.getFields());
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.SpeedLimitChange, "", speedLim.getFields(), "");
                    return "Ok";
                }
                worker.Add("Editing a speed limit", lang.translate("ErrorSpeedLimitNotUpdate") + ". " + worker.Error, speedLim.getFields());
                return "ErrorSpeedLimitNotUpdate";
            } catch (Exception ex) {
                worker.Add("Editing a speed limit", "Error!", ex.Message);
                worker.AddError(String.Format("ChangeSpeedLimit({0})", speedLim.ToString()), ex);
                return "ErrorSpeedLimitNotUpdate";
            }
        }

        /// <summary>
        /// Deletes a speed limit; 0 affected rows is reported as ErrorSpeedLimitNotDelete.
        /// </summary>
        public static string DeleteSpeedLimit(FMWork worker, ulong Id_User, NORTALIN.SpeedLimit.fmSpeedLimit speedLim) {
            try {
                worker.Add("Deleting a speed limit", "Request to create", speedLim.getFields());
                if (Id_User != 0)
                    if (!IsEditReferences(worker, getUserGroupIdByUserId(worker, Id_User, ""))) {
                        worker.Add("Deleting a speed limit", lang.translate("PermissionsNotEnough"), speedLim.getFields());
                        return "PermissionsNotEnough";
                    }


                int del = speedLim.Delete(worker);
                if (del > 0) {
                    worker.Add("Deleting a speed limit", "Speed limit deleted", speedLim.getFields());
                    BaseManager.UserActionLog(worker,Id_User, (ulong)Base.fmLogAction.SpeedLimitDelete, "", speedLim.getFields(), "");
                    return "Ok";
                }
                worker.Add("Deleting a speed limit", lang.translate("ErrorSpeedLimitNotDelete") + ". " + worker.Error, speedLim.getFields());
                return "ErrorSpeedLimitNotDelete";
            } catch (Exception ex) {
                worker.Add("Deleting a speed limit", "Error!", ex.Message);
                worker.AddError(String.Format("DeleteSpeedLimit({0})", speedLim.ToString()), ex);
                return "ErrorSpeedLimitNotDelete";
            }
        }

        #endregion speedlim

        // методы использующие операции методов BasePrivate
        #region методы использующие операции методов BasePrivate
        /// <summary>
        /// Получить список пользователей и их компаний
        /// </summary>
        public static Dictionary<ulong, Company> getDictUserIdAndCompany(FMWork worker, List<fmUsersClass> users) {
            // Builds a map from user id to that user's company by joining f_users, f_users_groups
            // and f_users_company in one query; each user's company is reached through the user's
            // group.
            try {
                Dictionary<ulong, Company> usCompType = new Dictionary<ulong, Company>();

                string cond = String.Empty;
                // Each user adds a clause plus a trailing " or "; e.g. users with Uid 5 and 7 give
                // "u.users_id=5 or u.users_id=7 or ". A null list throws here and ends in the
                // catch block.
                for (int i = 0; i < users.Count; i++) cond += "u.users_id=" + users[i].Uid + " or ";
                // Removing the last four characters strips the final " or ", leaving "u.users_id=5
                // or u.users_id=7".
                if (cond.Length > 0) cond = cond.Remove(cond.Length - 4);
                // An empty users list leaves cond empty, so only the join conditions apply and
                // every user with a group and a company is returned. Otherwise the id clauses are
                // wrapped in parentheses so the or chain cannot loosen the join.
                if(String.IsNullOrEmpty(cond)) cond = "u.users_groups_id=g.users_groups_id and g.users_company_id=c.users_company_id";
                else cond = "u.users_groups_id=g.users_groups_id and g.users_company_id=c.users_company_id and (" + cond + ")";

                // Only users_id and the company columns are selected, and each row is then parsed
                // into a company object.
                DataTable dt = worker.SelectTable(new List<string> { "f_users as u", "f_users_groups as g", "f_users_company as c" }, new List<string>() { "u.users_id", "c.*" }, cond, false, "");
                for (int i = 0; i < dt.Rows.Count; i++) {
                    ulong userId = Convert.ToUInt64(dt.Rows[i]["users_id"]);
                    FMUsers.fmCompanyClass company1 = FMUsers.fmCompanyClass.Parse(worker, dt.Rows[i]);
                    // Dictionary.Add throws on a repeated user id; that, like any other error,
                    // goes to the catch block and makes the whole method return null rather than a
                    // partial map.
                    usCompType.Add(userId, company1);
                }
                return usCompType;
            } catch (Exception ex) {
                worker.AddError("getDictUserIdAndCompany() in WebStatic.cs", ex);
                // Callers must handle null, which signals an error, as distinct from an empty
                // dictionary, which means no matching rows.
                return null;
            }
        }

        /// <summary>
        /// Получить список ТО
        /// </summary>
        public static List<NORTALIN.Maintenance.fmMaintenance> getMaintenanceList(FMWork worker, ulong current_company) {
            try {
                List<NORTALIN.Maintenance.fmMaintenance> maintenanceList = new List<NORTALIN.Maintenance.fmMaintenance>();
                // Selects every f_maintenance row for the given company; the id is written into
                // the condition as a number.
                DataTable dt = worker.SelectTable("f_maintenance", "company_id=" + current_company, false, "");
                // A null table yields an empty list, while an exception yields null, so callers
                // can tell no data apart from a failure.
                if (dt != null) {
                    for (int i = 0; i < dt.Rows.Count; i++) maintenanceList.Add(NORTALIN.Maintenance.fmMaintenance.Parse(worker, dt.Rows[i]));
                }
                return maintenanceList;
            } catch (Exception ex) {
                worker.AddError("getMaintenanceList() in WebStatic.cs", ex);
                return null;
            }
        }
        #endregion методы использующие операции методов BasePrivate

    }
}
