/*
 * Adds up the durations of ten named stages of loading sensor data for the web map, one TimeSpan
 * counter per stage, and prints them as seconds. An empty instance serves as a running total:
 * AppendTimings adds another instance's counters into it field by field, so the timings of many
 * objects can be summed. ToString passes each counter's TotalSeconds through WebStatic.doubleToStr
 * for display.
 */
using System;

namespace NORTALIN
{
    /// <summary>
    /// Класс для расчета времени полной загрузки данных для отображения на карте
    /// </summary>
    public class LoadForWebTiming
    {
        /// <summary>
        /// Each counter starts as new TimeSpan(), which is TimeSpan.Zero, so a new instance is
        /// already a valid empty sum for AppendTimings.
        /// </summary>
        public TimeSpan protoName = new TimeSpan();
        public TimeSpan protoSens = new TimeSpan();
        public TimeSpan sensIndex = new TimeSpan();
        public TimeSpan highSens = new TimeSpan();
        public TimeSpan workHighSens = new TimeSpan();
        public TimeSpan delBadSens = new TimeSpan();
        public TimeSpan sensInit = new TimeSpan();
        public TimeSpan setInputs = new TimeSpan();
        public TimeSpan sensOrder = new TimeSpan();
        public TimeSpan sensLoadInstanse = new TimeSpan();

        /// <summary>
        /// Добавляет в текущий объект время загрузки для объекта из переданного параметра
        /// </summary>
        public void AppendTimings(LoadForWebTiming app)
        {
            // All ten counters are added here; a counter added to the class but not to this list
            // is left out of every total.
            delBadSens += app.delBadSens;
            highSens += app.highSens;
            protoName += app.protoName;
            protoSens += app.protoSens;
            sensIndex += app.sensIndex;
            sensInit += app.sensInit;
            sensOrder += app.sensOrder;
            setInputs += app.setInputs;
            workHighSens += app.workHighSens;
            sensLoadInstanse += app.sensLoadInstanse;
        }

        /// <summary>
        /// The format indices are not in field order: sensLoadInstanse is argument 9 but is printed
        /// fifth, labelled highSensLoadInstanse, straight after highSens.
        /// </summary>
        public override string ToString()
            => String.Format("protoName: {0} s, protoSens: {1} s, sensIndex: {2} s, highSens: {3} s, highSensLoadInstanse: {9} s, workHighSens: {4} s, delBadSens: {5} s,sensInit: {6} s, setInputs: {7} s, sensOrder: {8} s",
                NORTALIN.Web.WebStatic.doubleToStr(protoName.TotalSeconds, 1),
                NORTALIN.Web.WebStatic.doubleToStr(protoSens.TotalSeconds, 1),
                NORTALIN.Web.WebStatic.doubleToStr(sensIndex.TotalSeconds, 1),
                NORTALIN.Web.WebStatic.doubleToStr(highSens.TotalSeconds, 1),
                NORTALIN.Web.WebStatic.doubleToStr(workHighSens.TotalSeconds, 1),
                NORTALIN.Web.WebStatic.doubleToStr(delBadSens.TotalSeconds, 1),
                NORTALIN.Web.WebStatic.doubleToStr(sensInit.TotalSeconds, 1),
                NORTALIN.Web.WebStatic.doubleToStr(setInputs.TotalSeconds, 1),
                NORTALIN.Web.WebStatic.doubleToStr(sensOrder.TotalSeconds, 1),
                NORTALIN.Web.WebStatic.doubleToStr(sensLoadInstanse.TotalSeconds, 1));
    }
}
