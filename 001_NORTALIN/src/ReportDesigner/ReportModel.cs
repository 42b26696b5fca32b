/*
 * Stores report-designer layouts as JSON text in a table keyed by report guid and company id, and
 * rebuilds them into a tree of typed elements. ParseJToken reads each object's "component"
 * property to pick the element type and recurses through "children" for report, table and row
 * nodes. Create, update and delete compare the stored company id with the caller's before writing.
 * GetReportWithData loads a report by guid, checks that the user group may see its company, and
 * then lets the report generate its data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORTALIN.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NORTALIN.Base;

namespace NORTALIN.ReportDesigner
{
    public class ReportModel
    {
        /// <summary>
        /// Lists guid and name of each report of one company; a DBNull in either column makes the
        /// string cast throw.
        /// </summary>
        public static List<ReportListItem> GetAllReportsByCompanyId(UInt64 companyId, FMWork worker)
        {
            DataTable all_reports = worker.SelectTable(
                StringConstants.TableName,
                new List<String>() { StringConstants.FieldGuid, StringConstants.FieldName },
                $"{StringConstants.FieldCompanyId}={companyId}", false);

            List<ReportListItem> ans = new List<ReportListItem>();
            foreach (DataRow dr in all_reports.Rows)
            {
                ans.Add(new ReportListItem { id = (string)dr[StringConstants.FieldGuid], name = (string)dr[StringConstants.FieldName] });
            }

            return ans;
        }

        public static Report GetReportByGuid(String reportGuid, UInt64 companyId, FMWork worker)
        {
            // The company id in the condition means another company's report comes back as null.
            DataRow dr = worker.SelectRow(
                StringConstants.TableName,
                string.Format("{0}={1} AND {2}={3}", StringConstants.FieldGuid, reportGuid, StringConstants.FieldCompanyId, companyId),
                "");

            if (dr == null)
                return null;

            JObject structure = JsonConvert.DeserializeObject<JObject>((String)dr[StringConstants.FieldStructure]);
            // Id, name and company come only from the stored JSON here, unlike ParseFromDB; a root
            // component other than "report" makes the cast throw.
            Report report = (Report)ParseJToken(structure.Root);
            
            return report;
        }

        public static void CreateUpdateReport(JObject reportJson, UInt64 companyId, FMWork worker)
        {
            AbstractElement elem = ParseJToken(reportJson.Root);
            string guid = elem.id;
            string name = elem.name;

            string reportStructure = JsonConvert.SerializeObject(reportJson);

            // Max over the company column for this guid; empty or "0" is taken to mean no report
            // with this guid exists yet.
            string strGenCmpId = worker.SelectField(StringConstants.TableName, StringConstants.FieldCompanyId, string.Format("{0}={1}", StringConstants.FieldGuid, guid), fmFunctionDB.Max, "");
            if (string.IsNullOrEmpty(strGenCmpId) || strGenCmpId == "0")
            {
                // A new report is owned by the calling company.
                worker.Insert(
                    StringConstants.TableName,
                    new List<String>() { StringConstants.FieldGuid, StringConstants.FieldName, StringConstants.FieldStructure, StringConstants.FieldCompanyId },
                    new List<String>() { guid, name, reportStructure, companyId.ToString() });
            }
            else
            {
                // Existing report: saving is refused if another company owns it, e.g. stored 5 and
                // caller 7 throws before any update.
                UInt64 currCmpId = UInt64.Parse(worker.SelectField(StringConstants.TableName, StringConstants.FieldCompanyId, string.Format("{0}={1}", StringConstants.FieldGuid, guid)));
                if (companyId != currCmpId)
                    throw new Exception("Not enough permissions for editing this report.");

                // Only name and structure change; the owning company stays as stored.
                worker.UpdateWhere(
                   StringConstants.TableName,
                   new List<String>() { StringConstants.FieldName, StringConstants.FieldStructure },
                   new List<String>() { name, reportStructure },
                   string.Format("{0}={1}", StringConstants.FieldGuid, guid));
            }
        }

        public static void DeleteReportByGuid(String reportGuid, UInt64 companyId, FMWork worker)
        {
            // make checks for deleting
            UInt64 currCmpId = UInt64.Parse(worker.SelectField(StringConstants.TableName, StringConstants.FieldCompanyId, string.Format("{0}={1}", StringConstants.FieldGuid, reportGuid)));
            // Ownership must match before deleting; if the lookup yields an empty string for an
            // unknown guid, UInt64.Parse throws first.
            if (companyId != currCmpId)
                throw new Exception("Not enough permissions for deleting this report.");

            worker.Delete(
                StringConstants.TableName,
                string.Format("{0}={1}", StringConstants.FieldGuid, reportGuid));
        }

        private static AbstractElement ParseJToken(JToken jToken)
        {
            // Non-objects, objects without a "component" property and unknown components all parse
            // to null, so a null can end up in a parent's children.
            if (jToken.Type != JTokenType.Object)
                return null;

            string type = (String)((JProperty)jToken.FirstOrDefault(x => x.Type == JTokenType.Property && ((JProperty)x).Name == "component"))?.Value;
            if (type == null)
                return null;

            switch (type)
            {
                case "report":
                    {
                        Report report = jToken.ToObject<Report>();
                        // Deserialised children are discarded and rebuilt through this method so
                        // each child becomes the type named by its own component; an object with
                        // no "children" property throws NullReferenceException here.
                        report.children.Clear();
                        var children = (JArray)((JProperty)jToken.FirstOrDefault(x => x.Type == JTokenType.Property && ((JProperty)x).Name == "children")).Value;
                        foreach (var child in children)
                            report.children.Add(ParseJToken(child));

                        return report;
                    }
                case "table":
                    {
                        Table table = jToken.ToObject<Table>();
                        // Same rebuild as for report.
                        table.children.Clear();
                        var children = (JArray)((JProperty)jToken.FirstOrDefault(x => x.Type == JTokenType.Property && ((JProperty)x).Name == "children")).Value;
                        foreach (var child in children)
                            table.children.Add(ParseJToken(child));

                        return table;
                    }
                case "row":
                    {
                        Row row = jToken.ToObject<Row>();
                        row.children.Clear();
                        var children = (JArray)((JProperty)jToken.FirstOrDefault(x => x.Type == JTokenType.Property && ((JProperty)x).Name == "children")).Value;
                        foreach (var child in children)
                            row.children.Add(ParseJToken(child));

                        return row;
                    }
                case "column":
                    {
                        Column column = jToken.ToObject<Column>();
                        // Column is a leaf; RefillSysName is called on its data source when one is
                        // present.
                        if (column.dataSource != null) column.dataSource.RefillSysName();
                        return column;
                    }
                case "chart":
                    // Charts and maps are leaves deserialised directly.
                    return jToken.ToObject<Chart>();
                case "map":
                    return jToken.ToObject<Map>();
                default:
                    return null;
            }
        }

        public static ReportView GetReportWithData(ReportSettings reportSettings, FMWork worker, fmSession session)
        {
            // A missing report, or one whose company the session's user group cannot see, gives
            // null instead of generated data.
            Report report = LoadReportById(worker, reportSettings.rid, session.Id_group_user);
            if (report == null) return null;
            return report.GenerateReport(worker, reportSettings, session);
        }

        public static Report LoadReportById(FMWork worker, string id, ulong userGroupId)
        {
            // Looked up by guid alone; company access is checked afterwards through
            // IsVisibleCompany.
            Report report = ParseFromDB(worker, worker.SelectRow(StringConstants.TableName,
                               string.Format("{0}={1}", StringConstants.FieldGuid,
                               id)));
            if (report == null) return null;
            if (!WebStatic.IsVisibleCompany(worker, userGroupId, report.CompanyId)) return null;
            return report;
        }

        private static Report ParseFromDB(FMWork worker, DataRow row)
        {
            if (row == null) return null;
            Report report = null;
            try
            {
                var structure = JsonConvert.DeserializeObject<JObject>(row[StringConstants.FieldStructure].ToString());
                // Row columns override the id, company and name held in the JSON. Any failure,
                // including a root that parses to null or is not a report, is logged and yields
                // null.
                report = (Report)ParseJToken(structure.Root);
                report.id = row[StringConstants.FieldGuid].ToString();
                report.CompanyId = Convert.ToUInt64(row[StringConstants.FieldCompanyId]);
                report.name = row[StringConstants.FieldName].ToString();
            }
            catch (Exception ex)
            {
                report = null;
                worker.AddError("ParseFromDB in ReportModel.cs for ReportDesigner", ex);
            }
            
            return report;
        }
    }
}
