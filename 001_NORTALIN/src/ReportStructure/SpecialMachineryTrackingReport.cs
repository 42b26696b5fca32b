/*
 * Holds one period's machinery figures: engine hours, working hours, moving and idle stop time,
 * distance and fuel, together with norms. From these it derives idle hours, working fuel, fuel per
 * working hour and efficiency percentages. getTotal folds a list of such records into one total
 * record.
 */
using System;
using System.Collections.Generic;
using NORTALIN.Sensors;
using NORTALIN.Web;
using NORTALIN.Base;

namespace NORTALIN.ReportStructure
{
    public class SpecialMachineryData
    {
        public ReportsManager.Periods period = new ReportsManager.Periods();
        public bool isTotal = false;
        public TimeSpan allMotohours = new TimeSpan();
        public TimeSpan workMotohours = new TimeSpan();
        public TimeSpan moveTime = new TimeSpan();
        public TimeSpan stopIdleTime = new TimeSpan();
        public double distKm;
        public double allFuel;
        /// <summary>
        /// Initial norm values; the constructor overwrites all three.
        /// </summary>
        public double normIdleFuelProperty = 2;
        public double normWorkFuelProperty = 10;
        public double normDayHoursProperty = 0;
        public double idleFuel;

        /// <summary>
        /// Engine hours not spent working, clamped to zero when working hours reach or exceed the
        /// total.
        /// </summary>
        public TimeSpan idleMotohours
        {
            get
            {
                TimeSpan idleMotohours = allMotohours - workMotohours;
                if (idleMotohours.TotalHours > 0) return idleMotohours;
                return new TimeSpan();
            }
        }

        /// <summary>
        /// Fuel not attributed to idling, clamped to zero.
        /// </summary>
        public double workFuel
        {
            get
            {
                double workFuel = allFuel - idleFuel;
                if (workFuel < 0) workFuel = 0;
                return workFuel;
            }
        }

        public double avgWorkFuelBy1Hour
        {
            get
            {
                if (workMotohours.TotalHours == 0) return 0;
                return workFuel / workMotohours.TotalHours;
            }
        }

        /// <summary>
        /// With idle hours clamped, this equals the working share of engine hours while work does
        /// not exceed the total. 10 h total and 7 h working give 100 − 30 = 70, and zero engine
        /// hours give 0.
        /// </summary>
        public double workEficiencyPercent
        {
            get
            {
                if (allMotohours.TotalHours == 0) return 0;
                return 100.0 - 100.0 * idleMotohours.TotalHours / allMotohours.TotalHours;
            }
        }
        /// <summary>
        /// Working hours against the daily norm; 6 h over a norm of 8 gives 75, and a zero norm
        /// gives 0.
        /// </summary>
        public double dayWorkEficiencyPercent
        {
            get
            {
                if (normDayHoursProperty == 0) return 0;
                return 100.0 * workMotohours.TotalHours / normDayHoursProperty;
            }
        }

        public double dayWorkEficiencyPercentTotal = 0;

        
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="normIdleFuelProperty"></param>
        /// <param name="normWorkFuelProperty"></param>
        /// <param name="normDayHoursProperty"></param>
        public SpecialMachineryData(double normIdleFuelProperty, double normWorkFuelProperty, double normDayHoursProperty)
        {
            this.normIdleFuelProperty = normIdleFuelProperty;
            this.normWorkFuelProperty = normWorkFuelProperty;
            this.normDayHoursProperty = normDayHoursProperty;
        }
        /// <summary>
        /// Считает по переданным данным тотал данные
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static SpecialMachineryData getTotal(List<SpecialMachineryData> info)
        {
            // An empty list returns null. Norms come from the first entry and the sums cover all
            // entries. dayWorkEficiencyPercentTotal becomes the mean of the entries' daily
            // percentages, so 75 and 50 give 62.5.
            if (info.Count == 0) return null;
            SpecialMachineryData smd = new SpecialMachineryData(info[0].normIdleFuelProperty, info[0].normWorkFuelProperty, info[0].normDayHoursProperty);
            foreach (SpecialMachineryData psmd in info)
            {
                smd.allFuel += psmd.allFuel;
                smd.allMotohours += psmd.allMotohours;
                smd.distKm += psmd.distKm;
                smd.idleFuel += psmd.idleFuel;
                smd.isTotal = true;
                smd.moveTime += psmd.moveTime;
                smd.stopIdleTime += psmd.stopIdleTime;
                smd.workMotohours += psmd.workMotohours;
                smd.dayWorkEficiencyPercentTotal += psmd.dayWorkEficiencyPercent;
            }
            // The total record's own dayWorkEficiencyPercent still divides summed working hours by
            // one day's norm, so it differs from this mean.
            smd.dayWorkEficiencyPercentTotal /= info.Count;
            return smd;
        }
    }
}
