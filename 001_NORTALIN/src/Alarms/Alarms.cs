/*
 * Plain records for alarm objects and their sensors, each identified by an unsigned uid; an object
 * carries its own sensor list, and each type offers a static lookup by uid in a given list.
 */
using System.Collections.Generic;

namespace NORTALIN.Alarms
{
    public class fmAlarmObject
    {
        public string name = "";
        public ulong uid = 0;
        public string timeZoneName = "";
        public List<fmAlarmSensor> sensors = new List<fmAlarmSensor>();

        /// <summary>
        /// Linear scan in list order; the first matching uid wins, and null comes back when nothing
        /// matches, so callers must check it.
        /// </summary>
        public static fmAlarmObject getObject(ulong objUid, List<fmAlarmObject> objs) {
            fmAlarmObject res = null;
            foreach(fmAlarmObject obj in objs) {
                if(obj.uid == objUid) {
                    res = obj;
                    break;
                }
            }
            return res;
        }
    }

    public class fmAlarmSensor
    {
        public string name = "";
        public ulong uid = 0;
        public string iconName = "";

        public static fmAlarmSensor getSensor(ulong sensUid, List<fmAlarmSensor> sens) {
            fmAlarmSensor res = null;
            foreach(fmAlarmSensor sen in sens) {
                if(sen.uid == sensUid) {
                    res = sen;
                    break;
                }
            }
            return res;
        }
    }

}
