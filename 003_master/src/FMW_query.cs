using System.Collections.Generic;

namespace NORTALIN
{
    /// <summary>
    /// Запрос к БД.
    /// </summary>
    internal class FMW_query
    {
        internal FMW_Shard? shard = null; // к какому шарду пойдет запрос (null - авторазбивка)
        internal string query = ""; // запрос
        internal string tranzID = ""; //идентификатор транзакции

        internal FMW_query_type query_type = FMW_query_type.SELECT; //тип запроса select/insert и тд
        internal FMW_query_dest query_destination = FMW_query_dest.DB;
        internal List<string> tables = new List<string>(); //таблицы, участвующие в запросе
        internal Dictionary<string, string> parameters = new Dictionary<string, string>(); //параметры запроса (@имя - значение)
        internal fmDBMSenum DBtype = fmDBMSenum.none;

        /// <summary>
        /// Кол-во повторных попыток выполнения запроса, если БД не отвечает.
        /// </summary>
        internal int NumberOfRetries = 0;

        public override string ToString()
        {
            return query;
        }
    }
}
