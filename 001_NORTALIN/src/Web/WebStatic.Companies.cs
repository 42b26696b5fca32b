/*
 * Serves the web layer's account and company administration: it lists the accounts and companies a
 * user may see, and creates, edits and deletes companies, accounts and permissions. Every method
 * takes an FMWork worker that gives database access, activity logging through Add and error
 * capture through AddError. Failures are reported by returning null or a status string rather than
 * by throwing. Visibility follows the permission type loaded for the user. For custom and dealer
 * users it is worked out by taking the groups their user group can see, finding the root of each,
 * and matching those roots against each company's group column. Changing methods log the request,
 * check admin access through the user's user group, check for duplicates, and only then save, log
 * the outcome and write a user action log entry with a numeric action code.
 */
using System.Net.Mail;
using NORTALIN.Base;
using NORTALIN.Billing;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Runtime.InteropServices;
using System.Resources;
using System.Xml.Serialization;
using OfficeOpenXml.Style;
using OfficeOpenXml.Table.PivotTable;

namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        #region Accounts

        /// <summary>
        /// Returns the accounts the user may see, chosen by the permission type loaded for that
        /// user. Server admins get every account, company admins get their own company's accounts,
        /// custom and dealer users get the accounts of companies reached through their user group,
        /// and any other type gets an empty list. lightLoad is passed on only in the company-based
        /// branches; the server admin branch always passes false. On an exception the error is
        /// recorded and null is returned, so callers must tell null (failure) apart from empty
        /// (nothing visible).
        /// </summary>
        public static List<fmAccount> getAccountsList(FMWork worker, ulong user_id, bool lightLoad = false)
        {
            DateTime tt = DateTime.Now;
            try
            {
                List<fmAccount> list = new List<fmAccount>();
                // Permission and company are loaded together. A null result here would make the
                // dereference below throw, and the catch would then return null.
                FMUsers.fmPermissAndCompany comp = FMUsers.fmPermissAndCompany.LoadByUserId(worker, user_id);
                if (comp.Permiss.Type == fmPermisType.Admin_Server)
                {
                    return fmAccount.getAllAccounts(worker, false);
                }
                else if (comp.Permiss.Type == fmPermisType.Admin_Company)
                {
                    List<fmAccount> accountsList = fmAccount.getAccountsByCompanies(worker, new List<ulong> { comp.Company.Uid }, "", lightLoad);
                    foreach (fmAccount account in accountsList)
                    {
                        // Accounts linked to more than one company are skipped, so a company admin
                        // sees only accounts that belong to their company alone. For example, an
                        // account whose compUids holds 2 ids is left out even though
                        // getAccountsByCompanies returned it.
                        if (account.compUids.Count > 1) continue;
                        list.Add(account);
                    }
                    return list;
                }
                else if (comp.Permiss.Type == fmPermisType.Custom || comp.Permiss.Type == fmPermisType.Dealer)
                {
                    // The user's user group id is resolved first and then mapped to company ids
                    // through root groups. getCompanyIDsByCustom returns null on its own error,
                    // and that value is passed on unchanged.
                    List<ulong> companyIDs = getCompanyIDsByCustom(worker, getUserGroupIdByUserId(worker, user_id, ""));
                    return fmAccount.getAccountsByCompanies(worker, companyIDs, "", lightLoad);
                }
                // Reached for every other permission type; the list is still empty at this point.
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getAccountsList({0})", user_id), ex);
                return null;
            }
        }

        #endregion Accounts

        #region Companys

        /// <summary>
        /// Builds the sorted list of company objects visible to a user group. It walks each of the
        /// group's unchanged groups up to its topmost ancestor and loads the company for each
        /// distinct ancestor. Unlike getCompanyIDsByCustom, which matches company rows by root id,
        /// this works on Fgroup objects and asks getCompanyByGroupId for each root. Any exception
        /// is logged and turned into a null result.
        /// </summary>
        public static List<FMUsers.fmCompanyClass> getCompanyGroupsByCustom(FMWork worker, ulong user_group_id)
        {
            try
            {
                List<FMUsers.fmCompanyClass> companies = new List<FMUsers.fmCompanyClass>();
                List<Fgroup> lstGroupParents = new List<Fgroup>();
                // Возьмем все группы
                List<Fgroup> allGroups = getGroupsAll(worker);

                // Возьмем не измененные  группы пользователя
                List<Fgroup> gruops2 = getGroupsNoChanged(worker, user_group_id);

                //Будем получать группы с компаниями путем поиска родителя
                for (int i = 0; i < gruops2.Count; i++)
                {
                    // Finds the root by following parent_id through allGroups. If a group's chain
                    // leaves allGroups, the result is null; that group is skipped with a debug
                    // note and the rest of the list is still built.
                    Fgroup parentGroup = getCompanyByGroupObject(gruops2[i], allGroups);
                    if (parentGroup == null) { worker.AddDebug("null parent group!", gruops2[i].group_id.ToString()); continue; }
                    // Есть такая группа уже в списке?
                    bool bFoundGroup = false;
                    // This linear scan removes duplicate roots by group_id. For example, groups 12
                    // and 15 that both sit under root 3 add root 3 only once.
                    for (int j = 0; j < lstGroupParents.Count; j++) if (lstGroupParents[j].group_id == parentGroup.group_id)
                        {
                            bFoundGroup = true;
                            break;
                        }
                    if (!bFoundGroup) lstGroupParents.Add(parentGroup);
                }
                //Выбираем компании
                for (int i = 0; i < lstGroupParents.Count; i++) companies.Add(getCompanyByGroupId(worker, lstGroupParents[i].group_id));

                // Sorting by Name is skipped for zero or one company, because the order cannot
                // change.
                if (companies.Count > 1)
                {
                    companies = companies.OrderBy(x => x.Name).ToList();
                }
                return companies;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompanyGroupsByCustom({0})", user_group_id), ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the ids of companies whose users_company_group is the root of any group visible
        /// to the given user group. It reads the visible group ids from f_users_groups_vis and maps
        /// each to its root with getGroupRoot over a hashtable of all groups. It then scans every
        /// row of f_users_company and keeps the rows whose group is one of those roots. A user
        /// group with no visible groups gives an empty list; any exception is logged and gives
        /// null.
        /// </summary>
        public static List<ulong> getCompanyIDsByCustom(FMWork worker, ulong user_group_id)
        {
            try
            {
                List<ulong> companies = new List<ulong>();
                Hashtable allGroups = getGroupsAllHash(worker);
                // groups_id values come back as strings and are converted to ulong below. A value
                // that cannot be converted throws, and the whole call then returns null.
                List<string> strGroups = worker.SelectList("f_users_groups_vis", "groups_id", "users_groups_id=" + user_group_id, false, "");
                List<ulong> allRootGroups = new List<ulong>();
                for (int i = 0; i < strGroups.Count; i++)
                {
                    Fgroup group = getGroupRoot(worker, allGroups, Convert.ToUInt64(strGroups[i]));
                    // Groups whose root cannot be resolved are ignored.
                    if (group == null) continue;
                    // The Contains check keeps the root list free of duplicates.
                    if (!allRootGroups.Contains(group.group_id)) allRootGroups.Add(group.group_id);
                }
                // Loads only the two columns needed, for every company. Filtering happens in
                // memory, so the cost grows with the total number of companies, not with how much
                // the user can see.
                DataTable dtCompany = worker.SelectTable("f_users_company", new List<string>() { "users_company_group", "users_company_id" }, false, "");
                for (int i = 0; i < dtCompany.Rows.Count; i++)
                {
                    // A company is kept when its group column equals a root id. Two companies that
                    // share one root group are both returned.
                    if (allRootGroups.Contains(Convert.ToUInt64(dtCompany.Rows[i]["users_company_group"])))
                    {
                        companies.Add(Convert.ToUInt64(dtCompany.Rows[i]["users_company_id"]));

                    }
                }
                return companies;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompanyIDsByCustom({0})", user_group_id), ex);
                return null;
            }
        }
        /// <summary>
        /// Climbs parent_id links through list recursively until it reaches a group whose parent_id
        /// is 0, and returns that group as the top one. It returns null when a parent id is not
        /// found in list. For example, with group 7 whose parent is 3 and group 3 whose parent is
        /// 0, passing 7 finds 3, recurses, and returns group 3.
        /// </summary>
        private static Fgroup getCompanyByGroupObject(Fgroup group, List<Fgroup> list)
        {
            try
            {
                if (group.parent_id == 0) return group;
                for (int i = 0; i < list.Count; i++) if (group.parent_id == list[i].group_id) return getCompanyByGroupObject(list[i], list);
                return null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Searches an already loaded list for the user group whose Uid matches, without using the
        /// database. It returns the first match, or null when nothing matches.
        /// </summary>
        private static FMUsers.fmGroupsUsersClass getUserGroupByUserGroupId(FMWork worker, List<FMUsers.fmGroupsUsersClass> allGroups, ulong user_group_id)
        {
            try
            {
                for (int i = 0; i < allGroups.Count; i++) if (allGroups[i].Uid == user_group_id) return allGroups[i];
                return null;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getGroupByGroupId({0}) in WebStatic.cs", new object[] { user_group_id }), ex);
                return null;
            }
        }
        /// <summary>
        /// Loads every row of f_users_company and parses each into a company object. A null table
        /// gives an empty list, while an exception gives null after logging.
        /// </summary>
        public static List<FMUsers.fmCompanyClass> getCompanyAll(FMWork worker)
        {
            try
            {
                List<FMUsers.fmCompanyClass> list = new List<FMUsers.fmCompanyClass>();
                DataTable dt = worker.SelectTable("f_users_company", "users_company_name", true, false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++) list.Add(FMUsers.fmCompanyClass.Parse(worker, dt.Rows[i]));
                }
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompanyAll({0}) in WebStatic.cs", new object[] { "" }), ex);
                return null;
            }
        }
        /// <summary>
        /// Returns every users_company_id as a ulong. A null result from SelectList gives an empty
        /// list. An id that cannot be converted throws, is logged, and makes the result null.
        /// </summary>
        public static List<ulong> getCompanyIdAll(FMWork worker)
        {
            try
            {
                List<ulong> list = new List<ulong>();
                List<string> ii = worker.SelectList("f_users_company", "users_company_id", false, "");
                if (ii != null)
                {
                    for (int i = 0; i < ii.Count; i++) list.Add(Convert.ToUInt64(ii[i]));
                }
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getCompanyIdAll({0}) in WebStatic.cs", new object[] { "" }), ex);
                return null;
            }
        }


        /// <summary>
        /// Creates a company and then a group named after it. It returns PermissionsNotEnough,
        /// ErrorCompanyExists, ErrorCompanyNotCreate, or "Ok - id:" followed by the new id. A
        /// user_id of 0 skips the canCreateCompany check. The name must not match any existing
        /// company; the create and edit methods return untranslated keys, and translation is used
        /// only for the English log text.
        /// </summary>
        public static string CreateCompany(FMWork worker, FMUsers.fmCompanyClass company, ulong user_id)
        {
            try
            {
                // Each branch below logs with the same action title, so the activity log holds a
                // matching request and outcome pair.
                worker.Add("Creating a company", "Request to create", "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj+", logo: "+company.Logo);
                // This if has no braces: the permission check runs only when user_id is not zero.
                if (user_id != 0)
                    if (!canCreateCompany(worker, getUserGroupIdByUserId(worker, user_id, "")))
                    {
                        worker.Add("Creating a company", WebStatic.lang.translate("PermissionsNotEnough", "en-us"), "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                        return "PermissionsNotEnough";
                    }
                // Any existing row with the same name gives a non-empty id, which rejects the
                // creation.
                string id = worker.SelectField("f_users_company", "users_company_id", "users_company_name=" + company.Name, "");
                if (!string.IsNullOrEmpty(id))
                {
                    worker.Add("Creating a company", WebStatic.lang.translate("ErrorCompanyExists", "en-us"), "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return "ErrorCompanyExists";
                }
                // Save returns the new id, with 0 meaning failure. The id is written back to
                // company.Uid so the group creation and the reply can use it.
                company.Uid = company.Save(worker, user_id);
                if (company.Uid != 0)
                {
                    worker.Add("Creating a company", "Company created", "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    // Action code 1 marks company creation in the user action log; editing uses 2
                    // and deleting uses 3.
                    BaseManager.UserActionLog(worker, user_id, 1, "", "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo, "");
                    // The group is created only after the company row exists, using the company
                    // name and IdGroup. Its return value is not checked, so the reply is Ok
                    // whatever it returns.
                    CreateGroup(worker, user_id, company.Name, company.IdGroup, "");
                    return "Ok - id:" + company.Uid;
                }
                else
                {
                    // worker.Error is added to the log so the reason from Save is kept next to the
                    // key.
                    worker.Add("Creating a company", WebStatic.lang.translate("ErrorCompanyNotCreate", "en-us") + ". " + worker.Error, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return "ErrorCompanyNotCreate";
                }
            }
            catch (Exception ex)
            {
                worker.Add("Creating a company", "Error!", ex.Message);
                // On an exception both the activity log and the error log are written. The caller
                // gets the same key as for a failed save.
                worker.AddError(string.Format("CreateCompany({0})", company.ToString()), ex);
                return "ErrorCompanyNotCreate";
            }
        }
        /// <summary>
        /// Creates a billing account. It first requires admin access for the user's user group,
        /// then checks that no f_accounts row has the same number. Success is judged by account.Uid
        /// being non-zero after createAccount. Possible replies are PermissionsNotEnough,
        /// ErrorAccountExists, ErrorAccountNotCreate, or "Ok - id:" with the uid.
        /// </summary>
        public static string CreateAccount(FMWork worker, fmAccount account, ulong user_id)
        {
            try
            {
                worker.Add("Creating a account", "Request to create", "Number: " + account.account_number + ", description: " + account.Description);
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, user_id, "")))
                {
                    worker.Add("Creating a account", WebStatic.lang.translate("PermissionsNotEnough", "en-us"), "Number: " + account.account_number + ", description: " + account.Description);
                    return "PermissionsNotEnough";
                }
                // Uniqueness is checked by account number only; any row found rejects the
                // creation.
                string id = worker.SelectField("f_accounts", "uid", "number=" + account.account_number, "");
                if (!string.IsNullOrEmpty(id))
                {
                    worker.Add("Creating a account", WebStatic.lang.translate("ErrorAccountExists", "en-us"), "Number: " + account.account_number + ", description: " + account.Description);
                    return "ErrorAccountExists";
                }
                account.createAccount(worker);
                if (account.Uid != 0)
                {
                    worker.Add("Creating a account", "Account created", "Number: " + account.account_number + ", description: " + account.Description);
                    // Action code 38 records account creation; code 39 is used when an account is
                    // edited.
                    BaseManager.UserActionLog(worker, user_id, 38, "", "uid: " + account.Uid + ", number: " + account.account_number + ", description: " + account.Description, "");
                    return "Ok - id:" + account.Uid;
                }
                else
                {
                    worker.Add("Creating a account", WebStatic.lang.translate("ErrorAccountNotCreate", "en-us") + ". " + worker.Error, "Number: " + account.account_number + ", description: " + account.Description);
                    return "ErrorAccountNotCreate";
                }
            }
            catch (Exception ex)
            {
                worker.Add("Creating a account", "Error!", ex.Message);
                worker.AddError(string.Format("CreateAccount({0})", account.ToString()), ex);
                return "ErrorAccountNotCreate";
            }
        }


        /// <summary>
        /// Updates a company after four checks, in this order: the user is an admin, the company is
        /// visible to the user's group, no other company has the same name, and the company's
        /// current object count does not exceed the new MaxObj. It returns the same kind of status
        /// keys as CreateCompany, with ErrorCompanyNotUpdate and ErrorObjectMaxExists added.
        /// </summary>
        public static string ChangeCompany(FMWork worker, FMUsers.fmCompanyClass company, ulong user_id)
        {
            try
            {
                worker.Add("Editing a company", "Request to edit", "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, user_id, "")))
                {
                    worker.Add("Editing a company", WebStatic.lang.translate("PermissionsNotEnough", "en-us"), "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return "PermissionsNotEnough";
                }

                // Admin rights alone are not enough: the target company must also be visible to
                // the user's group. This rejection is not written to the activity log.
                if(!IsVisibleCompany(worker, getUserGroupIdByUserId(worker, user_id, ""), company.Uid)){
                    return "PermissionsNotEnough";
                }
                // Excluding the company's own uid lets it keep its current name while still
                // catching a clash with another company.
                string id = worker.SelectField("f_users_company", "users_company_id", "users_company_name=" + company.Name + " AND users_company_id<>" + company.Uid, "");
                if (!string.IsNullOrEmpty(id))
                {
                    worker.Add("Editing a company", WebStatic.lang.translate("ErrorCompanyExists", "en-us"), "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return "ErrorCompanyExists";
                }
                // Counts the objects in the company's group. Lowering MaxObj below that count is
                // refused; for example, 12 objects with a MaxObj of 10 gives ErrorObjectMaxExists.
                ulong cnt = WebStatic.getCountObjByGroupId(worker, WebStatic.getGroupIdCompany(worker, company.Uid));
                // When the company has no objects, the limit check is skipped entirely.
                if (cnt != 0)
                {
                    if (cnt > (ulong)company.MaxObj)
                    {
                        worker.Add("Editing a company", WebStatic.lang.translate("ErrorObjectMaxExists", "en-us"), "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                        return "ErrorObjectMaxExists";
                    }
                }
                // Update returns a count, and any value of 0 or more counts as success. An update
                // that matched no rows still reports Ok.
                int count = company.Update(worker, user_id);
                if (count > -1)
                {
                    worker.Add("Editing a company", "Company updated", "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    BaseManager.UserActionLog(worker, user_id, 2, "", "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo, "");
                    return "Ok - id:" + company.Uid;
                }
                else
                {
                    worker.Add("Editing a company", WebStatic.lang.translate("ErrorCompanyNotUpdate", "en-us") + ". " + worker.Error, "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return "ErrorCompanyNotUpdate";
                }
            }
            catch (Exception ex)
            {
                worker.Add("Editing a company", "Error!", ex.Message);
                worker.AddError(string.Format("ChangeCompany({0})", company.ToString()), ex);
                return "ErrorCompanyNotUpdate";
            }
        }
        /// <summary>
        /// Edits an account after the admin check and a check that no other account (by uid)
        /// already uses the number. The log records worker.Error, not the string that updateAccount
        /// returned.
        /// </summary>
        public static string ChangeAccount(FMWork worker, fmAccount account, ulong user_id)
        {
            try
            {
                worker.Add("Editing account", "Request to edit", "uid: " + account.Uid + ", Number: " + account.account_number + ", description: " + account.Description);
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, user_id, "")))
                {
                    worker.Add("Editing account", WebStatic.lang.translate("PermissionsNotEnough", "en-us"), "uid: " + account.Uid + ", Number: " + account.account_number + ", description: " + account.Description);
                    return "PermissionsNotEnough";
                }
                // Excluding the account's own uid lets it keep its current number.
                string id = worker.SelectField("f_accounts", "number", "number=" + account.account_number + " AND uid<>" + account.Uid, "");
                if (!string.IsNullOrEmpty(id))
                {
                    worker.Add("Editing account", WebStatic.lang.translate("ErrorAccountExists", "en-us"), "uid: " + account.Uid + ", Number: " + account.account_number + ", description: " + account.Description);
                    return "ErrorAccountExists";
                }
                // updateAccount returns null on success; any non-null string leads to the failure
                // branch.
                string count = account.updateAccount(worker, user_id);
                if (count == null)
                {
                    worker.Add("Editing account", "Account updated", "uid: " + account.Uid + ", Number: " + account.account_number + ", description: " + account.Description);
                    // The log details here come from account.ToString(), unlike the separate
                    // fields used in the other entries.
                    BaseManager.UserActionLog(worker, user_id, 39, "", "id: " + account.Uid + ", " + account.ToString(), "");
                    return "Ok - id:" + account.Uid;
                }
                else
                {
                    worker.Add("Editing account", WebStatic.lang.translate("ErrorAccountNotUpdate", "en-us") + ". " + worker.Error, "uid: " + account.Uid + ", Number: " + account.account_number + ", description: " + account.Description);
                    return "ErrorAccountNotUpdate";
                }
            }
            catch (Exception ex)
            {
                worker.Add("Editing account", "Error!", ex.Message);
                worker.AddError(string.Format("ChangeAccount({0})", account.ToString()), ex);
                return "ErrorAccountNotUpdate";
            }
        }

        /// <summary>
        /// Deletes a company only when nothing still refers to it. After the admin and visibility
        /// checks, it rejects the delete if the company's group still holds objects. It then asks
        /// the company for the names of linked user groups, permissions, geozone groups, geozone
        /// controls, events, schedules, routes, speed limits, agriculture items, trailers and
        /// retranslations. It stops at the first non-empty answer and returns that translated key
        /// followed by the names. Messages to the caller are mostly translated into lng, and an
        /// exception returns its raw message.
        /// </summary>
        public static string DeleteCompany(FMWork worker, FMUsers.fmCompanyClass company, ulong user_id, string lng)
        {
            try
            {
                worker.Add("Deleting a company", "Request to delete", "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, user_id, "")))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("PermissionsNotEnough", "en-us"), "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("PermissionsNotEnough", lng);
                }
                // This rejection returns the key untranslated and writes no activity log line.
                if (!IsVisibleCompany(worker, getUserGroupIdByUserId(worker, user_id, ""), company.Uid)){
                    return "PermissionsNotEnough";
                }

                // Objects block the delete outright. For example, 3 objects give the
                // ErrorCompanyObj text, then the pcs word, then 3.
                ulong cnt = getCountObjByGroupId(worker, getGroupIdCompany(worker, company.Uid));
                if (cnt != 0)
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyObj", "en-us") + ", " + WebStatic.lang.translate("pcs", "en-us") + ": " + cnt.ToString(), "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanyObj", lng) + ", " + WebStatic.lang.translate("pcs", lng) +": " + cnt.ToString();
                }
                // Each dependency check returns a list of names, empty when there are none. The
                // order of the checks decides which blocker the user sees first.
                string str = company.getUsersGroupsName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyGroupsUsr", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanyGroupsUsr", lng) + ": " + str;
                }
                str = company.getPermissionsName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyPermis", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanyPermis", lng) + ": " + str;
                }
                str = company.getGeoZonesGroupsName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyGeoGroups", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanyGeoGroups", lng) + ": " + str;
                }
                str = company.getGeoZonesControlsName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyGeoControl", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanyGeoControl", lng) + ": " + str;
                }
                str = company.getEventsName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyEvents", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanyEvents", lng) + ": " + str;
                }
                str = company.getSchedulesName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanySchedules", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanySchedules", lng) + ": " + str;
                }
                str = company.getRoutesName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyRoutes", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanyRoutes", lng) + ": " + str;
                }
                str = company.getSpeedLimitsName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanySpeedLimits", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanySpeedLimits", lng) + ": " + str;
                }
                str = company.getAgricultureName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyAgriculture", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanyAgriculture", lng) + ": " + str;
                }

                str = company.getTrailersName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyTrailers", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanyTrailers", lng) + ": " + str;
                }

                str = company.getRetranslationName(worker);
                if (!string.IsNullOrEmpty(str))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyRetranslations", "en-us") + ": " + str, "Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("ErrorCompanyRetranslations", lng) + ": " + str;
                }

                // This user's own sessions that point at the company are first moved to the
                // company from getCompanyIdByUserId, so the session removal just after does not
                // catch them. Every other session still on the company is then deleted. If the
                // user's own company is the one being deleted, the update leaves the value
                // unchanged and those sessions are deleted too.
                worker.UpdateWhere("f_sessions", "current_company", getCompanyIdByUserId(worker, user_id).ToString(), "current_company=" + company.Uid + " and user_id=" + user_id, "");
                List<string> lstSessions = worker.SelectList("f_sessions", "session_id", "current_company=" + company.Uid, false, "");
                for (int i = 0; i < lstSessions.Count; i++) SessionDelete(worker, lstSessions[i]);

                // Drivers

                NORTALIN.Reference.fmDriver.DeleteByCompanyID(worker, company.Uid, user_id, lng);

                // The driver deletion above runs before the company row is removed. Delete must
                // report at least one row for success, unlike ChangeCompany, which accepts 0.
                int count = company.Delete(worker, user_id);
                if (count > 0)
                {
                    worker.Add("Deleting a company", "Company deleted", "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    BaseManager.UserActionLog(worker, user_id, 3, "", "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo, "");
                    return "Ok - id:" + company.Uid;
                }
                else
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("ErrorCompanyNotDelete", "en-us") + ". " + worker.Error, "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    // The reply adds worker.Error after the translated key, so it can include text
                    // that was not translated.
                    return WebStatic.lang.translate("ErrorCompanyNotDelete", lng) + ". " + worker.Error;
                }
            }
            catch (Exception ex)
            {
                worker.Add("Deleting a company", "Error!", ex.Message);
                worker.AddError(string.Format("DeleteCompany({0})", company.ToString()), ex);
                return ex.Message;
            }
        }
        /// <summary>
        /// Runs the full removal path. After the admin check it asks the company whether deletion
        /// is allowed, then runs prepareForDelete with lng, user_id and timeZone, and finally calls
        /// DeleteCompany. DeleteCompany repeats the admin check and adds its own visibility and
        /// dependency checks. Each stage must answer "Ok" to continue; any other answer is returned
        /// to the caller unchanged.
        /// </summary>
        public static string PreparedDeleteCompany(FMWork worker, FMUsers.fmCompanyClass company, ulong user_id, string lng, double timeZone)
        {
            try
            {
                worker.Add("Prepare Deleting a company", "Request to delete all", "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, user_id, "")))
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate("PermissionsNotEnough", "en-us"), "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return WebStatic.lang.translate("PermissionsNotEnough", lng);
                }
                // The answer from AllowDeleteCompany is used as a translation key for the log, but
                // the caller receives it untranslated.
                string answer = company.AllowDeleteCompany(worker, user_id);
                if (answer != "Ok")
                {
                    worker.Add("Deleting a company", WebStatic.lang.translate(answer, "en-us"), "user_company_id: " + company.Uid + ", Name: " + company.Name + ", description: " + company.Description + ", the maximum number of objects: " + company.MaxObj + ", logo: " + company.Logo);
                    return answer;
                }

                answer = company.prepareForDelete(worker, lng, user_id, timeZone);
                // A failed preparation returns its answer without writing an activity log entry.
                if (answer != "Ok") return answer;


                // If the preparation leaves any linked records, DeleteCompany stops there and
                // returns its own message.
                return DeleteCompany(worker, company, user_id, lng);
            }
            catch (Exception ex)
            {
                worker.Add("Prepare Deleting a company", "Error!", ex.Message);
                worker.AddError(string.Format("Prepare DeleteCompany({0})", company.ToString()), ex);
                return ex.Message;
            }
        }
        /// <summary>
        /// Creates a permission and, on success, adds it to the caller's list, so that list stays
        /// in step with what was stored. Replies are PermissionsNotEnough, ErrorPermisExists,
        /// ErrorPermisNotCreate, or "Ok - id:" with the new uid. Action code 4 marks the creation
        /// in the user action log.
        /// </summary>
        [Obsolete("Какой-то дебильный метод! Совершенно незачем передавать список всех имеющихся прав для создания конкретного парва!")]
        public static string CreatePermiss(FMWork worker, ulong id_user, FMUsers.fmPermissionsClass permiss, List<FMUsers.fmPermissionsClass> list)
        {
            try
            {
                worker.Add("Create a permission", "Request to create", "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                if (!IsAccessAdmin(worker, getUserGroupIdByUserId(worker, id_user, "")))
                {
                    worker.Add("Create a permission", WebStatic.lang.translate("PermissionsNotEnough", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "PermissionsNotEnough";
                }
                // The name is compared within the permission's own company and among rows with
                // company id 0. The same name may therefore exist in other companies.
                string id = worker.SelectField("f_users_permissions", "users_permissions_id", "users_permissions_name=" + permiss.Name + " and (users_permissions_company_id=" + permiss.Company_id + " or users_permissions_company_id=0)", "");
                if (!string.IsNullOrEmpty(id))
                {
                    worker.Add("Create a permission", WebStatic.lang.translate("ErrorPermisExists", "en-us"), "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "ErrorPermisExists";
                }
                // Save returns the new uid, with 0 meaning failure, and the uid is stored on
                // permiss before it is added to the list.
                permiss.Uid = permiss.Save(worker);
                if (permiss.Uid != 0)
                {
                    // The list changes only after a non-zero Uid, so a failed save leaves it
                    // untouched.
                    list.Add(permiss);
                    worker.Add("Create a permission", "Permission created", "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    BaseManager.UserActionLog(worker, id_user, 4, "", "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id, "");
                    return "Ok - id:" + permiss.Uid;
                }
                else
                {
                    worker.Add("Create a permission", WebStatic.lang.translate("ErrorPermisNotCreate", "en-us") + ". " + worker.Error, "Name: " + permiss.Name + ", description: " + permiss.Description + ", type: " + permiss.Type + ", company_id:" + permiss.Company_id);
                    return "ErrorPermisNotCreate";
                }
            }
            catch (Exception ex)
            {
                worker.Add("Create a permission", "Error!", ex.Message);
                // list.ToString() on a List writes its type name, not its contents, into the error
                // text.
                worker.AddError(string.Format("CreatePermiss({0},{1},{2})", id_user, permiss.ToString(), list.ToString()), ex);
                return "ErrorPermisNotCreate";
            }
        }

        #endregion Company..
    }
}
