/*
 * Maps database rows into small report records. Protocol counts come from a DataRow the caller
 * supplies; per-object daily point counts come from the day statistics table, joined with objects
 * and companies. Both day queries bound a day from midnight to 23:00 of the given date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace NORTALIN.ReportStructure
{
    public class ProtoInfo
    {
        public int count = 0;
        public string proto_name = "";
        public int proto_id = 0;

        /// <summary>
        /// Reads the cnt, proto_id and proto_name columns. A missing column or an unconvertible
        /// value makes it return null instead of a partly filled record.
        /// </summary>
        public static ProtoInfo parse(DataRow row)
        {
            ProtoInfo ret = new ProtoInfo();
            try
            {
                ret.count = Convert.ToInt32(row["cnt"]);
                ret.proto_id = Convert.ToInt32(row["proto_id"]);
                ret.proto_name = row["proto_name"].ToString();
            }
            catch
            {
                ret = null;
            }
            return ret;
        }
    }

    public class objPointsInfo
    {
        public ulong oid;
        public string name;
        public string imei;
        public string cmp_name;
        public DateTime date;
        public int points;

        /// <summary>
        /// Lists objects with at least minPoints points on the given day, with object name, IMEI,
        /// company name and point count, ordered from most to fewest points. A null or empty result
        /// table gives an empty list.
        /// </summary>
        public static List<objPointsInfo> getDayStat(NORTALIN.FMWork worker, DateTime date, int minPoints)
        {
            List<objPointsInfo> ret = new List<objPointsInfo>();
            // диапазон для поиска в базе
            DataTable dt = worker.SelectTable(
                new List<string> { "f_objects", "f_users_company", "f_objects_day_stats" },
                new List<string> { "f_objects.object_name as oname", "f_objects.imei as oimei", 
                    "f_users_company.users_company_name as cname", "f_objects_day_stats.points as pnt","f_objects_day_stats.object_id as oid" },
                String.Format("f_objects_day_stats.day>={0} and f_objects_day_stats.day<={1} and f_objects_day_stats.points>={2} and f_objects_day_stats.object_id=f_objects.object_id and f_objects.company_id=f_users_company.users_company_id",
                    worker.GetDateTime(date.Date), worker.GetDateTime(date.Date.AddHours(23)),minPoints), false, "");

            if (dt == null || dt.Rows.Count == 0) return ret;

            // Список объектов
            foreach (DataRow dr in dt.Rows)
            {
                objPointsInfo info = new objPointsInfo();
                info.cmp_name = dr["cname"].ToString();
                info.imei = dr["oimei"].ToString();
                info.name = dr["oname"].ToString();
                info.oid = Convert.ToUInt64(dr["oid"]);
                info.points = Convert.ToInt32(dr["pnt"]);
                // Each record gets the date as passed in, not the day value stored in the row.
                info.date = date;
                ret.Add(info);
            }

            // Сортируем по значению
            ret = ret.OrderByDescending(x=>x.points).ToList();
            return ret;
        }

        // количество точек за день в таблице статистики
        public static int getObjectPointsCount(NORTALIN.FMWork worker,DateTime date,ulong oid)
        {
            int ret = 0;

            string count=worker.SelectField("f_objects_day_stats", "points", 
                String.Format("object_id={0} and day>={1} and day<={2}",
                oid,
                worker.GetDateTime(date.Date), worker.GetDateTime(date.Date.AddHours(23))), "");

            // No matching row, or an empty field, leaves the count at 0.
            if (!String.IsNullOrEmpty(count)) ret = Convert.ToInt32(count);
               
            return ret;
        }
    }
}
