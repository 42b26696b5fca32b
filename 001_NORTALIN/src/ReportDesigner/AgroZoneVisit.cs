/*
 * Records one stay of a trailer-equipped object in a geozone and derives its distance and worked
 * area from a ReportHelper. CountDistance fills distanceKm for the period minus any excluded gaps.
 * CountWorkedSquare then computes hectares either as distance times trailer width or through the
 * helper's track-overlay calculation. JoinByMinTime merges visits separated by short gaps and
 * records each gap in excludedPeriod.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;

using NORTALIN.geoZones;
using NORTALIN.Base;
using NORTALIN.Web;
using NORTALIN.Reference;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NORTALIN.Sensors;
using NORTALIN.ReportDesigner;
using NORTALIN.ReportStructure.AgroReport;

using System.Runtime.CompilerServices;

namespace NORTALIN.ReportDesigner
{
    public class AgroZoneVisit
    {
        public Period period = new Period();

        public fmGeoZone geoZone = null;
        public fmTrailer trailer = null;
        public double distanceKm;
        private bool workedSquareCounted = false;
        public double workedSquareHa;
        public double workedSquarePercent = 0;

        public double geoZoneSquareHa;

        public System.Collections.Generic.List<Period> excludedPeriod = new System.Collections.Generic.List<Period>();
        public string cultureName;

        public void CountWorkedSquare(ReportHelper helper)
        {
            // The result is cached, so later calls keep the first area even if period or
            // excludedPeriod has changed since.
            if (workedSquareCounted) return;

            // Distance mode reads distanceKm, so CountDistance must run first; otherwise the area
            // is computed from 0 km.
            if (helper.agroItems.disableAgroZonesTrackOverlay) CountSquareByDistance();
            else CountSquareByTrackWithOverlay(helper, helper.obj.reports_manager.filterTrackByPeriod(helper.track, period.start, period.stop, true));

            workedSquareCounted = true;
        }

        private void CountSquareByDistance()
        {
            workedSquareHa = GetSquareByDistance();
            workedSquarePercent = 100 * workedSquareHa / geoZoneSquareHa;
        }

        public double GetSquareByDistance()
        {
            // Kilometres become metres, are multiplied by width, and /10000 turns square metres
            // into hectares: 2.5 km with a 6 m trailer gives 2500 * 6 / 10000 = 1.5 ha.
            return distanceKm * 1000 * trailer.Width / 10000;
        }

        public void CountDistance(ReportHelper helper)
        {
            distanceKm = helper.GetDistanceByPeriod(period);
            // Subtracting the gaps left by JoinByMinTime keeps distance driven between merged
            // visits out of the total.
            foreach (Period ex in excludedPeriod)
            {
                distanceKm -= helper.GetDistanceByPeriod(ex);
            }
        }

        private void CountSquareByTrackWithOverlay(ReportHelper helper, ApiTrack tr)
        {
            workedSquareHa = GetSquareByTrackWithOverlay(helper, tr, out workedSquarePercent);
        }

        public double GetSquareByTrackWithOverlay(ReportHelper helper, ApiTrack tr, out double squarePercent)
        {                        
            squarePercent = 0;
            return helper.agroItems.GetWorkedSquareNew(helper.obj.reports_manager.LocalWorker, geoZone, trailer, tr, out squarePercent);
        }

        public static List<AgroZoneVisit> JoinByMinTime(int minTimeSeconds, List<AgroZoneVisit> list)
        {
            if (minTimeSeconds == 0) return list;
            if (list.Count <= 1) return list;

            List<AgroZoneVisit> result = new List<AgroZoneVisit>();
            result.Add(list[0]);

            for (int i = 1; i < list.Count; i++)
            {
                AgroZoneVisit visit1 = result[result.Count - 1];
                // A gap of up to minTimeSeconds, or any overlap (a negative gap), merges the visit
                // into the last kept one by mutating that object, which is also an entry of the
                // caller's list. With 120 s, 10:00–10:20 and 10:21–10:40 become 10:00–10:40 with
                // 10:20–10:21 excluded.
                if ((list[i].period.start - visit1.period.stop).TotalSeconds <= minTimeSeconds) //пересекаются
                {
                    visit1.excludedPeriod.Add(new Period() { start = visit1.period.stop, stop = list[i].period.start });
                    visit1.period.stop = list[i].period.stop;
                }
                else
                {
                    result.Add(list[i]);
                }
            }

            return result;
        }
    }
}
