/*
 * Builds the set of object groups the current user may see and keeps it in step with the f_groups
 * table as groups are created, deleted or edited. The constructor reads the whole table, picks
 * groups by the user's permission type, turns groups whose parent is not visible into roots
 * (parent_id 0), then adds every descendant of the visible groups. CreateGroup, DeleteGroup and
 * ChangeGroup check their input against the database, write the change, log it through worker and
 * UserActionLog, then patch the in-memory Groups list. They return a status string that begins
 * with "Ok - id:" on success, or a message saying why the request was refused. The shared state is
 * Groups, parentForAll and the worker used for every query and log entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NORTALIN.Base;

namespace NORTALIN
{
    public class GroupsManager
    {
        /// <summary>
        /// Used for every query, insert, update and delete, and for the log and error entries;
        /// taken from the BaseManager when one is given.
        /// </summary>
        private FMWork worker;
        private BaseManager BM;
        private UsersManager um;
        /// <summary>
        /// Visible groups; the Fgroup objects here are the same instances as in the constructor's
        /// full list, so changes to parent_id made here affect both.
        /// </summary>
        public List<Fgroup> Groups = new List<Fgroup>();
        /// <summary>
        /// Real database parent of the chosen root group, saved before the constructor sets visible
        /// root parents to 0; CreateGroup(name) creates new top-level groups under it.
        /// </summary>
        private ulong parentForAll = 0;

        /// <summary>
        /// The user is looked up through BM.Id_User, so both managers are expected here; any
        /// exception ends in the catch with Groups holding whatever was added so far.
        /// </summary>
        public GroupsManager(BaseManager _BM, UsersManager _UM)
        {
            if (_BM == null)
                worker = new FMWork();
            else
                worker = _BM.Worker;
            BM = _BM;
            um = _UM;
            try
            {
                DataTable t = worker.SelectTable("f_groups");

                // Full copy of the table; it is used for parent lookups and descendant searches,
                // while Groups only receives the permitted subset.
                List<Fgroup> AllGroups = new List<Fgroup>();
                if (t != null)
                    foreach (DataRow r in t.Rows)
                    {
                        Fgroup g = new Fgroup(r, true);
                        AllGroups.Add(g);
                    }

                FMUsers.fmUsersClass user = um.getUser(BM.Id_User);
                // Unknown user: Groups stays empty and parentForAll stays 0.
                if (user == null)
                    return;
                ulong user_group_id = user.IdUsersGroup;
                // The permission type comes from the permission attached to the user's
                // users-group, not to the user directly.
                fmPermisType permissionType = um.getPermission(um.getGroup(user_group_id).IdPermission).Type;
                if (permissionType == fmPermisType.Admin_Server)
                    Groups.AddRange(AllGroups);

                if (permissionType == fmPermisType.Admin_Company)
                {
                    // Company admins see the company's own root group first, then all of its
                    // descendants in the full table.
                    ulong companyGroupId = um.getCompany(um.getGroup(user_group_id).IdCompany).IdGroup;
                    for (int i = 0; i < AllGroups.Count; i++)
                        if (AllGroups[i].group_id == companyGroupId)
                        {
                            Groups.Add(AllGroups[i]);
                            break;
                        }
                    Groups.AddRange(makingGroups(companyGroupId, AllGroups));
                }

                // These permission types see only groups paired with their users-group in um.Vis;
                // a visible group that is a company root also brings in its descendants.
                if (permissionType == fmPermisType.Custom || permissionType == fmPermisType.Operator || permissionType == fmPermisType.User_Exp || permissionType == fmPermisType.Dealer)
                {
                    for (int i = 0; i < AllGroups.Count; i++)
                        if (IsSeeUserAGroup(user_group_id, AllGroups[i].group_id))
                        {
                            Groups.Add(AllGroups[i]);
                            if (IsGroupOfCompany(AllGroups[i].group_id))
                                Groups.AddRange(makingGroups(AllGroups[i].group_id, AllGroups));
                        }
                }

                // определить корневую группу
                int minimalRank = 1000;
                Fgroup rootGroup = new Fgroup();
                // Picks the visible group with the fewest ancestors in the full table; on a tie
                // the earlier one wins. Example: A (parent 0) has rank 0 and B (parent A) has rank
                // 1, so A is the root.
                for (int i = 0; i < Groups.Count; i++)
                {
                    int rankValue = getRankForGroup(Groups[i].group_id, AllGroups, 0);
                    if (rankValue < minimalRank)
                    {
                        minimalRank = rankValue;
                        rootGroup = Groups[i];
                    }
                }
                // Saved here because the next loop sets this root's parent_id to 0 when its parent
                // is not visible.
                parentForAll = rootGroup.parent_id;

                // Any group whose parent is not in Groups gets parent_id 0, so the visible set
                // forms its own tree with zero-parent roots.
                for (int i = 0; i < Groups.Count; i++)
                {
                    bool hasParent = false;
                    for (int j = 0; j < Groups.Count; j++)
                        if (Groups[i].parent_id == Groups[j].group_id)
                        {
                            hasParent = true;
                            break;
                        }
                    if (!hasParent)
                        Groups[i].parent_id = 0;
                }


                // Adds descendants from the full table that are not yet in Groups; for
                // Admin_Server every group is already present.
                AddChildGroups(Groups, AllGroups);
            }
            catch (Exception e)
            {
                worker.AddError("GroupsManager error", e);
            }
        }

        /// <summary>
        /// Walks parent links upward and counts the hops; it stops at parent_id 0 or at an id
        /// missing from the list. Example: C→B→A→0 gives 2 for C.
        /// </summary>
        private int getRankForGroup(ulong group_id, List<Fgroup> AllGroups, int k)
        {
            Fgroup g = getGroup(group_id, AllGroups);
            if (g == null || g.parent_id == 0)
                return k;
            else
            {
                k++;
                return getRankForGroup(g.parent_id, AllGroups, k);
            }
        }

        /// <summary>
        /// The new group is created under parentForAll in the database. The overload appends it as
        /// the last item of Groups, so that item's parent is set to 0 to match the constructor's
        /// view of roots.
        /// </summary>
        public string CreateGroup(string name)
        {
            string result = CreateGroup(name, parentForAll);
            if (result.StartsWith("Ok") && Groups.Count > 0)
                Groups[Groups.Count - 1].parent_id = 0;
            return result;
        }

        /// <summary>
        /// Checks in order: name not empty, parent exists unless it is 0, and no sibling under the
        /// same parent has the same name. Then it inserts the row and looks up the new id by
        /// reading the siblings back.
        /// </summary>
        public string CreateGroup(string name, ulong parent_id)
        {
            try
            {
                worker.Add("Создание группы объектов", "Запрос на создание", "Имя: " + name + ", parent_id: " + parent_id);
                if (String.IsNullOrEmpty(name))
                {
                    worker.Add("Создание группы объектов", "Name can not be empty", "Имя: " + name + ", parent_id: " + parent_id);
                    return "Name can not be empty";
                }
                if (parent_id != 0)
                {
                    // An empty result from SelectField means no row has that id.
                    string cmd = worker.SelectField("f_groups", "group_id", "group_id=" + parent_id);
                    if (string.IsNullOrEmpty(cmd))
                    {
                        worker.Add("Создание группы объектов", "Parent Group Not Exists", "Имя: " + name + ", parent_id: " + parent_id);
                        return "Parent Group Not Exists";
                    }
                }
                // The name match uses exact string equality, so names that differ only in letter
                // case are allowed side by side.
                List<string> names = worker.SelectList("f_groups", "group_name", "parent_id=" + parent_id);
                if (names != null)
                    foreach (string n in names)
                    {
                        if (n == name)
                        {
                            worker.Add("Создание группы объектов", "Group Already Exists", "Имя: " + name + ", parent_id: " + parent_id);
                            return "Group Already Exists";
                        }
                    }
                // Column values are passed as strings; group_id is not supplied and is taken from
                // the table after the insert.
                worker.Insert("f_groups", new List<string> { "parent_id", "group_name" }, new List<string> { parent_id.ToString(), name });
                // найдем id новой группы
                string new_id = "";
                // Since sibling names are unique under one parent, the first row with this name
                // under parent_id is taken as the new group.
                DataTable data = worker.SelectTable("f_groups", "parent_id=" + parent_id);

                if (data != null && data.Rows != null)
                {
                    foreach (DataRow r in data.Rows)
                    {
                        if (r["group_name"].ToString() == name)
                        {
                            Fgroup g = new Fgroup(r, true);
                            Groups.Add(g);
                            new_id = r["group_id"].ToString();
                            break;
                        }
                    }
                }
                // No matching row after the insert means it failed; worker.Error is included in
                // the message.
                if (String.IsNullOrEmpty(new_id))
                {
                    worker.Add("Создание группы объектов", "Group Not Inserted into DB: " + worker.Error, "Имя: " + name + ", parent_id: " + parent_id);
                    return "Group Not Inserted into DB: " + worker.Error;
                }

                worker.Add("Создание группы объектов", "Группа создана", "Имя: " + name + ", parent_id: " + parent_id + ", uid: " + new_id);
                // Records the action for the current user with action code 16.
                BaseManager.UserActionLog(worker, BM.Id_User, 16, "", "Имя: " + name + ", parent_id: " + parent_id + ", uid: " + new_id);
                return "Ok - id:" + new_id;
            }
            catch (Exception e)
            {
                worker.Add("Создание группы объектов", "Ошибка!", e.Message);
                worker.AddError("GroupsManager, CreateGroup", e);
            }
            // Reached only after an exception inside the try block.
            worker.Add("Создание группы объектов", "Unknown Problem...", "Имя: " + name + ", parent_id: " + parent_id);
            return "Unknown Problem...";
        }

        /// <summary>
        /// Удаление группы разрешено только в том случае если в ней и ее подгруппах нет объектов.
        /// </summary>
        public string DeleteGroup(ulong group_id)
        {
            try
            {
                worker.Add("Удаление группы объектов", "Запрос на удаление", "group_id: " + group_id);
                // Only groups in Groups can be deleted, so a group hidden from this user gets the
                // same refusal as one that does not exist.
                Fgroup fgp = getGroup(group_id);
                if (fgp == null)
                {
                    worker.Add("Удаление группы объектов", "Group does not exists or no right to remove a group", "group_id: " + group_id);
                    return "Group does not exists or no right to remove a group";
                }

                // количество объектов в группе и ее под-группах
                int temp_objectCount = CountObjects(group_id);
                // The count covers the group and all of its descendants, read fresh from the
                // table.
                if (temp_objectCount > 0)
                {
                    worker.Add("Удаление группы объектов", "The group contains objects", "group_id: " + group_id);
                    return "The group contains objects";
                }

                int result = 0;
                // удаление группы
                result = worker.Delete("f_groups", "group_id=" + group_id);
                // Delete reports 0 when no row matched and -1 on error; any other value counts as
                // success.
                if (result == 0)
                {
                    worker.Add("Удаление группы объектов", "Not found the line with group_id=" + group_id, "group_id: " + group_id);
                    return "Not found the line with group_id=" + group_id;
                }
                if (result == -1)
                {
                    worker.Add("Удаление группы объектов", "An error occurred removing the group, group_id=" + group_id, "group_id: " + group_id);
                    return "An error occurred removing the group, group_id=" + group_id;
                }
                // Keeps the visible list in step with the table after the row is gone.
                Groups.Remove(fgp);
                worker.Add("Удаление группы объектов", "Группа удалена", "group_id: " + group_id);
                BaseManager.UserActionLog(worker, BM.Id_User, 18, "", "group_id: " + group_id);
                return "Ok - id:" + group_id;
            }
            catch (Exception e)
            {
                worker.Add("Удаление группы объектов", "Ошибка!", e.Message);
                worker.AddError(String.Format("DeleteGroup({0})", group_id), e);
                return e.Message;
            }
        }

        /// <summary>
        /// Renames and/or moves a group. Checks in order: non-zero id, non-empty name, the target
        /// parent exists (0 means top level), the group exists, it is not its own parent, the
        /// target is not among its descendants, and no sibling under the target parent has the
        /// name. Then it updates both columns at once.
        /// </summary>
        public string ChangeGroup(ulong group_id, string name, ulong parent_group_id)
        {
            try
            {
                worker.Add("Редактирование группы объектов", "Запрос на редактирование", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                if (group_id == 0)
                {
                    worker.Add("Редактирование группы объектов", "Group Not Exists (group_id = 0)", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                    return "Group Not Exists";
                }
                if (String.IsNullOrEmpty(name))
                {
                    worker.Add("Редактирование группы объектов", "Name can not be empty", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                    return "Name can not be empty";
                }
                if (parent_group_id != 0)
                {
                    string tmp = worker.SelectField("f_groups", "group_id", "group_id=" + parent_group_id);
                    if (string.IsNullOrEmpty(tmp))
                    {
                        worker.Add("Редактирование группы объектов", "Parent Group Not Exists", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                        return "Parent Group Not Exists";
                    }
                }
                if (group_id != 0)
                {
                    string tmp = worker.SelectField("f_groups", "group_id", "group_id=" + group_id);
                    if (string.IsNullOrEmpty(tmp))
                    {
                        worker.Add("Редактирование группы объектов", "Group Not Exists", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                        return "Group Not Exists";
                    }
                }
                if (group_id == parent_group_id)
                {
                    worker.Add("Редактирование группы объектов", "The group can not be a parent of itself", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                    return "The group can not be a parent of itself";
                }
                if (parent_group_id != 0)
                {
                    // Reads the full table so descendants hidden from the user are also checked.
                    // This stops a move that would create a parent cycle.
                    DataTable dt = worker.SelectTable("f_groups");
                    List<Fgroup> all = new List<Fgroup>();
                    if (dt != null)
                        foreach (DataRow r in dt.Rows)
                            all.Add(new Fgroup(r, true));
                    // makingGroups returns null if group_id is missing from the table, so the null
                    // check skips the loop.
                    List<Fgroup> descendants = makingGroups(group_id, all);
                    if (descendants != null)
                        foreach (Fgroup d in descendants)
                            if (d.group_id == parent_group_id)
                            {
                                worker.Add("Редактирование группы объектов", "The group can not be moved into its own subgroup", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                                return "The group can not be moved into its own subgroup";
                            }
                }
                List<string> names = worker.SelectList("f_groups", "group_name", "parent_id=" + parent_group_id);
                if (names != null)
                    foreach (string n in names)
                    {
                        if (n == name)
                        {
                            worker.Add("Редактирование группы объектов", "Group With Same Name Already Exists", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                            return "Group With Same Name Already Exists";
                        }
                    }
                // Success requires exactly one updated row; any other count returns "Group was not
                // updated".
                int result = worker.UpdateWhere("f_groups", new List<string> { "group_name", "parent_id" }, new List<string> { name, parent_group_id.ToString() }, "group_id=" + group_id);
                if (result == 1)
                {
                    worker.Add("Редактирование группы объектов", "Группа изменена", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                    BaseManager.UserActionLog(worker, BM.Id_User, 17, "", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                    // The in-memory copy is patched only when the group is in the visible list.
                    Fgroup gr = getGroup(group_id);
                    if (gr != null)
                    {
                        gr.group_name = name;
                        gr.parent_id = parent_group_id;
                    }
                    return "Ok - id:" + group_id;
                }

                worker.Add("Редактирование группы объектов", "Group was not updated", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                return "Group was not updated";
            }
            catch (Exception e)
            {
                worker.Add("Редактирование группы объектов", "Ошибка!", e.Message);
                worker.AddError(String.Format("ChangeGroup({0},{1},{2})", group_id, name, parent_group_id), e);
                return e.Message;
            }
        }

        /// <summary>
        /// Linear search of the visible list by id; returns null when the id is absent.
        /// </summary>
        public Fgroup getGroup(ulong group_id)
        {
            try
            {
                foreach (Fgroup g in Groups)
                    if (g.group_id == group_id)
                        return g;
                return null;
            }
            catch (Exception e)
            {
                worker.AddError(String.Format("getGroup({0})", group_id), e);
                return null;
            }
        }

        /// <summary>
        /// Same search over a caller-supplied list, usually the full table, so groups hidden from
        /// the user can be found.
        /// </summary>
        public Fgroup getGroup(ulong group_id, List<Fgroup> list)
        {
            try
            {
                foreach (Fgroup g in list)
                    if (g.group_id == group_id)
                        return g;
                return null;
            }
            catch (Exception e)
            {
                worker.AddError(String.Format("getGroup({0},list)", group_id), e);
                return null;
            }
        }

        /// <summary>
        /// Finds a visible group by its parent and exact name. Because the constructor zeroes root
        /// parents, a visible root is found here with parent_id 0.
        /// </summary>
        public Fgroup getGroup(ulong parent_id, string group_name)
        {
            try
            {
                foreach (Fgroup g in Groups)
                    if (g.parent_id == parent_id && g.group_name == group_name)
                        return g;
                return null;
            }
            catch (Exception e)
            {
                worker.AddError(String.Format("getGroup({0},{1})", parent_id, group_name), e);
                return null;
            }
        }

        /// <summary>
        /// True only when um.Vis holds a pair joining this users-group to this object group.
        /// </summary>
        private bool IsSeeUserAGroup(ulong tempUsersGroup_id, ulong group_id)
        {
            try
            {
                for (int i = 0; i < um.Vis.Count; i++)
                    if (um.Vis[i].IdUsersGroup == tempUsersGroup_id && um.Vis[i].IdGroup == group_id)
                        return true;
                return false;
            }
            catch (Exception e)
            {
                worker.AddError("UsersManager: IsSeeUserAGroup(ulong user_id, ulong group_id)", e);
                return false;
            }
        }

        /// <summary>
        /// Grows Groups in place with every descendant found in AllGroups and returns the same
        /// list. Each addition restarts the scan through recursion. The outer loop also walks the
        /// added items, so grandchildren are found as well. Items already in the list are skipped.
        /// </summary>
        private List<Fgroup> AddChildGroups(List<Fgroup> Groups, List<Fgroup> AllGroups)
        {
            try
            {
                for (int i = 0; i < Groups.Count; i++)
                    for (int j = 0; j < AllGroups.Count; j++)
                        if (Groups[i].group_id == AllGroups[j].parent_id && !Groups.Contains(AllGroups[j]))
                        {
                            Groups.Add(AllGroups[j]);
                            AddChildGroups(Groups, AllGroups);
                        }
                return Groups;
            }
            catch (Exception e)
            {
                worker.AddError("GroupsManager: AddChildGroups", e);
                return Groups;
            }
        }

        /// <summary>
        /// True when any company in um.Company uses this group as its root group.
        /// </summary>
        public bool IsGroupOfCompany(ulong id_group)
        {
            for (int i = 0; i < um.Company.Count; i++)
                if (um.Company[i].IdGroup == id_group)
                    return true;
            return false;
        }

        /// <summary>
        /// Builds the group plus all its descendants from a fresh full-table read, so hidden
        /// subgroups are counted too. It passes that list to the objects manager and returns how
        /// many objects it lists, or -1 after an exception.
        /// </summary>
        public int CountObjects(ulong id_group)
        {
            try
            {
                // собираем список групп начиная с id_group куда входит и она сама
                DataTable dt = worker.SelectTable("f_groups");
                List<Fgroup> AllGroups = new List<Fgroup>();
                if (dt != null)
                    foreach (DataRow r in dt.Rows)
                    {
                        Fgroup g = new Fgroup(r, true);
                        AllGroups.Add(g);
                    }
                List<Fgroup> Groups = new List<Fgroup>();
                // getGroup returns null for an unknown id, and that null is added to the list as
                // is.
                Groups.Add(getGroup(id_group, AllGroups));
                Groups.AddRange(makingGroups(id_group, AllGroups));

                List<FObject> objects = BM.Objects_manager.ListObj(Groups);
                return objects.Count;
            }
            catch (Exception e)
            {
                worker.AddError(String.Format("CountObjects({0})", id_group), e);
                return -1;
            }
        }

        /// <summary>
        /// Counts visible groups that are not a company's root group; returns -1 after an
        /// exception.
        /// </summary>
        public int CountGroupsNotCompany()
        {
            try
            {
                int count = 0;
                for (int i = 0; i < Groups.Count; i++)
                    if (!IsGroupOfCompany(Groups[i].group_id))
                        count++;

                return count;
            }
            catch (Exception e)
            {
                worker.AddError(String.Format("CountGroupsNotCompany()"), e);
                return -1;
            }
        }

        /// <summary>
        /// Returns all descendants of id_group, excluding the group itself, in breadth-then-depth
        /// order. Example: with A(1, parent 0), B(2, parent 1) and C(3, parent 2), makingGroups(1)
        /// first collects B, then recurses on B and appends C, giving [B, C]. It returns null when
        /// the list is non-empty but has no row with id_group, and an empty list when the list
        /// itself is empty.
        /// </summary>
        private List<Fgroup> makingGroups(ulong id_group, List<Fgroup> list)
        {
            try
            {
                bool isGroup = false;
                List<Fgroup> tempList = new List<Fgroup>();
                List<Fgroup> result = new List<Fgroup>();
                if (list.Count > 0)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].group_id == id_group)
                            isGroup = true;
                        if (list[i].parent_id == id_group)
                        {
                            tempList.Add(list[i]);
                            result.Add(list[i]);
                        }
                    }
                }
                else
                    isGroup = true;

                if (!isGroup)
                    return null;

                for (int i = 0; i < tempList.Count; i++)
                {
                    // Each child comes from the same list, so the recursive call finds its id and
                    // returns a list rather than null.
                    List<Fgroup> tList = makingGroups(tempList[i].group_id, list);
                    for (int j = 0; j < tList.Count; j++)
                        result.Add(tList[j]);
                }

                return result;
            }
            catch (Exception e)
            {
                // Errors are logged with the id and the list, and the caller gets null.
                worker.AddError(String.Format("makingGroups({0},{1})", id_group, list), e);
                return null;
            }
        }
    }
}
