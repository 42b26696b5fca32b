/*
 * Routes database queries to one of several database shards, with a main shard as the default and
 * the fallback. The constructor builds the main shard from the worker's main config and creates a
 * disabled one-shot timer. When CheckShardsUpdate runs, it reloads shard settings from f_w_shards,
 * applies any per-datacentre host overrides, creates or updates the shard objects, refreshes their
 * table and rule lists, and then re-arms itself. Query execution first calls ShardIdentified to
 * set query.shard, then delegates to that shard. CreateTableShardsIfNotExists creates the shard
 * bookkeeping tables in the main database when f_w_shards is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

namespace NORTALIN
{
    class FMW_ShardManager
    {
        /// <summary>
        /// Tracks unfinished shard jobs; Check4Jobs asks it whether a table's queries must be
        /// cached.
        /// </summary>
        internal FMW_Shard_Job_Manager Job_Manager;
        /// <summary>
        /// Secondary shards only; MainShard is never in this list. When it is empty, sharding is
        /// off and every query goes to MainShard. CheckShardsUpdate adds to it under a lock, while
        /// the routing methods read it without one.
        /// </summary>
        List<FMW_Shard> Shards = new List<FMW_Shard>();
        /// <summary>
        /// Built from worker.MainDBConfig. Its config is replaced or saved when the f_w_shards row
        /// with shard_id 1 is read.
        /// </summary>
        internal FMW_Shard MainShard;
        //Таблица f_o_i для FOI-шарда на PostgreSQL (уникальный ключ (oid,sid) - для ON CONFLICT в InsertOrUpdate)
        internal const string FOI_create_pg = "CREATE TABLE f_o_i (oid BIGINT NOT NULL DEFAULT 0, sid BIGINT NOT NULL DEFAULT 0, pid BIGINT NOT NULL DEFAULT 0, key VARCHAR(50) NULL, val DOUBLE PRECISION NULL, " +
            "dt TIMESTAMP NOT NULL DEFAULT '0001-01-01 00:00:00', dt_add TIMESTAMP NOT NULL, tval VARCHAR(255) NULL, gps VARCHAR(50) NULL, sens TEXT NULL, sens_st TEXT NULL, status TEXT NULL, ico VARCHAR(50) NULL, " +
            "st INT NOT NULL DEFAULT 5, UNIQUE (oid, sid)); CREATE INDEX ON f_o_i (dt_add, pid); CREATE INDEX ON f_o_i (sid, dt_add)";

        internal FMWork worker = null;
        /// <summary>
        /// One-shot timer for CheckShardsUpdate. Each run disables the timer and re-arms it only at
        /// the end, so runs never overlap.
        /// </summary>
        private Timer ShardPing;
        private TimerCallback timerDelegateShard;
        private Timer ShardStats;
        private TimerCallback timerDelegateShardStats;

        internal FMW_ShardManager(FMWork Worker)
        {
            worker = Worker;
            Job_Manager = new FMW_Shard_Job_Manager(worker);
            MainShard = new FMW_Shard(worker, worker.MainDBConfig);

            timerDelegateShard = new TimerCallback(CheckShardsUpdate);
            // A due time and period of -1 create the timer disabled, so the callback does not fire
            // here.
            ShardPing = new Timer(timerDelegateShard, this, -1, -1);
        }

        /// <summary>
        /// True once CheckShardsUpdate has loaded at least one secondary shard.
        /// </summary>
        internal bool ShardUsing()
        {
            if (Shards.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Returns the first shard in load order whose checkTableName accepts the table. A table
        /// that no secondary shard claims falls back to MainShard.
        /// </summary>
        internal FMW_Shard ShardIdentified(string table)
        {
            if (Shards.Count == 0)
            {// if no shards we execute in main
                return MainShard;
            }
            for (int j = 0; j < Shards.Count; j++)
            {
                if (j >= Shards.Count) break;
                if (Shards[j].checkTableName(table)) return Shards[j];
            }
            return MainShard;
        }

        fmShardConfig ShardCfgIdentified(string table)
        {
            return ShardIdentified(table).shard_config;
        }

        /// <summary>
        /// Sets fmwq.shard in place and leaves a preset shard untouched. The checks run in this
        /// order: no shards, then CREATE, then a query with no tables routed by destination (FOI
        /// table or f_logs), then a utc_timestamp probe, and otherwise an error with MainShard.
        /// Otherwise the first table decides the shard.
        /// </summary>
        internal void ShardIdentified(FMW_query fmwq)
        {
            if (fmwq.shard != null) return;
            if(Shards.Count == 0)
            {
                fmwq.shard = MainShard;
                return;
            }

            if (fmwq.query_type == FMW_query_type.CREATE)
            {
                ShardIdentified4Create(fmwq);
                return;
            }
            if (fmwq.tables.Count == 0)
            {
                if (fmwq.query_destination == FMW_query_dest.FOI)
                {
                    fmwq.shard = ShardIdentified(worker.FOI_table_name);
                    return;
                }
                if (fmwq.query_destination == FMW_query_dest.LOG)
                {
                    fmwq.shard = ShardIdentified("f_logs");
                    return;
                }
                // A query such as "select utc_timestamp()" names no table but only reads the
                // server clock, so it goes to the main shard without logging an error.
                if (fmwq.query.StartsWith("select utc_timestamp"))
                {
                    fmwq.shard = MainShard;
                    return;
                }

                worker.AddError("ShardIdentified", "query tables count = 0", fmwq.query);
                fmwq.shard = MainShard;
                return;
            }
            // With several tables, the first table still decides the shard even when the others
            // live elsewhere. The mismatch is only logged. Example: tables [f_d_1, f_users], with
            // f_d_1 on shard 2 and f_users on main, run on shard 2 and log "f_d_1, f_users, ".
            fmwq.shard = ShardIdentified(fmwq.tables[0]);
            bool equal = true;
            if(fmwq.tables.Count > 1)
            {
                foreach(string t in fmwq.tables)
                {
                    if (fmwq.shard.shard_config.shard_id != ShardIdentified(t).shard_config.shard_id)
                    {
                        equal = false;
                    }
                }
            }
            if(!equal)
            {
                string tbls = "";
                foreach (string t in fmwq.tables)
                {
                    tbls += t + ", ";
                }
                worker.AddError("ShardIdentified", tbls);
            }
        }
        /// <summary>
        /// Chooses where a new table is created. Exactly one table is required. The FOI table name,
        /// f_sessions and the f_d_ prefix map to the FOI, Sessions and FD rules, and any other name
        /// goes to main. The finally block runs on every return path. It registers a table placed
        /// on a secondary shard in that shard's tables and tables5sec and records it in
        /// f_w_shards_tables, so that later non-CREATE queries find it through checkTableName.
        /// </summary>
        private void ShardIdentified4Create(FMW_query fmwq)
        {
            FMW_ShardRule ShardFor = FMW_ShardRule.Base;
            try
            {
                if (fmwq.tables.Count == 0 || fmwq.tables.Count > 1)
                {
                    worker.AddError("ShardIdentified4Create", "query tables count = " + fmwq.tables.Count, fmwq.query);
                    fmwq.shard = MainShard;
                    return;
                }
                if (fmwq.tables[0] == worker.FOI_table_name)
                {
                    ShardFor = FMW_ShardRule.FOI;
                    fmwq.shard = shardByRule(ShardFor);
                    return;
                }
                if (fmwq.tables[0] == "f_sessions")
                {
                    ShardFor = FMW_ShardRule.Sessions;
                    fmwq.shard = shardByRule(ShardFor);
                    return;
                }
                if (fmwq.tables[0].StartsWith("f_d_"))
                {
                    ShardFor = FMW_ShardRule.FD;
                    fmwq.shard = shardByRule(ShardFor);
                    return;
                }
                fmwq.shard = MainShard;
            }
            finally
            {
                // The count check covers the early return with zero tables. A table placed on
                // MainShard is neither registered nor recorded.
                if (fmwq.tables.Count > 0 && fmwq.shard != MainShard)
                {
                    lock (fmwq.shard.tables5sec)
                    {
                        fmwq.shard.tables5sec.Add(fmwq.tables[0], ShardFor.ToString());
                    }
                    lock (fmwq.shard.tables)
                    {
                        fmwq.shard.tables.Add(fmwq.tables[0], ShardFor.ToString());
                    }
                    // The lookup is by table name alone, so a table already listed under any shard
                    // is not inserted a second time.
                    string check = worker.SelectField("f_w_shards_tables", "shard_id", "table_name=" + fmwq.tables[0], "");
                    if (string.IsNullOrEmpty(check)) worker.Insert("f_w_shards_tables", new List<string> { "shard_id", "table_name", "rule" }, new List<string> { fmwq.shard.shard_config.shard_id.ToString(), fmwq.tables[0], ShardFor.ToString() }, "");
                }
            }
        }
        /// <summary>
        /// Returns the first shard in Shards that has a rule with this name. For FD, params holds
        /// the maximum number of f_d_ tables; a shard is skipped when params is empty or not an
        /// integer, or when its limit is reached. Example: params "10" with 10 FD tables already
        /// gives 10 &lt; 10, which is false, so the next shard is tried. If nothing matches, the
        /// result is MainShard, whose own rules are not consulted here.
        /// </summary>
        private FMW_Shard shardByRule(FMW_ShardRule ruleType)
        {
            foreach(FMW_Shard shrd in Shards)
            {
                foreach(FMW_Shard_Rule rule in shrd.rules)
                {
                    if (rule._rule == ruleType.ToString())
                    {
                        if(ruleType == FMW_ShardRule.FD)
                        {
                            if(string.IsNullOrEmpty(rule._params))
                            {
                                continue;
                            }
                            int max = 0;
                            try
                            {
                                max = Int32.Parse(rule._params);
                            }
                            catch
                            {
                                continue;
                            }
                            int cnt = shrd.tables.getCountFD();
                            if (cnt < max) return shrd;
                        }
                        else return shrd;
                    }
                }
            }
            return MainShard;
        }
        

        internal fmDBMSenum ShardDBTypeIdentified(string table)
        {
            return ShardCfgIdentified(table).driver_type;
        }

        #region Database

        internal bool Ping()
        {
            return MainShard.Ping();
        }
        /// <summary>
        /// Routes the query first, so query.shard is always set before it is used.
        /// </summary>
        internal int fmExecuteNonQuery(FMW_query query)
        {
            ShardIdentified(query);

            return query.shard.fmExecuteNonQuery(query);
        }
        /// <summary>
        /// When a single-table query targets a table with an open job, the query's text and type go
        /// into f_w_queries instead, and true tells the caller it was cached.
        /// </summary>
        bool Check4Jobs(ref FMW_query query)
        {
            if (query.tables.Count == 1 && Job_Manager.Need2Cache(query.tables[0]))
            {//need to cache query
                
                worker.Insert("f_w_queries", new List<string> { "to_table", "q_type", "query" }, new List<string> { query.tables[0], query.query_type.ToString(), query.query }, "");
                return true;
            }
                return false;
        }
        internal DataTable fmExecuteToDataTable(FMW_query query)
        {
            ShardIdentified(query);

            return query.shard.fmExecuteToDataTable(query);
        }

        /// <summary>
        /// Opens no connection; it only builds a transaction id of the form timeout, underscore,
        /// new GUID, for example "30_" followed by the GUID. Shards later locate the connection
        /// holding it through FindConnWithTranz.
        /// </summary>
        internal string ConnectionBegin(int timeout)
        {
            return timeout + "_" + Guid.NewGuid().ToString();
        }
        /// <summary>
        /// The main shard is searched first, then each secondary shard in order. If no connection
        /// holds the id, the commit or rollback is still handed to the main shard. An empty id does
        /// nothing.
        /// </summary>
        internal void TransactionAction(string transId, bool commit)
        {
            if (string.IsNullOrEmpty(transId)) return;

            FMW_Shard s = MainShard;
            FMW_Connection Conn = MainShard.FindConnWithTranz(transId);
            if(Conn == null)
            {
                foreach (FMW_Shard s1 in Shards)
                {
                     Conn = s1.FindConnWithTranz(transId);
                     if (Conn != null)
                     {
                         s = s1;
                         break;
                     }
                }
            }
            s.TransactionAction(transId, commit);
        }

        /// <summary>
        /// Collects the main shard's alters followed by those of each secondary shard. Any
        /// exception yields an empty list rather than a partial one.
        /// </summary>
        public List<string> getAlters()
        {
            try
            {
                List<string> result = MainShard.getAlters();
                foreach (FMW_Shard s in Shards)
                {
                    result.AddRange(s.getAlters());
                }
                return result;
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }
        #endregion

        #region Config

        /// <summary>
        /// The timers are stopped before the shards are disposed, so a callback cannot run against
        /// shards that are already disposed.
        /// </summary>
        internal void Dispose()
        {
            if (ShardPing != null)
            {
                ShardPing.Change(-1, -1);
                ShardPing.Dispose();
                ShardPing = null;
            }
            if (ShardStats != null)
            {
                ShardStats.Change(-1, -1);
                ShardStats.Dispose();
                ShardStats = null;
            }
            foreach (FMW_Shard s in Shards)
            {
                s.Dispose();
            }
            MainShard.Dispose();
        }
        /// <summary>
        /// Returns null on success, or when the main config has no db_name; otherwise it returns an
        /// error message. Table names are listed with SHOW TABLES, or from sqlite_master for
        /// SQLite. Only the presence of f_w_shards is checked: if it exists, none of the other
        /// bookkeeping tables are created here.
        /// </summary>
        internal string CreateTableShardsIfNotExists()
        {
            try
            {
                if (Ping())
                {
                    if (!string.IsNullOrEmpty(MainShard.shard_config.db_name))
                    {
                        string query = "SHOW TABLES";
                        if (MainShard.shard_config.driver_type == fmDBMSenum.SQLite) query = "SELECT name FROM sqlite_master WHERE type = 'table'";
                        DataTable dt = worker.SelectTable(query, "");
                        if (dt != null)
                        {
                            bool shards_exists = false;
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                if (dt.Rows[i][0].ToString() == "f_w_shards")
                                {
                                    shards_exists = true;
                                    break;
                                }
                            }
                            if (!shards_exists)
                            {
                                CreateTableShards1();
                                CreateTableShards1datacentres();
                                CreateTableShards2();
                                CreateTableShards3();
                                // This must follow the creation of f_w_shards and
                                // f_w_shards_rules, because it inserts into both.
                                fillMainShard();
                            }
                            return null;
                        }
                        else return worker.fmExceptionMessage("CreateTableShardsIfNotExists(): В БД нет ни одной таблицы или произошла ошибка оператора Select");
                    }
                    return null;
                }
                else return worker.fmExceptionMessage("CreateTableShardsIfNotExists(): Не удалось подключиться к БД");
            }
            catch (System.Exception ex)
            {
                return worker.fmExceptionMessage("CreateTableShardsIfNotExists()", ex);
            }
        }

        

        /// <summary>
        /// Stores the main config as the first row of the newly created f_w_shards, so it normally
        /// receives the auto-increment id 1, which CheckShardsUpdate treats as the main shard. It
        /// then gives that shard the Base rule.
        /// </summary>
        private void fillMainShard()
        {
            ulong shardId = worker.InsertAndLastId("f_w_shards", new List<string> { "shard_name", "shard_driver", "shard_host", "db_port", "db_name", "db_user", "db_pass" }, new List<string> { "MainShard", MainShard.shard_config.shard_driver, MainShard.shard_config.shard_host, MainShard.shard_config.db_port.ToString(), MainShard.shard_config.db_name, MainShard.shard_config.db_user, MainShard.shard_config.db_pass }, "");
            worker.Insert("f_w_shards_rules", new List<string> { "shard_id", "rule" }, new List<string> { shardId.ToString(),"Base" }, "");
        }
        /// <summary>
        /// SQLite gets explicit DDL with an AUTOINCREMENT key. Other drivers go through
        /// worker.CreateTable with parallel lists of column names, types and defaults, whose
        /// defaults match the SQLite DDL (port 0, pool 15, timeouts 36000/5/30/50). Errors are
        /// logged and their message is returned.
        /// </summary>
        private string CreateTableShards1()
        {
            try
            {
                if (MainShard.shard_config.driver_type == fmDBMSenum.SQLite)
                {
                    worker.Execute("CREATE TABLE IF NOT EXISTS `f_w_shards` (shard_id Integer Primary key AUTOINCREMENT, `shard_name` Text NOT NULL, `shard_driver` Text NOT NULL, `shard_host` Text NOT NULL, `db_port` Int NOT NULL DEFAULT 0, `db_name` Text NOT NULL, `db_user` Text NOT NULL, `db_pass` Text NOT NULL, `max_pool_size` Int NOT NULL DEFAULT 15, `timeout_alter` Int NOT NULL DEFAULT 36000, `timeout_ping` Int NOT NULL DEFAULT 5, `timeout_command` Int NOT NULL DEFAULT 30, `timeout_conn` Int NOT NULL DEFAULT 50)", "");
                    return null;
                }

                List<string> cols = new List<string>() { "shard_id", "shard_name", "shard_driver", "shard_host", "db_port", "db_name", "db_user", "db_pass", "max_pool_size", "timeout_alter", "timeout_ping", "timeout_command", "timeout_conn" };
                List<SqlDbType> types = new List<SqlDbType>();
                // Thirteen types, one per entry of cols, in the same order.
                types.Add(SqlDbType.Int); types.Add(SqlDbType.Text); types.Add(SqlDbType.Text); types.Add(SqlDbType.Text); types.Add(SqlDbType.Int); types.Add(SqlDbType.Text); types.Add(SqlDbType.Text); types.Add(SqlDbType.Text); types.Add(SqlDbType.Int); types.Add(SqlDbType.Int); types.Add(SqlDbType.Int); types.Add(SqlDbType.Int); types.Add(SqlDbType.Int);

                worker.CreateTable("f_w_shards", cols, types, new string[] { "", "", "", "", "0", "", "", "", "15", "36000", "5", "30", "50" }, true, "");

                return null;
            }
            catch (System.Exception ex)
            {
                worker.fmExceptionMessage(String.Format("CreateTable({0})", "f_w_shards"), ex);
                return ex.Message;
            }
        }
        /// <summary>
        /// Per-datacentre overrides of a shard's host, port, user and password, read by
        /// refillCfgDataCentre.
        /// </summary>
        private string CreateTableShards1datacentres()
        {
            try
            {
                if (MainShard.shard_config.driver_type == fmDBMSenum.SQLite)
                {
                    worker.Execute("CREATE TABLE IF NOT EXISTS `f_w_shards_hosts` (uid Integer Primary key AUTOINCREMENT, datacentre_id Int NOT NULL DEFAULT 0, `datacentre_name` Text NOT NULL, `shard_id` Int NOT NULL DEFAULT 0, `shard_host` Text NOT NULL, `db_port` Int NOT NULL DEFAULT 0, `db_user` Text NOT NULL, `db_pass` Text NOT NULL)", "");
                    return null;
                }

                List<string> cols = new List<string>() { "datacentre_id", "datacentre_name", "shard_id", "shard_host", "db_port", "db_user", "db_pass" };
                List<SqlDbType> types = new List<SqlDbType>();
                types.Add(SqlDbType.Int); types.Add(SqlDbType.Text); types.Add(SqlDbType.Int); types.Add(SqlDbType.Text); types.Add(SqlDbType.Int); types.Add(SqlDbType.Text); types.Add(SqlDbType.Text);

                worker.CreateTable("f_w_shards_hosts", cols, types, new string[] { "", "", "", "", "0", "", "" }, false, "");

                return null;
            }
            catch (System.Exception ex)
            {
                worker.fmExceptionMessage(String.Format("CreateTable({0})", "f_w_shards_hosts"), ex);
                return ex.Message;
            }
        }
        /// <summary>
        /// Maps each table name to its shard id and the rule that placed it there;
        /// ShardIdentified4Create writes to it.
        /// </summary>
        private string CreateTableShards2()
        {
            try
            {
                if (MainShard.shard_config.driver_type == fmDBMSenum.SQLite)
                {
                    worker.Execute("CREATE TABLE IF NOT EXISTS `f_w_shards_tables` (uid Integer Primary key AUTOINCREMENT, `shard_id` Int NOT NULL DEFAULT 0, `table_name` Text NOT NULL, `rule` Text NOT NULL)", "");
                    return null;
                }

                List<string> cols = new List<string>() { "shard_id", "table_name", "rule" };
                List<SqlDbType> types = new List<SqlDbType>();
                types.Add(SqlDbType.Int); types.Add(SqlDbType.Text); types.Add(SqlDbType.Text);

                worker.CreateTable("f_w_shards_tables", cols, types, new string[] { "0", "", "" }, false, "");

                return null;
            }
            catch (System.Exception ex)
            {
                worker.fmExceptionMessage(String.Format("CreateTable({0})", "f_w_shards_tables"), ex);
                return ex.Message;
            }
        }
        /// <summary>
        /// Lists each shard's rules. params is nullable and holds, for FD, the table limit that
        /// shardByRule parses.
        /// </summary>
        private string CreateTableShards3()
        {
            try
            {
                if (MainShard.shard_config.driver_type == fmDBMSenum.SQLite)
                {
                    worker.Execute("CREATE TABLE IF NOT EXISTS `f_w_shards_rules` (uid Integer Primary key AUTOINCREMENT, `shard_id` Int NOT NULL DEFAULT 0, `rule` Text NOT NULL, `params` Text NULL)", "");
                    return null;
                }

                List<string> cols = new List<string>() { "shard_id", "rule", "params" };
                List<SqlDbType> types = new List<SqlDbType>();
                types.Add(SqlDbType.Int); types.Add(SqlDbType.Text); types.Add(SqlDbType.Text);

                // A null default leaves params nullable, unlike the empty-string defaults of the
                // other columns.
                worker.CreateTable("f_w_shards_rules", cols, types, new string[] { "0", "", null }, false, "");

                return null;
            }
            catch (System.Exception ex)
            {
                worker.fmExceptionMessage(String.Format("CreateTable({0})", "f_w_shards_rules"), ex);
                return ex.Message;
            }
        }
        /// <summary>
        /// Acts only for SQLite; for other drivers it returns null without creating anything.
        /// </summary>
        private string CreateTableShards4()
        {
            try
            {
                if (MainShard.shard_config.driver_type == fmDBMSenum.SQLite)
                {
                    worker.Execute("CREATE TABLE IF NOT EXISTS `f_w_shards_alter` (uid Integer Primary key AUTOINCREMENT, `shard_id` Int NOT NULL DEFAULT 0, `rule` Text NOT NULL, `params` Text NULL)", "");
                    return null;
                }

                return null;
            }
            catch (System.Exception ex)
            {
                worker.fmExceptionMessage(String.Format("CreateTable({0})", "f_w_shards_rules"), ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Timer callback that rebuilds the shard configuration from the main database. It returns
        /// early when the main shard does not answer a ping or f_w_shards is empty, yet the finally
        /// block still re-arms the timer.
        /// </summary>
        internal void CheckShardsUpdate(Object stateInfo)
        {
            try
            {
                // Disabled at once so that a slow refresh cannot overlap the next tick.
                ShardPing.Change(-1, -1);
                if (!Ping())
                {
                    return;
                }

                DataTable dt = worker.SelectTable("f_w_shards", false, "");

                if (dt == null || dt.Rows == null || dt.Rows.Count == 0) return;
                DataTable dt_shards_hosts = null;
                // Host overrides are read only when this worker has a datacentre; otherwise an
                // empty table stands in.
                if (worker.datacentre_id > 0) dt_shards_hosts = worker.SelectTable("f_w_shards_hosts", false, "");
                if (dt_shards_hosts == null || dt_shards_hosts.Rows == null) dt_shards_hosts = new DataTable();

                foreach (DataRow dr in dt.Rows)
                {
                    fmShardConfig shCfg = new fmShardConfig();
                    // Numeric columns go through Int32.Parse. A bad value throws, and the catch
                    // below ends the whole refresh for this cycle, so rows after it are not
                    // applied.
                    shCfg.shard_id = Int32.Parse(dr["shard_id"].ToString());
                    shCfg.shard_name = dr["shard_name"].ToString();
                    shCfg.shard_driver = dr["shard_driver"].ToString();
                    shCfg.shard_host = dr["shard_host"].ToString();
                    shCfg.db_port = Int32.Parse(dr["db_port"].ToString());
                    shCfg.db_name = dr["db_name"].ToString();
                    shCfg.db_user = dr["db_user"].ToString();
                    shCfg.db_pass = dr["db_pass"].ToString();
                    shCfg.max_pool_size = Int32.Parse(dr["max_pool_size"].ToString());
                    shCfg.timeout_alter = Int32.Parse(dr["timeout_alter"].ToString());
                    shCfg.timeout_ping = Int32.Parse(dr["timeout_ping"].ToString());
                    shCfg.timeout_command = Int32.Parse(dr["timeout_command"].ToString());
                    shCfg.timeout_conn = Int32.Parse(dr["timeout_conn"].ToString());

                    worker.CheckDriver(shCfg);

                    if (worker.datacentre_id > 0)
                    {
                        shCfg.datacentre_id = worker.datacentre_id;
                        refillCfgDataCentre(shCfg, dt_shards_hosts);
                    }

                    FMW_Shard shrd = null;
                    // shard_id 1 is the main shard. Without a datacentre, a row that differs from
                    // the current main config leads to the in-memory config being saved with Save
                    // and kept. Otherwise the row's config replaces it.
                    if (shCfg.shard_id == 1)
                    {
                        if(worker.datacentre_id == 0 && !MainShard.shard_config.CheckEqual(shCfg))
                        {
                            MainShard.shard_config.Save(worker);
                        }
                        else MainShard.shard_config = shCfg;
                    }
                    else
                    {
                        // An existing shard with the same id keeps its object and receives the new
                        // config; only unseen ids create new shards. Ids that have disappeared
                        // from f_w_shards stay in Shards.
                        foreach (FMW_Shard r_shrd in Shards)
                        {
                            if (r_shrd.shard_config.shard_id == shCfg.shard_id) shrd = r_shrd;
                        }
                        if (shrd == null)
                        {
                            shrd = new FMW_Shard(worker, shCfg);
                            lock (Shards)
                            {
                                Shards.Add(shrd);
                            }
                        }
                        shrd.shard_config = shCfg;
                    }
                }
                // With no secondary shards, the table and rule lists are not loaded.
                if (Shards.Count == 0) return;

                dt = worker.SelectTable("f_w_shards_tables", false, "");
                DataTable dt_rules = worker.SelectTable("f_w_shards_rules", false, "");
                string check = "";
                foreach (FMW_Shard shrd in Shards)
                {
                    shrd.CheckTablesAndRules(dt_rules, dt);
                    check += shrd.shard_config.shard_name + ", ";
                }
                //FOI-шард на PostgreSQL: f_o_i создается здесь (в BaseManager - определение для MySQL)
                FMW_Shard foi = shardByRule(FMW_ShardRule.FOI);
                // When the FOI rule resolves to a PostgreSQL shard that does not yet know the FOI
                // table, the table is created there with FOI_create_pg. shardByRule may also
                // return MainShard here.
                if (foi.shard_config.driver_type == fmDBMSenum.PostgreSQL && !foi.checkTableName(worker.FOI_table_name)) worker.Execute(FOI_create_pg, "");
            }
            catch (Exception ex)
            {
                worker.fmExceptionMessage("CheckShardsUpdate()", ex);
            }
            finally
            {
                int shard_timeout = 5000;
                try
                {
                    // timeout_ping is in seconds: 5 becomes 5000 ms. If reading it throws, 5
                    // seconds is used.
                    shard_timeout = MainShard.shard_config.timeout_ping * 1000;
                }
                catch
                {
                    shard_timeout = 5 * 1000;
                }
                try
                {
                    // A period of -1 keeps the timer one-shot, to be re-armed by the next run.
                    ShardPing.Change(shard_timeout, -1);
                }
                catch
                { }
            }
        }
        /// <summary>
        /// Filters the host rows by this worker's datacentre and the shard id. Each match
        /// overwrites host, port, user and password and appends " from " plus the datacentre name,
        /// so shard "S2" in datacentre "DC1" becomes "S2 from DC1". db_name is never overridden.
        /// With several matches, the last one sets the connection fields and the name collects
        /// every suffix.
        /// </summary>
        void refillCfgDataCentre(fmShardConfig shcfg, DataTable dt_shards_hosts)
        {
            try
            {
                if (dt_shards_hosts.Rows.Count == 0) return;
                DataRow[] dr = dt_shards_hosts.Select(String.Format("datacentre_id={0} and shard_id={1}", shcfg.datacentre_id, shcfg.shard_id));
                if (dr == null) return;
                if (dr.Length == 0) return;
                foreach (DataRow r in dr)
                {
                    shcfg.shard_name = shcfg.shard_name + " from " + r["datacentre_name"].ToString();
                    shcfg.shard_host = r["shard_host"].ToString();
                    shcfg.db_port = Int32.Parse(r["db_port"].ToString());
                    shcfg.db_user = r["db_user"].ToString();
                    shcfg.db_pass = r["db_pass"].ToString();
                }
            }
            catch(Exception ex)
            {
                worker.fmExceptionMessage("refillCfgDataCentre", ex);
            }
        }
        /// <summary>
        /// Appends one line per shard, main first, to worker.fileStat in the form "dd.MM.yyyy
        /// HH:mm:ss;module;shard_name;state" with local time and CRLF. Any exception is swallowed.
        /// </summary>
        internal void Shard2stat(Object stateInfo)
        {
            try
            {
                string str = "";
                str = String.Format("{0};{1};{2};{3}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), worker.Module, MainShard.shard_config.shard_name, MainShard.getState());
                File.AppendAllText(worker.fileStat, str + "\r\n");
                foreach (FMW_Shard s in Shards)
                {
                    str = String.Format("{0};{1};{2};{3}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), worker.Module, s.shard_config.shard_name, s.getState());
                    File.AppendAllText(worker.fileStat, str + "\r\n");
                }
            }
            catch (Exception)
            {}
        }
        #endregion
    }
}
