using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.ReportDesigner;
using Xunit;

namespace NORTALIN.Tests
{
    public class ReportDesignerFleetTests : IClassFixture<FleetReports>
    {
        readonly FleetReports f;
        public ReportDesignerFleetTests(FleetReports f) { this.f = f; }

        ReportHelper Helper(ulong oid) =>
            new ReportHelper(new ReportSettings { from = f.From, to = f.To, objUids = new List<ulong> { oid } }, f.OM(oid).getObject(oid), f.Sess);

        [Fact] // Слип ReportHelper.GetFuelData: запись кэша «-refuel-» получает заправки и сливы ДУТ
        public void GetFuelData_RefuelCacheHasRefuelingsAndDrains()
        {
            ReportHelper h = Helper(Fleet.Truck1);
            h.GetFuelDataForAllSensors();
            var d = (SensorCacheData)h.sensorCache[Fleet.Sensor(Fleet.Truck1, "dut") + "-refuel-0"];
            Assert.Equal(Fleet.Truck1Filled, d.refuelingsAndDrains.Where(x => !x.drain).Sum(x => x.value));
            Assert.Equal(Fleet.Truck1Drained, d.refuelingsAndDrains.Single(x => x.drain).value);
        }

        [Fact] // Слип ReportHelper.GetIdlePeriods: холостой ход = зажигание на стоянках (08:00-08:30, 09:30-09:40, 13:30-13:40)
        public void IdleTime_IsIgnitionDuringStops()
        {
            ReportHelper h = Helper(Fleet.Truck1);
            h.PrepareDataForReport(new List<DataSource> { new DataSource { sysName = "idle_time" } });
            Assert.Equal(TimeSpan.FromMinutes(50), TimeSpan.FromSeconds(h.idleIgnitionPeriods.Sum(p => (p.stop - p.start).TotalSeconds)));
        }
    
        [Fact] // Задача: Report.GenerateReport из JSON (ReportModel): таблица с разбиением строк по суткам (источники данных по id каталога) и график скорости
        public void GenerateReport_TableByDayAndChart()
        {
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
            ReportModel.DeleteReportByGuid("d-1", Fleet.CompanyId, f.W);
            RowView day = (RowView)((TableView)v.exportList[0]).children[0];
            Assert.Equal("15.03.2024", day.periods[0].name);
            Assert.Equal(new[] { "111.36", "17400", "40" }, day.children.Select(c => ((ColumnView)c).value));
            RowView total = (RowView)((TableView)v.exportList[0]).children.Last(); // countTotal: сумма по строкам
            Assert.Equal(111.36, ((ColumnView)total.children[0]).doubleValue, 2);
            Assert.Equal(Fleet.Truck1Packets, ((ChartView)v.exportList[1]).children[0].values[0].vals.Count);
        }
    
        [Fact] // Задача: итоговая строка конструктора по стоянкам и движениям — минимум и среднее строк (min_temp, avg_temp), а не начальный 0
        public void GenerateReport_TotalRowMinAndAverage()
        {
            string json = @"{'component':'report','id':'d-2','name':'Температура','orientation':'portrait','children':[
              {'component':'table','id':'t1','name':'T','fragmentation':'1','children':[
                {'component':'row','id':'r1','name':'R','fragmentation':'4','countTotal':true,'children':[
                  {'component':'column','id':'c1','name':'Мин','dataSource':{'id':'54'}},
                  {'component':'column','id':'c2','name':'Сред','dataSource':{'id':'56'}}]}]}]}".Replace('\'', '"');
            ReportModel.CreateUpdateReport(Newtonsoft.Json.Linq.JObject.Parse(json), Fleet.CompanyId, f.W);
            Report rep = ReportModel.GetReportByGuid("d-2", Fleet.CompanyId, f.W);
            ReportView v = rep.GenerateReport(f.W, new ReportSettings { from = Fleet.Day.AddHours(10.5), to = Fleet.Day.AddHours(11.5), objUids = new List<ulong> { Fleet.Van4 } }, f.Sess);
            ReportModel.DeleteReportByGuid("d-2", Fleet.CompanyId, f.W);
            RowView total = (RowView)((TableView)v.exportList[0]).children.Last(); // по строкам: стоянка 1 | 4.375, движение 7 | 7, стоянка 7 | 7
            Assert.Equal(new[] { 1.0, 6.125 }, total.children.Select(c => ((ColumnView)c).doubleValue));
        }

        [Fact] // Задача: QuickReport.FillReportData — движения, стоянки, заправки и сливы с итогами
        public void QuickReport_FillReportData()
        {
            var q = new NORTALIN.ReportStructure.QuickReport();
            q.FillReportData(new NORTALIN.ReportStructure.QuickReportSettings { from = f.From, to = f.To, oid = Fleet.Truck1 }, f.Sess, f.W);
            Assert.Equal("Ok", q.result);
            Assert.Equal(new[] { "На стоянке", "В движении", "На стоянке", "Заправка: 40", "В движении", "На стоянке", "Слив: 25", "В движении", "На стоянке" }, q.actions.Select(a => a.actionName));
            Assert.Equal(Fleet.Truck1DrainTime, q.actions[6].stop);
            Assert.Equal(Fleet.Truck1Filled, q.total.refielings);
            Assert.Equal(Fleet.Truck1Drained, q.total.drains);
            Assert.Equal(TimeSpan.FromHours(4), q.total.moveTime);
            Assert.Equal(TimeSpan.FromHours(20), q.total.parkingTime);
        }
    }
}
