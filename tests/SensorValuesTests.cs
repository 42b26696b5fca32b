/*
 * Checks what each sensor type returns from GetSensorData, plus calibration, value filters and the
 * f_recalc recalculation lock. Most tests read the shared fleet database through one web-style
 * model that is built once. Sensor types the fleet lacks go on a separate object, "Тест 4", in its
 * own database. That database is built lazily by extraDir, which also sets extraOid. X and Sid
 * depend on extraOid, so they always force extraDir first, either directly or through
 * extraObjects. The calibration, filter and lock tests build their objects directly and use no
 * fleet data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>Задача 5 issue 8: значения сенсоров — калибровка, фильтры, GetSensorData каждого класса.</summary>
    public class SensorValuesTests : IClassFixture<Fleet>
    {
        /// <summary>
        /// The query window for almost every test is the whole fleet day, from midnight to the next
        /// midnight.
        /// </summary>
        static readonly DateTime Day = Fleet.Day, Day1 = Fleet.Day.AddDays(1);
        /// <summary>
        /// Static and lazy, so all tests in the class share one model over the fleet database.
        /// Fleet statics are initialised before the model is built, and SetWorkWeb loads sensors
        /// the way the web server does.
        /// </summary>
        static readonly Lazy<ObjectsManager> objects = new Lazy<ObjectsManager>(() =>
        {
            FMWork w = Fleet.Worker();
            Fleet.InitStatics(w);
            ObjectsManager om = new ObjectsManager(new BaseManager(w));
            om.SetWorkWeb(Fleet.Lang);
            return om;
        });

        /// <summary>
        /// Датчики, которых нет в парке (drt_inst, два dut и sumdut, rfid_tar, geo_cellid, act), - на объекте "Тест 4" в своей базе,
        /// сделанном теми же шагами (Fleet.CreateObject/AddSensor/Feed): 10:00-10:20 пакеты раз в 2 мин, стоит, зажигание до 10:16,
        /// ai1 = 30 л/ч, ДУТ 50 л, карта 0x12345678 при зажигании. Строки 10:04 и 10:06 - без спутников, с сотой (cellid1), act1 = 3.
        /// </summary>
        static readonly DateTime T0 = Day.AddHours(10);
        /// <summary>
        /// The card code that the packets carry while ignition is on. The rfid_tar test masks it
        /// with FFFF.
        /// </summary>
        const uint Card = 0x12345678;
        const string Cell = "250,1,7701,12345";
        /// <summary>
        /// Set only inside extraDir's factory. Sid reads it in its SQL, so extraDir.Value must be
        /// evaluated before any Sid call.
        /// </summary>
        static ulong extraOid;
        /// <summary>
        /// Builds the "Тест 4" database and feeds it once, then returns the config folder. Later
        /// .Value calls reuse that folder without rebuilding.
        /// </summary>
        static readonly Lazy<string> extraDir = new Lazy<string>(() =>
        {
            string dir = TestDb.NewNortalinDatabase("nt_sens_extra");
            using FMWork w = new FMWork("tests", dir);
            FObject o = Fleet.CreateObject(w, Fleet.CreateCompany(w, "Тест"), "Тест 4", "356938035643804");
            extraOid = o.oid;
            Fleet.AddSensor(w, o, "ign", new[] { "di1" });
            // drt_inst integrates the rate on ai1 over time, gated by the ign1 input.
            Fleet.AddSensor(w, o, "drt_inst", new[] { "ai1", "ign1" }, "drt_max_time", "300");
            // The calibration is linear from 0→0 to 1000→100, so a raw reading of 500 becomes 50.
            Fleet.AddSensor(w, o, "dut", new[] { "lls1" }, "calibration", "0_0;1000_100");
            // The second tank is created through CreateSensor with its input pinned to lls1. Both
            // tanks then read the same input with the same calibration, so the sumdut of the two
            // comes to 100.
            uint dut = uint.Parse(w.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=dut"));
            List<SensorInDescr> d2 = o.sensorManager.getINSensors(0, dut);
            d2[0].SensorIn = d2[0].InPosibleSensors.First(x => x.sensor_sys_name == "lls1");
            // CreateSensor reports success as a string starting with "Ok". The assert stops the
            // fixture if creation fails.
            Assert.StartsWith("Ok", o.sensorManager.CreateSensor(0, dut, d2, new List<ObjectParamClass> { new ObjectParamClass { sys_name = "calibration", value = "0_0;1000_100" } }, "Бак 2", true, Fleet.Lang));
            // The rfidmask value FFFF keeps only the low 16 bits of the card code.
            Fleet.AddSensor(w, o, "rfid_tar", new[] { "rfid1", "ign1" }, "rfidmask", "FFFF");
            Fleet.AddSensor(w, o, "geo_cellid", new[] { "cellid1", "gps1" });
            // sumdut has one input slot type. A second SensorInDescr copies the slot's Place_Index
            // and type ids with Index 1, so both dut sensors are attached.
            uint sumdut = uint.Parse(w.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=sumdut"));
            List<SensorInDescr> ins = o.sensorManager.getINSensors(0, sumdut);
            List<Fsensor> duts = ins[0].InPosibleSensors;
            ins[0].SensorIn = duts[0];
            ins.Add(new SensorInDescr { Place_Index = ins[0].Place_Index, Index = 1, sensor_type_ids = ins[0].sensor_type_ids, SensorIn = duts[1] });
            Assert.StartsWith("Ok", o.sensorManager.CreateSensor(0, sumdut, ins, null, "", true, Fleet.Lang));
            // Builds 11 packets (k = 0..10), one every 2 minutes from 10:00 to 10:20. For k ≤ 8
            // (through 10:16) the input byte 0x40 and the card are set; from k = 9 (10:18) both
            // are cleared. The 30 passed to Inputs is the ai1 rate.
            List<byte[]> ps = new List<byte[]>();
            for (int k = 0; k <= 10; k++)
                ps.Add(FortPacket.Packet(0x5D, FortPacket.ImeiBcd("356938035643804"), FortPacket.Gps(T0.AddMinutes(2 * k), 55, 37, 0, 0, 9),
                    FortPacket.Inputs((byte)(k <= 8 ? 0x40 : 0), 30), FortPacket.Counters(0, 0, k <= 8 ? Card : 0, 500)));
            // Feed pushes the packets through the same path as the fleet objects, so the f_d_ rows
            // exist before the updates below change them.
            Fleet.Feed(w, new Dictionary<string, List<byte[]>> { { "356938035643804", ps } });
            // соты и состояния в f_d_ (FORT-пакеты теста их не несут): вычисляемый столбец geo_cellid - к отложенному пересчёту
            w.UpdateWhere("f_d_" + o.oid, new List<string> { "sat1", "cellid1", "geo_cellid" + Sid(w, "geo_cellid"), "act1" }, new List<string> { "0", Cell, "null", "3" },
                "p_time>=" + w.GetDateTime(T0.AddMinutes(4)) + " and p_time<=" + w.GetDateTime(T0.AddMinutes(6)));
            // The station row's mcc, mnc, lac and cellid columns match the four comma-separated
            // parts of Cell. That lets geo_cellid resolve the cell to lat 55.1, lon 37.2, radius
            // 500.
            w.Insert("f_gms_station", new List<string> { "mcc", "mnc", "lac", "cellid", "lat", "lon", "radius" }, new List<string> { "250", "1", "7701", "12345", "55.1", "37.2", "500" });
            // Names the act value 3 as "Тревога" for the FORT protocol's act column act1.
            // GetStrVal reads this row in Act_GraphStateName.
            w.Insert("f_protocols_states", new List<string> { "protocol_id", "protocol_sensor_id", "col_name", "act_id", "state_name" },
                new List<string> { Fleet.FortId(w).ToString(), w.SelectField("f_protocols_sensors", "protocol_sensor_id", "protocol_id=" + Fleet.FortId(w) + " and sensor_type_id=" + w.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=act")), "act1", "3", "Тревога" });
            w.Delete("f_sensors_nulls", "sensor_id=" + Sid(w, "act")); // данные act пришли: флаг "нет данных" снимается, как при пакете с act
            return dir;
        });
        /// <summary>
        /// A second web-style model, this one over the "Тест 4" database. Its first use triggers
        /// extraDir's construction.
        /// </summary>
        static readonly Lazy<ObjectsManager> extraObjects = new Lazy<ObjectsManager>(() =>
        {
            ObjectsManager om = new ObjectsManager(new BaseManager(new FMWork("tests", extraDir.Value)));
            om.SetWorkWeb(Fleet.Lang);
            return om;
        });
        /// <summary>
        /// Returns the id of the n-th sensor of type sysName on "Тест 4". n = 1 picks the second of
        /// the two dut tanks.
        /// </summary>
        static ulong Sid(FMWork w, string sysName, int n = 0)
        {
            return ulong.Parse(w.SelectList(new List<string> { "f_sensors", "f_sensors_types" }, "f_sensors.sensor_id",
                "f_sensors.sensor_type_id=f_sensors_types.sensor_type_id and f_sensors.object_id=" + extraOid + " and f_sensors_types.sensor_sys_name=" + sysName)[n]);
        }
        /// <summary>Датчик sysName объекта "Тест 4"</summary>
        static Fsensor X(string sysName, int n = 0)
        {
            // The sensor comes from the cached extraObjects model. The short-lived FMWork is only
            // used to resolve the id.
            ObjectsManager om = extraObjects.Value;
            using FMWork w = new FMWork("tests", extraDir.Value);
            return om.getObject(extraOid).sensorManager.getSensor(Sid(w, sysName, n));
        }

        /// <summary>Датчик sysName объекта oid из модели, загруженной как для веба (ObjectsManager.SetWorkWeb)</summary>
        static Fsensor S(ulong oid, string sysName) { return objects.Value.getObject(oid).sensorManager.getSensor(Fleet.Sensor(oid, sysName)); }

        /// <summary>
        /// The truck's stop durations add up to 72000 s, or 20 h. That leaves 4 h of motion, which
        /// matches both rp.Total.duration and StopDuration = 86400 − 4·3600.
        /// </summary>
        [Fact] // Задача 5, gps: пробег, остановки, отчёты, трек, точки
        public void Gps_TrackStopsProbeg()
        {
            Fsensor gps = S(Fleet.Truck1, "gps");
            Assert.Equal((double)Fleet.Truck1Meters, (double)gps.GetSensorData(Day, Day1, "probeg"));
            ApiStops stops = (ApiStops)gps.GetSensorData(Day, Day1, "stops");
            // The first stop starts at midnight, so a stop that covers the start of the window is
            // reported from Day rather than from the first packet.
            Assert.Equal(new[] { Day, Fleet.Truck1Stops[0], Fleet.Truck1Stops[1], Fleet.Truck1Stops[2] }, stops.stops.Select(p => p.dt));
            Assert.Equal(new[] { 7 * 3600, 1800, 7200, 37800 }, stops.stops.Select(p => p.duration));
            Assert.Equal(55.75, stops.stops[1].lat, 5);
            RepStops rs = (RepStops)gps.GetSensorData(Day, Day1, "repstops");
            Assert.Equal(Fleet.Truck1Meters, rs.TotalProbeg);
            Assert.Equal(86400 - 4 * 3600, rs.StopDuration);
            // The third stop carries the 30 steps driven before it.
            Assert.Equal(30 * Fleet.Truck1StepMeters, rs.stops[2].probeg);
            // With the options "repprobeg=1;dtz=0" the report comes back as one row for the whole
            // day.
            RepProbeg rp = (RepProbeg)gps.GetSensorData(Day, Day1, "repprobeg=1;dtz=0");
            Assert.Single(rp.data);
            Assert.Equal(Fleet.Truck1Meters, rp.data[0].probeg);
            Assert.Equal(4 * 3600, rp.Total.duration);
            Assert.Equal(27.8, rp.Total.max_speed);
            Assert.Equal(Fleet.Truck1Starts[0], rp.Total.dt_move_from);
            Assert.Equal(Fleet.Truck1Stops[2], rp.Total.dt_move_end);

            ApiTrack track = (ApiTrack)gps.GetSensorData(Day, Day1, "track");
            // The track has a starting point plus one point per step. Summing the per-point dst
            // values gives back the total mileage.
            Assert.Equal(1 + Fleet.Truck1Steps, track.coords.Count);
            Assert.Equal(Fleet.Truck1Meters, track.coords.Sum(p => p.dst));
            // trackfull and integr_track keep every packet, while track keeps only the points
            // where the truck moved.
            Assert.Equal(Fleet.Truck1Packets, ((ApiTrack)gps.GetSensorData(Day, Day1, "trackfull")).coords.Count);
            ApiTrackMM mm = (ApiTrackMM)gps.GetSensorData(Day, Day1, "trackmm");
            // trackmm has one point per step, and the first point's dst is 0.
            Assert.Equal(Fleet.Truck1Steps, mm.coords.Count);
            Assert.Equal(0, mm.coords[0].dst);
            ApiParamValues speed = (ApiParamValues)gps.GetSensorData(Day, Day1, "speed");
            Assert.Equal(27.8, speed.vals.Max(v => v.val));
            Assert.Equal(Fleet.Truck1Packets, ((List<ApiVehicleTrackPoint>)gps.GetSensorData(Day, Day1, "integr_track")).Count);

            // The last fix is at 14:00 and the first at 6:00. prevgpsinfo, called with the first
            // stop time as From, returns the fix at that exact time.
            GPSinfo last = (GPSinfo)gps.GetSensorData(Day, Day1, "lastgpsinfo");
            Assert.Equal(Day.AddHours(14), last.time);
            Assert.Equal(55.5, last.lat);
            Assert.Equal(9, last.sat);
            Assert.Equal(Day.AddHours(6), ((GPSinfo)gps.GetSensorData(Day, Day1, "firstgpsinfo")).time);
            GPSinfo prev = (GPSinfo)gps.GetSensorData(Fleet.Truck1Stops[0], Day1, "prevgpsinfo");
            Assert.Equal(Fleet.Truck1Stops[0], prev.time);
            Assert.Equal(55.75, prev.lat);

            // легковая 3: точка с широтой 95° не попадает в трек, её шаг пробега приходит со следующей точкой
            ApiTrack car = (ApiTrack)S(Fleet.Car3, "gps").GetSensorData(Day, Day1, "track");
            // Dropping the 95° point takes one coordinate out of the count.
            Assert.Equal(Fleet.Car3Packets - 1, car.coords.Count);
            Assert.DoesNotContain(car.coords, p => p.dt == Fleet.Car3BadTime);
            Assert.Equal(2 * Fleet.Truck1StepMeters - 1, car.coords.Single(p => p.dt == Fleet.Car3BadTime.AddMinutes(2)).dst);
        }

        /// <summary>
        /// The dut graph has one value per packet. Its first and last values are the fleet's start
        /// and end fuel levels.
        /// </summary>
        [Fact] // Задача 5, dut: уровень (graph, nsgraph), заправки, расход за сутки, обрывы связи; уровень грузовика 2 - только при зажигании
        public void Dut_GraphFillingsRashod()
        {
            Fsensor dut = S(Fleet.Truck1, "dut");
            ApiParamValues g = (ApiParamValues)dut.GetSensorData(Day, Day1, "graph");
            Assert.Equal(Fleet.Truck1Packets, g.vals.Count);
            Assert.Equal(Fleet.Truck1FuelStart, g.vals[0].val, 6);
            Assert.Equal(Fleet.Truck1FuelEnd, g.vals.Last().val, 6);
            Assert.Equal(Fleet.Truck1Packets, ((ApiParamValues)dut.GetSensorData(Day, Day1, "nsgraph")).vals.Count);
            ApiDutFilling f = (ApiDutFilling)dut.GetSensorData(Day, Day1, "fillings");
            DutFilling fill = Assert.Single(f.dutfills);
            // The one filling is measured as end level minus start level.
            Assert.Equal(Fleet.Truck1Filled, fill.end_level - fill.start_level, 6);
            RepFuel r = (RepFuel)dut.GetSensorData(Day, Day1, "rashod");
            RepFuelData day = Assert.Single(r.fuel_data);
            Assert.Equal(Fleet.Truck1FuelStart, day.start_level, 6);
            Assert.Equal(Fleet.Truck1FuelEnd, day.end_level, 6);
            Assert.Equal(Fleet.Truck1FuelUsed + Fleet.Truck1Drained, day.rashod, 6); // слив ДУТ считает расходом
            // loose_connect finds no gaps in the truck's data.
            Assert.Empty((List<ReportsManager.Periods>)dut.GetSensorData(Day, Day1, "loose_connect"));

            // Truck 2's level starts at 9:00, not at its first packet, because readings are only
            // taken while ignition is on.
            ApiParamValues g2 = (ApiParamValues)S(Fleet.Truck2, "dut").GetSensorData(Day, Day1, "graph");
            Assert.Equal(Day.AddHours(9), g2.vals[0].time);
            Assert.Equal(Fleet.Truck2FuelStart, g2.vals[0].val, 6);
            Assert.Equal(Fleet.Truck2FuelEnd, g2.vals.Last().val, 6);
        }

        /// <summary>
        /// graph is the running total of flow. The per-packet graphrt values and the graphrt_distr
        /// values each add up to that same total.
        /// </summary>
        [Fact] // Задача 5, drt: накопленный расход, мгновенный расход и его распределение, последнее показание счётчика
        public void Drt_GraphRtLaststate()
        {
            Fsensor drt = S(Fleet.Truck1, "drt");
            ApiParamValues g = (ApiParamValues)drt.GetSensorData(Day, Day1, "graph");
            Assert.Equal(Fleet.Truck1FlowLitres, g.vals.Last().val, 6);
            ApiParamValues rt = (ApiParamValues)drt.GetSensorData(Day, Day1, "graphrt");
            Assert.Equal(Fleet.Truck1FlowLitres, rt.vals.Sum(v => v.val), 6);
            ApiParamValues distr = (ApiParamValues)drt.GetSensorData(Day, Day1, "graphrt_distr");
            Assert.Equal(Fleet.Truck1FlowLitres, distr.vals.Sum(v => v.val), 6);
            // laststate is queried with From = To = Day1 and returns the final counter reading.
            var last = (KeyValuePair<DateTime, double>)drt.GetSensorData(Day1, Day1, "laststate");
            Assert.Equal(2.0 * Fleet.Truck1Steps, last.Value); // cnt2 без калибровки
            // отложенный пересчёт: обнулённый столбец считается заново под блокировкой f_recalc, блокировка снимается
            drt.NullOutData(Day, Day1);
            Assert.Equal(Fleet.Truck1FlowLitres, ((ApiParamValues)drt.GetSensorData(Day, Day1, "graph")).vals.Last().val, 6);
            using FMWork w = Fleet.Worker();
            // After the rebuild no row is left null, and the f_recalc lock row has been removed.
            Assert.Equal(0, w.SelectCount("f_d_" + Fleet.Truck1, "id", drt.OutSensorName + " is null"));
            Assert.Equal(0, w.SelectCount("f_recalc", "uid", "sensor_id=" + drt.sensor_id));
        }

        [Fact] // Задача 5, di (зажигание): интервалы, моточасы, состояния
        public void Di_PeriodsStates()
        {
            // Each ignition interval is reported as its start time and its length in whole
            // seconds.
            Fsensor ign = S(Fleet.Truck1, "ign");
            ApiRepDI per = (ApiRepDI)ign.GetSensorData(Day, Day1, "periods");
            Assert.Equal(Fleet.Truck1Ignition.Select(p => p[0]), per.Igns.Select(i => i.dt));
            Assert.Equal(Fleet.Truck1Ignition.Select(p => (int)(p[1] - p[0]).TotalSeconds), per.Igns.Select(i => i.ign_duration));
            Assert.Equal(Fleet.Truck1EngineHours.TotalHours, ((ApiRepDI)ign.GetSensorData(Day, Day1, "motohours")).getDurationHours(), 6);
            Assert.Equal(new KeyValuePair<DateTime, bool>(Day.AddHours(14), false), ign.GetSensorData(Day, Day1, "laststate"));
            // ignstate returns the last state before From: with From = 8:00 that is the 7:58 row,
            // state on. With From = Day there is no earlier row, so the result is null.
            Assert.Equal(new KeyValuePair<DateTime, bool>(Day.AddHours(8).AddMinutes(-2), true), ign.GetSensorData(Day.AddHours(8), Day1, "ignstate"));
            Assert.Null(ign.GetSensorData(Day, Day1, "ignstate"));
            // ignonafter returns the first switch-on after From, which is 13:35.
            Assert.Equal(new KeyValuePair<DateTime, bool>(Day.AddHours(13).AddMinutes(35), true), ign.GetSensorData(Day, Day1, "ignonafter"));
        }

        [Fact] // Задача 5, pulse: график счётчика, последнее значение и значение на момент
        public void Pulse_GraphStates()
        {
            // The pulse graph has one value per packet and ends at the start value plus all
            // counted pulses.
            Fsensor pulse = S(Fleet.Truck1, "pulse");
            ApiParamValues g = (ApiParamValues)pulse.GetSensorData(Day, Day1, "graph");
            Assert.Equal(Fleet.Truck1Packets, g.vals.Count);
            Assert.Equal(Fleet.Truck1PulseStart + Fleet.Truck1Pulses, g.vals.Last().val);
            Assert.Equal(new KeyValuePair<DateTime, double>(Day.AddHours(14), Fleet.Truck1PulseStart + Fleet.Truck1Pulses), pulse.GetSensorData(Day, Day1, "laststate"));
            // pulsestate: последнее значение до From (p_time<, как у drt_inst)
            Assert.Equal(new KeyValuePair<DateTime, double>(Day.AddHours(8).AddMinutes(-2), Fleet.Truck1PulseStart + 29), pulse.GetSensorData(Day.AddHours(8), Day1, "pulsestate"));
        }

        [Fact] // Задача 5, rfid: периоды водителя, смены карты, последнее значение
        public void Rfid_PeriodsLast()
        {
            // Each driver period runs exactly over one ignition interval and carries the fleet
            // driver's code as a string.
            Fsensor rfid = S(Fleet.Truck1, "rfid");
            List<RFIDPeriods> per = (List<RFIDPeriods>)rfid.GetSensorData(Day, Day1, "periods");
            Assert.Equal(Fleet.Truck1Ignition.Select(p => p[0]), per.Select(p => p.start));
            Assert.Equal(Fleet.Truck1Ignition.Select(p => p[1]), per.Select(p => p.stop));
            Assert.All(per, p => Assert.Equal(Fleet.Truck1Driver.ToString(), p.rfid));
            // The rfid mode lists only card changes, so a single card yields a single value.
            ApiParamValues changes = (ApiParamValues)rfid.GetSensorData(Day, Day1, "rfid");
            Assert.Equal((double)Fleet.Truck1Driver, Assert.Single(changes.vals).val);
            // last returns "0", which is the string read after the card is cleared.
            Assert.Equal("0", rfid.GetSensorData(Day, Day1, "last"));
        }

        [Fact] // Задача 5, allmotohours и distance: итог по суточным строкам, пересчёт строки is_bb=1, setStartValue
        public void Totals_MotohoursDistance_SetStartValue()
        {
            // Both casts need the concrete types, because setStartValue is not called through
            // Fsensor.
            f_sensor_motohours moto = (f_sensor_motohours)S(Fleet.Truck1, "allmotohours");
            f_sensor_distance dist = (f_sensor_distance)S(Fleet.Truck1, "distance");
            // "Yesterday" is counted from the real current date, not from the fleet day, so these
            // rows sit outside the fleet's data.
            DateTime yesterday = DateTime.Now.Date.AddDays(-1);
            using FMWork w = Fleet.Worker();
            // The rows are inserted into the shared fleet database. The finally block deletes them
            // so other tests see unchanged totals.
            try
            {
                // сутки до дня парка, день парка помечен к пересчёту (is_bb=1), вчера - 10 ч и 100 км
                foreach (string t in new[] { "motohours:day_moto", "distance:day_dist" })
                    foreach (var r in new[] { new[] { w.GetDateTime(Day.AddDays(-1)), "0", "0" }, new[] { w.GetDateTime(Day), "0", "1" }, new[] { w.GetDateTime(yesterday), t.StartsWith("m") ? "10" : "100", "0" } })
                        w.Insert("f_objects_" + t.Split(':')[0], new List<string> { "data_day", "object_id", t.Split(':')[1], "is_bb" }, new List<string> { r[0], Fleet.Truck1.ToString(), r[1], r[2] });
                // Each table gets three rows: the day before the fleet day (0, is_bb 0), the fleet
                // day (0, is_bb 1) and yesterday (10 h or 100 km). The total is 10 plus the fleet
                // day's engine hours. That shows the flagged row was recomputed from data instead
                // of being read as 0.
                Assert.Equal(10 + Fleet.Truck1EngineHours.TotalHours, (double)moto.GetSensorData(Day, Day1, ""), 3);
                // Recomputing the row clears its is_bb flag.
                Assert.Equal("0", w.SelectField("f_objects_motohours", "is_bb", "object_id=" + Fleet.Truck1 + " and data_day=" + w.GetDateTime(Day)));
                // Distance is stored in km, so the fleet day adds Truck1Meters / 1000 to the 100
                // from yesterday.
                Assert.Equal(100 + Fleet.Truck1Meters / 1000.0, (double)dist.GetSensorData(Day, Day1, ""), 6);
                // новое начальное значение на сегодня: одна строка вчерашних суток
                Assert.Equal(500, moto.setStartValue(DateTime.Now.Date, 500, 0), 3);
                Assert.Equal(1000, dist.setStartValue(DateTime.Now.Date, 1000, 0), 6);
                // After setStartValue, exactly one distance row remains for yesterday.
                Assert.Equal(1, w.SelectCount("f_objects_distance", "id", "object_id=" + Fleet.Truck1 + " and data_day=" + w.GetDateTime(yesterday)));
            }
            finally
            {
                // Deletes every row for the truck in both tables, including the ones the sensors
                // wrote themselves.
                w.Delete("f_objects_motohours", "object_id=" + Fleet.Truck1);
                w.Delete("f_objects_distance", "object_id=" + Fleet.Truck1);
            }
        }

        [Fact] // Задача 5, address: в f_o_i - упакованные широта и долгота последней смены места (FMAclient.getDoubleLatLon)
        public void Address_LastPositionInFoi()
        {
            using FMWork w = Fleet.Worker();
            // The address sensor's f_o_i val holds the packed coordinates of the last place, 55.5
            // / 37.5. Its dt holds the time of the last stop.
            ulong sid = S(Fleet.Truck1, "address").sensor_id;
            Assert.Equal(FMAclient.getDoubleLatLon(55.5, 37.5), WebStatic.StrToDbl(w.SelectField("f_o_i", "val", "oid=" + Fleet.Truck1 + " and sid=" + sid)));
            Assert.Equal(Fleet.Truck1Stops[2], Convert.ToDateTime(w.SelectField("f_o_i", "dt", "oid=" + Fleet.Truck1 + " and sid=" + sid)));
        }

        /// <summary>
        /// Worked numbers: the 8 two-minute intervals with ignition on make 16 min at 30 l/h, which
        /// is 8 l. Each interval adds 2/60 × 30 = 1 l.
        /// </summary>
        [Fact] // Задача 5, drt_inst: мгновенный расход (ai1, л/ч) x время при зажигании - накопленный, по пакетам, последнее показание
        public void DrtInst_GraphRtLaststate()
        {
            Fsensor d = X("drt_inst");
            ApiParamValues g = (ApiParamValues)d.GetSensorData(Day, Day1, "graph");
            // The graph has one value per packet (11 in all), but graphrt has only the 8
            // ignition-on intervals.
            Assert.Equal(11, g.vals.Count);
            Assert.Equal(8.0, g.vals.Last().val, 6); // 8 интервалов по 2 мин при зажигании, 30 л/ч
            ApiParamValues rt = (ApiParamValues)d.GetSensorData(Day, Day1, "graphrt");
            Assert.Equal(8, rt.vals.Count);
            Assert.All(rt.vals, v => Assert.Equal(1.0, v.val, 6));
            Assert.Equal(8.0, ((ApiParamValues)d.GetSensorData(Day, Day1, "graphrt_distr")).vals.Sum(v => v.val), 6);
            // laststate gives the raw rate at the final packet, 10:20, with the value 30.
            Assert.Equal(new KeyValuePair<DateTime, double>(T0.AddMinutes(20), 30), d.GetSensorData(Day1, Day1, "laststate"));
        }

        [Fact] // Задача 5, sumdut: сумма двух баков
        public void SumDut_Graph()
        {
            // The sum has one value per packet, and each is 50 + 50 from the two tanks on lls1.
            ApiParamValues g = (ApiParamValues)X("sumdut").GetSensorData(Day, Day1, "graph");
            Assert.Equal(11, g.vals.Count);
            Assert.All(g.vals, v => Assert.Equal(100.0, v.val, 6));
        }

        [Fact] // Задача 5, rfid_tar: код прицепа по маске rfidmask, период до выключения зажигания, последнее значение
        public void RfidTar_PeriodsMaskLast()
        {
            // There is one period, from 10:00 to 10:18. It ends at the first packet with ignition
            // off, and its code is the card's low 16 bits.
            Fsensor t = X("rfid_tar");
            RFIDPeriods p = Assert.Single((List<RFIDPeriods>)t.GetSensorData(Day, Day1, "periods"));
            Assert.Equal((Card & 0xFFFF).ToString(), p.rfid);
            Assert.Equal(T0, p.start);
            Assert.Equal(T0.AddMinutes(18), p.stop);
            Assert.Equal((double)(Card & 0xFFFF), Assert.Single(((ApiParamValues)t.GetSensorData(Day, Day1, "rfid")).vals).val);
            Assert.Equal("0", t.GetSensorData(Day, Day1, "last"));
        }

        [Fact] // Задача 5, geo_cellid и отложенный пересчёт под блокировкой f_recalc: точка по соте из f_gms_station, блокировка снята
        public void GeoCellid_TrackFromGmsStation()
        {
            // Only the 10:04 row turns into a point, with lat, lon and radius taken from the
            // f_gms_station row. The 10:06 row has the same cell and stays 0 in the computed
            // column.
            Fsensor geo = X("geo_cellid");
            TrackPointGSM p = Assert.Single((List<TrackPointGSM>)geo.GetSensorData(Day, Day1, "track"));
            Assert.Equal(T0.AddMinutes(4), p.dt);
            Assert.Equal(55.1, p.lat);
            Assert.Equal(37.2, p.lon);
            Assert.Equal(500, p.radius);
            using FMWork w = new FMWork("tests", extraDir.Value);
            // The recalculation writes "-500" into sat1 of the 10:04 row.
            Assert.Equal("-500", w.SelectField("f_d_" + extraOid, "sat1", "p_time=" + w.GetDateTime(T0.AddMinutes(4))));
            Assert.Equal("0", w.SelectField("f_d_" + extraOid, geo.DBColumnName, "p_time=" + w.GetDateTime(T0.AddMinutes(6)))); // та же сота
            // The f_recalc lock taken for the deferred recalculation has been released.
            Assert.Equal(0, w.SelectCount("f_recalc", "uid", "sensor_id=" + geo.sensor_id));
        }

        [Fact] // Задача 5, act: значения состояния и их имена из f_protocols_states
        public void Act_GraphStateName()
        {
            // Only the 10:04 and 10:06 rows have act1 = 3, so the graph has two values.
            Fsensor act = X("act");
            ApiParamValues g = (ApiParamValues)act.GetSensorData(Day, Day1, "graph");
            Assert.Equal(new[] { 3.0, 3.0 }, g.vals.Select(v => v.val));
            // GetStrVal joins the value and the state name from f_protocols_states with " - ".
            Assert.Equal("3 - Тревога", act.GetStrVal(3));
        }

        [Fact] // Задача 5: SensorManager.GetSensorsData - строки f_d_ по датчикам протокола (p) и объекта (s)
        public void SensorManager_GetSensorsData()
        {
            // The selector string lists "p<protocol_sensor_id>" for a protocol input and
            // "s<sensor_id>" for an object sensor, separated by commas.
            SensorManager sm = objects.Value.getObject(Fleet.Truck1).sensorManager;
            Fsensor lls = sm.getSensor("lls"), dut = S(Fleet.Truck1, "dut");
            ApiSensorsData d = sm.GetSensorsData(Fleet.Truck1FillTime, Fleet.Truck1FillTime.AddMinutes(5), "p" + lls.protocol_sensor_id + ",s" + dut.sensor_id);
            Assert.Equal("Ok", d.result);
            Assert.Equal(2, d.records.Count);
            // Each record holds the time, then the raw lls value, then the calibrated dut value,
            // all formatted to two decimals.
            Assert.Equal(new List<string> { Fleet.Truck1FillTime.ToString(WebStatic.datePatt), "740.00", "74.00" }, d.records[0]);
        }
        [Fact] // Задача 5: калибровка в одну точку, линейная по двум, сплайн Акимы от пяти точек
        public void Calibration_OnePoint_Linear_Akima()
        {
            // With one point 4_10 the value scales through the origin: 10 × 10/4 = 25.
            Assert.Equal(25.0, new calibration("4_10").getCalibrValue(10), 9);
            // The comma is a decimal separator, so the points are (0, 5) and (10.5, 110). The
            // slope is 10, so 5.25 gives 5 + 52.5 = 57.5.
            Assert.Equal(57.5, new calibration("0_5;10,5_110").getCalibrValue(5.25), 9);
            // Акима по точкам прямой y=2x+1 воспроизводит прямую, в узле — узловое значение
            calibration akima = new calibration("0_1;10_21;20_41;30_61;40_81");
            // On collinear points y = 2x + 1 the Akima spline gives 2·25.5 + 1 = 52. At the node
            // 20 it returns the node's own value, 150.
            Assert.Equal(52.0, akima.getCalibrValue(25.5), 9);
            Assert.Equal(150.0, new calibration("0_0;10_100;20_150;30_300;40_400").getCalibrValue(20), 9);
            // An empty calibration returns its input unchanged.
            Assert.Equal(7.0, new calibration("").getCalibrValue(7));
        }

        [Fact] // Задача 5: фильтр "from_to;..." — открытые границы, диапазон, условие для SQL
        public void Filter_Ranges_And_DbWhere()
        {
            // The ranges are "≤ 20", "≥ 100" (NaN leaves one side open) and 40..50. A value inside
            // any range is filtered: 10, 45 and 120 are, 30 is not.
            sensor_filter f = new sensor_filter("NaN_20;100_NaN;40_50");
            Assert.True(f.IsFiltered(10));
            Assert.False(f.IsFiltered(30));
            Assert.True(f.IsFiltered(45));
            Assert.True(f.IsFiltered(120));
            Assert.False(new sensor_filter("").IsFiltered(10));
            // The SQL condition keeps the complement: values between 20 and 100 and outside
            // 40..50.
            Assert.Equal(" AND (v>=20 AND v<=100 AND (v<=40 OR v>=50)) ", f.getDBwhereStr("v"));
        }

        [Fact] // Задача 5: отложенный пересчёт под блокировкой f_recalc — мёртвая (старше 5 минут) блокировка снимается, своя ставится и снимается
        public void RecalcLock_StaleLockReplaced_ThenUnlocked()
        {
            using FMWork w = new FMWork("tests", TestDb.NewNortalinDatabase("nt_sens_lock"));
            // The Fsensor is bare, with only a worker and ids, so the lock is tested without any
            // object model.
            Fsensor s = new Fsensor() { worker = w, sensor_id = 777, object_id = 1 };
            DateTime now = DateTime.UtcNow;
            // A lock row from another worker that started 20 minutes ago and was last touched 10
            // minutes ago, older than the 5-minute limit.
            ulong stale = w.InsertAndLastId("f_recalc", new List<string> { "sensor_id", "worker", "dt_from", "dt_to", "dt_start", "dt_last" },
                new List<string> { "777", "other", w.GetDateTime(now), w.GetDateTime(now), w.GetDateTime(now.AddMinutes(-20)), w.GetDateTime(now.AddMinutes(-10)) });
            // The stale row is replaced rather than waited on. The new uid is larger, and it is
            // the only row for sensor 777.
            ulong uid = s.lockSensorDB(now.AddDays(-1), now, "");
            Assert.True(uid > stale);
            Assert.Equal(uid.ToString(), w.SelectField("f_recalc", "uid", "sensor_id=777"));
            Assert.Equal(1, w.SelectCount("f_recalc", "uid", "sensor_id=777"));
            // Unlocking with the returned uid removes the row.
            s.UnLockSensorDB(uid);
            Assert.Equal(0, w.SelectCount("f_recalc", "uid", "sensor_id=777"));
        }
    }
}
