#define DEBUG

using System;
using System.IO;
using NORTALIN.Base;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using NORTALIN.geoZones;
using NORTALIN.Web;
using Newtonsoft.Json;

namespace NORTALIN
{
    public partial class BaseManager : IDisposable
    {
        #region NORTALIN_common
        /// <summary>
        /// A missing file is not an error, and any delete failure is logged rather than thrown.
        /// </summary>
        private static void deleteXMLProtocol(FMWork worker, string xmlFileName)
        {
            try
            {
                string protoName = Path.Combine(worker.ConfigFilePath, "ProtoXML", xmlFileName);
                worker.AddDebug("deleting proto XML", protoName);
                if (File.Exists(protoName))
                    File.Delete(protoName);
            }
            catch(Exception e)
            {
                worker.AddError("deleteXMLProtocol", e);
            }
        }

        private static void LogVersionEndUpdate(FMWork worker, string version)
        {
            // The stored version is written before the completion message, so the log line appears
            // only after the update call returns.
            worker.UpdateWhere("f_server_properties", "value", version, "key=version", "");
            worker.Add("Version of the system has been updated to " + version);
        }

        private static void LogVersionToUpdate(FMWork worker, string version)
        {
            worker.Add("Started updating a system to version " + version);
        }

        public bool loadConfig()
        {
            bool r = true;

            return r;
        }
        /// <summary>
        /// Log user's actions f_users_actions_log.
        /// </summary>
        public static void UserActionLog(FMWork worker, ulong user_id, ulong action_id, string descr, string what, string transId = "")
        {
            // flds and vals are parallel lists and must stay the same length and order. Columns
            // are added only when they have a value: action_id 0, and empty descr or what, are
            // left out.
            List<string> flds = new List<string>(), vals = new List<string>();


            flds.Add("action_time");
            // The action time is stored in UTC.
            vals.Add(worker.GetDateTime(DateTime.Now.ToUniversalTime()));

            flds.Add("user_id");
            vals.Add(user_id.ToString());

            if (action_id != 0)
            {
                flds.Add("action_id");
                vals.Add(action_id.ToString());
            }

            if (!String.IsNullOrEmpty(descr))
            {
                flds.Add("descr");
                vals.Add(descr);
            }

            if (!String.IsNullOrEmpty(what))
            {
                flds.Add("what_action");
                vals.Add(what);
            }

            worker.Insert("f_users_actions_log", flds, vals, transId);
        }

        public int BMsleep(int TimeOut)
        {
            // TimeOut is in seconds. checked makes values above 2147483 (int.MaxValue / 1000)
            // throw OverflowException instead of wrapping to a wrong delay. Any negative TimeOut
            // makes Thread.Sleep throw, and 0 only yields the thread.
            Thread.Sleep(checked(TimeOut * 1000));
            return TimeOut;
        }
        #endregion NORTALIN_common

        #region GeoZone

        public List<fmGeoZone> getGeoZonesInGroup(ulong group_id)
        {
            List<fmGeoZone> r = new List<fmGeoZone>();
            try
            {
                DataTable dt = new DataTable();

                dt = worker.SelectTable("f_geozones", "group_id=" + group_id.ToString(), false);

                if (dt.Rows.Count == 0)
                    return r;

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    fmGeoZone geo = new fmGeoZone(dt.Rows[i], true, worker);
                    // Rows that produce geo_id 0 are skipped.
                    if (geo.geo_id!=0)
                        r.Add(geo);
                }


            }
            catch
            {
                // Any failure discards zones already read and returns an empty list, never null.
                return new List<fmGeoZone>();
            }
            return r;
        }

        public fmGeoZoneGroup getGeoZoneGroup(string name, ulong parent_id)
        {
            fmGeoZoneGroup r = null;

            try
            {
                ulong id_group_company = users_manager.getGroup(users_manager.getUser(Id_User).IdUsersGroup).IdCompany;

                DataTable dt = new DataTable();

                // Only the first matching row is used. The result is null when no row matches,
                // when group_id is 0 or on any exception.
                dt = worker.SelectTable("f_geozones_group", "parent_id="+parent_id+" and group_name="+name, false);

                if (dt.Rows.Count == 0)
                    return r;

                    fmGeoZoneGroup geo = new fmGeoZoneGroup(dt.Rows[0]);
                    if (geo.group_id != 0)
                        r = geo;
            }
            catch (Exception ex)
            {
                worker.AddError("getAllGeoZones()", ex);
            }
            return r;
        }
#endregion GeoZone

        #region Params
        /// <summary>
        /// Чтение параметров устройства из базы данных системы - params
        /// </summary>
        /// <param name="sensor_type_id">типоразмер устройства</param>
        /// <param name="sensor_id">идентификатор датчика</param>
        /// <returns></returns>
        internal static List<NORTALIN.Web.ObjectParamClass> getSensorProperties(FMWork worker, ulong object_id, ulong sensor_id, uint sensor_type_id, DataTable dtProp,
            DataTable dt, string transId = "")
        {
            try
            {
                List<NORTALIN.Web.ObjectParamClass> r = new List<ObjectParamClass>();

                // With no caller table, the property types are joined for this sensor type.
                if (dt == null)
                    dt = worker.SelectTable(new List<string> { "f_properties_depend", "f_properties_types" },
                        $"f_properties_depend.sensor_type_id={sensor_type_id} and f_properties_depend.key=f_properties_types.sys_name", false, transId);

                Dictionary<string, prop_val> props = null;


                // With object_id 0 no stored values are read, so every parameter keeps its
                // default.
                if (object_id != 0)
                    props = getProps(worker, object_id, sensor_id, dtProp, transId);

                // Rows are de-duplicated by sys_name and the first row wins. The object path in
                // FillObjOPCs de-duplicates by param_id instead.
                HashSet<string> hs = new HashSet<string>();
                // A caller-supplied table may hold rows for several sensor types; only rows of
                // this sensor_type_id are used, so one preloaded table can serve many sensors.
                DataRow[] rows = dt.Select("sensor_type_id=" + sensor_type_id.ToString());
                for (int i = 0; i < rows.Length; i++)
                {
                    ObjectParamClass opc = new ObjectParamClass();
                    opc.sys_name = rows[i]["sys_name"].ToString();
                    if (hs.Contains(opc.sys_name))
                        continue;
                    opc.section = Convert.ToInt32(rows[i]["section"]);
                    opc.object_id = object_id;
                    opc.sensor_id = sensor_id;
                    opc.def = rows[i]["def"].ToString();
                    // ToString on DBNull gives an empty string, so def always ends up a non-null
                    // string.
                    if (String.IsNullOrEmpty(opc.def))
                        opc.def = "";
                    opc.param_id = Convert.ToInt32(rows[i]["properties_types_id"]);
                    opc.param_parent_id = Convert.ToInt32(rows[i]["parent_id"]);
                    opc.design = rows[i]["design"].ToString();
                    opc.type = rows[i]["type"].ToString();
                    opc.icon = rows[i]["icon"].ToString();
                    opc.own = rows[i]["own"].ToString();
                    // Any mandatory value other than empty or "0" counts as true. show is true
                    // only for exactly "1".
                    if (String.IsNullOrEmpty(rows[i]["mandatory"].ToString()) ||
                        (rows[i]["mandatory"].ToString() == "0"))
                        opc.mandatory = false;
                    else
                        opc.mandatory = true;
                    if (rows[i]["show"].ToString() == "1")
                        opc.show = true;
                    else
                        opc.show = false;
                    // These are lookup keys built from sys_name, not display text. For example,
                    // sys_name "fuel" gives "property_fuel_name", and "property_fuel_possible"
                    // when possible is filled.
                    opc.name = "property_" + opc.sys_name + "_name";
                    if (!Convert.IsDBNull(rows[i]["possible"]))
                        if (!String.IsNullOrEmpty(rows[i]["possible"].ToString()))
                            opc.possible_values = "property_" + opc.sys_name + "_possible";
                    // A stored value replaces the default. A stored empty string falls back to
                    // def, so an empty value is never returned.
                    if (props != null && props.ContainsKey(opc.sys_name))
                        opc.value = props[opc.sys_name].value;
                    if (String.IsNullOrEmpty(opc.value))
                        opc.value = opc.def;
                    // order must be parsed from design before the sort below, or every item keeps
                    // its initial order.
                    FillParametersFromDesign(ref opc);
                    r.Add(opc);
                    hs.Add(opc.sys_name);
                }

                // OrderBy is stable, so items with equal order keep their row order.
                r = r.OrderBy(x => x.order).ToList();
                return r;
            }
            catch (Exception ex)
            {
                // On any error an empty list is returned, never null.
                worker.AddError($"getSensorProperties({worker}, {object_id}, {sensor_id}, {sensor_type_id})", ex);
                return new List<ObjectParamClass>();
            }
        }

        private static void FillParametersFromDesign(ref ObjectParamClass opc)
        {
            if (String.IsNullOrEmpty(opc.design))
                return;

            // design is a semicolon-separated list. For example, "order=5;x=1" sets order to 5.
            // Any entry containing "order=" in any letter case is taken, and a later one overrides
            // an earlier one: "order=2;order=7" gives 7.
            string[] keys = opc.design.Split(new char[] { ';' });

            foreach (var key in keys)
            {
                try
                {
                    if (key.ToLower().Contains("order="))
                    {
                        // Only the text after the first '=' is used, so "order=3=4" gives 3.
                        var pars = key.Split(new char[] { '=' });
                        if (pars.Length > 1)
                        {
                            // Convert.ToByte accepts 0..255. A value outside that range or not
                            // numeric throws, the empty catch swallows it, and order keeps its
                            // previous value.
                            opc.order = Convert.ToByte(pars[1]);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Чтение всех свойств объекта - параметры объекта слежения
        /// </summary>
        /// <param name="object_id">Идентификатор объекта базы данных для слежения</param>
        /// <param name="protocol_id">Принадлежность к типу протокола</param>
        /// <returns></returns>
        public static List<NORTALIN.Web.ObjectParamClass> getObjectProperties(FMWork worker, ulong object_id, uint protocol_id,
            DataTable dtProp = null, string transId = "", DataTable objProp = null, DataTable propDepend = null)
        {
            try
            {
                List<ObjectParamClass> r = new List<ObjectParamClass>();

                Dictionary<string, prop_val> props = null;
                // sensor_id 0 selects object-level stored values.
                props = getProps(worker, object_id, 0, dtProp, transId);

                DataTable dt = null;
                if (propDepend == null)
                {
                    dt = worker.SelectTable(new List<string> { "f_properties_depend", "f_properties_types" },
                        $"f_properties_depend.key=f_properties_types.sys_name and f_properties_depend.protocol_id={protocol_id}", false, transId);
                }
                else
                {
                    // A caller's cached table is filtered into a copy. Clone copies only the
                    // schema, so the shared table is never changed.
                    DataRow[] rows = propDepend.Select($"protocol_id={protocol_id}");
                    dt = propDepend.Clone();
                    for (int i = 0; i < rows.Length; i++)
                        dt.Rows.Add(rows[i].ItemArray);
                }

                // Protocol-dependent properties are added before the common ones. The param_id
                // check lives inside each FillObjOPCs call, so it does not span the two tables.
                FillObjOPCs(object_id, 0, ref r, dt, props);

                //Поиск общих свойств не зависящих от протокола
                if (objProp == null)
                {
                    // A caller-supplied objProp is used unfiltered, so it must already be limited
                    // to own obj or rep.
                    objProp = worker.SelectTable("f_properties_types", "own=obj or own=rep", false, transId);
                }

                FillObjOPCs(object_id, 0, ref r, objProp, props);

                r = r.OrderBy(x => x.order).ToList();

                return r;
            }
            catch (Exception ex)
            {
                worker.AddError($"getObjectProperties({worker}, {object_id}, {protocol_id})", ex);
                return new List<ObjectParamClass>();
            }
        }

        /// <summary>
        /// The table must have a show_vis column, unlike the rows read by getSensorProperties.
        /// vis_value comes from the stored vis flag, and is false when nothing is stored.
        /// </summary>
        private static void FillObjOPCs(ulong object_id, ulong sensor_id, ref List<ObjectParamClass> list, DataTable dt, Dictionary<string, prop_val> props)
        {
            HashSet<int> hs = new HashSet<int>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ObjectParamClass opc = new ObjectParamClass();
                opc.sys_name = dt.Rows[i]["sys_name"].ToString();
                opc.section = Convert.ToInt32(dt.Rows[i]["section"]);
                opc.object_id = object_id;
                opc.sensor_id = sensor_id;
                opc.def = dt.Rows[i]["def"].ToString();
                if (String.IsNullOrEmpty(opc.def))
                    opc.def = "";
                opc.param_id = Convert.ToInt32(dt.Rows[i]["properties_types_id"]);
                opc.param_parent_id = Convert.ToInt32(dt.Rows[i]["parent_id"]);
                opc.design = dt.Rows[i]["design"].ToString();
                opc.type = dt.Rows[i]["type"].ToString();
                opc.icon = dt.Rows[i]["icon"].ToString();
                opc.own = dt.Rows[i]["own"].ToString();
                if (String.IsNullOrEmpty(dt.Rows[i]["mandatory"].ToString()) ||
                    (dt.Rows[i]["mandatory"].ToString() == "0"))
                    opc.mandatory = false;
                else
                    opc.mandatory = true;
                if (dt.Rows[i]["show"].ToString() == "1")
                    opc.show = true;
                else
                    opc.show = false;
                if (dt.Rows[i]["show_vis"].ToString() == "1")
                    opc.show_vis = true;
                else
                    opc.show_vis = false;
                opc.name = "property_" + opc.sys_name + "_name";
                if (!Convert.IsDBNull(dt.Rows[i]["possible"]))
                    if (!String.IsNullOrEmpty(dt.Rows[i]["possible"].ToString()))
                        opc.possible_values = "property_" + opc.sys_name + "_possible";
                if (props != null && props.ContainsKey(opc.sys_name))
                {
                    opc.value = props[opc.sys_name].value;
                    opc.vis_value = props[opc.sys_name].vis;
                }
                if (String.IsNullOrEmpty(opc.value))
                    opc.value = opc.def;
                FillParametersFromDesign(ref opc);
                // The first row with a given param_id wins. Later rows with the same param_id are
                // dropped even if sys_name differs.
                if (!hs.Contains(opc.param_id))
                {
                    hs.Add(opc.param_id);
                    list.Add(opc);
                }
            }
        }

        /// <summary>
        /// Служебная функция, читающая все свойства
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="object_id"></param>
        /// <param name="sensor_id"></param>
        /// <returns></returns>
        private static Dictionary<string, prop_val> getProps(FMWork worker, ulong object_id, ulong sensor_id, DataTable dtProp, string transId = "")
        {
            Dictionary<string, prop_val> r = new Dictionary<string, prop_val>();
            try
            {
                if (dtProp == null)
                    dtProp = worker.SelectTable("f_properties", $"object_id={object_id} and sensor_id={sensor_id}", false, transId);

                if (dtProp == null || dtProp.Rows == null)
                    return r;

                if (dtProp.Rows.Count == 0)
                    return r;

                DataRow[] rows;
                // With a caller-supplied table and sensor_id 0, rows are matched by object_id
                // alone. The table must therefore not hold that object's sensor rows, or they
                // would mix into the object properties.
                if (sensor_id == 0)
                    rows = dtProp.Select("object_id=" + object_id);
                else
                    rows = dtProp.Select("sensor_id=" + sensor_id);
                for (int i = 0; i < rows.Length; i++)
                {
                    try
                    {
                        prop_val p = new prop_val();
                        p.value = rows[i]["value"].ToString();
                        p.vis = (rows[i]["vis"].ToString() == "1");
                        // For a repeated key the later row overwrites the earlier one. A row that
                        // fails to convert is logged and skipped, and the rest are still read.
                        r[rows[i]["key"].ToString()] = p;
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("FgetProps one, object_id=" + object_id + ", sensor_id=" + sensor_id, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("FgetProps, oid=" + object_id + ", sid=" + sensor_id, ex);
            }
            // On a failure the dictionary is returned empty or partial, never null.
            return r;
        }
        /// <summary>
        /// Служебная функция, читающая видимые свойства
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="object_id"></param>
        /// <param name="sensor_id"></param>
        /// <returns></returns>
        private static Dictionary<string, prop_val> getVisibleProps(FMWork worker, ulong object_id, ulong sensor_id, DataTable dtProp, string transId = "")
        {
            Dictionary<string, prop_val> r = new Dictionary<string, prop_val>();
            try
            {
                // The vis=1 filter applies only to the database query. A caller-supplied table is
                // used as given, which is why getOUIprops checks vis again.
                if (dtProp == null)
                    dtProp = worker.SelectTable("f_properties", $"object_id={object_id} and sensor_id={sensor_id} and vis=1", false, transId);

                if (dtProp == null || dtProp.Rows == null)
                    return r;

                if (dtProp.Rows.Count == 0)
                    return r;

                DataRow[] rows;
                if (sensor_id == 0)
                    rows = dtProp.Select("object_id=" + object_id);
                else
                    rows = dtProp.Select("sensor_id=" + sensor_id);
                for (int i = 0; i < rows.Length; i++)
                {
                    try
                    {
                        prop_val p = new prop_val();
                        p.value = rows[i]["value"].ToString();
                        p.vis = (rows[i]["vis"].ToString() == "1");
                        r[rows[i]["key"].ToString()] = p;
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("FgetProps one, object_id=" + object_id + ", sensor_id=" + sensor_id, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("FgetProps, oid=" + object_id + ", sid=" + sensor_id, ex);
            }
            return r;
        }

        /// <summary>
        /// Вспомогательная функция, читающая все "свойства" ОБЪЕКТА слежения: его параметры, определяющие характеристики
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="object_id">Идентификатор объекта слежения</param>
        /// <param name="protocol_id">Идентмификатор/группа протоколов, обрабатывающих объект слежения</param>
        /// <returns></returns>
        internal static Dictionary<string, string> getProperties(FMWork worker, ulong object_id, uint protocol_id,
            DataTable dtProp, string transId = "", DataTable objProp = null, DataTable propDepend = null)
        {
            Dictionary<string, string> r = new Dictionary<string, string>();
            // читаем все параметры объекта,включая общие (prop_object)
            try
            {
                List<ObjectParamClass> list = getObjectProperties(worker, object_id, protocol_id, dtProp, transId, objProp, propDepend);
                foreach (var it in list)
                {
                    try
                    {
                        // The indexer overwrites, so when both tables carry the same sys_name the
                        // value read later is kept.
                        r[it.sys_name] = it.value;
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("FgetProperties one oid=" + object_id + ", key=" + it.sys_name, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getProperties, oid=" + object_id, ex);
            }
            return r;
        }

        /// <summary>
        /// Вспомогательная функция, читающая все "свойства" ДАТЧИКА: его параметры, определяющие характеристики измерений
        /// </summary>
        /// <param name="worker">FMWork</param>
        /// <param name="object_id">Идентификатор объекта слежения</param>
        /// <param name="sensor_id">Идентификатор датчика на объекте слежения</param>
        /// <param name="sensor_type_id">Идентификатор типа измерений датчика на объекте слежения</param>
        /// <returns></returns>
        internal static Dictionary<string, string> getProperties(FMWork worker, ulong object_id, ulong sensor_id,
            uint sensor_type_id, DataTable dtProp, DataTable dtPropDepends, string transId = "")
        {
            Dictionary<string, string> r = new Dictionary<string, string>();
            // читаем все параметры для сенсоров с заданным типом измерений
            try
            {
                List<ObjectParamClass> list = getSensorProperties(worker, object_id, sensor_id, sensor_type_id, dtProp, dtPropDepends, transId);
                foreach (var it in list)
                {
                    try
                    {
                        r[it.sys_name] = it.value;
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("FgetProperties one oid=" + object_id + ", sid=" + sensor_id + ", key=" + it.sys_name, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getProperties, oid=" + object_id + ", sid=" + sensor_id, ex);
            }
            return r;
        }

        internal static List<OIstatic> getOUIprops(FMWork worker, ulong object_id)
        {
            List<OIstatic> r = new List<OIstatic>();
            try
            {
                Dictionary<string, prop_val> props = null;
                props = getVisibleProps(worker, object_id, 0, null);
                foreach (var it in props)
                {
                    // Only properties that are visible and have a non-empty stored value are
                    // returned.
                    if (!String.IsNullOrEmpty(it.Value.value))
                        if (it.Value.vis)
                            r.Add(new OIstatic { name = it.Key, val = it.Value.value });
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getOUIprops, oid=" + object_id, ex);
            }
            return r;
        }

        /// <summary>
        /// Чтение параметров устройства из базы данных системы - params
        /// </summary>
        /// <param name="sensor_type_id">типоразмер устройства</param>
        /// <param name="id_sensor">идентификатор датчика</param>
        /// <returns></returns>
        [Obsolete("Warning. See!")]
        public static List<NORTALIN.Web.ObjectParamClass> getSensorsParams(FMWork worker, UInt32 sensor_type_id, ulong id_sensor)
        {
            try
            {
                ulong object_id = 0;
                if (id_sensor != 0)
                {
                    // If the sensor has no row, object_id stays 0 and only defaults are returned.
                    // A non-numeric object_id makes Parse throw, and the result is an empty list.
                    string obj_id = worker.SelectField("f_sensors", "object_id", "sensor_id=" + id_sensor);
                    if (!string.IsNullOrEmpty(obj_id))
                    {
                        object_id = ulong.Parse(obj_id);
                    }
                }
                // When id_sensor is 0, object_id stays 0 as well, so only defaults are returned.
                return getSensorProperties(worker, object_id, id_sensor, sensor_type_id, null, null);
            }
            catch (Exception ex)
            {
                worker.AddError($"getSensorsParams({worker}, {id_sensor})", ex);
                return new List<NORTALIN.Web.ObjectParamClass>();
            }
        }

#endregion Params

        /// <summary>
        /// сохраняет параметры из списка в базу данных - params
        /// </summary>
        /// <param name="list">список параметров</param>
        /// <returns>0 - OK, -1 - error</returns>
        internal static int SaveParams(FMWork worker, List<NORTALIN.Web.ObjectParamClass> list, FObject obj = null, string transId = "")
        {
            try
            {
                for (int i = 0; i < list.Count; i++)
                {
                    // sensor_id 0 marks an object property, and anything else a sensor property.
                    // The row count decides between update and insert, so each key appears at most
                    // once per object or sensor.
                    if (list[i].sensor_id == 0)
                    {
                        // свойства объекта
                        if (worker.SelectField("f_properties", "key", $"key={list[i].sys_name} and object_id={list[i].object_id}", fmFunctionDB.Count, transId) != "0")
                            worker.UpdateWhere("f_properties", new List<string> { "value","vis" }, new List<string> { list[i].value, list[i].vis_value ? "1":"0" }, $"key={list[i].sys_name} and object_id={list[i].object_id}", transId);
                        else
                            worker.Insert("f_properties", new List<string> { "key", "value", "object_id","vis" }, new List<string> { list[i].sys_name, list[i].value, list[i].object_id.ToString(), list[i].vis_value ? "1" : "0" }, transId);
                        // The in-memory object is kept in step only for object properties, not
                        // sensor ones.
                        if (obj != null)
                            obj.setObjectProperty(list[i].sys_name, list[i].value);
                    }

                    if (list[i].sensor_id != 0)
                    {
                        // свойства сенсоров
                        if (list[i].sys_name.ToLower() == "calibration")
                            list[i].value = list[i].value.Replace(",", ".");
                        // For sensor properties only value is written, and vis is left as it is.
                        if (worker.SelectField("f_properties", "key", $"key={list[i].sys_name} and sensor_id={list[i].sensor_id}", fmFunctionDB.Count, transId) != "0")
                            worker.UpdateWhere("f_properties", "value", list[i].value, $"key={list[i].sys_name} and sensor_id={list[i].sensor_id}", transId);
                        else
                            worker.Insert("f_properties", new List<string> { "key", "value", "object_id", "sensor_id" }, new List<string> { list[i].sys_name, list[i].value, list[i].object_id.ToString(), list[i].sensor_id.ToString() }, transId);
                    }
                }
                // last_change is stamped in UTC, and only when an object is given.
                if (obj != null)
                    worker.UpdateWhere("f_objects", "last_change", worker.GetDateTime(DateTime.UtcNow), "object_id=" + obj.oid, transId);


                // Returns -1 at the first failing item. Items already written before it are not
                // undone here.
                return 0;
            }
            catch (Exception e)
            {
                worker.AddError($"SaveParams({worker}, count={list.Count})", e);
                return -1;
            }
        }



#region SENSOR PROPERTIES

        internal static string getPropertyDefaultValue(FMWork worker, string param_name)
        {
            string r = "";
            try
            {
                r = worker.SelectField("f_properties_types", "def", "sys_name=" + param_name);
                // Returns "" both when the type has no default and on error.
                if (String.IsNullOrEmpty(r)) r = "";
            }
            catch (Exception ex)
            {
                worker.AddError($"getProperty. param_name={param_name}", ex);
            }
            return r;
        }

        public static string getObjetProperty(FMWork worker, ulong obj_uid, string prop_name)
        {
            // No error handling here, so exceptions from SelectField reach the caller.
            return worker.SelectField("f_properties", "value", "key=" + prop_name + " and object_id=" + obj_uid.ToString());
        }

#endregion SENSOR PROPERTIES

        public static void LoadFM3XML(string file, FMWork worker)
        {
            // Properties, sensors and protocols are loaded in this fixed order from the same file.
            DateTime st = DateTime.Now;
            worker.Add("LoadFM3XML", file);
            BaseManager.LoadPropertiesXML(file, worker);
            BaseManager.LoadSensorXML(file, worker);
            BaseManager.LoadProtocolsFromDir(file, worker);

            // Elapsed time is logged in seconds with two decimals. For example, 1534 ms prints
            // "1.53 s".
            worker.Add("LoadFM3XML Completed", ((DateTime.Now - st).TotalMilliseconds / 1000).ToString("0.00") + " s");
        }

        public static void CreateDataBaseNORTALIN(string name, FMWork worker)
        {
            worker.Add("CreateDataBaseNORTALIN", name);
            worker.CreateDataBase(name, "");
        }
    }
}
