using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.ReportStructure;
using NORTALIN.Sensors;
using NORTALIN.Alarms;
using NORTALIN.ReportStructure.AgroReport;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>Отчёты без диспетчера (вызываются напрямую) над парком.</summary>
    public class ReportClassesTests : IClassFixture<FleetReports>
    {
        readonly FleetReports f;
        public ReportClassesTests(FleetReports f) { this.f = f; }

        // Датчик объекта из нового ObjectsManager, с типом отчёта reportType (типов shake/lcard_* в справочнике нет)
        static Fsensor As(FObject o, string sysName, string reportType)
        {
            // Only the loaded sensor's reportType changes. The sensor is returned so callers can
            // set more fields, e.g. SensorTypeNumber.
            Fsensor s = o.sensorManager.getSensor(Fleet.Sensor(o.oid, sysName));
            s.reportType = reportType;
            return s;
        }

        [Fact] // Слип ShakeReport2.cs:1091: данные каждого датчика тряски читаются по этому датчику (смены значения — события)
        public void ShakeReport_ReadsEachShakeSensor()
        {
            ObjectsManager om = f.OM(Fleet.Truck2);
            As(om.getObject(Fleet.Truck2), "ign", "shake"); // 0→1 в 09:00 — «резкое торможение» (значение 1)
            Structure rep = ShakeReport2.getReport(f.W, f.From, f.To, Fleet.Truck2, f.Sess, new Structure(), om, true);
            Assert.Contains("Резких торможений всего | 1 | Резких торможений на 100 км | 2.7", FleetReports.Rows(rep));
        }

        [Fact] // Слип LCardFuelQualityReport.cs:48: при двух ДУТ термодатчик подбирается по номеру, как плотность
        public void LCardFuelQuality_ThermByNumberForSeveralFuelSensors()
        {
            ObjectsManager om = f.OM(Fleet.Truck1);
            FObject o = om.getObject(Fleet.Truck1);
            As(o, "dut", "lcard_fuel");
            As(o, "drt", "lcard_fuel");
            As(o, "pulse", "lcard_density");
            // Thermometer number 2 matches no fuel sensor numbered 1, so every volume has therm
            // −1.
            As(o, "ign", "lcardtherm").SensorTypeNumber = 2;
            LCardFuelQualityObjectData data = LCardFuelQualityReport.GetReportData(f.W, o, f.From, f.To, f.Sess);
            List<LCardFuelQualitySensorRefuelingsData> vols = data.sensors.SelectMany(s => s.fuelVolumes).ToList();
            // Volumes come in event order: fill first, then drain.
            Assert.Equal(new double[] { Fleet.Truck1Filled, Fleet.Truck1Drained }, vols.Select(v => v.volume));
            Assert.All(vols, v => Assert.Equal(-1, v.therm)); // термодатчика №2 у ДУТ №1 нет
        }
    
        static void Has(Structure rep, params string[] rows)
        {
            List<string> got = FleetReports.Rows(rep);
            // Rows match by prefix, so trailing columns can be left out; each expected prefix must
            // start some row.
            foreach (string r in rows) Assert.Contains(got, x => x.StartsWith(r));
        }

        [Fact] // Задача: TransportUsingReport — поездки по водителю и итог дня
        public void TransportUsingReport_TripsAndTotal() =>
            Has(TransportUsingReport.getReport(f.W, f.From, f.To, Fleet.Truck1, f.Sess, 300u, new Structure(), f.OM(Fleet.Truck1)),
                " | 10597059 | 1:00:00 | 0:00:00 | 07:00 | 08:00 | 1:00:00", "Итого |  | 4:00:00 | 0:00:00 |  |  | 4:00:00 | 4:00:00 | 4:00:00 | 27.8 | 27.8 | 111.36");

        [Fact] // Задача: FuelConsolidReport по дням — пробег и заправка/слив ДУТ
        public void FuelConsolidReport_ByDay() =>
            Has(FuelConsolidReport.getReport(f.W, f.From, f.To, Fleet.Truck1, f.Sess, new Structure(), f.OM(Fleet.Truck1), true),
                "15.03.2024 | 07:00:00 | 13:30:00 | 111.4 | 4:00:00", "15.03.2024 | 60 | 51", "15.03.2024 8:05:00 | 54 | 40 |  | 94", "15.03.2024 10:25:00 | 88 |  | 25 | 63");

        [Fact] // Задача: GSMQualityReport — у грузовика датчика GSM нет, у фургона 4 уровень пропадал с 10:30 до 10:40
        public void GSMQualityReport_NoSensorAndLevel()
        {
            Has(GSMQualityReport.getReport(f.W, f.From, f.To, Fleet.Truck1, f.Sess, new Structure(), f.OM(Fleet.Truck1), 600, 60), "Нет датчика уровня GSM");
            // 23 пакета, 2 из них с нулевым уровнем; время передачи (s_time - p_time) у записанного задним числом дня больше 600 с - все отфильтрованы
            Has(GSMQualityReport.getReport(f.W, f.From, f.To, Fleet.Van4, f.Sess, new Structure(), f.OM(Fleet.Van4), 600, 60), "23 | 91.3 | 0 | 23 | 1 (Итого: 1)");
        }

        [Fact] // Задача: IdentWorkReport — периоды водителя по зажиганию
        public void IdentWorkReport_DriverPeriods() =>
            Has(IdentWorkReport.getReport(f.W, f.From, f.To, Fleet.Truck1, f.Sess, new Structure(), f.OM(Fleet.Truck1), new List<string>()),
                "15.03.2024 | 10597059 | 07:00:00 | 09:40:00 | 00:40:00", "15.03.2024 | 10597059 | 11:30:00 | 13:40:00 | 00:10:00", "Итого |  |  |  | 00:50:00");

        [Fact] // Задача: SpecialMachineryReport — моточасы, работа на стоянке и расход (расходомер 24 л)
        public void SpecialMachineryReport_Day() =>
            Has(SpecialMachineryReport.getReport(f.W, f.From, f.To, Fleet.Truck1, f.Sess, new Structure(), f.OM(Fleet.Truck1)),
                "Итого | 111.4 | 4:50:00 | 0:00:00 | 4:50:00 | 4:00:00 | 0:50:00 | 24");

        [Fact] // Задача: PowerInGeozonesReport — зажигание в зоне стоянки 2 (09:30-09:40)
        public void PowerInGeozonesReport_IgnitionInZone()
        {
            var zone = new NORTALIN.geoZones.fmGeoZone { geo_id = 1, geo_name = "База", radius = 300 };
            zone.points.Add(new NORTALIN.geoZones.fmGeoZonePoint(56, 37.5, 0));
            zone.correctMaxRectOnRadius();
            var data = PowerInGeozonesReport.GetObjectInfo(f.W, f.From, f.To, f.OM(Fleet.Truck1).getObject(Fleet.Truck1), f.Sess, new List<NORTALIN.geoZones.fmGeoZone> { zone }, 60, 60);
            Has(PowerInGeozonesReport.GetReport(f.W, f.From, f.To, data, f.Sess),
                "1 | Грузовик 1 |  | База | 15.03.2024 9:30:00 | 15.03.2024 11:32:00 | 02:02:00 | 15.03.2024 9:30:00 | 15.03.2024 9:40:00 | 00:10:00",
                "Итого по объекту | 02:02:00 |  | 02:20:00");
        }

        [Fact] // Задача: HarvesterUnloadsReport (getReportData и getReport) и HarvesterTSReport — у грузовика нет датчиков комбайна; выгрузка шнеком фургона 4 в грузовик 2
        public void HarvesterReports_NoHarvesterSensors()
        {
            FObject o = f.OM(Fleet.Truck1).getObject(Fleet.Truck1);
            var unloads = HarvesterUnloadsReport.getReportData(f.W, f.From, f.To, o, 60);
            Assert.Empty(unloads);
            // With no unloads the report still yields exactly one row.
            Assert.Single(FleetReports.Rows(HarvesterUnloadsReport.getReport(f.W, unloads, f.From, f.To, f.Sess, HarvesterUnloadsReport.GroupUnloadsEnum.None)));
            var cache = new List<HarvesterUnloadsForCompany>();
            HarvesterTSInfo ts = HarvesterTSReport.GetReportData(f.W, f.From, f.To, o, 60, true, ref cache);
            // For an object without harvester sensors, the report is only the object-name row.
            Assert.Equal(new[] { "Грузовик 1" }, FleetReports.Rows(HarvesterTSReport.getReport(f.W, new List<HarvesterTSInfo> { ts }, f.From, f.To, f.Sess)));
            // фургон 4 - комбайн: шнек выгрузки (di1) 10:20-10:30, с 10:20 карта грузовика 2 - одна выгрузка на 10 минут в грузовик 2;
            // отчёт по ТС грузовика 2 показывает её с выездом в 10:30 (геозон и ХПП в парке нет)
            var prev = NORTALIN.Reference.fmReferenceBase.worker; // получателя по карте ищут через общий worker справочников
            NORTALIN.Reference.fmReferenceBase.worker = f.W;
            try
            {
                var u4 = HarvesterUnloadsReport.getReportData(f.W, f.From, f.To, f.OM(Fleet.Van4).getObject(Fleet.Van4), 60);
                // Exactly one unload, spanning the auger on/off times, into Truck2.
                Assert.Equal((Fleet.Van4SosOn, Fleet.Van4SosOff, Fleet.Truck2), (Assert.Single(u4).start, u4[0].stop, u4[0].receiverId));
                Has(HarvesterUnloadsReport.getReport(f.W, u4, f.From, f.To, f.Sess, HarvesterUnloadsReport.GroupUnloadsEnum.None),
                    "1 | 15.03.2024 10:20:00 | " + Fleet.Van4Name + " |  |  | 0:10:00 | " + Fleet.Truck2Name + " |  | Нет");
                var c2 = new List<HarvesterUnloadsForCompany>();
                HarvesterTSInfo ts2 = HarvesterTSReport.GetReportData(f.W, f.From, f.To, f.OM(Fleet.Truck2).getObject(Fleet.Truck2), 60, true, ref c2);
                Has(HarvesterTSReport.getReport(f.W, new List<HarvesterTSInfo> { ts2 }, f.From, f.To, f.Sess),
                    "15.03.2024 10:20:00 | " + Fleet.Van4Name + " | 0:10:00 |  |  | 15.03.2024 10:30:00 |  | ");
            }
            finally { NORTALIN.Reference.fmReferenceBase.worker = prev; }
        }

        [Fact] // Задача: TrailerSensorWorkReport и RollReport — без своих датчиков дают строку-сообщение; с датчиками: прицеп грузовика 1, ROLL грузовика 2
        public void TrailerAndRollReports_NoSensors()
        {
            FObject o = f.OM(Fleet.Truck2).getObject(Fleet.Truck2);
            Has(TrailerSensorWorkReport.GetReport(f.W, f.From, f.To, new List<ObjectReportInfo> { TrailerSensorWorkReport.GetObjectInfo(f.W, f.From, f.To, o, f.Sess) }, f.Sess),
                "Отсутствует датчик работы прицепного устройства");
            // грузовик 1: прицеп работает при зажигании - 4:50 моточасов, 24 л, весь пробег 111.4 км (120 шагов по 928 м) с прицепом
            // (без прицепа в движении 0), площадь 6 м x 111.36 км = 66.82 га, 0.4 л/га; 21.6 л/100 км, 5 л/ч, 23 км/ч
            FObject t1 = f.OM(Fleet.Truck1).getObject(Fleet.Truck1);
            var prev = NORTALIN.Reference.fmReferenceBase.worker; // прицеп читается через общий worker справочников
            NORTALIN.Reference.fmReferenceBase.worker = f.W;
            try
            {
                Has(TrailerSensorWorkReport.GetReport(f.W, f.From, f.To, new List<ObjectReportInfo> { TrailerSensorWorkReport.GetObjectInfo(f.W, f.From, f.To, t1, f.Sess) }, f.Sess),
                    "15.03.24 | 24 | 4:50:00 | 0 | 0 | 0 | 0:00:00 | 0 | 24 | 21.6 | 5 | 4:50:00 | 23 | 111.4 | 66.82 | 0.4 | " + Fleet.Truck1Trailer + " | 0 | ",
                    "Итого | 24 | 4:50:00 | 0 | 0 | 0 | 0:00:00 | 0 | 24 | 21.6 | 5 | 4:50:00 | 23 | 111.4 | 66.82 |  |  |  | ");
            }
            finally { NORTALIN.Reference.fmReferenceBase.worker = prev; }
            // Truck 1 lacks one of the sensors RollReport needs, so only the message row is
            // produced.
            Has(RollReport.getReport(f.W, f.From, f.To, Fleet.Truck1, f.Sess, new Structure(), f.OM(Fleet.Truck1)), "Нет одного из датчиков");
            // грузовик 2: по углу наибольшая длительность и её время; нулевой угол приходит строкой не "0" и идёт строкой с последним пакетом дня
            Assert.Equal(new[] { "0 | 0 | " + Fleet.Day.AddHours(12), "12 | 40 | " + Fleet.Truck2Rolls[1].t, "20 | 15 | " + Fleet.Truck2Rolls[2].t },
                FleetReports.Rows(RollReport.getReport(f.W, f.From, f.To, Fleet.Truck2, f.Sess, new Structure(), f.OM(Fleet.Truck2))).Skip(2));
        }

        [Fact] // Задача: DriverFuelDistributionReport — выдачи топлива водителю (операции компании кэшируются в списке)
        public void DriverFuelDistributionReport_Driver()
        {
            var driver = new NORTALIN.Reference.fmDriver { Company_id = Fleet.CompanyId, RFID = Fleet.Truck1Driver.ToString(), Name = "Иванов" };
            var ops = new List<FuelDistributionOperationForCompany>();
            // The company's operations are loaded into ops once. One entry after the call shows
            // the cache was filled.
            Has(DriverFuelDistributionReport.getReport(f.W, f.From, f.To, driver, f.Sess, new Structure(), ref ops), "Иванов", "Итого |  | 0 |  | 0"); // топливозаправщиков в парке нет
            Assert.Single(ops);
        }

        [Fact] // Задача: AlarmReport — слив ДУТ и потеря связи дольше 10 мин (после последнего пакета в 14:00)
        public void AlarmReport_DrainAndLostConnection() =>
            Has(AlarmReport.getReport(f.W, f.From, f.To, Fleet.Truck1, f.Sess, 10, true, new Structure(), f.OM(Fleet.Truck1)),
                "Датчик уровня топлива | Слив | 15.03.2024 10:25:00 | 15.03.2024 10:30:00", " | Потеря связи с объектом | 15.03.2024 14:00:00 | 16.03.2024 0:00:00");

        [Fact] // Задача: SpeedAlarms.getAlarms — движение быстрее 20 км/ч по трём поездкам
        public void SpeedAlarms_GetAlarms()
        {
            double max;
            var al = SpeedAlarms.getAlarms(f.W, f.From, f.To, f.OM(Fleet.Truck1).getObject(Fleet.Truck1), false, 20, new FMAclient(f.W, Fleet.CompanyId, Fleet.Lang), out max);
            // Trips start at 07:02, 08:32 and 11:32; the peak speed over all of them is 28 km/h.
            Assert.Equal(new[] { Fleet.Day.AddMinutes(7 * 60 + 2), Fleet.Day.AddMinutes(8 * 60 + 32), Fleet.Day.AddMinutes(11 * 60 + 32) }, al.Select(x => x.start));
            Assert.Equal(28, max);
        }

        [Fact] // Задача: EventsReport.getReportByObject — событие объекта с длительностью и итогом
        public void EventsReport_ByObject()
        {
            var a = new fmAlarm { oid = Fleet.Truck1, objName = Fleet.Truck1Name, alText = "Слив", atime = Fleet.Truck1DrainTime, ztime = Fleet.Truck1DrainTime.AddMinutes(5) };
            // ztime − atime = 5 min, which is both the row duration and the total.
            Has(EventsReport.getReportByObject(f.W, f.From, f.To, f.Sess, new List<fmAlarm> { a }), Fleet.Truck1Name, " | Слив | 15.03.2024 10:30:00 | 15.03.2024 10:35:00 | 0:05:00", "Итого: 1, Длительность: 0:05:00");
        }
    
        [Fact] // Задача: EmailReport.sendReport — файлы PDF и XLSX в <root>/emails/, строка f_send_task, отметка last_send
        public void EmailReport_SendReport()
        {
            string root = ReportDb.PdfRoot();
            foreach (string form in new[] { "pdf", "xlsx" })
            {
                // Current UTC hour with timeZone 0 makes the report due when sendReport runs.
                var er = new EmailReport { name = "Почта " + form, companyId = Fleet.CompanyId, eMails = "a@b.c", reportForm = form, timeZone = 0, reportSendHour = DateTime.UtcNow.Hour };
                er.obj_uids.AddRange(f.Trucks);
                er.reportTypes.AddRange(new[] { "stops", "mileage" });
                er.create(f.W);
                Assert.Equal("", er.sendReport(f.W, root));
                string files = f.W.SelectField("f_send_task", "files", "caption like " + er.name + "%");
                // Two report types give two files, joined by ';'.
                Assert.Equal(2, files.Split(';').Length);
                Assert.All(files.Split(';'), x => Assert.True(File.Exists(Path.Combine(root, "emails", x)) && x.EndsWith("." + form)));
                // After sending, checkSendTime is false for the rest of the day.
                Assert.False(EmailReport.Load(f.W, er.uid).checkSendTime()); // отправлен сегодня
                er.delete(f.W);
            }
            // Removes the send tasks created for both forms.
            f.W.Execute("delete from f_send_task where caption like 'Почта %'");
        }
    
        [Fact] // Задача: SystemDayInf.fillDayStatistics за день парка, SystemInfoReport.getByPeriod/getReport с ExtendedSystemInfo
        // и таблица объектов с числом точек за сутки больше 20000 (objPointsInfo по f_objects_day_stats, день - конец периода и два до него)
        public void SystemInfoReport_DayOfFleet()
        {
            SystemDayInf.fillDayStatistics(f.W, f.From, f.To);
            // Each tuple is (object, day offset from f.To, points). Truck 1 has 20000–25000 across
            // three days; Truck 2's 19999 must keep it out of the table.
            foreach (var st in new[] { (Fleet.Truck1, 0, 25000), (Fleet.Truck1, -1, 21000), (Fleet.Truck1, -2, 20000), (Fleet.Truck2, 0, 19999) })
                f.W.Insert("f_objects_day_stats", new List<string> { "object_id", "day", "points" }, new List<string> { st.Item1.ToString(), f.W.GetDateTime(f.To.AddDays(st.Item2)), st.Item3.ToString() });
            try
            {
                SystemInfoReport info = SystemInfoReport.getByPeriod(f.W, f.From, f.To, true, Fleet.Lang);
                // Counted at run time because other tests add objects to the same database.
                int objs = f.W.SelectCount("f_objects", "object_id", "object_id>0"); // парк и объекты, что добавили другие тесты
                Assert.Equal(objs, info.current.obj_all);
                Assert.Equal(objs, info.current.protocols.Find(x => x.proto_name == "FORT-DB").count);
                Assert.NotNull(info.extendedInfo);
                List<string> rows = FleetReports.Rows(SystemInfoReport.getReport(f.W, f.From, f.To, f.Sess, true, true));
                Assert.Contains(rows, x => x.StartsWith("Количество объектов | " + objs));
                // Points per minute is points / 1440: 20000 → 14, 21000 → 15, 25000 → 17.
                Assert.Contains(Fleet.Truck1Name + " | " + Fleet.Truck1Imei + " | Парк | 20000 (14 p/m) | 21000 (15 p/m) | 25000 (17 p/m)", rows);
                Assert.DoesNotContain(rows, x => x.StartsWith(Fleet.Truck2Name + " | " + Fleet.Truck2Imei));
            }
            finally { f.W.Execute("delete from f_day_stat_info"); f.W.Execute("delete from f_day_stat_proto"); f.W.Execute("delete from f_objects_day_stats"); }
        }
    
        [Fact] // Задача: отчёты по рабочему времени и сменам с графиком 08:00-12:00 (периоды из расписания ReportsManager)
        public void WorkTimeAndShifts_BySchedule()
        {
            ObjectsManager om = f.OM(Fleet.Truck1);
            var day = new NORTALIN.Schedules.fmSchedule { name = "День", From = new DateTime(2024, 1, 1), To = new DateTime(2025, 1, 1), isWorkShedule = true };
            // from 480 (08:00) plus 240 minutes ends at 12:00. Days 0–6 cover the whole week
            // whichever numbering is used.
            day.Spans.Add(new NORTALIN.Schedules.fmSchedulePart { from = 8 * 60, duration = 4 * 60, OnDays = new List<int> { 0, 1, 2, 3, 4, 5, 6 } });
            // Set on the loaded object only; WorkTime and Shift1 share the same schedule.
            om.getObject(Fleet.Truck1).schedule = new NORTALIN.Schedules.fmScheduleObj { Object_id = Fleet.Truck1, WorkTime = day, Shift1 = day };
            // 08:00-12:00: поездка 2 (27.8 км) и полчаса поездки 3 (13.9 км); зажигание 08:00-09:40 и 11:30-12:00
            Has(NORTALIN.Web.WebStatic.getWorkTimeReport(f.W, f.From, f.To, Fleet.Truck1, f.Sess, true, new Structure(), om),
                "15.03.2024 | В рабочее время | 41.8 | 2:10:00", " | В нерабочее время | 69.6 | 2:40:00");
            Has(NORTALIN.Web.WebStatic.getShiftsReport(f.W, f.From, f.To, Fleet.Truck1, f.Sess, true, new Structure(), om),
                "День | 15.03.2024 8:00:00 | 15.03.2024 12:00:00 | 41.8 | 2:10:00");
        }
    
        [Fact] // Задача: нормативный расход (ReportsManager, NormaFuelReport) — норма 20 л/100 км и 2 л/ч на стоянке
        public void NormaFuelReport_ByNorms()
        {
            ObjectsManager om = f.OM(Fleet.Truck1);
            FObject o = om.getObject(Fleet.Truck1);
            o.ObjectProperties["objSummerFuelCost"] = "20";
            o.ObjectProperties["objMotoHoursFuel"] = "2";
            // 111.4 км x 20/100, март — зимний период (+10% по умолчанию): 24.5 л; 50 мин на стоянке x 2 л/ч: 1.7 л
            Has(NORTALIN.Web.WebStatic.getNormalFuelReport(f.W, f.From, f.To, Fleet.Truck1, f.Sess, true, new Structure(), om),
                "15.03.2024 | 111.4 | 24.5 | 0:50:00 | 1.7 | 4:50:00 | 0 | 26.2");
        }
    
        [Fact] // Задача: ReportsManager — выбор датчика для отчёта: расход — расходомер, если он есть, заправки — ДУТ
        public void ReportsManager_SensorChoice()
        {
            ReportsManager t1 = f.OM(Fleet.Truck1).getObject(Fleet.Truck1).reports_manager, t2 = f.OM(Fleet.Truck2).getObject(Fleet.Truck2).reports_manager;
            // Truck 1 has a flow meter (drt), so fuel uses it while fuelings stay on the level
            // sensor. Truck 2 has no flow meter, so fuel falls back to dut.
            Assert.Equal(Fleet.Sensor(Fleet.Truck1, "drt"), t1.getSensor4Report("fuel").sensor_id);
            Assert.Equal(Fleet.Sensor(Fleet.Truck1, "dut"), t1.getSensor4Report("fuelings").sensor_id);
            Assert.Equal(Fleet.Sensor(Fleet.Truck1, "ign"), t1.getSensor4Report("motohours").sensor_id);
            Assert.Equal(Fleet.Sensor(Fleet.Truck2, "dut"), t2.getSensor4Report("fuel").sensor_id);
            // With no matching sensor, null is returned.
            Assert.Null(t2.getSensor4Report("addequip"));
        }
    
        [Fact] // Задача: EventsReport.getReportByEvent — событие «уровень топлива меньше 55 л» по ДУТ грузовика 1
        public void EventsReport_ByEvent()
        {
            var ev = new NORTALIN.Event.fmEvent("Мало топлива", NORTALIN.Event.fmEventCrit.Critical, "", Fleet.CompanyId, new List<NORTALIN.Event.fmEventAction>());
            ev.Save(f.W);
            var es = new NORTALIN.Event.fmEventSensor(ev, 55, NORTALIN.Event.fmEventRatio.Less);
            // Save returns the new id; it is stored so finally can delete this row.
            es.Uid = es.Save(f.W, Fleet.Sensor(Fleet.Truck1, "dut"));
            try
            {
                List<fmAlarm> alarms;
                Structure rep = EventsReport.getReportByEvent(f.W, f.From, f.To, ev, f.Sess, new Structure(), new List<ulong>(), 0, out alarms, false);
                // 60 - 0.2 на шаг: ниже 55 в 07:52 до заправки 08:10; после слива (63 л) — с 12:52 до конца данных
                Has(rep, "Критическое | Грузовик 1 | 15.03.2024 7:52:00 | 15.03.2024 8:10:00 | 0:18:00",
                    "Критическое | Грузовик 1 | 15.03.2024 12:52:00 | 15.03.2024 14:00:00", "Итого: 2, Длительность: 1:26:00");
                // With the last flag true, alarms are still returned, two for the two intervals.
                EventsReport.getReportByEvent(f.W, f.From, f.To, ev, f.Sess, new Structure(), new List<ulong>(), 0, out alarms, true);
                Assert.Equal(2, alarms.Count); // по объектам — тревоги отдаются для getReportByObject
            }
            finally { es.Delete(f.W); ev.Delete(f.W); }
        }
    }
}
