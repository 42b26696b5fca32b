/*
 * Plain data holder pairing a sensor's id, name and type with a reason string.
 */
using NORTALIN;

namespace NORTALIN
{
    public class BadSensorItem
    {
        public ulong sensorId;
        public string sensorName;
        public string sensorType;
        public string reason;
    }
}
