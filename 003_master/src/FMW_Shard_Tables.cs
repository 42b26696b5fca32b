/*
 * Maps table names to the name of the rule that placed each one on a shard. getCountFD counts the
 * entries placed by the FD rule, and shardByRule compares that count with an FD rule's limit.
 */
using System;
using System.Linq;
using System.Collections;

namespace NORTALIN
{
    class FMW_Shard_Tables
    {
        private Hashtable tables = new Hashtable();

        internal void Add(string table, string rule)
        {
            // Indexer assignment overwrites an existing entry, where Hashtable.Add would throw on
            // a duplicate name.
            tables[table] = rule;
        }
        internal void Clear()
        {
            tables.Clear();
        }
        internal bool Contains(string table)
        {
            return tables.Contains(table);
        }
        internal int getCountFD()
        {
            int result = 0;
            string FDType = FMW_ShardRule.FD.ToString();
            foreach (DictionaryEntry de in tables)
            {
                if (de.Value.ToString() == FDType) result++;
            }
            return result;
        }
        internal int getCount()
        {
            return tables.Count;
        }
    }
}
