using System;
using System.Collections.Generic;
using NORTALIN.Sensors;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>Задача 5 issue 8: значения сенсоров — калибровка, фильтры, GetSensorData каждого класса.</summary>
    public class SensorValuesTests
    {
        [Fact] // Задача 5: калибровка в одну точку, линейная по двум, сплайн Акимы от пяти точек
        public void Calibration_OnePoint_Linear_Akima()
        {
            Assert.Equal(25.0, new calibration("4_10").getCalibrValue(10), 9);
            Assert.Equal(57.5, new calibration("0_5;10,5_110").getCalibrValue(5.25), 9);
            // Акима по точкам прямой y=2x+1 воспроизводит прямую, в узле — узловое значение
            calibration akima = new calibration("0_1;10_21;20_41;30_61;40_81");
            Assert.Equal(52.0, akima.getCalibrValue(25.5), 9);
            Assert.Equal(150.0, new calibration("0_0;10_100;20_150;30_300;40_400").getCalibrValue(20), 9);
            Assert.Equal(7.0, new calibration("").getCalibrValue(7));
        }

        [Fact] // Задача 5: фильтр "from_to;..." — открытые границы, диапазон, условие для SQL
        public void Filter_Ranges_And_DbWhere()
        {
            sensor_filter f = new sensor_filter("NaN_20;100_NaN;40_50");
            Assert.True(f.IsFiltered(10));
            Assert.False(f.IsFiltered(30));
            Assert.True(f.IsFiltered(45));
            Assert.True(f.IsFiltered(120));
            Assert.False(new sensor_filter("").IsFiltered(10));
            Assert.Equal(" AND (v>=20 AND v<=100 AND (v<=40 OR v>=50)) ", f.getDBwhereStr("v"));
        }

        [Fact] // Задача 5: отложенный пересчёт под блокировкой f_recalc — мёртвая (старше 5 минут) блокировка снимается, своя ставится и снимается
        public void RecalcLock_StaleLockReplaced_ThenUnlocked()
        {
            using FMWork w = new FMWork("tests", TestDb.NewNortalinDatabase("nt_sens_lock"));
            Fsensor s = new Fsensor() { worker = w, sensor_id = 777, object_id = 1 };
            DateTime now = DateTime.UtcNow;
            ulong stale = w.InsertAndLastId("f_recalc", new List<string> { "sensor_id", "worker", "dt_from", "dt_to", "dt_start", "dt_last" },
                new List<string> { "777", "other", w.GetDateTime(now), w.GetDateTime(now), w.GetDateTime(now.AddMinutes(-20)), w.GetDateTime(now.AddMinutes(-10)) });
            ulong uid = s.lockSensorDB(now.AddDays(-1), now, "");
            Assert.True(uid > stale);
            Assert.Equal(uid.ToString(), w.SelectField("f_recalc", "uid", "sensor_id=777"));
            Assert.Equal(1, w.SelectCount("f_recalc", "uid", "sensor_id=777"));
            s.UnLockSensorDB(uid);
            Assert.Equal(0, w.SelectCount("f_recalc", "uid", "sensor_id=777"));
        }
    }
}
