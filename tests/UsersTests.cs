/*
 * xUnit tests of user, company, permission, visibility and session handling against a freshly
 * created database. UsersFixture builds that database once per test class and seeds it with a
 * super user, the "Comp" company, a company-admin group and user, a custom permission, and a user
 * group that can see the company's root group, plus its user. Tests then go through WebStatic, the
 * fm*Class load and save methods, UsersManager and fmSession, and most create calls return a
 * string of the form "Ok - id:N" that Id turns into a number. All tests add rows to this one
 * shared database in no fixed order, so each test gives its new companies, groups, users and
 * objects names no other test uses.
 */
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
        /// <summary>
        /// Filled once by the constructor and only read by the tests afterwards.
        /// </summary>
        public ulong AdminId, AdminGroupId, CompId, CompAdminId, CompAdminGroupId, UserId, UserGroupId, CustomPermId;

        public UsersFixture()
        {
            // Each fixture instance gets its own new database directory, and one FMWork is opened
            // on it.
            Dir = TestDb.NewNortalinDatabase("nt_usr_main");
            Worker = new FMWork("tests", Dir);
            // WebStatic.lang and the reference worker are static and are set only when still null,
            // so whichever fixture runs first keeps them for the whole process.
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(Worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            if (NORTALIN.Reference.fmReferenceBase.worker == null)
                NORTALIN.Reference.fmReferenceBase.worker = Worker;
            // The super user has to exist first because every later create call passes AdminId as
            // the acting user.
            AdminId = Id(WebStatic.CreateSuperUser(Worker, "admin", "pw"));
            AdminGroupId = WebStatic.getUserGroupIdByUserId(Worker, AdminId, "");
            CompId = Id(WebStatic.CreateCompany(Worker, new fmCompanyClass("Comp", "", 10, "", 0), AdminId));
            // SavePermiss returns the permission id as a number, so it is used directly without
            // Id.
            ulong pa = WebStatic.SavePermiss(Worker, CompId, 0);
            CompAdminGroupId = Id(WebStatic.CreateUsersGroup(Worker, AdminId, new fmGroupsUsersClass(CompId, "CompAdmins", "", pa)));
            CompAdminId = Id(WebStatic.CreateUser(Worker, AdminId, new fmUsersClass(CompAdminGroupId, "cadmin", "pw", "", "", 0, new DateTime(), 1, "")));
            // The custom permission starts with no actions, which is why users of this group are
            // refused admin operations in Job1_Refusals.
            CustomPermId = Id(WebStatic.CreatePermiss(Worker, AdminId, new fmPermissionsClass("Viewers", "", fmPermisType.Custom, CompId)));
            UserGroupId = Id(WebStatic.CreateUsersGroup(Worker, AdminId, new fmGroupsUsersClass(CompId, "Users", "", CustomPermId)));
            // Gives the user group visibility of the company's root group; the Job2 visibility
            // checks for that group depend on it.
            WebStatic.CreateVis(Worker, new fmGroupsUsersVisibleClass(UserGroupId, WebStatic.getGroupIdCompany(Worker, CompId)));
            UserId = Id(WebStatic.CreateUser(Worker, AdminId, new fmUsersClass(UserGroupId, "user", "pw", "", "", 0, new DateTime(), 0, "")));
        }

        /// <summary>
        /// Asserting the prefix makes a refusal string fail the test with its text shown, instead
        /// of a parse error. Example: "Ok - id:42" splits on ':' into "Ok - id" and "42", giving
        /// 42.
        /// </summary>
        public static ulong Id(string ok)
        {
            Assert.StartsWith("Ok - id:", ok);
            return Convert.ToUInt64(ok.Split(':')[1]);
        }

        /// <summary>
        /// Only the worker is released; the database directory is left in place.
        /// </summary>
        public void Dispose() { Worker.Dispose(); }
    }

    public class UsersTests : IClassFixture<UsersFixture>
    {
        readonly UsersFixture f;
        readonly FMWork w;
        /// <summary>
        /// w is a shortcut to the fixture's worker, used by every call below.
        /// </summary>
        public UsersTests(UsersFixture fixture) { f = fixture; w = fixture.Worker; }

        [Fact] // Задача 1: суперпользователь на пустой базе, компания с корневой группой, права, группа, пользователь (хэш пароля, мягкое удаление, CheckIP)
        public void Job1_CompanyPermissionGroupUser()
        {
            Assert.True(WebStatic.IsAdminServer(w, f.AdminGroupId));
            ulong root = WebStatic.getGroupIdCompany(w, f.CompId);
            Assert.True(WebStatic.IsGroupOfCompany(w, root));
            // The company's root group carries the company name, so creating a company also
            // creates that group.
            Assert.Equal("Comp", w.SelectField("f_groups", "group_name", "group_id=" + root, ""));

            ulong cid = UsersFixture.Id(WebStatic.CreateCompany(w, new fmCompanyClass("Job1", "d", 5, "", 0), f.AdminId));
            var comp = fmCompanyClass.Load(w, cid);
            comp.Name = "Job1b";
            Assert.Equal("Ok - id:" + cid, WebStatic.ChangeCompany(w, comp, f.AdminId));
            // Renaming the company through ChangeCompany also renames its root group.
            Assert.Equal("Job1b", w.SelectField("f_groups", "group_name", "group_id=" + comp.IdGroup, ""));

            ulong pid = UsersFixture.Id(WebStatic.CreatePermiss(w, f.AdminId, new fmPermissionsClass("Job1P", "", fmPermisType.Custom, cid)));
            // Action 3 is attached to the permission before a group is made from it.
            WebStatic.CreateActions(w, new fmActionsClass(pid, 3));
            ulong gid = UsersFixture.Id(WebStatic.CreateUsersGroup(w, f.AdminId, new fmGroupsUsersClass(cid, "Job1G", "", pid)));
            var user = new fmUsersClass(gid, "job1", "secret", "", "", 0, new DateTime(), 0, "");
            user.allowedIPs.Add("10.0.0.1");
            ulong uid = UsersFixture.Id(WebStatic.CreateUser(w, f.AdminId, user));
            var loaded = fmUsersClass.Load(w, uid);
            Assert.NotEqual("secret", loaded.Pass);
            // The password is stored as a 32-character hash, never as the plain text.
            Assert.Equal(32, loaded.Pass.Length);
            Assert.True(loaded.CheckIP("10.0.0.1"));
            Assert.False(loaded.CheckIP("10.0.0.2"));
            string hash = loaded.Pass;
            // ChangeUser is given the current stored hash along with the new password "other", and
            // the stored hash must change afterwards.
            Assert.Equal("Ok - id:" + uid, WebStatic.ChangeUser(w, f.AdminId, loaded, hash, "other"));
            Assert.NotEqual(hash, fmUsersClass.Load(w, uid).Pass);

            // Deletion is soft: the user row can still be loaded, but its password is emptied, its
            // description holds the company id and it is moved into the deleted_users group.
            Assert.Equal("Ok - id:" + uid, WebStatic.DeleteUser(w, f.AdminId, loaded, 0));
            var deleted = fmUsersClass.Load(w, uid);
            Assert.Equal("", deleted.Pass);
            Assert.Equal(cid.ToString(), deleted.Description);
            Assert.Equal("deleted_users", w.SelectField("f_users_groups", "users_groups_name", "users_groups_id=" + deleted.IdUsersGroup, ""));

            // An object placed in a new group under the company's root group lets the company
            // delete be checked for removing objects as well.
            ulong oid = Obj("job1o", UsersFixture.Id(WebStatic.CreateGroup(w, f.AdminId, "Job1Cars", comp.IdGroup)), cid);
            Assert.Equal("Ok", comp.AllowDeleteCompany(w, f.AdminId));
            // After AllowDeleteCompany returns "Ok", PreparedDeleteCompany removes the company,
            // its root group, its permission and the object. SelectField returns null for each
            // missing row.
            Assert.Equal("Ok - id:" + cid, WebStatic.PreparedDeleteCompany(w, fmCompanyClass.Load(w, cid), f.AdminId, "en-us", 0));
            Assert.False(fmCompanyClass.IsCompanyExists(w, cid));
            Assert.Null(w.SelectField("f_groups", "group_id", "group_id=" + comp.IdGroup, ""));
            Assert.Null(w.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_id=" + pid, ""));
            Assert.Null(w.SelectField("f_objects", "object_id", "object_id=" + oid, ""));
        }
        [Fact] // Задача 1, отказы: мало прав, имя занято, своя компания и последняя компания суперадминистраторов
        public void Job1_Refusals()
        {
            // Each refusal comes back as a code string instead of an id: a plain user and a
            // company admin lack rights, and a duplicate login or company name is rejected. The
            // name deleted_users is reserved for the soft-delete group.
            Assert.Equal("PermissionsNotEnough", WebStatic.CreateUser(w, f.UserId, new fmUsersClass(f.UserGroupId, "x1", "pw", "", "", 0, new DateTime(), 0, "")));
            Assert.Equal("PermissionsNotEnough", WebStatic.CreateCompany(w, new fmCompanyClass("X1", "", 1, "", 0), f.CompAdminId));
            Assert.Equal("ErrorUserExists", WebStatic.CreateUser(w, f.AdminId, new fmUsersClass(f.UserGroupId, "user", "pw", "", "", 0, new DateTime(), 0, "")));
            Assert.Equal("ErrorCompanyExists", WebStatic.CreateCompany(w, new fmCompanyClass("Comp", "", 1, "", 0), f.AdminId));
            Assert.Equal("ErrorGroupUserName", WebStatic.CreateUsersGroup(w, f.AdminId, new fmGroupsUsersClass(f.CompId, "deleted_users", "", f.CustomPermId)));
            // Users cannot delete themselves, and a company admin gets ErrorUserDeleteOnce when
            // trying to delete the super user.
            Assert.Equal("ErrorUserDeletedYourself", WebStatic.DeleteUser(w, f.AdminId, fmUsersClass.Load(w, f.AdminId), 0));
            Assert.Equal("ErrorUserDeleteOnce", WebStatic.DeleteUser(w, f.CompAdminId, fmUsersClass.Load(w, f.AdminId), 0));
            ulong superComp = WebStatic.getCompanyIdByUserId(w, f.AdminId);
            // The super user's own company cannot be deleted by its administrator.
            Assert.Equal("ErrorUserDeleteCompany", fmCompanyClass.Load(w, superComp).AllowDeleteCompany(w, f.AdminId));
            // Дилер из другой компании не может удалить единственную компанию суперадминистраторов
            ulong pd = WebStatic.SavePermiss(w, fmPermisType.Dealer, 0);
            // Group and login names here stay unique across the shared database; Job2 uses
            // "Job2Dealers" for its dealer group.
            ulong gd = UsersFixture.Id(WebStatic.CreateUsersGroup(w, f.AdminId, new fmGroupsUsersClass(f.CompId, "Dealers", "", pd)));
            ulong dealer = UsersFixture.Id(WebStatic.CreateUser(w, f.AdminId, new fmUsersClass(gd, "dealer", "pw", "", "", 0, new DateTime(), 0, "")));
            Assert.Equal("ErrorDeleteLastSuperCompany", fmCompanyClass.Load(w, superComp).AllowDeleteCompany(w, dealer));
        }

        [Fact] // Задача 1 (промах issue 9): Load(worker) прав, компании и пользователя читает столбцы таблиц CreateBaseTables
        public void Job1_LoadByInstance()
        {
            var p = new fmPermissionsClass { Uid = f.CustomPermId };
            // Instance Load returns null on success and fills the object's fields from the row
            // with the given Uid.
            Assert.Null(p.Load(w));
            Assert.Equal(fmPermisType.Custom, p.Type);

            var c = fmCompanyClass.Load(w, f.CompId);
            // Both fields must survive ChangeCompany and be read back by a fresh instance's Load.
            c.notifyTimezone = "Europe/Moscow"; c.Sms_Source = "900";
            Assert.Equal("Ok - id:" + f.CompId, WebStatic.ChangeCompany(w, c, f.AdminId));
            var c2 = new fmCompanyClass { Uid = f.CompId };
            Assert.Null(c2.Load(w));
            Assert.Equal("Europe/Moscow", c2.notifyTimezone);
            Assert.Equal("900", c2.Sms_Source);

            var u = fmUsersClass.Load(w, f.UserId);
            u.Email = "u@x"; u.Settings = "{\"a\":1}"; u.allowedIPs.Add("10.0.0.1");
            // Update(w, false) is expected to return 1 here.
            Assert.Equal(1, u.Update(w, false));
            var u2 = new fmUsersClass { Uid = f.UserId };
            Assert.Null(u2.Load(w));
            Assert.Equal("u@x", u2.Email);
            Assert.Equal("{\"a\":1}", u2.Settings);
            // A later Update after Load must keep the allowed-IP list rather than clearing it.
            Assert.Equal(new List<string> { "10.0.0.1" }, u2.allowedIPs); // Update после Load не стирает ограничение по IP
        }
        /// <summary>
        /// Inserts an object row directly, with imei equal to the name and protocol_id 1, then
        /// finds its id by name. The name must therefore be unique in f_objects.
        /// </summary>
        ulong Obj(string name, ulong group, ulong company)
        {
            w.Insert("f_objects", new List<string> { "group_id", "object_name", "imei", "protocol_id", "last_change", "company_id" },
                new List<string> { group.ToString(), name, name, "1", w.GetDateTime(DateTime.UtcNow), company.ToString() }, "");
            return Convert.ToUInt64(w.SelectField("f_objects", "object_id", "object_name=" + name, ""));
        }

        [Fact] // Задача 2: видимые объекты и группы, видимость объекта и компании, админ сервера
        public void Job2_Visibility()
        {
            ulong superComp = WebStatic.getCompanyIdByUserId(w, f.AdminId);
            ulong root = WebStatic.getGroupIdCompany(w, f.CompId);
            ulong sub = UsersFixture.Id(WebStatic.CreateGroup(w, f.AdminId, "Job2Sub", root));
            ulong mine = Obj("job2a", sub, f.CompId);
            ulong other = Obj("job2b", WebStatic.getGroupIdCompany(w, superComp), superComp);

            // The super user's group sees objects of every company, including those of the super
            // company.
            Assert.Contains(other, WebStatic.getVisibleObjects(w, f.AdminGroupId));
            // The company-admin group and the plain user group must behave alike: they see their
            // company's object in a subgroup, but nothing of the super company, and neither is
            // server admin.
            foreach (ulong g in new[] { f.CompAdminGroupId, f.UserGroupId })
            {
                List<ulong> vis = WebStatic.getVisibleObjects(w, g);
                Assert.Contains(mine, vis);
                Assert.DoesNotContain(other, vis);
                Assert.True(WebStatic.IsVisibleObject(w, g, mine));
                Assert.False(WebStatic.IsVisibleObject(w, g, other));
                Assert.True(WebStatic.IsVisibleCompany(w, g, f.CompId));
                Assert.False(WebStatic.IsVisibleCompany(w, g, superComp));
                Assert.False(WebStatic.IsAdminServer(w, g));
            }
            List<Fgroup> groups = WebStatic.getVisibleGroups(w, f.UserGroupId);
            // Visibility of the root group extends to subgroups created under it later, such as
            // Job2Sub.
            Assert.Contains(groups, g => g.group_id == sub);
            Assert.DoesNotContain(groups, g => g.group_id == WebStatic.getGroupIdCompany(w, superComp));
            Assert.True(WebStatic.IsVisibleObject(w, f.AdminGroupId, mine));
            Assert.True(WebStatic.IsVisibleObject(w, f.CompAdminGroupId, Obj("job2c", root, f.CompId))); //в корневой группе компании
        }

        /// <summary>
        /// Creates a user group in "Comp" with the given permission and returns its id.
        /// </summary>
        ulong Group(string name, ulong permiss) => UsersFixture.Id(WebStatic.CreateUsersGroup(w, f.AdminId, new fmGroupsUsersClass(f.CompId, name, "", permiss)));

        [Fact] // Задача 2: права на правку по типу прав (Custom по действиям 1/2/3, Admin_Company, Dealer, Operator, RNIS)
        public void Job2_EditRightsByPermissionType()
        {
            ulong p = UsersFixture.Id(WebStatic.CreatePermiss(w, f.AdminId, new fmPermissionsClass("Job2P", "", fmPermisType.Custom, f.CompId)));
            ulong g = Group("Job2G", p);
            // A custom permission with no actions grants neither object-tree editing nor admin
            // access.
            Assert.False(WebStatic.IsEditTreeObj(w, g));
            Assert.False(WebStatic.IsAccessAdmin(w, g));
            // Action 2 enables editing tree objects but not tree groups; action 3, added next,
            // enables admin access.
            WebStatic.CreateActions(w, new fmActionsClass(p, 2));
            Assert.True(WebStatic.IsEditTreeObj(w, g));
            Assert.False(WebStatic.IsEditTreeGrp(w, g));
            WebStatic.CreateActions(w, new fmActionsClass(p, 3));
            Assert.True(WebStatic.IsAccessAdmin(w, g));

            // A company admin may edit objects but not companies, while a dealer may edit
            // companies.
            Assert.True(WebStatic.IsEditTreeObj(w, f.CompAdminGroupId));
            Assert.False(WebStatic.IsEditCompany(w, f.CompAdminGroupId));
            Assert.True(WebStatic.IsEditCompany(w, Group("Job2Dealers", WebStatic.SavePermiss(w, fmPermisType.Dealer, 0))));
            ulong op = Group("Job2Operators", WebStatic.SavePermiss(w, fmPermisType.Operator, 0));
            // Operators may edit neither geozones nor references. RNIS users may edit references
            // but not the group tree.
            Assert.False(WebStatic.IsEditGeozone(w, op));
            Assert.False(WebStatic.IsEditReferences(w, op));
            ulong rnis = Group("Job2Rnis", WebStatic.SavePermiss(w, fmPermisType.RNIS_user, 0));
            Assert.False(WebStatic.IsEditTreeGrp(w, rnis));
            Assert.True(WebStatic.IsEditReferences(w, rnis));
        }

        [Fact] // Задача 2a: UsersManager — загрузка таблиц, геттеры, создание через него, настройки пользователя, активные пользователи
        public void Job2a_UsersManager()
        {
            // UsersManager reads the tables from the directory when it is built. Rows written
            // through w later are not assumed to be seen; creations below go through um itself.
            var um = new UsersManager(f.Dir);
            Assert.Equal("user", um.getUser(f.UserId).Name);
            Assert.Equal("Comp", um.getCompany(f.CompId).Name);
            Assert.True(um.IsAdminServer(f.AdminId));
            Assert.True(um.IsAdminCompany(f.CompAdminId));
            Assert.Equal(fmPermisType.Custom, um.getPermissionTypeByUser(f.UserId));
            Assert.Equal(new[] { f.CompId }, um.getCompanyList(f.UserId).ConvertAll(c => c.Uid));
            Assert.Contains(um.getUsersList(f.CompAdminId, false), u => u.Uid == f.UserId);

            // The BaseManager's Id_User is the acting user for the company calls made through um.
            var bm = new BaseManager(w, um) { Id_User = f.AdminId };
            ulong cid = UsersFixture.Id(um.CreateCompany(bm, new fmCompanyClass("Job2a", "", 3, "", 0)));
            // On a duplicate name UsersManager returns a localized message instead of the
            // ErrorCompanyExists code that WebStatic returns.
            Assert.Equal("Компания с таким названием уже существует", um.CreateCompany(bm, new fmCompanyClass("Job2a", "", 3, "", 0)));
            ulong uid = UsersFixture.Id(um.CreateUser(f.AdminId, new fmUsersClass(f.UserGroupId, "job2a", "pw", "", "", 0, new DateTime(), 0, "")));
            // checkUser answers "Ok:" + id, a different format from "Ok - id:". This proves a
            // password stored by UsersManager is accepted at WebStatic login.
            Assert.Equal("Ok:" + uid, WebStatic.checkUser(w, "job2a", "pw", "en-us")); //пароль UsersManager принимает вход WebStatic
            Assert.Equal("Ok - id:" + uid, um.DeleteUser(f.AdminId, um.getUser(uid)));
            // The true flag lists deleted users, and the deleted one stays within its company's
            // list.
            Assert.Contains(um.getUsersList(f.CompAdminId, true), u => u.Uid == uid); // удалённый — в списке удалённых своей компании
            var list = new List<fmPermissionsClass>();
            // The same list instance is passed to CreatePermiss and later to DeletePermiss.
            ulong pid = UsersFixture.Id(um.CreatePermiss(f.AdminId, new fmPermissionsClass("Job2aUM", "", fmPermisType.Custom, cid), list));
            ulong gid = UsersFixture.Id(um.CreateUsersGroup(f.AdminId, new fmGroupsUsersClass(cid, "Job2aUM", "", pid)));
            // Deletion runs in reverse order of creation: group, then permission, then company.
            Assert.Equal("Ok - id:" + gid, um.DeleteUsersGroup(f.AdminId, um.getGroup(gid)));
            Assert.Equal("Ok - id:" + pid, um.DeletePermiss(f.AdminId, um.getPermission(pid), list));
            Assert.Equal("Ok - id:" + cid, um.DeleteCompany(bm, um.getCompany(cid)));

            // The tzid setting is written to its own column, and the email is kept in the stored
            // settings JSON.
            Assert.Equal("Ok", UsersManager.SaveUserSettings(w, f.UserId, "{\"tzid\":\"Europe/Moscow\",\"email\":\"u@x\"}", "none"));
            Assert.Equal("Europe/Moscow", w.SelectField("f_users", "tzid", "users_id=" + f.UserId, ""));
            Assert.Contains("\"email\":\"u@x\"", UsersManager.GetUserSettings(w, f.UserId));

            var session = Session();
            session["login"] = "user";
            // The active user is registered under the key "BM1", and removing that same key brings
            // the count back to 0.
            um.AddActiveUser(session, "BM1", "127.0.0.1");
            Assert.Equal(1, um.GetCountActiveUsers());
            Assert.Single(um.getActiveUsersList(f.CompAdminId));
            Assert.False(um.KickUserLogin(session, "user"));
            um.RemoveActiveUser("BM1");
            Assert.Equal(0, um.GetCountActiveUsers());
        }

        [Fact] // Задача 2a: UsersManager.CreateSuperUser на пустой базе (SuperCompany, права Admin_Server, SuperGroup, пользователь)
        public void Job2a_CreateSuperUserOnEmptyDatabase()
        {
            // A separate empty database, so CreateSuperUser starts with no users or companies at
            // all; the using block disposes the worker at the end.
            string dir = TestDb.NewNortalinDatabase("nt_usr_um");
            using (FMWork worker = new FMWork("tests", dir))
            {
                ulong id = UsersFixture.Id(UsersManager.CreateSuperUser(new BaseManager(worker), "root", "pw"));
                var um = new UsersManager(dir);
                Assert.True(um.IsAdminServer(id));
                // The chain from user to group to company must end at the company named
                // SuperCompany.
                Assert.Equal("SuperCompany", um.getCompany(um.getGroup(um.getUser(id).IdUsersGroup).IdCompany).Name);
            }
        }

        [Fact] // Задача 4: веб-сессия fmSession — Save/Parse/Delete, видимые объекты, местное и UTC время
        public void Job4_Session()
        {
            // Both Time_zone (5) and timeZoneId are set, so the time checks below can show which
            // one wins.
            var s = new fmSession { Id_session = Guid.NewGuid().ToString(), Login = "user", Id_user = f.UserId, Id_group_user = f.UserGroupId,
                Time_conn = DateTime.UtcNow, Time_request = DateTime.UtcNow, Lang = "en-us", Time_zone = 5, timeZoneId = "Europe/Moscow", Host_IP = "127.0.0.1" };
            // The permission type is set before Save so that it is stored with the row.
            s.SetPemissType(fmPermisType.Custom);
            Assert.Equal("Ok", s.Save(w));
            s.UpdateVisibleObjects(w, new List<ulong> { 7, 9 });

            // Parse rebuilds the session from the stored row alone.
            fmSession p = fmSession.Parse(w.SelectRow("f_sessions", "session_id=" + s.Id_session, ""));
            Assert.Equal(f.UserId, p.Id_user);
            Assert.Equal(fmPermisType.Custom, p.GetPermissType(w));
            Assert.True(p.IsVisibleObject(w, 9));
            Assert.False(p.IsVisibleObject(w, 8));
            // UpdateVisibleObjects also updates the parsed session's in-memory list, so the new
            // object is visible at once.
            p.UpdateVisibleObjects(w, new List<ulong> { 8 }); // и в памяти сессии
            Assert.True(p.IsVisibleObject(w, 8));
            var utc = new DateTime(2024, 7, 1, 12, 0, 0);
            // With timeZoneId set, the zone id gives +3 hours and Time_zone 5 is ignored. A
            // session without a zone id falls back to Time_zone as whole hours, giving +5.
            Assert.Equal(utc.AddHours(3), p.GetLocalTime(utc));
            Assert.Equal(utc, p.GetUTCTime(utc.AddHours(3)));
            Assert.Equal(utc.AddHours(5), new fmSession { Time_zone = 5 }.GetLocalTime(utc));

            Assert.Equal("Ok", p.Delete(w));
            // A second Delete returns null because the row is already gone, and Parse of the
            // missing row also returns null.
            Assert.Null(p.Delete(w));
            Assert.Null(fmSession.Parse(w.SelectRow("f_sessions", "session_id=" + s.Id_session, "")));
        }

        /// <summary>
        /// HttpSessionState has no public constructor, so reflection calls its non-public one with
        /// a container. The container has a 20-minute timeout, cookie mode and InProc state.
        /// </summary>
        static System.Web.SessionState.HttpSessionState Session()
        {
            var c = new System.Web.SessionState.HttpSessionStateContainer(Guid.NewGuid().ToString(), new System.Web.SessionState.SessionStateItemCollection(),
                new System.Web.HttpStaticObjectsCollection(), 20, true, System.Web.HttpCookieMode.UseCookies, System.Web.SessionState.SessionStateMode.InProc, false);
            return (System.Web.SessionState.HttpSessionState)Activator.CreateInstance(typeof(System.Web.SessionState.HttpSessionState),
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { c }, null);
        }

        [Fact] // Задача 2a (промах issue 9): UsersManager проверяет базовые действия 3 (Admin) и 2 (TreeObjects), как засеяно в f_users_actions_base
        public void Job2a_ActionBases()
        {
            ulong p = UsersFixture.Id(WebStatic.CreatePermiss(w, f.AdminId, new fmPermissionsClass("Job2aP", "", fmPermisType.Custom, f.CompId)));
            ulong uid = UsersFixture.Id(WebStatic.CreateUser(w, f.AdminId, new fmUsersClass(Group("Job2aG", p), "job2aa", "pw", "", "", 0, new DateTime(), 0, "")));
            // Both actions are added after the user exists, and UsersManager is built afterwards
            // so that it reads them.
            WebStatic.CreateActions(w, new fmActionsClass(p, 3));
            WebStatic.CreateActions(w, new fmActionsClass(p, 2));
            // Base action 3 must be seeded under the name ActionsBaseAdmin, and UsersManager's
            // admin check relies on that id.
            Assert.Equal("ActionsBaseAdmin", w.SelectField("f_users_actions_base", "users_actions_base_name", "users_actions_base_id=3", ""));
            var um = new UsersManager(f.Dir);
            Assert.True(um.IsAccessAdmin(uid));
            Assert.True(um.IsEditTreeObject(uid));
        }
    }
}
