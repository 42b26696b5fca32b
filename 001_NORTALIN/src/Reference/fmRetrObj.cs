/*
 * Holds one link between a retranslation server and a tracked object, kept as a row of
 * f_transfer_objects together with the last forwarded point. Parse builds an instance from such a
 * row and, unless the identifier contains "id_", fills the Fort111 flag, IMEI and phone through
 * further lookups. Insert and the delete methods write or remove link rows through the FMWork
 * passed in. The instance methods log any exception on that worker and return 0, or null in the
 * case of Parse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NORTALIN.Web;

namespace NORTALIN.Reference
{
    [Serializable]
    public class fmRetrObj
    {
        public UInt64 Server_id { get; set; }
        public string Object_ident { get; set; }
        public UInt64 Last_point { get; set; }
        public DateTime Last_send_time { get; set; }
        public bool Fort111 { get; set; }
        public string Tel_number { get; set; }
        public string IMEI { get; set; }
        public Base.FObject nortalin_obj = null;
        public string termPassword = "";
        public string groupName = "";

        public fmRetrObj()
        {

        }

        public fmRetrObj(string object_ident, UInt64 last_point)
        {
            Object_ident = object_ident;
            Last_point = last_point;
        }

        public int Insert(FMWork worker, UInt64 server_id, string transId = "")
        {
            try
            {
                int result = 0;
                // Identifiers that are empty or "0" are skipped and return 0 without touching the
                // database.
                if (string.IsNullOrEmpty(Object_ident) || Object_ident == "0") return result;

                this.Server_id = server_id;
                // Server_id is recorded on this instance before the insert, so the object keeps
                // the server it was linked to; Last_send_time is not written.
                result = worker.Insert("f_transfer_objects", new List<string> { "server_id", "object_ident", "last_point" }, (new List<string> { Server_id.ToString(), Object_ident, Last_point.ToString() }), transId);
                return result;
            }
            catch (Exception ex)
            { worker.AddError("Save() in fmRetrObj.cs", ex); return 0; }
        }

        public int DeleteFromServer(FMWork worker)
        {
            try
            {
                // Removes every link row of the server held in Server_id, not just this object's
                // row, and runs outside any transaction.
                int result = worker.Delete("f_transfer_objects", "server_id=" + Server_id, "");
                return result;
            }
            catch (Exception ex)
            { worker.AddError("DeleteFromServer() in fmRetrObj.cs", ex); return 0; }
        }

        public int DeleteFromObject(FMWork worker)
        {
            try
            {
                // Removes this object's link rows on all servers.
                int result = worker.Delete("f_transfer_objects", "object_ident=" + Object_ident, "");
                return result;
            }
            catch (Exception ex)
            { worker.AddError("DeleteFromObject() in fmRetrObj.cs", ex); return 0; }
        }

        public static fmRetrObj Parse(FMWork worker, DataRow row)
        {
            try
            {
                fmRetrObj ret = new fmRetrObj();
                ret.Server_id = Convert.ToUInt64(row["server_id"]);
                ret.Object_ident = row["object_ident"].ToString();
                ret.Last_point = Convert.ToUInt64(row["last_point"]);
                // An empty last_send_time leaves Last_send_time at DateTime.MinValue.
                if (!string.IsNullOrEmpty(row["last_send_time"].ToString())) ret.Last_send_time = DateTime.Parse(row["last_send_time"].ToString());
                // Identifiers containing "id_" skip the protocol lookup and stay non-Fort111.
                // Others become true only when the joined protocol name is fort-111 or fort-111m,
                // compared case-insensitively.
                if (ret.Object_ident.IndexOf("id_") > -1) ret.Fort111 = false;
                else
                {
                    var protoname = worker.SelectField(new List<string>() { "f_objects as o", "f_protocols as p" },
                        "p.protocol_name", "o.protocol_id=p.protocol_id and object_id=" + ret.Object_ident);
                    if (protoname != null) 
                        if (protoname.ToLower() == "fort-111" || protoname.ToLower() == "fort-111m" ) 
                            ret.Fort111 = true;
                }
                // Starts empty so the "id_" case still ends with an empty phone rather than null.
                ret.Tel_number = string.Empty;
                if (ret.Object_ident.IndexOf("id_") == -1)
                {
                    var imei = worker.SelectField("f_objects", "imei", "object_id=" + ret.Object_ident);
                    if(!string.IsNullOrEmpty(imei)) ret.IMEI = imei;
                    var tel_number = worker.SelectField("f_properties", "value", "key=tel_number and object_id=" + ret.Object_ident);
                    if (!string.IsNullOrEmpty(tel_number)) ret.Tel_number = tel_number;
                    else
                    {
                        // With no tel_number property the IMEI doubles as the phone value; if the
                        // IMEI lookup was empty too, Tel_number ends up null or empty.
                        ret.Tel_number = imei;
                    }
                    
                }

                return ret;
            }
            catch (Exception ex)
            { worker.AddError("Parse() in fmRetrObj.cs", ex); return null; }
        }

        public static int DeleteByObjectId(FMWork worker, UInt64 object_id, string transId = "")
        {
            // Unlike the instance deletes, this joins the caller's transaction and refreshes the
            // object's last-change mark whenever the delete did not return -1, including when zero
            // rows were removed.
            int result = worker.Delete("f_transfer_objects", "object_ident=" + object_id, transId);
            if (result > -1) WebStatic.setObjectLastChange(worker, object_id, transId);
            return result;
        }
    }
}
