/*
 * Provides the MySQL-backed connection for one shard. It keeps one MySqlConnection and one
 * MySqlCommand, and every query, ping and transaction step reuses them. RebuildingConn disposes
 * both and recreates them, then PingSelect checks the new connection with a version query. Query
 * methods reset the command's timeout before each call, track the running request in
 * CurrentRequest, and wrap any failure in a new exception raised from their finally block. The
 * problemConn flag is shared by the rebuild and ping paths so that each outage is logged once and
 * each recovery is announced once.
 */
using System;
using System.Data;
using System.Threading;
using MySql.Data.MySqlClient;

namespace NORTALIN
{
    class FMW_Connection_MySQLData : FMW_Connection
    {
        /// <summary>
        /// Both stay null until the first rebuild, and they are set back to null when opening
        /// fails, which is how PingSelect knows it must rebuild.
        /// </summary>
        MySqlConnection Conn = null;
        MySqlCommand Cmd = null;

        bool problem_catch = false;

        internal FMW_Connection_MySQLData(FMWork Worker, fmShardConfig _Shard) : base(Worker, _Shard) { }

        #region Connection

        /// <summary>
        /// Holds a lock on this instance while it runs. It saves the earlier problemConn value so
        /// an open error is logged only on the change from healthy to failing: the first failure
        /// logs, and a second failure in a row finds old_prob true and stays silent.
        /// </summary>
        internal override bool RebuildingConn(bool save_free = true)
        {
            lock (this)
            {
                bool old_prob = problemConn;
                FreeConn = false;

                Dispose();
                Conn = new MySqlConnection(fmGetConnString());
                Cmd = new MySqlCommand("", Conn);
                Cmd.CommandTimeout = this.shard_config.timeout_command;
                // -1 means no transaction timeout is set. SetCmdTimeout applies it only when it is
                // above zero, and ConnectionBegin starts a transaction only when it is 0.
                TranzCommandTimeout = -1;
                try
                {
                    Conn.Open();
                    problemConn = false;
                    FreeConn = false;
                    // The new connection is open and non-null, so PingSelect goes straight to its
                    // version query rather than calling back into this method.
                    if (!PingSelect())
                        return false;
                    return true;
                }
                catch (Exception err)
                {
                    Conn = null;
                    Cmd = null;
                    problemConn = true;
                    if (!old_prob)
                        worker.AddError("Возникла проблема при открытии подключения. DB: " + this.shard_config.shard_name, err);
                    return false;
                }
                finally
                {
                    // Runs on success, on failure and on the early return. PingSelect passes false
                    // so its internal rebuilds leave the free flag alone.
                    if (save_free)
                        SetConnFree(false);
                }
            }
        }

        string fmGetConnString()
        {
            try
            {
                MySqlConnectionStringBuilder conn_str = new MySqlConnectionStringBuilder();
                conn_str.Add("SERVER", this.shard_config.shard_host);
                conn_str.Add("PORT", this.shard_config.db_port);
                if (!string.IsNullOrEmpty(this.shard_config.db_name))
                    conn_str.Add("DATABASE", this.shard_config.db_name);
                conn_str.Add("UID", this.shard_config.db_user);
                conn_str.Add("PASSWORD", this.shard_config.db_pass);
                conn_str.Add("CHARSET", "utf8");
                conn_str.Add("POOLING", false);
                conn_str.Add("ConnectionTimeout", this.shard_config.timeout_conn + 5);
                conn_str.Add("DefaultCommandTimeout", shard_config.timeout_command);
                conn_str.Add("Treat Tiny As Boolean", false);
                conn_str.Add("Allow User Variables", true);
                conn_str.Add("SslMode", "none");
                return conn_str.ConnectionString;
            }
            catch
            {
                return new MySqlConnectionStringBuilder().ConnectionString;
            }
        }

        /// <summary>
        /// Works in three stages: rebuild when the objects are missing, rebuild when the connection
        /// is closed, otherwise run a version query with the ping timeout.
        /// </summary>
        internal override bool PingSelect()
        {
            try
            {
                if (Conn == null || Cmd == null)
                {
                    if (RebuildingConn(false))
                        worker.Add("Ping()", "Подключение было восстановлено. DB: " + this.shard_config.shard_name);
                }
                if (Conn.State == ConnectionState.Closed)
                {
                    // The result of the rebuild is returned directly, because a successful rebuild
                    // has already pinged.
                    try { return RebuildingConn(false); }
                    catch (Exception err)
                    {
                        if (!problemConn)
                            worker.AddError("Ping Error. Conn.Open(). DB: " + this.shard_config.shard_name, err);
                        problemConn = true;
                        return false;
                    }
                }
                // This overwrites the shared command's timeout, which is why SetCmdTimeout runs
                // before every query.
                Cmd.CommandTimeout = this.shard_config.timeout_ping;
                Cmd.CommandText = "select version()";
                Cmd.ExecuteNonQuery();
                // Clears the failure flag and logs the recovery only once per outage.
                if (problemConn)
                {
                    problemConn = false;
                    worker.Add("Подключение к БД восстановлено. DB: " + shard_config.shard_name);
                }
                return true;
            }
            catch (Exception err)
            {
                if (!problemConn) worker.AddError("Ping Error. DB: " + this.shard_config.shard_name, err);
                problemConn = true;
                return false;
            }
        }

        #endregion

        #region ExecuteNonQuery
        /// <summary>
        /// Returns the affected row count. On any error, the exception thrown in finally replaces
        /// the -1 returned by catch, so callers always receive an exception and never the -1.
        /// </summary>
        internal override int fmExecuteNonQuery(FMW_query query)
        {
            Exception _err = null;
            DateTime _start = DateTime.UtcNow;
            try
            {
                int rows = 0;
                CurrentRequest = query;
                Cmd.CommandText = query.query;
                SetCmdTimeout(query);
                rows = Cmd.ExecuteNonQuery();
                return rows;
            }
            catch (Exception err)
            {
                _err = err;
                // When the connection is broken, it waits 100 ms and rebuilds so that the next
                // call finds a fresh connection. The failed query itself is not retried.
                if (err.Message.Contains("Connection must be valid and open") || err.InnerException.Message.Contains("Connection must be valid and open"))
                {
                    this.worker.AddError("Connection must be valid and open. DB: " + shard_config.shard_name + ". Try rebuild", err);
                    Thread.Sleep(100);
                    RebuildingConn(false);
                }
                return -1;
            }
            finally
            {
                CurrentRequest = null;
                if (_err != null)
                    throw new Exception($"fmExecuteNonQuery({query}). DB: {shard_config.shard_name}", _err);
            }
        }

        /// <summary>
        /// Timeouts are applied in priority order: the default, then the ALTER timeout, then a
        /// positive transaction timeout while transId is set. For example, with command 30, alter
        /// 600 and transaction 120 inside a transaction, an ALTER gets 120.
        /// </summary>
        void SetCmdTimeout(FMW_query query)
        {
            Cmd.CommandTimeout = shard_config.timeout_command;
            if (query.query_type == FMW_query_type.ALTER)
                Cmd.CommandTimeout = shard_config.timeout_alter;
            if (!string.IsNullOrEmpty(transId) && TranzCommandTimeout > 0)
                Cmd.CommandTimeout = TranzCommandTimeout;
        }
        #endregion

        #region ExecuteToDataTable
        /// <summary>
        /// Binds the query's parameters to the shared command and fills a new DataTable through an
        /// adapter. Like fmExecuteNonQuery, every failure surfaces as the wrapping exception thrown
        /// from finally.
        /// </summary>
        internal override System.Data.DataTable fmExecuteToDataTable(FMW_query query)
        {
            Exception _err = null;
            DataTable dt = new DataTable();
            DateTime _start = DateTime.UtcNow;
            try
            {
                Cmd.CommandText = query.query;
                foreach (var p in query.parameters) Cmd.Parameters.AddWithValue(p.Key, p.Value);
                SetCmdTimeout(query);

                using (var adap = new MySqlDataAdapter(Cmd))
                {
                    // Inside a transaction, the adapter's select command is given the command's
                    // transaction so the read belongs to it.
                    if (!string.IsNullOrEmpty(transId))
                        adap.SelectCommand.Transaction = Cmd.Transaction;
                    CurrentRequest = query;
                    adap.Fill(dt);
                }

                return dt;
            }
            catch (Exception err)
            {
                _err = err;
                if (err.Message.Contains("Connection must be valid and open") || err.InnerException.Message.Contains("Connection must be valid and open"))
                {
                    this.worker.AddError("Connection must be valid and open. DB: " + shard_config.shard_name + ". Try rebuild", err);
                    Thread.Sleep(100);
                    RebuildingConn(false);
                }
                return null;
            }
            finally
            {
                // The parameters must be cleared because the command is shared and the next query
                // would otherwise inherit them. The ?. covers a rebuild that failed and left Cmd
                // null.
                Cmd?.Parameters.Clear();
                CurrentRequest = null;
                if (_err != null)
                    throw new Exception($"fmExecuteToDataTable({query}). DB: {shard_config.shard_name}", _err);
            }
        }



        #endregion

        #region Tranzaction
        /// <summary>
        /// Pings first and throws if the ping fails. It begins a transaction on the shared command
        /// only when TranzCommandTimeout is 0. Any begin error is logged and rethrown.
        /// </summary>
        internal override void ConnectionBegin()
        {
            if (!Ping(false))
                throw (new Exception("Ping Bad in TransactionBegin. DB: " + shard_config.shard_name));
            try
            {
                if (TranzCommandTimeout == 0)
                    Cmd.Transaction = Conn.BeginTransaction();
            }
            catch (Exception err)
            {
                worker.fmExceptionMessage($"ConnectionBegin() in fmMySqlConnection. DB: {shard_config.shard_name}, module={this.worker.Module}", err);
                throw err;
            }
        }


        /// <summary>
        /// Commits or rolls back the command's transaction, and warns if the connection is still
        /// marked busy. It needs a non-empty transId and a non-null Cmd.Transaction, and throws
        /// otherwise.
        /// </summary>
        internal override void TransactionAction(bool commit)
        {
            try
            {
                if (!FreeConn)
                    this.worker.AddWarning("Query running on TransactionAction. DB: " + shard_config.shard_name);

                // When TranzCommandTimeout is not 0, nothing is committed or rolled back, and only
                // the reset in finally takes effect.
                if (TranzCommandTimeout == 0)
                    if (!string.IsNullOrEmpty(transId))
                    {
                        try
                        {
                            if (Cmd.Transaction != null)
                            {
                                if (commit)
                                    Cmd.Transaction.Commit();
                                else
                                {
                                    Cmd.Transaction.Rollback();
                                    this.worker.AddWarning("Для транзакции был выполнен Rollback. DB: " + shard_config.shard_name + ", transId=" + transId, "Список запросов: ");
                                }
                            }
                            else throw (new Exception("Cmd.Transaction null in TransactionAction"));
                        }
                        catch (Exception err)
                        {
                            this.worker.fmExceptionMessage("TransactionAction() error. DB: " + shard_config.shard_name + ", transId=" + transId, err);
                            throw err;
                        }
                    }
                    else
                        throw (new Exception("TransactionAction(): Транзакция не открыта. DB: " + shard_config.shard_name + ", transId=" + transId));
            }
            finally
            {
                // Runs even when commit or rollback throws, so this object always leaves its
                // transaction state after the call.
                TranzCommandTimeout = -1;
                transId = "";
            }
        }

        #endregion

        /// <summary>
        /// Lists the text of ALTER TABLE statements currently running on the server, skipping
        /// sleeping sessions.
        /// </summary>
        internal override string getAltersQueryString() { return @"SELECT `info` FROM INFORMATION_SCHEMA.PROCESSLIST WHERE `COMMAND` != 'Sleep' and `INFO` like 'alter table%'"; }


        #region fmMySQLConnection

        /// <summary>
        /// Cancels and disposes the command, then closes and disposes the connection, ignoring any
        /// errors so a rebuild can always go on. The fields keep their old references, and
        /// RebuildingConn overwrites them straight away.
        /// </summary>
        internal override void Dispose()
        {
            if (Cmd != null)
            {
                try
                {
                    Cmd.Cancel();
                    Cmd.Dispose();
                }
                catch { }
            }
            try
            {
                if (Conn != null)
                {
                    Conn.Close();
                    Conn.Dispose();
                }
            }
            catch { }
        }

        #endregion
    }
}
