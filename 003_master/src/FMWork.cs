/*
 * Wraps database access and application logging behind one object. Each public select, insert,
 * update, delete or DDL call has Query_Parser build an FMW_query, stamps it with the caller's
 * transaction id and passes it to ShardManager, which executes it. Log calls create fmLogClass
 * entries in an in-memory queue; a one-shot timer running Work moves them into the f_logs table in
 * batches, spills them to fmwtemp.txt while the database does not answer a ping, and later feeds
 * that file back into the queue. A second timer, started by setFoiNewConn(true), drains queued FOI
 * statement strings into combined INSERT queries. The constructor reads the configuration before
 * building the parser, the shard manager and the file paths, then checks tables and starts the log
 * timer; Dispose stops both timers, flushes or spills the remaining log entries and disposes the
 * shard manager last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;

namespace NORTALIN
{
    /// <summary>
    /// Caller threads and two timer threads share this object's state. LogQueue and queFoi are
    /// locked only around each enqueue and dequeue, while the counters, DBAlarm and the error text
    /// are plain fields. Most methods catch their own exceptions, store the text in Error, queue an
    /// Error entry and return -1 or null. The Insert overloads, the list Insert and both
    /// InsertAndLastId overloads let exceptions reach the caller instead of returning -1.
    /// </summary>
    public class FMWork : IDisposable
    {
        #region Vars

        //Конфиг главной базы данных
        internal FMW_ShardManager ShardManager;
        /// <summary>
        /// Builds every FMW_query this class sends. It is created with a reference to this
        /// instance, and only after the configuration has been read, so it starts from the final
        /// mainDBconfig.
        /// </summary>
        private FMW_Query_Parser Query_Parser;
        /// <summary>
        /// Replaced in the constructor. ReadConfigFile returns null when config.cfg is missing or
        /// cannot be parsed, and that null is stored here as it is.
        /// </summary>
        private fmShardConfig mainDBconfig = new fmShardConfig();
        /// <summary>
        /// Returns the live configuration object, not a copy, so changes made through it affect
        /// later queries and driver checks in this instance.
        /// </summary>
        public fmShardConfig MainDBConfig
        {
            get { return this.mainDBconfig; }
        }

        /// <summary>
        /// Builds a new fmConfigureDBClass on every read, filled from mainDBconfig. Editing the
        /// returned object changes nothing here, so a caller that wants different settings has to
        /// pass them to the constructor that takes a fmConfigureDBClass.
        /// </summary>
        public fmConfigureDBClass Config
        {
            get
            {
                // Copies the host, port, database name, user, password and the two FMA values. The
                // driver name is not one of the fields set here.
                return new fmConfigureDBClass()
                {
                    server = mainDBconfig.shard_host,
                    port = mainDBconfig.db_port,
                    db = mainDBconfig.db_name,
                    uid = mainDBconfig.db_user,
                    pass = mainDBconfig.db_pass,
                    FMA_IP = mainDBconfig.FMA_IP,
                    FMA_http = mainDBconfig.FMA_http
                };
            }
        }

        //Таймеры записи FOI и логов
        private Timer TimerFoi;
        /// <summary>
        /// Kept in a field so the callback delegate handed to TimerFoi stays referenced while that
        /// timer exists.
        /// </summary>
        private TimerCallback timerDelegateFoi;
        /// <summary>
        /// Runs Work once per arming. It is created with Timeout.Infinite as its period, and Work
        /// re-arms it in its finally block after each run.
        /// </summary>
        private Timer TimerWork;
        /// <summary>
        /// Holds the delegate for Work that startTimer passes to TimerWork.
        /// </summary>
        private TimerCallback timerDelegateWork;

        //Идентификатор датацентра из конфига
        internal int datacentre_id = 0;

        //флаг, критерий окончания работы таймера
        private bool afterDispose = false;
        //металистика для возврата в FMA
        private System.Collections.Hashtable cultures = new System.Collections.Hashtable();
        //Переменные для расчета смещений wrt database current timestamp (метод SelectUTCdbTime)
        private DateTime timeDb = new DateTime();
        /// <summary>
        /// Local UTC minus database time, measured when SelectUTCdbTime last queried the server.
        /// For example, if the database clock is 3 seconds behind, this is +3 s, and cached calls
        /// return UtcNow − 3 s without a query.
        /// </summary>
        private TimeSpan timeDbDelta = new TimeSpan();
        //Первая (верхняя) ошибка
        private string error = "";
        //имя файла temp... для работы с ошибками
        private string tempFile = "tempRequest.txt";
        //имя файла с логами при отсутствии подключения к базе
        private string fileErrors = "logs.txt";
        //имя файла со статистикой запросов
        internal string fileStat = "stat.cvs";
        /// <summary>
        /// Folder holding config.cfg, set by ReadConfigFile. It stays empty with the
        /// fmConfigureDBClass constructor, and Path.Combine with an empty folder gives a bare file
        /// name relative to the process's current directory.
        /// </summary>
        private string configFilePath = String.Empty;
        //имя модуля, для которого была создана библиотека
        private string modul = "all";
        //период опроса очереди лога в милисекундах
        private int interval = 1000;
        //Flag for logging queries
        private bool logQuery = false;
        //Язык приложения
        private string language = "ru-ru";
        //Локальное смещение времени
        private double deltaTimeZone = (DateTime.Now - DateTime.UtcNow).Hours;
        //Счетчик запросов SELECT
        private uint countSelect = 0;
        //Счетчик запросов INSERT
        private uint countInsert = 0;

        //Переменные для FOI -->

        //true = Новый видж обмена с FOI.
        // false = Старый, когда была вставка f_o_i либо в отдельнуб базу (3.5.2), либо через Add2 в одну базу с системой.
        public bool foi2_style = false;
        /// <summary>
        /// Used by FOIclear and as the argument to UTC_TimeStamp in Add2foiAll. The insert and
        /// update statements in Add2foiAll name the table "f_o_i" literally, so changing this field
        /// does not change where those statements write.
        /// </summary>
        public string FOI_table_name = "f_o_i";

        /// <summary>
        /// Keys of the form "oid_sid" already sent to the FOI table in new-connection mode. For
        /// example, oid 12 with sid 3 is stored as "12_3". When a key is present, Add2foiAll builds
        /// an UPDATE instead of an insert-or-update. Entries are removed only by FOIobjDeleted.
        /// </summary>
        private HashSet<string> foi_oid_sid = new HashSet<string>();
        /// <summary>
        /// Chooses between the two FOI paths. When true, each write becomes SQL text in queFoi and
        /// WorkFoi sends it later. When false, each write runs at once through InsertOrUpdate in
        /// the calling thread.
        /// </summary>
        private bool foiNewConn = false;

        internal uint foimaxRecords = 50;
        /// <summary>
        /// True while a WorkFoi pass runs. It is set and cleared under a lock on TimerFoi.
        /// </summary>
        internal bool foiInWork = false;

        /// <summary>
        /// Non-generic queue of FOI SQL strings. Add2foiAll enqueues under lock(queFoi); WorkFoi
        /// dequeues up to 500 at a time under the same lock.
        /// </summary>
        private Queue queFoi = new Queue();
        //<-- FOI

        //Queue для записи логов
        private Queue<fmLogClass> LogQueue = new Queue<fmLogClass>();

        //3.9.1 Log Queries
        private QueriesLog queryLogQueue = null;

        //период опроса очереди логов на запись
        private int periodOprosa = 5000;
        //уровень логгирования
        private int maxLevel = fmLogLevel.Debug.GetHashCode();
        /// <summary>
        /// Largest number of log entries Work takes from LogQueue for one WriteLog call. With the
        /// default of 20, a backlog of 45 is written as 20, 20 and 5.
        /// </summary>
        private int maxRecords = 20;
        //таблица для записи логов по умолчанию
        private static string tabl = "f_logs";
        /// <summary>
        /// Column order of every f_logs insert. getListValuesForLogs must return its six values in
        /// the same order, and CreateTableLogs puts "uid" in front of this list when it creates the
        /// table.
        /// </summary>
        private static List<string> fields = new List<string>() { "time", "module", "message", "description", "extension", "level" };

        //флаг "идет выполнения списка иначе: ждем"
        private bool inWork = false;
        //Флаг, что была ошибка подключения к базе данных
        internal bool DBAlarm = false;
        private static bool ReadingFile = false;
        /// <summary>
        /// Next UTC time at which Work may replay fmwtemp.txt. It starts at MinValue. The first
        /// checkTempFile call returns early on that value, but its finally block still sets the
        /// next check 60–119 seconds ahead, so the first replay happens on a later Work run.
        /// </summary>
        DateTime nextDTcheckTempFile = DateTime.MinValue;
        #endregion

        #region Properties
        /// <summary>
        /// Text of the latest recorded failure, written by fmExceptionMessage and the
        /// fmSaveToLogFile variants. Success never clears it, so read it right after a method
        /// returns -1 or null.
        /// </summary>
        public string Error
        {
            get { return error; }
            set { error = value; }
        }

        public string TempFile
        {
            get { return tempFile; }
        }

        public string ConfigFilePath
        {
            get { return configFilePath; }
        }

        public string Table
        {
            get { return tabl; }
        }

        public string Module
        {
            get { return modul; }
        }

        public int IntervalPing
        {
            get { return interval; }
            set { interval = value; }
        }

        /// <summary>
        /// When true, fmExecuteToDataTable also hands each select to queryLogQueue. Statements sent
        /// through fmExecuteNonQuery are not handed over.
        /// </summary>
        public bool LogQuery
        {
            get { return logQuery; }
            set { logQuery = value; }
        }

        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        public double DeltaTimeZone
        {
            get { return deltaTimeZone; }
            set { deltaTimeZone = value; }
        }

        /// <summary>
        /// Counts calls to fmExecuteToDataTable, including the internal selects made by
        /// SelectField, SelectList, the table check and the time queries. Failed selects are
        /// counted too.
        /// </summary>
        public uint CountSelect
        {
            get { return countSelect; }
        }

        public uint CountInsert
        {
            get { return countInsert; }
        }
        #endregion Properties

        #region Constructor

        //конструкторы
        public FMWork()
        {
            // modul still holds its initial value "all" here, so this instance logs as "all_"
            // followed by the padded process id.
            FMWork_constr(modul, "", "");
        }

        public FMWork(string module)
        {
            FMWork_constr(module, "", "");
        }

        public FMWork(string module, string path)
        {
            FMWork_constr(module, path, "");
        }

        public FMWork(string module, string path, string lang)
        {
            FMWork_constr(module, path, lang);
        }

        /// <summary>
        /// Any exception stops the remaining steps, including startTimer, so a construction that
        /// fails part way leaves no background log timer. The error is written to logs.txt and
        /// stored in Error rather than thrown. The lang argument is not read in this method.
        /// </summary>
        private void FMWork_constr(string module, string path, string lang)
        {
            try
            {
                // Appends the process id, or a random number when the id cannot be read, so
                // several processes logging under the same module name can be told apart in
                // f_logs.
                modul = fmModulAddRandom(module);

                // Sets configFilePath as a side effect before reading. The three Path.Combine
                // calls below depend on that folder, so they have to stay after this call.
                this.mainDBconfig = ReadConfigFile(path);
                fileErrors = Path.Combine(configFilePath, "logs.txt");
                tempFile = Path.Combine(configFilePath, "tempRequest.txt");
                fileStat = Path.Combine(configFilePath, "stat.cvs");

                Query_Parser = new FMW_Query_Parser(this); //Создаем конструктор запросов после чтения конфига
                ShardManager = new FMW_ShardManager(this); //Создаем менеджер шардов после чтения конфига

                // Needs both Query_Parser and ShardManager, because it pings and then runs a
                // select through them.
                CreateTableLogsIfNotExists(); //Если таблицы нет - создаем

                ShardManager.CreateTableShardsIfNotExists(); //Если не создана - создать таблицу с шардами
                // Passes null as the state argument.
                ShardManager.CheckShardsUpdate(null); //В любом случае проверяем на добавление шардов и обновляем их, если надо

                // The query log gets a path built from the configuration folder and the suffixed
                // module name, so each process has a separate location.
                queryLogQueue = new QueriesLog(Path.Combine(ConfigFilePath, modul));

                // Called last, so the first Work tick, PeriodOprosa milliseconds later (5000 by
                // default), finds the log table and shard data already checked.
                startTimer();
            }
            catch (Exception e)
            {
                // Writes to logs.txt before anything else, because that file does not depend on
                // the database connection that may have just failed.
                fmSaveToLogFile(string.Format("FMWork({0})", module), e.ToString());
                fmExceptionMessage(string.Format("FMWork({0})", module), e);
            }
        } //FMWork_constr

        //for install into IIS
        public FMWork(string module, fmConfigureDBClass configure)
        {
            // This path does not read config.cfg, create f_logs, check shards or start TimerWork.
            // configFilePath stays empty, so file paths resolve against the current directory, and
            // queued log entries are written only when Stopping runs Work during Dispose or
            // finalization.
            try
            {
                // Copies the caller's settings into a new fmShardConfig, including the driver name
                // that CheckDriver then reads to set driver_type.
                this.mainDBconfig = new fmShardConfig()
                {
                    db_name = configure.db,
                    db_pass = configure.pass,
                    db_port = configure.port,
                    db_user = configure.uid,
                    FMA_http = configure.FMA_http,
                    FMA_IP = configure.FMA_IP,
                    shard_driver = configure.driver,
                    shard_host = configure.server
                };

                // Must run before the parser and shard manager are created, because it sets the
                // driver_type they see.
                CheckDriver(this.mainDBconfig);

                // Runs after the configuration is copied. On failure it returns the error text,
                // which then becomes the module name.
                modul = fmModulAddRandom(module);

                Query_Parser = new FMW_Query_Parser(this); //Создаем конструктор запросов после чтения конфига
                ShardManager = new FMW_ShardManager(this); //Создаем менеджер шардов после чтения конфига

                queryLogQueue = new QueriesLog(Path.Combine(ConfigFilePath, modul));
            }
            catch (Exception e)
            {
                fmSaveToLogFile("FMWork for IIS install Error", e.ToString());
                fmExceptionMessage("FMWork for IIS install Error", e);
            }
        }
        #endregion

        #region Execute
        /// <summary>
        /// Asks the shard manager whether the database answers. Work and WorkFoi call this on every
        /// run to set DBAlarm.
        /// </summary>
        public bool Ping()
        {
            return ShardManager.Ping();
        }

        /// <summary>
        /// Runs arbitrary SQL as an ALTER-type request with the given transaction id. There is no
        /// catch here, so parser or shard-manager exceptions reach the caller.
        /// </summary>
        public int Execute(string query, string transId = "")
        {
            FMW_query fmwq = Query_Parser.getCustomRequest(query, FMW_query_type.ALTER);
            fmwq.tranzID = transId;
            return fmExecuteNonQuery(fmwq);
        }

        /// <summary>
        /// Returns the transaction id string that the transId parameters of the other methods
        /// accept. Finish it with ConnectionCommit or TransactionCommit.
        /// </summary>
        public string ConnectionBegin(int timeout)
        {
            return ShardManager.ConnectionBegin(timeout);
        }

        /// <summary>
        /// Always returns null, whatever TransactionAction did.
        /// </summary>
        public string ConnectionCommit(string transId)
        {
            ShardManager.TransactionAction(transId, true);
            return null;
        }

        [Obsolete("Warning. ConnectionRollback!")]
        public string ConnectionRollback(string transId)
        {
            ShardManager.TransactionAction(transId, false);
            return null;
        }

        /// <summary>
        /// Every non-select statement from this class passes through here. Unlike
        /// fmExecuteToDataTable, it neither counts the call nor hands it to the query log.
        /// </summary>
        private int fmExecuteNonQuery(FMW_query query)
        {
            return ShardManager.fmExecuteNonQuery(query);
        }

        /// <summary>
        /// Counts the select before running it, so failures are counted as well. Query-log failures
        /// are swallowed so they never stop the select itself.
        /// </summary>
        private DataTable fmExecuteToDataTable(FMW_query query)
        {
            countSelect++;
            try
            {
                if (logQuery && queryLogQueue != null) queryLogQueue.AddQueue(query);
            }
            catch { }
            return ShardManager.fmExecuteToDataTable(query);
        }

        /// <summary>
        /// Returns null both when the select yields no table and when the table has no rows. The
        /// caller cannot tell these two cases apart.
        /// </summary>
        private DataRow fmExecuteToDataRow(FMW_query query)
        {
            DataTable dt = fmExecuteToDataTable(query);
            if (dt != null && dt.Rows.Count > 0)
                return dt.Rows[0];
            return null;
        }

        /// <summary>
        /// Same as ConnectionBegin(int) with -1 as the timeout value.
        /// </summary>
        public string ConnectionBegin()
        {
            return ShardManager.ConnectionBegin(-1);
        }

        /// <summary>
        /// Differs from ConnectionBegin() only in passing 0 instead of -1 to the shard manager.
        /// </summary>
        public string TransactionBegin()
        {
            return ShardManager.ConnectionBegin(0);
        }

        public string TransactionCommit(string transId)
        {
            ShardManager.TransactionAction(transId, true);
            return null;
        }

        public string TransactionRollback(string transId)
        {
            ShardManager.TransactionAction(transId, false);
            return null;
        }

        /// <summary>
        /// Returns an empty list rather than null when the shard manager throws.
        /// </summary>
        public List<string> getAlters()
        {
            try
            {
                return ShardManager.getAlters();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }
        #endregion Execute

        #region Public methods

        /// <summary>
        /// Order matters. Work first flushes the queue to the database, or spills it to fmwtemp.txt
        /// when the ping fails. The timer is then stopped. Entries queued after that go only to
        /// fmwtemp.txt through ToSave. afterDispose is set last, so any later log call writes
        /// straight to logs.txt.
        /// </summary>
        private void Stopping()
        {
            try
            {
                // Runs Work synchronously on the calling thread. Its finally block tries to re-arm
                // TimerWork; the try around that call absorbs the exception when Dispose has
                // already set the timer to null.
                Work(null); //запись оставшихся логов (при наличии Alarm - будут записаны при следующем открытии/закрытии FMW
                if (TimerWork != null)
                {
                    TimerWork.Change(Timeout.Infinite, Timeout.Infinite);
                    TimerWork.Dispose();
                    TimerWork = null;
                }
                // Count is read outside the lock, and only the Dequeue itself is locked.
                while (LogQueue.Count > 0)
                {
                    fmLogClass log = null;
                    lock (LogQueue) { log = LogQueue.Dequeue(); }
                    if (log != null)
                        ToSave(log);
                }
                LogQueue.Clear();

                try
                {
                    // Stop is called before the reference is dropped. Any exception from Stop is
                    // ignored, so shutdown continues.
                    if (queryLogQueue != null)
                        queryLogQueue.Stop();
                    queryLogQueue = null;
                }
                catch
                {
                }

                // From here on, AddQueue no longer queues. Non-Error entries are appended to
                // logs.txt, and Error entries go nowhere through that path.
                afterDispose = true;
            }
            catch (Exception e)
            {
                fmExceptionMessage("Stopping()", e);
                ToL("Stopping() " + e.ToString());
            }
        }

        /// <summary> Закрывает таймер и поток для работы с таймером, сохраняет в файле все логи из очереди и векторов
        /// </summary>
        public void Dispose()
        {
            // Both timers are stopped before Stopping, so no timer run can overlap the final
            // flush. The FOI strings still in queFoi are not written; only their count is logged.
            try
            {
                if (TimerWork != null)
                {
                    TimerWork.Change(Timeout.Infinite, Timeout.Infinite);
                    TimerWork.Dispose();
                    TimerWork = null;
                }

                //FOI: Close saving thread threads
                if (TimerFoi != null)
                { TimerFoi.Change(Timeout.Infinite, Timeout.Infinite); TimerFoi.Dispose(); TimerFoi = null; }
                // Queues an Info entry before Stopping, so the count goes out with the final log
                // flush.
                try { int cnt = queFoi.Count; if (cnt > 0) Add("FOI count", cnt.ToString()); } catch { }

                Stopping();

                // Disposed after Stopping because the final Work call in Stopping may still ping
                // and write through the shard manager.
                ShardManager.Dispose();
                GC.SuppressFinalize(this); //логи уже записаны в Stopping(), финализатору здесь делать нечего
            }
            catch (Exception e)
            {
                fmExceptionMessage("FMWork: Dispose()", e);
            }
        }

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization. It
        /// repeats the timer stop and Stopping on the finalizer thread and swallows every exception
        /// there.
        /// </summary>
        ~FMWork()
        {
            try
            {
                if (TimerWork != null)
                {
                    TimerWork.Change(Timeout.Infinite, Timeout.Infinite);
                    TimerWork.Dispose();
                    TimerWork = null;
                }
                Stopping();
            }
            catch
            {
            }
        }

        #region CreateTable
        /// <summary>
        /// Chain of overloads: SqlDbType lists become lists of enum names, lists become arrays, and
        /// every path ends in the array overload that takes defaults. This overload passes null for
        /// defaults.
        /// </summary>
        public int CreateTable(string table, string[] fields, string[] fieldsTypes, bool auto, string transId = "")
        {
            try
            {
                return CreateTable(table, fields, fieldsTypes, null, auto, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("CreateTable({0},{1},{2})", table, fields.Length, fieldsTypes.Length), e);
                return -1;
            }
        }

        /// <summary>
        /// Converts the lists to arrays and forwards them unchanged. A null list throws here and is
        /// reported as -1.
        /// </summary>
        public int CreateTable(string table, List<string> fields, List<string> fieldsTypes, bool auto, string transId = "")
        {
            try
            {
                return CreateTable(table, fields.ToArray(), fieldsTypes.ToArray(), auto, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("CreateTable({0},{1},{2})", table, fields.Count, fieldsTypes.Count), e);
                return -1;
            }
        }

        public int CreateTable(string table, List<string> fields, List<System.Data.SqlDbType> fieldsTypes, bool auto, string transId = "")
        {
            try
            {
                List<string> newList = new List<string>();
                // Enum.ToString gives the member name, so SqlDbType.BigInt becomes "BigInt". That
                // name is what reaches getCreateTableRequest.
                for (int i = 0; i < fieldsTypes.Count; i++) newList.Add(fieldsTypes[i].ToString());

                return CreateTable(table, fields, newList, auto, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("CreateTable({0},{1},{2})", table, fields.Count, fieldsTypes.Count), e);
                return -1;
            }
        }

        /// <summary> Создает таблицу с параметрами
        /// </summary>
        /// <param name="table">Таблица для создания</param>
        /// <param name="fields">Имена полей</param>
        /// <param name="fieldsTypes">Типы полей</param>
        /// <param name="defaults">По умолчанию</param>
        /// <param name="auto">Автоинкремент</param>
        /// <returns> -1 - ошибка 0 - создание (успешно - или уже существует)
        /// </returns>
        public int CreateTable(string table, string[] fields, string[] fieldsTypes, string[] defaults, bool auto, string transId = "")
        {
            try
            {
                // getCreateTableRequest builds the statement from the parallel name, type and
                // default arrays, with the auto flag passed through. Element i of each array
                // describes the same column.
                FMW_query fmwq = Query_Parser.getCreateTableRequest(table, fields, fieldsTypes, defaults, auto);
                fmwq.tranzID = transId;
                // The return value is whatever the shard manager reports for the statement; -1 is
                // produced only by the catch below.
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("CreateTable({0},{1},{2},{3})", table, fields.Length, fieldsTypes.Length, defaults.Length), e);
                return -1;
            }
        }

        public int CreateTable(string table, List<string> fields, List<string> fieldsTypes, string[] defaults, bool auto, string transId = "")
        {
            try
            {
                // Same forwarding as the overload without defaults, with the defaults array passed
                // through.
                return CreateTable(table, fields.ToArray(), fieldsTypes.ToArray(), defaults, auto, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("CreateTable({0},{1},{2},{3})", table, fields.Count, fieldsTypes.Count, defaults.Length), e);
                return -1;
            }
        }

        public int CreateTable(string table, List<string> fields, List<System.Data.SqlDbType> fieldsTypes, string[] defaults, bool auto, string transId = "")
        {
            try
            {
                List<string> newList = new List<string>();
                // Converts each SqlDbType to its name in order, so position i still matches
                // fields[i].
                for (int i = 0; i < fieldsTypes.Count; i++) newList.Add(fieldsTypes[i].ToString());
                return CreateTable(table, fields, newList, defaults, auto, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("CreateTable({0},{1},{2},{3})", table, fields.Count, fieldsTypes.Count, defaults.Length), e);
                return -1;
            }
        }
        #endregion CreateTable

        /// <summary> Создает базу данных
        /// </summary>
        /// <param name="dataBase">Имя базы данных для создания</param>
        /// <returns>
        /// </returns>
        /// <remarks> -1 - ошибка
        ///	0 - создание (успешно - или уже существует)
        /// </remarks>
        public int CreateDataBase(string dataBase, string transId = "")
        {
            try
            {
                // fmwqall is a scratch query that fmGluingCommaTabl receives along with the name.
                // It is discarded afterwards, since this statement runs without a shard
                // assignment.
                FMW_query fmwqall = new FMW_query();
                // IF NOT EXISTS makes an already existing database a non-error, so repeated calls
                // do not fail.
                FMW_query fmwq = Query_Parser.getCustomRequest("CREATE DATABASE IF NOT EXISTS " + Query_Parser.fmGluingCommaTabl(fmwqall, dataBase), FMW_query_type.ALTER);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("CreateDataBase({0})", dataBase), e);
                return -1;
            }
        }

        /// <summary> Удаляет базу данных
        /// </summary>
        /// <param name="dataBase">Имя базы данных для удаления</param>
        /// <returns>
        /// 			-1 - ошибка
        /// 			0 - удаление выполнено
        /// </returns>
        public int DropDataBase(string dataBase, string transId = "")
        {
            try
            {
                FMW_query fmwqall = new FMW_query();
                // IF EXISTS makes a missing database a non-error.
                FMW_query fmwq = Query_Parser.getCustomRequest("DROP DATABASE IF EXISTS " + Query_Parser.fmGluingCommaTabl(fmwqall, dataBase), FMW_query_type.ALTER);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("DropDataBase({0})", dataBase), e);
                return -1;
            }
        }

        /// <summary> Проверяет существует ли база данных
        /// </summary>
        /// <param name="db_name">имя базы данных</param>
        /// <returns>true - существует,
        /// false - не существует
        /// </returns>
        /// <example><code>
        /// bool isAvailable = IsDataBaseInConn("local");
        /// </code></example>
        public bool IsDataBaseInConn(string db_name, string transId = "")
        {
            // Counts matching rows in INFORMATION_SCHEMA.SCHEMATA. SelectField returns null on
            // failure, and Convert.ToInt32 turns a null string into 0, so a failed query reports
            // false instead of throwing.
            int k = Convert.ToInt32(SelectField("INFORMATION_SCHEMA.SCHEMATA", "*", "SCHEMA_NAME=" + db_name, fmFunctionDB.Count, transId));
            if (k > 0) return true;
            else return false;
        }

        /// <summary>	Возвращает дату-время в формате строки
        /// </summary>
        /// <param name="dateTime">переменная для преобразования</param>
        public string GetDateTime(DateTime dateTime)
        {
            try
            {
                // Sortable 24-hour layout; GetDateTime in this form fills the time values in log
                // rows and in log time filters.
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("GetDateTime({0})", dateTime), e);
                return dateTime.ToString("0000-00-00 00:00:00");
            }
        }

        /// <summary> Возвращает дату-время в формате строки
        /// </summary>
        /// <param name="dateTime">Переменная для преобразования</param>
        public string GetDateTime(object dateTime)
        {
            try
            {
                // Convert.ToDateTime(null) gives DateTime.MinValue, so a null argument is
                // formatted rather than treated as an error.
                return GetDateTime(Convert.ToDateTime(dateTime));
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("GetDateTime({0})", dateTime), e);
                return "0000-00-00 00:00:00";
            }
        }

        /// <summary> Возвращает дату-время в локальной культуре в формате строки
        /// </summary>
        /// <param name="dateTime">дата для форматирования</param>
        /// <param name="Culture">строковое представление текущего языка</param>
        /// <remarks> FMWork->GetCultureDateTime([dateTime], [RU]) вернет строку
        /// "31.08.2007 15:11:38"
        /// </remarks>
        public string GetCultureDateTime(DateTime dateTime, string Culture)
        {
            // Cultures are cached by lowercased name, so "RU" and "ru" share one CultureInfo. An
            // unknown name makes CreateSpecificCulture throw, and this method has no catch.
            Culture = Culture.ToLower();
            if (cultures.ContainsKey(Culture))
                return dateTime.ToString((System.Globalization.CultureInfo)cultures[Culture]);
            else
            {
                System.Globalization.CultureInfo ci;
                // "ar" is mapped to the en-us culture but cached under "ar", so later calls reuse
                // that mapping.
                if (Culture == "ar")
                    ci = System.Globalization.CultureInfo.CreateSpecificCulture("en-us");
                else
                    ci = System.Globalization.CultureInfo.CreateSpecificCulture(Culture);
                cultures[Culture] = ci;
                // Formats with the culture's default general pattern, which is date, a space, then
                // time for cultures such as ru.
                return dateTime.ToString(ci);
            }
        }

        /// <summary> Возвращает дату в локальной культуре в формате строки
        /// </summary>
        /// <param name="dateTime">дата для форматирования</param>
        /// <param name="Culture">строковое представление текущего языка</param>
        /// <remarks> FMWork->GetCultureDateTime([dateTime], [RU]) вернет строку
        /// "31.08.2007"
        /// </remarks>
        public string GetCultureDateTimeShort(DateTime dateTime, string Culture)
        {
            try
            {
                string str = GetCultureDateTime(dateTime, Culture);
                // Cuts at the first space, which separates date from time in the general pattern.
                // For a culture whose date part itself contains a space, the cut comes earlier.
                if (str.IndexOf(' ') != -1)
                    return str.Remove(str.IndexOf(' '));
                return str;
            }
            catch (Exception e)
            {
                fmExceptionMessage("GetCultureDateTimeShort(dateTime)", e);
                // Falls back to the full date-and-time string. That second call throws again if
                // the culture name itself is invalid.
                return GetCultureDateTime(dateTime, Culture);
            }
        }

        /// <summary> Возвращает время в локальной культуре в формате строки
        /// </summary>
        /// <param name="dateTime">дата для форматирования</param>
        /// <param name="Culture">строковое представление текущего языка</param>
        /// <param name="withSeconds">выводить ли секунды</param>
        /// <remarks> FMWork->GetCultureDateTime([dateTime], [RU], [false]) вернет строку
        /// "15:11"
        /// </remarks>
        public string GetCultureTime(DateTime dateTime, string Culture, bool withSeconds)
        {
            Culture = Culture.ToLower();
            System.Globalization.CultureInfo ci;
            // Uses the same cache and "ar" mapping as GetCultureDateTime, so both methods share
            // entries.
            if (cultures.ContainsKey(Culture))
                ci = (System.Globalization.CultureInfo)cultures[Culture];
            else
            {
                if (Culture == "ar")
                    ci = System.Globalization.CultureInfo.CreateSpecificCulture("en-us");
                else
                    ci = System.Globalization.CultureInfo.CreateSpecificCulture(Culture);
                cultures[Culture] = ci;
            }
            // LongTimePattern includes seconds in the common cultures; ShortTimePattern gives
            // hours and minutes only, for example "15:11" for ru.
            if (withSeconds)
                return dateTime.ToString(ci.DateTimeFormat.LongTimePattern, ci);
            else
                return dateTime.ToString(ci.DateTimeFormat.ShortTimePattern, ci);
        }

        /// <summary>	Функция для удаления записей 
        /// </summary>
        /// <remarks>Возвращает кол-во удаленных записей или -1. В случае -1 надо проверить Error
        /// </remarks>
        /// <example><code>
        /// Sql.Delete("f_users");
        /// </code></example>
        public int Delete(string nameTable)
        {
            try
            {
                // Passes no condition, no order and limit 0, so the statement covers the whole
                // table; FOIclear uses this overload to empty the FOI table. The transaction id is
                // left at whatever FMW_query starts with.
                FMW_query fmwq = Query_Parser.getRequestDelete(nameTable, null, null, false, 0);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("Delete({0})", nameTable), e);
                return -1;
            }
        }

        /// <summary>	Функция для удаления записей 
        /// </summary>
        /// <remarks>Возвращает кол-во удаленных записей или -1. В случае -1 надо проверить Error
        /// </remarks>
        /// <example><code>
        /// Sql.Delete("f_users", "");
        /// </code></example>
        public int Delete(string nameTable, string where, string transId = "")
        {
            try
            {
                // An empty or null where is handed to the parser as is; the parser decides whether
                // it adds a condition.
                FMW_query fmwq = Query_Parser.getRequestDelete(nameTable, where, null, false, 0);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("Delete({0},{1})", nameTable, where), e);
                return -1;
            }
        }

        /// <summary>	Функция для удаления записей 
        /// </summary>
        /// <remarks>Возвращает кол-во удаленных записей или -1. В случае -1 надо проверить Error
        /// </remarks>
        /// <example><code>
        /// Sql.Delete("f_users", "", "", true, 0);
        /// </code></example>
        public int Delete(string nameTable, string where, string orderBy, bool asc, int limit, string transId = "")
        {
            try
            {
                // orderBy, asc and limit go to getRequestDelete, so rows can be removed in a
                // chosen order up to a count.
                FMW_query fmwq = Query_Parser.getRequestDelete(nameTable, where, orderBy, asc, limit);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("Delete({0},{1},{2},{3},{4})", nameTable, where, orderBy, asc.ToString(), limit.ToString()), e);
                return -1;
            }
        }

        #region FOI

        public bool FoiNewConn { get { return foiNewConn; } }
        /// <summary>
        /// Returns null on success, otherwise error text. True creates TimerFoi with its first run
        /// after 1000 ms. False only pauses an existing timer, so calling it with false before any
        /// true finds TimerFoi null and returns the resulting error text.
        /// </summary>
        public string setFoiNewConn(bool newConn)
        {
            try
            {
                foiNewConn = newConn;
                if (foiNewConn)
                {
                    //startTimer() FOI
                    timerDelegateFoi = new TimerCallback(WorkFoi);
                    // Created one-shot, like TimerWork; WorkFoi re-arms it after each pass.
                    TimerFoi = new Timer(timerDelegateFoi, this, 1000, Timeout.Infinite);
                }
                else
                {
                    //stop timer FOI
                    TimerFoi.Change(Timeout.Infinite, Timeout.Infinite);
                }

                return null;
            }
            catch (Exception e) { return fmExceptionMessage(string.Format("WorkFoi()"), e); }
        }

        /// <summary>
        /// Возвращает размер очереди ожидающих записи в базу тегов
        /// </summary>
        /// <returns></returns>
        public int GetFoiQueueCount()
        {
            // Reads Count without taking the queue lock, so the value may already be stale when
            // returned.
            try { return queFoi.Count; } catch { }
            return 0;
        }


        public void FOIobjDeleted(ulong oid)
        {
            // The trailing underscore anchors the match to the whole oid. For oid 12, "12_"
            // matches "12_3" but not "123_4".
            string oidLike = oid.ToString() + "_";

            List<string> toDelete = new List<string>();
            // The set is enumerated without a lock. If another thread changes it meanwhile, the
            // enumeration exception is swallowed and only the keys collected so far are removed.
            try
            {
                foreach (var entry in foi_oid_sid)
                {
                    try
                    {
                        if (entry.StartsWith(oidLike))
                            toDelete.Add(entry);
                    }
                    catch { }
                }
            }
            catch { }

            // Removal is locked on the set, matching the lock Add2foiAll takes when it adds keys.
            lock (foi_oid_sid)
            {
                foreach (var entry in toDelete)
                {
                    try { foi_oid_sid.Remove(entry); } catch { }
                }
            }
            // After removal, the next write for any of these pairs goes through insert-or-update
            // again instead of a plain update.
            toDelete.Clear();
        }

        /// <summary> Основная функция работы анализа таймера FOI
        /// </summary>
        private void WorkFoi(object stateInfo)
        {
            // One pass sends queued FOI strings in batches of up to 500 while the queue is
            // non-empty and the database answers. It then re-arms TimerFoi for roughly one run per
            // second, or for 30 seconds while DBAlarm is set.
            DateTime startInWork = DateTime.UtcNow; //время запуска обработчика очереди FOI

            try
            {
                // Locks on the timer object itself, the same object the finally block locks when
                // clearing the flag.
                lock (TimerFoi) { foiInWork = true; }
                List<string> reqsList;

                bool repeat = true;
                while (repeat)
                {
                    // When the backlog passes one million strings, the whole queue is discarded
                    // before batching.
                    if (queFoi.Count > 1000000)
                    {
                        lock (queFoi)
                        {
                            queFoi.Clear();
                        }
                    }
                    DateTime now1 = DateTime.UtcNow;
                    reqsList = new List<string>();

                    lock (queFoi)
                    {
                        if (queFoi.Count > 0)
                        {
                            // Takes at most 500 strings per batch under the lock, so producers are
                            // blocked only for the copy and not for the database write.
                            while (queFoi.Count > 0 && reqsList.Count < 500)
                            {
                                reqsList.Add((string)queFoi.Dequeue());
                            }
                        }
                        else repeat = false;
                    }

                    TimeSpan tForDequeue = DateTime.UtcNow - now1;
                    // Logs a debug entry when taking a batch out of the queue took more than one
                    // second.
                    if (tForDequeue.TotalMilliseconds > 1000) AddDebug("FOI Dequeue", "ms: " + tForDequeue.TotalMilliseconds + ", count: " + reqsList.Count);

                    // A batch shorter than 500 means the queue was emptied, so this is the last
                    // batch of the pass. For example, 1,234 strings go out as 500, 500 and 234,
                    // and the third batch ends the loop.
                    if (reqsList.Count < 500) repeat = false;

                    //Если нет связи - СТОП
                    if (Ping())
                    {
                        DBAlarm = false;
                    }
                    else
                    {
                        DBAlarm = true;
                    }

                    if (!DBAlarm && reqsList != null && reqsList.Count > 0)
                    {
                        try
                        {
                            // Joins the batch into one text, with each statement followed by ";",
                            // so a batch costs one round trip.
                            StringBuilder allQueries = new StringBuilder();
                            for (int i = 0; i < reqsList.Count; i++)
                            {
                                allQueries.Append(reqsList[i]);
                                allQueries.Append(";");
                            }
                            // query_destination FOI lets the shard manager route this text to
                            // wherever FOI data goes.
                            FMW_query fmwq = new FMW_query()
                            {
                                query_type = FMW_query_type.INSERT,
                                query_destination = FMW_query_dest.FOI,
                                query = allQueries.ToString()
                            };
                            fmExecuteNonQuery(fmwq);
                        }
                        catch (Exception e)
                        {
                            AddError("WorkFoi, Ошибка сохранения в базу", e);
                            // Ends the pass after a failed write. The strings in this batch are
                            // not re-queued.
                            repeat = false;
                        }

                    }
                    reqsList.Clear();
                    reqsList = null;
                }
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("WorkFoi()"), e);
            }
            finally
            {
                TimeSpan tAfterLogged = DateTime.UtcNow - startInWork;
                int delta = 1000;
                // Aims for one pass per second. A pass that took 300 ms re-arms after 700 ms, and
                // a pass of 1000 ms or more re-arms after 10 ms.
                if (tAfterLogged.TotalMilliseconds < 1000) delta = 1000 - (int)tAfterLogged.TotalMilliseconds;
                else delta = 10;

                // Falls back to PeriodOprosa when the computed delay is outside 1–1000 ms.
                if (delta <= 0 || delta > 1000) delta = PeriodOprosa; //На всякождный случай - восстановим период работы
                // With the database unreachable, the next pass waits 30 seconds regardless of the
                // timing above.
                if (DBAlarm) delta = 30000;
                try
                {
                    lock (TimerFoi) { foiInWork = false; }
                    // Re-arms as a one-shot again, so the next pass cannot start before this one
                    // has finished.
                    TimerFoi.Change(delta, Timeout.Infinite);
                }
                catch { foiInWork = false; }
            }
        }

        /// <summary>
        /// Adds "dt_add" with a UTC timestamp expression to the caller's lists and changes them in
        /// place. In new-connection mode it only queues SQL text, so database errors surface later
        /// in WorkFoi; in the other mode it writes at once and returns Error when the write reports
        /// -1.
        /// </summary>
        private string Add2foiAll(ulong oid, ulong sid, uint pid,
            List<string> fields,
            List<string> values)
        {
            try
            {
                fields.Add("dt_add");
                values.Add(Query_Parser.UTC_TimeStamp(FOI_table_name));
                if (foiNewConn)
                {
                    FMW_query fmwq;
                    // Example: oid 12 with sid 3 gives the key "12_3", the same format
                    // FOIobjDeleted matches by its "oid_" prefix.
                    string oid_sid = string.Format("{0}_{1}", oid, sid);
                    if (foi_oid_sid.Contains(oid_sid))
                    {
                        // A known pair is updated in place by oid and sid. pid is not part of this
                        // statement, so the first pid stored for the pair stays.
                        fmwq = Query_Parser.getRequestUpdate("f_o_i",
                        fields, values,
                        string.Format("oid={0} and sid={1}", oid, sid),
                        null, false, 0);
                    }
                    else
                    {
                        // The key is recorded before the queued statement has run. A later failure
                        // in WorkFoi leaves the key in place, so the next write for the pair is
                        // sent as an UPDATE.
                        lock (foi_oid_sid)
                            foi_oid_sid.Add(oid_sid);
                        // countKeys is taken before the three id columns are prepended. For
                        // Add2foi(oid, sid, pid, dt) it is 2 (dt, dt_add), and the final lists
                        // start oid, sid, pid.
                        int countKeys = fields.Count;
                        fields.Insert(0, "pid");
                        fields.Insert(0, "sid");
                        fields.Insert(0, "oid");
                        values.Insert(0, pid.ToString());
                        values.Insert(0, sid.ToString());
                        values.Insert(0, oid.ToString());

                        fmwq = Query_Parser.getRequestInsertOrUpdate("f_o_i", fields, values, countKeys);
                    }
                    // Only the SQL text is queued; the FMW_query object itself is discarded here.
                    lock (queFoi) { queFoi.Enqueue(fmwq.query); }
                }
                else
                {
                    // Inserting at index 0 in reverse order leaves oid first, then sid, then pid.
                    fields.Insert(0, "pid");
                    fields.Insert(0, "sid");
                    fields.Insert(0, "oid");
                    values.Insert(0, pid.ToString());
                    values.Insert(0, sid.ToString());
                    values.Insert(0, oid.ToString());

                    // Passes an empty transaction id, and the other InsertOrUpdate overload uses
                    // the full field count for getRequestInsertOrUpdate.
                    int cnt = InsertOrUpdate("f_o_i", fields, values, "");
                    if (cnt == -1) return Error;
                }
                return null;
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("Add2foiAll(oid, sid, pid, fields, values)"), e);
            }
        }


        /// <summary> Добавляет строку в таблицу "карта состояния параметра в конкретный момент времени"
        /// </summary>
        /// <param name="oid">объект</param>
        /// <param name="dt"	>дата и время переменной</param>
        /// <remarks>   null - добавлено успешно, иначе текст ошибки
        /// </remarks>
        public string Add2foi2(ulong oid, DateTime dt, string gps, string sens)
        {
            try
            {
                // sid and pid are both 0 here, so in new-connection mode every Add2foi2 call for
                // one object shares the key "oid_0".
                return Add2foiAll(oid, 0, 0,
                new List<string>() { "dt", "gps", "sens" },
                new List<string>() { GetDateTime(dt), gps, sens });
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("Add2foi2(oid, dt, st, gps, sens)"), e);
            }
        }

        public string Add2foi2(ulong oid, uint st, string sens_st)
        {
            try
            {
                // Uses the same "oid_0" key as the other Add2foi2 overload, so both update one row
                // per object once that row exists.
                return Add2foiAll(oid, 0, 0,
                new List<string>() { "st", "sens_st" },
                new List<string>() { st.ToString(), sens_st });
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("Add2foi2(oid, st, sens_st)"), e);
            }
        }

        /// <summary> Добавляет строку в таблицу "карта состояния параметра в конкретный момент времени"
        /// </summary>
        /// <param name="oid">объект</param>
        /// <param name="sid">параметр с этого объекта</param>
        /// <param name="pid">идентификатор приложения, сгенерировавшего переменную</param>
        /// <param name="dt">дата и время переменной</param>
        /// <param name="st">состояние переменной (0, 1, 2, 3)</param>
        /// <remarks>   null - добавлено успешно, иначе текст ошибки
        /// </remarks>
        public string Add2foi(ulong oid, ulong sid, uint pid, uint st, DateTime dt)
        {
            try
            {
                // The state value is written as its decimal text.
                return Add2foiAll(oid, sid, pid,
                new List<string>() { "dt", "st" },
                new List<string>() { GetDateTime(dt), st.ToString() });
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("Add2foiAll(oid, sid, pid, dt)"), e);
            }
        }

        /// <summary> Добавляет строку в таблицу "карта состояния параметра в конкретный момент времени"
        /// </summary>
        /// <param name="oid">объект</param>
        /// <param name="sid">параметр с этого объекта</param>
        /// <param name="pid">идентификатор приложения, сгенерировавшего переменную</param>
        /// <param name="dt">дата и время переменной</param>
        /// <remarks>   null - добавлено успешно, иначе текст ошибки
        /// </remarks>
        public string Add2foi(ulong oid, ulong sid, uint pid, DateTime dt)
        {
            try
            {
                // Writes only the time column plus dt_add for the pair.
                return Add2foiAll(oid, sid, pid,
                new List<string>() { "dt" },
                new List<string>() { GetDateTime(dt) });
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("Add2foiAll(oid, sid, pid, dt)"), e);
            }
        }

        /// <summary> Добавляет строку в таблицу "карта состояния параметра в конкретный момент времени"
        /// </summary>
        /// <param name="oid">объект</param>
        /// <param name="sid">параметр с этого объекта</param>
        /// <param name="pid">идентификатор приложения, сгенерировавшего переменную</param>
        /// <param name="dt">дата и время переменной</param>
        /// <param name="tval">текстовое предпочтение переменной</param>
        /// <remarks>   null - добавлено успешно, иначе текст ошибки
        /// </remarks>
        public string Add2foi(ulong oid, ulong sid, uint pid, DateTime dt, string tval)
        {
            try
            {
                // Truncates tval to 255 characters. A null tval throws here, and the catch returns
                // the error text.
                if (tval.Length > 255) tval = tval.Remove(255);
                return Add2foiAll(oid, sid, pid,
                new List<string>() { "dt", "tval" },
                new List<string>() { GetDateTime(dt), tval });
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("Add2foiAll(oid, sid, pid, dt, tval)"), e);
            }
        }

        /// <summary> Добавляет строку в таблицу "карта состояния параметра в конкретный момент времени"
        /// </summary>
        /// <param name="oid">объект</param>
        /// <param name="sid">параметр с этого объекта</param>
        /// <param name="pid">идентификатор приложения, сгенерировавшего переменную</param>
        /// <param name="tval">текстовое предпочтение переменной</param>
        /// <remarks>   null - добавлено успешно, иначе текст ошибки
        /// </remarks>
        public string Add2foi(ulong oid, ulong sid, uint pid, string tval)
        {
            try
            {
                // Same 255-character truncation as the other tval overloads.
                if (tval.Length > 255) tval = tval.Remove(255);
                return Add2foiAll(oid, sid, pid,
                new List<string>() { "tval" },
                new List<string>() { tval });
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("Add2foiAll(oid, sid, pid, dt, tval)"), e);
            }
        }

        /// <summary> Добавляет строку в таблицу "карта состояния параметра в конкретный момент времени"
        /// </summary>
        /// <param name="oid">объект</param>
        /// <param name="sid">параметр с этого объекта</param>
        /// <param name="pid">идентификатор приложения, сгенерировавшего переменную</param>
        /// <param name="dt">дата и время переменной</param>
        /// <param name="val">численное значение переменной</param>
        /// <remarks>   null - добавлено успешно, иначе текст ошибки
        /// </remarks>
        public string Add2foi(ulong oid, ulong sid, uint pid, DateTime dt, double val)
        {
            try
            {
                // val.ToString() follows the current culture, and the Replace turns a decimal
                // comma into a point. For example, 3.5 formatted as "3,5" is sent as "3.5".
                return Add2foiAll(oid, sid, pid,
                new List<string>() { "dt", "val" },
                new List<string>() { GetDateTime(dt), val.ToString().Replace(',', '.') });
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("Add2foiAll(oid, sid, pid, dt, val)"), e);
            }
        }

        /// <summary> Добавляет строку в таблицу "карта состояния параметра в конкретный момент времени"
        /// </summary>
        /// <param name="oid">объект</param>
        /// <param name="sid">параметр с этого объекта</param>
        /// <param name="pid">идентификатор приложения, сгенерировавшего переменную</param>
        /// <param name="dt">дата и время переменной</param>
        /// <param name="val">численное значение переменной</param>
        /// <param name="tval">текстовое предпочтение переменной</param>
        /// <remarks>   null - добавлено успешно, иначе текст ошибки
        /// </remarks>
        public string Add2foi(ulong oid, ulong sid, uint pid, DateTime dt, double val, string tval)
        {
            try
            {
                // Truncates tval before the lists are built, so the stored text is at most 255
                // characters.
                if (tval.Length > 255) tval = tval.Remove(255);
                return Add2foiAll(oid, sid, pid,
                new List<string>() { "dt", "val", "tval" },
                new List<string>() { GetDateTime(dt), val.ToString().Replace(',', '.'), tval });
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("Add2foiAll(oid, sid, pid, dt, val, tval)"), e);
            }
        }

        /// <summary>			Добавляет строку в таблицу "карта состояния параметра в конкретный момент времени"
        /// </summary>
        /// <param name="oid">объект</param>
        /// <param name="sid">параметр с этого объекта</param>
        /// <param name="pid">идентификатор приложения, сгенерировавшего переменную</param>
        /// <param name="dt">дата и время переменной</param>
        /// <param name="val">численное значение переменной</param>
        /// <param name="tval">текстовое предпочтение переменной</param>
        /// <remarks>   null - добавлено успешно, иначе текст ошибки
        /// </remarks>
        public string Add2foi(ulong oid, ulong sid, uint pid, DateTime dt, double val, string tval, string key, string ico)
        {
            try
            {
                if (tval.Length > 255) tval = tval.Remove(255);
                // key and ico are passed on unchanged. Only tval is truncated.
                return Add2foiAll(oid, sid, pid,
                new List<string>() { "dt", "val", "tval", "key", "ico" },
                new List<string>() { GetDateTime(dt), val.ToString().Replace(',', '.'), tval, key, ico });
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("Add2foiAll(oid, sid, pid, dt, val, tval, key, ico)"), e);
            }
        }

        /// <summary>	Очищает таблицу "карта состояния"
        /// </summary>
        public int FOIclear()
        {
            try
            {
                // Empties the table named by FOI_table_name. The in-memory key set and any strings
                // still in queFoi are left as they are.
                return Delete(FOI_table_name);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("FOIclear()"), e);
                return -1;
            }
        }

        #endregion FOI

        #region Insert

        /// <summary> Вставка записи в базу
        /// </summary>
        /// <param name="nameTable">Таблица для вставки записи</param>
        /// <param name="fields">List&lt;string&gt; массив полей таблицы</param>
        /// <param name="values">List&lt;string&gt; массив значений полей</param>
        /// <returns> Кол-во задействованных записей или -1
        /// </returns>
        public int Insert(string nameTable, List<string> fields, List<string> values, string transId = "")
        {
            // Builds the insert from parallel field and value lists and runs it at once with the
            // given transaction id.
            FMW_query fmwq = Query_Parser.getRequestInsert(nameTable, fields, values);
            fmwq.tranzID = transId;
            return fmExecuteNonQuery(fmwq);
        }

        /// <summary> Вставка записи в базу
        /// </summary>
        /// <param name="all">Текст запроса</param>
        /// <returns> Кол-во задействованных записей или -1
        /// </returns>
        public int Insert(string all, string transId = "")
        {
            // Hands the complete statement text to getRequestInsert, which wraps it as an insert
            // request.
            FMW_query fmwq = Query_Parser.getRequestInsert(all);
            fmwq.tranzID = transId;
            return fmExecuteNonQuery(fmwq);
        }

        /// <summary>
        /// Without sharding, the whole list goes to InsertList. With sharding, each string is
        /// routed by its first space-delimited word, so every string must contain a space; one
        /// without a space makes Substring throw, and the exception is rethrown to the caller. The
        /// result is the sum over all shards.
        /// </summary>
        public int Insert(List<string> allQueries, string transId = "")
        {
            try
            {
                FMW_query fmwq = new FMW_query();
                fmwq.query_type = FMW_query_type.INSERT;

                if (!ShardManager.ShardUsing()) return InsertList(allQueries, fmwq, transId);

                //Иначе - сначала разложим по шардам
                System.Collections.Hashtable allQueriesToShards = new Hashtable();
                // The main shard always gets an entry, even if no string routes to it; InsertList
                // returns 0 for that empty list without running a query.
                allQueriesToShards.Add(ShardManager.MainShard, new List<string>()); //Основной шард должен быть первым - им обозначается передача транзакции в Session или Master в параллельной репликации

                foreach (string q in allQueries)
                {
                    // Example: for the string "f_logs (...) VALUES (...)", the word "f_logs" goes
                    // to ShardIdentified.
                    FMW_Shard shard = ShardManager.ShardIdentified(q.Substring(0, q.IndexOf(' ')));
                    if (!allQueriesToShards.ContainsKey(shard)) allQueriesToShards.Add(shard, new List<string>());
                    List<string> shardAllQueriesList = (List<string>)allQueriesToShards[shard];
                    shardAllQueriesList.Add(q);
                }

                // Only logs an error; execution continues and each shard receives its part with
                // the same transaction id.
                if (!string.IsNullOrEmpty(transId) && allQueriesToShards.Count > 1) AddError("Попытка выполнить список инсертов в транзакции и нескольких шардах одновременно"); //Таких быть не должно

                int i = 0;
                foreach (DictionaryEntry de in allQueriesToShards)
                {
                    // The same FMW_query object is reused for every shard, with its shard replaced
                    // before each InsertList call.
                    fmwq.shard = (FMW_Shard)de.Key;
                    i += InsertList((List<string>)de.Value, fmwq, transId);
                }
                return i;

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sends the strings in as few requests as the size cap allows and returns the sum of the
        /// executed counts. An empty list returns 0 without running any query.
        /// </summary>
        internal int InsertList(List<string> allQueries, FMW_query fmwq, string transId = "")
        {
            try
            {
                int i = 0;
                if (allQueries.Count > 0)
                {
                    string tranz = transId;
                    try
                    {
                        int length = 0;
                        List<string> queryList = new List<string>();

                        for (int j = 0; j < allQueries.Count; j++)
                        {
                            queryList.Add(allQueries[j]);
                            // Each string counts as its length plus 30, and a batch is sent once
                            // that total reaches 8,000,000 or the last string is reached. Four
                            // strings of 3,000,000 characters go out as three (9,000,090 total),
                            // then one.
                            length += allQueries[j].Length + 30;
                            if (length >= 8000000 || j == allQueries.Count - 1)
                            {
                                try
                                {
                                    // getRequestInsert combines queryList into one request based
                                    // on the passed query, and the result replaces the local fmwq
                                    // for later batches. The caller's own variable still refers to
                                    // its original object.
                                    fmwq = Query_Parser.getRequestInsert(queryList, fmwq);
                                    fmwq.tranzID = tranz; //Всегда нужен tranzID для Master-а
                                    i += fmExecuteNonQuery(fmwq);
                                    // Clearing after a successful send starts the next batch from
                                    // an empty list and a zero length.
                                    queryList.Clear();
                                    length = 0;
                                }
                                catch (Exception e)
                                {
                                    throw e;
                                }
                            }
                        }
                    }

                    catch (Exception e)
                    {
                        throw e;
                    }
                }
                return i;

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary> Вставка записи в базу
        /// </summary>
        /// <param name="nameTable">Таблица для вставки записи</param>
        /// <param name="fields">List&lt;string&gt; массив полей таблицы</param>
        /// <param name="values">List&lt;string&gt; массив значений полей</param>
        /// <returns> UInt64 - ID записи вставки или 0
        /// </returns>
        public UInt64 InsertAndLastId(string nameTable, List<string> fields, List<string> values, string transId = "")
        {
            // Returns the new row id, or 0 when the insert reports no rows or the select returns
            // nothing. It has no catch, so exceptions reach the caller.
            string tranz = transId;
            FMW_query fmwq = Query_Parser.getRequestInsert(nameTable, fields, values);

            DataTable dt;
            // last_insert_id() reports the value for the current connection. With the MySQL ODBC
            // driver the insert and the select therefore run as two statements under one
            // transaction id, and a new 30-second transaction is opened when the caller gave none.
            if (mainDBconfig.driver_type == fmDBMSenum.MySQL_ODBC)
            {
                if (String.IsNullOrEmpty(tranz)) tranz = this.ConnectionBegin(30000);
                fmwq.tranzID = tranz;
                int i = fmExecuteNonQuery(fmwq);
                // Returns 0 as soon as the insert affects no rows, without running the select.
                if (i <= 0) return 0;

                fmwq.query_type = FMW_query_type.SELECT;
                fmwq.query = "SELECT last_insert_id()";
            }
            else
                fmwq.query = fmwq.query + (mainDBconfig.driver_type == fmDBMSenum.SQLite ? " SELECT last_insert_rowid();" : " SELECT last_insert_id();"); //Больше там вставлять никого не надо
            fmwq.tranzID = tranz;

            // Runs as a select so the id comes back as a one-cell table.
            dt = fmExecuteToDataTable(fmwq);
            // Commits only a transaction this method opened itself. A transaction id supplied by
            // the caller stays open for the caller to finish.
            if (tranz != transId) this.ConnectionCommit(tranz);
            // Takes the first cell of the first row and converts it to UInt64.
            if (dt != null && dt.Rows.Count > 0 && dt.Rows[0].Table.Columns.Count > 0) return Convert.ToUInt64(dt.Rows[0][0]);
            else return (0);
        }

        /// <summary>
        /// Same flow as the overload that takes field lists, starting from complete insert text.
        /// </summary>
        public UInt64 InsertAndLastId(string all, string transId = "")
        {
            string tranz = transId;
            FMW_query fmwq = Query_Parser.getRequestInsert(all);
            DataTable dt;
            if (mainDBconfig.driver_type == fmDBMSenum.MySQL_ODBC)
            {
                if (String.IsNullOrEmpty(tranz)) tranz = this.ConnectionBegin(30000);
                fmwq.tranzID = tranz;
                int i = fmExecuteNonQuery(fmwq);
                // As in the other overload, an insert that reports no rows ends here with 0.
                if (i <= 0) return 0;

                fmwq.query_type = FMW_query_type.SELECT;
                fmwq.query = "SELECT last_insert_id()";
            }
            else
                fmwq.query = fmwq.query + (mainDBconfig.driver_type == fmDBMSenum.SQLite ? " SELECT last_insert_rowid();" : " SELECT last_insert_id();"); //Больше там вставлять никого не надо
            fmwq.tranzID = tranz;

            dt = fmExecuteToDataTable(fmwq);
            // Commits only a transaction opened by this method, as in the other overload.
            if (tranz != transId) this.ConnectionCommit(tranz);
            if (dt != null && dt.Rows.Count > 0 && dt.Rows[0].Table.Columns.Count > 0) return Convert.ToUInt64(dt.Rows[0][0]);
            else return (0);
        }
        #endregion Insert

        #region Protected
        //доступ к некоторым переменным класса
        public int PeriodOprosa
        {
            // Target period of the log timer in milliseconds. Work re-arms relative to it, and
            // WorkFoi falls back to it.
            get { return periodOprosa; }
            set { periodOprosa = value; }
        }

        public int MaxLevel
        {
            // Highest numeric level written to f_logs. WriteListLog compares each entry's numeric
            // level against it, and level value 0 is always written.
            get { return maxLevel; }
            set { maxLevel = value; }
        }

        public int MaxRecords
        {
            get { return maxRecords; }
            set { maxRecords = value; }
        }
        #endregion Protected

        #region Private
        /// <summary>
        /// Arms TimerWork once, with its first run after PeriodOprosa. Exceptions while creating
        /// the timer are ignored, so no timer may exist afterwards.
        /// </summary>
        private void startTimer()
        {
            try
            {
                timerDelegateWork = new TimerCallback(Work);
                TimerWork = new Timer(timerDelegateWork, this, PeriodOprosa, Timeout.Infinite);
            }
            catch { }
        }

        /// <summary> Создание таблица для лога, по умолчанию - f_logs
        /// </summary>
        private string CreateTableLogs(string table)
        {
            // For SQLite, one fixed CREATE TABLE IF NOT EXISTS statement for f_logs is issued.
            // Other drivers build the table through CreateTable and then index the time column.
            try
            {
                if (mainDBconfig.driver_type == fmDBMSenum.SQLite)
                {
                    Execute("CREATE TABLE IF NOT EXISTS `f_logs` (uid Integer Primary key AUTOINCREMENT, `time` DateTime NOT NULL, `module` Text NOT NULL, `message` Text NOT NULL, `description` Text NOT NULL, `extension` Text NOT NULL, `level` TinyInt NOT NULL DEFAULT 0)");
                    return null;
                }
                // Column list and type list are parallel: uid BigInt, time DateTime, four Text
                // columns, level TinyInt.
                List<string> fieldsAll = new List<string>() { "uid" };
                fieldsAll.AddRange(fields);
                List<SqlDbType> types = new List<SqlDbType>();
                types.Add(SqlDbType.BigInt);
                types.Add(SqlDbType.DateTime);
                types.Add(SqlDbType.Text);
                types.Add(SqlDbType.Text);
                types.Add(SqlDbType.Text);
                types.Add(SqlDbType.Text);
                types.Add(SqlDbType.TinyInt);
                // Seven defaults, one per column, with only level defaulting to "0"; auto true
                // marks the table for auto-increment.
                CreateTable(table,
                    fieldsAll,
                    types,
                    new string[] { "", "", "", "", "", "", "0" },
                    true);
                // Indexes f_logs.time, the column that all the time-range SelectLogs filters use.
                AlterTableIndex("f_logs", "time", false);
                return null;
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("CreateTable({0})", table), e);
                return e.Message;
            }
        }

        /// <summary> Проверка существования таблицы для лога, по умолчанию - f_logs и создание в случае отсутствия
        /// </summary>
        private string CreateTableLogsIfNotExists()
        {
            // Checks the database with a ping, then lists its tables and creates tabl when the
            // name is not among them. Without a database name it returns null without checking;
            // when the ping fails it returns the error text.
            try
            {
                if (ShardManager.Ping())
                {
                    if (!string.IsNullOrEmpty(mainDBconfig.db_name))
                    {
                        string sel = "SHOW TABLES";
                        // SQLite has no SHOW TABLES, so its table names come from sqlite_master
                        // instead.
                        if (mainDBconfig.driver_type == fmDBMSenum.SQLite) sel = "SELECT name FROM sqlite_master WHERE type = 'table'";

                        DataTable dt = SelectTable(sel);
                        if (dt != null)
                        {
                            bool ex = false;
                            // Compares the first column of each row with tabl exactly, so matching
                            // is case-sensitive.
                            for (int i = 0; i < dt.Rows.Count; i++) if (dt.Rows[i][0].ToString() == tabl) { ex = true; break; }
                            if (!ex) return CreateTableLogs(tabl);
                        }
                        else return fmExceptionMessage(string.Format("CreateTableLogsIfNotExists(): В БД нет ни одной таблицы или произошла ошибка оператора Select"));
                    }
                    return null;
                }
                return fmExceptionMessage(string.Format("CreateTableLogsIfNotExists(): Не удалось подключиться к БД"));
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("CreateTableLogsIfNotExists()"), e);
            }
        }

        /// <summary> Добавляет строку лога в очередь на запись в базу
        /// </summary>
        /// <param name="log">Структура с описанием строки</param>
        private void AddQueue(fmLogClass log)
        {
            // Never throws to the caller; every exception is swallowed. Before Dispose an entry is
            // queued under lock, and after Dispose non-Error entries are appended to logs.txt.
            try
            {
                if (!afterDispose)
                {
                    lock (LogQueue)
                    {
                        LogQueue.Enqueue(log);
                    }
                }
                else
                {
                    // The level and module are appended to the extension text, because the file
                    // line has no separate columns for them.
                    if (log.Level != fmLogLevel.Error)
                        fmSaveToLogFile(
                            log.Message,
                            log.Description,
                            log.Extension + " LogLevel=" + log.Level + " LogModule=" + log.Module
                        );
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary> Основная функция работы анализа таймера
        /// </summary>
        private void Work(object stateInfo)
        {
            // One run checks the connection, then writes queued entries in batches of maxRecords
            // until the queue is empty or a write fails. When the ping fails, every queued entry
            // is spilled to fmwtemp.txt so the queue does not grow while the database is away.
            inWork = true;
            DateTime now1 = DateTime.UtcNow;
            try
            {
                bool repeat = true;
                if (Ping())
                {
                    DBAlarm = false;
                    // Any replayed entries are queued before the loop below, so they reach f_logs
                    // in this same run.
                    if (DateTime.UtcNow > nextDTcheckTempFile) checkTempFile();
                }
                else
                {
                    DBAlarm = true;
                    // Spills every entry to fmwtemp.txt through ToSave; checkTempFile puts them
                    // back in the queue once pings succeed again.
                    while (LogQueue.Count > 0)
                    {
                        fmLogClass log = null;
                        lock (LogQueue)
                        {
                            log = LogQueue.Dequeue();
                        }
                        if (log != null) ToSave(log);
                    }
                }

                // DBAlarm is read again on every pass. WriteListLog sets it when an insert fails
                // and re-queues the batch, so one failed write ends the loop.
                while (repeat && inWork && !DBAlarm)
                {
                    List<fmLogClass> writeList = new List<fmLogClass>();

                    try
                    {
                        lock (LogQueue)
                        {
                            // Takes up to maxRecords entries under the lock and writes them
                            // outside it, so callers that log meanwhile wait only for the copy.
                            if (LogQueue.Count > 0)
                                while (LogQueue.Count > 0 && writeList.Count < maxRecords)
                                    writeList.Add(LogQueue.Dequeue());
                            else repeat = false;
                        }

                        if (writeList.Count > 0) WriteLog(writeList);
                    }
                    catch
                    {
                        repeat = false;
                    }
                }
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("Work()"), e);
            }
            finally
            {
                TimeSpan tAfterLogged = DateTime.UtcNow - now1;
                int delta = PeriodOprosa;
                // Aims for a start every PeriodOprosa. With 5000 ms and a run of 1200 ms it
                // re-arms after 3800 ms; a run of 5000 ms or longer re-arms after 10 ms.
                if (tAfterLogged.TotalMilliseconds < this.PeriodOprosa) delta = PeriodOprosa - (int)tAfterLogged.TotalMilliseconds;
                else delta = 10;

                // Resets to PeriodOprosa when the computed delay falls outside 1 to PeriodOprosa.
                if (delta <= 0 || delta > PeriodOprosa) delta = PeriodOprosa; //На всякождный случай - восстановим период работы
                // While the database is unreachable, the next run waits 30 seconds.
                if (DBAlarm) delta = 30000;

                inWork = false;
                try
                {
                    // A null TimerWork, as after Dispose, makes this call throw, and the exception
                    // is ignored so this final run ends quietly.
                    TimerWork.Change(delta, Timeout.Infinite);
                }
                catch { }
            }
        }

        /// <summary> Записывает список записей лога в базу
        /// </summary>
        /// <param name="list">Список записей на вставку</param>
        /// <returns> null - успешно, иначе текст ошибки
        /// </returns>
        private string WriteLog(List<fmLogClass> list)
        {
            // Returns null after a normal call. WriteListLog catches its own failures and
            // re-queues the entries, and its return value is not read here.
            string mes;
            try
            {
                WriteListLog(list);
                mes = null;
            }
            catch (Exception e)
            {
                // InvalidOperationException, or a failed ping, leads to one more WriteListLog call
                // for the same list. Any other exception with a reachable database is recorded as
                // an error.
                if (e.GetType() != new InvalidOperationException().GetType() && ShardManager.Ping())
                {
                    mes = fmExceptionMessage(string.Format("WriteLog(count={0}) - непонятное нечто", list.Count), e);
                }
                else
                {
                    WriteListLog(list);
                    mes = error;
                }
            }
            return mes;
        }

        /// <summary> Вспомогательная - записывает список записей лога в базу
        /// </summary>
        /// <param name="list">Список записей на вставку</param>
        /// <remarks>	При ошибке записи возвращает записи в очередь
        /// </remarks>
        private string WriteListLog(List<fmLogClass> list)
        {
            // Turns each entry into one insert fragment for tabl and sends them all through
            // InsertList without a transaction id. On any exception it sets DBAlarm and puts the
            // entries back at the end of LogQueue, behind anything queued since.
            try
            {
                List<string> allQueries = new List<string>();
                FMW_query fmwq = new FMW_query();
                fmwq.query_type = FMW_query_type.INSERT;
                fmwq.query_destination = FMW_query_dest.LOG;
                // Uses the database type of the shard that holds tabl, so each fragment is built
                // for that shard's database type.
                fmwq.DBtype = ShardManager.ShardDBTypeIdentified(tabl);

                foreach (fmLogClass log in list)
                {
                    // For an int-backed enum, GetHashCode returns its numeric value. Entries above
                    // maxLevel are dropped here without being stored, and value 0 passes whatever
                    // maxLevel is.
                    if (log.Level.GetHashCode() <= maxLevel || log.Level.GetHashCode() == 0)
                    {
                        List<string> values = getListValuesForLogs(log);
                        // Fragments follow the column order in the static fields list, which
                        // matches the order of getListValuesForLogs.
                        allQueries.Add(Query_Parser.getRequestInsertHalfText(fmwq, tabl, fields, values));
                    }
                }

                InsertList(allQueries, fmwq);

                return null;
            }
            catch (Exception)
            {
                // Setting DBAlarm ends Work's write loop; the next Work run pings again and either
                // writes the entries or spills them to file.
                DBAlarm = true;
                foreach (fmLogClass log in list)
                {
                    AddQueue(log);
                }
                return "";
            }
        }

        /// <summary> Сохраняет запись лога во временный файл
        /// </summary>
        /// <param name="wl">Запись лога</param>
        private void ToSave(fmLogClass wl)
        {
            // One spill file for the folder, shared by every call. Each record ends with "~~||~~"
            // and a newline, because a serialized entry may span several lines and checkTempFile
            // uses that marker to find where each record ends.
            string tempFilename = Path.Combine(configFilePath, "fmwtemp.txt");
            try
            {
                File.AppendAllText(tempFilename, wl.Serilize() + "~~||~~" + Environment.NewLine);
            }
            catch (Exception e)
            {
                try
                {
                    // Waits 250 ms and tries once more, in case the file was briefly held by
                    // checkTempFile's rename or by another writer.
                    Thread.Sleep(250);
                    File.AppendAllText(tempFilename, wl.Serilize() + "~~||~~" + Environment.NewLine);
                }
                catch
                {
                    // After the second failure, the first exception's text goes to fmwtoserror.txt
                    // and the entry itself is lost.
                    ToL("ToSave" + e.ToString());
                }
            }
        }

        /// <summary> Дописывает текст в файл ошибок сохранения
        /// </summary>
        /// <param name="text">Текст</param>
        private void ToL(string text)
        {
            // Last-resort error file with local-time stamps. Its own failures are ignored, because
            // nothing further down is left to report them.
            try
            {
                string temp1Filename = Path.Combine(configFilePath, "fmwtoserror.txt");
                File.AppendAllText(temp1Filename, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch { }
        }

        /// <summary> Проверяет наличие файл-спулера с ошибками
        /// </summary>
        private void checkTempFile()
        {
            // Replays spilled log entries. fmwtemp.txt is renamed to a time-stamped name first, so
            // new spills during processing go to a fresh file. The renamed file is then read
            // record by record into LogQueue and deleted when done.
            try
            {
                try
                {
                    // Skips only the very first call; the finally block then schedules the real
                    // check.
                    if (nextDTcheckTempFile == DateTime.MinValue) return;
                    // Skips the replay while the database is marked unreachable.
                    if (DBAlarm) return;

                    string FMWTempFile = Path.Combine(configFilePath, "fmwtemp.txt");
                    // The name carries the local time to the second, so renames made in different
                    // seconds never collide.
                    string FMWTemp1File = Path.Combine(configFilePath, "fmwtemp1_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");

                    if (File.Exists(FMWTempFile))
                    {
                        // Handles a name clash by moving the existing file and logging possible
                        // data loss.
                        if (File.Exists(FMWTemp1File))
                        {
                            string FMWTemp1FileD = Path.Combine(configFilePath, "fmwtemp1_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");
                            File.Move(FMWTemp1File, FMWTemp1FileD);
                            AddSystem("Working Alarm File Exist", "Data may be lost");
                        }

                        File.Move(FMWTempFile, FMWTemp1File);

                        FileInfo fi = new FileInfo(FMWTemp1File);
                        // Files larger than 10,485,760 bytes (10 MiB) stay on disk under the
                        // renamed name and are not read. Later checks look only at fmwtemp.txt, so
                        // such a file is not retried.
                        if (fi.Length > 10485760)
                        {
                            AddSystem("Alarm File Exist", "File too BIG. Not processing!", "Length: " + fi.Length);
                            return;
                        }

                        AddSystem("Alarm File Exist", "Processing begin", "NGW");

                        if (File.Exists(FMWTemp1File))
                        {
                            StreamReader sr = new StreamReader(FMWTemp1File);
                            string s;
                            string serline = "";
                            int count = 0;
                            int countLog = 0;
                            // Lines are collected until one contains the marker. For a record
                            // written as the lines "A" and "B~~||~~", the first line adds "A" and
                            // a newline, and the second completes "A", a newline, "B" with the
                            // marker removed.
                            while ((s = sr.ReadLine()) != null)
                            {
                                try
                                {
                                    if (s.Contains("~~||~~"))
                                    {
                                        if (String.IsNullOrEmpty(serline)) serline = s.Replace("~~||~~", "");
                                        else serline += s.Replace("~~||~~", "");
                                        try
                                        {
                                            // Records that fail to deserialize are skipped
                                            // silently, and collection starts again at the next
                                            // line.
                                            fmLogClass fmwl = new fmLogClass(serline);
                                            // Replayed entries go through AddQueue, so after
                                            // Dispose they go to logs.txt instead of the queue.
                                            AddQueue(fmwl);
                                            countLog++;

                                        }
                                        catch { }
                                        serline = "";
                                        count = 0;
                                    }
                                    else
                                    {
                                        serline += s + Environment.NewLine;
                                        count++;
                                    }
                                }
                                catch (Exception e)
                                {
                                    AddError("fmLogClass.new error", e);
                                }
                            }
                            sr.Close();
                            // The read loop ends only when ReadLine returns null, so here the
                            // summary entry is queued and the renamed file is deleted.
                            if (s == null)
                            {
                                AddSystem("Alarm File Processed", "NGW Processing end", "Processed: " + countLog.ToString());
                                File.Delete(FMWTemp1File);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    AddError("NGWWorker checkTempFile error", e);
                }
            }
            finally
            {
                Random rand = new Random();
                // Random.Next excludes its upper bound, so the next check comes 60 to 119 seconds
                // later.
                nextDTcheckTempFile = DateTime.UtcNow.AddSeconds(rand.Next(60, 120));
            }
        }

        /// <summary> Подготавливает строку для записи в базу
        /// </summary>
        /// <param name="log">fmLogClass - Структура с описанием строки</param>
        /// <returns> Список строк:
        /// Datatime [0]
        /// Module [1]
        /// Message [2]
        /// Description [3]
        /// Extension [4]
        /// Level [5]
        ///  === или null в случае ошибки
        /// </returns>
        private List<string> getListValuesForLogs(fmLogClass log)
        {
            try
            {
                // The local list shadows the static fields list. Its six values must stay in the
                // static list's column order: time, module, message, description, extension,
                // level.
                List<string> fields = new List<string>();
                //1-e поле не заполняем, в запросе будет "-1"
                fields.Add(GetDateTime(log.Time));
                fields.Add(log.Module);
                fields.Add(log.Message);
                fields.Add(log.Description);
                fields.Add(log.Extension);
                // Stores the level's numeric value, the same number WriteListLog compared with
                // maxLevel and the level filters of SelectLogs compare with.
                fields.Add(log.Level.GetHashCode().ToString());
                return fields;
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("getListValuesForLogs({0})", log), e);
                return null;
            }
        }

        /// <summary> Записывает ошибку в поле Error и в лог
        /// </summary>
        internal string fmExceptionMessage(string Error)
        {
            // Stores the text in Error and queues it as an Error entry, which AddError also writes
            // to logs.txt while DBAlarm is set. The text is returned so callers can hand it
            // straight back.
            try
            {
                error = Error;
                AddError(Error);
                return error;
            }
            catch (Exception e)
            {
                error = "fmExceptionMessage(Error) сработал неверно: " + e.Message;
                return error;
            }
        }

        /// <summary> Записывает исключение в поле Error и в лог
        /// </summary>
        internal string fmExceptionMessage(string mes, Exception Err)
        {
            // Flattens the exception chain into one extension text. Example: outer "A" with inner
            // "B" gives "Message: A. \n\tStack: …. \nInner: B. Stack: …". Error receives that
            // whole text, while the log entry's description is only the outer message.
            try
            {
                string description = Err.Message;
                string extension = "Message: " + Err.Message + ". \n\tStack: " + Err.StackTrace;
                while (Err.InnerException != null)
                {
                    extension += ". \nInner: " + Err.InnerException.Message + ". " + "Stack: " + Err.InnerException.StackTrace;
                    Err = Err.InnerException;
                }
                error = extension;
                AddError(mes, description, extension);
                return error;
            }
            catch (Exception e)
            {
                error = "fmExceptionMessage(mes, Err) сработал неверно: " + e.Message;
                return error;
            }
        }

        /// <summary> Сохраняет записи лога в файл (если мы не можем записать в базу)
        /// </summary>
        /// <param name="mes">Ошибка</param>
        public string fmSaveToLogFile(string mes)
        {
            try
            {
                // FileShare.Write lets other handles keep writing to logs.txt while this one
                // appends. Each call opens the file, writes one line stamped with local time, and
                // closes it.
                FileStream fs = new FileStream(fileErrors, FileMode.Append, FileAccess.Write, FileShare.Write);
                lock (fs)
                {
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + mes);
                    sw.Close();
                }
                fs.Close();
                return null;
            }
            catch (Exception e)
            {
                error = "fmSaveToLogFile() сработал неверно: " + e.Message;
                return error;
            }
        }

        /// <summary>
        /// Like the one-argument variant, but the extension follows the message on a new line after
        /// ". ".
        /// </summary>
        private string fmSaveToLogFile(string mes, string extension)
        {
            try
            {
                FileStream fs = new FileStream(fileErrors, FileMode.Append, FileAccess.Write, FileShare.Write);
                lock (fs)
                {
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + mes + ". \n" + extension);
                    sw.Close();
                }
                fs.Close();
                return null;
            }
            catch (Exception e)
            {
                error = "fmSaveToLogFile(mes, extension) сработал неверно: " + e.Message;
                return error;
            }
        }

        /// <summary>
        /// Writes message, description and extension on separate lines, each joined with ". " and a
        /// newline.
        /// </summary>
        private string fmSaveToLogFile(string mes, string description, string extension)
        {
            try
            {
                FileStream fs = new FileStream(fileErrors, FileMode.Append, FileAccess.Write, FileShare.Write);
                lock (fs)
                {
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + mes + ". \n" + description + ". \n" + extension);
                    sw.Close();
                }
                fs.Close();
                return null;
            }
            catch (Exception e)
            {
                error = "fmSaveToLogFile(mes, descr, extension) сработал неверно: " + e.Message;
                return error;
            }
        }
        #endregion Private

        #region Config
        /// <summary> Читает файл config.cfg из указанной папки (по умолчанию - папка сборки)
        /// </summary>
        public fmShardConfig ReadConfigFile(string path)
        {
            // With no path, it uses the folder of the executing assembly. configFilePath is set
            // before the file is read, so the folder is known even when reading fails.
            try
            {
                if (string.IsNullOrEmpty(path)) path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                configFilePath = path;
                return fmReadConfig(Path.Combine(configFilePath, "config.cfg"));
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("ReadConfigFile({0})", path), e);
                return null;
            }
        }

        /// <summary>
        /// Reads key=value lines into a new fmShardConfig. Empty lines, lines starting with "[" or
        /// ";", and lines without "=" are skipped, and unknown keys are ignored. A missing file or
        /// a non-numeric port, FMA or datacentre value makes the method return null.
        /// </summary>
        private fmShardConfig fmReadConfig(string path)
        {
            try
            {
                fmShardConfig config = new fmShardConfig();
                if (File.Exists(path))
                {
                    string line = string.Empty;
                    FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    StreamReader sr = new StreamReader(fs);
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // The whole line is trimmed, but the key is not. "db_ip = x" gives the key
                        // "db_ip ", which matches no case and is ignored.
                        if (line == "" || line[0] == '[' || line[0] == ';' || !line.Contains("=")) continue;

                        // Splits on the first "=" only, so values may contain "=". "db_pass=a=b"
                        // gives the value "a=b".
                        string[] pair = line.Split(new char[] { '=' }, 2);
                        // Keys are matched case-insensitively. Values keep their original case.
                        string key = pair[0].ToLower();
                        string value = pair[1];
                        switch (key)
                        {
                            case "db_driver":
                                config.shard_driver = value;
                                break;
                            case "db_ip":
                                config.shard_host = value;
                                break;
                            case "db_port":
                                config.db_port = Convert.ToInt32(value);
                                break;
                            case "db_name":
                                config.db_name = value;
                                break;
                            case "db_user":
                                config.db_user = value;
                                break;
                            case "db_pass":
                                config.db_pass = value;
                                break;
                            case "fma_ip":
                                config.FMA_IP = value;
                                break;
                            case "fma_http":
                                config.FMA_http = Convert.ToInt32(value);
                                break;
                            // Accepted and ignored, so the key does not reach the default path.
                            case "shardid":
                                break;
                            case "datacentreid":
                                config.datacentre_id = Convert.ToInt32(value);
                                // Only a positive value is copied to the instance field; zero or a
                                // negative value leaves it as it was.
                                if (config.datacentre_id > 0) datacentre_id = config.datacentre_id;
                                break;
                        }
                    }
                    sr.Close();
                    fs.Close();
                    // Sets driver_type from the driver name read above, which must come first.
                    CheckDriver(config);
                    return config;
                }
                fmExceptionMessage(string.Format("fmReadConfig({0}): Файл Config.cfg не найден", path));
                return null;
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("fmReadConfig({0})", path), e);
                return null;
            }
        }

        /// <summary>
        /// Matches driver names exactly and case-sensitively. The MySQL ODBC and SQL Server names,
        /// and any unknown name, leave driver_type at whatever the config object already holds.
        /// </summary>
        internal void CheckDriver(fmShardConfig configLocal)
        {
            try
            {
                switch (configLocal.shard_driver)
                {
                    case "MySQL ODBC":
                    case "MySQL ODBC 5.1 Driver":
                        break;
                    case "Microsoft SQL10":
                    case "SQL Server Native Client 10.0":
                        break;
                    case "PostgreSQL":
                    case "PostgreSQL Unicode":
                        configLocal.driver_type = fmDBMSenum.PostgreSQL;
                        break;
                    case "MySQL Data":
                        configLocal.driver_type = fmDBMSenum.MySQLData;
                        break;
                    case "SQLite":
                        configLocal.driver_type = fmDBMSenum.SQLite;
                        break;
                }
            }
            catch
            {
            }
        }
        #endregion Config

        #region Select

        #region SelectField
        /// <summary> Выборка поля из базы
        /// </summary>
        /// <returns> строка, которая является выборкой (значением поля)
        /// </returns>
        /// <remarks>	NULL - в случае ошибки
        ///	Например SELECT count(status) from test_count
        /// </remarks>
        private string SelectField(FMW_query query, string transId = "")
        {
            // Returns the first column of the first row as text, or null when there are no rows. A
            // null table throws inside, which is reported and also returns null.
            try
            {
                query.tranzID = transId;
                DataTable dt = fmExecuteToDataTable(query);
                return (dt.Rows.Count > 0) ? dt.Rows[0][0].ToString() : null;
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectField. query=" + query.query, e);
                return null;
            }
        }

        /// <summary> Выборка поля из базы
        /// </summary>
        /// <returns> строка, которая является выборкой (значением поля)
        /// </returns>
        /// <remarks>	NULL - в случае ошибки
        ///	Например SELECT count(status) from test_count
        /// </remarks>
        public string SelectField(string table, string field, fmFunctionDB function = fmFunctionDB.Count, string transId = "")
        {
            try
            {
                // Argument order of getRequestSelect, as the SelectTable overloads show: tables,
                // fields, aggregate functions, where, group by, having, order by, ascending,
                // limit, distinct. With the default Count function, this returns a count rather
                // than a value.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, new List<string> { field }, new List<fmFunctionDB> { function }, null, null, null, null, false, 0, false);
                return SelectField(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectField 1", e);
                return null;
            }
        }

        /// <summary> Выборка поля из базы
        /// </summary>
        /// <returns> строка, которая является выборкой (значением поля)
        /// </returns>
        /// <remarks>	NULL - в случае ошибки
        ///	Например SELECT count(status) from test_count
        /// </remarks>
        public string SelectField(string table, string field, string where, fmFunctionDB function, string transId = "")
        {
            try
            {
                // Same as the overload above, with a where condition; the aggregate function is
                // required here.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, new List<string> { field }, new List<fmFunctionDB> { function }, where, null, null, null, false, 0, false);
                return SelectField(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectField 2", e);
                return null;
            }
        }

        /// <summary> Выборка поля из базы
        /// </summary>
        /// <returns> строка, которая является выборкой (значением поля)
        /// </returns>
        /// <remarks>	NULL - в случае ошибки
        /// </remarks>
        public string SelectField(List<string> tables, string field, string where, string transId = "")
        {
            try
            {
                // Passes limit 1 with no aggregate function, so the first matching value across
                // the listed tables is returned.
                FMW_query fmwq = Query_Parser.getRequestSelect(tables, new List<string> { field }, null, where, null, null, null, false, 1, false);
                return SelectField(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectField 3", e);
                return null;
            }
        }

        /// <summary> Выборка поля из базы
        /// </summary>
        /// <returns> строка, которая является выборкой (значением поля)
        /// </returns>
        /// <remarks>	NULL - в случае ошибки
        /// </remarks>
        public string SelectField(string table, string field, string where, string transId = "")
        {
            try
            {
                // Limit 1 and no function: returns the raw value of the first matching row.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, new List<string> { field }, null, where, null, null, null, false, 1, false);
                return SelectField(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectField 4", e);
                return null;
            }
        }

        /// <summary> Выборка поля из базы
        /// </summary>
        /// <returns> строка, которая является выборкой (значением поля)
        /// </returns>
        /// <remarks>	NULL - в случае ошибки
        /// </remarks>
        public string SelectField(string table, string field, string where, string orderBy, bool asc, string transId = "")
        {
            try
            {
                // Adds ordering, so the value comes from the first row in the chosen order, for
                // example the newest row when sorting by a time column descending.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, new List<string> { field }, null, where, null, null, orderBy, asc, 1, false);
                return SelectField(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectField 5", e);
                return null;
            }
        }

        #region SelectCount
        /// <summary>
        /// Returns -1 when the query fails, returns no row, or gives text that is not an int;
        /// otherwise the count.
        /// </summary>
        public int SelectCount(string table, string field, string where, string transId = "")
        {
            try
            {
                FMW_query fmwq = Query_Parser.getRequestSelect(table, new List<string> { field }, new List<fmFunctionDB> { fmFunctionDB.Count }, where, null, null, null, false, 0, false);
                string c = SelectField(fmwq, transId);
                if (!String.IsNullOrEmpty(c))
                {
                    int i = 0;
                    if (int.TryParse(c, out i)) return i;
                }
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectCount", e);
            }
            return -1;
        }
        #endregion SelectCount
        #endregion SelectField

        #region SelectList
        /// <summary>
        /// Returns the first column of every row as text: an empty list when there are no rows,
        /// null on failure.
        /// </summary>
        private List<string> SelectList(FMW_query query, string transId = "")
        {
            try
            {
                query.tranzID = transId;
                List<string> earc = new List<string>();
                DataTable dt = fmExecuteToDataTable(query);
                for (int i = 0; i < dt.Rows.Count; i++) earc.Add(dt.Rows[i][0].ToString());
                return earc;
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectField. query=" + query, e);
                return null;
            }
        }

        /// <summary>
        /// distinct passes to the parser unchanged, so duplicate values can be removed by the query
        /// itself.
        /// </summary>
        public List<string> SelectList(string table, string field, bool distinct = false, string transId = "")
        {
            try
            {
                FMW_query fmwq = Query_Parser.getRequestSelect(table, new List<string> { field }, null, null, null, null, null, false, 0, distinct);
                return SelectList(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectList 1", e);
                return null;
            }
        }

        /// <summary>
        /// Sorts the values by orderBy before the first column is collected.
        /// </summary>
        public List<string> SelectList(string table, string field, string orderBy, bool asc, bool distinct, string transId = "")
        {
            try
            {
                FMW_query fmwq = Query_Parser.getRequestSelect(table, new List<string> { field }, null, null, null, null, orderBy, asc, 0, distinct);
                return SelectList(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectList 2", e);
                return null;
            }
        }

        /// <summary>
        /// Filters rows with where; an empty condition is passed on as it is.
        /// </summary>
        public List<string> SelectList(string table, string field, string where, bool distinct = false, string transId = "")
        {
            try
            {
                FMW_query fmwq = Query_Parser.getRequestSelect(table, new List<string> { field }, null, where, null, null, null, false, 0, distinct);
                return SelectList(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectList 3", e);
                return null;
            }
        }

        /// <summary>
        /// Selects across several tables with the same where, first column only.
        /// </summary>
        public List<string> SelectList(List<string> table, string field, string where, bool distinct = false, string transId = "")
        {
            try
            {
                FMW_query fmwq = Query_Parser.getRequestSelect(table, new List<string> { field }, null, where, null, null, null, false, 0, distinct);
                return SelectList(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("SelectList 4", e);
                return null;
            }
        }
        #endregion SelectList

        #region SelectLogs
        /// <summary>Выборка логов
        /// </summary>
        /// <returns>Таблица со всеми записями лога</returns>
        public DataTable SelectLogs(string transId = "")
        {
            try
            {
                // Reads every row of tabl; any exception is swallowed and returns null.
                return SelectTable(tabl, false, transId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Выборка логов
        /// </summary>
        /// <param name="startTime">Начало запроса</param>
        /// <param name="stopTime">Конец запроса</param>
        /// <returns>Таблица с записями лога за заданный промежуток времени</returns>
        public DataTable SelectLogs(DateTime startTime, DateTime stopTime, string transId = "")
        {
            try
            {
                // default(DateTime) means "no bound". If either end is unset, all logs are
                // returned.
                if (startTime == new DateTime() || stopTime == new DateTime()) return SelectLogs();
                // Both bounds are inclusive and use the same text format that was used to store
                // the time column.
                string where = string.Format("time >= {0} and time <= {1}", GetDateTime(startTime), GetDateTime(stopTime));
                return SelectTable(tabl, where, false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1})", GetDateTime(startTime), GetDateTime(stopTime)), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="modules">Список модулей для выборки</param>
        public DataTable SelectLogs(List<string> modules, string transId = "")
        {
            try
            {
                if (modules == null || modules.Count == 0) return SelectLogs();
                string where = string.Empty;
                // Builds a prefix match for each module and removes the trailing " or " (4
                // characters). ["all","gate"] becomes "module like all% or module like gate%". The
                // prefix matches stored names such as "all_004321", which carry the process-id
                // suffix.
                for (int i = 0; i < modules.Count; i++) where += string.Format("module like {0}% or ", modules[i]);
                where = where.Remove(where.Length - 4);
                return SelectTable(tabl, where, false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0})", modules.Count), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="module">Модуль для выборки</param>
        public DataTable SelectLogs(string module, string transId = "")
        {
            try
            {
                if (String.IsNullOrEmpty(module)) return SelectLogs(transId);
                // Prefix match, so a bare module name finds entries from every process that logged
                // under it.
                return SelectTable(tabl, "module like " + module + "%", false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0})", module), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="levels">Перечень необходимых уровней</param>
        public DataTable SelectLogs(List<fmLogLevel> levels, string transId = "")
        {
            try
            {
                if (levels == null || levels.Count == 0) return SelectLogs();
                string where = string.Empty;
                // Levels are compared by numeric value, joined with or, and the last " or " is
                // removed.
                for (int i = 0; i < levels.Count; i++) where += string.Format("level = {0} or ", levels[i].GetHashCode());
                where = where.Remove(where.Length - 4);
                return SelectTable(tabl, where, false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0})", levels.Count), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="maxLvl">Максимальный уровень</param>
        public DataTable SelectLogs(fmLogLevel maxLvl, string transId = "")
        {
            try
            {
                // Returns entries whose numeric level is at most the given level's value.
                return SelectTable(tabl, "level <= " + maxLvl.GetHashCode().ToString(), false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0})", maxLvl), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="startTime">Начало запроса</param>
        /// <param name="stopTime">Конец запроса</param>
        /// <param name="modules">Список модулей для выборки</param>
        public DataTable SelectLogs(DateTime startTime, DateTime stopTime, List<string> modules, string transId = "")
        {
            try
            {
                // Checks the fallbacks in order: no modules first, then unset time bounds, and
                // only then builds the combined filter.
                if (modules == null || modules.Count == 0) return SelectLogs(startTime, stopTime);
                if (startTime == new DateTime() || stopTime == new DateTime()) return SelectLogs(modules);
                string time = string.Format("time >= {0} and time <= {1} ", GetDateTime(startTime), GetDateTime(stopTime));
                string mod = string.Empty;
                for (int i = 0; i < modules.Count; i++) mod += string.Format("module like {0}% or ", modules[i]);
                mod = mod.Remove(mod.Length - 4);
                // Parentheses keep the or-chain of modules inside the and with the time range.
                return SelectTable(tabl, time + "and (" + mod + ")", false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1},{2})", GetDateTime(startTime), GetDateTime(stopTime), modules.Count), e);
                return null;
            }
        }

        /// <summary>Выборка логов
        /// </summary>
        /// <param name="startTime">Начало запроса</param>
        /// <param name="stopTime">Конец запроса</param>
        /// <param name="module">Модуль для выборки</param>
        public DataTable SelectLogs(DateTime startTime, DateTime stopTime, string module, string transId = "")
        {
            try
            {
                if (String.IsNullOrEmpty(module)) return SelectLogs(startTime, stopTime);
                // With an unset bound, only the module filter remains.
                if (startTime == new DateTime() || stopTime == new DateTime()) return SelectLogs(module, transId);
                string time = string.Format("time >= {0} and time <= {1} ", GetDateTime(startTime), GetDateTime(stopTime));
                return SelectTable(tabl, time + "and module like " + module + "%", false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1},{2})", GetDateTime(startTime), GetDateTime(stopTime), module), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="startTime">Начало запроса</param>
        /// <param name="stopTime">Конец запроса</param>
        /// <param name="levels">Перечень необходимых уровней</param>
        public DataTable SelectLogs(DateTime startTime, DateTime stopTime, List<fmLogLevel> levels, string transId = "")
        {
            try
            {
                if (levels == null || levels.Count == 0) return SelectLogs(startTime, stopTime);
                if (startTime == new DateTime() || stopTime == new DateTime()) return SelectLogs(levels);
                string time = string.Format("time >= {0} and time <= {1} ", GetDateTime(startTime), GetDateTime(stopTime));
                string mod = string.Empty;
                for (int i = 0; i < levels.Count; i++) mod += string.Format("level = {0} or ", levels[i].GetHashCode());
                mod = mod.Remove(mod.Length - 4);
                // The level or-chain is wrapped in parentheses so it does not escape the time
                // condition.
                return SelectTable(tabl, time + "and (" + mod + ")", false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1},{2})", GetDateTime(startTime), GetDateTime(stopTime), levels.Count), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="startTime">Начало запроса</param>
        /// <param name="stopTime">Конец запроса</param>
        /// <param name="maxLvl">Максимальный уровень</param>
        public DataTable SelectLogs(DateTime startTime, DateTime stopTime, fmLogLevel maxLvl, string transId = "")
        {
            try
            {
                if (startTime == new DateTime() || stopTime == new DateTime()) return SelectLogs(maxLvl);
                string time = string.Format("time >= {0} and time <= {1} ", GetDateTime(startTime), GetDateTime(stopTime));
                // Time range plus a numeric ceiling on level.
                return SelectTable(tabl, time + "and level<=" + maxLvl.GetHashCode().ToString(), false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1},{2})", GetDateTime(startTime), GetDateTime(stopTime), maxLvl), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="modules">Список модулей для выборки</param>
        /// <param name="levels">Перечень необходимых уровней</param>
        public DataTable SelectLogs(List<string> modules, List<fmLogLevel> levels, string transId = "")
        {
            try
            {
                // An empty module list leaves only the level filter; an empty level list leaves
                // only the module filter.
                if (modules == null || modules.Count == 0) return SelectLogs(levels);
                if (levels == null || levels.Count == 0) return SelectLogs(modules);
                string mod = string.Empty;
                for (int i = 0; i < modules.Count; i++)
                    mod += string.Format("module like {0}% or ", modules[i]);
                mod = mod.Remove(mod.Length - 4);
                string lev = string.Empty;
                for (int i = 0; i < levels.Count; i++)
                    lev += string.Format("level = {0} or ", levels[i].GetHashCode());
                lev = lev.Remove(lev.Length - 4);
                // Each list is wrapped in its own parentheses so the or-chains combine with and.
                return SelectTable(tabl, "(" + mod + ") and (" + lev + ")", false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1})", modules.Count, levels.Count), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="module">Модуль для выборки</param>
        /// <param name="levels">Перечень необходимых уровней</param>
        public DataTable SelectLogs(string module, List<fmLogLevel> levels, string transId = "")
        {
            try
            {
                if (String.IsNullOrEmpty(module)) return SelectLogs(levels);
                if (levels == null || levels.Count == 0) return SelectLogs(module, transId);
                string lev = string.Empty;
                for (int i = 0; i < levels.Count; i++)
                    lev += string.Format("level = {0} or ", levels[i].GetHashCode());
                lev = lev.Remove(lev.Length - 4);
                // One prefix-matched module combined with a level or-chain.
                return SelectTable(tabl, "module like " + module + "% and (" + lev + ")", false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1})", module, levels.Count), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="modules">Список модулей для выборки</param>
        /// <param name="maxLvl">Максимальный уровень</param>
        public DataTable SelectLogs(List<string> modules, fmLogLevel maxLvl, string transId = "")
        {
            try
            {
                if (modules == null || modules.Count == 0) return SelectLogs(maxLvl);
                string mod = string.Empty;
                for (int i = 0; i < modules.Count; i++) mod += string.Format("module like {0}% or ", modules[i]);
                mod = mod.Remove(mod.Length - 4);
                // The module or-chain is bracketed before the level ceiling is added.
                return SelectTable(tabl, "(" + mod + ") and level<=" + maxLvl.GetHashCode().ToString(), false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1})", modules.Count, maxLvl), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="module">Модуль для выборки</param>
        /// <param name="maxLvl">Максимальный уровень</param>
        public DataTable SelectLogs(string module, fmLogLevel maxLvl, string transId = "")
        {
            try
            {
                if (String.IsNullOrEmpty(module)) return SelectLogs(maxLvl);
                // Prefix match on the module and a numeric ceiling on level in one condition.
                return SelectTable(tabl, string.Format("module like {0}% and level<={1}", module, maxLvl.GetHashCode()), false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1})", module, maxLvl), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="startTime">Начало запроса</param>
        /// <param name="stopTime">Конец запроса</param>
        /// <param name="modules">Список модулей для выборки</param>
        /// <param name="levels">Перечень необходимых уровней</param>
        public DataTable SelectLogs(DateTime startTime, DateTime stopTime, List<string> modules, List<fmLogLevel> levels, string transId = "")
        {
            try
            {
                // Drops whichever filter is empty and delegates, so the full combination below is
                // built only when all three filters are present.
                if (modules == null || modules.Count == 0) return SelectLogs(startTime, stopTime, levels);
                if (levels == null || levels.Count == 0) return SelectLogs(startTime, stopTime, modules);
                if (startTime == new DateTime() || stopTime == new DateTime()) return SelectLogs(modules, levels);
                string time = string.Format("time >= {0} and time <= {1} ", GetDateTime(startTime), GetDateTime(stopTime));
                string mod = string.Empty;
                for (int i = 0; i < modules.Count; i++)
                    mod += string.Format("module like {0}% or ", modules[i]);
                mod = mod.Remove(mod.Length - 4);
                string lev = string.Empty;
                for (int i = 0; i < levels.Count; i++)
                    lev += string.Format("level = {0} or ", levels[i].GetHashCode());
                lev = lev.Remove(lev.Length - 4);
                // Time, modules and levels are joined with and, with each or-chain in parentheses.
                return SelectTable(tabl, time + " and (" + mod + ") and (" + lev + ")", false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1},{2})", GetDateTime(startTime), GetDateTime(stopTime), modules.Count, levels.Count), e);
                return null;
            }

        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="startTime">Начало запроса</param>
        /// <param name="stopTime">Конец запроса</param>
        /// <param name="modules">Список модулей для выборки</param>
        /// <param name="maxLvl">Максимальный уровень</param>
        public DataTable SelectLogs(DateTime startTime, DateTime stopTime, List<string> modules, fmLogLevel maxLvl, string transId = "")
        {
            try
            {
                if (modules == null || modules.Count == 0) return SelectLogs(startTime, stopTime, maxLvl);
                if (startTime == new DateTime() || stopTime == new DateTime()) return SelectLogs(modules, maxLvl);
                string time = string.Format("time >= {0} and time <= {1} ", GetDateTime(startTime), GetDateTime(stopTime));
                string mod = string.Empty;
                for (int i = 0; i < modules.Count; i++) mod += string.Format("module like {0}% or ", modules[i]);
                mod = mod.Remove(mod.Length - 4);
                // Same structure as the level-list variant, with a numeric ceiling in place of the
                // level chain.
                return SelectTable(tabl, time + " and (" + mod + ") and level<=" + maxLvl.GetHashCode().ToString(), false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1},{2})", GetDateTime(startTime), GetDateTime(stopTime), modules.Count, maxLvl), e);
                return null;
            }
        }

        /// <summary> Выборка логов
        /// </summary>
        /// <param name="startTime">Начало запроса</param>
        /// <param name="stopTime">Конец запроса</param>
        /// <param name="module">Модуль для выборки</param>
        /// <param name="maxLvl">Максимальный уровень</param>
        public DataTable SelectLogs(DateTime startTime, DateTime stopTime, string module, fmLogLevel maxLvl, string transId = "")
        {
            try
            {
                if (String.IsNullOrEmpty(module)) return SelectLogs(startTime, stopTime, maxLvl);
                if (startTime == new DateTime() || stopTime == new DateTime()) return SelectLogs(module, maxLvl);
                string time = string.Format("time >= {0} and time <= {1} ", GetDateTime(startTime), GetDateTime(stopTime));
                // Combines the time range, the module prefix and the level ceiling into one
                // condition.
                return SelectTable(tabl, time + string.Format(" and module like {0}% and level<={1}", module, maxLvl.GetHashCode()), false, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectLogs({0},{1},{2})", GetDateTime(startTime), GetDateTime(stopTime), module, maxLvl), e);
                return null;
            }
        }
        #endregion SelectLogs

        #region SelectRow
        /// <summary>
        /// Null field list and limit 1: the first matching row with all columns, or null.
        /// </summary>
        public DataRow SelectRow(string table, string where, string transId = "")
        {
            try
            {
                FMW_query fmwq = Query_Parser.getRequestSelect(table, null, null, where, null, null, null, false, 1, false);
                fmwq.tranzID = transId;
                return fmExecuteToDataRow(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectRow({0},{1})", table, where), e);
                return null;
            }
        }

        public DataRow SelectRow(string table, string orderBy, bool asc, string transId = "")
        {
            try
            {
                // No condition; the order decides which single row comes back.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, null, null, null, null, null, orderBy, asc, 1, false);
                fmwq.tranzID = transId;
                return fmExecuteToDataRow(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectRow({0},{1},{2})", table, orderBy, asc.ToString()), e);
                return null;
            }
        }

        public DataRow SelectRow(string table, string where, string orderBy, bool asc, string transId = "")
        {
            try
            {
                // Filter and order together give, for example, the latest row matching a
                // condition.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, null, null, where, null, null, orderBy, asc, 1, false);
                fmwq.tranzID = transId;
                return fmExecuteToDataRow(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectRow({0},{1},{2},{3})", table, where, orderBy, asc.ToString()), e);
                return null;
            }
        }

        public DataRow SelectRow(List<string> tables, List<string> fields, string where, string transId = "")
        {
            try
            {
                // Selects named fields across several tables and returns the first row only.
                FMW_query fmwq = Query_Parser.getRequestSelect(tables, fields, null, where, null, null, null, false, 1, false);
                fmwq.tranzID = transId;
                return fmExecuteToDataRow(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectRow(count={0},count={1},{2})", tables.Count, fields.Count, where), e);
                return null;
            }
        }

        public DataRow SelectRow(List<string> tables, string where, string transId = "")
        {
            try
            {
                // "*" asks for every column of the joined tables.
                return SelectRow(tables, new List<string> { "*" }, where, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectRow(count={0},{2})", tables.Count, where), e);
                return null;
            }
        }

        public DataRow SelectRow(string table, List<string> field, string orderBy, bool asc, string transId = "")
        {
            try
            {
                // Chosen fields, first row in the given order.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, null, null, null, orderBy, asc, 1, false);
                fmwq.tranzID = transId;
                return fmExecuteToDataRow(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectRow({0},{1},{2},{3})", table, field.Count, orderBy, asc.ToString()), e);
                return null;
            }
        }

        public DataRow SelectRow(string table, List<string> field, string where, string orderBy, bool asc = false, string transId = "")
        {
            try
            {
                // asc defaults to false, so without an explicit value this returns the last row by
                // orderBy.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, where, null, null, orderBy, asc, 1, false);
                fmwq.tranzID = transId;
                return fmExecuteToDataRow(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectRow({0},{1},{2},{3},{4})", table, field.Count, where, orderBy, asc.ToString()), e);
                return null;
            }
        }
        #endregion SelectRow

        #region SelectTable
        public DataTable SelectTable(string query, string transId = "")
        {
            try
            {
                // A name like "f_logs" has no space, so it is selected as a whole table with an
                // empty condition and no transaction id. Text such as "SHOW TABLES" contains a
                // space and runs as a custom select.
                if (query.Trim().IndexOf(' ') == -1) return SelectTable(query, transId, false); //Передано имя таблицы: второй аргумент - условие where
                // Custom text is passed as SELECT type, so it goes through fmExecuteToDataTable
                // and may reach the query log.
                FMW_query fmwq = Query_Parser.getCustomRequest(query, FMW_query_type.SELECT);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0})", query), e);
                return null;
            }
        }

        public DataTable SelectTable(string table, List<string> field, bool distinct, string transId = "")
        {
            try
            {
                // Named fields of one table, optionally distinct, with no filter or order.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, null, null, null, null, false, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2})", table, field.Count, distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(string table, string orderBy, bool asc, bool distinct, string transId = "")
        {
            try
            {
                // All columns of one table in the given order.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, null, null, null, null, null, orderBy, asc, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable(string table, string orderBy, bool asc, bool distinct)"), e);
                return null;
            }
        }

        public DataTable SelectTable(string table, string where, string orderBy, bool asc = true, bool distinct = false, string transId = "")
        {
            try
            {
                // Filter and order on one table; asc defaults to true here, unlike the SelectRow
                // variant.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, null, null, where, null, null, orderBy, asc, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable(string table, string where, string orderBy, bool asc, bool distinct)"), e);
                return null;
            }
        }

        public DataTable SelectTable(string table, List<string> field, string orderBy, bool asc, bool distinct, string transId = "")
        {
            try
            {
                // Named fields of one table, in the given order.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, null, null, null, orderBy, asc, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2})", table, field.Count, distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(string table, bool distinct, string transId = "")
        {
            try
            {
                // Whole table, optionally distinct.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, null, null, null, null, null, null, false, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1})", table, distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(string table, List<string> field, string where, bool distinct = false, string transId = "")
        {
            try
            {
                // Named fields with a where condition on one table.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, where, null, null, null, false, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2},{3})", table, field.Count, where, distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(string table, string where, bool distinct, string transId = "")
        {
            try
            {
                // Whole rows matching a where condition on one table; SelectLogs uses this
                // overload.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, null, null, where, null, null, null, false, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2})", table, where, distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, List<string> field, string where, bool distinct = false, string transId = "")
        {
            try
            {
                // Named fields from several tables with one condition.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, where, null, null, null, false, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2},{3})", table, field.Count, where, distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> tables, bool distinct, string transId = "")
        {
            try
            {
                // All columns across several tables, with no condition.
                FMW_query fmwq = Query_Parser.getRequestSelect(tables, null, null, null, null, null, null, false, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable(count={0},{1})", tables.Count, distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, string where, bool distinct = false, string transId = "")
        {
            try
            {
                // All columns of several tables with one condition.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, null, null, where, null, null, null, false, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2})", table.Count, where, distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(string table, List<string> field, string where, string orderBy, bool asc, bool distinct = false, string transId = "")
        {
            try
            {
                // Fields, condition and order on one table, with optional distinct.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, where, null, null, orderBy, asc, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2},{3},{4},{5})", table, field.Count, where, orderBy, asc.ToString(), distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, List<string> field, string where, string orderBy, bool asc, bool distinct, string transId = "")
        {
            try
            {
                // Fields, condition and order across several tables.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, where, null, null, orderBy, asc, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2},{3},{4},{5})", table.Count, field.Count, where, orderBy, asc.ToString(), distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, List<string> field, string where, Dictionary<string, string> parameters, string orderBy, bool asc, string transId = "")
        {
            try
            {
                // The parameters dictionary goes to getRequestSelect as its extra argument, after
                // distinct false.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, where, null, null, orderBy, asc, 0, false, parameters);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2},{3},{4})", table.Count, where, parameters.Count, orderBy, asc.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, List<string> field, string where, string orderBy, bool asc, int limit, bool distinct, string transId = "")
        {
            try
            {
                // The only multi-table overload with an explicit limit.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, where, null, null, orderBy, asc, limit, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2},{3},{4},{5},{6})", table.Count, field.Count, where, orderBy, asc.ToString(), limit.ToString(), distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(string table, string orderBy, bool asc, int limit, bool distinct, string transId = "")
        {
            try
            {
                // Whole table in order, cut to limit rows.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, null, null, null, null, null, orderBy, asc, limit, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2},{3},{4})", table, orderBy, asc.ToString(), limit.ToString(), distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, List<string> field, string where, string groupBy, string transId = "")
        {
            try
            {
                // Adds grouping and no having clause.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, where, groupBy, null, null, false, 0, false);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2},{3})", table.Count, field.Count, where, groupBy), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, List<string> field, string where, string groupBy, string having, string transId = "")
        {
            try
            {
                // Adds both grouping and a having clause.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, null, where, groupBy, having, null, false, 0, false);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable({0},{1},{2},{3},{4})", table.Count, field.Count, where, groupBy, having), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, List<string> field, List<fmFunctionDB> fieldAgr, string where, bool distinct, string transId = "")
        {
            try
            {
                // fieldAgr holds aggregate functions, passed next to the field names.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, fieldAgr, where, null, null, null, false, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable(countTable={0},countFields={1},count=fieldsAgr={2},where={3})", table.Count, field.Count, fieldAgr.Count, where), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, List<string> field, List<fmFunctionDB> fieldAgr, string where, string groupBy, string orderBy, bool asc, bool distinct, string transId = "")
        {
            try
            {
                // Aggregates with grouping and order.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, fieldAgr, where, groupBy, null, orderBy, asc, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable(countTable={0},countFields={1},count=fieldsAgr={2},where={3},groupBy={4},orderBy={5},asc={6},distinct={7})", table.Count, field.Count, fieldAgr.Count, where, groupBy, orderBy, asc.ToString(), distinct.ToString()), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, List<string> field, List<fmFunctionDB> fieldAgr, string where, string groupBy, string having, string orderBy, bool asc, bool distinct, string transId = "")
        {
            try
            {
                // The fullest string-based variant: aggregates, group by, having, order and
                // distinct.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, fieldAgr, where, groupBy, having, orderBy, asc, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable(countTable={0},countFields={1},count=fieldsAgr={2},where={3},groupBy={4},having={5},orderBy={6})", table.Count, field.Count, fieldAgr.Count, where, groupBy, having, orderBy), e);
                return null;
            }
        }

        public DataTable SelectTable(List<string> table, List<string> field, List<fmFunctionDB> fieldAgr, string where, List<string> groupBy, string having, string orderBy, bool asc, bool distinct, string transId = "")
        {
            try
            {
                // Same as above, with the group-by columns given as a list.
                FMW_query fmwq = Query_Parser.getRequestSelect(table, field, fieldAgr, where, groupBy, having, orderBy, asc, 0, distinct);
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("SelectTable(countTable={0},countFields={1},count=fieldsAgr={2},where={3},countGroupBy={4},having={5},orderBy={6})", table.Count, field.Count, fieldAgr.Count, where, groupBy.Count, having, orderBy), e);
                return null;
            }
        }
        #endregion SelectTable
        #endregion Select

        #region DDL (ALTER)
        //  возвращает:
        //  -1   - в случае ошибки
        //  0   - действие выполнено успешно
        //  количество затронутых записей (данные функции возвращает только для мускульного ODBC драйвера)
        private int AlterTableAdd(string table, string fieldAndType, string transId = "")
        {
            // Builds ALTER TABLE … ADD COLUMN with the table name formatted for the database type
            // of the shard that holds the table. The statement is sent to that shard.
            try
            {
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("ALTER TABLE {0} ADD COLUMN {1}", Query_Parser.fmGluingCommaTabl(fmwqall, table), fieldAndType), FMW_query_type.ALTER);
                // Copies the tables recorded in the scratch query onto the query that is actually
                // sent.
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableAdd({0},{1})", table, fieldAndType), e);
                return -1;
            }
        }

        public int AlterTableAdd(string table, string field, string fieldType, string transId = "")
        {
            try
            {
                // fmGluingField turns the name and type into one column definition for the table's
                // database type.
                string fieldAndType = Query_Parser.fmGluingField(field, fieldType, true, ShardManager.ShardDBTypeIdentified(table));
                return AlterTableAdd(table, fieldAndType, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableAdd({0},{1},{2})", table, field, fieldType), e);
                return -1;
            }
        }

        public int AlterTableAdd(string table, string field, SqlDbType fieldType, string transId = "")
        {
            try
            {
                string fieldAndType = Query_Parser.fmGluingField(field, fieldType, true, ShardManager.ShardDBTypeIdentified(table));
                return AlterTableAdd(table, fieldAndType, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableAdd({0},{1},{2})", table, field, fieldType), e);
                return -1;
            }
        }

        public int AlterTableAdd(string table, string field, string fieldType, bool AllowNull, string Default, string transId = "")
        {
            try
            {
                string fieldAndType = Query_Parser.fmGluingField(field, fieldType, true, ShardManager.ShardDBTypeIdentified(table));
                // Appends NULL or NOT NULL. A Default of "null" in any case gives DEFAULT NULL;
                // any other non-empty value is quoted, so "0" gives DEFAULT '0'. An empty Default
                // adds no clause.
                if (AllowNull) fieldAndType += " NULL"; else fieldAndType += " NOT NULL";
                if (!string.IsNullOrEmpty(Default))
                {
                    if (Default.ToLower() != "null") fieldAndType = fieldAndType + " DEFAULT '" + Default + "'";
                    else fieldAndType += " DEFAULT NULL";
                }
                return AlterTableAdd(table, fieldAndType, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableAdd({0},{1},{2})", table, field, fieldType), e);
                return -1;
            }
        }

        public int AlterTableAdd(string table, string field, SqlDbType fieldType, bool AllowNull, string Default, string transId = "")
        {
            try
            {
                string fieldAndType = Query_Parser.fmGluingField(field, fieldType, true, ShardManager.ShardDBTypeIdentified(table));
                // Same null and default handling as the string-type overload, starting from a
                // SqlDbType definition.
                if (AllowNull) fieldAndType += " NULL"; else fieldAndType += " NOT NULL";
                if (!string.IsNullOrEmpty(Default))
                {
                    if (Default.ToLower() != "null") fieldAndType = fieldAndType + " DEFAULT '" + Default + "'";
                    else fieldAndType += " DEFAULT NULL";
                }
                return AlterTableAdd(table, fieldAndType, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableAdd({0},{1},{2})", table, field, fieldType), e);
                return -1;
            }
        }

        public int AlterTableIndex(string table, string field, bool unique, string transId = "")
        {
            try
            {
                string uniq = string.Empty;
                // Without unique the keyword is empty; the index is named after the field and
                // covers only that field.
                if (unique) uniq = "UNIQUE";
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                // The field text is used twice, as the index name and as its only column.
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("ALTER TABLE {0} ADD {1} INDEX {2} ({2})", Query_Parser.fmGluingCommaTabl(fmwqall, table), uniq, Query_Parser.fmSeparateTableAndField(fmwqall, field)), FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableIndex({0},{1})", table, field), e);
                return -1;
            }
        }

        public int AlterTableDropIndex(string table, string nameIndex, string transId = "")
        {
            try
            {
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                // The index name is formatted like a field name before it is placed in the
                // statement.
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("ALTER TABLE {0} DROP INDEX {1}", Query_Parser.fmGluingCommaTabl(fmwqall, table), Query_Parser.fmSeparateTableAndField(fmwqall, nameIndex)), FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableDropIndex({0},{1})", table, nameIndex), e);
                return -1;
            }
        }

        public int AlterTableForeignKey(string table, string field, string tableSource, string fieldSource, string transId = "")
        {
            try
            {
                // Reads existing constraint names so the new key gets an unused name.
                List<string> keys = GetKeysInTable(table, "");
                string keyName = "FK_" + table + "_" + tableSource;
                int baseLength = keyName.Length;
                string suffix = "2";
                // Appends a counter until the name is free. If FK_a_b exists, FK_a_b_2 is tried;
                // if that exists too, "_2" is cut off and FK_a_b_3 is tried.
                while (keys.Contains(keyName))
                {
                    if (keyName.Length > baseLength) keyName = keyName.Remove(keyName.Length - (suffix.Length + 1));
                    keyName = keyName + "_" + suffix;
                    suffix = (Convert.ToInt32(suffix) + 1).ToString();
                }
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                // Both table names are formatted for the database type of the referencing table's
                // shard, and the statement runs on that shard.
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("ALTER TABLE {0} ADD CONSTRAINT {1} FOREIGN KEY ({2}) REFERENCES {3} ({4})",
                    Query_Parser.fmGluingCommaTabl(fmwqall, table),
                    keyName,
                    Query_Parser.fmSeparateTableAndField(fmwqall, field),
                    Query_Parser.fmGluingCommaTabl(fmwqall, tableSource),
                    Query_Parser.fmSeparateTableAndField(fmwqall, fieldSource)), FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableForeignKey({0},{1},{2},{3})", table, field, tableSource, fieldSource), e);
                return -1;
            }
        }

        public int AlterTableDropForeignKey(string table, string nameKey, string transId = "")
        {
            try
            {
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                // The key name is formatted like a field name before it is inserted into the
                // statement.
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("ALTER TABLE {0} DROP FOREIGN KEY {1}", Query_Parser.fmGluingCommaTabl(fmwqall, table), Query_Parser.fmSeparateTableAndField(fmwqall, nameKey)), FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableDropForeignKey({0},{1})", table, nameKey), e);
                return -1;
            }
        }

        public int AlterTableIndex(string table, List<string> fields, bool unique = false, string transId = "")
        {
            try
            {
                string uniq = string.Empty;
                if (unique) uniq = "UNIQUE";
                string indexName = string.Empty;
                // The index name joins the field names with "_", so ["a","b"] gives "a_b" after
                // the trailing underscore is removed.
                for (int i = 0; i < fields.Count; i++) indexName = indexName + fields[i] + "_";
                indexName = indexName.Remove(indexName.Length - 1);
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                // The columns come from fmGluingCommaFields, in list order, which sets the column
                // order of the composite index.
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("ALTER TABLE {0} ADD {1} INDEX {2} ({3})",
                    Query_Parser.fmGluingCommaTabl(fmwqall, table),
                    uniq,
                    Query_Parser.fmSeparateTableAndField(fmwqall, indexName),
                    Query_Parser.fmGluingCommaFields(fmwqall, fields)), FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableIndex({0},{1})", table, fields), e);
                return -1;
            }
        }

        private int AlterTableChange(string table, string fieldOld, string fieldAndTypeNew, int zero, string transId = "")
        {
            try
            {
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                // CHANGE COLUMN takes the old name and a full new definition, so type, nullability
                // and default must all be restated in fieldAndTypeNew.
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("ALTER TABLE {0} CHANGE COLUMN {1} {2}", Query_Parser.fmGluingCommaTabl(fmwqall, table), Query_Parser.fmSeparateTableAndField(fmwqall, fieldOld), fieldAndTypeNew), FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableChange({0},{1},{2})", table, fieldOld, fieldAndTypeNew), e);
                return -1;
            }
        }

        public int AlterTableChange(string table, string fieldOld, string fieldNew, string transId = "")
        {
            try
            {
                // Reads the current column from information_schema.COLUMNS to rebuild its
                // definition under the new name. A missing column returns -1.
                DataRow dr = SelectRow("information_schema.COLUMNS", "TABLE_NAME=" + table + " AND COLUMN_NAME=" + fieldOld, "");
                if (dr == null) return -1;
                // Example: COLUMN_TYPE "int(11)", IS_NULLABLE "NO" and default "5" give "newname
                // int(11) NOT NULL DEFAULT '5'".
                string fieldAndType = fieldNew + " " + dr["COLUMN_TYPE"].ToString();
                if (dr["IS_NULLABLE"].ToString().ToLower() == "no") fieldAndType += " NOT NULL"; else fieldAndType += " NULL";
                // An empty or null current default adds no DEFAULT clause.
                if (!string.IsNullOrEmpty(dr["COLUMN_DEFAULT"].ToString())) fieldAndType = fieldAndType + " DEFAULT '" + dr["COLUMN_DEFAULT"].ToString() + "'";
                return AlterTableChange(table, fieldOld, fieldAndType, 0, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableChange({0},{1},{2})", table, fieldOld, fieldNew), e);
                return -1;
            }
        }

        public int AlterTableChange(string table, string fieldOld, string fieldNew, string Default, string transId = "")
        {
            try
            {
                // Keeps the current type and nullability and replaces the default with the given
                // value.
                DataRow dr = SelectRow("information_schema.COLUMNS", "TABLE_NAME=" + table + " AND COLUMN_NAME=" + fieldOld, "");
                if (dr == null) return -1;
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                string fieldAndType = Query_Parser.fmSeparateTableAndField(fmwqall, fieldNew) + " " + dr["COLUMN_TYPE"].ToString();
                if (dr["IS_NULLABLE"].ToString().ToLower() == "no") fieldAndType += " NOT NULL"; else fieldAndType += " NULL";
                // The default is always quoted, so an empty string becomes DEFAULT ''.
                fieldAndType = fieldAndType + " DEFAULT '" + Default + "'";
                return AlterTableChange(table, fieldOld, fieldAndType, 0, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableChange({0},{1},{2})", table, fieldOld, fieldNew), e);
                return -1;
            }
        }

        public int AlterTableChange(string table, string fieldOld, string fieldNew, SqlDbType fieldTypeNew, string transId = "")
        {
            try
            {
                // Renames and retypes using the type name alone, without reading the current
                // definition.
                string fieldAndType = Query_Parser.fmGluingField(fieldNew, fieldTypeNew, true, ShardManager.ShardDBTypeIdentified(table));
                return AlterTableChange(table, fieldOld, fieldAndType, 0, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableChange({0},{1},{2},{3})", table, fieldOld, fieldNew, fieldTypeNew), e);
                return -1;
            }
        }

        public int AlterTableChange(string table, string field, SqlDbType fieldTypeNew, string transId = "")
        {
            try
            {
                // Keeps the name and changes only the type. Nullability and default are not
                // restated here.
                string fieldAndType = Query_Parser.fmGluingField(field, fieldTypeNew, true, ShardManager.ShardDBTypeIdentified(table));
                return AlterTableChange(table, field, fieldAndType, 0, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableChange({0},{1},{2})", table, field, fieldTypeNew), e);
                return -1;
            }
        }

        public int AlterTableChange(string table, string field, SqlDbType fieldTypeNew, int countTypeSymbols, string transId = "")
        {
            try
            {
                // The length goes in parentheses after the type name: VarChar with 64 gives
                // "VarChar(64)".
                string fieldAndType = Query_Parser.fmGluingField(field, fieldTypeNew.ToString() + "(" + countTypeSymbols + ")", true, ShardManager.ShardDBTypeIdentified(table));
                return AlterTableChange(table, field, fieldAndType, 0, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableChange({0},{1},{2})", table, field, fieldTypeNew), e);
                return -1;
            }
        }

        /// <summary>
        /// Builds a full definition with length, optional UNSIGNED, nullability, default and
        /// position. There is no catch here, so exceptions reach the caller.
        /// </summary>
        public int AlterTableChange(string table, string fieldOld, string fieldNew, SqlDbType fieldTypeNew, int countTypeSymbols, bool unsigned, bool NULL, string Default, string afterField, string transId = "")
        {
            fmDBMSenum dbType = ShardManager.ShardDBTypeIdentified(table);
            string fieldAndType = Query_Parser.fmGluingField(fieldNew, fieldTypeNew.ToString() + "(" + countTypeSymbols + ")", true, dbType);
            if (unsigned) fieldAndType += " UNSIGNED";
            if (NULL) fieldAndType += " NULL"; else fieldAndType += " NOT NULL";
            // A null Default or the text "null" gives DEFAULT NULL; any other value is quoted.
            if (Default != null && Default.ToLower().Trim() != "null") fieldAndType = fieldAndType + " DEFAULT '" + Default + "'";
            else fieldAndType += " DEFAULT NULL";
            // fmGetYo returns the quote character for the database type, placed on both sides of
            // afterField in the AFTER clause.
            fieldAndType = fieldAndType + " AFTER " + FMW_Query_Parser.fmGetYo(dbType).ToString() + afterField + FMW_Query_Parser.fmGetYo(dbType).ToString();
            return AlterTableChange(table, fieldOld, fieldAndType, 0, transId);
        }

        public int AlterTableDrop(string table, string field, string transId = "")
        {
            try
            {
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                // The column name is formatted for the table shard's database type before the
                // drop.
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("ALTER TABLE {0} DROP COLUMN {1}", Query_Parser.fmGluingCommaTabl(fmwqall, table), Query_Parser.fmSeparateTableAndField(fmwqall, field)), FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableDrop({0},{1})", table, field), e);
                return -1;
            }
        }

        public int AlterTablePrimaryKey(string table, string field, bool auto_inc, string transId = "")
        {
            try
            {
                string query = string.Empty;
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                // With auto_inc, the column is redefined as BIGINT(20) UNSIGNED NOT NULL
                // AUTO_INCREMENT, and the primary key is added in the same statement.
                if (auto_inc)
                    query = string.Format("ALTER TABLE {0} CHANGE COLUMN {1} {1} BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT, ADD PRIMARY KEY ({1})", Query_Parser.fmGluingCommaTabl(fmwqall, table), Query_Parser.fmSeparateTableAndField(fmwqall, field));
                else
                    query = string.Format("ALTER TABLE {0} ADD PRIMARY KEY ({1})", Query_Parser.fmGluingCommaTabl(fmwqall, table), Query_Parser.fmSeparateTableAndField(fmwqall, field));
                FMW_query fmwq = Query_Parser.getCustomRequest(query, FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTablePrimaryKey({0},{1})", table, field), e);
                return -1;
            }
        }

        public int AlterTableDropPrimaryKey(string table, string transId = "")
        {
            try
            {
                FMW_query fmwqall = new FMW_query();
                fmwqall.DBtype = ShardManager.ShardDBTypeIdentified(table);
                // No column is named; the table's existing primary key is dropped.
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("ALTER TABLE {0} DROP PRIMARY KEY;", Query_Parser.fmGluingCommaTabl(fmwqall, table)), FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AlterTableDropPrimaryKey({0})", table), e);
                return -1;
            }
        }

        public int RenameTable321(string nameOld, string nameNew, string transId = "")
        {
            try
            {
                FMW_query fmwqall = new FMW_query();
                // No shard is assigned, so the shard manager's default routing applies to the
                // rename.
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("RENAME TABLE {0} TO {1}", Query_Parser.fmGluingCommaTabl(fmwqall, nameOld), Query_Parser.fmGluingCommaTabl(fmwqall, nameNew)), FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("RenameTable({0},{1})", nameOld, nameNew), e);
                return -1;
            }
        }

        public int DropTable(string table, string transId = "")
        {
            try
            {
                FMW_query fmwqall = new FMW_query();
                // IF EXISTS makes a missing table a non-error.
                FMW_query fmwq = Query_Parser.getCustomRequest("DROP TABLE IF EXISTS " + Query_Parser.fmGluingCommaTabl(fmwqall, table), FMW_query_type.ALTER);
                fmwq.tables = fmwqall.tables;
                fmwq.tranzID = transId;
                fmwq.shard = ShardManager.ShardIdentified(table);
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("DropTable({0})", table), e);
                return -1;
            }
            finally
            {
                // Runs in finally, even when the drop failed, and after the return value is
                // computed: it removes the table's rows from f_w_shards_tables.
                Delete("f_w_shards_tables", "table_name=" + table, "");
            }
        }

        public int DropTable(List<string> tables, string transId = "")
        {
            // Always throws, whatever list is passed.
            throw new Exception(string.Format("DropTables({0}) NOT IMPLEMENTATION", tables.Count));
        }

        public void ChangeTableName321(string newName)
        {
            try
            {
                // Only creates a log table under the new name. tabl stays unchanged, so logging
                // continues to use f_logs.
                CreateTableLogs(newName);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("ChangeTableName({0})", newName), e);
            }
        }

        public List<string> ShowTables(string transId = "")
        {
            List<string> earc = new List<string>();
            try
            {
                FMW_query fmwq = Query_Parser.getCustomRequest("SHOW TABLES;", FMW_query_type.SELECT);
                fmwq.tranzID = transId;
                // Runs on the main shard only, so tables held on other shards are not listed.
                fmwq.shard = ShardManager.MainShard;
                DataTable dt = fmExecuteToDataTable(fmwq);
                for (int i = 0; i < dt.Rows.Count; i++) earc.Add(dt.Rows[i][0].ToString());
                return earc;
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("ShowTables()"), e);
                return null;
            }
        }

        public List<string> GetFieldsInTable(string table, string transId = "")
        {
            try
            {
                // The table's shard decides both the schema name in the condition and where the
                // query runs.
                FMW_Shard shard = ShardManager.ShardIdentified(table);
                string where = string.Format("TABLE_SCHEMA={0} and TABLE_NAME={1}", shard.shard_config.db_name, table);
                FMW_query fmwq = Query_Parser.getRequestSelect("INFORMATION_SCHEMA.COLUMNS", new List<string> { "COLUMN_NAME" }, null, where, null, null, null, false, 0, false);
                fmwq.shard = shard;
                return SelectList(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("GetFieldsInTable", e);
                return null;
            }
        }

        public List<string> GetKeysInTable(string table, string transId = "")
        {
            try
            {
                // Same lookup pattern as GetFieldsInTable, reading constraint names.
                // AlterTableForeignKey uses it to avoid name clashes.
                FMW_Shard shard = ShardManager.ShardIdentified(table);
                string where = string.Format("TABLE_SCHEMA={0} and TABLE_NAME={1}", shard.shard_config.db_name, table);
                FMW_query fmwq = Query_Parser.getRequestSelect("INFORMATION_SCHEMA.TABLE_CONSTRAINTS", new List<string> { "CONSTRAINT_NAME" }, null, where, null, null, null, false, 0, false);
                fmwq.shard = shard;
                return SelectList(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("GetKeysInTable", e);
                return null;
            }
        }

        public List<string> GetIndexesInTable(string table, string transId = "")
        {
            try
            {
                // Reads INDEX_NAME rows. A multi-column index appears once per column, so names
                // can repeat.
                FMW_Shard shard = ShardManager.ShardIdentified(table);
                string where = string.Format("TABLE_SCHEMA={0} and TABLE_NAME={1}", shard.shard_config.db_name, table);
                FMW_query fmwq = Query_Parser.getRequestSelect("INFORMATION_SCHEMA.STATISTICS", new List<string> { "INDEX_NAME" }, null, where, null, null, null, false, 0, false);
                fmwq.shard = shard;
                return SelectList(fmwq, transId);
            }
            catch (Exception e)
            {
                fmExceptionMessage("GetIndexesInTable", e);
                return null;
            }
        }

        public DataTable GetTablesAndFieldsInSchema(string transId = "")
        {
            // With sharding, the per-object f_d_ tables are collected one by one; otherwise one
            // query lists every column of the main database.
            if (ShardManager.ShardUsing()) //Тут - особый случай - обработка f_d_-таблиц
            {
                return GetTablesAndFieldsForFD(transId);
            }
            else return SelectTable("INFORMATION_SCHEMA.COLUMNS", new List<string> { "TABLE_NAME as 'table'", "COLUMN_NAME as field" }, string.Format("TABLE_SCHEMA={0}", mainDBconfig.db_name), false);
        }

        public DataTable GetTablesAndFieldsInSchema(string tableName, string transId = "")
        {
            try
            {
                // The table's shard decides both the schema name and the connection used for the
                // query.
                FMW_Shard shard = ShardManager.ShardIdentified(tableName);
                string where = string.Format("TABLE_SCHEMA={0} and TABLE_NAME={1}", shard.shard_config.db_name, tableName);
                var fields = new List<string> { "TABLE_NAME as 'table'", "COLUMN_NAME as field" };
                FMW_query fmwq = Query_Parser.getRequestSelect("INFORMATION_SCHEMA.COLUMNS", fields, null, where, null, null, null, false, 0, false);
                fmwq.shard = shard;
                fmwq.tranzID = transId;
                return fmExecuteToDataTable(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("GetTablesAndFieldsInSchema({0})", tableName), e);
                return null;
            }
        }


        public DataTable GetTablesAndFieldsForFD(string transId = "")
        {
            try
            {

                // Each object_id from f_objects names a table "f_d_" plus that id, for example
                // "f_d_42".
                List<string> allObjects = SelectList("f_objects", "object_id", false);
                DataTable allTablesAndFields = new DataTable();

                for (int i = 0; i < allObjects.Count; i++)
                {
                    DataTable tablesAndFields = GetTablesAndFieldsInSchema("f_d_" + allObjects[i], transId);
                    // Merge appends each table's rows into one result. Tables whose lookup fails
                    // contribute nothing.
                    if (tablesAndFields != null) allTablesAndFields.Merge(tablesAndFields);
                }

                return allTablesAndFields;
            }
            catch (Exception e)
            {
                AddError("GetTablesAndFieldsForFD", e);
                return null;
            }
        }
        #endregion DLL (ALTER)

        #region DML - UPDATE, ALTER

        #region SelectTimeUTC++
        /// <summary> Выбор времени из базы данных
        /// </summary>
        /// <returns> Текущее время базы данных.
        /// </returns>
        /// <remarks>	DateTime.UtcNow - В случае ошибки.
        /// </remarks>
        public string SelectUTCdbTime(string transId = "")
        {
            // Queries the database at most once an hour: timeDb starts at its default value, so
            // the first call always queries. Between queries, or when the ping fails, it returns
            // UtcNow minus the last measured offset, which is zero before any query.
            try
            {
                if (DateTime.UtcNow - timeDb > new TimeSpan(1, 0, 0))
                    if (Ping())
                    {
                        // UTC_TimeStamp("") supplies the database's UTC time expression, aliased
                        // as 'time'.
                        FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("select {0} as 'time'", Query_Parser.UTC_TimeStamp("")), FMW_query_type.SELECT);
                        fmwq.tranzID = transId; //Внутренняя транзакция
                        DataRow dr = fmExecuteToDataRow(fmwq);
                        DateTime dtm = Convert.ToDateTime(dr["time"]);
                        timeDb = dtm;
                        // Keeps the offset so cached calls can estimate database time without
                        // another query.
                        timeDbDelta = DateTime.UtcNow - dtm;
                        return GetDateTime(dtm);
                    }

                return GetDateTime(DateTime.UtcNow - timeDbDelta);
            }
            catch
            {
                Add("SelectUTCdbTime error!");
                // On failure it logs an Info entry and returns the local UTC time.
                return GetDateTime(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Queries every time without caching. On failure it logs and returns local UtcNow.
        /// </summary>
        public DateTime GetDateTimeUTCdb(string transId = "")
        {
            try
            {
                FMW_query fmwq = Query_Parser.getCustomRequest(string.Format("select {0} as 'time'", Query_Parser.UTC_TimeStamp("")), FMW_query_type.SELECT);
                fmwq.tranzID = transId; //Внутренняя транзакция
                DataRow dr = fmExecuteToDataRow(fmwq);
                DateTime dtm = Convert.ToDateTime(dr["time"]);
                return dtm;
            }
            catch
            {
                Add("SelectUTCdbTime error!");
                return DateTime.UtcNow;
            }
        }
        #endregion SelectTimeUTC++

        public int UpdateAll(string nameTable, string field, string value, string transId = "")
        {
            try
            {
                // No condition and limit 0, so the value is set in every row.
                FMW_query fmwq = Query_Parser.getRequestUpdate(nameTable, new List<string> { field },
                                                                new List<string> { value }, null, null, false, 0);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("UpdateAll({0},{1},{2})", nameTable, field, value), e);
                return -1;
            }
        }

        public int UpdateAll(string nameTable, List<string> fields, List<string> values, string transId = "")
        {
            try
            {
                // Parallel field and value lists applied to every row.
                FMW_query fmwq = Query_Parser.getRequestUpdate(nameTable, fields, values, null, null, false, 0);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("UpdateAll({0},{1},{2})", nameTable, fields.Count, values.Count), e);
                return -1;
            }
        }

        [Obsolete("Warning. UpdateAdd May Be Wrong!")]
        public int UpdateAdd(string nameTable, string field, int value, string where, string transId = "")
        {
            try
            {
                // The value is an expression on the field itself: field "cnt" with value 5 gives
                // "cnt+5". The field is also passed as the order-by argument.
                FMW_query fmwq = Query_Parser.getRequestUpdate(nameTable, new List<string> { field },
                                                                new List<string> { field + "+" + value },
                                                                where, field, false, 0);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("UpdateAdd({0},{1},{2},{3})", nameTable, field, value, where), e);
                return -1;
            }
        }

        public int UpdateWhere(string nameTable, string field, string value, string where, string transId = "")
        {
            try
            {
                // One field set to one value where the condition holds.
                FMW_query fmwq = Query_Parser.getRequestUpdate(nameTable, new List<string> { field }, new List<string> { value }, where, null, false, 0);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("UpdateWhere({0},{1},{2},{3})", nameTable, field, value, where), e);
                return -1;
            }
        }

        public int UpdateWhere(string nameTable, List<string> fields, List<string> values, string where, string transId = "")
        {
            try
            {
                // Parallel field and value lists applied where the condition holds.
                FMW_query fmwq = Query_Parser.getRequestUpdate(nameTable, fields, values, where, null, false, 0);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("UpdateWhere({0},{1},{2},{3})", nameTable, fields.Count, values.Count, where), e);
                return -1;
            }
        }

        public int UpdateWhere(string nameTable, List<string> fields, List<string> values, string where, string orderBy, bool asc, int limit, string transId = "")
        {
            try
            {
                // Order and limit decide which matching rows are updated, for example only the
                // oldest N.
                FMW_query fmwq = Query_Parser.getRequestUpdate(nameTable, fields, values, where, orderBy, asc, limit);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("UpdateWhere({0},{1},{2},{3},{4},{5},{6})", nameTable, fields.Count, values.Count, where, orderBy, asc, limit), e);
                return -1;
            }
        }
        #endregion DML - UPDATE, ALTER

        #region General
        /// <summary> Добавляет к имени модуля его ID
        /// </summary>
        /// <param name="module">Имя модуля</param>
        /// <returns> Имя модуля с добавлением его ID процесса
        /// </returns>
        private string fmModulAddRandom(string module)
        {
            try
            {
                Random rand = new Random((int)DateTime.Now.Ticks);
                // Random.Next(999999) gives 0–999998, used only when the process id cannot be
                // read.
                string str = rand.Next(999999).ToString();
                try
                {
                    str = Process.GetCurrentProcess().Id.ToString();
                }
                catch
                {
                }

                // Pads the number to six digits: module "gate" with process id 4321 becomes
                // "gate_004321" before fmCorrectMes. Ids longer than six digits stay as they are.
                return FMW_Query_Parser.fmCorrectMes(module + "_" + str.PadLeft(6, '0'));
            }
            catch (Exception e)
            {
                return fmExceptionMessage(string.Format("fmModulAddRandom({0})", module), e);
            }
        }

        /// <summary> Изменяет имя модуля для записи в лог
        /// </summary>
        /// <param name="newName">Имя модуля</param>
        public void ChangeModuleName(string newName)
        {
            try
            {
                // Unlike the constructor, no process-id suffix is added. AddLog reads modul when
                // each entry is created, so only later entries carry the new name.
                modul = newName;
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("ChangeModuleName({0})", newName), e);
            }
        }

        /// <summary> Получает IP адрес
        /// </summary>
        /// <returns>Строку с IP, разделенными запятой (до 3х)
        /// </returns>
        public string GetIp()
        {
            try
            {
                // Resolves the local host name and takes its address list.
                IPHostEntry heserver = Dns.GetHostByName(Dns.GetHostName());
                string s = string.Empty;

                for (int i = 0; i < heserver.AddressList.Length; i++)
                {
                    // Stops after three addresses.
                    if (i > 2)
                    {
                        break;
                    }

                    s = s + heserver.AddressList[i].ToString() + ", ";
                }

                // Removes the trailing ", ". With no addresses the string is empty, Remove throws,
                // and the error text is returned instead of an address.
                return s.Remove(s.Length - 2);
            }
            catch (Exception e)
            {
                return fmExceptionMessage("GetIp()", e);
            }
        }

        /// <summary> Конвертирует строку таблицы в строку (nameField1=value1; nameField2=value2; ...)
        /// </summary>
        /// <param name="row">Строка из таблицы</param>
        /// <returns>Строку со значениями в формате (nameField1=value1; nameField2=value2; ...)
        /// </returns>
        public string ConvertRowInString(DataRow row)
        {
            try
            {
                string str = string.Empty;
                // Example: columns id and name give "id=1; name=x" after the trailing "; " is
                // removed. A row with no columns throws in Remove and returns null.
                for (int i = 0; i < row.Table.Columns.Count; i++)
                    str += row.Table.Columns[i].Caption + "=" + row[i] + "; ";
                str = str.Remove(str.Length - 2);
                return str;
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("ConvertRowInString(row)"), e);
                return null;
            }
        }

        /// <summary> Возвращает количество записей в очереди на сохранение
        /// </summary>
        /// <returns>Количество записей в очереди
        /// </returns>
        public Int32 GetCountQueue()
        {
            try
            {
                // Reads Count without the queue lock, so the value can be stale.
                return LogQueue.Count;
            }
            catch { }

            return 0;
        }
        #endregion


        #region Logger
        /// <summary> Выводит сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        public void Add(string message)
        {
            try
            {
                // Stamped with UTC; overloads that take a time pass the caller's value unchanged.
                AddLog(message, "", fmLogLevel.Info, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("Add(message)"), e);
            }
        }

        /// <summary> Выводит сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        public void Add(string message, string description)
        {
            try
            {
                AddLog(message, description, fmLogLevel.Info, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("Add(message, description)"), e);
            }
        }

        /// <summary> Выводит сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="time">Время сообщения</param>
        public void Add(string message, DateTime time)
        {
            try
            {
                AddLog(message, "", fmLogLevel.Info, time);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("Add(message, time)"), e);
            }
        }

        /// <summary> Выводит сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        /// <param name="time">Время сообщения</param>
        public void Add(string message, string description, DateTime time)
        {
            try
            {
                AddLog(message, description, fmLogLevel.Info, time);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("Add(message, description, time)"), e);
            }
        }

        /// <summary> Выводит сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        /// <param name="extension">Доп</param>
        public void Add(string message, string description, string extension)
        {
            try
            {
                AddLog(message, description, extension, fmLogLevel.Info, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("Add(message, extension, description)"), e);
            }
        }

        /// <summary> Выводит сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        /// <param name="extension">Доп</param>
        public void Add(string message, string description, string extension, DateTime time)
        {
            try
            {
                AddLog(message, description, extension, fmLogLevel.Info, time);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("Add(message, extension, description, time)"), e);
            }
        }

        /// <summary> Выводит отладочное сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        public void AddDebug(string message)
        {
            try
            {
                AddLog(message, "", fmLogLevel.Debug, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddDebug(message)"), e);
            }
        }

        /// <summary> Выводит отладочное сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        public void AddDebug(string message, string description)
        {
            try
            {
                AddLog(message, description, fmLogLevel.Debug, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddDebug(message, description)"), e);
            }
        }

        /// <summary> Выводит отладочное сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        /// <param name="extension">Доп</param>
        public void AddDebug(string message, string description, string extension)
        {
            try
            {
                AddLog(message, description, extension, fmLogLevel.Debug, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddDebug(message, extension, description)"), e);
            }
        }

        /// <summary> Выводит ошибку в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        public void AddError(string message)
        {
            try
            {
                // Besides queuing, it writes straight to logs.txt while DBAlarm is set, so errors
                // are visible in that file even when queued entries are being spilled to
                // fmwtemp.txt.
                AddLog(message, "", fmLogLevel.Error, DateTime.UtcNow);
                if (DBAlarm) fmSaveToLogFile(message);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddError(message)"), e);
            }
        }

        /// <summary> Выводит ошибку в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="Err">Объект типа Exception</param>
        public void AddError(string message, Exception Err)
        {
            try
            {
                // Delegates with the current UTC time.
                AddError(message, Err, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddError(message, Err)"), e);
            }
        }

        /// <summary> Выводит ошибку в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="time">Время сообщения</param>
        public void AddError(string message, DateTime time)
        {
            try
            {
                AddLog(message, "", fmLogLevel.Error, time);
                if (DBAlarm) fmSaveToLogFile(message);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddError(message, time)"), e);
            }
        }

        /// <summary> Выводит ошибку в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="Err">Объект типа Exception</param>
        /// <param name="time">Время сообщения</param>
        public void AddError(string message, Exception Err, DateTime time)
        {
            try
            {
                // Flattens the exception chain the same way fmExceptionMessage does, without
                // touching Error.
                string description = Err.Message;
                string extension = "Message: " + Err.Message + ". \n\tStack: " + Err.StackTrace;
                while (Err.InnerException != null)
                {
                    extension += ". \nInner: " + Err.InnerException.Message + ". " + "Stack: " + Err.InnerException.StackTrace;
                    Err = Err.InnerException;
                }
                AddLog(message, description, extension, fmLogLevel.Error, time);
                // While DBAlarm is set, the flattened extension goes to logs.txt at once.
                if (DBAlarm) fmSaveToLogFile(message, extension);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddError(message, err, time)"), e);
            }
        }

        /// <summary> Выводит ошибку в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        public void AddError(string message, string description)
        {
            try
            {
                AddLog(message, description, fmLogLevel.Error, DateTime.UtcNow);
                // The description becomes the extension line of the direct file entry.
                if (DBAlarm) fmSaveToLogFile(message, description);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddSystem(message, description)"), e);
            }
        }

        /// <summary> Выводит ошибку в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        /// <param name="extension">Доп</param>
        public void AddError(string message, string description, string extension)
        {
            try
            {
                AddLog(message, description, extension, fmLogLevel.Error, DateTime.UtcNow);
                // All three parts go to logs.txt while the database is marked unreachable.
                if (DBAlarm) fmSaveToLogFile(message, description, extension);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddSystem(message, extension, description)"), e);
            }
        }

        /// <summary> Выводит сообщение в лог
        /// </summary>
        /// <param name="message">message - Тип сообщения</param>
        /// <param name="description">description - Описание сообщения</param>
        /// <param name="extension">extension - Доп</param>
        private void AddLog(string message, string description, string extension, fmLogLevel level, DateTime time)
        {
            try
            {
                fmLogClass log = new fmLogClass();
                // Reads modul when the entry is created, so a later ChangeModuleName does not
                // relabel entries already queued.
                log.Module = modul;
                log.Time = time;
                // All three text parts pass through fmCorrectMes before they are queued.
                log.Message = FMW_Query_Parser.fmCorrectMes(message);
                log.Description = FMW_Query_Parser.fmCorrectMes(description);
                log.Extension = FMW_Query_Parser.fmCorrectMes(extension);
                log.Level = level;
                // AddQueue decides whether the entry is queued or, after Dispose, written to file.
                AddQueue(log);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddLog()"), e);
            }
        }

        /// <summary> Выводит сообщение в лог
        /// </summary>
        /// <param name="message">message - Текст сообщения</param>
        /// <param name="description">description - Описание сообщения</param>
        /// <param name="level">Тип сообщения</param>
        private void AddLog(string message, string description, fmLogLevel level, DateTime time)
        {
            try
            {
                fmLogClass log = new fmLogClass();
                log.Module = modul;
                log.Time = time;
                log.Message = FMW_Query_Parser.fmCorrectMes(message);
                log.Description = FMW_Query_Parser.fmCorrectMes(description);
                // Entries built here always have an empty extension.
                log.Extension = "";
                log.Level = level;
                AddQueue(log);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddLog()"), e);
            }
        }

        /// <summary> Выводит системное сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        public void AddSystem(string message)
        {
            try
            {
                // Logged at System level, which WriteListLog filters by maxLevel like any other
                // level.
                AddLog(message, "", fmLogLevel.System, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddSystem(message)"), e);
            }
        }

        /// <summary> Выводит системное сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        public void AddSystem(string message, string description)
        {
            try
            {
                AddLog(message, description, fmLogLevel.System, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddSystem(message, description)"), e);
            }
        }

        /// <summary> Выводит системное сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        /// <param name="extension">Доп</param>
        public void AddSystem(string message, string description, string extension)
        {
            try
            {
                AddLog(message, description, extension, fmLogLevel.System, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddSystem(message, extension, description)"), e);
            }
        }

        /// <summary> Выводит информационное сообщение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        public void AddInformation(string message)
        {
            // Has no try of its own; AddLog catches its own exceptions.
            AddLog(message, "", fmLogLevel.Info, DateTime.UtcNow);
        }

        /// <summary> Выводит предупреждение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        public void AddWarning(string message)
        {
            try
            {
                // Warning level, filtered against maxLevel like the other levels.
                AddLog(message, "", fmLogLevel.Warning, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddWarning(message)"), e);
            }
        }

        /// <summary> Выводит предупреждение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        public void AddWarning(string message, string description)
        {
            try
            {
                AddLog(message, description, fmLogLevel.Warning, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddWarning(messahe, description)"), e);
            }
        }

        /// <summary> Выводит предупреждение в лог
        /// </summary>
        /// <param name="message">Тип сообщения</param>
        /// <param name="description">Описание сообщения</param>
        /// <param name="extension">Доп</param>
        public void AddWarning(string message, string description, string extension)
        {
            try
            {
                AddLog(message, description, extension, fmLogLevel.Warning, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("AddWarning(message, extension, description)"), e);
            }
        }
        #endregion Logger

        /// <summary> Обновляет или добавляет поле
        /// </summary>
        /// <param name="nameTable">Таблица для вставки записи</param>
        /// <param name="fields">List&lt;string&gt; массив полей таблицы</param>
        /// <param name="values">List&lt;string&gt; массив значений полей</param>
        /// <returns> Кол-во задействованных записей или -1
        /// </returns>
        public int InsertOrUpdate(string nameTable, List<string> fields, List<string> values, string transId = "")
        {
            try
            {
                // Passes the full field count as countKeys, the value the legacy FOI path relies
                // on.
                FMW_query fmwq = Query_Parser.getRequestInsertOrUpdate(nameTable, fields, values, fields.Count);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("InsertOrUpdate({0},{1},{2})", nameTable, fields.Count, values.Count), e);
                return -1;
            }
        }

        public int InsertOrUpdate(string nameTable, List<string> fields, List<string> values, int countKeys, string transId = "")
        {
            try
            {
                // countKeys is passed through unchanged; Add2foiAll builds its own call with the
                // number of value fields.
                FMW_query fmwq = Query_Parser.getRequestInsertOrUpdate(nameTable, fields, values, countKeys);
                fmwq.tranzID = transId;
                return fmExecuteNonQuery(fmwq);
            }
            catch (Exception e)
            {
                fmExceptionMessage(string.Format("InsertOrUpdate({0},{1},{2})", nameTable, fields.Count, values.Count), e);
                return -1;
            }
        }
        #endregion Public methods
    }
}
