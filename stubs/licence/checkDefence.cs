// Stands in for the maker's licence reader WebStatic.checkDefence(worker, configPath, out terminalCount, out expire),
// which is not in the first commit. It always refuses: no licence is found, so CreateObject answers "ErrorLicenseCheck".
using System;

namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        /// <summary>
        /// Проверка лицензии рядом с конфигурацией (configPath): кол-во терминалов и срок действия.
        /// Замена: лицензия не найдена
        /// </summary>
        public static bool checkDefence(FMWork worker, string configPath, out uint terminal_count, out DateTime expireTime)
        {
            terminal_count = 0;
            expireTime = DateTime.MinValue;
            return false;
        }
    }
}
