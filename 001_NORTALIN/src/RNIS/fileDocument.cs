/*
 * Maps a document's metadata to rows of the f_rnis_files table through the FMWork data helpers.
 * save inserts a record and returns its new id, and parse turns a row back into an object. The
 * static loaders select by uid, by owner (type plus uid) or by the Archive owner type, and delete
 * and deleteByOwner remove rows by the same keys. Dates are kept as strings, exactly as stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace NORTALIN.RNIS
{
    public class fileDocument
    {
        public string fileName { get; set; }
        public string docName { get; set; }
        /// <summary>
        /// Document kind. Values 1 and 2 have their own labels, while 3 and any other value show
        /// the generic one. New objects default to 3.
        /// </summary>
        public int fileType = 3;
        public ulong uid { get; set; }
        public string docDate { get; set; }
        public string docEndDate { get; set; }
        /// <summary>
        /// Stored file path, saved in the file_path column.
        /// </summary>
        public string fileSysPath;

        public string fileTypeString
        {
            get
            {
                switch (fileType)
                {                    
                    case 1:
                        return "Договор";                        
                    case 2:
                        return "Соглашение";                        
                    case 3:
                        return "Прочее";                        
                    default:
                        return "Прочее";                        
                }
            }
        }


        private static string table = "f_rnis_files";
        /// <summary>
        /// Owner kind and id together identify what the document is attached to. Both are part of
        /// the filter in loadByOwner and deleteByOwner.
        /// </summary>
        public documentOwnerType ownerType;
        public ulong ownerUid;

        /// <summary>
        /// Writes every field except uid in a single insert and returns the generated id. If the
        /// insert throws, it logs and returns 0. This object's uid is not updated.
        /// </summary>
        public ulong save(FMWork work)
        {
            try
            {
                var result = work.InsertAndLastId(table, new List<string>() { "file_name", "doc_name", "owner_type", "owner_uid", "doc_date", "file_path", "doc_end_date", "doc_type" }, 
                    new List<string>() { fileName, docName, ((int)ownerType).ToString(), ownerUid.ToString(), docDate, fileSysPath, docEndDate, fileType.ToString() }, "");
                return result;
            }
            catch (Exception ex)
            {
                work.AddError("fileDocument save", ex);
            }

            return 0;
        }

        /// <summary>
        /// Returns null for a null row, or when any column is missing or fails to convert; a DBNull
        /// in a numeric column does this. A DBNull in a text column becomes an empty string.
        /// </summary>
        public static fileDocument parse(DataRow row)
        {
            if (row == null)
                return null;

            fileDocument result = new fileDocument();
            try
            {
                result.docName = row["doc_name"].ToString();
                result.fileName = row["file_name"].ToString();
                result.ownerType = (documentOwnerType)Convert.ToInt32(row["owner_type"]);
                result.ownerUid = Convert.ToUInt64(row["owner_uid"]);
                result.uid = Convert.ToUInt64(row["uid"]);
                result.docDate = row["doc_date"].ToString();
                result.docEndDate = row["doc_end_date"].ToString();
                result.fileSysPath = row["file_path"].ToString();
                result.fileType = Convert.ToInt32(row["doc_type"]);

                return result;
            }
            catch
            {
                return null;
            }
        }

        public static void deleteByOwner(FMWork work, documentOwnerType owner_type, ulong owner_uid)
        {
            // Removes every document of the given owner. The filter needs both owner_uid and
            // owner_type.
            work.Delete(table, string.Format("owner_uid={0} and owner_type={1}", owner_uid, (int)owner_type), "");
        }

        public static fileDocument load(FMWork work, ulong uid)
        {
            var row = work.SelectRow(table, "uid=" + uid.ToString(), "");

            // parse returns null for a null row or one that fails to convert.
            return parse(row);
        }

        public static List<fileDocument> loadArchiveDocs(FMWork work)
        {
            List<fileDocument> result = new List<fileDocument>();
            try
            {
                // Loads only rows with the Archive owner type and sorts them by docName. Rows that
                // fail to parse are dropped, and on error the list built so far is returned.
                DataTable t = work.SelectTable(table, string.Format("owner_type={0}", (int)documentOwnerType.Archive), true, "");
                              

                foreach (DataRow row in t.Rows)
                {
                    var fd = parse(row);
                    if (fd != null)
                        result.Add(fd);
                }

                result = result.OrderBy(x => x.docName).ToList();

            }
            catch (Exception ex)
            {
                work.AddError("fileDocument loadArchiveDocs", ex);
            }
            return result;
        }

        public static void delete(FMWork work, ulong uid)
        {
            work.Delete(table, "uid=" + uid.ToString(), "");
        }

        public static List<fileDocument> loadByOwner(FMWork work, documentOwnerType owner_type, ulong owner_uid)
        {
            List<fileDocument> result = new List<fileDocument>();
            try
            {
                // Same row handling as loadArchiveDocs, but filtered by owner and kept in the
                // order the table returns.
                DataTable t = work.SelectTable(table, string.Format("owner_uid={0} and owner_type={1}", owner_uid, (int)owner_type), true, "");

                foreach (DataRow row in t.Rows)
                {
                    var fd = parse(row);
                    if (fd != null)
                        result.Add(fd);
                }

            }
            catch (Exception ex)
            {
                work.AddError("fileDocument loadByOwner", ex);
            }
            return result;
        }
    }
}
