using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

namespace NORTALIN.Web
{
    /// <summary>
    /// Класс для объявления параметров внешнего вида динамического объекта и сервиса отображения такого объекта в виде иконки на карте
    /// += состояния иконки
    /// += номер телефона контроллера
    /// </summary>
    public class WebSimpleProperties
    {
        string obj_ico_name = "";   // имя иконки
        string obj_ico_width = "";  // ширина иконки в метрах
        string obj_ico_height = ""; // высота иконки в метрах
        string obj_ico_isRotate = "";   // вращается ли иконка
        string obj_ico_colored = "";    // закрашивается ли иконка

        string state_number = "";   // Состояние объекта. Представляет собой одно "число" вида "XYYYYYYYY", где X - номер состояния, YYYYYYYY - COBID сенсора, по которому определяется состояние.
        string tel_number = "";     // Телефон контроллера

        public List<OIstatic> props = new List<OIstatic>(); // набор остальных свойств

        /// <param name="obj_props">массив параметров объекта</param>
        public WebSimpleProperties(List<ObjectParamClass> obj_props)
        {
            foreach (ObjectParamClass opc in obj_props)
            {
                switch (opc.sys_name)
                {
                    case "obj_ico_name": obj_ico_name = opc.value; break;
                    case "obj_ico_width": obj_ico_width = opc.value; break;
                    case "obj_ico_height": obj_ico_height = opc.value; break;
                    case "obj_ico_isRotate": obj_ico_isRotate = opc.value; break;
                    case "obj_ico_colored": obj_ico_colored = opc.value; break;
                    // Icon fields are taken whatever vis_value is. State, phone and the other
                    // properties are taken only when visible.
                    case "state_number": if (opc.vis_value) state_number = opc.value; break;
                    case "tel_number": if (opc.vis_value) tel_number = opc.value; break;
                    default:
                        if (opc.vis_value) props.Add(new OIstatic() { name = opc.sys_name, val = opc.value });
                        break;
                }
            }
        }

        /// <summary>
        /// Класс для работы со свойствами объекта и сервиса обеспечения его жизни
        /// строка параметров вида: 
        /// v1:obj_ico_name:obj_ico_width:obj_ico_height:obj_ico_isRotate:obj_ico_colored:state_number:tel_number|name=value|...
        /// </summary>
        /// <param name="ser">строка параметров объекта</param>
        public WebSimpleProperties(string ser)
        {
            try
            {
                // A null or one-character string throws here and is swallowed, leaving every field
                // empty.
                if (ser[0] == 'v' && ser[1] == '1')
                {
                    string[] sa = ser.Split('|');
                    // The "~:~" escape for '|' contains a colon, so it is turned back into '|'
                    // across the whole header before the split on ':'. Otherwise an escaped state
                    // or phone value would add fields and fail the length check.
                    string[] fsa = sa[0].Replace("~:~", "|").Split(':');

                    // Exactly eight fields are needed: the "v1" tag plus seven values. With any
                    // other count the header values stay empty, but the name=value pairs after '|'
                    // are still read.
                    if (fsa.Length == 8)
                    {
                        obj_ico_name = fsa[1];
                        obj_ico_width = fsa[2];
                        obj_ico_height = fsa[3];
                        obj_ico_isRotate = fsa[4];
                        obj_ico_colored = fsa[5];
                        // "~^~" is undone only after the split, which is what lets a colon survive
                        // inside these two fields.
                        state_number = fsa[6].Replace("~^~", ":").Replace("~:~", "|").Replace("~~~", "=");
                        tel_number = fsa[7].Replace("~^~", ":").Replace("~:~", "|").Replace("~~~", "=");
                    }
                    // Unlike the list constructor, this one also puts state_number and tel_number
                    // into props.
                    if (!string.IsNullOrEmpty(state_number)) props.Add(new OIstatic() { name = "state_number", val = state_number });
                    if (!string.IsNullOrEmpty(tel_number)) props.Add(new OIstatic() { name = "tel_number", val = tel_number });
                    if (sa.Length < 2) return;
                    for (int i = 1; i < sa.Length; i++)
                    {
                        DeSerV1wsp(sa[i]);
                    }
                }
            }
            catch { }
        }

        private void DeSerV1wsp(string str)
        {
            OIstatic o = new OIstatic();
            string[] s = str.Split('=');
            // A pair that does not split into exactly two parts is skipped without error.
            if (s.Length != 2) return;
            o.name = s[0];
            o.val = s[1].Replace("~:~", "|").Replace("~~~", "=");
            props.Add(o);
        }

        /// <summary>
        /// Сериализация класса в список параметров по главному объекту в строке v1 без расширений
        /// </summary>
        /// <returns>сериализованный класс</returns>
        public string GetSerString()
        {
            return GetSerStringV1();
        }
        /// <summary>
        /// Сериализация класса в список параметров по главному объекту в строке v1
        /// </summary>
        /// <returns>сериализованный класс</returns>
        private string GetSerStringV1()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("v1:");
                sb.Append(obj_ico_name);
                sb.Append(":");
                sb.Append(obj_ico_width);
                sb.Append(":");
                sb.Append(obj_ico_height);
                sb.Append(":");
                // "true" in any case or "1" becomes "1", and anything else becomes "0". A null
                // value throws, and the method returns "".
                sb.Append((obj_ico_isRotate.ToLower() == "true" || obj_ico_isRotate == "1") ? "1" : "0");
                sb.Append(":");
                sb.Append((obj_ico_colored.ToLower() == "true" || obj_ico_colored == "1") ? "1" : "0");
                sb.Append(":");
                // ':' must be escaped before '|', because the "~:~" written for '|' contains a
                // colon that a later ':' pass would turn into "~~^~~". Example: "a:b|c" becomes
                // "a~^~b~:~c".
                sb.Append(state_number.Replace(":", "~^~").Replace("|", "~:~").Replace("=", "~~~"));
                sb.Append(":");
                sb.Append(tel_number.Replace(":", "~^~").Replace("|", "~:~").Replace("=", "~~~"));
                foreach (OIstatic o in props)
                {
                    sb.Append('|');
                    sb.Append(o.name);
                    sb.Append('=');
                    // Colons are left as they are, since pairs follow the header split. '=' must
                    // be escaped or DeSerV1wsp would drop the pair. Names are written unescaped.
                    // Example: name "a", value "x=y" gives "|a=x~~~y".
                    sb.Append(o.val.Replace("|", "~:~").Replace("=", "~~~"));
                }
                return sb.ToString();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Заполнение WebSimpleObjectInfo параметрами по объекту
        /// </summary>
        /// <param name="wsoi">возвращаемый класс</param>
        public void FillobjProps(WebSimpleObjectInfo wsoi, DataTable propertyTableWithPhoneNumbers = null)
        {
            wsoi.icon = this.obj_ico_name;
            // A failed parse leaves 0 in the width or height.
            int.TryParse(this.obj_ico_width, out wsoi.icon_w);
            int.TryParse(this.obj_ico_height, out wsoi.icon_h);
            // Only "1" counts as true here. Values that went through GetSerString are already "1"
            // or "0".
            if (this.obj_ico_isRotate == "1") wsoi.icon_rotate = true;
            else wsoi.icon_rotate = false;
            if (this.obj_ico_colored == "1") wsoi.obj_ico_colored = true;
            else wsoi.obj_ico_colored = false;
            wsoi.state_number = this.state_number;
            wsoi.phone = this.tel_number;
            if (propertyTableWithPhoneNumbers != null && string.IsNullOrEmpty(wsoi.phone))
            {
                // если телефон контроллера определен по объекту, то берем его, в противном случае ищем в переданной таблице статичных свойств
                try
                {
                    // wsoi.object_id must be set before the call. Only the first matching row is
                    // used, and any error in the filter or columns leaves the phone empty.
                    DataRow[] numrows = propertyTableWithPhoneNumbers.Select(string.Format("object_id={0} and key='tel_number'", wsoi.object_id));
                    if (numrows != null && numrows.Length > 0) wsoi.phone = numrows[0]["value"].ToString();
                }
                catch { }
            }
        }

    }


    /// <summary>
    /// Класс для обеспечения сериализации/десериализации и работы с сенсорами объекта для веба
    /// </summary>
    public class WebSimpleObjectSensors
    {
        public string lng = "ro-ro";
        public UInt64 oid = 0;
        public UInt32 proto_id = 0;
        public List<WebSimpleSensor> sensors = new List<WebSimpleSensor>();

        /// <summary>
        /// блок для специальных вариантов отображения сенсоров перемещения
        /// </summary>
        public int movement_span = int.MinValue;    // разница в секундах между текущим временем и временем перемещения
        public string move_info = "0";  // дополнительная иформация по перемещению (типа перешел в режим ожидания и т.п.)
        public string FOImovement = "0";    // 0-не важно, 1-движется, 2-стоит

        public WebSimpleObjectSensors()
        {

        }
        /// <summary>
        /// Десериализация строки с параметрами по объекту в формате v1 или v2.
        /// [depricated] Пример v1: v1;<oid>;<proto_id>;{<SID>;<s_t_id>;<color>;{<SID>;<s_t_id>;<color>}}
        /// </summary>
        /// <param name="ser"></param>
        public WebSimpleObjectSensors(string ser)
        {
            try
            {
                if (ser[0] == 'v' && ser[1] == '1')
                {
                    string[] sa = ser.Split(';');
                    if (sa.Length < 4) return;
                    if (sa[0] == "v1")
                    {
                        UInt64.TryParse(sa[1], out oid);
                        UInt32.TryParse(sa[2], out proto_id);
                        // An object without sensors serializes as "v1;5;7;", so sa[3] is empty and
                        // indexing it throws. oid and proto_id are already set, and the sensor
                        // list stays empty.
                        if (sa[3][0] != '{') return;
                        DeSerIterV1(ser, ser.IndexOf('{'));
                    }
                }
                if (ser[0] == 'v' && ser[1] == '2')
                {
                    string[] sa = ser.Split('|');
                    string[] fsa = sa[0].Split(':');
                    UInt64.TryParse(fsa[1], out oid);
                    UInt32.TryParse(fsa[2], out proto_id);
                    DeSerV2(sa);
                }
            }
            catch { }
        }

        private void DeSerV2(string[] ss)
        {
            if (ss.Length < 2) return;
            for (int i = 1; i < ss.Length; i++)
            {
                DeSerV2wss(ss[i]);
            }
        }
        private void DeSerV2wss(string str)
        {
            // visible keeps its default false here, so GetSerStringV2 leaves these sensors out
            // until it is set.
            WebSimpleSensor wss = new WebSimpleSensor();
            // Each entry needs at least eight ':' fields. A shorter one throws and ends the parse,
            // keeping the sensors read before it.
            string[] ssw = str.Split(':');
            UInt64.TryParse(ssw[0], out wss.sid);
            UInt32.TryParse(ssw[1], out wss.s_t_id);
            wss.s_class = ssw[2];
            wss.s_col = ssw[3];
            wss.s_units_type = ssw[4];
            wss.s_name = ssw[5];
            wss.s_units = ssw[6];
            wss.s_ico = ssw[7];
            sensors.Add(wss);
        }


        /// <summary>
        /// Итеративная десериализация строки с параметрами по объекту версии 1.
        /// строка имеет вид: <oid>;<proto_id>;{<SID>;<s_t_id>;<color>;{<SID>;<s_t_id>;<color>}}
        /// начальный неверный / отсутствующий символ не проверяется
        /// </summary>
        /// <param name="p"></param>
        /// <param name="si">позиция начального символа</param>
        private void DeSerIterV1(string p, int si)
        {
            // Example: "{1;2;red{3;4;blue}}{8;9;green}" yields top-level sensors 1 and 8, with
            // sensor 3 in the s_ins of sensor 1.
            int i = si + 1;
            while (i < p.Length)
            {
                WebSimpleSensor wss = new WebSimpleSensor();
                // A missing ';' gives -1 here, and Substring throws, ending the whole parse.
                int j = p.IndexOf(';', i);
                UInt64.TryParse(p.Substring(i, j - i), out wss.sid);
                i = j + 1;
                j = p.IndexOf(';', i);
                UInt32.TryParse(p.Substring(i, j - i), out wss.s_t_id);
                i = j + 1;
                // The colour ends at whichever comes first, '{' (a nested sensor) or '}' (end of
                // this sensor). When one is missing IndexOf gives -1, so the other is used. With
                // neither, Substring throws and the constructor's catch keeps the sensors already
                // added.
                j = p.IndexOf('{', i);
                int m = p.IndexOf('}', i);
                int l = Math.Min(j, m);
                if (l < 0) l = Math.Max(j, m);
                wss.s_col = p.Substring(i, l - i);
                if (p[l] == '{') l = DeSerIterV1p(p, wss, l);// если внутри ещё скобка, то идём вглубь
                if (p[l] == '}') sensors.Add(wss);  // если закрывающая группу - то конец внутреннему сенсору. Если закрывающая всё - то добавление не нужно, т.к. он добавится при выходе из цикла
                i = l + 1;
                if (i < p.Length && p[i] == '{') i++;   // пропустим {, если она следом (этот {)
            }
        }
        private int DeSerIterV1p(string p, WebSimpleSensor pwss, int si)
        {
            int i = si + 1;
            while (i < p.Length)
            {
                WebSimpleSensor wss = new WebSimpleSensor();
                int j = p.IndexOf(';', i);
                UInt64.TryParse(p.Substring(i, j - i), out wss.sid);
                i = j + 1;
                j = p.IndexOf(';', i);
                UInt32.TryParse(p.Substring(i, j - i), out wss.s_t_id);
                i = j + 1;
                j = p.IndexOf('{', i);
                int m = p.IndexOf('}', i);
                int l = Math.Min(j, m);
                if (l < 0) l = Math.Max(j, m);
                wss.s_col = p.Substring(i, l - i);
                if (p[l] == '{') l = DeSerIterV1p(p, wss, l);// если внутри ещё скобка, то идём вглубь
                if (p[l] == '}') pwss.s_ins.Add(wss);  // если закрывающая группу - то конец внутреннему сенсору. Если закрывающая всё - то добавление не нужно, т.к. он добавится при выходе из цикла
                i = l + 1;
                if (i < p.Length && p[i] == '{') i++;   // пропустим {, если она следом (этот {)
                // The caller then sees p[l] == '}' and adds the parent sensor itself.
                if (i < p.Length && p[i] == '}') return i;   // если группа закрывается (этот } и предпоследний), то возвращаем индекс её закрытия
            }
            return p.Length;
        }


        /// <summary>
        /// Сериализация класса в список сенсоров данного объекта
        /// </summary>
        /// <param name="foi_2">версия сериализации 2?</param>
        /// <returns>сериализованный класс</returns>
        public string GetSerString(bool foi_2)
        {
            if (foi_2) return GetSerStringV2();
            return GetSerStringV1();
        }
        /// <summary>
        /// Сериализация класса в список сенсоров данного объекта
        /// [depricated] v1 формат вида: v1;<oid>;<proto_id>;{<SID>;<s_t_id>;<color>;{<SID>;<s_t_id>;<color>}}
        /// </summary>
        /// <returns>сериализованный класс</returns>
        public string GetSerStringV1()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("v1;");
                sb.Append(oid);
                sb.Append(";");
                sb.Append(proto_id);
                sb.Append(";");
                foreach (WebSimpleSensor wss in sensors)
                {
                    SerSensIterV1(sb, wss);
                }
                return sb.ToString();
            }
            catch { }
            return "";
        }
        private void SerSensIterV1(StringBuilder sb, WebSimpleSensor s)
        {
            sb.Append("{");
            sb.Append(s.sid);
            sb.Append(";");
            sb.Append(s.s_t_id);
            sb.Append(";");
            sb.Append(s.s_col);
            foreach (WebSimpleSensor ss in s.s_ins)
            {
                SerSensIterV1(sb, ss);
            }
            sb.Append("}");
        }
        /// <summary>
        /// Сериализация класса в список отображаемых сенсоров данного объекта
        /// v2 формат вида: v2:<oid>:<proto_id>|<sensor_id>:<s_t_id>:<s_class>:<colors>:<s_units_type>:<s_name>:<s_units>:<s_ico>
        /// </summary>
        /// <returns>сериализованный класс</returns>
        public string GetSerStringV2()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("v2:");
                sb.Append(oid);
                sb.Append(":");
                sb.Append(proto_id);
                foreach (WebSimpleSensor wss in sensors)
                {
                    SerSensIterV2(sb, wss);
                }
                return sb.ToString();
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Only top-level sensors are written. Nested s_ins sensors appear only in the v1 format.
        /// </summary>
        private void SerSensIterV2(StringBuilder sb, WebSimpleSensor s)
        {
            if (!s.visible) return; // если не нужно отображать, то его и не будет в строке

            sb.Append("|");
            sb.Append(s.sid);
            sb.Append(":");
            sb.Append(s.s_t_id);
            sb.Append(":");
            sb.Append(s.s_class);
            sb.Append(":");
            sb.Append(s.s_col);
            sb.Append(":");
            sb.Append(s.s_units_type);
            sb.Append(":");
            sb.Append(s.s_name);
            sb.Append(":");
            sb.Append(s.s_units);
            sb.Append(":");
            sb.Append(s.s_ico);
        }

        /// <summary>
        /// Сенсор по SID из сенсоров
        /// </summary>
        /// <param name="sid">идентификатор</param>
        /// <returns>найденный сенсор</returns>
        public WebSimpleSensor getSensor(UInt64 sid)
        {
            // With duplicate sids the first sensor wins, and s_ins is not searched.
            foreach (WebSimpleSensor wss in sensors)
            {
                if (wss.sid == sid) return wss;
            }
            return null;
        }

        /// <summary>
        /// Выдаёт первый сенсор (любого значения) выбранного типа
        /// </summary>
        /// <param name="stid"></param>
        /// <returns></returns>
        public WebSimpleSensor getFirstSensorByType(UInt64 stid)
        {
            foreach (WebSimpleSensor wss in sensors)
            {
                if (wss.s_t_id == stid) return wss;
            }
            return null;
        }

        /// <summary>
        /// Парсинг строки "sens" с изменениями по сенсорам объекта и строки "statuses" со статусами сенсоров
        /// </summary>
        /// <param name="sens">строка в формате "<cobjid>:<movement_span>:<move_info>:<FOImovement>|<sens1>:<span1>:<val1>|..."</param>
        /// <param name="statuses">строка в формате "<sens1>:<status1>|..."</param>
        public void ParseState(string sens, string statuses)
        {
            // парсинг строки sens
            try
            {
                if (!string.IsNullOrEmpty(sens))
                {
                string[] sa = sens.Split('|');
                string[] fsa = sa[0].Split(':');
                // A failed parse stores 0, not the int.MinValue default. The header needs four
                // fields; a shorter one throws and skips all sensor values below.
                int.TryParse(fsa[1], out movement_span);
                move_info = fsa[2];
                FOImovement = fsa[3];


                for (int i = 1; i < sa.Length; i++)
                {
                    string[] ssa = sa[i].Split(':');
                    UInt64 sid = 0;
                    UInt64.TryParse(ssa[0], out sid);
                    WebSimpleSensor wss = getSensor(sid);
                    // Only top-level sensors are searched, so values for unknown or nested sids
                    // are ignored.
                    if (wss == null) continue;
                    int.TryParse(ssa[1], out wss.t_span);
                    // A "v" prefix carries a number for val. A "t" prefix or no prefix is text for
                    // tval.
                    if (ssa[2].StartsWith("v")) wss.val = WebStatic.StrToDbl(ssa[2].Substring(1));
                    else
                    {
                        if (ssa[2].StartsWith("t"))
                            wss.tval = ssa[2].Substring(1);
                        else
                            wss.tval = ssa[2];
                    }
                }
                }
            }
            catch { }

            // парсинг строки statuses
            try
            {
                // This return only skips status parsing, which is the last step.
                if (string.IsNullOrEmpty(statuses)) return;
                string[] sa = statuses.Split('|');
                for (int i = 0; i < sa.Length; i++)
                {
                    string[] ssa = sa[i].Split(':');
                    UInt64 sid = 0;
                    UInt64.TryParse(ssa[0], out sid);
                    WebSimpleSensor wss = getSensor(sid);
                    if (wss == null) continue;
                    // A failed parse stores 0, replacing the default of 5.
                    UInt32.TryParse(ssa[1], out wss.st);
                }
            }
            catch { }
        }


    }

    /// <summary>
    /// Сенсор объекта для веба
    /// </summary>
    public class WebSimpleSensor
    {
        internal string tval;
        public bool visible = false;
        public UInt64 sid = 0;
        public UInt32 s_t_id = 0;
        public string s_class = "";
        public string s_col = "";
        public string s_units_type = "";
        public string s_name = "";
        public string s_units = "";
        public string s_ico = "";
        public List<WebSimpleSensor> s_ins = new List<WebSimpleSensor>();
        /// <summary>
        /// int.MinValue marks a sensor that ParseState has not updated. A failed parse there sets
        /// 0.
        /// </summary>
        public int t_span = int.MinValue;
        public double val = 0;
        public UInt32 st = 5;
        public DateTime dtt = DateTime.MinValue;

        public WebSimpleSensor()
        {

        }
    }
}
