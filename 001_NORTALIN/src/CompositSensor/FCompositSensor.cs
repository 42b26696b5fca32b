/*
 * Stores composite sensors, which combine input sensors, geo-zones and control zones into one
 * formula, and keeps each one paired with a virtual sensor on its owning object. Save and Update
 * first check that the name is unique per object, create or change the virtual sensor, write the
 * main row, then rewrite the element rows; Delete undoes all three. At run time, InitInputSensors
 * must run before GetSensorData, GetSensorOrderLevel and GetElementsDBColumnNames, because it
 * attaches the sensors and zones those methods read. GetSensorData fills each element's current
 * value from a data row and then evaluates the formula text as a DataTable expression.
 */
using NORTALIN.Event;
using NORTALIN.geoZones;
using NORTALIN.Sensors;
using NORTALIN.Web;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;

namespace NORTALIN.CompositSensor
{
    /// <summary>
    /// One composite sensor row plus its ordered elements, with persistence, formula evaluation and
    /// lookups that report which composite sensors use a geo-zone or control zone.
    /// </summary>
    [DataContract]
    public class FCompositSensor
    {
        /// <summary>
        /// Primary key of the main row; it is 0 until Save inserts the row and reads the new id
        /// back.
        /// </summary>
        [DataMember]
        public ulong id { get; set; } = 0;
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public ulong eventId { get; set; } = 0;
        /// <summary>
        /// Object that owns the virtual sensor; uniqueness of name is checked per object.
        /// </summary>
        [DataMember]
        public ulong objectId { get; set; } = 0;
        [DataMember]
        public string objectName { get; set; }
        [DataMember]
        public ulong companyId { get; set; } = 0;
        [DataMember]
        public bool visible { get; set; } = true;
        [DataMember]
        public bool useInReport { get; set; } = true;
        /// <summary>
        /// Ordered formula parts; SaveElements stores their list position in the num column.
        /// </summary>
        [DataMember]
        public List<FCompositElement> elements { get; set; } = new List<FCompositElement>();




        /// <summary>
        /// Id of the paired virtual sensor in the object's sensor manager; it is not a DataMember,
        /// so it is not serialized, and 0 means no virtual sensor was created.
        /// </summary>
        public ulong fSensorId = 0;

        /// <summary>
        /// Accumulates space-prefixed messages from InitInputSensors for each missing input sensor,
        /// zone, control zone or coordinate sensor; it is never cleared here.
        /// </summary>
        internal string loadingError = "";

        #region DB

        /// <summary>
        /// Element rows live in FCompositElement.tableName and are linked by composit_id to this
        /// table's id.
        /// </summary>
        public static string tableName = "f_composit_sensor";

        /// <summary>
        /// Idempotent DDL: creates the table only when absent, with vis and use_report defaulting
        /// to 1 and indexes on fsensor_id and company_id for the lookups below.
        /// </summary>
        public static void CreateTable(FMWork worker)
        {
            string cmd = string.Format(@"create table if not exists {0}(id bigint not null AUTO_INCREMENT, object_id BIGINT NOT NULL DEFAULT '0', event_id BIGINT NOT NULL DEFAULT '0', name VARCHAR(255) NOT NULL,company_id BIGINT(20) NOT NULL,fsensor_id BIGINT(20) NOT NULL,vis TINYINT(1) UNSIGNED NOT NULL DEFAULT '1',use_report TINYINT(1) UNSIGNED NOT NULL DEFAULT '1', PRIMARY KEY (`id`), INDEX fsensor_id(fsensor_id),INDEX company_id(company_id)) CHARACTER SET=utf8", tableName);
            worker.Execute(cmd);
        }

        /// <summary>
        /// Returns null for a null row or on any conversion error, which is logged. A light load
        /// fills only id, name, objectId, fSensorId, eventId and objectName, so companyId stays 0,
        /// visible and useInReport stay true, and elements stays empty. A full load reads those
        /// columns and the elements, but not objectName.
        /// </summary>
        public static FCompositSensor Parse(FMWork worker, DataRow row, bool lightLoad)
        {
            if (row == null) return null;
            try
            {
                FCompositSensor r = new FCompositSensor();
                r.id = Convert.ToUInt64(row["id"]);
                r.name = row["name"].ToString();
                r.objectId = Convert.ToUInt64(row["object_id"]);
                r.fSensorId = Convert.ToUInt64(row["fsensor_id"]);
                r.eventId = Convert.ToUInt64(row["event_id"]);
                if (lightLoad)
                {
                    r.objectName = Web.WebStatic.getObjectName(worker, r.objectId);
                    return r;
                }
                r.companyId = Convert.ToUInt64(row["company_id"]);
                r.visible = Convert.ToBoolean(row["vis"]);
                r.useInReport = Convert.ToBoolean(row["use_report"]);
                r.elements = FCompositElement.LoadBySensorId(worker, r.id);
                return r;
            }
            catch (Exception e)
            {
                worker.AddError("Parse FCompositSensor", e);
                return null;
            }
        }

        /// <summary>
        /// Wraps a value in single quotes after doubling backslashes and single quotes; null
        /// becomes two quotes. For example, O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return "'" + (value ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'";
        }

        private NORTALIN.Base.FObject GetFObject(FMWork worker,string lang)
        {
            return GetFObject(worker, lang, objectId);
        }

        /// <summary>
        /// Returns null when no f_objects row matches the id; otherwise builds the object and sets
        /// its web language so its sensor manager can be used.
        /// </summary>
        private static NORTALIN.Base.FObject GetFObject(FMWork worker, string lang, ulong oid)
        {
            var rowFObj = worker.SelectRow("f_objects", "object_id=" + oid, "");
            if (rowFObj == null)
            {
                return null;
            }
            var obj = new NORTALIN.Base.FObject(worker, rowFObj);
            obj.SetWorkWeb(lang, "");
            return obj;
        }

        /// <summary>
        /// Creates (update false) or changes (update true) the virtual sensor of type composit on
        /// the owning object. It passes the object's input sensors and the type's default
        /// parameters, with report_vis set to "true" or "false" from useInReport. Returns false
        /// with extension set to the manager's message on any reply other than success.
        /// </summary>
        private bool WorkVirtualFSensor(FMWork worker, out string extension, string lang, bool update, ulong idUser)
        {
            var ok = false;
            extension = "";
            NORTALIN.Base.FObject obj = GetFObject(worker, lang);
            if (obj == null)
            {
                extension = "ErrorObjectNotExisits";
                return ok;
            }
            uint compositTypeId = Fsensor.GetSensorTypeIdBySysName(worker, "composit");

            // Input sensors and parameters are fetched fresh on each call, so the virtual sensor
            // always gets the object's current input list.
            var SensorsIN = obj.sensorManager.getINSensors(0, compositTypeId);
            var paramList = BaseManager.getSensorsParams(worker, compositTypeId, 0);

            foreach (var param in paramList)
            {
                if (param.sys_name == "report_vis")
                    param.value = this.useInReport.ToString().ToLower();
            }

            if (!update)
            {
                string qqq = obj.sensorManager.CreateSensor(idUser, compositTypeId, SensorsIN, paramList, name, visible, lang);
                // A success reply on create has the form "Ok - id:" followed by the number;
                // stripping the prefix leaves the id. For example, "Ok - id:42" gives fSensorId
                // 42.
                if (!qqq.StartsWith("Ok - id:"))
                {
                    extension = qqq;
                    return ok;
                }
                else
                {
                    fSensorId = Convert.ToUInt64(qqq.Replace("Ok - id:", ""));
                    ok = true;
                }
            }
            else {
                string qqq = obj.sensorManager.ChangeSensor(idUser, fSensorId, SensorsIN, paramList, name, visible);
                // Unlike creation, a change succeeds only on the exact reply "Ok".
                if (qqq != "Ok")
                {
                    extension = qqq;
                    return ok;
                }
                else
                {
                    ok = true;
                }
            }
                return ok;
        }


        /// <summary>
        /// Order matters: the virtual sensor must exist before the event rule can attach to it, and
        /// the main row must be inserted before SaveElements, because SaveElements writes this.id
        /// into each element row. Returns false with extension "ErrorSensorExists" when another row
        /// on the same object has this name.
        /// </summary>
        public bool Save(FMWork worker, out string extension, string lang, ulong idUser)
        {
            extension = "";
            try
            {
                var res = worker.SelectField(tableName, "id", string.Format("name={0} and object_id={1}", SqlQuote(name), objectId));
                if (!string.IsNullOrEmpty(res))
                {
                    extension = "ErrorSensorExists";
                    return false;
                }
                //надо добавить параметр в ФСенсоры и запомнить ID датчика
                bool ok = WorkVirtualFSensor(worker, out extension, lang, false, idUser);
                //save failed
                if (fSensorId == 0) return false;

                //add event rule
                if (eventId != 0)
                {
                    // The event rule uses Limit 1 with ratio Equal, so the event is tied to the
                    // composite value being exactly 1, which is what CountFormulaValue yields for
                    // a true formula.
                    fmEventSensor ev = new fmEventSensor();
                    ev.Limit = 1;
                    ev.Ratio = fmEventRatio.Equal;
                    ev.Event = fmEvent.Load(worker, eventId);
                    ev.Save(worker, fSensorId);
                }

                // Unlike the element rows, the name goes through InsertAndLastId as a plain value,
                // not through SqlQuote.
                this.id = worker.InsertAndLastId(tableName, new List<string> { "name", "event_id", "object_id", "company_id", "fsensor_id", "vis", "use_report" }, new List<string> { name, eventId.ToString(), objectId.ToString()
                , companyId.ToString(), fSensorId.ToString(),visible?"1":"0",useInReport?"1":"0"});
                if (SaveElements(worker))
                {
                    // After elements are saved, the object's sensor levels are rebuilt in the
                    // database so that this virtual sensor's place in the calculation order is
                    // stored.
                    var obj = GetFObject(worker, lang, objectId);
                    //перезагрузка данных о расположении датчиков                
                    if (obj != null) obj.sensorManager.FillSensorsLevelsInDB();
                    BaseManager.UserActionLog(worker, idUser, 26, "", "composit_sensor_id=" + this.id);
                    return true;
                }
                else
                {
                    extension = "ErrorSave";
                    // If the elements cannot be written, the whole composite sensor is removed
                    // again: the virtual sensor, any element rows and the main row.
                    Delete(worker, lang, idUser);
                    return false;
                }
            }
            catch (Exception e)
            {
                worker.AddError("Save CompositSensor", e);
                extension = "ErrorSave";
            }
            return false;
        }

        /// <summary>
        /// Compares against the stored version. If the object changed, the old virtual sensor is
        /// deleted from the old object and a new one is created on the new object, with an event
        /// rule whenever eventId is non-zero. If the object stayed the same, the existing virtual
        /// sensor is reused and changed, and event rules are rebuilt only when eventId differs from
        /// the stored one.
        /// </summary>
        public bool Update(FMWork worker, out string extension, string lang, ulong idUser)
        {
            extension = "";
            try
            {
                // The id<>{2} condition excludes this row itself, so keeping the same name does
                // not count as a duplicate.
                var res = worker.SelectField(tableName, "id", string.Format("name={0} and object_id={1} and id<>{2}", SqlQuote(name), objectId, id));
                if (!string.IsNullOrEmpty(res))
                {
                    extension = "ErrorSensorExists";
                    return false;
                }

                // A light load is enough here, because only objectId, fSensorId and eventId of the
                // old version are compared.
                var old = LoadById(worker, id, true);
                NORTALIN.Base.FObject oldFObj = null;
                // Despite its name, this flag is true when the object is unchanged and is passed
                // to WorkVirtualFSensor as its update argument; false makes that call create a new
                // virtual sensor.
                bool oldEventChanged = true;
                if (old.objectId != this.objectId)
                {
                    oldFObj = GetFObject(worker, lang, old.objectId);
                    oldFObj.sensorManager.DeleteSensor(idUser, old.fSensorId); //удаляем старый сенсор
                    oldEventChanged = false;
                }
                else
                    this.fSensorId = old.fSensorId;

                // When the virtual sensor is recreated, no old event rules remain on it, so a
                // non-zero eventId alone requires a new rule.
                var newEventIsNeed = !oldEventChanged && this.eventId != 0;
                if (((this.eventId != old.eventId)) && oldEventChanged)
                {
                    //remove if exists
                    if (old.eventId != 0)
                    {
                        // All event-sensor links on the old virtual sensor are removed, not only
                        // the one for old.eventId.
                        List<fmEventSensor> evS = fmEventSensor.getEventsSensorsParsedBySensorId(worker, old.fSensorId);
                        foreach (var item in evS)
                            item.Delete(worker);
                    }
                    //add if need
                    if (this.eventId != 0)
                        newEventIsNeed = true;
                }
                bool ok = WorkVirtualFSensor(worker, out extension, lang, oldEventChanged, idUser);
                if (!ok) return false;

                // company_id is not in this column list, so an update never changes the company of
                // the row.
                worker.UpdateWhere(tableName, new List<string> { "name", "event_id", "object_id", "fsensor_id", "vis", "use_report" }, new List<string> { name, eventId.ToString(), objectId.ToString(), fSensorId.ToString(), visible ? "1" : "0", useInReport ? "1" : "0" }, "id=" + id);
                if (SaveElements(worker))
                {
                    // The event rule is added only after the row and elements are written, so it
                    // attaches to the final fSensorId.
                    if (newEventIsNeed)
                    {
                        fmEventSensor ev = new fmEventSensor();
                        ev.Limit = 1;
                        ev.Ratio = fmEventRatio.Equal;
                        ev.Event = fmEvent.Load(worker, eventId);
                        ev.Save(worker, fSensorId);
                    }
                    BaseManager.UserActionLog(worker, idUser, 28, "", "composit_sensor_id=" + this.id);
                    return true;
                }
                else
                {
                    extension = "ErrorSave";
                    return false;
                }
            }
            catch (Exception e)
            {
                worker.AddError("Update CompositSensor", e);
                extension = "ErrorSave";
            }
            return false;
        }

        /// <summary>
        /// Requires objectId to name an existing object, because the virtual sensor is deleted
        /// through that object's sensor manager. The element rows are removed before the main row,
        /// and the delete is logged under the given user.
        /// </summary>
        public bool Delete(FMWork worker, string lang, ulong idUser)
        {
            try
            {
                var obj = GetFObject(worker, lang);
                obj.sensorManager.DeleteSensor(0, fSensorId); //удаляем сенсор
                worker.Delete(FCompositElement.tableName, "composit_id=" + id);
                worker.Delete(tableName, "id=" + id);

                BaseManager.UserActionLog(worker, idUser, 27, "", "composit_sensor_id=" + this.id);
                return true;
            }
            catch (Exception e)
            {
                worker.AddError("Delete CompositSensor", e);
            }
            return false;
        }

        /// <summary>
        /// Loads only the light fields, which are enough for the instance Delete, and returns false
        /// when no row has this id.
        /// </summary>
        public static bool Delete(FMWork worker, ulong Id, string lang, ulong idUser)
        {
            try
            {
                var cSens = LoadById(worker, Id, true);
                if (cSens == null) return false;
                return cSens.Delete(worker, lang, idUser);
            }
            catch (Exception e)
            {
                worker.AddError("Delete CompositSensor", e);
            }
            return false;
        }

        /// <summary>
        /// Removes only the element rows and main rows for the object; virtual sensors are not
        /// touched and no user action is logged. An object with no composite sensors returns true
        /// without deleting anything.
        /// </summary>
        public static bool DeleteByObjectId(FMWork worker, ulong objectId)
        {
            try
            {
                var ids = worker.SelectList(tableName, "id", "object_id=" + objectId, false);
                if (ids == null || ids.Count == 0) return true;
                // The ids are joined into an IN list, for example ids 3 and 7 give composit_id
                // in(3,7).
                worker.Delete(FCompositElement.tableName, "composit_id in(" + string.Join(",", ids) + ")");
                worker.Delete(tableName, "object_id=" + objectId);
                return true;
            }
            catch (Exception e)
            {
                worker.AddError("Delete CompositSensor", e);
            }
            return false;
        }


        /// <summary>
        /// Replaces the stored elements in full: it deletes all element rows for this id, then
        /// inserts one row per element, with num counting from 0 in list order. An empty list
        /// leaves no element rows. Any exception is logged and gives false, and Save treats false
        /// by deleting the whole composite sensor.
        /// </summary>
        private bool SaveElements(FMWork worker)
        {
            try
            {
                //удаление
                worker.Delete(FCompositElement.tableName, "composit_id=" + id);
                var num = 0;
                foreach (var el in elements)
                {
                    worker.Insert(FCompositElement.tableName, new List<string> {"composit_id","pid","sid", "zone_id","control_zone_id", "operation", "val", "num", "element_type" }, new List<string> {id.ToString(),el.pid.ToString(),el.sid.ToString(), el.zoneId.ToString(), el.controlZoneId.ToString(), ((int)el.actionType).ToString(), el.value, num.ToString(), ((int)el.elType).ToString() });
                    num++;
                }
                return true;
            }
            catch (Exception e)
            {
                worker.AddError("SaveElements CompositSensor", e);
            }
            return false;
        }

        #endregion

        
        /// <summary>
        /// Joins the non-empty string forms of the elements with single spaces and trims the ends,
        /// producing the expression that CountFormulaValue evaluates.
        /// </summary>
        public string GetFormulaString()
        {
            var res = "";
            foreach(var item in elements)
            {
                var itemStr = item.GetStringValue();
                if (!string.IsNullOrEmpty(itemStr)) res += " " + itemStr;
            }
            return res.Trim();
        }

        public double CountFormulaValue()
        {
            return CountFormulaValue(GetFormulaString());
        }

        /// <summary>
        /// Evaluates the formula with DataTable.Compute and maps the result to 1 or 0 only when it
        /// parses as a boolean; numeric results, an empty formula and evaluation errors all give 0.
        /// For example, "1 = 1 AND 2 &gt; 1" gives 1, while "2 + 3" gives 0.
        /// </summary>
        public double CountFormulaValue(string formula)
        {
            double res = 0;
            if (string.IsNullOrEmpty(formula)) return res;
            try
            {
                DataTable table = new DataTable();
                var q = table.Compute(formula, null);
                if(q!=null)
                {
                    bool osBool = false;
                    if (Boolean.TryParse(q.ToString(), out osBool))
                        res = osBool ? 1 : 0;

                }
                
            }
            catch (Exception)
            {
                
            }
            return res;
        }

        /// <summary>
        /// Rows that fail to parse are skipped, and the result is sorted by name; on a query error,
        /// the rows parsed so far are still returned.
        /// </summary>
        public static List<FCompositSensor> LoadAll(FMWork worker)
        {
            var list = new List<FCompositSensor>();
            try
            {
                var data = worker.SelectTable(tableName, false);
                if (data == null)
                    return list;
                foreach (DataRow dr in data.Rows)
                {
                    var item = Parse(worker, dr, false);
                    if (item != null)
                        list.Add(item);
                }
            }
            catch (Exception e)
            {
                worker.AddError("LoadAll FCompositSensor", e);
            }
            return list.OrderBy(x => x.name).ToList();
        }

        /// <summary>
        /// Same as LoadAll but limited to one company; lightLoad is passed through to Parse.
        /// </summary>
        public static List<FCompositSensor> LoadByCompanyId(FMWork worker,ulong companyId, bool lightLoad)
        {
            var list = new List<FCompositSensor>();
            try
            {
                var data = worker.SelectTable(tableName, "company_id=" + companyId, false);
                if (data == null)
                    return list;
                foreach (DataRow dr in data.Rows)
                {
                    var item = Parse(worker, dr, lightLoad);
                    if (item != null)
                        list.Add(item);
                }
            }
            catch (Exception e)
            {
                worker.AddError("LoadByCompanyId FCompositSensor", e);
            }
            return list.OrderBy(x => x.name).ToList();
        }

        /// <summary>
        /// Returns the first row that parses, or null. A null table or zero rows is also written to
        /// the debug log with the requested id.
        /// </summary>
        public static FCompositSensor LoadById(FMWork worker, ulong Id, bool lightLoad)
        {
            FCompositSensor res = null;
            try
            {
                var data = worker.SelectTable(tableName, "id=" + Id, false);
                if (data == null)
                {
                    worker.AddDebug("null table in FCompositSensor.LoadById", Id.ToString());
                    return res;
                }
                if (data.Rows.Count == 0)
                    worker.AddDebug("0 rows table in FCompositSensor.LoadById", Id.ToString());
                foreach (DataRow dr in data.Rows)
                {
                    var item = Parse(worker, dr, lightLoad);
                    if (item != null)
                        return item;
                }
            }
            catch (Exception e)
            {
                worker.AddError("LoadById FCompositSensor", e);
            }
            return res;
        }

        /// <summary>
        /// Finds the composite sensor that owns a given virtual sensor id; returns null when none
        /// parses.
        /// </summary>
        public static FCompositSensor LoadByFSensorId(FMWork worker, ulong sid, bool lightLoad)
        {
            try
            {
                var data = worker.SelectTable(tableName, "fsensor_id=" + sid, false);
                if (data == null)
                {
                    return null;
                }
                foreach (DataRow dr in data.Rows)
                {
                    var item = Parse(worker, dr, lightLoad);
                    if (item != null)
                        return item;
                }
            }
            catch (Exception e)
            {
                worker.AddError("LoadById FCompositSensor", e);
            }
            return null;
        }

        #region GET VALUES

        /// <summary>
        /// Calc values by time
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public bool CalcNewData(DateTime time)
        {
            // Returns false for an empty or null element list. Null elements are skipped, and the
            // loop stops at the first element that returns false, so later elements are not
            // calculated for this time.
            bool res = true;
            if (elements == null || elements.Count == 0)
                return false;
            foreach (var element in elements)
            {
                if (element == null) continue;
                res &= element.CalcNewData(time);
                if (!res)
                {
                    break;
                }
            }
            return res;
        }
        
        /// <summary>
        /// Collects one graph per element and skips elements that return null. objectId,
        /// compositId, fSensorId and compositValues of the result are left at their defaults here.
        /// </summary>
        public FCompositSensorsGraphData GetGraph(FMWork worker, DateTime from, DateTime to, double timeZone)
        {
            FCompositSensorsGraphData data = new FCompositSensorsGraphData();

            foreach (var element in elements)
            {
                var gr = element.GetGraph(worker, from, to, timeZone);
                if (gr == null) continue;
                data.sensorsValues.Add(gr);
            }
            return data;
        }

        public void NullOutData(DateTime From, DateTime To)
        {
            foreach (var el in elements)
            {
                el.NullOutData(From, To);
            }
        }

        #endregion

        #region INPUT SENSORS

        /// <summary>
        /// Gives a level one above the highest level of any attached input or GPS sensor, so the
        /// composite is placed after its inputs. For example, inputs at levels 0 and 2 give 3.
        /// Elements without an attached sensor are ignored, and no elements gives 1.
        /// </summary>
        public int GetSensorOrderLevel()
        {
            int res = 0;
            foreach (var el in elements)
            {
                if (el.elType == FCompositElementType.Sensor)
                {
                    if (el.InSens == null) continue;
                    res = Math.Max(el.InSens.SensorOrderLevel, res);
                }
                if (el.elType == FCompositElementType.Zone || el.elType == FCompositElementType.ControlZone)
                {
                    if (el.gpsSens == null) continue;
                    res = Math.Max(el.gpsSens.SensorOrderLevel, res);
                }
            }
            return res + 1;
        }

        /// <summary>
        /// Attaches the runtime objects that each element needs from the object's sensors. Sensor
        /// elements are matched on both sid and pid. Zone and control zone elements share one GPS
        /// sensor, looked up once per call, and get lat and lon sensors only if they have none yet.
        /// Each missing piece is logged and appended to loadingError without stopping the loop.
        /// </summary>
        public void InitInputSensors(FMWork worker, List<Fsensor> allSensors)
        {
            NORTALIN.Sensors.Fsensor gpsSens = null;
            foreach (var el in elements)
            {

                if (el.elType == FCompositElementType.Sensor)
                {
                    var inSens = allSensors.FirstOrDefault(x => x.Sensor_id == el.sid && x.protocol_sensor_id == el.pid);
                    if (inSens != null)
                    {
                        el.InSens = inSens;
                    }
                    else
                    {
                        worker.Add("f_sensor_composit Missing InSensor", "sensor_id=" + id, "in sensor: " + el.sensorId);
                        loadingError += " Missing InSensor: " + el.sensorId;
                    }
                }
                if (el.elType == FCompositElementType.Zone)
                {
                    if (gpsSens == null) gpsSens = allSensors.FirstOrDefault(x => x.sensor_sys_name_simple == "gps");
                    el.gpsSens = gpsSens;
                    if (el.latSens == null) el.latSens = allSensors.FirstOrDefault(x => x.sensor_sys_name_simple == "lat");
                    if (el.lonSens == null) el.lonSens = allSensors.FirstOrDefault(x => x.sensor_sys_name_simple == "lon");
                    // A zone with geo_id 0 or no points counts as missing and is set to null,
                    // which makes GetSensorData return NaN.
                    el.zone = new fmGeoZone(worker, el.zoneId, true);
                    if (el.zone.geo_id == 0 || el.zone.points.Count == 0)
                    {
                        el.zone = null;
                        worker.Add("f_sensor_composit Missing zone", "sensor_id=" + id, "zone: " + el.zoneId);
                        loadingError += " Missing zone: " + el.zoneId;
                    }
                    if (el.latSens == null)
                    {
                        worker.Add("f_sensor_composit Missing latSens", "sensor_id=" + id, "zone: " + el.zoneId);
                        loadingError += " Missing latSens";
                    }
                    if (el.lonSens == null)
                    {
                        worker.Add("f_sensor_composit Missing lonSens", "sensor_id=" + id, "zone: " + el.zoneId);
                        loadingError += " Missing lonSens";
                    }
                }
                if (el.elType == FCompositElementType.ControlZone)
                {
                    if (gpsSens == null) gpsSens = allSensors.FirstOrDefault(x => x.sensor_sys_name_simple == "gps");
                    el.gpsSens = gpsSens;
                    if (el.latSens == null) el.latSens = allSensors.FirstOrDefault(x => x.sensor_sys_name_simple == "lat");
                    if (el.lonSens == null) el.lonSens = allSensors.FirstOrDefault(x => x.sensor_sys_name_simple == "lon");
                    // A control zone counts as missing when it does not load or has no zones with
                    // data after LoadZonesWithData.
                    el.controlZone = fmGeoZoneControl.Load(worker, el.controlZoneId);
                    if (el.controlZone != null) el.controlZone.LoadZonesWithData(worker);
                    if (el.controlZone == null || el.controlZone.GeoZonesWithData.Count == 0)
                    {
                        el.controlZone = null;
                        worker.Add("f_sensor_composit Missing control zone", "sensor_id=" + id, "control_zone_id: " + el.controlZoneId);
                        loadingError += " Missing control zone: " + el.controlZoneId;
                    }
                }
            }
        }

        /// <summary>
        /// Returns NaN as soon as any element lacks its attached sensor, zone or control zone, or
        /// any required reading in the row is NaN. Otherwise it stores 1 or 0 for zone membership
        /// or control zone alarm, stores the raw reading for sensor elements, and evaluates the
        /// formula. The GPS reading is only checked for NaN; membership uses lat and lon alone.
        /// </summary>
        public double GetSensorData(DataRow dr)
        {
            double res = double.NaN;
            foreach (var el in elements)
            {
                if (el.elType == FCompositElementType.Sensor)
                {
                    if (el.InSens == null) return res;
                    var currentInSensorVal = el.InSens.GetSensorData(dr);
                    if (double.IsNaN(currentInSensorVal)) return res;
                    el.currentSensorValue = currentInSensorVal;
                }
                if (el.elType == FCompositElementType.Zone)
                {
                    if (el.zone == null) return res;
                    if (el.gpsSens == null || el.latSens == null || el.lonSens == null) return res;
                    var gpsVal = el.gpsSens.GetSensorData(dr);
                    if (double.IsNaN(gpsVal)) return res;
                    var latVal = el.latSens.GetSensorData(dr);
                    if (double.IsNaN(latVal)) return res;
                    var lonVal = el.lonSens.GetSensorData(dr);
                    if (double.IsNaN(lonVal)) return res;
                    el.currentSensorValue = el.zone.pointIntoZone(latVal, lonVal) ? 1 : 0;
                }
                if (el.elType == FCompositElementType.ControlZone)
                {
                    if (el.controlZone == null) return res;
                    if (el.gpsSens == null || el.latSens == null || el.lonSens == null) return res;
                    var gpsVal = el.gpsSens.GetSensorData(dr);
                    if (double.IsNaN(gpsVal)) return res;
                    var latVal = el.latSens.GetSensorData(dr);
                    if (double.IsNaN(latVal)) return res;
                    var lonVal = el.lonSens.GetSensorData(dr);
                    if (double.IsNaN(lonVal)) return res;
                    el.currentSensorValue = el.controlZone.IsAlarm(latVal, lonVal, el.controlZone.GeoZonesWithData) ? 1 : 0;
                }
            }
            res = CountFormulaValue();
            return res;
        }

        #endregion

        /// <summary>
        /// Copy form for another object. Sensors are initialized
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="lang"></param>
        /// <param name="oid"></param>
        /// <returns></returns>
        public FCompositSensor GetCopy(FMWork worker, string lang, ulong oid)
        {
            var nObj = GetFObject(worker, lang, oid);
            if (nObj == null)
                return null;
            var oldObj = GetFObject(worker, lang);
            if (oldObj == null)
                return null;
            FCompositSensor gold = new FCompositSensor();
            gold.companyId = this.companyId;
            gold.eventId = this.eventId;
            gold.name = this.name;
            gold.objectId = oid;
            gold.useInReport = this.useInReport;
            gold.visible = this.visible;
            var newSensors = nObj.sensorManager.getSensors("", false);
            var oldSensors = oldObj.sensorManager.getSensors("", false);
            foreach (var el in elements)
                gold.elements.Add(el.GetCopy(oldSensors, newSensors));
            return gold;
        }

        /// <summary>
        /// Lists the distinct row columns needed by GetSensorData, in first-seen order. Sensor
        /// elements add their input column; zone elements add the GPS output name plus lat1, lon1,
        /// speed1 and sat1 once each. lon1 is added together with lat1, guarded only by the lat1
        /// check.
        /// </summary>
        public List<string> GetElementsDBColumnNames()
        {
            var res = new List<string>();
            foreach (var el in elements)
            {
                if (el.elType == FCompositElementType.Sensor)
                {
                    if (el.InSens == null) continue;
                    var q = el.InSens.getDBcolName();
                    if (!string.IsNullOrEmpty(q) && !res.Contains(q))
                        res.Add(q);
                }
                if (el.elType == FCompositElementType.ControlZone || el.elType == FCompositElementType.Zone)
                {
                    if (el.gpsSens == null) continue;
                    var qq = el.gpsSens.OutSensorName;
                    if (!string.IsNullOrEmpty(qq) && !res.Contains(qq))
                        res.Add(qq);
                    if (!res.Contains("lat1"))
                    {
                        res.Add("lat1");
                        res.Add("lon1");
                    }
                    if (!res.Contains("speed1"))
                        res.Add("speed1");
                    if (!res.Contains("sat1"))
                        res.Add("sat1");
                }
            }
            return res;
        }

        #region GEO ZONE REMOVE CONTROL

        /// <summary>
        /// Lists each composite sensor with an element on the given geo-zone, one translated
        /// "Object: ..., Sensor: ..." line per match joined with &lt;br&gt;; returns an empty
        /// string when there is none.
        /// </summary>
        public static string GetCompositSensorsNamesForGeoZone(FMWork worker, ulong geoZoneId, string lang)
        {
            var result = "";
            var list = worker.SelectTable(new List<string> { tableName, FCompositElement.tableName, "f_objects" }, new List<string> { $"{tableName}.name",  "f_objects.object_name" }, $"{FCompositElement.tableName}.zone_id={geoZoneId} and {FCompositElement.tableName}.composit_id={tableName}.id and {tableName}.object_id=f_objects.object_id", false);
            if (list == null || list.Rows.Count == 0) return result;
            var arr = new List<string>();
            foreach (DataRow row in list.Rows)
            {
                arr.Add($"{Web.WebStatic.lang.translate("Object", lang)}: {row["object_name"]}, {Web.WebStatic.lang.translate("Sensor", lang)}: {row["name"]}");
            }
            result = string.Join("<br>", arr);
            return result;
        }

        /// <summary>
        /// Same as the geo-zone lookup, but matches elements on control_zone_id.
        /// </summary>
        public static string GetCompositSensorsNamesForGeoZoneControl(FMWork worker, ulong geoZoneControlId, string lang)
        {
            var result = "";
            var list = worker.SelectTable(new List<string> { tableName, FCompositElement.tableName, "f_objects" }, new List<string> { $"{tableName}.name", "f_objects.object_name" }, $"{FCompositElement.tableName}.control_zone_id={geoZoneControlId} and {FCompositElement.tableName}.composit_id={tableName}.id and {tableName}.object_id=f_objects.object_id", false);
            if (list == null || list.Rows.Count == 0) return result;
            var arr = new List<string>();
            foreach (DataRow row in list.Rows)
            {
                arr.Add($"{Web.WebStatic.lang.translate("Object", lang)}: {row["object_name"]}, {Web.WebStatic.lang.translate("Sensor", lang)}: {row["name"]}");
            }
            result = string.Join("<br>", arr);
            return result;
        }

        #endregion
    }

    /// <summary>
    /// A single time and value pair; hasValue defaults to true.
    /// </summary>
    public class FCompositSensorsGraphPoint
    {
        public DateTime time;
        public double val;
        public bool hasValue = true;
    }

    /// <summary>
    /// Graph data of one element, kept both as an ordered point list and as a Hashtable.
    /// </summary>
    public class FCompositElementGraphData
    {
        public FCompositElement element = null;
        public List<FCompositSensorsGraphPoint> points = new List<FCompositSensorsGraphPoint>();
        public Hashtable pointsHash = new Hashtable();
    }

    public class FCompositSensorsGraphData
    {
        public ulong objectId;
        public ulong compositId;
        public ulong fSensorId;

        /// <summary>
        /// Copies objectId, fSensorId and every composite point's time and value into an API result
        /// marked "Ok"; compositId and hasValue are not carried over.
        /// </summary>
        public ApiParamValues convertToApiClass()
        {
            var res = new ApiParamValues();
            res.oid = objectId;
            res.result = "Ok";
            res.sid = fSensorId;
            foreach(var val in compositValues)
            {
                res.vals.Add(new ValuePoint() { time = val.time, val=val.val});
            }            
            return res;
        }

        /// <summary>
        /// One entry per element that returned a graph in GetGraph.
        /// </summary>
        public List<FCompositElementGraphData> sensorsValues = new List<FCompositElementGraphData>();

        /// <summary>
        /// Points of the combined composite series that convertToApiClass exports.
        /// </summary>
        public List<FCompositSensorsGraphPoint> compositValues = new List<FCompositSensorsGraphPoint>();

    }
}
