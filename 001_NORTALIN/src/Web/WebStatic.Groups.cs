/*
 * Handles web requests that delete a tracked object and that create, edit or delete groups of
 * objects and groups of geozones. Each operation logs the request through worker.Add and checks
 * the caller's rights against the group of the calling user. It then validates the input against
 * the database, makes the changes through worker and writes a user action log entry with a numeric
 * action code. Most operations return "Ok - id:<id>" or an error key, but the geozone create and
 * update calls return text translated into the caller's language. ChangeGroup must set the shared
 * static recurseGroupCounter before calling getAllContainedGroupsUidsInGroup, which uses it as a
 * bound on how deep it descends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Reference;
using static NORTALIN.FMUsers;
using NORTALIN.Sensors;
using System.IO;
using NORTALIN.Web;
using System.Xml.Serialization;
using System.Linq.Expressions;
using System.IO.Compression;
using NORTALIN.geoZones;
using NORTALIN.SpeedLimit;
using NORTALIN.Maintenance;
using NORTALIN.Routes;
using NORTALIN.Schedules;
using NORTALIN.CompositSensor;
using System.Runtime.InteropServices;

namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        /// <summary>
        /// Удаление объекта
        /// </summary>
        public static string DeleteObject(FMWork worker, ulong Id_User, ulong object_id, string lng)
        {
            string trans = "";
            string imei = "";                       // IMEI объекта
            string name = "";                       // nazv 
            // imei and name are declared outside the try so the catch below can put them in its
            // log line; they stay empty if the failure comes before the object is loaded.
            try
            {
                worker.Add("Deleting a object", "Request to delete", "object_id: " + object_id);
                // Rights are checked for the user's group, not the user id. The group needs both
                // the tree-edit right and visibility of this object, and either failure returns
                // the same key.
                ulong this_group = getUserGroupIdByUserId(worker, Id_User);
                if (!IsEditTreeObj(worker, this_group))
                {
                    worker.Add("Deleting a object", lang.translate("PermissionsNotEnough", "en-us"), "object_id: " + object_id);
                    return "PermissionsNotEnough";
                }
                if (!IsVisibleObject(worker, this_group, object_id))
                {
                    worker.Add("Deleting a object", lang.translate("PermissionsNotEnough", "en-us"), "object_id: " + object_id);
                    return "PermissionsNotEnough";
                }

                // The row is read only after the permission checks; a missing row ends the call
                // with ErrorObjectNotExisits before anything is touched.
                DataRow dr_t = worker.SelectRow("f_objects", "object_id=" + object_id);
                if (dr_t == null)
                {
                    worker.Add("Deleting a object", lang.translate("ErrorObjectNotExisits", "en-us"), "object_id: " + object_id);
                    return "ErrorObjectNotExisits";
                }
                NORTALIN.Base.FObject FObj = new FObject(worker, dr_t);

                FObj.SetWorkWeb(lng);
                imei = FObj.IMEI;
                name = FObj.object_name;

                // сохраним перед удалением нужные данные
                try
                {
                    // Before anything is deleted, the object's export form is written as XML under
                    // "deleted_objects" in the config directory. The inner try makes this snapshot
                    // best-effort: a failure is only logged and the deletion goes on.
                    string path = worker.ConfigFilePath + Path.DirectorySeparatorChar + "deleted_objects" + Path.DirectorySeparatorChar;
                    if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                    // Argument {1} (the IMEI) comes before {0} (the current time), so the name has
                    // the form obj_<imei>_<yyyyMMdd_HHmmss>.xml.
                    string fname = string.Format(path + "obj_{1}_{0:yyyyMMdd_HHmmss}.xml", DateTime.Now, imei);
                    XmlSerializer xsr = new XmlSerializer(typeof(webExportObject));
                    var obj_exp = FObj.getExportObject(null);
                    using (var fs = File.Create(fname))
                    {
                        xsr.Serialize(fs, obj_exp);
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("create xml on delete", ex);
                }

                // удалим все их датчики
                FObj.sensorManager.DeleteAllSensors(Id_User, false, trans);
                // The object's dependent rows are removed first: sensors, properties, schedules,
                // geozone controls, routes, speed limits, maintenance, retranslation links,
                // commands, tasks, trailers, drivers, RFIDs and composite sensors. The f_objects
                // row itself is deleted only after them.
                worker.Delete("f_properties", "object_id=" + object_id, trans);

                // удалим все ее расписания
                fmScheduleObj.DeleteByObjectId(worker, object_id, trans);
                // удалим все геозоны 
                fmGeoZoneControl.DeleteByObjectId(worker, object_id, trans);
                // удалим все маршруты
                fmRoute.DeleteByObjectId(worker, object_id, trans);
                // удалим все ограничения скоростного режима
                fmSpeedLimit.DeleteByObjectId(worker, object_id, trans);
                // удалим все точки обслуживания
                fmMaintenance.DeleteByObjectId(worker, object_id, trans);

                // Server ids are read before fmRetrObj.DeleteByObjectId removes the transfer
                // links, because afterwards they could no longer be found. Each of those
                // retranslation servers then gets UpdateTime; a non-numeric id would throw and end
                // in the outer catch.
                List<string> server_ids = worker.SelectList("f_transfer_objects", "server_id", "object_ident=" + object_id, true, trans);
                fmRetrObj.DeleteByObjectId(worker, object_id, trans);
                for (int i = 0; i < server_ids.Count; i++)
                    fmRetranslation.UpdateTime(Convert.ToUInt64(server_ids[i]), trans);

                //commands
                fmCommandMsg.DeleteByObjectId(worker, object_id, trans);

                //tasks
                fmTask.DeleteByObjectId( worker, object_id, trans );

                //trailers
                fmTrailerObj.DeleteByObjectId(worker, object_id, trans);
                //drivers
                fmDriverObj.DeleteByObjectId(worker, object_id, trans);
                //rfids
                fmRFIDToObj.DeleteByObjectId(worker, object_id, trans);

                // удалим все композитные датчики по object_id
                FCompositSensor.DeleteByObjectId(worker, object_id);

                // The distance and motohours sensor rows are addressed through each class's
                // table_name, not a literal table name.
                worker.Delete(f_sensor_distance.table_name, "object_id=" + object_id, trans);
                worker.Delete(f_sensor_motohours.table_name, "object_id=" + object_id, trans);

                // удаляем объект
                int a = 0;
                // Delete returns the number of affected rows. 0 means no f_objects row matched and
                // gives ErrorAccordingNot; a negative value gives ErrorObjectDelete. By this point
                // the dependent data above has already been removed.
                a = worker.Delete("f_objects", "object_id=" + object_id, trans);
                if (a == 0)
                {
                    worker.Add("Deleting a object", lang.translate("ErrorAccordingNot", "en-us") + ": object_id=" + object_id + string.Format(", imei={0}, name={1}", imei, name));
                    return "ErrorAccordingNot";
                }
                else if (a < 0)
                {
                    return "ErrorObjectDelete";
                }
                // удаялаем тригера
                worker.Delete("f_alarms", "o_id=" + object_id, trans);
                // Once the object row is gone, its alarms, alarm history, network messages and
                // f_o_i rows are removed by object id.
                worker.Delete("f_alarm_history", "o_uid=" + object_id, trans);
                //удаляем сообщение от всех объектов
                worker.Delete("f_m_2_net", "nortalin_oid=" + object_id, trans);
                // удаляем таблицу объекта с его историей
                worker.Delete("f_o_i", "oid=" + object_id, trans);
                // Each object has its own history table named by its id; for object_id 42 the
                // table f_d_42 is dropped.
                worker.DropTable("f_d_" + object_id, trans);
                worker.Add("Deleting a object", "Object deleted", "object_id=" + object_id + string.Format(", imei={0}, name={1}", imei, name));
                // Action code 15 marks an object deletion; this file also uses 16 to 18 for object
                // groups and 19 to 21 for geozone groups.
                BaseManager.UserActionLog(worker, Id_User, 15, "", string.Format("object_id={0}, imei={1}, name={2}, group_id={3}", object_id, FObj.IMEI, FObj.object_name, FObj.group_id));
                return "Ok - id:" + object_id;
            }
            catch (Exception e)
            {
                // imei and name appear here only if the object was loaded before the exception;
                // otherwise they are logged empty.
                worker.Add("Deleting a object", string.Format("Error! object_id={0}, imei={1}, name={2}", object_id, imei, name), e.Message);
                worker.AddError(string.Format("DeleteObject({0})", object_id), e);
                return "ErrorObjectDelete";
            }
        }

        /// <summary>
        /// Создание группы объектов
        /// </summary>
        public static string CreateGroup(FMWork worker, ulong Id_User, string name, ulong parent_id, string email = "")
        {
            // Any exception is logged and falls through to the ErrorUnknown return at the end.
            try
            {
                worker.Add("Creating a group of objects", "Request to create", "Name: " + name + ", parent_id: " + parent_id);
                // Id_User 0 skips the rights check entirely; any other user needs the tree-edit
                // right for groups.
                if (Id_User != 0)
                    if (!IsEditTreeGrp(worker, getUserGroupIdByUserId(worker, Id_User)))
                    {
                        worker.Add("Creating a group of objects", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + name + ", parent_id: " + parent_id);
                        return "PermissionsNotEnough";
                    }
                // A null or empty name is rejected before any database lookup.
                if (name == null || name == "")
                {
                    worker.Add("Creating a group of objects", lang.translate("ErrorNazvanieEmpty", "en-us"), "Name: " + name + ", parent_id: " + parent_id);
                    return "ErrorNazvanieEmpty";
                }

                // parent_id 0 places the group at the top level and needs no lookup. Any other
                // parent must exist as a group_id in f_groups.
                if (parent_id != 0)
                {
                    string s3 = worker.SelectField("f_groups", "group_id", "group_id=" + parent_id);
                    if (s3 == null || s3 == "")
                    {
                        worker.Add("Creating a group of objects", lang.translate("ErrorGroupParent", "en-us"), "Name: " + name + ", parent_id: " + parent_id);
                        return "ErrorGroupParent";
                    }
                }
                //Проверка на одинаковые названия
                List<string> groups;
                // Names must be unique only among siblings with the same parent_id, and the
                // comparison is an exact, case-sensitive string match. A null list is treated as
                // having no siblings.
                groups = worker.SelectList("f_groups", "group_name", "parent_id=" + parent_id);
                if (groups != null)
                {
                    foreach (string group in groups)
                    {
                        if (group == name)
                        {
                            worker.Add("Creating a group of objects", lang.translate("ErrorGroupExists", "en-us"), "Name: " + name + ", parent_id: " + parent_id);
                            return "ErrorGroupExists";
                        }
                    }
                }
                //Добавление
                string new_group_id = worker.InsertAndLastId("f_groups", new List<string> { "parent_id", "group_name", "email" },
                    new List<string> { parent_id.ToString(), name, email }).ToString();
                // The returned id is turned into a string; "0" is treated as a failed insert, and
                // worker.Error is added to the log.
                if (new_group_id == null || new_group_id == "0")
                {
                    worker.Add("Creating a group of objects", lang.translate("ErrorGroupInsertDB", "en-us") + ". " + worker.Error, "Name: " + name + ", parent_id: " + parent_id + ", email: " + email);
                    return "ErrorGroupInsertDB";
                }
                worker.Add("Creating a group of objects", "Group of objects created", "Name: " + name + ", parent_id: " + parent_id + ", uid: " + new_group_id);
                // Action code 16 records a group creation with the new uid.
                BaseManager.UserActionLog(worker, Id_User, 16, "", "Name: " + name + ", parent_id: " + parent_id + ", uid: " + new_group_id + ", email: " + email);
                return "Ok - id:" + new_group_id;
            }
            catch (Exception e)
            {
                worker.Add("Creating a group of objects", "Error!", "" + e.Message);
                worker.AddError("GroupsManager, CreateGroup", e);
            }
            // This point is reached only after an exception, so every caught failure returns
            // ErrorUnknown.
            worker.Add("Creating a group of objects", lang.translate("ErrorUnknown", "en-us"), "Name: " + name + ", parent_id: " + parent_id);
            return "ErrorUnknown";
        }

        /// <summary>
        /// The parent is the root group of the user's company, found through the user's company id.
        /// The rights check and name checks still run in the main overload.
        /// </summary>
        public static string CreateGroup(FMWork worker, ulong Id_User, string name, string email = "")
        {
            //по пользователю найти его компанию и создать группу в корне компании
            string ret = CreateGroup(worker, Id_User, name, getGroupIdCompany(worker, getCompanyIdByUserId(worker, Id_User)), email);
            return ret;
        }

        /// <summary>
        /// Удаление групы объектов
        /// </summary>
        public static string DeleteGroup(FMWork worker, ulong Id_User, ulong group_id)
        {
            string trans = "";
            // Any exception is logged and returns ErrorGroupDelete from the last line.
            try
            {

                worker.Add("Deleting a group of objects", "Request to delete", "group_id: " + group_id);
                // The tree-edit right is required first. The user's visible groups are then loaded
                // once and used both for the visibility check and for building the deletion list.
                if (!IsEditTreeGrp(worker, getUserGroupIdByUserId(worker, Id_User)))
                {
                    worker.Add("Deleting a group of objects", lang.translate("PermissionsNotEnough", "en-us"), "group_id: " + group_id);
                    return "PermissionsNotEnough";
                }

                // The group may be deleted only if its id is among the groups visible to the
                // user's group.
                bool isPermission = false;
                List<Fgroup> VisibleGroup = getVisibleGroups(worker, getUserGroupIdByUserId(worker, Id_User));
                for (int i = 0; i < VisibleGroup.Count; i++)
                    if (VisibleGroup[i].group_id == group_id)
                    {
                        isPermission = true;
                        break;
                    }
                if (!isPermission)
                {
                    worker.Add("Deleting a group of objects", lang.translate("ErrorGroupDeletePermiss", "en-us"), "group_id: " + group_id);
                    return "ErrorGroupDeletePermiss";
                }
                //проверяем, что бы в группе не было объектов
                ulong counter = getCountObjByGroupId(worker, group_id);
                // The counter covers objects under this group_id, and any count other than zero
                // refuses the deletion.
                if (counter != 0)
                {
                    worker.Add("Deleting a group of objects", lang.translate("ErrorGroupDeleteObj", "en-us"), "group_id: " + group_id);
                    return "ErrorGroupDeleteObj";
                }
                //Создаем список id ее детей всего списка id групп для удаления
                List<Fgroup> allGroupToDelete = makingGroups(worker, group_id, VisibleGroup);
                //Удаляем все связанные с группой права
                int a = 0;
                bool Error = false;
                // For each group in the list, its visibility rows are removed, then its f_groups
                // row. The loop stops at the first group whose delete affects no row and sets
                // Error.
                for (int i = 0; i < allGroupToDelete.Count; i++)
                {
                    worker.Delete("f_users_groups_vis", "groups_id=" + allGroupToDelete[i].group_id, trans);
                    a = worker.Delete("f_groups", "group_id=" + allGroupToDelete[i].group_id, trans);
                    if (a == 0) { Error = true; break; }
                }
                // The requested group itself is deleted after the groups returned by makingGroups.
                worker.Delete("f_users_groups_vis", "groups_id=" + group_id, trans);
                a = worker.Delete("f_groups", "group_id=" + group_id, trans);
                // The non-short-circuit | evaluates both sides. A zero-row delete of the group, or
                // an earlier zero-row delete in the loop, gives ErrorAccordingNot.
                if (a == 0 | Error)
                {
                    worker.Add("Deleting a group of objects", lang.translate("ErrorAccordingNot", "en-us") + ": group_id=" + group_id, "group_id: " + group_id);
                    return "ErrorAccordingNot";
                }
                else if (a == -1)
                {
                    worker.Add("Deleting a group of objects", lang.translate("ErrorGroupDelete", "en-us"), "group_id: " + group_id);
                    return "ErrorGroupDelete";
                }
                worker.Add("Deleting a group of objects", "Group of objects deleted", "group_id: " + group_id);
                // Action code 18 records a group deletion.
                BaseManager.UserActionLog(worker, Id_User, 18, "", "group_id: " + group_id);
                return "Ok - id:" + group_id;
            }
            catch (Exception e)
            {
                worker.Add("Deleting a group of objects", "Error!", "" + e.Message);
                worker.AddError(string.Format("DeleteGroup({0})", group_id), e);
            }
            // Reached only when an exception was caught above.
            return "ErrorGroupDelete";
        }

        /// <summary>
        /// Редактирование групы объектов
        /// </summary>
        public static string ChangeGroup(FMWork worker, ulong Id_User, ulong group_id, string name, ulong parent_group_id, string email = "")
        {
            try
            {
                worker.Add("Editing a group of objects", "Request to edit", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                // The caller needs the tree-edit right, and the edited group must be among the
                // groups visible to the caller's group.
                if (!IsEditTreeGrp(worker, getUserGroupIdByUserId(worker, Id_User)))
                {
                    worker.Add("Editing a group of objects", lang.translate("PermissionsNotEnough", "en-us"), "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                    return "PermissionsNotEnough";
                }
                if (!getVisibleGroups(worker, getUserGroupIdByUserId(worker, Id_User)).Any(g => g.group_id == group_id))
                {
                    worker.Add("Editing a group of objects", lang.translate("PermissionsNotEnough", "en-us"), "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                    return "PermissionsNotEnough";
                }
                // Group id 0 is rejected.
                if (group_id == 0)
                {
                    worker.AddError("Editing a group of objects", lang.translate("ErrorGroupNotExisit", "en-us") + " (group_id = 0)", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                    return "ErrorGroupNotExisit";
                }
                // Unlike the other failures, an empty name returns the translated text rather than
                // the key.
                if (string.IsNullOrEmpty(name))
                {
                    worker.AddError("Editing a group of objects", lang.translate("ErrorNazvanieEmpty", "en-us"), "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                    return lang.translate("ErrorNazvanieEmpty", "en-us");
                }                
                // A parent of 0 does not move the group to the top level. It is replaced by the
                // group's current parent_id, so the group stays under its present parent.
                if (parent_group_id != 0)
                {
                    string s1 = worker.SelectField("f_groups", "group_id", "group_id=" + parent_group_id);
                    if (s1 == null || s1 == "")
                    {
                        worker.AddError("Editing a group of objects", lang.translate("ErrorGroupParent", "en-us"), "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                        return "ErrorGroupParent";
                    }
                } else
                    parent_group_id = getGroupById(worker, group_id).parent_id;

                if (group_id != 0)
                {
                    // Confirms the edited group exists in f_groups before the ancestor walk reads
                    // its chain.
                    string s5 = worker.SelectField("f_groups", "group_id", "group_id=" + group_id);
                    if (s5 == null || s5 == "")
                    {
                        worker.AddError("Editing a group of objects", lang.translate("ErrorGroupNotExisit", "en-us"), "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                        return "ErrorGroupNotExisit";
                    }
                }
                // Walks up from the new parent until it reaches the top (0) or the group itself.
                // For example, if group 5 has parent 3 and 3 has parent 0, moving group 3 under 5
                // gives anc = 5, then 3, which matches group_id and is rejected. In this way a
                // group cannot become its own descendant.
                ulong anc = parent_group_id;
                while (anc != 0 && anc != group_id)
                    anc = getGroupById(worker, anc).parent_id;
                if (anc == group_id)
                {
                    worker.AddError("Editing a group of objects", lang.translate("ErrorGroupParentItself", "en-us"), "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                    return "ErrorGroupParentItself";
                }
                //Проверка на одинаковые названия
                List<string> groups;
                // Siblings under the new parent are checked with the group itself excluded, so
                // keeping the current name passes.
                groups = worker.SelectList("f_groups", "group_name", "parent_id=" + parent_group_id + " AND group_id<>" + group_id);
                if (groups != null)
                {
                    foreach (string group in groups)
                    {
                        if (group == name)
                        {
                            worker.AddError("Editing a group of objects", lang.translate("ErrorGroupSameName", "en-us"), "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                            return "ErrorGroupSameName";
                        }
                    }
                }
                // если новая группа - в компании пользователя, 
                if (parent_group_id != 0)
                {
                    // компания новой группы
                    ulong compId = getCompanyByGroupId(worker, parent_group_id).Uid;
                    // компания редактируемой группы
                    if (compId != getCompanyByGroupId(worker, group_id).Uid)
                    {
                        // отметим новую компанию всем под-группам и объектам
                        recurseGroupCounter = Convert.ToInt32(worker.SelectField("f_groups", "group_id", fmFunctionDB.Count));
                        // When the new parent belongs to a different company, the counter is first
                        // set to the total number of f_groups rows to bound the recursion. Then
                        // every object in the group and in all its subgroups is removed from
                        // retranslations and gets the new company_id in f_objects.
                        List<ulong> subGroups = getAllContainedGroupsUidsInGroup(worker, group_id);
                        subGroups.Add(group_id);
                        for (int i = 0; i < subGroups.Count; i++)
                        {
                            // все объекты в группе - отметим по новой
                            List<ulong> objIds = getObjectsIdByGroup(worker, new List<Fgroup> { getGroupById(worker, subGroups[i]) });
                            for (int j = 0; j < objIds.Count; j++)
                            {
                                // удаляем объект из ретрансляций
                                deleteRefertenceObj(worker, objIds[j]);
                                // переиндексируем компанию
                                worker.UpdateWhere("f_objects", "company_id", compId.ToString(), "object_id=" + objIds[j].ToString());
                            }
                        }
                    }
                }

                // These company reassignments are written before the group row itself is updated.
                int a;
                a = worker.UpdateWhere("f_groups", new List<string> { "group_name", "parent_id", "email" },
                    new List<string> { name, parent_group_id.ToString(), email }, "group_id=" + group_id);
                // Any result above -1 counts as success, including 0 affected rows.
                if (a > -1)
                {
                    worker.Add("Editing a group of objects", "Group of objects updated", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                    BaseManager.UserActionLog(worker, Id_User, 17, "", "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name + ", email: " + email);
                    // For Custom and Dealer permission types, DeleteVisIn is called with the full
                    // group list and the caller's group after the edit.
                    fmPermisType type = getPermissionByUserId(worker, Id_User).Type;
                    if (type == fmPermisType.Custom || type == fmPermisType.Dealer)
                    {
                        // Action code 17 for the edit is logged just above; the group list here is
                        // read after the update, so it reflects the new parent.
                        List<Fgroup> groups2 = getGroupsAll(worker);
                        DeleteVisIn(worker, groups2, getUserGroupIdByUserId(worker, Id_User));
                    }
                    return "Ok - id:" + group_id; ;
                }
                worker.AddError("Editing a group of objects", lang.translate("ErrorGroupNotUpdate", "en-us"), "group_id: " + group_id + ", parent_group_id: " + parent_group_id + ", name: " + name);
                return "ErrorGroupNotUpdate";
            }
            catch (Exception e)
            {
                worker.Add("Editing a group of objects", "Error!", "" + e.Message);
                worker.AddError(string.Format("ChangeGroup({0},{1},{2})", group_id, name, parent_group_id), e);
            }
            // Reached only when an exception was caught above.
            return "ErrorGroupNotUpdate";
        }

        /// <summary>
        /// Рекурсивно смотрит все группы и отдает узлы групп в узлах групп.
        /// </summary>
        public static List<ulong> getAllContainedGroupsUidsInGroup(FMWork worker, ulong group_id)
        {
            // Returns the group and all groups below it, depth-first with each group before its
            // children. For example, if group 1 has children 2 and 3 and group 2 has child 4, the
            // result is [1, 2, 4, 3].
            List<ulong> ret = new List<ulong>();
            try
            {
                List<string> ssubGroups = worker.SelectList("f_groups", "group_id", "parent_id=" + group_id.ToString(), true);
                // When the group has no children, or the shared counter has gone below zero, only
                // the group's own id is returned and the recursion stops there.
                if (ssubGroups == null || ssubGroups.Count == 0 || recurseGroupCounter < 0)
                {
                    ret.Add(group_id);
                    return ret;
                }
                ret.Add(group_id);
                for (int i = 0; i < ssubGroups.Count; i++)
                {
                    ulong sg = Convert.ToUInt64(ssubGroups[i]);
                    ret.AddRange(getAllContainedGroupsUidsInGroup(worker, sg));
                }
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("getAllContainedGroupsUidsInGroup({0})", group_id), ex);
            }
            finally
            {
                // The counter is decremented on every call, leaf calls included. The caller must
                // set it beforehand; set to the total group count, it bounds the descent even if
                // parent links loop.
                --recurseGroupCounter;
            }
            // If an exception occurs, the ids collected so far are returned.
            return ret;
        }

        /// <summary>
        /// Изменение группы геозон
        /// </summary>
        public static string updateGeoZoneGroup(FMWork worker, ulong Id_User, ulong group_id, string name, ulong parent_id, ulong current_company, string lng)
        {
            try
            {
                // The existing group is loaded first because its company_id is needed for the
                // visibility check.
                fmGeoZoneGroup gg = new fmGeoZoneGroup(worker, group_id);
                worker.Add("Editing a group of geozones", "Request to edit", "group_id: " + group_id + ", parent_id: " + parent_id + ", name: " + name);
                // Failure messages returned to the caller are translated into lng, while log
                // entries use en-us.
                if (!IsEditGeozone(worker, getUserGroupIdByUserId(worker, Id_User)))
                {
                    worker.Add("Editing a group of geozones", lang.translate("PermissionsNotEnough", "en-us"), "group_id: " + group_id + ", parent_id: " + parent_id + ", name: " + name);
                    return lang.translate("PermissionsNotEnough", lng);
                }
                // The caller's group must be able to see the company that owns this geozone group.
                if (!IsVisibleCompany(worker, getUserGroupIdByUserId(worker, Id_User), gg.company_id))
                {
                    worker.Add("Editing a group of geozones", lang.translate("PermissionsNotEnough", "en-us"), "group_id: " + group_id + ", parent_id: " + parent_id + ", name: " + name);
                    return lang.translate("PermissionsNotEnough", lng);
                }

                // The new name and parent are set on the object before canCreate, so that check
                // runs on the proposed values.
                gg.group_name = name;
                gg.parent_id = parent_id;

                if (!gg.canCreate(worker))
                {
                    worker.AddError(lang.translate("ErrorGroupGeoExists", "en-us"), "group_id: " + group_id + ", parent_id: " + parent_id + ", name: " + name);
                    return lang.translate("ErrorGroupGeoExists", lng);
                }
                // Direct self-parenting is caught here; longer cycles are caught by
                // CheckOnCyclingTree further down.
                if (group_id == parent_id)
                {
                    worker.Add("Editing a group of geozones", lang.translate("ErrorGroupGeoItself", "en-us"), "group_id: " + group_id + ", parent_id: " + parent_id + ", name: " + name);
                    return lang.translate("ErrorGroupGeoItself", lng);
                }

                // The group must belong to current_company. The message names the current company
                // first and the group's company second.
                if (gg.company_id != current_company)
                {
                    worker.Add("Editing a group of geozones", string.Format(lang.translate("ErrorGroupGeoCompEdit2params", "en-us"),
                        fmCompanyClass.Load(worker, current_company).Name,
                        fmCompanyClass.Load(worker, gg.company_id).Name
                        ), "group_id: " + group_id + ", parent_id: " + parent_id + ", name: " + name);
                    return string.Format(lang.translate("ErrorGroupGeoCompEdit2params", lng),
                        fmCompanyClass.Load(worker, current_company).Name,
                        fmCompanyClass.Load(worker, gg.company_id).Name
                        );
                }

                // A nonzero parent must be in the same company as the group. That company's whole
                // geozone group table is then loaded for the cycle check.
                if (parent_id != 0)
                {
                    fmGeoZoneGroup gg1 = new fmGeoZoneGroup(worker, parent_id);
                    if (gg.company_id != gg1.company_id)
                    {
                        worker.Add("Editing a group of geozones", string.Format(lang.translate("ErrorGroupGeoCompEdit3params", "en-us"),
                            fmCompanyClass.Load(worker, gg.company_id).Name,
                            gg1.group_name,
                            fmCompanyClass.Load(worker, gg1.company_id).Name
                            ), "group_id: " + group_id + ", parent_id: " + parent_id + ", name: " + name);
                        return string.Format(lang.translate("ErrorGroupGeoCompEdit3params", lng),
                            fmCompanyClass.Load(worker, gg.company_id).Name,
                            gg1.group_name,
                            fmCompanyClass.Load(worker, gg1.company_id).Name
                            );
                    }
                    DataTable dt = worker.SelectTable("f_geozones_group", "company_id=" + gg1.company_id.ToString());
                    if (!CheckOnCyclingTree(dt, group_id, parent_id))
                    {
                        worker.Add("Editing a group of geozones", lang.translate("ErrorGroupGeoItself", "en-us"), "group_id: " + group_id + ", parent_id: " + parent_id + ", name: " + name);
                        return lang.translate("ErrorGroupGeoItself", lng);
                    }
                }

                // updateGroup returns null on success; otherwise its error text is appended to the
                // translated message.
                string err = gg.updateGroup(worker);
                if (err != null)
                {
                    worker.AddError("Editing a group of geozones", lang.translate("ErrorGroupGeoNotUpdate", "en-us") + ". " + err, "group_id: " + group_id + ", parent_id: " + parent_id + ", name: " + name);
                    return lang.translate("ErrorGroupGeoNotUpdate", lng) + ". " + err;
                }

                worker.Add("Editing a group of geozones", "Group of geozones updated", "group_id: " + group_id + ", parent_id: " + parent_id + ", name: " + name);
                BaseManager.UserActionLog(worker, Id_User, 20, "", string.Format("Name: {0}, uid: {1}, parent_id: {2}, company_id: {3}", gg.group_name, gg.group_id, gg.parent_id, gg.company_id));
                return "Ok - id:" + gg.group_id.ToString();
            }
            catch (Exception e)
            {
                worker.Add("Editing a group of geozones", "Error!", "" + e.Message);
                worker.AddError(string.Format("updateGeoZoneGroup(group_id={0},name={1},parent_id={2})", group_id, name, parent_id), e);
                // The raw exception message is returned to the caller.
                return e.Message;
            }
        }
        /// <summary>
        /// проверим что в дереве нет зацикливания parent,
        /// если есть то возвращаем false, иначе true
        /// </summary>
        public static bool CheckOnCyclingTree(DataTable allGroups, ulong childId, ulong parentId)
        {
            // Walks up from parentId through allGroups and returns false if the chain reaches
            // childId. For example, with rows 7→4 and 4→0, checking child 4 under parent 7 looks
            // up 7, finds parent 4, which equals the child, and returns false. The walk stops with
            // true at 0 or at an id missing from the table.
            int counter = 0;
            bool ret = true;
            string child = childId.ToString();
            string parent = parentId.ToString();
            // parentId equal to childId is not compared before the first step; updateGeoZoneGroup
            // rejects that case separately.
            while (parent != "0")
            {
                // нашли зацикливание!!! выходим и false
                if (counter > 100) // !!! считаем максимальное зацикливание на 100 групп
                {
                    // After more than 100 steps the chain is treated as a cycle, so a chain that
                    // deep also fails the check.
                    ret = false;
                    break;
                }
                var rows = allGroups.Select("group_id=" + parent);
                if (rows.Length == 0)
                    break;
                parent = rows[0]["parent_id"].ToString();
                if (parent == child)
                {
                    ret = false;
                    break;
                }
                counter++;
            }
            return ret;
        }

        /// <summary>
        /// Удаление группы геозон
        /// </summary>
        public static string deleteGeoZoneGroup(FMWork worker, ulong Id_User, ulong group_id)
        {
            try
            {
                // The group is loaded before the checks so that its company and fields are
                // available for the visibility check and the action log.
                fmGeoZoneGroup gg = new fmGeoZoneGroup(worker, group_id);
                worker.Add("Deleting a group of geozones", "Request to edit", "group_id: " + group_id);
                if (!IsEditGeozone(worker, getUserGroupIdByUserId(worker, Id_User)))
                {
                    worker.Add("Deleting a group of geozones", lang.translate("PermissionsNotEnough", "en-us"), "group_id: " + group_id);
                    return "PermissionsNotEnough";
                }
                // Group id 0 is rejected after the rights check.
                if (group_id == 0)
                {
                    worker.AddError("Deleting a group of geozones", lang.translate("ErrorGroupNotExisit", "en-us") + " (group_id = 0)", "group_id: " + group_id);
                    return "ErrorGroupNotExisit";
                }
                // The caller's group must be able to see the company that owns the geozone group.
                if (!IsVisibleCompany(worker, getUserGroupIdByUserId(worker, Id_User), gg.company_id))
                {
                    worker.Add("Deleting a group of geozones", lang.translate("PermissionsNotEnough", "en-us"), "group_id: " + group_id);
                    return "PermissionsNotEnough";
                }
                // When canDelete refuses, the group is left untouched and ErrorGroupGeoGeozones is
                // returned.
                if (!gg.canDelete(worker))
                {
                    worker.AddError("Deleting a group of geozones", lang.translate("ErrorGroupGeoGeozones", "en-us"));
                    return "ErrorGroupGeoGeozones";
                }
                // deleteGroup returns null on success; otherwise its text goes only to the log,
                // and the caller gets the key.
                string err = gg.deleteGroup(worker);
                if (err != null)
                {
                    worker.AddError("Deleting a group of geozones", lang.translate("ErrorGroupGeoNotDelete", "en-us") + ". " + err, "group_id: " + group_id);
                    return "ErrorGroupGeoNotDelete";
                }
                worker.Add("Deleting a group of geozones", "Group of geozones deleted", "group_id: " + group_id);
                BaseManager.UserActionLog(worker, Id_User, 21, "", string.Format("Name: {0}, uid: {1}, parent_id: {2}, company_id: {3}", gg.group_name, gg.group_id, gg.parent_id, gg.company_id));
                // Unlike create and update, this method returns untranslated keys in every case.
                return "Ok - id:" + gg.group_id.ToString();
            }
            catch (Exception e)
            {
                worker.Add("Deleting a group of geozones", "Error!", "" + e.Message);
                worker.AddError(string.Format("deleteGeoZoneGroup(group_id={0})", group_id), e);
                return "ErrorGroupGeoNotDelete";
            }
        }

        /// <summary>
        /// Создание группы геозон
        /// </summary>
        public static string createGeoZoneGroup(FMWork worker, ulong Id_User, string name, ulong parent_id, ulong current_company, string lng)
        {
            try
            {
                // A new group is built in memory with the caller's current company as its owner.
                fmGeoZoneGroup gg = new fmGeoZoneGroup();
                gg.group_name = name;
                gg.parent_id = parent_id;
                gg.company_id = current_company;
                worker.Add("Creating a group of geozones", "Request to create", "Name: " + name + ", parent_id: " + parent_id);
                if (!IsEditGeozone(worker, getUserGroupIdByUserId(worker, Id_User)))
                {
                    worker.Add("Creating a group of geozones", lang.translate("PermissionsNotEnough", "en-us"), "Name: " + name + ", parent_id: " + parent_id);
                    return lang.translate("PermissionsNotEnough", lng);
                }
                // canCreate is given the proposed name, parent and company set above.
                if (!gg.canCreate(worker))
                {
                    worker.AddError(lang.translate("ErrorGroupGeoExists", "en-us"), "Name: " + name + ", parent_id: " + parent_id);
                    return lang.translate("ErrorGroupGeoExists", lng);
                }
                // A nonzero parent must belong to current_company; the message names the current
                // company, the parent group and the parent's company.
                if (parent_id != 0)
                {
                    fmGeoZoneGroup gg1 = new fmGeoZoneGroup(worker, parent_id);
                    if (current_company != gg1.company_id)
                    {
                        worker.Add("Creating a group of geozones", string.Format(lang.translate("ErrorGroupGeoCompCreate3params", "en-us"),
                            fmCompanyClass.Load(worker, current_company).Name,
                            gg1.group_name,
                            fmCompanyClass.Load(worker, gg1.company_id).Name
                        ), "Name: " + name + ", parent_id: " + parent_id);
                        return string.Format(lang.translate("ErrorGroupGeoCompCreate3params", lng),
                            fmCompanyClass.Load(worker, current_company).Name,
                            gg1.group_name,
                            fmCompanyClass.Load(worker, gg1.company_id).Name
                        );
                    }
                }
                // createGroup returns null on success; otherwise its text is appended to the
                // translated error.
                string err = gg.createGroup(worker);
                if (err != null)
                {
                    worker.Add("Creating a group of geozones", lang.translate("ErrorGroupGeoNotCreate", "en-us") + ". " + err, "Name: " + name + ", parent_id: " + parent_id);
                    return lang.translate("ErrorGroupGeoNotCreate", lng) + ". " + err;
                }
                worker.Add("Creating a group of geozones", "Group of geozones created", "Name: " + name + ", parent_id: " + parent_id);
                BaseManager.UserActionLog(worker, Id_User, 19, "", string.Format("Name: {0}, uid: {1}, parent_id: {2}, company_id: {3}", gg.group_name, gg.group_id, gg.parent_id, gg.company_id));
                // The id in the result is read from gg after createGroup; action code 19 records
                // the creation.
                return "Ok - id:" + gg.group_id.ToString();
            }
            catch (Exception e)
            {
                worker.Add("Creating a group of geozones", "Error!", "" + e.Message);
                worker.AddError(string.Format("createGeoZoneGroup(name={0}, parent_id={1})", name, parent_id), e);
                // As in updateGeoZoneGroup, the raw exception message is returned.
                return e.Message;
            }
        }

    }

}
