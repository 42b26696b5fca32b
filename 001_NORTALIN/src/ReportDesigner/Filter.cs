/*
 * Defines the extra settings (filters) of the report designer. Each filter has a default value and
 * lists the data source sysNames and fragmentation ids it affects. GetAll builds the list once per
 * language, translates the names through "filter_" + sysName, and caches it in a static
 * dictionary. The check and the fill both happen under a lock on that dictionary, so callers for
 * the same language receive the same list instance. The Filter objects inside it are shared cache
 * entries for every such caller.
 */
using NORTALIN.Web;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// Фильтр (доп. настройка) отчета конструктора. Значения разбирает ReportHelper.ParseFiltersForReports
    /// </summary>
    public class Filter
    {
        [JsonIgnore]
        private static Dictionary<string, List<Filter>> AllFiltersByLanguage = new Dictionary<string, List<Filter>>();

        /// <summary>
        /// id identifies the filter, value holds its setting as a string, and sysName is both the
        /// key in the code and the suffix of the translation key.
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
        public string value { get; set; }
        public string sysName { get; set; }

        //источники данных и фрагментации, на которые влияет фильтр
        [JsonIgnore]
        public HashSet<string> dataSourcesSysNames = new HashSet<string>();
        [JsonIgnore]
        public HashSet<string> fragmentationIds = new HashSet<string>();

        /// <summary>
        /// On a first call for a language, builds and caches that language's list; later calls
        /// return the cached list unchanged.
        /// </summary>
        public static List<Filter> GetAll(string language)
        {
            lock (AllFiltersByLanguage)
            {
            if (!AllFiltersByLanguage.ContainsKey(language))
            {
                // These are the data sources of the agrozone reports. The filters below copy this
                // array into their own HashSets, so each filter's set is independent.
                string[] agro = { "agrozone_name", "agrozone_culture", "trailer_name", "trailer_width", "agrozone_square", "agrozone_worked_square",
                    "agrozone_worked_square_percent", "agrozone_worked_distance", "agrozone_worked_cost", "fuel_1ha", "agrozone_worked_square_overlayed" };
                string[] agroSquare = { "agrozone_worked_square", "agrozone_worked_square_percent", "agrozone_worked_square_overlayed", "agrozone_worked_cost", "fuel_1ha" };
                // Fragmentation ids shared by the agrozone filters.
                string[] agroFragmentations = { "19", "20", "21", "22" };

                List<Filter> newList = new List<Filter>();
                newList.Add(new Filter() { id = "1", sysName = "min_stop_time", value = "0",       //минимальная длина остановки, сек.
                    dataSourcesSysNames = new HashSet<string>() { "run_time", "stop_time", "idle_time", "avg_speed", "start_move_time", "stop_move_time",
                        "run_fuel", "idle_fuel", "parking_fuel", "avg_dist_run_fuel", "avg_time_run_fuel", "avg_all_fuel", "avg_idle_fuel", "fuelings", "drains" },
                    fragmentationIds = new HashSet<string>() { "4", "5" } });
                newList.Add(new Filter() { id = "2", sysName = "min_alarm_duration", value = "0",  //минимальная длина тревоги, сек.
                    fragmentationIds = new HashSet<string>() { "9" } });
                newList.Add(new Filter() { id = "3", sysName = "subtract_drain", value = "false",  //не учитывать сливы
                    dataSourcesSysNames = new HashSet<string>() { "all_fuel", "run_fuel", "idle_fuel", "parking_fuel", "avg_dist_run_fuel",
                        "avg_time_run_fuel", "avg_idle_fuel", "avg_all_fuel", "avg_all_moto_fuel", "fuel_1ha" },
                    fragmentationIds = new HashSet<string>() { "7", "8" } });
                // The collection initializer adds to the copied set. This filter therefore covers
                // all agro sources plus "geozone_name", and fragmentations 19 to 22 plus 17 and
                // 18.
                newList.Add(new Filter() { id = "4", sysName = "min_zone_time", value = "0",       //минимальная длина захода в зону, сек.
                    dataSourcesSysNames = new HashSet<string>(agro) { "geozone_name" },
                    fragmentationIds = new HashSet<string>(agroFragmentations) { "17", "18" } });
                newList.Add(new Filter() { id = "5", sysName = "disable_agro_track_overlay", value = "false",    //не учитывать заезды по одному следу
                    dataSourcesSysNames = new HashSet<string>(agroSquare),
                    fragmentationIds = new HashSet<string>(agroFragmentations) });
                newList.Add(new Filter() { id = "6", sysName = "min_agro_work_area", value = "0",  //минимальная заполненность агрозоны, %
                    dataSourcesSysNames = new HashSet<string>(agro),
                    fragmentationIds = new HashSet<string>(agroFragmentations) });
                newList.Add(new Filter() { id = "7", sysName = "min_agro_visits_interval", value = "0", //минимальное время между двумя заездами, сек.
                    dataSourcesSysNames = new HashSet<string>(agro),
                    fragmentationIds = new HashSet<string>(agroFragmentations) });

                // Names are filled only after all filters are created, in the requested language.
                foreach (Filter f in newList)
                    f.name = WebStatic.lang.translate("filter_" + f.sysName, language);
                AllFiltersByLanguage.Add(language, newList);
            }
            return AllFiltersByLanguage[language];
            }
        }
    }
}
