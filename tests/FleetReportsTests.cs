/*
 * Runs the report builders end to end on the Fleet test day. FleetReports is an xUnit class
 * fixture: it opens one FMWork, initialises statics with it and builds a zero-offset session for
 * the fleet company. Both test classes receive the same instance through IClassFixture, and it is
 * disposed once after the class. Each test asks Structure.getReportByType or
 * WebStatic.getApiReport for the window From–To, flattens the table rows into " | " strings and
 * checks the expected rows. Tests that need templates, zones, routes, tasks or constructors create
 * them first and delete them afterwards, so later tests see the same fleet data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.geoZones;
using NORTALIN.ReportStructure;
using NORTALIN.Web;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>Парк (Fleet) и сессия отчётов: UTC, ru-ru, компания парка.</summary>
    public class FleetReports : IDisposable
    {
        /// <summary>
        /// Every query in both test classes goes through this single worker. Dispose disposes it
        /// only after all tests of the class have run.
        /// </summary>
        public readonly FMWork W;
        public readonly fmSession Sess;
        /// <summary>
        /// The report window is exactly one day, from Fleet.Day to 24 hours later. Both fields are
        /// set before the constructor body runs.
        /// </summary>
        public readonly DateTime From = Fleet.Day, To = Fleet.Day.AddDays(1);
        /// <summary>
        /// This is the default object list for every report call. The static For widens it with the
        /// van only for the sensor report types.
        /// </summary>
        public readonly List<ulong> Trucks;
        public FleetReports()
        {
            W = Fleet.Worker();
            // Statics are initialised with the same worker before the session exists, so every
            // report built in these tests runs after this call.
            Fleet.InitStatics(W);
            Sess = new fmSession { Lang = Fleet.Lang, Time_zone = 0, Current_company = Fleet.CompanyId };
            Trucks = new List<ulong> { Fleet.Truck1, Fleet.Truck2 };
        }
        public void Dispose() => W.Dispose();

        /// <summary>
        /// Builds an ObjectsManager over the given ids and switches it to report mode with
        /// SetWorkReports before returning it. ConstructorReportTests passes this prepared manager
        /// into getApiReport. Because of params, a test can write OM(Fleet.Truck1).
        /// </summary>
        public ObjectsManager OM(params ulong[] oids)
        {
            var om = new ObjectsManager(W, oids.ToList(), Fleet.Lang);
            om.SetWorkReports();
            return om;
        }

        /// <summary>Объекты отчёта типа type: trucks; с фургоном 4 - для отчётов по датчикам, что есть только у него (termo, sos, weight, shake)</summary>
        public static List<ulong> For(string type, List<ulong> trucks) => new[] { "termo", "sos", "weight", "shake" }.Contains(type) ? trucks.Concat(new[] { Fleet.Van4 }).ToList() : trucks;

        /// <summary>Строки таблиц отчёта: ячейки через " | "</summary>
        public static List<string> Rows(Structure r) =>
            r.items.Where(i => i.table != null).SelectMany(i => i.table.rows).Select(row => string.Join(" | ", row.cells.Select(c => c.data))).ToList();
    }

    /// <summary>
    /// xUnit builds one FleetReports for this class and hands the same instance to each test's
    /// constructor. Any rows a test adds to the database therefore stay visible to later tests
    /// unless that test deletes them.
    /// </summary>
    public class ReportsByTypeTests : IClassFixture<FleetReports>
    {
        readonly FleetReports f;
        public ReportsByTypeTests(FleetReports f) { this.f = f; }

        // Задача: Structure.getReportByType по каждому типу отчёта, с цифрами дня парка
        [Theory]
        [InlineData("stops", "2 | 15.03.2024 8:00:00 | 15.03.2024 8:30:00 | 0:30:00 | 27.8", "3 | 15.03.2024 9:30:00 | 15.03.2024 11:30:00 | 2:00:00", "Итого: 4 | 20:00:00 | 111.4", "Итого: 3 | 22:40:00 | 37.1")]
        [InlineData("mileage", "15.03.2024 | 111.4 | 4:00:00 | 20:00:00 | 27.8 | 27.8 | 07:00 | 13:30", "15.03.2024 | 37.1 | 1:20:00")]
        [InlineData("motohours", "15.03.2024 | 4:50:00 | 4:00:00 | 0:50:00", "15.03.2024 | 2:30:00 | 1:20:00 | 1:10:00")]
        [InlineData("fuel", "03/15/2024 | 60 | 51", "Итого |  | 40 | 25 |  | ", "03/15/2024 | 80 | 72", "Итого | 0 | 0 | 23.4 | 21 | 111.4 | 0.6 | 0.7 | 00:50:00 | 04:50:00 | 24")]
        [InlineData("normafuel", "15.03.2024 | 111.4 | 0 | 0:50:00 | 0 | 4:50:00")]
        [InlineData("speed", "Превышений скорости нет")]
        [InlineData("devstatus", "Итого: 2. На связи: 2")]
        [InlineData("extdevstatus", "Импульсный датчик | 1120.00  | 15.03.2024 14:00:00 | Импульсный датчик | Счётчик 1")]
        [InlineData("worktime", "Нет назначенного графика работы")]
        [InlineData("shifts", "Нет назначенного графика работы")]
        [InlineData("geozonescontrol", "Нет назначений")]
        [InlineData("termo", "Нет датчика температуры", "Термометр", "15.03.2024 | -5 | 3.61 | 7", "Итого | -5 | 3.61 | 7")] // у фургона 4 от -5 до 7 °C
        [InlineData("actions", "В движении | 15.03.2024 11:30:00 | 2:00:00 | 55.7 (Общий пробег: 111.4 км)", "На стоянке | 15.03.2024 9:30:00 | 2:00:00 | Москва, улица Воздвиженка, 10")]
        [InlineData("sos", "Нет датчика тревожной кнопки", "Тревожная кнопка", "15.03.2024 10:20:00 | 0:10:00 | Москва", "Итого: Количество тревог = 1. Длительность = 600 с")] // фургон 4: 10:20-10:30
        [InlineData("shake", "Грузовик 1 | Нет датчика ускорения", "Резких ускорений всего | 1 | Резких ускорений на 100 км | 10.8", "Резких торможений всего | 1 |", "Резкое ускорение | - / - | 15.03.2024 11:02:00", "Резкое торможение | - / - | 15.03.2024 11:20:00")] // фургон 4: 9.3 км
        [InlineData("agro", "В движении |  |  |  |  |  |  | 4:00:00 | 111.4 |  |  | 24 |  |  | ")]
        [InlineData("idents", "15.03.2024 7:00:00 | 10597059 | 10597059 | Москва, Красная площадь", "15.03.2024 9:00:00 | 11259375 | 11259375")]
        [InlineData("addequip", "Нет датчика доп. оборудования")]
        [InlineData("consolidzones", "Грузовик 1. Группа: Парк", "Нет назначений")]
        [InlineData("fueldistribution", "Нет датчика уровня топлива")]
        [InlineData("weight", "Нет датчика веса", "03/15/2024 | 3000 | 2000 | 9.3", "15.03.2024 10:15:00 | 500 | 3000 |  | 3500 | 0 | Москва", "15.03.2024 10:40:00 | 3500 |  | 2000 | 1500 | 0 | Москва")] // фургон 4: погрузка и разгрузка
        [InlineData("platon", "М-4 | 0 | 15.03.2024 7:24:00 | 15.03.2024 7:50:00 | 0:26:00 | 11.1 | 17", "М-4 | 66.8 | 15.03.2024 12:42:00 | 15.03.2024 13:08:00", "Итого: 2 |  |  |  | 0:52:00 | 22.3 | 34.08", "Грузовик 2", "Посещений не было")]
        [InlineData("cguardzonesreport", "Нет данных")]
        [InlineData("cguardoutzonesreport", "Грузовик 1 | 15.03.2024 14:00:00 | NC | Москва, Красная площадь | Москва, Красная площадь")]
        [InlineData("cguardlocationreport", "Грузовик 2 | Москва, Красная площадь | Москва, Красная площадь")]
        public void GetReportByType(string type, params string[] rows)
        {
            // For chooses the objects: both trucks, plus Fleet.Van4 for "termo", "sos", "weight"
            // and "shake". Rows then flattens every table in the result. Example: for "termo"
            // three objects are reported, so the output holds both the no-sensor row and the van's
            // day row from -5 to 7.
            List<string> got = FleetReports.Rows(Structure.getReportByType(f.W, FleetReports.For(type, f.Trucks), f.From, f.To, type, f.Sess));
            // Each expected string only has to be the start of some produced row. Trailing cells
            // and the order of rows are not checked.
            foreach (string r in rows) Assert.Contains(got, x => x.StartsWith(r));
        }

        // Задача: getReportByType("templ-<id>") для каждого типа шаблона, что разбирает getReportByType
        [Theory]
        [InlineData("stops", "Итого: 4 | 20:00:00 | 111.4")]
        [InlineData("mileage", "Итого | 111.4 | 4:00:00 | 20:00:00")]
        [InlineData("geozones", "Посещений не было")]
        [InlineData("motohours", "Итого | 4:50:00 | 4:00:00 | 0:50:00")]
        [InlineData("fuel", "Итого |  | 40 | 25 |  | ")]
        [InlineData("normaFuel", "Итого | 111.4 | 0 | 0:50:00")]
        [InlineData("speed", "15.03.2024 7:02:00 | 0:58:00 |  | 28 | 28")]
        [InlineData("worktime", "Нет назначенного графика работы")]
        [InlineData("shifts", "Нет назначенного графика работы")]
        [InlineData("geozonescontrol", "Нет назначений")]
        [InlineData("termo", "15.03.2024 | -5 | 3.61 | 7", "Итого | -5 | 3.61 | 7")]
        [InlineData("actions", "В движении | 15.03.2024 7:00:00 | 1:00:00 | 27.8")]
        [InlineData("sos", "15.03.2024 10:20:00 | 0:10:00 | Москва", "Итого: Количество тревог = 1. Длительность = 600 с")]
        [InlineData("shake", "10597059 (15.03.2024 7:00:00 - 15.03.2024 9:40:00)", "Пробег, км | 9.3 | Оценка качества вождения, % | 78.4")]
        [InlineData("agro", "Нет данных")]
        [InlineData("idents", "15.03.2024 11:30:00 | 10597059")]
        [InlineData("addequip", "Нет датчика доп. оборудования")]
        [InlineData("consolidzones", "Нет назначений")]
        [InlineData("fueldistribution", "Нет датчика уровня топлива")]
        [InlineData("weight", "Итого | 3000 | 2000 | 9.3 | 0:18:00 | 0:18:00", "15.03.2024 10:15:00 | 500 | 3000 |  | 3500 | 0", "15.03.2024 10:40:00 | 3500 |  | 2000 | 1500 | 0 | Москва")]
        [InlineData("taho", "10597059 | 15.03.2024 7:00:00 | 15.03.2024 9:40:00 | 2:40:00 | 55.7 | 12", "Моточасы | 4:50:00")]
        [InlineData("taho_driver")] // водителей в шаблоне нет — пустой отчёт
        [InlineData("events", "Нарушений нет")]
        [InlineData("device_work")] // нарушений связи нет, show_no_data=false — пустой отчёт
        [InlineData("alarms", "Датчик уровня топлива | Слив | 15.03.2024 10:25:00 | 15.03.2024 10:30:00")]
        [InlineData("platon", "М-4 | 0 | 15.03.2024 7:24:00", "Итого: 2 |  |  |  | 0:52:00 | 22.3 | 42.32", "Посещений не было")] // цена км по умолчанию 1.9
        [InlineData("extdevstatus", "1 | Парк | Парк | Грузовик 1 | FORT-DB | 356938035643801")]
        [InlineData("addequipaction", "Нет датчика доп. оборудования")]
        [InlineData("system", "Количество объектов | 0")] // за 15.03.2024 дневной статистики нет
        public void GetReportByTemplate(string templType, params string[] rows)
        {
            // The template takes its type string both as name and as repType, and is bound to the
            // fleet company. Its object list comes from the same For rule as the direct reports.
            var t = new reportTemplate { name = templType, company_id = Fleet.CompanyId, repType = templType };
            t.selectedObjects.AddRange(FleetReports.For(templType, f.Trucks));
            // save returns null on success, and it sets t.Id, which the "templ-" report name then
            // refers to.
            Assert.Null(t.save(f.W));
            // The "templ-" + id form makes getReportByType load the saved template by id rather
            // than treat the string as a report type. The object list is passed as well.
            Structure rep = Structure.getReportByType(f.W, t.selectedObjects, f.From, f.To, "templ-" + t.Id, f.Sess);
            List<string> got = FleetReports.Rows(rep);
            // For cases with no expected rows (taho_driver, device_work), the flattened output
            // must be completely empty. An empty expectation would otherwise pass for any output.
            if (rows.Length == 0) Assert.Empty(got);
            foreach (string r in rows) Assert.Contains(got, x => x.StartsWith(r));
            reportTemplate.delete(f.W, t.Id);
        }

        [Fact] // Задача: отчёт по маршрутам (getReportByType и шаблон) — у грузовика 2 маршрутов нет, у грузовика 1 маршрут A→B по его пути
        public void GetReportByType_Routes()
        {
            // Zones A and B are single-point zones with a 300 m radius, 0.1° of latitude apart on
            // one meridian. The route A-B is assigned only to Truck1, so Truck2 produces the "Нет
            // маршрутов" row.
            var a = new fmGeoZone { geo_name = "A", company_id = Fleet.CompanyId, radius = 300 };
            a.points.Add(new fmGeoZonePoint(55.6, 37.5, 0));
            var b = new fmGeoZone { geo_name = "B", company_id = Fleet.CompanyId, radius = 300 };
            b.points.Add(new fmGeoZonePoint(55.7, 37.5, 0));
            Assert.Null(a.createGeoZone(f.W));
            Assert.Null(b.createGeoZone(f.W));
            var route = new NORTALIN.Routes.fmRoute("A-B", Fleet.CompanyId, new List<NORTALIN.Routes.fmRoutePoint> { new NORTALIN.Routes.fmRoutePoint(0, a.geo_id), new NORTALIN.Routes.fmRoutePoint(0, b.geo_id) }, new List<ulong> { Fleet.Truck1 });
            route.Save(f.W);
            var t = new reportTemplate { name = "routes", company_id = Fleet.CompanyId, repType = "routes" };
            t.selectedObjects.AddRange(f.Trucks);
            t.repParams["min_location"] = "1"; // в зонах A и B грузовик по 2 мин, по умолчанию нужно 5
            t.save(f.W);
            try
            {
                // рейс от выезда из A до въезда в B в поездке 1 (12 шагов, расход 0.2 л на шаг); в поездке 3 - только A (на юг), рейс не закончен
                List<string> got = FleetReports.Rows(Structure.getReportByType(f.W, f.Trucks, f.From, f.To, "routes", f.Sess));
                foreach (string r in new[] { "1 |  | 15.03.2024 7:26:00 | 15.03.2024 7:48:00 | 0:22:00 | 0:22:00 | 11.1 | 2.4", " | B | 15.03.2024 7:48:00 | 15.03.2024 7:50:00",
                    "- |  | 15.03.2024 13:08:00 |  |  | 0:00:00 | 0", " | Итого: 2 |  |  | 0:22:00 |  | 11.1 | 2.4", "Нет маршрутов" })
                    Assert.Contains(got, x => x.StartsWith(r));
                // Here Assert.Contains(string, list) needs a whole row to be equal, so every cell
                // up to the last one is checked, not just a prefix.
                got = FleetReports.Rows(Structure.getReportByType(f.W, f.Trucks, f.From, f.To, "templ-" + t.Id, f.Sess));
                Assert.Contains(" |  | 15.03.2024 7:26:00 | 15.03.2024 7:48:00 | 0:22:00 | 11.1 | 2.4 | 0 / 0 | 21.6", got); // незаконченные рейсы шаблон не показывает
            }
            finally
            {
                // Cleanup sits in finally, so the route, both zones and the template are removed
                // even when an assertion fails. The route goes first, ahead of the zones it refers
                // to.
                route.Delete(f.W);
                a.deleteGeoZone(f.W);
                b.deleteGeoZone(f.W);
                reportTemplate.delete(f.W, t.Id);
            }
        }

        [Fact] // Задача: отчёт по заданиям (getReportByType и шаблон) — задание грузовику 1 на 07:00-09:00 с точками A и B на его пути
        public void GetReportByType_Task()
        {
            // TA and TB sit at the same coordinates and radius as A and B in the routes test, so
            // the same part of truck 1's path crosses them.
            var a = new fmGeoZone { geo_name = "TA", company_id = Fleet.CompanyId, radius = 300 };
            a.points.Add(new fmGeoZonePoint(55.6, 37.5, 0));
            var b = new fmGeoZone { geo_name = "TB", company_id = Fleet.CompanyId, radius = 300 };
            b.points.Add(new fmGeoZonePoint(55.7, 37.5, 0));
            Assert.Null(a.createGeoZone(f.W));
            Assert.Null(b.createGeoZone(f.W));
            // задания пишут веб-страницы, которых нет в этом коммите: строка f_tasks вставляется здесь
            ulong task = f.W.InsertAndLastId("f_tasks", new List<string> { "name", "company_id", "object_id", "date_start", "date_finish", "deviation", "downtime", "downtime_in_task", "date_relative", "control_departure", "view_events", "downtime_value", "points_in_series" },
                new List<string> { "Рейс", Fleet.CompanyId.ToString(), Fleet.Truck1.ToString(), f.W.GetDateTime(Fleet.Day.AddHours(7)), f.W.GetDateTime(Fleet.Day.AddHours(9)), "0", "0", "0", "0", "0", "0", "0", "1" });
            var prev = NORTALIN.Reference.fmReferenceBase.worker; // задания и их точки читают и пишут через общий worker справочников (у программы он один)
            NORTALIN.Reference.fmReferenceBase.worker = f.W;
            // The task points are created through the shared reference worker set just above. The
            // point in TA has the window 07:00–08:00 and the point in TB has 07:30–08:30, both
            // inside the task's 07:00–09:00 span, with last arguments 0 and 1.
            new NORTALIN.Reference.fmTaskPoint(task, a.geo_id, Fleet.Day.AddHours(7), Fleet.Day.AddHours(8), 0).Create();
            new NORTALIN.Reference.fmTaskPoint(task, b.geo_id, Fleet.Day.AddHours(7.5), Fleet.Day.AddHours(8.5), 1).Create();
            var t = new reportTemplate { name = "task", company_id = Fleet.CompanyId, repType = "task" };
            t.selectedObjects.AddRange(f.Trucks);
            t.save(f.W);
            try
            {
                // от въезда в TA (07:24) до выезда из TB (07:50): 13 шагов по 928 м, моточасы - всё время
                string done = "15.03.2024 7:24:00 | 15.03.2024 7:50:00 | 0:26:00 | 2.8 | 12.1 | 0:26:00 | 0 | ";
                List<string> got = FleetReports.Rows(Structure.getReportByType(f.W, f.Trucks, f.From, f.To, "task", f.Sess));
                foreach (string r in new[] { "Рейс (15.03.2024 7:00:00 - 15.03.2024 9:00:00)", done, "07:24:00 | 07:26:00 | 0:02:00 | TA | ", "07:48:00 | 07:50:00 | 0:02:00 | TB | ", "Нет назначенных заданий" })
                    Assert.Contains(r, got);
                Assert.Contains(done, FleetReports.Rows(Structure.getReportByType(f.W, f.Trucks, f.From, f.To, "templ-" + t.Id, f.Sess)));
            }
            finally
            {
                // Task points are deleted before their task row. The shared reference worker is
                // restored last, so other code sees its previous value even when an assertion
                // fails.
                f.W.Delete("f_tasks_points", "task_id=" + task);
                f.W.Delete("f_tasks", "task_id=" + task);
                a.deleteGeoZone(f.W);
                b.deleteGeoZone(f.W);
                reportTemplate.delete(f.W, t.Id);
                NORTALIN.Reference.fmReferenceBase.worker = prev;
            }
        }

        [Fact] // Задача: неизвестный тип — пустой отчёт; шаблона нет — null (исключение ловит getReportByType)
        public void GetReportByType_UnknownTypeAndMissingTemplate()
        {
            // An unrecognised type still returns a Structure, only one with no items, so callers
            // get an empty report rather than null.
            Structure rep = Structure.getReportByType(f.W, f.Trucks, f.From, f.To, "nope", f.Sess);
            Assert.Empty(rep.items);
            // For a "templ-" id with no stored template, the call returns null instead of
            // throwing. The test takes 999999 to be an id with no template behind it.
            Assert.Null(Structure.getReportByType(f.W, f.Trucks, f.From, f.To, "templ-999999", f.Sess));
        }
    
        // Слип Structure.cs:850: шаблон «geozones» по зонам передаёт getReportByZone минимум пребывания в минутах, а тот сравнивает секунды
        [Fact]
        public void TemplateGeozonesByZone_MinStayInMinutes()
        {
            // The pass zone's centre is 55.5 + 5/60 ≈ 55.5833° latitude, on the 37.5 meridian of
            // trip 1.
            var pass = new fmGeoZone { geo_name = "Проезд", company_id = Fleet.CompanyId, radius = 300 };
            pass.points.Add(new fmGeoZonePoint(55.5 + 10 * 0.5 / 60, 37.5, 0)); // одна точка поездки 1 (07:20), 2 мин в зоне
            var stay = new fmGeoZone { geo_name = "Стоянка", company_id = Fleet.CompanyId, radius = 300 };
            stay.points.Add(new fmGeoZonePoint(56, 37.5, 0)); // стоянка 2, 09:30-11:30
            Assert.Null(pass.createGeoZone(f.W));
            Assert.Null(stay.createGeoZone(f.W));
            var t = new reportTemplate { name = "zones", company_id = Fleet.CompanyId, repType = "geozones" };
            t.selectedObjects.Add(Fleet.Truck1);
            t.additionalUids.AddRange(new[] { pass.geo_id, stay.geo_id });
            t.repParams["group_zones_by_obj"] = "false";
            // Worked numbers: 5 minutes is 300 s. The 2-minute pass (120 s) must be dropped, while
            // the 09:30–11:30 stay (7200 s) must be kept. A limit read as 5 seconds would keep
            // both visits.
            t.repParams["min_location"] = "5";
            t.save(f.W);
            try
            {
                List<string> got = FleetReports.Rows(Structure.getReportByType(f.W, f.Trucks, f.From, f.To, "templ-" + t.Id, f.Sess));
                Assert.Contains(got, x => x.Contains("15.03.2024 9:30:00"));
                // The substring "7:2" matches any time from 7:20 to 7:29, so no row from the pass
                // near 07:20 may appear.
                Assert.DoesNotContain(got, x => x.Contains("15.03.2024 7:2"));
            }
            finally
            {
                pass.deleteGeoZone(f.W);
                stay.deleteGeoZone(f.W);
                reportTemplate.delete(f.W, t.Id);
            }
        }
    }
}

namespace NORTALIN.Tests
{
    /// <summary>
    /// These tests share the same FleetReports fixture, but they build their output through the
    /// report constructor rather than fixed report types.
    /// </summary>
    public class ConstructorReportTests : IClassFixture<FleetReports>
    {
        readonly FleetReports f;
        public ConstructorReportTests(FleetReports f) { this.f = f; }

        /// <summary>
        /// Eight columns, placed by their index in left_pos. Only "formula" carries a format,
        /// "{dist}*2", and its result is reported as formula1. Example: 111.36 × 2 = 222.72.
        /// </summary>
        static List<reportConstructorCell> Cells() =>
            new[] { "period_name", "dist", "motohours", "idle_time", "fuelings", "drains", "all_fuel", "formula" }
                .Select((n, i) => new reportConstructorCell { name = n, left_pos = i, format = n == "formula" ? "{dist}*2" : "" }).ToList();

        // Задача: WebStatic.getApiReport по каждому разбиению, параметры ReportConstructorHelper.GetParameterValue и столбец-формула
        [Theory]
        [InlineData("none", 1, 0, "dist=111.36;motohours=17400;idle_time=3000;fuelings=40;drains=25;all_fuel=24;formula1=222.72")]
        [InlineData("day", 2, 0, "period_name=15.03.2024;dist=111.36;motohours=17400")]
        [InlineData("stops", 5, 1, "period_name=15.03.2024 8:00:00;dist=0;motohours=1800;idle_time=1800;fuelings=40;drains=0")]
        [InlineData("sensor", 2, 1, "period_name=Итого;dist=111.36")]
        [InlineData("actions", 8, 5, "period_name=В движении;dist=55.68;motohours=7200;idle_time=0;fuelings=0;drains=0;all_fuel=12;formula1=111.36")]
        [InlineData("shifts", 2, 0, "period_name= ;dist=111.36")]
        [InlineData("geozonescontrol", 2, 0, "dist=111.36")]
        public void GetApiReport_BySplit(string split, int periods, int index, string prms)
        {
            // Only Truck1 is requested, so r[0] is its result. The split string decides how the
            // day is cut into periods, and the theory checks the period count and one period
            // chosen by index.
            List<ReportObjectInfo> r = WebStatic.getApiReport(f.W, f.From, f.To, new List<ulong> { Fleet.Truck1 }, split, Cells(), 0, Fleet.Lang, f.OM(Fleet.Truck1), new List<ulong>());
            Assert.Equal(periods, r[0].list_periods.Count);
            // Parameters are joined as name=value pairs separated by ";". StartsWith then checks
            // only the leading pairs in the case. Worked numbers: motohours 17400 s = 4:50:00 and
            // idle_time 3000 s = 0:50:00, the same values the fixed reports show.
            string got = string.Join(";", r[0].list_periods[index].prms.Select(x => x.name + "=" + x.value));
            Assert.StartsWith(prms, got);
        }

        [Fact] // Задача: getReportByType("constr-<id>") — сохранённый конструктор через getReportForWeb
        public void GetReportByType_Constructor()
        {
            // The constructor splits by day. caption_list takes copies of the cells with width 80,
            // while row_list holds the cells themselves, formula included.
            var rc = new reportConstructor { name = "Сводка", company_id = Fleet.CompanyId, split = "day" };
            rc.caption_list.AddRange(Cells().Select(c => new reportConstructorCell { name = c.name, left_pos = c.left_pos, width = 80 }));
            rc.row_list.AddRange(Cells());
            rc.save(f.W);
            // The "constr-" + id form loads the saved constructor. Each truck gives one day row,
            // with durations printed as hh:mm:ss. Example: truck 2's formula cell is 37.12 × 2 =
            // 74.24.
            Structure rep = Structure.getReportByType(f.W, f.Trucks, f.From, f.To, "constr-" + rc.id, f.Sess);
            List<string> got = FleetReports.Rows(rep);
            Assert.Contains("15.03.2024 | 111.36 | 04:50:00 | 00:50:00 | 40 | 25 | 24 | 222.72", got);
            Assert.Contains("15.03.2024 | 37.12 | 02:30:00 | 01:10:00 | 0 | 0 | 8 | 74.24", got);
            rc.delete(f.W, 0, Fleet.Lang);
        }
    }
}
