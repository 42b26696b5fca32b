using System.Collections.Generic;

namespace NORTALIN
{
    /// <summary>
    /// БАЗА ДАННЫХ
    /// Класс описывает пул подключений к базе данных. В него входят подключения пользователей и подключения для журнала.
    /// </summary>
    internal class FMW_pool
    {
        internal List<FMW_Connection> ConnPool = new List<FMW_Connection>();
        internal FMW_Connection? ConnLOG = null;
        internal FMW_Connection? ConnFOI = null;
        /// <summary>
        /// _conn_count is kept apart from ConnPool.Count, so the two can differ: AddConn raises it
        /// only on request, and CheckConns lowers it for each connection it removes.
        /// </summary>
        private int _conn_count = 0;  //Кол-во pool-подключений, основное - т.к. само значение меняется неоднократно и != списку

        internal int conn_count { get { return _conn_count; } } //Кол-во pool-подключений, основное (в отличии от списка, меняется неоднократно)
        internal int conn_count_inlist { get { return ConnPool.Count; } } //Кол-во подключений пользователей в списке

        /// <summary>
        /// Returns true when the log or FOI connection has a problem, or when no pooled connection
        /// is healthy. An empty pool also counts as bad, because second_cond stays true.
        /// </summary>
        internal bool checkOfBadDB()
        {
            bool second_cond = true;
            if (ConnLOG != null && ConnLOG.problemConn) return true;
            else
            if (ConnFOI != null && ConnFOI.problemConn) return true;
            else
            {
                lock (ConnPool)
                {
                    for (int i = 0; i < ConnPool.Count; i++)
                    {
                        //Если есть хоть одно рабочее подключение
                        if (!ConnPool[i].problemConn)
                        {
                            second_cond = false;
                            break;
                        }
                    }
                }
                return second_cond;
            }
        }

        /*вытащить свободный коннект из пула*/
        internal FMW_Connection? getFreeConn()
        {
            lock (ConnPool)
            {
                for (int i = 0; i < ConnPool.Count; ++i)
                {
                    // A free connection that is still bound to a transaction is skipped so it is
                    // not given to another caller. Null means no connection qualifies.
                    if (ConnPool[i].IsConnFree() && string.IsNullOrEmpty(ConnPool[i].transId))
                    {
                        return ConnPool[i];
                    }
                }
            }
            return null;
        }

        /*Предварительная обертка пинга для готовых подключений*/
        internal void CheckConns(int conn_timeout)
        {
            if (ConnLOG != null) ConnLOG.Ping(true);
            if (ConnFOI != null) ConnFOI.Ping(true);

            for (int i = 0; i < ConnPool.Count; ++i)
            {
                ConnPool[i].Ping(true);

                //если коннект остается пустым более conn_timeout (таймаут поддержки соединения в БД) и он не самый первый
                //самый первый мы не закрываем, чтобы не было переинициализации подключения в памяти
                if (ConnPool[i].DownTimeGlobal >= conn_timeout)
                {
                    FMW_Connection Conn = ConnPool[i];
                    if (Conn.IsConnFree())
                    {
                        // Connection 0 is never removed. Its idle counters are reset instead, so
                        // the first connection stays initialised in memory.
                        if (i == 0)
                        {
                            Conn.DownTime = 0;
                            Conn.DownTimeGlobal = 0;
                            Conn.SetConnFree(false);
                        }
                        else
                        {
                            lock (ConnPool)
                            {
                                ConnPool.RemoveAt(i);
                                // Step back because RemoveAt shifts the next connection into slot
                                // i, and it would otherwise be skipped.
                                i--;
                            }
                            decr_conn_count();
                            Conn.Dispose();
                            Conn = null;
                        }
                    }
                }
            }
        }

        /*вытащить подключение транзакции из пула*/
        internal FMW_Connection? getTranzConn(string tranzID)
        {
            lock (ConnPool)
            {
                for (int i = 0; i < ConnPool.Count; ++i)
                {
                    // Returns the first connection whose transId matches, or null if none does.
                    if (ConnPool[i].transId == tranzID)
                    {
                        return ConnPool[i];
                    }
                }
            }
            return null;
        }

        /*прибавить одно пользовательское подключение в пуле подключений*/
        internal void inc_conn_count()
        {
            lock (this)
            {
                this._conn_count++;
            }
        }

        /*убрать одно пользовательское подключение в пуле подключений*/
        internal void decr_conn_count()
        {
            lock (this)
            {
                this._conn_count--;
            }
        }

        /// <summary>
        /// With need_increment_conn_count false the connection joins the list but conn_count is
        /// left unchanged.
        /// </summary>
        internal void AddConn(FMW_Connection conn, bool need_increment_conn_count)
        {
            lock (ConnPool)
            {
                ConnPool.Add(conn);
                if (need_increment_conn_count)
                    this._conn_count++;
            }
        }

        internal void Dispose()
        {
            // Only the list connections are disposed here; ConnLOG and ConnFOI are not touched.
            foreach (FMW_Connection Conn in ConnPool)
            {
                Conn.Dispose();
            }
        }
    }
}
