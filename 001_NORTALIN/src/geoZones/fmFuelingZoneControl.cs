/*
 * Holds one control rule: a name, an event, a control type, two flags named for fuelings and
 * drains, the controlled objects and the geozones the rule depends on. The rule is kept in two
 * tables. f_fuelings_control gets one row, and f_fuelings_control_obj gets one link row for each
 * pair of object and geozone, or one row with geo_id 0 per object when there are no geozones.
 * Insert and Update write both tables, Parse and Load rebuild the lists from the link rows, and
 * Delete removes the links, the rule and its alarms. IsAlarm checks a position against the rule's
 * zone condition and loads the geozone shapes lazily, once per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Event;
using System.Data;
using NORTALIN.Alarms;

namespace NORTALIN.geoZones
{
    [Serializable]
    public class fmFuelingZoneControl
    {        
        /// <summary>
        /// Key fuelings_control_id; it stays 0 until Insert or Parse sets it. The link rows,
        /// Update, Delete and updateLastWorkTime all rely on it.
        /// </summary>
        private ulong uid = 0;
        public ulong Uid
        {
            get { return uid; }
            set { uid = value; }
        }

        private string name = string.Empty;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// A fresh fmEvent whose Event_id alone is set by the constructor. Parse replaces it with
        /// the event returned by fmEvent.Load.
        /// </summary>
        private fmEvent evnt = new fmEvent();
        public fmEvent Evnt
        {
            get { return evnt; }
            set { evnt = value; }
        }

        private ulong company_id = 0;
        public ulong Сompany_id
        {
            get { return company_id; }
            set { company_id = value; }
        }

        /// <summary>
        /// Ids of the controlled objects; loadAll skips any rule whose list is empty after parsing.
        /// </summary>
        private List<ulong> objects = new List<ulong>();
        public List<ulong> Objects
        {
            get { return objects; }
            set { objects = value; }
        }


    	/// <summary>
    	/// Geozone ids. After Parse it never holds 0, because 0 in the link table means "no
    	/// geozone".
    	/// </summary>
    	private List<ulong> geoZones = new List<ulong>();
        public List<ulong> GeoZones
        {
            get { return this.geoZones; }
            set { this.geoZones = value; }
        }

        // Load these when IsAlarm executes
        // It's a way to prevent from unnecessary oftenly DB calls - we execute GeoZone-related code only when we need IsAlarm
        private List<fmGeoZone> GeoZonesWithData = null;

        /// <summary>
        /// Default is always, for which IsAlarm returns true without looking at any geozone.
        /// </summary>
        public fmFuelingZoneType controlType = fmFuelingZoneType.always;

        public bool controlFuelings = true;

        public bool controlDrains = true;

        /// <summary>
        /// MinValue stays when the column is NULL, because Parse ignores that conversion error.
        /// Insert and updateLastWorkTime write this field, Update does not.
        /// </summary>
        public DateTime lastWork = DateTime.MinValue;

        #region Конструкторы

        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public fmFuelingZoneControl()
        {
            
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="_name">Название объекта контроля</param>
        /// <param name="_evnt_id">id события, формирующего сообщение на email</param>
        /// <param name="_type">Тип контроля</param>
        /// <param name="_company_id">id компании-создателя объекта</param>
        /// <param name="_objects">Список объектов контроля</param>
        /// <param name="_geoZones">Список id геозон для условия контроля</param>
        public fmFuelingZoneControl(string _name, ulong _evnt_id, fmFuelingZoneType _type, ulong _company_id, List<ulong> _objects, List<ulong> _geoZones)
        {
            // The ids are copied element by element rather than keeping the caller's lists, so
            // later changes to those lists don't reach the rule. A null list leaves the empty
            // default.
            name = _name;
            evnt.Event_id = _evnt_id;
            controlType = _type;
            company_id = _company_id;
            if (_objects != null)
            {
                for (int i = 0; i < _objects.Count; ++i) Objects.Add(_objects[i]);
            }
            if (_geoZones != null)
            {
                for (int i = 0; i < _geoZones.Count; ++i) GeoZones.Add(_geoZones[i]);
            }
        }
        #endregion

        public static string table_name = "f_fuelings_control";
        /// <summary>
        /// The type column holds the integer value of fmFuelingZoneType. The two tinyint flags hold
        /// the "1" or "0" that Insert and Update write.
        /// </summary>
        public static string create_table = "create table if not exists " + table_name +
                "(fuelings_control_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                "name VARCHAR(100) NOT NULL," +
                "type TINYINT(1) NOT NULL," +
                "event_id BIGINT(20) UNSIGNED NOT NULL," +
                "company_id BIGINT(20) UNSIGNED NOT NULL," +
                "cntrl_fuelings tinyint not null default 1,"+
                "cntrl_drains tinyint not null default 1,"+
                " last_work datetime,"+
                " PRIMARY KEY (fuelings_control_id)," +
                "INDEX event_id(event_id)," +
                "INDEX company_id(company_id)" +
                ") CHARACTER SET=utf8";

        public static string obj_table_name = "f_fuelings_control_obj";
        /// <summary>
        /// One row per object and geozone pair of a rule. geo_id 0 marks an object linked without
        /// any geozone.
        /// </summary>
        public static string create_obj_table = "create table if not exists " + obj_table_name +
                "(geozones_control_obj_id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT," +
                "fuelings_control_id BIGINT(20) UNSIGNED NOT NULL," +
                "geo_id BIGINT(20) NOT NULL," +
                "object_id BIGINT(20) UNSIGNED NOT NULL," +
                "\tPRIMARY KEY (geozones_control_obj_id)," +
                "\tINDEX object_id(object_id)" +
                ") CHARACTER SET=utf8";

        #region DBStandard

        /// <summary>
        /// Сохранение нового объекта контроля
        /// </summary>
        /// <param name="worker">Экземпляр FMC-сервера</param>
        /// <returns>uid нового объекта</returns>
        public ulong Insert(FMWork worker)
        {
            try
            {
                // The rule row is inserted first so that uid exists before the link rows that
                // carry it.
                uid = worker.InsertAndLastId(table_name,
                    new List<string>() { "name", "event_id", "type", "company_id", "cntrl_fuelings", "cntrl_drains", "last_work" },
                    new List<string>() { name, evnt.Event_id.ToString(), ((int)controlType).ToString(), company_id.ToString() ,
                    this.controlFuelings?"1":"0",this.controlDrains?"1":"0",worker.GetDateTime(this.lastWork)});
                // Writes the cross product: objects [5, 7] with geoZones [10, 11] give four rows
                // (5,10), (5,11), (7,10), (7,11). With no geozones, object 5 gives the single row
                // (5,0). With no objects, no link rows are written.
                for (int i = 0; i < objects.Count; ++i)
                {
                    if (this.geoZones.Count > 0)
                    {
                        for (int g = 0; g < this.geoZones.Count; ++g)
                            worker.Insert(obj_table_name,
                                new List<string>() { "fuelings_control_id", "geo_id", "object_id" },
                                new List<string>() { uid.ToString(),this.geoZones[g].ToString(), objects[i].ToString() });                        
                    }
                    else
                    {
                        worker.Insert(obj_table_name,
                            new List<string>() { "fuelings_control_id", "geo_id", "object_id" },
                            new List<string>() { uid.ToString(), "0", objects[i].ToString() });
                    }
                }

                return uid;
            }
            catch (Exception e)
            {
                worker.AddError("Save() in fmFuelingZoneControl.cs", e);
            }
            // Reached after any exception, including one thrown after some rows were already
            // inserted; those rows are not removed here.
            return 0;
        }

        public int Delete(FMWork worker)
        {
            // Uses the current Uid; with 0 it targets fuelings_control_id=0.
            return Delete(worker, Uid);            
        }
        
        public static int Delete(FMWork worker, ulong control_uid)
        {
            try
            {
              // Link rows are deleted first, then the rule row, then alarms of the fuelings alarm
              // type whose s_id is this rule. Only the rule-table count is returned.
              worker.Delete(obj_table_name, "fuelings_control_id=" + control_uid);
              int result =   worker.Delete(table_name, "fuelings_control_id=" + control_uid);
              worker.Delete("f_alarms", string.Format("atype={0} and s_id={1}",((int)fmAlarmTypeEnum.fielings).ToString(), control_uid));
              return result;
            }
            catch (Exception e)
            {
                worker.AddError("Delete() in fmFuelingZoneControl.cs", e);
            }
            return -1;
        }

        /// <summary>
        /// Парсинг объекта контроля, полученного из DataRow
        /// </summary>
        /// <param name="worker">Экземпляр FMC-сервера</param>
        /// <param name="row">DataRow с данными по объекту</param>
        /// <returns>Объект контроля</returns>
        public static fmFuelingZoneControl Parse(FMWork worker, DataRow row)
        {
            try
            {
                fmFuelingZoneControl control = new fmFuelingZoneControl();

                control.uid = Convert.ToUInt64(row["fuelings_control_id"]);
                control.name = row["name"].ToString();
                control.evnt = fmEvent.Load(worker, Convert.ToUInt64(row["event_id"]));
                control.controlType = (fmFuelingZoneType)Convert.ToInt32(row["type"]);
                control.company_id = Convert.ToUInt64(row["company_id"]);
                control.controlDrains =Convert.ToBoolean(row["cntrl_drains"]);
                control.controlFuelings = Convert.ToBoolean(row["cntrl_fuelings"]);
                // A NULL last_work makes Convert.ToDateTime throw. The empty catch keeps lastWork
                // at MinValue instead of failing the whole parse.
                try
                {
                    control.lastWork = Convert.ToDateTime(row["last_work"]);
                }
                catch { }
               

                // Object ids come from this rule's link rows. With several geozones, each object
                // is stored in one link row per zone.
                List<string> objects = worker.SelectList(NORTALIN.geoZones.fmFuelingZoneControl.obj_table_name, "object_id", "fuelings_control_id=" + control.uid, true);
                for (int i = 0; i < objects.Count; ++i) control.objects.Add(Convert.ToUInt64(objects[i]));

                objects = worker.SelectList(NORTALIN.geoZones.fmFuelingZoneControl.obj_table_name, "geo_id", "fuelings_control_id=" + control.uid, true);
                for (int i = 0; i < objects.Count; ++i)
                {
                    ulong geozone_id = Convert.ToUInt64(objects[i]);
                    // Skips the 0 stored for objects linked without geozones, so a rule saved with
                    // no zones parses back with an empty GeoZones list.
                    if (geozone_id == 0UL) continue;
                    control.geoZones.Add(geozone_id);
                }

                return control;
            }
            catch (Exception e)
            {
                // Any failure is logged and yields null, including a null row or an exception from
                // fmEvent.Load; loadAll skips such results.
                worker.AddError("Parse() in fmFuelingZoneControl.cs", e);
                return null;
            }
        }

        /// <summary>
        /// Обновленние объекта
        /// </summary>
        /// <param name="worker">Экземпляр FMC-сервера</param>
        public int Update(FMWork worker)
        {
            try
            {
                // update table
                int result = worker.UpdateWhere(table_name,
                    new List<string>() { "name", "event_id", "type","cntrl_fuelings","cntrl_drains"},
                    new List<string>() { name, evnt.Event_id.ToString(), ((int)controlType).ToString(),this.controlFuelings?"1":"0",this.controlDrains?"1":"0" },
                    "fuelings_control_id=" + uid);

                // A negative result returns before the links are touched, so the stored links stay
                // as they were.
                if (result < 0) return result;

                // delete all objects and geozones associated with this control_id
                worker.Delete(obj_table_name, "fuelings_control_id=" + uid);

                // re-insert objects and geozones associated with this control_id
                for (int i = 0; i < objects.Count; ++i)
                {
                    // Rebuilds the links with the same pairing as Insert, so the stored rows
                    // mirror the objects × geoZones product of the current lists.
                    if (this.geoZones.Count > 0)
                    {
                        for (int g = 0; g < this.geoZones.Count;++g)
                            worker.Insert(obj_table_name,
                                new List<string>() { "fuelings_control_id", "geo_id", "object_id" },
                                new List<string>() { uid.ToString(),this.geoZones[g].ToString(), objects[i].ToString() });                        
                    }
                    else
                    {
                        worker.Insert(obj_table_name,
                            new List<string>() { "fuelings_control_id", "geo_id", "object_id" },
                            new List<string>() { uid.ToString(), "0", objects[i].ToString() });
                    }
                }

                // The rule-table result; counts from the link inserts are not part of it.
                return result;
            }
            catch (Exception e)
            {
                worker.AddError("Update() in fmFuelingZoneControl.cs", e);
                return -1;
            }
        }


        public int updateLastWorkTime(FMWork worker,DateTime time)
        {
            // Writes only last_work. It is not wrapped in try, so errors reach the caller.
            return worker.UpdateWhere(table_name, new List<string>() { "last_work"},
                new List<string>() { worker.GetDateTime(time)},
                "fuelings_control_id=" + uid);
        }

        /// <summary>
        /// Tells whether (lat, lon) meets the rule's zone condition. in_zones gives true when the
        /// point lies in any loaded zone, and out_zones gives true when it lies in none. Example:
        /// out_zones with zones A and B and the point inside B, so the loop returns false at B.
        /// </summary>
        public bool IsAlarm(FMWork worker, double lat, double lon)
        {
            

            if (controlType == fmFuelingZoneType.always) return true; // one mandatory equeals is enoug (for always-zone type)

            // Load geozones onluy when we need to geoZones.IsAlarm - then (!) and only then (!) proceed
            if(GeoZonesWithData == null)
            {
                // The cache is built on the first call and never reset, so ids added to GeoZones
                // later are ignored by this instance.
                GeoZonesWithData = new List<fmGeoZone>();
                // load asked geozones
                for (int g = 0; g < GeoZones.Count; ++g)
                {
                    fmGeoZone geo = new fmGeoZone(worker, GeoZones[g], true);
                    // A zone that comes back with geo_id 0 is left out of the cache.
                    if (geo.geo_id == 0UL) continue;
                    // save geozone we need
                    GeoZonesWithData.Add(geo);
                }
            }

            // make a check if any zone is an alarm-zone            
            for (int g = 0; g < GeoZonesWithData.Count; ++g)
            {
                // With an empty cache the loop does nothing, so in_zones yields false and
                // out_zones yields true.
                bool result = GeoZonesWithData[g].pointIntoZone(lat, lon);
                
                if (result)
                {
                    // we're inside one of the zones
                    // for out-zone that means that we can't be in an alarm mode
                    if (controlType == fmFuelingZoneType.out_zones) return false;
                    // for in-zone that means that we CAN be in an alarm mode
                    if (controlType == fmFuelingZoneType.in_zones) return true; 
                }
            }
            // if we reached this line - we're not inside any zone {
            if (controlType == fmFuelingZoneType.out_zones) return true;
            else if (controlType == fmFuelingZoneType.in_zones) return false;
            else return true; // we should never reach this. return true, since there's one mandatory equals is enough
        }

        private fmGeoZone getGeoZone(List<fmGeoZone> allGeozones, ulong geozone_id)
        {
            for (int i = 0; i < allGeozones.Count; ++i) if (allGeozones[i].geo_id == geozone_id) return allGeozones[i];
            return null;
        }

        /// <summary>
        /// Загрузка объекта контроля по uid
        /// </summary>
        /// <param name="worker">Экземпляр FMC-сервера</param>
        /// <param name="uid">uid объекта контроля</param>
        /// <returns>Объект контроля</returns>
        public static fmFuelingZoneControl Load(FMWork worker, ulong uid)
        {
            // Load delegates to Parse, so a row that cannot be read ends as a logged error and a
            // null result.
            return Parse(worker, worker.SelectRow(table_name, "fuelings_control_id=" + uid));
        }

        #endregion

        #region CompareTo (IComparer)

        /// <summary>
        /// value has the form "key direction", e.g. "name descending". A direction other than
        /// "ascending" swaps the operands. A value without a space throws IndexOutOfRangeException,
        /// and an unknown key throws ArgumentException.
        /// </summary>
        public int CompareTo(fmFuelingZoneControl control, string value)
        {
            fmFuelingZoneControl First = null, Second = null;
            // Установка первого и второго объекта для сравнения в зависимости от типа сортировки - asceding или descending
            if (value.Split(new char[] { ' ' })[1].ToLower() == "ascending") { First = this; Second = control; }
            else { First = control; Second = this; }

            if (value.Split(new char[] { ' ' })[0].ToLower() == "uid") return First.Uid.CompareTo(Second.Uid);
            else if (value.Split(new char[] { ' ' })[0].ToLower() == "name") return First.Name.CompareTo(Second.Name);
            else if (value.Split(new char[] { ' ' })[0].ToLower() == "type") return First.controlType.CompareTo(Second.controlType);
            else if (value.Split(new char[] { ' ' })[0].ToLower() == "event")
            {
                // For "event" the swap is undone, and the direction is passed to fmEvent.CompareTo
                // as "Name <direction>". The order by event name then takes its direction from
                // that call, not from the swap above.
                First = this; Second = control;
                return First.Evnt.CompareTo(Second.Evnt, "Name " + value.Split(new char[] { ' ' })[1].ToLower());
            }
            else throw new ArgumentException("Key is not found");
        }

        public int CompareTo(List<FMUsers.fmCompanyClass> company, fmFuelingZoneControl control, string value)
        {
            fmFuelingZoneControl First = null, Second = null;
            // Установка первого и второго объекта для сравнения в зависимости от типа сортировки - asceding или descending
            if (value.Split(new char[] { ' ' })[1].ToLower() == "ascending") { First = this; Second = control; }
            else { First = control; Second = this; }

            // A company missing from the list gives a null name, and string.Compare orders null
            // before any name.
            if (value.Split(new char[] { ' ' })[0].ToLower() == "company") return string.Compare(getCompany(company, First.company_id)?.Name, getCompany(company, Second.company_id)?.Name);
            else throw new ArgumentException("Key is not found");
        }
        private FMUsers.fmCompanyClass getCompany(List<FMUsers.fmCompanyClass> company, ulong company_id)
        {
            try
            {
                // Returns the first match; a null list throws inside the try and ends as null.
                for (int i = 0; i < company.Count; ++i) if (company[i].Uid == company_id) return company[i];
                return null;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        public static int DeleteByObjectId(FMWork worker, ulong object_id, string transId = "")
        {
            // Removes only this object's link rows; the rule rows stay. A rule left with no
            // objects is then skipped by loadAll. transId is passed through, and there is no try
            // here.
            int res = worker.Delete(obj_table_name, "object_id=" + object_id, transId);
            return res;
        }

        public static string getControlNameByGeoZoneId(FMWork worker, ulong geo_id)
        {
            // Joins rule and link tables on the rule key to find the names of the rules linked to
            // this geozone.
            List<string> results = worker.SelectList(new List<string> { table_name + " as c", obj_table_name + " as o" },
                "c.name", "c.fuelings_control_id=o.fuelings_control_id and o.geo_id=" + geo_id, true);
            string result = string.Empty;
            if (results != null)
            {
                if (results.Count > 0)
                {
                    // Example: ["A", "B"] builds "A, B, ", and removing the last two characters
                    // leaves "A, B". A null or empty list gives "".
                    for (int i = 0; i < results.Count; ++i) result = result + results[i] + ", ";
                    result = result.Remove(result.Length - 2); // remove last ", "
                }
            }
            return result;
        }

    	public string getFields()
		{
			// Text for logging; it gives counts of objects and geozones, not their ids.
			return "Uid=" + uid + ", name=" + name + ", evnt.name=" + evnt.Name + ", type=" + this.controlType + 
                ", company_id=" + company_id + ", objects.Count=" + objects.Count + ", geozones.Count=" + this.geoZones.Count;
    	}

        public static List<fmFuelingZoneControl> loadAll(FMWork worker)
        {
            List<fmFuelingZoneControl> result = new List<fmFuelingZoneControl>();

            try
            {
                // Reads the whole rule table. Each row is then parsed with its own event load and
                // link queries.
                DataTable table = worker.SelectTable(table_name);
                if (table == null || table.Rows.Count == 0) return result;

                foreach (DataRow row in table.Rows)
                {
                    // Parse returns null on failure; such rules, rules without a uid and rules
                    // with no objects are dropped below.
                    fmFuelingZoneControl zone = Parse(worker, row);

                    // Do not add controls without uid or with no objects
                    if (zone == null || zone.Uid == 0 || zone.objects.Count == 0) continue;
                    result.Add(zone);
                }
            }
            catch (Exception e)
            {
                // Rules collected before the exception are still returned.
                worker.AddError("loadAll() in fmFuelingZoneControl.cs", e);
            }

            return result;
        }
    }
}
