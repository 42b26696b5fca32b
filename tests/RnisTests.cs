using System;
using System.Collections.Generic;
using System.IO;
using NORTALIN.RNIS;
using NORTALIN.Web;
using Xunit;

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

        [Fact] // Ошибка из задачи 11: getContractsByDistrict с балансодержателем терял отбор по муниципальному образованию
        public void Slip_ContractsByDistrictKeepsDistrict()
        {
            Assert.Single(WebStatic.getContractsByDistrict(w, 0, f.D2, f.O2, 3));
            Assert.Empty(WebStatic.getContractsByDistrict(w, 0, f.D1, f.O2, 3));
        }
    }
}
