/*
 * Runs FMWork on a SQLite file in a fresh temporary folder. A config.cfg naming the SQLite driver
 * and the database path is written first, because FMWork reads its settings from the folder given
 * to its constructor. The test then checks that opening creates the log and shard tables. It
 * drives insert, update, delete and select calls through the where mini-language, and waits for
 * the timer that writes Add entries into f_logs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NORTALIN.Tests
{
    public class FMWorkSqliteTests
    {
        [Fact] // Задача (issue 12): FMWork на файле SQLite — таблицы лога и шардов, Ping, запросы через where, запись f_logs таймером
        public void SqliteFile_TablesQueriesAndLogTimer()
        {
            // The random eight-character suffix gives every run its own folder and database file.
            string dir = Path.Combine(Path.GetTempPath(), "nortalin_tests", "sqlite_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.cfg"), "db_driver=SQLite\ndb_name=" + Path.Combine(dir, "nortalin.db") + "\n");
            FMWork worker = new FMWork("tests", dir);
            Assert.True(worker.Ping());
            string tables = string.Join(",", worker.SelectTable("SELECT name FROM sqlite_master WHERE type = 'table'").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.Contains("f_logs", tables);
            Assert.Contains("f_w_shards_rules", tables);
            Assert.Equal(1, worker.SelectCount("f_w_shards_rules", "shard_id", "shard_id=1")); // правило Base главного шарда

            worker.Execute("CREATE TABLE t_cars (id INTEGER, name TEXT)");
            Assert.Equal(1, worker.Insert("t_cars", new List<string> { "id", "name" }, new List<string> { "1", "Volvo" }));
            Assert.Equal(1, worker.Insert("t_cars", new List<string> { "id", "name" }, new List<string> { "2", "MAN" }));
            Assert.Equal(1, worker.UpdateWhere("t_cars", "name", "KAMAZ", "id=1"));
            Assert.Equal(1, worker.Delete("t_cars", "id=2 and name=MAN", ""));
            Assert.Equal("KAMAZ", worker.SelectField("t_cars", "name", "id>0"));
            Assert.Equal(1, worker.SelectCount("t_cars", "id", "name like KAM%"));
            Assert.Single(worker.SelectTable("t_cars", false).Rows);

            worker.Add("sqlite log row");
            // Log entries reach f_logs only when the polling timer fires, so the wait is one
            // PeriodOprosa period plus a two-second margin.
            Thread.Sleep(worker.PeriodOprosa + 2000);
            Assert.Equal(1, worker.SelectCount("f_logs", "uid", "message=sqlite log row"));
        }
    }
}
