/*
 * Tests events and alarms on a RefsDb database. An fmEvent with its actions is saved, loaded,
 * updated and deleted. A sensor event turns a series of sensor values into alarm intervals. Object
 * and geozone-control events are linked to f_alarms rows inserted directly by SQL. fmAlarm then
 * reads those alarms by period, by track window, by update time and at a point in time, and
 * deleting by sensor or by event clears the rows, including the f_z_i links.
 */
using System;
using System.Collections.Generic;
using Xunit;
using NORTALIN.Alarms;
using NORTALIN.Base;
using NORTALIN.Event;
using NORTALIN.Sensors;
using NORTALIN.SpeedLimit;
using NORTALIN.Web;

namespace NORTALIN.Tests
{
    public class RefsDbEvents : RefsDb { public RefsDbEvents() : base("nt_refs_events") { } }

    public class EventsTests : IClassFixture<RefsDbEvents>
    {
        readonly FMWork worker;
        public EventsTests(RefsDbEvents db) { db.Use(); worker = db.worker; }

        [Fact] // Задача 7: событие с действиями — сохранение, загрузка, изменение, удаление
        public void Event_SaveLoadUpdateDelete()
        {
            fmEvent ev = new fmEvent("Перегрев", fmEventCrit.Critical, "t>90", 1,
                new List<fmEventAction> { new fmEventAction(fmEventTypeAction.SMS, new List<string> { "+7900", "+7901" }) });
            // Save returns the new event id, which is expected to be nonzero.
            Assert.NotEqual(0UL, ev.Save(worker));
            fmEvent loaded = fmEvent.Load(worker, ev.Event_id);
            Assert.Equal("Перегрев", loaded.Name);
            Assert.Equal(new List<string> { "+7900", "+7901" }, loaded.Actions[0].Event_action_data);
            loaded.Name = "Перегрев2";
            loaded.Actions.Add(new fmEventAction(fmEventTypeAction.Email, new List<string> { "a@b" }));
            // Update returns 1 here and rewrites the action list, so the reloaded event has both
            // the SMS action and the added Email action.
            Assert.Equal(1, loaded.Update(worker));
            Assert.Equal(2, fmEvent.Load(worker, ev.Event_id).Actions.Count);
            Assert.Null(loaded.Delete(worker));
            Assert.Null(fmEvent.Load(worker, ev.Event_id));
            // A second Delete of an event that is already gone returns the ErrorEventNotDelete key
            // instead of null.
            Assert.Equal("ErrorEventNotDelete", loaded.Delete(worker));
        }

        [Fact] // Слип задачи 7: fmEvent.getSpeedLimitName возвращал id ограничения скорости вместо имени
        public void Event_SpeedLimitName()
        {
            fmEvent ev = new fmEvent("Скорость", fmEventCrit.Critical, "", 1, new List<fmEventAction>());
            ev.Save(worker);
            new fmSpeedLimit("Трасса", 90, ev.Event_id, 1, 1, new List<ulong>(), new List<ulong>()).Insert(worker);
            // The limit name comes back wrapped in single quotes.
            Assert.Equal("'Трасса'", ev.getSpeedLimitName(worker));
        }

        [Fact] // Задача 7: тревоги по значениям датчика (getAlarmsList), запросы f_alarms, commitEvent и удаления
        public void EventSensor_AlarmsQueriesCommitDelete()
        {
            fmEvent ev = new fmEvent("Порог", fmEventCrit.Critical, "", 1, new List<fmEventAction>());
            ev.Save(worker);
            // Sensor 7 is inserted by SQL for object 1 so that the sensor event below can be bound
            // to it.
            worker.Execute("INSERT INTO f_sensors (sensor_id,object_id,sensor_type_id,sensor_name,order_level) VALUES (7,1,3,'Скорость',0)");
            fmEventSensor es = new fmEventSensor(ev, 50, fmEventRatio.Larger);
            es.Uid = es.Save(worker, 7);
            Assert.NotEqual(0UL, es.Uid);

            DateTime t0 = new DateTime(2024, 5, 1, 8, 0, 0);
            ApiParamValues vals = new ApiParamValues();
            // Threshold 50 with Larger, values one minute apart: 60 at minute 1 opens an alarm,
            // and 20 at minute 3 closes it. 80 at minute 4 opens a second alarm that stays open,
            // so two alarms are expected.
            double[] v = { 10, 60, 70, 20, 80 };
            for (int i = 0; i < v.Length; i++) vals.vals.Add(new ValuePoint { time = t0.AddMinutes(i), val = v[i] });
            FObject obj = new FObject(worker, 1, false, "ru-ru");
            var alarms = es.getAlarmsList(vals, obj, new Fsensor { Sensor_id = 7, SensorName = "Скорость" }, null);
            Assert.Equal(2, alarms.Count);
            Assert.Equal(t0.AddMinutes(1), alarms[0].atime);
            Assert.Equal(t0.AddMinutes(3), alarms[0].ztime);
            Assert.Equal(t0.AddMinutes(4), alarms[1].atime);

            // тревоги пишет внешний сервис; здесь — одна закрытая и одна открытая
            worker.Execute("INSERT INTO f_alarms (atime,ztime,event_id,atype,sens_event_id,o_id,s_id,s_val,g_time,need_window,need_sound) VALUES " +
                "('2024-05-01 08:01:00','2024-05-01 08:03:00'," + ev.Event_id + ",0," + es.Uid + ",1,7,60,'2024-05-01 08:01:00',0,'')," +
                "('2024-05-01 08:04:00',NULL," + ev.Event_id + ",0," + es.Uid + ",1,7,80,'2024-05-01 08:04:00',0,'')");
            fmAlarm a = new fmAlarm();
            Assert.Equal(2, a.getAlarms(worker, new List<ulong> { 1 }, t0, t0.AddHours(1), out string err).Count);
            // From minute 3.5 only the open alarm overlaps the window, because the closed one
            // ended at minute 3.
            Assert.Single(a.getTrackAlarms(worker, 1, t0.AddMinutes(3.5), t0.AddHours(1), out err));
            // isCurrentOpened is true because the second inserted row has a null ztime.
            Assert.True(es.isCurrentOpened(worker));
            // открытая тревога по объекту с тем же номером события остаётся открытой
            worker.Execute("INSERT INTO f_alarms (atime,ztime,event_id,atype,sens_event_id,o_id,s_id,s_val,g_time,need_window,need_sound) VALUES " +
                "('2024-05-01 08:05:00',NULL," + ev.Event_id + ",3," + es.Uid + ",1,99,1,'2024-05-01 08:05:00',0,'')");
            // The checks below expect this call to close the sensor's alarm while the atype 3 row
            // with s_id 99 stays open.
            es.commitEvent(worker, 1);
            Assert.True(es.isWasClosed(worker));
            Assert.Equal(1, worker.SelectCount("f_alarms", "uid", "s_id=99 and ztime is null"));
            fmAlarm.deleteAlarmsBySensor(worker, 7);
            Assert.Equal(0, worker.SelectCount("f_alarms", "uid", "s_id=7"));
        }

        [Fact] // Задача 7: событие по параметру объекта; тревоги обновлённые и на момент; удаления тревог своего типа и по событию (с f_z_i)
        public void EventObject_AlarmsUpdatedInPointAndDeletes()
        {
            fmEvent ev = new fmEvent("Параметр", fmEventCrit.Critical, "", 1, new List<fmEventAction>());
            ev.Save(worker);
            // Saving with 1 binds the parameter event to object 1.
            new fmEventObject(ev, "speed").Save(worker, 1);
            fmEventObject eo = fmEventObject.getEventsListByObjectId(worker, 1).Find(e => e.Event.Event_id == ev.Event_id);
            Assert.Equal("speed", eo.Param_name);
            Assert.Equal("'Obj1'", ev.getEvObjectsName(worker));

            ulong zone = GeoZonesTests.NewSquare(worker, "ev").geo_id;
            ulong gc = new geoZones.fmGeoZoneControl("guard", ev.Event_id, geoZones.fmGeoZoneType.Safeguard, 1, new List<ulong> { 1 }, new List<ulong> { zone }).Insert(worker);
            // The time is formatted by the worker for SQL, so the alarm times fall inside the
            // windows queried below.
            string now = worker.GetDateTime(DateTime.UtcNow);
            // The first row is an object-parameter alarm: atype 3, with sens_event_id set to
            // eo.Uid. The second is a geozone-control alarm: atype 1, with s_id holding the
            // control id gc.
            worker.Execute("INSERT INTO f_alarms (atime,ztime,event_id,atype,sens_event_id,o_id,s_id,s_val,g_time,need_window,need_sound) VALUES " +
                "('" + now + "',NULL," + ev.Event_id + ",3," + eo.Uid + ",1,0,1,'" + now + "',0,'')," +
                "('" + now + "',NULL," + ev.Event_id + ",1,0,1," + gc + ",1,'" + now + "',0,'')");
            // Links object 1 to the control in f_z_i; deleteAlarmsByEvent is expected to remove
            // this row too.
            worker.Execute("INSERT INTO f_z_i (oid,zid) VALUES (1," + gc + ")");
            fmAlarm a = new fmAlarm();
            Assert.Equal(2, a.getUpdatedAlarms(worker, new List<ulong> { 1 }, DateTime.UtcNow.AddMinutes(-1), out string err).Count);
            Assert.Equal(2, a.getAlarmsInPoint(worker, new fmAlarmObject { uid = 1, name = "Obj1" }, DateTime.UtcNow.AddMinutes(1), out err).Count);
            // Deleting the object event returns 1 and removes its own atype 3 alarm, so only the
            // geozone alarm is left for the event.
            Assert.Equal(1, eo.Delete(worker));
            Assert.Equal(1, worker.SelectCount("f_alarms", "uid", "event_id=" + ev.Event_id));
            fmAlarm.deleteAlarmsByEvent(worker, ev.Event_id);
            Assert.Equal(0, worker.SelectCount("f_alarms", "uid", "event_id=" + ev.Event_id));
            Assert.Equal(0, worker.SelectCount("f_z_i", "oid", "zid=" + gc));
        }
    }
}
