/*
 * Administrative operations on permissions, user groups and users. Each operation returns a status
 * string: "Ok - id:" followed by the record id on success, or an error key when the request is
 * refused or fails. Every method first writes the request to the worker log and checks that the
 * caller's group passes IsAccessAdmin. It then checks the database for duplicate names or
 * dependent rows, removes linked rows, and only then saves, updates or deletes through the model
 * object. Successful changes are written twice: once to the worker log and once to
 * BaseManager.UserActionLog, under a numeric action code from 4 to 11. Exceptions are caught,
 * logged through worker.Add and worker.AddError, and mapped to the method's failure key, so
 * callers get a string back rather than an exception.
 */
using NORTALIN;
using static NORTALIN.FMUsers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.Web;
using System.Web.SessionState;
using System.Windows.Forms;

namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        //Методы работы с пользователями и группами пользователей
        #region Список методов
        //ChangePermiss
        //CreatePermiss
        //ChangePermiss
        //DeletePermiss
        //DeletePermiss
        //CreateUsersGroup
        //ChangeUsersGroup
        //DeleteUsersGroup
        //CreateUser
        //ChangeUser
        #endregion
        
        #region MainMethods

        [Obsolete("Какой-то дебильный метод! Совершенно незачем передавать список всех имеющихся прав для редактирвоания конкретного парва!")]
        public static string ChangePermiss(FMWork worker, ulong id_user, fmPermissionsClass permiss, List<fmPermissionsClass> list)
        {
            // Everything below is inside the try, so any exception from the database helpers or
            // the model objects becomes the "ErrorPermisNotUpdate" key instead of propagating to
            // the caller.
            try
            {
                // The request is logged before the access check, so refused and failed attempts
                // leave a trace as well as successful ones.
                worker.Add("Editing a permission", "Request to edit", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                    + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);

                // The caller's group is resolved from id_user, and that group must pass
                // IsAccessAdmin. On refusal nothing in the database is touched.
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    // lang.translate is called with the fixed culture "en-us", so log text is in
                    // one language whatever the caller's locale. The returned key stays
                    // untranslated for the caller to map.
                    worker.Add("Editing a permission", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "PermissionsNotEnough";
                }

                // Looks for another permission with the same name, excluding this Uid so the
                // record does not clash with itself. The search covers this company and company 0,
                // which is treated as shared by every company. Any non-empty id returned means the
                // name is taken.
                string idb = worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_name=" + permiss.Name + " AND users_permissions_id<>" + permiss.Uid + " and (users_permissions_company_id=" + permiss.Company_id + " or users_permissions_company_id=0)", "");
                if (!String.IsNullOrEmpty(idb))
                {
                    worker.Add("Editing a permission", lang.translate("ErrorPermisExists", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "ErrorPermisExists";
                }

                // Joins companies, groups and permissions to find groups outside
                // permiss.Company_id that use this permission. Each row yields the company name as
                // comp and the group name as gr.
                DataTable dt = worker.SelectTable(
                        new List<string> { "f_users_company as c", "f_users_groups as g", "f_users_permissions as p" },
                        new List<string> { "g.users_groups_name as gr", "c.users_company_name as comp" },
                        "c.users_company_id=g.users_company_id and g.users_permissions_id=p.users_permissions_id" +
                            " and c.users_company_id<>" + permiss.Company_id + " and p.users_permissions_id=" + permiss.Uid, false, "");

                // A null table is treated like an empty one, so the edit goes on when the query
                // returns nothing.
                if (dt != null)
                    if (dt.Rows.Count > 0)
                    {
                        // Builds a readable list of the conflicting groups for the log. For rows
                        // (Alpha, Admins) and (Beta, Ops), the loop gives "'Alpha: Admins', 'Beta:
                        // Ops', ", and Remove then cuts the trailing comma and space.
                        string s = String.Empty;
                        for (int i = 0; i < dt.Rows.Count; i++)
                            s += "'" + dt.Rows[i]["comp"] + ": " + dt.Rows[i]["gr"] + "', ";

                        // Rows.Count > 0 here, so s holds at least one "'x: y', " entry and always
                        // has the two characters that Remove drops.
                        s = s.Remove(s.Length - 2);
                        worker.Add("Editing a permission", lang.translate("ErrorPermissUsersGroup", "en-us") + ": " + s, "Name: " + permiss.Name + ", description: " + permiss.Description
                            + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                        return "ErrorPermissUsersGroup";
                    }   //если в массиве есть записи то код прекращает свою работу и выводит сообщение об ошибке

                // Rows tied to this permission id are cleared through fmActionsClass before the
                // update. This happens whatever the outcome of Update on the next line.
                fmActionsClass.DeleteById(worker, permiss.Uid);
                // Update's result counts as success when it is zero or more. An update that
                // matches no row still reaches the success branch; only a negative value is a
                // failure.
                int iddt = permiss.Update(worker);
                if (iddt > -1)
                {
                    //это код по обновлению внутреннего массива CmdPermissions
                    for (int i = 0; i < list.Count; i++)            //список permissions
                        if (list[i].Uid == permiss.Uid)             //если uid имеет место в списке прав
                            list.RemoveAt(i);                       //удаляем это право
                    // After any entry with the same Uid is removed from the caller's list, the
                    // edited object is appended. The list then holds the new values, now at its
                    // end rather than at the old position.
                    list.Add(permiss);                              //при этом добавляем его в конец списка

                    worker.Add("Editing a permission", "Permission updated", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    // Action code 5 marks a permission edit in the user action log. The create and
                    // delete paths use 4 and 6.
                    BaseManager.UserActionLog(worker, id_user, 5, "", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id, "");
                    // The success string carries the permission's Uid, so callers can parse the id
                    // after the "Ok - id:" prefix.
                    return "Ok - id:" + permiss.Uid;
                }
                else
                {
                    // worker.Error is appended so the log shows the database-side reason for the
                    // failed update.
                    worker.Add("Editing a permission", lang.translate("ErrorPermisNotUpdate", "en-us") + ". " + worker.Error, "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "ErrorPermisNotUpdate";
                }
            }
            catch (Exception exp)
            {
                worker.Add("Editing a permission", "Error!", exp.Message);
                // The method signature and its arguments go into the error record along with the
                // exception. list.ToString() uses whatever ToString the list type provides.
                worker.AddError(string.Format("ChangePermiss({0},{1},{2})", id_user, permiss.ToString(), list.ToString()), exp);
                return "ErrorPermisNotUpdate";
            }
        }

        /// <summary>
        /// Creates a permission after the same admin check as the edit path. The duplicate search
        /// here has no Uid exclusion because the record does not exist yet.
        /// </summary>
        public static string CreatePermiss(FMWork worker, ulong id_user, fmPermissionsClass permiss)
        {
            try
            {
                // The create log carries no id, since the permission has none until Save returns.
                worker.Add("Create a permission", "Request to create", "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);

                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    worker.Add("Create a permission", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "PermissionsNotEnough";
                }

                // The name must be unique within the permission's company and also against company
                // 0 entries. A shared permission therefore blocks the same name in every company.
                string idb = worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_name=" + permiss.Name
                    + " and (users_permissions_company_id=" + permiss.Company_id + " or users_permissions_company_id=0)", "");

                if (!String.IsNullOrEmpty(idb))
                {
                    worker.Add("Create a permission", lang.translate("ErrorPermisExists", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "ErrorPermisExists";
                }

                // Save returns the new id, which is written back into permiss.Uid. Both the
                // success string and the caller's object then carry it; 0 signals that nothing was
                // saved.
                permiss.Uid = permiss.Save(worker);
                if (permiss.Uid != 0)
                {
                    worker.Add("Create a permission", "Permission created", "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    // Action code 4 marks a permission creation.
                    BaseManager.UserActionLog(worker, id_user, 4, "", "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id, "");
                    return "Ok - id:" + permiss.Uid;
                }
                else
                {
                    // The creation failed without an exception, so the log gets worker.Error for
                    // the reason.
                    worker.Add("Create a permission", lang.translate("ErrorPermisNotCreate", "en-us") + ". " + worker.Error, "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "ErrorPermisNotCreate";
                }
            }
            catch (Exception exp)
            {
                worker.Add("Create a permission", "Error!", exp.Message);
                // The catch maps any exception to the same key as a Save that returned 0, so
                // callers cannot tell the two apart.
                worker.AddError(string.Format("CreatePermiss({0},{1})", id_user, permiss.ToString()), exp);
                return "ErrorPermisNotCreate";
            }
        }

        /// <summary>
        /// Edits a permission with the same checks and order as the list overload: access, name
        /// clash, use by other companies' groups, clearing actions, then Update. It leaves
        /// in-memory lists to the caller.
        /// </summary>
        public static string ChangePermiss(FMWork worker, ulong id_user, fmPermissionsClass permiss)
        {
            try
            {
                // The edit log includes the Uid so the record can be identified even if its name
                // is changing.
                worker.Add("Editing a permission", "Request to edit", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                    + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);

                // Admin rights are checked through the group of id_user, not of the permission
                // being edited.
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    worker.Add("Editing a permission", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "PermissionsNotEnough";
                }

                // Same clash rule as the other edit overload: same name, different Uid, in this
                // company or company 0.
                string idb = worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_name=" + permiss.Name + " AND users_permissions_id<>" + permiss.Uid
                    + " and (users_permissions_company_id=" + permiss.Company_id + " or users_permissions_company_id=0)", "");
                if (!String.IsNullOrEmpty(idb))
                {
                    worker.Add("Editing a permission", lang.translate("ErrorPermisExists", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "ErrorPermisExists";
                }

                // Groups of other companies that use this permission block the edit. Groups of the
                // permission's own company do not.
                DataTable dt = worker.SelectTable(
                        new List<string> { "f_users_company as c", "f_users_groups as g", "f_users_permissions as p" },
                        new List<string> { "g.users_groups_name as gr", "c.users_company_name as comp" },
                        "c.users_company_id=g.users_company_id and g.users_permissions_id=p.users_permissions_id" +
                            " and c.users_company_id<>" + permiss.Company_id + " and p.users_permissions_id=" + permiss.Uid, false, "");

                // As in the list overload, a null result is handled like zero rows and lets the
                // edit continue.
                if (dt != null)
                    if (dt.Rows.Count > 0)
                    {
                        string s = String.Empty;
                        for (int i = 0; i < dt.Rows.Count; i++)
                            s += "'" + dt.Rows[i]["comp"] + ": " + dt.Rows[i]["gr"] + "', ";

                        // The row count is positive here, so trimming two characters only ever
                        // removes the final ", ".
                        s = s.Remove(s.Length - 2);
                        worker.Add("Editing a permission", lang.translate("ErrorPermissUsersGroup", "en-us") + ": " + s, "Name: " + permiss.Name + ", description: " + permiss.Description
                            + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                        return "ErrorPermissUsersGroup";
                    }   //если в массиве есть записи то код прекращает свою работу и выводит сообщение об ошибке

                // Action rows keyed by the permission Uid are cleared before Update, so the update
                // starts from an empty set for this id.
                fmActionsClass.DeleteById(worker, permiss.Uid);
                int iddt = permiss.Update(worker);
                // Any non-negative result counts as success, which includes zero affected rows.
                if (iddt > -1)
                {
                    worker.Add("Editing a permission", "Permission updated", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    // Same action code 5 as the list overload, so both edit paths look identical
                    // in the action log.
                    BaseManager.UserActionLog(worker, id_user, 5, "", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id, "");
                    return "Ok - id:" + permiss.Uid;
                }
                else
                {
                    // The failure log has both the translated key and worker.Error.
                    worker.Add("Editing a permission", lang.translate("ErrorPermisNotUpdate", "en-us") + ". " + worker.Error, "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "ErrorPermisNotUpdate";
                }
            }
            catch (Exception exp)
            {
                worker.Add("Editing a permission", "Error!", exp.Message);
                // The catch maps exceptions to the same key as a failed Update.
                worker.AddError(string.Format("ChangePermiss({0},{1})", id_user, permiss.ToString()), exp);
                return "ErrorPermisNotUpdate";
            }
        }

        /// <summary>
        /// Deletes a permission only when no user group refers to it. Its action rows are removed
        /// first, then the permission record itself.
        /// </summary>
        public static string DeletePermiss(FMWork worker, ulong id_user, fmPermissionsClass permiss)
        {
            try
            {
                // The log entry is written before the checks, so refused deletions are recorded
                // too.
                worker.Add("Deleting a permission", "Request to delete", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                    + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);

                // Deletion needs the same admin rights as editing.
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    worker.Add("Deleting a permission", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "PermissionsNotEnough";
                }

                // Any group in any company whose users_permissions_id equals this Uid blocks the
                // deletion. The groups must be reassigned or removed first.
                string idb = worker.SelectField("f_users_groups", "users_groups_id", "users_permissions_id=" + permiss.Uid, "");
                if (!String.IsNullOrEmpty(idb))
                {
                    // Unlike the edit path, the log names no conflicting groups here, only the
                    // translated key.
                    worker.Add("Deleting a permission", lang.translate("ErrorPermissUsersGroup", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "ErrorPermissUsersGroup";
                }

                // iddt starts at 0, so without a positive count from Delete the method takes the
                // failure branch.
                int iddt = 0;
                // Action rows go before the permission record. If Delete then fails, those rows
                // are already gone.
                fmActionsClass.DeleteById(worker, permiss.Uid);
                iddt = permiss.Delete(worker);
                // Deletion needs a positive count, unlike the edit methods' "> -1". A permission
                // that is already missing therefore reports failure.
                if (iddt > 0)
                {
                    worker.Add("Deleting a permission", "Permission deleted", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    // Action code 6 marks a permission deletion.
                    BaseManager.UserActionLog(worker, id_user, 6, "", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id, "");
                    return "Ok - id:" + permiss.Uid;
                }
                else
                {
                    // The literal text "Permission was not updated" is used both as the lookup key
                    // for lang.translate and as the returned status string.
                    worker.Add("Deleting a permission", lang.translate("Permission was not updated", "en-us") + ". " + worker.Error, "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "Permission was not updated";
                }
            }
            catch (Exception exp)
            {
                worker.Add("Deleting a permission", "Error!", exp.Message);
                worker.AddError(string.Format("DeletePermiss({0},{1})", id_user, permiss.ToString()), exp);
                // Exceptions return the same text as a Delete that removed nothing.
                return "Permission was not updated";
            }
        }

        /// <summary>
        /// Same deletion as the overload above, plus removing the deleted entry from the caller's
        /// list once the database delete succeeds.
        /// </summary>
        [Obsolete("Какой-то дебильный метод! Совершенно незачем передавать список всех имеющихся прав для удаления конкретного парва!")]
        public static string DeletePermiss(FMWork worker, ulong id_user, fmPermissionsClass permiss, List<fmPermissionsClass> list)
        {
            try
            {
                // The request log shows the Uid and all fields of the permission as the caller
                // sent it.
                worker.Add("Deleting a permission", "Request to delete", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                    + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);

                // Callers without admin rights get "PermissionsNotEnough", and the list stays
                // unchanged.
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    worker.Add("Deleting a permission", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "PermissionsNotEnough";
                }

                // A permission still assigned to any group cannot be deleted, so neither the
                // database nor the list changes.
                string idb = worker.SelectField("f_users_groups", "users_groups_id", "users_permissions_id=" + permiss.Uid, "");
                if (!String.IsNullOrEmpty(idb))
                {
                    worker.Add("Deleting a permission", lang.translate("ErrorPermissUsersGroup", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "ErrorPermissUsersGroup";
                }

                // Action rows are deleted before the permission row, and the list is touched only
                // after a positive Delete count.
                int iddt = 0;
                fmActionsClass.DeleteById(worker, permiss.Uid);
                iddt = permiss.Delete(worker);
                // The caller's list is edited only on this success branch. On failure or exception
                // it keeps the permission.
                if (iddt > 0)
                {
                    //это код по обновлению внутреннего массива CmdPermissions
                    for (int i = 0; i < list.Count; i++)        //список permissions
                        if (list[i].Uid == permiss.Uid)         //если uid имеет место в списке прав
                            list.RemoveAt(i);                   //удаляем это право
                     
                    // The success log follows the list update, so the log and the in-memory list
                    // agree.
                    worker.Add("Deleting a permission", "Permission deleted", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    // Action code 6, the same as the overload without a list.
                    BaseManager.UserActionLog(worker, id_user, 6, "", "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id, "");
                    return "Ok - id:" + permiss.Uid;
                }
                else
                {
                    // A count of zero from Delete lands here, and worker.Error is appended for the
                    // reason.
                    worker.Add("Deleting a permission", lang.translate("Permission was not updated", "en-us") + ". " + worker.Error, "user_group_id: " + permiss.Uid + ", Name: " + permiss.Name + ", description: " + permiss.Description
                        + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "Permission was not updated";
                }
            }
            catch (Exception exp)
            {
                worker.Add("Deleting a permission", "Error!", exp.Message);
                // The error record lists id_user, the permission and the list through their
                // ToString output.
                worker.AddError(string.Format("DeletePermiss({0},{1},{2})", id_user, permiss.ToString(), list.ToString()), exp);
                return "Permission was not updated";
            }
        }

        // ================================
        // users groups ===================

        public static string CreateUsersGroup(FMWork worker, ulong id_user, fmGroupsUsersClass group)
        {
            // Creates a user group after checking caller rights, the reserved name and per-company
            // uniqueness, then saves it and takes the new id.
            try
            {
                // The group request log records the company and permission the new group will
                // point to.
                worker.Add("Creating a group of users", "Request to create", "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);

                // Passing id_user 0 skips the admin check entirely, so creation can run without a
                // calling user. That same 0 is then passed to UserActionLog.
                if (id_user != 0)
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    worker.Add("Creating a group of users", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "PermissionsNotEnough";
                }

                // "deleted_users" is a reserved group name, and creating a group with it is
                // refused. The match is exact and case-sensitive.
                if (group.Name == "deleted_users")
                {
                    worker.Add("Creating a group of users", lang.translate("ErrorGroupUserName", "en-us"), "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "ErrorGroupUserName";
                }

                // Group names need to be unique only within the same company; unlike permissions,
                // there is no company-0 check.
                string idb = worker.SelectField("f_users_groups", "users_groups_id", "users_groups_name=" + group.Name + " and users_company_id=" + group.IdCompany, "");
                if (!String.IsNullOrEmpty(idb))
                {
                    worker.Add("Creating a group of users", lang.translate("ErrorGroupUserExists", "en-us"), "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "ErrorGroupUserExists";
                }

                // Save's result becomes group.Uid, and 0 is read as a failed insert.
                group.Uid = group.Save(worker);
                if (group.Uid != 0)
                {
                    worker.Add("Creating a group of users", "Group of users created", "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    // Action code 7 marks a group creation.
                    BaseManager.UserActionLog(worker, id_user, 7, "", "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission, "");
                    return "Ok - id:" + group.Uid;
                }
                else
                {
                    // worker.Error is appended to the failure log to give the database reason.
                    worker.Add("Creating a group of users", lang.translate("ErrorGroupUserNotCreate", "en-us") + ". " + worker.Error, "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "ErrorGroupUserNotCreate";
                }
            }
            catch (Exception exp)
            {
                worker.Add("Creating a group of users", "Error!", exp.Message);
                // An exception during any step maps to the same key as a failed Save.
                worker.AddError(string.Format("CreateUsersGroup({0},{1})", id_user, group.ToString()), exp);
                return "ErrorGroupUserNotCreate";
            }
        }

        /// <summary>
        /// Edits a user group. A caller may edit their own group only with server-admin rights, and
        /// the group's visibility rows are cleared before the update.
        /// </summary>
        public static string ChangeUsersGroup(FMWork worker, ulong id_user, fmGroupsUsersClass group)
        {
            try
            {
			    // The edit log includes the group Uid next to the new field values.
			    worker.Add("Editing a group of users", "Request to edit", "user_group_id: " + group.Uid + ", Name: " + group.Name + ", description: " + group.Description
                    + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);

                // First check: the caller's group must pass IsAccessAdmin.
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    worker.Add("Editing a group of users", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "PermissionsNotEnough";
                }

                // The caller's group is looked up again for the self-edit rule. With the caller in
                // group 3, editing group 3 is allowed only if IsAdminServer(3) is true; editing
                // group 4 needs just the earlier admin check.
                ulong the_user_group=getUserGroupIdByUserId(worker, id_user, "");
                if (group.Uid== the_user_group && !IsAdminServer(worker, the_user_group))
                {
                    worker.Add("Editing a group of users", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "PermissionsNotEnough";
                }

                // Names must be unique per company, excluding this group's own Uid so that keeping
                // the current name is not a clash.
                string idb = worker.SelectField("f_users_groups", "users_groups_id", "users_groups_name=" + group.Name + " AND users_groups_id<>" + group.Uid + " and users_company_id=" + group.IdCompany, "");
                if (!String.IsNullOrEmpty(idb))
                {
                    worker.Add("Editing a group of users", lang.translate("ErrorGroupUserExists", "en-us"), "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "ErrorGroupUserExists";
                }

                // Rows in fmGroupsUsersVisibleClass keyed by this group are removed before Update,
                // whether or not the update then succeeds.
                fmGroupsUsersVisibleClass.DeleteById(worker, group.Uid);
                int iddt = group.Update(worker);
                // Zero or more counts as success, as in the other edit methods.
                if (iddt > -1)
                {
                    worker.Add("Editing a group of users", "Group of users updated", "user_group_id: " + group.Uid + ", Name: " + group.Name + ", description: " + group.Description
                        + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    // Action code 8 marks a group edit.
                    BaseManager.UserActionLog(worker, id_user, 8, "", "user_group_id: " + group.Uid + ", Name: " + group.Name + ", description: " + group.Description
                        + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission, "");
                    return "Ok - id:" + group.Uid;
                }
                else
                {
                    // The failure log carries the translated key plus worker.Error.
                    worker.Add("Editing a group of users", lang.translate("ErrorGroupUserNotUpdate", "en-us") + ". " + worker.Error, "user_group_id: " + group.Uid + ", Name: " + group.Name + ", description: " + group.Description
                        + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "ErrorGroupUserNotUpdate";
                }
            }
            catch (Exception exp)
            {
                worker.Add("Editing a group of users", "Error!", exp.Message);
                // The error record holds the caller id and the group's ToString output.
                worker.AddError(string.Format("ChangeUsersGroup({0},{1})", id_user, group.ToString()), exp);
                return "ErrorGroupUserNotUpdate";
            }
        }

        /// <summary>
        /// Deletes a user group only when no user row refers to it. Its visibility, report and,
        /// when isRNIS is set, ref rows are removed first.
        /// </summary>
        public static string DeleteUsersGroup(FMWork worker, ulong id_user, fmGroupsUsersClass group)
        {
            try
            {
                // The request is logged before the access check, so refused deletions appear in
                // the log.
                worker.Add("Deleting a group of users", "Request to delete", "user_group_id: " + group.Uid + ", Name: " + group.Name + ", description: " + group.Description
                    + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);

                // Only callers whose group passes IsAccessAdmin can delete groups.
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    worker.Add("Deleting a group of users", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "PermissionsNotEnough";
                }

                // The condition does not filter on users_deleted, so a user marked as deleted who
                // still refers to the group also blocks the deletion.
                string idb = worker.SelectField("f_users", "users_id", "users_groups_id=" + group.Uid, "");
                if (!String.IsNullOrEmpty(idb))
                {
                    worker.Add("Deleting a group of users", lang.translate("ErrorGroupUserDeleteUser", "en-us"), "Name: " + group.Name + ", description: " + group.Description + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "ErrorGroupUserDeleteUser";
                }

                // iddt starts at 0, so the method reports failure unless Delete returns a positive
                // count.
                int iddt = 0;
                // Dependent rows go before the group row: visibility entries, then
                // f_users_groups_rep. These deletions are not undone if the group delete then
                // fails.
                fmGroupsUsersVisibleClass.DeleteById(worker, group.Uid);
                worker.Delete("f_users_groups_rep", "users_groups_id=" + group.Uid, "");
                // f_users_groups_ref rows are deleted only when isRNIS is true.
                if (isRNIS)
                    worker.Delete("f_users_groups_ref", "users_groups_id=" + group.Uid, "");
                iddt = group.Delete(worker);
                // A positive count is required. A group already missing from the table reports
                // "ErrorGroupUserNotDelete".
                if (iddt > 0)
                {
                    worker.Add("Deleting a group of users", "Group of users deleted", "user_group_id: " + group.Uid + ", Name: " + group.Name + ", description: " + group.Description
                        + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    // Action code 9 marks a group deletion.
                    BaseManager.UserActionLog(worker, id_user, 9,"","user_group_id: " + group.Uid + ", Name: " + group.Name + ", description: " + group.Description
                        + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission,"");
                    return "Ok - id:" + group.Uid;
                }
                else
                {
                    // worker.Error is added to the failure log.
                    worker.Add("Deleting a group of users", lang.translate("ErrorGroupUserNotDelete", "en-us") + ". " + worker.Error, "user_group_id: " + group.Uid + ", Name: " + group.Name + ", description: " + group.Description
                        + ", users_company_id: " + group.IdCompany + ", users_permission_id: " + group.IdPermission);
                    return "ErrorGroupUserNotDelete";
                }
            }
            catch (Exception exp)
            {
                worker.Add("Deleting a group of users", "Error!", exp.Message);
                // The catch records the group through its ToString output along with the
                // exception.
                worker.AddError(string.Format("DeleteUsersGroup({0},{1})", id_user, group.ToString()), exp);
                return "ErrorGroupUserNotDelete";
            }
        }

        // ================================
        // users ==========================

        public static string CreateUser(FMWork worker, ulong id_user, fmUsersClass user)
        {
            // Creates a user after the optional admin check and a name check among users not
            // marked deleted. The password is hashed before the record is saved.
            try
            {
                // The request log lists name, description, group and ban flag, but not the
                // password.
                worker.Add("Creating a user", "Request to create", "Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);

                // As with group creation, id_user 0 bypasses the admin check, and 0 is logged as
                // the acting user.
                if (id_user != 0)
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    worker.Add("Creating a user", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);
                    return "PermissionsNotEnough";
                }

                // Only rows with users_deleted null are searched, so the name of a deleted user
                // can be reused.
                List<string> idb = worker.SelectList("f_users", "users_name", "users_deleted is null and users_name=" + user.Name, false, "");
                // The returned names are compared with ==, so only an exact, case-sensitive match
                // refuses the request.
                foreach (var item in idb)
                    if (item == user.Name)
                    {
                        worker.Add("Creating a user", lang.translate("ErrorUserExists", "en-us"), "Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);
                        return "ErrorUserExists";
                    }

                // The plain password in user.Pass is replaced by MD5HashWithSalt of it, which
                // changes the caller's object. Passing the same object again would hash the stored
                // hash.
                user.Pass = MD5HashWithSalt(user.Pass);
                // Save returns the new id, which is stored in user.Uid; 0 means the insert failed.
                user.Uid = user.Save(worker);
                if (user.Uid != 0)
                {
                    worker.Add("Creating a user", "User created", "Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);
                    // Action code 10 marks a user creation.
                    BaseManager.UserActionLog(worker, id_user, 10, "", "Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban, "");
                    return "Ok - id:" + user.Uid;
                }
                else
                {
                    // The failure log includes worker.Error from the failed Save.
                    worker.Add("Creating a user", lang.translate("ErrorUserNotCreate", "en-us") + ". " + worker.Error, "Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);
                    return "ErrorUserNotCreate";
                }
            }
            catch (Exception exp)
            {
                worker.Add("Creating a user", "Error!", exp.Message);
                // The error record uses user.ToString() and does not print the password
                // separately.
                worker.AddError(string.Format("CreateUser({0},{1})", id_user, user.ToString()), exp);
                return "ErrorUserNotCreate";
            }
        }

        /// <summary>
        /// Edits a user. passAfter is the new plain password, if any, and passBefore is the value
        /// to keep when no new one is given.
        /// </summary>
        public static string ChangeUser(FMWork worker, ulong id_user, fmUsersClass user, string passBefore, string passAfter)
        {
            try
            {
                // The password values are not part of the edit log.
                worker.Add("Editing a user", "Request to edit", "user_id: " + user.Uid + ", Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);

                // The admin check uses the caller's group, not the group of the user being edited.
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    worker.Add("Editing a user", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);
                    return "PermissionsNotEnough";
                }

                // The name clash search excludes this user's own Uid and users marked deleted.
                List<string> idb = worker.SelectList("f_users", "users_name", String.Format("users_name={0} AND users_id<>{1} and users_deleted is null", user.Name, user.Uid), false, "");
                // Only an exact, case-sensitive match on the returned names counts as a clash.
                foreach (var item in idb)
                    if (item == user.Name)
                    {
                        worker.Add("Editing a user", lang.translate("ErrorUserExists", "en-us"), "Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);
                        return "ErrorUserExists";
                    }

                // The group is looked up from the stored record of user.Uid, not from
                // user.IdUsersGroup. A user whose current group is a server-admin group cannot be
                // saved with Ban above 0.
                if (IsAdminServer(worker, getUserGroupIdByUserId(worker, user.Uid, "")) == true && user.Ban>0)
                {
                    worker.Add("Editing a user", lang.translate("ErrorUserAdminBlocked", "en-us"), "Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);
                    return "ErrorUserAdminBlocked";
                }

                // iddt holds Update's result, and anything below 0 is failure.
                int iddt = 0;

                // A non-empty passAfter is hashed the same way as on creation. Otherwise
                // passBefore is stored unchanged, so it is expected to already hold the stored
                // hash.
                if (!String.IsNullOrEmpty(passAfter))
                    user.Pass = MD5HashWithSalt(passAfter);
                else
                    user.Pass = passBefore;

                // The flag passed as true is a parameter of fmUsersClass.Update.
                iddt = user.Update(worker, true);
                // Any non-negative result is success, including zero affected rows.
                if (iddt > -1)
                {
                    worker.Add("Editing a user", "User updated", "user_id: " + user.Uid + ", Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);
                    // Session rows for the user are removed only after a successful update that
                    // sets Ban above 0.
                    if (user.Ban > 0)
                        worker.Delete("f_sessions", "user_id=" + user.Uid, ""); //если заблокирован, то удаляем сессию
                    // Action code 11 marks a user edit.
                    BaseManager.UserActionLog(worker, id_user, 11, "", "user_id: " + user.Uid + ", Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban, "");
                    return "Ok - id:" + user.Uid;
                }
                else
                {
                    // The failure log includes worker.Error.
                    worker.Add("Editing a user", lang.translate("ErrorUserNotUpdate", "en-us") + ". " + worker.Error, "user_id: " + user.Uid + ", Name: " + user.Name + ", description: " + user.Description + ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);
                    return "ErrorUserNotUpdate";
                }
            }
            catch (Exception exp)
            {
                worker.Add("Editing a user", "Error!", exp.Message);
                // Both password arguments appear only as "***" in the error record, so exception
                // logs show neither value.
                worker.AddError(string.Format("ChangeUser({0},{1},{2})", id_user, user.ToString(), "***"), exp);
                return "ErrorUserNotUpdate";
            }
        }
        #endregion
    }
}
