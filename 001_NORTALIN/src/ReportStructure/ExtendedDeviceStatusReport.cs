/*
 * Builds one object's share of a device status report: a 13-cell row with company, group, terminal
 * details, block flag, connection status and last packet and last GPS times, with status cells
 * colored green, coral or gray. When showSensors is set, it also adds a five-column table of the
 * object's sensors with their last values and times. getReport is called per object with the same
 * Structure. Without sensors, every object's row goes into the first table in report.items; with
 * sensors, each object gets its own main table followed by its sensor table. The flag all_have
 * gathers every problem found and, with onlyWithError, decides whether anything is added.
 * getSensorsInfoOLD builds sensor values from database tables into an ApiObjInfo sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using NORTALIN.Web;
using NORTALIN.Sensors;
using NORTALIN.Base;
using System.Drawing;
using System.Data;


namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Holds no state except the two static width lists shared by every call.
    /// </summary>
    public class ExtendedDeviceStatusReport
    {
        /// <summary>
        /// Widths for the 13 cells of the main row, in the same order as the header and data rows.
        /// Their sum, 1445, becomes the header style width.
        /// </summary>
        static List<int> table_widths = new List<int> { 35, 130, 130, 130, 100, 120, 80, 120, 70, 100, 90, 170, 170 };

        /// <summary>
        /// Widths for the five sensor table columns (Name, Value, LastPakTime, TypeSensor, Inputs).
        /// Their sum, 1320, is the sensor table width.
        /// </summary>
        static List<int> table2_widths = new List<int> { 300, 170, 200, 250, 400 };
        /// <summary>
        /// Adds one object to the report and returns the same Structure. obj_num is printed in the
        /// first cell, and inactive_hours is the age limit that separates fresh timestamps from
        /// stale ones. onlyWithError limits output to objects with at least one problem.
        /// </summary>
        public static Structure getReport(FMWork worker,
            DateTime start,
            DateTime stop,
            ulong obj_uid,
            fmSession sess,
            int inactive_hours,
            bool showSensors,
            int obj_num,
            Structure report,
            ObjectsManager OM, bool onlyWithError = false)
        {
            try
            {
                // Summed on every call, because the header style needs the total width.
                int table_width = 0;
                foreach (int w in table_widths)
                {
                    table_width += w;
                }
                bool HaveSensors = false;
                bool ManyT = false;

                Table t = new Table();
                // HaveSensors means this call must start a fresh main table with its own header.
                // That is true for the first object when sensors are off, and for every object
                // when sensors are on.
                if (!showSensors && report.items.Count == 0)
                {
                    HaveSensors = true;
                }

                // With sensors off and a table already present, rows are appended to that first
                // table, so all objects share one header.
                if (!showSensors && report.items.Count > 0)
                    t = report.items[0].table;

                if (showSensors) HaveSensors = true;


                // ManyT marks that t still has to be added to report.items. It is cleared once t
                // is placed before a sensor table.
                if (HaveSensors)
                {
                    ManyT = true;
                }
                // Name and timestamp are rewritten on every call; the timestamp is the current UTC
                // time shifted by the session time zone in hours.
                report.rep_name = WebStatic.lang.translate("DeviceStatusReport", sess.Lang);

                report.rep_data = String.Format("{0}: {1}",WebStatic.lang.translate("Time", sess.Lang),
                                                worker.GetCultureDateTime(DateTime.UtcNow.AddHours(sess.Time_zone), sess.Lang))
                                                  + Structure.GetGMTStringForReport(sess.Time_zone);
                FObject obj = OM.getObject(obj_uid);
                // An unknown uid returns the report with only its name and timestamp updated.
                if (obj == null)
                    return report;
                #region 1
                bool blocked = false;
                // The object counts as blocked whenever its block_time field is non-empty,
                // whatever that value is.
                string blocked_time = worker.SelectField("f_objects", "block_time", "object_id=" + obj.oid.ToString());
                if (!String.IsNullOrEmpty(blocked_time)) blocked = true;

                string company = WebStatic.getCompanyNameByObjectId(worker, obj.oid);
                string name = obj.object_name;
                string group = WebStatic.getGroupName(worker, obj.group_id);
                DateTime up_ts_s = DateTime.MinValue;
                DateTime gps_ts_s = DateTime.MinValue;
                // A time left at DateTime.MinValue means no packet of that kind was found.
                WebStatic.getLastPacketTimes(worker, obj.oid, out up_ts_s, out gps_ts_s);

                string status = "";
                string bc_status = "";
                string ts_status = "";
                string gps_status = "";
                string blocked_status = "";
                string conn = WebStatic.lang.translate("ObjConn", sess.Lang);
                string notconn = WebStatic.lang.translate("ObjNotConn", sess.Lang);
                // have_not_active becomes true when at least one of the two timestamps is younger
                // than inactive_hours, and it selects the "ObjConn" status.
                bool have_not_active = false;
                bool all_have = false;
                // Example: with inactive_hours 24, a packet 30 hours old and a GPS fix 2 hours
                // old, the GPS check sets the flag, so the status is "ObjConn" in green.
                if (up_ts_s != DateTime.MinValue)
                {
                    if ((DateTime.UtcNow - up_ts_s).TotalHours < inactive_hours)
                    {
                        have_not_active = true;
                    }
                }
                if (gps_ts_s != DateTime.MinValue)
                {
                    if ((DateTime.UtcNow - gps_ts_s).TotalHours < inactive_hours)
                    {
                        have_not_active = true;
                    }
                }
                // The Banned cell is coral for blocked objects and green otherwise; blocking also
                // counts as a problem for onlyWithError.
                blocked_status = blocked ?  CSSStyle.colorToHex(System.Drawing.Color.LightCoral) : CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                if (blocked)
                    all_have = true;
                if(have_not_active)
                {
                    status = conn;
                    ts_status = CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                }
                else
                {
                    status = notconn;
                    ts_status = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                    all_have = true;
                }
                // With neither timestamp present, the status is replaced by NoData in gray,
                // whatever the checks above chose.
                if(gps_ts_s == DateTime.MinValue && up_ts_s == DateTime.MinValue)
                {
                    status = WebStatic.lang.translate("NoData",sess.Lang);
                    ts_status = CSSStyle.colorToHex(System.Drawing.Color.LightGray);
                    all_have = true;
                }
                
                #endregion
              
                // Each time cell is colored on its own: green when younger than inactive_hours,
                // coral and a problem otherwise. A missing time leaves its color as an empty
                // string.
                if (up_ts_s != DateTime.MinValue)
                {
                    DateTime ts_s = (DateTime)up_ts_s;
                    if ((DateTime.UtcNow - ts_s).TotalHours < inactive_hours)
                        bc_status = CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                    else
                    {
                        bc_status = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                        all_have = true;
                    }
                }
                if (gps_ts_s != DateTime.MinValue)
                {
                    DateTime gps_s = (DateTime)gps_ts_s;
                    if ((DateTime.UtcNow - gps_s).TotalHours < inactive_hours)
                        gps_status = CSSStyle.colorToHex(System.Drawing.Color.LightGreen);
                    else
                    {
                        gps_status = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                        all_have = true;
                    }
                }
                if (showSensors)//сенсоры
                {
                    
                    ApiObjInfo sinf = NORTALIN.Web.FOI.getSensorsInfo(worker, sess, obj, sess.Current_company);
                    // With any result other than "Ok" no sensor table is built, ManyT stays set,
                    // and t is added further down.
                    if (sinf.result == "Ok")
                    {
                        // t goes into the report before t2, so the object's main table comes
                        // before its sensor table. Clearing ManyT stops the second add further
                        // down. This add happens before the onlyWithError check.
                        if (ManyT)
                        {
                            report.items.Add(new itemClass(t));
                            ManyT = false;
                        }
                        Table t2 = new Table();
                        int table_width2 = 0;
                        foreach (int w in table2_widths)
                        {
                            table_width2 += w;
                        }
                        t2.style.font_color = "#4c4c4c";
                        t2.name = WebStatic.lang.translate("Sensors", sess.Lang);
                        t2.table_type = 2;
                        t2.header = 1;
                        CSSStyle h_style_1 = new CSSStyle();
                        h_style_1.font_color = "#4c4c4c";
                        h_style_1.font_bold = true;
                        h_style_1.width = table_width2;
                        CSSStyle arrw = new CSSStyle();
                        arrw.colspan = 5;
                        arrw.font_size = "14";
                        arrw.font_bold = true;
                        // Title row spanning all five columns, followed by the column header row.
                        t2.rows.Add(new TableRow(new List<string> {WebStatic.lang.translate("Sensors",sess.Lang) },arrw));

                        TableRow head2 = new TableRow(new List<string> { WebStatic.lang.translate("Name", sess.Lang),
                            WebStatic.lang.translate("Value", sess.Lang), WebStatic.lang.translate("LastPakTime", sess.Lang),
                        WebStatic.lang.translate("TypeSensor", sess.Lang), WebStatic.lang.translate("Inputs", sess.Lang)
                        }, h_style_1);
                        t2.rows.Add(head2);
                        t2.style.margin = "10 0 0 0";
                        for (int ch = 0; ch < sinf.sensors.Count; ++ch)
                        {
                            // The sensor object supplies the inputs and type; the name, value and
                            // time come from sinf.
                            NORTALIN.Sensors.Fsensor sensor = obj.sensorManager.getSensor(sinf.sensors[ch].sid);
                            string insens = "";
                            // The Inputs column joins the names of the input sensors with ", " and
                            // skips entries without a SensorIn. For gps and address sensors it
                            // stays empty. Example: inputs A, (none), B give "A, B".
                            if (sensor.InSensors != null)
                            {
                                if (sensor.sensor_sys_name_simple == "gps" || sensor.sensor_sys_name_simple == "address")
                                {
                                    insens = "";
                                }
                                else
                                {
                                    foreach (SensorInDescr SID in sensor.InSensors)
                                    {
                                        if (SID.SensorIn == null)
                                        {
                                        }
                                        else
                                        {
                                            string s_in = SID.SensorIn.SensorName;
                                            if (insens == "")
                                                insens = s_in;
                                            else
                                                insens = insens + ", " + s_in;
                                        }
                                    }
                                }
                            }
                            // Time cell color: green by default, silver when the sensor has no
                            // time. It turns coral when the time is more than inactive_hours old;
                            // the test is strict, so a time exactly at the limit stays green.
                            // Coral also marks a problem.
                            string redCol = CSSStyle.colorToHex(Color.LightGreen);
                            if (sinf.sensors[ch].dtt != DateTime.MinValue)
                            {
                                if ((DateTime.UtcNow - sinf.sensors[ch].dtt).TotalHours > inactive_hours)
                                {
                                    redCol = CSSStyle.colorToHex(Color.LightCoral);
                                    all_have = true;
                                }
                            }
                            else
                                redCol = CSSStyle.colorToHex(Color.Silver);
                            // Value and time are left blank for a sensor with no time; the time is
                            // shown in the session time zone.
                            TableRow ts_row = new TableRow(new List<string> { 
                                                sinf.sensors[ch].name, 
                                                sinf.sensors[ch].dtt== DateTime.MinValue ? "" : sinf.sensors[ch].val,
                                                sinf.sensors[ch].dtt== DateTime.MinValue ? "" : worker.GetCultureDateTime(sinf.sensors[ch].dtt.AddHours(sess.Time_zone), sess.Lang),
                                                 WebStatic.lang.translate(sensor.Sensor_Type, sess.Lang),insens}, new CSSStyle());
                            // Only the third cell, the last packet time, gets the color.
                            ts_row.cells[2].style.bg_color = redCol;

                            t2.rows.Add(ts_row);
                        }
                        // At this point all_have already includes the object-level checks and
                        // every sensor, so the sensor table is filtered the same way as the main
                        // row.
                        if (onlyWithError == false || (onlyWithError == true && all_have == true)) // группировка по ошибкам
                        {
                            t2.setWidthToCells(table2_widths);
                            t2.width = table_width2.ToString();
                            report.items.Add(new itemClass(t2));
                        }
                    }
                }

                // Cells 9 to 12 are Banned, Status, last packet time and last GPS time; they are
                // colored right below.
                TableRow t_row = new TableRow(new List<string> { 
                    obj_num.ToString(), 
                    company,
                    group,
                    name,
                    WebStatic.getProtocolName(worker, obj.protocol_id),
                    obj.IMEI, obj.getObjectProperty("state_number"),
                    obj.getObjectProperty("tel_number"),
                    obj.getObjectProperty("terminal_password"),
                    blocked ? WebStatic.lang.translate("Yes",sess.Lang) : WebStatic.lang.translate("No",sess.Lang) ,
                    status, 
                    up_ts_s== DateTime.MinValue ? "" : worker.GetCultureDateTime(up_ts_s.AddHours(sess.Time_zone), sess.Lang),
                    gps_ts_s== DateTime.MinValue ? "" : worker.GetCultureDateTime(gps_ts_s.AddHours(sess.Time_zone), sess.Lang)}, new CSSStyle());
                //красим
                t_row.cells[9].style.bg_color = blocked_status;
                t_row.cells[10].style.bg_color = ts_status;
                t_row.cells[11].style.bg_color = bc_status;
                t_row.cells[12].style.bg_color = gps_status;

                // Same filter as for the sensor table; if it fails, the object's row is not added
                // anywhere.
                if (onlyWithError == false || (onlyWithError == true && all_have == true)) // группировка по ошибкам
                {
                    // Adds t here when no sensor table was built for this object.
                    if (ManyT)
                        report.items.Add(new itemClass(t));
                    // A fresh table turns the report to landscape and gets the 13-column header
                    // row before the data row.
                    if (HaveSensors)
                    {
                        report.land_scape = true;
                        t.style.font_color = "#4c4c4c";
                        t.header = 1;
                        CSSStyle h_style_1 = new CSSStyle();
                        h_style_1.font_color = "#4c4c4c";
                        h_style_1.font_bold = true;
                        h_style_1.width = table_width;

                        TableRow head2 = new TableRow(new List<string> { "#", 
                        WebStatic.lang.translate("Company", sess.Lang),
                        WebStatic.lang.translate("Group",sess.Lang), 
                        WebStatic.lang.translate("Object", sess.Lang), 
                        WebStatic.lang.translate("TypeTermimal", sess.Lang), 
                    "IMEI", WebStatic.lang.translate("property_state_number_name", sess.Lang), 
                    WebStatic.lang.translate("PhoneNumber", sess.Lang), 
                    WebStatic.lang.translate("Password", sess.Lang), 
                    WebStatic.lang.translate("Banned", sess.Lang),
                        WebStatic.lang.translate("Status", sess.Lang)
                        ,WebStatic.lang.translate("LastPakTime", sess.Lang), 
                    WebStatic.lang.translate("LastSendTime", sess.Lang)}, h_style_1);
                        t.rows.Add(head2);
                        t.style.margin = "20 0 0 0";
                    }
                    // Widths are reapplied to every cell of t on each call, so appended rows match
                    // the header.
                    t.rows.Add(t_row);
                    t.setWidthToCells(table_widths);

                }
            }
            catch (Exception ex)
            {
                // Any exception is logged with the uid, and the report is returned with whatever
                // was added before the failure.
                worker.AddError("ExtendedDeviceStatusReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            return report;
        }


        /// <summary>
        /// Builds an ApiObjInfo for one object by joining f_sensors with f_sensors_types. Each
        /// sensor's last value comes from f_o_i, with a fallback to the sensor's own last state,
        /// and GetParamD turns each row into an entry. result is set to "Ok" only when no exception
        /// occurred.
        /// </summary>
        internal static ApiObjInfo getSensorsInfoOLD(FMWork worker, fmSession sess, FObject obj, ulong company_id)
        {
            ApiObjInfo obj_info = new ApiObjInfo();
            obj_info.sensors = new List<OIdynamic>();
            obj_info.oid = obj.oid;
            try
            {
                // One row per sensor of the object, with type data joined through sensor_type_id.
                DataTable dt = worker.SelectTable(new List<string> { "f_sensors", "f_sensors_types" }, new List<string> { "f_sensors.object_id as oid", "f_sensors.sensor_id as sid",
                                                                                        "f_sensors.sensor_name", "f_sensors.icon", 
                                                                                        "f_sensors.sensor_units", "f_sensors.sensor_vis", 
                                                                                        "f_sensors_types.sensor_units_type", "f_sensors_types.sensor_sys_name", 
                                                                                        "f_sensors_types.sensor_icon","f_sensors_types.sensor_class" },
                                                                                            "f_sensors.object_id=" + obj.oid + " AND f_sensors.sensor_type_id=f_sensors_types.sensor_type_id");
                if (dt != null)
                {
                    // Extra columns that GetParamD reads as value, text value, time and state.
                    dt.Columns.Add("val"); dt.Columns.Add("tval"); dt.Columns.Add("dt"); dt.Columns.Add("st");
                    // Loaded once, then searched per sensor by sid.
                    DataTable dt_s = worker.SelectTable("f_o_i", "oid=" + obj.oid);
                    foreach (DataRow dr in dt.Rows)
                    {
                        string cl = dr["sensor_class"].ToString();
                        ulong sid = ulong.Parse(dr["sid"].ToString());
                        Fsensor sens = obj.sensorManager.getSensor(sid);
                        // Rows with sid 0 are skipped entirely.
                        if (sid != 0)
                        {
                            // Only the first matching f_o_i row is used.
                            DataRow[] data = dt_s.Select("sid=" + sid);
                            if (data != null && data.Length > 0)
                            {
                                dr["val"] = data[0]["val"];
                                dr["tval"] = data[0]["tval"];
                                dr["dt"] = data[0]["dt"];
                                dr["st"] = data[0]["st"];
                            }
                            else
                            {
                                // Fallback when f_o_i has no row: the sensor's last state as a
                                // time and value pair, with state "5". If the call fails or the
                                // sensor is missing, it keeps MinValue and 0.
                                KeyValuePair<DateTime, double> dict = new KeyValuePair<DateTime, double>(DateTime.MinValue, 0);
                                try
                                {
                                    object obj_ = sens.GetSensorData(DateTime.UtcNow, DateTime.UtcNow, "lastsensorstate");
                                    if (obj_ != null)
                                        dict = (KeyValuePair<DateTime, double>)obj_;
                                }
                                catch { }
                                dr["val"] = dict.Value;
                                dr["tval"] = "";
                                dr["dt"] = worker.GetDateTime(dict.Key);
                                dr["st"] = "5";
                            }
                            OIdynamic o = null;
                            if (sens != null)
                            {
                                // Address sensors get their own FMAclient for the company and
                                // language, and the row's oid is set to 0 before conversion.
                                if (cl == "f_sensor_address")
                                {
                                    Base.FMAclient fms = new NORTALIN.Base.FMAclient(worker, company_id, sess.Lang);
                                    sens.FMA = fms;
                                    dr["oid"] = 0;
                                }
                                o = sens.GetParamD(worker, dr);
                            }

                            // Sensors without a sensor object, or whose conversion returns null,
                            // are left out.
                            if (o != null)
                            {
                                obj_info.sensors.Add(o);
                            }
                        }
                    }
                }
                // Sorted by name. A null sensor query still reaches here, so an empty list is
                // reported as "Ok".
                obj_info.sensors = obj_info.sensors.OrderBy(x => x.name).ToList();
                obj_info.result = "Ok";
            }
            catch (Exception ex)
            {
                // After an exception, result stays unset and sensors may hold a partial, unsorted
                // list.
                worker.AddError("ExtendedDeviceStatusReport.getSensorsInfo. obj_uid=" + obj.oid.ToString(), ex);
            }

            return obj_info;
        }
    }
}
