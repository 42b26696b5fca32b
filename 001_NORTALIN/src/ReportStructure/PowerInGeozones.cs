using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.geoZones;
using NORTALIN.Reference;
using NORTALIN.Web;
using NORTALIN.Base;
using System.Drawing;
using NORTALIN.Sensors;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Информация о работе объекта в одной или нескольких геозонах
    /// </summary>
    public class GeoZoneEntry
    {
        public DateTime startZone;//Время входа в геозону
        public DateTime endZone; //Время выхода из геозоны
        public DateTime startIgn;//Время запуска двигателя
        public DateTime endIgn;//Время остановки двигателя
        /// <summary>
        /// For entries where the engine did not start, startIgn and endIgn keep their default, so
        /// ignDuration is zero and adds nothing to the totals.
        /// </summary>
        public TimeSpan zoneDuration { get { return endZone - startZone; } }//Время нахождения в геозоне
        public TimeSpan ignDuration { get { return endIgn - startIgn; } }//Время работы двигателя
        public ulong objectId; //ID объекта. Используется только для вывода в отчет, в объекте это поле не используется
        public string objectName = ""; //Имя объекта. Используется только для вывода в отчет, в объекте это поле не используется
        public ulong geoZoneId; //ID геозоны. Используется только для вывода в отчет, в объекте это поле не используется
        public string geoZoneName = ""; //Имя геозоны. Используется только для вывода в отчет, в объекте это поле не используется
        public string driverName = ""; //Имя водителя. Используется только для вывода в отчет, в объекте это поле не используется
        public double beginPower = 0.0;//Напряжение бортовой сети в момент включения двигателя
        public double endPower = 0.0;//Напряжение бортовой сети в момент выключения двигателя
        public Boolean noIgnOn = false; //если двигатель не запускался, то true. Используется только для вывода в отчет, в объекте это поле не используется
        public bool IsCopyForIgnition = false;//если запись является дубликатом основой с другим временем включения двигателя - true
    }
    /// <summary>
    /// Collects stays of objects in geozones, with ignition periods and on-board voltage at engine
    /// start and stop, and renders them as one table.
    /// </summary>
    public class PowerInGeozonesReport
    {
        /// <summary>
        /// Returns the entries sorted by zone entry time. It returns an empty list when there is no
        /// track, and also on an exception, which is logged.
        /// </summary>
        public static List<GeoZoneEntry> GetObjectInfo(FMWork worker, DateTime start, DateTime stop, FObject obj, fmSession sess,  List<fmGeoZone> zones, int minZoneDurationSeconds, int minIgnDurationSeconds)
        {
            List<GeoZoneEntry> entryList = new List<GeoZoneEntry>();
            try
            {
                ApiTrack track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                if (track == null || track.coords == null || track.coords.Count == 0) return entryList;

                Fsensor power = obj.reports_manager.getSensor4Report("extpwr"); //напряжение бортовой сети
                // GetPowerForTime returns 0 when this data is null or empty, so a missing voltage
                // sensor shows zeros rather than failing.
                ApiParamValues pwr_data = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph", power);

                Fsensor motohoursSens = obj.reports_manager.getSensor4Report("motohours");
                ApiRepDI motohours_data = null;
                // Ignition periods over the whole report period. WorkZoneEntry uses them to find
                // where an ignition that started in a zone actually ended.
                if (motohoursSens != null) motohours_data = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours",
                                                    "motohours;dtz=" + sess.Time_zone.ToString());
                //Перебираю все геозоны, которые надо проработать
                foreach (var zone in zones)
                {
                    //Нахожу все периоды входа в геозону данного типа
                    List<ReportsManager.PeriodsWithDist> zoneEntrances = zone.getZoneEntrances(track);
                    //Обрабатываю каждый найденный вход в геозону и добавляю информацию для отчета
                    foreach (var entrance in zoneEntrances)
                        entryList.AddRange(WorkZoneEntry(worker, obj, zone, entrance, sess, pwr_data, motohours_data, minZoneDurationSeconds, minIgnDurationSeconds));
                }
                //Сортирую данные по времени начала пребывания в геозоне
                entryList = entryList.OrderBy(x => x.startZone).ToList();
            }
            catch (Exception ex) { worker.AddError("GetObjectInfo in PowerInGeozonesReport", ex); }
            return entryList;
        }
        /// <summary>
        /// Обработка входа объекта в геозону
        /// </summary>
        private static List<GeoZoneEntry> WorkZoneEntry(FMWork worker, FObject obj, fmGeoZone Zone, ReportsManager.PeriodsWithDist entrance, fmSession sess,
                                                        ApiParamValues pwrData, ApiRepDI allIgnPeriods, int minZoneDurationSeconds, int minIgnDurationSeconds)
        {
            List<GeoZoneEntry> entryList = new List<GeoZoneEntry>();

            // Ignitions are requested only for the time of this one entrance, so each produces a
            // candidate row for this stay.
            Fsensor motohoursSens = obj.reports_manager.getSensor4Report("motohours");
            ApiRepDI motohours_data = null;
            if (motohoursSens != null) motohours_data = (ApiRepDI)obj.reports_manager.getReportData(entrance.begin, entrance.end, "motohours",
                                                    "motohours;dtz=" + sess.Time_zone.ToString());

            string driverPersonalID;
            fmDriver driver = fmDriver.getDriverOnDate(worker, obj, entrance.begin, entrance.end, out driverPersonalID);

            // When the engine never ran during the stay, at most one entry is produced, marked
            // noIgnOn.
            if (motohours_data == null || motohours_data.Igns.Count == 0) //Двигатель не включался
            {
                GeoZoneEntry entry = new GeoZoneEntry()
                {
                    endZone = entrance.end,
                    geoZoneId = Zone.geo_id,
                    geoZoneName = Zone.geo_name,
                    objectId = obj.oid,
                    objectName = obj.object_name,
                    startZone = entrance.begin,
                    driverName = driver == null ? "" : driver.Name,
                    noIgnOn = true
                };
                // For this entry ignDuration is zero, so it passes only when minIgnDurationSeconds
                // is zero or less.
                if ((entry.endZone - entry.startZone).TotalSeconds >= minZoneDurationSeconds &&
                    (entry.endIgn - entry.startIgn).TotalSeconds >= minIgnDurationSeconds) entryList.Add(entry);
                return entryList;
            }

            // Counts ignitions already kept for this entrance. Every kept ignition after the first
            // is flagged as a copy, so the report prints the zone columns and adds the zone time
            // only once per entrance.
            int addIgns = 0;
            foreach (var ign in motohours_data.Igns)
            {
                GeoZoneEntry entry = new GeoZoneEntry()
                {
                    beginPower = GetPowerForTime(pwrData, ign.dt),
                    endPower = GetPowerForTime(pwrData, ign.endDT),
                    endIgn = ign.endDT,
                    endZone = entrance.end,
                    geoZoneId = Zone.geo_id,
                    geoZoneName = Zone.geo_name,
                    objectId = obj.oid,
                    objectName = obj.object_name,
                    startIgn = ign.dt,
                    startZone = entrance.begin,
                    driverName = driver == null ? "" : driver.Name
                };
                //Определяем фактическое время окончания работы двигателя (если он стал работать в одной геозоне, а остановился в другой)
                entry.endIgn = GetRealEndIgnTime(allIgnPeriods, entry.endIgn);

                if (addIgns > 0) entry.IsCopyForIgnition = true;
                // Both durations must be strictly longer than their minimums. endIgn is compared
                // after the real-end correction above.
                if ((entry.endZone - entry.startZone).TotalSeconds > minZoneDurationSeconds &&
                    (entry.endIgn - entry.startIgn).TotalSeconds > minIgnDurationSeconds)
                {
                    entryList.Add(entry);
                    addIgns++;
                }
            }
            return entryList;
        }
        /// <summary>
        /// Определяем фактическое время остановки двигателя. Используется для случаев, если двигатель был запущен в
        /// одной геозоне, а заглушили в другой. Если была заглушена в той же, то метод вернет время остановки без изменений.
        /// </summary>
        /// <param name="allIgnPeriods">Все периоды работы двигателя в выбранном количестве времени</param>
        /// <param name="stopIgn">Время остановки двигателя в геозоне</param>
        private static DateTime GetRealEndIgnTime(ApiRepDI allIgnPeriods, DateTime stopIgn)
        {
            // Returns the end of the first period containing stopIgn, with both bounds included.
            // If no period contains it, stopIgn is returned unchanged.
            DateTime result = stopIgn;
            foreach (var ign in allIgnPeriods.Igns)
            {
                if (ign.dt <= stopIgn && ign.endDT >= stopIgn) { result = ign.endDT; break; }
            }
            return result;
        }
        /// <summary>
        /// Определяем значение напряжения бортовой сети на заданное время
        /// </summary>
        private static double GetPowerForTime(ApiParamValues pwrData, DateTime time)
        {
            // The value of the last sample at or before the time. It is 0 when there is no data or
            // when the time is before the first sample. The break relies on vals being in time
            // order.
            double Power = 0.0;
            if (pwrData == null || pwrData.vals == null || pwrData.vals.Count == 0) return Power;
            foreach (var v in pwrData.vals)
            {
                if (v.time > time) break;
                Power = v.val;
            }
            return Power;
        }

        #region Построение множества записей о пребывании объекта в геозоне.

        private static void FillTableCaptions(ref Table table)
        {
            table.style.font_color = "#4c4c4c";
            table.header = 2;
            CSSStyle hd = new CSSStyle();
            hd.font_color = "#4c4c4c";
            hd.font_bold = true;
            // The first row spans 4+3+3+2 = 12 columns. The four cells with rowspan 2 occupy their
            // columns in the second row, which therefore has only 8 cells.
            TableRow row1 = new TableRow(new List<string>() { "№ п/п", "Объект", "Водитель", "Геозона", "Геозона", "Информация о работе", "Информация о работе АКБ" }, hd);
            row1.cells[0].style.rowspan = 2;
            row1.cells[1].style.rowspan = 2;
            row1.cells[2].style.rowspan = 2;
            row1.cells[3].style.rowspan = 2;
            row1.cells[4].style.colspan = 3;
            row1.cells[5].style.colspan = 3;
            row1.cells[6].style.colspan = 2;
            table.rows.Add(row1);
            TableRow row = new TableRow(new List<string>() {  "Время въезда", "Время выезда",  "Длительность", 
                                                                  "Время включения зажигания", "Время выключения зажигания", "Длительность",
                                                                  "Заряд начало работы", "Заряд окончание работы"}, hd);
            table.rows.Add(row);
        }

        /// <summary>
        /// Groups rows by object with a subtotal after each group and a grand total at the end.
        /// Copy rows blank the zone columns and leave zone time out of the sums.
        /// </summary>
        public static Structure GetReport(FMWork worker, DateTime start, DateTime stop, List<GeoZoneEntry> data, fmSession sess)
        {
            //Размер ячеек
            List<int> size = new List<int>() { 50, 150, 150, 150, 110, 110, 110, 110, 110, 110, 110, 110 };
            // The twelve widths in size match the twelve columns of FillTableCaptions.
            Structure report = new Structure();
            report.land_scape = true;
            report.rep_name = "Работа в геозонах";
            report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(sess.GetLocalTime(start), sess.Lang) + " " +
                        WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(sess.GetLocalTime(stop), sess.Lang) +
                        Structure.GetGMTStringForReport(sess.Time_zone);
            Table tt = new Table();
            FillTableCaptions(ref tt);
            tt.style.width = size.Sum();
            int rowNum = 1;
            TimeSpan sumZone = new TimeSpan();
            TimeSpan sumIgn = new TimeSpan();
            TimeSpan sumZoneOneObject = new TimeSpan();//Общее время нахождения объекта в конкретной зоне
            TimeSpan sumIgnOneObject = new TimeSpan();//Общее время работы двигателя
            // The subtotal logic relies on this sort putting each object's rows together.
            data = data.OrderBy(x => x.objectName).ThenBy(x => x.startZone).ToList();
            // 0 means no previous object yet, so no subtotal is printed before the first row.
            ulong lastObjectId = 0;
            for (int i = 0; i < data.Count; i++)
            {
                var entry = data[i];
                //Вывожу итог по предыдущей машине
                if (lastObjectId > 0 && lastObjectId != entry.objectId)
                {
                    // The cells span 6+1+2+1+2 = 12 columns: label, zone time under the zone
                    // duration column, a blank, then ignition time under the ignition duration
                    // column.
                    TableRow sumOneRow = new TableRow(new List<string>() { "Итого по объекту", GetHours(sumZoneOneObject), "", GetHours(sumIgnOneObject), "" }, new CSSStyle(true));
                    sumOneRow.cells[0].style.colspan = 6;
                    sumOneRow.cells[2].style.colspan = 2;
                    sumOneRow.cells[4].style.colspan = 2;
                    tt.rows.Add(sumOneRow);
                    sumZoneOneObject = new TimeSpan();
                    sumIgnOneObject = new TimeSpan();
                }
                TableRow row = new TableRow(new List<string>() {  rowNum.ToString(), entry.IsCopyForIgnition ? "" : entry.objectName, entry.IsCopyForIgnition ? "" : entry.driverName,
                                                                      entry.IsCopyForIgnition ? "" : entry.geoZoneName,
                                                                      entry.IsCopyForIgnition ? "" : worker.GetCultureDateTime(sess.GetLocalTime(entry.startZone), sess.Lang),
                                                                      entry.IsCopyForIgnition ? "" : worker.GetCultureDateTime(sess.GetLocalTime(entry.endZone), sess.Lang),
                                                                      entry.IsCopyForIgnition ? "" : GetHours(entry.zoneDuration),
                                                                      entry.noIgnOn ? "" : worker.GetCultureDateTime(sess.GetLocalTime(entry.startIgn), sess.Lang),
                                                                      entry.noIgnOn ? "" : worker.GetCultureDateTime(sess.GetLocalTime(entry.endIgn), sess.Lang),
                                                                      entry.noIgnOn ? "" : GetHours(entry.ignDuration),
                                                                      entry.noIgnOn? "" : Math.Round(entry.beginPower, 2).ToString(),  
                                                                      entry.noIgnOn ? "" :Math.Round(entry.endPower, 2).ToString()}, new CSSStyle());
                // Highlights the ignition-off time when the engine stopped more than 30 minutes
                // after leaving the zone.
                if (!entry.noIgnOn && (entry.endIgn - entry.endZone).TotalMinutes > 30) row.cells[8].style.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightCoral);
                tt.rows.Add(row);
                rowNum++;
                if (!entry.IsCopyForIgnition)
                {
                    sumZone = sumZone + entry.zoneDuration;
                    sumZoneOneObject = sumZoneOneObject + entry.zoneDuration;
                }
                // Ignition time is added for copy rows too, because each copy carries a different
                // ignition.
                sumIgn = sumIgn + entry.ignDuration;
                sumIgnOneObject = sumIgnOneObject + entry.ignDuration;
                //Если это последнее значение, то вывожу итоги по текущему объекту
                if (i == data.Count - 1)
                {
                    // The last object has no following change of objectId, so its subtotal is
                    // printed here.
                    TableRow sumOneRow = new TableRow(new List<string>() { "Итого по объекту", GetHours(sumZoneOneObject), "", GetHours(sumIgnOneObject), "" }, new CSSStyle(true));
                    sumOneRow.cells[0].style.colspan = 6;
                    sumOneRow.cells[2].style.colspan = 2;
                    sumOneRow.cells[4].style.colspan = 2;
                    tt.rows.Add(sumOneRow);
                }
                lastObjectId = entry.objectId;
            }
            //Вывожу итоги
            TableRow sumRow = new TableRow(new List<string>() { "Итого по всем объектам", GetHours(sumZone), "", GetHours(sumIgn), "" }, new CSSStyle(true));
            // Same 12-column layout as the per-object subtotals.
            sumRow.cells[0].style.colspan = 6;
            sumRow.cells[2].style.colspan = 2;
            sumRow.cells[4].style.colspan = 2;
            tt.rows.Add(sumRow);
            tt.setWidthToCells(size);
            report.items.Add(new itemClass(tt));
            return report;
        }

        private static string GetHours(TimeSpan tt)
        {
            // Days are folded into hours so long totals are not cut at 24 h. For example, 1 day
            // 2:03:04 prints as "26:03:04".
            return String.Format("{0:00}:{1:00}:{2:00}", tt.Days * 24 + tt.Hours, tt.Minutes, tt.Seconds);
        }

        #endregion Построение множества записей о пребывании объекта в геозоне.

    }
}
