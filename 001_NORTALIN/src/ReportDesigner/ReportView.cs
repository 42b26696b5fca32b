/*
 * Holds the JSON-facing model of a built report: a root ReportView with a tree of table, row,
 * column, chart and map elements, where JsonIgnore keeps filters, row links and raw numbers out of
 * the output. FillData walks the tree top-down, and each column asks its DataSource for a
 * formatted value and a number, while charts collect one series per curve and matching object. A
 * row with a non-empty rowListForTotal fills its data columns from those rows' numbers instead, so
 * those rows must be filled first. GetPlainList flattens the tree for export, dropping tables and
 * keeping columns inside their rows.
 */
using NORTALIN.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// Построенный отчет конструктора: дерево элементов с данными
    /// </summary>
    public class ReportView
    {
        public string id { get; set; }
        public string orientation { get; set; }
        public string component { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Each element keeps its own period list; the report-level period for the frontend is the
        /// first entry here, or the default value when the list is empty.
        /// </summary>
        public List<Period> periods { get; set; } = new List<Period>();
        //период всего отчета
        public Period periodForFrontend { get { return periods.FirstOrDefault(); } }
        public List<AbstractElementView> children { get; set; } = new List<AbstractElementView>();
        //плоский список для вывода: строки собраны в таблицы, графики и карты между ними
        public List<AbstractElementView> exportList { get; set; } = new List<AbstractElementView>();
    }

    /// <summary>
    /// Base element, and also the concrete type the factory returns for any component other than
    /// table or row; for those FillData does nothing and GetPlainList adds only the element itself.
    /// </summary>
    public class AbstractElementView
    {
        public string component { get; set; }
        public string name { get; set; }
        [JsonIgnore]
        public FilterForData dataFilter { get; set; }
        public List<Period> periods { get; set; } = new List<Period>();

        /// <summary>
        /// Sort key taken from the first period's start; an element with no periods gets
        /// DateTime.MinValue, so it comes first in an ascending sort.
        /// </summary>
        [JsonIgnore]
        public DateTime periodDateForSort { get { return periods.Count > 0 ? periods[0].start : DateTime.MinValue; } }

        //добавить период, если такого еще нет
        public void AddPeriod(Period period)
        {
            // Periods count as equal by start and stop values, so adding two period objects with
            // the same bounds keeps only one entry.
            if (!periods.Any(x => x.start == period.start && x.stop == period.stop))
                periods.Add(period);
        }

        /// <summary>
        /// Вычислить значения элемента по данным объектов
        /// </summary>
        public virtual void FillData(List<ReportHelper> helpers)
        {
        }

        /// <summary>
        /// Добавить элемент (и вложенные) в плоский список
        /// </summary>
        public virtual List<AbstractElementView> GetPlainList(List<AbstractElementView> list)
        {
            // Leaves append themselves; the same list is returned so containers can thread one
            // list through all descendants.
            list.Add(this);
            return list;
        }

        public static AbstractElementView GetElementByComponent(string component)
        {
            // Only "table" and "row" get dedicated types; "column", "chart", a null string or any
            // other value falls to the default branch.
            switch (component)
            {
                case "table": return new TableView();
                case "row": return new RowView();
                default: return new AbstractElementView();
            }
        }
    }

    public class TableView : AbstractElementView
    {
        public List<AbstractElementView> children { get; set; } = new List<AbstractElementView>();

        public override void FillData(List<ReportHelper> helpers)
        {
            // Tables hold no values of their own; filling just delegates to each child in list
            // order.
            foreach (AbstractElementView el in children)
                el.FillData(helpers);
        }

        public override List<AbstractElementView> GetPlainList(List<AbstractElementView> list)
        {
            // The table itself is not added, so in the flat list its rows appear directly, one
            // after another.
            foreach (AbstractElementView el in children)
                list = el.GetPlainList(list);
            return list;
        }
    }

    public class RowView : AbstractElementView
    {
        public List<AbstractElementView> children { get; set; } = new List<AbstractElementView>();
        [JsonIgnore]
        public RowView previosElement { get; set; }
        public bool showMapOnClick { get; set; } = false;
        public MapSettings mapSettings { get; set; }
        //строки, по которым считается итоговая строка
        [JsonIgnore]
        public List<RowView> rowListForTotal { get; set; } = new List<RowView>();

        /// <summary>
        /// Fills columns left to right; in an ordinary row every child fills itself, while in a
        /// total row each data column is built from the column at the same index in each row of
        /// rowListForTotal.
        /// </summary>
        public override void FillData(List<ReportHelper> helpers)
        {
            for (int i = 0; i < children.Count; i++)
            {
                ColumnView column = children[i] as ColumnView;
                // Text columns (no DataSource), non-column children and rows with an empty total
                // list all take the normal path.
                if (rowListForTotal.Count == 0 || column == null || column.dataSourse == null)
                {
                    children[i].FillData(helpers);
                    continue;
                }
                //итог по колонке из уже посчитанных строк
                double total = 0;
                // CountTotal receives the running total, the next row's value and the number of
                // rows counted so far, so with three source rows count is passed as 1, 2, then 3.
                int count = 0;
                foreach (RowView row in rowListForTotal)
                {
                    // Columns are matched by position; a source row that is too short, or has a
                    // non-column at that index, is skipped and does not advance count.
                    ColumnView rowColumn = i < row.children.Count ? row.children[i] as ColumnView : null;
                    if (rowColumn != null)
                        total = column.dataSourse.CountTotal(total, rowColumn.doubleValue, ++count);
                }
                column.doubleValue = total;
                // Formatting uses the first helper's session, so at least one helper must be
                // passed; an empty type leaves the text blank while doubleValue still carries the
                // total.
                column.value = string.IsNullOrEmpty(column.dataSourse.type) ? "" : column.dataSourse.GetFormattedValue(total, helpers[0].sess);
            }
        }

        public override List<AbstractElementView> GetPlainList(List<AbstractElementView> list)
        {
            // The row comes first, then its nested non-column children such as charts or maps, so
            // these follow their row in the flat list while columns stay inside it.
            list.Add(this);
            foreach (AbstractElementView el in children)
                if (!(el is ColumnView))
                    list = el.GetPlainList(list);
            return list;
        }
    }

    public class ColumnView : AbstractElementView
    {
        public string color { get; set; }
        public string width { get; set; }
        public string fontSize { get; set; }
        public string fontWeigth { get; set; }
        public DataSource dataSourse { get; set; }
        [JsonIgnore]
        public RowView parentRow { get; set; }
        public string value { get; set; } = "";
        [JsonIgnore]
        public double doubleValue = 0;

        public override void FillData(List<ReportHelper> helpers)
        {
            if (dataSourse == null)     //текстовая колонка
                return;
            double val;
            // GetValueByPeriod returns the display string and passes the number out, and that
            // number is kept for later totals.
            value = dataSourse.GetValueByPeriod(helpers, periods, out val, dataFilter, this);
            doubleValue = val;
        }
    }

    public class ChartView : AbstractElementView
    {
        public bool allObjectsOnGraph { get; set; }
        public string xAxis { get; set; }
        public List<ChartCurveView> children { get; set; } = new List<ChartCurveView>();

        public override void FillData(List<ReportHelper> helpers)
        {
            foreach (ChartCurveView curve in children)
                foreach (ReportHelper helper in helpers)
                {
                    // If dataFilter.obj is set, only that object's helper is used; otherwise a
                    // non-empty objectsId keeps only the listed ids, and an empty one keeps every
                    // helper. dataFilter must be set for charts.
                    if (dataFilter.obj != null ? dataFilter.obj.oid != helper.obj.oid
                        : dataFilter.objectsId.Count > 0 && !dataFilter.objectsId.ContainsKey(helper.obj.oid))
                        continue;
                    string sensorName;
                    ApiParamValues vals = curve.chartDataSource.dataSource.GetValueForChartByPeriod(helper, periods, dataFilter, out sensorName);
                    vals.oid = helper.obj.oid;
                    // The series label is the object name, extended with ": " and the sensor name
                    // when the data source returns one.
                    vals.param = string.IsNullOrEmpty(sensorName) ? helper.obj.object_name : helper.obj.object_name + ": " + sensorName;
                    // Values accumulate, one entry per curve and matching object, and a second
                    // FillData call appends another full set.
                    curve.values.Add(vals);
                }
        }
    }

    public class ChartCurveView
    {
        public ChartDataSourceView chartDataSource { get; set; }
        public string color { get; set; }
        public bool showChartLegend { get; set; }
        //значения по каждому объекту
        public List<ApiParamValues> values { get; set; } = new List<ApiParamValues>();
    }

    public class ChartDataSourceView
    {
        public string format { get; set; }
        public string type { get; set; }
        public DataSource dataSource { get; set; }
    }

    /// <summary>
    /// A map has no values to compute, so it keeps the base no-op FillData.
    /// </summary>
    public class MapView : AbstractElementView
    {
        public MapSettings mapSettings { get; set; }
    }
}
