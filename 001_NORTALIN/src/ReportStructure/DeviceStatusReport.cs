/*
 * Builds a device status table by appending one numbered row per call for the given object, and
 * the first call creates the header and report name. A row shows group, object name, connection
 * status, and the last packet time and last send time, each coloured by how recent it is. An
 * object counts as connected when either time lies within inactive_hours of now, and the out
 * parameter passes this on so a total can be counted. addTotal appends a bold summary row,
 * spanning all columns, with given total and connected counts.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    public class DeviceStatusReport
    {
        /// <summary>
        /// Six column widths, summing to 905, applied to the table after each call.
        /// </summary>
        static List<int> table_widths = new List<int>{35, 200, 200, 130, 170, 170};

        /// <summary>
        /// Отчет по объекту "Состояние устройства"
        /// </summary>
        /// <param name="worker">worker</param>
        /// <param name="start">время начала</param>
        /// <param name="stop">время конца</param>
        /// <param name="obj_uid">id объекта</param>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, NORTALIN.Base.fmSession sess, out Boolean isConnected, int inactive_hours, Structure report, ObjectsManager OM)
        {
            isConnected = false;
            try
            {
                //считаем ширину таблицы
                int table_w = 0;
                foreach (int width_col in table_widths) table_w += width_col;

                // Header and name are created only when the report has no items, so later calls
                // append to report.items[0].table.
                if (report.items.Count == 0)
                {
                    //шапка таблицы
                    Table table = new Table();
                    table.style.font_color = "#4c4c4c";
                    table.header = 1;

                    CSSStyle head_row_style = new CSSStyle();
                    head_row_style.font_color = "#4c4c4c";
                    head_row_style.font_bold = true;
                    head_row_style.width = table_w;
                    TableRow head = new TableRow(new List<string>{"#",NORTALIN.Web.WebStatic.lang.translate("Group", sess.Lang),
						NORTALIN.Web.WebStatic.lang.translate("Object", sess.Lang),
                        NORTALIN.Web.WebStatic.lang.translate("Status", sess.Lang),
                        NORTALIN.Web.WebStatic.lang.translate("LastPakTime", sess.Lang),
                        NORTALIN.Web.WebStatic.lang.translate("LastSendTime", sess.Lang)
                    }, head_row_style);
                    table.rows.Add(head);
                   
                    report.items.Add(new itemClass(table));
                    report.rep_name = NORTALIN.Web.WebStatic.lang.translate("DeviceStatusReport", sess.Lang);
                }
                // The caption is rewritten on every call with the current UTC time shifted by the
                // session time zone plus a GMT suffix.
                report.rep_data = string.Format("{0}: {1}",NORTALIN.Web.WebStatic.lang.translate("Time", sess.Lang), worker.GetCultureDateTime(System.DateTime.UtcNow.AddHours(sess.Time_zone), sess.Lang)) + Structure.GetGMTStringForReport(sess.Time_zone);
                NORTALIN.Base.FObject obj = OM.getObject(obj_uid);

                // An unknown object adds no row and leaves isConnected false.
                if (obj == null) return report;

                //имя объекта
                string obj_name = obj.object_name;

                //группа в которую входит объект         
                string grp_name = NORTALIN.Web.WebStatic.getGroupName(worker, obj.group_id);

                // MinValue marks a time that getLastPacketTimes did not find, and every check
                // below treats it as absent.
                DateTime last_blob_time = DateTime.MinValue;
                DateTime last_sended_blob_time = DateTime.MinValue;
                NORTALIN.Web.WebStatic.getLastPacketTimes(worker, obj.oid, out last_blob_time, out last_sended_blob_time);

                string last_blob_time_str = "";
                string last_sended_blob_time_str = "";
                string state = "";
                string last_blob_time_back_color = "";
                string last_sended_blob_time_back_color = "";

                string conn_cap = NORTALIN.Web.WebStatic.lang.translate("ObjConn", sess.Lang);
                string disconn_cap = NORTALIN.Web.WebStatic.lang.translate("ObjNotConn", sess.Lang);

                bool connected = false;

                // состояние "Связь есть" - когда была хоть какая-то связь в течение inactive_hours часов
                if (last_blob_time != DateTime.MinValue)
                    if((DateTime.UtcNow - last_blob_time).TotalHours < inactive_hours)
                    {
                        connected = true;
                    }

                // Either recent time alone is enough, so a stale packet time with a recent send
                // time still shows as connected.
                if (last_sended_blob_time != DateTime.MinValue)
                    if ((DateTime.UtcNow - last_sended_blob_time).TotalHours < inactive_hours)
                    {
                        connected = true;
                    }

                // значение ячейки в таблице "Состояние"
                if (connected)
                {
                    state = conn_cap;
                    last_blob_time_back_color = CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                }
                else
                {
                    state = disconn_cap;
                    last_blob_time_back_color = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                }



                // если нет ни одного времени - пишем "нет данных", устанавливаем фон ячейки
                if (last_sended_blob_time == DateTime.MinValue && last_blob_time == DateTime.MinValue)
                {
                    state = NORTALIN.Web.WebStatic.lang.translate("NoData", sess.Lang).ToString();
                    last_blob_time_back_color = CSSStyle.colorToHex(System.Drawing.Color.LightGray);

                }

                //цвета ячеек времени с учетом интервала
                if (last_blob_time != DateTime.MinValue)
                {
                    DateTime last_time = last_blob_time;
                    if ((System.DateTime.UtcNow - last_time).TotalHours < inactive_hours)
                        last_blob_time_str = CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                    else
                        last_blob_time_str = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);

                }

                if (last_sended_blob_time != DateTime.MinValue)
                {
                    DateTime last_time = last_sended_blob_time;
                    if ((System.DateTime.UtcNow - last_time).TotalHours < inactive_hours)
                        last_sended_blob_time_str = CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                    else
                        last_sended_blob_time_str = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);

                }

                // The row number is the current row count, which includes the header, so the first
                // object gets 1. Absent times become empty cells, and present ones are shifted
                // into the session time zone.
                TableRow new_row = new TableRow(new List<string>{report.items[0].table.rows.Count.ToString(),grp_name,obj_name, state,
                    last_blob_time == DateTime.MinValue ? "" : worker.GetCultureDateTime(last_blob_time.AddHours(sess.Time_zone), sess.Lang),
                    last_sended_blob_time == DateTime.MinValue ? "" : worker.GetCultureDateTime(last_sended_blob_time.AddHours(sess.Time_zone), sess.Lang)
                }, new CSSStyle());

                // Cells 3, 4 and 5 are status, last packet time and last send time, matching the
                // header order.
                new_row.cells[3].style.bg_color = last_blob_time_back_color;

                //запись в отчет соответствующих цветов в строке
                new_row.cells[4].style.bg_color = last_blob_time_str;

                new_row.cells[5].style.bg_color = last_sended_blob_time_str;

                report.items[0].table.rows.Add(new_row);
                // Assigned only after the row is added, so an exception leaves it false.
                isConnected = connected;
            }
            catch (Exception exp)
            {
                worker.AddError("getDeviceStatusReport. obj_uid=" + obj_uid.ToString(), exp);
            }

            // Widths are applied whenever a table exists, even after an error.
            if (report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(table_widths);
            }

            return report;
        }

        /// <summary>
        /// Appends a bold summary row spanning six columns with the given total and connected
        /// counts. Any exception, such as a report without items, is swallowed and the report is
        /// returned unchanged.
        /// </summary>
        public static Structure addTotal(NORTALIN.Base.fmSession sess, int total_obj_count, int active_obj_count, Structure report)
        {
            try
            {
                CSSStyle new_row_style = new CSSStyle();
                new_row_style.font_bold = true;
                new_row_style.colspan = 6;
                List<TableRow> tr = report.items[0].table.rows;
                List<string> cells = new List<string>();
                cells.Add(NORTALIN.Web.WebStatic.lang.translate("InTotal", sess.Lang) +
                    ": " + total_obj_count.ToString() + ". " + NORTALIN.Web.WebStatic.lang.translate("ObjConn", sess.Lang) + ": " + active_obj_count.ToString());
                // The row goes into the same table as the object rows, after them.
                tr.Add(new TableRow(cells, new_row_style));
            }
            catch { }
            return report;
        }
    }
}
