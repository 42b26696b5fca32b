/*
 * Holds the parameters of a report-designer request and a list entry for a company report. The id
 * lists and filters start empty, not null, so they can be iterated without a null check unless a
 * caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// Параметры запроса отчета конструктора
    /// </summary>
    public class ReportSettings
    {
        public DateTime from { get; set; }
        public DateTime to { get; set; }
        public List<ulong> objUids { get; set; } = new List<ulong>();
        public List<ulong> driverUids { get; set; } = new List<ulong>();
        public List<ulong> zonesUids { get; set; } = new List<ulong>();
        /// <summary>
        /// Identifies which report definition to build.
        /// </summary>
        public string rid { get; set; }     //guid отчета
        public List<Filter> filters { get; set; } = new List<Filter>();
    }

    /// <summary>
    /// Отчет в списке отчетов компании
    /// </summary>
    public class ReportListItem
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
