/*
 * Tests run against a database built by LogsDb, which holds one company and one FORT object with
 * no packets; every test in LogsTests shares it through IClassFixture. The tests cover the user
 * action log, the API call log and its archive, the terminal source log and its cleanup, packet
 * counts per object, column optimisation of the f_d_<oid> table, and loading refactoring flags
 * from f_server_properties. Because the fixture is shared, the tests change the same object table
 * and rows, and the static switches apiLogging.Logging and the RefacktoringFlags state are put
 * back in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using IxmeTec;
using NORTALIN.Base;
using NORTALIN.Utils;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>База с компанией "Логи" и одним объектом FORT без пакетов (для журналов и обслуживания базы).</summary>
    public class LogsDb : IDisposable
    {
        public readonly FMWork Worker;
        public readonly ulong Oid;

        public LogsDb()
        {
            Worker = new FMWork("tests", TestDb.NewNortalinDatabase("nt_fma_logs"));
            Fleet.InitStatics(Worker);
            // Oid identifies the only object; its IMEI is checked again in the terminal source log
            // test.
            Oid = Fleet.CreateObject(Worker, Fleet.CreateCompany(Worker, "Логи"), "Объект логов", "356938035640001").oid;
        }

        public void Dispose() => Worker.Dispose();
    }

    public class LogsTests : IClassFixture<LogsDb>
    {
        readonly FMWork worker;
        readonly ulong oid;
        public LogsTests(LogsDb db) { worker = db.Worker; oid = db.Oid; }

        [Fact] // Задача 10 (issue 9): журнал действий пользователя и журнал вызовов API (пишется только при apiLogging.Logging, archiveData переносит в архив)
        public void Job10_UserActionLog_ApiLogging()
        {
            // Writes an action record for user 5, action 13; the count query then finds exactly
            // one such row.
            BaseManager.UserActionLog(worker, 5, 13, "", "object_id: 1");
            Assert.Equal(1, worker.SelectCount("f_users_actions_log", "user_id", "user_id=5 AND action_id=13"));

            // Logging is off at this point, so addToLog writes nothing, as the zero count shows.
            apiLogging.addToLog(worker, "getObjects", 5, DateTime.UtcNow.AddMinutes(-1), 12);
            Assert.Equal(0, worker.SelectCount(apiLogging.table_name, "id", "user_id=5"));
            apiLogging.Logging = true;
            // The finally block turns Logging off again even if the call throws, so other tests
            // see logging off.
            try { apiLogging.addToLog(worker, "getObjects", 5, DateTime.UtcNow.AddMinutes(-1), 12); }
            finally { apiLogging.Logging = false; }
            Assert.Equal(1, worker.SelectCount(apiLogging.table_name, "id", "user_id=5"));
            // archiveData moves the rows: they leave the main table, and the method name is then
            // found in the _archive table.
            apiLogging.archiveData(worker);
            Assert.Equal(0, worker.SelectCount(apiLogging.table_name, "id", "user_id=5"));
            Assert.Equal("getObjects", worker.SelectField(apiLogging.table_name + "_archive", "method_name", "user_id=5"));
        }

        [Fact] // Задача 10 (issue 9): журнал источника терминала: Begin/Update/GetAll, LoggingTerminalSourceApi.GetListAll, MTInfoApi.GetFromInfo, ClearOld, End
        public void Job10_LoggingTerminalSource()
        {
            // BeginLogging starts logging for the object; before any Update, GetLastInfo has no
            // data and GetFromInfo reports "NoData".
            Assert.True(LoggingTerminalSource.BeginLogging(worker, oid));
            Assert.Equal("NoData", MTInfoApi.GetFromInfo(worker, LoggingTerminalSource.GetLastInfo(worker, oid)).result);

            MTInfo mt = new MTInfo { MTid = 7, MTDate = new DateTime(2024, 3, 15, 8, 0, 0), SRVDate = new DateTime(2024, 3, 15, 8, 0, 5) };
            mt.addSensor("lat", 55.5);
            mt.addSensorUInt64("cnt1", 1000);
            // Update stores mt for the object named by ObjectID, the only field set on this
            // instance.
            new LoggingTerminalSource { ObjectID = oid }.Update(worker, mt);
            MTInfoApi api = MTInfoApi.GetFromInfo(worker, LoggingTerminalSource.GetLastInfo(worker, oid));
            Assert.Equal("Ok", api.result);
            // tm comes from MTDate (08:00:00), not SRVDate (08:00:05).
            Assert.Equal("2024-03-15 08:00:00", api.tm);
            // cnt1 was added as UInt64 and comes back as the text "1000".
            Assert.Equal("1000", api.sensors.Single(s => s.name == "cnt1").val);

            Assert.Equal(new[] { oid }, LoggingTerminalSource.GetAll(worker).Select(l => l.ObjectID));
            LoggingTerminalSourceApi item = LoggingTerminalSourceApi.GetListAll(worker).Single();
            Assert.Equal("356938035640001", item.imei);

            // The fresh entry survives ClearOld with 1; once add_dt is moved two hours back, the
            // same call removes it.
            LoggingTerminalSource.ClearOld(worker, 1);
            Assert.Single(LoggingTerminalSource.GetAll(worker));
            worker.UpdateWhere(LoggingTerminalSource.tableName, "add_dt", worker.GetDateTime(DateTime.UtcNow.AddHours(-2)), "oid=" + oid);
            LoggingTerminalSource.ClearOld(worker, 1);
            Assert.Empty(LoggingTerminalSource.GetAll(worker));

            // After cleanup, logging can begin again, and EndLogging removes the entry.
            Assert.True(LoggingTerminalSource.BeginLogging(worker, oid));
            Assert.True(LoggingTerminalSource.EndLogging(worker, oid));
            Assert.Empty(LoggingTerminalSource.GetAll(worker));
        }

        [Fact] // Задача 10 (issue 9): terminalPacketsInfo.fillInfo - пакеты объекта за день, за месяц и всего, имя компании
        public void Job10_TerminalPacketsInfo()
        {
            DateTime now = DateTime.UtcNow;
            // Packets from one hour, three days and sixty days ago give a day count of 1, a month
            // count of 2 and a total of 3; p_time and s_time get the same time.
            foreach (DateTime t in new[] { now.AddHours(-1), now.AddDays(-3), now.AddDays(-60) })
                worker.Insert("f_d_" + oid, new List<string> { "p_time", "s_time" }, new List<string> { worker.GetDateTime(t), worker.GetDateTime(t) });
            Hashtable cmps = new Hashtable(), grps = new Hashtable();
            terminalPacketsInfo info = new terminalPacketsInfo();
            // cmps and grps start empty and are passed by ref; fillInfo also fills in the company
            // name.
            info.fillInfo(worker.SelectRow("f_objects", "object_id=" + oid, ""), ref cmps, ref grps, worker);
            Assert.Equal(new[] { 1, 2, 3 }, new[] { info.last_day_packs, info.last_month_packs, info.all_packs });
            Assert.Equal("Логи", info.company_name);
        }

        [Fact] // Задача 11 (issue 9): AlterTablesForOptimize - типы столбцов f_d_<oid> по датчикам, лишние столбцы di/do удаляются
        public void Job11_AlterTablesForOptimize()
        {
            // Sets lat1 to FLOAT and adds a surplus di5 column, so AlterTablesForOptimize has a
            // wrong type to change and a column to drop.
            worker.Execute("ALTER TABLE f_d_" + oid + " CHANGE COLUMN lat1 lat1 FLOAT NULL, ADD COLUMN di5 DOUBLE NULL");
            FObject obj = new FObject(worker, worker.SelectRow("f_objects", "object_id=" + oid, ""));
            obj.SetWorkWeb("ru-ru");
            WorkStateInfo state = new WorkStateInfo();
            Assert.Equal("Ok", OptimizeBase.AlterTablesForOptimize(worker, state, new List<FObject> { obj }));
            Assert.Equal("Done", state.TekOperation);
            Assert.DoesNotContain("di5", worker.GetFieldsInTable("f_d_" + oid));
            // SHOW COLUMNS gives the MySQL column type; lat1 must be double again.
            Assert.Equal("double", worker.SelectTable("SHOW COLUMNS FROM f_d_" + oid + " LIKE 'lat1'", "").Rows[0]["Type"].ToString());
        }

        [Fact] // Задача 11 (issue 9): RefacktoringFlags.load читает флаги из f_server_properties (один раз за процесс)
        public void Job11_RefacktoringFlagsLoad()
        {
            // loaded is the private static flag that limits load to once per process; the test
            // clears it through reflection and restores it, together with newrecalc, afterwards.
            FieldInfo loaded = typeof(RefacktoringFlags).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static);
            bool wasLoaded = (bool)loaded.GetValue(null), wasRecalc = RefacktoringFlags.newrecalc;
            // The newrecalc=1 row stays in the shared database after the test.
            worker.Insert("f_server_properties", new List<string> { "key", "value" }, new List<string> { "newrecalc", "1" });
            try
            {
                loaded.SetValue(null, false);
                RefacktoringFlags.load(worker);
                Assert.True(RefacktoringFlags.newrecalc);
                // No row exists for createnewfd, so it stays false.
                Assert.False(RefacktoringFlags.createnewfd);
            }
            finally { loaded.SetValue(null, wasLoaded); RefacktoringFlags.newrecalc = wasRecalc; }
        }
    }
}
