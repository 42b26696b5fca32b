/*
 * Keeps one pending record of field names and values per oid/sid pair and hands these records out
 * in batches. Enqueue adds a record or overwrites the existing one for that pair and clears its
 * used flag. Dequeue returns up to a given number of records whose flag is clear and sets the flag
 * on each. count() reports how many records have a clear flag. Nothing in this class removes
 * entries, so a record that has been handed out stays stored and can be reset by a later Enqueue.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections;

namespace NORTALIN
{
    [Serializable]
    public class fmFoiTemp
    {
        public ulong oid = 0;
        public ulong sid = 0;
        public List<string> Fields
        {
            get { return fields; }
            set { fields = value; }
        }
        public List<string> Values
        {
            get { return values; }
            set { values = value; }
        }
        /// <summary>
        /// Dequeue sets this flag once the record has been handed out, and Enqueue clears it so the
        /// record is offered again.
        /// </summary>
        public bool used = false;
        List<string> fields = new List<string>();
        List<string> values = new List<string>();
        public fmFoiTemp() { }

        /// <summary>
        /// The given lists' elements are copied into this instance's own lists, so later changes to
        /// the caller's lists do not reach the record.
        /// </summary>
        public fmFoiTemp(ulong _oid, ulong _sid, List<string> _fields, List<string> _values)
        {
            oid = _oid;
            sid = _sid;
            Fields.AddRange(_fields);
            Values.AddRange(_values);

        }
    }

    public class FOIqueue
    {


        /// <summary>
        /// Repeated calls for the same pair collapse into one pending record holding the latest
        /// lists, rather than queuing the pair twice.
        /// </summary>
        public void Enqueue(ulong oid, ulong sid, List<string> _fields, List<string> _values)
        {
            lock (listFOI)
            {
                try
                {
                    // The Hashtable indexer yields null for a missing key, which selects the
                    // branch that creates a new record.
                    object g = listFOI[getKeyFOI(oid, sid)];
                    if (g == null)
                    {
                        fmFoiTemp t = new fmFoiTemp(oid, sid, _fields, _values);
                        listFOI[getKeyFOI(oid, sid)] = t;
                    }
                    else
                    {
                        fmFoiTemp t = (fmFoiTemp)g;
                        t.Fields = new List<string>(_fields);
                        t.Values = new List<string>(_values);
                        lock (t)
                        {
                            t.used = false;
                        }
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// The returned records are the stored objects themselves, not copies. Their order follows
        /// Hashtable enumeration, not insertion order. For example, with five unflagged records and
        /// maxRecords 3, three are returned and count() then gives 2.
        /// </summary>
        public List<fmFoiTemp> Dequeue(int maxRecords)
        {
            try
            {
                List<fmFoiTemp> l = new List<fmFoiTemp>();
                lock (listFOI)
                {
                    try
                    {
                        foreach (DictionaryEntry f in listFOI)
                        {
                            fmFoiTemp t = (fmFoiTemp)f.Value;
                            if (t.used == true)
                                continue;
                            l.Add(t);
                            lock (t)
                            {
                                t.used = true;
                            }
                            if (l.Count >= maxRecords)
                                return l;

                        }
                    }
                    catch
                    { }
                }
                return l;
            }
            catch
            {
                return null;
            }
        }
        public int count()
        {
            int count = 0;
            try
            {
                lock (listFOI)
                {
                    try
                    {
                        foreach (DictionaryEntry f in listFOI)
                        {
                            fmFoiTemp t = (fmFoiTemp)f.Value;
                            if (t.used == true)
                                continue;
                            count++;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return count;
        }

        public int Count
        {
            get { return 1; }
        }

        /// <summary>
        /// For oid 12 and sid 7 the key is "12_7".
        /// </summary>
        object getKeyFOI(ulong oid, ulong sid)
        {
            return oid.ToString() + "_" + sid.ToString();
        }

        private Hashtable listFOI = new Hashtable();

    }
}
