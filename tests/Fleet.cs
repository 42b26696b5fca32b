using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using IxmeTec;
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;

namespace NORTALIN.Tests
{
    /// <summary>
    /// Парк машин для тестов датчиков, отчётов и веб-API: база NORTALIN (имя из NT_FLEET_DB, по умолчанию nt_fleet),
    /// компания с группой, четыре объекта FORT-DB и день пакетов, пропущенных через конвейер проекта:
    /// байты FORT → Protocols.Protocol (Fort_v3) → MTInfo → SensorManager.NewSensorsData → FMWork.Insert → f_d_&lt;oid&gt;,
    /// f_sensor_stops; f_o_i пишет FOI2. Строится один раз за прогон: IClassFixture&lt;Fleet&gt; или Fleet.Dir.
    /// Известные цифры дня - константы ниже (время UTC, день Day).
    /// </summary>
    public class Fleet
    {
        public const string Lang = "ru-ru";
        /// <summary>День данных (UTC)</summary>
        public static readonly DateTime Day = new DateTime(2024, 3, 15);

        #region Грузовик 1 (Truck1): gps, address, rfid, act, ign (di1), dut (lls1), drt (cnt2), pulse (cnt1), allmotohours, distance, trailer (di1)
        public const string Truck1Name = "Грузовик 1", Truck1Imei = "356938035643801";
        // Путь по меридиану 37°30' от точки 55°30' на север; шаг 0.5' широты за 2 минуты (скорость 27.8 км/ч), курс 0/180.
        // Пакеты на стоянках раз в 5 мин (больше 5 мин между пакетами - f_sensor_gps считает связь потерянной)
        // 06:00-07:00 стоянка, зажигание выкл.
        // 07:00 зажигание вкл., поездка 1: 30 шагов на север до 08:00
        // 08:00-08:30 стоянка 1 с работающим двигателем, заправка +40 л (08:10 и 08:15 по +20 л)
        // 08:30-09:30 поездка 2: 30 шагов на север
        // 09:30-11:30 стоянка 2; зажигание выкл. с 09:40, слив -25 л в 10:30
        // 11:30 зажигание вкл., поездка 3: 60 шагов на юг, обратно в начальную точку к 13:30
        // 13:30-14:00 стоянка, зажигание выкл. с 13:40
        /// <summary>Число пакетов грузовика 1 (= строк f_d_)</summary>
        public const int Truck1Packets = 169;
        /// <summary>Шагов движения (по 0.5' широты) за день: 30 + 30 + 60</summary>
        public const int Truck1Steps = 120;
        /// <summary>Пробег за день, м (сумма столбца probeg&lt;sid gps&gt;, gps "probeg": 120 шагов по Truck1StepMeters)</summary>
        public const int Truck1Meters = Truck1Steps * Truck1StepMeters;
        /// <summary>Один шаг 0.5' широты на 55.5° по CountDistanceClass.Distance, м (округлён столбцом int)</summary>
        public const int Truck1StepMeters = 928;
        /// <summary>Начала движения (f_sensor_stops.movement=1): 07:00, 08:30, 11:30; остановки (movement=0): 08:00, 09:30, 13:30</summary>
        public static readonly DateTime[] Truck1Starts = { Day.AddHours(7), Day.AddHours(8.5), Day.AddHours(11.5) };
        public static readonly DateTime[] Truck1Stops = { Day.AddHours(8), Day.AddHours(9.5), Day.AddHours(13.5) };
        /// <summary>Стоянки между поездками: 30 мин (08:00-08:30) и 120 мин (09:30-11:30); gps "stops" за сутки даёт ещё 00:00-07:00 и 13:30-24:00</summary>
        public static readonly TimeSpan[] Truck1StopLengths = { TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(120) };
        /// <summary>Зажигание: 07:00-09:40 и 11:30-13:40, всего 4 ч 50 мин моточасов (ign "motohours": 9600 с и 7800 с); те же периоды у карты водителя</summary>
        public static readonly DateTime[][] Truck1Ignition = { new[] { Day.AddHours(7), Day.AddHours(9) + TimeSpan.FromMinutes(40) }, new[] { Day.AddHours(11.5), Day.AddHours(13) + TimeSpan.FromMinutes(40) } };
        /// <summary>
        /// 290 min = 160 (07:00-09:40) + 130 (11:30-13:40), i.e. 9600 s + 7800 s.
        /// </summary>
        public static readonly TimeSpan Truck1EngineHours = TimeSpan.FromMinutes(290);
        /// <summary>Топливо (dut, л; ДУТ даёт литры x10, калибровка "0_0;1000_100"): 60 в начале, расход 0.2 л на шаг
        /// (по 6 л на поездки 1 и 2, 12 л на поездку 3), заправка 40 л, слив 25 л, 51 в конце</summary>
        public const double Truck1FuelStart = 60, Truck1FuelEnd = 51, Truck1Filled = 40, Truck1Drained = 25, Truck1FuelUsed = 24;
        /// <summary>Пакеты, где уровень вырос (08:10, 08:15) и упал (10:30); dut "fillings" даёт одну заправку 54→94 от пакета 08:05,
        /// "rashod" за день 49 л (60 + 40 - 51: расход и слив)</summary>
        public static readonly DateTime Truck1FillTime = Day.AddHours(8) + TimeSpan.FromMinutes(10), Truck1DrainTime = Day.AddHours(10.5);
        /// <summary>Расходомер (drt на cnt2 и зажигании, импульс = 0.1 л, калибровка "0_0;10_1"): 24 л за день; cnt2 с 0</summary>
        public const double Truck1FlowLitres = 24;
        /// <summary>Счётчик импульсов (pulse на cnt1): по импульсу на шаг, с 1000 до 1120</summary>
        public const int Truck1PulseStart = 1000, Truck1Pulses = 120;
        /// <summary>Карта водителя (rfid1) при включённом зажигании, 0 при выключенном</summary>
        public const uint Truck1Driver = 10597059;
        /// <summary>Прицеп (f_trailers, привязан к грузовику 1 с начала дня в f_trailers_obj) шириной 6 м; датчик прицепного устройства trailer
        /// на di1 - работает при включённом зажигании (Truck1Ignition)</summary>
        public const string Truck1Trailer = "Культиватор";
        public const double Truck1TrailerWidth = 6;
        #endregion

        #region Грузовик 2 (Truck2): gps, address, rfid, act, ign (di1), dut (lls1 + зажигание: уровень только при включённом), roll (cnt1), roll_time (cnt2)
        public const string Truck2Name = "Грузовик 2", Truck2Imei = "356938035643802";
        // 08:00-09:00 стоянка, зажигание выкл.; 09:00 зажигание вкл., по меридиану 38° на север от 56°, 20 шагов до 09:40;
        // стоянка 09:40-10:40 (зажигание вкл.), 10:40-11:20 обратно на юг, зажигание выкл. с 11:30, пакеты до 12:00
        /// <summary>Пакетов 73; 40 шагов по 928 м; остановки (f_sensor_stops) 09:00 старт, 09:40 стоп, 10:40 старт, 11:20 стоп;
        /// dut при выключенном зажигании пишет WebStatic.NANvalue (нет значения)</summary>
        public const int Truck2Packets = 73;
        /// <summary>
        /// 20 steps north and 20 back give 40 × 928 m = 37.12 km.
        /// </summary>
        public const int Truck2Steps = 40;
        public const uint Truck2Driver = 11259375;
        /// <summary>
        /// 80 - 40 × 0.2 l = 72.
        /// </summary>
        public const double Truck2FuelStart = 80, Truck2FuelEnd = 72;
        /// <summary>Наклон (roll, °) и его длительность (roll_time, с) на стоянке: пакеты 10:00, 10:05, 10:10 - по углу, длительности и времени ниже, в остальных 0</summary>
        public static readonly (DateTime t, uint roll, uint time)[] Truck2Rolls = { (Day.AddHours(10), 12, 20), (Day.AddHours(10).AddMinutes(5), 12, 40), (Day.AddHours(10).AddMinutes(10), 20, 15) };
        #endregion

        #region Легковая 3 (Car3): только gps, address, rfid, act; один пакет с неверной широтой (95°) в 12:10
        public const string Car3Name = "Легковая 3", Car3Imei = "356938035643803";
        // 12:00-12:20 поездка 10 шагов на север от 55°, точка 12:10 - широта 95° (отбрасывается: lat1=0, sat1=0, пробега нет);
        public const int Car3Packets = 11;
        /// <summary>Пробег за день, м: 8 шагов по 928 и 1855 за два шага через неверную точку</summary>
        public const int Car3Meters = 8 * Truck1StepMeters + 1855;
        /// <summary>
        /// This is the k 5 packet of the 0-10 sequence built in Car3Day.
        /// </summary>
        public static readonly DateTime Car3BadTime = Day.AddHours(12) + TimeSpan.FromMinutes(10);
        #endregion

        #region Фургон 4 (Van4): gps, address, rfid, act, termo (therm1), sos_di (di1), weight (ai1, калибровка "0_0;10_10000"), cnt_acc (cnt1), cnt_brake (cnt2), gsm_level (gsm1), screw (di1);
        // стоит в 55°48' 37°36', пакеты раз в 5 мин с 10:00 до 11:00; 11:00-11:20 едет 10 шагов на север (9.3 км), входы - как в 11:00
        public const string Van4Name = "Фургон 4", Van4Imei = "356938035643804";
        /// <summary>Температура therm1, °C: -5 в 10:00, на 1 больше в каждом пакете, 7 в 11:00</summary>
        public const int Van4TempMin = -5, Van4TempMax = 7;
        /// <summary>Тревожная кнопка (di1) нажата в пакетах 10:20 и 10:25, отпущена в 10:30; тот же вход у шнека выгрузки (screw): выгрузка 10:20-10:30;
        /// rfid1 с 10:20 до конца дня читает карту Van4Card - карту грузовика 2 (f_rfid_to_object), он получатель выгрузки</summary>
        public const uint Van4Card = 7654321;
        /// <summary>
        /// The upper bound is exclusive, so the 10:30 packet already has the button released.
        /// </summary>
        public static readonly DateTime Van4SosOn = Day.AddHours(10) + TimeSpan.FromMinutes(20), Van4SosOff = Day.AddHours(10.5);
        /// <summary>Резкое ускорение (cnt1 = 1) в пакете 11:02, резкое торможение (cnt2 = 1) в 11:20; в остальных пакетах 0</summary>
        public static readonly DateTime Van4AccTime = Day.AddHours(11).AddMinutes(2), Van4BrakeTime = Day.AddHours(11).AddMinutes(20);
        /// <summary>Уровень GSM: 100% (31 из 31), 0 в пакетах 10:30 и 10:35 (связь пропала в 10:30, есть снова в 10:40)</summary>
        public static readonly DateTime Van4GsmLost = Day.AddHours(10.5), Van4GsmBack = Day.AddHours(10) + TimeSpan.FromMinutes(40);
        /// <summary>Вес (ai1 x 1000 кг/В): 500 кг до 10:15, 3500 с 10:15 (погрузка 3000), 1500 с 10:45 (разгрузка 2000)</summary>
        public static readonly DateTime Van4LoadTime = Day.AddHours(10.25), Van4UnloadTime = Day.AddHours(10.75);
        #endregion

        /// <summary>Федеральная трасса (f_platon_ways, точки f_platon_ways_points) по пути грузовика 1: 37°30' от 55.595° до 55.705°
        /// (меж шагами, крайние точки в коридоре - шаги 12 и 24 поездки 1, 07:24-07:48, и 36-48 поездки 3, 12:42-13:06)</summary>
        public const string PlatonWay = "М-4";
        /// <summary>
        /// Each point is latitude then longitude, in that order, as written to
        /// f_platon_ways_points.
        /// </summary>
        public static readonly double[][] PlatonWayPoints = { new[] { 55.595, 37.5 }, new[] { 55.705, 37.5 } };

        /// <summary>Имя базы парка: NT_FLEET_DB или nt_fleet</summary>
        public static readonly string DbName = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NT_FLEET_DB")) ? "nt_fleet" : Environment.GetEnvironmentVariable("NT_FLEET_DB");
        /// <summary>
        /// These ids are set only by Build. Read them after Dir or a Fleet instance has been
        /// touched; before that they are 0.
        /// </summary>
        public static ulong CompanyId, GroupId;
        public static ulong Truck1, Truck2, Car3, Van4;

        /// <summary>
        /// With the default thread-safe mode, Lazy runs Build once even when several test classes
        /// reach Dir in parallel. An exception thrown by Build is cached and rethrown on every
        /// later access.
        /// </summary>
        static readonly Lazy<string> dir = new Lazy<string>(Build);
        /// <summary>Папка config.cfg базы парка (строит базу при первом обращении)</summary>
        public static string Dir { get { return dir.Value; } }
        /// <summary>
        /// Touching Dir here makes fixture construction trigger the one-time build.
        /// </summary>
        public Fleet() { var d = Dir; }

        /// <summary>Новое подключение к базе парка</summary>
        public static FMWork Worker() { return new FMWork("tests", Dir); }

        /// <summary>sensor_id датчика типа sysName (gps, ign, dut...) объекта oid</summary>
        public static ulong Sensor(ulong oid, string sysName)
        {
            using (FMWork w = Worker())
                return ulong.Parse(w.SelectField(new List<string> { "f_sensors", "f_sensors_types" }, "f_sensors.sensor_id",
                    "f_sensors.sensor_type_id=f_sensors_types.sensor_type_id and f_sensors.object_id=" + oid + " and f_sensors_types.sensor_sys_name=" + sysName));
        }

        /// <summary>Статика WebStatic, которую ставит программа (MainForm.createWorker): переводы и общий worker справочников</summary>
        public static void InitStatics(FMWork worker)
        {
            // A value is set only while it is still null, so the first worker passed in stays in
            // use for every later caller.
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            if (NORTALIN.Reference.fmReferenceBase.worker == null)
                NORTALIN.Reference.fmReferenceBase.worker = worker;
        }

        /// <summary>
        /// Order matters. The company yields the group the objects need. The objects must exist
        /// before the trailer and RFID references point at their oids. Feed runs last so the
        /// objects it loads already carry every sensor created above.
        /// </summary>
        static string Build()
        {
            string d = TestDb.NewNortalinDatabase(DbName);
            FMWork w = new FMWork("tests", d);
            InitStatics(w);
            GroupId = CreateCompany(w, "Парк");
            // The company id is read back through the group.
            CompanyId = WebStatic.getCompanyIdByObjectGroupId(w, GroupId);

            FObject t1 = CreateObject(w, GroupId, Truck1Name, Truck1Imei);
            AddSensor(w, t1, "ign", new[] { "di1" });
            AddSensor(w, t1, "dut", new[] { "lls1" }, "calibration", "0_0;1000_100");
            // drt counts cnt2 pulses with ign1 in its second slot. Calibration 0_0;10_1 makes 10
            // pulses 1 l, so 120 steps × 2 pulses give 24 l.
            AddSensor(w, t1, "drt", new[] { "cnt2", "ign1" }, "calibration", "0_0;10_1");
            AddSensor(w, t1, "pulse", new[] { "cnt1" });
            AddSensor(w, t1, "allmotohours", new[] { "ign1" });
            AddSensor(w, t1, "distance", new[] { "gps1" });
            // trailer shares di1 with ign, so the implement works over exactly the Truck1Ignition
            // periods.
            AddSensor(w, t1, "trailer", new[] { "di1" });
            FObject t2 = CreateObject(w, GroupId, Truck2Name, Truck2Imei);
            AddSensor(w, t2, "ign", new[] { "di1" });
            // The middle slot stays unset, and ign1 goes in the third slot.
            AddSensor(w, t2, "dut", new[] { "lls1", null, "ign1" }, "calibration", "0_0;1000_100");
            AddSensor(w, t2, "roll", new[] { "cnt1" });
            AddSensor(w, t2, "roll_time", new[] { "cnt2" });
            FObject c3 = CreateObject(w, GroupId, Car3Name, Car3Imei);
            FObject v4 = CreateObject(w, GroupId, Van4Name, Van4Imei);
            AddSensor(w, v4, "termo", new[] { "therm1" });
            AddSensor(w, v4, "sos_di", new[] { "di1" });
            AddSensor(w, v4, "weight", new[] { "ai1" }, "calibration", "0_0;10_10000");
            AddSensor(w, v4, "cnt_acc", new[] { "cnt1" });
            AddSensor(w, v4, "cnt_brake", new[] { "cnt2" });
            AddSensor(w, v4, "gsm_level", new[] { "gsm1" });
            // screw shares di1 with sos_di, so the button period 10:20-10:30 is also the unloading
            // period.
            AddSensor(w, v4, "screw", new[] { "di1" });
            // The static oids are assigned only after all four objects exist.
            Truck1 = t1.oid; Truck2 = t2.oid; Car3 = c3.oid; Van4 = v4.oid;
            // fmReferenceBase.worker is switched to w for the two Create calls, then restored so
            // callers keep the worker they had.
            var refWorker = NORTALIN.Reference.fmReferenceBase.worker; // справочники пишут через общий worker справочников
            NORTALIN.Reference.fmReferenceBase.worker = w;
            // The trailer is bound to Truck1 from Day 00:00, before its first packet.
            new NORTALIN.Reference.fmTrailer { Name = Truck1Trailer, Company_id = CompanyId, Width = Truck1TrailerWidth, TrailerObj = new NORTALIN.Reference.fmTrailerObj(0, Truck1, Day) }.Create(0, Lang);
            // Van4Card is bound to Truck2, which makes Truck2 the receiver of Van4's unloading.
            new NORTALIN.Reference.fmRFIDToObj(Van4Card, Truck2, Day).Create();
            NORTALIN.Reference.fmReferenceBase.worker = refWorker;

            // The corridor runs along one meridian, so min_lon equals max_lon. Its latitudes
            // 55.595-55.705 fall between Truck1 steps 11 and 12 and between steps 24 and 25.
            w.Insert("f_platon_ways", new List<string> { "name", "min_lat", "max_lat", "min_lon", "max_lon" }, new List<string> { PlatonWay, "55.595", "55.705", "37.5", "37.5" });
            // The way is found by name, so PlatonWay must be unique in f_platon_ways.
            string way = w.SelectField("f_platon_ways", "id", "name=" + PlatonWay);
            // num keeps the point order. Invariant culture keeps the decimal point whatever the
            // machine locale.
            for (int i = 0; i < PlatonWayPoints.Length; i++)
                w.Insert("f_platon_ways_points", new List<string> { "way_id", "lat", "lon", "num" }, new List<string> { way, PlatonWayPoints[i][0].ToString(CultureInfo.InvariantCulture), PlatonWayPoints[i][1].ToString(CultureInfo.InvariantCulture), i.ToString() });
            Feed(w, new Dictionary<string, List<byte[]>> { { Truck1Imei, Truck1Day() }, { Truck2Imei, Truck2Day() }, { Car3Imei, Car3Day() }, { Van4Imei, Van4Day() } });
            w.Dispose();
            return d;
        }

        /// <summary>Компания (WebStatic.CreateCompany от имени сервера, user 0) и её группа объектов; возвращает group_id</summary>
        public static ulong CreateCompany(FMWork worker, string name)
        {
            FMUsers.fmCompanyClass company = new FMUsers.fmCompanyClass { Name = name, MaxObj = 10 };
            WebStatic.CreateCompany(worker, company, 0);
            // The object group is the child of the company's root group IdGroup.
            return ulong.Parse(worker.SelectField("f_groups", "group_id", "parent_id=" + company.IdGroup));
        }

        /// <summary>protocol_id протокола FORT-DB</summary>
        public static uint FortId(FMWork worker) { return uint.Parse(worker.SelectField("f_protocols", "protocol_id", "protocol_name=FORT-DB")); }

        /// <summary>
        /// Объект так, как его делает WebStatic.CreateObject после проверки лицензии (checkDefence - заглушка, всегда отказ):
        /// строка f_objects, таблица f_d_&lt;oid&gt; со столбцами протокола, датчики gps и address, датчики-входы (rfid, act).
        /// </summary>
        public static FObject CreateObject(FMWork worker, ulong group, string name, string imei)
        {
            ulong company = WebStatic.getCompanyIdByObjectGroupId(worker, group);
            uint protocol = FortId(worker);
            worker.Insert("f_objects", new List<string>() { "group_id", "object_name", "imei", "protocol_id", "last_change", "company_id" },
                new List<string>() { group.ToString(), name, imei, protocol.ToString(), worker.GetDateTime(DateTime.UtcNow), company.ToString() });
            // The row is found by group and name, so object names must be unique within a group.
            DataRow row = worker.SelectRow("f_objects", "group_id=" + group + " AND object_name=" + name);
            FObject obj = new FObject(worker, row);
            DataTable dt = worker.SelectTable(new List<string>() { "f_protocols_sensors", "f_sensors_types" }, "f_protocols_sensors.sensor_type_id=f_sensors_types.sensor_type_id AND f_protocols_sensors.protocol_id=" + protocol, false);
            string clist = "";
            foreach (DataRow r in dt.Rows)
            {
                string utype = r["sensor_units_type"].ToString().ToLower();
                // A non-empty units_type overrides the sensor type's sensor_units_type.
                if (!string.IsNullOrEmpty(r["units_type"].ToString())) utype = r["units_type"].ToString().ToLower();
                // Only non-optional protocol sensors get a column, named sys name plus index (e.g.
                // lls1). Each definition ends with a comma that the PRIMARY KEY clause after it
                // closes, so an empty list still gives valid SQL.
                if (r["opt"].ToString() == "0") clist += r["sensor_sys_name"].ToString() + r["sensor_index"] + " " + Classes_DB.getColumnTypeString(utype) + " NULL DEFAULT NULL,";
            }
            worker.Execute(string.Format("CREATE TABLE f_d_{0} (id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT, p_time DATETIME NOT NULL, s_time DATETIME NOT NULL,{1} PRIMARY KEY (id), INDEX p_time (p_time) ) CHARACTER SET=utf8", obj.oid, clist));
            obj.SetWorkWeb(Lang);
            AddSensor(worker, obj, "gps", null);
            AddSensor(worker, obj, "address", null);
            // Input-sensor types are those whose sensor_type_in equals their own id. One sensor is
            // added for each that the protocol lists as non-optional, with inputs left to
            // AddSensor's single-choice rule.
            foreach (DataRow r in worker.SelectTable("f_sensors_types_in as s", "s.sensor_type_id=s.sensor_type_in", false).Rows)
                if (dt.Select("opt=0 and sensor_type_id=" + r["sensor_type_id"]).Length > 0)
                    AddSensor(worker, obj, null, null, null, null, uint.Parse(r["sensor_type_id"].ToString()));
            return obj;
        }

        /// <summary>Датчик типа type через SensorManager.CreateSensor (как веб): входы по местам - sys_name датчиков (null - не задан,
        /// inputs=null - единственные возможные, как в CreateObject), свойство key=value</summary>
        public static ulong AddSensor(FMWork worker, FObject obj, string type, string[] inputs, string key = null, string value = null, uint typeId = 0)
        {
            // A nonzero typeId skips the lookup, so type may then be null; it only appears in the
            // error text.
            if (typeId == 0) typeId = uint.Parse(worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=" + type));
            List<SensorInDescr> ins = obj.sensorManager.getINSensors(0, typeId);
            for (int i = 0; i < ins.Count; i++)
                if (inputs == null) { if (ins[i].InPosibleSensors.Count == 1) ins[i].SensorIn = ins[i].InPosibleSensors[0]; }
                else ins[i].SensorIn = i < inputs.Length && inputs[i] != null ? ins[i].InPosibleSensors.First(s => s.sensor_sys_name == inputs[i]) : null;
            List<ObjectParamClass> props = key == null ? null : new List<ObjectParamClass> { new ObjectParamClass { sys_name = key, value = value } };
            string res = obj.sensorManager.CreateSensor(0, typeId, ins, props, "", true, Lang);
            // Any reply other than "Ok - id:" followed by the id fails with the reply in the
            // message.
            if (!res.StartsWith("Ok - id:")) throw new Exception("CreateSensor " + type + ": " + res);
            // The 8 skipped characters are "Ok - id:".
            return ulong.Parse(res.Substring(8));
        }

        /// <summary>
        /// Сервер приёма (его нет в этом коммите) так, как его части задуманы: объекты загружаются как для сервера
        /// (ObjectsManager.SetWorkWeb и SetWorkML3 = LoadForML), каждый терминал - своё соединение Protocols.Protocol,
        /// запись MTInfo находит объект по IMEI и протоколу, NewSensorsData даёт вставки, FMWork.Insert(List) их пишет.
        /// </summary>
        public static void Feed(FMWork worker, Dictionary<string, List<byte[]>> packets)
        {
            BaseManager bm = new BaseManager(worker);
            ObjectsManager om = new ObjectsManager(bm);
            om.SetWorkWeb(Lang);
            om.SetWorkML3();
            uint protocol = FortId(worker);
            foreach (var t in packets)
            {
                // Each terminal gets its own Protocol, so parser state from one IMEI never mixes
                // into another.
                global::Protocols.Protocol proto = new global::Protocols.Protocol();
                proto.ToDBevent = (mt, pref) =>
                {
                    // The record's IMEI and the FORT-DB id pick the object, so every IMEI in
                    // packets must belong to an object made by CreateObject.
                    FObject o = om.getObject(mt.IMEI, protocol);
                    worker.Insert(o.sensorManager.NewSensorsData(mt));
                };
                // Packets are fed in list order, which is time order for every day built below.
                foreach (byte[] p in t.Value) proto.ProcessData(p, p.Length);
            }
        }

        // Один пакет 0x5D со всеми блоками
        static byte[] Packet(string imei, DateTime t, double lat, double lon, double speed, double angle, bool ign, uint cnt1, uint cnt2, uint rfid, double fuel)
        {
            // Fuel goes into the counters block in tenths of a litre. Rounding also absorbs the
            // float drift from repeated -0.2 steps.
            return FortPacket.Packet(0x5D, FortPacket.ImeiBcd(imei), FortPacket.Gps(t, lat, lon, speed, angle, 9),
                new byte[] { 0x1F, 0x52, 0x04, 0x10, 0x62, 0x27, 0x50 }, // питание: внутр. 4.10 В, внешн. 27.50 В
                FortPacket.Inputs((byte)(ign ? 0x40 : 0), 0), FortPacket.Counters(cnt1, cnt2, rfid, (int)Math.Round(fuel * 10)));
        }

        /// <summary>
        /// Step is 0.5' of latitude in degrees. 928 m per 2 min is 27.84 km/h, so Speed matches the
        /// step rate.
        /// </summary>
        const double Step = 0.5 / 60, Speed = 27.8;

        /// <summary>
        /// Truck1 sends 169 packets: 12 (06:00-06:55) + 31 (trip 1) + 5 (08:05-08:25) + 31 (trip 2)
        /// + 23 (09:35-11:25) + 61 (trip 3) + 6 (13:35-14:00). Each parking loop starts 5 min after
        /// the last packet of the previous leg, so no two packets share a time.
        /// </summary>
        static List<byte[]> Truck1Day()
        {
            List<byte[]> ps = new List<byte[]>();
            double lat = 55.5, lon = 37.5, fuel = Truck1FuelStart;
            uint cnt1 = Truck1PulseStart, cnt2 = 0;
            // add reads lat, lon, fuel, cnt1 and cnt2 when it is called, so the changes made by
            // leg show up in later packets. The driver card is sent only with ignition on.
            Action<DateTime, double, double, bool> add = (t, speed, angle, ign) =>
                ps.Add(Packet(Truck1Imei, t, lat, lon, speed, angle, ign, cnt1, cnt2, ign ? Truck1Driver : 0, fuel));
            Action<DateTime, int, int> leg = (t0, n, dir) =>
            {
                // The first leg packet goes out at t0 from the start point. Then come n packets,
                // one every 2 minutes.
                add(t0, Speed, dir > 0 ? 0 : 180, true);
                for (int k = 1; k <= n; k++)
                {
                    // Each step burns 0.2 l, adds one pulse on cnt1 and adds two on cnt2 (0.2 l at
                    // 0.1 l per pulse).
                    lat += dir * Step; fuel -= 0.2; cnt1++; cnt2 += 2;
                    // The last packet of a leg has speed 0, so the stop falls at the arrival time,
                    // e.g. 08:00 for trip 1.
                    add(t0.AddMinutes(2 * k), k < n ? Speed : 0, dir > 0 ? 0 : 180, true);
                }
            };
            for (int m = 0; m < 60; m += 5) add(Day.AddHours(6).AddMinutes(m), 0, 0, false);
            leg(Day.AddHours(7), 30, 1);
            for (int m = 5; m < 30; m += 5)
            {
                // The level rises by 20 l before the 08:10 and 08:15 packets: 54 + 40 = 94.
                if (m == 10 || m == 15) fuel += 20;
                add(Day.AddHours(8).AddMinutes(m), 0, 0, true);
            }
            leg(Day.AddHours(8.5), 30, 1);
            for (int m = 35; m < 120 + 30; m += 5)
            {
                // The level is 88 - 25 = 63 from 10:30 on. Trip 3 then burns 12 l and ends at 51.
                if (m == 90) fuel -= Truck1Drained;
                // Ignition is on for the 09:35 packet only and off from 09:40.
                add(Day.AddHours(9).AddMinutes(m), 0, 0, m < 40);
            }
            leg(Day.AddHours(11.5), 60, -1);
            // Ignition is on at 13:35 and off from 13:40.
            for (int m = 35; m <= 60; m += 5) add(Day.AddHours(13).AddMinutes(m), 0, 180, m < 40);
            return ps;
        }

        /// <summary>
        /// Truck2 sends 73 packets: 12 (08:00-08:55) + 21 (north leg) + 11 (09:45-10:35) + 21
        /// (south leg) + 8 (11:25-12:00).
        /// </summary>
        static List<byte[]> Truck2Day()
        {
            List<byte[]> ps = new List<byte[]>();
            double lat = 56, lon = 38, fuel = Truck2FuelStart;
            Action<DateTime, double, double, bool> add = (t, speed, angle, ign) =>
                ps.Add(Packet(Truck2Imei, t, lat, lon, speed, angle, ign, Truck2Rolls.FirstOrDefault(r => r.t == t).roll, Truck2Rolls.FirstOrDefault(r => r.t == t).time, ign ? Truck2Driver : 0, fuel));
            Action<DateTime, int, int> leg = (t0, n, dir) =>
            {
                add(t0, Speed, dir > 0 ? 0 : 180, true);
                for (int k = 1; k <= n; k++)
                {
                    // No counters move on this leg. 40 steps at 0.2 l take the level from 80 to
                    // 72.
                    lat += dir * Step; fuel -= 0.2;
                    add(t0.AddMinutes(2 * k), k < n ? Speed : 0, dir > 0 ? 0 : 180, true);
                }
            };
            for (int m = 0; m < 60; m += 5) add(Day.AddHours(8).AddMinutes(m), 0, 0, false);
            leg(Day.AddHours(9), 20, 1);
            for (int m = 45; m < 100; m += 5) add(Day.AddHours(9).AddMinutes(m), 0, 0, true);
            leg(Day.AddHours(10) + TimeSpan.FromMinutes(40), 20, -1);
            // Ignition is on at 11:25 and off from 11:30.
            for (int m = 25; m <= 60; m += 5) add(Day.AddHours(11).AddMinutes(m), 0, 0, m < 30);
            return ps;
        }

        /// <summary>
        /// Van4 sends 23 packets. For k 0-12 they come every 5 min from 10:00 to 11:00. For k 13-22
        /// they come every 2 min from 11:02 to 11:20, with latitude stepping north from k 13 and
        /// speed 0 again at k 22.
        /// </summary>
        static List<byte[]> Van4Day()
        {
            List<byte[]> ps = new List<byte[]>();
            for (int k = 0; k <= 22; k++)
            {
                DateTime t = k <= 12 ? Day.AddHours(10).AddMinutes(5 * k) : Day.AddHours(11).AddMinutes(2 * (k - 12));
                // The analog input carries 0.5, 3.5 or 1.5 V, which calibration 0_0;10_10000 turns
                // into 500, 3500 or 1500 kg. The temperature -5 + k is capped at 7 from k 12
                // (11:00). The sbyte cast stores negative temperatures as two's complement bytes.
                // The SOS bound is exclusive, so only 10:20 and 10:25 carry the input. The card is
                // sent from 10:20 to the last packet. 0xDF gives 31 of 31 and 0xC0 gives 0, the
                // latter only at 10:30 and 10:35.
                ps.Add(FortPacket.Packet(0x5D, FortPacket.ImeiBcd(Van4Imei), FortPacket.Gps(t, 55.8 + Math.Max(0, k - 12) * Step, 37.6, k > 12 && k < 22 ? Speed : 0, 0, 9),
                    FortPacket.Inputs((byte)(t >= Van4SosOn && t < Van4SosOff ? 0x40 : 0), t < Van4LoadTime ? 0.5 : t < Van4UnloadTime ? 3.5 : 1.5).Concat(new byte[] { 0x31, (byte)(sbyte)Math.Min(Van4TempMax, Van4TempMin + k) }).ToArray(),
                    FortPacket.Counters(t == Van4AccTime ? 1u : 0, t == Van4BrakeTime ? 1u : 0, t >= Van4SosOn ? Van4Card : 0, 0),
                    new byte[] { 0x3F, (byte)(t >= Van4GsmLost && t < Van4GsmBack ? 0xC0 : 0xDF) })); // связь: элемент 0xC_ - уровень GSM x/31
            }
            return ps;
        }

        /// <summary>
        /// Car3 sends 11 packets from 12:00 to 12:20 with the GPS block only, so it has no inputs
        /// or counters. The k 5 packet (12:10) carries latitude 95.
        /// </summary>
        static List<byte[]> Car3Day()
        {
            List<byte[]> ps = new List<byte[]>();
            for (int k = 0; k <= 10; k++)
            {
                DateTime t = Day.AddHours(12).AddMinutes(2 * k);
                // Mileage skips the bad point. The 8 normal steps give 8 × 928 m, and the jump
                // from k 4 to k 6 counts as 1855 m.
                ps.Add(FortPacket.Packet(0x5D, FortPacket.ImeiBcd(Car3Imei), FortPacket.Gps(t, t == Car3BadTime ? 95 : 55 + k * Step, 37, k < 10 ? Speed : 0, 0, 9)));
            }
            return ps;
        }
    }
}
