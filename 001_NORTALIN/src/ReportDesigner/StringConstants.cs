/*
 * Table and column names shared by the report storage queries in ReportModel.
 */
namespace NORTALIN.ReportDesigner
{
    class StringConstants
    {
        public const string TableName = "f_report_designer";
        public const string FieldGuid = "report_guid";
        public const string FieldName = "report_name";
        public const string FieldStructure = "report_structure";
        public const string FieldCompanyId = "company_id";
    }
}
