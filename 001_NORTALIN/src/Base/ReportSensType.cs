/*
 * Slot for one report sensor type, filled by FObject: candidate sensors in PosibleSensors, the
 * chosen one in Sensor, and uid from f_report_sensors.
 */
using System.Collections.Generic;
using NORTALIN.Sensors;

namespace NORTALIN.Base
{
    public class ReportSensType
    {
        public ulong uid = 0;
        public string report_sens_type;
        public Fsensor Sensor = null;
        public List<Fsensor> PosibleSensors = new List<Fsensor>();
        public string name { get; set; }
        public string descr { get; set; }
        public string icon;

        public bool unique = true;
    }
}
