/*
 * Derives an RFID output, such as a driver or trailer card code, from a raw RFID input and stores
 * it for each packet in the object's f_d_ table. An ignition input, when one is configured, gates
 * the output. SetSensorInputs chooses the inputs and reads the mask and filter properties.
 * BeginSensorWork then restores the last output and the ignition state, CalcNewData handles live
 * packets one at a time, and ReCalcData replays a stored time range with the same rules and writes
 * back only the rows that changed. All of these share LastRFID, tempRFID, LastRFIDTime and the
 * constIgnDelta window, which fillIgnDeltaSetting reloads from server properties. GetSensorData
 * answers queries from the recalculated table, and GetParamD and fixParamDoi turn a stored code
 * into a driver or trailer name for display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using NORTALIN.Web;
using NORTALIN.Reference;

namespace NORTALIN.Sensors {
    /// <summary>
    /// With an ignition input, a positive card read becomes the output while ignition is on and the
    /// read is less than constIgnDelta seconds old. The output is cleared once ignition is off and
    /// the last read is that old. Without an ignition input, the raw value passes straight through.
    /// </summary>
    public class f_sensor_rfid_tar : Fsensor {
        // рассчитанные знечения
        private Fsensor InSens = null;      //датчик DI
        /// <summary>
        /// Ignition source: the last input whose simple system name matches one of the
        /// digital-input kinds in SetSensorInputs. When it is null, no ignition gating takes place.
        /// </summary>
        private Fsensor InIgn = null;       //датчик зажигания
        /// <summary>
        /// Ignition state of the packet being processed. ReCalcData starts it false when there is
        /// an ignition input and true when there is none.
        /// </summary>
        private bool IgnState = false;      // состояние зажигания
        /// <summary>
        /// Time of the most recent packet with a positive RFID. It starts at MinValue, so the
        /// elapsed time is huge and every window test fails until a card is read.
        /// </summary>
        private DateTime LastRFIDTime = DateTime.MinValue;  // время получения ненулевого RFID
        /// <summary>
        /// Output value before masking; zero means no card.
        /// </summary>
        private double LastRFID = 0;        //текущий RFID
        /// <summary>
        /// Latest positive RFID read. It is held as a candidate until the ignition confirms it or
        /// the ignition-off window clears it.
        /// </summary>
        private double tempRFID = 0;
        /// <summary>
        /// Window in seconds, 30 by default; fillIgnDeltaSetting can replace it.
        /// </summary>
        private int constIgnDelta=30;
        /// <summary>
        /// Hexadecimal AND mask that getMaskValue applies to the output.
        /// </summary>
        private string rfid_mask = "";      // значение маски для rfid

        /// <summary>
        /// Resets the computed state and requests a fresh calculation. The mask and the window are
        /// kept, because SetSensorInputs and fillIgnDeltaSetting set those.
        /// </summary>
        public override void SensInit() { // Вызывается по надобности делать first init
            InSens = null;
            InIgn = null;
            Filter = null;
            IgnState = false;
            LastRFIDTime = DateTime.MinValue;
            LastRFID = 0;
            tempRFID = 0;
            mustCalcNewData = true;
        }
        public override void SetSensorInputs() {
            if (InSensors == null || InSensors.Count == 0) {
                worker.Add("f_sensor_rfid_tar Missing InSensorS", "sensor_id=" + sensor_id);
                return;
            } else {
                // The first input is taken as the RFID source; without it the sensor cannot
                // compute anything.
                InSens = InSensors[0].SensorIn;
                if (InSens == null) {
                    worker.Add("f_sensor_rfid_tar Missing InSensor", "sensor_id=" + sensor_id);
                    return;
                }
                string fl;
                // Every input is checked, so when several match, the last one wins. The RFID input
                // itself becomes the ignition if its simple name is in the list.
                foreach (SensorInDescr s in InSensors) {
                    if (s.SensorIn == null) continue;
                    switch (s.SensorIn.sensor_sys_name_simple) {
                        case "di":
                        case "dop_di":
                        case "ign":
                        case "di_ai":
                        case "dikey":
                            InIgn = s.SensorIn;
                            break;
                    }
                }
                try {
                    // A missing property throws, and the catch leaves the previous mask in place;
                    // with no valid mask, getMaskValue returns values unchanged.
                    rfid_mask = SensorProperties["rfidmask"];
                } catch { }
                fl = "";
                try {
                    fl = SensorProperties["filtering"];
                } catch { }
                // The filter is created whenever an RFID input exists. CalcNewData and ReCalcData
                // return early without that input, so they can call IsFiltered without a null
                // check.
                Filter = new sensor_filter(fl);
            }
        }
        public override void BeginSensorWork(bool fillFOI) {
            // With no last data, the latest stored row whose output is zero or more restores
            // LastTime and LastRFID and republishes them to foi. If there is no such row but the
            // input does have data, SetNullFlag marks the sensor.
            if (CheckForNullData()) {
                // нету последних данных в by oid
                DataRow dr_last = worker.SelectRow("f_d_" + object_id, new List<string>() { "p_time", OutSensorName }, OutSensorName + ">=0", "p_time", false, "");
                if (dr_last != null) {
                    LastTime = Convert.ToDateTime(dr_last["p_time"]);
                    LastRFID = WebStatic.StrToDbl(dr_last[OutSensorName]);
                    sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime, LastRFID);
                } else {
                    if (InSens != null && !InSens.CheckForNullData()) {
                        SetNullFlag();
                    }
                }
            } //конец if (CheckForNullData()) {
            // Ignition state is restored from history only when the ignition input has no newer
            // data; otherwise live packets set it.
            if (InIgn != null) {
                fillIgnDeltaSetting();
                try {
                    // зажигание не имеет новых данных (то считаем по последним)
                    if (!InIgn.NewerDataRecieved) {
                        object oignLast = InIgn.GetSensorData(DateTime.Now, DateTime.Now, "laststate");
                        if (oignLast != null) {
                            KeyValuePair<DateTime, bool> kv = (KeyValuePair<DateTime, bool>)oignLast;
                            IgnState = kv.Value;
                            if (IgnState) {
                                if (CheckForNullData()) // оказывается на старте объекта данных не было
                                {
                                    // Finds the latest row at or before LastTime with a positive
                                    // raw RFID, which is the card that may still be in use.
                                    DataRow dr_temprfid = worker.SelectRow("f_d_" + object_id, "p_time<=" + worker.GetDateTime(LastTime) + " AND " + InSens.sensor_sys_name + ">0", "p_time", false, "");
                                    if (dr_temprfid != null) {
                                        tempRFID = WebStatic.StrToDbl(dr_temprfid[InSens.sensor_sys_name]);
                                        DateTime ppp = Convert.ToDateTime(dr_temprfid["p_time"]);
                                        // "ignonafter" returns the ignition reading after the card
                                        // time. Its key is the time compared against the window
                                        // below.
                                        oignLast = InIgn.GetSensorData(ppp, DateTime.Now, "ignonafter");
                                        if (oignLast != null && tempRFID > 0) {
                                            kv = (KeyValuePair<DateTime, bool>)oignLast;
                                            if (!kv.Value) worker.Add("f_sensor_rfid_tar BeginSensorWork IgnState ignonafter FALSE");
                                            // Example with a 30 s window: a card read at t=0 with
                                            // ignition on at t=20 gives 20 < 30, so the card is
                                            // restored as LastRFID; ignition on at t=45 leaves
                                            // LastRFID unchanged.
                                            if ((kv.Key - ppp).TotalSeconds < constIgnDelta) {
                                                LastRFID = tempRFID;
                                            }
                                        }
                                    } else {
                                        // No positive RFID exists in the history.
                                        SetNullFlag();
                                    }
                                }
                            }
                        }
                    }
                } catch (Exception ez) {
                    // A bad cast or a query error is logged, and BeginSensorWork still returns
                    // normally.
                    worker.AddError("f_sensor_rfid_tar BeginSensorWork IgnState, sensor_id=" + sensor_id, ez);
                }
            } // if (InIgn != null)
        }
        /// <summary>
        /// Processes one packet at newTime. It returns true only when a valid, unfiltered output
        /// was stored with NewData and published to foi; packets older than LastTime are ignored.
        /// </summary>
        public override bool CalcNewData(DateTime newTime) {
            if (InSens == null) return false;
            if (newTime < LastTime) return false;
            try {
                bool LastIgnState = false;
                if (InIgn != null) {
                    // Ignition counts as on when its current value is positive.
                    if (InIgn.getValue() > 0) LastIgnState = true;
                }
                if (InIgn != null) {
                    // With ignition gating, nothing is computed until the ignition input also has
                    // a new packet, so both inputs refer to the same moment.
                    if (!InIgn.newData) return false;  // на зажигания ненулугий пакет, а на просто ненулевой
                }
                IgnState = LastIgnState;
                // Only positive reads refresh the candidate and its time; a zero read keeps the
                // last card as the candidate.
                if (InSens.getValue() > 0) {
                    tempRFID = InSens.getValue();
                    LastRFIDTime = newTime;
                }
                // Example with a 30 s window: card 555 at t=0 with ignition on gives LastRFID 555.
                // At t=40, still on with no read, 40 ≥ 30, so neither branch runs and 555 is held.
                // At t=50 with ignition off, 50 ≥ 30, so both values clear to 0. Ignition off at
                // t=10 instead would keep 555, because 10 < 30.
                if (InIgn == null) {
                    LastRFID = InSens.getValue();
                } else {
                    if (LastIgnState && tempRFID > 0 && (newTime - LastRFIDTime).TotalSeconds < constIgnDelta) LastRFID = tempRFID;
                    if (!LastIgnState && (newTime - LastRFIDTime).TotalSeconds >= constIgnDelta) {
                        LastRFID = 0;
                        tempRFID = 0;
                    }
                }

                OutSensorValue = getMaskValue(LastRFID);

                // Invalid or filtered results become NANvalue. The test below passes only values
                // above NANvalue, so such packets are not stored.
                if (!SensorManager.IsValidDoubleValue(OutSensorValue)) OutSensorValue = WebStatic.NANvalue;
                if (Filter.IsFiltered(OutSensorValue)) OutSensorValue = WebStatic.NANvalue;
                if (OutSensorValue > WebStatic.NANvalue) {
                    NewData(OutSensorValue);
                    sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, getValue());
                    return true;
                }
            } catch (Exception e) {
                // Exceptions are logged, and the packet is reported as not calculated.
                worker.AddError("f_sensor_rfid_tar CalcNewData, sensor_id=" + sensor_id, e);
            }
            return false;
        }
        /// <summary>
        /// Applies rfid_mask with a bitwise AND. For example, mask "FFFF" on 74565 (0x12345) gives
        /// 9029 (0x2345); any fractional part is dropped by the cast. A missing or non-hex mask, a
        /// value outside the long range, or a negative result throws inside the try, and the
        /// unmasked value is returned.
        /// </summary>
        private double getMaskValue(double lastRFID) {
            try {
                long lrfid = checked((long)lastRFID);
                long lmask = long.Parse(rfid_mask, System.Globalization.NumberStyles.HexNumber);
                ulong umm = checked((ulong)(lrfid & lmask));
                return umm;
            } catch { }
            return lastRFID;
        }
        /// <summary>
        /// Replays the stored packets between From and To with the CalcNewData rules and writes
        /// back only the outputs that differ from the stored ones.
        /// </summary>
        public override void ReCalcData(DateTime From, DateTime To) {
            if (InSens == null) return;
            ulong uid = 0;
            string strr = "";
            try {
                DateTime dt1=DateTime.Now;
                uint cs = worker.CountSelect;
                uint ci = worker.CountInsert;

                // isNeedReCalc can change From and To through ref and returns a lock uid. Zero
                // means no recalculation is needed; any non-zero uid is released in the finally
                // block.
                uid = isNeedReCalc(ref From, ref To, InSens.sensor_sys_name);
                
                if (uid == 0) return;
                List<string> posCols = new List<string>();
                posCols.Add("id");
                posCols.Add("p_time");
                posCols.Add(InSens.sensor_sys_name);
                string _ignCol ="";
                if (InIgn != null) { 
                    _ignCol=InIgn.getDBcolName();
                    posCols.Add(_ignCol); 
                    fillIgnDeltaSetting();
                }
                posCols.Add(OutSensorName);
                // Reads only rows that have a raw RFID value, in ascending time order, so the
                // state carries forward from row to row.
                DataTable dtPoss = worker.SelectTable(
                    new List<string>() { "f_d_" + object_id },
                    posCols,
                    "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " + InSens.sensor_sys_name+" is not null",
                    "p_time", true, false, "");
                if (dtPoss == null || dtPoss.Rows.Count == 0) return;

                List<FMWupdate> BB = new List<FMWupdate>();
                // State is reset, so the replay does not depend on what live processing left
                // behind.
                LastRFID = 0;
                tempRFID = 0;
                IgnState = InIgn != null ? false : true;
                LastRFIDTime = DateTime.MinValue;
                for (int i = 0; i < dtPoss.Rows.Count; i++) {
                    DataRow _dr = dtPoss.Rows[i];
                    DateTime curTime = Convert.ToDateTime(_dr["p_time"]);
                    string rrid = _dr["id"].ToString();
                    string _sresult = _dr[OutSensorName].ToString();
                    double _dresult = 0;
                    try {
                        // When the first row has no stored output, or "0", and ignition gating is
                        // on, state is seeded from history. The ignition state comes from the
                        // latest earlier row that has an ignition value. If that is on, the latest
                        // positive card at or before this row becomes LastRFID when ignition
                        // turned on within the window after it, as in BeginSensorWork.
                        if (i == 0 && InIgn != null) {
                            if (string.IsNullOrEmpty(_sresult) || _sresult == "0") { // если в первом пакете нулевой отклик на не найден тогда ищем сам расчтенный в предыдущий пакет и учитываем
                                DataRow dr_last = worker.SelectRow("f_d_" + object_id, posCols, "p_time<" + worker.GetDateTime(_dr["p_time"]) + " and " + _ignCol+" is not null", "p_time", false, "");
                                if (dr_last != null) {
                                    IgnState = (int)InIgn.getSimpleValue(WebStatic.StrToDbl(dr_last[_ignCol])) == 0 ? false : true;
                                }
                                if (IgnState) { // если зажигание включен тогда ищим пакет с не нуль RFID соседний и если входит в окно пакета тогда назначаем  найденного
                                    dr_last = worker.SelectRow("f_d_" + object_id, posCols, "p_time<=" + worker.GetDateTime(curTime) + " and " + InSens.sensor_sys_name+">0", "p_time", false, "");
                                    if (dr_last != null) {
                                        tempRFID = WebStatic.StrToDbl(dr_last[InSens.sensor_sys_name]);
                                        DateTime dd = Convert.ToDateTime(dr_last["p_time"]);
                                        object oignLast = InIgn.GetSensorData(dd, DateTime.Now, "ignonafter");
                                        if (oignLast != null && tempRFID>0) {
                                            if ((((KeyValuePair<DateTime, bool>)oignLast).Key-dd).TotalSeconds < constIgnDelta) LastRFID = tempRFID;
                                        }
                                    }
                                }
                            }
                        }
                    } catch (Exception ei) {
                        worker.AddError("f_sensor_dut ReCalcData firstpoint, sensor_id=" + sensor_id, ei);
                    }
                    try {
                        // An empty ignition cell, a failed conversion or a missing ignition input
                        // all count as ignition on.
                        bool curIgnState=true;
                        if (InIgn != null && !string.IsNullOrEmpty(_dr[_ignCol].ToString())) {
                            try {
                                curIgnState = (int)InIgn.getSimpleValue(WebStatic.StrToDbl(_dr[_ignCol])) == 0 ? false : true;
                            } catch { }
                        }
                        IgnState = curIgnState;
                        double _dval = 0;
                        // Raw values that cannot be parsed count as 0, which is no card read.
                        if (!WebStatic.StrToDbl(_dr[InSens.sensor_sys_name], out _dval)) _dval = 0;
                        if (_dval > 0) { 
                            tempRFID = _dval;
                            LastRFIDTime = curTime;
                        }
                        if (InIgn == null) {
                            LastRFID = _dval;
                        } else {
                            if (curIgnState && (curTime - LastRFIDTime).TotalSeconds < constIgnDelta) LastRFID = tempRFID;
                            if (!curIgnState && (curTime - LastRFIDTime).TotalSeconds >= constIgnDelta) {
                                LastRFID = 0;
                                tempRFID = 0;
                            }
                        }
                        OutSensorValue = getMaskValue(LastRFID);

                        // Invalid or filtered results become NANvalue, which is then compared and
                        // written like any other value.
                        if (!SensorManager.IsValidDoubleValue(OutSensorValue)) OutSensorValue = WebStatic.NANvalue;
                        if (Filter.IsFiltered(OutSensorValue)) OutSensorValue = WebStatic.NANvalue;
                        if (!SensorManager.IsValidDoubleValue(OutSensorValue)) OutSensorValue = WebStatic.NANvalue;

                        // An update is queued when the stored cell is empty or differs
                        // numerically. The comma is replaced because ToString follows the current
                        // culture, which may use a comma as the decimal separator.
                        if (!string.IsNullOrEmpty(_sresult)) _dresult = WebStatic.StrToDbl(_sresult);
                        if (string.IsNullOrEmpty(_sresult) || _dresult != OutSensorValue) {
                            BB.Add(new FMWupdate() {
                                table_name = "f_d_" + object_id,
                                col_name = OutSensorName,
                                col_val = OutSensorValue.ToString().Replace(',', '.'),
                                where = "id=" + rrid
                            });
                        }
                    } catch (Exception ezzz) {
                        worker.AddError("f_sensor_rfid_tar ReCalcData, sensor_id=" + sensor_id, ezzz);
                    }
                }
                if (BB.Count > 0) {
                    double tdtdb = 0;
                    try {
                        DateTime dddtt = DateTime.Now;
                        DateTime dtSdlp = DateTime.UtcNow;
                        // Updates are applied one row at a time. Whenever more than three minutes
                        // pass, dt_last in f_recalc for this uid is set to the current UTC time.
                        foreach (FMWupdate f in BB) {
                            worker.UpdateWhere(f.table_name, f.col_name, f.col_val, f.where, strr);
                            if ((DateTime.UtcNow - dtSdlp).TotalMinutes > 3) {
                                dtSdlp = DateTime.UtcNow;
                                worker.UpdateWhere("f_recalc", "dt_last", worker.GetDateTime(dtSdlp), "uid=" + uid, strr);
                            }
                        } //внесение данных в TranZ
                         tdtdb = (DateTime.Now - dddtt).TotalMilliseconds/1000; 
                    } catch (Exception ettttr) {
                        worker.AddError("f_sensor_rfid_tar ReCalcData In TranZ, sensor_id=" + sensor_id, ettttr);
                    }
                    // Logs the total and database times in seconds, plus the selects and updates
                    // the worker counted during this run.
                    worker.AddDebug("ReCalcData f_sensor_rfid_tar time",
                        ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString("0.00") + " s total (" +
                        tdtdb.ToString("0.00") + " s db) on " + BB.Count + " BB of " + dtPoss.Rows.Count + " total pakets",
                        "oid=" + object_id + ", s_id=" + sensor_id + ", Selects=" + (worker.CountSelect - cs) + ", Updates=" + (worker.CountInsert - ci));
                }
            } catch (Exception e) {
                worker.AddError("f_sensor_rfid_tar ReCalcData, sensor_id=" + sensor_id, e);
            } finally {
                if (uid != 0) UnLockSensorDB(uid);
            }
        }

        /// <summary>
        /// Dispatches on the parameter parsed by params_helper and reloads the window first. Each
        /// branch recalculates the range before reading the output column. An unknown parameter, a
        /// missing input or an exception falls through to the base implementation.
        /// </summary>
        public override object GetSensorData(DateTime From, DateTime To, string _param) {
            if (InSens != null) {
                try {
                    params_helper ph = new params_helper(_param, "graph");
                    fillIgnDeltaSetting();
                    switch (ph.parameter) {
                        case "graph": { // inputs
                                // When CheckForNullData returns false, an empty result for this
                                // parameter is returned without any query.
                                if (!CheckForNullData())
                                    return getEmptyApiParamValues(ph.parameter);

                                ReCalcData(From, To);
                                DataTable dt = worker.SelectTable("f_d_" + object_id,
                                   new List<string>() { "id", "p_time", OutSensorName },
                                   "p_time>=" + worker.GetDateTime(From) + " AND p_time<=" + worker.GetDateTime(To) + " AND " + OutSensorName + ">=0", "p_time", true, false, "");
                                ApiParamValues apv = new ApiParamValues();
                                apv.oid = object_id;
                                apv.sid = sensor_id;
                                apv.param = ph.parameter;
                                // vals stays unset when no rows match.
                                if (dt.Rows.Count > 0) apv.vals = new List<ValuePoint>();

                                foreach (DataRow dr in dt.Rows) {
                                    ValuePoint vp = new ValuePoint();
                                    vp.tm = Convert.ToDateTime(dr["p_time"]).ToString(WebStatic.datePatt);
                                    vp.val = WebStatic.StrToDbl(dr[OutSensorName]);
                                    vp.id = dr["id"].ToString();
                                    apv.vals.Add(vp);
                                }
                                apv.result = "Ok";
                                return apv;
                            }
                        // Returns only positive outputs, one point per change: stored codes 5, 5,
                        // 7, 5 yield 5, 7, 5.
                        case "rfid": {
                                if (!CheckForNullData())
                                    return getEmptyApiParamValues(ph.parameter);

                                ReCalcData(From, To);
                                DataTable dt = worker.SelectTable("f_d_" + object_id,
                                   new List<string>() { "id", "p_time", OutSensorName },
                                   "p_time>=" + worker.GetDateTime(From) + " AND p_time<=" + worker.GetDateTime(To) + " AND " + OutSensorName + ">0", "p_time", true, false, "");
                                ApiParamValues apv = new ApiParamValues();
                                apv.oid = object_id;
                                apv.sid = sensor_id;
                                apv.param = ph.parameter;
                                if (dt.Rows.Count > 0) apv.vals = new List<ValuePoint>();
                                double lastRfid = 0;
                                foreach (DataRow dr in dt.Rows) {
                                    ValuePoint vp = new ValuePoint();
                                    vp.tm = Convert.ToDateTime(dr["p_time"]).ToString(WebStatic.datePatt);
                                    vp.val = WebStatic.StrToDbl(dr[OutSensorName]);
                                    vp.id = dr["id"].ToString();
                                    if (vp.val == 0) continue;
                                    if (vp.val != lastRfid) apv.vals.Add(vp);
                                    lastRfid = vp.val;
                                }
                                apv.result = "Ok";
                                return apv;
                            }
                        // Builds periods of one card each. A "0" output ends a period, a different
                        // code starts a new one, and a start before From is clamped to From.
                        case "periods": {// RFIDPeriods
                                if (!CheckForNullData())
                                    return new List<RFIDPeriods>();
                                
                                ReCalcData(From, To);
                                DataTable dt = worker.SelectTable("f_d_" + object_id,
                                   new List<string>() { "p_time", OutSensorName },
                                   "p_time>=" + worker.GetDateTime(From) + " AND p_time<=" + worker.GetDateTime(To), "p_time", true, false, "");
                                List<RFIDPeriods> lrp = new List<RFIDPeriods>();
                                RFIDPeriods currp = null;
                                // Caches names by code for this call only.
                                Hashtable rfid_hash=new Hashtable();
                                ulong companyId = WebStatic.getCompanyIdByObjectId(worker,object_id);
                                bool second=false;
                                foreach (DataRow dr in dt.Rows) {
                                    // Null, empty or negative output cells are gaps. A gap either
                                    // extends the open period or triggers a look back.
                                    if (dr[OutSensorName] != null && !string.IsNullOrEmpty(dr[OutSensorName].ToString()) && !dr[OutSensorName].ToString().StartsWith("-")) {
                                        string rfid=dr[OutSensorName].ToString().Trim();
                                        // "0" closes the open period at this row's time and allows
                                        // another look back.
                                        if (rfid == "0") {
                                            if (currp != null) {
                                                currp.stop = Convert.ToDateTime(dr["p_time"]);
                                                lrp.Add(currp.Clone());
                                            }
                                            currp = null;
                                            second = false;
                                        } else if (currp == null) {
                                            currp = new RFIDPeriods();
                                            currp.rfid = rfid;
                                            currp.fio = getRfidFIO(ref rfid_hash, currp.rfid, companyId);
                                            currp.start = Convert.ToDateTime(dr["p_time"]);
                                            if (currp.start < From) currp.start = From;
                                            currp.stop = currp.start;
                                        } else {
                                            currp.stop = Convert.ToDateTime(dr["p_time"]);
                                            // A different code ends the current period at this
                                            // row's time, which is also where the next one starts.
                                            // For example, A at t1, A at t2 and B at t3 give A
                                            // from t1 to t3, then B from t3.
                                            if (currp.rfid != rfid) {
                                                lrp.Add(currp.Clone());
                                                currp = new RFIDPeriods();
                                                currp.rfid = rfid;
                                                currp.fio = getRfidFIO(ref rfid_hash, currp.rfid, companyId);
                                                currp.start = Convert.ToDateTime(dr["p_time"]);
                                                if (currp.start < From) currp.start = From;
                                                currp.stop = currp.start;
                                            }
                                        }
                                    } else {
                                        if (currp == null) {
                                            if (!second) {
                                                // Takes the latest row at or before the gap with a
                                                // raw RFID of zero or more, and opens a period from
                                                // its output unless that is "0". When no row exists,
                                                // second blocks further look-backs until a "0" row.
                                                DataRow dr_first = worker.SelectRow("f_d_" + object_id, "p_time<=" + worker.GetDateTime(Convert.ToDateTime(dr["p_time"])) + " AND " + InSens.sensor_sys_name + ">=0", "p_time", false, "");
                                                if (dr_first != null) {
                                                    currp = new RFIDPeriods();
                                                    currp.rfid = dr_first[OutSensorName].ToString();
                                                    if (currp.rfid == "0") {
                                                        currp = null;
                                                    } else {
                                                        currp.fio = getRfidFIO(ref rfid_hash, currp.rfid, companyId);
                                                        currp.start = Convert.ToDateTime(dr_first["p_time"]);
                                                        if (currp.start < From) currp.start = From;
                                                        currp.stop = currp.start;
                                                    }
                                                } else second = true;
                                            }
                                        } else currp.stop = Convert.ToDateTime(dr["p_time"]);
                                    }
                                }
                                // A period still open ends at the time of the last row seen.
                                if (currp != null) lrp.Add(currp);
                                return lrp;
                            }
                        case "last": // inputs
                            if (!CheckForNullData())
                                return null;


                            ReCalcData(From, To);
                            // Latest output text in the range, or null when there is none.
                            string ooo = worker.SelectField("f_d_" + object_id,
                                OutSensorName,
                                "p_time>=" + worker.GetDateTime(From) + " AND p_time<=" + worker.GetDateTime(To), "p_time", false, "");
                            return ooo;
                    }
                } catch (Exception e) {
                    worker.AddError("f_sensor_rfid_tar GetSensorData, sensor_id=" + sensor_id, e);
                }
            }
            return base.GetSensorData(From, To, _param);
        }
        /// <summary>
        /// Resolves a code to a name with a per-call cache. Only non-empty names are cached, so a
        /// code without a name is looked up again each time.
        /// </summary>
        internal string getRfidFIO(ref Hashtable rfid_hash, string rfid, ulong comp_id) {
            string lst = "";
            if (rfid_hash.ContainsKey(rfid))
                lst = rfid_hash[rfid].ToString();
            else {
                lst = fmDriver.getNameByRFID(worker, rfid, comp_id, false);
                if (!string.IsNullOrEmpty(lst)) rfid_hash[rfid] = lst;
            }
            return lst;
        }

        /// <summary>
        /// Builds a display item from a foi row. It returns null when the sensor is not visible or
        /// on any exception.
        /// </summary>
        public override OIdynamic GetParamD(FMWork w, DataRow dr_foi) {
            try {
                if (dr_foi["sensor_vis"].ToString() == "1") {
                    OIdynamic foi = new OIdynamic();
                    foi.dtt = Convert.ToDateTime(dr_foi["dt"]);
                    foi.haveChart = false;
                    foi.ico = dr_foi["sensor_icon"].ToString();
                    // A non-empty icon in the row overrides sensor_icon.
                    if (!Convert.IsDBNull(dr_foi["icon"]) && !string.IsNullOrEmpty(dr_foi["icon"].ToString())) {
                        foi.ico = dr_foi["icon"].ToString();
                    }
                    if (string.IsNullOrEmpty(foi.ico)) foi.ico = "";
                    foi.name = dr_foi["sensor_name"].ToString();
                    foi.sid = ulong.Parse(dr_foi["sid"].ToString());
                    double _dresult = WebStatic.StrToDbl(dr_foi["val"].ToString());
                    // The value goes through double and back to text, so a stored "0.0" becomes
                    // "0" and the lookups get plain numeric text.
                    string _sresult = _dresult.ToString();

                    string _email = dr_foi["sensor_units_type"].ToString();
                    if (string.IsNullOrEmpty(_email)) _email = "";
                    string _erecord = dr_foi["sensor_units"].ToString();
                    // Shows "---" for zero, and also when the object's company cannot be found.
                    if (string.IsNullOrEmpty(_sresult) || _sresult=="0") foi.val = "---"; else {
                        ulong companyId = 0;
                        ulong objectId = 0;
                        try {
                            objectId = ulong.Parse(dr_foi["oid"].ToString());
                            companyId = WebStatic.getCompanyIdByObjectId(w,objectId);
                        } catch {}
                        if (companyId == 0) { foi.val = "---";} else {
                            // The driver name is tried first. When the driver lookup returns the
                            // code itself, the trailer lookup is used instead.
                            foi.val = fmDriver.getNameByRFID(w, _sresult, companyId, false);
                            if (foi.val == _sresult) { // водила не нашел прицеп точно
                                foi.val = fmTrailer.getNameByRFID(w, _sresult, companyId);
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(foi.val)) foi.val = "---";
                    return foi;
                } // if (dr_foi["SensorVis"].ToString() == "1") {
                return null;
            } catch (Exception e) {
                w.AddError("f_sensor_rfid_tar Ge+tParamD", e);
            }
            return null;
        }
        /// <summary>
        /// Applies the same name resolution in place to an existing display item, starting from its
        /// current value text.
        /// </summary>
        public static void fixParamDoi(FMWork w,ref OIdynamic oi, WebSimpleObjectSensors wsos,  ulong sid) {
            oi.haveChart = false;
            string _sresult = oi.val.Trim();
            if (string.IsNullOrEmpty(_sresult) || _sresult=="0") oi.val = "---"; else {
                ulong companyId=0;
                try {
                    companyId = WebStatic.getCompanyIdByObjectId(w,wsos.oid);
                } catch { }
                if (companyId == 0) {
                    oi.val = "---";
                } else {
                    oi.val = fmDriver.getNameByRFID(w, _sresult, companyId, false);
                    if (oi.val == _sresult) { // водила не нашел прицеп точно
                        oi.val = fmTrailer.getNameByRFID(w, _sresult, companyId);
                    }
                }
            }
            if (string.IsNullOrEmpty(oi.val)) oi.val = "---";
        }
        /// <summary>
        /// Reads rfidIgnSeconds into the window. A non-integer or zero value sets 30; a missing or
        /// empty value, or a query error, keeps the current window.
        /// </summary>
        private void fillIgnDeltaSetting() {
            try {
                string ppr = worker.SelectField("f_server_properties", "value", "key=rfidIgnSeconds", "");
                if (!string.IsNullOrEmpty(ppr)) {
                    // TryParse writes 0 when parsing fails, so 30 is set explicitly.
                    if (!int.TryParse(ppr, out constIgnDelta)) constIgnDelta = 30;
                    else {
                        if (constIgnDelta == 0) constIgnDelta = 30;
                    }
                }
            } catch { }
        }
    }
}
