/*
 * Holds one geographic zone (a point or polyline with a radius, or a polygon) and keeps it in step
 * with the f_geozones and f_geozones_points tables. A zone is read through loadFromDB and then
 * loadPoints. createGeoZone and updateGeoZone first call correctMaxRectOnRadius so the stored
 * bounding box covers the radius, then write the zone row followed by its points. pointIntoZone
 * uses that box as a quick reject before the exact point, line or polygon test, and
 * getZoneEntrances runs that test along a track to build in-zone periods. Static helpers shift
 * point lists to a local origin or project them into UTM meters, and getSquare uses the projection
 * for polygon area.
 */
using NORTALIN.Base;
using NORTALIN.Web;
using Newtonsoft.Json.Linq;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Projections;
using ProjNet.CoordinateSystems.Transformations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace NORTALIN.geoZones
{
    public class fmGeoZone
    {
        /// <summary>
        /// Zero means no row was loaded; the constructors then skip loadPoints, and GetList and
        /// GetListByCompanyId drop such zones.
        /// </summary>
        public UInt64 geo_id;
        /// <summary>
        /// canCreate requires geo_name to be unique among zones sharing this group_id.
        /// </summary>
        public UInt64 group_id;
        public string geo_name = @"DefGeoName";
        // for rectangle accelerate
        public double max_x ;
        /// <summary>
        /// Bounding box in degrees, x being longitude and y latitude; rebuilt by
        /// correctMaxRectOnRadius before every create or update and tested inclusively by
        /// pointIntoOuterRectangle.
        /// </summary>
        public double max_y ;
        public double min_x ;
        public double min_y ;
        // end for rectangle accelerate
        public UInt64 company_id;
        /// <summary>
        /// Kept in pointNum order by loadPoints; a point zone uses only the first entry.
        /// </summary>
        public List<fmGeoZonePoint> points = new List<fmGeoZonePoint>();

        /// <summary>
        /// Rebuilds the bounding box from the vertices and, for point and line zones, widens it by
        /// radius so pointIntoOuterRectangle never rejects a location that the radius test would
        /// accept.
        /// </summary>
        public void correctMaxRectOnRadius()
        {
            // Start values lie outside any valid degree range, so the first vertex replaces them;
            // with no vertices they remain and the box is inverted.
            double max_xt= -1000,min_xt=1000,max_yt= -1000,min_yt=1000;
            for (int i = 0; i < points.Count; i++)
            {
                max_xt = Math.Max(max_xt, points[i].longitude);
                min_xt = Math.Min(min_xt, points[i].longitude);
                max_yt = Math.Max(max_yt, points[i].latitude);
                min_yt = Math.Min(min_yt, points[i].latitude);
            }
            max_x = max_xt;
            max_y = max_yt;
            min_x = min_xt;
            min_y = min_yt;

            // Only types 0 and 1 have a radius buffer; a polygon box stays the exact extent of its
            // vertices.
            if (geo_type< 2)
            {
                // Ds is the distance covered by 0.1 degree of latitude and Ds2 by 0.1 degree of
                // longitude, measured at the top-left corner, because a degree of longitude
                // shrinks with latitude.
                double Ds = CountDistanceClass.Distance(max_y, min_x, max_y + 0.1, min_x, 0, 0);
                double Ds2 = CountDistanceClass.Distance(max_y, min_x, max_y, min_x + 0.1, 0, 0);
                // radius * 0.1 / Ds2 converts radius into degrees; for example, radius 30 with Ds2
                // = 6000 moves min_x west by 0.0005 degree.
                min_x -= radius * 0.1 / Ds2;
                max_y += radius * 0.1 / Ds;

                // The east and south edges are widened with distances measured at the bottom-right
                // corner.
                Ds = CountDistanceClass.Distance(min_y, max_x, min_y + 0.1, max_x, 0, 0);
                Ds2 = CountDistanceClass.Distance(min_y, max_x, min_y, max_x + 0.1, 0, 0);
                max_x += radius * 0.1 / Ds2;
                min_y -= radius * 0.1 / Ds;
            }
        }

        /// <summary>
        /// 0 point, 1 line, 2 polygon, as mapped by getGeoTypeName.
        /// </summary>
        public byte geo_type = 0;
        /// <summary>
        /// Compared directly with CountDistanceClass distances in pointIntoZone, so it is in the
        /// same units; polygons ignore it.
        /// </summary>
        public UInt32 radius = 30;
        public bool for_address = false;
        public bool show_on_map = true;
        public string color = "green";
        public string icon = "";
        public string sys_ident = "";
        /// <summary>
        /// Set only for polygons, from the agriculture record linked to the zone in loadFromDB.
        /// </summary>
        public string culture_name = String.Empty;
        /// <summary>
        /// For polygons, createGeoZone and updateGeoZone store getSquare() * 10000 here, i.e. the
        /// area in square meters, unless useOLSquare is enabled.
        /// </summary>
        public double geo_length = 0;
        public string description = "";
        internal TimeSpan parseTS = default(TimeSpan);
        internal TimeSpan loadPointsTS = default(TimeSpan);

        //point,line,poligon
        public fmGeoZone()
        {
        }

        /// <summary>
        /// Builds a zone from an already selected f_geozones row; the &amp;&amp; below means points
        /// load only for a row that parsed to a nonzero geo_id.
        /// </summary>
        public fmGeoZone(DataRow dr,bool needLoadPoints, FMWork worker)
        {
            loadFromDB(worker,dr);
            if (geo_id != 0 & needLoadPoints) loadPoints(worker);
        }
        /// <summary>
        /// Selects the row by id; any exception is logged through AddError and leaves the fields at
        /// their defaults.
        /// </summary>
        public fmGeoZone(FMWork worker, UInt64 id, bool needLoadPoints = true)
        {
            DataRow dr;
            try
            {
                dr = worker.SelectRow("f_geozones", "geo_id=" + id,"");
                loadFromDB(worker, dr);
                // A missing row keeps geo_id at 0, so no point query is made.
                if (geo_id == 0) return;
                if (needLoadPoints) loadPoints(worker);
            }
            catch(Exception ex)
            {
                worker.AddError("fmGeoZone load, geo_id=" + id,ex);
            }
        }

        /// <summary>
        /// Replaces points with the stored vertices of geo_id; errors on one row are logged and
        /// that row skipped, while a failed query leaves the list empty.
        /// </summary>
        public void loadPoints(FMWork worker)
        {
            // Cleared first so repeated calls do not duplicate vertices, and a zone with geo_id 0
            // ends up with none.
            points.Clear();
            if (geo_id == 0) return;
            DataTable dt;
            try
            {
                dt = worker.SelectTable("f_geozones_points", "geo_id=" + geo_id,false,"");
                foreach(DataRow dr in dt.Rows)
                {
                    try
                    {
                        fmGeoZonePoint p = new fmGeoZonePoint();
                        // TryParse writes 0 on failure, so an unreadable coordinate becomes 0
                        // rather than dropping the vertex.
                        double.TryParse(dr["p_lat"].ToString(), out p.latitude);
                        double.TryParse(dr["p_lon"].ToString(), out p.longitude);
                        int.TryParse(dr["p_num"].ToString(), out p.pointNum);
                        points.Add(p);
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("f_geozones_point load, geo_id=" + geo_id, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZone points load, oid=" + geo_id, ex);
            }

            // Sorting after loading makes vertex order depend only on p_num, not on the order rows
            // come back.
            points = points.OrderBy(x => x.pointNum).ToList();
        }

        /// <summary>
        /// Copies one f_geozones row into the fields; numeric columns use TryParse and fall back to
        /// 0, while a string cast or Convert that throws aborts the rest, with the error logged and
        /// later fields left as they were.
        /// </summary>
        private void loadFromDB(FMWork worker, DataRow dr)
        {
            // A null row leaves every field at its default, so geo_id stays 0.
            if (dr == null) return;
            try
            {
                UInt64.TryParse(dr["geo_id"].ToString(), out geo_id);
                UInt64.TryParse(dr["group_id"].ToString(), out group_id);
                geo_name =(string) dr["geo_name"];
                double.TryParse(dr["max_x"].ToString(), out max_x);
                double.TryParse(dr["max_y"].ToString(), out max_y);
                double.TryParse(dr["min_x"].ToString(), out min_x);
                double.TryParse(dr["min_y"].ToString(), out min_y);
                UInt64.TryParse(dr["company_id"].ToString(), out company_id);
                byte.TryParse(dr["geo_type"].ToString(), out geo_type);
                UInt32.TryParse(dr["radius"].ToString(), out radius);
                for_address = Convert.ToBoolean(dr["for_address"]);
                show_on_map = Convert.ToBoolean(dr["show_on_map"]);
                color = (string)dr["color"];
                icon = (string)dr["icon"];
                sys_ident = (string)dr["sys_ident"];
                double.TryParse(dr["geo_length"].ToString(), out geo_length);
                // Wrapped separately so a missing or unreadable geo_descr does not abort the load.
                try
                {
                    description = dr["geo_descr"].ToString();
                }
                catch { }

                // Polygons take their color and culture_name from the linked f_agriculture row,
                // overriding the zone's own color when one is found.
                if(geo_type==2)
                {
                    DataRow dr2 = worker.SelectRow(new List<string> { "f_agriculture", "f_agriculture_geo" }, new List<string> { "color","name" }, "f_agriculture_geo.geo_id=" + geo_id + " and f_agriculture_geo.agriculture_id=f_agriculture.agriculture_id", "");
                    if(dr2!= null )
                    {
                        color = dr2["color"].ToString();
                        culture_name = dr2["name"].ToString();
                    }
                }

                // Colors are normalized to a leading '#', e.g. "00ff00" becomes "#00ff00"; an
                // empty string stays empty.
                if (color.Length > 0 && !color.StartsWith("#")) color = "#" + color;
            }
            catch (Exception ex)
            {
                worker.AddError("geozone loadFromDB, geo_id=" + geo_id, ex);
            }
        }

        /// <summary>
        /// Returns false when another zone in the same group already has this exact geo_name; the
        /// query excludes this geo_id so an update can keep its name. On a query error the failure
        /// is logged and true is returned.
        /// </summary>
        public bool canCreate(FMWork worker)
        {
            bool result = true;

            DataTable dt;
            try
            {
                //exclusive
                dt = worker.SelectTable("f_geozones", "geo_id<>" + geo_id.ToString() + " and group_id=" + group_id.ToString(),false,"");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; ++i)
                        if (dt.Rows[i]["geo_name"].ToString() == geo_name) { result = false; break; }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZone canCreate, geo_name=" + geo_name, ex);
            }
            return result;
        }
        /// <summary>
        /// Returns false while any row in f_geozones_control_obj refers to this zone; on a query
        /// error it logs and returns true.
        /// </summary>
        public bool canDelete(FMWork worker)
        {
            bool result = true;

            DataTable dt;
            try
            {
                dt = worker.SelectTable("f_geozones_control_obj", "geo_id=" + geo_id.ToString(),false,"");
                if(dt.Rows.Count > 0)
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZone canDelete, geo_name=" + geo_name, ex);
            }
            return result;
        }

        /// <summary>
        /// Inserts the zone row and then its vertices, setting geo_id to the new row id; returns
        /// null on success or an error code string otherwise.
        /// </summary>
        public string createGeoZone(FMWork worker)
        {
            string result = null;
            string error = "";

            try
            {
                // Must run before the insert so the stored box matches the current vertices and
                // radius.
                correctMaxRectOnRadius();
                if (color.Length > 0 && !color.StartsWith("#")) color = "#" + color;
                if (sys_ident == null) sys_ident = "";

                // Minimum vertices: one for a point, two for a line, three for a polygon; these
                // checks return before anything is written.
                if (points.Count == 0) return "ErrorGeoNotCreate";
                if (geo_type == 1 && points.Count < 2) return "ErrorGeoNotCreate";
                if (geo_type == 2 && points.Count < 3) return "ErrorGeoNotCreate";

                if (geo_type == 2)
                {
                    string useOLSquare = NORTALIN.Web.WebStatic.getServerProperty(worker, "useOLSquare");
                    bool calcSquare = true;
                    // Area is computed here unless the server property useOLSquare equals "true"
                    // in any letter case, in which case geo_length keeps the value already set.
                    if (!string.IsNullOrEmpty(useOLSquare) && useOLSquare.ToLower() == "true") calcSquare = false;
                    if (calcSquare)
                    {
                        geo_length = getSquare() * 10000;
                    }
                }

                // Coordinates are written with en-US culture and the format "##0.########", so a
                // dot separator and at most eight decimals, e.g. 55.123456789 becomes
                // "55.12345679"; description is cut to its first 255 characters.
                geo_id = worker.InsertAndLastId("f_geozones",
                    new List<string> { "geo_name", "group_id", "max_x", "max_y", "min_x", "min_y", "company_id", "geo_type", "radius", "for_address", "show_on_map", "color", "icon", "sys_ident", "geo_length", "geo_descr" },
                    new List<string> { geo_name, group_id.ToString(), max_x.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), max_y.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), min_x.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), min_y.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), company_id.ToString(), geo_type.ToString(), radius.ToString(), for_address ? "1" : "0", show_on_map ? "1" : "0", color, icon, sys_ident, geo_length.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), description.Length > 255 ? description.Substring(0, 255) : description }, error);
                // Each vertex is inserted with the new geo_id; an insert result of -1 stops the
                // loop and returns an error code.
                for(int i=0;i< points.Count; i++)
                {
                    int res2 = worker.Insert("f_geozones_points",
                    new List<string> { "geo_id", "p_lat","p_lon", "p_num" },
                    new List<string> { geo_id.ToString(),points[i].latitude.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), points[i].longitude.ToString("##0.########", new System.Globalization.CultureInfo("en-US")),points[i].pointNum.ToString() }, error);
                    if(res2 == -1)
                    {
                        return "ErrorGeotNotCreate";
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZone Create, geo_name=" + geo_name, ex);
                result = "ErrorGeotNotCreate";
            }
            return result;
        }
        /// <summary>
        /// Removes the vertices first and then the zone row; a -1 result from either delete returns
        /// "ErrorGeoNotDeleted", and null means success.
        /// </summary>
        public string deleteGeoZone(FMWork worker)
        {
            string result = null;
            string error = "";

            try
            {
                // Vertices go first so no f_geozones_points rows remain for a geo_id whose zone
                // row is gone.
                int r = worker.Delete("f_geozones_points", "geo_id=" + geo_id.ToString(),error);
                if (r == -1)
                {
                    return "ErrorGeoNotDeleted";
                };
                r =worker.Delete("f_geozones", "geo_id=" + geo_id.ToString(), error);
                if (r == -1)
                {
                    return "ErrorGeoNotDeleted";
                };
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZone delete, group_name=" + geo_name, ex);
                result = "ErrorGeoNotDeleted";
            }
            return result;
        }
        /// <summary>
        /// Rewrites the zone row, replaces all its vertices, then marks every controlled object as
        /// changed; returns null on success or "ErrorGeoNotUpdate". Unlike createGeoZone, it does
        /// not check the number of vertices.
        /// </summary>
        public string updateGeoZone(FMWork worker)
        {
            string result = null;
            string error = "";

            try
            {
                if (color.Length > 0 && !color.StartsWith("#")) color = "#" + color;
                correctMaxRectOnRadius();
                // Line zones always have for_address cleared on update.
                if (geo_type == 1) for_address = false;
                if (sys_ident == null) sys_ident = "";

                if (geo_type == 2)
                {
                    string useOLSquare = NORTALIN.Web.WebStatic.getServerProperty(worker, "useOLSquare");
                    bool calcSquare = true;
                    if (!string.IsNullOrEmpty(useOLSquare) && useOLSquare.ToLower() == "true") calcSquare = false;
                    if (calcSquare)
                    {
                        geo_length = getSquare() * 10000;
                    }
                }

                int r = worker.UpdateWhere("f_geozones",
                    new List<string> { "geo_name", "group_id", "max_x", "max_y", "min_x", "min_y", "company_id", "geo_type", "radius", "for_address", "show_on_map", "color", "icon", "sys_ident", "geo_length", "geo_descr" },
                    new List<string> { geo_name, group_id.ToString(), max_x.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), max_y.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), min_x.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), min_y.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), company_id.ToString(), geo_type.ToString(), radius.ToString(), for_address?"1":"0", show_on_map?"1":"0",color,icon,sys_ident, geo_length.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), description.Length > 255 ? description.Substring(0, 255) : description },
                    "geo_id=" + geo_id.ToString(), error);

                if( r== -1)
                {
                    return "ErrorGeoNotUpdate";
                }

                //recalc points
                r = worker.Delete("f_geozones_points", "geo_id=" + geo_id.ToString(),error);
                // Vertices are replaced wholesale: all old rows are deleted and the current list
                // is inserted with its pointNum values.
                if (r == -1)
                {
                    return "ErrorGeoNotUpdate";
                }

                
                for (int i = 0; i < points.Count; i++)
                {
                    r = worker.Insert("f_geozones_points",
                    new List<string> { "geo_id", "p_lat", "p_lon", "p_num" },
                    new List<string> { geo_id.ToString(), points[i].latitude.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), points[i].longitude.ToString("##0.########", new System.Globalization.CultureInfo("en-US")), points[i].pointNum.ToString() }, error);
                    if (r == -1)
                    {
                        return "ErrorGeoNotUpdate";
                    }
                }

                // Every object in f_geozones_control_obj for this zone gets setObjectLastChange,
                // so the change to the zone is recorded against those objects.
                List<string> oids = worker.SelectList("f_geozones_control_obj", "object_id", "geo_id=" + geo_id.ToString(), true, "");
                if (oids.Count > 0)
                {
                    // update last change field for all objects with current zone
                    for (int i = 0; i < oids.Count; i++)
                        NORTALIN.Web.WebStatic.setObjectLastChange(worker, Convert.ToUInt64(oids[i]),"");
                }
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZone update, geo_name=" + geo_name, ex);
                result = "ErrorGeoNotUpdate";
            }
            return result;
        }

        /// <summary>
        /// Maps 1 to "geo_line" and 2 to "geo_polygon"; every other value gives "geo_point".
        /// </summary>
        public string getIconName(int g_type)     //point, line, polygon
        {
            string result="geo_point";
            if (g_type == 1)
            {
                result = "geo_line";
            }
            if (g_type == 2)
            {
                result = "geo_polygon";
            }
            return result;
        }

        /// <summary>
        /// Same mapping as getIconName without the prefix; any value other than 1 or 2 yields
        /// "point".
        /// </summary>
        public string getGeoTypeName(int g_type)    //point, line, polygon
        {
            string result = "point";
            if (g_type == 1)
            {
                result = "line";
            }
            if (g_type == 2)
            {
                result = "polygon";
            }
            return result;
        }

        /// <summary>
        /// Inverse of getGeoTypeName; any string other than "line" or "polygon", null included,
        /// yields 0.
        /// </summary>
        public byte getGeoTypeByteVal(string g_type)    //point, line, polygon
        {
            byte result = 0;
            if (g_type == "line")
            {
                result = 1;
            }
            if (g_type == "polygon")
            {
                result = 2;
            }
            return result;

        }


        // point function
        bool pointIntoOuterRectangle(double lat, double lon)
        {
            bool result= false;
            // Edges count as inside, so a location exactly on min_x or max_y passes.
            if (lat <= max_y && lat >= min_y && lon >= min_x && lon <= max_x)
                result = true;

            return result;
        }

        // point function
        public bool pointIntoZone(double lat, double lon)
        {
            // A zone with no vertices never contains anything.
            bool result = false;
            if (points.Count == 0) return result;
            
            // выход из функции сразу, если не попали во внешний прямоугольник зоны
            if(!pointIntoOuterRectangle(lat,lon))
                return result;

            if (geo_type == 0)
            {
                // POINT calc
                double d = CountDistanceClass.Distance(lat, lon, points[0].latitude, points[0].longitude, 0, 0);
                // A point zone contains locations within radius of its first vertex, edge
                // included.
                if (d <= radius)
                    result = true;
            }
            if (geo_type == 1)
            {
                // LINE calc
                double d = getDistFromPointToPolyline(lat, lon);
                // A line zone contains locations within radius of any segment, using the rounded
                // distance.
                if (d <= radius) result = true;

            }
            if (geo_type == 2)
            {
                // POLYGON CALC
                double[] x = new double[points.Count + 1];
                // Both arrays are 1-based: slot 0 is left at 0 and vertex i sits at i + 1, with x
                // holding longitude and y latitude.
                double[] y = new double[points.Count + 1];
                for (int i = 0; i < points.Count; i++)
                {
                    x[i + 1] = points[i].longitude;
                    y[i + 1] = points[i].latitude;
                }
                // Arguments are passed longitude first, matching the x array.
                result = CountDistanceClass.ispointinpolygon(lon, lat, points.Count, ref x, ref y);

            }
            return result;
        }

        /// <summary>
        /// Returns the smallest distance from the location to any segment between consecutive
        /// vertices, rounded to an integer; with fewer than two vertices, or on an exception, it
        /// returns 1000000.
        /// </summary>
        public double getDistFromPointToPolyline(double Lat, double Lon)
        {
            // The starting value acts as "no segment yet" and is what a single-vertex zone
            // returns.
            int result = 1000000;
            try
            {
                for (int i = 0; i < points.Count - 1; i++)
                {
                    double Dist = CountDistanceClass.GetDistToSegment(Lon, Lat, points[i].longitude, points[i].latitude, points[i + 1].longitude, points[i + 1].latitude);
                    if (Dist < result) result = (int)Math.Round(Dist);
                    // Once the distance is below radius, pointIntoZone's answer is settled, so
                    // later segments are skipped; e.g. with radius 30, segment distances 45.6 then
                    // 12.4 give 46 then 12 and stop.
                    if (result < radius) { break; }
                }
            }
            catch (Exception)
            { }
            return result;
        }



        /// <summary>
        /// Shifts points so the smallest longitude and latitude become 0, returning new points and
        /// reporting the origin through def_x and def_y; max_y and mirroring behave as in
        /// smallingPointsCoordAsDefCoords.
        /// </summary>
        public static List<fmGeoZonePoint> smallingPointsCoord(List<fmGeoZonePoint> points, out double meters_in_degree, bool mirroringX, ref double def_x, ref double def_y, ref double max_y)
        {
            meters_in_degree = 0;
            // 180 exceeds any valid degree value, so the first point always lowers it.
            def_x = 180;
            def_y = 180;

            foreach (fmGeoZonePoint p in points)
            {
                def_x = Math.Min(def_x, p.longitude);
                def_y = Math.Min(def_y, p.latitude);
            }

            return smallingPointsCoordAsDefCoords(points, out meters_in_degree, mirroringX, def_x, def_y, ref max_y);
        }


        /// <summary>
        /// Projects degree points into one UTM zone and returns new points with y in latitude, x in
        /// longitude and pointNum renumbered 0, 1, 2 in list order.
        /// </summary>
        public static List<fmGeoZonePoint> ConvertPointsToMetersCoordSystem(List<fmGeoZonePoint> points)
        {
            List<fmGeoZonePoint> result = new List<fmGeoZonePoint>();
            List<double> list_x = new List<double>();
            List<double> list_y = new List<double>();
            // Returns early because the projection helper calls Min on the list, which throws for
            // an empty sequence.
            if (points.Count == 0) return result;

            ConvertPointsFromDegreesToMetersCoordinateSystem(points, out list_x, out list_y);
            for (int i = 0; i < list_x.Count; ++i)
            {
                result.Add(new fmGeoZonePoint(list_y[i], list_x[i], i));

            }

            return result;
        }
        /// <summary>
        /// Same as smallingPointsCoord, but projects into UTM meters first, so the shifted values
        /// and the returned def_x and def_y are in meters.
        /// </summary>
        public static  List<fmGeoZonePoint> smallingPointsCoord_New(List<fmGeoZonePoint> points, bool mirroringX, ref double def_x, ref double def_y, ref double max_y)
        {
            // Перевод из градусов в метры.
            def_x = Double.MaxValue;
            // MaxValue is used instead of 180 because projected coordinates are far larger than
            // degree values.
            def_y = Double.MaxValue;

            // конвертируем в метры
            List<fmGeoZonePoint> points_m = ConvertPointsToMetersCoordSystem(points);

            foreach (fmGeoZonePoint p in points_m)
            {
                def_x = Math.Min(def_x, p.longitude);
                def_y = Math.Min(def_y, p.latitude);
            }

            return smallingPointsCoordAsDefCoords_New(points_m, mirroringX, def_x, def_y, ref max_y);
        }
        /// <summary>
        /// Returns new points offset by (def_x, def_y), renumbered from 0, leaving the input list
        /// untouched.
        /// </summary>
        public static List<fmGeoZonePoint> smallingPointsCoordAsDefCoords_New(List<fmGeoZonePoint> points, bool mirroringX, double def_x, double def_y, ref double max_y)
        {
            List<fmGeoZonePoint> res = new List<fmGeoZonePoint>();
            int index = 0;
            bool need_correct_max_y = false;

            // Passing max_y = -1 asks for it to be computed; since shifted values are normally
            // nonnegative, the maximum replaces -1.
            if (max_y == -1) need_correct_max_y = true;
 
            foreach (fmGeoZonePoint p in points)
            {
                fmGeoZonePoint newp = new fmGeoZonePoint(p.latitude - def_y, p.longitude - def_x, index);
                
                if (need_correct_max_y)
                    max_y = Math.Max(max_y, newp.latitude);
                
                res.Add(newp);
                index++;
            }

            if (mirroringX)
            {
                foreach (fmGeoZonePoint p in res)
                {
                    // Mirroring flips the vertical axis so the top point becomes 0, e.g. with
                    // max_y 200 a latitude of 50 becomes 150; a caller-supplied max_y is used as
                    // is.
                    p.latitude = -p.latitude + max_y;
                }
            }

            return res;
        }

        /// <summary>
        /// Degree version of the shift with the same max_y and mirroring rules; it also returns in
        /// meters_in_degree the Distance covered by one degree of latitude at the origin.
        /// </summary>
        public static List<fmGeoZonePoint> smallingPointsCoordAsDefCoords(List<fmGeoZonePoint> points, out double meters_in_degree, bool mirroringX, double def_x, double def_y, ref double max_y)
        {
            meters_in_degree = 0;

            List<fmGeoZonePoint> res = new List<fmGeoZonePoint>();

            int index = 0;
            bool need_correct_max_y = false;

            if (max_y == -1) need_correct_max_y = true;
            foreach (fmGeoZonePoint p in points)
            {
                fmGeoZonePoint newp = new fmGeoZonePoint(p.latitude - def_y, p.longitude - def_x, index);

                if (need_correct_max_y)
                    max_y = Math.Max(max_y, newp.latitude);

                res.Add(newp);
                index++;
            }

            if (mirroringX)
            {
                foreach (fmGeoZonePoint p in res)
                {
                    p.latitude = -p.latitude + max_y;
                }
            }

            // Measures 0.1 degree and multiplies by 10 to get the value for a whole degree.
            meters_in_degree = NORTALIN.Base.CountDistanceClass.Distance(def_y, def_x, def_y + 0.1, def_x) * 10;

            return res;
        }

        /// <summary>
        /// Polygon area in hectares (square meters divided by 10000); 0 for other types or fewer
        /// than three vertices.
        /// </summary>
        public double getSquare()
        {
            return getSquareProjNet();
        }

        double getSquareProjNet()
        {
            double result = 0;
            // Only polygons have an area; lines and points report 0.
            if (geo_type != 2) return result;
            if (points.Count < 3) return 0;
            List<double> list_x = new List<double>();
            List<double> list_y = new List<double>();


            ConvertPointsFromDegreesToMetersCoordinateSystem(points, out list_x, out list_y);
            result = getSquare5(list_x, list_y);

            if (result < 0) result *= -1;
            // Converts square meters to hectares, e.g. 25000 becomes 2.5.
            result = result / 10000;
            return result;

        }

        // Converting lat lon degrees to UTM meters coordinates system
        internal static void ConvertPointsFromDegreesToMetersCoordinateSystem(List<fmGeoZonePoint> points, out List<double> list_x, out List<double> list_y)
        {
            list_x = new List<double>();
            list_y = new List<double>();
            // The UTM zone is chosen from the westernmost vertex, and every vertex is projected
            // into that one zone.
            double val = points.Min(x => x.longitude);
            // For non-negative longitudes the zone is longitude / 6 + 31, e.g. 37.6 gives 6 + 31 =
            // 37.
            int index = (int)(val / 6) + 30 + 1;

            if (val < 0)
            {
                // For negative longitudes the zone is (180 + truncated longitude) / 6 + 1, e.g.
                // -73.9 gives 107 / 6 = 17, plus 1 = 18.
                index = (int)((180 + (int)val) / 6) + 1;
            }

            var source = GeographicCoordinateSystem.WGS84;
            // create UTM zone (WGS84)
            var target = ProjectedCoordinateSystem.WGS84_UTM(index, val >= 0);

            // define the transformation
            ICoordinateTransformation transformation =
                new CoordinateTransformationFactory().CreateFromCoordinateSystems(source, target);

            for (int i = 0; i < points.Count; i++)
            {
                // ProjNet takes coordinates in x, y order, so longitude comes first.
                double[] double_point = new double[2] { points[i].longitude, points[i].latitude };
                double[] converted_point = transformation.MathTransform.Transform(double_point);
                list_x.Add((double)converted_point[0]);
                list_y.Add((double)converted_point[1]);
            }
        }


        /// <summary>
        /// Shoelace area of the closed polygon: S is the sum of x[i] * (y[i-1] - y[i+1]) with
        /// indices wrapping, and the area is |S| / 2. For the square (0,0),(10,0),(10,10),(0,10), S
        /// = 0 - 100 - 100 + 0 = -200, giving 100. Exceptions, such as fewer than two vertices,
        /// return 0.
        /// </summary>
        double getSquare5(List<double> x, List<double> y)
        {
            int n = x.Count;
            double S = 0;
            double res = 0;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    // The first and last vertices wrap to the opposite end of the list so the
                    // polygon is closed.
                    if (i == 0)
                    {
                        double t = x[i] * (y[n - 1] - y[i + 1]);
                        S += t;

                    }
                    else if (i == n - 1)
                    {
                        double t1 = (x[i]) * (y[i - 1] - y[0]);
                        S += t1;
                    }
                    else
                    {
                        double t1 = (x[i]) * (y[i - 1] - y[i + 1]);
                        S += t1;
                    }
                }
                res = Math.Abs(S / 2);
            }
            catch (Exception) { }

            return res;
        }


        // count UTC Entrance to zone time (for geo zone monitoring)
        public List<ReportsManager.PeriodsWithDist> getZoneEntrances(ApiTrack ar)
        {
            // Builds one period per continuous run of track points inside the zone; a missing
            // track or coordinate list gives an empty result, and an exception returns the periods
            // found so far.
            List<ReportsManager.PeriodsWithDist> result = new List<ReportsManager.PeriodsWithDist>();
            if (ar == null || ar.coords == null)
                return result;
            try
            {
                ReportsManager.PeriodsWithDist pwd = null;
                bool isObjectInController = false;
                for (int i = 0; i < ar.coords.Count; i++)
                {
                    TrackPoint tp = ar.coords[i];
                    if (pointIntoZone(tp.lat, tp.lon)) { isObjectInController = true; }
                    else { isObjectInController = false; }

                    if (isObjectInController)
                    {
                        // A period begins at the time of the first inside point; only later inside
                        // points add their dst, so the entering point's dst is not counted.
                        if (pwd == null)
                        {
                            // start new period
                            pwd = new ReportsManager.PeriodsWithDist();
                            pwd.begin = tp.dt;
                        }
                        else
                        {
                            // next point of period ( calc sum dist)
                            pwd.dist += tp.dst;
                        }
                    }
                    else
                    {
                        // A period ends at the time of the first point found outside, not the last
                        // point inside.
                        if (pwd != null)
                        {
                            pwd.end = ar.coords[i].dt;
                            result.Add(pwd);
                            pwd = null;
                        }
                    }
                }
                // if last period not closed ( stop into controlled area)
                if (pwd != null)
                {
                    // A track that ends inside the zone closes its period at the last point and
                    // marks it unEnded.
                    pwd.end = ar.coords[ar.coords.Count - 1].dt;
                    pwd.unEnded = true;
                    result.Add(pwd);
                    pwd = null;
                }
            }
            catch
            { }

            return result;
        }


        /// <summary>
        /// Returns whatever SelectField gives for the name of this id.
        /// </summary>
        public static string getGeoZoneName(FMWork worker, ulong geo_uid)
        {
            return worker.SelectField("f_geozones", "geo_name", "geo_id=" + geo_uid.ToString(), "");
        }

        /// <summary>
        /// Returns 0 when the company_id value cannot be parsed as an unsigned integer.
        /// </summary>
        public static UInt64 getCompanyIdByZoneId (FMWork worker, ulong geo_uid)
        {
            ulong result = 0;
            UInt64.TryParse(worker.SelectField("f_geozones", "company_id", "geo_id=" + geo_uid.ToString(),""), out result);
            return result;
        }

        /// <summary>
        /// Returns 0 when the stored geo_length cannot be parsed.
        /// </summary>
        public static double getGeoLengthFromDB(FMWork worker, ulong geo_uid)
        {
            double res = 0;
            double.TryParse(worker.SelectField("f_geozones", "geo_length", "geo_id=" + geo_uid.ToString(), ""), out res);
            return res;

        }
        /// <summary>
        /// Loads every zone of the company with its vertices; rows that parse to geo_id 0 are
        /// skipped, and on an error the zones loaded so far are returned.
        /// </summary>
        public static List <fmGeoZone> GetListByCompanyId(FMWork worker, ulong companyId)
        {
            List<fmGeoZone> result = new List<fmGeoZone>(); 
            try
            {
                DataTable t = worker.SelectTable("f_geozones", "company_id=" + companyId,false,"");
                for (int i = 0; i < t.Rows.Count; ++i)
                {
                    fmGeoZone gzone= new fmGeoZone(t.Rows[i],true,worker);
                    if (gzone.geo_id != 0) result.Add(gzone);
                }
            }
            catch(Exception ex)
            {
                worker.AddError("GetListByCompanyId in fmGeoZone", ex);
            }

            return result;
        }
        public static List<UInt64> GetListIdByCompanyId(FMWork worker, ulong companyId)
        {
            List<UInt64> result = new List<UInt64>();

            try
            {
                List<string> dt = worker.SelectList("f_geozones", "geo_id", "company_id=" + companyId, false, "");
                // A value that Convert.ToUInt64 rejects throws, so the ids collected before it are
                // returned after the error is logged.
                foreach (string id in dt) result.Add(Convert.ToUInt64(id));
            }
            catch (Exception ex)
            {
                worker.AddError("GetListIdByCompanyId in fmGeoZone", ex);
            }
            return result;
        }

        /// <summary>
        /// Loads the zones whose ids are listed, each with vertices, in the order the table returns
        /// them; an empty id list returns without a query.
        /// </summary>
        public static List<fmGeoZone> GetList(FMWork worker, List<UInt64> zonesUids)
        {
            List<fmGeoZone> result = new List<fmGeoZone>();
            if (zonesUids.Count == 0)
                return result;

            try
            {
                DataTable t=null;
                bool searchAllGeozones = false;
                // to upper limit for search condition ( in(150 next limit in ms sql))
                HashSet<string> hsZonesUids = new HashSet<string>();
                // Past 150 ids the whole table is read and filtered in memory against a set of the
                // ids as strings, instead of using an IN list.
                if (zonesUids.Count > 150)
                {
                    t = worker.SelectTable("f_geozones", false, "");
                    searchAllGeozones = true;
                    foreach (UInt64 z in zonesUids)
                        if(!hsZonesUids.Contains(z.ToString()))
                            hsZonesUids.Add(z.ToString());
                }
                else
                    t = worker.SelectTable("f_geozones", "geo_id in(" + String.Join(",", zonesUids) + ")", false, "");

                for (int i = 0; i < t.Rows.Count; ++i)
                {
                    // In the whole-table case, rows whose geo_id is not requested are skipped
                    // before any vertices are loaded.
                    if(searchAllGeozones && !hsZonesUids.Contains(t.Rows[i]["geo_id"].ToString()))
                        continue;
                    fmGeoZone gzone = new fmGeoZone(t.Rows[i], true, worker);
                    if (gzone.geo_id != 0) result.Add(gzone);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("GetList in fmGeoZone", ex);
            }

            return result;
        }

    }
}
