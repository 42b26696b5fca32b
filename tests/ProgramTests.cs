/*
 * Builds a throwaway NORTALIN database with one company and two objects, shares it across the
 * tests in ProgramTests through IClassFixture, and checks two program-level paths against it. The
 * fill-nulls test drives the private button handlers of MainForm through reflection, then spins
 * the message loop until the form's BackgroundWorker stops. The CheckVersion test rolls the stored
 * version back and checks that only a server admin sets off the upgrade steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using UpdateUtils;
using NORTALIN.Base;
using NORTALIN.Web;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>База NORTALIN с компанией и двумя объектами FORT-DB, созданными так, как их создаёт WebStatic.CreateObject за проверкой лицензии (Fleet.CreateObject).</summary>
    public class ProgramDb : IDisposable
    {
        public readonly string Dir;
        public readonly FMWork Worker;
        public readonly ulong Group;
        public readonly List<ulong> Oids = new List<ulong>();

        public ProgramDb() : this("nt_prog_db") { }

        /// <summary>
        /// InitStatics runs before CreateCompany and MakeObject, which use it. The first object
        /// gets ignition, pulse and motohours sensors; the second gets only what CreateObject gives
        /// it. The fill-nulls test depends on this order of Oids.
        /// </summary>
        protected ProgramDb(string name)
        {
            Dir = TestDb.NewNortalinDatabase(name);
            Worker = new FMWork("tests", Dir);
            Fleet.InitStatics(Worker);
            Group = Fleet.CreateCompany(Worker, "Парк");
            Oids.Add(MakeObject("truck1", "100001", "ign", "pulse", "allmotohours"));
            Oids.Add(MakeObject("truck2", "100002"));
        }

        /// <summary>Объект (gps, адрес) и датчики sensors с входами по умолчанию; импульсный — на cnt1 с зажиганием.</summary>
        public ulong MakeObject(string name, string imei, params string[] sensors)
        {
            FObject o = Fleet.CreateObject(Worker, Group, name, imei);
            foreach (string s in sensors)
                Fleet.AddSensor(Worker, o, s, s == "pulse" ? new[] { "cnt1", "ign1" } : null);
            return o.oid;
        }

        /// <summary>Пользователь с правом этого типа в компании парка; возвращает users_id.</summary>
        public ulong AddUser(fmPermisType type)
        {
            FMWork w = Worker;
            // The enum's integer value is both the stored permission type and the suffix of the
            // generated names, so a second user of the same type gets the same names.
            string company = WebStatic.getCompanyIdByObjectGroupId(w, Group).ToString(), t = ((int)type).ToString();
            // Each insert takes the id returned by the one before it: permission, then group, then
            // user.
            ulong p = w.InsertAndLastId("f_users_permissions", new List<string> { "users_permissions_name", "users_permissions_type", "users_permissions_company_id" }, new List<string> { "p" + t, t, company });
            ulong g = w.InsertAndLastId("f_users_groups", new List<string> { "users_company_id", "users_groups_name", "users_permissions_id" }, new List<string> { company, "g" + t, p.ToString() });
            return w.InsertAndLastId("f_users", new List<string> { "users_groups_id", "users_name" }, new List<string> { g.ToString(), "u" + t });
        }

        public void Dispose() { Worker.Dispose(); }
    }

    public class ProgramTests : IClassFixture<ProgramDb>
    {
        private readonly ProgramDb db;
        public ProgramTests(ProgramDb db) { this.db = db; }

        /// <summary>
        /// GetField returns null when no private instance field has that name, so a renamed control
        /// fails here with a NullReferenceException.
        /// </summary>
        private static T Get<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        /// <summary>
        /// Calls the private handler directly, with a null sender and EventArgs.Empty, just as a
        /// click would.
        /// </summary>
        private static void Click(MainForm f, string handler) => typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { null, EventArgs.Empty });

        /// <summary>Жмёт кнопки формы и крутит её очередь сообщений, пока не выполнится until.</summary>
        private static void Pump(Func<bool> until)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            // DoEvents lets the form handle its queued messages and the BackgroundWorker callbacks
            // that the UI thread runs. The loop gives up after 60 seconds.
            while (!until() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
            // Checks the condition once more, so a timeout fails the test.
            Assert.True(until());
        }

        [Fact] // Задача программы «3.10.1 – fill nulls»: Start, прерывание между объектами, повторный полный проход
        public void MainForm_FillNulls_StartCancelStart()
        {
            FMWork w = db.Worker;
            // программа ищет config.cfg в родителе папки своего exe (здесь — папки исполнителя тестов)
            string cfg = Path.Combine(new DirectoryInfo(Application.StartupPath).Parent.FullName, "config.cfg");
            // Overwrites any config.cfg left there. The finally block deletes it, so other runs
            // don't pick it up.
            File.Copy(Path.Combine(db.Dir, "config.cfg"), cfg, true);
            try
            {
                // A marker row: the assertion below expects the run to have cleared
                // f_sensors_nulls.
                w.Insert("f_sensors_nulls", new List<string> { "sensor_id" }, new List<string> { "999" });
                // With f_o_i empty, both objects count as needing processing.
                w.Delete("f_o_i");
                using MainForm f = new MainForm();
                f.Show();
                Button start = Get<Button>(f, "button3101Start"), cancel = Get<Button>(f, "button3101Cancel");
                Label progress = Get<Label>(f, "SensNullProgresslabel"), state = Get<Label>(f, "currentStatelabel");
                BackgroundWorker bw = Get<BackgroundWorker>(f, "backgroundWorker3101");

                // «Прервать» в момент, когда форма показывает первый обработанный объект
                bool first = true;
                // The first flag makes the cancel click fire only once, at the first "1 / 2".
                // Without it, the second full pass would be cancelled too.
                progress.TextChanged += (s, e) => { if (first && progress.Text == "1 / 2") { first = false; Click(f, "button3101Cancel_Click"); } };
                Click(f, "button3101_Click");
                Assert.False(start.Enabled);
                Assert.True(cancel.Enabled);
                Pump(() => !bw.IsBusy && start.Enabled);
                Assert.Equal("1 / 2", progress.Text);
                Assert.False(cancel.Enabled);
                Assert.Contains("Общее время", state.Text);
                // After the cancel, only the first object has an f_o_i row, and the marker row is
                // gone.
                Assert.Equal(0, w.SelectCount("f_sensors_nulls", "sensor_id", "sensor_id=999"));
                Assert.NotNull(w.SelectRow("f_o_i", "oid=" + db.Oids[0] + " and sid=0"));
                Assert.Null(w.SelectRow("f_o_i", "oid=" + db.Oids[1] + " and sid=0"));

                w.Delete("f_o_i"); // флаги пустых датчиков перезаполняются там, где f_o_i устарел (LoadForML: fillFOI)
                Click(f, "button3101_Click");
                Pump(() => !bw.IsBusy && start.Enabled);
                Assert.Equal("2 / 2", progress.Text);
                Assert.Equal(2, Get<ProgressBar>(f, "progressBar3101").Value);
                Assert.NotNull(w.SelectRow("f_o_i", "oid=" + db.Oids[1] + " and sid=0"));
                Assert.True(w.SelectCount("f_sensors_nulls", "sensor_id", "") > 0);
                // Two start and two end log entries, one pair for each press of Start, including
                // the cancelled one.
                Assert.Equal(2, w.SelectCount("f_logs", "uid", "message=Start fill nulls. version 3.10.1"));
                Assert.Equal(2, w.SelectCount("f_logs", "uid", "message=Fill nulls ended. version 3.10.1"));
            }
            finally { File.Delete(cfg); }
        }

        [Fact] // Задача: CheckVersion — админ сервера на базе старой версии получает шаги обновления по порядку, остальные ничего
        public void CheckVersion_AdminServerUpgradesInOrder_OthersNothing()
        {
            FMWork w = db.Worker;
            // One Admin_Server user and one Admin_Company user in the same company.
            ulong admin = db.AddUser(fmPermisType.Admin_Server), other = db.AddUser(fmPermisType.Admin_Company);
            // Rolls the stored version back so that an upgrade is pending.
            w.UpdateWhere("f_server_properties", "value", "3.9.1", "key=version");
            using (FMWork w2 = new FMWork("checkver", db.Dir))
            {
                // A non-admin gets null, and the version stays unchanged.
                Assert.Null(BaseManager.CheckVersion(w2, other));
                Assert.Equal("3.9.1", w2.SelectField("f_server_properties", "value", "key=version"));
                Assert.Equal("3.9.1", BaseManager.CheckVersion(w2, admin));
            }
            Assert.Equal("3.10.1", w.SelectField("f_server_properties", "value", "key=version"));
            List<string> steps = w.SelectList("f_logs", "message", "message like Started updating%", false);
            // Both intermediate steps are logged, 3.10.0 before 3.10.1.
            Assert.Equal(new List<string> { "Started updating a system to version 3.10.0", "Started updating a system to version 3.10.1" }, steps);
        }
    }
}
