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
        [Fact] // Задача 3: день пакетов грузовика 1 лёг строками f_d_, остановками и пробегом
        public void Job3_FleetDayStored()
        {
            using FMWork w = Fleet.Worker();
            DataTable fd = w.SelectTable("f_d_" + Fleet.Truck1, false, "");
            Assert.Equal(Fleet.Truck1Packets, fd.Rows.Count);
            ulong gps = Fleet.Sensor(Fleet.Truck1, "gps");
            Assert.Equal(Fleet.Truck1Meters, fd.Rows.Cast<DataRow>().Sum(r => r.IsNull("probeg" + gps) ? 0 : Convert.ToInt32(r["probeg" + gps])));
            DataTable stops = w.SelectTable("f_sensor_stops", "sensor_id=" + gps, "p_time", true, false, "");
            Assert.Equal(Fleet.Truck1Starts.Concat(Fleet.Truck1Stops).OrderBy(t => t), stops.Rows.Cast<DataRow>().Select(r => (DateTime)r["p_time"]));
        }
    }
}
