/*
 * Serves the readings of another sensor, the first entry of InSensors, as RFID data: a raw time
 * series, a list of tag changes, periods during which one tag stayed present, or a single value,
 * all read from the table "f_d_" + object_id in the column named by the input sensor's
 * sensor_sys_name. SensInit clears the input and SetSensorInputs picks it up again, so
 * GetSensorData returns only the base class result until SetSensorInputs has found an input.
 * GetParamD and fixParamDoi turn a stored tag code into a display name, trying a driver lookup
 * first and a trailer lookup second, within the company that owns the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using NORTALIN.Web;
using NORTALIN.Reference;

namespace NORTALIN.Sensors
{
    public class f_sensor_rfid: Fsensor
    {
        /// <summary>
        /// Clears the input, so a sensor that is initialised again keeps no input from before until
        /// SetSensorInputs runs.
        /// </summary>
        public override void SensInit()
        {
            InSens = null;
        }
        public override void SetSensorInputs()
        {
            // Only the first input sensor is used; any further entries are ignored.
            if (InSensors == null || InSensors.Count == 0)
            {
                worker.Add("f_sensor_rfid Missing InSensorS", "sensor_id=" + sensor_id);
                return;
            }

            InSens = InSensors[0].SensorIn;
            if (InSens == null)
                worker.Add("f_sensor_rfid Missing InSensor", "sensor_id=" + sensor_id);
        }

        public override string getDBcolName()
        {
            // Returns an empty string while no input is set, so callers never see a null column
            // name.
            return InSens == null ? "" : InSens.sensor_sys_name;
        }
        public override object GetSensorData(DateTime From, DateTime To, string _param)
        {
            // With no input there is no column to query, so the base class answers every
            // parameter.
            if (InSens == null) return base.GetSensorData(From, To, _param);

            try
            {
                // The parsed parameter picks which of the four outputs is built; any other value
                // falls through to the base class.
                params_helper par_help = new params_helper(_param, "graph");

                switch (par_help.parameter)
                {
                    case "graph":
                        // When CheckForNullData fails, an empty result of the same kind as this
                        // branch is returned.
                        if (!CheckForNullData())
                            return getEmptyApiParamValues(par_help.parameter);

                        // Reads the rows in the inclusive range From..To that hold a non-null
                        // reading, ordered on p_time, with id and time kept for each point.
                        DataTable answ = worker.SelectTable("f_d_" + object_id, new List<string>() { "id", "p_time", InSens.sensor_sys_name }, string.Format("p_time>={0} AND p_time<={1} AND {2} is not null", worker.GetDateTime(From), worker.GetDateTime(To), InSens.sensor_sys_name), "p_time", true, false, "");

                        ApiParamValues res = new ApiParamValues();
                        res.oid = object_id;
                        res.sid = sensor_id;
                        res.param = par_help.parameter;
                        // vals is assigned only when rows exist, so an empty range leaves it as
                        // ApiParamValues has it by default.
                        if (answ.Rows.Count > 0)
                            res.vals = new List<ValuePoint>();
                        foreach (DataRow dr in answ.Rows)
                        {
                            ValuePoint val = new ValuePoint();
                            val.tm = Convert.ToDateTime(dr["p_time"]).ToString(WebStatic.datePatt);
                            val.val = WebStatic.StrToDbl(dr[InSens.sensor_sys_name]);
                            val.id = dr["id"].ToString();
                            res.vals.Add(val);
                        }
                        res.result = "Ok";
                        return res;
                    case "rfid":
                        if (!CheckForNullData())
                            return getEmptyApiParamValues(par_help.parameter);

                        DataTable answ2 = worker.SelectTable("f_d_" + object_id, new List<string>() { "id", "p_time", InSens.sensor_sys_name }, string.Format("p_time>={0} AND p_time<={1} AND {2} is not null", worker.GetDateTime(From), worker.GetDateTime(To), InSens.sensor_sys_name), "p_time", true, false, "");

                        ApiParamValues res2 = new ApiParamValues();
                        res2.oid = object_id;
                        res2.sid = sensor_id;
                        res2.param = par_help.parameter;
                        if (answ2.Rows.Count > 0)
                            res2.vals = new List<ValuePoint>();

                        // Keeps only changes of tag. Readings of 5, 5, 0, 5, 7 give [5, 7]: the
                        // second 5 repeats, 0 is skipped before last_val is updated, so the later
                        // 5 still matches. last_val starts at 0, so the first non-zero reading is
                        // always kept.
                        double last_val = 0;
                        foreach (DataRow dr in answ2.Rows)
                        {
                            ValuePoint val = new ValuePoint();
                            val.tm = Convert.ToDateTime(dr["p_time"]).ToString(WebStatic.datePatt);
                            val.val = WebStatic.StrToDbl(dr[InSens.sensor_sys_name]);
                            val.id = dr["id"].ToString();
                            if (val.val == 0) continue;
                            if (val.val != last_val)
                                res2.vals.Add(val);
                            last_val = val.val;
                        }
                        res2.result = "Ok";
                        return res2;
                    case "periods":
                        if (!CheckForNullData())
                            return new List<RFIDPeriods>();

                        // Unlike the other branches, this query also keeps rows with an empty
                        // reading, because those rows extend or reopen a period. The DataView sort
                        // puts the rows in time order before the walk.
                        DataTable answ3 = worker.SelectTable("f_d_" + object_id, new List<string>() { "p_time", InSens.sensor_sys_name }, string.Format("p_time>={0} AND p_time<={1}", worker.GetDateTime(From), worker.GetDateTime(To)), false, "");
                        DataView DV = answ3.DefaultView;
                        DV.Sort = "p_time asc";
                        answ3 = DV.ToTable();

                        List<RFIDPeriods> periods = new List<RFIDPeriods>();
                        RFIDPeriods current_period = null;
                        // Name cache for this one call, keyed by tag code and filled by
                        // getRfidFIO.
                        Hashtable rfid_hash = new Hashtable();

                        // Looked up once per call, because every name lookup needs the company.
                        ulong comp_id = WebStatic.getCompanyIdByObjectId(worker, object_id);
                        // Set once a backward search has found no earlier reading, so later empty
                        // rows skip that query until a "0" reading clears it.
                        bool find_after_last = false;

                        foreach (DataRow dr in answ3.Rows)
                        {
                            // An empty row extends an open period to its own time. With no open
                            // period, the walk looks back for the nearest stored reading at or
                            // before this row, which may lie before From.
                            if (dr[InSens.sensor_sys_name] == null || String.IsNullOrEmpty(dr[InSens.sensor_sys_name].ToString()))
                            {
                                //сигнала нет, ищем предыдущий
                                if (current_period == null)
                                {
                                    if (find_after_last)
                                        continue;

                                    // Finds an earlier row at or before this row's time that holds
                                    // a reading. After a "0" row this is usually that row itself,
                                    // so the period stays closed.
                                    DataRow sig = worker.SelectRow("f_d_" + object_id, string.Format("p_time<={0} AND {1} is not null", worker.GetDateTime(Convert.ToDateTime(dr["p_time"])), InSens.sensor_sys_name), "p_time", false, "");
                                    if (sig == null)
                                    {
                                        find_after_last = true;
                                        continue;
                                    }

                                    current_period = new RFIDPeriods();
                                    current_period.rfid = sig[InSens.sensor_sys_name].ToString();
                                    // "0" means no tag is present, so it opens no period.
                                    if (current_period.rfid == "0")
                                    {
                                        current_period = null;
                                        continue;
                                    }
                                    current_period.fio = getRfidFIO(ref rfid_hash, current_period.rfid, comp_id);
                                    current_period.start = Convert.ToDateTime(sig["p_time"]);
                                    // A tag read before the range is clamped to the range start: a
                                    // reading at 08:50 with From at 09:00 gives a start of 09:00.
                                    if (current_period.start < From)
                                        current_period.start = From;
                                    current_period.stop = current_period.start;
                                }
                                else
                                    current_period.stop = Convert.ToDateTime(dr["p_time"]);
                            }
                            else
                            {
                                // The value is trimmed, so padding does not split one tag into two
                                // periods.
                                string new_rfid = dr[InSens.sensor_sys_name].ToString().Trim();
                                // A "0" reading closes the open period at this row's time. A clone
                                // is stored, because current_period is then dropped.
                                if (new_rfid == "0")
                                {
                                    if (current_period != null)
                                    {
                                        current_period.stop = Convert.ToDateTime(dr["p_time"]);
                                        periods.Add(current_period.Clone());
                                    }
                                    current_period = null;
                                    find_after_last = false;
                                }
                                else if (current_period == null)
                                {
                                    current_period = new RFIDPeriods();
                                    current_period.rfid = new_rfid;
                                    current_period.fio = getRfidFIO(ref rfid_hash, current_period.rfid, comp_id);

                                    current_period.start = Convert.ToDateTime(dr["p_time"]);
                                    if (current_period.start < From)
                                        current_period.start = From;
                                    current_period.stop = current_period.start;
                                }
                                else
                                {
                                    // Every reading moves the stop time forward. A different tag
                                    // also closes the period here and opens a new one that starts
                                    // at the same moment.
                                    current_period.stop = Convert.ToDateTime(dr["p_time"]);
                                    if (current_period.rfid != new_rfid)
                                    {
                                        periods.Add(current_period.Clone());
                                        current_period = new RFIDPeriods();
                                        current_period.rfid = new_rfid;
                                        current_period.fio = getRfidFIO(ref rfid_hash, current_period.rfid, comp_id);

                                        current_period.start = Convert.ToDateTime(dr["p_time"]);
                                        if (current_period.start < From)
                                            current_period.start = From;
                                        current_period.stop = current_period.start;
                                    }
                                }
                            }
                        }
                        // A period still open at the end of the range is added with its stop at
                        // the last row that touched it.
                        if (current_period != null)
                            periods.Add(current_period);
                        return periods;

                    case "last":
                        if (!CheckForNullData())
                            return null;

                        // Returns one value of the input column from the range, chosen by the
                        // p_time ordering. It is returned as a string, not wrapped in
                        // ApiParamValues.
                        string r = worker.SelectField("f_d_" + object_id, InSens.sensor_sys_name, string.Format("p_time>={0} AND p_time<={1}", worker.GetDateTime(From), worker.GetDateTime(To)), "p_time", false, "");
                        return r;

                    default:
                        return base.GetSensorData(From, To, _param);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the sensor id, and the caller gets the base class
                // result instead of an exception.
                worker.AddError("f_sensor_rfid GetSensorData, sensor_id=" + sensor_id, ex);
                return base.GetSensorData(From, To, _param);
            }
        }
        /// <summary>
        /// Only non-empty names are cached, so a code with no name is looked up again each time it
        /// appears within the same call.
        /// </summary>
        internal string getRfidFIO(ref Hashtable rfid_hash, string rfid, ulong comp_id)
        {
            string fio = "";
            if (rfid_hash.ContainsKey(rfid))
                fio = rfid_hash[rfid].ToString();
            else
            {
                fio = fmDriver.getNameByRFID(worker, rfid, comp_id, false);
                if (!string.IsNullOrEmpty(fio))
                    rfid_hash[rfid] = fio;
            }
            return fio;
        }
        /// <summary>
        /// Builds one display entry from a row of object sensor data. It returns null when
        /// sensor_vis is not "1" or when reading the row throws.
        /// </summary>
        public override OIdynamic GetParamD(FMWork w, DataRow dr_foi)
        {
                try
                {
                    if (dr_foi["sensor_vis"].ToString() != "1")
                        return null;
                    OIdynamic oidres = new OIdynamic();
                    oidres.dtt = Convert.ToDateTime(dr_foi["dt"]);
                    oidres.haveChart = false;
                    oidres.ico = dr_foi["sensor_icon"].ToString();
                    // A non-empty per-object icon overrides the sensor's default icon.
                    if (!Convert.IsDBNull(dr_foi["icon"]) && !String.IsNullOrEmpty(dr_foi["icon"].ToString()))
                        oidres.ico = dr_foi["icon"].ToString();
                    if (String.IsNullOrEmpty(oidres.ico))
                        oidres.ico = "";
                    oidres.name = dr_foi["sensor_name"].ToString();
                    oidres.sid = UInt64.Parse(dr_foi["sid"].ToString());


                    // The code goes through a double and back to text before the lookup. A stored
                    // "00123" becomes 123 and is looked up as "123", and a zero result shows as
                    // "---".
                    double val = WebStatic.StrToDbl(dr_foi["val"].ToString());
                    string s = val.ToString();
                    string units_type = dr_foi["sensor_units_type"].ToString();
                    if (String.IsNullOrEmpty(units_type)) units_type = "";

                    string units = dr_foi["sensor_units"].ToString();

                    if (String.IsNullOrEmpty(s) || s == "0")
                        oidres.val = "---";
                    else
                    {
                        UInt64 comp_id = 0;
                        UInt64 comp_oid = 0;
                        // A missing or unparsable oid, or a failed company lookup, leaves comp_id
                        // at 0, and the entry shows "---" instead of failing.
                        try
                        {
                            comp_oid = UInt64.Parse(dr_foi["oid"].ToString());
                            comp_id = WebStatic.getCompanyIdByObjectId(w, comp_oid);
                        }
                        catch { }

                        if (comp_id == 0)
                            oidres.val = "---";
                        else
                        {
                            oidres.val = fmDriver.getNameByRFID(w, s, comp_id, false);
                            // A driver lookup that returns the code itself counts as no match, so
                            // the trailer lookup is tried next.
                            if (oidres.val == s)
                            {
                                oidres.val = fmTrailer.getNameByRFID(w, s, comp_id);
                            }
                        }
                    }
                    // Covers an empty answer from either lookup.
                    if (String.IsNullOrEmpty(oidres.val))
                        oidres.val = "---";
                    return oidres;
                }
                catch (Exception ex)
                {
                    w.AddError("f_sensor_rfid GetParamD", ex);
                    return null;
                }
        }
        /// <summary>
        /// Applies the same name resolution as GetParamD to an entry that already exists, changing
        /// oi in place. The company comes from wsos.oid and no row is read.
        /// </summary>
        public static void fixParamDoi(FMWork w, ref OIdynamic oi, WebSimpleObjectSensors wsos, UInt64 sid)
        {
            oi.haveChart = false;
            // The code is used as stored, only trimmed, with no numeric round trip.
            string s = oi.val.Trim();
            if (String.IsNullOrEmpty(s) || s == "0")
                oi.val = "---";
            else
            {
                UInt64 comp_id = 0;
                try
                {
                    comp_id = WebStatic.getCompanyIdByObjectId(w, wsos.oid);
                }
                catch { }

                if (comp_id == 0)
                    oi.val = "---";
                else
                {
                    // A driver lookup that returns the code itself counts as no match, so the
                    // trailer lookup is tried next.
                    oi.val = fmDriver.getNameByRFID(w, s, comp_id, false);
                    if (oi.val == s)
                    {
                        oi.val = fmTrailer.getNameByRFID(w, s, comp_id);
                    }
                }
            }
            if (String.IsNullOrEmpty(oi.val))
                oi.val = "---";
        }

        

        /// <summary>
        /// The input sensor whose sensor_sys_name gives the column to read. It is null until
        /// SetSensorInputs finds it, and every query first checks it for null.
        /// </summary>
        private Fsensor InSens = null;
    }

}
