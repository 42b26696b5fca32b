using System;

namespace NORTALIN.ReportStructure
{
    [Serializable]
    [System.Runtime.Serialization.DataContract()]
    public class itemClass
    {
        /// <summary>
        /// Tag naming the set payload: "table" or "graph" from the typed constructors, or empty
        /// after the parameterless one.
        /// </summary>
        [System.Runtime.Serialization.DataMember()]
        public string type = "";

        [System.Runtime.Serialization.DataMember()]
        public Table table = null;

        [System.Runtime.Serialization.DataMember()]
        public Graph graph = null;

        public itemClass()
        {

        }

        /// <summary>
        /// Sets only the table payload, so graph stays null; the graph constructor mirrors this.
        /// </summary>
        public itemClass(Table tbl)
        {
            type = "table";
            table = tbl;
        }

        public itemClass(Graph grph)
        {
            type = "graph";
            graph = grph;
        }

    }
}
