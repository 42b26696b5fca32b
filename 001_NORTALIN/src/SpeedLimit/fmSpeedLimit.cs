/*
 * Models a speed limit rule and stores it through the FMWork worker. The rule is a main
 * f_speed_limit row plus link rows in f_speed_limit_obj (controlled objects) and f_speed_limit_geo
 * (geozones). Insert, Update and both Delete methods rewrite those rows and mark affected objects
 * through WebStatic.setObjectLastChange. When objects lose the link, they call DeleteAllRelations
 * to drop dependent sensor-event, alarm and f_z_i rows. Load fetches a row and Parse rebuilds the
 * instance with its link lists, while IsAlarm checks one position and speed and getAlarmsPeriods
 * applies it along a track. Failures are logged with worker.AddError and reported through sentinel
 * returns instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using NORTALIN.Web;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Collections;
using NORTALIN.Event;
using NORTALIN.Sensors;
using NORTALIN.geoZones;
using static NORTALIN.FMUsers;

namespace NORTALIN.SpeedLimit
{
    /// <summary>
    /// Each instance owns its own objects and geoZones lists and a private zone cache used by
    /// IsAlarm, none of which is shared with other instances.
    /// </summary>
    [Serializable()]
    // Ограничение скорости
    public class fmSpeedLimit
    {
        // uid записи
        private ulong uid = 0;
        public ulong Uid
        {
            set { uid = value; }
            get { return uid; }
        }

// Название ограничения
        private string name;
        public string Name
        {
            set { name = value; }
            get { return name; }
        }
        //Максимальная скорость
        private int maxSpeed;
        public int MaxSpeed
        { 
            set { maxSpeed = value; }
            get { return maxSpeed; }
        }
        //Минимальная скорость
        private int minSpeed;
        public int MinSpeed
        {
            set { minSpeed = value; }
            get { return minSpeed; }
        }
        //  в пределах или за пределом зоны контроля
        private uint everywhere = 0;
        /// <summary>
        /// Starts as an empty fmEvent so the creating constructor can assign Event_id directly;
        /// Parse replaces it with the event loaded by id.
        /// </summary>
        private fmEvent evnt = new fmEvent();
        public fmEvent Evnt
        {
            set { evnt = value; }
            get { return evnt; }
        }
        
        /// <summary>
        /// Used by Parse, which fills the fields directly after construction.
        /// </summary>
        public fmSpeedLimit() { }

        // компания
        private ulong company_id = 0;
        public ulong Сompany_id
        {
            set { company_id = value; }
            get { return company_id; }
        }
        //В каких объектах контролируется скорость
        private List<ulong> objects = new List<ulong>();
        //В каких геозонах контролируется скорость
        private List<ulong> geoZones = new List<ulong>();

        /// <summary>
        /// Zone cache for the IsAlarm overload without a zone list; null means not built yet. It is
        /// filled once on first use and never reset, so edits to GeoZones afterwards are not seen
        /// by that overload on the same instance. It is not stored in the database.
        /// </summary>
        private List<fmGeoZone> GeoZonesWithData = null;

        /// <summary>
        /// Zone mode read by IsAlarm: 1 alarms on any out-of-range speed regardless of zones, 0
        /// alarms only inside one of the zones, 2 alarms only outside all of them, and any other
        /// value gives no alarm. In mode 1 Insert and Update store no geozone links.
        /// </summary>
        public uint Everywhere
        {
            set { everywhere = value; }
            get { return everywhere; }
        }
        public List<ulong> Objects
        {
            set { objects = value; }
            get { return objects; }
        }
        public List<ulong> GeoZones
        {
            set { geoZones = value; }
            get { return geoZones; }
        }

        //Create
        public fmSpeedLimit(string _name, int _maxSpeed, ulong _evnt_id, ulong _company_id, uint _everywhere, List<ulong> _objects, List<ulong> _geoZones)
        {
            // minSpeed is not a parameter, so it stays 0 unless set through MinSpeed before
            // Insert; uid stays 0 until Insert assigns it.
            this.name = _name;
            this.maxSpeed = _maxSpeed;
            this.evnt.Event_id = _evnt_id;
            this.company_id = _company_id;
            this.everywhere = _everywhere;

            // Items are copied into this instance's own lists, so later changes to the caller's
            // lists do not affect it; a null list leaves the matching list empty.
            if (_objects != null)
                for (int i = 0; i < _objects.Count; i++)
                    this.Objects.Add(_objects[i]);

            if (_geoZones != null)
                for (int i = 0; i < _geoZones.Count; i++)
                    this.GeoZones.Add(_geoZones[i]);
        }
        /// <summary>
        /// Writes the main row first because its generated id from InsertAndLastId is the key of
        /// every link row. Returns that id, or 0 after logging if any step throws; rows written
        /// before the failure are not removed here.
        /// </summary>
        public ulong Insert(FMWork worker)
        {
            try
            {
                uint  _everywhere = everywhere;
                uid = worker.InsertAndLastId("f_speed_limit", new List<string> { "name", "max_speed", "event_id", "company_id", "everywhere", "min_speed" },
                    new List<string> { name, maxSpeed.ToString(), evnt.Event_id.ToString(), company_id.ToString(), _everywhere.ToString(), minSpeed.ToString()}, "");

                // Each linked object is also marked changed through setObjectLastChange.
                for (int i = 0; i < objects.Count; i++)
                {
                    worker.Insert("f_speed_limit_obj", new List<string> { "speed_limit_id", "object_id" },
                    new List<string> { uid.ToString(), objects[i].ToString() }, "");
                    Web.WebStatic.setObjectLastChange(worker, objects[i], "");
                }

                // Geozone links are skipped in mode 1, where IsAlarm never consults zones; the
                // in-memory geoZones list is left as it was.
                if (everywhere != 1)
                    for (int i = 0; i < geoZones.Count; i++)
                        worker.Insert("f_speed_limit_geo", new List<string> { "speed_limit_id", "geo_id" },
                        new List<string> { uid.ToString(), geoZones[i].ToString() }, "");

                return uid;
            }
            catch (Exception ex)
            {
                worker.AddError("Insert() in fmSpeedLimit.cs", ex);
                return 0;
            }
        }
        /// <summary>
        /// Removes this limit by uid: marks its objects changed, captures the linked object ids,
        /// deletes both link tables before the main row, then clears relations of every former
        /// object. Returns the count from deleting the main row, or -1 after logging on an
        /// exception.
        /// </summary>
        public int Delete(FMWork worker)
        {
            try
            {
                fmSpeedLimit temp = new fmSpeedLimit();
                // An instance holding no objects (for example one with only Uid set) loads them
                // from the database so the right objects are still marked; the loaded list
                // replaces this.objects.
                if (objects.Count == 0)
                {
                    temp = Load(worker, this.uid);
                    objects = temp.objects;
                }
                for (int i = 0; i < objects.Count; i++)
                    Web.WebStatic.setObjectLastChange(worker, objects[i], "");

                // Read before the deletes, since afterwards the link rows no longer exist to tell
                // DeleteAllRelations which objects lost this limit.
                List<string> beforeObjects = worker.SelectList("f_speed_limit_obj", "object_id", "speed_limit_id=" + uid, false, "");

                worker.Delete("f_speed_limit_obj", "speed_limit_id=" + uid, "");
                worker.Delete("f_speed_limit_geo", "speed_limit_id=" + uid, "");
                int res = worker.Delete("f_speed_limit", "speed_limit_id=" + uid, "");

                // An empty "after" list makes every former object count as removed.
                DeleteAllRelations(worker, beforeObjects, new List<string>(), uid);

                return res;
            }
            catch (Exception ex)
            {
                worker.AddError("Delete() in fmSpeedLimit.cs", ex);
                return -1;
            }
        }
        /// <summary>
        /// Same sequence as the instance Delete but from an id alone, so the object list always
        /// comes from Load. If Load yields null, reading its objects throws, and the exception is
        /// logged with -1 returned before anything is deleted.
        /// </summary>
        public static int Delete(FMWork worker, ulong speed_limit_id)
        {
            try
            {
                fmSpeedLimit temp = Load(worker, speed_limit_id);
                for (int i = 0; i < temp.objects.Count; i++)
                    Web.WebStatic.setObjectLastChange(worker, temp.objects[i], "");

                List<string> beforeObjects = worker.SelectList("f_speed_limit_obj", "object_id", "speed_limit_id=" + speed_limit_id, false, "");

                worker.Delete("f_speed_limit_obj", "speed_limit_id=" + speed_limit_id, "");
                worker.Delete("f_speed_limit_geo", "speed_limit_id=" + speed_limit_id, "");
                int res = worker.Delete("f_speed_limit", "speed_limit_id=" + speed_limit_id, "");

                DeleteAllRelations(worker, beforeObjects, new List<string>(), speed_limit_id);

                return res;
            }
            catch (Exception ex)
            {
                worker.AddError("Delete() in fmSpeedLimit.cs", ex);
                return -1;
            }
        }
        /// <summary>
        /// Builds an instance from a f_speed_limit row, then queries both link tables by its id, so
        /// each call costs one event load and two list queries. Returns null for a null row, and
        /// after logging when any column conversion or query throws.
        /// </summary>
        public static fmSpeedLimit Parse(FMWork worker, DataRow row)
        {
            if (row == null)
                return null;
            try
            {
                fmSpeedLimit _limit = new fmSpeedLimit();

                _limit.uid = Convert.ToUInt64(row["speed_limit_id"]);

                _limit.name = row["name"].ToString();
                _limit.maxSpeed = Convert.ToInt32(row["max_speed"]);
                _limit.minSpeed = Convert.ToInt32(row["min_speed"]);

                // The event is loaded as a full object, not just its id; getFields reads its Name
                // and the "event" key of CompareTo compares it.
                _limit.evnt = fmEvent.Load(worker, Convert.ToUInt64(row["event_id"]));
                _limit.company_id = Convert.ToUInt64(row["company_id"]);

                uint everywhere_ = Convert.ToUInt32(row["everywhere"]);
                _limit.everywhere = everywhere_;



                List<string> objsId = worker.SelectList("f_speed_limit_obj", "object_id", "speed_limit_id=" + _limit.uid, true, "");
                for (int i = 0; i < objsId.Count; i++)
                    _limit.objects.Add(Convert.ToUInt64(objsId[i]));

                objsId = worker.SelectList("f_speed_limit_geo", "geo_id", "speed_limit_id=" + _limit.uid, true, "");
                for (int i = 0; i < objsId.Count; i++)
                    _limit.geoZones.Add(Convert.ToUInt64(objsId[i]));

                return _limit;
            }
            catch (Exception ex)
            {
                worker.AddError("Parse() in fmSpeedLimit.cs", ex);
                return null;
            }
        }
        /// <summary>
        /// Rewrites the main row and replaces all link rows, returning UpdateWhere's count or -1
        /// after logging. The old object and zone ids decide which objects get marked changed and
        /// which lost their link and need DeleteAllRelations.
        /// </summary>
        public int Update(FMWork worker)
        {
            try
            {
                uint _everywhere = everywhere;

                int upd = worker.UpdateWhere("f_speed_limit",
                    new List<string> { "name", "max_speed", "event_id", "company_id", "everywhere", "min_speed" },
                    new List<string> { name, maxSpeed.ToString(), Evnt.Event_id.ToString(), company_id.ToString(), _everywhere.ToString(), minSpeed.ToString() }, "speed_limit_id=" + uid, "");

                // Must run before the link deletes below, which would otherwise leave these lists
                // empty.
                List<string> beforeObjects = worker.SelectList("f_speed_limit_obj", "object_id", "speed_limit_id=" + uid, false, "");
                List<string> beforeGeoZones = worker.SelectList("f_speed_limit_geo", "geo_id", "speed_limit_id=" + uid, false, "");

                List<ulong> objectBefore = new List<ulong>();
                for (int i = 0; i < beforeObjects.Count; i++)
                    objectBefore.Add(Convert.ToUInt64(beforeObjects[i]));

                worker.Delete("f_speed_limit_obj", "speed_limit_id=" + uid, "");
                worker.Delete("f_speed_limit_geo", "speed_limit_id=" + uid, "");

                List<ulong> geoZonesBefore = new List<ulong>();
                bool WasModifiedZonesList = false;
                // The zone list counts as modified when its size differs or the two-way Except is
                // non-empty. Example: before {5,7}, now {7,9} gives {5} and {9}, so it is
                // modified; Except compares as sets, so order and duplicates are ignored.
                if (beforeGeoZones.Count != this.geoZones.Count) WasModifiedZonesList = true;
                else
                {
                    for (int i = 0; i < beforeGeoZones.Count; i++)
                        geoZonesBefore.Add(Convert.ToUInt64(beforeGeoZones[i]));
                    List<ulong> listRes = new List<ulong>();
                    listRes.AddRange(geoZonesBefore.Except(this.geoZones).ToList());
                    listRes.AddRange(this.geoZones.Except(geoZonesBefore).ToList());

                    if (listRes.Count > 0) WasModifiedZonesList = true;
                }

                // When UpdateWhere reports affected rows, the case is handled like a zone change,
                // so every old and new object gets marked.
                if (upd > 0) WasModifiedZonesList = true;


                for (int i = 0; i < objects.Count; i++)
                    worker.Insert("f_speed_limit_obj", new List<string> { "speed_limit_id", "object_id" },
                        new List<string> { uid.ToString(), objects[i].ToString() }, "");

                if (everywhere != 1)
                    for (int i = 0; i < geoZones.Count; i++)
                        worker.Insert("f_speed_limit_geo", new List<string> { "speed_limit_id", "geo_id" },
                        new List<string> { uid.ToString(), geoZones[i].ToString() }, "");

                // On a change affecting the whole rule, both old and new objects are marked;
                // otherwise only added or removed ones. Example: before {1,2}, now {2,3}, nothing
                // else changed: only 1 and 3 are marked.
                if (WasModifiedZonesList)
                {
                    IEnumerable<ulong> union = objects.Union(objectBefore);
                    foreach (ulong item in union)
                        WebStatic.setObjectLastChange(worker, item, "");
                }
                else
                {
                    List<ulong> _res = new List<ulong>();
                    _res.AddRange(objectBefore.Except(objects).ToList());
                    _res.AddRange(objects.Except(objectBefore).ToList());
                    for (int i = 0; i < _res.Count; i++)
                        WebStatic.setObjectLastChange(worker, _res[i], "");
                }

                // Read back after re-inserting so DeleteAllRelations compares against the stored
                // state; objects linked before but not now have their relations removed.
                List<string> afterObjects = worker.SelectList("f_speed_limit_obj", "object_id", "speed_limit_id=" + uid, true, "");
               
                DeleteAllRelations(worker, beforeObjects, afterObjects, uid);

                return upd;
            }
            catch (Exception ex)
            {
                worker.AddError("Update() in fmSpeedLimit.cs", ex);
                return -1;
            }
        }
        /// <summary>
        /// Speeds inside [minSpeed, maxSpeed], bounds included, never alarm: with min 0 and max 90,
        /// 90 is fine and 91 alarms in mode 1. Otherwise zones are loaded into the cache on first
        /// need, skipping any whose loaded geo_id is 0, and the check goes to the zone-list
        /// overload.
        /// </summary>
        public bool IsAlarm(FMWork worker, double lat, double lon, int speed)
        {
            if ((speed <= maxSpeed) && (speed >= minSpeed))
                return false;

            // Mode 1 returns before the cache is built, so zones are never loaded in that mode.
            if (everywhere == 1) return true;
            if (GeoZonesWithData == null)
            {
                GeoZonesWithData = new List<fmGeoZone>();

                for (int i = 0; i < GeoZones.Count; i++)
                {
                    fmGeoZone item = new fmGeoZone(worker, GeoZones[i], true);
                    if (item.geo_id != 0) GeoZonesWithData.Add(item);
                    
                }
                
                
            }
            return IsAlarm(worker, lat, lon, speed, GeoZonesWithData);
        }

        /// <summary>
        /// Uses the caller's zone list instead of the cache. In mode 0 the first zone containing
        /// the point gives true; in mode 2 it gives false, and true only when no zone contains the
        /// point. An empty list thus yields false in mode 0 and true in mode 2.
        /// </summary>
        public bool IsAlarm(FMWork worker, double lat, double lon, int speed, List<fmGeoZone> zones)
        {
            if ((speed <= maxSpeed) && (speed >= minSpeed))
                return false;

            if (everywhere == 1) return true;

            for (int i = 0; i < zones.Count; i++)
            {
                if (zones[i].pointIntoZone(lat, lon))
                {
                    if (everywhere == 0) return true;
                    if (everywhere == 2) return false;
                }
            }
            if (everywhere == 2) return true;
            return false;
        }

        /// <summary>
        /// Scans track points in order and turns runs of alarmed points into periods named after
        /// this limit. A period starts at the first alarmed point and ends at the time of the next
        /// non-alarmed point; a run still open at the end closes at the last point's time. Example:
        /// alarms at t1 and t2, none at t3 give one period t1–t3. Speed is truncated to int before
        /// the check, and on an exception the periods closed so far are returned after logging.
        /// </summary>
        public List<ReportsManager.Periods> getAlarmsPeriods(FMWork worker, ApiTrack track)
        {
            DateTime lastPassed = DateTime.MinValue;
            List<ReportsManager.Periods> PeriodList = new List<ReportsManager.Periods>();
            try
            {
                ReportsManager.Periods per = null;
                for (int i = 0; i < track.coords.Count; i++)
                {
                    TrackPoint item = track.coords[i];
                    int spd = (int)item.speed;
                    if (IsAlarm(worker, item.lat, item.lon, spd))
                    {
                        if (per == null) // первое вхождение
                        {
                            per = new ReportsManager.Periods();
                            per.begin = item.dt;
                            lastPassed = item.dt;
                            per.name = Name;
                        }
                    }
                    else
                    {
                        if (per != null) //Только что был выход из зоны
                        {
                            per.end = item.dt;
                            PeriodList.Add(per);
                            per = null;
                        }
                    }
                }

                if (per != null) // Остался не закрытый период
                {
                    per.end = track.coords[track.coords.Count - 1].dt;
                    PeriodList.Add(per);
                    per = null;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getAlarmsPeriods in SpeedLimit", ex);
            }
            return PeriodList;
        }

        /// <summary>
        /// Linear search by geo_id, returning the first match or null.
        /// </summary>
        private fmGeoZone getGeoZone(List<fmGeoZone> allGeozones, ulong geozone_id)
        {
            for (int i = 0; i < allGeozones.Count; i++)
                if (allGeozones[i].geo_id == geozone_id)
                    return allGeozones[i];
            return null;
        }

        



        // Загрузка по Идентификатору
        public static fmSpeedLimit Load(FMWork worker, ulong uid)
        {
            // Returns whatever Parse yields, including null for a null row or a failed parse.
            return Parse(worker, worker.SelectRow("f_speed_limit", "speed_limit_id=" + uid, ""));
        }
        /// <summary>
        /// value has the form "&lt;key&gt; &lt;direction&gt;", such as "maxspeed descending", and
        /// must contain a space because the second word is read first. Any direction other than
        /// "ascending" swaps the operands. Example: this.maxSpeed 60, other 90: ascending gives -1,
        /// descending gives 1. Unknown keys throw ArgumentException.
        /// </summary>
        public int CompareTo(fmSpeedLimit speedLim, string value)
        {
            fmSpeedLimit ascLev = null;
            fmSpeedLimit desLev = null;

            if (value.Split(' ')[1].ToLower() == "ascending")
            {
                ascLev = this;
                desLev = speedLim;
            }
            else
            {
                ascLev = speedLim;
                desLev = this;
            }
            if (value.Split(' ')[0].ToLower() == "uid") return ascLev.Uid.CompareTo(desLev.Uid);
            else if (value.Split(' ')[0].ToLower() == "name") return ascLev.Name.CompareTo(desLev.Name);
            else if (value.Split(' ')[0].ToLower() == "maxspeed") return ascLev.maxSpeed.CompareTo(desLev.maxSpeed);
            else if (value.Split(' ')[0].ToLower() == "minspeed") return ascLev.minSpeed.CompareTo(desLev.minSpeed);
            else if (value.Split(' ')[0].ToLower() == "everywhere") return ascLev.everywhere.CompareTo(desLev.everywhere);

            else if (value.Split(' ')[0].ToLower() == "event")
            {
                // For events the operands are reset to this and speedLim, and the direction word
                // is passed on inside the key string "Name <direction>" instead of by swapping.
                ascLev = this;
                desLev = speedLim;
                return ascLev.Evnt.CompareTo(desLev.Evnt, "Name " + value.Split(' ')[1].ToLower());
            }
            
            else
                throw new ArgumentException("Key is not found");
        }
        /// <summary>
        /// Orders by company name looked up in the given list, with the same key and direction
        /// format. An id missing from the list gives a null name, which string.Compare places
        /// before any non-null name.
        /// </summary>
        public int CompareTo(List<fmCompanyClass> company, fmSpeedLimit speedLim, string value)
        {
            fmSpeedLimit ascLev = null;
            fmSpeedLimit desLev = null;

            if (value.Split(' ')[1].ToLower() == "ascending")
            {
                ascLev = this;
                desLev = speedLim;
            }
            else
            {
                ascLev = speedLim;
                desLev = this;
            }
            if (value.Split(' ')[0].ToLower() == "company")
                return string.Compare(getCompany(company, ascLev.company_id)?.Name, getCompany(company, desLev.company_id)?.Name);
            else
                throw new ArgumentException("Key is not found");
        }
        /// <summary>
        /// Any exception, such as from a null list, yields null like a missing id.
        /// </summary>
        private fmCompanyClass getCompany(List<fmCompanyClass> company, ulong company_id)
        {
            try
            {
                for (int i = 0; i < company.Count; i++)
                    if (company[i].Uid == company_id)
                        return company[i];
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Joins the names of all limits linked to the zone with ", ", so "City" and "Night" give
        /// "City, Night". Returns an empty string when the list is null or empty; Remove drops the
        /// trailing separator.
        /// </summary>
        public static string getSpeedNameByGeoZoneId(FMWork worker, ulong geo_id)
        {
            List<string> list = worker.SelectList(new List<string> {"f_speed_limit as s", "f_speed_limit_geo as g" }, "s.name",
                "s.speed_limit_id=g.speed_limit_id and g.geo_id=" + geo_id, true, "");

            string result = string.Empty;

            if (list != null)
                if (list.Count > 0)
                {
                    for (int i = 0; i < list.Count; i++)
                        result = result + list[i] + ", ";
                    result = result.Remove(result.Length - 2);
                }

            return result;

        }

        /// <summary>
        /// Removes only this object's link rows from every limit; the limits and their zone links
        /// stay. The object is marked changed whenever Delete returns a non-negative count,
        /// including 0.
        /// </summary>
        public static int DeleteByObjectId(FMWork worker, ulong object_id, string transId = "")
        {
            int res = worker.Delete("f_speed_limit_obj", "object_id=" + object_id, transId);

            if (res > -1) Web.WebStatic.setObjectLastChange(worker, object_id, transId);

            return res;
        }

        /// <summary>
        /// evnt must not be null here, since its Name is read.
        /// </summary>
        public string getFields()
        {
            return "uid=" + uid + ", name=" + name + ", maxSpeed=" +
                maxSpeed + ", minSpeed=" + minSpeed + ", evnt.name" +
                evnt.Name + ", company_id=" + company_id + ", everywhere=" + everywhere +
                ", objects.Count=" + objects.Count + ", geozones.Count=" + geoZones.Count;
        }

        /// <summary>
        /// Takes objects in beforeObjects but not in afterObjects and removes what depended on
        /// them: every f_events_sensors row for their sensors, speed_zone alarms for this limit,
        /// and f_z_i rows. Errors are logged and swallowed, so callers still return their own
        /// result.
        /// </summary>
        private static void DeleteAllRelations(FMWork worker, List<string> beforeObjects, List<string> afterObjects, ulong control_id)
        {
            try
            {
                //Исключение не действующих объектов из объектов контроля-  для всех объектов где ИЗМЕНИЛИСЬ объекты контроля
                IEnumerable<string> _res = beforeObjects.Except(afterObjects);

                //Все датчики из которых исключили объекты
                List<string> sensorss = new List<string>();
                foreach (string item in _res)
                    sensorss.AddRange(worker.SelectList("f_sensors", "sensor_id", "object_id=" + item, true, ""));

                //Формирование where и удаление из f_events_sensors
                string where = string.Empty;
                // Sensor ids are deleted in batches of at most 100 OR-ed conditions; LimitCycle
                // counts full batches and CountCycle is the batch end. Example with 250 ids: 0–99,
                // 100–199, then 200–249 once fewer than 100 remain. With exactly 200, two full
                // batches end the loop, and with none it never runs.
                int LimitCycle = 0;
                int CountCycle = 0;
                while (CountCycle < sensorss.Count)
                {
                    int begin = 0;
                    if ((sensorss.Count - LimitCycle * 100) < 100)
                    {
                        CountCycle = sensorss.Count;
                        begin = LimitCycle * 100;
                    }
                    else
                    {
                        begin = LimitCycle * 100;
                        LimitCycle++;
                        CountCycle = LimitCycle * 100;
                    }
                    where = string.Empty;
                    for (int j = begin; j < CountCycle; j++)
                        where += "sensor_id=" + sensorss[j] + " or ";
                    // Strips the trailing " or ", which is four characters.
                    if (where.Length > 0)
                        where = where.Remove(where.Length - 4);
                    worker.Delete("f_events_sensors", where, "");
                }

                //В f_alarms
                foreach (string item in _res)
                {
                    // The atype condition limits removal to speed-zone alarms, so other alarm
                    // types for the same object and id stay.
                    worker.Delete("f_alarms", string.Format("o_id={0} and s_id={1} and atype={2}", item, control_id, (int)NORTALIN.Alarms.fmAlarmTypeEnum.speed_zone), "");
                    worker.Delete("f_z_i", string.Format("oid={0} and zid={1}", item, control_id), "");
                }
            }
            catch (Exception ex)
            {
                worker.AddError("DeleteAllRelations() in fmGeoZoneControl.cs", ex);
            }
        }


    }
}
