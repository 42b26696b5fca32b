/*
 * Keeps the sensors of one monitored object in a single ordered list and drives them through
 * loading, live data processing, editing and reporting. LoadForWeb builds that list from
 * prefetched DataTables: protocol sensors first, then configured sensors merged with them, input
 * links resolved, incompletely wired sensors removed, then initialised and ordered so inputs come
 * before the sensors that use them. LoadForML then prunes unneeded protocol sensors and either
 * restores the shared foi2 state from its stored snapshot or rebuilds it from recent rows.
 * NewSensorsData turns each incoming MTInfo packet into sensor updates, foi2 entries and insert
 * strings, and advances LastData. The remaining methods create, change and delete sensors in the
 * database while keeping AllSensors in step, and read stored rows back for reports and the API.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Web;
using System.Data;
using System.IO;
using NORTALIN.Base;
using NORTALIN.Sensors;
using IxmeTec;
using NORTALIN.Web;
using NORTALIN.Utils;
using NORTALIN.Event;

namespace NORTALIN
{
    /// <summary>
    /// An instance holds no sensors until LoadForWeb has run; the create, change and delete methods
    /// and every query below read and change the same AllSensors list.
    /// </summary>
    public class SensorManager
    {
        /// <summary>
        /// Data access and logging object; every database read or write and every error or warning
        /// here goes through it.
        /// </summary>
        FMWork worker;
        /// <summary>
        /// Owning object; supplies ObjectProperties for sensor loading, block_reason and IMEI, and
        /// receives saveWSS after edits.
        /// </summary>
        NORTALIN.Base.FObject fobject;
        /// <summary>
        /// Shared value store fed by NewSensorsData and LoadForML; LoadForWeb creates it only when
        /// it is still null, while LoadForML and CreateSensor replace it with a new instance.
        /// </summary>
        internal NORTALIN.Sensors.FOI2 foi2 = null;
        /// <summary>
        /// Object id; it is also the numeric suffix of the object's data table name, "f_d_" +
        /// object_id.
        /// </summary>
        public ulong object_id = 0;
        /// <summary>
        /// Protocol whose protocol_sensors rows become the protocol-level sensors in LoadForWeb.
        /// </summary>
        public uint protocol_id = 0;
        public string protocol_name = "";
        public string protocol_type = "";
        /// <summary>
        /// Holds protocol sensors (rows from protocol_sensors) and configured sensors (rows from
        /// sensors) together; after OrderSensor, position in this list decides which entry lookups
        /// such as getSensor return first.
        /// </summary>
        private List<Fsensor> AllSensors = new List<Fsensor>();
        /// <summary>
        /// Set to true when any loading stage of LoadForWeb throws or the data table schema cannot
        /// be read; the load is then partial.
        /// </summary>
        public bool bad_load = false;
        /// <summary>
        /// Sensors left out or not fully loaded, each with a text reason; filled by LoadForWeb.
        /// </summary>
        public List<BadSensorItem> BadSensors = new List<BadSensorItem>();
        /// <summary>
        /// Accumulates elapsed time for each LoadForWeb stage, measured with DateTime.Now
        /// differences.
        /// </summary>
        public LoadForWebTiming loadForWebTiming = new LoadForWebTiming();
        /// <summary>
        /// Set by LoadForML: the sensor count before pruning and the number of protocol sensors
        /// pruned.
        /// </summary>
        public int count_sensors = 0, count_not_used_sensors = 0;
        public int sensWithAlarmsCount = 0;
        public TimeSpan sensAlarmsLoadTime = new TimeSpan();
        public TimeSpan sensAlarmsParseTime = new TimeSpan();

        /// <summary>
        /// Время поступления данных от датчиков
        /// </summary>
        public DateTime LastData = DateTime.MinValue;

        /// <summary>
        /// Время поступления данных от датчиков
        /// </summary>
        public DateTime LastSRVData = DateTime.MinValue;

        /// <summary>
        /// Nine per-index time marks for "di" sensors (index 0 to 8), created lazily in getMTInfo
        /// and used as the lower bound when looking back for the last non-null stored value.
        /// </summary>
        private List<DateTime> egtsDItimes = new List<DateTime>();

        /// <summary>
        /// Only stores the references and ids; no database access happens here, so LoadForWeb must
        /// be called before the sensor list is used.
        /// </summary>
        public SensorManager(NORTALIN.Base.FObject _fo, FMWork _worker, ulong oid, uint pid)
        {
            fobject = _fo;
            worker = _worker;
            object_id = oid;
            protocol_id = pid;
        }

        /// <summary>
        /// ОТДЕЛЬНАЯ ФУНКЦИЯ ЗАГРУЗКИ ДАТЧИКОВ из базы данных, оптимизированная только для Мониторинга ONLINE
        /// </summary>
        public void LoadForWeb(DataTable protocols, DataTable protocol_sensors, DataTable sensors, DataTable sensIn, DataTable properties, DataTable propDepends,
            DataTable sensTypes, DataTable sensTypesIn, DataTable eventsSensors, DataTable FDfields, string lng, List<fmEvent> allEvents = null)
        {
            // Loading runs in fixed stages: protocol name, data table columns, protocol sensors,
            // display names, configured sensors, input wiring, removal of incompletely wired
            // sensors, initialisation, input references, ordering, and a composite check; each
            // stage adds its time to loadForWebTiming.
            DataRow[] rows;
            DateTime tm = DateTime.Now;

            // Takes the first matching protocol row; when protocol_type is empty the name is used
            // as the type. With no row both stay as they were.
            rows = protocols.Select("protocol_id=" + protocol_id);
            if (rows.Length != 0)
            {
                protocol_name = rows[0]["protocol_name"].ToString();
                protocol_type = rows[0]["protocol_type"].ToString();
                if (string.IsNullOrEmpty(protocol_type)) protocol_type = protocol_name;
            }
            loadForWebTiming.protoName += DateTime.Now - tm;
            tm = DateTime.Now;

            // 1. получаем список сенсоров и создаем экземпляры класса датчиков, пополняем AllSensors
            HashSet<string> FieldsInDBTable = new HashSet<string>();
            try
            {
                // Without a prefetched field list the schema of this object's data table is read
                // directly; a null schema result marks the load bad and stops before any sensor is
                // created.
                if (FDfields == null)
                {
                    DataTable DBinfo = worker.GetTablesAndFieldsInSchema("f_d_" + object_id, "");
                    if (DBinfo == null)
                    {
                        bad_load = true;
                        return;
                    }
                    foreach (DataRow r in DBinfo.Rows)
                        FieldsInDBTable.Add(r["field"].ToString());
                }
                else
                {
                    // The prefetched list covers many tables, so only rows for this object's table
                    // are taken; column names go into FieldsInDBTable for the HasAcolumn checks
                    // below.
                    DataRow[] rs = FDfields.Select("table='f_d_" + object_id + "'");
                    foreach (DataRow r in rs)
                        FieldsInDBTable.Add(r["field"].ToString());
                }
            }
            catch (Exception ex)
            {
                // On failure the column set stays partly or fully empty, so sensors whose column
                // is missing from the set are not marked as having a column.
                bad_load = true;
                worker.AddError("SensorManager LoadForWeb, FieldsInTable list, oid=" + object_id, ex);
            }

            try
            {
                // Each protocol sensor row becomes an Fsensor loaded with the protocol overload of
                // FsensorLoad and appended to AllSensors before any configured sensor.
                rows = protocol_sensors.Select("protocol_id=" + protocol_id);
                for (int i = 0; i < rows.Length; i++)
                {
                    Fsensor sen = new Fsensor();
                    sen.object_id = object_id;
                    sen.FsensorLoad(worker, rows[i], eventsSensors, lng, allEvents);
                    AllSensors.Add(sen);
                    // HasAcolumn is set only when the data table has a column named after the
                    // sensor's system name; later stages use it to decide whether values are
                    // stored or whether a sensor using this one as input is kept.
                    if (FieldsInDBTable.Contains(sen.sensor_sys_name))
                        sen.HasAcolumn = true; // сенсоры, которые не в таблице f_sensors (только from protocol) - триггерные и должны всегда опрашиваться
                }
            }
            catch (Exception ex)
            {
                bad_load = true;
                worker.AddError("SensorManager LoadForWeb, proto_sens, oid=" + object_id, ex);
            }
            loadForWebTiming.protoSens += DateTime.Now - tm;
            tm = DateTime.Now;


            {
                // SensTypesIds gets each type once and SensTypesIds2 gets the repeats. Example:
                // types 5, 5, 7 give {5, 7} and {5}, so both type-5 sensors get their sensor_index
                // appended to the name unless they carry an ExtName.
                List<uint> SensTypesIds = new List<uint>();
                List<uint> SensTypesIds2 = new List<uint>();

                foreach (Fsensor sen in AllSensors)
                    if (SensTypesIds.Contains(sen.sensor_type_id))
                        SensTypesIds2.Add(sen.sensor_type_id);
                    else
                        SensTypesIds.Add(sen.sensor_type_id);

                // Sensors without an ExtName but sharing a type are told apart by index, e.g.
                // "Input 1" and "Input 2"; a sensor with an ExtName gets it in parentheses
                // instead, e.g. "Input (Pump)".
                foreach (Fsensor sen in AllSensors)
                {
                    if (SensTypesIds2.Contains(sen.sensor_type_id))
                        if (string.IsNullOrEmpty(sen.ExtName))
                            sen.SensorName += " " + sen.sensor_index;
                    if (!string.IsNullOrEmpty(sen.ExtName)) sen.SensorName += " (" + sen.ExtName + ")";
                }
            }
            loadForWebTiming.sensIndex += DateTime.Now - tm;
            tm = DateTime.Now;

            // 2. для каждого датчика // получаем список properties key-values
            TimeSpan sensLoadInstance = new TimeSpan();
            try
            {
                // Configured sensors of this object; each row is turned into an instance of its
                // type's class and may absorb a matching protocol sensor.
                rows = sensors.Select("object_id=" + object_id);
                for (int i = 0; i < rows.Length; i++)
                {
                    Fsensor sen = null;
                    // The type id string is reused in both type lookups below.
                    string tem = rows[i]["sensor_type_id"].ToString();
                    try
                    {
                        string sen_class = string.Empty;
                        // A type id missing from sensTypes only logs a warning; sen stays null and
                        // becomes a plain Fsensor further down.
                        DataRow[] senses = sensTypes.Select("sensor_type_id=" + tem);
                        if (senses.Length != 0)
                            sen_class = senses[0]["sensor_class"].ToString();
                        else
                            worker.AddWarning("Unknown Sensor Type_Id", "sensor_type_id=" + tem + ", sid=" + rows[i]["sensor_id"].ToString());

                        DateTime LoadInstanceDTMM = DateTime.Now;
                        if (!string.IsNullOrEmpty(sen_class))
                        {
                            // The class is first looked for in the running assembly under
                            // NORTALIN.Sensors; if not found, the file named exactly as the class
                            // name is loaded from the Sensors folder beside the assembly and the
                            // same type name is created from it.
                            object temp = System.Reflection.Assembly.GetExecutingAssembly().CreateInstance("NORTALIN.Sensors." + sen_class);
                            //загружаем класс из dll, если не нашлось в NORTALIN.exe
                            if (temp == null)
                            {
                                string a = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + String.Format("{0}Sensors{0}", Path.DirectorySeparatorChar);
                                System.Reflection.Assembly sensors_ass = System.Reflection.Assembly.LoadFrom(a + sen_class);
                                temp = sensors_ass.CreateInstance("NORTALIN.Sensors." + sen_class);
                            }
                            // A null instance leaves sen null and logs a warning; the row is still
                            // loaded later as a base Fsensor.
                            sen = (Fsensor)temp;
                            if (temp == null)
                                worker.AddWarning("Unknown Sensor Class", "class=" + sen_class + ", sid=" + rows[i]["sensor_id"].ToString());
                        }
                        // Only the time spent creating instances is added here, reported as
                        // sensLoadInstanse.
                        sensLoadInstance = sensLoadInstance.Add(DateTime.Now - LoadInstanceDTMM);
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("SensorManager LoadForWeb, sensor_class, oid=" + object_id, ex);
                    }

                    try
                    {
                        // Merging: a configured sensor with exactly one sensIn row naming a
                        // protocol sensor, whose type accepts only its own type as input, takes
                        // over that protocol sensor so only one list entry remains.
                        Fsensor SubSensorFromProtocol = null;
                        DataRow[] drSS = sensIn.Select("sensor_id=" + rows[i]["sensor_id"].ToString());
                        if (drSS.Length == 1)
                        {
                            if (!string.IsNullOrEmpty(drSS[0]["protocol_sensor_in"].ToString()))
                            {
                                /// 1 проверить что этот сенсор,который будем преобразовывать во второстепенный не нужный - действительно того же типа :-)
                                DataRow[] drST = sensTypesIn.Select("sensor_type_id=" + tem.ToString());
                                // The type must have exactly one input row, and that row must
                                // accept the type itself; otherwise no merge happens and the
                                // protocol sensor stays separate.
                                if (drST.Length == 1)
                                {
                                    if (drST[0]["sensor_type_id"].ToString() == drST[0]["sensor_type_in"].ToString())
                                    {
                                        // сенсоры одного типа !!! можно работать дальше
                                        ulong proto_sens_id = ulong.Parse(drSS[0]["protocol_sensor_in"].ToString());
                                        // The first protocol sensor with the referenced id is
                                        // used; if no class instance was created it becomes the
                                        // configured sensor itself, otherwise its protocol id,
                                        // column flag and index are copied onto the new instance.
                                        foreach (Fsensor pr_sen in AllSensors)
                                        {
                                            if (pr_sen.protocol_sensor_id == proto_sens_id)
                                            {
                                                SubSensorFromProtocol = pr_sen;
                                                // надо перенести все данные из сенсора из протокол в сенсор из базы производительности - не создавая ново объа v либо просто перенести в новый объект SubSensorFromProtocol
                                                if (sen == null)
                                                    sen = pr_sen;
                                                else
                                                {
                                                    sen.protocol_sensor_id = pr_sen.protocol_sensor_id;
                                                    sen.HasAcolumn = pr_sen.HasAcolumn;
                                                    sen.sensor_index = pr_sen.sensor_index;
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The absorbed protocol sensor is removed; when it was reused as sen it is
                        // added back at the end of the list below.
                        if (SubSensorFromProtocol != null)
                            AllSensors.Remove(SubSensorFromProtocol);
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("SensorManager LoadForWeb, sub_sensor, oid=" + object_id, ex);
                    }

                    // Whatever path was taken, the row is loaded with the configured-sensor
                    // overload of FsensorLoad, which receives sensIn, properties and dependencies,
                    // with an empty language string.
                    if (sen == null)
                        sen = new Fsensor();
                    sen.object_id = object_id;
                    sen.FsensorLoad(worker, rows[i], sensIn, properties, propDepends, fobject.ObjectProperties, eventsSensors, "", allEvents);
                    // Configured sensors are appended after all protocol sensors, so before
                    // ordering the list is protocol sensors first.
                    AllSensors.Add(sen);
                }
            }
            catch (Exception ex)
            {
                bad_load = true;
                worker.AddError("SensorManager LoadForWeb, sens, oid=" + object_id, ex);
            }
            loadForWebTiming.highSens += DateTime.Now - tm;
            loadForWebTiming.sensLoadInstanse = sensLoadInstance;
            tm = DateTime.Now;

            // 3. второй проход
            if (foi2 == null)
                foi2 = new NORTALIN.Sensors.FOI2(worker, false, object_id);
            try
            {
                // Second pass wires inputs; pure protocol sensors (sensor_id 0 with a protocol id)
                // have no inputs and are skipped.
                foreach (Fsensor sen in AllSensors)
                {
                    if (sen.sensor_id == 0 && sen.protocol_sensor_id != 0) continue;
                    sen.sensorManager = this;

                    try
                    {
                        // Input rows of the sensor's type are sorted by place index; rows sharing
                        // a place index merge into one descriptor that accepts several input
                        // types.
                        DataRow[] drST = sensTypesIn.Select("sensor_type_id=" + sen.sensor_type_id, "sensor_place_index ASC");
                        SensorInDescr currentInDescr = null;
                        if (drST.Length != 0)
                        {
                            // The loop runs one step past the last row with place index
                            // uint.MaxValue to flush the final descriptor. Example: rows (place 0,
                            // type 3), (place 0, type 4), (place 1, type 9): place 0 collects
                            // types 3 and 4, is flushed when place 1 appears, and place 1 is
                            // flushed on the extra step, which then breaks.
                            for (int j = 0; j <= drST.Length; j++)
                            {
                                uint sensor_type_id_in = 0;
                                uint sensor_place_index = uint.MaxValue;
                                if (j < drST.Length)
                                {
                                    sensor_type_id_in = uint.Parse(drST[j]["sensor_type_in"].ToString());
                                    sensor_place_index = uint.Parse(drST[j]["sensor_place_index"].ToString());
                                }
                                if (currentInDescr != null && currentInDescr.Place_Index != sensor_place_index)
                                {
                                    sen.InSensors.Add(currentInDescr); // записать что входы сенсора на определенных позициях - это различные типы датчиков - и надо будет выбрать из AllSensors в какой закинуть 
                                    // A place that allows several sensors (multiplicity "1") also
                                    // gets one extra optional descriptor per candidate, indexed 1
                                    // to N, all sharing the same candidate list object.
                                    if (!currentInDescr.unique)
                                    {
                                        for (int j1 = 1; j1 <= currentInDescr.InPosibleSensors.Count; j1++)
                                        {
                                            SensorInDescr newInDesriptor = new SensorInDescr();
                                            newInDesriptor.InPosibleSensors = currentInDescr.InPosibleSensors;
                                            newInDesriptor.Mandatory = false;
                                            foreach (uint t in currentInDescr.sensor_type_ids)
                                            {
                                                newInDesriptor.sensor_type_ids.Add(t);
                                            }
                                            newInDesriptor.unique = currentInDescr.unique;
                                            newInDesriptor.Index = j1;
                                            newInDesriptor.Place_Index = currentInDescr.Place_Index;
                                            newInDesriptor.InDescr = currentInDescr.InDescr;
                                            sen.InSensors.Add(newInDesriptor);
                                        }
                                    }
                                    // After flushing, the current descriptor is cleared, and on
                                    // the extra step the loop ends before any row is read.
                                    currentInDescr = null;
                                    if (drST.Length == j)
                                    {
                                        // если это - последний - то просто закончить цикл, но трогать переменную current в дальнейшем запрещено тк она - уже пустая - затерта нулем
                                        break;
                                    }
                                }

                                if (currentInDescr == null)
                                    currentInDescr = new SensorInDescr();
                                currentInDescr.sensor_type_ids.Add(sensor_type_id_in);
                                currentInDescr.Place_Index = sensor_place_index;
                                // Mandatory and unique are only ever cleared here, by a "0"
                                // mandatory or "1" multiplicity on any row of the place; their
                                // starting values come from SensorInDescr.
                                if (drST[j]["mandatory"].ToString() == "0") currentInDescr.Mandatory = false;
                                if (drST[j]["multiplicity"].ToString() == "1") currentInDescr.unique = false;
                                // The description is stored as a translation key with a
                                // "sensor_indescr_" prefix.
                                if (!string.IsNullOrEmpty(drST[j]["sensor_in_descr"].ToString())) currentInDescr.InDescr = "sensor_indescr_" + drST[j]["sensor_in_descr"].ToString();

                                /// AllSensors выбирать по типу sensor_type_id_in - получается список возможных сенсоров 
                                foreach (Fsensor in1 in AllSensors)
                                {
                                    if (sensor_type_id_in == in1.sensor_type_id)
                                    {
                                        currentInDescr.InPosibleSensors.Add(in1);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("LoadForWeb f_sensors_types_in, sensor_id=" + sen.sensor_id, ex);
                    }


                    try
                    {
                        // Actual inputs come from sensIn rows sorted by place and index; each row
                        // fills at most one still-empty descriptor at its place.
                        DataRow[] drSS = sensIn.Select("sensor_id=" + sen.sensor_id, "sensor_place_index,sensor_index ASC");
                        for (int j = 0; j < drSS.Length; j++)
                        {
                            // Missing ids become ulong.MaxValue so an empty column cannot match
                            // sensors whose id is 0.
                            ulong sensor_id_in = ulong.MaxValue;
                            if (!string.IsNullOrEmpty(drSS[j]["sensor_in"].ToString()))
                                sensor_id_in = ulong.Parse(drSS[j]["sensor_in"].ToString());
                            ulong protocol_sensor_id_in = ulong.MaxValue;
                            if (!string.IsNullOrEmpty(drSS[j]["protocol_sensor_in"].ToString()))
                                protocol_sensor_id_in = ulong.Parse(drSS[j]["protocol_sensor_in"].ToString());
                            uint in_index = uint.Parse(drSS[j]["sensor_index"].ToString());
                            uint place_index = uint.Parse(drSS[j]["sensor_place_index"].ToString());
                            for (int k = 0; k < sen.InSensors.Count; k++)
                            {
                                SensorInDescr inDescr = sen.InSensors[k];
                                // Descriptors already filled by an earlier row are passed over,
                                // which lets several rows at the same place fill the extra
                                // descriptors in turn.
                                if (inDescr.SensorIn != null) continue; // уже сенсор для позиции задан
                                if (inDescr.Place_Index != place_index) continue;

                                foreach (Fsensor inn in inDescr.InPosibleSensors)
                                {
                                    // A candidate matches by configured id or protocol id, and is
                                    // taken only if its type is one the descriptor accepts.
                                    if (inn.sensor_id == sensor_id_in || inn.protocol_sensor_id == protocol_sensor_id_in)
                                    {
                                        // new checking of sensor_type_id
                                        foreach (uint t in inDescr.sensor_type_ids)
                                        {
                                            if (t == inn.sensor_type_id)
                                            {
                                                inDescr.SensorIn = inn;
                                                break;
                                            }
                                        }
                                        if (inDescr.SensorIn != null) break;
                                    }
                                }
                                // One row fills one descriptor; the search moves to the next row
                                // once a match is made.
                                if (inDescr.SensorIn != null) break; // если нашли датчик для текущей позиции - оставить

                            }

                        }
                        // проверить, что все обязательные входы - заданы и записать предупреждение, если нет
                        foreach (SensorInDescr descr in sen.InSensors)
                        {
                            // Only unique mandatory places are reported; the extra optional
                            // descriptors never raise this message.
                            if (descr.SensorIn == null && descr.Mandatory && descr.unique)
                                worker.Add("LoadForWeb f_sensors_in", "Mandatory SensorIn not Configured!!!", "sensor_id=" + sen.sensor_id + ", Sensor_Place_Index=" + descr.Place_Index);
                        }
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("LoadForWeb f_sensors_in, sensor_id=" + sen.sensor_id, ex);
                    }

                    // A sensor with its own output column in the data table is marked as having
                    // one, which NewSensorsData needs to write that column.
                    if (FieldsInDBTable.Contains(sen.OutSensorName))
                        sen.HasAcolumn = true;
                }
            }
            catch (Exception ex)
            {
                bad_load = true;
                worker.AddError("SensorManager LoadForWeb, sens in proc, oid=" + object_id, ex);
            }
            loadForWebTiming.workHighSens += DateTime.Now - tm;
            tm = DateTime.Now;

            // 4. удаление лишних - 
            List<Fsensor> BadList = new List<Fsensor>();
            foreach (Fsensor sen in AllSensors)
                foreach (SensorInDescr inDescr in sen.InSensors)
                {
                    bool bad = false;
                    string reason = "";
                    // A unique mandatory place without a sensor makes the owning sensor bad.
                    if (inDescr.SensorIn == null && inDescr.Mandatory && inDescr.unique && !BadList.Contains(sen))	// если не задан обязательный вход - удалить это подключение
                    {
                        BadList.Add(sen);	// откладываем удаление, чтобы не шатать цикл
                        bad = true;
                        reason = "SensorIn not configured";
                    }
                    // An input that is a protocol sensor without a data table column also makes
                    // the owning sensor bad; the BadList check records only the first reason found
                    // for each sensor.
                    if (inDescr.SensorIn != null && inDescr.SensorIn.protocol_sensor_id > 0 && !inDescr.SensorIn.HasAcolumn && !BadList.Contains(sen))	// если для входа нет колонки в таблице - удалить это подключение
                    {
                        BadList.Add(sen);	// откладываем удаление, чтобы не шатать цикл
                        bad = true;
                        reason = "Table column doesn't exist";
                    }
                    // Each bad sensor gets exactly one BadSensors entry, with the reason that
                    // excluded it.
                    if (bad)
                    {
                        BadSensors.Add(new BadSensorItem()
                        {
                            sensorId = sen.Sensor_id,
                            sensorName = sen.SensorName,
                            sensorType = sen.Sensor_Type,
                            reason = reason
                        });
                    }
                }

            // удаляем из списка всех сенсоров найденные неисправные - все сенсоры с не полностью подключенными входами
            foreach (Fsensor sen in BadList)
            {
                worker.AddWarning("Sensor is excluded from processing", "sensor_id=" + sen.sensor_id);
                // Removed sensors are gone from AllSensors but still appear in BadSensors for
                // reporting.
                AllSensors.Remove(sen);
            }

            loadForWebTiming.delBadSens += DateTime.Now - tm;
            tm = DateTime.Now;

            // 5. инициализация сенсоров (доп данные в датчиках)
            SensSensorInit();
            // Initialisation, input references and ordering run in this order on the remaining
            // sensors; OrderSensor reads SensorOrderLevel and the resolved InSensors.
            loadForWebTiming.sensInit += DateTime.Now - tm;
            tm = DateTime.Now;

            // 6. установка ссылок на входы датчиков
            SetSensorInputs();
            loadForWebTiming.setInputs += DateTime.Now - tm;
            tm = DateTime.Now;

            // 7. сортировка датчиков
            OrderSensor();
            loadForWebTiming.sensOrder += DateTime.Now - tm;
            tm = DateTime.Now;

            // проверка всех Composite Sensors, что они загружены без ошибок, пишем в BadSensors ошибку, если они не загружены !!
            foreach (Fsensor sen in AllSensors)
            {
                // A composite whose compositSensor is null or whose detailsNotLoaded text is not
                // blank is reported in BadSensors but stays in AllSensors.
                if (sen.IsCompositSensor)
                {
                    f_sensor_composit senComposit = sen as NORTALIN.Sensors.f_sensor_composit;
                    if (senComposit != null)
                        if (senComposit.compositSensor == null || !string.IsNullOrEmpty(senComposit.detailsNotLoaded.Trim()))
                        {
                            BadSensors.Add(new BadSensorItem()
                            {
                                sensorId = sen.Sensor_id,
                                sensorName = sen.SensorName,
                                sensorType = sen.Sensor_Type,
                                reason = "Composit Sensor not loaded: " + senComposit.detailsNotLoaded
                            });
                        }
                }
            }

        }

        /// <summary>
        /// ОТДЕЛЬНАЯ ФУНКЦИЯ ЗАГРУЗКИ ДАТЧИКОВ из базы данных, оптимизированная только для Сервера приема данных (в котором нет сенсоров высокого уровня)
        /// </summary>
        public void LoadForML()
        {
            // Flags are loaded before the store is created because the second FOI2 argument is the
            // negated FOI_2 flag.
            NORTALIN.Utils.RefacktoringFlags.load(worker);
            foi2 = new NORTALIN.Sensors.FOI2(worker, !NORTALIN.Utils.RefacktoringFlags.FOI_2, object_id);

            // Counted before pruning; count_not_used_sensors is set after.
            count_sensors = AllSensors.Count;
            // Pruning candidates are the protocol-level sensors (sensor_id 0); one is kept if any
            // sensor uses it as an input or if it has a data table column. Example: a protocol
            // sensor without a column that feeds no sensor is removed and counted in
            // count_not_used_sensors.
            List<Fsensor> NullSensList = new List<Fsensor>();
            NullSensList.Clear();
            foreach (Fsensor sen in AllSensors)
                if (sen.sensor_id == 0) NullSensList.Add(sen);
            foreach (Fsensor sen in AllSensors)
            {
                foreach (SensorInDescr inDescr in sen.InSensors)
                {
                    if (inDescr.SensorIn != null && NullSensList.Contains(inDescr.SensorIn))
                        NullSensList.Remove(inDescr.SensorIn);
                }
                if (sen.HasAcolumn && NullSensList.Contains(sen))
                    NullSensList.Remove(sen);
            }

            foreach (Fsensor sen in NullSensList)
            {
                AllSensors.Remove(sen);
            }
            count_not_used_sensors = NullSensList.Count;
            NullSensList.Clear();
            // Each remaining sensor is pointed back at this manager.
            foreach (Fsensor sen in AllSensors)
                sen.sensorManager = this;
            try
            {
                bool fillFOI = false;
                try
                {

                    // LastData is reset and then set to the maximum p_time of the data table; an
                    // empty result leaves DateTime.MinValue.
                    LastData = DateTime.MinValue;
                    string TimeFD = worker.SelectField("f_d_" + object_id, "p_time", fmFunctionDB.Max, "");
                    if (!string.IsNullOrEmpty(TimeFD))
                    {
                        LastData = Convert.ToDateTime(TimeFD);
                    }

                    // The snapshot row with sid 0 in f_o_i holds a time and a state string; if its
                    // time equals LastData the state is parsed straight into foi2, otherwise the
                    // store is rebuilt.
                    DataRow drFOI = worker.SelectRow("f_o_i", "oid=" + object_id + " AND sid=0", "");
                    if (drFOI != null)
                    {
                        string TimeFOI = drFOI["dt"].ToString();
                        DateTime dtFOI = Convert.ToDateTime(TimeFOI);
                        if (LastData != dtFOI)
                        {
                            // A stale or missing snapshot sets fillFOI, which makes sensors start
                            // with fill mode and triggers PrepareFOI.
                            fillFOI = true;
                            worker.AddDebug("LoadForML() old data in FOI", "oid=" + object_id, "f_d: " + TimeFD + ", foi: " + TimeFOI);
                        }
                        else
                        {
                            string states = drFOI["sens"].ToString();
                            foi2.ParseState(dtFOI, states);
                        }
                    }
                    else
                        fillFOI = true;
                }
                catch (Exception ex)
                {
                    worker.AddError("SensorManager LoadForML, PrepareFOI, o_id=" + object_id, ex);
                }

                if (fillFOI)
                {
                    // Sensors are started before PrepareFOI reads their last stored values.
                    SetSensorsForWork(true);
                    PrepareFOI(true);
                }
                else
                {
                    SetSensorsForWork(false);
                }

                // block_reason 1 is written as 667 and 2 as 666; any other value writes 0.
                double _block_reason = 0;
                if (fobject.block_reason == 1) _block_reason = 667;
                if (fobject.block_reason == 2) _block_reason = 666;

                // Object-level entry (sensor id 0, type 0) with LastData and the block value.
                foi2.Add2foi(object_id, 0, 0, LastData, _block_reason);

                try
                {
                    // An open alarm with o_prior below 5 puts its priority into the store; any
                    // failure here is ignored.
                    string prior = worker.SelectField("f_alarm_history", "o_prior", "o_uid=" + object_id.ToString() + " and o_prior<5", "");
                    if (!string.IsNullOrEmpty(prior))
                    {
                        uint curPrior = Convert.ToUInt32(prior);
                        foi2.Add2foi(object_id, 0, 0, curPrior, LastData);
                    }
                }
                catch { }

                // Closing call with LastData only, made after all object-level entries.
                foi2.Add2foi(LastData);
            }
            catch (Exception ex)
            {
                worker.AddError("SensorManager LoadForML(), o_id=" + object_id, ex);
            }
        }

        private void PrepareFOI(bool fillFOI)
        {
            // Nothing is rebuilt unless the caller asks for it.
            if (!fillFOI) return;

            // The lookback covers the 24 hours before LastData. Example: LastData 12:00 gives
            // p_time from 12:00 the previous day. With LastData at MinValue the condition stays
            // empty and no sensor is read.
            string where = "";
            if (LastData > DateTime.MinValue)
                where = "p_time>=" + worker.GetDateTime(LastData.Add(new TimeSpan(-24, 0, 0))) + " and ";
            foreach (NORTALIN.Sensors.Fsensor sen in AllSensors)
            {
                try
                {
                    // Only visible configured sensors tied to a protocol sensor are read; each
                    // takes its column's latest non-null row in the window.
                    if (sen.visible && sen.protocol_sensor_id > 0 && sen.sensor_id > 0 && !string.IsNullOrEmpty(where))
                    {
                        DataRow dr = worker.SelectRow("f_d_" + object_id, new List<string>() { "p_time", sen.sensor_sys_name },
                                where + sen.sensor_sys_name + " is not null", "p_time", false, "");
                        if (dr != null)
                        {
                            // The stored value and time become the sensor's current value and are
                            // written to the store.
                            sen.TekValue = WebStatic.StrToDbl(dr[sen.sensor_sys_name]);
                            sen.LastTime = Convert.ToDateTime(dr["p_time"]);
                            foi2.Add2foi(object_id, sen.sensor_id, sen.sensor_type_id, sen.LastTime, sen.TekValue);
                        }
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("SensorManager LoadForML, PrepareFOI, sensor_id=" + sen.sensor_id, ex);
                }
            }
        }
        private void SetSensorsForWork(bool fillFOI)
        {
            // With WebStatic.workForFM4 set, sensors are not started and no alarm levels are
            // loaded.
            if (WebStatic.workForFM4) return;
            foreach (Fsensor sen in AllSensors)
            {
                try
                {
                    // Each sensor is put online and started; a failure is logged per sensor and
                    // the loop goes on.
                    sen.OnLine = true;
                    sen.BeginSensorWork(fillFOI);
                }
                catch (Exception ex)
                {
                    worker.AddError("SensorManager LoadForML, SetSensorsForWork, s_id=" + sen.sensor_id, ex);
                }

                // Alarm levels are restored only when the store is rebuilt; a restored snapshot
                // already carries them.
                if (fillFOI) // устоявшаяся проверка: события заполняются только при fillFOI
                {
                    try
                    {
                        if (sen.events != null && sen.events.Count > 0) // причина, по которой не все датчики заполняли данные по событиям
                        {
                            // Finds the lowest crit among this sensor's open alarms (ztime null).
                            // An alarm without a matching sensor event counts as 5. Example: open
                            // alarms with crit 3 and 2 give 2, which is written with the sensor's
                            // LastTime; 5 means none and writes nothing.
                            uint maxCrit = 5;
                            // к каждому датчику - выбираем из таблицы события f_alarm - которые не закрыты !!
                            DataTable events = worker.SelectTable("f_alarms", new List<string>() { "uid", "sens_event_id", "event_id" },
                                string.Format("ztime is null and o_id={0} and s_id={1} and atype={2}", object_id, sen.Sensor_id, (int)NORTALIN.Alarms.fmAlarmTypeEnum.sensor),
                                false,
                                "");

                            for (int i = 0; i < events.Rows.Count; i++)
                            {
                                // найти среди событий f_events_sensors тот, у которого совпадает id, выдранного из события по датчику
                                ulong sens_event_id = Convert.ToUInt64(events.Rows[i]["sens_event_id"]);
                                ulong u1 = Convert.ToUInt64(events.Rows[i]["uid"]);
                                uint thisCrit = 5;
                                foreach (fmEventSensor ev in sen.events)
                                {
                                    if (ev.Uid == sens_event_id)
                                    {
                                        thisCrit = (uint)ev.Event.Crit;
                                        break;
                                    }
                                }
                                maxCrit = Math.Min(maxCrit, thisCrit);
                                // Scanning stops once 1 is reached.
                                if (maxCrit == 1) break;
                            }
                            if (maxCrit < 5)
                                foi2.Add2foi(object_id, sen.sensor_id, sen.sensor_type_id, maxCrit, sen.LastTime);
                        }
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("SensorManager LoadForML, SetEvents, s_id=" + sen.sensor_id, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Rejects NaN and positive or negative infinity; every other double, including 0 and
        /// negatives, is accepted.
        /// </summary>
        public static bool IsValidDoubleValue(double val)
        {
            if (double.IsInfinity(val))
                return false;
            if (double.IsNaN(val))
                return false;
            return true;
        }

        /// <summary>
        /// Per packet: reset sensor values, feed double, 64-bit and text values to sensors with a
        /// column, let configured sensors compute, push changed values into foi2, then build insert
        /// strings. A null packet returns an empty list without touching any state.
        /// </summary>
        public List<string> NewSensorsData(IxmeTec.MTInfo info)
        {
            if (info == null)
            {
                worker.AddError("SensorManager NewSensorsData, info is null, oid=" + object_id);
                return new List<string>();
            }
            List<string> ss = new List<string>();

            // Set before processing, so it reflects the last packet even when processing fails.
            LastSRVData = info.SRVDate;

            try
            {
                // Every sensor is cleared first so values from the previous packet are not taken
                // as new.
                for (int j = 0; j < AllSensors.Count; j++)
                {
                    Fsensor sen = AllSensors[j];
                    sen.ClearValue();
                }
            }
            catch { }

            try
            {
                // обработать все сенсоры - которые активны
                bool IsCoord = true;
                Fsensor senSatel = null;
                foreach (System.Collections.DictionaryEntry e in info.Sensors)
                {
                    string sensor_sys_name = e.Key.ToString();
                    // getSensor adds "1" to a key without a trailing digit, so "lat" finds "lat1".
                    Fsensor item = getSensor(sensor_sys_name);
                    if (item != null && item.HasAcolumn)
                    {
                        if (e.Value == null)
                            worker.AddError("SensorManager NewSensorsData, value sensor is null, oid=" + object_id + ", key=" + sensor_sys_name);
                        else
                        {
                            // The value must be a boxed double; NaN and infinity are skipped
                            // without touching the sensor.
                            double val = (double)e.Value;
                            if (!IsValidDoubleValue(val))
                                continue;

                            // Checks use the raw key: latitude must be strictly between -90 and
                            // 90, longitude within -180 to 180 inclusive, angle at most 360;
                            // out-of-range values become 0. Example: latitude 91 becomes 0 and
                            // clears IsCoord.
                            switch (sensor_sys_name)
                            {
                                case "lat":
                                case "lat1":
                                    if (val <= -90 || val >= 90)
                                        val = 0;
                                    if (val == 0)
                                        IsCoord = false;
                                    break;
                                case "lon":
                                case "lon1":
                                    if (val < -180 || val > 180)
                                        val = 0;
                                    if (val == 0)
                                        IsCoord = false;
                                    break;
                                case "sat":
                                case "sat1":
                                    senSatel = item;
                                    break;
                                case "angle":
                                case "angle1":
                                    if (val > 360)
                                        val = 0;
                                    break;
                            }

                            // The value is passed to the sensor and its null flag cleared even
                            // when the packet is older than its last value.
                            item.NewDataProto(val);
                            item.ClearNullFlag();

                            // Only a later packet time moves LastTime and TekValue, so an
                            // out-of-order packet never overwrites a newer current value.
                            if (info.MTDate > item.LastTime)
                            {
                                item.LastTime = info.MTDate;
                                item.TekValue = val;
                            }
                        }
                    }
                }

                // Same handling for 64-bit values; being unsigned, latitude is zeroed at 90 or
                // more and longitude above 180.
                foreach (System.Collections.DictionaryEntry e in info.SensorsUInt64)
                {
                    string sensor_sys_name = e.Key.ToString();
                    Fsensor item = getSensor(sensor_sys_name);
                    if (item != null && item.HasAcolumn)
                    {
                        if (e.Value == null)
                            worker.AddError("SensorManager NewSensorsData, value sensor is null, oid=" + object_id + ", key=" + sensor_sys_name);
                        else
                        {
                            ulong val = (ulong)e.Value;
                            switch (sensor_sys_name)
                            {
                                case "lat":
                                case "lat1":
                                    if (!(val < 90)) val = 0;
                                    if (val == 0)
                                        IsCoord = false;
                                    break;
                                case "lon":
                                case "lon1":
                                    if (val > 180) val = 0;
                                    if (val == 0)
                                        IsCoord = false;
                                    break;
                                case "sat":
                                case "sat1":
                                    senSatel = item;
                                    break;
                                case "angle":
                                case "angle1":
                                    if (val > 360) val = 0;
                                    break;
                            }

                            item.NewDataProtoUInt64(val);
                            item.ClearNullFlag();

                            if (info.MTDate > item.LastTime)
                            {
                                item.LastTime = info.MTDate;
                                item.TekValue = val;
                            }
                        }
                    }
                }

                // With invalid coordinates in this packet, the satellite sensor is set to 0 both
                // as new data and as current value.
                if (senSatel != null && !IsCoord)
                {
                    senSatel.NewData(0d);
                    senSatel.TekValue = 0d;	// это чтобы при превышении "Ничего не праверять" просто очищать координаты - не загружать нули из протокола !!!
                }

            }
            catch (Exception ex)
            {
                worker.AddError("SensorManager NewSensorsData, the value of the primary sensors, oid=" + object_id, ex);
            }

            try
            {
                // Text values only move LastTime forward; TekValue is left alone.
                foreach (System.Collections.DictionaryEntry e in info.StringSensors)
                {
                    Fsensor item = getSensor(e.Key.ToString());
                    if (item != null && item.HasAcolumn)
                    {
                        if (e.Value == null)
                            worker.AddError("SensorManager NewSensorsData, text value sensor is null, oid=" + object_id + ", key=" + e.Key.ToString());
                        else
                        {
                            item.NewData((string)e.Value);
                            if (info.MTDate > item.LastTime)
                            {
                                item.LastTime = info.MTDate;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("SensorManager NewSensorsData, the value of the primary sensors, oid=" + object_id, ex);
            }

            // Configured sensors now compute from the inputs they received above; protocol-level
            // sensors are skipped.
            for (int i = 0; i < AllSensors.Count; i++)
            {
                Fsensor sen = AllSensors[i];
                // для вторичных сенсоров, которые из таблицы f_sensors - не ищем данные в протоколе
                if (sen.sensor_id == 0) continue;

                // обработать все сенсоры - которые активны
                // - в них записанные в TekValue - последние подходящие данные для интервалов
                try
                {
                    // On new data the sensor is flagged, its time advanced, and a finite output
                    // value is adjusted to its column type by
                    // Classes_DB.smallcorrectValuebyColumnType.
                    if (sen.NewData(info.MTDate))
                    {
                        sen.newData = true;
                        if (info.MTDate > sen.LastTime)
                            sen.LastTime = info.MTDate;
                        sen.ClearNullFlag();
                        if (IsValidDoubleValue(sen.OutSensorValue))
                            sen.OutSensorValue = Sensors.Classes_DB.smallcorrectValuebyColumnType(sen.units_type, sen.OutSensorValue);
                    }
                    else
                    {
                        // это для сенсоров, вычисляемых НЕ от протокола - то, что наследуется из входа // AGRO плюс !
                        if (sen.visible && info.MTDate > sen.LastTime &&
                            string.IsNullOrEmpty(sen.sensor_table_name) && !sen.mustCalcNewData &&
                            sen.InSensors.Count == 1 && sen.InSensors[0].SensorIn != null && sen.InSensors[0].SensorIn.newData && IsValidDoubleValue(sen.InSensors[0].SensorIn.getValue()))
                        {
                            foi2.Add2foi(object_id, sen.sensor_id, sen.sensor_type_id, info.MTDate, sen.InSensors[0].SensorIn.getValue());
                            sen.LastTime = info.MTDate;
                        }
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("SensorManager NewSensorsData, sensor values, sid=" + sen.sensor_id, ex);
                }
            }

            // составить список значений к сохранению в БД map
            // - для тех сенсоров, что обрабатывались, и у которых - теперь - актуальная дата LastTime !!!
            for (int j = 0; j < AllSensors.Count; j++)
            {
                Fsensor sen = AllSensors[j];
                if (sen.newData && sen.visible && sen.LastTime == info.MTDate && sen.isSubSensor())
                {
                    if (IsValidDoubleValue(sen.getValue()) && (sen.Filter == null || !sen.Filter.IsFiltered(sen.getValue())))
                        foi2.Add2foi(object_id, sen.sensor_id, sen.sensor_type_id, info.MTDate, sen.getValue());
                    if (sen.units_type == "tinytext" && !string.IsNullOrEmpty(sen.getTextValue()))
                        foi2.Add2foi(object_id, sen.sensor_id, sen.sensor_type_id, info.MTDate, sen.getTextValue());
                }
            }


            try
            {
                // The main row starts with quoted packet and server times; each item adds a
                // trailing comma that is cut off at the end. Example result: f_d_42
                // (p_time,s_time,lat1) VALUES ('t1','t2',55.7); the strings carry no SQL verb.
                StringBuilder cols = new StringBuilder("p_time,s_time,");
                StringBuilder vals = new StringBuilder("'");
                vals.Append(worker.GetDateTime(info.MTDate));
                vals.Append("','");
                vals.Append(worker.GetDateTime(info.SRVDate));
                vals.Append("',");
                // заполнение данных сенсоров, которые получены от протокола 
                // попутное задание последнего времени, когда были получены данные (сразу на сенсоре)
                for (int i = 0; i < AllSensors.Count; i++)
                {
                    Fsensor sen = AllSensors[i];
                    // Raw protocol values are written under the sensor's system name when it has a
                    // column and passes checkTextValue4DB.
                    if (sen.protocol_sensor_id > 0 && sen.checkTextValue4DB() && sen.HasAcolumn)
                    {
                        cols.Append(sen.sensor_sys_name);
                        cols.Append(",");

                        vals.Append(sen.getTextValue4DB());
                        vals.Append(",");
                    }
                    // Computed output values go under OutSensorName, with a decimal comma turned
                    // into a dot.
                    if (sen.checkTextValue4DB(sen.OutSensorValue) && sen.HasAcolumn)
                    {
                        if (!string.IsNullOrEmpty(sen.OutSensorName))
                        {
                            cols.Append(sen.OutSensorName);
                            cols.Append(",");

                            vals.Append(sen.OutSensorValue.ToString().Replace(',', '.'));
                            vals.Append(",");
                        }
                    }

                    // для тех сенсоров, у которых данные надо сохранять в отдельную таблицу - подготовка inserts для них
                    // для того чтобы не было какого-то сбоя при считывании данных других сенсоров - присваиваем проверку на наличие данных для вставки - выше !!!
                    if (!string.IsNullOrEmpty(sen.sensor_table_name) && sen.sensor_id > 0 && sen.sensor_table_vals.Count > 0)
                    {
                        foreach (FMWinsert wi in sen.sensor_table_vals)
                        {
                            string cl = "";
                            string vl = "";
                            for (int j = 0; j < wi.col_names.Count; j++)
                            {
                                cl = cl + wi.col_names[j] + ",";
                                vl = vl + "'" + wi.col_vals[j] + "',";
                            }
                            if (!string.IsNullOrEmpty(cl)) cl = cl.Substring(0, cl.Length - 1);
                            if (!string.IsNullOrEmpty(vl)) vl = vl.Substring(0, vl.Length - 1);
                            ss.Add(string.Format("{0} ({1}) VALUES ({2})", wi.table_name, cl, vl));
                        }
                    }
                }
                string c = cols.ToString();
                string v = vals.ToString();
                // The main data row is appended last.
                ss.Add("f_d_" + object_id + " (" + c.Substring(0, c.Length - 1) + ") VALUES (" + v.Substring(0, v.Length - 1) + ")");
                // LastData only moves forward; the object-level store entry is refreshed only for
                // a newer packet.
                if (info.MTDate > LastData)
                {
                    LastData = info.MTDate;
                    foi2.Add2foi(object_id, 0, 0, LastData);
                }
                else
                    BlackBoxNulling(info.MTDate);

                // Closing store call with LastData, made on every packet that reaches this point.
                foi2.Add2foi(LastData);
            }
            catch (Exception ex)
            {
                worker.AddError("SensorManager NewSensorsData, forming inserts, oid=" + object_id, ex);
            }

            return ss;
        }

        private void BlackBoxNulling(DateTime dateTime)
        {
            // зануление всех записей триггерных и BlackBox сенсоров - при условии что данные - уже пришли все, но время вдруг - немного раньше LastData !!!
        }

        public void ObjectDisconnected()
        {
            // Each sensor handles the disconnect itself, then the store gets the closing call with
            // LastData.
            foreach (Fsensor sen in AllSensors)
                sen.ObjectDisconnected();

            foi2.Add2foi(LastData);
        }

        /// <summary>
        /// возвращает список датчиков, отображаемых в Отчете с типом "катонный отчет" - любой отчет
        /// (значит - будет фильтровать по типу отчета датчика)
        /// </summary>
        public List<Fsensor> getSensors(string SensorReportType = null, bool onlyVisible = false)
        {
            // Filters by report type; null or empty returns the live AllSensors list itself (not a
            // copy, onlyVisible ignored), and a one-character type returns an empty list.
            List<Fsensor> ss = new List<Fsensor>();
            if (string.IsNullOrEmpty(SensorReportType)) return AllSensors;
            if (SensorReportType.Length == 1)
                return ss;

            try
            {
                for (int i = 0; i < AllSensors.Count; i++)
                {
                    if (AllSensors[i].reportType == SensorReportType)
                    {
                        if (onlyVisible && !AllSensors[i].visible)
                            continue;
                        ss.Add(AllSensors[i]);
                    }
                }
            }
            catch { }
            return ss;
        }
        /// <summary>
        /// возвращает список датчиков высокого уровня, отображаемых в Отчете со спец типом 
        /// (значит - будет фильтровать по типу отчета датчика)
        /// </summary>
        public List<Fsensor> getHighLevelSensors(string SensorReportType, bool onlyVisible = false)
        {
            // Same filter without protocol-level sensors, but null or empty still returns the full
            // live AllSensors including them.
            List<Fsensor> ss = new List<Fsensor>();
            if (string.IsNullOrEmpty(SensorReportType)) return AllSensors;
            if (SensorReportType.Length == 1)
                return ss;
            try
            {
                for (int i = 0; i < AllSensors.Count; i++)
                {
                    if (AllSensors[i].Sensor_id == 0) // датчики sub запрещены !
                        continue;
                    if (AllSensors[i].reportType == SensorReportType)
                    {
                        if (onlyVisible && !AllSensors[i].visible)
                            continue;
                        ss.Add(AllSensors[i]);
                    }
                }
            }
            catch { }
            return ss;
        }
        /// <summary>
        /// возвращает список датчиков высокого уровня с заданным системным именем
        /// </summary>
        public List<Fsensor> getHighLevelSensorsBySysName(string SensorSystemName)
        {
            // Matches by IsEqualSysName; empty or one-character names return an empty list, and
            // errors are logged with the partial result returned.
            List<Fsensor> ss = new List<Fsensor>();
            try
            {
                if (string.IsNullOrEmpty(SensorSystemName)) return ss;
                if (SensorSystemName.Length == 1) return ss;
                for (int i = 0; i < AllSensors.Count; i++)
                {
                    if (AllSensors[i].Sensor_id == 0) // датчики sub запрещены !
                        continue;
                    if (AllSensors[i].IsEqualSysName(SensorSystemName))
                        ss.Add(AllSensors[i]);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getHighLevelSensors by " + SensorSystemName, ex);
            }
            return ss;
        }

        /// <summary>
        /// возвращает список датчиков, отображаемых в Отчете Трек
        /// (от всех протоколов объеденно - для отчета трек по любому типу)
        /// </summary>
        public List<Fsensor> getSensorsForTrack()
        {
            // A sensor qualifies when its "for_track" property is "true" in any letter case or
            // "1".
            string SensorReportType = "for_track";
            List<Fsensor> ss = new List<Fsensor>();
            try
            {
                for (int i = 0; i < AllSensors.Count; i++)
                {
                    string val = AllSensors[i].getSensorsProperty(SensorReportType);
                    if (string.IsNullOrEmpty(val)) continue;
                    if (val.ToLower() == "true" || val == "1")
                        ss.Add(AllSensors[i]);
                }
            }
            catch { }
            return ss;
        }

        /// <summary>
        /// может вернуть СНАЧАЛА сенсоры подключенные (первые сенсоры в списке) - а потом уже "высокого" уровня
        /// </summary>
        public Fsensor getSensor(string SensorSystemName)
        {
            // Exact match on sensor_sys_name after adding "1" to names that don't end in a digit;
            // the first match in list order wins. Example: "gsm" looks up "gsm1", "rfid2" stays as
            // is.
            try
            {
                if (string.IsNullOrEmpty(SensorSystemName)) return null;
                if (SensorSystemName.Length == 1) return null;

                if (!char.IsNumber(SensorSystemName[SensorSystemName.Length - 1])) // теперь все сенсоры должны иметь номер по окончанию - даже одиночные !
                    SensorSystemName += "1";

                for (int i = 0; i < AllSensors.Count; i++)
                {
                    if (AllSensors[i].sensor_sys_name == SensorSystemName)
                        return AllSensors[i];
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// может вернуть СНАЧАЛА сенсоры подключенные (первые сенсоры в списке) - а потом уже "высокого" уровня
        /// </summary>
        public Fsensor getHighLevelSensor(string SensorSystemName)
        {
            try
            {
                // No digit is added here and protocol-level sensors are skipped, so only
                // configured sensors can match.
                if (string.IsNullOrEmpty(SensorSystemName)) return null;
                if (SensorSystemName.Length == 1) return null;

                for (int i = 0; i < AllSensors.Count; i++)
                {
                    if (AllSensors[i].Sensor_id == 0) // сенсоры из таблицы "Датчики" могут иметь != системным именам - их нельзя передавать в эту функцию !
                        continue;
                    if (AllSensors[i].IsEqualSysName(SensorSystemName))
                        return AllSensors[i];
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// может вернуть сразу список сенсоров - с одним sys_nama - сразу на всех входах
        /// </summary>
        public List<Fsensor> getSensorsBySysName(string SensorSystemName)
        {
            // Returns every matching sensor, protocol-level ones included.
            List<Fsensor> ss = new List<Fsensor>();
            try
            {
                if (string.IsNullOrEmpty(SensorSystemName)) return ss;
                if (SensorSystemName.Length == 1) return ss;

                for (int i = 0; i < AllSensors.Count; i++)
                    if (AllSensors[i].IsEqualSysName(SensorSystemName))
                        ss.Add(AllSensors[i]);
            }
            catch { }
            return ss;
        }

        /// <summary>
        /// может вернуть СНАЧАЛА сенсоры подключенные (первые сенсоры в списке) - а потом уже "высокого" уровня
        /// </summary>
        public Fsensor getSensor(ulong sensor_id)
        {
            // First sensor with the id; passing 0 returns the first protocol-level sensor.
            try
            {
                for (int i = 0; i < AllSensors.Count; i++)
                {
                    if (AllSensors[i].sensor_id == sensor_id)
                        return AllSensors[i];
                }
            }
            catch { }
            return null;
        }

        public Fsensor getRFIDStatusSensor(Fsensor rfid)
        {
            try
            {
                // rfid2 pairs with act1 and rfid3 with act2; the pair is returned only if it is a
                // configured sensor, and a missing act sensor ends in the catch and returns null.
                string s = rfid.sensor_sys_name;
                if (s == "rfid2")
                {
                    Fsensor senS0 = getSensor("act1");
                    return senS0.sensor_id > 0 ? senS0 : null;
                }
                if (s == "rfid3")
                {
                    Fsensor senS0 = getSensor("act2");
                    return senS0.sensor_id > 0 ? senS0 : null;
                }
            }
            catch { }
            return null;
        }

        // Сортировка массива сенсоров в соответствии с зависимостями входов
        private void OrderSensor()
        {
            // Two modes: if any sensor has a negative order level, a dependency walk is used;
            // otherwise a plain sort by level.
            try
            {
                int count = AllSensors.Where(x => x.SensorOrderLevel < 0).Count();
                if (count > 0)
                // если в списке есть составные сенсоры или другие кривые сенсоры - сначала сортируем обычные - по приоритету - потом проходим - и те которые не прошли - в конец перекладываем - и здесь уже - может быть проблема с ошибочными сенсорами без приоритетов !! 
                {
                    // np caps the walk at twice the list size to stop endless moving when inputs
                    // depend on each other.
                    int np = 0;// счетчик безумных циклов, не останавливающихся
                    List<Fsensor> endSensors = new List<Fsensor>(); // составные сенсоры переносим в конец
                    for (int i = 0; i < AllSensors.Count; i++)
                    {
                        // Composites are taken out and appended after the walk, so they always end
                        // up last in this mode.
                        if (AllSensors[i].isCompositSensor())
                        {
                            endSensors.Add(AllSensors[i]);
                            AllSensors.RemoveAt(i);
                            i--;
                            continue;
                        }
                        if (AllSensors[i].InSensors.Count > 0)
                        {
                            foreach (SensorInDescr insensor in AllSensors[i].InSensors)
                            {
                                // A sensor whose input sits later in the list is moved to the end
                                // and the same index is checked again. Example: [A, B] with A
                                // using B becomes [B, A]; at index 1 A's input is at 0, so it
                                // stays.
                                if (insensor.SensorIn != null && AllSensors.IndexOf(insensor.SensorIn) > i)
                                {
                                    AllSensors.Add(AllSensors[i]); AllSensors.RemoveAt(i); i--;
                                    break;
                                }
                            }
                        }
                        np++;
                        if (np > AllSensors.Count * 2)
                        {
                            worker.AddWarning("SensorManager Order sensor: infinity loop!", "oid = " + object_id, "sensors: " + AllSensors.Count.ToString());
                            break;
                        }
                    }

                    if (endSensors.Count > 0)
                        AllSensors.AddRange(endSensors);

                }
                else
                // странный, но существующий способ - при сортировке сенсоров по приоритетам
                {
                    // просто сортируем
                    AllSensors = AllSensors.OrderBy(x => x.SensorOrderLevel).ToList();
                }
            }
            catch (Exception ex)
            {
                worker.AddError("SensorManager OrderSensor, oid=" + object_id, ex);
            }
        }

        private void SensSensorInit()
        {
            // Each sensor is initialised on its own, and one failure does not stop the rest.
            foreach (Fsensor sen in AllSensors)
            {
                try
                {
                    sen.SensInit();
                }
                catch (Exception ex)
                {
                    worker.AddError("SensorManager SensSensorInit, s_id=" + sen.sensor_id, ex);
                }
            }
            // Composites are initialised after all plain sensors, with the full list to draw parts
            // from.
            IEnumerable<Fsensor> compositeSensors = AllSensors.Where(x => x.isCompositSensor());
            foreach (f_sensor_composit compSensor in compositeSensors)
            {
                compSensor.SensInitComposit(AllSensors);
            }
        }
        private void SetSensorInputs()
        {
            // Each sensor resolves its own input references; failures are logged per sensor.
            foreach (Fsensor sen in AllSensors)
            {
                try
                {
                    sen.SetSensorInputs();
                }
                catch (Exception ex)
                {
                    worker.AddError("SensorManager SetSensorInputs, s_id=" + sen.sensor_id, ex);
                }
            }
        }

        public List<Fsensor> getConfiguredSensors()
        {
            // Configured sensors only, i.e. those with a nonzero sensor_id.
            List<Fsensor> list = new List<Fsensor>();
            try
            {
                foreach (Fsensor sen in AllSensors)
                    if (sen.sensor_id != 0)
                        list.Add(sen);
            }
            catch (Exception ex)
            {
                worker.AddError("getConfiguredSensors, o_id=" + object_id, ex);
            }
            return list;
        }
        public List<KeyValuePair<uint, string>> getSupportedSensorsOLD()
        {
            List<KeyValuePair<uint, string>> list = new List<KeyValuePair<uint, string>>();

            try
            {
                string proto_id = protocol_id.ToString();
                // Reads every input row of every sensor type joined with its type, as stin, stid,
                // stpi, mandatory and sysname.
                DataTable dt = worker.SelectTable(
                    new List<string> { "f_sensors_types_in", "f_sensors_types" },
                        new List<string> { "f_sensors_types_in.sensor_type_in as stin",
                        "f_sensors_types.sensor_type_id as stid",
                        "f_sensors_types_in.sensor_place_index as stpi",
                        "f_sensors_types_in.mandatory as mandatory",
                        "f_sensors_types.sensor_sys_name as sysname" },
                        "f_sensors_types_in.sensor_type_id=f_sensors_types.sensor_type_id", false, "");

                string curTypeId = "";
                string curSysName = "";
                bool curResult = false;
                List<ulong> foundedSensTypeIn = new List<ulong>();
                List<ulong> foundedSensType = new List<ulong>();
                // Types of configured sensors linked to a protocol sensor are excluded from the
                // offer, except types that also appear among protocol-level sensors.
                foreach (Fsensor sen in AllSensors)
                {
                    if (sen.sensor_id > 0 && sen.protocol_sensor_id != 0)
                        if (!foundedSensTypeIn.Contains(sen.sensor_type_id))
                            foundedSensTypeIn.Add(sen.sensor_type_id);
                    if (sen.sensor_id == 0 && sen.protocol_sensor_id > 0)
                        if (!foundedSensType.Contains(sen.sensor_type_id))
                            foundedSensType.Add(sen.sensor_type_id);
                }
                foreach (ulong f in foundedSensType)
                {
                    if (foundedSensTypeIn.Contains(f))
                        foundedSensTypeIn.Remove(f);
                }

                bool badMandatoryIndex = false;
                List<uint> curStpi = new List<uint>();
                // Rows are handled in runs with the same stid; when stid changes, the finished
                // type is offered if some row's input type exists among the sensors and no
                // mandatory place went unmatched.
                foreach (DataRow dr in dt.Rows)
                {
                    if (curTypeId != dr["stid"].ToString())
                    {
                        if (curTypeId != "" & curResult && !badMandatoryIndex)
                        {
                            uint tmp = uint.Parse(curTypeId);
                            if (!foundedSensTypeIn.Contains(tmp))
                            {
                                list.Add(new KeyValuePair<uint, string>(tmp, curSysName));
                            }
                        }
                        curTypeId = dr["stid"].ToString();
                        curSysName = "sensor_" + dr["sysname"].ToString() + "_name";
                        curResult = false;
                        badMandatoryIndex = false;
                        curStpi.Clear();
                    }
                    uint in_type_id = uint.Parse(dr["stin"].ToString());
                    uint curIndex = uint.Parse(dr["stpi"].ToString());
                    // A mandatory row at a place not yet satisfied needs a sensor of its input
                    // type; otherwise the whole type is marked bad.
                    if (!curStpi.Contains(curIndex) && dr["mandatory"].ToString() == "1")
                    {
                        bool curFound = false;
                        foreach (NORTALIN.Sensors.Fsensor f in AllSensors)    // прверяем, что для этого индекса есть хоть один обязательный сенсор
                        {
                            if (f.sensor_type_id == in_type_id)
                            {
                                curFound = true;
                                curStpi.Add(curIndex);
                                break;
                            }
                        }
                        if (!curFound) badMandatoryIndex = true;    // несоответствующий обязательный индекс !!!   
                    }
                    bool found = false;
                    foreach (Fsensor sen in AllSensors)     // прверяем, что есть хоть один тип, относящийся к этой строке "возможных сенсоров"
                    {
                        if (sen.sensor_type_id == in_type_id)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found)
                        curResult = true;
                    // An "address" type is not offered when an address sensor already exists.
                    if (dr["sysname"].ToString() == "address")
                    {
                        foreach (Fsensor sen in AllSensors)
                        {
                            if (sen.sensor_sys_name_simple == "address")
                            {
                                curResult = false;
                            }
                        }
                    }
                }
                // The last run has no following stid change, so it is checked once more after the
                // loop.
                if (curTypeId != "" & curResult && !badMandatoryIndex)
                {
                    uint tmp = uint.Parse(curTypeId);
                    if (!foundedSensTypeIn.Contains(tmp))
                        list.Add(new KeyValuePair<uint, string>(tmp, curSysName));
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getSupportedSensors, o_id=" + object_id, ex);
            }

            return list;
        }
        public List<KeyValuePair<uint, string>> getSupportedSensors()
        {
            List<KeyValuePair<uint, string>> list = new List<KeyValuePair<uint, string>>();

            try
            {
                string proto_id = protocol_id.ToString();
                // Same joined rows as the older variant; here each type is decided once, from all
                // of its rows.
                DataTable dt = worker.SelectTable(
                    new List<string> { "f_sensors_types_in", "f_sensors_types" },
                        new List<string> { "f_sensors_types_in.sensor_type_in as stin", 
					"f_sensors_types.sensor_type_id as stid",
					"f_sensors_types_in.sensor_place_index as stpi",
					"f_sensors_types_in.mandatory as mandatory",
					"f_sensors_types.sensor_sys_name as sysname" },
                        "f_sensors_types_in.sensor_type_id=f_sensors_types.sensor_type_id", false, "");

                List<ulong> foundedSensType = new List<ulong>();
                List<ulong> foundedSensTypeIn = new List<ulong>();
                List<ulong> comSens = new List<ulong>();

                // foundedSensType lists every sensor type on the object; comSens holds types that
                // may appear only once and already exist as configured sensors.
                foreach (Fsensor sen in AllSensors)
                {
                    if (!foundedSensType.Contains(sen.sensor_type_id))
                        foundedSensType.Add(sen.sensor_type_id);
                    string t = sen.sensor_sys_name_simple;
                    if (sen.sensor_id == 0) // если это датчик из протокола - то игнорировать его !!!
                        continue;
                    if (t == "gsm" || t == "intpwr" || t == "extpwr" || t == "caseopen" || t == "ign" || t == "gps" || t == "speed" ||
                        t == "bat" || t == "wifi" || t == "ign_rpm" || t == "address" || t == "sos" || t == "geo_cellid" || t == "distance")
                        comSens.Add(sen.sensor_type_id);
                }

                foreach (DataRow row in dt.Rows)
                {
                    uint SensorInId = uint.Parse(row["stin"].ToString());
                    uint SensorTypeId = uint.Parse(row["stid"].ToString());

                    // A type already decided or already present as a one-only sensor is skipped,
                    // as is a row whose input type has no sensor on the object.
                    if (comSens.Contains(SensorTypeId))
                        continue;

                    if (!foundedSensType.Contains(SensorInId))
                        continue;

                    List<uint> foundedMandatoryIndexes = new List<uint>();
                    // Every mandatory place of the type must have at least one mandatory row whose
                    // input type exists. Example: type 20 needs place 0 (type 3 or 4) and place 1
                    // (type 9); with sensors of types 3 and 9 it is offered, with only type 3 it
                    // is not.
                    DataRow[] dd = dt.Select("stid=" + SensorTypeId, "stpi ASC");
                    foreach (DataRow d in dd)
                    {
                        if (d["mandatory"].ToString() == "0") continue;
                        uint stpi = uint.Parse(d["stpi"].ToString());
                        uint stin = uint.Parse(d["stin"].ToString());
                        if (!foundedMandatoryIndexes.Contains(stpi) && foundedSensType.Contains(stin))
                            foundedMandatoryIndexes.Add(stpi);
                    }

                    bool result = true;
                    foreach (DataRow d in dd)
                    {
                        if (d["mandatory"].ToString() == "0") continue;
                        uint stpi = uint.Parse(d["stpi"].ToString());
                        if (!foundedMandatoryIndexes.Contains(stpi))
                            result = false;
                    }

                    if (result)
                        list.Add(new KeyValuePair<uint, string>(SensorTypeId, "sensor_" + row["sysname"].ToString() + "_name"));
                    // Marking the type as decided makes its other rows skip, so each type is
                    // judged at most once.
                    comSens.Add(SensorTypeId);
                    foundedSensTypeIn.Add(SensorInId);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getSupportedSensors, o_id=" + object_id, ex);
            }

            return list;
        }
        public List<KeyValuePair<uint, string>> getSupportedSensorsAll(ulong proto_id) // for update subsensors in configure.aspx
        {
            var list = new List<KeyValuePair<uint, string>>();
            try
            {
                // Lists every sensor type with its system name, without checking this object's
                // sensors.
                DataTable dt = worker.SelectTable("f_sensors_types", new List<string> { "sensor_type_id", "sensor_sys_name" }, false, "");
                foreach (DataRow row in dt.Rows) list.Add(new KeyValuePair<uint, string>(Convert.ToUInt32(row["sensor_type_id"]), row["sensor_sys_name"].ToString()));
            }
            catch (Exception ex)
            {
                worker.AddError("getSupportedSensors, o_id=" + object_id, ex);
            }
            return list;
        }
        /// <summary>
        /// возвращает описание дополнительных входов - для конкретного датчика данного показания
        /// </summary>
        public List<SensorInDescr> getINSensors(ulong sensor_id, uint sensor_type_id, string transId = "")
        {
            // A nonzero id returns the configured sensor's descriptors; 0 builds the template for
            // a new sensor of the given type.
            if (sensor_id != 0) return getINSensors(sensor_id, sensor_type_id, false, transId);
            else return getINSensors(sensor_id, sensor_type_id, true, transId);
        }
        private List<SensorInDescr> getINSensors(ulong sensor_id, uint sensor_type_id, bool newsensor, string transId = "")
        {
            List<SensorInDescr> ss = new List<SensorInDescr>();
            try
            {
                // Template rows are grouped into descriptors exactly as in LoadForWeb, including
                // the extra step past the last row.
                if (sensor_id == 0) // если читаем - для нового датчика - получаем типовой список входов для типа датчика
                {
                    DataTable dts = worker.SelectTable("f_sensors_types_in", "sensor_type_id=" + sensor_type_id, "sensor_place_index", true, false, transId);
                    if (dts == null) throw new Exception("f_sensors_types_in null result");
                    SensorInDescr current = null;
                    if (dts.Rows.Count > 0)
                    {
                        for (int j = 0; j <= dts.Rows.Count; j++)
                        {
                            uint sensor_type_id_in = 0;
                            uint sensor_place_index = uint.MaxValue;
                            if (j < dts.Rows.Count)
                            {
                                sensor_type_id_in = uint.Parse(dts.Rows[j]["sensor_type_in"].ToString());
                                sensor_place_index = uint.Parse(dts.Rows[j]["sensor_place_index"].ToString());
                            }
                            if (current != null && current.Place_Index != sensor_place_index)
                            {
                                ss.Add(current); // записать что входы сенсора на определенных позициях - это различные типы датчиков - и надо будет выбрать из AllSensors в какой закинуть 
                                if (!current.unique)
                                {
                                    for (int j1 = 1; j1 <= current.InPosibleSensors.Count; j1++)
                                    {
                                        SensorInDescr newInDesriptor = new SensorInDescr();
                                        newInDesriptor.InPosibleSensors = current.InPosibleSensors;
                                        newInDesriptor.Mandatory = false;
                                        foreach (uint t in current.sensor_type_ids)
                                        {
                                            newInDesriptor.sensor_type_ids.Add(t);
                                        }
                                        newInDesriptor.unique = current.unique;
                                        newInDesriptor.Index = j1;
                                        newInDesriptor.Place_Index = current.Place_Index;
                                        newInDesriptor.InDescr = current.InDescr;
                                        ss.Add(newInDesriptor);
                                    }
                                }

                                current = null;
                                if (dts.Rows.Count == j)
                                {
                                    // если это - последний - то просто закончить цикл, но трогать переменную current в дальнейшем запрещено тк она - уже пустая - затерта нулем
                                    break;
                                }
                            }

                            if (current == null)
                                current = new SensorInDescr();
                            current.sensor_type_ids.Add(sensor_type_id_in);
                            current.Place_Index = sensor_place_index;
                            if (dts.Rows[j]["mandatory"].ToString() == "0") current.Mandatory = false;
                            if (dts.Rows[j]["multiplicity"].ToString() == "1") current.unique = false;
                            if (!string.IsNullOrEmpty(dts.Rows[j]["sensor_in_descr"].ToString())) current.InDescr = "sensor_indescr_" + dts.Rows[j]["sensor_in_descr"].ToString();

                            /// AllSensors выбирать по типу sensor_type_id_in - получается список возможных сенсоров 
                            foreach (NORTALIN.Sensors.Fsensor in1 in AllSensors)
                            {
                                if (sensor_type_id_in == in1.sensor_type_id)
                                {
                                    current.InPosibleSensors.Add(in1);
                                }
                            }
                            // For a new sensor, a unique mandatory place with exactly one
                            // candidate is pre-filled with it.
                            if (current.unique && current.Mandatory && current.InPosibleSensors.Count == 1)
                                current.SensorIn = current.InPosibleSensors[0];
                        }
                    }
                }

                if (sensor_id != 0)
                {
                    // The sensor's own InSensors list is returned, not a copy; an unknown id
                    // throws on the null sensor, is logged, and an empty list is returned.
                    Fsensor sen = getSensor(sensor_id);
                    ss = sen.InSensors;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getINSensors, o_id=" + object_id, ex);
            }
            return ss;
        }

        public string CreateSensor(ulong Id_User, uint sensor_type_id, List<SensorInDescr> sensor_inputs, List<ObjectParamClass> properties, string sensor_name, bool vis, string lng, string transId = "")
        {
            try
            {
                // Steps: permission, type, name, inputs, database rows and columns, properties,
                // logs, then the in-memory sensor, ordering and indexes. Error results are
                // translated into lng, and each is also logged in English.
                worker.Add("Creating a sensor", "Request to create", "sensor_type_id=" + sensor_type_id + ", sensor_name=" + sensor_name);
                // A user id of 0 skips the permission check.
                if (Id_User != 0)
                    if (!WebStatic.IsEditTreeObj(worker, WebStatic.getUserGroupIdByUserId(worker, Id_User, transId), transId))
                    {
                        worker.Add("Creating a sensor", WebStatic.lang.translate("PermissionsNotEnough", "en-us"), "sensor_type_id=" + sensor_type_id + ", sensor_name=" + sensor_name);
                        return WebStatic.lang.translate("PermissionsNotEnough", lng);
                    }


                DataRow stRow = worker.SelectRow("f_sensors_types", "f_sensors_types.sensor_type_id=" + sensor_type_id, transId);
                if (stRow == null)
                {
                    worker.Add("Creating a sensor", WebStatic.lang.translate("ErrorSensorType", "en-us"), "sensor_type_id=" + sensor_type_id + ", sensor_name=" + sensor_name);
                    return WebStatic.lang.translate("ErrorSensorType", lng);
                }
                // Composite sensors skip all input checks and input rows.
                bool bl_composit = (stRow["sensor_sys_name"].ToString() == "composit");

                // An empty name is replaced by the type's translated default name.
                if (sensor_name == "")
                    sensor_name = WebStatic.lang.translate("sensor_" + stRow["sensor_sys_name"].ToString() + "_name", lng);
                // A sensor of the same type and name on this object ends creation with
                // ErrorSensorExists.
                string Tem = worker.SelectField("f_sensors", "sensor_name", string.Format("object_id={0} AND sensor_type_id={1} AND sensor_name={2}", object_id, sensor_type_id, sensor_name), transId);
                if (!string.IsNullOrEmpty(Tem))
                {
                    worker.Add("Creating a sensor", WebStatic.lang.translate("ErrorSensorExists", "en-us"), "sensor_type_id=" + sensor_type_id + ", sensor_name=" + sensor_name);
                    return WebStatic.lang.translate("ErrorSensorExists", lng);
                }
                if (!bl_composit)
                {
                    // Every mandatory descriptor needs a sensor, and at least one descriptor
                    // overall must be filled.
                    foreach (NORTALIN.Sensors.SensorInDescr desc in sensor_inputs)
                    {
                        if (desc.Mandatory)
                        {
                            if (desc.SensorIn == null)
                            {
                                worker.Add("Creating a sensor", WebStatic.lang.translate("ErrorSensorInput", "en-us"), "sensor_type_id=" + sensor_type_id + ", sensor_name=" + sensor_name);
                                return WebStatic.lang.translate("ErrorSensorInput", lng);
                            }
                        }
                    }
                    bool none = false;
                    foreach (NORTALIN.Sensors.SensorInDescr desc in sensor_inputs)
                        if (desc.SensorIn != null)
                            none = true;
                    if (!none)
                    {
                        worker.Add("Creating a sensor", WebStatic.lang.translate("ErrorSensorInput", "en-us"), "sensor_type_id=" + sensor_type_id + ", sensor_name=" + sensor_name);
                        return WebStatic.lang.translate("ErrorSensorInput", lng);
                    }
                    // With a single input, a configured sensor of the same type already linked to
                    // that protocol sensor makes this a duplicate.
                    if (sensor_inputs.Count == 1 && sensor_inputs[0].SensorIn != null)
                        foreach (NORTALIN.Sensors.Fsensor sen in AllSensors)
                            if (sen.sensor_type_id == sensor_type_id && sen.sensor_id > 0 && sen.protocol_sensor_id > 0 && sen.protocol_sensor_id == sensor_inputs[0].SensorIn.protocol_sensor_id)
                            {
                                worker.Add("Creating a sensor", WebStatic.lang.translate("ErrorSensorTypeExists", "en-us"), "sensor_type_id=" + sensor_type_id + ", sensor_name=" + sensor_name);
                                return WebStatic.lang.translate("ErrorSensorTypeExists", lng);
                            }
                }

                // The units text is the translation of "sensor_<sysname>_units" when that key
                // exists, else empty.
                string units = "sensor_" + worker.SelectField("f_sensors_types", "sensor_sys_name", "sensor_type_id=" + sensor_type_id, transId) + "_units";
                if (WebStatic.lang.ContainsKey(units))
                    units = WebStatic.lang.translate(units, lng);
                else
                    units = "";

                worker.Insert("f_sensors", new List<string>() { "object_id", "sensor_type_id", "sensor_name", "sensor_units", "sensor_vis" },
                    new List<string>() { object_id.ToString(), sensor_type_id.ToString(), sensor_name, units, vis ? "1" : "0" }, transId);

                // The sensor_id read back for this object and type, ordered by sensor_id, is taken
                // as the new sensor's id; empty means creation failed and worker.Error is appended
                // to the message.
                string last_sensor_id = worker.SelectField("f_sensors", "sensor_id", "object_id=" + object_id + " AND sensor_type_id=" + sensor_type_id, "sensor_id", false, transId);
                if (string.IsNullOrEmpty(last_sensor_id))
                {
                    worker.Add("Creating a sensor", WebStatic.lang.translate("ErrorSensorNotCreate", "en-us") + ". " + worker.Error,
                        "sensor_type_id=" + sensor_type_id + ", sensor_name=" + sensor_name);
                    return WebStatic.lang.translate("ErrorSensorNotCreate", lng) + ". " + worker.Error;
                }

                if (!bl_composit)
                {
                    foreach (NORTALIN.Sensors.SensorInDescr desc in sensor_inputs)
                    {
                        if (desc.SensorIn != null)
                        {
                            // Protocol inputs are stored as protocol_sensor_in, configured inputs
                            // as sensor_in, each with place and index.
                            if (desc.SensorIn.protocol_sensor_id != 0)
                                worker.Insert("f_sensors_in", new List<string>() { "sensor_id", "protocol_sensor_in", "sensor_place_index", "sensor_index" },
                                    new List<string>() { last_sensor_id, desc.SensorIn.protocol_sensor_id.ToString(), desc.Place_Index.ToString(), desc.Index.ToString() }, transId);
                            if (desc.SensorIn.sensor_id > 0 && desc.SensorIn.protocol_sensor_id == 0)
                                worker.Insert("f_sensors_in", new List<string>() { "sensor_id", "sensor_in", "sensor_place_index", "sensor_index" },
                                    new List<string>() { last_sensor_id, desc.SensorIn.sensor_id.ToString(), desc.Place_Index.ToString(), desc.Index.ToString() }, transId);
                        }
                    }


                    // A protocol input without a data table column gets a nullable column typed
                    // from its units, and is marked as having it.
                    foreach (NORTALIN.Sensors.SensorInDescr desc in sensor_inputs)
                        if (desc.SensorIn != null && desc.SensorIn.protocol_sensor_id != 0)
                            if (!worker.GetFieldsInTable("f_d_" + object_id, transId).Contains(desc.SensorIn.sensor_sys_name))
                            {
                                worker.AlterTableAdd("f_d_" + object_id, desc.SensorIn.sensor_sys_name, NORTALIN.Sensors.Classes_DB.getColumnTypeString(desc.SensorIn.units_type), true, "NULL", transId);
                                desc.SensorIn.HasAcolumn = true;
                                desc.SensorIn.SetNullFlag();
                            }
                }

                string s = "";
                // sensor_cols lists "name:type" pairs split by ";"; each becomes a column named
                // name plus the new id. Example: "cnt:int" for sensor 57 adds column "cnt57".
                if (!Convert.IsDBNull(stRow["sensor_cols"]))
                    s = stRow["sensor_cols"].ToString();
                if (!string.IsNullOrEmpty(s))
                {
                    string[] cols = s.Split(';');
                    foreach (string st in cols)
                    {
                        worker.AlterTableAdd("f_d_" + object_id, st.Split(':')[0] + last_sensor_id, NORTALIN.Sensors.Classes_DB.getColumnTypeString(st.Split(':')[1]), transId);
                    }
                }

                // "units" - только физически разместить - а ВСЯ текущая совокупность параметров (включая "units") - перезапишутся !!!
                if (properties != null)
                {
                    // Each property is bound to the new sensor; a non-empty "units" value also
                    // overwrites sensor_units, then all properties are saved together.
                    ulong sensor_id = ulong.Parse(last_sensor_id);	// сразу сохранять параметры - надо при создании датчика и после
                    foreach (ObjectParamClass PC in properties)
                    {
                        PC.sensor_id = sensor_id;
                        PC.object_id = object_id;
                        if (string.IsNullOrEmpty(PC.value)) continue;
                        if (PC.sys_name == "units")
                        {
                            worker.UpdateWhere("f_sensors", "sensor_units", PC.value, "sensor_id=" + PC.sensor_id, transId);
                        }
                    }
                    BaseManager.SaveParams(worker, properties, null, transId);
                }

                worker.Add("Create a sensor", "Sensor created", "sensor_name: " + sensor_name + ", Object: " + object_id + ", sensor_id="+last_sensor_id);
                worker.UpdateWhere("f_objects", "last_change", worker.GetDateTime(DateTime.UtcNow), "object_id=" + object_id, transId);
                BaseManager.UserActionLog(worker, Id_User, (ulong)fmLogAction.SensorCreate, "", "sensor_id=" + last_sensor_id, transId);


                // 2. дописать в *=* и перечитать датчики
                Fsensor sensinsert = null;
                // The in-memory instance is created by the same reflection lookup as in
                // LoadForWeb.
                try
                {
                    string sen_class = string.Empty;
                    sen_class = worker.SelectField("f_sensors_types", "sensor_class", "sensor_type_id=" + sensor_type_id, transId);
                    if (!string.IsNullOrEmpty(sen_class))
                    {
                        object temp = System.Reflection.Assembly.GetExecutingAssembly().CreateInstance("NORTALIN.Sensors." + sen_class);
                        //загружаем класс из dll, если не нашлось в NORTALIN.exe
                        if (temp == null)
                        {
                            string a = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + String.Format("{0}Sensors{0}", Path.DirectorySeparatorChar);
                            System.Reflection.Assembly sensors_ass = System.Reflection.Assembly.LoadFrom(a + sen_class);
                            temp = sensors_ass.CreateInstance("NORTALIN.Sensors." + sen_class);
                        }
                        sensinsert = (Fsensor)temp;
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("SensorManager CreateSensor, sensor_class, oid=" + object_id, ex);
                }

                try
                {
                    Fsensor SubSensorFromProtocol = null;
                    // The first input row by place index decides whether a protocol sensor is
                    // absorbed, using the same same-type check as in LoadForWeb.
                    string proto_sens_id = worker.SelectField("f_sensors_in", "protocol_sensor_in",
                        "sensor_id=" + last_sensor_id, "sensor_place_index", true, transId);
                    if (!string.IsNullOrEmpty(proto_sens_id))
                    {
                        /// 1 проверить что этот сенсор,который будем преобразовывать во второстепенный не нужный - действительно того же типа :-)
                        string st = worker.SelectField("f_sensors_types_in", "sensor_type_id",
                            "sensor_type_id=sensor_type_in and sensor_type_id=" + sensor_type_id.ToString(), transId);
                        if (!string.IsNullOrEmpty(st))
                        {
                            // сенсоры одного типа !!! можно работать дальше
                            ulong proto_sens = ulong.Parse(proto_sens_id);
                            foreach (Fsensor pr_sen in AllSensors)
                            {
                                if (pr_sen.protocol_sensor_id == proto_sens)
                                {
                                    SubSensorFromProtocol = pr_sen;
                                    // надо перенести все данные из сенсора из протокол в сенсор из базы производительности - не создавая ново объа v либо просто перенести в новый объект SubSensorFromProtocol
                                    if (sensinsert == null)
                                        sensinsert = pr_sen;
                                    else
                                    {
                                        sensinsert.protocol_sensor_id = pr_sen.protocol_sensor_id;
                                        sensinsert.HasAcolumn = pr_sen.HasAcolumn;
                                        sensinsert.sensor_index = pr_sen.sensor_index;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("SensorManager CreateSensor, sub_sensor, oid=" + object_id, ex);
                }

                if (sensinsert == null)
                    sensinsert = new Fsensor();
                sensinsert.object_id = object_id;
                DataTable sensIn2 = null;
                DataRow sensRow = worker.SelectRow(new List<string>() { "f_sensors", "f_sensors_types" },
                    "f_sensors.sensor_type_id=f_sensors_types.sensor_type_id and f_sensors.sensor_id=" + last_sensor_id, transId);
                DataTable properties2 = worker.SelectTable("f_properties", "object_id=" + object_id, false, transId);
                DataTable eventsSensors = worker.SelectTable("f_events_sensors", false, transId);
                // Missing rows are only logged; loading goes on with them, and sensIn2 is passed
                // as null on purpose.
                if (sensRow == null || properties2 == null || eventsSensors == null)
                {
                    worker.AddError("SensorManager, CreateSensor, oid=" + object_id, "sensIn2 == null || sensrow == null || properties2 == null || eventsSensors == null");
                }
                sensinsert.FsensorLoad(worker, sensRow, sensIn2, properties2, null, fobject.ObjectProperties, eventsSensors, transId);
                // The caller's descriptors become the sensor's inputs directly.
                sensinsert.InSensors = sensor_inputs;

                // Only a sensor without a protocol_sensor_id is appended here; when the protocol
                // sensor object itself was adopted it is already in AllSensors.
                if (sensinsert.protocol_sensor_id == 0)
                    AllSensors.Add(sensinsert);

                /// теперь - для входов всех сенсоров должны быть установить входы, которые - на данный этап есть !!!
                foreach (NORTALIN.Sensors.Fsensor sen in AllSensors)
                {
                    // Every descriptor that accepts the new type gets it as a candidate, so later
                    // edits of other sensors can pick it.
                    foreach (SensorInDescr inDescr in sen.InSensors)
                    {
                        foreach (uint t in inDescr.sensor_type_ids)
                        {
                            if (t == sensor_type_id)
                                inDescr.InPosibleSensors.Add(sensinsert);
                        }
                    }
                }




                if (!string.IsNullOrEmpty(sensinsert.OutSensorName))
                    sensinsert.HasAcolumn = true;

                sensinsert.sensorManager = this;
                // The manager-wide store is replaced by a new one while the sensor is started.
                sensinsert.sensorManager.foi2 = new NORTALIN.Sensors.FOI2(worker, false, object_id);
                sensinsert.SensInit();
                if (bl_composit)
                {
                    ((sensinsert as f_sensor_composit)).SensInitComposit(AllSensors);
                }
                sensinsert.SetSensorInputs();
                // The list is reordered so the new sensor follows its inputs, then the sensor
                // starts with fill mode.
                OrderSensor();

                sensinsert.BeginSensorWork(true);


                List<string> exists = worker.GetIndexesInTable("f_d_" + object_id, transId);
                List<string> newindexes = new List<string>();

                // 4. создание индексов
                string ssis = sensinsert.getDBindexes();
                if (!string.IsNullOrEmpty(ssis))
                {
                    StringBuilder q = new StringBuilder();
                    StringBuilder q1 = new StringBuilder();
                    q.Append("ALTER TABLE f_d_");
                    q.Append(object_id);
                    q.Append(" ");

                    // getDBindexes gives ";"-separated indexes, each a comma list of columns; the
                    // name joins the columns with "_". Example: "speed57;p_time,speed57" adds
                    // speed57 (speed57) and p_time_speed57 (p_time, speed57) in one ALTER TABLE.
                    string[] ds = ssis.Split(';');
                    for (int j = 0; j < ds.Length; j++)
                    {
                        if (string.IsNullOrEmpty(ds[j])) continue;
                        string indexName = "";
                        string[] t = ds[j].Split(',');
                        // A lone p_time index is skipped because the data table already has it
                        // from creation.
                        if (t.Length == 1 && t[0] == "p_time") continue;		// стандартный индекс создан при создании таблицы f_d_OID
                        if (string.IsNullOrEmpty(t[0])) worker.AddWarning("SensorManager, CreateSensor, oid=" + object_id + ", ssis0 empty");
                        indexName = t[0];
                        for (int l = 1; l < t.Length; l++)
                        {
                            if (string.IsNullOrEmpty(t[l])) worker.AddWarning("SensorManager, CreateSensor, oid=" + object_id + ", ssisJ empty");
                            indexName += "_";
                            indexName += t[l];
                        }

                        // An index existing in the table or already queued in this call is not
                        // added again.
                        if (!exists.Contains(indexName) && !newindexes.Contains(indexName))
                        {
                            // создаем индекс, только, если его не было раньше в таблице id !!!!
                            // добавленная проверка, чтобы индекс не пытался создаваться при новом запуске
                            q1.Append("ADD INDEX ");
                            q1.Append(indexName);
                            q1.Append(" (");
                            q1.Append(t[0]);
                            for (int k = 1; k < t.Length; k++)
                            {
                                if (string.IsNullOrEmpty(t[k])) continue;
                                q1.Append(", ");
                                q1.Append(t[k]);
                            }
                            q1.Append("), ");
                            newindexes.Add(indexName);
                        }
                    }
                    if (q1.Length > 0)
                    {
                        // All new indexes go in one ALTER TABLE, with the trailing ", " removed.
                        worker.Execute(q.ToString() + q1.ToString().TrimEnd(',', ' '), transId);
                    }
                }

                // The simple sensor list is saved and order levels rewritten; success returns "Ok
                // - id:" plus the new id, and any exception returns "error".
                fobject.saveWSS(transId);
                FillSensorsLevelsInDB();
                return "Ok - id:" + last_sensor_id;
            }
            catch (Exception ex)
            {
                worker.AddError("SensorManager, CreateSensor, oid=" + object_id, ex);
            }
            return "error";
        }

        public string ChangeSensor(ulong Id_User, ulong sensor_id, List<SensorInDescr> sensor_inputs, List<ObjectParamClass> properties, string sensor_name, bool vis)
        {
            // Unlike CreateSensor, errors return untranslated keys and all writes use an empty
            // transaction id.
            try
            {
                worker.Add("Editing a sensor", "Request to edit", "sensor_name=" + sensor_name);
                if (Id_User != 0)
                    if (!WebStatic.IsEditTreeObj(worker, WebStatic.getUserGroupIdByUserId(worker, Id_User, ""), ""))
                    {
                        worker.Add("Editing a sensor", WebStatic.lang.translate("PermissionsNotEnough", "en-us"), "sensor_name=" + sensor_name);
                        return "PermissionsNotEnough";
                    }

                // The sensor must exist in the database, and it must also be in AllSensors; a
                // missing entry throws and the method returns "error".
                string Tem = worker.SelectField("f_sensors", "sensor_type_id", "sensor_id=" + sensor_id, "sensor_id", false, "");
                if (string.IsNullOrEmpty(Tem))
                {
                    worker.Add("Editing a sensor", WebStatic.lang.translate("ErrorSensorNotExists", "en-us"), "sensor_name=" + sensor_name);
                    return "ErrorSensorNotExists";
                }

                Fsensor sen = getSensor(sensor_id);
                // The composite flag comes from the sensor's system name.
                bool bl_composit = (sen.sensor_sys_name == "composit");

                if (!bl_composit)
                {
                    foreach (NORTALIN.Sensors.SensorInDescr desc in sensor_inputs)
                    {
                        if (desc.Mandatory)
                        {
                            if (desc.SensorIn == null)
                            {
                                worker.Add("Editing a sensor", WebStatic.lang.translate("ErrorSensorInput", "en-us"), "sensor_name=" + sensor_name);
                                return "ErrorSensorInput";
                            }
                        }
                    }
                }
                // The name is written only when it differs from the stored one.
                Tem = worker.SelectField("f_sensors", "sensor_name", "sensor_id=" + sensor_id, "sensor_id", false, "");
                if (sensor_name != Tem)
                    worker.UpdateWhere("f_sensors", "sensor_name", sensor_name, "sensor_id=" + sensor_id, "");
                if (!bl_composit)
                {
                    // Inputs are replaced in full: old rows are deleted, then the current
                    // descriptors are written as in CreateSensor.
                    worker.Delete("f_sensors_in", "sensor_id=" + sensor_id, "");
                    foreach (NORTALIN.Sensors.SensorInDescr desc in sensor_inputs)
                    {
                        if (desc.SensorIn != null)
                        {
                            if (desc.SensorIn.protocol_sensor_id != 0)
                                worker.Insert("f_sensors_in", new List<string>() { "sensor_id", "protocol_sensor_in", "sensor_place_index", "sensor_index" },
                                    new List<string>() { sensor_id.ToString(), desc.SensorIn.protocol_sensor_id.ToString(), desc.Place_Index.ToString(), desc.Index.ToString() }, "");
                            if (desc.SensorIn.sensor_id > 0 && desc.SensorIn.protocol_sensor_id == 0)
                                worker.Insert("f_sensors_in", new List<string>() { "sensor_id", "sensor_in", "sensor_place_index", "sensor_index" },
                                    new List<string>() { sensor_id.ToString(), desc.SensorIn.sensor_id.ToString(), desc.Place_Index.ToString(), desc.Index.ToString() }, "");
                        }
                    }

                    foreach (NORTALIN.Sensors.SensorInDescr desc in sensor_inputs)
                        if (desc.SensorIn != null && desc.SensorIn.protocol_sensor_id != 0)
                            if (!worker.GetFieldsInTable("f_d_" + object_id, "").Contains(desc.SensorIn.sensor_sys_name))
                            {
                                worker.AlterTableAdd("f_d_" + object_id, desc.SensorIn.sensor_sys_name, NORTALIN.Sensors.Classes_DB.getColumnTypeString(desc.SensorIn.units_type), true, "NULL", "");
                                desc.SensorIn.HasAcolumn = true;
                                desc.SensorIn.SetNullFlag();
                            }
                }
                if (properties != null)
                {
                    foreach (ObjectParamClass PC in properties)
                    {
                        PC.sensor_id = sensor_id;
                        PC.object_id = object_id;
                        // A "units" property also updates sensor_units; every property is then
                        // saved.
                        if (PC.sys_name == "units")
                        {
                            worker.UpdateWhere("f_sensors", "sensor_units", PC.value, "sensor_id=" + sensor_id, "");
                        }
                    }
                    BaseManager.SaveParams(worker, properties);
                }
                worker.Add("Sensor a change", "Sensor updated", "Sensor_name=" + sensor_name + ", Object: " + object_id + ", sensor_id=" + sensor_id);
                worker.UpdateWhere("f_objects", "last_change", worker.GetDateTime(DateTime.UtcNow), "object_id=" + object_id, "");
                BaseManager.UserActionLog(worker, Id_User, (ulong)fmLogAction.SensorChange, "", "sensor_id="+sensor_id, "");
                // The visibility column is written only when the flag changes.
                if (sen.visible != vis)
                    worker.UpdateWhere("f_sensors", "sensor_vis", vis ? "1" : "0", "sensor_id=" + sensor_id, "");

                sen.SensorName = sensor_name;

                // The sensor is initialised again with its new name, and composites reload their
                // parts.
                sen.SensInit();
                if (bl_composit)
                {
                    ((sen as f_sensor_composit)).SensInitComposit(AllSensors);
                }

                // Properties are reloaded from the database; a row that fails to add is logged and
                // skipped.
                sen.SensorProperties.Clear();
                try
                {
                    DataTable dt = worker.SelectTable("f_properties", "sensor_id=" + sensor_id, false, "");
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        try
                        {
                            sen.SensorProperties.Add(dt.Rows[i]["key"].ToString(), dt.Rows[i]["value"].ToString());
                        }
                        catch (Exception ex)
                        {
                            worker.AddError("Fsensor properties one, sensor_id=" + sensor_id, ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("ChangeSensor properties, sensor_id=" + sensor_id, ex);
                }

                // The new descriptors are applied and inputs resolved again before the simple list
                // and order levels are saved.
                sen.InSensors = sensor_inputs;
                sen.SetSensorInputs();

                fobject.saveWSS("");

                FillSensorsLevelsInDB();
                return "Ok";
            }
            catch (Exception ex)
            {
                worker.AddError("SensorManager, ChangeSensor, oid=" + object_id, ex);
            }
            return "error";
        }

        public string DeleteSensor(ulong Id_User, ulong sensor_id, string transId = "")
        {
            worker.Add("Deleting a sensor", "Request to deleted", "sensor_id: " + sensor_id);

            // Deletion is refused when any sensor not passing isSubSensor uses this one as an
            // input.
            foreach (Fsensor sen in AllSensors)
            {
                if (sen.isSubSensor())
                    continue;
                foreach (SensorInDescr indesc in sen.InSensors)
                {
                    if (indesc.SensorIn != null && indesc.SensorIn.sensor_id == sensor_id)
                    {
                        worker.Add("Deleting a sensor", WebStatic.lang.translate("ErrorSensorDeleteSensor", "en-us"), "sensor_id: " + sensor_id + " other sensor_id: " + sen.sensor_id);
                        return "ErrorSensorDeleteSensor";
                    }
                }
            }
            Fsensor sensor = getSensor(sensor_id);
            if (sensor == null)
            {
                worker.Add("Deleting a sensor", WebStatic.lang.translate("ErrorSensorNotExists", "en-us"), "sensor_id: " + sensor_id);
                return "ErrorSensorNotExists";
            }

            // чтобы не затереть в процессе удаления - сначала отцепить зависимости, иначе на каком-то этапе - будет не хватать данных для расчета зависимых сенсоров
            int limit = 10000;
            // Inputs are detached first so dependent calculations are not left half-wired; the
            // limit caps the loop at 10000 steps.
            while (sensor.InSensors.Count > 0 && limit > 0)
            {
                limit--;
                SensorInDescr ind = sensor.InSensors[0];
                sensor.InSensors.Remove(ind);
            }

            // Rows go in order: properties, rows in the sensor's own table, input rows, alarms,
            // events, and finally the sensor row.
            worker.Delete("f_properties", "sensor_id=" + sensor_id, transId);
            if (!string.IsNullOrEmpty(sensor.sensor_table_name))
            {
                worker.Delete(sensor.sensor_table_name, "sensor_id=" + sensor_id, transId);
            }

            worker.Delete("f_sensors_in", "sensor_id=" + sensor_id, transId);
            worker.Delete("f_alarms", "s_id=" + sensor_id, transId);
            worker.Delete("f_events_sensors", "sensor_id=" + sensor_id, transId);
            worker.Delete("f_sensors", "sensor_id=" + sensor_id, transId);

            try
            {
                // Column and index cleanup runs only for sensors with an output column; each index
                // from getDBindexes that exists is dropped, then the column. Failures here are
                // logged and deletion continues.
                if (!string.IsNullOrEmpty(sensor.OutSensorName))
                {
                    string ssis = sensor.getDBindexes();
                    if (!string.IsNullOrEmpty(ssis))
                    {
                        List<string> exists = worker.GetIndexesInTable("f_d_" + object_id, transId);
                        if (!string.IsNullOrEmpty(ssis))
                        {
                            string[] ds = ssis.Split(';');
                            for (int j = 0; j < ds.Length; j++)
                            {
                                if (string.IsNullOrEmpty(ds[j])) continue;
                                string indexName = "";
                                string[] t = ds[j].Split(',');
                                indexName = t[0];
                                for (int l = 1; l < t.Length; l++)
                                {
                                    indexName += "_";
                                    indexName += t[l];
                                }
                                if (exists.Contains(indexName))
                                {
                                    worker.AlterTableDropIndex("f_d_" + object_id, indexName, transId);
                                }
                            }
                        }
                    }
                    worker.AlterTableDrop("f_d_" + object_id, sensor.OutSensorName, transId);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("DeleteSensor() in SensorManager.cs, sid=" + sensor_id, ex);
            }

            // The in-memory sensor is flagged and its null flag cleared before removal; getMTInfo
            // checks this flag.
            sensor.NewerDataRecieved = true;
            sensor.ClearNullFlag();
            worker.Add("Deleting a sensor", "Sensor deleted", "sensor_id=" + sensor_id);
            worker.UpdateWhere("f_objects", "last_change", worker.GetDateTime(DateTime.UtcNow), "object_id=" + object_id, transId);
            BaseManager.UserActionLog(worker, Id_User, (ulong)fmLogAction.SensorDelete, "", "sensor_id="+ sensor_id, transId);
            // The sensor leaves AllSensors only after all database work, then the simple list is
            // saved.
            AllSensors.Remove(sensor);

            fobject.saveWSS(transId);

            return "Ok - id:" + sensor_id;
        }
        public string DeleteAllSensors(ulong Id_User, bool ownTranzaction, string trans ="")
        {
            // удаляем так, чтобы удалялись только датчики из AllSensors - удалением элементов в цикле - с остальными проблем не должно быть
            string transId = trans;
            try
            {
                worker.Add("Deleting ALL sensors", "Request to edit", "object_id: " + object_id);
                // Sensors are deleted from the end of the list; the loop ends when a pass leaves
                // the count unchanged or after 10000 passes.
                int c = 0, limit = 10000;
                while (c != AllSensors.Count && limit > 0)
                {
                    limit--;
                    c = AllSensors.Count;
                    if (c <= 0) break;
                    // Configured sensors lose their output name first, so DeleteSensor skips
                    // dropping their columns and indexes; protocol-level sensors are only removed
                    // from the list.
                    if (AllSensors[c - 1].sensor_id != 0)
                    {
                        AllSensors[c - 1].OutSensorName = "";
                        DeleteSensor(Id_User, AllSensors[c - 1].sensor_id, transId);

                    }
                    else
                        AllSensors.Remove(AllSensors[c - 1]);
                }
                // Sensor rows and dependent rows left in the database for this object are removed
                // afterwards.
                ManualDeleteBadSensors(transId);
                BaseManager.UserActionLog(worker, Id_User, (ulong)fmLogAction.AllSensorsDelete, "", "object_id: " + object_id, transId);

                return "Ok - id:" + object_id;
            }
            catch (Exception ex)
            {
                worker.Add("Deleting ALL sensors", "Error!", ex.Message);
                worker.AddError("DeleteAllSensors() in SensorManager.cs", ex);
            }
            worker.Add("Deleting ALL sensors", "Unknown Problem...", "object_id: " + object_id);
            return "ErrorUnknown";
        }

        private void ManualDeleteBadSensors(string transId)
        {
            try
            {
                // For every remaining sensor row of the object, its input, property and event rows
                // are deleted; for the gps type its stop rows too. The sensor rows go last.
                // AllSensors and data table columns are not touched.
                DataTable dt = worker.SelectTable("f_sensors", "object_id=" + object_id, false, transId);
                if (dt == null || dt.Rows.Count == 0) return;
                string gpsId = "";
                string gpsIdtem = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=gps", transId);
                if (!string.IsNullOrEmpty(gpsIdtem)) gpsId = gpsIdtem;
                foreach (DataRow dr in dt.Rows)
                {
                    worker.Delete("f_sensors_in", "sensor_id=" + dr["sensor_id"].ToString(), transId);
                    worker.Delete("f_properties", "sensor_id=" + dr["sensor_id"].ToString(), transId);
                    worker.Delete("f_events_sensors", "sensor_id=" + dr["sensor_id"].ToString(), transId);
                    if (gpsId == dr["sensor_type_id"].ToString())
                    {
                        worker.Delete("f_sensor_stops", "sensor_id=" + dr["sensor_id"].ToString(), transId);
                    }
                    worker.AddDebug("ManualDeleteBadSensors", "sensor_id="+ dr["sensor_id"].ToString());
                }
                worker.Delete("f_sensors", "object_id=" + object_id, transId);
            }
            catch (Exception ex)
            {
                worker.AddError("ManualDeleteBadSensors. objectId="+ object_id, ex);
            }
        }

        public List<WebSimpleSensor> getWSSS()
        {
            List<WebSimpleSensor> sensors = new List<WebSimpleSensor>();
            foreach (Fsensor sen in AllSensors)
            {
                // Protocol-level sensors are left out, as are sensors whose getWSS returns null.
                if (sen.sensor_id == 0) continue; // пропускаем тригерные сенсоры
                WebSimpleSensor wss = sen.getWSS();
                if (wss != null)
                    sensors.Add(wss);
            }
            return sensors;
        }

        /// <summary>
        /// возвращает список описаний датчиков для выгрузки
        /// </summary>
        public List<WebExportSensor> getExportSensors()
        {
            List<WebExportSensor> sensors = new List<WebExportSensor>();
            foreach (Fsensor sen in AllSensors)
            {
                // Only configured, non-composite sensors are exported.
                if (sen.sensor_id > 0 && !sen.IsCompositSensor)	// не отсылаем протокольные сенсоры и сложные сенсоры
                    sensors.Add(sen.getExportWSS());
            }
            return sensors;
        }

        public ApiSensorsData GetSensorsData(DateTime From, DateTime To, string sensors)
        {
            // sensors - строка формата p45,s65 (через запятую)
            ApiSensorsData res = new ApiSensorsData();
            res.records = new List<List<string>>();
            res.result = "Ok";
            try
            {
                List<string> cols = new List<string>();
                List<Fsensor> eee = new List<Fsensor>();
                cols.Add("p_time");
                string[] qq = sensors.Split(',');
                foreach (string sen in qq)
                {
                    // Each token is a letter and an id. Example: "p12,s57" selects the columns of
                    // protocol sensor 12 and of configured sensor 57; every other letter is
                    // ignored.
                    ulong ss = ulong.Parse(sen.Substring(1));
                    if (sen[0] == 'p')
                    {
                        // A protocol id adds each matching sensor with a column, under its system
                        // name.
                        foreach (Fsensor sen2 in AllSensors)
                            if (ss == sen2.protocol_sensor_id && sen2.HasAcolumn)
                            {
                                cols.Add(sen2.sensor_sys_name);
                                eee.Add(sen2);
                            }
                    }
                    if (sen[0] == 's')
                    {
                        // A configured id adds its DBColumnName; an unknown id throws and the
                        // result reports the error.
                        Fsensor sen2 = getSensor(ss);
                        if (!string.IsNullOrEmpty(sen2.DBColumnName))
                        {
                            cols.Add(sen2.DBColumnName);
                            eee.Add(sen2);
                        }
                    }
                }

                DataTable dt = worker.SelectTable("f_d_" + object_id, cols, "p_time>=" + worker.GetDateTime(From) +
                                 " and p_time<=" + worker.GetDateTime(To), "p_time", true, false, "");
                if (dt == null || dt.Rows.Count == 0) return res;

                foreach (DataRow dr in dt.Rows)
                {
                    List<string> s = new List<string>();
                    s.Add(Convert.ToDateTime(dr["p_time"]).ToString(WebStatic.datePatt));
                    // Column i maps to eee[i - 1] since column 0 is p_time; empty or non-numeric
                    // values and values at or below WebStatic.NANvalue2 become "". A negative
                    // "sat1" is shown as 0.
                    for (int i = 1; i < cols.Count; i++)
                    {
                        if (cols[i] == "s_time")
                        {
                            s.Add(Convert.ToDateTime(dr[cols[i]]).ToString(WebStatic.datePatt));
                        }
                        else
                        {
                            if (dr[cols[i]] == null)
                                s.Add("");
                            else
                            {
                                string txt = dr[cols[i]].ToString();
                                if (string.IsNullOrEmpty(txt))
                                {
                                    s.Add("");
                                    continue;
                                }
                                double d = WebStatic.NANvalue2;
                                double.TryParse(txt, out d);
                                if (cols[i] == "sat1" && d < 0) d = 0;
                                if (d > WebStatic.NANvalue2)
                                    s.Add(eee[i - 1].GetStrVal(eee[i - 1].getSimpleValue(d), "en-us"));
                                else
                                    s.Add("");
                            }
                        }
                    }
                    res.records.Add(s);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("GetSensorsData", ex);
                res.result = "Error: " + ex.Message;
            }
            return res;
        }
        public List<ApiParamValues> GetSensorsDataGraph(DateTime from, DateTime to, List<Fsensor> sensorsList, double timeZone)
        {
            List<ApiParamValues> rDat = new List<ApiParamValues>();
            // Each sensor returns its own series in "graph" mode with the time zone offset; a
            // sensor that fails is logged and left out of the result.
            if (sensorsList.Count == 0) return rDat;

            foreach (Fsensor sen in sensorsList)
            {
                try
                {
                    ApiParamValues APV = (ApiParamValues)sen.GetSensorData(from, to, "graph;dtz=" + timeZone.ToString());
                    rDat.Add(APV);
                }
                catch (Exception ex)
                {
                    worker.AddError("GetSensorsDataGraph in Sensor.Manager. sensorId=" + sen.Sensor_id.ToString(), ex);
                }
            }
            return rDat;
        }
        /// <summary>
        /// Функция возвращает набор данных таблицы f_d_ по всем датчикам, существующим на данный объект, за определенный период с учетом часового пояса объекта
        /// </summary>
        /// <param name="From"></param>
        /// <param name="To"></param>
        /// <param name="sensors">набор sensor_id c - перед ним, разделенных запятой</param>
        /// <param name="timeZone">сдвиг часа для объекта</param>
        /// <returns></returns>
        public ApiSensorsData GetSensorsData(DateTime From, DateTime To, string sensors, double timeZone, string lang="ru-ru")
        {
            // sensors - строка формата p45,s65 (через запятую)
            ApiSensorsData res = new ApiSensorsData();
            res.records = new List<List<string>>();
            res.result = "Ok";
            try
            {
                List<Fsensor> eee = new List<Fsensor>();
                string[] qq = sensors.Split(',');
                // Token "p0" asks for the s_time column instead of a sensor.
                bool isT = false;

                foreach (string sen in qq)
                {
                    ulong ss = ulong.Parse(sen.Substring(1));
                    if (sen[0] == 'p')
                    {
                        if (ss == 0)
                        {
                            isT = true;
                            continue;
                        }
                        foreach (Fsensor sen2 in AllSensors)
                            if (ss == sen2.protocol_sensor_id && sen2.HasAcolumn)
                            {
                                eee.Add(sen2);
                            }
                    }
                    if (sen[0] == 's')
                    {
                        Fsensor sen2 = getSensor(ss);
                        if (sen2 != null)
                        {
                            eee.Add(sen2);
                        }
                    }
                }
                List<string> cols = new List<string>() { "id", "p_time" };
                if (isT) cols.Add("s_time");
                DataTable dt = worker.SelectTable("f_d_" + object_id, cols,
                    "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To), "p_time", true, false, "");
                if (dt == null || dt.Rows.Count == 0) return res;

                // Values come from each sensor's graph series, keyed by the point id and matched
                // to the row id of the data table.
                List<ApiParamValues> qq1 = GetSensorsDataGraph(From, To, eee, timeZone);
                List<Hashtable> rDat = new List<Hashtable>();
                DateTime d0 = DateTime.MinValue;
                int k = 0;                
                foreach (ApiParamValues v in qq1)
                {
                    Hashtable h = new Hashtable();
                    foreach (ValuePoint v1 in v.vals)
                        
                        {
                            // Points equal to either NaN marker are dropped, so their rows show
                            // "".
                            if (v1.val != WebStatic.NANvalue2 && v1.val != WebStatic.NANvalue)
                                h[v1.id] = v1.val;
                        }
                    rDat.Add(h);
                }

                string patt2 = WebStatic.lang.translate("MaskDate", lang);
                // A missing MaskDate translation (text with "Not found key") falls back to
                // WebStatic.datePatt.
                if (patt2.Contains("Not found key")) patt2 = WebStatic.datePatt;

                foreach (DataRow dr in dt.Rows)
                {
                    List<string> s = new List<string>();
                    DateTime d = Convert.ToDateTime(dr["p_time"]);
                    string id = dr["id"].ToString();
                    s.Add(d.ToString(WebStatic.datePatt));

                    if (isT)
                    {
                        // Only s_time is shifted by the time zone. Example: timeZone 3 turns 10:00
                        // into 13:00; p_time is shown unshifted.
                        DateTime e = Convert.ToDateTime(dr["s_time"]).AddHours(timeZone);
                        s.Add(e.ToString(patt2));
                    }
                    for (int i = 0; i < rDat.Count; i++)
                    {
                        ApiParamValues c1 = qq1[i];
                        if (c1.vals.Count == 0)
                            s.Add("");
                        else
                            if (rDat[i].ContainsKey(id))
                        {
                            s.Add(eee[i].GetStrVal((double)rDat[i][id], lang));
                        }
                        else
                            s.Add("");
                    }
                    res.records.Add(s);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("GetSensorsData", ex);
                res.result = "Error: " + ex.Message;
            }
            return res;
        }
        public ApiParamsValues GetSpecValues(DateTime From, DateTime To, string _param)
        {
            try
            {
                // Only "gsmquality" is handled; any other parameter returns null.
                if (_param == "gsmquality")
                {
                    ApiParamsValues ApiV = new ApiParamsValues();
                    ApiV.lparams = new List<ApiParamValues>();

                    DataTable dt = worker.SelectTable("f_d_" + object_id, new List<string>() { "p_time", "s_time" },
                        string.Format("p_time>={0} and p_time<={1}", worker.GetDateTime(From), worker.GetDateTime(To)), "p_time", true, false, "");
                    if (dt != null)
                    {
                        ApiParamValues AP = new ApiParamValues(); AP.oid = object_id; AP.sid = 0; AP.param = "delta_t";
                        if (dt.Rows.Count > 0)
                            AP.vals = new List<ValuePoint>();
                        foreach (DataRow dr in dt.Rows)
                        {
                            ValuePoint VP = new ValuePoint();
                            DateTime d = Convert.ToDateTime(dr["p_time"]);
                            DateTime d1 = Convert.ToDateTime(dr["s_time"]);
                            VP.tm = d.ToString(WebStatic.datePatt);
                            // delta_t is the server time minus the device time in seconds.
                            // Example: p_time 10:00:00 and s_time 10:00:05 give 5.
                            VP.val = (d1 - d).TotalSeconds;
                            AP.vals.Add(VP);
                        }
                        AP.result = "Ok";
                        ApiV.lparams.Add(AP);
                    }
                    ApiParamValues AP1 = new ApiParamValues();
                    AP1.result = "error";
                    // The gsm sensor's own series is added as the second parameter.
                    AP1 = (ApiParamValues)getSensor("gsm").GetSensorData(From, To, "");
                    ApiV.lparams.Add(AP1);
                    ApiV.result = "Ok";
                    return ApiV;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("GetSpecValuesGetSensorData", ex);
            }
            return null;
        }
        public DataTable GetSensorsData(ulong LastUid, int MaxRecords)
        {
            try
            {
                // Rows with id above LastUid in id order, at most MaxRecords; errors return null.
                return worker.SelectTable(new List<string>() { "f_d_" + object_id }, new List<string>() { "*" },
                    "id>" + LastUid, "id", true, MaxRecords, false, "");
            }
            catch (Exception ex)
            {
                worker.AddError("GetSensorsData for Alarmer", ex);
            }
            return null;
        }

        public static DataTable GetSensorsData(FMWork worker, ulong oid, ulong LastUid, int MaxRecords)
        {
            try
            {
                // Same query for any object id without a manager instance.
                return worker.SelectTable(new List<string>() { "f_d_" + oid }, new List<string>() { "*" },
                    "id>" + LastUid, "id", true, MaxRecords, false, "");
            }
            catch (Exception ex)
            {
                worker.AddError("GetSensorsData for Alarmer", ex);
            }
            return null;
        }

        /// <summary>
        /// сохранение событий датчика: удаляет отсутствующие в списке, обновляет существующие и добавляет новые
        /// </summary>
        /// <param name="eventSensors"></param>
        /// <param name="sensor_id"></param>
        /// <returns></returns>
        public string EventsSave(List<fmEventSensor> eventSensors, ulong sensor_id)
        {
            try
            {
                // The sensor's type must have a non-empty sensor_eventer value, otherwise nothing
                // is saved.
                if (string.IsNullOrEmpty(worker.SelectField(new List<string>() { "f_sensors_types", "f_sensors" },
                    "sensor_eventer", "f_sensors_types.sensor_type_id=f_sensors.sensor_type_id and sensor_id=" + sensor_id.ToString(), "")))
                    return "ErrorSensorEvent";
                List<ulong> fIds = fmEventSensor.getEventsSensorsBySensorId(worker, sensor_id);
                List<fmEventSensor> updateSensors = new List<fmEventSensor>();
                if (eventSensors != null)
                {
                    // Incoming events whose Uid is already stored move to the update list and are
                    // removed from the caller's list. Example: stored {1, 2, 3}, incoming {2, X}:
                    // 2 is updated, 1 and 3 deleted, X saved as new.
                    for (int i = 0; i < eventSensors.Count; i++)
                    {
                        if (fIds.Contains(eventSensors[i].Uid))
                        {
                            fIds.Remove(eventSensors[i].Uid);
                            updateSensors.Add(eventSensors[i]);
                            eventSensors.RemoveAt(i);
                            i--;
                        }
                    }
                }

                // Stored events not sent back are deleted.
                for (int i = 0; i < fIds.Count; i++)
                {
                    fmEventSensor nn = new fmEventSensor();
                    nn.Uid = fIds[i];
                    nn.Delete(worker);
                }

                for (int i = 0; eventSensors != null && i < eventSensors.Count; i++)
                    eventSensors[i].Save(worker, sensor_id);
                for (int i = 0; i < updateSensors.Count; i++)
                    updateSensors[i].Update(worker, sensor_id);
                return "Ok";
            }
            catch (Exception ex)
            {
                worker.AddError("EventsSave in SensorManager.cs", ex);
                return ex.Message;
            }
        }
        public bool IsEventer(ulong sensor_type_id)
        {
            // True only when sensor_eventer parses as a number above 0; an empty or non-numeric
            // value gives false.
            string st1 = worker.SelectField("f_sensors_types", "sensor_eventer", "sensor_type_id=" + sensor_type_id, "");
            int ev = 0;
            if (!string.IsNullOrEmpty(st1)) int.TryParse(st1, out ev);
            if (ev > 0) return true;
            return false;
        }
        public MTInfo getMTInfo(DataRow dr)
        {
            if (dr == null)
                return null;
            IxmeTec.MTInfo info = new IxmeTec.MTInfo();
            // The di time marks are created once, nine entries for indexes 0 to 8.
            if (egtsDItimes.Count == 0)
            {
                for (int i = 0; i < 9; i++)
                {
                    egtsDItimes.Add(DateTime.MinValue);
                }
            }
            try
            {
                info.IMEI = fobject.IMEI;
                info.MTDate = Convert.ToDateTime(dr["p_time"]);
                info.SRVDate = Convert.ToDateTime(dr["s_time"]);

                // Rebuilds a packet from a stored row: only protocol-linked sensors with a column
                // and non-text units; keys are the system name for configured sensors and the
                // column name for protocol-level ones.
                foreach (Fsensor sen in AllSensors)
                {
                    if (sen.protocol_sensor_id == 0) continue;	// если нет привязки в протоколу - датчики типа source 
                    if (!sen.HasAcolumn) continue;	// этот столбец - не всегда есть в таблице f_d
                    if (sen.units_type == "tinytext") continue; // текстовые значения здесь не обрабатываются

                    // информация о последних данных от сенсоров 
                    // теперь - используется в SesorManager.NewSensorData

                    try
                    {
                        string dbname = sen.DBColumnName;
                        if (string.IsNullOrEmpty(dbname)) continue;
                        bool isNull = false;
                        bool isDi = false;
                        // Digital inputs with index up to 8 get a lookback when the row holds
                        // null; other null values are skipped.
                        if (sen.sensor_sys_name_simple == "di" && sen.sensor_index <= 8) isDi = true;
                        if (Convert.IsDBNull(dr[dbname])) isNull = true;
                        if (isNull && !isDi) continue;
                        double val;

                        string sName = dbname;
                        if (sen.Sensor_id != 0) sName = sen.sensor_sys_name;
                        // 64-bit unit types go into SensorsUInt64, others are parsed as double; a
                        // failed parse counts as null.
                        if (sen.units_type == "bigint" || sen.units_type == "int64" || sen.units_type == "uint64")
                        {
                            ulong uval = 0;
                            if (ulong.TryParse(dr[dbname].ToString(), out uval))
                                info.SensorsUInt64[sName] = uval;
                            else
                                isNull = true;
                        }
                        else
                        {
                            if (WebStatic.StrToDbl(dr[dbname], out val))
                                info.Sensors[sName] = val;
                            else
                                isNull = true;
                        }
                        if (isDi && isNull)
                        {
                            // Unless newer data was flagged, the last non-null value is looked up
                            // from the saved mark (or one day back the first time) up to this row;
                            // "1" gives 1, any other text 0. Example: nothing found for di3 at
                            // 12:00 sets its mark to 12:00, so the next lookback starts there.
                            if (!sen.NewerDataRecieved)
                            {
                                string dr0 = "";
                                if (egtsDItimes[(int)sen.sensor_index] > DateTime.MinValue)
                                    dr0 = "p_time>=" + worker.GetDateTime(egtsDItimes[(int)sen.sensor_index]) +
                                        " and p_time<=" + worker.GetDateTime(info.MTDate) +
                                        " and " + sen.sensor_sys_name + " is not null";
                                else
                                    dr0 = "p_time>=" + worker.GetDateTime(info.MTDate.AddDays(-1)) +
                                        " and p_time<=" + worker.GetDateTime(info.MTDate) +
                                        " and " + sen.sensor_sys_name + " is not null"; // для первого захода - будем искать в пределах сначала - минус за день - и если не найдено - то переходим на работу с прошедшими посткомандами !!!
                                string ss0 = "";
                                // datetime передается без миллисекунд - иначе при создании FieldCondition они не распознаются
                                ss0 = worker.SelectField("f_d_" + object_id, sen.sensor_sys_name, dr0, "p_time", false, "");
                                if (!string.IsNullOrEmpty(ss0))
                                {
                                    if (ss0 == "1") val = 1d; else val = 0d;
                                    info.Sensors[sName] = val;
                                }
                                else
                                {
                                    egtsDItimes[(int)sen.sensor_index] = info.MTDate;
                                }
                            }
                        }
                        // A real value clears the newer-data flag again.
                        if (isDi && !isNull) sen.NewerDataRecieved = false;
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("getMTInfo item=" + sen.sensor_sys_name, ex);
                    }
                }

            }
            catch (Exception ex)
            {
                worker.AddError("getMTInfo", ex);
            }
            return info;
        }
        public MTInfo getMTInfoOrig(DataRow dr)
        {
            if (dr == null)
                return null;
            IxmeTec.MTInfo info = new IxmeTec.MTInfo();
            try
            {
                info.IMEI = fobject.IMEI;
                info.MTDate = Convert.ToDateTime(dr["p_time"]);
                info.SRVDate = Convert.ToDateTime(dr["s_time"]);

                // Keys are always the column name, text values go into Sensors as strings, empty
                // values are skipped, and there is no di lookback.
                foreach (Fsensor sen in AllSensors)
                {
                    if (sen.protocol_sensor_id == 0) continue;	// если нет привязки в протоколу - датчики типа source 
                    if (!sen.HasAcolumn) continue;	// этот столбец - не всегда есть в таблице f_d
                    // информация о последних данных от сенсоров 
                    // теперь - используется в SesorManager.NewSensorData

                    try
                    {
                        string dbname = sen.DBColumnName;
                        if (Convert.IsDBNull(dr[dbname])) continue;
                        if (string.IsNullOrEmpty(dr[dbname].ToString())) continue;
                        if (sen.units_type == "tinytext")	// текстовые значения
                        {
                            info.Sensors[dbname] = dr[dbname].ToString();
                        }
                        else
                        {
                            if (sen.units_type == "bigint" || sen.units_type == "int64" || sen.units_type == "uint64")
                            {
                                ulong val = 0;
                                if (ulong.TryParse(dr[dbname].ToString(), out val))
                                    info.SensorsUInt64[dbname] = val;
                            }
                            else
                            {
                                double val;
                                if (WebStatic.StrToDbl(dr[dbname], out val))
                                    info.Sensors[dbname] = val;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("getMTInfo item=" + sen.sensor_sys_name + ", object_id=" + fobject.oid.ToString(), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getMTInfo. oid=" + fobject.oid.ToString(), ex);
            }
            return info;
        }
        /// <summary>
        /// Рассчет уровня сортировки для каждого датчика, запись в базу
        /// </summary>
        public void FillSensorsLevelsInDB()
        {
            // Composites reload their parts before levels are computed, so their levels see
            // current inputs; protocol-level sensors are skipped.
            foreach (Fsensor sen in AllSensors)
            {
                if (sen.Sensor_id == 0) // пропустить триггерные
                {
                    continue;
                }
                if (sen.IsCompositSensor)
                {
                    f_sensor_composit comp = sen as f_sensor_composit;
                    if (comp != null)
                    {
                        comp.SensInitComposit(AllSensors);
                    }
                }
                sen.FillSensorOrderLevel();
            }
            int count = 0;
            try
            {
                // Each configured sensor's level is written to order_level; an exception stops the
                // remaining writes and is logged.
                foreach (Fsensor sen in AllSensors)
                {
                    if (sen.Sensor_id == 0) // пропустить триггерные
                    {
                        continue;
                    }
                    worker.UpdateWhere("f_sensors", "order_level", sen.SensorOrderLevel.ToString(), "sensor_id=" + sen.Sensor_id.ToString(), "");
                    count++;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("FillSensorsLevelsInDB in SensorManager", ex);
            }
        }

        /// <summary>
        /// Создание колонок в таблице f_d_ для составных сенсоров - 
        /// проверка - что в таблице есть колонки - под каждый составной сенсор
        /// </summary>
        public void CreateColumnsForCompositSensors()
        {
            // Every composite gets a nullable TINYINT(1) column named "composit" plus its id when
            // the data table lacks it; each failure is logged and the next composite is tried.
            IEnumerable<Fsensor> compositeSensors = AllSensors.Where(x => x.isCompositSensor());
            foreach (Fsensor compSensor in compositeSensors)
            {
                string composittitle = "composit" + compSensor.Sensor_id;
                try
                {
                    if (!worker.GetFieldsInTable("f_d_" + object_id, "").Contains(composittitle))
                        worker.AlterTableAdd("f_d_" + object_id, composittitle, "TINYINT(1)", true, "NULL", "");
                }
                catch (Exception ex)
                {
                    worker.AddError("CreateColumnsForCompositSensors in SensorManager. sid=" + compSensor.Sensor_id, ex);
                }
            }
        }
    }
}
