/*
 * Writes one row per API call to f_logs_api when logging is on, and moves rows up to the current
 * UTC time into f_logs_api_archive.
 */
namespace NORTALIN.Base {
    public static class apiLogging {
        // tables data
        public static string table_name = "f_logs_api";

        /// <summary>
        /// Schema of the log table; the archive statement below repeats the same columns.
        /// </summary>
        public static string create_query = "create table if not exists " + table_name + " (id bigint UNSIGNED NOT NULL AUTO_INCREMENT, method_name varchar(255), user_id bigint UNSIGNED NOT NULL, request_dt DATETIME NOT NULL, request_ms int not null default '0', PRIMARY KEY (id)) CHARACTER SET=utf8";

        // application data
        public static bool Logging = false;

        public static void addToLog(FMWork worker, string api_method, ulong user_id, System.DateTime request_time, int request_milisec)
        {
            if (!Logging) return;
            try {
                worker.Insert(table_name, new System.Collections.Generic.List<string> {"method_name", "user_id", "request_dt", "request_ms" }, new System.Collections.Generic.List<string> { api_method, user_id.ToString(), worker.GetDateTime(request_time), request_milisec.ToString()});
            } catch (System.Exception) { }
        }

        public static void archiveData(FMWork worker)
        {
            try
            {
                // The cutoff is taken once, so the copy and the delete both use the same bound.
                System.DateTime dat = System.DateTime.UtcNow;

                // The archive name is built from the table name, giving f_logs_api_archive.
                string table_name_archive = table_name + "_archive";

                // создадим таблицу в архиве, если она не была создана ранеее
                string query = "create table if not exists " + table_name_archive + " (id bigint UNSIGNED NOT NULL AUTO_INCREMENT, method_name varchar(255), user_id bigint UNSIGNED NOT NULL, request_dt DATETIME NOT NULL, request_ms int not null default '0', PRIMARY KEY (id)) CHARACTER SET=utf8";
                worker.Execute(query);

                // копируем данные в архив
                query = string.Format("insert into {0} (method_name,user_id,request_dt,request_ms) select method_name,user_id,request_dt,request_ms from {1} where request_dt<='{2}'", table_name_archive, table_name, worker.GetDateTime(dat));
                worker.Execute(query);
                // удаляем записи из таблицы
                worker.Delete(table_name, "request_dt<=" + worker.GetDateTime(dat));
            }
            catch (System.Exception ex)
            {
                // A failure at any step is logged, and the later steps are skipped.
                worker.AddError("archiveData in apiLogging", ex);
            }
        }
    }
}
