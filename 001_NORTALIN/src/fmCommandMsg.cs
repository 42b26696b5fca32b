/*
 * Represents a command-message record tied to an object and a user, stored in the f_command_msg
 * table through an FMWork worker. Save and Create build the same column and value lists and insert
 * a row, storing the new id in Uid. Create first checks the user group's permission and returns a
 * translated text instead of an id. Parse rebuilds an instance from a DataRow and can resolve the
 * user name from a preloaded users table or a per-row query. Errors are logged through the worker
 * and not rethrown.
 */
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Data;

namespace NORTALIN
{
    [System.Serializable]
    public class fmCommandMsg
    {
        public UInt64 Uid { get; set; }
        public UInt64 Object_id { get; set; }
        /// <summary>
        /// Object_name and User_name have no setters; only Parse fills them, so messages built with
        /// either constructor keep them empty.
        /// </summary>
        public string Object_name { get { return object_name; } }
        public DateTime Date_create { get; set; }
        public DateTime Date_IO { get; set; }
        public fmCmdType Type { get; set; }
        public UInt64 User_id { get; set; }
        public string User_name { get { return user_name; } }
        public string Message { get; set; }
        public fmCmdChannel Channel { get; set; }

        private string object_name = String.Empty;
        private string user_name = String.Empty;

        public fmCommandMsg()
        {

        }

        public fmCommandMsg(ulong object_id, ulong user_id, fmCmdType type, string message, fmCmdChannel channel)
        {
            Object_id = object_id;
            User_id = user_id;
            Type = type;
            Message = message;
            Channel = channel;
        }

        public UInt64 Save(FMWork worker)
        {
            try
            {
                // Columns and values are matched by position, so both lists must stay in the same
                // order; date_create and last_change both get the current UTC time formatted by
                // the worker.
                List<string> f_names = new List<string> { "object_id", "date_create", "type", "user_id", "message", "channel", "last_change" };
                List<string> f_params = new List<string> { Object_id.ToString(),
                    worker.GetDateTime(DateTime.UtcNow),
                    ((int)Type).ToString(),
                    User_id.ToString(),
                    Message,
                    ((int)Channel).ToString(),
                    worker.GetDateTime(DateTime.UtcNow)
                };
                // date_io is only written when Date_IO was set; a default DateTime leaves the
                // column out of the insert.
                if (Date_IO != default(DateTime))
                {
                    f_names.Add("date_io");
                    f_params.Add(worker.GetDateTime(Date_IO)); 
                }
                // Uid is overwritten with the inserted id; if the insert throws, Save returns 0
                // and Uid keeps its earlier value.
                Uid = worker.InsertAndLastId("f_command_msg", f_names, f_params);
                return Uid;
            }
            catch (Exception e)
            {
                worker.AddError("Save() in fmCommandMsg.cs", e);
                return 0;
            }
        }

        public string Create(FMWork worker, ulong user_group_id, string lng, bool check_permiss = true)
        {
            try
            {
                // Passing check_permiss as false skips the group check. The log entry uses the
                // en-us text while the returned text uses lng.
                if (check_permiss)
                {
                    var is_creatable = WebStatic.IsCreateCommand(worker, user_group_id);
                    if (!is_creatable)
                    {
                        worker.Add("Creating a command-message", WebStatic.lang.translate("PermissionsNotEnough", "en-us"), "user_group_id=" + user_group_id);
                        return WebStatic.lang.translate("PermissionsNotEnough", lng);
                    }
                }
                List<string> f_names = new List<string> { "object_id", "date_create", "type", "user_id", "message", "channel", "last_change" };
                List<string> f_params = new List<string> { Object_id.ToString(),
                    worker.GetDateTime(DateTime.UtcNow),
                    ((int)Type).ToString(),
                    User_id.ToString(),
                    Message,
                    ((int)Channel).ToString(),
                    worker.GetDateTime(DateTime.UtcNow)
                };
                if (Date_IO != default(DateTime))
                {
                    f_names.Add("date_io");
                    f_params.Add(worker.GetDateTime(Date_IO));
                }
                Uid = worker.InsertAndLastId("f_command_msg", f_names, f_params);
                // On success the result reads like "Ok - id:42"; on failure it is the exception
                // message, so callers must tell the two apart by content.
                return "Ok - id:" + Uid;
            }
            catch (Exception e)
            {
                worker.AddError("Create() in fmCommandMsg.cs", e);
                return e.Message;
            }
        }

        public static fmCommandMsg Parse(FMWork worker, DataRow row)
        {
            // With no users table passed, a non-zero user id triggers a separate select on f_users
            // for the name.
            return Parse(worker, null, row, true);
        }

        public static fmCommandMsg Parse(FMWork worker, DataTable users, DataRow row, bool loadUser = true)
        {
            try
            {
                fmCommandMsg cmd = new fmCommandMsg();
                cmd.Uid = Convert.ToUInt64(row["uid"]);
                cmd.Object_id = Convert.ToUInt64(row["object_id"]);
                // The object_name column is optional in the row; a missing column is swallowed and
                // the name stays empty.
                try
                {
                    cmd.object_name = row["object_name"].ToString();
                }
                catch
                {
                }
                cmd.Date_create = DateTime.Parse(row["date_create"].ToString());
                // date_io may be NULL or empty; then Date_IO stays default, which Save and Create
                // treat as unset.
                if (!Convert.IsDBNull(row["date_io"]) && !string.IsNullOrEmpty(row["date_io"].ToString()))
                    cmd.Date_IO = DateTime.Parse(row["date_io"].ToString());
                cmd.Type = (fmCmdType)Convert.ToInt32(row["type"].ToString());
                cmd.User_id = Convert.ToUInt64(row["user_id"]);
                if (loadUser)
                {
                    // A user id of 0 skips the lookup. With a users table, a linear scan takes the
                    // first row whose users_id matches; no match leaves user_name empty.
                    if (cmd.User_id != 0)
                        if (users == null)
                            cmd.user_name = worker.SelectField("f_users", "users_name", "users_id=" + cmd.User_id);
                        else
                            for (int i = 0; i < users.Rows.Count; i++)
                                if (Convert.ToUInt64(users.Rows[i]["users_id"]) == cmd.User_id)
                                {
                                    cmd.user_name = users.Rows[i]["users_name"].ToString();
                                    break;
                                }
                }
                cmd.Message = row["message"].ToString();
                cmd.Channel = (fmCmdChannel)Convert.ToInt32(row["channel"].ToString());
                return cmd;
            }
            catch (Exception e)
            {
                // Any failing field conversion aborts the whole parse and returns null, so callers
                // must check for null.
                worker.AddError("Parse() in fmCommandMsg.cs", e);
                return null;
            }
        }

        public static int DeleteByObjectId(FMWork worker, UInt64 object_id, string transId = "")
        {
            // Deletes every message of the object, optionally inside transaction transId; a
            // negative result skips updating the object's last-change mark.
            int result = worker.Delete("f_command_msg", "object_id=" + object_id, transId);
            if (result > -1)
                WebStatic.setObjectLastChange(worker, object_id, transId);
            return result;
        }
    }
}
