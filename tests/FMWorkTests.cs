/*
 * Integration tests for FMWork against MariaDB, with one test that routes f_o_i to a PostgreSQL
 * shard. Most tests open a database just created by TestDb.NewDatabase and build their own tables,
 * so they share no rows. NewWorker adds a scratch table t whose unique name column lets
 * InsertOrUpdate update rows instead of adding them. Transactions and plain connections are passed
 * around as string handles returned by the Begin calls and closed by Commit or Rollback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Xunit;

namespace NORTALIN.Tests
{
    public class FMWorkTests
    {
        static List<string> L(params string[] s) => new List<string>(s);

        //Таблица для проверок: uid - автоинкремент, name - уникальный ключ
        static FMWork NewWorker(string db)
        {
            FMWork w = new FMWork("tests", TestDb.NewDatabase(db));
            w.CreateTable("t", L("uid", "name", "val", "day"), L("BIGINT", "VARCHAR", "INT", "DATETIME"), new[] { "", "", "0", null }, true);
            // The unique index on name is what makes InsertOrUpdate in Job2 update the existing
            // row c, so the row count stays at two.
            w.AlterTableIndex("t", "name", true);
            return w;
        }

        //f_o_i на MariaDB (определение для MySQL - в BaseManager, 001_NORTALIN)
        const string FoiMySql = "CREATE TABLE f_o_i (oid BIGINT UNSIGNED NOT NULL, sid BIGINT UNSIGNED NOT NULL, pid INT UNSIGNED NOT NULL, `key` VARCHAR(50), val DOUBLE, dt DATETIME, " +
            "dt_add DATETIME, tval VARCHAR(255), gps VARCHAR(50), sens TEXT, sens_st TEXT, ico VARCHAR(50), st INT, UNIQUE INDEX oid_sid (oid, sid))";

        [Fact] // Задача 1: открыть FMWork из config.cfg — создаются f_logs и таблицы шардов, Ping отвечает
        public void Job1_OpenFromConfig_CreatesLogAndShardTables()
        {
            string dir = TestDb.NewDatabase("nt_fmw_open");
            using FMWork worker = new FMWork("tests", dir);
            Assert.True(worker.Ping());
            Assert.Contains("f_logs", worker.ShowTables());
            Assert.Contains("f_w_shards_rules", worker.ShowTables());
            Assert.Equal("MainShard", worker.SelectField("f_w_shards", "shard_name", "shard_id=1"));
        }

        [Fact] // Задача 1: база отказала во входе — Ping false; проверка связи по таймеру, что идёт уже после Dispose, не роняет процесс
        public void Job1_RefusedLogin_PingAfterDispose()
        {
            string cfg = System.IO.Path.Combine(TestDb.ConfigDir(""), "config.cfg");
            // The password in the shared test config is replaced in place, so an FMWork opened
            // from that folder cannot log in and Ping returns false.
            System.IO.File.WriteAllText(cfg, System.IO.File.ReadAllText(cfg).Replace("db_pass=" + TestDb.Pass, "db_pass=wrong"));
            FMWork w = new FMWork("tests", System.IO.Path.GetDirectoryName(cfg));
            Assert.False(w.Ping());
            //пул потоков занят: проверка связи (через 1 с) ждёт в очереди и начинается после Dispose
            ManualResetEvent busy = new ManualResetEvent(false);
            // Sixty-four blocked work items occupy the thread pool, so the connection check due
            // about one second after construction is still queued when Dispose runs. Set releases
            // them, and the last sleep lets the late check run on the disposed worker.
            for (int i = 0; i < 64; i++) ThreadPool.QueueUserWorkItem(_ => busy.WaitOne());
            Thread.Sleep(1500);
            w.Dispose();
            busy.Set();
            // There are no asserts after Dispose: the test passes if the late check does not bring
            // down the process.
            Thread.Sleep(500);
        }

        [Fact] // Задача 2: чтение и запись через мини-язык where (значения экранирует парсер)
        public void Job2_ReadsAndWrites_WhereLanguage()
        {
            using FMWork w = NewWorker("nt_fmw_rw");
            // The apostrophe in a'b is read back at the SelectField below as a backtick, so stored
            // text holds a`b.
            Assert.Equal(1, w.Insert("t", L("name", "val", "day"), L("a'b", "1", "2024-01-01 00:00:00")));
            // The table is new, so this second row gets uid 2, which InsertAndLastId returns.
            Assert.Equal(2UL, w.InsertAndLastId("t", L("name", "val", "day"), L("c", "5", "2024-03-01 00:00:00")));
            // Because name is unique, this changes val of row c from 5 to 7 and adds no row.
            w.InsertOrUpdate("t", L("name", "val"), L("c", "7"));
            // Only a`b matches the pattern a%, so only its val becomes 3.
            Assert.Equal(1, w.UpdateWhere("t", "val", "3", "name like a%"));
            Assert.Equal("a`b", w.SelectField("t", "name", "val=3"));
            Assert.Equal("c", w.SelectRow("t", "val>0", "val", false)["name"]);
            // The rows with val>=3 are a`b (3) and c (7), and neither name is x, so Sum gives 10.
            Assert.Equal("10", w.SelectField("t", "val", "val>=3 and name<>x", fmFunctionDB.Sum));
            // The list comes ordered by val from 7 down to 3, so c comes before a`b.
            Assert.Equal(L("c", "a`b"), w.SelectList("t", "name", "val", false, false));
            Assert.Equal(2, w.SelectTable("t", L("uid", "name"), "uid>0 or val is null", "uid", true).Rows.Count);
            // A null where counts every row: two, since InsertOrUpdate added none.
            Assert.Equal(2, w.SelectCount("t", "uid", null));
            Assert.Equal(1, w.Delete("t", "name=c"));
            // An empty where also counts every row; one is left after c is deleted.
            Assert.Equal(1, w.SelectCount("t", "uid", ""));
        }

        [Fact] // Задача 2: члены fmFunctionDB дают SQL, который принимает MariaDB (VAL_INT - "0", если строк нет)
        public void Job2_Aggregates_AllSpellings()
        {
            using FMWork w = NewWorker("nt_fmw_agr");
            w.Insert("t", L("name", "val", "day"), L("a", "2", "2024-01-01 00:00:00"));
            w.Insert("t", L("name", "val", "day"), L("b", "4", "2024-02-01 00:00:00"));
            // No row has name zz, so VAL_INT returns "0" rather than an empty value.
            Assert.Equal("0", w.SelectField("t", "uid", "name=zz", fmFunctionDB.VAL_INT));
            Assert.Equal("2", w.SelectField("t", "name", "val>0", fmFunctionDB.VAL_INT));
            // The values 2 and 4 add up to 6. Converting to double makes the check independent of
            // how the decimal is printed.
            Assert.Equal(6.0, Convert.ToDouble(w.SelectField("t", "val", "val>0", fmFunctionDB.SUM_DECIMAL)));
            Assert.Equal(new DateTime(2024, 2, 1), Convert.ToDateTime(w.SelectField("t", "day", "val>0", fmFunctionDB.MAX_DATE)));
            Assert.Equal("4", w.SelectField("t", "val", "val>0", fmFunctionDB.MAX));
            Assert.Equal("2", w.SelectField("t", "val", "val>0", fmFunctionDB.MIN));
            // The average of 2 and 4 is 3.
            Assert.Equal(3.0, Convert.ToDouble(w.SelectField("t", "val", "val>0", fmFunctionDB.AVG)));
            // The lower-case sum and count spellings are accepted as well: 2 + 4 = 6, and two uids
            // are counted.
            Assert.Equal("6", w.SelectField("t", "val", "val>0", fmFunctionDB.sum));
            Assert.Equal("2", w.SelectField("t", "uid", "val>0", fmFunctionDB.count));
            DataTable dt = w.SelectTable(L("t"), L("name", "val"), new List<fmFunctionDB> { fmFunctionDB.None, fmFunctionDB.COUNT }, "val>0", "name", "name", true, false);
            Assert.Equal("a", dt.Rows[0][0]);
        }

        [Fact] // Задача 2: вызовы в том виде, в каком их пишут в 001_NORTALIN, доходят до нужного запроса
        public void Job2_CallerForms_ReachTheirQuery()
        {
            using FMWork w = NewWorker("nt_fmw_forms");
            // Each string is a full table, columns and VALUES fragment, so one call inserts three
            // rows with uids 1 to 3.
            w.Insert(new List<string> { "t (name, val) VALUES ('a', 1)", "t (name, val) VALUES ('b', 2)", "t (name, val) VALUES ('c', 3)" });
            Assert.Equal(3, w.SelectTable("t").Rows.Count);
            Assert.Equal(1, w.SelectTable("t", "name=b").Rows.Count);
            Assert.Equal("3", w.SelectField("t", "uid"));
            Assert.Equal(L("c"), w.SelectList("t", "name", "val>2"));
            // Ordering by val puts a (val 1) first.
            Assert.Equal("a", w.SelectTable("t", "val>0", "val").Rows[0]["name"]);
            // Only a and b have val<3; with val as the ordering column, the row returned is b.
            Assert.Equal("b", w.SelectRow("t", L("name"), "val<3", "val")["name"]);
            Assert.Equal(2, w.SelectTable("t", L("name"), "val<3").Rows.Count);
            Assert.Equal(1, w.Delete("t", "name=a"));
            Assert.Equal(2, w.SelectCount("t", "uid", null));
            // A two-column index is named by joining the columns with an underscore, which gives
            // val_day as checked next.
            Assert.Equal(0, w.AlterTableIndex("t", L("val", "day")));
            Assert.Contains("val_day", w.GetIndexesInTable("t"));
        }

        [Fact] // Задача 3: транзакция держит запросы на одном подключении; Rollback не оставляет ничего
        public void Job3_Transactions_RollbackLeavesNothing()
        {
            using FMWork w = NewWorker("nt_fmw_tr");
            // Insert and SelectField run on the transaction's connection when given the handle, so
            // the uncommitted row b is visible inside it.
            string tr = w.TransactionBegin();
            w.Insert("t", L("name"), L("a"), tr);
            w.Insert(new List<string> { "t (name) VALUES ('b')" }, tr);
            Assert.Equal("b", w.SelectField(L("t"), "name", "name=b", tr));
            w.TransactionRollback(tr);
            // Without a handle the call sees the committed state: rollback undid both inserts, so
            // the count is 0.
            Assert.Equal(0, w.SelectCount("t", "uid", null));

            // A plain connection handle: ConnectionCommit ends it and row c persists until the
            // committed transaction below deletes it.
            string conn = w.ConnectionBegin();
            w.Insert("t", L("name"), L("c"), conn);
            w.ConnectionCommit(conn);
            tr = w.TransactionBegin();
            w.Delete("t", "name=c", tr);
            w.TransactionCommit(tr);
            Assert.Equal(0, w.SelectCount("t", "uid", null));
        }

        [Fact] // Задача 4: создание и изменение схемы
        public void Job4_SchemaHelpers()
        {
            using FMWork w = NewWorker("nt_fmw_schema");
            // Each schema helper returns 0 in these checks; field and table lists confirm that the
            // change happened.
            Assert.Equal(0, w.AlterTableAdd("t", "extra", "VARCHAR"));
            Assert.Equal(0, w.AlterTableChange("t", "extra", "extra2"));
            Assert.Contains("extra2", w.GetFieldsInTable("t"));
            Assert.Equal(0, w.AlterTableDrop("t", "extra2"));
            Assert.DoesNotContain("extra2", w.GetFieldsInTable("t"));
            Assert.Equal(0, w.DropTable("t"));
            Assert.DoesNotContain("t", w.ShowTables());
        }

        [Fact] // Задача 5: записи лога доходят до f_logs по таймеру, с фильтром по уровню
        public void Job5_Log_ReachesTableByLevel()
        {
            using FMWork w = new FMWork("tests", TestDb.NewDatabase("nt_fmw_log"));
            // Entries above level Info are dropped before they reach f_logs.
            w.MaxLevel = (int)fmLogLevel.Info;
            w.Add("log-info");
            w.AddInformation("log-information");
            w.AddError("log-error", "descr");
            w.AddDebug("log-debug");
            // Waits up to 100 × 100 ms, ten seconds, for the timer to write three matching rows.
            for (int i = 0; i < 100 && w.SelectCount("f_logs", "uid", "message like log-%") < 3; i++) Thread.Sleep(100);
            DataTable dt = w.SelectTable("f_logs", L("level"), "message like log-%", "level", true);
            // The four calls produce three rows; sorted by level they read 1, 3, 3, so the level
            // filter dropped one entry.
            Assert.Equal("1 3 3", string.Join(" ", dt.Rows.Cast<DataRow>().Select(r => r[0])));
        }

        [Fact] // Задача 6: Add2foi/Add2foi2 обновляют строку f_o_i по (oid, sid); FOIclear очищает таблицу
        public void Job6_Foi_UpsertAndClear()
        {
            using FMWork w = new FMWork("tests", TestDb.NewDatabase("nt_fmw_foi"));
            // f_o_i is created here in its MySQL form; its unique (oid, sid) index is the key the
            // upserts update by.
            w.Execute(FoiMySql);
            Assert.Null(w.Add2foi(1, 2, 3, new DateTime(2024, 1, 1), 1.5, "x"));
            // Same oid 1 and sid 2 as the call above, so the row is updated to val 2.5 rather than
            // duplicated.
            Assert.Null(w.Add2foi(1, 2, 3, new DateTime(2024, 1, 2), 2.5, "y"));
            // Add2foi2 writes the row with sid 0 for the object; both calls update that same row,
            // giving two rows in total.
            Assert.Null(w.Add2foi2(1, new DateTime(2024, 1, 3), "gps", "sens"));
            Assert.Null(w.Add2foi2(1, 4, "sens_st"));
            // The comma is replaced so the check passes whatever decimal separator the culture
            // prints.
            Assert.Equal("2.5", w.SelectField("f_o_i", "val", "oid=1 and sid=2").Replace(',', '.'));
            Assert.Equal("sens_st", w.SelectRow("f_o_i", "oid=1 and sid=0")["sens_st"]);
            Assert.Equal(2, w.SelectCount("f_o_i", "oid", null));
            w.FOIclear();
            Assert.Equal(0, w.SelectCount("f_o_i", "oid", null));
        }

        [Fact] // Задача 7: FOI-шард на PostgreSQL получает f_o_i; upsert и выборки идут через Npgsql (ON CONFLICT (oid,sid))
        public void Job7_PostgreSqlFoiShard()
        {
            string dir = TestDb.NewDatabase("nt_fmw_shard");
            TestDb.NewPgDatabase("nt_fmw_pg");
            FMWork main = new FMWork("tests", dir);
            // Registers a PostgreSQL shard and a FOI rule for it. The main worker is then
            // disposed, so the new FMWork picks up the shard when it opens.
            ulong id = main.InsertAndLastId("f_w_shards", L("shard_name", "shard_driver", "shard_host", "db_port", "db_name", "db_user", "db_pass"),
                L("PgFoi", "PostgreSQL", "127.0.0.1", "5432", TestDb.Prefix + "nt_fmw_pg", TestDb.User, TestDb.Pass));
            main.Insert("f_w_shards_rules", L("shard_id", "rule"), L(id.ToString(), "FOI"));
            main.Dispose();

            using FMWork w = new FMWork("tests", dir);
            // After reopening, f_o_i is mapped to the new shard and has no table in the main
            // database.
            Assert.Equal(id.ToString(), w.SelectField("f_w_shards_tables", "shard_id", "table_name=f_o_i"));
            Assert.DoesNotContain("f_o_i", w.ShowTables());
            Assert.Null(w.Add2foi(7, 1, 2, new DateTime(2024, 5, 1), 3.25));
            Assert.Null(w.Add2foi(7, 1, 2, new DateTime(2024, 5, 2), 4.5));
            Assert.Null(w.Add2foi2(7, new DateTime(2024, 5, 3), "gps", "sens"));
            DataRow r = w.SelectRow("f_o_i", "oid=7 and sid=1");
            Assert.Equal(4.5, Convert.ToDouble(r["val"]));
            // The second Add2foi for (7, 1) replaced dt with the later value. The count of 2 is
            // sid 1 plus the sid 0 row from Add2foi2.
            Assert.Equal(new DateTime(2024, 5, 2), r["dt"]);
            Assert.Equal(2, w.SelectCount("f_o_i", "oid", "oid=7"));
        }
    }
}
