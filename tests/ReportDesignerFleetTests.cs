/*
 * xUnit tests that drive the report designer against one shared FleetReports fixture, which
 * supplies the period (From/To), a session, a worker and per-object lookups. Some tests build a
 * ReportHelper for a single vehicle and inspect the caches and periods it fills. Others store a
 * report definition as JSON through ReportModel, generate it for the fixture period, delete the
 * definition and then assert on the exported table or chart views. QuickReport is exercised
 * directly through FillReportData, with its action list and totals checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.ReportDesigner;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>
    /// IClassFixture gives every test in this class the same FleetReports instance, so all tests
    /// read identical vehicle data.
    /// </summary>
    public class ReportDesignerFleetTests : IClassFixture<FleetReports>
    {
        readonly FleetReports f;
        public ReportDesignerFleetTests(FleetReports f) { this.f = f; }

        /// <summary>
        /// Builds a helper limited to one object over the fixture's whole From–To range; the object
        /// passed in is fetched with f.OM(oid).getObject(oid).
        /// </summary>
        ReportHelper Helper(ulong oid) =>
            new ReportHelper(new ReportSettings { from = f.From, to = f.To, objUids = new List<ulong> { oid } }, f.OM(oid).getObject(oid), f.Sess);

        [Fact] // Слип ReportHelper.GetFuelData: запись кэша «-refuel-» получает заправки и сливы ДУТ
        public void GetFuelData_RefuelCacheHasRefuelingsAndDrains()
        {
            ReportHelper h = Helper(Fleet.Truck1);
            // The sensor cache is only filled by this call, so the lookup below must come after
            // it. The key is the "dut" sensor id of Truck1 followed by "-refuel-0".
            h.GetFuelDataForAllSensors();
            var d = (SensorCacheData)h.sensorCache[Fleet.Sensor(Fleet.Truck1, "dut") + "-refuel-0"];
            // Refuelings are summed because there may be several, while Single requires exactly
            // one drain entry and throws on zero or more than one.
            Assert.Equal(Fleet.Truck1Filled, d.refuelingsAndDrains.Where(x => !x.drain).Sum(x => x.value));
            Assert.Equal(Fleet.Truck1Drained, d.refuelingsAndDrains.Single(x => x.drain).value);
        }

        [Fact] // Слип ReportHelper.GetIdlePeriods: холостой ход = зажигание на стоянках (08:00-08:30, 09:30-09:40, 13:30-13:40)
        public void IdleTime_IsIgnitionDuringStops()
        {
            ReportHelper h = Helper(Fleet.Truck1);
            // Requesting only the idle_time source is enough to fill idleIgnitionPeriods. The
            // three intervals in the test comment give 30 + 10 + 10 = 50 minutes.
            h.PrepareDataForReport(new List<DataSource> { new DataSource { sysName = "idle_time" } });
            Assert.Equal(TimeSpan.FromMinutes(50), TimeSpan.FromSeconds(h.idleIgnitionPeriods.Sum(p => (p.stop - p.start).TotalSeconds)));
        }
    
        [Fact] // Задача: Report.GenerateReport из JSON (ReportModel): таблица с разбиением строк по суткам (источники данных по id каталога) и график скорости
        public void GenerateReport_TableByDayAndChart()
        {
            // Written with single quotes and then switched to double quotes, so no name in this
            // JSON may contain a quote. Row fragmentation "2" splits rows by day, and each column
            // points to a catalog data source by id.
            string json = @"{'component':'report','id':'d-1','name':'Сутки','orientation':'portrait','children':[
              {'component':'table','id':'t1','name':'T','fragmentation':'1','children':[
                {'component':'row','id':'r1','name':'R','fragmentation':'2','countTotal':true,'children':[
                  {'component':'column','id':'c1','name':'Пробег','dataSource':{'id':'1','type':'number'}},
                  {'component':'column','id':'c2','name':'Моточасы','dataSource':{'id':'28'}},
                  {'component':'column','id':'c3','name':'Заправки','dataSource':{'id':'27'}}]}]},
              {'component':'chart','id':'ch1','name':'Скорость','children':[
                  {'component':'column','id':'c4','name':'Скорость','dataSource':{'id':'46'}}]}]}".Replace('\'', '"');
            ReportModel.CreateUpdateReport(Newtonsoft.Json.Linq.JObject.Parse(json), Fleet.CompanyId, f.W);
            Report rep = ReportModel.GetReportByGuid("d-1", Fleet.CompanyId, f.W);
            ReportView v = rep.GenerateReport(f.W, new ReportSettings { from = f.From, to = f.To, objUids = new List<ulong> { Fleet.Truck1 } }, f.Sess);
            // The definition is deleted before any assertion runs, so a failed assertion still
            // leaves no stored report behind.
            ReportModel.DeleteReportByGuid("d-1", Fleet.CompanyId, f.W);
            RowView day = (RowView)((TableView)v.exportList[0]).children[0];
            Assert.Equal("15.03.2024", day.periods[0].name);
            // Column values are compared as the formatted strings the view produces, in column
            // order.
            Assert.Equal(new[] { "111.36", "17400", "40" }, day.children.Select(c => ((ColumnView)c).value));
            // With countTotal the summary row is appended as the last child; with a single day its
            // mileage equals that day's 111.36, checked to 2 decimals.
            RowView total = (RowView)((TableView)v.exportList[0]).children.Last(); // countTotal: сумма по строкам
            Assert.Equal(111.36, ((ColumnView)total.children[0]).doubleValue, 2);
            // The speed chart's first series has one value per packet of Truck1.
            Assert.Equal(Fleet.Truck1Packets, ((ChartView)v.exportList[1]).children[0].values[0].vals.Count);
        }
    
        /// <summary>
        /// Stores a one-table report under id d-2 with the given row fragmentation and one column
        /// per data source id (column id "c" + id), then generates it for the given period and
        /// objects and deletes it. It returns every row, including the trailing total row.
        /// </summary>
        List<RowView> Rows(string rowFragmentation, DateTime from, DateTime to, List<ulong> objUids, params string[] dataSourceIds)
        {
            string json = (@"{'component':'report','id':'d-2','name':'Строки','orientation':'portrait','children':[
              {'component':'table','id':'t1','name':'T','fragmentation':'1','children':[
                {'component':'row','id':'r1','name':'R','fragmentation':'" + rowFragmentation + "','countTotal':true,'children':[" +
                string.Join(",", dataSourceIds.Select(id => "{'component':'column','id':'c" + id + "','name':'C','dataSource':{'id':'" + id + "'}}")) + "]}]}]}").Replace('\'', '"');
            ReportModel.CreateUpdateReport(Newtonsoft.Json.Linq.JObject.Parse(json), Fleet.CompanyId, f.W);
            ReportView v = ReportModel.GetReportByGuid("d-2", Fleet.CompanyId, f.W).GenerateReport(f.W, new ReportSettings { from = from, to = to, objUids = objUids }, f.Sess);
            ReportModel.DeleteReportByGuid("d-2", Fleet.CompanyId, f.W);
            return ((TableView)v.exportList[0]).children.Cast<RowView>().ToList();
        }
        /// <summary>
        /// Reads each column's numeric value in column order.
        /// </summary>
        static List<double> Values(RowView row) => row.children.Select(c => ((ColumnView)c).doubleValue).ToList();

        [Fact] // Задача: итоговая строка конструктора — минимум и среднее строк (min_temp, avg_temp), а не начальный 0; средний расход на моточас — среднее строк, а не сумма
        public void GenerateReport_TotalRow()
        {
            // Rows per the comment: 1 | 4.375, 7 | 7 and 7 | 7. The first total column must be the
            // minimum, 1.0, and the second the average, (4.375 + 7 + 7) / 3 = 6.125.
            RowView total = Rows("4", Fleet.Day.AddHours(10.5), Fleet.Day.AddHours(11.5), new List<ulong> { Fleet.Van4 }, "54", "56").Last(); // стоянка 1 | 4.375, движение 7 | 7, стоянка 7 | 7
            Assert.Equal(new[] { 1.0, 6.125 }, Values(total));
            List<RowView> actions = Rows("4", f.From, f.To, new List<ulong> { Fleet.Truck1 }, "29");
            // The total row must equal the mean of all rows before it, to 6 decimals, rather than
            // their sum.
            Assert.Equal(actions.Take(actions.Count - 1).Average(r => Values(r)[0]), Values(actions.Last())[0], 6);
        }

        [Fact] // Слипы колонок конструктора: расстояние от предыдущей стоянки без колонки пробега; длительность суток и адрес начала в отчёте по двум объектам
        public void GenerateReport_DistFromPreviousDurationAddress()
        {
            // Distance from the previous stop comes out without a mileage column in the report;
            // the first row has no earlier stop and gives 0.
            Assert.Equal(new[] { 0, 26.912, 26.912, 54.752 }, Rows("5", f.From, f.To, new List<ulong> { Fleet.Truck1 }, "34").Take(4).Select(r => Values(r)[0]));
            // With two objects, the first day row lasts 86399 seconds, one second short of 86400.
            Assert.Equal(86399, Values(Rows("2", f.From, f.To, new List<ulong> { Fleet.Truck1, Fleet.Car3 }, "3")[0])[0]);
            // The start-address column yields text, so it is read from value, not doubleValue.
            Assert.Equal("Москва, Красная площадь", ((ColumnView)Rows("6", f.From, f.To, new List<ulong> { Fleet.Truck1, Fleet.Car3 }, "15")[0].children[0]).value);
        }

        [Fact] // Задача: QuickReport.FillReportData — движения, стоянки, заправки и сливы с итогами
        public void QuickReport_FillReportData()
        {
            var q = new NORTALIN.ReportStructure.QuickReport();
            // result, actions and total are only filled by this call.
            q.FillReportData(new NORTALIN.ReportStructure.QuickReportSettings { from = f.From, to = f.To, oid = Fleet.Truck1 }, f.Sess, f.W);
            Assert.Equal("Ok", q.result);
            // Parking and moving alternate, with the refueling and drain entries inserted between
            // them. Index 6 is the drain, and its stop time is checked next.
            Assert.Equal(new[] { "На стоянке", "В движении", "На стоянке", "Заправка: 40", "В движении", "На стоянке", "Слив: 25", "В движении", "На стоянке" }, q.actions.Select(a => a.actionName));
            Assert.Equal(Fleet.Truck1DrainTime, q.actions[6].stop);
            Assert.Equal(Fleet.Truck1Filled, q.total.refielings);
            Assert.Equal(Fleet.Truck1Drained, q.total.drains);
            // 4 hours moving plus 20 hours parking adds up to 24 hours.
            Assert.Equal(TimeSpan.FromHours(4), q.total.moveTime);
            Assert.Equal(TimeSpan.FromHours(20), q.total.parkingTime);
        }
    }
}
