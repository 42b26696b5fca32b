/*
 * Builds and holds a list of FObject instances read from the f_objects table in one of three ways:
 * by group filter, as all rows with object-level properties preloaded, or as a given set of object
 * ids followed at once by web setup. After construction, SetWorkWeb, SetWorkML3 or SetWorkReports
 * build each object's working state for a particular consumer, and getObject finds an object by id
 * or by IMEI plus protocol. Every database call goes through the FMWork worker, which is taken
 * from the BaseManager when one is given. The constructors, ListObj and SetWorkWeb catch
 * exceptions and log them through worker.AddError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using NORTALIN.Base;
using NORTALIN.Event;

namespace NORTALIN
{
    /// <summary>
    /// Класс, служащий для создания объектов FObject на основе данных из 
    /// таблицы f_objects
    /// </summary>
    public class ObjectsManager
    {
        /// <summary>
        /// Each constructor fills this list, and both getObject overloads scan it from the start.
        /// </summary>
        public List<FObject> Objs = new List<FObject>();
        private FMWork worker;
        private BaseManager BM;
        uint gps_sensor_type_id = 0; //Тип спеец.датчика
        ulong Id_user = 0;

        /// <summary>
        /// Создание объектов из групп, конструктор из ListObjectsForml.fillGroupsTree
        /// </summary>
        /// <param name="_BM"></param>
        public ObjectsManager(BaseManager _BM, List<Fgroup> groups)
        {
            try
            {
                // Without a BaseManager a new FMWork is created, so the queries and error logging
                // below always have a worker.
                if (_BM == null)
                    worker = new FMWork();
                else
                    worker = _BM.Worker;

                BM = _BM;
                if (BM != null) Id_user = BM.Id_User;
                //Загружаем объекты
                Objs = ListObj(groups);
            }
            catch (Exception ex) { worker.AddError("ObjectManager error", ex); }
        }

        /// <summary>
        /// Конструктор используемый для подгрузки всех основных данных самого сервера :)
        /// в том числи для загрузки для мобильного приложения
        /// </summary>
        public ObjectsManager(BaseManager _BM)
        {
            if (_BM == null)
                worker = new FMWork();
            else
                worker = _BM.Worker;
            BM = _BM;
            // The manager registers itself on the BaseManager before anything is loaded, so the
            // registration holds even if loading fails.
            if (BM != null) BM.Objects_manager = this;


            DateTime dt = DateTime.Now;
            try
            {
                //Создание объектов из ... всех...
                DataTable dtObjects = worker.SelectTable("f_objects", false, "");

                // Only object-level properties (sensor_id=0) and property types owned by obj or
                // rep are read, and the same three tables are passed to every FObject built below.
                DataTable dtProperties = worker.SelectTable("f_properties", "sensor_id=0", false, "");
                DataTable dtProp_Types = worker.SelectTable("f_properties_types", "own=obj or own=rep", false, "");
                // Joins f_properties_depend to f_properties_types, matching the dependency key to
                // the type's sys_name.
                DataTable dt_f_properties_depend = worker.SelectTable(
                     new List<string>() { "f_properties_depend", "f_properties_types" },
                    string.Format("f_properties_depend.key=f_properties_types.sys_name"),
                    false, "");

                // A null table leaves Objs empty rather than throwing.
                if (dtObjects != null)
                {
                    foreach (DataRow drObject in dtObjects.Rows)
                    {
                        Objs.Add(new FObject(worker, drObject, dtProperties, dtProp_Types, dt_f_properties_depend));
                    }
                }


            }
            catch (Exception ex)
            { worker.AddError("ObjectManager load for ML", ex); }
        }

        /// <summary>
        /// Конструктор, используемый по API запросу vehicles для стороннего сервера ПО
        /// </summary>
        public ObjectsManager(FMWork _worker, List<ulong> oids, string lang)
        {
            worker = _worker;
            try
            {
                DataTable dtObjects = null;
                // Up to 100 ids go into the query as an OR filter; for more ids the whole table is
                // read and narrowed in memory. For oids {5, 9} the filter is "object_id=5 or
                // object_id=9".
                if (oids.Count <= 100)
                {
                    string filter = "";
                    foreach (ulong oid in oids)
                    {
                        if (filter == "")
                            filter = "object_id=" + oid.ToString();
                        else
                            filter = filter + " or object_id=" + oid.ToString();
                    }
                    dtObjects = worker.SelectTable("f_objects", filter, false, "");
                }
                else
                {
                    dtObjects = worker.SelectTable("f_objects", false, "");
                }
                if (dtObjects != null)
                {
                    foreach (DataRow drObject in dtObjects.Rows)
                    {
                        ulong oid = ulong.Parse(drObject["object_id"].ToString());
                        // This check is what narrows the full-table branch to the requested ids;
                        // in the filtered branch it only confirms rows the query already selected.
                        if (oids.Contains(oid))
                            Objs.Add(new FObject(worker, drObject));
                    }

				}

				DateTime dt1 = DateTime.Now;
				// Web entities are built straight away, so objects from this constructor are ready
				// for the map once it returns.
				SetWorkWeb(lang);
			}
			catch (Exception ex)
			{
				worker.AddError("ObjectManager load for ML", ex);
			}
        }


        /// <summary>
        /// Получаем лист объектов
        /// </summary>
        public List<FObject> ListObj(List<Fgroup> groups)
        {
            try
            {
                // A local list that hides the Objs field is built and returned; the caller decides
                // where to keep it.
                List<FObject> Objs = new List<FObject>();
                string groupFilter = string.Empty;
                if (groups != null)
                {
                    // Each group appends "group_id=N or ", and the trailing " or " (4 characters)
                    // is then cut off: groups 3 and 7 give "group_id=3 or group_id=7".
                    for (int gi = 0; gi < groups.Count; gi++)
                        groupFilter += "group_id=" + groups[gi].group_id + " or ";
                }
                if (groupFilter.Length > 4)
                    groupFilter = groupFilter.Remove(groupFilter.Length - 4, 4);

                DataTable dtObjects = new DataTable();
                // With null or empty groups the filter stays empty, no query runs, and the new
                // empty DataTable yields an empty list.
                if (groupFilter != string.Empty)
                    dtObjects = worker.SelectTable("f_objects", groupFilter, false, "");
                if (dtObjects != null)
                {
                    foreach (DataRow drObject in dtObjects.Rows)
                    {
                        Objs.Add(new FObject(worker, drObject));
                    }
                }
                return Objs;

            }
            catch (Exception ex)
            {
                worker.AddError("ListObj(groups)", ex);
                // On error null is returned instead of an empty list, so callers must check for
                // null.
                return null;
            }
        }

		/// <summary>
		/// Создание рабочих сущностей для карты объектов
		/// </summary>
		public void SetWorkWeb(string lang)
        {
            DateTime mdt = DateTime.UtcNow;
            try
            {
                // With 50 objects or fewer, each object builds its own web state through
                // FObject.SetWorkWeb. Above 50, every table is read once here, and the same
                // DataTables and event list are passed to each object's sensorManager.LoadForWeb.
                if (Objs.Count <= 50)
                {
                    for (int i = 0; i < Objs.Count; i++)
                    {
                        Objs[i].SetWorkWeb(lang, "");
                    }
                }
                else
                {
                    DataTable dtProtocols, dtProtSens, dtSens, dtSensorsIN, dtProperties, dtProp_Depend, dtSensorTypes, dtSensTypesIn, dtEvents, dtColumns = null;
                    DateTime dt = DateTime.Now;
                    dtProtocols = worker.SelectTable("f_protocols", false, "");
                    dt = DateTime.Now;
                    dtProtSens = worker.SelectTable(new List<string>() { "f_protocols_sensors", "f_sensors_types" },
                       string.Format("f_protocols_sensors.sensor_type_id=f_sensors_types.sensor_type_id"), false, "");
                    dt = DateTime.Now;
                    dtSens = worker.SelectTable(new List<string>() { "f_sensors", "f_sensors_types" },
                                                        string.Format("f_sensors.sensor_type_id=f_sensors_types.sensor_type_id"), false, "");
                    dt = DateTime.Now;
                    dtSensorsIN = worker.SelectTable("f_sensors_in", "sensor_place_index", true, false, "");
                    dt = DateTime.Now;
                    dtProperties = worker.SelectTable("f_properties", false, "");
                    dt = DateTime.Now;
                    dtProp_Depend = worker.SelectTable(new List<string>() { "f_properties_depend", "f_properties_types" },
                                                             string.Format("f_properties_depend.key=f_properties_types.sys_name"), false, "");
                    dt = DateTime.Now;
                    dtSensorTypes = worker.SelectTable("f_sensors_types", false, "");
                    dt = DateTime.Now;
                    dtSensTypesIn = worker.SelectTable("f_sensors_types_in", false, "");
                    dt = DateTime.Now;
                    dtEvents = worker.SelectTable("f_events_sensors", false, "");
                    dt = DateTime.Now;
                    dtColumns = worker.GetTablesAndFieldsInSchema("");
                    dt = DateTime.Now;

                    dt = DateTime.Now;
                    List<fmEvent> events = fmEvent.loadAllEvents(worker);

                    // Adds each object's loadForWebTiming through AppendTimings, so after the loop
                    // it holds the total time of each stage over all objects.
                    LoadForWebTiming worstTiming = new LoadForWebTiming();
                    for (int i = 0; i < Objs.Count; i++)
                    {
                        Objs[i].sensorManager.LoadForWeb(dtProtocols, dtProtSens, dtSens, dtSensorsIN, dtProperties, dtProp_Depend, dtSensorTypes, dtSensTypesIn, dtEvents, dtColumns, lang, events);
                        worstTiming.AppendTimings(Objs[i].sensorManager.loadForWebTiming);
                    }
                    dt = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("SetWorkWeb error", ex);
            }
        }

		/// <summary>
		/// Создание рабочих сущностей с полной загрузкой для ML3
		/// </summary>
		public void SetWorkML3()
        {
            int i = 0;
            // There is no try/catch here, so an exception from one object stops the loop and
            // reaches the caller, leaving later objects unprocessed.
            foreach (FObject Obj in Objs)
            {
                i++;
                // Each object gets a full sensor load and then saveWSS(""), in list order.
                Obj.sensorManager.LoadForML();
                Obj.saveWSS("");
                // After every 1000th object (1000, 2000, …) the running count is written to the
                // log file and a full garbage collection is forced before the next object.
                if (i % 1000 == 0)
                {
                    worker.fmSaveToLogFile(i.ToString());
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }

        /// <summary>
        /// Создаем рабочие сущности для ETS
        /// </summary>
        public void SetWorkReports()
        {
            // Like SetWorkML3 this has no exception handling, so one failing object stops the
            // rest.
            for (int i = 0; i < Objs.Count; i++)
            {
                Objs[i].SetWorkReport();
            }
        }

        public FObject getObject(ulong object_id)
        {
            try
            {
                // Returns the first object with a matching oid, or null if none matches; any
                // exception during the scan is swallowed and also gives null.
                foreach (FObject o in Objs)
                    if (o.oid == object_id) return o;
            }
            catch { }
            return null;
        }

        public FObject getObject(string imei, uint proto)
        {
            try
            {
                // An object matches only when both IMEI and protocol_id agree, so the same IMEI
                // under two protocols names two different objects.
                foreach (FObject o in Objs)
                    if (o.IMEI == imei && o.protocol_id == proto) return o;
            }
            catch { }
            return null;
        }
    }
}
