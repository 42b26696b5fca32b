/*
 * Builds a per-language catalog of report columns and computes each column's cell values, chart
 * series and totals from data that a ReportHelper has loaded for one tracked object. GetAll
 * creates and caches one shared list per language, and every other method decides what to do by
 * switching on sysName. Instances read back from JSON lack sysName and typeForTotal, so
 * RefillSysName copies them from the catalog by id. PrepareDataForReport asks a helper to load the
 * track, periods and sensor caches a column needs; GetValueByPeriod or GetValueForChartByPeriod
 * then read those results for a list of periods, so preparation has to come first.
 * GetFormattedValue turns the resulting number into text, and CountTotal folds row values into a
 * column total.
 */
using NORTALIN.Base;
using NORTALIN.ReportStructure;
using NORTALIN.Sensors;
using NORTALIN.Web;
using static NORTALIN.FMUsers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// One report column definition. id, name, flags and format go through JSON; sysName,
    /// typeForTotal and GroupsIds stay server-side. GetAll hands the same instances to every caller
    /// asking for one language, so per-report changes belong on a Clone rather than on catalog
    /// entries.
    /// </summary>
    public class DataSource
    {
        /// <summary>
        /// String key of the catalog entry, from "1" to "73" in GetAll. RefillSysName matches on it
        /// exactly, so a saved column computes nothing unless its id equals a catalog id.
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// Display text, already translated into the language GetAll was called with.
        /// </summary>
        public string name { get; set; }


        /// <summary>
        /// GetAll sets this only on the entries whose sysName ends in "_chart", which are the
        /// sysNames GetValueForChartByPeriod builds series for.
        /// </summary>
        public bool canAddToChart { get; set; } = false;
        /// <summary>
        /// No GetAll entry sets this flag or canAddToFormula; they only pass through JSON and
        /// Clone.
        /// </summary>
        public bool isFormula { get; set; } = false;
        public bool canAddToFormula { get; set; } = false;

        /// <summary>
        /// Key passed to TypeFormat.GetById in GetFormattedValue. This property, not type, decides
        /// how a value is rendered. No GetAll entry sets it.
        /// </summary>
        public string format { get; set; }
        /// <summary>
        /// Value kind of the entry: "number", "timespan", "datetime" or unset. For timespan entries
        /// GetValueByPeriod produces seconds, and for datetime entries it produces seconds since
        /// DateTime.MinValue.
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// Becomes the last part of a sensor cache key whenever the helper's default sensor is
        /// used, for example "15-speed-3" for sensor 15 at index 3. PrepareDataForReport also
        /// passes it to the helper's chart loaders.
        /// </summary>
        public int index { get; set; }
        public bool showChartLegend { get; set; } = false;

        public string formula { get; set; }
        /// <summary>
        /// Clone assigns this list by reference, so a clone and its source share one list object.
        /// </summary>
        public List<string> filters { get; set; } = new List<string>();

        /// <summary>
        /// Key that every switch in this class dispatches on. It is excluded from JSON, so a
        /// deserialized entry starts with it null until RefillSysName fills it.
        /// </summary>
        [JsonIgnore]
        public string sysName;
        /// <summary>
        /// Selects how CountTotal folds row values into a column total; None leaves the total
        /// unchanged. It is excluded from JSON and restored together with sysName.
        /// </summary>
        [JsonIgnore]
        private TotalValueType typeForTotal = TotalValueType.None;
        /// <summary>
        /// Group ids of the entry. The default {"6"} stays in effect for catalog entries that set
        /// no set of their own: driver, parking_fuel, geozone_name and packets_count.
        /// </summary>
        [JsonIgnore]
        public HashSet<string> GroupsIds = new HashSet<string>() { "6" };
        /// <summary>
        /// Aggregation kinds understood by CountTotal. Summ adds, Average keeps a running mean,
        /// First and Last keep an end value, and Max and Min keep an extreme.
        /// </summary>
        private enum TotalValueType
        {
            None,
            Summ,
            Average,
            Last,
            First,
            Max,
            Min
        }

        /// <summary>
        /// Per-language catalog cache. GetAll fills it lazily and nothing clears it. Each key maps
        /// to one list that every caller for that language receives, and all access goes through a
        /// lock on this dictionary.
        /// </summary>
        [JsonIgnore]
        static Dictionary<string, List<DataSource>> AllDataSourcesByLanguage = new Dictionary<string, List<DataSource>>();

        /// <summary>
        /// Copies the JSON properties plus sysName and typeForTotal into a new instance. filters is
        /// assigned rather than copied, so adding a filter to the clone also adds it to the source
        /// entry's list.
        /// </summary>
        public DataSource Clone()
        {
            var clone = new DataSource
            {
                canAddToChart = canAddToChart,
                canAddToFormula = canAddToFormula,
                filters = filters,
                format = format,
                formula = formula,
                id = id,
                index = index,
                isFormula = isFormula,
                name = name,
                showChartLegend = showChartLegend,
                sysName = sysName,
                type = type,
                typeForTotal = typeForTotal
            };
            return clone;
        }
        /// <summary>
        /// Returns the catalog for a language and builds it on first request. Only name depends on
        /// the language; id, type, sysName, GroupsIds and typeForTotal are the same in every
        /// language's list, which is why RefillSysName can use any one of them. Repeated calls with
        /// the same language return the very same list instance.
        /// </summary>
        public static List<DataSource> GetAll(string language)
        {
            // The check, build and Add all run under one lock. Two threads asking for a new
            // language at once therefore cannot both build a list, and Add cannot throw on a
            // duplicate key.
            lock (AllDataSourcesByLanguage)
            {
            if (!AllDataSourcesByLanguage.ContainsKey(language))
            {
                var allDataSources = new List<DataSource>();
                // List order here is the order callers see. Ids are strings compared exactly, so
                // "1" and "01" are different ids.
                allDataSources.Add(new DataSource()
                {
                    id = "1",
                    name = NORTALIN.Web.WebStatic.lang.translate("Mileage", language),
                    type = "number",
                    sysName = "dist",
                    GroupsIds= new HashSet<string>() { "2" },
                    typeForTotal= TotalValueType.Summ
                });
                // period_name has no type and no typeForTotal. GetValueByPeriod returns the first
                // period's name as text, and CountTotal leaves totals unchanged for this column.
                allDataSources.Add(new DataSource()
                {
                    id = "2",
                    name = NORTALIN.Web.WebStatic.lang.translate("period_name", language),
                    sysName = "period_name",
                    GroupsIds = new HashSet<string>() { "4" }
                });
                // Sums stop minus start over the row's periods, in seconds; Summ adds those
                // seconds across rows.
                allDataSources.Add(new DataSource()
                {
                    id = "3",
                    name = NORTALIN.Web.WebStatic.lang.translate("Duration", language),
                    type = "timespan",
                    sysName = "duration",
                    GroupsIds = new HashSet<string>() { "4" },
                    typeForTotal = TotalValueType.Summ

                });
                allDataSources.Add(new DataSource()
                {
                    id = "4",
                    name = NORTALIN.Web.WebStatic.lang.translate("TimeDriving", language),
                    type = "timespan",
                    sysName = "run_time",
                    GroupsIds = new HashSet<string>() { "2" },
                    typeForTotal = TotalValueType.Summ
                });
                allDataSources.Add(new DataSource()
                {
                    id = "5",
                    name = NORTALIN.Web.WebStatic.lang.translate("Object", language),
                    sysName = "obj_name",
                    GroupsIds = new HashSet<string>() { "1" }
                });
                // Datetime entries hold seconds since DateTime.MinValue. First keeps the first
                // non-zero row value in a total, and Last keeps the last row folded in.
                allDataSources.Add(new DataSource()
                {
                    id = "6",
                    name = NORTALIN.Web.WebStatic.lang.translate("BeginPeriod", language),
                    type = "datetime",
                    sysName = "start_period",
                    GroupsIds = new HashSet<string>() { "4" },
                    typeForTotal = TotalValueType.First
                });
                allDataSources.Add(new DataSource()
                {
                    id = "7",
                    name = NORTALIN.Web.WebStatic.lang.translate("EndPeriod", language),
                    type = "datetime",
                    sysName = "stop_period",
                    GroupsIds = new HashSet<string>() { "4" },
                    typeForTotal = TotalValueType.Last
                });
                allDataSources.Add(new DataSource()
                {
                    id = "8",
                    name = NORTALIN.Web.WebStatic.lang.translate("station_time", language),
                    type = "timespan",
                    sysName = "stop_time",
                    GroupsIds = new HashSet<string>() { "2" },
                    typeForTotal = TotalValueType.Summ

                });
                allDataSources.Add(new DataSource()
                {
                    id = "9",
                    name = NORTALIN.Web.WebStatic.lang.translate("PhoneNumber", language),
                    sysName = "phone",
                    GroupsIds = new HashSet<string>() { "1" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "10",
                    name = NORTALIN.Web.WebStatic.lang.translate("IMEI", language),
                    sysName = "imei",
                    GroupsIds = new HashSet<string>() { "1" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "11",
                    name = NORTALIN.Web.WebStatic.lang.translate("state_number", language),
                    sysName = "state_number",
                    GroupsIds = new HashSet<string>() { "1" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "12",
                    name = NORTALIN.Web.WebStatic.lang.translate("time_idle", language),
                    type = "timespan",
                    sysName = "idle_time",
                    GroupsIds = new HashSet<string>() { "2" },
                    typeForTotal = TotalValueType.Summ
                });
                allDataSources.Add(new DataSource()
                {
                    id = "13",
                    name = NORTALIN.Web.WebStatic.lang.translate("TimeMoveBeg", language),
                    type = "datetime",
                    sysName = "start_move_time",
                    GroupsIds = new HashSet<string>() { "2" },
                    typeForTotal = TotalValueType.First
                });
                allDataSources.Add(new DataSource()
                {
                    id = "14",
                    name = NORTALIN.Web.WebStatic.lang.translate("TimeMoveEnd", language),
                    type = "datetime",
                    sysName = "stop_move_time",
                    GroupsIds = new HashSet<string>() { "2" },
                    typeForTotal = TotalValueType.Last
                });
                // Address entries return text before any number is built, so their row value in
                // GetValueByPeriod's doubleVal is 0 despite First and Last.
                allDataSources.Add(new DataSource()
                {
                    id = "15",
                    name = NORTALIN.Web.WebStatic.lang.translate("start_address", language),
                    sysName = "start_address",
                    GroupsIds = new HashSet<string>() { "4" },
                    typeForTotal = TotalValueType.First

                });
                allDataSources.Add(new DataSource()
                {
                    id = "16",
                    name = NORTALIN.Web.WebStatic.lang.translate("stop_address", language),
                    sysName = "stop_address",
                    GroupsIds = new HashSet<string>() { "4" },
                    typeForTotal = TotalValueType.Last
                });
                allDataSources.Add(new DataSource()
                {
                    id = "17",
                    name = NORTALIN.Web.WebStatic.lang.translate("TotalConsumption_l", language),
                    type = "number",
                    sysName = "all_fuel",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Summ

                });
                allDataSources.Add(new DataSource()
                {
                    id = "18",
                    name = NORTALIN.Web.WebStatic.lang.translate("ConsumptionToMovement_l", language),
                    type = "number",
                    sysName = "run_fuel",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Summ

                });
                allDataSources.Add(new DataSource()
                {
                    id = "19",
                    name = NORTALIN.Web.WebStatic.lang.translate("idle_fuel", language),
                    type = "number",
                    sysName = "idle_fuel",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Summ

                });
                allDataSources.Add(new DataSource()
                {
                    id = "20",
                    name = NORTALIN.Web.WebStatic.lang.translate("start_fuel_level", language),
                    type = "number",
                    sysName = "start_fuel_level",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.First

                });
                allDataSources.Add(new DataSource()
                {
                    id = "21",
                    name = NORTALIN.Web.WebStatic.lang.translate("stop_fuel_level", language),
                    type = "number",
                    sysName = "stop_fuel_level",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Last

                });
                // Ratio entries use Average, so a column total is the mean of the row ratios, not
                // a ratio recomputed from summed consumption and distance.
                allDataSources.Add(new DataSource()
                {
                    id = "22",
                    name = NORTALIN.Web.WebStatic.lang.translate("avg_dist_run_fuel", language),
                    type = "number",
                    sysName = "avg_dist_run_fuel",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Average

                });
                allDataSources.Add(new DataSource()
                {
                    id = "23",
                    name = NORTALIN.Web.WebStatic.lang.translate("avg_time_run_fuel", language),
                    type = "number",
                    sysName = "avg_time_run_fuel",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Average

                });
                allDataSources.Add(new DataSource()
                {
                    id = "24",
                    name = NORTALIN.Web.WebStatic.lang.translate("avg_idle_fuel", language),
                    type = "number",
                    sysName = "avg_idle_fuel",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Average

                });
                allDataSources.Add(new DataSource()
                {
                    id = "25",
                    name = NORTALIN.Web.WebStatic.lang.translate("avg_all_fuel", language),
                    type = "number",
                    sysName = "avg_all_fuel",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Average

                });
                allDataSources.Add(new DataSource()
                {
                    id = "26",
                    name = NORTALIN.Web.WebStatic.lang.translate("drains", language),
                    type = "number",
                    sysName = "drains",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Summ

                });
                allDataSources.Add(new DataSource()
                {
                    id = "27",
                    name = NORTALIN.Web.WebStatic.lang.translate("fuelings", language),
                    type = "number",
                    sysName = "fuelings",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Summ

                });
                // motohours has no typeForTotal, so CountTotal returns the total it receives
                // unchanged.
                allDataSources.Add(new DataSource()
                {
                    id = "28",
                    name = NORTALIN.Web.WebStatic.lang.translate("MotoHours", language),
                    type = "timespan",
                    sysName = "motohours",
                    GroupsIds = new HashSet<string>() { "2" }

                });
                allDataSources.Add(new DataSource()
                {
                    id = "29",
                    name = NORTALIN.Web.WebStatic.lang.translate("avg_all_moto_fuel", language),
                    type = "number",
                    sysName = "avg_all_moto_fuel",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Average

                });
                // Max keeps the highest row value in the total, and GetValueByPeriod also takes
                // the maximum over the row's periods.
                allDataSources.Add(new DataSource()
                {
                    id = "30",
                    name = NORTALIN.Web.WebStatic.lang.translate("max_speed", language),
                    type = "number",
                    sysName = "max_speed",
                    GroupsIds = new HashSet<string>() { "2" },
                    typeForTotal = TotalValueType.Max

                });
                allDataSources.Add(new DataSource()
                {
                    id = "31",
                    name = NORTALIN.Web.WebStatic.lang.translate("avg_speed", language),
                    type = "number",
                    sysName = "avg_speed",
                    GroupsIds = new HashSet<string>() { "2" },
                    typeForTotal = TotalValueType.Average

                });
                // obj_count has no type. GetValueByPeriod adds one for each helper whose object
                // matches the row, and Summ adds those counts across rows.
                allDataSources.Add(new DataSource()
                {
                    id = "32",
                    name = NORTALIN.Web.WebStatic.lang.translate("obj_count", language),
                    type = null,
                    sysName = "obj_count",
                    GroupsIds = new HashSet<string>() { "1" },
                    typeForTotal = TotalValueType.Summ
                });
                // Names only a sensor chosen by the row's filter; otherwise the cell is empty.
                allDataSources.Add(new DataSource()
                {
                    id = "33",
                    name = NORTALIN.Web.WebStatic.lang.translate("sensor_name", language),
                    sysName = "sensor_name",
                    GroupsIds = new HashSet<string>() { "7" }
                });
                // Needs the previous report row, which GetValueByPeriod reads through the
                // ColumnView it receives; it has no total.
                allDataSources.Add(new DataSource()
                {
                    id = "34",
                    name = NORTALIN.Web.WebStatic.lang.translate("dist_from_prev_period", language),
                    type = "number",
                    sysName = "dist_from_prev_period",
                    GroupsIds = new HashSet<string>() { "2" }

                });
                // driver sets no GroupsIds, so it keeps the default {"6"}. It also has no type and
                // no total.
                allDataSources.Add(new DataSource()
                {
                    id = "35",
                    name = NORTALIN.Web.WebStatic.lang.translate("Driver", language),
                    sysName = "driver"

                });
                allDataSources.Add(new DataSource()
                {
                    id = "36",
                    name = NORTALIN.Web.WebStatic.lang.translate("FuelDistribAllVolume", language),
                    type = "number",
                    sysName = "fuel_distrib",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Summ

                });
                allDataSources.Add(new DataSource()
                {
                    id = "37",
                    name = NORTALIN.Web.WebStatic.lang.translate("distrib_start_fuel_level", language),
                    type = "number",
                    sysName = "distrib_start_fuel_level",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.First

                });
                allDataSources.Add(new DataSource()
                {
                    id = "38",
                    name = NORTALIN.Web.WebStatic.lang.translate("distrib_stop_fuel_level", language),
                    type = "number",
                    sysName = "distrib_stop_fuel_level",
                    GroupsIds = new HashSet<string>() { "3" },
                    typeForTotal = TotalValueType.Last

                });
                allDataSources.Add(new DataSource()
                {
                    id = "39",
                    name = NORTALIN.Web.WebStatic.lang.translate("Group", language),
                    sysName = "group_name",
                    GroupsIds = new HashSet<string>() { "1" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "40",
                    name = NORTALIN.Web.WebStatic.lang.translate("Company", language),
                    sysName = "company_name",
                    GroupsIds = new HashSet<string>() { "1" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "41",
                    name = NORTALIN.Web.WebStatic.lang.translate("TypeTermimal", language),
                    sysName = "terminal_type",
                    GroupsIds = new HashSet<string>() { "1" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "42",
                    name = NORTALIN.Web.WebStatic.lang.translate("property_obj_descr_name", language),
                    sysName = "obj_descr",
                    GroupsIds = new HashSet<string>() { "1" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "43",
                    name = NORTALIN.Web.WebStatic.lang.translate("property_vin_code_name", language),
                    sysName = "vin_code",
                    GroupsIds = new HashSet<string>() { "1" }
                });
                // Chart entries set canAddToChart and carry no type. GetValueByPeriod has no case
                // for their sysNames and returns a formatted 0 for them; their data comes through
                // GetValueForChartByPeriod.
                allDataSources.Add(new DataSource()
                {
                    id = "44",
                    name = NORTALIN.Web.WebStatic.lang.translate("sensor_dut_name", language),
                    sysName = "dut_chart",
                    canAddToChart = true,
                    GroupsIds = new HashSet<string>() { "8" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "46",
                    name = NORTALIN.Web.WebStatic.lang.translate("sensor_speedcontrol_name", language),
                    sysName = "speed_chart",
                    canAddToChart = true,
                    GroupsIds = new HashSet<string>() { "8" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "47",
                    name = NORTALIN.Web.WebStatic.lang.translate("sensor_ign_name", language),
                    sysName = "ign_chart",
                    canAddToChart = true,
                    GroupsIds = new HashSet<string>() { "8" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "48",
                    name = NORTALIN.Web.WebStatic.lang.translate("sensor_gps_name", language),
                    sysName = "gps_chart",
                    canAddToChart = true,
                    GroupsIds = new HashSet<string>() { "8" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "49",
                    name = NORTALIN.Web.WebStatic.lang.translate("sensor_gsm_name", language),
                    sysName = "gsm_chart",
                    canAddToChart = true,
                    GroupsIds = new HashSet<string>() { "8" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "50",
                    name = NORTALIN.Web.WebStatic.lang.translate("sensor_extpwr_name", language),
                    sysName = "extpwr_chart",
                    canAddToChart = true,
                    GroupsIds = new HashSet<string>() { "8" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "51",
                    name = NORTALIN.Web.WebStatic.lang.translate("sensor_intpwr_name", language),
                    sysName = "intpwr_chart",
                    canAddToChart = true,
                    GroupsIds = new HashSet<string>() { "8" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "52",
                    name = NORTALIN.Web.WebStatic.lang.translate("property_obj_type_name", language),
                    sysName = "obj_type",
                    GroupsIds = new HashSet<string>() { "1" }
                });
                // parking_fuel sets no GroupsIds and keeps the default {"6"}.
                allDataSources.Add(new DataSource()
                {
                    id = "53",
                    name = NORTALIN.Web.WebStatic.lang.translate("ConsumptionAtParking_l", language),
                    type = "number",
                    sysName = "parking_fuel",
                    typeForTotal = TotalValueType.Summ

                });
                allDataSources.Add(new DataSource()
                {
                    id = "54",
                    name = NORTALIN.Web.WebStatic.lang.translate("MinTemp", language),
                    type = "number",
                    sysName = "min_temp",
                    GroupsIds = new HashSet<string>() { "7" },
                    typeForTotal = TotalValueType.Min

                });
                allDataSources.Add(new DataSource()
                {
                    id = "55",
                    name = NORTALIN.Web.WebStatic.lang.translate("MaxTemp", language),
                    type = "number",
                    sysName = "max_temp",
                    GroupsIds = new HashSet<string>() { "7" },
                    typeForTotal = TotalValueType.Max

                });
                allDataSources.Add(new DataSource()
                {
                    id = "56",
                    name = NORTALIN.Web.WebStatic.lang.translate("AvgTemp", language),
                    type = "number",
                    sysName = "avg_temp",
                    GroupsIds = new HashSet<string>() { "7" },
                    typeForTotal = TotalValueType.Average

                });
                // Counts work periods of additional equipment; type is null and Summ adds the
                // counts across rows.
                allDataSources.Add(new DataSource()
                {
                    id = "57",
                    name = NORTALIN.Web.WebStatic.lang.translate("AddEquipNumber", language),
                    type = null,
                    sysName = "addequip_work_number",
                    GroupsIds = new HashSet<string>() { "7" },
                    typeForTotal = TotalValueType.Summ
                });
                allDataSources.Add(new DataSource()
                {
                    id = "58",
                    name = NORTALIN.Web.WebStatic.lang.translate("property_therm_name", language),
                    sysName = "therm_chart",
                    canAddToChart = true,
                    GroupsIds = new HashSet<string>() { "8" }
                });
                allDataSources.Add(new DataSource()
                {
                    id = "59",
                    name = NORTALIN.Web.WebStatic.lang.translate("sensor_addequip_name", language),
                    sysName = "addequip_chart",
                    canAddToChart = true,
                    GroupsIds = new HashSet<string>() { "8" }
                }
                );
                // geozone_name has neither a type nor GroupsIds of its own; its cell is text built
                // from zone names.
                allDataSources.Add(new DataSource()
                {
                    id = "60",
                    name = NORTALIN.Web.WebStatic.lang.translate("zone_name", language),
                    sysName = "geozone_name"
                });
                // Number of stored records in the period, from GetPacketsCount; Summ adds them
                // across rows.
                allDataSources.Add(new DataSource()
                {
                    id = "61",
                    name = NORTALIN.Web.WebStatic.lang.translate("AllPackets", language),
                    type = null,
                    sysName = "packets_count",
                    typeForTotal = TotalValueType.Summ
                });
                allDataSources.Add(new DataSource()
                {
                    id = "62",
                    name = NORTALIN.Web.WebStatic.lang.translate("add_equip_time", language),
                    type = "timespan",
                    sysName = "addequip_work_time",
                    GroupsIds = new HashSet<string>() { "7" },
                    typeForTotal = TotalValueType.Summ
                });
                allDataSources.Add(new DataSource()
                {
                    id = "63",
                    name = NORTALIN.Web.WebStatic.lang.translate("AgroZoneName", language),
                    sysName = "agrozone_name",
                    GroupsIds = new HashSet<string>() { "5" },
                });
                allDataSources.Add(new DataSource()
                {
                    id = "64",
                    name = NORTALIN.Web.WebStatic.lang.translate("Agriculture", language),
                    sysName = "agrozone_culture",
                    GroupsIds = new HashSet<string>() { "5" },
                });
                allDataSources.Add(new DataSource()
                {
                    id = "65",
                    name = NORTALIN.Web.WebStatic.lang.translate("Trailer", language),
                    sysName = "trailer_name",
                    GroupsIds = new HashSet<string>() { "5" },
                });
                allDataSources.Add(new DataSource()
                {
                    id = "66",
                    name = NORTALIN.Web.WebStatic.lang.translate("TrailerWidth", language),
                    type = "number",
                    sysName = "trailer_width",
                    GroupsIds = new HashSet<string>() { "5" },
                    typeForTotal = TotalValueType.Last
                });
                // The name joins two translations as "{area} ({unit})", so the label changes with
                // either translation key.
                allDataSources.Add(new DataSource()
                {
                    id = "67",
                    name = string.Format("{0} ({1})" ,NORTALIN.Web.WebStatic.lang.translate("AgrozoneArea", language),NORTALIN.Web.WebStatic.lang.translate("UnitAreaHa", language)),
                    type = "number",
                    sysName = "agrozone_square",
                    GroupsIds = new HashSet<string>() { "5" },
                    typeForTotal = TotalValueType.Last
                });
                allDataSources.Add(new DataSource()
                {
                    id = "68",
                    name = string.Format("{0} ({1})", NORTALIN.Web.WebStatic.lang.translate("WorkedArea", language), NORTALIN.Web.WebStatic.lang.translate("UnitAreaHa", language)),
                    type = "number",
                    sysName = "agrozone_worked_square",
                    GroupsIds = new HashSet<string>() { "5" },
                    typeForTotal = TotalValueType.Summ
                });
                // The percentage is summed per visit within a period, across periods within a row,
                // and across rows through Summ.
                allDataSources.Add(new DataSource()
                {
                    id = "69",
                    name = string.Format("{0} (%)", NORTALIN.Web.WebStatic.lang.translate("WorkedArea", language)),
                    type = "number",
                    sysName = "agrozone_worked_square_percent",
                    GroupsIds = new HashSet<string>() { "5" },
                    typeForTotal = TotalValueType.Summ
                });
                allDataSources.Add(new DataSource()
                {
                    id = "70",
                    name = string.Format("{0}",NORTALIN.Web.WebStatic.lang.translate("WorkedDistance", language)),
                    type = "number",
                    sysName = "agrozone_worked_distance",
                    GroupsIds = new HashSet<string>() { "5" },
                    typeForTotal = TotalValueType.Summ
                });
                allDataSources.Add(new DataSource()
                {
                    id = "71",
                    name = string.Format("{0}", NORTALIN.Web.WebStatic.lang.translate("CostWork", language)),
                    type = "number",
                    sysName = "agrozone_worked_cost",
                    GroupsIds = new HashSet<string>() { "5" },
                    typeForTotal = TotalValueType.Summ
                });
                // fuel_1ha has no typeForTotal, so totals for it stay unchanged.
                allDataSources.Add(new DataSource()
                {
                    id = "72",
                    name = string.Format("{0}", NORTALIN.Web.WebStatic.lang.translate("FuelBy1Ha", language)),
                    type = "number",
                    sysName = "fuel_1ha",
                    GroupsIds = new HashSet<string>() { "5" },
                });
                allDataSources.Add(new DataSource()
                {
                    id = "73",
                    name = string.Format("{0} ({1})", NORTALIN.Web.WebStatic.lang.translate("WorkedAreaOverlayed", language), NORTALIN.Web.WebStatic.lang.translate("UnitAreaHa", language)),
                    type = "number",
                    sysName = "agrozone_worked_square_overlayed",
                    GroupsIds = new HashSet<string>() { "5" },
                    typeForTotal = TotalValueType.Summ
                });




                // The list is added only after every entry is built and while the lock is still
                // held, so no other thread sees a half-built catalog.
                AllDataSourcesByLanguage.Add(language, allDataSources);
            }

            return AllDataSourcesByLanguage[language];
            }
        }
        /// <summary>
        /// Restores sysName and typeForTotal on an instance that arrived through JSON. An instance
        /// that already has a sysName is left alone. An id with no catalog match leaves both fields
        /// unchanged, so the column falls through every switch and gives 0 or empty text. The
        /// "ru-ru" catalog is used only for these language-independent fields, and calling GetAll
        /// builds it if nobody has yet.
        /// </summary>
        internal void RefillSysName()
        {
            if (!string.IsNullOrEmpty(sysName))
                return;
            var allDataSources = GetAll("ru-ru");
            var child = allDataSources.FirstOrDefault(x => x.id == id);
            if (child != null)
            {
                sysName = child.sysName;
                typeForTotal = child.typeForTotal;
            }
        }

        /// <summary>
        /// Tells the helper which source data this column needs; it computes no value itself.
        /// sysName must already be set, because this method does not call RefillSysName: a null
        /// sysName matches no case and nothing is loaded.
        /// </summary>
        public void PrepareDataForReport(ReportHelper helper)
        {
            switch (sysName)
            {
                // Distance-based columns need only the track. GetDistance and GetMaxSpeed return 0
                // while helper.track is still null.
                case "dist":
                case "max_speed":
                case "dist_from_prev_period":
                    helper.GetTrack();
                    break;
                // avg_speed divides track distance by movement time, so it needs both the track
                // and the movement periods.
                case "avg_speed":
                    helper.GetTrack();
                    helper.GetMovesAndStopsPeriods();
                    break;
                // run_time reads helper.movesPeriods and stop_time reads helper.stopsPeriods.
                // stop_time returns empty text when stopsPeriods is null.
                case "run_time":
                case "stop_time":
                    helper.GetMovesAndStopsPeriods();
                    break;
                case "idle_time":
                    // idle_time and avg_idle_fuel read helper.idleIgnitionPeriods, which this call
                    // loads.
                    helper.GetIdlePeriods();
                    break;
                case "motohours":
                    // motohours and avg_all_moto_fuel read helper.ignitionPeriods.
                    helper.GetIgnPeriods();
                    break;
                case "start_move_time":
                case "stop_move_time":
                    helper.GetMovesAndStopsPeriods();
                    break;
                // GetFuelData receives this instance. The fuel columns later find their data
                // through GetFuelSensorCacheKey, whose default-sensor key ends in this.index.
                case "all_fuel":
                case "drt_chart":
                    helper.GetFuelData(this);
                    break;
                // Fuel levels, refuelings, drains and the level chart are loaded by GetRefuelData
                // and read back through GetRefuelingSensorCacheKey.
                case "start_fuel_level":
                case "stop_fuel_level":
                case "fuelings":
                case "drains":
                case "dut_chart":
                    helper.GetRefuelData(this);
                    break;
                // Movement, idle and parking fuel splits load the movement periods as well as the
                // fuel data.
                case "run_fuel":
                case "idle_fuel":
                case "avg_time_run_fuel":
                case "parking_fuel":
                    helper.GetFuelData(this);
                    helper.GetMovesAndStopsPeriods();
                    break;
                // Per-distance fuel ratios divide by track distance, so they need the track as
                // well.
                case "avg_dist_run_fuel":
                case "avg_all_fuel":
                    helper.GetFuelData(this);
                    helper.GetMovesAndStopsPeriods();
                    helper.GetTrack();
                    break;
                case "avg_idle_fuel":
                    helper.GetFuelData(this);
                    helper.GetIdlePeriods();
                    break;
                case "avg_all_moto_fuel":
                    helper.GetFuelData(this);
                    helper.GetIgnPeriods();
                    break;
                // Fuel per hectare combines fuel data with the agricultural zone visits that
                // CountAgrozonesPeriods prepares.
                case "fuel_1ha":
                    helper.GetFuelData(this);
                    helper.CountAgrozonesPeriods();
                    break;
                // Distribution columns read cache entries keyed through
                // GetFuelDistribSensorCacheKey.
                case "fuel_distrib":
                case "distrib_start_fuel_level":
                case "distrib_stop_fuel_level":
                    helper.CountAllFuelDistributions();
                    break;
                case "driver":
                    helper.CountAllDriversPeriods();
                    break;
                // Chart loaders receive this.index, the same number that ends default sensor cache
                // keys.
                case "speed_chart":
                    helper.GetSpeedChart(index);
                    break;
                case "ign_chart":
                    helper.GetIgnChart(index);
                    break;
                case "gps_chart":
                    helper.GetGPSChart(index);
                    break;
                case "gsm_chart":
                    helper.GetGSMChart(index);
                    break;
                case "extpwr_chart":
                    helper.GetExtPwrChart(index);
                    break;
                case "intpwr_chart":
                    helper.GetIntPwrChart(index);
                    break;
                // All temperature columns and the temperature chart share a load of every "therm"
                // sensor. The Boolean argument is the only difference from the
                // additional-equipment load below.
                case "min_temp":
                case "max_temp":
                case "avg_temp":
                case "therm_chart":
                    helper.GetDataForAllSensorsByReportType("therm", false);
                    break;
                case "addequip_work_number":
                case "addequip_chart":
                case "addequip_work_time":
                    helper.GetDataForAllSensorsByReportType("addequip", true);
                    break;
                // All agricultural zone and trailer columns read helper.agroItems.agroZonesVisits,
                // which this call prepares.
                case "agrozone_name":
                case "agrozone_culture":
                case "trailer_name":
                case "trailer_width":
                case "agrozone_square":
                case "agrozone_worked_square":
                case "agrozone_worked_square_percent":
                case "agrozone_worked_distance":
                case "agrozone_worked_cost":
                case "agrozone_worked_square_overlayed":
                    helper.CountAgrozonesPeriods();
                    break;
            }
        }

        /// <summary>
        /// Builds the key under which the helper's sensor cache holds fuel data, as
        /// "{sensor_id}-fuel-{suffix}", and returns the chosen sensor's name. A filter whose sensor
        /// is of type "fuel" wins and gets a literal 0 suffix, for example "12-fuel-0". Otherwise
        /// the helper's default fuel sensor is used with this.index, for example "7-fuel-2". With
        /// neither, both the key and sensorName are empty strings.
        /// </summary>
        internal string GetFuelSensorCacheKey(ReportHelper helper, FilterForData dataFilter, out string sensorName)
        {
            sensorName = "";
            if (dataFilter.sensorType == "fuel")
            {
                sensorName = dataFilter.sensor.SensorName;
                return $"{dataFilter.sensor.sensor_id}-fuel-{0}";
            }    
            if (helper.fuelSensorDefault != null)
            {
                sensorName = helper.fuelSensorDefault.SensorName;
                return $"{helper.fuelSensorDefault.sensor_id}-fuel-{index}";
            }

            return "";
        }
        /// <summary>
        /// Uses the same selection as GetFuelSensorCacheKey but with refuelSensorDefault and
        /// "refuel" in the key. A filter sensor of type "fuel" applies here too, so one filter
        /// sensor serves both kinds, for example "12-refuel-0".
        /// </summary>
        public string GetRefuelingSensorCacheKey(ReportHelper helper, FilterForData dataFilter, out string sensorName)
        {
            sensorName = "";
            if (dataFilter.sensorType == "fuel")
            {
                sensorName = dataFilter.sensor.SensorName;
                return $"{dataFilter.sensor.sensor_id}-refuel-{0}";
            }
            if (helper.refuelSensorDefault != null)
            {
                sensorName = helper.refuelSensorDefault.SensorName;
                return $"{helper.refuelSensorDefault.sensor_id}-refuel-{index}";
            }
            return "";
        }

        /// <summary>
        /// Key for fuel distribution data. It matches filter sensors of type "distr" and, unlike
        /// the other key builders, returns no sensor name.
        /// </summary>
        public string GetFuelDistribSensorCacheKey(ReportHelper helper, FilterForData dataFilter)
        {
            if (dataFilter.sensorType == "distr")
            {
                return $"{dataFilter.sensor.sensor_id}-distr-{0}";
            }
            if (helper.fuelDistribSensorDefault != null)
            {
                return $"{helper.fuelDistribSensorDefault.sensor_id}-distr-{index}";
            }
            return "";
        }

        /// <summary>
        /// Generic form used for "therm" and "addequip". A filter sensor of the same type gives
        /// "{id}-{reportType}-0". Otherwise getSensor4Report on the helper object's reports manager
        /// is asked for a sensor of that type, giving "{id}-{reportType}-{index}". The fallback
        /// sensor is looked up on every call rather than read from a helper field.
        /// </summary>
        public string GetSensorCacheKeyByReportType(ReportHelper helper, FilterForData dataFilter, out string sensorName, string reportType)
        {
            sensorName = "";
            if (dataFilter.sensorType == reportType)
            {
                sensorName = dataFilter.sensor.SensorName;
                return $"{dataFilter.sensor.sensor_id}-{reportType}-{0}";
            }
            var sens = helper.obj.reports_manager.getSensor4Report(reportType);
            if (sens != null)
            {
                sensorName = sens.SensorName;
                return $"{sens.sensor_id}-{reportType}-{index}";
            }
            return "";
        }

        /// <summary>
        /// Same pattern for speed sensors using helper.speedSens. When nothing matches it returns
        /// sensorName, which is still "", so the key is empty just as in the fuel variants.
        /// </summary>
        public string GetSpeedSensorCacheKey(ReportHelper helper, FilterForData dataFilter, out string sensorName)
        {
            sensorName = "";
            if (dataFilter.sensorType == "speed")
            {
                sensorName = dataFilter.sensor.SensorName;

                return $"{dataFilter.sensor.sensor_id}-speed-{0}";
            }
            if (helper.speedSens != null)
            {
                sensorName = helper.speedSens.SensorName;
                return $"{helper.speedSens.sensor_id}-speed-{index}";
            }
            return sensorName;
        }
        /// <summary>
        /// GPS variant of the same pattern, using helper.gpsSens and "gps" in the key.
        /// </summary>
        public string GetGPSSensorCacheKey(ReportHelper helper, FilterForData dataFilter, out string sensorName)
        {
            sensorName = "";
            if (dataFilter.sensorType == "gps")
            {
                sensorName = dataFilter.sensor.SensorName;
                return $"{dataFilter.sensor.sensor_id}-gps-{0}";
            }
            if (helper.gpsSens != null)
            {
                sensorName = helper.gpsSens.SensorName;
                return $"{helper.gpsSens.sensor_id}-gps-{index}";
            }
            return sensorName;
        }
        /// <summary>
        /// GSM variant, using helper.gsmSens and "gsm" in the key.
        /// </summary>
        public string GetGSMSensorCacheKey(ReportHelper helper, FilterForData dataFilter, out string sensorName)
        {
            sensorName = "";
            if (dataFilter.sensorType == "gsm")
            {
                sensorName = dataFilter.sensor.SensorName;

                return $"{dataFilter.sensor.sensor_id}-gsm-{0}";
            }
            if (helper.gsmSens != null)
            {
                sensorName = helper.gsmSens.SensorName;
                return $"{helper.gsmSens.sensor_id}-gsm-{index}";
            }
            return sensorName;
        }
        /// <summary>
        /// External power variant, using helper.extPwr and "extpwr" in the key.
        /// </summary>
        public string GetExtPwrSensorCacheKey(ReportHelper helper, FilterForData dataFilter, out string sensorName)
        {
            sensorName = "";
            if (dataFilter.sensorType == "extpwr")
            {
                sensorName = dataFilter.sensor.SensorName;
                return $"{dataFilter.sensor.sensor_id}-extpwr-{0}";
            }
            if (helper.extPwr != null)
            {
                sensorName = helper.extPwr.SensorName;
                return $"{helper.extPwr.sensor_id}-extpwr-{index}";
            }
            return sensorName;
        }
        /// <summary>
        /// Internal power variant, using helper.intPwr and "intpwr" in the key.
        /// </summary>
        public string GetIntPwrSensorCacheKey(ReportHelper helper, FilterForData dataFilter, out string sensorName)
        {
            sensorName = "";
            if (dataFilter.sensorType == "intpwr")
            {
                sensorName = dataFilter.sensor.SensorName;
                return $"{dataFilter.sensor.sensor_id}-intpwr-{0}";
            }
            if (helper.intPwr != null)
            {
                sensorName = helper.intPwr.SensorName;
                return $"{helper.intPwr.sensor_id}-intpwr-{index}";
            }
            return sensorName;
        }
        /// <summary>
        /// Ignition variant, using helper.ignSens and "ign" in the key.
        /// </summary>
        public string GetIgnSensorCacheKey(ReportHelper helper, FilterForData dataFilter, out string sensorName)
        {
            sensorName = "";
            if (dataFilter.sensorType == "ign")
            {
                sensorName = dataFilter.sensor.SensorName;
                return $"{dataFilter.sensor.sensor_id}-ign-{0}";
            }
            if (helper.ignSens != null)
            {
                sensorName = helper.ignSens.SensorName;
                return $"{helper.ignSens.sensor_id}-ign-{index}";
            }
            return sensorName;
        }

        /// <summary>
        /// Joins the cached sensor chart points of every period into one series for a chart column.
        /// The series is empty when helper is null, when periods is empty, when sysName is not a
        /// chart entry, or when no sensor key can be built. The key builders dereference
        /// dataFilter, so it must not be null once a chart sysName is reached.
        /// </summary>
        public ApiParamValues GetValueForChartByPeriod(ReportHelper helper, List<Period> periods, FilterForData dataFilter, out string sensorName)
        {
            ApiParamValues values = new ApiParamValues();
            sensorName = "";
            if (helper == null || periods.Count == 0)
                return values;
            // Deserialized instances get their sysName here, on first use, rather than at load
            // time.
            if (string.IsNullOrEmpty(sysName))
                RefillSysName();
            string sensorCacheKey = "";
            // dut_chart uses the refueling key, which matches the GetRefuelData call
            // PrepareDataForReport makes for it.
            switch (sysName)
            {

                case "dut_chart":
                    sensorCacheKey = GetRefuelingSensorCacheKey(helper, dataFilter, out sensorName);

                    break;
                case "speed_chart":
                    sensorCacheKey = GetSpeedSensorCacheKey(helper, dataFilter, out sensorName);
                    break;
                case "gps_chart":
                    sensorCacheKey = GetGPSSensorCacheKey(helper, dataFilter, out sensorName);
                    break;
                case "ign_chart":
                    sensorCacheKey = GetIgnSensorCacheKey(helper, dataFilter, out sensorName);
                    break;
                case "gsm_chart":
                    sensorCacheKey = GetGSMSensorCacheKey(helper, dataFilter, out sensorName);
                    break;
                case "extpwr_chart":
                    sensorCacheKey = GetExtPwrSensorCacheKey(helper, dataFilter, out sensorName);
                    break;
                case "intpwr_chart":
                    sensorCacheKey = GetIntPwrSensorCacheKey(helper, dataFilter, out sensorName);
                    break;
                case "addequip_chart":
                    sensorCacheKey = GetSensorCacheKeyByReportType(helper, dataFilter, out sensorName, "addequip");
                    break;
                case "therm_chart":
                    sensorCacheKey = GetSensorCacheKeyByReportType(helper, dataFilter, out sensorName, "therm");
                    break;
            }
            if (!string.IsNullOrEmpty(sensorCacheKey))
            {

                // i counts only periods whose chart had points, while the bound below uses the
                // full period count.
                int i = 0;
                foreach (var p in periods)
                {
                    var chart = GetSensorChart(p, helper, sensorCacheKey);
                    if (chart == null || chart.vals.Count == 0)
                        continue;
                    values.vals.AddRange(chart.vals);
                    // After some non-empty charts, a point carrying WebStatic.NANvalue is appended
                    // at the time of the last real point. With five periods that all have points,
                    // periods.Count - 2 is 3, so these points follow only the charts at i = 1 and
                    // i = 2. Empty periods are skipped before i advances, which shifts which
                    // charts get one.
                    if (i > 0 && i < (periods.Count - 2))
                        values.vals.Add(new ValuePoint() { time = values.vals[values.vals.Count - 1].time, val = WebStatic.NANvalue });
                    i++;
                }
            }
            return values;
        }

        /// <summary>
        /// Picks the object a row is about: the filter's own object first, then the only entry of
        /// objectsId when there is exactly one, and otherwise the helper's object. GetValueByPeriod
        /// compares the result with helper.obj by reference, so a row pinned to one object is
        /// computed only by the helper holding that same instance, while an unpinned row matches
        /// every helper.
        /// </summary>
        private Base.FObject GetObject(ReportHelper helper, FilterForData dataFilter)
        {
            if (null != dataFilter.obj)
                return dataFilter.obj;


            // objectsId maps ids to objects; exactly one entry pins the row to that object.
            if (1 == dataFilter.objectsId.Count)
            {
                return dataFilter.objectsId.First().Value;
            }


            // Debug logging runs only for the agrozone_name column and records the fallback object
            // name and the filter's object ids.
            if (sysName == "agrozone_name")
                helper.worker.AddDebug("get object for datasource", helper.obj.object_name, string.Join(",", dataFilter.objectsId));

            return helper.obj;
        }

        /// <summary>
        /// Computes one cell. Text columns return their text at once. Numeric columns build a
        /// double, return it through doubleVal, and return it formatted with the first helper's
        /// session. Helpers whose object does not match the row are skipped. For the rest, a case
        /// either accumulates (+=, ++) or overwrites (=), so with several matching helpers a summed
        /// column adds their parts while an assigned one keeps the last helper's result. Text
        /// results leave doubleVal at 0.
        /// </summary>
        public string GetValueByPeriod(List<ReportHelper> helpers, List<Period> periods, out double doubleVal, FilterForData dataFilter, ColumnView column)
        {
            doubleVal = 0;

            // periods must not be null. An empty list gives empty text rather than a formatted
            // zero, which also keeps the periods[0] and periods[Count - 1] reads below in range.
            if (helpers == null || helpers.Count == 0 || periods.Count == 0)
                return "";
            if (string.IsNullOrEmpty(sysName))
                RefillSysName();
            double val = 0;
            string sensorCacheKey = "";
            string sensorName = "";
            FObject obj = null;
            foreach (var helper in helpers)
            {
                obj = GetObject(helper, dataFilter);
                // Reference comparison: when the filter pins an object, every helper holding a
                // different object instance is skipped.
                if (obj != helper.obj)
                    continue;
                switch (sysName)
                {
                    // Uses the first period's name even when the row spans several periods.
                    case "period_name":
                        return periods[0].name;
                    // Joins the two phone properties with ", " and drops empty ones; if both are
                    // empty the result is "".
                    case "phone":
                        List<string> phones = new List<string>();

                        var phone = obj.getObjectProperty("tel_number");
                        if (!string.IsNullOrEmpty(phone))
                            phones.Add(phone);
                        phone = obj.getObjectProperty("tel_number2");
                        if (!string.IsNullOrEmpty(phone))
                            phones.Add(phone);
                        return string.Join(", ", phones);
                    case "imei":
                        return obj.IMEI;
                    case "obj_name":
                        return obj.object_name;
                    case "sensor_name":
                        if (dataFilter.sensor != null)
                            return dataFilter.sensor.SensorName;
                        return "";
                    // A filter zone gives its name directly. Otherwise every zone visited during
                    // the first period is listed.
                    case "geozone_name":
                        if (dataFilter.geoZone != null)
                            return dataFilter.geoZone.geo_name;
                        return GetGeozoneName(periods[0], helper);
                    // Agricultural zone and culture columns follow the same rule: a filter zone
                    // gives its own field, and otherwise the first period's visits are listed.
                    case "agrozone_name":
                        if (dataFilter.agroZone != null)
                            return dataFilter.agroZone.geo_name;
                        return GetAgrozoneName(periods[0], helper);
                    case "agrozone_culture":
                        if (dataFilter.agroZone != null)
                            return dataFilter.agroZone.culture_name;
                        return GetAgroCultureName(periods[0], helper);
                    // Trailer columns fall back to the last period rather than the first.
                    case "trailer_name":
                        if (dataFilter.trailer != null)
                            return dataFilter.trailer.Name;
                        return GetTrailerName(periods[periods.Count - 1], helper);
                    case "trailer_width":
                        if (dataFilter.trailer != null)
                            val = dataFilter.trailer.Width;
                        else
                            val = GetTrailerWidth(periods[periods.Count -1], helper);
                        break;
                    // A filter zone adds geo_length / 10000, so 25000 gives 2.5. Otherwise the
                    // distinct zones visited in the first period add their geoZoneSquareHa.
                    case "agrozone_square":
                        if (dataFilter.agroZone != null)
                            val += dataFilter.agroZone.geo_length / 10000;
                        else
                            val += GetAgrozoneSquare(periods[0], helper);
                        break;
                    // Adds the worked area of every qualifying visit in every period of the row.
                    case "agrozone_worked_square":
                        foreach (var p in periods)
                        {
                            val += GetAgrozoneWorkedSquareHectare(p, helper);
                        }
                        break;
                    // Percentages of separate periods are added, so 40 and 30 give 70.
                    case "agrozone_worked_square_percent":
                        foreach (var p in periods)
                            val += GetAgrozoneWorkedSquarePercent(p, helper);
                        break;
                    // Adds, per period, the area difference computed by
                    // GetAgrozoneWorkedSquareHectareOverlayed.
                    case "agrozone_worked_square_overlayed":
                        foreach (var p in periods)
                            val += GetAgrozoneWorkedSquareHectareOverlayed(p, helper);
                        break;
                    case "agrozone_worked_distance":
                        foreach (var p in periods)
                        {
                            val += GetAgrozoneWorkedDistance(p, helper);
                        }
                        break;
                    // dist accumulates worked hectares, not distance. Consumption is summed only
                    // over periods that have a fuel report, while area is summed over every
                    // period. The ratio is taken only for a positive area: 30 units of fuel over
                    // 12 ha give 2.5, and no worked area leaves 0.
                    case "fuel_1ha":
                        double dist = 0;
                        double consumptionFuel = 0;


                        sensorCacheKey = GetFuelSensorCacheKey(helper, dataFilter, out sensorName);
                        foreach (var p in periods)
                        {
                            dist += GetAgrozoneWorkedSquareHectare(p, helper);
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                consumptionFuel += report.consumption;
                        }
                        if (dist > 0)
                        {
                            val = consumptionFuel / dist;
                        }
                        break;
                    // Adds worked area times the trailer's cost per hectare for every qualifying
                    // visit.
                    case "agrozone_worked_cost":
                        foreach (var p in periods)
                            val +=  GetAgrozoneWorkedCost(p, helper);
                        break;
                    // Group, company and terminal names are looked up through the object's reports
                    // manager worker using ids stored on the object.
                    case "group_name":
                        return WebStatic.getGroupName(obj.reports_manager.LocalWorker, obj.group_id);
                    case "company_name":
                        return fmCompanyClass.getNameById(obj.reports_manager.LocalWorker, obj.CompanyId);
                    // Adds one for each matching helper, so an unpinned row over three helpers
                    // counts 3.
                    case "obj_count":
                        ++val;
                        break;
                    case "state_number":
                        return obj.getObjectProperty("state_number");
                    case "terminal_type":
                        return WebStatic.getProtocolName(obj.reports_manager.LocalWorker, obj.protocol_id);
                    case "obj_descr":
                        return obj.getObjectProperty("obj_descr");
                    case "vin_code":
                        return obj.getObjectProperty("vin_code");
                    case "obj_type":
                        return obj.getObjectProperty("obj_type");
                    // Sum of period lengths in seconds. It is assigned rather than added, so
                    // several matching helpers still give it once: 08:00–10:00 plus 13:00–13:30
                    // gives 9000.
                    case "duration":
                        val = periods.Sum(p => (p.stop - p.start).TotalSeconds);
                        break;
                    // Stored as seconds since DateTime.MinValue so a date can travel as a double;
                    // GetFormattedValue reverses it with AddSeconds. For example, 0001-01-02 00:00
                    // gives 86400.
                    case "start_period":
                        val = (periods.Min(x => x.start) - System.DateTime.MinValue).TotalSeconds;
                        break;
                    case "stop_period":
                        val = (periods.Max(x => x.stop) - System.DateTime.MinValue).TotalSeconds;
                        break;
                    // Track distance per period. This is 0 when PrepareDataForReport did not load
                    // the track.
                    case "dist":
                        foreach (var p in periods)
                            val += GetDistance(p, helper);
                        break;
                    // Movement time within each period, added in seconds.
                    case "run_time":
                        foreach (var p in periods)
                        {
                            var time = GetRunTime(p, helper);
                            val += time.TotalSeconds;
                        }
                        break;
                    // Returns empty text, not 0, when the helper has no stop periods loaded. Each
                    // period's stops pass through truncatePeriods with that period's bounds before
                    // their Duration is added.
                    case "stop_time":
                        if (helper.stopsPeriods == null)
                            return "";
                        System.TimeSpan time2 = new System.TimeSpan();
                        foreach (var p in periods)
                        {
                            foreach (var pr in ReportHelper.truncatePeriods(helper.stopsPeriods, p.start, p.stop))
                                time2 += pr.Duration;
                        }
                        val += time2.TotalSeconds;
                        break;
                    // Idle-with-ignition time within each period, added in seconds.
                    case "idle_time":
                        foreach (var p in periods)
                        {
                            var time = GetIdleTime(p, helper);
                            val += time.TotalSeconds;
                        }
                        break;
                    // Start of the first movement found within the first row period, in seconds
                    // since DateTime.MinValue. With no movement, val stays 0, and
                    // GetFormattedValue shows 0 as empty text for datetime formats.
                    case "start_move_time":
                        if (helper.movesPeriods == null)
                            return "";
                        var started = ReportHelper.truncatePeriods(helper.movesPeriods, periods[0].start, periods[0].stop);
                        if (started.Count > 0)
                        {
                            var val2 = started[0].start;
                            val = (val2 - System.DateTime.MinValue).TotalSeconds;
                        }
                        break;
                    // End of the last movement found within the last row period, encoded the same
                    // way.
                    case "stop_move_time":
                        if (helper.movesPeriods == null)
                            return "";
                        var ended = ReportHelper.truncatePeriods(helper.movesPeriods, periods[periods.Count - 1].start, periods[periods.Count - 1].stop);
                        if (ended.Count > 0)
                        {
                            var val2 = ended[ended.Count - 1].stop;
                            val = (val2 - System.DateTime.MinValue).TotalSeconds;
                        }
                        break;
                    // An address is resolved only when the row is tied to one object (a filter
                    // object or a single object id) or only one helper exists. A multi-object row
                    // with neither gets "". The first GPS record of the first period comes from
                    // the reports manager, and helper.fma turns it into an address.
                    case "start_address":
                        if (dataFilter.obj == null && dataFilter.objectsId.Count != 1 && helpers.Count > 1)
                            return "";
                        if (helper.gpsSens == null)
                            return "";
                        var gpsInf = (GPSinfo)obj.reports_manager.getReportData(periods[0].start, periods[0].stop, "firstgpsinfo", "firstgpsinfo");
                        if (gpsInf != null)
                            return helper.fma.getAddress(gpsInf.lat, gpsInf.lon);
                        return "";
                    // Same conditions as start_address, using the "lastgpsinfoperiod" record of
                    // the last period.
                    case "stop_address":
                        if (dataFilter.obj == null && dataFilter.objectsId.Count != 1 && helpers.Count > 1)
                            return "";
                        if (helper.gpsSens == null)
                            return "";
                        var gpsInf2 = (GPSinfo)obj.reports_manager.getReportData(periods[periods.Count - 1].start, periods[periods.Count - 1].stop, "lastgpsinfoperiod", "lastgpsinfoperiod");
                        if (gpsInf2 != null)
                            return helper.fma.getAddress(gpsInf2.lat, gpsInf2.lon);
                        return "";
                    // Total consumption over the row. Each period's report comes from
                    // GetFuelReport, which reuses a result already computed for the same sensor
                    // and window.
                    case "all_fuel":
                        sensorCacheKey = GetFuelSensorCacheKey(helper, dataFilter, out sensorName);
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                            {
                                val += report.consumption;
                            }
                        }
                        break;
                    // Idle, parking and movement consumption read the matching field of the same
                    // per-period fuel report.
                    case "idle_fuel":
                        sensorCacheKey = GetFuelSensorCacheKey(helper, dataFilter, out sensorName);
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                val += report.idleconsumption;
                        }
                        break;
                    case "parking_fuel":
                        sensorCacheKey = GetFuelSensorCacheKey(helper, dataFilter, out sensorName);
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                val += report.parkingConsumption;
                        }
                        break;
                    case "run_fuel":
                        sensorCacheKey = GetFuelSensorCacheKey(helper, dataFilter, out sensorName);
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                val += report.moveconsumption;
                        }
                        break;
                    // Level at the start of the first period. It is read with the refueling key,
                    // not the fuel key.
                    case "start_fuel_level":
                        sensorCacheKey = GetRefuelingSensorCacheKey(helper, dataFilter, out sensorName);
                        var fuelRepFirst = GetFuelReport(periods[0], helper, sensorCacheKey);
                        if (fuelRepFirst != null)
                            val += fuelRepFirst.start_value;
                        break;
                    // Level at the end of the last period, also read with the refueling key.
                    case "stop_fuel_level":
                        sensorCacheKey = GetRefuelingSensorCacheKey(helper, dataFilter, out sensorName);
                        var fuelRepLast = GetFuelReport(periods[periods.Count-1], helper, sensorCacheKey);
                        if (fuelRepLast != null)
                            val += fuelRepLast.stop_value;
                        break;
                    // Movement consumption per 100 distance units: 12 over 150 gives 12 / 150 *
                    // 100 = 8. Distance counts every period but consumption only periods with a
                    // report, and zero distance leaves 0.
                    case "avg_dist_run_fuel":
                        sensorCacheKey = GetFuelSensorCacheKey(helper, dataFilter, out sensorName);
                        double totalDist = 0;
                        double moveconsumption = 0;
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                moveconsumption += report.moveconsumption;
                            totalDist += GetDistance(p, helper);
                        }
                        if (totalDist > 0)
                            val = moveconsumption / totalDist * 100;
                        break;
                    // Movement consumption per movement hour: 6 over 1 h 30 min gives 4. Zero
                    // movement time leaves 0.
                    case "avg_time_run_fuel":
                        sensorCacheKey = GetFuelSensorCacheKey(helper, dataFilter, out sensorName);
                        System.TimeSpan totalTime = new System.TimeSpan();
                        // This reuses the moveconsumption declared in the avg_dist_run_fuel case.
                        // Switch sections share one declaration space in C#, so the variable is
                        // reset here before use.
                        moveconsumption = 0;
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                moveconsumption += report.moveconsumption;
                            totalTime += GetRunTime(p, helper);
                        }
                        if (totalTime.TotalHours > 0)
                            val = moveconsumption / totalTime.TotalHours;
                        break;
                    // Idle consumption per idle hour, built the same way from idle periods.
                    case "avg_idle_fuel":
                        sensorCacheKey = GetFuelSensorCacheKey(helper, dataFilter, out sensorName);
                        System.TimeSpan totalIdle = new System.TimeSpan();
                        double idleconsumption = 0;
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                idleconsumption += report.idleconsumption;
                            totalIdle += GetIdleTime(p, helper);
                        }
                        if (totalIdle.TotalHours > 0)
                            val = idleconsumption / totalIdle.TotalHours;
                        break;
                    // Total consumption per 100 distance units; it reuses totalDist from an
                    // earlier case after resetting it.
                    case "avg_all_fuel":
                        sensorCacheKey = GetFuelSensorCacheKey(helper, dataFilter, out sensorName);
                        totalDist = 0;
                        double consumption = 0;
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                consumption += report.consumption;
                            totalDist += GetDistance(p, helper);
                        }
                        if (totalDist > 0)
                            val = consumption / totalDist * 100;
                        break;
                    // Refueling and drain volumes are summed from the refueling-keyed reports of
                    // each period.
                    case "fuelings":
                        sensorCacheKey = GetRefuelingSensorCacheKey(helper, dataFilter, out sensorName);
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                val += report.refuelingsVolume;
                        }
                        break;
                    case "drains":
                        sensorCacheKey = GetRefuelingSensorCacheKey(helper, dataFilter, out sensorName);
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                val += report.drainsVolume;
                        }
                        break;
                    // Ignition time per period, added in seconds.
                    case "motohours":
                        foreach (var p in periods)
                        {
                            val += (GetMotohours(p, helper)).TotalSeconds;
                        }
                        break;
                    // Total consumption per ignition hour: 20 over 5 h gives 4.
                    case "avg_all_moto_fuel":
                        sensorCacheKey = GetFuelSensorCacheKey(helper, dataFilter, out sensorName);
                        totalTime = new System.TimeSpan();
                        consumption = 0;
                        foreach (var p in periods)
                        {
                            var report = GetFuelReport(p, helper, sensorCacheKey);
                            if (report != null)
                                consumption += report.consumption;
                            totalTime += GetMotohours(p, helper);
                        }
                        if (totalTime.TotalHours > 0)
                            val = consumption / totalTime.TotalHours;
                        break;
                    // Largest track speed across periods. Because it starts from 0, the result is
                    // never below 0.
                    case "max_speed":
                        foreach (var p in periods)
                            val = Math.Max(val, GetMaxSpeed(p, helper));
                        break;
                    // Track distance divided by movement hours: 90 over 1 h 30 min gives 60. Both
                    // parts need the track and movement periods that PrepareDataForReport loads.
                    case "avg_speed":
                        totalDist = 0;
                        System.TimeSpan totalTimeRun = new System.TimeSpan();
                        foreach (var p in periods)
                        {
                            totalDist += GetDistance(p, helper);
                            totalTimeRun += GetRunTime(p, helper);
                        }
                        if (totalTimeRun.TotalHours > 0)
                            val = totalDist / totalTimeRun.TotalHours;
                        break;
                    // Distance between the end of the previous row's last period and the start of
                    // this row's first period. For example, if the previous row ends at 12:00 and
                    // this row starts at 14:00, the track from 12:00 to 14:00 is measured. Without
                    // a previous row the value is 0. Any exception while building or measuring
                    // that gap is swallowed and leaves val unchanged.
                    case "dist_from_prev_period":
                        if (column.parentRow != null && column.parentRow.previosElement != null)
                        {
                            try
                            {
                                var newP = new Period() { start = column.parentRow.previosElement.periods[column.parentRow.previosElement.periods.Count - 1].stop, stop = periods[0].start };
                                val += GetDistance(newP, helper);
                            }
                            catch
                            {
                            }
                        }
                        break;
                    // Lists the drivers of the first period only.
                    case "driver":
                        return GetDriverFIO(periods[0], helper);
                    // Adds the distributed volume of every operation lying wholly inside each
                    // period.
                    case "fuel_distrib":
                        sensorCacheKey = GetFuelDistribSensorCacheKey(helper, dataFilter);
                        foreach (var period in periods)
                        {
                            var distribOps = GetFuelDistribOperations(period, helper, sensorCacheKey);
                            if (distribOps != null)
                            {
                                val += distribOps.Sum(x => x.distribVolume);
                            }
                        }
                        break;
                    // Start level of the first operation in the first period, and the end level of
                    // the last operation in the last period below; with no operations the value
                    // stays 0.
                    case "distrib_start_fuel_level":
                        sensorCacheKey = GetFuelDistribSensorCacheKey(helper, dataFilter);
                        var distribOpsS = GetFuelDistribOperations(periods[0], helper, sensorCacheKey);
                        if (distribOpsS != null && distribOpsS.Count > 0)
                        {
                            val = distribOpsS[0].startFuelLevel;
                        }
                        break;
                    case "distrib_stop_fuel_level":
                        sensorCacheKey = GetFuelDistribSensorCacheKey(helper, dataFilter);
                        var distribOpsL = GetFuelDistribOperations(periods[periods.Count - 1], helper, sensorCacheKey);

                        if (distribOpsL != null && distribOpsL.Count > 0)
                        {
                            val = distribOpsL[distribOpsL.Count - 1].stopFuelLevel;
                        }
                        break;
                    // The large starting value marks that no data has been seen. If no period
                    // produced a result, val stays 0 instead of taking that marker.
                    case "min_temp":
                        sensorName = "";
                        sensorCacheKey = GetSensorCacheKeyByReportType(helper, dataFilter, out sensorName, "therm");
                        double minTemp = 99999999;

                        foreach (var p in periods)
                        {
                            var data = GetMaxMinAvgVal(p, helper, sensorCacheKey);
                            if (data != null)
                                minTemp = Math.Min(minTemp, data.min);
                        }
                        if (minTemp != 99999999)
                            val = minTemp;
                        break;
                    // Mirror of min_temp with a large negative starting value.
                    case "max_temp":
                        sensorName = "";
                        sensorCacheKey = GetSensorCacheKeyByReportType(helper, dataFilter, out sensorName, "therm");
                        double maxTemp = -99999999;

                        foreach (var p in periods)
                        {
                            var data = GetMaxMinAvgVal(p, helper, sensorCacheKey);
                            if (data != null)
                                maxTemp = Math.Max(maxTemp, data.max);
                        }

                        if (maxTemp != -99999999)
                            val = maxTemp;
                        break;
                    // Each period with data overwrites val, so the cell shows the last such
                    // period's average, not an average over all periods.
                    case "avg_temp":
                        sensorName = "";
                        sensorCacheKey = GetSensorCacheKeyByReportType(helper, dataFilter, out sensorName, "therm");
                        foreach (var p in periods)
                        {
                            var data = GetMaxMinAvgVal(p, helper, sensorCacheKey);
                            if (data != null)
                                val = data.avg;
                        }
                        break;
                    // Adds the number of work periods that CountNumberWorks finds in each period.
                    case "addequip_work_number":
                        sensorName = "";
                        sensorCacheKey = GetSensorCacheKeyByReportType(helper, dataFilter, out sensorName, "addequip");
                        foreach (var p in periods)
                        {
                            var number = CountNumberWorks(p, helper, sensorCacheKey);
                            val += number;
                        }
                        break;
                    // Adds the stored record count of each period.
                    case "packets_count":
                        foreach (var p in periods)
                            val += GetPacketsCount(p, helper, dataFilter);
                        break;
                    // Adds the work seconds that CountTimeWork finds in each period.
                    case "addequip_work_time":
                        sensorName = "";
                        sensorCacheKey = GetSensorCacheKeyByReportType(helper, dataFilter, out sensorName, "addequip");
                        foreach (var p in periods)
                            val += CountTimeWork(p, helper, sensorCacheKey);
                        break;
                }
            }

            // Only numeric cases reach this point; text cases have already returned.
            doubleVal = val;


            // Formatting always uses the first helper's session for language and local time,
            // whichever helper contributed the value.
            return GetFormattedValue(val, helpers[0].sess);
        }
        /// <summary>
        /// Counts records in the table named f_d_{oid} whose p_time lies within the period,
        /// inclusive at both ends, through the worker's SelectField with a Count function. The
        /// worker's GetDateTime renders both bounds. An empty or unparsable result gives 0.
        /// </summary>
        private long GetPacketsCount(Period period, ReportHelper hlp, FilterForData dataFilter)
        {
            long val = 0;
            var obj = GetObject(hlp, dataFilter);
            var c = obj.reports_manager.LocalWorker.SelectField($"f_d_{obj.oid}", "p_time", $"p_time>={obj.reports_manager.LocalWorker.GetDateTime(period.start)} and p_time <={obj.reports_manager.LocalWorker.GetDateTime(period.stop)}", fmFunctionDB.Count);
            if (!string.IsNullOrEmpty(c))
            {
                long.TryParse(c, out val);
            }

            return val;
        }
        /// <summary>
        /// Lists the distinct non-empty driver names whose periods overlap the given period, joined
        /// with ", " in first-seen order.
        /// </summary>
        private string GetDriverFIO(Period period, ReportHelper hlp)
        {
            if (hlp.driversPeriods == null || hlp.driversPeriods.Count == 0)
                return "";
            List<string> names = new List<string>();
            foreach (var rp in hlp.driversPeriods)
            {
                if (string.IsNullOrEmpty(rp.fio))
                    continue;
                // This overlap test is shared by the zone, culture and trailer helpers below.
                // Entries ending before the period are skipped. The first entry starting after the
                // period ends the loop, so the list must be ordered by start. Entries that only
                // touch a boundary are skipped. For 10:00–12:00: 08:00–10:00 and 12:00–13:00 are
                // skipped, 09:00–10:30 and 11:00–11:30 count, and an entry starting at 12:30 stops
                // the loop.
                if (rp.stop < period.start)
                {
                    continue;
                }
                else if (rp.start > period.stop)
                {
                    break;
                }
                else if (rp.start < period.start && rp.stop == period.start)
                {
                    continue;
                }
                else if (rp.stop > period.stop && rp.start == period.stop)
                {
                    continue;
                }

                // Duplicates are dropped by a linear Contains check, which keeps first-seen order.
                if (!names.Contains(rp.fio))
                    names.Add(rp.fio);

            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Lists distinct names of geozones visited during the period, skipping visits that have no
        /// zone.
        /// </summary>
        private string GetGeozoneName(Period period, ReportHelper hlp)
        {
            if (hlp.geozonesPeriods == null || hlp.geozonesPeriods.Count == 0)
                return "";
            List<string> names = new List<string>();
            foreach (var rp in hlp.geozonesPeriods)
            {
                if (rp.zone == null)
                    continue;
                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }

                if (!names.Contains(rp.zone.geo_name))
                    names.Add(rp.zone.geo_name);

            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Lists distinct agricultural zone names from the helper's zone visits. helper.agroItems
        /// itself must be non-null, because only its visit list is checked.
        /// </summary>
        private string GetAgrozoneName(Period period, ReportHelper hlp)
        {
            if (hlp.agroItems.agroZonesVisits == null || hlp.agroItems.agroZonesVisits.Count == 0)
                return "";
            List<string> names = new List<string>();
            foreach (var rp in hlp.agroItems.agroZonesVisits)
            {
                if (rp.geoZone == null)
                    continue;
                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }

                if (!names.Contains(rp.geoZone.geo_name))
                    names.Add(rp.geoZone.geo_name);

            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Adds each distinct zone's geoZoneSquareHa once, keyed by geo_name. Two visits to one
        /// zone in the period count its area once, and two zones sharing a name also count once.
        /// </summary>
        private double GetAgrozoneSquare(Period period, ReportHelper hlp)
        {
            if (hlp.agroItems.agroZonesVisits == null || hlp.agroItems.agroZonesVisits.Count == 0)
                return 0;
            double sq = 0;
            List<string> names = new List<string>();
            foreach (var rp in hlp.agroItems.agroZonesVisits)
            {
                if (rp.geoZone == null)
                    continue;
                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }

                if (!names.Contains(rp.geoZone.geo_name))
                {
                    names.Add(rp.geoZone.geo_name);
                    sq += rp.geoZoneSquareHa;
                }
            }
            return sq;
        }

        /// <summary>
        /// Counts only visits that have a zone, a trailer and a non-zero distanceKm. Unlike
        /// GetAgrozoneSquare, repeated visits to one zone each add their own area.
        /// </summary>
        private double GetAgrozoneWorkedSquareHectare(Period period, ReportHelper hlp)
        {
            if (hlp.agroItems.agroZonesVisits == null || hlp.agroItems.agroZonesVisits.Count == 0)
                return 0;
            double sq = 0;
            List<string> names = new List<string>();
            foreach (var rp in hlp.agroItems.agroZonesVisits)
            {
                if (rp.geoZone == null)
                    continue;
                if (rp.trailer == null)
                    continue;


                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }
                if (rp.distanceKm == 0)
                    continue;

                // CountWorkedSquare runs on the visit with this helper before workedSquareHa is
                // read.
                rp.CountWorkedSquare(hlp);

                {
                    sq += rp.workedSquareHa;
                }
            }
            return sq;
        }

        /// <summary>
        /// Returns the sum of GetSquareByDistance over qualifying visits minus a second area sum.
        /// The second sum takes each visit's workedSquareHa while disableAgroZonesTrackOverlay is
        /// false; when the flag is true it uses GetSquareByTrackWithOverlay on the visit's track.
        /// Visits are filtered as in GetAgrozoneWorkedSquareHectare. For example, 10 ha by distance
        /// and 8.5 ha in the second sum give 1.5.
        /// </summary>
        private double GetAgrozoneWorkedSquareHectareOverlayed(Period period, ReportHelper hlp)
        {
            if (hlp.agroItems.agroZonesVisits == null || hlp.agroItems.agroZonesVisits.Count == 0)
                return 0;
            double sq = 0;
            List<string> names = new List<string>();

            double withOverlay = 0;
            double withoutOverlay = 0;
            foreach (var rp in hlp.agroItems.agroZonesVisits)
            {
                if (rp.geoZone == null)
                    continue;
                if (rp.trailer == null)
                    continue;

                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }

                if (rp.distanceKm == 0)
                    continue;

                withOverlay += rp.GetSquareByDistance();



                if(!hlp.agroItems.disableAgroZonesTrackOverlay)
                {
                    withoutOverlay += rp.workedSquareHa;
                }
                else
                {
                    double pathLength = 0;
                    // The track is cut to the visit's own period, not to the row period.
                    var tr = hlp.obj.reports_manager.filterTrackByPeriod(hlp.track, rp.period.start, rp.period.stop, true);
                    withoutOverlay += rp.GetSquareByTrackWithOverlay(hlp, tr, out pathLength);
                }

            }
            return withOverlay - withoutOverlay;
        }

        /// <summary>
        /// Adds distanceKm of every visit that has a zone and a trailer and overlaps the period.
        /// </summary>
        private double GetAgrozoneWorkedDistance(Period period, ReportHelper hlp)
        {
            if (hlp.agroItems.agroZonesVisits == null || hlp.agroItems.agroZonesVisits.Count == 0)
                return 0;
            double sq = 0;
            List<string> names = new List<string>();
            foreach (var rp in hlp.agroItems.agroZonesVisits)
            {
                if (rp.geoZone == null)
                    continue;
                if (rp.trailer == null)
                    continue;


                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }
                if (rp.distanceKm == 0)
                    continue;

                {
                    sq += rp.distanceKm;
                }
            }
            return sq;
        }

        /// <summary>
        /// Adds worked area times the trailer's CostWorkOn1Hectare for each qualifying visit, so 4
        /// ha at 250 gives 1000.
        /// </summary>
        private double GetAgrozoneWorkedCost(Period period, ReportHelper hlp)
        {
            if (hlp.agroItems.agroZonesVisits == null || hlp.agroItems.agroZonesVisits.Count == 0)
                return 0;
            double sq = 0;
            List<string> names = new List<string>();
            foreach (var rp in hlp.agroItems.agroZonesVisits)
            {
                if (rp.geoZone == null)
                    continue;

                if (rp.trailer == null)
                    continue;

                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }
                if (rp.distanceKm == 0)
                    continue;

                rp.CountWorkedSquare(hlp);

                {
                    sq += rp.workedSquareHa * rp.trailer.CostWorkOn1Hectare;
                }
            }
            return sq;
        }
        /// <summary>
        /// Adds workedSquarePercent of each qualifying visit after CountWorkedSquare runs on it.
        /// </summary>
        private double GetAgrozoneWorkedSquarePercent(Period period, ReportHelper hlp)
        {
            if (hlp.agroItems.agroZonesVisits == null || hlp.agroItems.agroZonesVisits.Count == 0)
                return 0;
            double sq = 0;
            List<string> names = new List<string>();
            foreach (var rp in hlp.agroItems.agroZonesVisits)
            {
                if (rp.geoZone == null)
                    continue;
                if (rp.trailer == null)
                    continue;

                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }
                if (rp.distanceKm == 0)
                    continue;

                rp.CountWorkedSquare(hlp);

                {
                    sq += rp.workedSquarePercent;
                }
            }
            return sq;
        }
        /// <summary>
        /// Lists distinct non-empty culture names of visits overlapping the period.
        /// </summary>
        private string GetAgroCultureName(Period period, ReportHelper hlp)
        {
            if (hlp.agroItems.agroZonesVisits == null || hlp.agroItems.agroZonesVisits.Count == 0)
                return "";
            List<string> names = new List<string>();
            foreach (var rp in hlp.agroItems.agroZonesVisits)
            {
                if (string.IsNullOrEmpty(rp.cultureName))
                    continue;
                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }

                if (!names.Contains(rp.cultureName))
                    names.Add(rp.cultureName);

            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Lists distinct trailer names of visits overlapping the period.
        /// </summary>
        private string GetTrailerName(Period period, ReportHelper hlp)
        {
            if (hlp.agroItems.agroZonesVisits == null || hlp.agroItems.agroZonesVisits.Count == 0)
                return "";
            List<string> names = new List<string>();
            foreach (var rp in hlp.agroItems.agroZonesVisits)
            {
                if (rp.trailer == null)
                    continue;
                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }

                if (!names.Contains(rp.trailer.Name))
                    names.Add(rp.trailer.Name);

            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Returns the width of the last overlapping visit that has a trailer, not a sum, because
        /// each match overwrites the result.
        /// </summary>
        private double GetTrailerWidth(Period period, ReportHelper hlp)
        {
            if (hlp.agroItems.agroZonesVisits == null || hlp.agroItems.agroZonesVisits.Count == 0)
                return 0;
            double sq = 0;
            foreach (var rp in hlp.agroItems.agroZonesVisits)
            {
                if (rp.trailer == null)
                    continue;
                if (rp.period.stop < period.start)
                {
                    continue;
                }
                else if (rp.period.start > period.stop)
                {
                    break;
                }
                else if (rp.period.start < period.start && rp.period.stop == period.start)
                {
                    continue;
                }
                else if (rp.period.stop > period.stop && rp.period.start == period.stop)
                {
                    continue;
                }
                sq = rp.trailer.Width;

            }
            return sq;
        }
        /// <summary>
        /// Delegates to the helper's own distance calculation and returns 0 when no track is
        /// loaded.
        /// </summary>
        private double GetDistance(Period period, ReportHelper helper)
        {
            if (helper.track == null) return 0;
            return helper.GetDistanceByPeriod(period); 
        }
        /// <summary>
        /// Filters the track to the period through the reports manager and takes the highest
        /// coordinate speed. An empty window gives 0.
        /// </summary>
        private double GetMaxSpeed(Period period, ReportHelper helper)
        {
            if (helper.track == null)
                return 0;
            double val = 0;

            var trackTruncated = helper.obj.reports_manager.filterTrackByPeriod(helper.track, period.start, period.stop, true);
            if (trackTruncated.coords.Count == 0)
                return 0;
            val = trackTruncated.coords.Max(x => x.speed);
            return val;
        }

        /// <summary>
        /// Adds the Duration of each movement period that truncatePeriods returns for the window;
        /// with no movement periods loaded it returns zero time.
        /// </summary>
        private System.TimeSpan GetRunTime(Period period, ReportHelper helper)
        {

            System.TimeSpan time = new System.TimeSpan();
            if (helper.movesPeriods == null)
                return time;
            foreach (var pr in ReportHelper.truncatePeriods(helper.movesPeriods, period.start, period.stop))
                time += pr.Duration;

            return time;
        }
        /// <summary>
        /// Same summation over idle-with-ignition periods.
        /// </summary>
        private System.TimeSpan GetIdleTime(Period period, ReportHelper helper)
        {

            System.TimeSpan time = new System.TimeSpan();
            if (helper.idleIgnitionPeriods == null)
                return time;
            foreach (var pr in ReportHelper.truncatePeriods(helper.idleIgnitionPeriods, period.start, period.stop))
                time += pr.Duration;

            return time;
        }

        /// <summary>
        /// Same summation over ignition periods.
        /// </summary>
        private System.TimeSpan GetMotohours(Period period, ReportHelper helper)
        {

            System.TimeSpan time = new System.TimeSpan();
            if (helper.ignitionPeriods == null)
                return time;
            foreach (var pr in ReportHelper.truncatePeriods(helper.ignitionPeriods, period.start, period.stop))
                time += pr.Duration;

            return time;
        }
        /// <summary>
        /// Cuts the cached sensorChart series to the period. It returns null when the key is absent
        /// or the cached object is not SensorCacheData. Any exception is logged with the object's
        /// oid and the key, and also yields null.
        /// </summary>
        private ApiParamValues GetSensorChart(Period period, ReportHelper helper, string sensorCacheKey)
        {
            try
            {
                if (!helper.sensorCache.ContainsKey(sensorCacheKey))
                    return null;
                var cache = helper.sensorCache[sensorCacheKey] as SensorCacheData;
                if (cache == null)
                    return null;


                var chart = ReportHelper.TruncatePointsByPeriod(cache.sensorChart, period.start, period.stop);

                return chart;
            }
            catch (Exception ex)
            {
                helper.obj.reports_manager.LocalWorker.AddError($"GetSensorChart in DataSource. objUid={ helper.obj.oid } sensorCacheKey={sensorCacheKey}", ex);
            }
            return null;
        }
        /// <summary>
        /// Returns the fuel consumption report for one sensor and window through two caches.
        /// sensorReportCache holds finished reports; sensorCache holds the raw sensor data used to
        /// compute them. A result computed once for a sensor and window is reused by every fuel
        /// column of the helper. Missing raw data gives null, and exceptions are logged and give
        /// null.
        /// </summary>
        private ReportsManager.FuelConsumption GetFuelReport(Period period, ReportHelper helper, string sensorCacheKey)
        {

            try
            {
                // The report key appends period start and stop in their default string form, like
                // "7-fuel-2-{start}-{stop}". The same sensor over the same window therefore maps
                // to one entry.
                var keyRep = sensorCacheKey + "-" + period.start + "-" + period.stop;
                var cacheRep = new SensorReportCacheData();
                if (helper.sensorReportCache.ContainsKey(keyRep))
                {
                    var val = helper.sensorReportCache[keyRep] as SensorReportCacheData;
                    if (val != null)
                        cacheRep = val;
                }
                // A cached entry whose report is still null is recomputed and overwritten below.
                if (cacheRep.FuelConsumptionReport != null)
                    return cacheRep.FuelConsumptionReport;



                if (!helper.sensorCache.ContainsKey(sensorCacheKey))
                    return null;
                var cache = helper.sensorCache[sensorCacheKey] as SensorCacheData;
                if (cache == null)
                    return null;
                // The cache's needEqualsFuelLevelOnPrevPeriod flag is passed through to the
                // truncation unchanged.
                var chart = ReportHelper.TruncatePointsByPeriod(cache.sensorVals, period.start, period.stop, cache.needEqualsFuelLevelOnPrevPeriod);

                var refuelingsAndDrains = cache.refuelingsAndDrains;
                if (refuelingsAndDrains != null)
                {
                    // The refueling and drain objects are shared through the cache, so their
                    // hasCountedForConsumption flags are cleared first and every computation
                    // begins with all of them unmarked.
                    foreach (var drain in refuelingsAndDrains)
                        drain.hasCountedForConsumption = false;
                }

                // The helper's drain, time zone, track, ignition and stop settings are passed as
                // they are, with the truncated series as the last argument.
                var report = helper.obj.reports_manager.getFuelConsumption(cache.sensor, period.start, period.stop, refuelingsAndDrains,
                    -1, helper.subtractDrains, helper.sess.Time_zone, helper.track, helper.ignPeriodsSource, helper.apiStops, chart);
                cacheRep.FuelConsumptionReport = report;
                helper.sensorReportCache[keyRep] = cacheRep;
                return report;
            }
            catch (Exception ex)
            {
                helper.obj.reports_manager.LocalWorker.AddError($"GetFuelReport in DataSource. objUid={ helper.obj.oid } sensorCacheKey={sensorCacheKey}", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns null when the key is absent or the cache object has another type, and an empty
        /// list when there are no operations. Callers check for both.
        /// </summary>
        private List<FuelDistributionOperation> GetFuelDistribOperations(Period period, ReportHelper helper, string sensorCacheKey)
        {
            List<FuelDistributionOperation> res = new List<FuelDistributionOperation>();
            try
            {
                if (!helper.sensorCache.ContainsKey(sensorCacheKey))
                    return null;
                var cache = helper.sensorCache[sensorCacheKey] as SensorCacheData;
                if (cache == null)
                    return null;
                if (cache.distrOperations == null)
                    return res;

                // Keeps only operations lying wholly inside the period. In 10:00–12:00, an
                // operation from 11:50 to 12:10 is excluded.
                res = cache.distrOperations.Where(x => x.endDistribDate <= period.stop && x.startDistribDate >= period.start).ToList();

                return res;
            }
            catch (Exception ex)
            {
                helper.obj.reports_manager.LocalWorker.AddError($"GetFuelDistribOperations in DataSource. objUid={ helper.obj.oid } sensorCacheKey={sensorCacheKey}", ex);
            }
            return res;
        }

        /// <summary>
        /// Computes min, max and average of cached sensor values within the period. It returns null
        /// for a missing cache entry or an empty window.
        /// </summary>
        private NORTALIN.Web.MinMaxAvgVal GetMaxMinAvgVal(Period period, ReportHelper helper, string sensorCacheKey)
        {
            NORTALIN.Web.MinMaxAvgVal report = new NORTALIN.Web.MinMaxAvgVal();
            try
            {


                if (!helper.sensorCache.ContainsKey(sensorCacheKey))
                    return null;
                var cache = helper.sensorCache[sensorCacheKey] as SensorCacheData;
                if (cache == null)
                    return null;
                // With no sensorVals, a fresh MinMaxAvgVal is returned instead of null, so callers
                // treat it as data and read its default fields.
                if (cache.sensorVals == null)
                    return report;
                var chart = ReportHelper.TruncatePointsByPeriod(cache.sensorVals, period.start, period.stop);

                report = ReportsManager.getMinMaxAvg(chart);
                // getMinMaxAvg reports an empty window through its result text. That case becomes
                // null so the temperature columns skip the period.
                if (report.result == "Empty data")
                    report = null;
            }

            catch (Exception ex)
            {
                helper.obj.reports_manager.LocalWorker.AddError($"GetMaxMinAvgVal in DataSource. objUid={ helper.obj.oid } sensorCacheKey={sensorCacheKey}", ex);
            }
            return report;
        }

        /// <summary>
        /// Returns the size of the Igns list that getEditedPeriods builds from the cached discrete
        /// sensor periods within the window. Any missing cache piece gives 0, and exceptions are
        /// logged and give 0.
        /// </summary>
        private int CountNumberWorks(Period period, ReportHelper helper, string sensorCacheKey)
        {
            int val = 0;

            try
            {
                if (!helper.sensorCache.ContainsKey(sensorCacheKey))
                    return val;
                var cache = helper.sensorCache[sensorCacheKey] as SensorCacheData;
                if (cache == null)
                    return val;
                if (cache.discreteSensorPeriods == null)
                    return val;

                var editedPeriods = helper.obj.reports_manager.getEditedPeriods(period.start, period.stop, cache.discreteSensorPeriods);
                val = editedPeriods.Igns.Count;
            }
            catch (Exception ex)
            {
                helper.obj.reports_manager.LocalWorker.AddError($"CountNumberWorks in DataSource. objUid={ helper.obj.oid } sensorCacheKey={sensorCacheKey}", ex);
            }
            return val;
        }

        /// <summary>
        /// Returns the duration in seconds that getEditedPeriods reports for the cached discrete
        /// sensor periods within the window, with the same 0 fallbacks.
        /// </summary>
        private int CountTimeWork(Period period, ReportHelper helper, string sensorCacheKey)
        {
            int val = 0;

            try
            {

                if (!helper.sensorCache.ContainsKey(sensorCacheKey))
                    return val;
                var cache = helper.sensorCache[sensorCacheKey] as SensorCacheData;
                if (cache == null)
                    return val;
                if (cache.discreteSensorPeriods == null)
                    return val;

                var editedPeriods = helper.obj.reports_manager.getEditedPeriods(period.start, period.stop, cache.discreteSensorPeriods);
                val = editedPeriods.getDurationSeconds();
            }

            catch (Exception ex)
            {
                helper.obj.reports_manager.LocalWorker.AddError($"CountTimeWork in DataSource. objUid={ helper.obj.oid } sensorCacheKey={sensorCacheKey}", ex);
            }
            return val;
        }
        /// <summary>
        /// Renders a number using the TypeFormat that this.format selects in the session's
        /// language; an unknown format falls back to a default TypeFormat. The starting text is
        /// val.ToString() in the current culture. That text is kept when the type matches no branch
        /// or when an exception reaches the outer catch.
        /// </summary>
        public string GetFormattedValue(double val, fmSession session)
        {
            string valStr = val.ToString(); ;
            try
            {


                var typef = TypeFormat.GetById(this.format, session.Lang);
                if (typef == null)
                    typef = new TypeFormat();

                if (typef.type == "number")
                {
                    // The format string is applied as a .NET numeric format, so "0.00" turns
                    // 3.14159 into 3.14.
                    valStr = val.ToString(typef.format);
                }
                if (typef.type == "timespan")
                {
                    // Example: val 90061 gives 1 day 1 h 1 min 1 s. "d hh:mm:ss" gives the day
                    // count plus the translated day word and " 01:01:01"; "hh:mm:ss" gives
                    // "25:01:01"; "hh:mm" gives "25:01"; and "hh" passes total hours to
                    // WebStatic.doubleToStr with 1.
                    var tm = TimeSpan.FromSeconds(val);
                    try
                    {
                        // An unrecognised format keeps val.ToString(). A null format throws on
                        // ToLower, is swallowed here, and has the same result.
                        switch (typef.format.ToLower())
                        {
                            case "d hh:mm:ss":
                                if (tm.Days > 0)
                                    valStr = string.Format("{3}{4} {0:00}:{1:00}:{2:00}", tm.Hours, tm.Minutes, tm.Seconds, tm.Days, WebStatic.lang.translate("ReportDayInTime", session.Lang));
                                else
                                    valStr = string.Format("{0:00}:{1:00}:{2:00}", tm.Hours, tm.Minutes, tm.Seconds);
                                break;
                            case "hh:mm:ss":
                                // Days are folded into the hour count, so durations over a day
                                // keep counting hours past 24.
                                valStr = string.Format("{0:00}:{1:00}:{2:00}", tm.Days * 24 + tm.Hours, tm.Minutes, tm.Seconds);
                                break;
                            case "hh:mm":
                                valStr = string.Format("{0:00}:{1:00}", tm.Days * 24 + tm.Hours, tm.Minutes);
                                break;
                            case "hh":
                                valStr = WebStatic.doubleToStr(tm.TotalHours, 1);
                                break;
                        }
                    }
                    catch
                    {
                    }
                }
                // Reverses the seconds-since-DateTime.MinValue encoding. 0 means no value and
                // renders as empty text, so 86400 becomes 0001-01-02 before session.GetLocalTime
                // converts it and the format is applied.
                if (typef.type == "datetime")
                {
                    var dt = DateTime.MinValue;
                    dt = dt.AddSeconds(val);
                    if (dt == DateTime.MinValue)
                        return "";
                    dt = session.GetLocalTime(dt);
                    valStr = dt.ToString(typef.format);
                }
            }
            catch (Exception ex)
            {
                var req = ex.ToString();
            }

            return valStr;
        }

        /// <summary>
        /// Folds one row value into a running total according to typeForTotal. Average gives a true
        /// mean, and Max and Min restart correctly, only when count is the 1-based position of this
        /// row. None, and any kind not handled, returns total unchanged.
        /// </summary>
        public double CountTotal(double total, double rowValue, int count)
        {
            double val = total;
            switch (typeForTotal)
            {
                case TotalValueType.Summ:
                    val += rowValue;
                    break;
                case TotalValueType.Average:
                    // Running mean: rows 4, 8 and 6 give 0 + 4/1 = 4, then 4 + (8 - 4)/2 = 6, then
                    // 6 + (6 - 6)/3 = 6, the mean of the three.
                    val += (rowValue - total) / count;
                    break;
                case TotalValueType.First:
                    // First takes a row only while the total is 0, so a first row of 0 lets the
                    // next row take its place: rows 0, 5, 7 end at 5.
                    if (total == 0)
                        val = rowValue;
                    break;
                case TotalValueType.Last:
                    val = rowValue;
                    break;
                case TotalValueType.Max:
                    // On the first row the total is replaced regardless of its starting value.
                    // After that the larger (or, for Min, smaller) value is kept.
                    val = count == 1 ? rowValue : Math.Max(val, rowValue);
                    break;
                case TotalValueType.Min:
                    val = count == 1 ? rowValue : Math.Min(val, rowValue);
                    break;
            }
            return val;
        }

        /// <summary>
        /// Uses the same two-level caching and computation as GetFuelReport with identical keys, so
        /// both methods read and write the same sensorReportCache entries.
        /// </summary>
        private ReportsManager.FuelConsumption GetAgroReport(Period period, ReportHelper helper, string sensorCacheKey)
        {
            try
            {
                var keyRep = sensorCacheKey + "-" + period.start + "-" + period.stop;
                var cacheRep = new SensorReportCacheData();
                if (helper.sensorReportCache.ContainsKey(keyRep))
                {
                    var val = helper.sensorReportCache[keyRep] as SensorReportCacheData;
                    if (val != null)
                        cacheRep = val;
                }
                if (cacheRep.FuelConsumptionReport != null)
                    return cacheRep.FuelConsumptionReport;



                if (!helper.sensorCache.ContainsKey(sensorCacheKey))
                    return null;
                var cache = helper.sensorCache[sensorCacheKey] as SensorCacheData;
                if (cache == null)
                    return null;
                var chart = ReportHelper.TruncatePointsByPeriod(cache.sensorVals, period.start, period.stop, cache.needEqualsFuelLevelOnPrevPeriod);

                if (cache.refuelingsAndDrains != null)
                {
                    foreach (var drain in cache.refuelingsAndDrains)
                        drain.hasCountedForConsumption = false;
                }
                var report = helper.obj.reports_manager.getFuelConsumption(cache.sensor, period.start, period.stop, cache.refuelingsAndDrains,
                    -1, helper.subtractDrains, helper.sess.Time_zone, helper.track, helper.ignPeriodsSource, helper.apiStops, chart);
                cacheRep.FuelConsumptionReport = report;
                helper.sensorReportCache[keyRep] = cacheRep;
                return report;
            }
            catch (Exception ex)
            {
                helper.obj.reports_manager.LocalWorker.AddError($"GetFuelReport in DataSource. objUid={ helper.obj.oid } sensorCacheKey={sensorCacheKey}", ex);
            }
            return null;
        }
    }
}
