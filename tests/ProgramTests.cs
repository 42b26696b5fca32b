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
using NORTALIN.Sensors;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>База NORTALIN с двумя объектами FORT-DB, созданными так, как их создаёт WebStatic.CreateObject за проверкой лицензии.</summary>
    public class ProgramDb : IDisposable
    {
        public readonly string Dir;
        public readonly FMWork Worker;
        public readonly List<ulong> Oids = new List<ulong>();

        public ProgramDb() : this("nt_prog_db") { }

        protected ProgramDb(string name)
        {
            Dir = TestDb.NewNortalinDatabase(name);
            Worker = new FMWork("tests", Dir);
            TestDb.SetStatics(Worker);
            Worker.Insert("f_groups", new List<string> { "parent_id", "group_name" }, new List<string> { "0", "fleet" });
            Oids.Add(MakeObject(Worker, "truck1", "100001", "ign", "pulse", "allmotohours"));
            Oids.Add(MakeObject(Worker, "truck2", "100002"));
        }

        /// <summary>Как WebStatic.CreateObject после проверок: строка f_objects, таблица f_d_oid со столбцами протокола, датчики gps и адреса, затем указанные.</summary>
        public static ulong MakeObject(FMWork w, string name, string imei, params string[] sensors)
        {
            string gid = w.SelectField("f_groups", "group_id", "group_name=fleet");
            string pid = w.SelectField("f_protocols", "protocol_id", "protocol_name=FORT-DB");
            w.Insert("f_objects", new List<string> { "group_id", "object_name", "imei", "protocol_id", "last_change", "company_id" },
                new List<string> { gid, name, imei, pid, w.GetDateTime(DateTime.UtcNow), "0" });
            DataRow row = w.SelectRow("f_objects", "object_name=" + name);
            string clist = "";
            foreach (DataRow r in w.SelectTable(new List<string> { "f_protocols_sensors", "f_sensors_types" }, "f_protocols_sensors.sensor_type_id=f_sensors_types.sensor_type_id AND f_protocols_sensors.protocol_id=" + pid, false).Rows)
            {
                string ut = r["units_type"].ToString();
                if (string.IsNullOrEmpty(ut)) ut = r["sensor_units_type"].ToString();
                if (r["opt"].ToString() == "0") clist += r["sensor_sys_name"].ToString() + r["sensor_index"] + " " + Classes_DB.getColumnTypeString(ut.ToLower()) + " NULL DEFAULT NULL,";
            }
            w.Execute(string.Format("CREATE TABLE f_d_{0} (id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT, p_time DATETIME NOT NULL, s_time DATETIME NOT NULL,{1} PRIMARY KEY (id), INDEX p_time (p_time)) CHARACTER SET=utf8", row["object_id"], clist));
            FObject o = new FObject(w, row);
            o.SetWorkWeb("ru-ru");
            foreach (string s in new List<string> { "gps", "address" }.Concat(sensors))
                AddSensor(w, o, s);
            return o.oid;
        }

        /// <summary>Датчик типа sys_name с первыми подходящими входами (как CreateObject: getINSensors → CreateSensor).</summary>
        public static string AddSensor(FMWork w, FObject o, string sys_name, ulong user = 0)
        {
            uint st = uint.Parse(w.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=" + sys_name));
            List<SensorInDescr> ins = o.sensorManager.getINSensors(0, st);
            foreach (SensorInDescr i in ins)
                if (i.SensorIn == null && i.InPosibleSensors.Count > 0) i.SensorIn = i.InPosibleSensors[0];
            return o.sensorManager.CreateSensor(user, st, ins, null, "", true, "ru-ru");
        }

        /// <summary>Пользователь users_id=type с правом этого типа (компания 1, группа и право с тем же номером).</summary>
        public static void AddUser(FMWork w, fmPermisType type)
        {
            string t = ((int)type).ToString();
            if (w.SelectCount("f_users_company", "users_company_id", "users_company_id=1") == 0)
                w.Insert("f_users_company", new List<string> { "users_company_id", "users_company_name", "users_company_group" }, new List<string> { "1", "c", "1" });
            w.Insert("f_users_permissions", new List<string> { "users_permissions_id", "users_permissions_name", "users_permissions_type" }, new List<string> { t, "p" + t, t });
            w.Insert("f_users_groups", new List<string> { "users_groups_id", "users_company_id", "users_groups_name", "users_permissions_id" }, new List<string> { t, "1", "g" + t, t });
            w.Insert("f_users", new List<string> { "users_id", "users_groups_id", "users_name" }, new List<string> { t, t, "u" + t });
        }

        public void Dispose() { Worker.Dispose(); }
    }

    public class ProgramTests : IClassFixture<ProgramDb>
    {
        private readonly ProgramDb db;
        public ProgramTests(ProgramDb db) { this.db = db; }

        private static T Get<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        private static void Click(MainForm f, string handler) => typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { null, EventArgs.Empty });

        /// <summary>Жмёт кнопки формы и крутит её очередь сообщений, пока не выполнится until.</summary>
        private static void Pump(Func<bool> until)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            while (!until() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(until());
        }

        [Fact] // Задача программы «3.10.1 – fill nulls»: Start, прерывание между объектами, повторный полный проход
        public void MainForm_FillNulls_StartCancelStart()
        {
            FMWork w = db.Worker;
            // программа ищет config.cfg в родителе папки своего exe (здесь — папки исполнителя тестов)
            string cfg = Path.Combine(new DirectoryInfo(Application.StartupPath).Parent.FullName, "config.cfg");
            File.Copy(Path.Combine(db.Dir, "config.cfg"), cfg, true);
            try
            {
                w.Insert("f_sensors_nulls", new List<string> { "sensor_id" }, new List<string> { "999" });
                w.Delete("f_o_i");
                using MainForm f = new MainForm();
                f.Show();
                Button start = Get<Button>(f, "button3101Start"), cancel = Get<Button>(f, "button3101Cancel");
                Label progress = Get<Label>(f, "SensNullProgresslabel"), state = Get<Label>(f, "currentStatelabel");
                BackgroundWorker bw = Get<BackgroundWorker>(f, "backgroundWorker3101");

                // «Прервать» в момент, когда форма показывает первый обработанный объект
                bool first = true;
                progress.TextChanged += (s, e) => { if (first && progress.Text == "1 / 2") { first = false; Click(f, "button3101Cancel_Click"); } };
                Click(f, "button3101_Click");
                Assert.False(start.Enabled);
                Assert.True(cancel.Enabled);
                Pump(() => !bw.IsBusy && start.Enabled);
                Assert.Equal("1 / 2", progress.Text);
                Assert.False(cancel.Enabled);
                Assert.Contains("Общее время", state.Text);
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
                Assert.Equal(2, w.SelectCount("f_logs", "uid", "message=Start fill nulls. version 3.10.1"));
                Assert.Equal(2, w.SelectCount("f_logs", "uid", "message=Fill nulls ended. version 3.10.1"));
            }
            finally { File.Delete(cfg); }
        }

        [Fact] // Задача: CheckVersion — админ сервера на базе старой версии получает шаги обновления по порядку, остальные ничего
        public void CheckVersion_AdminServerUpgradesInOrder_OthersNothing()
        {
            FMWork w = db.Worker;
            ProgramDb.AddUser(w, fmPermisType.Admin_Server);
            ProgramDb.AddUser(w, fmPermisType.Admin_Company);
            w.UpdateWhere("f_server_properties", "value", "3.9.1", "key=version");
            using (FMWork w2 = new FMWork("checkver", db.Dir))
            {
                Assert.Null(BaseManager.CheckVersion(w2, 2));
                Assert.Equal("3.9.1", w2.SelectField("f_server_properties", "value", "key=version"));
                Assert.Equal("3.9.1", BaseManager.CheckVersion(w2, 1));
            }
            Assert.Equal("3.10.1", w.SelectField("f_server_properties", "value", "key=version"));
            List<string> steps = w.SelectList("f_logs", "message", "message like Started updating%", false);
            Assert.Equal(new List<string> { "Started updating a system to version 3.10.0", "Started updating a system to version 3.10.1" }, steps);
        }
    }
}
