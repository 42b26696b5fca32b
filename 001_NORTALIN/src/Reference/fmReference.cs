/*
 * Base for company-scoped reference records (name, company id and key) that loads them from a
 * DataRow, orders them, and creates, updates or deletes them through the shared worker with
 * logging. The code reads the runtime type's static non-public properties by position through
 * reflection: index 0 is the table, 2 the key column, 4 the display name in log text, and 5, 6 and
 * 7 the log actions for create, change and delete. Create and Update log the request, check rights
 * and duplicate names, run the ExtensionCkeck hook, call the DB method, then log and record the
 * user action on success. Delete skips the name and hook checks. All three return a message string
 * instead of throwing.
 */
using System;
using System.Data;
using System.Reflection;
using NORTALIN.Base;
using NORTALIN.Web;
using static NORTALIN.FMUsers;

namespace NORTALIN.Reference
{
    public abstract class fmReference : fmReferenceBase
    {
        public string Name { get; set; }
        public UInt64 Company_id { get; set; }

        /// <summary>
        /// Placeholder values; GetProperties without FlattenHierarchy lists only static properties
        /// declared on the runtime type itself, so a derived type needs its own set for the indexed
        /// reads below.
        /// </summary>
        protected static string nameRef { get { return ""; } }
        protected static fmLogAction logActionCreate { get { return fmLogAction.NoAction; } }
        protected static fmLogAction logActionChange { get { return fmLogAction.NoAction; } }
        protected static fmLogAction logActionDelete { get { return fmLogAction.NoAction; } }
        /// <summary>
        /// Заполняет свойства объекта из объекта DataRow
        /// </summary>
        protected string copyParameters(DataRow row)
        {
            try
            {
                // The key column name comes from property index 2, so one method serves every
                // table; Convert.ToUInt64 throws on DBNull, and the catch returns that message
                // instead of "Ok".
                Uid = Convert.ToUInt64(row[GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static)[2].GetValue(null, null).ToString()]);
                Name = row["name"].ToString();
                Company_id = Convert.ToUInt64(row["company_id"]);
                return "Ok";
            }
            catch (Exception ex)
            {
                worker.AddError("copyParameters in " + fileName, ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Orders by a sort string such as "name descending": the second space-separated word sets
        /// the direction, and methodForCompare does the actual comparison. A value with no space
        /// throws IndexOutOfRangeException.
        /// </summary>
        public int CompareTo(fmReference refer, string value)
        {
            fmReference param1 = null;
            fmReference param2 = null;
            // "ascending" in any case compares this against refer; any other word swaps the
            // operands, which reverses the order.
            if (value.Split(' ')[1].ToLower() == "ascending")
            {
                param1 = this;
                param2 = refer;
            }
            else
            {
                param1 = refer;
                param2 = this;
            }

            return methodForCompare(param1, param2);

        }

        /// <summary>
        /// Same direction rule, but only the key "company" is accepted, comparing company names
        /// from the supplied list; any other first word throws ArgumentException.
        /// </summary>
        public int CompareTo(System.Collections.Generic.List<fmCompanyClass> company, fmReference refer, string value)
        {
            fmReference param1 = null;
            fmReference param2 = null;
            if (value.Split(' ')[1].ToLower() == "ascending")
            {
                param1 = this;
                param2 = refer;
            }
            else
            {
                param1 = refer;
                param2 = this;
            }

            if (value.Split(' ')[0].ToLower() == "company")
                return string.Compare(getCompany(company, param1.Company_id)?.Name, getCompany(company, param2.Company_id)?.Name);

            else
                throw new ArgumentException("Key is not found");
        }

        /// <summary>
        /// Linear search by Uid; returns null when nothing matches or when the list is null, since
        /// that exception is swallowed.
        /// </summary>
        private fmCompanyClass getCompany(System.Collections.Generic.List<fmCompanyClass> company, UInt64 company_id)
        {
            try
            {
                for (int i = 0; i < company.Count; i++)
                    if (company[i].Uid == company_id)
                        return company[i];
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Default treats every pair as equal until a derived type compares its own fields.
        /// </summary>
        protected virtual int methodForCompare(fmReference ob1, fmReference ob2)
        {
            return 0;
        }

        /// <summary>
        /// Field text written into every log entry; empty unless overridden.
        /// </summary>
        public virtual string getFields()
        {
            return "";
        }

        /// <summary>
        /// The method to add a row in db
        /// </summary>
        public string Create(UInt64 Id_User, string lng, bool checkNames = true)
        {
            string trans = "";

            try
            {
                PropertyInfo[] props = GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static);

                worker.Add("Creating a " + props[4].GetValue(null, null).ToString(), "Request to create", getFields());

                //проверка прав пользователя
                if (Id_User != 0)
                if (!WebStatic.IsEditReferences(worker, WebStatic.getUserGroupIdByUserId(worker, Id_User)))
                {
                    // Reached only for a nonzero user whose group lacks edit rights; user id 0
                    // skips the check. The log gets the English text, the caller the text in lng.
                    worker.Add("Creating a " + props[4].GetValue(null, null).ToString(), WebStatic.lang.translate("PermissionsNotEnough", "en-us"), getFields());
                    return WebStatic.lang.translate("PermissionsNotEnough", lng);
                }
                //узнаем о том ругается ли база на такое имя
                string s;
                if(checkNames)
                {
                    // SelectField returns the key of any row with the same name in the same
                    // company, so a non-empty result means a duplicate and blocks creation.
                    s = worker.SelectField(props[0].GetValue(null, null).ToString(), props[2].GetValue(null, null).ToString(), "name=" + Name + " and company_id=" + Company_id);
                    if(!string.IsNullOrEmpty(s))
                    {
                        worker.Add("Creating a " + props[4].GetValue(null, null).ToString(), WebStatic.lang.translate("ErrorReferExists", "en-us"), getFields());
                        return WebStatic.lang.translate("ErrorReferExists", lng);
                    }
                }

                s = string.Empty;
                // The hook can veto the save: empty lets DBSave run, anything else is returned
                // after the translated prefix.
                string extCheck = ExtensionCkeck(lng, Company_id);
                if (string.IsNullOrEmpty(extCheck))
                    s = DBSave(trans);
                else
                {
                    worker.Add("Creating a " + props[4].GetValue(null, null).ToString(), WebStatic.lang.translate("ErrorReferNotCreate", "en-us") + ". " + s, getFields());
                    return WebStatic.lang.translate("ErrorReferNotCreate", lng) + ". " + extCheck;
                }

                // Success is recognised from the result text, which carries the new id after a
                // colon; for example "Ok - id:42" sets Uid to 42 before the action log is written.
                if (s.IndexOf("Ok - id") > -1 && string.IsNullOrEmpty(extCheck))
                {
                    Uid = Convert.ToUInt64(s.Split(':')[1]);
                    worker.Add("Creating a " + props[4].GetValue(null, null).ToString(), props[4].GetValue(null, null).ToString() + " created", getFields());
                    BaseManager.UserActionLog(worker, Id_User, (UInt64)(fmLogAction)props[5].GetValue(null, null), "", getFields(), "");
                    return s;
                }
                else
                {
                    worker.Add("Creating a " + props[4].GetValue(null, null).ToString(), WebStatic.lang.translate("ErrorReferNotCreate", "en-us") + ". " + s, getFields());
                    return WebStatic.lang.translate("ErrorReferNotCreate", lng) + ". " + s;
                }

            }
            catch (Exception ex)
            {
                // props is scoped to the try block, so the display name is looked up again here.
                worker.Add("Creating a " + GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static)[4].GetValue(null, null).ToString(), "Error!", ex.Message);
                worker.AddError(string.Format("Create({0})", ToString()), ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Метод изменения записи в БД
        /// </summary>
        public string Update(UInt64 Id_User, string lng, bool checkPermiss=true, bool checkNames=true)
        {
            string trans = "";

            try
            {
                PropertyInfo[] props = GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static);
                worker.Add("Editing a " + props[4].GetValue(null, null).ToString(), "Request to edit", getFields());

                // Unlike Create, the rights check depends on checkPermiss, not on a zero user id,
                // so Id_User 0 is still checked unless the flag is false.
                if (checkPermiss)
                {
                    if (!WebStatic.IsEditReferences(worker, WebStatic.getUserGroupIdByUserId(worker, Id_User)))
                    {
                        worker.Add("Editing a " + props[4].GetValue(null, null).ToString(), WebStatic.lang.translate("PermissionsNotEnough", "en-us"), getFields());
                        return WebStatic.lang.translate("PermissionsNotEnough", lng);
                    }
                }
                //узнаем о том ругается ли база на такое имя
                string s;

                if(checkNames)
                {
                    // Same duplicate test as Create, but the row whose key equals this Uid is
                    // excluded, so a record can keep its own name.
                    s = worker.SelectField(props[0].GetValue(null, null).ToString(), props[2].GetValue(null, null).ToString(), "name=" + Name + " and company_id=" + Company_id + " and " + props[2].GetValue(null, null).ToString() + "<>" + Uid);
                    if (!string.IsNullOrEmpty(s))
                    {
                        worker.Add("Editing a " + props[4].GetValue(null, null).ToString(), WebStatic.lang.translate("ErrorReferExists", "en-us"), getFields());
                        return WebStatic.lang.translate("ErrorReferExists", lng);
                    }
                }

                s = string.Empty;
                string extCheck = ExtensionCkeck(lng, Company_id);
                if (string.IsNullOrEmpty(extCheck))
                    s = DBUpdate(trans);
                else
                {
                    worker.Add("Editing a " + props[4].GetValue(null, null).ToString(), WebStatic.lang.translate("ErrorReferNotUpdate", "en-us") + ". " + s, getFields());
                    return WebStatic.lang.translate("ErrorReferNotUpdate", lng) + ". " + extCheck;
                }

                // Uid stays unchanged; success only logs and records the change action from
                // property 6.
                if (s.IndexOf("Ok - id") > -1 && string.IsNullOrEmpty(extCheck))
                {
                    worker.Add("Editing a " + props[4].GetValue(null, null).ToString(), props[4].GetValue(null, null).ToString() + " updated", getFields());
                    BaseManager.UserActionLog(worker, Id_User, (UInt64)(fmLogAction)props[6].GetValue(null, null), "", getFields(), "");
                    return s;
                }
                else
                {
                    worker.Add("Editing a " + props[4].GetValue(null, null).ToString(), WebStatic.lang.translate("ErrorReferNotUpdate", "en-us") + ". " + s, getFields());
                    return WebStatic.lang.translate("ErrorReferNotUpdate", lng) + ". " + s;
                }
            }
            catch (Exception ex)
            {
                worker.Add("Editing a " + GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static)[4].GetValue(null, null).ToString(), "Error!", ex.Message);
                worker.AddError(string.Format("Change({0})", ToString()), ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Метод удаления записи
        /// </summary>
        public string Delete(UInt64 Id_User, string lng)
        {
            string trans = "";

            try
            {
                PropertyInfo[] props = GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static);

                worker.Add("Deleting a " + props[4].GetValue(null, null).ToString(), "Request to delete", getFields());

                // As in Create, user id 0 bypasses the rights check.
                if (Id_User != 0)
                if (!WebStatic.IsEditReferences(worker, WebStatic.getUserGroupIdByUserId(worker, Id_User)))
                {
                    worker.Add("Deleting a " + props[4].GetValue(null, null).ToString(), WebStatic.lang.translate("PermissionsNotEnough", "en-us"), getFields());
                    return WebStatic.lang.translate("PermissionsNotEnough", lng);
                }

                // No duplicate or hook check here; success is again recognised by the "Ok - id"
                // text, and property 7 supplies the logged action.
                string s = DBDelete(trans);

                if (s.IndexOf("Ok - id") > -1)
                {
                    worker.Add("Deleting a " + props[4].GetValue(null, null).ToString(), props[4].GetValue(null, null).ToString() + " deleted", getFields());
                    BaseManager.UserActionLog(worker, Id_User, (UInt64)(fmLogAction)props[7].GetValue(null, null), "", getFields(), "");
                    return s;
                }
                else
                {
                    worker.Add("Deleting a " + props[4].GetValue(null, null).ToString(), WebStatic.lang.translate("ErrorReferNotDelete", "en-us") + ". " + s, getFields());
                    return WebStatic.lang.translate("ErrorReferNotDelete", lng) + ". " + s;
                }
            }
            catch (Exception ex)
            {
                worker.Add("Deleting a " + GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static)[4].GetValue(null, null).ToString(), "Error!", ex.Message);
                worker.AddError(string.Format("Delete({0})", ToString()), ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Type-specific validation before save or update; empty means pass, any other text is the
        /// reason shown to the user.
        /// </summary>
        protected virtual string ExtensionCkeck(string lang, UInt64 companyId)
        {
            return string.Empty;
        }
    }
}
