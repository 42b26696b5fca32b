/*
 * Turns a list of zone entrances into visits to one geozone; each visit's period is named after
 * the zone.
 */
using System.Collections.Generic;
using System.Linq;
using NORTALIN.geoZones;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// Заезд в геозону
    /// </summary>
    public class GeoZoneVisit
    {
        public fmGeoZone zone = null;
        public Period period = new Period();

        /// <summary>
        /// The query is deferred, so each enumeration creates new GeoZoneVisit objects from the
        /// current contents of entrances.
        /// </summary>
        public static IEnumerable<GeoZoneVisit> GetFromEntrancesList(List<ReportsManager.PeriodsWithDist> entrances, fmGeoZone zone)
        {
            return entrances.Select(x => new GeoZoneVisit()
            {
                zone = zone,
                period = new Period() { start = x.begin, stop = x.end, name = zone.geo_name }
            });
        }
    }
}
