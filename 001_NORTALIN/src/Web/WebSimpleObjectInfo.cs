/*
 * A lightweight description of a tracked object, with static helpers that filter lists of these
 * descriptions by object id, owner, distributor and group. A separate filler copies icon, plate
 * and phone settings from key/value property rows into one instance. Each filter returns a new
 * list in the input order and does not change the input list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN;
using System.Web.Caching;

namespace NORTALIN.Web
{
    public class WebSimpleObjectInfo
    {
        public ulong object_id = 0;
        public ulong group_id = 0;
        public string name = "";
        public string icon = "";
        public int icon_w = 0;
        public int icon_h = 0;
        /// <summary>
        /// Rotation is on unless a property row turns it off.
        /// </summary>
        public bool icon_rotate = true;
        public string imei = "";
        public string     state_number;
        public int blockType = 0;
        public bool obj_ico_colored = false;
        public ulong owner_uid = 0;
        public ulong distr_uid = 0;
        public ulong company_id = 0;
        public string phone;
        public ulong proto_id;

        /// <summary>
        /// Matches on the decimal text of object_id, so "42" selects the object with id 42. A null
        /// or empty filter returns an empty list, not all objects.
        /// </summary>
        public static List<WebSimpleObjectInfo> getFiltered(List<WebSimpleObjectInfo> all, List<String> filter_uids)
        {
            List<WebSimpleObjectInfo> res = new List<WebSimpleObjectInfo>();
            if (filter_uids == null || filter_uids.Count == 0)
                return res;

            foreach (WebSimpleObjectInfo i in all)
            {
                // List.Contains scans the whole filter for every object, so the cost grows with
                // the product of both list sizes.
                if (filter_uids.Contains(i.object_id.ToString()))
                    res.Add(i);
            }
            return res;
        }

        public static List<WebSimpleObjectInfo> getFiltered(List<WebSimpleObjectInfo> all, ulong owner_uid)
        {
            List<WebSimpleObjectInfo> res = new List<WebSimpleObjectInfo>();
            foreach (WebSimpleObjectInfo i in all)
            {
                if (i.owner_uid == owner_uid)
                    res.Add(i);
            }
            return res;
        }

         /// <summary>
         /// Both distributor and group must match exactly; zero is compared like any other id.
         /// </summary>
         public static List<WebSimpleObjectInfo> getFilteredByDistr(List<WebSimpleObjectInfo> all, ulong distr_uid, ulong group_id)
        {
            List<WebSimpleObjectInfo> res = new List<WebSimpleObjectInfo>();
            foreach (WebSimpleObjectInfo i in all)
            {
                if (i.distr_uid == distr_uid && i.group_id == group_id)
                    res.Add(i);
            }
            return res;
        }

        /// <summary>
        /// Same as getFilteredByDistr, with the owner also required to match.
        /// </summary>
        public static List<WebSimpleObjectInfo> getFilteredByDistrAndOwner(List<WebSimpleObjectInfo> all, ulong distr_uid, ulong owner_uid, ulong group_id)
        {
            List<WebSimpleObjectInfo> res = new List<WebSimpleObjectInfo>();
            foreach (WebSimpleObjectInfo i in all)
            {
                if (i.distr_uid == distr_uid && i.owner_uid == owner_uid && i.group_id == group_id)
                    res.Add(i);
            }
            return res;
        }

        /// <summary>
        /// Rows need "key" and "value" columns. Unknown keys are ignored, and a later row with the
        /// same key overwrites an earlier one.
        /// </summary>
        public static void FillobjProps(WebSimpleObjectInfo wsoi, System.Data.DataRow[] prop_rows)
        {
            if (prop_rows == null || prop_rows.Length == 0)
                return;
            string key = string.Empty;
            foreach (System.Data.DataRow item in prop_rows)
            {
                key = item["key"].ToString();
                switch (key)
                {
                    case "obj_ico_name":
                        wsoi.icon = item["value"].ToString();
                        break;
                    case "obj_ico_width":
                        // int.TryParse writes 0 when parsing fails, so a bad width or height
                        // resets the field to 0 instead of keeping its old value.
                        int.TryParse(item["value"].ToString(), out wsoi.icon_w);
                        break;
                    case "obj_ico_height":
                        int.TryParse(item["value"].ToString(), out wsoi.icon_h);
                        break;
                    case "obj_ico_isRotate":
                        // bool.TryParse writes false on failure, so this reset keeps rotation on
                        // for bad text. obj_ico_colored has no such reset and becomes false.
                        if (!bool.TryParse(item["value"].ToString(), out wsoi.icon_rotate))
                            wsoi.icon_rotate = true;
                        break;
                    case "obj_ico_colored":
                        bool.TryParse(item["value"].ToString(), out wsoi.obj_ico_colored);
                        break;
                    case "state_number":
                        wsoi.state_number = item["value"].ToString();
                        break;
                    case "tel_number":
                        wsoi.phone = item["value"].ToString();
                        break;
                }
            }
        }
    }
}
