using NORTALIN.Base;
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace NORTALIN.Reference
{
    /// <summary>
    /// Водители
    /// </summary>
    [Serializable()]
    public class fmDriver : fmReference
    {
        /// <summary>
        /// Таблица, в которой хранятся эти обьекты
        /// </summary>
        protected static string tableName { get { return "f_drivers"; } }
        /// <summary>
        /// поля из таблицы для обновления
        /// </summary>
        protected static List<string> tableFields
        { get { return new List<string>{ "name", "company_id" , "birthday" , "rfid" , "tel_number" , "tel_number_other" ,
                "passport" , "address" , "position" , "brigade" , "empl_code" , "driver_license" , "grade" , "category" }; } }
        /// <summary>
        /// Значения полей для обновления
        /// </summary>
        protected override List<string> tableValues
        { get { return new List<string> {
            Name ,Company_id.ToString() ,Birthday!=default(DateTime) ? worker.GetDateTime(Birthday) : "null" , RFID ,Tel_number ,Tel_number_other ,
                Passport ,Address ,Position ,Brigade ,Employee_code ,Driver_license ,Grade ,Category
        }; } }
        /// <summary>
        /// Название идентификационного поля в таблице
        /// </summary>
        protected static string id_name { get { return "driver_id"; } }
        protected static string fileName { get { return "fmDriver.cs"; } }
        protected static string nameRef { get { return "Driver"; } }
        protected static fmLogAction logActionCreate { get { return fmLogAction.DriverCreate; } }
        protected static fmLogAction logActionChange { get { return fmLogAction.DriverChange; } }
        protected static fmLogAction logActionDelete { get { return fmLogAction.DriverDelete; } }

        /// <summary>
        /// Дата рождения
        /// </summary>
        public DateTime Birthday { get; set; }

        /// <summary>
        /// uid карты доступа
        /// </summary>
        public string RFID { get; set; }

        /// <summary>
        /// Номер телефона
        /// </summary>
        public string Tel_number { get; set; }

        /// <summary>
        /// Дополнительный  номер телефона
        /// </summary>
        public string Tel_number_other { get; set; }

        /// <summary>
        /// Номер паспорта
        /// </summary>
        public string Passport { get; set; }

        /// <summary>
        /// Адрес
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Должность
        /// </summary>
        public string Position { get; set; }

        /// <summary>
        /// Бригада
        /// </summary>
        public string Brigade { get; set; }

        /// <summary>
        /// Табельный номер
        /// </summary>
        public string Employee_code { get; set; }

        /// <summary>
        /// Номер водительского удостоверения
        /// </summary>
        public string Driver_license { get; set; }

        /// <summary>
        /// Категория удостоверения
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Класс
        /// </summary>
        public string Grade { get; set; }
        /// <summary>
        /// Strings start empty so that getFields and tableValues never concatenate null.
        /// </summary>
        public fmDriver()
        {
            RFID = String.Empty;
            Tel_number = String.Empty;
            Tel_number_other = String.Empty;
            Passport = String.Empty;
            Address = String.Empty;
            Position = String.Empty;
            Brigade = String.Empty;
            Employee_code = String.Empty;
            Driver_license = String.Empty;
            Grade = String.Empty;
            Category = String.Empty;
        }
        public fmDriver(ulong driver_id)
        {
            RFID = String.Empty;
            Tel_number = String.Empty;
            Tel_number_other = String.Empty;
            Passport = String.Empty;
            Address = String.Empty;
            Position = String.Empty;
            Brigade = String.Empty;
            Employee_code = String.Empty;
            Driver_license = String.Empty;
            Grade = String.Empty;
            Category = String.Empty;
            Load(driver_id);
        }

        /// <summary>
        /// Сравнение двух элементов
        /// </summary>
        /// <returns>0 - идентичны</returns>
        protected override int methodForCompare(fmReference ob1, fmReference ob2)
        {
            return 0;
        }
        /// <summary>
        /// Ключевые атрибуты объекта, в строку
        /// </summary>
        public override string getFields() //forLog
        {
            // Log text. An unset Birthday prints as DateTime's default date.
            return "driver_id=" + Uid + ", name=" + Name + ", company_id=" + Company_id.ToString() +
                ", birthday=" + Birthday.Date.ToString() + ", rfid=" + RFID +
                ", tel_number=" + Tel_number + ", tel_number_other=" + Tel_number_other + ", passport=" + Passport +
                ", address=" + Address + ", position=" + Position + ", brigade=" + Brigade + ", empl_code=" + Employee_code +
                ", driver_license=" + Driver_license + ", grade=" + Grade + ", category=" + Category;
        }

        /// <summary>
        /// Заполняет поля обьекта из строки таблицы
        /// </summary>
        /// <param name="row">Строка из таблицы</param>
        /// <returns>Ok - успешно</returns>
        public override string Parse(DataRow row)
        {
            copyParameters(row);
            // A NULL or empty birthday leaves Birthday as it was. The text is parsed with the
            // current culture.
            if (!Convert.IsDBNull(row["birthday"]) && !string.IsNullOrEmpty(row["birthday"].ToString()))
                Birthday = DateTime.Parse(row["birthday"].ToString());
            RFID = row["rfid"].ToString();
            Tel_number = row["tel_number"].ToString();
            Tel_number_other = row["tel_number_other"].ToString();
            Passport = row["passport"].ToString();
            Address = row["address"].ToString();
            Position = row["position"].ToString();
            Brigade = row["brigade"].ToString();
            Employee_code = row["empl_code"].ToString();
            Driver_license = row["driver_license"].ToString();
            Grade = row["grade"].ToString();
            Category = row["category"].ToString();
            return "Ok";
        }

        /// <summary>
        /// Загрузить водителей по их UID
        /// </summary>
        /// <param name="worker">Поток БД</param>
        /// <param name="uids">Массив UID водителей</param>
        public static new List<fmDriver> LoadByIds(FMWork worker, List<ulong> uids)
        {
            List<fmDriver> rets = new List<fmDriver>();
            // An empty list returns without a query, which also avoids an invalid "in()" clause.
            if (uids.Count == 0) return rets;
            // Under 50 ids an IN list is used. Otherwise the whole table is loaded and filtered in
            // memory, with a linear Contains for each row.
            if (uids.Count < 50)
            {
                DataTable tbls = worker.SelectTable(tableName, "driver_id in(" + String.Join(",", uids) + ")", false, "");
                foreach (DataRow row in tbls.Rows)
                {
                    fmDriver dr = new fmDriver();
                    if (dr.Parse(row) != "Ok") continue;
                    rets.Add(dr);
                }
            }
            else
            {
                DataTable tbls = worker.SelectTable(tableName, false, "");
                foreach (DataRow row in tbls.Rows)
                {
                    if (!uids.Contains(Convert.ToUInt64(row[id_name]))) continue;
                    fmDriver dr = new fmDriver();
                    if (dr.Parse(row) != "Ok") continue;
                    rets.Add(dr);
                }
            }
            return rets;
        }

        /// <summary>
        /// Проверяет, что RFID состоит только из цифр (допустим знак минус)
        /// </summary>
        private static bool isNumericRfid(string value)
        {
            // RFID is placed unquoted into SQL conditions, so only digits with an optional leading
            // minus pass. "-123" passes; "-", "" and "12a" do not.
            if (string.IsNullOrEmpty(value)) return false;
            string digits = value.StartsWith("-") ? value.Substring(1) : value;
            return digits.Length > 0 && digits.All(c => c >= '0' && c <= '9');
        }

        /// <summary>
        /// Получить фамилию водителя по RFID
        /// </summary>
        /// <param name="worker">Подключение к БД</param>
        /// <param name="rfid">RFID карты доступа водителя</param>
        /// <param name="company_id"> Id Компании</param>
        /// <returns>Фамилия - успешно, RFID - не успешно</returns>
        public static string getNameByRFID(FMWork worker, string rfid, UInt64 company_id, bool onlyRealFIO = false)
        {
            // Result when nothing is found or the RFID is rejected: the RFID itself, or "" when
            // onlyRealFIO is set.
            string rd = rfid; //возвратим так при ошибке или если нет такой записи
            if (onlyRealFIO) rd = "";
            // A non-numeric RFID returns before any query is made.
            if (!isNumericRfid(rfid)) return rd;
            try
            {
                string r = worker.SelectField(tableName, "name", "rfid=" + rfid + " and company_id=" + company_id, "");
                if (!string.IsNullOrEmpty(r)) rd = r;
            }
            catch (Exception exc)
            {
                worker.AddError("getNameByRFID in Driver.cs", exc);
            }
            return rd;
        }

        /// <summary>
        /// Получить фамилию водителя по ID
        /// </summary>
        /// <param name="worker">Подключение к БД</param>
        /// <param name="id">ID водителя</param>
        /// <returns>Фамилия - успешно, "" - не успешно</returns>
        public static string getNameByID(FMWork worker, UInt64 id)
        {
            // Returns "" when the driver is not found or the query fails.
            string rd = "";
            try
            {
                string r = worker.SelectField(tableName, "name", "driver_id=" + id, "");
                if (!string.IsNullOrEmpty(r)) rd = r;
            }
            catch (Exception exc)
            {
                worker.AddError("getNameByID in Driver.cs", exc);
            }
            return rd;
        }

        /// <summary>
        /// Проверить параметры и разместить среди них уник.индекс
        /// </summary>
        /// <param name="lang">Язык пользователя для вывода правильной ошибки</param>
        /// <param name="companyId">Id Компании</param>
        /// <returns>null - успешно, !=null - строка с ошибкой</returns>
        protected override string ExtensionCkeck(string lang, UInt64 companyId)
        {
            // An empty or non-numeric RFID skips the uniqueness check, so such values are never
            // tested for duplicates.
            string ret = null;
            if (!isNumericRfid(RFID)) return ret;
            // Counts other drivers (driver_id<>Uid) of the same company that already hold this
            // RFID.
            string test = worker.SelectField("f_drivers", "driver_id", "rfid=" + RFID + " and driver_id<>" + Uid + " and company_id=" + companyId, fmFunctionDB.COUNT);
            if (Convert.ToInt32(test) > 0)
            {
                // The log entry is written in English, while the returned message uses the user's
                // language.
                worker.Add("Creating a " + nameRef, WebStatic.lang.translate("ErrorDriverRfid", "en-us"), getFields());
                ret = WebStatic.lang.translate("ErrorDriverRfid", lang);
            }
            return ret;
        }

        /// <summary>
        /// Дополнительные операции при удалении элемента
        /// </summary>
        /// <param name="transId">Id транзакции</param>
        /// <returns>null - успешно, string - ошибка</returns>
        protected override string additionalDelete(string transId = "")
        {
            //из заданий убираем привязку
            worker.UpdateWhere("f_tasks", "driver_id", null, "driver_id=" + Uid, transId);
            //удаляем привязку к машинам
            worker.Delete("f_driver_obj", "driver_id=" + Uid, transId);
            // Task links are set to null and driver-object links are deleted, both inside transId.
            // A null result means success.
            return null;
        }

        /// <summary>
        /// Возвращает список заданий, которые связаны с этим обьектом
        /// </summary>
        public List<UInt64> getRefToTask()
        {
            List<UInt64> lst = new List<ulong>();
            List<string> ls = worker.SelectList("f_tasks", "task_id", "driver_id=" + Uid, true, "");
            for (int i = 0; i < ls.Count; i++)
                lst.Add(Convert.ToUInt64(ls[i]));
            return lst;
        }

        /// <summary>
        /// Получить водителя по БД - на определенный момент времени
        /// </summary>
        /// <param name="worker">подключение к БД</param>
        /// <param name="obj">Объект, для которого надо найти водителя</param>
        /// <param name="start">Дата-время</param>
        /// <param name="stop">Окончание периода, для которого используются данные</param>
        /// <param name="last_unknown_rfid">Если не нашли водителя, то последний его RFID</param>
        public static fmDriver getDriverOnDate(FMWork worker, FObject obj, DateTime start, DateTime stop, out string last_unknown_rfid)
        {
            // Search order: RFID sensor readings from newest to oldest, then the f_driver_obj
            // assignment. A driver from another company is rejected. Any exception gives null.
            fmDriver ret = null;
            UInt64 driver = 0;
            last_unknown_rfid = "";
            try
            {
                List<Sensors.Fsensor> sensors = obj.reports_manager.getSensorList4Report("rfid");
                UInt64 c_id = 0;
                List<string> lstCompDriv = new List<string>();
                if (sensors.Count > 0)
                {
                    //берем только свои RFID для объекта
                    c_id = obj.CompanyId;
                    // Only RFIDs of the object's own company count as drivers. Others are treated
                    // as unknown cards.
                    lstCompDriv = worker.SelectList(tableName, "rfid", String.Format("company_id={0}", c_id), false, "");
                    foreach (Sensors.Fsensor fs in sensors)
                    {
                        //получим отчет для датчика RFID за указанный период
                        ApiParamValues res = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "rfid", "rfid", fs);
                        if (res != null)
                        {
                            //идем с конца до первого номера, который выглядит как водительский
                            int i = res.vals.Count - 1;
                            for (; i >= 0; i--)
                            {
                                //если водитель
                                if (lstCompDriv.Contains(res.vals[i].val.ToString()))
                                {
                                    //ищем RFID в водителях нашей компании
                                    string fr = worker.SelectField(tableName, "driver_id",
                                        string.Format("rfid={0} and company_id={1}", res.vals[i].val, c_id), "");
                                    if (!String.IsNullOrEmpty(fr))
                                    {
                                        driver = Convert.ToUInt64(fr);
                                        break;
                                    }
                                }
                                // Keeps the newest value checked before a driver is found. It
                                // stays empty when the newest reading already matches.
                                if (String.IsNullOrEmpty(last_unknown_rfid))
                                    last_unknown_rfid = res.vals[i].val.ToString();
                            } //for i
                        } //if report
                        // The first sensor that yields a driver ends the search. Later sensors are
                        // not read.
                        if (driver != 0) break;
                    } //foreach sensor
                } //if sensors
                //если не нашли, ищем на дату
                if (driver == 0)
                {
                    // Falls back to an assignment for this object dated no later than stop,
                    // ordered by date.
                    var row = worker.SelectRow("f_driver_obj", string.Format("object_id={0} and date <={1}", obj.oid, worker.GetDateTime(stop)),
                        "date", false, "");
                    if (row != null) driver = Convert.ToUInt64(row["driver_id"].ToString());
                }
                if (driver != 0)
                {
                    ret = new fmDriver();
                    string r = ret.Load(driver);
                    //если не получилось или драйвер не той компании - возвращаем null
                    if (r != "Ok") ret = null;
                    else
                        if (ret.Company_id != obj.CompanyId) ret = null;
                }
            }
            catch (Exception exc)
            {
                worker.AddError("getDriverOnDate() in fmDriver.cs. obj_id=" + obj.oid.ToString() + ", date=" + start.ToString() + " - " + stop.ToString(), exc);
                return null;
            }
            return ret;
        }

        /// <summary>
        /// Возвращает фамилию водителя, который был на объекте в определенный момент
        /// </summary>
        public static string getDriverFIOForOID(FMWork worker, UInt64 objectId, DateTime dt)
        {
            string ret = "";
            try
            {
                // Joins assignments with drivers and takes the name from the first row. The result
                // is "" when there is no row or the query fails.
                DataTable tblFio = worker.SelectTable(new List<string> { "f_driver_obj", tableName },
                            new List<string> { tableName + ".name" },
                            string.Format("f_driver_obj.object_id={0} and f_driver_obj.date<={1} and f_driver_obj.driver_id={2}.driver_id",
                            objectId, worker.GetDateTime(dt), tableName), "date", false, false, "");
                if (tblFio != null && tblFio.Rows.Count > 0)
                {
                    ret = tblFio.Rows[0]["name"].ToString();
                }
            }
            catch (Exception exc)
            {
                worker.AddError("getDriverFIOForOID() in fmDriver.cs. obj_id=" + objectId.ToString() + ", date=" + dt.ToString(), exc);
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// Удаление всех водителей компании
        /// </summary>
        /// <param name="worker">Поток</param>
        /// <param name="companyID">ID удаляемой компании</param>
        /// <param name="userID">ID польователя, выполняющего операцию</param>
        /// <param name="lng">язык пользователя, выполняющего операцию</param>
        public static new void DeleteByCompanyID(FMWork worker, UInt64 companyID, UInt64 userID, string lng)
        {
            try
            {
                // A single try wraps the loop, so one failed deletion stops the remaining drivers
                // from being deleted.
                List<fmDriver> drivers = WebStatic.getDriversList(worker, companyID);
                foreach (fmDriver driv in drivers)
                    driv.Delete(userID, lng);
            }
            catch (Exception exc)
            {
                worker.AddError("DeleteByCompanyID in fmDriver.cs. companyID=" + companyID.ToString(), exc);
            }
        }
    }
}
