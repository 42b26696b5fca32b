/*
 * Web helpers that find an object's company, find the trailers hitched to it from RFID sensor
 * periods or stored assignments, check group permissions, filter geozones, load drivers and tasks,
 * and attach photos to track points. A large set of thin wrappers passes report requests straight
 * on to the report classes. Every method uses the FMWork passed in for all database reads and
 * writes. Most methods catch exceptions, log them through worker.AddError with their own name, and
 * return null, 0 or false so callers never see the exception. The trailer lookups call
 * getCompanyIdByObjectId first, so only trailers registered to the object's company are matched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Data;
using System.Collections;
using static NORTALIN.FMUsers;
using Newtonsoft.Json;
using NORTALIN.Sensors;
using NORTALIN.geoZones;
using System.Diagnostics.SymbolStore;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Reference;
using IxmeTec;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.CompilerServices;
using System.Web.Security;
using NORTALIN.ReportStructure;

namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        public static ulong getCompanyIdByObjectId(FMWork worker, ulong obj_id)
        {
            // Zero is the "unknown company" result. It is returned when the f_objects field comes
            // back empty and also when the query or conversion throws, so callers cannot tell the
            // two cases apart.
            ulong company_id = 0;
            try
            {
                string sco = worker.SelectField("f_objects", "company_id", "object_id=" + obj_id.ToString(), "");
                if (!string.IsNullOrEmpty(sco))
                    company_id = Convert.ToUInt64(sco);
            }
            catch (Exception ex)
            {
                worker.AddError("getCompanyIdByObjectId() in WebStatic.cs. obj_id=" + obj_id.ToString(), ex);
                return 0;
            }
            return company_id;
        }

        /// <summary>
        /// Получить список прицепов за период, прицепившихся к объекту
        /// </summary>
        /// <param name="worker">Объект для работы с БД</param>
        /// <param name="obj">объект</param>
        /// <param name="start">Начало периода</param>
        /// <param name="stop">Конец периода</param>
        /// <returns></returns>
        public static List<fmTrailerPeriod> getTrailersListOnObjectByPeriod(FMWork worker, FObject obj, DateTime start, DateTime stop)
        {
            List<fmTrailerPeriod> res = new List<fmTrailerPeriod>();
            // Each RFID sensor of the object is read for the whole period, and every matching
            // period entry becomes its own result item.
            List<Fsensor> rfidSensors = obj.sensorManager.getSensors("rfid", true);

            ulong company_id = getCompanyIdByObjectId(worker, obj.oid);
            // Company trailer RFID codes are loaded once up front. Period entries whose code is
            // not in this list are skipped before the per-entry trailer_id query runs.
            List<string> rfidlist = worker.SelectList("f_trailers", "rfid", string.Format("company_id={0}", company_id), false, "");

            foreach (Fsensor f in rfidSensors)
            {
                // The "periods" data is cast straight to List<RFIDPeriods>. A null result means
                // the sensor has nothing for the interval and is skipped.
                List<RFIDPeriods> value = (List<RFIDPeriods>)f.GetSensorData(start, stop, "periods");
                if (value != null)
                {
                    foreach (var item in value)
                    {
                        if (!rfidlist.Contains(item.rfid))
                            continue;

                        // One query runs per matching period. The same trailer seen in three
                        // separate periods therefore yields three fmTrailerPeriod entries, each
                        // with its own start and stop.
                        var id = worker.SelectField("f_trailers", "trailer_id", string.Format("rfid={0} and company_id={1}", item.rfid, company_id), "");
                        if (!string.IsNullOrEmpty(id))
                        {
                            ulong trailer_id = Convert.ToUInt64(id);
                            fmTrailerPeriod t = new fmTrailerPeriod { start = item.start, stop = item.stop, rfid = item.rfid };
                            t.trailer = new fmTrailer(trailer_id);
                            res.Add(t);
                        }
                    }
                }
            }
            // The stored assignments are read only when the sensors produced no periods at all,
            // and they replace the list entirely. If even one sensor period matched,
            // f_trailers_obj is never consulted for this call.
            if (res.Count == 0)
            {
                //2. если прицепа нет в выгрузке, то попробовать взять из базы данных - таблица f_trailers_obj
                res = fmTrailerObj.GetListByPeriod(worker, start, stop, obj);
            }
            return res;
        }

        /// <summary>
        /// Возвращает объект прицепа за дату
        /// </summary>
        /// <param name="worker">Объект для работы с БД</param>
        /// <param name="start">Начальная дата</param>
        /// <param name="stop">Конечная дата</param>
        /// <returns></returns>
        public static fmTrailer getTrailerObjectOnDate(FMWork worker, FObject obj, DateTime start, DateTime stop)
        {
            // Only one trailer is returned. It is the first match found in sensor order and then
            // in period order within that sensor.
            fmTrailer trailer = null;
            ulong trailer_id = 0;
            try
            {
                List<Fsensor> rfidSensors = obj.sensorManager.getSensors("rfid", true);
                ulong company_id = getCompanyIdByObjectId(worker, obj.oid);
                List<string> rfidlist = worker.SelectList("f_trailers", "rfid", string.Format("company_id={0}", company_id), false, "");
                //1. попробовать взять прицепок из выгрузки
                foreach (Fsensor f in rfidSensors)
                {
                    List<RFIDPeriods> value = (List<RFIDPeriods>)f.GetSensorData(start, stop, "periods");
                    if (value == null)
                        continue;
                    foreach (var item in value)
                    {
                        // The code is converted to a string before the lookup, since rfidlist
                        // holds the rfid column values as strings.
                        if (rfidlist.Contains(item.rfid.ToString()))
                        {
                            var id = worker.SelectField("f_trailers", "trailer_id", string.Format("rfid={0} and company_id={1}", item.rfid, company_id), "");
                            if (!string.IsNullOrEmpty(id))
                            {
                                trailer_id = Convert.ToUInt64(id);
                                // This break leaves only the period loop. The check below then
                                // leaves the sensor loop, so the first matching period of the
                                // first sensor wins.
                                break;
                            }
                        }
                    }
                    if (trailer_id != 0)
                    {
                        break;
                    }
                }
                if (trailer_id == 0)
                {
                    //2. если прицепа нет в выгрузке, то попробовать взять из базы данных - таблица f_trailers_obj
                    var row = worker.SelectRow("f_trailers_obj", string.Format("object_id={0} and date <={1}", obj.oid, worker.GetDateTime(stop)), "date", false, "");
                    if (row != null)
                        trailer_id = Convert.ToUInt64(row["trailer_id"].ToString());
                }

                if (trailer_id != 0)
                {
                    // Load reports its status as a string. Any result other than "Ok" discards the
                    // half-loaded trailer and returns null.
                    trailer = new fmTrailer();
                    string load = trailer.Load(trailer_id);
                    if (load != "Ok")
                        trailer = null;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getTrailerObjectOnDate() in WebStatic.cs. obj_id=" + obj.oid.ToString() + ", date=" + start.ToString() + " - " + stop.ToString(), ex);
                return null;
            }
            return trailer;
        }

        #region NEW PERMISSIONS
        /// <summary>
        /// Decides whether a user group may create commands. Four admin-like permission types are
        /// allowed outright and Operator is refused. RNIS_user is decided by the group's allow_cmd
        /// field. Every other case, including RNIS_user with an empty allow_cmd, falls through to
        /// the granted-actions list. Any exception, including one from a missing permission record,
        /// ends in false.
        /// </summary>
        public static bool IsCreateCommand(FMWork worker, ulong user_group_id)
        {
            try
            {
                fmPermissionsClass p = getPermissionByGroupId(worker, user_group_id, "");
                if (p.Type == fmPermisType.Admin_Server ||
                    p.Type == fmPermisType.Admin_Company ||
                    p.Type == fmPermisType.User_Exp ||
                    p.Type == fmPermisType.Dealer)
                {
                    return true;
                }
                else if (p.Type == fmPermisType.Operator)
                {
                    return false;
                }
                else if (p.Type == fmPermisType.RNIS_user)
                {
                    var user_group = worker.SelectField(fmGroupsUsersClass.nameTable, "allow_cmd", fmGroupsUsersClass.id + user_group_id.ToString(), "");
                    if (!string.IsNullOrEmpty(user_group))
                    {
                        // Only the exact value "1" grants the right; any other non-empty value
                        // refuses it without looking at the action list.
                        return (user_group == "1") ? true : false;
                    }
                }

                // The granted actions of the permission record are scanned for base action id "7".
                // Its presence is the only remaining way to return true.
                List<string> lispRights = worker.SelectList("f_users_actions", "users_actions_base_id", "users_permissions_id=" + p.Uid, false, "");
                for (int i = 0; i < lispRights.Count; i++)
                    if (lispRights[i] == "7")
                        return true;

                return false;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsCreateCommand(id_user_group: {0})", user_group_id), ex);
            }
            return false;
        }
        #endregion

        #region AGRI
        /// <summary>
        /// Returns the company's type-2 geozones that are not already tied to an agriculture
        /// record, so they can be offered for one. If the user's group cannot see the company, an
        /// empty list is returned. Null is returned when the geozone query yields no table or
        /// anything throws.
        /// </summary>
        public static List<fmGeoZone> getGeoZonesForAgri(FMWork worker, ulong user_id, ulong current_company, ulong id_agriculture)
        {
            try
            {
                List<fmGeoZone> ar = new List<fmGeoZone>();

                bool visible = IsVisibleCompany(worker, getUserGroupIdByUserId(worker, user_id, ""), current_company);
                if (!visible) return ar;

                DataTable dt = new DataTable();
                List<string> richtext = new List<string>();
                // With a non-zero id, only zones linked to other agriculture records are excluded,
                // so zones of the record being edited stay selectable. Example: zone 5 is linked
                // to agriculture 3. Editing record 3 keeps zone 5, while id 0 (a new record)
                // excludes it.
                if (id_agriculture != 0)
                    richtext = worker.SelectList("f_agriculture_geo", "geo_id", "agriculture_id<>" + id_agriculture, true, "");
                else
                    richtext = worker.SelectList("f_agriculture_geo", "geo_id", true, "");

                dt = worker.SelectTable("f_geozones", "company_id=" + current_company + " and geo_type=2", false, "");
                if (dt == null)
                    return null;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (richtext.Contains(dt.Rows[i]["geo_id"].ToString()))
                        continue;
                    fmGeoZone ag = new fmGeoZone(dt.Rows[i], false, worker);
                    // Zones whose constructed geo_id comes out as 0 are dropped.
                    if (ag.geo_id != 0)
                        ar.Add(ag);
                }

                return ar;
            }
            catch (Exception ex)
            {
                worker.AddError("getGeoZonesForAgri() in WebStatic.cs", ex);
                return null;
            }
        }
        #endregion

        #region GEOZONES

        /// <summary>
        /// Collects every group the given zones sit in, plus all their ancestor groups, each added
        /// once. Child groups are listed before their parents in first-seen order. All groups are
        /// loaded once into a Hashtable keyed by group_id, so the parent walk costs no extra
        /// queries.
        /// </summary>
        public static List<fmGeoZoneGroup> getGeoZonesGroupsByGeoZones(FMWork worker, List<fmGeoZone> geozones)
        {
            try
            {
                Hashtable ht = new Hashtable();
                DataTable dt = worker.SelectTable("f_geozones_group", false, "");
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    fmGeoZoneGroup gro = new fmGeoZoneGroup(dt.Rows[i]);
                    ht[gro.group_id] = gro;
                }
                List<fmGeoZoneGroup> li = new List<fmGeoZoneGroup>();
                for (int i = 0; i < geozones.Count; i++)
                {
                    ulong id = geozones[i].group_id;
                    // Walks up parent_id until the id is 0 or is not in the table. Example: a zone
                    // in group 12 whose parent is 4, whose parent is 0, adds 12 and then 4. A
                    // second zone in group 4 adds nothing new.
                    do
                    {
                        if (ht.ContainsKey(id))
                        {
                            fmGeoZoneGroup gro = (fmGeoZoneGroup)ht[id];
                            // The Contains check works because each group id maps to a single
                            // object instance in ht, and that same instance is added here.
                            if (!li.Contains(gro))
                                li.Add(gro);
                            id = gro.parent_id;
                        }
                        else id = 0;
                    }
                    while (id != 0);
                }
                return li;
            }
            catch (Exception ex)
            {
                worker.AddError("getGeoZonesGroupsByGeoZones() in WebStatic.cs", ex);
                return null;
            }
        }
        #endregion

        #region THERMO

        public static Structure getThermoReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid,
            fmSession sess, bool show_graph, Structure report, ObjectsManager OM)
        {
            return ThermoReport.getReport(worker, start, stop, obj_uid, sess, show_graph, report, OM);
        }
        #endregion

        #region DRIVERS

        /// <summary>
        /// Lists all drivers of the company, ordered by name. A null table gives an empty list,
        /// while an exception gives null.
        /// </summary>
        public static List<fmDriver> getDriversList(FMWork worker, ulong current_company)
        {
            try
            {
                List<fmDriver> li = new List<fmDriver>();
                DataTable dt = worker.SelectTable("f_drivers", "company_id=" + current_company, "name", true, false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmDriver dr = new fmDriver();
                        dr.Parse(dt.Rows[i]);
                        li.Add(dr);
                    }
                }
                return li;
            }
            catch (Exception ex)
            {
                worker.AddError("getDriversList() in WebStatic.cs", ex);
                return null;
            }
        }

        public static List<fmDriver> getDriversList(FMWork worker, ulong current_company, string name, string rfid)
        {
            try
            {
                List<fmDriver> li = new List<fmDriver>();
                // Both filters are substring matches bound as parameters. The values are wrapped
                // in %, so an empty name or rfid becomes "%%", which matches any non-null column
                // value.
                DataTable dt = worker.SelectTable(new List<string> { "f_drivers" }, null, "company_id=" + current_company + " and rfid LIKE @rfid and name LIKE @name", new Dictionary<string, string> { { "@rfid", "%" + rfid + "%" }, { "@name", "%" + name + "%" } }, "name", true);
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fmDriver dr = new fmDriver();
                        dr.Parse(dt.Rows[i]);
                        li.Add(dr);
                    }
                }
                return li;
            }
            catch (Exception ex)
            {
                worker.AddError("getDriversList() in WebStatic.cs", ex);
                return null;
            }
        }

        #endregion

        #region PHOTOS
        /// <summary>
        /// Returns the object's photos taken between from and to (both ends included), ordered by
        /// ph_time. The result is null, not an empty list, when there are none.
        /// </summary>
        public static List<PhotoPoint> getTrackPhotos(FMWork worker, ulong oid, DateTime from, DateTime to)
        {
            try
            {
                var dt = worker.SelectTable("f_photo",
                    new List<string>() { "uid", "ph_time", "ph_name", "lat", "lon", "ddt" },
                    "object_id=" + oid +
                    " and ph_time>=" + worker.GetDateTime(from) +
                    " and ph_time<=" + worker.GetDateTime(to),
                    "ph_time", true, false, "");
                if (dt != null && dt.Rows.Count > 0)
                {
                    List<PhotoPoint> resLi = new List<PhotoPoint>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        PhotoPoint ph = new PhotoPoint();
                        // An unparsable uid leaves 0, since TryParse sets its output to 0 on
                        // failure.
                        ulong.TryParse(dr["uid"].ToString(), out ph.uid);
                        ph.dt = Convert.ToDateTime(dr["ph_time"]);
                        ph.photo_name = dr["ph_name"].ToString();
                        // Coordinates are rounded to five decimal places before they reach the
                        // caller.
                        ph.lat = Math.Round(StrToDbl(dr["lat"]), 5);
                        ph.lon = Math.Round(StrToDbl(dr["lon"]), 5);
                        // A missing gap becomes uint.MaxValue, which BindPhotos treats as "needs
                        // binding". An unparsable non-empty value becomes 0 through TryParse and
                        // counts as already bound.
                        if (Convert.IsDBNull(dr["ddt"]) || string.IsNullOrEmpty(dr["ddt"].ToString()))
                            ph.ddt = uint.MaxValue;
                        else
                            uint.TryParse(dr["ddt"].ToString(), out ph.ddt);
                        resLi.Add(ph);
                    }
                    return resLi;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                worker.AddError("getTrackPhotos() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads a photo file from disk. The base directory comes from the photos_dir server
        /// property, and the file sits in a subfolder named after the object id. Null is returned
        /// when the property is missing or the read throws.
        /// </summary>
        public static byte[] getPhoto(FMWork worker, ulong oid, string photo_name)
        {
            try
            {
                string prop = worker.SelectField("f_server_properties", "value", "key=photos_dir", "");
                if (string.IsNullOrEmpty(prop))
                {
                    return null;
                }
                // No separator is inserted between photos_dir and the object id, so the property
                // must end with one. Example: "/data/photos/" + 42 + separator + "a.jpg" gives
                // "/data/photos/42/a.jpg". Forward slashes are then converted to the platform
                // separator.
                return File.ReadAllBytes((prop + oid + Path.DirectorySeparatorChar + photo_name).Replace("/", Path.DirectorySeparatorChar.ToString()));
            }
            catch (Exception ex)
            {
                worker.AddError("getPhoto() in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Gives position to photos that have no coordinates (lat and lon both 0) or whose stored
        /// time gap is over 60 seconds. For each such photo, the track point closest in time is
        /// found, and only results within 60 seconds are written to f_photo. The changes are made
        /// on the same PhotoPoint objects held in ar.photos, so the caller's track sees them too.
        /// </summary>
        public static void BindPhotos(FMWork worker, ApiTrack ar)
        {
            try
            {
                if (ar.oid == 0) return;
                if (ar.coords == null || ar.coords.Count == 0) return;
                if (ar.photos == null || ar.photos.Count == 0) return;
                List<PhotoPoint> ph_to_bind = new List<PhotoPoint>();
                for (int i = 0; i < ar.photos.Count; i++)
                {
                    // A photo that already has coordinates is still rebound when its gap exceeds
                    // 60 seconds, so an approximate position can be improved.
                    if ((ar.photos[i].lat == 0 && ar.photos[i].lon == 0) || ar.photos[i].ddt > 60)
                        ph_to_bind.Add(ar.photos[i]);
                }
                if (ph_to_bind.Count == 0) return;
                for (int j = 0; j < ar.coords.Count; j++)
                {
                    for (int i = 0; i < ph_to_bind.Count; i++)
                    {
                        // MaxValue is the fallback, so a point whose time difference cannot be
                        // computed never wins.
                        uint ddt = uint.MaxValue;
                        try
                        {
                            // The cast drops fractional seconds. A difference too large for uint
                            // (or NaN) throws inside checked, and the empty catch leaves ddt at
                            // MaxValue.
                            ddt = checked((uint)Math.Abs((ph_to_bind[i].dt - ar.coords[j].dt).TotalSeconds));
                        }
                        catch { }

                        // The comparison is strictly greater, so on equal gaps the earlier point
                        // in coords keeps the photo. Example: a photo at 12:00:30 and points at
                        // 12:00:00 and 12:01:10 give gaps 30 and 40. The first point wins, and 30
                        // passes the 60-second check below.
                        if (ph_to_bind[i].ddt > ddt)
                        {
                            ph_to_bind[i].lat = ar.coords[j].lat;
                            ph_to_bind[i].lon = ar.coords[j].lon;
                            ph_to_bind[i].ddt = ddt;
                        }
                    }
                }
                // Photos left without coordinates, or whose nearest point is over 60 seconds away,
                // are not written. They may still carry the nearest point's coordinates in memory.
                for (int i = 0; i < ph_to_bind.Count; i++)
                {
                    if (ph_to_bind[i].lat == 0 && ph_to_bind[i].lon == 0)
                        continue;
                    if (ph_to_bind[i].ddt > 60)
                        continue;
                    worker.UpdateWhere("f_photo",
                        new List<string>() { "lat", "lon" },
                        new List<string>() { ph_to_bind[i].lat.ToString().Replace(',', '.'), ph_to_bind[i].lon.ToString().Replace(',', '.') },
                        "uid=" + ph_to_bind[i].uid, "");
                }
            }
            catch (Exception ex)
            {
                worker.AddError("BindPhotos() in WebStatic.cs", ex);
            }
        }

        /// <summary>
        /// Returns how many months of data to keep, defaulting to 6. The default is also returned
        /// when the property is missing or cannot be converted, because month is assigned only
        /// after Convert succeeds.
        /// </summary>
        public static int getExpirationDataMonth(FMWork worker)
        {
            int month = 6;
            try
            {
                string value = worker.SelectField("f_server_properties", "value", "key=dataExpireMonth", "");
                if (!string.IsNullOrEmpty(value))
                    month = Convert.ToInt32(value);
            }
            catch (Exception ex)
            {
                worker.AddError("getExpirationDataMonth() in WebStatic.cs", ex);
                return month;
            }
            return month;
        }
        #endregion

        #region REPORTS

        public static Structure getFuelReport(
            FMWork worker,
            DateTime start, DateTime stop, ulong obj_uid,
            fmSession sess, bool subtract_drain, bool show_chart,
            bool source_sensor_data, Structure report, ObjectsManager OM, bool diff_chart = false, bool speed_chart = false)
        {
            // The three trailing false arguments are fixed here, so callers of this wrapper cannot
            // set them.
            return FuelReport.getReport(worker, start, stop, obj_uid, sess, subtract_drain, show_chart, source_sensor_data, report, OM,
                diff_chart, speed_chart, false, false, false);
        }

        public static Structure getStopsReport(
            FMWork worker,
            DateTime start, DateTime stop, ulong obj_uid,
            fmSession sess, uint time_stopping, Structure report, ObjectsManager OM)
        {
            return StopsReport.getReport(worker, start, stop, obj_uid,
                sess, time_stopping, report, OM);
        }
        public static Structure getGeoZonesReportByObject(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, uint min_location,
            Structure report, ObjectsManager OM, List<ulong> checkzones)
        {
            return GeoZonesEntrancesReport.getReportByObject(worker, start, stop,
                obj_uid, sess, min_location, report, OM, checkzones);
        }

        public static Structure getGeoZonesReportByZone(FMWork worker, DateTime start, DateTime stop,
            ulong zone_uid, fmSession sess, uint min_location,
            Structure report, ObjectsManager OM, List<ulong> checkobjects, ref Hashtable track_cache, bool show_unvisited)
        {
            // track_cache is passed by reference, so tracks loaded for one zone report can be
            // reused by the next call with the same table. The final argument is fixed to false.
            return GeoZonesEntrancesReport.getReportByZone(worker, start, stop,
                zone_uid, sess, min_location, report, OM, checkobjects, ref track_cache, show_unvisited, false);
        }

        public static Structure getMotohoursReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess,
            bool group_by_day, Structure report, ObjectsManager OM, bool showDetails = false)
        {
            return MotohoursReport.getReport(worker, start, stop, obj_uid,
                sess, group_by_day, report, OM, showDetails);
        }

        public static Structure getNormalFuelReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess,
            bool group_by_day, Structure report, ObjectsManager OM)
        {
            return NormalFuelReport.getReport(worker, start, stop, obj_uid,
                sess, group_by_day, report, OM);
        }

        public static Structure getSpeedAlarmsReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, bool use_references,
            int max_allowed_speed, int min_duration, Structure report,
            ObjectsManager OM, int min_allowed_speed)
        {
            return SpeedAlarmsReport.getReport(worker, start, stop, obj_uid, sess, use_references,
                max_allowed_speed, min_duration, report, OM, min_allowed_speed);
        }

        public static Structure getRoutesReport(FMWork worker,
            DateTime start, DateTime stop, ulong obj_uid, fmSession sess, bool show_incomplete,
            bool show_geozones, int min_duration, Structure report, ObjectsManager OM, bool group_by_routes)
        {
            return RoutesReport.getReport(worker, start, stop, obj_uid, sess,
                show_incomplete, show_geozones, min_duration, report, OM, group_by_routes);
        }

        public static Structure getDeviceStatusReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, out bool isConnected, int inactive_hours,
            Structure report, ObjectsManager OM)
        {
            // isConnected is filled by DeviceStatusReport and handed back to the caller unchanged.
            return DeviceStatusReport.getReport(worker, start, stop, obj_uid, sess, out isConnected,
                inactive_hours, report, OM);
        }

        public static Structure getExtendedDeviceStatusReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, int inactive_hours, bool showSensors, int obj_num,
            Structure report, ObjectsManager OM)
        {
            // The last argument of ExtendedDeviceStatusReport is always false from this wrapper.
            return ExtendedDeviceStatusReport.getReport(worker, start, stop, obj_uid, sess, inactive_hours,
                showSensors, obj_num, report, OM, false);
        }

        public static Structure getWorkTimeReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, bool group_by_day,
            Structure report, ObjectsManager OM)
        {
            return WorkTimeReport.getReport(worker, start, stop, obj_uid,
                sess, group_by_day, report, OM);
        }

        public static Structure getShiftsReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, bool group_by_day, Structure report, ObjectsManager OM)
        {
            return ShiftsReport.getReport(worker, start, stop, obj_uid, sess,
                group_by_day, report, OM);
        }

        public static Structure getGeoZonesControlReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM)
        {
            return GeoZonesControlReport.getReport(worker, start, stop, obj_uid,
                sess, report, OM);
        }

        /// <summary>
        /// Turns task rows into fmTask objects. The company's geozones are loaded once, and only
        /// when there are rows, so each row's Parse can resolve its zones without a query per task.
        /// A null table gives an empty list; an exception gives null.
        /// </summary>
        private static List<fmTask> getTaskWithoutDt(FMWork worker, ulong user_id, ulong current_company, DataTable dt)
        {
            try
            {
                List<fmTask> li = new List<fmTask>();
                if (dt != null)
                    if (dt.Rows.Count > 0)
                    {
                        List<fmGeoZone> zones = getGeoZonesByCompany(worker, user_id, current_company, true);
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            fmTask ta = new fmTask();
                            ta.Parse(dt.Rows[i], zones);
                            li.Add(ta);
                        }
                    }
                return li;
            }
            catch (Exception ex)
            {
                worker.AddError("getTasksList() in WebStatic.cs", ex);
                return null;
            }
        }

        public static List<fmTask> getTasksList(FMWork worker, ulong user_id, ulong current_company)
        {
            // All company tasks ordered by name, with no date or object filtering.
            DataTable dt = worker.SelectTable("f_tasks", "company_id=" + current_company, "name", true, false, "");
            return getTaskWithoutDt(worker, user_id, current_company, dt);
        }

        /// <summary>
        /// Returns tasks whose date_start lies in [dateStart, dateFinish) and whose name contains
        /// name. When objects is non-empty, tasks for any other object are then dropped; a null or
        /// empty objects list means no object filter.
        /// </summary>
        public static List<fmTask> getTasksListByObj(FMWork worker, ulong user_id, ulong current_company, List<ulong> objects, string name, DateTime dateStart, DateTime dateFinish)
        {
            string where = "company_id=" + current_company;
            DataTable dt = worker.SelectTable(new List<string> { "f_tasks" }, null, where + " and date_start>=" + worker.GetDateTime(dateStart) + " and date_start<" + worker.GetDateTime(dateFinish) + " and name LIKE @name", new Dictionary<string, string> { { "@name", "%" + name + "%" } }, "date_start", true);
            if (objects != null && objects.Count > 0)
            {
                // Rows to drop are gathered first and removed in a second pass. Removing inside
                // the indexed loop would shift later rows down and skip the one after each
                // removal.
                List<DataRow> drs = new List<DataRow>();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ulong obj_id = Convert.ToUInt64(dt.Rows[i]["object_id"]);
                    if (!objects.Contains(obj_id)) drs.Add(dt.Rows[i]);
                }
                for (int i = 0; i < drs.Count; i++) dt.Rows.Remove(drs[i]);
            }
            return getTaskWithoutDt(worker, user_id, current_company, dt);
        }

        public static Structure getActionsReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, uint time_stopping, Structure report, ObjectsManager OM)
        {
            return ActionsReport.getReport(worker, start, stop, obj_uid,
                sess, time_stopping, report, OM);
        }

        public static Structure getSosReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM)
        {
            return SosReport.getReport(worker, start, stop, obj_uid,
                sess, report, OM);
        }

        public static Structure getShakeReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM)
        {
            return ShakeReport.getReport(worker, start, stop, obj_uid, sess, report, OM);
        }

        public static Structure getAdditionalEquipmentReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, bool group_by_day, bool showParkInfo, int parkTime)
        {
            return AdditionalEquipmentReport.getReport(worker, start, stop, obj_uid, sess, report, OM, group_by_day, showParkInfo, parkTime);
        }

        public static Structure getTaskReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, bool showAlarms, bool showPointsVisits)
        {
            return TaskReport.getReport(worker, start, stop, obj_uid, sess, report, OM, showAlarms, showPointsVisits);
        }

        public static Structure getIdentsReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM)
        {
            return IdentsReport.getReport(worker, start, stop, obj_uid, sess, report, OM);
        }
        #endregion

        #region NEW PERMISSIONS
        /// <summary>
        /// Decides whether a user group may view object properties. Custom permissions are refused
        /// when base action "8" is granted, and the four RNIS types are always refused. Every other
        /// type is allowed, while an exception refuses.
        /// </summary>
        public static bool IsViewPropertiesObj(FMWork worker, ulong user_group_id)
        {
            try
            {
                fmPermissionsClass p = getPermissionByGroupId(worker, user_group_id, "");
                if (p.Type == fmPermisType.Custom)
                {
                    // Here the granted action works as a denial: finding "8" returns false. A
                    // Custom permission without it falls through and ends in true.
                    List<string> lispRights = worker.SelectList("f_users_actions", "users_actions_base_id", "users_permissions_id=" + p.Uid, false, "");
                    for (int i = 0; i < lispRights.Count; i++)
                        if (lispRights[i] == "8")
                            return false;
                }
                if (p.Type == fmPermisType.RNIS_analithic ||
                    p.Type == fmPermisType.RNIS_chiefe ||
                    p.Type == fmPermisType.RNIS_operator ||
                    p.Type == fmPermisType.RNIS_user)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("IsEditReferences(id_user_group: {0})", user_group_id), ex);
            }
            return false;
        }
        /// <summary>
        /// Custom returns 0 without a query. Other types return the id of the f_users_permissions
        /// row whose type column equals the enum's integer value, or 0 when none exists. With no
        /// catch here, a conversion failure reaches the caller.
        /// </summary>
        public static ulong getPermissionIdByType(FMWork worker, fmPermisType type)
        {
            if (type == fmPermisType.Custom) return 0;
            string sid = worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_type=" + ((int)type).ToString(), "");
            if (!string.IsNullOrEmpty(sid)) return Convert.ToUInt64(sid); else return 0;
        }
        #endregion

        public static Structure getConsolidateZonesReport(FMWork worker, DateTime start, DateTime stop,
            ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM)
        {
            return ConsolidatedGeoZonesEntrancesReport.getReport(worker, start, stop, obj_uid, sess, report, OM);
        }

        public static WebSimpleObjectInfo getWebSimleObject(FMWork worker, ulong id_group_user, ulong object_id)
        {
            // This overload always checks visibility first.
            return getWebSimleObject(worker, id_group_user, object_id, true);
        }
        /// <summary>
        /// Builds a lightweight object description: id, group, name, IMEI, block type and icon
        /// properties. Null is returned when the group cannot see the object, when no row exists,
        /// or when anything throws (for example, a null group_id that cannot be parsed).
        /// </summary>
        public static WebSimpleObjectInfo getWebSimleObject(FMWork worker, ulong id_group_user, ulong object_id, bool needCheckVisible)
        {
            if (needCheckVisible)
                if (!IsVisibleObject(worker, id_group_user, object_id))
                    return null;
            WebSimpleObjectInfo res = new WebSimpleObjectInfo();
            try
            {
                DataRow dro = worker.SelectRow("f_objects",
                    new List<string>() { "object_id", "group_id", "object_name", "imei", "block_reason", "wsp" },
                    "object_id=" + object_id, "object_id", false, "");
                if (dro == null) return null;
                ulong oid = ulong.Parse(dro["object_id"].ToString());

                res.object_id = oid;
                res.group_id = ulong.Parse(dro["group_id"].ToString());
                res.name = dro["object_name"].ToString();
                res.imei = dro["imei"].ToString();
                // A null block_reason leaves blockType at its default, while a non-numeric value
                // sets it to 0.
                if (!Convert.IsDBNull(dro["block_reason"]))
                {
                    int tmp = 0;
                    if (int.TryParse(dro["block_reason"].ToString(), out tmp)) res.blockType = tmp; else res.blockType = 0;
                }
                string wsp = dro["wsp"].ToString();
                // Icon settings come from the wsp column when it is filled. Otherwise the five
                // obj_ico_* keys are read from f_properties, and Select() with no filter passes
                // all of those rows on.
                if (!string.IsNullOrEmpty(wsp))
                {
                    WebSimpleProperties tmp2 = new WebSimpleProperties(wsp);
                    tmp2.FillobjProps(res, null);
                }
                else
                {
                    DataTable dt3 = worker.SelectTable("f_properties", "object_id=" + object_id + @" AND (key=obj_ico_name OR key=obj_ico_width OR key=obj_ico_height OR key=obj_ico_isRotate OR key=obj_ico_colored)", false, "");
                    WebSimpleObjectInfo.FillobjProps(res, dt3.Select());
                }
            }
            catch (Exception ex)
            {
                worker.AddError("WebStatic getWebSimleObject()", ex);
                return null;
            }
            return res;
        }

        public static List<ReportObjectInfo> getApiReport(FMWork worker, DateTime start, DateTime stop, List<ulong> oids, string split, List<reportConstructorCell> prms, double timeZone, string userLang, ObjectsManager OM)
        {
            // A new empty list is created on each call for the last argument of the full overload,
            // so calls never share it.
            return getApiReport(worker, start, stop, oids, split, prms, timeZone, userLang, OM, new List<ulong>());
        }
    }
}
