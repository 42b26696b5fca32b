/*
 * Caches a sensor's data over a report period, and the fuel consumption report computed from it.
 * Every field starts as null or false until a caller fills it, so readers need to check for null
 * before use.
 */
using System.Collections.Generic;
using NORTALIN.Sensors;
using NORTALIN.Web;
using NORTALIN.ReportStructure;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// Данные датчика за период отчета (кэш ReportHelper.sensorCache)
    /// </summary>
    public class SensorCacheData
    {
        public Fsensor sensor = null;
        public ApiParamValues sensorVals = null;
        public ApiParamValues sensorChart = null;
        public bool needEqualsFuelLevelOnPrevPeriod = false;
        public List<ReportsManager.RefulDrain> refuelingsAndDrains = null;
        public List<ReportsManager.RefulDrain> drains = null;
        public List<ReportsManager.RefulDrain> refuelings = null;
        public List<FuelDistributionOperation> distrOperations = null;
        public ApiRepDI discreteSensorPeriods = null;
    }

    /// <summary>
    /// Посчитанный отчет по датчику за период (кэш ReportHelper.sensorReportCache)
    /// </summary>
    public class SensorReportCacheData
    {
        /// <summary>
        /// Stays null until a fuel consumption report is stored.
        /// </summary>
        public ReportsManager.FuelConsumption FuelConsumptionReport = null;
    }
}
