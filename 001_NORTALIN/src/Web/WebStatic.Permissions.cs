/*
 * Manages users, user groups, permission records and group visibility through the FMWork data
 * layer, as one part of the static WebStatic class. Methods that change state return status
 * strings: "Ok - id:N" on success, otherwise an error key such as "PermissionsNotEnough". Some
 * creators parse the id out of another creator's status string, so CreateSuperUser runs
 * CreateCompany, SavePermiss, CreateUsersGroup and CreateUser in that order, and each step needs
 * the previous step's id. SavePermiss creates a permission row of a type only when none is found;
 * after that it returns the existing id, or 0 when the requested assignment is refused. Most
 * readers load a table through the worker, parse each row into its class and return the list, and
 * on an exception they log through worker.AddError and return null, 0, -1 or false. DeleteUser
 * relies on IsDelSuperUser to keep at least one undeleted member in the server-admin group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI.WebControls;
using NORTALIN.Base;
using NORTALIN.Schedules;
using static NORTALIN.FMUsers;
using System.Web.UI;

namespace NORTALIN.Web
{
    #region static class WebStatic
    public static partial class WebStatic
    {

        #region Users
        #region public static string DeleteUser(FMWork worker, ulong id_user, fmUsersClass user, double time_zone)
        
        /// <summary>
        /// Deletes the user described by user on behalf of the acting user id_user and returns a
        /// status key: "Ok - id:N" on success, otherwise "PermissionsNotEnough",
        /// "ErrorUserDeletedYourself", "ErrorUserDeleteOnce" or "ErrorUserNotDelete". The request
        /// and every outcome are written to the worker log, so the log shows both the attempt and
        /// its result. The checks run in a fixed order: rights, then self-deletion, then last
        /// server admin. Nothing in the database changes until all three have passed.
        /// </summary>
        public static string DeleteUser(FMWork worker, ulong id_user, fmUsersClass user, double time_zone)
        {
            // Exceptions raised inside this block are logged and mapped to "ErrorUserNotDelete" by
            // the catch below.
            try
            {
                worker.Add("Deleting a user", "Request to delete",
                    "user_id: " + user.Uid + ", Name: " + user.Name + ", description: " + user.Description +
                       ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);

                //Проверка прав
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, ""))) // на админа не распространяется
                {
                    // Rights are judged from the group of the acting user id_user, looked up by
                    // id, and not from the target user. If IsAccessAdmin rejects that group, the
                    // request is refused before any check of the target.
                    worker.Add("Deleting a user", lang.translate("PermissionsNotEnough", "en-us"),
                         "Name: " + user.Name + ", description: " + user.Description +
                       ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);

                    return "PermissionsNotEnough";
                }
                //Проверка удаления самого себя
                if (id_user == user.Uid)
                {
                    // A user may not delete their own account. The acting id is compared with the
                    // target Uid, and the refusal is logged with the target's details.
                    worker.Add("Deleting a user", lang.translate("ErrorUserDeletedYourself", "en-us"),
                                       "user_id: " + user.Uid + ", Name: " + user.Name + ", description: " + user.Description +
                                       ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);

                    return "ErrorUserDeletedYourself";
                }

                // Holds the int result of user.Delete. It stays 0 unless the deletion branch runs,
                // and only a positive value counts as success below.
                int rez = 0;
                
                // IsDelSuperUser answers false when the target is the last undeleted member of the
                // server-admin group, and also when its own lookup fails; both cases end in
                // "ErrorUserDeleteOnce".
                if (IsDelSuperUser(worker,user.Uid))
                {
                    // Makes sure a group named deleted_users exists before the deletion. When the
                    // count of groups with that name is 0, one is inserted in the company of the
                    // group that holds the Admin_Server permission, with that permission's id and
                    // blank description and support email. getUserGroupsByCompanyId skips this
                    // group by name, so it does not show in company group lists.
                    if (Convert.ToInt32(worker.SelectField("f_users_groups", "users_groups_id", "users_groups_name=deleted_users", fmFunctionDB.Count, "")) == 0)
                        worker.Insert("f_users_groups",
                          new List<string> { "users_company_id", "users_groups_name", "users_groups_descr", "users_permissions_id", "supp_email" },
                            new List<string> { worker.SelectField(new List<string> { "f_users_permissions as p", "f_users_groups as g", "f_users_company as c" }, 
                                "c.users_company_id", "p.users_permissions_id=g.users_permissions_id and g.users_company_id=c.users_company_id and p.users_permissions_type=" + (int)fmPermisType.Admin_Server, ""), 
                                "deleted_users", "", 
                                worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + (int)fmPermisType.Admin_Server, ""), ""}, "");

                    // Each session of the target user is ended through SessionDelete, one by one,
                    // before the user record is deleted.
                    List<string> session = worker.SelectList("f_sessions", "session_id", "user_id=" + user.Uid, false, "");
                    for (int n = 0; n < session.Count; n++)
                        SessionDelete(worker, session[n]);

                    // time_zone is passed straight to user.Delete; this method does not use it
                    // otherwise.
                    rez = user.Delete(worker, time_zone);
                }
                else
                {
                    worker.Add("Deleting a user", lang.translate("ErrorUserDeleteOnce", "en-us"),
                                "user_id: " + user.Uid + ", Name: " + user.Name + ", description: " + user.Description +
                                ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);

                    return "ErrorUserDeleteOnce";
                }


                // A positive result from user.Delete is the only success signal. 0 or a negative
                // value leads to the error branch, whose log line appends worker.Error to show the
                // cause.
                if (rez > 0)
                {
                    worker.Add("Deleting a user", "User deleted",
                        "user_id: " + user.Uid + ", Name: " + user.Name + ", description: " + user.Description +
                        ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);

                    // Removes, in one statement, any f_sessions rows for that user id still
                    // present after the per-session loop above.
                    worker.Delete("f_sessions", "user_id=" + user.Uid, "");

                    //запись действия пользователя
                    BaseManager.UserActionLog(worker, id_user, 12,
                        "", "user_id: " + user.Uid + ", Name: " + user.Name + ", description: " + user.Description +
                        ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban, "");

                    // The action log entry uses the acting user's id and action code 12 together
                    // with the deleted user's details. The returned status carries the target Uid,
                    // for example "Ok - id:42".
                    return "Ok - id:" + user.Uid;
                }
                else
                {
                    worker.Add("Deleting a user", lang.translate("ErrorUserNotDelete", "en-us") + ". " + worker.Error,
                                       "user_id: " + user.Uid + ", Name: " + user.Name + ", description: " + user.Description +
                                       ", users_group_id: " + user.IdUsersGroup + ", blocked: " + user.Ban);

                    return "ErrorUserNotDelete";
                }
            }
            catch (Exception ex)
            {
                // worker.Add keeps the short log entry, while AddError records the full exception
                // together with the acting id and the target's ToString text.
                worker.Add("Deleting a user", "Error!", ex.Message);
                worker.AddError(string.Format("DeleteUser({0},{1})", id_user, user.ToString()), ex);
                return "ErrorUserNotDelete";
            }
        }
        
        #endregion
        #endregion





        #region Users&Groups


        #region public static void CreateActions(FMWork worker, fmActionsClass action)
        /// <summary>
        /// Сохранение действий групп
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="action">fmActionsClass</param>
        public static void CreateActions(FMWork worker, fmActionsClass action)
        {
            // Delegates entirely to fmActionsClass.Save with an empty trailing argument; this
            // wrapper makes no permission or duplicate checks.
            action.Save(worker, "");
        }
        #endregion

        #region public static void CreateVis(FMWork worker, fmGroupsUsersVisibleClass vis)
        /// <summary>
        /// Сохранение видимости групп пользователей по группам для системного администратора
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="vis">fmGroupsUsersVisibleClass</param>
        public static void CreateVis(FMWork worker, fmGroupsUsersVisibleClass vis)
        {
            // Delegates entirely to fmGroupsUsersVisibleClass.Save; this wrapper adds no
            // validation or logging.
            vis.Save(worker);
        }
        #endregion

        #region public static string CreateSuperUser(FMWork worker, string login, string pass)
        /// <summary>
        /// Функция создания супер администратора
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="login">Логин</param>
        /// <param name="pass">Пароль</param>
        /// <returns>"Ok - id:" or Error</returns>
        public static string CreateSuperUser(FMWork worker, string login, string pass)
        {
            // Builds a super administrator in four dependent steps: a company, the Admin_Server
            // permission, a group in that company holding the permission, and finally the user.
            // Each creator returns a status string, and the id inside it feeds the next step. A
            // failure at the company or group step returns that step's status unchanged, and
            // nothing after it runs.
            try
            {
                // Filled from the company status string; it stays 0 only on paths that return
                // early.
                ulong id_company = 0;
                // Receives the id parsed from CreateUsersGroup's status, which is the new group's
                // id, and is passed as the first fmUsersClass constructor argument.
                ulong id_user = 0;

                #region создание временной компании, прав, группы и супер пользователя
                string name = "SuperCompany", descr = "Starting a company to create a super admin";
                // With isRNIS set, the default company name and description are replaced by the
                // translated SoftwareName text for ru-ru and an empty description.
                if (isRNIS)
                {
                    name = WebStatic.lang.translate("SoftwareName", "ru-ru");
                    descr = "";
                }
                //создаем временную компанию для создания супер пользователя
                fmCompanyClass tmp_comp = new fmCompanyClass(name, descr, 10000, "", 0);
                string rez = CreateCompany(worker, tmp_comp, 0);
                // LastIndexOf("Ok - id") > -1 means the marker appears anywhere in the status. Any
                // other text is an error key and is returned to the caller as is.
                if (rez.LastIndexOf("Ok - id") > -1)
                {
                    // Splitting on ':' puts the id in the second element: "Ok - id:17" gives ["Ok
                    // - id", "17"], so id_company becomes 17. A status with no ':' would make
                    // index 1 throw and land in the catch.
                    string[] sid_comp = rez.Split(':');
                    id_company = Convert.ToUInt64(sid_comp[1]);
                }
                else
                    return rez;

                //создаем привилегии для супер группы
                ulong tmp_permiss = SavePermiss(worker, fmPermisType.Admin_Server, 0);

                //создаем временную группу для создания супер группы
                name = "SuperGroup"; descr = "Starting a group of users to create a super admin";
                if (isRNIS)
                {
                    // RNIS installations name the group in Russian and leave its description
                    // empty; this changes only the text, not the steps.
                    name = "Группа администраторов";
                    descr = "";
                }
                // tmp_permiss comes from SavePermiss with group id 0. On a fresh server it is the
                // newly saved permission's id. When the permission exists but no group holds it,
                // the existing id is used. When a group with a nonzero id already holds it, the
                // value is 0 and the group is built with permission id 0.
                fmGroupsUsersClass tmp_gr = new fmGroupsUsersClass(id_company,name, descr, tmp_permiss);
                // 0 is passed as the first CreateUsersGroup argument. The status is parsed the
                // same way as the company status, so "Ok - id:3" yields 3.
                rez = CreateUsersGroup(worker, 0, tmp_gr);
                if (rez.LastIndexOf("Ok - id") > -1)
                {
                    string[] sid_gr = rez.Split(':');
                    id_user = Convert.ToUInt64(sid_gr[1]);
                }
                else
                    return rez;

                //создаем супер пользователя
                var tmp_user = new fmUsersClass(id_user, login, pass, "", "", 0, new DateTime(), 0, "");
                        
                #endregion
        
                // The remaining constructor fields are filled with blank and zero values.
                // CreateUser's status is returned as the final result of the whole chain.
                return CreateUser(worker, 0, tmp_user);
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("CreateSuperUser({0})", login), ex);
                // Here the exception message itself is returned as the status. It carries no "Ok -
                // id" marker, so callers that test for the marker treat it as a failure.
                return ex.Message;
            }
        }
        #endregion

        #region private static string createRNISSubsystem(FMWork worker,KeyValuePair<string,string> subsys)
        /// <summary>
        /// Функция создания служебной компании, для определённой подсистемы
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="subsys">Определённая подсистема</param>
        /// <returns>"Ok - id:" or Error</returns>
        private static string createRNISSubsystem(FMWork worker, KeyValuePair<string, string> subsys)
        {
            // Outside RNIS mode nothing is created, and an empty status with no "Ok - id" marker
            // is returned.
            if (!isRNIS)
                return "";

            try
            {
                #region создание компании
                // The subsystem's Value becomes the company name. Its Key is stored afterwards in
                // the company's subsys_id column, linking the two.
                fmCompanyClass tmp_comp = new fmCompanyClass(subsys.Value, "", 10000, "", 0);
                string rez = CreateCompany(worker, tmp_comp, 0);
                if (rez.LastIndexOf("Ok - id") > -1)
                {
                    string[] sid_comp = rez.Split(':');
                    ulong id_company = Convert.ToUInt64(sid_comp[1]);
                    // This runs after creation because the company id is known only from the
                    // status string. rez is returned unchanged whatever UpdateWhere reports.
                    worker.UpdateWhere("f_users_company",  "subsys_id", subsys.Key, "users_company_id=" + id_company, "");
                }
                #endregion

                // CreateCompany's status is returned on both success and failure, so callers apply
                // the same "Ok - id" test.
                return rez;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("createRNISSubsystem({0})", subsys.Value), ex);
                return ex.Message;
            }
        }
        #endregion



        #region public static ulong SavePermiss(FMWork worker, fmPermisType type, ulong group_id)
        /// <summary>
        /// Сохранение базового типа привилегии
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="type">fmPermisType</param>
        /// <param name="group_id">id группы пользователей</param>
        /// <returns>id сохраненной привилегии</returns>
        public static ulong SavePermiss(FMWork worker, fmPermisType type, ulong group_id)
        {
            // Returns the id of the permission row for the requested type, creating that row the
            // first time the type is asked for. Otherwise it decides whether group_id may be given
            // that type and answers 0 when it may not. 0 also comes back for types with no case
            // here and for any exception, so the value alone does not separate a refusal from a
            // failure.
            try
            {
                int num = 0;
                fmPermissionsClass permis;

                // Every case has the same shape: count rows of the type, create and save one when
                // the count is below 1, else apply the case's assignment rule and look up the
                // existing id.
                switch (type)
                {
                    case fmPermisType.Admin_Server:
                        // NumerCountPermis returns -1 when it fails; that also passes the < 1 test
                        // and leads to creating a row.
                        num = NumerCountPermis(worker, fmPermisType.Admin_Server);
                        if (num < 1)
                        {
                            permis = new fmPermissionsClass();
                            permis.Name = "PermisAdmin";
                            permis.Description = @"The maximum level of rights. Ignores all the constraints, sees all objects on the server. There can be only one such group on the whole server";
                            permis.Type = fmPermisType.Admin_Server;
                            // Save returns the new row's id, which is stored on the object and
                            // returned to the caller.
                            permis.Uid = permis.Save(worker);
                            return permis.Uid;
                        
                        }
                        else
                        {
                            // Reads back the existing Admin_Server permission id by type.
                            ulong id = Convert.ToUInt64(worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + (int)fmPermisType.Admin_Server, ""));
                            //если изменять группы и хотят установить привилегии админа сервера, нужно проверить был ли у этой группы такой уровень привилегий
                            bool flag = false;
                            // Only one group may hold the server-admin permission, so the scan
                            // looks for any other group, one whose Uid differs from group_id,
                            // already using this id. Example: group 5 holds permission 1.
                            // SavePermiss(Admin_Server, 5) returns 1, while a call with 7 or 0
                            // returns 0.
                            List<fmGroupsUsersClass> groups = getUserGroupsAll(worker);
                            for (int i = 0; i < groups.Count; i++)
                                if (groups[i].IdPermission == id && groups[i].Uid != group_id)
                                { flag = true; break; }

                            if (!flag)                            
                                return id;
                            else
                                return 0;
                        }
                    // The non-admin types share one rule: the group that currently holds
                    // Admin_Server may not be moved to a lower type.
                    case fmPermisType.User_Exp:
                        num = NumerCountPermis(worker, fmPermisType.User_Exp);
                        if (num < 1)
                        {
                            permis = new fmPermissionsClass();
                            permis.Name = "PermisUserExp";
                            permis.Description = @"Can create, edit, delete items, security / no-go areas to enjoy. objects. Sees only their group of objects, only those areas, etc., that were created in this group (but can see other areas, etc., which is a flag 'visible to all')";
                            permis.Type = fmPermisType.User_Exp;
                            permis.Uid = permis.Save(worker);
                            return permis.Uid;
                            
                        }
                        else
                        {
                            //проверка, нужно только последнего пользователя проверить на этот счёт
                            if (Convert.ToUInt64(worker.SelectField(new List<string> { "f_users_groups", "f_users_permissions" }, "f_users_groups.users_groups_id",
                                       "f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id and users_permissions_type=" + (int)fmPermisType.Admin_Server, "")) == group_id)
                                return 0;

                            // The check above reads the id of the group whose permission has the
                            // Admin_Server type and returns 0 when that is group_id. Example: with
                            // admin group 5, SavePermiss(User_Exp, 5) returns 0 and
                            // SavePermiss(User_Exp, 7) returns the User_Exp permission id.
                            ulong id = Convert.ToUInt64(worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + (int)fmPermisType.User_Exp, ""));
                            return id;
                        }
                    // Operator follows the same rule as User_Exp. Unlike Admin_Server, any number
                    // of groups may share this permission id.
                    case fmPermisType.Operator:
                        num = NumerCountPermis(worker, fmPermisType.Operator);
                        if (num < 1)
                        {
                            permis = new fmPermissionsClass();
                            permis.Name = "PermisOperator";
                            permis.Description = @"The minimum level of rights. Sees objects designated group can confirm the event, send commands to the hardware";
                            permis.Type = fmPermisType.Operator;
                            permis.Uid = permis.Save(worker);
                            return permis.Uid;
                        }
                        else
                        {
                            //проверка, нужно только последнего пользователя проверить на этот счёт
                            if (Convert.ToUInt64(worker.SelectField(new List<string> { "f_users_groups", "f_users_permissions" }, "f_users_groups.users_groups_id",
                                       "f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id and users_permissions_type=" + (int)fmPermisType.Admin_Server, "")) == group_id)
                                return 0;

                            ulong id = Convert.ToUInt64(worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + (int)fmPermisType.Operator, ""));
                            return id;
                        }
                    // Dealer follows the same create-or-lookup pattern and the same refusal for
                    // the server-admin group.
                    case fmPermisType.Dealer:
                        num = NumerCountPermis(worker, fmPermisType.Dealer);
                        if (num < 1)
                        {
                            permis = new fmPermissionsClass();
                            permis.Name = "PermisDealer";
                            permis.Description = @"The right to be able to work with several companies, account billing";
                            permis.Type = fmPermisType.Dealer;
                            permis.Uid = permis.Save(worker);
                            return permis.Uid;

                        }
                        else
                        {
                            //проверка, нужно только последнего пользователя проверить на этот счёт
                            if (Convert.ToUInt64(worker.SelectField(new List<string> { "f_users_groups", "f_users_permissions" }, "f_users_groups.users_groups_id",
                                       "f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id and users_permissions_type=" + (int)fmPermisType.Admin_Server, "")) == group_id)
                                return 0;

                            ulong id = Convert.ToUInt64(worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + (int)fmPermisType.Dealer, ""));
                            return id;
                        }
                    // The RNIS types from here on are created with the same description text as
                    // Operator, but each has its own name and type value; their assignment rule
                    // matches User_Exp.
                    case fmPermisType.RNIS_user:
                        num = NumerCountPermis(worker, fmPermisType.RNIS_user);
                        if (num < 1)
                        {
                            permis = new fmPermissionsClass();
                            permis.Name = "PermisUserRNIS";
                            permis.Description = @"The minimum level of rights. Sees objects designated group can confirm the event, send commands to the hardware";
                            permis.Type = fmPermisType.RNIS_user;
                            permis.Uid = permis.Save(worker);
                            return permis.Uid;
                        }
                        else
                        {
                            //проверка, нужно только последнего пользователя проверить на этот счёт
                            if (Convert.ToUInt64(worker.SelectField(new List<string> { "f_users_groups", "f_users_permissions" }, "f_users_groups.users_groups_id",
                                       "f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id and users_permissions_type=" + (int)fmPermisType.Admin_Server, "")) == group_id)
                                return 0;

                            ulong id = Convert.ToUInt64(worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + (int)fmPermisType.RNIS_user, ""));
                            return id;
                        }
                    // Same pattern for RNIS_chiefe: the row is created on first use, and the
                    // server-admin group is refused afterwards.
                    case fmPermisType.RNIS_chiefe:
                        num = NumerCountPermis(worker, fmPermisType.RNIS_chiefe);
                        if (num < 1)
                        {
                            permis = new fmPermissionsClass();
                            permis.Name = "PermisChiefeRNIS";
                            permis.Description = @"The minimum level of rights. Sees objects designated group can confirm the event, send commands to the hardware";
                            permis.Type = fmPermisType.RNIS_chiefe;
                            permis.Uid = permis.Save(worker);
                            return permis.Uid;
                        }
                        else
                        {
                            //проверка, нужно только последнего пользователя проверить на этот счёт
                            if (Convert.ToUInt64(worker.SelectField(new List<string> { "f_users_groups", "f_users_permissions" }, "f_users_groups.users_groups_id",
                                       "f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id and users_permissions_type=" + (int)fmPermisType.Admin_Server, "")) == group_id)
                                return 0;

                            ulong id = Convert.ToUInt64(worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + (int)fmPermisType.RNIS_chiefe, ""));
                            return id;
                        }
                    // Same pattern for RNIS_analithic.
                    case fmPermisType.RNIS_analithic:
                        num = NumerCountPermis(worker, fmPermisType.RNIS_analithic);
                        if (num < 1)
                        {
                            permis = new fmPermissionsClass();
                            permis.Name = "PermisAnalithisRNIS";
                            permis.Description = @"The minimum level of rights. Sees objects designated group can confirm the event, send commands to the hardware";
                            permis.Type = fmPermisType.RNIS_analithic;
                            permis.Uid = permis.Save(worker);
                            return permis.Uid;
                        }
                        else
                        {
                            //проверка, нужно только последнего пользователя проверить на этот счёт
                            if (Convert.ToUInt64(worker.SelectField(new List<string> { "f_users_groups", "f_users_permissions" }, "f_users_groups.users_groups_id",
                                       "f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id and users_permissions_type=" + (int)fmPermisType.Admin_Server, "")) == group_id)
                                return 0;

                            ulong id = Convert.ToUInt64(worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + (int)fmPermisType.RNIS_analithic, ""));
                            return id;
                        }
                    // Same pattern for RNIS_operator, the last case in the switch.
                    case fmPermisType.RNIS_operator:
                        num = NumerCountPermis(worker, fmPermisType.RNIS_operator);
                        if (num < 1)
                        {
                            permis = new fmPermissionsClass();
                            permis.Name = "PermisOperatorRNIS";
                            permis.Description = @"The minimum level of rights. Sees objects designated group can confirm the event, send commands to the hardware";
                            permis.Type = fmPermisType.RNIS_operator;
                            permis.Uid = permis.Save(worker);
                            return permis.Uid;
                        }
                        else
                        {
                            //проверка, нужно только последнего пользователя проверить на этот счёт
                            if (Convert.ToUInt64(worker.SelectField(new List<string> { "f_users_groups", "f_users_permissions" }, "f_users_groups.users_groups_id",
                                       "f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id and users_permissions_type=" + (int)fmPermisType.Admin_Server, "")) == group_id)
                                return 0;

                            ulong id = Convert.ToUInt64(worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + (int)fmPermisType.RNIS_operator, ""));
                            return id;
                        }
                }
                // Reached for any type value that has no case above; 0 then means no permission.
                return 0;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("SavePermiss(type={0}) in WebStatic.cs", type), ex);
                return 0;
            }
        }
        #endregion

        #region public static ulong SavePermiss(FMWork worker, ulong company_id, ulong group_id)
        /// <summary>
        /// Сохранение типа привилегии fmPermisType.Admin_Company
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="company_id">id компании</param>
        /// <param name="group_id">id группы пользователей</param>
        /// <returns>id сохраненной привилегии</returns>
        public static ulong SavePermiss(FMWork worker, ulong company_id, ulong group_id)
        {
            // Overload for the Admin_Company type, where the uniqueness rule applies per company:
            // at most one group in company_id may hold it, and the server-admin group may not
            // receive it. Returns the permission id when allowed, creating the row on first use,
            // and 0 on refusal or error.
            try
            {
                int num = 0;
                fmPermissionsClass permis;

                //Проверка, может уже был создан тип привилегии для одной компании
                num = NumerCountPermis(worker, fmPermisType.Admin_Company);
                // The first call creates the row and returns its id without applying either rule,
                // as in the typed overload.
                if (num < 1)
                {
                    permis = new fmPermissionsClass();
                    permis.Name = "PermisAdminCompany";
                    permis.Description = @"Have maximum rights, but to work with only one company";
                    permis.Type = fmPermisType.Admin_Company;
                    permis.Uid = permis.Save(worker);
                    return permis.Uid;
                }
                else
                {
                    //проверка, нужно только последнего пользователя проверить на этот счёт
                    if (Convert.ToUInt64(worker.SelectField(new List<string> { "f_users_groups", "f_users_permissions" }, "f_users_groups.users_groups_id",
                               "f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id and users_permissions_type=" + (int)fmPermisType.Admin_Server, "")) == group_id)
                        return 0;

                    // The Admin_Company row is looked up by type alone, so one id serves all
                    // companies; the per-company restriction comes from the scan below.
                    ulong id = Convert.ToUInt64(worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + (int)fmPermisType.Admin_Company, ""));
                    

                    //проверка, нужно только последнего пользователя проверить на этот счёт
                    bool flag = false;
                    // Refuses when another group in the same company already holds the permission.
                    // Example: company 2 has group 8 with it. SavePermiss(w, 2, 8) returns the id
                    // and SavePermiss(w, 2, 9) returns 0, while SavePermiss(w, 3, 9) returns the
                    // id because company 3 has no holder.
                    List<fmGroupsUsersClass> groups = getUserGroupsAll(worker);
                    for (int i = 0; i < groups.Count; i++)
                        if (groups[i].IdPermission == id && groups[i].IdCompany == company_id && groups[i].Uid != group_id)
                        { flag = true; break; }

                    if (!flag)                    
                        return id;
                    else
                        return 0;
                }
                
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("SavePermiss(company_id={0}) in WebStatic.cs",company_id), ex);
                return 0;
            }
        }
        #endregion
        #region private static int NumerCountPermis(FMWork worker, fmPermisType type)
        /// <summary>
        /// Подсчёт количества записей с определённой привилегий
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="type">fmPermisType</param>
        /// <returns>Количество записей</returns>
        private static int NumerCountPermis(FMWork worker, fmPermisType type)
        {
            // Counts permission rows of one type by loading the whole f_users_permissions table
            // and comparing users_permissions_type in memory. The result is 0 when none exist and
            // -1 when the read or a conversion fails.
            try
            {
                int num = 0;
                DataTable dt_permissions = worker.SelectTable("f_users_permissions", false, "");
                for (int i = 0; i < dt_permissions.Rows.Count; i++)
                    if (Convert.ToInt32(dt_permissions.Rows[i]["users_permissions_type"]) == (int)type)
                        num++;
                return num;
            }
            catch(Exception ex)
            {
                worker.AddError("NumerCountPermis in WebStatic.cs", ex);
                return -1;
            }
        }
        #endregion
        #region private static bool IsDelSuperUser(FMWork worker, ulong user_id)
        /// <summary>
        /// Проверка, можно ли удалить этого суперпользователя
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="user_id">id пользователя</param>
        /// <returns>true - можно, false - нельзя</returns>
        private static bool IsDelSuperUser(FMWork worker, ulong user_id)
        {
            // Decides whether user_id may be deleted without emptying the server-admin group.
            // Returns true for anyone outside that group, and for a member when another undeleted
            // member remains. Returns false for the last member and on any error.
            try
            {
                // Receives the Uid of the first group whose permission type is Admin_Server, or
                // stays 0 when none is found; in that case any user whose group id is not 0 may be
                // deleted.
                ulong super_user_id = 0;
                int countSuper = 0;
                // Each group's permission is fetched through getPermissionByGroupId, one lookup
                // per group, until the admin group is found.
                List<fmGroupsUsersClass> groups = getUserGroupsAll(worker);
                for (int n = 0; n < groups.Count; n++)
                    if (getPermissionByGroupId(worker, groups[n].Uid, "").Type == fmPermisType.Admin_Server)
                        { super_user_id = groups[n].Uid; break; }
               
                //Если пользователь не супер администратор, значит его можно удалять
                if (Convert.ToUInt64(worker.SelectField("f_users", "users_groups_id", "users_id=" + user_id, "")) != super_user_id)
                    return true;

                //Если пользователь супер администратор, то проверяем удаляем ли мы последнего из такой категории
                DataTable users = worker.SelectTable("f_users", "users_deleted is null",false, "");
                // Counts only rows whose users_deleted is null, so users already deleted do not
                // keep the group alive. Example: admin group 3 has live users A and B. Deleting A
                // sees countSuper 2 and is allowed; deleting B afterwards sees 1 and is refused.
                for (int i = 0; i < users.Rows.Count; i++)
                    if (Convert.ToUInt64(users.Rows[i]["users_groups_id"]) == super_user_id)
                        countSuper++;

                // The count includes the target itself, so a value above 1 means someone else
                // stays in the group.
                if (countSuper > 1)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("CountSuperUsers() in WebStatic.cs", user_id), ex);
                return false;
            }
        }
        #endregion
        /// <summary>
        /// Flips a grid sort direction: Ascending becomes Descending, and any other value,
        /// Descending included, becomes Ascending.
        /// </summary>
        public static SortDirection ReverseSortDirection(SortDirection sortDir)
        {
            if (sortDir == SortDirection.Ascending)
            {
                return SortDirection.Descending;
            }
            return SortDirection.Ascending;
        }
















        #region public static ulong getIdGroupAdminServer(FMWork worker)
        /// <summary>
        /// Ulong id группы-администратора сервера
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <returns>id Группы-администратора сайта</returns>
        public static ulong getIdGroupAdminServer(FMWork worker)
        {
            // The value read is users_permissions_id from f_users_permissions for the Admin_Server
            // type, which is the permission's id and not a group's id. An empty result yields 0,
            // as does any exception.
            try
            {
                string ret = worker.SelectField("f_users_permissions","users_permissions_id", "users_permissions_type="+(int)fmPermisType.Admin_Server,"");
                if (!string.IsNullOrEmpty(ret))
                     return Convert.ToUInt64(ret); // Возвращаем id Группы-администратора сайта
                return 0;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getIdGroupAdminServer() in WebStatic.cs"), ex);
                return 0;
            }
        }
        #endregion
        #region  public static List<ulong> getIdGroups(FMWork worker, ulong users_groups_id)
        /// <summary>
        /// Список id групп объектов пользователя
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="users_groups_id">id группы пользователей</param>
        /// <returns>Список id групп объектов</returns>
        public static List<ulong> getIdGroups(FMWork worker, ulong users_groups_id)
        {
            // Reads every visibility row, parses each one and keeps the object group ids whose
            // user group matches; the filtering happens in memory, not in the query. An unmatched
            // id gives an empty list, and an error gives null.
            try
            {
                List<ulong> groups = new List<ulong>();
                DataTable dt = worker.SelectTable("f_users_groups_vis", false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmGroupsUsersVisibleClass vis = fmGroupsUsersVisibleClass.Parse(worker, dt.Rows[i]);
                        if (vis.IdUsersGroup == users_groups_id)
                            groups.Add(vis.IdGroup);
                    }
                }
                return groups; // Возвращаем список id групп объектов пользователя

            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getIdGroups({0}) in WebStatic.cs", users_groups_id), ex);
                return null;
            }
        }
        #endregion

        #region public static List<fmPermissionsClass> getPermissionsList(FMWork worker, ulong user_id)
        /// <summary>
        /// Функция возвращает список привилегий, доступных пользователю
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="user_id">id пользователя</param>
        /// <returns>Список fmPermissionsClass</returns>
        public static List<fmPermissionsClass> getPermissionsList(FMWork worker, ulong user_id)
        {
            // Collects permission rows with type value 5 that are either global (company id 0) or
            // tied to one of the companies getCompanyList returns for user_id.
            try
            {
                List<fmPermissionsClass> ret = new List<fmPermissionsClass>();
                List<fmCompanyClass> companies = getCompanyList(worker, user_id);
                string s = string.Empty;
                // Builds an OR chain with a trailing separator: companies 4 and 9 give
                // "users_permissions_company_id=4 or users_permissions_company_id=9 or ", and
                // Remove(Length - 4) then cuts the final " or ".
                for (int i = 0; i < companies.Count; i++)
                    s+="users_permissions_company_id="+companies[i].Uid+" or ";
                
                // With no companies, s is empty and Remove gets a negative index, which throws
                // ArgumentOutOfRangeException. The catch then returns null rather than a list.
                s= s.Remove(s.Length-4);
                // For the example, the filter reads users_permissions_type=5 and
                // (users_permissions_company_id=0 or users_permissions_company_id=4 or
                // users_permissions_company_id=9).
                DataTable dt = worker.SelectTable("f_users_permissions", String.Format("users_permissions_type={0} and (users_permissions_company_id=0 or {1})", 5, s), false, "");
                for (int i = 0; i < dt.Rows.Count; i++)
                    ret.Add(fmPermissionsClass.Parse(worker, dt.Rows[i]));
                
                return ret;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getPermissionsList({0}) in WebStatic.cs", user_id), ex);
                return null;
            }
        }
        #endregion
        #region public static List<fmPermissionsClass> getPermissionsListByCompanyId(FMWork worker, ulong company_id)
        /// <summary>
        /// Функция возвращает список привилегий компании
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="company_id">id Компании</param>
        /// <returns>Список fmPermissionsClass</returns>
        public static List<fmPermissionsClass> getPermissionsListByCompanyId(FMWork worker, ulong company_id)
        {
            try
            {
                List<fmPermissionsClass> ret = new List<fmPermissionsClass>();
            
                // Same type value 5 and global-or-company filter as getPermissionsList, but for
                // one given company id. No chain is built, so a company with no matching rows
                // gives an empty list.
                DataTable dt = worker.SelectTable("f_users_permissions", String.Format("users_permissions_type={0} and (users_permissions_company_id=0 or users_permissions_company_id={1})", 5, company_id), false, "");
                for (int i = 0; i < dt.Rows.Count; i++)
                    ret.Add(fmPermissionsClass.Parse(worker, dt.Rows[i]));

                return ret;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getPermissionsListByCompanyId({0}) in WebStatic.cs", company_id), ex);
                return null;
            }
        }
        #endregion

        #region public static bool IsUsersGroupInVis(List<fmGroupsUsersVisibleClass> vis, ulong users_group_id, ulong group_id)
        /// <summary>
        /// Проверка присутствует ли группа объектов в видимости группы пользователей
        /// </summary>
        /// <param name="vis">Список видимостей</param>
        /// <param name="users_group_id">id группы пользователей</param>
        /// <param name="group_id">id группы объектов</param>
        /// <returns>True - присутствует; False - отсутствует</returns>
        public static bool IsUsersGroupInVis(List<fmGroupsUsersVisibleClass> vis, ulong users_group_id, ulong group_id)
        {
            try
            {
                // Linear search for an entry that pairs this user group with this object group. A
                // null list throws inside the try and is reported as false, with no log entry.
                for (int i = 0; i < vis.Count; i++)
                    if (vis[i].IdUsersGroup == users_group_id && vis[i].IdGroup == group_id)
                        return true;
                
                return false;
            }
            catch 
            {
                return false;
            }
        }
        #endregion
        #region public static List<fmGroupsUsersVisibleClass> getVis(FMWork worker)
        /// <summary>
        /// Loads every row of f_users_groups_vis into visibility objects without filtering. Returns
        /// an empty list when the table comes back null, and null on error.
        /// </summary>
        public static List<fmGroupsUsersVisibleClass> getVis(FMWork worker)
        {
            try
            {
                List<fmGroupsUsersVisibleClass> vis = new List<fmGroupsUsersVisibleClass>();
                DataTable dt = worker.SelectTable("f_users_groups_vis", false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmGroupsUsersVisibleClass v = fmGroupsUsersVisibleClass.Parse(worker, dt.Rows[i]);
                        vis.Add(v);
                    }
                }
                return vis;
            }
            catch (Exception ex)
            {
                worker.AddError(String.Format("getVis() in WebStatic.cs"), ex);
                return null;
            }
        }
        #endregion
        #region public static List<fmActionsBaseClass> getActionBase(FMWork worker)
        /// <summary>
        /// Same load-everything pattern as getVis, applied to the base action rows in
        /// f_users_actions_base; here the local vis holds action base objects.
        /// </summary>
        public static List<fmActionsBaseClass> getActionBase(FMWork worker)
        {
            try
            {
                List<fmActionsBaseClass> vis = new List<fmActionsBaseClass>();
                DataTable dt = worker.SelectTable("f_users_actions_base", false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmActionsBaseClass v = fmActionsBaseClass.Parse(worker, dt.Rows[i]);
                        vis.Add(v);
                    }
                }
                return vis;
            }
            catch (Exception ex)
            {
                worker.AddError(String.Format("getActionBase() in WebStatic.cs"), ex);
                return null;
            }
        }
        #endregion

        #region public static bool IsActionInPermissions(List<fmActionsClass> actions, ulong permission_id, ulong action_base_id)
        /// <summary>
        /// True when some entry links permission_id to action_base_id. A null list gives false
        /// through the catch.
        /// </summary>
        public static bool IsActionInPermissions(List<fmActionsClass> actions, ulong permission_id, ulong action_base_id)
        {
            try
            {
                for (int i = 0; i < actions.Count; i++)
                    if (actions[i].IdPermission == permission_id && actions[i].IdActionBase == action_base_id)
                        return true;
                
                return false;
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region public static List<fmActionsClass> getActions(FMWork worker)
        /// <summary>
        /// Loads every row of f_users_actions as fmActionsClass objects, the list shape
        /// IsActionInPermissions takes; returns null on error.
        /// </summary>
        public static List<fmActionsClass> getActions(FMWork worker)
        {
            try
            {
                List<fmActionsClass> actions = new List<fmActionsClass>();
                DataTable dt = worker.SelectTable("f_users_actions", false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmActionsClass v = fmActionsClass.Parse(worker, dt.Rows[i]);
                        actions.Add(v);
                    }
                }
                return actions;
            }
            catch (Exception ex)
            {
                worker.AddError(String.Format("getActions() in WebStatic.cs"), ex);
                return null;
            }
        }
        #endregion

        #region public static int getCountActiveUsers(FMWork worker)
        /// <summary>
        /// Функция возвращает общее число активных сессий пользователей (залогиненных пользователей)
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <returns>количество активных сессий пользователей</returns>
        public static int getCountActiveUsers(FMWork worker)
        {
            // Counts session_id values in f_sessions, so a user with two sessions counts twice.
            // There is no try block here, so a failing read or conversion reaches the caller.
            return Convert.ToInt32(worker.SelectField("f_sessions", "session_id", fmFunctionDB.Count, ""));
        }
        #endregion

        #region Группы пользователей
        #region public static List<fmGroupsUsersClass> getUserGroupsByCompanyId(FMWork worker, ulong company_id)
        /// <summary>
        /// Список групп пользователей компании
        /// </summary>
        /// <param name="company_id">id компании</param>
        /// <returns>Список групп пользователей</returns>
        public static List<fmGroupsUsersClass> getUserGroupsByCompanyId(FMWork worker, ulong company_id)
        {
            try
            {
                List<fmGroupsUsersClass> gr = new List<fmGroupsUsersClass>();
                // Rows are filtered by company in the query and by name in memory. The
                // deleted_users group that DeleteUser creates is left out, so it does not appear
                // among a company's groups.
                DataTable dt = worker.SelectTable("f_users_groups", "users_company_id=" + company_id, false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                        if (dt.Rows[i]["users_groups_name"].ToString() != "deleted_users")
                            gr.Add(fmGroupsUsersClass.Parse(worker, dt.Rows[i]));                    
                }
                return gr;
            }
            catch (Exception ex)
            {
                worker.AddError(String.Format("getUserGroupsByCompanyId({0}) in WebStatic.cs", company_id), ex);
                return null;
            }
        }
        #endregion
        #endregion

        #region Schedules
        #region public static fmSchedule getSchedulesList(FMWork worker, ulong current_company)
        /// <summary>
        /// Список расписаний контроллера
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <returns>List of fmSchedule</returns>
        public static List<fmSchedule> getSchedulesList(FMWork worker, ulong current_company)
        {
            try
            {
                List<fmSchedule> shed = new List<fmSchedule>();
                DataTable dt = new DataTable();
                // Only schedules of current_company are read, with sch_name and true passed to
                // SelectTable alongside the filter. Rows that fmSchedule.Parse turns into null are
                // skipped rather than failing the whole list.
                dt = worker.SelectTable("f_schedules", "company_id=" + current_company, "sch_name", true, false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmSchedule s = fmSchedule.Parse(dt.Rows[i]);
                        if (s != null)
                            shed.Add(s);
                    }
                }
                return shed;
            }
            catch (Exception ex)
            {
                worker.AddError(String.Format("getSchedules() in WebStatic.cs"), ex);
                return null;
            }
        }
        #endregion
        #region public static fmSchedule getScheduleById(FMWork worker, ulong schedule_id)
        /// <summary>
        /// Параметры расписания
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="schedule_id">id Расписания</param>
        /// <returns>fmSchedule</returns>
        public static fmSchedule getScheduleById(FMWork worker, ulong schedule_id)
        {
            try
            {
                // Looks up one row by uid. null is returned for a missing row, for a row Parse
                // rejects and for an exception, so callers cannot tell these cases apart.
                DataRow dr = worker.SelectRow("f_schedules", "uid=" + schedule_id, "");
                if (dr != null)
                {
                    fmSchedule sch = fmSchedule.Parse(dr);
                    if (sch != null)
                        return sch;
                }
            }
            catch (Exception ex)
            {
                worker.AddError(String.Format("getSchedules() in WebStatic.cs"), ex);
            }

            return null;
        }
        #endregion
        #endregion

        #region public static List<fmGroupsUsersVisibleClass> getVisByGroupId(FMWork worker, ulong group_id)
        /// <summary>
        /// Список групп пользователей, которые видят данную группу
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="group_id">id проверяемой группы</param>
        /// <returns>Список id групп пользователей</returns>
        public static List<fmGroupsUsersVisibleClass> getVisByGroupId(FMWork worker, ulong group_id)
        {
            try
            {
                List<fmGroupsUsersVisibleClass> vis = new List<fmGroupsUsersVisibleClass>();
                // Counterpart of getVisByUserGroupId: filters visibility rows by object group in
                // the query, giving every user group that sees group_id.
                DataTable dt = worker.SelectTable("f_users_groups_vis", "groups_id=" + group_id, false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmGroupsUsersVisibleClass v = fmGroupsUsersVisibleClass.Parse(worker, dt.Rows[i]);
                        vis.Add(v);
                    }
                }
                return vis;
            }
            catch (Exception ex)
            {
                worker.AddError(String.Format("getVisByGroupId() in WebStatic.cs"), ex);
                return null;
            }

        }
        #endregion
        #region public static List<fmGroupsUsersVisibleClass> getVisByUserGroupId(FMWork worker, ulong user_group_id)
        /// <summary>
        /// Список групп объектов, которые видит отдельная группа пользователей
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="user_group_id">id проверяемой группы</param>
        /// <returns>Список групп объектов</returns>
        public static List<fmGroupsUsersVisibleClass> getVisByUserGroupId(FMWork worker, ulong user_group_id)
        {
            try
            {
                List<fmGroupsUsersVisibleClass> vis = new List<fmGroupsUsersVisibleClass>();
                // Filters visibility rows by user group in the query; DeleteVisIn reads its
                // working list from here on each pass.
                DataTable dt = worker.SelectTable("f_users_groups_vis", "users_groups_id=" + user_group_id, false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmGroupsUsersVisibleClass v = fmGroupsUsersVisibleClass.Parse(worker, dt.Rows[i]);
                        vis.Add(v);
                    }
                }
                return vis;
            }
            catch (Exception ex)
            {
                worker.AddError(String.Format("getVisByUserGroupId() in WebStatic.cs"), ex);
                return null;
            }
        }
        #endregion

        #region private static void DeleteVisIn(FMWork worker, List<Fgroup> AllGroups, ulong user_group_id)
        /// <summary>
        /// Проходит по всем видимостям группы пользователей и удаляет видимости вложенных групп объектов
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="AllGroups">Список всех групп объектов</param>
        /// <param name="user_group_id">id группы пользователей</param>
        private static void DeleteVisIn(FMWork worker, List<Fgroup> AllGroups, ulong user_group_id)
        {
            try
            {
                // For each visibility of the user group, the groups that makingGroups returns for
                // its object group are compared with every visibility in the list, and the first
                // match is deleted.
                List<fmGroupsUsersVisibleClass> vis = getVisByUserGroupId(worker, user_group_id);
                for (int d = 0; d < vis.Count; d++)//врубаемся в видимости, которые имеют отношения к объектам
                {
                    // AllGroups is passed unchanged to makingGroups on every pass and every
                    // recursion.
                    List<Fgroup> groups = makingGroups(worker, vis[d].IdGroup, AllGroups);
                    for (int c = 0; c < groups.Count; c++)
                    {
                        for (int k = 0; k < vis.Count; k++)
                            if (groups[c].group_id == vis[k].IdGroup)
                            {
                                vis[k].Delete(worker);
                                // After one deletion the list in hand is stale, so the method
                                // starts over with a fresh read and returns at once. The cleanup
                                // ends when a full pass finds no match, and each level of
                                // recursion follows exactly one deletion.
                                DeleteVisIn(worker, AllGroups, user_group_id);
                                return;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // A null list from getVisByUserGroupId makes vis.Count throw and also lands here;
                // the error is logged and the cleanup stops.
                worker.AddError(String.Format("DeleteVisIn() in WebStatic.cs"), ex);
            }
        }
        #endregion
        #endregion
    }
    #endregion
}
