/*
 * Stores municipal districts in f_rnis_district and reads them back, with attached documents
 * optionally cached in files. parse turns one DataRow into a District for load and loadAll, while
 * getById searches a list already in memory, which lets BalansOwner.parse avoid a query per row.
 * delete is guarded by two counts, vehicles and balance holders in the district, and removes the
 * row and its documents only when both are zero.
 */
using NORTALIN.Base;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace NORTALIN.RNIS
{
    public class District
    {
        /// <summary>
        /// уникальный код региона
        /// </summary>
        public ulong uid { get; set; }

        /// <summary>
        /// наименование муниципального образования
        /// </summary>
        public string name { get; set; }

        //кешируем список файлов, если необходимо
        public List<fileDocument> files = new List<fileDocument>();

        /// <summary>
        /// Table name used by every query in the class; loadAll's local table variable shadows it,
        /// hence District.table there.
        /// </summary>
        private static string table = "f_rnis_district";

        /// <summary>
        /// Сохранить в БД
        /// </summary>
        /// <param name="id_user"></param>
        /// <returns></returns>
        public ulong save(FMWork work, ulong id_user)
        {
            try
            {
                work.Add("Creating a District", "Request to create", "name=" + name);
                // Only the name column is written; a zero uid means the insert failed, and the
                // method returns 0 before storing files or logging.
                uid = work.InsertAndLastId(table, new List<string>() { "name" }, new List<string>() { name }, "");
                if (uid == 0)
                    return uid;
                // Each cached file is stamped with the district owner type and the new uid, so
                // this has to follow the insert.
                foreach (var f in files)
                {
                    f.ownerType = documentOwnerType.district;
                    f.ownerUid = uid;
                    f.save(work);
                }

                work.Add("District created", "name=" + name + ", uid=" + uid);
                BaseManager.UserActionLog(work, id_user, 72, "", "name=" + name + ", uid=" + uid, "");

                return uid;
            }
            catch (Exception exc)
            {
                work.AddError("District save", exc);
                return 0;
            }

        }


        /// <summary>
        /// Получить муниципальное образование из DataRow
        /// </summary>
        /// <param name="row">строка из таблицы муниципальных образований</param>
        /// <returns>Муниципальное образование</returns>
        public static District parse(FMWork work, DataRow row, bool load_files)
        {
            // A null row, as from load with an unknown uid, gives null.
            if (row == null)
                return null;


            var dstr = new District();
            // Conversion errors are swallowed and return null, which loadAll skips.
            try
            {
                dstr.name = row["name"].ToString();
                dstr.uid = Convert.ToUInt64(row["uid"]);

                if (load_files)
                    dstr.files = fileDocument.loadByOwner(work, documentOwnerType.district, dstr.uid);

                return dstr;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Linear search returning the first District with that uid, or null when none matches or
        /// the list is empty; BalansOwner.parse then falls back to a database load.
        /// </summary>
        public static District getById(List<District> all , ulong uid ) {

            foreach(var d in all)
            {
                if (d.uid == uid)
                    return d;
            }
            return null;
        }

        /// <summary>
        /// Удалить 
        /// </summary>
        /// <param name="work"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static string delete(FMWork work, ulong uid, ulong user_id, string name)
        {
            work.Add("Deleting a District", "Request to delete", "name=" + name + ", uid=" + uid);
            // Objects linked by distr_uid are checked first, then balance holders; either positive
            // count returns a message and nothing is deleted, and an empty count string counts as
            // zero.
            var big_s = work.SelectField("f_objects", "object_id", "distr_uid=" + uid, fmFunctionDB.COUNT, "");
            if (!string.IsNullOrEmpty(big_s) && Convert.ToInt32(big_s)>0) {
                return "Удаление невозможно! Муниципальному образованию назначены ТС (кол-во: "+ big_s + ")";
            }
            var small_s = work.SelectField("f_rnis_balansowner", "uid", "distr_uid=" + uid, fmFunctionDB.COUNT, "");
            if (!string.IsNullOrEmpty(small_s) && Convert.ToInt32(small_s) > 0)
            {
                return "Удаление невозможно! Муниципальному образованию назначены Балансодержатели (кол-во: " + small_s + ")";
            }

            // The row goes before its documents; there is no try/catch, so a database error
            // reaches the caller rather than a returned message.
            work.Delete(table, "uid=" + uid, "");
            fileDocument.deleteByOwner(work, documentOwnerType.district, uid);

            work.Add("District deleted", "name=" + name + ", uid=" + uid);
            BaseManager.UserActionLog(work, user_id, 74, "", "name=" + name + ", uid=" + uid, "");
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
                work.Add("Update a District", "Request to Update", "name=" + name + ", uid=" + uid);

                // Only name is changed, on the row with this uid.
                work.UpdateWhere(table, "name", name, "uid=" + uid, "");
                    
                work.Add("District Updated", "name=" + name + ", uid=" + uid);
                BaseManager.UserActionLog(work, user_id, 73, "", "name=" + name + ", uid=" + uid, "");
                return "Ok";
            }
            catch (Exception exc)
            {
                work.AddError("District update", exc);
                // Callers treat anything other than Ok as the error text.
                return exc.Message;
            }
        }

        /// <summary>
        /// Заргузить одну из БД по коду
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static District load(FMWork work, ulong uid, bool load_files)
        {
            DataRow row = work.SelectRow(table, "uid=" + uid, "");
            return parse(work, row, load_files);
        }

        /// <summary>
        /// Загрузить все БД
        /// </summary>
        /// <param name="loadFiles"></param>
        /// <returns></returns>
        public static List<District> loadAll(FMWork work, bool loadFiles)
        {
            var result = new List<District>();
            try
            {

                var table = work.SelectTable(District.table, false, "");

                foreach (DataRow row in table.Rows)
                {
                    var dstr = District.parse(work, row, loadFiles);
                    if (dstr != null)
                        result.Add(dstr);
                }
            }
            catch(Exception exc)
            {
                // On failure the districts parsed so far are kept, then sorted by name and
                // returned.
                work.AddError("District loadAll", exc);
            }
            result = result.OrderBy(x => x.name).ToList();
            return result;
        }
    }
}
