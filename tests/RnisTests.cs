using System;
using System.Collections.Generic;
using System.IO;
using NORTALIN.RNIS;
using NORTALIN.Web;
using Xunit;
using OfficeOpenXml;
using NORTALIN.Base;
using static NORTALIN.FMUsers;

namespace NORTALIN.Tests
{
    /// <summary>База редакции РНИС (WebStatic.isRNIS): подсистемы, два муниципальных образования, по балансодержателю в каждом, по объекту у каждого.</summary>
    public class RnisFixture : IDisposable
    {
        public readonly FMWork Worker;
        public ulong AdminId, D1, D2, O1, O2, Car1, Car2;

        public RnisFixture()
        {
            WebStatic.isRNIS = true;
            WebStatic.rnisSubSystems = new Dictionary<string, string> { { "pass", "Пассажирские перевозки" }, { "school", "Школьные перевозки" } };
            string dir = TestDb.NewNortalinDatabase("nt_web_rnis");
            Worker = new FMWork("tests", dir);
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(Worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            AdminId = WebFixture.Id(WebStatic.CreateSuperUser(Worker, "admin", "pw"));
            D1 = new District { name = "D1" }.save(Worker, AdminId);
            D2 = new District { name = "D2" }.save(Worker, AdminId);
            O1 = new BalansOwner { name = "O1", district = District.load(Worker, D1, false) }.save(Worker, AdminId);
            O2 = new BalansOwner { name = "O2", district = District.load(Worker, D2, false) }.save(Worker, AdminId);
            Car1 = WebFixture.Obj(Worker, "bus1", 2, 1, 1);
            Car2 = WebFixture.Obj(Worker, "bus2", 2, 1, 1);
            Worker.UpdateWhere("f_objects", new List<string> { "distr_uid", "owner_uid" }, new List<string> { D1.ToString(), O1.ToString() }, "object_id=" + Car1);
            Worker.UpdateWhere("f_objects", new List<string> { "distr_uid", "owner_uid" }, new List<string> { D2.ToString(), O2.ToString() }, "object_id=" + Car2);
        }

        public void Dispose() { Worker.Dispose(); WebStatic.isRNIS = false; }
    }

    public class RnisTests : IClassFixture<RnisFixture>
    {
        readonly RnisFixture f;
        readonly FMWork w;
        public RnisTests(RnisFixture fixture) { f = fixture; w = fixture.Worker; }

        [Fact] // Задача 2 (РНИС): вход в подсистему — группа, привязанная к подсистеме, входит только в неё; SubSystem.getAll/allowLogin/getSubsysName
        public void Job2_Job9_SubsystemLogin()
        {
            List<SubSystem> all = SubSystem.getAll(w);
            Assert.Equal("Любая", all[0].name);
            SubSystem school = all.Find(x => x.sys_name == "school");
            Assert.Equal("Школьные перевозки", SubSystem.getSubsysName(w, school.uid));
            ulong p = WebFixture.Id(WebStatic.CreatePermiss(w, f.AdminId, new fmPermissionsClass("RU", "", fmPermisType.RNIS_user, 1)));
            fmGroupsUsersClass g = new fmGroupsUsersClass(1, "SchoolUsers", "", p) { Subsystem_Id = school.uid };
            ulong gid = WebFixture.Id(WebStatic.CreateUsersGroup(w, f.AdminId, g));
            WebFixture.Id(WebStatic.CreateUser(w, f.AdminId, new fmUsersClass(gid, "teacher", "pw", "", "", 0, new DateTime(), 1, "")));
            Assert.True(SubSystem.allowLogin(w, gid, "SCHOOL"));
            Assert.False(SubSystem.allowLogin(w, gid, "pass"));
            Assert.Equal("Отсутствуют права доступа к указанной подсистеме", WebStatic.SessionCreate(w, "teacher", "pw", "ru-ru", 0, "127.0.0.1", "h", "pass"));
            Assert.True(Guid.TryParse(WebStatic.SessionCreate(w, "teacher", "pw", "ru-ru", 0, "127.0.0.1", "h", "school"), out _));
            Assert.True(Guid.TryParse(WebStatic.SessionCreate(w, "admin", "pw", "ru-ru", 0, "127.0.0.1", "h", "pass"), out _));
        }

        [Fact] // Задача 8: муниципальные образования и балансодержатели — сохранение с документом, правка, загрузка, отказы в удалении
        public void Job8_DistrictsAndOwners()
        {
            District d = new District { name = "D3" };
            d.files.Add(new fileDocument { fileName = "a.pdf", docName = "Договор 1", fileType = 1, docDate = "", docEndDate = "2030-01-01", fileSysPath = "/tmp/a.pdf" });
            ulong d3 = d.save(w, f.AdminId);
            d.name = "D3b";
            Assert.Equal("Ok", d.update(w, f.AdminId));
            District l = District.load(w, d3, true);
            Assert.Equal("D3b", l.name);
            Assert.Equal("Договор", Assert.Single(l.files).fileTypeString);

            BalansOwner o = new BalansOwner { name = "O3", inn = "7700", district = l };
            ulong o3 = o.save(w, f.AdminId);
            Assert.StartsWith("Удаление невозможно! Муниципальному образованию назначены Балансодержатели", District.delete(w, d3, f.AdminId, "D3b"));
            Assert.StartsWith("Удаление невозможно! Муниципальному образованию назначены ТС", District.delete(w, f.D1, f.AdminId, "D1"));
            Assert.StartsWith("Удаление невозможно! Балансодержателю назначены ТС", BalansOwner.delete(w, f.O1, f.AdminId, "O1"));
            o.phone = "123";
            Assert.Equal("Ok", o.update(w, f.AdminId));
            Assert.Equal("123", BalansOwner.load(w, o3, false).phone);
            Assert.Equal(new[] { "O3" }, BalansOwner.loadByDistrict(w, false, d3).ConvertAll(x => x.name));
            Assert.Equal("Ok", BalansOwner.delete(w, o3, f.AdminId, "O3"));
            Assert.Equal("Ok", District.delete(w, d3, f.AdminId, "D3b"));
            Assert.Null(District.load(w, d3, false));
            Assert.Empty(fileDocument.loadByOwner(w, documentOwnerType.district, d3));
        }

        [Fact] // Задача 8: Excel — приложение балансодержателя (getExcelAddon) и заполнение шаблона (fillRNISRofmExcel.exportToExcel)
        public void Job8_Excel()
        {
            ExcelWorksheet addon = BalansOwner.getExcelAddon(w, f.O1, 0, true).Workbook.Worksheets["Приложение"];
            Assert.Equal("Балансовая стоимость оборудования, руб.", addon.Cells["G1"].Value);
            Assert.Equal("bus1", addon.Cells["E2"].Value);
            Assert.Null(addon.Cells["E3"].Value);

            string dir = Path.Combine(Path.GetTempPath(), "nt_web_rnis_xlsx");
            Directory.CreateDirectory(dir);
            string template = Path.Combine(dir, "t.xlsx"), file = Path.Combine(dir, "out.xlsx");
            File.Delete(file);
            using (ExcelPackage t = new ExcelPackage()) { t.Workbook.Worksheets.Add("РОФМ"); t.SaveAs(new FileInfo(template)); }
            using (ExcelPackage p = fillRNISRofmExcel.exportToExcel("1|2|3|4|5$bad$||x||", template, file, w))
            {
                ExcelWorksheet ws = p.Workbook.Worksheets[1];
                Assert.Equal("1", ws.Cells["D4"].Value);
                Assert.Equal("5", ws.Cells["H4"].Value);
                Assert.Null(ws.Cells["D5"].Value);
                Assert.Equal("x", ws.Cells["F6"].Value);
                Assert.Null(ws.Cells["D6"].Value);
            }
        }

        [Fact] // Задача 9: дневная статистика РНИС (fillDayStatistics -> f_rnis_stat_subsys) и SubSystemInfo.getInfo
        public void Job9_DayStatistics()
        {
            DateTime day = new DateTime(2024, 3, 15);
            SubSystem.fillDayStatistics(w, day);
            Assert.Equal("2", w.SelectField("f_rnis_stat_subsys", "obj_count", "subsys_id=0 and stat_day=" + w.GetDateTime(day)));
            Assert.Equal("2", w.SelectField("f_rnis_stat_subsys", "obj_count", "subsys_id=1 and stat_day=" + w.GetDateTime(day)));
            w.Insert("f_rnis_stat", new List<string> { "stat_day", "subsys_id", "oid", "alarm_count", "speed_count", "dist" }, new List<string> { w.GetDateTime(day), "1", f.Car1.ToString(), "2", "3", "10.5" });
            w.Insert("f_rnis_stat", new List<string> { "stat_day", "subsys_id", "oid", "alarm_count", "speed_count", "dist" }, new List<string> { w.GetDateTime(day), "1", f.Car2.ToString(), "1", "0", "4.5" });
            SubSystemInfo info = SubSystemInfo.getInfo(w, day, day.AddDays(1), 1);
            Assert.Equal(3, info.alarm_count);
            Assert.Equal(3, info.speed_count);
            Assert.Equal(15, info.dist);
            Assert.Equal(2, info.work_objs);
            Assert.Equal(1, info.obj_count);
        }

        [Fact] // Ошибка из задачи 11: getContractsByDistrict с балансодержателем терял отбор по муниципальному образованию
        public void Slip_ContractsByDistrictKeepsDistrict()
        {
            Assert.Single(WebStatic.getContractsByDistrict(w, 0, f.D2, f.O2, 3));
            Assert.Empty(WebStatic.getContractsByDistrict(w, 0, f.D1, f.O2, 3));
        }
    }
}
