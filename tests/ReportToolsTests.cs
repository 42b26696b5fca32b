/*
 * Tests for the report tools run against one NORTALIN database that the ReportDb fixture opens
 * once per test class and disposes at the end. ReportDb creates the FMWork worker and sets the
 * process-wide WebStatic.lang translator only if it is still unset. It also offers helpers for a
 * Russian session and for a scratch folder of PDF resources. Each test drives one report component
 * through its public calls, then checks either the rows it wrote or the structure it returned.
 * Several tests list or delete rows for company 5, so they expect no other rows for that company.
 * SampleReport builds the table-plus-graph report that both export tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.ReportDesigner;
using NORTALIN.ReportStructure;
using NORTALIN.Web;
using NORTALIN.Alarms;
using Xunit;
using Table = NORTALIN.ReportStructure.Table;

namespace NORTALIN.Tests
{
    /// <summary>База NORTALIN без данных терминалов для инструментов отчётов; переводы — как в MainForm.</summary>
    public class ReportDb : IDisposable
    {
        /// <summary>
        /// The only database handle the tests use; xUnit hands the same fixture to every test in
        /// ReportToolsTests, so rows written by one test are visible to the next.
        /// </summary>
        public readonly FMWork Worker;
        public ReportDb()
        {
            Worker = new FMWork("tests", TestDb.NewNortalinDatabase("nt_rep_tools"));
            // WebStatic.lang is global, so it is loaded only when empty; a translator already set
            // by another fixture in the same process is kept as it is.
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(Worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
        }
        public void Dispose() => Worker.Dispose();
        /// <summary>Папка для exportToPDF: ARIAL.TTF и times.ttf — DejaVuSans (fonts-dejavu-core), img/logo.png — рисунок.</summary>
        public static string PdfRoot()
        {
            // The eight-hex-digit GUID suffix gives every call its own folder; File.Copy would
            // throw if the font files already existed in a reused folder.
            string root = Path.Combine(Path.GetTempPath(), "nortalin_tests", "pdf_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(root, "img"));
            // Both font names that the export opens are filled with copies of the same DejaVu Sans
            // file.
            foreach (string f in new[] { "ARIAL.TTF", "times.ttf" })
                File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(root, f));
            // A blank 20×10 bitmap saved as PNG is the img/logo.png that the image cell in
            // SampleReport points to.
            using (var bmp = new System.Drawing.Bitmap(20, 10)) bmp.Save(Path.Combine(root, "img", "logo.png"), System.Drawing.Imaging.ImageFormat.Png);
            return root;
        }
        /// <summary>
        /// Russian language with a zero time-zone offset, so report times are not shifted.
        /// </summary>
        public static fmSession Session() => new fmSession { Lang = "ru-ru", Time_zone = 0 };
    }

    public class ReportToolsTests : IClassFixture<ReportDb>
    {
        readonly FMWork w;
        public ReportToolsTests(ReportDb db) { w = db.Worker; }

        [Fact] // Слип SystemDayInfo.cs:96/102/105: в статистике дня — число записей, а не первое значение поля
        public void FillDayStatistics_CountsObjectsAndUsers()
        {
            // Clearing the table first makes the SelectRow with id>0 below return the row written
            // by this run only.
            w.Execute("delete from f_day_stat_info");
            // Foreign-key checks are off so that objects in group 0 can be inserted; the protocol
            // id is looked up by name into the session variable @p, and both objects use it, which
            // is why the parsed protocol count is 2.
            w.Execute("SET FOREIGN_KEY_CHECKS=0; select @p:=protocol_id from f_protocols where protocol_name='FORT-DB'; insert into f_objects (object_id, group_id, object_name, imei, last_change, protocol_id) values (700, 0, 'a', '1', now(), @p), (701, 0, 'b', '2', now(), @p)");
            // Of the two users only u2 has users_ban=1, so the expected active-user count below is
            // 1 of 2.
            w.Execute("SET FOREIGN_KEY_CHECKS=0; insert into f_users (users_id, users_groups_id, users_name, users_ban, billing_ban) values (800, 0, 'u1', 0, 0), (801, 0, 'u2', 1, 0)");
            DateTime day = DateTime.UtcNow.Date;
            // Statistics are computed over the current UTC day, from its midnight to the next.
            SystemDayInf.fillDayStatistics(w, day, day.AddDays(1));
            var row = w.SelectRow("f_day_stat_info", "id>0", "");
            Assert.Equal(2, Convert.ToInt32(row["obj_all"]));
            Assert.Equal(2, Convert.ToInt32(row["obj_act"]));
            Assert.Equal(2, Convert.ToInt32(row["usr_all"]));
            Assert.Equal(1, Convert.ToInt32(row["usr_act"]));
            // parse reads the saved row back together with its per-protocol counts.
            SystemDayInf parsed = SystemDayInf.parse(row, w); // save/parse: строка и протоколы (f_day_stat_proto)
            Assert.Equal(2, parsed.obj_all);
            Assert.Equal(2, parsed.protocols.Find(x => x.proto_name == "FORT-DB").count);
            // Cleanup removes only the inserted ids; the statistics row stays until the next run
            // clears it.
            w.Execute("delete from f_objects where object_id in (700,701)");
            w.Execute("delete from f_users where users_id in (800,801)");
        }

        [Fact] // Слип Fragmentation.GetById: неизвестный id даёт null, который проверяют вызывающие
        public void FragmentationGetById_UnknownIsNull()
        {
            // A known id returns an entry with that id, while an unknown one returns null rather
            // than throwing.
            Assert.Equal("2", Fragmentation.GetById("2", "ru-ru").id);
            Assert.Null(Fragmentation.GetById("nope", "ru-ru"));
        }

        [Fact] // Слип EventsReport.cs:68/180: ширины RFID-варианта не остаются для следующего отчёта без RFID
        public void EventsReport_RfidWidthsDoNotLeak()
        {
            var sess = ReportDb.Session();
            List<fmAlarm> evAlarms;
            // The event report is built first and its result is thrown away; the object report
            // built next must still get the column span checked below, so the two calls must stay
            // in this order.
            EventsReport.getReportByEvent(w, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, new NORTALIN.Event.fmEvent(), sess, new Structure(), new List<ulong>(), 0, out evAlarms, false, true);
            Structure rep = EventsReport.getReportByObject(w, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, sess, new List<fmAlarm>());
            // The first cell of the first table row must span 6 columns.
            Assert.Equal(6, rep.items[0].table.rows[0].cells[0].style.colspan);
        }
    
        [Fact] // Конструктор отчётов: save/load/loadList/delete (f_constructor_report)
        public void ReportConstructor_SaveLoadListDelete()
        {
            var rc = new reportConstructor { name = "К1", company_id = 5, split = "day" };
            rc.caption_list.Add(new reportConstructorCell { name = "Пробег", left_pos = 0, width = 100 });
            rc.row_list.Add(new reportConstructorCell { name = "mileage", left_pos = 0, width = 100, format = "0.0" });
            // On success save returns text starting with "Ok - id:" and sets rc.id, which load
            // uses next.
            Assert.StartsWith("Ok - id:", rc.save(w));
            reportConstructor back = reportConstructor.load(w, rc.id);
            Assert.Equal("day", back.split);
            Assert.Equal("0.0", back.row_list[0].format);
            Assert.Equal(99, back.row_list[0].width); // save укорачивает последнюю ячейку на 1
            // loadList filters by company: the report appears under company 5 but not under
            // company 6.
            Assert.Contains(reportConstructor.loadList(w, 5), x => x.id == rc.id);
            Assert.DoesNotContain(reportConstructor.loadList(w, 6), x => x.id == rc.id);
            Assert.StartsWith("Ok", back.delete(w, 0, "ru-ru"));
            // This passes only if no other constructor report for company 5 is left in the shared
            // database.
            Assert.Empty(reportConstructor.loadList(w, 5));
        }

        [Fact] // Шаблоны отчётов: save/load/update/delete (f_report_template), неизвестный тип не сохраняется
        public void ReportTemplate_SaveLoadUpdateDelete()
        {
            var t = new reportTemplate { name = "Ш1", company_id = 5, repType = "stops", repTime = reportTemplate.reportTime.ET_LastDay };
            t.selectedObjects.AddRange(new ulong[] { 1, 2 });
            t.repParams["min_location"] = "10";
            // save and update return null on success and an error text otherwise, as the
            // unknown-type check below shows.
            Assert.Null(t.save(w));
            reportTemplate back = reportTemplate.loadById(w, t.Id);
            Assert.Equal(new ulong[] { 1, 2 }, back.selectedObjects);
            Assert.Equal("10", back.GetParamValueByName("min_location"));
            // The "stops" report type maps to the StopsReport.aspx page.
            Assert.Equal("StopsReport.aspx", back.getReportPage());
            back.repType = "mileage";
            Assert.Null(back.update(w));
            // Taking element [0] assumes this is the only template stored for company 5.
            Assert.Equal("mileage", reportTemplate.loadByCompanyId(w, 5)[0].repType);
            back.repType = "nope";
            Assert.Equal("unknown report type", back.update(w));
            reportTemplate.delete(w, t.Id);
            // After delete, loadById returns null instead of throwing.
            Assert.Null(reportTemplate.loadById(w, t.Id));
        }

        [Fact] // Конструктор отчётов (designer): CRUD в f_report_designer с проверкой компании
        public void ReportModel_CrudWithCompanyCheck()
        {
            // A minimal designer model: a report with guid g-1 named R1 holding one empty table.
            string json = "{\"component\":\"report\",\"id\":\"g-1\",\"name\":\"R1\",\"children\":[{\"component\":\"table\",\"id\":\"t1\",\"name\":\"T\",\"children\":[]}]}";
            ReportModel.CreateUpdateReport(Newtonsoft.Json.Linq.JObject.Parse(json), 5, w);
            Assert.Equal("R1", ReportModel.GetReportByGuid("g-1", 5, w).name);
            // Lookups are scoped by company, so company 6 gets null for the same guid.
            Assert.Null(ReportModel.GetReportByGuid("g-1", 6, w));
            // Assert.Throws demands exactly System.Exception, so throwing a subclass here would
            // fail the test.
            Assert.Throws<Exception>(() => ReportModel.CreateUpdateReport(Newtonsoft.Json.Linq.JObject.Parse(json.Replace("R1", "R2")), 6, w));
            // Saving the same guid again from company 5 updates it in place, so the list below
            // still holds a single report, now named R2.
            ReportModel.CreateUpdateReport(Newtonsoft.Json.Linq.JObject.Parse(json.Replace("R1", "R2")), 5, w);
            Assert.Equal("R2", ReportModel.GetAllReportsByCompanyId(5, w)[0].name);
            Assert.Throws<Exception>(() => ReportModel.DeleteReportByGuid("g-1", 6, w));
            ReportModel.DeleteReportByGuid("g-1", 5, w);
            Assert.Empty(ReportModel.GetAllReportsByCompanyId(5, w));
        }

        [Fact] // Отчёты по почте: create/load/update/delete (f_email_report, f_email_objs)
        public void EmailReport_CreateLoadUpdateDelete()
        {
            var er = new EmailReport { name = "E1", companyId = 5, eMails = "a@b.c", reportForm = "xlsx" };
            er.obj_uids.Add(11);
            er.reportTypes.AddRange(new[] { "stops", "mileage" });
            // create returns null on success and fills er.uid, which Load uses.
            Assert.Null(er.create(w));
            EmailReport back = EmailReport.Load(w, er.uid);
            // Report types come back in the order they were added.
            Assert.Equal(new[] { "stops", "mileage" }, back.reportTypes);
            Assert.Equal(new ulong[] { 11 }, back.obj_uids);
            // Replacing the object list with two ids tests that update rewrites the linked
            // f_email_objs rows.
            back.obj_uids = new List<ulong> { 12, 13 };
            Assert.Null(back.update(w));
            Assert.Equal(2, EmailReport.loadReportsByCompanyId(w, 5)[0].obj_uids.Count);
            Assert.Null(back.delete(w));
            Assert.Null(EmailReport.Load(w, er.uid));
            // delete also removes the linked object rows, not just the report row.
            Assert.Equal(0, w.SelectCount("f_email_objs", "obj_uid", "email_uid=" + er.uid));
        }

        [Fact] // Отчёты по почте: checkSendTime — час отправки и ещё не отправленный день/неделя/месяц
        public void EmailReport_CheckSendTime()
        {
            // Local time in the report's +5 time zone, against which the send hour is compared.
            DateTime now = DateTime.UtcNow.AddHours(5);
            // Send hour equals the current local hour and the last send was a day ago, so the
            // report is due.
            var er = new EmailReport { timeZone = 5, reportSendHour = now.Hour, lastSendTime = DateTime.UtcNow.AddDays(-1) };
            Assert.True(er.checkSendTime());
            // Already sent today, so it is not due.
            er.lastSendTime = DateTime.UtcNow;
            Assert.False(er.checkSendTime());
            er.lastSendTime = DateTime.UtcNow.AddDays(-1);
            // One hour later, wrapping 23 to 0, so it is not due.
            er.reportSendHour = (now.Hour + 1) % 24;
            Assert.False(er.checkSendTime());
            er.reportSendHour = now.Hour;
            er.sendTime = EmailReport.reportTimes.ET_EveryMonth;
            // Monthly reports are due only on the first day of a local month whose previous day
            // belongs to another month; for example, at 10:00 on 1 March with the last send on the
            // last day of February the result is true, and on any other day it is false.
            Assert.Equal(now.Day == 1 && DateTime.UtcNow.AddDays(-1).AddHours(5).Month != now.Month, er.checkSendTime());
        }

        /// <summary>
        /// Header row with CSSStyle(true), a row whose HTML cell holds an image and text, a data
        /// row, column widths 200 and 100, and a 400×200 graph with one two-point curve.
        /// </summary>
        static Structure SampleReport()
        {
            var rep = new Structure { rep_name = "Отчёт", rep_data = "Период" };
            var tbl = new Table();
            tbl.rows.Add(new TableRow(new List<string> { "Объект", "Пробег" }, new CSSStyle(true)));
            tbl.rows.Add(new TableRow(new List<string> { "<img src=\"/img/logo.png\"><br>Картинка" }, new CSSStyle()));
            tbl.rows.Add(new TableRow(new List<string> { "КАМАЗ", "12.5" }, new CSSStyle()));
            tbl.setWidthToCells(new List<int> { 200, 100 });
            rep.items.Add(new itemClass(tbl));
            var g = new Graph { width = 400, height = 200, XAxisType = "numbers", YAxisName = "км/ч" };
            // Each point has three numbers; the curve passes through (1, 10) and (2, 30).
            g.curves.Add(new GraphCurve { label = "Скорость", points = new[] { new double[] { 1, 10, 0 }, new double[] { 2, 30, 0 } } });
            rep.items.Add(new itemClass(g));
            return rep;
        }

        [Fact] // Экспорт: prepareForSerialize переносит картинку строки в «|img=», exportToExcel — лист с таблицей
        public void Export_PrepareForSerializeAndExcel()
        {
            Structure rep = SampleReport();
            // prepareForSerialize rewrites the HTML image cell into text followed by "|img=" and
            // the image path.
            rep.prepareForSerialize();
            Assert.Equal("Картинка|img=/img/logo.png", rep.items[0].table.rows[1].cells[0].data);
            // The workbook holds a sheet named "Report" whose A1 cell carries the report title.
            var ws = Structure.exportToExcel(rep).Workbook.Worksheets["Report"];
            Assert.Equal("Отчёт", ws.Cells["A1"].Value);
            // The data cell is searched in rows 1–20 and columns 1–5 rather than at a fixed
            // address, so layout changes do not break the check.
            Assert.Contains("КАМАЗ", ws.Cells[1, 1, 20, 5].Select(x => x.Value?.ToString()));
        }

        [Fact] // Экспорт: exportToPDF пишет PDF с таблицей и графиком (getImageFromGraph); шрифты — свободные Debian под именами, что открывает код
        public void Export_PdfWithGraph()
        {
            Structure rep = SampleReport();
            // The graph is rendered to an image on its own before the PDF export uses it.
            Assert.NotNull(Structure.getImageFromGraph(rep.items[1].graph));
            rep.prepareForSerialize();
            string root = ReportDb.PdfRoot();
            string file = Path.Combine(root, "r.pdf");
            // exportToPDF returns an empty string when it succeeds; the fonts and logo come from
            // the PdfRoot folder.
            Assert.Equal("", Structure.exportToPDF(rep, root, file));
            // A PDF file starts with the "%PDF" header, so checking the first characters is
            // enough.
            Assert.StartsWith("%PDF", File.ReadAllText(file).Substring(0, 8));
        }
    }
}
