/*
 * Wraps one PostgreSQL connection and a single reusable command for a shard. It opens them with
 * settings from shard_config, checks them with a version query, and runs every statement or table
 * fill through that same command. RebuildingConn disposes and reopens the pair, and PingSelect
 * calls it whenever the pair is missing or closed. Both execute methods recover from an error by
 * pinging and then retrying themselves once, with problem_catch stopping a second retry.
 * ConnectionBegin starts a transaction on Cmd and TransactionAction ends it, then clears transId
 * and TranzCommandTimeout.
 */
using Npgsql;
using System;
using System.Data;
using System.Net.NetworkInformation;

namespace NORTALIN
{
    /// <summary>
    /// Подключение к БД через сетевой клиент
    /// </summary>
    class FMW_Connection_NPGSQL : FMW_Connection
    {
        /// <summary>
        /// Conn and Cmd are replaced together by RebuildingConn and nulled together when opening
        /// fails. Every query here reuses Cmd, changing only its text, timeout and parameters.
        /// </summary>
        private NpgsqlConnection? Conn = null;
        private NpgsqlCommand? Cmd = null;

        /// <summary>
        /// Set while an execute method runs its one retry, so a failure inside that retry throws
        /// instead of pinging and retrying again. Each method resets it in a finally block.
        /// </summary>
        private bool problem_catch = false;

        internal FMW_Connection_NPGSQL(FMWork Worker, fmShardConfig _Shard) : base(Worker, _Shard)
        { }

        internal override bool RebuildingConn(bool save_free = true)
        {
            // The lock serializes rebuilds. C# monitors are reentrant, so a PingSelect called from
            // inside this block can call RebuildingConn again on the same thread without blocking.
            lock (this)
            {
                FreeConn = false;
                // Releases the previous connection before the fields are overwritten, so its
                // reference is not lost while still open.
                Dispose();

                Conn = new NpgsqlConnection(fmGetConnString());
                Cmd = new NpgsqlCommand("", Conn);

                if (Cmd != null)
                    Cmd.CommandTimeout = shard_config.timeout_command;
                // -1 means no transaction timeout on this fresh connection. ConnectionBegin begins
                // a transaction only when the value is 0, and SetCmdTimeout applies it only when
                // it is positive.
                TranzCommandTimeout = -1;

                // Remembers whether the connection was already failing, so the open error below is
                // logged only on the first failure of a run.
                bool f = problemConn;

                try
                {
                    Conn.Open();
                    problemConn = false;
                    FreeConn = false;
                    // After a successful Open the pair is non-null and open, so PingSelect goes
                    // straight to the version query instead of rebuilding again.
                    if (!PingSelect())
                        return false;
                    return true;
                }
                catch (Exception ex)
                {
                    // Nulling both makes the next PingSelect rebuild from scratch rather than use
                    // a connection that failed to open.
                    Conn = null;
                    Cmd = null;

                    problemConn = true;
                    if (!f)
                        worker.AddError("Возникла проблема при открытии подключения. DB: " + shard_config.shard_name, ex);

                    return false;
                }
                finally
                {
                    // Runs on every exit, including the early returns and the failure path.
                    // PingSelect passes false, so a rebuild it starts skips this call.
                    if (save_free) SetConnFree(false);
                }
            } //End lock
        }

        /// <summary>
        /// Builds the Npgsql connection string from shard_config. If any setter throws, the string
        /// of an empty builder is returned instead.
        /// </summary>
        private string fmGetConnString()
        {

            try
            {
                NpgsqlConnectionStringBuilder conn_string = new NpgsqlConnectionStringBuilder();

                conn_string.Host = shard_config.shard_host;
                conn_string.Port = shard_config.db_port;

                if (!string.IsNullOrEmpty(shard_config.db_name))
                    conn_string.Database = shard_config.db_name;

                conn_string.Username = shard_config.db_user;
                conn_string.Password = shard_config.db_pass;

                conn_string.ClientEncoding = "utf8"; // Client encoding. If not specified, the PostgreSQL backend default is used.
                // With pooling off, each NpgsqlConnection is its own server session, and disposing
                // it in RebuildingConn ends that session.
                conn_string.Pooling = false;

                // Open waits five seconds longer than the configured value. For example,
                // timeout_conn 10 gives a 15-second connection timeout.
                conn_string.Timeout = shard_config.timeout_conn + 5; //Gets or sets the connection timeout in seconds
                conn_string.CommandTimeout = shard_config.timeout_command; //Gets or sets the default command timeout. The default is 0 seconds (i.e. infinite).

                return conn_string.ConnectionString;
            }
            catch (Exception)
            {
                NpgsqlConnectionStringBuilder conn_string = new NpgsqlConnectionStringBuilder();
                return conn_string.ConnectionString;
            }
        }

        //Проверяем подключение
        internal override bool PingSelect()
        {
            try
            {
                // A missing pair is rebuilt first. If that rebuild fails, Conn is still null, the
                // State check below throws, and the outer catch reports the failure.
                if (Conn == null || Cmd == null)
                {
                    if (RebuildingConn(false))
                        worker.Add("Ping()", "Подключение было восстановлено. DB: " + shard_config.shard_name);
                }

                // A closed connection is replaced rather than reopened. The rebuild's own result,
                // which already includes a ping, is returned.
                if (Conn.State == ConnectionState.Closed)
                {
                    try
                    {
                        return RebuildingConn(false);
                    }
                    catch (Exception e2)
                    {
                        if (!problemConn)
                            worker.AddError("Ping Error. Conn.Open(). DB: " + shard_config.shard_name, e2);
                        problemConn = true;

                        return false;
                    }
                }

                // The probe uses timeout_ping and leaves it on Cmd. The execute methods overwrite
                // it through SetCmdTimeout before each query.
                Cmd.CommandTimeout = shard_config.timeout_ping;
                Cmd.CommandText = "select version()";

                Cmd.ExecuteNonQuery();

                // Logs recovery once, when a probe succeeds after a logged failure.
                if (problemConn)
                {
                    problemConn = false;
                    worker.Add("Подключение к БД восстановлено. DB: " + shard_config.shard_name);
                }
                return true;
            }
            catch (Exception e)
            {
                if (problemConn == false)
                {
                    worker.AddError("Ping Error. DB: " + shard_config.shard_name, e);
                }
                problemConn = true;
                return false;
            }
        }

        /// <summary>
        /// Returns the affected-row count. On error, a message mentioning "Connection is not open"
        /// forces a rebuild first. Then, unless a retry is already running, a successful ping
        /// starts one recursive retry, whose result is returned and whose success drops the
        /// original error. Otherwise ex_result stays set and the finally block throws a wrapping
        /// exception in place of the -1.
        /// </summary>
        internal override int fmExecuteNonQuery(FMW_query query)
        {
            Exception? ex_result = null;
            try
            {
                int result = 0;

                // Marks the query as in flight. The finally block clears it on every exit.
                CurrentRequest = query;

                Cmd.CommandText = query.query;

                // Must come after the text is set because it reads query.query_type. It also
                // replaces the ping timeout left on Cmd.
                SetCmdTimeout(query);

                result = Cmd.ExecuteNonQuery();

                return result;
            }
            catch (Exception e)
            {
                ex_result = e;
                if (e.Message.Contains("Connection is not open") ||
                    (e.InnerException != null && e.InnerException.Message.Contains("Connection is not open")))
                {
                    worker.AddError("Connection is not open. DB: " + shard_config.shard_name + ". Try rebuild", e);
                    RebuildingConn(false);
                }

                if (!problem_catch)
                {
                    //попытка восстановить соединение
                    bool cnn_ok = PingSelect();

                    if (cnn_ok)
                    {
                        // Clearing ex_result here stops the finally block from throwing the first
                        // error once the retry has produced a result.
                        problem_catch = true;
                        ex_result = null;
                        int p;
                        try
                        {
                            p = fmExecuteNonQuery(query);
                        }
                        finally
                        {
                            // Reset whether the retry returns or throws, so the next call can
                            // retry again.
                            problem_catch = false;
                        }
                        if (p > -1)
                        {
                            problem_catch = false;
                        }
                        return p;
                    }
                }
                return -1;
            }
            finally
            {
                // ex_result holds the first failure, so the thrown wrapper carries it as its inner
                // exception.
                CurrentRequest = null;
                if (ex_result != null)
                    throw new Exception("fmExecuteNonQuery(" + query + "). DB: " + shard_config.shard_name, ex_result);
            }
        }


        /// <summary>
        /// Later rules win. For example, with timeout_command 30, timeout_alter 600 and
        /// TranzCommandTimeout 120, an ALTER query gets 600 outside a transaction and 120 inside
        /// one.
        /// </summary>
        private void SetCmdTimeout(FMW_query query)
        {
            Cmd.CommandTimeout = shard_config.timeout_command;
            if (query.query_type == FMW_query_type.ALTER)
                Cmd.CommandTimeout = shard_config.timeout_alter;
            if (!string.IsNullOrEmpty(transId) && TranzCommandTimeout > 0)
                Cmd.CommandTimeout = TranzCommandTimeout;
        }

        internal override DataTable? fmExecuteToDataTable(FMW_query query)
        {
            Exception? ex_result = null;
            DataTable data = new DataTable();

            try
            {
                Cmd.CommandText = query.query;
                // Parameters go onto the shared Cmd and are removed in the finally block, so each
                // call starts with an empty collection.
                foreach (var p in query.parameters) Cmd.Parameters.AddWithValue(p.Key, p.Value);

                SetCmdTimeout(query);

                using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(Cmd))
                {
                    // Attaches the open transaction from ConnectionBegin so the adapter's fill
                    // runs inside it.
                    if (!string.IsNullOrEmpty(transId))
                        da.SelectCommand.Transaction = Cmd.Transaction;

                    CurrentRequest = query;

                    da.Fill(data);
                }
                return data;
            }
            catch (Exception e)
            {
                ex_result = e;
                // Unlike fmExecuteNonQuery, there is no forced rebuild on "Connection is not
                // open". PingSelect alone decides whether the one retry runs.
                if (!problem_catch && PingSelect())
                {
                    problem_catch = true;
                    ex_result = null;
                    DataTable? t;
                    try
                    {
                        t = fmExecuteToDataTable(query);
                    }
                    finally
                    {
                        problem_catch = false;
                    }
                    if (t != null)
                        problem_catch = false;
                    return t;
                }
                return null;
            }
            finally
            {
                // Null-conditional because a failed rebuild during the ping leaves Cmd null.
                Cmd?.Parameters.Clear();
                CurrentRequest = null;
                if (ex_result != null)
                    throw new Exception("fmExecuteToDataTable(" + query + "). DB: " + shard_config.shard_name, ex_result);
            }
        }

        /// <summary>
        /// Checks the connection through Ping(false) before starting. The transaction is begun only
        /// when TranzCommandTimeout is 0 and is stored on Cmd.Transaction, where
        /// fmExecuteToDataTable and TransactionAction use it.
        /// </summary>
        internal override void ConnectionBegin()
        {
            //проверяем подключение. если подключние неработает, то нет смысла и начинать транзакцию.
            if (!Ping(false))
                throw new Exception("Ping Bad in TransactionBegin. DB: " + shard_config.shard_name);

            try
            {
                if (TranzCommandTimeout == 0)
                    Cmd.Transaction = Conn.BeginTransaction();
            }
            catch (Exception e)
            {
                worker.fmExceptionMessage("ConnectionBegin() in fmMySqlConnection. DB: " + shard_config.shard_name + ", module=" + worker.Module, e);
                throw e;
            }
        }

        /// <summary>
        /// Завершаем транзакцию. Commit или Rollback
        /// </summary>
        /// <param name="commit">True if do commit</param>
        internal override void TransactionAction(bool commit)
        {
            // Acts only when TranzCommandTimeout is 0, the state in which ConnectionBegin began a
            // transaction. In that state a missing transId or Cmd.Transaction throws. The finally
            // block clears both values even when commit or rollback throws, so SetCmdTimeout stops
            // applying the transaction timeout.
            try
            {
                // FreeConn false means a query may still be running on this connection while the
                // transaction is closed.
                if (!FreeConn)
                    worker.AddWarning("Query running on TransactionAction. DB: " + shard_config.shard_name);

                //транзакция открыта
                if (TranzCommandTimeout == 0)
                {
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
                                    worker.AddWarning("Для транзакции был выполнен Rollback. DB: " + shard_config.shard_name + ", transId=" + transId, "Список запросов: ");
                                }
                            }
                            else
                                throw new Exception("Cmd.Transaction null in TransactionAction");
                        }
                        catch (Exception e)
                        {
                            worker.fmExceptionMessage("TransactionAction() error. DB: " + shard_config.shard_name + ", transId=" + transId, e);
                            throw e;
                        }
                    }
                    else
                        throw new Exception("TransactionAction(): Транзакция не открыта. DB: " + shard_config.shard_name + ", transId=" + transId);
                }
            }
            finally
            {
                TranzCommandTimeout = -1;
                transId = "";
            }
        }

        /// <summary>
        /// Cancels any running command, ignoring errors, then disposes the connection. The Cmd and
        /// Conn references stay as they are until RebuildingConn overwrites them.
        /// </summary>
        internal override void Dispose()
        {
            if (Cmd != null) { try { Cmd.Cancel(); } catch { } }
            if (Conn != null) Conn.Dispose();
        }
    }
}
