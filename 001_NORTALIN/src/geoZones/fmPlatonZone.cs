/*
 * Loads route ways and their ordered points from two tables, and turns each way into a geozone of
 * type 1 with a chosen radius. getZoneEntrances walks a track and cuts it into periods spent
 * inside those zones, each with its route name, distance, start, end, and a flag for a period the
 * track leaves unfinished.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using NORTALIN.Web;
using NORTALIN.geoZones;
using NORTALIN.Base;

namespace NORTALIN.geoZones
{
    public class fmPlatonZone
    {
        public static string table_name = "f_platon_ways";
        public static string point_table_name = "f_platon_ways_points";

        public List<fmGeoZonePoint> points = new List<fmGeoZonePoint>();

        public long id;
        public string name;
        
        /// <summary>
        /// Returns null for a null row, for a null points table, or after a logged exception.
        /// needPoints false skips the extra query per way.
        /// </summary>
        public static fmPlatonZone parse(FMWork worker, DataRow row, bool needPoints = true)
        {
            if (row == null) return null;
            try
            {
                var res = new fmPlatonZone();
                res.name = row["name"].ToString();

                res.id = Convert.ToInt64(row["id"]);
                if (needPoints)
                {
                    var pts = worker.SelectTable(point_table_name, "way_id=" + res.id.ToString());
                    if (pts == null) return null;
                    foreach (DataRow pRow in pts.Rows) { res.points.Add(new fmGeoZonePoint(WebStatic.StrToDbl(pRow["lat"]), WebStatic.StrToDbl(pRow["lon"]), Convert.ToInt32(pRow["num"]))); }
                    // Points are sorted by num, because the query gives no order.
                    res.points = res.points.OrderBy(x => x.pointNum).ToList();
                }
                return res;
            }
            catch (Exception ex)
            {
                worker.AddError("fmPlatonZone parse", ex); return null;
            }
        }
        /// <summary>
        /// Picks the ways whose stored box lies strictly inside the requested box widened by dop on
        /// every side. For example, min_lat 55 and max_lat 56 become "min_lat&gt;54 and
        /// max_lat&lt;57". InvariantCulture keeps '.' as the decimal separator. On an exception it
        /// returns the ways collected so far.
        /// </summary>
        public static List<fmPlatonZone> getByRectangle(FMWork worker, double min_lat, double min_lon, double max_lat, double max_lon)
        {
            var result = new List<fmPlatonZone>();
            try
            {
                var dop = 1d;
                var zonestbl = worker.SelectTable(table_name, 
                    String.Format(System.Globalization.CultureInfo.InvariantCulture, "min_lat>{0} and max_lat<{1} and min_lon>{2} and max_lon<{3}", min_lat - dop, max_lat + dop, min_lon - dop, max_lon + dop));
                if (zonestbl == null) return result;
                foreach (DataRow zrow in zonestbl.Rows)
                {
                    var zone = parse(worker, zrow);
                    if (zone != null) result.Add(zone);
                }
            }
            catch (Exception ex) { worker.AddError("fmPlatonZone getByRectangle", ex); }
            return result;
        }
        /// <summary>
        /// The geozone shares this way's points list rather than a copy. correctMaxRectOnRadius
        /// runs last, after points and radius are set.
        /// </summary>
        public fmGeoZone convertToGeozone(uint radius)
        {
            var gz = new fmGeoZone();
            gz.geo_name = this.name;
            gz.geo_type = 1;
            gz.points = this.points;
            gz.radius = radius;
            gz.correctMaxRectOnRadius();
            return gz;
        }
        public static List<fmGeoZone> convertToGeozones(List<fmPlatonZone> zones, uint radius)
        {
            var res = new List<fmGeoZone>();
            foreach(var z in zones)
                res.Add(z.convertToGeozone(radius));
            return res;
        }
        /// <summary>
        /// The first zone containing the point wins, and zone_name gets its name. When no zone
        /// contains the point, it returns false and zone_name stays "".
        /// </summary>
        public static bool IsAlarm(List<fmGeoZone> zones, double lat, double lon, out string zone_name)
        {
            zone_name = "";
            for (int z = 0; z < zones.Count; z++)
            {
                bool incircle = zones[z].pointIntoZone(lat, lon);
                if (incircle)
                {
                    zone_name = zones[z].geo_name;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A null track returns an empty list. Otherwise the zones are converted once with the
        /// given radius and each point is tested against them. Any exception ends the walk and
        /// returns the periods finished so far.
        /// </summary>
        public static List<ReportsManager.PeriodsWithDistPlaton> getZoneEntrances(ApiTrack ar, List<fmPlatonZone> zones, uint radius)
        {
            var result = new List<ReportsManager.PeriodsWithDistPlaton>();
            if (ar == null || ar.coords == null) return result;
            try
            {
                var _zones = convertToGeozones(zones, radius);
                ReportsManager.PeriodsWithDistPlaton curEvent = null;
                bool _inCircle = false;
                string curZone = "";
                for (int i = 0; i < ar.coords.Count; i++)
                {
                    var p = ar.coords[i];
                    string zone_name = "";
                    _inCircle = IsAlarm(_zones, p.lat, p.lon, out zone_name);
                    if (_inCircle)
                    {
                        if (curEvent == null)
                        {
                            curEvent = new ReportsManager.PeriodsWithDistPlaton();
                            curEvent.begin = p.dt;
                            curEvent.routeName = zone_name;
                        }
                        else
                        {
                            // A point's dst is added before the zone-change check. At a switch,
                            // that point's distance goes to the period being closed.
                            curEvent.dist += p.dst;
                            // curZone still holds the previous point's zone here. A different name
                            // closes the period at this point's time and opens a new one, while
                            // zones that share a name count as one period.
                            if (curZone != zone_name)
                            {
                                curEvent.end = ar.coords[i].dt;
                                result.Add(curEvent);
                                curEvent = new ReportsManager.PeriodsWithDistPlaton();
                                curEvent.begin = p.dt;
                                curEvent.routeName = zone_name;
                            }

                        }
                        curZone = zone_name;
                    }
                    else
                    {
                        if (curEvent != null)
                        {
                            // The period leaving the zones ends at the time of the first outside
                            // point, not the last inside one.
                            curEvent.end = ar.coords[i].dt;
                            result.Add(curEvent);
                            curEvent = null;
                        }
                    }

                }
                // A track that ends inside a zone closes its period at the last point and marks it
                // unEnded.
                if (curEvent != null)
                {
                    curEvent.end = ar.coords[ar.coords.Count - 1].dt;
                    curEvent.unEnded = true;
                    result.Add(curEvent);
                    curEvent = null;
                }
            }
            catch { }
            return result;
        }
    }
}
