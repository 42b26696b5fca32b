/*
 * Turns coordinates into address text by calling an HTTP address service, and puts the names of
 * the company's geozones that contain the point in front of that text. It also asks the same
 * service for GSM base-station coordinates. A position can travel packed into one double, with
 * latitude in the high digits and longitude in the low eight; getDoubleLatLon and getLatLon
 * convert between the two forms. The packed-value getAddress keeps a cache string held by the
 * caller, keyed by that packing, so it can skip repeated requests. Both network lookups share one
 * WebClient and one failure timestamp, which pauses requests for two minutes after an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net;
using System.Text;
using NORTALIN.geoZones;
using NORTALIN.Web;

namespace NORTALIN.Base {
    /// <summary>
    /// класс работы с FMAddress
    /// </summary>
    public class FMAclient {

        /// <summary>
        /// worker and wc are set only by the parameterized constructor; the default constructor
        /// leaves both null.
        /// </summary>
        private FMWork worker;
        private WebClient wc;
        /// <summary>
        /// DateTime.MaxValue means no recent failure; any other value is the time of the last
        /// failed request and starts a two-minute pause.
        /// </summary>
        private DateTime FMA_LastError = DateTime.MaxValue;

        public ulong CompanyID = 0;
        /// <summary>
        /// When false, the coordinate lookup returns the translated error text without contacting
        /// the service.
        /// </summary>
        public bool determAddress = true;
        public string lang = "ru-ru";

        /// <summary>
        /// конструктор по умолчанию
        /// </summary>
        public FMAclient() {
        }

        /// <summary>
        /// конструктор
        /// </summary>
        public FMAclient(FMWork _worker, ulong companyID, string lang) {

            worker = _worker;
            // A null worker is replaced so that the Config reads and AddError calls below always
            // have an instance.
            if (worker == null)
                worker = new FMWork();
            CompanyID = companyID;

            wc = new WebClient();
            // UTF8 decoding keeps non-Latin address text in service responses intact.
            wc.Encoding = System.Text.Encoding.UTF8;

            this.lang = lang;

        }// FMAclient

        /// <summary>
        /// Packs latitude and longitude, each rounded to 5 decimals and scaled by 100000, into one
        /// number: Lat 55.75123, Lon 37.61789 gives 5575123 * 10^8 + 3761789 = 557512303761789.
        /// </summary>
        public static double getDoubleLatLon(double Lat, double Lon) {
            double res = 0;
            try
            {
                // The extra factor of 10^8 (100000 * 1000) leaves eight low digits free for the
                // scaled longitude.
                Int64 l1 = (Int64)(Math.Round(Lat, 5) * 100000) * 100000 * 1000;
                Int64 l2 = (Int64)(Math.Round(Lon, 5) * 100000);
                res = l1 + l2;
            }
            catch { }
            // Returns 0 if packing throws, and the packed getAddress treats 0 as no position.
            return res;
        }

        /// <summary>
        /// Получение широты и долготы из float
        /// </summary>
        /// <param name="LatLon">Широта -Долгота</param>
        /// <param name="Lat">Широта</param>
        /// <param name="Lon">Долгота</param>
        public static void getLatLon(double LatLon, out double Lat, out double Lon) {

            Lat = 0;
            Lon = 0;

            try {
                // Example: 557512303761789 is already 15 digits; the first 7 ("5575123") become
                // Lat 55.75123 and the last 8 ("03761789") become Lon 37.61789.
                string tmp = ((Int64)Math.Round(LatLon)).ToString().PadLeft(15, '0');

                int lat = Int32.Parse(tmp.Substring(0, 7));
                int lon = Int32.Parse(tmp.Substring(7, 8));

                Lat = lat / 100000d;
                // If parsing fails, both outputs stay at 0.
                Lon = lon / 100000d;
            }
            catch { }

        }// getLatLon

        /// <summary>
        /// Получение адреса для указанных координат
        /// </summary>
        /// <param name="LatLon">Широта - Долгота в формате double</param>
        /// <returns>Строка с адресом</returns>
        public string getAddress(double LatLon, ref string tval) {

            // This placeholder is returned if no branch below assigns an address.
            string address = "=====";
            try {

                // A null tval becomes "" so that the Length check further down cannot throw.
                if (string.IsNullOrEmpty(tval))
                    tval = "";

                // Zero means no position; this message is always translated for en-us, whatever
                // lang holds.
                if (LatLon == 0)
                    return WebStatic.lang.translate("NoData", "en-us");

                string NoAdres = WebStatic.lang.translate("AddressNotDefined", lang);// "Адрес не определен";                

                double Lat = 0, Lon = 0;
                string lookTag = "";
                getLatLon(LatLon, out Lat, out Lon);
                // The tag is rebuilt from the unpacked values and padded to 15 digits, so it can
                // be compared with the first 15 characters of tval.
                lookTag = getDoubleLatLon(Lat, Lon).ToString().PadLeft(15, '0');


                // tval holds a 15-character tag followed by the address; when the tag matches, the
                // cached address is reused and no request is made.
                if (!string.IsNullOrEmpty(tval) && tval.Length >= 15) {
                    if (lookTag == tval.Substring(0, 15)) {
                        if (tval.Length > 15)
                            address = tval.Substring(15);
                    }
                    else address = getAddress(Lat, Lon, false);
                }
                // A short or empty cache always triggers a lookup; passing false stops geozones
                // from being added here as well as below.
                if (tval.Length < 15) address = getAddress(Lat, Lon, false);

                // The cache is written before geozones are added, so it holds only the service
                // address.
                tval = lookTag + address;

                // если задан CompanyID, то ищем еще геозоны
                if (CompanyID != 0) {
                    string geoNames = getGeoZones(Lat, Lon);

                    if (!string.IsNullOrWhiteSpace(geoNames)) {
                        // If the service found no address, the zone names replace that text
                        // instead of being put in front of it.
                        if (address == NoAdres)
                            address = geoNames;
                        else
                            address = geoNames + ", " + address;
                    }
                }
            }
            catch (Exception ex) {
                worker.AddError("FMAclient getAddress", ex);
            }
            return address;

        }// getAddress      

        public string getAddress(double Lat, double Lon) {
            return getAddress(Lat, Lon, true);
        }

        /// <summary>
        /// Получение адреса для указанных координат
        /// </summary>
        /// <param name="Lat">Широта</param>
        /// <param name="Lon">Долгота</param>
        /// <returns>Строка с адресом</returns>
        public string getAddress(double Lat, double Lon, bool useGeoZones) {
            // This default is what the caller gets when determAddress is off, during the pause, or
            // when the request fails.
            string res = WebStatic.lang.translate("ErrorAddressDeterm", lang);
            if (!determAddress)
                return res;

            string NoAdres = WebStatic.lang.translate("AddressNotDefined", lang);// "Адрес не определен";
            try {

                # region -- защита от запроса к недоступному FMA --
                // Once more than two minutes have passed since the failure, the pause is lifted
                // and requests resume.
                if (FMA_LastError < DateTime.MaxValue) {
                    if ((DateTime.Now - FMA_LastError).TotalMinutes > 2) // заново формируем
                        FMA_LastError = DateTime.MaxValue;
                }
                // ошибки небыло
                if (FMA_LastError == DateTime.MaxValue) {
                    string url = "";
                    try {
                        // работаем 
                        url = $"http://{worker.Config.FMA_IP}:{worker.Config.FMA_http}/AddressService.svc/getaddress?x={Lon.ToString(CultureInfo.InvariantCulture)}&y={Lat.ToString(CultureInfo.InvariantCulture)}&lang={lang}";
                        res = wc.DownloadString(url);
                        // A response that reports a server error is requested once more.
                        if (res.ToLower().Contains("server error") || res.ToLower().Contains("ошибка сервера"))
                            res = wc.DownloadString(url);
                        // Responses that still report a server error, or say the address is
                        // undetermined, become the translated "not defined" text.
                        if (res.ToLower().Contains("server error") || res.ToLower().Contains("не определен"))
                            res = NoAdres;

                    }
                    catch (Exception ex) {
                        // если ошибка типа недоступен сервер, то запомним этот факт
                        worker.AddError("FMAclient: " + (url), ex);
                        // Recording the time starts the two-minute pause; res keeps the error
                        // text.
                        FMA_LastError = DateTime.Now;
                    }
                }
                # endregion

                // если задан CompanyID, то ищем еще геозоны
                if (useGeoZones && CompanyID != 0) {
                    string geoNames = getGeoZones(Lat, Lon);

                    if (!string.IsNullOrWhiteSpace(geoNames)) {
                        if (res == NoAdres)
                            res = geoNames;
                        else
                            res = geoNames + ", " + res;
                    }
                }


            }
            catch (Exception ex) {
                worker.AddError("FMAclient getAddress", ex);
            }
            return res;

        }// getAddress      

        /// <summary>
        /// обратный геокодинг - возвращает координаты для заданной базовой станции gsm - если они известны
        /// </summary>
        /// <param name="mcc">код страны</param>
        /// <param name="mnc">код оператора</param>
        /// <param name="lac">код локации</param>
        /// <param name="cid">иден базовой станции</param>
        /// <returns></returns>
        public string getGSMStationsInfo(string mcc, string mnc, string lac, string cid) {
            // Stays "" when requests are paused or the request fails.
            string res = "";
            try {

                # region -- защита от запроса к недоступному FMA --
                if (FMA_LastError < DateTime.MaxValue) {
                    if ((DateTime.Now - FMA_LastError).TotalMinutes > 2) // заново формируем
                        FMA_LastError = DateTime.MaxValue;
                }
                // ошибки небыло
                if (FMA_LastError == DateTime.MaxValue) {
                    string url = "";
                    try {
                        // работаем 
                        url = $"http://{worker.Config.FMA_IP}:{worker.Config.FMA_http}/AddressService.svc/getgsmcoords?mcc={mcc}&mnc={mnc}&lac={lac}&cid={cid}";
                        // The raw response text is returned without parsing.
                        res = wc.DownloadString(url);

                    }
                    catch (Exception ex) {
                        // если ошибка типа недоступен сервер, то запомним этот факт
                        worker.AddError("FMAclient: " + (url), ex);
                        FMA_LastError = DateTime.Now;
                    }
                }
                # endregion                

            }
            catch (Exception ex) {
                worker.AddError("FMAclient getGSMStationsInfo", ex);
            }
            return res;

        }// getGSMStationsInfo

        /// <summary>
        /// нахождение имен геозон, которым принадлежит точка (по bounds)
        /// </summary>
        /// <param name="Lat">широта</param>
        /// <param name="Lon">долгота</param>
        /// <returns>список имен геозон через запятую</returns>
        public string getGeoZones(double Lat, double Lon) {
            string res = "";
            try {
                // The en-US culture and at most eight decimals give dot-separated numbers for the
                // SQL filter, for example 37.6 becomes "37.6".
                string slon = Lon.ToString("##0.########", new CultureInfo("en-US"));
                string slat = Lat.ToString("##0.########", new CultureInfo("en-US"));

                DataTable dt;
                // простые прямоугольные зоны без полигонов - добавляем по всем
                dt = worker.SelectTable("f_geozones", new List<string> { "geo_name" }, $"max_x>{slon} AND max_y>{slat} AND min_x<{slon} AND min_y<{slat} AND company_id={CompanyID} AND for_address=1 and geo_type=0");
                if (dt != null) {
                    foreach (DataRow dr in dt.Rows) {
                        res += ", " + dr["geo_name"].ToString();
                    }
                    // Removes the leading ", " that the loop adds before the first name.
                    if (res.Length > 2)
                        res = res.Substring(2);
                }
                // полигоны - нужно уточнять
                dt = worker.SelectTable("f_geozones", new List<string> { "geo_id" }, $"max_x>{slon} AND max_y>{slat} AND min_x<{slon} AND min_y<{slat} AND company_id={CompanyID} AND for_address=1 and geo_type<>0");
                if (dt != null) {
                    foreach (DataRow dr in dt.Rows) {
                        fmGeoZone gz = new fmGeoZone(worker, Convert.ToUInt64(dr["geo_id"]), true);
                        if (gz.pointIntoZone(Lat, Lon)) {
                            // Polygon names are appended after any rectangle names, separated by
                            // ", ".
                            if (!string.IsNullOrEmpty(res))
                                res += ", " + gz.geo_name;
                            else res = gz.geo_name;
                        }
                    }
                }
            }
            catch (Exception ex) {
                worker.AddError("FMAclient getGeoZones", ex);
            }
            return res;
        }


    }//FMAclient
}
