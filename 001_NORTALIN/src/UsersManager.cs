/*
 * Keeps an in-memory copy of the user-administration tables (users, user groups, companies,
 * permission sets, their action links, group visibility and action types), loaded once by
 * InitLists, plus a runtime list of connected sessions. Lookups scan these lists linearly, and
 * permission checks follow the chain user → group → permission set. The Create/Change/Delete
 * methods share one sequence: log the request, check the name or its dependants in the database,
 * write through the model's Save/Update/Delete, then mirror the change into the cached list and
 * write a user-action log entry, returning "Ok - id:N" or a message text. Static helpers set up
 * the first super user and read or write per-user settings strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.SessionState;
using static NORTALIN.FMUsers;

namespace NORTALIN {
    /// <summary>
    /// Управлятор пользователями. Проверяет логины, права т.п.
    /// </summary>
    public class UsersManager : IDisposable {
        #region Field
        /// <summary>
        /// Used for every database call and log line; Dispose disposes it as well, including a
        /// worker the caller passed to the constructor.
        /// </summary>
        private FMWork worker;
        /// <summary>
        /// Static, so every constructor overwrites the one path shared by all instances.
        /// </summary>
        private static string configpath = "";
        /// <summary>
        /// Holds deleted users too (DateDeleted set); lookup by name skips them, lookup by id does
        /// not.
        /// </summary>
        private List<fmUsersClass> users = new List<fmUsersClass>(); // Список пользователей
        /// <summary>
        /// InitLists skips the reserved deleted_users group, so after a load it is absent here.
        /// </summary>
        private List<fmGroupsUsersClass> groups = new List<fmGroupsUsersClass>(); // Список групп пользователей
        private List<fmCompanyClass> companys = new List<fmCompanyClass>(); // Список компаний пользователей
        private List<fmPermissionsClass> permissions = new List<fmPermissionsClass>(); // Список прав пользователей
        private List<fmActionsBaseClass> actionsBase = new List<fmActionsBaseClass>(); // Список базовых действий пользователей
        private List<fmActionsClass> actions = new List<fmActionsClass>(); // Список подключенных к правам действий пользователей
        private List<fmGroupsUsersVisibleClass> vis = new List<fmGroupsUsersVisibleClass>(); // Список видимости групп объектов для групп пользователей
        /// <summary>
        /// Filled only at runtime by AddActiveUser and emptied by RemoveActiveUser, KickUserLogin
        /// and Dispose; it is not loaded from the database.
        /// </summary>
        private List<fmActiveUser> connUsers = new List<fmActiveUser>(); // Список активных пользователей (кто - на чем - когда - из какого IP)
        private List<fmActionsType> actionsType = new List<fmActionsType>(); // Виды действий
        #endregion

        #region Property
        /// <summary>
        /// Свойство Worker
        /// </summary>
        public FMWork Worker {
            get { return worker; }
            set { worker = value; }
        }
        /// <summary>
        /// Свойство Groups
        /// </summary>
        public List<fmGroupsUsersClass> Groups {
            // Like the other list properties, this returns the live cached list, so callers that
            // add or remove items change the manager's state directly.
            get { return groups; }
        }
        /// <summary>
        /// Свойство Company
        /// </summary>
        public List<fmCompanyClass> Company {
            get { return companys; }
        }
        /// <summary>
        /// Свойство Permissions
        /// </summary>
        public List<fmPermissionsClass> Permissions {
            get { return permissions; }
        }
        /// <summary>
        /// Свойство ActionsBase
        /// </summary>
        public List<fmActionsBaseClass> ActionsBase {
            get { return actionsBase; }
        }
        /// <summary>
        /// Свойство Actions
        /// </summary>
        public List<fmActionsClass> Actions {
            get { return actions; }
        }
        /// <summary>
        /// Свойство Vis
        /// </summary>
        public List<fmGroupsUsersVisibleClass> Vis {
            get { return vis; }
        }
        /// <summary>
        /// Свойство Configpath
        /// </summary>
        public static string Configpath {
            get { return configpath; }
            // Setting it affects all instances, since the backing field is static.
            set { configpath = value; }
        }
        /// <summary>
        /// Свойство ConnUsers
        /// </summary>
        public List<fmActiveUser> ConnUsers {
            get { return connUsers; }
            // Replacing the list drops every tracked session from this manager without disposing
            // any of them.
            set { connUsers = value; }
        }
        /// <summary>
        /// Свойство ActionsType
        /// </summary>
        public List<fmActionsType> ActionsType {
            get { return actionsType; }
            set { actionsType = value; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="config_path"></param>
        public UsersManager(string config_path) {
            // Both the startup log line and the list loading depend on the worker built from this
            // path.
            configpath = config_path;
            worker = new FMWork("UM", configpath);
            try {
                // Host name of this machine, logged beside the worker's IP.
                string ip = System.Net.Dns.GetHostName();
                worker.Add("UsersManager On-Line", worker.GetIp(), ip);

                // InitLists catches its own errors; this catch covers failures before it, in which
                // case the lists stay empty but the object is still created.
                InitLists();
            }
            catch (Exception ex) {
                worker.AddError(string.Format("UsersManager({0})", config_path), ex);
            }
        }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="_worker"></param>
        public UsersManager(FMWork _worker) {
            worker = _worker;
            // A null worker is replaced by a default FMWork, whose config path then becomes the
            // shared path.
            if (worker == null) worker = new FMWork();
            configpath = worker.ConfigFilePath;
            try {
                string ip = System.Net.Dns.GetHostName();
                worker.Add("UsersManager On-Line", worker.GetIp(), ip);

                InitLists();
            }
            catch (Exception ex) {
                worker.AddError(string.Format("UsersManager (worker.Module={0})", worker.Module), ex);
            }
        }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="_worker"></param>
        /// <param name="q"></param>
        private UsersManager(FMWork _worker, object q) {
            // Builds a manager without the startup log or InitLists, so every list starts empty;
            // the extra object argument only selects this overload, which CreateSuperUser uses.
            worker = _worker;
            if (worker == null) worker = new FMWork();
            configpath = worker.ConfigFilePath;
        }
        /// <summary>
        /// Деструктор
        /// </summary>
        ~UsersManager() {
            // Runs Dispose from the finalizer; Dispose keeps no disposed flag, so an instance
            // disposed explicitly runs it again here unless finalization was suppressed.
            Dispose();
        }
        public void Dispose() {
            try {
                // Logged while the worker is still alive, since it is disposed at the end of this
                // block.
                worker.Add("UsersManager Off-Line");

                // Clears every cached list; because the properties return the live lists, any
                // caller still holding one sees it empty too.
                this.Actions.Clear();
                this.ActionsBase.Clear();
                this.Company.Clear();
                this.Groups.Clear();
                this.Permissions.Clear();
                this.users.Clear();
                this.Vis.Clear();
                this.ConnUsers.Clear();
                this.ActionsType.Clear();

                // Disposes the worker even when it came from a caller, which is why
                // CreateSuperUser suppresses finalization of its temporary manager.
                worker.Dispose();
                // Forces a full collection and waits for pending finalizers before returning.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex) {
                worker.AddError("Dispose()", ex);
            }
        }
        #endregion
        #region Method

        /// <summary>
        /// Инициализация списков
        /// </summary>
        private void InitLists() {
            // Start time for the slow-load debug message at the end.
            DateTime t = DateTime.Now;
            try {
                // загрузка списка пользователей
                DataTable dt = worker.SelectTable("f_users", false, "");
                if (dt != null) {
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        users.Add(fmUsersClass.Parse(worker, dt.Rows[i]));
                    }
                }
                // загрузка списка групп пользователей
                dt = worker.SelectTable("f_users_groups", false, "");
                if (dt != null) {
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        // Rows of the reserved deleted_users group are skipped, so getGroup
                        // returns null for users placed in it; getUsersList reads a deleted user's
                        // company from Description rather than from the group.
                        if (dt.Rows[i]["users_groups_name"].ToString() == "deleted_users") continue;
                        groups.Add(fmGroupsUsersClass.Parse(worker, dt.Rows[i]));
                    }
                }
                // загрузка списка компаний
                dt = worker.SelectTable("f_users_company", false, "");
                if (dt != null) {
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        companys.Add(fmCompanyClass.Parse(worker, dt.Rows[i]));
                    }
                }
                // загрузка списка прав пользователей
                dt = worker.SelectTable("f_users_permissions", false, "");
                if (dt != null) {
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        permissions.Add(fmPermissionsClass.Parse(worker, dt.Rows[i]));
                    }
                }
                // загрузка списка базовых действий пользователей
                dt = worker.SelectTable("f_users_actions_base", false, "");
                if (dt != null) {
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        actionsBase.Add(fmActionsBaseClass.Parse(worker, dt.Rows[i]));
                    }
                }
                // загрузка списка действий пользователей
                dt = worker.SelectTable("f_users_actions", false, "");
                if (dt != null) {
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        actions.Add(fmActionsClass.Parse(worker, dt.Rows[i]));
                    }
                }
                // загрузка списка видимости групп
                dt = worker.SelectTable("f_users_groups_vis", false, "");
                if (dt != null) {
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        vis.Add(fmGroupsUsersVisibleClass.Parse(worker, dt.Rows[i]));
                    }
                }
                // загрузка видов действий
                dt = worker.SelectTable("f_users_actions_type", false, "");
                if (dt != null) {
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        actionsType.Add(fmActionsType.Parse(worker, dt.Rows[i]));
                    }
                }
                // The duration is logged only when loading took over 5 seconds; e.g. 7346 ms is
                // written as "7.35".
                if ((DateTime.Now - t).TotalSeconds > 5) worker.AddDebug("UsersManager load, s", ((DateTime.Now - t).TotalMilliseconds / 1000).ToString("0.00"));
            }
            catch (Exception ex) {
                // A failure stops loading at that table, leaving earlier lists filled and later
                // ones empty.
                worker.AddError("UsersManager load", ex);
            }
        }

        /// <summary>
        /// Получение компании по id
        /// </summary>
        /// <param name="company_id"></param>
        /// <returns></returns>
        public fmCompanyClass getCompany(ulong company_id) {
            // Linear scan returning the first company with that Uid, or null when none matches or
            // the scan throws.
            try {
                for (int i = 0; i < Company.Count; i++) {
                    if (Company[i].Uid == company_id) return Company[i];
                }
                return null;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("getCompany({0})", company_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Получение компании по id группы
        /// </summary>
        /// <param name="group_id"></param>
        /// <returns></returns>
        public fmCompanyClass getCompanyByGroupId(ulong group_id) {
            try {
                for (int i = 0; i < Company.Count; i++) {
                    // Matches by IdGroup, the object-group id linked to the company;
                    // getCompanyGroupsByCustom uses this to turn root object groups into
                    // companies.
                    if (Company[i].IdGroup == group_id) return Company[i];
                }
                return null;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("getCompanyByGroupId({0})", group_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Получение права по id
        /// </summary>
        /// <param name="permission_id"></param>
        /// <returns></returns>
        public fmPermissionsClass getPermission(ulong permission_id) {
            try {
                for (int i = 0; i < Permissions.Count; i++) {
                    if (Permissions[i].Uid == permission_id) return Permissions[i];
                }
                return null;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("getPermission({0})", permission_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Получение группы по id
        /// </summary>
        /// <param name="group_id"></param>
        /// <returns></returns>
        public fmGroupsUsersClass getGroup(ulong group_id) {
            try {
                for (int i = 0; i < Groups.Count; i++) {
                    if (Groups[i].Uid == group_id) return Groups[i];
                }
                return null;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("getGroups({0})", group_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Получение пользователя по id
        /// </summary>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public fmUsersClass getUser(ulong user_id) {
            try {
                for (int i = 0; i < users.Count; i++) {
                    // Matches deleted users as well, unlike the lookup by name.
                    if (users[i].Uid == user_id) return users[i];
                }
                return null;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("getUser({0})", user_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Получение пользователей по id группы
        /// </summary>
        /// <param name="group_id"></param>
        /// <returns></returns>
        public List<fmUsersClass> getUsers(ulong group_id) {
            List<fmUsersClass> list = new List<fmUsersClass>();
            try {
                for (int i = 0; i < users.Count; i++) {
                    // Returns an empty list when no user is in the group, and null only if the
                    // scan throws.
                    if (users[i].IdUsersGroup == group_id) list.Add(users[i]);
                }
            }
            catch (Exception ex) {
                worker.AddError(string.Format("getUsers({0})", group_id), ex);
                return null;
            }
            return list;
        }

        /// <summary>
        /// Получение пользователя по имени
        /// </summary>
        /// <param name="user_name"></param>
        /// <returns></returns>
        public fmUsersClass getUser(string user_name) {
            try {
                for (int i = 0; i < users.Count; i++) {
                    // Needs an exact, case-sensitive name match and no deletion date, so a deleted
                    // account with the same name is ignored and the first live one is returned.
                    if (users[i].Name == user_name && users[i].DateDeleted == default(DateTime)) return users[i];
                }
                return null;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("getUser({0})", user_name), ex);
                return null;
            }
        }

        /// <summary>
        /// Получение активного пользователя по имени Модуля
        /// </summary>
        /// <param name="module"></param>
        /// <returns></returns>
        public fmActiveUser getActiveUser(string module) {
            try {
                for (int i = 0; i < ConnUsers.Count; i++) {
                    // Active sessions are keyed by module name; the first entry with that module
                    // is returned.
                    if (ConnUsers[i].ModuleBM == module) return ConnUsers[i];
                }
                return null;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("getActiveUser({0})", module), ex);
                return null;
            }
        }

        /// <summary>
        /// Получение вида действий по id
        /// </summary>
        /// <param name="action_id"></param>
        /// <returns></returns>
        public fmActionsType getActionType(ulong action_id) {
            try {
                for (int i = 0; i < ActionsType.Count; i++) {
                    if (ActionsType[i].Uid == action_id) return ActionsType[i];
                }
                return null;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("getActionType({0})", action_id), ex);
                return null;
            }
        }
        
        /// <summary>
        /// Поиск видимых групп для группы пользователя (users_groups_id)
        /// </summary>
        /// <param name="users_groups_id"></param>
        /// <returns></returns>
        public List<ulong> getIdGroups(ulong users_groups_id) {
            try {
                List<ulong> list = new List<ulong>();
                for (int i = 0; i < Vis.Count; i++) {
                    // Collects the object-group ids visible to the given user group, in Vis order;
                    // a pair stored twice in Vis yields the id twice.
                    if (Vis[i].IdUsersGroup == users_groups_id) list.Add(Vis[i].IdGroup);
                }
                return list;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("getIdGroups({0})", users_groups_id), ex);
                return null;
            }
        }
        /// <summary>
        /// Проверка наличия действия в списке прав
        /// </summary>
        /// <param name="permission_id"></param>
        /// <returns></returns>
        public bool IsActionInPermissions(ulong permission_id) {
            try {
                for (int i = 0; i < Actions.Count; i++) {
                    // True if the permission set has at least one linked action of any kind.
                    if (Actions[i].IdPermission == permission_id) return true;
                }
                return false;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("IsActionInPermiss({0})", permission_id), ex);
                return false;
            }
        }

        /// <summary>
        /// Проверка наличия действия в списке прав
        /// </summary>
        /// <param name="permission_id"></param>
        /// <param name="action_base_id"></param>
        /// <returns></returns>
        public bool IsActionInPermissions(ulong permission_id, ulong action_base_id) {
            try {
                for (int i = 0; i < Actions.Count; i++) {
                    // As above, but the link must also point to the given base action.
                    if (Actions[i].IdPermission == permission_id && Actions[i].IdActionBase == action_base_id) return true;
                }
                return false;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("IsActionInPermiss({0})", permission_id), ex);
                return false;
            }
        }

        /// <summary>
        /// Проверка наличия группы в набора прав
        /// </summary>
        /// <param name="permission_id"></param>
        /// <returns></returns>
        public bool IsPermisInGroups(ulong permission_id) {
            try {
                for (int i = 0; i < Groups.Count; i++) {
                    // True when any cached group uses this permission set.
                    if (Groups[i].IdPermission == permission_id) return true;
                }
                return false;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("IsPermisInGroups({0})", permission_id), ex);
                return false;
            }
        }
        /// <summary>
        /// Проверка наличия группы пользователя в списке пользователей
        /// </summary>
        /// <param name="users_group_id"></param>
        /// <returns></returns>
        public bool IsGroupInUsers(ulong users_group_id) {
            try {
                for (int i = 0; i < users.Count; i++) {
                    // Checks the cache, which includes deleted users.
                    if (users[i].IdUsersGroup == users_group_id) return true;
                }
                return false;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("IsGroupInUsers({0})", users_group_id), ex);
                return false;
            }
        }
        /// <summary>
        /// Проверка наличия видимой группы в списке групп видимости
        /// </summary>
        /// <param name="users_group_id">id группы пользователя</param>
        /// <param name="group_id">id группы</param>
        /// <returns></returns>
        public bool IsUsersGroupInVis(ulong users_group_id, ulong group_id) {
            try {
                for (int i = 0; i < Vis.Count; i++) {
                    // True only when the exact user-group/object-group pair is stored.
                    if (Vis[i].IdUsersGroup == users_group_id && Vis[i].IdGroup == group_id) return true;
                }
                return false;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("IsUsersGroupInVis({0},{1})", users_group_id, group_id), ex);
                return false;
            }
        }

        /// <summary>
        /// Проверка (может ли редактирвоать группы и объекты)
        /// </summary>
        public bool IsEditTreeObject(ulong user_id) {
            try {
                // Resolves user → group → permission set; if any step finds nothing, the null
                // access throws, is logged, and the method returns false.
                fmPermissionsClass permission = getPermission(getGroup(getUser(user_id).IdUsersGroup).IdPermission);
                // если права любой администратор - всегда true
                if (permission.Type == NORTALIN.Base.fmPermisType.Admin_Company || permission.Type == NORTALIN.Base.fmPermisType.Admin_Server || permission.Type == NORTALIN.Base.fmPermisType.User_Exp) return true;
                // если права оператор - всегда false
                if (permission.Type == NORTALIN.Base.fmPermisType.Operator) return false;
                // если права кастом - смотрим если такое действие
                for (int i = 0; i < Actions.Count; i++) {
                    // Reached for types other than the three accepted and the Operator refused
                    // above; the right exists only if an action row links this permission set to
                    // base action 2.
                    if (Actions[i].IdPermission == permission.Uid && Actions[i].IdActionBase == 2) return true;
                }
                return false;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("IsEditTreeObject({0})", user_id), ex);
                return false;
            }
        }

        /// <summary>
        /// Проверка (может ли пользователь заходить в админку)
        /// </summary>
        public bool IsAccessAdmin(ulong user_id) {
            try {
                // Same chain as IsEditTreeObject, but here User_Exp is refused along with
                // Operator, and only the two admin types pass outright.
                fmPermissionsClass permission = getPermission(getGroup(getUser(user_id).IdUsersGroup).IdPermission);
                // если права любой администратор - всегда true
                if (permission.Type == NORTALIN.Base.fmPermisType.Admin_Company || permission.Type == NORTALIN.Base.fmPermisType.Admin_Server) return true;
                // если права оператор и опытный пользователь - всегда false
                if (permission.Type == NORTALIN.Base.fmPermisType.Operator || permission.Type == NORTALIN.Base.fmPermisType.User_Exp) return false;
                // если права кастом - смотрим если такое действие
                for (int i = 0; i < Actions.Count; i++) {
                    // Other types need an action row linking the permission set to base action 3.
                    if (Actions[i].IdPermission == permission.Uid && Actions[i].IdActionBase == 3) return true;
                }
                return false;
            }
            catch (Exception ex) {
                worker.AddError(string.Format("IsAccessAdmin({0})", user_id), ex);
                return false;
            }
        }

        /// <summary>
        /// Удаление действий из списков прав и базы данных по id набора прав
        /// </summary>
        /// <param name="permission_id"></param>
        public void ActionDeleteByIdPermiss(ulong permission_id) {
            try {
                // Removes in place; i-- makes the next pass look again at the item that shifted
                // into slot i. With [A(p1), B(p1), C(p2)] and permission p1, A and B are removed
                // and C stays; the database rows are deleted afterwards whether or not the cache
                // held any.
                for (int i = 0; i < Actions.Count; i++) {
                    if (Actions[i].IdPermission == permission_id) {
                        Actions.RemoveAt(i);
                        i--;
                    }
                }
                // пробуем удалит все действия из БД
                fmActionsClass.DeleteById(worker, permission_id);
            }
            catch (Exception ex) {
                worker.AddError(string.Format("ActionDeleteByIdPermiss({0})", permission_id), ex);
            }
        }

        /// <summary>
        /// Удалениые Видимых групп для группы пользователя из списков и БД по id группы пользователя
        /// </summary>
        /// <param name="users_group_id"></param>
        public void VisDeleteByIdUserGroup(ulong users_group_id) {
            try {
                // Same in-place removal for visibility links, followed by deletion of the database
                // rows for that user group.
                for (int i = 0; i < Vis.Count; i++) {
                    if (Vis[i].IdUsersGroup == users_group_id) {
                        Vis.RemoveAt(i);
                        i--;
                    }
                }
                // пробуем удалит все видимости из БД
                fmGroupsUsersVisibleClass.DeleteById(worker, users_group_id);
            }
            catch (Exception ex) {
                worker.AddError(string.Format("VisDeleteByIdUserGroup({0})", users_group_id), ex);
            }
        }

        /// <summary>
        /// Колличество Permission заданного типа
        /// </summary>
        /// <param name="type">тип Permission</param>
        /// <returns></returns>
        private int NumerCountPermis(NORTALIN.Base.fmPermisType type) {
            // Counts cached permission sets of one type; it returns -1 if the scan throws, and the
            // callers' count < 1 test also treats that as none found.
            try {
                int count = 0;
                for (int i = 0; i < Permissions.Count; i++) {
                    if (Permissions[i].Type == type) count++;
                }
                return count;
            }
            catch (Exception ex) {
                worker.AddError("NumerCountPermis in UsersManager.cs", ex);
                return -1;
            }
        }

        /// <summary>
        /// Сохранение прав администратора сервера или эксперта или обычного пользователя
        /// </summary>
        /// <param name="type">тип прав</param>
        /// <param name="group_id">id группы (также будет исключена из сравнения)</param>
        /// <returns></returns>
        public ulong SavePermiss(NORTALIN.Base.fmPermisType type, ulong group_id) {
            // Returns the permission-set id a group should get for the given type: it creates the
            // set when none of that type exists, otherwise returns the existing id if that type's
            // rules let this group use it, or 0.
            try {
                int count = 0;
                switch (type) {
                    // Администратор сервера
                    case NORTALIN.Base.fmPermisType.Admin_Server:
                        count = NumerCountPermis(NORTALIN.Base.fmPermisType.Admin_Server);
                        if (count < 1) {
                            var permiss = new fmPermissionsClass();
                            permiss.Name = "Администратор сервера";
                            permiss.Description = "Максимальный уровень прав. Игнорирует все ограничения, видит все объекты на сервере. Может быть только одна такая группа на всем сервере";
                            permiss.Type = NORTALIN.Base.fmPermisType.Admin_Server;
                            // Save returns the new id, or 0 on failure; only a non-zero id is
                            // cached, but the value is returned either way.
                            permiss.Uid = permiss.Save(worker);
                            if (permiss.Uid != 0) Permissions.Add(permiss);
                            return permiss.Uid;
                        } else {
                            ulong permiss_id = 0;
                            // If several sets have this type, the last one in the list wins.
                            for (int i = 0; i < Permissions.Count; i++) {
                                if (Permissions[i].Type == NORTALIN.Base.fmPermisType.Admin_Server) permiss_id = Permissions[i].Uid;
                            }
                            bool flag = false;
                            // Only one group may hold the server-admin set; group_id is excluded,
                            // so saving again the group that already holds it succeeds. Example:
                            // group 5 holds it, so group_id 5 gets the id and group_id 7 gets 0.
                            for (int i = 0; i < Groups.Count; i++) {
                                if (Groups[i].IdPermission == permiss_id && Groups[i].Uid != group_id) {
                                    flag = true;
                                    break;
                                }
                            }
                            if (!flag) return permiss_id;
                            else return 0;
                        }

                    // Опытный пользователь
                    case NORTALIN.Base.fmPermisType.User_Exp:
                        count = NumerCountPermis(NORTALIN.Base.fmPermisType.User_Exp);
                        if (count < 1) {
                            var permiss = new fmPermissionsClass();
                            permiss.Name = "Опытный пользователь";
                            permiss.Description = "Может создавать, редактировать, удалять объекты, охранные/запретные зоны, польз. объекты. Видит только свои группы объектов, только те зоны и т.д., что создавались в этой группе (но может видеть и другие зоны и т.д., у которых стоит флаг «Видимо для всех»)";
                            permiss.Type = NORTALIN.Base.fmPermisType.User_Exp;
                            permiss.Uid = permiss.Save(worker);
                            if (permiss.Uid != 0) Permissions.Add(permiss);
                            return permiss.Uid;
                        } else {
                            // The server-admin group cannot be given this type. When no
                            // server-admin group exists, getIdGroupAdminServer returns 0, so a
                            // call with group_id 0 also gets 0 here.
                            if (getIdGroupAdminServer() == group_id) return 0;
                            ulong permiss_id = 0;
                            for (int i = 0; i < Permissions.Count; i++) {
                                if (Permissions[i].Type == NORTALIN.Base.fmPermisType.User_Exp) permiss_id = Permissions[i].Uid;
                            }
                            return permiss_id;
                        }

                    // Обычный
                    case NORTALIN.Base.fmPermisType.Operator:
                        count = NumerCountPermis(NORTALIN.Base.fmPermisType.Operator);
                        if (count < 1) {
                            var permiss = new fmPermissionsClass();
                            permiss.Name = "Оператор";
                            permiss.Description = "Минимальный уровень прав. Видит объекты, назначенные группе, может подтверждать события, посылать команды оборудованию";
                            permiss.Type = NORTALIN.Base.fmPermisType.Operator;
                            permiss.Uid = permiss.Save(worker);
                            if (permiss.Uid != 0) Permissions.Add(permiss);
                            return permiss.Uid;
                        } else {
                            if (getIdGroupAdminServer() == group_id) return 0;
                            ulong permiss_id = 0;
                            for (int i = 0; i < Permissions.Count; i++) {
                                if (Permissions[i].Type == NORTALIN.Base.fmPermisType.Operator) permiss_id = Permissions[i].Uid;
                            }
                            return permiss_id;
                        }
                    // Any other type, such as Admin_Company or Custom, gets 0; the company
                    // overload handles Admin_Company.
                    default:
                        return 0;
                }
            }
            catch (Exception ex) {
                worker.AddError(string.Format("SavePermiss(type={0}) in UsersManager.cs", type), ex);
                return 0;
            }
        }

        /// <summary>
        /// Сохранение прав администратора компании
        /// </summary>
        /// <param name="company_id">id компании</param>
        /// <param name="group_id">id группы (также будет исключена из сравнения)</param>
        /// <returns></returns>
        public ulong SavePermiss(ulong company_id, ulong group_id) {
            // One Admin_Company set is shared by all companies, but within a company only one
            // group may hold it.
            try {
                int count = 0;
                count = NumerCountPermis(NORTALIN.Base.fmPermisType.Admin_Company);
                if (count < 1) {
                    var permiss = new fmPermissionsClass();
                    permiss.Name = "Администратор компании";
                    permiss.Description = "Видит все объекты компании. Возможна только одна группа для компании";
                    permiss.Type = NORTALIN.Base.fmPermisType.Admin_Company;
                    permiss.Uid = permiss.Save(worker);
                    if (permiss.Uid != 0) Permissions.Add(permiss);
                    return permiss.Uid;
                } else {
                    // The server-admin group cannot become a company-admin group.
                    if (getIdGroupAdminServer() == group_id) return 0;
                    ulong permiss_id = 0;
                    for (int i = 0; i < Permissions.Count; i++) {
                        if (Permissions[i].Type == NORTALIN.Base.fmPermisType.Admin_Company) permiss_id = Permissions[i].Uid;
                    }
                    bool flag = false;
                    for (int i = 0; i < Groups.Count; i++) {
                        // A conflict is another group of the same company on this set; group_id
                        // itself is ignored. Example: group 8 of company 3 holds it, so group 9 of
                        // company 3 gets 0 while group 10 of company 4 gets the id.
                        if (Groups[i].IdPermission == permiss_id && Groups[i].IdCompany == company_id && Groups[i].Uid != group_id) {
                            flag = true;
                            break;
                        }
                    }
                    if (!flag) return permiss_id;
                    else return 0;
                }
            }
            catch (Exception ex) {
                worker.AddError(string.Format("SavePermiss(company_id={0}) in UsersManager.cs", company_id), ex);
                return 0;
            }
        }

        /// <summary>
        /// Id группы с правами суперадмина (для ModuleFM)
        /// </summary>
        /// <returns></returns>
        public ulong getIdGroupAdminServer() {
            // Returns the first group whose set is Admin_Server, or 0. There is no try here: a
            // group whose permission id is not cached makes getPermission return null, and the
            // exception goes to the caller.
            for (int i = 0; i < Groups.Count; i++) {
                if (getPermission(Groups[i].IdPermission).Type == NORTALIN.Base.fmPermisType.Admin_Server)
                    return Groups[i].Uid;
            }
            return 0;
        }
        /// <summary>
        /// Получение MD5 хэша входной строки
        /// </summary>
        /// <param name="instr"></param>
        /// <returns></returns>
        public string MD5Hash(string instr) {
            try {
                string res = string.Empty;
                // MD5 over the string's bytes in the platform default encoding, written as
                // uppercase hex, so the result is 32 characters; a null input throws inside, is
                // logged, and null is returned.
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                Encoding enc = Encoding.Default;
                byte[] result = md5.ComputeHash(enc.GetBytes(instr));
                foreach (byte b in result) {
                    res = res + b.ToString("X2");
                }
                return res;
            }
            catch (Exception ex) {
                worker.AddError("MD5Hash()", ex);
                return null;
            }
        }
        /// <summary>
        /// Получение Salt MD5 хэша входной строки
        /// </summary>
        /// <param name="instr"></param>
        /// <returns></returns>
        public string MD5HashWithSalt(string instr) {
            // Hashes the input, appends a fixed suffix to that 32-character hex digest and hashes
            // the result again. Stored passwords have this form, which is why ChangeUser can
            // compare a submitted value with the cached hash directly.
            return MD5Hash(MD5Hash(instr) + "SALT_PLACEHOLDER");
        }

        /// <summary>
        /// Выкидывание таких же пользователей
        /// </summary>
        /// <param name="session"></param>
        /// <param name="login"></param>
        public bool KickUserLogin(HttpSessionState session, string login) {
            // Reconciles the active sessions with a login of login on session. It returns false
            // only when the final flag is 2, meaning the current session is already logged in as
            // login and no later entry changed the flag; an empty list leaves 0 and returns true.
            int flag = 0; // 1 - выкинули и пропустили, 2 - заново вошли
            for (int i = 0; i < ConnUsers.Count; i++) {
                // First case: entries belonging to this same session.
                if (ConnUsers[i].Session.SessionID == session.SessionID) {
                    // Same session under a different login: its BaseManager is disposed and the
                    // entry removed, so the old login is replaced by the new one.
                    if (ConnUsers[i].User.Name != login) {
                        (ConnUsers[i].Session["FM3BM"] as BaseManager).Dispose();
                        RemoveActiveUser(ConnUsers[i].ModuleBM);
                        // The entry at i has been removed, so i-- keeps the loop from skipping the
                        // one that moved into its place.
                        i--;
                        flag = 1;
                    }
                    else {
                        // Same session and same login: marks a repeat login unless something was
                        // already removed.
                        if (flag == 0) flag = 2;
                    }
                }
                else {
                    // Second case: entries of other sessions. Each one sets flag to 1, so any such
                    // entry after the matching one turns 2 into 1. Example: [this session as
                    // login] returns false, while [this session as login, another session] returns
                    // true.
                    if (ConnUsers[i].User.Name == login) {
                        // MultiLogin of zero or below allows one session per login: the other
                        // session's manager is disposed, that session abandoned and cleared, and
                        // its entry removed.
                        if (ConnUsers[i].User.MultiLogin <= 0) {
                            (ConnUsers[i].Session["FM3BM"] as BaseManager).Dispose();
                            ConnUsers[i].Session.Abandon();
                            ConnUsers[i].Session.Clear();
                            RemoveActiveUser(ConnUsers[i].ModuleBM);
                            i--;
                            flag = 1;
                        } else flag = 1;
                    }
                    else flag = 1;
                }
            }
            if (flag == 2) return false; else return true;
        }
        /// <summary>
        /// Добавить подключенного пользователя в список
        /// </summary>
        /// <param name="session"></param>
        /// <param name="module"></param>
        /// <param name="clientIP"></param>
        public void AddActiveUser(HttpSessionState session, string module, string clientIP) {
            try {
                // Sessions with no "login" value are not tracked.
                if (session["login"] != null) {
                    var au = new fmActiveUser();
                    au.Session = session;
                    au.ModuleBM = module;
                    au.ClientIP = clientIP;
                    // Resolved by name among live users; it is null when no live user has that
                    // name.
                    au.User = getUser(session["login"].ToString());
                    // Start time, used later by RemoveActiveUser to log the session length.
                    au.TimeStart = DateTime.Now;
                    ConnUsers.Add(au);

                    worker.Add(string.Format("Подключился пользователь '{0}'", session["login"].ToString()), "IP: " + clientIP, module);
                }
            }
            catch (Exception ex) {
                worker.AddError(string.Format("AddActiveUser({0}, {1}, {2})", session, module, clientIP), ex);
            }
        }
        /// <summary>
        /// Удалить подключенного пользователя из списка
        /// </summary>
        /// <param name="module"></param>
        public void RemoveActiveUser(string module) {
            try {
                for (int i = 0; i < ConnUsers.Count; i++) {
                    // Removes entries by module name, logging the user, the IP and the session
                    // length.
                    if (ConnUsers[i].ModuleBM == module) {
                        // A TimeSpan under a day prints like "01:23:45.6789012"; cutting at the
                        // '.' leaves "01:23:45".
                        string s = (DateTime.Now - ConnUsers[i].TimeStart).ToString();
                        worker.Add(string.Format("Отключился пользователь '{0}'", ConnUsers[i].User.Name),
                            "IP: " + ConnUsers[i].ClientIP,
                            string.Format("Время работы '{0}'", s.Remove(s.IndexOf('.'))));
                        ConnUsers.RemoveAt(i);
                        // Forces a full collection after each removal.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
            }
            catch (Exception ex) {
                worker.AddError(string.Format("RemoveActiveUser({0})", module), ex);
            }
        }

        /// <summary>
        /// Посчитывание количества активных пользователей
        /// </summary>
        /// <returns></returns>
        public int GetCountActiveUsers() {
            try {
                // Count of tracked sessions; -1 only if reading it throws.
                return ConnUsers.Count;
            }
            catch (Exception ex) {
                worker.AddError("GetCountActiveUsers", ex);
                return -1;
            }
        }

        /// <summary>
        /// Создание компании
        /// </summary>
        /// <param name="bm">Модуль</param>
        /// <param name="company">Компания</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string CreateCompany(BaseManager bm, fmCompanyClass company) {
            try {
                // The request is logged before any check, so a refused request also leaves a log
                // entry.
                worker.Add("Создание компании", "Запрос на создание",
                    string.Format("Название: {0}, Описание: {1}, Максимальное кол-во объектов: {2}, Логотип: {3}", company.Name, company.Description, company.MaxObj, company.Logo));
                // проверка наличия такого имени
                string res = worker.SelectField("f_users_company", "users_company_id", "users_company_name=" + company.Name, "");
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Создание компании", "Компания с таким названием уже существует", string.Format("Название: {0}, Описание: {1}, Максимальное кол-во объектов: {2}, Логотип: {3}", company.Name, company.Description, company.MaxObj, company.Logo));
                    return "Компания с таким названием уже существует";
                }

                // Save records the acting user and returns the new id, or 0 on failure.
                company.Uid = company.Save(worker, bm.Id_User);
                if (company.Uid != 0) {
                    Company.Add(company);
                    worker.Add("Создание компании", "Компания создана",
                    string.Format("Название: {0}, Описание: {1}, Максимальное кол-во объектов: {2}, Логотип: {3}", company.Name, company.Description, company.MaxObj, company.Logo));
                    // Action-log codes used in this class: 1–3 create/change/delete a company, 4–6
                    // permission sets, 7–9 user groups, 10–12 users.
                    BaseManager.UserActionLog(worker, bm.Id_User, 1, "", string.Format("user_company_id: {0}, Название: {1}, Описание: {2}, Максимальное кол-во объектов: {3}, Логотип: {4}", company.Uid, company.Name, company.Description, company.MaxObj, company.Logo), "");
                    // Success strings look like "Ok - id:42"; CreateSuperUser reads the id after
                    // the colon.
                    return "Ok - id:" + company.Uid;
                }

                worker.Add("Создание компании", "Компания не создана",
                    string.Format("Название: {0}, Описание: {1}, Максимальное кол-во объектов: {2}, Логотип: {3}", company.Name, company.Description, company.MaxObj, company.Logo));
                return "Компания не создана";
            }
            catch (Exception ex) {
                worker.Add("Создание компании", "Ошибка!", ex.Message);
                worker.AddError(string.Format("CreateCompany({0},{1})", bm, company.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Редактирование компании
        /// </summary>
        /// <param name="bm">Модуль</param>
        /// <param name="company">Компания</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string ChangeCompany(BaseManager bm, fmCompanyClass company) {
            try {
                worker.Add("Изменение компании", "Запрос на изменение",
                    string.Format("user_company_id: {0}, Название: {1}, Описание: {2}, Максимальное кол-во объектов: {3}, Логотип: {4}", company.Uid, company.Name, company.Description, company.MaxObj, company.Logo));
                // проверка наличия такого имени
                string res = worker.SelectField("f_users_company", "users_company_id", $"users_company_name={company.Name} AND users_company_id<>{company.Uid}", "");
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Изменение компании", "Компания с таким названием уже существует",
                        string.Format("Название: {0}, Описание: {1}, Максимальное кол-во объектов: {2}, Логотип: {3}", company.Name, company.Description, company.MaxObj, company.Logo));
                    return "Компания с таким названием уже существует";
                }

                // Update counts as successful with any result above -1, including 0.
                int res_upd = company.Update(worker, bm.Id_User);
                if (res_upd > -1) {
                    // The cached instance is replaced by the passed object, which moves it to the
                    // end of the list; if none was cached, nothing is removed and the object is
                    // simply added.
                    this.Company.Remove(getCompany(company.Uid));
                    this.Company.Add(company);
                    worker.Add("Изменение компании", "Компания изменена",
                        string.Format("user_company_id: {0}, Название: {1}, Описание: {2}, Максимальное кол-во объектов: {3}, Логотип: {4}", company.Uid, company.Name, company.Description, company.MaxObj, company.Logo));
                    BaseManager.UserActionLog(worker, bm.Id_User, 2, "", string.Format("user_company_id: {0}, Название: {1}, Описание: {2}, Максимальное кол-во объектов: {3}, Логотип: {4}", company.Uid, company.Name, company.Description, company.MaxObj, company.Logo), "");
                    return "Ok - id:" + company.Uid;
                }
                worker.Add("Изменение компании", "Компания не изменена",
                    string.Format("user_company_id: {0}, Название: {1}, Описание: {2}, Максимальное кол-во объектов: {3}, Логотип: {4}", company.Uid, company.Name, company.Description, company.MaxObj, company.Logo));
                return "Компания не изменена";
            }
            catch (Exception ex) {
                worker.Add("Изменение компании", "Ошибка!", ex.Message);
                worker.AddError(string.Format("ChangeCompany({0},{1})", bm.ToString(), company.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Удаление компании
        /// </summary>
        /// <param name="bm">Модуль</param>
        /// <param name="company">Компания</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string DeleteCompany(BaseManager bm, fmCompanyClass company) {
            try {
                worker.Add("Удаление компании", "Запрос на удаление",
                    string.Format("user_company_id: {0}, Название: {1}, Описание: {2}, Максимальное кол-во объектов: {3}, Логотип: {4}", company.Uid, company.Name, company.Description, company.MaxObj, company.Logo));
                // проверка наличия групп пользователей в компании
                string res = worker.SelectField("f_users_groups", "users_groups_id", "users_company_id=" + company.Uid, "");
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Удаление компании", "В данной компании находятся группы пользователей",
                        string.Format("Название: {0}, Описание: {1}, Максимальное кол-во объектов: {2}, Логотип: {3}", company.Name, company.Description, company.MaxObj, company.Logo));
                    return "В данной компании находятся группы пользователей";
                }

                // Unlike updates, a delete needs a positive result.
                int res_del = company.Delete(worker,bm.Id_User);
                if (res_del > 0) {
                    this.Company.Remove(getCompany(company.Uid));
                    worker.Add("Удаление компании", "Компания удалена",
                     string.Format("user_company_id: {0}, Название: {1}, Описание: {2}, Максимальное кол-во объектов: {3}, Логотип: {4}", company.Uid, company.Name, company.Description, company.MaxObj, company.Logo));
                    BaseManager.UserActionLog(worker, bm.Id_User, 3, "", string.Format("user_company_id: {0}, Название: {1}, Описание: {2}, Максимальное кол-во объектов: {3}, Логотип: {4}", company.Uid, company.Name, company.Description, company.MaxObj, company.Logo), "");
                    return "Ok - id:" + company.Uid;
                }
                worker.Add("Удаление компании", "Компания не удалена",
                    string.Format("user_company_id: {0}, Название: {1}, Описание: {2}, Максимальное кол-во объектов: {3}, Логотип: {4}", company.Uid, company.Name, company.Description, company.MaxObj, company.Logo));
                return "Компания не удалена";
            }
            catch (Exception ex) {
                worker.Add("Удаление компании", "Ошибка!", ex.Message);
                worker.AddError(string.Format("DeleteCompany({0},{1})", bm.ToString(), company.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Создание наборов прав
        /// </summary>
        /// <param name="id_user">id пользователя</param>
        /// <param name="permiss">права</param>
        /// <param name="list">Список для добавления (чтобы сразу обновилась страничка)</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string CreatePermiss(ulong id_user, fmPermissionsClass permiss, List<fmPermissionsClass> list) {
            // On success the new set goes into both the cache and the caller's list, so the
            // caller's page shows it without reloading.
            try {
                worker.Add("Создание прав пользователей", "Запрос на создание",
                    string.Format("Название: {0}, Описание: {1}, Тип: {2}", permiss.Name, permiss.Description, permiss.Type));
                // проверка наличия такого имени
                string res = worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_name=" + permiss.Name, "");
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Создание прав пользователей", "Права с таким названием уже существуют",
                        string.Format("Название: {0}, Описание: {1}, Тип: {2}", permiss.Name, permiss.Description, permiss.Type));
                    return "Права с таким названием уже существуют";
                }
                // добавление набора
                permiss.Uid = permiss.Save(worker);
                if (permiss.Uid != 0) {
                    this.Permissions.Add(permiss);
                    list.Add(permiss);
                    worker.Add("Создание прав пользователей", "Пользовательское право создано",
                        string.Format("Название: {0}, Описание: {1}, Тип: {2}", permiss.Name, permiss.Description, permiss.Type));
                    BaseManager.UserActionLog(worker, id_user, 4, "", string.Format("Название: {0}, Описание: {1}, Тип: {2}", permiss.Name, permiss.Description, permiss.Type), "");
                    return "Ok - id:" + permiss.Uid;
                }

                worker.Add("Создание прав пользователей", "Пользовательское право не создано",
                    string.Format("Название: {0}, Описание: {1}, Тип: {2}", permiss.Name, permiss.Description, permiss.Type));
                return "Пользовательское право не создано";
            }
            catch (Exception ex) {
                worker.Add("Создание прав пользователей", "Ошибка!", ex.Message);
                worker.AddError(string.Format("CreatePermiss({0},{1},{2})", id_user, permiss.ToString(), list.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Редактирование наборов прав
        /// </summary>
        /// <param name="id_user">id пользователя</param>
        /// <param name="permiss">права</param>
        /// <param name="list">Список для обновления (чтобы сразу обновилась страничка)</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string ChangePermiss(ulong id_user, fmPermissionsClass permiss, List<fmPermissionsClass> list) {
            try {
                worker.Add("Изменение прав пользователей", "Запрос на изменение",
                    string.Format("user_group_id: {0}, Название: {1}, Описание: {2}, Тип: {3}", permiss.Uid, permiss.Name, permiss.Description, permiss.Type));
                // проверка наличия такого имени
                string res = worker.SelectField("f_users_permissions", "users_permissions_id", string.Format("users_permissions_name={0} AND users_permissions_id<>{1}", permiss.Name, permiss.Uid), "");
                // The set's own id is excluded, so keeping its current name passes the check.
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Изменение прав пользователей", "Права с таким названием уже существуют", 
                        string.Format("Название: {0}, Описание: {1}, Тип: {2}", permiss.Name, permiss.Description, permiss.Type));
                    return "Права с таким названием уже существуют";
                }
                // удаление старых действий
                ActionDeleteByIdPermiss(permiss.Uid);
                // редактирование
                int res_upd = permiss.Update(worker);
                // By this point the set's action links are already deleted from cache and
                // database, and they are not restored if this update fails.
                if (res_upd > -1) {
                    // обновление в этой библиотеке
                    // убираем старый
                    list.Remove(getPermission(permiss.Uid));
                    // The old cached object, found by id, has been removed from the caller's list
                    // and is removed here from the cache; the passed object is then added to both.
                    Permissions.Remove(getPermission(permiss.Uid));
                    // добавляем новый
                    list.Add(permiss);
                    Permissions.Add(permiss);
                    worker.Add("Изменение прав пользователей", "Пользовательское право изменено", string.Format("user_group_id: {0}, Название: {1}, Описание: {2}, Тип: {3}", permiss.Uid, permiss.Name, permiss.Description, permiss.Type));
                    BaseManager.UserActionLog(worker, id_user, 5, "", string.Format("user_group_id: {0}, Название: {1}, Описание: {2}, Тип: {3}", permiss.Uid, permiss.Name, permiss.Description, permiss.Type), "");
                    return "Ok - id:" + permiss.Uid;
                } 

                worker.Add("Изменение прав пользователей", "Пользовательское право не изменено", 
                    string.Format("user_group_id: {0}, Название: {1}, Описание: {2}, Тип: {3}", permiss.Uid, permiss.Name, permiss.Description, permiss.Type));
                return "Пользовательское право не изменено";
            }
            catch (Exception ex) {
                worker.Add("Изменение прав пользователей", "Ошибка!", ex.Message);
                worker.AddError(string.Format("ChangePermiss({0},{1},{2})", id_user, permiss.ToString(), list.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Удаление наборов прав
        /// </summary>
        /// <param name="id_user">id пользователя</param>
        /// <param name="permiss">права</param>
        /// <param name="list">Список для удаления (чтобы сразу обновилась страничка)</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string DeletePermiss(ulong id_user, fmPermissionsClass permiss, List<fmPermissionsClass> list) {
            try {
                worker.Add("Удаление прав пользователей", "Запрос на удаление", 
                    string.Format("user_group_id: {0}, Название: {1}, Описание: {2}, Тип: {3}", permiss.Uid, permiss.Name, permiss.Description, permiss.Type));
                // проверка использования прав в группах пользователей
                string res = worker.SelectField("f_users_groups", "users_groups_id", $"users_permissions_id={permiss.Uid}", "");
                // Deletion is refused while any user group in the database uses the set.
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Удаление прав пользователей", "Данные права используются в группах пользователей", 
                        string.Format("Название: {0}, Описание: {1}, Тип: {2}", permiss.Name, permiss.Description, permiss.Type));
                    return "Данные права используются в группах пользователей";
                }
                // удаление
                int res_del = 0;
                // Action links go before the set itself and stay deleted even if deleting the set
                // then fails.
                ActionDeleteByIdPermiss(permiss.Uid);
                res_del = permiss.Delete(worker);
                if (res_del > 0) {
                    // убираем старый
                    list.Remove(getPermission(permiss.Uid));
                    Permissions.Remove(getPermission(permiss.Uid));
                    worker.Add("Удаление прав пользователей", "Пользовательское право удалено", 
                        string.Format("user_group_id: {0}, Название: {1}, Описание: {2}, Тип: {3}", permiss.Uid, permiss.Name, permiss.Description, permiss.Type));
                    BaseManager.UserActionLog(worker, id_user, 6, "", string.Format("user_group_id: {0}, Название: {1}, Описание: {2}, Тип: {3}", permiss.Uid, permiss.Name, permiss.Description, permiss.Type), "");
                    return "Ok - id:" + permiss.Uid;
                }
                worker.Add("Удаление прав пользователей", "Пользовательское право не удалено", 
                    string.Format("user_group_id: {0}, Название: {1}, Описание: {2}, Тип: {3}", permiss.Uid, permiss.Name, permiss.Description, permiss.Type));
                return "Пользовательское право не удалено";
            }
            catch (Exception ex) {
                worker.Add("Удаление прав пользователей", "Ошибка!", ex.Message);
                worker.AddError(string.Format("DeletePermiss({0},{1},{2})", id_user, permiss.ToString(), list.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Создание группы пользователей
        /// </summary>
        /// <param name="id_user">id пользователя</param>
        /// <param name="group">группа пользователей</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string CreateUsersGroup(ulong id_user, fmGroupsUsersClass group) {
            try {
                worker.Add("Создание группы пользователей", "Запрос на создание",
                    String.Format("Название: {0}, Описание: {1}, users_company_id: {2}, users_permission_id: {3}", group.Name, group.Description, group.IdCompany, group.IdPermission));
                // The reserved name is refused before the database check, and this refusal writes
                // no result log entry.
                if (group.Name == "deleted_users") {
                    return "Это имя зарезервировано для системы";
                }

                // проверка наличия такого имени
                string res = worker.SelectField("f_users_groups", "users_groups_id", "users_groups_name=" + group.Name, "");
                // The check filters by name only, so group names must be unique across all
                // companies.
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Создание группы пользователей", "Группа пользователей с таким названием уже существует", 
                        String.Format("Название: {0}, Описание: {1}, users_company_id: {2}, users_permission_id: {3}", group.Name, group.Description, group.IdCompany, group.IdPermission));
                    return "Группа пользователей с таким названием уже существует";
                }
                // добавление новой группы        
                group.Uid = group.Save(worker);
                // Save returns the new id, or 0 on failure.
                if (group.Uid != 0) {
                    this.Groups.Add(group);
                    worker.Add("Создание группы пользователей", "Группа пользователей создана",
                        String.Format("Название: {0}, Описание: {1}, users_company_id: {2}, users_permission_id: {3}", group.Name, group.Description, group.IdCompany, group.IdPermission));
                    BaseManager.UserActionLog(worker, id_user, 7, "", string.Format("Название: {0}, Описание: {1}, users_company_id: {2}, users_permission_id: {3}", group.Name, group.Description, group.IdCompany, group.IdPermission), "");
                    return "Ok - id:" + group.Uid;
                }
                worker.Add("Создание группы пользователей", "Группа пользователей не создана",
                    String.Format("Название: {0}, Описание: {1}, users_company_id: {2}, users_permission_id: {3}", group.Name, group.Description, group.IdCompany, group.IdPermission));
                return "Группа пользователей не создана";
            }
            catch (Exception ex) {
                worker.Add("Создание группы пользователей", "Ошибка!", ex.Message);
                worker.AddError(string.Format("CreateUsersGroup({0},{1})", id_user, group.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Редактирование группы пользователей
        /// </summary>
        /// <param name="id_user">id пользователя</param>
        /// <param name="group">группа пользователей</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string ChangeUsersGroup(ulong id_user, fmGroupsUsersClass group) {
            try {
                worker.Add("Изменение группы пользователей", "Запрос на изменение",
                    String.Format("user_group_id: {0}, Название: {1}, Описание: {2}, users_company_id: {3}, users_permission_id: {4}", group.Uid, group.Name, group.Description, group.IdCompany, group.IdPermission));
                // проверка наличия такого имени
                string res = worker.SelectField("f_users_groups", "users_groups_id", string.Format("users_groups_name={0} AND users_groups_id<>{1}", group.Name, group.Uid), "");
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Изменение группы пользователей", "Группа пользователей с таким названием уже существует", 
                        String.Format("Название: {0}, Описание: {1}, users_company_id: {2}, users_permission_id: {3}", group.Name, group.Description, group.IdCompany, group.IdPermission));
                    return "Группа пользователей с таким названием уже существует";
                }
                // удаление старого списка видимости
                VisDeleteByIdUserGroup(group.Uid);
                // редактирование группы
                int res_upd = group.Update(worker);
                // Visibility links were deleted just before the update and are not restored if it
                // fails.
                if (res_upd > -1) {
                    // обновление в этой библиотеке 
                    Groups.Remove(getGroup(group.Uid));
                    // The passed object replaces the cached group and goes to the end of the list.
                    Groups.Add(group);
                    worker.Add("Изменение группы пользователей", "Группа пользователей изменена",
                        String.Format("user_group_id: {0}, Название: {1}, Описание: {2}, users_company_id: {3}, users_permission_id: {4}", group.Uid, group.Name, group.Description, group.IdCompany, group.IdPermission));
                    BaseManager.UserActionLog(worker, id_user, 8, "", string.Format("user_group_id: {0}, Название: {1}, Описание: {2}, users_company_id: {3}, users_permission_id: {4}", group.Uid, group.Name, group.Description, group.IdCompany, group.IdPermission), "");
                    return "Ok - id:" + group.Uid;
                } 
                
                worker.Add("Изменение группы пользователей", "Группа пользователей не изменена",
                    String.Format("user_group_id: {0}, Название: {1}, Описание: {2}, users_company_id: {3}, users_permission_id: {4}", group.Uid, group.Name, group.Description, group.IdCompany, group.IdPermission));
                return "Группа пользователей не изменена";
            }
            catch (Exception ex) {
                worker.Add("Изменение группы пользователей", "Ошибка!", ex.Message);
                worker.AddError(string.Format("ChangeUsersGroup({0},{1})", id_user, group.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Удаление группы пользователей
        /// </summary>
        /// <param name="id_user">id пользователя</param>
        /// <param name="group">группа пользователей</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string DeleteUsersGroup(ulong id_user, fmGroupsUsersClass group) {
            try {
                worker.Add("Удаление группы пользователей", "Запрос на удаление", 
                    String.Format("user_group_id: {0}, Название: {1}, Описание: {2}, users_company_id: {3}, users_permission_id: {4}", group.Uid, group.Name, group.Description, group.IdCompany, group.IdPermission));
                // проверка наличия пользователей в группе
                string res = worker.SelectField("f_users", "users_id", "users_groups_id=" + group.Uid , "");
                // Deletion is refused while any row in f_users points to this group.
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Удаление группы пользователей", "В данной группе находятся пользователи", 
                        String.Format("Название: {0}, Описание: {1}, users_company_id: {2}, users_permission_id: {3}", group.Name, group.Description, group.IdCompany, group.IdPermission));
                    return "В данной группе находятся пользователи";
                }
                // удаление старого списка видимости
                int res_del = 0;
                // Visibility links are removed even if the group delete then fails.
                VisDeleteByIdUserGroup(group.Uid);
                // удаление группы
                res_del = group.Delete(worker);
                if (res_del > 0) {
                    Groups.Remove(getGroup(group.Uid));
                    worker.Add("Удаление группы пользователей", "Группа пользователей удалена",
                        String.Format("user_group_id: {0}, Название: {1}, Описание: {2}, users_company_id: {3}, users_permission_id: {4}", group.Uid, group.Name, group.Description, group.IdCompany, group.IdPermission));
                    BaseManager.UserActionLog(worker, id_user, 9, "", string.Format("user_group_id: {0}, Название: {1}, Описание: {2}, users_company_id: {3}, users_permission_id: {4}", group.Uid, group.Name, group.Description, group.IdCompany, group.IdPermission), "");
                    return "Ok - id:" + group.Uid;
                }

                worker.Add("Удаление группы пользователей", "Группа пользователей не удалена", 
                    String.Format("user_group_id: {0}, Название: {1}, Описание: {2}, users_company_id: {3}, users_permission_id: {4}", group.Uid, group.Name, group.Description, group.IdCompany, group.IdPermission));
                return "Группа пользователей не удалена";
            }
            catch (Exception ex) {
                worker.Add("Удаление группы пользователей", "Ошибка!", ex.Message);
                worker.AddError(string.Format("DeleteUsersGroup({0},{1})", id_user, group.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Создание пользователя
        /// </summary>
        /// <param name="id_user">id пользователя</param>
        /// <param name="user">пользователь</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string CreateUser(ulong id_user, fmUsersClass user) {
            try {
                worker.Add("Создание пользователя", "Запрос на создание",
                    string.Format("Имя: {0}, Описание: {1}, users_group_id: {2}, Заблокирован: {3}", user.Name, user.Description, user.IdUsersGroup, user.Ban));
                // проверка наличия такого имени
                string res = worker.SelectField("f_users", "users_id", "users_deleted is null and users_name=" + user.Name, "");
                // Only non-deleted users are checked, so the name of a deleted user can be reused.
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Создание пользователя", "Пользователь с таким именем уже существует",
                        string.Format("Имя: {0}, Описание: {1}, users_group_id: {2}, Заблокирован: {3}", user.Name, user.Description, user.IdUsersGroup, user.Ban));
                    return "Пользователь с таким именем уже существует";
                }
                // Сохранение
                user.Pass = MD5HashWithSalt(user.Pass);
                // The caller supplies the plain password, which was turned into the salted double
                // hash just above.
                user.Uid = user.Save(worker);
                if (user.Uid != 0) {
                    users.Add(user);
                    worker.Add("Создание пользователя", "Пользователь создан",
                        string.Format("Имя: {0}, Описание: {1}, users_group_id: {2}, Заблокирован: {3}", user.Name, user.Description, user.IdUsersGroup, user.Ban));
                    BaseManager.UserActionLog(worker, id_user, 10, "", string.Format("Имя: {0}, Описание: {1}, users_group_id: {2}, Заблокирован: {3}", user.Name, user.Description, user.IdUsersGroup, user.Ban), "");
                    return "Ok - id:" + user.Uid;
                }
                worker.Add("Создание пользователя", "Пользователь не создан", 
                    string.Format("Имя: {0}, Описание: {1}, users_group_id: {2}, Заблокирован: {3}", user.Name, user.Description, user.IdUsersGroup, user.Ban));
                return "Пользователь не создан";
            }
            catch (Exception ex) {
                worker.Add("Создание пользователя", "Ошибка!", ex.Message);
                worker.AddError(string.Format("CreateUser({0},{1})", id_user, user.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Редактирование пользователя
        /// </summary>
        /// <param name="id_user">id пользователя</param>
        /// <param name="user">пользователь</param>
        /// <param name="passBefore">старый пароль</param>
        /// <param name="passAfter">новый пароль</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string ChangeUser(ulong id_user, fmUsersClass user, string passBefore, string passAfter) {
            try {
                worker.Add("Изменение пользователя", "Запрос на редактирование",
                    string.Format("user_id: {0}, Имя: {1}, Описание: {2}, users_group_id: {3}, Заблокирован: {4}", user.Uid, user.Name, user.Description, user.IdUsersGroup, user.Ban));
                // проверка наличия такого имени
                string res = worker.SelectField("f_users", "users_id", string.Format("users_name={0} AND users_id<>{1} and users_deleted is null", user.Name, user.Uid), "");
                // The user's own id is excluded and deleted users are ignored.
                if (!string.IsNullOrEmpty(res)) {
                    worker.Add("Изменение пользователя", "Пользователь с таким именем уже существует",
                        string.Format("Имя: {0}, Описание: {1}, users_group_id: {2}, Заблокирован: {3}", user.Name, user.Description, user.IdUsersGroup, user.Ban));
                    return "Пользователь с таким именем уже существует";
                }
                // passBefore is then compared with the cached stored hash: an equal value means
                // the password is unchanged and that hash is kept, any other value makes passAfter
                // be hashed and stored. A user missing from the cache makes getUser return null,
                // and the call ends with an error message.
                int res_upd = 0;
                // обновление пароля
                if (passBefore != getUser(user.Uid).Pass) // если отличается - то он новый
                    user.Pass = MD5HashWithSalt(passAfter);
                else user.Pass = passBefore; // если пароль такой же, то он старый с базы
                // редактирование пользователя
                res_upd = user.Update(worker, true);
                if (res_upd > -1) {
                    // обновление в этой библиотеке 
                    users.Remove(getUser(user.Uid));
                    // The passed object replaces the cached user and goes to the end of the list.
                    users.Add(user);
                    worker.Add("Изменение пользователя", "Данные пользователя изменены", string.Format("user_id: {0}, Имя: {1}, Описание: {2}, users_group_id: {3}, Заблокирован: {4}", user.Uid, user.Name, user.Description, user.IdUsersGroup, user.Ban));
                    BaseManager.UserActionLog(worker, id_user, 11, "", string.Format("user_id: {0}, Имя: {1}, Описание: {2}, users_group_id: {3}, Заблокирован: {4}", user.Uid, user.Name, user.Description, user.IdUsersGroup, user.Ban), "");
                    return "Ok - id:" + user.Uid;
                }

                worker.Add("Изменение пользователя", "Данные пользователя не были изменены", 
                    string.Format("user_id: {0}, Имя: {1}, Описание: {2}, users_group_id: {3}, Заблокирован: {4}", user.Uid, user.Name, user.Description, user.IdUsersGroup, user.Ban));
                return "Данные пользователя не изменены";
            }
            catch (Exception ex) {
                worker.Add("Изменение пользователя", "Ошибка!", ex.Message);
                worker.AddError(string.Format("ChangeUser({0},{1})", id_user, user.ToString()), ex);
                    return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Удаление пользователя
        /// </summary>
        /// <param name="id_user">id пользователя</param>
        /// <param name="user">пользователь</param>
        /// <returns>результат: (Ok - id) или сообщение об ошибке</returns>
        public string DeleteUser(ulong id_user, fmUsersClass user) {
            try {
                worker.Add("Удаление пользователя", "Запрос на удаление",
                    string.Format("user_id: {0}, Имя: {1}, Описание: {2}, users_group_id: {3}, Заблокирован: {4}", user.Uid, user.Name, user.Description, user.IdUsersGroup, user.Ban));
                // A user cannot delete their own account.
                if (id_user == user.Uid) {
                    worker.Add("Удаление пользователя", "Нельзя удалить самого себя",
                        string.Format("user_id: {0}, Имя: {1}, Описание: {2}, users_group_id: {3}, Заблокирован: {4}", user.Uid, user.Name, user.Description, user.IdUsersGroup, user.Ban));
                    return "Нельзя удалить самого себя"; // нельзя удалить самого себя
                }
                // Deletion goes ahead only when IsDelSuperUser allows it. Before that, the
                // deleted_users group is inserted if the database lacks it, taking its company
                // from a group whose permission type is 1 and a permission set of type 1;
                // user.Delete is then called with the worker's time-zone offset.
                int res_del = 0;
                // Если это не "суперюзер" - то удаляем, если "суперюзер" - то проверяем, останется ли ещё один "суперюзер" включая этого юзера, если да - то удаляем
                if (IsDelSuperUser(user.Uid)) {
                    // создание группы - если её нет
                    if (Convert.ToInt32(worker.SelectField("f_users_groups", "users_groups_id", "users_groups_name=deleted_users", fmFunctionDB.Count, "")) == 0) worker.Insert("f_users_groups", new List<string>() {
                        "users_company_id",
                        "users_groups_name",
                        "users_groups_descr",
                        "users_permissions_id",
                    }, new List<string>() {
                        worker.SelectField(
                            new List<string>() {
                                "f_users_permissions as p",
                                "f_users_groups as g",
                                "f_users_company as c",
                            },
                            "c.users_company_id",
                            "p.users_permissions_id=g.users_permissions_id and g.users_company_id=c.users_company_id and p.users_permissions_type=1",
                            ""),
                        "deleted_users",
                        "",
                        worker.SelectField("f_users_permissions", "users_permissions_id","users_permissions_type=1", "")
                    }, "");
                    // Удаляем ( назначаем новую группу deleted_users)
                    res_del = user.Delete(worker, worker.DeltaTimeZone);
                } else {
                    // Reached when the user is the last member of the server-admin group, or when
                    // IsDelSuperUser itself failed.
                    worker.Add("Удаление пользователя", "В группе с правами администратора сервера остался один пользователь, поэтому он не может быть удален", 
                        string.Format("user_id: {0}, Имя: {1}, Описание: {2}, users_group_id: {3}, Заблокирован: {4}", user.Uid, user.Name, user.Description, user.IdUsersGroup, user.Ban));
                    return "В группе с правами администратора сервера остался один пользователь, поэтому он не может быть удален";
                }

                if (res_del > 0) {
                    // обновление в этой библиотеке (группа deleted_users, компания в описании)
                    users.Remove(getUser(user.Uid));
                    // The cached copy is reloaded from the database instead of reusing the passed
                    // object, so it reflects what Delete wrote.
                    users.Add(fmUsersClass.Load(worker, user.Uid));
                    worker.Add("Удаление пользователя", "Пользователь удален", 
                        string.Format("user_id: {0}, Имя: {1}, Описание: {2}, users_group_id: {3}, Заблокирован: {4}", user.Uid, user.Name, user.Description, user.IdUsersGroup, user.Ban));
                    BaseManager.UserActionLog(worker, id_user, 12, "", string.Format("user_id: {0}, Имя: {1}, Описание: {2}, users_group_id: {3}, Заблокирован: {4}", user.Uid, user.Name, user.Description, user.IdUsersGroup, user.Ban), "");
                    return "Ok - id:" + user.Uid;
                }

                worker.Add("Удаление пользователя", "Пользователь не удален", 
                    string.Format("user_id: {0}, Имя: {1}, Описание: {2}, users_group_id: {3}, Заблокирован: {4}", user.Uid, user.Name, user.Description, user.IdUsersGroup, user.Ban));
                return "Пользователь не удален";
            }
            catch (Exception ex) {
                worker.Add("Редактирование пользователя", "Ошибка!", ex.Message);
                worker.AddError(string.Format("DeleteUser({0},{1})", id_user, user.ToString()), ex);
                return "Ошибка: " + ex.Message;
            }
        }
        
        /// <summary>
        /// Создание связки НАБОР ПРАВ - ДЕЙСТВИЕ для списка
        /// </summary>
        /// <param name="action">класс действия</param>
        public void CreateActions(fmActionsClass action) {
            // Saved first, then cached, without checking what Save returned.
            action.Save(worker, "");
            Actions.Add(action);
        }
        /// <summary>
        /// Создание связи ГРУППА ПОЛЬЗОВАТЕЛЕЙ - ВИДИМЫЙ ОБЪЕКТ для списка
        /// /// </summary>
        /// <param name="vis">класс связи</param>
        public void CreateVis(fmGroupsUsersVisibleClass vis) {
            // Same as CreateActions: the visibility link is saved, then cached without checking
            // the result.
            vis.Save(worker);
            this.Vis.Add(vis);
        }
        /// <summary>
        /// Создание суперюзера пользователей (для первого входа)
        /// /// </summary>
        /// <param name="bm">класс BaseManager</param>
        /// <param name="login">логин юзера</param>
        /// <param name="pass">пароль юзера</param>
        /// <returns></returns>
        public static string CreateSuperUser(BaseManager bm, string login, string pass) {
            try {
                // Every step runs on bm's worker.
                FMWork w = bm.Worker;
                // Private constructor with no list load, so the duplicate checks rely on the
                // database alone, and SavePermiss below finds no cached server-admin set and
                // creates one.
                UsersManager UM = new UsersManager(w, null);
                // Finalization is suppressed so the garbage collector never runs this manager's
                // Dispose, which would dispose bm's worker.
                GC.SuppressFinalize(UM);
                ulong idCompany = 0, idGroup = 0;
                //создаем дефолтную компанию (SuperCompany)
                var company = new fmCompanyClass("SuperCompany",
                    "Стартовая компания для создания суперадмина", 10000, "", 0);
                // Default company with a limit of 10000 objects, created as bm's user.
                string res = UM.CreateCompany(bm, company);
                if (res.LastIndexOf("Ok - id") > -1) {
                    // "Ok - id:42" splits at ':' into "Ok - id" and "42".
                    string[] s = res.Split(':');
                    idCompany = Convert.ToUInt64(s[1]);
                }
                else return res;
                // создаем права суперадмина (Администратор сервера)
                ulong permiss_id = UM.SavePermiss(NORTALIN.Base.fmPermisType.Admin_Server, 0);
                //создаем дефолтную группу (SuperGroup)
                var group = new fmGroupsUsersClass(idCompany, "SuperGroup", "Стартовая группа для создания суперадмина", permiss_id);
                // The group is created with acting user id 0 and the set id from SavePermiss,
                // which is 0 if creating it failed.
                res = UM.CreateUsersGroup(0, group);
                if (res.LastIndexOf("Ok - id") > -1) {
                    string[] s = res.Split(':');
                    idGroup = Convert.ToUInt64(s[1]);
                } 
                else return res;
                //создаем суперюзера (login, pass)
                var user = new fmUsersClass(idGroup, login, pass, "", "", 0, default(DateTime), 0,"");
                // CreateUser hashes the password, and its result string is returned unchanged.
                return UM.CreateUser(0, user);
            }
            catch (Exception ex) {
                bm.Worker.AddError(string.Format("CreateSuperUser({0})", login), ex);
                return "Ошибка: " + ex.Message;
            }
        }
        /// <summary>
        /// Проверка - если этот пользователь является последним из группы с суперправами - вернет false (иначе true)
        /// (используется при удалении пользователя)
        /// </summary>
        /// <param name="user_id">id пользователя, котоырй будет удален</param>
        /// <returns></returns>
        private bool IsDelSuperUser(ulong user_id) {
            // Returns true when deleting the user would still leave at least one member in the
            // server-admin group.
            try {
                ulong id_superGroup = 0;
                int count = 0;
                // The super group is the first group whose set is Admin_Server; the id stays 0 if
                // there is none.
                for (int i = 0; i < Groups.Count; i++) {
                    if (getPermission(Groups[i].IdPermission).Type == NORTALIN.Base.fmPermisType.Admin_Server) {
                        id_superGroup = Groups[i].Uid;
                        break;
                    }
                }
                // A user outside that group passes this check. Trace: group 5 with users 11 and 12
                // gives count 2 and true; with only user 11 it gives 1 and false.
                if (getUser(user_id).IdUsersGroup != id_superGroup) return true; // этот пользователь не суперюзер
                for (int i = 0; i < users.Count; i++) {
                    // The count includes the user being deleted.
                    if (users[i].IdUsersGroup == id_superGroup) count++; // считаем других
                }
                if (count > 1) return true;
                return false;
            }
            catch (Exception ex) {
                this.worker.AddError(string.Format("CountSuperUsers()"), ex);
                // Any failure, such as an unknown user id, returns false, which blocks the
                // deletion.
                return false;
            }
        }

        /// <summary>
        /// Проверка - является ли суперадмином
        /// </summary>
        /// <param name="user_id">id пользователя</param>
        /// <returns></returns>
        public bool IsAdminServer(ulong user_id) {
            // No try here: an unknown user, group or permission makes getPermissionTypeByUser
            // throw to the caller.
            if (getPermissionTypeByUser(user_id) == NORTALIN.Base.fmPermisType.Admin_Server) return true;
            else return false;
        }
        /// <summary>
        /// Проверка - является ли админом компании
        /// </summary>
        /// <param name="user_id">id пользователя</param>
        /// <returns></returns>
        public bool IsAdminCompany(ulong user_id) {
            if (getPermissionTypeByUser(user_id) == NORTALIN.Base.fmPermisType.Admin_Company) return true;
            else return false;
        }
        /// <summary>
        /// Список групп пользователей - которые он может видеть/создавать
        /// </summary>
        /// <returns></returns>
        public List<fmGroupsUsersClass> getGroupsUsersList(ulong user_id) {
            // The result depends on the caller's permission type: everything, the caller's own
            // company, the companies open to a custom set, or nothing.
            try {
                List<fmGroupsUsersClass> list = new List<fmGroupsUsersClass>();
                NORTALIN.Base.fmPermisType permissions = getPermissionTypeByUser(user_id);
                // The server admin receives the live Groups list itself, not a copy.
                if (permissions == NORTALIN.Base.fmPermisType.Admin_Server) return Groups;
                if (permissions == NORTALIN.Base.fmPermisType.Admin_Company) {
                    // A company admin gets the groups of their own company.
                    ulong idCompany = getGroup(getUser(user_id).IdUsersGroup).IdCompany;
                    for (int i = 0; i < Groups.Count; i++) {
                        if (Groups[i].IdCompany == idCompany) list.Add(Groups[i]);
                    }
                }
                if (permissions == NORTALIN.Base.fmPermisType.Custom) { // BY CUSTOM
                    // A custom set gets groups of every company from getCompanyList; Operator and
                    // User_Exp callers get an empty list.
                    List<fmCompanyClass> lsComp = getCompanyList(user_id);
                    for (int i = 0; i < Groups.Count; i++) {
                        for (int k = 0; k < lsComp.Count; k++) {
                            if (Groups[i].IdCompany == lsComp[k].Uid) { 
                                list.Add(Groups[i]);
                                break;
                            }
                        }
                    }
                }
                
                return list;
            }
            catch (Exception ex) {
                this.worker.AddError(string.Format("getGroupsUsersList({0})", user_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Список пользователей - которые он может видеть/создавать
        /// </summary>
        /// <returns></returns>
        public List<fmUsersClass> getUsersList(ulong user_id, bool viewDeleted) {
            try {
                List<fmUsersClass> list = new List<fmUsersClass>();
                NORTALIN.Base.fmPermisType permissions = getPermissionTypeByUser(user_id);
                // The caller's own company is resolved for every type, so a caller whose group is
                // not cached makes the whole method return null.
                ulong idCompany = getGroup(getUser(user_id).IdUsersGroup).IdCompany;
                List<fmCompanyClass> lsComp = getCompanyList(user_id);
                for (int i = 0; i < users.Count; i++) {
                    // Deleted users are skipped unless viewDeleted is set; Operator and User_Exp
                    // callers add no one.
                    if (!viewDeleted && users[i].DateDeleted != default(DateTime)) continue; else {
                        if (permissions == NORTALIN.Base.fmPermisType.Admin_Server) list.Add(users[i]);
                        if (permissions == NORTALIN.Base.fmPermisType.Admin_Company) {
                            // A live user belongs to their group's company; a deleted user's group
                            // is not cached, so their Description is parsed as the company id
                            // instead.
                            if (users[i].DateDeleted == default(DateTime)) {
                                if (getGroup(users[i].IdUsersGroup).IdCompany == idCompany) list.Add(users[i]);
                            } else {
                                if (Convert.ToUInt64(users[i].Description) == idCompany) list.Add(users[i]);
                            }
                        }
                        if (permissions == NORTALIN.Base.fmPermisType.Custom) { // BY CUSTOM
                            for (int k = 0; k < lsComp.Count; k++) {
                                // For deleted users the comparison uses the caller's own company,
                                // not lsComp[k], so it only runs when lsComp is non-empty; live
                                // users match any company in lsComp.
                                if (users[i].DateDeleted != default(DateTime)) {
                                    if (Convert.ToUInt64(users[i].Description) == idCompany) {
                                        list.Add(users[i]);
                                        break;
                                    }
                                } else {
                                    if (getGroup(users[i].IdUsersGroup).IdCompany == lsComp[k].Uid) {
                                        list.Add(users[i]);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                return list;
            }
            catch (Exception ex) {
                this.worker.AddError(string.Format("getUsersList({0})", user_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Список активных пользователей - которых он может видеть
        /// </summary>
        /// <returns></returns>
        public List<fmActiveUser> getActiveUsersList(ulong user_id) {
            // Only Admin_Server and Admin_Company callers see sessions, the latter only those
            // whose user's group belongs to their company; every other type gets an empty list.
            try {
                List<fmActiveUser> list = new List<fmActiveUser>();
                NORTALIN.Base.fmPermisType permissions = getPermissionTypeByUser(user_id);
                ulong idCompany = getGroup(getUser(user_id).IdUsersGroup).IdCompany;
                for (int i = 0; i < ConnUsers.Count; i++) {
                    if (permissions == NORTALIN.Base.fmPermisType.Admin_Server) list.Add(ConnUsers[i]);
                    if (permissions == NORTALIN.Base.fmPermisType.Admin_Company) {
                        if (getGroup(ConnUsers[i].User.IdUsersGroup).IdCompany == idCompany) list.Add(ConnUsers[i]);
                    }
                }
                return list;
            }
            catch (Exception ex) {
                this.worker.AddError(string.Format("getActiveUsersList({0})", user_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Тип прав пользователя
        /// </summary>
        /// <param name="user_id">id пользователя</param>
        /// <returns></returns>
        public NORTALIN.Base.fmPermisType getPermissionTypeByUser(ulong user_id) {
            // Chain with no null checks: any missing link throws to the caller, and the list
            // methods catch that and return null.
            return getPermission(getGroup(getUser(user_id).IdUsersGroup).IdPermission).Type;
        }
        /// <summary>
        /// Список компаний - которые он может видеть/создавать
        /// </summary>
        /// <returns></returns>
        public List<fmCompanyClass> getCompanyList(ulong user_id) {
            try {
                List<fmCompanyClass> list = new List<fmCompanyClass>();
                NORTALIN.Base.fmPermisType permissions = getPermissionTypeByUser(user_id);
                // The server admin receives the live Company list.
                if (permissions == NORTALIN.Base.fmPermisType.Admin_Server) return Company;
                // A company admin gets a one-element list, which holds null if their company is
                // not cached.
                if (permissions == NORTALIN.Base.fmPermisType.Admin_Company) return new List<fmCompanyClass> { getCompany(getGroup(getUser(user_id).IdUsersGroup).IdCompany) };
                if (permissions == NORTALIN.Base.fmPermisType.Custom) // BY CUSTOM
                    return getCompanyGroupsByCustom(user_id);
                return list;
            }
            catch (Exception ex) {
                this.worker.AddError(string.Format("getActiveUsersList({0})", user_id), ex);
                return null;
            }
        }
        /// <summary>
        /// Компании (группы) - если это пользовательские права
        /// </summary>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public List<fmCompanyClass> getCompanyGroupsByCustom(ulong user_id) {
            // For custom sets: loads all object groups, keeps those visible to the user's group,
            // walks each up to its root (parent_id 0) and maps each distinct root to the company
            // whose IdGroup equals it. Example: visible groups 12 and 15 both under root 3 give
            // one entry, the company with IdGroup 3.
            try {
                List<fmCompanyClass> res = new List<fmCompanyClass>();
                List<NORTALIN.Base.Fgroup> lsComp = new List<NORTALIN.Base.Fgroup>();
                // f_groups is read from the database on every call and is not cached.
                DataTable dt = worker.SelectTable("f_groups", false, "");
                var list = new List<NORTALIN.Base.Fgroup>();
                if (dt != null) {
                    foreach (DataRow r in dt.Rows) {
                        var group = new NORTALIN.Base.Fgroup(r, true);
                        list.Add(group);
                    }
                }
                // видимые группы для данного пользователя
                List<ulong> idGroups = getIdGroups(getUser(user_id).IdUsersGroup);
                List<NORTALIN.Base.Fgroup> groups = new List<NORTALIN.Base.Fgroup>();

                for (int i = 0; i < idGroups.Count; i++) {
                    for (int j = 0; j < list.Count; j++) {
                        // Visible ids with no matching object group are dropped.
                        if (idGroups[i] == list[j].group_id) {
                            groups.Add(list[j]);
                            break;
                        }
                    }
                }

                for (int i = 0; i < groups.Count; i++) {
                    var comp = getCompanyByGroupObject(groups[i], list);
                    // A group whose parent chain breaks, meaning a parent id is not in the table,
                    // yields null and is skipped.
                    if (comp == null) continue;
                    // чтобы не дублировались компании и группы
                    bool iscomp = false;
                    for (int k = 0; k < lsComp.Count; k++)
                        if (lsComp[k].group_id == comp.group_id) { iscomp = true; break; }
                    if (!iscomp)
                        lsComp.Add(comp);
                }
                
                for (int i = 0; i < lsComp.Count; i++) {
                    // getCompanyByGroupId returns null when no company is linked to that root, and
                    // that null is added as it is.
                    res.Add(getCompanyByGroupId(lsComp[i].group_id));
                }
                return res;
            }
            catch (Exception ex) {
                this.worker.AddError(string.Format("getCompanyGroupsByCustom({0})", user_id), ex);
                return null;
            }
        }
        private NORTALIN.Base.Fgroup getCompanyByGroupObject(NORTALIN.Base.Fgroup group, List<NORTALIN.Base.Fgroup> list) {
            try {
                // Recursion climbs parent links until it reaches a root; each step scans the whole
                // list.
                if (group.parent_id == 0) return group; // дошли до компании - вернули
                for (int i = 0; i < list.Count; i++) {
                    if (group.parent_id == list[i].group_id) {
                        return getCompanyByGroupObject(list[i], list);
                    }
                }
                return null;
            }
            catch (Exception ex) {
                this.worker.AddError(string.Format("getCompanyByGroupObject({0},{1})", group.group_id, list), ex);
                return null;
            }
        }
        /// <summary>
        /// Stores the settings string for the user, then copies its tzid and email values into
        /// their own columns; the result is "Ok", a save-failure message, or an error text.
        /// </summary>
        public static string SaveUserSettings(FMWork fmwork, ulong IdUser, string str, string sess_id) {
          
            try
            {
                // The whole string is written to users_settings first; a result of 0 or more
                // counts as saved.
                int num = fmwork.UpdateWhere("f_users", "users_settings", str, "users_id=" + IdUser, "");
                if (num >= 0)
                {
                    try
                    {
                        if (str.Contains("tzid"))
                        {
                            // Values are found by text scanning, not JSON parsing: from just after
                            // "tzid":" characters are appended up to the next double quote, and
                            // then the prefix is stripped. For {"tzid":"Asia/Kolkata","email":"x"}
                            // the value is Asia/Kolkata.
                            string oldValue = "\"tzid\":\"";
                            for (int startIndex = checked(str.IndexOf(oldValue) + oldValue.Length); startIndex < str.Length; ++startIndex)
                            {
                                if (str[startIndex] == '"')
                                    break;
                                oldValue += str[startIndex].ToString();
                            }
                            string newValue = oldValue.Replace("\"tzid\":\"", "");
                            fmwork.UpdateWhere("f_users", "tzid", newValue, "users_id=" + IdUser, "");
                            TimeZoneInfo timeZone = NORTALIN.Web.WebStatic.GetTimeZone(newValue);
                            if (timeZone != null)
                            {
                                // The int cast cuts the offset to whole hours: a +5:30 zone is
                                // stored as 5, a -3:30 zone as -3.
                                int num1 = (int)timeZone.GetUtcOffset(DateTime.Now).TotalHours;
                                // The zone id and hour offset are written to the session row for
                                // sess_id; if the zone is not recognised, only tz_id is written.
                                fmwork.UpdateWhere("f_sessions", new List<string>()
                              {
                "tz_id",
                "time_zone"
                              }, new List<string>()
                            {
                newValue,
                num1.ToString()
                            }, "session_id=" + sess_id, "");
                            }
                            else
                                fmwork.UpdateWhere("f_sessions", new List<string>() { "tz_id" }, new List<string>() { newValue }, "session_id=" + sess_id, "");
                        }
                        if (str.Contains("email"))
                        {
                            string oldValue = "\"email\":\"";
                            for (int startIndex = checked(str.IndexOf(oldValue) + oldValue.Length); startIndex < str.Length; ++startIndex)
                            {
                                if (str[startIndex] == '"')
                                    break;
                                oldValue += str[startIndex].ToString();
                            }
                            // Same scan for email; an empty value still overwrites users_email
                            // with an empty string.
                            string str1 = oldValue.Replace("\"email\":\"", "");
                            fmwork.UpdateWhere("f_users", "users_email", str1, "users_id=" + IdUser, "");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors while copying tzid or email are logged, but the method still
                        // returns "Ok", since users_settings was already saved.
                        fmwork.AddError("saveusersettings email and tz", ex);
                    }
                    return "Ok";
                }
                return "Не удалось сохранить настройки";
            }
            catch (Exception ex)
            {
                fmwork.AddError(string.Format("SaveUserSettings({0})", str), ex);
                return "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Получение настроек конкретного пользователя
        /// </summary>
        /// <param name="fmwork">класс FMWork</param>
        /// <param name="IdUser">id пользователя</param>
        /// <returns>настройки</returns>
        public static string GetUserSettings(FMWork fmwork, ulong IdUser) {
            // Returns the stored settings with "email" set from the users_email column, so the
            // column wins over any email inside the settings text.
            try {
                string retStr = "";
                DataRow dataRow = fmwork.SelectRow("f_users", "users_id=" + IdUser, "");
                string str3 = string.Empty;
                if (dataRow != null)
                {
                    if (!Convert.IsDBNull(dataRow["users_settings"]) && !string.IsNullOrEmpty(dataRow["users_settings"].ToString()))
                        retStr = dataRow["users_settings"].ToString();
                    if (!Convert.IsDBNull(dataRow["users_email"]) && !string.IsNullOrEmpty(dataRow["users_email"].ToString()))
                        str3 = dataRow["users_email"].ToString();
                }
                if (!retStr.Contains("email"))
                {
                    // With no email key, an empty string becomes {"email":"..."}; otherwise the
                    // pair is inserted before the last character, taken to be the closing brace,
                    // so {"a":1} gives {"a":1,"email":"x"}.
                    retStr = string.IsNullOrEmpty(retStr) ? "{\"email\":\"" + str3 + "\"}" : retStr.Insert(checked(retStr.Length - 1), ",\"email\":\"" + str3 + "\"");
                }
                else
                {
                    string oldValue = "\"email\":\"";
                    // Here the character is appended before the quote test, so the collected text
                    // includes the closing quote: "email":"old" is collected whole and replaced by
                    // "email":"new".
                    for (int startIndex = checked(retStr.IndexOf(oldValue) + oldValue.Length); startIndex < retStr.Length; ++startIndex)
                    {
                        oldValue += retStr[startIndex].ToString();
                        if (retStr[startIndex] == '"')
                            break;
                    }
                    retStr = retStr.Replace(oldValue, "\"email\":\"" + str3 + "\"");
                }
                return retStr;
            } catch (Exception) {
                // Any error yields an empty string, and nothing is logged.
                return "";
            }
        }
        #endregion
    }
}
