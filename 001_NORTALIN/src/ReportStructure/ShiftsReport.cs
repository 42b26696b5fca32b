/*
 * Report entry point that forwards to ShiftsReport2.getReport with the same arguments except
 * group_by_day, which is not passed on.
 */
using System;
using NORTALIN.Sensors;
using NORTALIN.Base;
using NORTALIN.Web;
using NORTALIN.Schedules;

namespace NORTALIN.ReportStructure
{
    public class ShiftsReport
    {
        /// <summary>
        /// Generating of the report
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, bool group_by_day, Structure report, ObjectsManager OM)
        {
            return ShiftsReport2.getReport(worker, start, stop, obj_uid, sess, report, OM);
        }
    }
}
