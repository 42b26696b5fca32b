/*
 * Represents a retranslation server, a row of f_transfer_servers, together with the objects whose
 * points it forwards, kept as fmRetrObj rows in f_transfer_objects. Parse maps a server row onto
 * the properties and, when asked, loads each linked object and swaps in a protocol-specific
 * identifier from f_properties. The save, update and delete hooks keep the link rows in step with
 * Objects: save inserts them all, update applies only the difference against the database, and
 * delete removes them. setObjectsFromList fills Objects from a list of identifiers, reusing stored
 * last points or computing a starting point from a date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace NORTALIN.Reference
{
    [Serializable]
    public class fmRetranslation : fmReference
    {
        protected static string tableName { get { return "f_transfer_servers"; } }
        /// <summary>
        /// Column order must match tableValues position by position; both hold 13 entries.
        /// </summary>
        protected static List<string> tableFields { get { return new List<string>() { "name", "proto", "url", "login", "password", "proxy", "proxy_login", "proxy_password", "last_change", "company_id", "active", "m2m", "disp_id" }; } }
        protected static string id_name { get { return "server_id"; } }
        protected static string fileName { get { return "fmRetranslation.cs"; } }
        protected static string nameRef { get { return "Retranslation"; } }
        protected static Base.fmLogAction logActionCreate { get { return Base.fmLogAction.RetranslationCreate; } }
        protected static Base.fmLogAction logActionChange { get { return Base.fmLogAction.RetranslationChange; } }
        protected static Base.fmLogAction logActionDelete { get { return Base.fmLogAction.RetranslationDelete; } }

        /// <summary>
        /// Proto is stored as its integer value and the two flags as "1"/"0". last_change is the
        /// current UTC time at the moment the list is built, not the Last_change property.
        /// </summary>
        protected override List<string> tableValues { get { return new List<string>() { Name, ((int)Proto).ToString(), URL, Login, Password, Proxy, Proxy_login, Proxy_password, worker.GetDateTime(DateTime.UtcNow), Company_id.ToString(), (Active == true ? "1" : "0"), (m2m == true ? "1" : "0"), Disp_id }; } }

        public fmRetrProto Proto { get; set; }
        public string URL { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Proxy { get; set; }
        public string Proxy_login { get; set; }
        public string Proxy_password { get; set; }
        public DateTime Last_change { get; set; }
        public bool Active { get; set; }
        public bool m2m { get; set; }
        public string Status { get; set; }
        public string Disp_id { get; set; }

        /// <summary>
        /// Parse and setObjectsFromList only append to this list; nothing here clears it.
        /// </summary>
        private List<fmRetrObj> objects = new List<fmRetrObj>();
        public List<fmRetrObj> Objects { get { return objects; } set { objects = value; } }

        /// <summary>
        /// The negated chain reads as Proto being one of EGTS, EGTS_285, FORT111, WialonIPS,
        /// WialonRetranslator or TeltonikaFM4, and JSON is added by the trailing OR. These are
        /// exactly the protocols for which Parse takes an IMEI override from f_properties; Olymp,
        /// which overrides the phone instead, gives false.
        /// </summary>
        public bool needLoadObjects()
        {
            if (!(Proto != fmRetrProto.EGTS && Proto != fmRetrProto.EGTS_285 && 
                Proto != fmRetrProto.FORT111 && 
                Proto != fmRetrProto.WialonIPS && Proto != fmRetrProto.WialonRetranslator && 
                Proto != fmRetrProto.TeltonikaFM4) 
                || Proto == fmRetrProto.JSON) return true;
            return false;
        }

        public fmRetranslation()
        {
            // New servers start active; the id constructor does not preset this, so there the
            // value comes only from the row.
            Active = true;
        }

        public fmRetranslation(UInt64 server_id)
        {
            Load(server_id);
        }

        /// <summary>
        /// Every pair compares equal; LoadAll orders by Name on its own.
        /// </summary>
        protected override int methodForCompare(fmReference ob1, fmReference ob2)
        {
            return 0;
        }

        public override string getFields()
        {
            // Both passwords are masked with "***" so the text can be logged.
            return "Server_id: " + this.Uid + ", name: " + Name + ", proto: " + Proto + ", url:  " + URL + ", login: " + Login + ", password: " + "***" + ", proxy: " + Proxy + ", proxy_login: " + Proxy_login + ", proxy_password: " + "***" + ", last_change: " + Last_change.ToString() + ", company_id: " + Company_id + ", active: " + Active.ToString() + ", m2m: " + m2m.ToString() + ", disp_id: " + Disp_id;
        }

        public string Parse(DataRow row, bool loadObjects)
        {
            // A missing row, as from Load with an unknown id, returns "Error" without logging.
            if (row == null) return "Error";
            try
            {
                copyParameters(row);
                Proto = (fmRetrProto)Convert.ToInt32(row["proto"]);
                URL = row["url"].ToString();
                Login = row["login"].ToString();
                Password = row["password"].ToString();
                Proxy = row["proxy"].ToString();
                Proxy_login = row["proxy_login"].ToString();
                Proxy_password = row["proxy_password"].ToString();
                // An unparsable last_change throws into the catch below, so the parse returns
                // "Error" with only the fields set up to this point.
                Last_change = DateTime.Parse(row["last_change"].ToString());

                // Each of these columns is read inside its own empty catch, so a missing or
                // unconvertible column leaves the property at its current value instead of failing
                // the whole parse.
                try { Active = Convert.ToBoolean(row["active"]); } catch { }
                try { m2m = Convert.ToBoolean(row["m2m"]); } catch { }
                try { Disp_id = row["disp_id"].ToString(); } catch { }

                try { Status = row["err_text"].ToString(); } catch { }

                if (loadObjects)
                {
                    // The lookup uses this.Uid, so the server id has to be filled by the time this
                    // runs.
                    DataTable dt = worker.SelectTable("f_transfer_objects", "server_id=" + this.Uid, false);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        var o = fmRetrObj.Parse(worker, dt.Rows[i]);
                        // Identifiers containing "id_" keep what fmRetrObj.Parse gave them. For
                        // the rest, the property matching Proto replaces the IMEI (or the phone
                        // for Olymp and Olymp_ODS), but only when it is non-empty. For example, an
                        // EGTS server with id_egts = 12345 on object 7 gets IMEI 12345 for that
                        // object; without the property it keeps the IMEI from f_objects.
                        if (!o.Object_ident.Contains("id_"))
                        {
                            if (Proto == fmRetrProto.EGTS_285)
                            {
                                var id_285 = worker.SelectField("f_properties", "value", "key=id_285 and object_id=" + o.Object_ident);
                                if (!string.IsNullOrEmpty(id_285)) o.IMEI = id_285;
                            }
                            if (Proto == fmRetrProto.EGTS)
                            {
                                var id_egts = worker.SelectField("f_properties", "value", "key=id_egts and object_id=" + o.Object_ident);
                                if (!string.IsNullOrEmpty(id_egts)) o.IMEI = id_egts;
                            }
                            if (Proto == fmRetrProto.Olymp || Proto == fmRetrProto.Olymp_ODS)
                            {
                                var id_olymp = worker.SelectField("f_properties", "value", "key=id_olymp and object_id=" + o.Object_ident);
                                if (!string.IsNullOrEmpty(id_olymp)) o.Tel_number = id_olymp;
                            }
                            if (Proto == fmRetrProto.FORT111)
                            {
                                var id_111 = worker.SelectField("f_properties", "value", "key=id_fort111 and object_id=" + o.Object_ident);
                                if (!string.IsNullOrEmpty(id_111)) o.IMEI = id_111;
                            }

                            if (Proto == fmRetrProto.WialonIPS)
                            {
                                var id_wialon = worker.SelectField("f_properties", "value", "key=id_wialon and object_id=" + o.Object_ident);
                                if (!string.IsNullOrEmpty(id_wialon)) o.IMEI = id_wialon;
                            }
                            if (Proto == fmRetrProto.WialonRetranslator)
                            {
                                var id_wialon_ret = worker.SelectField("f_properties", "value", "key=id_wialon_retranslator and object_id=" + o.Object_ident);
                                if (!string.IsNullOrEmpty(id_wialon_ret)) o.IMEI = id_wialon_ret;
                            }
                            if (Proto == fmRetrProto.TeltonikaFM4)
                            {
                                var id_wialon_ret = worker.SelectField("f_properties", "value", "key=id_teltonikafm4 and object_id=" + o.Object_ident);
                                if (!string.IsNullOrEmpty(id_wialon_ret)) o.IMEI = id_wialon_ret;
                            }
                            if (Proto == fmRetrProto.JSON)
                            {
                                var id_json = worker.SelectField("f_properties", "value", "key=id_json and object_id=" + o.Object_ident);
                                if (!string.IsNullOrEmpty(id_json)) o.IMEI = id_json;
                            }
                        }
                        // Added whether or not an override applied.
                        objects.Add(o);
                    }
                }

                return "Ok";
            }
            catch (Exception ex)
            {
                worker.AddError("Parse in fmRetranslation.cs", ex);
                return "Error";
            }
        }

        public override string Parse(DataRow row)
        {
            // The single-argument form always loads the linked objects as well.
            return Parse(row, true);
        }

        public string Load(UInt64 uid, bool loadObjects)
        {
            // Uses the worker the instance already holds; the overload below sets it first.
            return Parse(worker.SelectRow("f_transfer_servers", "server_id=" + uid), loadObjects);
        }

        public string Load(FMWork wrk, UInt64 uid, bool loadObjects)
        {
            // Assigned before parsing so every query in Parse, including the per-object ones, goes
            // through wrk.
            worker = wrk;
            return Parse(wrk.SelectRow("f_transfer_servers", "server_id=" + uid), loadObjects);
        }

        protected override string additionalSave(string transId = "")
        {
            for (int i = 0; i < objects.Count; i++)
            {
                // Each object is linked under this server's Uid. The first insert returning -1
                // stops the loop and leaves the earlier inserts in place unless the transaction is
                // rolled back; null means success.
                int result = objects[i].Insert(worker, this.Uid, transId);
                if (result == -1) return "Error";
            }
            return null;
        }

        protected override string additionalUpdate(string transId = "")
        {
            // Applies a difference. For example, stored {5, 7} and Objects {7, 9} inserts 9,
            // deletes 5, and leaves the row for 7, including its last_point, untouched. A null
            // result is treated as no stored links.
            var cur_objs = worker.SelectList("f_transfer_objects", "object_ident", "server_id=" + Uid, false, transId);
            if (cur_objs == null) cur_objs = new List<string>();
            List<string> need_objs = new List<string>();
            for (int i = 0; i < objects.Count; i++)
            {
                need_objs.Add(objects[i].Object_ident);
                if (!cur_objs.Contains(objects[i].Object_ident))
                {
                    int result = objects[i].Insert(worker, this.Uid, transId);
                    if (result == -1) return "Error";
                }
            }
            for (int i = 0; i < cur_objs.Count; i++)
            {
                if (!need_objs.Contains(cur_objs[i]))
                {
                    int result = worker.Delete("f_transfer_objects", "server_id=" + Uid + " and object_ident=" + cur_objs[i], transId);
                    // Each delete must remove at least one row; otherwise the update returns
                    // "Error" and the remaining stale rows stay.
                    if (result < 1) return "Error";
                }
            }
            return null;
        }

        protected override string additionalDelete(string transId = "")
        {
            // Zero removed rows is accepted here; only -1 counts as failure.
            int result = worker.Delete("f_transfer_objects", "server_id=" + this.Uid, transId);
            if (result == -1) return "Error";
            else return null;
        }

        public void setObjectsFromList(List<string> objs, DateTime dateFrom)
        {
            // A null list changes nothing; otherwise the identifiers are appended to Objects in
            // the given order.
            if (objs == null) return;
            DataTable dt = worker.SelectTable("f_transfer_objects", "server_id=" + Uid, false);
            for (int i = 0; i < objs.Count; i++)
            {
                bool found = false;
                if (dt != null)
                {
                    // Every stored row is parsed again for each requested identifier, so a known
                    // object keeps its saved last_point and details.
                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        fmRetrObj o = fmRetrObj.Parse(worker, dt.Rows[j]);
                        if (o != null)
                            if (o.Object_ident == objs[i])
                            {
                                objects.Add(o);
                                found = true;
                                break;
                            }
                    }
                }
                if (!found)
                {
                    // A new object starts at point 0 unless it is a non-"id_" identifier with data
                    // in its own table.
                    string max_number = "0";
                    if (!objs[i].StartsWith("id_"))
                    {
                        // First looks for a point id at or after dateFrom in the f_d_<ident>
                        // table. If there is none, it looks before dateFrom with the opposite
                        // ordering flag, and if both are empty the start stays 0.
                        max_number = worker.SelectField("f_d_" + objs[i], "id", "p_time>=" + worker.GetDateTime(dateFrom), "p_time", true);
                        if (string.IsNullOrEmpty(max_number))
                        {
                            max_number = worker.SelectField("f_d_" + objs[i], "id", "p_time<" + worker.GetDateTime(dateFrom), "p_time", false);
                            if (string.IsNullOrEmpty(max_number)) max_number = "0";
                        }
                    }
                    fmRetrObj o = new fmRetrObj(objs[i].ToString(), Convert.ToUInt64(max_number));
                    objects.Add(o);
                }
            }
        }

        public static string UpdateTime(UInt64 server_id, string transId = "")
        {
            // Touches only last_change through the static worker; returns worker.Error when the
            // update returns -1, otherwise null.
            int result = worker.UpdateWhere(tableName, "last_change", worker.GetDateTime(DateTime.UtcNow), "server_id=" + server_id, transId);
            if (result == -1) return worker.Error;
            else return null;
        }

        public static List<fmRetranslation> LoadAll(FMWork worker, bool loadObjects)
        {
            List<fmRetranslation> ret;
            DataTable dt;
            try
            {
                ret = new List<fmRetranslation>();
                dt = worker.SelectTable("f_transfer_servers", false);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    fmRetranslation rs = new fmRetranslation();
                    // The parse result is not checked, so a row that fails still adds a partly
                    // filled server.
                    rs.Parse(dt.Rows[i], loadObjects);
                    ret.Add(rs);
                }

                // Ordered by Name. On any exception the error is logged and null is returned
                // instead of a partial list.
                if(ret.Count > 0) ret = ret.OrderBy(x => x.Name).ToList();

                return ret;
            }
            catch (Exception ex)
            {
                worker.AddError("LoadAll() in fmRetranslation.cs", ex);
                return null;
            }
        }
    }
}
