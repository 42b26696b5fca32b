/*
 * Tests object groups, objects, properties and export against a database built by ObjectsFixture,
 * which every test in ObjectsTests shares. The fixture creates a super user and a company whose
 * root group holds a "Cars" subgroup, and it looks up the FORT-DB protocol id. MakeObject writes
 * objects straight into the database, because WebStatic.CreateObject stops at the licence check.
 * Rows left by one test remain for the next, so each test uses its own object and group names.
 * WebStatic.lang and fmReferenceBase.worker are static and are set only while null, so a value set
 * by an earlier fixture is kept.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;
using Xunit;
using static NORTALIN.FMUsers;

namespace NORTALIN.Tests
{
    /// <summary>База объектов: суперпользователь, компания "Comp" с подгруппой "Cars", протокол FORT-DB.</summary>
    public class ObjectsFixture : IDisposable
    {
        public readonly string Dir;
        public readonly FMWork Worker;
        public ulong AdminId, CompId, Root, Cars;
        public uint Proto;

        public ObjectsFixture()
        {
            Dir = TestDb.NewNortalinDatabase("nt_usr_obj");
            Worker = new FMWork("tests", Dir);
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(Worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            if (NORTALIN.Reference.fmReferenceBase.worker == null)
                NORTALIN.Reference.fmReferenceBase.worker = Worker;
            AdminId = UsersFixture.Id(WebStatic.CreateSuperUser(Worker, "admin", "pw"));
            CompId = UsersFixture.Id(WebStatic.CreateCompany(Worker, new fmCompanyClass("Comp", "", 10, "", 0), AdminId));
            // Root is the company's top group, and Cars is created under it.
            Root = WebStatic.getGroupIdCompany(Worker, CompId);
            Cars = UsersFixture.Id(WebStatic.CreateGroup(Worker, AdminId, "Cars", Root));
            // Proto is looked up by name so that MakeObject and the tests can pass the FORT-DB id.
            Proto = Convert.ToUInt32(Worker.SelectField("f_protocols", "protocol_id", "protocol_name=FORT-DB", ""));
        }

        /// <summary>Объект так, как его делает WebStatic.CreateObject после проверки лицензии (её заглушка не пропускает):
        /// строка f_objects, таблица f_d_&lt;oid&gt; со столбцами протокола, датчик gps.</summary>
        public ulong MakeObject(string name, string imei, ulong group_id)
        {
            // The company is taken from the group, so the row's company_id matches its group_id.
            ulong company = WebStatic.getCompanyIdByObjectGroupId(Worker, group_id);
            Worker.Insert("f_objects", new List<string>() { "group_id", "object_name", "imei", "protocol_id", "last_change", "company_id" },
                new List<string>() { group_id.ToString(), name, imei, Proto.ToString(), Worker.GetDateTime(DateTime.UtcNow), company.ToString() }, "");
            // The new row is found again by group and name, so this lookup relies on names being
            // unique within a group.
            DataRow row = Worker.SelectRow("f_objects", "group_id=" + group_id + " AND object_name=" + name, "");
            var obj = new FObject(Worker, row);
            string clist = "";
            // Joins protocol sensors with sensor types for FORT-DB. Each row with opt 0 becomes a
            // nullable column named sensor_sys_name plus sensor_index, typed from units_type or,
            // when that is empty, from sensor_units_type; for example, sensor lat with index 1
            // gives column lat1.
            DataTable dt = Worker.SelectTable(new List<string>() { "f_protocols_sensors", "f_sensors_types" },
                "f_protocols_sensors.sensor_type_id=f_sensors_types.sensor_type_id AND f_protocols_sensors.protocol_id=" + Proto, false, "");
            foreach (DataRow r in dt.Rows)
            {
                string utype = r["units_type"].ToString();
                if (string.IsNullOrEmpty(utype)) utype = r["sensor_units_type"].ToString();
                if (r["opt"].ToString() == "0") clist += r["sensor_sys_name"].ToString() + r["sensor_index"] + " " + Classes_DB.getColumnTypeString(utype.ToLower()) + " NULL DEFAULT NULL,";
            }
            // f_d_<oid> always has id, p_time and s_time; clist ends with a comma, and the PRIMARY
            // KEY clause follows it.
            Worker.Execute(string.Format("CREATE TABLE f_d_{0} (id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT, p_time DATETIME NOT NULL, s_time DATETIME NOT NULL,{1} PRIMARY KEY (id), INDEX p_time (p_time)) CHARACTER SET=utf8", obj.oid, clist), "");
            obj.SetWorkWeb("en-us");
            uint gps = Convert.ToUInt32(Worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=gps", ""));
            // getINSensors lists the inputs the gps sensor needs; each input with exactly one
            // possible source is bound to that source, and the others stay unset.
            List<SensorInDescr> ins = obj.sensorManager.getINSensors(0, gps);
            foreach (var i in ins) if (i.InPosibleSensors.Count == 1) i.SensorIn = i.InPosibleSensors[0];
            // CreateSensor must reply with text starting "Ok", or the fixture fails here.
            Assert.StartsWith("Ok", obj.sensorManager.CreateSensor(AdminId, gps, ins, null, "", true, "en-us"));
            return obj.oid;
        }

        public void Dispose() { Worker.Dispose(); }
    }

    public class ObjectsTests : IClassFixture<ObjectsFixture>
    {
        readonly ObjectsFixture f;
        readonly FMWork w;
        public ObjectsTests(ObjectsFixture fixture) { f = fixture; w = fixture.Worker; }

        [Fact] // Задача 3: группы объектов WebStatic.CreateGroup/ChangeGroup/DeleteGroup и их отказы
        public void Job3_Groups()
        {
            // Creating the same name under the same parent a second time is refused.
            ulong g = UsersFixture.Id(WebStatic.CreateGroup(w, f.AdminId, "Job3G", f.Root));
            Assert.Equal("ErrorGroupExists", WebStatic.CreateGroup(w, f.AdminId, "Job3G", f.Root));
            ulong child = UsersFixture.Id(WebStatic.CreateGroup(w, f.AdminId, "Job3Child", g));
            // ChangeGroup renames g and keeps its parent; the reply carries the id of g.
            Assert.Equal("Ok - id:" + g, WebStatic.ChangeGroup(w, f.AdminId, g, "Job3G2", f.Root, "a@b"));
            Assert.Equal("Job3G2", WebStatic.getGroupById(w, g).group_name);
            ulong o = f.MakeObject("job3g", "job3g", child);
            // A group cannot be deleted while its child group holds an object; once the object
            // moves to Cars, deletion succeeds and also removes the child group.
            Assert.Equal("ErrorGroupDeleteObj", WebStatic.DeleteGroup(w, f.AdminId, g));
            w.UpdateWhere("f_objects", "group_id", f.Cars.ToString(), "object_id=" + o, "");
            Assert.Equal("Ok - id:" + g, WebStatic.DeleteGroup(w, f.AdminId, g));
            Assert.Null(w.SelectField("f_groups", "group_id", "group_id=" + child, ""));
        }

        [Fact] // Задача 3: GroupsManager (через BaseManager.LoadManagers) — видимые группы, создание, переименование, удаление с отказом при объектах
        public void Job3_GroupsManager()
        {
            ulong o = f.MakeObject("job3gm", "job3gm", f.Cars);
            var um = new UsersManager(f.Dir);
            // LoadManagers fills Groups_manager for the admin user in the given language.
            var bm = new BaseManager(w, um) { Id_User = f.AdminId };
            bm.LoadManagers("en-us");
            GroupsManager gm = bm.Groups_manager;
            Assert.Contains(gm.Groups, g => g.group_id == f.Cars);
            Assert.Contains(bm.getObjectInGroup(f.Cars), x => x.oid == o);
            ulong id = UsersFixture.Id(gm.CreateGroup("Job3GM", f.Root));
            Assert.Equal("Group Already Exists", gm.CreateGroup("Job3GM", f.Root));
            Assert.Equal("Ok - id:" + id, gm.ChangeGroup(id, "Job3GM2", f.Root));
            Assert.Equal("Ok - id:" + id, gm.DeleteGroup(id));
            // Cars holds objects made by MakeObject, so GroupsManager refuses to delete it.
            Assert.Equal("The group contains objects", gm.DeleteGroup(f.Cars));
        }

        [Fact] // Задача 3: создание, клонирование и импорт объекта останавливаются на проверке лицензии (заглушка всегда отказывает)
        public void Job3_CreateStopsAtLicenceCheck()
        {
            // The call fails the licence check, and no row named lic is written, as the last
            // assertion confirms.
            Assert.Equal("ErrorLicenseCheck", WebStatic.CreateObject(w, f.AdminId, "lic", "111", f.Cars, f.Proto, "en-us"));
            ulong o = f.MakeObject("job3lic", "job3lic", f.Cars);
            Assert.Equal("ErrorLicenseCheck", WebStatic.CloneObject(w, f.AdminId, "lic2", "112", f.Cars, o, "en-us"));
            // The export of an existing object is given a new name and IMEI; createObject maps the
            // protocol name through protos and still fails the licence check.
            webExportObject exp = new FObject(w, o, true, "en-us").getExportObject(null);
            exp.name = "lic3"; exp.imei = "113";
            var protos = new System.Collections.Hashtable { { "FORT-DB", f.Proto } };
            Assert.Equal("The licence check failed", exp.createObject(w, f.Cars, protos, "en-us", f.AdminId));
            Assert.Null(w.SelectField("f_objects", "object_id", "object_name=lic", ""));
        }

        [Fact] // Задача 3: ChangeObject (переименование, перенос, IMEI) и его отказы; DeleteObject (копия XML, данные, f_d_<oid>)
        public void Job3_ChangeAndDeleteObject()
        {
            ulong o = f.MakeObject("job3o", "100", f.Cars);
            f.MakeObject("job3other", "200", f.Cars);
            ulong g2 = UsersFixture.Id(WebStatic.CreateGroup(w, f.AdminId, "Job3Trucks", f.Root));
            // Moving the object into the company's root group is refused, and so is a name already
            // used in the target group.
            Assert.Equal("ErrorObjectInCompany", WebStatic.ChangeObject(w, f.AdminId, o, "x", f.Root, "100"));
            Assert.Equal("ErrorObjectNameExists", WebStatic.ChangeObject(w, f.AdminId, o, "job3other", f.Cars, "100"));
            // One call renames the object, moves it to g2 and changes its IMEI, and each change is
            // checked in the row below.
            Assert.Equal("Ok - id:" + o, WebStatic.ChangeObject(w, f.AdminId, o, "job3o2", g2, "101"));
            DataRow r = w.SelectRow("f_objects", "object_id=" + o, "");
            Assert.Equal("job3o2", r["object_name"].ToString());
            Assert.Equal(g2.ToString(), r["group_id"].ToString());
            Assert.Equal("101", r["imei"].ToString());

            // DeleteObject removes the row, the f_d table and the sensors, and writes an XML copy
            // into deleted_objects whose file name starts with obj_ and the IMEI.
            Assert.Equal("Ok - id:" + o, WebStatic.DeleteObject(w, f.AdminId, o, "en-us"));
            Assert.Null(w.SelectField("f_objects", "object_id", "object_id=" + o, ""));
            Assert.DoesNotContain("f_d_" + o, w.ShowTables());
            Assert.Equal(0, w.SelectCount("f_sensors", "sensor_id", "object_id=" + o, ""));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(w.ConfigFilePath, "deleted_objects"), "obj_101_*.xml"));
        }

        [Fact] // Задача 3: свойства объекта (getObjectProperties, saveParams → f_properties и f_objects.wsp) и экспорт getExportObject
        public void Job3_PropertiesAndExport()
        {
            ulong o = f.MakeObject("job3p", "300", f.Cars);
            var obj = new FObject(w, o, true, "en-us");
            // getObjectProperties lists the FORT-DB properties for the object; state_number is
            // given a value and marked visible before saving.
            List<ObjectParamClass> props = BaseManager.getObjectProperties(w, o, f.Proto, null, "");
            ObjectParamClass num = props.Find(p => p.sys_name == "state_number");
            num.value = "A123"; num.vis_value = true;
            // A negative result from saveParams means failure; the saved value is then found
            // through getObjetProperty and in the wsp column.
            Assert.True(obj.saveParams(props) >= 0);
            Assert.Equal("A123", BaseManager.getObjetProperty(w, o, "state_number"));
            Assert.Contains("A123", w.SelectField("f_objects", "wsp", "object_id=" + o, ""));
            // The wss column names the gps sensor that MakeObject created.
            Assert.Contains("gps", w.SelectField("f_objects", "wss", "object_id=" + o, ""));

            webExportObject exp = new FObject(w, o, true, "en-us").getExportObject(null);
            Assert.Equal("300", exp.imei);
            Assert.Equal("FORT-DB", exp.protocol);
            // Each exported property is a text entry joining name, value and visibility with '='.
            Assert.Contains("state_number=A123=True", exp.props);
            Assert.NotEmpty(exp.sens);
        }
    }
}
