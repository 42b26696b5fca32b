/*
 * Distance helpers for latitude and longitude in degrees: an ellipsoid surface distance with
 * optional altitude, a point-to-segment distance built on it, and a ray-casting point-in-polygon
 * test. GetDistToSegment turns degree offsets into local planar lengths through Distance, then
 * picks an endpoint or perpendicular distance with the private cosine and Euclidean helpers; the
 * polygon test stands apart.
 */
using System;

namespace NORTALIN.Base
{
    [Serializable]
    public class CountDistanceClass
    {
        /// <summary>
        ///   Считает расстояние между точками по координатам.
        /// </summary>
        /// <param name="Latitude1">Координата точки 1</param>
        /// <param name="Longitude1">Координата точки 1</param>
        /// <param name="Latitude2">Координата точки 2</param>
        /// <param name="Longitude2">Координата точки 2</param>
        public static double Distance(double Latitude1, double Longitude1,
            double Latitude2, double Longitude2)
        {
            return Distance(Latitude1,Longitude1,Latitude2,Longitude2,0,0);
        }

        /// <summary>
        /// Converts both points to Earth-centred Cartesian coordinates, with a as the equatorial
        /// radius, ee as the flattening and e2 = 2ee − ee² as the squared eccentricity, then turns
        /// the straight chord into an arc as 2R·asin(chord/2R), with R the first point's radius v1.
        /// Two equator points one degree of longitude apart give chord 2a·sin(0.5°) and arc a·π/180
        /// ≈ 111319.5.
        /// </summary>
        public static double Distance(double Latitude1, double Longitude1,
                                      double Latitude2, double Longitude2,
                                      double alt1, double alt2)
        {
            double dist = 0;
            try
            {
                double PI = 3.14159265358979;

                double a = 6378137.0D;
                double ee = 0.0033528106647474805D;
                double e2 = 2.0D * ee - ee * ee;

                double phi1 = Math.Sin(Latitude1 * PI / 180);
                double phi2 = Math.Cos(Latitude1 * PI / 180);
                double lmd1 = Math.Sin(Longitude1 * PI / 180);
                double lmd2 = Math.Cos(Longitude1 * PI / 180);

                double v1 = a / Math.Sqrt(1 - e2 * phi1 * phi1);
                
                double x1 = v1 * phi2 * lmd2;
                double y1 = v1 * phi2 * lmd1;
                double z1 = (1 - e2) * v1 * phi1;

                phi1 = Math.Sin(Latitude2 * PI / 180);
                phi2 = Math.Cos(Latitude2 * PI / 180);
                lmd1 = Math.Sin(Longitude2 * PI / 180);
                lmd2 = Math.Cos(Longitude2 * PI / 180);

                double v2 = a / Math.Sqrt(1 - e2 * phi1 * phi1);

                double x2 = v2 * phi2 * lmd2;
                double y2 = v2 * phi2 * lmd1;
                double z2 = (1 - e2) * v2 * phi1;
                double d3d = Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2) + (z1 - z2) * (z1 - z2));
                double d2d = v1;
                double coordDistance = 2 * d2d * Math.Asin(0.5 * d3d / d2d);
                dist = coordDistance;

                
            }
            catch
            {
                dist = 0;
            }

            // Height enters as a right-angle leg: 300 along the surface with 400 of climb gives
            // √(300² + 400²) = 500.
            if (alt2 != alt1)
            {
                try
                {
                    double dist2 = Math.Sqrt(dist*dist + Math.Abs(alt1 - alt2)* Math.Abs(alt1 - alt2));
                    dist = (double) dist2;
                }
                catch
                { }
            }
            return dist;
        }


        /// <summary>
        /// The point is (lon, lat) and the segment ends are (x1o, y1o) and (x2o, y2o); the result
        /// is rounded to a whole number, or is 1000000 if something throws before it is set.
        /// </summary>
        public static double GetDistToSegment(double lon, double lat, double x1o, double y1o, double x2o, double y2o)
        {
            int dist = 1000000;
            try
            {
                double x_min = 180;
                x_min = Math.Min(x_min,lon);
                x_min = Math.Min(x_min,x1o);
                x_min = Math.Min(x_min,x2o);
                double y_min = 180;
                y_min = Math.Min(y_min,lat);
                y_min = Math.Min(y_min,y1o);
                y_min = Math.Min(y_min,y2o);

                lon = lon - x_min;
                x1o = x1o - x_min;
                x2o = x2o - x_min;
                lat = lat - y_min;
                y1o = y1o - y_min;
                y2o = y2o - y_min;

                // After the shift to the corner (x_min, y_min) every offset is non-negative, and
                // each becomes a length measured along the parallel at y_min for longitudes or
                // along the meridian at x_min for latitudes, giving point (a, b), first end (c, e)
                // and second end (d, f).
                double a = CountDistanceClass.Distance(y_min, lon + x_min, y_min, x_min);
                double b = CountDistanceClass.Distance(lat + y_min, x_min, y_min, x_min);

                double c = CountDistanceClass.Distance(y_min, x1o + x_min, y_min, x_min);
                double d = CountDistanceClass.Distance(y_min, x2o + x_min, y_min, x_min);
                double e = CountDistanceClass.Distance(y1o + y_min, x_min, y_min, x_min);
                double f = CountDistanceClass.Distance(y2o + y_min, x_min, y_min, x_min);

                // g1 and g2 are cosines between the segment direction and the vectors from the
                // point to each end. Both positive puts the point before the first end, and both
                // negative puts it past the second; a zero-length segment makes both NaN, which
                // fails every comparison and reaches the degenerate check.
                double g1 = getCosAngle( (c - a), (e - b), (d - c), (f - e));
                double g2 = getCosAngle( (d - a), (f - b), (d - c), (f - e));
                double gres;

                if (g1 > 0 && g2 > 0)
                {
                    gres = getPointDist(a, b, c, e);
                }
                else if (g1 < 0 && g2 < 0)
                {
                    gres = getPointDist(a, b, d, f);
                }
                else if (c == d && e == f)
                {
                    gres = getPointDist(a, b, c, e);
                }
                else
                {
                    // Otherwise this is the perpendicular distance to the line through both ends:
                    // point (5, 5) with ends (0, 0) and (10, 0) gives g1 < 0, g2 > 0 and |0·5 +
                    // 10·5 + 0| / 10 = 5.
                    gres = Math.Abs((e - f) * a + (d - c) * b + (c * f - d * e)) / Math.Sqrt((d - c) * (d - c) + (f - e) * (f - e));
                }

                dist = (int)Math.Round(gres);
            }
            catch (Exception)
            { }
            return dist;

        }


        private static double getCosAngle(double x1, double y1, double x2, double y2)
        {
            double res = 0;
            try
            {
                res = (x1 * x2 + y1 * y2) / (Math.Sqrt(x1 * x1 + y1 * y1) * Math.Sqrt(x2 * x2 + y2 * y2));
            }
            catch (Exception)
            { }
            return res;
        }

        private static double getPointDist(double x1, double y1, double x2, double y2)
        {
            double res = 0;
            try
            {
                res = Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
            }
            catch (Exception)
            { }
            return res;
        }


        /// <summary>
        /// Ray casting over 1-based arrays: xpo[1..n] and ypo[1..n] are read and index 0 is
        /// ignored. Slot 0 of the copy repeats vertex n to close the ring, so the loop walks all n
        /// edges.
        /// </summary>
        public static bool ispointinpolygon(double x, double y, int n, ref double[] xpo, ref double[] ypo)
        {
            bool ispointin = false;
            int i = 0;
            double[] xp = new double[0];
            double[] yp = new double[0];
            bool cond1 = false;
            bool cond2 = false;
            xp = new double[(n + 1)];
            yp = new double[(n + 1)];
            i = 1;
            while (i <= n)
            {
                xp[i] = xpo[i];
                yp[i] = ypo[i];
                i = i + 1;
            }
            xp[0] = xp[n];
            yp[0] = yp[n];
            i = 0;
            ispointin = false;
            do
            {
                cond1 = y > yp[i];
                cond2 = y <= yp[i + 1];
                // Equal flags mean the edge crosses the horizontal line through y, half-open so a
                // vertex on the line counts once. A horizontal edge always makes the flags differ,
                // so the division never sees a zero height. Each crossing to the right of the
                // point flips the result.
                if (!((cond1 && !cond2) || (cond2 && !cond1)))
                {
                    if (x - xp[i] < (y - yp[i]) * (xp[i + 1] - xp[i]) / (yp[i + 1] - yp[i]))
                    {
                        ispointin = !ispointin;
                    }
                }
                i = i + 1;
            }
            while (!(i > (n - 1)));
            return ispointin;
        }

    }
}
