/*
 * Integration tests for reference data: drivers, driver and trailer assignments, schedules, tasks,
 * retranslation servers, user commands, RFID-to-object links and maintenance, all run against a
 * real NORTALIN database. RefsDb is an xUnit class fixture, so one database is built and seeded
 * per test class: company 1, group 1, an operator user 1, an admin user 2 and object 1 on the
 * FORT-DB protocol. Rows written by one test stay visible to the others. The tests also rely on
 * two static fields: WebStatic.lang, set once by the fixture, and fmReferenceBase.worker, which
 * each test's constructor points at the fixture's worker before the test runs.
 */
using System;
using System.IO;
using Xunit;
using NORTALIN.Base;
using NORTALIN.Reference;
using NORTALIN.Schedules;
using NORTALIN.Event;
using NORTALIN.Web;

namespace NORTALIN.Tests
{
    /// <summary>База NORTALIN на класс тестов: worker, WebStatic.lang и fmReferenceBase.worker, как их ставит MainForm.</summary>
    public class RefsDb : IDisposable
    {
        /// <summary>
        /// Shared by every test in the class; Dispose releases it when the fixture is torn down.
        /// </summary>
        public readonly FMWork worker;
        public RefsDb(string name)
        {
            // The database name comes from the subclass constructor, for example
            // nt_refs_references for ReferencesTests.
            worker = new FMWork("tests", TestDb.NewNortalinDatabase(name));
            // WebStatic.lang is static and must be set before any test compares an entity's reply
            // with a translated string such as PermissionsNotEnough.
            WebStatic.lang = new FMLang(worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            // компания 1, группа объектов 1, пользователь 1 (права «Оператор»), пользователь 2 (Admin_Server), объект 1 (FORT-DB)
            worker.Execute("INSERT INTO f_users_company (users_company_id,users_company_name,users_company_group,expiration_month) VALUES (1,'C1',1,0)");
            worker.Execute("INSERT INTO f_groups (group_id,parent_id,group_name) VALUES (1,0,'C1')");
            // These inserts have no column list, so they depend on the table's column order. Group
            // 1 points at permission row 1 and group 2 at row 2, which gives user 1 and user 2
            // different rights.
            worker.Execute("INSERT INTO f_users_permissions VALUES (1,'op','',4,1)");
            worker.Execute("INSERT INTO f_users_groups (users_groups_id,users_company_id,users_groups_name,users_permissions_id) VALUES (1,1,'ops',1)");
            worker.Execute("INSERT INTO f_users (users_id,users_groups_id,users_name,users_ban,users_multilogin) VALUES (1,1,'op',0,0)");
            worker.Execute("INSERT INTO f_users_permissions VALUES (2,'adm','',1,1)");
            worker.Execute("INSERT INTO f_users_groups (users_groups_id,users_company_id,users_groups_name,users_permissions_id) VALUES (2,1,'adm',2)");
            worker.Execute("INSERT INTO f_users (users_id,users_groups_id,users_name,users_ban,users_multilogin) VALUES (2,2,'adm',0,0)");
            // The INSERT … SELECT takes protocol_id from the protocol row named FORT-DB. If that
            // row is missing, object 1 is never created and every test that loads object 1 fails.
            worker.Execute("INSERT INTO f_objects (object_id,group_id,object_name,imei,protocol_id,last_change,company_id) SELECT 1,1,'Obj1','1001',protocol_id,'2020-01-01',1 FROM f_protocols WHERE protocol_name='FORT-DB'");
        }
        /// <summary>
        /// Entity methods such as Create, Update and Delete are called without a worker, so they
        /// read this static field. It must be set before they run.
        /// </summary>
        public void Use() { fmReferenceBase.worker = worker; }
        public void Dispose() { worker.Dispose(); }
    }
    /// <summary>
    /// Gives xUnit a parameterless constructor for the fixture while fixing the database name.
    /// </summary>
    public class RefsDbReferences : RefsDb { public RefsDbReferences() : base("nt_refs_references") { } }

    public class ReferencesTests : IClassFixture<RefsDbReferences>
    {
        readonly FMWork worker;
        /// <summary>
        /// xUnit creates a new test-class instance for each test, so Use runs before every test.
        /// This restores the static worker even after a test has switched it to another database.
        /// </summary>
        public ReferencesTests(RefsDbReferences db) { db.Use(); worker = db.worker; }

        [Fact] // Задача 5: водитель через fmReference.Create/Update/Delete, журнал действий, getNameByRFID
        public void Driver_CreateUpdateDelete()
        {
            fmDriver d = new fmDriver { Name = "Иванов", Company_id = 1, RFID = "12345" };
            // Create by user 1 (the operator) is refused with the PermissionsNotEnough text. User
            // 0 succeeds, and success replies start with "Ok - id:".
            Assert.Equal(WebStatic.lang.translate("PermissionsNotEnough", "ru-ru"), d.Create(1, "ru-ru"));
            string r = d.Create(0, "ru-ru");
            Assert.True(r.StartsWith("Ok - id:"), r);
            Assert.Equal("Иванов", fmDriver.getNameByRFID(worker, "12345", 1));
            // An RFID with no matching driver returns the RFID string itself.
            Assert.Equal("777", fmDriver.getNameByRFID(worker, "777", 1));
            // A second driver with the same name in the same company is refused with
            // ErrorReferExists. A different name that reuses RFID 12345 gives a reply ending with
            // ErrorDriverRfid.
            Assert.Equal(WebStatic.lang.translate("ErrorReferExists", "ru-ru"), new fmDriver { Name = "Иванов", Company_id = 1 }.Create(0, "ru-ru"));
            Assert.EndsWith(WebStatic.lang.translate("ErrorDriverRfid", "ru-ru"), new fmDriver { Name = "Другой", Company_id = 1, RFID = "12345" }.Create(0, "ru-ru"));
            d.Name = "Петров";
            Assert.StartsWith("Ok - id:", d.Update(0, "ru-ru", false));
            // Building fmDriver from the Uid reloads the row, which proves Update reached the
            // database.
            Assert.Equal("Петров", new fmDriver(d.Uid).Name);
            Assert.StartsWith("Ok - id:", d.Delete(0, "ru-ru"));
            // After Delete, looking up the name by id gives an empty string.
            Assert.Equal("", fmDriver.getNameByID(worker, d.Uid));
            // Three action-log rows for user 0 are expected, one each for the successful Create,
            // Update and Delete. The refused creates add none.
            Assert.Equal("3", worker.SelectField("f_users_actions_log", "user_id", "user_id=0", NORTALIN.fmFunctionDB.Count));
        }

        [Fact] // Задача 5 и слип: назначение водителя на объект, фильтр по именам (likePattern), водитель на дату без RFID-датчика
        public void DriverObj_FilterAndDriverOnDate()
        {
            fmDriver d = new fmDriver { Name = "Сидоров", Company_id = 1 };
            Assert.True(d.Create(0, "ru-ru", false).StartsWith("Ok - id:"));
            Assert.StartsWith("Ok - id:", new fmDriver { Name = "Кузнецов", Company_id = 1 }.Create(0, "ru-ru")); // второй водитель без метки
            DateTime when = new DateTime(2024, 5, 1, 6, 0, 0);
            // Assigns Сидоров to object 1 from 06:00 on 1 May 2024.
            Assert.StartsWith("Ok - id:", new fmDriverObj(d.Uid, 1, when).Create());
            // With both dates set to MinValue, the filters are the substrings "bj1" (from Obj1)
            // and "идор" (from Сидоров). Кузнецов has no assignment, so exactly one row comes
            // back.
            var found = new System.Collections.Generic.List<fmDriverObj>(fmDriverObj.LoadFilteredByCompanyId(worker, 1, DateTime.MinValue, DateTime.MinValue, "bj1", "идор"));
            Assert.Single(found);
            Assert.Equal("Сидоров", found[0].NameDriver);
            FObject obj = new FObject(worker, 1, false, "ru-ru");
            // Both tests that call getDriverOnDate call SetWorkReport on the object first.
            obj.SetWorkReport();
            // The 07:00–08:00 window comes after the 06:00 assignment and returns Сидоров. The
            // 04:00–05:00 window comes before it and returns null.
            Assert.Equal(d.Uid, fmDriver.getDriverOnDate(worker, obj, when.AddHours(1), when.AddHours(2), out string rfid).Uid);
            Assert.Null(fmDriver.getDriverOnDate(worker, obj, when.AddHours(-2), when.AddHours(-1), out rfid));
            // текст поиска с « and » — значение параметра запроса, а не условие
            fmDriver sons = new fmDriver { Name = "Smith and Sons", Company_id = 1, RFID = "5150" };
            Assert.StartsWith("Ok - id:", sons.Create(0, "ru-ru"));
            Assert.StartsWith("Ok - id:", new fmDriverObj(sons.Uid, 1, when.AddDays(1)).Create());
            // The search text "h and S" must match "Smith and Sons" as a literal substring, so
            // each query expects exactly one result.
            Assert.Single(fmDriverObj.LoadFilteredByCompanyId(worker, 1, DateTime.MinValue, DateTime.MinValue, "", "h and S"));
            Assert.Single(WebStatic.getDriversList(worker, 1, "h and S", "15"));
        }

        [Fact] // Задача 5: расписание и смены объекта (spans "from,duration,дни"), дни-исключения, fmEvent.isWorkedTime
        public void Schedule_WorkTimeShifts_IsWorkedTime()
        {
            fmSchedule work = new fmSchedule { company_id = 1, name = "Будни", From = new DateTime(2020, 1, 1), To = new DateTime(2030, 1, 1) };
            // The span is start minute, duration in minutes, then weekdays. 480 is 08:00, and 540
            // minutes later is 17:00, on days 1 to 5.
            work.Spans.Add(fmSchedulePart.Parse("480,540,1,2,3,4,5")); // 08:00–17:00 пн–пт
            // 1 May 2024 is a Wednesday that becomes an exception day, so isWorkDay is false for
            // it and true for Thursday 2 May.
            work.ExcDays.Add(new DateTime(2024, 5, 1));
            Assert.Equal(1, work.Save2db(worker));
            fmSchedule night = new fmSchedule { company_id = 1, name = "Ночь", From = work.From, To = work.To };
            // 1320 is 22:00, and 480 minutes later is 06:00 the next morning, on all seven days.
            night.Spans.Add(fmSchedulePart.Parse("1320,480,1,2,3,4,5,6,7")); // 22:00–06:00
            night.Save2db(worker);
            // Links the work schedule and the night shift schedule to object 1. A nonzero return
            // means the row was saved.
            Assert.NotEqual(0UL, fmScheduleObj.Save(worker, 1, work.schedule_id, night.schedule_id, 0, 0));

            fmScheduleObj so = fmScheduleObj.LoadByObjId(worker, 1);
            Assert.Equal("480,540,1,2,3,4,5", so.WorkTime.Spans[0].getString2db());
            Assert.False(so.WorkTime.isWorkDay(new DateTime(2024, 5, 1)));
            Assert.True(so.WorkTime.isWorkDay(new DateTime(2024, 5, 2)));
            DateTime thu = new DateTime(2024, 5, 2);
            fmEvent ev = new fmEvent { enabledTime = fmEventWorkTime.Work };
            // Thursday 10:00 falls inside 08:00–17:00 and 20:00 does not. Saturday 4 May is not in
            // days 1 to 5.
            Assert.True(ev.isWorkedTime(so, thu.AddHours(10)));
            Assert.False(ev.isWorkedTime(so, thu.AddHours(20)));
            Assert.False(ev.isWorkedTime(so, thu.AddDays(2).AddHours(10))); // суббота
            ev.enabledTime = fmEventWorkTime.NotWork;
            // NotWork reverses the check, so 20:00 passes.
            Assert.True(ev.isWorkedTime(so, thu.AddHours(20)));
            ev.enabledTime = fmEventWorkTime.Shift;
            // Shift uses the night span: 03:00 falls inside 22:00–06:00 and 12:00 does not.
            Assert.True(ev.isWorkedTime(so, thu.AddHours(3)));
            Assert.False(ev.isWorkedTime(so, thu.AddHours(12)));
        }

        [Fact] // Задача 5: задание с точками-геозонами — посещение по треку и нарушение «не посещена»
        public void Task_PostAlarms()
        {
            geoZones.fmGeoZone a = GeoZonesTests.NewSquare(worker, "A");
            geoZones.fmGeoZone b = new geoZones.fmGeoZone { geo_name = "B", company_id = 1, geo_type = 0, radius = 100 };
            b.points.Add(new geoZones.fmGeoZonePoint(56.0, 38.0, 0));
            // createGeoZone returns null on success.
            Assert.Null(b.createGeoZone(worker));
            DateTime t0 = new DateTime(2024, 5, 1, 8, 0, 0);
            // задания пишут веб-страницы, которых нет в этом коммите: строка f_tasks вставляется здесь
            ulong task = worker.InsertAndLastId("f_tasks", new System.Collections.Generic.List<string> { "name", "company_id", "object_id", "date_start", "date_finish", "deviation", "downtime", "downtime_in_task", "date_relative", "control_departure", "view_events", "downtime_value", "points_in_series" },
                new System.Collections.Generic.List<string> { "Рейс A and B", "1", "1", worker.GetDateTime(t0.AddHours(-1)), worker.GetDateTime(t0.AddHours(2)), "0", "0", "0", "0", "0", "0", "0", "1" });
            // Point A is open 07:00–09:00 with order 0, and point B is open 09:00–10:00 with order
            // 1.
            Assert.StartsWith("Ok - id:", new fmTaskPoint(task, a.geo_id, t0.AddHours(-1), t0.AddHours(1), 0).Create());
            Assert.StartsWith("Ok - id:", new fmTaskPoint(task, b.geo_id, t0.AddHours(1), t0.AddHours(2), 1).Create());

            // Takes the first task found for object 1 between 08:00 and 09:00.
            fmTask loaded = fmTask.getTasksOnPeriodByObjectId(worker, 1, t0, t0.AddHours(1))[0];
            // The assertions expect the helper track to enter only zone A, first at 08:01. That
            // gives one visit and a single "not visited" alarm for B.
            fmTaskVisit v = loaded.getPostAlarms(worker, GeoZonesTests.Track(t0).coords, new FObject(worker, 1, false, "ru-ru"), "ru-ru");
            Assert.Single(v.pointVisits);
            Assert.Equal(t0.AddMinutes(1), v.realBegin);
            Assert.Single(v.alarms);
            Assert.Equal(WebStatic.lang.translate("NoVisited", "ru-ru") + ": B", v.alarms[0].text);
            // The 06:00–08:00 range overlaps the task's 07:00–10:00. "A and B" must match the task
            // name literally.
            Assert.Single(WebStatic.getTasksListByObj(worker, 0, 1, null, "A and B", t0.AddHours(-2), t0)); // поиск по имени с « and »
        }

        [Fact] // Задача 5: сервер ретрансляции с объектами (свой объект и внешний id_), идентификатор Wialon из свойств, замена списка, удаление
        public void Retranslation_ServerObjects()
        {
            // The id_wialon property of object 1 is expected to become the IMEI of that object's
            // retranslation entry.
            worker.Execute("INSERT INTO f_properties (object_id,`key`,value) VALUES (1,'id_wialon','W-1')");
            fmRetranslation r = new fmRetranslation { Name = "Wialon", Company_id = 1, Proto = fmRetrProto.WialonIPS, URL = "127.0.0.1:20332",
                Login = "", Password = "", Proxy = "", Proxy_login = "", Proxy_password = "" };
            // "1" refers to the company's own object 1, while "id_77" is kept as an external
            // identifier.
            r.setObjectsFromList(new System.Collections.Generic.List<string> { "1", "id_77" }, new DateTime(2024, 5, 1));
            Assert.StartsWith("Ok - id:", r.Create(0, "ru-ru"));
            fmRetranslation loaded = fmRetranslation.LoadAll(worker, true).Find(x => x.Uid == r.Uid);
            Assert.Equal(2, loaded.Objects.Count);
            Assert.Equal("W-1", loaded.Objects.Find(o => o.Object_ident == "1").IMEI);
            // After removing object 1 and saving, only the id_77 row should remain in
            // f_transfer_objects.
            loaded.Objects.RemoveAll(o => o.Object_ident == "1");
            Assert.StartsWith("Ok - id:", loaded.Update(0, "ru-ru", false));
            Assert.Equal("id_77", worker.SelectField("f_transfer_objects", "object_ident", "server_id=" + r.Uid));
            Assert.StartsWith("Ok - id:", loaded.Delete(0, "ru-ru"));
            // Deleting the server also removes its f_transfer_objects rows.
            Assert.Equal(0, worker.SelectCount("f_transfer_objects", "server_id", "server_id=" + r.Uid));
        }

        [Fact] // Задача 5: getDriverOnDate по отчёту RFID-датчика грузовика 1 парка (карта водителя при включённом зажигании)
        public void DriverOnDate_FromRfidSensor_FleetTruck()
        {
            using FMWork fw = Fleet.Worker();
            // Switches the static worker to the fleet database. The finally block deletes the
            // driver and restores the fixture worker, so neither database nor later tests are
            // affected.
            fmReferenceBase.worker = fw;
            // The driver's RFID is truck 1's driver card number, which the truck's RFID sensor is
            // expected to report.
            fmDriver d = new fmDriver { Name = "Кузнецов", Company_id = Fleet.CompanyId, RFID = Fleet.Truck1Driver.ToString() };
            try
            {
                Assert.StartsWith("Ok - id:", d.Create(0, Fleet.Lang));
                FObject truck = new FObject(fw, Fleet.Truck1, true, Fleet.Lang);
                truck.SetWorkReport();
                fmDriver found = fmDriver.getDriverOnDate(fw, truck, Fleet.Day.AddHours(7), Fleet.Day.AddHours(8), out string unknown);
                // found?.Uid turns a missing driver into an assertion failure instead of a
                // NullReferenceException.
                Assert.Equal(d.Uid, found?.Uid);
                Assert.Equal("Кузнецов", fmDriver.getNameByRFID(fw, Fleet.Truck1Driver.ToString(), Fleet.CompanyId));
            }
            finally { d.Delete(0, Fleet.Lang); fmReferenceBase.worker = worker; }
        }

        [Fact] // Задача 5: прицепы — привязка к объекту при создании, периоды прицепов за отрезок, удаление с привязками
        public void Trailers_PeriodsAndDelete()
        {
            DateTime day = new DateTime(2024, 5, 1);
            fmTrailer t1 = new fmTrailer { Name = "Плуг", Company_id = 1, Width = 4.5, RFID10 = 555 };
            // The trailer id is 0 here because the trailer has no Uid yet. The period checks below
            // rely on Create saving this link for object 1 from 06:00.
            t1.TrailerObj = new fmTrailerObj(0, 1, day.AddHours(6));
            Assert.StartsWith("Ok - id:", t1.Create(0, "ru-ru"));
            fmTrailer t2 = new fmTrailer { Name = "Борона", Company_id = 1, Width = 6 };
            Assert.StartsWith("Ok - id:", t2.Create(0, "ru-ru"));
            Assert.StartsWith("Ok - id:", new fmTrailerObj(t2.Uid, 1, day.AddHours(9)).Create());
            Assert.Equal("Плуг", fmTrailer.getNameByRFID(worker, "555", 1));

            // In 08:00–12:00, Плуг runs until Борона is attached to the same object at 09:00, and
            // Борона runs to the end of the window at 12:00.
            var periods = fmTrailerObj.GetListByPeriod(worker, day.AddHours(8), day.AddHours(12), new FObject(worker, 1, false, "ru-ru"));
            Assert.Equal(2, periods.Count);
            Assert.Equal("Плуг", periods[0].trailer.Name);
            Assert.Equal(day.AddHours(9), periods[0].stop);
            Assert.Equal("Борона", periods[1].trailer.Name);
            Assert.Equal(day.AddHours(12), periods[1].stop);
            Assert.StartsWith("Ok - id:", t1.Delete(0, "ru-ru"));
            // Deleting a trailer also deletes its rows in f_trailers_obj.
            Assert.Equal(0, worker.SelectCount("f_trailers_obj", "uid", "trailer_id=" + t1.Uid));
        }

        [Fact] // Задача 5: команды пользователя по протоколу объекта; то же имя для того же протокола — отказ
        public void UserCommand_ForObjectProtocol()
        {
            // Looks up the id of the FORT-DB protocol, the same protocol object 1 uses, so the
            // command applies to that object.
            ulong fort = ulong.Parse(worker.SelectField("f_protocols", "protocol_id", "protocol_name=FORT-DB"));
            Assert.StartsWith("Ok - id:", new fmUserCommand { Name = "pos", Company_id = 1, ProtocolId = fort, CommandText = "*getpos" }.Create(0, "ru-ru"));
            // getCommandsForObject returns name and command-text pairs for the object's protocol.
            Assert.Contains(new System.Collections.Generic.KeyValuePair<string, string>("pos", "*getpos"), fmUserCommand.getCommandsForObject(worker, 1));
            // Reusing the name "pos" for the same protocol is refused even though the command text
            // differs.
            Assert.EndsWith(WebStatic.lang.translate("ErrorReferExists", "ru-ru"),
                new fmUserCommand { Name = "pos", Company_id = 1, ProtocolId = fort, CommandText = "*x" }.Create(0, "ru-ru", false));
        }

        [Fact] // Задача 5: карта RFID → объект: на дату берётся последняя привязка каждой карты, только объекты компании
        public void RfidToObj_LastAssignmentOnDate()
        {
            DateTime day = new DateTime(2024, 5, 1);
            // Card 900 is linked to object 1 at 06:00 and again at 09:00.
            Assert.StartsWith("Ok - id:", new fmRFIDToObj(900, 1, day.AddHours(6)).Create());
            fmRFIDToObj later = new fmRFIDToObj(900, 1, day.AddHours(9));
            Assert.StartsWith("Ok - id:", later.Create());
            // At 10:00 only the 09:00 link counts. At 08:00 the 06:00 link is returned, and
            // company 2 has no objects, so its result is empty.
            var onDate = fmRFIDToObj.LoadByPeriodInCompany(worker, day.AddHours(10), 1);
            Assert.Single(onDate);
            Assert.Equal(later.Uid, onDate[0].Uid);
            Assert.Equal(day.AddHours(6), fmRFIDToObj.LoadByPeriodInCompany(worker, day.AddHours(8), 1)[0].Date);
            Assert.Empty(fmRFIDToObj.LoadByPeriodInCompany(worker, day.AddHours(10), 2));
            Assert.Equal(later.Uid, fmRFIDToObj.LoadByDriverRFIDAndPeriod(worker, "900", day.AddHours(10)).Uid); // последняя привязка карты на дату
        }

        [Fact] // Задача 5: техобслуживание объекта — запись, загрузка с именем объекта, изменение, удаление по объекту
        public void Maintenance_SaveLoadUpdateDeleteByObject()
        {
            Maintenance.fmMaintenance m = new Maintenance.fmMaintenance(1, 1, new DateTime(2024, 5, 1), 120000, "ТО-1", 1);
            // Save returns the new Uid, which must be nonzero.
            Assert.NotEqual(0UL, m.Save(worker));
            Maintenance.fmMaintenance loaded = Maintenance.fmMaintenance.Load(worker, m.Uid);
            // Load also fills in the object's name, Obj1.
            Assert.Equal("Obj1", loaded.Object_name);
            loaded.Mileage = 121000;
            Assert.Equal(1, loaded.Update(worker));
            Assert.Equal(121000, Maintenance.fmMaintenance.Load(worker, m.Uid).Mileage);
            // DeleteByObjectId returns the number of deleted rows, one here, after which Load
            // returns null.
            Assert.Equal(1, Maintenance.fmMaintenance.DeleteByObjectId(worker, 1));
            Assert.Null(Maintenance.fmMaintenance.Load(worker, m.Uid));
        }
    }
}
