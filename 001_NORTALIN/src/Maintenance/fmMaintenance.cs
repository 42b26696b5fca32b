/*
 * Maps one row of the f_maintenance table to an object and back. Save inserts the row and keeps
 * the new key in Uid. Update and Delete address the row by that Uid, and Load reads a row by key
 * and hands it to Parse, which also looks up the object's name in f_objects. Every database call
 * goes through the FMWork instance passed in. Failures inside the try blocks are logged with
 * AddError and turned into a sentinel return value instead of an exception. The CompareTo
 * overloads order instances by a "key direction" string, and DeleteByObjectId removes every
 * maintenance row of one object.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Data;
using NORTALIN.Utils;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using NORTALIN.Event;
using NORTALIN.Alarms;

namespace NORTALIN.Maintenance
{
    [Serializable]
    public class fmMaintenance
    {
        /// <summary>
        /// Key maintenance_id; it stays 0 until Save or Parse sets it, and Delete and Update put it
        /// in their WHERE clause.
        /// </summary>
        public ulong Uid { get; set; }
        public int Number{ get; set; }
        public ulong Object_id{ get; set; }
        /// <summary>
        /// Not a column of f_maintenance: only Parse fills it, through an extra lookup, and Save
        /// and Update never write it.
        /// </summary>
        public string Object_name{ get; set; }

        /// <summary>
        /// Written through worker.GetDateTime and read back with DateTime.Parse on the column's
        /// string form, so that string must be parseable under the current culture.
        /// </summary>
        public DateTime Date { get; set; }
        public int Mileage{ get; set; }
        public string Description{ get; set; }
        public ulong Company_id { get; set; }

        public fmMaintenance()
        {
        }

        public fmMaintenance(int number, ulong object_id, DateTime date, int mileage,string description, ulong company_id)
        {
            this.Number = number;
            this.Object_id = object_id;
            this.Date= date;
            this.Mileage = mileage;
            this.Description = description;
            this.Company_id = company_id;
        }

        /// <summary>
        /// Save the newly created maintenance</summary>
        /// <param name="worker">   FMWork object instance</param>
        /// <returns>Newly created maintenance Uid</returns>
        public ulong Save(FMWork worker)
        {
            try
            {
                // Column and value lists are matched by position, so a new column must be added at
                // the same index in both. Numbers are sent as text, and Description goes in as is.
                Uid = worker.InsertAndLastId("f_maintenance",
                    new List<string>() { "number", "object_id", "date", "mileage", "description", "company_id" },
                    new List<string>() { this.Number.ToString(), this.Object_id.ToString(), worker.GetDateTime(this.Date), this.Mileage.ToString(), this.Description, this.Company_id.ToString() });
                return Uid;

            }
            catch (Exception e)
            {
                worker.AddError("Save() in fmMaintenance.cs", e);
            }
            // Reached only after an exception; 0 tells the caller nothing was saved, and Uid keeps
            // whatever value it had before.
            return 0;
        }
        
        /// <summary>
        /// Delete the maintenance</summary>
        /// <param name="worker">   FMWork object instance</param>
        /// <returns>Result of the delete, -1 on error</returns>
        public int Delete(FMWork worker)
        {
            try
            {
                // Deletes by Uid alone; with Uid still 0 the condition becomes maintenance_id=0.
                return worker.Delete("f_maintenance", "maintenance_id=" + this.Uid);
            }
            catch (Exception e)
            {
                worker.AddError("Delete() in fmMaintenance.cs", e);
            }
            return -1;
        }

        /// <summary>
        /// fmMaintenance object parser</summary>
        /// <param name="worker">The FMWork object instance - entry point to the NORTALIN system</param>
        /// <param name="row">DataRow received from f_maintenance table</param>
        /// <returns>fmMaintenance object</returns>
        public static fmMaintenance Parse(FMWork worker, DataRow row)
        {
            try
            {
                fmMaintenance main = new fmMaintenance();
                // Each conversion throws on a missing column or DBNull, and so does a null row.
                // The catch below turns any such failure into a logged error and a null result.
                main.Uid = Convert.ToUInt64(row["maintenance_id"]);
                main.Number = Convert.ToInt32(row["number"].ToString());
                main.Object_id = Convert.ToUInt64(row["object_id"]);
                main.Date = DateTime.Parse(row["date"].ToString());
                main.Mileage = Convert.ToInt32(row["mileage"].ToString());
                main.Description = row["description"].ToString();
                main.Company_id = Convert.ToUInt64(row["company_id"]);
                // One extra query per parsed row to fill Object_name, so parsing many rows costs
                // as many lookups.
                main.Object_name = worker.SelectField("f_objects", "object_name", "object_id=" + main.Object_id);
                return main;
            }
            catch (Exception e)
            {
                worker.AddError("Parse() in fmMaintenance.cs", e);
            }
            return null;
        }


        /// <summary>
        /// Update a maintenance</summary>
        /// <param name="worker">   An FMWork object</param>
        public int Update(FMWork worker)
        {            
            try
            {
                int ret = worker.UpdateWhere("f_maintenance",
                    new List<string>() { "number", "object_id", "date", "mileage", "description", "company_id" },
                    new List<string>() { this.Number.ToString(), this.Object_id.ToString(), worker.GetDateTime(this.Date), this.Mileage.ToString(), this.Description, this.Company_id.ToString() },
                    "maintenance_id=" + Uid);
                // The owning object is marked as changed only after the UPDATE returned without
                // throwing. If either call throws, the error is logged and 0 is returned.
                NORTALIN.Web.WebStatic.setObjectLastChange(worker, Object_id);
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("Update() in fmMaintenance.cs", e);
                return 0;
            }
        }

        /// <summary>
        /// Load a maintenance for maintenance_id</summary>
        /// <param name="worker">      An FMWork object</param>
        /// <param name="maintenance_id">         Maintenance ID</param>
        /// <returns>A fmMaintenance object or Null on error</returns>
        public static fmMaintenance Load(FMWork worker, ulong maintenance_id)
        {
            // Any exception while Parse reads the row returned here makes Load return null.
            return Parse(worker, worker.SelectRow("f_maintenance", "maintenance_id=" + maintenance_id));
        }



        // sotring sections:
        public int CompareTo(fmMaintenance main, string value)
        {
            // value has the form "key direction", e.g. "number descending". Any direction other
            // than "ascending" swaps the operands, giving descending order: with this.Number=3 and
            // main.Number=5, First=main and 5.CompareTo(3)=1, so this sorts after main. A value
            // without a space throws IndexOutOfRangeException, and an unknown key throws
            // ArgumentException.
            fmMaintenance First = null, Second = null;
            // Установка первого и второго объекта для сравнения в зависимости от типа сортировки - asceding или descending
            if (value.Split(new char[] { ' ' })[1].ToLower() == "ascending") { First = this; Second = main; }
            else { First = main; Second = this; }

            if (value.Split(new char[] { ' ' })[0].ToLower() == "number") return First.Number.CompareTo(Second.Number);
            else if (value.Split(new char[] { ' ' })[0].ToLower() == "date") return First.Date.CompareTo(Second.Date);
            else if (value.Split(new char[] { ' ' })[0].ToLower() == "mileage") return First.Mileage.CompareTo(Second.Mileage);
            else if (value.Split(new char[] { ' ' })[0].ToLower() == "description") return First.Description.CompareTo(Second.Description);           
            else throw new ArgumentException("Key is not found");
        }

        public int CompareTo(List<FMUsers.fmCompanyClass> company, fmMaintenance main, string value)
        {
            fmMaintenance First = null, Second = null;
            // Установка первого и второго объекта для сравнения в зависимости от типа сортировки - asceding или descending
            if (value.Split(new char[] { ' ' })[1].ToLower() == "ascending") { First = this; Second = main; }
            else { First = main; Second = this; }

            // Companies are found by Company_id in the given list. A company that is not found
            // gives a null name, and string.Compare orders null before any name, so such rows come
            // first in ascending order.
            if (value.Split(new char[] { ' ' })[0].ToLower() == "company") return string.Compare(getCompany(company, First.Company_id)?.Name, getCompany(company, Second.Company_id)?.Name);
            else throw new ArgumentException("Key is not found");
        }
        private FMUsers.fmCompanyClass getCompany(List<FMUsers.fmCompanyClass> company, ulong company_id)
        {
            try
            {
                // Linear search that returns the first match. A null list throws inside the try
                // and ends as null, the same result as a miss.
                for (int i = 0; i < company.Count; ++i) if (company[i].Uid == company_id) return company[i];
                return null;
            }
            catch
            {
                return null;
            }
        }


        public string getFields()
        {
            // One-line text of every persisted field; Object_name is left out.
            return "Maintenance_id: " + this.Uid + ", object_id: " + this.Object_id + ", number: " + this.Number +
                ", date: " + this.Date.ToString() + ", mileage: " + this.Mileage + ", description: " + this.Description +
                ", company_id: " + this.Company_id;
        }
        public static int DeleteByObjectId(FMWork worker, ulong object_id, string transId = "")
        {
            // Not wrapped in try, so worker exceptions reach the caller. transId is passed to both
            // calls, and the last-change mark is set only when Delete reports 0 or more.
            int res = worker.Delete("f_maintenance", "object_id=" + object_id, transId);
            if(res > -1) NORTALIN.Web.WebStatic.setObjectLastChange(worker, object_id, transId);
            return res;
        }
    }
}
