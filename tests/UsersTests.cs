using System;
using System.Collections.Generic;
using System.IO;
using NORTALIN.Base;
using NORTALIN.Web;
using Xunit;
using static NORTALIN.FMUsers;

namespace NORTALIN.Tests
{
    /// <summary>База пользователей: суперпользователь (SuperCompany), компания "Comp" с администратором компании и пользователем Custom, видящим её корневую группу.</summary>
    public class UsersFixture : IDisposable
    {
        public readonly string Dir;
        public readonly FMWork Worker;
        public ulong AdminId, AdminGroupId, CompId, CompAdminId, CompAdminGroupId, UserId, UserGroupId, CustomPermId;

        public UsersFixture()
        {
            Dir = TestDb.NewNortalinDatabase("nt_usr_main");
            Worker = new FMWork("tests", Dir);
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(Worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            if (NORTALIN.Reference.fmReferenceBase.worker == null)
                NORTALIN.Reference.fmReferenceBase.worker = Worker;
            AdminId = Id(WebStatic.CreateSuperUser(Worker, "admin", "pw"));
            AdminGroupId = WebStatic.getUserGroupIdByUserId(Worker, AdminId, "");
            CompId = Id(WebStatic.CreateCompany(Worker, new fmCompanyClass("Comp", "", 10, "", 0), AdminId));
            ulong pa = WebStatic.SavePermiss(Worker, CompId, 0);
            CompAdminGroupId = Id(WebStatic.CreateUsersGroup(Worker, AdminId, new fmGroupsUsersClass(CompId, "CompAdmins", "", pa)));
            CompAdminId = Id(WebStatic.CreateUser(Worker, AdminId, new fmUsersClass(CompAdminGroupId, "cadmin", "pw", "", "", 0, new DateTime(), 1, "")));
            CustomPermId = Id(WebStatic.CreatePermiss(Worker, AdminId, new fmPermissionsClass("Viewers", "", fmPermisType.Custom, CompId)));
            UserGroupId = Id(WebStatic.CreateUsersGroup(Worker, AdminId, new fmGroupsUsersClass(CompId, "Users", "", CustomPermId)));
            WebStatic.CreateVis(Worker, new fmGroupsUsersVisibleClass(UserGroupId, WebStatic.getGroupIdCompany(Worker, CompId)));
            UserId = Id(WebStatic.CreateUser(Worker, AdminId, new fmUsersClass(UserGroupId, "user", "pw", "", "", 0, new DateTime(), 0, "")));
        }

        public static ulong Id(string ok)
        {
            Assert.StartsWith("Ok - id:", ok);
            return Convert.ToUInt64(ok.Split(':')[1]);
        }

        public void Dispose() { Worker.Dispose(); }
    }

    public class UsersTests : IClassFixture<UsersFixture>
    {
        readonly UsersFixture f;
        readonly FMWork w;
        public UsersTests(UsersFixture fixture) { f = fixture; w = fixture.Worker; }

        [Fact] // Задача 1: суперпользователь на пустой базе, компания с корневой группой, права, группа, пользователь (хэш пароля, мягкое удаление, CheckIP)
        public void Job1_CompanyPermissionGroupUser()
        {
            Assert.True(WebStatic.IsAdminServer(w, f.AdminGroupId));
            ulong root = WebStatic.getGroupIdCompany(w, f.CompId);
            Assert.True(WebStatic.IsGroupOfCompany(w, root));
            Assert.Equal("Comp", w.SelectField("f_groups", "group_name", "group_id=" + root, ""));

            ulong cid = UsersFixture.Id(WebStatic.CreateCompany(w, new fmCompanyClass("Job1", "d", 5, "", 0), f.AdminId));
            var comp = fmCompanyClass.Load(w, cid);
            comp.Name = "Job1b";
            Assert.Equal("Ok - id:" + cid, WebStatic.ChangeCompany(w, comp, f.AdminId));
            Assert.Equal("Job1b", w.SelectField("f_groups", "group_name", "group_id=" + comp.IdGroup, ""));

            ulong pid = UsersFixture.Id(WebStatic.CreatePermiss(w, f.AdminId, new fmPermissionsClass("Job1P", "", fmPermisType.Custom, cid)));
            WebStatic.CreateActions(w, new fmActionsClass(pid, 3));
            ulong gid = UsersFixture.Id(WebStatic.CreateUsersGroup(w, f.AdminId, new fmGroupsUsersClass(cid, "Job1G", "", pid)));
            var user = new fmUsersClass(gid, "job1", "secret", "", "", 0, new DateTime(), 0, "");
            user.allowedIPs.Add("10.0.0.1");
            ulong uid = UsersFixture.Id(WebStatic.CreateUser(w, f.AdminId, user));
            var loaded = fmUsersClass.Load(w, uid);
            Assert.NotEqual("secret", loaded.Pass);
            Assert.Equal(32, loaded.Pass.Length);
            Assert.True(loaded.CheckIP("10.0.0.1"));
            Assert.False(loaded.CheckIP("10.0.0.2"));

            Assert.Equal("Ok - id:" + uid, WebStatic.DeleteUser(w, f.AdminId, loaded, 0));
            var deleted = fmUsersClass.Load(w, uid);
            Assert.Equal("", deleted.Pass);
            Assert.Equal(cid.ToString(), deleted.Description);
            Assert.Equal("deleted_users", w.SelectField("f_users_groups", "users_groups_name", "users_groups_id=" + deleted.IdUsersGroup, ""));

            Assert.Equal("Ok", comp.AllowDeleteCompany(w, f.AdminId));
            Assert.Equal("Ok - id:" + cid, WebStatic.PreparedDeleteCompany(w, fmCompanyClass.Load(w, cid), f.AdminId, "en-us", 0));
            Assert.False(fmCompanyClass.IsCompanyExists(w, cid));
            Assert.Null(w.SelectField("f_groups", "group_id", "group_id=" + comp.IdGroup, ""));
            Assert.Null(w.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_id=" + pid, ""));
        }
        [Fact] // Задача 1, отказы: мало прав, имя занято, своя компания и последняя компания суперадминистраторов
        public void Job1_Refusals()
        {
            Assert.Equal("PermissionsNotEnough", WebStatic.CreateUser(w, f.UserId, new fmUsersClass(f.UserGroupId, "x1", "pw", "", "", 0, new DateTime(), 0, "")));
            Assert.Equal("PermissionsNotEnough", WebStatic.CreateCompany(w, new fmCompanyClass("X1", "", 1, "", 0), f.CompAdminId));
            Assert.Equal("ErrorUserExists", WebStatic.CreateUser(w, f.AdminId, new fmUsersClass(f.UserGroupId, "user", "pw", "", "", 0, new DateTime(), 0, "")));
            Assert.Equal("ErrorCompanyExists", WebStatic.CreateCompany(w, new fmCompanyClass("Comp", "", 1, "", 0), f.AdminId));
            Assert.Equal("ErrorGroupUserName", WebStatic.CreateUsersGroup(w, f.AdminId, new fmGroupsUsersClass(f.CompId, "deleted_users", "", f.CustomPermId)));
            Assert.Equal("ErrorUserDeletedYourself", WebStatic.DeleteUser(w, f.AdminId, fmUsersClass.Load(w, f.AdminId), 0));
            ulong superComp = WebStatic.getCompanyIdByUserId(w, f.AdminId);
            Assert.Equal("ErrorUserDeleteCompany", fmCompanyClass.Load(w, superComp).AllowDeleteCompany(w, f.AdminId));
            // Дилер из другой компании не может удалить единственную компанию суперадминистраторов
            ulong pd = WebStatic.SavePermiss(w, fmPermisType.Dealer, 0);
            ulong gd = UsersFixture.Id(WebStatic.CreateUsersGroup(w, f.AdminId, new fmGroupsUsersClass(f.CompId, "Dealers", "", pd)));
            ulong dealer = UsersFixture.Id(WebStatic.CreateUser(w, f.AdminId, new fmUsersClass(gd, "dealer", "pw", "", "", 0, new DateTime(), 0, "")));
            Assert.Equal("ErrorDeleteLastSuperCompany", fmCompanyClass.Load(w, superComp).AllowDeleteCompany(w, dealer));
        }

        [Fact] // Задача 1 (промах issue 9): Load(worker) прав, компании и пользователя читает столбцы таблиц CreateBaseTables
        public void Job1_LoadByInstance()
        {
            var p = new fmPermissionsClass { Uid = f.CustomPermId };
            Assert.Null(p.Load(w));
            Assert.Equal(fmPermisType.Custom, p.Type);

            var c = fmCompanyClass.Load(w, f.CompId);
            c.notifyTimezone = "Europe/Moscow"; c.Sms_Source = "900";
            Assert.Equal("Ok - id:" + f.CompId, WebStatic.ChangeCompany(w, c, f.AdminId));
            var c2 = new fmCompanyClass { Uid = f.CompId };
            Assert.Null(c2.Load(w));
            Assert.Equal("Europe/Moscow", c2.notifyTimezone);

            var u = fmUsersClass.Load(w, f.UserId);
            u.Email = "u@x"; u.Settings = "{\"a\":1}";
            Assert.Equal(1, u.Update(w, false));
            var u2 = new fmUsersClass { Uid = f.UserId };
            Assert.Null(u2.Load(w));
            Assert.Equal("u@x", u2.Email);
            Assert.Equal("{\"a\":1}", u2.Settings);
        }
    }
}
