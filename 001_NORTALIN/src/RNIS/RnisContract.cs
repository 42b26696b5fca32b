/*
 * Maps one database row of an owner's balance and an optional row of contract file data into a
 * serializable record, and offers a text search over its fields. The constructor reads fixed
 * column names from both rows. isFindText matches a search string against the stored text fields.
 * The nested comparer orders RnisObject items by owner name.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace NORTALIN.RNIS
{
    [Serializable()]
    public class RnisContract
    {
        public UInt64 owner_id { get; set; }
        public String name_owner { get; set; }
        public String count { get; set; }
        public UInt64 file_id { get; set; }
        public String number { get; set; }
        public String data_end { get; set; }

        /// <summary>
        /// The files row may be null, which leaves file_id at 0 and number and data_end null. Any
        /// conversion error is swallowed, so the fields already assigned before the failing column
        /// keep their values and the rest stay at their defaults.
        /// </summary>
        public RnisContract(DataRow balans, DataRow files)
        {
            try
            {
                owner_id = Convert.ToUInt64(balans["uid"]);
                name_owner = balans["name"].ToString();
                count = balans["cnt"].ToString();
                if (files != null)
                {
                    file_id = Convert.ToUInt64(files["file_id"]);
                    number = files["doc_name"].ToString();
                    data_end = files["doc_end_date"].ToString();
                }
            }
            catch { }
        }

        public Boolean isFindText(String val)
        {
            // Each field is lowercased but val is not, so only a lowercase val can match.
            // name_owner and count must be non-null. The next line checks number and data_end only
            // when they are non-empty, because && binds tighter than ||.
            if (name_owner.ToLower().Contains(val) || count.ToLower().Contains(val)) return true;
            else if (!String.IsNullOrEmpty(number) && number.ToLower().Contains(val) || (!String.IsNullOrEmpty(data_end) && data_end.ToLower().Contains(val))) return true;
            return false;
        }

        public class SortByNameOwner : System.Collections.Generic.IComparer<RnisObject>
        {

            /// <summary>
            /// Uses string.CompareTo, a culture-sensitive comparison, on name_owner.
            /// </summary>
            public Int32 Compare(RnisObject x, RnisObject y)
            {
                return x.name_owner.CompareTo(y.name_owner);
            }

        }
    }
}
