/*
 * Upgrades the database schema and reference data step by step, from the version stored in
 * f_server_properties up to the 3.10.1 layout. CheckVersion first confirms that the given user's
 * permission type is Admin_Server. It then parses the stored "3.major.minor" string and runs each
 * later step in ascending order; every step is guarded by the current major and minor values,
 * which later steps reassign so the next guard sees the new level. Steps create missing tables,
 * add missing columns and indexes, rewrite rows and rebuild cached per-object data. The method
 * returns the version string as it was read before upgrading, or null.
 */
using NORTALIN.Base;
using NORTALIN.Web;
using static NORTALIN.FMUsers;
using System;
using System.Collections.Generic;
using System.Data;

namespace NORTALIN
{
    /// <summary>
    /// Менеджер базы. На сервере должен быть единственным. 
    /// Предоставляет функции работы с БД для всех остальных классов
    /// </summary>
    public partial class BaseManager : IDisposable
    {
        /// <summary>
        /// Check if MySQL database upgrade is needed and update it.
        /// </summary>
        /// <param name="worker">MySQL interface</param>
        /// <param name="user_id">Reference to fmUser.Uid.</param>
        public static string CheckVersion(FMWork worker, ulong user_id)
        {
            // Any exception that no inner block catches ends up in the catch at the end, which
            // logs it and returns null. Steps that already ran stay applied. The version row
            // reflects the last 3.0.x step that finished, because those steps write it themselves.
            try
            {
                // Culture passed to ObjectsManager.SetWorkWeb and to CreateSensor in the 3.0.3 and
                // 3.3.0 steps. The 3.9.1 step passes the same literal directly instead of this
                // variable.
                string culture = "en-us";
                //Если в БД существует версия - проверить, и если нужно обновить базу

                DataTable permis = worker.SelectTable(new List<string>() { "f_users as u", "f_users_groups as ug", "f_users_permissions as p" }, new List<string>() { "users_permissions_type" }, "u.users_groups_id=ug.users_groups_id and ug.users_permissions_id=p.users_permissions_id and u.users_id=" + user_id);
                // No matching row means no schema change and a null result. This happens, for
                // example, with an unknown user id or a group whose permission record is missing.
                if (permis.Rows.Count == 0) return null;

                // The first row's value is converted to int and cast to fmPermisType. A
                // non-numeric value throws, and the outer handler then logs it and returns null.
                fmPermisType type = (fmPermisType)Convert.ToInt32(permis.Rows[0][0]);

                // Only a server administrator may run the upgrade. For any other permission type,
                // control skips this block and reaches the final return null.
                if (type == fmPermisType.Admin_Server)
                {
                    // Reads the stored schema version from the key/value table
                    // f_server_properties. A missing or empty value returns null, so a database
                    // without a version row is not upgraded by this method.
                    string ver = worker.SelectField("f_server_properties", "value", "key=version");
                    if (String.IsNullOrEmpty(ver)) return null;

                    // The version needs at least three dot-separated parts. "3.0.5" gives vv3 =
                    // {"3","0","5"}, while "3.0" returns null. Parts after the third are ignored.
                    string[] vv3 = ver.Split('.');
                    if (vv3.Length < 3) return null;

                    // The second part is used as major and the third as minor; for "3.4.2" major
                    // is 4 and minor is 2. Int32.Parse throws on a non-numeric part, and the outer
                    // catch then returns null before any step runs.
                    int major = Int32.Parse(vv3[1]);
                    int minor = Int32.Parse(vv3[2]);

                    // BaseVersion is split and parsed the same way into major1 and minor1. If it
                    // has fewer than three parts, indexing vv2 throws here, before any upgrade
                    // step runs, and the method returns null.
                    string verfm = BaseVersion;
                    string[] vv2 = verfm.Split('.');
                    int major1 = 3, minor1 = 0;
                    major1 = Int32.Parse(vv2[1]);
                    minor1 = Int32.Parse(vv2[2]);

                    // Upgrade steps run only when the first part is exactly "3". Any other leading
                    // number skips every step, and the method returns the stored string unchanged.
                    if (vv3[0] == "3")
                    {
                        // The 3.0.x steps below are separate if blocks, not else-if, so a database
                        // at 3.0.1 runs each of them in order up to the 3.1.0 step. They test only
                        // minor and never assign major. Afterwards major is still 0, so the outer
                        // 3.1.0 block further down also runs.
                        if (major <= 0)
                        {
                            // Step to 3.0.2, run when minor is 0 or 1. Every table here uses
                            // CREATE TABLE IF NOT EXISTS, so repeating the step on a partly
                            // upgraded database leaves existing tables and their rows in place.
                            if (minor <= 1)
                            {
                                // The start and end of each 3.0.x step are reported through
                                // worker.Add with fixed English text. The later steps use
                                // LogVersionToUpdate and LogVersionEndUpdate instead.
                                worker.Add("Started updating a system to version 3.0.2");
                                string z = "";
                                z = "CREATE TABLE IF NOT EXISTS f_users_actions_type (users_actions_type_id BIGINT(20) NOT NULL, users_actions_type_name VARCHAR(255) NULL DEFAULT NULL, PRIMARY KEY (users_actions_type_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // The action-type table is seeded only when the value returned by
                                // the fmFunctionDB.Count lookup converts to zero or less, so a
                                // rerun does not insert the ids again. Ids 1 to 27 here are the
                                // same ids the log conversion below assigns.
                                if (Convert.ToInt64(worker.SelectField("f_users_actions_type", "users_actions_type_id", fmFunctionDB.Count)) <= 0)
                                {
                                    z = "INSERT INTO `f_users_actions_type` (`users_actions_type_id`, `users_actions_type_name`) VALUES (1, 'Создание компании'), (2, 'Изменение компании'), (3, 'Удаление компании'), (4, 'Создание пользовательского права'), (5, 'Изменение пользовательского права'), (6, 'Удаление пользовательского права'), (7, 'Создание группы пользователей'), (8, 'Изменение группы пользователей'), (9, 'Удаление группы пользователей'), (10, 'Создание пользователя'), (11, 'Изменение пользователя'), (12, 'Удаление пользователя'), (13, 'Создание объекта'), (14, 'Изменение объекта'), (15, 'Удаление объекта'), (16, 'Создание группы объектов'), (17, 'Изменение группы объектов'), (18, 'Удаление группы объектов'), (19, 'Создание группы геозон'), (20, 'Изменение группы геозон'), (21, 'Удаление группы геозон'), (22, 'Создание геозоны'), (23, 'Изменение геозоны'), (24, 'Удаление геозоны'), (25, 'Удаление всех датчиков'), (26, 'Создание датчика'), (27, 'Удаление датчика');";
                                    worker.Execute(z);
                                }

                                // f_languages is created here, and the 3.0.8 step drops it
                                // together with f_translate. A database that passes through both
                                // steps ends up without this table.
                                z = "CREATE TABLE IF NOT EXISTS `f_languages` (`lang_id` CHAR(5) NULL, `lang_descr` TINYTEXT NULL) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // Geozones keep a bounding box as min/max x and y, a type, a
                                // radius, display flags and a length. Their outline points are
                                // stored separately in f_geozones_points and linked by geo_id.
                                z = "CREATE TABLE IF NOT EXISTS f_geozones (geo_id BIGINT(20) NOT NULL AUTO_INCREMENT, group_id BIGINT(20) NOT NULL DEFAULT '0', geo_name VARCHAR(150) NOT NULL DEFAULT '0', max_x DOUBLE NOT NULL DEFAULT '0', max_y DOUBLE NOT NULL DEFAULT '0', min_x DOUBLE NOT NULL DEFAULT '0', min_y DOUBLE NOT NULL DEFAULT '0',\tcompany_id BIGINT(20) NOT NULL DEFAULT '0', geo_type INT(11) NOT NULL DEFAULT '0', radius INT(11) NOT NULL DEFAULT '0', for_address TINYINT(1) NOT NULL DEFAULT '0', show_on_map TINYINT(1) NOT NULL DEFAULT '1', color VARCHAR(50) NOT NULL DEFAULT '', icon VARCHAR(50) NOT NULL DEFAULT '', sys_ident VARCHAR(255) NOT NULL DEFAULT '', geo_length DOUBLE NOT NULL DEFAULT '0', PRIMARY KEY (geo_id), INDEX company_id (company_id), INDEX show_on_map (show_on_map), INDEX for_address (for_address)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // Geozone groups form a tree through parent_id, with 0 as the
                                // default parent. Each group belongs to one company through
                                // company_id.
                                z = "CREATE TABLE IF NOT EXISTS f_geozones_group (group_name VARCHAR(150) NOT NULL DEFAULT '', group_id BIGINT(20) NOT NULL AUTO_INCREMENT, parent_id BIGINT(20) NOT NULL DEFAULT '0', company_id BIGINT(20) NOT NULL DEFAULT '0', PRIMARY KEY (group_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // Polygon points of a geozone, ordered by p_num and indexed by
                                // geo_id. There is no primary key, so the same point can be stored
                                // twice.
                                z = "CREATE TABLE IF NOT EXISTS f_geozones_points (p_lat DOUBLE NOT NULL DEFAULT '0', p_lon DOUBLE NOT NULL DEFAULT '0', p_num INT(11) NOT NULL DEFAULT '0', geo_id BIGINT(20) NOT NULL DEFAULT '0', INDEX geo_id (geo_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                #region логи для мульти-логина
                                // Statistics tables for the multi-login service. f_logs_ml_stats
                                // stores periodic load samples, and f_logs_terminals stores one
                                // row per terminal connection; both are indexed on time for range
                                // queries.
                                z = "CREATE TABLE IF NOT EXISTS f_logs_ml_stats (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT, time DATETIME NOT NULL, connected INT(10) UNSIGNED NOT NULL, pakets_per_min INT(10) UNSIGNED NOT NULL, avg_work_time FLOAT UNSIGNED NOT NULL, avg_ms_per_paket FLOAT UNSIGNED NOT NULL, avg_pakets_per_s FLOAT UNSIGNED NOT NULL, ml_db_query INT(10) UNSIGNED NOT NULL, ml_source_query INT(10) UNSIGNED NOT NULL, ml_cpu INT(10) UNSIGNED NOT NULL, ml_total_mem INT(10) UNSIGNED NOT NULL, ml_peak_mem INT(10) UNSIGNED NOT NULL, ml_paged_mem INT(10) UNSIGNED NOT NULL, `ml3_id` INT(11) UNSIGNED NOT NULL DEFAULT 0, PRIMARY KEY (uid), INDEX time (time)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                z = "CREATE TABLE IF NOT EXISTS f_logs_terminals (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT, time DATETIME NOT NULL, object_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0', imei TINYTEXT NOT NULL, protocol TINYTEXT NOT NULL, action_id INT(10) UNSIGNED NOT NULL DEFAULT '0', rem_addr TINYTEXT NOT NULL, con_time INT(10) UNSIGNED NOT NULL DEFAULT '0', num_pakets INT(10) UNSIGNED NOT NULL DEFAULT '0', num_sockets INT(10) UNSIGNED NOT NULL DEFAULT '0', num_bytes INT(10) UNSIGNED NOT NULL DEFAULT '0', PRIMARY KEY (uid), INDEX time (time)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                #endregion

                                #region логи для М2М-шлюзов
                                // Zone entry and exit records per sensor. The column name inout is
                                // quoted because INOUT is a reserved word in MySQL.
                                z = "CREATE TABLE IF NOT EXISTS f_sensor_zones (p_time DATETIME NULL DEFAULT NULL, sensor_id BIGINT(20) NULL DEFAULT NULL, `inout` INT(11) NULL DEFAULT NULL) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // The gateway mapping table is dropped before it is recreated. Any
                                // rows it held are discarded, and the new column set, including
                                // the unique index on nortalin_oid, replaces whatever layout
                                // existed before.
                                worker.DropTable("f_m_2_net");

                                z = "CREATE TABLE IF NOT EXISTS f_m_2_net (`fm2_oid` BIGINT(20) NULL DEFAULT NULL, `imei` TINYTEXT NULL, `proto` INT(11) NULL DEFAULT NULL, `start_uid` BIGINT(20) NULL DEFAULT 0, `last_uid` BIGINT(20) NULL DEFAULT 0, `end_uid` BIGINT(20) NULL DEFAULT 0, `nortalin_oid` BIGINT(20) UNSIGNED NULL DEFAULT NULL, `fms_id` INT(11) NULL DEFAULT NULL, UNIQUE INDEX `nortalin_oid` (`nortalin_oid`)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                #endregion

                                #region переделывание value-логины в id-шники и доп поля для уточнения
                                // The column changes in this region share one try block. The first
                                // exception skips all remaining changes in the block, is logged
                                // through AddError, and the step then continues with the next
                                // region.
                                try
                                {
                                    // The whole action log is loaded first. Rows are converted
                                    // only while the legacy text column action still exists, so
                                    // once the column is dropped further down, a rerun does
                                    // nothing here.
                                    DataTable dt = worker.SelectTable("f_users_actions_log", false);
                                    if (worker.GetFieldsInTable("f_users_actions_log").Contains("action"))
                                    {
                                        // SelectTable may return null, for example for an empty or
                                        // missing table. The loop is guarded so a null table means
                                        // no conversion.
                                        if (dt != null)
                                            for (int i = 0; i < dt.Rows.Count; i++)
                                            {
                                                // act_id starts at 0. Text that matches no case in
                                                // the switch keeps this 0, and the 0 is still
                                                // written to action_id.
                                                int act_id = 0;
                                                // Only rows whose action_id is empty are converted,
                                                // so rows that already carry a numeric id are left
                                                // untouched.
                                                if (String.IsNullOrEmpty(dt.Rows[i]["action_id"].ToString()))
                                                {
                                                    // Maps each legacy text label to its numeric action
                                                    // type id from the seed list above. Two wording
                                                    // variants for a changed user both map to 11.
                                                    switch (dt.Rows[i]["action"].ToString())
                                                    {
                                                        case "Компания создана": act_id = 1; break;
                                                        case "Компания изменена": act_id = 2; break;
                                                        case "Компания удалена": act_id = 3; break;
                                                        case "Пользовательское право создано": act_id = 4; break;
                                                        case "Пользовательское право изменено": act_id = 5; break;
                                                        case "Пользовательское право удалено": act_id = 6; break;
                                                        case "Группа пользователей создана": act_id = 7; break;
                                                        case "Группа пользователей изменена": act_id = 8; break;
                                                        case "Группа пользователей удалена": act_id = 9; break;
                                                        case "Пользователь создан": act_id = 10; break;
                                                        case "Данные пользователя изменены": act_id = 11; break;
                                                        case "Данные пользователя изменены (пароль не изменен)": act_id = 11; break;
                                                        case "Пользователь удален": act_id = 12; break;
                                                        case "Создан Объект": act_id = 13; break;
                                                        case "Изменен Объект": act_id = 14; break;
                                                        case "Объект удалён": act_id = 15; break;
                                                        case "Создана группа объектов": act_id = 16; break;
                                                        case "Изменена группа объектов": act_id = 17; break;
                                                        case "Удалена группа объектов": act_id = 18; break;
                                                        case "Создан датчик": act_id = 26; break;
                                                        case "Удалён датчик": act_id = 27; break;
                                                        case "Удалены ВСЕ датчики": act_id = 25; break;
                                                        case "Создание группы геозон": act_id = 19; break;
                                                        case "Редактирование группы геозон": act_id = 20; break;
                                                        case "Удаление группы геозон": act_id = 21; break;
                                                        case "Создание геозоны": act_id = 22; break;
                                                        case "Редактирование геозоны": act_id = 23; break;
                                                        case "Удаление геозоны": act_id = 24; break;
                                                    }
                                                    // The log row is found by its action_time, formatted
                                                    // through GetDateTime, together with what_action. If
                                                    // several rows share both values, they all receive
                                                    // the id of the row being processed.
                                                    worker.UpdateWhere("f_users_actions_log", "action_id", act_id.ToString(), String.Format("action_time={0} and what_action={1}", worker.GetDateTime(dt.Rows[i]["action_time"]), dt.Rows[i]["what_action"]));
                                                }
                                            }
                                    }
                                    // The column sensor_id in f_properties_depend is renamed to
                                    // sensor_type_id, the name used by the sensor type tables. It
                                    // is renamed only while the old name is still present.
                                    if (worker.GetFieldsInTable("f_properties_depend").Contains("sensor_id"))
                                        worker.AlterTableChange("f_properties_depend", "sensor_id", "sensor_type_id");
                                    // The text column is dropped only after the conversion above
                                    // has read it. If the order were reversed, the labels needed
                                    // for the mapping would already be gone.
                                    if (worker.GetFieldsInTable("f_users_actions_log").Contains("action"))
                                        worker.AlterTableDrop("f_users_actions_log", "action");

                                    // Each column add checks the current column list first, so a
                                    // rerun after a partial failure adds only what is still
                                    // missing. users_deleted is nullable with no default.
                                    if (!worker.GetFieldsInTable("f_users").Contains("users_deleted"))
                                        worker.AlterTableAdd("f_users", "users_deleted", SqlDbType.DateTime, true, "");
                                    // users_multilogin is not nullable and defaults to 1, so every
                                    // existing user gets the value 1.
                                    if (!worker.GetFieldsInTable("f_users").Contains("users_multilogin"))
                                        worker.AlterTableAdd("f_users", "users_multilogin", SqlDbType.TinyInt, false, "1");
                                    // The new dt_add column of f_o_i also gets its own index right
                                    // after it is created. Both calls happen only when the column
                                    // was missing.
                                    if (!worker.GetFieldsInTable("f_o_i").Contains("dt_add"))
                                    {
                                        worker.AlterTableAdd("f_o_i", "dt_add", SqlDbType.DateTime, true, "");
                                        worker.AlterTableIndex("f_o_i", "dt_add", false);// индексы
                                    }

                                    // Same rename as in f_properties_depend above, applied to
                                    // f_properties_types. It runs only while the old column name
                                    // is still present.
                                    if (worker.GetFieldsInTable("f_properties_types").Contains("sensor_id"))
                                        worker.AlterTableChange("f_properties_types", "sensor_id", "sensor_type_id");
                                    if (worker.GetFieldsInTable("f_properties_types").Contains("show"))
                                        worker.AlterTableChange("f_properties_types", "show", "show", "1");
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("CheckVersion 3.0.1, ChangeFields", ex);
                                }
                                #endregion
                                #region Обновление поля гпс магнитолы
                                try
                                {
                                    // Looks up the id of the sensor type whose system name is gps.
                                    // It then loads every sensor of that type; each of those
                                    // sensors belongs to one object through object_id.
                                    string sens_type_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=gps");
                                    DataTable sensors = worker.SelectTable("f_sensors", "sensor_type_id=" + sens_type_id, false);
                                    if (sensors != null)
                                    {
                                        foreach (DataRow dr in sensors.Rows)
                                        {
                                            string ooid = dr["object_id"].ToString();
                                            string ssid = dr["sensor_id"].ToString();
                                            // Each object has its own data table named f_d_ plus
                                            // the object id. The column probeg is renamed with the
                                            // sensor id appended, so object 12 with GPS sensor 40
                                            // gets f_d_12.probeg40.
                                            worker.AlterTableChange("f_d_" + ooid, "probeg", "probeg" + ssid);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("CheckVersion 3.0.1, gps", ex);
                                }
                                #endregion

                                // For every existing input link between sensor types, mandatory
                                // defaults to 1 and multiplicity defaults to 0.
                                if (!worker.GetFieldsInTable("f_sensors_types_in").Contains("mandatory"))
                                    worker.AlterTableAdd("f_sensors_types_in", "mandatory", SqlDbType.Bit, false, "1");
                                if (!worker.GetFieldsInTable("f_sensors_types_in").Contains("multiplicity"))
                                    worker.AlterTableAdd("f_sensors_types_in", "multiplicity", SqlDbType.Bit, false, "0");
                                // last_change is added through the AlterTableAdd overload that
                                // takes no nullable flag.
                                if (!worker.GetFieldsInTable("f_objects").Contains("last_change"))
                                    worker.AlterTableAdd("f_objects", "last_change", SqlDbType.DateTime, "");

                                // The version row is written at the end of each 3.0.x step. If a
                                // later step throws, the next call reads this value and resumes
                                // from the following step instead of repeating this one.
                                worker.UpdateWhere("f_server_properties", "value", "3.0.2", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.2");
                            }
                            #region обновленик с 3.0.2 на 3.0.3
                            // Step to 3.0.3. minor is not reassigned here, so for a database that
                            // entered at 3.0.1 the remaining 3.0.x blocks still run.
                            if (minor <= 2)
                            {
                                worker.Add("Started updating a system to version 3.0.3");
                                string z = "";
                                #region таблицы авторизации
                                // Session table keyed by a 36-character session id, with foreign
                                // keys to f_users and f_users_groups. The 3.0.11 step drops it and
                                // rebuilds it with a different column set and engine.
                                z = "CREATE TABLE IF NOT EXISTS f_sessions (session_id VARCHAR(36) NOT NULL,login VARCHAR(100) NOT NULL,user_id BIGINT(20) UNSIGNED NOT NULL,user_group_id BIGINT(20) UNSIGNED NOT NULL,time_conn DATETIME NOT NULL,time_request DATETIME NOT NULL,lang VARCHAR(10) NOT NULL,time_zone TINYINT(4) NOT NULL,host_IP VARCHAR(50) NOT NULL DEFAULT '',host_name VARCHAR(255) NOT NULL DEFAULT '',PRIMARY KEY (session_id),INDEX user_id (user_id),INDEX user_group_id (user_group_id),CONSTRAINT FK_f_sessions_f_users FOREIGN KEY (user_id) REFERENCES f_users (users_id),CONSTRAINT FK_f_sessions_f_users_groups FOREIGN KEY (user_group_id) REFERENCES f_users_groups (users_groups_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                #endregion

                                #region доп поля
                                try
                                {
                                    // sensor_units has to exist before the name and unit fill
                                    // further down in this step writes to it.
                                    if (!worker.GetFieldsInTable("f_sensors").Contains("sensor_units"))
                                        worker.AlterTableAdd("f_sensors", "sensor_units", SqlDbType.VarChar, true, "");
                                    if (!worker.GetFieldsInTable("f_objects").Contains("wss"))
                                        worker.AlterTableAdd("f_objects", "wss", SqlDbType.Text, true, "");
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("CheckVersion 3.0.2, ChangeFields", ex);
                                }
                                #endregion
                                #region Добавление адреса датчиков
                                try
                                {
                                    // The address sensor type may be absent. TryParse leaves
                                    // sensor_type_id_uint at 0 for null or non-numeric text, and 0
                                    // skips the whole region.
                                    string sensor_type_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=address");
                                    uint sensor_type_id_uint = 0;
                                    try { uint.TryParse(sensor_type_id, out sensor_type_id_uint); }
                                    catch { }
                                    if (sensor_type_id_uint != 0)
                                    {
                                        // A temporary BaseManager without a users manager backs an
                                        // ObjectsManager. The ObjectsManager is switched into web
                                        // mode with the chosen culture so its Objs collection can
                                        // be walked.
                                        BaseManager um = new BaseManager(worker, (UsersManager)null);
                                        ObjectsManager om = new ObjectsManager(um);
                                        om.SetWorkWeb(culture);
                                        foreach (var item in om.Objs)
                                        {
                                            // Objects that already have an address sensor are
                                            // skipped, so repeating the step does not create a
                                            // second one.
                                            var adr = item.sensorManager.getSensor("address");
                                            if (adr != null) continue;
                                            // Gets the input descriptions the address type needs
                                            // for this object. When the first input has candidate
                                            // sensors, the first candidate is selected and the
                                            // sensor is created on behalf of user_id. Objects with
                                            // no candidate are left without an address sensor.
                                            var inp = item.sensorManager.getINSensors(0, sensor_type_id_uint);
                                            if (inp.Count > 0)
                                                if (inp[0].InPosibleSensors.Count > 0)
                                                {
                                                    inp[0].SensorIn = inp[0].InPosibleSensors[0];
                                                    item.sensorManager.CreateSensor(user_id, sensor_type_id_uint, inp, null, "", true, culture);
                                                }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("CheckVersion 3.0.2, address", ex);
                                }
                                #endregion
                                #region Заполнение имён и единиц измерения
                                try
                                {

                                    // Joins sensor types to translation rows whose key equals the
                                    // type's system name, with translation type 2 and the worker's
                                    // current language. The ext column tells whether a row holds a
                                    // display name or units.
                                    DataTable tr = worker.SelectTable(new List<string>() { "f_sensors_types", "f_translate" }, new List<string>() { "f_sensors_types.sensor_type_id", "f_translate.ext", "f_translate.value" }, string.Format("f_sensors_types.sensor_sys_name=f_translate.key and f_translate.type={0} and f_translate.lang={1}", 2, worker.Language));
                                    Dictionary<string, string> names = new Dictionary<string, string>();
                                    Dictionary<string, string> units = new Dictionary<string, string>();
                                    // Only the first name and the first unit found for each type
                                    // id are kept; later rows for the same id are ignored.
                                    if (tr != null)
                                        foreach (DataRow r in tr.Rows)
                                        {
                                            string type_id = r["sensor_type_id"].ToString();
                                            string value = r["value"].ToString();

                                            if (r["ext"].ToString() == "name")
                                                if (!names.ContainsKey(type_id))
                                                    names.Add(type_id, value);
                                            if (r["ext"].ToString() == "units")
                                                if (!units.ContainsKey(type_id))
                                                    units.Add(type_id, value);
                                        }

                                    // Sensors with a null or empty name are filled from the two
                                    // dictionaries. A sensor is updated only when both a name and
                                    // a unit exist for its type; a type with a name but no unit
                                    // leaves the sensor unnamed.
                                    tr = worker.SelectTable("f_sensors", new List<string>() { "sensor_id", "sensor_type_id" }, "sensor_name is null or sensor_name=''");
                                    if (tr != null)
                                        foreach (DataRow dr in tr.Rows)
                                        {
                                            string type_id = dr["sensor_type_id"].ToString();
                                            string sensor_id = dr["sensor_id"].ToString();

                                            if (names.ContainsKey(type_id))
                                                if (units.ContainsKey(type_id))
                                                {
                                                    worker.UpdateWhere("f_sensors", new List<string>() { "sensor_name", "sensor_units" }, new List<string>() { names[type_id], units[type_id] }, "sensor_id=" + sensor_id);
                                                }
                                        }

                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("CheckVersion 3.0.2, address", ex);
                                }
                                #endregion
                                worker.FOIclear();

                                // SessionTime is inserted with value 5 only when no such key
                                // exists, so a value already set is kept on a rerun.
                                if (String.IsNullOrEmpty(worker.SelectField("f_server_properties", "key", "key=SessionTime")))
                                {
                                    worker.Insert("f_server_properties", new List<string>() { "key", "value" }, new List<string>() { "SessionTime", "5" });
                                }

                                // Marks the end of the 3.0.3 step in the version row, so a later
                                // failure resumes at the 3.0.4 step.
                                worker.UpdateWhere("f_server_properties", "value", "3.0.3", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.3");

                            }
                            #endregion
                            #region обновленик с 3.0.3 на 3.0.4
                            // Step to 3.0.4: event, recalculation, geozone control, alarm and
                            // schedule tables. Tables with foreign keys are created after the
                            // tables they reference, for example f_events before f_events_actions
                            // and f_events_sensors.
                            if (minor <= 3)
                            {
                                worker.Add("Started updating a system to version 3.0.4");
                                string z = "";
                                #region таблицы событий
                                // Events belong to a company through a foreign key to
                                // f_users_company. crit is a one-byte flag and message an optional
                                // text.
                                z = "CREATE TABLE IF NOT EXISTS f_events (event_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(100) NOT NULL,crit TINYINT(1) NOT NULL,message TEXT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,PRIMARY KEY (event_id),INDEX company_id (company_id),CONSTRAINT FK_f_events_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                // Actions of an event. The columns type and data are quoted with
                                // backticks, and every action row must reference an existing
                                // event.
                                z = "CREATE TABLE IF NOT EXISTS f_events_actions (events_actions_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,event_id BIGINT(20) UNSIGNED NOT NULL,`type` TINYINT(1) NOT NULL,`data` TEXT NULL,PRIMARY KEY (events_actions_id),INDEX FK_f_events_actions_f_events (event_id),CONSTRAINT FK_f_events_actions_f_events FOREIGN KEY (event_id) REFERENCES f_events (event_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                // Links an event to a sensor with a limit value and a ratio. Both
                                // ids are checked by foreign keys, so the sensor and the event
                                // must exist.
                                z = "CREATE TABLE IF NOT EXISTS f_events_sensors (events_sensors_id BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,event_id BIGINT(20) UNSIGNED NOT NULL,sensor_id BIGINT(20) UNSIGNED NOT NULL,lim DOUBLE NOT NULL,ratio TINYINT(4) NOT NULL,INDEX event_id (event_id),INDEX sensor_id (sensor_id),PRIMARY KEY (events_sensors_id),CONSTRAINT FK_f_events_sensors_f_events FOREIGN KEY (event_id) REFERENCES f_events (event_id),CONSTRAINT FK_f_events_sensors_f_sensors FOREIGN KEY (sensor_id) REFERENCES f_sensors (sensor_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                #endregion
                                #region таблицы пересчёта и ограничений
                                // Recalculation jobs per sensor, holding the requested range in
                                // dt_from and dt_to and the progress times in dt_start and
                                // dt_last.
                                z = "CREATE TABLE IF NOT EXISTS f_recalc (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,sensor_id BIGINT(20) UNSIGNED NOT NULL,worker VARCHAR(100) NOT NULL,dt_from DATETIME NOT NULL,dt_to DATETIME NOT NULL,dt_start DATETIME NOT NULL,dt_last DATETIME NOT NULL, PRIMARY KEY (uid), INDEX sensor_id (sensor_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                // Geozone control rules per company. Each rule references one
                                // event, and its object/zone pairs are stored in
                                // f_geozones_control_obj, created next.
                                z = "CREATE TABLE IF NOT EXISTS f_geozones_control (geozones_control_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(100) NOT NULL,`type` TINYINT(1) NOT NULL,event_id BIGINT(20) UNSIGNED NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,PRIMARY KEY (geozones_control_id),INDEX FK_f_geozones_control_f_events (event_id),INDEX company_id (company_id),CONSTRAINT FK_f_geozones_control_f_events FOREIGN KEY (event_id) REFERENCES f_events (event_id),CONSTRAINT FK_f_geozones_control_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_geozones_control_obj (geozones_control_obj_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,geozones_control_id BIGINT(20) UNSIGNED NOT NULL,geo_id BIGINT(20) NOT NULL,object_id BIGINT(20) UNSIGNED NOT NULL,PRIMARY KEY (geozones_control_obj_id),INDEX object_id (object_id),INDEX FK_f_geozones_control_obj_f_geozones_control (geozones_control_id),INDEX FK_f_geozones_control_obj_f_geozones (geo_id),CONSTRAINT FK_f_geozones_control_obj_f_geozones_control FOREIGN KEY (geozones_control_id) REFERENCES f_geozones_control (geozones_control_id),CONSTRAINT FK_f_geozones_control_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id),CONSTRAINT FK_f_geozones_control_obj_f_geozones FOREIGN KEY (geo_id) REFERENCES f_geozones (geo_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                #endregion
                                #region таблиица оповещений
                                // Alarm records. A combined index covers object, sensor and alarm
                                // type, with further indexes on start time, end time, event and
                                // g_time.
                                z = "CREATE TABLE IF NOT EXISTS f_alarms (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,atime DATETIME NOT NULL,ztime DATETIME NULL DEFAULT NULL,event_id BIGINT(20) UNSIGNED NOT NULL,atype TINYINT(2) UNSIGNED NOT NULL DEFAULT '0',sens_event_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',o_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',s_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',s_val DOUBLE NOT NULL DEFAULT '0',g_time DATETIME NOT NULL,need_window TINYINT(1) UNSIGNED NOT NULL DEFAULT '0',need_sound VARCHAR(30) NOT NULL DEFAULT '',PRIMARY KEY (uid),INDEX atype_o_id_s_id (o_id, s_id, atype),INDEX aend (atime),INDEX zend (ztime),INDEX event_id (event_id),INDEX g_time (g_time)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                // Keeps one row per o_uid with a priority that defaults to 5 and a
                                // p_time that defaults to a fixed past date.
                                z = "CREATE TABLE IF NOT EXISTS f_alarm_history (o_uid BIGINT(20) UNSIGNED NOT NULL,p_uid BIGINT(20) UNSIGNED NOT NULL DEFAULT '1',p_time DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',o_prior INT(4) UNSIGNED NULL DEFAULT '5',PRIMARY KEY (o_uid)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_logs_alarm_stats (atime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,al_id INT(10) UNSIGNED NOT NULL DEFAULT '1',pakets BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',work_time DOUBLE UNSIGNED NOT NULL DEFAULT '0',all_time DOUBLE UNSIGNED NOT NULL DEFAULT '0',alarms BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',work_load DOUBLE UNSIGNED NOT NULL DEFAULT '0',mem DOUBLE UNSIGNED NOT NULL DEFAULT '0',INDEX atime (atime)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                #endregion
                                #region таблица расписаний и смен
                                // The columns from and to are quoted because FROM and TO are
                                // reserved words in MySQL.
                                z = "CREATE TABLE IF NOT EXISTS f_schedules (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,company_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',sch_name TINYTEXT NULL,`from` DATETIME NULL DEFAULT NULL,`to` DATETIME NULL DEFAULT NULL,tz DOUBLE NOT NULL DEFAULT '0',spans TEXT NULL,excdays TEXT NULL,PRIMARY KEY (uid)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                // Each object row may point to one schedule and up to three shift
                                // schedules. All of them reference f_schedules.uid, so f_schedules
                                // must exist first.
                                z = "CREATE TABLE IF NOT EXISTS f_schedules_obj (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,object_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',schedule_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,shift1 BIGINT(20) UNSIGNED NULL DEFAULT NULL,shift2 BIGINT(20) UNSIGNED NULL DEFAULT NULL,shift3 BIGINT(20) UNSIGNED NULL DEFAULT NULL,PRIMARY KEY (uid),INDEX FK_f_schedules_obj_f_schedules_2 (shift1),INDEX FK_f_schedules_obj_f_schedules_3 (shift2),INDEX id_object (object_id),INDEX shift3 (shift3),INDEX FK_f_schedules_obj_f_schedules (schedule_id),CONSTRAINT FK_f_schedules_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id),CONSTRAINT FK_f_schedules_obj_f_schedules FOREIGN KEY (schedule_id) REFERENCES f_schedules (uid),CONSTRAINT FK_f_schedules_obj_f_schedules_2 FOREIGN KEY (shift1) REFERENCES f_schedules (uid),CONSTRAINT FK_f_schedules_obj_f_schedules_3 FOREIGN KEY (shift2) REFERENCES f_schedules (uid),CONSTRAINT FK_f_schedules_obj_f_schedules_4 FOREIGN KEY (shift3) REFERENCES f_schedules (uid)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                #endregion
                                #region доп поля
                                // Both columns are added as nullable with the literal default
                                // "NULL".
                                if (!worker.GetFieldsInTable("f_sensors_types").Contains("sensor_eventer"))
                                    worker.AlterTableAdd("f_sensors_types", "sensor_eventer", SqlDbType.TinyInt, true, "NULL");
                                if (!worker.GetFieldsInTable("f_users").Contains("users_settings"))
                                    worker.AlterTableAdd("f_users", "users_settings", SqlDbType.Text, true, "NULL");
                                if (!worker.GetFieldsInTable("f_users_permissions").Contains("users_permissions_company_id"))
                                    worker.AlterTableAdd("f_users_permissions", "users_permissions_company_id", SqlDbType.BigInt, false, "0");
                                // st is added with default 5, so every existing f_o_i row gets 5.
                                if (!worker.GetFieldsInTable("f_o_i").Contains("st"))
                                    worker.AlterTableAdd("f_o_i", "st", SqlDbType.Int, false, "5");
                                // Both session timestamps default to DateTime.MinValue as
                                // formatted by GetDateTime. f_sessions was created in the 3.0.3
                                // step, so it exists by this point.
                                if (!worker.GetFieldsInTable("f_sessions").Contains("moi_request"))
                                    worker.AlterTableAdd("f_sessions", "moi_request", SqlDbType.DateTime, false, worker.GetDateTime(DateTime.MinValue));
                                if (!worker.GetFieldsInTable("f_sessions").Contains("alarms_request"))
                                    worker.AlterTableAdd("f_sessions", "alarms_request", SqlDbType.DateTime, false, worker.GetDateTime(DateTime.MinValue));
                                #endregion
                                // Permission bases 3 and 4 are inserted only when a lookup by
                                // their id returns an empty value, which keeps reruns from adding
                                // duplicates.
                                if (String.IsNullOrEmpty(worker.SelectField("f_users_actions_base", "users_actions_base_id", "users_actions_base_id=" + 3)))
                                {
                                    worker.Insert("f_users_actions_base", new List<string>() { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                                        new List<string>() { "3", "Редактирование геозон", "Позволяет редактировать геозоны и контроль геозон" });
                                }
                                if (String.IsNullOrEmpty(worker.SelectField("f_users_actions_base", "users_actions_base_id", "users_actions_base_id=" + 4)))
                                {
                                    worker.Insert("f_users_actions_base", new List<string>() { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                                        new List<string>() { "4", "Редактирование событий", "Позволяет редактировать события и привязывать их к датчикам" });
                                }

                                // Renames one base by matching its old name. Once the name has
                                // changed, the condition matches nothing and a rerun has no
                                // effect.
                                worker.UpdateWhere("f_users_actions_base", "users_actions_base_name", "Доступ к интерфейсу администратора", "users_actions_base_name=Доступ к админке");

                                worker.UpdateWhere("f_server_properties", "value", "3.0.4", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.4");
                            }
                            #endregion
                            #region обновление с 3.0.4 на 3.0.5
                            // Step to 3.0.5: billing, object blocking, report sensor and zone-link
                            // tables, plus new columns.
                            if (minor <= 4)
                            {
                                worker.Add("Started updating a system to version 3.0.5");
                                string z = "";
                                #region таблицы биллинга
                                // f_accounts is created with balance fields only. Later steps add
                                // further columns, and the 3.0.7 step repeats the CREATE with the
                                // full column set for databases that reach it without this table.
                                z = "CREATE TABLE IF NOT EXISTS f_accounts (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,number VARCHAR(100) NOT NULL,descr VARCHAR(255) NULL,currency VARCHAR(100) NOT NULL,balance double not null default '0',fort double not null default '0',not_fort double not null default '0',PRIMARY KEY (uid)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                // Link table between accounts (aid) and companies (cid). It has no
                                // key or index, so a pair can appear more than once.
                                z = "CREATE TABLE IF NOT EXISTS f_account_companies (aid BIGINT(20) UNSIGNED NOT NULL,cid BIGINT(20) UNSIGNED NOT NULL) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // History of object blocking. reason, descr and us_id describe
                                // each change, with indexes on oid, b_time and blocked.
                                z = "CREATE TABLE IF NOT EXISTS f_objects_blocks (id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,oid BIGINT(20) UNSIGNED NOT NULL default '0',b_time datetime null default null, blocked tinyint(1) not null default '0', reason int(4) not null default 0, descr varchar(255) null default null, us_id BIGINT(20) UNSIGNED NOT NULL default '0', PRIMARY KEY (id),INDEX oid_idx (oid),INDEX btime_idx (b_time),INDEX blocked_idx (blocked)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // Payment history per account. It keeps the balance before each
                                // payment and the counts and costs at that moment, indexed by
                                // time, user and account.
                                z = "CREATE TABLE IF NOT EXISTS f_account_payments(uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,p_time DATETIME NOT NULL,payment DOUBLE NOT NULL DEFAULT '0',blnc_before DOUBLE NOT NULL DEFAULT '0',all_fort INT NOT NULL DEFAULT '0',all_notfort INT NOT NULL DEFAULT '0',fort INT NOT NULL DEFAULT '0',notfort INT NOT NULL DEFAULT '0',fort_cost DOUBLE NOT NULL DEFAULT '0',notfort_cost DOUBLE NOT NULL DEFAULT '0',description VARCHAR(255) NOT NULL DEFAULT '0',user_id BIGINT(20) NOT NULL DEFAULT '0',acc_id BIGINT(20) NOT NULL DEFAULT '0',PRIMARY KEY (uid),INDEX p_time_idx (p_time),INDEX user_id_idx (user_id),INDEX acc_id_idx (acc_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                z = "CREATE TABLE IF NOT EXISTS `f_report_sensors` (\t`uid` BIGINT UNSIGNED NULL AUTO_INCREMENT,\t`object_id` BIGINT UNSIGNED NULL DEFAULT '0',\t`report_sens_type` TINYTEXT NULL DEFAULT NULL,\t`sensor_id` BIGINT UNSIGNED NULL DEFAULT '0',\tPRIMARY KEY (`uid`),\tINDEX `object_id` (`object_id`)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // Object-to-zone pairs, indexed on (oid, zid) together. There is
                                // no primary key.
                                z = "CREATE TABLE IF NOT EXISTS f_z_i (oid BIGINT(20) NOT NULL,zid BIGINT(20) NOT NULL,INDEX oid_zid(oid, zid)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                #endregion
                                #region доп поля
                                if (!worker.GetFieldsInTable("f_objects").Contains("block_time"))
                                    worker.AlterTableAdd("f_objects", "block_time", SqlDbType.DateTime, true, "NULL");
                                if (!worker.GetFieldsInTable("f_objects").Contains("block_reason"))
                                    worker.AlterTableAdd("f_objects", "block_reason", SqlDbType.TinyInt, true, "NULL");
                                // From here on, AlterTableAdd is also called with a MySQL type
                                // written as text instead of an SqlDbType value.
                                if (!worker.GetFieldsInTable("f_protocols_sensors").Contains("opt"))
                                    worker.AlterTableAdd("f_protocols_sensors", "opt", "tinyint(1)", true, "0");
                                if (!worker.GetFieldsInTable("f_sensors_types").Contains("report_type"))
                                    worker.AlterTableAdd("f_sensors_types", "report_type", "tinytext", true, "NULL");
                                if (!worker.GetFieldsInTable("f_protocols").Contains("protocol_type"))
                                    worker.AlterTableAdd("f_protocols", "protocol_type", "tinytext", true, "NULL");
                                #endregion

                                // TryParse leaves actionId at 0 when the lookup returns null or
                                // non-numeric text. In that case the base with id 5 is inserted as
                                // well.
                                int actionId;
                                int.TryParse(worker.SelectField("f_users_actions_base", "users_actions_base_id", "users_actions_base_id=5", fmFunctionDB.Count), out actionId);
                                if (actionId <= 0)
                                {
                                    worker.Insert("f_users_actions_base", new List<string>() { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                                       new List<string>() { "5", "Редактирование компаний", "Позволяет редактировать компании (нужно в первую очередь дилерам)" });
                                }

                                worker.UpdateWhere("f_server_properties", "value", "3.0.5", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.5");
                            }
                            #endregion
                            #region обновленик до 3.0.6
                            // Step to 3.0.6: send task queue and history, extra account and
                            // payment columns, and a company link for sessions.
                            if (minor <= 5)
                            {
                                worker.Add("Started updating a system to version 3.0.6");
                                // Queue of pending send tasks. f_send_task_history, created next,
                                // stores worked tasks with their result and an is_error flag.
                                string z = "CREATE TABLE IF NOT EXISTS f_send_task (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,create_time DATETIME NOT NULL,task_type INT(4) UNSIGNED NOT NULL,addresses VARCHAR(500) NOT NULL,files VARCHAR(500) NULL DEFAULT NULL,task_source VARCHAR(500) NULL DEFAULT NULL,caption VARCHAR(500) NOT NULL,message VARCHAR(500) NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,event_id BIGINT(20) UNSIGNED NOT NULL,object_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',PRIMARY KEY (uid),INDEX task_type_idx(task_type)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_send_task_history(uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,create_time DATETIME NOT NULL,worked_time DATETIME NOT NULL,task_type INT(4) UNSIGNED NOT NULL,addresses VARCHAR(500) NOT NULL,files VARCHAR(500) NULL DEFAULT NULL,task_source VARCHAR(150) NULL DEFAULT NULL,caption VARCHAR(500) NOT NULL,message VARCHAR(500) NOT NULL,result VARCHAR(500) NOT NULL,company_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,event_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,object_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',is_error TINYINT(1) NOT NULL DEFAULT '0',PRIMARY KEY (uid),\tINDEX task_type_idx(task_type),\tINDEX create_time_idx (create_time),INDEX worked_time_idx (worked_time)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // Each account column is added with its own default, for example
                                // max_sms_cnt 100 and notif_days 3, so existing accounts receive
                                // those values.
                                if (!worker.GetFieldsInTable("f_accounts").Contains("sms_cost"))
                                    worker.AlterTableAdd("f_accounts", "sms_cost", SqlDbType.Float, false, "0");
                                if (!worker.GetFieldsInTable("f_accounts").Contains("block_obj"))
                                    worker.AlterTableAdd("f_accounts", "block_obj", "tinyint(1)", false, "0");
                                if(!worker.GetFieldsInTable("f_accounts").Contains("block_users"))
                                    worker.AlterTableAdd("f_accounts", "block_users", "tinyint(1)", false, "1");
                                if (!worker.GetFieldsInTable("f_accounts").Contains("max_sms_cnt"))
                                    worker.AlterTableAdd("f_accounts", "max_sms_cnt", "int", false, "100");
                                if (!worker.GetFieldsInTable("f_accounts").Contains("notif_days"))
                                    worker.AlterTableAdd("f_accounts", "notif_days", "int", false, "3");

                                if (!worker.GetFieldsInTable("f_account_payments").Contains("sms_cost"))
                                    worker.AlterTableAdd("f_account_payments", "sms_cost", SqlDbType.Float, false, "0");
                                if (!worker.GetFieldsInTable("f_account_payments").Contains("sms_count"))
                                    worker.AlterTableAdd("f_account_payments", "sms_count", SqlDbType.Int, false, "0");

                                // The combined (sensor_id, p_time) index on f_sensor_stops is
                                // added only when no index of that name is listed yet.
                                if (!worker.GetIndexesInTable("f_sensor_stops").Contains("sensor_id_p_time"))
                                    worker.AlterTableIndex("f_sensor_stops", new List<string>() { "sensor_id", "p_time" }, false);

                                // Every session row is removed first, so the new column, index and
                                // foreign key below are added to an empty table.
                                worker.Delete("f_sessions");
                                if (!worker.GetFieldsInTable("f_sessions").Contains("current_company"))
                                    worker.AlterTableAdd("f_sessions", "current_company", "bigint unsigned", true, "0");
                                if (!worker.GetIndexesInTable("f_sessions").Contains("current_company"))
                                    worker.AlterTableIndex("f_sessions", "current_company", false);
                                // The foreign key from current_company to f_users_company is added
                                // only when a key with that name is not listed yet.
                                if (!worker.GetKeysInTable("f_sessions").Contains("FK_f_sessions_f_users_company"))
                                    worker.AlterTableForeignKey("f_sessions", "current_company", "f_users_company", "users_company_id");

                                worker.UpdateWhere("f_server_properties", "value", "3.0.6", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.6");
                            } 
                            #endregion
                            #region обновление до 3.0.7
                            // Step to 3.0.7: route, report statistics and speed limit tables, plus
                            // more account, sensor and gateway columns.
                            if (minor <= 6)
                            {
                                worker.Add("Started updating a system to version 3.0.7");
                                // Routes belong to a company. Their points, created next, each
                                // reference one geozone, and a route can be assigned to objects
                                // through f_routes_obj.
                                string z = "CREATE TABLE IF NOT EXISTS f_routes (route_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name TINYTEXT NOT NULL,company_id BIGINT UNSIGNED NOT NULL,PRIMARY KEY (route_id),INDEX company_id (company_id),CONSTRAINT FK_f_routes_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_routes_points (point_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,route_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',geo_id BIGINT(20) NOT NULL DEFAULT '0',PRIMARY KEY (point_id),INDEX route_id_geo_id (route_id, geo_id),INDEX FK_f_routes_points_f_geozones (geo_id),CONSTRAINT FK_f_routes_points_f_geozones FOREIGN KEY (geo_id) REFERENCES f_geozones (geo_id),CONSTRAINT FK_f_routes_points_f_routes FOREIGN KEY (route_id) REFERENCES f_routes (route_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_routes_obj (routes_obj_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,route_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',PRIMARY KEY (routes_obj_id),INDEX FK_f_routes_obj_f_routes (route_id),INDEX FK_f_routes_obj_f_objects (object_id),CONSTRAINT FK_f_routes_obj_f_routes FOREIGN KEY (route_id) REFERENCES f_routes (route_id),CONSTRAINT FK_f_routes_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_logs_report_stats(uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,srv_start DATETIME NULL DEFAULT NULL,srv_stop DATETIME NULL DEFAULT NULL,period_start DATETIME NULL DEFAULT NULL,period_stop DATETIME NULL DEFAULT NULL,obj_cnt INT(10) UNSIGNED NOT NULL DEFAULT '0',rep_type VARCHAR(50) NOT NULL DEFAULT '',user_uid BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',PRIMARY KEY (uid)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // Speed limit rules per company, each tied to an event. The rule
                                // applies everywhere or only inside geozones listed in
                                // f_speed_limit_geo.
                                z = "CREATE TABLE IF NOT EXISTS f_speed_limit (speed_limit_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL DEFAULT '',max_speed INT(3) UNSIGNED NOT NULL DEFAULT '0',event_id BIGINT(20) UNSIGNED NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,everywhere TINYINT(1) NOT NULL DEFAULT '0',PRIMARY KEY (speed_limit_id),INDEX FK__f_events (event_id),INDEX FK__f_users_company (company_id),CONSTRAINT FK__f_events FOREIGN KEY (event_id) REFERENCES f_events (event_id),CONSTRAINT FK__f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_speed_limit_obj (speed_limit_obj_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,speed_limit_id BIGINT(20) UNSIGNED NOT NULL,object_id BIGINT(20) UNSIGNED NOT NULL,PRIMARY KEY (speed_limit_obj_id),INDEX FK_f_speed_limit_obj_f_speed_limit (speed_limit_id),INDEX FK_f_speed_limit_obj_f_objects (object_id),CONSTRAINT FK_f_speed_limit_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id),CONSTRAINT FK_f_speed_limit_obj_f_speed_limit FOREIGN KEY (speed_limit_id) REFERENCES f_speed_limit (speed_limit_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_speed_limit_geo (speed_limit_geo_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,speed_limit_id BIGINT(20) UNSIGNED NOT NULL,geo_id BIGINT(20) NOT NULL,PRIMARY KEY (speed_limit_geo_id),INDEX FK__f_speed_limit (speed_limit_id),INDEX FK__f_geozones (geo_id),CONSTRAINT FK__f_speed_limit_2 FOREIGN KEY (speed_limit_id) REFERENCES f_speed_limit (speed_limit_id),CONSTRAINT FK__f_geozones_2 FOREIGN KEY (geo_id) REFERENCES f_geozones (geo_id)) CHARACTER SET=utf8";
                                worker.Execute(z);


                                // Takes effect only when f_accounts is missing. Otherwise the
                                // table from the 3.0.5 step stays, and email_addr is added
                                // separately just below.
                                z = "CREATE TABLE IF NOT EXISTS f_accounts (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,number VARCHAR(100) NOT NULL,descr VARCHAR(255) NULL,currency VARCHAR(100) NOT NULL,balance double not null default '0',fort double not null default '0',not_fort double not null default '0',sms_cost float not null default '0',block_obj TINYINT(1) NOT NULL DEFAULT '0',block_users TINYINT(1) NOT NULL DEFAULT '1',max_sms_cnt INT NOT NULL DEFAULT '100',notif_days INT NOT NULL DEFAULT '3',email_addr tinytext NOT NULL, PRIMARY KEY (uid)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                if (!worker.GetFieldsInTable("f_sensors").Contains("icon"))
                                    worker.AlterTableAdd("f_sensors", "icon", "tinytext", true, "NULL");
                                if (!worker.GetFieldsInTable("f_accounts").Contains("email_addr"))
                                    worker.AlterTableAdd("f_accounts", "email_addr", "tinytext", true, "NULL");

                                // The gateway table recreated in the 3.0.2 step already has
                                // fms_id. The check matters only for tables without it, and the
                                // 3.0.8 step repeats the same check with an unsigned type.
                                if (!worker.GetFieldsInTable("f_m_2_net").Contains("fms_id"))
                                    worker.AlterTableAdd("f_m_2_net", "fms_id", "int", false, "0");

                                // Same pattern as the 3.0.5 step. Base 6 is inserted when the
                                // lookup converts to zero or less.
                                int actionId;
                                int.TryParse(worker.SelectField("f_users_actions_base", "users_actions_base_id", "users_actions_base_id=6", fmFunctionDB.Count), out actionId);
                                if (actionId <= 0)
                                {
                                    worker.Insert("f_users_actions_base", new List<string>() { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                                       new List<string>() { "6", "Редактирование ограничений скорости", "Позволяет редактировать ограничения скорости" });
                                }

                                worker.UpdateWhere("f_server_properties", "value", "3.0.7", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.7");
                            } 
                            #endregion
                            #region обновление до 3.0.8
                            // Step to 3.0.8: gateway server and maintenance tables, removal of
                            // translation tables, resource keys in place of display text, and
                            // sensor type cleanup.
                            if (minor <= 7)
                            {
                                worker.Add("Started updating a system to version 3.0.8");
                                // Gateway server connection records. fms_id is the key that
                                // f_m_2_net.fms_id and f_logs_ml_stats.ml3_id-style columns refer
                                // to by number, without foreign keys.
                                string z = "CREATE TABLE IF NOT EXISTS `f_m_2_servers` (`fms_id` INT(10) UNSIGNED NOT NULL AUTO_INCREMENT,`fms_name` TINYTEXT,`fms_ip` TINYTEXT,`fms_db_port` TINYTEXT,`fms_db_name` TINYTEXT,`fms_db_user` TINYTEXT,\t`fms_db_pass` TINYTEXT, PRIMARY KEY (fms_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_maintenance (maintenance_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,number INT(10) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NOT NULL,date DATE NOT NULL,mileage INT(10) UNSIGNED NOT NULL DEFAULT '0',\tdescription TEXT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,PRIMARY KEY (maintenance_id),INDEX FK_f_maintenance_f_objects (object_id),INDEX FK_f_maintenance_f_users_company (company_id),CONSTRAINT FK_f_maintenance_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id),CONSTRAINT FK_f_maintenance_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // Both translation tables are dropped. Names written below are
                                // resource keys such as ActionsBaseTree instead of stored text.
                                worker.DropTable("f_languages");
                                worker.DropTable("f_translate");

                                if (!worker.GetFieldsInTable("f_m_2_net").Contains("fms_id"))
                                    worker.AlterTableAdd("f_m_2_net", "fms_id", "int unsigned", false, "0");

                                if (!worker.GetFieldsInTable("f_logs_ml_stats").Contains("ml3_id"))
                                    worker.AlterTableAdd("f_logs_ml_stats", "ml3_id", "int unsigned", false, "0");

                                if (!worker.GetFieldsInTable("f_events").Contains("show_window"))
                                    worker.AlterTableAdd("f_events", "show_window", "tinyint(1)", false, "0");
                                if (!worker.GetFieldsInTable("f_events").Contains("sound_file"))
                                    worker.AlterTableAdd("f_events", "sound_file", "varchar(255)", true, "");

                                if (!worker.GetFieldsInTable("f_users").Contains("billing_ban"))
                                    worker.AlterTableAdd("f_users", "billing_ban", "tinyint(1)", false, "0");

                                // Bases 1 to 5 get a resource key and a description key in place
                                // of their stored text. Base 6 is merged into base 4 below.
                                worker.UpdateWhere("f_users_actions_base", new List<string>() { "users_actions_base_name", "users_actions_base_descr" }, new List<string>() { "ActionsBaseTree", "ActionsBaseTreeDescr" }, "users_actions_base_id=1");
                                worker.UpdateWhere("f_users_actions_base", new List<string>() { "users_actions_base_name", "users_actions_base_descr" }, new List<string>() { "ActionsBaseAdmin", "ActionsBaseAdminDescr" }, "users_actions_base_id=2");
                                worker.UpdateWhere("f_users_actions_base", new List<string>() { "users_actions_base_name", "users_actions_base_descr" }, new List<string>() { "ActionsBaseGeozones", "ActionsBaseGeozonesDescr" }, "users_actions_base_id=3");
                                worker.UpdateWhere("f_users_actions_base", new List<string>() { "users_actions_base_name", "users_actions_base_descr" }, new List<string>() { "ActionsBaseReferences", "ActionsBaseReferencesDescr" }, "users_actions_base_id=4");
                                worker.UpdateWhere("f_users_actions_base", new List<string>() { "users_actions_base_name", "users_actions_base_descr" }, new List<string>() { "ActionsBaseCompany", "ActionsBaseCompanyDescr" }, "users_actions_base_id=5");

                                // Collects the permission ids linked to base 4 or 6 before their
                                // actions are deleted, so they can be saved again under one base.
                                List<string> list = worker.SelectList("f_users_actions", "users_permissions_id", "users_actions_base_id=4 or users_actions_base_id=6", true);
                                fmActionsClass.DeleteByBaseId(worker, 4);
                                fmActionsClass.DeleteByBaseId(worker, 6);
                                for (int i = 0; i < list.Count; i++)
                                {
                                    // One action with base 4 is saved for each collected
                                    // permission id. A permission that had base 6 therefore ends
                                    // up with base 4.
                                    fmActionsClass p = new fmActionsClass(Convert.ToUInt64(list[i]), 4);
                                    p.Save(worker);
                                }

                                // With no actions left pointing at it, the base with id 6 itself
                                // is deleted.
                                fmActionsBaseClass.Delete(worker, 6);

                                // Action type names 1 to 27 are replaced by resource keys with the
                                // same ids, so log rows keep their numeric references.
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "CreatedCompany", "users_actions_type_id=1");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "UpdatedCompany", "users_actions_type_id=2");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "DeletedCompany", "users_actions_type_id=3");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "CreatedPermission", "users_actions_type_id=4");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "UpdatedPermission", "users_actions_type_id=5");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "DeletedPermission", "users_actions_type_id=6");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "CreatedUsersGroup", "users_actions_type_id=7");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "UpdatedUsersGroup", "users_actions_type_id=8");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "DeletedUsersGroup", "users_actions_type_id=9");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "CreatedUser", "users_actions_type_id=10");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "UpdatedUser", "users_actions_type_id=11");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "DeletedUser", "users_actions_type_id=12");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "CreatedObject", "users_actions_type_id=13");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "UpdatedObject", "users_actions_type_id=14");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "DeletedObject", "users_actions_type_id=15");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "CreatedObjectsGroup", "users_actions_type_id=16");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "UpdatedObjectsGroup", "users_actions_type_id=17");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "DeletedObjectsGroup", "users_actions_type_id=18");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "CreatedGeozoneGroup", "users_actions_type_id=19");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "UpdatedGeozoneGroup", "users_actions_type_id=20");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "DeletedGeozoneGroup", "users_actions_type_id=21");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "CreatedGeozone", "users_actions_type_id=22");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "UpdatedGeozone", "users_actions_type_id=23");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "DeletedGeozone", "users_actions_type_id=24");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "DeletedSensorsAll", "users_actions_type_id=25");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "CreatedSensor", "users_actions_type_id=26");
                                worker.UpdateWhere("f_users_actions_type", "users_actions_type_name", "DeletedSensor", "users_actions_type_id=27");
                                // Types 28 to 50 are added through InsertOrUpdate, which either
                                // inserts the id or overwrites its name. Repeating the step
                                // therefore causes no duplicates.
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "28", "UpdatedSensor" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "29", "CreatedEvent" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "30", "UpdatedEvent" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "31", "DeletedEvent" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "32", "CreatedGeozonesControl" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "33", "UpdatedGeozonesControl" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "34", "DeletedGeozonesControl" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "35", "CreatedSchedule" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "36", "UpdatedSchedule" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "37", "DeletedSchedule" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "38", "CreatedAccount" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "39", "UpdatedAccount" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "40", "BillingUserBlocked" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "41", "BillingUserUnBlocked" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "42", "CreatedRoute" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "43", "UpdatedRoute" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "44", "DeletedRoute" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "45", "CreatedSpeedLimit" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "46", "UpdatedSpeedLimit" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "47", "DeletedSpeedLimit" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "48", "CreatedMaintenance" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "49", "DeletedMaintenance" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "50", "UpdatedMaintenance" });

                                try
                                {
                                    // Looks up the type ids for the system names sumdutlls, dutlls
                                    // and lls. Only sumdutlls and lls are used in this block.
                                    string day_conf_type_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=sumdutlls");
                                    string therm_type_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=dutlls");
                                    string lls_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=lls");

                                    // For each sensor of the sumdutlls type, finds the sensors it
                                    // takes as input that are of the lls type.
                                    DataTable cfgs = worker.SelectTable("f_sensors", "sensor_type_id=" + day_conf_type_id, false);
                                    if (cfgs != null)
                                        foreach (DataRow cfg in cfgs.Rows)
                                        {
                                            string cfg_id = cfg["sensor_id"].ToString();
                                            DataTable sens = worker.SelectTable(new List<string>() { "f_sensors", "f_sensors_in" }, new List<string>() { "f_sensors.sensor_id" }, "f_sensors_in.sensor_id=" + cfg_id + " and f_sensors.sensor_id=f_sensors_in.sensor_in and f_sensors.sensor_type_id=" + lls_id);
                                            if (sens != null)
                                                foreach (DataRow senss in sens.Rows)
                                                {
                                                    // Removes each such input link, so those sensors no
                                                    // longer feed into the sumdutlls sensor.
                                                    worker.Delete("f_sensors_in", "sensor_id=" + cfg_id + " and sensor_in=" + senss["sensor_id"].ToString());
                                                }
                                        }
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("правка sumdutlls", ex);
                                }

                                // The two ids are declared outside the try so the lookups and the
                                // delete share one guarded block. Any failure is ignored.
                                string day_type_id;
                                string lls_type_id;
                                try
                                {
                                    day_type_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=sumdutlls");
                                    lls_type_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=lls");
                                    // Removes the type-level rule that lets the sumdutlls type
                                    // take the lls type as an input.
                                    worker.Delete("f_sensors_types_in", "sensor_type_id=" + day_type_id + " and sensor_type_in=" + lls_type_id);
                                }
                                catch { }

                                // message in f_logs becomes Text, and host_name in f_sessions
                                // becomes VarChar(255). Each change runs only when the column is
                                // present.
                                if (worker.GetFieldsInTable("f_logs").Contains("message"))
                                    worker.AlterTableChange("f_logs", "message", "message", SqlDbType.Text);
                                if (worker.GetFieldsInTable("f_sessions").Contains("host_name"))
                                    worker.AlterTableChange("f_sessions", "host_name", SqlDbType.VarChar, 255);

                                worker.UpdateWhere("f_server_properties", "value", "3.0.8", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.8");
                            }
                            #endregion
                            #region обновление до 3.0.9
                            // Step to 3.0.9: retransmission, agriculture, cell station, trailer
                            // and unknown-packet tables, more action types, and account type
                            // marking.
                            if (minor <= 8)
                            {
                                worker.Add("Started updating a system to version 3.0.9");
                                // Retransmission targets per company. f_transfer_objects, created
                                // next, records the last point sent for each object identifier.
                                string z = "CREATE TABLE IF NOT EXISTS f_transfer_servers (server_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL,proto TINYINT(1) NOT NULL,url VARCHAR(255) NOT NULL,login VARCHAR(50) NOT NULL,password VARCHAR(50) NOT NULL,proxy VARCHAR(50) NOT NULL DEFAULT '',proxy_login VARCHAR(50) NOT NULL DEFAULT '',proxy_password VARCHAR(50) NOT NULL DEFAULT '',last_change DATETIME NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,PRIMARY KEY (server_id),INDEX FK_f_transfer_servers_f_users_company (company_id),CONSTRAINT FK_f_transfer_servers_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_transfer_objects (server_id BIGINT(20) UNSIGNED NOT NULL,object_ident VARCHAR(100) NOT NULL,last_point BIGINT(20) UNSIGNED NOT NULL,last_send_time DATETIME NULL DEFAULT NULL,INDEX FK_f_transfer_objects_f_transfer_servers (server_id),CONSTRAINT FK_f_transfer_objects_f_transfer_servers FOREIGN KEY (server_id) REFERENCES f_transfer_servers (server_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // Agriculture records per company. They are linked to geozones
                                // through f_agriculture_geo.
                                z = "CREATE TABLE IF NOT EXISTS f_agriculture (agriculture_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(100) NOT NULL,color VARCHAR(100) NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,PRIMARY KEY (agriculture_id),INDEX FK_f_agriculture_f_users_company (company_id),CONSTRAINT FK_f_agriculture_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_agriculture_geo (agriculture_id BIGINT(20) UNSIGNED NOT NULL,geo_id BIGINT(20) NOT NULL,INDEX FK_f_agriculture_geo_f_agriculture (agriculture_id),INDEX FK_f_agriculture_geo_f_geozones (geo_id),CONSTRAINT FK_f_agriculture_geo_f_agriculture FOREIGN KEY (agriculture_id) REFERENCES f_agriculture (agriculture_id),CONSTRAINT FK_f_agriculture_geo_f_geozones FOREIGN KEY (geo_id) REFERENCES f_geozones (geo_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                #region Логи gms-шлюза
                                // Cell station positions, looked up by the combined mcc, mnc, lac
                                // and cellid index.
                                z = "CREATE TABLE IF NOT EXISTS f_gms_station (uid BIGINT NOT NULL AUTO_INCREMENT,mcc INT NOT NULL DEFAULT '0',mnc INT NOT NULL DEFAULT '0',lac INT NOT NULL DEFAULT '0',cellid INT NOT NULL DEFAULT '0',radius INT NOT NULL DEFAULT '0',lat DOUBLE NOT NULL DEFAULT '0',lon DOUBLE NOT NULL DEFAULT '0',create_time TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP, PRIMARY KEY (uid),INDEX mcc_mnc_lac_cellid (mcc, mnc, lac, cellid)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                #endregion
                                // One row per object and day, kept unique by the (oid, day) index.
                                z = "CREATE TABLE IF NOT EXISTS f_bb (oid BIGINT(20) UNSIGNED NOT NULL, day DATETIME NOT NULL,\tbb TINYINT(3) UNSIGNED NULL DEFAULT NULL, UNIQUE INDEX oid_day (oid, day)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                // Packets from unknown senders, stored with their text and a
                                // timestamp set by the database.
                                z = "CREATE TABLE IF NOT EXISTS f_d_unknown(id BIGINT(20) NOT NULL AUTO_INCREMENT,oid VARCHAR(50) NULL DEFAULT '0',paket TEXT NULL DEFAULT NULL,s_time TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP,PRIMARY KEY (id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // Trailers per company, with an RFID value and a width. norma_fuel
                                // and cost are already in this definition; the 3.7.4 and 3.8.1
                                // steps add them only when they are missing.
                                z = "CREATE TABLE IF NOT EXISTS f_trailers (trailer_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL,width DOUBLE NOT NULL DEFAULT '0',rfid BIGINT(16) UNSIGNED NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,norma_fuel DOUBLE NOT NULL DEFAULT '0',cost DOUBLE NOT NULL DEFAULT '0',PRIMARY KEY (trailer_id),INDEX FK_f_trailers_f_users_company (company_id),CONSTRAINT FK_f_trailers_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_trailers_obj (trailer_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,date DATETIME NULL DEFAULT NULL,INDEX FK_f_trailers_obj_f_objects (object_id),INDEX FK_f_trailers_obj_f_trailers (trailer_id),CONSTRAINT FK_f_trailers_obj_f_trailers FOREIGN KEY (trailer_id) REFERENCES f_trailers (trailer_id),CONSTRAINT FK_f_trailers_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // acc_type is added with default 1. Accounts with several
                                // companies are switched to 2 below.
                                if (!worker.GetFieldsInTable("f_accounts").Contains("acc_type"))
                                    worker.AlterTableAdd("f_accounts", "acc_type", "int", false, "1");

                                if (!worker.GetFieldsInTable("f_logs_terminals").Contains("ml3_id"))
                                    worker.AlterTableAdd("f_logs_terminals", "ml3_id", "int unsigned", false, "0"); 
                                
                                // Action types 51 to 60 are added or renamed.
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "51", "CreatedAgriculture" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "52", "UpdatedAgriculture" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "53", "DeletedAgriculture" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "54", "CreatedRetranslation" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "55", "UpdatedRetranslation" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "56", "DeletedRetranslation" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "57", "CreatedTrailer" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "58", "UpdatedTrailer" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "59", "DeletedTrailer" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "60", "NoAction" });

                                // Permission names are matched by their old stored text and
                                // replaced by resource keys. After the first run they no longer
                                // match.
                                worker.UpdateWhere("f_users_permissions", "users_permissions_name", "PermisAdmin", "users_permissions_name=Администратор сервера");
                                worker.UpdateWhere("f_users_permissions", "users_permissions_name", "PermisUserExp", "users_permissions_name=Опытный пользователь");
                                worker.UpdateWhere("f_users_permissions", "users_permissions_name", "PermisOperator", "users_permissions_name=Оператор");
                                worker.UpdateWhere("f_users_permissions", "users_permissions_name", "PermisDealer", "users_permissions_name=Дилер");
                                worker.UpdateWhere("f_users_permissions", "users_permissions_name", "PermisAdminCompany", "users_permissions_name=Администратор компании");

                                // Accounts linked to more than one company are marked with
                                // acc_type 2. All others keep the default 1 added above.
                                var accounts = NORTALIN.Billing.fmAccount.getAllAccounts(worker, false);
                                if (accounts != null)
                                    foreach (var acc in accounts)
                                    {
                                        if (acc.compUids.Count > 1)
                                            worker.UpdateWhere("f_accounts", "acc_type", "2", "uid=" + acc.Uid);
                                    }

                                // One protocol record, found by its exact name, is given a longer
                                // name; when it is absent nothing changes. The 3.3.1 step later
                                // renames it again by that longer name.
                                string reg_protoid = worker.SelectField("f_protocols", "protocol_id", "protocol_name=Гранит Навигатор");
                                if(!String.IsNullOrEmpty(reg_protoid))
                                { 
                                    worker.UpdateWhere("f_protocols", new List<string>() { "protocol_name" }, new List<string>() { "Гранит Навигатор - 02-04" }, "protocol_id=" + reg_protoid);
                                }


                                worker.UpdateWhere("f_server_properties", "value", "3.0.9", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.9");
                            }
                            #endregion
                            #region обновление до 3.0.10
                            // Step to 3.0.10: command messages, drivers, a primary key for trailer
                            // links, the command base, and removal of one sensor type.
                            if (minor <= 9)
                            {
                                worker.Add("Started updating a system to version 3.0.10");
                                // Commands sent to objects. Each row references an object through
                                // a foreign key and stores creation time, delivery time and
                                // channel.
                                string z = "CREATE TABLE IF NOT EXISTS f_command_msg (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,object_id BIGINT(20) UNSIGNED NOT NULL,date_create DATETIME NOT NULL,date_io DATETIME NULL DEFAULT NULL,`type` TINYINT(1) UNSIGNED NOT NULL,user_id BIGINT(20) UNSIGNED NOT NULL,message TEXT NOT NULL,channel TINYINT(1) UNSIGNED NOT NULL,PRIMARY KEY (uid),INDEX FK__f_objects (object_id),CONSTRAINT FK__f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                // Driver records per company. Every field except name and company
                                // is optional.
                                z = "CREATE TABLE IF NOT EXISTS f_drivers (driver_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(100) NOT NULL DEFAULT '0',company_id BIGINT(20) UNSIGNED NOT NULL,birthday DATE NULL DEFAULT NULL,rfid VARCHAR(50) NULL DEFAULT NULL,tel_number VARCHAR(25) NULL DEFAULT NULL,tel_number_other VARCHAR(25) NULL DEFAULT NULL,passport VARCHAR(255) NULL DEFAULT NULL,address VARCHAR(255) NULL DEFAULT NULL,position VARCHAR(100) NULL DEFAULT NULL,brigade VARCHAR(100) NULL DEFAULT NULL,empl_code VARCHAR(50) NULL DEFAULT NULL,driver_license VARCHAR(20) NULL DEFAULT NULL,grade VARCHAR(50) NULL DEFAULT NULL,category VARCHAR(20) NULL DEFAULT NULL,photo VARCHAR(255) NULL DEFAULT NULL,PRIMARY KEY (driver_id),INDEX FK_f_drivers_f_users_company (company_id),CONSTRAINT FK_f_drivers_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                if (!worker.GetFieldsInTable("f_protocols_sensors").Contains("extname"))
                                    worker.AlterTableAdd("f_protocols_sensors", "extname", "tinytext", true, "");

                                //бага для обновлений БД 3.0.0.0 - 3.0.0.7
                                if (!worker.GetFieldsInTable("f_trailers_obj").Contains("uid"))
                                {
                                    // For trailer link tables that lack it, uid is added as the
                                    // first column and then made the primary key.
                                    worker.AlterTableAdd("f_trailers_obj", "uid", "BIGINT(20) UNSIGNED NOT NULL DEFAULT '0' FIRST");
                                    worker.AlterTablePrimaryKey("f_trailers_obj", "uid", true);
                                }

                                // Convert.ToInt32 returns 0 for a null result but throws on other
                                // non-numeric text. Such an exception ends the whole upgrade
                                // through the outer catch.
                                int actionId = Convert.ToInt32(worker.SelectField("f_users_actions_base", "users_actions_base_id", "users_actions_base_id=6", fmFunctionDB.Count));
                                if (actionId <= 0)
                                {
                                    // Base 6, freed by the merge in the 3.0.8 step, is reused here
                                    // for commands under resource keys.
                                    worker.Insert("f_users_actions_base", new List<string>() { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                                       new List<string>() { "6", "ActionsBaseCommand", "ActionsBaseCommandDescr" });
                                }

                                // Action types 61 to 63 are added or renamed.
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "61", "CreatedDriver" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "62", "UpdatedDriver" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "63", "DeletedDriver" });

                                try
                                {
                                    // Sensors of the dut_can2 type are deleted together with their
                                    // input links. The links are removed first so no link is left
                                    // pointing at a deleted sensor.
                                    string del_type_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=dut_can2");
                                    DataTable sensors = worker.SelectTable("f_sensors", "sensor_type_id=" + del_type_id, false);
                                    if (sensors != null)
                                        foreach (DataRow dr in sensors.Rows)
                                        {
                                            string ssid = dr["sensor_id"].ToString();
                                            worker.Delete("f_sensors_in", "sensor_id=" + ssid);
                                            worker.Delete("f_sensors", "sensor_id=" + ssid);
                                        }
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("правка dut_can2", ex);
                                }

                                try
                                {
                                    // The type lookup above uses the old system name, so the
                                    // rename to dut_cans has to come after the delete. Any failure
                                    // of the rename is ignored.
                                    worker.UpdateWhere("f_sensors_types", "sensor_sys_name", "dut_cans", "sensor_sys_name=dut_can2");
                                }
                                catch { }

                                worker.UpdateWhere("f_server_properties", "value", "3.0.10", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.10");
                            }
                            #endregion
                            #region обновление до 3.0.11
                            // Step to 3.0.11: photo and task tables, a rebuilt session table,
                            // retention settings, and object ids on properties.
                            if (minor <= 10)
                            {
                                worker.Add("Started updating a system to version 3.0.11");
                                // Photos per object, indexed by object and time together. ddt is
                                // an optional unsigned number.
                                string z = "CREATE TABLE IF NOT EXISTS f_photo (uid BIGINT UNSIGNED NOT NULL AUTO_INCREMENT, object_id BIGINT UNSIGNED NOT NULL, ph_time DATETIME NOT NULL, lat DOUBLE NOT NULL DEFAULT '0', lon DOUBLE NOT NULL DEFAULT '0', ph_name TINYTEXT NULL, ddt INT(10) UNSIGNED NULL DEFAULT NULL, PRIMARY KEY (uid), INDEX object_id_ph_time (object_id, ph_time)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                // Tasks bind an object, a driver and a time window within a
                                // company. Their points in f_tasks_points each reference a geozone
                                // and keep an order in the quoted column index.
                                z = "CREATE TABLE IF NOT EXISTS f_tasks (task_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL,company_id BIGINT(20) UNSIGNED NOT NULL,object_id BIGINT(20) UNSIGNED NOT NULL,date_start DATETIME NOT NULL,date_finish DATETIME NOT NULL,driver_id BIGINT(20) UNSIGNED NOT NULL,eat_start TIME NULL DEFAULT NULL,eat_finish TIME NULL DEFAULT NULL,deviation INT(11) NOT NULL DEFAULT '0',downtime TINYINT(1) NOT NULL DEFAULT '0',downtime_in_task TINYINT(1) NOT NULL DEFAULT '0',date_relative TINYINT(1) NOT NULL DEFAULT '0',control_departure TINYINT(1) NOT NULL DEFAULT '0',view_events TINYINT(1) NOT NULL DEFAULT '0',downtime_value INT(11) NOT NULL DEFAULT '0',points_in_series TINYINT NOT NULL DEFAULT '0',PRIMARY KEY (task_id),INDEX FK_f_tasks_f_users_company (company_id),INDEX FK_f_tasks_f_objects (object_id),INDEX FK_f_tasks_f_drivers (driver_id),CONSTRAINT FK_f_tasks_f_drivers FOREIGN KEY (driver_id) REFERENCES f_drivers (driver_id),CONSTRAINT FK_f_tasks_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id),CONSTRAINT FK_f_tasks_f_users_company FOREIGN KEY (company_id) REFERENCES f_users_company (users_company_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                z = "CREATE TABLE IF NOT EXISTS f_tasks_points (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,task_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',geo_id BIGINT(20) NOT NULL DEFAULT '0',date_start DATETIME NULL DEFAULT NULL,date_finish DATETIME NULL DEFAULT NULL,`index` TINYINT(3) UNSIGNED NOT NULL DEFAULT '0',PRIMARY KEY (uid),INDEX FK_f_tasks_points_f_geozones (geo_id),INDEX FK_f_tasks_points_f_tasks (task_id),CONSTRAINT FK_f_tasks_points_f_geozones FOREIGN KEY (geo_id) REFERENCES f_geozones (geo_id),CONSTRAINT FK_f_tasks_points_f_tasks FOREIGN KEY (task_id) REFERENCES f_tasks (task_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                // The session table is dropped and recreated with all session
                                // columns and the MEMORY engine, so every existing session is
                                // lost. The 3.2.0 step later switches it to InnoDB.
                                worker.DropTable("f_sessions");
                                z = "CREATE TABLE IF NOT EXISTS f_sessions (session_id VARCHAR(36) NOT NULL,login VARCHAR(100) NOT NULL,user_id BIGINT(20) UNSIGNED NOT NULL,user_group_id BIGINT(20) UNSIGNED NOT NULL,time_conn DATETIME NOT NULL,time_request DATETIME NOT NULL,lang VARCHAR(10) NOT NULL,time_zone TINYINT(4) NOT NULL,host_IP VARCHAR(50) NOT NULL DEFAULT '',host_name VARCHAR(255) NULL DEFAULT NULL,moi_request DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',alarms_request DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',current_company BIGINT(20) UNSIGNED NULL DEFAULT NULL, PRIMARY KEY (session_id)) CHARACTER SET=utf8 ENGINE=MEMORY";
                                worker.Execute(z);

                                // Existing companies get expiration_month 6. The 3.3.2 and 3.4.0
                                // steps may reset it to 0.
                                if (!worker.GetFieldsInTable("f_users_company").Contains("expiration_month"))
                                    worker.AlterTableAdd("f_users_company", "expiration_month", "int", false, "6");

                                if (!worker.GetFieldsInTable("f_accounts").Contains("data_month_cost"))
                                    worker.AlterTableAdd("f_accounts", "data_month_cost", "double", false, "0");

                                if (!worker.GetFieldsInTable("f_account_payments").Contains("data_month_cost"))
                                    worker.AlterTableAdd("f_account_payments", "data_month_cost", "double", false, "0");

                                if (!worker.GetIndexesInTable("f_logs").Contains("time"))
                                    worker.AlterTableIndex("f_logs", "time", false);

                                if (!worker.GetFieldsInTable("f_properties_types").Contains("own"))
                                    worker.AlterTableAdd("f_properties_types", "own", "tinytext", true, "NULL");

                                // logsExpireMonth and dataExpireMonth are inserted with 6 only
                                // when no value is stored yet.
                                string err = worker.SelectField("f_server_properties", "value", "key=logsExpireMonth");
                                if (String.IsNullOrEmpty(err))
                                {
                                    worker.Insert("f_server_properties", new List<string>() { "key", "value" }, new List<string>() { "logsExpireMonth", "6" });
                                }
                                err = worker.SelectField("f_server_properties", "value", "key=dataExpireMonth");
                                if (String.IsNullOrEmpty(err))
                                {
                                    worker.Insert("f_server_properties", new List<string>() { "key", "value" }, new List<string>() { "dataExpireMonth", "6" });
                                }

                                // Action types 64 to 66 are added or renamed.
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "64", "CreatedTask" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "65", "UpdatedTask" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "66", "DeletedTask" });

                                // Dependency rows tied to a protocol (protocol_id > 0) are
                                // removed. Rows with protocol_id 0 remain.
                                worker.Delete("f_properties_depend", "protocol_id>0");
                                // Reads every property that has a sensor, together with the object
                                // that sensor belongs to.
                                DataTable prs = worker.SelectTable(new List<string>() { "f_properties", "f_sensors" }, new List<string>() { "f_properties.key", "f_properties.sensor_id", "f_sensors.object_id" }, "f_properties.sensor_id=f_sensors.sensor_id");
                                if (prs != null && prs.Rows != null)
                                    foreach (DataRow pr in prs.Rows)
                                    {
                                        // Each property row gets the object id of its sensor,
                                        // matched on key and sensor_id. For example, a property on
                                        // sensor 40 of object 12 gets object_id 12.
                                        worker.UpdateWhere("f_properties", "object_id", pr["object_id"].ToString(), String.Format("key={0} and sensor_id={1}", pr["key"].ToString(), pr["sensor_id"].ToString()));
                                    }

                                worker.UpdateWhere("f_server_properties", "value", "3.0.11", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.11");
                            }
                            #endregion
                            #region обновление до 3.0.12
                            // Step to 3.0.12: retransmission status columns, an optional driver on
                            // tasks, and base 7.
                            if (minor <= 11)
                            {
                                worker.Add("Started updating a system to version 3.0.12");

                                if (!worker.GetFieldsInTable("f_transfer_servers").Contains("active"))
                                    worker.AlterTableAdd("f_transfer_servers", "active", "tinyint", false, "1");
                                if (!worker.GetFieldsInTable("f_transfer_servers").Contains("err_text"))
                                    worker.AlterTableAdd("f_transfer_servers", "err_text", "text", true, "NULL");
                                if (!worker.GetFieldsInTable("f_transfer_servers").Contains("last_time"))
                                    worker.AlterTableAdd("f_transfer_servers", "last_time", "datetime", true, "NULL");

                                // Changes driver_id in f_tasks to BigInt(20) with the two flags
                                // passed as true, no default, and the column placed after
                                // date_finish.
                                worker.AlterTableChange("f_tasks", "driver_id", "driver_id", SqlDbType.BigInt, 20, true, true, (string)null, "date_finish");

                                // Base 7 is inserted only when the lookup converts to zero or
                                // less. The same Convert.ToInt32 behaviour as in the 3.0.10 step
                                // applies.
                                int actionId = Convert.ToInt32(worker.SelectField("f_users_actions_base", "users_actions_base_id", "users_actions_base_id=7", fmFunctionDB.Count));
                                if (actionId <= 0)
                                {
                                    worker.Insert("f_users_actions_base", new List<string>() { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                                       new List<string>() { "7", "ActionsBaseDontProp", "ActionsBaseDontPropDescr" });
                                }

                                worker.UpdateWhere("f_server_properties", "value", "3.0.12", "key=version");
                                worker.Add("Version of the system has been updated to 3.0.12");
                            }
                            #endregion
                            #region обновление до 3.1
                            // Last 3.0.x step, to 3.1.0. It moves the old place index column,
                            // stores a company on each object, merges sensor types and orders
                            // sensor inputs.
                            if (minor <= 12)
                            {
                                worker.Add("Started updating a system to version 3.1.0");
                                string z = "";
                                // Report constructor templates per company. rows is quoted because
                                // ROWS is a reserved word in newer MySQL versions.
                                z = "CREATE TABLE IF NOT EXISTS f_constructor_report(uid BIGINT(20) NOT NULL AUTO_INCREMENT,company_id BIGINT(20) NOT NULL DEFAULT '0',name VARCHAR(255) NOT NULL,split VARCHAR(255) NOT NULL,caption TEXT NOT NULL,`rows` TEXT NOT NULL,land TINYINT(1) NOT NULL DEFAULT '0', PRIMARY KEY (uid)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                try
                                {
                                    // The old sensor_place_index column is renamed to sensor_index
                                    // only when sensor_index is not there yet. A failure is logged
                                    // as a warning, and the step continues.
                                    if (worker.GetFieldsInTable("f_sensors_in").Contains("sensor_place_index"))
                                        if (!worker.GetFieldsInTable("f_sensors_in").Contains("sensor_index"))
                                            worker.AlterTableChange("f_sensors_in", "sensor_place_index", "sensor_index");
                                }
                                catch
                                {
                                    worker.Add("Warning! May be lost data", "sensor_index already exist");
                                }

                                // A fresh sensor_place_index column with default 0 is added. The
                                // place indexes set below are written into this column.
                                if (!worker.GetFieldsInTable("f_sensors_in").Contains("sensor_place_index"))
                                    worker.AlterTableAdd("f_sensors_in", "sensor_place_index", "int unsigned", false, "0");

                                if (!worker.GetFieldsInTable("f_sensors_types_in").Contains("sensor_in_descr"))
                                    worker.AlterTableAdd("f_sensors_types_in", "sensor_in_descr", "tinytext", true, "NULL");

                                if (!worker.GetFieldsInTable("f_accounts").Contains("block_limit"))
                                    worker.AlterTableAdd("f_accounts", "block_limit", "double", false, "0");

                                // company_id is added and filled only when the column was missing,
                                // so the fill runs at most once.
                                if (!worker.GetFieldsInTable("f_objects").Contains("company_id"))
                                {
                                    worker.AlterTableAdd("f_objects", "company_id", "bigint", true, "NULL");

                                    // For each company, the objects it owns are found by a
                                    // WebStatic helper. Their company_id is then set inside one
                                    // transaction per company, committed after the last row.
                                    List<string> allcomps = worker.SelectList("f_users_company", "users_company_id");
                                    foreach (var sc in allcomps)
                                    {
                                        var obj_list = NORTALIN.Web.WebStatic.getObjectsIdByCompanyId_Old_ForUpdate_12(worker, Convert.ToUInt64(sc));
                                        string tr = worker.TransactionBegin();
                                        for (int i = 0; i < obj_list.Count; i++)
                                            worker.UpdateWhere("f_objects", "company_id", sc, "object_id=" + obj_list[i], tr);
                                        worker.TransactionCommit(tr);
                                    }

                                }

                                if (!worker.GetIndexesInTable("f_logs_terminals").Contains("object_id"))
                                    worker.AlterTableIndex("f_logs_terminals", "object_id", false);
                                if (!worker.GetFieldsInTable("f_users").Contains("users_email"))
                                        worker.AlterTableAdd("f_users", "users_email", "varchar(255)", true, "");

                                #region коррекция конфигурации для 2.2 и 3.1
                                // Looks up sensor type ids by system name. These values are used
                                // as text in the conditions below, both for the merges and for the
                                // in-memory comparisons.
                                string sensors_dut = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=dut");
                                string sensors_dutlls = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=dutlls");
                                string sensors_dut_can = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=dut_can");
                                string sensors_dut_cans = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=dut_cans");
                                string sensors_dut_freq = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=dut_freq");
                                string sensors_sumdut = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=sumdut");
                                string sensors_sumdutlls = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=sumdutlls");

                                string sensors_ign = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=ign");
                                string sensors_can_ign = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=can_ign");
                                string sensors_drt = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=drt");
                                string sensors_drt_cans = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=drt_cans");

                                string sensors_aitar = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=aitar");
                                string sensors_aitherm = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=aitherm");

                                string sensors_extpwr = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=extpwr");
                                string sensors_cellid = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=geo_cellid");
                                string sensors_gps = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=gps");

                                string sensors_lon = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=lon");
                                string sensors_speed = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=speed");
                                string sensors_angle = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=angle");
                                string sensors_sat = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=sat");

                                //добавляем порядок
                                worker.UpdateWhere("f_sensors_types_in", "sensor_place_index", "1", "sensor_type_id=" + sensors_dut + " and sensor_type_in=" + sensors_extpwr);
                                // Type-level input order, for example: for dut, extpwr is place 1
                                // and ign is place 2; for the cell id type, gps is place 1.
                                worker.UpdateWhere("f_sensors_types_in", "sensor_place_index", "2", "sensor_type_id=" + sensors_dut + " and sensor_type_in=" + sensors_ign);
                                worker.UpdateWhere("f_sensors_types_in", "sensor_place_index", "1", "sensor_type_id=" + sensors_aitar + " and sensor_type_in=" + sensors_extpwr);
                                worker.UpdateWhere("f_sensors_types_in", "sensor_place_index", "2", "sensor_type_id=" + sensors_aitar + " and sensor_type_in=" + sensors_ign);
                                worker.UpdateWhere("f_sensors_types_in", "sensor_place_index", "1", "sensor_type_id=" + sensors_aitherm + " and sensor_type_in=" + sensors_extpwr);
                                worker.UpdateWhere("f_sensors_types_in", "sensor_place_index", "2", "sensor_type_id=" + sensors_aitherm + " and sensor_type_in=" + sensors_ign);
                                worker.UpdateWhere("f_sensors_types_in", "sensor_place_index", "1", "sensor_type_id=" + sensors_sumdut + " and sensor_type_in=" + sensors_ign);
                                worker.UpdateWhere("f_sensors_types_in", "sensor_place_index", "1", "sensor_type_id=" + sensors_cellid + " and sensor_type_in=" + sensors_gps);
                                //заменяем типы датчиков
                                worker.UpdateWhere("f_sensors", "sensor_type_id", sensors_dut, "sensor_type_id=" + sensors_dutlls);
                                // Sensors of the variant types are switched to their base type:
                                // the dut variants become dut, sumdutlls becomes sumdut, can_ign
                                // becomes ign and drt_cans becomes drt. This runs before the type
                                // rows are deleted, so no sensor is left on a deleted type.
                                worker.UpdateWhere("f_sensors", "sensor_type_id", sensors_dut, "sensor_type_id=" + sensors_dut_can);
                                worker.UpdateWhere("f_sensors", "sensor_type_id", sensors_dut, "sensor_type_id=" + sensors_dut_cans);
                                worker.UpdateWhere("f_sensors", "sensor_type_id", sensors_dut, "sensor_type_id=" + sensors_dut_freq);
                                worker.UpdateWhere("f_sensors", "sensor_type_id", sensors_sumdut, "sensor_type_id=" + sensors_sumdutlls);
                                worker.UpdateWhere("f_sensors", "sensor_type_id", sensors_ign, "sensor_type_id=" + sensors_can_ign);
                                worker.UpdateWhere("f_sensors", "sensor_type_id", sensors_drt, "sensor_type_id=" + sensors_drt_cans);
                                //удаляем ненужные типы датчиков
                                try
                                {
                                    // For each merged type, links where it is an input, links
                                    // where it owns inputs, the type row itself and its dependency
                                    // rows are deleted in that order. For can_ign, the protocol
                                    // parameters mapped to it are deleted first.
                                    worker.Delete("f_sensors_types_in", "sensor_type_in=" + sensors_dutlls);
                                    worker.Delete("f_sensors_types_in", "sensor_type_id=" + sensors_dutlls);
                                    worker.Delete("f_sensors_types", "sensor_type_id=" + sensors_dutlls);
                                    worker.Delete("f_properties_depend", "sensor_type_id=" + sensors_dutlls);

                                    worker.Delete("f_sensors_types_in", "sensor_type_in=" + sensors_dut_can);
                                    worker.Delete("f_sensors_types_in", "sensor_type_id=" + sensors_dut_can);
                                    worker.Delete("f_sensors_types", "sensor_type_id=" + sensors_dut_can);
                                    worker.Delete("f_properties_depend", "sensor_type_id=" + sensors_dut_can);

                                    worker.Delete("f_sensors_types_in", "sensor_type_in=" + sensors_dut_cans);
                                    worker.Delete("f_sensors_types_in", "sensor_type_id=" + sensors_dut_cans);
                                    worker.Delete("f_sensors_types", "sensor_type_id=" + sensors_dut_cans);
                                    worker.Delete("f_properties_depend", "sensor_type_id=" + sensors_dut_cans);

                                    worker.Delete("f_sensors_types_in", "sensor_type_in=" + sensors_dut_freq);
                                    worker.Delete("f_sensors_types_in", "sensor_type_id=" + sensors_dut_freq);
                                    worker.Delete("f_sensors_types", "sensor_type_id=" + sensors_dut_freq);
                                    worker.Delete("f_properties_depend", "sensor_type_id=" + sensors_dut_freq);

                                    worker.Delete("f_sensors_types_in", "sensor_type_in=" + sensors_sumdutlls);
                                    worker.Delete("f_sensors_types_in", "sensor_type_id=" + sensors_sumdutlls);
                                    worker.Delete("f_sensors_types", "sensor_type_id=" + sensors_sumdutlls);
                                    worker.Delete("f_properties_depend", "sensor_type_id=" + sensors_sumdutlls);

                                    worker.Delete("f_protocols_sensors", "sensor_type_id=" + sensors_can_ign);
                                    worker.Delete("f_sensors_types_in", "sensor_type_in=" + sensors_can_ign);
                                    worker.Delete("f_sensors_types_in", "sensor_type_id=" + sensors_can_ign);
                                    worker.Delete("f_sensors_types", "sensor_type_id=" + sensors_can_ign);
                                    worker.Delete("f_properties_depend", "sensor_type_id=" + sensors_can_ign);

                                    worker.Delete("f_sensors_types_in", "sensor_type_in=" + sensors_drt_cans);
                                    worker.Delete("f_sensors_types_in", "sensor_type_id=" + sensors_drt_cans);
                                    worker.Delete("f_sensors_types", "sensor_type_id=" + sensors_drt_cans);
                                    worker.Delete("f_properties_depend", "sensor_type_id=" + sensors_drt_cans);
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("Error in delete Sensor_types", ex);
                                }


                                //проставляем порядок всем существующим датчикам
                                try
                                {
                                    // The three tables are read after the type merge, so sensors
                                    // of the former variants already compare equal to the base
                                    // type ids below.
                                    DataTable dt_sensors_tbl = worker.SelectTable("f_sensors", false);
                                    DataTable dt_sensors_in_tbl = worker.SelectTable("f_sensors_in", false);
                                    DataTable dt_parameters_tbl = worker.SelectTable("f_protocols_sensors", false);
                                    foreach (DataRow dr in dt_sensors_tbl.Rows)
                                    {
                                        // For a GPS sensor, an ign sensor input gets place 5.
                                        // Protocol parameters of type lon, speed, angle and sat
                                        // get places 1 to 4.
                                        if (dr["sensor_type_id"].ToString() == sensors_gps)
                                        {
                                            DataRow[] zavodz = dt_sensors_in_tbl.Select("sensor_id=" + dr["sensor_id"].ToString());
                                            foreach (DataRow zav in zavodz)
                                            {
                                                if (!Convert.IsDBNull(zav["sensor_in"]) && !String.IsNullOrEmpty(zav["sensor_in"].ToString()))
                                                {
                                                    // Select(...)[0] throws when the referenced sensor
                                                    // row is missing. The catch below then ends the
                                                    // whole pass, and sensors not reached yet keep place
                                                    // index 0.
                                                    DataRow zav2 = dt_sensors_tbl.Select("sensor_id=" + zav["sensor_in"].ToString())[0];
                                                    if (zav2["sensor_type_id"].ToString() == sensors_ign)
                                                    {
                                                        worker.UpdateWhere("f_sensors_in", "sensor_place_index", "5", "sensor_id=" + zav["sensor_id"].ToString() + " and sensor_in=" + zav["sensor_in"].ToString());
                                                    }
                                                }
                                                if (!Convert.IsDBNull(zav["protocol_sensor_in"]) && !String.IsNullOrEmpty(zav["protocol_sensor_in"].ToString()))
                                                {
                                                    // The input here is a protocol parameter. Its type
                                                    // decides the place index, and [0] throws in the
                                                    // same way when no such parameter row exists.
                                                    DataRow zav2 = dt_parameters_tbl.Select("protocol_sensor_id=" + zav["protocol_sensor_in"].ToString())[0];
                                                    if (zav2["sensor_type_id"].ToString() == sensors_lon)
                                                    {
                                                        worker.UpdateWhere("f_sensors_in", "sensor_place_index", "1", "sensor_id=" + zav["sensor_id"].ToString() + " and protocol_sensor_in=" + zav["protocol_sensor_in"].ToString());
                                                    }
                                                    if (zav2["sensor_type_id"].ToString() == sensors_speed)
                                                    {
                                                        worker.UpdateWhere("f_sensors_in", "sensor_place_index", "2", "sensor_id=" + zav["sensor_id"].ToString() + " and protocol_sensor_in=" + zav["protocol_sensor_in"].ToString());
                                                    }
                                                    if (zav2["sensor_type_id"].ToString() == sensors_angle)
                                                    {
                                                        worker.UpdateWhere("f_sensors_in", "sensor_place_index", "3", "sensor_id=" + zav["sensor_id"].ToString() + " and protocol_sensor_in=" + zav["protocol_sensor_in"].ToString());
                                                    }
                                                    if (zav2["sensor_type_id"].ToString() == sensors_sat)
                                                    {
                                                        worker.UpdateWhere("f_sensors_in", "sensor_place_index", "4", "sensor_id=" + zav["sensor_id"].ToString() + " and protocol_sensor_in=" + zav["protocol_sensor_in"].ToString());
                                                    }
                                                }
                                            }

                                        }
                                        // For dut, aitar and aitherm sensors, an ign sensor input
                                        // gets place 2 and an extpwr parameter gets place 1,
                                        // matching the type-level order set above.
                                        if (dr["sensor_type_id"].ToString() == sensors_dut || dr["sensor_type_id"].ToString() == sensors_aitar || dr["sensor_type_id"].ToString() == sensors_aitherm)
                                        {
                                            DataRow[] zavodz = dt_sensors_in_tbl.Select("sensor_id=" + dr["sensor_id"].ToString());
                                            foreach (DataRow zav in zavodz)
                                            {
                                                if (!Convert.IsDBNull(zav["sensor_in"]) && !String.IsNullOrEmpty(zav["sensor_in"].ToString()))
                                                {
                                                    DataRow zav2 = dt_sensors_tbl.Select("sensor_id=" + zav["sensor_in"].ToString())[0];
                                                    if (zav2["sensor_type_id"].ToString() == sensors_ign)
                                                    {
                                                        worker.UpdateWhere("f_sensors_in", "sensor_place_index", "2", "sensor_id=" + zav["sensor_id"].ToString() + " and sensor_in=" + zav["sensor_in"].ToString());
                                                    }
                                                }
                                                if (!Convert.IsDBNull(zav["protocol_sensor_in"]) && !String.IsNullOrEmpty(zav["protocol_sensor_in"].ToString()))
                                                {
                                                    DataRow zav2 = dt_parameters_tbl.Select("protocol_sensor_id=" + zav["protocol_sensor_in"].ToString())[0];
                                                    if (zav2["sensor_type_id"].ToString() == sensors_extpwr)
                                                    {
                                                        worker.UpdateWhere("f_sensors_in", "sensor_place_index", "1", "sensor_id=" + zav["sensor_id"].ToString() + " and protocol_sensor_in=" + zav["protocol_sensor_in"].ToString());
                                                    }
                                                }
                                            }

                                        }
                                        // For summing sensors, an ign sensor input gets place 1.
                                        if (dr["sensor_type_id"].ToString() == sensors_sumdut)
                                        {
                                            DataRow[] zavodz = dt_sensors_in_tbl.Select("sensor_id=" + dr["sensor_id"].ToString());
                                            foreach (DataRow zav in zavodz)
                                            {
                                                if (!Convert.IsDBNull(zav["sensor_in"]) && !String.IsNullOrEmpty(zav["sensor_in"].ToString()))
                                                {
                                                    DataRow zav2 = dt_sensors_tbl.Select("sensor_id=" + zav["sensor_in"].ToString())[0];
                                                    if (zav2["sensor_type_id"].ToString() == sensors_ign)
                                                    {
                                                        worker.UpdateWhere("f_sensors_in", "sensor_place_index", "1", "sensor_id=" + zav["sensor_id"].ToString() + " and sensor_in=" + zav["sensor_in"].ToString());
                                                    }
                                                }
                                            }

                                        }
                                        // For cell id sensors, a GPS sensor input gets place 1.
                                        if (dr["sensor_type_id"].ToString() == sensors_cellid)
                                        {
                                            DataRow[] zavodz = dt_sensors_in_tbl.Select("sensor_id=" + dr["sensor_id"].ToString());
                                            foreach (DataRow zav in zavodz)
                                            {
                                                if (!Convert.IsDBNull(zav["sensor_in"]) && !String.IsNullOrEmpty(zav["sensor_in"].ToString()))
                                                {
                                                    DataRow zav2 = dt_sensors_tbl.Select("sensor_id=" + zav["sensor_in"].ToString())[0];
                                                    if (zav2["sensor_type_id"].ToString() == sensors_gps)
                                                    {
                                                        worker.UpdateWhere("f_sensors_in", "sensor_place_index", "1", "sensor_id=" + zav["sensor_id"].ToString() + " and sensor_in=" + zav["sensor_in"].ToString());
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("Error in add Place Indexies in Exist Sensors", ex);
                                }
                                #endregion
                                // The version is now written as 3.1.0. The local major is still 0,
                                // so the outer 3.1.0 block below also runs.
                                worker.UpdateWhere("f_server_properties", "value", "3.1.0", "key=version");
                                worker.Add("Version of the system has been updated to 3.1.0");
                            }
                            #endregion
                        }

                        #region 3.1.0
                        // Also true for a database that has just finished the 3.0.x steps. The
                        // only change here is the guarded users_email add, which is skipped when
                        // the column already exists.
                        if (major <= 1)
                        {
                            LogVersionToUpdate(worker, "3.1.0");

                            #region добавляем email в пользователей
                            if (!worker.GetFieldsInTable("f_users").Contains("users_email"))
                                worker.AlterTableAdd("f_users", "users_email", "varchar(255)", true, ""); 
                            #endregion

                            LogVersionEndUpdate(worker, "3.1.0");
                            // From this step on, major and minor are set by hand after each block.
                            // The next guard then sees the level just reached.
                            major = 1;
                            minor = 0;
                        }
                        #endregion

                        #region 3.2.0
                        // Step to 3.2.0: report access, e-mail report and failed-login tables,
                        // time zone and billing columns, index changes, a config file edit and
                        // clearing of f_o_i.
                        if (major <= 2)
                        {
                            LogVersionToUpdate(worker, "3.2.0");
                            string z = ""; 
                            #region Создание таблиц
                            // Report ids allowed per user group, referencing f_users_groups. The
                            // 3.5.1 step fills it for existing groups.
                            z = "CREATE TABLE IF NOT EXISTS `f_users_groups_rep` (`users_groups_id` BIGINT(20) UNSIGNED NOT NULL,`rep_id` VARCHAR(50) NOT NULL,INDEX `FK_f_users_groups_rep_f_users_groups` (`users_groups_id`),CONSTRAINT `FK_f_users_groups_rep_f_users_groups` FOREIGN KEY (`users_groups_id`) REFERENCES `f_users_groups` (`users_groups_id`)) CHARACTER SET=utf8";
                            worker.Execute(z);
                            // Scheduled e-mail reports per company, with defaults for format,
                            // language and last send time. Their objects are stored in
                            // f_email_objs.
                            z = "CREATE TABLE IF NOT EXISTS f_email_report(uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,`send_hour` INT(4) UNSIGNED NOT NULL DEFAULT '0',`report_period` INT(4) UNSIGNED NOT NULL DEFAULT '0',`emails` TEXT NOT NULL,`form` VARCHAR(50) NOT NULL DEFAULT 'pdf',`name` VARCHAR(255) NOT NULL DEFAULT '',`timezone` VARCHAR(255) NOT NULL DEFAULT '0',`last_send` DATETIME NOT NULL DEFAULT '2001-01-01 00:00:00',`company_id` BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',`rep_types` TEXT NOT NULL,`lang` VARCHAR(50) NOT NULL DEFAULT 'en-us',PRIMARY KEY (`uid`),INDEX `company_id` (`company_id`)) CHARACTER SET=utf8";
                            worker.Execute(z);
                            z = "CREATE TABLE IF NOT EXISTS `f_email_objs`(`email_uid` BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',`obj_uid` BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',INDEX `email_uid` (`email_uid`)) CHARACTER SET=utf8";
                            worker.Execute(z);
                            // Failed login counts per user. The 3.3.0 step repeats this CREATE for
                            // databases that reach it without the table.
                            z = "CREATE TABLE IF NOT EXISTS f_fail_login (user_id BIGINT(20) NOT NULL,login VARCHAR(255) NOT NULL,try_count INT(11) NOT NULL, last_try DATETIME NOT NULL, INDEX user_id_idx(user_id)) CHARACTER SET=utf8";
                            worker.Execute(z);
                            #endregion

                            #region Добавление столбцов
                            // Each add checks the column list first. The 3.3.0 step repeats
                            // several of these same guarded adds.
                            if (!worker.GetFieldsInTable("f_transfer_servers").Contains("m2m"))
                                worker.AlterTableAdd("f_transfer_servers", "m2m", "tinyint(1)", true, "0");
                            if (!worker.GetFieldsInTable("f_accounts").Contains("bal_type"))
                                worker.AlterTableAdd("f_accounts", "bal_type", "int(4)", false, "1");
                            if (!worker.GetFieldsInTable("f_account_payments").Contains("bal_type"))
                                worker.AlterTableAdd("f_account_payments", "bal_type", "int(4)", false, "1");
                            if (!worker.GetFieldsInTable("f_users_company").Contains("sms_source"))
                                worker.AlterTableAdd("f_users_company", "sms_source", "varchar(255)", true, "null");
                            if (!worker.GetFieldsInTable("f_users").Contains("tzid"))
                                worker.AlterTableAdd("f_users", "tzid", "varchar(255)", true, "null");
                            if (!worker.GetFieldsInTable("f_sessions").Contains("tz_id"))
                                worker.AlterTableAdd("f_sessions", "tz_id", "varchar(255)", true, "null");
                            if (!worker.GetFieldsInTable("f_schedules").Contains("tzid"))
                                worker.AlterTableAdd("f_schedules", "tzid", "varchar(255)", true, "null");
                            if (!worker.GetFieldsInTable("f_events").Contains("work_time"))
                                worker.AlterTableAdd("f_events", "work_time", "int(4)", false, "1");

                            if (!worker.GetFieldsInTable("f_logs_ml_stats").Contains("pakets2db_per_min"))
                            {
                                worker.AlterTableAdd("f_logs_ml_stats", "pakets2db_per_min", "int unsigned", false, "0");
                            }
                            #endregion

                            #region Индексы
                            // Each index or engine change has its own try with an empty catch, so
                            // one failing statement does not stop the others or the step.
                            try
                            {
                                if (!worker.GetIndexesInTable("f_command_msg").Contains("date_create_channel"))
                                    worker.Execute("ALTER TABLE f_command_msg ADD INDEX date_create_channel(date_create,channel), ADD INDEX type_idx(type);");
                            }

                            catch { }

                            try
                            {
                                // dt in f_o_i becomes a non-null DATETIME with a fixed zero-like
                                // default.
                                z = "ALTER TABLE `f_o_i` CHANGE COLUMN `dt` `dt` DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00'";
                                worker.Execute(z);
                            }
                            catch { }
                            try
                            {
                                if (!worker.GetIndexesInTable("f_o_i").Contains("sid_dt_add"))
                                {
                                    // Adds the (sid, dt_add) index and switches the table to
                                    // InnoDB in the same statement.
                                    z = "ALTER TABLE `f_o_i` ADD INDEX `sid_dt_add` (`sid`, `dt_add`), ENGINE=InnoDB";
                                    worker.Execute(z);
                                }
                            }
                            catch { }
                           
                            try
                            {
                                // The session primary key is rebuilt with a HASH index and the
                                // table moved to InnoDB, replacing the MEMORY engine chosen in the
                                // 3.0.11 step.
                                z = "ALTER TABLE f_sessions DROP PRIMARY KEY,\tADD PRIMARY KEY (`session_id`) USING HASH, ENGINE=InnoDB";
                                worker.Execute(z);
                            }
                            catch { }
                            try
                            {
                                // Combined (o_uid, o_prior) index on the alarm history table,
                                // added only when no index of that name is listed.
                                if (!worker.GetIndexesInTable("f_alarm_history").Contains("o_uid_o_prior"))
                                    worker.AlterTableIndex("f_alarm_history", new List<string>() { "o_uid", "o_prior" }, false);
                            }
                            catch { }
                            #endregion

                            #region Обновление конфигурации ODBC драйвера
                            try
                            {
                                // The config file is config.cfg in the worker's ConfigFilePath
                                // directory. A missing file throws, and the error is logged
                                // without stopping the step.
                                string ConfigPath = worker.ConfigFilePath;
                                string CfgFileName = ConfigPath + System.IO.Path.DirectorySeparatorChar + "config.cfg";
                                string[] arr = System.IO.File.ReadAllLines(CfgFileName);
                                for (int i = 0; i < arr.Length; i++)
                                {
                                    // A line is changed only when the text before its first '='
                                    // equals DB_DRIVER ignoring case; there is no trimming.
                                    // "db_driver=x" becomes the fixed DB_DRIVER line, while
                                    // "DB_DRIVER =x" is left as it is.
                                    int eq = arr[i].IndexOf('=');
                                    if (eq >= 0 && arr[i].Remove(eq).ToUpper() == "DB_DRIVER")
                                        arr[i] = "DB_DRIVER=MySQL Data";
                                }

                                // The file is written back even when no line matched, with the
                                // same lines as before.
                                System.IO.File.WriteAllLines(CfgFileName,arr);
                            }
                            catch (Exception ex)
                            {
                                worker.AddError("on update cfg file", ex);
                            }
                            #endregion

                            // All rows of f_o_i are removed after its index and engine changes.
                            worker.Delete("f_o_i");
                            if (!worker.GetFieldsInTable("f_accounts").Contains("show_debt"))
                                worker.AlterTableAdd("f_accounts", "show_debt", "TINYINT(1)", false, "0");//Показывать долг пользователям на сайте и API
                            if (!worker.GetFieldsInTable("f_transfer_servers").Contains("company_id"))
                                worker.AlterTableAdd("f_transfer_servers", "company_id", "bigint(20)", "");//ID компании ретранслятора - чтобы ретранслятор был общесерверным

                            // distribTimeSeconds is inserted with 60 only when absent. The 3.9.1
                            // step deletes it again when it still equals 60.
                            string err = worker.SelectField("f_server_properties", "value", "key=distribTimeSeconds");
                            if (String.IsNullOrEmpty(err))
                            {
                                worker.Insert("f_server_properties", new List<string>() { "key", "value" }, new List<string>() { "distribTimeSeconds", "60" });
                            }

                            // major becomes 2 while minor keeps its old value. The next block
                            // tests major < 3 first, so minor does not matter there.
                            LogVersionEndUpdate(worker, "3.2.0");
                            major = 2;
                        }
                        #endregion

                        #region 3.3.x
                        // Steps 3.3.0 to 3.3.2. The first inner block runs only below major 3 and
                        // resets minor to 0, after which the minor-based blocks apply.
                        if (major <= 3)
                        {
                            // Repeats several guarded table and column adds from the 3.2.0 step.
                            // They change nothing when the objects already exist.
                            if (major < 3)
                            {
                                LogVersionToUpdate(worker, "3.3.0");
                                string z = "CREATE TABLE IF NOT EXISTS f_fail_login (user_id BIGINT(20) NOT NULL,login VARCHAR(255) NOT NULL,try_count INT(11) NOT NULL, last_try DATETIME NOT NULL, INDEX user_id_idx(user_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                z = "CREATE TABLE IF NOT EXISTS f_events_objects(events_objects_id BIGINT NOT NULL AUTO_INCREMENT,event_id BIGINT NOT NULL DEFAULT '0',object_id BIGINT NOT NULL DEFAULT '0',param_name VARCHAR(255) NOT NULL DEFAULT '',INDEX object_id(object_id),PRIMARY KEY (events_objects_id)) CHARACTER SET=utf8";
                                worker.Execute(z);

                                if (!worker.GetFieldsInTable("f_accounts").Contains("show_debt"))
                                    worker.AlterTableAdd("f_accounts", "show_debt", "TINYINT(1)", false, "0");//Показывать долг пользователям на сайте и API
                                if (!worker.GetFieldsInTable("f_transfer_servers").Contains("company_id"))
                                    worker.AlterTableAdd("f_transfer_servers", "company_id", "bigint(20)", "");//ID компании ретранслятора - чтобы ретранслятор был общесерверным
                                if (!worker.GetFieldsInTable("f_accounts").Contains("bal_type"))
                                    worker.AlterTableAdd("f_accounts", "bal_type", "int(4)", false, "1");
                                if (!worker.GetFieldsInTable("f_account_payments").Contains("bal_type"))
                                    worker.AlterTableAdd("f_account_payments", "bal_type", "int(4)", false, "1");
                                if (!worker.GetFieldsInTable("f_users_company").Contains("sms_source"))
                                    worker.AlterTableAdd("f_users_company", "sms_source", "varchar(255)", true, "null");
                                if (!worker.GetFieldsInTable("f_users").Contains("tzid"))
                                    worker.AlterTableAdd("f_users", "tzid", "varchar(255)", true, "null");
                                if (!worker.GetFieldsInTable("f_sessions").Contains("tz_id"))
                                    worker.AlterTableAdd("f_sessions", "tz_id", "varchar(255)", true, "null");
                                if (!worker.GetFieldsInTable("f_schedules").Contains("tzid"))
                                    worker.AlterTableAdd("f_schedules", "tzid", "varchar(255)", true, "null");


                                if (!worker.GetFieldsInTable("f_transfer_servers").Contains("disp_id"))
                                    worker.AlterTableAdd("f_transfer_servers", "disp_id", "varchar(255)", true, "");

                                // Inside one transaction, finds the objects whose protocol has the
                                // protocol_type value in the condition. Their internal power
                                // sensor is then replaced by a battery sensor.
                                string tran = worker.TransactionBegin();
                                List<string> mo_list = worker.SelectList(new List<string>() { "f_objects as o", "f_protocols as p" }, "object_id", "p.protocol_type=cGuard and o.protocol_id=p.protocol_id", false, tran);
                                BaseManager um = new BaseManager(worker, (UsersManager)null);
                                ObjectsManager om = new ObjectsManager(um);
                                om.SetWorkWeb(culture);
                                foreach (FObject os in om.Objs)
                                {
                                    // Only objects from that list are handled. Objects without an
                                    // intpwr sensor are skipped through continue.
                                    if (mo_list.Contains(os.oid.ToString()))
                                    {
                                        string oPWRId = worker.SelectField(new List<string>() { "f_sensors as s", "f_sensors_types as sp" }, "sensor_id", "s.object_id=" + os.oid + " and sp.sensor_type_id=s.sensor_type_id and sp.sensor_sys_name=intpwr", tran);
                                        if (String.IsNullOrEmpty(oPWRId)) continue;
                                        string sens_sys_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=bat", tran);
                                        uint sens_sys_idd = 0;
                                        try { uint.TryParse(sens_sys_id, out sens_sys_idd); }
                                        catch { }
                                        // The intpwr sensor is deleted, its data column intpwr1 in
                                        // f_d_<oid> is renamed to bat1, and a bat sensor is
                                        // created from the type's input descriptions. All of this
                                        // runs under the same transaction.
                                        os.sensorManager.DeleteSensor(user_id, Convert.ToUInt64(oPWRId), tran);
                                        worker.AlterTableChange("f_d_" + os.oid, "intpwr1", "bat1", tran);
                                        List<NORTALIN.Sensors.SensorInDescr> inp = os.sensorManager.getINSensors(0, sens_sys_idd, tran);
                                        os.sensorManager.CreateSensor(user_id, sens_sys_idd, inp, null, "", true, culture, tran);
                                    }
                                }
                                // One commit covers all converted objects. An exception before
                                // this point goes to the outer catch without a commit.
                                worker.TransactionCommit(tran);

                                string err = worker.SelectField("f_server_properties", "value", "key=distribTimeSeconds");
                                if (String.IsNullOrEmpty(err))
                                {
                                    worker.Insert("f_server_properties", new List<string>() { "key", "value" }, new List<string>() { "distribTimeSeconds", "60" });
                                }

                                #region добавление действия пользователям
                                // Splits object-tree access into a group-tree base 1 and a new
                                // view base 2, shifting every other base id up by one.
                                tran = worker.TransactionBegin();
                                try
                                {
                                    // Actions and bases are read into memory before anything is
                                    // deleted. The saved copies are then written back with the new
                                    // base ids.
                                    List<fmActionsClass> lac = NORTALIN.Web.WebStatic.getActions(worker);
                                    List<fmActionsBaseClass> lab = NORTALIN.Web.WebStatic.getActionBase(worker);
                                    // Runs only while exactly 7 bases exist. After the insert
                                    // below there are 8, so a rerun skips it.
                                    if (lab.Count == 7)
                                    {
                                        worker.Delete("f_users_actions", "", tran);
                                        // Every base id except 1 is increased by 1, freeing id 2
                                        // for the inserted view base. For example, base 3 becomes
                                        // 4.
                                        worker.UpdateAdd("f_users_actions_base", "users_actions_base_id", 1, "users_actions_base_id<>1", tran);
                                        worker.UpdateWhere("f_users_actions_base", new List<string>() { "users_actions_base_name", "users_actions_base_descr" }, new List<string>() { "ActionsBaseTreeGroups", "ActionsBaseTreeGroupsDescr" }, "users_actions_base_id=1", tran);
                                        worker.Insert("f_users_actions_base", new List<string>() { "users_actions_base_id", "users_actions_base_name", "users_actions_base_descr" },
                                            new List<string>() { "2", "ActionsBaseTreeObjects", "ActionsBaseTreeObjectsDescr" }, tran);//просмотр только

                                        // An action on base 1 is saved again and also gets a new
                                        // action on base 2 for the same permission. Any other
                                        // action is saved with its base id plus one, matching the
                                        // shift above.
                                        for (int i = 0; i < lac.Count; i++)
                                            if (lac[i].IdActionBase == 1)
                                            {
                                                lac[i].Save(worker, tran);//права на дерево объектов - и уже выше мы создание дерева групп запретили
                                                new fmActionsClass(lac[i].IdPermission, 2).Save(worker, tran);//права на просмотр дерева объектов
                                            }
                                            else
                                            {
                                                lac[i].IdActionBase = lac[i].IdActionBase + 1;
                                                lac[i].Save(worker, tran);
                                            }
                                    }
                                    // On any exception the transaction is rolled back, so the
                                    // action and base tables keep their earlier state.
                                    worker.TransactionCommit(tran);
                                }
                                catch { worker.TransactionRollback(tran); }
                                #endregion

                                #region INSERT TYPES for email report
                                // Action types 67 to 71 are added or renamed.
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "67", "CreatedEmailReport" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "68", "UpdatedEmailReport" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "69", "DeletedEmailReport" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "70", "UserLogIn" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "71", "UserLogOut" });
                                #endregion

                                // Marks 3.3.0 as done so the 3.3.1 and 3.3.2 blocks below run
                                // next.
                                major = 3;
                                minor = 0;
                                LogVersionEndUpdate(worker, "3.3.0");
                            }
                            // minor is not advanced after 3.3.1, but the 3.3.2 guard (minor <= 1)
                            // still holds, so both blocks run in order.
                            if (major == 3 && minor <= 0)
                            {
                                LogVersionToUpdate(worker, "3.3.1");
                                if (!worker.GetFieldsInTable("f_transfer_servers").Contains("disp_id"))
                                    worker.AlterTableAdd("f_transfer_servers", "disp_id", "varchar(255)", true, "");

                                // Renames the protocol that the 3.0.9 step gave its longer name.
                                // Nothing happens when that name is not present.
                                worker.UpdateWhere("f_protocols", "protocol_name", "Гранит Протокол v3", "protocol_name=Гранит Навигатор - 02-04");

                                // Adds a combined (user_uid, srv_start, srv_stop) index. There is
                                // no existence check here, and the 3.4.0 step calls it again.
                                worker.AlterTableIndex("f_logs_report_stats", new List<string>() { "user_uid", "srv_start", "srv_stop" }, false);
                                LogVersionEndUpdate(worker, "3.3.1");
                            }
                            if (major == 3 && minor <= 1)
                            {
                                LogVersionToUpdate(worker, "3.3.2");
                                // single_payment and min_duration are added only when missing. The
                                // 3.4.0 step repeats both checks.
                                if (!worker.GetFieldsInTable("f_accounts").Contains("single_payment"))
                                    worker.AlterTableAdd("f_accounts", "single_payment", "double", false, "0");
                                // минимальное время событий
                                if (!worker.GetFieldsInTable("f_events").Contains("min_duration"))
                                    worker.AlterTableAdd("f_events", "min_duration", "int", false, "0");

                                // Gets the number of companies whose expiration_month differs from
                                // 6. If that number is 0, empty or not a number, every company's
                                // expiration_month is set to 0. A count of "3" keeps the values.
                                string month = worker.SelectField("f_users_company", "expiration_month", "expiration_month<>6", fmFunctionDB.Count);
                                bool update = true;
                                if (!String.IsNullOrEmpty(month))
                                {
                                    int value = 0;
                                    if (int.TryParse(month, out value))
                                    {
                                        if (value > 0)
                                            update = false;
                                    }
                                }

                                if (update)
                                    worker.UpdateAll("f_users_company", "expiration_month", "0");
                                LogVersionEndUpdate(worker, "3.3.2");
                            }
                        }
                        #endregion

                        #region 3.4.x
                        // Steps 3.4.0 to 3.4.3, following the same pattern as the 3.3.x steps.
                        if (major <= 4)
                        {
                            if (major < 4)
                            {
                                LogVersionToUpdate(worker, "3.4.0");
                                #region добавление таблицы для команд
                                // User-defined commands per company and protocol, indexed by
                                // (company_id, protocol_id) together.
                                string z = "CREATE TABLE IF NOT EXISTS f_user_command(command_id BIGINT(20) NOT NULL AUTO_INCREMENT,name VARCHAR(255) NOT NULL,company_id BIGINT(20) NOT NULL,protocol_id BIGINT(20) NOT NULL,cmd_text VARCHAR(255) NULL DEFAULT NULL, PRIMARY KEY (command_id),INDEX company_id_protocol_id (company_id, protocol_id)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                #endregion

                                worker.AlterTableIndex("f_logs_report_stats", new List<string>() { "user_uid", "srv_start", "srv_stop" }, false);

                                if (!worker.GetFieldsInTable("f_accounts").Contains("single_payment"))
                                    worker.AlterTableAdd("f_accounts", "single_payment", "double", false, "0");
                                if (!worker.GetFieldsInTable("f_events").Contains("min_duration"))
                                    worker.AlterTableAdd("f_events", "min_duration", "int", false, "0");

                                // smpp_id is added with default "0" and indexed in the same
                                // guarded block, so the index is created only together with the
                                // column.
                                if (!worker.GetFieldsInTable("f_send_task_history").Contains("smpp_id"))
                                {
                                    worker.AlterTableAdd("f_send_task_history", "smpp_id", "varchar(255)", false, "0");
                                    worker.AlterTableIndex("f_send_task_history", new List<string>() { "smpp_id" }, false);
                                }
                                if (!worker.GetFieldsInTable("f_send_task_history").Contains("dlvrd_status"))
                                    worker.AlterTableAdd("f_send_task_history", "dlvrd_status", "varchar(255)", true, "");
                                if (!worker.GetFieldsInTable("f_send_task_history").Contains("dlvrd_time"))
                                    worker.AlterTableAdd("f_send_task_history", "dlvrd_time", SqlDbType.DateTime, true, "null");
                                if (!worker.GetFieldsInTable("f_tasks").Contains("days"))
                                    worker.AlterTableAdd("f_tasks", "days", "varchar(50)", true, "");

                                #region добавляем данные в user_groups о показывать баланс
                                // show_balance defaults to 1, so existing user groups show the
                                // balance.
                                if (!worker.GetFieldsInTable("f_users_groups").Contains("show_balance"))
                                    worker.AlterTableAdd("f_users_groups", "show_balance", "tinyint(1)", false, "1"); 
                                #endregion
                                if (!worker.GetFieldsInTable("f_properties_types").Contains("show_vis"))
                                    worker.AlterTableAdd("f_properties_types", "show_vis", "tinyint(1)", false, "0");
                                if (!worker.GetFieldsInTable("f_properties").Contains("vis"))
                                    worker.AlterTableAdd("f_properties", "vis", "tinyint(1)", false, "0");

                                // Same reset as in the 3.3.2 step. After that step already set
                                // every company to 0, the count of values other than 6 is above 0,
                                // so nothing changes here.
                                string month = worker.SelectField("f_users_company", "expiration_month", "expiration_month<>6", fmFunctionDB.Count);
                                bool update = true;
                                if (!String.IsNullOrEmpty(month))
                                {
                                    int value = 0;
                                    if (int.TryParse(month, out value))
                                    {
                                        if (value > 0)
                                            update = false;
                                    }
                                }

                                if (update)
                                    worker.UpdateAll("f_users_company", "expiration_month", "0");

                                // Action types 78 to 80 are added or renamed.
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "78", "CommandCreate" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "79", "CommandChange" });
                                worker.InsertOrUpdate("f_users_actions_type", new List<string>() { "users_actions_type_id", "users_actions_type_name" }, new List<string>() { "80", "CommandDelete" });

                                major = 4;
                                minor = 0;
                                LogVersionEndUpdate(worker, "3.4.0");
                            }
                            // Each 3.4.x block sets minor to its own number, so exactly the steps
                            // after the stored minor run.
                            if (major == 4 && minor <= 0)
                            {
                                LogVersionToUpdate(worker, "3.4.1");
                                if (!worker.GetFieldsInTable("f_speed_limit").Contains("min_speed"))
                                    worker.AlterTableAdd("f_speed_limit", "min_speed", "int", false, "0");
                                minor = 1;
                                LogVersionEndUpdate(worker, "3.4.1");
                            }
                            if (major == 4 && minor <= 1)
                            {
                                LogVersionToUpdate(worker, "3.4.2");
                                // Runs the table creation query exposed by apiLogging. The 3.5.0
                                // step runs it again.
                                worker.Execute(apiLogging.create_query, "");
                                minor = 2;
                                LogVersionEndUpdate(worker, "3.4.2");
                            }
                            // The 3.4.3 step changes no data; it only advances minor to 3.
                            if (major == 4 && minor <= 2)
                            {
                                LogVersionToUpdate(worker, "3.4.3");
                                minor = 3;
                                LogVersionEndUpdate(worker, "3.4.3");
                            }
                        }
                        #endregion

                        #region 3.5.x
                        // Steps 3.5.0 to 3.5.4: distance, API log and report template tables,
                        // report access for groups, and fuelling control tables.
                        if (major <= 5)
                        {
                            if (major < 5)
                            {
                                LogVersionToUpdate(worker, "3.5.0");
                                #region таблицы дистанции sensor_distance и лог api_method
                                // Creation queries come from the classes that own each table, and
                                // Execute is called with an empty second argument.
                                worker.Execute(Sensors.f_sensor_distance.table_create, "");
                                worker.Execute(apiLogging.create_query, "");
                                worker.Execute(ReportStructure.reportTemplate.create_query, ""); 
                                #endregion
                                #region индексы
                                // Indexes on f_alarms.sens_event_id and f_properties.object_id are
                                // added only when they are not listed yet.
                                if (!worker.GetIndexesInTable("f_alarms").Contains("sens_event_id"))
                                    worker.AlterTableIndex("f_alarms", new List<string>() { "sens_event_id" }, false);
                                if (!worker.GetIndexesInTable("f_properties").Contains("object_id"))
                                    worker.AlterTableIndex("f_properties", new List<string>() { "object_id" }, false);
                                #endregion
                                major = 5;
                                minor = 0;
                                LogVersionEndUpdate(worker, "3.5.0");
                            }
                            if (major == 5 && minor <= 0)
                            {
                                LogVersionToUpdate(worker, "3.5.1");
                                // The column name is taken from fmGroupsUsersClass.id with '='
                                // removed, so the call reads every user group id.
                                List<string> allusers_groupsids = worker.SelectList(fmGroupsUsersClass.nameTable, fmGroupsUsersClass.id.Replace("=", ""));
                                if (allusers_groupsids != null)
                                    foreach (string user_permis_id in allusers_groupsids)
                                    {
                                        ulong u_p = Convert.ToUInt64(user_permis_id);
                                        // Groups that are not server administrators get the report
                                        // id system. Groups without admin access also get
                                        // extdevstatus and device_work. Rows are inserted without
                                        // checking whether they exist.
                                        if (!WebStatic.IsAdminServer(worker, u_p))
                                        {
                                            worker.Insert("f_users_groups_rep", new List<string>() { "users_groups_id", "rep_id" }, new List<string>() { user_permis_id, "system" });
                                        }
                                        if (!WebStatic.IsAccessAdmin(worker, u_p))
                                        {
                                            worker.Insert("f_users_groups_rep", new List<string>() { "users_groups_id", "rep_id" }, new List<string>() { user_permis_id, "extdevstatus" });
                                            worker.Insert("f_users_groups_rep", new List<string>() { "users_groups_id", "rep_id" }, new List<string>() { user_permis_id, "device_work" });
                                        }
                                    }
                                minor = 1;
                                LogVersionEndUpdate(worker, "3.5.1"); 
                            }
                            if (major == 5 && minor <= 1)
                            {
                                LogVersionToUpdate(worker, "3.5.2");
                                // phone_number is added as a non-null tinytext with an empty
                                // default.
                                if (!worker.GetFieldsInTable("f_accounts").Contains("phone_number"))
                                    worker.AlterTableAdd("f_accounts", "phone_number", "tinytext", false, "");
                                minor = 2;
                                LogVersionEndUpdate(worker, "3.5.2");
                            }
                            if (major == 5 && minor <= 2)
                            {
                                LogVersionToUpdate(worker, "3.5.3");
                                #region доп таблица шаблона для ост. накоп
                                // The report template query was already run in the 3.5.0 step. The
                                // motohours table is new here.
                                worker.Execute(ReportStructure.reportTemplate.create_query, "");
                                worker.Execute(Sensors.f_sensor_motohours.table_create, ""); 
                                #endregion
                                if (!worker.GetFieldsInTable(fmGroupsUsersClass.nameTable).Contains("supp_email"))
                                    worker.AlterTableAdd(fmGroupsUsersClass.nameTable, "supp_email", "tinytext", false, "");
                                minor = 3;
                                LogVersionEndUpdate(worker, "3.5.3"); 
                            }
                            if (major == 5 && minor <= 3)
                            {
                                LogVersionToUpdate(worker, "3.5.4");
                                //создание таблиц для контроля заправок
                                worker.Execute(geoZones.fmFuelingZoneControl.create_table, "");
                                worker.Execute(geoZones.fmFuelingZoneControl.create_obj_table, "");
                                minor = 4;
                                LogVersionEndUpdate(worker, "3.5.4");
                            }
                        }
                        #endregion

                        #region 3.6.0
                        // Step to 3.6.0: sensor identification tables, driver links, command
                        // index, and rebuilt f_o_i indexes.
                        if (major <= 6)
                        {
                            if (major < 6)
                            {
                                LogVersionToUpdate(worker, "3.6.0");
                                #region 1. таблицы идентификации 
                                // Two tables of sensor and object/parameter pairs, each with only
                                // an index and no primary key.
                                worker.Execute("create table if not exists f_sensors_nulls(sensor_id BIGINT(20) UNSIGNED NULL DEFAULT NULL, INDEX sensor_id(sensor_id)) CHARACTER SET=utf8", "");
                                worker.Execute("create table if not exists f_sensors_nulls2(object_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,protocol_sensor_id BIGINT(20) UNSIGNED NOT NULL, INDEX object_id_protocol_sensor_id (object_id, protocol_sensor_id)) CHARACTER SET=utf8", "");
                                #endregion
                                #region 2. Доп таблицы
                                //привязка водитель-объект
                                worker.Execute("CREATE TABLE IF NOT EXISTS f_driver_obj (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,driver_id BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,date DATETIME NULL DEFAULT NULL,PRIMARY KEY (uid),INDEX FK_f_driver_obj_f_objects (object_id),INDEX FK_f_driver_obj_f_trailers (driver_id),CONSTRAINT FK_f_driver_obj_f_objects FOREIGN KEY (object_id) REFERENCES f_objects (object_id),CONSTRAINT FK_f_driver_obj_f_drivers FOREIGN KEY (driver_id) REFERENCES f_drivers (driver_id)) CHARACTER SET=utf8", ""); 
                                // last_change is added with a fixed default date, followed by a
                                // combined (last_change, object_id) index.
                                if (!worker.GetFieldsInTable("f_command_msg").Contains("last_change"))
                                    worker.AlterTableAdd("f_command_msg", "last_change", "datetime", true, "2010-01-01 00:00:00");
                                if (!worker.GetIndexesInTable("f_command_msg").Contains("last_change_object_id"))
                                    worker.AlterTableIndex("f_command_msg", new List<string>() { "last_change", "object_id" }, false);
                                #endregion
                                #region 3. Таблица OI
                                // The three old f_o_i indexes are dropped when present, before the
                                // new set is added.
                                if (worker.GetIndexesInTable("f_o_i").Contains("oid_sid_pid"))
                                    worker.AlterTableDropIndex("f_o_i", "oid_sid_pid");
                                if (worker.GetIndexesInTable("f_o_i").Contains("oid_sid"))
                                    worker.AlterTableDropIndex("f_o_i", "oid_sid");
                                if (worker.GetIndexesInTable("f_o_i").Contains("dt_add"))
                                    worker.AlterTableDropIndex("f_o_i", "dt_add");
                                // The (oid, sid) index is created with the flag true. When the
                                // call reports -1, the table is emptied and the same index is
                                // attempted again on the empty table.
                                int ctr = worker.AlterTableIndex("f_o_i", new List<string>() { "oid", "sid" }, true);
                                if (ctr == -1)
                                {
                                    worker.Delete("f_o_i");
                                    worker.AlterTableIndex("f_o_i", new List<string>() { "oid", "sid" }, true);
                                }
                                // Two more combined indexes on f_o_i: (oid, pid) and (dt_add,
                                // pid).
                                worker.AlterTableIndex("f_o_i", new List<string>() { "oid", "pid" }, false);
                                worker.AlterTableIndex("f_o_i", new List<string>() { "dt_add", "pid" }, false);
                                #endregion
                                major = 6;
                                minor = 0;
                                LogVersionEndUpdate(worker, "3.6.0");
                            }
                        }
                        #endregion

                        #region 3.7.x
                        // Steps 3.7.0 to 3.7.4: company notify time zone, report visibility,
                        // indicator units, day info tables and session permission columns.
                        if (major <= 7)
                        {
                            if (major < 7)
                            {
                                LogVersionToUpdate(worker, "3.7.0");
                                #region 1. доп поля
                                if (!worker.GetFieldsInTable("f_users_company").Contains("notify_tz"))
                                    worker.AlterTableAdd("f_users_company", "notify_tz", "varchar(255)", true, "");
                                #endregion

                                #region Удаление отчёта по пробегу т.к. перепутаны
                                // Clears report_type motohours on every type except ign. The 3.8.1
                                // step sets ign to motohours again.
                                worker.UpdateWhere("f_sensors_types", "report_type", "null", "report_type=motohours and sensor_sys_name<>ign"); 
                                #endregion
                                #region таблица исключений

                                // System names of sensor types whose hidden sensors also get
                                // hidden in reports below.
                                HashSet<string> sensors = new HashSet<string>();
                                sensors.Add("cnt");
                                sensors.Add("sos");
                                sensors.Add("rfid");
                                sensors.Add("therm");
                                sensors.Add("lls");
                                sensors.Add("can_eng_temp");
                                sensors.Add("can_drt");
                                sensors.Add("can_dist");
                                sensors.Add("can_tank");
                                sensors.Add("can_weight");
                                sensors.Add("ign");
                                sensors.Add("dut");
                                sensors.Add("sumdut");
                                sensors.Add("drt");
                                sensors.Add("drt_inst");
                                sensors.Add("dut_distr");
                                sensors.Add("sumdut_distr");
                                sensors.Add("drt_distr");
                                sensors.Add("sos_di");
                                sensors.Add("addequip");
                                sensors.Add("seatbelt");
                                sensors.Add("lowbeam");
                                sensors.Add("aitherm");
                                sensors.Add("rfid_tar");
                                sensors.Add("can_rpm_cans");
                                sensors.Add("sumweight");
                                sensors.Add("pulse");
                                sensors.Add("summator");


                                // Reads every hidden sensor (sensor_vis = 0) with its object and
                                // its type's system name.
                                DataTable sens = worker.SelectTable(new List<string>() { "f_sensors", "f_sensors_types" }, new List<string>() { "f_sensors.sensor_id", "f_sensors.object_id", "f_sensors_types.sensor_sys_name" }, "f_sensors.sensor_vis=0 and f_sensors.sensor_type_id=f_sensors_types.sensor_type_id");
                                foreach (DataRow se in sens.Rows)
                                {
                                    string sname = se["sensor_sys_name"].ToString();
                                    // Sensors whose type is not in the set are left without a
                                    // report_vis property change.
                                    if (!sensors.Contains(sname))
                                    {
                                        continue;
                                    }
                                    // Any existing report_vis row for the sensor is deleted before
                                    // a new one with value "false" is inserted, so each sensor
                                    // keeps one such row.
                                    worker.Delete("f_properties", String.Format("sensor_id={0} and key=report_vis", se["sensor_id"].ToString()));

                                    worker.Insert("f_properties", new List<string>() { "object_id", "sensor_id", "key", "value" },
                                        new List<string>() { se["object_id"].ToString(), se["sensor_id"].ToString(), "report_vis", "false" });
                                    
                                }
                                #endregion
                                #region углы индикаторов
                                // Units for the seatbelt and lowbeam sensor types are taken from
                                // the translation table for ru-ru. They are written to all sensors
                                // of each type when that type exists.
                                string sensor_units = WebStatic.lang.translate("sensor_seatbelt_units", "ru-ru");
                                string sens_sys_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=seatbelt");
                                if (!String.IsNullOrEmpty(sens_sys_id))
                                {
                                    worker.UpdateWhere("f_sensors", "sensor_units", sensor_units, "sensor_type_id=" + sens_sys_id);
                                }
                                sensor_units = WebStatic.lang.translate("sensor_lowbeam_units", "ru-ru");
                                sens_sys_id = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=lowbeam");
                                if (!String.IsNullOrEmpty(sens_sys_id))
                                {
                                    worker.UpdateWhere("f_sensors", "sensor_units", sensor_units, "sensor_type_id=" + sens_sys_id);
                                }
                                #endregion
                                #region sensor depend
                                worker.Delete("f_properties_depend", "key=stationary_place");//был глюк на некоторых БД
                                #endregion
                                #region day_inf
                                // Creates the day info table and its protocol table from queries
                                // owned by SystemDayInf.
                                worker.Execute(ReportStructure.SystemDayInf.table_create, ""); 
                                worker.Execute(ReportStructure.SystemDayInf.table_proto_create, ""); 
                                #endregion
                                major = 7;
                                minor = 0;
                                LogVersionEndUpdate(worker, "3.7.0");
                            }

                            // Each 3.7.x block sets both major and minor to the level it reaches
                            // before logging the end.
                            if (major == 7 && minor <= 0)
                            {
                                LogVersionToUpdate(worker, "3.7.1");
                                #region Таблицы для вывода сессий
                                // Creates the terminal session table from the query owned by
                                // LoggingTerminalSource.
                                worker.Execute(LoggingTerminalSource.tableCreateQuery, ""); 
                                #endregion
                                major = 7;
                                minor = 1;
                                LogVersionEndUpdate(worker, "3.7.1");

                            }

                            if (major == 7 && minor <= 1)
                            {
                                LogVersionToUpdate(worker, "3.7.2");
                                #region IP - добавляем разрешения и запрещения IP
                                // allowed_ip and denied_ip are nullable text columns with an empty
                                // default.
                                if (!worker.GetFieldsInTable("f_users").Contains("allowed_ip"))
                                    worker.AlterTableAdd("f_users", "allowed_ip", "text", true, "");
                                if (!worker.GetFieldsInTable("f_users").Contains("denied_ip"))
                                    worker.AlterTableAdd("f_users", "denied_ip", "text", true, ""); 
                            
                                // only_view defaults to 0, so existing user groups keep full
                                // rights.
                                if (!worker.GetFieldsInTable(fmGroupsUsersClass.nameTable).Contains("only_view"))
                                    worker.AlterTableAdd(fmGroupsUsersClass.nameTable, "only_view", "tinyint(1)", false, "0");

                                #endregion
                                major = 7;
                                minor = 2;
                                LogVersionEndUpdate(worker, "3.7.2");
                            }


                            if (major == 7 && minor <= 2)
                            {
                                LogVersionToUpdate(worker, "3.7.3");
                                #region indexes
                                // Combined (object_id, date) index on driver links, added only
                                // when not listed yet.
                                if (!worker.GetIndexesInTable("f_driver_obj").Contains("object_id_date"))
                                    worker.AlterTableIndex("f_driver_obj", new List<string>() { "object_id", "date" }, false); 
                                #endregion
                                major = 7;
                                minor = 3;
                                LogVersionEndUpdate(worker, "3.7.3");
                            }

                            if (major == 7 && minor <= 3)
                            {
                                LogVersionToUpdate(worker, "3.7.4");
                                #region 1. Доп. поле с правами пользователя на объекты в сессии - уменьшение кода запросов.
                                // permiss and vis_objects store per-session object rights in
                                // f_sessions. permiss defaults to 0.
                                if (!worker.GetFieldsInTable("f_sessions").Contains("permiss"))
                                    worker.AlterTableAdd("f_sessions", "permiss", "tinyint(4)", false, "0");
                                if (!worker.GetFieldsInTable("f_sessions").Contains("vis_objects"))
                                    worker.AlterTableAdd("f_sessions", "vis_objects", "mediumtext", true, ""); 
                                #endregion
                                #region 2. Допполя для трейлеров. Учёт ФНР и расчёт начислений.
                                // Trailer fuel norm and cost are added when missing. The 3.8.1
                                // step repeats these checks for databases that skipped this block.
                                if (!worker.GetFieldsInTable("f_trailers").Contains("norma_fuel"))
                                    worker.AlterTableAdd("f_trailers", "norma_fuel", "double", false, "0");
                                if (!worker.GetFieldsInTable("f_trailers").Contains("cost"))
                                    worker.AlterTableAdd("f_trailers", "cost", "double", false, "0"); 
                                #endregion
                                major = 7;
                                minor = 4;
                                LogVersionEndUpdate(worker, "3.7.4");
                            }
                        }
                        #endregion

                        #region 3.8.x
                        // Steps 3.8.0 to 3.8.3: composite sensor tables, trailer fields, a report
                        // type reset and RFID links.
                        if (major <= 8)
                        {
                            if (major < 8)
                            {
                                LogVersionToUpdate(worker, "3.8.0");
                                // Composite sensor and composite element tables are created
                                // through their own classes' CreateTable methods.
                                CompositSensor.FCompositSensor.CreateTable(worker);
                                CompositSensor.FCompositElement.CreateTable(worker);
                                major = 8;
                                minor = 0;
                                LogVersionEndUpdate(worker, "3.8.0");
                            }
                            if (major == 8 && minor <= 0)
                            {
                                LogVersionToUpdate(worker, "3.8.1");
                                #region Добавленные или упущенные поля трейлера
                                if (!worker.GetFieldsInTable("f_trailers").Contains("norma_fuel"))
                                    worker.AlterTableAdd("f_trailers", "norma_fuel", "double", false, "0");
                                if (!worker.GetFieldsInTable("f_trailers").Contains("cost"))
                                    worker.AlterTableAdd("f_trailers", "cost", "double", false, "0");
                                #endregion
                                #region Замена отчёта Сумматора.
                                // The ign type gets report_type motohours again after the 3.7.0
                                // step cleared it.
                                worker.UpdateWhere("f_sensors_types", "report_type", "motohours", "sensor_sys_name=ign");
                                #endregion
                                major = 8;
                                minor = 1;
                                LogVersionEndUpdate(worker, "3.8.1");

                            }
                            if (major == 8 && minor <= 1)
                            {
                                LogVersionToUpdate(worker, "3.8.2");
                                #region Нормальная привязка сенсоров rfid
                                {
                                    // RFID-to-object links with date, indexed by (object_id,
                                    // date). The 3.8.3 step repeats this IF NOT EXISTS statement.
                                    worker.Execute("CREATE TABLE IF NOT EXISTS f_rfid_to_object (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,rfid BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,date DATETIME NULL DEFAULT NULL,PRIMARY KEY (uid),INDEX object_id_date(object_id,date)) CHARACTER SET=utf8", "");
                                }
                                #endregion
                                major = 8;
                                minor = 2;
                                LogVersionEndUpdate(worker, "3.8.2");
                            }
                            if (major == 8 && minor <= 2)
                            {
                                LogVersionToUpdate(worker, "3.8.3");
                                #region Нормальная привязка сенсоров rfid
                                {
                                    worker.Execute("CREATE TABLE IF NOT EXISTS f_rfid_to_object (uid BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT,rfid BIGINT(20) UNSIGNED NOT NULL DEFAULT '0',object_id BIGINT(20) UNSIGNED NULL DEFAULT NULL,date DATETIME NULL DEFAULT NULL,PRIMARY KEY (uid),INDEX object_id_date(object_id,date)) CHARACTER SET=utf8", "");
                                    // Loads every property keyed minRefuelingsValue or
                                    // minDrainValue.
                                    DataTable dt_prop = worker.SelectTable("f_properties", "key=minRefuelingsValue or key=minDrainValue", false);
                                    if (dt_prop != null)
                                    {
                                        foreach (DataRow dr in dt_prop.Rows)
                                        {
                                            string key = dr["key"].ToString();
                                            // Only minRefuelingsValue rows are processed, and
                                            // their sensor's rows are counted within the same
                                            // loaded set.
                                            if (key != "minRefuelingsValue") continue;
                                            string sensid = dr["sensor_id"].ToString();
                                            // A count of 1 means the sensor has no minDrainValue
                                            // yet. One is then inserted with the same value,
                                            // object and vis. For example, sensor 7 with only
                                            // minRefuelingsValue 5 gets minDrainValue 5.
                                            DataRow[] count = dt_prop.Select("sensor_id=" + sensid);
                                            if (count.Length == 1)
                                            {
                                                string data = dr["value"].ToString();
                                                string oid = dr["object_id"].ToString();
                                                string vvv = dr["vis"].ToString();
                                                worker.Insert("f_properties", new List<string>() { "key", "value", "object_id", "sensor_id", "vis" },
                                                    new List<string>() { "minDrainValue", data, oid, sensid, vvv });
                                            }
                                        }
                                        // For sensors of the drt_distr type, minRefuelingsValue
                                        // rows are deleted, and so are the dependency rows for
                                        // that type. This block runs only when dt_prop is not
                                        // null.
                                        string deltanasos = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=drt_distr");
                                        if (!String.IsNullOrEmpty(deltanasos))
                                        {
                                            List<string> deleteprops = worker.SelectList("f_sensors", "sensor_id", "sensor_type_id=" + deltanasos);
                                            foreach (string del in deleteprops)
                                            {
                                                worker.Delete("f_properties", "sensor_id=" + del + " and key=minRefuelingsValue");
                                            }
                                            worker.Delete("f_properties_depend", "sensor_type_id=" + deltanasos);
                                        }
                                    }
                                }
                                #endregion
                                major = 8;
                                minor = 3;
                                LogVersionEndUpdate(worker, "3.8.3");
                            }
                        }
                        #endregion

                        #region 3.9.x
                        // Steps 3.9.0 and 3.9.1: report designer table, payment info, composite
                        // and trailer fields, new f_o_i columns, sensor order and cached object
                        // sensors.
                        if (major <= 9)
                        {
                            if (major < 9)
                            {
                                LogVersionToUpdate(worker, "3.9.0");

                                #region конструктор отчётов - report_designers
                                // Report designs keyed by a 36-character GUID and indexed by
                                // company.
                                worker.Execute("CREATE TABLE IF NOT EXISTS f_report_designer (report_guid VARCHAR(36) NOT NULL, report_name VARCHAR(255) NOT NULL, report_structure MEDIUMTEXT NOT NULL, company_id BIGINT UNSIGNED NOT NULL, PRIMARY KEY (report_guid), INDEX company_id (company_id)) CHARACTER SET=utf8", "");
                                #endregion
                                if (!worker.GetFieldsInTable("f_account_payments").Contains("add_info"))
                                    worker.AlterTableAdd("f_account_payments", "add_info", "text", true, "");
                                major = 9;
                                minor = 0;
                                LogVersionEndUpdate(worker, "3.9.0");
                            }
                            #region 3.9.1
                            if (major == 9 && minor <= 0)
                            {
                                LogVersionToUpdate(worker, "3.9.1");
                                #region Создание таблиц 
                                // Creates the sensor act table from the query owned by
                                // f_sensor_act.
                                worker.Execute(Sensors.f_sensor_act.table_create, "");
                                if (!worker.GetFieldsInTable(CompositSensor.FCompositElement.tableName).Contains("control_zone_id"))
                                    worker.AlterTableAdd(CompositSensor.FCompositElement.tableName, "control_zone_id", "BIGINT", false, "0");//контроль геозоны для составного

                                if (!worker.GetFieldsInTable(Reference.fmTrailer.tableName).Contains("max_speed"))
                                    worker.AlterTableAdd(Reference.fmTrailer.tableName, "max_speed", "float", false, "0");

                                // order_level defaults to -1. FillSensorsLevelsInDB below writes
                                // the real order for each object.
                                if (!worker.GetFieldsInTable("f_sensors").Contains("order_level"))
                                    worker.AlterTableAdd("f_sensors", "order_level", "TINYINT", false, "-1");//порядок датчиков
                                #region обновление таблицы fm2oi
                                // f_o_i column changes share one try. The first failure skips the
                                // rest and is logged.
                                try
                                {
                                    if (!worker.GetFieldsInTable("f_o_i").Contains("gps"))
                                        worker.AlterTableAdd("f_o_i", "gps", "varchar(50)", true, "null");
                                    if (!worker.GetFieldsInTable("f_o_i").Contains("sens"))
                                        worker.AlterTableAdd("f_o_i", "sens", "text", true, "null");
                                    if (!worker.GetFieldsInTable("f_o_i").Contains("status"))
                                        worker.AlterTableAdd("f_o_i", "status", "text", true, "null");
                                    if (worker.GetFieldsInTable("f_o_i").Contains("ico"))
                                        worker.AlterTableDrop("f_o_i", "ico");
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("Error on updating FOI", ex);
                                }
                                #endregion
                                if (!worker.GetFieldsInTable("f_groups").Contains("email"))
                                    worker.AlterTableAdd("f_groups", "email", "tinytext", true, "null");

                                if (!worker.GetFieldsInTable("f_events_actions").Contains("use_obj_email"))
                                    worker.AlterTableAdd("f_events_actions", "use_obj_email", "tinytext", true, "null"); 
                                if (!worker.GetFieldsInTable("f_events_actions").Contains("use_objgrp_email"))
                                    worker.AlterTableAdd("f_events_actions", "use_objgrp_email", "tinytext", true, "null"); 
                                #endregion
                                if (!worker.GetFieldsInTable("f_protocols_sensors").Contains("units_type"))
                                    worker.AlterTableAdd("f_protocols_sensors", "units_type", "tinytext", true, "null");
                                if (!worker.GetFieldsInTable("f_protocols_sensors").Contains("formula"))
                                    worker.AlterTableAdd("f_protocols_sensors", "formula", "tinytext", true, "null");
                                if (!worker.GetFieldsInTable("f_protocols_sensors").Contains("filter"))
                                    worker.AlterTableAdd("f_protocols_sensors", "filter", "tinytext", true, "null");

                                #region Конец - удаление FOI - для перезаписи новыми ключами
                                // f_o_i is emptied after its column changes.
                                worker.Delete("f_o_i"); 
                                #endregion
                                #region добавление объектам порядка
                                // Removes distribTimeSeconds only when it still holds the default
                                // 60 inserted by earlier steps. A different value is kept.
                                worker.Delete("f_server_properties", "key=distribTimeSeconds and value=60");
                                // Loads every object through a temporary ObjectsManager in web
                                // mode with culture en-us.
                                BaseManager um = new BaseManager(worker, (UsersManager)null);
                                ObjectsManager om = new ObjectsManager(um);
                                om.SetWorkWeb("en-us");
                                
                                foreach (FObject os in om.Objs)
                                {
                                    try
                                    {
                                        // A failure while filling sensor levels is logged for that
                                        // object, and the loop goes on with the next one.
                                        os.sensorManager.FillSensorsLevelsInDB();
                                    }
                                    catch (Exception ex)
                                    {
                                        worker.AddError("update sensor orders. oid="+os.oid.ToString(), ex);
                                    }
                                    // This call is outside the try, so an exception here ends the
                                    // whole upgrade through the outer catch.
                                    os.sensorManager.CreateColumnsForCompositSensors();
                                }
                                #endregion
                                #region widget status sensors
                                try
                                {
                                    // Start time is kept so the completion message can report the
                                    // elapsed seconds.
                                    worker.Add("Updating WSS...");
                                    DateTime start = DateTime.Now;

                                    DataTable all = worker.SelectTable("f_objects", false);
                                    foreach (DataRow dr in all.Rows)
                                    {
                                        // тут делаем вид, что мы под админом находимся - чтобы корректно всё отобразить (права доступа на сенсоры - не начинаются с user_)
                                        FObject o = new FObject(worker, ulong.Parse(dr["object_id"].ToString()), true, "ru-ru", (DataTable)null);

                                        // Builds the widget sensor view of the object and stores
                                        // its serialized string in f_objects.wss.
                                        WebSimpleObjectSensors c = new WebSimpleObjectSensors();
                                        c.oid = o.oid;
                                        c.proto_id = o.protocol_id;
                                        c.sensors = o.sensorManager.getWSSS();

                                        worker.UpdateWhere("f_objects", "wss", c.GetSerString(true), "object_id=" + dr["object_id"].ToString());
                                    }
                                    // Elapsed time is reported in whole seconds, for example "42
                                    // s".
                                    worker.Add("Updating WSS completed", DateTime.Now.Subtract(start).TotalSeconds.ToString("F0") + " s");
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("Updating WSS ERROR", ex);
                                }

                                #endregion
                                major = 9;
                                minor = 1;
                                LogVersionEndUpdate(worker, "3.9.1");
                            }
                            #endregion

                        }
                        #endregion

                        #region 3.10.x
                        // Steps 3.10.0 and 3.10.1: API call times, cached object properties,
                        // protocol renames, and removal of one protocol parameter.
                        if (major <= 10)
                        {
                            if (major < 10)
                            {
                                LogVersionToUpdate(worker, "3.10.0");
                                // Last call time per user and method name, keyed by both together.
                                worker.Execute("CREATE TABLE IF NOT EXISTS f_extapi1 (user_id BIGINT(20) UNSIGNED NOT NULL, method_name VARCHAR(20) NOT NULL, last_time DATETIME NOT NULL, PRIMARY KEY (user_id, method_name)) CHARACTER SET=utf8", "");
                                if (!worker.GetFieldsInTable("f_objects").Contains("wsp"))
                                    worker.AlterTableAdd("f_objects", "wsp", "text", true, "null");
                                
                                try
                                {
                                    worker.Add("Updating WSP...");
                                    DateTime start = DateTime.Now;

                                    // Property, property type and dependency tables are read once
                                    // and passed to getObjectProperties for every object.
                                    DataTable all = worker.SelectTable("f_objects", false);
                                    DataTable properties = worker.SelectTable("f_properties", "sensor_id=0", false);
                                    DataTable prps_types = worker.SelectTable("f_properties_types", "own=obj or own=rep", false);
                                    DataTable dep = worker.SelectTable(new List<string>() { "f_properties_depend", "f_properties_types" }, "f_properties_depend.key=f_properties_types.sys_name");
                                    foreach (DataRow dr in all.Rows)
                                    {
                                        var oid = ulong.Parse(dr["object_id"].ToString());
                                        var protoid = uint.Parse(dr["protocol_id"].ToString());
                                        // Object properties are built for each object id and
                                        // protocol id. They are then serialized into
                                        // f_objects.wsp; ulong.Parse or uint.Parse throws on a
                                        // malformed id, and the catch ends the pass.
                                        var lpo = getObjectProperties(worker, oid, protoid, properties, "", prps_types, dep);
                                        WebSimpleProperties wsp = new WebSimpleProperties(lpo);
                                        worker.UpdateWhere("f_objects", "wsp", wsp.GetSerString(), "object_id=" + oid);
                                        
                                    }
                                    worker.Add("Updating WSP completed", DateTime.Now.Subtract(start).TotalSeconds.ToString("F0") + " s");
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("Updating WSS ERROR", ex);
                                }

                                //названия протоколов
                                worker.UpdateWhere("f_protocols", "protocol_name", "Navtelecom SIGNAL S-2115", "protocol_name=Signal-2115");
                                // Seven protocol records are renamed by their old names. After
                                // each rename, deleteXMLProtocol is called with that old name plus
                                // ".xml".
                                deleteXMLProtocol(worker,"Signal-2115.xml");

                                worker.UpdateWhere("f_protocols", "protocol_name", "Navtelecom SIGNAL S-2117", "protocol_name=Signal-2117");
                                deleteXMLProtocol(worker, "Signal-2117.xml");

                                worker.UpdateWhere("f_protocols", "protocol_name", "Navtelecom SIGNAL S-2551", "protocol_name=Signal-2551");
                                deleteXMLProtocol(worker, "Signal-2551.xml");

                                worker.UpdateWhere("f_protocols", "protocol_name", "Navtelecom SMART S-2330", "protocol_name=Смарт S-2330");
                                deleteXMLProtocol(worker, "Смарт S-2330.xml");

                                worker.UpdateWhere("f_protocols", "protocol_name", "Navtelecom SMART S-2331", "protocol_name=Смарт S-2331");
                                deleteXMLProtocol(worker, "Смарт S-2331.xml");

                                worker.UpdateWhere("f_protocols", "protocol_name", "Navtelecom SMART S-2332", "protocol_name=Смарт S-2332");
                                deleteXMLProtocol(worker, "Смарт S-2332.xml");

                                worker.UpdateWhere("f_protocols", "protocol_name", "Navtelecom SMART S-2333", "protocol_name=Смарт S-2333");
                                deleteXMLProtocol(worker, "Смарт S-2333.xml");

                                // Deletes one protocol parameter of the di type, with sensor_index
                                // 100 and the given extname, for the protocol found by name.
                                string protoid_g = worker.SelectField("f_protocols", "protocol_id", "protocol_name=Galileo v5");
                                string typedut = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=di");

                                worker.Delete("f_protocols_sensors", String.Format("protocol_id={0} and sensor_type_id={1} and sensor_index=100 and extname={2}", protoid_g, typedut, "Рефрижератор: Зона 1, режим разморозки"));
                                major = 10;
                                minor = 0;
                                LogVersionEndUpdate(worker, "3.10.0");
                            }
                            // Repeats the same parameter delete from 3.10.0. When that step
                            // already ran, the delete matches nothing.
                            if (major == 10 && minor <= 0)
                            {
                                LogVersionToUpdate(worker, "3.10.1");
                                // Block time per object for the multi-login service, keyed by oid,
                                // with the time set by the database.
                                string z = "CREATE TABLE IF NOT EXISTS f_objects_blocks_ml (oid BIGINT(20) UNSIGNED NOT NULL DEFAULT '0', b_time TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,\tPRIMARY KEY (oid)) CHARACTER SET=utf8";
                                worker.Execute(z);
                                if (!worker.GetFieldsInTable("f_sessions").Contains("only_view"))
                                    worker.AlterTableAdd("f_sessions", "only_view", "tinyint(4)", false, "0");
                                // geo_descr is added as a non-null varchar(255) with an empty
                                // default.
                                if (!worker.GetFieldsInTable("f_geozones").Contains("geo_descr"))
                                    worker.AlterTableAdd("f_geozones", "geo_descr", "varchar(255)", false, "");

                                string protoid_g = worker.SelectField("f_protocols", "protocol_id", "protocol_name=Galileo v5");
                                string typedut = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=di");
                                worker.Delete("f_protocols_sensors", String.Format("protocol_id={0} and sensor_type_id={1} and sensor_index=100 and extname={2}", protoid_g, typedut, "Рефрижератор: Зона 1, режим разморозки"));
                                major = 10;
                                minor = 1;
                                LogVersionEndUpdate(worker, "3.10.1");
                            }
                        }
                        #endregion
                    }
                    // Returns the version string as it was read before the steps ran, not the
                    // level reached.
                    return ver;
                }
                // Reached when the user is not a server administrator.
                return null;
            }
            catch (Exception ex)
            {
                // Logs the exception with the method name and returns null, the same result as a
                // refused or skipped upgrade.
                worker.AddError("CheckVersion()", ex);
                return null;
            }
        }

    }
}
