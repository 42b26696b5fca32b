/*
 * Exercises the static web API layer against a freshly created test database. WebFixture builds
 * the database once for the class: a super user, company "Comp" with an admin group and a plain
 * user group, a taho protocol and two objects. Every WebTests fact reuses that state and
 * connection through IClassFixture. Facts add rows that persist for later ones, so most assertions
 * filter by the ids or names the fact created. The Visible helper holds the three-caller
 * visibility check that the Job6 facts apply to companies, objects, events, controls, zones,
 * routes, drivers and accounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using NORTALIN.Base;
using NORTALIN.Web;
using Xunit;
using static NORTALIN.FMUsers;
using System.Linq;
using NORTALIN.Event;
using NORTALIN.geoZones;
using NORTALIN.Routes;
using NORTALIN.SpeedLimit;
using NORTALIN.Reference;
using NORTALIN.Billing;

namespace NORTALIN.Tests
{
    /// <summary>База веб-API: суперпользователь (SuperCompany) и компания "Comp" с администратором и обычным пользователем.</summary>
    public class WebFixture : IDisposable
    {
        /// <summary>
        /// Database location that TestDb creates under the name nt_web_main; Worker opens it, and
        /// every fact talks to the database only through that one FMWork.
        /// </summary>
        public readonly string Dir;
        public readonly FMWork Worker;
        /// <summary>
        /// Ids of the rows built in the constructor; the facts compare list results against these
        /// ids instead of re-reading them.
        /// </summary>
        public ulong AdminId, CompId, CompAdminId, CompAdminGroupId, UserId, UserGroupId, Car1, Car2;
        /// <summary>
        /// protocol_id read back after inserting the "111 taho" protocol row; both fixture objects
        /// are created with it.
        /// </summary>
        public uint Taho;

        public WebFixture()
        {
            Dir = TestDb.NewNortalinDatabase("nt_web_main");
            Worker = new FMWork("tests", Dir);
            // lang is static, so only the first fixture in the process loads it. The facts build
            // expected error texts through lang.translate rather than hard-coding the wording.
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(Worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            // fmDriver.Create and fmTrailer.Create take no worker argument, so the Job6 driver and
            // trailer facts depend on this static being set to the fixture's worker.
            NORTALIN.Reference.fmReferenceBase.worker = Worker;
            // Order matters: the super user comes first because every later Create call takes
            // AdminId as the acting user. After it come the company, then a permission scoped to
            // it, then a group holding that permission, then a user in the group.
            AdminId = UsersFixture.Id(WebStatic.CreateSuperUser(Worker, "admin", "pw"));
            CompId = UsersFixture.Id(WebStatic.CreateCompany(Worker, new fmCompanyClass("Comp", "", 10, "", 0), AdminId));
            // Admin_Company permission scoped to CompId; cadmin receives it only through the
            // CompAdmins group created next.
            ulong pa = UsersFixture.Id(WebStatic.CreatePermiss(Worker, AdminId, new fmPermissionsClass("PCA", "", fmPermisType.Admin_Company, CompId)));
            ulong ga = CompAdminGroupId = UsersFixture.Id(WebStatic.CreateUsersGroup(Worker, AdminId, new fmGroupsUsersClass(CompId, "CompAdmins", "", pa)));
            CompAdminId = UsersFixture.Id(WebStatic.CreateUser(Worker, AdminId, new fmUsersClass(ga, "cadmin", "pw", "", "", 0, new DateTime(), 1, "")));
            // The plain users' group holds only this Custom permission. Job6_SchedulesMaintenance
            // relies on that when it expects PermissionsNotEnough for the plain user.
            ulong pc = UsersFixture.Id(WebStatic.CreatePermiss(Worker, AdminId, new fmPermissionsClass("PC", "", fmPermisType.Custom, CompId)));
            UserGroupId = UsersFixture.Id(WebStatic.CreateUsersGroup(Worker, AdminId, new fmGroupsUsersClass(CompId, "Users", "", pc)));
            UserId = UsersFixture.Id(WebStatic.CreateUser(Worker, AdminId, new fmUsersClass(UserGroupId, "user", "pw", "", "", 0, new DateTime(), 0, "")));
            WebStatic.CreateVis(Worker, new fmGroupsUsersVisibleClass(UserGroupId, 4)); // обычный пользователь видит группу объектов компании
            // объекты: CreateObject упирается в лицензию (заглушка всегда отказывает), поэтому строки f_objects пишутся прямо
            Worker.Insert("f_protocols", new List<string> { "protocol_name", "protocol_type" }, new List<string> { "111 taho", "taho" });
            // SelectField returns text, so the generated id is converted after being found by
            // protocol name.
            Taho = Convert.ToUInt32(Worker.SelectField("f_protocols", "protocol_id", "protocol_name=111 taho"));
            // Car1 belongs to Comp in group 4, the group the plain users were given visibility of.
            // Car2 belongs to company 1 in group 2, so Visible expects Car2 only in the super
            // user's list.
            Car1 = Obj(Worker, "car1", 4, CompId, Taho);
            Car2 = Obj(Worker, "car2", 2, 1, Taho);
        }

        /// <summary>
        /// Writes the f_objects row directly, with imei equal to the name and last_change set to
        /// now, then finds the new id by object_name. Names passed here must therefore be unique in
        /// the database.
        /// </summary>
        public static ulong Obj(FMWork w, string name, ulong group, ulong company, uint proto)
        {
            w.Insert("f_objects", new List<string> { "group_id", "object_name", "imei", "protocol_id", "last_change", "company_id" },
                new List<string> { group.ToString(), name, name, proto.ToString(), w.GetDateTime(DateTime.UtcNow), company.ToString() });
            return Convert.ToUInt64(w.SelectField("f_objects", "object_id", "object_name=" + name));
        }

        /// <summary>
        /// xUnit calls this once, after all facts of the class have run.
        /// </summary>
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
            // A wrong password yields a translated error string rather than null or an exception;
            // success yields a session GUID string.
            Assert.Equal(WebStatic.lang.translate("ErrorLoginOrPassword", "en-us"), WebStatic.SessionCreate(w, "user", "bad", "en-us", 0, "127.0.0.1", "h"));
            string sid = WebStatic.SessionCreate(w, "user", "pw", "en-us", 0, "127.0.0.1", "h");
            Assert.True(Guid.TryParse(sid, out _), sid);
            // The explicit lifetime of 30 matches the SessionTime that
            // Job2_SessionCheckStampsAndExpiry later puts into Application["WSPI"].
            fmSession s = WebStatic.SessionCheck(w, sid, 30);
            Assert.Equal(f.UserId, s.Id_user);
            Assert.Equal("Ok", WebStatic.SessionDelete(w, sid));
            Assert.Null(WebStatic.SessionCheck(w, sid, 30));
        }

        [Fact] // Задача 1: старт веб-сервера (WebServerInit -> WebStaticPrimaryInfo, журнал API) и куки SGUID
        public void Job1_WebServerInitAndCookies()
        {
            // Changing SessionTime before init proves that WspI.SessionTime is read from
            // f_server_properties. The value stays changed for later facts because the database is
            // shared.
            w.UpdateWhere("f_server_properties", "value", "20", "key=SessionTime");
            // API logging follows the presence of the logApi row at each init. Deleting the row
            // and re-running WebServerInit switches Logging off again.
            w.Insert("f_server_properties", new List<string> { "key", "value" }, new List<string> { "logApi", "true" });
            WebStaticPrimaryInfo wspi = WebStatic.WebServerInit(w);
            Assert.Equal(20, wspi.SessionTime);
            // Compared as strings because SelectField returns the stored value as text.
            Assert.Equal(w.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=gps"), wspi.gps_type_id.ToString());
            Assert.True(apiLogging.Logging);
            w.Delete("f_server_properties", "key=logApi");
            WebStatic.WebServerInit(w);
            Assert.False(apiLogging.Logging);

            // Round trip through a cookie named SGUID. msgfile is not set on the input helper, so
            // the msg-lang-ru.js value asserted below is produced by WebServerParseCookie itself,
            // even with Culture en-us.
            HttpCookie c = WebStatic.WebServerFillCookie(new CookieHelper { session_id = "s1", Culture = "en-us", login = "user" });
            Assert.Equal("SGUID", c.Name);
            CookieHelper ch = WebStatic.WebServerParseCookie(c);
            Assert.Equal("s1", ch.session_id);
            Assert.Equal("en-us", ch.Culture);
            Assert.Equal("user", ch.login);
            Assert.Equal("msg-lang-ru.js", ch.msgfile);
        }

        [Fact] // Задача 2: отказы входа — заблокированный, удалённый, чужой IP
        public void Job2_LoginRefusals()
        {
            ulong g = f.UserGroupId;
            // The banned user differs from an ordinary one only in a constructor argument. The
            // assertion shows that SessionCreate answers it with the translated Banned text.
            UsersFixture.Id(WebStatic.CreateUser(w, f.AdminId, new fmUsersClass(g, "banned", "pw", "", "", 1, new DateTime(), 0, "")));
            Assert.Equal(WebStatic.lang.translate("Banned", "en-us"), WebStatic.SessionCreate(w, "banned", "pw", "en-us", 0, "127.0.0.1", "h"));

            fmUsersClass ipUser = new fmUsersClass(g, "ipuser", "pw", "", "", 0, new DateTime(), 0, "");
            ipUser.allowedIPs.Add("10.0.0.1");
            UsersFixture.Id(WebStatic.CreateUser(w, f.AdminId, ipUser));
            Assert.Equal(WebStatic.lang.translate("NotAllowedIP", "en-us"), WebStatic.SessionCreate(w, "ipuser", "pw", "en-us", 0, "127.0.0.1", "h"));
            Assert.True(Guid.TryParse(WebStatic.SessionCreate(w, "ipuser", "pw", "en-us", 0, "10.0.0.1", "h"), out _));

            ulong del = UsersFixture.Id(WebStatic.CreateUser(w, f.AdminId, new fmUsersClass(g, "gone", "pw", "", "", 0, new DateTime(), 0, "")));
            // The session is opened before the deletion, so the following SessionCheck proves that
            // deleting a user also invalidates that user's live sessions.
            string sid = WebStatic.SessionCreate(w, "gone", "pw", "en-us", 0, "127.0.0.1", "h");
            Assert.StartsWith("Ok", WebStatic.DeleteUser(w, f.AdminId, fmUsersClass.Load(w, del), 0));
            Assert.Null(WebStatic.SessionCheck(w, sid, 30));
            // A deleted login gets the same answer as a wrong password.
            Assert.Equal(WebStatic.lang.translate("ErrorLoginOrPassword", "en-us"), WebStatic.SessionCreate(w, "gone", "pw", "en-us", 0, "127.0.0.1", "h"));
        }

        [Fact] // Задача 2: без MultiLogin новый вход закрывает прежнюю сессию; с MultiLogin обе живы; getSessionList и getCountActiveUsers
        public void Job2_MultiLoginAndSessionList()
        {
            // The plain user logs in twice without MultiLogin, so the second SessionCreate closes
            // s1. cadmin's two sessions both stay valid.
            string s1 = WebStatic.SessionCreate(w, "user", "pw", "en-us", 0, "127.0.0.1", "h");
            string s2 = WebStatic.SessionCreate(w, "user", "pw", "en-us", 0, "127.0.0.1", "h");
            Assert.Null(WebStatic.SessionCheck(w, s1, 30));
            Assert.NotNull(WebStatic.SessionCheck(w, s2, 30));
            string a1 = WebStatic.SessionCreate(w, "cadmin", "pw", "en-us", 0, "127.0.0.1", "h");
            string a2 = WebStatic.SessionCreate(w, "cadmin", "pw", "en-us", 0, "127.0.0.1", "h");
            Assert.NotNull(WebStatic.SessionCheck(w, a1, 30));
            // Compares against every row in f_sessions at this moment, including sessions other
            // facts left open.
            Assert.Equal(w.SelectList("f_sessions", "session_id").Count, WebStatic.getCountActiveUsers(w));
            // cadmin's list must hold sessions of both Comp users. The next assertion requires
            // every id in it to appear in the super user's list as well.
            List<string> list = WebStatic.getSessionList(w, f.CompAdminId).ConvertAll(x => x.Id_session);
            Assert.Contains(s2, list);
            Assert.Contains(a2, list);
            Assert.DoesNotContain(list, x => WebStatic.getSessionList(w, f.AdminId).Find(y => y.Id_session == x) == null);
            // Closes the remaining sessions so later facts start without them; s1 was already
            // closed by the second login.
            WebStatic.SessionDelete(w, s2); WebStatic.SessionDelete(w, a1); WebStatic.SessionDelete(w, a2);
        }

        [Fact] // Задача 2: SessionCheck через HttpContext (SessionTime из Application["WSPI"]): метки moi/alarms, смена компании, истечение
        public void Job2_SessionCheckStampsAndExpiry()
        {
            // A fake HttpContext lets the SessionCheck overloads without an explicit lifetime read
            // SessionTime (30) from Application["WSPI"].
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(new StringWriter()));
            HttpContext.Current.Application["WSPI"] = new WebStaticPrimaryInfo { SessionTime = 30 };
            // The timezone argument 3 is stored with the session; the DeltaTimeZone assertion
            // below shows that SessionCheck copies it onto the worker.
            string sid = WebStatic.SessionCreate(w, "cadmin", "pw", "en-us", 3, "127.0.0.1", "h");
            // The "moi_alarm" mark stamps both moi_request and alarms_request. Each is checked
            // only for being within the last hour.
            Assert.NotNull(WebStatic.SessionCheck(w, sid, "moi_alarm"));
            Assert.True(Convert.ToDateTime(w.SelectField("f_sessions", "moi_request", "session_id=" + sid)) > DateTime.UtcNow.AddHours(-1));
            Assert.True(Convert.ToDateTime(w.SelectField("f_sessions", "alarms_request", "session_id=" + sid)) > DateTime.UtcNow.AddHours(-1));
            // The cast to ulong selects the overload that switches current_company rather than the
            // one taking a lifetime. The returned session already carries the new company, and the
            // row is updated too.
            Assert.Equal(1UL, WebStatic.SessionCheck(w, sid, (ulong)1).Current_company); // сессия этого запроса — уже в новой компании
            Assert.Equal("1", w.SelectField("f_sessions", "current_company", "session_id=" + sid));
            Assert.Equal(3, w.DeltaTimeZone);
            // Backdating time_request 31 minutes puts it past the 30-minute SessionTime.
            // SessionCheck then returns null and also deletes the row.
            w.UpdateWhere("f_sessions", "time_request", w.GetDateTime(DateTime.UtcNow.AddMinutes(-31)), "session_id=" + sid);
            Assert.Null(WebStatic.SessionCheck(w, sid));
            Assert.Null(w.SelectField("f_sessions", "session_id", "session_id=" + sid));
        }

        [Fact] // Задача 5: команды — неотправленные, ответ (updateCommandMsg), списки за период и уникальные тексты
        public void Job5_Commands()
        {
            // A fresh object in Comp's group 4 keeps the counts below independent of commands
            // other facts store for Car1.
            ulong car3 = WebFixture.Obj(w, "car3", 4, f.CompId, 1);
            // Start of the period that the unsent and period lists filter on.
            DateTime from = DateTime.UtcNow.AddMinutes(-1);
            ulong c1 = new fmCommandMsg(car3, f.UserId, fmCmdType.Command, "a", fmCmdChannel.SMS).Save(w);
            new fmCommandMsg(car3, f.UserId, fmCmdType.Command, "a", fmCmdChannel.SMS).Save(w);
            new fmCommandMsg(car3, f.UserId, fmCmdType.Command, "b", fmCmdChannel.SMS).Save(w);
            // Command for Car2, which CompAdmins cannot see; no list for that group may return it.
            new fmCommandMsg(f.Car2, f.UserId, fmCmdType.Command, "x", fmCmdChannel.SMS).Save(w);

            Assert.Equal(3, WebStatic.getCommandMsgUnsent(w, f.CompAdminGroupId, from, fmCmdChannel.SMS).FindAll(m => m.Object_id == car3).Count);
            Assert.DoesNotContain(WebStatic.getCommandMsgUnsent(w, f.CompAdminGroupId, from, fmCmdChannel.SMS), m => m.Object_id == f.Car2);
            // updateCommandMsg returns null on success. The answered command leaves the unsent
            // list, so car3's count drops from 3 to 2.
            Assert.Null(WebStatic.updateCommandMsg(w, c1, DateTime.UtcNow, "answer"));
            Assert.Equal(2, WebStatic.getCommandMsgUnsent(w, f.CompAdminGroupId, from, fmCmdChannel.SMS).FindAll(m => m.Object_id == car3).Count);

            // The period list still counts the answered command, so car3 keeps 3 entries.
            List<fmCommandMsg> list = WebStatic.getCommandMsgList(w, f.CompAdminGroupId, from);
            Assert.Equal(3, list.FindAll(m => m.Object_id == car3).Count);
            Assert.DoesNotContain(list, m => m.Object_id == f.Car2);
            Assert.Single(WebStatic.getCommandMsgList(w, f.CompAdminGroupId, from, 1));
            // Queried by object id over a closed period: the answered row now carries "answer" as
            // its message and the object name joined in.
            Assert.Contains(WebStatic.getCommandMsgList(w, new List<ulong> { car3 }, from, DateTime.UtcNow.AddMinutes(1)), m => m.Message == "answer" && m.Object_name == "car3");
            // Texts for car3 are a, a, answer (c1 after its update) and b, giving the unique set
            // a, answer, b. The order is not asserted, hence the sort. A limit of 2 cuts the
            // result to two texts.
            List<string> uniq = WebStatic.getCommandMsgListUnique(w, car3, fmCmdType.Command, 5);
            uniq.Sort();
            Assert.Equal(new List<string> { "a", "answer", "b" }, uniq);
            Assert.Equal(2, WebStatic.getCommandMsgListUnique(w, car3, fmCmdType.Command, 2).Count);
        }

        /// <summary>Правило видимости списков: администратор сервера видит оба элемента, администратор компании и
        /// обычный пользователь (видимость на группу компании) — только элемент своей компании.</summary>
        void Visible<T>(Func<ulong, ulong, IEnumerable<T>> list, Func<T, ulong> id, ulong inSuper, ulong inComp)
        {
            // Assert.Subset takes the super user's list as the superset: both items must appear
            // among possibly many others.
            Assert.Subset(new HashSet<ulong>(list(f.AdminId, 1).Select(id)), new HashSet<ulong> { inSuper, inComp });
            // Filtering to the two ids ignores rows from other facts; exactly one inComp must
            // remain and inSuper must be absent.
            Assert.Equal(new[] { inComp }, list(f.CompAdminId, f.CompAdminGroupId).Select(id).Where(x => x == inSuper || x == inComp));
            Assert.Equal(new[] { inComp }, list(f.UserId, f.UserGroupId).Select(id).Where(x => x == inSuper || x == inComp));
        }

        [Fact] // Задача 6: компании, группы объектов и объекты по правам группы пользователя
        public void Job6_CompaniesGroupsObjects()
        {
            Visible((u, g) => WebStatic.getCompanyList(w, u), c => c.Uid, 1, f.CompId);
            // Objects are listed by user group with NotSetted as the permission filter. The ids
            // themselves serve as keys, expecting Car1 for Comp and Car2 only for the super user.
            Visible((u, g) => WebStatic.getVisibleObjects(w, g, fmPermisType.NotSetted), o => o, f.Car2, f.Car1);
            // Matches the CreateVis row from the fixture: the plain user group sees group 4 but
            // not group 2.
            Assert.Contains(WebStatic.getVisibleGroups(w, f.UserGroupId), x => x.group_id == 4);
            Assert.DoesNotContain(WebStatic.getVisibleGroups(w, f.UserGroupId), x => x.group_id == 2);
            // cadmin's user list covers Comp's plain user but not the super user.
            Assert.Contains(WebStatic.getUsersList(w, f.CompAdminId, false), x => x.Uid == f.UserId);
            Assert.DoesNotContain(WebStatic.getUsersList(w, f.CompAdminId, false), x => x.Uid == f.AdminId);
        }

        [Fact] // Задача 6: события и контроль геозон по правам группы пользователя
        public void Job6_EventsAndControls()
        {
            ulong e1 = new fmEvent("ev1", fmEventCrit.Critical, "m", 1, new List<fmEventAction>()).Save(w);
            ulong e2 = new fmEvent("ev2", fmEventCrit.Critical, "m", f.CompId, new List<fmEventAction>()).Save(w);
            Visible((u, g) => WebStatic.getVisibleEvents(w, g), x => x.Event_id, e1, e2);
            // Controls expose no id here, so names map to 1 (gc1) or 2 (anything else). The check
            // therefore holds only while gc1 and gc2 are the only controls stored.
            Assert.Equal("Ok", WebStatic.CreateGeozoneControl(w, f.AdminId, new fmGeoZoneControl("gc1", e1, fmGeoZoneType.Safeguard, 1, null, null)));
            Assert.Equal("Ok", WebStatic.CreateGeozoneControl(w, f.AdminId, new fmGeoZoneControl("gc2", e2, fmGeoZoneType.Safeguard, f.CompId, null, null)));
            Visible((u, g) => WebStatic.getVisibleGeozonesControls(w, g), x => x.Name == "gc1" ? 1UL : 2UL, 1, 2);
        }

        [Fact] // Задача 6: геозоны, маршруты и ограничения скорости по правам группы пользователя
        public void Job6_GeozonesRoutesSpeedLimits()
        {
            // One zone for company 1 and one for Comp, built by the Zone helper below.
            ulong z1 = Zone("z1", 1), z2 = Zone("z2", f.CompId);
            Visible((u, g) => WebStatic.getGeoZonesList(w, u), x => x.geo_id, z1, z2);
            Assert.Equal("Ok", WebStatic.CreateRoute(w, f.AdminId, new fmRoute("r1", 1, new List<fmRoutePoint>(), new List<ulong>())));
            Assert.Equal("Ok", WebStatic.CreateRoute(w, f.AdminId, new fmRoute("r2", f.CompId, new List<fmRoutePoint>(), new List<ulong>())));
            // Routes are keyed by company: company 1 maps to 1, any other to 2. This holds only
            // while r1 and r2 are the only routes.
            Visible((u, g) => WebStatic.getVisibleRoutesList(w, u), x => x.Company_id == 1 ? 1UL : 2UL, 1, 2);
            // The speed limit is tied to a new Comp event saved inline. getSpeedLimitList filters
            // by company, so Comp gets exactly s2 and company 1 gets none.
            Assert.Equal("Ok", WebStatic.CreateSpeedLimit(w, f.AdminId, new fmSpeedLimit("s2", 60, new fmEvent("sp", fmEventCrit.Critical, "m", f.CompId, new List<fmEventAction>()).Save(w), f.CompId, 1, new List<ulong>(), new List<ulong>())));
            Assert.Equal(new[] { "s2" }, WebStatic.getSpeedLimitList(w, f.CompId).Select(x => x.Name));
            Assert.Empty(WebStatic.getSpeedLimitList(w, 1));
        }

        [Fact] // Задача 6: водители и счета по правам группы пользователя, прицепы по компании
        public void Job6_DriversAccountsTrailers()
        {
            ulong d1 = UsersFixture.Id(new fmDriver { Name = "d1", Company_id = 1 }.Create(f.AdminId, "en-us"));
            ulong d2 = UsersFixture.Id(new fmDriver { Name = "d2", Company_id = f.CompId }.Create(f.AdminId, "en-us"));
            Visible((u, g) => WebStatic.getVisibleDrivers(w, g), x => x.Uid, d1, d2);
            // Accounts are linked to companies through compUids. CreateAccount fills Uid, which
            // Visible uses right after.
            fmAccount a1 = new fmAccount { account_number = "A1" }, a2 = new fmAccount { account_number = "A2" };
            a1.compUids.Add(1);
            a2.compUids.Add(f.CompId);
            Assert.StartsWith("Ok", WebStatic.CreateAccount(w, a1, f.AdminId));
            Assert.StartsWith("Ok", WebStatic.CreateAccount(w, a2, f.AdminId));
            Visible((u, g) => WebStatic.getAccountsList(w, u), x => x.Uid, a1.Uid, a2.Uid);
            // Trailers are listed per company: exactly t2 for Comp, none for company 1.
            ulong t2 = UsersFixture.Id(new fmTrailer { Name = "t2", Company_id = f.CompId }.Create(f.AdminId, "en-us"));
            Assert.Equal(new[] { t2 }, WebStatic.getTrailerList(w, f.CompId).Select(x => x.Uid));
            Assert.Empty(WebStatic.getTrailerList(w, 1));
        }

        [Fact] // Задача 6: расписания и техобслуживание — списки компании; без прав на справочники создать нельзя
        public void Job6_SchedulesMaintenance()
        {
            // Schedule owned by Comp; getSchedulesList is per company, like the trailer and speed
            // limit lists.
            var sch = new NORTALIN.Schedules.fmSchedule { name = "sch2", company_id = f.CompId, From = new DateTime(2024, 1, 1), To = new DateTime(2024, 12, 31) };
            Assert.Equal("Ok", WebStatic.CreateOrChangeSchedule(w, f.AdminId, sch));
            Assert.Equal(new[] { "sch2" }, WebStatic.getSchedulesList(w, f.CompId).Select(x => x.name));
            Assert.Empty(WebStatic.getSchedulesList(w, 1));
            var m = new NORTALIN.Maintenance.fmMaintenance(1, f.Car1, new DateTime(2024, 3, 1), 15000, "ТО-1", f.CompId);
            // The same maintenance object is refused for the plain user and then accepted for
            // cadmin, whose group holds Admin_Company for Comp.
            Assert.Equal("PermissionsNotEnough", WebStatic.CreateMaintenance(w, f.UserId, m));
            Assert.Equal("Ok", WebStatic.CreateMaintenance(w, f.CompAdminId, m));
            Assert.Equal(new[] { "ТО-1" }, WebStatic.getMaintenanceList(w, f.CompId).Select(x => x.Description));
            Assert.Empty(WebStatic.getMaintenanceList(w, 1));
        }

        [Fact] // Задача 7: сведения о лицензии — заглушка лицензии отказывает: дней нет (-1), CreateObject не создаёт объект; срок хранения данных
        public void Job7_LicenceRefused()
        {
            // Both the super user and the company admin get -1 days.
            Assert.Equal(-1, WebStatic.getLicEstimatedDays(w, f.AdminId));
            Assert.Equal(-1, WebStatic.getLicEstimatedDays(w, f.CompAdminId));
            // CreateObject reports ErrorLicenseCheck and writes no f_objects row, which is why the
            // fixture inserts its objects directly.
            Assert.Equal("ErrorLicenseCheck", WebStatic.CreateObject(w, f.AdminId, "new", "123", 4, 1, "en-us"));
            Assert.Null(w.SelectField("f_objects", "object_id", "object_name=new"));
            // Without a dataExpireMonth row the result is 6; after inserting "12" it reads 12.
            Assert.Equal(6, WebStatic.getExpirationDataMonth(w));
            w.Insert("f_server_properties", new List<string> { "key", "value" }, new List<string> { "dataExpireMonth", "12" });
            Assert.Equal(12, WebStatic.getExpirationDataMonth(w));
        }

        /// <summary>
        /// Builds a type-0 zone with radius 100 and one point for the given company.
        /// UsersFixture.Id extracts the id from createGeoZone's reply.
        /// </summary>
        ulong Zone(string name, ulong company)
        {
            fmGeoZone z = new fmGeoZone { geo_name = name, geo_type = 0, radius = 100 };
            z.points.Add(new fmGeoZonePoint(55.75, 37.61, 0));
            return UsersFixture.Id(WebStatic.createGeoZone(w, f.AdminId, z, company, "en-us"));
        }

        [Fact] // Ошибка из задачи 11: getOidsTahographs отдавал тахографы всех компаний, а не видимые группе пользователя
        public void Slip_OidsTahographsOnlyVisible()
        {
            // Car1 and Car2 both use the taho protocol, but only Car1 lies in a group CompAdmins
            // sees, so the list must be exactly Car1.
            Assert.Equal(new List<ulong> { f.Car1 }, WebStatic.getOidsTahographs(w, f.CompAdminGroupId));
        }

        [Fact] // Ошибка из задачи 11: getCommandMsgList(objects, from, MinValue) терял связь c.object_id=o.object_id
        public void Slip_CommandMsgListWithoutTo()
        {
            new fmCommandMsg(f.Car1, f.UserId, fmCmdType.Command, "slip", fmCmdChannel.SMS).Save(w);
            // DateTime.MinValue as the end of the period takes the path with no upper bound. The
            // assertions that follow check that the stored command comes back once and carries its
            // own object's name.
            List<fmCommandMsg> list = WebStatic.getCommandMsgList(w, new List<ulong> { f.Car1 }, DateTime.MinValue, DateTime.MinValue);
            Assert.Single(list, m => m.Message == "slip");
            // Within the rows carrying "slip", the single one must be joined to car1.
            Assert.Single(list.FindAll(m => m.Message == "slip"), m => m.Object_name == "car1");
        }
    }
}
