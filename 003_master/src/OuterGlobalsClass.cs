/*
 * Holds a shard's database connection settings, and the connection settings read from
 * configuration. fmShardConfig keeps its driver, host, port, database, credentials, pool size and
 * timeouts behind plain properties, each with a default. CheckEqual compares its connection fields
 * with another instance only on its first call. Save writes the same six fields back through an
 * FMWork instance. fmConfigureDBClass carries a smaller set of the same connection values plus the
 * FMA address, and the same FMA defaults as fmShardConfig.
 */
namespace NORTALIN
{
    [System.Serializable()]
    public class fmShardConfig
    {

        private int _shard_id = 1;
        private int _datacentre_id = 0;
        private string _shard_name = "MainShard";
        private string _shard_driver = string.Empty;
        private fmDBMSenum _driver_type = fmDBMSenum.MySQLData;
        private string _shard_host = string.Empty;
        private string _db_name = string.Empty;
        private int _db_port = 0;
        private string _db_user = string.Empty;
        private string _db_pass = string.Empty;
        private int _max_pool_size = 15;
        private int _timeout_alter = 36000;
        private int _timeout_ping = 5;
        private int _timeout_command = 30;
        private int _timeout_conn = 50;
        private string _fma_ip = "127.0.0.1";
        private int _fma_http = 8009;
        public int count_connections = 0;

        public int shard_id { get { return _shard_id; } set { _shard_id = value; } }
        public int datacentre_id { get { return _datacentre_id; } set { _datacentre_id = value; } }
        public string shard_name { get { return _shard_name; } set { _shard_name = value; } }
        public string shard_driver { get { return _shard_driver; } set { _shard_driver = value; } }
        public fmDBMSenum driver_type { get { return _driver_type; } set { _driver_type = value; } }
        public string shard_host { get { return _shard_host; } set { _shard_host = value; } }
        public string db_name { get { return _db_name; } set { _db_name = value; } }
        public int db_port { get { return _db_port; } set { _db_port = value; } }
        public string db_user { get { return _db_user; } set { _db_user = value; } }
        public string db_pass { get { return _db_pass; } set { _db_pass = value; } }
        public int max_pool_size { get { return _max_pool_size; } set { _max_pool_size = value; } }
        public int timeout_alter { get { return _timeout_alter; } set { _timeout_alter = value; } }
        public int timeout_ping { get { return _timeout_ping; } set { _timeout_ping = value; } }
        public int timeout_command { get { return _timeout_command; } set { _timeout_command = value; } }
        public int timeout_conn { get { return _timeout_conn; } set { _timeout_conn = value; } }

        public string FMA_IP { get { return _fma_ip; } set { _fma_ip = value; } }
        public int FMA_http { get { return _fma_http; } set { _fma_http = value; } }

        /// <summary>
        /// The first CheckEqual call sets this to false, so only that call compares fields; every
        /// later call on the same instance returns true without reading its argument.
        /// </summary>
        private bool firstCheckEqual = true;


        /// <summary>
        /// Returns false when driver, host, port, database name, user or password differ; name,
        /// ids, pool size and timeouts are not compared. Strings compare by value. A null argument
        /// raises NullReferenceException, which is caught, so the result is true.
        /// </summary>
        internal bool CheckEqual(fmShardConfig shard_config)
        {
            if (!firstCheckEqual) return true;
            firstCheckEqual = false;
            try
            {
                if (this._shard_driver != shard_config._shard_driver) return false;
                if (this._shard_host != shard_config._shard_host) return false;
                if (this._db_port != shard_config._db_port) return false;
                if (this._db_name != shard_config._db_name) return false;
                if (this._db_user != shard_config._db_user) return false;
                if (this._db_pass != shard_config._db_pass) return false;
            }
            catch (System.Exception) { }
            return true;
        }


        /// <summary>
        /// Updates the row whose shard_id is 1, whatever _shard_id holds. The value list is written
        /// in the same order as the column list, so both lists must change together. The port goes
        /// in as its decimal text, e.g. 3306 becomes "3306".
        /// </summary>
        internal void Save(FMWork worker)
        {
            try
            {
                worker.UpdateWhere("f_w_shards", new System.Collections.Generic.List<string>() { "shard_driver", "shard_host", "db_port", "db_name", "db_user", "db_pass" }, new System.Collections.Generic.List<string>() { _shard_driver, _shard_host, _db_port.ToString(), _db_name, _db_user, _db_pass }, "shard_id=1", "");
            }
            catch (System.Exception ex)
            {
                // Failures are reported through the worker rather than thrown, so the caller
                // cannot tell whether the update succeeded.
                worker.fmExceptionMessage("CheckShards CheckEqual Save", ex);
            }

        }
    }
    /// <summary>
    /// Класс для десериализации XML с настройками соединения с БД
    /// </summary>
    [System.Serializable()]
    public class fmConfigureDBClass
    {

        /// <summary>
        /// If the source supplies no value for a property, its field keeps this initializer: empty
        /// strings, port 0, and the same FMA address and port defaults as fmShardConfig.
        /// </summary>
        private string Driver = string.Empty;
        private string Server = string.Empty;
        private string Db = string.Empty;
        private int Port = 0;
        private string Uid = string.Empty;
        private string Pass = string.Empty;
        private string fma_ip = "127.0.0.1";
        private int fma_http = 8009;

        public string driver { get { return Driver; } set { Driver = value; } }
        public string server { get { return Server; } set { Server = value; } }
        public string db { get { return Db; } set { Db = value; } }
        public int port { get { return Port; } set { Port = value; } }
        public string uid { get { return Uid; } set { Uid = value; } }
        public string pass { get { return Pass; } set { Pass = value; } }

        public string FMA_IP { get { return fma_ip; } set { fma_ip = value; } }
        public int FMA_http { get { return fma_http; } set { fma_http = value; } }
    }
}
