using System;
using System.Collections.Generic;
using System.Data;
using NORTALIN.Web;
using static NORTALIN.FMUsers;

namespace NORTALIN.Base {
    /// <summary>
    /// класс работы с сессиями
    /// </summary>
    [Serializable()]
    public class fmSession {

        public string Id_session {
            get { return id_session; }
            set { id_session = value; }
        }
        /// <summary>
        /// Логин пользователя, который подключился
        /// </summary>
        public String Login {
            get { return login; }
            set { login = value; }
        }
        /// <summary>
        /// Uid группы пользователя, который подключился
        /// </summary>
        public UInt64 Id_group_user {
            get { return id_group_user; }
            set { id_group_user = value; }
        }
        /// <summary>
        /// Uid пользователя, который подключился
        /// </summary>
        public UInt64 Id_user {
            get { return id_user; }
            set { id_user = value; }
        }
        /// <summary>
        /// Время подключения пользователя
        /// </summary>
        public DateTime Time_conn {
            get { return time_conn; }
            set { time_conn = value; }
        }
        /// <summary>
        /// Время последнего запроса данных с сервера
        /// </summary>
        public DateTime Time_request {
            get { return time_request; }
            set { time_request = value; }
        }
        /// <summary>
        /// Язык интерфейса
        /// </summary>
        public String Lang {
            get { return lang; }
            set { lang = value; }
        }
        /// <summary>
        /// Сдвиг по времени пользователя, в зависимости от страны и региона
        /// "+12" или "-10"
        /// </summary>
        public double Time_zone {
            get { return time_zone; }
            set { time_zone = value; }
        }

        /// <summary>
        /// Saved as tz_id. Assigning it does not update timeZoneInfo, which only Parse resolves.
        /// Until a session is reloaded, time conversion keeps using the fixed Time_zone offset.
        /// </summary>
        public string timeZoneId { get; set; }

        /// <summary>
        /// IP адрес пользователя
        /// </summary>
        public String Host_IP {
            get { return host_IP; }
            set { host_IP = value; }
        }
        /// <summary>
        /// Имя хоста пользователя
        /// </summary>
        public String Host_name {
            get { return host_name; }
            set { host_name = value; }
        }
        public DateTime MOI_request {
            get { return moi_request; }
            set { moi_request = value; }
        }
        public DateTime Alarms_request {
            get { return alarms_request; }
            set { alarms_request = value; }
        }
        /// <summary>
        /// the choosen company for RNIS and other
        /// </summary>
        public UInt64 Current_company {
            get { return current_company; }
            set { current_company = value; }
        }
        /// <summary>
        /// The type is cached after the first successful lookup. While the lookup returns null, the
        /// type stays NotSetted and every call queries again.
        /// </summary>
        public fmPermisType GetPermissType(FMWork worker) {
            if (_permissType == fmPermisType.NotSetted) {
                fmPermissionsClass perm = WebStatic.getPermissionByGroupId(worker, Id_group_user);
                if (perm != null)
                    _permissType = perm.Type;
            }
            return _permissType;
        }
        /// <summary>
        /// Overrides the cached type without a lookup. Save writes this value into the permiss
        /// column.
        /// </summary>
        public void SetPemissType(fmPermisType permiss) {
            _permissType = permiss;
        }
        private string id_session = string.Empty;
        /// <summary>
        /// Логин пользователя, который подключился
        /// </summary>
        private String login = string.Empty;
        /// <summary>
        /// Uid группы пользователя, который подключился
        /// </summary>
        private UInt64 id_group_user = 0;
        /// <summary>
        /// Uid пользователя, который подключился
        /// </summary>
        private UInt64 id_user = 0;
        /// <summary>
        /// Время подключения пользователя
        /// </summary>
        private DateTime time_conn = new DateTime();
        /// <summary>
        /// Время последнего запроса данных с сервера
        /// </summary>
        private DateTime time_request = new DateTime();
        /// <summary>
        /// Язык интерфейса
        /// </summary>
        private String lang = string.Empty;
        /// <summary>
        /// Сдвиг по времени пользователя, в зависимости от страны и региона
        /// "+12" или "-10"
        /// </summary>
        private double time_zone = (DateTime.Now - DateTime.UtcNow).TotalHours;

        /// <summary>
        /// Null means GetLocalTime and GetUTCTime fall back to the fixed Time_zone hours, with no
        /// daylight-saving changes.
        /// </summary>
        private System.TimeZoneInfo timeZoneInfo = null; 

        /// <summary>
        /// IP адрес пользователя
        /// </summary>
        private String host_IP = "";
        /// <summary>
        /// Имя хоста пользователя
        /// </summary>
        private String host_name = "";
        /// <summary>
        /// последний запрос данных у MOI
        /// </summary>
        private DateTime moi_request = DateTime.MinValue;
        /// <summary>
        /// последний запрос данных у тревог
        /// </summary>
        private DateTime alarms_request = DateTime.MinValue;
        /// <summary>
        /// the choosen company for RNIS and other
        /// </summary>
        private UInt64 current_company = 0;
        /// <summary>
        /// тип доступа данного пользователя 
        /// </summary>
        private fmPermisType _permissType = fmPermisType.NotSetted;
        /// <summary>
        /// строка с перечислением видимых 
        /// </summary>
        public string visibleObjectsString = string.Empty;
        /// <summary>
        /// moved visible objects to session instead db, for all large base users
        /// </summary>
        internal List<UInt64> visibleObjects = null;

        /// <summary>
        /// Counts repeated inserts in Save. It is never reset, not even after success. Calls run
        /// with 0, 1, 2 and 3, which allows at most four inserts per object. From 4 onward, Save
        /// returns null.
        /// </summary>
        private int saveSessionsTry = 0;

        



        /// <summary>
        /// The numeric values 0, 1 and 2 are stored in the only_view column, and Parse casts them
        /// back. Reordering these members changes how saved rows are read.
        /// </summary>
        private enum OnlyVisibleTrack {
            NotSetted,
            AllowAll,
            OnlyTrackAndPosition
        }

        /// <summary>
        /// The first letter of this field name is the Cyrillic "о". A search using the Latin "o"
        /// will not find it.
        /// </summary>
        private OnlyVisibleTrack оnlyVisibleTrack = OnlyVisibleTrack.NotSetted;

        /// <summary>
        /// можно ли забрать для этой сессии только трек
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        public bool isOnlyShowLocationAndTrack(FMWork worker) {
            // This reads the cached field directly, not GetPermissType. The admin bypass therefore
            // only applies once the type has been loaded or set.
            if (_permissType == fmPermisType.Admin_Server) return false;
            // The group lookup runs once. Afterwards the answer stays cached as AllowAll or
            // OnlyTrackAndPosition until setOnlyViewProperty replaces it.
            if (оnlyVisibleTrack == OnlyVisibleTrack.NotSetted) {
                var res = fmGroupsUsersClass.isOnlyShowLocationAndTrack(worker,Id_group_user);
                if (res) оnlyVisibleTrack = OnlyVisibleTrack.OnlyTrackAndPosition;
                    else оnlyVisibleTrack = OnlyVisibleTrack.AllowAll;
            }
            return оnlyVisibleTrack == OnlyVisibleTrack.OnlyTrackAndPosition;
        }

        public void setOnlyViewProperty(bool onlyView) {
            if (onlyView) оnlyVisibleTrack = OnlyVisibleTrack.OnlyTrackAndPosition;
            else оnlyVisibleTrack = OnlyVisibleTrack.AllowAll;
        }

        /// <summary>
        /// Оставить в идентификаторе сессии только допустимые символы для условия запроса
        /// </summary>
        private static string safeSessionId(string id) {
            // Null and empty are returned unchanged. Otherwise only letters, digits, '-' and '_'
            // survive, because the result goes straight into the text of the condition. Example:
            // "ab'c d" becomes "abcd". char.IsLetterOrDigit also accepts non-Latin letters.
            if (string.IsNullOrEmpty(id)) return id;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char ch in id)
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
                    sb.Append(ch);
            return sb.ToString();
        }


        /// <summary>
        /// Добавить эту сессию в сохраняемые
        /// </summary>
        /// <returns>Результат добавления "Ok" или null</returns>
        public string Save(FMWork worker) {
            // Returns null once four inserts have already failed verification.
            if (saveSessionsTry > 3) return null; // проблема поддержания соединения
            try {
                // The time zone uses en-US so the decimal separator is always '.'. Format "0.#"
                // keeps at most one decimal: 3 gives "3", 5.5 gives "5.5", 5.75 gives "5.8".
                int res = worker.Insert(
                    "f_sessions",
                    new List<string> { 
                        "session_id", "login", "user_id", "user_group_id", "time_conn", "time_request", "lang","time_zone",
                        "host_IP", "host_name","moi_request", "alarms_request", "current_company","tz_id","permiss","only_view" },
                    new List<string> { 
                        id_session, login, id_user.ToString(), id_group_user.ToString(), worker.GetDateTime(time_conn), worker.GetDateTime(time_request), lang, time_zone.ToString("0.#", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")),
                        host_IP, host_name, worker.GetDateTime(moi_request), worker.GetDateTime(alarms_request), current_company.ToString(), timeZoneId, ((int)_permissType).ToString(), 
                        ((int)оnlyVisibleTrack).ToString()},"");
                // A positive insert count is not taken as proof. The login is read back by session
                // id, and an empty result triggers another insert through the retry counter.
                if (res > 0) {// проверка того, что не вывалилось
                    string login1 = worker.SelectField("f_sessions", "login", "session_id=" + safeSessionId(Id_session));
                    if (string.IsNullOrEmpty(login1)) {
                        saveSessionsTry++;
                        return Save(worker);
                    }
                    return "Ok";
                }
                return null;
            }
            catch (Exception ex) {
                worker.AddError("fmSession Save()", ex);
                return null;
            }
        }
        /// <summary>
        /// Удалить эту сессию из сохраняемых
        /// </summary>
        /// <returns>Результат удаления "Ok" или null</returns>
        public string Delete(FMWork worker) {
            try {
                // Returns "Ok" only when at least one row was removed. A missing row gives null,
                // the same as an error.
                int res = worker.Delete("f_sessions", "session_id=" + safeSessionId(Id_session));
                if (res > 0) return "Ok";
                return null;
            }
            catch (Exception ex) {
                worker.AddError("fmSession Delete()", ex);
                return null;
            }
        }
        /// <summary>
        /// Разобрать и создать сущность из строки в базе данных
        /// </summary>
        /// <param name="row">Строка из базы данных</param>
        /// <returns>Сущность объекта или null</returns>
        public static fmSession Parse(System.Data.DataRow row) {
            // Every column read in this try block is required. Any failure, such as a missing
            // column or an unparsable date, makes the whole method return null.
            if (row == null) return null;

            try {
                fmSession sess = new fmSession();

                sess.id_session = row["session_id"].ToString();
                sess.login = row["login"].ToString();
                sess.id_user = Convert.ToUInt64(row["user_id"]);
                sess.id_group_user = Convert.ToUInt64(row["user_group_id"]);
                sess.time_conn = DateTime.Parse(row["time_conn"].ToString());
                sess.time_request = DateTime.Parse(row["time_request"].ToString());
                sess.lang = row["lang"].ToString();
                sess.time_zone = WebStatic.StrToDbl(Convert.ToDouble(row["time_zone"]));
                sess.host_IP = row["host_IP"].ToString();
                sess.host_name = row["host_name"].ToString();
                sess.moi_request = DateTime.Parse(row["moi_request"].ToString());
                sess.alarms_request = DateTime.Parse(row["alarms_request"].ToString());
              
                // The columns from here on are optional. Each sits in its own try block, so a
                // missing or unreadable value leaves that field at its default and the rest still
                // loads.
                try {
                    sess.timeZoneId = row["tz_id"].ToString();
                    if (!string.IsNullOrEmpty(sess.timeZoneId))
                        sess.timeZoneInfo = System.TimeZoneInfo.FindSystemTimeZoneById(sess.timeZoneId);
                }
                catch { }
                
                try {
                    sess._permissType = (fmPermisType)Convert.ToInt32(row["permiss"].ToString());
                }
                catch { }
                try {
                    sess.visibleObjectsString = row["vis_objects"].ToString();
                }
                catch { }
                // On failure TryParse leaves current_company at 0.
                UInt64.TryParse(row["current_company"].ToString(), out sess.current_company);

                try {
                    // A stored 0 (NotSetted) is ignored, so the group lookup in
                    // isOnlyShowLocationAndTrack still runs later.
                    var omt = (OnlyVisibleTrack)Convert.ToInt32(row["only_view"].ToString());
                    if (omt != OnlyVisibleTrack.NotSetted)
                        sess.setOnlyViewProperty(omt == OnlyVisibleTrack.OnlyTrackAndPosition);
                }
                catch { }
                return sess;
            }
            catch { return null; }
        }

        /// <summary>
        /// Сравнить 2 поля сессии по указанному полю
        /// </summary>
        /// <param name="session">Сессия для сравнения</param>
        /// <param name="value">Поле и порядок в котором производить сравнение</param>
        /// <returns>1, -1, 0 - результат сравнения</returns>
        public int CompareTo(fmSession session, string value) {
            // value must be "field direction", for example "login descending". Without a space,
            // index 1 throws IndexOutOfRangeException. Any direction other than "ascending" sorts
            // descending, because the two sessions are swapped.
            fmSession sess1 = null;
            fmSession sess2 = null;

            //Определим параметры сравнения
            if (value.Split(' ')[1].ToLower() == "ascending") {
                sess1 = this;
                sess2 = session;
            }
            else {
                sess1 = session;
                sess2 = this;
            }

            if (value.Split(' ')[0].ToLower() == "id_session")
                return sess1.id_session.CompareTo(sess2.id_session);
            else if (value.Split(' ')[0].ToLower() == "login")
                return sess1.login.CompareTo(sess2.login);
            else if (value.Split(' ')[0].ToLower() == "time_conn")
                return sess1.time_conn.CompareTo(sess2.time_conn);
            else if (value.Split(' ')[0].ToLower() == "time_request")
                return sess1.time_request.CompareTo(sess2.time_request);
            else if (value.Split(' ')[0].ToLower() == "host_ip")
                return sess1.host_IP.CompareTo(sess2.host_IP);
            else if (value.Split(' ')[0].ToLower() == "host_name")
                return sess1.host_name.CompareTo(sess2.host_name);
            else
                throw new System.ArgumentException("Key is not found");
        }
        /// <summary>
        /// Сравнить 2 поля сессии по указанному полю
        /// </summary>
        /// <param name="session">Сессия для сравнения</param>
        /// <param name="value">Поле и порядок в котором производить сравнение</param>
        /// <returns>1, -1, 0 - результат сравнения</returns>
        public int CompareTo(List<fmGroupsUsersClass> groups, fmSession session, string value) {
            fmSession sess1 = null;
            fmSession sess2 = null;

            //Определим параметры сравнения
            if (value.Split(' ')[1].ToLower() == "ascending") {
                sess1 = this;
                sess2 = session;
            }
            else {
                sess1 = session;
                sess2 = this;
            }

            // Both sessions' group ids must be present in groups. Otherwise getGroup returns null
            // and reading .Name throws.
            if (value.Split(' ')[0].ToLower() == "user_group")
                return (getGroup(groups, sess1.id_group_user)).Name.CompareTo(getGroup(groups, sess2.id_group_user).Name);
            else
                throw new System.ArgumentException("Key is not found");
        }
        /// <summary>
        /// Получить группу по её идентификатору
        /// </summary>
        /// <param name="group_id">Id группы</param>
        /// <returns>Группа</returns>
        private fmGroupsUsersClass getGroup(List<fmGroupsUsersClass> groups, UInt64 group_id) {
            // A null list is caught and gives null, the same as an id that was not found.
            try {
                for (int i = 0; i < groups.Count; i++)
                    if (groups[i].Uid == group_id)
                        return groups[i];
                return null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Сравнить 2 поля сессии по указанному полю
        /// </summary>
        /// <param name="session">Сессия для сравнения</param>
        /// <param name="value">Поле и порядок в котором производить сравнение</param>
        /// <returns>1, -1, 0 - результат сравнения</returns>
        public int CompareTo(List<fmGroupsUsersClass> groups, List<fmCompanyClass> company, fmSession session, string value) {
            fmSession sess1 = null;
            fmSession sess2 = null;

            //Определим параметры сравнения
            if (value.Split(' ')[1].ToLower() == "ascending") {
                sess1 = this;
                sess2 = session;
            }
            else {
                sess1 = session;
                sess2 = this;
            }

            // A missing company compares as null, and string.Compare sorts null first. A missing
            // group still throws.
            if (value.Split(' ')[0].ToLower() == "company")
                return string.Compare(getCompany(company, getGroup(groups, sess1.id_group_user).IdCompany)?.Name, getCompany(company, getGroup(groups, sess2.id_group_user).IdCompany)?.Name);
            else
                throw new System.ArgumentException("Key is not found");
        }
        /// <summary>
        /// Получить компанию по её идентификатору
        /// </summary>
        /// <param name="company_id">Id компании</param>
        /// <returns>Компания</returns>
        private fmCompanyClass getCompany(List<fmCompanyClass> company, UInt64 company_id) {
            try {
                for (int i = 0; i < company.Count; i++)
                    if (company[i].Uid == company_id)
                        return company[i];
                return null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Получить могут ли данные сессии быть видимы
        /// </summary>
        /// <param name="worker">соединение с базой данных</param>        
        public List<ulong> GetVisibleObjects(FMWork worker) {
            // The order is the cached list, then the comma string, then the database. A bad entry
            // in the string is logged, and the database result replaces it.
            if (visibleObjects != null)
                return visibleObjects;
            try {
                if (!string.IsNullOrEmpty(visibleObjectsString)) {
                    List<UInt64> res = new List<ulong>();
                    foreach (string s in visibleObjectsString.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries)) {
                        res.Add(Convert.ToUInt64(s));
                    }
                    visibleObjects = res;
                    return res;
                }
            }
            catch (Exception ex) {
                worker.AddError("GetVisibleObjects in Session.cs", ex);
            }

            visibleObjects = WebStatic.getVisibleObjects(worker, id_group_user,_permissType);
            return visibleObjects;
        }

        /// <summary>
        /// Получить может ли данная сессия быть видимой для заданного объекта
        /// </summary>
        /// <param name="worker">соединение с базой данных</param>
        /// <param name="objUid">объект, который ищем в доступных</param>
        public bool IsVisibleObject(FMWork worker, UInt64 objUid) {
            bool res = false;

            // если задана строка видимых объектов, то быстрей искать в ней
            if (!string.IsNullOrEmpty(visibleObjectsString)) {
                // Wrapping with commas makes each id match whole. Example: "5,12" becomes
                // ",5,12,", which contains ",12," but not ",2,". The padded string is kept in the
                // field.
                if (!visibleObjectsString.EndsWith(",")) visibleObjectsString = visibleObjectsString + ",";
                if (!visibleObjectsString.StartsWith(",")) visibleObjectsString = "," + visibleObjectsString;
                res = visibleObjectsString.Contains("," + objUid.ToString() + ",");
            }
            else {
                // Only reached when the string is empty. GetVisibleObjects then loads the list and
                // caches it.
                if (visibleObjects == null) visibleObjects = GetVisibleObjects(worker);
                if (visibleObjects != null)
                    res = visibleObjects.Contains(objUid);
            }
            return res;
        }

        /// <summary>
        /// Обновить видимые объекты для данной сессии - в БД и в памяти
        /// </summary>
        /// <param name="worker">Объект FMWork</param>
        /// <param name="visObjects">Перечень идентификаторов видимых объектов</param>
        public void UpdateVisibleObjects(FMWork worker, List<UInt64> visObjects) {
            // Memory is updated before the database. If the update fails, the error is logged and
            // the in-memory string and list keep the new values. The list is a new copy, so later
            // changes to visObjects do not affect it.
            string objstring = string.Join<UInt64>(",", visObjects);
            visibleObjectsString = objstring;
            visibleObjects = new List<UInt64>(visObjects);
            try {
                int res = worker.UpdateWhere("f_sessions", "vis_objects", objstring, "session_id=" + safeSessionId(Id_session));
            }
            catch (Exception ex) {
                worker.AddError("UpdateVisibleObjects in Session.cs", ex);
            }
        }

        /// <summary>
        /// Время с учетом часового пояса клиента
        /// </summary>
        /// <param name="utcTime"></param>
        /// <returns></returns>
        public DateTime GetLocalTime(DateTime utcTime)
        {
            try
            {
                // The named zone is preferred because it applies daylight saving. For example,
                // with Time_zone 3, 10:00 UTC becomes 13:00. ConvertTimeFromUtc can throw, for
                // example for a Local-kind value; the fixed offset is then used instead.
                if (timeZoneInfo != null)
                {
                    try
                    {
                        return TimeZoneInfo.ConvertTimeFromUtc(utcTime, timeZoneInfo);
                    }
                    catch { }
                }
                return utcTime.AddHours(Time_zone);
            }
            catch { return utcTime; }
        }

        /// <summary>
        /// получение UTC с учетом локального времени клиента
        /// </summary>
        /// <param name="localTime"></param>
        /// <returns></returns>
        public DateTime GetUTCTime(DateTime localTime)
        {
            if (timeZoneInfo != null)
            {
                try
                {
                    return TimeZoneInfo.ConvertTimeToUtc(localTime, timeZoneInfo);
                }
                catch { }
            }
            // Inverse of GetLocalTime's fallback: 13:00 with Time_zone 3 gives 10:00.
            return localTime.AddHours(-Time_zone);
        }

        /// <summary>
        /// Rewrites the key of the stored row. Afterwards, lookups by currentSessId no longer find
        /// it.
        /// </summary>
        public static void ReplaceSessionIdForMobile(FMWork worker, string mobileSessId, string currentSessId) {
            worker.UpdateWhere("f_sessions", "session_id", mobileSessId, "session_id=" + safeSessionId(currentSessId));
        }
    }
}
