/*
 * Manages the database connections of one shard and runs its queries. There is a pool of worker
 * connections plus single dedicated log and FOI connections, all created lazily or on connect.
 * getConn picks a free connection, binding it to a transaction key when the query carries one.
 * When none is free, SleepGetConn waits and retries, or grows the pool. Each execute method calls
 * SetConnFree(false) on its connection in a finally block. The shard's table list and rules are
 * rebuilt from DataTables by CheckTablesAndRules, and a one-shot timer re-armed after every tick
 * checks the pool each second.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using NORTALIN;
using System.Threading;

namespace NORTALIN
{
    internal class FMW_Shard
    {
        private fmShardConfig _shard_config = null;
        /// <summary>
        /// The setter pushes the same config object to the log, FOI and every pooled connection.
        /// During construction the pool is still empty, so only later assignments reach pooled
        /// connections.
        /// </summary>
        internal fmShardConfig shard_config
        {
            get
            {
                return _shard_config;
            }
            set
            {
                _shard_config = value;
                if (ConnPool.ConnLOG!=null) ConnPool.ConnLOG.shard_config = _shard_config;
                if (ConnPool.ConnFOI != null) ConnPool.ConnFOI.shard_config = _shard_config;

                foreach (FMW_Connection conn in ConnPool.ConnPool)
                {
                    conn.shard_config = _shard_config;
                }
            }
        }

        internal FMWork worker = null;

        private System.Threading.Timer TimerPing;
        private System.Threading.TimerCallback timerDelegatePing;

        /// <summary>
        /// Set only while CheckTablesAndRules rebuilds the lists, so that checkTableName can
        /// briefly wait for the rebuild to finish.
        /// </summary>
        private bool tableschecking = false;
        /// <summary>
        /// Shared by all callers of checkTableName and reset to zero after any successful lookup,
        /// so ten consecutive failures across callers cause a rethrow.
        /// </summary>
        private int tablescheckingtrycounter = 0;

        internal FMW_Shard_Tables tables = new FMW_Shard_Tables();
        /// <summary>
        /// Entries here are merged into tables on the next filltables and then cleared, so they
        /// last only until the refresh after that.
        /// </summary>
        internal System.Collections.Hashtable tables5sec = new System.Collections.Hashtable(); //для временных таблиц

        internal List<FMW_Shard_Rule> rules = new List<FMW_Shard_Rule>();

        private FMW_pool ConnPool = new FMW_pool();

        private int ping_retry_counter = 0;

        public FMW_Shard(FMWork Worker, fmShardConfig _shard_config)
        {
            worker = Worker;
            shard_config = _shard_config;

            ShardConnect();

            timerDelegatePing = new TimerCallback(CheckConnection);
            // Due time 1000 ms with period -1 fires once; CheckConnection re-arms it at the end of
            // each run so checks never overlap.
            TimerPing = new Timer(timerDelegatePing, this, 1000, -1);
        }

        /// <summary>
        /// Only the shard with shard_id 1 creates the shared log connection, and only if none
        /// exists yet; every shard adds one pool connection.
        /// </summary>
        internal void ShardConnect()
        {
            // если это первый из шардов в первой базе, то надо создать основное соединение для логов
            if (shard_config.shard_id == 1 && ConnPool.ConnLOG == null)
                ConnPool.ConnLOG = createConn();
            // основной пул соединений для рабочих запросов
            ConnPool.AddConn(createConn(), true);
        }

        internal bool checkTableName(string table)
        {
            // Waits at most about 50 ms (10 sleeps of 5 ms) for a running refresh, then reads the
            // table list anyway.
            int delay = 10;
            while (tableschecking && delay-- > 0) System.Threading.Thread.Sleep(5);

            try
            {
                bool re = tables.Contains(table);
                tablescheckingtrycounter = 0;
                return re;
            }
            catch (Exception e)
            {
                // On a failed lookup it sleeps 10 ms and recurses; the tenth consecutive failure
                // rethrows the exception.
                tablescheckingtrycounter++;

                System.Threading.Thread.Sleep(10);

                if (tablescheckingtrycounter < 10)
                    return checkTableName(table);
                else
                    throw e;
            }
        }

        internal void CheckTablesAndRules(DataTable dt_shards_rules, DataTable dt_shards_tables)
        {
            try
            {
                // The finally block clears the flag even if a fill throws, so readers are never
                // left waiting on a stale flag.
                tableschecking = true;
                fillrules(dt_shards_rules);
                filltables(dt_shards_tables);
            }
            finally
            { tableschecking = false; }
        }

        /// <summary>
        /// Обновление списка правил шарда
        /// </summary>
        /// <param name="dt"></param>
        private void fillrules(DataTable dt)
        {
            // Builds the rule list in a new list and swaps the reference in, so code already
            // holding the old list keeps an unchanged copy; errors are reported and leave the
            // rules as they were.
            try
            {
                // правила для шарда
                DataRow[] dr_rules = dt.Select("shard_id=" + shard_config.shard_id);

                if (dr_rules == null) return;
                // No rows for this shard means the shard has no rules, so the current list is
                // emptied rather than kept.
                if (dr_rules.Length == 0)
                {
                    lock (rules)
                    { rules.Clear(); }
                    return;
                }

                List<FMW_Shard_Rule> new_rules = new List<FMW_Shard_Rule>();

                foreach (DataRow dr in dr_rules)
                {
                    string rule = dr["rule"].ToString();

                    // Rows without a rule are skipped; an empty params value is stored as an empty
                    // string.
                    if (string.IsNullOrEmpty(rule)) continue;

                    string param = dr["params"].ToString();
                    if (string.IsNullOrEmpty(param)) param = "";

                    new_rules.Add(new FMW_Shard_Rule() { _rule = rule, _params = param });
                }

                lock (rules)
                { rules = new_rules; }
            }
            catch (Exception ex)
            {
                worker.fmExceptionMessage("fill shard rules()", ex);
            }
        }

        /// <summary>
        /// Обновление списка таблиц шарда
        /// </summary>
        /// <param name="dt"></param>
        private void filltables(DataTable dt)
        {
            // Mirrors fillrules for table names: rows are filtered by this shard's id, rows
            // without a table name are dropped, and an empty rule is stored as "".
            try
            {
                // таблицы для шарда
                DataRow[] dr_tables = dt.Select("shard_id=" + shard_config.shard_id);

                if (dr_tables == null) return;
                if (dr_tables.Length == 0)
                {
                    lock (tables)
                    { tables.Clear(); }
                    return;
                }

                FMW_Shard_Tables new_tables = new FMW_Shard_Tables();

                foreach (DataRow dr in dr_tables)
                {
                    string table = dr["table_name"].ToString();
                    if (string.IsNullOrEmpty(table)) continue;
                    string rule = dr["rule"].ToString();
                    if (string.IsNullOrEmpty(rule)) rule = "";
                    new_tables.Add(table, rule);
                }

                lock (tables)
                {
                    tables = new_tables;

                    // Temporary entries are copied into the freshly built set and then cleared, so
                    // they survive this refresh but not the next one, which rebuilds only from
                    // database rows.
                    if (tables5sec.Count > 0)
                    {
                        lock (tables5sec)
                        {
                            foreach (DictionaryEntry item in tables5sec)
                            {
                                tables.Add(item.Key.ToString(), item.Value.ToString());
                            }
                            tables5sec.Clear();
                        } 
                    }
                }
            }
            catch (Exception ex)
            {
                worker.fmExceptionMessage("fill shard tables()", ex);
            }
        }

        private void CheckConnection(Object stateInfo)
        {
            try
            {
                // Stops the timer first, so a slow CheckConns cannot overlap the next tick.
                TimerPing.Change(-1, -1);

                // Errors are reported and swallowed, so one failing check does not stop later
                // ticks.
                ConnPool.CheckConns(shard_config.timeout_conn);
            }
            catch (Exception e)
            {
                worker.fmExceptionMessage("CheckConnection()", e);
            }
            finally
            { TimerPing?.Change(1000, -1); }
        }

        private FMW_Connection getConn(FMW_query query)
        {
            // Counts every call, including the recursive retries made by SleepGetConn, so it can
            // exceed the number of queries.
            lock (this) { statGetConnFL++; }

            // Log and FOI queries each use one dedicated connection. When it is busy, SleepGetConn
            // may create and return a new pool connection instead.
            if (query.query_destination == FMW_query_dest.LOG)
            {
                if (ConnPool.ConnLOG == null) ConnPool.ConnLOG = createConn();
                if (ConnPool.ConnLOG.IsConnFree()) return ConnPool.ConnLOG;
                else return SleepGetConn(query);
            }
            else if (query.query_destination == FMW_query_dest.FOI)
            {
                if (ConnPool.ConnFOI == null) ConnPool.ConnFOI = createConn();
                if (ConnPool.ConnFOI.IsConnFree()) return ConnPool.ConnFOI;
                else return SleepGetConn(query);
            }
            else
            {
                // A transactional query first reuses the connection already holding that
                // transaction. Otherwise it takes a free pool connection and begins the
                // transaction on it immediately.
                if (!string.IsNullOrEmpty(query.tranzID))
                {
                    FMW_Connection connTr = ConnPool.getTranzConn(query.tranzID);
                    if (connTr != null)
                    {
                        if (connTr.IsConnFree()) return connTr;
                        else return SleepGetConn(query);
                    }
                    else
                    {
                        connTr = ConnPool.getFreeConn();
                        if (connTr != null)
                        {
                            CheckTranzaction(query, connTr);
                            return connTr;
                        }
                        else
                        {
                            return SleepGetConn(query);
                        }
                    }
                }
                else
                {
                    // Counts only non-transactional requests for the general pool.
                    lock (this) { statGetConn++; }

                    FMW_Connection Conn1 = ConnPool.getFreeConn();
                    if (Conn1 != null) return Conn1;
                    else return SleepGetConn(query);
                }
            }
        }

        /// <summary>
        /// Decides between waiting and growing the pool. If the pool is flagged bad and has
        /// connections, it sleeps (timeout_ping*1000*2)/25 ms and retries up to 25 times; for
        /// example, timeout_ping 5 gives 400 ms waits, about 10 s in total, before throwing.
        /// Otherwise, a pool of 10 or fewer connections, or a query past 25 retries, gets a new
        /// connection. Larger busy pools sleep 10 ms and retry.
        /// </summary>
        private FMW_Connection SleepGetConn(FMW_query query)
        {
            lock (this) { statSleepGetConn++; }

            if (ConnPool.checkOfBadDB() && ConnPool.conn_count > 0)
            {
                if (query.NumberOfRetries < 25)
                {
                    System.Threading.Thread.Sleep((shard_config.timeout_ping * 1000 * 2) / 25);
                    query.NumberOfRetries++;
                    return getConn(query);
                }
                else
                {
                    throw new Exception("Bad connection to DB: " + shard_config.shard_name);
                }
            }

            if (ConnPool.conn_count <= 10 || query.NumberOfRetries > 25)
            {
                if (ConnPool.conn_count > shard_config.max_pool_size)
                {
                    throw new Exception("Reached the maximum number of connections to DB: " + shard_config.shard_name);
                }

                // The count is raised before creation and lowered again if the new connection is
                // not usable.
                ConnPool.inc_conn_count();

                FMW_Connection NewConn = createConn();

                // A new connection that reports itself not free is treated as a failed creation,
                // disposed and turned into an exception.
                if (!NewConn.IsConnFree())
                {
                    ConnPool.decr_conn_count();

                    NewConn.Dispose();
                    NewConn = null;
                    throw new Exception("Error create new connection to DB: " + shard_config.shard_name);
                }
                ConnPool.AddConn(NewConn, false);
                // The new connection goes straight to this caller instead of back through
                // getFreeConn.
                return NewConn;
            }
            else
            {
                System.Threading.Thread.Sleep(10);

                query.NumberOfRetries++;
                return getConn(query);
            }
        }

        /// <summary>
        /// Check4Alter may return a job, which the finally block ends with its time. Errors from
        /// end_job are only logged so they cannot replace the query's result or exception.
        /// </summary>
        internal int fmExecuteNonQuery(FMW_query query)
        {
            FMW_Connection Conn = null;
            FMW_Shard_Job job = null;
            try  // это обработка создания соединения
            {
                job = worker.ShardManager.Job_Manager.Check4Alter(query);

                Conn = getConn(query);

                // For a new transaction getConn has already begun it; this second call does
                // nothing then because transId is set. It still binds transactions on reused or
                // dedicated connections.
                CheckTranzaction(query, Conn);
                return Conn.fmExecuteNonQuery(query);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The connection is released on both success and failure; in a transaction it
                // keeps its transId, so getTranzConn can find it again.
                if (Conn != null)
                    Conn.SetConnFree(false);

                try
                {
                    if (job != null) job.end_job(worker, job.getJobTime());
                }
                catch (Exception ex)
                {
                    worker.fmExceptionMessage("end_job error", ex);
                }
            }
        }

        internal System.Data.DataTable fmExecuteToDataTable(FMW_query query)
        {
            FMW_Connection Conn = null;
            try  // это обработка создания соединения
            {
                Conn = getConn(query);
                CheckTranzaction(query, Conn);
                return Conn.fmExecuteToDataTable(query);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (Conn != null)
                    Conn.SetConnFree(false);
            }
        }

        /// <summary>
        /// Получение выполняемых alters
        /// </summary>
        /// <returns></returns>
        public List<string> getAlters()
        {
            // Runs the driver-specific query from getAltersQueryString and returns the first
            // column of each row. An empty query string or any error yields an empty list, with
            // the error logged through AddError.
            FMW_Connection Conn = null;
            try
            {
                List<string> dt = new List<string>();

                FMW_query query = new FMW_query();
                query.query_type = FMW_query_type.SELECT;
                query.DBtype = shard_config.driver_type;

                Conn = getConn(query);

                query.query = Conn.getAltersQueryString();

                if (string.IsNullOrEmpty(query.query))
                    return dt;

                System.Data.DataTable dt1 = Conn.fmExecuteToDataTable(query);

                for (int i = 0; i < dt1.Rows.Count; i++)
                    dt.Add(dt1.Rows[i][0].ToString());

                return dt;
            }
            catch (Exception e)
            {
                worker.AddError("getAlters, DB=" + shard_config.shard_name, e);
                return new List<String>();
            }
            finally
            {
                if (Conn != null)
                    Conn.SetConnFree(false);

            }
        }

        /// <summary>
        /// Получить соединение, в котором уже выполняется транзакция 
        /// </summary>
        /// <param name="transId"></param>
        /// <returns></returns>
        internal FMW_Connection FindConnWithTranz(string transId)
        {
            // если есть лог шард в этой базе
            if (ConnPool.ConnLOG != null && ConnPool.ConnLOG.transId == transId)
                return ConnPool.ConnLOG;

            // если есть FOI шард в этой базе
            if (ConnPool.ConnFOI != null && ConnPool.ConnFOI.transId == transId)
                return ConnPool.ConnFOI;

            // Checks the log and FOI connections before the pool, so a transaction started on a
            // dedicated connection is found as well.
            return ConnPool.getTranzConn(transId);
        }

        /// <summary>
        /// Starts a transaction on a connection that has none yet. The key's text before the first
        /// '_' becomes the command timeout: "30_&lt;guid&gt;" gives 30, while "-1_..." or a key
        /// without '_' (Substring throws and is caught) leaves -1.
        /// </summary>
        private static void CheckTranzaction(FMW_query query, FMW_Connection conn)
        {
            // проверка на первое обращение в транзакции
            if (conn.transId == "" && query.tranzID != "")
            {
                try // runtime время выполнения транзакции = время таймаута
                {
                    conn.TranzCommandTimeout = -1;
                    int tmeout = int.Parse(query.tranzID.Substring(0, query.tranzID.IndexOf('_')));
                    if (tmeout >= 0)
                        conn.TranzCommandTimeout = tmeout;
                }
                catch { }

                // The transaction is opened before transId is set, so a failing begin leaves the
                // connection unbound.
                conn.ConnectionBegin();
                conn.transId = query.tranzID;
            }
        }

        /// <summary>
        /// Начало транзакции. формирование ключа транзакции
        /// </summary>
        /// <returns></returns>
        internal string ConnectionBegin(int timeout)
        {
            // Produces the key parsed by CheckTranzaction, e.g. timeout 30 gives "30_" followed by
            // a new GUID.
            return timeout.ToString() + "_" + System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Выполнить команду - commit или rollback
        /// </summary>
        /// <param name="transId"></param>
        internal void TransactionAction(string transId, bool commit)
        {
            // An empty key or one with no matching connection is ignored silently.
            if (!string.IsNullOrEmpty(transId))
            {
                FMW_Connection Conn = FindConnWithTranz(transId);
                if (Conn != null)
                {
                    try
                    {
                        Conn.TransactionAction(commit);
                    }
                    catch (Exception ex)
                    { throw ex; }
                    finally
                    {
                        // The key is cleared and the connection released even when commit or
                        // rollback throws, so the connection returns to general use.
                        Conn.transId = "";
                        Conn.SetConnFree(false);
                    }
                }
            }
        }

        private FMW_Connection createConn()
        {
            try
            {
                // Only PostgreSQL, MySQLData and SQLite produce a connection; every other type
                // falls through to the throw below, wrapped with "FMW_Shard createConn".
                switch (shard_config.driver_type)
                {
                    case fmDBMSenum.MySQL_ODBC:
                        break;
                    case fmDBMSenum.Microsoft_SQL10:
                        break;
                    case fmDBMSenum.PostgreSQL:
                        return new FMW_Connection_NPGSQL(worker, shard_config);
                    case fmDBMSenum.MySQLData:
                        return new FMW_Connection_MySQLData(worker, shard_config);
                    case fmDBMSenum.SQLite:
                        return new FMW_Connection_SQLite(worker, shard_config);
                }
                throw new Exception("FMW_Shard create NotImplemented DB type");
            }
            catch (Exception ex)
            {
                throw new Exception("FMW_Shard createConn", ex);
            }
        }

        /// <summary>
        /// Проверка доступности базы
        /// </summary>
        /// <returns></returns>
        internal bool Ping()
        {
            // True unless the pool reports the database as bad.
            return (ConnPool.checkOfBadDB() == false);
        }

        internal string getState()
        {
            try
            {
                // Semicolon-separated fields: database ok, FOI present, log present, conn_count,
                // conn_count_inlist, then the three counters. An example is "1;0;1;4;4;120;100;3".
                return string.Format("{0};{1};{2};{3};{4};{5};{6};{7}",
                    (ConnPool.checkOfBadDB() ? "0" : "1"),
                    (ConnPool.ConnFOI!=null ? "1" : "0"),
                    (ConnPool.ConnLOG != null ? "1" : "0"),
                    ConnPool.conn_count.ToString(),
                    ConnPool.conn_count_inlist.ToString(),
                    statGetConnFL.ToString(),
                    statGetConn.ToString(),
                    statSleepGetConn.ToString()
                    );
            }
            finally
            {
                // The counters are reset after reading, so each report covers only the time since
                // the previous getState call.
                lock (this)
                {
                    statGetConnFL = 0;
                    statGetConn = 0;
                    statSleepGetConn = 0;
                }
            }
        }

        /// <summary>
        /// Request counters, changed only under lock(this) by getConn, SleepGetConn and getState.
        /// </summary>
        private int statGetConnFL = 0;
        private int statGetConn = 0;
        private int statSleepGetConn = 0;

        internal void Dispose()
        {
            // The timer is stopped before the pool is disposed, so no check runs against disposed
            // connections.
            if (TimerPing != null)
            {
                TimerPing.Change(-1, -1);
                TimerPing.Dispose();
                TimerPing = null;
            }
            ConnPool.Dispose();

            if (ConnPool.ConnFOI != null) ConnPool.ConnFOI.Dispose();
            if (ConnPool.ConnLOG != null) ConnPool.ConnLOG.Dispose();
        }

    }
}
