/*
 * Manages user-defined commands stored in f_user_command, each with a name, owning company,
 * protocol and command text. Instances map rows through Parse, supply their column values for
 * saving, and reject a name already used by another command of the same company and protocol. The
 * static helpers load commands for a company, by id, or for one object by matching its company and
 * protocol. They log errors on the given worker instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using System.Linq;
using ProjNet.CoordinateSystems;
using NORTALIN.Base;
using NORTALIN.geoZones;
using NORTALIN.Web;

namespace NORTALIN.Reference
{
    [Serializable]
    public class fmUserCommand : fmReference
    {
        protected static string tableName { get { return "f_user_command"; } }
        protected static List<string> tableFields { get { return new List<string>() { "name", "company_id", "protocol_id", "cmd_text" }; } }
        protected static string id_name { get { return "command_id"; } }
        protected static string fileName { get { return "fmUserCommand.cs"; } }
        protected static string nameRef { get { return "Command"; } }
        protected static fmLogAction logActionCreate { get { return fmLogAction.CommandCreate; } }
        protected static fmLogAction logActionChange { get { return fmLogAction.CommandChange; } }
        protected static fmLogAction logActionDelete { get { return fmLogAction.CommandDelete; } }

        protected override List<string> tableValues
        {
            get
            {
                // Order matches tableFields: name, company_id, protocol_id, cmd_text.
                return new List<string> 
                    { 
                        Name, Company_id.ToString(), ProtocolId.ToString(), CommandText
                    };
            }
        }

        public UInt64 ProtocolId { get; set; }
        public string CommandText { get; set; }
        public string ProtocolName {get;set;}

        /// <summary>
        /// Keeps the added fields non-null before any load. Parse never sets ProtocolName, so it
        /// stays empty unless getCommandsByCompanyId fills it.
        /// </summary>
        private void initializeFields()
        {
            ProtocolId = 0;
            CommandText = string.Empty;
            ProtocolName = string.Empty;
        }

        public fmUserCommand()
        {
            initializeFields();
        }

        public fmUserCommand(UInt64 cmd_id)
        {
            initializeFields();
            Load(cmd_id);
        }

        protected override int methodForCompare(fmReference ob1, fmReference ob2)
        {
            // Orders commands by Name with string.CompareTo, which compares by culture.
            return ob1.Name.CompareTo(ob2.Name);
        }

        public override string getFields()
        {
            return "command_id=" + Uid + ", name=" + Name + ", company_id=" + Company_id.ToString() + ", protocol_id=" + ProtocolId.ToString() + ", cmd_text=" + CommandText;
        }

        public override string Parse(DataRow row)
        {
            // There is no try here, so a missing column or a non-numeric protocol_id throws to the
            // caller; the static helpers catch it.
            copyParameters(row);
            ProtocolId = Convert.ToUInt64(row["protocol_id"]);
            CommandText = row["cmd_text"].ToString();
            return "Ok";
        }

        protected override string ExtensionCkeck(string lang, UInt64 companyId)
        {
            // The placeholders map {0}=Name, {1}=Uid, {2}=id_name, {3}=ProtocolId and
            // {4}=companyId, giving for example name=Reset and command_id<>5 and protocol_id=3 and
            // company_id=7. Excluding its own id lets an unchanged command pass without matching
            // itself. The check uses the companyId argument, not Company_id.
            var existName = worker.SelectField(tableName, id_name, string.Format("name={0} and {2}<>{1} and protocol_id={3} and company_id={4}", Name, Uid, id_name, ProtocolId, companyId), fmFunctionDB.Count, "");
            // Any value above zero counts as a duplicate: the attempt is logged with getFields and
            // the translated ErrorReferExists text is returned. null means no conflict.
            if (Convert.ToInt32(existName) > 0)
            {
                worker.Add("Creating a " + nameRef, WebStatic.lang.translate("Error", "en-us"), getFields());
                return WebStatic.lang.translate("ErrorReferExists", lang);
            }
            return null;
        }


        public static List<fmUserCommand> getCommandsByCompanyId(FMWork worker, UInt64 id_company, bool fillProtoName)
        {
            List<fmUserCommand> lc = new List<fmUserCommand>();
            try
            {
                // Sorted by name; only rows that parse to "Ok" are kept.
                var dt = worker.SelectTable(tableName, "company_id=" + id_company, "name", true);
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        var c = new fmUserCommand();
                        if (c.Parse(dt.Rows[i]) == "Ok")
                        {
                            if (fillProtoName)
                            {
                                // Costs one extra query per command when protocol names are
                                // wanted.
                                c.ProtocolName = worker.SelectField("f_protocols", "protocol_name", "protocol_id=" + c.ProtocolId.ToString());
                            }

                            lc.Add(c);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, but the commands gathered so far are still returned;
                // the result is never null.
                worker.AddError("getCommandsByCompanyId", ex);
            }
            return lc;
        }

        public static fmUserCommand getCommandById(FMWork worker, UInt64 cmd_uid)
        {
            fmUserCommand c = null;
            try
            {
                // The constructor loads by id; any exception yields null.
                c = new fmUserCommand(cmd_uid);
            }
            catch (Exception ex)
            {
                worker.AddError("getCommandById", ex);
                c = null;
            }
            return c;
        }

        public static List<KeyValuePair<string, string>> getCommandsForObject(FMWork worker, ulong oid)
        {
            List<KeyValuePair<string, string>> lc = new List<KeyValuePair<string, string>>();

            try
            {
                // Matches on the object's company and protocol, so only commands defined for that
                // object's protocol within its company are returned.
                var dt = worker.SelectTable(new List<string> { tableName, "f_objects" },string.Format("f_objects.object_id={1} and {0}.company_id=f_objects.company_id and {0}.protocol_id=f_objects.protocol_id" , tableName, oid),false);
                if (dt == null) return lc;
                foreach(DataRow row in dt.Rows)
                {
                    var c = new fmUserCommand();
                    if (c.Parse(row) == "Ok")
                    {
                        // A list of pairs rather than a dictionary, so commands with the same name
                        // stay as separate entries.
                        lc.Add(new KeyValuePair<string, string>( c.Name, c.CommandText));
                    }
                }

            }
            catch (Exception ex)
            {
                worker.AddError("getCommandsForObject", ex);
            }
            return lc;
        }
    }
}
