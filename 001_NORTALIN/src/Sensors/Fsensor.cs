/*
 * Models one sensor of a monitored object. It loads its settings from database rows, takes in new
 * values from a protocol or from its input sensors, and reads stored history back from the
 * per-object table "f_d_" + object_id. One of the two FsensorLoad overloads fills the fields
 * first. Values then arrive through the NewData/NewDataProto family, and computed sensors run
 * CalcNewData once every input in InSensors has reported newData. Readers such as GetSensorData
 * and BeginSensorWork find their column through getDBcolName and query it via the FMWork worker.
 * Recalculations are coordinated through rows in f_recalc. Sensors without data are flagged in
 * f_sensors_nulls or f_sensors_nulls2, and NewerDataRecieved tracks that flag.
 */
using System.Collections.Generic;
using System;
using System.Data;
using NORTALIN.Event;
using NORTALIN.Web;
using NORTALIN.Base;

namespace NORTALIN.Sensors
{
    /// <summary>
    /// Fields marked NonSerialized/XmlIgnore are skipped by binary and XML serialization. After
    /// deserialization they hold null or default values, and field initializers do not run for
    /// binary deserialization. FillSensorOrderLevel and getDBcolName therefore test InSensors for
    /// null.
    /// </summary>
    [Serializable]
    public class Fsensor
    {
        /// <summary>
        /// Back reference to the owning manager. NewDataProto reads sensorManager.protocol_type
        /// when it rejects a value, and BeginSensorWork writes through sensorManager.foi2, so this
        /// must be assigned before either runs.
        /// </summary>
        [NonSerialized, System.Xml.Serialization.XmlIgnore]
        public SensorManager sensorManager = null;
        /// <summary>
        /// Assigned at the start of both FsensorLoad overloads. Every database call and every error
        /// log in this class goes through it, so it must be set before any of them.
        /// </summary>
        public FMWork worker;
        /// <summary>
        /// Built by SetSensorInputs from the "filtering" property. It is used when OutSensorName is
        /// set, and when filtering the point lists returned by GetSensorData.
        /// </summary>
        public sensor_filter Filter;            //Фильтр по номерам событий
        /// <summary>
        /// Created by the first FsensorLoad only when the "filter" column is non-empty; null means
        /// no filtering. NewDataProto applies it, and checkDBval4filtering applies it when
        /// OutSensorName is empty.
        /// </summary>
        public sensor_filter Filter_proto;      //Filtering from protocol formula
        [NonSerialized, System.Xml.Serialization.XmlIgnore]
        public Dictionary<string, string> ObjectProperties;
        [NonSerialized, System.Xml.Serialization.XmlIgnore]
        public NORTALIN.Base.FMAclient FMA = null;
        /// <summary>
        /// Not read from either row in the loaders. The owner must set it before the second
        /// FsensorLoad, because that overload passes it to BaseManager.getProperties, and before
        /// any f_d_ query.
        /// </summary>
        public ulong object_id = 0;//Идентификатор объекта
        /// <summary>
        /// After loading it carries the sensor_index suffix when the index is 1 or more, e.g.
        /// "temp" with index 2 becomes "temp2". sensor_sys_name_simple keeps the bare "temp" and is
        /// used for translation keys.
        /// </summary>
        public string sensor_sys_name = string.Empty;   //Системное имя, из f_sensors.sensor_sys_name
        public string sensor_sys_name_simple = string.Empty;
        /// <summary>
        /// Only the protocol branch of getDBcolName reads this flag. A protocol sensor gets a data
        /// column only when the flag is true.
        /// </summary>
        internal bool HasAcolumn = false;
        public uint sensor_type_id = 0;         //Идентификатор сенсора, из f_sensors_types.sensor_type_id
        /// <summary>
        /// A non-zero protocol id sends getDBcolName to the protocol branch unless a user column
        /// (sensor_id &gt; 0 with OutSensorName) exists.
        /// </summary>
        public ulong protocol_sensor_id = 0;    //Идентификатор протокольного сенсора
        /// <summary>
        /// Zero means a protocol-level sensor. The null-flag methods then key f_sensors_nulls2 by
        /// object and protocol id instead of f_sensors_nulls by sensor_id.
        /// </summary>
        public ulong sensor_id = 0; //Идентификатор сенсора из f_sensors.sensor_id
        public bool isGlobal = false;           //Относится к объекту flespi

        private string sensorName = "";
        /// <summary>
        /// Numeric value of the current cycle. ClearValue resets it to NaN, and NewDataProto sets
        /// it to NaN when the converted value does not fit units_type.
        /// </summary>
        private double _value;
        /// <summary>
        /// Text value of the current cycle. getTextValue4DB and checkTextValue4DB prefer it over
        /// _value whenever it is non-empty.
        /// </summary>
        private string _text_value;
        public string reportType = "";			//Тип репорта
        public double TekValue;         //Текущее значение сенсора

        public string SensorDescr = "Fsensor Descr";
        public string SensorUnits = "В.";
        public string units_type = "d";
        /// <summary>
        /// Filled by the second FsensorLoad from the part of sensor_cols after the colon.
        /// </summary>
        public string units_type_column = "d";
        private string icon = "";
        public bool visible = false;
        /// <summary>
        /// The second FsensorLoad does not read the index from its row, so the default 1 or an
        /// earlier value decides the name suffix there.
        /// </summary>
        public uint sensor_index = 1;
        public string ExtName = "";
        /// <summary>
        /// Имя отдельной таблицы сенсора, если таковая есть
        /// </summary>
        public string sensor_table_name = "";
        /// <summary>
        /// Cleared on every ClearValue. A non-empty sensor_table_name is one of the two conditions
        /// that let NewData(DateTime) compute.
        /// </summary>
        public List<FMWinsert> sensor_table_vals = new List<FMWinsert>();

        /// <summary>Mакого сенсора НЕТ в протоколе, его ВСЕГДА надо вычислять</summary>
        public bool mustCalcNewData = false;
        /// <summary>Сообщает о новых данных по сенсору</summary>
        public bool newData = false;

        /// <summary>
        /// Set by BeginSensorWork from the p_time of the row it reads from the object's data table.
        /// </summary>
        public DateTime LastTime = DateTime.MinValue;
        /// <summary>Имя сенсора из таблицы f_sensors.sensor_cols или пустая строка</summary>
        public string OutSensorName = "";
        /// <summary>
        /// Reset to NaN by ClearValue at the start of each cycle.
        /// </summary>
        public double OutSensorValue = double.NaN;

        /// <summary>
        /// Входящие сенсоры из которых нужно рассчитать выходящие. Если не требуется, то список пустой.
        /// </summary>
        [NonSerialized, System.Xml.Serialization.XmlIgnore]
        public List<SensorInDescr> InSensors = new List<SensorInDescr>();
        /// <summary>
        /// Параметры сенсора из таблицы f_objects_params 
        /// </summary>
        [NonSerialized, System.Xml.Serialization.XmlIgnore]
        public Dictionary<string, string> SensorProperties = new Dictionary<string, string>();
        /// <summary>
        /// Taken from the "SensorNumber" property by FillSensorTypeNumber.
        /// </summary>
        public int SensorTypeNumber = 1; //Номер типа сенсора если на объекте много сенсоров одного типа
        /// <summary>
        /// Loaded from order_level. FillSensorOrderLevel recomputes it for sensors that have
        /// inputs.
        /// </summary>
        public int SensorOrderLevel = 0; //Уровень сенсора для вычислений
        public bool OnLine = false;
        /// <summary>
        /// True while this instance believes a null-flag row exists for the sensor.
        /// CheckForNullData sets it when it finds one, SetNullFlag sets it after inserting, and
        /// ClearNullFlag resets it after deleting.
        /// </summary>
        internal bool NewerDataRecieved = false;

        /// <summary>
        /// Из таблицы протоколов в f_sensors_types
        /// </summary>
        public formulas proto_formula = new formulas(); //Dynamic sensor parser
        /// <summary>
        /// Event handlers parsed from the rows of the eventsSensors table that match sensor_id. A
        /// loader clears the list when the sensor is not an eventer.
        /// </summary>
        public List<fmEventSensor> events = new List<fmEventSensor>();

        public Fsensor()
        {
        }
        /// <summary>
        /// Translation key "sensor_" + sensor_sys_name_simple + "_name", set during loading. getWSS
        /// uses it to turn a translated name back into its key.
        /// </summary>
        public string Sensor_Type { get; set; }

        public ulong Sensor_id
        {
            get { return sensor_id; }
            set { sensor_id = value; }
        }

        /// <summary>
        /// True only when sensor_sys_name_simple is "composit".
        /// </summary>
        public bool IsCompositSensor
        {
            get { return isCompositSensor(); }
        }

        public string SensorName
        {
            get { return sensorName; }
            set { sensorName = value; }
        }

        public string Icon
        {
            get { return icon; }
            set { icon = value; }
        }

        /// <summary>
        /// Recomputed on every read through the virtual getDBcolName, so subclasses can change
        /// which column all readers use.
        /// </summary>
        public string DBColumnName
        {
            get { return getDBcolName(); }
        }

        /// <summary>
        /// Заполняет свойство уровня сенсора в иерархии вычислений
        /// </summary>
        public virtual void FillSensorOrderLevel()
        {
            // A sensor without inputs keeps the order_level loaded from the database. A sensor
            // with inputs gets 1 + the highest level among its inputs, computed recursively.
            // Example: A has no inputs and level 0, B reads A and gets 1, C reads A and B and gets
            // max(0,1)+1 = 2. Sensors are then evaluated in ascending level order.
            if (InSensors == null || InSensors.Count == 0) return;
            SensorOrderLevel = 0;

            foreach (var _inSens in InSensors)
            {
                if (_inSens.SensorIn == null)
                    continue;
                // An input that is this same sensor (same sensor_id and protocol_sensor_id) is
                // skipped, so self-reference does not recurse.
                if (_inSens.SensorIn.sensor_id == this.sensor_id &&
                    _inSens.SensorIn.protocol_sensor_id == this.protocol_sensor_id)
                    continue;
                _inSens.SensorIn.FillSensorOrderLevel();
                SensorOrderLevel = Math.Max(SensorOrderLevel, _inSens.SensorIn.SensorOrderLevel);
            }
            SensorOrderLevel++;
        }

        /// <summary>
        /// Get column name in f_d_ table
        /// </summary>
        /// <returns></returns>
        public virtual string getDBcolName()
        {
            // Column resolution in priority order. First, a user sensor with an output column uses
            // OutSensorName. Then a protocol sensor uses sensor_sys_name if HasAcolumn is set, or
            // no column otherwise. Then a sensor with exactly one input borrows that input's
            // column. Otherwise it returns "", which makes every reader of DBColumnName return
            // NaN, null or nothing.
            if (sensor_id > 0 && !string.IsNullOrEmpty(OutSensorName))
                return OutSensorName;
            else if (protocol_sensor_id != 0)
            {
                if (protocol_sensor_id > 0 && HasAcolumn)
                    return sensor_sys_name;
                else
                    return "";
            }
            else if (InSensors != null && InSensors.Count == 1 && InSensors[0].SensorIn != null)
                return InSensors[0].SensorIn.getDBcolName(); //No sens or pro
            else
                return "";
        }
        /// <summary>
        /// Get сomma-separated indexed columns names in f_d_ table
        /// </summary>
        /// <returns></returns>
        public virtual string getDBindexes()
        {
            // The base sensor has no indexed columns. Subclasses return a comma-separated list.
            return "";
        }

        /// <summary>
        /// Осуществляем инициализацию сенсоров после того, как их создали
        /// </summary>
        public virtual void SensInit()
        {
        }

        /// <summary>
        /// Limits and average for the column type named by units_type, as defined by Classes_DB.
        /// </summary>
        public MinMaxAvgVal getMinMaxColumnTypeValue()
        {
            return Classes_DB.getMinMaxColumnTypeValue(units_type);
        }

        /// <summary>
        /// Загружаем сенсоры вместе со всеми парметрами из таблицы f_sensors и f_sensors_types
        /// </summary>
        /// <param name="dr">Строка данных из таблицы f_objects_states</param>
        /// <param name="eventsSensors">Таблица обслуживаемых событий</param>
        public void FsensorLoad(FMWork _worker, DataRow dr, DataTable eventsSensors, string lng, List<fmEvent> allEvents = null)
        {
            // First-generation loader, for protocol-level rows. Each group of fields sits in its
            // own try, so a missing column is logged (or silently skipped for order_level) and the
            // remaining groups still load.
            worker = _worker;
            try
            {
                // TryParse writes 0 when the text does not parse, so a bad id, type or index ends
                // up as 0 instead of keeping an earlier value.
                UInt64.TryParse(dr["protocol_sensor_id"].ToString(), out protocol_sensor_id);
                UInt32.TryParse(dr["sensor_type_id"].ToString(), out sensor_type_id);
                UInt32.TryParse(dr["sensor_index"].ToString(), out sensor_index);
            }
            catch (System.Exception ex) { worker.AddError("Fsensor, p_s_id=" + protocol_sensor_id, ex); }

            try
            {
                Int32.TryParse(dr["order_level"].ToString(), out SensorOrderLevel);
            }
            catch { }
            try
            {
                units_type = dr["sensor_units_type"].ToString();
                if (string.IsNullOrEmpty(units_type))
                    units_type = "";
                icon = dr["sensor_icon"].ToString();
                sensor_sys_name = dr["sensor_sys_name"].ToString();
                sensor_sys_name_simple = sensor_sys_name;
                Sensor_Type = "sensor_" + sensor_sys_name_simple + "_name";
                // Suffix rule: any index of 1 or more is appended. Index 0, including a failed
                // parse, leaves the bare name.
                if (sensor_index >= 1)
                    sensor_sys_name += sensor_index;

                sensor_table_name = dr["sensor_table_name"].ToString();
                OutSensorName = "";
                // Only the column name before the first colon is kept. This overload does not
                // append sensor_id to it.
                if (!Convert.IsDBNull(dr["sensor_cols"]))
                    OutSensorName = dr["sensor_cols"].ToString().Split(':')[0];

                ExtName = dr["extname"].ToString();
                if (string.IsNullOrEmpty(ExtName))
                    ExtName = "";
                // A formula that fails to parse is ignored, and proto_formula keeps its
                // constructed state.
                try { proto_formula.init(dr["formula"].ToString()); } catch { }
                // A non-empty units_type column overrides sensor_units_type. The result is
                // lowercased so that later comparisons such as "bool" or "tinytext" match.
                string newUnitsType = dr["units_type"].ToString();
                if (!string.IsNullOrEmpty(newUnitsType))
                    units_type = newUnitsType;
                if (!string.IsNullOrEmpty(units_type))
                    units_type = units_type.ToLower();
                try
                {
                    string filter = dr["filter"].ToString();
                    if (!string.IsNullOrEmpty(filter))
                        Filter_proto = new sensor_filter(filter);
                }
                catch { }
            }
            catch (System.Exception ex) { worker.AddError("Fsensor f_sensors_types, sensor_type_id=" + sensor_type_id, ex); }

            try
            {
                string name = sensor_sys_name_simple;
                // With no language service loaded, the system name with its index suffix is used
                // as the display name.
                if (!string.IsNullOrEmpty(sensor_sys_name))
                {
                    if (WebStatic.lang != null) //In flag saveRecalc no web part in module
                        SensorName = WebStatic.lang.translate("sensor_" + name + "_name", lng);
                    else
                        SensorName = sensor_sys_name;
                }
                // SensorUnits and SensorDescr hold translation keys here, not display text.
                SensorUnits = "sensor_" + name + "_units";
                SensorDescr = "sensor_" + name + "_descr";
                if (SensorName == "")
                    SensorName = dr["sensor_def_name"].ToString();
            }
            catch (System.Exception ex) { worker.AddError("Fsensor translate, p_s_id=" + protocol_sensor_id, ex); }

            try
            {
                // This overload never reads sensor_id from the row. Events load only if sensor_id
                // was assigned beforehand and the row's sensor_eventer text is non-empty;
                // otherwise the list is cleared.
                if (sensor_id == 0 || string.IsNullOrEmpty(dr["sensor_eventer"].ToString()))
                    events.Clear();
                else
                {
                    var sel = eventsSensors.Select("sensor_id=" + sensor_id);
                    for (int i = 0; i < sel.Length; i++)
                        events.Add(fmEventSensor.Parse(worker, sel[i], allEvents));
                }
            }
            catch (Exception ex) { worker.AddError("Fsensor events, sensor_id=" + sensor_id, ex); }
        }

        #region Second-generation sensors loaing
        /// <summary>
        /// Загружаем сенсоры вместе со всеми парметрами из таблицы f_sensors и f_sensors_types
        /// </summary>
        /// <param name="dr">Строка данных из таблицы f_objects_states</param>
        /// <param name="sensIn">Входящие сенсоры</param>
        /// <param name="properties">Параметры сенсоров</param>
        /// <param name="propDepends">Зависимости</param>
        /// <param name="_ObjectProperties">Свойства объекта</param>
        /// <param name="eventsSensors">Таблица обслуживаемых событий</param>
        public void FsensorLoad(FMWork _worker, DataRow dr, DataTable sensIn, DataTable properties, DataTable propDepends, 
            Dictionary<string, string> _ObjectProperties, DataTable eventsSensors, string transId = "", List<fmEvent> allEvents = null)
        {
            // Second-generation loader for user sensors. It reads sensor_id, the name, visibility,
            // icon, output column and properties from the row and its lookup tables.
            worker = _worker;
            ObjectProperties = _ObjectProperties;
            // A null object property map is replaced with an empty one, so later lookups need no
            // null check.
            if (ObjectProperties == null)
                ObjectProperties = new Dictionary<string, string>();

            try
            {
                UInt64.TryParse(dr["sensor_id"].ToString(), out sensor_id);
                UInt32.TryParse(dr["sensor_type_id"].ToString(), out sensor_type_id);

                string newName = string.Empty;
                if (!Convert.IsDBNull(dr["sensor_name"]))
                    newName = dr["sensor_name"].ToString();
                if (!string.IsNullOrEmpty(newName))
                    SensorName = newName;

                // Visibility is true only for a non-zero number. Zero, DBNull or an unparsable
                // value all give false.
                uint visIsVis = 0;
                UInt32.TryParse(dr["sensor_vis"].ToString(), out visIsVis);
                if (visIsVis == 0)
                    visible = false;
                else
                    visible = true;

                // A sensor-specific icon takes precedence. The type icon from sensor_icon is used
                // only when this leaves icon empty.
                if (!Convert.IsDBNull(dr["icon"]))
                    icon = dr["icon"].ToString();
            }
            catch (System.Exception ex) { worker.AddError("Fsensor2, s_id=" + sensor_id, ex); }

            try
            {
                Int32.TryParse(dr["order_level"].ToString(), out SensorOrderLevel);
            }
            catch { }

            try
            {
                units_type = dr["sensor_units_type"].ToString();
                if (string.IsNullOrEmpty(units_type))
                    units_type = "";
                else
                    units_type = units_type.ToLower();
                if (string.IsNullOrEmpty(icon))
                    icon = dr["sensor_icon"].ToString();
                sensor_sys_name = dr["sensor_sys_name"].ToString();
                sensor_sys_name_simple = sensor_sys_name;
                Sensor_Type = "sensor_" + sensor_sys_name_simple + "_name";
                if (sensor_index >= 1)
                    sensor_sys_name += sensor_index;

                sensor_table_name = dr["sensor_table_name"].ToString();
                string tmp = "";
                // sensor_cols has the form "name:type", and the sensor_id is appended to the name.
                // Example: "val:double" with sensor_id 57 gives OutSensorName "val57" and
                // units_type_column "double". Text without a colon makes the [1] index throw. The
                // catch logs it, and report_type and the default-name fallback are then not read.
                if (!Convert.IsDBNull(dr["sensor_cols"]))
                    tmp = dr["sensor_cols"].ToString();
                if (!string.IsNullOrEmpty(tmp))
                {
                    OutSensorName = tmp.Split(':')[0];
                    OutSensorName += sensor_id;
                    units_type_column = tmp.Split(':')[1];
                }

                tmp = dr["report_type"].ToString();
                if (!string.IsNullOrEmpty(tmp))
                {
                    reportType = tmp;
                }

                // The placeholder name "Fsensor" is replaced with the type's default name.
                if (SensorName == "Fsensor")
                    SensorName = dr["sensor_def_name"].ToString();
            }
            catch (System.Exception ex) { worker.AddError("Fsensor2 f_sensors_types, sensor_type_id=" + sensor_type_id, ex); }

            try
            {
                // Properties are resolved for this object, sensor and type, so object_id must
                // already be set.
                SensorProperties = BaseManager.getProperties(worker, object_id, sensor_id, sensor_type_id, properties, propDepends, transId);
            }
            catch (Exception ex) { worker.AddError("Fsensor2 properties, sensor_id=" + sensor_id, ex); }

            try
            {
                // The name is checked again in its own try, so the default-name fallback runs even
                // if the type block failed.
                string name = sensor_sys_name_simple;
                string newName = string.Empty;
                if (!Convert.IsDBNull(dr["sensor_name"]))
                    newName = dr["sensor_name"].ToString();
                if (!string.IsNullOrEmpty(newName))
                    SensorName = newName;
                SensorUnits = "sensor_" + name + "_units";
                SensorDescr = "sensor_" + name + "_descr";
                if (SensorName == "")
                    SensorName = dr["sensor_def_name"].ToString();
            }
            catch (System.Exception ex) { worker.AddError("Fsensor2 translate, p_s_id=" + protocol_sensor_id, ex); }

            try
            {
                // sensor_eventer is read as an integer. DBNull, empty or non-numeric text gives 0,
                // which clears the event list instead of loading it.
                string te = "0";
                if (!Convert.IsDBNull(dr["sensor_eventer"]))
                    te = dr["sensor_eventer"].ToString();
                int _te = 0;
                if (!String.IsNullOrEmpty(te))
                    Int32.TryParse(te, out _te);
                if (_te > 0)
                {
                    var sel = eventsSensors.Select("sensor_id=" + sensor_id);
                    for (int i = 0; i < sel.Length; i++)
                        events.Add(fmEventSensor.Parse(worker, sel[i], allEvents));
                }
                else
                {
                    events.Clear();
                }
            }
            catch (Exception ex) { worker.AddError("Fsensor events, sensor_id=" + sensor_id, ex); }
        }
        #endregion


        /// <summary>
        /// Returns the sensor's own property when it is present and non-null, otherwise the global
        /// default for the key from BaseManager.
        /// </summary>
        public string getSensorsProperty(string key)
        {
            if (SensorProperties.ContainsKey(key) && SensorProperties[key] != null)
                return SensorProperties[key].ToString();
            else
                return BaseManager.getPropertyDefaultValue(worker, key);
        }

        public virtual double getValue()
        {
            return _value;
        }

        public virtual string getTextValue()
        {
            return _text_value;
        }

        /// <summary>
        /// Builds an SQL literal for the current value. Non-empty text is quoted with single quotes
        /// doubled (it's becomes 'it''s'). A valid number has any comma decimal separator replaced
        /// with a dot ("3,5" becomes 3.5). An invalid number becomes the keyword null.
        /// </summary>
        public string getTextValue4DB()
        {
            if (string.IsNullOrEmpty(_text_value))
            {
                if (!SensorManager.IsValidDoubleValue(_value))
                    return "null";
                else
                    return _value.ToString().Replace(',', '.');
            }
            else
                return "'" + _text_value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Text values always pass. Numeric values must be valid and fit the column type named by
        /// units_type.
        /// </summary>
        public bool checkTextValue4DB()
        {
            if (string.IsNullOrEmpty(_text_value))
            {
                if (!SensorManager.IsValidDoubleValue(_value))
                    return false;
                if (!Classes_DB.checkColumnTypeValue(units_type, _value))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same numeric check, applied to a value passed in rather than _value.
        /// </summary>
        public bool checkTextValue4DB(double out_sens_val)
        {
            if (!SensorManager.IsValidDoubleValue(out_sens_val))
                return false;
            else if (!Classes_DB.checkColumnTypeValue(units_type, out_sens_val))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Identity hook. GetParamD runs the stored value through it before formatting, so
        /// subclasses can rescale.
        /// </summary>
        public virtual double getSimpleValue(double p)
        {
            return p;
        }

        /// <summary>
        /// The filter is chosen by sensor kind. Sensors with an output column use Filter, and
        /// protocol sensors use Filter_proto. A missing filter passes the value through. A filtered
        /// value or any exception gives NaN.
        /// </summary>
        public double checkDBval4filtering(double val)
        {
            try
            {
                if (string.IsNullOrEmpty(OutSensorName))
                {
                    if (Filter_proto == null || !Filter_proto.IsFiltered(val))
                        return val;
                }
                else
                {
                    if (Filter == null || !Filter.IsFiltered(val))
                        return val;
                }
            }
            catch { }
            return double.NaN;
        }

        public void NewData(double p)
        {
            // Stores the value as is, with no formula, range check or filter.
            _value = p;
            newData = true;
        }

        public void NewDataProto(double p)
        {
            // Order matters: the protocol formula runs first, then the value is adjusted to the
            // column type, then it is range-checked for that type. A rejected value is logged with
            // both the raw and converted numbers, stored as NaN, and not reported as new.
            _value = proto_formula.apply_proto_formula(p);
            _value = Classes_DB.smallcorrectValuebyColumnType(units_type, _value);
            if (!Classes_DB.checkColumnTypeValue(units_type, _value))
            {
                Classes_DB.ToSaveBadVal2DB(sensorManager.protocol_type, sensor_sys_name, units_type, p, _value);
                newData = false;
                _value = double.NaN;
            }
            else
            {
                newData = true;
                // A value that passes the range check but matches Filter_proto stays in _value,
                // but newData is false, so dependent sensors do not compute from it.
                if (Filter_proto != null && Filter_proto.IsFiltered(_value))
                    newData = false;
            }
        }

        public void NewDataProtoUInt64(UInt64 p)
        {
            // Same sequence as NewDataProto, for raw unsigned 64-bit input handled by the
            // formula's UInt64 variant.
            _value = proto_formula.apply_proto_formula_UInt64(p);
            _value = Classes_DB.smallcorrectValuebyColumnType(units_type, _value);
            if (!Classes_DB.checkColumnTypeValue(units_type, _value))
            {
                Classes_DB.ToSaveBadVal2DB(sensorManager.protocol_type, sensor_sys_name, units_type, p, _value);
				newData = false;
                _value = double.NaN;
            }
            else
            {
                newData = true;
                if (Filter_proto != null && Filter_proto.IsFiltered(_value))
                    newData = false;
            }
        }

        public void NewData(string p)
        {
            // Sets only the text value and leaves _value as it was.
            _text_value = p;
            newData = true;
        }

        /// <summary>
        ///  Расчитывает новые данные, если это необходимо для вычисления выходных сенсоров.
        /// </summary>
        public virtual bool NewData(DateTime newTime)
        {
            // Computation needs inputs, plus either a dedicated sensor table or mustCalcNewData.
            // Without both, nothing is computed.
            if (InSensors.Count == 0)
                return false;
            if (string.IsNullOrEmpty(sensor_table_name) && !mustCalcNewData)
                return false;

            for (int i = 0; i < InSensors.Count; i++)
            {
                var _inSens = InSensors[i];
                // Any non-null input without new data in this cycle blocks the computation. For a
                // sensor named "gps1", only a missing "sat1" input blocks, and other inputs
                // without data are passed over.
                if (_inSens.SensorIn != null && !_inSens.SensorIn.newData)
                {
                    if (sensor_sys_name != "gps1")
                        return false;
                    else if (_inSens.SensorIn.sensor_sys_name == "sat1")
                        return false; //GPS stat sensor can dont have data (With savesensors)
                }
            }
            bool rcnd = false;
            // Exceptions from a subclass's CalcNewData are logged and reported as no new data.
            try { rcnd = CalcNewData(newTime); }
            catch (System.Exception ex) { worker.AddError("Fsensor CalcNewData, sensor_id=" + sensor_id, ex); return false; }
            return rcnd;
        }

        /// <summary>
        /// Computes the output from InSensors for newTime in subclasses. The base has nothing to
        /// compute.
        /// </summary>
        public virtual bool CalcNewData(DateTime newTime)
        {
            return false;
        }

        /// <summary>
        /// Запускает работу сенсоров, например, сенсор пробега получает последнее значение пробега из базы
        /// </summary>
        public virtual void BeginSensorWork(bool fillFOI)
        {
            // Reads one p_time/value row whose value is above WebStatic.NANvalue2, but only when
            // the sensor has a column and is not flagged empty. A found row sets LastTime and, for
            // a visible user sensor, is pushed to foi2. No row sets the null flag.
            string colname = getDBcolName();
            if (!string.IsNullOrEmpty(colname) && CheckForNullData())
            {
                DataRow dr = worker.SelectRow("f_d_" + object_id, new List<string> { "p_time", colname },
                    colname + ">" + WebStatic.NANvalue2, "p_time", false);
				if (dr != null)
                {
                    LastTime = Convert.ToDateTime(dr["p_time"]);
					if (sensor_id > 0 && visible)
	                    sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime, WebStatic.StrToDbl(dr[colname]));
                }else
                    SetNullFlag();
            }
        }

        /// <summary>
        /// Check and set Data NULL flag on object if calculated data not aviable. This block calc in future
        /// </summary>
        public bool CheckForNullData()
        {
            // Returns false when a null-flag row exists for this sensor, and also marks
            // NewerDataRecieved so that SetNullFlag skips a second insert and ClearNullFlag knows
            // to delete. Query errors are logged and treated as "not flagged".
            try
            {
                string sid = "";
                if (sensor_id == 0) sid = worker.SelectField("f_sensors_nulls2", "object_id",
                    "object_id=" + object_id + " and protocol_sensor_id=" + protocol_sensor_id);
				else sid = worker.SelectField("f_sensors_nulls", "sensor_id", "sensor_id=" + sensor_id);
                if (!string.IsNullOrEmpty(sid))
                {
                    NewerDataRecieved = true;
                    return false;
                }
            }
            catch (System.Exception ex) { worker.AddError("Fsensor CheckForNullData, sensor_id=" + sensor_id, ex); }
            return true;
        }

        /// <summary>
        /// Same lookup for a user sensor given only its id. It does not touch any instance flag.
        /// </summary>
        public static bool CheckForNullData(FMWork worker, ulong sensor_id)
        {
            try
            {
                string sid = worker.SelectField("f_sensors_nulls", "sensor_id", "sensor_id=" + sensor_id);
                if (!string.IsNullOrEmpty(sid))
                {
                    return false;
                }
            }
            catch (System.Exception ex) { worker.AddError("Fsensor CheckForNullData static, sensor_id=" + sensor_id, ex); }
            return true;
        }

        public void SetNullFlag()
        {
            try
            {
                // The insert happens at most once per instance, guarded by NewerDataRecieved.
                if (NewerDataRecieved)
                    return; //Dont set null in f_sensors_nulls, becouse data cos ok
                if (sensor_id == 0) worker.Insert("f_sensors_nulls2", new List<string> { "object_id", "protocol_sensor_id" },
                    new List<string> { object_id.ToString(), protocol_sensor_id.ToString() });
                else worker.Insert("f_sensors_nulls", new List<string> { "sensor_id" },
                    new List<string> { sensor_id.ToString() });
                NewerDataRecieved = true;
            }
            catch (System.Exception ex) { worker.AddError("Fsensor SetNullFlag, sensor_id=" + sensor_id, ex); }
        }

        /// <summary>
        /// Deletes the flag row only if this instance saw or created it. Otherwise it returns
        /// without touching the database.
        /// </summary>
        public void ClearNullFlag()
        {
            try
            {
                if (!NewerDataRecieved)
                    return; //Already clean object
                if (sensor_id == 0) worker.Delete("f_sensors_nulls2", "object_id=" + object_id + " and protocol_sensor_id=" + protocol_sensor_id);
                else worker.Delete("f_sensors_nulls", "sensor_id=" + sensor_id);
                NewerDataRecieved = false;
            }
            catch (System.Exception ex) { worker.AddError("Fsensor ClearNullFlag, sensor_id=" + sensor_id, ex); }
        }

        public virtual void SetSensorInputs()
        {
            string filter = "";
            try
            {
                if (this.SensorProperties.ContainsKey("filtering"))
                    filter = SensorProperties["filtering"];
            }
            catch { }
            // A missing "filtering" property gives a filter built from an empty string.
            this.Filter = new sensor_filter(filter);
        }

        public virtual object GetSensorData(DateTime From, DateTime To, string _param)
        {
            // Dispatches on the parsed parameter. If one of the first three branches does not
            // return (empty column, or a null table for "odometer"), control reaches the second
            // chain, whose final branch treats the request as a plain value series.
            params_helper ph = new params_helper(_param, "graph");
            if (ph.parameter == "min_max_avg" && !string.IsNullOrEmpty(DBColumnName))
			{
                // The null-flag check runs only for visible user sensors. Virtual and protocol
                // sensors skip it.
                if (sensor_id != 0 && visible)
                { //Not virtual
                    if (!CheckForNullData())
                        return new MinMaxAvgVal() { result = "Empty data" };
                }
                // Sensors with an output column first call ReCalcData for the range, so the
                // aggregates below read filled values.
                if (!string.IsNullOrEmpty(OutSensorName))
                    ReCalcData(From, To);
                MinMaxAvgVal l = new MinMaxAvgVal();
                // The MIN and AVG queries skip values at or below WebStatic.NANvalue2.
                string minVal = worker.SelectField("f_d_" + object_id, DBColumnName,
                    string.Format("{0} is not null and p_time>={1} and p_time<={2} and {0}>{3}",
                        DBColumnName, worker.GetDateTime(From), worker.GetDateTime(To), WebStatic.NANvalue2),
                    fmFunctionDB.MIN);
                string maxVal = worker.SelectField("f_d_" + object_id, DBColumnName,
                    string.Format("{0} is not null and p_time>={1} and p_time<={2}",
                        DBColumnName, worker.GetDateTime(From), worker.GetDateTime(To)),
                    fmFunctionDB.MAX);
                string avgVal = worker.SelectField("f_d_" + object_id, DBColumnName,
                    string.Format("{0} is not null and p_time>={1} and p_time<={2} and {0}>{3}",
                        DBColumnName, worker.GetDateTime(From), worker.GetDateTime(To), WebStatic.NANvalue2),
                    fmFunctionDB.AVG);
                
                // Aggregates that come back empty stay 0, and the result text becomes "Empty data"
                // if any of the three is missing.
                double _min = 0, _max = 0, _avg = 0;
                if (!string.IsNullOrEmpty(minVal))
                    WebStatic.StrToDbl(minVal, out _min);
                if (!string.IsNullOrEmpty(maxVal))
                    WebStatic.StrToDbl(maxVal, out _max);
                if (!string.IsNullOrEmpty(avgVal))
                    WebStatic.StrToDbl(avgVal, out _avg);
                l.min = _min;
                l.max = _max;
                // The average is rounded to two decimals, e.g. 12.3456 becomes 12.35.
                l.avg = Math.Round(_avg, 2);
                l.oid = object_id;
                l.sid = sensor_id;
                l.result = "Ok";
                if (string.IsNullOrEmpty(minVal) || string.IsNullOrEmpty(maxVal) || string.IsNullOrEmpty(avgVal))
                    l.result = "Empty data";
                return l;
            }
            else if (ph.parameter == "start_stop" && !string.IsNullOrEmpty(DBColumnName))
            {
                if (sensor_id != 0 && visible)
                { //Not virtual
                    if (!CheckForNullData())
                        return new StartStopValues() { result = "Empty data" }; ;
                }
                if (!string.IsNullOrEmpty(OutSensorName))
                    ReCalcData(From, To);
                StartStopValues z = new StartStopValues();
                // Reads the value of the row picked with ordering flag true, then the one picked
                // with flag false, over the same filtered range. These are start and stop.
                string minV = worker.SelectField("f_d_" + object_id, DBColumnName, string.Format("{0} is not null and p_time>={1} and p_time<={2} and {0}>{3}",
                    DBColumnName, worker.GetDateTime(From), worker.GetDateTime(To), WebStatic.NANvalue2),
                    "p_time", true);
                string maxV = worker.SelectField("f_d_" + object_id, DBColumnName, string.Format("{0} is not null and p_time>={1} and p_time<={2} and {0}>{3}",
                    DBColumnName, worker.GetDateTime(From), worker.GetDateTime(To), WebStatic.NANvalue2),
                    "p_time", false);
                double resMinV = 0, resMaxV = 0;
                if (!string.IsNullOrEmpty(minV))
                    WebStatic.StrToDbl(minV, out resMinV);
                if (!string.IsNullOrEmpty(maxV))
                    WebStatic.StrToDbl(maxV, out resMaxV);
                z.start = resMinV;
                z.stop = resMaxV;
                // diff is stop - start rounded to two decimals, e.g. 1250.25 - 1000.5 = 249.75.
                z.diff = Math.Round(resMaxV - resMinV, 2);
				z.oid = object_id;
				z.sid = sensor_id;
				z.result = "Ok";
                if (string.IsNullOrEmpty(minV) || string.IsNullOrEmpty(maxV))
                    z.result = "Empty data";
                return z;
            }
            else if (ph.parameter == "odometer" && !string.IsNullOrEmpty(DBColumnName))
            {
                if (sensor_id != 0 && visible)
                { //Not virtual
                    if (!CheckForNullData())
                        return getEmptyApiParamValues(ph.parameter);
                }
                if (!string.IsNullOrEmpty(OutSensorName))
                    ReCalcData(From, To);
                DataTable dt = worker.SelectTable("f_d_" + object_id, new List<string> { "p_time", DBColumnName },
                    string.Format("{0} is not null and p_time>={1} and p_time<={2}",
                        DBColumnName, worker.GetDateTime(From), worker.GetDateTime(To)),
                    "p_time", true);
                if (dt != null)
                {
                    ApiParamValues l = new ApiParamValues();
                    l.oid = object_id;
                    l.sid = sensor_id;
                    l.param = ph.parameter;
                    // vals is created only when rows exist. An empty range returns "Ok" without a
                    // list.
                    if(dt.Rows.Count > 0)
                        l.vals = new List<ValuePoint>();
                    DateTime previousTime = DateTime.MinValue;
                    foreach (DataRow dr in dt.Rows)
                    {
                        ValuePoint m = new ValuePoint();
                        DateTime ti = Convert.ToDateTime(dr["p_time"]);
                        m.tm = ti.ToString(WebStatic.datePatt);
                        m.val = GetDoubleVal(WebStatic.StrToDbl(dr[DBColumnName]));
                        // With a filter present, a point is kept only if it is not filtered and
                        // its time differs from the previous row's, which drops repeated
                        // timestamps. Without a filter, every row is kept.
                        if (Filter == null || (!Filter.IsFiltered(m.val) && (previousTime != ti)))
                            l.vals.Add(m);
                        previousTime = ti;
                    }
                    l.result = "Ok";
                    return l;
                }
            }

            // Returns (time, value > 0) for the row picked among non-null values, or null when the
            // sensor has no column, is flagged empty, or has no data.
            if (ph.parameter == "laststate")
            {
                if (string.IsNullOrEmpty(DBColumnName))
                    return null;
                if (sensor_id != 0 && visible)
                { //Not virtual
                    if (!CheckForNullData())
                        return null;
                }
                
                DataRow dr = worker.SelectRow("f_d_" + object_id, new List<string> { "p_time", DBColumnName },
                    DBColumnName + " is not null", "p_time", false);
                if (dr != null)
                {
                    bool istrue = false;
                    if (WebStatic.StrToDbl(dr[DBColumnName]) > 0)
                        istrue = true;
                    KeyValuePair<DateTime, bool> res = new KeyValuePair<DateTime, bool>(
                        Convert.ToDateTime(dr["p_time"]), istrue);
                    return res;
                }
                return null;
            }
            else if (ph.parameter == "lastsensorstate")
            {
                if (string.IsNullOrEmpty(DBColumnName))
                    return null;
                // Unlike laststate, the null-flag check here applies to every sensor, not only
                // visible user sensors.
                if (!CheckForNullData())
                    return null;
                
                // Picks a row at or before From with a non-null value and returns its time and raw
                // value, without GetDoubleVal conversion.
                DataRow dr = worker.SelectRow("f_d_" + object_id, new List<string> { "p_time", DBColumnName },
                        "p_time<=" + worker.GetDateTime(From) + " AND " + DBColumnName + " is not null",
                        "p_time", false);
                if (dr != null)
                {
                    KeyValuePair<DateTime, double> res = new KeyValuePair<DateTime, double>(
                        Convert.ToDateTime(dr["p_time"]), WebStatic.StrToDbl(dr[DBColumnName]));
                    return res;
                }
                return null;
            }
            else
            {
                string sensDBcol = "";
                sensDBcol = DBColumnName;
                if (!string.IsNullOrEmpty(sensDBcol))
                {
                    // A flagged sensor returns an "Ok" result with no values instead of null.
                    if (!CheckForNullData())
                        return getEmptyApiParamValues(ph.parameter);
                    DataTable dt = worker.SelectTable("f_d_" + object_id, new List<string> { "id", "p_time", sensDBcol },
                        string.Format("{0} is not null and p_time>={1} and p_time<={2}",
                            sensDBcol, worker.GetDateTime(From), worker.GetDateTime(To)),
                        "p_time", true);
                    if (dt != null)
                    {
                        ApiParamValues l = new ApiParamValues();
                        l.oid = object_id;
                        l.sid = sensor_id;
                        l.param = ph.parameter;
                        if (dt.Rows.Count > 0)
                            l.vals = new List<ValuePoint>();
                        foreach (DataRow dr in dt.Rows)
                        {
                            ValuePoint m = new ValuePoint();
                            m.tm = Convert.ToDateTime(dr["p_time"]).ToString(WebStatic.datePatt);
                            m.val = GetDoubleVal(WebStatic.StrToDbl(dr[sensDBcol]));
                            m.id = dr["id"].ToString();

                            // Only the filter drops points here. Repeated timestamps are kept, and
                            // each point carries its row id.
                            if (Filter == null || !Filter.IsFiltered(m.val))
                                l.vals.Add(m);
                        }
                        l.result = "Ok";
                        return l;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Marks the result "Ok" but leaves vals unset, so callers receive an empty series rather
        /// than an error.
        /// </summary>
        public ApiParamValues getEmptyApiParamValues(string param)
        {
            ApiParamValues l = new ApiParamValues();
            l.oid = object_id;
            l.sid = sensor_id;
            l.param = param;
            l.result = "Ok";
            return l;
        }

        /// <summary>
        /// Returns NaN for no column, DBNull, empty text, or any value at or below
        /// WebStatic.NANvalue2. Other values go through checkDBval4filtering.
        /// </summary>
        public virtual double GetSensorData(DataRow dr)
        {
            try
            {
                string coln = DBColumnName;
                if (string.IsNullOrEmpty(coln))
                    return double.NaN;
                if (!Convert.IsDBNull(dr[coln]))
                {
                    string val = dr[coln].ToString();
                    if (string.IsNullOrEmpty(val))
                        return double.NaN;
                    double val_d = WebStatic.StrToDbl(val);
					if (val_d <= WebStatic.NANvalue2)
						return double.NaN;
					return checkDBval4filtering(val_d);
                }
            }
            catch (System.Exception ex)
            {
                worker.AddError("Fsensor GetSensorData DataRow", ex);
            }
            return double.NaN;
        }

        /// <summary>
        /// Builds a display item only when sensor_vis is "1". Any exception, such as a non-numeric
        /// sid, is logged and returns null.
        /// </summary>
        public virtual OIdynamic GetParamD(FMWork w, DataRow dr_foi)
        {
            try
            {
                if (dr_foi["sensor_vis"].ToString() == "1")
                {
                    OIdynamic i = new OIdynamic();
                    i.dtt = Convert.ToDateTime(dr_foi["dt"]);
                    i.haveChart = true;
                    i.ico = dr_foi["sensor_icon"].ToString();
                    if (!Convert.IsDBNull(dr_foi["icon"]) && !string.IsNullOrEmpty(dr_foi["icon"].ToString()))
                        i.ico = dr_foi["icon"].ToString();
                    if (string.IsNullOrEmpty(i.ico))
                        i.ico = "";
                    i.name = dr_foi["sensor_name"].ToString();
                    i.sid = UInt64.Parse(dr_foi["sid"].ToString());
                    string sv = dr_foi["val"].ToString();
                    string ut = dr_foi["sensor_units_type"].ToString();
                    // An empty numeric value is shown only for tinytext sensors with text in tval.
                    // Otherwise the item is dropped.
                    if (string.IsNullOrEmpty(sv))
                    {
                        string tv = dr_foi["tval"].ToString();
                        if (ut == "tinytext" && !string.IsNullOrEmpty(tv))
                        {
                            i.val = tv;
                            return i;
                        }
                        return null;
                    }
                    double v = WebStatic.StrToDbl(dr_foi["val"]);
                    v = this.getSimpleValue(v);
                    // The row's units and units type are written back into this instance, so later
                    // formatting on this object uses them.
                    this.SensorUnits = dr_foi["sensor_units"].ToString();
                    if (!string.IsNullOrEmpty(ut))
                        this.units_type = ut;
                    i.val = this.GetStrVal(v, "en-us") + " " + this.SensorUnits;

                    // For bool sensors the units text is read as "off;on", e.g. "Off;On" gives
                    // "On" for v > 0 and "Off" otherwise. If the text has no ';' the exception is
                    // swallowed and the numeric text stays.
                    if (ut == "bool")
                    {
                        try
                        {
                            if (v > 0)
                                i.val = this.SensorUnits.Split(';')[1];
                            else
                                i.val = this.SensorUnits.Split(';')[0];
                        }
                        catch { }
                    }
                    return i;
                }
                return null;
            }
            catch (System.Exception ex) { w.AddError("Fsensor GetParamD", ex); return null; }
        }

        /// <summary>
        /// Formats according to units_type through Classes_DB. The base ignores the language
        /// argument.
        /// </summary>
        public virtual string GetStrVal(double d, string lang = "en-us")
        {
            return Classes_DB.GetStrVal(d, units_type);
        }

        public double GetDoubleVal(double d)
        {
            return Classes_DB.GetDoubleVal(d, units_type);
        }

        /// <summary>
        /// Results are written into the WebSimpleSensor found by sid (tval for tinytext, val
        /// otherwise). The returned item carries only the time.
        /// </summary>
        public static OIdynamic GetParamDstaticBase(FMWork w, DateTime dt, WebSimpleObjectSensors wsos, UInt64 sid, DataRow fdRow)
        {
            try
            {
                string sensDBcol = "";
                WebSimpleSensor s = wsos.getSensor(sid);
                sensDBcol = s.s_col;
                if (string.IsNullOrEmpty(sensDBcol))
                    return null;
                DataRow dr = fdRow;
                bool isFdRow = false;
                // The supplied row is used only when it has a non-empty value in the sensor's
                // column. Otherwise the latest reading is searched in the two days up to dt.
                if (dr != null && !Convert.IsDBNull(dr[sensDBcol]))
                {
                    string val = dr[sensDBcol].ToString();
                    if (!string.IsNullOrEmpty(val))
                        isFdRow = true;
                }
                if (!isFdRow)
                    dr = w.SelectRow("f_d_" + wsos.oid, new List<string> { "p_time", sensDBcol },
                            sensDBcol + " is not null and p_time<=" + w.GetDateTime(dt) + " and p_time>=" + w.GetDateTime(dt.AddDays(-2)),
                            "p_time", false);
                if (dr != null)
                {
                    OIdynamic i = new OIdynamic();
                    i.dtt = Convert.ToDateTime(dr["p_time"]);
                    if (s.s_units_type == "tinytext")
                        s.tval = dr[sensDBcol].ToString();
                    else
                    {
                        double v = WebStatic.StrToDbl(dr[sensDBcol]);
                        s.val = v;
                    }
                    return i;
                }
            }
            catch (System.Exception ex) { w.AddError("Fsensor GetParamDstaticBase, sid=" + sid + ", dt=" + dt, ex); return null; }
            return null;
        }

       

        /// <summary>
        /// Loads the property list without passing property tables, so BaseManager resolves the
        /// properties itself.
        /// </summary>
        public List<ObjectParamClass> getSensorsParams()
        {
            return BaseManager.getSensorProperties(worker, object_id, sensor_id, sensor_type_id, null, null);
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any call to it fails at compile time. The
        /// body stamps f_objects.last_change before saving and returns -1 after logging on error.
        /// </summary>
        [Obsolete("Warning. See!", true)]
        public int saveSensorsParams(List<ObjectParamClass> list)
        {
            try
            {
                worker.UpdateWhere("f_objects", "last_change", worker.GetDateTime(DateTime.UtcNow), "object_id=" + object_id);
                return BaseManager.SaveParams(worker, list);
            }            
            catch (System.Exception ex)
            {
                worker.AddError("Sensor saveParams(list)", ex);
                return -1;
            }
        }
        

        #region Recalc data section
        /// <summary>Перерасчет данных в сенсоре</summary>
        /// <param name="From">Начало перерасчета данных</param>
        /// <param name="To">Конец перерасчета данных</param>
        public virtual void ReCalcData(DateTime From, DateTime To)
        {
        }

        /// <summary>
        /// Narrows the range to rows whose output column is still null, counting only rows where
        /// PrimaryColName is not null. From takes the p_time found at or after From, and To the one
        /// found at or before To. A bound stays unchanged when no row is found or the text does not
        /// parse.
        /// </summary>
        public void ReCalcSmalling(ref DateTime From, ref DateTime To, string PrimaryColName)
        {
            if (string.IsNullOrEmpty(OutSensorName))
                return;
			DateTime st = DateTime.Now;
            string colPrim = "";
            if (!string.IsNullOrEmpty(PrimaryColName))
                colPrim = " and " + PrimaryColName + " is not null";
            string fromStr = worker.SelectField("f_d_" + object_id, "p_time",
                        "p_time>=" + worker.GetDateTime(From) + " and " + OutSensorName + " is null" + colPrim, "p_time", true);
            DateTime dtd = From;
            if (!string.IsNullOrEmpty(fromStr))
            {
                if (!DateTime.TryParse(fromStr, out dtd))
                    dtd = From;
            }
            From = dtd;

            fromStr = worker.SelectField("f_d_" + object_id, "p_time",
                        "p_time<=" + worker.GetDateTime(To) + " and " + OutSensorName + " is null" + colPrim, "p_time", false);
            dtd = To;
            if (!string.IsNullOrEmpty(fromStr))
            {
                if (!DateTime.TryParse(fromStr, out dtd))
                    dtd = To;
            }
            To = dtd;
			TimeSpan span = DateTime.Now - st;
            // Slow runs are logged with the elapsed time in seconds, e.g. 1234 ms is written as
            // "1.2". Runs under one second are not logged.
            if(span.TotalSeconds >= 1)worker.Add("ReCalcSmalling", (span.TotalMilliseconds / 1000).ToString("0.0"));
        }

        public UInt64 lockSensorDB(DateTime From, DateTime To, string PrimaryColName)
        {
            try
            {
                // Waits up to 1200 one-second rounds, about 20 minutes, while another recalc row
                // for this sensor exists in f_recalc. Only the first row returned is inspected in
                // each round.
                int waiter = 1200;
                bool notNeedRecalc = false;
                while (waiter > 0)
                {
                    waiter--;
                    DataTable t = worker.SelectTable("f_recalc", "sensor_id=" + sensor_id);
                    if (t == null || t.Rows == null || t.Rows.Count == 0)
                        break; //Надо считать
                    //Есть незаконченные задачи по пересчетам
                    bool can_wait = false;
                    // The remaining null count is rechecked every 30th round. The first check
                    // happens when waiter has dropped to 1170. If nothing is left to compute, it
                    // returns without taking a lock.
                    if (waiter % 30 == 0)
                    {
                        int cnt = GetCountNulls(From, To, PrimaryColName);
                        if (cnt == 0)
                        {
                            notNeedRecalc = true;
                            break; //Не надо пересчитывать
                        }
                    }
                    foreach (DataRow dr in t.Rows)
                    {
                        can_wait = true;
                        //Дата последнего изменения старше 5 минут
                        if ((DateTime.UtcNow - Convert.ToDateTime(dr["dt_last"])).TotalMinutes > 5)
                        {
                            // A lock row whose dt_last is more than 5 minutes old is deleted as
                            // abandoned, and the loop exits to take the lock.
                            worker.AddDebug("RC (sid:" + sensor_id + ") lockSensorDB", "Old dead recalc uid=" + dr["uid"].ToString(),
                            worker.ConvertRowInString(dr));
                            worker.Delete("f_recalc", "uid=" + dr["uid"].ToString());
                            can_wait = false;
                        }
                        else
                            can_wait = true;
                        break;
                    }
                    if (can_wait)
                    {
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                    else
                        break;
                }
                //Отправляем информацию, что задействован именно этот сенсор
                UInt64 ret_id = 0;
                if (!notNeedRecalc)
                {
                    // Inserts this worker's lock row for the range and returns its uid. 0 means no
                    // lock was taken, either because nothing needed recalculating or because the
                    // insert or an error failed.
                    ret_id = worker.InsertAndLastId("f_recalc", new List<string> { "sensor_id", "worker", "dt_from", "dt_to", "dt_start", "dt_last" },
                        new List<string> { sensor_id.ToString(), worker.Module,
                            worker.GetDateTime(From), worker.GetDateTime(To),
                            worker.GetDateTime(DateTime.UtcNow), worker.GetDateTime(DateTime.UtcNow) });
                    if (ret_id == 0)
                        worker.Add("lockSensorDB", "LastInsertID=0");
                }
                return ret_id;
            }
            catch (System.Exception ex)
            {
                worker.AddError(string.Format("lockSensorDB(sensor_id: {0})", sensor_id), ex);
                return 0;
            }
        }

        public void UnLockSensorDB(UInt64 uid)
        {
            try
            {
                // With uid 0, every lock row of this sensor is deleted, not only one.
                if (uid == 0)
                {
                    worker.Add("UnLockSensorDB", "uid=0");
                    worker.Delete("f_recalc", "sensor_id=" + sensor_id);
                }
                else
                    worker.Delete("f_recalc", "uid=" + uid);
            }
            catch (System.Exception ex)
            {
                worker.AddError(string.Format("UnLockSensorDB(sensor_id: {0}, uid: {1})", sensor_id, uid), ex);
            }
        }

        public void LockSensorDBupdate(UInt64 uid)
        {
            try
            {
                // Refreshes dt_last on the lock row. A long recalc must call this more often than
                // every 5 minutes, or lockSensorDB in another worker deletes its row as abandoned.
                worker.AddDebug("RC (sid:" + sensor_id + ") LockSensorDBupdate", "UID=" + uid);
                if (uid == 0)
                {
                    worker.Add("LockSensorDBupdate", "uid=0");
                }
                else
                    worker.UpdateWhere("f_recalc", "dt_last", worker.GetDateTime(DateTime.UtcNow), "uid=" + uid);
            }
            catch (System.Exception ex)
            {
                worker.AddError(string.Format("UnLockSensorDB(sensor_id: {0}, uid: {1})", sensor_id, uid), ex);
            }
        }

        public int GetCountNulls(DateTime From, DateTime To, string PrimaryColName)
        {
            try
            {
                // Counts rows in [From, To] with a null output column (and a non-null primary
                // column when one is given). It gives 0 when the sensor has no output column, the
                // result is empty, or the query fails.
                if (string.IsNullOrEmpty(OutSensorName))
                    return 0;
                string colPrim = "";
                if (!string.IsNullOrEmpty(PrimaryColName))
                    colPrim = " and " + PrimaryColName + " is not null";
                string fromStr = worker.SelectField("f_d_" + object_id, "id",
                        "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " + OutSensorName + " is null" + colPrim, fmFunctionDB.Count, "");
                if (string.IsNullOrEmpty(fromStr))
                    return 0;
                return int.Parse(fromStr);
            }
            catch (System.Exception ex)
            {
                worker.AddError(string.Format("GetCountNulls(sensor_id: {0})", sensor_id), ex);
            }
            return 0;
        }


        //return uid of blocking row - need unlockFirst
        public UInt64 isNeedReCalc(ref DateTime From, ref DateTime To, string PrimaryColName)
        {
            try
            {
                int cnt = GetCountNulls(From, To, PrimaryColName);
                if (cnt > 0)
                {
                    ReCalcSmalling(ref From, ref To, PrimaryColName);
                    if (From >= To)
                        return 0;
                    UInt64 ret_uib = lockSensorDB(From, To, PrimaryColName);
                    return ret_uib;
                }
            }
            catch (System.Exception ex)
            {
                worker.AddError(string.Format("isNeedReCalc(sensor_id: {0})", sensor_id), ex);
            }
            return 0;
        }

        public virtual void NullOutData(DateTime From, DateTime To)
        {
            if (!string.IsNullOrEmpty(OutSensorName))
            {
                // Clears the output column over the range, so GetCountNulls and isNeedReCalc see
                // those rows as needing recalculation. The affected row count is logged.
                int ret = worker.UpdateWhere("f_d_" + object_id, OutSensorName, "null", string.Format("p_time>={0} AND p_time<={1}", worker.GetDateTime(From), worker.GetDateTime(To)));
                worker.Add("NullOutData f_d_" + object_id + ", sid=" + sensor_id,
                    string.Format("p_time>={0} AND p_time<={1}", worker.GetDateTime(From), worker.GetDateTime(To)), "rows = " + ret.ToString());
            }
        }

        public void NullOutData()
        {
            // Whole-history variant, covering DateTime.MinValue to DateTime.MaxValue.
            NullOutData(DateTime.MinValue, DateTime.MaxValue);
        }

        public void NullOutData(DateTime From)
        {
            NullOutData(From, DateTime.MaxValue);
        }
        #endregion
         

        /// <summary>
        /// Отделить часть сенсора в виде нового сенсора
        /// </summary>
        /// <returns></returns>
        public bool isSubSensor()
        {
            // True when the sensor has exactly one input and its own type equals the first entry
            // of that input's sensor_type_ids.
            if (InSensors.Count == 1 && InSensors[0].SensorIn != null && sensor_type_id == InSensors[0].sensor_type_ids[0])
                return true;
            else
                return false;
        }

        /// <summary>
        /// Builds the web descriptor and recurses into the inputs, skipping an input that is this
        /// same object.
        /// </summary>
        public WebSimpleSensor getWSS()
        {
            WebSimpleSensor s = new WebSimpleSensor();
            s.visible = visible;
            s.sid = sensor_id;
            s.s_t_id = sensor_type_id;
            s.s_class = this.GetType().Name;
            s.s_col = getDBcolName();
            s.s_units_type = units_type;
            s.s_name = sensorName;
            s.s_units = SensorUnits;
            s.s_ico = icon;
            // A display name that is not already a key is compared with the translation of
            // Sensor_Type in every culture. On a match it is replaced by the key, so clients
            // receive a key. Lookup errors keep the display name.
            if (!s.s_name.StartsWith("sensor_"))
            {
                string helpWsn = s.s_name;
                try
                {
                    var cults = WebStatic.lang.getCultures();
                    foreach (var cult in cults)
                    {
                        if (s.s_name == WebStatic.lang.translate(Sensor_Type, cult))
                        {
                            helpWsn = Sensor_Type;
                            break;
                        }
                    }
                }
                catch { }
                s.s_name = helpWsn;
            }
            // Units follow the same reverse lookup. When the units are empty,
            // f_sensors.sensor_units is tried first. Units that are already a key are cleared if
            // the language table does not contain that key.
            if (!s.s_units.StartsWith("sensor_"))
            {
                string dv = s.s_units;
                if (string.IsNullOrEmpty(dv))
                    dv = worker.SelectField("f_sensors", "sensor_units", "sensor_id=" + sensor_id);
                if (string.IsNullOrEmpty(dv))
                    dv = "";
                string helpWsn = "sensor_" + sensor_sys_name_simple + "_units";
                try
                {
                    var cults = WebStatic.lang.getCultures();
                    foreach (var cult in cults)
                    {
                        if (s.s_units == WebStatic.lang.translate(helpWsn, cult))
                        {
                            dv = helpWsn;
                            break;
                        }
                    }
                }
                catch { }
                s.s_units = dv;
            }
            else
            {
                if (!WebStatic.lang.ContainsKey(s.s_units))
                    s.s_units = "";
            }
            // Address sensors have no units, and the f_sensor_gps class is always reported with
            // units type "int".
            if (units_type == "address")
                s.s_units = "";
            //MUST BE IN APPROOPRIATE f_sensors_types TABLE FIELD! - GPS1
            if (s.s_class == "f_sensor_gps")
                s.s_units_type = "int";
            foreach (var isens in InSensors)
            {
                if (isens.SensorIn != null && isens.SensorIn == this)
                    continue;
                if (isens.SensorIn != null)
                    s.s_ins.Add(isens.SensorIn.getWSS());
            }
            return s;
        }

        public WebExportSensor getExportWSS()
        {
            WebExportSensor s = new WebExportSensor();
            s.sys_name = sensor_sys_name_simple;
            s.index = sensor_index;
            s.name = sensorName;
            s.visible = visible;
            s.sid = sensor_id;
            s.icon = icon;
            // Properties are exported as "key=value" strings, and entries with empty values are
            // left out.
            foreach (var k in SensorProperties)
            {
                if (String.IsNullOrEmpty(k.Value)) continue;
                s.props.Add(String.Format("{0}={1}", k.Key, k.Value));
            }
            foreach (var isens in InSensors)
            {
                if (isens.SensorIn != null)
                {
                    // An input that is this sensor itself is exported as a shallow entry with sid
                    // 0 instead of recursing.
                    if (isens.SensorIn == this) //lllegal calc
                    {
                        WebExportSensor yv = new WebExportSensor();
                        yv.sys_name = sensor_sys_name_simple;
                        yv.index = sensor_index;
                        yv.name = sensorName;
                        yv.visible = visible;
                        yv.sid = 0;
                        s.s_ins.Add(yv);
                        continue;
                    }
                    var q = isens.SensorIn.getExportWSS();
                    // place_index records the input's position from its SensorInDescr.Index.
                    q.place_index = isens.Index;
                    s.s_ins.Add(q);
                }
            }
            return s;
        }

        public override string ToString()
        {
            // Example output: "temp2, sid:57, pid:0".
            return this.sensor_sys_name + ", sid:" + sensor_id + ", pid:" + protocol_sensor_id;
        }

        /// <summary>
        /// Resets per-cycle state, so that no input reports newData from an earlier cycle.
        /// </summary>
        internal void ClearValue()
        {
            _value = double.NaN;
            _text_value = "";
            OutSensorValue = double.NaN;
            sensor_table_vals.Clear();
            newData = false;
        }
        public virtual void ObjectDisconnected() { }

        public bool isFuelDRT()
        {
            bool br = false;
            // Exactly five system names count as this kind: drt, can_drt, drt_cans, drt_distr and
            // drt_inst.
            if (sensor_sys_name_simple == "drt" || sensor_sys_name_simple == "can_drt"
                || sensor_sys_name_simple == "drt_cans" || sensor_sys_name_simple == "drt_distr" || sensor_sys_name_simple == "drt_inst")
                br = true;
            return br;
        }

        public bool isCompositSensor()
        {
            bool isCompos = false;
            if (sensor_sys_name_simple == "composit")
                isCompos = true;
            return isCompos;
        }

        public bool isAllowedForReport()
        {
            bool is_allow = true;
            try
            {
                // A sensor is excluded from reports only when report_vis is "false" in any letter
                // case, or "0". A missing value or an error allows it.
                string p_allow = getSensorsProperty("report_vis");
                if (string.IsNullOrEmpty(p_allow))
                    return is_allow;
                if (p_allow.ToLower() == "false" || p_allow == "0")
                    is_allow = false;
            }
            catch { }
            return is_allow;
        }

        public static uint GetSensorTypeIdBySysName(FMWork worker, string sysName)
        {
            uint sens_type_id = 0;
            try
            {
                // Returns 0 when no type has this system name. A conversion or query failure is
                // logged and also returns 0.
                string st = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=" + sysName);
                if (!string.IsNullOrEmpty(st))
                    sens_type_id = Convert.ToUInt32(st);
            }
            catch (Exception ex) { worker.AddError("GetSensorTypeIdBySysName: " + sysName, ex); }
            return sens_type_id;
        }

        public void FillSensorTypeNumber()
        {
            try
            {
                // A non-numeric SensorNumber leaves the current number unchanged. An exception
                // resets it to 1.
                string type = this.getSensorsProperty("SensorNumber");
                if (!string.IsNullOrEmpty(type))
                {
                    int number = 0; //Первый номер
                    if (Int32.TryParse(type, out number))
                        this.SensorTypeNumber = number;
                }
            }
            catch { this.SensorTypeNumber = 1; }
        }

        /// <summary>
        /// Для поиска по контексту sensor_sys_name находит sys_name_simple[1-9]
        /// </summary>
        /// <param name="neededSysName">Реальное значение с циферкой на конце</param>
        /// <returns></returns>
        public bool IsEqualSysName(string neededSysName)
        {
            // A name ending in a digit must match exactly, e.g. "temp2" matches only "temp2". A
            // bare name matches itself or itself followed only by digits, e.g. "temp" matches
            // "temp" and "temp2" but not "tempx". An empty argument indexes position -1 and
            // throws.
            if (Char.IsNumber(neededSysName[neededSysName.Length - 1]))
                return this.sensor_sys_name == neededSysName;
            if (!this.sensor_sys_name.StartsWith(neededSysName))
                return false;
            // Replace removes every occurrence of the needed name, and only the leftover
            // characters are tested for digits.
            string newName = this.sensor_sys_name.Replace(neededSysName, "");
            foreach(var n in newName)
                if (!Char.IsDigit(n))
                    return false;
            return true;
        }

        public static UInt64 GetObjectIdBySensorId(FMWork worker, UInt64 sensorId)
        {
            // Returns 0 when the sensor has no row. A non-numeric result makes UInt64.Parse throw.
            string idStr = worker.SelectField("f_sensors", "object_id",
                "sensor_id=" + sensorId);
            if (String.IsNullOrEmpty(idStr))
                return 0;
            return UInt64.Parse(idStr);
        }

        public static bool CanAddEventToSensor(FMWork worker, UInt64 sensorId)
        {
            //Имеется ли в таблице f_sensors_types событие event_bysensor_prepare
            //и f_sensors_types.sensor_eventer == 1
            string can_be_eventer = worker.SelectField(new List<string> { "f_sensors_types", "f_sensors" }, "sensor_eventer", 
                "f_sensors_types.sensor_type_id=f_sensors.sensor_type_id and sensor_id=" + sensorId);
            // True only when the sensor type's sensor_eventer is exactly "1". An empty or missing
            // result gives false.
            if (string.IsNullOrEmpty(can_be_eventer) || can_be_eventer != "1")
                return false;
            return true;
        }
    }
}
