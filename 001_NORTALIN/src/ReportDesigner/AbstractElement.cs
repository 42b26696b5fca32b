using System.Collections.Generic;
using Newtonsoft.Json;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// Not abstract: every virtual member defaults to doing nothing or returning a new empty list,
    /// so each element type overrides only what applies to it.
    /// </summary>
    public class AbstractElement
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string component { get; set; }

        /// <summary>
        /// Элементы в версии 2 отчета могут быть вложены друг в друга - переменные и фрагментации вложены в фрагментации и отчеты
        /// </summary>
        public List<string> containerFor { get; set; } = new List<string>();

        public virtual List<DataSource> GetAllUsedDataSources()
        {
            return new List<DataSource>();
        }

        /// <summary>
        /// Для фрагментаций: получить все данные, которые будут использоваться для построения таблиц.
        /// Например, при фрагментации TimeInSeconds нужно определить все seconds
        /// </summary>
        public virtual void PrepareDataForFragmentations(List<ReportHelper> helpers)
        {

        }

        /// <summary>
        /// Если это фрагментация - на какие деревья он разбивает отчет
        /// </summary>
        public virtual List<string> GetTreesByFragmentation()
        {
            return new List<string>();
        }

        /// <summary>
        /// Вернет вычисленные данные для отчета или null, если данные вычислять не нужно (графики, например)
        /// Метод вернет список в виде плоской матрицы
        /// </summary>
        public virtual List<AbstractElementView> GetOutputList(List<ReportHelper> helpers, List<Period> reportPeriod, FilterForData parentFilter)
        {
            // The base returns an empty list, not null.
            return new List<AbstractElementView>();
        }


        /// <summary>
        /// Not read from or written to JSON, so after deserialization this holds a fresh Period
        /// until code assigns one.
        /// </summary>
        [JsonIgnore]
        public Period period { get; set; } = new Period();

        public virtual List<Fragmentation> GetAllFragmentationsForReport(string language)
        {
            return new List<Fragmentation>();
        }
    }
}
