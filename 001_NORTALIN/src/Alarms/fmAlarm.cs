using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NORTALIN.Web;
using NORTALIN.geoZones;
using System.Data;
using System.Drawing;

namespace NORTALIN.Alarms
{
    /// <summary>
    /// все типы тревог.
    /// </summary>
    public enum fmAlarmTypeEnum
    {
        /// <summary>
        /// Тревога от датчика.
        /// </summary>
        sensor = 0,
        /// <summary>
        /// Тревога от выхода или входа в зону.
        /// </summary>
        zone = 1,
        /// <summary>
        /// Тревога от превышения скорости.
        /// </summary>
        speed_zone = 2,
        /// <summary>
        /// Тревога о состоянии объекта.
        /// </summary>
        objects = 3,
        /// <summary>
        /// Тревога заправки
        /// </summary>
        fielings = 4
    }
    public class fmAlarm
    {
        /// <summary>
        /// ID тревоги
        /// </summary>
        public ulong id = 0;
        /// <summary>
        /// ID объекта, на котором возникла тревога
        /// </summary>
        public ulong oid = 0;
        /// <summary>
        /// Время начала тревоги
        /// </summary>
        public DateTime atime = DateTime.MinValue;
        /// <summary>
        /// Время окончания тревоги
        /// </summary>
        public DateTime ztime = DateTime.MinValue;
        /// <summary>
        /// системное время добавления тревоги
        /// </summary>
        public DateTime gtime = DateTime.MinValue;

        /// <summary>
        /// Приоритет тревоги.
        /// </summary>
        public uint prior = 5;
        /// <summary>
        /// Имя объекта тревоги
        /// </summary>
        public string objName = "";

        /// <summary>
        /// Имя датчика, вызвавшего тревогу. ил имя зоны
        /// </summary>
        public string sensName = "";

        /// <summary>
        /// Текст тревоги
        /// </summary>
        public string alText = "";

        /// <summary>
        /// Имя иконки датчика, сработавшего или вызвавшего тревогу.
        /// </summary>
        public string iconFile = "";

        /// <summary>
        /// Id датчика, вызвавшего тревогу. или зоны
        /// </summary>
        public ulong sensorId = 0;

        /// <summary>
        /// Тип тревоги. датчик или зона
        /// </summary>
        public fmAlarmTypeEnum alarmType = fmAlarmTypeEnum.sensor;

        /// <summary>
        /// Показывать ли окно с тревогой в Клиенте.
        /// </summary>
        public bool showWindow = false;

        /// <summary>
        /// Файл звука сигнала тревоги для проигрывания в Клиенте.
        /// </summary>
        public string soundFile = "";

        /// <summary>
        /// текущий адрес объекта
        /// </summary>
        public string address = String.Empty;
        /// <summary>
        /// Список тревог видимых объектов за сутки
        /// </summary>
        public List<fmAlarm> getAlarms(FMWork worker, int alarmCount, out string err, List<UInt64> vis_oids)
        {
            List<fmAlarm> ret = new List<fmAlarm>();
            err = "";
            if (alarmCount == 0) return ret;
            List<fmAlarmObject> objs = new List<fmAlarmObject>();
            Hashtable objAdded = new Hashtable();
            try
            {
                List<UInt64> alObjs = new List<ulong>();
                List<string> flds = new List<string>();
                flds.Add("uid"); flds.Add("atime"); flds.Add("ztime"); flds.Add("o_id"); flds.Add("s_id"); flds.Add("atype"); flds.Add("s_val"); flds.Add("g_time"); flds.Add("sens_event_id");
                DataTable tbl = worker.SelectTable("f_alarms", flds, "atime>=" + worker.GetDateTime(DateTime.UtcNow.AddHours(-24)), false, "");
                if (tbl == null)
                {
                    err = worker.Error;
                    return ret;
                }
                else
                {
                    DataView view = tbl.DefaultView;
                    view.Sort = "atime desc";
                    tbl = view.ToTable();
                    foreach (DataRow rw in tbl.Rows)
                    {
                        UInt64 o_id = Convert.ToUInt64(rw["o_id"]);
                        if (!vis_oids.Contains(o_id))
                            continue;
                        if (!objAdded.ContainsKey(o_id))
                        {
                            fmAlarmObject obj1 = WebStatic.getAlarmSimpleObject(worker, o_id);
                            if (obj1 != null)
                            {
                                objAdded[o_id] = obj1;
                                alObjs.Add(o_id);
                                objs.Add(obj1);
                            }
                        }
                        fmAlarm al1 = parseAlarm(worker, rw, objs, alObjs);
                        if (al1 != null) ret.Add(al1);
                        if (ret.Count == 100)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("get days Alarms", ex);
                err = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Список объектов с тревогами для определенных объектов за период
        /// </summary>
        public List<fmAlarm> getAlarms(FMWork worker, List<UInt64> needObjects, DateTime startTime, DateTime endTime, out string err)
        {
            List<fmAlarm> ret = new List<fmAlarm>();
            err = "";
            if (needObjects.Count == 0) return ret;
            List<fmAlarmObject> objs = new List<fmAlarmObject>();
            Hashtable objAdded = new Hashtable();
            try
            {
                List<UInt64> alObjs = new List<ulong>();
                string where_clause = string.Format("((atime>={0} and atime<={1}) or (ztime>={0} and ztime<={1}) or (atime<{0} and ztime is null) or (atime<{0} and ztime>{1})) ", worker.GetDateTime(startTime), worker.GetDateTime(endTime));
                string box = "";

                if (needObjects.Count <= 100) // не более 100 объектов
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (UInt64 oid in needObjects)
                    {
                        if (sb.Length == 0)
                        {
                            sb.Append("o_id="); sb.Append(oid.ToString());
                        }
                        else
                        {
                            sb.Append(" or o_id="); sb.Append(oid.ToString());
                        }
                    }
                    if (sb.Length>0)
                    {
                        sb.Insert(0, " and ("); sb.Append(")");
                    }
                    box = sb.ToString();
                }
                DataTable tbl = worker.SelectTable(new List<string>() { "f_alarms" },
                    new List<string>() { "uid", "atime", "ztime", "o_id", "s_id", "atype", "s_val", "g_time", "sens_event_id" },
                    where_clause+box, false, "");
                if (tbl == null)
                {
                    err = worker.Error;
                    return ret;
                }
                else
                {
                    foreach (DataRow rw in tbl.Rows)
                    {
                        UInt64 o_id = Convert.ToUInt64(rw["o_id"]);
                        if (!needObjects.Contains(o_id))
                            continue;
                        if (!objAdded.ContainsKey(o_id))
                        {
                            fmAlarmObject obj1 = WebStatic.getAlarmSimpleObject(worker, o_id);
                            if (obj1 != null)
                            {
                                objAdded[o_id] = obj1;
                                alObjs.Add(o_id);
                                objs.Add(obj1);
                            }
                        }
                        fmAlarm al1 = parseAlarm(worker, rw, objs, alObjs);
                        if (al1 != null) ret.Add(al1);
                    }
                    ret = ret.OrderBy(x => x.atime).ToList();
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getAlarms for period", ex);
                err = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Список тревог объекта, активных на заданный момент времени
        /// </summary>
        public List<fmAlarm> getAlarmsInPoint(FMWork worker, fmAlarmObject obj, DateTime pointTime, out string err)
        {
            List<fmAlarm> ret = new List<fmAlarm>();
            err = "";
            if (obj == null) return ret;

            try
            {
                List<UInt64> alObjs = new List<ulong>();
                alObjs.Add(obj.uid);
                string where_clause = string.Format("atime <={0} and ztime>={0} and ztime is not null or (atime<={0} and ztime is null) ", worker.GetDateTime(pointTime));

                DataTable tbl = worker.SelectTable("f_alarms",
                    new List<string>() { "uid", "atime", "ztime", "o_id", "s_id", "atype", "s_val", "g_time", "sens_event_id" },
                    where_clause + " and o_id=" + obj.uid.ToString(), false, "");
                if (tbl == null)
                {
                    err = worker.Error;
                    return ret;
                }
                else
                {
                    foreach (DataRow rw in tbl.Rows)
                    {
                        fmAlarm al1 = parseAlarm(worker, rw, new List<fmAlarmObject> { obj }, alObjs);
                        if (al1 != null) ret.Add(al1);
                    }
                    ret = ret.OrderBy(x => x.atime).ToList();
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getAlarmsInPoint", ex);
                err = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Список тревог объекта за период
        /// </summary>
        public List<fmAlarm> getTrackAlarms(FMWork worker, ulong objUid, DateTime startTime, DateTime endTime, out string err)
        {
            List<fmAlarm> ret = new List<fmAlarm>();
            err = "";
            if (objUid == 0) return ret;

            try
            {
                /// Список тревог
                string where_clause = string.Format("((atime>={0} and atime<={1}) or (ztime>={0} and ztime<={1}) or (atime<{0} and ztime is null ) or (atime<{0} and ztime>{1})) ",
                    worker.GetDateTime(startTime), worker.GetDateTime(endTime));

                DataTable tbl = worker.SelectTable("f_alarms",
                    new List<string>() { "atime", "ztime", "event_id" },
                    where_clause + " and o_id=" + objUid.ToString(), false, "");
                if (tbl == null)
                {
                    worker.AddError("getTrackAlarms error!", worker.Error);
                    err = worker.Error;
                    return ret;
                }
                else
                {
                    foreach (DataRow rw in tbl.Rows)
                    {
                        fmAlarm al1 = new fmAlarm();
                        al1.atime = Convert.ToDateTime(rw["atime"]);
                        if (!Convert.IsDBNull(rw["ztime"]) && !String.IsNullOrEmpty(rw["ztime"].ToString()))
                            al1.ztime = Convert.ToDateTime(rw["ztime"]);
                        else
                            al1.ztime = endTime;
                        string crit = worker.SelectField("f_events", "crit", "event_id=" + rw["event_id"].ToString(), "");
                        if (!String.IsNullOrEmpty(crit)) al1.prior = Convert.ToUInt32(crit);
                        ret.Add(al1);
                    }
                    ret = ret.OrderBy(x => x.atime).ToList();
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getTrackAlarms", ex);
                err = ex.Message;
            }
            return ret;
        }


        /// <summary>
        /// Список объектов с тревогами для определенных объектов с момента lastTime, отсортированное по убыванию.
        /// </summary>
        public List<fmAlarm> getUpdatedAlarms(FMWork worker, List<ulong> o_uids, DateTime lastTime, out string err)
        {
            List<fmAlarm> ret = new List<fmAlarm>();
            err = "";
            if (o_uids.Count == 0) return ret;
            if (lastTime == DateTime.MinValue) return ret;
            try
            {
                /// Список тревог
                DataTable tbl = worker.SelectTable("f_alarms",
                    new List<string>() { "uid", "atime", "ztime", "o_id", "s_id", "atype", "s_val", "g_time", "sens_event_id" },
                    "g_time>=" + worker.GetDateTime(lastTime.AddSeconds(-5)), false, "");

                if (tbl == null)
                {
                    err = worker.Error;
                    return ret;
                }
                else
                {
                    DataView view = tbl.DefaultView;
                    view.Sort = "g_time desc";
                    tbl = view.ToTable();

                    Hashtable htAdded = new Hashtable();

                    foreach (DataRow rw in tbl.Rows)
                    {
                        UInt64 o_id = Convert.ToUInt64(rw["o_id"]);
                        if (!o_uids.Contains(o_id))
                            continue;
                        List<fmAlarmObject> objs = null;
                        fmAlarmObject obj=null;
                        if (!htAdded.ContainsKey(o_id))
                        {
                            obj = WebStatic.getAlarmSimpleObject(worker, o_id);
                            if (obj!=null)
                                htAdded[o_id] = obj;
                        }
                        else
                        {
                            obj = (fmAlarmObject)htAdded[o_id];
                        }
                        if (obj != null)
                            objs = new List<fmAlarmObject>() { obj };
                        fmAlarm al1 = parseAlarm(worker, rw, objs, o_uids);
                        if (al1 != null)
                        {
#if DEBUG
                            worker.AddInformation("Added alarm o_id=" + o_id.ToString() + " time=" + worker.GetCultureDateTime(al1.atime, "ru-ru") + "  gtime=" + worker.GetCultureDateTime(al1.gtime, "ru-ru"));
#endif
                            ret.Add(al1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getUpdatedAlarms. lastTime=" + lastTime.ToString(), ex);
                err = ex.Message;
            }
            return ret;
        }
        /// <summary>
        /// Парсит тревогу из строки базы.
        /// </summary>
        private fmAlarm parseAlarm(FMWork worker, DataRow row, List<fmAlarmObject> objs, List<UInt64> vis_uids)
        {
            fmAlarm alarm = new fmAlarm();
            try
            {
                alarm.oid = Convert.ToUInt64(row["o_id"]);
                if (!vis_uids.Contains(alarm.oid))
                {
                    return null;
                }

                fmAlarmObject obj = null;
                if (objs != null)
                {
                    obj = fmAlarmObject.getObject(alarm.oid, objs);
                    if (obj == null)
                    {
                        worker.AddWarning("parsing alarm. Object not found! oid=" + alarm.oid.ToString());
                        return null;
                    }

                    alarm.objName = obj.name;
                }
                else
                {
                    string name = worker.SelectField("f_objects", "object_name", "object_id=" + alarm.oid.ToString(), "");
                    if (string.IsNullOrEmpty(name))
                    {
                        worker.AddWarning("parsing alarm. Object not found! oid=" + alarm.oid.ToString());
                        return null;
                    }
                    alarm.objName = name;
                }
                alarm.sensorId = Convert.ToUInt64(row["s_id"]);
                alarm.alarmType = (fmAlarmTypeEnum)Convert.ToUInt32(row["atype"]);

                alarm.atime = Convert.ToDateTime(row["atime"]);

                alarm.gtime = Convert.ToDateTime(row["g_time"]);
                // Тип тревоги - датчик
                if (alarm.alarmType == fmAlarmTypeEnum.sensor)
                {
                    if (obj != null)
                    {
                        fmAlarmSensor sens = fmAlarmSensor.getSensor(alarm.sensorId, obj.sensors);
                        if (sens == null)
                        {
                            worker.AddWarning("parsing alarm. sensor not found! oid=" + alarm.oid.ToString() + " s_id=" + row["s_id"].ToString());
                            return null;
                        }
                        alarm.sensName = sens.name;
                        alarm.iconFile = sens.iconName;
                    }
                    else
                    {
                        DataRow sensRow = worker.SelectRow(new List<string>() { "f_sensors" }, new List<string>() { "sensor_name", "icon", "sensor_type_id" }, "sensor_id=" + alarm.sensorId.ToString(), "");
                        if (sensRow == null)
                        {
                            worker.AddWarning("parsing alarm. sensor not found! oid=" + alarm.oid.ToString() + " s_id=" + row["s_id"].ToString());
                            return null;
                        }
                        alarm.sensName = sensRow["sensor_name"].ToString();
                        try
                        {
                            if (!String.IsNullOrEmpty(sensRow["icon"].ToString()))
                                alarm.iconFile = sensRow["icon"].ToString();
                            else
                            {
                                string icon = worker.SelectField("f_sensors_types", "sensor_icon", "sensor_type_id=" + sensRow["sensor_type_id"].ToString(), "");
                                if (!String.IsNullOrEmpty(icon)) alarm.iconFile = icon;
                            }
                        }
                        catch { }
                    }

                    DataTable eventTable = worker.SelectTable("f_events_sensors", "events_sensors_id=" + row["sens_event_id"].ToString(), false, "");
                    if (eventTable == null) return null;
                    if (eventTable.Rows.Count == 0) return null;
                    string lim = eventTable.Rows[0]["lim"].ToString();

                    DataTable event1 = worker.SelectTable("f_events", "event_id=" + eventTable.Rows[0]["event_id"].ToString(), false, "");
                    if (event1 == null) return null;
                    if (event1.Rows.Count == 0) return null;

                    alarm.showWindow = Convert.ToBoolean(event1.Rows[0]["show_window"]);
                    alarm.soundFile = event1.Rows[0]["sound_file"].ToString();
                    alarm.prior = Convert.ToUInt32(event1.Rows[0]["crit"]);

                    alarm.alText = event1.Rows[0]["message"].ToString();
                    //% o_name % - пользовательское имя объекта.
                    //% s_name % - пользовательское имя датчика.
                    //% limit % - уставка события(ударение на последнем слове).
                    //% value % - текущее значение датчика.
                    //% e_time % - время возникновения события.
                    alarm.alText = alarm.alText.Replace("%o_name%", alarm.objName)
                        .Replace("%s_name%", alarm.sensName)
                        .Replace("%limit%", lim)
                        .Replace("%value%", row["s_val"].ToString());

                }
                //зоны
                if (alarm.alarmType == fmAlarmTypeEnum.zone)
                {
                    DataTable zoneTable = worker.SelectTable("f_geozones_control", "geozones_control_id=" + alarm.sensorId.ToString(), false, "");
                    if (zoneTable == null) return null;
                    if (zoneTable.Rows.Count == 0) return null;
                    alarm.sensName = zoneTable.Rows[0]["name"].ToString();
                    if (zoneTable.Rows[0]["type"].ToString() == "1") alarm.iconFile = "zone.png";
                    if (zoneTable.Rows[0]["type"].ToString() == "2") alarm.iconFile = "zone_no.png";
                    DataTable event1 = worker.SelectTable("f_events", "event_id=" + zoneTable.Rows[0]["event_id"].ToString(), false, "");
                    if (event1 == null) return null;
                    if (event1.Rows.Count == 0) return null;
                    alarm.prior = Convert.ToUInt32(event1.Rows[0]["crit"]);
                    alarm.showWindow = Convert.ToBoolean(event1.Rows[0]["show_window"]);
                    alarm.soundFile = event1.Rows[0]["sound_file"].ToString();
                    alarm.alText = event1.Rows[0]["message"].ToString();
                    //% o_name % - пользовательское имя объекта.
                    //% s_name % - пользовательское имя датчика.
                    //% limit % - уставка события(ударение на последнем слове).
                    //% value % - текущее значение датчика.
                    //% e_time % - время возникновения события.
                    alarm.alText = alarm.alText.Replace("%o_name%", alarm.objName)
                        .Replace("%s_name%", alarm.sensName)
                        .Replace("%limit%", "")
                        .Replace("%value%", "");
                }
                //зоны ограничения скорости
                if (alarm.alarmType == fmAlarmTypeEnum.speed_zone)
                {
                    DataTable zoneTable = worker.SelectTable("f_speed_limit", "speed_limit_id=" + alarm.sensorId.ToString(), false, "");
                    if (zoneTable == null) return null;
                    if (zoneTable.Rows.Count == 0) return null;
                    alarm.sensName = zoneTable.Rows[0]["name"].ToString();
                    string lim = zoneTable.Rows[0]["max_speed"].ToString();
                    alarm.iconFile = "speed.png";
                    DataTable event1 = worker.SelectTable("f_events", "event_id=" + zoneTable.Rows[0]["event_id"].ToString(), false, "");
                    if (event1 == null) return null;
                    if (event1.Rows.Count == 0) return null;
                    alarm.prior = Convert.ToUInt32(event1.Rows[0]["crit"]);
                    alarm.showWindow = Convert.ToBoolean(event1.Rows[0]["show_window"]);
                    alarm.soundFile = event1.Rows[0]["sound_file"].ToString();
                    alarm.alText = event1.Rows[0]["message"].ToString();
                    //% o_name % - пользовательское имя объекта.
                    //% s_name % - пользовательское имя датчика.
                    //% limit % - уставка события(ударение на последнем слове).
                    //% value % - текущее значение датчика.
                    //% e_time % - время возникновения события.
                    alarm.alText = alarm.alText.Replace("%o_name%", alarm.objName)
                        .Replace("%s_name%", alarm.sensName)
                        .Replace("%limit%", lim)
                        .Replace("%value%", row["s_val"].ToString());
                }
                    //параметры объекта
                if (alarm.alarmType == fmAlarmTypeEnum.objects)
                {
                    DataTable objectsTable = worker.SelectTable("f_events_objects", "events_objects_id=" + row["sens_event_id"].ToString(), false, "");
                    if (objectsTable == null) return null;
                    if (objectsTable.Rows.Count == 0) return null;
                    string lim = "";
                    if (obj != null)
                    {
                        string val = worker.SelectField("f_properties", "value", string.Format("key={0} and object_id={1}", objectsTable.Rows[0]["param_name"].ToString(), alarm.oid), "");
                        if (!string.IsNullOrEmpty(val))
                            lim = val;
                    }
                    alarm.iconFile = "last_connect.png";

                    DataTable event1 = worker.SelectTable("f_events", "event_id=" + objectsTable.Rows[0]["event_id"].ToString(), false, "");
                    if (event1 == null) return null;
                    if (event1.Rows.Count == 0) return null;
                    alarm.prior = Convert.ToUInt32(event1.Rows[0]["crit"]);
                    alarm.showWindow = Convert.ToBoolean(event1.Rows[0]["show_window"]);
                    alarm.soundFile = event1.Rows[0]["sound_file"].ToString();
                    alarm.alText = event1.Rows[0]["message"].ToString();
                    //% o_name % - пользовательское имя объекта.
                    //% s_name % - пользовательское имя датчика.
                    //% limit % - уставка события(ударение на последнем слове).
                    //% value % - текущее значение датчика.
                    //% e_time % - время возникновения события.
                    alarm.alText = alarm.alText.Replace("%o_name%", alarm.objName)
                        .Replace("%s_name%", alarm.sensName)
                        .Replace("%limit%", lim)
                        .Replace("%value%", row["s_val"].ToString());

                }
                if (alarm.alarmType == fmAlarmTypeEnum.fielings)
                {
                    DataTable fuelingsTable = worker.SelectTable(fmFuelingZoneControl.table_name, "fuelings_control_id=" + alarm.sensorId.ToString(), false, "");
                    if (fuelingsTable == null) return null;
                    if (fuelingsTable.Rows.Count == 0) return null;
                    alarm.sensName = fuelingsTable.Rows[0]["name"].ToString();
                    string lim = "";
                    alarm.iconFile = "fuel.png";
                    DataTable event1 = worker.SelectTable("f_events", "event_id=" + fuelingsTable.Rows[0]["event_id"].ToString(), false, "");
                    if (event1 == null) return null;
                    if (event1.Rows.Count == 0) return null;
                    alarm.prior = Convert.ToUInt32(event1.Rows[0]["crit"]);
                    alarm.showWindow = Convert.ToBoolean(event1.Rows[0]["show_window"]);
                    alarm.soundFile = event1.Rows[0]["sound_file"].ToString();
                    alarm.alText = event1.Rows[0]["message"].ToString();
                    //% o_name % - пользовательское имя объекта.
                    //% s_name % - пользовательское имя датчика.
                    //% limit % - уставка события(ударение на последнем слове).
                    //% value % - текущее значение датчика.
                    //% e_time % - время возникновения события.
                    alarm.alText = alarm.alText.Replace("%o_name%", alarm.objName)
                        .Replace("%s_name%", alarm.sensName)
                        .Replace("%limit%", lim)
                        .Replace("%value%", row["s_val"].ToString());
                }
                //заменяем флажЁк %e_time%
                if (alarm.alText.Contains("%e_time%"))
                {
                    DateTime dt1 = alarm.atime;
                    if (obj != null && obj.timeZoneName.Length > 0)
                    {
                        TimeZoneInfo nz = WebStatic.GetTimeZone(obj.timeZoneName);
                        if (nz != null)
                        {
                            dt1 = alarm.atime.AddHours(nz.GetUtcOffset(DateTime.Now).TotalHours);
                        }
                    }
                    alarm.alText = alarm.alText.Replace("%e_time%", worker.GetCultureDateTime(dt1, "ru-ru"));
                }
                if (!Convert.IsDBNull(row["ztime"]) && !String.IsNullOrEmpty(row["ztime"].ToString()))
                    alarm.ztime = Convert.ToDateTime(row["ztime"]);
                alarm.id = Convert.ToUInt64(row["uid"]);
            }
            catch (Exception ex)
            {
                worker.AddError("parse alarm. oid=" + row["o_id"], ex);
                alarm = null;
            }
            return alarm;
        }

        /// <summary>
        /// Удалить Тревоги для определенного события в f_alarms и f_z_i
        /// </summary>
        public static void deleteAlarmsByEvent(FMWork worker, UInt64 event_id)
        {
            //зоны
            List<String> alz = worker.SelectList("f_alarms", "s_id", "ztime is null and atype=" + ((int)fmAlarmTypeEnum.zone).ToString() + " and event_id=" + event_id.ToString(), true, "");
            if (alz.Count > 0)
            {
                string zlist = "";
                foreach (string zid in alz)
                {
                    if (zlist == "")
                        zlist = zid;
                    else
                        zlist = zlist + "," + zid;
                }
                worker.Delete("f_z_i", "zid in(" + zlist + ")", "");
            }
            worker.Delete("f_alarms", "event_id=" + event_id.ToString(), "");
        }
        /// <summary>
        /// Удалить Тревоги для определенного объекта в f_alarms и f_z_i
        /// </summary>
        public static void deleteAlarmsByObject(FMWork worker, UInt64 object_id)
        {
            worker.Delete("f_z_i", "oid=" + object_id.ToString(), "");
            worker.Delete("f_alarms", "o_id=" + object_id.ToString(), "");
        }
        /// <summary>
        /// Удалить Тревоги для определенного датчика в f_alarms
        /// </summary>
        public static void deleteAlarmsBySensor(FMWork worker, UInt64 sensor_id)
        {
            worker.Delete("f_alarms", "s_id=" + sensor_id.ToString() + " and atype=" + ((int)fmAlarmTypeEnum.sensor).ToString() , "");
        }
        /// <summary>
        /// Удалить Тревоги для определенной зоны в f_alarms и f_z_i
        /// </summary>
        public static void deleteAlarmsByZone(FMWork worker, UInt64 zone_id)
        {
            worker.Delete("f_alarms", "s_id=" + zone_id.ToString() + " and atype=" + ((int)fmAlarmTypeEnum.zone).ToString(), "");
            //зоны
            worker.Delete("f_z_i", "zid=" + zone_id.ToString(), "");
        }


        /// <summary>
        /// Возвращает текст критичности тревоги по идентификатору критичности.
        /// </summary>
        public static string getPriorText(uint prior, string lng)
        {
            string text = "";
            switch (prior)
            {
                case 1: text = WebStatic.lang.translate("CriticalCritical", lng); break;
                case 2: text = WebStatic.lang.translate("CriticalSerious", lng); break;
                case 3: text = WebStatic.lang.translate("CriticalNoSerious", lng); break;
                case 4: text = WebStatic.lang.translate("CriticalInformational", lng); break;
            }
            return text;
        }

        /// <summary>
        /// Возвращает цвет критичности тревоги по идентификатору критичности.
        /// </summary>
        public static Color getPriorColor(uint prior)
        {
            Color col = Color.White;
            switch (prior)
            {
                case 1: col = Color.Red; break;
                case 2: col = Color.Orange; break;
                case 3: col = Color.YellowGreen; break;
                case 4: col = Color.LightSkyBlue; break;
            }
            return col;
        }


    }
}
