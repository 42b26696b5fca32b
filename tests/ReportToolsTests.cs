using System;
using System.Collections.Generic;
using System.IO;
using NORTALIN.Base;
using NORTALIN.ReportDesigner;
using NORTALIN.ReportStructure;
using NORTALIN.Web;
using NORTALIN.Alarms;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>База NORTALIN без данных терминалов для инструментов отчётов; переводы — как в MainForm.</summary>
    public class ReportDb : IDisposable
    {
        public readonly FMWork Worker;
        public ReportDb()
        {
            Worker = new FMWork("tests", TestDb.NewNortalinDatabase("nt_rep_tools"));
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(Worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
        }
        public void Dispose() => Worker.Dispose();
        public static fmSession Session() => new fmSession { Lang = "ru-ru", Time_zone = 0 };
    }

    public class ReportToolsTests : IClassFixture<ReportDb>
    {
        readonly FMWork w;
        public ReportToolsTests(ReportDb db) { w = db.Worker; }

        [Fact] // Слип SystemDayInfo.cs:96/102/105: в статистике дня — число записей, а не первое значение поля
        public void FillDayStatistics_CountsObjectsAndUsers()
        {
            w.Execute("delete from f_day_stat_info");
            w.Execute("SET FOREIGN_KEY_CHECKS=0; insert into f_objects (object_id, group_id, object_name, imei, last_change, protocol_id) values (700, 0, 'a', '1', now(), 1), (701, 0, 'b', '2', now(), 1)");
            w.Execute("SET FOREIGN_KEY_CHECKS=0; insert into f_users (users_id, users_groups_id, users_name, users_ban, billing_ban) values (800, 0, 'u1', 0, 0), (801, 0, 'u2', 1, 0)");
            DateTime day = DateTime.UtcNow.Date;
            SystemDayInf.fillDayStatistics(w, day, day.AddDays(1));
            var row = w.SelectRow("f_day_stat_info", "id>0", "");
            Assert.Equal(2, Convert.ToInt32(row["obj_all"]));
            Assert.Equal(2, Convert.ToInt32(row["obj_act"]));
            Assert.Equal(2, Convert.ToInt32(row["usr_all"]));
            Assert.Equal(1, Convert.ToInt32(row["usr_act"]));
            w.Execute("delete from f_objects where object_id in (700,701)");
            w.Execute("delete from f_users where users_id in (800,801)");
        }

        [Fact] // Слип Fragmentation.GetById: неизвестный id даёт null, который проверяют вызывающие
        public void FragmentationGetById_UnknownIsNull()
        {
            Assert.Equal("2", Fragmentation.GetById("2", "ru-ru").id);
            Assert.Null(Fragmentation.GetById("nope", "ru-ru"));
        }

        [Fact] // Слип TableClasses.cs:68/180: ширины RFID-варианта не остаются для следующего отчёта без RFID
        public void EventsReport_RfidWidthsDoNotLeak()
        {
            var sess = ReportDb.Session();
            List<fmAlarm> evAlarms;
            EventsReport.getReportByEvent(w, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, new NORTALIN.Event.fmEvent(), sess, new Structure(), new List<ulong>(), 0, out evAlarms, false, true);
            Structure rep = EventsReport.getReportByObject(w, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, sess, new List<fmAlarm>());
            Assert.Equal(6, rep.items[0].table.rows[0].cells[0].style.colspan);
        }
    }
}
