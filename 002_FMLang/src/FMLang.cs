/*
 * Loads string tables from .resx files into per-culture dictionaries and serves lookups, key
 * checks and reports of untranslated keys. The constructor fills dictGlobal first: it reads every
 * main file for the prefix, then applies files carrying the overload postfix on top of the
 * matching culture. translate and ContainsKey read that table for the culture chosen by setCulture
 * or passed in, and translate falls back to en-us for missing keys. getDifferenceKeys compares all
 * cultures pairwise, and CreateFileNoTranslate turns one culture's gaps into a key=value text
 * file. Failures are reported to the optional worker and turned into fallback return values rather
 * than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Windows.Forms;

namespace NORTALIN
{
    public sealed class FMLang
    {
        #region Variables

        /// <summary>
        /// Optional error sink; every report goes through it and is skipped when it is null.
        /// </summary>
        private FMWork worker;
    
        public string CurrentCulture
        {
            get { return currentCulture; }
        }
        /// <summary>
        /// Lowercased culture used by the single-argument translate and ContainsKey; it starts as
        /// en-us whether or not that culture was loaded, and setCulture changes it only to a loaded
        /// culture.
        /// </summary>
        private string currentCulture = "en-us";
        private string path = string.Empty;
        private string prefixFileName = string.Empty;
       
        /// <summary>
        /// Shared by translate and fmContainsKey so a missing culture is reported once; any lookup
        /// that finds its culture clears it, so the next missing culture is reported again.
        /// </summary>
        private bool culture_err = false;
        /// <summary>
        /// Any file whose full path contains this text is treated as an override file rather than a
        /// main one.
        /// </summary>
        private string postfixOverload = "_overload";

        /// <summary>
        /// [culture name lower][key][value]
        /// </summary>
        Dictionary<string, Dictionary<string, string>> dictGlobal = new Dictionary<string, Dictionary<string, string>>();

        #endregion

        #region Construct

        public FMLang(FMWork _worker, string _path, string _prefixFileName)
        {
            try
            {
                worker = _worker;
                path = _path;
                prefixFileName = _prefixFileName;

                string[] files = Directory.GetFiles(path, prefixFileName + "*.resx");
                List<string> listMain = new List<string>();
                List<string> listOverload = new List<string>();

                //разделение файлов на общие и для перезаписи
                for (int i = 0; i < files.Length; i++)
                {
                    // Contains checks the whole path string, so the postfix may appear anywhere in
                    // it, not only in the file name.
                    if (files[i].Contains(postfixOverload))
                        listOverload.Add(files[i]);
                    else
                        listMain.Add(files[i]);
                }

                for (int i = 0; i < listMain.Count; i++)
                {
                    // The culture name is what lies between the prefix and .resx, with dots
                    // removed: with prefix Lang, Lang.en-US.resx gives .en-US.resx, then .en-US,
                    // then en-us; Lang.resx gives an empty name, which maps to ru-ru.
                    string cultureName = listMain[i].Remove(0, listMain[i].IndexOf(prefixFileName) + prefixFileName.Length);
                    cultureName = cultureName.Remove(cultureName.IndexOf(".resx"));
                    cultureName = cultureName.Replace(".", "").ToLower();
                    if (string.IsNullOrEmpty(cultureName))
                        cultureName = "ru-ru";

                    ResXResourceReader reader = new ResXResourceReader(listMain[i]);
                    Dictionary<string, string> dictLocal = new Dictionary<string, string>();
                    foreach (DictionaryEntry entry in reader)
                        dictLocal.Add(entry.Key.ToString(), entry.Value.ToString());

                    // Add throws if a second file maps to the same culture name; the catch then
                    // ends loading, so later files are not read.
                    dictGlobal.Add(cultureName, dictLocal);
                }


                // Overrides run after all main files so their values replace or extend an already
                // loaded table; an override for a culture with no main file is ignored.
                for (int i = 0; i < listOverload.Count; i++)
                {
                    // The postfix length is skipped as well, so Lang_overload.en-US.resx also
                    // yields en-us.
                    string cultureName = listOverload[i].Remove(0, listOverload[i].IndexOf(prefixFileName) + prefixFileName.Length + postfixOverload.Length);
                    cultureName = cultureName.Remove(cultureName.IndexOf(".resx"));
                    cultureName = cultureName.Replace(".", "").ToLower();
                    if (string.IsNullOrEmpty(cultureName))
                        cultureName = "ru-ru";

                    if (dictGlobal.ContainsKey(cultureName))
                    {
                        ResXResourceReader reader = new ResXResourceReader(listOverload[i]);
                        Dictionary<string, string> dictLocal = dictGlobal[cultureName];

                        foreach (DictionaryEntry entry in reader)
                            dictLocal[entry.Key.ToString()] = entry.Value.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                // An exception leaves dictGlobal holding only what was loaded before it.
                if (worker != null)
                    worker.AddError("FMLang constructor FMLang()", e);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Разница в ключах между словарями
        /// </summary>
        public Dictionary<string, List<string>> getDifferenceKeys()
        {
            try
            {
                Dictionary<string, List<string>> dictDiff = new Dictionary<string, List<string>>();

                foreach (KeyValuePair<string, Dictionary<string, string>> culture1 in dictGlobal)
                {
                    foreach (KeyValuePair<string, Dictionary<string, string>> culture2 in dictGlobal)
                    {
                        // The inner loop stops on reaching culture1, so each unordered pair of
                        // cultures is visited once, with culture2 always enumerated earlier.
                        if (culture1.Key == culture2.Key)
                            break;

                        // Both directions are recorded: with en-us {a,b} and ru-ru {a,c}, ru-ru
                        // gets [b] and en-us gets [c]. With two or more cultures each one ends up
                        // with an entry, possibly empty; a single culture yields an empty result.
                        dictAdd(dictDiff, culture1.Key, getDifferenceKeys(culture1, culture2));
                        dictAdd(dictDiff, culture2.Key, getDifferenceKeys(culture2, culture1));
                        
                    }
                }

                return dictDiff;
            }
            catch (Exception e)
            {
                if (worker != null)
                    worker.AddError("FMLang getDifferenceKeys()", e);
                return null;
            }
        }

        /// <summary>
        /// Разница в ключах между двумя словарями
        /// </summary>
        private List<string> getDifferenceKeys(KeyValuePair<string, Dictionary<string, string>> dict1, KeyValuePair<string, Dictionary<string, string>> dict2)
        {
            try
            {
                List<string> listDiff = new List<string>();
                // Collects keys present in dict2 but absent from dict1, in dict2's enumeration
                // order.
                foreach (KeyValuePair<string, string> kvp in dict2.Value)
                    if (!dict1.Value.ContainsKey(kvp.Key))
                        listDiff.Add(kvp.Key);

                return listDiff;
            }
            catch (Exception e)
            {
                if (worker != null)
                    worker.AddError("FMLang getDifferenceKeys(dict1, dict2)", e);
                return null;
            }
        }

        /// <summary>
        /// Merges local into the list stored under key, skipping duplicates; a new key stores the
        /// given list itself, so later merges extend that same list.
        /// </summary>
        private void dictAdd(Dictionary<string, List<string>> global, string key, List<string> local)
        {
            try
            {
                if (global.ContainsKey(key))
                {
                    if (local != null && global[key] != null)
                        foreach (string item in local)
                            if (!global[key].Contains(item))
                                global[key].Add(item);
                }
                else
                    global[key] = local;
            }
            catch (Exception e)
            {
                if (worker != null)
                    worker.AddError("FMLang dictAdd()", e);
            }
        }

        public void setCulture(string culture)
        {
            // An unknown culture is ignored without a report, keeping the previous current
            // culture.
            if (dictGlobal.ContainsKey(culture.ToLower()))
                currentCulture = culture.ToLower();

        }


        public string translate(string key)
        {
            return translate(key, currentCulture);
        }

        public string translate(string key, string culture)
        {
            try
            {
                // Culture names are stored lowercased, so the argument is lowercased before any
                // lookup.
                culture = culture.ToLower();
            
                if (!dictGlobal.ContainsKey(culture.ToLower()))
                    if (worker != null)
                    {
                        if (!culture_err)
                        {
                            worker.AddError("FMLang: translate", "Not found culture '"+culture+"'");
                            culture_err = true;
                        }
                        // The message text is returned in place of a translation, so callers
                        // always get a displayable string.
                        return "Not found culture '" + culture + "'";
                    }
                culture_err = false;

                // A key missing from a non-English culture falls back to the en-us value;
                // otherwise a Not found key text is returned in place of a translation.
                if (!dictGlobal[culture].ContainsKey(key))
                    if (worker != null)
                    {
                        if (culture != "en-us")
                            if (dictGlobal["en-us"].ContainsKey(key))
                                return dictGlobal["en-us"][key];
                        return "Not found key '" + key + "'";
                    }

                return dictGlobal[culture][key];

            }
            catch (Exception e)
            {

                if (worker != null)
                    worker.AddError(string.Format("FMLang translate(key={0}, culture={1})", key, culture), e);
                // On failure the caller still gets a string, here built from the exception
                // message.
                return "Exception occured. "+ e.Message;
            }
           
        }

        public bool ContainsKey(string key, string culture)
        {
            return fmContainsKey(key, culture);
        }

        public bool ContainsKey(string key)
        {
            return fmContainsKey(key, currentCulture);
        }

        private bool fmContainsKey(string key, string culture)
        {
            try
            {
                // Mirrors translate's missing-culture handling but answers false instead of a
                // message text.
                if (!dictGlobal.ContainsKey(culture.ToLower()))
                    if (worker != null)
                    {
                        if (!culture_err)
                        {
                            worker.AddError("FMLang: ContainsKey(key=" + key + ")", "Not found culture '" + culture + "'");
                            culture_err = true;
                        }
                        return false;
                    }
                culture_err = false;


                return dictGlobal[culture.ToLower()].ContainsKey(key);
            }
            catch (Exception e)
            {
                if (worker != null)
                    worker.AddError(string.Format("FMLang ContainsKey(key={0}, culture={1})", key, culture), e);
                return false;
            }
        }

        public string CreateFileNoTranslate(string culture)
        {
            // The values default to ru-ru, the culture assigned to resource files with no culture
            // part in their name.
            return fmCreateFileNoTranslate(culture, "ru-ru");
        }

        public string CreateFileNoTranslate(string culture, string cultureVal)
        {
            return fmCreateFileNoTranslate(culture, cultureVal);
        }

        private string fmCreateFileNoTranslate(string culture, string cultureVal)
        {
            try
            {
                // For each culture, the keys that other cultures have and it lacks.
                var dictDiff = getDifferenceKeys();

                List<string> listFile = new List<string>();
                culture = culture.ToLower();
                cultureVal = cultureVal.ToLower();

                if (dictDiff.ContainsKey(culture))
                {
                    List<string> listDiff = dictDiff[culture];

                    // Each missing key takes its value from cultureVal if present there, else from
                    // en-us; keys found in neither are left out of the file.
                    for (int i = 0; i < listDiff.Count; i++)
                        if (ContainsKey(listDiff[i], cultureVal))
                            listFile.Add(listDiff[i] + "=" + translate(listDiff[i], cultureVal));
                        else if (ContainsKey(listDiff[i], "en-us"))
                            listFile.Add(listDiff[i] + "=" + translate(listDiff[i], "en-us"));
                }

                // With no lines no file is created and any existing one is left as it is;
                // otherwise FileMode.Create overwrites it. The file is prefix.culture.txt in the
                // resource folder, for example Lang.en-us.txt.
                if (listFile.Count > 0)
                {
                    FileStream stream = new FileStream(System.IO.Path.Combine(path, string.Format("{0}.{1}.txt", prefixFileName, culture)), FileMode.Create, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(stream, Encoding.UTF8);

                    for (int i = 0; i < listFile.Count; i++)
                        writer.WriteLine(listFile[i]);

                    writer.Close();
                    stream.Close();
                }

                // Ok is returned whether or not a file was written.
                return "Ok";
            }
            catch (Exception e)
            {
                if (worker != null)
                    worker.AddError(string.Format("FMLang CreateFileNoTrans(cultre={0}, cultureVal={1})", culture, cultureVal), e);
                return e.Message;
            }
        } 

        public List<string> getCultures()
        {
            // Returns the lowercased culture names as loaded, including ru-ru for a file with no
            // culture part.
            return dictGlobal.Keys.ToList();
        }

        #endregion
    }
}
