using System;
using System.IO;
using Xunit;
using NORTALIN.Base;
using NORTALIN.Reference;
using NORTALIN.Web;

namespace NORTALIN.Tests
{
    /// <summary>База NORTALIN на класс тестов: worker, WebStatic.lang и fmReferenceBase.worker, как их ставит MainForm.</summary>
    public class RefsDb : IDisposable
    {
        public readonly FMWork worker;
        public RefsDb(string name)
        {
            worker = new FMWork("tests", TestDb.NewNortalinDatabase(name));
            WebStatic.lang = new FMLang(worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            // компания 1, группа объектов 1, пользователь 1 (права «Оператор»), пользователь 2 (Admin_Server), объект 1 (FORT-DB)
            worker.Execute("INSERT INTO f_users_company (users_company_id,users_company_name,users_company_group,expiration_month) VALUES (1,'C1',1,0)");
            worker.Execute("INSERT INTO f_groups (group_id,parent_id,group_name) VALUES (1,0,'C1')");
            worker.Execute("INSERT INTO f_users_permissions VALUES (1,'op','',4,1)");
            worker.Execute("INSERT INTO f_users_groups (users_groups_id,users_company_id,users_groups_name,users_permissions_id) VALUES (1,1,'ops',1)");
            worker.Execute("INSERT INTO f_users (users_id,users_groups_id,users_name,users_ban,users_multilogin) VALUES (1,1,'op',0,0)");
            worker.Execute("INSERT INTO f_users_permissions VALUES (2,'adm','',1,1)");
            worker.Execute("INSERT INTO f_users_groups (users_groups_id,users_company_id,users_groups_name,users_permissions_id) VALUES (2,1,'adm',2)");
            worker.Execute("INSERT INTO f_users (users_id,users_groups_id,users_name,users_ban,users_multilogin) VALUES (2,2,'adm',0,0)");
            worker.Execute("INSERT INTO f_objects (object_id,group_id,object_name,imei,protocol_id,last_change,company_id) SELECT 1,1,'Obj1','1001',protocol_id,'2020-01-01',1 FROM f_protocols WHERE protocol_name='FORT-DB'");
        }
        public void Use() { fmReferenceBase.worker = worker; }
        public void Dispose() { worker.Dispose(); }
    }
    public class RefsDbReferences : RefsDb { public RefsDbReferences() : base("nt_refs_references") { } }

    public class ReferencesTests : IClassFixture<RefsDbReferences>
    {
        readonly FMWork worker;
        public ReferencesTests(RefsDbReferences db) { db.Use(); worker = db.worker; }

        [Fact] // Задача 5: водитель через fmReference.Create/Update/Delete, журнал действий, getNameByRFID
        public void Driver_CreateUpdateDelete()
        {
            fmDriver d = new fmDriver { Name = "Иванов", Company_id = 1, RFID = "12345" };
            Assert.Equal(WebStatic.lang.translate("PermissionsNotEnough", "ru-ru"), d.Create(1, "ru-ru"));
            string r = d.Create(0, "ru-ru");
            Assert.True(r.StartsWith("Ok - id:"), r);
            Assert.Equal("Иванов", fmDriver.getNameByRFID(worker, "12345", 1));
            Assert.Equal("777", fmDriver.getNameByRFID(worker, "777", 1));
            Assert.Equal(WebStatic.lang.translate("ErrorReferExists", "ru-ru"), new fmDriver { Name = "Иванов", Company_id = 1 }.Create(0, "ru-ru"));
            d.Name = "Петров";
            Assert.StartsWith("Ok - id:", d.Update(0, "ru-ru", false));
            Assert.Equal("Петров", new fmDriver(d.Uid).Name);
            Assert.StartsWith("Ok - id:", d.Delete(0, "ru-ru"));
            Assert.Equal("", fmDriver.getNameByID(worker, d.Uid));
            Assert.Equal("3", worker.SelectField("f_users_actions_log", "user_id", "user_id=0", NORTALIN.fmFunctionDB.Count));
        }

        [Fact] // Задача 5 и слип: назначение водителя на объект, фильтр по именам (likePattern), водитель на дату без RFID-датчика
        public void DriverObj_FilterAndDriverOnDate()
        {
            fmDriver d = new fmDriver { Name = "Сидоров", Company_id = 1 };
            Assert.True(d.Create(0, "ru-ru", false).StartsWith("Ok - id:"));
            DateTime when = new DateTime(2024, 5, 1, 6, 0, 0);
            Assert.StartsWith("Ok - id:", new fmDriverObj(d.Uid, 1, when).Create());
            var found = new System.Collections.Generic.List<fmDriverObj>(fmDriverObj.LoadFilteredByCompanyId(worker, 1, DateTime.MinValue, DateTime.MinValue, "bj1", "идор"));
            Assert.Single(found);
            Assert.Equal("Сидоров", found[0].NameDriver);
            FObject obj = new FObject(worker, 1, false, "ru-ru");
            obj.SetWorkReport();
            Assert.Equal(d.Uid, fmDriver.getDriverOnDate(worker, obj, when.AddHours(1), when.AddHours(2), out string rfid).Uid);
            Assert.Null(fmDriver.getDriverOnDate(worker, obj, when.AddHours(-2), when.AddHours(-1), out rfid));
        }
    }
}
