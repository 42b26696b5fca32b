/*
 * Process-wide switches read once from stored server properties: a flag is set to true only when
 * its key has the value "1", and after the first load every call returns at once.
 */
namespace NORTALIN.Utils {
    /// <summary>
    /// Флаги для рефакторинга, которые читаются из таблицы server_properties
    /// </summary>
    public static class RefacktoringFlags {

        static bool loaded = false;

        public static bool FOI_2 = true;
        public static bool newrecalc = false;
        public static bool createnewfd = false;


        public static void load(FMWork worker) {
            if (loaded) return;
            var storedProps = NORTALIN.Web.WebStatic.getServerProperties(worker);
            foreach (var prop in storedProps) {
                // The key newfoi sets FOI_2; values other than "1" leave a flag as it was.
                if (prop.Key == "newfoi" && prop.Value == "1") FOI_2 = true;
                if (prop.Key == "newrecalc" && prop.Value == "1") newrecalc = true;
                if (prop.Key == "createnewfd" && prop.Value == "1") createnewfd = true;
            }
            loaded = true;
        }
    }
}
