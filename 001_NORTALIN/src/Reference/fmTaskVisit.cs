/*
 * Holds the result of fmTask.getPostAlarms. realBegin and realEnd stay DateTime.MinValue when no
 * point was visited. Each alarm carries a period and a text, and each point visit pairs a task
 * point with one zone entrance.
 */
using System;
using System.Collections.Generic;

namespace NORTALIN.Reference
{
    /// <summary>
    /// Выполнение задания: фактические начало и конец, посещения точек, нарушения
    /// </summary>
    public class fmTaskVisit
    {
        public DateTime realBegin = DateTime.MinValue;
        public DateTime realEnd = DateTime.MinValue;
        public List<fmTaskAlarm> alarms = new List<fmTaskAlarm>();
        public List<fmTaskPointVisit> pointVisits = new List<fmTaskPointVisit>();
    }

    /// <summary>
    /// Нарушение задания
    /// </summary>
    public class fmTaskAlarm
    {
        public ReportsManager.Periods period;
        public string text;

        public fmTaskAlarm(DateTime begin, DateTime end, string _text)
        {
            // The alarm text is also passed as the period's name, so both carry the same string.
            period = new ReportsManager.Periods(begin, end, _text);
            text = _text;
        }
    }

    /// <summary>
    /// Посещение точки задания
    /// </summary>
    public class fmTaskPointVisit
    {
        public fmTaskPoint point;
        public ReportsManager.PeriodsWithDist visit;

        public fmTaskPointVisit(fmTaskPoint p, ReportsManager.PeriodsWithDist vis)
        {
            point = p;
            visit = vis;
        }
    }
}
