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
    }
}
