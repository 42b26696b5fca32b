/*
 * Decides which tracked objects, companies and geozone groups a user group may see, and manages
 * login sessions kept in the f_sessions table. Visibility follows the permission type in three
 * bands: Admin_Server and the RNIS_analithic, RNIS_chiefe and RNIS_operator roles see everything;
 * Admin_Company is limited to its own company; Custom, Dealer, User_Exp, Operator and RNIS_user
 * see only what their visible groups or companies allow. Login runs SessionCreate →
 * SessionCreateWithoutSave → checkUser, then saves the new fmSession and stores its visible
 * objects on it. Every later request goes through a public SessionCheck overload into the private
 * SessionCheck, which expires idle sessions and refreshes request timestamps; SessionDelete
 * removes a session and logs the logout. Most methods catch exceptions, log them through the
 * worker and return null, false, 0 or an empty string instead of throwing.
 */
using NORTALIN.Base;
using static NORTALIN.FMUsers;
using System;
using System.Web;
using System.Data;
using System.Web.Security;
using System.IO.Ports;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using NORTALIN.geoZones;
using NORTALIN.RNIS;

namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        #region parsing permissions
        /// <summary>
        /// Returns the ids of objects the user group may see, with the filter chosen by permission
        /// type. Returns an empty list when nothing matches or the type fits no branch, and null
        /// when an exception is caught, so callers must treat null and empty differently.
        /// </summary>
        public static List<ulong> getVisibleObjects(FMWork worker, ulong id_group_user, fmPermisType permissType)
        {
            try
            {
                List<ulong> retunValue = new List<ulong>();
                if (permissType == fmPermisType.NotSetted)
                    permissType = fmPermissionsClass.LoadByGroupsUserId(worker, id_group_user).Type;
                uint start_cnt = worker.CountSelect;
                List<string> in_objects = new List<string>();

                if (permissType == fmPermisType.Admin_Server ||
                    permissType == fmPermisType.RNIS_analithic ||
                    permissType == fmPermisType.RNIS_chiefe ||
                    permissType == fmPermisType.RNIS_operator)
                {
                    // The server-wide and RNIS roles get every object id in f_objects, with no
                    // filter.
                    in_objects = worker.SelectList("f_objects", "object_id", false);
                }
                if (permissType == fmPermisType.Admin_Company)
                {
                    // Admin_Company gets only objects whose company_id equals the company that
                    // getCompanyIDByGroupId finds for the user group.
                    in_objects = worker.SelectList("f_objects", "object_id", "company_id=" + getCompanyIDByGroupId(worker, id_group_user), false);
                }

                fmGroupsUsersClass gu = null;
                // gu is loaded only when isRNIS is set, and it is read only inside isRNIS
                // branches, so it is never dereferenced while null.
                if (isRNIS) gu = fmGroupsUsersClass.Load(worker, id_group_user);


                if (permissType == fmPermisType.Custom ||
                    permissType == fmPermisType.Dealer ||
                    permissType == fmPermisType.User_Exp ||
                    permissType == fmPermisType.Operator ||
                    permissType == fmPermisType.RNIS_user)
                {
                    // Group-based types see objects that sit in one of the groups returned by
                    // getVisibleGroups. Their ids are collected once and used by both filtering
                    // paths below.
                    List<Fgroup> groups = getVisibleGroups(worker, id_group_user);
                    List<ulong> idGroups = new List<ulong>();
                    for (int i = 0; i < groups.Count; i++) idGroups.Add(groups[i].group_id);
                    // With no visible groups the method returns an empty list before running any
                    // object query.
                    if (groups.Count == 0) return retunValue;
                    // Up to 100 groups are filtered by the database with an OR clause. Above that,
                    // all object rows are read and filtered in memory, which keeps the WHERE
                    // clause from growing past 100 terms.
                    if (groups.Count <= 100)
                    {
                        string where = "";
                        for (int i = 0; i < idGroups.Count; i++)
                        {
                            // Groups 5 and 9 give "group_id=5 or group_id=9".
                            if (where == "") where = "group_id=" + idGroups[i].ToString();
                            else where += " or group_id=" + idGroups[i].ToString();
                        }

                        if (isRNIS)
                        {
                            // Under RNIS, district and owner terms are ORed into one clause, so an
                            // object passes if its district is in visDistricts or its owner is in
                            // visOwners.
                            string wr = "";
                            foreach (ulong ds in gu.visDistricts)
                            {
                                if (wr == "") wr = "distr_uid=" + ds.ToString();
                                else wr += " or distr_uid=" + ds.ToString();
                            }
                            foreach (ulong ow in gu.visOwners)
                            {
                                if (wr == "") wr = "owner_uid=" + ow.ToString();
                                else wr += " or owner_uid=" + ow.ToString();
                            }
                            if (where == "")
                                where = wr;
                            else
                            {
                                // Groups 5, district 2 and owner 7 give "(group_id=5) and
                                // (distr_uid=2 or owner_uid=7)". An empty wr leaves the group
                                // clause as it is, so no district or owner limit applies.
                                if (wr != "")
                                    where = "(" + where + ") and (" + wr + ")";
                            }
                        }

                        in_objects = worker.SelectList("f_objects", "object_id", where, false);
                    }
                    else
                    {
                        // The in-memory path reads object_id and group_id, plus distr_uid and
                        // owner_uid under RNIS, for every object.
                        DataTable dt = null;
                        if (isRNIS == false)
                            dt = worker.SelectTable("f_objects", new List<string>() { "object_id", "group_id" }, false);
                        else
                            dt = worker.SelectTable("f_objects", new List<string>() { "object_id", "group_id", "distr_uid", "owner_uid" }, false);
                        // A failed table read gives an empty list, not null.
                        if (dt == null) return retunValue;
                        foreach (DataRow dr in dt.Rows)
                        {
                            if (!idGroups.Contains(Convert.ToUInt64(dr["group_id"]))) continue;
                            // Repeats the SQL path's rule: the district/owner filter applies only
                            // when at least one of the two lists has entries, and a match on
                            // either list is enough.
                            if (isRNIS && (gu.visDistricts.Count > 0 || gu.visOwners.Count > 0))
                            {
                                if (!(gu.visDistricts.Contains(Convert.ToUInt64(dr["distr_uid"])) || gu.visOwners.Contains(Convert.ToUInt64(dr["owner_uid"]))))
                                {
                                    continue;
                                }
                            }
                            in_objects.Add(dr["object_id"].ToString());
                        }
                    }
                }

                // Ids come back as strings and are converted here. If SelectList returned null, or
                // an id is not numeric, the loop throws and the catch returns null.
                foreach (string od in in_objects)
                    retunValue.Add(Convert.ToUInt64(od));
                return retunValue;
            }
            catch (Exception ex)
            {
                worker.AddError("getVisibleObjects in WebStatic.cs", ex);
                return null;
            }
        }
        /// <summary>
        /// Возвращает все объекты компании current_company.
        /// </summary>
        public static List<ulong> getVisibleObjectsByCompany(FMWork worker, ulong id_group_user, ulong current_company)
        {
            try
            {
                List<ulong> retunValue = new List<ulong>();

                List<string> in_objects = worker.SelectList("f_objects", "object_id", "company_id=" + current_company, false);
                // A null query result becomes an empty list. Only an exception produces null.
                if (in_objects == null) return retunValue;

                // Filters only by company_id. No permission check is made in this method.
                for (int i = 0; i < in_objects.Count; i++)
                    retunValue.Add(Convert.ToUInt64(in_objects[i]));
                return retunValue;
            }
            catch (Exception ex)
            {
                worker.AddError("getVisibleObjectsByCompany in WebStatic.cs", ex);
                return null;
            }
        }
        /// <summary>
        /// Проверка являются ли объекту видимым пользователю
        /// </summary>
        /// <param name="id_group_user">id группы пользователей</param>
        /// <param name="id_object">id объекта</param>
        /// <returns>Есть ли объект в одной из видимых групп пользователя (таблица f_users_groups_vis) или в любой из её дочерних групп</returns>
        public static bool IsVisibleObject(FMWork worker, ulong id_group_user, ulong id_object)
        {
            try
            {
                // A group with no loadable permission record sees nothing.
                FMUsers.fmPermissionsClass fmp = FMUsers.fmPermissionsClass.LoadByGroupsUserId(worker, id_group_user);
                if (fmp == null) return false;
                // The server-wide and RNIS roles see every object, so no further query is made.
                if (fmp.Type == fmPermisType.Admin_Server ||
                    fmp.Type == fmPermisType.RNIS_analithic ||
                    fmp.Type == fmPermisType.RNIS_chiefe ||
                    fmp.Type == fmPermisType.RNIS_operator)
                    return true;

                // All groups are loaded once and wrapped as Fgroup. This list is passed to
                // makingGroups, whose result is searched for the object's group.
                DataTable dt = worker.SelectTable("f_groups", false);
                List<Fgroup> groups = new List<Fgroup>();
                if (dt != null)
                    for (int i = 0; i < dt.Rows.Count; i++) groups.Add(new Fgroup(dt.Rows[i], true));


                // An unknown object, or one with no group_id, is not visible.
                string oGroup = worker.SelectField("f_objects", "group_id", "object_id=" + id_object);
                if (string.IsNullOrEmpty(oGroup)) return false;
                ulong id_group = Convert.ToUInt64(oGroup);

                if (fmp.Type == fmPermisType.Admin_Company)
                {
                    // Admin_Company: the company's root group is found by joining f_users_groups
                    // to f_users_company on the company id. The object is visible if its group is
                    // that root or is in makingGroups' result for the root.
                    ulong id_usractGroup = Convert.ToUInt64(worker.SelectField(new List<string> { "f_users_groups as g", "f_users_company as c" }, "c.users_company_group", "g.users_company_id=c.users_company_id and g.users_groups_id=" + id_group_user));
                    if (id_usractGroup == id_group) return true;

                    List<Fgroup> res = makingGroups(worker, id_usractGroup, groups);
                    if (res != null)
                        for (int i = 0; i < res.Count; i++)
                            if (res[i].group_id == id_group)
                                return true;
                    return false;
                }
                else
                {
                    // Every other type goes here. Each group listed for the user group in
                    // f_users_groups_vis is compared directly, then through makingGroups; the
                    // first match returns true.
                    List<string> group_ext = worker.SelectList("f_users_groups_vis", "groups_id", "users_groups_id=" + id_group_user, false);
                    if (group_ext != null)
                        for (int i = 0; i < group_ext.Count; i++)
                        {
                            if (Convert.ToUInt64(group_ext[i]) == id_group) return true;
                            List<Fgroup> res = makingGroups(worker, Convert.ToUInt64(group_ext[i]), groups);
                            if (res != null)
                                for (int j = 0; j < res.Count; j++)
                                    if (res[j].group_id == id_group)
                                        return true;
                        }
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and reported as not visible.
                worker.AddError(string.Format("IsVisibleObject(id_group_user={0}, object_id={1}) in WebStatic.cs", id_group_user, id_object), e);
                return false;
            }
            
        }       
        public static bool IsVisibleCompany(FMWork worker, ulong id_group_user, ulong id_company)
        {
            try
            {
                fmPermissionsClass fmp = fmPermissionsClass.LoadByGroupsUserId(worker, id_group_user);
                if (fmp == null) return false;
                // The server-wide and RNIS roles see every company.
                if (fmp.Type == fmPermisType.Admin_Server ||
                    fmp.Type == fmPermisType.RNIS_analithic ||
                    fmp.Type == fmPermisType.RNIS_chiefe ||
                    fmp.Type == fmPermisType.RNIS_operator)
                    return true;
                if (fmp.Type == fmPermisType.Admin_Company)
                {
                    // Admin_Company sees only the company stored on its own permission record.
                    return fmp.Company_id == id_company;
                }
                // Other types see the companies returned by getCompanyGroupsByCustom, matched by
                // Uid. If that call returns null, the loop throws and the catch returns false.
                List<fmCompanyClass> companies = getCompanyGroupsByCustom(worker, id_group_user);

                foreach (fmCompanyClass fcc in companies)
                {
                    if (fcc.Uid == id_company)
                        return true;
                }
                return false;
            }
            catch (Exception e)
            {
                worker.AddError(string.Format("IsVisibleCompany(id_group_user={0}, id_company={1}) in WebStatic.cs", id_group_user, id_company), e);
                return false;
            }
        }
        #endregion

        #region hash functions
        /// <summary>
        /// Returns the MD5 digest as uppercase hex, two characters per byte, so 16 bytes give 32
        /// characters. Input bytes come from Encoding.Default, so non-ASCII text hashes according
        /// to the system's default code page. Any exception, such as null input, yields null.
        /// </summary>
        private static string MD5Hash(string instr)
        {
            try
            {
                string hash = string.Empty;
                byte[] bytes = new MD5CryptoServiceProvider().ComputeHash(Encoding.Default.GetBytes(instr));
                foreach (byte b in bytes)
                    hash += b.ToString("X2");
                return hash;
            }
            catch
            {
                return null;
            }
        }
        private static string MD5HashWithSalt(string instr)
        {
            // Hashes the input, appends a fixed suffix to the hex digest and hashes the result
            // again. checkUser compares this value with the stored users_pass.
            return MD5Hash(MD5Hash(instr) + "SALT_PLACEHOLDER");
        }
        #endregion

        #region session functions
        /// <summary>
        /// Проверка логина и пароля. Возвращает "Ok:users_id" или текст ошибки
        /// </summary>
        public static string checkUser(FMWork worker, string login, string password, string lang)
        {
            try
            {
                // Looks up the single user row with this users_name that is not marked deleted.
                DataRow row = worker.SelectRow("f_users", "users_name=" + login + " and users_deleted is null", "");
                // An unknown login and a wrong password return the same translated message.
                if (row == null || row["users_pass"].ToString() != MD5HashWithSalt(password))
                    return WebStatic.lang.translate("ErrorLoginOrPassword", lang);
                // Ban flags are checked only after the password matches; either users_ban or
                // billing_ban being non-zero blocks the login.
                if (Convert.ToInt32(row["users_ban"]) != 0 || Convert.ToInt32(row["billing_ban"]) != 0)
                    return WebStatic.lang.translate("Banned", lang);
                // SessionCreateWithoutSave splits this "Ok:<users_id>" text on ':' to get the user
                // id.
                return "Ok:" + row["users_id"];
            }
            catch (Exception ex)
            {
                worker.AddError("checkUser in WebStatic.cs", ex);
                // This text also contains ':', so callers must test the first token for "Ok", not
                // just look for a colon.
                return "Exception: " + ex.Message;
            }
        }
        /// <summary>
        /// Создает и сохраняет сессию в таблице f_sessions
        /// </summary>
        public static string SessionCreate(FMWork worker, string login, string password, string lang, double time_zone, string ip, string host_name, string rnis_subsys_id = "")
        {
            try
            {
                // Returns the new session id on success, or an error text otherwise. Callers tell
                // them apart only by content.
                string errorText = "";
                fmSession session = SessionCreateWithoutSave(worker, login, password, lang, time_zone, ip, host_name, rnis_subsys_id, out errorText);
                if (session == null) return errorText;
                // Nothing is logged and visible objects are not computed unless Save reports
                // exactly "Ok".
                string result = session.Save(worker);
                if (result == "Ok")
                {
                    worker.Add(string.Format("User '{0}' connected", login), "IP: " + ip, " (" + host_name + ")");
                    // Writes user action 70 for the login. SessionDelete writes 71 for the logout.
                    BaseManager.UserActionLog(worker, session.Id_user, 70, "", string.Format("Uid: {0}; Name: {1}; {2}", session.Id_user, session.Login, host_name));

                    // The visible object list is computed after the save and stored through
                    // UpdateVisibleObjects.
                    session.UpdateVisibleObjects(worker, getVisibleObjects(worker, session.Id_group_user));
                    return session.Id_session;
                }
                else
                    return WebStatic.lang.translate("ErrorFailedSaveSession", lang);
            }
            catch (Exception ex)
            {
                worker.AddError("SessionCreate in WebStatic.cs", ex);
                return "Exception: " + ex.Message;
            }
        }
        /// <summary>
        /// Создает сессию, но не сохраняет её
        /// </summary>
        public static fmSession SessionCreateWithoutSave(FMWork worker, string login, string password, string lang, double time_zone, string ip, string host_name, string rnis_subsys_id, out string errorText)
        {
            // On success errorText still holds checkUser's "Ok:<users_id>". Callers should test
            // the returned session, not the text.
            errorText = "";
            fmSession session = null;
            try
            {
                errorText = checkUser(worker, login, password, lang);
                // Translated login errors contain no ':' and end the attempt here.
                if (errorText.IndexOf(':') == -1)
                {
                    worker.AddWarning("SessionCreate in WebStatic", errorText, string.Format("user: {0}, ip: {1}", login, ip));
                    return null;
                }
                // Catches "Exception: ..." texts and any other colon-bearing reply that is not
                // "Ok".
                if (errorText.Split(':')[0] != "Ok")
                {
                    worker.AddWarning("SessionCreate in WebStatic", errorText, string.Format("user: {0}, ip: {1}", login, ip));
                    return session;
                }

                
                // The user id is the part after "Ok:".
                fmUsersClass user = fmUsersClass.Load(worker, Convert.ToUInt64(errorText.Split(':')[1]));
                fmPermissionsClass fmPermissions = getPermissionByUserId(worker, user.Uid);
               

                // Under RNIS, a missing permission record blocks login, and every type except
                // Admin_Server must also be allowed into the subsystem named by rnis_subsys_id.
                // These two error texts are fixed and not translated.
                if (isRNIS)
                {
                    if (fmPermissions == null)
                    {
                        errorText = "Ошибка проверки прав пользователя";
                        return null;
                    }
                    if (fmPermissions.Type != fmPermisType.Admin_Server)
                    {
                        if (!NORTALIN.RNIS.SubSystem.allowLogin(worker, user.IdUsersGroup, rnis_subsys_id))
                        {
                            errorText = "Отсутствуют права доступа к указанной подсистеме";
                            return null;
                        }
                    }
                }

                // The user's IP restriction is checked after the password and subsystem checks.
                if (!user.CheckIP(ip))
                {
                    worker.AddWarning("SessionCreate in WebStatic", "IP not allowed", string.Format("user: {0}, ip: {1}", login, ip));
                    errorText = WebStatic.lang.translate("NotAllowedIP", lang);
                    return null;
                }
                // When MultiLogin is 0, every stored session with the same login is deleted before
                // the new one is built, so a fresh login ends earlier sessions. A null session
                // table throws into the outer catch.
                if (user.MultiLogin == 0)
                {
                    DataTable dt = worker.SelectTable("f_sessions", false);
                    for (int i = 0; i < dt.Rows.Count; i++)
                        if (dt.Rows[i]["login"].ToString() == login)
                        {
                            SessionDelete(worker, dt.Rows[i]["session_id"].ToString());
                        }
                }
                session = new fmSession();

                #region заполняю основные поля объекта fmSession
                // A new Guid in default format is 36 characters, which is the form SessionCheck
                // and SessionDelete accept.
                session.Id_session = Guid.NewGuid().ToString();
                session.Login = login;
                session.Id_user = user.Uid;
                session.Id_group_user = user.IdUsersGroup;
                session.Lang = lang;
                session.Time_zone = time_zone;
                // Both times start at the same UTC instant; SessionCheck measures idle time from
                // Time_request.
                session.Time_conn = DateTime.UtcNow;
                session.Time_request = session.Time_conn;
                session.Host_IP = ip;
                session.Host_name = host_name;
                session.Current_company = getCompanyIDByGroupId(worker, session.Id_group_user);

                // Copies the permission type onto the session.
                session.SetPemissType(fmPermissions.Type);
                #endregion
                // Copies the group's setting for showing only location and track.
                session.setOnlyViewProperty(fmGroupsUsersClass.isOnlyShowLocationAndTrack(worker, session.Id_group_user));

                try
                {
                    // A time zone id stored in f_users.tzid overrides the client-supplied
                    // time_zone with that zone's current UTC offset in hours; for example, +03:00
                    // gives 3.0.
                    string timeZoneId = worker.SelectField("f_users", "tzid", "users_id=" + user.Uid);
                    if (!String.IsNullOrEmpty(timeZoneId))
                    {
                        session.timeZoneId = timeZoneId;
                        TimeZoneInfo tzi = GetTimeZone(timeZoneId);

                        // If GetTimeZone finds no zone, the client value stays. Any error in this
                        // block is swallowed with the same result.
                        if (tzi != null)
                            session.Time_zone = tzi.GetUtcOffset(DateTime.Now).TotalHours;

                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Outer failures are logged and turned into an "Exception: ..." errorText.
                worker.AddError("SessionCreateWithoutSave in WebStatic.cs", ex);
                errorText = "Exception: " + ex.Message;
            }

            return session;
        }
        /// <summary>
        /// Session lifetime in minutes comes from the WebStaticPrimaryInfo stored in application
        /// state under "WSPI". This overload passes no updater and no company, and allows the
        /// 10-second skip.
        /// </summary>
        public static fmSession SessionCheck(FMWork worker, string session_id)
        {
            try
            {
                #region parsing web.config
                // Outside an HTTP request HttpContext.Current is null, so this line throws and the
                // catch logs the error; null is returned.
                if (HttpContext.Current.Application != null)
                {
                    HttpApplicationState app = HttpContext.Current.Application;
                    int SessionTime = ((WebStaticPrimaryInfo)app["WSPI"]).SessionTime;
                    return SessionCheck(worker, session_id, SessionTime, "", 0, false);
                }
                else
                    worker.Add("SessionCheck error", "System.Web.HttpContext.Current.Application == null");
                #endregion
            }
            catch (Exception ex)
            {
                // Only this overload checks worker for null before logging.
                if (worker != null) worker.AddError("SessionCheck in WebStatic.cs", ex);
            }
            return null;
        }
        public static fmSession SessionCheck(FMWork worker, string session_id, string updater)
        {
            try
            {
                #region parsing web.config
                if (HttpContext.Current.Application != null)
                {
                    HttpApplicationState app = HttpContext.Current.Application;
                    int SessionTime = ((WebStaticPrimaryInfo)app["WSPI"]).SessionTime;
                    // A non-empty updater forces the database write, so its per-updater timestamp
                    // is recorded even within 10 seconds of the last request.
                    if (!string.IsNullOrEmpty(updater))
                        return SessionCheck(worker, session_id, SessionTime, updater, 0, true);
                    else
                        return SessionCheck(worker, session_id, SessionTime, updater, 0, false);
                }
                else
                    worker.Add("SessionCheck error", "System.Web.HttpContext.Current.Application == null");
                #endregion
            }
            catch (Exception ex)
            {
                worker.AddError("SessionCheck up in WebStatic.cs", ex);
            }
            return null;
        }
        /// <summary>
        /// The caller supplies the lifetime, so no HttpContext is needed.
        /// </summary>
        public static fmSession SessionCheck(FMWork worker, string session_id, int SessionTime)
        {
            try
            {
                return SessionCheck(worker, session_id, SessionTime, "", 0, false);
            }
            catch (Exception ex)
            {
                worker.AddError("SessionCheck st in WebStatic.cs", ex);
                return null;
            }
        }
        public static fmSession SessionCheck(FMWork worker, string session_id, ulong current_company)
        {
            try
            {
                #region parsing web.config
                if (HttpContext.Current.Application != null)
                {
                    HttpApplicationState app = HttpContext.Current.Application;
                    int SessionTime = ((WebStaticPrimaryInfo)app["WSPI"]).SessionTime;
                    // Switching company always forces the write, so current_company is stored at
                    // once.
                    return SessionCheck(worker, session_id, SessionTime, "", current_company, true);
                }
                else
                    worker.Add("SessionCheck error", "System.Web.HttpContext.Current.Application == null");
                #endregion
            }
            catch (Exception ex)
            {
                worker.AddError("SessionCheck up in WebStatic.cs", ex);
            }
            return null;
        }
        /// <summary>
        /// Core check used by every overload. Returns the session or null; it may also delete an
        /// expired session and write request timestamps.
        /// </summary>
        static fmSession SessionCheck(FMWork worker, string session_id, int SessionTime, string updater, ulong current_company, bool updateSmallInterval)
        {
            try
            {
                // Strings shorter than 36 characters are rejected before parsing, and only strings
                // that parse as a Guid reach the f_sessions query.
                if (session_id == null || session_id.Length < 36)
                {
                    return null;
                }
                Guid sessionGuid;
                if (!Guid.TryParse(session_id, out sessionGuid))
                    return null;
                DataRow dr = worker.SelectRow("f_sessions", "session_id=" + session_id);
                if (dr == null)
                {
                    return null;
                }
                // A row that cannot be parsed is logged and treated as no session.
                fmSession ses = fmSession.Parse(dr);
                if (ses == null)
                {
                    worker.Add("SessionCheck in WebStatic.cs", "parse error. session_id=" + session_id, worker.Module);
                    return null;
                }
                // With SessionTime 30 and the last recorded request 31 minutes ago, the session is
                // deleted and null is returned.
                TimeSpan ts = DateTime.UtcNow - ses.Time_request;
                if (ts.TotalMinutes >= SessionTime)
                {
                    string res = SessionDelete(worker, session_id);
                    worker.Add("SessionCheck in WebStatic.cs", "session timeout");
                    return null;
                }

                // Without forcing, a request within 10 seconds of the stored time_request returns
                // without writing. Idle time is therefore counted from the last written request,
                // which can be up to 10 seconds earlier than the real last one.
                if (!updateSmallInterval)
                    if (ts.TotalSeconds < 10)
                        return ses;

                List<string> fields = new List<string>() { "time_request" };
                List<string> values = new List<string>() { worker.GetDateTime(DateTime.UtcNow) };
                if (string.IsNullOrEmpty(updater)) updater = "";
                // "moi", "alarms" and "moi_alarm" add their own timestamp columns. Any other
                // value, including empty, updates only time_request.
                switch (updater)
                {
                    case "moi": fields.Add("moi_request"); values.Add(worker.GetDateTime(DateTime.UtcNow)); break;
                    case "alarms": fields.Add("alarms_request"); values.Add(worker.GetDateTime(DateTime.UtcNow)); break;
                    case "moi_alarm":
                        fields.Add("moi_request"); values.Add(worker.GetDateTime(DateTime.UtcNow));
                        fields.Add("alarms_request"); values.Add(worker.GetDateTime(DateTime.UtcNow));
                        break;
                }

                // Set only on the writing path; the early 10-second return leaves the worker's
                // DeltaTimeZone unchanged.
                worker.DeltaTimeZone = ses.Time_zone;
                // A company of 0 means "no change". Otherwise the value is stored and also set on
                // the returned session.
                if (current_company != 0)
                {
                    fields.Add("current_company");
                    values.Add(current_company.ToString());
                    ses.Current_company = current_company;
                }
                worker.UpdateWhere("f_sessions", fields, values, "session_id=" + session_id);
                return ses;
            }
            catch (Exception ex)
            {
                worker.AddError("SessionCheck in WebStatic.cs session_id=" + session_id, ex);
                return null;
            }
        }
        /// <summary>
        ///Удаляет сессию из f_sessions
        /// </summary>
        public static string SessionDelete(FMWork worker, string session_id)
        {
            try
            {
                Guid sessionGuid;
                // A non-Guid id skips the query, and both that case and a missing row return
                // "Unknown Session".
                fmSession ses = Guid.TryParse(session_id, out sessionGuid) ? fmSession.Parse(worker.SelectRow("f_sessions", "session_id=" + session_id)) : null;
                if (ses == null)
                {
                    worker.Add("Unknown Session: SGUID=" + session_id);
                    return "Unknown Session";
                }
                ulong user_id = ses.Id_user;
                string login = ses.Login;
                // The session fields were read before Delete, so the logout is logged and action
                // 71 is written even when Delete fails. The result is then reduced to "Ok" or
                // "Error".
                string result = ses.Delete(worker);
                // A connection time like "01:02:03.4567890" is trimmed at its last '.' to
                // "01:02:03" for the log.
                string time = (DateTime.UtcNow - ses.Time_conn).ToString();
                // Idle seconds since the last recorded request, rounded to a whole number.
                string sec_idle = (DateTime.UtcNow - ses.Time_request).TotalSeconds.ToString("0");
                worker.Add(string.Format("User '{0}' disconnected", ses.Login), "IP: " + ses.Host_IP + " (" + ses.Host_name + ")", string.Format("Time of work: '{0}'. Idle: {1} s", time.Remove(time.LastIndexOf('.')), sec_idle));
                BaseManager.UserActionLog(worker, user_id, 71, "", string.Format("Uid: {0}; Name: {1}", user_id, login));

                if (result == "Ok") return "Ok";
                else return "Error";
            }
            catch (Exception ex)
            {
                worker.AddError("SessionDelete in WebStatic.cs", ex);
                // An exception gives an empty string, which differs from "Ok", "Error" and
                // "Unknown Session".
                return "";
            }
        }
        #endregion

        #region geoZones functions
        public static List<fmGeoZoneGroup> getGeoZonesGroupsList(FMWork worker, ulong id_user)
        {
            try
            {
                List<fmGeoZoneGroup> retVal = new List<fmGeoZoneGroup>();
                // Permission type and company are loaded together for the user.
                fmPermissAndCompany permiss_ac = fmPermissAndCompany.LoadByUserId(worker, id_user);
                DataTable t = new DataTable();
              

                // Admin_Server gets every geozone group.
                if (permiss_ac.Permiss.Type == fmPermisType.Admin_Server) t = worker.SelectTable("f_geozones_group", false);
                // Admin_Company and the RNIS roles get only their own company's groups. For
                // objects, the RNIS roles see everything.
                if (permiss_ac.Permiss.Type == fmPermisType.Admin_Company ||
                    permiss_ac.Permiss.Type == fmPermisType.RNIS_analithic ||
                    permiss_ac.Permiss.Type == fmPermisType.RNIS_chiefe ||
                    permiss_ac.Permiss.Type == fmPermisType.RNIS_operator)
                {
                    t = worker.SelectTable("f_geozones_group", "company_id=" + permiss_ac.Company.Uid.ToString(), false);
                }
                if (permiss_ac.Permiss.Type == fmPermisType.Custom ||
                    permiss_ac.Permiss.Type == fmPermisType.Dealer ||
                    permiss_ac.Permiss.Type == fmPermisType.User_Exp ||
                    permiss_ac.Permiss.Type == fmPermisType.Operator ||
                    permiss_ac.Permiss.Type == fmPermisType.RNIS_user)
                {
                    // Group-based types get groups of every company that getCompanyIDsByCustom
                    // returns for the user's group, joined with OR; no companies gives an empty
                    // list.
                    List<ulong> companies = getCompanyIDsByCustom(worker, getUserGroupIdByUserId(worker, id_user));
                    if (companies.Count == 0) return retVal;
                    string where = string.Empty;
                    for (int i = 0; i < companies.Count; i++)
                    {
                        if (string.IsNullOrEmpty(where)) where = "company_id=" + companies[i].ToString();
                        else where += " or company_id=" + companies[i].ToString();
                    }
                    t = worker.SelectTable("f_geozones_group", where, false);
                }
                // A failed read gives null. A type that matches no branch keeps the empty table
                // created above and gives an empty list.
                if (t == null) return null;
                for (int i = 0; i < t.Rows.Count; i++)
                {
                    fmGeoZoneGroup gzg = new fmGeoZoneGroup(t.Rows[i]);
                    // Rows whose parsed group_id is 0 are skipped.
                    if (gzg.group_id != 0)
                      retVal.Add(gzg);
                }
                return retVal;
            }
            catch (Exception ex)
            {
               worker.AddError("getGeoZonesGroupsList()", ex); 
                return null;
            }
        }
        public static List<fmGeoZoneGroup> getGeoZonesGroupsByCompany(FMWork worker, ulong id_user, ulong current_company)
        {
            try
            {
                List<fmGeoZoneGroup> retVal = new List<fmGeoZoneGroup>();
                fmPermissAndCompany permiss_ac = fmPermissAndCompany.LoadByUserId(worker, id_user);
                DataTable t = new DataTable();
                if (permiss_ac.Permiss.Type == fmPermisType.Admin_Company ||
                    permiss_ac.Permiss.Type == fmPermisType.Admin_Server ||
                    permiss_ac.Permiss.Type == fmPermisType.RNIS_analithic ||
                    permiss_ac.Permiss.Type == fmPermisType.RNIS_chiefe ||
                    permiss_ac.Permiss.Type == fmPermisType.RNIS_operator)
                {
                    // Admin_Company asking for another company gets null. Admin_Server and the
                    // RNIS roles may ask for any company.
                    if (permiss_ac.Permiss.Type == fmPermisType.Admin_Company)
                        if (permiss_ac.Company.Uid != current_company)
                            return null;
                    t = worker.SelectTable("f_geozones_group", "company_id=" + current_company, false);
                }
                if (permiss_ac.Permiss.Type == fmPermisType.Custom ||
                    permiss_ac.Permiss.Type == fmPermisType.Dealer ||
                    permiss_ac.Permiss.Type == fmPermisType.User_Exp ||
                    permiss_ac.Permiss.Type == fmPermisType.Operator ||
                    permiss_ac.Permiss.Type == fmPermisType.RNIS_user)
                {
                    List<ulong> companies = getCompanyIDsByCustom(worker, getUserGroupIdByUserId(worker, id_user));
                    bool have = false;
                    // Group-based types asking for a company outside their list get an empty list,
                    // not null.
                    if (companies.Contains(current_company)) have = true;
                    if (have)
                        t = worker.SelectTable("f_geozones_group", "company_id=" + current_company, false);
                    else return retVal;
                }
                if (t == null) return null;
                for (int i = 0; i < t.Rows.Count; i++)
                {
                    fmGeoZoneGroup gzg = new fmGeoZoneGroup(t.Rows[i]);
                    if (gzg.group_id != 0)
                        retVal.Add(gzg);
                }
                return retVal;
            }
            catch (Exception ex)
            {
                worker.AddError("getGeoZonesGroupsByCompany()", ex);
                return null;
            }
        }
        #endregion
        #region users function
        /// <summary>
        /// Проверяет id группы пользователей, если группа имеет тип Admin_Server, то возвращает true иначе false
        /// </summary>
        public static bool IsAdminServer(FMWork worker, ulong id_group)
        {
            try
            {
                // If no permission record is found, reading Type throws; the catch logs the error
                // and false is returned. IsDealer and IsAdminCompany follow the same pattern.
                fmPermissionsClass fmp = getPermissionByGroupId(worker, id_group);
                if (fmp.Type == NORTALIN.Base.fmPermisType.Admin_Server) return true;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsAdminServer(id_group: {0})", id_group), ex);
            }
            return false;
        }

        public static bool IsDealer(FMWork worker, ulong id_group)
        {
            try
            {
                fmPermissionsClass fmp = getPermissionByGroupId(worker, id_group);
                if (fmp.Type == NORTALIN.Base.fmPermisType.Dealer) return true;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsDealer(id_group: {0})", id_group), ex);
            }
            return false;
        }

        /// <summary>
        /// Проверяет id группы пользователей, если группа имеет тип Admin_Company, то возвращает true иначе false
        /// </summary>
        public static bool IsAdminCompany(FMWork worker, ulong id_group)
        {
            try
            {
                fmPermissionsClass fmp = getPermissionByGroupId(worker, id_group);
                if (fmp.Type == NORTALIN.Base.fmPermisType.Admin_Company) return true;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsAdminCompany(id_group: {0})", id_group), ex);
            }
            return false;
        }
        /// <summary>
        /// Проверяет id пользователя, если его группа имеет тип Admin_Server, то возвращает true иначе false
        /// </summary>
        public static bool IsAdminServerByUserId(FMWork worker, ulong id_user)
        {
            try
            {
                fmPermissionsClass fmp = getPermissionByUserId(worker, id_user);
                // A missing permission returns false without logging, unlike the group-based
                // checks above.
                if (fmp==null) return false;
                if (fmp.Type == NORTALIN.Base.fmPermisType.Admin_Server) return true;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsAdminServerByUserId(id_user: {0})", id_user), ex);
            }
            return false;
        }
        /// <summary>
        /// утверждает, что пользователю доступны рабочие области "Управление объектами" и "Управление пользователями"
        /// если у него доступно действие "Управление пользователями" или тип самих прав выше custom
        /// </summary>
        public static bool IsAccessAdmin(FMWork worker, ulong user_group_id)
        {
            try
            {
                fmPermissionsClass fmp = getPermissionByGroupId(worker, user_group_id);
                if (fmp == null)
                {
                    worker.AddDebug("IsAccessAdmin()", "permiss==null");
                    return false;
                }
                // Admin_Server, Admin_Company and Dealer are always allowed, and Operator and
                // User_Exp are always refused. The remaining types are decided by their action
                // list.
                if (fmp.Type == fmPermisType.Admin_Server || fmp.Type == fmPermisType.Admin_Company || fmp.Type == fmPermisType.Dealer)
                {
                    return true;
                }
                else if ((fmp.Type == fmPermisType.Operator) || (fmp.Type == fmPermisType.User_Exp))
                {
                    return false;
                }

                // Action ids are read as strings, so the match below is a string comparison.
                List<string> actions_list = worker.SelectList("f_users_actions", "users_actions_base_id", "users_permissions_id=" + fmp.Uid, false);

                if (actions_list==null)
                {
                    worker.AddDebug("IsAccessAdmin()", "list==null");
                    return false;
                }

                for (int i = 0; i < actions_list.Count; i++)
                    if (actions_list[i] == "3")    // == 3     Работа с Пользователями
                        return true;

                return false;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsAccessAdmin(id_user_group: {0})", user_group_id), ex);
                return false;
            }
        }
        public static bool canCreateCompany(FMWork worker, ulong user_group_id)
        {
            try
            {
                fmPermissionsClass fmp = getPermissionByGroupId(worker, user_group_id);
                if (fmp == null)
                {
                    worker.AddDebug("canCreateCompany()", "permiss==null");
                    return false;
                }
                // Only Admin_Server and Dealer may create companies.
                if (fmp.Type == fmPermisType.Admin_Server || fmp.Type == fmPermisType.Dealer) return true;
                else return false;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("canCreateCompany(id_user_group: {0})", user_group_id), ex);
                return false;
            }
        }
        #endregion
        #region company functions
		/// <summary>
        /// Проверяет корневая ли это группа компании (возвращает ИСТИНУ) или обычная группа (возвращает ЛОЖЬ)
        /// </summary>
        public static bool IsGroupOfCompany(FMWork worker, ulong id_group)
        {
            // True when some company row uses this group as its users_company_group. There is no
            // try/catch here, so query exceptions reach the caller.
            string root_group_id = worker.SelectField("f_users_company", "users_company_group", "users_company_group=" + id_group);
            if (string.IsNullOrEmpty(root_group_id)) return false;
            else return true;
        }
        /// <summary>
        /// Получает имя компании, к которой принадлежит объект. Если компании не существует, возвращается пустая строка.
        /// </summary>
        /// <param name="oid">id объекта</param>
        public static string getCompanyNameByObjectId(FMWork worker, ulong oid)
        {
            string result = "";
            try
            {
                // Joins the object to its company through company_id. A null result becomes "",
                // and so does an exception, which is also logged.
                result = worker.SelectField(new List<string> { "f_objects", "f_users_company" }, "f_users_company.users_company_name",
                    string.Format("f_objects.object_id={0} and f_objects.company_id=f_users_company.users_company_id", oid));
                if (result == null) result = "";
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompanyNameByObjectId({0})", oid), ex);
            }
            return result;
        }
        /// <summary>
        /// Получает компанию по id любой из групп, которой она принадлежит, если компании не существует, возвращает null.
        /// Загружает данные из базы.
        /// </summary>
        public static fmCompanyClass getCompanyByGroupId(FMWork worker, ulong id_group)
        {
            try
            {
                // Climbs to the root group, then makes two queries: the company id that owns the
                // root, then that company's row. If no root is found, reading group_id throws and
                // null is returned.
                Fgroup gr = getGroupRoot(worker, id_group);
                string company_user = worker.SelectField("f_users_company", "users_company_id", "users_company_group=" + gr.group_id);
                if (!string.IsNullOrEmpty(company_user))
                {
                    DataRow dr = worker.SelectRow("f_users_company", "users_company_id=" + company_user);
                    return fmCompanyClass.Parse(worker, dr);
                }
                worker.AddDebug("getCompanyByGroupId - not find company!", id_group.ToString());
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompanyByGroupId({0})", id_group), ex);
            }
            return null;
        }
        /// <summary>
        /// Получает id компании по id любой из групп, которой она принадлежит. Если компании не существует, возвращается 0.
        /// Загружает данные из базы.
        /// </summary>
        public static ulong getCompanyIdByGroupId(FMWork worker, ulong id_group)
        {
            try
            {
                // Same lookup as getCompanyByGroupId but returns only the id, or 0 when no company
                // owns the root.
                Fgroup gr = getGroupRoot(worker, id_group);
                string company_user = worker.SelectField("f_users_company", "users_company_id", "users_company_group=" + gr.group_id);
                if (!string.IsNullOrEmpty(company_user))
                {
                    return Convert.ToUInt64(company_user);
                }
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompanyByGroupId({0})", id_group), ex);
            }
            return 0;
        }
        /// <summary>
        /// Получает id компании по id любой из групп, которой она принадлежит или по структуре групп.
        /// Хэштабилца allGroups - таблица всех групп в поле group_id храниться ключ - id группы, а в поле tag - объект типа Fgroup. Данные должны быть уже загружены, иначе будет произведена загрузка данных из базы.        
        /// Таблица userCompanyGroups - таблица компаний где в поле users_company_group хранится id группы.
        /// </summary>
        public static ulong getCompanyIdByGroup(FMWork worker, Fgroup group, Hashtable allGroups, DataTable userCompanyGroups)
        {
            try
            {
                // Uses the preloaded groups and company table instead of the database where it
                // can. If no root is found, the group itself is used.
                Fgroup gr = getGroupRoot(worker, group, allGroups);
                // For root 5 the filter is "users_company_group=5". The first matching row's
                // users_company_id is returned; no match gives 0.
                DataRow[] rows = userCompanyGroups.Select("users_company_group=" + (gr != null ? gr : group).group_id);
                if (rows != null && rows.Length > 0) return Convert.ToUInt64(rows[0]["users_company_id"]);
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompanyIdByGroup({0})", group.group_id), ex);
            }
            return 0;
        }
        #endregion
    }
}
