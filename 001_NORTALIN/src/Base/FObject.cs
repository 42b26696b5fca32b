/*
 * Represents one tracked object loaded from an f_objects row through FMWork: identity, protocol,
 * company and block fields, a SensorManager created for its oid and protocol, and a property
 * dictionary filled by BaseManager. Construction loads only this base state. Web callers then need
 * SetWorkWeb, which the id constructor runs when restful is set; it reads protocol, sensor and
 * property tables, passes them to the sensor manager and groups sensors by report type. Report
 * callers need SetWorkReport. Load failures go to worker.AddError rather than being thrown, so a
 * caller can receive a partly filled object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using NORTALIN.Web;
using NORTALIN.Sensors;
using NORTALIN.Schedules;

namespace NORTALIN.Base
{
    public class FObject
    {
        private FMWork worker;
        public ReportsManager reports_manager;

        

        /// <summary>
        /// Changes the in-memory dictionary only; nothing is written to the database here.
        /// </summary>
        public void setObjectProperty(string key, string value)
        {
            _ObjectProperties[key] = value;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy; loadProperties assigns a new instance, so a
        /// reference taken before loading no longer reflects the object.
        /// </summary>
        public Dictionary<string, string> ObjectProperties
        {
            get
            {
                return _ObjectProperties;
            }
        }

        public ulong oid = 0;
        public ulong group_id = 0;
        public string object_name = "";
        public string IMEI = "";
        public uint protocol_id = 0;
        public ulong CompanyId = 0;
        public int block_reason = 0;
        /// <summary>
        /// Stays at construction time in UTC unless the last_change column holds a value that casts
        /// to DateTime.
        /// </summary>
        public DateTime LastObjectChange = DateTime.UtcNow;

        public fmScheduleObj schedule = new fmScheduleObj();

        private Dictionary<string, string> _ObjectProperties = new Dictionary<string,string>();
        
        //Флаг для РФНС
        public ulong RNISDistrict = 0; 
        public ulong RNISOwner = 0;

        public List<ReportSensType> Report_Sensors = new List<ReportSensType>();
        public SensorManager sensorManager = null;

        private string dtLastMOI = "";
        private string dtLastOUI = "";
        private CultureInfo cult = new CultureInfo("ru-RU");
        
        
        /// <summary>
        /// An id of 0 returns at once, leaving every field at its default and no worker assigned.
        /// Otherwise the row is fetched by id and loaded, and with restful set the web state is
        /// loaded for lang.
        /// </summary>
        public FObject(FMWork _worker, ulong id, bool restful, string lang, DataTable objProp = null)
        {
            try
            {
                if (id == 0) return;

                cult.NumberFormat.NumberDecimalSeparator = ".";
                worker = _worker;

                DataRow row = worker.SelectRow("f_objects", "object_id=" + id);
                loadFromDB(row, null, "", objProp);

                if (restful)
                    SetWorkWeb(lang);
                    
            }
            catch (Exception ex)
            {
                worker.AddError("FObject load, oid=" + id, ex);
            }
        }

        public FObject(FMWork _worker, DataRow dr)
        {
            try
            {
                cult.NumberFormat.NumberDecimalSeparator = ".";
                worker = _worker;
                loadFromDB(dr, null);
            }
            catch (Exception ex)
            {
                worker.AddError("FObject load", ex);
            }
        }

        public FObject(FMWork _worker, DataRow dr, DataTable drProp, DataTable objProp = null, DataTable propDepend = null)
        {
            try
            {
                cult.NumberFormat.NumberDecimalSeparator = ".";
                worker = _worker;
                loadFromDB(dr, drProp, "", objProp, propDepend);
            }
            catch (Exception ex)
            {
                worker.AddError("FObject load", ex);
            }
        }

        /// <summary>
        /// Builds one object per f_objects row with this IMEI, escaping backslashes and single
        /// quotes before the value enters the where clause, so O'X is matched as 'O''X'. An empty
        /// IMEI, a null table or no rows give an empty list. Rows whose oid parses to 0 are
        /// dropped, and web state is loaded per object when restful is set.
        /// </summary>
        public static List<FObject> LoadByIMEI(FMWork _worker, string imei, bool restful, string lang)
        {
            List<FObject> result = new List<FObject>();
            if (string.IsNullOrEmpty(imei)) return result;
            string safeImei = imei.Replace("\\", "\\\\").Replace("'", "''");
            DataTable dtObjects = _worker.SelectTable("f_objects", string.Format("imei='{0}'", safeImei));
            if (dtObjects == null) return result;
            if (dtObjects.Rows.Count == 0) return result;
            foreach (DataRow row in dtObjects.Rows)
            {
                FObject reobj = new FObject(_worker, row);
                if (reobj == null || reobj.oid == 0) continue;
                if (restful) reobj.SetWorkWeb(lang);
                result.Add(reobj);
            }
            return result;
        }

        /// <summary>
        /// Reads fields in a fixed order: ids, then name and IMEI, then the block reason only when
        /// it is not DBNull, then the protocol. company_id and last_change sit in their own try
        /// blocks, so an odd value there does not stop the load. The SensorManager must follow the
        /// oid and protocol parse because it receives both. RNIS columns are read only when
        /// WebStatic.isRNIS is set.
        /// </summary>
        private void loadFromDB(DataRow dr, DataTable drProp, string transId = "", DataTable objProp = null, DataTable propDepend = null)
        {
            try
            {
                ulong.TryParse(dr["object_id"].ToString(), out oid);
                ulong.TryParse(dr["group_id"].ToString(), out group_id);

                // These casts throw on DBNull. That skips everything after them, including the
                // sensor manager and the properties, and logs the error.
                object_name = (string)dr["object_name"];
                IMEI = (string)dr["imei"];
                if (!Convert.IsDBNull(dr["block_reason"]))
                    int.TryParse(dr["block_reason"].ToString(), out block_reason);
                uint.TryParse(dr["protocol_id"].ToString(), out protocol_id);

                try
                {
                    ulong.TryParse(dr["company_id"].ToString(), out CompanyId);
                }
                catch
                { }
                try
                {
                    LastObjectChange = (DateTime)dr["last_change"];
                }
                catch
                { }
                sensorManager = new SensorManager(this, worker, oid, protocol_id);

                if (Web.WebStatic.isRNIS)
                {
                    ulong.TryParse(dr["distr_uid"].ToString(), out RNISDistrict);
                    ulong.TryParse(dr["owner_uid"].ToString(), out RNISOwner);
                }

                loadProperties(drProp, transId, objProp, propDepend);

            }
            catch (Exception ex)
            {
                worker.AddError("FObject loadFromDB, oid=" + oid, ex);
            }
        }

        /// <summary>
        /// Selects ten tables within the same transId: the protocol and its sensor types, the
        /// object's sensors and their inputs, its properties and their dependencies, sensor and
        /// input types, logged events, and the tables and fields under f_d_ plus the oid (f_d_42
        /// for oid 42). All of them are handed to sensorManager.LoadForWeb.
        /// </summary>
        public void SetWorkWeb(string lang, string transId = "")
        {
            try
            {
                DataTable protoTable = worker.SelectTable("f_protocols", "protocol_id=" + protocol_id, false, transId);
                DataTable protoSensors = worker.SelectTable(new List<string>() { "f_protocols_sensors", "f_sensors_types" }, "f_protocols_sensors.sensor_type_id=f_sensors_types.sensor_type_id and f_protocols_sensors.protocol_id=" + protocol_id, false, transId);
                DataTable objectSensors = worker.SelectTable(new List<string>() { "f_sensors", "f_sensors_types" }, "f_sensors.sensor_type_id=f_sensors_types.sensor_type_id and f_sensors.object_id=" + oid, false, transId);
                DataTable objectSensorsIn = worker.SelectTable(new List<string>() { "f_sensors_in", "f_sensors" }, new List<string>() { "f_sensors_in.*" }, "f_sensors_in.sensor_id=f_sensors.sensor_id and f_sensors.object_id=" + oid, "f_sensors_in.sensor_place_index", true, false, transId);
                DataTable objProps = worker.SelectTable("f_properties", "object_id=" + oid, false, transId);
                DataTable propsDepend = worker.SelectTable(new List<string>() { "f_properties_depend", "f_properties_types" }, "f_properties_depend.key=f_properties_types.sys_name", false, transId);
                DataTable sensorTypes = worker.SelectTable("f_sensors_types", false, transId);
                DataTable typesIn = worker.SelectTable("f_sensors_types_in", false, transId);
                DataTable logEvents = worker.SelectTable("f_events_sensors", false, transId);
                DataTable tfs = worker.GetTablesAndFieldsInSchema("f_d_"+oid, transId);
                
                sensorManager.LoadForWeb(protoTable, protoSensors, objectSensors, objectSensorsIn, objProps, propsDepend, sensorTypes, typesIn, logEvents, tfs, lang);
                // Must run after LoadForWeb, because the grouping reads the sensors the manager
                // now holds.
                load_Report_Sensors(transId);
            }
            catch (Exception ex)
            {
                worker.AddError("SetWorkWeb error", ex);
            }
        }

        /// <summary>
        /// Replaces the schedule with the one stored for this oid and builds a ReportsManager over
        /// this object.
        /// </summary>
        public void SetWorkReport()
        {
            schedule = fmScheduleObj.LoadByObjId(worker, oid);
            reports_manager = new ReportsManager(this, worker);
        }

        /// <summary>
        /// Builds report slots in three passes. First, sensors with a non-empty reportType are
        /// grouped under one ReportSensType per type, added to any entries already in
        /// Report_Sensors. Next, a type with exactly one candidate takes it as its Sensor. Last,
        /// each f_report_sensors row for this oid finds or adds its type and overrides uid and
        /// Sensor from its sensor_id. Name and description become resource keys, so sys name fuel
        /// gives sensor_fuel_name and sensor_fuel_descr.
        /// </summary>
        private void load_Report_Sensors(string transId = "")
        {
            
            try
            {
                foreach (Fsensor fs in sensorManager.getSensors(null, false))
                {
                    if (!string.IsNullOrEmpty(fs.reportType))
                    {
                        ReportSensType rs = null;
                        foreach (ReportSensType srep in Report_Sensors)
                        {
                            if (fs.reportType == srep.report_sens_type)
                                rs = srep;
                        }

                        if (rs == null)
                        {
                            rs = new ReportSensType();
                            rs.report_sens_type = fs.reportType;
                            Report_Sensors.Add(rs);
                        }
                        rs.PosibleSensors.Add(fs);
                    }
                }

                foreach (ReportSensType rs in Report_Sensors)
                {
                    if (rs.PosibleSensors.Count == 1)
                        rs.Sensor = rs.PosibleSensors[0];
                }

                DataTable dtReportSensors = worker.SelectTable("f_report_sensors", "object_id=" + oid, false, transId);
                foreach (DataRow dr in dtReportSensors.Rows)
                {
                    ReportSensType rs = null;
                    foreach (ReportSensType srep in Report_Sensors)
                    {
                        if (dr["report_sens_type"].ToString() == srep.report_sens_type)
                            rs = srep;
                    }

                    if (rs == null)
                    {
                        rs = new ReportSensType();
                        Report_Sensors.Add(rs);
                    }

                    // Parse throws on an empty or non-numeric uid or sensor_id, which ends the
                    // loop for all remaining rows and logs the error.
                    rs.uid = ulong.Parse(dr["uid"].ToString());
                    rs.report_sens_type = dr["report_sens_type"].ToString();
                    ulong sens_type_id = UInt64.Parse(dr["sensor_id"].ToString());
                    rs.Sensor = sensorManager.getSensor(sens_type_id);
                    rs.name = "sensor_" + rs.Sensor.sensor_sys_name + "_name";
                    rs.descr = "sensor_" + rs.Sensor.sensor_sys_name + "_descr";
                }
            }
            catch (Exception ex)
            {
                worker.AddError("load_Report_Sensors error", ex);
            }
        }

        private void loadProperties(DataTable drProp, string transId = "", DataTable objProp = null, DataTable propDepend = null)
        {
            _ObjectProperties = BaseManager.getProperties(worker, oid, protocol_id, drProp, transId,objProp, propDepend);
        }

        /// <summary>
        /// A missing key or a null value falls back to BaseManager's default for that key.
        /// </summary>
        public string getObjectProperty(string key)
        {
            if (_ObjectProperties.ContainsKey(key) && _ObjectProperties[key] != null)
                return _ObjectProperties[key].ToString();
            else
                return BaseManager.getPropertyDefaultValue(worker, key);
        }

        /// <summary>
        /// Reads parameters through BaseManager with no preloaded table and an empty transaction
        /// id.
        /// </summary>
        public List<ObjectParamClass> getParams(string transId = "")
        {
            return BaseManager.getObjectProperties(worker, oid, protocol_id, null, "");
        }

        /// <summary>
        /// Serialises the list into the wsp column, then writes it again together with last_change
        /// set to UtcNow. BaseManager then saves the individual parameters, and its result is
        /// returned. Any exception is logged and gives -1.
        /// </summary>
        public int saveParams(List<ObjectParamClass> list)
        {
            try
            {
                WebSimpleProperties wsp = new WebSimpleProperties(list);
                worker.UpdateWhere("f_objects", "wsp", wsp.GetSerString(), "object_id=" + oid);
                worker.UpdateWhere("f_objects", new List<string>() { "last_change", "wsp" }, new List<string>() { worker.GetDateTime(DateTime.UtcNow), wsp.GetSerString() }, "object_id=" + oid);
                return BaseManager.SaveParams(worker, list, this);
            }
            catch (Exception ex)
            {
                worker.AddError("saveParams(list)", ex);
                return -1;
            }
        }

        /// <summary>
        /// Flags are loaded first because serialisation depends on FOI_2. The manager's current
        /// sensor set is then serialised with oid and protocol and written to the wss column.
        /// </summary>
        internal void saveWSS(string transId = "")
        {
            try
            {
                NORTALIN.Utils.RefacktoringFlags.load(worker);
                WebSimpleObjectSensors wos = new WebSimpleObjectSensors();
                wos.oid = oid;
                wos.proto_id = protocol_id;
                wos.sensors = sensorManager.getWSSS();
                worker.UpdateWhere("f_objects", "wss", wos.GetSerString(NORTALIN.Utils.RefacktoringFlags.FOI_2), "object_id=" + oid, transId);
            }
            catch (Exception ex)
            {
                worker.AddError("saveWSS, o_id=" + oid, ex);
            }
        }

        public override string ToString()
        {
            return object_name;
        }

        /// <summary>
        /// When proto_hash is given, the protocol name comes only from it. Because protocol_id is
        /// boxed as uint, a table keyed by int or ulong never matches and the name is not assigned.
        /// Without the hash, the name is looked up through WebStatic. Each non-empty parameter is
        /// exported as sys_name=value=vis_value.
        /// </summary>
        public webExportObject getExportObject(Hashtable proto_hash)
        {
            webExportObject weo = new webExportObject();
            weo.imei = IMEI;
            weo.name = object_name;
            if (proto_hash != null)
            {
                if (proto_hash.ContainsKey(protocol_id))
                    weo.protocol = proto_hash[protocol_id].ToString();
            }
            else
            {
                weo.protocol = Web.WebStatic.getProtocolName(worker, protocol_id);
            }
            
            weo.sens = sensorManager.getExportSensors();

            List<ObjectParamClass> opcL = getParams();
            
            foreach(ObjectParamClass opc in opcL)
            {
                if (string.IsNullOrEmpty(opc.value))
                    continue; //не отдаём параметры вообще пустые
                else weo.props.Add(string.Format("{0}={1}={2}", opc.sys_name, opc.value, opc.vis_value));
            }

            return weo;
        }

        public void CheckDigitSensorsForNullData()
        {
            //Проверяем данные по датчикам на null. 
            //Датчики из веб-формы приходят без данных.

            foreach (Fsensor fs in sensorManager.getSensors(""))
            {
                // Only digital inputs numbered up to 8 are checked, and only those tied to a
                // protocol sensor, backed by a data column and not stored as tinytext.
                if (fs.protocol_sensor_id == 0)
                    continue;
                if (!fs.HasAcolumn)
                    continue;
                if (fs.units_type == "tinytext")
                    continue;
                if(fs.sensor_sys_name_simple == "di" && fs.sensor_index <= 8)
                    fs.CheckForNullData();
            }
        }

        
    }
}
