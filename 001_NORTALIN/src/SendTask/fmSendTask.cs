/*
 * Queues outgoing send tasks and moves finished ones into a history table. save inserts a task
 * into f_send_task, and the loading constructor or getAllNewTasks reads tasks back. Once a task is
 * processed, commitWorkTask copies it with its result into f_send_task_history and deletes the
 * queue row. For an SMS it also debits the company accounts and, when the source is a command,
 * records an answer. getSendedSMS reads the SMS history of a set of companies over a period.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORTALIN.Event;
using NORTALIN.Web;

namespace NORTALIN.SendTask
{
    public class fmSendTask
    {
        public ulong uid;
        public DateTime time;
        public DateTime worked_time;
        public fmEventTypeAction task_type;
        public ulong company_id;
        public ulong event_id;
        public ulong object_id;
        public string address = "";
        public string files = "";
        public string source = "";

        public string caption = "";
        public string message = "";
        public string result = "";
        public bool isError = false;
        public string messageID = "";

        public string delivered_status = "";

        public fmSendTask(DataRow dr)
        {
            parseFromRow(dr);
        }

        public fmSendTask() { }

        /// <summary>
        /// isWorkedTask selects the history table instead of the queue. A missing row leaves fields
        /// at their defaults, with uid 0, because parseFromRow swallows the error.
        /// </summary>
        public fmSendTask(FMWork worker, ulong id, bool isWorkedTask)
        {
            try
            {
                if (!isWorkedTask)
                {
                    DataRow dr = worker.SelectRow("f_send_task", "uid=" + id.ToString(), "");
                    parseFromRow(dr);
                }
                else
                {
                    DataRow dr = worker.SelectRow("f_send_task_history", "uid=" + id.ToString(), "");
                    parseFromRow(dr);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("fmSendTask load, uid=" + id + ", isWorked: " + isWorkedTask, ex);
            }
        }

        /// <summary>
        /// Returns null on success and the exception message on failure, and stores the new row id
        /// in uid. worked_time and the result fields are not written here.
        /// </summary>
        public string save(FMWork worker)
        {
            string result = null;        
            try
            {
                uid = worker.InsertAndLastId("f_send_task", new List<string> { "create_time", "task_type", "addresses", "files", "task_source", "caption", "message",
                        "company_id", "event_id", "object_id"  },
                            new List<string> { worker.GetDateTime(this.time), ((int) this.task_type).ToString(), this.address, this.files, this.source, this.caption,
                            this.message, this.company_id.ToString(), this.event_id.ToString(), this.object_id.ToString()}, "");
            }
            catch (Exception ex)
            {
                worker.AddError("fmSendTask, save", ex);
                result = ex.Message;
            }
            return result;
        }

        public static string commitWorkTask(FMWork worker, ulong task_id, string task_result, bool isError, string                                                                    smpp_id, int smsCount = 1)
        {
            string result = null;
            string transID = "";
            try
            {
                // Loads the queued row by id; the result, the SMPP id and, when it is unset,
                // worked_time are then filled in before the copy.
                fmSendTask task = new fmSendTask(worker, task_id, false);
                task.result = task_result;
                task.messageID = smpp_id;
                if (task.worked_time == DateTime.MinValue)
                    task.worked_time = DateTime.UtcNow;

                // The history row keeps the queue columns and adds worked_time, result, is_error
                // ("1" or "0"), smpp_id and dlvrd_status. Its id retID labels the billing entries.
                ulong retID = worker.InsertAndLastId("f_send_task_history", new List<string> { "create_time", "task_type", "addresses", "files", "task_source", "caption", "message",
                        "company_id", "event_id", "worked_time", "result", "is_error", "object_id", "smpp_id", "dlvrd_status"  },
                            new List<string> { worker.GetDateTime(task.time), ((int) task.task_type).ToString(), task.address, task.files, task.source, task.caption, task.message,
                                task.company_id.ToString(), task.event_id.ToString(),
                                worker.GetDateTime(task.worked_time), task.result, isError?"1":"0", task.object_id.ToString(), task.messageID, task.delivered_status }, transID);

                int retCode = worker.Delete("f_send_task", "uid=" + task_id.ToString(), transID);

                // When the queue delete reports -1, the translated error and worker.Error are
                // returned and billing and the command answer are skipped. The history row is
                // already inserted at that point.
                if (retCode == -1)
                {
                    return WebStatic.lang.translate("ErrorSendTaskCommit", "en-us") + ". " + worker.Error;
                }

                if (task.task_type == fmEventTypeAction.SMS && !isError)
                {
                    // A count of zero or below is billed as one part. Each company account is
                    // debited sms_cost times the part count, so 3 parts at a cost of 2 pass -6
                    // together with a count of 3.
                    if (smsCount <= 0) smsCount = 1;
                    List<Billing.fmAccount> companyAccounts = Billing.fmAccount.getAccountsByCompanies(worker, new List<ulong> { task.company_id }, transID, false);
                    foreach (Billing.fmAccount account in companyAccounts)
                    {
                        string additional_info = $"Sending SMS to {task.address} (job number: {retID})";
                        if (smsCount > 1) additional_info = $"Sending SMS to {task.address} (job number: {retID}, parts: {smsCount})";
                        account.updateAccountBalance(worker, additional_info, -account.sms_cost * smsCount, 0, (uint)smsCount, "ru-ru", System.DateTime.UtcNow, transID, "");
                    }
                }

                // if we send message from command, but not from jobs page let's answer command
                if (task.task_type == fmEventTypeAction.SMS && task.source == "Command")
                {
                    // Created for every SMS task whose source is "Command", whether or not isError
                    // is set, with the task result as its text.
                    fmCommandMsg command = new fmCommandMsg(task.object_id, 0, fmCmdType.Answer, task.result, fmCmdChannel.SMS);
                    command.Date_IO = DateTime.UtcNow;
                    command.Create(worker, 0, "en-US", false);
                }

            }
            catch (Exception ex)
            {
                worker.AddError("fmSendTask, commitWorkTask, uid = " + task_id.ToString(), ex);
                result = ex.Message;
            }
            return result;
        }

        void parseFromRow(DataRow dr)
        {
            try
            {
                // TryParse leaves 0 for an empty or invalid id. getAllNewTasks uses a uid of 0 to
                // drop rows it could not read.
                UInt64.TryParse(dr["uid"].ToString(), out this.uid);
                UInt64.TryParse(dr["company_id"].ToString(), out this.company_id);
                UInt64.TryParse(dr["event_id"].ToString(), out this.event_id);
                UInt64.TryParse(dr["object_id"].ToString(), out this.object_id);

                // create_time and task_type are required. If either fails to convert, the outer
                // catch skips every field after it, which keep their defaults.
                this.time = Convert.ToDateTime(dr["create_time"]);
                // Columns that only the history table has are each read in their own try, so a
                // queue row without them still parses.
                try
                {
                    this.worked_time = Convert.ToDateTime(dr["worked_time"]);
                }
                catch { }
                this.task_type = (fmEventTypeAction)Convert.ToInt32(dr["task_type"]);
                this.address = dr["addresses"].ToString();
                this.files = dr["files"].ToString();
                this.source = dr["task_source"].ToString();
                this.caption = dr["caption"].ToString();
                this.message = dr["message"].ToString();
                try
                {
                    this.result = dr["result"].ToString();
                }
                catch { }

                try
                {
                    this.messageID = dr["smpp_id"].ToString();
                }
                catch { }

                try
                {
                    this.delivered_status = dr["dlvrd_status"].ToString();
                }
                catch { }

                try
                {
                    this.isError = Convert.ToBoolean(dr["is_error"]);
                }
                catch { }
            }
            catch { }
        }

        public static List<fmSendTask> getAllNewTasks(FMWork worker)
        {
            List<fmSendTask> sendTasks = new List<fmSendTask>();

            try
            {
                // Reads the whole queue in one query; the tasks are returned in the order the
                // table gives them.
                DataTable dt = worker.SelectTable("f_send_task", false, "");

                if (dt == null) return sendTasks;

                foreach (DataRow dr in dt.Rows)
                {
                    fmSendTask task = new fmSendTask(dr);
                    if (task.uid != 0)
                        sendTasks.Add(task);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("fmSendTask, getAllNewTasks", ex);
            }

            return sendTasks;
        }

        public static DataTable getSendedSMS(FMWork worker, List<ulong> companies_uids, DateTime start, DateTime stop)
        {
            DataTable result = new DataTable();
            // An empty company list returns an empty table without running a query.
            if (companies_uids.Count == 0)
                return result;

            try
            {
                // Joins the ids, for example into "3,7", and keeps SMS tasks whose worked_time
                // lies between start and stop inclusive.
                string str_companies = "";
                foreach (ulong id in companies_uids)
                {
                    if (str_companies == "") str_companies = id.ToString();
                    else str_companies = str_companies + "," + id.ToString();
                }

                DataTable dt = worker.SelectTable("f_send_task_history", String.Format("task_type={3} and worked_time>={0} and worked_time<={1} and company_id in({2})", worker.GetDateTime(start), worker.GetDateTime(stop), str_companies, (int)fmEventTypeAction.SMS), true, "");

                return dt;
            }
            catch (Exception ex)
            {
                worker.AddError("fmSendTask, getSendedSMS", ex);
            }

            // After an exception the empty table created at the start is returned.
            return result;
        }

    }
}
