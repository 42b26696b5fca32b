/*
 * Defines the serializable data model that reports are built from: styled tables made of rows and
 * cells, graphs made of curves of points, and per-object report periods holding named parameter
 * values. ReportPeriodInfo.getPeriods cuts a start–stop range into periods according to a split
 * mode. Parameters are stored per period with SetParam, getTotalPeriod folds them into one totals
 * period, and getParamStringValue turns a stored value into display text. Column layouts for
 * constructor reports travel as a delimited string that reportConstructorCell parses and rebuilds.
 * A graph curve's point list has to be copied into its points array by fillArrayPoints, which
 * Graph.addCurve does when adding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    #region Таблица отчета
    /// <summary>
    /// Стиль для склетки таблицы
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class CSSStyle
    {
        /// <summary>
        /// Ширина клетки или строки
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public double width = 0;
        /// <summary>
        /// Кол-во горизонтальных объединений
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public int colspan = 1;
        /// <summary>
        /// Кол-во вертикальных объединений
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public int rowspan = 1;
        /// <summary>
        /// Цвет заливки
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string bg_color = string.Empty;
        /// <summary>
        /// Выделять текст в клетке жирным
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool font_bold = false;
        /// <summary>
        /// Размер текста в клетке
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string font_size = string.Empty;
        /// <summary>
        /// Цвет текста в клетке
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string font_color = string.Empty;
        /// <summary>
        /// Отступы
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string margin = string.Empty;
        /// <summary>
        /// Выравнивание данных в ячейке
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string align = "center";
        /// <summary>
        /// Конструктор - инициализатор
        /// </summary>
        public CSSStyle() { }

        /// <summary>
        /// Конструктор - инициализатор
        /// </summary>
        public CSSStyle(bool bold)
        {
            // The bold flag is the only setting this overload changes; every other field keeps its
            // initializer, including centre alignment and colspan and rowspan of 1.
            this.font_bold = bold;
        }
        /// <summary>
        /// Перевод цвета в строку
        /// </summary>
        /// <param name="color">Цвет</param>
        /// <returns>Строковое представление цвета</returns>
        public static string colorToHex(System.Drawing.Color color)
        {
            // Alpha is dropped and each channel is written as two uppercase hex digits, so R=255,
            // G=10, B=200 gives "#FF0AC8".
            return String.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }
        /// <summary>
        /// Клонировать экземпляр класса CSSStyle
        /// </summary>
        /// <returns>Скопированный объект CSSStyle</returns>
        public CSSStyle Clone()
        {
            // A shallow copy gives an independent style because every field is a number, a bool or
            // an immutable string.
            return (CSSStyle)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Ячейка таблицы отчета
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class TableCell
    {
        /// <summary>
        /// Стиль ячейки
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public CSSStyle style = new CSSStyle();
        /// <summary>
        /// Данные ячейки
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string data = string.Empty;
    }

    /// <summary>
    /// Строка таблицы отчета
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class TableRow
    {
        /// <summary>
        /// Конструктор - инициализатор
        /// </summary>
        public TableRow() { }

        /// <summary>
        /// Конструктор - инициализатор
        /// </summary>
        /// <param name="cells">Строки ячеек</param>
        /// <param name="cells_style">Стиль ячеек</param>
        public TableRow(List<string> cells, CSSStyle cells_style)
        {
            // Each text becomes one cell in list order; a null list throws here.
            for (int i = 0; i < cells.Count; i++)
            {
                TableCell cell = new TableCell();
                cell.data = cells[i];
                // Every cell gets its own clone, so restyling one cell later doesn't change its
                // neighbours or the cells_style passed in.
                cell.style = cells_style.Clone();
                this.cells.Add(cell);
            }
        }
        /// <summary>
        /// Строковое описание экземпляра класса
        /// </summary>
        /// <returns>Строковое описание экземпляра класса</returns>
        public override string ToString()
        {
            // Appends each cell's data followed by a semicolon, so cells "a" and "b" give "a;b;"
            // and a row with no cells gives an empty string.
            string row = ""; ;
            try
            {
                for (int i = 0; i < cells.Count; i++)
                {
                    row += cells[i].data + ";";
                }
            }
            catch
            {
                // If reading the cells throws, the default object text, the type name, is returned
                // instead.
                row = base.ToString();
            }
            return row;
        }
        /// <summary>
        /// Cтиль  строки
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public CSSStyle style = new CSSStyle();
        /// <summary>
        /// Данные для перехода по нажатию на уровень выше
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string clickData = string.Empty;
        // Ячейки, из которых состоит строка
        [System.Runtime.Serialization.DataMemberAttribute]
        public List<TableCell> cells = new List<TableCell>();
    }

    /// <summary>
    /// Таблица отчета
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class Table
    {
        /// <summary>
        /// Конструктор - инициализатор
        /// </summary>
        public Table()
        {
            // Only the table's own style starts with font size "12"; row and cell styles keep an
            // empty size.
            style.font_size = "12";
        }

        /// <summary>
        /// Привязать ширину к ячейкам таблицы
        /// </summary>
        /// <param name="sizes">ширины ячеек</param>
        // Отмасштабировать таблицу до указанного размера
        public void setWidthToCells(List<int> sizes)
        {
            // Exceptions are swallowed, so a failing call can leave widths partly assigned and the
            // table width unchanged.
            try
            {
                int current_width = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    try
                    {
                        // Size j goes to column j in every row. Sizes beyond a row's cell count
                        // are ignored, and cells past the end of sizes keep their width. Errors in
                        // one row are skipped, so the remaining rows still get widths.
                        for (int j = 0; j < sizes.Count; j++)
                            if (j < rows[i].cells.Count) rows[i].cells[j].style.width = sizes[j];
                    }
                    catch
                    {

                    }
                }
                // The table width is the sum of all given sizes, including those with no matching
                // cell. For example, sizes 100, 50 and 30 give 180, stored as a number in
                // style.width and as the text "180" in width.
                style.width = sizes.Sum();
                this.width = style.width.ToString();
            }
            catch
            {

            }
        }


        /// <summary>
        /// Стиль для таблицы
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public CSSStyle style = new CSSStyle();
        // Строки, содержащие данные для отображения
        [System.Runtime.Serialization.DataMemberAttribute]
        public List<TableRow> rows = new List<TableRow>();
        //Ширина таблицы
        [System.Runtime.Serialization.DataMemberAttribute]
        public string width = "";
        // Имя таблицы
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name = string.Empty;
        // Содержит ли таблица шапку
        [System.Runtime.Serialization.DataMemberAttribute]
        public int header = 0;
        // Вариант работы таблицы с нажатием на строку
        [System.Runtime.Serialization.DataMemberAttribute]
        public int table_type = 1;
    }
    #endregion Таблица отчета

    #region График
    /// <summary>
    /// Одна точка графика
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class GraphPoint
    {
        /// <summary>
        /// inheritdoc
        ///  </summary>
        public GraphPoint() { }

        /// <summary>
        /// inheritdoc
        /// </summary>
        /// <param name="x_val">значение x</param>
        /// <param name="y_val">значение y</param>
        public GraphPoint(double x_val, double y_val)
        {
            // With only x and y given, xy[2] stays 0.
            xy[0] = x_val;
            xy[1] = y_val;
        }

        /// <summary>
        /// inheritdoc
        /// </summary>
        /// <param name="x_val">значение x</param>
        /// <param name="y_val">значение y</param>
        /// <param name="info">дополнительное значение</param>
        public GraphPoint(double x_val, double y_val, double info)
        {
            xy[0] = x_val;
            xy[1] = y_val;
            xy[2] = info;
        }
        /// <summary>
        /// Holds x at index 0, y at index 1 and the optional extra value at index 2.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public double[] xy = new double[3];
    }

    /// <summary>
    /// График
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class Graph
    {
        /// <summary>
        /// Конструктор - инициализатор
        /// </summary>
        public Graph() { }


        /// <summary>
        /// Fills the curve's points array from its point list before adding it, so points reflects
        /// the list as it is at this call. Points appended to points_list afterwards don't appear
        /// in points until fillArrayPoints runs again.
        /// </summary>
        public void addCurve(GraphCurve curve)
        {
            curve.fillArrayPoints();
            curves.Add(curve);
        }

        /// <summary>
        /// Стиль для графика
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public CSSStyle style = new CSSStyle();
        // Ширина графика, если 0, то ширина определяется браузером
        [System.Runtime.Serialization.DataMemberAttribute]
        public int width = 0;
        // Высота графика, если 0, то высота определяется браузером
        [System.Runtime.Serialization.DataMemberAttribute]
        public int height = 0;
        // Кривые, расположенные на графике
        [System.Runtime.Serialization.DataMemberAttribute]
        public List<GraphCurve> curves = new List<GraphCurve>();
        // Тип отображения самой длинной оси: дата (date) или числа (numbers)
        [System.Runtime.Serialization.DataMemberAttribute]
        public string XAxisType = "date";
        // Заголовок самой длинной оси, кроме случая, когда тип оси установлен "дата"
        [System.Runtime.Serialization.DataMemberAttribute]
        public string XAxisName = string.Empty;
        // Заголовок второй оси
        [System.Runtime.Serialization.DataMemberAttribute]
        public string YAxisName = string.Empty;
        // Заголовок графика
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name = string.Empty;
    }

    // Отображаемая кривая графика
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class GraphCurve
    {
        /// <summary>
        /// Предварительно заполнить массив точек кривой
        /// </summary>
        public void fillArrayPoints()
        {
            // Rebuilds points from scratch with one entry per GraphPoint; an empty list gives an
            // empty array.
            points = new double[points_list.Count][];
            for (int i = 0; i < points_list.Count; i++)
            {
                points[i] = new double[points_list[i].xy.Length];
                // Each entry ends up as the point's own xy array rather than a copy, so later
                // edits to a GraphPoint's xy show through points.
                points[i] = points_list[i].xy;
            }
        }

        /// <summary>
        /// Цвет кривой
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string color = "#2B95EC";
        /// <summary>
        /// Подпись кривой
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string label = string.Empty;

        /// <summary>
        /// Excluded from binary serialization; the curve's data goes out through points once
        /// fillArrayPoints has run.
        /// </summary>
        [System.NonSerialized]
        // Сами точки графика
        internal List<GraphPoint> points_list = new List<GraphPoint>();

        // Сами точки графика
        public double[][] points;

        // Какая ось Y для этой кривой будет использоваться, может иметь значения 1 или 2
        [System.Runtime.Serialization.DataMemberAttribute]
        public int yAxisNumber = 1;
    }

    #endregion График


    /// <summary>
    /// Groups the periods computed for one object, identified by oid and obj_name.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class ReportObjectInfo
    {
        public ReportObjectInfo() { }
        [System.Runtime.Serialization.DataMemberAttribute]
        public UInt64 oid;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string obj_name;
        /// <summary>
        /// Built from list_periods on each read, so serialization sees the list as it is at that
        /// moment, and editing the returned array doesn't change the list.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public ReportPeriodInfo[] periods { get { return list_periods.ToArray(); } }
        /// <summary>
        /// The working list that code fills; it is excluded from binary serialization and exposed
        /// through periods.
        /// </summary>
        [System.NonSerialized]
        public List<ReportPeriodInfo> list_periods = new List<ReportPeriodInfo>();
    }

    /// <summary>
    /// One time slice of a report, with its name and the parameter values computed for it; a totals
    /// row is marked by isTotal.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class ReportPeriodInfo
    {
        // Начало периода
        [System.NonSerialized]
        public DateTime begin_period;
        // Конец периода
        [System.NonSerialized]
        public DateTime end_period;
        // Начало периода в строковом виде
        [System.Runtime.Serialization.DataMemberAttribute]
        public string begin
        {
            // Produces "yyyy-MM-dd HH:mm:ss", the same shape that getParamStringValue parses back
            // for date parameters.
            get { return begin_period.ToString("yyyy-MM-dd HH:mm:ss"); }
            // The setter ignores its value, so begin_period is set only through code.
            set { }
        }
        // Конец периода в строковом виде
        [System.Runtime.Serialization.DataMemberAttribute]
        public string end
        {
            // Same format as begin, taken from end_period.
            get { return end_period.ToString("yyyy-MM-dd HH:mm:ss"); }
            // Ignores its value, like the begin setter.
            set { }
        }
        // Параметры периода
        [System.Runtime.Serialization.DataMemberAttribute]
        public ReportParamInfo[] prms { get { return list_params.ToArray(); } }

        /// <summary>
        /// Поиск параметра в ячейке отчета
        /// </summary>
        public ReportParamInfo getParam(string name)
        {
            // Matches names case-insensitively and returns the first match, or null when none
            // matches. A null name, or a stored parameter with a null name, throws.
            for (int j = 0; j < this.list_params.Count; j++)
                if (this.list_params[j].name.ToLower() == name.ToLower())
                    return this.list_params[j];
            return null;
        }
        /// <summary>
        /// Добавление или изменение параметра в ячейке отчета
        /// </summary>
        public void SetParam(string name, string val)
        {
            ReportParamInfo new_param;
            // An existing parameter whose name matches case-insensitively gets its value
            // overwritten, so SetParam doesn't add a second entry for "Dist" and "dist".
            for (int j = 0; j < this.list_params.Count; j++)
                if (this.list_params[j].name.ToLower() == name.ToLower())
                {
                    this.list_params[j].value = val;
                    return;
                }
            // A new parameter keeps the caller's casing of the name and goes to the end of the
            // list, so list order is the order parameters were first set.
            new_param = new ReportParamInfo();
            new_param.name = name;
            new_param.value = val;
            this.list_params.Add(new_param);
        }
        /// <summary>
        /// Copies begin, end and name from each manager period into a new ReportPeriodInfo, keeping
        /// the order and any zero-length periods; the callers do the filtering.
        /// </summary>
        public static List<ReportPeriodInfo> getPeriods(List<ReportsManager.Periods> prds)
        {
            List<ReportPeriodInfo> res_mb_periods = new List<ReportPeriodInfo>();
            for (int i = 0; i < prds.Count; i++)
            {
                ReportPeriodInfo new_mb_period = new ReportPeriodInfo();
                new_mb_period.begin_period = prds[i].begin;
                new_mb_period.end_period = prds[i].end;
                new_mb_period.name = prds[i].name;
                res_mb_periods.Add(new_mb_period);
            }
            return res_mb_periods;
        }
        public static List<ReportPeriodInfo> getPeriods(FMWork worker, DateTime start, DateTime stop, string split, double timeZone, string lang, NORTALIN.Base.FObject obj, List<UInt64> addit_uids)
        {
            //Выделение временных периодов
            List<ReportPeriodInfo> mb_periods = new List<ReportPeriodInfo>();
            // This single unnamed start–stop period is the result for an unrecognized split. It is
            // also returned for geozonescontrol when no zone, GPS sensor or alarm is found. A
            // recognized mode replaces it, and split is compared case-insensitively.
            ReportPeriodInfo common_period = new ReportPeriodInfo();
            common_period.begin_period = start;
            common_period.end_period = stop;
            mb_periods.Add(common_period);
            // Exceptions are logged together with the split value, and the list as it stands is
            // returned. That can be the default period or a partly filled replacement.
            try
            {
                // The manager is used below only for getUTCPeriodsByDays.
                ReportsManager build_data = new ReportsManager(null, null);
                if (split.ToLower() == "day")
                {
                    // Day periods come back in UTC, and names are built from begin shifted by
                    // timeZone hours. For example, a period starting at 21:00 UTC with timeZone 3
                    // is named for 00:00 of the next day.
                    List<ReportsManager.Periods> real_days_periods = build_data.getUTCPeriodsByDays(start, stop, timeZone);
                    List<ReportPeriodInfo> res_mb_periods = ReportPeriodInfo.getPeriods(real_days_periods);
                    mb_periods = new List<ReportPeriodInfo>();
                    // Periods whose begin equals end are dropped, so no empty day reaches the
                    // report. Each remaining day is named with GetCultureDateTimeShort.
                    for (int k = 0; k < res_mb_periods.Count; k++)
                    {
                        // Обрабатываем нулевые дни
                        if (res_mb_periods[k].begin_period == res_mb_periods[k].end_period)
                            continue;
                        // Присваиваем имя в соответствии с выбранными языком и местоположением
                        res_mb_periods[k].name = worker.GetCultureDateTimeShort(res_mb_periods[k].begin_period.AddHours(timeZone), lang);
                        mb_periods.Add(res_mb_periods[k]);
                    }
                }
                if (split.ToLower() == "stops")
                {
                    // Stops are looked up only when the object has a GPS sensor; otherwise one
                    // period covering the whole range is used.
                    NORTALIN.Sensors.Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                    List<ReportPeriodInfo> initial_periods = new List<ReportPeriodInfo>();
                    if (gps_sensor != null)
                    {
                        // Minimum stop length in seconds, 300 by default. The object property is
                        // read as minutes, so "10" gives 600, and a missing or non-numeric
                        // property keeps 300.
                        int min_stop_time = 300;//минимальное время остановки
                        try { min_stop_time = Convert.ToInt32(obj.ObjectProperties["min_stop_time"]) * 60; }
                        catch { }
                        // The threshold is passed as "stops=" plus the seconds, and the result is
                        // cast to ApiStops. Each stop becomes a period from its start time to that
                        // time plus its duration in seconds.
                        NORTALIN.Web.ApiStops stops = (NORTALIN.Web.ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + min_stop_time);
                        for (int k = 0; k < stops.stops.Count; k++)
                        {
                            ReportPeriodInfo newPer = new ReportPeriodInfo();
                            newPer.begin_period = stops.stops[k].dt;
                            newPer.end_period = stops.stops[k].dt.AddSeconds(stops.stops[k].duration);
                            initial_periods.Add(newPer);
                        }
                    }
                    else
                    {
                        ReportPeriodInfo newPer = new ReportPeriodInfo();
                        newPer.begin_period = start;
                        newPer.end_period = stop;
                        initial_periods.Add(newPer);
                    }

                    // Zero-length periods are dropped, and each remaining one is named with
                    // GetCultureDateTime of its local start, rather than the short form used for
                    // days.
                    mb_periods = new List<ReportPeriodInfo>();
                    for (int k = 0; k < initial_periods.Count; k++)
                    {
                        // Обрабатываем нулевые периоды
                        if (initial_periods[k].begin_period == initial_periods[k].end_period)
                            continue;
                        // Присваиваем имя в соответствии с выбранными языком и местоположением
                        initial_periods[k].name = worker.GetCultureDateTime(initial_periods[k].begin_period.AddHours(timeZone), lang);
                        mb_periods.Add(initial_periods[k]);
                    }
                }
                if (split.ToLower().Contains("sensor"))
                {
                    //sensor:20:1
                    string[] sens_arg = split.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                    string sensf = sens_arg[1];
                    string evf = sens_arg[2];


                    NORTALIN.Sensors.Fsensor gps_sensor = null;
                    mb_periods = new List<ReportPeriodInfo>();
                    if (gps_sensor == null || gps_sensor.events == null || gps_sensor.events.Count == 0)
                        return mb_periods;
                    Web.ApiParamValues track = (Web.ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph", gps_sensor);
                    if (track == null || track.vals.Count == 0)
                        return mb_periods;

                    ReportPeriodInfo cur_p = null;
                    for (int k = 0; k < track.vals.Count; k++)
                    {
                        bool is_in = false;
                        string ev_name = "";
                        for (int j = 0; j < gps_sensor.events.Count; j++)
                        {
                            bool eg = gps_sensor.events[j].IsOverlimit(track.vals[k].val);
                            if (eg == true)
                            {
                                is_in = true;
                                ev_name = gps_sensor.events[j].Event.Name;
                                break;
                            }
                        }

                        if (is_in && cur_p == null)
                        {
                            cur_p = new ReportPeriodInfo();
                            cur_p.begin_period = track.vals[k].time;
                            cur_p.name = ev_name;
                        }
                        if (!is_in || k == track.vals.Count - 1)
                            if (cur_p != null)
                            {
                                cur_p.end_period = track.vals[k].time;
                                mb_periods.Add(cur_p);
                                cur_p = null;
                            }

                    }

                }
                if (split.ToLower() == "actions")
                {
                    // Moves and stops come from the object's reports manager. Zero-length periods
                    // are dropped, non-empty names are translated into lang, and empty names stay
                    // empty.
                    List<ReportsManager.Periods> moves_and_stops = obj.reports_manager.getMovesAndStopsPeriods(start, stop, timeZone);
                    List<ReportPeriodInfo> res_mb_periods = ReportPeriodInfo.getPeriods(moves_and_stops);

                    mb_periods = new List<ReportPeriodInfo>();
                    for (int k = 0; k < res_mb_periods.Count; k++)
                    {
                        // Обрабатываем нулевые периоды
                        if (res_mb_periods[k].begin_period == res_mb_periods[k].end_period)
                            continue;
                        // Присваиваем имя в соответствии с выбранными языком и местоположением
                        res_mb_periods[k].name = (String.IsNullOrEmpty(res_mb_periods[k].name)) ? "" : NORTALIN.Web.WebStatic.lang.translate(res_mb_periods[k].name, lang);
                        mb_periods.Add(res_mb_periods[k]);
                    }
                }
                if (split.ToLower() == "shifts") // смены периоды
                {
                    // Periods come from the object's schedule. Only zero-length ones are dropped,
                    // and names stay as the schedule produced them, with no translation or date
                    // naming.
                    List<ReportsManager.Periods> shifts_periods = obj.reports_manager.getPeriodsFromObjectSchedules(start, stop, obj.schedule);
                    List<ReportPeriodInfo> res_mb_periods = ReportPeriodInfo.getPeriods(shifts_periods);
                    mb_periods = new List<ReportPeriodInfo>();
                    for (int k = 0; k < res_mb_periods.Count; k++)
                    {
                        // Обрабатываем нулевые периоды
                        if (res_mb_periods[k].begin_period == res_mb_periods[k].end_period)
                            continue;
                        mb_periods.Add(res_mb_periods[k]);
                    }
                }

                // Builds one period per alarm of each control zone, with alarm times taken from
                // the track.
                if (split.ToLower() == "geozonescontrol")//Для геозон контроля
                {
                    //Запросить зоны контроля, если нет в списке uid параметра отчету
                    List<NORTALIN.geoZones.fmGeoZoneControl> zcs = new List<NORTALIN.geoZones.fmGeoZoneControl>();
                    // With no extra uids the object's own control zones are loaded; otherwise the
                    // zones listed in addit_uids are loaded.
                    if (addit_uids.Count == 0)
                        zcs = NORTALIN.Web.WebStatic.getGeoZonesControlByObjectId(worker, obj.oid);
                    else
                        zcs = NORTALIN.geoZones.fmGeoZoneControl.loadList(worker, addit_uids);

                    // When there is no zone or no GPS sensor, the default whole-range period is
                    // returned.
                    if (zcs.Count == 0) return mb_periods;
                    NORTALIN.Sensors.Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                    if (gps_sensor == null) return mb_periods;
                    // One track for the whole range is fetched and shared by every zone's alarm
                    // search.
                    NORTALIN.Web.ApiTrack track = (NORTALIN.Web.ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                    List<ReportPeriodInfo> mbs = new List<ReportPeriodInfo>();
                    //мы имеем кучу периодов в которых генерились тревоги, с часов объекта, нам надо установить точное время тревоги, с трека. Поэтому надо пройтись по каждой тревоге
                    for (int z = 0; z < zcs.Count; z++)
                    {
                        // When uids are given, zones whose Uid isn't in the list are skipped.
                        if (addit_uids.Count > 0 && !addit_uids.Contains(zcs[z].Uid)) continue;
                        List<ReportsManager.PeriodsWithDist> al_dts = zcs[z].getZoneAlarms(worker, track);
                        // A zone without alarms adds no period.
                        if (al_dts.Count == 0) continue;


                        for (int s = 0; s < al_dts.Count; s++)
                        {
                            // Each alarm interval becomes a period named after its zone, so two
                            // alarms in one zone give two periods with the same name.
                            ReportPeriodInfo np = new ReportPeriodInfo();
                            np.begin_period = al_dts[s].begin;
                            np.end_period = al_dts[s].end;
                            np.name = zcs[z].Name;
                            mbs.Add(np);
                        }
                    }
                    // Alarms from all zones are merged and ordered by begin time; if none were
                    // found, the default whole-range period is kept.
                    if (mbs.Count > 0)
                    {
                        mb_periods = mbs;
                        mb_periods = mb_periods.OrderBy(x => x.begin_period).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getPeriods in ReportStructure. Split: " + split, ex);
            }
            return mb_periods;
        }
        /// <summary>
        /// Builds the totals row. num and period_name are set directly, and other values are folded
        /// over all periods in a first pass. Averages and first or last values are then derived in
        /// a second pass.
        /// </summary>
        public static ReportPeriodInfo getTotalPeriod(List<ReportPeriodInfo> periods, List<reportConstructorCell> prms, string lang, FMWork worker)
        {
            ReportPeriodInfo total_period = new ReportPeriodInfo();
            total_period.isTotal = true;
            try
            {
                // Holds the folded value of each first-pass parameter by lower-case name, for the
                // ratios in the second pass; only parameters listed in prms get an entry.
                Hashtable vsum = new Hashtable();

                for (int j = 0; j < prms.Count; j++)
                {
                    if (prms[j].name.ToLower() == "num")
                    {
                        // num holds the number of periods, for example "7" for seven periods.
                        total_period.SetParam(prms[j].name, periods.Count.ToString());
                        continue;
                    }
                    else if (prms[j].name.ToLower() == "period_name")
                    {
                        // period_name holds the translation of "InTotal" into lang.
                        total_period.SetParam(prms[j].name, NORTALIN.Web.WebStatic.lang.translate("InTotal", lang));
                        continue;
                    }
                    else if (prms[j].name.ToLower() == "avg_speed" || prms[j].name.ToLower() == "avg_dist_run_fuel" || prms[j].name.ToLower() == "avg_time_run_fuel" || prms[j].name.ToLower() == "avg_idle_fuel" || 
                        prms[j].name.ToLower() == "avg_all_fuel" || prms[j].name.ToLower() == "start_fuel_level" || prms[j].name.ToLower() == "stop_fuel_level" || prms[j].name.ToLower() == "start_move_time" ||
                        prms[j].name.ToLower() == "stop_move_time" || prms[j].name.ToLower() == "avg_all_moto_fuel" || prms[j].name.ToLower() == "driver" || prms[j].name.ToLower() == "avg_therm")
                        continue;
                    // Parameters in the avg, start, stop, driver and avg_therm list above are not
                    // folded here. The second pass derives most of them, while driver and
                    // avg_therm get no total. val starts as NaN so the first valid period value
                    // seeds it.
                    double val = double.NaN;
                    for (int l = 0; l < periods.Count; l++)
                    {
                        ReportParamInfo prt = periods[l].getParam(prms[j].name);
                        if (prt == null)
                            continue;

                        double cval = double.NaN;
                        // Periods that lack the parameter, or whose value doesn't parse or fails
                        // IsValidDoubleValue, are left out.
                        if (!WebStatic.StrToDbl(prt.value, out cval))
                            continue;
                        if (!SensorManager.IsValidDoubleValue(cval))
                            continue;


                        if (!SensorManager.IsValidDoubleValue(val))
                            val = cval;
                        else
                        {
                            // max_speed and max_therm keep the largest value, min_speed and
                            // min_therm keep the smallest, and every other parameter is summed.
                            // For example, dist "12.5" and "7.5" total 20, while max_speed 60 and
                            // 90 give 90.
                            switch (prt.name.ToLower())
                            {
                                case "max_speed":
                                case "max_therm":
                                    val = Math.Max(val, cval);
                                    break;
                                case "min_speed":
                                case "min_therm":
                                    val = Math.Min(val, cval);
                                    break;
                                default:
                                    val += cval;
                                    break;
                            }
                        }
                    }
                    // If no period supplied a valid number, the total gets no entry for this
                    // parameter and vsum gets no key for it.
                    if (!SensorManager.IsValidDoubleValue(val))
                        continue;

                    // Stored as text through doubleToStr with a precision argument of 3, while
                    // vsum keeps the unrounded double.
                    total_period.SetParam(prms[j].name, WebStatic.doubleToStr(val, 3));
                    vsum[prms[j].name.ToLower()] = val;
                }
                // The second pass reads vsum, so it has to follow the first. A derived parameter
                // is skipped when a source it needs wasn't in prms or had no valid value.
                for (int j = 0; j < prms.Count; j++)
                {
                    try
                    {
                        string tt = prms[j].name.ToLower();
                        // средняя скорость = (пробег за время движения) / время
                        if (tt == "avg_speed")
                        {
                            if (!vsum.ContainsKey("dist") || !vsum.ContainsKey("run_time"))
                                continue;
                            // run_time is in seconds and is divided by 3600 to get hours, so dist
                            // 120 over run_time 7200 gives 60; zero run time gives "0".
                            total_period.SetParam(tt, ((double)vsum["run_time"] / 3600d) > 0 ? WebStatic.doubleToStr((double)vsum["dist"] / ((double)vsum["run_time"] / 3600d), 3) : "0");
                        }
                        // Расход топлива за 100 км пробега
                        if (tt == "avg_dist_run_fuel")
                        {
                            if (!vsum.ContainsKey("run_fuel") || !vsum.ContainsKey("dist"))
                                continue;
                            // Fuel per 100 units of distance: run_fuel 15 over dist 200 gives 7.5.
                            // Zero distance gives an empty string.
                            total_period.SetParam(tt, ((double)vsum["dist"]) > 0 ? WebStatic.doubleToStr(((double)vsum["run_fuel"] / (double)vsum["dist"]) * 100, 3) : "");
                        }

                        // Расход топлива за 1 час работы двигателя
                        if (tt.ToLower() == "avg_time_run_fuel")
                        {
                            if (!vsum.ContainsKey("run_fuel") || !vsum.ContainsKey("run_time"))
                                continue;
                            // Fuel per hour of run_time seconds: run_fuel 20 over 14400 s gives 5.
                            // Zero run time gives an empty string.
                            total_period.SetParam(tt, ((double)vsum["run_time"] / 3600d) > 0 ? WebStatic.doubleToStr((double)vsum["run_fuel"] / ((double)vsum["run_time"] / 3600d), 3) : "");
                        }
                        // Расход топлива за 1 час простоя с вкл двигателем
                        if (tt.ToLower() == "avg_idle_fuel")
                        {
                            if (!vsum.ContainsKey("idle_fuel") || !vsum.ContainsKey("idle_time"))
                                continue;
                            // The same per-hour ratio for idle_fuel over idle_time seconds; zero
                            // idle time gives an empty string.
                            total_period.SetParam(tt, ((double)vsum["idle_time"] / 3600d) > 0 ? WebStatic.doubleToStr((double)vsum["idle_fuel"] / ((double)vsum["idle_time"] / 3600d), 3) : "");
                        }
                        // Расход топлива за 100 км пробега (общий)
                        if (tt.ToLower() == "avg_all_fuel")
                        {
                            if (!vsum.ContainsKey("all_fuel") || !vsum.ContainsKey("dist"))
                                continue;
                            // The same per-100 ratio as run fuel, but using all_fuel.
                            total_period.SetParam(tt, ((double)vsum["dist"]) > 0 ? WebStatic.doubleToStr((((double)vsum["all_fuel"] / (double)vsum["dist"])) * 100, 3) : "");
                        }

                        // Расход топлива за 1 мототчас работы двигателя
                        if (tt.ToLower() == "avg_all_moto_fuel")
                        {
                            if (!vsum.ContainsKey("all_fuel") || !vsum.ContainsKey("motohours"))
                                continue;
                            // motohours is treated as seconds here as well, so all_fuel 30 over
                            // 10800 gives 10.
                            total_period.SetParam(tt, ((double)vsum["motohours"] / 3600d) > 0 ? WebStatic.doubleToStr((double)vsum["all_fuel"] / ((double)vsum["motohours"] / 3600d), 3) : "");
                        }

                        //Начальный уровень топлива
                        if (tt.ToLower() == "start_fuel_level")
                        {
                            // start_fuel_level is not summed; it comes from the first period in
                            // list order that has it.
                            if (periods.Count == 0)
                                continue;
                            for (int l = 0; l < periods.Count; l++)
                            {
                                ReportParamInfo prt = periods[l].getParam("start_fuel_level");
                                if (prt == null)
                                    continue;

                                total_period.SetParam(tt, prt.value);
                                break;
                            }
                        }
                        //Конечный уровень топлива
                        if (tt.ToLower() == "stop_fuel_level")
                        {
                            if (periods.Count == 0)
                                continue;
                            // stop_fuel_level is taken from the last period that has it, scanning
                            // backwards.
                            for (int l = periods.Count - 1; l >= 0; l--)
                            {
                                ReportParamInfo prt = periods[l].getParam("stop_fuel_level");
                                if (prt == null)
                                    continue;

                                total_period.SetParam(tt, prt.value);
                                break;
                            }
                        }

                        //Начальное время
                        if (tt.ToLower() == "start_move_time")
                        {
                            if (periods.Count == 0)
                                continue;
                            // start_move_time and stop_move_time follow the same first and last
                            // rule, copying the stored text unchanged.
                            for (int l = 0; l < periods.Count; l++)
                            {
                                ReportParamInfo prt = periods[l].getParam("start_move_time");
                                if (prt == null)
                                    continue;

                                total_period.SetParam(tt, prt.value);
                                break;
                            }
                        }
                        //Конечное время
                        if (tt.ToLower() == "stop_move_time")
                        {
                            if (periods.Count == 0)
                                continue;
                            for (int l = periods.Count - 1; l >= 0; l--)
                            {
                                ReportParamInfo prt = periods[l].getParam("stop_move_time");
                                if (prt == null)
                                    continue;

                                total_period.SetParam(tt, prt.value);
                                break;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failure on one derived parameter is logged with its name, and the
                        // remaining parameters are still computed.
                        worker.AddError("constr report getTotalPeriod. param=" + prms[j].name.ToLower(), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in the first pass is logged, and the totals built so far are returned.
                worker.AddError("constr report getTotalPeriod", ex);
            }
            return total_period;
        }
        /// <summary>
        /// Set on the row produced by getTotalPeriod.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool isTotal = false;
        /// <summary>
        /// Excluded from binary serialization; its contents go out through prms as an array copy.
        /// </summary>
        [System.NonSerialized]
        public List<ReportParamInfo> list_params = new List<ReportParamInfo>();
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name = "";
    }

    /// <summary>
    /// A named value for one period. format steers display in getParamStringValue, and because it
    /// carries no data-member attribute it isn't part of the data contract.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class ReportParamInfo
    {
        public static string getParamStringValue(ReportParamInfo prm, string userLang, FMWork worker)
        {
            // A null parameter gives an empty string, and so does any failure not caught by an
            // inner handler.
            string value = "";
            if (prm == null) return value;
            try
            {
                // Names are matched case-sensitively here, unlike in getParam.
                switch (prm.name)
                {
                    case "duration":
                    case "run_time":
                    case "stop_time":
                    case "idle_time":
                    case "motohours":
                    case "add_equip_time":
                        // The value is seconds, truncated to whole seconds, and a non-numeric
                        // value throws into the outer handler, giving an empty result. Without a
                        // known format, TimeSpan's default text is used, so 90061 gives
                        // "1.01:01:01".
                        TimeSpan time_prm = new TimeSpan(0, 0, 0, (int)Convert.ToDouble(prm.value));
                        value = time_prm.ToString();
                        try
                        {
                            switch (prm.format)
                            {
                                // Hour formats fold days into hours: 90061 s gives "25:01:01",
                                // HH:mm gives "25:01", and HH passes TotalHours to doubleToStr
                                // with 1.
                                case "HH:mm:ss": value = String.Format("{0:00}:{1:00}:{2:00}", time_prm.Days * 24 + time_prm.Hours, time_prm.Minutes, time_prm.Seconds); break;
                                case "HH:mm": value = String.Format("{0:00}:{1:00}", time_prm.Days * 24 + time_prm.Hours, time_prm.Minutes); break;
                                case "HH": value = NORTALIN.Web.WebStatic.doubleToStr(time_prm.TotalHours, 1); break;
                            }
                        }
                        catch { }
                        break;
                    case "dist":
                    case "odo_dist":
                    case "start_can_dist":
                    case "stop_can_dist":
                    case "can_dist":
                    case "cnt":
                    case "max_speed":
                    case "avg_speed":
                    case "all_fuel":
                    case "run_fuel":
                    case "idle_fuel":
                    case "start_fuel_level":
                    case "stop_fuel_level":
                    case "normal_fuel":
                    case "avg_dist_run_fuel":
                    case "avg_time_run_fuel":
                    case "avg_idle_fuel":
                    case "avg_all_fuel":
                    case "avg_all_moto_fuel":
                    case "fuelings":
                    case "drains":
                    case "max_therm":
                    case "avg_therm":
                    case "min_therm":
                    case "add_equip_dist":
                    case "add_equip_fuel":
                        // format is read as a count of decimal places, so "12.3456" with format
                        // "2" goes through doubleToStr with 2. An empty format keeps the raw text,
                        // and a non-integer format is ignored.
                        value = prm.value;
                        try
                        {
                            if (prm.format != "")
                                value = WebStatic.doubleToStr(WebStatic.StrToDbl(prm.value), Convert.ToInt32(prm.format));
                        }
                        catch { }
                        break;
                    case "period_begin":
                    case "period_end":
                    case "start_move_time":
                    case "stop_move_time":
                        // Expects the "yyyy-MM-dd HH:mm:ss" text that ReportPeriodInfo writes,
                        // split by hand on space, '-' and ':'.
                        value = prm.value;
                        try
                        {
                            string[] dNt = prm.value.Trim().Split(new char[] { ' ' });
                            string[] Dt = dNt[0].Split(new char[] { '-' });
                            string[] Tm = dNt[1].Split(new char[] { ':' });
                            DateTime dt = new DateTime(Convert.ToInt32(Dt[0]), Convert.ToInt32(Dt[1]), Convert.ToInt32(Dt[2]), Convert.ToInt32(Tm[0]), Convert.ToInt32(Tm[1]), Convert.ToInt32(Tm[2]));
                            // userLang must be a culture name; an unknown one throws, and the raw
                            // value is kept.
                            System.Globalization.CultureInfo lng = new System.Globalization.CultureInfo(userLang);
                            if (prm.format != "")
                            {
                                // Dots in the format become the culture's date separator, so
                                // "dd.MM.yyyy" stays dotted in a culture using '.' and becomes
                                // "dd/MM/yyyy" in one using '/'.
                                string frm = prm.format.Replace(".", lng.DateTimeFormat.DateSeparator);
                                value = dt.ToString(frm);
                            }
                            else
                                value = worker.GetCultureDateTime(dt, userLang);
                        }
                        catch
                        {
                            // Any parsing or formatting failure falls back to the stored text.
                            value = prm.value;
                        }
                        break;
                    default:
                        // Other parameters, such as driver or period_name, are shown as stored.
                        value = prm.value;
                        break;
                }
            }
            catch
            {
                value = "";
            }
            return value;
        }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string value;
        public string format = "";
    }

    #region сonstructor reports
    /// <summary>
    /// One column of a constructor report: parameter name, horizontal position, width and display
    /// format.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContractAttribute]
    public class reportConstructorCell
    {
        /// <summary>
        /// Parses a row like
        /// "name:dist,left_pos:10,width:80,format:2;name:run_time,left_pos:0,width:60,format:HH:mm"
        /// into cells sorted by left_pos. The summed width goes to all_width, 140 in this example.
        /// </summary>
        public static List<reportConstructorCell> getCells(string row, out int all_width)
        {
            List<reportConstructorCell> ret = new List<reportConstructorCell>();
            all_width = 0;
            try
            {
                // The key prefixes are stripped and fields are then read by position, so the order
                // must be name, left_pos, width and an optional format. Prefix text appearing
                // inside a value is stripped too.
                string[] pairs = row.Replace("name:", "").Replace("left_pos:", "").Replace("width:", "").Replace("format:", "").Split(new string[] { ";" }, StringSplitOptions.None);
                for (int j = 0; j < pairs.Length; j++)
                {
                    string[] kvp = pairs[j].Split(new string[] { "," }, StringSplitOptions.None);
                    reportConstructorCell newCell = new reportConstructorCell();
                    // A missing or non-integer left_pos or width throws. The catch then returns
                    // the cells parsed so far in input order, unsorted, with all_width holding
                    // only their widths, and a trailing ";" ends parsing the same way.
                    newCell.name = kvp[0].Trim();
                    newCell.left_pos = Convert.ToInt32(kvp[1].Trim());
                    newCell.width = Convert.ToInt32(kvp[2].Trim());
                    if (kvp.Length > 3)
                        newCell.format = kvp[3].Trim();
                    // A literal "null" format means no format.
                    if (newCell.format == "null")
                        newCell.format = "";

                    ret.Add(newCell);
                    all_width += newCell.width;
                }
                // OrderBy is stable, so cells with equal left_pos keep their input order.
                ret = ret.OrderBy(x => x.left_pos).ToList();
            }
            catch { }
            return ret;
        }
        /// <summary>
        /// Joins the cells' ToString texts with ";" in list order, the shape getCells parses; an
        /// empty list gives "".
        /// </summary>
        public static string getStringFromCells(List<reportConstructorCell> cells)
        {
            string ret = "";
            for (int i = 0; i < cells.Count; i++)
            {
                if (ret == "") ret = cells[i].ToString();
                else ret += ";" + cells[i].ToString();
            }
            return ret;
        }
        public override string ToString()
        {
            // Writes the prefixed form that getCells strips, with a "null" format written as
            // empty, so a parsed cell round-trips.
            return String.Format("name:{0},left_pos:{1},width:{2},format:{3}", name, left_pos, width, format == "null" ? "" : format);
        }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name;
        [System.Runtime.Serialization.DataMemberAttribute]
        public int left_pos = 0;
        /// <summary>
        /// Applies to cells created in code; getCells overwrites it for every cell it adds.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public int width = 100;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string format = "";
    }

    /// <summary>
    /// Holds a report plugin's name and url. Unlike the other classes in this file, it is marked
    /// only for data-contract serialization and not as [Serializable].
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public class reportPlugin
    {
        public reportPlugin()
        {

        }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string name { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string url { get; set; }
    }
    #endregion сonstructor reports
}
