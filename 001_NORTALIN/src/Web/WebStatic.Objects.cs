/*
 * Provides static helpers that read and change tracked objects, groups, companies and protocols
 * through an FMWork worker, along with the full workflows to create, clone and edit an object.
 * Each lookup helper runs one SelectField or SelectList query and parses the text it gets back. On
 * an exception the helper logs through AddError and returns 0, null or an empty value, so callers
 * check the result instead of catching. CreateObject runs a chain of checks, inserts the row,
 * builds the object's own data table f_d_<id> from its protocol's sensors, and then creates
 * sensors automatically. CloneObject builds on CreateObject and copies a sample object's sensors,
 * sensor inputs and parameters. ChangeObject repeats the permission and uniqueness checks before
 * it updates the row; like CreateObject it returns "Ok - id:<id>" or an error key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Web;
using NORTALIN.Sensors;
using NORTALIN.Base;
using IxmeTec;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        /// <summary>
        /// Walks parent_id links through allGroups until it reaches a group whose parent_id is 0.
        /// For example, with 7→3, 3→1 and 1→0 it returns group 1. allGroups must be keyed by boxed
        /// ulong group ids, because the lookups use ulong keys and a key of another numeric type
        /// would not match. If a parent is missing, the lookup yields nothing and the next member
        /// access throws, which ends in the logged null result.
        /// </summary>
        public static Fgroup getGroupRoot(FMWork worker, Fgroup group, Hashtable allGroups)
        {
            try
            {
                // A group with no parent is its own root.
                if (@group.parent_id == 0)
                    return @group;
                var parent = (Fgroup)(allGroups[@group.parent_id]);
                // Returns the direct parent when it is already a root, so the loop below runs only
                // for depth two or more.
                if (parent.parent_id == 0)
                    return parent;
                // parid always holds the id of the next ancestor to fetch; the loop stops once the
                // fetched group has parent_id 0.
                ulong parid = parent.parent_id;
                do
                {
                    parent = (Fgroup)(allGroups[parid]);
                    parid = parent.parent_id;
                } while (parid != 0);
                return parent;
            }
            catch (Exception e)
            {
                // Any failure, including a missing link in the chain, is logged and the caller
                // gets null.
                worker.AddError(@"getGroupRoot() with hash in WebStatic.cs", e);
                return null;
            }
        }

        /// <summary>
        /// Returns users_company_id for a users group. When no row is found the result is 0; when
        /// the text cannot be parsed, the error is logged and the result is also 0.
        /// </summary>
        public static ulong getCompanyIDByGroupId(FMWork worker, ulong id_users_group)
        {
            try
            {
                string str = worker.SelectField(@"f_users_groups", @"users_company_id", @"users_groups_id=" + id_users_group, "");
                if (!string.IsNullOrEmpty(str))
                {
                    return ulong.Parse(str);
                }
            }
            catch (Exception ee)
            {
                worker.AddError(string.Format(@"getCompanyIDByGroupId({0})", id_users_group), ee);
            }
            return 0;
        }
        /// <summary>
        /// Узнаём др DBID группы
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="Id_User"></param>
        /// <returns></returns>
        public static ulong getCompanyIdByUserId(FMWork worker, ulong Id_User)
        {
            try
            {
                // Joins f_users to f_users_groups on users_groups_id, so the company comes from
                // the user's group. An unknown user gives an empty string and therefore 0.
                string str = worker.SelectField(new List<string> { @"f_users", @"f_users_groups" }, @"f_users_groups.users_company_id", @"f_users.users_groups_id=f_users_groups.users_groups_id AND f_users.users_id=" + Id_User, "");
                if (!string.IsNullOrEmpty(str)) return ulong.Parse(str);
                return 0;
            }
            catch (Exception ee)
            {
                worker.AddError(string.Format(@"getCompanyIdByUserId({0})", Id_User), ee);
                return 0;
            }
        }

        /// <summary>
        /// Узнаём id указанной компании
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="Id_Company">компания</param>
        /// <returns></returns>
        public static ulong getGroupIdCompany(FMWork worker, ulong Id_Company)
        {
            try
            {
                // Reads users_company_group, the group tied to the company, which
                // getCountObjByGroupId uses as the starting point for counting a company's
                // objects.
                string str = worker.SelectField(@"f_users_company", @"users_company_group", @"users_company_id=" + Id_Company, "");
                if (!string.IsNullOrEmpty(str)) return ulong.Parse(str);
                return 0;
            }
            catch (Exception ee)
            {
                worker.AddError(string.Format(@"getGroupIdCompany({0})", Id_Company), ee);
                return 0;
            }
        }

        /// <summary>
        /// Counts objects in a group and in all of its descendants by recursing over child groups.
        /// Example: group 5 has 2 objects and children 8 (3 objects) and 9 (none, with child 12
        /// holding 1); the result is 2+3+0+1 = 6.
        /// </summary>
        public static ulong getCountObjByGroupId(FMWork worker, ulong id_group)
        {
            try
            {
                ulong r = 0;
                // fmFunctionDB.Count makes SelectField return the row count as text; a failed
                // TryParse leaves r at 0.
                string str = worker.SelectField(@"f_objects", @"object_id", @"group_id=" + id_group, fmFunctionDB.Count);
                if (!string.IsNullOrEmpty(str)) ulong.TryParse(str, out r);

                // Each child group id from f_groups is counted recursively. An error inside a
                // child call is caught there, so that subtree adds 0 to the total.
                List<string> list = worker.SelectList(@"f_groups", @"group_id", @"parent_id=" + id_group, false);
                if (list != null)
                    foreach (string ss in list)
                        r = checked(r + getCountObjByGroupId(worker, ulong.Parse(ss)));
                return r;
            }
            catch (Exception ee)
            {
                worker.AddError(string.Format(@"getCountObjByGroupId({0})", id_group), ee);
                return 0;
            }
        }

        /// <summary>
        /// Количество всех объектов на сервере (для проверки лицензии)
        /// </summary>
        public static uint getAllObjectsCount(FMWork worker)
        {
            try
            {
                uint r = 0;
                string str = worker.SelectField(@"f_objects", @"object_id", fmFunctionDB.Count);
                // A count that does not fit in uint fails TryParse and gives 0.
                if (!string.IsNullOrEmpty(str)) uint.TryParse(str, out r);
                return r;
            }
            catch (Exception ee)
            {
                worker.AddError(@"getAllObjectsCount()", ee);
                return 0;
            }
        }

        /// <summary>
        /// Устанавливаем время последнего изменения объекта (UTC), чтобы сервер перечитал его настройки
        /// </summary>
        public static void setObjectLastChange(FMWork worker, ulong object_id, string transId = "")
        {
            // Stores the current UTC time, formatted by worker.GetDateTime, in last_change.
            // transId lets the update run inside an open transaction.
            worker.UpdateWhere(@"f_objects", @"last_change", worker.GetDateTime(DateTime.UtcNow), @"object_id=" + object_id, transId);
        }

        /// <summary>
        /// Устанавливаем иконку датчика
        /// </summary>
        public static void SetSensorIcon(FMWork worker, ulong sensor_id, string icon)
        {
            worker.UpdateWhere(@"f_sensors", @"icon", icon, @"sensor_id=" + sensor_id, "");
        }

        /// <summary>
        /// Returns the company's object limit. CreateObject and ChangeObject treat 0 as no limit.
        /// The value is parsed as uint, so a missing value, a non-numeric value or one above uint
        /// range gives 0.
        /// </summary>
        public static ulong getMaxObjInCompany(FMWork worker, ulong id_company)
        {
            try
            {
                uint r = 0;
                string str = worker.SelectField(@"f_users_company", @"users_company_max_obj", @"users_company_id=" + id_company, "");
                if (!string.IsNullOrEmpty(str))
                    uint.TryParse(str, out r);
                return r;
            }
            catch (Exception ee)
            {
                worker.AddError(string.Format(@"getMaxObjInCompany({0})", id_company), ee);
                return 0;
            }
        }

        /// <summary>
        /// transId lets the read run inside the caller's transaction, as CreateObject does with its
        /// own id.
        /// </summary>
        public static ulong getUserGroupIdByUserId(FMWork worker, ulong Id_User, string transId = "")
        {
            try
            {
                string str = worker.SelectField(@"f_users", @"users_groups_id", @"users_id=" + Id_User, transId);
                if (!string.IsNullOrEmpty(str)) return ulong.Parse(str);
                return 0;
            }
            catch (Exception ee)
            {
                worker.AddError(string.Format(@"getUserGroupIdByUserId({0})", Id_User), ee);
                return 0;
            }
        }

        /// <summary>
        /// Builds a list of (protocol_id, protocol_name) pairs from f_protocols.
        /// </summary>
        public static List<KeyValuePair<uint, string>> getSupportedProtocols(FMWork worker)
        {
            List<KeyValuePair<uint, string>> listp = new List<KeyValuePair<uint, string>>();
            try
            {
                DataTable dt = worker.SelectTable(@"f_protocols", @"protocol_name", true, false);
                foreach (DataRow row in dt.Rows)
                {
                    // One unparsable protocol_id throws, and the catch below discards the whole
                    // list.
                    listp.Add(new KeyValuePair<uint, string>(uint.Parse(row["protocol_id"].ToString()), row["protocol_name"].ToString()));
                }
                return listp;
            }
            catch (Exception ee)
            {
                worker.AddError(@"getSupportedProtocols", ee);
            }
            // Reached only after an error; the caller gets an empty list, never the partial one.
            return new List<KeyValuePair<uint, string>>();
        }

        /// <summary>
        /// Returns whatever SelectField yields for the id. Any exception is swallowed and gives ""
        /// without logging.
        /// </summary>
        public static string getProtocolName(FMWork worker, uint proto_id)
        {
            try
            {
                var str = worker.SelectField("f_protocols", "protocol_name", @"protocol_id=" + proto_id);
                return str;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Создание нового объекта (проверяет наличие уже зарегистрироанного объекта с IMEI обьекта и тем же типом протокола)
        /// Возвращает "Ok - id:" + oid.ToString() или сообщение об ошибке
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="Id_User"></param>
        /// <param name="name"></param>
        /// <param name="imei"></param>
        /// <param name="group_id"></param>
        /// <param name="protocol_id"></param>
        /// <returns></returns>
        public static string CreateObject(FMWork worker, ulong Id_User, string name, string imei, ulong group_id, uint protocol_id, string lng, string rnis_distr = "", string rnis_owner = "")
        {
            // Forwards with mega_id 0, so the new object always keeps the id the insert generated.
            return CreateObject(worker, Id_User, name, imei, group_id, protocol_id, lng, 0, rnis_distr, rnis_owner);
        }

        /// <summary>
        /// проверяет наличие уже зарегистрированного обьекта с IMEI обьекта и тем же типом протокола или наличие обьекта с таким же протоколом и тем же типом устройств (устройство телематики)
        /// </summary>
        /// <param name="worker">воркер</param>
        /// <param name="oid">обьект, который нужно не учитывать или 0</param>
        /// <param name="imei">imei обьекта</param>
        /// <param name="protocol_id">протокол обьекта</param>
        /// <returns></returns>
        public static bool checkExistsObjectByIMEIAndProto(FMWork worker, ulong oid, string imei, uint protocol_id)
        {
            bool exists = false;
            try
            {
                // Excluding oid lets ChangeObject check an existing object without matching the
                // object itself; CreateObject passes 0.
                DataTable objs = worker.SelectTable("f_objects", new List<string>() { "protocol_id" }, "imei=" + imei + " and object_id<>" + oid, false);

                // No other object with this IMEI means no conflict.
                if (objs == null || objs.Rows.Count == 0) return exists;

                //если найден объект с таким imei
                //если длина imei = 15 - совпадать не может
                if (imei.Length == 15) return true;

                //далее проверить тип протокола (protocol_type) у protocol_id
                //ids - список протоколов с тем же protocol_type. Если хоть один объект найден - return true
                string protocol_note = worker.SelectField("f_protocols", "protocol_type", "protocol_id=" + protocol_id);
                // Lists every protocol that shares the given protocol's protocol_type. Example: if
                // protocols 4 and 7 are both type 2, an object on protocol 4 blocks the same short
                // IMEI on protocol 7; if their types differ, it does not.
                List<string> ids = worker.SelectList("f_protocols", "protocol_id", "protocol_type=" + protocol_note);

                foreach (DataRow row in objs.Rows)
                {
                    string proto_in_base = row["protocol_id"].ToString();
                    // Both sides are compared as strings, so the ids must be formatted the same
                    // way in both queries.
                    if (ids.Contains(proto_in_base)) return true;
                }
            }
            catch (Exception ee)
            {
                worker.AddError("checkExistsObjectByIMEIAndProto in WebStatic", ee);
            }
            return exists;
        }

        /// <summary>
        /// Создание нового объекта (проверяет наличие уже зарегистрироанного объекта с IMEI обьекта и тем же типом протокола)
        /// Возвращает "Ok - id:" + oid.ToString() или сообщение об ошибке
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="Id_User"></param>
        /// <param name="name"></param>
        /// <param name="imei"></param>
        /// <param name="group_id"></param>
        /// <param name="protocol_id"></param>
        /// <param name="mega_id">если такой объект уже был и был удален - новому объекту присваивается этот id</param>
        /// <returns></returns>
        public static string CreateObject(FMWork worker, ulong Id_User, string name, string imei, ulong group_id, uint protocol_id, string lng, ulong mega_id, string rnis_distr = "", string rnis_owner = "")
        {
            // oid is passed where other helpers take transId and stays empty, so every worker call
            // below uses the same empty id.
            string oid = "";
            try
            {
                worker.Add("Creating a object", "Request to create", ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                var d = DateTime.Now;

                #region Проверка может ли пользователь добавлять объекты в данную группу
                // Tests edit rights of the user's own users group; the target group_id is not part
                // of this test. Company visibility is checked further down.
                if (!IsEditTreeObj(worker, getUserGroupIdByUserId(worker, Id_User, ""), ""))
                {
                    worker.Add("Creating a object", lang.translate("PermissionsNotEnough", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                    return "PermissionsNotEnough";
                }
                #endregion

                #region Проверка на лицензии
                uint maxObjAll = 0;
                DateTime Expiration;
                // checkDefence supplies the licensed object maximum; if it fails, the creation
                // stops with "ErrorLicenseCheck".
                if (!checkDefence(worker, out maxObjAll, out Expiration)) return "ErrorLicenseCheck";
                uint objsAll = getAllObjectsCount(worker);
                // Counts every object on the server. With a limit of 100, 99 existing objects
                // still allow one more, while 100 are rejected.
                if (objsAll >= maxObjAll)
                {
                    worker.AddError("Creating a object", lang.translate("ErrorObjMax", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                    return "ErrorObjMax";
                }
                #endregion

                #region Проверка на пустое имя объекта
                if (string.IsNullOrEmpty(name))
                {
                    worker.AddError("Creating a object", lang.translate("ErrorNazvanieEmpty", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                    return "ErrorNazvanieEmpty";
                }
                #endregion Проверка на пустое имя объекта

                #region проверка на наличие группы
                d = DateTime.Now;
                // A group_id of 0 and an id with no row both end as "ErrorGroupNotExists".
                if (group_id != 0)
                {
                    string x = worker.SelectField("f_groups", @"group_id", @"group_id=" + group_id);
                    if (string.IsNullOrEmpty(x))
                    {
                        worker.AddError("Creating a object", lang.translate("ErrorGroupNotExists", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                        return "ErrorGroupNotExists";
                    }
                }
                else
                {
                    worker.AddError("Creating a object", lang.translate("ErrorGroupNotExists", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                    return "ErrorGroupNotExists";
                }
                #endregion проверка на наличие группы

                #region проверка на наличие протокола
                // A protocol_id of 0 and an unknown protocol both end as "ErrorProtocolNotExists".
                if (protocol_id != 0)
                {
                    string x = worker.SelectField("f_protocols", @"protocol_id", @"protocol_id=" + protocol_id);
                    if (string.IsNullOrEmpty(x))
                    {
                        worker.AddError("Creating a object", lang.translate("ErrorProtocolNotExists", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                        return "ErrorProtocolNotExists";
                    }
                }
                else
                {
                    worker.AddError("Creating a object", lang.translate("ErrorProtocolNotExists", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                    return "ErrorProtocolNotExists";
                }
                #endregion protocol_id

                #region проверка на существование объекта с таким именем в группе
                d = DateTime.Now;
                // Names must be unique within a group. The insert below depends on this, because
                // the new row is found again by group and name.
                var obj = worker.SelectField(@"f_objects", @"object_id", @"group_id=" + group_id + @" AND object_name=" + name);
                if (!string.IsNullOrEmpty(obj))
                {
                    worker.AddError("Creating a object", @"Object With The Same Name In This Group Exists", ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                    return "ErrorObjWithNameExists";
                }
                #endregion проверка на существование объекта с таким именем в группе

                #region Проверка объекта по IMEI-устройства или Проверка объекта по IMEI-устройства и типу протокола
                // 0 is passed as the excluded object, since the new object has no id yet.
                if (checkExistsObjectByIMEIAndProto(worker, 0, imei, protocol_id))
                {
                    worker.AddError("Создание Объекта", @"Object With The Same IMEI and PROTOCOL TYPE Already Exists", ("Имя: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                    return "ErrorObjIMEIExists";
                }
                #endregion проверка на существование объекта с таким IMEI

                #region Проверка на количество доступных объектов
                d = DateTime.Now;
                // The company comes from the target group. Server admins skip both the visibility
                // check and the quota check.
                var company = getCompanyIdByObjectGroupId(worker, group_id);
                if (!IsAdminServerByUserId(worker, Id_User))
                {
                    if (!IsVisibleCompany(worker, getUserGroupIdByUserId(worker, Id_User), company))
                    {
                        worker.Add("Creating a object", lang.translate("PermissionsNotEnough", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                        return "PermissionsNotEnough";
                    }
                    //Узнаём значение всех объектов в компании
                    ulong cnt = getCountObjByGroupId(worker, getGroupIdCompany(worker, company));
                    if (cnt > 0)
                    {
                        //Узнаём привязанные значение объектов в выбранной компании
                        //если = 0 - разрешаем
                        var maxObj = getMaxObjInCompany(worker, company);
                        // With a limit of 10, a company already holding 10 objects is refused; a
                        // limit of 0 never refuses. When cnt is 0 this check is skipped entirely.
                        if (maxObj != 0 && cnt >= maxObj)
                        {
                            worker.AddError("Creating a object ", lang.translate("ErrorObjectMax", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id + ", company: " + company + ", maxObj: " + maxObj + ", currObj: " + cnt));
                            return "ErrorObjectMax";
                        }
                    }
                    else { }
                }
                #endregion Проверка на количество доступных объектов

                d = DateTime.Now;
                // When isRNIS is set, distr_uid and owner_uid are written as well. last_change is
                // the current UTC time, and company_id is taken from the target group.
                if (!isRNIS) worker.Insert("f_objects", new List<string>() { "group_id", "object_name", "imei", "protocol_id", "last_change", "company_id" },
                new List<string>() { group_id.ToString(), name, imei, protocol_id.ToString(), worker.GetDateTime(DateTime.UtcNow), company.ToString() }, oid);
                else worker.Insert("f_objects", new List<string>() { "group_id", "object_name", "imei", "protocol_id", "last_change", "company_id", "distr_uid", "owner_uid" },
                 new List<string>() { group_id.ToString(), name, imei, protocol_id.ToString(), worker.GetDateTime(DateTime.UtcNow), company.ToString(), rnis_distr, rnis_owner }, oid);

                // When mega_id is given and no row holds that id yet, the new row is renumbered to
                // mega_id. If the id is already taken, the row keeps its generated id.
                if (mega_id != 0)
                {
                    //если такой объект уже был - и он был удален
                    string ssm = worker.SelectField("f_objects", "object_id", @"object_id=" + mega_id, oid);
                    if (string.IsNullOrEmpty(ssm))
                    {
                        ssm = worker.SelectField("f_objects", "object_id", @"group_id=" + group_id + @" AND object_name=" + name, oid);
                        worker.UpdateWhere("f_objects", "object_id", mega_id.ToString(), "object_id=" + ssm, oid);
                    }
                }

                // Reads the row back by group and name, which returns the possibly renumbered id.
                // A null result means the insert did not land, and the method returns
                // "ErrorInsertDB".
                var row = worker.SelectRow(@"f_objects", @"group_id=" + group_id + @" AND object_name=" + name, oid);

                if (row == null)
                {
                    worker.AddError("Creating a object", lang.translate("ErrorInsertDB", "en-us"), worker.Error);
                    return "ErrorInsertDB";
                }

                var obj1 = new FObject(worker, row);
                d = DateTime.Now;
                var object_id = row["object_id"].ToString();
                // Collects every sensor the protocol defines, joined with its sensor type. These
                // rows drive both the data table's columns and the automatic sensor creation.
                var dt = worker.SelectTable(new List<string>() { "f_protocols_sensors", "f_sensors_types" }, @"f_protocols_sensors.sensor_type_id=f_sensors_types.sensor_type_id AND f_protocols_sensors.protocol_id=" + protocol_id, false, oid);

                string clist = "";
                string ind = "";

                bool has_lat = false;
                bool has_lon = false;
                bool has_speed = false;
                bool has_sat = false;


                // Takes the sensor types listed as their own input. The loop near the end uses
                // them to decide which protocol sensors get created automatically.
                DataTable tsnsIn = worker.SelectTable(@"f_sensors_types_in as s", @"s.sensor_type_id=s.sensor_type_in", false, oid);

                foreach (DataRow row1 in dt.Rows)
                {
                    // Works out the unit type: sensor_units_type in lowercase, replaced by the
                    // type's units_type when that is not empty, then lowercased again.
                    var proto_sys_name = row1[@"sensor_sys_name"].ToString();
                    var utype = (row1[@"sensor_units_type"].ToString()).ToLower();
                    if (string.IsNullOrWhiteSpace(utype)) utype = "";
                    var tores = (row1[@"units_type"].ToString());
                    if (!string.IsNullOrEmpty(tores)) utype = tores;
                    if (!string.IsNullOrEmpty(utype)) utype = utype.ToLower();

                    // These flags record whether the protocol supplies everything the gps sensor
                    // needs.
                    if (proto_sys_name == @"lat") has_lat = true;
                    if (proto_sys_name == @"lon") has_lon = true;
                    if (proto_sys_name == @"speed") has_speed = true;
                    if (proto_sys_name == @"sat")
                    {
                        has_sat = true;
                    }

                    // The column name is the system name plus the index; "lat" with index 1
                    // becomes lat1. Only rows with opt "0" get a column.
                    string sen_id = (proto_sys_name) + row1[@"sensor_index"].ToString();
                    // Every column definition ends with a comma, because the template puts "
                    // PRIMARY KEY" right after the list.
                    if (row1["opt"].ToString() == "0") clist += sen_id + " " + Classes_DB.getColumnTypeString(utype) + @" NULL DEFAULT NULL,";
                }

                d = DateTime.Now;
                worker.Add("Creating a object", "Create table", ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id + @", id: " + object_id));
                // {0} is the object id, {1} the column list and {2} extra index text, which is
                // empty here. Object 57 gets table f_d_57 with id, p_time and s_time plus one
                // nullable column per opt-0 sensor.
                const string query = @"CREATE TABLE f_d_{0} (id BIGINT(20) UNSIGNED NOT NULL AUTO_INCREMENT, p_time DATETIME NOT NULL, s_time DATETIME NOT NULL,{1} PRIMARY KEY (id), INDEX p_time (p_time) {2}) CHARACTER SET=utf8";
                worker.Execute(string.Format(query, object_id, clist, ind), oid);
                d = DateTime.Now;
                // Sensors are created only after the data table exists and SetWorkWeb has run on
                // the new object.
                obj1.SetWorkWeb(lng, oid);
                //создание датчиков после создания таблицы для объекта
                //если есть координаты, скорость и спутники - создаём датчики gps и адреса
                d = DateTime.Now;

                uint gpsAT = 0;
                // Looks up the gps sensor type id; if it is missing, gpsAT stays 0 and no gps or
                // address sensor is created.
                var sgpsAT = worker.SelectField("f_sensors_types", @"sensor_type_id", @"sensor_sys_name=gps", oid);
                if (!string.IsNullOrEmpty(sgpsAT)) uint.TryParse(sgpsAT, out gpsAT);

                // Creates the gps sensor, and then the address sensor, only when lat, lon, speed
                // and sat are all present.
                if (has_lat && has_lon && has_speed && has_sat && gpsAT != 0)
                {
                    List<SensorInDescr> list9 = obj1.sensorManager.getINSensors(0, gpsAT, oid);//Получаем список неинициализированных входных датчиков для создания нового датчика
                    //Длдая каждого входного датчика присваиваем самый приоритетный подходящий датчик спиcка всех возможных.
                    foreach (var i in list9)
                    {
                        // Only inputs with exactly one candidate are filled in; the rest stay
                        // unset when passed to CreateSensor.
                        if (i.InPosibleSensors.Count == 1) i.SensorIn = i.InPosibleSensors[0];
                    }

                    //Создаём новый датчик 
                    string res = obj1.sensorManager.CreateSensor(Id_User, gpsAT, list9, null, "", true, lng, oid);
                    // CreateSensor reports success with a result that starts with "Ok". A failure
                    // is only logged, and the object creation carries on.
                    if (res.Substring(0, 2) != "Ok") worker.AddError("Creating a object", "Create GPS sensor error", res);

                    uint addAT = 0;
                    var saddAT = worker.SelectField("f_sensors_types", @"sensor_type_id", @"sensor_sys_name=address", oid);
                    if (!string.IsNullOrEmpty(saddAT)) uint.TryParse(saddAT, out addAT);

                    // Repeats the same input filling for the address sensor type.
                    list9 = obj1.sensorManager.getINSensors(0, addAT, oid);//Получаем список неинициализированных входных датчиков для создания нового датчика
                    //Длдая каждого входного датчика присваиваем самый приоритетный подходящий датчик спиcка всех возможных.
                    foreach (var i in list9)
                    {
                        if (i.InPosibleSensors.Count == 1) i.SensorIn = i.InPosibleSensors[0];
                    }
                    //Создаём новый датчик 
                    res = obj1.sensorManager.CreateSensor(Id_User, addAT, list9, null, "", true, lng, oid);
                    // A failed address sensor is logged as a normal entry, not as an error.
                    if (res.Substring(0, 2) != "Ok") worker.Add("Creating a object", "Create Address sensor error", res);
                }

                d = DateTime.Now;
                // For each opt-0 protocol sensor whose type is its own input, a sensor is created
                // only when there is exactly one input with exactly one candidate. A type that
                // needs two inputs gets no sensor here.
                foreach (DataRow row1 in dt.Rows)
                {
                    foreach (DataRow rowx in tsnsIn.Rows)
                    {
                        if (row1[@"opt"].ToString() == @"0" && row1[@"sensor_type_id"].ToString() == rowx[@"sensor_type_id"].ToString())
                        {
                            //Получаем список неинициализированных входных датчиков для создания нового датчика
                            List<SensorInDescr> list7 = obj1.sensorManager.getINSensors(0, uint.Parse(row1[@"sensor_type_id"].ToString()), oid);
                            //если такой вообще найден - создаём
                            if (list7 != null && list7.Count == 1 && list7[0].InPosibleSensors.Count == 1)
                            {
                                //Длдая каждого входного датчика присваиваем самый приоритетный подходящий датчик спиcка всех возможных.
                                foreach (var i in list7)
                                {
                                    if (i.InPosibleSensors.Count == 1) i.SensorIn = i.InPosibleSensors[0];
                                }

                                //Создаём новый датчик 
                                string res = obj1.sensorManager.CreateSensor(Id_User, uint.Parse(row1[@"sensor_type_id"].ToString()), list7, null, "", true, lng, oid);
                                if (res.Substring(0, 2) != "Ok") worker.AddError("Creating a object", "Create sensor error (stid:" + row1[@"sensor_type_id"].ToString() + ")", res);
                            }
                        }
                    }
                }

                d = DateTime.Now;
                worker.Add("Creating a object", "Object created", ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id + @", id: " + object_id));
                // Records the creation in the user action log with the same details as the log
                // entry above.
                BaseManager.UserActionLog(worker, Id_User, 13, "", "Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id + @", id: " + object_id);
                // CloneObject depends on this exact "Ok - id:" prefix to pull out the new id.
                return ("Ok - id:" + object_id);
            }
            catch (Exception ee)
            {
                // Any exception after the insert leaves the row and its data table in place; the
                // caller still gets "ErrorUnknown".
                worker.Add("Creating a object", "Error! " + ee.Message, worker.Error);
                worker.AddError("ObjectsManager, CreateObject", ee);
            }
            worker.AddError("Creating a object", lang.translate("ErrorUnknown", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
            return "ErrorUnknown";
        }
        /// <summary>
        /// Создание нового объекта (прикладное создание, без транзакций)
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="Id_User"></param>
        /// <param name="name"></param>
        /// <param name="imei"></param>
        /// <param name="group_id"></param>
        /// <param name="praobject_id"></param>
        /// <returns></returns>

        public static string CloneObject(FMWork worker, ulong Id_User, string name, string imei, ulong group_id, ulong praobject_id, string lng)
        {
            string oid = "";

            try
            {
                worker.Add("Clone a object", "Request to create", ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", praobject: " + praobject_id));

                // Loads the sample object; an oid of 0 after loading means it was not found.
                var pra_obj = new FObject(worker, praobject_id, true, lng); //ОБЪЕКТ ПРИМЕР

                if (pra_obj.oid == 0)
                {
                    return "PraObject Not Exist";
                }
                // A name equal to the sample's gets " clone" added, so "Truck" becomes "Truck
                // clone". An empty name falls back to the IMEI.
                if (pra_obj.object_name == name) name = name + " clone";
                if (string.IsNullOrEmpty(name)) name = imei;

                // Uses the sample's protocol, and all of CreateObject's checks apply. Any result
                // without the "Ok - id:" marker is returned unchanged.
                string res = CreateObject(worker, Id_User, name, imei, group_id, pra_obj.protocol_id, lng);
                if (!res.Contains("Ok - id:"))
                {
                    return res;
                }
                // "Ok - id:" is 8 characters long, so "Ok - id:57" gives 57.
                var new_oid = UInt64.Parse(res.Substring(8));
                res = new_oid.ToString();
                // Reloads the new object so that the sensors CreateObject already made
                // automatically can be found by name.
                var nor_obj = new FObject(worker, new_oid, true, lng);

                if (nor_obj.oid == 0)
                {
                    return "ErrorUnknown";
                }

                List<Fsensor> Sensors = pra_obj.sensorManager.getSensors(); //пример существующих датчиков
                //Перебираем все существующие датчики

                foreach (var s in Sensors)
                {
                    // Composite sensors are not copied.
                    if (s.IsCompositSensor) continue;
                    if (s.sensor_id != 0)
                    {
                        ulong proto_sen_id = 0;
                        // Protocol sensors, and the gps1 and address1 sensors CreateObject may
                        // have made, are matched by system name in the new object. A match is
                        // changed rather than created again.
                        if (s.protocol_sensor_id != 0)
                            proto_sen_id = nor_obj.sensorManager.getSensor(s.sensor_sys_name).sensor_id; //нахождение датчика с таким названием в новом обьекте

                        if (s.sensor_sys_name == "gps1") //создание датчика gps1
                            proto_sen_id = nor_obj.sensorManager.getSensor(s.sensor_sys_name).sensor_id;
                        if (s.sensor_sys_name == "address1")//создание датчика address1
                            proto_sen_id = nor_obj.sensorManager.getSensor(s.sensor_sys_name).sensor_id;


                        // Gets the new sensor's input slots, each with its list of possible source
                        // sensors.
                        List<SensorInDescr> InSensors_nor = nor_obj.sensorManager.getINSensors(proto_sen_id, s.sensor_type_id);
                        //устанавливаем входные датчики из предыдущего обьекта для нового
                        foreach (var insen_pra in s.InSensors)
                        {
                            if (insen_pra.SensorIn == null) continue;
                            bool bfn = false;
                            foreach (var insen_nor in InSensors_nor)
                            {
                                if (insen_nor.Place_Index == insen_pra.Place_Index && insen_nor.SensorIn == null)
                                {
                                    foreach (var insposA in insen_nor.InPosibleSensors)
                                    {
                                        if (insposA.sensor_sys_name == insen_pra.SensorIn.sensor_sys_name)
                                        {
                                            insen_nor.SensorIn = insposA;
                                            bfn = true; break;
                                        }
                                    }
                                    if (bfn) break;
                                }
                            }
                        }

                        //КОПИРУЕМ ВСЕ ТАБЛИЦУ - ИЗ ОБЪЕКТА ПРИМЕРА В НОВЫЙ
                        var dt = worker.SelectTable(new List<string>() { "f_properties_depend", "f_properties_types" }, @"f_properties_depend.key=f_properties_types.sys_name", false, "");

                        //новый список параметров по датчику
                        List<ObjectParamClass> l8 = BaseManager.getSensorProperties(worker, 0, 0, s.sensor_type_id, null, dt);//Параметры датчика из таблицы
                        //полученные из существующего оборудования
                        List<ObjectParamClass> l9 = BaseManager.getSensorProperties(worker, praobject_id, s.sensor_id, s.sensor_type_id, null, dt);//Получаем список текущих значений

                        foreach (var o in l9) //цикл по записанным параметрам из примера
                        {
                            foreach (var ll in l8) //цикл по списку параметров нового датчика
                                if (ll.param_id == o.param_id)//если одинаковые параметры
                                {
                                    ll.value = o.value; //перенести значения из записанных
                                    break;
                                }
                        }

                        #region ДАТЧИКИ ЗАПОЛНЕНЫ - СОЗДАВАТЬ ИХ ПОСЛЕ СОЗДАНИЯ ТАБЛИЦЫ ИЗ ОБЬЕКТА
                        //Создание и запись датчика
                        if (proto_sen_id == 0) nor_obj.sensorManager.CreateSensor(Id_User, s.sensor_type_id, InSensors_nor, l8, s.SensorName, s.visible, lng);
                        else nor_obj.sensorManager.ChangeSensor(Id_User, proto_sen_id, InSensors_nor, l8, s.SensorName, s.visible);
                        #endregion
                    }
                }

                #region ОБЬЕКТУ УСТАНОВИТЬ ПАРАМЕТРЫ - ОБЬЕКТ УЖЕ СОЗДАН
                // Object parameters are copied by param_id from the sample. tel_number is skipped,
                // so the clone does not inherit the sample's phone number.
                List<ObjectParamClass> lop_nor = BaseManager.getObjectProperties(worker, new_oid, nor_obj.protocol_id);//параметры обьекта
                List<ObjectParamClass> lop_pra = BaseManager.getObjectProperties(worker, praobject_id, pra_obj.protocol_id); //параметры примера обьекта
                foreach (var p in lop_pra) //значение параметров из примера обьекта
                {
                    if (p.sys_name == "tel_number") { continue; }//пропускаем телефонный номер
                    foreach (var pp in lop_nor) //значение параметров как параметры нового обьекта
                    {
                        if (pp.param_id == p.param_id) //если это одинаковые параметры
                        {
                            pp.value = p.value; //перенести значения нового обьекта
                            break;
                        }
                    }
                }
                // Saves the merged parameter list to the new object in one call.
                nor_obj.saveParams(lop_nor); //запись параметров нового обьекта со значенями параметров обьекта-примера
                #endregion

                worker.Add("Clone a object", "End", "clone oid=" + res);
                // Returns the same "Ok - id:" format that CreateObject uses.
                return ("Ok - id:" + res);
            }
            catch (Exception ee)
            {
                // Uses the same empty id that every call in this method passes.
                worker.TransactionRollback(oid);
                worker.Add("Clone a object", "Error!", ee.Message);
                worker.AddError("ObjectsManager, Clone a object", ee);
            }

            return "ErrorUnknown";
        }
        /// <summary>
        /// Edits an object's name, group, IMEI and, when isRNIS is set, its RNIS fields. The return
        /// codes follow CreateObject's convention.
        /// </summary>
        public static string ChangeObject(FMWork worker, ulong Id_User, ulong object_id, string name, ulong group_id, string imei, string rnis_distr = "", string rnis_owner = "")
        {
            try
            {
                #region Проверка на наличие доступа пользователя к группе
                // Edit rights are tested on the user's own users group, as in CreateObject.
                worker.Add("Editing a object", "Request to edit", ("object_id: " + object_id + ", group_id: " + group_id + ", name: " + name));
                //изменять можно в группе для редактирования объекта
                if (!IsEditTreeObj(worker, getUserGroupIdByUserId(worker, Id_User)))
                {
                    worker.Add("Editing a object", lang.translate("PermissionsNotEnough", "en-us"), ("object_id: " + object_id + ", group_id: " + group_id + ", name: " + name));
                    return "PermissionsNotEnough";
                }
                #endregion

                #region Проверка на наличие группы
                //Выходить - если группа не передана
                if (group_id == 0)
                {
                    worker.Add("Editing a object", lang.translate("ErrorGroupNotExists", "en-us"), ("object_id: " + object_id + ", group_id: " + group_id + ", name: " + name));
                    return "ErrorGroupNotExists";
                }
                #endregion

                #region Проверка на пустое имя объекта
                if (string.IsNullOrEmpty(name))
                {
                    worker.Add("Editing a object", lang.translate("ErrorNazvanieEmpty", "en-us"), ("object_id: " + object_id + ", group_id: " + group_id + ", name: " + name));
                    return "ErrorNazvanieEmpty";
                }
                #endregion

                #region Проверка на уже существующее имя объекта
                // Name uniqueness within the target group, leaving out the object itself.
                string x = worker.SelectField("f_objects", "object_id", @"group_id=" + group_id + @" AND object_name=" + name + @" AND object_id<>" + object_id);
                if (!string.IsNullOrEmpty(x))
                {
                    worker.Add("Editing a object", lang.translate("ErrorObjectNameExists", "en-us"), ("Name: " + name + ", group_id: " + group_id));
                    return "ErrorObjectNameExists";
                }
                #endregion

                #region Нельзя в группу а компании - только в поддгруппы
                // A group with parent_id 0 is a company root; objects may only be placed in its
                // subgroups.
                if (getGroupById(worker, group_id).parent_id == 0)
                {
                    worker.Add("Editing a object", lang.translate("ErrorObjectInCompany", "en-us"), ("Name: " + name + ", group_id: " + group_id));
                    return "ErrorObjectInCompany";
                }
                #endregion

                #region CambiarCompania
                // The current group is read before the update so the old company can be compared
                // with the new one. An unknown object gives "", and converting it throws into the
                // catch.
                var object_group_id = worker.SelectField("f_objects", "group_id", @"object_id=" + object_id, "");

                ulong comp_id = getCompanyByGroupId(worker, group_id).Uid; //Получение нового идентификатора компании

                ulong user_group_id = getUserGroupIdByUserId(worker, Id_User);
                // The user must be able to see both the object and the target company.
                if (!IsVisibleObject(worker, user_group_id, object_id) || !IsVisibleCompany(worker, user_group_id, comp_id))
                {
                    worker.Add("Editing a object", lang.translate("PermissionsNotEnough", "en-us"), ("object_id: " + object_id + ", group_id: " + group_id + ", name: " + name));
                    return "PermissionsNotEnough";
                }

                // The quota check and removal of the object's reference link run only when the
                // object moves to another company.
                if (getCompanyByGroupId(worker, System.Convert.ToUInt64(object_group_id)).Uid != comp_id) //если компании не совпадают
                {
                    #region Проверка на количество доступных объектов
                    if (!IsAdminServerByUserId(worker, Id_User))
                    {
                        //Узнаём значение всех объектов в компании
                        ulong cnt = getCountObjByGroupId(worker, getGroupIdCompany(worker, comp_id));
                        if (cnt > 0)
                        {
                            //Узнаём привязанные значение объектов в выбранной компании
                            //если = 0 - разрешаем
                            var maxObj = getMaxObjInCompany(worker, comp_id);
                            if (maxObj != 0 && cnt >= maxObj)
                            {
                                worker.AddError("Editing a object ", lang.translate("ErrorObjectMax", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id));
                                return "ErrorObjectMax";
                            }
                        }
                        else { }
                    }
                    #endregion

                    //УДАЛЕНИЕ (если существует) СВЯЗИ С ДРУГИМ ОБОРУДОВАНИЕМ virt
                    //для объекта привязанного к другому оборудованию (f_uniq_objects_ref)
                    //если связь (f_objects.object_id=f_uniq_objects_ref.object_id) - удалить из f_uniq_objects_ref
                    deleteRefertenceObj(worker, object_id);
                }
                #endregion Изменение компании

                //Проверка на существование уже объекта с таким IMEI и статусом протокола
                string protocol_id = worker.SelectField("f_objects", "protocol_id", "object_id=" + object_id);
                if (checkExistsObjectByIMEIAndProto(worker, object_id, imei, System.Convert.ToUInt32(protocol_id)))
                {
                    worker.AddError("Editing a object", lang.translate("ErrorProtocolAndImei", "en-us"), ("Name: " + name + ", imei: " + imei + ", group_id: " + group_id + ", protocol_id: " + protocol_id));
                    return "ErrorObjIMEIExists";
                }

                int x1 = -1;
                // Unlike CreateObject, last_change here comes from worker.SelectUTCdbTime.
                if (!isRNIS) x1 = worker.UpdateWhere(@"f_objects", new List<string>() { @"object_name", @"group_id", @"last_change", @"company_id", @"imei" },
                    new List<string>() { name, group_id.ToString(), worker.SelectUTCdbTime(), comp_id.ToString(), imei }, @"object_id=" + object_id);
                else x1 = worker.UpdateWhere(@"f_objects", new List<string>() { @"object_name", @"group_id", @"last_change", @"company_id", @"imei", @"distr_uid", @"owner_uid" },
                    new List<string>() { name, group_id.ToString(), worker.SelectUTCdbTime(), comp_id.ToString(), imei, rnis_distr, rnis_owner }, @"object_id=" + object_id);
                //не изменять таблицу f_d_(id_object) - только обновлять информацию по дополнительным параметрам 

                if (x1 > -1)
                {
                    worker.Add("Editing a object", "Object updated", ("object_id: " + object_id + ", group_id: " + group_id + ", name: " + name + ", imei: " + imei));
                    BaseManager.UserActionLog(worker, Id_User, 14, "", "object_id: " + object_id + ", group_id: " + group_id + ", name: " + name + ", imei: " + imei);
                    return ("Ok - id:" + object_id);
                }

                worker.Add("Editing a object", lang.translate("ErrorObjectUpdate", "en-us"), ("object_id: " + object_id + ", group_id: " + group_id + ", name: " + name));
                return "ErrorObjectUpdate";
            }
            catch (Exception ee)
            {
                // Every exception is logged and reported as "ErrorObjectUpdate".
                worker.Add("Editing a object", "Error!", ee.Message);
                worker.AddError(string.Format(@"ChangeObject({0},{1},{2})", object_id, name, group_id), ee);
                return "ErrorObjectUpdate";
            }
        }
    }    
}
