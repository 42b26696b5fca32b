/*
 * Base class for one shard database connection that tracks whether it is claimed or free and
 * counts idle pings. Callers claim it with IsConnFree, run queries through the abstract execute
 * methods, and release it with SetConnFree, while Ping uses the same claim and release to probe or
 * rebuild the link between uses.
 */
using System.Data.Odbc;
using System.Data;

namespace NORTALIN
{
    abstract class FMW_Connection
    {
        internal FMW_Connection(FMWork Worker, fmShardConfig _Shard)
        {
            worker = Worker;
            shard_config = _Shard;
            FreeConn = true;
            DownTime = 0;
            transId = "";
            // Runs after worker and shard_config are set, so an override can use them; the base
            // version does nothing and returns false.
            RebuildingConn(true);
        }

        internal virtual bool RebuildingConn(bool save_free = true) { return false; }

        internal bool Ping(bool save_free = true)
        {
            // True when the link is healthy but claimed (FreeConn false); an in-use connection
            // counts as alive without probing.
            bool conn_free = (!problemConn && !FreeConn);
            if (conn_free)
                return true;
            else
                DownTime++;
            DownTimeGlobal++;
            // With timeout_ping 3, a free connection is probed on the third idle call;
            // SetConnFree(true) then resets DownTime to 0 but keeps DownTimeGlobal.
            if (DownTime >= shard_config.timeout_ping)
            {
                try
                {
                    if (problemConn)
                    {
                        return RebuildingConn(save_free);
                    }
                    else if (IsConnFree())
                    {
                        bool res = PingSelect();
                        if (save_free)
                            SetConnFree(true);
                        return res;
                    }
                    else
                        return (!problemConn);
                }
                finally { }
            }
            else if (problemConn)
                return false;
            return true;
        }

        internal virtual bool PingSelect() { return false; }

        /// <summary>
        /// Claims under lock on this: only a free, healthy connection is claimed, and only one
        /// caller can get true for it.
        /// </summary>
        internal bool IsConnFree() { bool ret = false; lock (this) { if (FreeConn && !problemConn) { FreeConn = false; ret = true; } } return ret; }

        /// <summary>
        /// Clears DownTime; a half release, as in Ping, keeps DownTimeGlobal accumulating.
        /// </summary>
        internal void SetConnFree(bool half = false) { lock (this) { FreeConn = true; DownTime = 0; if (!half) DownTimeGlobal = 0; } }

        internal int TranzCommandTimeout { get; set; }
        internal int DownTime { get; set; }
        internal int DownTimeGlobal { get; set; }
        internal string transId { get; set; }
        internal bool problemConn { get; set; }
        internal FMW_query CurrentRequest { get; set; }


        internal FMWork worker = null;
        internal bool forLOGs = false;
        internal bool forFOIs = false;
        internal fmShardConfig shard_config = null;
        internal bool FreeConn;

        internal abstract int fmExecuteNonQuery(FMW_query query);
        internal abstract System.Data.DataTable fmExecuteToDataTable(FMW_query query);

        internal abstract void ConnectionBegin();

        internal abstract void TransactionAction(bool commit);

        internal virtual string getAltersQueryString() { return ""; }

        internal virtual void Dispose() { }
    }

}
