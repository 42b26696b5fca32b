/*
 * Enumerations for the data layer: shard routing, database engine, aggregate function, log level,
 * and query type and destination.
 */
using System;

namespace   NORTALIN
{
    public enum FMW_ShardRule { Base = 0, FOI = 1, Sessions = 2, FD = 3 }
    /// <summary>
    /// The FM7 DB Management syst. enum
    /// </summary>
    public enum fmDBMSenum { 
        none = 0,
        MySQL_ODBC =1,
        Microsoft_SQL10 = 2,
        PostgreSQL = 3,
        MySQLData = 4,
        SQLite=5
    }

    /// <summary>
    /// Функция БД
    /// </summary>
    [Serializable()]
    
    public enum fmFunctionDB
    {
        NoFunction = 0,
        None = NoFunction,
        /// <summary>
        /// Aliases share one value, so MAX equals Max, and ToString may give either name.
        /// </summary>
        Max = 1, MAX = Max,
        Min = 2, MIN = Min,
        Count = 3, COUNT = Count, count = Count,
        Avg = 4, AVG = Avg,
        Sum = 5, SUM = Sum, sum = Sum,
        VAL_INT = 6,
        SUM_DECIMAL = 7,
        MAX_DATE = 8
    }

    /// <summary>
    /// The FM7 Log levels
    /// </summary>
    [Serializable()]
    public enum fmLogLevel
    {
        System = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    }
    /// <summary>
    /// Numbering starts at 1, so UPDATE is 2 and CREATE is 5; a default 0 matches no member.
    /// </summary>
    enum FMW_query_type { INSERT = 1, UPDATE, ALTER, SELECT, CREATE }

    enum FMW_query_dest { DB = 1, LOG, FOI }
}
