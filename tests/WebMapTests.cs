/*
 * Checks the map-side web queries in FOI and WebStatic against the fleet database. Covered are
 * positions, object panels, speeds, moves, connection gaps, photos, harvesters, packet counts and
 * alarms. WebMapFixture shares one FMWork across the class and ensures a company-admin user
 * "webmap" and its group exist. Ids are created on the first run and read back on later runs
 * against the same database. Tests that add rows to shared tables delete them again, either before
 * inserting or in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NORTALIN.Base;
using NORTALIN.Web;
using Xunit;
using static NORTALIN.FMUsers;

namespace NORTALIN.Tests
{
    /// <summary>Парк (Fleet) и администратор его компании "webmap" для карты.</summary>
    public class WebMapFixture : IDisposable
    {
        /// <summary>
        /// A single connection shared by every test in the class. Dispose closes it once the class
        /// is done.
        /// </summary>
        public readonly FMWork W;
        public readonly ulong UserId, GroupId;

        public WebMapFixture()
        {
            W = Fleet.Worker();
            Fleet.InitStatics(W);
            // If the user already exists from an earlier run, only the ids are read back.
            // Otherwise a company-admin permission, a group and the user are created, so the
            // fixture can run twice against the same database.
            string uid = W.SelectField("f_users", "users_id", "users_name=webmap");
            if (string.IsNullOrEmpty(uid))
            {
                ulong p = new fmPermissionsClass("WebMapPermis", "", fmPermisType.Admin_Company, Fleet.CompanyId).Save(W);
                GroupId = UsersFixture.Id(WebStatic.CreateUsersGroup(W, 0, new fmGroupsUsersClass(Fleet.CompanyId, "WebMap", "", p)));
                UserId = UsersFixture.Id(WebStatic.CreateUser(W, 0, new fmUsersClass(GroupId, "webmap", "pw", "", "", 0, new DateTime(), 1, "")));
            }
            else
            {
                UserId = ulong.Parse(uid);
                GroupId = WebStatic.getUserGroupIdByUserId(W, UserId);
            }
        }

        public void Dispose() { W.Dispose(); }
    }

    public class WebMapTests : IClassFixture<WebMapFixture>
    {
        readonly WebMapFixture f;
        readonly FMWork w;
        public WebMapTests(WebMapFixture fixture) { f = fixture; w = fixture.W; }

        [Fact] // Задача 3: FOI.getApiMOI — все видимые объекты с места и времени последнего пакета, один объект; WebStatic.getApiMOI передаёт FOI
        public void Job3_ApiMOI()
        {
            // DateTime.MinValue as "since" returns every object the group can see.
            ApiObjectsUpdateInfo all = FOI.getApiMOI(w, f.GroupId, DateTime.MinValue);
            Assert.Equal("Ok", all.result);
            Assert.Subset(new HashSet<ulong>(all.objs.Select(o => o.oid)), new HashSet<ulong> { Fleet.Truck1, Fleet.Truck2, Fleet.Car3 });
            ObjUpdInfo t1 = all.objs.Find(o => o.oid == Fleet.Truck1);
            Assert.Equal(Fleet.Day.AddHours(14).ToString(WebStatic.datePatt), t1.dt);
            Assert.Equal(55.5, t1.lat, 3);
            Assert.Equal(37.5, t1.lon, 3);
            // In single-object mode the same last-packet time is returned. For an unknown group
            // the result is null.
            Assert.Equal(t1.dt, FOI.getApiMOI(w, f.GroupId, Fleet.Truck1, true).dt);
            Assert.Null(FOI.getApiMOI(w, 987654, Fleet.Truck1, true));

            // Reflection selects the WebStatic.getApiMOI overload with five parameters. Given the
            // object list {Truck2}, it returns only that object.
            MethodInfo old = typeof(WebStatic).GetMethod("getApiMOI", new[] { typeof(FMWork), typeof(ulong), typeof(DateTime), typeof(uint), typeof(List<ulong>) });
            ApiObjectsUpdateInfo viaWeb = (ApiObjectsUpdateInfo)old.Invoke(null, new object[] { w, f.GroupId, DateTime.MinValue, 0u, new List<ulong> { Fleet.Truck2 } });
            Assert.Equal(Fleet.Truck2, Assert.Single(viaWeb.objs).oid);
        }

        [Fact] // Задача 3 и ошибка из задачи 11: FOI.getOUI — панель объекта сейчас и в прошлый момент (строка истории даёт место)
        public void Job3_OUI()
        {
            // With DateTime.MinValue the panel shows the current state, whose time is the last
            // packet at 14:00.
            ApiObjInfo now = FOI.getOUI(w, f.GroupId, Fleet.Truck1, DateTime.MinValue, Fleet.Lang);
            Assert.Equal("Ok", now.result);
            Assert.Equal(Fleet.Truck1Name, now.Name);
            Assert.Equal(Fleet.Day.AddHours(14), now.dtt);
            // For the past moment 8:10, the gps time and the dut and pulse values come from the
            // history row at that time.
            ApiObjInfo past = FOI.getOUI(w, f.GroupId, Fleet.Truck1, Fleet.Day.AddHours(8).AddMinutes(10), Fleet.Lang);
            Assert.Equal("Ok", past.result);
            DateTime at = Fleet.Day.AddHours(8).AddMinutes(10);
            Assert.Equal(at, past.sensors.Find(x => x.sid == Fleet.Sensor(Fleet.Truck1, "gps")).dtt);
            Assert.StartsWith("74.00", past.sensors.Find(x => x.sid == Fleet.Sensor(Fleet.Truck1, "dut")).val);
            Assert.StartsWith("1030", past.sensors.Find(x => x.sid == Fleet.Sensor(Fleet.Truck1, "pulse")).val);
            Assert.Contains(now.sensors, x => x.val == "Москва, Красная площадь");
            // An unknown group gives the result "error".
            Assert.Equal("error", FOI.getOUI(w, 987654, Fleet.Truck1, DateTime.MinValue, Fleet.Lang).result);
        }
    
        /// <summary>
        /// Logs in as the fixture's user and validates the new session. FOI calls that need
        /// authorisation use the returned fmSession.
        /// </summary>
        fmSession Session()
        {
            return WebStatic.SessionCheck(w, WebStatic.SessionCreate(w, "webmap", "pw", Fleet.Lang, 0, "127.0.0.1", "h"), 30);
        }

        [Fact] // Задача 3: скорости движущихся объектов (getSpeedInfo) и датчики объекта (getSensorsInfo) из f_o_i
        public void Job3_SpeedAndSensorsInfo()
        {
            fmSession s = Session();
            ApiObjectsSpeedInfo sp = FOI.getSpeedInfo(w, s);
            Assert.Equal("Ok", sp.result);
            Assert.DoesNotContain(sp.objects, o => o.oid == Fleet.Truck1); // к 14:00 стоит
            // A null session gives "NoAuth".
            Assert.Equal("NoAuth", FOI.getSpeedInfo(w, null).result);
            ApiObjInfo si = FOI.getSensorsInfo(w, s, new ObjectsManager(new BaseManager(w)).getObject(Fleet.Truck1), Fleet.CompanyId);
            Assert.Equal(Fleet.Truck1Name, si.Name);
            Assert.Equal(Fleet.Day.AddHours(14), si.dtt);
            Assert.StartsWith("1120", si.sensors.Find(x => x.sid == Fleet.Sensor(Fleet.Truck1, "pulse")).val);
        }

        [Fact] // Задача 3: объекты для карты (getWebSimleObject(s)), зоны объекта (getZOI), пробеги (getMoves), потери связи, периоды датчиков трека
        public void Job3_ObjectsMovesGaps()
        {
            List<WebSimpleObjectInfo> objs = WebStatic.getWebSimleObjects(w, f.GroupId);
            Assert.Equal(Fleet.Truck2Imei, objs.Find(o => o.object_id == Fleet.Truck2).imei);
            Assert.Equal(Fleet.Truck1Name, WebStatic.getWebSimleObject(w, f.GroupId, Fleet.Truck1).name);
            Assert.Null(WebStatic.getWebSimleObject(w, 987654, Fleet.Truck1));
            // getZOI is empty, as no zone is bound to truck 1 here.
            Assert.Empty(WebStatic.getZOI(w, Fleet.Truck1, Fleet.Lang));

            // The move starts and ends match the fleet's start and stop times.
            ApiMoves mv = WebStatic.getMoves(w, Fleet.Truck1, WebStatic.WebServerInit(w).gps_type_id, Fleet.Day, Fleet.Day.AddDays(1), 60);
            Assert.Equal(Fleet.Truck1Starts, mv.moves.Select(m => m.dt));
            Assert.Equal(Fleet.Truck1Stops, mv.moves.Select(m => m.ldt));

            // Truck 2 has one gap between 8:00 and 13:00, beginning at 12:00. A day with no
            // packets yields one gap.
            var gaps = WebStatic.getObjectLooseConnectionPeriods(w, Fleet.Truck2, Fleet.Day.AddHours(8), Fleet.Day.AddHours(13), 10);
            Assert.Equal(Fleet.Day.AddHours(12), Assert.Single(gaps).begin); // пакеты до 12:00
            Assert.Single(WebStatic.getObjectLooseConnectionPeriods(w, Fleet.Truck2, Fleet.Day.AddDays(1), Fleet.Day.AddDays(2), 10));

            ObjectsManager om = new ObjectsManager(new BaseManager(w));
            om.SetWorkWeb(Fleet.Lang);
            FObject t2 = om.getObject(Fleet.Truck2);
            // Marking truck 2's ignition for_track makes it one of the sensors
            // GetTrackSensorsPeriods reports.
            t2.sensorManager.getSensor(Fleet.Sensor(Fleet.Truck2, "ign")).SensorProperties["for_track"] = "true";
            // The track is built by hand with points at 8:00, 9:00 and 11:30. The first reported
            // period begins at 9:00.
            ApiTrack track = new ApiTrack { oid = Fleet.Truck2 };
            track.coords.Add(new TrackPoint { dt = Fleet.Day.AddHours(8), lat = 56, lon = 38 });
            track.coords.Add(new TrackPoint { dt = Fleet.Day.AddHours(9), lat = 56, lon = 38 });
            track.coords.Add(new TrackPoint { dt = Fleet.Day.AddHours(11.5), lat = 56, lon = 38.1 });
            List<SensorPoint> sp = WebStatic.GetTrackSensorsPeriods(w, t2, Fleet.Day, Fleet.Day.AddDays(1), track);
            Assert.Equal(Fleet.Day.AddHours(9), sp[0].dt);
        }

        [Fact] // Задача 3: фото трека (getTrackPhotos, getPhoto из photos_dir, BindPhotos даёт фото без места точку трека)
        public void Job3_Photos()
        {
            // Earlier photos are deleted first so a rerun still finds exactly one photo.
            w.Delete("f_photo", "object_id=" + Fleet.Car3);
            w.Insert("f_photo", new List<string> { "object_id", "ph_time", "ph_name" }, new List<string> { Fleet.Car3.ToString(), w.GetDateTime(Fleet.Day.AddHours(12).AddMinutes(3)), "p1.jpg" });
            // The photo file goes in a subfolder named after the object id under photos_dir, which
            // is stored with a trailing slash.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nt_web_photos") + "/";
            System.IO.Directory.CreateDirectory(dir + Fleet.Car3);
            System.IO.File.WriteAllBytes(dir + Fleet.Car3 + "/p1.jpg", new byte[] { 1, 2, 3 });
            w.Delete("f_server_properties", "key=photos_dir");
            w.Insert("f_server_properties", new List<string> { "key", "value" }, new List<string> { "photos_dir", dir });

            // One photo falls on the fleet day. The next day has none, and getTrackPhotos returns
            // null rather than an empty list.
            PhotoPoint ph = Assert.Single(WebStatic.getTrackPhotos(w, Fleet.Car3, Fleet.Day, Fleet.Day.AddDays(1)));
            Assert.Equal(new byte[] { 1, 2, 3 }, WebStatic.getPhoto(w, Fleet.Car3, ph.photo_name));
            Assert.Null(WebStatic.getTrackPhotos(w, Fleet.Car3, Fleet.Day.AddDays(1), Fleet.Day.AddDays(2)));
            ApiTrack track = new ApiTrack { oid = Fleet.Car3, photos = new List<PhotoPoint> { ph } };
            track.coords.Add(new TrackPoint { dt = Fleet.Day.AddHours(12), lat = 55, lon = 37 });
            track.coords.Add(new TrackPoint { dt = Fleet.Day.AddHours(12).AddMinutes(4), lat = 55.01, lon = 37 });
            // The 12:03 photo has no place, so it is bound to the 12:04 point: lat 55.01, with ddt
            // 60 s between the two times. A later getTrackPhotos returns that lat, so the binding
            // is stored.
            WebStatic.BindPhotos(w, track);
            Assert.Equal(55.01, ph.lat);
            Assert.Equal(60u, ph.ddt);
            Assert.Equal(55.01, WebStatic.getTrackPhotos(w, Fleet.Car3, Fleet.Day, Fleet.Day.AddDays(1))[0].lat);
        }

        [Fact] // Задача 3: комбайны и тахографы компании, счётчики пакетов терминалов по видимым объектам
        public void Job3_HarvestersTahographsPackets()
        {
            // Only van 4 counts as a harvester, because it has the unloading auger.
            Assert.Equal(new[] { Fleet.Van4 }, WebStatic.getOidsHarvesters(w, Fleet.CompanyId)); // шнек выгрузки - у фургона 4
            Assert.Empty(WebStatic.getOidsTahographs(w, f.GroupId));
            List<terminalPacketsInfo> pk = WebStatic.getTerminalsPackectsInfo(w, f.GroupId);
            // all_packs equals the number of packets fed for each object.
            Assert.Equal(Fleet.Truck1Packets, pk.Find(p => p.oid == Fleet.Truck1).all_packs);
            Assert.Equal(Fleet.Car3Packets, pk.Find(p => p.oid == Fleet.Car3).all_packs);
            Assert.Equal("Парк", pk.Find(p => p.oid == Fleet.Car3).company_name);
        }
    
        [Fact] // Задача 4: тревоги (зона контроля Легковой 3): последние, обновлённые, в точке, за трек, объекты тревог
        public void Job4_Alarms()
        {
            // The event text has placeholders that getAlarms fills with the object and zone names.
            ulong ev = new NORTALIN.Event.fmEvent("webev", NORTALIN.Event.fmEventCrit.Critical, "%o_name% в зоне %s_name%", Fleet.CompanyId, new List<NORTALIN.Event.fmEventAction>()).Save(w);
            var gc = new NORTALIN.geoZones.fmGeoZoneControl("webzone", ev, NORTALIN.geoZones.fmGeoZoneType.Restricted, Fleet.CompanyId, null, null);
            Assert.Equal("Ok", WebStatic.CreateGeozoneControl(w, 0, gc));
            DateTime now = DateTime.UtcNow, a2 = Fleet.Day.AddHours(12).AddMinutes(5);
            // Inserts an alarm for car 3 on this event and zone. Both rows get g_time = now, which
            // is the time updateAlarms filters on.
            Func<DateTime, DateTime?, int> alarm = (at, zt) => w.Insert("f_alarms", new List<string> { "atime", "ztime", "event_id", "atype", "o_id", "s_id", "g_time" },
                new List<string> { w.GetDateTime(at), zt == null ? "null" : w.GetDateTime(zt.Value), ev.ToString(), "1", Fleet.Car3.ToString(), gc.Uid.ToString(), w.GetDateTime(now) });
            try
            {
                // One alarm an hour ago with no ztime, and one at 12:05 that closes ten minutes
                // later.
                alarm(now.AddHours(-1), null);
                alarm(a2, a2.AddMinutes(10));
                ApiAlarm last = Assert.Single(WebStatic.getAlarms(w, f.GroupId, 10).alarms);
                Assert.Equal(Fleet.Car3Name + " в зоне webzone", last.text);
                Assert.Equal("zone_no.png", last.iconName);
                Assert.Empty(WebStatic.getAlarms(w, 987654, 10).alarms);
                // Since one minute ago both rows are new. Since five minutes ahead, none are.
                Assert.Equal(2, WebStatic.updateAlarms(w, f.GroupId, now.AddMinutes(-1)).alarms.Count);
                Assert.Empty(WebStatic.updateAlarms(w, f.GroupId, now.AddMinutes(5)).alarms);
                // The point 12:10 falls inside the 12:05–12:15 alarm. Within the fleet day, the
                // track holds only that alarm.
                Assert.Equal(a2, Assert.Single(WebStatic.getAlarmsInPoint(w, Fleet.Car3, a2.AddMinutes(5)).alarms).atm);
                Assert.Equal(a2, Assert.Single(WebStatic.getTrackAlarms(w, Fleet.Car3, Fleet.Day, Fleet.Day.AddDays(1))).atm);
                // The window from the fleet day up to now takes in both alarms.
                Assert.Equal(2, WebStatic.getAlarms(w, f.GroupId, new List<ulong> { Fleet.Car3 }, Fleet.Day, now).alarms.Count);
                Assert.Equal(Fleet.Car3Name, WebStatic.getAlarmSimpleObject(w, Fleet.Car3).name);
                Assert.Equal(4, WebStatic.getAlarmSimpleObjects(w, f.GroupId).Count); // все объекты группы парка
            }
            finally
            {
                // Alarm rows are deleted before the zone control and the event they refer to.
                w.Delete("f_alarms", "event_id=" + ev);
                w.Delete("f_geozones_control", "geozones_control_id=" + gc.Uid);
                w.Delete("f_events", "event_id=" + ev);
            }
        }
    }
}
