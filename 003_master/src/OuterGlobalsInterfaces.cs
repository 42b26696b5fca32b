/*
 * Names the driver strings for four database systems as constants, so callers need not repeat the
 * literals.
 */
namespace NORTALIN
{
    public class fmDBMS
    {
        public const string MySQL = "MySQL ODBC 5.1 Driver";
        public const string Microsoft_SQL = "SQL Server Native Client 10.0";
        public const string PostgreSQL = "PostgreSQL Unicode";
        public const string MySQLData = "MySQL Data";
    }
}
