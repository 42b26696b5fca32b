/*
 * Imports an exported object description. webExportObject and its tree of WebExportSensor entries
 * carry a name, protocol, IMEI, properties and sensors, and createObject turns them into a real
 * object. It resolves the protocol name to an id, then creates, loads and configures the object.
 * For each exported sensor, it either creates a new sensor or changes an existing one with the
 * same system name. Exported sensor sids are mapped to real ids only as sensors are processed, so
 * an input link given by sid can resolve only to a sensor that comes earlier in the sens list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN;
using System.Collections;
using System.Data;
using System.Web;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using NORTALIN.Web;

namespace NORTALIN.Web
{
    [Serializable]
    [DataContract]
    public class WebExportSensor
    {
        public WebExportSensor()
        {
            props = new List<string>();
            s_ins = new List<WebExportSensor>();
        }
        [DataMember]
        public String sys_name { get; set; }
        [DataMember]
        public String name { get; set; }
        [DataMember]
        public uint index { get; set; }//индекс посылки в протоколе
        [DataMember]
        public int place_index { get; set; }//индекс позиции в массиве объекта
        [DataMember]
        public List<String> props { get; set; }//Свойства датчика. элемент списка - strig: sys_name=val
        /// <summary>
        /// Only sys_name, index, place_index and sid of these entries are used when matching input
        /// slots.
        /// </summary>
        [DataMember]
        public List<WebExportSensor> s_ins { get; set; }//датчики для установки входов
        [DataMember]
        public bool visible { get; set; }//видимость датчика
        /// <summary>
        /// The exported id of this sensor. createObject maps it to the real sensor id. For an input
        /// entry, zero means matching by index instead of by mapped id.
        /// </summary>
        [DataMember]
        public ulong sid { get; set; }
        [DataMember]
        public String icon { get; set; }

    }

    [Serializable]
    [DataContract]
    public class webExportObject
    {
        public webExportObject()
        {
            sens = new List<WebExportSensor>();
            props = new List<String>();
        }

        [DataMember]
        public String name { get; set; }
        [DataMember]
        public String protocol { get; set; }
        [DataMember]
        public List<WebExportSensor> sens { get; set; }
        /// <summary>
        /// Each entry must split on "=" into exactly three parts, key=value=visibility; any other
        /// entry is ignored.
        /// </summary>
        [DataMember]
        public List<string> props { get; set; }
        [DataMember]
        public string imei { get; set; }

        /// <summary>
        /// Returns an empty string on success, or a translated error text. An exception is logged
        /// with the IMEI and its message is returned. An early return does not remove the object or
        /// any sensors already created.
        /// </summary>
        public string createObject(FMWork worker, ulong group_id, Hashtable proto_hash, string lang, ulong user_id)
        {
            string result = "";
            try
            {
                // proto_hash maps protocol names to ids. The cast below needs the stored value to
                // be a boxed uint.
                if (!proto_hash.ContainsKey(protocol))
                    return WebStatic.lang.translate("ErrorProtocolNotExists", lang);

                uint proto_id = (uint)proto_hash[protocol];
                string res = WebStatic.CreateObject(worker, user_id, name, imei, group_id, proto_id, lang, "", "");
                // Success comes back as text "Ok - id:<n>". Any other reply is treated as a
                // message key and translated.
                if (!res.Contains("Ok - id:"))
                {
                    worker.AddDebug("import obj", "not parse ID");
                    return WebStatic.lang.translate(res, lang);
                }

                ulong object_id = Convert.ToUInt64(res.Replace("Ok - id:", ""));
                // After loading, an oid of 0 means the new object could not be read back.
                NORTALIN.Base.FObject obj = new NORTALIN.Base.FObject(worker, object_id,true, lang,(DataTable)null);
                if (obj.oid == 0)
                {
                    worker.AddDebug("import obj", "not load obj");
                    return WebStatic.lang.translate("ErrorLoadObject", lang);
                }

                
                // Every parameter in the list gets this object's id and sensor_id 0 before saving.
                // Parameters not named in props keep the values they were loaded with.
                List<NORTALIN.Web.ObjectParamClass> lstParamRows = NORTALIN.BaseManager.getObjectProperties(worker, obj.oid, obj.protocol_id);
                //  !!! Setting param's values !!!
                #region set values for Params of Object
                Hashtable hparam = new Hashtable();
                Hashtable hparam_vis = new Hashtable();
                foreach (string item_obj_prop in props)
                {
                    // Example: "key=90=true" gives value "90" and visibility "true". "a=b" or
                    // "a=b=c=d" is skipped, so a value containing "=" cannot be imported.
                    string[] prop_kw = item_obj_prop.Split(new string[] { "=" }, StringSplitOptions.None);
                    if (prop_kw.Length != 3) continue;

                    // A later entry with the same key overwrites an earlier one.
                    hparam[prop_kw[0]] = prop_kw[1];
                    hparam_vis[prop_kw[0]] = prop_kw[2];
                }

                foreach (NORTALIN.Web.ObjectParamClass item in lstParamRows)
                {
                    item.object_id = obj.oid;
                    item.sensor_id = 0;
                    if (hparam.ContainsKey(item.sys_name))
                    {
                        item.value = hparam[item.sys_name].ToString();
                        // Convert.ToBoolean throws on text other than true/false. The outer catch
                        // then ends the whole import.
                        item.vis_value = Convert.ToBoolean(hparam_vis[item.sys_name]);
                    }
                }
                obj.saveParams(lstParamRows);
                #endregion
                // динамического хеша получение перечня сенсоров объекта

                List<KeyValuePair<uint, string>> lstSenst = obj.sensorManager.getSupportedSensorsAll(proto_id);
                // Maps each sensor system name supported by the protocol to its type id. If a name
                // is repeated, the last type id wins.
                Hashtable hSens = new Hashtable();
                foreach (var item in lstSenst)
                {
                    hSens[item.Value] = item.Key;
                }

                // Loaded once and reused for every sensor's property lookup below.
                DataTable prop_table = worker.SelectTable(new List<string>() { "f_properties_depend", "f_properties_types" },
                                                              "f_properties_depend.key=f_properties_types.sys_name");
                // Maps exported sid to real sensor id for sensors handled so far in this import.
                Hashtable hwebExpID = new Hashtable();
                // Ids of sensors the object already had before the loop. Sensors created during
                // the import are not added here.
                var sens_exists = new HashSet<ulong>();
                foreach (var s in obj.sensorManager.getSensors())
                {
                    if (s.sensor_id != 0)
                        sens_exists.Add(s.sensor_id);
                }
                foreach (WebExportSensor item in sens)
                {
                    if (!hSens.ContainsKey(item.sys_name))
                    {
                        worker.AddDebug("import obj", "not support sensor type", item.sys_name);
                        continue;
                    }

                    uint nomen = (uint)hSens[item.sys_name];

                    ulong sens_id = 0;
                    // Reuse rule: if the first sensor with this system name existed before the
                    // import, it is updated. Otherwise it is updated only when this item's sid was
                    // already mapped. In every other case sens_id stays 0 and a new sensor is
                    // created.
                    var lst_already_exists = obj.sensorManager.getSensorsBySysName(item.sys_name);
                    if (lst_already_exists.Count >0)
                    {
                        if (sens_exists.Contains(lst_already_exists[0].sensor_id))
                            sens_id = lst_already_exists[0].sensor_id;
                        else {
                            if (hwebExpID.ContainsKey(item.sid))
                                sens_id = (ulong)hwebExpID[item.sid];
                        }
                    }

                    // Input slots for this sensor type. They are fetched with sens_id 0 when the
                    // sensor is new.
                    List<NORTALIN.Sensors.SensorInDescr> lstIN = obj.sensorManager.getINSensors(sens_id, nomen);
                    foreach (WebExportSensor ins in item.s_ins)
                    {
                        bool found = false;
                        for (int i = 0; i < lstIN.Count; i++)
                        {
                            for (int j = 0; j < lstIN[i].InPosibleSensors.Count; j++)
                            {
                                bool test = false;
                                // With sid 0, a candidate must match name, sensor index and slot.
                                // With a nonzero sid, it must match name and slot, and the check
                                // below also requires the candidate to be the real sensor mapped
                                // from that sid.
                                if (ins.sid == 0)
                                    test = lstIN[i].InPosibleSensors[j].sensor_sys_name_simple == ins.sys_name && lstIN[i].InPosibleSensors[j].sensor_index == ins.index && lstIN[i].Index == ins.place_index;
                                else
                                    test = lstIN[i].InPosibleSensors[j].sensor_sys_name_simple == ins.sys_name && lstIN[i].Index == ins.place_index;

                                if (test)
                                {
                                    if (ins.sid != 0 && (!hwebExpID.ContainsKey(ins.sid) || (ulong)hwebExpID[ins.sid] != lstIN[i].InPosibleSensors[j].sensor_id))
                                        continue;
                                    
                                    // The first matching candidate is linked to the slot, and both
                                    // loops stop.
                                    lstIN[i].SensorIn = lstIN[i].InPosibleSensors[j];
                                    found = true;
                                    break;
                                }
                            }
                            if (found)
                            {
                                break;
                            }
                        }
                        // An unmatched input is only logged. Its slot is left as it was and the
                        // import goes on.
                        if (!found) worker.AddDebug("import obj", "not found sensorIN", ins.name);
                    }

                    #region set values for Params
                    // Default parameter list for this sensor type, not tied to any object or
                    // sensor.
                    List<NORTALIN.Web.ObjectParamClass> lstParam = NORTALIN.BaseManager.getSensorProperties(worker, 0, 0, nomen, null, prop_table);

                    Hashtable hProps = new Hashtable();
                    foreach (var item_sens_prop in item.props)
                    {
                        string[] prop_kw = item_sens_prop.Split(new string[] { "=" }, StringSplitOptions.None);
                        // Unlike object props, sensor props have two parts, key=value, and no
                        // visibility part.
                        if (prop_kw.Length != 2) continue;

                        hProps[prop_kw[0]] = prop_kw[1];
                    }

                    foreach (NORTALIN.Web.ObjectParamClass param in lstParam)
                    {
                        if (hProps.ContainsKey(param.sys_name))
                        {
                            param.value = hProps[param.sys_name].ToString();
                        }
                    }

                    #endregion
                    string sens_result = "";
                    // A sensor id of 0 means create; otherwise the existing sensor is changed with
                    // the same inputs and parameters.
                    if (sens_id == 0)
                    {
                        sens_result = obj.sensorManager.CreateSensor(user_id, nomen, lstIN, lstParam, item.name, item.visible, lang, "");
                        if (!sens_result.Contains("Ok - id:"))
                        {
                            worker.AddDebug("import obj", "not parse ID sensor");
                            return WebStatic.lang.translate(sens_result, lang);
                        }

                        ulong sensor_real_id = Convert.ToUInt64(sens_result.Replace("Ok - id:", ""));

                        // Recorded so that later sensors can link their inputs to this one by sid.
                        hwebExpID[item.sid] = sensor_real_id;

                        if (!String.IsNullOrEmpty(item.icon))
                            WebStatic.SetSensorIcon(worker, sensor_real_id, item.icon);
                    }
                    else
                    {//обновить
                        // The reply of ChangeSensor is not checked, and the mapping is recorded
                        // either way.
                        sens_result = obj.sensorManager.ChangeSensor(user_id, sens_id, lstIN, lstParam, item.name, item.visible);
                        hwebExpID[item.sid] = sens_id;
                    }
                }

            }
            catch (Exception ex)
            {
                worker.AddError("createObject in webExportObject. imei=" + imei, ex);
                result = ex.Message;
            }

            // Stays empty unless an exception was caught.
            return result;
        }
    }
}
