/*
 * Stores a zone control record (a name, an event, an access type, a company, and lists of object
 * ids and geozone ids) and moves it to and from the database through FMWork. The record lives in
 * f_geozones_control, and its links live in f_geozones_control_obj with one row per object–geozone
 * pair. Load and Parse read a record back, and Insert, Update and Delete write it. Each writing
 * method passes every affected object id to setObjectLastChange and clears matching f_alarms and
 * f_z_i rows through DeleteAllRelations. IsAlarm tests a coordinate against the geozones, which
 * are loaded once into GeoZonesWithData, and getZoneAlarms runs that test over a whole track to
 * build violation periods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace NORTALIN.geoZones
{
    /// <summary>
    /// Зона и объекты на которые она распространяется (если тип - доступ запрещен, то перечисленные объекты должны быть убраны из списка управляемых пользователем)
    /// </summary>
    [Serializable()]
    public class fmGeoZoneControl
    {
        /// <summary>
        /// уникальный ID
        /// </summary>
        private ulong uid    = 0;
        /// <summary>
        /// Stays 0 until Insert or Parse sets it. Update and both Delete methods build their where
        /// clauses from this value.
        /// </summary>
        public ulong Uid
        {
            get { return uid; }
            set { uid = value; }
        }

        /// <summary>
        /// Название зоны
        /// </summary>
        private string name     = String.Empty;
        public string Name 
        {
            get { return name; }
            set { name = value; }
        }
        /// <summary>
        /// событие для зоны
        /// </summary>
        private NORTALIN.Event.fmEvent evnt = new NORTALIN.Event.fmEvent();
        public NORTALIN.Event.fmEvent Evnt 
        { 
            get { return evnt; }
            set{evnt = value;}
        }
        
        /// <summary>
        /// тип зоны (доступ: разрешенный | запрещенный)
        /// </summary>
        private fmGeoZoneType     type;
        public fmGeoZoneType Type 
        { 
            get { return type; } 
            set{ type = value;} 
        }

        /// <summary>
        /// Принадлежность объектам конкретной компании
        /// </summary>
        private ulong company_id = 0;
        /// <summary>
        /// Insert and Parse set company_id, but Update never writes it, so a changed value is not
        /// saved after the first insert.
        /// </summary>
        public ulong Сompany_id
        {
            get { return company_id; }
            set { company_id = value; }
        }

        /// <summary>
        /// Объекты
        /// </summary>
        private List<ulong> objects = new List<ulong>();
        /// <summary>
        /// The setter replaces the list reference. The constructor instead copies items into its
        /// own list.
        /// </summary>
        public List<ulong> Objects 
        {
            get { return objects; }
            set { objects = value; }
        }

        /// <summary>
        /// Объекты
        /// </summary>
        private List<ulong> geoZones = new List<ulong>();
        public List<ulong> GeoZones
        {
            get { return geoZones; }
            set { geoZones = value; }
        }

        /// <summary>
        /// Объекты
        /// </summary>
        internal List<fmGeoZone> GeoZonesWithData = null;

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public fmGeoZoneControl()
        {

        }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public fmGeoZoneControl(string _name, ulong _evnt_id, fmGeoZoneType _type, ulong _company_id, List<ulong> _objects, List<ulong> _geoZones)
        {
            // Only Event_id is set on the default fmEvent. The event's other fields keep their
            // defaults until Parse loads the full event.
            name = _name;
            evnt.Event_id = _evnt_id;
            type = _type;
            company_id = _company_id;
            // Items from the given lists are copied one by one, so later changes to the caller's
            // lists do not reach this record. A null list leaves the matching list empty.
            if (_objects != null)
            {
                for (int i = 0; i < _objects.Count; i++)
                    Objects.Add(_objects[i]);
            }
            if (_geoZones != null)
            {
                for (int i = 0; i < _geoZones.Count; i++)
                    GeoZones.Add(_geoZones[i]);
            }
        }

        /// <summary>
        /// Сохраняет зону в БД
        /// </summary>
        /// <param name="worker">ссылка на уже созданый в приложении класс FMWork</param>
        /// <returns></returns>
        public ulong Insert(FMWork worker)
        {
            try
            {
                // InsertAndLastId returns the new row id, which is stored in uid before the link
                // rows are written so that they reference it. The enum type is written as its
                // integer value.
                uid = worker.InsertAndLastId("f_geozones_control", new List<string>() { "name", "event_id", "type", "company_id" },
                                                                   new List<string>() { name, evnt.Event_id.ToString(), ((int)type).ToString(), company_id.ToString() });
                // One link row is written per object–geozone pair: 2 objects and 3 geozones give 6
                // rows. If GeoZones is empty, no link rows are written, and a later Parse returns
                // an empty object list.
                for (int i = 0; i < objects.Count; i++)
                {
                    for(int j = 0; j < GeoZones.Count; j++)
                        worker.Insert("f_geozones_control_obj", new List<string>() { "geozones_control_id", "geo_id", "object_id" }, new List<string>() { uid.ToString(), GeoZones[j].ToString(), objects[i].ToString() });
                    NORTALIN.Web.WebStatic.setObjectLastChange(worker, objects[i]);
                }

                return uid;
            }
            catch (Exception ex)
            {
                // The exception is logged through worker, and 0 is returned in place of an id.
                worker.AddError("Save() in fmGeoZoneControl.cs", ex);
                return 0;
            }
        }

        /// <summary>
        /// Удаляет зону из БД
        /// </summary>
        /// <returns></returns>
        public int Delete(FMWork worker)
        {
            try
            {
                fmGeoZoneControl loaded = new fmGeoZoneControl();
                // With an empty in-memory object list, the stored record is loaded so that the
                // objects linked in the database are still marked as changed.
                if (objects.Count == 0)
                {
                    loaded = Load(worker, uid);
                    objects = loaded.objects;
                }
                for (int i = 0; i < objects.Count; i++)
                    NORTALIN.Web.WebStatic.setObjectLastChange(worker, objects[i]);

                // Object ids are read before the link rows are deleted, because they cannot be
                // read afterwards.
                List<string> deletedObjects = worker.SelectList("f_geozones_control_obj", "object_id", "geozones_control_id=" + uid, true);

                // Link rows are removed before the control row itself. The count returned is the
                // one from the control-row delete.
                worker.Delete("f_geozones_control_obj", "geozones_control_id=" + uid);
                int y = worker.Delete("f_geozones_control", "geozones_control_id=" + uid);

                // all is true, so every zone alarm and f_z_i row for this control id is removed,
                // whatever the object list holds.
                DeleteAllRelations(worker, deletedObjects, new List<string>(), uid, true);

                return y;
            }
            catch (Exception ex)
            {
                worker.AddError("Delete() in fmGeoZoneControl.cs", ex);
                return -1;
            }
        }

        /// <summary>
        /// Runs the same sequence as the instance Delete, but it always loads the record by id and
        /// passes the same transId to every worker call. It returns the deleted row count, or -1
        /// after logging an error.
        /// </summary>
        public static int Delete(FMWork worker, ulong geozone_control_id, string transId = "")
        {
            try
            {
                fmGeoZoneControl loaded = Load(worker, geozone_control_id);
                for (int i = 0; i < loaded.objects.Count; i++)
                    NORTALIN.Web.WebStatic.setObjectLastChange(worker, loaded.objects[i], transId);

                List<string> objects = worker.SelectList("f_geozones_control_obj", "object_id", "geozones_control_id=" + geozone_control_id, true, transId);

                worker.Delete("f_geozones_control_obj", "geozones_control_id=" + geozone_control_id, transId);
                int y = worker.Delete("f_geozones_control", "geozones_control_id=" + geozone_control_id, transId);

                DeleteAllRelations(worker, objects, new List<string>(), geozone_control_id, true, transId);

                return y;
            }
            catch (Exception ex)
            {
                worker.AddError("Delete() in fmGeoZoneControl.cs", ex);
                return -1;
            }
        }

        /// <summary>
        /// Принимает строку из таблицы БД и парсит ее
        /// </summary>
        /// <param name="row">строка из таблицы базы данных</param>
        /// <returns></returns>
        public static fmGeoZoneControl Parse(FMWork worker, DataRow row)
        {
            // A missing row yields null rather than an exception.
            if (row == null)
                return null;

            try
            {
                fmGeoZoneControl zone = new fmGeoZoneControl();
                zone.uid = Convert.ToUInt64(row["geozones_control_id"]);
                zone.name = row["name"].ToString();
                // The event is fetched with a separate query by its id, not read from this row.
                zone.evnt = NORTALIN.Event.fmEvent.Load(worker, Convert.ToUInt64(row["event_id"]));
                zone.type = (fmGeoZoneType)Convert.ToInt32(row["type"]);
                zone.company_id = Convert.ToUInt64(row["company_id"]);
                // Each link row holds one object–geozone pair, so object ids and geo ids are read
                // from the link table with two separate column queries.
                List<string> objects = worker.SelectList("f_geozones_control_obj", "object_id", "geozones_control_id=" + zone.uid, true);
                for (int i = 0; i < objects.Count; i++)
                    zone.objects.Add(Convert.ToUInt64(objects[i]));
                objects = worker.SelectList("f_geozones_control_obj", "geo_id", "geozones_control_id=" + zone.uid, true);
                for (int i = 0; i < objects.Count; i++)
                    zone.geoZones.Add(Convert.ToUInt64(objects[i]));
               
                return zone;
            }
            catch (Exception ex)
            {
                // Any conversion or query failure is logged, and null is returned instead of a
                // partly filled object.
                worker.AddError("Parse() in fmGeoZoneControl.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Обновляет зону в БД
        /// Старые объекты чистяться всегда!
        /// </summary>
        /// <returns></returns>
        public int Update(FMWork worker)
        {
            try
            {
                // Only name, event_id and type are updated. A negative result returns at once,
                // before the link rows are touched.
                int x = worker.UpdateWhere("f_geozones_control",
                                           new List<string>() { "name", "event_id", "type" },
                                           new List<string>() { name,
                                                                evnt.Event_id.ToString(),
                                                                ((int)type).ToString() },
                                           "geozones_control_id=" + uid);
                if (x < 0)
                    return x;

                // The object ids stored before the update are kept so that objects dropped from
                // the record can be marked changed and their alarms cleared.
                List<string> beforeObjects = worker.SelectList("f_geozones_control_obj", "object_id", "geozones_control_id=" + uid, true);
                List<string> beforeGeoZones = worker.SelectList("f_geozones_control_obj", "geo_id", "geozones_control_id=" + uid, true);
                List<ulong> removeController = new List<ulong>();
                for (int i = 0; i < beforeObjects.Count; i++)
                    removeController.Add(Convert.ToUInt64(beforeObjects[i]));
                // Every link row is deleted and then rebuilt from the current objects × GeoZones,
                // the same pairing that Insert uses.
                worker.Delete("f_geozones_control_obj", "geozones_control_id=" + uid);
                for (int i = 0; i < objects.Count; i++)
                {
                    for (int j = 0; j < GeoZones.Count; j++)
                        worker.Insert("f_geozones_control_obj", new List<string>() { "geozones_control_id", "geo_id", "object_id" }, new List<string>() { uid.ToString(), GeoZones[j].ToString(), objects[i].ToString() });
                }

                

                // Both the old and the new objects are marked changed, so an object removed from
                // the record also sees the change. An object in both lists is marked twice.
                for (int i = 0; i < removeController.Count; i++)
                    NORTALIN.Web.WebStatic.setObjectLastChange(worker, removeController[i]);

                for (int i = 0; i < objects.Count; i++)
                    NORTALIN.Web.WebStatic.setObjectLastChange(worker, objects[i]);

                // The link table is read again after the rebuild. DeleteAllRelations with all
                // false then clears alarms only for objects that disappeared. For example, before
                // {5,7} and after {7} clears the rows for object 5.
                List<string> afterObjects = worker.SelectList("f_geozones_control_obj", "object_id", "geozones_control_id=" + uid, true);

                DeleteAllRelations(worker, beforeObjects, afterObjects, uid);

                return x;
            }
            catch (Exception ex)
            {
                worker.AddError("Update() in fmGeoZoneControl.cs", ex);
                return -1;
            }
        }

        /// <summary>
        /// Определяет нарушение зоны по координатам переданным в параметрах
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="lat"></param>
        /// <param name="lon"></param>
        /// <param name="geozones"></param>
        /// <returns></returns>
        public bool IsAlarm(FMWork worker, double lat, double lon, List<fmGeoZone> geozones)
        {
            // worker is not used here. The call goes straight to the overload without it.
            return IsAlarm(lat, lon, geozones);
        }

        /// <summary>
        /// Определяет нарушение зоны по координатам переданным в параметрах
        /// </summary>
        /// <param name="lat"></param>
        /// <param name="lon"></param>
        /// <param name="geozones"></param>
        /// <returns></returns>
        public bool IsAlarm(double lat, double lon, List<fmGeoZone> geozones)
        {
            // For Safeguard, a point inside any zone means no alarm, and an alarm is raised only
            // when the point is outside all of them. For other types, the first zone containing
            // the point raises the alarm. Example: a Safeguard record with zones A and B and a
            // point in B returns false.
            for (int i = 0; i < geozones.Count; i++)
            {
                bool res = geozones[i].pointIntoZone(lat, lon);
                if (type == fmGeoZoneType.Safeguard)
                {
                    if (res == true)
                        return false;
                }
                else
                {
                    if (res == true)
                        return true;
                }
            }
            // This is reached when no zone contained the point. With an empty zone list, Safeguard
            // therefore returns true and other types return false.
            if (type == fmGeoZoneType.Safeguard)
                return true;
            return false;
        }

        public bool IsAlarm(FMWork worker, double lat, double lon)
        {
            // The geozone data is loaded on the first call and reused on later calls.
            LoadZonesWithData(worker);
            return IsAlarm(worker, lat, lon, GeoZonesWithData);
        }

        internal void LoadZonesWithData(FMWork worker)
        {
            // Loading happens only while the cache is null, so later edits to GeoZones are not
            // seen until GeoZonesWithData is reset to null.
            if (GeoZonesWithData == null)
            {
                GeoZonesWithData = new List<fmGeoZone>();
                for (int i = 0; i < GeoZones.Count; i++)
                {
                    // A geozone is built from the database for each id. Any geozone whose geo_id
                    // is still 0 after construction is left out of the cache.
                    fmGeoZone gz = new fmGeoZone(worker, GeoZones[i], true);
                    if (gz.geo_id != 0)
                        GeoZonesWithData.Add(gz);
                }
            }
        }

        /// <summary>
        /// Linear search by geo_id. Returns null when no geozone matches.
        /// </summary>
        private fmGeoZone getGeoZone(List<fmGeoZone> allGeozones, ulong geozone_id)
        {
            for (int i = 0; i < allGeozones.Count; i++)
                if (allGeozones[i].geo_id == geozone_id)
                    return allGeozones[i];
            return null;
        }

        /// <summary>
        /// Читает данные о зоне из БД
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="uid">уникальный номер записи</param>
        /// <returns></returns>
        public static fmGeoZoneControl Load(FMWork worker, ulong uid)
        {
            // The record is read with a where clause on uid, and the row is handed to Parse, which
            // returns null for a null row.
            return Parse(worker, worker.SelectRow("f_geozones_control", "geozones_control_id=" + uid, ""));
        }

        /// <summary>
        /// Сравнение для сортировки два одинаковых комплексов зон
        /// </summary>
        /// <param name="control"> второй комплекс зон</param>
        /// <param name="value"></param>
        /// <returns></returns>
        public int CompareTo(fmGeoZoneControl control, string value)
        {
            fmGeoZoneControl first = null;
            fmGeoZoneControl second = null;
            // value has the form "key direction", for example "name ascending". Any direction word
            // other than "ascending" reverses the order. A value without a space throws
            // IndexOutOfRangeException here.
            if (value.Split(' ')[1].ToLower() == "ascending")
            {
                first = this;
                second = control;
            }
            else
            {
                first = control;
                second = this;
            }
            if (value.Split(' ')[0].ToLower() == "uid")
                return first.Uid.CompareTo(second.Uid);
            else if (value.Split(' ')[0].ToLower() == "name")
                return first.Name.CompareTo(second.Name);
            else if (value.Split(' ')[0].ToLower() == "type")
                return first.Type.CompareTo(second.Type);
            else if (value.Split(' ')[0].ToLower() == "event")
            {
                // For the event key, the order is reset to this then control, and the direction is
                // passed on to fmEvent.CompareTo as "Name <direction>", which then decides the
                // order.
                first = this;
                second = control;
                return first.Evnt.CompareTo(second.Evnt, "Name " + value.Split(' ')[1].ToLower());
            }
            else
                throw new System.ArgumentException("Key is not found");
        }

        /// <summary>
        /// Sorts by company name, looked up in the given list. The only key accepted is "company",
        /// and the direction rules are the same as in the other CompareTo.
        /// </summary>
        public int CompareTo(List<FMUsers.fmCompanyClass> company, fmGeoZoneControl control, string value)
        {
            fmGeoZoneControl first = null;
            fmGeoZoneControl second = null;
            if (value.Split(' ')[1].ToLower() == "ascending")
            {
                first = this;
                second = control;
            }
            else
            {
                first = control;
                second = this;
            }
            // An unknown company gives a null name, and string.Compare sorts null before any
            // string.
            if (value.Split(' ')[0].ToLower() == "company")
                return string.Compare(getCompany(company, first.company_id)?.Name, getCompany(company, second.company_id)?.Name);
            else
                throw new System.ArgumentException("Key is not found");
        }

        private FMUsers.fmCompanyClass getCompany(List<FMUsers.fmCompanyClass> company, ulong company_id)
        {
            try
            {
                // Linear search by Uid. The catch returns null when the lookup throws, for example
                // on a null list.
                for (int i = 0; i < company.Count; i++)
                    if (company[i].Uid == company_id)
                        return company[i];
                return null;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Удаляет комлекс зон из БД по ID объекта.
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="object_id"></param>
        public static int DeleteByObjectId(FMWork worker, ulong object_id, string transId = "")
        {
            // Reads the control ids of the whole link table, not only those of this object, so
            // that controls left with no links can be found after the delete.
            List<string> beforeControls = worker.SelectList("f_geozones_control_obj", "geozones_control_id", true, transId);
            // All link rows of this object are deleted. A negative result returns before any
            // cleanup.
            int x = worker.Delete("f_geozones_control_obj", "object_id=" + object_id, transId);
            if (x < 0)
                return x;
            List<string> afterControls = worker.SelectList("f_geozones_control_obj", "geozones_control_id", true, transId);
            // Controls that had links only for this object vanish from the list. For example,
            // before {1,2,3} and after {1,2} gives control 3, which is then fully deleted with its
            // alarms through the static Delete.
            if (beforeControls.Count != afterControls.Count)
            { // Если удалим объект из комплескса зон, и файл опять буде пустой удалить с нашей базы все ненужые привязки.
                // Другими словами чистит от и зон которые не используются.
                List<string> should_be_removed = beforeControls.Except(afterControls).ToList();
                for (int i = 0; i < should_be_removed.Count; i++)
                    Delete(worker, Convert.ToUInt64(should_be_removed[i]), transId);
            }
            // The object is marked changed with the same transId, whether or not any control was
            // removed.
            NORTALIN.Web.WebStatic.setObjectLastChange(worker, object_id, transId);
            return x;
        }

        public static string getControlNameByGeoZoneId(FMWork worker, ulong geo_id)
        {
            // Joins the control and link tables to collect the names of controls that use this
            // geozone.
            List<string> gz = worker.SelectList(
                new List<string>() { "f_geozones_control as c", "f_geozones_control_obj as o" },
                    "c.name",
                    "c.geozones_control_id=o.geozones_control_id and o.geo_id=" + geo_id,
                    true
            );
            string geozones = string.Empty;
            if (gz != null)
            {
                if (gz.Count > 0)
                {
                    for (int i = 0; i < gz.Count; i++)
                        geozones += gz[i] + ", ";
                    // Cuts the trailing ", ", so the names "A" and "B" give "A, B". No match, or a
                    // null list, gives an empty string.
                    geozones = geozones.Remove(geozones.Length - 2);
                }
            }

            return geozones;
        }

        public string getFields()
        {
            // Builds a one-line summary of the fields, including the counts of objects and
            // geozones.
            return "Uid=" + uid + ", name=" + name + ", evnt.name=" + evnt.Name + ", type=" + type + ", company_id=" + company_id + ", objects.Count=" + objects.Count + ", geozones.Count=" + geoZones.Count;
        }

        /// <summary>
        /// Получить нарушения геозон для переданного трека
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="ar"> Трек, который надо проверить на нарушения геозон </param>
        /// <returns></returns>
        public List<ReportsManager.PeriodsWithDist> getZoneAlarms(FMWork worker, NORTALIN.Web.ApiTrack ar)
        {
            // An empty list is returned for a null track or null coordinates.
            List<ReportsManager.PeriodsWithDist> allAlarms = new List<ReportsManager.PeriodsWithDist>();
            if ((ar == null) || (ar.coords == null))
                return allAlarms;
            try
            {
                ReportsManager.PeriodsWithDist alarm = null;
                bool res = false;
                // Walks the points in order, opening a period at the first alarming point and
                // closing it at the next point without an alarm.
                for (int j = 0; j < ar.coords.Count; j++)
                {
                    NORTALIN.Web.TrackPoint tp = ar.coords[j];
                    // The first call loads GeoZonesWithData, and all later points reuse it.
                    res = IsAlarm(worker, tp.lat, tp.lon);
                    if (res == true)
                    {// нарушение зоны геозоны зарегистрировано
                        if (alarm == null)
                        {// новое нарушение зоны фиксируем
                            alarm = new ReportsManager.PeriodsWithDist();
                            // Only the start time is set when a period opens, so the opening
                            // point's dst is not added to the distance.
                            alarm.begin = tp.dt;
                        }
                        else
                        {// летим дальше (здесь фиксированные моменты)
                            // Each later alarming point adds its dst to the period's distance.
                            alarm.dist += tp.dst;
                        }
                    }
                    else
                    { // нарушения геозоны нет
                        if (alarm != null)
                        {// на предыдущем шаге нарушение фиксировали
                            // The end time is the time of the first point without an alarm, not
                            // the time of the last alarming point.
                            alarm.end = ar.coords[j].dt;
                            bool isValidAlarm = true;
                            // Periods shorter than min_duration_seconds are dropped. With a
                            // 60-second minimum, a period from 10:00:00 to 10:00:40 lasts 40 s and
                            // is dropped. A value of 0 or less keeps every period.
                            if (Evnt.min_duration_seconds > 0)
                           {// Проверка должительности события.
                                if ((alarm.end - alarm.begin).TotalSeconds < Evnt.min_duration_seconds)
                                     isValidAlarm = false;
                            }
                            if (isValidAlarm)
                                allAlarms.Add(alarm);
                            alarm = null;
                        }
                    }
                }
                if (alarm != null)
                { //Значит закончился трек геозона нарушена
                    // A period still open at the end of the track ends at the last point's time,
                    // is flagged unEnded, and is added without the minimum-duration check.
                    alarm.end = ar.coords[ar.coords.Count - 1].dt;
                    alarm.unEnded = true;
                    allAlarms.Add(alarm);
                    alarm = null;
                }
            }
            catch
            {
            }
            // Any exception is swallowed, and the periods collected up to that point are returned.
            return allAlarms;
        }

        #region сохранение и удаление связей

        /// <summary>
        /// Partial mode: only relations of objects in beforeObjects but not in afterObjects are
        /// removed.
        /// </summary>
        private static void DeleteAllRelations(FMWork worker, List<string> beforeObjects, List<string> afterObjects, ulong control_id, string transId = "")
        {
            DeleteAllRelations(worker, beforeObjects, afterObjects, control_id, false, transId);
        }
        private static void DeleteAllRelations(FMWork worker, List<string> beforeObjects, List<string> afterObjects, ulong control_id, bool all, string transId = "")
        {
            try
            {
                // In partial mode, the zone-type alarms and f_z_i rows are cleared for each
                // removed object under this control id.
                if (!all)
                {
                    var c = beforeObjects.Except(afterObjects);
                    foreach (string cc in c)
                    {
                        worker.Delete("f_alarms", String.Format("o_id={0} and s_id={1} and atype={2}", cc, control_id, (int)NORTALIN.Alarms.fmAlarmTypeEnum.zone),transId);
                        worker.Delete("f_z_i", String.Format("oid={0} and zid={1}",cc ,control_id),transId);
                    }
                }
                else
                {
                    // In full mode, the object lists are ignored, and every zone alarm and f_z_i
                    // row for the control id is removed.
                    worker.Delete("f_alarms", String.Format("s_id={0} and atype={1}", control_id, (int)NORTALIN.Alarms.fmAlarmTypeEnum.zone), transId);
                    worker.Delete("f_z_i", String.Format("zid={0}", control_id), transId);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown, so the calling Update or Delete still
                // returns its own result.
                worker.AddError("DeleteAllRelations() in fmGeoZoneControl.cs", ex);
            }
        }

        #endregion


        /// <summary>
        /// Loads each id in the given order and skips ids for which Load returns null, so the
        /// result may be shorter than uids.
        /// </summary>
        public static List<fmGeoZoneControl> loadList(FMWork worker, List<ulong> uids)
        {
            List<fmGeoZoneControl> list = new List<fmGeoZoneControl>();
            foreach (ulong uid in uids)
            {
                fmGeoZoneControl geoZoneControl = Load(worker, uid);
                if (geoZoneControl != null)
                    list.Add(geoZoneControl);
            }

            return list;
        }
    }
}
