/*
 * Wraps one SQLite connection and one reusable command for a shard, implementing the base
 * connection's rebuild, ping and query operations. RebuildingConn disposes the old objects, opens
 * a new connection from the shard's database name and checks it with PingSelect, while PingSelect
 * calls RebuildingConn when the objects are missing or closed. Both share problemConn, so a
 * failure is logged once when it starts and a recovery is announced once. The execute methods set
 * CurrentRequest while a query runs, choose a timeout per query, and rethrow any failure wrapped
 * with the query text and shard name.
 */
using Mono.Data.Sqlite;
using System;
using System.Data;

namespace NORTALIN
{
    class FMW_Connection_SQLite : FMW_Connection
    {
        private SqliteConnection? Conn = null;
        private SqliteCommand? Cmd = null;

        private bool problem_catch = false;

        internal FMW_Connection_SQLite(FMWork Worker, fmShardConfig _Shard) : base(Worker, _Shard)
        { }

        /// <summary>
        /// Runs under lock(this) so concurrent rebuilds cannot interleave disposing and reassigning
        /// Conn and Cmd. Returns true only if Open and the follow-up ping both succeed; if Open
        /// throws, both fields are nulled and problemConn is set. When save_free is true,
        /// SetConnFree(false) runs in finally whatever the outcome, and PingSelect passes false for
        /// its nested rebuilds.
        /// </summary>
        internal override bool RebuildingConn(bool save_free = true)
        {
            lock (this)
            {
                FreeConn = false;
                Dispose();

                Conn = new SqliteConnection(fmGetConnString(shard_config.db_name));
                Cmd = new SqliteCommand("", Conn);

                if (Cmd != null)
                    Cmd.CommandTimeout = shard_config.timeout_command;
                // Resetting to -1 makes SetCmdTimeout ignore the transaction timeout, because it
                // only applies values above zero.
                TranzCommandTimeout = -1;

                // Remembers whether the connection was already failing, so the open error is
                // logged only when a healthy connection first fails.
                bool f = problemConn;

                try
                {
                    Conn.Open();
                    problemConn = false;
                    FreeConn = false;
                    // Conn is now non-null and open, so PingSelect runs the version query instead
                    // of rebuilding again.
                    if (!PingSelect())
                        return false;
                    return true;
                }
                catch (Exception ex)
                {
                    Conn = null;
                    Cmd = null;

                    problemConn = true;
                    if (!f)
                        worker.AddError("Возникла проблема при открытии подключения. DB: " + shard_config.shard_name, ex);

                    return false;
                }
                finally
                {
                    if (save_free) SetConnFree(false);
                }
            } //End lock
        }

        /// <summary>
        /// For fn "a.db" the result is "Data Source=a.db;Version=3;Compress=True;".
        /// </summary>
        private string fmGetConnString(string fn)
        {
            try
            {
                string conn_string = "Data Source=";

                conn_string+= fn;

                conn_string += ";Version=3;Compress=True;";
                
                return conn_string;
            }
            catch (Exception)
            {
                return "";
            }
        }

        //Проверяем подключение
        internal override bool PingSelect()
        {
            try
            {
                // Recreates missing objects without calling SetConnFree, and logs when this
                // succeeds.
                if (Conn == null || Cmd == null)
                {
                    if (RebuildingConn(false))
                        worker.Add("Ping()", "Подключение было восстановлено. DB: " + shard_config.shard_name);
                }

                if (Conn.State == ConnectionState.Closed)
                {
                    try
                    {
                        // The rebuild runs its own ping, so its result is returned directly.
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

                // The Execute methods reset the timeout through SetCmdTimeout before each query,
                // so the ping timeout does not carry over to them.
                Cmd.CommandTimeout = shard_config.timeout_ping;
                Cmd.CommandText = "select sqlite_version()";

                Cmd.ExecuteNonQuery();

                // Announces the recovery only on the first successful ping after a failure.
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
        /// Returns the affected-row count. On error, the exception thrown in finally replaces the
        /// -1 return, so callers receive a wrapped exception that includes the query text from
        /// FMW_query.ToString.
        /// </summary>
        internal override int fmExecuteNonQuery(FMW_query query)
        {
            Exception? ex_result = null;
            try
            {
                int result = 0;

                CurrentRequest = query;

                Cmd.CommandText = query.query;

                SetCmdTimeout(query);

                result = Cmd.ExecuteNonQuery();

                return result;
            }
            catch (Exception e)
            {
                ex_result = e;
                return -1;
            }
            finally
            {
                CurrentRequest = null;
                if (ex_result != null)
                    throw new Exception("fmExecuteNonQuery(" + query + "). DB: " + shard_config.shard_name, ex_result);
            }
        }


        /// <summary>
        /// The last matching rule wins: a transaction timeout overrides the ALTER timeout, which
        /// overrides the default. For example, an ALTER inside a transaction with
        /// TranzCommandTimeout 30 gets 30.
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
                // The shared Cmd holds these parameters only until the finally block clears them,
                // so parameters from one query do not carry into the next.
                foreach (var p in query.parameters) Cmd.Parameters.AddWithValue(p.Key, p.Value);

                SetCmdTimeout(query);

                using (SqliteDataAdapter da = new SqliteDataAdapter(Cmd))
                {
                    CurrentRequest = query;

                    da.Fill(data);
                }
                return data;
            }
            catch (Exception e)
            {
                ex_result = e;
                return null;
            }
            finally
            {
                Cmd?.Parameters.Clear();
                CurrentRequest = null;
                if (ex_result != null)
                    throw new Exception("fmExecuteToDataTable(" + query + "). DB: " + shard_config.shard_name, ex_result);
            }
        }

        internal override void ConnectionBegin()
        {
            throw new Exception("Not supported");
        }


        internal override void TransactionAction(bool commit)
        {
            
        }

        internal override void Dispose()
        {
            // Exceptions from Cancel are swallowed so that the connection is still disposed.
            if (Cmd != null) { try { Cmd.Cancel(); } catch { } }
            if (Conn != null) Conn.Dispose();
        }
    }
}
