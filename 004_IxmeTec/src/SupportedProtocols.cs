/*
 * Keeps a registry of protocol handlers (Tworker instances), at most one per Name. Handlers come
 * from DLLs in a "Protocols" folder beside the executing assembly, each exposing a type
 * "Protocols.Protocol" whose instance is cast to Tworker. Incoming bytes are offered to each
 * registered handler's checkProtocol in list order to learn which protocol and IMEI they carry.
 * getProtocol hands out fresh objects from getNew instead of the registered instance, and loads a
 * matching DLL on demand when the name is not yet registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace IxmeTec
{
    public class SupportedProtocols
    {
        private List<Tworker> Protocols = new List<Tworker>();

        /// <summary>
        /// The first handler registered under a Name wins; later ones with the same Name are
        /// ignored.
        /// </summary>
        internal void AddProtocol(Tworker TW)
        {
            Tworker tmp = null;
            foreach (Tworker IW in Protocols)
            {
                if (IW.Name == TW.Name) tmp = IW;
            }
            if (tmp == null) Protocols.Add(TW);
        }

        /// <summary>
        /// Returns a new instance from getNew for a registered name. Otherwise it scans the
        /// Protocols folder, registers the first DLL whose handler has that Name and returns a
        /// getNew copy of it. It returns null when nothing matches or the folder cannot be read.
        /// </summary>
        public Tworker getProtocol(string name)
        {
            Tworker tmp = null;
            foreach (Tworker IW in Protocols)
            {
                if (IW.Name == name)
                {
                    return IW.getNew();
                }
            }
            try
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string directoryPath = string.Format("{0}{1}Protocols", path, Path.DirectorySeparatorChar);
                DirectoryInfo dirInfo = new DirectoryInfo(directoryPath);
                foreach (FileInfo file in dirInfo.GetFiles())
                {
                    try
                    {
                        // Case-sensitive test, unlike the lower-cased test in InitializeProtocols,
                        // so "X.DLL" is skipped here.
                        if (!file.Name.Contains(".dll")) { continue; }
                        Assembly assembly = Assembly.LoadFrom(file.FullName);
                        // CreateInstance returns null when the assembly has no such type. A
                        // failing cast in the next step is caught by the per-file catch.
                        object _protos_instance = assembly.CreateInstance("Protocols.Protocol");
                        if (_protos_instance == null) { continue; }
                        Tworker w = (Tworker)_protos_instance;
                        if (w.Name == name)
                        {
                            AddProtocol(w);
                            return w.getNew();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return tmp;
        }

        /// <summary>
        /// The first handler in list order whose check succeeds is returned as the registered
        /// instance itself, shared across callers, not a getNew copy. When none succeeds, tw is a
        /// new base Tworker named "unknown".
        /// </summary>
        public string checkProtocol(byte[] data, int len, out Tworker tw)
        {
            string _IMEI = "";
            try
            {
                for (int i = 0; i < Protocols.Count; i++)
                {
                    // Each handler's IMEI is cleared before its check, and cleared again on the
                    // winner.
                    Protocols[i].IMEI = "";
                    try
                    {
                        if (Protocols[i].checkProtocol(data, len, out _IMEI))
                        {
                            tw = Protocols[i];
                            tw.IMEI = "";
                            return _IMEI;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            tw = new Tworker();
            return _IMEI;
        }

        /// <summary>
        /// Unlike checkProtocol, collects every handler that accepts the data, so the caller can
        /// see ambiguous matches. The list is empty when none match.
        /// </summary>
        public List<FindedProtos> checkProtocols(byte[] data, int len)
        {
            List<FindedProtos> FL = new List<FindedProtos>();
            try
            {
                string _IMEI = "";
                for (int i = 0; i < Protocols.Count; i++)
                {
                    Protocols[i].IMEI = "";
                    try
                    {
                        if (Protocols[i].checkProtocol(data, len, out _IMEI))
                        {
                            // An IMEI over 20 characters drops that match.
                            if (_IMEI.Length > 20) continue;
                            FindedProtos FGP = new FindedProtos();
                            FGP.Proto = Protocols[i].Name;
                            FGP.IMEI = _IMEI;
                            FL.Add(FGP);
                            Protocols[i].IMEI = "";
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return FL;
        }

        internal void clear()
        {
            Protocols.Clear();
        }

        internal int CountProto()
        {
            return Protocols.Count;
        }

        /// <summary>
        /// Joins the names with ", ". For handlers A and B it gives "A, B", and "" when none are
        /// registered.
        /// </summary>
        public string GetListProtoNames()
        {
            string s = "";
            foreach (Tworker IW in Protocols)
            {
                s += IW.Name + ", ";
            }
            if (s.Length > 0) s = s.Substring(0, s.Length - 2);
            return s;
        }

        /// <summary>
        /// Full scan of the Protocols folder. Per-file load errors are appended with no separator,
        /// followed by "N Protocols: names", such as "2 Protocols: A, B". Errors finding the folder
        /// are reported in the returned text, not thrown.
        /// </summary>
        public string InitializeProtocols()
        {
            string ret = "";
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Protocols");
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                // The file named IxmeTec.dll is deleted from the folder before the scan, so it is
                // never loaded as a handler.
                if (File.Exists(Path.Combine(path, "IxmeTec.dll"))) File.Delete(Path.Combine(path, "IxmeTec.dll"));
                foreach (FileInfo file in dirInfo.GetFiles())
                {
                    try
                    {
                        if (!file.Name.ToLower().Contains(".dll"))
                        {
                            continue;
                        }
                        Assembly assembly = Assembly.LoadFrom(file.FullName);
                        object _protos_instance = assembly.CreateInstance("Protocols.Protocol");
                        if (_protos_instance == null)
                        {
                            continue;
                        }
                        AddProtocol((Tworker)_protos_instance);
                    }
                    catch (Exception e)
                    {
                        ret += "ProtoLoad Error: " + file.Name;
                    }
                }
                ret += CountProto() + " Protocols: " + GetListProtoNames();
            }
            catch (Exception ex)
            {
                ret += "Error! " + ex.ToString();
            }
            return ret;
        }

        /// <summary>
        /// A null or empty name falls back to the full scan. Otherwise only that protocol is looked
        /// up, and the list stays unchanged if it is not found or is already registered.
        /// </summary>
        public string InitializeProtocols(string proto)
        {
            if (String.IsNullOrEmpty(proto)) return InitializeProtocols();
            string ret = "";
            try
            {
                Tworker _protos_instance = getProtocol(proto);
                if (_protos_instance != null) AddProtocol(_protos_instance);
                ret += CountProto() + " Protocols: " + GetListProtoNames();
            }
            catch (Exception ex)
            {
                ret += "Error! " + ex.ToString();
            }
            return ret;
        }
    }
}
