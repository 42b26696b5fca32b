/*
 * A report period with a start, a stop and an optional name. Duration is stop minus start, so it
 * is negative when stop comes before start.
 */
using System;
using System.Collections.Generic;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// Период отчета (время в UTC)
    /// </summary>
    public class Period
    {
        public DateTime start { get; set; }
        public DateTime stop { get; set; }
        public string name { get; set; } = "";

        public TimeSpan Duration
        {
            get { return stop - start; }
        }

        /// <summary>
        /// Copies begin and end only; the converted periods keep the default empty name.
        /// </summary>
        public static List<Period> ConvertFrom(List<ReportsManager.PeriodsWithDist> periods)
        {
            List<Period> list = new List<Period>();
            foreach (ReportsManager.PeriodsWithDist p in periods)
                list.Add(new Period() { start = p.begin, stop = p.end });
            return list;
        }
    }
}
