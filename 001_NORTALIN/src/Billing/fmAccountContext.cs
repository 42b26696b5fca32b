/*
 * Holds billing records for an account: the objects tied to it with their block state, block and
 * unblock events, and balance operations. Static counters over fmAccountObject lists split objects
 * by the isFort flag and by a 23.9-hour window, measured from blockTime against a UTC time the
 * caller supplies. The two parseTable methods turn DataTable rows into blockedObjectInfo and
 * fmAccountPayment lists. They look up object names, account numbers and user logins through
 * WebStatic, caching each distinct id within one call. Both return null when the table is null or
 * when any row fails to convert, and log the exception through the worker.
 */
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Data;

namespace NORTALIN.Billing
{
    /// <summary>
    /// Список объектов привязанных к номеру
    /// </summary>
    public class fmAccountObject
    {
        /// <summary>
        /// Посчитать количество шкафов
        /// </summary>
        static public int getFortCount(List<fmAccountObject> allObjects, bool needBlocked, DateTime currUTCTime)
        {
            int result = 0;
            foreach (var v in allObjects)
            {
                // Non-fort objects are skipped entirely, whatever their block state.
                if (!v.isFort) continue;
                // With needBlocked true the block check is bypassed and every fort counts.
                if (!needBlocked)
                {
                    // DateTime.MinValue marks an object that was never blocked, and such an object
                    // is always counted.
                    if (v.blockTime != DateTime.MinValue)
                    {
                        // Example: blockTime 10:00 and currUTCTime 10:00 the next day give 24 h >
                        // 23.9, so the object is skipped; at 20:00 the same day (10 h) it is still
                        // counted.
                        if ((currUTCTime - v.blockTime).TotalHours > 23.9) continue;
                    }
                }
                result++;
            }
            return result;
        }
        /// <summary>
        /// Посчитать количество заблокированных объектов
        /// </summary>
        static public int getBlockedCount(List<fmAccountObject> allObjects, DateTime currUTCTime)
        {
            int result = 0;
            foreach (fmAccountObject v in allObjects)
            {
                // Counts objects of both kinds whose blockTime is set and more than 23.9 hours
                // old. In the 10:00 example the object counts at 24 h but not at 10 h. isBlocked
                // answers true only on the other side of this window.
                if (v.blockTime != DateTime.MinValue)
                {
                    if ((currUTCTime - v.blockTime).TotalHours > 23.9) result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Mirrors getFortCount for objects with isFort false and applies the same 23.9-hour
        /// exclusion when needBlocked is false. For the same inputs the two counts add up to all
        /// objects that pass the block filter.
        /// </summary>
        static public int getNotFortCount(List<fmAccountObject> allObjects, bool needBlocked, DateTime currUTCTime)
        {
            int result = 0;
            foreach (var v in allObjects)
            {
                if (v.isFort) continue;
                if (!needBlocked)
                {
                    if (v.blockTime != DateTime.MinValue)
                    {
                        if ((currUTCTime - v.blockTime).TotalHours > 23.9) continue;
                    }
                }
                result++;
            }
            return result;
        }
        /// <summary>
        /// Получить список UID объектов
        /// </summary>
        static public List<ulong> getObjectUids(List<fmAccountObject> objects)
        {
            // Keeps the input order and any duplicates; an empty input gives an empty list.
            var result = new List<ulong>();
            foreach (var v in objects)
            {
                result.Add(v.uid);
            }
            return result;
        }

        /// <summary>
        /// uid шкафа
        /// </summary>
        public ulong uid;
        /// <summary>
        /// Это шкаф
        /// </summary>
        public bool isFort = true;
        /// <summary>
        /// Время отключения
        /// </summary>
        public DateTime blockTime = DateTime.MinValue;
        public ulong comp_uid = 0;


        public fmAccountObject()
        {
        }

        /// <summary>
        /// Returns true only within the first 23.9 hours after blockTime; an unset blockTime
        /// (MinValue) or an older one gives false. A blockTime later than currUTCTime makes the
        /// span negative, so the result is true.
        /// </summary>
        public bool isBlocked(DateTime currUTCTime)
        {
            if (blockTime != DateTime.MinValue)
            {
                if ((currUTCTime - blockTime).TotalHours > 23.9) return false;
                else return true;
            }
            else return false;
        }

    }
    /// <summary>
    /// Информация об отключениях/подключениях объектов
    /// </summary>
    public class blockedObjectInfo
    {
        /// <summary>
        /// UID блокировки
        /// </summary>
        private ulong id = 0;

        /// <summary>
        /// UID объекта
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        private ulong obj_id = 0;

        /// <summary>
        /// UID аккаунта, привязанного к объекту
        /// </summary>
        private ulong acc_id = 0;

        /// <summary>
        /// Название объекта
        /// </summary>
        private string objname = "";

        /// <summary>
        /// Номер лицевого счет
        /// </summary>
        private string accountNum = "";

        /// <summary>
        /// Время действия
        /// </summary>
        private DateTime time;

        /// <summary>
        /// Логин пользователя
        /// </summary>
        private string user = "";

        /// <summary>
        /// Описание блокировки
        /// </summary>
        private string descrip = "";

        /// <summary>
        /// Действие 0 - подключается объект / 1 - отключается объекта / При выводе - отрицательное - закрыт аккаунт /  положительное - открыт аккаун
        /// </summary>
        private int action = 1;
        /// <summary>
        /// UID пользователя
        /// </summary>
        private ulong userId = 0;

        /// <summary>
        /// UID блокировки
        /// </summary>
        public ulong Uid { get => id; set => id = value; }

        /// <summary>
        /// UID объекта
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ulong ObjUid { get => obj_id; set => obj_id = value; }

        /// <summary>
        /// UID аккаунта
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ulong AccountUid { get => acc_id; set => acc_id = value; }
        /// <summary>
        /// Имя объекта
        /// </summary>
        public string ObjName { get => objname; set => objname = value; }
        /// <summary>
        /// Номер лицевого счета
        /// </summary>
        public string AccountNumber { get => accountNum; set => accountNum = value; }
        /// <summary>
        /// Время блокировки
        /// </summary>
        public DateTime Time { get => time; set => time = value; }
        /// <summary>
        /// Логин пользователя
        /// </summary>
        public string User { get => user; set => user = value; }
        /// <summary>
        /// Описание блокировки подключения
        /// </summary>
        public string Description { get => descrip; set => descrip = value; }
        /// <summary>
        /// Действие 0 - подключается объект / 1 - отключается объекта / При выводе - отрицательное - закрыт аккаунт /  положительное - открыт аккаун
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int Action { get => action; set => action = value; }
        /// <summary>
        /// UID пользователя
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ulong UserId { get => userId; set => userId = value; }

        /// <summary>
        /// Builds block events for one account from rows with columns oid, blocked, descr, b_time,
        /// id and us_id. Only rows whose oid is in uids are kept. Every kept record gets acc_uid as
        /// its account, so the account number is looked up at most once per call.
        /// </summary>
        static internal List<blockedObjectInfo> parseTable(FMWork worker, DataTable dt, ulong acc_uid, List<ulong> uids)
        {
            // A null table returns null, while a table with no rows returns an empty list; callers
            // must handle both.
            if (dt == null) return null;

            var result = new List<blockedObjectInfo>();
            try
            {
                // The caches are keyed by boxed ulong and live for this call only, so names are
                // fetched again on the next call.
                var usernames = new System.Collections.Hashtable();
                var accounts = new System.Collections.Hashtable();
                var objnames = new System.Collections.Hashtable();
                foreach (DataRow dr in dt.Rows)
                {
                    var objId = Convert.ToUInt64(dr["oid"]);
                    // A null uids list throws here and lands in the catch, so the method returns
                    // null.
                    if (!uids.Contains(objId)) continue;
                    var v = new blockedObjectInfo();

                    // The raw blocked value is stored as it is; per the Action doc, 0 means
                    // connect and 1 means disconnect.
                    v.Action = Convert.ToInt32(dr["blocked"]);
                    v.Description = dr["descr"].ToString();
                    v.ObjUid = objId;
                    if (!objnames.ContainsKey(v.ObjUid))
                    {
                        v.ObjName = WebStatic.getObjectName(worker, v.ObjUid);
                        objnames[v.ObjUid] = v.ObjName;
                    }
                    else v.ObjName = objnames[v.ObjUid].ToString();
                    v.Time = Convert.ToDateTime(dr["b_time"]);
                    v.Uid = Convert.ToUInt64(dr["id"]);
                    v.AccountUid = acc_uid;

                    // An acc_uid of 0 leaves AccountNumber at its empty-string default and skips
                    // the lookup.
                    if (v.AccountUid != 0)
                    {
                        if (!accounts.ContainsKey(v.AccountUid))
                        {
                            v.AccountNumber = WebStatic.getAccountNumber(worker, v.AccountUid);
                            accounts[v.AccountUid] = v.AccountNumber;
                        }
                        else v.AccountNumber = accounts[v.AccountUid].ToString();
                    }
                    v.UserId = Convert.ToUInt64(dr["us_id"]);
                    // A user id of 0 likewise leaves User empty, and no lookup is made.
                    if (v.UserId != 0)
                    {
                        if (!usernames.ContainsKey(v.UserId))
                        {
                            v.User = WebStatic.getUserName(worker, v.UserId);
                            usernames[v.UserId] = v.User;
                        }
                        else v.User = usernames[v.UserId].ToString();
                    }
                    result.Add(v);
                }
            }
            catch (Exception ex)
            {
                // Any conversion failure, such as DBNull or a missing column, discards the rows
                // already parsed.
                worker.AddError("parseTable in blockedObjectInfo", ex);
                // The whole result becomes null rather than a partial list.
                result = null;
            }
            return result;
        }
    }


    /// <summary>
    /// Операции пополнения / списания по лицевому счету
    /// </summary>
    public class fmAccountPayment
    {
        /// <summary>
        /// UID операции списания / пополнения
        /// </summary>
        private ulong id = 0;

        /// <summary>
        /// UID аккаунта
        /// </summary>
        private ulong acc_id = 0;

        /// <summary>
        /// Номер лицевого счета
        /// </summary>
        private string accountNum = "";

        /// <summary>
        /// Баланс до операции
        /// </summary>
        private double balanceBefore = 0;

        /// <summary>
        /// Сумма списания или пополнения
        /// </summary>
        private double payment = 0;

        /// <summary>
        /// Время действия
        /// </summary>
        private DateTime time;
        /// <summary>
        /// UID пользователя
        /// </summary>
        private ulong userId = 0;

        /// <summary>
        /// Логин пользователя
        /// </summary>
        private string user = "";

        /// <summary>
        /// Описание операции
        /// </summary>
        private string descrip = "";

        /// <summary>
        /// Дополнительная информация для расчета списания fort_count!notfort_count!total!fort_cost!notfort_cost
        /// </summary>
        private string dopInfo = "";

        /// <summary>
        /// UID операции списания / пополнения
        /// </summary>
        public ulong Uid { get => id; set => id = value; }
        /// <summary>
        /// UID аккаунта
        /// </summary>

        public ulong AccountUid { get => acc_id; set => acc_id = value; }
        /// <summary>
        /// Номер лицевого счета
        /// </summary>
        public string AccountNumber { get => accountNum; set => accountNum = value; }
        /// <summary>
        /// Баланс до
        /// </summary>
        public double BalanceBefore { get => balanceBefore; set => balanceBefore = value; }
        /// <summary>
        /// Сумма списания или пополнения
        /// </summary>
        public double Payment { get => payment; set => payment = value; }
        /// <summary>
        /// Время операции
        /// </summary>
        public DateTime Time { get => time; set => time = value; }
        /// <summary>
        /// UID пользователя
        /// </summary>
        public ulong UserId { get => userId; set => userId = value; }
        /// <summary>
        /// Логин пользователя
        /// </summary>
        public string User { get => user; set => user = value; }
        /// <summary>
        /// Описание операции пополения / списания
        /// </summary>
        public string Description { get => descrip; set => descrip = value; }
        /// <summary>
        /// Дополнительная информация для расчета списания fort_count!notfort_count!total!fort_cost!notfort_cost
        /// </summary>
        public string DopInfo { get => dopInfo; set => dopInfo = value; }

        /// <summary>
        /// Reads rows with columns blnc_before, description, payment, p_time, uid, acc_id and
        /// user_id; charge rows also need fort_cost, notfort_cost, fort, notfort, sms_cost and
        /// sms_count. Unlike the block parser, each row carries its own account id, so the account
        /// cache can hold several entries.
        /// </summary>
        static internal List<fmAccountPayment> parseTable(FMWork worker, DataTable dt)
        {
            if (dt == null) return null;

            var result = new List<fmAccountPayment>();
            try
            {
                var usernames = new System.Collections.Hashtable();
                var accounts = new System.Collections.Hashtable();
                foreach (DataRow dr in dt.Rows)
                {
                    var v = new fmAccountPayment();

                    v.BalanceBefore = Convert.ToDouble(dr["blnc_before"]);
                    v.Description = dr["description"].ToString();
                    // Payment is rounded to 2 decimals before the sign test, so 0.004 becomes 0
                    // and takes the charge branch.
                    v.Payment = Math.Round(Convert.ToDouble(dr["payment"]), 2);
                    // Zero and negative amounts count as charges, and only these get DopInfo; for
                    // top-ups DopInfo stays empty.
                    if (v.Payment <= 0)
                    {
                        double fmcost = Convert.ToDouble(dr["fort_cost"]);
                        double nfmcost = Convert.ToDouble(dr["notfort_cost"]);
                        double fortCount = Convert.ToDouble(dr["fort"]);
                        double nfortCount = Convert.ToDouble(dr["notfort"]);
                        // Monthly prices become daily ones using the day count of the current UTC
                        // month, not of the row's p_time. Example: fort_cost 300 in a 30-day month
                        // gives 10 per day.
                        double fmcostday = fmcost / DateTime.DaysInMonth(DateTime.UtcNow.Year, DateTime.UtcNow.Month);
                        double nfmcostday = nfmcost / DateTime.DaysInMonth(DateTime.UtcNow.Year, DateTime.UtcNow.Month);

                        try
                        {
                            // When bal_type is 2, the stored prices are used directly as per-day
                            // amounts. A missing or non-numeric bal_type is swallowed by the empty
                            // catch, which keeps the monthly split.
                            if (Convert.ToInt32(dr["bal_type"]) == 2)
                            {
                                fmcostday = fmcost;
                                nfmcostday = nfmcost;
                            }
                        }
                        catch { }
                        double besmcost = Convert.ToDouble(dr["sms_cost"]);
                        double besmcount = Convert.ToDouble(dr["sms_count"]);
                        // The layout is fort_count!notfort_count!total!fort_cost!notfort_cost.
                        // Example: 3 forts at 10 a day plus 2 others at 5 a day give a total of
                        // 40, written "40" by the 0.## format, while 12.345 would be written
                        // "12.35". The counts and prices are written from the raw row values, not
                        // the converted doubles.
                        v.DopInfo = string.Format("{0}!{1}!{2}!{3}!{4}", dr["fort"], dr["notfort"], (fmcostday * fortCount + nfmcostday * nfortCount).ToString("0.##"), fmcost, nfmcost);
                    }

                    v.Time = Convert.ToDateTime(dr["p_time"]);
                    v.Uid = Convert.ToUInt64(dr["uid"]);
                    v.AccountUid = Convert.ToUInt64(dr["acc_id"]);

                    // Account numbers are cached per acc_id for this call; an acc_id of 0 leaves
                    // AccountNumber empty.
                    if (v.AccountUid != 0)
                    {
                        if (!accounts.ContainsKey(v.AccountUid))
                        {
                            v.AccountNumber = WebStatic.getAccountNumber(worker, v.AccountUid);
                            accounts[v.AccountUid] = v.AccountNumber;
                        }
                        else v.AccountNumber = accounts[v.AccountUid].ToString();
                    }
                    v.UserId = Convert.ToUInt64(dr["user_id"]);
                    // A user id of 0 leaves User empty; other ids are resolved once each and then
                    // taken from the cache.
                    if (v.UserId != 0)
                    {
                        if (!usernames.ContainsKey(v.UserId))
                        {
                            v.User = WebStatic.getUserName(worker, v.UserId);
                            usernames[v.UserId] = v.User;
                        }
                        else v.User = usernames[v.UserId].ToString();
                    }
                    result.Add(v);
                }
            }
            catch (Exception ex)
            {
                // As in the block parser, a single bad row turns the whole result into null after
                // the error is logged.
                worker.AddError("parseTable in fmAccountPayment", ex);
                result = null;
            }
            return result;
        }
    }
}
