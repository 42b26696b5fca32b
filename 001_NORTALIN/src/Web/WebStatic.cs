/*
 * Static helpers for the web layer, sharing static settings such as `isRNIS`, `lang` and
 * `doubleCulture`. They build the report-code-to-class map, format and parse numbers and
 * durations, look up time zones, read server properties and pack or unpack the session cookie.
 * They also build per-object status updates from `f_o_i` rows and turn `fmAlarm` records into
 * `ApiAlarm` objects. For object updates, rows with `sid=0` give each object's last data time,
 * status and special move code. Then rows for the GPS sensor type are parsed by `fillGeoMoi`, with
 * a stored stationary place used when coordinates are zero. A final pass derives a three-digit
 * move code. The alarm methods first narrow the objects to those `getVisibleObjects` returns for
 * the user group, except `getAlarmsInPoint` and `getTrackAlarms`, which take the object id as
 * given.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web;

using System.Data;
using System.Runtime.Serialization.Json;

using NORTALIN;
using NORTALIN.Base;
using NORTALIN.Utils;
using NORTALIN.Alarms;
namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
        /// <summary>
        /// When true, `reportsDict` drops the codes in `ReportsDictRNISDenied` and adds those in
        /// `ReportsDictRNISReport`; the flag is read on every access to the property, so changing
        /// it takes effect on the next read.
        /// </summary>
        public static bool isRNIS = false;
        public static bool workForFM4 = false;
        public static bool needRandomParam = false;
        /// <summary>
        /// Путь к шаблонам документов для отчетов РНИС
        /// </summary>
        public static string RNIS_Doc_Dir = "";
        public static Dictionary<string, string> rnisSubSystems = new Dictionary<string, string>();
        public static Dictionary<string, string> rnisReferences = new Dictionary<string, string>();
        //const
        public static string datePatt = "yyyy-MM-dd HH:mm:ss";
        public static double NANvalue = -1000;
        public static double NANvalue2 = -273;
        /// <summary>
        /// Словарь отчетов, для РНИС - кроме Отчета о проведении сельскохозяйственных работ. Словарь - "код отчета" = "Название класса".
        /// Для РНИС - запрещенные отчеты
        /// </summary>
        public static Dictionary<string, string> ReportsDictRNISDenied = new Dictionary<string, string>() { { "agro", "AgroReport" } };
        /// <summary>
        /// Словарь отчетов только для РНИС. Словарь - "код отчета" = "Название класса"
        /// Для РНИС - разрешенные отчеты
        /// </summary>
        public static Dictionary<string, string> ReportsDictRNISReport = new Dictionary<string, string>() { { "agroCultural", "AgroCulturalReport" }, { "journal", "JournalReport" } };
        public static double rnisMinActivityDist;
        /// <summary>
        /// en-US uses a point as the decimal separator, so `doubleToStr` always writes a point
        /// whatever the server culture is, and the `StrToDbl` overloads turn commas into points
        /// before parsing with this culture's number format.
        /// </summary>
        public static CultureInfo doubleCulture = new CultureInfo("en-US");
        /// <summary>
        /// Used as the translator by the `ToStringTime` overloads that take no `FMLang` argument;
        /// it must be set before a duration of one day or more is formatted through them, because
        /// the day label is translated through it.
        /// </summary>
        public static FMLang lang;
        /// <summary>
        /// Словарь типов отчетов - "код отчета" = "Название класса"
        /// </summary>
        public static Dictionary<string, string> reportsDict
        {
            get
            {
                // A new dictionary is built on every read, so a caller may change the returned map
                // without affecting later reads, at the cost of rebuilding it each time.
                Dictionary<string, string> rep = new Dictionary<string, string> { 
                    {"stops", "StopsReport"},  
                    {"mileage", "MileageReport"}, {"geozones", "GeoZonesReport"}, {"routes", "RoutesReport"},  
                    {"motohours", "MotohoursReport"} ,{"fuel", "FuelReport"} , {"normaFuel", "NormaFuelReport"} ,
                    {"speed", "SpeedReport"} , {"devstatus", "DeviceStatusReport"}, {"extdevstatus", "ExtDeviceStatusReport"},  
                    {"worktime", "WorkTimeReport"} , {"shifts", "ShiftsReport"} , {"geozonescontrol", "GeoZonesControlReport"}, 
                    {"termo", "TermoReport"}, {"actions", "ActionsReport"}, {"sos", "SosReport"}, {"shake", "ShakeReport"},
                    {"agro", "AgroReport"}, {"idents", "IdentsReport"}, {"task", "TaskReport"}, {"addequip", "AddEquipReport"}, 
                    {"consolidzones", "ConsolidatedZonesReport"}, {"constructor", "reportConctructor"}, {"fueldistribution", "FuelDistributionReport"}, 
                    {"weight", "WeightReport"}, {"taho", "TahoReport"}, {"taho_driver", "TahoDriverReport"}, {"events", "EventsReport"},
                    {"gsmqual", "GSMQualityReport"}, {"device_work", "DeviceWorkReport"}, {"system", "SystemReport"}, {"alarms", "AlarmReport"},
                    {"platon", "PlatonReport"}, {"addequipaction", "AdditionalEquipmentActionReport"}, {"driverfueldistrib", "DriverFuelDistributionReport"},
                    {"harvesterunloads", "HarvesterUnloadsReport"}, {"harvesterts", "HarvesterTSReport"}, {"special_machinery", "SpecialMachineryReport"} 
                };

                // Example in RNIS mode: "agro" is removed and "agroCultural" and "journal" are
                // added. The copy uses `Add`, so a code present both in the base list and in
                // `ReportsDictRNISReport` would make this getter throw `ArgumentException`.
                if (isRNIS)
                {
                    //удаляем запрещенные для РНИС
                    Dictionary<string, string> rep2 = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> kvp in rep)
                    {
                        if (ReportsDictRNISDenied.ContainsKey(kvp.Key))
                            continue;
                        rep2.Add(kvp.Key, kvp.Value);
                    }
                    //только РНИС, добавляем
                    foreach (KeyValuePair<string, string> kvp in ReportsDictRNISReport)
                    {
                        rep2.Add(kvp.Key, kvp.Value);
                    }
                    rep = rep2;
                }
                return rep;
            }
        }
        //const ends

        static int recurseGroupCounter = 0;

        /// <summary>
        /// Отбрасывает '[номер]' в имени сенсора
        /// </summary>
        /// <param name="sensor_sys_name"></param>
        /// <returns></returns>
        public static string getSimpleSensorSysName(string sensor_sys_name)
        {
            // Only trailing digit characters are removed, one at a time, and at least one
            // character is always kept: "fuel12" becomes "fuel", "12" becomes "1", and "temp[2]"
            // is returned unchanged because its last character is not a digit. A null name throws
            // on `Length`.
            string simple_name = sensor_sys_name;
            while ((simple_name.Length > 1) && (Char.IsNumber(simple_name[simple_name.Length - 1])))
            {
                simple_name = simple_name.Substring(0, simple_name.Length - 1);
            }
            //
            return simple_name;
        }

        /// <summary>
        /// Общая конвертация Double в string, Math2 округление, doubleCulture - разделитель запятая, точка. Округление до 2 знаков.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string doubleToStr(double val)
        {
            // Same as the two-argument overload with two decimal places.
            return doubleToStr(val, 2);
        }
        /// <summary>
        /// Общая конвертация Double в string, Math2 округление, doubleCulture - разделитель запятая, точка.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string doubleToStr(double val, int digitNum)
        {
            // `Math.Round` with no mode rounds halves to even, and `ToString` writes no trailing
            // zeros: 0.125 gives "0.12" and 3.0 gives "3".
            return Math.Round(val, digitNum).ToString(doubleCulture);
        }
        /// <summary>
        /// Парсит строку в double. Разделитель - запятая, точка
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static double StrToDbl(string s)
        {
            try
            {
                // "3,14" becomes "3.14" and parses to 3.14, but "1,234.5" becomes "1.234.5", fails
                // to parse and yields 0. Any failure, including a null string, returns 0, which
                // cannot be told apart from a real zero; use the `out` overload for that.
                return double.Parse(s.Replace(',', '.'), doubleCulture.NumberFormat);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Конвертация в double из string
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool StrToDbl(string s, out double val)
        {
            bool ok = false;
            // On failure `val` stays NaN and the method returns false, so callers can tell a bad
            // string from a parsed zero.
            val = double.NaN;
            try
            {
                val = double.Parse(s.Replace(',', '.'), doubleCulture.NumberFormat);
                ok = true;
            }
            catch { }
            return ok;
        }
        /// <summary>
        /// Конвертация в double из любого объекта
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static double StrToDbl(object o)
        {
            try
            {
                // Null objects and objects whose text is empty give 0 without parsing; any other
                // text goes to the string overload, which also returns 0 on a parse failure.
                if (o == null)
                    return 0;
                string s = o.ToString();
                if (string.IsNullOrEmpty(s))
                    return 0;
                return StrToDbl(s);
            }
            catch
            { }
            return 0;
        }
        /// <summary>
        /// Конвертация в double из любого объекта
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static bool StrToDbl(object o, out double val)
        {
            // Mirrors the string `out` overload: null or empty text returns false with `val` left
            // as NaN.
            bool ok = false;
            val = double.NaN;
            try
            {
                if (o == null)
                    return false;
                string s = o.ToString();
                if (string.IsNullOrEmpty(s))
                    return false;
                return StrToDbl(s, out val);
            }
            catch { }
            // Reached only if `ToString` on the object throws; `ok` is still false and `val` is
            // NaN.
            return ok;
        }
        public static string ToStringTime(long seconds, FMLang lang2, string lng)
        {
            // The seconds become a `TimeSpan` and are formatted with seconds shown and days kept
            // as a separate "days" part.
            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            return ToStringTime(ts, lang2, lng, true, false);
        }
        public static string ToStringTime(long seconds, string lng)
        {
            return ToStringTime(seconds, lang, lng);
        }

        public static string ToStringTime(TimeSpan ts, string lng, bool showSeconds = true)
        {
            return ToStringTime(ts, lang, lng, showSeconds, false);
        }
        /// <summary>
        /// Milliseconds are dropped by rebuilding the span from whole days, hours, minutes and
        /// seconds, so the "g" format gives only colon-separated parts: 3661 s gives "1:01:01"
        /// (three parts), while 90061 s gives "1:1:01:01" (four parts, days first).
        /// </summary>
        public static string ToStringTime(TimeSpan ts, FMLang lang2, string lng, bool showSeconds = true, bool inHours = false)
        {
            TimeSpan tsm = new TimeSpan(ts.Days, ts.Hours, ts.Minutes, ts.Seconds);
            string spanTime = tsm.ToString("g");
            // With `inHours`, days are folded into hours: 90061 s gives "25:01:01", which splits
            // into three parts and so skips the day branch.
            if (inHours)
                spanTime = string.Format("{0:00}:{1:00}:{2:00}", tsm.Days * 24 + tsm.Hours, tsm.Minutes, tsm.Seconds);
            string[] spans = spanTime.Split(':');
            // Four parts mean a day count is present. For 90061 s the result is "1", then the
            // translated "ReportDayInTime" text, a space and "1:01:01"; without seconds the tail
            // is "1:01".
            if (spans.Length == 4)
            {//есть дни
                if (showSeconds)//показывать секунды
                    spanTime = spans[1] + ":" + spans[2] + ":" + spans[3];
                else
                    spanTime = spans[1] + ":" + spans[2];
                spanTime = spans[0] + lang2.translate("ReportDayInTime", lng) + " " + spanTime;
            }
            else
            {//суток нет
                // No days: the hours, minutes and optionally seconds are joined again, so 3661 s
                // gives "1:01:01" or, without seconds, "1:01".
                if (showSeconds)//показывать секунды
                    spanTime = spans[0] + ":" + spans[1] + ":" + spans[2];
                else
                    spanTime = spans[0] + ":" + spans[1];
            }
            return spanTime;
        }
        /// <summary>
        /// Возвращает ссылку на TimeZone по id
        /// </summary>
        /// <param name="idTimeZone"></param>
        /// <returns></returns>
        public static TimeZoneInfo GetTimeZone(string idTimeZone)
        {
            // Ids are compared after removing single and double quotes from both sides, so "'UTC'"
            // matches a system zone with id "UTC". The system list is scanned on every call. Null
            // is returned when nothing matches or when anything throws, including a null id.
            try
            {
                foreach (var tz in TimeZoneInfo.GetSystemTimeZones())
                {
                    if (tz.Id.Replace("'", "").Replace("\"", "") == idTimeZone.Replace("'", "").Replace("\"", ""))
                        return tz;
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Инициализация первичных данных
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        public static WebStaticPrimaryInfo WebServerInit(FMWork worker)
        {
            // Each property is parsed with `TryParse`, which writes 0 or false into the field when
            // the text does not parse, replacing the field's previous value. When the query
            // returns an empty string, the parse is skipped and the field keeps the value
            // `WebStaticPrimaryInfo` gave it.
            WebStaticPrimaryInfo res = new WebStaticPrimaryInfo();
            try
            {
                string str = worker.SelectField("f_server_properties", "value", "key=SessionTime", "");
                if (!string.IsNullOrEmpty(str))
                    int.TryParse(str, out res.SessionTime);
                //
                str = worker.SelectField("f_sensors_types", "sensor_type_id", "sensor_sys_name=gps", "");
                if (!string.IsNullOrEmpty(str))
                    uint.TryParse(str, out res.gps_type_id);

                //
                str = worker.SelectField("f_server_properties", "value", "key=logApi", "");
                if (!string.IsNullOrEmpty(str))
                    bool.TryParse(str, out res.logApi);
                // Global API logging follows the stored flag; if an earlier read throws, this line
                // is skipped and the logging switch keeps whatever value it had before.
                apiLogging.Logging = res.logApi;

            }
            catch (Exception ex)
            {
                // The error is logged and the partly filled result is still returned, so callers
                // always get an object.
                worker.AddError("WebServerInit error", ex);
            }
            return res;
        }
        /// <summary>
        /// Значение свойства сервера из f_server_properties по ключу
        /// </summary>
        public static string getServerProperty(FMWork worker, string key)
        {
            // The key is appended to the filter text as it is, and the result is what
            // `SelectField` returns for the "value" column of the matching row.
            return worker.SelectField("f_server_properties", "value", "key=" + key, "");
        }
        /// <summary>
        /// Все свойства сервера из f_server_properties: ключ - значение
        /// </summary>
        public static List<KeyValuePair<string, string>> getServerProperties(FMWork worker)
        {
            List<KeyValuePair<string, string>> res = new List<KeyValuePair<string, string>>();
            try
            {
                // Every row becomes one pair in table order; duplicate keys are kept as separate
                // entries. On an error, the pairs collected so far are returned after logging.
                DataTable dt = worker.SelectTable("f_server_properties", false, "");
                foreach (DataRow dr in dt.Rows)
                    res.Add(new KeyValuePair<string, string>(dr["key"].ToString(), dr["value"].ToString()));
            }
            catch (Exception ex)
            {
                worker.AddError("getServerProperties error", ex);
            }
            return res;
        }
        public static CookieHelper WebServerParseCookie(HttpCookie cookie)
        {
            // A missing cookie or one without subkeys yields an empty helper. Only non-empty
            // subkey values overwrite the helper's defaults, and any exception also yields a fresh
            // empty helper. The cookie's name is not checked.
            if (cookie == null)
                return new CookieHelper();
            CookieHelper res = new CookieHelper();
            try
            {
                if ((cookie != null) && (cookie.HasKeys))
                {
                    string str = cookie.Values["session_id"];
                    if (!string.IsNullOrEmpty(str))
                        res.session_id = str;
                    //
                    str = cookie.Values["Culture"];
                    if (!string.IsNullOrEmpty(str))
                        res.Culture = str;
                    //
                    str = cookie.Values["langfile"];
                    if (!string.IsNullOrEmpty(str))
                        res.langfile = str;
                    //
                    str = cookie.Values["msgfile"];
                    if (!string.IsNullOrEmpty(str))
                        res.msgfile = str;
                    //
                    str = cookie.Values["login"];
                    if (!string.IsNullOrEmpty(str))
                        res.login = str;
                }
            }
            catch
            {
                return new CookieHelper();
            }
            return res;
        }
        public static HttpCookie WebServerFillCookie(CookieHelper ch)
        {
            if (ch == null)
                return null;
            // The inverse of `WebServerParseCookie`: the same five subkeys are written into a
            // cookie named "SGUID". A null helper or any exception while adding values gives null.
            HttpCookie res = new HttpCookie("SGUID");
            try
            {
                res.Values.Add("session_id", ch.session_id);
                res.Values.Add("Culture", ch.Culture);
                res.Values.Add("langfile", ch.langfile);
                res.Values.Add("msgfile", ch.msgfile);
                res.Values.Add("login", ch.login);
            }
            catch { return null; }
            return res;
        }
        /// <summary>
        /// Получить информацию об объктах на заданный промеж. времени
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="id_group_user"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        [Obsolete("FOI for delete!", true)]
        public static ApiObjectsUpdateInfo getApiMOI(FMWork worker, ulong id_group_user, DateTime dt, uint gps_type_id)
        {
            try
            {
                // Works out the group's visible objects and delegates to the list overload. On an
                // exception, the error text is put into `result` with an empty object list; it is
                // not written to the worker's error log here.
                List<ulong> vis_oids = getVisibleObjects(worker, id_group_user);
                return getApiMOI(worker, id_group_user, dt, gps_type_id, vis_oids);
            }
            catch (Exception ex)
            {
                ApiObjectsUpdateInfo apir = new ApiObjectsUpdateInfo();
                apir.objs = new List<ObjUpdInfo>();
                apir.result = "Error - " + ex.Message;
                return apir;
            }
        }
        /// <summary>
        /// Получить информацию об объктах на заданный промеж. времени
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="id_group_user"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        [Obsolete("FOI for delete!", true)]
        public static ApiObjectsUpdateInfo getApiMOI(FMWork worker, ulong id_group_user, DateTime dt, uint gps_type_id, List<ulong> vis_oids)
        {
            // The flags are reloaded on each call; when `FOI_2` is set, the whole request goes to
            // `FOI.getApiMOI` and `gps_type_id` is not used.
            RefacktoringFlags.load(worker);
            if (RefacktoringFlags.FOI_2)
                return FOI.getApiMOI(worker, id_group_user, dt, vis_oids);
            try
            {
                ApiObjectsUpdateInfo apir = new ApiObjectsUpdateInfo();
                apir.objs = new List<ObjUpdInfo>();
                // With no visible objects, an empty list is returned straight away, before
                // `result` is set.
                if (vis_oids.Count == 0)
                    return apir;

                DateTime totalStart = DateTime.Now;
                DateTime totalLastStart = DateTime.Now;
                TimeSpan ldtMoi = new TimeSpan();
                TimeSpan geoMoi = new TimeSpan();
                TimeSpan selectDt = new TimeSpan();
                // `ots` maps object id to its `ObjUpdInfo`, so the GPS pass can find objects
                // created from `sid=0` rows; the hash set makes each visibility check a
                // constant-time lookup.
                Hashtable ots = new Hashtable();
                HashSet<ulong> vis_oids_hs = new HashSet<ulong>(vis_oids);
                int datas1Count = 0;
                try
                {
                    DateTime customSelectTime = DateTime.Now;
                    DataTable ldts = null;
                    // A real `dt` makes the query incremental, returning only rows whose `dt_add`
                    // is later than `dt`; `DateTime.MinValue` returns every `sid=0` row.
                    if (dt > DateTime.MinValue)
                        ldts = worker.SelectTable("f_o_i", new List<string> { "oid", "val", "dt", "dt_add", "st" }, "sid=0 and dt_add>" + worker.GetDateTime(dt), false);
                    else
                        ldts = worker.SelectTable("f_o_i", new List<string> { "oid", "val", "dt", "st" }, "sid=0", false);

                    datas1Count = ldts.Rows.Count;
                    selectDt += DateTime.Now - customSelectTime;
                    ldtMoi = (DateTime.Now - totalLastStart);
                    totalLastStart = DateTime.Now;

                    foreach (DataRow dr1 in ldts.Rows)
                    {
                        // Rows of objects the user cannot see are skipped. A bad `oid` or `st`
                        // value throws out of the whole loop into the catch below, so the
                        // remaining `sid=0` rows are not read, while the GPS section still runs.
                        ulong oid = ulong.Parse(dr1["oid"].ToString());
                        if (!vis_oids_hs.Contains(oid))
                            continue;
                        string val = dr1["val"].ToString();
                        ObjUpdInfo moi = new ObjUpdInfo();
                        moi.oid = oid;
                        try
                        {
                            moi.ldt = Convert.ToDateTime(dr1["dt"]);
                        }
                        catch { }
                        moi.st = int.Parse(dr1["st"].ToString());
                        if (!String.IsNullOrEmpty(val))
                        {
                            // Plain substring checks: a `val` of "16670" also gives 667, and when
                            // both codes occur, as in "666667", 666 wins because it is checked
                            // last.
                            if (val.Contains("667"))
                                moi.move = 667;
                            if (val.Contains("666"))
                                moi.move = 666;
                        }
                        apir.objs.Add(moi);
                        // Registered so a GPS row for the same object updates this entry instead
                        // of creating a second one.
                        ots[moi.oid] = moi;
                    }//ldt запрос--
                }
                catch (Exception ex)
                {
                    worker.AddError("WebStatic, getApiMOI ldt", ex);
                    apir.result = "ERROR - " + ex.Message;
                }
                //GEO
                var selectTimeLdt = DateTime.Now - totalLastStart;
                totalLastStart = DateTime.Now;
                try
                {
                    DateTime customSelectTime = DateTime.Now;
                    DataTable gpss = null;
                    // GPS rows are picked by sensor type id (`pid`) and, when incremental, by
                    // `dt_add`. Visibility is checked in the loop rather than in the query.
                    if (dt > DateTime.MinValue)
                        gpss = worker.SelectTable("f_o_i", new List<string> { "oid", "tval", "val", "dt" }, string.Format("dt_add>{1} and pid={0}", gps_type_id, worker.GetDateTime(dt)), false);
                    else
                        gpss = worker.SelectTable("f_o_i", new List<string> { "oid", "tval", "val", "dt" }, string.Format("pid={0}", gps_type_id), false);
                    selectDt += DateTime.Now - customSelectTime;
                    geoMoi = DateTime.Now - totalLastStart;

                    DateTime startGeo = DateTime.UtcNow;
                    DataTable stationaryPlacesGlb = null;
                    TimeSpan stationaryPlacesSum = new TimeSpan();
                    int stationaryCount = 0;
                    foreach (DataRow dr in gpss.Rows)
                    {
                        ulong oid = ulong.Parse(dr["oid"].ToString());
                        ObjUpdInfo moi = null;
                        // An object seen in the `sid=0` pass is reused. Otherwise a visible object
                        // is added with GPS data only, so it may lack `ldt` and `st`.
                        if (ots.ContainsKey(oid))
                            moi = (ObjUpdInfo)ots[oid];
                        if (moi == null)//новый объект - в list-е не было
                        {
                            if (!vis_oids_hs.Contains(oid))
                            {
                                continue;
                            }
                            //FM-1808 - возвращаем координаты последней известной точки одного обьекта, убираем условие в группу без gps-датчика
                            moi = new ObjUpdInfo();
                            apir.objs.Add(moi);
                            moi.oid = oid;
                            ots[oid] = moi;
                        }
                        fillGeoMoi(worker, dr, moi);
                        try//если gps не прошел проверку на корректность (равно 0) или потерялся (нет строки в f_o_i), то пробуем получить сохраненные координаты и sat_num из свойства объекта!
                        {
                            // When `fillGeoMoi` left a zero coordinate, the object's
                            // "stationary_place" property ("lat;lon") is used instead. For
                            // example, "10.5;20,25" gives lat 10.5 and lon 20.25, because
                            // `StrToDbl` turns the comma into a point.
                            if (moi.lat == 0 || moi.lon == 0)
                            {
                                startGeo = DateTime.UtcNow;
                                // All stationary-place properties whose value contains ';' are
                                // loaded once, on the first object that needs one. Later objects
                                // are matched in memory with `DataTable.Select`, not with a query
                                // per object.
                                if (stationaryPlacesGlb == null)
                                {
                                    //заменяем запрос на получение индивидуального свойства на получение списка таких свойств для искомых объектов и вычисляем нужное в памяти
                                    stationaryPlacesGlb = worker.SelectTable("f_properties", "key=stationary_place and value like %;%", false);
                                }
                                DataRow[] stationaryPlaces = stationaryPlacesGlb.Select($"object_id={oid}");
                                stationaryCount++;
                                if (stationaryPlaces != null && stationaryPlaces.Length > 0)
                                {
                                    string sp = stationaryPlaces[0]["value"].ToString();
                                    if (!string.IsNullOrEmpty(sp))
                                    {
                                        // A value that splits into fewer than two parts throws on
                                        // `res[1]`; the catch below logs it with the object id and
                                        // moves on to the next row.
                                        string[] res = sp.Split(';');
                                        moi.lat = StrToDbl(res[0].Trim());
                                        moi.lon = StrToDbl(res[1].Trim());
                                    }
                                }
                                stationaryPlacesSum += DateTime.UtcNow - startGeo;
                            }
                        }
                        catch (Exception ex)
                        {
                            worker.AddError(@"WebStatic, getApiMOI stationary_place. oid=" + oid.ToString(), ex);
                        }
                    }//timestamp
                }
                catch (Exception ex)
                {
                    worker.AddError("WebStatic, getApiMOI gps", ex);
                    apir.result = "ERROR - " + ex.Message;
                }

                var geoSectionTime = DateTime.Now - totalLastStart;
                totalLastStart = DateTime.Now;
                // Objects holding code 666 or 667 keep it as it is. Every other object gets a
                // three-digit code: readiness, then connection, then motion.
                foreach (ObjUpdInfo moi in apir.objs)
                {
                    if ((moi.move == 666) || (moi.move == 667))
                    {
                        continue;//дальше не продолжаем, т.к. передан идентификатор. См. ObjUpdInfo.move
                    }
                    try
                    {
                        // First digit: 3 by default, 2 if a GPS or last-data time is known, 1 if
                        // more than three satellites are seen. Example: sat 5, `ldt` two minutes
                        // old, `maxConTime` 10, `move` 1 gives "111" (111). Example: sat 0, `ldt`
                        // an hour old, `maxConTime` 10, `move_tek` 0 gives "200" (200).
                        string newMove = "3";
                        if ((moi.dtt > DateTime.MinValue) || (moi.ldt > DateTime.MinValue))
                            newMove = "2";
                        // The GPS row can be missing from an incremental window while the `sid=0`
                        // row is present. In that case the object's latest GPS row is fetched
                        // without the `dt_add` filter. The first digit was already chosen above,
                        // so only the satellite check and later digits see the refreshed values.
                        if ((moi.dtt == DateTime.MinValue) && (moi.ldt > DateTime.MinValue))//обнулилось тма
                        {
                            DataRow drt = worker.SelectRow(new List<string> { "f_o_i" }, new List<string> { "tval", "val", "dt" },
                                string.Format("oid={1} and pid={0}", gps_type_id, moi.oid), "");
                            if (drt != null)
                                fillGeoMoi(worker, drt, moi);
                        }

                        if (moi.sat > 3)//кол-во спутников больше 3
                            newMove = "1";
                        // `ldt` is compared with the current UTC time, so it must be stored in UTC
                        // for the window of `maxConTime` minutes to be right; a `maxConTime` of 0
                        // makes the second digit 0 for any `ldt` that is not in the future.
                        if ((DateTime.Now.ToUniversalTime() - moi.ldt).TotalSeconds < moi.maxConTime * 60)
                            newMove += "1";
                        else
                            newMove += "0";
                        //
                        if ((DateTime.Now.ToUniversalTime() - moi.ldt).TotalSeconds < moi.maxConTime * 60)
                        {
                            if (moi.move > 0)
                                newMove += "1";
                            else
                                newMove += "0";
                        }
                        else
                        {
                            if (moi.move_tek > 0)
                                newMove += "1";
                            else
                                newMove += "0";
                        }
                        //
                        moi.move = int.Parse(newMove);
                    }
                    catch { }
                }
                var fillGeoTime = DateTime.Now - totalLastStart;
                totalLastStart = DateTime.Now;

                apir.result = "Ok";
                var TotalSpend = DateTime.Now - totalStart;
                double percentSqlTime = selectDt.TotalSeconds / TotalSpend.TotalSeconds * 100;
                return apir;
            }
            catch (Exception ex)
            {
                ApiObjectsUpdateInfo apir = new ApiObjectsUpdateInfo();
                apir.objs = new List<ObjUpdInfo>();
                apir.result = "Error - " + ex.Message;
                worker.AddError("getApiMOI", ex);
                return apir;
            }
        }

        /// <summary>
        /// Получаем геоданные (и скорость) для одного объекта на основе входной строки
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="drt"></param>
        /// <param name="moi"></param>
        [Obsolete("FOI for delete!", true)]
        static void fillGeoMoi(FMWork worker, DataRow drt, ObjUpdInfo moi)
        {
            // With an empty or null `tval`, coordinates, direction and move fields are left as
            // they are; only the satellite count and time below are read.
            if (Convert.IsDBNull(drt["tval"]) || string.IsNullOrEmpty(drt["tval"].ToString()))
            {
            }
            else
            {
                // Fields of `tval` split on ';' are read by position: 0 lat, 1 lon, 3 direction, 5
                // `move_tek`, 6 `move`, 7 `maxConTime`; positions 2 and 4 are not read. Each group
                // has its own try, so "10.5;20.5;0;90" sets lat, lon and dir 90 and leaves the
                // move fields untouched.
                string[] res = drt["tval"].ToString().Split(';');
                try
                {
                    try
                    {
                        moi.lat = StrToDbl(res[0]);
                        // A value that `SensorManager.IsValidDoubleValue` rejects becomes 0, which
                        // is what makes the caller fall back to the stationary place.
                        if (!SensorManager.IsValidDoubleValue(moi.lat))
                            moi.lat = 0;

                        moi.lon = StrToDbl(res[1]);
                        if (!SensorManager.IsValidDoubleValue(moi.lon))
                            moi.lon = 0;
                    }
                    catch { }

                    try
                    {
                        moi.dir = StrToDbl(res[3]);
                        if (!SensorManager.IsValidDoubleValue(moi.dir))
                            moi.dir = 0;
                    }
                    catch
                    {
                        moi.dir = 0;
                    }
                    try
                    {
                        // These three fields are parsed in order inside one try, so a bad
                        // `move_tek` also leaves `move` and `maxConTime` unchanged. `move` is not
                        // overwritten when it already holds 666 or 667 from the `sid=0` row.
                        moi.move_tek = int.Parse(res[5]);
                        if ((moi.move != 666) && (moi.move != 667))
                            moi.move = int.Parse(res[6]);
                        moi.maxConTime = int.Parse(res[7]);
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    worker.AddError(string.Format("getApiMOI latlon oid={0}, tval={1}", moi.oid, drt["tval"].ToString()), ex);
                }
            }
            // `TryParse` writes 0 into `sat` when `val` is not an integer, so an unreadable count
            // counts as no satellites.
            int.TryParse(drt["val"].ToString(), out moi.sat);
            if (!SensorManager.IsValidDoubleValue(moi.sat))
                moi.sat = 0;
            try
            {
                // An unconvertible `dt` keeps the previous `dtt`, which stays `DateTime.MinValue`
                // for a new object.
                moi.dtt = Convert.ToDateTime(drt["dt"]);
            }
            catch { }
        }
        /// <summary>
        /// Получить инфо по одному объекту
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="id_group_user"></param>
        /// <param name="object_id"></param>
        /// <returns></returns>
        [Obsolete("FOI for delete!", true)]
        public static ObjUpdInfo getApiMOI(FMWork worker, ulong id_group_user, ulong object_id, uint gps_type_id)
        {
            // Same as the five-argument overload, with the visibility check switched on.
            return getApiMOI(worker, id_group_user, object_id, gps_type_id, true);
        }
        /// <summary>
        /// Получить инфо по одному объекту
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="id_group_user"></param>
        /// <param name="object_id"></param>
        /// <param name="needCheckVisible">нужно ли проверять доступность для отслеживания для юзера</param>
        /// <returns></returns>
        [Obsolete("FOI for delete!", true)]
        public static ObjUpdInfo getApiMOI(FMWork worker, ulong id_group_user, ulong object_id, uint gps_type_id, bool needCheckVisible)
        {
            // Same flag switch as the list version: with `FOI_2` set, the work goes to
            // `FOI.getApiMOI` and the code below does not run.
            RefacktoringFlags.load(worker);
            if (RefacktoringFlags.FOI_2)
                return FOI.getApiMOI(worker, id_group_user, object_id, needCheckVisible);
            // Null is returned for an object the group cannot see. Null is also returned when
            // there is no `sid=0` row or when reading fails, so callers must handle null.
            if (needCheckVisible)
                if (!IsVisibleObject(worker, id_group_user, object_id))//объект не доступен для отслеживания у юзера
                    return null;
            ObjUpdInfo moi = new ObjUpdInfo();
            try
            {
                try
                {
                    // Unlike the list version, a failure while reading the `sid=0` row is logged
                    // and ends the call with null instead of continuing with GPS data.
                    DataRow drt = worker.SelectRow("f_o_i", "oid=" + object_id + " and sid=0", "sid", false);
                    if (drt == null)
                        return null;
                    string val = drt["val"].ToString();
                    moi.oid = object_id;
                    try
                    {
                        moi.ldt = Convert.ToDateTime(drt["dt"]);
                    }
                    catch { }
                    moi.st = int.Parse(drt["st"].ToString());
                    if (!String.IsNullOrEmpty(val))
                    {
                        if (val.Contains("667"))
                            moi.move = 667;
                        if (val.Contains("666"))
                            moi.move = 666;
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("WebStatic, getApiMOI obj ldt", ex);
                    return null;
                }
                try
                {
                    // Every GPS row of the object is applied in turn, so when several match, the
                    // values from the last row remain.
                    DataTable dts = worker.SelectTable("f_o_i", new List<string> { "val", "tval", "dt" }, string.Format("oid={0} and pid={1}", object_id, gps_type_id), false);
                    foreach (DataRow drt in dts.Rows)
                    {
                        fillGeoMoi(worker, drt, moi);
                        //
                        int.TryParse(drt["val"].ToString(), out moi.sat);
                        try//FM-709 - отключение ошибок
                        {
                            moi.dtt = Convert.ToDateTime(drt["dt"]);
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("WebStatic, getApiMOI obj gps", ex);
                    return null;
                }
                //возможна только координата и скорость, остальное нужно приводить к норме
                if ((moi.move == 666) || (moi.move == 667))
                {
                    return moi;//дальше не продолжаем, т.к. передан идентификатор. См. ObjUpdInfo.move
                }
                try
                {
                    // Same digit rules as the list version, except the first digit starts at 2
                    // instead of 3. A single object with no known times therefore gets 2 as its
                    // first digit, for example "200".
                    string newMove = "2";
                    if (moi.sat > 3)//кол-во спутников больше 3
                        newMove = "1";
                    if ((DateTime.Now.ToUniversalTime() - moi.ldt).TotalSeconds < moi.maxConTime * 60)
                        newMove += "1";
                    else
                        newMove += "0";
                    //
                    if ((DateTime.Now.ToUniversalTime() - moi.ldt).TotalSeconds < moi.maxConTime * 60)
                    {
                        if (moi.move > 0)
                            newMove += "1";
                        else
                            newMove += "0";
                    }
                    else
                    {
                        if (moi.move_tek > 0)
                            newMove += "1";
                        else
                            newMove += "0";
                    }
                    //
                    moi.move = int.Parse(newMove);
                }
                catch { }
            }
            catch (Exception)
            {
                // Any other failure also gives null rather than a partly filled object.
                return null;
            }//Coordinated Universal time (UTC)
            return moi;
        }
        #region GetAlarms
        public static ApiAlarmsInfo getAlarms(FMWork worker, ulong id_group_user, int alarmCount)
        {
            ApiAlarmsInfo res = new ApiAlarmsInfo();
            res.alarms = new List<ApiAlarm>();
            // A count of zero returns "Ok" with an empty list, without querying visible objects or
            // alarms.
            if (alarmCount == 0)
            {
                res.result = "Ok";
                res.alarms = new List<ApiAlarm>();
                return res;
            }
            try
            {
                List<ulong> objUids = getVisibleObjects(worker, id_group_user);
                fmAlarm al = new fmAlarm();
                string errString = "";
                // The alarm query is limited to the group's visible objects and to `alarmCount`
                // records. A non-empty `errString` replaces the result with an error and an empty
                // list.
                List<fmAlarm> alms = al.getAlarms(worker, alarmCount, out errString, objUids);
                if (!string.IsNullOrEmpty(errString))
                {
                    res = new ApiAlarmsInfo();
                    res.alarms = new List<ApiAlarm>();
                    res.result = "Error - " + errString;
                    return res;
                }
                foreach (fmAlarm a in alms)
                {
                    ApiAlarm aa = new ApiAlarm();
                    aa.atm = a.atime;
                    aa.id = a.id;
                    aa.objName = a.objName;
                    aa.oid = a.oid;
                    aa.prior = a.prior;
                    aa.sensName = a.sensName;
                    aa.text = a.alText;
                    aa.ztm = a.ztime;
                    aa.iconName = a.iconFile;
                    aa.sid = a.sensorId;
                    // The alarm type is cast to `uint` for the API object; the other fields are
                    // copied one to one, as in the other alarm methods below.
                    aa.atype = (uint)a.alarmType;
                    aa.show_window = a.showWindow;
                    aa.sound_file = a.soundFile;
                    res.alarms.Add(aa);
                }
                res.result = "Ok";
            }
            catch (Exception ex)
            {
                res = new ApiAlarmsInfo();
                res.alarms = new List<ApiAlarm>();
                worker.AddError("WebStatic.getAlarms()", ex);
                res.result = "Error - " + ex.Message;
            }
            return res;
        }
        /// <summary>
        /// Добавляет тревоги по одному списку объектов за указанный период
        /// </summary>
        public static ApiAlarmsInfo getAlarms(FMWork worker, ulong id_group_user, List<ulong> objUids, DateTime startTime, DateTime endTime)
        {
            ApiAlarmsInfo res = new ApiAlarmsInfo();
            res.alarms = new List<ApiAlarm>();
            try
            {
                // The requested ids are narrowed to those the group can see, keeping the caller's
                // order and any duplicates. `List.Contains` makes this proportional to the product
                // of the two list sizes.
                List<ulong> objUidsVisible = getVisibleObjects(worker, id_group_user);
                List<ulong> alarmsObjUids = new List<ulong>();
                foreach (ulong objUid in objUids)
                {
                    if (objUidsVisible.Contains(objUid))
                        alarmsObjUids.Add(objUid);
                }
                fmAlarm al = new fmAlarm();
                string errString = "";
                // `fmAlarm.getAlarms` gets only the visible subset and the period bounds as given;
                // an empty subset is still passed on.
                List<fmAlarm> alms = al.getAlarms(worker, alarmsObjUids, startTime, endTime, out errString);
                if (!string.IsNullOrEmpty(errString))
                {
                    res = new ApiAlarmsInfo();
                    res.alarms = new List<ApiAlarm>();
                    res.result = "Error - " + errString;
                    return res;
                }
                foreach (fmAlarm a in alms)
                {
                    ApiAlarm aa = new ApiAlarm();
                    aa.atm = a.atime;
                    aa.id = a.id;
                    aa.objName = a.objName;
                    aa.oid = a.oid;
                    aa.prior = a.prior;
                    aa.sensName = a.sensName;
                    aa.text = a.alText;
                    aa.ztm = a.ztime;
                    aa.iconName = a.iconFile;
                    aa.sid = a.sensorId;
                    aa.atype = (uint)a.alarmType;
                    aa.show_window = a.showWindow;
                    aa.sound_file = a.soundFile;
                    res.alarms.Add(aa);
                }
                res.result = "Ok";
            }
            catch (Exception ex)
            {
                res = new ApiAlarmsInfo();
                res.alarms = new List<ApiAlarm>();
                worker.AddError("WebStatic.getAlarms for period", ex);
                res.result = "Error - " + ex.Message;
            }
            return res;
        }
        /// <summary>
        /// Получение тревог по одному объекту на указанное время
        /// </summary>
        public static ApiAlarmsInfo getAlarmsInPoint(FMWork worker, ulong objUid, DateTime pointTime)
        {
            ApiAlarmsInfo res = new ApiAlarmsInfo();
            res.alarms = new List<ApiAlarm>();
            try
            {
                // When no simple alarm object is found for the id, the empty list is returned with
                // `result` left unset, which is different from an "Ok" result with no alarms. No
                // group visibility check is made here.
                fmAlarmObject alarmObj = getAlarmSimpleObject(worker, objUid);
                if (alarmObj == null)
                    return res;
                fmAlarm al = new fmAlarm();
                string errString = "";
                // `fmAlarm.getAlarmsInPoint` gets the object found above and the moment in time; a
                // non-empty `errString` turns the answer into an error with an empty list.
                List<fmAlarm> alms = al.getAlarmsInPoint(worker, alarmObj, pointTime, out errString);
                if (!string.IsNullOrEmpty(errString))
                {
                    res = new ApiAlarmsInfo();
                    res.alarms = new List<ApiAlarm>();
                    res.result = "Error - " + errString;
                    return res;
                }
                foreach (fmAlarm a in alms)
                {
                    ApiAlarm aa = new ApiAlarm();
                    aa.atm = a.atime;
                    aa.id = a.id;
                    aa.objName = a.objName;
                    aa.oid = a.oid;
                    aa.prior = a.prior;
                    aa.sensName = a.sensName;
                    aa.text = a.alText;
                    aa.ztm = a.ztime;
                    aa.iconName = a.iconFile;
                    aa.sid = a.sensorId;
                    aa.atype = (uint)a.alarmType;
                    aa.show_window = a.showWindow;
                    aa.sound_file = a.soundFile;
                    res.alarms.Add(aa);
                }
                res.result = "Ok";
            }
            catch (Exception ex)
            {
                res = new ApiAlarmsInfo();
                res.alarms = new List<ApiAlarm>();
                worker.AddError("WebStatic.getAlarmsInPoint", ex);
                res.result = "Error - " + ex.Message;
            }
            return res;
        }

        #endregion GetAlarms
        #region UpdateAlarms
        public static ApiAlarmsInfo updateAlarms(FMWork worker, ulong id_group_user, DateTime lastTime)
        {
            try
            {
                // Works out the visible objects and delegates. Exceptions are logged and returned
                // as an error result with an empty list.
                List<ulong> vis_objs = getVisibleObjects(worker, id_group_user);
                return updateAlarms(worker, id_group_user, lastTime, vis_objs);
            }
            catch (Exception ex)
            {
                ApiAlarmsInfo res = new ApiAlarmsInfo();
                res.alarms = new List<ApiAlarm>();
                worker.AddError("WebStatic.updateAlarms()", ex);
                res.result = "Error - " + ex.Message;
                return res;
            }
        }
        /// <summary>
        /// Обновить список тревог по доступным объектам для юзера. Возвращает только новые тревоги.
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="id_group_user"></param>
        /// <param name="lastTime">время последнего обновления</param>
        /// <returns></returns>
        public static ApiAlarmsInfo updateAlarms(FMWork worker, ulong id_group_user, DateTime lastTime, List<ulong> vis_objs)
        {
            ApiAlarmsInfo res = new ApiAlarmsInfo();
            res.alarms = new List<ApiAlarm>();
            try
            {
                fmAlarm al = new fmAlarm();
                string errString = "";
                // Only alarms changed since `lastTime` are asked for, restricted to the object ids
                // passed in. The list is not checked against the group again, so the caller
                // decides visibility.
                List<fmAlarm> alms = al.getUpdatedAlarms(worker, vis_objs, lastTime, out errString);
                if (!string.IsNullOrEmpty(errString))
                {
                    res = new ApiAlarmsInfo();
                    res.alarms = new List<ApiAlarm>();
                    res.result = "Error - " + errString;
                    return res;
                }
                foreach (fmAlarm a in alms)
                {
                    ApiAlarm aa = new ApiAlarm();
                    aa.atm = a.atime;
                    aa.id = a.id;
                    aa.objName = a.objName;
                    aa.oid = a.oid;
                    aa.prior = a.prior;
                    aa.sensName = a.sensName;
                    aa.text = a.alText;
                    aa.iconName = a.iconFile;
                    aa.ztm = a.ztime;
                    aa.sid = a.sensorId;
                    aa.atype = (uint)a.alarmType;
                    aa.show_window = a.showWindow;
                    aa.sound_file = a.soundFile;
                    res.alarms.Add(aa);
                }
                res.result = "Ok";
            }
            catch (Exception ex)
            {
                res = new ApiAlarmsInfo();
                res.alarms = new List<ApiAlarm>();
                worker.AddError("WebStatic.updateAlarms()", ex);
                res.result = "Error - " + ex.Message;
            }
            return res;
        }
        #endregion UpdateAlarms

        /// <summary>
        /// Only the alarm time, priority and `ztm` are copied, because a track needs no names or
        /// icons. This method does not check the user's visible objects.
        /// </summary>
        public static List<ApiAlarm> getTrackAlarms(FMWork worker, ulong obj_uid, DateTime startTime, DateTime endTime)
        {
            List<ApiAlarm> res = new List<ApiAlarm>();
            try
            {
                fmAlarm al = new fmAlarm();
                string errString = "";
                // A non-empty `errString` gives an empty list without logging; only exceptions are
                // written to the error log, and both cases return the list built so far.
                List<fmAlarm> alms = al.getTrackAlarms(worker, obj_uid, startTime, endTime, out errString);
                if (!string.IsNullOrEmpty(errString))
                {
                    return res;
                }
                foreach (fmAlarm a in alms)
                {
                    ApiAlarm aa = new ApiAlarm();
                    aa.atm = a.atime;
                    aa.prior = a.prior;
                    aa.ztm = a.ztime;
                    res.Add(aa);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("WebStatic.getTrackAlarms()", ex);
            }
            return res;
        }
    }//class WebStatic
}//namespace NORTALIN.Web
