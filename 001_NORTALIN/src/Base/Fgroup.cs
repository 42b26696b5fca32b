/*
 * Holds one group record loaded from a DataRow: id, parent id, name, subsystem id and email.
 */
using System;
using System.Data;

namespace NORTALIN.Base {
    /// <summary>
    /// Описатель Группы
    /// </summary>
    public class Fgroup {

        public UInt64 group_id = 0;
        public UInt64 parent_id = 0;
        public String group_name = "DefGroupName";
        public UInt64 susb_sys_id = 0;
        public String email = "";

        /// <summary>
        /// Конструктор описателя группы
        /// </summary>
        /// <param name="dr">датаров с описанием</param>
        public Fgroup(DataRow dr,bool has_name=true) {
            // has_name false keeps the default name when the row has no group_name column.
            loadFromDB(dr,has_name);
        }

        // Empty constructor
        public Fgroup() {}


        /// <summary>
        /// загружаем свойста
        /// </summary>
        /// <param name="dr">датаров с описанием</param>
        private void loadFromDB(DataRow dr, bool has_name) {
            try {
                // A failed TryParse sets the field to 0.
                UInt64.TryParse(dr["group_id"].ToString(), out group_id);
                UInt64.TryParse(dr["parent_id"].ToString(), out parent_id);
                if (has_name)
                    group_name = (String)dr["group_name"];
                // sub_sys_uid is read only when WebStatic.isRNIS is set.
                if (NORTALIN.Web.WebStatic.isRNIS)
                    UInt64.TryParse(dr["sub_sys_uid"].ToString(), out susb_sys_id);
                // Email has its own try, so a missing column leaves email as "" and does not
                // affect the fields above.
                try {
                    email = dr["email"].ToString();
                }
                catch { }
            }
            catch { }
        }
    }    
}
