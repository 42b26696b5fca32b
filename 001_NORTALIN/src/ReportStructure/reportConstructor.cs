/*
 * Stores, loads and renders user-defined reports and saved report templates through the FMWork
 * database helper. reportConstructor keeps two cell lists: caption cells for the header and row
 * cells naming the per-period parameters. Both lists are serialized into string columns on save
 * and rebuilt and sorted by left position on parse. getReportForWeb builds a single table inside a
 * shared Structure and appends one block per object on each call. reportTemplate maps a template
 * to a row of f_report_template, with ids joined by commas and parameters joined by '&'.
 * RollReport builds its own fixed three-column table from an object's roll and roll time sensor
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Data;
using NORTALIN;
using NORTALIN.Base;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Saved report layout. Only the members marked DataMember take part in data-contract
    /// serialization; the cell lists are exposed through the caption and row array properties.
    /// </summary>
    [Serializable]
    [DataContract]
    public class reportConstructor
    {
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public UInt64 company_id = 0;
        [DataMember]
        public UInt64 id { get; set; } = 0;
        [DataMember]
        public string split = "none";
        [DataMember]
        public bool landscape { get; set; } = false;

        /// <summary>
        /// Working header cells. Their widths are summed to give the table width, and their count
        /// sets the column span of each object's header row.
        /// </summary>
        [NonSerialized]
        public List<reportConstructorCell> caption_list = new List<reportConstructorCell>();
        [NonSerialized]
        public List<reportConstructorCell> row_list = new List<reportConstructorCell>();
        /// <summary>
        /// The setter appends to the existing list rather than replacing it, so assigning twice
        /// adds cells twice. The ?? guard recreates the list when an instance is built without
        /// running field initializers, as data-contract deserialization does.
        /// </summary>
        [DataMember]
        public reportConstructorCell[] caption
        {
            get { return caption_list.ToArray(); }
            set { (caption_list = caption_list ?? new List<reportConstructorCell>()).AddRange(value); }
        }
        /// <summary>
        /// Same append-on-set behaviour as caption; these cells define, in order, which parameter
        /// fills each data column.
        /// </summary>
        [DataMember]
        public reportConstructorCell[] row
        {
            get { return row_list.ToArray(); }
            set { (row_list = row_list ?? new List<reportConstructorCell>()).AddRange(value); }
        }
        [DataMember]
        public string caption_str = "";
        [DataMember]
        public string row_str = "";
        /// <summary>
        /// Orders both lists by left_pos so column order follows the on-screen horizontal position,
        /// whatever order the stored string used.
        /// </summary>
        public void sortCells()
        {
            caption_list = caption_list.OrderBy(x => x.left_pos).ToList();
            row_list = row_list.OrderBy(x => x.left_pos).ToList();
        }
        /// <summary>
        /// Updates the existing record when id is set, and inserts a new one otherwise, taking the
        /// new id. Returns "Ok - id:N" on success, or the worker's error text or exception message
        /// on failure.
        /// </summary>
        public string save(FMWork worker)
        {
            string ret = "";
            try
            {
                // Narrows the last caption cell and the last row cell by one unit in memory before
                // serializing, so a last cell of width 120 is stored as 119.
                if (caption_list.Count > 0)
                {
                    caption_list[caption_list.Count - 1].width -= 1;
                }
                if (row_list.Count > 0)
                {
                    row_list[row_list.Count - 1].width -= 1;
                }
                string captions = reportConstructorCell.getStringFromCells(caption_list);
                string rows = reportConstructorCell.getStringFromCells(row_list);
                int res = -1;
                // A result of -1 from UpdateWhere signals failure; any other value counts as
                // success.
                if (id != 0)
                {
                    res = worker.UpdateWhere("f_constructor_report", new List<string>() { "name", "split", "caption", "rows", "company_id", "land" },
                        new List<string>() { name, split, captions, rows, company_id.ToString(), landscape?"1":"0" }, "uid=" + id.ToString(), "");
                    if (res != -1)
                        ret = "Ok - id:" + id.ToString();
                    else
                        ret = worker.Error;
                }
                else
                {
                    // InsertAndLastId returning 0 is treated as a failed insert, and id then stays
                    // 0.
                    id = worker.InsertAndLastId("f_constructor_report", new List<string>() { "name", "split", "caption", "rows", "company_id", "land" },
                        new List<string>() { name, split, captions, rows, company_id.ToString(), landscape ? "1" : "0" }, "");
                    if (id != 0)
                        ret = "Ok - id:" + id.ToString();
                    else
                        ret = worker.Error;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("reportConstructor.save", ex);
                ret = ex.Message;
            }
            return ret;
        }
        /// <summary>
        /// Deletes the record whose uid equals id and returns "Ok - id:N", a translated permission
        /// message, or an error text.
        /// </summary>
        public string delete(FMWork worker, UInt64 Id_User, string lng)
        {
            string ret = "";
            try
            {
                worker.Add("Deleting a report constructor: " + name, "Request to delete");
                // The permission check runs only for a non-zero user id, so a call with Id_User 0
                // skips it and goes straight to the delete.
                if (Id_User != 0)
                    if (!WebStatic.IsEditReferences(worker, WebStatic.getUserGroupIdByUserId(worker, Id_User, "")))
                {
                    // The log entry is always written in en-us, while the message returned to the
                    // caller uses the requested language.
                    worker.Add("Deleting a report constructor: " + name, WebStatic.lang.translate("PermissionsNotEnough", "en-us"));
                    return WebStatic.lang.translate("PermissionsNotEnough", lng);
                }
                int res = -1;
                res = worker.Delete("f_constructor_report", "uid=" + id.ToString(), "");
                if (res != -1)
                    ret = "Ok - id:" + id.ToString();
                else
                    ret = worker.Error;
            }
            catch (Exception ex)
            {
                worker.AddError("reportConstructor.delete", ex);
                ret = ex.Message;
            }
            return ret;
        }
        /// <summary>
        /// Fills this instance from a database row. Any failure in the outer try is swallowed, so
        /// fields set before the failing step keep their new values and the rest keep their old
        /// ones.
        /// </summary>
        public void parse(DataRow row)
        {
            try
            {
                name = row["name"].ToString();
                split = row["split"].ToString();
                string caption = row["caption"].ToString();
                string rows = row["rows"].ToString();

                // id and company_id are converted from their text form; a value that is not a
                // valid unsigned number throws, which abandons the cell parsing below.
                id = Convert.ToUInt64(row["uid"].ToString());
                company_id = Convert.ToUInt64(row["company_id"].ToString());

                // The landscape conversion has its own try, so a value Convert.ToBoolean rejects
                // leaves landscape unchanged without stopping the parse.
                try
                {
                    landscape = Convert.ToBoolean(row["land"]);
                }
                catch { }

                // The total width returned by getCells is discarded here; both lists are rebuilt
                // and then sorted by position.
                int al_w = 0;
                caption_list = reportConstructorCell.getCells(caption, out al_w);
                row_list = reportConstructorCell.getCells(rows, out al_w);
                sortCells();
            }
            catch { }
        }
        /// <summary>
        /// If no row is found, parse throws on the null row and swallows the error, so the caller
        /// gets an empty report with id 0 rather than null.
        /// </summary>
        public static reportConstructor load(FMWork worker, UInt64 uid)
        {
            reportConstructor rep = new reportConstructor();
            DataRow row = worker.SelectRow("f_constructor_report", "uid=" + uid.ToString(), "");

            rep.parse(row);

            return rep;
        }
        /// <summary>
        /// Returns the company's own reports together with those stored under company_id 0, or an
        /// empty list when the query returns no table.
        /// </summary>
        public static List<reportConstructor> loadList(FMWork worker, UInt64 company_id)
        {
            List<reportConstructor> ret = new List<reportConstructor>();

            DataTable tbl = worker.SelectTable("f_constructor_report", "company_id=" + company_id.ToString() + " or company_id=0", "name", true, false, "");
            if (tbl == null) return ret;

            for (int i = 0; i < tbl.Rows.Count; i++)
            {
                reportConstructor rp = new reportConstructor();
                rp.parse(tbl.Rows[i]);
                ret.Add(rp);
            }
            return ret;
        }
        /// <summary>
        /// Convenience overload that passes an empty list of additional uids.
        /// </summary>
        public Structure getReportForWeb(ref Structure ret, FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, double timeZone, string userLang, ObjectsManager OM)
        {
            return getReportForWeb(ref ret, worker, start, stop, obj_uid, timeZone, userLang, OM, new List<UInt64>());
        }
        /// <summary>
        /// Appends one object's data to the report table held in ret and also returns ret.
        /// Exceptions are logged, and ret is returned with whatever rows were added before the
        /// failure.
        /// </summary>
        public Structure getReportForWeb(ref Structure ret, FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, double timeZone, string userLang, ObjectsManager OM, List<UInt64> addit_uids)
        {
            try
            {
                // The header table is created only when ret has no items yet; repeated calls for
                // other objects reuse items[0] and add rows under the same header.
                ret.land_scape = landscape;
                int all_width = 0; // получим при заполнении шапки

                Table tbl = new Table();
                // rep_data shows the period bounds shifted by timeZone hours, followed by the GMT
                // label for that offset.
                if (ret.items.Count == 0)
                {
                    TableRow caption_row = getCaptionsRow(out all_width);
                    tbl.style.font_color = "#4c4c4c";
                    tbl.header = 0;
                    tbl.width = all_width.ToString();
                    tbl.style.margin = "20 0 0 0";
                    tbl.rows.Add(caption_row);

                    ret.items.Add(new itemClass(tbl));
                    ret.rep_name = name;
                    ret.rep_data = WebStatic.lang.translate("PeriodFrom", userLang) + " " + start.AddHours(timeZone).ToString() + " " + WebStatic.lang.translate("PeriodTo", userLang) + " " + stop.AddHours(timeZone).ToString() + Structure.GetGMTStringForReport(timeZone);
                }
                else tbl = ret.items[0].table;

                // Row cell widths are collected before any rows are added and applied to the table
                // at the end.
                List<int> widths = new List<int>();
                for (int i = 0; i < row_list.Count; i++)
                {
                    widths.Add(row_list[i].width);
                }

                // Fetches per-period parameter values for this single object, split into periods
                // according to the split setting and the row cell definitions.
                List<ReportObjectInfo> objs = WebStatic.getApiReport(worker, start, stop, new List<UInt64> { obj_uid }, split, row_list, timeZone, userLang, OM, addit_uids);

                // Each object starts with a one-cell row spanning all caption columns, shaded and
                // in a larger font, that holds only the object name.
                CSSStyle obj_css = new CSSStyle();
                obj_css.colspan = caption_list.Count;
                obj_css.bg_color = "#D7E4F2";
                obj_css.font_size = "14";
                obj_css.width = all_width;
                for (int i = 0; i < objs.Count; i++)
                {
                    tbl.rows.Add(new TableRow(new List<string>() { objs[i].obj_name }, obj_css));
                    for (int j = 0; j < objs[i].list_periods.Count; j++)
                    {
                        List<string> row = new List<string>();
                        for (int p_pos = 0; p_pos < row_list.Count; p_pos++)
                        {
                            // The cell's format is copied onto the fetched parameter, so display
                            // formatting comes from the report layout and not from the data
                            // source.
                            ReportParamInfo par = objs[i].list_periods[j].getParam(row_list[p_pos].name);
                            if(par!=null)
                                par.format = row_list[p_pos].format;
                            // period_begin and period_end are filled from the period's own bounds,
                            // creating a parameter when the source returned none, and are
                            // formatted as yyyy-MM-dd HH:mm:ss.
                            if (row_list[p_pos].name == "period_begin")
                            {
                                if (par == null)
                                {
                                    par = new ReportParamInfo();
                                    par.name = row_list[p_pos].name;
                                    par.format = row_list[p_pos].format;
                                }
                                par.value = objs[i].list_periods[j].begin_period.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            if (row_list[p_pos].name == "period_end")
                            {
                                if (par == null)
                                {
                                    par = new ReportParamInfo();
                                    par.name = row_list[p_pos].name;
                                    par.format = row_list[p_pos].format;
                                }
                                par.value = objs[i].list_periods[j].end_period.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            // Every row cell adds exactly one string, so each data row has as many
                            // columns as row_list, in the same order.
                            string str = ReportParamInfo.getParamStringValue(par, userLang, worker);
                            row.Add(str);
                        }
                        // The period's isTotal flag is passed into the row style.
                        tbl.rows.Add(new TableRow(row, new CSSStyle(objs[i].list_periods[j].isTotal)));
                    }
                }
                // Widths are applied after all rows exist, so the widths from row_list also reach
                // the rows added in this call.
                tbl.setWidthToCells(widths);
            }
            catch (Exception ex)
            {
                worker.AddError("getReportForWeb in reportConstructor", ex);
            }
            return ret;
        }
        /// <summary>
        /// Builds the bold header row from caption names and returns the summed width; for caption
        /// widths of 100, 150 and 200, all_width is 450.
        /// </summary>
        private TableRow getCaptionsRow(out int all_width)
        {
            List<string> capts = new List<string>();
            all_width = 0;
            for (int i = 0; i < caption_list.Count; i++)
            {
                capts.Add(caption_list[i].name);
                all_width += caption_list[i].width;
            }

            CSSStyle css = new CSSStyle();
            css.font_color = "#4c4c4c";
            css.font_bold = true;
            css.width = all_width;
            TableRow capt_row = new TableRow(capts, css);

            return capt_row;
        }
    }

    /// <summary>
    /// One saved template row in f_report_template, holding the report type, period choice,
    /// selected objects and free-form parameters.
    /// </summary>
    public class reportTemplate
    {
        /*
         * STOPS 	Отчет "Стоянки"
         * MILEAGE	Отчет "Пробег"
         * GEOZONES	Отчет Заезды/ВЫезды Геозон
         * ROUTES 	Отчет Выполнение Маршрутов
         * MOTOHOURS	Отчет Моточасы
         * FUEL 	Отчет Заправки Слив
         * NORMAFUEL 	Журнал расхода топлива
         * SPEED 	Отчет Превышение скорости
         * WORKTIME 	Отчет Проёдено+Работа
         * SHIFTS 	Отчёт Смены ССТВ 
         * GEOZONESCONTROL 	Отчёт контроля геозон
         * TERMO 	Отчет Температурный
         * ACTIONS	Отчет Действия
         * SOS 	Отчет
         * SHAKE 	Отчет Тряска
         * AGRO 	Агротехнический отчёт
         * IDENTS 	Отчёт Загибы и простои
         * TASK 	Отчет Работа с задачами
         * ADDEQUIP 	Отчет качества связи календаря
         * CONSOLIDZONES 	Отчет геозон мест хранения
         * FUELDISTRIBUTION 	Отчёт отвода/подлива топлива
         * WEIGHT 	Отчет веса
         * TAHO 	Тахо
         * TAHO_DRIVER	Индивидуальный отчет ТАХО
         * EVENTS 	Пользовательские сообщения по событиям
         * DEVICE_WORK 	Отчет работы оборудования
         * ALARMS 	Журнал событий
         * PLATON 	Платон
         * EXTDEVSTATUS Расширенный журнал состояний оборудования
         * ADDEQUIPACTION Журнал доп. оборудования
        */
        public enum reportTime
        {
            /// <summary>
            /// Stored as its integer value in the period column; casting a stored number back does
            /// not check that it matches a defined member.
            /// </summary>
            ET_None = 0
            , ET_CurrentDay = 1
            , ET_LastDay = 2
            , ET_CurrentWeek = 3
            , ET_LastWeek = 4
            , ET_CurrentMonth = 5
            , ET_LastMonth = 6
        } 

        /// <summary>
        /// Owning company; loadByCompanyId and deleteByCompany select by this column.
        /// </summary>
        public UInt64 company_id;

        public UInt64 Id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Written to and read from the period column.
        /// </summary>
        public reportTime repTime = reportTime.ET_None;
        /// <summary>
        /// Written to obj_uids as a comma-separated list and read back by getListFromString.
        /// </summary>
        public List<UInt64> selectedObjects = new List<UInt64>();
        public bool autoGenerate = false;
        public string repType{ get; set; }

        public List<UInt64> additionalUids = new List<UInt64>();
        /// <summary>
        /// Written to prms as key=value pairs joined by '&amp;'.
        /// </summary>
        public Dictionary<string, string> repParams = new Dictionary<string, string>();

        /// <summary>
        /// Static table name shared by every query below, and used when building create_query.
        /// </summary>
        public static string table_name = "f_report_template";

        /// <summary>
        /// Column types set storage limits; prms is a tinytext column, so a long parameter string
        /// may not fit.
        /// </summary>
        public static string create_query = "create table if not exists " + table_name + 
            " (id bigint UNSIGNED NOT NULL AUTO_INCREMENT"
            + ", name varchar(255)"
            + ", company_id bigint UNSIGNED NOT NULL"
            + ", period tinyint default 0"
            + ", obj_uids text"
            + ", addit_uids text"
            + ", rep_type varchar(255)"
            + ", prms tinytext"
            + ", auto_gen tinyint(1) default 0"
            + ", PRIMARY KEY (id)"
            + ", index company_id(company_id)"
            + ") CHARACTER SET=utf8";

        public reportTemplate()
        {
           
        }

        /// <summary>
        /// Parses a comma-separated id list and skips empty tokens, so "5,,7" gives 5 and 7. A
        /// token that is not an unsigned number ends parsing, and the ids read before it are
        /// returned.
        /// </summary>
        public List<UInt64> getListFromString(string ids)
        {
            List<UInt64> ret = new List<UInt64>();
            if (string.IsNullOrEmpty(ids))
                return ret;
            try
            {
                string[] uids = ids.Split(new char[]{ ','});
                if (uids != null && uids.Length > 0)
                {
                    foreach (string s_uid in uids)
                        if (s_uid.Length > 0)
                            ret.Add(Convert.ToUInt64(s_uid));
                }
            }
            catch { }
            
            return ret;
        }

        /// <summary>
        /// Parses "a=1&amp;b=2" into a dictionary. Pieces without exactly one '=' are skipped, and
        /// a repeated key throws inside the try, which returns the pairs collected before it.
        /// </summary>
        public Dictionary<string, string> parseParamsString(string prms)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(prms))
                return ret;
            try
            {
                string[] paramsArr = prms.Split(new char[] { '&' });
                if (paramsArr != null && paramsArr.Length > 0)
                {
                    foreach (string p in paramsArr)
                        if (p.Length > 0)
                        {
                            string[] parts = p.Split(new char[] { '=' });
                            if (parts.Length == 2)
                                ret.Add(parts[0], parts[1]);
                        }
                }
            }
            catch { }

            return ret;
        }
        /// <summary>
        /// Builds a template from a database row; on any conversion failure it logs the error and
        /// sets Id to 0, which loadByCompanyId uses to drop the row.
        /// </summary>
        public reportTemplate(FMWork worker, DataRow row)
        {
            try
            {
                Id = Convert.ToUInt64(row["id"]);
                name = row["name"].ToString();
                company_id = Convert.ToUInt64(row["company_id"]);
                repTime = (reportTime)Convert.ToInt32(row["period"]);
                string s_uids = row["obj_uids"].ToString();
                selectedObjects = getListFromString(s_uids);
                s_uids = row["addit_uids"].ToString();
                additionalUids = getListFromString(s_uids);
                string prms = row["prms"].ToString();
                repParams = parseParamsString(prms);
                repType = row["rep_type"].ToString();
                // auto_gen counts as set only when its text is exactly "1".
                autoGenerate = (row["auto_gen"].ToString()=="1");
            }
            catch(Exception ex)
            {
                worker.AddError("reportTemplate constructor. id=" + Id.ToString(), ex);
                Id = 0;
            }
        }
        /// <summary>
        /// Returns null when the row is missing or loading throws; a template whose constructor
        /// failed is still returned, with Id 0.
        /// </summary>
        public static reportTemplate loadById(FMWork worker, UInt64 id)
        {
            reportTemplate ret = null;
            try
            {
                DataRow row = worker.SelectRow(table_name, "id=" + id.ToString(), "");
                if (row == null)
                    return ret;
                ret = new reportTemplate(worker, row);
            }
            catch(Exception ex)
            {
                worker.AddError("reportTemplate loadById. Id=" + id.ToString(), ex);
                ret = null;
            }
            return ret;
        }
        /// <summary>
        /// Returns an empty list when nothing matches, but null after an exception, so callers must
        /// handle both.
        /// </summary>
        public static List<reportTemplate> loadByCompanyId (FMWork worker, UInt64 company_id)
        {
            List<reportTemplate> ret = new List<reportTemplate>();
            try
            {
                DataTable tbl = worker.SelectTable(table_name, "company_id=" + company_id.ToString(), false, "");
                if (tbl == null || tbl.Rows.Count == 0)
                    return ret;

                foreach (DataRow row in tbl.Rows)
                {
                    reportTemplate tmp = new reportTemplate(worker, row);
                    if (tmp.Id != 0)
                        ret.Add(tmp);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("reportTemplate loadByCompanyId. company_id=" + company_id.ToString() , ex);
                ret = null;
            }
            return ret;
        }
        
        /// <summary>
        /// Builds the '&amp;'-joined parameter string, placing each later pair in front of the text
        /// built so far: with pairs a=1 then b=2 the result is "b=2&amp;a=1".
        /// </summary>
        public string getParamsString()
        {
            string ret = "";
            foreach (var kv in repParams)
            {
                if (ret == "")
                    ret = String.Format("{0}={1}", kv.Key, kv.Value);
                else
                    ret = String.Format("{2}&{0}={1}", kv.Key, kv.Value, ret);
            }
            return ret;
        }
        /// <summary>
        /// Always inserts a new row and replaces Id with the new key. Returns null on success and
        /// an error text otherwise.
        /// </summary>
        public string save(FMWork worker)
        {
            string ret = null;
            try
            {
                // repType must be a key of WebStatic.reportsDict; otherwise nothing is written.
                if (!WebStatic.reportsDict.ContainsKey(repType))
                    return "unknown report type";

                string obj_uids = String.Join(",", selectedObjects);
                string addit_uids = String.Join(",", additionalUids);
                string prms = getParamsString();

                Id = worker.InsertAndLastId(table_name, new List<string>(){"name", "company_id", "period", "obj_uids", "addit_uids", "rep_type", "prms", "auto_gen"},
                    new List<string>()
                    {
                        name
                        , company_id.ToString()
                        , ((int)repTime).ToString()
                        , obj_uids
                        , addit_uids
                        , repType
                        , prms 
                        , autoGenerate?"1":"0"
                    }, "");
                // Id 0 after the insert means the row was not created.
                if (Id == 0)
                    ret = worker.Error;
            }
            catch(Exception ex)
            {
                worker.AddError("save report template", ex);
                ret = "Error";
            }
            return ret;
        }
        /// <summary>
        /// Overwrites every column of the row whose id equals Id. Returns null on success, "Error"
        /// when UpdateWhere returns -1, or the exception message.
        /// </summary>
        public string update(FMWork worker)
        {
            string ret = null;
            try
            {
                if (!WebStatic.reportsDict.ContainsKey(repType))
                    return "unknown report type";

                string obj_uids = String.Join(",", selectedObjects);
                string addit_uids = String.Join(",", additionalUids);
                string prms = getParamsString();
                int res = worker.UpdateWhere(table_name, 
                    new List<string>() { "name", "company_id", "period", "obj_uids", "addit_uids", "rep_type", "prms", "auto_gen" },
                    new List<string>() { name, company_id.ToString(), ((int)repTime).ToString(), obj_uids, addit_uids, repType, prms, autoGenerate ? "1" : "0"}, "id=" + Id.ToString(), "");
                if (res == -1)
                    ret = "Error";
            }
            catch (Exception ex)
            {
                worker.AddError("update report template", ex);
                ret = ex.Message;
            }
            return ret;
        }
        /// <summary>
        /// Returns null in every case, so callers get no status from the delete.
        /// </summary>
        public static string delete(FMWork worker, UInt64 id)
        {
            string ret = null;
            worker.Delete(table_name, "id=" + id.ToString(), "");
            return ret;
        }
        /// <summary>
        /// Removes every template of the company and, like delete, always returns null.
        /// </summary>
        public static string deleteByCompany(FMWork worker, UInt64 company_id)
        {
            string ret = null;
            worker.Delete(table_name, "company_id=" + company_id.ToString(), "");
            return ret;
        }

        /// <summary>
        /// Возвращает страницу отчета, на которую сформировать
        /// </summary>
        /// <returns></returns>
        public string getReportPage()
        {
            string ret = "";
            // The switch compares exactly, so keys must match in case, as in "normaFuel"; an
            // unlisted repType gives an empty string.
            switch (repType)
            {
                case "stops":
                    ret = "StopsReport.aspx";
                    break;
                case "mileage":
                    ret = "MileageReport.aspx";
                    break;
                case "geozones":
                    ret = "GeoZonesEntrancesReport.aspx";
                    break;
                case "routes":
                    ret = "RoutesReport.aspx";
                    break;
                case "motohours":
                    ret = "MotohoursReport.aspx";
                    break;
                case "fuel":
                    ret = "FuelReport.aspx";
                    break;
                case "normaFuel":
                    ret = "NormaFuelReport.aspx";
                    break;
                case "speed":
                    ret = "SpeedAlarmsReport.aspx";
                    break;
                case "worktime":
                    ret = "WorkTimeReport.aspx";
                    break;
                case "shifts":
                    ret = "ShiftsReport.aspx";
                    break;
                case "geozonescontrol":
                    ret = "GeoZonesControlReport.aspx";
                    break;
                case "termo":
                    ret = "TermoReport.aspx";
                    break;
                case "actions":
                    ret = "ActionsReport.aspx";
                    break;
                case "sos":
                    ret = "SosReport.aspx";
                    break;
                case "shake":
                    ret = "ShakeReport.aspx";
                    break;
                case "agro":
                    ret = "AgroReport.aspx";
                    break;
                case "idents":
                    ret = "IdentsReport.aspx";
                    break;
                case "task":
                    ret = "TaskReport.aspx";
                    break;
                case "addequip":
                    ret = "AddEquipReport.aspx";
                    break;
                case "consolidzones":
                    ret = "ConsolidZonesReport.aspx";
                    break;
                case "fueldistribution":
                    ret = "FuelDistributionReport.aspx";
                    break;
                case "weight":
                    ret = "WeightReport.aspx";
                    break;
                case "taho":
                    ret = "TahoReport.aspx";
                    break;
                case "taho_driver":
                    ret = "TahoDriverReport.aspx";
                    break;
                case "events":
                    ret = "EventsReport.aspx";
                    break;
                case "device_work":
                    ret = "DeviceWorkReport.aspx";
                    break;
                case "alarms":
                    ret = "AlarmsReport.aspx";
                    break;
                case "platon":
                    ret = "PlatonReport.aspx";
                    break;
                case "extdevstatus":
                    ret = "ExtendedDeviceStatusReport.aspx";
                    break;
                case "addequipaction":
                    ret = "AddEquipActionReport.aspx";
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Returns an empty string for a missing parameter, so callers cannot tell a missing key
        /// from an empty value.
        /// </summary>
        public string GetParamValueByName(string paramName)
        {
            string ret = "";
            if (!repParams.ContainsKey(paramName))
                return ret;
            ret = repParams[paramName];
            return ret;
        }
    }

    /// <summary>
    /// Builds a table of distinct roll angles for one object, each with its longest roll duration
    /// and the time that duration was recorded.
    /// </summary>
    public class RollReport
    {
        /// <summary>
        /// One result line: the angle, the largest duration found for it, and the date of that
        /// record.
        /// </summary>
        public class RollReportData
        {
            public double rollAngle = 0;
            public double rollDuration = 0;
            public DateTime date = DateTime.MinValue;
        }
        /// <summary>
        /// Adds the header on first use, then the object's name row and either a warning row or the
        /// sorted angle rows. Errors are logged, and column widths are set in finally so they apply
        /// even after a failure.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, NORTALIN.Base.fmSession sess, Structure report, ObjectsManager OM)
        {
            // Fixed widths of the three columns; their sum, 770, becomes the table and header
            // width.
            List<int> par_widths = new List<int>() { 250, 270, 250 };
            try
            {
                int allWidth = 0;
                foreach (int width in par_widths)
                    allWidth += width;

                //make title
                if (report.items.Count == 0)
                {
                    // Unlike reportConstructor, this table uses header 1 and hard-coded column
                    // titles.
                    Table tbl = new Table();
                    tbl.width = allWidth.ToString();
                    tbl.style.font_color = "#4c4c4c";
                    tbl.header = 1;
                    CSSStyle t_css = new CSSStyle();
                    t_css.font_color = "#4c4c4c";
                    t_css.font_bold = true;
                    t_css.width = allWidth;
                    TableRow capt_row = new TableRow(new List<string>() { "Угол наклона (ROLL)","Максимальная длительность (ROLL time)", "Дата" }, t_css);
                    tbl.rows.Add(capt_row);

                    report.items.Add(new itemClass(tbl));
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " +
                    WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);
                    report.rep_name = "Отчет по углам наклона";
                }

                // получим имя объекта и его UID
                FObject obj = OM.getObject(obj_uid);
                // An unknown object adds no rows at all, not even a name row.
                if (obj == null)
                    return report;

                // Sensors are matched by name without regard to case; roll time may be named
                // "roll_time" or "roll time".
                var roll = obj.sensorManager.getSensors("", false).FirstOrDefault(x => x.SensorName.ToLower() == "roll");
                var rollTime = obj.sensorManager.getSensors("", false).FirstOrDefault(x => x.SensorName.ToLower() == "roll_time" || x.SensorName.ToLower() == "roll time");

                CSSStyle obj_css = new CSSStyle();
                obj_css.colspan = 4;
                obj_css.bg_color = "#D7E4F2";
                obj_css.font_size = "14";

                report.items[0].table.rows.Add(new TableRow(new List<string> { obj.object_name }, obj_css));
                // The same style object is reused for the warning row, with its font size cleared
                // and its background changed to pink.
                obj_css.font_size = String.Empty;

                if (roll == null || rollTime == null)
                {
                    obj_css.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string> { "Нет одного из датчиков" }, obj_css));
                    return report;
                }

                // Requests both sensors in one call; records are read with column 0 as a date,
                // column 1 as the roll value and column 2 as the roll time value.
                string sensors = String.Format("s{0},s{1}", roll.sensor_id, rollTime.sensor_id);
                var apiData = obj.sensorManager.GetSensorsData(start, stop, sensors);

                List<RollReportData> lst = new List<RollReportData>();
                // Roll values already reported, compared as raw strings, so "5" and "5.0" would
                // count as different angles.
                HashSet<string> processed = new HashSet<string>();
                for (int i = 0; i < apiData.records.Count; i++)
                {
                    // Empty and "0" angle values are skipped before any grouping.
                    string needValue = apiData.records[i][1];
                    if (String.IsNullOrEmpty(needValue))
                        continue;

                    if (needValue == "0")
                        continue;

                    if (processed.Contains(needValue))
                        continue;
                    
                    // Collects every record with exactly the same angle string, then keeps the
                    // largest duration. Because of >=, ties go to the later record: durations 3,
                    // 7, 7 at t1, t2, t3 give 7 at t3.
                    var allSamples = GetSampleRows(needValue, apiData.records);
                    RollReportData rep = new RollReportData();
                    rep.rollAngle = WebStatic.StrToDbl(needValue);
                    foreach (var sample in allSamples)
                    {
                        double dur = WebStatic.StrToDbl(sample[2]);
                        if (dur >= rep.rollDuration)
                        {
                            rep.rollDuration = dur;
                            rep.date = Convert.ToDateTime(sample[0]);
                        }
                    }
                    // An angle string other than "0" that still converts to 0 is only logged for
                    // debugging and is otherwise processed normally.
                    if (rep.rollAngle == 0)
                        worker.AddDebug("angle=0", needValue);

                    // If no duration reached 0 or more, the date stays MinValue and the angle is
                    // left out of the report.
                    if (rep.date == DateTime.MinValue)
                        continue;

                    lst.Add(rep);
                    processed.Add(needValue);
                }

                // Rows are listed by ascending numeric angle, not in the order the records
                // arrived.
                lst = lst.OrderBy(x => x.rollAngle).ToList();
                foreach (var rep in lst)
                {
                    TableRow tr = new TableRow(new List<string>() { rep.rollAngle.ToString(), rep.rollDuration.ToString(), rep.date.ToString() }, new CSSStyle());
                    report.items[0].table.rows.Add(tr);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getRollReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            finally
            {
                // Widths are set only when a table exists, which is the case whenever the header
                // was created.
                if (report.items.Count > 0)
                {
                    report.items[0].table.setWidthToCells(par_widths);
                }
            }
            
            return report;
        }
        /// <summary>
        /// Returns the records whose column 1 equals needValue exactly, keeping their original
        /// order.
        /// </summary>
        private static List<List<string>> GetSampleRows(string needValue, List<List<string>> allSamples)
        {
            List<List<string>> ret = new List<List<string>>();
            foreach (var row in allSamples)
            {
                if (row[1] == needValue)
                    ret.Add(row);
            }
            return ret;
        }
    }
}
