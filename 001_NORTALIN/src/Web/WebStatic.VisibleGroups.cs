/*
 * Turns database rows into the web-facing data of a tracking system: the movement runs of an
 * object's GPS sensor over a period, the groups a user group may see, lists of objects, and
 * object-and-sensor descriptions for alarms. Group visibility depends on the permission type that
 * FMUsers loads. Admin types get every group. A company admin gets the company's root group plus
 * its descendants, found by makingGroups. Other types get the groups listed in f_users_groups_vis
 * plus their descendants. getGroups and getGroupsByCompany then reshape that list with
 * groupsTransfiguration. Most methods log failures through worker.AddError and then return null or
 * an empty collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Alarms;

namespace NORTALIN.Web
{
    // Класс содержит различные типы статических методов для использования в web-ресурсах
    public static partial class WebStatic
    {
        /// <summary>
        /// Загрузка пробегов
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="object_id">ИД Объекта</param>
        /// <param name="gps_type_id">Тип GPS Датчика</param>
        /// <param name="From">Начало интервала</param>
        /// <param name="To">Конец интервала</param>
        /// <param name="minstoptime">минимальное время стоянки для детектирования нового пробега в секундах</param>
        public static ApiMoves getMoves(FMWork worker, ulong object_id, uint gps_type_id, DateTime From, DateTime To, int minstoptime)  //можно было бы отдавать один DateTime (смотреть до этой даты), но пока используем стабильный интерфейс
        {
            // oid is set before anything can fail, so the early returns and the final catch still
            // give the caller an ApiMoves that names the object but has no result string.
            ApiMoves rezMoves = new ApiMoves();
            rezMoves.oid = object_id;
            try
            {
                //1.Выбор GPS-сенсора.
                WebSimpleObjectSensors wos = null;
                // The sensor set of the object is stored as a serialized string in f_objects.wss;
                // an object without one has no GPS sensor to read, so an empty ApiMoves is
                // returned.
                string wss = worker.SelectField("f_objects", "wss", "object_id=" + object_id, "");
                if (string.IsNullOrEmpty(wss))
                    return rezMoves;
                wos = new WebSimpleObjectSensors(wss);
                // Only the first sensor of the requested GPS type is used, even if the object has
                // several of that type.
                WebSimpleSensor wssens = wos.getFirstSensorByType(gps_type_id);
                if (wssens == null)
                    return rezMoves;
                //2. Выбор всех точек пробегов.
                DataTable dtmoves = worker.SelectTable("f_sensor_stops", new System.Collections.Generic.List<string> { "p_time", "movement" }, "sensor_id=" + wssens.sid + " and p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To), "p_time", true, false, "");
                // The list is created only when the period has rows, so moves stays null for an
                // empty period unless step 4 creates it.
                if (dtmoves != null && dtmoves.Rows.Count > 0)
                    rezMoves.moves = new List<MovePoint>();
                MovePoint mtmp = null;
                //2,5(!!!важный). Проверяем в самое начало (фактически - перед началом выбранного периода). 
                //Если перед началом выбранного периода последней была точка движения, то пробег начинается с начала периода.
                try
                {
                    // Looks at a row that lies before From in the sensor's stop table; if that
                    // point was movement, a run is already under way when the period starts and is
                    // opened with From as its start.
                    DataRow prow = worker.SelectRow("f_sensor_stops", new List<string> { "p_time", "movement" }, "sensor_id=" + wssens.sid + " and p_time<" + worker.GetDateTime(From), "p_time", false, "");
                    if (prow != null)
                    {
                        string prev_mov = prow["movement"].ToString();
                        // A run carried in this way is only reported if the period itself has at
                        // least one row, because step 4 requires dtmoves to have rows.
                        if (prev_mov == "1")
                        {
                            mtmp = new MovePoint();
                            mtmp.dt = From;
                        }
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("WebStatic getMoves get earler, sensor_id=" + wssens.sid, ex);
                }
                // Starts empty so the first row is never treated as a repeat.
                string prev_type = "";
                //3.Последовательно перебираем точки и набиваем пробеги.
                if (dtmoves != null)
                {
                    for (int i = 0; i < dtmoves.Rows.Count; i++)
                    {
                        string type = dtmoves.Rows[i]["movement"].ToString();
                        // Repeated codes in a row are collapsed, so only the first 0 of a stop and
                        // the first 1 of a movement count; code 2 rows are always processed.
                        if (prev_type == type && prev_type != "2") //не храним промежуточные начала стоянок.
                            continue;
                        DateTime dt = Convert.ToDateTime(dtmoves.Rows[i]["p_time"]);

                        // With no open run only code 1 starts one; codes 0, 2 and 3 are ignored
                        // until movement is seen.
                        if (mtmp == null)//начало пробега
                        {
                            if (type == "1")
                                mtmp = new MovePoint() { dt = dt };
                        }
                        else
                        {
                            if (type == "0" || type == "1" || type == "3")
                            {//нашли стоянку - сохраняем пробег.
                                // A pending stop start in ldt becomes a real stop once the next
                                // point is more than minstoptime after it. Code 3 closes the run
                                // at once. Example with minstoptime=300: 1 at 10:00, 0 at 10:05, 1
                                // at 10:20 gives a gap of 900 > 300, so a run of 300 s
                                // (10:00-10:05) is saved and a new run opens at 10:20. If the
                                // third point were at 10:07, the gap of 120 s would be too short,
                                // the else-branch would clear ldt and the run would continue.
                                if ((mtmp.ldt > DateTime.MinValue && (dt - mtmp.ldt).TotalSeconds > minstoptime) || type == "3")
                                {
                                    //сохраняем пробег.
                                    if (mtmp.ldt > DateTime.MinValue)
                                        mtmp.duration = (int)(mtmp.ldt - mtmp.dt).TotalSeconds;
                                    else
                                        mtmp.duration = (int)(dt - mtmp.dt).TotalSeconds; //если mtmp.ldt не был проставлен, то фиксируем пробег до тех пор когда встали.
                                    rezMoves.moves.Add(mtmp);
                                    // When the closing point is itself movement it becomes the
                                    // start of the next run; a closing 0 or 3 leaves no run open.
                                    mtmp = type == "1" ? new MovePoint() { dt = dt } : null; // точка движения после стоянки - начало следующего пробега
                                }
                                else if (type == "0" && mtmp.ldt == DateTime.MinValue) //начало стоянки
                                    mtmp.ldt = dt;
                                else if (type == "1") //движение возобновилось после короткой стоянки
                                    mtmp.ldt = DateTime.MinValue;
                            }

                            // в спец случае, когда в f_sensor_stops pid=2 = это event_start и надо брать до предыдущего события прежде чем создавать новый по тому же event.
                            if (i > 0 && type == "2")
                            {//спец случай - если последняя точка (от 2 эвента) непоследняя - нетекущая или в 2 события отличные по времени идут друг за другом - сохраняем ее.
                                // A code 2 row with a minimal time is skipped, and the continue
                                // also bypasses the prev_type update at the end of the loop.
                                if (dt == DateTime.MinValue)
                                {//Сделаем пропуск данной точки.
                                    continue;
                                }
                                // A run is closed on a code 2 row only when it ends a chain of
                                // code 2 rows: the next row is a different code, or this is the
                                // last row of the period. Its end is the pending stop start if
                                // there is one, otherwise this row's time.
                                if ((i < dtmoves.Rows.Count - 1 && dtmoves.Rows[i + 1]["movement"].ToString() != "2") //следующая точка - не событие 2
                                    || i == dtmoves.Rows.Count - 1) //(13.01.2016) - нашлись случаи, когда нет даже одной таки точки за выбранный период, на котором будем показывать пробеги
                                {
                                    if (mtmp.ldt > DateTime.MinValue)
                                        mtmp.duration = (int)(mtmp.ldt - mtmp.dt).TotalSeconds;
                                    else
                                        mtmp.duration = (int)(dt - mtmp.dt).TotalSeconds; //если mtmp.ldt не был проставлен, то фиксируем пробег до тех пор когда встали.
                                    rezMoves.moves.Add(mtmp);
                                    // After a code 2 close no run stays open, so only a later code
                                    // 1 row can start the next one.
                                    mtmp = null;
                                }
                            }
                        }
                        // prev_type holds the last processed code; skipped repeats and the code 2
                        // minimal-time skip leave it unchanged.
                        prev_type = type;
                    }
                }
                //4 финал - добиваем последний пробег - т.е. timenow - последняя точка пробега.
                if (mtmp != null && dtmoves != null && dtmoves.Rows.Count > 0)
                {
                    // The list may still be null here when the only open run came from the step
                    // 2.5 check.
                    if (rezMoves.moves == null)
                        rezMoves.moves = new List<MovePoint>();
                    //4,5. Предусловие - mtmp.ldt>MinValue - означает что завершили стоянку => текущий пробег это начало движения - mtmp.dt, и движения до конца периода.
                    //4,7. else (если не промежуточное начало стоянки) - находим точку, из f_движ, которая больше чем mtmp.dt (т.е. mtmp.dt+1d).
                    if (mtmp.ldt == DateTime.MinValue)
                    {
                        try
                        {
                            //Берём первую точку объекта после начала пробега; если её нет - пробег длится minstoptime.
                            DataRow row = worker.SelectRow("f_d_" + object_id, new System.Collections.Generic.List<string> { "p_time" }, "p_time>" + worker.GetDateTime(mtmp.dt), "p_time", true, "");
                            if (row != null)
                                mtmp.ldt = Convert.ToDateTime(row["p_time"]);
                            else
                                mtmp.ldt = mtmp.dt.AddSeconds(minstoptime);
                        }
                        catch (Exception ex)
                        {
                            worker.AddError("WebStatic getMoves get last, sensor_id=" + wssens.sid, ex);
                            //продолжаем работу не стопорясь: таблицы часто пустые или их нет.
                        }
                    }
                    // The open run's end is capped at the current UTC time, so a point time in the
                    // future cannot stretch its duration.
                    if (mtmp.ldt > DateTime.UtcNow)
                        mtmp.ldt = DateTime.UtcNow;
                    // For an open run that had a pending stop, the run ends at that stop start;
                    // otherwise it ends at the time found in the steps above.
                    mtmp.duration = (int)(mtmp.ldt - mtmp.dt).TotalSeconds;
                    rezMoves.moves.Add(mtmp);
                }
                // "Ok" is set only when every step completed; early exits and the outer catch
                // leave result unset.
                rezMoves.result = "Ok";
                return rezMoves;
            }
            catch (Exception ex)
            {
                // Any failure outside the two inner try blocks ends here and returns the partly
                // filled rezMoves.
                worker.AddError("WebStatic getMoves. object_id=" + object_id, ex);
            }
            return rezMoves;
        }

        /// <summary>
        /// Returns the f_groups rows whose id is among the visible groups. They are built fresh
        /// from the table, so parent_id keeps its stored value and no child groups are added,
        /// unlike getGroups.
        /// </summary>
        public static System.Collections.Generic.List<Fgroup> getGroupsNoChanged(FMWork worker, ulong id_group_user)
        {
            List<Fgroup> list = new List<Fgroup>();

            try
            {
                // If getVisibleGroups returns null, the vgr.Count access below throws, and the
                // catch returns an empty list.
                List<Fgroup> vgr = getVisibleGroups(worker, id_group_user); //перегруженная функция
                DataTable alldata = worker.SelectTable("f_groups", false, "");
                // The output follows f_groups row order, not the order of vgr; the inner loop is a
                // linear search, so the cost is rows × visible groups.
                foreach (DataRow r in alldata.Rows)
                {
                    ulong id_group = Convert.ToUInt64(r["group_id"].ToString());
                    bool isVisible = false;
                    for (int i = 0; i < vgr.Count; i++)
                        if (vgr[i].group_id == id_group)
                        {
                            isVisible = true;
                            break;
                        }
                    if (isVisible)
                        list.Add(new Fgroup(r, true));
                }
                
            }
            catch (Exception ex)
            {
                worker.AddError("WebStatic getGroups()", ex);
                // An empty list, not null, is returned on failure, while getGroups returns null.
                return new List<Fgroup>();
            }
            return list;
        }

        /// <summary>
        /// Loads every group and the visible subset, then passes both to groupsTransfiguration;
        /// null means loading or reshaping failed.
        /// </summary>
        public static System.Collections.Generic.List<NORTALIN.Base.Fgroup> getGroups(FMWork worker, ulong id_group_user)
        {
            try
            {
                List<Fgroup> allGroups = getGroupsAll(worker);
                List<Fgroup> vgr = getVisibleGroups(worker, id_group_user); //перегруженная функция
                // allGroups is used only for ranks and for finding children; the returned list is
                // vgr, changed in place and extended.
                return groupsTransfiguration(allGroups, vgr, worker);
            }
            catch (Exception ex)
            {
                worker.AddError("WebStatic getGroups()", ex);
                // Callers must handle null, which differs from the empty list returned by
                // getGroupsNoChanged.
                return null;
            }
        }

        /// <summary>
        /// The same as getGroups, but visibility is limited to current_company through
        /// getVisibleGroupsByCompany, which can return null for a company admin asking about
        /// another company.
        /// </summary>
        public static System.Collections.Generic.List<NORTALIN.Base.Fgroup> getGroupsByCompany(FMWork worker, ulong id_group_user, ulong current_company)
        {
            try
            {
                List<Fgroup> allGroups = getGroupsAll(worker);
                List<Fgroup> vgr = getVisibleGroupsByCompany(worker, id_group_user, current_company); //перегруженная функция
                // A null vgr makes groupsTransfiguration throw inside its own try, so the caller
                // gets null from there.
                return groupsTransfiguration(allGroups, vgr, worker);
            }
            catch (Exception ex)
            {
                worker.AddError("WebStatic getGroupsByCompany()", ex);
                return null;
            }
        }

        /// <summary>
        /// Reshapes a visible-group list into a closed tree. Groups whose parent is not visible
        /// become top level, then descendants from AllGroups are added. The Fgroup objects in
        /// Groups are changed in place.
        /// </summary>
        private static List<Fgroup> groupsTransfiguration(List<Fgroup> AllGroups, List<Fgroup> Groups, FMWork work)
        {
            try
            {

                int lastRank = 1000;
                Fgroup rootGroup = new Fgroup();
                for (int i = 0; i < Groups.Count; i++)
                {
                    int rank = getRankForGroup(Groups[i].group_id, AllGroups, 0);
                    if (rank < lastRank)
                    {
                        lastRank = rank;
                        rootGroup = Groups[i];
                    }
                }

                // For each group, checks whether its parent is also in the list; the check is
                // quadratic in the number of visible groups.
                for (int i = 0; i < Groups.Count; i++)
                {
                    bool gotParent = false;
                    for (int j = 0; j < Groups.Count; j++)
                        if (Groups[i].parent_id == Groups[j].group_id)
                        {
                            gotParent = true;
                            break;
                        }
                    // A parent_id of 0 is what getRankForGroup treats as a root, so a group whose
                    // real parent is hidden is shown at top level instead of pointing at a group
                    // the user cannot see.
                    if (!gotParent)
                        Groups[i].parent_id = 0;
                }
                // This runs after the parent fix, so the groups added from AllGroups keep their
                // original parent_id, which always refers to a group already in the list.
                Groups = AddChildGroups(Groups, AllGroups);

                return Groups;
            }
            catch (Exception ex)
            {
                work.AddError("groupsTransfiguration", ex);
                return null;
            }
        }

        /// <summary>
        /// Counts how many parent hops lead from group_id to a group with parent_id 0, or to an id
        /// missing from AllGroups. Example: A(parent 0) ← B ← C gives rank 0 for A, 1 for B and 2
        /// for C.
        /// </summary>
        private static int getRankForGroup(ulong group_id, List<Fgroup> AllGroups, int k)
        {
            Fgroup gr = getGroup(group_id, AllGroups);
            if (gr == null)
                return k;
            else if (gr.parent_id == 0)
                return k;

            // k counts the hops taken so far and is returned unchanged at the stopping point.
            k++;
            return getRankForGroup(gr.parent_id, AllGroups, k);
        }

        /// <summary>
        /// A linear search that returns the first group with the id, or null when none matches or
        /// list is null.
        /// </summary>
        public static Fgroup getGroup(ulong group_id, List<Fgroup> list)
        {
            try
            {
                foreach (Fgroup group in list)
                    if (group.group_id == group_id)
                        return group;
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Appends to Groups every group in AllGroups whose parent is already in Groups, and
        /// repeats until no new child is found. It returns the same list instance.
        /// </summary>
        private static List<Fgroup> AddChildGroups(List<Fgroup> Groups, List<Fgroup> AllGroups)
        {
            try
            {
                for (int i = 0; i < Groups.Count; i++)
                {
                    // Groups.Count is read again on each outer pass, so groups appended during the
                    // scan are themselves searched for children.
                    for (int j = 0; j < AllGroups.Count; j++)
                        if (Groups[i].group_id == AllGroups[j].parent_id)
                            if (!IsContainsInGroups(Groups, AllGroups[j].group_id))
                            {
                                Groups.Add(AllGroups[j]);
                                // The recursive call rescans from the start after each addition.
                                // IsContainsInGroups stops any id from being added twice, so the
                                // list can grow by at most AllGroups.Count entries and the
                                // recursion ends.
                                AddChildGroups(Groups, AllGroups);
                            }
                }
                return Groups;
            }
            catch { return Groups; }
        }

        /// <summary>
        /// A linear search by group_id, used to keep AddChildGroups free of duplicates.
        /// </summary>
        private static bool IsContainsInGroups(List<Fgroup> groups, ulong id)
        {
            try
            {
                for (int i = 0; i < groups.Count; i++)
                    if (groups[i].group_id == id)
                        return true;
                return false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Builds full Fgroup objects from every f_groups row in table order; an empty list means
        /// either no groups or a failure that was logged.
        /// </summary>
        public static System.Collections.Generic.List<NORTALIN.Base.Fgroup> getGroupsAll(FMWork worker)
        {
            List<Fgroup> list = new List<Fgroup>();

            try
            {
                DataTable groupTable = worker.SelectTable("f_groups", false, "");
                foreach (DataRow row in groupTable.Rows)
                {
                    // The true flag is used for rows that hold all columns, as in the other
                    // full-row loads here; getGroupsAllHash passes false with only the id columns.
                    Fgroup gr = new Fgroup(row, true);
                    list.Add(gr);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("WebStatic getGroupsAll()", ex);
                // Rows already built are thrown away on failure, so callers never get a partial
                // list.
                return new List<Fgroup>();
            }
            return list;
        }

        /// <summary>
        /// Maps group_id to a light Fgroup that holds only its id and parent.
        /// </summary>
        public static System.Collections.Hashtable getGroupsAllHash(FMWork worker)
        {
            Hashtable rez = new Hashtable();

            try
            {
                // Only group_id and parent_id are selected, which is why Fgroup is built with
                // false below.
                DataTable groupTable = worker.SelectTable("f_groups",
                    new List<string>() { "group_id", "parent_id" }, false, "");
                foreach (DataRow row in groupTable.Rows)
                {
                    Fgroup gr = new Fgroup(row, false);
                    // Keys are boxed ulong values; Hashtable matches keys with Equals, so lookups
                    // must also pass a ulong, not an int or a long with the same value. A repeated
                    // group_id keeps the last row.
                    rez[gr.group_id] = gr;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("WebStatic getGroupsAll() - hashtable", ex);
                return new Hashtable();
            }
            return rez;
        }

        /// <summary>
        /// Resolves the visible object ids for the user group first, then builds their descriptions
        /// without the extra telephone property.
        /// </summary>
        public static System.Collections.Generic.List<WebSimpleObjectInfo> getWebSimleObjects(FMWork worker, ulong id_group_user)
        {
            // getVisibleObjects is used here with fmPermisType.NotSetted as its permission
            // argument.
            List<UInt64> vis_objs = getVisibleObjects(worker, id_group_user);
            return getWebSimleObjects(worker, id_group_user, vis_objs);
        }

        /// <summary>
        /// Builds WebSimpleObjectInfo entries for the given visible ids, in f_objects row order;
        /// when additProperty is true, property data from f_properties is also passed into the fill
        /// of each object.
        /// </summary>
        public static System.Collections.Generic.List<WebSimpleObjectInfo> getWebSimleObjects(FMWork worker, ulong id_group_user, List<UInt64> vis_objs, bool additProperty = false)
        {
            List<WebSimpleObjectInfo> list = new List<WebSimpleObjectInfo>();
            // An empty id list returns at once, so no query is built with an empty IN list.
            if (vis_objs.Count == 0)
                return list;

            try
            {
                // если объектов меньше 200 - ограничиваем выборку условием, иначе выбираем всю таблицу.
                string condition = "";
                // Below 200 ids the query is narrowed with an IN list; from 200 on the whole table
                // is read and filtered in memory by the hash set below. Example: ids 3,8 give
                // "object_id in (3,8)".
                if (vis_objs.Count < 200)
                {
                    condition = "object_id in (" + string.Join(",", vis_objs) + ")";
                }

                DataTable olist = null;
                // When isRNIS is set, two more owner columns are read and no condition is passed,
                // so the whole table is always loaded in that mode.
                if(!isRNIS)
                    olist = worker.SelectTable("f_objects", new List<string>
                    { "object_id", "group_id", "object_name", "imei", "block_reason", "company_id", "protocol_id", "wsp" }, condition, false, "");
                else
                    olist = worker.SelectTable("f_objects", new List<string>
                    { "object_id", "group_id", "object_name", "imei", "block_reason", "company_id", "owner_uid", "distr_uid", "protocol_id", "wsp" }, false, "");

                //формирование таблицы доп полей:
                DataTable tableAdd = null;

                // Without additProperty, tableAdd stays null and FillobjProps receives null.
                if (additProperty) // если передаем эту проперти - заполняем
                {
                    tableAdd = worker.SelectTable("f_properties", new List<string> { "key", "value", "object_id" },
                         "key=tel_number", false, "");
                }

                // The hash set makes each membership test constant time; the set also filters the
                // rows when no condition narrowed the query.
                HashSet<ulong> hvis_objs = new HashSet<ulong>(vis_objs); //хеш-ёлочка - повышает скорость
                foreach (DataRow r in olist.Rows)
                {
                    ulong object_id = UInt64.Parse(r["object_id"].ToString());

                    // Rows outside the visible set are skipped before any other column is parsed,
                    // so their bad data cannot fail the call.
                    if (!hvis_objs.Contains(object_id)) continue;

                    WebSimpleObjectInfo wobj = new WebSimpleObjectInfo();
                    wobj.object_id = object_id;
                    wobj.group_id = UInt64.Parse(r["group_id"].ToString());
                    // A missing or unparsable company_id is ignored and leaves company_id at its
                    // default.
                    try
                    {
                        wobj.company_id = UInt64.Parse(r["company_id"].ToString());
                    }
                    catch { }
                    wobj.name = r["object_name"].ToString();
                    wobj.imei = r["imei"].ToString();
                    // block_reason NULL leaves blockType unset; any non-numeric value is stored as
                    // 0.
                    if (!Convert.IsDBNull(r["block_reason"]))
                    {
                        int bt = 0;
                        if (Int32.TryParse(r["block_reason"].ToString(), out bt))
                            wobj.blockType = bt;
                        else
                            wobj.blockType = 0;
                    }
                    if (isRNIS)
                    {
                        wobj.owner_uid = UInt64.Parse(r["owner_uid"].ToString());
                        wobj.distr_uid = UInt64.Parse(r["distr_uid"].ToString());
                    }

                    // TryParse writes 0 into proto_id when protocol_id is empty or not a number.
                    UInt64.TryParse(r["protocol_id"].ToString(), out wobj.proto_id);

                    //Пропертиз:
                    string res_str = r["wsp"].ToString();
                    if (!string.IsNullOrEmpty(res_str))
                    {
                        // Extra display properties come from the serialized wsp column; rows with
                        // an empty wsp keep only the basic fields.
                        WebSimpleProperties wsp = new WebSimpleProperties(res_str);
                        wsp.FillobjProps(wobj, tableAdd);
                    }

                    list.Add(wobj);
                }
            }
            catch (Exception ex)
            {
                // A failure in any row, such as an unparsable object_id, group_id or owner id,
                // discards the whole list, not just that row.
                worker.AddError("WebStatic getWebSimleObjects()", ex);
                return new List<WebSimpleObjectInfo>();
            }
            return list;
        }

        /// <summary>
        /// Builds alarm descriptions (name, time zone and sensors with icons) for every visible
        /// object. The set of f_objects rows read depends on the user's permission type.
        /// </summary>
        public static System.Collections.Generic.List<fmAlarmObject> getAlarmSimpleObjects(FMWork worker, ulong id_group_user)
        {
            List<fmAlarmObject> list = new List<fmAlarmObject>();

            try
            {
                DateTime DTT = DateTime.Now;
                List<ulong> vis_objs = getVisibleObjects(worker, id_group_user);

                DataTable olist = new DataTable();
                // Throws if the permission and company cannot be loaded, and the catch then
                // returns an empty list.
                FMUsers.fmPermissAndCompany pac = FMUsers.fmPermissAndCompany.LoadByGroupsUserId(worker, id_group_user);
                List<string> companyTimeZones = new List<string>();
                // Server admins read all objects and company admins read only their own company.
                // For any type not handled in these branches, olist stays an empty DataTable and
                // the result is empty.
                if (pac.Permiss.Type == fmPermisType.Admin_Server)
                {
                    olist = worker.SelectTable("f_objects", new List<string> { "object_id", "object_name", "company_id" }, false, "");
                }
                if (pac.Permiss.Type == fmPermisType.Admin_Company)
                {
                    olist = worker.SelectTable("f_objects", new List<string> { "object_id", "object_name", "company_id" },
                        "company_id=" + pac.Company.Uid, false, "");
                }
                // These types see objects of the companies that getCompanyIDsByCustom returns;
                // with no companies, olist stays empty.
                if (pac.Permiss.Type == fmPermisType.Custom || pac.Permiss.Type == fmPermisType.Dealer || pac.Permiss.Type == fmPermisType.User_Exp || pac.Permiss.Type == fmPermisType.Operator)
                {
                    List<ulong> comp_ids = getCompanyIDsByCustom(worker, id_group_user);
                    if (comp_ids.Count > 0)
                    {
                        // Up to 100 companies, an OR chain narrows the query; above that the whole
                        // table is read and only vis_objs filters it.
                        if (comp_ids.Count <= 100)
                        {
                            string condition2 = "";
                            for (int i = 0; i < comp_ids.Count; i++)
                            {
                                // Builds "company_id=a or company_id=b ...". Example: ids 5 and 7
                                // give "company_id=5 or company_id=7".
                                if (condition2 == "") condition2 = "company_id=" + comp_ids[i].ToString();
                                else condition2 = condition2 + " or company_id=" + comp_ids[i].ToString();
                            }
                            olist = worker.SelectTable("f_objects", new List<string> { "object_id", "object_name", "company_id" }, condition2, false, "");
                        }
                        else olist = worker.SelectTable("f_objects", new List<string> { "object_id", "object_name", "company_id" }, false, "");
                    }
                }

                // The join keeps only sensors that have a row in f_events_sensors, so sensors not
                // linked there never show in alarms.
                DataTable olist2 = worker.SelectTable(new List<string> { "f_events_sensors", "f_sensors" },
                 new List<string> { "f_sensors.sensor_id", "f_sensors.sensor_name", "f_sensors.object_id",  //наименование датчика
                     "f_sensors.icon", "f_sensors.sensor_type_id" },                                        //наименование иконки.
                 "f_events_sensors.sensor_id=f_sensors.sensor_id", false, "");

                // All three lookup tables are loaded once, before the object loop, and then
                // searched in memory with DataTable.Select for each object.
                DataTable olist3 = worker.SelectTable("f_sensors_types", new List<string> { "sensor_type_id", "sensor_icon" }, false, "");

                // A company's notify_tz becomes the time zone of each of its objects; an empty
                // value keeps the default of fmAlarmObject.
                DataTable olist4 = worker.SelectTable("f_users_company", new List<string> { "users_company_id", "notify_tz" }, false, "");

                // Objects keep f_objects row order; vis_objs is a List, so each Contains check is
                // a linear scan.
                foreach (DataRow r in olist.Rows)
                {
                    ulong object_id = UInt64.Parse(r["object_id"].ToString());
                    if (!vis_objs.Contains(object_id)) continue;

                    fmAlarmObject al = new fmAlarmObject();
                    al.uid = object_id;
                    al.name = r["object_name"].ToString(); //назначили объекту его имя, для того чтобы можно было его глазами видеть (в интерфейсе) для отладки.
                    try
                    {
                        // The lookup is wrapped on its own, so a bad company_id only leaves the
                        // time zone unset.
                        DataRow[] l4 = olist4.Select("users_company_id=" + r["company_id"].ToString());
                        if (l4 != null && l4.Length > 0 && l4[0]["notify_tz"].ToString().Length > 0) al.timeZoneName = l4[0]["notify_tz"].ToString();
                    }
                    catch { }
                    // DataTable.Select returns an empty array, not null, when nothing matches, so
                    // objects without event sensors are still added, with an empty sensor list.
                    DataRow[] l = olist2.Select("object_id=" + object_id.ToString()); //выборка всех датчиков для конретного object_id.
                    if (l != null)
                    {
                        foreach (DataRow r1 in l)
                        {
                            fmAlarmSensor alsensor = new fmAlarmSensor();
                            alsensor.name = r1["sensor_name"].ToString();         //Добавление имени датчика.
                            alsensor.uid = Convert.ToUInt64(r1["sensor_id"]);     //Добавление uid.
                            try //пробуем вычислить иконку датчика:
                            {   //1) если в f_sensors указана персональная для датчика - берем ее.
                                // A sensor's own icon wins; only when it is NULL or empty is the
                                // default icon of its sensor type used.
                                if (!Convert.IsDBNull(r1["icon"]) && !string.IsNullOrEmpty(r1["icon"].ToString()))
                                    alsensor.iconName = r1["icon"].ToString();
                                else try
                                    {//2) если нет - ищем основную иконку для данного типа датчика.
                                        // Type lookup errors are swallowed, so such a sensor is
                                        // added with no icon.
                                        DataRow[] l3 = olist3.Select("sensor_type_id=" + r1["sensor_type_id"].ToString());
                                        if (l3 != null && l3.Length > 0 && !Convert.IsDBNull(l3[0]["sensor_icon"]))
                                            alsensor.iconName = l3[0]["sensor_icon"].ToString();
                                    }
                                    catch { }
                            }
                            catch { }
                            al.sensors.Add(alsensor);
                        }
                        // The object is added after all its sensors are attached.
                        list.Add(al);
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("WebStatic getAlarmSimpleObjects()", ex);
                // Any failure outside the per-row try blocks returns an empty list, even if some
                // objects were already built.
                return new List<fmAlarmObject>();
            }
            return list;
        }
        /// <summary>
        /// Выборка простых сведений об объекте для использования как FM.Object в части оповещений
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="obj_uid"></param>
        /// <returns></returns>
        public static fmAlarmObject getAlarmSimpleObject(FMWork worker, ulong obj_uid)
        {
            // Returns one object's alarm description, or null if the object row is missing or
            // loading fails.
            fmAlarmObject rez = null;
            try
            {
                // Reads only the row of obj_uid; the loop below stops after the first row it
                // handles.
                DataTable olist = worker.SelectTable("f_objects", new List<string> { "object_id", "object_name", "company_id" }, "object_id=" + obj_uid.ToString(), false, "");
                foreach (DataRow r in olist.Rows)
                {
                    ulong object_id = UInt64.Parse(r["object_id"].ToString());

                    fmAlarmObject al = new fmAlarmObject();
                    al.uid = object_id;
                    al.name = r["object_name"].ToString(); //назначили объекту его имя, для того чтобы можно было его глазами видеть (в интерфейсе) для отладки.
                    try
                    {
                        // The company time zone is read with a single-field query; an empty value
                        // or an error leaves the default.
                        string tz = worker.SelectField("f_users_company", "notify_tz", "users_company_id=" + r["company_id"].ToString(), "");
                        if (!string.IsNullOrEmpty(tz)) al.timeZoneName = tz;
                    }
                    catch { }

                    // The sensors are joined with their type row so the type icon comes back in
                    // the same row. Sensors whose type has no f_sensors_types row are left out by
                    // the join condition.
                    DataTable olist2 = worker.SelectTable(
                        new List<string> { "f_sensors", "f_sensors_types" },
                        new List<string> { "f_sensors.sensor_id"
                                    , "f_sensors.sensor_name"   //наименование датчика 
                                    , "f_sensors_types.sensor_icon"  //наименование иконки.
                                    , "f_sensors.icon" }
                        , "f_sensors.object_id=" + object_id.ToString()
                        + " and f_sensors.sensor_type_id=f_sensors_types.sensor_type_id", "f_sensors.sensor_id", false, false, "");
                    // rez is set only inside this check, so if the sensor query gives null, the
                    // loop goes on to the next object row, if any.
                    if (olist2 != null)
                    {
                        foreach (DataRow r1 in olist2.Rows)
                        {
                            fmAlarmSensor alsensor = new fmAlarmSensor();
                            alsensor.name = r1["sensor_name"].ToString();         //Добавление имени датчика.
                            alsensor.uid = Convert.ToUInt64(r1["sensor_id"]);     //Добавление uid.
                            try //пробуем вычислить иконку датчика:
                            {   //1) если в f_sensors указана персональная для датчика - берем ее.
                                if (!Convert.IsDBNull(r1["icon"]) && !string.IsNullOrEmpty(r1["icon"].ToString()))
                                    alsensor.iconName = r1["icon"].ToString();
                                else if (!Convert.IsDBNull(r1["sensor_icon"]))
                                    alsensor.iconName = r1["sensor_icon"].ToString();
                            }
                            catch (Exception ex)
                            {
                                worker.AddError("getAlarmSimpleObject load sensors", ex);
                            }
                            al.sensors.Add(alsensor);
                        }
                        // The object is returned even with zero sensors.
                        rez = al;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("WebStatic.getAlarmSimpleObject. oid: " + obj_uid, ex);
                // Errors return null, the same value as a missing object, so callers cannot tell
                // the two apart.
                return null;
            }
            return rez;
        }


        /// Выборка списка видимых групп.
        public static System.Collections.Generic.List<Fgroup> getVisibleGroups(FMWork worker, ulong id_group_user)
        {
            try
            {
                List<Fgroup> list = new List<Fgroup>();

                DataTable dtgroups = new DataTable();
                // Without a permission record there is nothing to base visibility on, so null is
                // returned.
                FMUsers.fmPermissionsClass pclass = FMUsers.fmPermissionsClass.LoadByGroupsUserId(worker, id_group_user, "");
                if (pclass == null) return null;
                List<Fgroup> allGroups = getGroupsAll(worker);
                // For these permission types the full group list from getGroupsAll is returned
                // unchanged, with the same objects and order.
                if (pclass.Type == fmPermisType.Admin_Server || pclass.Type == fmPermisType.RNIS_analithic
                    || pclass.Type == fmPermisType.RNIS_chiefe || pclass.Type == fmPermisType.RNIS_operator)
                {
                    //решили если пользователь имеет такого рода разрешения, то отдаем такой же список групп, что и без ограничений
                    return allGroups;
                }
                else
                {
                    if (pclass.Type == fmPermisType.Admin_Company)
                    {
                        // The company admin's root group is found through the user group's
                        // company: f_users_groups gives the company, f_users_company gives its
                        // root group id, and the group row follows from that id.
                        Fgroup muser = new Fgroup(worker.SelectRow(
                            new List<string> { "f_users_groups as g", "f_users_company as c", "f_groups as gr" },
                            new List<string> { "gr.*" }, "gr.group_id=c.users_company_group and g.users_company_id=c.users_company_id and g.users_groups_id=" + id_group_user, ""), true);
                        list.Add(muser);
                        List<Fgroup> childs = makingGroups(worker, muser.group_id, allGroups);
                        if (childs != null)
                            for (int k = 0; k < childs.Count; k++)
                                list.Add(childs[k]);
                        return list;
                    }
                    else //работаем по стандартной схеме
                    {
                        // Standard users get the groups linked to their user group in the
                        // visibility table; each group counts together with its whole subtree.
                        dtgroups = worker.SelectTable(
                                        new List<string> { "f_users_groups_vis as v", "f_groups as g" },
                                        new List<string> { "g.*" },
                                        "v.groups_id=g.group_id and v.users_groups_id=" + id_group_user, false, "");

                        // The set keeps each group once when subtrees overlap or a group is listed
                        // both directly and as a descendant; the first place it appears wins.
                        HashSet<UInt64> hset = new HashSet<ulong>();

                        for (int i = 0; i < dtgroups.Rows.Count; i++)
                        {
                            Fgroup group = new Fgroup(dtgroups.Rows[i], true);

                            if (hset.Contains(group.group_id)) continue;
                            list.Add(group);
                            hset.Add(group.group_id);//избавляемся от повторяющихся групп.

                            // Descendants come from the in-memory allGroups, not from further
                            // queries. Each visible group is followed in the result by those of
                            // its descendants not yet seen.
                            List<Fgroup> childs = makingGroups(worker, group.group_id, allGroups);
                            for (int k = 0; k < childs.Count; k++)
                            {
                                if (hset.Contains(childs[k].group_id)) continue;//пропускаем уже добавленные группы
                                list.Add(childs[k]);
                                hset.Add(childs[k].group_id);
                            }
                        }
                        return list;
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getVisibleGroups in WebStatic.cs", ex);
                // null signals failure to every caller; getGroups and getGroupsByCompany pass it
                // on into groupsTransfiguration.
                return null;
            }
        }

        /// <summary>
        /// Same as the four-argument form, but all groups are loaded inside it.
        /// </summary>
        public static System.Collections.Generic.List<Fgroup> getVisibleGroupsByCompany(FMWork worker, ulong id_group_user, ulong current_company)
        {
            return getVisibleGroupsByCompany(worker, id_group_user, current_company, null);
        }

        /// <summary>
        /// allGroups lets a caller that already holds the full group list avoid loading it again;
        /// null means load it here.
        /// </summary>
        public static System.Collections.Generic.List<Fgroup> getVisibleGroupsByCompany(FMWork worker, ulong id_group_user, ulong current_company, List<Fgroup> allGroups)
        {
            try
            {
                List<Fgroup> list = new List<Fgroup>();

                DataTable dtgroups = new DataTable();
                FMUsers.fmPermissionsClass pclass = FMUsers.fmPermissionsClass.LoadByGroupsUserId(worker, id_group_user, "");
                if (pclass == null) return null;
                List<Fgroup> allgr;
                // allgr is used only by makingGroups to find descendants.
                if (allGroups != null)
                    allgr = allGroups;
                else
                    allgr = getGroupsAll(worker);

                if (pclass.Type == fmPermisType.Admin_Company || pclass.Type == fmPermisType.Admin_Server || pclass.Type == fmPermisType.RNIS_analithic
                    || pclass.Type == fmPermisType.RNIS_chiefe || pclass.Type == fmPermisType.RNIS_operator)
                {
                    // A company admin may only ask about their own company; for any other company
                    // null is returned, while the other admin types can ask for any company.
                    if (pclass.Type == fmPermisType.Admin_Company)
                        if (getCompanyIDByGroupId(worker, id_group_user) != current_company) return null; //чужая компания - ничего не отдаём, утечки инфы нет.
                    // For every admin type that gets this far, the result is the root group of
                    // current_company plus all its descendants.
                    Fgroup muser = new Fgroup(worker.SelectRow(
                                    new List<string> { "f_users_company as c", "f_groups as gr" },
                                    new List<string> { "gr.*" }, "gr.group_id=c.users_company_group and c.users_company_id=" + current_company, ""), true);
                    list.Add(muser);
                    List<Fgroup> childs = makingGroups(worker, muser.group_id, allgr);
                    for (int k = 0; k < childs.Count; k++)
                        list.Add(childs[k]);
                    return list;
                }
                // Other users start from their listed visible groups, each checked against
                // current_company before it and its subtree are added.
                dtgroups = worker.SelectTable(
                                new List<string> { "f_users_groups_vis as v", "f_groups as g" },
                                new List<string> { "g.*" },
                                "v.groups_id=g.group_id and v.users_groups_id=" + id_group_user, false, "");

                for (int i = 0; i < dtgroups.Rows.Count; i++)
                {
                    // Unlike getVisibleGroups, no set tracks ids already added, so a group reached
                    // from two listed groups appears twice in the result.
                    Fgroup gr = new Fgroup(dtgroups.Rows[i], true);
                    //так как во фронэнде смотрим на все группы, надо пофильтровать группы пользователя, по его компании
                    if (!IsGroupInCompany(worker, gr.group_id, current_company)) continue;

                    list.Add(gr);
                    List<Fgroup> childs = makingGroups(worker, gr.group_id, allgr);
                    for (int k = 0; k < childs.Count; k++)
                        list.Add(childs[k]);
                }
                // An empty list means the user has no visible groups in this company, while null
                // means a failure or a foreign company.
                return list;
            }
            catch (Exception ex)
            {
                worker.AddError("getVisibleGroupsByCompany in WebStatic.cs", ex);
                return null;
            }
        }

        /// <summary>
        /// Проверяет, принадлежит ли группа объектов компании (корневая группа - группа компании)
        /// </summary>
        public static bool IsGroupInCompany(FMWork worker, ulong id_group, ulong id_company)
        {
            // Equality with id_company is the whole check; getCompanyIdByGroupId supplies the
            // company of the group.
            return getCompanyIdByGroupId(worker, id_group) == id_company;
        }

        /// <summary>
        /// Данная рекурсивная функция выполняет выборку из list
        /// списка групп (предназначенного для ограничения доступа к объектам)
        /// в приоритетном порядке.
        /// Будет загружена группа (group_id - указанный в функции)
        /// и все его группы под-группы, указанные в списке list.
        /// </summary>
        private static List<Fgroup> makingGroups(FMWork worker, ulong id_group, List<Fgroup> list)
        {
            try
            {
                // Returns all descendants of id_group found in list, not id_group itself. Direct
                // children come first, then each child's subtree. Example: root R with children A
                // and B, where A has child A1, gives [A, B, A1].
                bool in_list = false;
                List<Fgroup> childs = new List<Fgroup>();
                List<Fgroup> all_list = new List<Fgroup>();
                // An empty list makes the group count as present, but with nothing to search, no
                // children are found and the result is empty.
                if (list.Count > 0)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].group_id == id_group) in_list = true;
                        if (list[i].parent_id == id_group)
                        {
                            childs.Add(list[i]);
                            all_list.Add(list[i]);
                        }
                    }
                }
                else in_list = true; //исключение из правил - группы не загружались.

                // An id_group that is missing from a non-empty list has no subtree here, so an
                // empty list is returned.
                if (!in_list)
                    return new List<Fgroup>();

                // The recursion passes the same list, so every child is found in it and goes on
                // down its own branch.
                for (int k = 0; k < childs.Count; k++)
                {
                    List<Fgroup> all_childs = makingGroups(worker, childs[k].group_id, list);
                    for (int i = 0; i < all_childs.Count; i++)
                        all_list.Add(all_childs[i]);
                }

                // The list grows only by appending, so direct children always come before deeper
                // levels of the first child.
                return all_list;
            }
            catch (Exception ex)
            {
                worker.AddError(string.Format("makingGroups({0},{1},{2}) in WebStatic.cs", worker.Module, id_group, list), ex);
                return null;
            }
        }


        /// <summary>
        /// Простая выборка всех видимых объектов для запрашиваемого groups_user_id
        /// </summary>
        public static System.Collections.Generic.List<ulong> getVisibleObjects(FMWork worker, ulong id_group_user)
        {
            // Uses fmPermisType.NotSetted as the permission argument of the three-argument
            // overload.
            return getVisibleObjects(worker, id_group_user, fmPermisType.NotSetted);
        }
    }
}
