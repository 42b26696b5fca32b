/*
 * Loads XML definition files into the database through an FMWork worker. Protocol files create or
 * update protocols, their sensor links, actuator state names and property links. Sensor files
 * create or update sensor types, their inputs, data tables, per-object columns and property links.
 * Property files register property types. Each loader parses the file without resolving external
 * references, finds its section under the root element, then walks the child elements and looks
 * rows up by name to decide between insert and update. Protocol and sensor loading match sensor
 * and property names against rows already stored; names not found are logged or skipped.
 */
using System;
using System.Xml;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Windows.Forms;

using NORTALIN.Sensors;

namespace NORTALIN
{
	public partial class BaseManager : System.IDisposable
	{
		#region Construction
		public static string configpath="";
		
		#endregion

		#region Loading the data


        //Формат базы.
        public static string BaseVersion = "3.10.1.0";


        #region Ф

        //Новый вариант работы основных студий и приложений. Протоколы загружаются теперь вместе с датчиками
        public static void LoadProtocolsFromDir(string file, FMWork worker)
        {
            // The directory scan and each file load sit in catch blocks that discard the
            // exception, so a missing ProtoXML folder or a failing file ends quietly here;
            // LoadProtocolXML logs its own parse and database errors to the worker before they
            // could get this far.
            try
            {
                //1. Получаем путь к папке приложения, родительской откниге, считывая его из файла, который уже зачитан
                string path = Path.Combine(Path.GetDirectoryName(file), "ProtoXML");
                // The folder scanned is ProtoXML beside the given file, e.g. dir/base.xml gives
                // dir/ProtoXML; only its top level is read, not subfolders.
                DirectoryInfo di = new DirectoryInfo(path);
                //2. В этой папке выбираем все файлы с типом xml
                foreach (FileInfo fi in di.GetFiles())
                    try
                    {
                        // The test is a case-sensitive substring match on the file name, so a.xml
                        // and a.xml.old both pass while A.XML does not.
                        if (!fi.Name.Contains(".xml")) continue;
                        LoadProtocolXML(fi.FullName, worker, true);
                    }
                    catch
                    {
                    }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shorthand that passes true for logNonConformity.
        /// </summary>
        public static void LoadProtocolXML(string file, FMWork worker)
        {
           LoadProtocolXML(file, worker, true); 
        }

        /// <summary>
        /// Reads the protocols section of one file and, for each protocol element, upserts the
        /// f_protocols row by name. It then walks the sens and property children to sync
        /// f_protocols_sensors, the per-object data columns, f_protocols_states and
        /// f_properties_depend. Sensor types and property types are matched by name against rows
        /// already in the database, so their links form only once those types are stored.
        /// </summary>
        public static void LoadProtocolXML(string file, FMWork worker, bool logNonConformity)
        {
            worker.Add("LoadProtocolXML", file);
            DateTime ST = DateTime.Now;
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the document loads without fetching any external DTD or entity
                // it refers to.
                doc.XmlResolver = null;
                doc.Load(file);
                XmlNode node = doc.DocumentElement;
                // protocols is looked for as a direct child of the root element; if it is absent,
                // the error is logged and nothing in the database is touched.
                XmlNode protos = node.SelectSingleNode("protocols");
                if (protos==null)
                {
                    worker.AddError("LoadProtocolXML", "Not found tag with the protocols");
                    return;
                }
                // Both tables are read once per file and used as local match lists. Each matched
                // row is removed, so later searches get shorter and a stored row can be matched
                // only once per file.
                DataTable dt_proto_types = worker.SelectTable ("f_protocols_sensors", false);
                DataTable dt_props_types = worker.SelectTable("f_properties_depend", "protocol_id is not null", false);
                //Пробегаемся по узлам

                foreach (XmlNode subnode in protos.ChildNodes)
                {
                  // Only protocol elements are handled. Comments, text and other tags are skipped,
                  // which also keeps the Attributes lookups below away from nodes that have none.
                  if (subnode.Name != "protocol" ) continue;
                   //Получаем наименование протокола
                  string proto_name = getXMLAttrValue(subnode.Attributes["name"]);
                  // name is the key the protocol is looked up by, and descr and type fall back to
                  // it, e.g. a protocol with only name=P1 stores P1 in all three columns.
                  if (string.IsNullOrEmpty(proto_name)) continue;
                  //Получаем описание протокола
                  string proto_descr = getXMLAttrValue(subnode.Attributes["descr"]);
                  if (string.IsNullOrEmpty(proto_descr)) proto_descr = proto_name;
                  
                  //Получаем тип протокола
                  string proto_type = getXMLAttrValue(subnode.Attributes["type"]);
                  if (string.IsNullOrEmpty(proto_type)) proto_type=proto_name;
                  
                  
                  
                  //Находим ИД протокола
                  string proto_sql = worker.SelectField("f_protocols", "protocol_id", "protocol_name=" + proto_name);
                  
                  // An empty lookup means no row has this name, so the protocol is inserted and
                  // its id is then read back by the same name lookup. An existing row gets the
                  // file's name, descr and type written over it.
                  if (string.IsNullOrEmpty(proto_sql))//Если нет в базе - создаем  
                  {
                    worker.Insert("f_protocols", new List<string>() { "protocol_name", "protocol_descr", "protocol_type" }, new List<string>() { proto_name, proto_descr, proto_type } );
                    proto_sql = worker.SelectField("f_protocols", "protocol_id", "protocol_name=" + proto_name);
                  }
                    else
                  {//Обновляем только по типу
                     worker.UpdateWhere("f_protocols", new List<string>() { "protocol_name", "protocol_descr", "protocol_type" }, new List<string>() { proto_name, proto_descr, proto_type }, "protocol_id=" + proto_sql);
                  }
                  
                  //Пробегаемся по узлам - датчикам и свойствам
                  foreach (XmlNode par in subnode.ChildNodes)
                  { if (par.Name == null) continue;

                    // A sens child links a sensor type to the protocol at a given index; its type
                    // attribute is matched against sensor_sys_name.
                    if (par.Name == "sens")
                    {//Если датчик:
                        //1.Получаем тип датчика
                        string p_sensor = getXMLAttrValue(par.Attributes["type"]);

                      // A sens element with no type attribute is skipped entirely.
                      if (string.IsNullOrEmpty(p_sensor)) continue;


                      //2.Получаем  номер в списке таких же датчиков (индекс)
                      string index_s = getXMLAttrValue(par.Attributes["index"]);
                      // A missing index means the first sensor of that type and is stored as the
                      // text 1; indexes are later compared with the stored values as text.
                      if (string.IsNullOrEmpty(index_s)) index_s = "1";
                      
                      //3.Получаем параметр индивидуальности
                      string opt = getXMLAttrValue(par.Attributes["opt"]);
                      // Only the exact text true makes the link optional (1); a missing attribute,
                      // false, True or any other value gives 0, because the if/else that follows
                      // overrides the first assignment.
                      if (string.IsNullOrEmpty(opt)) opt = "0"; if (opt == "true") opt = "1"; else opt = "0";
                      
                      //4.Получаем расширение
                      string extname = getXMLAttrValue(par.Attributes["extname"]);
                      
                      //5.Получаем формулу для вычисления
                      string formname = getXMLAttrValue(par.Attributes["formula"]);
                      
                      //6.Типы размерностей
                      string units_type = getXMLAttrValue(par.Attributes["units_type"]);
                      
                      //Получаем ссылку на тип датчика
                      string id_s = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=" + p_sensor);
                      
                      // An unknown sensor type is reported through AddSystem and marked 0, which
                      // sends the element to the continue below, so any state values it holds are
                      // skipped too.
                      if (string.IsNullOrEmpty(id_s))
                      {//В базе не нашли тип датчика из XML-файла протокола, это нелегальная практика
                            worker.AddSystem("For the protocol no input types!", proto_name, p_sensor);
                            id_s = "0";
                      }
                       
                      //Добавляем связь с датчиком
                      if (id_s != "0")
                      {
                          //Обновить ингридиенты типов протоколов для новых типов
                          bool find = false;
                          // Matches on protocol id, sensor type id and index, all compared as
                          // strings. On a hit, only the columns whose stored text differs from the
                          // file are updated, one UpdateWhere call each.
                          for (int i = 0; i < dt_proto_types.Rows.Count; i++)
                              if (dt_proto_types.Rows[i]["protocol_id"].ToString() == proto_sql && 
                                  dt_proto_types.Rows[i]["sensor_type_id"].ToString() == id_s && 
                                  dt_proto_types.Rows[i]["sensor_index"].ToString() == index_s)
                              {
                                  //Найдено поле в таблице. Проверка свойств и их обновление
                                  if (dt_proto_types.Rows[i]["opt"].ToString() != opt)
                                      worker.UpdateWhere("f_protocols_sensors", "opt", opt, "protocol_sensor_id=" +
                                          dt_proto_types.Rows[i]["protocol_sensor_id"].ToString());
                                  if (dt_proto_types.Rows[i]["extname"].ToString() != extname)
                                      worker.UpdateWhere("f_protocols_sensors", "extname", extname, "protocol_sensor_id=" +
                                          dt_proto_types.Rows[i]["protocol_sensor_id"].ToString());
                                  if (dt_proto_types.Rows[i]["formula"].ToString() != formname)
                                      worker.UpdateWhere("f_protocols_sensors", "formula", formname, "protocol_sensor_id=" +
                                          dt_proto_types.Rows[i]["protocol_sensor_id"].ToString());
                                  if (dt_proto_types.Rows[i]["units_type"].ToString() != units_type)
                                      worker.UpdateWhere("f_protocols_sensors", "units_type", units_type, "protocol_sensor_id=" +
                                          dt_proto_types.Rows[i]["protocol_sensor_id"].ToString());
                                  // Removing the matched row means a second sens element with the
                                  // same type and index in the same protocol finds nothing here
                                  // and takes the insert path.
                                  dt_proto_types.Rows.RemoveAt(i);
                                  find = true;
                                  break;
                              }
                          // No stored link, so one is inserted. A column is added to object tables
                          // only on this path, so changing opt on an existing link adds or drops
                          // no column.
                          if (!find)
                          {
                              //Не найдено поле в таблице - добавляем
                              worker.Insert("f_protocols_sensors", new List<string>() { "protocol_id", "sensor_type_id", 
                                    "sensor_index", "opt", "extname", "units_type", "formula" }, new List<string>() { proto_sql, 
                                    id_s, index_s, opt, extname, units_type, formname });
                              //Перебираем объекты и добавляем колонку
                              if (opt == "0")
                              {
                                  // When the file gives no units_type, the column type comes from
                                  // the sensor type's own units, while the inserted link row keeps
                                  // the empty value.
                                  if (string.IsNullOrEmpty(units_type))//Если нет размерности - подставляем из библиотеки
                                      units_type = worker.SelectField("f_sensors_types", "sensor_units_type", "sensor_sys_name=" + p_sensor);
                                  // Each object of this protocol keeps its data in
                                  // f_d_<object_id>, and the new column is named after the sensor
                                  // type plus the index, e.g. type temp with index 2 in object 15
                                  // adds temp2 to f_d_15.
                                  List<string> objs = worker.SelectList("f_objects", "object_id", "protocol_id=" + proto_sql);
                                  for (int index_ob = 0; index_ob < objs.Count; index_ob++)
                                      worker.AlterTableAdd("f_d_" + objs[index_ob], p_sensor + index_s, Sensors.Classes_DB.getColumnTypeString(units_type));
                              }
                          }
                      }
                      else continue;

                      //4.1 Связывание состояний для актуаторов.
                      if (p_sensor == "state")
                      {//Связываем состояния
                          // For the state sensor type, the link id is read back from the database
                          // so each val child can be tied to it; this works for links that were
                          // just inserted and for existing ones.
                          string id_protsens = worker.SelectField("f_protocols_sensors", "protocol_sensor_id",
                                                String.Format("protocol_id={0} and sensor_type_id={1} and sensor_index={2}", proto_sql, id_s, index_s));
                          // If no link is found, the state values are skipped and a system message
                          // is logged.
                          if (string.IsNullOrEmpty(id_protsens))
                          {
                              worker.AddSystem("For the protocol no act protocol_sensor_id!", proto_name, p_sensor + " " + id_protsens);
                              continue;
                          }
                          foreach (XmlNode state in par.ChildNodes)
                          {
                              if (state.Name == "val")
                              {
                                  // Each val child maps a numeric actuator key to a state name,
                                  // e.g. key=3 value=Open. A key that does not parse as an
                                  // unsigned integer, such as -1 or abc, is skipped, but act_id
                                  // receives the original text, not the parsed number.
                                  string act_id_s = getXMLAttrValue(state.Attributes["key"]);
                                  if (string.IsNullOrEmpty(act_id_s))
                                  { 
                                      continue;
                                  }
                                  uint uc=0;
                                  if (!uint.TryParse(act_id_s,out uc)) continue;
                                  //Считываем имя состояния
                                  string st_name=getXMLAttrValue(state.Attributes["value"]);
                                  // A val with no name is skipped, so it never clears a stored
                                  // state name.
                                  if (string.IsNullOrEmpty(st_name)) continue;
                                  //Разбираем на части, собираем все параметры
                                  DataRow dr_state = worker.SelectRow("f_protocols_states", 
                                      string.Format("protocol_sensor_id={0} and act_id={1}", id_protsens, act_id_s));
                                  // States are upserted per link and key. A stored name is
                                  // replaced only when it differs, and a new row also records the
                                  // protocol id and the data column name, e.g. state1 for index 1.
                                  if (dr_state != null)
                                  {
                                      string st_name_b = dr_state["state_name"].ToString();
                                      if (st_name != st_name_b)
                                          //Если не равно - обновляем данные
                                          worker.UpdateWhere("f_protocols_states", "state_name", st_name, 
                                               string.Format("protocol_sensor_id={0} and act_id={1}", id_protsens, act_id_s));
                                  }
                                  else
                                  { //Если записи нет - создаем новую
                                      worker.Insert("f_protocols_states", new List<string>() { "protocol_sensor_id", 
                                          "act_id", "state_name", "protocol_id", "col_name"},
                                          new List<string>() {id_protsens,
                                          act_id_s, st_name, proto_sql, p_sensor+index_s});

                                  }
                              }
                          }
                      }
                    }
                    // A property child links a registered property type to the protocol. The
                    // registration lookup reads sys_name as an integer value, and the code treats
                    // 0 as not found and logs the key as undefined.
                    if (par.Name == "property")
                    {//Если свойство
                      //Проверим в таблице свойств зарегистрировано ли данное свойство
                        string prop_name = getXMLAttrValue(par.Attributes["key"]);
                      if (worker.SelectField("f_properties_types", "sys_name",
                                String.Format("sys_name={0}", prop_name), fmFunctionDB.VAL_INT) != "0")
                      {
                          // own decides where the property belongs: any value other than proto
                          // removes this protocol's link if one exists, while proto or a missing
                          // own keeps the link or creates it.
                          string own = worker.SelectField("f_properties_types", "own",
                              String.Format("sys_name={0}", prop_name));
                          if (own != null && own != "proto")
                              worker.Delete("f_properties_depend",
                                 string.Format("key={0} and protocol_id={1}", prop_name, proto_sql));
                          else
                          {//Вычисляем есть ли свойство в списке 
                              //Вычисляем есть ли свойство в списке 
                              bool find_prop = false;
                              // A match in the preloaded table means the link existed before this
                              // file was read. Removing the row lets the same key match only once.
                              for (int i = 0; i < dt_props_types.Rows.Count; i++)
                                  if (dt_props_types.Rows[i]["key"].ToString() == prop_name &&
                                      dt_props_types.Rows[i]["protocol_id"].ToString() == proto_sql)
                                  {
                                      dt_props_types.Rows.RemoveAt(i);
                                      find_prop = true;
                                      break;
                                  }
                              if (!find_prop)
                              {
                                  // Links inserted earlier in this run are not in the preloaded
                                  // table, so the database is checked again before inserting; a
                                  // repeated property key therefore adds one link, not two.
                                  if (worker.SelectField("f_properties_depend", "key",
                                     String.Format("key={0} and protocol_id={1}", prop_name, proto_sql), fmFunctionDB.VAL_INT) == "0")
                                      worker.Insert("f_properties_depend", new List<string>() { "key", "protocol_id" },
                                          new List<string>() { prop_name, proto_sql });
                              }
                          }
                      }
                      else
                          worker.AddError("Parsing XML-file. LoadProtocolXML", "Property is not defined: " + prop_name);
                    }//Прошли по узлам - датчикам и свойствам
                  }//Цикл по протоколу
                }//Цикл по протоколам
            }//Внешний Catch
            catch (Exception er)
            { worker.AddError("LoadProtocolXML", er); }
        }
        
        /// <summary>
        /// Reads the sensors/types section. For each type element it upserts f_sensors_types, syncs
        /// the type's inputs in f_sensors_types_in, creates its f_sensor_ data tables and index,
        /// links its properties, sets its report type, and adds or drops per-sensor columns in
        /// object tables. Each type runs in its own try block, so an error is logged and the
        /// remaining types still load. At the end, property links stored for sensor types that no
        /// type in the file matched are reported as warnings.
        /// </summary>
        private static void LoadSensorXML(string file, FMWork worker)
        {
            worker.Add("LoadSensorXML", file);

            
           
            DateTime ST = DateTime.Now;
            
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(file);
                XmlNode node = doc.DocumentElement;
                // sensors must be a direct child of the root. A missing types element inside it
                // ends the load with no log entry and no time entry.
                XmlNode sens = node.SelectSingleNode("sensors");
                if (sens == null)
                {
                    worker.AddError("LoadSensorXML", "Not found a tag with sensors");
                    return;
                }
                XmlNode types = sens.SelectSingleNode("types");
                if (types == null) return;
                //Пробегаемся по узлам
                DataTable dt_props_types = worker.SelectTable("f_properties_depend", "sensor_type_id is not null", false);
                // The table list is read once, before any type creates a table, and decides
                // whether CreateTable is called for each table element.
                List<string> tabs_list = worker.ShowTables();
                foreach (XmlNode subnode in types.ChildNodes)
                {
                    // These are declared per type outside the try so the catch can roll back: id_s
                    // and created show whether this run inserted the type, and tabs lists the data
                    // tables it named.
                    string id_s = "";
                    bool created = false;
                    List<string> tabs = new List<string>();
                    // fieldnames collects name:type pairs from direct col children; they become
                    // per-sensor columns in object tables further down.
                    List<string> fieldnames = new List<string>();
                    try
                    {
                        if (subnode.Name != "type") continue;
                        //Считываем "системное" имя
                        string s_name = getXMLAttrValue(subnode.Attributes["sys_name"]);
                        // sys_name is the type's key, and def_name falls back to it.
                        if (string.IsNullOrEmpty(s_name))
                        {
                            continue;
                        }
                        //Считываем "описательное" имя
                        string d_name = getXMLAttrValue(subnode.Attributes["def_name"]);
                        if (string.IsNullOrEmpty(d_name)) d_name = s_name;
                        //Уровень
                        string level = getXMLAttrValue(subnode.Attributes["class"]);
                        //Единица измерения
                        string unit = getXMLAttrValue(subnode.Attributes["units_type"]);
                        //Предок
                        string pred = getXMLAttrValue(subnode.Attributes["sub"]);
                        //Картинка
                        string icon = getXMLAttrValue(subnode.Attributes["icon"]);
                        //Является ли тип событийным
                        string eventer = getXMLAttrValue(subnode.Attributes["eventer"]);
                        //Вычисляем или выделяем свободный id_SensorType
                        id_s = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=" + s_name);

                        // fields and values are built in matching order and passed together, so
                        // each added field needs its value at the same position. Empty optional
                        // attributes are written as empty strings rather than left out, so an
                        // update also clears columns the file no longer sets.
                        List<string> fields = new List<string>();
                        List<string> values = new List<string>();
                        //Детализируем все свойства и пополняем списки полей и значений

                        fields.Add("sensor_sys_name"); values.Add(s_name);
                        fields.Add("sensor_def_name"); values.Add(d_name);
                        if (string.IsNullOrEmpty(unit)) unit = "";
                        fields.Add("sensor_units_type"); values.Add(unit);
                        if (string.IsNullOrEmpty(icon)) icon = "";
                        fields.Add("sensor_icon"); values.Add(icon);
                        if (string.IsNullOrEmpty(level)) level = "";
                        fields.Add("sensor_class"); values.Add(level);
                        if (string.IsNullOrEmpty(eventer)) eventer = "";
                        fields.Add("sensor_eventer"); values.Add("1");//1=Отчеты по событию
                        //Если нет типа - создаем новый тип,
                        if (string.IsNullOrEmpty(id_s))
                        {
                            // A new type is inserted and its id read back by name; created marks
                            // it for removal if a later step for this type throws.
                            worker.Insert("f_sensors_types", fields, values);
                            created = true;
                            id_s = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=" + s_name);
                        }
                        else//--------Обновляем типы находящиеся в базе------------
                            worker.UpdateWhere("f_sensors_types", fields, values, "sensor_type_id=" + id_s);

                        //Для каждого типа учитываем его входы
                        int cnts = 0;//Количество из общего списка in-типов
                        // Children are dispatched by name: in, table, col, property and report are
                        // handled, and any other name is ignored.
                        foreach (XmlNode subnode1 in subnode.ChildNodes)
                        {
                            if (subnode1.Name == "in")
                            {//for in
                                // The counter rises for each in element before its type is
                                // checked, so an in with no type still counts and prevents the
                                // self-reference added after this loop.
                                cnts++;
                                //Получаем ID каждого из входов
                                string i_name = getXMLAttrValue(subnode1.Attributes["type"]);
                                //Если sys_name входа получить не удалось - вход пропускается
                                if (string.IsNullOrEmpty(i_name))
                                {
                                    continue;
                                }
                                //Запасные поля для входного типа
                                string mand = getXMLAttrValue(subnode1.Attributes["mandatory"]);
                                // These optional attributes apply to every input type listed in
                                // this in element.
                                string mult = getXMLAttrValue(subnode1.Attributes["multiplicity"]);
                                string ind = getXMLAttrValue(subnode1.Attributes["index"]);
                                string descr = getXMLAttrValue(subnode1.Attributes["descr"]);//Описание входа

                                //Создаем зависимости между типами в таблице sensors_dependens

                                string[] arr = i_name.Split(new Char[] { ',' });
                                // type may list several input types separated by commas, e.g.
                                // type=temp,hum gives one input row for temp and one for hum with
                                // the same settings. Each piece is looked up exactly as split.
                                foreach (string ar in arr)
                                {
                                    string ar1 = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=" + ar);
                                    // An unknown input type is still stored, as input 0, and
                                    // reported, rather than having its row skipped.
                                    if (string.IsNullOrEmpty(ar1))
                                    {
                                        ar1 = "0";
                                        worker.AddSystem("No input type for the sensor!", "sys_name=" + s_name, "input=" + ar);
                                    }
                                    List<string> fields1 = new List<string>();
                                    List<string> values1 = new List<string>();
                                    //Собираем поля-значения 
                                    fields1.Add("sensor_type_id"); values1.Add(id_s);
                                    fields1.Add("sensor_type_in"); values1.Add(ar1);
                                    // mandatory defaults to 1 and becomes 0 only for the exact
                                    // text false; multiplicity defaults to 0 and becomes 1 only
                                    // for true. Place index and description are written only when
                                    // given, so an update leaves the stored ones as they are.
                                    if (!string.IsNullOrEmpty(mand) && mand == "false")
                                    { fields1.Add("mandatory"); values1.Add("0"); }
                                    else
                                    { fields1.Add("mandatory"); values1.Add("1"); }
                                    if (!string.IsNullOrEmpty(mult) && mult == "true")
                                    { fields1.Add("multiplicity"); values1.Add("1"); }
                                    else
                                    { fields1.Add("multiplicity"); values1.Add("0"); }
                                    if (!string.IsNullOrEmpty(ind))
                                    { fields1.Add("sensor_place_index"); values1.Add(ind); }
                                    if (!string.IsNullOrEmpty(descr))
                                    { fields1.Add("sensor_in_descr"); values1.Add(descr); }
                                    //Проверяем запись в базе
                                    int cnt = -1;
                                    // The lookup uses place index 0 when none is given, so an in
                                    // without index matches the row with sensor_place_index 0. The
                                    // result is read as an integer: 0 leads to an insert, and any
                                    // positive value to an update of the row matching type, input
                                    // and place index.
                                    if (string.IsNullOrEmpty(ind)) ind = "0";
                                    cnt = Convert.ToInt32(worker.SelectField("f_sensors_types_in", "sensor_type_id", String.Format("sensor_type_id={0} and sensor_type_in={1} and sensor_place_index={2}", id_s, ar1, ind), fmFunctionDB.VAL_INT));
                                    if (cnt == 0)
                                        worker.Insert("f_sensors_types_in", fields1, values1);
                                    if (cnt > 0)
                                        worker.UpdateWhere("f_sensors_types_in", fields1, values1,
                                                 String.Format("sensor_type_id={0} and sensor_type_in={1} and sensor_place_index={2}", id_s, ar1, ind));
 
                                }
                            }
                            // A table element defines a data table named f_sensor_ plus its name
                            // attribute, e.g. name=temp gives f_sensor_temp. The name goes into
                            // tabs whether or not the table is created here.
                            if (subnode1.Name == "table")
                            {//Создаем таблицу данных для данного типа датчика
                                string s_table = getXMLAttrValue(subnode1.Attributes["name"]);
                                tabs.Add("f_sensor_" + s_table);

                                List<string> fiel = new List<string>();
                                List<string> vals = new List<string>();
                                
                                // Every data table starts with uid, p_time and sensor_id, followed
                                // by the col children that have both a name and a type; the type
                                // text is passed through as the column's type.
                                fiel.Add("uid"); vals.Add("bigint unsigned");//id уникальная строка
                                
                                fiel.Add("p_time"); vals.Add("datetime");//Время события
                                fiel.Add("sensor_id"); vals.Add("bigint");//Сенсор/Актуатор
                                foreach(XmlNode subnode2 in subnode1.ChildNodes)
                                {
                                if (subnode2.Name== "col")
                                  {//Заполняем поля таблицы
                                      string col_name = getXMLAttrValue(subnode2.Attributes["name"]);
                                      if (string.IsNullOrEmpty(col_name)) {continue;}
                                      string col_type = getXMLAttrValue(subnode2.Attributes["type"]);
                                      if (string.IsNullOrEmpty(col_type)) { continue;}
                                      fiel.Add(col_name); vals.Add(col_type);
                                  }
                                }
                                // An existing table is not altered, so col changes in the file do
                                // not reach it, but the sensor_id, p_time index is still added
                                // when an index named sensor_id_p_time is missing.
                                if (!tabs_list.Contains("f_sensor_" + s_table))
                                   worker.CreateTable("f_sensor_" + s_table, fiel, vals, true);
                                if(!worker.GetIndexesInTable("f_sensor_" + s_table).Contains("sensor_id_p_time"))
                                {
                                    worker.AlterTableIndex("f_sensor_" + s_table, new List<string>() { "sensor_id", "p_time" });
                                }
                            }
                            
                            // A col directly under the type, not inside a table, declares a
                            // per-sensor column for object tables and is kept as a name:type pair.
                            if(subnode1.Name== "col")
                              {//Заполняем поля таблицы
                                  string col_sys_name = getXMLAttrValue(subnode1.Attributes["name"]);
                                  string col_type = getXMLAttrValue(subnode1.Attributes["type"]);
                                  fieldnames.Add(col_sys_name + ":" + col_type);
                              }
                            
                            //Для каждого типа учитываем его свойства
                            if (subnode1.Name == "property")
                            {
                                //Проверим в таблице свойств зарегистрировано ли данное свойство
                                string prop_name = getXMLAttrValue(subnode1.Attributes["key"]);
                                // This is the same registration check as for protocols: a result
                                // of 0 means the property key is unknown and is only logged.
                                if (worker.SelectField("f_properties_types", "sys_name",
                                        String.Format("sys_name={0}", prop_name), fmFunctionDB.VAL_INT) != "0")
                                {//Вычисляем есть ли свойство в списке 
                                    bool find = false;
                                    // This uses the same single-match scheme as for protocols,
                                    // against links keyed by sensor type. Matched rows are
                                    // removed, so the rows left after all types are the ones
                                    // reported as surplus at the end.
                                    for (int i = 0; i < dt_props_types.Rows.Count; i++)
                                        if (dt_props_types.Rows[i]["key"].ToString() == prop_name &&
                                            dt_props_types.Rows[i]["sensor_type_id"].ToString() == id_s)
                                        {
                                            dt_props_types.Rows.RemoveAt(i);
                                            find = true;
                                            break;
                                        }
                                    if (!find)
                                    {
                                        // The database is checked again so that a key repeated
                                        // within the type, or a link added earlier in this run, is
                                        // not inserted twice.
                                        if (worker.SelectField("f_properties_depend", "key",
                                           String.Format("key={0} and sensor_type_id={1}", prop_name, id_s), fmFunctionDB.VAL_INT) == "0")
                                            worker.Insert("f_properties_depend", new List<string>() { "key", "sensor_type_id" },
                                                new List<string>() { prop_name, id_s });
                                    }
                                }
                                else
                                    worker.AddError("parsing XML-file. LoadSensorXML", "Property is not defined: "+prop_name);
                            }
                            // report sets the type's report_type from its report_sens_type
                            // attribute; when that attribute is missing, null is passed.
                            if (subnode1.Name=="report")
                            {//Устанавливаем признак типа датчика для отчетов
                                string rep_sensor = getXMLAttrValue(subnode1.Attributes["report_sens_type"]);
                                worker.UpdateWhere("f_sensors_types", "report_type", rep_sensor, "sensor_type_id=" + id_s);
                                
                            }


                        }
                        // sub=true with no in children makes the type list itself as its own input
                        // at place index 0, inserted only if that self row is not stored yet.
                        if (pred == "true" && cnts == 0)//Если тип унаследованный, и нет ссылки на поле, то оно добавляем ссылку на себя
                        {
                            if (Convert.ToInt32(
                                worker.SelectField("f_sensors_types_in", "sensor_type_id",
                                String.Format("sensor_type_id={0} and sensor_type_in={1}", id_s, id_s), fmFunctionDB.VAL_INT)) == 0)
                                worker.Insert("f_sensors_types_in", new List<string>() { "sensor_type_id", "sensor_type_in", "sensor_place_index" }, new List<string>() { id_s, id_s, "0" });
                        }
                        // Table names are joined with semicolons and the trailing one is cut, e.g.
                        // f_sensor_a;f_sensor_b. With no table elements, sensor_table_name keeps
                        // its stored value.
                        string tabss = "";
                        foreach(string ss in tabs) 
                           tabss+=ss+";";
                        if (!string.IsNullOrEmpty(tabss))
                        {
                            tabss=tabss.Substring(0,tabss.Length-1);
                            worker.UpdateWhere("f_sensors_types", "sensor_table_name",tabss , "sensor_type_id=" + id_s);
                        }



                        //Обработка HANDLER-типов для добавления в таблицу объектов.

                        //handler_cols=column:type (потом разделится на массив через ;)
                        //Поля в таблице могут добавлятсья и удаляться в зависимости от данных в handler_cols
                        //Если этот столбец будет найден в таблице f_sensors, и у объекта у такого сенсора, 
                        //То этот объект нужно выцепить и спарсить таблицу....
                        //То куда у нас сохраняются сенсоры - f_d_<object_id> добавить или удалить колонку handler_cols;
                        string cl_sg = "";
                        // For every sensor of this type in f_sensors, each declared col becomes a
                        // column in that sensor's object table named col name plus sensor id, e.g.
                        // col level on sensor 17 of object 4 adds level17 to f_d_4. Columns
                        // already present are left alone, so running the file again adds nothing
                        // twice.
                        foreach(string fieldname in fieldnames)
                        {
                            cl_sg+=fieldname+";";
                            // pole[0] is the column name and pole[1] the type text handed to
                            // getColumnTypeString.
                            string[] pole=fieldname.Split(new char[]{':'});
                            string cl_name=pole[0];
                            //Если добавляем, то не в f_sensors_type только, а всюду в f_d_
                            //Здесь нужно выцепить все объекты с таким сенсором и поправить в их таблицах
                            DataTable dt_sc=worker.SelectTable("f_sensors", new List<string>(){"sensor_id", "object_id"}, "sensor_type_id="+id_s);
                            foreach (DataRow drsc in dt_sc.Rows)
                            {
                                if (!worker.GetFieldsInTable("f_d_" + drsc["object_id"].ToString()).Contains(cl_name + drsc["sensor_id"].ToString()))
                                    worker.AlterTableAdd("f_d_" + drsc["object_id"].ToString(), cl_name + drsc["sensor_id"].ToString(),
                                            Sensors.Classes_DB.getColumnTypeString(pole[1]));
                            }
                        }
                        // The pairs are stored in sensor_cols joined by semicolons, e.g. a:x;b:y,
                        // so a later load knows which columns to drop.
                        if (!string.IsNullOrEmpty(cl_sg))
                        {
                            cl_sg=cl_sg.Substring(0,cl_sg.Length-1);
                            worker.UpdateWhere("f_sensors_types", "sensor_cols", cl_sg , "sensor_type_id=" + id_s);
                        }
                        else //Если сенсор такой есть в базе и у него есть handler_cols в f_sensors_type и его больше нет (обрабатывается тип!))
                        { //Удалить в таблице f_d_objects эти вхождения
                            // With no col children in the file, the columns listed in sensor_cols
                            // by an earlier load are dropped from the object table of every sensor
                            // of this type. sensor_cols is then cleared, so the next load finds
                            // nothing left to drop.
                            string curr_ch=worker.SelectField("f_sensors_types", "sensor_cols", 
                                    "sensor_type_id="+id_s); //sensor_cols - может быть получена, но не все равно NULL
                            if (!string.IsNullOrEmpty(curr_ch))
                            {
                             DataTable dt_sc=worker.SelectTable("f_sensors", new List<string>(){"sensor_id", "object_id"}, "sensor_type_id="+id_s);
                             foreach (DataRow drsc in dt_sc.Rows)
                             {
                              string[] cols=curr_ch.Split(new char[]{';'});
                              foreach(string col in cols)
                              { string colname=col.Split(new char[]{':'})[0];
                                if (worker.GetFieldsInTable("f_d_" + drsc["object_id"].ToString()).Contains(colname + drsc["sensor_id"].ToString()))
                                    worker.AlterTableDrop("f_d_" + drsc["object_id"].ToString(), colname + drsc["sensor_id"].ToString());
                              }
                             }
                             worker.UpdateWhere("f_sensors_types", "sensor_cols", "" , "sensor_type_id=" + id_s);
                            }
                        }


                    }//Try
                    catch (Exception er)
                    { 
                       // The catch logs the error. Only when this run created the type does it
                       // delete the type's input rows and type row and drop the tables named so
                       // far; an existing type that was being updated keeps the changes made
                       // before the failure.
                       worker.AddError("LoadSensorXML error in sensorXML", er);
                        //Удаляем ошибочный тип, если он был создан при этой загрузке.
                       if (created && !string.IsNullOrEmpty(id_s))
                        {
                            worker.Delete("f_sensors_types_in", "sensor_type_id=" + id_s);
                            worker.Delete("f_sensors_types", "sensor_type_id=" + id_s);
                            if (tabs.Count > 0) worker.DropTable(tabs);
                        }
                    }
                }
                //Проверяем на лишние в списке
                
                if (dt_props_types.Rows.Count != 0)
                {
                    // Rows still in the preloaded link table were matched by no property element
                    // of any type in this file. Each one is reported as a warning with its key and
                    // ids, and none is deleted.
                    for (int i = 0; i < dt_props_types.Rows.Count; i++)
                     worker.AddWarning("Parsing XML-file. LoadSensorXML", "Table 'f_properties_depend' record exists, is not in the XML file",
                         string.Format("key={0}, protocol_id={1}, sensor_type_id={2}", dt_props_types.Rows[i]["key"], dt_props_types.Rows[i]["protocol_id"],
                         dt_props_types.Rows[i]["sensor_type_id"]));
                }
            }
            catch (Exception er)
            { worker.AddError("LoadSensorXML",er);    }
            // Elapsed time is logged in seconds, e.g. 1500 ms is written as 1.5. This also runs
            // after an error caught above, but not after the early returns.
            worker.Add("LoadSensorXML time", ((DateTime.Now - ST).TotalMilliseconds / 1000.0).ToString());
        }
        /// <summary>
        /// Returns the attribute's text, or null when the attribute is missing: the indexer gives
        /// null for an absent name, reading Value then throws, and the catch turns that into null.
        /// </summary>
        static string getXMLAttrValue(XmlAttribute attr)
        {
            try {return attr.Value;} catch {}
            return null;
        }
       

        private class prop_val
        {
            internal string value;
            internal bool vis = false;
        }


        //Загрузка описания взаимоотношений объектов
        private static void LoadPropertiesXML(string file, FMWork worker)
        {
            // Upserts each property element of the properties section into f_properties_types
            // keyed by sys_name; the protocol and sensor loaders check property keys against this
            // table.
            worker.Add("LoadPropertiesXML", file);

            DateTime ST = DateTime.Now;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(file);
                XmlNode node = doc.DocumentElement;
                XmlNode prop_types = node.SelectSingleNode("properties");
                if (prop_types == null)
                {
                    worker.AddError("LoadPropertiesXML", "Not found a tag with properties");
                    return;
                }
                foreach (XmlNode subnode in prop_types.ChildNodes)
                {
                    if (subnode.Name != "property") continue;
                    //Получаем системное имя свойства. Если его нет - пропускаем выполнение
                    string s_name = getXMLAttrValue(subnode.Attributes["sys_name"]);
                    if (string.IsNullOrEmpty(s_name))
                    {
                        continue;
                    }
                    // s_name is reused for every attribute below, so the original sys_name is kept
                    // here for the update condition; vals[0] also holds it for the existence
                    // check.
                    string o_name = s_name;//Сохраняем оригинальное имя для сравнения.
                    //----Получаем остальные свойства-------------------------------------
                    List<string> fields = new List<string>();
                    List<string> vals = new List<string>();
                    fields.Add("sys_name"); vals.Add(s_name);

                    s_name = getXMLAttrValue(subnode.Attributes["section"]);
                    // section defaults to 0 and is written every time. The other attributes are
                    // added only when present, so on update a missing attribute leaves its stored
                    // value unchanged.
                    if (string.IsNullOrEmpty(s_name)) s_name = "0";
                    fields.Add("section"); vals.Add(s_name);

                    s_name = getXMLAttrValue(subnode.Attributes["type"]);
                    if (!string.IsNullOrEmpty(s_name))
                    { fields.Add("type"); vals.Add(s_name); }
                    
                    s_name = getXMLAttrValue(subnode.Attributes["own"]);
                    if (!string.IsNullOrEmpty(s_name))
                    { fields.Add("own"); vals.Add(s_name); }

                    s_name = getXMLAttrValue(subnode.Attributes["show"]);
                    if (!string.IsNullOrEmpty(s_name))
                    {
                        fields.Add("show");
                        // show is 1 unless the text is exactly false, and show_vis is 0 unless it
                        // is exactly true, e.g. show=False gives 1 and show_vis=True gives 0.
                        if (s_name == "false") vals.Add("0");
                        else vals.Add("1");
                    }

                    s_name = getXMLAttrValue(subnode.Attributes["show_vis"]);
                    if (!string.IsNullOrEmpty(s_name))
                    {
                        fields.Add("show_vis");
                        if (s_name == "true") vals.Add("1");
                        else vals.Add("0");
                    }

                    s_name = getXMLAttrValue(subnode.Attributes["mandatory"]);
                    if (!string.IsNullOrEmpty(s_name))
                    { fields.Add("mandatory"); vals.Add(s_name); }

                    s_name = getXMLAttrValue(subnode.Attributes["icon"]);
                    if (!string.IsNullOrEmpty(s_name))
                    { fields.Add("icon"); vals.Add(s_name); }

                    s_name = getXMLAttrValue(subnode.Attributes["design"]);
                    if (!string.IsNullOrEmpty(s_name))
                    { fields.Add("design"); vals.Add(s_name); }


                    foreach (XmlNode subnode1 in subnode.ChildNodes)
                    {
                        // Text and comment children have no attribute collection, so they are
                        // skipped before any attribute is read.
                        if (subnode1.Attributes == null) continue;
                        if (subnode1.Name == "default")
                        {//Значение по умолчанию
                            s_name = getXMLAttrValue(subnode1.Attributes["val"]);
                            // Only the first default child counts, even one without val, which
                            // puts null in the list; any later default is ignored.
                            if (!fields.Contains("def"))
                            { fields.Add("def"); vals.Add(s_name); }
                        }
                        if (subnode1.Name == "possible")
                        { //Возможные значения
                            s_name = getXMLAttrValue(subnode1.Attributes["val"]);
                            // The first possible child with a non-empty val counts, and empty ones
                            // are passed over.
                            if (!string.IsNullOrEmpty(s_name) && !fields.Contains("possible"))
                            { fields.Add("possible"); vals.Add(s_name); }
                        }
                    }
                    //-----

                    //Если нет, добавляем, если есть обновляем
                    if (worker.SelectField("f_properties_types", "properties_types_id",
                    String.Format("sys_name={0}", vals[0]), fmFunctionDB.VAL_INT) == "0")
                        worker.Insert("f_properties_types", fields, vals);
                    else
                        worker.UpdateWhere("f_properties_types", fields, vals, "sys_name="+o_name);

                }
            }
            catch (Exception er)
            {
                worker.AddError("LoadPropertiesXML", er);
            }
            worker.Add("LoadPropertiesXML time", ((DateTime.Now - ST).TotalMilliseconds / 1000.0).ToString());
        }
        //Загрузка информации о типах датчиков в отчетах
        private static void LoadRepSensTypesXML(string file, FMWork worker)
        {
            // Reads the report_sens_types section and visits its type elements by sys_name,
            // logging the call and its elapsed time; a missing section is logged as an error.
            worker.Add("LoadRepSensTypesXML", file);

            DateTime ST = DateTime.Now;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(file);
                XmlNode node = doc.DocumentElement;
                XmlNode prop_types = node.SelectSingleNode("report_sens_types");
                if (prop_types == null)
                {
                    worker.AddError("LoadRepSensTypesXML", "Not found a tag with properties");
                    return;
                }
                foreach (XmlNode subnode in prop_types.ChildNodes)
                {
                    if (subnode.Name != "type") continue;
                    //Получаем системное имя свойства. Если его нет - пропускаем выполнение
                    string s_name = getXMLAttrValue(subnode.Attributes["sys_name"]);
                    if (string.IsNullOrEmpty(s_name))
                    {
                        continue;
                    }
                }
            }
            catch (Exception er)
            {
                worker.AddError("LoadRepSensTypesXML", er);
            }
            worker.Add("LoadRepSensTypesXML time", ((DateTime.Now - ST).TotalMilliseconds / 1000.0).ToString());
        }
		


		#endregion //Ф

		#endregion
    }//Конец класса
}//Конец пространства имен
