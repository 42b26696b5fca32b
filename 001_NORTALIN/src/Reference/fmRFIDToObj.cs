/*
 * Maps one row of f_rfid_to_object, an RFID bound to an object from a given date, to an object,
 * and inserts, updates or deletes that row through the shared fmReferenceBase.worker, returning
 * "Ok - id:" plus Uid or the worker's error text. The static loaders join f_objects to pick up
 * object_name and pass each DataRow through Parse, which builds the instance. Filtering by company
 * is done in memory after the query, against the id list from WebStatic.getObjectsIdByCompanyId.
 * Every method except DeleteByObjectId catches exceptions, logs them with AddError and returns the
 * message, null or the list gathered so far instead of throwing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

using System.Data;
using NORTALIN.Web;

namespace NORTALIN.Reference
{
    /// <summary>
    /// Only members marked DataMember go into the data contract: Date travels only as the dt
    /// string, and NameObject is not serialized at all.
    /// </summary>
    [Serializable]
    //-----------------------------------------------
    [DataContract()]//
    //-----------------------------------------------
    public class fmRFIDToObj
    {
        [DataMember()]
        public UInt64 Uid { get; set; }
        //--------------------------------------------------
        [DataMember()]
        public UInt64 RFID { get; set; }
        //--------------------------------------------------
        [DataMember()]
        public UInt64 Object_id { get; set; }
        //--------------------------------------------------               
        public DateTime Date { get; set; }
        /// <summary>
        /// Reading formats Date with WebStatic.datePatt, and writing parses with Convert.ToDateTime
        /// under the current culture, so a round trip only works if that culture can read the
        /// pattern back.
        /// </summary>
        [DataMember()]
        public string dt
        {
            get
            {
                return Date.ToString(WebStatic.datePatt);
            }
            set
            {
                Date = Convert.ToDateTime(value);
            }
        }
        //--------------------------------------------------
        public string NameObject { get { return nameObject; } }
        /// <summary>
        /// Set only by Parse from the object_name column, so it stays empty for instances built
        /// with the constructors.
        /// </summary>
        private string nameObject = string.Empty;
        //--------------------------------------------------
        //Спецолбцы таблицы
        public static string tableName = "f_rfid_to_object";          
        //Конструкторы
        //--------------------------------------------------
        public fmRFIDToObj()
        {
        }
        //--------------------------------------------------
        public fmRFIDToObj(UInt64 rfid, UInt64 object_id, DateTime date)
        {
            // Uid is left at 0 here and gets its value from Create.
            RFID = rfid;
            Object_id = object_id;
            Date = date;
        }
        //--------------------------------------------------
        #region Методы для работы со строками таблиц в БД (добавить, удалить, обновить)
        //--------------------------------------------------
        /// <summary>
        /// Метод добавления строки в таблицу в БД
        /// </summary>
        public string Create()
        {
            try
            {
                // The date goes through worker.GetDateTime so it is written in the form the SQL
                // needs, and the returned new row id becomes Uid.
                Uid = fmReferenceBase.worker.InsertAndLastId(tableName,
                    new List<string>() { "rfid","object_id", "date" },
                    new List<string>() { RFID.ToString(),Object_id.ToString(), fmReferenceBase.worker.GetDateTime(Date)}, "");
                // A returned id of 0 counts as a failed insert, and the worker's last error text
                // is returned instead.
                if (Uid == 0)
                    return fmReferenceBase.worker.Error;

                return "Ok - id:" + Uid;
            }
            catch (Exception ex)
            {
                fmReferenceBase.worker.AddError("Create() in fmRFIDToObj.cs", ex); return ex.Message;
            }
        }
        //--------------------------------------------------
        /// <summary>
        /// Метод обновления строки в таблице в БД
        /// </summary>
        public string Update()
        {
            try
            {
                // Overwrites all three columns of the row whose uid equals Uid, so the instance
                // must have come from Create or Load first; with Uid still 0 the condition is
                // uid=0.
                int trans = fmReferenceBase.worker.UpdateWhere(tableName,
                    new List<string>() { "rfid", "object_id", "date" },
                    new List<string>() { RFID.ToString(), Object_id.ToString(), fmReferenceBase.worker.GetDateTime(Date)},
                    string.Concat("uid=", Uid));
                // -1 is the worker's failure result; any other count, including 0 rows changed, is
                // reported as Ok.
                if (trans == -1)
                    return fmReferenceBase.worker.Error;

                return "Ok - id:" + Uid;
            }
            catch (Exception ex)
            {
                fmReferenceBase.worker.AddError("Update() in fmRFIDToObj.cs", ex); return ex.Message;
            }
        }
        //--------------------------------------------------
        /// <summary>
        ///  Метод удаления строки в таблице в БД
        /// </summary>
        public string Delete()
        {
            try
            {
                // Removes only the row with this Uid; as in Update, only -1 is treated as an
                // error.
                int trans = fmReferenceBase.worker.Delete(tableName, string.Concat("uid=", Uid));
                if (trans == -1)
                    return fmReferenceBase.worker.Error;

                return "Ok - id:" + Uid;
            }
            catch (Exception ex)
            {
                fmReferenceBase.worker.AddError("Delete() in fmRFIDToObj.cs", ex); return ex.Message;
            }
        }
        #endregion
        #region Статические методы
        //--------------------------------------------------        
        /// <summary>
        /// Парсинг в объект из строки таблицы в БД
        /// </summary>
        /// <param name="row">Объект DataRow</param>
        /// <returns></returns>
        public static fmRFIDToObj Parse(DataRow row)
        {
            try
            {
                fmRFIDToObj tro = new fmRFIDToObj();
                // A null row gives an empty instance with all ids 0, not null; null is returned
                // only when reading a column throws.
                if (row == null)
                    return tro;
                tro.Uid = Convert.ToUInt64(row["uid"]);
                tro.RFID = Convert.ToUInt64(row["rfid"]);
                tro.Object_id = Convert.ToUInt64(row["object_id"]);
                tro.Date = DateTime.Parse(row["date"].ToString());
                // Needs the object_name column, so the row must come from the join with f_objects;
                // a plain f_rfid_to_object row throws here and Parse returns null.
                tro.nameObject = row["object_name"].ToString();
                return tro;
            }
            catch (Exception ex)
            {
                fmReferenceBase.worker.AddError("Parse() in fmRFIDToObj.cs", ex);
                return null;
            }
        }
        //--------------------------------------------------
        /// <summary>
        ///  Загрузка объекта из таблицы по идентификатору
        /// </summary>
        public static fmRFIDToObj Load(UInt64 uid)
        {
            try
            {
                // Inner join on object_id, so a binding whose object has no f_objects row is not
                // found.
                DataRow row = fmReferenceBase.worker.SelectRow
                    (new List<string>() { tableName+" as tro", "f_objects as o" }
                    , new List<string>() { "tro.*", "object_name" }, 
                    "o.object_id=tro.object_id and tro.uid="+uid, "");
                return Parse(row);
            }
            catch (Exception ex)
            {
                fmReferenceBase.worker.AddError("Load() in fmRFIDToObj.cs", ex);
                return null;
            }
        }
        //--------------------------------------------------
        /// <summary>
        /// Удаление из таблицы всех записей по идентификатору объекта
        /// </summary>
        /// <param name="object_id"></param>
        /// <param name="transId">Идентификатор транзакции</param>
        public static int DeleteByObjectId(FMWork worker, UInt64 object_id, string transId = "")
        {
            // Uses the caller's worker and transId so the delete can run inside the caller's
            // transaction; there is no try/catch, so exceptions reach the caller.
            int r = worker.Delete(fmRFIDToObj.tableName, "object_id=" + object_id, transId);
            // Any result above -1, even 0 rows deleted, still stamps the object's last change.
            if (r > -1)
                WebStatic.setObjectLastChange(worker, object_id, transId);
            return r;
        }

        /// <summary>
        /// Загрузка объекта из таблицы по driver rfid, записи поздние либо равные дате периода
        /// </summary>
        public static fmRFIDToObj LoadByDriverRFIDAndPeriod(FMWork worker, string rfid, DateTime endPeriod)
        {
            try
            {
                // Finds bindings of this RFID dated on or before endPeriod, sorted by date, and
                // takes the first row; the rfid string is placed into the condition as given.
                DataTable dt = fmReferenceBase.worker.SelectTable
                    (new List<string>() { tableName + " as tro", "f_objects as o" }
                    , new List<string>() { "tro.*", "object_name" }, 
                    $"o.object_id=tro.object_id and tro.date<={worker.GetDateTime(endPeriod)} and tro.rfid={rfid}", "date", false, false);
                // With no matching rows Parse gets null, so the caller receives an empty instance
                // with Uid 0, not null.
                return Parse(dt != null && dt.Rows.Count > 0 ? dt.Rows[0] : null);
            }
            catch (Exception ex)
            {
                fmReferenceBase.worker.AddError("Load() in fmRFIDToObj.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Загрузка спиcка запиcей по компании из таблицы по driver rfid, записи поздние либо равные дате периода
        /// </summary>
        public static List<fmRFIDToObj> LoadByPeriodInCompany(FMWork worker, DateTime endPeriod, ulong companyId)
        {
            List<fmRFIDToObj> ans = new List<fmRFIDToObj>();
            try
            {
                // Loads bindings of all companies up to endPeriod, sorted by date; the company
                // filter and the one-per-RFID rule are applied below.
                DataTable dt = fmReferenceBase.worker.SelectTable
                    (new List<string>() { tableName + " as tro", "f_objects as o" }
                    , new List<string>() { "tro.*", "object_name" }, 
                    $"o.object_id=tro.object_id and tro.date<={worker.GetDateTime(endPeriod)}", 
                    "date", false, true);
                // Ids of the company's objects; a row is kept only if its Object_id is in this
                // list.
                List<UInt64> objects = WebStatic.getObjectsIdByCompanyId(worker, companyId);
                // RFIDs already taken, as strings, so each RFID appears at most once in the
                // answer, taken from the first qualifying row in sort order.
                HashSet<string> objHashset = new HashSet<string>();
                foreach (DataRow row in dt.Rows)
                {
                    fmRFIDToObj obj = Parse(row);
                    if (obj != null)
                    {
                        if (objHashset.Contains(obj.RFID.ToString()))
                        {
                            continue;
                        }
                        // The RFID is recorded only after this check passes, so a row for another
                        // company does not block a later row of the same RFID. Example: rows (RFID
                        // 5, foreign object) then (RFID 5, company object) give the second row.
                        if (!objects.Contains(obj.Object_id))
                        {
                            continue;
                        }
                        ans.Add(obj);
                        objHashset.Add(obj.RFID.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, and the list collected up to that point is still
                // returned.
                fmReferenceBase.worker.AddError("LoadByPeriod() in fmRFIDToObj.cs", ex);
            }
            return ans;
        }

        /// <summary>
        /// Метод получения списка соответствий по переданным параметрам
        /// </summary>
        /// <param name="date_from">Дата с которой получать</param>
        /// <param name="date_to">Дата по которую получать</param>
        /// <param name="objects">Список id объектов, для которых получать информацию</param>
        /// <param name="rfid">Часть строки с значении rfid</param>
        public static List<fmRFIDToObj> GetListByParams(FMWork worker, DateTime date_from, DateTime date_to,
            List<UInt64> objects, string rfid, UInt64 current_company)
        {
            try
            {
                List<fmRFIDToObj> ret = new List<fmRFIDToObj>();

                //флаги - что использовать а что нет при формирования строки from SQL-запроса
                string strWHERE = "o.object_id=tro.object_id";
                bool pr = false;
                bool ob = false;
                bool rf = false;

                // The period is used only when both dates are set; with either left at
                // default(DateTime) no date condition is added.
                if (date_from != default(DateTime) && date_to != default(DateTime))
                    pr = true;

                // Ids go into the SQL only for 1 to 150 objects; a longer list is checked only in
                // memory further down.
                if (objects != null && objects.Count > 0)
                    if (objects.Count <= 150)
                        ob = true;

                // The rfid text is never put into the SQL; it is matched in memory as a substring.
                if (!string.IsNullOrEmpty(rfid))
                    rf = true;

                // Adds the connector after the join condition only when at least one more
                // condition follows.
                if (pr || ob)
                    strWHERE += " and ";

                if (pr)
                {
                    strWHERE += "date>=" + worker.GetDateTime(date_from) + " and date<=" + worker.GetDateTime(date_to);
                    if (ob)
                        strWHERE += " and ";
                }

                if (ob)
                {
                    strWHERE += "(";
                    for (int i = 0; i < objects.Count; i++)
                        strWHERE += "o.object_id=" + objects[i] + " or ";

                    // Example for objects [3, 7]: "(o.object_id=3 or o.object_id=7 or " loses its
                    // last four characters " or " and then gets ")".
                    strWHERE = strWHERE.Remove(strWHERE.Length - 4); //удаляем последние четыре символа ' or '
                    strWHERE += ")";
                }

                DataTable dt = worker.SelectTable
                   (
                   new List<string>() { tableName + " as tro", "f_objects as o" },
                   new List<string>() { "tro.*", "o.object_name" }, strWHERE, false);

                if (dt != null && dt.Rows.Count > 0)
                {
                    // Rows are kept only for objects of current_company, whatever the object list
                    // passed in.
                    List<UInt64> l = WebStatic.getObjectsIdByCompanyId(worker, current_company);

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmRFIDToObj obj = Parse(dt.Rows[i]);
                        if (!l.Contains(obj.Object_id))
                            continue;

                        //продолжаем проверку
                        if (objects != null && objects.Count > 0)
                            if (!objects.Contains(obj.Object_id))
                                continue;

                        // Matches on the decimal text of the RFID, so "12" matches 41230.
                        string tempRFID = obj.RFID.ToString();
                        if (rf && !tempRFID.Contains(rfid))
                            continue;

                        ret.Add(obj);
                    }
                }

                // An empty list means nothing matched; null is returned only after an exception.
                return ret;
            }
            catch (Exception ex)
            {
                worker.AddError("GetListByParams() in fmRFIDToObj.cs", ex);
                return null;
            }
        }

        #endregion
    }
}
