/*
 * Defines the report designer's element tree and turns it into a view tree for one run. A Report
 * root holds Table, Row, Column, Chart and Map elements, and every element walks its children to
 * collect data sources, fragmentations and trees. GenerateReport runs in a fixed order: it builds
 * one ReportHelper per selected object, then prepares fragmentation data through the whole tree,
 * then expands each element into views (Table and Row elements repeat once per fragment), then
 * fills the views with data. Finally it flattens the views and groups runs of consecutive rows
 * into tables for export.
 */
using NORTALIN.Base;
using NORTALIN.ReportDesigner;
using NORTALIN.ReportStructure;
using NORTALIN.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// Root of a designed report; its own methods mostly fan out to the children and merge their
    /// results.
    /// </summary>
    public class Report : AbstractElement
    {
        /// <summary>
        /// Top-level elements, expanded in this order into the report's views.
        /// </summary>
        public List<AbstractElement> children { get; set; } = new List<AbstractElement>();
        public string description { get; set; }
        public string orientation { get; set; }
        [JsonIgnore]
        public UInt64 CompanyId = 0; //какой компании принадлежит отчет

        /// <summary>
        /// Results are concatenated without removing duplicates, so a data source used by two
        /// columns appears twice.
        /// </summary>
        public override List<DataSource> GetAllUsedDataSources()
        {
            List<DataSource> list = new List<DataSource>();

            foreach (AbstractElement el in children)
            {
                list.AddRange(el.GetAllUsedDataSources());
            }
            return list;
        }

        /// <summary>
        /// Every helper is prepared with the same full list of used data sources. The helpers are
        /// sorted by object name, so the report order does not depend on the order in which
        /// ObjectsManager returns objects. SetWorkReports is called on the manager before its Objs
        /// are read.
        /// </summary>
        List<ReportHelper> GetHelpersList(FMWork worker, ReportSettings settings, fmSession sess)
        {
            ObjectsManager manager = new ObjectsManager(worker, settings.objUids, sess.Lang);
            manager.SetWorkReports();

            List<DataSource> dataSourceList = GetAllUsedDataSources();

            List<ReportHelper> helpersList = new List<ReportHelper>();

            foreach (FObject obj in manager.Objs)
            {
                ReportHelper helper = new ReportHelper(settings, obj, sess);
                helper.PrepareDataForReport(dataSourceList);
                helpersList.Add(helper);
            }
            return helpersList
                .OrderBy(x=>x.obj.object_name)
                .ToList(); 
        }


        /// <summary>
        /// The report log entry is opened before any work and closed in the finally block, so it is
        /// updated even when the report fails or returns early. An exception is logged rather than
        /// rethrown, and the caller gets whatever part of the view was filled before the failure.
        /// </summary>
        public ReportView GenerateReport(FMWork worker, ReportSettings settings, fmSession sess)
        {
            ReportView view = new ReportView();
            view.id = id;
            worker.AddDebug("requested report from designer", id
                , "objs: " + settings.objUids.Count + ", period: " + settings.from + " - " + settings.to + ", timeZone: " + sess.Time_zone);

            UInt64 ReportLogId = WebStatic.addReportLogInfo(worker, settings.from, settings.to, settings.objUids.Count, "reportdesigner", sess.Id_user);

            DateTime dt = DateTime.UtcNow;
            try
            {
                view.orientation = orientation;
                // Start and stop stay in UTC, while the displayed name shifts both by
                // sess.Time_zone hours and appends a GMT suffix; for example, 10:00 UTC with
                // Time_zone 3 is shown as 13:00.
                view.periods.Add(new Period()
                {
                start=settings.from,
                stop=settings.to,
                name = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(settings.from.AddHours(sess.Time_zone), sess.Lang) + " " +
                        WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(settings.to.AddHours(sess.Time_zone), sess.Lang) + ReportStructure.Structure.GetGMTStringForReport(sess.Time_zone)
                });

            view.component = component;
            view.name = name;
            // With no objects selected, the view keeps only its period, name and component; the
            // finally block still closes the log entry.
            if (settings.objUids.Count == 0)
            {
                return view;
            }

            // The timestamps t1 to t4 exist only for the closing debug message, which labels the
            // phases helpers, frags, outlist and filldata.
            DateTime dt1 = DateTime.UtcNow;

            List<ReportHelper> helpers = GetHelpersList(worker, settings, sess);

            TimeSpan t1 = DateTime.UtcNow - dt1;
            dt1 = DateTime.UtcNow;

            // Must run after the helpers exist and before the views are built, because building
            // Table and Row views reads the fragment data prepared here.
            PrepareDataForFragmentations(helpers);
            TimeSpan t2 = DateTime.UtcNow - dt1;
            dt1 = DateTime.UtcNow;

            // Each top-level element receives view.periodForFrontend as its only period.
            view.children = GetChildrenListOutputs(helpers, view.periodForFrontend);



            TimeSpan t3 = DateTime.UtcNow - dt1;
            dt1 = DateTime.UtcNow;

            // Data is filled only after the whole view tree exists, and every view receives all
            // helpers.
            foreach (AbstractElementView el in view.children)
                el.FillData(helpers);

            // GetPlainList is given the accumulator and returns it, so the list builds up across
            // all top-level views.
            List<AbstractElementView> plain = new List<AbstractElementView>();
            foreach (AbstractElementView el in view.children)
                plain = el.GetPlainList(plain);

            // Consecutive "row" views are collected into one TableView, and any other view closes
            // the open table first. For example, the sequence row, row, chart, row becomes
            // Table(row, row), chart, Table(row).
            List<AbstractElementView> outputList = new List<AbstractElementView>();
            TableView currenttable = new TableView();
            foreach (AbstractElementView el in plain)
            {
                if (el.component == "row")
                    currenttable.children.Add(el);
                else
                {
                    if (currenttable.children.Count > 0)
                    {
                        outputList.Add(currenttable);
                        currenttable = new TableView();
                    }
                    outputList.Add(el);
                }
            }
            // Flushes rows that are still open at the end of the list.
            if (currenttable.children.Count > 0)
                outputList.Add(currenttable);
            view.exportList = outputList;

            TimeSpan t4 = DateTime.UtcNow - dt1;
            dt1 = DateTime.UtcNow;


            worker.AddDebug("report from designer done", (DateTime.UtcNow - dt).ToString(), "helpers: " + t1.ToString()
                + ", frags: " + t2.ToString() + ", outlist: " + t3.ToString() + ", filldata: " + t4.ToString());
            }
            catch (Exception ex)
            {
                worker.AddError("GenerateReport in ReportDesigner", ex);
            }
            finally
            {
                WebStatic.updateReportLogInfo(worker, ReportLogId);
            }
            return view;
        }

        /// <summary>
        /// Each child prepares its own fragmentation data, in child order.
        /// </summary>
        public override void PrepareDataForFragmentations(List<ReportHelper> helpers)
        {
            foreach (AbstractElement el in children)
            {
                el.PrepareDataForFragmentations(helpers);
            }
        }

        /// <summary>
        /// "objects" is always first. Child trees are added only once, so children returning
        /// ["a","objects"] and ["a"] give ["objects","a"].
        /// </summary>
        public override List<string> GetTreesByFragmentation()
        {
            List<string> list = new List<string>() { "objects" };
            foreach (AbstractElement el in children)
            {
                List<string> elTrees = el.GetTreesByFragmentation();
                foreach (string t in elTrees)
                    if (!list.Contains(t))
                        list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// Picks the filters that apply to this report. In the first pass, a filter matches when
        /// its dataSourcesSysNames contain the sysName of a used data source. In the second pass, a
        /// filter matches when its fragmentationIds contain a used fragmentation id. The shared id
        /// set keeps a filter from being added twice across both passes, and the result is sorted
        /// by name.
        /// </summary>
        public List<Filter> GetFiltersForReport(string language)
        {
            List<Filter> list = new List<Filter>();
            List<Filter> allFilters = Filter.GetAll(language);
            List<DataSource> datasources = GetAllUsedDataSources();
            HashSet<string> hash = new HashSet<string>();
            foreach (DataSource ds in datasources)
            {
                IEnumerable<Filter> localList = allFilters.Where(x => x.dataSourcesSysNames.Contains(ds.sysName));
                foreach (Filter f in localList)
                {
                    if (!hash.Contains(f.id))
                    {
                        list.Add(f);
                        hash.Add(f.id);
                    }
                }
            }

            List<Fragmentation> fr = GetAllFragmentationsForReport(language);
            foreach (Fragmentation f in fr)
            {
                IEnumerable<Filter> localList = allFilters.Where(x => x.fragmentationIds.Contains(f.id));
                foreach (Filter ff in localList)
                {
                    if (!hash.Contains(ff.id))
                    {
                        list.Add(ff);
                        hash.Add(ff.id);
                    }
                }
            }


            list=list.OrderBy(x => x.name).ToList();
            return list;
        }

        /// <summary>
        /// Removes duplicates by id and keeps the first occurrence, so a fragmentation shared by
        /// several tables or rows is listed once.
        /// </summary>
        public override List<Fragmentation> GetAllFragmentationsForReport(string language)
        {
            List<Fragmentation> returnList = new List<Fragmentation>();
            HashSet<string> hash = new HashSet<string>();
            foreach (AbstractElement element in children)
            {
                List<Fragmentation> list = element.GetAllFragmentationsForReport(language);
                foreach (Fragmentation f in list)
                    if (!hash.Contains(f.id))
                    {
                        returnList.Add(f);
                        hash.Add(f.id);
                    }
            }
            return returnList;
        }

        /// <summary>
        /// All top-level children receive the same new, empty FilterForData instance and a
        /// single-period list.
        /// </summary>
        List<AbstractElementView> GetChildrenListOutputs(List<ReportHelper> helpers, Period reportPeriod)
        {
            List<AbstractElementView> returnList = new List<AbstractElementView>();
            FilterForData parentFilter = new FilterForData();
            foreach (AbstractElement el in children)
                returnList.AddRange(el.GetOutputList(helpers, new List<Period>() { reportPeriod }, parentFilter));

            return returnList;


        }
    }

    /// <summary>
    /// Repeats its child elements once for each item of its fragmentation, such as once per object.
    /// </summary>
    public class Table : AbstractElement
    {
        public List<AbstractElement> children { get; set; } = new List<AbstractElement>();
        public string fragmentation { get; set; } //ссылка на фрагментацию, по которой этот элемент будет повторяться, напр. по объектам

        public override List<DataSource> GetAllUsedDataSources()
        {
            List<DataSource> list = new List<DataSource>();

            foreach (AbstractElement el in children)
            {
                list.AddRange(el.GetAllUsedDataSources());
            }
            
            return list;
        }
        /// <summary>
        /// Prepares its own fragmentation before its children, so fragment data exists for outer
        /// levels first.
        /// </summary>
        public override void PrepareDataForFragmentations(List<ReportHelper> helpers)
        {


            Fragmentation.PrepareData(fragmentation, helpers);

            foreach (AbstractElement el in children)
            {
                el.PrepareDataForFragmentations(helpers);
            }
        }

        /// <summary>
        /// Duplicates are kept here; Report.GetTreesByFragmentation removes them at the top.
        /// </summary>
        public override List<string> GetTreesByFragmentation()
        {
            List<string> list = new List<string>();
            string need = Fragmentation.GetNeedTree(fragmentation);
            if (!String.IsNullOrEmpty(need))
                list.Add(need);

            foreach (AbstractElement el in children)
            {
                List<string> ans = el.GetTreesByFragmentation();
                if (ans.Count > 0)
                    list.AddRange(ans);
            }
            return list;
        }

        /// <summary>
        /// Duplicates are kept here; Report.GetAllFragmentationsForReport removes them by id.
        /// </summary>
        public override List<Fragmentation> GetAllFragmentationsForReport(string language)
        {
            List<Fragmentation> list = new List<Fragmentation>();
            if (!String.IsNullOrEmpty(fragmentation))
            {
                Fragmentation frag = Fragmentation.GetById(fragmentation, language);
                if (frag != null)
                    list.Add(frag);
            }
            foreach(AbstractElement el in children)
            {
                List<Fragmentation> ans = el.GetAllFragmentationsForReport(language);
                if (ans.Count > 0)
                    list.AddRange(ans);
            }
            return list;
        }

        /// <summary>
        /// Each view returned for the fragmentation is cast to TableView by the foreach. Its
        /// children are built with that view's own periods and data filter, so nested content is
        /// limited to that fragment.
        /// </summary>
        public override List<AbstractElementView> GetOutputList(List<ReportHelper> helpers, List<Period> reportPeriod, FilterForData parentFilter)
        {
            List<AbstractElementView> returnList = Fragmentation.GetListElementsById(fragmentation, component, helpers, reportPeriod, parentFilter);
            foreach (TableView view in returnList)
                foreach (AbstractElement el in children)
                    view.children.AddRange(el.GetOutputList(helpers, view.periods, view.dataFilter));


            // With no fragments, a single placeholder table is returned. It holds one row with a
            // light-coral "NoData" column of width 90.
            if (returnList.Count == 0)
            {
                // The placeholder gets its own clone of the parent filter, not the shared
                // instance.
                FilterForData localFilter = parentFilter.Clone(true);

                AbstractElementView ret = AbstractElementView.GetElementByComponent(this.component);
                ret.component = this.component;
                ret.dataFilter = localFilter;
                ret.periods = reportPeriod;
                ((TableView)ret).children.Add(new RowView()
                {
                    component = "row",
                    dataFilter = null,
                    mapSettings = null,
                    periods = reportPeriod,
                    children = new List<AbstractElementView> { 
                        new ColumnView()
                        {
                            component = "column",
                            dataFilter = null,
                            dataSourse = null,
                            name = WebStatic.lang.translate("NoData", helpers[0].sess.Lang),
                            color = CSSStyle.colorToHex(Color.LightCoral),
                            width = "90"
                        } 
                    }

                });
                returnList.Add(ret);
                return returnList;
            }
            else
                return returnList;
        }
    }
    /// <summary>
    /// Emits one row per fragmentation item. It can optionally add a total row, and it links the
    /// rows to their columns and to each other.
    /// </summary>
    public class Row : AbstractElement
    {

        public List<AbstractElement> children { get; set; } = new List<AbstractElement>();
        public string fragmentation { get; set; }
        public bool showMapOnClick { get; set; } = false;
        public MapSettings mapSettings { get; set; }
        public bool countTotal { get; set; } = false;


        /// <summary>
        /// A "singlerow" type, in any letter case, forces fragmentation "1". The empty catch also
        /// swallows the NullReferenceException thrown when type is null. Every method that reads
        /// fragmentation calls this first, because any of them may run before the others.
        /// </summary>
        void CorrectFragmentation()
        {
            try
            {
                if (type.ToLower() == "singlerow")
                    fragmentation = "1";
            }
            catch { }
        }

        public override List<DataSource> GetAllUsedDataSources()
        {
            List<DataSource> list = new List<DataSource>();

            foreach (AbstractElement el in children)
            {
                list.AddRange(el.GetAllUsedDataSources());
            }
            return list;
        }
        public override void PrepareDataForFragmentations(List<ReportHelper> helpers)
        {
            CorrectFragmentation();

            Fragmentation.PrepareData(fragmentation, helpers);

            foreach (AbstractElement el in children)
            {
                el.PrepareDataForFragmentations(helpers);
            }
        }

        public override List<string> GetTreesByFragmentation()
        {
            List<string> list = new List<string>();
            CorrectFragmentation();
            string need = Fragmentation.GetNeedTree(fragmentation);
            if (!String.IsNullOrEmpty(need))
                list.Add(need);

            foreach (AbstractElement el in children)
            {
                List<string> ans = el.GetTreesByFragmentation();
                if (ans.Count > 0)
                    list.AddRange(ans);
            }
            return list;
        }

        public override List<Fragmentation> GetAllFragmentationsForReport(string language)
        {
            List<Fragmentation> list = new List<Fragmentation>();
            CorrectFragmentation();
            if (!String.IsNullOrEmpty(fragmentation))
            {
                Fragmentation frag = Fragmentation.GetById(fragmentation, language);
                if (frag != null)
                    list.Add(frag);
            }
            foreach (AbstractElement el in children)
            {
                List<Fragmentation> ans = el.GetAllFragmentationsForReport(language);
                if (ans.Count > 0)
                    list.AddRange(ans);
            }
            return list;
        }

        /// <summary>
        /// Builds the row views for each fragment, or a placeholder row when there are none.
        /// </summary>
        public override List<AbstractElementView> GetOutputList(List<ReportHelper> helpers, List<Period> reportPeriod, FilterForData parentFilter)
        {
            CorrectFragmentation();
            List<AbstractElementView> returnList = Fragmentation.GetListElementsById(fragmentation, component, helpers, reportPeriod, parentFilter);

            // The placeholder is a single row holding one "NoData" column; it reads the language
            // from helpers[0], so helpers must not be empty.
            if (returnList.Count == 0)
            {
                FilterForData localFilter = parentFilter.Clone(true);

                AbstractElementView ret = AbstractElementView.GetElementByComponent(this.component);
                ret.component = this.component;
                ret.dataFilter = localFilter;
                ret.periods = reportPeriod;
                ((RowView)ret).children.Add(new ColumnView()
                {
                    component = "column",
                    dataFilter = null,
                    dataSourse = null,
                    name = WebStatic.lang.translate("NoData", helpers[0].sess.Lang),
                    color = CSSStyle.colorToHex(Color.LightCoral),
                    width = "90"
                });
                returnList.Add(ret);
                return returnList;
            }
            else
            {

                // Each row is linked to the row before it through previosElement, and the first
                // row gets null. Columns get a parentRow back-reference to the row that holds
                // them.
                RowView prev = null;
                foreach (RowView view in returnList)
                {
                    foreach (AbstractElement el in children)
                        view.children.AddRange(el.GetOutputList(helpers, view.periods, view.dataFilter));
                    view.previosElement = prev;
                    view.showMapOnClick = showMapOnClick;
                    view.mapSettings = mapSettings;
                    foreach (AbstractElementView el in view.children)
                        if (el is ColumnView)
                            ((ColumnView)el).parentRow=view;

                    prev = view;
                }

                // A total row is added only when the fragmentation is a real one (not empty and
                // not the single-row "1"), countTotal is set, and there are at least two rows. For
                // example, three fragment rows give a fourth total row, while one row gives none.
                if (!String.IsNullOrEmpty(fragmentation) && fragmentation != "1" && countTotal)
                {
                    if (returnList.Count > 1)
                    {
                        RowView total = new RowView();
                        foreach (AbstractElement el in children)
                            total.children.AddRange(el.GetOutputList(helpers, reportPeriod, parentFilter));
                        // rowListForTotal is filled before the total is appended, so it holds only
                        // the fragment rows.
                        foreach (RowView el in returnList)
                            total.rowListForTotal.Add(el);
                        total.dataFilter = parentFilter;
                        total.periods = reportPeriod;
                        total.component = "row";
                        returnList.Add(total);
                    }
                }
                return returnList;
            }
        }

    }

    /// <summary>
    /// Leaf cell that either shows a data source's value or only text.
    /// </summary>
    public class Column : AbstractElement
    {
        public string color { get; set; }
        public string width { get; set; }
        public DataSource dataSource { get; set; }
        public string fontSize { get; set; }
        public string fontWeigth { get; set; }

        /// <summary>
        /// For "textColumn" the element's own dataSource is cleared, not just left out of the
        /// result. Because GenerateReport collects data sources before it builds views, text
        /// columns have no data source by the time outputs are built. RefillSysName runs before the
        /// source is returned, so filter matching by sysName sees a current value.
        /// </summary>
        public override List<DataSource> GetAllUsedDataSources()
        {
            List<DataSource> list = new List<DataSource>();
            if (dataSource != null && type == "textColumn")
                dataSource = null;


            if (dataSource != null)
            {
                dataSource.RefillSysName();
                list.Add(dataSource);

            }
            return list;
        }

        /// <summary>
        /// Each column view gets its own clone of the parent filter. Text columns lose their data
        /// source here as well.
        /// </summary>
        public override List<AbstractElementView> GetOutputList(List<ReportHelper> helpers, List<Period> reportPeriod, FilterForData parentFilter)
        {
            ColumnView ret = new ColumnView
            {
                color = color,
                component = this.component,
                width = this.width,
                name = name,
                dataFilter = parentFilter.Clone(true),
                dataSourse = dataSource,
                fontSize = fontSize,
                fontWeigth = fontWeigth,
                periods = reportPeriod
            };


            if (type == "textColumn")
                ret.dataSourse = null;
            return new List<AbstractElementView>() {ret };
        }
    }

  
    /// <summary>
    /// Draws each child column's data source as one curve on a single chart view.
    /// </summary>
    public class Chart : AbstractElement
    {
        public List<Column> children { get; set; } = new List<Column>();
        public bool allObjectsOnGraph=false; //показывать на одном графике или нет
        public string trackType { get; set; } //тип трека - многообъектный или нет

        public string xAxis { get; set; } 

        /// <summary>
        /// Reuses Column.GetAllUsedDataSources, so text columns are dropped and sysNames are
        /// refreshed here too.
        /// </summary>
        public override List<DataSource> GetAllUsedDataSources()
        {
            List<DataSource> dataSources = new List<DataSource>();
            foreach(Column c in children)
            {
                dataSources.AddRange(c.GetAllUsedDataSources());
            }
            return dataSources;
        }

        /// <summary>
        /// One chart view is returned per call. It copies allObjectsOnGraph, xAxis and name, and
        /// clones the parent filter.
        /// </summary>
        public override List<AbstractElementView> GetOutputList(List<ReportHelper> helpers, List<Period> reportPeriod, FilterForData parentFilter)
        {
            ChartView ch = new ChartView()
            {
                allObjectsOnGraph = allObjectsOnGraph,
                component = component,
                xAxis = xAxis,
                dataFilter = parentFilter.Clone(true),
                periods = reportPeriod,
                name = name
            };

            foreach(Column el in children)
            {
                // Columns without a data source, including text columns cleared earlier, produce
                // no curve.
                if (el.dataSource == null)
                    continue;

                // Format, type and legend visibility are taken from the column's data source, and
                // the curve colour comes from the column.
                ChartCurveView curve = new ChartCurveView()
                {
                    chartDataSource = new ChartDataSourceView()
                    {
                        format = el.dataSource.format,
                        type = el.dataSource.type,
                        dataSource = el.dataSource
                    },
                    color = el.color,
                    showChartLegend = el.dataSource.showChartLegend
                };
                ch.children.Add(curve);
            }
            
            return new List<AbstractElementView>() { ch };
          
        }
    }

    /// <summary>
    /// Produces one map view that carries the designer's map settings and a clone of the parent
    /// filter.
    /// </summary>
    public class Map : AbstractElement
    {
        public MapSettings mapSettings { get; set; }

        public override List<AbstractElementView> GetOutputList(List<ReportHelper> helpers, List<Period> reportPeriod, FilterForData parentFilter)
        {
            MapView view = new MapView
            {
                mapSettings = this.mapSettings,
                component = component,
                dataFilter = parentFilter.Clone(true),
                periods = reportPeriod
            };
            return new List<AbstractElementView>() { view };
        }
    }

    /// <summary>
    /// Map options used by Map elements and attached to rows as their mapSettings.
    /// </summary>
    public class MapSettings
    {
        public string trackType { get; set; }
        public bool showGeozones { get; set; }
        public bool showStops { get; set; }
        public bool showFuelings { get; set; }
        

    }
}
