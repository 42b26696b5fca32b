/*
 * Defines the catalog of report fragmentation modes, which are the ways a report period can be
 * split into smaller parts, and turns a chosen mode into display elements for tables and charts.
 * GetAll builds a shared list of 22 modes with translated names and GUI group ids, once per
 * language and under a lock. PrepareData asks each ReportHelper to load or count the data a mode
 * depends on. GetListElementsById then walks every report period and, for the chosen mode, creates
 * AbstractElementView items whose cloned FilterForData and periods each describe one slice. Modes
 * 6, 19 and 21 keep elements in dictionaries across periods, so one object, agro zone or trailer
 * ends up with a single element.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Sensors;
using NORTALIN.Web;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// One fragmentation mode. It holds a string id that selects behaviour in the static switches
    /// below, a translated display name, and the GUI groups in which the mode is offered. The
    /// static methods key everything off the id string, not off the instance, so an id outside "1"
    /// to "22" is simply ignored by them.
    /// </summary>
    public class Fragmentation
    {

        /// <summary>
        /// Cache of mode lists, one list per language string. Every access in this class goes
        /// through GetAll while holding a lock on this dictionary, so the first-time fill and later
        /// lookups for a language are serialized.
        /// </summary>
        [JsonIgnore]
        private static Dictionary<string, List<Fragmentation>> AllFragmentationsByLanguage = new Dictionary<string, List<Fragmentation>>();

        /// <summary>
        /// Mode key compared as a string by GetById, GetNeedTree, PrepareData and the period and
        /// element builders. A value outside "1" to "22" makes GetNeedTree return an empty string,
        /// PrepareData do nothing, and the builders return empty lists, except that "1" is the
        /// whole-period mode.
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// Display text filled by WebStatic.lang.translate with the language passed to GetAll, so
        /// each cached language has its own Fragmentation instances.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Initialized to an empty list, so a new instance never has a null filters value unless it
        /// is assigned one.
        /// </summary>
        public List<string> filters { get; set; } = new List<string>();

        //Наборы данных к одному фрагментированию (перемещения И остановки) отрисовываются на одном listBox
        //Отрисовываемые группы в GUI(Например, если идет отчет по контейнерам, то фрагментация по тахо не выведет на экран) 
        [JsonIgnore]
        public HashSet<string> GroupsIds = new HashSet<string>() { "6" };

        /// <summary>
        /// Returns the mode list for one language and builds it on the first request. The check,
        /// the fill and the lookup all run inside one lock, so two threads asking for a new
        /// language at once cannot both add it, and Dictionary.Add cannot throw for a duplicate
        /// key. The returned list is the cached instance itself, so a change a caller makes to it
        /// or to a Fragmentation in it is seen by every later caller for that language. A null
        /// language makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static List<Fragmentation> GetAll(string language)
        {
            // The lock is held while all 22 names are translated, so a slow translate call on a
            // first request also blocks callers asking for languages that are already cached.
            lock (AllFragmentationsByLanguage)
            {
            // Only the first call for a language builds the list. Later calls go straight to the
            // lookup.
            if (!AllFragmentationsByLanguage.ContainsKey(language))
            {

                // Entries are added in id order "1" to "22", and anyone enumerating the returned
                // list sees them in that order.
                List<Fragmentation> newList = new List<Fragmentation>();
                // Ids 1, 2, 3 and 6 share group "1". None of them has a case in PrepareData,
                // because their periods come from the window itself, the session time zone, the
                // object schedule or the list of helpers.
                newList.Add(new Fragmentation() { id = "1", name = WebStatic.lang.translate("split_none", language),
                    GroupsIds = new HashSet<string>() { "1" } // работает для 1 объекта и контейнеров
                });
                newList.Add(new Fragmentation() { id = "2", name = WebStatic.lang.translate("split_day", language),
                    GroupsIds = new HashSet<string>() { "1" } // работает для 1 объекта и контейнеров
                });
                newList.Add(new Fragmentation() { id = "3", name = WebStatic.lang.translate("split_shifts", language), 
                    GroupsIds = new HashSet<string>() { "1" } // работает для 1 объекта и контейнеров
                }); 
                // Group "2" is shared by ids 4, 5, 9, 17 and 18. All of them depend on a
                // PrepareData step before their periods or elements are built.
                newList.Add(new Fragmentation() { id = "4", name = WebStatic.lang.translate("split_actions", language), 
                    GroupsIds = new HashSet<string>() { "2" } // работает для 1 объекта и контейнеров
                });
                newList.Add(new Fragmentation() { id = "5", name = WebStatic.lang.translate("split_stops", language), 
                    GroupsIds = new HashSet<string>() { "2" } // работает для 1 объекта и контейнеров
                });
                newList.Add(new Fragmentation() { id = "6", name = WebStatic.lang.translate("split_objects", language),
                    GroupsIds = new HashSet<string>() { "1" } // работает для 1 объекта и контейнеров
                });

                // Group "3" is shared by ids 7, 8, 10 and 11. In GetListElementsById, each of
                // their elements carries a fuel or distribution sensor in its cloned filter.
                newList.Add(new Fragmentation() { id = "7", name = WebStatic.lang.translate("split_fuel_sensors", language), 
                    GroupsIds = new HashSet<string>() { "3" } // работает только для датчика топлива
                });
                newList.Add(new Fragmentation() { id = "8", name = WebStatic.lang.translate("split_drains_refuelings", language),
                    GroupsIds = new HashSet<string>() { "3" } // работает только для датчика топлива
                });
                newList.Add(new Fragmentation() { id = "9", name = WebStatic.lang.translate("split_speed_alarms", language), 
                    GroupsIds = new HashSet<string>() { "2" } // работает для 1 объекта и контейнеров
                });
                newList.Add(new Fragmentation() { id = "10", name = WebStatic.lang.translate("split_fuel_distribs", language),
                    GroupsIds = new HashSet<string>() { "3" } // работает только для датчика топлива
                });
                newList.Add(new Fragmentation() { id = "11", name = WebStatic.lang.translate("split_fuel_distribs_sensors", language),
                    GroupsIds = new HashSet<string>() { "3" } // работает только для датчика топлива
                });

                // Ids 12 and 13 set no GroupsIds, so they keep the field's default set { "6" },
                // unlike every other entry.
                newList.Add(new Fragmentation() { id = "12", name = WebStatic.lang.translate("split_drivers", language)}); // работает для 1 объекта и контейнеров
                newList.Add(new Fragmentation() { id = "13", name = WebStatic.lang.translate("split_drivers_idents", language)}); // работает для 1 объекта и контейнеров

                // Group "4" covers ids 14, 15 and 16. PrepareData loads therm sensor data for 14
                // and addequip sensor data for 15 and 16.
                newList.Add(new Fragmentation() { id = "14", name = WebStatic.lang.translate("split_therm_sensors", language),
                    GroupsIds = new HashSet<string>() { "4" } // работает только для датчика температуры
                });
                newList.Add(new Fragmentation() { id = "15", name = WebStatic.lang.translate("split_addequip_sensors", language),
                    GroupsIds = new HashSet<string>() { "4" } // работает только для датчика доп. оборудования
                });
                newList.Add(new Fragmentation() { id = "16", name = WebStatic.lang.translate("split_addequip_sensors_works", language),
                    GroupsIds = new HashSet<string>() { "4" } // работает только для датчика доп. оборудования
                });

                newList.Add(new Fragmentation() { id = "17", name = WebStatic.lang.translate("split_geozones", language),
                    GroupsIds = new HashSet<string>() { "2" } // работает для 1 объекта и контейнеров
                });
                newList.Add(new Fragmentation() { id = "18", name = WebStatic.lang.translate("split_geozones_visits", language),
                    GroupsIds = new HashSet<string>() { "2" } // работает для 1 объекта и контейнеров
                });

                // Group "5" covers ids 19 to 22. In GetListElementsById they are all built from
                // helper.agroItems.agroZonesVisits after CountAgrozonesPeriods.
                newList.Add(new Fragmentation() { id = "19", name = WebStatic.lang.translate("split_agrozones", language),
                    GroupsIds = new HashSet<string>() { "5" } // работает только для тракторов
                });
                newList.Add(new Fragmentation() { id = "20", name = WebStatic.lang.translate("split_agrozones_visits", language),
                    GroupsIds = new HashSet<string>() { "5" } // работает только для тракторов
                });
                newList.Add(new Fragmentation() { id = "21", name = WebStatic.lang.translate("split_agrotrailer", language),
                    GroupsIds = new HashSet<string>() { "5" } // работает только для тракторов
                });
                newList.Add(new Fragmentation() { id = "22", name = WebStatic.lang.translate("split_agrotrailer_periods", language),
                    GroupsIds = new HashSet<string>() { "5" } // работает только для тракторов
                });
                // The list is stored only after all 22 entries exist, so no reader inside the lock
                // ever sees a partly built list.
                AllFragmentationsByLanguage.Add(language, newList);
            }
            // The indexer cannot miss here, because the key was either already present or was just
            // added inside the same lock.
            return AllFragmentationsByLanguage[language];
            }
           
        }
        /// <summary>
        /// Looks up the id in the cached list for the language using exact string equality, so "01"
        /// or " 1" do not match "1". Returns null when nothing matches. Through GetAll, this also
        /// builds and caches the list the first time a language is used.
        /// </summary>
        public static Fragmentation GetById(string Id, string language)
        {
            return GetAll(language).FirstOrDefault(x => x.id == Id);
        }


        /// <summary>
        /// Instance form of PrepareData that passes this mode's own id. Run it before building
        /// periods or elements so the helpers already hold the data that mode reads.
        /// </summary>
        public void PrepareData(List<ReportHelper> helpers)
        {
            PrepareData(this.id, helpers);
        }

        /// <summary>
        /// Maps a mode id to the kind of tree it needs: "12" and "13" give "drivers", "17" and "18"
        /// give "geozones", and every other id, including null, gives an empty string. Example:
        /// "18" returns "geozones" and "19" returns "".
        /// </summary>
        public static string GetNeedTree(string fragmentationId)
        {
            string type = "";
            switch (fragmentationId)
            {
                case "12":
                case "13":
                    type = "drivers";
                    break;
                case "17":
                case "18":
                    type = "geozones";
                    break;
                default : type=""; break;
                
            }
            return type;
        }
        /// <summary>
        /// For every helper, runs the loading or counting step a mode depends on before its periods
        /// or elements are built. Ids 1, 2, 3, 6 and unknown ids do nothing. Some modes share one
        /// call: 4 with 5, 12 with 13, 15 with 16, 17 with 18, and 19 to 22. An empty helper list
        /// does nothing, while a null one throws once a case with a loop is reached.
        /// </summary>
        public static void PrepareData(string fragmentationId, List<ReportHelper> helpers)
        {
            switch (fragmentationId)
            {
                // Both move and stop modes need the helper's movesPeriods and stopsPeriods, which
                // GetPeriodsById cases 4 and 5 read. Those cases also call GetMovesAndStopsPeriods
                // themselves.
                case "4": case "5":
                    foreach (var helper in helpers)
                        helper.GetMovesAndStopsPeriods();
                    break;
                // Mode 7 loads fuel data for all sensors. GetListElementsById case 7 only takes
                // the fuel sensor list and puts the sensor into the filter, without reading the
                // cache.
                case "7":
                    foreach (var helper in helpers)
                    {
                        helper.GetFuelDataForAllSensors();
                    }
                        break;
                // Mode 8 loads refueling data. GetListElementsById case 8 then reads the
                // "-refuel-0" cache entries and counts drains and refuelings itself when they are
                // absent.
                case "8":
                    foreach (var helper in helpers)
                    {
                        helper.GetRefuelingsDataForAllSensors();
                    }
                    break;
                // Speed alarms are derived from helper.track, which GetPeriodsById case 9 passes
                // to getAlarmsPeriods, so the track has to be loaded before those periods are
                // built.
                case "9":
                    foreach (var helper in helpers)
                    {
                        helper.GetTrack();
                    }
                    break;

                // Ids 10 and 11 call different counting methods. GetListElementsById case 10 reads
                // distrOperations from the "-distr-0" cache entries, while case 11 only lists the
                // distr sensors.
                case "10":
                    foreach (var helper in helpers)
                    {
                        helper.CountDefaultSensorFuelDistributions();
                    }
                    break;

                case "11":
                    foreach (var helper in helpers)
                    {
                        helper.CountAllFuelDistributions();
                    }
                    break;
                // Both driver modes share one counting call. GetListElementsById cases 12 and 13
                // call CountAllDriversPeriods again for each helper on every report period.
                case "12": case "13":
                    foreach (var helper in helpers)
                    {
                        helper.CountAllDriversPeriods();
                    }

                    break;
                // The second argument is false for therm sensors and true for the addequip modes
                // 15 and 16. GetListElementsById case 16 repeats the same true call per helper.
                case "14":
                    foreach (var helper in helpers)
                    {
                        helper.GetDataForAllSensorsByReportType("therm", false);
                    }

                    break;
                case "15": case "16":
                    foreach (var helper in helpers)
                    {
                        helper.GetDataForAllSensorsByReportType("addequip", true);
                    }

                    break;
                // Both geozone modes share one counting call. GetListElementsById cases 17 and 18
                // call CountAllGeozonesPeriods again for each helper.
                case "17": case "18":
                    foreach (var helper in helpers)
                    {
                        helper.CountAllGeozonesPeriods();
                    }
                    break;
                // All four agro modes share CountAgrozonesPeriods, and GetListElementsById calls
                // it again for every matching helper before reading agroItems.agroZonesVisits.
                case "19": case "20": case "21": case "22":
                    foreach (var helper in helpers)
                    {
                        helper.CountAgrozonesPeriods();
                    }
                    break;
                default : break;
            }
        }
        //Возвращает список периодов для 1 фрагментации и включает в период (Name) только указанное время.

        private List<Period> GetPeriods(DateTime start, DateTime stop, ReportHelper helper)
        {
            // Delegates with this mode's id. The helper supplies the session time zone and
            // language, the object schedule, the move and stop lists and the track that the static
            // version reads.
            return GetPeriodsById(start, stop,this.id, helper);

        }
        /// <summary>
        /// Builds the sub-periods of one window from start to stop for one helper and returns them
        /// sorted by start. Only ids 1, 2, 3, 4, 5 and 9 produce periods; any other id yields an
        /// empty list. Cases 4, 5 and 9 keep source periods that overlap the window but do not clip
        /// them, so a returned period may begin before start or end after stop.
        /// </summary>
        private static List<Period> GetPeriodsById(DateTime start, DateTime stop, string fragmentationId, ReportHelper helper)
        {
            List<Period> list = new List<Period>();

            

            switch (fragmentationId)
            {
                // One unnamed period equal to the whole window.
                case "1": //нет фрагментации 
                    {
                        list.Add(new Period() { start = start, stop = stop });
                        break;
                    }
                // Day boundaries come from getUTCPeriodsByDaysStatic using the session time zone.
                // The label is the day start shifted by Time_zone hours into local time. Example:
                // with Time_zone 3, a day beginning at 21:00 UTC is labelled with 00:00 of the
                // next local date, while start and stop stay in UTC.
                case "2"://посуточно
                    {
                        var periods = ReportsManager.getUTCPeriodsByDaysStatic(start, stop, helper.sess.Time_zone);
                        foreach (var period in periods)
                        {
                            string periodForView = helper.obj.reports_manager.LocalWorker.GetCultureDateTimeShort(period.begin.AddHours(helper.sess.Time_zone), helper.sess.Lang);
                           
                            list.Add(new Period(){start = period.begin, stop = period.end, name = periodForView });
                        }

                        break;
                    }
                // Shift periods and their names come straight from the object's schedule through
                // the reports manager. The window bounds are passed along, and no further overlap
                // filtering happens in this case.
                case "3":// по сменам
                    {
                        var periods = helper.obj.reports_manager.getPeriodsFromObjectSchedules(start, stop, helper.obj.schedule);
                        foreach (var period in periods)
                            list.Add(new Period() { start = period.begin, stop = period.end, name = period.name });
                        break;
                    }
                // GetMovesAndStopsPeriods is called here as well, so this case does not rely on
                // PrepareData having run first.
                case "4":// по действиям из классификатора 
                    {
                        helper.GetMovesAndStopsPeriods();
                        // AddRange copies references, so the renaming loop below also changes the
                        // names on the Period objects held in the helper's movesPeriods and
                        // stopsPeriods.
                        list.AddRange(helper.movesPeriods);
                        list.AddRange(helper.stopsPeriods);
                        foreach (var period in list)
                        {
                            // Only the exact markers "Stopping" and "Moving" are replaced. A name
                            // already translated by an earlier call no longer equals them and is
                            // left as it is.
                            if (period.name == "Stopping")
                                period.name = WebStatic.lang.translate("Stopping", helper.sess.Lang);
                            if (period.name == "Moving")
                                period.name = WebStatic.lang.translate("Moving", helper.sess.Lang);
                        }
                        // Keeps periods that overlap the window, using strict comparisons.
                        // Example: a window of 10:00–12:00 keeps 09:00–10:30 whole, but drops
                        // 09:00–10:00 and 12:00–13:00 because they only touch a boundary.
                        list = list.Where(x => x.stop > start && x.start < stop).ToList();
                        break;
                    }
                // Works like case 4 but with stops only, and the stop names are not translated.
                case "5":// по остановкам 
                    {
                        helper.GetMovesAndStopsPeriods();
                        list.AddRange(helper.stopsPeriods);
                        list = list.Where(x => x.stop > start && x.start < stop).ToList();
                        break;
                    }
                case "9": // превышения скорости 
                    {
                        // Every speed limit attached to the object is checked against the same
                        // track, so overlapping alarms from different limits can each yield a
                        // period.
                        List<NORTALIN.SpeedLimit.fmSpeedLimit> speedLimitList = WebStatic.getSpeedLimitListByObject(helper.obj.reports_manager.LocalWorker, helper.obj.oid);
                        foreach (var speedLimit in speedLimitList)
                        {
                            var alarmsPeriods = speedLimit.getAlarmsPeriods(helper.obj.reports_manager.LocalWorker, helper.track);
                            foreach (var period in alarmsPeriods)
                            {
                                // Alarms shorter than minAlarmDurationSeconds are dropped.
                                // Example: with a 30-second minimum, a 29.5-second alarm is
                                // skipped and a 30-second one is kept.
                                if (period.duration.TotalSeconds < helper.minAlarmDurationSeconds)
                                    continue;
                                // Applies the same overlap rule as cases 4 and 5, written as its
                                // negation: an alarm that only touches the window edge is left
                                // out.
                                if (period.end <= start || period.begin >= stop)
                                    continue;

                                var newPeriod = new Period() { start = period.begin, stop = period.end, name = period.name };
                                list.Add(newPeriod);                           
                            }

                        }
                        break;
                    }
                   
                    
            }
            // Sorting by start merges the moves and stops of case 4, and the alarms of several
            // speed limits, into one time order. OrderBy is stable, so periods with equal starts
            // keep their insertion order.
            list = list.OrderBy(x => x.start).ToList();
            return list;
        }

        //Обертка для получения списка элементов данного фрагментирования для формирования таблиц и графиков
        public static List<AbstractElementView> GetListElementsById(string fragmentationId, string component, List<ReportHelper> helpers, List<Period> reportPeriods, FilterForData parentFilter)
        {
            // Result list of display elements. Each element pairs a cloned filter with the periods
            // it shows. The sorting cases below replace this list with a newly ordered one, so the
            // variable holds the final list.
            List<AbstractElementView> list = new List<AbstractElementView>();
            // Mode "1" returns exactly one element covering all report periods and does not
            // consult the helpers. element.periods is the caller's reportPeriods list itself, not
            // a copy, so later changes to either one are shared.
            if (fragmentationId == "1")
            {
                    FilterForData clone = parentFilter.Clone(true);
                    AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                    element.component = component;
                    element.dataFilter = clone;
                    element.periods = reportPeriods;
                    list.Add(element);
                
            }

            else
            {
                // These dictionaries and the key set live outside the period loop, so modes 6, 19,
                // 21 and 20 merge or deduplicate across all report periods. The sets used by 12
                // and 17 are rebuilt for each period instead.
                var dictForTrailersPeriods = new Dictionary<ulong, AbstractElementView>();
                var dictForTrailersPeriodsByFragmentationGeozone = new Dictionary<ulong, AbstractElementView>();
                var dictForObjectsPeriods = new Dictionary<ulong, AbstractElementView>();
                var allayAgroZoneKeys = new HashSet<string>();

                // Each report period is fragmented on its own. An empty reportPeriods gives an
                // empty list, and a null one throws.
                foreach (var period in reportPeriods)
                {
                    
                    switch (fragmentationId)
                    {
                        case "2":
                                // Day splitting uses only helpers[0] for the time zone, language
                                // and culture, and the clone keeps parentFilter's object. An empty
                                // helpers list throws ArgumentOutOfRangeException here.
                                var periods = GetPeriodsById(period.start, period.stop, fragmentationId, helpers[0]);
                            foreach (var periodById in periods)
                            {
                                FilterForData clone = parentFilter.Clone(true);
                                AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                element.component = component;
                                element.dataFilter = clone;
                                element.periods.Add(periodById);
                                list.Add(element);
                            }
                            break;
                        // Modes 3, 4, 5 and 9 give one element per sub-period of each helper, with
                        // the clone pinned to that helper's object. When parentFilter.obj is set,
                        // only the helper with the same oid contributes.
                        case "3": case "4": case "5": case "9":
                            {
                                foreach (var helper in helpers)
                                {
                                    // Helpers that do not match are skipped before any period is
                                    // computed for them.
                                    if (parentFilter.obj != null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }
                                    var helperPeriods = GetPeriodsById(period.start, period.stop, fragmentationId, helper);
                                    foreach (var periodById in helperPeriods)
                                    {
                                        FilterForData clone = parentFilter.Clone(true);
                                        clone.obj = helper.obj;
                                        AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                        element.component = component;
                                        element.dataFilter = clone;
                                        element.periods.Add(periodById);
                                        list.Add(element);
                                    }
                                }

                                // After each report period, the whole accumulated list is
                                // re-sorted by periodDateForSort, including elements from earlier
                                // periods.
                                list = list.OrderBy(x => x.periodDateForSort).ToList();
                                break;
                            }
                        // Builds one element per object oid for the whole report. The first period
                        // creates it, and later periods add their period and the object id again
                        // to the same element. Example: two report periods and three helpers give
                        // three elements, each receiving two AddPeriod calls. parentFilter.obj is
                        // not consulted in this case.
                        case "6":
                        {
                            foreach (var helper in helpers)
                            {

                                FilterForData clone = parentFilter.Clone(false);
                                clone.obj = helper.obj;

                                AbstractElementView element = null;
                                // Helpers that share an oid share one element, and all of them
                                // feed it.
                                if (dictForObjectsPeriods.ContainsKey(helper.obj.oid))
                                    element = dictForObjectsPeriods[helper.obj.oid];
                                if (element == null)
                                {
                                    element = AbstractElementView.GetElementByComponent(component);

                                    element.component = component;
                                    element.dataFilter = clone;
                                }


                                element.AddPeriod(period);
                                element.dataFilter.AddObjectId(helper.obj);

                                // Registering on first use puts each element into the list once,
                                // in the order objects were first seen. This case does not sort.
                                if (!dictForObjectsPeriods.ContainsKey(helper.obj.oid))
                                {
                                    dictForObjectsPeriods[helper.obj.oid] = element;
                                    list.Add(element);
                                }
                            }
                            break;
                        }
                        // Drains and refuelings: builds one element per event of each fuel sensor
                        // that overlaps the report period. The element keeps the event's full
                        // start_dt and stop_dt and gets a translated Drain or Refueling label, and
                        // the clone carries the object, the sensor and sensorType "fuel". Events
                        // are not clipped, and this case does not sort.
                        case "8":
                            { 
                            foreach (var helper in helpers)
                            {
                                    if (parentFilter.obj!=null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }
                                    // Sensors can be narrowed by parentFilter.sensor, compared by
                                    // sensor_id.
                                    List<Fsensor> sensorsList = helper.obj.reports_manager.getSensorList4Report("fuel");
                                foreach (var sensor in sensorsList)
                                {
                                        if (parentFilter.sensor != null)
                                        {
                                            if (sensor.sensor_id != parentFilter.sensor.sensor_id)
                                                continue;
                                        }
                                        // The cache key follows "{sensor_id}-refuel-0". Example:
                                        // sensor 42 reads the entry "42-refuel-0".
                                        string keyRefulDrainSensor = string.Format("{0}-refuel-{1}", sensor.sensor_id, 0);
                                    // The as cast turns a null entry, or an entry of another type,
                                    // into null, and the sensor is then skipped.
                                    SensorCacheData sensorCacheData = helper.sensorCache[keyRefulDrainSensor] as SensorCacheData;

                                    if (sensorCacheData == null)
                                        continue;
                                    // Drains and refuelings are counted from the cached sensor
                                    // values only when they are absent. Passing by ref lets the
                                    // helper replace the local sensorCacheData, and a result that
                                    // is still null skips the sensor.
                                    if (sensorCacheData.refuelingsAndDrains == null)
                                    {
                                        helper.CountDrainsAndRefuelings(sensorCacheData.sensor, sensorCacheData.sensorVals, ref sensorCacheData);
                                        if (sensorCacheData.refuelingsAndDrains == null)
                                        {
                                                continue;
                                            }
                                    }

                                    foreach (var refulDrain in sensorCacheData.refuelingsAndDrains)
                                    {
                                        // Uses a strict overlap test: an event ending exactly at
                                        // period.start, or starting exactly at period.stop, is
                                        // left out.
                                        if (refulDrain.stop_dt <= period.start || refulDrain.start_dt >= period.stop)
                                            continue;
                                        FilterForData clone = parentFilter.Clone(true);
                                        clone.obj = helper.obj;
                                        clone.sensor = sensor;
                                        clone.sensorType = "fuel";
                                        AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                        element.component = component;
                                        element.dataFilter = clone;
                                        element.periods.Add(new Period() { name = refulDrain.drain ? WebStatic.lang.translate("Drain", helper.sess.Lang) : WebStatic.lang.translate("Refueling", helper.sess.Lang), start = refulDrain.start_dt, stop = refulDrain.stop_dt });
                                        list.Add(element);
                                    }
                                    }
  
                            }

                            break;
                            }

                        // Fuel distributions: same shape as mode 8, but the sensors come from
                        // getFuelDistribSensor and the key is "{sensor_id}-distr-0". Each element
                        // is labelled with the translated Distribution and carries sensorType
                        // "distr".
                        case "10":
                            {
                            foreach (var helper in helpers)
                            {
                                    if (parentFilter.obj != null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }
                                    List<Fsensor> sensorsList = helper.obj.reports_manager.getFuelDistribSensor();
                                foreach (var sensor in sensorsList)
                                {

                                        if (parentFilter.sensor != null)
                                        {
                                            if (sensor.sensor_id != parentFilter.sensor.sensor_id)
                                                continue;
                                        }
                                        string keyDistribSensor = string.Format("{0}-distr-{1}", sensor.sensor_id, 0);
                                    SensorCacheData sensorCacheData = helper.sensorCache[keyDistribSensor] as SensorCacheData;
                                    if (sensorCacheData == null)
                                        continue;
                                    if (sensorCacheData.distrOperations == null)
                                    {
                                        // Unlike mode 8, the count receives the current report
                                        // period. It runs only when distrOperations is still null
                                        // at this point.
                                        helper.CountFuelDistributions(sensorCacheData.sensor, period, ref sensorCacheData);
                                        if (sensorCacheData.distrOperations == null)
                                            continue;
                                    }

                                    foreach (var distrOp in sensorCacheData.distrOperations)
                                    {
                                        // Operations overlapping the period are kept whole, with
                                        // the same strict edges as mode 8.
                                        if (distrOp.endDistribDate <= period.start || distrOp.startDistribDate >= period.stop)
                                            continue;
                                        FilterForData clone = parentFilter.Clone(true);
                                        clone.obj = helper.obj;
                                        clone.sensor = sensor;
                                        clone.sensorType = "distr";
                                        AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                        element.component = component;
                                        element.dataFilter = clone;
                                        element.periods.Add(new Period() { name = WebStatic.lang.translate("Distribution", helper.sess.Lang), start = distrOp.startDistribDate, stop = distrOp.endDistribDate });
                                        list.Add(element);
                                    }
                                }
                            }

                            break;
                            }
                        // Modes 11, 14, 7 and 15 map to the sensor types distr, therm, fuel and
                        // addequip. They give one element per sensor per helper per report period,
                        // each spanning the full report period. Only parentFilter.obj narrows the
                        // result here; parentFilter.sensor is not consulted.
                        case "11": case "14": case "7": case "15":
                            {

                                // The chain of ifs sets type exactly once, because the case labels
                                // admit only these four ids.
                                string type = "";
                                if (fragmentationId == "11")
                                    type = "distr";
                                if (fragmentationId == "14")
                                        type = "therm";
                                    if (fragmentationId == "7")
                                        type = "fuel";
                                    if (fragmentationId == "15")
                                        type = "addequip";
                            foreach (var helper in helpers)
                            {
                                    if (parentFilter.obj != null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }
                                    List<Fsensor> sensorsList = helper.obj.reports_manager.getSensorList4Report(type);
                                foreach (var sensor in sensorsList)
                                {
                                    FilterForData clone = parentFilter.Clone(true);
                                    clone.obj = helper.obj;
                                    clone.sensor = sensor;
                                    clone.sensorType = type;
                                    AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                    element.component = component;
                                    element.dataFilter = clone;
                                    element.periods.Add(period);
                                    list.Add(element);
                                }

                                }

                            break;
                            }
                        // Addequip work periods: for each matching sensor, every entry in
                        // discreteSensorPeriods.Igns that survives truncation to the report period
                        // becomes its own element. The clone carries the object and the sensor,
                        // but no sensorType.
                        case "16":
                            { string type = "addequip";
                                // mask stays 0, so the key is "{sensor_id}-addequip-0", for
                                // example "42-addequip-0".
                                int mask = 0;
                                foreach (var helper in helpers)
                                {
                                    if (parentFilter.obj != null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }
                                    // Loads addequip data for every matching helper on each report
                                    // period, in addition to any PrepareData call for mode 16.
                                    helper.GetDataForAllSensorsByReportType(type, true);
                                    List<Fsensor> sensorsList = helper.obj.reports_manager.getSensorList4Report(type);
                                    foreach (var sensor in sensorsList)
                                    {
                                        if (parentFilter.sensor != null)
                                        {
                                            if (sensor.Sensor_id != parentFilter.sensor.Sensor_id)
                                                continue;
                                        }
                                        string key = sensor.sensor_id.ToString() + "-" + type + "-" + mask.ToString();
                                        SensorCacheData sensorCacheData = helper.sensorCache[key] as SensorCacheData;

                                        if (sensorCacheData == null)
                                            continue;
                                        // A cache entry without discreteSensorPeriods yields no
                                        // elements for that sensor.
                                        if (sensorCacheData.discreteSensorPeriods == null)
                                            continue;
                                        foreach (var digPeriod in sensorCacheData.discreteSensorPeriods.Igns)
                                        {
                                            Period ignPeriod = new Period() { start = digPeriod.dt, stop = digPeriod.endDT };
                                            // Each span from dt to endDT is passed alone to
                                            // truncatePeriods against the report period. An empty
                                            // result skips the span, and only the first returned
                                            // period is used.
                                            var trunctatedPeriods = ReportHelper.truncatePeriods(new List<Period>() { ignPeriod }, period.start, period.stop);
                                            if(trunctatedPeriods.Count>0)
                                            {
                                                FilterForData clone = parentFilter.Clone(true);
                                                clone.obj = helper.obj;
                                                clone.sensor = sensor;
                                                AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                                element.component = component;
                                                element.dataFilter = clone;
                                                element.periods.Add(trunctatedPeriods[0]);
                                                list.Add(element);

                                            }

                                        }

                                    }




                                }

                                // Sorted by periodDateForSort, like the other modes that build one
                                // element per item.
                                list = list.OrderBy(x => x.periodDateForSort).ToList();

                              break;
                            }
                        // Driver trips: builds one element per trip in each helper's
                        // driversPeriods that truncates to a non-empty period. The period is named
                        // by fio, and the clone is pinned to the object and the driver's rfid.
                        case "13":
                            foreach (var helper in helpers)
                            {
                                    if (parentFilter.obj != null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }
                                    // CountAllDriversPeriods is called for each helper on every
                                    // report period. A null driversPeriods yields nothing for that
                                    // helper.
                                    helper.CountAllDriversPeriods();
                                if (helper.driversPeriods != null)
                                {
                                    foreach (var driver in helper.driversPeriods)
                                    {
                                            // A null or empty parentFilter.driverRFID means no
                                            // driver filter is applied.
                                            if (!string.IsNullOrEmpty(parentFilter.driverRFID))
                                            {
                                                if (parentFilter.driverRFID != driver.rfid)
                                                    continue;
                                            }
                                            var periodForDriver = new Period() { start = driver.start, stop = driver.stop, name = driver.fio };

                                        var trunctatedPeriods = ReportHelper.truncatePeriods(new List<Period>() { periodForDriver }, period.start, period.stop);

                                        if (trunctatedPeriods.Count > 0)
                                        {
                                            FilterForData clone = parentFilter.Clone(true);
                                            clone.obj = helper.obj;
                                            clone.driverRFID = driver.rfid;
                                            AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                            element.component = component;
                                            element.dataFilter = clone;
                                            element.periods.Add(trunctatedPeriods[0]);
                                            list.Add(element);

                                        }
                                    }
                                }
                            }
                            list = list.OrderBy(x => x.periodDateForSort).ToList();
                            break;


                        // Drivers: builds one element per distinct rfid per report period,
                        // collecting that driver's trips from the first helper in which the rfid
                        // appears. Example: if rfid A has trips on objects 1 and 2, it gets one
                        // element tied to object 1 that holds only object 1's trips, truncated to
                        // the period.
                        case "12":
                        
                            // Recreated each time this case runs, so deduplication is per report
                            // period, not across the whole report.
                            var driversRFIDs = new HashSet<string>();
                            foreach (var helper in helpers)
                            {
                                    if (parentFilter.obj != null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }
                                    helper.CountAllDriversPeriods();
                                    if (helper.driversPeriods != null)
                                    {
                                        foreach (var driver in helper.driversPeriods)
                                        {
                                            // Rfids already seen are skipped, so the Where over
                                            // driversPeriods below runs once per rfid.
                                            if (driversRFIDs.Contains(driver.rfid))
                                                continue;

                                        if (!string.IsNullOrEmpty(parentFilter.driverRFID))
                                        {
                                            if (parentFilter.driverRFID != driver.rfid)
                                                    continue;
                                        }

                                        FilterForData clone = parentFilter.Clone(true);
                                        clone.obj = helper.obj;
                                        clone.driverRFID = driver.rfid;
                                        AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                        element.component = component;
                                        element.dataFilter = clone;
                                        // Scans this helper's driversPeriods again for every trip
                                        // with the same rfid, including the current one.
                                        var driversTrips = helper.driversPeriods.Where(x => x.rfid ==driver.rfid);
                                        foreach (var driverPeriod in driversTrips)
                                        {
                                            var periodForDriver = new Period() { start = driverPeriod.start, stop = driverPeriod.stop, name = driverPeriod.fio };

                                            var trunctatedPeriods = ReportHelper.truncatePeriods(new List<Period>() { periodForDriver }, period.start, period.stop);

                                            if (trunctatedPeriods.Count > 0)
                                                element.periods.Add(trunctatedPeriods[0]);
                                        }
   
                                            // The rfid is recorded even when none of its trips
                                            // overlapped the period, so a later helper with
                                            // overlapping trips for that rfid is skipped as well.
                                            driversRFIDs.Add(driver.rfid);
                                       
                                        // Elements without any truncated trip are dropped.
                                        if(element.periods.Count>0)
                                            list.Add(element);
                                    }
                                }
                                
                            }

                              list = list.OrderBy(x => x.periodDateForSort).ToList();
                                break;
                            // Geozones: builds one element per distinct geo_id per report period,
                            // holding all visits to that zone from the first helper where it
                            // appears, truncated to the period and named by geo_name. Works like
                            // mode 12, with geozonesPeriods and parentFilter.geoZone in place of
                            // the driver data and driverRFID.
                            case "17":

                            var geozonesIDs = new HashSet<ulong>();
                            foreach (var helper in helpers)
                            {
                                if (parentFilter.obj != null)
                                {
                                    if (parentFilter.obj.oid != helper.obj.oid)
                                        continue;
                                }
                                // CountAllGeozonesPeriods is called for each matching helper on
                                // every report period. A null geozonesPeriods yields nothing.
                                helper.CountAllGeozonesPeriods();
                                if (helper.geozonesPeriods != null)
                                {
                                    foreach (var zone in helper.geozonesPeriods)
                                    {
                                        if (geozonesIDs.Contains(zone.zone.geo_id))
                                            continue;

                                        if (parentFilter.geoZone != null)
                                        {
                                            if (parentFilter.geoZone.geo_id != zone.zone.geo_id)
                                                continue;
                                        }

                                        FilterForData clone = parentFilter.Clone(true);
                                        clone.obj = helper.obj;
                                        clone.geoZone = zone.zone;
                                        AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                        element.component = component;
                                        element.dataFilter = clone;
                                        var geozonesVisits = helper.geozonesPeriods.Where(x => x.zone.geo_id == zone.zone.geo_id);
                                        foreach (var geozonePeriod in geozonesVisits)
                                        {
                                            var periodForGeozone = new Period() { start = geozonePeriod.period.start, stop = geozonePeriod.period.stop, name = geozonePeriod.zone.geo_name };

                                            var trunctatedPeriods = ReportHelper.truncatePeriods(new List<Period>() { periodForGeozone }, period.start, period.stop);

                                            if (trunctatedPeriods.Count > 0)
                                                element.periods.Add(trunctatedPeriods[0]);
                                        }

                                        // The zone is recorded even when no visit overlapped, so
                                        // later helpers in this period skip it.
                                        geozonesIDs.Add(zone.zone.geo_id);

                                        if (element.periods.Count > 0)
                                            list.Add(element);
                                    }
                                }

                            }

                            list = list.OrderBy(x => x.periodDateForSort).ToList();
                            break;
                        // Geozone visits: builds one element per visit that truncates to a
                        // non-empty period, with the clone holding the object and the zone. There
                        // is no deduplication.
                        case "18":
                            foreach (var helper in helpers)
                            {
                                if (parentFilter.obj != null)
                                {
                                    if (parentFilter.obj.oid != helper.obj.oid)
                                        continue;
                                }
                                helper.CountAllGeozonesPeriods();
                                if (helper.geozonesPeriods != null)
                                {
                                    foreach (var zone in helper.geozonesPeriods)
                                    {
                                        if (parentFilter.geoZone != null)
                                        {
                                            if (parentFilter.geoZone.geo_id != zone.zone.geo_id)
                                                continue;
                                        }

                                        var periodForGeozone = new Period() { start = zone.period.start, stop = zone.period.stop, name = zone.zone.geo_name };

                                        var trunctatedPeriods = ReportHelper.truncatePeriods(new List<Period>() { periodForGeozone }, period.start, period.stop);

                                        if (trunctatedPeriods.Count > 0)
                                        {
                                            FilterForData clone = parentFilter.Clone(true);
                                            clone.obj = helper.obj;
                                            clone.geoZone = zone.zone;
                                            AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                            element.component = component;
                                            element.dataFilter = clone;
                                            element.periods.Add(trunctatedPeriods[0]);
                                            list.Add(element);

                                        }
                                    }
                                }

                            }

                            // Sorted by periodDateForSort after each report period.
                            list = list.OrderBy(x => x.periodDateForSort).ToList();
                            break;
                     
                        // Agro zones: builds one element per geo_id for the whole report, kept in
                        // dictForTrailersPeriodsByFragmentationGeozone. Every helper and every
                        // report period adds its truncated visits to that zone, and adds its
                        // object id when it contributed any. zonesIDs only stops the same helper
                        // from handling a zone twice within one period.
                        case "19":
                            {
                                foreach (var helper in helpers)
                                {
                                    if (parentFilter.obj != null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }


                                    helper.CountAgrozonesPeriods();
                                    // A null agroZonesVisits after CountAgrozonesPeriods skips the
                                    // helper.
                                    if (helper.agroItems.agroZonesVisits == null)
                                        continue;
                                    var zonesIDs = new HashSet<ulong>();
                                    foreach (var zone in helper.agroItems.agroZonesVisits)
                                    {
                                        if (zonesIDs.Contains(zone.geoZone.geo_id))
                                            continue;

                                        if (parentFilter.agroZone != null)
                                        {
                                            if (parentFilter.agroZone.geo_id != zone.geoZone.geo_id)
                                                continue;
                                        }

                                        FilterForData clone = parentFilter.Clone(false);
                                        clone.agroZone = zone.geoZone;
                                        AbstractElementView element = null;
                                        if (dictForTrailersPeriodsByFragmentationGeozone.ContainsKey(zone.geoZone.geo_id))
                                            element = dictForTrailersPeriodsByFragmentationGeozone[zone.geoZone.geo_id];
                                        if (element == null )
                                        {
                                            element = AbstractElementView.GetElementByComponent(component);

                                            element.component = component;
                                            element.dataFilter = clone;
                                        }
                                        // Example: helper A visits zone 5 at 08:00–09:00 and
                                        // 11:00–12:00 within the period, so the new element gets
                                        // both visits and is registered with A's object id. Helper
                                        // B then appends its own zone 5 visits and, if it added
                                        // any, B's object id.
                                        var geozonesVisits = helper.agroItems.agroZonesVisits.Where(x => x.geoZone.geo_id == zone.geoZone.geo_id);
                                        bool added = false;
                                        foreach (var geozonePeriod in geozonesVisits)
                                        {
                                            var periodForGeozone = new Period() { start = geozonePeriod.period.start, stop = geozonePeriod.period.stop, name = geozonePeriod.geoZone.geo_name };

                                            var trunctatedPeriods = ReportHelper.truncatePeriods(new List<Period>() { periodForGeozone }, period.start, period.stop);

                                            if (trunctatedPeriods.Count > 0) { element.AddPeriod(trunctatedPeriods[0]); added = true; }
                                        }
                                        zonesIDs.Add(zone.geoZone.geo_id);
                                        // For a reused element, the object id is added only if
                                        // this helper contributed a period. A new element gets its
                                        // id in the registration branch below.
                                        if (added && dictForTrailersPeriodsByFragmentationGeozone.ContainsKey(zone.geoZone.geo_id))
                                            element.dataFilter.AddObjectId(helper.obj);

                                        if (!dictForTrailersPeriodsByFragmentationGeozone.ContainsKey(zone.geoZone.geo_id))
                                        {
                                            // A new element with no overlapping visit is neither
                                            // registered nor listed, so a later helper or period
                                            // may create a fresh one for that zone.
                                            if (element.periods.Count > 0)
                                            {
                                                dictForTrailersPeriodsByFragmentationGeozone[zone.geoZone.geo_id] = element;
                                                element.dataFilter.AddObjectId(helper.obj);
                                                list.Add(element);
                                            }
                                        }  
                                       
                                    }

                                }

                                list = list.OrderBy(x => x.periodDateForSort).ToList();


                                break;

                            }
                        // Agro zone visits: builds one element per visit truncated to the report
                        // period. Elements are deduplicated across all helpers and periods by the
                        // key geo_id-start-stop of the truncated period, so two objects in the
                        // same zone over the same truncated interval give one element carrying
                        // only the first object's id.
                        case "20":
                            {
                                foreach (var helper in helpers)
                                {
                                    if (parentFilter.obj != null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }


                                    helper.CountAgrozonesPeriods();
                                    if (helper.agroItems.agroZonesVisits == null)
                                        continue;
                                    foreach (var zone in helper.agroItems.agroZonesVisits)
                                    {
                                        if (parentFilter.agroZone != null)
                                        {
                                            if (parentFilter.agroZone.geo_id != zone.geoZone.geo_id)
                                                continue;
                                        }

                                        // When a trailer filter is set, visits without a trailer
                                        // and visits with a different trailer Uid are dropped.
                                        if (parentFilter.trailer != null )
                                        {
                                            if (zone.trailer == null)
                                                continue;
                                            if (parentFilter.trailer.Uid!= zone.trailer.Uid)
                                                continue;
                                        }

                                        var periodForVisit = new Period() { start = zone.period.start, stop = zone.period.stop, name = zone.geoZone.geo_name };

                                            var trunctatedPeriods = ReportHelper.truncatePeriods(new List<Period>() { periodForVisit }, period.start, period.stop);

                                            if (trunctatedPeriods.Count > 0)
                                            {
                                            // The DateTime values in the key are formatted with
                                            // the current culture. Example: zone 7 gives "7-"
                                            // followed by the formatted start, a dash and the
                                            // formatted stop.
                                            string key = $"{zone.geoZone.geo_id}-{trunctatedPeriods[0].start}-{trunctatedPeriods[0].stop}";
                                            if (!allayAgroZoneKeys.Contains(key))
                                            {
                                                FilterForData clone = parentFilter.Clone(false);
                                                AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                                element.component = component;
                                                element.dataFilter = clone;
                                                element.AddPeriod(trunctatedPeriods[0]);
                                                list.Add(element);
                                                element.dataFilter.AddObjectId(helper.obj);
                                                allayAgroZoneKeys.Add(key);
                                            }
                                        }   
                                       
                                    }

                                }

                                list = list.OrderBy(x => x.periodDateForSort).ToList();
                                break;

                            }
                        // Trailers: builds one element per trailer Uid for the whole report, kept
                        // in dictForTrailersPeriods. Each helper and period appends the truncated
                        // visits made with that trailer, named by trailer Name, and adds its
                        // object id when it contributed any. Visits without a trailer are ignored.
                        case "21":
                            {
                                foreach (var helper in helpers)
                                {
                                    if (parentFilter.obj != null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }

                                    helper.CountAgrozonesPeriods();
                                    // Rebuilt per helper, so it only stops one helper from
                                    // handling the same trailer twice within one period.
                                    var trailersIDs = new HashSet<ulong>();
                                    if (helper.agroItems.agroZonesVisits != null)
                                    {
                                        foreach (var zone in helper.agroItems.agroZonesVisits)
                                        {
                                            if (zone.trailer == null)
                                                continue;
                                            if (trailersIDs.Contains(zone.trailer.Uid))
                                                continue;

                                            if (parentFilter.trailer != null)
                                            {
                                                if (parentFilter.trailer.Uid != zone.trailer.Uid)
                                                    continue;
                                            }
                                            FilterForData clone = parentFilter.Clone(false);
                                            clone.trailer = zone.trailer;
                                            AbstractElementView element = null;
                                            if (dictForTrailersPeriods.ContainsKey(zone.trailer.Uid))
                                                element = dictForTrailersPeriods[zone.trailer.Uid];
                                            if (element == null )
                                            {
                                                element = AbstractElementView.GetElementByComponent(component);

                                                element.component = component;
                                                element.dataFilter = clone;
                                            }
                                            // All of this helper's visits with the same trailer
                                            // are gathered at once, which is why later visits of
                                            // that trailer are skipped through trailersIDs.
                                            var zonesTrips = helper.agroItems.agroZonesVisits.Where(x => x.trailer != null && x.trailer.Uid == zone.trailer.Uid);
                                            bool added = false;
                                            foreach (var zonePeriod in zonesTrips)
                                            {
                                                var periodForAgroZone = new Period() { start = zonePeriod.period.start, stop = zonePeriod.period.stop, name = zonePeriod.trailer.Name };

                                                var trunctatedPeriods = ReportHelper.truncatePeriods(new List<Period>() { periodForAgroZone }, period.start, period.stop);

                                                if (trunctatedPeriods.Count > 0) { element.AddPeriod(trunctatedPeriods[0]); added = true; }
                                            }

                                           
                                            
                                            trailersIDs.Add(zone.trailer.Uid);
                                            // A reused element receives this helper's object id
                                            // only if the helper added a period to it.
                                            if (added && dictForTrailersPeriods.ContainsKey(zone.trailer.Uid))
                                                element.dataFilter.AddObjectId(helper.obj);
                                            // The element is registered only if it holds at least
                                            // one period. Otherwise it is discarded, and a later
                                            // helper or period may start a new one for that
                                            // trailer.
                                            if (!dictForTrailersPeriods.ContainsKey(zone.trailer.Uid))
                                            { 
                                                if (element.periods.Count > 0 )
                                                {
                                                    dictForTrailersPeriods[zone.trailer.Uid] = element;
                                                    element.dataFilter.AddObjectId(helper.obj);
                                                    list.Add(element);
                                                }
                                           }
                                        }

                                    }

                                }

                                list = list.OrderBy(x => x.periodDateForSort).ToList();

                                break;

                            }
                        // Trailer visits: builds one element per visit with a trailer that
                        // truncates to the report period, named by trailer Name and carrying the
                        // helper's object id. Unlike mode 20, there is no deduplication.
                        case "22":
                            {
                                foreach (var helper in helpers)
                                {
                                    if (parentFilter.obj != null)
                                    {
                                        if (parentFilter.obj.oid != helper.obj.oid)
                                            continue;
                                    }


                                    helper.CountAgrozonesPeriods();
                                    // A null visit list skips the loop for that helper.
                                    if (helper.agroItems.agroZonesVisits != null)
                                    foreach (var zone in helper.agroItems.agroZonesVisits)
                                    {
                                        if (zone.trailer == null)
                                            continue;
                                        if (parentFilter.trailer != null)
                                        {
                                            if (parentFilter.trailer.Uid != zone.trailer.Uid)
                                                continue;
                                        }
                                        
                                        var periodForAgroZone = new Period() { start = zone.period.start, stop = zone.period.stop, name = zone.trailer.Name };

                                            var trunctatedPeriods = ReportHelper.truncatePeriods(new List<Period>() { periodForAgroZone }, period.start, period.stop);

                                            if (trunctatedPeriods.Count > 0)
                                            {
                                                FilterForData clone = parentFilter.Clone(false);
                                                AbstractElementView element = AbstractElementView.GetElementByComponent(component);

                                                element.component = component;
                                                element.dataFilter = clone;
                  
                                                element.periods.Add(trunctatedPeriods[0]);
                                                element.dataFilter.AddObjectId(helper.obj);
                                                list.Add(element);
                                            }
                                        }  


                                }

                                // Sorted by periodDateForSort after each report period.
                                list = list.OrderBy(x => x.periodDateForSort).ToList();

                                break;

                            }
                    }
                }
                

            }
            // Ids other than "1" that match no case fall through every period and give an empty
            // list.
            return list;
        }

       
    }
}
