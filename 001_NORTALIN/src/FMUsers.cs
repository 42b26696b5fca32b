/*
 * Maps the user-account tables (companies, base actions, permissions, user groups, users, group
 * visibility links and permission-action links) to serializable classes, plus an in-memory record
 * of an active session and a permission-and-company pair. Each persisted class keeps a static
 * table name, a "column=" key prefix and an ordered column list. Parse builds an object from a
 * DataRow by column name, and the instance Load refills an object whose Uid is already set by
 * reading columns by position. Save, Update and Delete hand value lists, aligned with the column
 * list, to FMWork. Failures are caught, logged through worker.AddError, and turned into null, 0,
 * -1 or a message string. Company removal is split in two: prepareForDelete clears the records
 * that belong to the company, and Delete removes the company row, its link group and its report
 * templates.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Data;
using System.IO;
using NORTALIN.Web;
using NORTALIN.Base;

namespace NORTALIN
{
  [Serializable]
  public class FMUsers
  {
    /// <summary>
    /// Builds the "instance has no id" error used when an instance method runs with Uid 0. The
    /// translation key is always looked up in "en-us" and filled with the runtime class name. The
    /// text is logged on the worker and also returned, so the string-returning Load methods can
    /// hand it straight back to the caller.
    /// </summary>
    private static string getErrorInstanceId(FMWork worker, object myClass)
    {
      // GetType() is taken on the passed object, so callers in static methods pass a throwaway new
      // instance just to get the right class name into the message.
      string message = string.Format(WebStatic.lang.translate("ErrorInstanceId1params", "en-us"), myClass.GetType().Name);
      worker.AddError(message);
      return message;
    }

    /// <summary>
    /// One row of f_users_company. Each company is tied to a group created through
    /// WebStatic.CreateGroup, whose id lives in users_company_group, and to an account whose id is
    /// read from f_account_companies (column aid, keyed by cid). That account link is only read
    /// here, never written.
    /// </summary>
    [Serializable]
    public class fmCompanyClass
    {
      /// <summary>
      /// The column order in fields must match the value lists built in Save and Update item by
      /// item. id is a where-clause prefix: "users_company_id=" + 42 gives "users_company_id=42".
      /// </summary>
      private static string nameTable = "f_users_company";
      private static string id = "users_company_id=";
      private static List<string> fields = new List<string>() { "users_company_name", "users_company_descr", "users_company_max_obj", "users_company_logo", "users_company_group", "sms_source", "expiration_month", "notify_tz" };

      private ulong uid = 0;
      private string name = string.Empty;
      private string description = string.Empty;
      private int maxObj = 0;
      private int expirationMonth = 0;
      private string logo = string.Empty;
      /// <summary>
      /// The group id has a public getter only. It is set by Parse, Load, Save and Update, and
      /// Update always re-reads it from the database.
      /// </summary>
      private ulong idGroup = 0;
      /// <summary>
      /// Filled from f_account_companies during Parse and Load. It is not in fields, so Save and
      /// Update do not store it.
      /// </summary>
      private ulong idAccount = 0;
      private string objInfo = "";
      private string sms_source = string.Empty;
      private string notify_timezone = string.Empty;
      public ulong Uid { get { return uid; } set { uid = value; } }
      public string Name { get { return name; } set { name = value; } }
      public string Description { get { return description; } set { description = value; } }
      public int MaxObj { get { return maxObj; } set { maxObj = value; } }
      public int ExpirationMonth { get { return expirationMonth; } set { expirationMonth = value; } }
      public string Logo { get { return logo; } set { logo = value; } }
      public ulong IdGroup { get { return idGroup; } }
      public ulong IdAccount { get { return idAccount; } set { idAccount = value; } }
      public string objectsInfo { get { return objInfo; } set { objInfo = value; } }
      /// <summary>
      /// Sms source (numbers)
      /// </summary>
      public string Sms_Source { get { return sms_source; } set { sms_source = value; } }
      /// <summary>
      /// Notify TimeZone
      /// </summary>
      public string notifyTimezone { get { return notify_timezone; } set { notify_timezone = value; } }

      public fmCompanyClass()
      {
      }

      /// <summary>
      /// Returns "Ok" or a translation key naming why the company may not be removed. The first
      /// query joins the user to its group to find the user's own company, and removing that
      /// company is refused. The second query lists companies that own groups with
      /// users_permissions_type=1. If that list holds only this company, removal is refused as the
      /// last such company: ["5"] with Uid 5 refuses, while ["5","7"] allows it. Any exception
      /// gives "ErrorDelete". Both checks compare decimal text with Uid.ToString().
      /// </summary>
      public string AllowDeleteCompany(FMWork worker, ulong userId)
      {
        string returnValue = "Ok";
        try
        {
          // Delete company if super user is not
          string company_id = worker.SelectField(new List<string>() { "f_users as u", fmGroupsUsersClass.nameTable + " as g" }, "g.users_company_id","u.users_groups_id=g.users_groups_id and u.users_id=" + userId.ToString(),"");
          if (company_id == Uid.ToString())
            return "ErrorUserDeleteCompany";
          var company_ids = worker.SelectList(new List<string>() { "f_users_permissions as p", fmGroupsUsersClass.nameTable + " as g" },
              "g.users_company_id", "p.users_permissions_type=1 and p.users_permissions_id=g.users_permissions_id", true, "");
          if (company_ids.Count == 1 && company_ids[0] == Uid.ToString())
            return "ErrorDeleteLastSuperCompany";
        }
        catch (Exception e)
        {
          worker.AddError("AllowDeleteCompany in fmCompanyClass", e);
          return "ErrorDelete";
        }
        return returnValue;
      }
      public fmCompanyClass(string _name, string _description, int _maxObj, string _logo, ulong _idAccount)
      {
        name = _name;
        description = _description;
        maxObj = _maxObj;
        logo = _logo;
        idAccount = _idAccount;
      }

      /// <summary>
      /// Builds a company from a row by column name. The row can be a plain company row or a joined
      /// row, as in fmPermissAndCompany. expiration_month, sms_source and notify_tz are each read
      /// in their own empty catch, so a missing column or DBNull keeps the default 0 or empty
      /// string. A failure in any other column logs and returns null. Each call also runs one extra
      /// query for the account id.
      /// </summary>
      public static fmCompanyClass Parse(FMWork worker, DataRow row)
      {
        try
        {
          fmCompanyClass newFmCompanyClass = new fmCompanyClass();
          newFmCompanyClass.uid = Convert.ToUInt64(row["users_company_id"]);
          newFmCompanyClass.name = row["users_company_name"].ToString();
          newFmCompanyClass.description = row["users_company_descr"].ToString();
          newFmCompanyClass.maxObj = Convert.ToInt32(row["users_company_max_obj"]);
          try { newFmCompanyClass.expirationMonth = Convert.ToInt32(row["expiration_month"]); }
          catch { }
          try { newFmCompanyClass.Sms_Source = row["sms_source"].ToString(); } catch { }
          try { newFmCompanyClass.notifyTimezone = row["notify_tz"].ToString(); }
          catch { }
          // The logo path is stored with '*' as its separator and is turned into the platform
          // separator here: "logos*a.png" becomes "logos\a.png" on Windows.
          newFmCompanyClass.logo = row["users_company_logo"].ToString().Replace('*', Path.DirectorySeparatorChar);
          newFmCompanyClass.idGroup = Convert.ToUInt64(row["users_company_group"]);
          string id = worker.SelectField("f_account_companies", "aid", "cid=" + newFmCompanyClass.uid, "");
          if (!string.IsNullOrEmpty(id)) newFmCompanyClass.idAccount = Convert.ToUInt64(id);
          return newFmCompanyClass;
        }
        catch (Exception e)
        {
          worker.AddError("fmCompanyClass Parse", e);
          return null;
        }
      }


      /// <summary>
      /// Creates the company's group first, then the company row that refers to it. Returns the new
      /// company id, or 0. The object's Uid is not set, so callers must keep the returned value. A
      /// failed insert or an exception deletes the group again, so no group is left without a
      /// company.
      /// </summary>
      public ulong Save(FMWork worker, ulong user_id)
      {
        try
        {
          string res = WebStatic.CreateGroup(worker, user_id, name, 0, "");
          // CreateGroup signals success with text containing "Ok - id". The id is whatever follows
          // the first ':'; for example "Ok - id:15" gives 15.
          if (res.LastIndexOf("Ok - id") > -1)
          {
            idGroup = Convert.ToUInt64(res.Split(':')[1]);
            var values = new List<string>() { name, description, maxObj.ToString(), logo, idGroup.ToString(), Sms_Source, expirationMonth.ToString(), notifyTimezone };
            ulong insertedId = 0;
            // The value list mirrors fields element by element; idGroup must already hold the new
            // group id at this point.
            insertedId = worker.InsertAndLastId(nameTable, fields, values, "");
            if (insertedId != 0)
            {

            }
            else WebStatic.DeleteGroup(worker, user_id, idGroup);
            return insertedId;
          }
          else return 0;
        }
        catch (Exception e)
        {
          worker.AddError("fmCompanyClass Save", e);
          // The group is deleted only if it was already created, which is when idGroup is nonzero.
          // An exception raised by CreateGroup itself leaves nothing to undo.
          if (idGroup != 0) WebStatic.DeleteGroup(worker, user_id, idGroup);
          return 0;
        }
      }
      /// <summary>
      /// Static lookup by id. Id 0 logs an error and returns null. Otherwise the row goes to Parse,
      /// which returns null on its own failures.
      /// </summary>
      public static fmCompanyClass Load(FMWork worker, ulong users_company_id)
      {
        try
        {
          if (users_company_id != 0)
          {
            DataRow row = worker.SelectRow(nameTable, id + users_company_id, "");
            return Parse(worker, row);
          }
          worker.AddError("To get the object id of the company is not known");
          return null;
        }
        catch (Exception e)
        {
          worker.AddError("fmCompanyClass Load", e);
          return null;
        }
      }
      /// <summary>
      /// Refills this object from the row for its Uid. Returns null on success and an error string
      /// otherwise, so callers test for null to detect success. Columns 1 to 5 and 8 are read by
      /// position and assume the table's column order: id, name, descr, max_obj, logo, group, and
      /// so on. expiration_month and sms_source are read by name.
      /// </summary>
      public string Load(FMWork worker)
      {
        try
        {
          if (uid != 0)
          {
            DataRow row = worker.SelectRow(nameTable, id + uid, "");
            name = row[1].ToString();
            description = row[2].ToString();
            maxObj = Convert.ToInt32(row[3]);
            logo = row[4].ToString().Replace('*', Path.DirectorySeparatorChar);
            idGroup = Convert.ToUInt64(row[5]);
            try
            {
              expirationMonth = Convert.ToInt32(row["expiration_month"]);
            }
            catch
            {
            }
            try { Sms_Source = row["sms_source"].ToString(); } catch { }
            try
            {
              notifyTimezone = row[8].ToString();
            }
            catch
            {
            }
            string accountCompanyId = worker.SelectField("f_account_companies", "aid", "cid=" + uid, "");
            if (!string.IsNullOrEmpty(accountCompanyId)) idAccount = Convert.ToUInt64(accountCompanyId);
            return null;
          }
          // Uid 0 reaches here, and the translated "no id" message is returned as the error.
          return getErrorInstanceId(worker, this);
        }
        catch (Exception e)
        {
          worker.AddError("fmCompanyClass Load", e);
          return e.Message;
        }
      }
      /// <summary>
      /// Removes the company row and its account link; other company data is not touched here,
      /// which is what prepareForDelete is for. The group id comes from a fresh Load, so a stale
      /// idGroup in memory does not matter. The group and the company's report templates are
      /// removed only when the row delete reports at least one affected row. Returns that count, or
      /// -1 for Uid 0 or an exception.
      /// </summary>
      public int Delete(FMWork worker, ulong id_user)
      {
        try
        {
          if (uid != 0)
          {
            // If the static Load returns null here, reading idGroup throws, and the catch below
            // turns that into -1 before anything is deleted.
            ulong id_group = Load(worker, uid).idGroup;
            worker.Delete("f_account_companies", "cid=" + uid, "");
            int val = worker.Delete(nameTable, id + uid, "");
            if (val > 0)
            {
              WebStatic.DeleteGroup(worker, id_user, id_group);
              ReportStructure.reportTemplate.deleteByCompany(worker, uid);
            }
            return val;
          }
          getErrorInstanceId(worker, this);
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmCompanyClass Delete", e);
          return -1;
        }
      }
      /// <summary>
      /// Writes the editable fields and then renames the linked group to the company name, keeping
      /// its parent and e-mail. idGroup is reloaded from the database first, so the group link
      /// cannot be changed through Update. The group is read before the company row changes, and
      /// the rename runs only when the row update affected rows.
      /// </summary>
      public int Update(FMWork worker, ulong user_id)
      {
        try
        {
          if (uid != 0)
          {
            idGroup = Load(worker, uid).idGroup;
            List<string> values = new List<string>() { name, description, maxObj.ToString(), logo, idGroup.ToString(), Sms_Source, expirationMonth.ToString(), notifyTimezone };
            Fgroup group = new Fgroup(worker.SelectRow("f_groups", "group_id=" + IdGroup, ""), true);
            int val = worker.UpdateWhere(nameTable, fields, values, id + uid, "");
            if (val > 0) WebStatic.ChangeGroup(worker, user_id, group.group_id, name, group.parent_id, group.email);

            return val;
          }
          getErrorInstanceId(worker, this);
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmCompanyClass Update", e);
          return -1;
        }
      }

      /// <summary>
      /// The sort spec is "&lt;key&gt; &lt;direction&gt;", for example "name descending". Any
      /// direction other than "ascending" swaps the operands, which reverses the order. Keys uid,
      /// name, description and maxobj are matched case-insensitively; any other key throws
      /// ArgumentException. A spec without a space makes Split(' ')[1] throw
      /// IndexOutOfRangeException.
      /// </summary>
      public int CompareTo(fmCompanyClass company, string value)
      {
        fmCompanyClass first = null;
        fmCompanyClass second = null;

        if (value.Split(' ')[1].ToLower() == "ascending")
        {
          first = this;
          second = company;
        }
        else
        {
          first = company;
          second = this;
        }

        if (value.Split(' ')[0].ToLower() == "uid")
          return first.Uid.CompareTo(second.Uid);
        else if (value.Split(' ')[0].ToLower() == "name")
          return first.Name.CompareTo(second.Name);
        else if (value.Split(' ')[0].ToLower() == "description")
          return first.Description.CompareTo(second.Description);
        else if (value.Split(' ')[0].ToLower() == "maxobj")
          return first.MaxObj.CompareTo(second.MaxObj);
        else
          throw new ArgumentException("Key is not found");
      }
      /// <summary>
      /// Each get...Name method below lists the names in one related table for this company's Uid
      /// and formats them with listToString. The result is empty when nothing matches and null when
      /// formatting fails.
      /// </summary>
      public string getUsersGroupsName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_users_groups", "users_groups_name", "users_company_id=" + uid, false, ""));
      }
      /// <summary>
      /// Returns the stored name for a company id straight from SelectField, without building an
      /// object.
      /// </summary>
      public static string getNameById(FMWork worker, ulong cmp_id)
      {
        return worker.SelectField(nameTable, "users_company_name", id + cmp_id, "");
      }
      /// <summary>
      /// Permissions are matched on users_permissions_company_id; the later lookups use a
      /// company_id column in their tables.
      /// </summary>
      public string getPermissionsName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_users_permissions", "users_permissions_name", "users_permissions_company_id=" + uid, false, ""));
      }
      public string getGeoZonesGroupsName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_geozones_group", "group_name", "company_id=" + uid, false, ""));
      }
      public string getGeoZonesControlsName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_geozones_control", "name", "company_id=" + uid, false, ""));
      }
      public string getEventsName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_events", "name", "company_id=" + uid, false, ""));
      }
      public string getSchedulesName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_schedules", "sch_name", "company_id=" + uid, false, ""));
      }
      public string getRoutesName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_routes", "name", "company_id=" + uid, false, ""));
      }
      public string getSpeedLimitsName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_speed_limit", "name", "company_id=" + uid, false, ""));
      }
      public string getAgricultureName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_agriculture", "name", "company_id=" + uid, false, ""));
      }
      public string getTrailersName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_trailers", "name", "company_id=" + uid, false, ""));
      }
      public string getRetranslationName(FMWork worker)
      {
        return listToString(worker, worker.SelectList("f_transfer_servers", "name", "company_id=" + uid, false, ""));
      }

      /// <summary>
      /// Formats names as a quoted, comma-separated string. ["a","b"] becomes "'a', 'b'": each item
      /// gets "', " appended, and Remove(Length - 2) cuts the final ", ". A null or empty list
      /// gives an empty string, and an exception gives null.
      /// </summary>
      private string listToString(FMWork worker, List<string> list)
      {
        try
        {
          string result = string.Empty;
          if (list != null) if (list.Count > 0)
            {
              for (int i = 0; i < list.Count; ++i) result += ("'" + list[i] + "', ");
              result = result.Remove(result.Length - 2);
            }
          return result;
        }
        catch (Exception e)
        {
          worker.AddError("fmCompanyClass listToString", e);
          return null;
        }
      }

      /// <summary>
      /// Counts users that belong to any group of the company and have users_deleted null, so
      /// soft-deleted users are left out. A null list and an exception both give 0, so 0 alone does
      /// not tell "no users" from "query failed".
      /// </summary>
      public static uint getUsersCountInCompany(FMWork worker, ulong company_uid)
      {
        uint retKool = 0;
        try
        {
          var uids = worker.SelectList(new List<string>() { "f_users_groups", "f_users" },
            "f_users.users_id", string.Format("f_users_groups.users_company_id={0} and f_users_groups.users_groups_id=f_users.users_groups_id and f_users.users_deleted is null", company_uid), false, "");
          if (uids != null)
            retKool = (uint)uids.Count;
        }
        catch (Exception e)
        {
          worker.AddError("fmCompanyClass getUsersCountInCompany. company_uid=" + company_uid, e);
          return 0;
        }
        return retKool;
      }

      /// <summary>
      /// Returns lightweight companies with only Uid and Name set; every other field keeps its
      /// default. Any failure gives an empty list rather than null.
      /// </summary>
      public static List<fmCompanyClass> getCompaniesNames(FMWork worker)
      {
        List<fmCompanyClass> companiesNames = new List<fmCompanyClass>();
        try
        {
          DataTable companiesTable = worker.SelectTable(fmCompanyClass.nameTable, new List<string>() { "users_company_id", "users_company_name" }, false, "");
          if (companiesTable == null || companiesTable.Rows.Count == 0) return companiesNames;
          foreach (DataRow row in companiesTable.Rows)
          {
            fmCompanyClass fmc = new fmCompanyClass();
            fmc.Name = row["users_company_name"].ToString();
            fmc.Uid = Convert.ToUInt64(row["users_company_id"]);
            companiesNames.Add(fmc);
          }
        }
        catch (Exception e)
        {
          worker.AddError("fmCompanyClass getCompaniesNames", e);
          companiesNames = new List<fmCompanyClass>();
        }
        return companiesNames;
      }

      /// <summary>
      /// Clears everything belonging to the company in a fixed order: objects, agriculture, zone
      /// controls, speed limits, reports, tasks, drivers, trailers, agriculture reports, routes,
      /// schedules, events, geozones, geozone groups, retranslations, then users, user groups and
      /// permissions. Returns "Ok", the collected failure texts joined by CRLF, or a translated
      /// "Error" followed by the exception text. Each step has its own success test, and some steps
      /// ignore the result.
      /// </summary>
      public string prepareForDelete(FMWork worker, string lang, ulong user_id, double timeZone)
      {
        string ret = "Ok";

        // Если какие-то объекты не удалились (назначено правило и т. д.), то не удалится компания и всё у них под ней
        // Поэтому ошибки собираем тут и возвращаем

        try
        {
          List<string> errors = new List<string>();

          #region delete all objects (vehicles)
          // Objects are deleted one by one through WebStatic. A result without "Ok - id" counts as
          // a failure and is translated into lang before it is collected.
          List<ulong> objIdsInCompany = WebStatic.getObjectsIdByCompanyId(worker, Uid, "");
          if (objIdsInCompany != null)
            foreach (ulong id in objIdsInCompany)
            {
              string retObj = WebStatic.DeleteObject(worker, user_id, id, lang);
              if (!retObj.Contains("Ok - id"))
                errors.Add(WebStatic.lang.translate(retObj, lang));
            }
          #endregion
          #region delete all agriculture
          List<Agriculture.fmAgriculture> agricultures = WebStatic.getAgricultureList(worker, Uid);
          if (agricultures != null)
            foreach (Agriculture.fmAgriculture agr in agricultures)
            {
              // Agriculture Delete returns null or an empty string on success; any other text is a
              // translation key.
              string retAgr = agr.Delete(worker);
              if (!string.IsNullOrEmpty(retAgr))
                errors.Add(WebStatic.lang.translate(retAgr, lang));
            }
          #endregion
          #region delete all geozones control
          List<geoZones.fmGeoZoneControl> templates = WebStatic.getGeoZonesControlList(worker, Uid);
          if (templates != null)
            foreach (geoZones.fmGeoZoneControl ctrl in templates)
            {
              // The geozone-control, fuel-control and speed-limit deletes below ignore their
              // results, so their failures never reach the returned text.
              ctrl.Delete(worker);
            }
          #endregion
          #region delete all fuel geozones control
          List<geoZones.fmFuelingZoneControl> fuelTemplates = WebStatic.getFuelingZonesControlList(worker, Uid);
          if (fuelTemplates != null)
            foreach (geoZones.fmFuelingZoneControl ctrl in fuelTemplates)
            {
              ctrl.Delete(worker);
            }
          #endregion
          #region delete all speed limits control
          // This uses the uid field directly; it holds the same value as Uid.
          List<SpeedLimit.fmSpeedLimit> lims = WebStatic.getSpeedLimitList(worker, uid);
          if (lims != null)
            foreach (SpeedLimit.fmSpeedLimit lim in lims)
            {
              lim.Delete(worker);
            }
          #endregion
          #region delete all reports
          List<ReportStructure.EmailReport> email_reports = ReportStructure.EmailReport.loadReportsByCompanyId(worker, Uid, false);
          // Email-report deletions are not checked either.
          foreach (ReportStructure.EmailReport rep in email_reports)
          {
            rep.delete(worker);
          }
          #endregion
          #region delete all tasks
          List<Reference.fmTask> tasks = WebStatic.getTasksList(worker, user_id, Uid);
          if (tasks != null)
            foreach (Reference.fmTask task in tasks)
            {
              // Task, driver, trailer and report-constructor results are collected as returned,
              // without translation, when they lack "Ok - id".
              string retTask = task.Delete(user_id, lang);
              if (!retTask.Contains("Ok - id"))
                errors.Add(retTask);
            }
          #endregion
          #region delete drivers
          List<Reference.fmDriver> drivers = WebStatic.getDriversList(worker, Uid);
          if (drivers != null)
            foreach (Reference.fmDriver driver in drivers)
            {
              string ret_drv = driver.Delete(user_id, lang);
              if (!ret_drv.Contains("Ok - id"))
                errors.Add(ret_drv);
            }
          #endregion
          #region delete all trailers
          List<Reference.fmTrailer> trailers = WebStatic.getTrailerList(worker, Uid);
          if (trailers != null)
            foreach (Reference.fmTrailer trailer in trailers)
            {
              string ret_trailer = trailer.Delete(user_id, lang);
              if (!ret_trailer.Contains("Ok - id"))
                errors.Add(ret_trailer);
            }
          #endregion
          #region delete all agriculture reports
          List<ReportStructure.reportConstructor> reportAgr = ReportStructure.reportConstructor.loadList(worker, Uid);
          foreach (ReportStructure.reportConstructor rptcons in reportAgr)
          {
            string ret_rptAgr = rptcons.delete(worker, user_id, lang);
            if (!ret_rptAgr.Contains("Ok - id")) errors.Add(ret_rptAgr);
          }
          #endregion
          #region delete all routes
          List<Routes.fmRoute> routes = WebStatic.getRoutesList(worker, Uid);
          if (routes != null)
            foreach (Routes.fmRoute route in routes)
            {
              // Routes, events, geozones and geozone groups follow the agriculture rule: empty
              // means success, and other text is translated.
              string ret_route = route.Delete(worker);
              if (!string.IsNullOrEmpty(ret_route))
                errors.Add(WebStatic.lang.translate(ret_route, lang));
            }
          #endregion
          #region delete schedules
          List<Schedules.fmSchedule> schedules = WebStatic.getSchedulesList(worker, Uid);
          if (schedules != null)
            foreach (Schedules.fmSchedule sch in schedules)
            {
              sch.Delete(worker);
            }
          #endregion
          #region delete events
          List<Event.fmEvent> events = WebStatic.getEventsList(worker, Uid);
          if (events != null)
            foreach (Event.fmEvent evnt in events)
            {
              string ret_evnt = evnt.Delete(worker);
              if (!string.IsNullOrEmpty(ret_evnt))
                errors.Add(WebStatic.lang.translate(ret_evnt, lang));
            }
          #endregion
          #region delete geozones
          List<geoZones.fmGeoZone> fmGeoZones = WebStatic.getGeoZonesByCompany(worker, user_id, Uid, true);
          if (fmGeoZones != null)
            foreach (geoZones.fmGeoZone geoZone in fmGeoZones)
            {
              string ret_geo = geoZone.deleteGeoZone(worker);
              if (!string.IsNullOrEmpty(ret_geo))
                errors.Add(WebStatic.lang.translate(ret_geo, lang));
            }
          #endregion
          #region delete geozones groups
          List<geoZones.fmGeoZoneGroup> fmGeoZonesGroups = WebStatic.getGeoZonesGroupsByCompany(worker, user_id, Uid);
          if (fmGeoZonesGroups != null)
            foreach (geoZones.fmGeoZoneGroup geoZoneGroup in fmGeoZonesGroups)
            {
              string ret_geoGroup = geoZoneGroup.deleteGroup(worker);
              if (!string.IsNullOrEmpty(ret_geoGroup))
                errors.Add(WebStatic.lang.translate(ret_geoGroup, lang));
            }
          #endregion
          #region delete retranslations
          List<Reference.fmRetranslation> fmRetranslations = WebStatic.getRetranslationsByCompany(worker, Uid, true);
          if (fmRetranslations != null)
            foreach (Reference.fmRetranslation retranslation in fmRetranslations)
            {
              string ret_tns = retranslation.Delete(user_id, lang);
              // The retranslation test includes the colon, "Ok - id:", which is stricter than the
              // other steps.
              if (!ret_tns.Contains("Ok - id:"))
                errors.Add(WebStatic.lang.translate(ret_tns, lang));
            }
          #endregion

          #region delete all user in company
          List<fmUsersClass> users = WebStatic.getUserByCompanyId(worker, Uid, false);
          if (users != null)
            foreach (fmUsersClass user in users)
            {
              // Users are soft-deleted. fmUsersClass.Delete stamps users_deleted using timeZone
              // and moves the user to another group, and its result is ignored. Users go before
              // groups, and groups before permissions.
              user.Delete(worker, timeZone);
            }
          #endregion
          #region delete all user group from company
          List<fmGroupsUsersClass> groups = WebStatic.getUserGroupsByCompanyId(worker, Uid);
          if (groups != null)
            foreach (fmGroupsUsersClass group in groups)
            {
              // fmGroupsUsersClass.Delete also removes the group's visibility and report link
              // rows.
              group.Delete(worker);
            }
          #endregion
          #region delete all permissions from company
          // По идее надо удалять сначала права потом базавые действия в которых не используется права.
          // Но!!!
          // Базовые действия и действия в группах у нас записанны до тех пор пока не добавят новый функционал в программу. Например так: Водители;Водителей;1101010301|3001010501|1101010402|3001010301|3001010801|3001010802|3001010803|1101010510
          // Из-за этого мы не можем их почистить. Даже после удаления компании если мы начнем в базу подставлять новые базовые действия
          // то у нового пользователя может появиться невидимая ассоциация к какой либо компании.
          // Коды базовых действий мы удалять не можем так как нам нужно узнать какая группа у пользователя имеет какой то базовый код и тогда выдать разрешения на функционал в программе.
          // поэтому удалим права, а базовые действия удалятся когда пользователь поменяет свои права на не используемый.
          List<fmPermissionsClass> permissions = WebStatic.getPermissionsListByCompanyId(worker, Uid);
          if (permissions != null)
            foreach (fmPermissionsClass permission in permissions)
            {
              // The instance Delete removes the permission's f_users_actions link rows before the
              // permission row.
              permission.Delete(worker);
            }
          #endregion

          // Any collected text replaces "Ok", so a caller can treat any other result as "some
          // records remain".
          if (errors.Count > 0) ret = string.Join("\r\n", errors.ToArray());
        }
        catch (Exception e)
        {
          worker.AddError("fmCompanyClass prepareForDelete", e);
          ret = WebStatic.lang.translate("Error", lang) + ": " + e.ToString();
        }

        return ret;
      }
      /// <summary>
      /// Fast simple variant to get value for only one company
      /// </summary>
      public static string getNotifyTimeZoneName(FMWork worker, ulong companyId)
      {
        string tz = "";
        try { tz = worker.SelectField(nameTable, "notify_tz", id + companyId.ToString(),""); } catch { }
        return tz;
      }
      /// <summary>
      /// Exceptions are not caught here and reach the caller.
      /// </summary>
      public static bool IsCompanyExists(FMWork worker, ulong companyId)
      {
        return worker.SelectCount(nameTable, "users_company_id", id + companyId.ToString(), "") > 0;
      }
    }
    /// <summary>
    /// One row of f_users_actions_base, holding only a name and a description. The static and
    /// instance versions of Save, Delete and Update do the same work, on an explicit object or on
    /// this. Save returns Insert's result, not a new id.
    /// </summary>
    [Serializable]
    public class fmActionsBaseClass
    {
      private ulong uid;
      private string name = string.Empty;
      private string description = string.Empty;
      private static string nameTable = "f_users_actions_base";
      private static string id = "users_actions_base_id=";
      /// <summary>
      /// Column order must match the value lists in Save and Update: name first, then description.
      /// </summary>
      private static List<string> fields = new List<string>() { "users_actions_base_name", "users_actions_base_descr" };
      public ulong Uid { get { return uid; } set { uid = value; } }
      public string Name { get { return name; } set { name = value; } }
      public string Description { get { return description; } set { description = value; } }

      public fmActionsBaseClass()
      {
      }

      public fmActionsBaseClass(string _name, string _description)
      {
        name = _name;
        description = _description;
      }

      /// <summary>
      /// Reads by column name and returns null, after logging, if any column is missing or not
      /// convertible.
      /// </summary>
      public static fmActionsBaseClass Parse(FMWork worker, DataRow row)
      {
        try
        {
          fmActionsBaseClass newFmActionsBaseClass = new fmActionsBaseClass();
          newFmActionsBaseClass.uid = Convert.ToUInt64(row["users_actions_base_id"]);
          newFmActionsBaseClass.name = row["users_actions_base_name"].ToString();
          newFmActionsBaseClass.description = row["users_actions_base_descr"].ToString();
          return newFmActionsBaseClass;
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsBaseClass Parse", e);
          return null;
        }
      }
      /// <summary>
      /// Returns whatever worker.Insert returns, or -1 on an exception. It always runs outside a
      /// transaction, because the transaction id is "".
      /// </summary>
      public static int Save(FMWork worker, fmActionsBaseClass actionsBase)
      {
        try
        {
          List<string> values = new List<string>() { actionsBase.name, actionsBase.description };
          return worker.Insert(nameTable, fields, values, "");
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsBaseClass Save", e);
          return -1;
        }
      }
      /// <summary>
      /// transId is passed on to Insert, so the insert can join a transaction opened by the caller;
      /// the default "" runs it on its own.
      /// </summary>
      public int Save(FMWork worker, string transId = "")
      {
        try
        {
          List<string> values = new List<string>() { name, description };
          return worker.Insert(nameTable, fields, values, transId);
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsBaseClass Save", e);
          return -1;
        }
      }
      /// <summary>
      /// Id 0 logs a fixed message and returns null.
      /// </summary>
      public static fmActionsBaseClass Load(FMWork worker, ulong users_actions_base_id)
      {
        try
        {
          if (users_actions_base_id != 0)
          {
            DataRow row = worker.SelectRow(nameTable, id + users_actions_base_id, "");
            return Parse(worker, row);
          }
          worker.AddError("Для получения объекта не известен id базового действия");
          return null;
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsBaseClass Load", e);
          return null;
        }
      }
      /// <summary>
      /// Reads name and description by position, columns 1 and 2, so it depends on the table's
      /// column order. Returns null on success and an error string otherwise.
      /// </summary>
      public string Load(FMWork worker)
      {
        try
        {
          if (uid != 0)
          {
            DataRow row = worker.SelectRow(nameTable, id + uid, "");
            name = row[1].ToString();
            description = row[2].ToString();
            return null;
          }
          return getErrorInstanceId(worker, this);
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsBaseClass Load", e);
          return e.Message;
        }
      }
      /// <summary>
      /// Deletes only the base-action row. Links to it in f_users_actions are removed by
      /// fmActionsClass.DeleteByBaseId, not here. Id 0 gives -1 after logging.
      /// </summary>
      public static int Delete(FMWork worker, ulong users_actions_base_id)
      {
        try
        {
          if (users_actions_base_id != 0) return worker.Delete(nameTable, id + users_actions_base_id, "");
          getErrorInstanceId(worker, new fmActionsBaseClass());
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsBaseClass Delete", e);
          return -1;
        }
      }
      public int Delete(FMWork worker)
      {
        try
        {
          // Returns the delete count from the worker; -1 marks either a missing Uid or an
          // exception.
          if (uid != 0) return worker.Delete(nameTable, id + uid, "");
          getErrorInstanceId(worker, this);
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsBaseClass Delete", e);
          return -1;
        }
      }
      /// <summary>
      /// Overwrites both columns for the given object's uid; uid 0 logs and returns -1 without
      /// touching the table.
      /// </summary>
      public static int Update(FMWork worker, fmActionsBaseClass actionsBase)
      {
        try
        {
          if (actionsBase.uid != 0)
          {
            List<string> values = new List<string>() { actionsBase.name, actionsBase.description };
            return worker.UpdateWhere(nameTable, fields, values, id + actionsBase.uid, "");
          }
          getErrorInstanceId(worker, new fmActionsBaseClass());
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsBaseClass Update", e);
          return -1;
        }
      }
      public int Update(FMWork worker)
      {
        try
        {
          if (uid != 0)
          {
            List<string> values = new List<string>() { name, description };
            return worker.UpdateWhere(nameTable, fields, values, id + uid, "");
          }
          getErrorInstanceId(worker, this);
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsBaseClass Update", e);
          return -1;
        }
      }
    }
    /// <summary>
    /// One row of f_users_permissions. type is an fmPermisType stored as an integer, and company_id
    /// links the permission to a company. The Admin_Company case is adjusted in LoadByGroupsUserId.
    /// </summary>
    [Serializable]
    public class fmPermissionsClass
    {
      private static string nameTable = "f_users_permissions";
      private static string id = "users_permissions_id=";
      private static List<string> fields = new List<string>() { "users_permissions_name", "users_permissions_descr", "users_permissions_type", "users_permissions_company_id" };
      private ulong uid;
      private string name = string.Empty;
      private string description = string.Empty;
      private fmPermisType type = fmPermisType.NotSetted;
      private ulong company_id;
      public ulong Uid { get { return uid; } set { uid = value; } }
      public string Name { get { return name; } set { name = value; } }
      public string Description { get { return description; } set { description = value; } }
      public fmPermisType Type { get { return type; } set { type = value; } }
      public ulong Company_id { get { return company_id; } set { company_id = value; } }

      public fmPermissionsClass()
      {
      }
      public fmPermissionsClass(string _name, string _description, fmPermisType _type, ulong _company_id)
      {
        name = _name;
        description = _description;
        type = _type;
        company_id = _company_id;
      }

      /// <summary>
      /// Reads by column name. It also works on the joined row in fmPermissAndCompany.LoadByUserId,
      /// because the permission columns have their own names there. The integer column is cast
      /// straight back to fmPermisType.
      /// </summary>
      public static fmPermissionsClass Parse(FMWork worker, DataRow row)
      {
        try
        {
          fmPermissionsClass newFmPermissionClass = new fmPermissionsClass();
          newFmPermissionClass.uid = Convert.ToUInt64(row["users_permissions_id"]);
          newFmPermissionClass.name = row["users_permissions_name"].ToString();
          newFmPermissionClass.description = row["users_permissions_descr"].ToString();
          newFmPermissionClass.type = (fmPermisType)Convert.ToInt32(row["users_permissions_type"]);
          newFmPermissionClass.company_id = Convert.ToUInt64(row["users_permissions_company_id"]);
          return newFmPermissionClass;
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissionsClass Parse", e);
          return null;
        }
      }
      /// <summary>
      /// Inserts the row and then takes the new id by reading the id column with fmFunctionDB.MAX.
      /// id.Remove(id.Length - 1) drops the trailing '=' to get the column name
      /// "users_permissions_id". Returns 0 if the insert affects nothing or anything throws.
      /// </summary>
      public static ulong Save(FMWork worker, fmPermissionsClass permission)
      {
        try
        {
          // type.GetHashCode() supplies the stored number; for an int-backed enum this is its
          // numeric value, which matches the Convert.ToInt32 cast in Parse.
          List<string> values = new List<string>() { permission.name, permission.description, permission.type.GetHashCode().ToString(), permission.company_id.ToString() };
          if (worker.Insert(nameTable, fields, values, "") > 0)
            return Convert.ToUInt64(worker.SelectField(nameTable, id.Remove(id.Length - 1), fmFunctionDB.MAX, ""));
          return 0;
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissionsClass Save", e);
          return 0;
        }
      }
      /// <summary>
      /// Same as the static Save but uses this object's fields; Uid is not updated with the
      /// returned id.
      /// </summary>
      public ulong Save(FMWork worker)
      {
        try
        {
          List<string> values = new List<string>() { name, description, type.GetHashCode().ToString(), company_id.ToString() };
          if (worker.Insert(nameTable, fields, values, "") > 0)
            return Convert.ToUInt64(worker.SelectField(nameTable, id.Remove(id.Length - 1), fmFunctionDB.MAX, ""));
          return 0;
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissionsClass Save", e);
          return 0;
        }
      }
      public static fmPermissionsClass Load(FMWork worker, ulong users_permissions_id)
      {
        try
        {
          if (users_permissions_id != 0)
          {
            DataRow row = worker.SelectRow(nameTable, id + users_permissions_id, "");
            return Parse(worker, row);
          }
          worker.AddError("Для получения объекта не известен id прав");
          return null;
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissionsClass Load", e);
          return null;
        }
      }
      /// <summary>
      /// Positional read of columns 1 to 4, so the table's column order must be id, name, descr,
      /// type, company id. Returns null on success.
      /// </summary>
      public string Load(FMWork worker)
      {
        try
        {
          if (uid != 0)
          {
            DataRow row = worker.SelectRow(nameTable, id + uid, "");
            name = row[1].ToString();
            description = row[2].ToString();
            type = (fmPermisType)Convert.ToInt32(row[3]);
            company_id = Convert.ToUInt64(row[4]);
            return null;
          }
          return getErrorInstanceId(worker, this);
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissionsClass Load", e);
          return e.Message;
        }
      }
      /// <summary>
      /// Removes only the permission row; unlike the instance Delete it leaves f_users_actions
      /// links in place.
      /// </summary>
      public static int Delete(FMWork worker, ulong users_permissions_id)
      {
        try
        {
          if (users_permissions_id != 0) return worker.Delete(nameTable, id + users_permissions_id, "");
          getErrorInstanceId(worker, new fmPermissionsClass());
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissionsClass Delete", e);
          return -1;
        }
      }
      /// <summary>
      /// Link rows in f_users_actions with the same users_permissions_id go first, then the
      /// permission row. The returned count is that of the permission row only.
      /// </summary>
      public int Delete(FMWork worker)
      {
        try
        {
          if (uid != 0)
          {
            worker.Delete("f_users_actions", id + uid, "");
            return worker.Delete(nameTable, id + uid, "");
          }
          getErrorInstanceId(worker, this);
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissionsClass Delete", e);
          return -1;
        }
      }
      public static int Update(FMWork worker, fmPermissionsClass permission)
      {
        try
        {
          if (permission.uid != 0)
          {
            List<string> values = new List<string>() { permission.name, permission.description, permission.type.GetHashCode().ToString(), permission.company_id.ToString() };
            return worker.UpdateWhere(nameTable, fields, values, id + permission.uid, "");
          }
          getErrorInstanceId(worker, new fmPermissionsClass());
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissionsClass Update", e);
          return -1;
        }
      }
      public int Update(FMWork worker)
      {
        try
        {
          if (uid != 0)
          {
            List<string> values = new List<string>() { name, description, type.GetHashCode().ToString(), company_id.ToString() };
            return worker.UpdateWhere(nameTable, fields, values, id + uid, "");
          }
          getErrorInstanceId(worker, this);
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissionsClass Update", e);
          return -1;
        }
      }

      /// <summary>
      /// Same "&lt;key&gt; &lt;direction&gt;" spec as the company comparer. Keys uid, name and
      /// description are accepted here.
      /// </summary>
      public int CompareTo(fmPermissionsClass permiss, string value)
      {
        fmPermissionsClass first = null;
        fmPermissionsClass second = null;

        if (value.Split(' ')[1].ToLower() == "ascending")
        {
          first = this;
          second = permiss;
        }
        else
        {
          first = permiss;
          second = this;
        }

        if (value.Split(' ')[0].ToLower() == "uid")
          return first.Uid.CompareTo(second.Uid);
        else if (value.Split(' ')[0].ToLower() == "name")
          return first.Name.CompareTo(second.Name);
        else if (value.Split(' ')[0].ToLower() == "description")
          return first.Description.CompareTo(second.Description);
        else
          throw new ArgumentException("Key is not found");
      }
      /// <summary>
      /// Sorts by the name of the owning company, looked up in the supplied list. A permission
      /// whose company is not in the list is compared under nameCompanyDefault, so all such
      /// permissions sort together under that name.
      /// </summary>
      public int CompareTo(List<fmCompanyClass> company, fmPermissionsClass permiss, string value, string nameCompanyDefault)
      {
        fmPermissionsClass first = null;
        fmPermissionsClass second = null;

        if (value.Split(' ')[1].ToLower() == "ascending")
        {
          first = this;
          second = permiss;
        }
        else
        {
          first = permiss;
          second = this;
        }

        if (value.Split(' ')[0].ToLower() == "company")
          return getCompany(company, first.company_id, nameCompanyDefault).Name.CompareTo(getCompany(company, second.company_id, nameCompanyDefault).Name);
        else
          throw new ArgumentException("Key is not found");
      }

      /// <summary>
      /// Linear search by Uid. When nothing matches, it returns a placeholder company that carries
      /// the default name. A null list makes the loop throw, and the catch returns null.
      /// </summary>
      private fmCompanyClass getCompany(List<fmCompanyClass> company, ulong company_id, string nameCompanyDefault)
      {
        try
        {
          for (int i = 0; i < company.Count; ++i) if (company[i].Uid == company_id) return company[i];
          fmCompanyClass emptyCompany = new fmCompanyClass();
          emptyCompany.Name = nameCompanyDefault;
          return emptyCompany;
        }
        catch { return null; }
      }

      #region Load Permission By UsersGroupId
      /// <summary>
      /// Loads the permission attached to a users group. The group row supplies
      /// users_permissions_id, and that row is parsed. For Admin_Company permissions, Company_id is
      /// replaced by the first company id that WebStatic reports for the group, if there is one.
      /// Returns null when the group field is null, the row is missing or anything throws. The two
      /// reads use transId; the company lookup does not.
      /// </summary>
      public static fmPermissionsClass LoadByGroupsUserId(FMWork worker, ulong user_group_id, string transId = "")
      {
        try
        {
          fmPermissionsClass fm_permissions = null;
          string users_permissions_id = worker.SelectField("f_users_groups", "users_permissions_id",
            "users_groups_id=" + user_group_id.ToString(), transId);
          if (users_permissions_id != null)
          {
            ulong id = Convert.ToUInt64(users_permissions_id);
            DataRow row = worker.SelectRow("f_users_permissions", "users_permissions_id=" + id.ToString(), transId);
            if (row != null)
            {
              fm_permissions = Parse(worker, row);
              if (fm_permissions != null && fm_permissions.Type == fmPermisType.Admin_Company)
              {
                var companiesIds = WebStatic.getCompanyIDsByUserGroupId(worker, user_group_id);
                // Only the first id is used; an empty list leaves the stored company id unchanged.
                if (companiesIds.Count > 0) fm_permissions.Company_id = companiesIds[0];
              }
            }
          }
          return fm_permissions;
        }
        catch (Exception e)
        {
          // The log text carries the source position of frame 0 from a StackTrace built with file
          // information.
          worker.AddError(
            "fmPermissionsClass LoadByUserId in FMUsers.cs: " + new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber(), e);
          return null;
        }
      }
      #endregion Load Permission By UsersGroupId
    }
    /// <summary>
    /// One row of f_users_groups. nameTable and id are public because other classes build joins and
    /// where clauses from them. When WebStatic.isRNIS is set, groups also carry sub_sys_uid,
    /// allow_cmd and visibility rows in f_users_rnis_visible. Those rows are typed by
    /// VisableElementList owner or district.
    /// </summary>
    [Serializable]
    public class fmGroupsUsersClass
    {
      public static string nameTable = "f_users_groups";
      public static string id = "users_groups_id=";
      private static string vis_table = "f_users_rnis_visible";
      /// <summary>
      /// Base column order for the non-RNIS value lists. The RNIS branches copy it into fields_ and
      /// append sub_sys_uid and allow_cmd, so this shared static list is never changed.
      /// </summary>
      private static List<string> fields = new List<string>() { "users_company_id", "users_groups_name", "users_groups_descr", "users_permissions_id", "show_balance", "supp_email", "only_view" };

      private ulong uid;
      private ulong idCompany;
      private ulong idPermission;
      private string name = string.Empty;
      private string description = string.Empty;
      private ulong subsys_id = 0;

      public ulong Uid { get { return uid; } set { uid = value; } }
      public ulong IdCompany { get { return idCompany; } set { idCompany = value; } }
      public string Name { get { return name; } set { name = value; } }
      public string Description { get { return description; } set { description = value; } }
      public ulong IdPermission { get { return idPermission; } set { idPermission = value; } }
      public ulong Subsystem_Id { get { return subsys_id; } set { subsys_id = value; } }

      /// <summary>
      /// visDistricts and visOwners are filled only by Parse in RNIS mode. Save and Update write
      /// them back as rows of vis_table.
      /// </summary>
      public List<ulong> visDistricts = new List<ulong>();
      public List<ulong> visOwners = new List<ulong>();
      public bool allowCreateCommandRNIS = false;
      /// <summary>
      /// Defaults match the fallbacks used when the columns cannot be read: the balance is shown,
      /// and the group is not limited to location and track.
      /// </summary>
      public bool showBalance = true;
      public string emailSupport = "";
      public bool allowOnlyLocationAndTrack = false;

      public fmGroupsUsersClass()
      {
      }
      public fmGroupsUsersClass(ulong _idCompany, string _name, string _description, ulong _idPermissions)
      {
        idCompany = _idCompany;
        name = _name;
        description = _description;
        idPermission = _idPermissions;
      }

      /// <summary>
      /// Builds a group by column name. show_balance, only_view and supp_email are optional, and
      /// failures leave the defaults. In RNIS mode it also reads sub_sys_uid and allow_cmd, then
      /// loads the group's visibility rows. Each visibility row lands in visOwners or visDistricts
      /// by comparing elem_type text with the numeric enum value; other types are skipped.
      /// </summary>
      public static fmGroupsUsersClass Parse(FMWork worker, DataRow row)
      {
        try
        {
          fmGroupsUsersClass fmGroupsUsers = new fmGroupsUsersClass();
          fmGroupsUsers.uid = Convert.ToUInt64(row["users_groups_id"]);
          fmGroupsUsers.idCompany = Convert.ToUInt64(row["users_company_id"]);
          fmGroupsUsers.name = row["users_groups_name"].ToString();
          fmGroupsUsers.description = row["users_groups_descr"].ToString();
          fmGroupsUsers.idPermission = Convert.ToUInt64(row["users_permissions_id"]);
          try { fmGroupsUsers.showBalance = Convert.ToBoolean(row["show_balance"]); } catch { }
          try { fmGroupsUsers.allowOnlyLocationAndTrack = Convert.ToBoolean(row["only_view"]); } catch { }
          try { fmGroupsUsers.emailSupport = row["supp_email"].ToString(); } catch { }
          if (WebStatic.isRNIS)
          {
            try { fmGroupsUsers.Subsystem_Id = Convert.ToUInt64(row["sub_sys_uid"]); }
            catch { }
            try { fmGroupsUsers.allowCreateCommandRNIS = Convert.ToBoolean(row["allow_cmd"]); }
            catch { }
            var visTable = worker.SelectTable(vis_table, "grp_uid=" + fmGroupsUsers.uid, false, "");
            if (visTable != null)
            {
              foreach (DataRow visRow in visTable.Rows)
              {
                // The comparison is done on strings, so elem_type must be stored as the plain
                // decimal number of the enum value.
                if (visRow["elem_type"].ToString() == ((Int32)NORTALIN.Web.VisableElementList.owner).ToString())
                  fmGroupsUsers.visOwners.Add(Convert.ToUInt64(visRow["elem_uid"]));
                if(visRow["elem_type"].ToString() == ((Int32)NORTALIN.Web.VisableElementList.district).ToString())
                  fmGroupsUsers.visDistricts.Add(Convert.ToUInt64(visRow["elem_uid"]));
              }
            }
          }
          return fmGroupsUsers;
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass Parse", e);
          return null;
        }
      }
      /// <summary>
      /// Inserts a group and returns its new id, taken with fmFunctionDB.MAX, or 0. Outside RNIS, a
      /// group whose permission is Admin_Server is always saved with only_view off. In RNIS mode
      /// the row carries the two extra columns, and visibility rows are written once a nonzero id
      /// is known.
      /// </summary>
      public static ulong Save(FMWork worker, fmGroupsUsersClass group)
      {
        try
        {
          if (!WebStatic.isRNIS)
          {
            fmPermissionsClass permissions = fmPermissionsClass.Load(worker, group.IdPermission);
            if (permissions != null)
            {
              // This rule changes the passed object as well as the stored row.
              if (permissions.Type == fmPermisType.Admin_Server) group.allowOnlyLocationAndTrack = false;
            }
            List<string> values = new List<string>() { group.idCompany.ToString(), group.name, group.description, group.idPermission.ToString(), (group.showBalance ? "1" : "0"), group.emailSupport,
              (group.allowOnlyLocationAndTrack ? "1" : "0") };
            if (worker.Insert(nameTable, fields, values, "") > 0 )
              return Convert.ToUInt64(worker.SelectField(nameTable, id.Remove(id.Length - 1), fmFunctionDB.MAX, ""));
          }
          else
          {
            List<string> values = new List<string>() { group.idCompany.ToString(), group.name, group.description, group.idPermission.ToString(),
              (group.showBalance ? "1" : "0"), group.emailSupport, (group.allowOnlyLocationAndTrack ? "1" : "0"), group.Subsystem_Id.ToString(),
              (group.allowCreateCommandRNIS ? "1" : "0") };
            List<string> fields_ = new List<string>();
            fields_.AddRange(fields);
            fields_.Add("sub_sys_uid");
            fields_.Add("allow_cmd");
            // Adds the allow_cmd column on the fly if the table lacks it, as tinyint(1) with
            // default "0", so the following insert naming that column can succeed.
            if (!worker.GetFieldsInTable(nameTable, "").Contains("allow_cmd")) worker.AlterTableAdd(nameTable, "allow_cmd", "tinyint(1)", false, "0", "");
            if (worker.Insert(nameTable, fields_, values, "") > 0)
            {
              ulong insertedId = Convert.ToUInt64(worker.SelectField(nameTable, id.Remove(id.Length - 1), fmFunctionDB.MAX, ""));
              if (insertedId != 0)
              {
                // Each district and owner becomes one vis_table row keyed by the new group id,
                // with elem_type set to the enum's integer value.
                foreach (ulong district in group.visDistricts)
                {
                  worker.Insert(vis_table, new List<string> { "grp_uid", "elem_uid", "elem_type" },
                    new List<string> { insertedId.ToString(), district.ToString(), ((Int32)VisableElementList.district).ToString() }, "");
                }
                foreach (ulong owner in group.visOwners)
                {
                  worker.Insert(vis_table, new List<string> { "grp_uid", "elem_uid", "elem_type" },
                    new List<string> { insertedId.ToString(), owner.ToString(), ((Int32)VisableElementList.owner).ToString() }, "");
                }
              }
              return insertedId;
            }
          }
          return 0;
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass Save", e);
          return 0;
        }
      }
      /// <summary>
      /// Instance form of Save with the same two branches. In RNIS mode an insert that returns
      /// nothing leaves insertedId 0, skips the visibility rows and returns 0. Uid is not updated.
      /// </summary>
      public ulong Save(FMWork worker)
      {
        try
        {
          if (!WebStatic.isRNIS)
          {
            fmPermissionsClass permissions = fmPermissionsClass.Load(worker, IdPermission);
            if (permissions != null)
            {
              if (permissions.Type == fmPermisType.Admin_Server) allowOnlyLocationAndTrack = false;
            }
            List<string> values = new List<string>() { idCompany.ToString(), name, description, idPermission.ToString(), (showBalance ? "1" : "0"), emailSupport,
              (allowOnlyLocationAndTrack ? "1" : "0") };
            if (worker.Insert(nameTable, fields, values, "") > 0)
              return Convert.ToUInt64(worker.SelectField(nameTable, id.Remove(id.Length - 1), fmFunctionDB.MAX, ""));
          }
          else
          {
            List<string> values = new List<string>() { idCompany.ToString(), name, description, idPermission.ToString(),
              (showBalance ? "1" : "0"), emailSupport, (allowOnlyLocationAndTrack ? "1" : "0"), Subsystem_Id.ToString(),
              (allowCreateCommandRNIS ? "1" : "0") };
            List<string> fields_ = new List<string>();
            fields_.AddRange(fields);
            fields_.Add("sub_sys_uid");
            fields_.Add("allow_cmd");
            if (!worker.GetFieldsInTable(nameTable, "").Contains("allow_cmd")) worker.AlterTableAdd(nameTable, "allow_cmd", "tinyint(1)", false, "0", "");

            ulong insertedId = 0;
            if (worker.Insert(nameTable, fields_, values, "") > 0) insertedId = Convert.ToUInt64(worker.SelectField(nameTable, id.Remove(id.Length - 1), fmFunctionDB.MAX, ""));
            if (insertedId != 0)
            {
              foreach (ulong district in visDistricts)
              {
                worker.Insert(vis_table, new List<string> { "grp_uid", "elem_uid", "elem_type" },
                  new List<string> { insertedId.ToString(), district.ToString(), ((Int32)VisableElementList.district).ToString() }, "");
              }
              foreach (ulong owner in visOwners)
              {
                worker.Insert(vis_table, new List<string> { "grp_uid", "elem_uid", "elem_type" },
                  new List<string> { insertedId.ToString(), owner.ToString(), ((Int32)VisableElementList.owner).ToString() }, "");
              }
            }
            return insertedId;
          }
          return 0;
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass Save", e);
          return 0;
        }
      }
      public static fmGroupsUsersClass Load(FMWork worker, ulong users_groups_id)
      {
        try
        {
          if (users_groups_id != 0)
          {
            DataRow row = worker.SelectRow(nameTable, id + users_groups_id, "");
            return Parse(worker, row);
          }
          worker.AddError("Для получения объекта не известен id группы");
          return null;
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass Load", e);
          return null;
        }
      }
      /// <summary>
      /// Positional refresh of company, name, description and permission, plus sub_sys_uid in RNIS
      /// mode. show_balance, supp_email, only_view and the visibility lists are not reloaded.
      /// Returns null on success.
      /// </summary>
      public string Load(FMWork worker)
      {
        try
        {
          if (uid != 0)
          {
            DataRow row = worker.SelectRow(nameTable, id + uid, "");
            idCompany = Convert.ToUInt64(row[1]);
            name = row[2].ToString();
            description = row[3].ToString();
            idPermission = Convert.ToUInt64(row[4]);
            if (WebStatic.isRNIS)
            {
              try { Subsystem_Id = Convert.ToUInt64(row["sub_sys_uid"]); }
              catch { }
            }
            return null;
          }
          return getErrorInstanceId(worker, this);
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass Load", e);
          return e.Message;
        }
      }
      /// <summary>
      /// Removes the RNIS visibility rows, when in that mode, and then the group row. It does not
      /// touch f_users_groups_vis or f_users_groups_rep, which the instance Delete clears.
      /// </summary>
      public static int Delete(FMWork worker, ulong users_groups_id)
      {
        try
        {
          if (users_groups_id != 0)
          {
            if (WebStatic.isRNIS) worker.Delete(vis_table, "grp_uid=" + users_groups_id, "");
            return worker.Delete(nameTable, id + users_groups_id, "");
          }
          getErrorInstanceId(worker, new fmGroupsUsersClass());
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass Delete", e);
          return -1;
        }
      }
      /// <summary>
      /// Clears every link table keyed by this group before the group row itself: the RNIS
      /// visibility rows, the object-group visibility rows and the report rows.
      /// </summary>
      public int Delete(FMWork worker)
      {
        try
        {
          if (uid != 0)
          {
            if (WebStatic.isRNIS) worker.Delete(vis_table, "grp_uid=" + uid, "");
            worker.Delete("f_users_groups_vis", "users_groups_id=" + uid, "");
            worker.Delete("f_users_groups_rep", "users_groups_id=" + uid, "");

            return worker.Delete(nameTable, id + uid, "");
          }
          getErrorInstanceId(worker, this);
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass Delete", e);
          return -1;
        }
      }
      /// <summary>
      /// Overwrites the group row for group.uid. The non-RNIS path applies the same Admin_Server
      /// only_view rule as Save. In RNIS mode the visibility rows are replaced wholesale, by
      /// deleting them and inserting the current lists. This happens before the row update, so they
      /// change even if that update affects no rows.
      /// </summary>
      public static int Update(FMWork worker, fmGroupsUsersClass group)
      {
        try
        {
          if (group.uid != 0)
          {
            if (!WebStatic.isRNIS)
            {
              fmPermissionsClass permissions = fmPermissionsClass.Load(worker, group.IdPermission);
              if (permissions != null)
              {
                if (permissions.Type == fmPermisType.Admin_Server) group.allowOnlyLocationAndTrack = false;
              }
              List<string> values = new List<string>() { group.idCompany.ToString(), group.name, group.description, group.idPermission.ToString(), (group.showBalance ? "1" : "0"), group.emailSupport,
                (group.allowOnlyLocationAndTrack ? "1" : "0") };
              return worker.UpdateWhere(nameTable, fields, values, id + group.uid, "");
            }
            else
            {
              List<string> values = new List<string>() { group.idCompany.ToString(), group.name, group.description, group.idPermission.ToString(),
                (group.showBalance ? "1" : "0"), group.emailSupport, (group.allowOnlyLocationAndTrack ? "1" : "0"), group.Subsystem_Id.ToString(),
                (group.allowCreateCommandRNIS ? "1" : "0") };
              List<string> fields_ = new List<string>();
              fields_.AddRange(fields);
              fields_.Add("sub_sys_uid");
              fields_.Add("allow_cmd");
              if (!worker.GetFieldsInTable(nameTable, "").Contains("allow_cmd")) worker.AlterTableAdd(nameTable, "allow_cmd", "tinyint(1)", false, "0", "");
              worker.Delete(vis_table, "grp_uid=" + group.Uid, "");
              foreach (ulong district in group.visDistricts)
              {
                worker.Insert(vis_table, new List<string> { "grp_uid", "elem_uid", "elem_type" },
                  new List<string> { group.Uid.ToString(), district.ToString(), ((Int32)VisableElementList.district).ToString() }, "");
              }
              foreach (ulong owner in group.visOwners)
              {
                worker.Insert(vis_table, new List<string> { "grp_uid", "elem_uid", "elem_type" },
                  new List<string> { group.Uid.ToString(), owner.ToString(), ((Int32)VisableElementList.owner).ToString() }, "");
              }
              return worker.UpdateWhere(nameTable, fields_, values, id + group.uid, "");
            }
          }
          getErrorInstanceId(worker, new fmGroupsUsersClass());
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass Update", e);
          return -1;
        }
      }
      /// <summary>
      /// Instance form of the static Update, using this object's fields and the same branch rules.
      /// </summary>
      public int Update(FMWork worker)
      {
        try
        {
          if (uid != 0)
          {
            if (!WebStatic.isRNIS)
            {
              fmPermissionsClass permissions = fmPermissionsClass.Load(worker, IdPermission);
              if (permissions != null)
              {
                if (permissions.Type == fmPermisType.Admin_Server) allowOnlyLocationAndTrack = false;
              }
              List<string> values = new List<string>() { idCompany.ToString(), name, description, idPermission.ToString(), (showBalance ? "1" : "0"), emailSupport,
                (allowOnlyLocationAndTrack ? "1" : "0") };
              return worker.UpdateWhere(nameTable, fields, values, id + uid, "");
            }
            else
            {
              List<string> values = new List<string>() { idCompany.ToString(), name, description, idPermission.ToString(),
                (showBalance ? "1" : "0"), emailSupport, (allowOnlyLocationAndTrack ? "1" : "0"), Subsystem_Id.ToString(),
                (allowCreateCommandRNIS ? "1" : "0") };
              List<string> fields_ = new List<string>();
              fields_.AddRange(fields);
              fields_.Add("sub_sys_uid");
              fields_.Add("allow_cmd");
              if (!worker.GetFieldsInTable(nameTable, "").Contains("allow_cmd")) worker.AlterTableAdd(nameTable, "allow_cmd", "tinyint(1)", false, "0", "");
              worker.Delete(vis_table, "grp_uid=" + Uid, "");
              foreach (ulong district in visDistricts)
              {
                worker.Insert(vis_table, new List<string> { "grp_uid", "elem_uid", "elem_type" },
                  new List<string> { uid.ToString(), district.ToString(), ((Int32)VisableElementList.district).ToString() }, "");
              }
              foreach (ulong owner in visOwners)
              {
                worker.Insert(vis_table, new List<string> { "grp_uid", "elem_uid", "elem_type" },
                  new List<string> { uid.ToString(), owner.ToString(), ((Int32)VisableElementList.owner).ToString() }, "");
              }
              return worker.UpdateWhere(nameTable, fields_, values, id + uid, "");
            }
          }
          getErrorInstanceId(worker, this);
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass Update", e);
          return -1;
        }
      }

      /// <summary>
      /// Same "&lt;key&gt; &lt;direction&gt;" spec, with keys uid, name and description.
      /// </summary>
      public int CompareTo(fmGroupsUsersClass groupUser, string value)
      {
        fmGroupsUsersClass first = null;
        fmGroupsUsersClass second = null;

        if (value.Split(' ')[1].ToLower() == "ascending")
        {
          first = this;
          second = groupUser;
        }
        else
        {
          first = groupUser;
          second = this;
        }

        if (value.Split(' ')[0].ToLower() == "uid")
          return first.Uid.CompareTo(second.Uid);
        else if (value.Split(' ')[0].ToLower() == "name")
          return first.Name.CompareTo(second.Name);
        else if (value.Split(' ')[0].ToLower() == "description")
          return first.Description.CompareTo(second.Description);
        else
          throw new ArgumentException("Key is not found");
      }
      /// <summary>
      /// Sorts by company name taken from the supplied list. An unknown company id maps to a blank
      /// company with an empty Name, so those groups come first when ascending.
      /// </summary>
      public int CompareTo(List<fmCompanyClass> company, fmGroupsUsersClass groupUser, string value)
      {
        fmGroupsUsersClass first = null;
        fmGroupsUsersClass second = null;

        if (value.Split(' ')[1].ToLower() == "ascending")
        {
          first = this;
          second = groupUser;
        }
        else
        {
          first = groupUser;
          second = this;
        }

        if (value.Split(' ')[0].ToLower() == "company")
          return getCompany(company, first.IdCompany).Name.CompareTo(getCompany(company, second.IdCompany).Name);
        else
          throw new ArgumentException("Key is not found");
      }
      private fmCompanyClass getCompany(List<fmCompanyClass> company, ulong company_id)
      {
        try
        {
          for (int i = 0; i < company.Count; ++i) if (company[i].Uid == company_id) return company[i];
          return new fmCompanyClass();
        }
        catch { return null; }
      }
      /// <summary>
      /// "1" means true and any other non-empty value means false. A null or empty field, or an
      /// exception, falls through to true, so the balance is shown by default.
      /// </summary>
      public static bool isShowBalance(FMWork worker, ulong user_group_id)
      {
        try
        {
          string res = worker.SelectField(nameTable, "show_balance", id + user_group_id.ToString(), "");
          if(!string.IsNullOrEmpty(res))
            return res == "1";
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass.showBalance", e);
        }
        return true;
      }
      /// <summary>
      /// Uses the same parsing. Here the fallback true means that a missing or unreadable value
      /// puts the group in the restricted location-and-track mode.
      /// </summary>
      public static bool isOnlyShowLocationAndTrack(FMWork worker, ulong user_group_id)
      {
        try
        {
          string res = worker.SelectField(nameTable, "only_view", id + user_group_id.ToString(), "");
          if (!string.IsNullOrEmpty(res))
            return res == "1";
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersClass isOnlyShowLocationAndTrack", e);
        }
        return true;
      }
    }
    /// <summary>
    /// One row of f_users. Deletion is soft: users_deleted holds a timestamp and the password is
    /// blanked. Allowed and denied IP addresses are kept as comma-joined strings in allowed_ip and
    /// denied_ip. CheckIP tests an address against both lists.
    /// </summary>
    [Serializable]
    public class fmUsersClass
    {
      private static string nameTable = "f_users";
      private static string id = "users_id=";
      /// <summary>
      /// users_deleted is not in this list, so Save and both Update methods never write it; only
      /// the Delete methods set it, each with its own column list.
      /// </summary>
      private static List<string> fields = new List<string>() { "users_groups_id", "users_name", "users_pass", "users_descr", "users_settings", "users_ban", "users_multilogin", "users_email", "allowed_ip", "denied_ip" };

      private ulong uid;
      private ulong idUsersGroup;
      private string name = string.Empty;
      private string pass = string.Empty;
      private string description = string.Empty;
      private string settings;
      private int ban;
      private string email;
      /// <summary>
      /// The default DateTime value stands for "not deleted"; Parse and Load put it back whenever
      /// users_deleted is empty.
      /// </summary>
      private DateTime dateDeleted = new DateTime();
      private int multilogin;

      public List<string> allowedIPs = new List<string>();
      public List<string> deniedIPs = new List<string>();

      public ulong Uid { get { return uid; } set { uid = value; } }
      public ulong IdUsersGroup { get { return idUsersGroup; } set { idUsersGroup = value; } }
      public string Name { get { return name; } set { name = value; } }
      public string Pass { get { return pass; } set { pass = value; } }
      public string Description { get { return description; } set { description = value; } }
      public string Settings { get { return settings; } set { settings = value; } }
      public int Ban { get { return ban; } set { ban = value; } }
      public string Email { get { return email; } set { email = value; } }
      public DateTime DateDeleted { get { return dateDeleted; } set { dateDeleted = value; } }
      public int MultiLogin { get { return multilogin; } set { multilogin = value; } }

      public fmUsersClass()
      {
      }
      public fmUsersClass(ulong _idUsersGroup, string _name, string _pass, string _description, string _Settings, int _ban, DateTime _dateDeleted, int _multologin, string _email)
      {
        idUsersGroup = _idUsersGroup;
        name = _name;
        pass = _pass;
        description = _description;
        ban = _ban;
        dateDeleted = _dateDeleted;
        multilogin = _multologin;
        settings = _Settings;
        email = _email;
      }

      public static fmUsersClass Parse(FMWork worker, DataRow row)
      {
        try
        {
          fmUsersClass newUser = new fmUsersClass();
          newUser.uid = Convert.ToUInt64(row["users_id"]);
          newUser.idUsersGroup = Convert.ToUInt64(row["users_groups_id"]);
          newUser.name = row["users_name"].ToString();
          newUser.pass = row["users_pass"].ToString();
          newUser.description = row["users_descr"].ToString();
          newUser.settings = row["users_settings"].ToString();
          newUser.ban = Convert.ToInt32(row["users_ban"]);
          if (string.IsNullOrEmpty(row["users_deleted"].ToString())) newUser.dateDeleted = new DateTime(); else newUser.dateDeleted = DateTime.Parse(row["users_deleted"].ToString());
          newUser.multilogin = Convert.ToInt32(row["users_multilogin"]);
          try { newUser.email = row["users_email"].ToString(); }
          catch { }
          try
          {
            string ips = row["allowed_ip"].ToString();
            if (!string.IsNullOrEmpty(ips))
            {
              newUser.allowedIPs.AddRange(ips.Split(','));
            }
          }
          catch { }
          try
          {
            string dips = row["denied_ip"].ToString();
            if (!string.IsNullOrEmpty(dips))
            {
              newUser.deniedIPs.AddRange(dips.Split(','));
            }
          }
          catch { }
          return newUser;
        }
        catch (Exception e)
        {
          worker.AddError("fmUsersClass Parse", e);
          return null;
        }
      }

      /// <summary>
      /// Linear scan for the first row whose users_name equals the login exactly, with
      /// case-sensitive string equality. Returns null when nothing matches or the scan throws, for
      /// example on a null table.
      /// </summary>
      public static DataRow GetRowFromTableByLogin(FMWork worker, DataTable table, string needUserLogin)
      {
        try
        {
          foreach (DataRow row in table.Rows)
          {
            if (row["users_name"].ToString() != needUserLogin) continue;
            return row;
          }
        }
        catch (Exception e)
        {
          worker.AddError("fmUsersClass GetRowFromTableByLogin", e);
          return null;
        }
        return null;
      }

      /// <summary>
      /// Writes the ten base columns, with the IP lists joined by ',', and returns the new id read
      /// with fmFunctionDB.MAX, or 0.
      /// </summary>
      public static ulong Save(FMWork worker, fmUsersClass user)
      {
        try
        {
          // settings and email have no initializer, so for a new user they stay null unless set
          // before saving.
          List<string> values = new List<string>() { user.idUsersGroup.ToString(), user.name, user.pass, user.description, user.settings, user.ban.ToString(), user.multilogin.ToString(), user.email,
            string.Join(",", user.allowedIPs), string.Join(",", user.deniedIPs) };
          if (worker.Insert(nameTable, fields, values, "") > 0)
            return Convert.ToUInt64(worker.SelectField(nameTable, id.Remove(id.Length - 1), fmFunctionDB.MAX, ""));
          return 0;
        }
        catch (Exception e)
        {
          worker.AddError("fmUsersClass Save", e);
          return 0;
        }
      }
      public ulong Save(FMWork worker)
      {
        try
        {
          List<string> values = new List<string>() { idUsersGroup.ToString(), name, pass, description, settings, ban.ToString(), multilogin.ToString(), email,
            string.Join(",", allowedIPs), string.Join(",", deniedIPs) };
          if (worker.Insert(nameTable, fields, values, "") > 0)
            return Convert.ToUInt64(worker.SelectField(nameTable, id.Remove(id.Length - 1), fmFunctionDB.MAX, ""));
          return 0;
        }
        catch (Exception e)
        {
          worker.AddError("fmUsersClass Save", e);
          return 0;
        }
      }

      public static fmUsersClass Load(FMWork worker, ulong users_id)
      {
        try
        {
          if (users_id != 0)
          {
            DataRow row = worker.SelectRow(nameTable, id + users_id, "");
            return Parse(worker, row);
          }
          getErrorInstanceId(worker, new fmUsersClass());
          return null;
        }
        catch (Exception e)
        {
          worker.AddError("fmUsersClass Load", e);
          return null;
        }
      }
      /// <summary>
      /// Positional refresh, so the indexes must match the physical column order of f_users.
      /// Settings comes from index 9 and email from index 11, while ban, deleted and multilogin
      /// come from 6, 7 and 8. The IP lists are cleared before refilling, so calling Load twice
      /// does not duplicate entries.
      /// </summary>
      public string Load(FMWork worker)
      {
        try
        {
          if (uid != 0)
          {
            DataRow row = worker.SelectRow(nameTable, id + uid, "");
            idUsersGroup = Convert.ToUInt64(row[1]);
            name = row[2].ToString();
            pass = row[3].ToString();
            description = row[4].ToString();
            settings = row[9].ToString();
            ban = Convert.ToInt32(row[6]);
            if (string.IsNullOrEmpty(row[7].ToString())) dateDeleted = new DateTime(); else dateDeleted = DateTime.Parse(row[7].ToString());
            multilogin = Convert.ToInt32(row[8]);
            email = row[11].ToString();
            allowedIPs.Clear();
            deniedIPs.Clear();
            try
            {
              string ips = row["allowed_ip"].ToString();
              if (!string.IsNullOrEmpty(ips)) allowedIPs.AddRange(ips.Split(','));
            }
            catch { }
            try
            {
              string dips = row["denied_ip"].ToString();
              if (!string.IsNullOrEmpty(dips)) deniedIPs.AddRange(dips.Split(','));
            }
            catch { }
            return null;
          }
          return getErrorInstanceId(worker, this);
        }
        catch (Exception e)
        {
          worker.AddError("fmUsersClass Load", e);
          return e.Message;
        }
      }
      /// <summary>
      /// Soft-deletes by rewriting the whole row. It keeps the stored fields, blanks the password
      /// and stamps users_deleted with the current time moved back by worker.DeltaTimeZone hours,
      /// formatted by worker.GetDateTime. If the user cannot be loaded, reading delUser throws and
      /// the catch returns -1.
      /// </summary>
      public static int Delete(FMWork worker, ulong users_id)
      {
        try
        {
          if (users_id != 0)
          {
            fmUsersClass delUser = Load(worker, users_id);
            List<string> fields = new List<string>() { "users_groups_id", "users_name", "users_pass", "users_descr", "users_settings", "users_ban", "users_deleted", "users_multilogin", "users_email",
              "allowed_ip", "denied_ip" };
            List<string> values = new List<string>() { delUser.idUsersGroup.ToString(), delUser.name, "", delUser.description, delUser.settings, delUser.ban.ToString(), worker.GetDateTime(DateTime.Now.AddHours(-worker.DeltaTimeZone)), delUser.multilogin.ToString(), delUser.email,
              string.Join(",", delUser.allowedIPs), string.Join(",", delUser.deniedIPs) };
            return worker.UpdateWhere(nameTable, fields, values, id + users_id, "");
          }
          getErrorInstanceId(worker, new fmUsersClass());
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmUsersClass Delete", e);
          return -1;
        }
      }
      /// <summary>
      /// Soft-deletes from the in-memory fields, which are not reloaded first. users_groups_id is
      /// replaced by the group id found through the group-name condition in the query below.
      /// users_descr receives the company id of the user's current group, and the password is
      /// blanked. With time_zone 3 and a local time of 15:00, 12:00 is stored and also copied into
      /// DateDeleted.
      /// </summary>
      public int Delete(FMWork worker, double time_zone)
      {
        try
        {
          if (uid != 0)
          {
            List<string> fields = new List<string>() { "users_groups_id", "users_name", "users_pass", "users_descr", "users_settings", "users_ban", "users_deleted", "users_multilogin", "users_email",
              "allowed_ip", "denied_ip" };
            DateTime dt = DateTime.Now.AddHours(-time_zone);
            List<string> values = new List<string>() {
              worker.SelectField(fmGroupsUsersClass.nameTable, fmGroupsUsersClass.id.Remove(fmGroupsUsersClass.id.Length - 1),
              "users_groups_name=deleted_users", ""),
              name, "", worker.SelectField(fmGroupsUsersClass.nameTable, "users_company_id", fmGroupsUsersClass.id + idUsersGroup, ""),
              Settings, ban.ToString(), worker.GetDateTime(dt), multilogin.ToString(), email,
              string.Join(",", allowedIPs), string.Join(",", deniedIPs) };
            DateDeleted = dt;
            return worker.UpdateWhere(nameTable, fields, values, id + uid, "");
          }
          getErrorInstanceId(worker, this);
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmUsersClass Delete", e);
          return -1;
        }
      }
      /// <summary>
      /// Writes every base column, including users_pass, from the given object.
      /// </summary>
      public static int Update(FMWork worker, fmUsersClass user)
      {
        try
        {
          if (user.uid != 0)
          {
            List<string> values = new List<string>() { user.idUsersGroup.ToString(), user.name, user.pass, user.description, user.settings, user.ban.ToString(), user.multilogin.ToString(), user.email,
              string.Join(",", user.allowedIPs), string.Join(",", user.deniedIPs) };
            return worker.UpdateWhere(nameTable, fields, values, id + user.uid, "");
          }
          getErrorInstanceId(worker, new fmUsersClass());
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmUsersClass Update", e);
          return -1;
        }
      }
      /// <summary>
      /// savePass false leaves users_pass out of both lists, so the stored password stays as it is
      /// while every other base column is overwritten.
      /// </summary>
      public int Update(FMWork worker, bool savePass)
      {
        try
        {
          if (uid != 0)
          {
            if (savePass)
            {
              List<string> values = new List<string>() { idUsersGroup.ToString(), name, pass, description, settings, ban.ToString(), multilogin.ToString(), email,
                string.Join(",", allowedIPs), string.Join(",", deniedIPs) };
              return worker.UpdateWhere(nameTable, fields, values, id + uid, "");
            }
            else
            {
              List<string> fields_ = new List<string>() { "users_groups_id", "users_name", "users_descr", "users_settings", "users_ban", "users_multilogin", "users_email",
                "allowed_ip", "denied_ip" };
              List<string> values_ = new List<string>() { idUsersGroup.ToString(), name, description, settings, ban.ToString(), multilogin.ToString(), email,
                string.Join(",", allowedIPs), string.Join(",", deniedIPs) };
              return worker.UpdateWhere(nameTable, fields_, values_, id + uid, "");
            }
          }
          getErrorInstanceId(worker, this);
          return -1;
        }
        catch (Exception e)
        {
          worker.AddError("fmUsersClass Update", e);
          return -1;
        }
      }

      /// <summary>
      /// Same "&lt;key&gt; &lt;direction&gt;" spec, with keys uid, name, description, ban,
      /// multilogin and email.
      /// </summary>
      public int CompareTo(fmUsersClass user, string value)
      {
        fmUsersClass first = null;
        fmUsersClass second = null;

        if (value.Split(' ')[1].ToLower() == "ascending")
        {
          first = this;
          second = user;
        }
        else
        {
          first = user;
          second = this;
        }

        if (value.Split(' ')[0].ToLower() == "uid")
          return first.Uid.CompareTo(second.Uid);
        else if (value.Split(' ')[0].ToLower() == "name")
          return first.Name.CompareTo(second.Name);
        else if (value.Split(' ')[0].ToLower() == "description")
          return first.Description.CompareTo(second.Description);
        else if (value.Split(' ')[0].ToLower() == "ban")
          return first.Ban.CompareTo(second.Ban);
        else if (value.Split(' ')[0].ToLower() == "multilogin")
          return first.MultiLogin.CompareTo(second.MultiLogin);
        else if (value.Split(' ')[0].ToLower() == "email")
          return first.Email.CompareTo(second.Email);
        else
          throw new ArgumentException("Key is not found");
      }
      /// <summary>
      /// Sorts by the name of each user's group, looked up in the supplied list by IdUsersGroup.
      /// </summary>
      public int CompareTo(List<fmGroupsUsersClass> groups, fmUsersClass user, string value)
      {
        fmUsersClass first = null;
        fmUsersClass second = null;

        if (value.Split(' ')[1].ToLower() == "ascending")
        {
          first = this;
          second = user;
        }
        else
        {
          first = user;
          second = this;
        }

        if (value.Split(' ')[0].ToLower() == "group")
          return getGroup(groups, first.IdUsersGroup).Name.CompareTo(getGroup(groups, second.IdUsersGroup).Name);
        else
          throw new ArgumentException("Key is not found");
      }

      /// <summary>
      /// Returns the first group with a matching Uid, or null when there is none or the list is
      /// null.
      /// </summary>
      private fmGroupsUsersClass getGroup(List<fmGroupsUsersClass> groups, ulong group_id)
      {
        try
        {
          for (int i = 0; i < groups.Count; ++i) if (groups[i].Uid == group_id) return groups[i];
          return null;
        }
        catch { return null; }
      }

      /// <summary>
      /// The dictionary is indexed by each user's own uid, not by a company id, so it must map user
      /// ids to their companies. A missing key throws KeyNotFoundException.
      /// </summary>
      public int CompareTo(FMWork worker, Dictionary<ulong, fmCompanyClass> dict, fmUsersClass user, string value)
      {
        fmUsersClass first = null;
        fmUsersClass second = null;

        if (value.Split(' ')[1].ToLower() == "ascending")
        {
          first = this;
          second = user;
        }
        else
        {
          first = user;
          second = this;
        }

        if (value.Split(' ')[0].ToLower() == "company")
          return dict[first.uid].Name.CompareTo(dict[second.uid].Name);
        else
          throw new ArgumentException("Key is not found");
      }

      private fmCompanyClass getCompany(List<fmCompanyClass> company, ulong company_id)
      {
        try
        {
          for (int i = 0; i < company.Count; ++i) if (company[i].Uid == company_id) return company[i];
          return null;
        }
        catch { return null; }
      }

      public bool CheckIP(string ip)
      {
        if (allowedIPs.Count > 0 && !allowedIPs.Contains(ip.Trim())) return false;
        else if (deniedIPs.Count > 0 && deniedIPs.Contains(ip.Trim())) return false;
        return true;
      }
    }
    /// <summary>
    /// One link row in f_users_groups_vis between a users group and an object group. It has no uid
    /// of its own: Delete matches both ids, and DeleteById clears every link of one users group.
    /// </summary>
    [Serializable]
    public class fmGroupsUsersVisibleClass
    {
      private static string nameTable = "f_users_groups_vis";
      private static List<string> fields = new List<string>() { "users_groups_id", "groups_id" };

      private ulong idUsersGroup;
      private ulong idGroup;

      public ulong IdUsersGroup { get { return idUsersGroup; } set { idUsersGroup = value; } }
      public ulong IdGroup { get { return idGroup; } set { idGroup = value; } }

      public fmGroupsUsersVisibleClass()
      {
      }
      public fmGroupsUsersVisibleClass(ulong _idUsersGroup, ulong _idGroup)
      {
        idUsersGroup = _idUsersGroup;
        idGroup = _idGroup;
      }

      /// <summary>
      /// Reads the two ids by column name and returns null, after logging, on failure.
      /// </summary>
      public static fmGroupsUsersVisibleClass Parse(FMWork worker, DataRow row)
      {
        try
        {
          fmGroupsUsersVisibleClass newFmGroupsUsersVisibleClass = new fmGroupsUsersVisibleClass();
          newFmGroupsUsersVisibleClass.idGroup = Convert.ToUInt64(row["groups_id"]);
          newFmGroupsUsersVisibleClass.idUsersGroup = Convert.ToUInt64(row["users_groups_id"]);
          return newFmGroupsUsersVisibleClass;
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersVisibleClass Parse", e);
          return null;
        }
      }
      public int Save(FMWork worker)
      {
        try
        {
          List<string> values = new List<string>() { idUsersGroup.ToString(), idGroup.ToString() };
          return worker.Insert(nameTable, fields, values, "");
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersVisibleClass Save", e);
          return -1;
        }
      }
      public int Delete(FMWork worker)
      {
        try
        {
          return worker.Delete(nameTable, "users_groups_id=" + idUsersGroup + " and groups_id=" + idGroup, "");
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersVisibleClass Delete", e);
          return -1;
        }
      }
      /// <summary>
      /// Returns the object-group ids linked to a users group as numbers. No matches give an empty
      /// list, and an exception gives null.
      /// </summary>
      public static List<ulong> GetListGroupsObj(FMWork worker, ulong users_groups_id)
      {
        try
        {
          List<string> list = worker.SelectList(nameTable, "groups_id", "users_groups_id=" + users_groups_id, false, "");
          List<ulong> ret = new List<ulong>();
          if (list != null)
          {
            for (int i = 0; i < list.Count; ++i) ret.Add(Convert.ToUInt64(list[i]));
          }
          return ret;
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersVisibleClass GetListGroupsObj", e);
          return null;
        }
      }
      public static int DeleteById(FMWork worker, ulong users_group_id)
      {
        try
        {
          return worker.Delete(nameTable, "users_groups_id=" + users_group_id, "");
        }
        catch (Exception e)
        {
          worker.AddError("fmGroupsUsersVisibleClass DeleteById", e);
          return -1;
        }
      }
    }
    /// <summary>
    /// One link row in f_users_actions granting a base action to a permission. Save can join a
    /// caller's transaction through transId. DeleteById clears all rows of a permission, and
    /// DeleteByBaseId clears all rows of a base action.
    /// </summary>
    [Serializable]
    public class fmActionsClass
    {
      private static string nameTable = "f_users_actions";
      private static List<string> fields = new List<string>() { "users_permissions_id", "users_actions_base_id" };

      private ulong idPermission;
      private ulong idActionBase;

      public ulong IdPermission { get { return idPermission; } set { idPermission = value; } }
      public ulong IdActionBase { get { return idActionBase; } set { idActionBase = value; } }

      public fmActionsClass()
      {
      }
      public fmActionsClass(ulong _idPermission, ulong _idActionBase)
      {
        idPermission = _idPermission;
        idActionBase = _idActionBase;
      }

      public static fmActionsClass Parse(FMWork worker, DataRow row)
      {
        try
        {
          fmActionsClass actions = new fmActionsClass();
          actions.idPermission = Convert.ToUInt64(row["users_permissions_id"]);
          actions.idActionBase = Convert.ToUInt64(row["users_actions_base_id"]);
          return actions;
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsClass Parse", e);
          return null;
        }
      }
      public int Save(FMWork worker, string transId = "")
      {
        try
        {
          List<string> values = new List<string>() { idPermission.ToString(), idActionBase.ToString() };
          return worker.Insert(nameTable, fields, values, transId);
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsClass Save", e);
          return -1;
        }
      }
      public int Delete(FMWork worker)
      {
        try
        {
          // Both ids are needed to identify a single link, since the row has no key of its own.
          return worker.Delete(nameTable, "users_permissions_id=" + idPermission + " and users_actions_base_id=" + idActionBase, "");
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsClass Delete", e);
          return -1;
        }
      }
      public static int DeleteById(FMWork worker, ulong permission_id)
      {
        try
        {
          return worker.Delete(nameTable, "users_permissions_id=" + permission_id, "");
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsClass DeleteById", e);
          return -1;
        }
      }
      public static int DeleteByBaseId(FMWork worker, ulong actions_base_id)
      {
        try
        {
          return worker.Delete(nameTable, "users_actions_base_id=" + actions_base_id, "");
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsClass DeleteByBaseId", e);
          return -1;
        }
      }
    }
    /// <summary>
    /// In-memory record of a logged-in user: module, client address, start time and the HTTP
    /// session. Nothing here stores it in the database.
    /// </summary>
    [Serializable]
    public class fmActiveUser
    {
      private string moduleBM;
      private string clientIP;
      private fmUsersClass user;
      private DateTime timeStart;
      private System.Web.SessionState.HttpSessionState session;

      //магические строки для видов BM
      public string ModuleBM { get { return moduleBM; } set { moduleBM = value; } }
      public string ClientIP { get { return clientIP; } set { clientIP = value; } }
      public FMUsers.fmUsersClass User { get { return user; } set { user = value; } }
      public DateTime TimeStart { get { return timeStart; } set { timeStart = value; } }
      public System.Web.SessionState.HttpSessionState Session { get { return session; } set { session = value; } }

      /// <summary>
      /// Unlike the other comparers, direct must be exactly "Ascending", matched case-sensitively,
      /// to keep this-before-user order; any other value reverses it. key is matched
      /// case-insensitively against modulebm, clientip, timestart and name. name compares
      /// User.Name, so both records need a User.
      /// </summary>
      public int CompareTo(UsersManager um, fmActiveUser user, string key, string direct)
      {
        fmActiveUser first = null;
        fmActiveUser second = null;

        if (direct == "Ascending")
        {
          first = this;
          second = user;
        }
        else
        {
          first = user;
          second = this;
        }

        if (key.ToLower() == "modulebm")
          return first.ModuleBM.CompareTo(second.ModuleBM);
        else if (key.ToLower() == "clientip")
          return first.ClientIP.CompareTo(second.ClientIP);
        else if (key.ToLower() == "timestart")
          return first.TimeStart.CompareTo(second.TimeStart);
        else if (key.ToLower() == "name")
          return first.User.Name.CompareTo(second.User.Name);
        else
          throw new ArgumentException("Key is not found");
      }

      public fmActiveUser()
      {
      }
    }
    [Serializable]
    public class fmActionsType
    {
      private ulong uid;
      private string name;

      public ulong Uid { get { return uid; } set { uid = value; } }
      public string Name { get { return name; } set { name = value; } }

      public fmActionsType()
      {
      }

      /// <summary>
      /// Reads the id and name by column name and returns null, after logging, on failure.
      /// </summary>
      public static fmActionsType Parse(FMWork worker, DataRow row)
      {
        try
        {
          fmActionsType newFmActionsTypeClass = new fmActionsType();
          newFmActionsTypeClass.Uid = Convert.ToUInt64(row["users_actions_type_id"]);
          newFmActionsTypeClass.Name = row["users_actions_type_name"].ToString();
          return newFmActionsTypeClass;
        }
        catch (Exception e)
        {
          worker.AddError("fmActionsType Parse", e);
          return null;
        }
      }
    }
    /// <summary>
    /// Pairs the permission and the company that apply to one user or users group, as loaded by the
    /// two static methods below.
    /// </summary>
    [Serializable]
    public class fmPermissAndCompany
    {
      private fmPermissionsClass permiss;
      private fmCompanyClass company;

      public fmPermissionsClass Permiss
      {
        get { return permiss; }
        set { permiss = value; }
      }
      public fmCompanyClass Company
      {
        get { return company; }
        set { company = value; }
      }

      #region Load Permission and Company By UserId
      /// <summary>
      /// A single query joins user, group, permission and company and returns the company and
      /// permission columns in one row. Both Parse calls read that same row, which works because
      /// each reads only its own prefixed column names. No row gives null. Either half can still be
      /// null if its Parse fails, and the company Parse issues its own extra account query.
      /// </summary>
      public static fmPermissAndCompany LoadByUserId(FMWork worker, ulong user_id)
      {
        try
        {
          fmPermissAndCompany permAndComp = new fmPermissAndCompany();
          DataRow row = worker.SelectRow(
            new List<string>() { "f_users", "f_users_groups", "f_users_permissions", "f_users_company" }, 
            new List<string>() { "f_users_company.*", "f_users_permissions.*" },
            "f_users_company.users_company_id=f_users_groups.users_company_id and f_users.users_groups_id = f_users_groups.users_groups_id AND f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id and f_users.users_id=" + user_id, "");
          if (row == null) return null;
          permAndComp.permiss = fmPermissionsClass.Parse(worker, row);
          permAndComp.company = fmCompanyClass.Parse(worker, row);
          return permAndComp;
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissAndCompany LoadByUserId in FMUsers.cs", e);
          return null;
        }
      }
      #endregion Load Permission and Company By UserId

      #region Load Permission and Company By UsersGroupId
      /// <summary>
      /// Reads the group row, then the permission row and the company row separately. A missing
      /// group row returns an empty pair, with both halves null, instead of null. A missing
      /// permission or company row leaves just that half null. Only an exception returns null.
      /// </summary>
      public static fmPermissAndCompany LoadByGroupsUserId(FMWork worker, ulong user_group_id)
      {
        try
        {
          fmPermissAndCompany permAndComp = new fmPermissAndCompany();
          DataRow rowUsersGroups = worker.SelectRow(fmGroupsUsersClass.nameTable, fmGroupsUsersClass.id + user_group_id, "");
          if (rowUsersGroups != null)
          {
            // Both ids are read before either lookup, so a group row with a bad value in either
            // column fails the whole call through the catch.
            ulong usersPermissionsId = Convert.ToUInt64(rowUsersGroups["users_permissions_id"]);
            ulong usersCompanyId = Convert.ToUInt64(rowUsersGroups["users_company_id"]);
            DataRow rowUsersPermissions = worker.SelectRow("f_users_permissions", "users_permissions_id=" + usersPermissionsId, "");
            if (rowUsersPermissions != null)
              permAndComp.permiss = fmPermissionsClass.Parse(worker, rowUsersPermissions);
            DataRow rowUsersCompany = worker.SelectRow("f_users_company", "users_company_id=" + usersCompanyId, "");
            if (rowUsersCompany != null) permAndComp.company = fmCompanyClass.Parse(worker, rowUsersCompany);
          }
          return permAndComp;
        }
        catch (Exception e)
        {
          worker.AddError("fmPermissAndCompany LoadByUserId in FMUsers.cs", e);
          return null;
        }
      }
      #endregion #Load Permission and Company By UsersGroupId
    }
  }
}
