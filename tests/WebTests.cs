using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using NORTALIN.Base;
using NORTALIN.Web;
using Xunit;
using static NORTALIN.FMUsers;

namespace NORTALIN.Tests
{
    /// <summary>База веб-API: суперпользователь (SuperCompany) и компания "Comp" с администратором и обычным пользователем.</summary>
    public class WebFixture : IDisposable
    {
        public readonly string Dir;
        public readonly FMWork Worker;
        public ulong AdminId, CompId, CompAdminId, CompAdminGroupId, UserId, UserGroupId, Car1, Car2;
        public uint Taho;

        public WebFixture()
        {
            Dir = TestDb.NewNortalinDatabase("nt_web_main");
            Worker = new FMWork("tests", Dir);
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(Worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            AdminId = Id(WebStatic.CreateSuperUser(Worker, "admin", "pw"));
            CompId = Id(WebStatic.CreateCompany(Worker, new fmCompanyClass("Comp", "", 10, "", 0), AdminId));
            ulong pa = Id(WebStatic.CreatePermiss(Worker, AdminId, new fmPermissionsClass("PCA", "", fmPermisType.Admin_Company, CompId)));
            ulong ga = CompAdminGroupId = Id(WebStatic.CreateUsersGroup(Worker, AdminId, new fmGroupsUsersClass(CompId, "CompAdmins", "", pa)));
            CompAdminId = Id(WebStatic.CreateUser(Worker, AdminId, new fmUsersClass(ga, "cadmin", "pw", "", "", 0, new DateTime(), 1, "")));
            ulong pc = Id(WebStatic.CreatePermiss(Worker, AdminId, new fmPermissionsClass("PC", "", fmPermisType.Custom, CompId)));
            UserGroupId = Id(WebStatic.CreateUsersGroup(Worker, AdminId, new fmGroupsUsersClass(CompId, "Users", "", pc)));
            UserId = Id(WebStatic.CreateUser(Worker, AdminId, new fmUsersClass(UserGroupId, "user", "pw", "", "", 0, new DateTime(), 0, "")));
            // объекты: CreateObject упирается в лицензию (заглушка всегда отказывает), поэтому строки f_objects пишутся прямо
            Worker.Insert("f_protocols", new List<string> { "protocol_name", "protocol_type" }, new List<string> { "111 taho", "taho" });
            Taho = Convert.ToUInt32(Worker.SelectField("f_protocols", "protocol_id", "protocol_name=111 taho"));
            Car1 = Obj(Worker, "car1", 4, CompId, Taho);
            Car2 = Obj(Worker, "car2", 2, 1, Taho);
        }

        public static ulong Obj(FMWork w, string name, ulong group, ulong company, uint proto)
        {
            w.Insert("f_objects", new List<string> { "group_id", "object_name", "imei", "protocol_id", "last_change", "company_id" },
                new List<string> { group.ToString(), name, name, proto.ToString(), w.GetDateTime(DateTime.UtcNow), company.ToString() });
            return Convert.ToUInt64(w.SelectField("f_objects", "object_id", "object_name=" + name));
        }

        public static ulong Id(string ok)
        {
            Assert.StartsWith("Ok - id:", ok);
            return Convert.ToUInt64(ok.Split(':')[1]);
        }

        public void Dispose() { Worker.Dispose(); }
    }

    public class WebTests : IClassFixture<WebFixture>
    {
        readonly WebFixture f;
        readonly FMWork w;
        public WebTests(WebFixture fixture) { f = fixture; w = fixture.Worker; }

        [Fact] // Задача 2: вход (SessionCreate через checkUser), проверка и удаление сессии, список сессий
        public void Job2_SessionCreateCheckDelete()
        {
            Assert.Equal(WebStatic.lang.translate("ErrorLoginOrPassword", "en-us"), WebStatic.SessionCreate(w, "user", "bad", "en-us", 0, "127.0.0.1", "h"));
            string sid = WebStatic.SessionCreate(w, "user", "pw", "en-us", 0, "127.0.0.1", "h");
            Assert.True(Guid.TryParse(sid, out _), sid);
            fmSession s = WebStatic.SessionCheck(w, sid, 30);
            Assert.Equal(f.UserId, s.Id_user);
            Assert.Equal("Ok", WebStatic.SessionDelete(w, sid));
            Assert.Null(WebStatic.SessionCheck(w, sid, 30));
        }

        [Fact] // Ошибка из задачи 11: getOidsTahographs отдавал тахографы всех компаний, а не видимые группе пользователя
        public void Slip_OidsTahographsOnlyVisible()
        {
            Assert.Equal(new List<ulong> { f.Car1 }, WebStatic.getOidsTahographs(w, f.CompAdminGroupId));
        }

        [Fact] // Ошибка из задачи 11: getCommandMsgList(objects, from, MinValue) терял связь c.object_id=o.object_id
        public void Slip_CommandMsgListWithoutTo()
        {
            new fmCommandMsg(f.Car1, f.UserId, fmCmdType.Command, "slip", fmCmdChannel.SMS).Save(w);
            List<fmCommandMsg> list = WebStatic.getCommandMsgList(w, new List<ulong> { f.Car1 }, DateTime.MinValue, DateTime.MinValue);
            Assert.Single(list, m => m.Message == "slip");
            Assert.Single(list.FindAll(m => m.Message == "slip"), m => m.Object_name == "car1");
        }
    }
}
