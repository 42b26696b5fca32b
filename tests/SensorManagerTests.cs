/*
 * Tests for the sensor subsystem run against a ProgramDb database under its own name. Each test
 * creates an object with named sensors through db.MakeObject and writes raw rows straight into the
 * object's f_d_<id> table with Packet. It then reloads the object with Load and checks
 * SensorManager loading, the live state in f_o_i, sensor create/change/delete, composite sensors,
 * calibration and several counters. Sid finds a sensor id from an object and a system name.
 * Per-sensor data columns are named by a prefix plus that id, such as dut or probeg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NORTALIN.Base;
using NORTALIN.CompositSensor;
using NORTALIN.Sensors;
using NORTALIN.Web;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>
    /// The fixture is created once per test class with its own database name, so objects made by
    /// different tests share one database.
    /// </summary>
    public class SensorsDb : ProgramDb
    {
        public SensorsDb() : base("nt_prog_sens") { }
    }

    /// <summary>Задачи 1, 2, 4, 6 issue 8: модель датчиков, живое состояние, изменения датчиков, составные датчики.</summary>
    public class SensorManagerTests : IClassFixture<SensorsDb>
    {
        private readonly SensorsDb db;
        public SensorManagerTests(SensorsDb db) { this.db = db; }

        /// <summary>
        /// f_sensors is joined with f_sensors_types on the type id, and the sensor_id comes back as
        /// a string; sys_name goes into the where text without quotes, as the other where strings
        /// in these tests do.
        /// </summary>
        private static string Sid(FMWork w, ulong oid, string sys_name) =>
            w.SelectField(new List<string> { "f_sensors", "f_sensors_types" }, "sensor_id", "f_sensors.sensor_type_id=f_sensors_types.sensor_type_id and object_id=" + oid + " and sensor_sys_name=" + sys_name);

        private static FObject Load(FMWork w, ulong oid)
        {
            // SetWorkWeb builds the object's sensors; the tests use them through o.sensorManager.
            FObject o = new FObject(w, w.SelectRow("f_objects", "object_id=" + oid));
            o.SetWorkWeb("ru-ru");
            return o;
        }

        private static void Packet(FMWork w, ulong oid, DateTime t, params string[] colVal)
        {
            // p_time and s_time are both set to t.
            List<string> cols = new List<string> { "p_time", "s_time" }, vals = new List<string> { w.GetDateTime(t), w.GetDateTime(t) };
            // Each argument is split at '=' into a column name and a value, so a value must not
            // contain '='.
            foreach (string cv in colVal) { cols.Add(cv.Split('=')[0]); vals.Add(cv.Split('=')[1]); }
            w.Insert("f_d_" + oid, cols, vals);
        }

        [Fact] // Задача 1: SetWorkWeb по объекту (≤50 объектов) и пакетно (>50): датчики, входы, свойства; датчик без входа — в BadSensors
        public void SetWorkWeb_PerObjectAndBulk()
        {
            FMWork w = db.Worker;
            // The object gets the ign, pulse and dut sensors; the gps sensor checked below is
            // present as well.
            ulong oid = db.MakeObject("job1", "200001", "ign", "pulse", "dut");
            string pulse = Sid(w, oid, "pulse"), dut = Sid(w, oid, "dut");
            // Removing the pulse sensor's input link makes it the sensor without an input that
            // should end up in BadSensors.
            w.Delete("f_sensors_in", "sensor_id=" + pulse);
            w.Insert("f_properties", new List<string> { "key", "value", "object_id", "sensor_id", "vis" }, new List<string> { "calibration", "0_0;10_100", oid.ToString(), dut, "1" });
            // The same checks run twice: first with the objects already in the database, then
            // after 50 bare objects are added, so that the object count passes 50 and the bulk
            // loading path is used.
            foreach (bool bulk in new[] { false, true })
            {
                for (int i = 0; bulk && i < 50; i++)
                    w.Insert("f_objects", new List<string> { "group_id", "object_name", "imei", "protocol_id", "last_change" }, new List<string> { db.Group.ToString(), "bare" + i, "9" + i, "1", w.GetDateTime(DateTime.UtcNow) });
                ObjectsManager om = new ObjectsManager(new BaseManager(w));
                om.SetWorkWeb("ru-ru");
                // This relies on the database holding at most 50 objects before the second pass.
                Assert.Equal(bulk, om.Objs.Count > 50);
                SensorManager sm = om.getObject(oid).sensorManager;
                // The first three gps inputs must come in this order: lat1, lon1, speed1.
                Assert.Equal(new[] { "lat1", "lon1", "speed1" }, sm.getSensor("gps").InSensors.Take(3).Select(i => i.SensorIn.sensor_sys_name));
                Assert.Equal("lls1", sm.getSensor("dut").InSensors[0].SensorIn.sensor_sys_name);
                Assert.Equal("0_0;10_100", sm.getSensor("dut").SensorProperties["calibration"]);
                // The pulse sensor is the single bad sensor and cannot be reached through
                // getSensor.
                Assert.Equal(ulong.Parse(pulse), Assert.Single(sm.BadSensors).sensorId);
                Assert.Null(sm.getSensor(ulong.Parse(pulse)));
            }
            w.Delete("f_objects", "object_name like bare%");
        }

        [Fact] // Задача 2: LoadForML — живое состояние в f_o_i (как его читает WebMOI) и флаги датчиков без данных
        public void LoadForML_FillsFoiAndNullFlags()
        {
            FMWork w = db.Worker;
            ulong oid = db.MakeObject("job2", "200002", "ign", "pulse");
            // t1 is 21:00 UTC on the day before, and t2 is ten minutes later.
            DateTime t1 = DateTime.UtcNow.Date.AddHours(-3), t2 = t1.AddMinutes(10);
            string probeg = "probeg" + Sid(w, oid, "gps"), ign = Sid(w, oid, "ign");
            Packet(w, oid, t1, "lat1=55.75", "lon1=37.61", "speed1=0", "sat1=9", "di1=0", probeg + "=0");
            // The second packet is the newest, so its position 55.76/37.62 and angle 90 are the
            // live state asserted below.
            Packet(w, oid, t2, "lat1=55.76", "lon1=37.62", "speed1=40", "angle1=90", "sat1=10", "di1=1", probeg + "=1200");
            // пакеты вписаны мимо NewSensorsData: флаги «нет данных», поставленные при создании датчиков, сбрасываются как в UpdateUtils
            w.Execute("truncate table f_sensors_nulls");
            // Both null-flag tables are emptied, so any flag present afterwards was set by
            // LoadForML.
            w.Execute("truncate table f_sensors_nulls2");
            Load(w, oid).sensorManager.LoadForML();

            // getApiMOI reads back the live state that LoadForML wrote to f_o_i.
            ObjUpdInfo moi = FOI.getApiMOI(w, 0, oid, false);
            Assert.Equal(55.76, moi.lat, 6);
            Assert.Equal(37.62, moi.lon, 6);
            Assert.Equal(90, moi.dir);
            Assert.Matches("\\|" + ign + ":[0-9]+:v1", w.SelectField("f_o_i", "sens", "oid=" + oid + " and sid=0")); // состояния датчиков FOI2 — в строке sid=0
            // The packets hold no pulse column but do hold di1, so only pulse is flagged as having
            // no data.
            Assert.Equal(1, w.SelectCount("f_sensors_nulls", "sensor_id", "sensor_id=" + Sid(w, oid, "pulse")));
            Assert.Equal(0, w.SelectCount("f_sensors_nulls", "sensor_id", "sensor_id=" + ign));
        }

        [Fact] // Задача 4: CreateSensor/ChangeSensor/DeleteSensor/DeleteAllSensors, проверка прав, getWSSS, getExportSensors, getSupportedSensors, getINSensors
        public void SensorChanges_CreateChangeDelete()
        {
            FMWork w = db.Worker;
            ulong oid = db.MakeObject("job4", "200004");
            // An operator user, used to check that sensor creation is refused without rights.
            ulong op = db.AddUser(fmPermisType.Operator);
            SensorManager sm = Load(w, oid).sensorManager;
            uint dutType = uint.Parse(w.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=dut"));
            Assert.Contains(sm.getSupportedSensors(), k => k.Key == dutType && k.Value == "sensor_dut_name");
            // getINSensors proposes the inputs for the dut type: lls1 is filled in, while the
            // optional second input is left null.
            List<SensorInDescr> ins = sm.getINSensors(0, dutType);
            Assert.Equal("lls1", ins[0].SensorIn.sensor_sys_name);
            Assert.Null(ins[1].SensorIn); // необязательный вход extpwr не выбирается сам
            // The refusal comes back as the translated PermissionsNotEnough text, not as an
            // exception.
            Assert.Equal(WebStatic.lang.translate("PermissionsNotEnough", "ru-ru"), sm.CreateSensor(op, dutType, ins, null, "", true, "ru-ru"));

            List<ObjectParamClass> props = new List<ObjectParamClass> { new ObjectParamClass { sys_name = "calibration", value = "0_0;100_50" } };
            // User 0 creates the sensor with the name Бак, the calibration property and visibility
            // on.
            string res = sm.CreateSensor(0, dutType, ins, props, "Бак", true, "ru-ru");
            Assert.StartsWith("Ok - id:", res);
            // The new id follows the eight-character "Ok - id:" prefix.
            ulong sid = ulong.Parse(res.Substring(8));
            string f_d = "f_d_" + oid, col = "dut" + sid;
            Assert.Equal("Бак", w.SelectField("f_sensors", "sensor_name", "sensor_id=" + sid));
            Assert.Equal(ins[0].SensorIn.protocol_sensor_id.ToString(), w.SelectField("f_sensors_in", "protocol_sensor_in", "sensor_id=" + sid));
            Assert.Equal("0_0;100_50", w.SelectField("f_properties", "value", "sensor_id=" + sid + " and key=calibration"));
            // Creating the sensor adds a data column dut<id> to the object's table, with an index
            // named p_time_ plus that column.
            Assert.Contains(col, w.GetFieldsInTable(f_d));
            Assert.Contains("p_time_" + col, w.GetIndexesInTable(f_d));
            Assert.Contains(sm.getWSSS(), s => s.sid == sid);
            // The exported sensor lists its properties as "key=value" strings.
            Assert.Contains("calibration=0_0;100_50", Assert.Single(sm.getExportSensors(), s => s.sid == sid).props);

            props[0].value = "0_0;100_80";
            // Passing false sets sensor_vis to "0"; the name and calibration are rewritten in the
            // same call.
            Assert.Equal("Ok", sm.ChangeSensor(0, sid, ins, props, "Бак 2", false));
            Assert.Equal("Бак 2", w.SelectField("f_sensors", "sensor_name", "sensor_id=" + sid));
            Assert.Equal("0", w.SelectField("f_sensors", "sensor_vis", "sensor_id=" + sid));
            Assert.Equal("0_0;100_80", w.SelectField("f_properties", "value", "sensor_id=" + sid + " and key=calibration"));

            Assert.Equal("Ok - id:" + sid, sm.DeleteSensor(0, sid));
            // Deleting the sensor drops its data column, input links and properties.
            Assert.DoesNotContain(col, w.GetFieldsInTable(f_d));
            // The sum is 0 only if both tables are clear of the sensor.
            Assert.Equal(0, w.SelectCount("f_sensors_in", "sensor_id", "sensor_id=" + sid) + w.SelectCount("f_properties", "key", "sensor_id=" + sid));
            // DeleteAllSensors returns the object id and leaves no f_sensors rows for the object.
            Assert.Equal("Ok - id:" + oid, sm.DeleteAllSensors(0, false));
            Assert.Equal(0, w.SelectCount("f_sensors", "sensor_id", "object_id=" + oid));
        }

        [Fact] // Задача 6: FCompositSensor — сохранение, загрузка, изменение, удаление; формула над элементами даёт значения виртуального датчика
        public void CompositSensor_SaveLoadUpdateDelete_Formula()
        {
            FMWork w = db.Worker;
            ulong oid = db.MakeObject("job6", "200006", "ign", "pulse");
            DateTime t = DateTime.UtcNow.Date.AddHours(-5);
            // Packets at t, t+1 and t+2 minutes: ignition 1 with 10 pulses, ignition 0 with 10
            // pulses, ignition 1 with 2 pulses.
            Packet(w, oid, t, "di1=1", "cnt1=10");
            Packet(w, oid, t.AddMinutes(1), "di1=0", "cnt1=10");
            Packet(w, oid, t.AddMinutes(2), "di1=1", "cnt1=2");
            // «зажигание = 1 и импульсы > 5»
            FCompositSensor c = new FCompositSensor { name = "Работа", objectId = oid };
            c.elements.Add(new FCompositElement { sid = ulong.Parse(Sid(w, oid, "ign")), elType = FCompositElementType.Sensor, actionType = FCompositActionType.Equals, value = "1" });
            c.elements.Add(new FCompositElement { elType = FCompositElementType.Operand, actionType = FCompositActionType.And, value = "" });
            c.elements.Add(new FCompositElement { sid = ulong.Parse(Sid(w, oid, "pulse")), elType = FCompositElementType.Sensor, actionType = FCompositActionType.Greater, value = "5" });
            // Save also creates the virtual sensor kept in fSensorId; ext carries the error text
            // shown if Save fails.
            Assert.True(c.Save(w, out string ext, "ru-ru", 0), ext);

            FCompositSensor loaded = FCompositSensor.LoadById(w, c.id, false);
            Assert.Equal(c.fSensorId, loaded.fSensorId);
            // The stored formula reads back as asserted, with the And operand written as "and".
            Assert.Equal("0=1 and 0>5", loaded.GetFormulaString());
            // A freshly loaded object exposes the composite as an ordinary sensor under fSensorId,
            // with no bad sensors.
            Fsensor v = Load(w, oid).sensorManager.getSensor(c.fSensorId);
            Assert.Empty(Load(w, oid).sensorManager.BadSensors);
            // без зажигания импульсный датчик значения не даёт — точка пропускается
            List<ValuePoint> vals = ((ApiParamValues)v.GetSensorData(t, t.AddMinutes(5), "graph")).vals;
            // Only the points at t and t+2 remain; the one at t+1 is skipped, as the comment above
            // says.
            Assert.Equal(new[] { t, t.AddMinutes(2) }, vals.Select(p => p.time));
            // At t ignition is 1 and 10 > 5, giving 1; at t+2 ignition is 1 but 2 is not > 5,
            // giving 0.
            Assert.Equal(new[] { 1.0, 0 }, vals.Select(p => p.val));

            c.elements[2].value = "1";
            // Update rewrites the stored elements, so the reloaded formula shows the new threshold
            // 1.
            Assert.True(c.Update(w, out ext, "ru-ru", 0), ext);
            Assert.Equal("0=1 and 0>1", FCompositSensor.LoadById(w, c.id, false).GetFormulaString());
            Assert.True(FCompositSensor.Delete(w, c.id, "ru-ru", 0));
            // After Delete, LoadById returns null and both the virtual sensor and its element rows
            // are gone.
            Assert.Null(FCompositSensor.LoadById(w, c.id, true));
            Assert.Equal(0, w.SelectCount("f_sensors", "sensor_id", "sensor_id=" + c.fSensorId) + w.SelectCount(FCompositElement.tableName, "composit_id", "composit_id=" + c.id));
        }

        [Fact] // Ошибка из issue 8: calibration в 3 и 4 точки — линейная интерполяция по всем точкам, а не только по первым двум
        public void Calibration_ThreeAndFourPoints_Piecewise()
        {
            // 15 lies between 10_100 and 20_120: 100 + (15−10)/(20−10)·20 = 110; a line through
            // only the first two points would give 150.
            Assert.Equal(110.0, new calibration("0_0;10_100;20_120").getCalibrValue(15), 9);
            // 25 lies between 20_120 and 30_180: 120 + 0.5·60 = 150; a line through only the first
            // two points would give 250.
            Assert.Equal(150.0, new calibration("0_0;10_100;20_120;30_180").getCalibrValue(25), 9);
        }

        [Fact] // Ошибки из issue 8: Fsensor.GetCountNulls (число пустых строк, а не id первой), f_sensor_pulse laststate (повтор с p_time< прочитанной строки), f_sensor_motohours.CalcNewData (счётчик растёт на часы между пакетами)
        public void Slips_CountNulls_PulseLaststate_MotohoursCounter()
        {
            FMWork w = db.Worker;
            ulong oid = db.MakeObject("slips", "200007", "ign", "pulse", "allmotohours", "dut");
            string dut = "dut" + Sid(w, oid, "dut"), pulse = Sid(w, oid, "pulse");
            w.Insert("f_properties", new List<string> { "key", "value", "object_id", "sensor_id", "vis" }, new List<string> { "filtering", "1000_NaN", oid.ToString(), pulse, "1" });
            DateTime t = DateTime.UtcNow.Date.AddHours(-6);
            // Only the first two packets carry a dut value; the third leaves that column empty.
            Packet(w, oid, t, "di1=1", "cnt1=50", dut + "=5");
            Packet(w, oid, t.AddMinutes(1), "di1=1", "cnt1=60", dut + "=6");
            Packet(w, oid, t.AddMinutes(2), "di1=1", "cnt1=5000"); // последнее показание импульсов отфильтровано
            w.Execute("truncate table f_sensors_nulls");
            SensorManager sm = Load(w, oid).sensorManager;

            // Exactly one row in the hour, the third packet, has an empty dut column, so the
            // expected count is 1.
            Assert.Equal(1, sm.getSensor("dut").GetCountNulls(t, t.AddHours(1), ""));
            // laststate ignores the range arguments here; 60 is the last pulse reading that passes
            // the filter, since the 5000 reading is filtered out.
            var last = (KeyValuePair<DateTime, double>)sm.getSensor(ulong.Parse(pulse)).GetSensorData(DateTime.MinValue, DateTime.MinValue, "laststate");
            Assert.Equal(60.0, last.Value);

            // счётчик моточасов 10 ч при включённом зажигании: +1,5 ч, затем ещё +0,5 ч
            Fsensor moto = sm.getSensor("allmotohours");
            // The counter and the state are private fields, reached by reflection, so renaming
            // them breaks this test.
            FieldInfo all = moto.GetType().GetField("LastAllMoto", BindingFlags.NonPublic | BindingFlags.Instance);
            all.SetValue(moto, 10.0);
            moto.GetType().GetField("lastState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(moto, true);
            // The starting state is a 10-hour counter, ignition on, and a last update at t.
            moto.LastTime = t;
            sm.getSensor("ign").NewData(1.0);
            // 90 minutes after t adds 1.5 hours: 10 + 1.5 = 11.5.
            Assert.True(moto.CalcNewData(t.AddMinutes(90)));
            Assert.Equal(11.5, (double)all.GetValue(moto), 9);
            // 30 more minutes adds 0.5: 11.5 + 0.5 = 12.
            Assert.True(moto.CalcNewData(t.AddMinutes(120)));
            Assert.Equal(12.0, (double)all.GetValue(moto), 9);
            all.SetValue(moto, 0.0); // новый объект: счётчик с нуля растёт, а не уходит в минус
            // From a zero counter, the 30 minutes since the previous update give 0.5.
            Assert.True(moto.CalcNewData(t.AddMinutes(150)));
            Assert.Equal(0.5, (double)all.GetValue(moto), 9);
        }
    }
}
