/*
 * Builds SQL text for SELECT, INSERT, upsert, UPDATE, DELETE and CREATE TABLE statements and packs
 * it into FMW_query objects with a query type, database type and table list. Every builder sets
 * fmwq.DBtype before quoting, because fmGetYo picks a double quote for PostgreSQL and a backtick
 * otherwise. The table helpers reset fmwq.tables, and fmSeparateTableAndField adds aliases to it.
 * fmValOrField later checks that list to decide whether a dotted value is a column or a quoted
 * literal. WHERE, HAVING and comparison text is rewritten recursively by fmAnalysysAllWhere and
 * fmAnalysysSubWhere. Errors go to worker.fmExceptionMessage, and the method returns null or that
 * call's result.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;

namespace NORTALIN
{
    internal class FMW_Query_Parser
    {
        /// <summary>
        /// Supplies ShardManager for database-type lookup and fmExceptionMessage for error
        /// reporting to every builder.
        /// </summary>
        internal FMWork worker = null;
        public FMW_Query_Parser(FMWork Worker)
        {
            worker = Worker;
        }
        /// <summary>
        /// Returns the current-UTC expression for the table's database. getRequestInsertHalfText
        /// compares lower-cased values against it so the expression is written unquoted.
        /// </summary>
        internal string UTC_TimeStamp(string table)
        {
            if (worker.ShardManager.ShardDBTypeIdentified(table) == fmDBMSenum.PostgreSQL)
                return "now() at time zone 'utc'";
            else
                return "utc_timestamp()";
        }
        /// <summary>
        /// table is either a string or a List&lt;string&gt;. Any other type makes the cast throw,
        /// and the catch returns null. fieldAgr may be shorter than field; the fields past its
        /// length are selected without aggregation.
        /// </summary>
        internal FMW_query getRequestSelect(object table, List<string> field, List<fmFunctionDB> fieldAgr, string where, object groupBy, string having, string orderBy, bool asc, int limit, bool distinct, Dictionary<string, string> parameters = null)
        {
            try
            {
                if (fieldAgr != null)
                    if (field.Count < fieldAgr.Count)
                    {
                        worker.fmExceptionMessage("Количество агрекатных функций больше, чем количество полей");
                        return null;
                    }

                FMW_query fmwq = new FMW_query();
                fmwq.query_type = FMW_query_type.SELECT;
                // Values are escaped once here. The keys are registered so fmValOrField later
                // writes parameter names in WHERE text unquoted.
                if (parameters != null) foreach (var p in parameters) fmwq.parameters.Add(p.Key, fmCorrectMes(p.Value));
                StringBuilder final = new StringBuilder("SELECT ");
                if (distinct) final.Append("DISTINCT ");
                List<string> temp_tables;
                
                if (table.GetType() == typeof(string))
                {
                    temp_tables = new List<string>(){table.ToString()};
                }
                else temp_tables = (List<string>)table; //Иначе list

                // Each table sets DBtype in turn. The loop stops at the first name containing one
                // of the listed substrings, adding SQL_NO_CACHE only for the two MySQL types. With
                // no match, DBtype ends as the last table's type.
                foreach (string t in temp_tables)
                {
                    string ts = t.ToLower();
                    fmwq.DBtype = worker.ShardManager.ShardDBTypeIdentified(ts);
                    if (ts.Contains("f_d_")|| ts.Contains(worker.FOI_table_name) || ts.Contains("f_sessions"))
                    {
                        if (fmwq.DBtype == fmDBMSenum.MySQLData || fmwq.DBtype == fmDBMSenum.MySQL_ODBC)
                            final.Append("SQL_NO_CACHE ");
                        break;
                    }
                }



                //Генерация запроса
                if (field != null && field.Count > 0)
                    if (fieldAgr != null)
                    {
                        final.Append(fmGluingCommaFields(fmwq,field, fieldAgr));
                        final.Append(" ");
                    }
                    else
                    {
                        final.Append(fmGluingCommaFields(fmwq,field));
                        final.Append(" ");
                    }
                else final.Append("* ");
                // FROM is processed before WHERE and HAVING because the table helpers clear and
                // refill fmwq.tables, which fmValOrField checks when classifying "x.y" values.
                final.Append("FROM ");
                if(table.GetType() == typeof(string))  
                {
                    final.Append(fmGluingCommaTabl(fmwq,table.ToString()));
                    final.Append(" ");
                }
                else    
                {
                    final.Append(fmGluingCommaTabl(fmwq, (List<string>)table));
                    final.Append(" ");
                }
                
                //WHERE
                if (!string.IsNullOrEmpty(where))
                {
                    final.Append("WHERE ");
                    final.Append(fmAnalysysAllWhere(fmwq,where));
                    final.Append(" ");
                }

                //GROUP BY
                if (groupBy!= null)
                {
                    final.Append("GROUP BY ");
                    // groupBy is a single expression string or a list of them. HAVING is written
                    // only inside this branch, so it is dropped when groupBy is null.
                    if (groupBy.GetType() == typeof(string))
                    {                                   
                        final.Append(fmSeparateTableAndField(fmwq,(string)groupBy));               
                        final.Append(" ");
                    }
                    else
                    {
                        final.Append(fmGluingCommaFields(fmwq,(List<string>)groupBy));
                        final.Append(" ");
                    }
                    if (!string.IsNullOrEmpty(having))
                    {
                        final.Append("HAVING ");
                        final.Append(fmAnalysysAllWhere(fmwq,having));
                        final.Append(" ");
                    }
                }

                //ORDER BY
                if (!string.IsNullOrEmpty(orderBy))
                {
                    final.Append("ORDER BY ");
                    final.Append(fmSeparateTableAndField(fmwq,orderBy));
                    final.Append(" ");
                    // The direction applies to the whole orderBy text, which
                    // fmSeparateTableAndField quotes as one identifier.
                    if (asc)
                        final.Append("ASC ");
                    else
                        final.Append("DESC ");
                }

                //LIMIT
                if (limit > 0)
                {
                    // A limit of 0 or less means no LIMIT clause.
                    final.Append("LIMIT ");
                    final.Append(limit.ToString());
                    final.Append(" ");
                }
                fmwq.query = final.ToString();
                return fmwq;
            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("getSelectReq(countTable={0},countFields={1},count=fieldsAgr={2},where={3},countGroupBy={4},having={5},orderBy={6})",
                    table, field.Count, fieldAgr.Count, where, groupBy, having, orderBy), e);
                return null;
            }
        }
        /// <summary>
        /// Returns "table (cols) VALUES(vals)" without "INSERT INTO", so callers can prefix it or
        /// join several. fmwq.DBtype must already be set. Column names are quoted directly rather
        /// than split on dots. For example, on PostgreSQL fields [a,b], values ["x'y", null] and
        /// table t give "t" ("a","b") VALUES('x`y',null).
        /// </summary>
        internal string getRequestInsertHalfText(FMW_query fmwq, string nameTable, List<string> fields, List<string> values)
        {
            try
            {
                if (fields.Count == 0 || values.Count == 0)
                {
                    worker.fmExceptionMessage("Insert(): Нечего инсертить");
                    return null;
                }

                string final = "";
                if (fields.Count == values.Count)
                {

                    StringBuilder ss = new StringBuilder();
                    StringBuilder vv = new StringBuilder();
                    for (int i = 0; i < fields.Count; i++)
                    {
                        ss.Append(fmGetYo(fmwq.DBtype));
                        ss.Append(fields[i]);
                        ss.Append(fmGetYo(fmwq.DBtype));

                        if (fields.Count - 1 > i) ss.Append(",");

                        // A C# null or the text "null" in any case becomes SQL NULL without
                        // quotes.
                        if (values[i] == null || values[i].ToLower() == "null")
                            vv.Append("null");
                        else
                        {
                            // Only the exact lower-cased UTC expression for this table's database
                            // passes through unquoted. Every other value is escaped and
                            // single-quoted.
                            if (values[i].ToLower() == UTC_TimeStamp(nameTable))
                                vv.Append(values[i]);
                            else
                            {
                                vv.Append("'");
                                vv.Append(fmCorrectMes(values[i]));
                                vv.Append("'");
                            }
                        }

                        if (fields.Count - 1 > i) vv.Append(",");

                    }


                    final = string.Format("{0} ({1}) VALUES({2})", fmGluingCommaTabl(fmwq,nameTable), ss.ToString(), vv.ToString());
                    return final;

                }
                else
                {
                    worker.fmExceptionMessage("Insert(string nameTable, List<string> fields, List<string> values): Количество полей и значений не совпадает!");
                    return null;
                }

            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("getRequestInsertHalfText({0},{1},{2})",
                    nameTable, fields.Count, values.Count), e);
                return null;
            }
        }
        /// <summary>
        /// Looks up DBtype before building because the quote character depends on it. The trailing
        /// ';' is what getRequestInsertOrUpdate strips later.
        /// </summary>
        internal FMW_query getRequestInsert(string nameTable, List<string> fields, List<string> values)
        {
            try
            {
                FMW_query fmwq = new FMW_query();
                fmwq.query_type = FMW_query_type.INSERT;
                fmwq.DBtype = worker.ShardManager.ShardDBTypeIdentified(nameTable);
                string final = getRequestInsertHalfText(fmwq,nameTable, fields, values);
                if (!string.IsNullOrEmpty(final))
                {
                    fmwq.query = string.Format("INSERT INTO {0};",final);
                    return fmwq;

                }
                else return null;
            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("getRequestInsert({0},{1},{2})",
                    nameTable, fields.Count, values.Count), e);
                return null;
            }
        }
        /// <summary>
        /// all is the text after "INSERT INTO", and the table name is everything before its first
        /// space. Text without a space makes Substring throw, and the catch returns null. DBtype is
        /// not set and no ';' is added.
        /// </summary>
        internal FMW_query getRequestInsert(string all)
        {
            try
            {
                FMW_query fmwq = new FMW_query();
                fmwq.query_type = FMW_query_type.INSERT;
                fmwq.tables.Add(all.Substring(0, all.IndexOf(' ')));
                fmwq.query = string.Format("INSERT INTO {0}", all);
                return fmwq;
            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("getRequestInsert({0})",
                    all), e);
                return null;
            }
        }
        /// <summary>
        /// Joins several half-texts as separate statements, each ending in ';'. The caller's fmwq
        /// supplies DBtype and tables.
        /// </summary>
        internal FMW_query getRequestInsert(List<string> allQueries, FMW_query fmwq)
        {
            try
            {
                fmwq.query_type = FMW_query_type.INSERT;

                StringBuilder final = new StringBuilder();
                foreach (string q in allQueries)
                {
                    final.Append(string.Format("INSERT INTO {0};", q));
                }

                fmwq.query = final.ToString();
                return fmwq;
            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("getRequestInsert({0})",
                    "list"), e);
                return null;
            }
        }
        /// <summary>
        /// The first countKeys entries are key columns. They are removed from the caller's own
        /// lists so that only the remaining columns appear in the update clause. For example,
        /// fields [oid,sid,val] with countKeys 2 give "... ON CONFLICT (oid,sid) DO UPDATE SET
        /// "val"='x'" on PostgreSQL. When countKeys equals the field count, nothing is removed.
        /// </summary>
        internal FMW_query getRequestInsertOrUpdate(string nameTable, List<string> fields, List<string> values,
                                                   int countKeys)
        {
            try
            {
                if (fields.Count == 0 || values.Count == 0)
                {
                    worker.fmExceptionMessage("getRequestInsertOrUpdate(): Нечего инсертить");
                    return null;
                }

                FMW_query fmwq = getRequestInsert(nameTable, fields, values);               


                if (countKeys > 0)
                {
                    if (fields.Count > countKeys)//небесплатно ,будет скушано тактов на перелопачивание массива
                    {//у нас есть уникальные ключи
                        fields.RemoveRange(0, countKeys);
                        values.RemoveRange(0, countKeys);
                    }
                    string duplicate_key = "DUPLICATE KEY UPDATE";
                    if (fmwq.DBtype == fmDBMSenum.PostgreSQL) duplicate_key = "CONFLICT (oid,sid) DO UPDATE SET";
                        // Drops the final ';' from the INSERT text before appending the clause.
                        // Update values go through fmValOrField, so parameter names and known
                        // table.column references stay unquoted.
                        fmwq.query = string.Format("{0} ON {1} {2}", fmwq.query.Substring(0, fmwq.query.Length - 1), duplicate_key, fmGluingFieldsAndValues(fmwq,fields, values));
                }
                return fmwq;
            }
            catch (Exception w)
            {
                worker.fmExceptionMessage(string.Format("getRequestInsertOrUpdate({0},{1},{2},{3})",
                    nameTable, fields.ToString(), values.ToString(), countKeys), w);
                return null;
            }
        }
        internal FMW_query getRequestDelete(string nameTable, string where = null, string orderBy = null, bool asc = true, int limit = -1)
        {
            try
            {
                FMW_query fmwq = new FMW_query();
                // The query_type is set to UPDATE here. SetCmdTimeout gives a longer timeout only
                // to ALTER, so this type gets the normal command timeout.
                fmwq.query_type = FMW_query_type.UPDATE;
                fmwq.DBtype = worker.ShardManager.ShardDBTypeIdentified(nameTable);
                StringBuilder final = new StringBuilder("DELETE FROM ");
                final.Append(fmGluingCommaTabl(fmwq,nameTable));
                final.Append(" ");
                //WHERE
                if (!string.IsNullOrEmpty(where))
                {
                    final.Append(" WHERE ");
                    final.Append(fmAnalysysAllWhere(fmwq,where));
                    final.Append(" ");
                }
                //ORDER BY
                if (!string.IsNullOrEmpty(orderBy))
                {
                    final.Append("ORDER BY ");
                    final.Append(fmSeparateTableAndField(fmwq,orderBy));
                    final.Append(" ");
                    if (asc)
                        final.Append("ASC ");
                    else
                        final.Append("DESC ");
                }

                //LIMIT
                if (limit > 0)
                {
                    final.Append("LIMIT ");
                    final.Append(limit);
                    final.Append(" ");
                }

                fmwq.query = final.ToString();
                return fmwq;

            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("Delete({0},{1},{2},{3},{4})",
                    nameTable, where, orderBy, asc.ToString(), limit.ToString()), e);
                return null;
            }
        }
        /// <summary>
        /// Field and value counts are checked before building. For example, fields [cnt] and values
        /// ["t.cnt"] on table t give "UPDATE `t` SET `cnt`=t.`cnt`", because "t" is in fmwq.tables
        /// and the value is treated as a column.
        /// </summary>
        internal FMW_query getRequestUpdate(string nameTable, List<string> fields, List<string> values, string where = null,
                                           string orderBy = null, bool asc = true, int limit = -1)
        {
            try
            {

                if (fields.Count != values.Count)
                {
                    worker.fmExceptionMessage("getUpdateReq(string nameTable, string[] fields, string[] values): Количество полей и значений не совпадает!");
                    return null;
                }
                FMW_query fmwq = new FMW_query();
                fmwq.query_type = FMW_query_type.UPDATE;
                fmwq.DBtype = worker.ShardManager.ShardDBTypeIdentified(nameTable);
                StringBuilder final = new StringBuilder("UPDATE ");
                final.Append(fmGluingCommaTabl(fmwq,nameTable));
                final.Append(" SET ");
                final.Append(fmGluingFieldsAndValues(fmwq,fields, values));
                final.Append(" ");
                //WHERE
                if (!string.IsNullOrEmpty(where))
                {
                    final.Append("WHERE ");
                    final.Append(fmAnalysysAllWhere(fmwq,where));
                    final.Append(" ");
                }
                //ORDER BY
                if (!string.IsNullOrEmpty(orderBy))
                {
                    final.Append("ORDER BY ");
                    final.Append(fmSeparateTableAndField(fmwq,orderBy));
                    final.Append(" ");
                    if (asc)
                        final.Append("ASC ");
                    else
                        final.Append("DESC ");
                }

                //LIMIT
                if (limit > 0)
                {
                    final.Append("LIMIT ");
                    final.Append(limit);
                    final.Append(" ");
                }

                fmwq.query = final.ToString();
                return fmwq;
            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("UpdateAll({0},{1},{2})",
                    nameTable, fields.Count, values.Count), e);
                return null;
            }

        }

        [Obsolete("Warning. getCustomRequest!")]
        internal FMW_query getCustomRequest(string request, FMW_query_type query_type)
        {

            try
            {
                FMW_query fmwq = new FMW_query();
                fmwq.query_type = query_type;

                //Определение типа и главной таблицы из запроса
                string q = "";
                // Classifies the statement from its first 60 characters, lower-cased and split on
                // single spaces. For example, "create table foo (...)" becomes CREATE with table
                // foo, and "select * from t" becomes SELECT with table t and no fixed shard.
                if (request.Length > 60) q = request.Substring(0, 60); else q = request;
                q = q.ToLower();
                string[] eq = q.Split(new char[] { ' ' });
                // Any statement whose second word is not "table" is pinned to MainShard unless the
                // select or insert checks below clear the shard again.
                if (eq.Length >= 3 && eq[1] == "table")
                {
                    if (eq[0] == "create") fmwq.query_type = FMW_query_type.CREATE;
                    fmwq.tables.Add(eq[2]);
                }
                else fmwq.shard = worker.ShardManager.MainShard;
                // This pattern needs exactly one token between select and from. "select a, b from
                // t" therefore keeps the passed type and MainShard.
                if (eq.Length >= 4 && eq[0] == "select" && eq[2] == "from")
                {
                    fmwq.query_type = FMW_query_type.SELECT;
                    fmwq.tables.Add(eq[3]);
                    fmwq.shard = null;
                }
                if (eq.Length >= 4 && eq[0] == "insert" && eq[1] == "into")
                {
                    fmwq.query_type = FMW_query_type.INSERT;
                    fmwq.tables.Add(eq[2]);
                    fmwq.shard = null;
                }
                // "alter table t ..." matches the table check first, recording t, and then becomes
                // ALTER, which gets timeout_alter in SetCmdTimeout.
                if (eq.Length >= 2 && eq[0] == "alter")
                {
                    fmwq.query_type = FMW_query_type.ALTER;
                }
                fmwq.query = request;

                return fmwq;
            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("getCustomRequest ({0})", request), e);
                return null;
            }


        }
        /// <summary>
        /// DBtype comes from the shard that fmwq holds after ShardIdentified, so quoting matches
        /// that shard's driver. Each defaults entry means: "" for NOT NULL, null for nullable, any
        /// other text for NOT NULL DEFAULT with that text inserted as written.
        /// </summary>
        internal FMW_query getCreateTableRequest(string table, string[] fields, string[] fieldsTypes, string[] defaults = null, bool auto = false)
        {
            try
            {
                FMW_query fmwq = new FMW_query();
                fmwq.query_type = FMW_query_type.CREATE;
                fmwq.tables.Add(table);
                worker.ShardManager.ShardIdentified(fmwq);
                fmwq.DBtype = fmwq.shard.shard_config.driver_type;
                //Собираем сначала данную структуру
                string S = "";
                
                //Формируем наборы
                string[] df = new string[fields.Length];
                // defaults may be shorter than fields, and the missing entries stay null, which
                // means nullable. A longer defaults array makes CopyTo throw, and the catch
                // returns null.
                if (defaults != null)
                    defaults.CopyTo(df, 0);
                for (int i = 0; i < fields.Length; i++)
                {

                    // With auto, the first field is written unquoted with AUTO_INCREMENT and
                    // becomes the primary key. For example, fields [id,name] and types
                    // [INT,VARCHAR] give "id INT NOT NULL AUTO_INCREMENT, `name` VARCHAR(255),
                    // PRIMARY KEY (`id`)".
                    if (i == 0 & auto)
                    {
                        S = S + fields[i] + " " + fieldsTypes[i] + " NOT NULL AUTO_INCREMENT, ";
                    }
                    else
                    {
                        // A field with no type entry gets VARCHAR(255) from fmGluingField.
                        if (fieldsTypes.Length - 1 < i)
                            S = S + fmGluingField(fields[i], null, true, fmwq.DBtype);
                        else  S = S + fmGluingField(fields[i], fieldsTypes[i], true, fmwq.DBtype);
                        
                        if (df[i] == string.Empty)
                            S = S + " NOT NULL, ";
                        else if (df[i] == null)
                            S = S + ", ";
                        else S = S + " NOT NULL DEFAULT " + df[i] + ", ";
                    }



                }
                //style MySQL
                if (auto) //Если есть авто инкремент
                {
                    //MySql
                    fmwq.query = string.Format("CREATE TABLE IF NOT EXISTS {0} ({1} PRIMARY KEY ({2})){3}",
                    fmGluingCommaTabl(fmwq,table), S, fmSeparateTableAndField(fmwq,fields[0]), fmwq.DBtype == fmDBMSenum.PostgreSQL ? "" : " CHARACTER SET=utf8");
                }
                else
                {
                    // Without auto nothing follows the last column, so its trailing ", " is
                    // removed. The auto branch keeps it because PRIMARY KEY comes after.
                    S = S.Remove(S.Length - 2);
                    //MySql
                    fmwq.query = string.Format("CREATE TABLE IF NOT EXISTS {0} ({1}){2}", fmGluingCommaTabl(fmwq,table), S, fmwq.DBtype == fmDBMSenum.PostgreSQL ? "" : "CHARACTER SET=utf8");

                }

                return fmwq;

            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("getCreateTableRequest({0},{1},{2})",
                    table, fields.Length, fieldsTypes.Length), e);
                return null;
            }
        }
        /// <summary>
        /// Quotes each entry with fmSeparateTableAndField and joins them with commas. An empty list
        /// gives an empty string.
        /// </summary>
        internal string fmGluingCommaFields(FMW_query fmwq,List<string> list)
        {
            try
            {
                StringBuilder s = new StringBuilder();
                for (int i = 0; i < list.Count; i++)
                {
                    s.Append(fmSeparateTableAndField(fmwq,list[i]));
                    if (list.Count - 1 > i) s.Append(",");
                }

                return s.ToString();
            }
            catch (Exception e)
            {
                return worker.fmExceptionMessage(string.Format("fmGluingComma({0})",
                    list.Count), e);
            }
        }
        /// <summary>
        /// Turns one expression into quoted form. Literals such as null, *, '' and the UTC
        /// expressions pass through, and "name" becomes `name`. For "u.name" only the part after
        /// the last dot is quoted, giving u.`name`, and "u.*" is returned unchanged.
        /// </summary>
        internal string fmSeparateTableAndField(FMW_query fmwq,string val)
        {

            try
            {
                if (val.ToLower() == "null" || val == "*" || val == "''" || val.ToLower() == "utc_timestamp()" || val.ToLower() == "now() at time zone 'utc'") return val;
                int a = val.IndexOf(" as ", StringComparison.CurrentCultureIgnoreCase);
                if (a != -1)
                {     
                    // The alias is recorded as a table so that later values like "u.id" are
                    // recognized by fmValOrField as columns. For example, "users as u" gives
                    // `users` as u.
                    fmwq.tables.Add(val.Remove(0, a + 4).Trim()); //добавляем псевдоним в список таблиц
                    return fmSeparateTableAndField(fmwq,val.Remove(a)) + " as " + val.Remove(0, a + 4).Trim();
                }


                val = val.Trim();


                if (val.LastIndexOf('.') == -1)
                    return fmGetYo(fmwq.DBtype) + val + fmGetYo(fmwq.DBtype);
                if (val.Remove(0, val.LastIndexOf('.') + 1) == "*")
                    return val;
                return val.Remove((val.LastIndexOf('.'))).Trim() + "."+fmGetYo(fmwq.DBtype) + val.Remove(0, val.LastIndexOf('.') + 1) + fmGetYo(fmwq.DBtype);
            }
            catch (Exception e)
            {
                return worker.fmExceptionMessage(string.Format("fmSeparateTableAndField({0})",
                    val), e);
            }
        }

        /// <summary>
        /// Only the first fieldAgr.Count fields can be aggregated. VAL_INT maps to COUNT,
        /// SUM_DECIMAL to SUM, MAX_DATE to MAX, and any other value uses its enum name. An alias
        /// stays outside the parentheses, so "price as p" with SUM_DECIMAL gives SUM(`price`) as p.
        /// The " as " split here is case-sensitive.
        /// </summary>
        private string fmGluingCommaFields(FMW_query fmwq,List<string> list, List<fmFunctionDB> fieldAgr)
        {
            try
            {
                StringBuilder s = new StringBuilder();
                //for agr fields concat
                for (int i = 0; i < fieldAgr.Count; i++)
                    if (fieldAgr[i] != fmFunctionDB.None)
                    {
                        s.Append(fieldAgr[i] switch { fmFunctionDB.VAL_INT => "COUNT", fmFunctionDB.SUM_DECIMAL => "SUM", fmFunctionDB.MAX_DATE => "MAX", _ => fieldAgr[i].ToString() });
                        s.Append("(");
                        
                        //table (псевдоним "поле as имя" - после скобки)
                        string[] alias = list[i].Split(new[] { " as " }, StringSplitOptions.None);
                        s.Append(fmSeparateTableAndField(fmwq, alias[0]));

                        s.Append(alias.Length > 1 ? ") as " + alias[1] : ")");
                        s.Append(",");
                    }
                    else
                    {
                        //table
                        s.Append(fmSeparateTableAndField(fmwq, list[i]));
                        s.Append(",");
                    }
                for (int i = fieldAgr.Count; i < list.Count; i++)
                {
                    s.Append(fmSeparateTableAndField(fmwq, list[i]));
                    s.Append(",");
                }

                string sss = s.ToString();
                // Every entry appended a comma, so the last character is removed.
                return sss.Remove(sss.Length - 1);
            }
            catch (Exception e)
            {
                return worker.fmExceptionMessage(string.Format("fmGluingComma({0})",
                    list.Count), e);
            }
        }
        /// <summary>
        /// A single entry goes through the string overload. Several entries replace fmwq.tables
        /// with the raw names, plus any aliases fmSeparateTableAndField adds, and are joined with
        /// commas.
        /// </summary>
        internal string fmGluingCommaTabl(FMW_query fmwq,List<string> list)
        {
            try
            {
                if (list.Count == 1)
                {
                   return fmGluingCommaTabl(fmwq,list[0]);
                }
                else
                {

                    fmwq.tables.Clear();
                    StringBuilder s = new StringBuilder();
                    for (int i = 0; i < list.Count; i++)
                    {
                        fmwq.tables.Add(list[i]);
                        s.Append(fmSeparateTableAndField(fmwq, list[i]));
                        if (list.Count - 1 > i) s.Append(",");
                    }

                    return s.ToString();
                }
            }
            catch (Exception e)
            {
                return worker.fmExceptionMessage(string.Format("fmGluingComma({0})",
                    list.Count), e);
            }

        }
        internal string fmGluingCommaTabl(FMW_query fmwq,string table)
        {
            try
            {
                // Resets the table list to just this name before quoting. Builders call this first
                // so that WHERE analysis sees the right tables.
                fmwq.tables.Clear();
                fmwq.tables.Add(table);
                return fmSeparateTableAndField(fmwq,table); 
            }
            catch (Exception e)
            {
                
                return worker.fmExceptionMessage(string.Format("fmGluingComma({0})",
                    table), e);
            }
        }
        /// <summary>
        /// Builds "field=value" pairs, with values classified by fmValOrField. Mismatched counts
        /// return null, which string.Format and StringBuilder write as empty text.
        /// </summary>
        private string fmGluingFieldsAndValues(FMW_query fmwq,List<string> fields, List<string> values)
        {
            try
            {

                if (fields.Count != values.Count)
                {
                    worker.fmExceptionMessage("fmGluingFieldsAndValues(List<string> fields, List<string> values): Количество полей и значений не совпадает!");
                    return null;
                }
                StringBuilder s = new StringBuilder();
                for (int i = 0; i < fields.Count; i++)
                {
                    s.Append(fmSeparateTableAndField(fmwq,fields[i]));
                    s.Append("=");
                    s.Append(fmValOrField(fmwq,values[i]));
                    if (fields.Count - 1 > i) s.Append(",");
                }

                return s.ToString();
            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("fmGluingFieldsAndValues(fields={0},values={1})",
                    fields.Count, values.Count), e);
                return null;
            }


        }
        internal string fmGluingField(string field, string fieldType, bool removeComma, fmDBMSenum dbt)
        {
            string s = "";
            try
            {
                // The column name is always quoted, unlike the AUTO_INCREMENT column in
                // getCreateTableRequest. For example, ("name","varchar",true,PostgreSQL) gives
                // "name" varchar(255).
                field = fmGetYo(dbt) + field + fmGetYo(dbt);

                if (string.IsNullOrEmpty(fieldType))
                    s = s + field + " VARCHAR(255), ";
                else if (fieldType.ToUpper() == "VARBINARY" || fieldType.ToUpper() == "VARCHAR")
                    s = s + field + " " + fieldType + "(255), ";
                else s = s + field + " " + fieldType + ", ";
                // removeComma strips the ", " that every branch above appends.
                if (removeComma)
                    s = s.Remove(s.Length - 2);
                return s;
            }
            catch (Exception e)
            {
                return worker.fmExceptionMessage(string.Format("fmGluingField({0},{1},{2})",
                    field, fieldType, removeComma.ToString()), e);
            }
        }
        /// <summary>
        /// Uses the enum name as the type. For example, SqlDbType.VarChar becomes "VarChar",
        /// matches the VARCHAR check case-insensitively, and gets "(255)".
        /// </summary>
        internal string fmGluingField(string field, SqlDbType fieldType, bool removeComma, fmDBMSenum dbt)
        {
            try
            {
                return fmGluingField(field, fieldType.ToString(), removeComma, dbt);
            }
            catch (Exception e)
            {
                return worker.fmExceptionMessage(string.Format("fmGluingField({0},{1},{2})",
                    field, fieldType, removeComma.ToString()), e);
            }
        }

        //АнализИСоздание для идентефикации код
        private string fmAnalysysAllWhere(FMW_query fmwq,string where)
        {
            try
            { //and or
                string final = string.Empty;
                // Splits on whichever connector's first occurrence lies later and recurses on both
                // sides. Pieces are rejoined in their original order with upper-case AND or OR, so
                // "a=1 or b=2 and c=3" gives "`a`='1' OR `b`='2' AND `c`='3'".
                int i1 = where.IndexOf(" and ", StringComparison.CurrentCultureIgnoreCase);
                int i2 = where.IndexOf(" or ", StringComparison.CurrentCultureIgnoreCase);
                if (i1 == -1 && i2 == -1)
                    return fmAnalysysSubWhere(fmwq,(where.Trim()));
                if (i1 > i2)
                    final = final + fmAnalysysAllWhere(fmwq,where.Remove(i1)) + " AND " + fmAnalysysAllWhere(fmwq,where.Remove(0, i1 + 5));
                else final = final + fmAnalysysAllWhere(fmwq,where.Remove(i2)) + " OR " + fmAnalysysAllWhere(fmwq,where.Remove(0, i2 + 4));
                return final;
            }
            catch (Exception e)
            {

                return worker.fmExceptionMessage(string.Format("fmAnalysysAllWhere({0})",
                    where), e);
            }
        }
        /// <summary>
        /// Rewrites one condition. IS [NOT] NULL, leading brackets and aggregate calls, trailing
        /// brackets, a leading NOT, LIKE, and comparison operators are tried in that order. Text
        /// matching none of them is returned unchanged.
        /// </summary>
        private string fmAnalysysSubWhere(FMW_query fmwq,string where)
        {
            try
            {

                string final = string.Empty;

                //is not null

                int i = where.IndexOf(" is not null", StringComparison.CurrentCultureIgnoreCase);
                // For example, "status is not null" gives "`status` IS NOT NULL". Any text after
                // the phrase is kept as written.
                if (i != -1) return fmSeparateTableAndField(fmwq,where.Remove(i)) + " IS NOT NULL" + where.Remove(0, i + 12);
                //is null
                i = where.IndexOf(" is null", StringComparison.CurrentCultureIgnoreCase);
                if (i != -1) return fmSeparateTableAndField(fmwq, where.Remove(i)) + " IS NULL" + where.Remove(0, i + 8);
                //(
                i = where.IndexOf("(");
                //Встретилась скобочка (
                if (i != -1)
                {

                    // pos ends as the largest of the first positions of '=', '>' and '<', or -1 if
                    // none appears. For example, in "(a=1" i is 0 and pos is 2.
                    int pos = -1;//position neerby chare operator =,>,<
                    //(= определение ближайшей к ( с права операции = > <
                    if (where.IndexOf('=') > pos)
                        pos = where.IndexOf('=');
                    if (where.IndexOf('>') > pos)
                        pos = where.IndexOf('>');
                    if (where.IndexOf('<') > pos)
                        pos = where.IndexOf('<');

                    // A leading '(' is kept and the rest is reprocessed. For example, "(a=1" gives
                    // "(`a`='1'".
                    if (pos == -1 || i < pos) //если операторов нет, или скобка ближе 
                    {
                        //Проверка на наличее незамкнутых скобок в начале строки и их перенос в конец
                        int countStartBracket = where.Length - where.TrimStart(new char[] { '(' }).Length;
                        //Если обнаружена в начале ненулевое кол-во символов (, то рекурсивный вызов этой функции до обнаружение первого оператора
                        if (countStartBracket > 0) return where.Remove(i + 1) + fmAnalysysSubWhere(fmwq,where.Remove(0, i + 1));
                        //Проыерка на наличие агрегатной функции перед скобкой, если есть то опять рекурсия
                        string selected = where.ToLower();
                        // For example, "sum(x)>5" keeps "sum(" and reprocesses "x)>5". The ')'
                        // branch then quotes x, and the result is "sum(`x`)>'5'".
                        if ((selected.IndexOf("sum(") != -1 || selected.IndexOf("avg(") != -1 ||
                            selected.IndexOf("min(") != -1 || selected.IndexOf("max(") != -1) ||
                            selected.IndexOf("count(") != -1 )
                            return where.Remove(i + 1) + fmAnalysysSubWhere(fmwq,where.Remove(0, i + 1));

                    }
                }
                //)
                //Если встретилась скобка ), which neerby to right operator some (
                int iii = where.LastIndexOf(")");
                //Нашли ближайшую с прана скобочку )
                if (iii != -1)
                {
                    //Проверка на наличее незамкнутых скобок в конце строки и их перенос в ccc
                    if (iii >= where.TrimEnd(new char[] { ')' }).Length)
                    if (where.Remove(iii).Contains("(") == false)
                        return fmAnalysysSubWhere(fmwq,where.Remove(iii)) + where.Remove(0, iii);

                    // Reached after the trailing-bracket shortcut above, which turns "a=1)" into
                    // "`a`='1')". When ')' comes before the operator, the text before it is quoted
                    // as a field and the rest is reprocessed.
                    int poss = -1;//position neerby chare operator =,>,<    
                    //определение ближайшей к ( с права операции = > <
                    if (where.IndexOf('=') > poss)
                        poss = where.IndexOf('=');
                    if (where.IndexOf('>') > poss)
                        poss = where.IndexOf('>');
                    if (where.IndexOf('<') > poss)
                        poss = where.IndexOf('<');
                    if (iii < poss)//Если скобочка ближе, то название она без скобки, до следующей рекурсия
                        return fmSeparateTableAndField(fmwq,where.Remove(iii)) + ")" + fmAnalysysSubWhere(fmwq,where.Remove(0, iii + 1));

                }

                //Not 
                int ii = where.IndexOf("not ", StringComparison.CurrentCultureIgnoreCase);
                // NOT is recognized only at the very start. For example, "not a=1" gives "NOT
                // `a`='1'".
                if (ii != -1)
                    if (ii == 0) return "NOT " + fmAnalysysSubWhere(fmwq,where.Remove(0, ii + 4));
                //like
                int o = where.IndexOf(" like ", StringComparison.CurrentCultureIgnoreCase);
                // For example, "name like %abc%" gives "`name` LIKE '%abc%'".
                if (o != -1)
                    return fmSeparateTableAndField(fmwq,where.Remove(o)) + " LIKE " + fmValOrField(fmwq,where.Remove(0, o + 6));
                //Название не содержит скобки. ведь тогда она была бы закрытой (наверн)
                for (int ii2 = 0; ii2 < where.Length; ii2++)
                    {
                        // Splits at the first comparison character. '!' is included so that "a!=1"
                        // gives "`a`!='1'".
                        if (where[ii2] == '=' || where[ii2] == '>' || where[ii2] == '<' || where[ii2] == '!')
                        {
                            if (ii2 + 1 < where.Length)
                            {
                                string s = string.Empty;
                                int ss = 0;
                                // A second operator character forms a two-character operator such
                                // as ">=" or "<>". An operator at the end of the text, as in
                                // "a>=", gets an empty literal: "`a`>=''".
                                if (where[ii2 + 1] == '=' || where[ii2 + 1] == '>' || where[ii2 + 1] == '<')
                                {
                                    ss = 1;
                                    s = where[ii2 + 1].ToString();
                                    if (ii2 + 2 < where.Length) { } else return fmSeparateTableAndField(fmwq,where.Remove(ii2)) + where[ii2] + s + "''";
                                }
                                if (where.Remove(0, ii2 + ss + 1).IndexOf('.') == -1)
                                {
                                    
                                        // An empty left side keeps only the operator and value.
                                        // For example, "=5" gives "='5'".
                                        if (string.IsNullOrEmpty(where.Remove(ii2)))
                                            return where[ii2] + s + fmValOrField(fmwq,where.Remove(0, ii2 + ss + 1).Trim());
                                        else return fmSeparateTableAndField(fmwq,where.Remove(ii2)) + where[ii2] + s +  fmValOrField(fmwq,where.Remove(0, ii2 + ss + 1).Trim());
                                }
                                else return fmSeparateTableAndField(fmwq,where.Remove(ii2)) + where[ii2] + s + fmValOrField(fmwq,where.Remove(0, ii2 + ss + 1).Trim());
                            }
                            else return fmSeparateTableAndField(fmwq,where.Remove(ii2)) + where[ii2] + "''";
                        }

                    }

                // No operator found: the text is returned as written.
                return where;//message or other
            }
            catch (Exception e)
            {
                worker.fmExceptionMessage(string.Format("fmAnalysysSubWhere({0})",
                    where), e);
                return null;
            }

        }
        private string fmValOrField(FMW_query fmwq,string val)
        {//если содержит точку и таблица существует, то будет считаться полем, иначе сообщением
            // Empty becomes '' and null becomes the SQL null keyword before any other check.
            if (val == "")
                val = "''";
            if (val == null)
                val = "null";
            // Names of registered query parameters are written as they are so the driver can bind
            // them.
            if (fmwq.parameters.ContainsKey(val)) //имя параметра запроса
                return val;
            if (val.ToLower() == "null" || val == "*" || val == "''" || val.ToLower() == "utc_timestamp()" || val.ToLower() == "now() at time zone 'utc'")
                return val;            
            else if (val.Contains("."))
            {
                // A dotted value is a column only when the part before its last dot is in
                // fmwq.tables. For example, "3.14" becomes '3.14' and "t.cnt" with t registered
                // becomes t.`cnt`.
                if(fmwq.tables.Contains(val.Remove(val.LastIndexOf('.')).Trim() ))
                    return fmSeparateTableAndField(fmwq,val);
                else return "'" + fmCorrectMes(val) + "'";
            }
            else return "'" + fmCorrectMes(val) + "'";
        }
        /// <summary>
        /// Escapes literal text by character replacement. For example, "it's C:\x" becomes "it`s
        /// C:/x". Empty text is returned as it is.
        /// </summary>
        internal static string fmCorrectMes(string message)
        {
            if (message.Length == 0) return message;
            string val = message;
            val = val.Replace('\'', '`');
            val = val.Replace('\\', '/');
            return val;
        }
        /// <summary>
        /// Identifier quote character: a double quote for PostgreSQL and a backtick for every other
        /// database type.
        /// </summary>
        internal static char fmGetYo(fmDBMSenum DBtype)
        {
            if (DBtype == fmDBMSenum.PostgreSQL)
                return '"';
            else return '`';
        }
    }
}
