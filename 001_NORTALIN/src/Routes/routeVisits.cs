/*
 * Result types for trip detection along a route. routeVisits is one trip with its start and end
 * times, ordered zone visits and distance. routeVisitsPoints pairs a route point with one period
 * the track spent inside its zone.
 */
using System;
using System.Collections.Generic;

namespace NORTALIN.Routes {
    public class routeVisits {
        public DateTime start_time = DateTime.MinValue;
        public DateTime end_time = DateTime.MinValue;
        public List<routeVisitsPoints> visited_points = new List<routeVisitsPoints>();
        public double dist = 0;
    }
    public class routeVisitsPoints {
        public fmRoutePoint point;
        public ReportsManager.PeriodsWithDist visit;

        public routeVisitsPoints() {

        }
        public routeVisitsPoints(fmRoutePoint p, ReportsManager.PeriodsWithDist vis) {
            point = p;
            visit = vis;
        }

        /// <summary>
        /// Pairs every entrance period with the same route point, keeping the input order.
        /// </summary>
        public static List<routeVisitsPoints> getVispoints(List<ReportsManager.PeriodsWithDist> entr, fmRoutePoint point) {
            List<routeVisitsPoints> output = new List<routeVisitsPoints>();
            foreach (ReportsManager.PeriodsWithDist per in entr) {
                output.Add(new routeVisitsPoints(point, per));
            }
            return output;
        }
    }
}
