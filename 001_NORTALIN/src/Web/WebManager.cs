/*
 * Small holder types for the web layer. They cover web defaults, cookie values with Russian-locale
 * defaults, and data contracts for API replies with object speeds and map popup details.
 */
using NORTALIN;
using NORTALIN.Sensors;
using NORTALIN.Web;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;
using Newtonsoft.Json;

namespace NORTALIN.Web
{
    public class WebStaticPrimaryInfo
    {
        public uint gps_type_id = 0;
        public int SessionTime = 5;
        public bool logApi = false;
    }

    public class CookieHelper
    {
        public string session_id = "";
        public string Culture = "ru-ru";
        public string langfile = "ext-lang-ru.js";
        public string msgfile = "msg-lang-ru.js";
        public string login = "";
    }

    [DataContract]
    public class ApiObjectsSpeedInfo
    {
        [DataMember]
        public List<ApiObjSpd> objects { get; set; }
        [DataMember]
        public string result { get; set; }
    }


    [DataContract]
    public class ApiObjSpd
    {
        [DataMember]
        public ulong oid { get; set; }
        [DataMember]
        public double speed { get; set; }
    }


    [DataContract]
    public class ApiObjMapPopupInfo
    {
        [DataMember]
        public ulong oid { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string IMEI { get; set; }
        [DataMember]
        public string address { get; set; }
        /// <summary>
        /// Defaults to "NoAuth", so a reply sent without setting result reports no authorization.
        /// </summary>
        [DataMember]
        public string result { get; set; } = "NoAuth";
    }
}
