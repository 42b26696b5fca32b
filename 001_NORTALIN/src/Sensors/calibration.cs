/*
 * Converts raw sensor readings into calibrated, filtered and database-ready values. A calibration
 * object is built once from a "x_y;x_y" point string. The constructor fills the point table and
 * point count, and may fit a spline; getCalibrValue then reads that state to choose one-point
 * scaling, piecewise linear interpolation or an Akima spline. sensor_filter parses "from_to"
 * ranges from a similar string, tests values against them and renders the complementary SQL WHERE
 * fragment. params_helper splits a "name=value;dtz=number" setting, and Classes_DB maps unit type
 * codes to SQL column types, value ranges, rounding and text formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Web;
using MathNet.Numerics.Interpolation;

namespace NORTALIN.Sensors
{
    /// <summary>
    /// Класс для "плавающей" калибровки
    /// </summary>
    public class calibration
    {
        /// <summary>
        /// Calibration points, one row per point: column 0 is the raw x, column 1 the calibrated y.
        /// Null only when the constructor got an empty or null string.
        /// </summary>
        private double[,] Calibration;
        /// <summary>
        /// Built only by createSpline, and only when there are at least five points; otherwise it
        /// stays null and getCalibrValue never uses it.
        /// </summary>
        private CubicSpline spline = null;
        /// <summary>
        /// After construction this holds the number of parsed points (0 when there are none), and
        /// it selects the mode in getCalibrValue.
        /// </summary>
        private int c_type = 1;


        /// <summary>
        /// Parses the point string; after this no state changes, so getCalibrValue can be called
        /// any number of times.
        /// </summary>
        public calibration(string clbr)
        {
            if (!String.IsNullOrEmpty(clbr))
            {
                try
                {
                    // Commas become dots so that "10,5_20" and "10.5_20" parse alike.
                    clbr = clbr.Replace(',', '.');
                    // Only segments containing '_' count as points. For example "0_0;10.5_100;"
                    // yields two points, because the empty trailing segment is dropped. Parts
                    // after a second '_' are ignored.
                    string[] cal = clbr.Split(';').Where(s => s.IndexOf('_') >= 0).ToArray();
                    Calibration = new double[cal.Length, 2];
                    for (int i = 0; i < cal.Length; i++)
                    {
                        string[] cpoint = cal[i].Split('_');
                        // A missing side counts as zero, so "5_" is the point (5, 0).
                        if (cpoint[0] == "") cpoint[0] = "0";
                        if (cpoint[1] == "") cpoint[1] = "0";
                        Calibration[i, 0] = WebStatic.StrToDbl(cpoint[0]);
                        Calibration[i, 1] = WebStatic.StrToDbl(cpoint[1]);
                    }
                }
                catch { }
            }
            // If parsing throws part way, the array stays allocated and the unparsed rows remain
            // (0, 0); they still count toward c_type.
            if (Calibration == null)
            {
                c_type = 0;
            }
            else
            {
                c_type = Calibration.GetLength(0);
                // The spline is fitted here, outside the try block, so a failure while fitting is
                // not swallowed by the parsing catch.
                createSpline();
            }
        }


        private bool createSpline()
        {
            // Fewer than five points leave spline null, and getCalibrValue then uses scaling or
            // linear interpolation instead.
            if (Calibration == null || c_type < 5) return false;

            double[] cx = new double[c_type];
            double[] cy = new double[c_type];
            for (int i = 0; i < c_type; i++)
            {
                cx[i] = Calibration[i, 0];
                cy[i] = Calibration[i, 1];
            }
            // The Akima spline goes through every point and is evaluated later by Interpolate.
            // Values outside the point range are extrapolated by the library.
            spline = CubicSpline.InterpolateAkima(cx, cy);
            return true;
        }

        private double getLinearValue(double x, double x1, double y1, double x2, double y2)
        {
            try
            {
                // Value on the straight line through (x1, y1) and (x2, y2), computed as slope*x +
                // y1 - slope*x1. For example, points (10, 100) and (20, 150) and x = 15 give 5*15
                // + 100 - 50 = 125.
                return (((y2 - y1) / (x2 - x1)) * x + y1 - ((y2 - y1) / (x2 - x1)) * x1);
            }
            catch { }
            return x;
        }


        /// <summary>
        /// Returns value unchanged when there are no points, when the spline is missing, or when
        /// any step throws.
        /// </summary>
        public double getCalibrValue(double value)
        {
            try
            {
                // One point scales by the ratio y/x. For example, point "10_20" turns 5 into 10.
                if (c_type == 1) return value = value * (Calibration[0, 1] / Calibration[0, 0]);  // калибровка в одну точку 
                if (c_type > 1 && c_type < 5)
                {	// калибровка в 2, 3 и 4 точки - линейная интерполяция
                    // This search relies on x ascending. k moves to the first point whose x is not
                    // below value, but stops at the last point, so values past either end
                    // extrapolate along the first or last segment. With points 0_0;10_100;20_150
                    // and value 15, k goes from 1 to 2 and interpolation uses (10, 100) and (20,
                    // 150).
                    int k = 1;
                    while (k < c_type - 1 && value > Calibration[k, 0]) k++;
                    return getLinearValue(value, Calibration[k - 1, 0], Calibration[k - 1, 1], Calibration[k, 0], Calibration[k, 1]);
                }
                // калибровка в 5 точек и плюс - сплайны Акимы
                if (spline != null && c_type >= 5)
                    return spline.Interpolate(value);
            }
            catch { }
            // Reached with zero points, or with five or more points when spline is null.
            return value;
        }

        /// <summary>
        /// Сглаживание значений: медиана в окне вокруг каждой точки
        /// </summary>
        /// <param name="input">Входные данные для обработки</param>
        /// <param name="output">Выходные данные</param>
        /// <param name="period">Период для обработки (SMA_Period)</param>
        /// <returns>УСПЕХ РЕАЛИЗАЦИИ</returns>
        public bool getSimpleMovingAverageValue(List<double> input, List<DateTime> times, out List<double> output, int period)
        {
            // Despite the name this is a running median. Each output value is the median of the
            // window that starts period items before i and ends period-1 items after i, clipped to
            // the list bounds.
            bool res = false;
            output = new List<double>();
            try
            {
                int hp = period;
                for (int i = 0; i < input.Count; i++)
                {
                    // With period 2 and input [5,1,9,3,7], index 2 takes items 0..3 = [5,1,9,3].
                    // Sorted this is [1,3,5,9], and index 4/2 = 2 gives 5.
                    int from = i - hp;
                    if (from < 0) from = 0;
                    int to = i + hp;
                    // to is exclusive, so the window is not symmetric around i: it has one fewer
                    // item after i than before it.
                    if (to > input.Count) to = input.Count;
                    List<double> tmp = new List<double>();
                    for (int j = from; j < to; j++) tmp.Add(input[j]);
                    tmp.Sort();
                    // For an even count this takes the upper of the two middle values. A period of
                    // zero or less leaves tmp empty, so this throws and the method returns false;
                    // output then keeps only the values added so far.
                    output.Add(tmp[tmp.Count / 2]);
                }
                res = true;
            }
            catch
            {
                res = false;
            }
            return res;
        }
    }

    /// <summary>
    /// Отдельный класс сенсора необходимого для работы другого сенсора, находится в описании сенсора
    /// </summary>
    public class SensorInDescr
    {
        public List<Fsensor> InPosibleSensors = new List<Fsensor>();    // Список подходящих сенсоров их найденных к данному
        public Fsensor SensorIn = null;     // Ссылка на найденный Fsensor по данному описанию
        public List<UInt32> sensor_type_ids = new List<uint>();     // Перечень подходящих типов сенсоров
        public bool Mandatory = true;   // Обязательное присутствие данного сенсора
        public bool unique = true;   // Уникальное (одно на объект) или не уникальное (много на объект)
        public UInt32 Place_Index = 0;  // Место этого сенсора в формуле - используется ли в первом, втором и т.д. действии
        public int Index = 0;   // для избежания постоянного поиска по массиву idx
        public string InDescr = "sensor_indescr_source";    // Описание этого сенсора как надо будет использовать его в формуле - может подставляться в виде переменной {x} например
    }

    /// <summary>
    /// Внутренний класс для надёжного выполнения SQL UPDATE конструкций для обработчика
    /// </summary>
    public class FMWupdate
    {
        public string table_name = "";
        public string col_name = "";
        public string col_val = "";
        public string where = "";
    }

    /// <summary>
    /// Внутренний класс для надёжного выполнения SQL INSERT конструкций для обработчика
    /// </summary>
    public class FMWinsert
    {
        public string table_name = "";
        public string where = "";
        /// <summary>
        /// Neither list is created here; both stay null until the caller assigns them.
        /// </summary>
        public List<string> col_names;
        public List<string> col_vals;
    }

    public class params_helper
    {
        public string parameter = "";   // 1.1b, H6A, H19000, H3k, H600k и т.п.
        public int parameter_value = 0;
        public double dtz = 0; // для случая обработки времени в секундах -> время ожидания якобы больше, чем значение (например, сенсор enginehours работает за секунду, а обрабатывать надо из расчета за полчаса)

        /// <summary>
        /// For example "H6A=30;dtz=1800" sets parameter to "H6A", parameter_value to 30 and dtz to
        /// the converted 1800. With an empty string, defaultval is parsed the same way.
        /// </summary>
        public params_helper(string parameters, string defaultval)
        {
            string[] pmd = null;
            parameter = defaultval;
            try
            {
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("ru-RU");
                ci.NumberFormat.NumberDecimalSeparator = ".";
                if (String.IsNullOrEmpty(parameters)) parameter = defaultval;
                else pmd = parameters.Split(';');
                // The default is split at '=' just like the input, so a default such as "H3k=5"
                // also sets parameter_value to 5.
                if (pmd == null) pmd = new string[] { parameter };
                parameter = pmd[0].Split('=')[0];
                // With no '=' the [1] index throws. The inner catch keeps parameter_value at 0 and
                // lets the dtz check still run.
                try { int.TryParse(pmd[0].Split('=')[1], out parameter_value); }
                catch { }
                // Only the second segment is examined, and only if its name is exactly "dtz". Any
                // other segments are ignored.
                if (pmd.Length > 1 && pmd[1].Split('=')[0] == "dtz") dtz = WebStatic.StrToDbl(pmd[1].Split('=')[1]);  // проверяем больший интервал dtz 
            }
            catch { }

        }
    }

    /// <summary>
    /// Holds exclusion ranges. A value strictly inside any range counts as filtered, and
    /// getDBwhereStr renders the matching keep condition for SQL.
    /// </summary>
    public class sensor_filter
    {
        public List<sensor_filter_val> vals = new List<sensor_filter_val>();

        public sensor_filter()
        {

        }

        /// <summary>
        /// Parses "from_to;from_to". Each empty side becomes 0. A segment without '_', including an
        /// empty segment after a trailing ';', throws; parsing stops there and the ranges read
        /// before it are kept.
        /// </summary>
        public sensor_filter(string filter)
        {
            if (!string.IsNullOrEmpty(filter))
            {
                try
                {
                    filter = filter.Replace(',', '.');
                    string[] fa = filter.Split(';');
                    for (int i = 0; i < fa.Length; i++)
                    {
                        string[] pma = fa[i].Split('_');
                        if (pma[0] == "") pma[0] = "0";
                        if (pma[1] == "") pma[1] = "0";
                        sensor_filter_val af = new sensor_filter_val();
                        af.from = WebStatic.StrToDbl(pma[0]);
                        af.to = WebStatic.StrToDbl(pma[1]);
                        vals.Add(af);
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Writes the ranges back as "from_to;from_to" using current-culture number text. If that
        /// text has decimal commas, the constructor turns them back into dots on reparse.
        /// </summary>
        public string getStrFilter()
        {
            string value = "";
            foreach (var val in vals)
            {
                if (!String.IsNullOrEmpty(value)) value += ";";
                value = value + val.from.ToString() + "_" + val.to.ToString();
            }
            return value;
        }

        public bool IsFiltered(double val)
        {

            // With no ranges nothing is filtered.
            if (this.vals.Count == 0) return false;
            try
            {
                foreach (var afcal in this.vals)
                {
                    // When from is not valid according to SensorManager.IsValidDoubleValue, the
                    // range is open below and anything under to is filtered. The next line opens
                    // the range above in the same way.
                    if (!SensorManager.IsValidDoubleValue(afcal.from) && val < afcal.to) return true;
                    if (!SensorManager.IsValidDoubleValue(afcal.to) && val > afcal.from) return true;
                    // Bounds are exclusive: with the range 10_20, a value of 15 is filtered, but
                    // 10 and 20 are not.
                    if (val > afcal.from && val < afcal.to) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Предварительный вариант - только для d типов переменных
        /// </summary>
        /// <returns></returns>
        public string getDBwhereStr(string col_name)
        {
            // Returns an empty string when there are no ranges or when building throws, so the
            // result can always be appended to an existing WHERE clause.
            string whr_str = "";
            try
            {
                List<string> conds = new List<string>();
                foreach (var val in vals)
                {
                    // The conditions keep rows outside each range and include the bounds, which
                    // makes this the complement of IsFiltered. For column v and range 10_20 the
                    // result is " AND ((v<=10 OR v>=20)) ".
                    if (!SensorManager.IsValidDoubleValue(val.from))
                    {
                        conds.Add(col_name + ">=" + val.to.ToString().Replace(',', '.'));
                    }
                    else if (!SensorManager.IsValidDoubleValue(val.to))
                    {
                        conds.Add(col_name + "<=" + val.from.ToString().Replace(',', '.'));
                    }
                    else conds.Add("(" + col_name + "<=" + val.from.ToString().Replace(',', '.') + " OR " + col_name + ">=" + val.to.ToString().Replace(',', '.') + ")");
                }
                // Each range adds its own condition, and all conditions must hold, so a row
                // survives only if it lies outside every range.
                if (conds.Count > 0)
                    whr_str = " AND (" + string.Join(" AND ", conds) + ") ";
            }
            catch { whr_str = ""; }
            return whr_str;
        }


    }

    public class sensor_filter_val
    {
        /// <summary>
        /// NaN marks an unset bound. The constructor of sensor_filter always overwrites both
        /// fields.
        /// </summary>
        public double from = double.NaN;
        public double to = double.NaN;

        public sensor_filter_val()
        {
        }
    }

    public class Classes_DB
    {
        public static string getColumnTypeString(string units_type)
        {
            try
            {
                string val = "DOUBLE";
                // Only this method lowercases units_type; the other methods in this class compare
                // it case-sensitively. A null units_type throws here, and the catch returns
                // DOUBLE.
                switch (units_type.ToLower())
                {
                    case "bigint":
                        val = "BIGINT";
                        break;
                    case "d1":
                    case "d2":
                    case "d3":
                        val = "FLOAT";
                        break;
                    case "d":
                    case "d6":
                        val = "DOUBLE";
                        break;
                    case "int":
                        val = "INT";
                        break;
                    case "bool":
                        val = "TINYINT(1)";
                        break;
                    case "int8":
                        val = "TINYINT";
                        break;
                    case "int16":
                        val = "SMALLINT";
                        break;
                    case "int32":
                        val = "INT";
                        break;
                    case "int64":
                        val = "BIGINT";
                        break;
                    case "tinytext":
                        val = "TINYTEXT";
                        break;
                    case "uint8":
                        val = "TINYINT UNSIGNED";
                        break;
                    case "uint16":
                        val = "SMALLINT UNSIGNED";
                        break;
                    case "uint32":
                        val = "INT UNSIGNED";
                        break;
                    case "uint64":
                        val = "BIGINT UNSIGNED";
                        break;
                    // Unknown codes keep the DOUBLE set above.
                    default:
                        break;
                }
                return val;
            }
            catch { }
            return "DOUBLE";
        }

        public static bool checkColumnTypeValue(string units_type, double value)
        {
            try
            {
                // Only the listed integer and float codes are range-checked. "d", "d6", "bigint",
                // "int64" and unknown codes always pass. Because comparisons with NaN are false,
                // NaN also passes.
                switch (units_type)
                {
                    case "d1":
                        if (value < Single.MinValue || value > Single.MaxValue) return false;
                        break;
                    case "d2":
                        if (value < Single.MinValue || value > Single.MaxValue) return false;
                        break;
                    case "d3":
                        if (value < Single.MinValue || value > Single.MaxValue) return false;
                        break;
                    case "int":
                        if (value < Int32.MinValue || value > Int32.MaxValue) return false;
                        break;
                    case "int32":
                        if (value < Int32.MinValue || value > Int32.MaxValue) return false;
                        break;
                    case "bool":
                        if (value < 0 || value > 1) return false;
                        break;
                    case "int8":
                        if (value < SByte.MinValue || value > SByte.MaxValue) return false;
                        break;
                    case "int16":
                        if (value < Int16.MinValue || value > Int16.MaxValue) return false;
                        break;
                    case "uint8":
                        if (value < Byte.MinValue || value > Byte.MaxValue) return false;
                        break;
                    case "uint16":
                        if (value < UInt16.MinValue || value > UInt16.MaxValue) return false;
                        break;
                    case "uint32":
                        if (value < UInt32.MinValue || value > UInt32.MaxValue) return false;
                        break;
                    case "uint64":
                        if (value < UInt64.MinValue || value > UInt64.MaxValue) return false;
                        break;
                    default:
                        break;
                }
                return true;
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Gives the same ranges that checkColumnTypeValue tests, as min and max of a MinMaxAvgVal.
        /// </summary>
        public static MinMaxAvgVal getMinMaxColumnTypeValue(string units_type)
        {
            try
            {
                switch (units_type)
                {
                    case "d1":
                        return new MinMaxAvgVal() { min = Single.MinValue, max = Single.MaxValue };
                    case "d2":
                        return new MinMaxAvgVal() { min = Single.MinValue, max = Single.MaxValue };
                    case "d3":
                        return new MinMaxAvgVal() { min = Single.MinValue, max = Single.MaxValue };
                    case "int":
                        return new MinMaxAvgVal() { min = Int32.MinValue, max = Int32.MaxValue };
                    case "int32":
                        return new MinMaxAvgVal() { min = Int32.MinValue, max = Int32.MaxValue };
                    case "bool":
                        return new MinMaxAvgVal() { min = 0, max = 1 };
                    case "int8":
                        return new MinMaxAvgVal() { min = SByte.MinValue, max = SByte.MaxValue };
                    case "int16":
                        return new MinMaxAvgVal() { min = Int16.MinValue, max = Int16.MaxValue };
                    case "uint8":
                        return new MinMaxAvgVal() { min = Byte.MinValue, max = Byte.MaxValue };
                    case "uint16":
                        return new MinMaxAvgVal() { min = UInt16.MinValue, max = UInt16.MaxValue };
                    case "uint32":
                        return new MinMaxAvgVal() { min = UInt32.MinValue, max = UInt32.MaxValue };
                    case "uint64":
                        return new MinMaxAvgVal() { min = UInt64.MinValue, max = UInt64.MaxValue };
                    default:
                        break;
                }
            }
            catch { }
            // Codes without a range, and any exception, fall back to the full double range.
            return new MinMaxAvgVal() { min = double.MinValue, max = double.MaxValue };
        }


        /// <summary>
        /// Brings a value closer to what the column type can store: integer types are rounded, and
        /// bool is reduced to 0 or 1.
        /// </summary>
        public static double smallcorrectValuebyColumnType(string units_type, double value)
        {
            try
            {
                double val = value;
                switch (units_type)
                {
                    case "bigint":
                        // Math.Round with no mode rounds halves to even, so 2.5 becomes 2 and 3.5
                        // becomes 4.
                        val = Math.Round(value);
                        break;
                    case "int":
                        val = Math.Round(value);
                        break;
                    case "int8":
                        val = Math.Round(value);
                        break;
                    case "int16":
                        val = Math.Round(value);
                        break;
                    case "int32":
                        val = Math.Round(value);
                        break;
                    case "int64":
                        val = Math.Round(value);
                        break;
                    case "uint8":
                        val = Math.Round(value);
                        break;
                    case "uint16":
                        val = Math.Round(value);
                        break;
                    case "uint32":
                        val = Math.Round(value);
                        break;
                    case "uint64":
                        val = Math.Round(value);
                        break;
                    case "bool":
                        // Only values of 1 or more become 1, so 0.9 and negative values become 0.
                        if (value >= 1) val = 1;
                        else val = 0;
                        break;
                    default:
                        break;
                }
                return val;
            }
            catch { }
            return value;
        }


        /// <summary>
        /// Text form for display. The number of decimals follows the "dN" code, integer and bool
        /// codes are rounded to whole numbers, and the separator comes from the current culture.
        /// </summary>
        public static string GetStrVal(double d, string units_type)
        {
            switch (units_type)
            {
                case "d1":
                    return d.ToString("0.0");
                case "d2":
                    return d.ToString("0.00");
                case "d3":
                    return d.ToString("0.000");
                case "d":
                case "d6":
                    return d.ToString("0.000000");
                case "int8":
                case "int16":
                case "int32":
                case "int64":
                case "uint8":
                case "uint16":
                case "uint32":
                case "uint64":
                case "int":
                case "bigint":
                case "bool":
                    return Math.Round(d).ToString("F0");
                default:
                    break;
            }
            // Unknown codes get two decimals, matching GetDoubleVal.
            return d.ToString("0.00");
        }

        /// <summary>
        /// Numeric counterpart of GetStrVal. For example, "d2" turns 3.14159 into 3.14, and bool
        /// keeps the ≥1 rule of smallcorrectValuebyColumnType.
        /// </summary>
        public static double GetDoubleVal(double d, string units_type)
        {
            switch (units_type)
            {
                case "d1":
                    return Math.Round(d, 1);
                case "d2":
                    return Math.Round(d, 2);
                case "d3":
                    return Math.Round(d, 3);
                case "d":
                case "d6":
                    return Math.Round(d, 6);
                case "int8":
                case "int16":
                case "int32":
                case "int64":
                case "uint8":
                case "uint16":
                case "uint32":
                case "uint64":
                case "int":
                case "bigint":
                    return Math.Round(d);
                case "bool":
                    if (d >= 1) return 1;
                    return 0;
                default:
                    break;
            }
            return Math.Round(d, 2);
        }

        /// <summary>
        /// сохраняем ошибки
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="sensor"></param>
        /// <param name="units_type"></param>
        /// <param name="orig_value"></param>
        /// <param name="value"></param>
        public static void ToSaveBadVal2DB(string protocol, string sensor, string units_type, double orig_value, double value)
        {
            try
            {
                // The log file sits in the directory of the executing assembly, and each call
                // appends one line to it.
                string fn = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "BadVal2DB.txt");
                // Each line holds a local timestamp followed by protocol, sensor, units_type and
                // both values, separated by ';'. The numbers are written in current-culture form,
                // and a write failure is silently ignored.
                string strl = string.Format("{0};{1};{2};{3};{4};{5}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), protocol, sensor, units_type, orig_value, value);
                System.IO.File.AppendAllText(fn, strl);
            }
            catch { }
        }

    }
}
