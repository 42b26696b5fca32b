/*
 * Maps balance-holder organisations between the f_rnis_balansowner table and objects, and builds
 * an Excel sheet of the vehicles assigned to one of them. Loading goes through parse, which reads
 * one DataRow, resolves the linked District from a list passed by the caller or by a separate
 * District.load query, and can fetch attached documents. save inserts the row before storing the
 * cached files, because they need the new uid as owner key. delete refuses while any f_objects row
 * still points at the owner.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORTALIN.Base;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace NORTALIN.RNIS
{
    public class BalansOwner
    {
        /// <summary>
        /// уникальный код балансодержателя
        /// </summary>
        public ulong uid { get; set; }

        /// <summary>
        /// наименование муниципального образования
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// основной государственный регистрационный номер
        /// </summary>
        public string ogrn { get; set; }

        /// <summary>
        /// Идентификационный номер плательщика
        /// Dолжен содержать 10 цифр
        /// </summary>
        public string inn { get; set; }

        /// <summary>
        /// код причины постановки на учет
        /// должен содержать 9 цифр
        /// </summary>
        public string kpp { get; set; }

        /// <summary>
        /// юридический адрес
        /// </summary>
        public string address { get; set; }

        /// <summary>
        /// контактный телефон
        /// </summary>
        public string phone { get; set; }

        //кешируем список файлов, если необходимо
        public List<fileDocument> files = new List<fileDocument>();

        /// <summary>
        /// Регион 
        /// </summary>
        public District district = new District();

        /// <summary>
        /// Reads the name from the held District object; a new instance starts with a default
        /// District rather than null.
        /// </summary>
        public string district_name { get { return district.name; } }


        /// <summary>
        /// Filters an already loaded list in memory by district uid, keeping input order, with no
        /// database access; an empty input gives an empty list.
        /// </summary>
        public static List<BalansOwner> filterByDistrict(List<BalansOwner> all, ulong distr_uid)
        {
            var res = new List<BalansOwner>();
            foreach (var org in all)
            {
                if (org.district.uid == distr_uid)
                    res.Add(org);
            }
            return res;
        }

        /// <summary>
        /// Table name shared by every query in the class; the loading methods declare a local named
        /// table, which is why they write BalansOwner.table.
        /// </summary>
        private static string table = "f_rnis_balansowner";

        /// <summary>
        /// Сохранить в БД
        /// </summary>
        /// <param name="id_user"></param>
        /// <returns></returns>
        public ulong save(FMWork work, ulong id_user)
        {
            try
            {
                work.Add("Creating a Owner", "Request to create", string.Format("name={0}", name));
                // Column and value lists are matched by position, so a new column must go at the
                // same index in both; distr_uid comes from the held District.
                uid = work.InsertAndLastId(table, new List<string>() { "name", "ogrn", "inn", "kpp", "address", "phone","distr_uid" }, new List<string>() { name, ogrn, inn, kpp, address, phone, district.uid.ToString() }, "");
                // Zero is treated as a failed insert: no files are saved and nothing is logged,
                // and 0 is also what the catch block returns, so callers check for 0.
                if (uid == 0)
                    return uid;
                // Files can only be stored after the insert, since each is stamped with the balans
                // owner type and the new uid before its own save.
                foreach(var f in files)
                {
                    f.ownerType = documentOwnerType.balans;
                    f.ownerUid = uid;
                    f.save(work);
                }

                work.Add("Owner created", "name=" + name + ", uid=" + uid);
                BaseManager.UserActionLog(work, id_user, 75, "", "name=" + name + ", uid=" + uid, "");

                return uid;
            }
            catch (Exception exc)
            {
                work.AddError("BalansOwner save", exc);
                return 0;
            }

        }


        /// <summary>
        /// Получить балансодержателя из DataRow
        /// </summary>
        /// <param name="row">строка из таблицы балансодержателей</param>
        /// <returns>Балансодержатель</returns>
        public static BalansOwner parse(FMWork work, DataRow row, bool load_files, List <District> dstrs = null)
        {
            // A missing row, as from load with an unknown uid, gives null instead of an exception.
            if (row == null)
                return null;


            var balOwn = new BalansOwner();
            // Any failure reading columns or converting uids is swallowed and returns null; the
            // list loaders then skip that row.
            try
            {
                balOwn.name = row["name"].ToString();
                balOwn.ogrn = row["ogrn"].ToString();
                balOwn.inn = row["inn"].ToString();
                balOwn.kpp = row["kpp"].ToString();
                balOwn.address = row["address"].ToString();
                balOwn.phone = row["phone"].ToString();
                var distr_uid = Convert.ToUInt64(row["distr_uid"]);
                // With a district list the lookup is in memory; when the uid is not in the list,
                // or no list was given, the next check falls back to one query. Example: dstrs
                // with uids 1 and 2 and a row with distr_uid 5 gets null from getById, so
                // District.load(work, 5, false) is used.
                if (dstrs != null)
                {
                    balOwn.district = District.getById(dstrs, distr_uid);
                }
                if (balOwn.district == null || dstrs == null)
                    balOwn.district = District.load(work, distr_uid, false);
                balOwn.uid = Convert.ToUInt64(row["uid"]);

                if (load_files)
                    balOwn.files = fileDocument.loadByOwner(work, documentOwnerType.balans, balOwn.uid);

                return balOwn;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Удалить 
        /// </summary>
        /// <param name="work"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static string delete(FMWork work, ulong uid, ulong user_id, string name)
        {
            work.Add("Deleting a Owner", "Request to delete", "name=" + name + ", uid=" + uid);
            // Counts f_objects rows whose owner_uid equals this uid; the count arrives as a string
            // and is parsed below.
            var big_s = work.SelectField("f_objects", "object_id", "owner_uid=" + uid, fmFunctionDB.COUNT, "");
            // An empty result counts as zero, so deletion goes on; any positive count returns the
            // message and leaves the row and its files untouched.
            if (!string.IsNullOrEmpty(big_s) && Convert.ToInt32(big_s) > 0)
            {
                return "Удаление невозможно! Балансодержателю назначены ТС (кол-во: " + big_s + ")";
            }

            // The row is removed before its documents; there is no try/catch here, so a database
            // error reaches the caller instead of a returned message.
            work.Delete(table, "uid=" + uid, "");
            fileDocument.deleteByOwner(work, documentOwnerType.balans, uid);

            work.Add("Owner deleted", "name=" + name + ", uid=" + uid);
            BaseManager.UserActionLog(work, user_id, 77, "", "name=" + name + ", uid=" + uid, "");
            return "Ok";
        }

        /// <summary>
        /// Обновить
        /// </summary>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public string update(FMWork work, ulong user_id)
        {
            try
            {
                work.Add("Update a Owner", "Request to Update", "name=" + name + ", uid=" + uid);

                // All seven columns of the row with this uid are overwritten from the current
                // field values, so the instance should be fully populated, for example by load,
                // before calling.
                work.UpdateWhere(table,
                    new List<string>() { "name", "ogrn", "inn", "kpp", "address", "phone", "distr_uid" },
                    new List<string>() { name, ogrn, inn, kpp, address, phone, district.uid.ToString() }, "uid=" + uid, "");

                work.Add("Owner Updated", "name=" + name + ", uid=" + uid);
                BaseManager.UserActionLog(work, user_id, 76, "", "name=" + name + ", uid=" + uid, "");
                return "Ok";
            }
            catch (Exception exc)
            {
                work.AddError("Owner update", exc);
                // The exception text replaces Ok, so callers treat anything other than Ok as an
                // error message.
                return exc.Message;
            }
        }

        /// <summary>
        /// Заргузить одну из БД по коду
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static BalansOwner load(FMWork work, ulong uid, bool load_files)
        {
            // No district list is passed, so parse always loads the district with its own query.
            DataRow row = work.SelectRow(table, "uid=" + uid, "");
            return parse(work, row, load_files, null);
        }

        /// <summary>
        /// Загрузить все БД
        /// </summary>
        /// <param name="loadFiles"></param>
        /// <returns></returns>
        public static List<BalansOwner> loadAll(FMWork work, bool loadFiles)
        {
            var result = new List<BalansOwner>();
            try
            {

                var table = work.SelectTable(BalansOwner.table, false, "");

                foreach (DataRow row in table.Rows)
                {
                    var org = BalansOwner.parse(work, row, loadFiles, null);
                    if (org != null)
                        result.Add(org);
                }
            }
            catch (Exception exc)
            { 
                // A failure part way through keeps the owners parsed so far; that partial list is
                // still sorted and returned.
                work.AddError("Owner loadAll", exc);
            }
            // Default string ordering by name; null names sort first.
            result = result.OrderBy(x => x.name).ToList();
            return result;
        }
        /// <summary>
        /// Загрузить все БД
        /// </summary>
        /// <param name="loadFiles"></param>
        /// <returns></returns>
        public static List<BalansOwner> loadAll(FMWork work, bool loadFiles, List<District> dstrs)
        {
            var result = new List<BalansOwner>();
            try
            {

                var table = work.SelectTable(BalansOwner.table, false, "");

                foreach (DataRow row in table.Rows)
                {
                    // Passing dstrs lets parse resolve districts in memory, saving one District
                    // query per row for every district the list contains.
                    var org = BalansOwner.parse(work, row, loadFiles, dstrs);
                    if (org != null)
                        result.Add(org);
                }
            }
            catch (Exception exc)
            {
                work.AddError("Owner loadAll", exc);
            }
            result = result.OrderBy(x => x.name).ToList();
            return result;
        }

        /// <summary>
        /// Загрузить все по муниципальному образованию
        /// </summary>
        /// <param name="distr_uid"></param>
        /// <returns></returns>
        public static List<BalansOwner> loadByDistrict(FMWork work, bool loadFiles, ulong distr_uid)
        {
            var result = new List<BalansOwner>();
            try
            {

                // Here the district filter runs in the query, unlike filterByDistrict; districts
                // are still loaded one query per row.
                var table = work.SelectTable(BalansOwner.table, "distr_uid=" + distr_uid, false, "");

                foreach (DataRow row in table.Rows)
                {
                    var org = BalansOwner.parse(work, row, loadFiles, null);
                    if (org != null)
                        result.Add(org);
                }
            }
            catch (Exception exc)
            {
                work.AddError("Owner loadByDistrict", exc);
            }
            result = result.OrderBy(x => x.name).ToList();
            return result;
        }

        /// <summary>
        /// Получить все объекты балансодержателя
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="uid"></param>
        public static List<FObject> getObjects(FMWork worker, ulong uid)
        {
            var result = new List<FObject>();
            try
            {

                // Builds an FObject from each f_objects row with this owner_uid; on failure the
                // error is logged and the objects built so far are returned.
                var table = worker.SelectTable("f_objects", "owner_uid=" + uid, false, "");

                foreach (DataRow row in table.Rows)
                {
                    var obj = new FObject(worker, row);
                    if (obj != null)
                        result.Add(obj);
                }
            }
            catch (Exception exc)
            {
                worker.AddError("Owner getObjects", exc);
            }
            return result;
        }

        /// <summary>
        /// Returns a one-sheet workbook of the owner's objects, optionally limited to a subsystem;
        /// on error it logs and returns the package as far as it got, so callers always get a
        /// package.
        /// </summary>
        public static ExcelPackage getExcelAddon(FMWork worker, ulong owner_uid, ulong subsys_uid, bool add_column)
        {
            ExcelPackage package = new ExcelPackage();
            try
            {
                var sheet = package.Workbook.Worksheets.Add("Приложение");
                // Drives every styled range below: 6 for columns A to F, 7 when add_column adds
                // the G header.
                int column_count = 6;
                sheet.Cells["A1"].Value = "№";
                sheet.Cells["B1"].Value = "Тип оборудования";
                sheet.Cells["C1"].Value = "Марка и модель ТС";
                sheet.Cells["D1"].Value = "Гос. номер ТС";
                sheet.Cells["E1"].Value = "Серийный номер оборудования";
                sheet.Cells["F1"].Value = "Инвентарный номер оборудования";
                if (add_column)
                {
                    column_count = 7;
                    sheet.Cells["G1"].Value = "Балансовая стоимость оборудования, руб.";
                }

                System.Drawing.FontStyle fs = System.Drawing.FontStyle.Bold;
                int fontsize = 12;
                System.Drawing.Font new_font = new System.Drawing.Font("Times New Roman", fontsize, fs);
                System.Drawing.Color font_color = System.Drawing.Color.Black;
                sheet.Cells[1, 1, 1, column_count].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                sheet.Cells[1, 1, 1, column_count].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                sheet.Cells[1, 1, 1, column_count].Style.Font.SetFromFont(new_font);
                sheet.Cells[1, 1, 1, column_count].Style.Font.Color.SetColor(font_color);

                string select_string = "";
                // A subsys_uid of 0 means no group filter; otherwise group_id is compared with
                // subsys_uid plus one, so subsys_uid 2 selects group_id=3.
                if (subsys_uid == 0)
                    select_string = string.Format("owner_uid={0}", owner_uid);
                else
                    select_string = string.Format("owner_uid={0} and group_id={1}", owner_uid, subsys_uid + 1);

                var objects = worker.SelectTable("f_objects", select_string, false, "");
                // The whole protocol table is read once and searched by getProts for each object
                // row.
                var table = worker.SelectTable("f_protocols", false, "");
                // Running row counter: item i goes to sheet row i+1 under the header, and after
                // the loop i is the last used row. Three objects fill rows 2 to 4 and leave i at
                // 4; none leaves i at 1, so only the header is framed.
                int i = 1;
                if (objects != null)
                {
                    foreach (DataRow row in objects.Rows)
                    {
                        sheet.Cells["A" + (i + 1)].Value = i.ToString();
                        sheet.Cells["B" + (i + 1)].Value = getProts(table, row["protocol_id"].ToString());
                        var object_id =Convert.ToUInt64(row["object_id"].ToString());
                        var snum = BaseManager.getObjetProperty(worker, object_id, "state_number");
                        // Strips the parenthesised state number and its trailing space from the
                        // name, so (X1) Bus with snum X1 becomes Bus; names in another form stay
                        // unchanged.
                        sheet.Cells["C" + (i + 1)].Value = row["object_name"].ToString().Replace("(" + snum + ") ", "");
                        sheet.Cells["D" + (i + 1)].Value = snum;
                        sheet.Cells["E" + (i + 1)].Value = row["imei"].ToString();
                        sheet.Cells["F" + (i + 1)].Value = BaseManager.getObjetProperty(worker, object_id, "invent_code");
                        i++;
                    }
                }
                sheet.Cells[1, 1, i, column_count].Style.Border.BorderAround(ExcelBorderStyle.Thin);

                sheet.Cells[1, 1, i, column_count].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                sheet.Cells[1, 1, i, column_count].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                sheet.Cells[1, 1, i, column_count].Style.Border.Right.Style = ExcelBorderStyle.Thin;
                sheet.Cells[1, 1, i, column_count].Style.Border.Top.Style = ExcelBorderStyle.Thin;
                sheet.Cells[1, 1, i, column_count].AutoFitColumns();

            }
            catch (Exception exc)
            {
                worker.AddError("getExcelAddon in BalansOwner", exc);
            }
            return package;
        }

        /// <summary>
        /// Linear search comparing protocol ids as strings; the first match wins and an unknown id
        /// gives an empty cell.
        /// </summary>
        private static string getProts(DataTable prots, string prot_id)
        {
            foreach (DataRow row in prots.Rows)
            {
                if (row["protocol_id"].ToString() == prot_id)
                    return row["protocol_name"].ToString();
            }
            return "";
        }
    }
}
