using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>Задача 3 (issue 8): пакеты терминала → строки f_d_&lt;oid&gt;, таблицы датчиков и f_o_i</summary>
    public class PipelineTests : IClassFixture<Fleet>
    {
        /// <summary>
        /// Null mileage and the -1 written for bad coordinates both count as 0. For example, 120,
        /// -1, null and 80 give 200 metres.
        /// </summary>
        static int Meters(DataTable fd, ulong gps) { return fd.Rows.Cast<DataRow>().Sum(r => r.IsNull("probeg" + gps) ? 0 : Math.Max(0, Convert.ToInt32(r["probeg" + gps]))); }

        [Fact] // Задача 3: день пакетов грузовика 1 лёг строками f_d_, остановками и пробегом
        public void Job3_FleetDayStored()
        {
            using FMWork w = Fleet.Worker();
            DataTable fd = w.SelectTable("f_d_" + Fleet.Truck1, false, "");
            Assert.Equal(Fleet.Truck1Packets, fd.Rows.Count);
            ulong gps = Fleet.Sensor(Fleet.Truck1, "gps");
            Assert.Equal(Fleet.Truck1Meters, Meters(fd, gps));
            DataTable stops = w.SelectTable("f_sensor_stops", "sensor_id=" + gps, "p_time", true, false, "");
            // f_sensor_stops holds both starts and stops of the gps sensor, read back ordered by
            // p_time.
            Assert.Equal(Fleet.Truck1Starts.Concat(Fleet.Truck1Stops).OrderBy(t => t), stops.Rows.Cast<DataRow>().Select(r => (DateTime)r["p_time"]));
            Assert.Equal(Fleet.Truck1FuelEnd, Convert.ToDouble(fd.Rows[fd.Rows.Count - 1]["dut" + Fleet.Sensor(Fleet.Truck1, "dut")]));
        }

        [Fact] // Задача 3: f_o_i после пакетов (FOI2): время последнего пакета, точка gps, последние уровень топлива и счётчик
        public void Job3_LiveStateInFoi()
        {
            using FMWork w = Fleet.Worker();
            // The row with sid = 0 holds the object-level live state.
            DataRow foi = w.SelectRow("f_o_i", "oid=" + Fleet.Truck1 + " AND sid=0", "");
            Assert.Equal(Fleet.Day.AddHours(14), (DateTime)foi["dt"]);
            Assert.StartsWith("0;55.5;37.5;0;", foi["gps"].ToString());
            string sens = foi["sens"].ToString();
            // уровень ниже 101 л тоже живой: WebStatic.NANvalue (метка "нет значения") должен быть ниже любых уровней
            Assert.Contains("|" + Fleet.Sensor(Fleet.Truck1, "dut") + ":0:v" + Fleet.Truck1FuelEnd + "|", sens + "|");
            // The counter value in f_o_i is the starting pulse count plus all pulses fed during
            // the day.
            Assert.Contains("|" + Fleet.Sensor(Fleet.Truck1, "pulse") + ":0:v" + (Fleet.Truck1PulseStart + Fleet.Truck1Pulses) + "|", sens + "|");
        }

        [Fact] // Задача 3: неверная широта (95°): в строке lat1=0, sat1=0, пробег -1; следующая точка считает путь от последней верной
        public void Job3_BadCoordinates()
        {
            using FMWork w = Fleet.Worker();
            ulong gps = Fleet.Sensor(Fleet.Car3, "gps");
            DataTable fd = w.SelectTable("f_d_" + Fleet.Car3, "p_time", true, false, "");
            Assert.Equal(Fleet.Car3Packets, fd.Rows.Count);
            DataRow bad = fd.Rows.Cast<DataRow>().Single(r => (DateTime)r["p_time"] == Fleet.Car3BadTime);
            // Latitude and satellites are zeroed and mileage is -1 for the bad row, so Meters
            // skips it and the next valid point measures from the last good one.
            Assert.Equal(new double[] { 0, 0, -1 }, new[] { "lat1", "sat1", "probeg" + gps }.Select(c => Convert.ToDouble(bad[c])));
            Assert.Equal(Fleet.Car3Meters, Meters(fd, gps));
        }

        [Fact] // Задача 3: формула протокола (f_protocols_sensors.formula, класс formulas) пересчитывает вход до записи: value*10 и знаковое svalue2
        public void Job3_ProtocolFormulas()
        {
            // Formulas are changed in a separate database so the shared Fleet data keeps running
            // without them.
            string dir = TestDb.NewNortalinDatabase(Fleet.DbName + "_formula");
            using FMWork w = new FMWork("tests", dir);
            Fleet.InitStatics(w);
            // Only index 1 of ai and cnt gets a formula; cnt2 keeps its raw value.
            foreach (var f in new[] { ("ai", "value*10"), ("cnt", "svalue2/10") })
                w.UpdateWhere("f_protocols_sensors", "formula", f.Item2, "sensor_index=1 AND sensor_type_id=" + w.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=" + f.Item1));
            string imei = "356938035643809";
            ulong oid = Fleet.CreateObject(w, Fleet.CreateCompany(w, "Формулы"), "Формулы", imei).oid;
            Fleet.Feed(w, new Dictionary<string, List<byte[]>> { { imei, new List<byte[]> { FortPacket.Packet(0x5D, FortPacket.ImeiBcd(imei),
                FortPacket.Gps(Fleet.Day, 55, 37, 0, 0, 9), FortPacket.Inputs(0, 1.5), FortPacket.Counters(65526, 7, 0, 0)) } } });
            DataRow row = w.SelectRow("f_d_" + oid, "", "");
            Assert.Equal(new double[] { 15, -1, 7 }, new[] { "ai1", "cnt1", "cnt2" }.Select(c => Convert.ToDouble(row[c])));
        }
    }
}
