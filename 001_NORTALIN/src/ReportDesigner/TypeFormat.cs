/*
 * Supplies a fixed catalog of fourteen display formats for numbers, time spans and dates, with
 * labels translated per language. GetAll builds the catalog once per language under a lock on a
 * shared static dictionary. Later calls get the cached list, so every caller for one language
 * receives the same list instance. GetById uses "ru-ru" when no language is given and looks up a
 * format by its string id.
 */
using NORTALIN.Web;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace NORTALIN.ReportDesigner
{
    public class TypeFormat
    {
        /// <summary>
        /// This is a cache keyed by language. Entries are added once and never removed, and the
        /// dictionary itself serves as the lock object.
        /// </summary>
        [JsonIgnore]
        private static Dictionary<string, List<TypeFormat>> AllTypeFormatsByLanguage;

        public string id { get; set; }

        public string name { get; set; }

        public string type { get; set; }

        public string format { get; set; }

        static TypeFormat()
        {
            AllTypeFormatsByLanguage = new Dictionary<string, List<TypeFormat>>();
        }

        public static List<TypeFormat> GetAll(string language)
        {
            // The check, the build and the Add all run under the lock. Without it, two threads
            // asking for a new language at once could both try to add the same key, and Add throws
            // on a duplicate key.
            lock (AllTypeFormatsByLanguage)
            {
            if (!AllTypeFormatsByLanguage.ContainsKey(language))
            {
                List<TypeFormat> allTypeFormatsByLanguage = new List<TypeFormat>();
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "1", type = "number", name = "0", format = "0" });
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "2", type = "number", name = "0.0", format = "0.0" });
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "3", type = "number", name = "0.00", format = "0.00" });
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "4", type = "number", name = "0.000", format = "0.000" });

                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "5", type = "timespan", name = WebStatic.lang.translate("hh:mm:ss", language), format = "hh:mm:ss" });
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "6", type = "timespan", name = WebStatic.lang.translate("hh:mm", language), format = "hh:mm" });
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "7", type = "timespan", name = WebStatic.lang.translate("hh", language), format = "hh" });

                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "8", type = "datetime", name = WebStatic.lang.translate("dd.MM.yyyy hh:mm:ss", language), format = "dd.MM.yyyy HH:mm:ss"  });
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "9", type = "datetime", name = WebStatic.lang.translate("dd.MM.yyyy", language), format = "dd.MM.yyyy" });
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "10", type = "datetime", name = WebStatic.lang.translate("dd.MM", language), format = "dd.MM" });
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "11", type = "datetime", name = WebStatic.lang.translate("MM.yyyy", language), format = "MM.yyyy" });
                // Ids 12 and 13 reuse the label keys of ids 5 and 6, so they show the same name.
                // They differ only in type and in the HH format.
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "12", type = "datetime", name = WebStatic.lang.translate("hh:mm:ss", language), format = "HH:mm:ss" });
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "13", type = "datetime", name = WebStatic.lang.translate("hh:mm", language), format = "HH:mm" });

                // This entry is added last, so id 14 follows the datetime entries in list order
                // instead of sitting with the other timespan formats.
                allTypeFormatsByLanguage.Add(new TypeFormat() { id = "14", type = "timespan", name = WebStatic.lang.translate("d hh:mm:ss", language), format = "d hh:mm:ss" });

                AllTypeFormatsByLanguage.Add(language, allTypeFormatsByLanguage);
            }
            return AllTypeFormatsByLanguage[language];
            }
        }


        public static TypeFormat GetById(string formatId, string lang)
        {
            if(string.IsNullOrEmpty(lang))
                lang = "ru-ru";
            var frs = GetAll(lang);
            // Returns null when no entry has the id. Ids are compared as exact strings, so for
            // example "14" matches only the d hh:mm:ss entry.
            return frs.FirstOrDefault(x => x.id == formatId);
        }
    }
}
