/*
 * Changes the column types of the per-object tables named f_d_ plus the object's oid so they match
 * that object's sensors. AlterTablesForOptimize walks a list of objects, gets one ALTER TABLE
 * statement per table from GetOptimizeAlterForObjectNew and runs each in its own connection.
 * Meanwhile it reports progress through a WorkStateInfo that the caller can watch and pause. Table
 * status is read before and after the run so that the summed data and index sizes of the f_d_
 * tables can be logged. A failed table is logged and its oid collected, and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace NORTALIN.Utils {
    /// <summary>
    /// Progress shared with the caller: MaxValue is the object count, TekValue the objects handled
    /// so far, TekOperation the current step. Setting pause to true holds the loop before its next
    /// object, checking again every 5000 ms.
    /// </summary>
    public class WorkStateInfo {
        public int MaxValue = 0;
        public int TekValue = 0;
        public string TekOperation = "";
        public bool pause = false;
    }


    public static class OptimizeBase {

        /// <summary>
        /// Returns "Ok", or the message of an exception that got past the inner handlers.
        /// </summary>
        public static string AlterTablesForOptimize(FMWork worker, WorkStateInfo state, List<NORTALIN.Base.FObject> workObjects) {
            try {
                // A null state is replaced by a local one so progress can still be written, but
                // the caller sees none of it.
                if (state == null) state = new WorkStateInfo();

                DateTime dt = DateTime.Now;
                DateTime dtall = DateTime.Now;
                worker.Add("Start AlterTablesForOptimize");
                state.TekOperation = "Start AlterTablesForOptimize";
                //Альтерим таблицу
                DataTable tablestatusBefore = null;
                // Each connection is committed in finally even after the inner catch has logged a
                // failure; a failed status read leaves tablestatusBefore null, which later skips
                // the size report.
                string uidBase = worker.ConnectionBegin(86000);
                try {
                    try {
                        dt = DateTime.Now;
                        state.TekOperation = "SHOW TABLE STATUS FROM " + worker.Config.db;
                        tablestatusBefore = worker.SelectTable("SHOW TABLE STATUS FROM " + worker.Config.db , uidBase);
                    }
                    catch (Exception ex) {
                        worker.AddError("BaseBefore", ex);
                    }
                }
                finally {
                    worker.ConnectionCommit(uidBase);
                }
                int i = 0;
                List<string> errors = new List<string>();
                state.MaxValue = workObjects.Count;
                state.TekValue = 0;
                // Pause is checked only between objects, so a running ALTER is not interrupted.
                foreach (var item in workObjects) {
                    while (state.pause) {
                        state.TekOperation = "Pause";
                        System.Threading.Thread.Sleep(5000);
                    }

                    state.TekOperation = string.Format("[{0}] ALTER TABLE f_d_{1}", DateTime.Now, item.oid);
                    i++;
                    dt = DateTime.Now;
                    // The builder returns an empty string only when it failed; otherwise the text
                    // starts with ALTER TABLE, so a table with no clauses still runs a bare "ALTER
                    // TABLE f_d_" plus oid.
                    string query = GetOptimizeAlterForObjectNew(worker, item);
                    if (query.Length > 0) {
                        uidBase = worker.ConnectionBegin(86000);
                        try {
                            // sql_mode is cleared in the same batch before the ALTER, so the
                            // statement runs with no SQL modes set for that session.
                            worker.Execute("SET sql_mode = '';" + query, uidBase);
                        }
                        catch (Exception ex) {
                            worker.AddError("alter", ex);
                            errors.Add(item.oid.ToString());
                        }
                        finally {
                            worker.ConnectionCommit(uidBase);
                        }
                    }

                    // Duration is logged in whole minutes: a 100-second ALTER is 1.67 minutes and
                    // shows as "2 min".
                    worker.Add("Alter Table", "oid=" + item.oid + ", (" + i + "/" + workObjects.Count + ")", (DateTime.Now - dt).TotalMinutes.ToString("0") + " min. query: " + query);
                    // TekValue counts every object, including ones whose ALTER failed or was
                    // skipped.
                    state.TekValue++;
                }

                DataTable tablestatusAfter = null;
                uidBase = worker.ConnectionBegin(86000);
                try {
                    try {
                        dt = DateTime.Now;
                        state.TekOperation = "SHOW TABLE STATUS FROM " + worker.Config.db;
                        tablestatusAfter = worker.SelectTable("SHOW TABLE STATUS FROM " + worker.Config.db, uidBase);
                        worker.Add("Get Table Status After", (DateTime.Now - dt).TotalMinutes.ToString("0") + " min");
                    }
                    catch (Exception ex) {
                        worker.AddError("BaseAfter", ex);
                    }
                }
                finally {
                    worker.ConnectionCommit(uidBase);
                }

                try {
                    state.TekOperation = string.Format("Calculating spaces");
                    if (tablestatusBefore != null)
                        if (tablestatusAfter != null) {
                            ulong before = 0, ibefore = 0, after = 0, iafter = 0;

                            // Only tables starting with f_d_ are summed. Each is taken from the
                            // before set and looked up by name in the after set, so a table
                            // present only after the run is not counted.
                            foreach (DataRow row in tablestatusBefore.Rows) {
                                string strTableName = row["Name"].ToString();
                                if (strTableName.StartsWith("f_d_")) {
                                    // A NULL length turns into an empty string that ulong.Parse
                                    // rejects, which sends the whole size report to the catch
                                    // below.
                                    before += ulong.Parse(row["Data_length"].ToString());          //data_length
                                    ibefore += ulong.Parse(row["Index_length"].ToString());         //index_length

                                    var ddd = tablestatusAfter.Select("Name='" + strTableName + "'");
                                    if (ddd != null && ddd.Length > 0) {
                                        after += ulong.Parse(ddd[0]["Data_length"].ToString());      //data_length
                                        iafter += ulong.Parse(ddd[0]["Index_length"].ToString());     //index_length
                                    }
                                }
                            }

                            // Bytes are divided by 1024 three times: 5368709120 bytes are written
                            // as "5.000 Gb".
                            worker.Add("Base Big Big", "Before: Data: " + (before / 1024.0 / 1024.0 / 1024.0).ToString("0.000") + " Gb, Index: " + (ibefore / 1024.0 / 1024.0 / 1024.0).ToString("0.000") + " Gb", "After: Data: " + (after / 1024.0 / 1024.0 / 1024.0).ToString("0.000") + " Gb, Index: " + (iafter / 1024.0 / 1024.0 / 1024.0).ToString("0.000") + " Gb");
                        }
                }
                catch (Exception ex) {
                    worker.AddError("Calculating spaces", ex);
                }
                // Failed oids are logged once as a comma-separated list such as "12,40".
                if (errors.Count > 0)
                    worker.AddDebug("Errors uids on alter", errors.Count.ToString(), string.Join(",", errors));
                worker.Add("End AlterTablesForOptimize", (DateTime.Now - dtall).TotalMinutes.ToString("0") + " min");
            }
            catch (Exception e) {
                worker.AddError("Error on AlterTablesForOptimize in Utils", e);
                return e.Message;
            }
            // Done is set only when no exception reached the outer catch.
            state.TekOperation = "Done";
            return "Ok";
        }

       
        /// <summary>
        /// Builds a statement from the table's indexes and fixed per-kind types. Column clauses
        /// collect in sb; index drops and adds collect in dropIndexes, which is appended after all
        /// column clauses.
        /// </summary>
        public static string GetOptimizeAlterForObject(FMWork worker, NORTALIN.Base.FObject fo) {
            try {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                System.Text.StringBuilder dropIndexes = new System.Text.StringBuilder();
                sb.Append("ALTER TABLE f_d_");
                sb.Append(fo.oid);
                sb.Append(" ");

                //добавить новые индексы
                List<string> foitable = worker.GetIndexesInTable("f_d_" + fo.oid);
                List<string> indexcmdlist = new List<string>();
                foreach (NORTALIN.Sensors.Fsensor item in fo.sensorManager.getSensors("", false)) {
                    // sat and lat indexes are matched by DBColumnName, gps and di by
                    // OutSensorName; a di index is dropped only when the sensor lists no indexes
                    // of its own.
                    if (item.sensor_sys_name_simple == "sat" || item.sensor_sys_name_simple == "lat") {
                        if (foitable.Contains(item.DBColumnName)) {
                            dropIndexes.Append("DROP INDEX ");
                            dropIndexes.Append(item.DBColumnName);
                            dropIndexes.Append(", ");
                        }
                    }
                    if (item.sensor_sys_name_simple == "gps") {
                        if (foitable.Contains(item.OutSensorName)) {
                            dropIndexes.Append("DROP INDEX ");
                            dropIndexes.Append(item.OutSensorName);
                            dropIndexes.Append(", ");
                        }
                    }
                    if (item.sensor_sys_name_simple == "di") {
                        if (foitable.Contains(item.OutSensorName) && string.IsNullOrEmpty(item.getDBindexes())) {
                            dropIndexes.Append("DROP INDEX ");
                            dropIndexes.Append(item.OutSensorName);
                            dropIndexes.Append(", ");
                        }
                    }

                    // Definitions are separated by ';', columns by ',', and the index name joins
                    // the columns with '_': "lat,lon;speed" yields ADD INDEX lat_lon (lat, lon)
                    // and ADD INDEX speed (speed). indexcmdlist keeps two sensors from adding the
                    // same index.
                    string dbindexes = item.getDBindexes();
                    if (!string.IsNullOrEmpty(dbindexes)) {
                        string[] dbindex = dbindexes.Split(';');
                        foreach (var ssindx in dbindex) {
                            if (string.IsNullOrEmpty(ssindx)) continue;
                            string indexname = "";
                            string[] ssindlist = ssindx.Split(',');
                            indexname = ssindlist[0];
                            for (int i = 1; i < ssindlist.Length; i++) {
                                indexname += "_";
                                indexname += ssindlist[i];
                            }
                            if (!foitable.Contains(indexname) && !indexcmdlist.Contains(indexname)) {
                                dropIndexes.Append("ADD INDEX ");
                                dropIndexes.Append(indexname);
                                dropIndexes.Append(" (");
                                dropIndexes.Append(ssindlist[0]);
                                for (int i = 1; i < ssindlist.Length; i++) {
                                    dropIndexes.Append(", ");
                                    dropIndexes.Append(ssindlist[i]);
                                }
                                dropIndexes.Append("), ");
                                indexcmdlist.Add(indexname);
                            }
                        }
                    }

                    // Index handling above covers every sensor; type changes apply only to
                    // protocol sensors that have a stored column.
                    if (item.protocol_sensor_id == 0) continue; //Пропустим системные
                    if (!item.HasAcolumn) continue;
                    if (string.IsNullOrEmpty(item.DBColumnName)) continue;

                    // bool units map to TINYINT(1), speed, extpwr, intpwr, gsm and ai to FLOAT,
                    // lat and lon to DOUBLE, angle and sat to SMALLINT, alt to INT, each nullable
                    // with a NULL default.
                    if (item.units_type == "bool") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" TINYINT(1) NULL DEFAULT NULL, ");
                    }

                    if (item.sensor_sys_name_simple == "speed") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" FLOAT NULL DEFAULT NULL, ");
                    }
                    if (item.sensor_sys_name_simple == "lat") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" DOUBLE NULL DEFAULT NULL, ");
                    }
                    if (item.sensor_sys_name_simple == "extpwr") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" FLOAT NULL DEFAULT NULL, ");
                    }
                    if (item.sensor_sys_name_simple == "intpwr") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" FLOAT NULL DEFAULT NULL, ");
                    }
                    if (item.sensor_sys_name_simple == "lon") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" DOUBLE NULL DEFAULT NULL, ");
                    }
                    if (item.sensor_sys_name_simple == "gsm") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" FLOAT NULL DEFAULT NULL, ");
                    }
                    if (item.sensor_sys_name_simple == "ai") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" FLOAT NULL DEFAULT NULL, ");
                    }
                    if (item.sensor_sys_name_simple == "angle") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" SMALLINT NULL DEFAULT NULL, ");
                    }
                    if (item.sensor_sys_name_simple == "alt") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" INT NULL DEFAULT NULL, ");
                    }
                    if (item.sensor_sys_name_simple == "sat") {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" ");
                        sb.Append(item.DBColumnName);
                        sb.Append(" SMALLINT NULL DEFAULT NULL, ");
                    }
                }
                // Every clause ends in ", ", so trimming ',' and ' ' removes the last separator;
                // with no clauses the space after the table name goes too.
                string query = (sb.ToString() + dropIndexes.ToString().TrimEnd(new char[] { ',', ' ' })).TrimEnd(new char[] { ',', ' ' });
                return query;
            }
            catch (Exception ex) {
                worker.AddError("Error on GetOptimizeAlterForObject, oid=" + fo.oid, ex);
                return string.Empty;
            }
        }
        /// <summary>
        /// Builds the statement that AlterTablesForOptimize runs, starting from the table's column
        /// list. Each sensor column gets a nullable type from Classes_DB.getColumnTypeString, and
        /// columnset limits each name to one CHANGE clause. Unclaimed columns named di or do plus a
        /// digit are dropped.
        /// </summary>
        public static string GetOptimizeAlterForObjectNew(FMWork worker, NORTALIN.Base.FObject fo) {
            try {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                System.Text.StringBuilder dropIndexes = new System.Text.StringBuilder();
                sb.Append("ALTER TABLE f_d_");
                sb.Append(fo.oid);
                sb.Append(" ");

                HashSet<string> columnset = new HashSet<string>();
                List<string> foitable = worker.GetFieldsInTable("f_d_" + fo.oid);
                foreach (NORTALIN.Sensors.Fsensor item in fo.sensorManager.getSensors("", false)) {
                    if (!item.HasAcolumn) continue;
                    if (string.IsNullOrEmpty(item.DBColumnName)) continue;

                    // The default type comes from units_type; the branches below may switch it to
                    // units_type_column.
                    string columnType = Sensors.Classes_DB.getColumnTypeString(item.units_type);


                    // A separate OutSensorName column that exists is changed as well, typed from
                    // units_type_column, with a warning unless its name starts with probeg.
                    if (!string.IsNullOrEmpty(item.OutSensorName) && item.OutSensorName != item.DBColumnName && foitable.Contains(item.OutSensorName)) {
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.OutSensorName);
                        sb.Append(" ");
                        sb.Append(item.OutSensorName);
                        sb.Append(" " + Sensors.Classes_DB.getColumnTypeString(item.units_type_column) + " NULL DEFAULT NULL, ");
                        columnset.Add(item.OutSensorName);
                        if (!item.OutSensorName.StartsWith("probeg"))
                            worker.AddWarning("OutSensorName!=DBColumnName", fo.oid.ToString(), item.OutSensorName + " != " + item.DBColumnName);
                    }


                    // A can_drt sensor with exactly one input has a column named by
                    // sensor_sys_name, typed from units_type; afterwards the DBColumnName clause
                    // uses units_type_column.
                    if (item.sensor_sys_name_simple == "can_drt" && item.InSensors.Count == 1 && !columnset.Contains(item.sensor_sys_name)) {
                        columnType = Sensors.Classes_DB.getColumnTypeString(item.units_type_column);
                        sb.Append("CHANGE COLUMN ");
                        sb.Append(item.sensor_sys_name);
                        sb.Append(" ");
                        sb.Append(item.sensor_sys_name);
                        sb.Append(" " + Sensors.Classes_DB.getColumnTypeString(item.units_type) + " NULL DEFAULT NULL, ");
                        columnset.Add(item.sensor_sys_name);
                    }


                    // A name already in columnset gets no second clause, and columnset also keeps
                    // it out of the drop pass below.
                    if (columnset.Contains(item.DBColumnName)) continue;
                    if (item.sensor_id > 0 && item.protocol_sensor_id == 0) // У системных ompanel2 и ompanel3 датчиков protocol_sensor_id<=0
                        columnType = Sensors.Classes_DB.getColumnTypeString(item.units_type_column);
                    sb.Append("CHANGE COLUMN ");
                    sb.Append(item.DBColumnName);
                    sb.Append(" ");
                    sb.Append(item.DBColumnName);
                    sb.Append(" " + columnType + " NULL DEFAULT NULL, ");
                    columnset.Add(item.DBColumnName);

                    // Claimed columns leave foitable, so it ends up holding only columns no sensor
                    // uses.
                    foitable.Remove(item.DBColumnName);
                }

                string strWTF = "";
                foreach (var colName in foitable) {
                    // With leftovers di3, dout and speed only di3 is dropped, since 'u' is not a
                    // digit. A column named exactly di or do makes colName[2] throw, so the method
                    // logs and returns empty and that table is skipped.
                    if ((colName.StartsWith("di") || colName.StartsWith("do"))
                        && char.IsDigit(colName[2]) && !columnset.Contains(colName)) {
                        sb.Append("DROP COLUMN ");
                        sb.Append(colName);
                        sb.Append(", ");
                        strWTF += colName + ",";
                    }
                }
                // Dropped names are logged with a comma after each, e.g. "di3,do1,".
                if (!string.IsNullOrEmpty(strWTF))
                    worker.AddWarning("drop columns!", fo.oid.ToString(), strWTF);


                // The last ", " is trimmed as in the older builder, so a successful build never
                // returns an empty string.
                string query = (sb.ToString() + dropIndexes.ToString().TrimEnd(new char[] { ',', ' ' })).TrimEnd(new char[] { ',', ' ' });
                return query;
            }
            catch (Exception ex) {
                worker.AddError("Error on GetOptimizeAlterForObjectNew, oid=" + fo.oid, ex);
                return string.Empty;
            }
        }
    }
}
