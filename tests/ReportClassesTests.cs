using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.ReportStructure;
using NORTALIN.Sensors;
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
            Fsensor s = o.sensorManager.getSensor(Fleet.Sensor(o.oid, sysName));
            s.reportType = reportType;
            return s;
        }

        [Fact] // Слип ShakeReport.cs:1091: данные каждого датчика тряски читаются по этому датчику (смены значения — события)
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
            As(o, "ign", "lcardtherm").SensorTypeNumber = 2;
            LCardFuelQualityObjectData data = LCardFuelQualityReport.GetReportData(f.W, o, f.From, f.To, f.Sess);
            List<LCardFuelQualitySensorRefuelingsData> vols = data.sensors.SelectMany(s => s.fuelVolumes).ToList();
            Assert.Equal(new double[] { Fleet.Truck1Filled, Fleet.Truck1Drained }, vols.Select(v => v.volume));
            Assert.All(vols, v => Assert.Equal(-1, v.therm)); // термодатчика №2 у ДУТ №1 нет
        }
    }
}
