/*
 * Builds a driving-quality ("shake") report for tracked objects from sensor data, in two styles.
 * getReportInfo handles one object over a time range. It gathers speed-limit alarms from the GPS
 * track, and braking, acceleration and lateral alarms from either coded shake sensors or separate
 * counter sensors. It then splits these alarms into RFID driver periods, adds seat-belt and
 * low-beam figures, and can resolve alarm addresses. The first getReport overload takes those
 * driverPeriodInfo lists, possibly from several objects, groups them by object or by driver and
 * renders summary and violation tables with per-100 rates and a quality score. The second
 * getReport overload computes similar totals for a single object directly, without driver periods
 * or belt and beam data.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using NORTALIN.Base;
using NORTALIN.Web;
using NORTALIN.Sensors;
using System.Drawing;
using NORTALIN.SpeedLimit;
using System.Globalization;

namespace NORTALIN.ReportStructure
{
    public class ShakeReport2
    {
        /// <summary>
        /// Column widths for the four-column summary table; they sum to 900, and their count (4) is
        /// used as the colspan of header and title rows.
        /// </summary>
        public static List<int> table1_widths = new List<int> { 340, 110, 340, 110 };
        /// <summary>
        /// Column widths for the six-column violations table, also summing to 900; the count, 6, is
        /// also written as the last value of every alarm's click_data string.
        /// </summary>
        public static List<int> table2_widths = new List<int> { 150, 150, 140, 140, 130, 190 };

        /// <summary>
        /// Collects per-driver-period data for one object over [start, stop]. Returns null when the
        /// object is not found or anything throws, after logging the error. Returns an empty list
        /// when there is no GPS sensor or when the mileage total is missing or zero. Otherwise
        /// returns one driverPeriodInfo per RFID period, each holding the alarms that start inside
        /// it. Alarms, counts and optional addresses are all filled here, so the list overload of
        /// getReport only formats them.
        /// </summary>
        public static List < driverPeriodInfo > getReportInfo(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, ObjectsManager OM, bool needAlarmsAddress)
        { 
            List<driverPeriodInfo> res = new List<driverPeriodInfo>();
            FObject obj= OM.getObject(obj_uid);
            if (obj == null)
                return null;

            try
            {
                // The three counter sensors (acceleration, braking, lateral) decide the mode: if
                // any one of them exists, the coded shake sensors are ignored entirely and the
                // counter path below is used.
                Fsensor acc_sensor = obj.reports_manager.getSensor4Report("cnt_acc");
                Fsensor brake_sensor = obj.reports_manager.getSensor4Report("cnt_brake");
                Fsensor acc_y_sensor = obj.reports_manager.getSensor4Report("cnt_acc_y");

                Fsensor acc_x_max = null;
                Fsensor acc_x_min = null;
                Fsensor acc_y_max = null;
                Fsensor acc_y_min = null;

                // Set only when at least one counter sensor exists; only then are the four max/min
                // companion sensors looked up, and they supply the initial peak value stored in
                // each counter alarm.
                bool using_13_sensors = false;

                // A single counter sensor is enough to switch modes; the other two may be null and
                // their blocks are then skipped.
                if (acc_sensor != null || brake_sensor != null || acc_y_sensor != null)
                {
                    using_13_sensors = true;
                    acc_x_max = obj.reports_manager.getSensor4Report("acc_x_max");
                    acc_x_min = obj.reports_manager.getSensor4Report("acc_x_min");
                    acc_y_max = obj.reports_manager.getSensor4Report("acc_y_max");
                    acc_y_min = obj.reports_manager.getSensor4Report("acc_y_min");
                }

                // Sensors whose values are alarm codes: 1 heavy brake, 2 sharp acceleration, 3
                // lateral acceleration, 0 nothing. They are read only when no counter sensor
                // exists.
                List<Fsensor> shake_sensors = obj.reports_manager.getSensorList4Report("shake");
                List<shakeAlarm> alarms = new List<shakeAlarm>();

                //move
                Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                // Without a GPS sensor no mileage can be computed, so the result is an empty list
                // rather than null.
                if (gps_sensor == null)
                    return res;

                RepProbeg probeg = null;                
                if (gps_sensor != null)
                {
                    // The mileage report for the whole range works as a gate: with no result, no
                    // total, or zero distance, the object is treated as not having moved and no
                    // periods are produced.
                    probeg = (RepProbeg)obj.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone);
                    // Returning here means no alarms of any kind are gathered for an object
                    // without distance, not even counter or shake alarms.
                    if (probeg == null || probeg.Total == null || probeg.Total.probeg == 0)
                    {                        
                        return res;
                    }

                    // Speed alarms are searched only when speed limits are defined for the object;
                    // the track is fetched once and reused for every limit.
                    List<fmSpeedLimit> speed_limits = WebStatic.getSpeedLimitListByObject(worker, obj.oid);
                    if (speed_limits.Count > 0)
                    {
                        ApiTrack track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                        if (track != null && track.coords != null && track.coords.Count > 0)
                        {
                            // Each speed limit scans the whole track on its own, so two limits
                            // exceeded at the same points produce two overlapping alarms.
                            for(int j = 0; j < speed_limits.Count; j++)
                            {
                                // cur is the start time of the open run of violating points, with
                                // DateTime.MinValue meaning no run is open; cur_max is the highest
                                // speed seen in that run.
                                DateTime cur = DateTime.MinValue;
                                double cur_max = 0;

                                for (int i = 0; i < track.coords.Count; i++)
                                {
                                    TrackPoint c = track.coords[i];

                                    // Speed is truncated to int before the check. Example: IsAlarm
                                    // is true only for points 3 and 4, with speeds 72.6 and 81.2.
                                    // A run opens at point 3 and cur_max becomes 81.2. The alarm
                                    // is written when point 5 fails the check, and it stops at
                                    // point 4's time.
                                    if (speed_limits[j].IsAlarm(worker, c.lat, c.lon, (int)c.speed))
                                    {
                                        if (cur == DateTime.MinValue)
                                        {
                                            cur = c.dt;
                                        }
                                        cur_max = Math.Max(c.speed, cur_max);
                                    }
                                    else
                                    {
                                        if (cur != DateTime.MinValue)
                                        {
                                            shakeAlarm al = new shakeAlarm();
                                            al.name = WebStatic.lang.translate("SpeedAlarmName", sess.Lang);
                                            al.start = cur;
                                            // The run ends at the last violating point, not at the
                                            // first compliant one; a run of a single point
                                            // therefore has start equal to stop and zero duration.
                                            al.stop = track.coords[i - 1].dt;
                                            al.isSpeed = true;
                                            // limit holds the MaxSpeed of the broken limit and
                                            // max_val the peak speed; both are shown in the
                                            // violations table as "limit / max".
                                            al.limit = speed_limits[j].MaxSpeed;
                                            al.max_val = cur_max;
                                            alarms.Add(al);

                                            // Resetting both values lets the next violating point
                                            // open a fresh run with its own peak.
                                            cur = DateTime.MinValue;
                                            cur_max = 0;
                                        }
                                    }
                                }
                                // A run still open when the track ends is closed at the last track
                                // point's time.
                                if (cur != DateTime.MinValue)
                                    alarms.Add(new shakeAlarm() { name = WebStatic.lang.translate("SpeedAlarmName", sess.Lang), start = cur, stop = track.coords[track.coords.Count - 1].dt, isSpeed = true, limit = speed_limits[j].MaxSpeed, max_val = cur_max });
                            }
                        }

                    }
                }
         
                // Per-type totals. In the coded path they grow by one per closed run; in the
                // counter path they grow by the counter value of each point.
                int heavy_brake_cnt = 0, sharp_acl_cnt = 0, lat_acl_cnt = 0;

                // Coded path: each shake sensor's values are read as a step signal, and every run
                // of the same non-zero code becomes one alarm.
                if (!using_13_sensors) {
                    //получим тревоги и тд
                    if (shake_sensors != null) {
                        foreach (Fsensor s in shake_sensors)
                        {
                            // Empty report type and parameters with a sensor argument fetch that
                            // sensor's raw values; a null result or the "Empty data" marker skips
                            // the sensor.
                            ApiParamValues param_values = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", s);
                            if (param_values == null)
                                continue;
                            if (param_values.result == "Empty data")
                                continue;
                            // prev_val is the code of the preceding point and prev_dt the start of
                            // the open run, with MinValue meaning none is open.
                            double prev_val = 0;
                            DateTime prev_dt = DateTime.MinValue;
                            foreach (ValuePoint p in param_values.vals) {
                                if (p.val != 0) {
                                    // A change from one non-zero code to another closes the run of
                                    // the old code at this point's time and opens a new run here.
                                    // Trace for codes 0,1,1,0 at t0..t3: t1 opens a run, t2
                                    // changes nothing, and t3 takes the zero branch and writes a
                                    // heavy-brake alarm from t1 to t3.
                                    if (prev_val != p.val) {
                                        if (prev_dt != DateTime.MinValue) {
                                            shakeAlarm al = new shakeAlarm();
                                            string alarm_name = "";
                                            // The type comes from the code of the run being closed
                                            // (prev_val), not from the current point. A code
                                            // outside 1 to 3 leaves alarm_name empty, so that run
                                            // is dropped without being counted.
                                            if (prev_val == 1)
                                            {
                                                heavy_brake_cnt++;
                                                alarm_name = "HeavyBrakeName";
                                                al.al_type = 1;
                                            }
                                            if (prev_val == 2)
                                            {
                                                sharp_acl_cnt++;
                                                alarm_name = "SharpAccelerationName";
                                                al.al_type = 2;
                                            }
                                            if (prev_val == 3)
                                            {
                                                lat_acl_cnt++;
                                                alarm_name = "LateralAccelerationName";
                                                al.al_type = 3;
                                            }

                                            al.start = prev_dt;
                                            al.stop = p.time;
                                            if (alarm_name != "")
                                            {
                                                al.name = WebStatic.lang.translate(alarm_name, sess.Lang);
                                                alarms.Add(al);
                                            }
                                        }
                                        prev_dt = p.time;
                                    }
                                    else if (prev_dt == DateTime.MinValue)
                                        prev_dt = p.time;
                                }
                                else {
                                    // A zero after a run closes it at the zero point's time, so
                                    // the alarm spans from the first point of the run to the first
                                    // point after it.
                                    if (prev_dt != DateTime.MinValue) {
                                        shakeAlarm al = new shakeAlarm();
                                        string alarm_name = "";
                                        if (prev_val == 1)
                                        {
                                            heavy_brake_cnt++;
                                            alarm_name = "HeavyBrakeName";
                                            al.al_type = 1;
                                        }
                                        if (prev_val == 2)
                                        {
                                            sharp_acl_cnt++;
                                            alarm_name = "SharpAccelerationName";
                                            al.al_type = 2;
                                        }
                                        if (prev_val == 3)
                                        {
                                            lat_acl_cnt++;
                                            alarm_name = "LateralAccelerationName";
                                            al.al_type = 3;
                                        }

                                        al.start = prev_dt;
                                        al.stop = p.time;
                                        if (alarm_name != "")
                                        {
                                            al.name = WebStatic.lang.translate(alarm_name, sess.Lang);
                                            alarms.Add(al);
                                        }
                                        prev_dt = DateTime.MinValue;
                                    }
                                }
                                // Updated for every point, zeros included, so the next comparison
                                // always sees the immediately preceding code.
                                prev_val = p.val;
                            }

                            // A run still open after the last value is closed at the time of that
                            // last value.
                            if (prev_dt != DateTime.MinValue) {
                                shakeAlarm al = new shakeAlarm();
                                string alarm_name = "";
                                if (prev_val == 1)
                                {
                                    heavy_brake_cnt++;
                                    alarm_name = "HeavyBrakeName";
                                    al.al_type = 1;
                                }
                                if (prev_val == 2)
                                {
                                    sharp_acl_cnt++;
                                    alarm_name = "SharpAccelerationName";
                                    al.al_type = 2;
                                }
                                if (prev_val == 3)
                                {
                                    lat_acl_cnt++;
                                    alarm_name = "LateralAccelerationName";
                                    al.al_type = 3;
                                }

                                al.start = prev_dt;
                                al.stop = param_values.vals[param_values.vals.Count - 1].time;
                                if (alarm_name != "")
                                {
                                    al.name = WebStatic.lang.translate(alarm_name, sess.Lang);
                                    alarms.Add(al);
                                }
                                prev_dt = DateTime.MinValue;
                            }
                        }
                    }
                }
                else {

                    //сначала посчитаем ускорения
                    if (acc_sensor != null)
                    {
                        // -1000 matches shakeAlarm's "no value" marker. A di_threshold property
                        // that is empty or "0" keeps that marker. Only a positive parsed threshold
                        // turns on three things: limit display, peak tracking from the input
                        // sensor, and merging of consecutive non-zero points.
                        double di_threshold = -1000;
                        string param = acc_sensor.getSensorsProperty("di_threshold");
                        if (!string.IsNullOrEmpty(param) && param != "0")
                        {
                            di_threshold = WebStatic.StrToDbl(param);
                        }

                        // Counter values per point; a value of n means n events at that point's
                        // time.
                        ApiParamValues param_values = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", acc_sensor);
                        if (param_values != null && param_values.result != "Empty data")
                        {
                           
                            // began stays true while consecutive non-zero points are merged into
                            // the last alarm. It is set only when a positive threshold exists, so
                            // without one every non-zero point creates its own alarm entries.
                            bool began = false;
                            foreach (ValuePoint p in param_values.vals)
                            {
                                // The total grows by the counter value even for points merged into
                                // an existing alarm, so it can exceed the number of alarm entries.
                                sharp_acl_cnt += (int)p.val;
                                if (p.val > 0)
                                {
                                    if (began)
                                    {
                                        // Merging extends the most recently added alarm, which
                                        // within this loop is the one this sensor opened, and
                                        // raises its peak with the input sensor's value at this
                                        // point.
                                        alarms[alarms.Count - 1].stop= p.time;
                                        if (di_threshold > 0)
                                        {
                                            try
                                            {
                                                // The peak is read from the counter sensor's first
                                                // input sensor at the exact point time; any failure
                                                // here, such as a missing input sensor, is swallowed
                                                // and the peak is left as it was.
                                                ApiParamValues acc_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_sensor.InSensors[0].SensorIn);
                                                if (acc_param_values != null && acc_param_values.vals.Count > 0)
                                                {
                                                    alarms[alarms.Count - 1].max_val = Math.Max(alarms[alarms.Count - 1].max_val, acc_param_values.vals[0].val);
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                    else
                                    { 
                                        shakeAlarm al = new shakeAlarm();
                                        al.start = p.time;
                                        al.stop = p.time;
                                        al.name = WebStatic.lang.translate("SharpAccelerationName", sess.Lang);
                                        al.al_type = 2;

                                        // With an acc_x_max companion sensor, its value at the
                                        // event time gives the initial peak; without it max_val
                                        // stays -1000 and prints as "-".
                                        if (acc_x_max != null)
                                        {
                                            ApiParamValues acc_max_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_x_max);
                                            if (acc_max_param_values != null && acc_max_param_values.vals.Count > 0)
                                                al.max_val = acc_max_param_values.vals[0].val;
                                        }

                                        // With a threshold, the limit is stored for display and
                                        // the higher of the companion peak and the input sensor
                                        // value is kept.
                                        if (di_threshold > 0)
                                        {
                                            al.limit = di_threshold;
                                            try
                                            {
                                                ApiParamValues acc_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_sensor.InSensors[0].SensorIn);
                                                if (acc_param_values != null && acc_param_values.vals.Count > 0)
                                                {
                                                    al.max_val = Math.Max(al.max_val, acc_param_values.vals[0].val);
                                                }
                                            }
                                            catch { }
                                            began = true;
                                        }                                            

                                        // The same alarm object is added p.val times; a value of
                                        // 3, for example, adds three entries that refer to one
                                        // object. A later stop or peak update through
                                        // alarms[alarms.Count - 1] therefore changes every copy.
                                        for (int i = 1; i <= p.val; i++)
                                            alarms.Add(al);
                                    }
                                }
                                else began = false;
                            }
                        }
                    }

                    //теперь торможения                                  
                    if (brake_sensor != null)
                    {
                        // Braking uses the same threshold rules as acceleration; its alarms are
                        // type 1.
                        double di_threshold = -1000;
                        string param = brake_sensor.getSensorsProperty("di_threshold");
                        if (!string.IsNullOrEmpty(param) && param != "0")
                        {
                            di_threshold = WebStatic.StrToDbl(param);
                        }

                        ApiParamValues param_values = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", brake_sensor);
                        if (param_values != null && param_values.result != "Empty data")
                        {
                            bool began = false;
                            foreach (ValuePoint p in param_values.vals)
                            {
                                // Same counting as acceleration: the total grows by each point's
                                // value, merged points included.
                                heavy_brake_cnt += (int)p.val;
                                if (p.val > 0)
                                {
                                    if (began)
                                    {
                                        alarms[alarms.Count - 1].stop = p.time;
                                        if (di_threshold > 0)
                                        {
                                            try
                                            {
                                                ApiParamValues brake_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", brake_sensor.InSensors[0].SensorIn);
                                                if (brake_param_values != null && brake_param_values.vals.Count > 0)
                                                {
                                                    alarms[alarms.Count - 1].max_val = Math.Max(alarms[alarms.Count - 1].max_val, brake_param_values.vals[0].val);
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                    else
                                    {
                                        shakeAlarm al = new shakeAlarm();
                                        al.start = p.time;
                                        al.stop = p.time;
                                        al.name = WebStatic.lang.translate("HeavyBrakeName", sess.Lang);
                                        al.al_type = 1;

                                        // The initial peak for braking comes from the acc_x_min
                                        // companion rather than acc_x_max.
                                        if (acc_x_min != null)
                                        {
                                            ApiParamValues brake_min_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_x_min);
                                            if (brake_min_param_values != null && brake_min_param_values.vals.Count > 0)
                                                al.max_val = brake_min_param_values.vals[0].val;
                                        }

                                        // Math.Max below compares raw signed values, so the
                                        // braking peak is whichever of the minimum companion and
                                        // the input reading is numerically larger.
                                        if (di_threshold > 0)
                                        {   
                                            al.limit = di_threshold;
                                            try
                                            {
                                                ApiParamValues brake_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", brake_sensor.InSensors[0].SensorIn);
                                                if (brake_param_values != null && brake_param_values.vals.Count > 0)
                                                {
                                                    al.max_val= Math.Max(al.max_val, brake_param_values.vals[0].val);
                                                }
                                            }
                                            catch { }
                                            began = true;
                                        }                                            

                                        for (int i = 1; i <= p.val; i++)
                                            alarms.Add(al);
                                    }
                                }
                                else began = false;
                            }
                        }
                    }

                    //теперь боковое ускорение 
                    if (acc_y_sensor != null)
                    {
                      
                        // Lateral acceleration alarms are type 3; here the threshold property is
                        // read only after data was found.
                        ApiParamValues param_values = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", acc_y_sensor);
                        // Unlike the two blocks above, the threshold lookup sits inside this
                        // check, so it is skipped when the sensor has no data.
                        if (param_values != null && param_values.result != "Empty data")
                        {
                            double di_threshold = -1000;
                            string param = acc_y_sensor.getSensorsProperty("di_threshold");
                            if (!string.IsNullOrEmpty(param) && param != "0")
                            {
                                di_threshold = WebStatic.StrToDbl(param);
                            }

                            bool began = false;
                            foreach (ValuePoint p in param_values.vals)
                            {
                                lat_acl_cnt += (int)p.val;
                                if (p.val > 0)
                                {
                                    if (began)
                                    {
                                        alarms[alarms.Count - 1].stop = p.time;
                                        if (di_threshold > 0)
                                        {
                                            try
                                            {
                                                ApiParamValues acc_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_y_sensor.InSensors[0].SensorIn);
                                                if (acc_param_values != null && acc_param_values.vals.Count > 0)
                                                {
                                                    alarms[alarms.Count - 1].max_val = Math.Max(alarms[alarms.Count - 1].max_val, acc_param_values.vals[0].val);
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                    else
                                    {                                        
                                        shakeAlarm al = new shakeAlarm();                                    
                                        al.start = p.time;
                                        al.stop = p.time;
                                        al.name = WebStatic.lang.translate("LateralAccelerationName", sess.Lang);
                                        al.al_type = 3;

                                        // The peak is the larger absolute value of the lateral max
                                        // and min companions at the event time, e.g. max 0.31 and
                                        // min -0.42 give 0.42. Both companions must exist and
                                        // return data.
                                        if (acc_y_max != null && acc_y_min != null)
                                        {
                                            ApiParamValues alat_max_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_y_max);
                                            ApiParamValues alat_min_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_y_min);
                                            if ((alat_max_param_values != null) && (alat_max_param_values.vals.Count > 0) && 
                                                (alat_min_param_values != null) && (alat_min_param_values.vals.Count > 0))
                                                al.max_val = Math.Max(Math.Abs(alat_max_param_values.vals[0].val), Math.Abs(alat_min_param_values.vals[0].val));
                                        }

                                        // When a threshold exists, the input sensor's value at
                                        // this point becomes the peak, replacing the
                                        // companion-based value instead of being combined with it.
                                        if (di_threshold > 0)
                                        {

                                            al.limit = WebStatic.StrToDbl(di_threshold);
                                            try
                                            {
                                                ApiParamValues acc_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_y_sensor.InSensors[0].SensorIn);
                                                if (acc_param_values != null && acc_param_values.vals.Count > 0)
                                                {
                                                    al.max_val = acc_param_values.vals[0].val;
                                                }
                                            }
                                            catch { }
                                            began = true;
                                        }       
                                        // As above, the one alarm object is added once per counted
                                        // event.
                                        for (int i= 1; i <= p.val; i++)
                                            alarms.Add(al);
                                    }
                                }
                                else began = false;
                            }
                        }
                    }                   
                }

                //driver info
                Fsensor rfid_sensor = obj.reports_manager.getSensor4Report("rfid");
                // RFID periods give the driver split; only the first returned period is compared
                // with start below.
                List<RFIDPeriods> rfids = new List<RFIDPeriods>();
                if (rfid_sensor != null) {
                    rfids = (List<RFIDPeriods>)obj.reports_manager.getReportData(start, stop, "periods", "periods", rfid_sensor);
                }

                // With no RFID sensor or no periods, the whole range becomes one period for an
                // unknown driver with rfid "0".
                if (rfids == null || rfids.Count == 0) {
                    rfids = new List<RFIDPeriods>();
                    
                    RFIDPeriods no = new RFIDPeriods();
                    no.fio = WebStatic.lang.translate("UnknownDriver", sess.Lang);
                    no.obj_name = obj.object_name;
                    no.oid = obj.oid;
                    // rfid "0" marks unknown-driver periods; getByRFID groups on this string, so
                    // unknown periods of all objects fall into one driver group.
                    no.rfid = "0";
                    no.start = start;
                    no.stop = stop;
                    
                    rfids.Add(no);
                }
                else {
                    // Only the gap before the first RFID period is filled with an unknown-driver
                    // period; alarms in gaps between or after periods belong to no period.
                    if (rfids[0].start > start) {
                        RFIDPeriods no = new RFIDPeriods();
                        no.fio = WebStatic.lang.translate("UnknownDriver", sess.Lang);
                        no.obj_name = obj.object_name;
                        no.oid = obj.oid;
                        no.rfid = "0";
                        no.start = start;
                        no.stop = rfids[0].start;
                        rfids.Insert(0, no);
                    }
                }

                // Each period gets its own alarms, mileage, speed totals and belt/beam figures,
                // and is appended to res in RFID order.
                foreach (RFIDPeriods rfid in rfids) {

                    driverPeriodInfo dinfo = new driverPeriodInfo();
                    dinfo.period_start = rfid.start;
                    dinfo.period_stop = rfid.stop;
                    // Must run after period_start and period_stop are set, since the filter reads
                    // them; an alarm starting exactly on a shared boundary is included in both
                    // neighbouring periods.
                    dinfo.filterAlarms(alarms);

                    // The mileage report is fetched again per period so that distance and moving
                    // time match that driver's interval.
                    RepProbeg iprobeg = (RepProbeg)obj.reports_manager.getReportData(rfid.start, rfid.stop, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone);
                    if (iprobeg != null && iprobeg.Total != null) {
                        // Distance is the report total divided by 1000, the scale the per-100
                        // figures in getReport are based on.
                        dinfo.dist = iprobeg.Total.probeg / 1000;
                        dinfo.move_secs = iprobeg.Total.duration;
                    }
                    // rfid and obj_name/oid are the keys the list overload of getReport groups by.
                    dinfo.rfid = rfid.rfid;
                    dinfo.driver_name = rfid.fio;
                    dinfo.obj_name = obj.object_name;
                    dinfo.oid = obj_uid;
                    // Must follow filterAlarms, because it sums the speed alarms (al_type 0) of
                    // the filtered list.
                    dinfo.countSpeedInfo();

                    //доп тревоги, пропущены ремень или ближний свет
                    List<Fsensor> belt_sensors = obj.reports_manager.getSensorList4Report("seatbelt");
                    List<Fsensor> beam_sensors = obj.reports_manager.getSensorList4Report("lowbeam");


                    // Belt and low-beam checks run only when one of these sensor kinds exists;
                    // otherwise the belt, beam and move_count fields stay 0.
                    if (belt_sensors.Count > 0|| beam_sensors.Count > 0) {

                        // min_stop_time is in minutes, defaulting to 5.
                        string param = obj.getObjectProperty("min_stop_time");
                        if (string.IsNullOrEmpty(param)) param = "5";

                        // Falls back to 300 seconds when parsing fails. Example: "10" gives dt =
                        // 600, so stops shorter than 10 minutes are dropped and the movement
                        // around them counts as one move period.
                        int dt = 300;
                        try { dt = Convert.ToInt32(param) * 60; } catch { dt = 300; }

                        RepStops stops = (RepStops)obj.reports_manager.getReportData(rfid.start, rfid.stop, "repstops", "repstops=" + dt.ToString() + ";dtz=" + sess.Time_zone);
                        // The stops report receives the minimum stop length as a parameter, and
                        // the result is filtered again by the same length before use.
                        stops.filterByMinTime((uint)dt);

                        // Move periods are the parts of the driver period not covered by stops;
                        // each entry has a start dt and an ign_duration in seconds.
                        ApiRepDI move_periods = obj.reports_manager.getInvertedPeriods(rfid.start, rfid.stop, stops.convertToRepDI());

                        // Collectors for off intervals found across all move periods and all
                        // sensors of each kind.
                        ApiRepDI move_wo_belt = new ApiRepDI();
                        ApiRepDI move_wo_beam = new ApiRepDI();

                        for (int m = 0; m < move_periods.Igns.Count; m++) {
                            foreach (Fsensor belt_sensor in belt_sensors)
                            {
                                // The motohours report gives the intervals in which the sensor is
                                // on; inverting it over the driver period yields the intervals in
                                // which it is off.
                                ApiRepDI belt_data = (ApiRepDI)obj.reports_manager.getReportData(rfid.start, rfid.stop, "motohours", "motohours;dtz=" + sess.Time_zone, belt_sensor);
                               
                                ApiRepDI belt_data_invert = obj.reports_manager.getInvertedPeriods(rfid.start, rfid.stop, belt_data);
                                // getEditedPeriods receives the move period's start and its start
                                // plus ign_duration, yielding the off intervals within this move.
                                belt_data_invert = obj.reports_manager.getEditedPeriods(move_periods.Igns[m].dt, move_periods.Igns[m].dt.AddSeconds(move_periods.Igns[m].ign_duration), belt_data_invert);
                                for (int mi = 0; mi < belt_data_invert.Igns.Count; mi++)
                                {
                                    // Only off intervals longer than 30 seconds count: 25 seconds
                                    // without the belt is ignored, 31 seconds is counted once.
                                    if (belt_data_invert.Igns[mi].ign_duration > 30)
                                        move_wo_belt.Igns.Add(belt_data_invert.Igns[mi]);
                                }
                            }

                            // Low-beam sensors go through the same steps as the belt sensors; the
                            // local names are reused, but the results go to move_wo_beam.
                            foreach (Fsensor beam_sensor in beam_sensors)
                            {

                                ApiRepDI belt_data = (ApiRepDI)obj.reports_manager.getReportData(rfid.start, rfid.stop, "motohours", "motohours;dtz=" + sess.Time_zone, beam_sensor);
                                ApiRepDI belt_data_invert = obj.reports_manager.getInvertedPeriods(rfid.start, rfid.stop, belt_data);
                                belt_data_invert = obj.reports_manager.getEditedPeriods(move_periods.Igns[m].dt, move_periods.Igns[m].dt.AddSeconds(move_periods.Igns[m].ign_duration), belt_data_invert);
                                for (int mi = 0; mi < belt_data_invert.Igns.Count; mi++)
                                {
                                    if (belt_data_invert.Igns[mi].ign_duration > 30)
                                        move_wo_beam.Igns.Add(belt_data_invert.Igns[mi]);
                                }
                            }
                        }

                        // Counts are numbers of off intervals over 30 seconds. With several
                        // sensors of one kind, each sensor's intervals are added separately, and
                        // their durations are summed by getDuration.
                        dinfo.move_wo_belt_secs= obj.reports_manager.getDuration(move_wo_belt);
                        dinfo.move_wo_belt = move_wo_belt.Igns.Count;
                        dinfo.move_wo_beam_secs = obj.reports_manager.getDuration(move_wo_beam);
                        dinfo.move_wo_beam = move_wo_beam.Igns.Count;
                        // Number of move periods, shown next to how many lacked the belt or low
                        // beam.
                        dinfo.move_count = move_periods.Igns.Count;
                    }

                    res.Add(dinfo);
                }





                // Address lookup runs after all periods are built and walks each period's filtered
                // alarms, so an alarm held in several periods is looked up once per occurrence.
                if (needAlarmsAddress) {
                    FMAclient aco = new FMAclient(worker, sess.Current_company, sess.Lang);
                    foreach (driverPeriodInfo dinfo in res)
                    {
                        foreach (shakeAlarm al in dinfo.alarms)
                        {
                            // "No_gps" is replaced below whenever a GPS sensor exists, which is
                            // always the case once this point is reached.
                            string street = WebStatic.lang.translate("No_gps", sess.Lang);
                            string click_data = "";
                            if (gps_sensor != null)
                            {
                                GPSinfo point = null;
                                // Alarms with an unset start or stop get no position and end with
                                // "NoData".
                                if (al.start > DateTime.MinValue && al.stop > DateTime.MinValue)
                                {
                                    // The first GPS fix between the alarm's start and one second
                                    // after its stop gives the position; the extra second keeps
                                    // the range non-empty for alarms whose start equals their
                                    // stop.
                                    point = (GPSinfo)obj.reports_manager.getReportData(al.start, al.stop.AddSeconds(1), "firstgpsinfo", "firstgpsinfo");
                                    // Speed alarms get a 'track' click action with their start and
                                    // stop, whether or not a GPS point is found.
                                    if (al.isSpeed)
                                        click_data = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, al.start.ToString(WebStatic.datePatt), al.stop.ToString(WebStatic.datePatt), table2_widths.Count);

                                }
                                // Without a fix the address becomes "NoData", and non-speed alarms
                                // keep an empty click action.
                                if (point != null)
                                {
                                    street = aco.getAddress(point.lat, point.lon);
                                    // Other alarms get a 'parking' click action with longitude,
                                    // then latitude. Both are rounded to 5 decimals and printed
                                    // with 6 in en-US format, so the separator is always a dot;
                                    // e.g. 37.617349 becomes "37.617300".
                                    if (!al.isSpeed)
                                        click_data = string.Format("'parking','{0}','{1}','{2}','{3}'",
                                            obj_uid,
                                            Math.Round(point.lon, 5).ToString("0.000000", new CultureInfo("en-US")),
                                            Math.Round(point.lat, 5).ToString("0.000000", new CultureInfo("en-US")),
                                            table2_widths.Count);                                  
                                }
                                else
                                    street = WebStatic.lang.translate("NoData", sess.Lang);
                            }
                            // Stored on the alarm object, so every duplicate entry of a counter
                            // alarm shows the same address.
                            al.address = street;
                            al.click_data = click_data;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure drops the whole object's result: null is returned, unlike the empty
                // list for an object without movement.
                worker.AddError("getReportInfo in ShakeReport. obj_uid=" + obj_uid.ToString(), e);
                return null;
            }

            return res;
        }


        /// <summary>
        /// Renders driverPeriodInfo entries, possibly from several objects, into one report. With
        /// group_by_driver false, each object gets a header with its periods; with true, each rfid
        /// value gets a header with all its periods across objects. Periods without movement are
        /// skipped. Every other period gets a summary table and, when showAlarms is set, a
        /// violations table. Errors are logged and the partly built report is returned.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, fmSession sess, bool showAlarms, List<driverPeriodInfo> info, bool group_by_driver) {
            Structure report = new Structure();


            try
            {
                // Period line of the report: both ends are shifted by the session's time-zone
                // hours and followed by the GMT suffix.
                report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang)
                    + Structure.GetGMTStringForReport(sess.Time_zone);

                report.rep_name = WebStatic.lang.translate("ShakeReport", sess.Lang);

                int table2_full_width = 0;
                foreach (int i in table1_widths)
                    table2_full_width += i;

                // Sum of the violations table widths (900), used as the width of its header row
                // style.
                int alarm_full_width = 0;
                foreach (int i in table2_widths)
                    alarm_full_width += i;

                // One style object is shared by every group header and period title row; its
                // font_size is changed between uses.
                CSSStyle obj_style = new CSSStyle();
                obj_style.colspan = table1_widths.Count;
                obj_style.bg_color = "#D7E4F2";
                obj_style.font_size = "14";

                // Keys of groups already written, either oid strings or rfid values depending on
                // the mode. Each group is emitted once, at the position of its first member in
                // info.
                List<string> used_elements =new List<string>();


                // Iterating info and skipping seen keys preserves first-appearance order of groups
                // while each group collects all its members.
                foreach (driverPeriodInfo mainI in info) {
                    List<driverPeriodInfo> infos = new List<driverPeriodInfo>();           

                    string rep_header = "";
                    // Grouping by object: the header is the object name and each period title
                    // shows the driver.
                    if (!group_by_driver)
                    {
                        if (used_elements.Contains(mainI.oid.ToString())) continue;

                        // All periods of this object, in info order; they are sorted by start
                        // below.
                        infos = driverPeriodInfo.getByOid(info, mainI.oid);

                        rep_header = mainI.obj_name;
                        used_elements.Add(mainI.oid.ToString());
                    }
                    else {
                        if (used_elements.Contains(mainI.rfid)) continue;

                        // rfid "0" gathers every unknown-driver period into a single group.
                        infos = driverPeriodInfo.getByRFID(info, mainI.rfid);

                        rep_header = mainI.driver_name;
                        used_elements.Add(mainI.rfid);
                    }

                    // A one-row table carries the group header spanning the four summary columns.
                    Table tbl_obj = new Table();
                    tbl_obj.style.font_color = "#4c4c4c";

                    obj_style.font_bold = true;
                    obj_style.font_size = "14";

                    tbl_obj.rows.Add(new TableRow(new List<string> { rep_header }, obj_style));
                    tbl_obj.setWidthToCells(table1_widths);

                    report.items.Add(new itemClass(tbl_obj));
                    // Cleared so that period title rows built later from obj_style carry no font
                    // size.
                    obj_style.font_size = string.Empty;

                    // Periods inside a group are shown in time order.
                    infos = infos.OrderBy(x => x.period_start).ToList();

                    foreach (driverPeriodInfo dinfo in infos) {

                        // Counters for one period. Types are recounted from the period's alarm
                        // list, so speed alarms (type 0) and each duplicate entry of a counter
                        // alarm count once each.
                        int cnt_medium_brake = 0, cnt_shurp_acl = 0, cnt_lat_acl = 0;
                        double alarm_speed_secs = 0;
                        int ignd = 0;
                        double dist = 0;
                        int  cnt_speed = 0;
                        double speed_perc = 0;
                        List<shakeAlarm> al_list = new List<shakeAlarm>();

                        // al_list keeps every entry, duplicates included, for the violations
                        // table.
                        if (dinfo.alarms.Count > 0)
                        {
                            al_list.AddRange(dinfo.alarms);
                            for (int i = 0; i < dinfo.alarms.Count; i++)
                            {
                                if (dinfo.alarms[i].al_type == 0) cnt_speed++;
                                if (dinfo.alarms[i].al_type == 1) cnt_medium_brake++;
                                if (dinfo.alarms[i].al_type == 2) cnt_shurp_acl++;
                                if (dinfo.alarms[i].al_type == 3) cnt_lat_acl++;
                            }
                        }
                        // Moving time and distance come from the per-period mileage report fetched
                        // in getReportInfo.
                        alarm_speed_secs += dinfo.speed_secs;
                        ignd += dinfo.move_secs;
                        dist += dinfo.dist;                        

                        // A period without moving time produces no tables, which also keeps the
                        // percentages below from dividing by zero.
                        if (dinfo.move_secs == 0) {//нет движения - нет и показателей качества                            
                            continue;
                        }

                        // Share of moving time spent over a speed limit; 90 s of speed alarms over
                        // 1800 s of moving gives 5.0.
                        speed_perc= Math.Round(alarm_speed_secs/ ignd * 100, 1);
                        //дополнительные нарушения
                        double perc_move_wo_belt = Math.Round((double)dinfo.move_wo_belt_secs / (double)ignd  * 100, 1);
                        // Belt and beam shares use the same moving time as denominator; 180 s
                        // without a belt over 1800 s gives 10.0.
                        double perc_move_wo_beam = Math.Round((double)dinfo.move_wo_beam_secs / (double)ignd * 100, 1);

                        //таблица показателей качества
                        double cnt_medium_brake_100 = 0;
                        // Event rates per 100 units of distance stay 0 when the distance is 0; 3
                        // brakes over 150 km give 3 * 100 / 150 = 2.0.
                        double cnt_lat_acl_100 = 0;
                        double cnt_shurp_acl_100 = 0;
                        double cnt_speed_100 = 0;

                        if (dist > 0) {
                            cnt_medium_brake_100 = Math.Round((double)cnt_medium_brake * 100 / dist, 2);
                            cnt_lat_acl_100 = Math.Round((double)cnt_lat_acl / dist * 100, 2);
                            cnt_shurp_acl_100 = Math.Round((double)cnt_shurp_acl / dist * 100, 2);
                            cnt_speed_100 = Math.Round((double)cnt_speed / dist * 100, 2);
                        }

                        //оценка качества
                        double comp_perc = 100 - cnt_medium_brake_100 - cnt_lat_acl_100 - cnt_shurp_acl_100 - speed_perc - perc_move_wo_belt - perc_move_wo_beam;
                        // comp_perc is 100 minus three event rates and three time shares, clamped
                        // at 0. Example: brake rate 2, lateral 0, sharp 1, speed share 5, belt 0,
                        // beam 0 give 92, which is coloured LightGreen.
                        if (comp_perc < 0) comp_perc = 0;
                        // Scores of 90 and above are LightGreen, 70 up to 90 GreenYellow, and
                        // below 70 LightPink.
                        string qual_color = CSSStyle.colorToHex(Color.LightGreen);
                        if (comp_perc < 90) qual_color = CSSStyle.colorToHex(Color.GreenYellow);
                        if (comp_perc < 70) qual_color = CSSStyle.colorToHex(Color.LightPink);


                        Table tbl_info = new Table();
                        tbl_info.style.font_color = "#4c4c4c";

                        // Period title: the driver name when grouped by object, or the object name
                        // when grouped by driver, followed by the local start and end times.
                        TableRow tr_1 = new TableRow(new List<string>(){
                                  String.Format("{0} ({1} - {2})",!group_by_driver? dinfo.driver_name: dinfo.obj_name, worker.GetCultureDateTime(dinfo.period_start.AddHours(sess.Time_zone), sess.Lang),worker.GetCultureDateTime(dinfo.period_stop.AddHours(sess.Time_zone), sess.Lang))
                            },obj_style);
                        // The title spans all four columns and drops the shared header background.
                        tr_1.cells[0].style.colspan = table1_widths.Count;
                        tr_1.cells[0].style.bg_color = "";
                        tbl_info.rows.Add(tr_1);
                        tbl_info.setWidthToCells(table1_widths);

                        report.items.Add(new itemClass(tbl_info));


                        // First summary row, in bold: distance rounded to one decimal and the
                        // quality score in its colour.
                        TableRow tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("Mileage", sess.Lang), Math.Round(dist, 1).ToString(), WebStatic.lang.translate("BalancedQualityPercent", sess.Lang), Math.Round(comp_perc, 1).ToString() 
                        }, new CSSStyle(true));
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[3].style.bg_color = qual_color;
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);


                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("SharpAccelerationAll", sess.Lang), cnt_shurp_acl.ToString(), WebStatic.lang.translate("SharpAcceleration100km", sess.Lang), Math.Round(cnt_shurp_acl_100, 1).ToString() 
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);

                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("HeavyBrakeAll", sess.Lang), cnt_medium_brake.ToString(), WebStatic.lang.translate("HeavyBrake100km", sess.Lang), Math.Round(cnt_medium_brake_100, 1).ToString() 
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);


                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("LateralAccelerationAll", sess.Lang), cnt_lat_acl.ToString(), WebStatic.lang.translate("LateralAcceleration100km", sess.Lang), Math.Round(cnt_lat_acl_100, 1).ToString() 
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);

                        // Speed alarm time is formatted from whole seconds; the share beside it is
                        // speed_perc as already rounded.
                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("SpeedAlarmTime", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(alarm_speed_secs), sess.Lang), WebStatic.lang.translate("SpeedAlarmPercent", sess.Lang), speed_perc.ToString() 
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);


                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("SpeedAlarmAll", sess.Lang), cnt_speed.ToString(), WebStatic.lang.translate("MoveTimeWOSeatBelt", sess.Lang)+ " (%)", Math.Round(perc_move_wo_belt, 1).ToString()  
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);

                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("TimeDriving", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(ignd), sess.Lang), WebStatic.lang.translate("MoveTimeWOLowBeam", sess.Lang) + " (%)", Math.Round(perc_move_wo_beam, 1).ToString()
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);

                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("MoveTimeWOSeatBelt", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(dinfo.move_wo_belt_secs), sess.Lang), "", "" 
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);

                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("MoveTimeWOLowBeam", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(dinfo.move_wo_beam_secs), sess.Lang), "", "" 
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);

                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("MovesTotal", sess.Lang), dinfo.move_count.ToString(), "", "" 
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);

                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("MovesWOSeatBelt", sess.Lang), dinfo.move_wo_belt.ToString(), "", "" 
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);

                        tr = new TableRow(new List<string> { 
                                WebStatic.lang.translate("MovesWOLowBeam", sess.Lang), dinfo.move_wo_beam.ToString(), "", "" 
                        }, new CSSStyle());
                        tr.cells[1].style.align = "center";
                        tr.cells[3].style.align = "center";
                        tr.cells[0].style.align = "left";
                        tr.cells[2].style.align = "left";
                        tbl_info.rows.Add(tr);


                        // The violations table lists the period's alarms ordered by start; its
                        // title row spans all six columns and shows the entry count, duplicate
                        // counter entries included.
                        if (showAlarms && al_list.Count > 0) {

                            al_list = al_list.OrderBy(x => x.start).ToList();

                            Table tbl_violation = new Table();
                            tbl_violation.name = WebStatic.lang.translate("Violations", sess.Lang) + string.Format(" ({0}: {1})", WebStatic.lang.translate("InTotal", sess.Lang), al_list.Count);
                            tbl_violation.header = 1;

                            CSSStyle tbl_style = new CSSStyle();
                            tbl_style.font_color = "#4c4c4c";
                            tbl_style.font_bold = true;
                            tbl_style.width = alarm_full_width;
                            tbl_violation.style.margin = "5 0 15 0";

                            // Title row centred, in bold, at font size 14.
                            TableRow tr_vibr = new TableRow(new List<string> { tbl_violation.name }, new CSSStyle(true));
                            tr_vibr.style.align = "center";
                            tr_vibr.cells[0].style.font_size = "14";
                            tr_vibr.cells[0].style.colspan = table2_widths.Count;
                            tbl_violation.rows.Add(tr_vibr);

                            // The second column pairs the threshold or speed limit with the
                            // measured peak.
                            TableRow vibr_headers = new TableRow(new List<string> { WebStatic.lang.translate("ViolationName", sess.Lang), 
                                        WebStatic.lang.translate("property_di_threshold_name", sess.Lang) + " / " + WebStatic.lang.translate("MaxValueShort", sess.Lang),  
                                        WebStatic.lang.translate("BeginTime", sess.Lang), WebStatic.lang.translate("EndTime", sess.Lang), 
                                        WebStatic.lang.translate("ViolationDuration", sess.Lang),
                                        WebStatic.lang.translate("Address", sess.Lang)
                                    }, tbl_style);
                            tbl_violation.rows.Add(vibr_headers);

                            FMAclient aco = new FMAclient(worker, sess.Current_company, sess.Lang);
                            // Addresses come from al.address, which getReportInfo fills only when
                            // needAlarmsAddress was set; otherwise that column stays empty.
                            foreach (shakeAlarm al in al_list)
                            {
                                // -1000 marks an unset value and prints "-". Limits show 2
                                // decimals, speed peaks 1 decimal, and other peaks 2 decimals with
                                // " G", e.g. 0.4321 becomes "0.43 G".
                                string limit = al.limit == -1000 ? "-" : WebStatic.doubleToStr(al.limit, 2);
                                string max_val = al.max_val ==-1000  ? "-" :WebStatic.doubleToStr(al.max_val, 1);
                                if (!al.isSpeed) max_val = al.max_val == -1000 ? "-" : WebStatic.doubleToStr(al.max_val, 2) + " G";
                                
                                // Duration is shown only when stop differs from start, so
                                // single-point events show " - ".
                                TableRow tr_data = new TableRow(
                                    new List<string>{
                                        al.name, limit  + " / " + max_val, 
                                        worker.GetCultureDateTime(al.start.AddHours(sess.Time_zone), sess.Lang),
                                        worker.GetCultureDateTime(al.stop.AddHours(sess.Time_zone), sess.Lang),
                                        (al.stop != al.start ? WebStatic.ToStringTime(Convert.ToInt64((al.stop - al.start).TotalSeconds), sess.Lang) : " - "),
                                        al.address }, new CSSStyle());
                                // The click action built during address lookup travels with the
                                // row.
                                tr_data.clickData = al.click_data;
                                tbl_violation.rows.Add(tr_data);
                            }

                            // Widths are applied after all rows exist so every cell receives its
                            // column width.
                            tbl_violation.setWidthToCells(table2_widths);
                            report.items.Add(new itemClass(tbl_violation));
                        }
                        tbl_info.setWidthToCells(table1_widths);
                    }
                }
            }
            catch (Exception e)
            {
                worker.AddError("getShakeReport2".ToString(), e);
            }
            return report;
        }


        /// <summary>
        /// Single-object variant that writes into the given report. It computes totals for the
        /// whole range without driver periods or belt and beam data, then adds a summary table and
        /// an optional violations table. It returns early with a message row when the object has no
        /// shake or counter sensors, or no moving time. A missing object returns the report with
        /// only the period text and name set.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, bool showAlarms)
        {
            // Local lists with the same values as the static fields; this method reads only these.
            List<int> table1_widths = new List<int> { 340, 110, 340, 110 };
            List<int> table2_widths = new List<int> { 150, 150, 140, 140, 130, 190 };            
                                  
            try
            {
                report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang)
                    + Structure.GetGMTStringForReport(sess.Time_zone);

                report.rep_name = WebStatic.lang.translate("ShakeReport", sess.Lang);

                int table2_full_width = 0;
                foreach (int i in table1_widths)
                    table2_full_width += i;

                int alarm_full_width = 0;
                foreach (int i in table2_widths)
                    alarm_full_width += i;

                Table tbl_obj = new Table();
                tbl_obj.style.font_color = "#4c4c4c";

                // The period text and report name are set before this check, so a missing object
                // still yields a titled, empty report.
                FObject obj = OM.getObject(obj_uid);
                if (obj == null)
                    return report;
                
                CSSStyle obj_style = new CSSStyle();
                obj_style.colspan = table1_widths.Count;
                obj_style.bg_color = "#D7E4F2";
                obj_style.font_size = "14";

                tbl_obj.rows.Add(new TableRow(new List<string> { obj.object_name }, obj_style));
                obj_style.font_size = string.Empty;

                report.items.Add(new itemClass(tbl_obj));

                Fsensor acc_sensor = obj.reports_manager.getSensor4Report("cnt_acc");
                Fsensor brake_sensor = obj.reports_manager.getSensor4Report("cnt_brake");
                Fsensor acc_y_sensor = obj.reports_manager.getSensor4Report("cnt_acc_y");

                Fsensor acc_x_max = null;
                Fsensor acc_x_min = null;
                Fsensor acc_y_max = null;
                Fsensor acc_y_min = null;

                bool using_13_sensors = false;

                // Same mode selection as in getReportInfo: any counter sensor switches to the
                // counter path and loads the companion sensors.
                if (acc_sensor != null || brake_sensor != null || acc_y_sensor != null)
                {
                    using_13_sensors = true;
                    acc_x_max = obj.reports_manager.getSensor4Report("acc_x_max");
                    acc_x_min = obj.reports_manager.getSensor4Report("acc_x_min");
                    acc_y_max = obj.reports_manager.getSensor4Report("acc_y_max");
                    acc_y_min = obj.reports_manager.getSensor4Report("acc_y_min");
                }

                List<Fsensor> shake_sensors = obj.reports_manager.getSensorList4Report("shake");

                // The message row appears only when neither coded shake sensors nor any counter
                // sensor exist.
                if ((shake_sensors == null || shake_sensors.Count == 0) && !using_13_sensors)
                {
                    TableRow tr = new TableRow(new List<string> { obj.object_name, WebStatic.lang.translate("NoShakeSensor", sess.Lang)}, obj_style);
                    tr.cells[1].style.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    tr.cells[1].style.colspan = table1_widths.Count;
                    tbl_obj.rows.Add(tr);

                    tbl_obj.setWidthToCells(table1_widths);
                    tbl_obj.width = table2_full_width.ToString();

                    return report;
                }

                // cnt_alarm_secs sums speed-alarm durations and shake_pass counts speed alarms.
                // move_dist keeps the mileage value unscaled until it is divided by 1000 below.
                double cnt_alarm_secs = 0;
                int move_secs = 0;
                double move_dist = 0;
                List<shakeAlarm> alarms = new List<shakeAlarm>();
                int shake_pass = 0;

                //move
                Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                // Without a GPS sensor, move_secs stays 0 and the method ends at the NoMove check.
                if (gps_sensor != null)
                {
                    RepProbeg probeg = (RepProbeg)obj.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=0;dtz=" + sess.Time_zone);
                    if (probeg != null) {
                        move_dist = probeg.Total.probeg;
                        move_secs = probeg.Total.duration;
                    }
                    
                    // Speed-limit runs are found the same way as in getReportInfo, additionally
                    // summing their durations here.
                    List<fmSpeedLimit> speed_limits = WebStatic.getSpeedLimitListByObject(worker, obj.oid);
                    if (speed_limits.Count > 0)
                    {
                        ApiTrack track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                        if (track != null && track.coords != null && track.coords.Count > 0)
                        {
                            for (int j = 0; j < speed_limits.Count; j++)
                            {
                                DateTime cur = DateTime.MinValue;
                                double cur_max = 0;

                                for (int i = 0; i < track.coords.Count; i++)
                                {
                                    TrackPoint c = track.coords[i];

                                    // Consecutive points for which IsAlarm is true, with the speed
                                    // truncated to int, form one run.
                                    if (speed_limits[j].IsAlarm(worker, c.lat, c.lon, (int)c.speed))
                                    {
                                        if (cur == DateTime.MinValue)
                                        {
                                            cur = c.dt;
                                        }
                                        cur_max = Math.Max(c.speed, cur_max);
                                    }
                                    else
                                    {
                                        if (cur != DateTime.MinValue)
                                        {
                                            // Duration runs from the run's first to its last
                                            // violating point, the same span stored in the alarm.
                                            cnt_alarm_secs += (track.coords[i - 1].dt - cur).TotalSeconds;

                                            shakeAlarm al = new shakeAlarm();
                                            al.name = WebStatic.lang.translate("SpeedAlarmName", sess.Lang);
                                            al.start = cur;
                                            al.stop = track.coords[i - 1].dt;
                                            al.isSpeed = true;
                                            al.limit = speed_limits[j].MaxSpeed;
                                            al.max_val = cur_max;
                                            alarms.Add(al);

                                            shake_pass++;

                                            cur = DateTime.MinValue;
                                            cur_max = 0;
                                        }
                                    }
                                }
                                // An open run at the track's end is closed at the last point, and
                                // its time and count are added as well.
                                if (cur != DateTime.MinValue)
                                {
                                    cnt_alarm_secs += (track.coords[track.coords.Count - 1].dt - cur).TotalSeconds;
                                    alarms.Add(new shakeAlarm() { name = WebStatic.lang.translate("SpeedAlarmName", sess.Lang), start = cur, stop = track.coords[track.coords.Count - 1].dt, isSpeed = true, limit = speed_limits[j].MaxSpeed, max_val = cur_max });
                                    shake_pass++;
                                }
                            }
                        }                        
                        
                    }                    
                }

                #region old

                // Without moving time no quality figures are computed: the NoMove row is added and
                // the method returns before any shake or counter sensor is read.
                if (move_secs == 0)//нет движения - нет и показателей качества
                {
                    TableRow tr = new TableRow(new List<string>(){NORTALIN.Web.WebStatic.lang.translate("NoMove", sess.Lang)}, obj_style);
                    tr.cells[0].style.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    tr.cells[0].style.colspan = table1_widths.Count;
                    tbl_obj.rows.Add(tr);

                    tbl_obj.setWidthToCells(table1_widths);
                    return report;
                }

                //показатель времени превышения
                double perc_ignd= Math.Round(cnt_alarm_secs / move_secs * 100, 1);
                                
                // Before this, perc_ignd gives the share of moving time over a speed limit, e.g.
                // 90 s over 1800 s gives 5.0. The counters here are filled by either the coded or
                // the counter path.
                int cnt_medium_brake = 0, cnt_shurp_acl = 0, cnt_lat_acl = 0;
                if (!using_13_sensors) {
                    //получим тревоги и тд
                    if (shake_sensors != null) {
                        foreach (Fsensor s in shake_sensors) {
                            ApiParamValues param_values = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", s);
                            if (param_values == null)
                                continue;
                            if (param_values.result == "Empty data")
                                continue;
                            // Here each change of value writes an alarm typed by the new code. It
                            // spans from the previous change, or the first value's time, to this
                            // point. Trace for 0@t0, 1@t1, 0@t2: t1 writes a heavy brake from t0
                            // to t1; t2 changes to 0, writes nothing and moves prev_dt to t2.
                            double prev_val = 0;
                            DateTime prev_dt = DateTime.MinValue;
                            if (param_values.vals.Count>0)
                                prev_dt = param_values.vals[0].time;
                            foreach (ValuePoint p in param_values.vals) {
                                // A fresh alarm object per point; it is added only when the new
                                // code is 1, 2 or 3.
                                shakeAlarm al = new shakeAlarm();
                                if (prev_val != p.val) {
                                    string alarm_name = "";
                                    if (p.val == 1)
                                    {
                                        cnt_medium_brake++;
                                        alarm_name = "HeavyBrakeName";
                                        al.al_type = 1;
                                    }
                                    if (p.val == 2)
                                    {
                                        cnt_shurp_acl++;
                                        alarm_name = "SharpAccelerationName";
                                        al.al_type = 2;
                                    }
                                    if (p.val == 3)
                                    {
                                        cnt_lat_acl++;
                                        alarm_name = "LateralAccelerationName";
                                        al.al_type = 3;
                                    }

                                    al.start = prev_dt;
                                    al.stop = p.time;
                                    if (alarm_name != "")
                                    {
                                        al.name = WebStatic.lang.translate(alarm_name, sess.Lang);
                                        alarms.Add(al);
                                    }
                                    // prev_dt moves on every change, including changes to 0 or to
                                    // an unknown code, so the next alarm starts here.
                                    prev_dt = p.time;
                                }
                                prev_val = p.val;
                            }
                        }
                    }
                }
                else
                {

                    //сначала посчитаем ускорения
                    if (acc_sensor != null)
                    {

                        // Counter path without threshold handling: every non-zero point creates
                        // one alarm with start and stop at the point time.
                        ApiParamValues param_values = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", acc_sensor);
                        if (param_values != null && param_values.result != "Empty data")
                        {
                            foreach (ValuePoint p in param_values.vals)
                            {
                                // Totals grow by the point value, matching the number of entries
                                // added below.
                                cnt_shurp_acl += (int)p.val;
                                if (p.val > 0)
                                {
                                    shakeAlarm al = new shakeAlarm();
                                    al.start = p.time;
                                    al.stop = p.time;
                                    al.name = WebStatic.lang.translate("SharpAccelerationName", sess.Lang);
                                    al.al_type = 2;
                                    if (acc_x_max != null)
                                    {

                                        ApiParamValues acc_max_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_x_max);
                                        if (acc_max_param_values != null && acc_max_param_values.vals.Count > 0)
                                            al.max_val = acc_max_param_values.vals[0].val;
                                    }

                                    // The one alarm object is added p.val times, so the violations
                                    // count includes each event.
                                    for (int i = 1; i <= p.val; i++)
                                        alarms.Add(al);
                                }
                            }
                        }
                    }

                    //теперь торможения                                  
                    if (brake_sensor != null)
                    {
                        ApiParamValues param_values = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", brake_sensor);
                        if (param_values != null && param_values.result != "Empty data")
                        {
                            foreach (ValuePoint p in param_values.vals)
                            {
                                // Same counting for braking, typed 1.
                                cnt_medium_brake += (int)p.val;
                                if (p.val > 0)
                                {
                                    shakeAlarm al = new shakeAlarm();
                                    al.start = p.time;
                                    al.stop = p.time;
                                    al.name = WebStatic.lang.translate("HeavyBrakeName", sess.Lang);
                                    al.al_type = 1;
                                    if (acc_x_min != null)
                                    {

                                        // Braking peak from the acc_x_min companion at the event
                                        // time.
                                        ApiParamValues brake_min_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_x_min);
                                        if (brake_min_param_values != null && brake_min_param_values.vals.Count > 0)
                                            al.max_val = brake_min_param_values.vals[0].val;

                                    }

                                    for (int i = 1; i <= p.val; i++)
                                        alarms.Add(al);
                                }
                            }
                        }
                    }

                    //теперь боковое ускорение 
                    if (acc_y_sensor != null)
                    {
                        ApiParamValues param_values = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "", "", acc_y_sensor);
                        if (param_values != null && param_values.result != "Empty data")
                        {
                            foreach (ValuePoint p in param_values.vals)
                            {
                                // Same counting for lateral acceleration, typed 3.
                                cnt_lat_acl += (int)p.val;
                                if (p.val > 0)
                                {
                                   
                                    shakeAlarm al = new shakeAlarm();                                    
                                    al.start = p.time;
                                    al.stop = p.time;
                                    al.name = WebStatic.lang.translate("LateralAccelerationName", sess.Lang);
                                    al.al_type = 3;

                                    if (acc_y_max != null && acc_y_min != null)
                                    {

                                        // The lateral peak is the larger absolute value of the max
                                        // and min companions, e.g. 0.31 and -0.42 give 0.42.
                                        ApiParamValues alat_max_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_y_max);
                                        ApiParamValues alat_min_param_values = (ApiParamValues)obj.reports_manager.getReportData(p.time, p.time, "", "", acc_y_min);
                                        if ((alat_max_param_values != null) && (alat_max_param_values.vals.Count > 0) && (alat_min_param_values != null) && (alat_min_param_values.vals.Count > 0))
                                            al.max_val = Math.Max(Math.Abs(alat_max_param_values.vals[0].val), Math.Abs(alat_min_param_values.vals[0].val));                                        

                                    }
                                    for (int i= 1; i <= p.val; i++)
                                        alarms.Add(al);
                                }
                            }
                        }
                    }
                    
                }

                //таблица показателей качества
                double cnt_medium_brake_100 = 0;
                double cnt_lat_acl_100 = 0;
                double cnt_shurp_acl_100 = 0;                
                double cnt_speed_100 = 0;

                // Rates per 100 of distance with move_dist scaled by 1/1000; move_dist 150000 and
                // 3 brakes give 3 * 100 / 150 = 2.0.
                if (move_dist/1000 > 0)
                {
                    cnt_medium_brake_100 = Math.Round((double)cnt_medium_brake * 100 / (move_dist/1000), 2);
                    cnt_lat_acl_100 =  Math.Round((double)cnt_lat_acl / (move_dist/1000) * 100, 2);
                    cnt_shurp_acl_100 = Math.Round((double)cnt_shurp_acl / (move_dist/1000)* 100, 2);
                    cnt_speed_100 = Math.Round((double)shake_pass / (move_dist / 1000) * 100, 2);
                }

                //оценка качества
                double comp_perc = 100 - cnt_medium_brake_100 - cnt_lat_acl_100 - cnt_shurp_acl_100 - perc_ignd;
                // Quality here subtracts only the three event rates and the speed-time share; e.g.
                // 100 - 2 - 0 - 1 - 5 = 92. The colour thresholds match the list overload.
                if (comp_perc < 0) comp_perc = 0;
                string qual_color = CSSStyle.colorToHex(Color.LightGreen);
                if (comp_perc < 90) qual_color = CSSStyle.colorToHex(Color.GreenYellow);
                if (comp_perc < 70) qual_color = CSSStyle.colorToHex(Color.LightPink);

                // The mileage cell shows move_dist / 1000 rounded to one decimal.
                TableRow tr_1 = new TableRow(new List<string>(){NORTALIN.Web.WebStatic.lang.translate("Mileage", sess.Lang), Math.Round(move_dist/1000, 1).ToString(),
                        NORTALIN.Web.WebStatic.lang.translate("BalancedQualityPercent", sess.Lang), Math.Round(comp_perc, 1).ToString() }, new CSSStyle(true));
                tr_1.cells[1].style.align = "center";
                tr_1.cells[3].style.align = "center";
                tr_1.cells[3].style.bg_color = qual_color;
                tr_1.cells[0].style.align = "left";
                tr_1.cells[2].style.align = "left";
                tbl_obj.rows.Add(tr_1);

                TableRow tr_2 = new TableRow(new List<string>(){NORTALIN.Web.WebStatic.lang.translate("SharpAccelerationAll", sess.Lang), 
                cnt_shurp_acl.ToString(), NORTALIN.Web.WebStatic.lang.translate("SharpAcceleration100km", sess.Lang),
                Math.Round(cnt_shurp_acl_100, 1).ToString() }, new CSSStyle());
                tr_2.cells[1].style.align = "center";
                tr_2.cells[3].style.align = "center";
                tr_2.cells[0].style.align = "left";
                tr_2.cells[2].style.align = "left";
                tbl_obj.rows.Add(tr_2);

                TableRow tr_3 = new TableRow(
                        new List<string>{NORTALIN.Web.WebStatic.lang.translate("HeavyBrakeAll", sess.Lang), cnt_medium_brake.ToString(),
                        NORTALIN.Web.WebStatic.lang.translate("HeavyBrake100km", sess.Lang), Math.Round(cnt_medium_brake_100, 1).ToString()}, new CSSStyle());
                tr_3.cells[1].style.align = "center";
                tr_3.cells[3].style.align = "center";
                tr_3.cells[0].style.align = "left";
                tr_3.cells[2].style.align = "left";
                tbl_obj.rows.Add(tr_3);

                TableRow tr_4 = new TableRow(new List<string>{NORTALIN.Web.WebStatic.lang.translate("LateralAccelerationAll", sess.Lang), cnt_lat_acl.ToString(),
                        NORTALIN.Web.WebStatic.lang.translate("LateralAcceleration100km", sess.Lang), Math.Round(cnt_lat_acl_100, 1).ToString()
                      }, new CSSStyle());
                tr_4.cells[1].style.align = "center";
                tr_4.cells[3].style.align = "center";
                tr_4.cells[0].style.align = "left";
                tr_4.cells[2].style.align = "left";
                tbl_obj.rows.Add(tr_4);

                TableRow tr_5 = new TableRow(new List<string>{NORTALIN.Web.WebStatic.lang.translate("SpeedAlarmTime", sess.Lang),  
                WebStatic.ToStringTime(Convert.ToInt64(cnt_alarm_secs), sess.Lang),
                NORTALIN.Web.WebStatic.lang.translate("SpeedAlarmPercent", sess.Lang), Math.Round(perc_ignd, 1).ToString() }, new CSSStyle());
                tr_5.cells[1].style.align = "center";
                tr_5.cells[3].style.align = "center";
                tr_5.cells[0].style.align = "left";
                tr_5.cells[2].style.align = "left";
                tbl_obj.rows.Add(tr_5);

                TableRow tr_6 = new TableRow(new List<string> {
                                NORTALIN.Web.WebStatic.lang.translate("SpeedAlarmAll", sess.Lang), shake_pass.ToString(),
                                "", "" 
                        }, new CSSStyle());
                tr_6.cells[1].style.align = "center";
                tr_6.cells[3].style.align = "center";
                tr_6.cells[0].style.align = "left";
                tr_6.cells[2].style.align = "left";
                tbl_obj.rows.Add(tr_6);

                TableRow tr_7 = new TableRow(new List<string> {
                   NORTALIN.Web.WebStatic.lang.translate("TimeDriving", sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(move_secs), sess.Lang), "", ""
                }, new CSSStyle());
                tr_7.cells[1].style.align = "center";
                tr_7.cells[3].style.align = "center";
                tr_7.cells[0].style.align = "left";
                tr_7.cells[2].style.align = "left";
                tbl_obj.rows.Add(tr_7);                
              
                // Violations for the whole range, sorted by start; addresses are looked up per row
                // here rather than taken from al.address.
                if (showAlarms && alarms.Count > 0)
                {
                    alarms = alarms.OrderBy(x => x.start).ToList();

                    Table tbl_violation = new Table();
                    tbl_violation.name = NORTALIN.Web.WebStatic.lang.translate("Violations", sess.Lang) + string.Format(" ({0}: {1})",
                                NORTALIN.Web.WebStatic.lang.translate("InTotal", sess.Lang), alarms.Count);
                    tbl_obj.header = 1;

                    CSSStyle tbl_style = new CSSStyle();
                    tbl_style.font_color = "#4c4c4c";
                    tbl_style.font_bold = true;
                    tbl_style.width = alarm_full_width;
                    tbl_violation.style.margin = "20 0 0 0";

                    TableRow tr_vibr = new TableRow(new List<string> { tbl_violation.name }, new CSSStyle(true));
                    tr_vibr.style.align = "center";
                    tr_vibr.cells[0].style.font_size = "14";
                    tr_vibr.cells[0].style.colspan = table2_widths.Count;

                    tbl_violation.rows.Add(tr_vibr);

                    TableRow vibr_headers = new TableRow(new List<string> { NORTALIN.Web.WebStatic.lang.translate("ViolationName", sess.Lang), 
                                NORTALIN.Web.WebStatic.lang.translate("property_di_threshold_name", sess.Lang) + " / " + NORTALIN.Web.WebStatic.lang.translate("MaxValueShort", sess.Lang),  
                                NORTALIN.Web.WebStatic.lang.translate("BeginTime", sess.Lang), NORTALIN.Web.WebStatic.lang.translate("EndTime", sess.Lang), 
                                NORTALIN.Web.WebStatic.lang.translate("ViolationDuration", sess.Lang),
                                NORTALIN.Web.WebStatic.lang.translate("Address", sess.Lang)
                    }, tbl_style);
                    tbl_violation.rows.Add(vibr_headers);

                    // One address client is created for all rows of the table.
                    FMAclient aco = new FMAclient(worker, sess.Current_company, sess.Lang);
                    foreach (shakeAlarm al in alarms)
                    {
                        // "No_gps" remains only when the object has no GPS sensor; with one, a
                        // missing fix gives "NoData".
                        string street = WebStatic.lang.translate("No_gps", sess.Lang);
                        string click_data = "";
                        if (gps_sensor != null)
                        {
                            GPSinfo point = null;
                            if (al.start > DateTime.MinValue && al.stop > DateTime.MinValue)
                            {
                                // As in getReportInfo, the first fix up to one second after the
                                // stop is used, and speed alarms get a 'track' click action.
                                point = (GPSinfo)obj.reports_manager.getReportData(al.start, al.stop.AddSeconds(1), "firstgpsinfo", "firstgpsinfo");
                                if (al.isSpeed)
                                    click_data = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, al.start.ToString(WebStatic.datePatt), al.stop.ToString(WebStatic.datePatt), table2_widths.Count);

                            }
                            // Non-speed alarms with a fix get a 'parking' click action with
                            // longitude and latitude printed with a dot separator.
                            if (point != null)
                            {
                                street = aco.getAddress(point.lat, point.lon);
                                if (!al.isSpeed)
                                    click_data = string.Format("'parking','{0}','{1}','{2}','{3}'",
                                        obj_uid,
                                        Math.Round(point.lon, 5).ToString("0.000000", new CultureInfo("en-US")),
                                        Math.Round(point.lat, 5).ToString("0.000000", new CultureInfo("en-US")),
                                        table2_widths.Count);                                  
                            }
                            else
                                street = WebStatic.lang.translate("NoData", sess.Lang);
                        }
         
                        // Limits print with 0 decimals here, against 2 in the list overload; peak
                        // formatting is the same.
                        string limit = al.limit == -1000 ? "-" : WebStatic.doubleToStr(al.limit, 0);
                        string max_val = al.max_val == -1000 ? "-" : WebStatic.doubleToStr(al.max_val, 1);
                        if (!al.isSpeed) max_val = al.max_val == -1000 ? "-" : WebStatic.doubleToStr(al.max_val, 2) +" G";


                        // Duration here is shown only for speed alarms; all other types show " -
                        // ".
                        TableRow tr_data = new TableRow(
                            new List<string>{
                                  al.name , limit + " / " + max_val, worker.GetCultureDateTime(al.start.AddHours(sess.Time_zone), sess.Lang),
                                        worker.GetCultureDateTime(al.stop.AddHours(sess.Time_zone), sess.Lang),
                                        (al.isSpeed ? WebStatic.ToStringTime(Convert.ToInt64((al.stop - al.start).TotalSeconds), sess.Lang) : " - "),
                                        street }, new CSSStyle());
                        tr_data.clickData = click_data;
                        tbl_violation.rows.Add(tr_data);
                    }

                    tbl_violation.setWidthToCells(table2_widths);
                    report.items.Add(new itemClass(tbl_violation));
                }
                #endregion
                // Widths are applied last, after all rows of the summary table exist.
                tbl_obj.setWidthToCells(table1_widths);
                
            }
            catch (Exception e)
            {
                // Errors are logged and the partly filled report is still returned.
                worker.AddError("getShakeReport2. obj_uid=" + obj_uid.ToString(), e);
            }

            return report;
        }

        /// <summary>
        /// Results for one driver period of one object, filled by getReportInfo and read by the
        /// list overload of getReport.
        /// </summary>
        public class driverPeriodInfo
        {
            /// <summary>
            /// Alarms starting inside the period, set by filterAlarms; a counter alarm can appear
            /// several times as the same object.
            /// </summary>
            public List<shakeAlarm> alarms=new List<shakeAlarm>();
            public string rfid;
            public string driver_name;
            /// <summary>
            /// Bounds of the period; filterAlarms compares alarm starts with both ends inclusively.
            /// </summary>
            public DateTime period_start, period_stop;
            /// <summary>
            /// Distance already divided by 1000.
            /// </summary>
            public double dist;
            public int move_secs;
            /// <summary>
            /// Sum of speed-alarm durations in whole seconds, filled by countSpeedInfo.
            /// </summary>
            public int speed_secs=0;
            /// <summary>
            /// Numbers of belt-off and beam-off intervals longer than 30 seconds inside move
            /// periods, with their total seconds.
            /// </summary>
            public int move_wo_belt=0;
            public int move_wo_belt_secs = 0;
            public int move_wo_beam=0;
            public int move_wo_beam_secs = 0;
            /// <summary>
            /// Number of move periods between stops in this period.
            /// </summary>
            public int move_count=0;
            public string obj_name;
            public ulong oid;

            /// <summary>
            /// Number of speed alarms (al_type 0), filled by countSpeedInfo.
            /// </summary>
            public int speed_cnt = 0;

            /// <summary>
            /// Adds the count and truncated durations of type-0 alarms to the current totals
            /// without resetting them; alarms of 12.8 s and 30 s add 42, and calling it twice
            /// doubles both totals.
            /// </summary>
            public void countSpeedInfo() {
                foreach (var v in alarms) {
                    if (v.al_type == 0) {
                        speed_cnt++;
                        speed_secs = speed_secs + (int)(v.stop - v.start).TotalSeconds;
                    }
                }
            }

            /// <summary>
            /// Replaces alarms with every entry of all whose start lies in [period_start,
            /// period_stop], inclusive at both ends, keeping input order and duplicates.
            /// </summary>
            public void filterAlarms(List<shakeAlarm> all) {
                alarms = new List<shakeAlarm>();
                foreach (shakeAlarm v in all) {
                    if (v.start >= period_start && v.start <= period_stop)
                        alarms.Add(v);
                }
            }

            /// <summary>
            /// Linear filter keeping input order; gathers all periods of one object.
            /// </summary>
            public static List<driverPeriodInfo> getByOid(List<driverPeriodInfo> all, ulong oid) {
                List<driverPeriodInfo> res = new List<driverPeriodInfo>();
                foreach (driverPeriodInfo v in all) {
                    if (v.oid == oid)
                        res.Add(v);
                }
                return res;
            }

            /// <summary>
            /// Compares rfid strings by value, so every unknown-driver period (rfid "0") of every
            /// object matches together.
            /// </summary>
            public static List<driverPeriodInfo> getByRFID(List<driverPeriodInfo> all, string rfid)
            {
                List<driverPeriodInfo> res = new List<driverPeriodInfo>();
                foreach (driverPeriodInfo v in all)
                {
                    if (v.rfid == rfid)
                        res.Add(v);
                }
                return res;
            }
            
        }

        /// <summary>
        /// Alarm record shared by speed, coded shake and counter sources.
        /// </summary>
        public class shakeAlarm
        {
            public string name;
            /// <summary>
            /// MinValue marks unset times; address lookup skips alarms where either end is unset.
            /// </summary>
            public DateTime start = DateTime.MinValue, stop = DateTime.MinValue;
            /// <summary>
            /// True only for speed-limit alarms; it selects 1-decimal peaks without " G" and the
            /// 'track' click action.
            /// </summary>
            public bool isSpeed = false;
            /// <summary>
            /// -1000 means no limit or peak; both tables print "-" for it.
            /// </summary>
            public double limit = -1000;
            public double max_val = -1000;
            /// <summary>
            /// Filled only by the address lookup in getReportInfo; left unset otherwise.
            /// </summary>
            public string address;
            /// <summary>
            /// 0 for speed alarms (the default), 1 heavy brake, 2 sharp acceleration, 3 lateral
            /// acceleration; the list overload counts by this value.
            /// </summary>
            public int al_type = 0;
            /// <summary>
            /// Click action string, 'track' or 'parking' with its arguments, attached to the
            /// violations row.
            /// </summary>
            public string click_data = "";
        }
    }
}
