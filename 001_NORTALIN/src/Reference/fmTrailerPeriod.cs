using System;

namespace NORTALIN.Reference
{
    public class fmTrailerPeriod
    {
        //Начало подцепки трейлера
        public DateTime start;
        //Конец подцепки трейлера
        public DateTime stop;
        //Карта автосцепки трейлера
        public string rfid;
        /// <summary>
        /// Null by default and not set with the period fields; check before use.
        /// </summary>
        public fmTrailer trailer = null;
    }
}
