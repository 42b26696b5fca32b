/*
 * Tests geozone logic against its own refs database and, in one test, against the Fleet database.
 * It covers zone creation and area, point-in-zone checks for polygon, radius and line zones, and
 * entrances, alarms and route visits along small made-up tracks. It also covers the web deletion
 * calls, which refuse while a speed limit, an agriculture unit or a non-empty group still refers
 * to a zone. NewSquare and Track build a 0.01° square and a four-point track across it, and
 * several tests reuse them, so the same entry at minute 1 and exit at minute 3 recur. Several
 * tests leave their zones and events in the database.
 */
using System;
using System.Collections.Generic;
using Xunit;
using NORTALIN.Agriculture;
using NORTALIN.Base;
using NORTALIN.Event;
using NORTALIN.geoZones;
using NORTALIN.Routes;
using NORTALIN.SpeedLimit;
using NORTALIN.Web;

namespace NORTALIN.Tests
{
    /// <summary>
    /// This subclass only fixes the database name given to RefsDb, so xUnit creates one such
    /// database fixture for GeoZonesTests.
    /// </summary>
    public class RefsDbGeoZones : RefsDb { public RefsDbGeoZones() : base("nt_refs_geozones") { } }

    public class GeoZonesTests : IClassFixture<RefsDbGeoZones>
    {
        readonly FMWork worker;
        /// <summary>
        /// xUnit builds a new test-class instance for every test, so db.Use() runs before each
        /// test, before the worker is taken.
        /// </summary>
        public GeoZonesTests(RefsDbGeoZones db) { db.Use(); worker = db.worker; }

        /// <summary>Квадрат 0.01° x 0.01° (55.00–55.01 с.ш., 37.00–37.01 в.д.).</summary>
        internal static fmGeoZone NewSquare(FMWork worker, string name)
        {
            // A geo_type 2 zone with corners numbered 0 to 3 around the square, for company 1.
            fmGeoZone z = new fmGeoZone { geo_name = name, company_id = 1, geo_type = 2 };
            z.points.AddRange(new[] { new fmGeoZonePoint(55.00, 37.00, 0), new fmGeoZonePoint(55.01, 37.00, 1), new fmGeoZonePoint(55.01, 37.01, 2), new fmGeoZonePoint(55.00, 37.01, 3) });
            // createGeoZone returns null on success and sets geo_id, which later tests use for
            // links and deletes.
            Assert.Null(z.createGeoZone(worker));
            return z;
        }

        /// <summary>Трек через квадрат по широте 55.005: снаружи, внутри (2 точки), снаружи; скорость 90 внутри.</summary>
        internal static ApiTrack Track(DateTime t0)
        {
            // Points are one minute apart, each with dst 0.25. Longitudes 36.99 and 37.02 lie
            // outside the 37.00–37.01 square, while 37.003 and 37.007 lie inside and carry speed
            // 90.
            ApiTrack track = new ApiTrack { coords = new List<TrackPoint>() };
            double[] lons = { 36.99, 37.003, 37.007, 37.02 };
            for (int i = 0; i < lons.Length; i++)
                track.coords.Add(new TrackPoint { lat = 55.005, lon = lons[i], dt = t0.AddMinutes(i), speed = i == 1 || i == 2 ? 90 : 40, dst = 0.25 });
            return track;
        }

        [Fact] // Задача 6: геозона — создание, площадь (ProjNET UTM), попадание точки, въезды по треку, загрузка из БД
        public void GeoZone_CreateSquareEntrances()
        {
            fmGeoZone z = NewSquare(worker, "square");
            Assert.InRange(z.getSquare(), 70.0, 72.0); // 1112 м x 638 м ≈ 71 га
            // The three-argument constructor reads the zone back from the database, so the point
            // checks below run on the stored points rather than on z.
            fmGeoZone loaded = new fmGeoZone(worker, z.geo_id, true);
            Assert.Equal(4, loaded.points.Count);
            Assert.True(loaded.pointIntoZone(55.005, 37.005));
            Assert.False(loaded.pointIntoZone(55.005, 37.02));
            DateTime t0 = new DateTime(2024, 5, 1, 8, 0, 0);
            var ents = loaded.getZoneEntrances(Track(t0));
            Assert.Single(ents);
            // The entrance ends at minute 3, the first point back outside, not at minute 2, the
            // last point inside.
            Assert.Equal(t0.AddMinutes(1), ents[0].begin);
            Assert.Equal(t0.AddMinutes(3), ents[0].end);
            // With 2 as the second argument the call succeeds and returns "Ok - id:" plus the id.
            // The next line checks that the zone's point rows are removed too.
            Assert.Equal("Ok - id:" + z.geo_id, WebStatic.deleteGeoZone(worker, 2, z.geo_id, "ru-ru"));
            Assert.Equal(0, worker.SelectCount("f_geozones_points", "geo_id", "geo_id=" + z.geo_id));
        }

        [Fact] // Задача 6: точка и линия — попадание в радиус
        public void PointIntoZone_PointAndLine()
        {
            fmGeoZone p = new fmGeoZone { geo_type = 0, radius = 100 };
            p.points.Add(new fmGeoZonePoint(55.0, 37.0, 0));
            // correctMaxRectOnRadius is called once the points are set and before pointIntoZone,
            // on zones that exist only in memory.
            p.correctMaxRectOnRadius();
            Assert.True(p.pointIntoZone(55.0005, 37.0)); // ~56 м
            Assert.False(p.pointIntoZone(55.002, 37.0)); // ~222 м
            fmGeoZone l = new fmGeoZone { geo_type = 1, radius = 50 };
            l.points.AddRange(new[] { new fmGeoZonePoint(55.0, 37.0, 0), new fmGeoZonePoint(55.0, 37.01, 1) });
            l.correctMaxRectOnRadius();
            Assert.True(l.pointIntoZone(55.0003, 37.005)); // ~33 м от линии
            Assert.False(l.pointIntoZone(55.001, 37.005)); // ~111 м
            fmGeoZone d = new fmGeoZone { geo_type = 1, radius = 50 }; // линия из двух совпадающих точек
            d.points.AddRange(new[] { new fmGeoZonePoint(55.0, 37.0, 0), new fmGeoZonePoint(55.0, 37.0, 1) });
            d.correctMaxRectOnRadius();
            // Worked numbers: 0.0004° of latitude ≈ 44 m, and 0.0007° of longitude at 55° ≈ 45 m,
            // which together give about 63 m, beyond the 50 m radius.
            Assert.False(d.pointIntoZone(55.0004, 37.0007)); // ~63 м
        }

        [Fact] // Задача 6: deleteGeoZone отказывает без прав и пока зона в ограничении скорости; ограничение скорости по треку
        public void DeleteGeoZone_RefusalsAndSpeedLimit()
        {
            fmGeoZone z = NewSquare(worker, "speed");
            // The event is saved first because the speed limit takes its id. The limit's last list
            // holds the square's id.
            ulong ev = new fmEvent("ev", fmEventCrit.Critical, "msg", 1, new List<fmEventAction>()).Save(worker);
            fmSpeedLimit sl = new fmSpeedLimit("sl60", 60, ev, 1, 0, new List<ulong> { 1 }, new List<ulong> { z.geo_id });
            Assert.NotEqual(0UL, sl.Insert(worker));
            // With 1 as the second argument the permission message comes back even though the
            // speed limit exists, which shows permissions are checked before references. With 2
            // the reply names the blocking limit after a colon.
            Assert.Equal(WebStatic.lang.translate("PermissionsNotEnough", "ru-ru"), WebStatic.deleteGeoZone(worker, 1, z.geo_id, "ru-ru"));
            Assert.StartsWith(WebStatic.lang.translate("ErrorGeoSpeedLimits", "ru-ru") + ": sl60", WebStatic.deleteGeoZone(worker, 2, z.geo_id, "ru-ru"));

            DateTime t0 = new DateTime(2024, 5, 1, 8, 0, 0);
            // Only the two points inside the zone run at 90 against the limit of 60, so exactly
            // one period results, from minute 1 to minute 3.
            var periods = fmSpeedLimit.Load(worker, sl.Uid).getAlarmsPeriods(worker, Track(t0));
            Assert.Single(periods);
            Assert.Equal(t0.AddMinutes(1), periods[0].begin);
            Assert.Equal(t0.AddMinutes(3), periods[0].end);
        }

        [Fact] // Слип задачи 6: fmFuelingZoneControl.DeleteByObjectId удалял привязки контроля геозон, а не свои
        public void FuelingZoneControl_DeleteByObjectId_OwnTable()
        {
            fmGeoZone z = NewSquare(worker, "fuel");
            ulong ev = new fmEvent("ev2", fmEventCrit.Critical, "msg", 1, new List<fmEventAction>()).Save(worker);
            Assert.NotEqual(0UL, new fmGeoZoneControl("gc", ev, fmGeoZoneType.Safeguard, 1, new List<ulong> { 1 }, new List<ulong> { z.geo_id }).Insert(worker));
            Assert.NotEqual(0UL, new fmFuelingZoneControl("fc", ev, fmFuelingZoneType.always, 1, new List<ulong> { 1 }, new List<ulong> { z.geo_id }).Insert(worker));
            // The zone-control link rows for object 1 are counted before the delete, so the last
            // assertion can show that DeleteByObjectId leaves them unchanged.
            int guarded = worker.SelectCount("f_geozones_control_obj", "object_id", "object_id=1");
            fmFuelingZoneControl.DeleteByObjectId(worker, 1);
            Assert.Equal(0, worker.SelectCount(fmFuelingZoneControl.obj_table_name, "object_id", "object_id=1"));
            Assert.NotEqual(0, guarded);
            Assert.Equal(guarded, worker.SelectCount("f_geozones_control_obj", "object_id", "object_id=1"));
        }

        [Fact] // Задача 6: охранная зона — тревоги вне зоны по треку (getZoneAlarms); маршрут A→B — рейс от выезда из A до въезда в B
        public void ControlZoneAlarms_RouteVisits()
        {
            fmGeoZone a = NewSquare(worker, "routeA");
            fmGeoZone b = new fmGeoZone { geo_name = "routeB", company_id = 1, geo_type = 0, radius = 200 };
            // Zone B is a 200 m circle at longitude 37.03. The two extra track points, at minute 4
            // on B and minute 5 further east, carry the track beyond the square.
            b.points.Add(new fmGeoZonePoint(55.005, 37.03, 0));
            Assert.Null(b.createGeoZone(worker));
            DateTime t0 = new DateTime(2024, 5, 1, 8, 0, 0);
            ApiTrack track = Track(t0);
            track.coords.Add(new TrackPoint { lat = 55.005, lon = 37.03, dt = t0.AddMinutes(4), dst = 0.25 });
            track.coords.Add(new TrackPoint { lat = 55.005, lon = 37.05, dt = t0.AddMinutes(5), dst = 0.25 });

            ulong ev = new fmEvent("ev3", fmEventCrit.Critical, "", 1, new List<fmEventAction>()).Save(worker);
            fmGeoZoneControl gc = new fmGeoZoneControl("guard", ev, fmGeoZoneType.Safeguard, 1, new List<ulong> { 1 }, new List<ulong> { a.geo_id });
            gc.Insert(worker);
            var alarms = fmGeoZoneControl.Load(worker, gc.Uid).getZoneAlarms(worker, track);
            // The safeguard alarms cover time outside A. The first ends at minute 1 when the track
            // enters. The second starts at minute 3 when it leaves, and it is still open at the
            // last point, hence unEnded.
            Assert.Equal(2, alarms.Count);
            Assert.Equal(t0.AddMinutes(1), alarms[0].end);
            Assert.Equal(t0.AddMinutes(3), alarms[1].begin);
            Assert.True(alarms[1].unEnded);

            fmRoute route = new fmRoute("A-B", 1, new List<fmRoutePoint> { new fmRoutePoint(0, a.geo_id), new fmRoutePoint(0, b.geo_id) }, new List<ulong> { 1 });
            Assert.NotEqual(0UL, route.Save(worker));
            // The route visit runs from leaving A at minute 3 to entering B at minute 4, and both
            // route points count as visited.
            var visits = fmRoute.Load(worker, route.Route_id).getRouteVisits(worker, track, 0);
            Assert.Single(visits);
            Assert.Equal(t0.AddMinutes(3), visits[0].start_time);
            Assert.Equal(t0.AddMinutes(4), visits[0].end_time);
            Assert.Equal(2, visits[0].visited_points.Count);
        }

        [Fact] // Задача 6: fmGeoZoneReports.getGeoZoneEntrances по треку грузовика 1 парка (стоянка 08:00–08:30 у 55°45', обратный путь днём)
        public void GeoZoneReports_Entrances_FleetTruck()
        {
            using FMWork fw = Fleet.Worker();
            fmGeoZone z = new fmGeoZone { geo_name = "stop1", company_id = Fleet.CompanyId, geo_type = 2 };
            // The square covers 55.74–55.76 × 37.49–37.51. Its first entrance must begin between
            // 07:48 and 08:00 and end between 08:30 and 08:36, and the second must begin after
            // 11:30.
            z.points.AddRange(new[] { new fmGeoZonePoint(55.74, 37.49, 0), new fmGeoZonePoint(55.76, 37.49, 1), new fmGeoZonePoint(55.76, 37.51, 2), new fmGeoZonePoint(55.74, 37.51, 3) });
            Assert.Null(z.createGeoZone(fw));
            try
            {
                BaseManager bm = new BaseManager(fw);
                // SetWorkWeb is called on a manager built over bm before getGeoZoneEntrances is
                // handed the same bm.
                new ObjectsManager(bm).SetWorkWeb(Fleet.Lang);
                var res = new fmGeoZoneReports().getGeoZoneEntrances(bm, Fleet.Truck1, z.geo_id, Fleet.Day, Fleet.Day.AddDays(1));
                Assert.Equal("Ok", res.result);
                Assert.Equal(2, res.entrances.Count);
                Assert.InRange(res.entrances[0].dt_in, Fleet.Day.AddHours(7.8), Fleet.Day.AddHours(8));
                Assert.InRange(res.entrances[0].dt_out, Fleet.Day.AddHours(8.5), Fleet.Day.AddHours(8.6));
                Assert.True(res.entrances[1].dt_in > Fleet.Day.AddHours(11.5));
            }
            finally { z.deleteGeoZone(fw); }
        }

        [Fact] // Задача 6: контроль заправок «вне зон» — заправка в зоне не тревога, вне зоны тревога (после загрузки из БД)
        public void FuelingControl_OutZones_IsAlarm()
        {
            fmGeoZone z = NewSquare(worker, "base");
            ulong ev = new fmEvent("ev4", fmEventCrit.Critical, "", 1, new List<fmEventAction>()).Save(worker);
            ulong uid = new fmFuelingZoneControl("depot", ev, fmFuelingZoneType.out_zones, 1, new List<ulong> { 1 }, new List<ulong> { z.geo_id }).Insert(worker);
            fmFuelingZoneControl fc = fmFuelingZoneControl.Load(worker, uid);
            // The point 55.005/37.005 is the square's centre and 37.02 lies east of it. With
            // out_zones, only the outside point raises an alarm.
            Assert.False(fc.IsAlarm(worker, 55.005, 37.005));
            Assert.True(fc.IsAlarm(worker, 55.005, 37.02));
        }

        [Fact] // Задача 6: платные дороги «Платон» — въезд делится при переходе с одного участка на другой
        public void PlatonZone_EntrancesSplitByWay()
        {
            // Two adjacent line sections on latitude 55.0, M1 from 37.00 to 37.01 and M2 from
            // 37.01 to 37.02. They are built in memory only, and 50 is passed as the last
            // argument.
            fmPlatonZone m1 = new fmPlatonZone { name = "M1" }, m2 = new fmPlatonZone { name = "M2" };
            m1.points.AddRange(new[] { new fmGeoZonePoint(55.0, 37.00, 0), new fmGeoZonePoint(55.0, 37.01, 1) });
            m2.points.AddRange(new[] { new fmGeoZonePoint(55.0, 37.01, 0), new fmGeoZonePoint(55.0, 37.02, 1) });
            DateTime t0 = new DateTime(2024, 5, 1, 8, 0, 0);
            ApiTrack track = new ApiTrack { coords = new List<TrackPoint>() };
            double[] lons = { 37.002, 37.006, 37.015, 37.03 };
            for (int i = 0; i < lons.Length; i++) track.coords.Add(new TrackPoint { lat = 55.0, lon = lons[i], dt = t0.AddMinutes(i), dst = 0.3 });
            var ents = fmPlatonZone.getZoneEntrances(track, new List<fmPlatonZone> { m1, m2 }, 50);
            // The point at 37.015 already lies on M2, so M1's entrance ends at minute 2. The point
            // at 37.03 lies past both sections, so M2's entrance ends at minute 3.
            Assert.Equal(2, ents.Count);
            Assert.Equal("M1", ents[0].routeName);
            Assert.Equal(t0.AddMinutes(2), ents[0].end);
            Assert.Equal("M2", ents[1].routeName);
            Assert.Equal(t0.AddMinutes(3), ents[1].end);
        }

        [Fact] // Задача 6: группа геозон — удаление отказывает, пока в группе есть зона, потом удаляет
        public void GeoZoneGroup_DeleteRefusedWhileNotEmpty()
        {
            fmGeoZoneGroup g = new fmGeoZoneGroup { group_name = "Склады", company_id = 1 };
            Assert.Null(g.createGroup(worker));
            fmGeoZone z = new fmGeoZone { geo_name = "store", company_id = 1, group_id = g.group_id, geo_type = 0 };
            z.points.Add(new fmGeoZonePoint(55.0, 37.0, 0));
            Assert.Null(z.createGeoZone(worker));
            // While the zone is in the group, the call returns the bare key
            // "ErrorGroupGeoGeozones"; this call takes no language argument. Once the zone is
            // deleted, the same call returns Ok with the group id.
            Assert.Equal("ErrorGroupGeoGeozones", WebStatic.deleteGeoZoneGroup(worker, 2, g.group_id));
            Assert.Null(z.deleteGeoZone(worker));
            Assert.Equal("Ok - id:" + g.group_id, WebStatic.deleteGeoZoneGroup(worker, 2, g.group_id));
        }

        [Fact] // Задача 6: агро-подразделение из геозон; пока зона в нём — deleteGeoZone отказывает
        public void Agriculture_HoldsZoneFromDelete()
        {
            fmGeoZone z = NewSquare(worker, "field");
            fmAgriculture agri = new fmAgriculture("Отделение 1", "#00ff00", 1, new List<ulong> { z.geo_id });
            Assert.NotEqual(0UL, agri.Save(worker));
            // The reloaded unit must list exactly the one zone it was saved with.
            Assert.Equal(new List<ulong> { z.geo_id }, fmAgriculture.Load(worker, agri.Uid).GeoZones);
            // The refusal text is the translated ErrorAgriLimits followed by the unit's name.
            // After agri.Delete returns null, the zone delete succeeds.
            Assert.Equal(WebStatic.lang.translate("ErrorAgriLimits", "ru-ru") + ": Отделение 1", WebStatic.deleteGeoZone(worker, 2, z.geo_id, "ru-ru"));
            Assert.Null(agri.Delete(worker));
            Assert.StartsWith("Ok - id:", WebStatic.deleteGeoZone(worker, 2, z.geo_id, "ru-ru"));
        }
    }
}
