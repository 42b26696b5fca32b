using System;
using System.Data;

namespace NORTALIN
{
    class FMW_Connection_SQLite : FMW_Connection
    {
        private bool problem_catch = false;

        internal FMW_Connection_SQLite(FMWork Worker, fmShardConfig _Shard) : base(Worker, _Shard)
        { }

        internal override bool RebuildingConn(bool save_free = true)
        {
            return false;
        }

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

        internal override bool PingSelect()
        {
            return false;
        }

        internal override int fmExecuteNonQuery(FMW_query query)
        {
            return -1;
        }


        private void SetCmdTimeout(FMW_query query)
        {
           
        }

        internal override DataTable? fmExecuteToDataTable(FMW_query query)
        {
            return null;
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
        }
    }
}
