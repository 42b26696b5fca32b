/*
 * Represents one billing account: it loads from an f_accounts row, saves back to that table and
 * its company links, charges fees, logs each balance change to f_account_payments, and blocks or
 * unblocks objects and users when the balance crosses block_limit. loadFromDB fills the fields and
 * calls loadCompanies, which sets compUids. Most later steps read compObjects, the objects of
 * those companies. It is loaded lazily by loadAccountObjects and then reused, so it must be loaded
 * before counting, blocking or estimating. processBalance works out the daily charges and passes
 * each one to updateAccountBalance. That method writes a payment row and the new balance, then
 * unblocks, notifies by email or SMS, re-estimates the remaining days, and blocks as the new
 * balance requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.Data;

namespace NORTALIN.Billing
{
    /// <summary>
    /// Account, реализующий  обработку блокировки и разблокировки
    /// </summary>
    public class fmAccount
    {
        /// <summary>
        /// Primary key of the f_accounts row. It stays 0 until loadFromDB parses it or
        /// createAccount receives it from InsertAndLastId. Every WHERE clause built for this
        /// account appends it as text.
        /// </summary>
        public ulong uid = 0;
        public string account_number = "";
        /// <summary>
        /// Rounded to two decimals on load and on create. updateAccountBalance writes balance +
        /// payment to the table and afterwards adds the payment to this field. The two copies agree
        /// only after that method finishes.
        /// </summary>
        public double balance = 0;
        public string currency = "USD";
        /// <summary>
        /// Price per FORT object, meaning one whose protocol id is in the FORT protocol set. It is
        /// divided by the days of the month when balance_type is month and used as it stands when
        /// balance_type is day.
        /// </summary>
        public double fortMonthPrice = 0;
        /// <summary>
        /// The same price rule as fortMonthPrice, applied to objects whose protocol is not in the
        /// FORT set.
        /// </summary>
        public double notFortMonthPrice = 0;
        /// <summary>
        /// Saved to f_accounts and copied into each payment row as sms_cost. The charge formulas in
        /// processBalance and getEstimatedDays do not include it.
        /// </summary>
        public double sms_cost = 0;
        /// <summary>
        /// Price per object per storage month, used by getAdditionalDataStorageCost. It is
        /// multiplied by each company's expiration_month and by its count of unblocked objects.
        /// </summary>
        public double dataMonthPrice = 0;
        /// <summary>
        /// Holds several addresses separated by ';'. sendNotification skips any entry that has no
        /// '@'.
        /// </summary>
        public string email_address = "";
        /// <summary>
        /// The value stays 100 until loadFromDB runs. A max_sms_cnt value that cannot be parsed
        /// then becomes 0, because int.TryParse sets its out value to 0 on failure.
        /// </summary>
        public int max_sms_day_count = 100;
        public int notify_days_count_before_blocking = 3; // число дней до блокировки, когда необходимо будет оповестить пользователей по email о скором окончании
        /// <summary>
        /// When true, objects of the linked companies are blocked with reason balance once the
        /// balance drops below block_limit.
        /// </summary>
        public bool blockObjectsOnBalanceDown = false;
        /// <summary>
        /// When true, users of the linked companies get billing_ban=1 below block_limit. When
        /// updateAccount saves this flag as false, it clears the ban straight away.
        /// </summary>
        public bool blockUsersOnBalanceDown = true;
        public double block_limit = 0;//баланс, при котором необходимо блокировать аккаунт. Может быть как 0 так и < 0. Можно указать лимит блокировки
        public bool showDebtOnBlockedLogon = false; //нужно ли запрещать вход, если баланс аккаунта меньше 0
        /// <summary>
        /// Ids of the companies linked through f_account_companies, with duplicates removed by
        /// loadCompanies. saveCompanies and updateCompanies write these links, and the per-company
        /// loops for blocking, users and storage cost iterate over them. When more than one company
        /// is linked, loadFromDB turns a simple account into a dealer account.
        /// </summary>
        public List<ulong> compUids = new List<ulong>();
        /// <summary>
        /// спимос объектов, относящихся к компаниями, привязанными к аккаунту
        /// </summary>
        public List<fmAccountObject> compObjects = null;

        /// <summary>
        /// Stored in the descr column and inserted into the blocking and replenish notification
        /// texts.
        /// </summary>
        public string description = "";

        /// <summary>
        /// A simple account unblocks on any top-up that lifts the balance above block_limit. A
        /// dealer account unblocks only if the balance was already below the limit before the
        /// payment (see updateAccountBalance).
        /// </summary>
        public fmAccountType acc_type = fmAccountType.simple;
        /// <summary>
        /// With month, monthly prices are divided by DateTime.DaysInMonth; with day, the prices are
        /// taken as daily amounts.
        /// </summary>
        public fmAccountBalanceType balance_type = fmAccountBalanceType.month;
        /// <summary>
        /// Charged by processBalance only when processDate is the first day of a month and this
        /// value is greater than 0.
        /// </summary>
        public double monthSinglePayment = 0;
        /// <summary>
        /// Holds several numbers separated by ';'. Each entry becomes one SMS task, with no format
        /// check.
        /// </summary>
        public string phone_number = "";

        /// <summary>
        /// Company names joined with ", " by loadCompanies. It is read through Company and used by
        /// CompareTo when sorting by "company".
        /// </summary>
        private string compNames = "";
        /// <summary>
        /// Через какое количество дней кончатся деньги на балансе аккаунта. -1 - ошибка или невозможно
        /// </summary>
        private int estimDays = -1;
        /// <summary>
        /// Set by getEstimatedDays as "fortCount!notFortCount!dailyObjectCost", with the cost
        /// formatted "0.##" and the storage cost left out. For example, 3 FORT objects at 30 a
        /// month and 2 other objects at 15 a month in a 30-day month give "3!2!4".
        /// </summary>
        private string est_info = "";

        public ulong Uid
        {
            // Plain accessor over the public uid field; both write the same storage.
            get { return uid; }
            set { uid = value; }
        }

        public string AccountNumber
        {
            get { return account_number; }
            set { account_number = value; }
        }

        /// <summary>
        /// Read-only. The value comes only from loadCompanies, so it is empty until companies are
        /// loaded.
        /// </summary>
        public string Company
        {
            get { return compNames; }
        }

        public string Currency
        {
            get { return currency; }
            set { currency = value; }
        }

        public double Balance
        {
            get { return balance; }
            set { balance = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Cached result of the last getEstimatedDays call. It is -1 before any call, after an
        /// error, and after a lightLoad.
        /// </summary>
        public int EstimatedDays
        {
            get { return estimDays; }
        }

        /// <summary>
        /// Empty until getEstimatedDays runs; see est_info for the format.
        /// </summary>
        public string EstimatedInfo
        {
            get { return est_info; }
        }

        /// <summary>
        /// Leaves every field at its default. It is used to build an account in memory before
        /// createAccount inserts it.
        /// </summary>
        public fmAccount()
        {
        }

        /// <summary>
        /// Fills the instance from a row of f_accounts. all_objs and lightLoad are passed on
        /// unchanged to loadFromDB.
        /// </summary>
        public fmAccount(DataRow dr, FMWork worker, DataTable all_objs = null, bool lightLoad = false)//перенести в account менеджер
        {
            loadFromDB(dr, worker, all_objs, lightLoad);
        }

        /// <summary>
        /// Copies the columns of an f_accounts row into the fields, loads the linked companies,
        /// and, unless lightLoad is true, loads the objects and the day estimate. The outer catch
        /// swallows everything, so a row missing a required column leaves a partly filled account.
        /// Fields after the failing column keep their previous values, and companies and the
        /// estimate are not loaded.
        /// </summary>
        public void loadFromDB(DataRow dr, FMWork worker, DataTable all_objs = null, bool lightLoad = false)//перенести в account менеджер
        {
            DateTime time1 = DateTime.Now;
            TimeSpan span1 = new TimeSpan();
            TimeSpan span2 = new TimeSpan();

            try
            {
                // Numbers go through ToString and TryParse, so DBNull or text that does not parse
                // gives 0 instead of an exception.
                ulong.TryParse(dr["uid"].ToString(), out uid);
                account_number = (string)dr["number"];
                currency = (string)dr["currency"];
                double.TryParse(dr["balance"].ToString(), out balance);
                // Keeps the field at two decimals, matching the "##0.##" format used when
                // updateAccountBalance writes the balance.
                balance = Math.Round(balance, 2);
                double.TryParse(dr["fort"].ToString(), out fortMonthPrice);
                double.TryParse(dr["not_fort"].ToString(), out notFortMonthPrice);
                double.TryParse(dr["sms_cost"].ToString(), out sms_cost);
                int.TryParse(dr["max_sms_cnt"].ToString(), out max_sms_day_count);
                int.TryParse(dr["notif_days"].ToString(), out notify_days_count_before_blocking);
                // Each of these optional columns has its own try, so a row without
                // data_month_cost, block_limit, show_debt, bal_type, single_payment or
                // phone_number leaves those fields at their defaults.
                try { double.TryParse(dr["data_month_cost"].ToString(), out dataMonthPrice); }
                catch { }
                try { double.TryParse(dr["block_limit"].ToString(), out block_limit); }
                catch { }
                try { showDebtOnBlockedLogon = Convert.ToBoolean(dr["show_debt"]); }
                catch { }
                try { balance_type = (fmAccountBalanceType)Convert.ToInt32(dr["bal_type"]); }
                catch { }
                try { double.TryParse(dr["single_payment"].ToString(), out monthSinglePayment); }
                catch { }
                try { phone_number = dr["phone_number"].ToString(); }
                catch { }

                // Not wrapped, so DBNull here makes Convert.ToBoolean throw. The outer catch then
                // skips email, description, account type, companies and the estimate.
                blockUsersOnBalanceDown = Convert.ToBoolean(dr["block_users"]);
                blockObjectsOnBalanceDown = Convert.ToBoolean(dr["block_obj"]);
                email_address = (string)dr["email_addr"];
                description = (string)dr["descr"];
				
                try { acc_type = (fmAccountType)Convert.ToInt32(dr["acc_type"]); }
                catch { }

                DateTime time2 = DateTime.Now;
                // Must run before the dealer promotion and the estimate below, since both read
                // compUids.
                loadCompanies(worker);
                span1 = DateTime.Now - time2;

                // Example: an account stored as simple with two linked companies is treated as
                // dealer in memory. The stored acc_type changes only if updateAccount is later
                // called.
                if (compUids != null && compUids.Count > 1 && acc_type == fmAccountType.simple) acc_type = fmAccountType.dealer;

                time2 = DateTime.Now;
                // The preloaded all_objs table lets getObjectsByCompany filter objects in memory
                // instead of querying f_objects once per company. With lightLoad, compObjects
                // stays null and EstimatedDays stays -1.
                if (!lightLoad) getEstimatedDays(worker, "", all_objs);
                span2 = DateTime.Now - time2;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds compUids from a join of f_account_companies and f_users_company for this uid.
        /// Any error is logged and swallowed, leaving compUids with the companies read up to that
        /// point.
        /// </summary>
        public void loadCompanies(FMWork worker)
        {
            try
            {
                DataTable dt = worker.SelectTable(new List<string>() { "f_account_companies", "f_users_company" }, new List<string>() { "f_account_companies.cid", "f_users_company.users_company_name" }, $@"f_account_companies.aid={uid} and f_users_company.users_company_id=f_account_companies.cid", false, "");
                
                // The list is replaced before the null check, so a failed select leaves an empty
                // list and not the previous companies.
                compUids = new List<ulong>();
                if (dt == null) return;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ulong cmp_uid = Convert.ToUInt64(dt.Rows[i]["cid"]);
                    // A company linked twice is added, and its name appended, only once.
                    if (compUids.Contains(cmp_uid))
                    {
                        continue;
                    }
                    compUids.Add(cmp_uid);
                    string name = dt.Rows[i]["users_company_name"].ToString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Builds the display string, for example "A" and then "A, B". Empty names
                        // are left out, but their ids are still kept.
                        if (compNames == "") compNames = name;
                        else compNames = compNames + ", " + name;
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("loadCompanies. aid=" + uid.ToString(), ex);
            }
        }

        /// <summary>
        /// Inserts a new f_accounts row from the fields, stores the returned id in uid, links the
        /// companies in compUids, then reloads the companies and the estimate. It returns null on
        /// success, the untranslated key "ErrorAccountCreate" when a link insert returns -1, and
        /// the exception message on any exception. Decimals are written with the en-US culture and
        /// the format "##0.########", so the separator is always a dot and up to eight fractional
        /// digits are kept. For example, 12.5 becomes "12.5" and 0 becomes "0".
        /// </summary>
        public string createAccount(FMWork worker)//перенести в account менеджер. апдейтить fmdata.accounts после
        {
            string error = null;
            string transId = "";
            try
            {
                balance = Math.Round(balance, 2);
                uid = worker.InsertAndLastId("f_accounts",
                    new List<string>() { "number", "currency", "balance", "fort", "not_fort", "descr", "sms_cost", "block_obj", "block_users", "email_addr", "max_sms_cnt", "notif_days", "acc_type", "block_limit",
                                    "show_debt", "bal_type", "data_month_cost", "single_payment", "phone_number" },
                    new List<string>() { account_number, currency, balance.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), fortMonthPrice.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), notFortMonthPrice.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), description,
                        sms_cost.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), blockObjectsOnBalanceDown ? "1" : "0", blockUsersOnBalanceDown ? "1" : "0", email_address, max_sms_day_count.ToString(), notify_days_count_before_blocking.ToString(),
                        ((int)acc_type).ToString(),block_limit.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), showDebtOnBlockedLogon?"1":"0", ((int)balance_type).ToString(), dataMonthPrice.ToString("##0.########", new System.Globalization.CultureInfo("en-US")),
                        monthSinglePayment.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), phone_number }, transId);

                // The account row is already inserted at this point, so a failure here returns the
                // error key with the account row in place.
                int result = 0;
                result = saveCompanies(worker, transId);
                if (result == -1)
                {
                    return "ErrorAccountCreate";
                }

                // Reloads companies from the table so that compNames reflects the links just
                // written.
                loadCompanies(worker);
                getEstimatedDays(worker);
            }
            catch (Exception ex)
            {
                worker.AddError("createAccount, number=" + account_number, ex);
                error = ex.Message;
            }

            return error;
        }

        /// <summary>
        /// Inserts one f_account_companies row per id in compUids. It stops at the first insert
        /// that returns -1 and returns that -1; otherwise it returns the last insert's result, or 0
        /// when compUids is empty.
        /// </summary>
        private int saveCompanies(FMWork worker, string transId = "")
        {
            int result = 0;
            foreach (ulong cmpUid in compUids)
            {
                result = worker.Insert("f_account_companies", new List<string>() { "aid", "cid" }, new List<string>() { uid.ToString(), cmpUid.ToString() }, transId);
                if (result == -1) return result;
            }
            return result;
        }

        /// <summary>
        /// Replaces the company links of this account. All rows with this aid are deleted, then one
        /// row is inserted per id in compUids, stopping at the first -1. The stored links end up
        /// equal to compUids only when every insert succeeds.
        /// </summary>
        private int updateCompanies(FMWork worker, string transId = "")
        {
            int result = 0;
            worker.Delete("f_account_companies", "aid=" + uid.ToString(), transId);

            foreach (ulong cmpUid in compUids)
            {
                result = worker.Insert("f_account_companies", new List<string>() { "aid", "cid" }, new List<string>() { uid.ToString(), cmpUid.ToString() }, transId);
                if (result == -1) return result;
            }
            return result;
        }

        /// <summary>
        /// Writes the editable fields back to f_accounts. Balance and currency are not included, so
        /// balance changes go only through updateAccountBalance. It then clears user bans or
        /// balance blocks where the new settings and the stored balance allow, rewrites the company
        /// links, and reloads companies and the estimate. It returns null on success,
        /// "ErrorAccountEdit" when the update or a link insert returns -1, and the exception
        /// message on any other failure.
        /// </summary>
        public string updateAccount(FMWork worker, ulong user_id)//перенести в account менеджер. апдейтить fmdata.accounts после
        {
            string error = null;
            string transId = "";
            try
            {
                int result = worker.UpdateWhere("f_accounts",
                    new List<string>() { "number", "descr", "fort", "not_fort", "sms_cost", "block_obj", "block_users", "email_addr", "max_sms_cnt", "notif_days", "acc_type", "block_limit",
                                    "show_debt", "bal_type", "data_month_cost", "single_payment", "phone_number" },
                    new List<string>() { account_number, description, fortMonthPrice.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), notFortMonthPrice.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), sms_cost.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), blockObjectsOnBalanceDown ? "1" : "0",
                        blockUsersOnBalanceDown ? "1" : "0", email_address, max_sms_day_count.ToString(), notify_days_count_before_blocking.ToString(), ((int)acc_type).ToString(), block_limit.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), showDebtOnBlockedLogon?"1":"0",
                        ((int)balance_type).ToString(), dataMonthPrice.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), monthSinglePayment.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), phone_number},
                    "uid=" + uid.ToString(), transId);
                if (result == -1)
                {
                    return "ErrorAccountEdit";
                }

                // If blocking users is now switched off, every banned user of the in-memory
                // companies is unbanned, whatever the balance.
                if (!blockUsersOnBalanceDown) unblockUsers(worker);

                if (blockObjectsOnBalanceDown || blockUsersOnBalanceDown)
                {
                    try
                    {
                        // The balance is read back from f_accounts instead of using the in-memory
                        // field, so the check sees the stored value.
                        string ret = worker.SelectField("f_accounts", "balance", "uid=" + uid.ToString(), "");
                        double dd = 0;
                        if (!string.IsNullOrEmpty(ret) && double.TryParse(ret, out dd))
                        {
                            // The comparison is strict: a stored balance exactly equal to
                            // block_limit unblocks nothing here.
                            if (dd > block_limit)
                            {
                                if (blockUsersOnBalanceDown) unblockUsers(worker);
                                if (blockObjectsOnBalanceDown)
                                {
                                    // Objects are loaded only if they were never loaded. If
                                    // loading fails, compObjects stays null, the foreach throws,
                                    // and the inner catch logs the error.
                                    if (compObjects == null) loadAccountObjects(worker);

                                    List<ulong> objUids = new List<ulong>();
                                    foreach (fmAccountObject objInfo in this.compObjects)
                                        objUids.Add(objInfo.uid);

                                    // unblockObjects only clears objects whose block_reason is
                                    // balance, so objects blocked for other reasons stay blocked.
                                    unblockObjects(worker, objUids, fmBlockReason.balance, "Unlock objects when updating the account", user_id);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("Update account. Try unlock objects and users", ex);
                    }
                }

                // Runs after the unblock step, so the unblocking above used the in-memory
                // compUids, which is the set being saved here.
                result = updateCompanies(worker, transId);
                if (result == -1)
                {
                    return "ErrorAccountEdit";
                }

                loadCompanies(worker);
                getEstimatedDays(worker);
            }
            catch (Exception ex)
            {
                worker.AddError("updateAccount, uid=" + uid.ToString(), ex);
                error = ex.Message;
            }

            return error;
        }

        /// <summary>
        /// Applies one balance change, positive for a top-up and negative for a charge, and keeps
        /// blocks and notifications in step with it. The order of steps: write an
        /// f_account_payments row with the balance before the change, write balance + payment to
        /// f_accounts, unblock if needed, send crossing and top-up notices, compare the day
        /// estimates before and after, then block if the balance is below the limit. It returns
        /// null on success and a translated error text or the exception message on failure. For
        /// example, balance 10, limit 0 and payment -15 give a payment row with blnc_before 10, a
        /// stored balance of -5, a blocking notice, and then blocks.
        /// </summary>
        public string updateAccountBalance(FMWork worker, string descr, double payment, ulong user_id, uint sms_cnt, string lng, DateTime processDate, string transId="", string additInfo = "")//перенести в account менеджер. апдейтить fmdata.accounts после
        {
            string error = null;
            try
            {
                if (NORTALIN.Web.WebStatic.lang == null)
                {
                    worker.AddDebug("Web.WebStatic.lang is NULL!!!!");
                }

                DateTime dtProcess = processDate;
                // Object counts for the payment row and the list of object ids below both need
                // compObjects.
                if (compObjects == null) loadAccountObjects(worker, transId);

                try
                {
                    // The two counts made with true go to the all_fort and all_notfort columns,
                    // and the two made with false go to fort and notfort. All four are evaluated
                    // at processDate.
                    int fortCount = fmAccountObject.getFortCount(compObjects, true, dtProcess);
                    int notfortCount = fmAccountObject.getNotFortCount(compObjects, true, dtProcess);
                    int fortCount2 = fmAccountObject.getFortCount(compObjects, false, dtProcess);
                    int notfortCount2 = fmAccountObject.getNotFortCount(compObjects, false, dtProcess);
                

                    // Amounts here use "##0.##" with the en-US culture, so a payment of -1.005 is
                    // stored with at most two decimals. blnc_before is the in-memory balance
                    // before this change.
                    int result = worker.Insert("f_account_payments",
                        new List<string>() {
                    "p_time", "payment", "blnc_before", "all_fort", "all_notfort", "fort", "notfort", "fort_cost", "notfort_cost", "description", "user_id", "acc_id", "sms_cost", "sms_count", "bal_type", "data_month_cost", "add_info" },
                        new List<string>() { worker.GetDateTime(processDate), payment.ToString("##0.##", new System.Globalization.CultureInfo("en-US")), balance.ToString("##0.##", new System.Globalization.CultureInfo("en-US")), fortCount.ToString(), notfortCount.ToString(), fortCount2.ToString(), notfortCount2.ToString(), fortMonthPrice.ToString("##0.##", new System.Globalization.CultureInfo("en-US")), notFortMonthPrice.ToString("##0.##", new System.Globalization.CultureInfo("en-US")), 
                            descr, user_id.ToString(), uid.ToString(), sms_cost.ToString("##0.##", new System.Globalization.CultureInfo("en-US")), sms_cnt.ToString(), ((int)balance_type).ToString(), dataMonthPrice.ToString("##0.##", new System.Globalization.CultureInfo("en-US")), additInfo}, transId);
                    if (result == -1)
                    {
                        // A non-null return tells callers such as processBalance to stop, and
                        // nothing has been written to f_accounts yet.
                        return NORTALIN.Web.WebStatic.lang.translate("ErrorAccountEditBalance", lng);
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("Counting objects nums in updateAccountBalance(). Acc_uid=" + uid.ToString(), ex);
                    return NORTALIN.Web.WebStatic.lang.translate("ErrorAccountEditBalance", lng);
                }

                // Computed from the in-memory balance. The stored balance is overwritten with this
                // absolute value, not incremented in SQL.
                double newBalance = balance + payment;
                int res = worker.UpdateWhere("f_accounts", new List<string>() { "balance" }, new List<string>() { string.Format("{0}", newBalance.ToString("##0.##", new System.Globalization.CultureInfo("en-US"))) }, "uid=" + uid.ToString(), transId);
                if (res == -1)
                {
                    return NORTALIN.Web.WebStatic.lang.translate("ErrorAccountEditBalance", lng);
                }

                // Assumes compObjects was loaded above. The ids are collected once and reused for
                // both the unblock and the block calls.
                List<ulong> objUids = new List<ulong>();
                foreach (fmAccountObject objInfo in this.compObjects)
                {
                    objUids.Add(objInfo.uid);
                }

                //если привели баланс в норму и закебленки были из-за баланса - то можно все разлочить
                if (newBalance > block_limit)
                {
                    // Example: a dealer at -5 funded with 20 (limit 0) is unblocked because the
                    // old balance was below the limit. A dealer at 5 charged 2 is not, while a
                    // simple account would be.
                    if (acc_type == fmAccountType.simple || balance < block_limit)
                    {
                        unblockObjects(worker, objUids, fmBlockReason.balance, "Unlock objects when funding the account", 0, transId);
                        unblockUsers(worker, transId);
                    }
                }

                // The notice is sent only when this call moves the balance across the limit
                // downward. A balance already below the limit sends no new notice.
                if (balance > block_limit && newBalance < block_limit)
                {
                    sendNotification(worker, NORTALIN.Web.WebStatic.lang.translate("AccountBlocking", lng), string.Format(NORTALIN.Web.WebStatic.lang.translate("AccountBlockingMes4params", lng), account_number, description, newBalance.ToString(), currency));
                }

                // Any positive payment sends a replenish notice with the amount and the new
                // balance.
                if (payment > 0) sendNotification(worker, NORTALIN.Web.WebStatic.lang.translate("BalanceAdding", lng), string.Format(NORTALIN.Web.WebStatic.lang.translate("AccountReplenishMes5params", lng), account_number, description, payment, newBalance.ToString(), currency));

                // wasDays is estimated with the old balance, and the in-memory balance is updated
                // only after that. The second estimate sees the new balance and also leaves
                // estimDays and est_info set for it.
                int wasDays = getEstimatedDays(worker, transId);
                balance = balance += payment;
                int nowDays = getEstimatedDays(worker, transId);
                if (nowDays != -1 && wasDays != -1)
                {
                    // Example with notify_days 3: a drop from 5 days to 2 sends the warning, while
                    // a drop from 3 to 2 does not, because the warning fires only when the
                    // estimate crosses the threshold.
                    if (wasDays > notify_days_count_before_blocking && nowDays <= notify_days_count_before_blocking)
                    {
                        sendNotification(worker, NORTALIN.Web.WebStatic.lang.translate("AccountState", lng), string.Format(NORTALIN.Web.WebStatic.lang.translate("AccountBlockingMes5params", lng), account_number, description, nowDays, newBalance.ToString(), currency));
                    }
                }

                //если привели баланс в минус и разрешено блокировать - то блокируем
                if (balance < block_limit)
                {
                    // dtProcess becomes the objects' block_time, so blocks made by processBalance
                    // carry the date being processed and not the current time.
                    if (blockObjectsOnBalanceDown) blockObjects(worker, objUids, fmBlockReason.balance, "Negative balance after cancellation of service terminals", 0, dtProcess, transId);
                    if (blockUsersOnBalanceDown)
                    {
                        blockUsers(worker, transId);
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("updateAccountBalance, uid=" + uid.ToString(), ex);
                error = ex.Message;
            }

            return error;
        }

        /// <summary>
        /// Queues one fmSendTask per address: email tasks for entries of email_address that contain
        /// '@', and SMS tasks for every entry of phone_number. The email and SMS loops have
        /// separate try blocks, so a failure while saving email tasks still lets the SMS tasks be
        /// queued. Each task is saved through task.save(worker), with company, event and object ids
        /// set to 0.
        /// </summary>
        private void sendNotification(FMWork worker, string caption, string message)
        {
            try
            {
                // Splitting on ';' with RemoveEmptyEntries lets "a@x;;b@y;" yield two addresses.
                // Surrounding spaces are not trimmed.
                string[] emails = email_address.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string email in emails)
                {
                    if (!email.Contains("@"))
                    {
                        continue;
                    }
                    NORTALIN.SendTask.fmSendTask task = new NORTALIN.SendTask.fmSendTask();
                    task.task_type = NORTALIN.Event.fmEventTypeAction.Email;
                    task.company_id = 0;
                    task.source = "Billing";
                    task.time = DateTime.UtcNow;
                    task.event_id = 0;
                    task.object_id = 0;
                    task.message = message;
                    task.caption = caption;
                    task.address = email;

                    task.save(worker);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("sendNotification email in fmAccount, uid=" + uid.ToString(), ex);
            }

            try
            {
                string[] phones = phone_number.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string phone in phones)
                {
                    NORTALIN.SendTask.fmSendTask task = new NORTALIN.SendTask.fmSendTask();
                    task.task_type = NORTALIN.Event.fmEventTypeAction.SMS;
                    task.company_id = 0;
                    task.source = "Billing";
                    task.time = DateTime.UtcNow;
                    task.event_id = 0;
                    task.object_id = 0;
                    task.message = message;
                    task.caption = caption;
                    task.address = phone;

                    task.save(worker);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("sendNotification SMS in fmAccount, uid=" + uid.ToString(), ex);
            }
        }

        /// <summary>
        /// Выбор всех аккаунтов
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        public static List<fmAccount> getAllAccounts(FMWork worker, bool lightLoad = false)
        {
            List<fmAccount> accounts = new List<fmAccount>();

            DateTime time = DateTime.Now;
            try
            {
                DataTable dt = worker.SelectTable("f_accounts", "number", true, false);
                if (dt == null)
                {
                    return null;
                }

                // company_id is included because getObjectsByCompany filters this shared table by
                // that column.
                DataTable objs = worker.SelectTable("f_objects", new List<string>() { "object_id", "protocol_id", "block_time", "company_id" }, false, "");

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    fmAccount account = new fmAccount(dt.Rows[i], worker, objs, lightLoad);
                    accounts.Add(account);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getAllAccounts", ex);
                accounts = null;
            }

            return accounts;
        }

        /// <summary>
        /// Выбор аккаунтов, доступных для пользователя
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="companiesUids"></param>
        /// <returns></returns>
        public static List<ulong> getAccountsUidsByCompanies(FMWork worker, List<ulong> companiesUids)
        {
            List<ulong> accUids = new List<ulong>();
            try
            {
                string companyFilter = "";
                // Builds a comma list such as "3,7,9" for the IN clause.
                foreach (ulong cmpUid in companiesUids)
                {
                    if (companyFilter == "") companyFilter = cmpUid.ToString();
                    else companyFilter = companyFilter + "," + cmpUid.ToString();
                }
                List<string> dt = worker.SelectList("f_account_companies", "aid", "cid in (" + companyFilter + ")", true);
                if (dt != null && dt.Count > 0)
                {
                    foreach (string s in dt)
                    {
                        accUids.Add(ulong.Parse(s));
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getAccountsUidsByCompanies", ex);
                accUids = null;
            }
            return accUids;
        }

        /// <summary>
        /// Resolves the linked account ids first and then loads those f_accounts rows. It returns
        /// an empty list when no link matches and null when the account select returns null or an
        /// error occurs. No shared object table is passed, so each account queries f_objects per
        /// company unless lightLoad skips that.
        /// </summary>
        public static List<fmAccount> getAccountsByCompanies(FMWork worker, List<ulong> companiesUids, string transId = "", bool lightLoad = false)
        {
            List<fmAccount> accounts = new List<fmAccount>();
            try
            {
                string companyFilter = "";
                foreach (ulong cmpUid in companiesUids)
                {
                    if (companyFilter == "") companyFilter = cmpUid.ToString();
                    else companyFilter = companyFilter + "," + cmpUid.ToString();
                }
                List<string> dt = worker.SelectList("f_account_companies", "aid", "cid in (" + companyFilter + ")", true, transId);
                string accountsFilter = "";
                if (dt != null && dt.Count > 0)
                {
                    foreach (string s in dt)
                    {
                        if (accountsFilter == "") accountsFilter = s;
                        else accountsFilter = accountsFilter + "," + s;
                    }
                }
                else
                {
                    return accounts;
                }
                
                DataTable dt2 = worker.SelectTable("f_accounts", "uid in(" + accountsFilter + ")",true, transId);
                if (dt2 == null)
                {
                    return null;
                }
                
                for (int i = 0; i < dt2.Rows.Count; i++)
                {
                    fmAccount account = new fmAccount(dt2.Rows[i], worker, null, lightLoad);
                    accounts.Add(account);
                }

                // OrderBy uses the default string comparer, which depends on the culture, so
                // ordering of mixed letters and digits can differ from ordinal order.
                if (accounts != null && accounts.Count > 1) accounts = accounts.OrderBy(ac => ac.AccountNumber).ToList();
            }
            catch (Exception ex)
            {
                worker.AddError("getAccountsByCompanies", ex);
                accounts = null;
            }

            return accounts;
        }

        /// <summary>
        /// Finds the dealer-type account linked to the given company by joining f_account_companies
        /// and f_accounts and keeping only a.*. If the lookup or the construction throws, it
        /// returns null.
        /// </summary>
        public static fmAccount getAccountForDealer(FMWork worker, ulong dealer_company_uid)
        {
            try
            {
                DataRow dr = worker.SelectRow(new List<string>() { "f_account_companies as c", "f_accounts as a" }, new List<string>() { "a.*" }, $@"c.cid={dealer_company_uid} and c.aid=a.uid and a.acc_type={(int)fmAccountType.dealer}","");
                fmAccount acc = new fmAccount(dr, worker);

                return acc;
            }
            catch (Exception ex)
            {
                worker.AddError("getAccountsByCompanies", ex);
                return null;
            }
        }

        /// <summary>
        /// Выбор аккаунта
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="acc_uid"></param>
        /// <returns></returns>
        public static fmAccount getAccount(FMWork worker, ulong acc_uid)
        {
            fmAccount account = null;

            try
            {
                DataRow dr = worker.SelectRow("f_accounts", "uid=" + acc_uid.ToString(), "uid",false,"");
                if (dr == null) return account;

                account = new fmAccount(dr, worker);
            }
            catch (Exception ex)
            {
                worker.AddError("getAccount, uid=" + acc_uid.ToString(), ex);
                account = null;
            }

            return account;
        }

        /// <summary>
        /// Looks up an account by its number. It returns null without querying when any character
        /// is not a letter or digit, for example "AB-12", and null when no row matches or an error
        /// occurs.
        /// </summary>
        public static fmAccount getAccountByNumber(FMWork worker, string accountNumber)
        {
            fmAccount account = null;

            try
            {
                if (accountNumber.Any(ch => !char.IsLetterOrDigit(ch))) return account;
                DataRow dr = worker.SelectRow("f_accounts", "number=" + accountNumber.ToString(), "uid", false, "");
                if (dr == null) return account;

                account = new fmAccount(dr, worker);
            }
            catch (Exception ex)
            {
                worker.AddError("getAccountByNumber, accountNumber=" + accountNumber, ex);
                account = null;
            }

            return account;
        }

        /// <summary>
        /// Applies one day of charges for processDate. First it blocks if the balance is already
        /// below the limit. Then it charges the object fee for FORT and other objects, then extra
        /// data storage when its cost is positive, then the single monthly payment on the first of
        /// the month. Each charge goes through updateAccountBalance, which also updates the
        /// in-memory balance, so later charges and block checks see the reduced balance. The first
        /// failure stops the remaining charges.
        /// </summary>
        public void processBalance(FMWork worker, DateTime processDate)
        {
            string transId = "";
            try
            {
                if (compObjects == null) loadAccountObjects(worker);
                // A failed object load leaves compObjects null, and nothing is charged for this
                // day.
                if (compObjects == null) return;
                //проверяем баланс если вдруг стал отрицательным - блокируем. Также блокируем если insufficientLimit меньше, чем осталось на кошельке
                if (balance < block_limit)
                {
                    if (blockObjectsOnBalanceDown)
                    {
                        List<ulong> objUids = new List<ulong>();
                        foreach (fmAccountObject objInfo in compObjects)
                        {
                            objUids.Add(objInfo.uid);
                        }
                        // blockObjects writes block_time only for objects that are not yet
                        // blocked, and those objects are then reloaded so their new block state is
                        // reflected in the counts below.
                        blockObjects(worker, objUids, fmBlockReason.balance, "Negative balance", 0, processDate);

                        loadAccountObjects(worker);
                    }
                    if (blockUsersOnBalanceDown)
                    {
                        blockUsers(worker);
                    }
                }

                // Example for a month-type account in a 30-day month: fort 300 and not_fort 60
                // give daily prices of 10 and 2. With 4 FORT and 2 other objects, the charge is
                // 4*10 + 2*2 = 44.
                double dayFortPrice = fortMonthPrice / DateTime.DaysInMonth(processDate.Year, processDate.Month);
                double dayNotFortPrice = notFortMonthPrice / DateTime.DaysInMonth(processDate.Year, processDate.Month);
                if (balance_type == fmAccountBalanceType.day)
                {
                    dayFortPrice = fortMonthPrice;
                    dayNotFortPrice = notFortMonthPrice;
                }
                int fortCount = fmAccountObject.getFortCount(compObjects, false, processDate);
                int notFortCount = fmAccountObject.getNotFortCount(compObjects, false, processDate);
                
                string addInfo;
                double data_cost = getAdditionalDataStorageCost(worker, processDate, out addInfo);
                // Counts successful SMS tasks with worked_time in the 24 hours before processDate,
                // using a half-open interval. The count is only recorded in the payment row and
                // does not change the amount charged.
                string sms_cnt_str = worker.SelectField("f_send_task_history", "uid", string.Format("worked_time>={0} and worked_time<{1} and task_type={2} and is_error=0", worker.GetDateTime(processDate.AddDays(-1)), worker.GetDateTime(processDate), ((int)NORTALIN.Event.fmEventTypeAction.SMS).ToString()),fmFunctionDB.COUNT,"");
                uint sms_cnt = 0;
                if (sms_cnt_str!=null) sms_cnt = Convert.ToUInt32(sms_cnt_str);

                double pmnt = dayFortPrice * fortCount + dayNotFortPrice * notFortCount;
                // Even a zero charge, for example with no objects, writes a payment row. Messages
                // are translated for ru-ru.
                string retStr = updateAccountBalance(worker, "Charges for the service terminal", -1 * pmnt, 0, sms_cnt, "ru-ru", processDate, transId);
                if (retStr != null)
                {
                    return; 
                }

                if (data_cost > 0)
                {
                    retStr = updateAccountBalance(worker, "Charges for an additional period of data storage", -1 * data_cost, 0, 0, "ru-ru", processDate, transId, addInfo);
                    if (retStr != null)
                    {
                        return;
                    }
                }

                // Example: with processDate on the 1st and monthSinglePayment 50, a third payment
                // row of -50 follows the daily charges.
                if (processDate.Day == 1 && monthSinglePayment > 0)
                {
                    retStr = updateAccountBalance(worker, "A single monthly payment", -1 * monthSinglePayment, 0, 0, "ru-ru", processDate, transId);
                    if (retStr != null)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("processBalance, uid=" + uid.ToString(), ex);
            }
        }

        /// <summary>
        /// Works out the extra data storage fee for processDate and describes it in additInfo as
        /// "cmp: id, month: m, objs: n" per company, joined with ", ". The fee is 0 unless the
        /// server property cleaner_month parses to a non-zero number. Each company adds unblocked
        /// objects × expiration_month × dataMonthPrice, and month-type accounts divide the total by
        /// the days in the month. For example, 5 unblocked objects with 2 months at price 3 give
        /// 30, or 1 per day in a 30-day month. Any exception gives 0.
        /// </summary>
        private double getAdditionalDataStorageCost(FMWork worker, DateTime processDate, out string additInfo)
        {
            double cost = 0;
            additInfo = "";
            try
            {
                int cleaner_month = 0;//сначала нужно получить есть ли настройка что срок хранения несколько месяцев. Если нет, то дополнительной платы за хранение данных нет
                string str = worker.SelectField("f_server_properties", "value", "key=cleaner_month", "");
                if (!int.TryParse(str, out cleaner_month))
                {
                    cleaner_month = 0;
                }
                double a = 0;
                if (cleaner_month != 0)
                {
                    foreach(ulong cmpUid in compUids)
                    {
                        string cmp_str = worker.SelectField("f_users_company", "expiration_month", "users_company_id=" + cmpUid.ToString(), "");
                        int month=0;
                        if (int.TryParse(cmp_str, out month))
                        {
                            // Only a parsed value of 0 or less skips the company. A value that
                            // does not parse leaves month at 0, so the company adds nothing but
                            // still appears in additInfo.
                            if (month <= 0) continue;
                        }
                        // Needs compObjects loaded. When it is null, the exception makes the whole
                        // method return 0.
                        List<fmAccountObject> cmpObjs = filterObjByCompany(compObjects, cmpUid);
                        int cnt = 0;
                        foreach (fmAccountObject o in cmpObjs)
                        {
                            // Objects already blocked at processDate are not charged for storage.
                            if (o.isBlocked(processDate)) continue;
                            else cnt++;
                        }
                        a += (double)cnt*(double)month*dataMonthPrice;
                        string info = $@"cmp: {cmpUid}, month: {month}, objs: {cnt}";
                        if (string.IsNullOrEmpty(additInfo)) additInfo = info;
                        else additInfo = additInfo + ", " + info;
                    }

                    if (a > 0 && balance_type == fmAccountBalanceType.month)
                    {
                        a = a / DateTime.DaysInMonth(processDate.Year, processDate.Month);
                    }
                }
                cost = a;
            }
            catch(Exception ex)
            {
                worker.AddError("getAdditionalDataStorageCost in fmAccount.cs", ex);
            }

            return cost;
        }

        /// <summary>
        /// Returns the objects whose comp_uid equals cmp_uid, in their original order.
        /// </summary>
        private List<fmAccountObject> filterObjByCompany(List<fmAccountObject> all, ulong cmp_uid)
        {
            List<fmAccountObject> filt = new List<fmAccountObject>();
            foreach (fmAccountObject obj in all)
            {
                if (obj.comp_uid == cmp_uid) filt.Add(obj);
            }
            return filt;
        }

        /// <summary>
        /// For each linked company, finds the non-deleted users of its groups that are not yet
        /// banned. It sets billing_ban=1, deletes their f_sessions rows so they are logged out, and
        /// writes an action-log entry per user. Errors are logged and stop the remaining companies.
        /// </summary>
        private void blockUsers(FMWork worker, string transId="")//перенести в account менеджер. апдейтить fmdata.users изнутри воркера
        {
            try
            {
                foreach (ulong cmpUid in compUids)//фильтруем только тех, кто не заблокирован. чтобы не удалять сессию и не заносить в лог
                {
                    List<string> dt = worker.SelectList(new List<string>() { "f_users_groups", "f_users" }, "f_users.users_id", $@"f_users_groups.users_company_id={cmpUid} and f_users_groups.users_groups_id=f_users.users_groups_id and f_users.users_deleted is null and f_users.billing_ban=0", false, transId);
                    if (dt == null) continue;
                    foreach (string userId in dt)
                    {
                        worker.UpdateWhere("f_users", "billing_ban", "1", "users_id=" + userId, transId);
                        // The session delete is passed an empty transaction id, unlike the update
                        // before it, which receives transId.
                        worker.Delete("f_sessions", "user_id=" + userId, "");
                        BaseManager.UserActionLog(worker, 0, 40, "Negative balance after cancellation of service terminals", "id: " + userId, transId);
                    }
                }

            }
            catch (Exception ex)
            {
                worker.AddError("fmAccount.blockUsers, uid=" + uid.ToString(), ex);
            }
        }

        /// <summary>
        /// For each linked company, finds the non-deleted banned users of its groups, sets
        /// billing_ban=0 and logs one action per user. Sessions are not touched, since banned users
        /// have none left from blockUsers.
        /// </summary>
        private void unblockUsers(FMWork worker, string transId = "")//перенести в account менеджер
        {
            try
            {
                foreach (ulong cmpUid in compUids)//фильтруем только тех, кто заблокирован
                {
                    List<string> dt = worker.SelectList(new List<string>() { "f_users_groups", "f_users" }, "f_users.users_id", $@"f_users_groups.users_company_id={cmpUid} and f_users_groups.users_groups_id=f_users.users_groups_id and f_users.users_deleted is null and f_users.billing_ban=1", false, transId);
                    if (dt == null) continue;
                    foreach (string userId in dt)
                    {
                        worker.UpdateWhere("f_users", "billing_ban", "0", "users_id=" + userId, transId);
                        BaseManager.UserActionLog(worker, 0, 41, "Unlock account refill", "id: " + userId, transId);
                    }
                }

            }
            catch (Exception ex)
            {
                worker.AddError("fmAccount.unblockUsers, uid=" + uid.ToString(), ex);
            }
        }

        /// <summary>
        /// Estimates how many whole days the balance lasts before reaching block_limit: (balance -
        /// block_limit) / daily cost, truncated toward zero. The daily cost uses prices for the
        /// current UTC month plus the storage fee. For example, balance 50, limit -10 and a daily
        /// cost of 6 give 10. Without objects, or with a zero cost, the result is 0. Below the
        /// limit the result is negative: -20 against 0 at 5 per day gives -4. The result is -1 only
        /// when objects cannot be loaded or an exception occurs. The result is also cached in
        /// estimDays.
        /// </summary>
        public int getEstimatedDays(FMWork worker, string transId = "", DataTable all_objs = null)
        {
            int days = -1;

            DateTime time = DateTime.Now;
            TimeSpan span = new TimeSpan();

            try
            {
                if (compObjects == null)
                {
                    DateTime dd = DateTime.Now;
                    loadAccountObjects(worker, transId, all_objs);
                    span = DateTime.Now - dd;
                }

                if (compObjects == null) return days;
                DateTime now = DateTime.UtcNow;

                // Uses the current UTC month and not a processing date, so estimates during
                // processBalance still depend on today's month length.
                double dayFortPrice = fortMonthPrice / DateTime.DaysInMonth(DateTime.UtcNow.Year, DateTime.UtcNow.Month);
                double dayNotFortPrice = notFortMonthPrice / DateTime.DaysInMonth(DateTime.UtcNow.Year, DateTime.UtcNow.Month);
                if (balance_type == fmAccountBalanceType.day)
                {
                    dayFortPrice = fortMonthPrice;
                    dayNotFortPrice = notFortMonthPrice;
                }
                int fortCount = fmAccountObject.getFortCount(compObjects, false, now);
                int notFortCount = fmAccountObject.getNotFortCount(compObjects, false, now);
                double days2 = 0;
                string info;
                double data_cost = getAdditionalDataStorageCost(worker, now, out info);
                if (fortCount > 0 || notFortCount > 0)
                {
                    double sum = dayFortPrice * fortCount + dayNotFortPrice * notFortCount + data_cost;
                    if (sum!=0)
                        days2 = (balance - block_limit) / sum;
                }

                // Truncation toward zero: 9.9 becomes 9 and -4.8 becomes -4.
                days = (int)Math.Truncate(days2);
                est_info = $@"{fortCount}!{notFortCount}!{(dayFortPrice * fortCount  + dayNotFortPrice * notFortCount ).ToString("0.##")}";
            }
            catch (Exception ex)
            {
                worker.AddError("getEstimatedDays, uid=" + uid.ToString(), ex);
                days = -1;
            }

            estimDays = days;
            return days;
        }

        /// <summary>
        /// загружает объекты, принадлежащие компаниям, привязанным к аккаунту (compUids)
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="transId"></param>
        public void loadAccountObjects(FMWork worker, string transId = "", DataTable all_objs = null)
        {
            try
            {
                compObjects = new List<fmAccountObject>();
                // Protocols whose name starts with FORT make up the set that decides isFort for
                // every object.
                List<string> protList = worker.SelectList("f_protocols","protocol_id", "protocol_name like FORT%", true, transId);
                HashSet<string> protos = new HashSet<string>(protList);

                foreach (ulong com_uid in compUids)
                {
                    compObjects.AddRange(getObjectsByCompany(worker, com_uid, transId, protos, all_objs));
                }
            }
            catch (Exception ex)
            {
                worker.AddError("loadAccountObjects, uid=" + uid.ToString(), ex);
                compObjects = null;
            }
        }

        /// <summary>
        /// возвращает список объектов компании из таблицы f_objects
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="company_uid"></param>
        /// <param name="transId"></param>
        /// <returns></returns>
        public static List<fmAccountObject> getObjectsByCompany(FMWork worker, ulong company_uid, string transId = "", HashSet<string> protos = null, DataTable all_objs = null)
        {
            List<fmAccountObject> ret = new List<fmAccountObject>();

            DateTime time = DateTime.Now;
            TimeSpan span = new TimeSpan();

            try
            {
                DateTime dd = DateTime.Now;
                // Loads the protocol set itself only when the caller did not pass one.
                if (protos == null)//если вызываем getObjectsByCompany для группы компаний, то добавь таки протоколы в к-стве параметра в эту функцию, дабы не ддосить
                {
                    List<string> protList = worker.SelectList("f_protocols", "protocol_id", "protocol_name like FORT%", true, transId);
                    protos = new HashSet<string>(protList);
                }

                DataRow[] rws = null;
                if (all_objs == null)
                {
                    DataTable dt = worker.SelectTable("f_objects", new List<string>() { "object_id", "protocol_id", "block_time" }, "company_id=" + company_uid.ToString(), false, transId);
                    if (dt == null || dt.Rows.Count == 0) return ret;
                    rws = new DataRow[dt.Rows.Count];
                    dt.Rows.CopyTo(rws, 0);
                }
                else
                {
                    // all_objs must have company_id, object_id, protocol_id and block_time
                    // columns, as selected by getAllAccounts.
                    rws = all_objs.Select("company_id=" + company_uid.ToString());
                }

                if (rws == null || rws.Length == 0) return ret;

                foreach (DataRow dr in rws)
                {
                    fmAccountObject obj = new fmAccountObject();
                    obj.uid = Convert.ToUInt64(dr["object_id"]);
                    // The protocol id is matched as a string, so the set entries and the column
                    // must give the same text.
                    obj.isFort = protos.Contains(dr["protocol_id"].ToString()) ? true : false;
                    // Objects with a null or empty block_time keep the default blockTime of
                    // fmAccountObject. The dealer report treats DateTime.MinValue as unblocked.
                    if (!Convert.IsDBNull(dr["block_time"]) && !string.IsNullOrEmpty(dr["block_time"].ToString())) obj.blockTime = Convert.ToDateTime(dr["block_time"].ToString());
                    obj.comp_uid = company_uid;
                    ret.Add(obj);
                }
                
            }
            catch (Exception ex)
            {
                worker.AddError("getObjectsByCompany in fmAccount.cs, company_uid=" + company_uid.ToString(), ex);
            }

            return ret;
        }

        /// <summary>
        /// Blocks each listed object at blockDate with the given reason. Only objects with no
        /// block_time are updated, so objects that are already blocked keep their original time and
        /// reason and get no new history. For each object actually updated, it adds a blocked=1 row
        /// to f_objects_blocks, calls Add2foi and writes an action-log entry. It returns null on
        /// success or the message of the first exception, which also stops the remaining objects.
        /// </summary>
        public static string blockObjects(FMWork worker, List<ulong> objUid, fmBlockReason reason, string descr, ulong user_id, DateTime blockDate, string transId = "")//надо перенести куда нить в др место. что не совсем правильно, что устройство само продлевает блокировку. с другой стороны - несколько вызовов, чтобы потом ещё что-то всё перепроверять. нет уж
        {
            string error = null;

            try
            {
                string strTime = worker.GetDateTime(blockDate);
                foreach (ulong uid in objUid)
                {
                    int res = worker.UpdateWhere("f_objects", new List<string>() { "block_time", "block_reason", "last_change" }, new List<string>() { strTime, ((int)reason).ToString(), worker.GetDateTime(DateTime.UtcNow) }, "object_id=" + uid.ToString()+" and block_time is null", transId);
                    if (res > 0)
                    {
                        worker.Insert("f_objects_blocks", new List<string>() { "oid", "b_time", "blocked", "reason", "descr", "us_id" }, new List<string>() { uid.ToString(), strTime, "1", ((int)reason).ToString(), descr, user_id.ToString() }, transId);
                        double def_val = 666;
                        // The value passed to Add2foi depends only on whether the reason is user.
                        if (reason == fmBlockReason.user) def_val = 667;
                        worker.Add2foi(uid, 0, 0, blockDate, def_val);
                        BaseManager.UserActionLog(worker, user_id, 14, "Блокировка объекта", $@"oid: {uid}. Reason: {reason}. Description: {descr}","");
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("blockObjects", ex);
                error = ex.Message;
            }

            return error;
        }

        /// <summary>
        /// Clears block_time and block_reason only for objects blocked with the same reason. An
        /// object blocked for reason user stays blocked when a balance unblock runs. For each
        /// object cleared, it adds a blocked=0 history row at the current UTC time, calls Add2foi
        /// with 0 and logs the action. It returns null or the first exception's message.
        /// </summary>
        public static string unblockObjects(FMWork worker, List<ulong> objUid, fmBlockReason reason, string descr, ulong user_id, string transId = "")
        {
            string error = null;

            try
            {
                string strTime = worker.GetDateTime(DateTime.UtcNow);
                foreach (ulong uid in objUid)
                {
                    int res = worker.UpdateWhere("f_objects", new List<string>() { "block_time", "block_reason", "last_change" }, new List<string>() { "null", "null", worker.GetDateTime(DateTime.UtcNow) }, "object_id=" + uid.ToString()+" and block_time is not null and block_reason="+((int)reason).ToString(), transId);
                    if (res > 0)
                    {
                        worker.Insert("f_objects_blocks", new List<string>() { "oid", "b_time", "blocked", "reason", "descr", "us_id" }, new List<string>() { uid.ToString(), strTime, "0", ((int)reason).ToString(), descr, user_id.ToString() }, transId);
                        worker.Add2foi(uid, 0, 0, DateTime.UtcNow, 0);
                        BaseManager.UserActionLog(worker, user_id, 14, "Разблокировка объекта", $@"oid: {uid}. Reason: {reason}. Description: {descr}","");
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("unblockObjects", ex);
                error = ex.Message;
            }

            return error;
        }

        /// <summary>
        /// Compares this account with another using a sort string such as "balance descending". The
        /// first word picks the field: uid, accountnumber, company, balance, currency,
        /// estimateddays or description, all case-insensitive. Any other word returns 0. The second
        /// word "ascending" keeps the order, and any other second word swaps the operands to
        /// reverse it. A string without a second word throws IndexOutOfRangeException. For example,
        /// "Balance ascending" with balances 5 and 10 returns -1.
        /// </summary>
        public int CompareTo(fmAccount account, string value)
        {
            fmAccount objA = null;
            fmAccount objB = null;
            if (value.Split(' ')[1].ToLower() == "ascending")
            {
                objA = this;
                objB = account;
            }
            else
            {
                objA = account;
                objB = this;
            }

            if (value.Split(new char[] { ' ' })[0].ToLower().ToLower() == "uid")
                return objA.Uid.CompareTo(objB.Uid);
            else
                if (value.Split(new char[] { ' ' })[0].ToLower() == "accountnumber")
                return objA.account_number.CompareTo(objB.account_number);
            else
                    if (value.Split(new char[] { ' ' })[0].ToLower() == "company")
                return objA.compNames.CompareTo(objB.compNames);
            else
                        if (value.Split(new char[] { ' ' })[0].ToLower() == "balance")
                return objA.balance.CompareTo(objB.balance);
            else
                            if (value.Split(new char[] { ' ' })[0].ToLower() == "currency")
                return objA.Currency.CompareTo(objB.Currency);
            else
                                if (value.Split(new char[] { ' ' })[0].ToLower() == "estimateddays")
                return objA.EstimatedDays.CompareTo(objB.EstimatedDays);
            else
                                    if (value.Split(new char[] { ' ' })[0].ToLower() == "description")
                return objA.Description.CompareTo(objB.Description);
            else
                return 0;
        }

        public override string ToString()
        {
            // "####0.##" drops trailing zeros: 7.50 prints as "7.5" and 0 as "0".
            return "Number: " + account_number + ", description: " + Description + ", balance: " + balance.ToString("####0.##");
        }

        /// <summary>
        /// Reads the payment rows of one account from f_account_payments, passing p_time and count
        /// to SelectTable, and parses them with fmAccountPayment.parseTable. It returns null when
        /// the select returns null or an error occurs.
        /// </summary>
        public static List<fmAccountPayment> getLastPayments(FMWork worker, ulong accountUid, int count)
        {
            List<fmAccountPayment> payments = new List<fmAccountPayment>();
            try
            {
                DataTable dt = worker.SelectTable(new List<string> { "f_account_payments" }, new List<string> { "f_account_payments.*" }, "acc_id=" + accountUid.ToString(), "p_time", false, count, false);
                if (dt == null) return null;
                payments = fmAccountPayment.parseTable(worker, dt);
            }
            catch (Exception ex)
            {
                worker.AddError("getLastPayments", ex);
                payments = null;
            }
            return payments;
        }

        /// <summary>
        /// Returns payments of the listed accounts whose p_time lies between startTime and
        /// stopTime, both ends inclusive. It returns null on a null table or an error.
        /// </summary>
        public static List<fmAccountPayment> getPayments(FMWork worker, List<ulong> accountUids, DateTime startTime, DateTime stopTime)
        {
            List<fmAccountPayment> payments = new List<fmAccountPayment>();
            try
            {
                string accStr = "";
                foreach (ulong accUid in accountUids)
                {
                    if (accStr == "") accStr = accUid.ToString();
                    else accStr = accStr + "," + accUid.ToString();
                }
                DataTable dt = worker.SelectTable("f_account_payments", "acc_id in(" + accStr + ") and p_time>=" + worker.GetDateTime(startTime) + " and p_time<=" + worker.GetDateTime(stopTime), "p_time", true);
                if (dt == null) return null;
                payments = fmAccountPayment.parseTable(worker, dt);
            }
            catch (Exception ex)
            {
                worker.AddError("getPayments", ex);
                payments = null;
            }
            return payments;
        }

        /// <summary>
        /// Returns block history rows from f_objects_blocks in the inclusive time range, limited by
        /// parseTable to a set of object ids. With a non-zero accountUid the set is the account's
        /// objects; with 0 it is the objects visible to userGroupId. If the account is not found,
        /// the call on the null result throws and the method returns null.
        /// </summary>
        public static List<blockedObjectInfo> getBlockedObjectInfo(FMWork worker, ulong accountUid, DateTime startTime, DateTime stopTime,ulong userGroupId=0)
        {
            List<blockedObjectInfo> infos = new List<blockedObjectInfo>();
            try
            {
                fmAccount acc=null;
                if (accountUid != 0)
                {
                    acc = getAccount(worker, accountUid);
                    acc.loadAccountObjects(worker);
                }
                DataTable dt = worker.SelectTable("f_objects_blocks", "b_time>=" + worker.GetDateTime(startTime) + " and b_time<=" + worker.GetDateTime(stopTime), "b_time", true);
                if (dt == null) return null;
                List<ulong> objUids = new List<ulong>();
                if(acc!=null) objUids= fmAccountObject.getObjectUids(acc.compObjects);
                else objUids=NORTALIN.Web.WebStatic.getVisibleObjects(worker,userGroupId);
                infos = blockedObjectInfo.parseTable(worker, dt, accountUid, objUids);
            }
            catch (Exception ex)
            {
                worker.AddError("getBlockedObjectInfo", ex);
                infos = null;
            }
            return infos;
        }

        /// <summary>
        /// Removes the account after releasing what it held. Objects blocked for reason balance are
        /// unblocked and banned users of the linked companies are unbanned. Then the company links
        /// and the f_accounts row are deleted. If objects cannot be loaded, the foreach throws
        /// before any unblock or delete, and the exception message is returned.
        /// </summary>
        public string deleteAccount(FMWork worker, ulong user_id)//перенести в account менеджер. апдейтить fmdata.accounts после
        {
            string error = null;
            string transId = "";
            try
            {
                // Logged before anything is changed, so an attempt leaves a record even when the
                // delete fails.
                worker.AddWarning("Request on deleting Account", $@"uid: {uid}, name: {AccountNumber}, user_id: {user_id}");
                List<ulong> objUids = new List<ulong>();
                if (compObjects == null) loadAccountObjects(worker);
                foreach (fmAccountObject objInfo in compObjects)
                {
                    objUids.Add(objInfo.uid);
                }

                unblockObjects(worker, objUids, fmBlockReason.balance, "Unblock on deleting account", user_id, transId);
                unblockUsers(worker, transId);

                worker.Delete("f_account_companies", "aid=" + uid.ToString(), transId);
                worker.Delete("f_accounts", "uid=" + uid.ToString(), transId);
                worker.AddWarning("Account deleted", $@"uid: {uid}, name: {AccountNumber}, user_id: {user_id}");
            }
            catch (Exception ex)
            {
                worker.AddError("deleteAccount, uid=" + uid.ToString(), ex);
                error = ex.Message;
            }

            return error;
        }

        /// <summary>
        /// Appends a ';'-separated report for dealer accounts to fileName: a header only if the
        /// file does not exist yet, one row per dealer account for the period, and a closing total
        /// row. Each row has the start date in local time, the account number, the company count,
        /// the total and unblocked object counts, and the sums of charges and top-ups. Accounts
        /// come from a full getAllAccounts load, so compObjects is filled. An account whose objects
        /// failed to load makes the report stop at that point.
        /// </summary>
        public static void GenerateCSVWithDealersStatistics(FMWork worker, string fileName, DateTime startUTC, DateTime stopUTC)
        {
            try
            {
                if(!System.IO.File.Exists(fileName)) System.IO.File.AppendAllText(fileName, string.Format("Дата;Счет;Кол-во компаний;Объектов всего;Незаблокированных объектов;Сумма списаний;Сумма пополнений\r\n"));
                List<fmAccount> all = getAllAccounts(worker);
                int all_objs_cnt = 0;
                int all_objs_not_blocked_cnt = 0;
                double all_sum_out = 0;
                double all_sum_in = 0;
                foreach (fmAccount acc in all)
                {
                    if (acc.acc_type != fmAccountType.dealer) continue;
                    // Sums payments of this account within the inclusive period, limited to
                    // negative amounts greater than -2000.
                    string out_str = worker.SelectField("f_account_payments", "payment", string.Format("acc_id={0} and p_time>={1} and p_time<={2} and payment<0 and payment>-2000", acc.uid, worker.GetDateTime(startUTC), worker.GetDateTime(stopUTC)),fmFunctionDB.SUM,"");
                    double sum_out = 0;
                    if (!string.IsNullOrEmpty(out_str)) sum_out = NORTALIN.Web.WebStatic.StrToDbl(out_str);

                    // Sums positive payments below 7000 within the same inclusive period.
                    string in_str = worker.SelectField("f_account_payments", "payment", string.Format("acc_id={0} and p_time>={1} and p_time<={2} and payment>0 and payment<7000", acc.uid, worker.GetDateTime(startUTC), worker.GetDateTime(stopUTC)), fmFunctionDB.SUM, "");
                    double sum_in = 0;
                    if (!string.IsNullOrEmpty(in_str)) sum_in = NORTALIN.Web.WebStatic.StrToDbl(in_str);

                    string strTo = string.Format("{0};{1};{2};{3};{4};{5};{6}\r\n", startUTC.ToLocalTime().ToShortDateString(), acc.account_number, acc.compUids.Count, acc.compObjects.Count, acc.compObjects.Where(x=>x.blockTime==DateTime.MinValue).Count(), NORTALIN.Web.WebStatic.doubleToStr(sum_out,2),NORTALIN.Web.WebStatic.doubleToStr(sum_in,2));
                    System.IO.File.AppendAllText(fileName, strTo);

                    all_objs_cnt += acc.compObjects.Count;
                    // Objects count as not blocked when blockTime is still DateTime.MinValue. The
                    // same expression is used for the row value above, so the totals match the
                    // rows.
                    all_objs_not_blocked_cnt += acc.compObjects.Where(x => x.blockTime == DateTime.MinValue).Count();
                    all_sum_out += sum_out;
                    all_sum_in += sum_in;
                }
                string toData = string.Format("{0};{1};{2};{3};{4};{5};{6}\r\n", "Итого за период", "", "", all_objs_cnt, all_objs_not_blocked_cnt, NORTALIN.Web.WebStatic.doubleToStr(all_sum_out, 2), NORTALIN.Web.WebStatic.doubleToStr(all_sum_in, 2));
                System.IO.File.AppendAllText(fileName, toData);
            }
            catch (Exception ex)
            {
                worker.AddError("GenerateCSVWithDealersStatistics", ex);
            }
        }
    }
}
