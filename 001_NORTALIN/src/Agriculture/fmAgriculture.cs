/*
 * Stores an agriculture record in f_agriculture and its zones in f_agriculture_geo, which holds
 * one agriculture_id and geo_id pair per zone. Save writes the main row first to get Uid and then
 * the link rows. Update rewrites both, Delete removes links before the main row, and Load reads a
 * row that Parse turns back into an object with its zones. All database work goes through the
 * FMWork passed in, and failures are logged there and returned as 0, null or a message. The
 * CompareTo overloads order records by name, color or company name.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace NORTALIN.Agriculture {

    /// <summary>
    /// Агрегат развязки пользователей и геозон
    /// </summary>
    [System.Serializable]
    public class fmAgriculture {

        public UInt64 Uid { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public UInt64 Company_id { get; set; }

        private List<UInt64> geoZones = new List<UInt64>();
        public List<UInt64> GeoZones {
            get { return geoZones; }
            set {
                geoZones = value;
            }
        }


        public fmAgriculture() { }

        /// <summary>
        /// Keeps the given list itself, not a copy, so later changes the caller makes to it show up
        /// in GeoZones; Uid stays 0 until Save or Parse sets it.
        /// </summary>
        public fmAgriculture(string name, string color, UInt64 company_id, List<UInt64> geozones) {
            this.Name = name;
            this.Color = color;
            this.Company_id = company_id;
            this.geoZones = geozones;
        }

        /// <summary>
        /// Returns the new id, or 0 after logging. Uid is read from the main insert before the
        /// links are written, since each link row needs it; a throw during the link inserts returns
        /// 0 while Uid already holds the new id.
        /// </summary>
        public UInt64 Save(FMWork worker) {
            try {
                Uid = worker.InsertAndLastId("f_agriculture",
                    new List<string>() { "name", "color", "company_id" },
                    new List<string>() { Name, Color, Company_id.ToString() });

                for (int i = 0; i < geoZones.Count; i++) {
                    worker.Insert("f_agriculture_geo", new List<string>() { "agriculture_id", "geo_id" }, new List<string>() { Uid.ToString(), geoZones[i].ToString() });
                }

                return Uid;
            }
            catch (Exception e) {
                worker.AddError("Save() in fmAgriculture.cs", e);
                return 0;
            }
        }


        /// <summary>
        /// Returns null on success, otherwise an error code or the exception message. A link delete
        /// result of 0 is accepted because a record may have no zones, but the main delete must
        /// report at least one row.
        /// </summary>
        public string Delete(FMWork worker) {
            string con = "";
            try {
                int result = worker.Delete("f_agriculture_geo", "agriculture_id=" + Uid, con);
                if (result < 0) {
                    return "ErrorAgriDeleteGeo";
                }

                result = worker.Delete("f_agriculture", "agriculture_id=" + Uid, con);
                if (result < 1) {
                    return "ErrorAgriNotDelete";
                }

                return null;
            }
            catch (Exception e) {
                worker.AddError("Delete() in fmAgriculture.cs", e);
                return e.Message;
            }
        }


        /// <summary>
        /// A null or incomplete row throws inside the try, so the result is null after logging; the
        /// zone ids come from a second query keyed by the new Uid.
        /// </summary>
        public static fmAgriculture Parse(FMWork worker, DataRow row) {
            try {
                fmAgriculture agri = new fmAgriculture();

                agri.Uid = Convert.ToUInt64(row["agriculture_id"]);
                agri.Name = row["name"].ToString();
                agri.Color = row["color"].ToString();
                agri.Company_id = Convert.ToUInt64(row["company_id"]);

                List<string> list = worker.SelectList("f_agriculture_geo", "geo_id", "agriculture_id=" + agri.Uid, false);
                for (int i = 0; i < list.Count; i++) {
                    UInt64 geo_id = Convert.ToUInt64(list[i]);
                    // Repeated geo_id values are skipped, so link rows 5, 5, 9 give GeoZones [5,
                    // 9].
                    if (agri.geoZones.Contains(geo_id)) { continue; } else agri.geoZones.Add(geo_id);
                }

                return agri;
            }
            catch (Exception e) {
                worker.AddError("Parse() in fmAgriculture.cs", e);
                return null;
            }
        }


        /// <summary>
        /// A negative result from UpdateWhere or from the first failing link insert is returned
        /// unchanged, otherwise the UpdateWhere result; 0 after logging on exception.
        /// </summary>
        public int Update(FMWork worker) {
            string con = "";
            try {
                int result = worker.UpdateWhere("f_agriculture", new List<string>() { "name", "color", "company_id" }, new List<string>() { Name, Color, Company_id.ToString() }, "agriculture_id=" + Uid, con);
                if (result < 0) {
                    return result;
                }

                // All link rows are deleted and the current list reinserted, so zones taken out of
                // GeoZones also leave the table.
                worker.Delete("f_agriculture_geo", "agriculture_id=" + Uid, "");
                for (int i = 0; i < geoZones.Count; i++) {
                    int res = worker.Insert("f_agriculture_geo", new List<string>() { "agriculture_id", "geo_id" }, new List<string>() { Uid.ToString(), geoZones[i].ToString() }, con);
                    if (res < 0) {
                        return res;
                    }
                }

                return result;
            }
            catch (Exception e) {
                worker.AddError("Update() in fmAgriculture.cs", e);
                return 0;
            }
        }


        public static fmAgriculture Load(FMWork worker, UInt64 agriculture_id) {
            return Parse(worker, worker.SelectRow("f_agriculture", "agriculture_id=" + agriculture_id, ""));
        }


        /// <summary>
        /// Сравнение двух агрегатов по одному взятому полю
        /// </summary>
        /// <param name="main">Объект сравнения</param>
        /// <param name="value">(Имя поля и метод сортировки) напр. "name ascending"</param>
        /// <returns>число, 0 - равны, >1 - &gt;, "0 - &lt;"</returns>
        public int CompareTo(fmAgriculture main, string value) {
            fmAgriculture current = null;
            fmAgriculture target = null;
            // The second word sets direction: "ascending" compares this with main, anything else
            // swaps them so the sign flips. A value with no space throws IndexOutOfRangeException.
            if (value.Split(' ')[1].ToLower() == "ascending") {
                current = this;
                target = main;
            } else {
                current = main;
                target = this;
            }


            if (value.Split(' ')[0].ToLower() == "name")
                return current.Name.CompareTo(target.Name);
            else if (value.Split(' ')[0].ToLower() == "color")
                return current.Color.CompareTo(target.Color);

            else throw (new ArgumentException("Key is not found"));
        }


        public int CompareTo(List<FMUsers.fmCompanyClass> company, fmAgriculture main, string value) {
            fmAgriculture current = null;
            fmAgriculture target = null;
            if (value.Split(' ')[1].ToLower() == "ascending") {
                current = this;
                target = main;
            } else {
                current = main;
                target = this;
            }


            // Names come from the given company list; string.Compare puts a missing company (null
            // name) before any named one. With "company descending", this in "Beta" and main in
            // "Alpha", "Alpha" is compared with "Beta" and the result is negative.
            if (value.Split(' ')[0].ToLower() == "company")
                return string.Compare(getCompany(company, current.Company_id)?.Name, getCompany(company, target.Company_id)?.Name);

            else throw (new ArgumentException("Key is not found"));
        }


        /// <summary>
        /// Linear search by Uid; null when nothing matches or the list is null.
        /// </summary>
        FMUsers.fmCompanyClass getCompany(List<FMUsers.fmCompanyClass> company, UInt64 company_id) {
            try {
                for (int i = 0; i < company.Count; i++)
                    if (company[i].Uid == company_id)
                        return company[i];

                return null;
            } catch {
                return null;
            }
        }


        /// <summary>
        /// Получить поля объекта в виде строки для логирования
        /// </summary>
        /// <returns>строка подготовленная для логов</returns>
        public string getFields() {
            return "Agriculture_id: " + Uid +
                 ", name: " + Name +
                 ", color: " + Color +
                 ", company_id: " + Company_id;
        }

        /// <summary>
        /// Получить имя агрегата по id зоны
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="geo_id">id геозоны</param>
        /// <returns>Имя агрегата</returns>
        public static string getAgriNameByGeoZoneId(FMWork worker, UInt64 geo_id) {
            var list = worker.SelectList(new List<string>() { "f_agriculture as a", "f_agriculture_geo as g" }, "a.name", "a.agriculture_id=g.agriculture_id and g.geo_id=" + geo_id);
            string result = String.Empty;
            if (list != null) {
                if (list.Count > 0) {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    for (int i = 0; i < list.Count; i++) {
                        sb.Append(list[i]);
                        sb.Append(", ");
                    }
                    result = sb.ToString();
                    // Removes the trailing ", ": ["Wheat", "Corn"] becomes "Wheat, Corn, " and
                    // then "Wheat, Corn". A null or empty list gives the empty string.
                    result = result.Remove(result.Length - 2);
                }
            }
            return result;
        }
    }
}
