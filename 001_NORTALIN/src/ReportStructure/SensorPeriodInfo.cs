/*
 * Holds one sensor's figures for a period: its id, name, DRT flag, levels, change and summed
 * operations.
 */
using System;

namespace NORTALIN.ReportStructure {
    class SensorPeriodInfo {
        public Boolean isDRT = false;
        public ulong sensorId;
        public String sensorName;
        public double startLevel;
        public double stopLevel;
        public double deltaLevel;
        public double summOperations;
    }
}
