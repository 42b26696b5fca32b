/*
 * Fills in a position from the mobile cell a tracker reports when its GPS fix is missing or weak.
 * SetSensorInputs wires the sensor to a gps input, whose own inputs supply lat, lon and sat, and
 * to a cellid input, and it reads the satellite threshold. The other methods return early while
 * the gps or cellid input is unset, so SetSensorInputs must run first. Live samples go through
 * CalcNewData and stored history through ReCalcData. Both resolve a cell through
 * getGSMStationsInfo, which checks the f_gms_station table first and otherwise asks FMA and caches
 * the answer there. GetSensorData offers a recalculation and a track of the resolved points with
 * their radius.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using NORTALIN.Base;

namespace NORTALIN.Sensors
{
    /// <summary>
    /// The output column holds the station radius for rows positioned by cell, 0 for rows handled
    /// without a station position, and null for rows not yet processed.
    /// </summary>
    public class f_sensor_geo_cellid:Fsensor
    {

        /// <summary>
        /// These three are taken from the gps input's own inputs, not from this sensor's inputs.
        /// </summary>
        private Fsensor InSensLat;
        private Fsensor InSensLon;
        private Fsensor InSensSat;
        private Fsensor InSensGPS;
        private Fsensor InSensCID;
        /// <summary>
        /// Minimum satellite count for a usable GPS fix. SetSensorInputs replaces it with the gps
        /// sensor's min_sat property, and it becomes 0 if that property does not parse as a number.
        /// </summary>
        private double minsat = 4;

        /// <summary>
        /// The cell ID last resolved by CalcNewData and its station coordinates are kept between
        /// calls, so an unchanged cell is not looked up again; SensInit clears them.
        /// </summary>
        private string last_cid = "";
        private string last_lat = "";
        private string last_lon = "";


        public override void SensInit()
        {
            InSensLat = null;
            InSensLon = null;
            InSensSat = null;
            InSensGPS = null;
            InSensCID = null;
            mustCalcNewData = true;
            last_cid = "";
            last_lat = "";
            last_lon = "";
        }
        
        public override void SetSensorInputs()
        {
            if (InSensors == null || InSensors.Count == 0)
            {
                worker.Add("f_sensor_geo_cellid Missing InSensorS", "sensor_id=" + sensor_id);
                return;
            }

            // Exactly two inputs are expected: the gps sensor and the cellid sensor.
            if (InSensors.Count != 2)
            {
                worker.Add("f_sensor_geo_cellid Missing InSensor", "sensor_id=" + sensor_id);
                return;
            }

            try
            {
                foreach (SensorInDescr sid in InSensors)
                {
                    if (sid.SensorIn == null) continue;
                    if (sid.SensorIn.sensor_sys_name_simple == "gps") InSensGPS = sid.SensorIn;
                    if (sid.SensorIn.sensor_sys_name_simple == "cellid") InSensCID = sid.SensorIn;
                }
                // If no input is named gps, InSensGPS is still null here, and the exception is
                // logged by the catch below, leaving the sensor unwired.
                foreach (SensorInDescr sid in InSensGPS.InSensors)
                {
                    if (sid.SensorIn == null) continue;
                    if (sid.SensorIn.sensor_sys_name_simple == "lat") InSensLat = sid.SensorIn;
                    if (sid.SensorIn.sensor_sys_name_simple == "lon") InSensLon = sid.SensorIn;
                    if (sid.SensorIn.sensor_sys_name_simple == "sat") InSensSat = sid.SensorIn;
                }
                if (InSensGPS == null || InSensLat == null || InSensLon == null || InSensSat == null || InSensCID == null)
                {
                    worker.Add("f_sensor_geo_cellid Missing InSensor 2", "sensor_id=" + sensor_id);
                    return;
                }

                // An empty or absent min_sat falls back to 4. A value that fails to parse leaves
                // minsat at 0, so no satellite count is then too low.
                string s = InSensGPS.getSensorsProperty("min_sat");
                if (string.IsNullOrEmpty(s)) s = "4";

                double.TryParse(s, out minsat);
                mustCalcNewData = true;
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_geo_cellid SetSensorInputs error, sensor_id=" + sensor_id, ex);
            }
        }
        public override void BeginSensorWork(bool fillFOI)
        {
            try
            {
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_geo_cellid BeginSensorWork FOI, sensor_id=" + sensor_id, ex);
            }
        }

        public override bool CalcNewData(DateTime newTime)
        {
            // Both inputs are set only after a successful SetSensorInputs; until then no value is
            // produced.
            if (InSensCID == null || InSensGPS == null) return false;
            
            try
            {
                // valid check
                if (checkValid(newTime, InSensSat.getValue()))
                {
                    // With a good fix on an in-order sample the cell position is not used: the
                    // output becomes 0 and the call reports new data.
                    OutSensorValue = 0;
                    return true;
                }


                // The cell fallback runs only when the gps sensor has had no data for more than 23
                // hours and its last latitude and longitude are both non-zero. Example: GPS last
                // seen 30 hours ago with lat 55.7 and lon 37.6 runs the cell branch; GPS data from
                // 2 hours ago writes nothing and returns false.
                if ((DateTime.UtcNow - InSensGPS.LastTime).TotalHours > 23 &&
                        InSensLat != null && InSensLat.getValue() != 0 &&
                        InSensLon != null && InSensLon.getValue() != 0)
                {
                    // A new cell ID is stored in last_cid before the lookup, so a failed lookup is
                    // not retried until the cell changes.
                    if (InSensCID.getTextValue() != last_cid)
                    {
                        last_cid = InSensCID.getTextValue();
                        try
                        {
                            string rs = "0";
                            if (getGSMStationsInfo(last_cid, out last_lat, out last_lon, out rs))
                            {
                                // The point goes to the gps sensor's FOI entry with the negated
                                // radius as its value (radius 500 gives -500) and the coordinates
                                // as the first two text fields. A radius that does not parse
                                // throws and is swallowed by the empty catch.
                                if (!string.IsNullOrEmpty(last_lat) && !string.IsNullOrEmpty(rs))
                                    sensorManager.foi2.Add2foi(object_id, InSensGPS.sensor_id, sensor_type_id, newTime,
                                                    -Double.Parse(rs),
                                string.Format("{0};{1};{2};{3};{4};{5};{6};{7}", last_lat, last_lon, 0, 0, 0, 0, 0, 5));
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // Same cell as before: if no cell was ever resolved nothing is written;
                        // otherwise Add2foi is called with the sample time and no value.
                        if (string.IsNullOrEmpty(last_cid)) return false;
                        sensorManager.foi2.Add2foi(object_id, InSensGPS.sensor_id, sensor_type_id, newTime);
                    }
                }
                // The cell branch never reports new data for this sensor, whether or not it wrote
                // to the FOI.
                return false;
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_address CalcNewData, sensor_id=" + sensor_id, ex);
            }
            return false;
        }
        /// <summary>
        /// Returns true only when the sample is not older than LastTime and p, the satellite count,
        /// reaches minsat. With minsat 4, p 4 gives true and p 3 gives false.
        /// </summary>
        private bool checkValid(DateTime newTime, double p)
        {
            bool ret = true;
            if (newTime < LastTime)
            {
                ret = false;
            }
            if (p < minsat)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Resolves cell positions for stored rows in From..To whose output column is still null,
        /// writing either a station position or 0 into each.
        /// </summary>
        public override void ReCalcData(DateTime From, DateTime To)
        {
            if (InSensCID == null || InSensGPS == null) return;
            ulong user_id = 0;
            string sess = "";
            try
            {
                DateTime t1 = DateTime.Now;
                uint _selectcnt = worker.CountSelect;
                uint _Insertcnt = worker.CountInsert;

                // isNeedReCalc takes From and To by reference and returns a nonzero id when work
                // is needed. The finally block releases that id through UnLockSensorDB whatever
                // happens afterwards.
                user_id = isNeedReCalc(ref From, ref To, InSensCID.sensor_sys_name);
                if (user_id == 0) return;

                // Only rows with a cell ID and no output yet are read, so rows given any value by
                // an earlier run, including 0, are skipped.
                DataTable dt = worker.SelectTable(
                                    new List<string>() { "f_d_" + object_id },
                                    new List<string>() { "id", InSensSat.sensor_sys_name, InSensCID.sensor_sys_name, OutSensorName },
                                    "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " +
                                        InSensCID.sensor_sys_name + " is not null and " + OutSensorName + " is null",
                                    "p_time", true, false, "");

                if (dt == null || dt.Rows.Count == 0) return;

                List<FMWinsert> toUp = new List<FMWinsert>();

                #region dt.rows
                // _pr_cid holds the last cell ID that resolved to a position; rows repeating it
                // are not looked up again.
                string _pr_cid = "";
                string vv;
                bool ok = false;
                string rlat = "";
                string rlon = "";
                string rs = "";
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow r = dt.Rows[i];
                    string _id = r["id"].ToString();

                    ok = false;
                    try
                    {
                        // A satellite value that is empty or not an integer throws here and leaves
                        // ok false, so the row is treated as lacking a fix.
                        if (int.Parse(r[InSensSat.sensor_sys_name].ToString()) >= minsat) ok = true;
                    }catch { }

                    vv = r[InSensCID.sensor_sys_name].ToString();
                    // Rows with the same cell as the last resolved one, or with a good fix, are
                    // marked 0. Example with minsat 4: rows (cell A, sat 2), (cell A, sat 2),
                    // (cell B, sat 6) give a lookup and position for the first row and 0 for the
                    // other two.
                    if (vv == _pr_cid || ok) 
                    {
                        FMWinsert ins = new FMWinsert();
                        ins.col_names = new List<string>() { OutSensorName};
                        ins.col_vals = new List<string>() { "0"};
                        ins.table_name = "f_d_" + object_id;
                        ins.where = "id=" + _id;
                        toUp.Add(ins);

                        continue;
                    }

                    try
                    {
                        // A failed lookup clears all three values, so the row falls to the 0
                        // branch below.
                        if (!getGSMStationsInfo(vv, out rlat, out rlon, out rs))
                        {
                            rlat = ""; rlon = ""; rs = "";
                        }
                        if (!string.IsNullOrEmpty(rlat) && !string.IsNullOrEmpty(rlon) && !string.IsNullOrEmpty(rs))
                        {
                            FMWinsert ins = new FMWinsert();
                            ins.col_names = new List<string>() { InSensLat.sensor_sys_name, InSensLon.sensor_sys_name, InSensSat.sensor_sys_name, OutSensorName };
                            // The station position replaces the row's latitude and longitude, the
                            // satellite column gets the negated radius and the output gets the
                            // radius, with commas turned into dots. Example: radius "1200" writes
                            // sat -1200 and output 1200.
                            ins.col_vals = new List<string>() { rlat.Replace(",", "."), rlon.Replace(",","."), "-" + rs.Replace(",", "."), rs.Replace(",", ".") };
                            ins.table_name = "f_d_" + object_id;
                            ins.where = "id=" + _id;
                            toUp.Add(ins);

                            // _pr_cid moves only on success, so a cell that fails to resolve is
                            // looked up again on its next row.
                            _pr_cid = r[InSensCID.sensor_sys_name].ToString();
                        }
                        else
                        {
                            // Writing 0 marks an unresolved row as processed, so later runs skip
                            // it.
                            FMWinsert ins = new FMWinsert();
                            ins.col_names = new List<string>() { OutSensorName };
                            ins.col_vals = new List<string>() { "0" };
                            ins.table_name = "f_d_" + object_id;
                            ins.where = "id=" + _id;
                            toUp.Add(ins);

                        }
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("f_sensor_geo_cellid ReCalcData nullign, sensor_id=" + sensor_id, ex);
                    }
                }
                #endregion

                // Updates run one at a time with an empty session string after all rows are
                // examined. An exception stops the remaining updates and is logged.
                if (toUp.Count > 0)
                {
                    double s = 0;
                    try
                    {
                        DateTime st = DateTime.Now;
                        foreach (FMWinsert i in toUp)
                        {
                            worker.UpdateWhere(i.table_name, i.col_names, i.col_vals, i.where, sess);
                        }
                        s = (DateTime.Now - st).TotalMilliseconds / 1000;
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("f_sensor_geo_cellid ReCalcData In TranZ, sensor_id=" + sensor_id, ex);
                    }

                    // The debug line reports total and database seconds, rows updated and rows
                    // read, plus select and update counts taken from the worker counters before
                    // and after.
                    worker.AddDebug("ReCalcData f_sensor_geo_cellid time",
                        string.Format("{0} s total ({1} s db) on {2} BB of {3} total pakets", ((DateTime.Now - t1).TotalMilliseconds / 1000).ToString("0.00"),
                                s.ToString("0.00"), toUp.Count, dt.Rows.Count),
                        "oid=" + object_id + ", s_id=" + sensor_id + ", Selects=" + (worker.CountSelect - _selectcnt).ToString() + ", Updates=" + (worker.CountInsert - _Insertcnt).ToString());
                }
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_geo_cellid ReCalcData, sensor_id=" + sensor_id, ex);
            }
            finally
            {
                if (user_id != 0) UnLockSensorDB(user_id);
            }
        }

        /// <summary>
        /// Expects sensValue as four comma-separated integers used as mcc, mnc, lac and cellid, and
        /// returns false with empty outputs for any other shape. Example: "250,1,7700,12345" yields
        /// lat, lon and radius from the matching station row.
        /// </summary>
        private bool getGSMStationsInfo(string sensValue, out string lat, out string lon, out string radius)
        {
            bool ok = false;
            lat = ""; lon = ""; radius = "";
            try
            {
                string[] l = sensValue.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                if (l.Length != 4) return false;
                foreach (string part in l)
                {
                    long num;
                    // Each part must parse as a long before it is placed into the SQL condition.
                    if (!long.TryParse(part, out num)) return false;
                }
                // The f_gms_station table acts as a cache; a row found here is returned as stored,
                // without range checks.
                DataRow r = worker.SelectRow("f_gms_station", string.Format("mcc={0} and mnc={1} and lac={2} and cellid={3}", l[0], l[1], l[2], l[3]), "");
                if (r != null)
                {
                    lat = r["lat"].ToString();
                    lon = r["lon"].ToString();
                    radius = r["radius"].ToString();
                    ok = true;
                }
                else
                {
                    // The FMA client field is created on first need and reused afterwards.
                    if (FMA == null) FMA = new FMAclient(worker, 0, "ru-ru");

                    string rs = FMA.getGSMStationsInfo(l[0], l[1], l[2], l[3]);

                    // The reply is expected as lat;lon;radius. A reply with any other number of
                    // parts returns false and is not cached.
                    if (!string.IsNullOrEmpty(rs) && rs.Contains(";"))
                    {
                        
                        string[] ll = rs.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                        if (ll.Length != 3) return false;
                        lat = ll[0];
                        lon = ll[1];
                        radius = ll[2];

                        double d_lat = Web.WebStatic.StrToDbl(lat);
                        double d_lon = Web.WebStatic.StrToDbl(lon);
                        // Coordinates that are not valid numbers, or that lie outside ±90 latitude
                        // or ±180 longitude, become 0 with a false result.
                        if (!SensorManager.IsValidDoubleValue(d_lon) || !SensorManager.IsValidDoubleValue(d_lat) || Math.Abs(d_lat) > 90 || Math.Abs(d_lon) > 180)
                        {

                            lat = "0";lon = "0";radius = "0";
                            ok = false;

                        }
                        else ok = true;

                        // The result is cached even when it was zeroed, so a later lookup of the
                        // same cell finds that row in the table and returns true.
                        saveGSMStationInfo(sensValue, lat, lon, radius);

                    }
                }
            }
            catch (Exception ex) { worker.AddError("f_sensor_geo_cellid getGSMStationsInfo, sensor_id=" + sensor_id + ", sensValue=" + sensValue, ex); }
            return ok;
        }
        /// <summary>
        /// Stores one resolved cell in f_gms_station keyed by the four parts of sensValue; a value
        /// without exactly four parts is ignored.
        /// </summary>
        private void saveGSMStationInfo(string sensValue, string lat, string lon, string radius)
        {
            try
            {
                string[] l = sensValue.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                if (l.Length != 4) return ;
                worker.Insert("f_gms_station", new List<string>() { "mcc", "mnc", "lac", "cellid", "lat", "lon", "radius" }, new List<string>(){l[0],l[1],l[2],l[3],lat,lon,radius}, "");
            }
            catch (Exception ex) { worker.AddError("f_sensor_geo_cellid saveGSMStationInfo, sensor_id=" + sensor_id + ", sensValue=" + sensValue, ex); }
        }

        /// <summary>
        /// From To
        /// Для вызова пересчета на период указать:  _param = "recalc"
        /// </summary>
        public override object GetSensorData(DateTime From, DateTime To, string _param)
        {
            // Without both inputs, every request goes to the base implementation.
            if (InSensCID == null || InSensGPS == null) return base.GetSensorData(From, To, _param);
            try
            {

                params_helper parH = new params_helper(_param, FMQuery.SensorParameter.track.ToString());

                switch (parH.parameter)
                {
                    case "recalc":
                        {
                            ReCalcData(From, To);
                        }
                        break;
                    case "track":
                        {
                            // The track first resolves any unprocessed rows in the range, then
                            // reads only rows with a positive output, that is, those given a
                            // station position.
                            ReCalcData(From, To);
                            List<string> cols = new List<string>();
                            cols.Add("p_time"); 
                            cols.Add(InSensLat.sensor_sys_name);
                            cols.Add(InSensLon.sensor_sys_name);
                            cols.Add(OutSensorName);

                            DataTable dt = worker.SelectTable("f_d_" + object_id, cols,
                                            "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " +
                                                OutSensorName + " >0" + " and " + InSensLat.sensor_sys_name + " is not null", "p_time", true, false, "");

                            // The list stays null when no row matches, so the method returns null
                            // rather than an empty list.
                            List<Web.TrackPointGSM> al_Track = null; if (dt.Rows.Count > 0) al_Track = new List<Web.TrackPointGSM>();
                            foreach (DataRow r in dt.Rows)
                            {
                                Web.TrackPointGSM wp = new Web.TrackPointGSM();
                                wp.dt = Convert.ToDateTime(r["p_time"]);
                                wp.lat = Math.Round(Web.WebStatic.StrToDbl(r[InSensLat.sensor_sys_name]), 5);
                                wp.lon = Math.Round(Web.WebStatic.StrToDbl(r[InSensLon.sensor_sys_name]), 5);
                                // The radius is parsed as an integer; a non-integer radius throws,
                                // and the request falls back to the base result.
                                wp.radius = int.Parse(r[OutSensorName].ToString());
                                al_Track.Add(wp);
                            }
                            return al_Track;
                        }
                    default: break;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_geo_cellid GetSensorData, sensor_id=" + sensor_id, ex);
            }
            return base.GetSensorData(From, To, _param);
        }
    }
}
