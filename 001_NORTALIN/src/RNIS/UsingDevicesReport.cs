/*
 * Builds the equipment usage report. getObjState turns one tracked object into an objectState row:
 * names come from the objects manager and lookup tables, and the status comes from the age of its
 * last packets. getReport turns a list of these rows into a table, either flat or split into
 * sections per municipal district. The caller collects objectState values first and then passes
 * the list to getReport. The status text and color chosen in getObjState are what getReport shows
 * in the last column.
 */
using System;
using System.Collections.Generic;

using NORTALIN.Base;
using NORTALIN.ReportStructure;
using NORTALIN.Web;

namespace NORTALIN.RNIS
{
    public class UsingDevicesReport
    {
        /// <summary>
        /// One report row. status_int is 0 for no data, 1 for not connected and 2 for connected.
        /// </summary>
        public class objectState
        {
            public String distr_name;
            public UInt64 distr_uid;
            public String owner_name;
            public UInt64 owner_uid;
            public String obj_name;
            public UInt64 obj_uid;
            public String gos_num;
            public String status;
            public String status_color;
            public Int32 status_int;

            /// <summary>
            /// вернуть подмассив для данного массива, отфильтрованный по муниципальному образованию
            /// </summary>
            /// <param name="all"></param>
            /// <returns></returns>
            public List<objectState> filterByDistrict(List<objectState> all)
            {
                // Returns every entry whose district matches this entry's district, including this
                // entry itself, in the input order.
                List<objectState> list_res = new List<objectState>();
                foreach (objectState one_ios in all) if (one_ios.distr_uid == distr_uid) list_res.Add(one_ios);
                return list_res;
            }
        }
        /// <summary>
        /// Returns null when OM is given but does not know obj_uid. When OM is null, only the
        /// status fields are filled and the names and ids stay unset. The report parameter is not
        /// read.
        /// </summary>
        public static objectState getObjState(FMWork worker, UInt64 obj_uid, fmSession sess, Int32 inactive_hours, Structure report, ObjectsManager OM)
        {
            objectState ios = null;
            try
            {
                ios = new objectState();
                if (OM != null)
                {
                    FObject obj = OM.getObject(obj_uid);
                    if (obj == null) return null;
                    ios.obj_name = obj.object_name;
                    ios.obj_uid = obj_uid;
                    ios.owner_name = worker.SelectField("f_rnis_balansowner", "name", "uid=" + obj.RNISOwner.ToString(), "");
                    ios.owner_uid = obj.RNISOwner;
                    ios.gos_num = obj.getObjectProperty("state_number");
                    ios.distr_name = worker.SelectField("f_rnis_district", "name", "uid=" + obj.RNISDistrict.ToString(), "");
                    ios.distr_uid = obj.RNISDistrict;
                    // Removes the plate in parentheses plus one space from the name. For example,
                    // "(A123BC) Bus" with plate A123BC becomes "Bus".
                    ios.obj_name = ios.obj_name.Replace("(" + ios.gos_num + ") ", "");
                }
                DateTime last_dt, start_dt;
                WebStatic.getLastPacketTimes(worker, obj_uid, out last_dt, out start_dt);
                string status = "";
                string status_color = "";
                string color_last = "";
                string color_start = "";
                string status_str_connect_ok = WebStatic.lang.translate("ObjConn", sess.Lang);
                string status_str_procerr = WebStatic.lang.translate("ObjNotConn", sess.Lang);
                Boolean all_connect = false;
                // Either packet time counts. The object is treated as connected if its start or
                // its last packet time is less than inactive_hours before the current UTC time.
                // With inactive_hours 24, a last packet 5 hours old gives connected.
                if (start_dt != DateTime.MinValue)
                {
                    DateTime t = start_dt;
                    if ((DateTime.UtcNow - t).TotalHours < inactive_hours)
                        all_connect = true;
                }
                if (last_dt != DateTime.MinValue)
                {
                    DateTime t = last_dt;
                    if ((DateTime.UtcNow - t).TotalHours < inactive_hours)
                        all_connect = true;
                }

                if (all_connect)
                {
                    status = status_str_connect_ok;
                    status_color = CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                    ios.status_int = 2;
                }
                else
                {
                    status = status_str_procerr;
                    status_color = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                    ios.status_int = 1;
                }
                // Checked after the connected/not-connected choice so that an object with neither
                // time overrides it with gray "NoData" and status_int 0.
                if (start_dt == DateTime.MinValue && last_dt == DateTime.MinValue)
                {
                    status = WebStatic.lang.translate("NoData", sess.Lang).ToString();
                    status_color = CSSStyle.colorToHex(System.Drawing.Color.LightGray);
                    ios.status_int = 0;
                }

                if (last_dt != DateTime.MinValue)
                {
                    DateTime t = last_dt;
                    if ((DateTime.Now - t).TotalHours < inactive_hours) color_last =
                        CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                    else color_last = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                }
                if (start_dt != DateTime.MinValue)
                {
                    DateTime t = start_dt;
                    if ((DateTime.Now - t).TotalHours < inactive_hours) color_start =
                        CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                    else color_start = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                }
                ios.status = status;
                ios.status_color = status_color;
            }
            catch (Exception ex)
            {
                worker.AddError("UsingDevicesReport getObjState. obj_uid=" + obj_uid.ToString(), ex);
            }
            // An exception after the object was created returns a partly filled objectState
            // instead of null, and logs the error with the object id.
            return ios;
        }
        public static Structure getReport(FMWork worker, DateTime date, List<objectState> obj_info, Boolean group_by_distr)
        {
            // Six columns for the flat table. In grouped mode the district column is dropped,
            // because the district name moves into section rows.
            List<int> widths = new List<int>() { 50, 200, 200, 130, 100, 170 };
            if (group_by_distr) widths = new List<Int32>() { 50, 300, 170, 100, 170 };
            Structure report = new Structure();
            report.rep_data = date.ToLongDateString();
            try
            {
                Int32 all_width = 0;
                foreach (int w in widths) all_width += w;
                Table tbl = new Table();
                tbl.style.font_color = "#4c4c4c";
                tbl.header = 1;
                CSSStyle st = new CSSStyle();
                st.font_color = "#4c4c4c";
                st.font_bold = true;
                st.width = all_width;
                TableRow header = new TableRow(new List<String>(){"#","Муниципальное образование","Балансодержатель","Марка и модель ТС","Гос. номер ТС", "Статус оборудования"},
                    st);
                if (group_by_distr) header = new TableRow(new List<String>() { "#", "Балансодержатель", "Марка и модель ТС", "Гос. номер ТС", "Статус оборудования" }, st);
                tbl.rows.Add(header);
                report.items.Add(new itemClass(tbl));
                report.rep_name = "Отчет об использовании оборудования";

                Int32 i = 1;
                // In flat mode, rows are numbered from 1 in list order and the status cell, index
                // 5, gets the color chosen in getObjState.
                if (!group_by_distr)
                {
                    foreach (objectState ios in obj_info)
                    {
                        TableRow row_new = new TableRow(new List<String>() {i.ToString(), ios.distr_name,
                            ios.owner_name, ios.obj_name, ios.gos_num, ios.status},
                        new CSSStyle());
                        row_new.cells[5].style.bg_color = ios.status_color;
                        i++;
                        report.items[0].table.rows.Add(row_new);
                    }
                }
                else
                {
                    // - group by distr
                    List<UInt64> distr_list = new List<UInt64>();
                    foreach (objectState ios in obj_info)
                    {
                        // distr_list holds districts already output, so each district gets one
                        // section, in order of its first appearance in obj_info.
                        if (distr_list.Contains(ios.distr_uid)) continue;
                        distr_list.Add(ios.distr_uid);
                        // соберем все в этом элементе
                        i = 1;
                        List<objectState> ios_list = ios.filterByDistrict(obj_info);
                        CSSStyle st2 = new CSSStyle();
                        // The section title row spans all columns of the grouped layout, which is
                        // 5.
                        st2.colspan = widths.Count;
                        st2.bg_color = "#D7E4F2";//light blue
                        st2.font_size = "14";
                        st2.width = all_width;
                                            report.items[0].table.rows.Add(new TableRow(new List<String>() {"Муниципальное образование: "+ios.distr_name},
                        st2));
                        foreach (objectState iss in ios_list)
                        {
                            TableRow row_new = new TableRow(new List<String>() {i.ToString(),
                            iss.owner_name, iss.obj_name, iss.gos_num, iss.status},
                        new CSSStyle());
                            // In grouped mode the status cell is index 4, because the district
                            // column is gone.
                            row_new.cells[4].style.bg_color = iss.status_color;
                            i++;
                            report.items[0].table.rows.Add(row_new);
                        }
                    }
                }
            }
            catch (Exception ex) { worker.AddError("UsingDevicesReport getReport", ex); }
            // The header table is added first inside the try, so item 0 exists unless the failure
            // came before that point. Widths are applied even when row building failed partway.
            if (report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(widths);
            }
            return report;
        }
    }
}
