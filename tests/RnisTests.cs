using System;
using System.Collections.Generic;
using System.IO;
using NORTALIN.RNIS;
using NORTALIN.Web;
using Xunit;
using OfficeOpenXml;
using NORTALIN.Base;
using System.Linq;
using NORTALIN.ReportStructure;
using static NORTALIN.FMUsers;

namespace NORTALIN.Tests
{
    /// <summary>База редакции РНИС (WebStatic.isRNIS): подсистемы, два муниципальных образования, по балансодержателю в каждом, по объекту у каждого.</summary>
    public class RnisFixture : IDisposable
    {
        public readonly FMWork Worker;
        public ulong AdminId, D1, D2, O1, O2, Car1, Car2;
        public static readonly DateTime Day = Fleet.Day.AddHours(8);

        public RnisFixture()
        {
            // The static flag stays on for the fixture's lifetime and is switched off in Dispose;
            // the subsystem names set next are found by sys_name "pass" and "school".
            WebStatic.isRNIS = true;
            WebStatic.rnisSubSystems = new Dictionary<string, string> { { "pass", "Пассажирские перевозки" }, { "school", "Школьные перевозки" } };
            string dir = TestDb.NewNortalinDatabase("nt_web_rnis");
            Worker = new FMWork("tests", dir);
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(Worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            // The super user "admin"/"pw" is the one the tests log in with.
            AdminId = UsersFixture.Id(WebStatic.CreateSuperUser(Worker, "admin", "pw"));
            D1 = new District { name = "D1" }.save(Worker, AdminId);
            D2 = new District { name = "D2" }.save(Worker, AdminId);
            O1 = new BalansOwner { name = "O1", district = District.load(Worker, D1, false) }.save(Worker, AdminId);
            O2 = new BalansOwner { name = "O2", district = District.load(Worker, D2, false) }.save(Worker, AdminId);
            // автобусы, как объекты парка (Fleet.CreateObject); bus1 едет 20 мин на север, две точки на 95 км/ч (08:10-08:12)
            Fleet.InitStatics(Worker);
            // The IMEI must match the one packed into the packets and the key given to Feed, or
            // the trip will not land on bus1.
            Car1 = Fleet.CreateObject(Worker, 2, "bus1", "356938035643811").oid;
            Car2 = Fleet.CreateObject(Worker, 2, "bus2", "356938035643812").oid;
            List<byte[]> trip = new List<byte[]>();
            // Eleven packets two minutes apart span 08:00–08:20, with latitude rising 0.5 arc
            // minute per step; 10 steps give 5 arc minutes, about 9.27 km. Steps 5 and 6 (08:10,
            // 08:12) are at 95 and the last at 0.
            for (int k = 0; k <= 10; k++)
                trip.Add(FortPacket.Packet(0x5D, FortPacket.ImeiBcd("356938035643811"), FortPacket.Gps(Day.AddMinutes(2 * k), 55 + k * 0.5 / 60, 37, k == 5 || k == 6 ? 95 : (k < 10 ? 27.8 : 0), 0, 9),
                    FortPacket.Inputs(0x40, 0), FortPacket.Counters(0, 0, 0, 0)));
            Fleet.Feed(Worker, new Dictionary<string, List<byte[]>> { { "356938035643811", trip } });
            // District and owner are written straight into f_objects after the trip is fed; the
            // delete refusals in the tests rely on these links.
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
            // The first entry, "Любая", does not come from the configured dictionary.
            Assert.Equal("Любая", all[0].name);
            SubSystem school = all.Find(x => x.sys_name == "school");
            Assert.Equal("Школьные перевозки", SubSystem.getSubsysName(w, school.uid));
            ulong p = UsersFixture.Id(WebStatic.CreatePermiss(w, f.AdminId, new fmPermissionsClass("RU", "", fmPermisType.RNIS_user, 1)));
            fmGroupsUsersClass g = new fmGroupsUsersClass(1, "SchoolUsers", "", p) { Subsystem_Id = school.uid };
            ulong gid = UsersFixture.Id(WebStatic.CreateUsersGroup(w, f.AdminId, g));
            UsersFixture.Id(WebStatic.CreateUser(w, f.AdminId, new fmUsersClass(gid, "teacher", "pw", "", "", 0, new DateTime(), 1, "")));
            // The upper-case "SCHOOL" still matches sys_name "school", so the check ignores case.
            Assert.True(SubSystem.allowLogin(w, gid, "SCHOOL"));
            Assert.False(SubSystem.allowLogin(w, gid, "pass"));
            // A refused login returns a message instead of a session Guid.
            Assert.Equal("Отсутствуют права доступа к указанной подсистеме", WebStatic.SessionCreate(w, "teacher", "pw", "ru-ru", 0, "127.0.0.1", "h", "pass"));
            Assert.True(Guid.TryParse(WebStatic.SessionCreate(w, "teacher", "pw", "ru-ru", 0, "127.0.0.1", "h", "school"), out _));
            Assert.True(Guid.TryParse(WebStatic.SessionCreate(w, "admin", "pw", "ru-ru", 0, "127.0.0.1", "h", "pass"), out _));
        }

        [Fact] // Задача 8: муниципальные образования и балансодержатели — сохранение с документом, правка, загрузка, отказы в удалении
        public void Job8_DistrictsAndOwners()
        {
            District d = new District { name = "D3" };
            // fileType 1 is read back below as "Договор"; an empty docDate must be accepted.
            d.files.Add(new fileDocument { fileName = "a.pdf", docName = "Договор 1", fileType = 1, docDate = "", docEndDate = "2030-01-01", fileSysPath = "/tmp/a.pdf" });
            ulong d3 = d.save(w, f.AdminId);
            d.name = "D3b";
            Assert.Equal("Ok", d.update(w, f.AdminId));
            // Loading with true also reads the attached documents, so exactly one is expected.
            District l = District.load(w, d3, true);
            Assert.Equal("D3b", l.name);
            Assert.Equal("Договор", Assert.Single(l.files).fileTypeString);

            BalansOwner o = new BalansOwner { name = "O3", inn = "7700", district = l };
            ulong o3 = o.save(w, f.AdminId);
            // The refusal text depends on what is assigned: D3 has owner O3, D1 has Car1 and O1
            // has Car1. O3 must therefore go before D3.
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
            // Deleting a district also removes its documents.
            Assert.Empty(fileDocument.loadByOwner(w, documentOwnerType.district, d3));
        }

        [Fact] // Задача 8: Excel — приложение балансодержателя (getExcelAddon) и заполнение шаблона (fillRNISRofmExcel.exportToExcel)
        public void Job8_Excel()
        {
            ExcelWorksheet addon = BalansOwner.getExcelAddon(w, f.O1, 0, true).Workbook.Worksheets["Приложение"];
            Assert.Equal("Балансовая стоимость оборудования, руб.", addon.Cells["G1"].Value);
            Assert.Equal("356938035643811", addon.Cells["E2"].Value);
            // O1 owns only bus1, so the addon has one data row and row 3 is empty.
            Assert.Null(addon.Cells["E3"].Value);

            string dir = Path.Combine(Path.GetTempPath(), "nt_web_rnis_xlsx");
            Directory.CreateDirectory(dir);
            string template = Path.Combine(dir, "t.xlsx"), file = Path.Combine(dir, "out.xlsx");
            // The output from an earlier run is removed first; File.Delete does not throw when the
            // file is absent.
            File.Delete(file);
            using (ExcelPackage t = new ExcelPackage()) { t.Workbook.Worksheets.Add("РОФМ"); t.SaveAs(new FileInfo(template)); }
            // Rows are split by '$' and cells by '|', filled from column D at row 4. The segment
            // "bad" has no '|' and leaves row 5 blank, and in "||x||" the third cell lands in F6.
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
            // Must be the date of the trip fed in the fixture, or no activity is found.
            DateTime day = new DateTime(2024, 3, 15);
            SubSystem.fillDayStatistics(w, day);
            Assert.Equal("2", w.SelectField("f_rnis_stat_subsys", "obj_count", "subsys_id=0 and stat_day=" + w.GetDateTime(day)));
            Assert.Equal("2", w.SelectField("f_rnis_stat_subsys", "obj_count", "subsys_id=1 and stat_day=" + w.GetDateTime(day)));
            // bus1 проехал 10 шагов по 0.5' (около 9.3 км); bus2 без данных (проходит порог rnisMinActivityDist=0)
            Assert.Equal(2, w.SelectList("f_rnis_stat", "oid", "stat_day=" + w.GetDateTime(day)).Count);
            SubSystemInfo info = SubSystemInfo.getInfo(w, day, day.AddDays(1), 1);
            Assert.Equal(2, info.work_objs);
            // About 9.27 km for 5 arc minutes of latitude.
            Assert.InRange(info.dist, 9, 9.5);
            Assert.Equal(0, info.alarm_count);
            Assert.Equal(1, info.obj_count);
        }

        [Fact] // Задача 10: отчёты РНИС по поездке bus1
        public void Job10_Reports()
        {
            fmSession sess = WebStatic.SessionCheck(w, WebStatic.SessionCreate(w, "admin", "pw", "ru-ru", 0, "127.0.0.1", "h", "pass"), 30);
            ObjectsManager om = new ObjectsManager(new BaseManager(w));
            om.SetWorkWeb("ru-ru");
            om.SetWorkReports();
            DateTime a = RnisFixture.Day, b = a.AddHours(1);
            // Tags become spaces so the regexes below can match text from adjacent cells with \s+.
            Func<Structure, string> text = r => System.Text.RegularExpressions.Regex.Replace(r.toHTMLString(false), "<[^>]*>", " ");
            var mon = new List<MonitoringReport.objectMonInfo> { MonitoringReport.getObjState(w, a, b, f.Car1, om, false, 90), MonitoringReport.getObjState(w, a, b, f.Car2, om, false, 90) };
            Assert.Equal(new[] { "D1", "D2" }, mon.Select(m => m.distr_name));
            // The same 9.27 km trip.
            Assert.InRange(mon[0].dist, 9.2, 9.4);
            Assert.Equal(1, mon[0].speed_alarm);
            Assert.Contains("Муниципальное образование: D2", text(MonitoringReport.getReport(w, a, b, mon, true, sess)));
            Assert.Contains("отсутствуют назначенные или выполненные маршруты", text(MonitoringRouteReport.getReport(w, a, b, MonitoringRouteReport.getObjState(w, a, b, f.Car1, om, true, 90), sess)));

            var econ = new List<EconomycReport.objectEconInfo> { EconomycReport.getObjState(w, a, b, f.Car1, om, sess, null), EconomycReport.getObjState(w, a, b, f.Car2, om, sess, null) };
            Assert.Contains("Средняя скорость", text(EconomycReport.getReport(w, a, b, econ, sess, true, null)));
            // 08:00 and 08:20 are the times of the first and last packet.
            Assert.Matches(@"O1\s+bus1\s.*\s1\s+08:00\s+08:20", text(WorkAnalyzeDetailReport.getReport(w, a, b, econ, sess)));
            Assert.Matches(@"O1\s+bus1\s.*\s0.3\s+0.3\s+9.3\s+27.8", text(WorkAnalyzeReport.getReport(w, a, b, econ, sess)));
            var dev = new List<UsingDevicesReport.objectState> { UsingDevicesReport.getObjState(w, f.Car1, sess, 1, new Structure(), om), UsingDevicesReport.getObjState(w, f.Car2, sess, 1, new Structure(), om) };
            Assert.Matches(@"bus1\s.*На связи.*bus2\s.*Нет данных", text(UsingDevicesReport.getReport(w, b, dev, true)));

            // Four minutes because the 95 points are at 08:10 and 08:12 and the period ends with
            // the next packet at 08:14.
            Assert.Matches(@"O1\s+08:10\s+08:14\s+00:04\s+95", text(SpeedAlarmDetailReport.getReport(w, a, b, f.Car1, sess, false, 90, new Structure(), om)));
            Assert.Matches(@"O1\s+1\s+00:04\s+95", text(SpeedAlarmOverviewReport.getReport(w, a, b, f.Car1, sess, false, 90, new Structure(), om)));
            Assert.Contains("9.3", text(NORTALIN.RNIS.NormalFuelReport.getReport(w, a, b, f.Car1, sess, new Structure(), om, "")));
        }

        [Fact] // Задача 10: объекты РНИС по списку (getObjectsByListId: балансодержатель, гос. и инвентарный номер)
        public void Job10_ObjectsByListId()
        {
            // Existing object-level properties of bus1 are removed first, so each key inserted
            // below is the only one.
            w.Delete("f_properties", "object_id=" + f.Car1 + " and sensor_id=0");
            w.Insert("f_properties", new List<string> { "key", "value", "object_id", "sensor_id" }, new List<string> { "state_number", "А001АА", f.Car1.ToString(), "0" });
            w.Insert("f_properties", new List<string> { "key", "value", "object_id", "sensor_id" }, new List<string> { "invent_code", "77", f.Car1.ToString(), "0" });
            RnisObject o = Assert.Single(WebStatic.getObjectsByListId(w, new List<ulong> { f.Car1, f.Car2 }, ""));
            Assert.Equal("O1", o.name_owner);
            Assert.Equal("А001АА", o.number);
            Assert.Equal("77", o.invent);
        }

        [Fact] // Ошибки из задач 11 и 15: getContractsByDistrict с балансодержателем терял отбор по муниципальному образованию
        // и выдавал документ муниципального образования с тем же uid договором балансодержателя
        public void Slip_ContractsByDistrictKeepsDistrict()
        {
            // The document has the district owner type but O2's uid, so the lookup by owner must
            // not return it as O2's contract.
            new fileDocument { fileName = "d.pdf", docName = "Документ МО", ownerType = documentOwnerType.district, ownerUid = f.O2, docDate = "", docEndDate = "", fileSysPath = "/tmp/d.pdf" }.save(w);
            // For D2 and O2 exactly one entry comes back, and its file_id is 0 rather than the id
            // of the document above.
            Assert.Equal(0UL, Assert.Single(WebStatic.getContractsByDistrict(w, 0, f.D2, f.O2, 3)).file_id);
            // O2 belongs to D2, so asking under D1 must return nothing: the district filter is
            // kept when an owner is given.
            Assert.Empty(WebStatic.getContractsByDistrict(w, 0, f.D1, f.O2, 3));
        }
    }
}
