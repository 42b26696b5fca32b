/*
 * Builds the fixed list of eight translated groups that data sources are shown under, then fills
 * each group with the sources whose GroupsIds contains that group's id, sorted by name. A source
 * tagged with several ids appears in every matching group. A group with no matching source keeps
 * an empty list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Web;

namespace NORTALIN.ReportDesigner
{
    public class DataSourceGroup
    {
        public string id { get; set; }


        public string name { get; set; }


        /// <summary>
        /// Set to true only for the group with id 8. All other groups keep the default false.
        /// </summary>
        public bool canAddToChart { get; set; }  
        
        public List<DataSource> childs { get; set; } = new List<DataSource>();

        public static List<DataSourceGroup> GetAll(string language)
        {
            var allDs = DataSource.GetAll(language);
            var allGroups = new List<DataSourceGroup>()
            {
                new DataSourceGroup(){ id = "1", name = WebStatic.lang.translate("Objects", language) },
                new DataSourceGroup(){ id = "2", name = WebStatic.lang.translate("Moving", language) },
                new DataSourceGroup(){ id = "3", name = WebStatic.lang.translate("Fuel", language) },
                new DataSourceGroup(){ id = "4", name = WebStatic.lang.translate("Period", language) },
                new DataSourceGroup(){ id = "5", name = WebStatic.lang.translate("Agrosolution", language) },
                new DataSourceGroup(){ id = "6", name = WebStatic.lang.translate("FragmentationGroupOther", language) },
                new DataSourceGroup(){ id = "7", name = WebStatic.lang.translate("Sensors", language) },
                new DataSourceGroup(){ id = "8", name = WebStatic.lang.translate("charts", language), canAddToChart = true},
            };
            // DataSource.GetAll is called once above, and each group gets its own filtered,
            // name-sorted list from that one result.
            foreach (DataSourceGroup g in allGroups)
                g.childs = allDs.Where(x => x.GroupsIds.Contains(g.id)).OrderBy(x => x.name).ToList();
            return allGroups;
        }
    }
}
