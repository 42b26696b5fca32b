/*
 * Finds speeding episodes on an object's GPS track. getAlarms loads the track for the range and
 * records the highest speed on it. It then walks the points either against each speed limit
 * assigned to the object or against a single min_speed threshold. An episode opens at the first
 * offending point and closes at the first point that no longer offends, or at the track's end.
 * Each closed episode becomes a SpeedAlarms with start and stop times, top speed, distance in
 * kilometres and, when an address client is given, the address of its first point.
 */
using System;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Web;
using System.Collections.Generic;
using NORTALIN.SpeedLimit;
using NORTALIN.Sensors;
namespace NORTALIN.ReportStructure
{
    public class SpeedAlarms
    {
        public DateTime start;
        public DateTime stop;
        /// <summary>
        /// Address of the point where the episode began; it stays null when no address client is
        /// passed.
        /// </summary>
        public string address;
        public double max_speed;
        /// <summary>
        /// Distance in kilometres, summed from point distances in metres.
        /// </summary>
        public double dist;

        /// <summary>
        /// Returns episodes in scan order. max_speed_period is set to 0 first, so it holds a value
        /// even when there is no GPS sensor or an exception is logged.
        /// </summary>
        public static List<SpeedAlarms> getAlarms(FMWork worker, DateTime start, DateTime stop, FObject obj,
            bool use_references, double min_speed, FMAclient fma, out double max_speed_period)
        {
            List<SpeedAlarms> spAlarms = new List<SpeedAlarms>();
            max_speed_period = 0;
            try
            {
                Fsensor sens = obj.reports_manager.getSensor4Report("gps");
                if (sens == null) return spAlarms;

                ApiTrack track = null;

                    track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                    

                    if (track.coords != null && track.coords.Count > 0)
                    {
                        for(int i = 0; i < track.coords.Count; i++)
                        {
                            max_speed_period = Math.Max(max_speed_period, track.coords[i].speed);
                        }

                        // In this mode each limit scans the whole track separately, and the state
                        // is reset between limits. Results are therefore grouped by limit rather
                        // than sorted by time, and episodes from different limits may overlap.
                        if (use_references)
                        {
                            List<fmSpeedLimit> limits = WebStatic.getSpeedLimitListByObject(worker, obj.oid);

                            SpeedAlarms alarm = null;
                            double max_speed = 0;
                            double dist = 0;

                            for (int l = 0; l < limits.Count; l++)
                            {
                                for (int i = 0; i < track.coords.Count; i++)
                                {
                                    TrackPoint p = track.coords[i];

                                    // Speed is cast to int under checked, so an out-of-range value
                                    // throws. The catch below ends the scan, and alarms already
                                    // found are kept.
                                    if (limits[l].IsAlarm(worker, p.lat, p.lon, checked((int)p.speed)))
                                    {
                                        // The opening point's dst is not counted, but in this
                                        // branch the closing point's dst is. For example, an
                                        // opening point, a second offending point with 300 m and a
                                        // closing point with 250 m give 0.55 km.
                                        if (alarm == null)
                                        {
                                            max_speed = Math.Max(max_speed, p.speed); //not (int)p.speed, до целого сплошная ерунда в отчетах будет!! лучше округлить везде на отображении.

                                            alarm = new SpeedAlarms();
                                            alarm.start = p.dt;

                                            if (fma != null) alarm.address = fma.getAddress(p.lat, p.lon);
                                        }
                                        else
                                        {
                                            dist += p.dst;
                                            max_speed = Math.Max(max_speed, p.speed);
                                        }
                                    }
                                    else
                                    {
                                        if (alarm != null)
                                        {
                                            dist += p.dst;

                                            alarm.stop = p.dt;
                                            alarm.max_speed = max_speed;
                                            alarm.dist = dist / 1000.0;

                                            spAlarms.Add(alarm);
                                            alarm = null;
                                            dist = 0;
                                            max_speed = 0;
                                        }
                                    }
                                }

                                if (alarm != null)
                                {
                                    alarm.stop = track.coords[track.coords.Count - 1].dt;
                                    alarm.max_speed = max_speed;
                                    alarm.dist = dist / 1000.0;

                                    spAlarms.Add(alarm);
                                    alarm = null;
                                    dist = 0;
                                    max_speed = 0;
                                }
                            }

                        }
                        else
                        {
                            SpeedAlarms alarm = null;
                            double max_speed = 0;
                            double dist = 0;

                            for (int i = 0; i < track.coords.Count; i++)
                            {
                                TrackPoint p = track.coords[i];


                                // The threshold is inclusive. With min_speed 90 and speeds 85, 92,
                                // 95, 80, an episode starts at the 92 point and reaches 95. Only
                                // the 95 point's dst is counted, and the episode stops at the 80
                                // point's time.
                                if (p.speed >= min_speed)
                                {
                                    if (alarm == null)
                                    {
                                        max_speed = Math.Max(max_speed, p.speed);

                                        alarm = new SpeedAlarms();
                                        alarm.start = p.dt;

                                        if (fma != null) alarm.address = fma.getAddress(p.lat, p.lon);
                                    }
                                    else
                                    {
                                        dist += p.dst;
                                        max_speed = Math.Max(max_speed, p.speed);
                                    }
                                }
                                else
                                {
                                    if (alarm != null)
                                    {
                                        alarm.stop = p.dt;
                                        alarm.max_speed = max_speed;
                                        alarm.dist = dist / 1000.0;

                                        spAlarms.Add(alarm);
                                        alarm = null;
                                        dist = 0;
                                        max_speed = 0;
                                    }
                                }
                            }

                            // An episode still open at the last point ends at that point's time.
                            if (alarm != null)
                            {
                                alarm.stop = track.coords[track.coords.Count - 1].dt;
                                alarm.max_speed = max_speed;
                                alarm.dist = dist / 1000.0;

                                spAlarms.Add(alarm);
                                alarm = null;
                            }
                        }

                    }
                 
            }
            catch (Exception excp)
            {
                // Errors are logged with the object id, and the alarms found so far are still
                // returned.
                worker.AddError("SpeedAlarms getAlarms. obj_uid=" + obj.oid.ToString(), excp);
            }


            return spAlarms;
        }

    }
}
