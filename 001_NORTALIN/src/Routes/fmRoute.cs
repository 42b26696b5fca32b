/*
 * Stores a company's route in the f_routes, f_routes_points and f_routes_obj tables through an
 * FMWork worker, and loads it back. A route is an ordered list of geo-zone points plus the ids of
 * the objects it is linked to. Save writes the header row first because its new id keys every
 * child row, while Update replaces the child rows wholesale and then flags the affected objects as
 * changed. getRouteVisits turns a GPS track into trips: it collects entrances to every zone, sorts
 * and deduplicates them, then walks them against the point order, opening a trip at the first zone
 * and closing it at the last. Most methods catch exceptions, log them with worker.AddError and
 * return a sentinel (0, -1, null, an empty list or an error string) instead of throwing.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using static NORTALIN.FMUsers;
using NORTALIN.Web;

namespace NORTALIN.Routes {
    [Serializable]
    public class fmRoute {
        /// <summary>
        /// Stays 0 until Save assigns the generated id or Parse reads it; Delete, Update and the
        /// child queries all filter on this value.
        /// </summary>
        private ulong route_id = 0;
        private string name = string.Empty;
        private ulong company_id = 0;
        /// <summary>
        /// Kept in route order: getRouteVisits treats the first element as the start zone and the
        /// last as the finish.
        /// </summary>
        private List<fmRoutePoint> points = new List<fmRoutePoint>();
        private List<ulong> objects = new List<ulong>();

        public ulong Route_id { get { return route_id; } set { route_id = value; } }
        public string Name { get { return name; } set { name = value; } }
        public ulong Company_id { get { return company_id; } set { company_id = value; } }
        public List<fmRoutePoint> Points { get { return points; } set { points = value; } }
        public List<ulong> Objects { get { return objects; } set { objects = value; } }

        public fmRoute() {
        }

        public fmRoute(string _name, ulong _company_id, List<fmRoutePoint> _points, List<ulong> _objects) {
            name = _name;
            company_id = _company_id;
            points = _points;
            objects = _objects;
        }

        /// <summary>
        /// Inserts the route row and takes its id from InsertAndLastId, then writes each point and
        /// each object link under that id. Returns the new id, or 0 after logging an exception.
        /// </summary>
        public ulong Save(FMWork worker) {
            try {
                route_id = worker.InsertAndLastId("f_routes", new List<string> { "name", "company_id" }, new List<string> { name, company_id.ToString() });
                for (int i = 0; i < points.Count; i++)
                    points[i].Save(worker, route_id);
                for (int i = 0; i < objects.Count; i++)
                    worker.Insert("f_routes_obj", new List<string> { "route_id", "object_id" }, new List<string> { route_id.ToString(), objects[i].ToString() });

                return route_id;
            }
            catch (Exception ex) {
                worker.AddError("Save() in fmRoute.cs", ex);
                return 0;
            }
        }
        /// <summary>
        /// Deletes points, then object links, then the route row. It returns null on success or an
        /// error key otherwise. A negative count on the child deletes means failure, but zero is
        /// accepted since a route may have no points or objects. The route row itself must delete
        /// at least one row.
        /// </summary>
        public string Delete(FMWork worker) {
            string transId = "";
            try {
                int q = worker.Delete("f_routes_points", "route_id=" + route_id, transId);
                if (q < 0) {
                    return "ErrorRouteDeletePoints";
                }
                q = worker.Delete("f_routes_obj", "route_id=" + route_id, transId);
                if (q < 0) {
                    return "ErrorRouteDeleteObjects";
                }
                q = worker.Delete("f_routes", "route_id=" + route_id, transId);
                if (q < 1) {
                    return "ErrorRouteNotDelete";
                }

                return null;
            }
            catch (Exception ex) {
                worker.AddError("Delete() in fmRoute.cs", ex);
                // Any exception returns its message in place of an error key, so callers see a
                // non-null result on every failure.
                return ex.Message;
            }
        }
        /// <summary>
        /// Builds a route from one f_routes row, then issues two more selects for its points and
        /// object ids. A null row or a missing column raises an exception that is logged, and the
        /// result is null.
        /// </summary>
        public static fmRoute Parse(FMWork worker, DataRow row) {
            try {
                fmRoute route = new fmRoute();
                route.route_id = Convert.ToUInt64(row["route_id"]);
                route.name = row["name"].ToString();
                route.company_id = Convert.ToUInt64(row["company_id"]);
                // Points are read back sorted by point_id; getRouteVisits depends on this order to
                // know the start and finish zones.
                var d = worker.SelectTable("f_routes_points", "route_id=" + route.route_id, "point_id");
                for (int i = 0; i < d.Rows.Count; i++)
                    route.points.Add(fmRoutePoint.Parse(d.Rows[i]));
                var list = worker.SelectList("f_routes_obj", "object_id", "route_id=" + route.route_id);
                for (int i = 0; i < list.Count; i++)
                    route.objects.Add(Convert.ToUInt64(list[i]));

                return route;
            }
            catch (Exception ex) {
                worker.AddError("Parse() in fmRoute.cs", ex);
                return null;
            }
        }
        /// <summary>
        /// Overwrites the route row, replaces all point and object rows with the in-memory lists,
        /// then flags objects as changed. Returns the UpdateWhere count, stopping before any child
        /// work if it is negative, or -1 after an exception.
        /// </summary>
        public int Update(FMWork worker) {
            try {
                var out0 = worker.UpdateWhere("f_routes", new List<string> { "name", "company_id" }, new List<string> { name, company_id.ToString() }, "route_id=" + route_id);
                if (out0 < 0) return out0;

                // The old objects and points must be read before the deletes below, because they
                // are needed to work out what changed.
                var old_objs = worker.SelectList("f_routes_obj", "object_id", "route_id=" + route_id);
                var old_points = worker.SelectTable("f_routes_points", "route_id=" + route_id, "point_id");

                List<ulong> oldobjs = new List<ulong>();
                for (int i = 0; i < old_objs.Count; i++)
                    oldobjs.Add(Convert.ToUInt64(old_objs[i]));

                worker.Delete("f_routes_obj", "route_id=" + route_id);
                worker.Delete("f_routes_points", "route_id=" + route_id);

                // When true, the route itself changed, so every object linked before or after the
                // update is flagged, not only the objects that were added or removed.
                bool forceChange = false;

                // Lists of different length count as changed; otherwise they are compared as sets
                // in both directions using fmRoutePoint equality. For example, old [A,B] and new
                // [B,A] give two empty differences, so reordering alone does not set forceChange.
                if (old_points.Rows.Count != points.Count)
                    forceChange = true;
                else {
                    List<fmRoutePoint> points1 = new List<fmRoutePoint>();
                    for (int i = 0; i < old_points.Rows.Count; i++)
                        points1.Add(fmRoutePoint.Parse(old_points.Rows[i]));
                    List<fmRoutePoint> inters = new List<fmRoutePoint>();
                    inters.AddRange(points1.Except(points).ToList());
                    inters.AddRange(points.Except(points1).ToList());
                    if (inters.Count > 0)
                        forceChange = true;
                }

                // A positive row count from the header update is also treated as a change to the
                // route.
                if (out0 > 0)
                    forceChange = true;

                for (int i = 0; i < objects.Count; i++)
                    worker.Insert("f_routes_obj", new List<string> { "route_id", "object_id" }, new List<string> { route_id.ToString(), objects[i].ToString() });

                for (int i = 0; i < points.Count; i++)
                    points[i].Save(worker, route_id);

                // Example: old objects {1,2} and new objects {2,3}. With forceChange, objects 1, 2
                // and 3 are all flagged; without it, only the symmetric difference, 1 and 3.
                if (forceChange) {
                    var union = objects.Union(oldobjs);
                    foreach (ulong ID in union)
                        WebStatic.setObjectLastChange(worker, ID);
                }
                else {
                    List<ulong> inters = new List<ulong>();
                    inters.AddRange(oldobjs.Except(objects).ToList());
                    inters.AddRange(objects.Except(oldobjs).ToList());
                    for (int i = 0; i < inters.Count; i++)
                        WebStatic.setObjectLastChange(worker, inters[i]);
                }

                return out0;
            }
            catch (Exception ex) {
                worker.AddError("Update() in fmRoute.cs", ex);
                return -1;
            }
        }

        /// <summary>
        /// Hands the selected row straight to Parse, so a failure shows up as null.
        /// </summary>
        public static fmRoute Load(FMWork worker, ulong route_id) {
            return Parse(worker, worker.SelectRow("f_routes", "route_id=" + route_id));
        }
        /// <summary>
        /// Rows that fail to parse are skipped rather than aborting the load. Any other exception
        /// returns an empty list and drops the routes parsed so far.
        /// </summary>
        public static List<fmRoute> LoadAll(FMWork worker) {
            List<fmRoute> output = new List<fmRoute>();
            try {
                DataTable dt = worker.SelectTable("f_routes", false);
                if (dt != null) {
                    foreach (DataRow row in dt.Rows) {
                        fmRoute t = Parse(worker, row);
                        if (t != null) output.Add(t);
                    }
                }
            }
            catch (Exception ex) {
                worker.AddError("LoadAll() in fmRoute.cs", ex);
                return new List<fmRoute>();
            }
            return output;
        }

        /// <summary>
        /// value is a sort key such as "name ascending": the first word picks the field and the
        /// second the direction, both case-insensitive. Any second word other than ascending swaps
        /// the operands, which gives descending order. A value with no space throws
        /// IndexOutOfRangeException, and an unknown field throws ArgumentException.
        /// </summary>
        public int CompareTo(fmRoute evnt, string value) {
            fmRoute min = null;
            fmRoute max = null;
            if (value.Split(' ')[1].ToLower() == "ascending") {
                min = this;
                max = evnt;
            }
            else {
                min = evnt;
                max = this;
            }

            if (value.Split(' ')[0].ToLower() == "route_id")
                return min.route_id.CompareTo(max.route_id);
            else if (value.Split(' ')[0].ToLower() == "name")
                return min.name.CompareTo(max.name);
            else
                throw new ArgumentException("Key is not found");
        }
        /// <summary>
        /// Sorts by company name, looked up in the given list by company_id. A company that is not
        /// found gives null, and string.Compare places null before any string.
        /// </summary>
        public int CompareTo(List<fmCompanyClass> company, fmRoute evnt, string value) {
            fmRoute min = null;
            fmRoute max = null;
            if (value.Split(' ')[1].ToLower() == "ascending") {
                min = this;
                max = evnt;
            }
            else {
                min = evnt;
                max = this;
            }
            if (value.Split(' ')[0].ToLower() == "company")
                return string.Compare(getCompany(company, min.company_id)?.Name, getCompany(company, max.company_id)?.Name);
            else
                throw new ArgumentException("Key is not found");
        }
        /// <summary>
        /// Linear search on Uid. Returns null when nothing matches, and also when the list is null,
        /// through the catch.
        /// </summary>
        private fmCompanyClass getCompany(List<fmCompanyClass> company, ulong company_id) {
            try {
                for (int i = 0; i < company.Count; i++)
                    if (company[i].Uid == company_id)
                        return company[i];
                return null;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Joins routes with their points to list the names of every route that passes through the
        /// given geo-zone as one string, for example "North, South". Returns an empty string when
        /// nothing matches or the query yields null. The trailing ", " is cut off with Remove.
        /// </summary>
        public static string getRouteNameByGeoZoneId(FMWork worker, ulong geo_id) {
            var list = worker.SelectList(new List<string> { "f_routes as r", "f_routes_points as p" }, "r.name", "r.route_id=p.route_id and p.geo_id=" + geo_id, true);
            string list2 = string.Empty;
            if (list != null) {
                if (list.Count > 0) {
                    for (int i = 0; i < list.Count; i++)
                        list2 += list[i] + ", ";
                    list2 = list2.Remove(list2.Length - 2);
                }
            }
            return list2;
        }

        /// <summary>
        /// Unlinks an object from all routes inside the caller's transaction. The object is flagged
        /// as changed only when the delete count is zero or more, and that count is returned.
        /// </summary>
        public static int DeleteByObjectId(FMWork worker, ulong object_id, string transId = "") {
            int q = worker.Delete("f_routes_obj", "object_id=" + object_id, transId);
            if (q > -1)
                WebStatic.setObjectLastChange(worker, object_id, transId);
            return q;
        }

        public string getFields() {
            return "Route_id=" + route_id + ", name=" + name + ", company_id=" + company_id + ", points.Count=" + points.Count + ", objects.Count=" + objects.Count;
        }


        /// <summary>
        /// Loads each point's geo-zone through the worker and copies its id, name and outline
        /// vertices into API objects, one per route point, in route order. Unlike most methods
        /// here, it does not catch exceptions.
        /// </summary>
        public List<ApiRoutePoint> getPointsForApi(FMWork worker) {
            List<ApiRoutePoint> output = new List<ApiRoutePoint>();
            foreach (fmRoutePoint p in Points) {
                p.loadGeoZone(worker);
                ApiRoutePoint apirp = new ApiRoutePoint();
                apirp.zone_id = p.geoZone.geo_id;
                apirp.zone_name = p.geoZone.geo_name;
                for (int i = 0; i < p.geoZone.points.Count; i++) {
                    ApiGeoRoutePoint apigrp = new ApiGeoRoutePoint();
                    apigrp.lat = p.geoZone.points[i].latitude;
                    apigrp.lon = p.geoZone.points[i].longitude;
                    apigrp.num = p.geoZone.points[i].pointNum;

                    apirp.points.Add(apigrp);
                }
                output.Add(apirp);
            }
            return output;
        }
        /// <summary>
        /// Finds completed passes along the route in a track. Visits are matched against Points in
        /// order. A visit to the first zone opens a trip, a visit to the next expected zone
        /// advances it, and reaching the last zone closes the trip and computes its distance.
        /// Visits to zones out of sequence are ignored. After an exception, the trips found so far
        /// are returned.
        /// </summary>
        public List<routeVisits> getRouteVisits(FMWork worker, ApiTrack ar,int min_duration) {
            List<routeVisits> output = new List<routeVisits>();
            try {
                if (ar == null || ar.coords == null || ar.coords.Count == 0) return output;
                List<routeVisitsPoints> points = new List<routeVisitsPoints>();
                foreach (fmRoutePoint p in Points) {
                    p.loadGeoZone(worker);
                    // Each entrance period becomes its own entry tagged with the route point, so a
                    // zone entered several times yields several entries.
                    List<ReportsManager.PeriodsWithDist> ents = p.geoZone.getZoneEntrances(ar);
                    points.AddRange(routeVisitsPoints.getVispoints(ents, p));
                }
                // Merges the per-zone entrances into one timeline ordered by entry time.
                points = points.OrderBy(x => x.visit.begin).ToList();

                // Example: with min_duration 60, a visit from 10:00:00 to 10:00:45 lasts 45 s and
                // is dropped.
                if (min_duration > 0) {
                    List<routeVisitsPoints> points2 = new List<routeVisitsPoints>();
                    for (int i = 0; i < points.Count; i++) {
                        double sec = (points[i].visit.end - points[i].visit.begin).TotalSeconds;
                        if (sec < min_duration) continue;
                        points2.Add(points[i]);
                    }
                    points = points2;
                }

                // Collapses runs of the same zone to their first visit, so zones A, A, B, A become
                // A, B, A.
                List<routeVisitsPoints> disinctPoints = new List<routeVisitsPoints>();
                if (points.Count > 0)
                    disinctPoints.Add(points[0]);
                for (int i = 1; i < points.Count; i++) {
                    if (points[i].point.Geo_id == disinctPoints[disinctPoints.Count - 1].point.Geo_id) // если в след. точке такая же зона - не добавлять ее
                        continue;
                    disinctPoints.Add(points[i]);
                }

                points = disinctPoints;

                // loc_idx is the position in Points of the next zone expected and loc_id caches
                // its Geo_id. Reading Points[0] here means an empty route ends in the catch with
                // no trips.
                int loc_idx = 0;
                ulong loc_id = Points[loc_idx].Geo_id;
                int idx_tostart = -1;
                routeVisits newrv = null;

                for (int i = 0; i < points.Count; i++) {
                    // дошли от первой точки маршура -- начать выводить последовательность
                    if (newrv == null && points[i].point.Geo_id == Points[0].Geo_id) {
                        // The trip is timed from leaving the first zone (visit end), not from
                        // entering it.
                        newrv = new routeVisits();
                        newrv.start_time = points[i].visit.end;
                        newrv.visited_points.Add(points[i]);
                        output.Add(newrv);

                        loc_idx = 0;
                        idx_tostart = i;
                        loc_idx++;
                        loc_id = Points[loc_idx].Geo_id;
                        continue;
                    }

                    // если точка соответствует текущей точке маршрута
                    if (points[i].point.Geo_id == loc_id) {
                        // вернулись к последней точке -- закончить маршрут и начать отсчет нового

                        if (points[i].point.Geo_id == Points[Points.Count - 1].Geo_id) {
                            // The trip ends on entering the last zone (visit begin), so its
                            // distance covers the track between leaving the first zone and
                            // reaching the last.
                            if (newrv != null) {
                                newrv.end_time = points[i].visit.begin;
                                newrv.visited_points.Add(points[i]);
                                newrv.dist = getDist(newrv.start_time, newrv.end_time, ar);
                                newrv = new routeVisits();
                                newrv = null;
                            }
                            loc_idx = 0;
                            idx_tostart = -1;
                            loc_id = Points[loc_idx].Geo_id;

                            // For a loop route whose first and last zones are the same, the
                            // closing visit also opens the next trip, timed from entry into the
                            // zone rather than exit.
                            if (Points[0].Geo_id == Points[Points.Count - 1].Geo_id) {
                                idx_tostart = i;
                                loc_idx++;
                                loc_id = Points[loc_idx].Geo_id;
                                newrv = new routeVisits();
                                newrv.start_time = points[i].visit.begin;
                                newrv.visited_points.Add(points[i]);
                                output.Add(newrv);

                            }
                        }
                        else {
                            // Advances to the next expected zone. loc_idx stays in range because a
                            // match on the last zone is handled by the branch above.
                            loc_idx++;
                            loc_id = Points[loc_idx].Geo_id;
                            if (newrv != null) newrv.visited_points.Add(points[i]);
                        }
                    }
                }
            }
            catch (Exception ex) {
                worker.AddError("getRouteVisits() in fmRoute.cs", ex);
            }
            return output;
        }
        /// <summary>
        /// Sums the per-fix distance of track points whose time lies between start and stop, both
        /// inclusive. It stops at the first fix after stop, so coords must be in time order.
        /// </summary>
        private double getDist(DateTime start, DateTime stop, ApiTrack ar) {
            double o = 0;
            for (int i = 0; i < ar.coords.Count; i++) {
                if (ar.coords[i].dt < start) continue;
                if (ar.coords[i].dt > stop) break;
                o += ar.coords[i].dst;
            }
            return o;
        }
    }
}
