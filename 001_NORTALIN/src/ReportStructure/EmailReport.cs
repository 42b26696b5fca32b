/*
 * Keeps scheduled e-mail report subscriptions: each one is a row of f_email_report plus its
 * tracked objects in f_email_objs, loaded, created, updated and deleted through the FMWork table
 * helpers. A subscription holds a period, a local send hour, a whole-hour timezone offset, a
 * comma-joined list of report types, an output form and a language. A caller runs sendReport on
 * loaded subscriptions. checkSendTime checks whether the local clock is at the send hour and the
 * period is due. If so, one file is built per report type under the web root's emails folder and
 * an e-mail send task is queued. After the task is saved, lastSendTime is stored back through
 * update so the same period is not sent again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NORTALIN.Sensors;
using NORTALIN.Event;
using NORTALIN.SendTask;
using NORTALIN.Web;
using System.IO;
using OfficeOpenXml;
using System.Linq;
using System.Globalization;
using NORTALIN.Base;

namespace NORTALIN.ReportStructure
{
    public class EmailReport
    {
        /// <summary>
        /// Maps short report keys to report names; the keys are the form stored in reportTypes and
        /// in the rep_types column.
        /// </summary>
        public static Dictionary<string, string> reportsTypes = new Dictionary<string, string>
        {
            {"stops","StopsReport"},
            {"mileage","MileageReport"},
            {"routes","RoutesReport"},
            {"motohours","MotohoursReport"},
            {"fuel","FuelReport"},
            {"normaFuel","NormaFuelReport"},
            {"speed","SpeedReport"},
            {"devstatus","DeviceStatusReport"},
            {"extdevstatus","ExtDeviceStatusReport"},
            {"worktime","WorkTimeReport"},
            {"shifts","ShiftsReport"},
            {"geozonescontrol","GeoZonesControlReport"},
            {"termo","TermoReport"},
            {"actions", "ActionsReport"},
            {"sos", "SosReport"},
            {"shake", "ShakeReport"},
            {"agro", "AgroReport"},
            {"idents","IdentsReport"},
            {"task","TaskReport"},
            {"addequip","AddEquipReport"},
            {"consolidzones","ConsolidatedZonesReport"},
            {"fueldistribution", "FuelDistributionReport"},
            {"weight","WeightReport"},
            {"platon","PlatonReport"}
        };

        /// <summary>
        /// Same mapping limited to the report keys listed for mobile use, a subset of reportsTypes.
        /// </summary>
        public static Dictionary<string, string> mobileReportsTypes = new Dictionary<string, string>
        {
            {"stops","StopsReport"},
            {"mileage","MileageReport"},
            {"routes","RoutesReport"},
            {"motohours","MotohoursReport"},
            {"fuel","FuelReport"},
            {"speed","SpeedReport"},
            {"geozonescontrol","GeoZonesControlReport"},
            {"termo","TermoReport"},
            {"actions", "ActionsReport"},
            {"sos", "SosReport"},
            {"shake", "ShakeReport"},
            {"task","TaskReport"},
            {"addequip","AddEquipReport"},
            {"fueldistribution","FuelDistributionReport"},
        };

        /// <summary>
        /// Stored in report_period as the integer value of the member, so ET_EveryDay is 0,
        /// ET_EveryWeek 1 and ET_EveryMonth 2; reordering or inserting members changes the meaning
        /// of rows already saved. Only the first three are handled by checkSendTime and sendReport.
        /// </summary>
        public enum reportTimes
        {
            ET_EveryDay, ET_EveryWeek, ET_EveryMonth,
            ET_Custom, ET_None,
            ET_CurrentDay,
            ET_LastDay,
            ET_CurrentWeek,
            ET_LastWeek,
            ET_CurrentMonth,
            ET_LastMonth

        }

        public ulong uid { get; set; }

        public string name { get; set; }

        public string sendTimeString { get; set; }

        public string lastSendTimeString { get; set; }

        public ulong companyId;

        public List<ulong> obj_uids = new List<ulong>();

        public List<string> reportTypes = new List<string>();// Тип отчёта


        public reportTimes sendTime = reportTimes.ET_EveryDay;//Периодичность отправки
        /// <summary>
        /// Kept in UTC; the default makes a new subscription count as never sent.
        /// </summary>
        public DateTime lastSendTime = new DateTime(2000, 1, 1);
        public int reportSendHour = 0;// Время отправки

        public string eMails = "";
        /// <summary>
        /// Whole hours added to UTC to get the subscriber's local time, used for the send-hour
        /// check and for the report period.
        /// </summary>
        public int timeZone = 5;

        /// <summary>
        /// Exactly "pdf" produces PDF files in sendReport; any other value produces .xlsx
        /// workbooks.
        /// </summary>
        public string reportForm = "pdf";

        public string userLang = "ru-ru";

        public EmailReport()
        {

        }

        public string getSendTimeString(string lang)
        {
            return getSendTimeString(sendTime, lang);
        }

        /// <summary>
        /// Returns the translated period name for the three repeating periods and an empty string
        /// for every other member.
        /// </summary>
        public static string getSendTimeString(reportTimes time, string lang)
        {
            string result = "";
            switch (time)
            {
                case reportTimes.ET_EveryDay: result = WebStatic.lang.translate("EveryDay", lang); break;
                case reportTimes.ET_EveryWeek: result = WebStatic.lang.translate("EveryWeek", lang); break;
                case reportTimes.ET_EveryMonth: result = WebStatic.lang.translate("EveryMonth", lang); break;
            }
            return result;
        }

        /// <summary>
        /// Builds a subscription from an f_email_report row; conversion errors from bad column
        /// values are not caught here and reach the caller. loadObjs=false skips the extra query
        /// for the linked objects.
        /// </summary>
        public EmailReport(FMWork worker, DataRow row, bool loadObjs = true)
        {
            reportSendHour = Convert.ToInt32(row["send_hour"]);
            sendTime = (reportTimes)int.Parse(row["report_period"].ToString());
            eMails = row["emails"].ToString();
            reportForm = row["form"].ToString();
            name = row["name"].ToString();
            timeZone = Convert.ToInt32(row["timezone"]);
            lastSendTime = Convert.ToDateTime(row["last_send"]);
            companyId = Convert.ToUInt64(row["company_id"]);
            uid = Convert.ToUInt64(row["uid"]);
            string rep_types = row["rep_types"].ToString();
            // Empty pieces are dropped, so "stops,,fuel," gives the two types stops and fuel.
            var types = rep_types.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            reportTypes.AddRange(types);
            userLang = row["lang"].ToString();
            if (loadObjs)
            {
                loadObjects(worker);
            }
        }

        /// <summary>
        /// Appends the linked object uids for the current uid without clearing obj_uids first, so
        /// calling it twice duplicates them. Any failure is swallowed and leaves the list as it
        /// stood.
        /// </summary>
        public void loadObjects(FMWork worker)
        {
            try
            {
                List<string> objs = worker.SelectList("f_email_objs", "obj_uid", "email_uid=" + uid.ToString(), true, "");
                if (objs != null)
                {
                    foreach (string obj_uid in objs)
                        obj_uids.Add(Convert.ToUInt64(obj_uid));
                }
            }
            catch { }
        }

        /// <summary>
        /// Inserts the subscription, takes the generated uid into this instance and then inserts
        /// its object links. Returns null on success, "ErrorEmailReportCreate" if a link insert
        /// fails, or the exception message (also logged) otherwise.
        /// </summary>
        public string create(FMWork worker)
        {
            string result = null;
            string transId = "";
            try
            {

                // Joins the types with commas, the same format the row constructor splits.
                string types = string.Empty;
                foreach (string type in reportTypes)
                {
                    if (string.IsNullOrEmpty(types))
                        types = type;
                    else types = types + "," + type;
                }

                // uid must be set before saveObjects, because the link rows use it as email_uid.
                uid = worker.InsertAndLastId("f_email_report",
                     new List<string>(){
                        "send_hour","report_period","emails","form","name","timezone","last_send",
                        "company_id","rep_types","lang"
                     }, new List<string>()
                    {
                        reportSendHour.ToString(),((int)sendTime).ToString(), eMails, reportForm,
                        name,timeZone.ToString(),worker.GetDateTime(lastSendTime), companyId.ToString(),
                        types, userLang
                    }, transId);
                int res = saveObjects(worker, transId);
                if (res == -1)
                {
                    return "ErrorEmailReportCreate";
                }
            }
            catch (Exception e)
            {
                worker.AddError("create Email Report", e);
                result = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Inserts one link row per object uid and stops at the first insert that returns -1.
        /// Returns 0 for an empty list, otherwise the result of the last insert.
        /// </summary>
        private int saveObjects(FMWork worker, string transId = "")
        {
            int res = 0;
            foreach (ulong obj_uid in obj_uids)
            {
                res = worker.Insert("f_email_objs", new List<string>() { "obj_uid", "email_uid" },
                    new List<string>() { obj_uid.ToString(), uid.ToString() }, transId);
                if (res == -1) return res;
            }
            return res;
        }

        /// <summary>
        /// Rewrites every column of the row with this uid and then replaces its object links.
        /// Returns null on success, "Error" if the update or a link insert reports -1, or the
        /// logged exception message.
        /// </summary>
        public string update(FMWork worker)
        {
            string result = null;
            string transId = "";
            try
            {
                string types = string.Empty;
                foreach (string type in reportTypes)
                {
                    if (string.IsNullOrEmpty(types))
                        types = type;
                    else types = types + "," + type;
                }

                int res1 = worker.UpdateWhere("f_email_report",
                     new List<string>(){
                        "send_hour","report_period","emails","form","name","timezone","last_send",
                        "company_id","rep_types","lang"
                     }, new List<string>()
                    {
                        reportSendHour.ToString(),((int)sendTime).ToString(), eMails, reportForm,
                        name,timeZone.ToString(),worker.GetDateTime(lastSendTime), companyId.ToString(),
                        types, userLang
                    }, "uid=" + uid.ToString(), transId);
                if (res1 == -1)
                {
                    return "Error";
                }
                // Old links are removed before re-inserting, so duplicates from earlier saves do
                // not build up; uids removed from obj_uids disappear from the table.
                worker.Delete("f_email_objs", "email_uid=" + uid.ToString(), transId);
                int res2 = saveObjects(worker, transId);
                if (res2 == -1)
                {
                    return "Error";
                }
            }
            catch (Exception e)
            {
                worker.AddError("update Email Report", e);
                result = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Removes the subscription row and then its links; returns null or the logged exception
        /// message.
        /// </summary>
        public string delete(FMWork worker)
        {
            string result = null;
            string transId = "";
            try
            {
                worker.Delete("f_email_report", "uid=" + uid, transId);
                worker.Delete("f_email_objs", "email_uid=" + uid.ToString(), transId);
            }
            catch (Exception e)
            {
                worker.AddError("delete email report, uid=" + uid.ToString(), e);
                result = e.Message;
            }
            return result;
        }

        /// <summary>
        /// Loads all subscriptions of one company. An error in any row discards the rows already
        /// read and returns an empty list.
        /// </summary>
        public static List<EmailReport> loadReportsByCompanyId(FMWork worker, ulong company_id, bool loadObjs = true)
        {
            List<EmailReport> result = new List<EmailReport>();
            try
            {
                var table = worker.SelectTable("f_email_report", "company_id=" + company_id, false, "");
                if (table == null || table.Rows.Count == 0)
                    return result;
                foreach (DataRow row in table.Rows)
                {
                    EmailReport report = new EmailReport(worker, row,loadObjs);
                    result.Add(report);
                }
                // Sorted by name for display; loadAllReports keeps table order instead.
                result = (from x in result orderby x.name select x).ToList();
            }
            catch (Exception e)
            {
                worker.AddError("loadReportsByCompanyId in emailReport.cs", e);
                result = new List<EmailReport>();
            }
            return result;
        }

        /// <summary>
        /// Returns null both when no row matches and when loading fails; object links are always
        /// loaded.
        /// </summary>
        public static EmailReport Load(FMWork worker, ulong id)
        {
            try
            {
                var row = worker.SelectRow("f_email_report", "uid="+id, "");
                if (row == null)
                    return null;                
                return new EmailReport(worker, row);
            }
            catch (Exception e)
            {
                worker.AddError("Load in emailReport.cs. uid=" + id.ToString(), e);
                return null;
            }
        }

        /// <summary>
        /// Used to scan every company's subscriptions; like the company variant it returns an empty
        /// list on any error.
        /// </summary>
        public static List<EmailReport> loadAllReports(FMWork worker, bool loadObjs = true)
        {
            List<EmailReport> result = new List<EmailReport>();
            try
            {
                var table = worker.SelectTable("f_email_report", false, "");
                if (table == null || table.Rows.Count == 0)
                    return result;
                foreach (DataRow row in table.Rows)
                {
                    EmailReport report = new EmailReport(worker, row, loadObjs);
                    result.Add(report);
                }
            }
            catch (Exception e)
            {
                worker.AddError("loadAllReports in emailReport.cs", e);
                result = new List<EmailReport>();
            }
            return result;
        }

        private DateTime cutDateToHours(DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0);
        }

        /// <summary>
        /// Decides whether a send is due at this moment, working entirely in local time. Every
        /// period needs the local hour to equal reportSendHour; members other than the three
        /// repeating periods always give false.
        /// </summary>
        public bool checkSendTime()
        {
            bool result = false;

            // Example: timeZone 5 and UtcNow 03:20 give local 08:20, which matches reportSendHour
            // 8.
            DateTime dt = DateTime.UtcNow.AddHours(timeZone);

            if (dt.Hour != reportSendHour) return result;

            switch (sendTime)
            {
                // Compares only the day-of-month of now with that of the last send, both shifted
                // to local time. A second call later in the same hour of the same day returns
                // false once lastSendTime has been updated.
                case reportTimes.ET_EveryDay:
                    if (dt.Day == lastSendTime.AddHours(timeZone).Day)
                        result = false;
                    else
                    {
                        result = true;
                    }
                    break;
                // Due only on a local Monday, and not again on the Monday of the last send.
                case reportTimes.ET_EveryWeek:
                    dt = cutDateToHours(dt);
                    if (dt.DayOfWeek != DayOfWeek.Monday)
                        result = false;
                    else if (dt.Day == lastSendTime.AddHours(timeZone).Day)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                    break;
                // Due only on the 1st of the month, and not when the last send fell in the same
                // month number.
                case reportTimes.ET_EveryMonth:
                    dt = cutDateToHours(dt);
                    if (dt.Day != 1)
                        result = false;
                    else if (dt.Month == lastSendTime.AddHours(timeZone).Month)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns an empty string both when nothing was due and when the send succeeded; returns
        /// the exception message after logging it when anything throws. On a failed task save
        /// lastSendTime is left alone, so a later call within the same send hour tries again.
        /// </summary>
        public string sendReport(FMWork worker, string rootWebDirectory)
        {
            string res = string.Empty;
            // The period switch below relies on this check: for periods other than the three
            // repeating ones ds and de would stay at the server's current time.
            if (!checkSendTime()) return res;
            try
            {
                DateTime dt = DateTime.UtcNow.AddHours(timeZone);
                string dword = "";
                DateTime ds = DateTime.Now;
                DateTime de = DateTime.Now;
                switch (sendTime)
                {
                    // Example: send hour 8 on the 10th gives ds = 9th 08:00:00 and de = 10th
                    // 07:59:59 local; the date text is ds as a long date in userLang.
                    case reportTimes.ET_EveryDay:
                        de = new DateTime(dt.Year, dt.Month, dt.Day, reportSendHour, 0, 0);
                        ds = de.AddDays(-1);
                        // Subtracting one second makes the period end just before the next
                        // period's start, so consecutive reports do not share the boundary second.
                        de = de.AddSeconds(-1);
                        dword = ds.ToString("dddd, dd MMMM yyyy", new CultureInfo(userLang));
                        break;
                    case reportTimes.ET_EveryWeek:
                        dt = cutDateToHours(dt);
                        de = new DateTime(dt.Year, dt.Month, dt.Day, reportSendHour, 0, 0);
                        ds = de.AddDays(-7);
                        de = de.AddSeconds(-1);
                        dword = WebStatic.lang.translate("PeriodFrom", userLang) + " " + ds.ToString("dddd, dd MMMM", new CultureInfo(userLang)) +
                            ", " + WebStatic.lang.translate("PeriodTo", userLang) + " " + de.ToString("dddd, dd MMMM yyyy", new CultureInfo(userLang));
                        break;
                    // Example: sending on 1 March at 08:00 covers 1 February 08:00:00 to 1 March
                    // 07:59:59 local, labelled with the month and year of ds.
                    case reportTimes.ET_EveryMonth:
                        dt = cutDateToHours(dt);
                        de = new DateTime(dt.Year, dt.Month, dt.Day, reportSendHour, 0, 0);
                        ds = de.AddMonths(-1);
                        de = de.AddSeconds(-1);
                        dword = ds.ToString("MMMM yyyy", new CultureInfo(userLang));
                        break;
                }
                fmSession sess = new fmSession();
                sess.Lang = userLang;
                sess.Current_company = companyId;
                sess.Time_zone = timeZone;
                ObjectsManager OM = new ObjectsManager(worker, obj_uids, userLang);
                OM.SetWorkReports();
                List<string> filesList = new List<string>();
                for (int i = 0; i < reportTypes.Count; i++)
                {
                    Structure report = new Structure();
                    string directory = $"{Path.DirectorySeparatorChar}emails{Path.DirectorySeparatorChar}";
                    if (!Directory.Exists(rootWebDirectory + directory))
                        Directory.CreateDirectory(rootWebDirectory + directory);
                    string name = rootWebDirectory + directory + reportTypes[i] + uid.ToString() + dt.ToString("yyyy_MM_dd_HH_mm_ss");
                    // The period is shifted back by timeZone to UTC before the report is built;
                    // with timeZone 5 the daily example becomes 9th 03:00 to 10th 02:59:59 UTC.
                    report = Structure.getReportByType(worker, obj_uids, ds.AddHours(0 - timeZone), de.AddHours(0 - timeZone), reportTypes[i], sess);
                    report.prepareForSerialize();
                    
                    // A PDF that fails to export is logged and left out of the attachment list;
                    // the other report types are still produced.
                    if (reportForm == "pdf")
                    {
                        name += ".pdf";
                        string str = Structure.exportToPDF(report, rootWebDirectory, name);
                        if (!string.IsNullOrEmpty(str))
                        {
                            worker.AddError("ExportToPDF", str);
                        }
                        else filesList.Add(name);
                    }
                    else
                    {
                        name += ".xlsx";
                        // Errors while saving the workbook are not caught here, so they abort the
                        // whole send and no task is queued.
                        ExcelPackage pack = Structure.exportToExcel(report);
                        pack.SaveAs(new FileInfo(name));
                        filesList.Add(name);
                    }

                }
                // name here is the subscription's name property, since the file-name local ended
                // with the loop. Example caption: "Fleet (Monday, 09 March 2020)".
                string caption = string.Format("{0} ({1})", name, dword);
                fmSendTask task = new fmSendTask();
                task.address = eMails;
                task.caption = caption;
                task.company_id = companyId;
                task.event_id = 0;
                // Attachments are passed as bare file names joined by ';', without the emails
                // directory.
                for (int j = 0; j < filesList.Count; j++)
                {
                    if (string.IsNullOrEmpty(task.files))
                        task.files = Path.GetFileName(filesList[j]);
                    else task.files = task.files + ";" + Path.GetFileName(filesList[j]);
                }
                task.message = "";
                task.object_id = 0;
                task.source = "email";
                task.task_type = fmEventTypeAction.Email;
                task.time = DateTime.UtcNow;
                // lastSendTime is stored in UTC and persisted through update. This is what makes
                // checkSendTime return false for the rest of the period; the result of update is
                // not checked.
                if (string.IsNullOrEmpty(task.save(worker)))
                {
                    lastSendTime = DateTime.UtcNow;
                    update(worker);
                }

            }
            catch (Exception e)
            {
                worker.AddError("sendReport. uid=" + uid, e);
                res = e.Message;
            }
            return res;
        }
    }
}
