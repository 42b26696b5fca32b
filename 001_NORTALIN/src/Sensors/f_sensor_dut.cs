/*
 * Derives a calibrated output value for one object from a raw input sensor, gated by an optional
 * discrete input (InIgn) and an optional external power input (InExtPwr), and stores it in the
 * output column of table f_d_<object_id>. SetSensorInputs must run first: it picks the inputs and
 * reads the properties, and every other method returns early or falls back to the base class while
 * InSens is null. CalcNewData handles live points one at a time, while ReCalcData fills empty
 * output cells over a range under a database lock. GetSensorData then reads that column to build
 * graph series, filling events, per-day consumption and input gaps. Two sentinels live in the
 * column, ordered NANvalue < NANvalue2 < real values: NANvalue means no value, and NANvalue2 marks
 * an off-to-on transition of InIgn, after which graphs drop OtkidIndex points.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NORTALIN.Web;
using System.Linq;

namespace NORTALIN.Sensors
{
  public class f_sensor_dut: Fsensor
  {
    /// <summary>
    /// Nominal supply value that readings are scaled against when extpwrdepends is true; zero turns
    /// scaling off.
    /// </summary>
    double extpwrnorm = 0;
    bool extpwrdepends = false;
    /// <summary>
    /// Number of real points that graphs drop after each NANvalue2 marker; forced to 0 when there
    /// is no InIgn, so markers are then never written.
    /// </summary>
    int OtkidIndex = 0;
    /// <summary>
    /// A rise in the smoothed graph must exceed this amount to be reported as a filling.
    /// </summary>
    double minfueling = 0;
    /// <summary>
    /// Moving-average window applied per period to the "graph" series; 0 leaves the series
    /// unsmoothed.
    /// </summary>
    int aliaswindow = 0;
    
    /// <summary>
    /// InSens is always the first configured input; InIgn and InExtPwr are matched by simple system
    /// name, and when several inputs match, the last one wins.
    /// </summary>
    Fsensor InSens = null;
    Fsensor InIgn = null;
    Fsensor InExtPwr = null;

    /// <summary>
    /// Last known InIgn state, compared with the current one so that only an off-to-on change emits
    /// a NANvalue2 marker.
    /// </summary>
    bool IgnState = false;
    calibration Calibration;

    /// <summary>
    /// Returns "p_time,&lt;OutSensorName&gt;", or an empty string when no output column name is
    /// set.
    /// </summary>
    public override string getDBindexes()
    {
      string dbi = "";
      if (!String.IsNullOrEmpty(OutSensorName))
      {
        dbi += "p_time,"+OutSensorName;
      }
      return dbi;
    }

    /// <summary>
    /// Resets every setting and every input link to its default so that SetSensorInputs starts from
    /// a known state.
    /// </summary>
    public override void SensInit()
    {
      extpwrnorm = 0;
      OtkidIndex = 0;
      extpwrdepends = false;
      minfueling = 0;
      aliaswindow = 0;
      Calibration = null;
      Filter = null;
      InSens = null;
      InIgn = null;
      InExtPwr = null;
      IgnState = false;
      mustCalcNewData = true;
    }

    public override void SetSensorInputs()
    {
      if ((InSensors == null)||(InSensors.Count == 0))
      {
        // Returns with all inputs null, which makes CalcNewData and ReCalcData do nothing and
        // makes GetSensorData defer to the base class.
        worker.Add("f_sensor_dut Missing InSensorS", "sensor_id=" + sensor_id);
        return;
      }
      InSens = InSensors[0].SensorIn;
      if (InSens == null)
      {
        worker.Add("f_sensor_dut Missing InSensor", "sensor_id=" + sensor_id);
        return;
      }
      // Every input, including the first one, is tested, so the raw input itself can also be
      // picked as InIgn or InExtPwr if its name matches.
      foreach (SensorInDescr SInD in InSensors)
      {
        Fsensor Sensor = SInD.SensorIn;
        if (Sensor == null)
          continue;
        switch (Sensor.sensor_sys_name_simple)
        {
          case "di":
          case "dop_di":
          case "ign":
          case "di_ai":
          case "dikey":
            InIgn = Sensor;
            break;
        }
        if (Sensor.sensor_sys_name_simple == "extpwr") InExtPwr = Sensor;
      }

      // Each property is read in its own try block, so a missing key or a bad value leaves only
      // that setting at its SensInit default.
      try
      {
        if (!WebStatic.StrToDbl(SensorProperties["extpwrnorm"], out extpwrnorm))
          extpwrnorm = 0;
      }
      catch { }
      try
      {
        Boolean.TryParse(SensorProperties["extpwrdepends"], out extpwrdepends);
      }
      catch { }
      try
      {
        int.TryParse(SensorProperties["otkidindex"], out OtkidIndex);
      }
      catch { }
      // Marker logic needs a discrete input; without one, skipping is disabled entirely.
      if (InIgn == null)
        OtkidIndex = 0;
      try
      {
        SensorUnits = SensorProperties["units"];
      }
      catch { }
      try
      {
        if (!WebStatic.StrToDbl(SensorProperties["minfueling"], out minfueling))
          minfueling = 0;
      }
      catch { }
      try
      {
        int.TryParse(SensorProperties["aliaswindow"], out aliaswindow);
      }
      catch { }

      string calibr = "";
      try
      {
        calibr = SensorProperties["calibration"];
      }
      catch { }
      // Calibration and Filter are always created, with empty text when the property is absent, so
      // later code uses them without null checks.
      Calibration = new calibration(calibr);

      string filt = "";
      try
      {
        filt = SensorProperties["filtering"];
      }
      catch { }
      Filter = new sensor_filter(filt);
    }

    public override void BeginSensorWork(bool fillFOI)
    {
      // When CheckForNullData reports true, a stored row whose output is above NANvalue2 (neither
      // sentinel) resumes LastTime and the foi2 entry; if no such row exists, the null flag is set
      // unless the input's own check passes.
      if (CheckForNullData())
      {
        DataRow locrow = worker.SelectRow("f_d_" + object_id, new List<string>() { "p_time", OutSensorName }, OutSensorName + ">" + WebStatic.NANvalue2, "p_time", false);
        if (locrow != null)
        {
          LastTime = Convert.ToDateTime(locrow["p_time"]);
          sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime, WebStatic.StrToDbl(locrow[OutSensorName]));
        } else
        {
          if (!InSens.CheckForNullData()) SetNullFlag();
        }
      }
      if (InIgn != null)
      {
        try
        {
          // When InIgn has nothing newer, its "laststate" seeds IgnState, so a state that was
          // already on is not taken as a fresh transition. A result of another type fails the cast
          // and is logged.
          if (!InIgn.NewerDataRecieved)
          {
            Object obj = InIgn.GetSensorData(DateTime.Now, DateTime.Now, "laststate");
            if (obj != null)
            {
              KeyValuePair<DateTime, bool> val = (KeyValuePair<DateTime, bool>)obj;
              IgnState = val.Value;
            }
          }
        }
        catch (Exception ex) { worker.AddError("Fsensor_dut BeginSensorWork IgnState, sensor_id=" + sensor_id, ex); }
      }
    }

    public override bool CalcNewData(DateTime newTime)
    {
      if (InSens == null) return false;
      // Points older than the last processed time are rejected.
      if (newTime < LastTime) return false;
      try
      {
        bool IgnOn = false;
        if ((InIgn != null) && (InIgn.getValue() > 0))
          IgnOn = true;

        // Output advances only on steps where InIgn itself has new data; on other steps false is
        // returned and nothing is recorded.
        if ((InIgn != null) && (!InIgn.newData)) return false;

        // On an off-to-on change the output becomes the NANvalue2 marker and the method returns
        // before NewData and foi2 are called.
        if ((InIgn != null) && (OtkidIndex > 0))
        {
          if (IgnOn && !IgnState)
          {
            OutSensorValue = WebStatic.NANvalue2;
            IgnState = IgnOn;
            return true;
          }
          IgnState = IgnOn;
        }

        // Stays NANvalue when InIgn is off, or when external power exists but is 8 or below.
        OutSensorValue = WebStatic.NANvalue;
        if ((IgnOn) || (InIgn == null))
        {
          double retval = InSens.getValue();
          if (InExtPwr != null)
          {
            // Readings only count while external power exceeds 8. Example: raw 500 at a power
            // value of 13.2 with extpwrnorm 12 and extpwrdepends true becomes 500*13.2/12 = 550
            // before calibration.
            if (InExtPwr.getValue()>8)
            {
              if (extpwrdepends && (extpwrnorm > 0))
                retval *= (InExtPwr.getValue() / extpwrnorm);
              OutSensorValue = Calibration.getCalibrValue(retval);
            }
          }
          else OutSensorValue = Calibration.getCalibrValue(retval);
        }
        // Values that IsValidDoubleValue rejects, or that Filter rejects, become NANvalue; the
        // filter is only consulted for values above NANvalue.
        if (!SensorManager.IsValidDoubleValue(OutSensorValue)) OutSensorValue = WebStatic.NANvalue;
        if (OutSensorValue > WebStatic.NANvalue)
          if (Filter.IsFiltered(OutSensorValue)) OutSensorValue = WebStatic.NANvalue;
        // NewData always receives either the calibrated value or NANvalue, while foi2 only
        // receives real values.
        NewData(OutSensorValue);
        if (OutSensorValue > WebStatic.NANvalue)
          sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, getValue());
        return true;
      }
      catch (Exception ex) { worker.AddError("f_sensor_dut CalcNewData, sensor_id=" + sensor_id, ex); }
      return false;
    }

    public override void ReCalcData(DateTime From, DateTime To)
    {
      if (InSens == null) return;
      ulong _idLock = 0;
      string errorstt = "";
      try
      {
        DateTime locStart = DateTime.Now;
        UInt32 dutLocSelects = worker.CountSelect;
        UInt32 dutLocInserts = worker.CountInsert;

        // isNeedReCalc may narrow From and To by reference and returns a lock id; 0 means there is
        // nothing to recalculate. Any nonzero id is released in the finally block, including on
        // the early returns below.
        _idLock = isNeedReCalc(ref From, ref To, InSens.sensor_sys_name);
        if (_idLock == 0)
          return;

        List<string> cols = new List<string>();
        cols.Add("id");
        cols.Add("p_time");
        cols.Add(InSens.sensor_sys_name);
        string IgnCol = "";
        if (InIgn != null)
        {
          IgnCol = InIgn.getDBcolName();
          cols.Add(IgnCol);
        }
        if (InExtPwr != null)
          cols.Add(InExtPwr.sensor_sys_name);
        cols.Add(OutSensorName);
        // Rows come ordered by p_time and only where the raw column is not null; the order matters
        // because each row's transition check uses the row before it.
        DataTable dt = worker.SelectTable(new List<string>() { "f_d_" + object_id }, cols, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To)+ " and "+ InSens.sensor_sys_name+" is not null", "p_time", true, false);
        if (dt == null) return;
        if (dt.Rows.Count == 0) return;
        List<FMWupdate> updates = new List<FMWupdate>();
        // OtkidCounter holds the previous row's InIgn state and starts at 0. sIgn defaults to 1,
        // so a row without InIgn data counts as on.
        int OtkidCounter = 0;
        int sIgn = 1;
				for (int i = 0; i < dt.Rows.Count; i++)
        {
          DataRow row = dt.Rows[i];
          String rowId = row["id"].ToString();
          // Despite its name, this holds the stored output value. Only rows whose output is empty
          // are rewritten.
          String sensorInValue = row[OutSensorName].ToString();
          try
          {
            // For an empty first row, the InIgn state just before it is fetched. If none is found,
            // OtkidCounter stays 0, so an empty first row with InIgn on receives the NANvalue2
            // marker.
            if ((i == 0) && (InIgn != null) && (OtkidIndex > 0))
            {
              if (String.IsNullOrEmpty(sensorInValue))
              {
                DataRow rowi = worker.SelectRow("f_d_" + object_id, cols, "p_time<" + worker.GetDateTime(row["p_time"])+ " and "+ IgnCol + " is not null", "p_time");
                if (rowi != null)
                {
                  OtkidCounter = (int)InIgn.getSimpleValue(WebStatic.StrToDbl(rowi[IgnCol]));
                }
              }
            }
          }
          catch (Exception ex) { worker.AddError("f_sensor_dut ReCalcData firstpoint, sensor_id=" + sensor_id, ex); }
          try
          {
            sIgn = 1;
            if (InIgn != null)
            {
              if (!String.IsNullOrEmpty(row[IgnCol].ToString()))
              {
                try
                {
                  // getSimpleValue turns the stored InIgn column into a state; a parse failure
                  // leaves sIgn at 1.
                  sIgn = (int)InIgn.getSimpleValue(WebStatic.StrToDbl(row[IgnCol]));
                }
                catch { }

              }
            }
            if (String.IsNullOrEmpty(sensorInValue))
            {
              if (sIgn == 0)
              {
                updates.Add(new FMWupdate() { table_name = "f_d_" + object_id, col_name = OutSensorName, col_val = WebStatic.NANvalue.ToString(), where = "id=" + rowId });
              }
              else
              {
                // Previous row off and this one on gives the marker, matching CalcNewData.
                // Example: empty outputs with InIgn values 0, 1, 1 get NANvalue, NANvalue2 and a
                // calibrated reading.
                if ((OtkidCounter == 0) && (OtkidIndex > 0)) // Если надо подсчитывать считать перекид
                {
                  updates.Add(new FMWupdate() { table_name = "f_d_" + object_id, col_name = OutSensorName, col_val = WebStatic.NANvalue2.ToString(), where = "id=" + rowId });
                }
                else
                {
                  double rowval = WebStatic.NANvalue;
                  if (WebStatic.StrToDbl(row[InSens.sensor_sys_name], out rowval))
                  {
                    // A raw value rejected by the input's own filter prototype, or one that cannot
                    // be parsed, becomes NANvalue.
                    if ((InSens.Filter_proto != null) && (InSens.Filter_proto.IsFiltered(rowval)))
                      rowval = WebStatic.NANvalue;
                    else
                    {
                      if (InExtPwr != null)
                      {
                        double extpwr = 0;
                        WebStatic.StrToDbl(row[InExtPwr.sensor_sys_name], out extpwr);
                        // Same power rule as CalcNewData, except that low power here explicitly
                        // stores NANvalue.
                        if (extpwr > 8)
                        {
                          if (extpwrdepends && (extpwrnorm > 0))
                            rowval *= (extpwr / extpwrnorm);
                          rowval = Calibration.getCalibrValue(rowval);
                        }
                        else rowval = WebStatic.NANvalue;
                      }
                      else rowval = Calibration.getCalibrValue(rowval);
                    }
                  }
                  else rowval = WebStatic.NANvalue;
                  if (rowval > WebStatic.NANvalue)
                    if (Filter.IsFiltered(rowval)) rowval = WebStatic.NANvalue;
                  if (SensorManager.IsValidDoubleValue(rowval))
                    updates.Add(new FMWupdate() { table_name = "f_d_" + object_id, col_name = OutSensorName, col_val = rowval.ToString().Replace(',', '.'), where = "id=" + rowId });
                }
              }
            }
            // Updated after every row, including rows whose output was already filled, so the next
            // comparison is always against the immediately preceding row.
            OtkidCounter = sIgn; 
          }
          catch (Exception ex) { worker.AddError("f_sensor_dut ReCalcData nullign, sensor_id=" + sensor_id, ex); }
        }
        double Tim2 = 0;
        if (updates.Count > 0)
        {
          try
          {
            DateTime locStartTran = DateTime.Now;
            DateTime loclastlockupdate = DateTime.UtcNow;
            // Updates run one at a time; after every 3 minutes or more, dt_last of this lock's
            // f_recalc row is refreshed so the lock timestamp stays current during long runs.
            foreach (var newval in updates)
            {
              worker.UpdateWhere(newval.table_name, newval.col_name, newval.col_val, newval.where, errorstt);
              if ((DateTime.UtcNow - loclastlockupdate).TotalMinutes > 3)
              {
                loclastlockupdate = DateTime.UtcNow;
                worker.UpdateWhere("f_recalc", "dt_last", worker.GetDateTime(loclastlockupdate), "uid=" + _idLock, errorstt);
              }
            }
            Tim2 = (DateTime.Now - locStartTran).TotalMilliseconds / 1000;
          }
          catch (Exception ex) { worker.AddError("f_sensor_dut ReCalcData In TranZ, sensor_id=" + sensor_id, ex); }
          // Timing and query counts are logged only when the whole recalculation took longer than
          // 3 seconds.
          if ((DateTime.Now - locStart).TotalSeconds > 3)
            worker.AddDebug("ReCalcData f_sensor_dut time"
              , String.Format("{0} s total ({1} s db) on {2} BB of {3} total pakets", 
                ((DateTime.Now - locStart).TotalMilliseconds / 1000).ToString("0.00"),
                Tim2.ToString("0.00"),
                updates.Count,
                dt.Rows.Count)
              , String.Format("oid={0}, s_id={1}, Selects={2}, Updates={3}", object_id, sensor_id, worker.CountSelect - dutLocSelects, worker.CountInsert - dutLocInserts));
        }
      }
      catch (Exception ex) { worker.AddError("f_sensor_dut ReCalcData, sensor_id=" + sensor_id, ex); }
      finally
      {
        if (_idLock != 0)
          UnLockSensorDB(_idLock);
      }
    }

    public override object GetSensorData(DateTime From, DateTime To, string _param)
    {
      if (InSens == null) return base.GetSensorData(From, To, _param); 

      try
      {
        // params_helper splits _param, with "graph" as the default parameter; ph.dtz is used as an
        // hour offset for day periods and day boundaries.
        params_helper ph = new params_helper(_param, "graph");
        switch (ph.parameter)
        {
          case "graph":
          case "graphfm2":
            
            if (!CheckForNullData()) return getEmptyApiParamValues(ph.parameter);
            // Empty output cells in the range are filled first. The query keeps values above
            // NANvalue, so NANvalue2 markers reach the loop and drive skipping.
            ReCalcData(From, To);
            DataTable dt = worker.SelectTable("f_d_" + object_id, new List<string>(){"id","p_time",OutSensorName}, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " + OutSensorName + " is not null and " + OutSensorName + ">" + WebStatic.NANvalue, "p_time", true, false);
            ApiParamValues apires = new ApiParamValues();
            apires.oid = object_id;
            apires.sid = sensor_id;
            apires.param = _param;
            // vals stays null when no rows are found; the "fillings" case replaces a null list
            // with an empty one.
            if (dt.Rows.Count > 0)
              apires.vals = new List<ValuePoint>();

            // The range is cut into day periods using ph.dtz, and points are smoothed and flushed
            // one period at a time, so neither the moving average nor marker skipping crosses a
            // day boundary.
            List<ReportsManager.Periods> circlePeriods = ReportsManager.getUTCPeriodsByDaysStatic(From, To, ph.dtz);
            ReportsManager.Periods curCirclePeriod = circlePeriods[0];
            int otkidcounter = 0;
            List<double> chartvalues = new List<double>();
            List<DateTime> charttimes = new List<DateTime>();
            List<string> chartids = new List<string>();
            if (dt.Rows.Count > 0)
            {
              DateTime fpt = Convert.ToDateTime(dt.Rows[0]["p_time"]);
              foreach (var p in circlePeriods)
              {
                if ((fpt >= p.begin) && (fpt < p.end))
                {
                  curCirclePeriod = p;
                  break;
                }
              }
            }
            for (int i = 0; i < dt.Rows.Count; i++)
            {
              DateTime obTime = Convert.ToDateTime(dt.Rows[i]["p_time"]);
              // A row past the current period's end flushes the collected points, resets the skip
              // counter and moves to the period that contains this row.
              if (obTime > curCirclePeriod.end)
              {
                if (aliaswindow > 0)
                  Calibration.getSimpleMovingAverageValue(chartvalues, charttimes, out chartvalues, aliaswindow);
                for (int j = 0; j < chartvalues.Count; j++)
                {
                  ValuePoint vp = new ValuePoint();
                  vp.time = charttimes[j];
                  vp.val = chartvalues[j];
                  vp.id = chartids[j];
                  apires.vals.Add(vp);
                }

                otkidcounter = 0;
                chartvalues.Clear();
                charttimes.Clear();
                chartids.Clear();

                foreach (var p in circlePeriods)
                {
                  if ((obTime >= p.begin) && (obTime < p.end))
                  {
                    curCirclePeriod = p;
                    break;
                  }
                }
              }
              double ddd = WebStatic.StrToDbl(dt.Rows[i][OutSensorName]);
              // A marker is never charted; it arms the counter. Example: with OtkidIndex 2, the
              // rows marker, a, b, c chart only c, because a and b decrement the counter from 2 to
              // 0.
              if (ddd == WebStatic.NANvalue2)
              {
                if (OtkidIndex > 0) otkidcounter = OtkidIndex;
              }
              else
              {
                if (otkidcounter-- > 0) continue;
                chartvalues.Add(ddd);
                charttimes.Add(obTime);
                chartids.Add(dt.Rows[i]["id"].ToString());
              }
            }
            // Flushes the last period, which the loop never closes itself.
            if (aliaswindow > 0)
              Calibration.getSimpleMovingAverageValue(chartvalues, charttimes, out chartvalues, aliaswindow);
            for (int j = 0; j < chartvalues.Count; j++)
            {
              ValuePoint vp = new ValuePoint();
              vp.time = charttimes[j];
              vp.val = chartvalues[j];
              vp.id = chartids[j];
              apires.vals.Add(vp);
            }
            apires.result = "Ok";
            return apires;


          // Same selection and marker skipping as "graph", but over the whole range, with no day
          // periods and no smoothing.
          case "nsgraph": // graph без сглаживания
            if (!CheckForNullData()) return getEmptyApiParamValues(ph.parameter);
            ReCalcData(From, To);
            DataTable dt2 = worker.SelectTable("f_d_" + object_id, new List<string>() { "id", "p_time", OutSensorName }, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " + OutSensorName + " is not null and " + OutSensorName + ">" + WebStatic.NANvalue, "p_time", true, false);
            ApiParamValues apires2 = new ApiParamValues();
            apires2.oid = object_id;
            apires2.sid = sensor_id;
            apires2.param = _param;
            if (dt2.Rows.Count > 0)
              apires2.vals = new List<ValuePoint>();
            
            int otkidcounter2 = 0;
            foreach (DataRow var in dt2.Rows)
            {
              double ddd = WebStatic.StrToDbl(var[OutSensorName]);
              if (ddd == WebStatic.NANvalue2)
              {
                if (OtkidIndex > 0) otkidcounter2 = OtkidIndex;
              }
              else
              {
                if (otkidcounter2-- > 0) continue;
                ValuePoint vp = new ValuePoint();
                vp.time = Convert.ToDateTime(var["p_time"]);
                vp.val = ddd;
                vp.id = var["id"].ToString();
                apires2.vals.Add(vp);
              }
            }
            apires2.result = "Ok";
            return apires2;

          case "fillings":
            // Fillings are detected on the smoothed per-day "graph" series, using the same dtz.
            ApiParamValues apichart = (ApiParamValues)GetSensorData(From, To, "graph;dtz=" + ph.dtz);
            if (apichart.vals == null) apichart.vals = new List<ValuePoint>();
            ApiDutFilling apires3 = new ApiDutFilling();
            apires3.oid = object_id;

            if (apichart.vals.Count>0)
              apires3.dutfills = new List<DutFilling>();
            int zf_start = 0;
            int zf_end = 0;
            int prevw = 0;
            // Scans adjacent pairs: a rise opens at the first increasing step and closes at the
            // first decrease or at the second-to-last point.
            for (int i = 0; i < (apichart.vals.Count-1); i++)
            {
              double prev = apichart.vals[i].val;
              double next = apichart.vals[i + 1].val;
              if ((next - prev > 0) && (zf_start == 0))
                zf_start = i;
              if (((next - prev < 0) || (i == (apichart.vals.Count - 2))) && (zf_start > 0))
              {
                zf_end = i;
                double maxval = apichart.vals[zf_end].val;
                double minval = apichart.vals[zf_start].val;
                DateTime beginTime = apichart.vals[zf_start].time;
                DateTime endTime = apichart.vals[zf_end].time;
                int zf_start_argmax = zf_start;
                int zf_end_argmax = zf_end;
                // Within the rise's time span, the positions of the lowest and highest values are
                // found; these give the event time (the minimum) and the duration (from minimum to
                // maximum).
                for (int j = 0; j < apichart.vals.Count; j++)
                {
                  DateTime curtime = apichart.vals[j].time;
                  if ((curtime >= beginTime) && (curtime <= endTime))
                  {
                    double curval = apichart.vals[j].val;
                    if (curval > maxval)
                    {
                      maxval = curval;
                      zf_end_argmax = j;
                    }
                    if (curval < minval)
                    {
                      minval = curval;
                      zf_start_argmax = j;
                    }
                  }
                  if (curtime > endTime)
                    break;
                }
                // The amount is the end-point level minus the start-point level. Example: 40
                // rising to 95 with minfueling 10 records a filling of 55.
                double filling = apichart.vals[zf_end].val - apichart.vals[zf_start].val;
                if (filling > minfueling)
                {
                  #region проверка слива
                  bool prev_work = true;
                  if (prev_work)
                  {
                    DutFilling dutFilling = new DutFilling()
                    {
                      start_level = apichart.vals[zf_start].val,
                      end_level = apichart.vals[zf_end].val,
                      dt = apichart.vals[zf_start_argmax].time,
                      duration = (int)(apichart.vals[zf_end_argmax].time - apichart.vals[zf_start_argmax].time).TotalSeconds
                    };

                    apires3.dutfills.Add(dutFilling);
                  }
                  #endregion

                }
                zf_start = 0;
                zf_end = 0;
              }
            }
            apires3.result = "Ok";
            return apires3;



          case "rashod":
            try
            {
              ApiDutFilling chartfills = (ApiDutFilling)GetSensorData(From, To, "fillings");
              if (chartfills.dutfills == null) chartfills.dutfills = new List<DutFilling>();
              DateTime tkday_start_dt = From;
              // First day boundary. Example: From at 10:00 with dtz 3 gives 07:00, then 00:00 of
              // the next day, then 21:00 on the same day as From. A boundary not after From is
              // pushed one day later, and it is capped at To.
              DateTime tkday_end_dt = From.AddHours(-ph.dtz).AddDays(1).Date.AddHours(-ph.dtz);
              if (tkday_end_dt <= tkday_start_dt) tkday_end_dt=tkday_end_dt.AddDays(1);
              if (tkday_end_dt > To) tkday_end_dt = To;
              // Limits the loop to at most 371 days.
              int alarmcount=370;
              RepFuel fuelerResult=new RepFuel();
              fuelerResult.fuel_data = new List<RepFuelData>();
              fuelerResult.oid = object_id;
              while ((tkday_end_dt <= To)&&(alarmcount >=0))
              {
                alarmcount--;
                RepFuelData fd = new RepFuelData();
                DateTime current_utc_time=DateTime.Now.ToUniversalTime();
                fd.dt_from=tkday_start_dt;
                // A day's end never goes past the current UTC time.
                if (tkday_end_dt>current_utc_time) fd.dt_end=current_utc_time;
                else fd.dt_end=tkday_end_dt;
                // Start level is a stored real level (above both sentinels) at or after the day
                // start, falling back to one before it.
                string start_val = worker.SelectField("f_d_" + object_id, OutSensorName, "p_time>=" + worker.GetDateTime(tkday_start_dt) + " and " + OutSensorName + " is not null and " + OutSensorName + ">" + WebStatic.NANvalue2, "p_time",true);
                if (!String.IsNullOrEmpty(start_val))
                  fd.start_level = WebStatic.StrToDbl(start_val);
                else 
                {
                  start_val = worker.SelectField("f_d_" + object_id, OutSensorName, "p_time<" + worker.GetDateTime(tkday_start_dt) + " and " + OutSensorName + " is not null and " + OutSensorName + ">" + WebStatic.NANvalue2, "p_time",false);
                  if (!String.IsNullOrEmpty(start_val))
                    fd.start_level = WebStatic.StrToDbl(start_val);
                }

                // Fillings whose time falls inside the day are summed first; the level drop is
                // added below. Example: start 80, end 50, one filling of 40 gives 40 + 30 = 70.
                foreach (DutFilling var in chartfills.dutfills)
                {
                  if ((var.dt >= tkday_start_dt) && (var.dt < tkday_end_dt))
                  {
                    fd.rashod += var.end_level - var.start_level;
                  }
                }
                fuelerResult.fuel_data.Add(fd);
                tkday_start_dt = tkday_end_dt;
                tkday_end_dt = tkday_end_dt.AddDays(1);
                // Once the next boundary reaches To, it is clamped and alarmcount is set to 0 so
                // exactly one more day is processed, or to -1 when that last span would be empty.
                if (tkday_end_dt >= To)
                {
                  tkday_end_dt = To;
                  alarmcount=0;
                  if (tkday_start_dt == tkday_end_dt)
                    alarmcount = -1;
                }
              }

              // Each day's end level is the next day's start level, and the drop between them is
              // added to consumption.
              for (int j = 1; j < fuelerResult.fuel_data.Count; j++)
              {
                RepFuelData curfd = fuelerResult.fuel_data[j - 1];
                curfd.end_level = fuelerResult.fuel_data[j].start_level;
                curfd.rashod += curfd.start_level - curfd.end_level;
              }

              if (fuelerResult.fuel_data.Count > 0)
              {
                RepFuelData end_fd = fuelerResult.fuel_data[fuelerResult.fuel_data.Count - 1];
                // The last day ends at the latest real level at or before To; if none exists, its
                // end level is left as it was.
                string end_val = worker.SelectField("f_d_" + object_id, OutSensorName, "p_time<=" + worker.GetDateTime(To) + " and " + OutSensorName + " is not null and " + OutSensorName + ">" + WebStatic.NANvalue2, "p_time", false);
                if (!String.IsNullOrEmpty(end_val))
                  end_fd.end_level = WebStatic.StrToDbl(end_val);
                end_fd.rashod += end_fd.start_level - end_fd.end_level;
              }

              fuelerResult.result = "Ok";
              return fuelerResult;
            } catch (Exception ex) { worker.AddError("f_sensor_dut GetSensorData reprashod, sensor_id=" + sensor_id, ex); }
            // After an exception the switch exits and the base class result is returned.
            break;

          case "loose_connect":
            // Finds spans where the raw input is null, empty or rejected by its filter prototype.
            // With no rows at all, the whole range counts as one such span.
            if (!CheckForNullData())
              return new List<ReportsManager.Periods>();

            List<string> colsLC = new List<string>();
            colsLC.Add("id");
            colsLC.Add("p_time");
            colsLC.Add(InSens.sensor_sys_name);
            DataTable dtLC = worker.SelectTable(new List<string>() { "f_d_" + object_id }, colsLC, "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To), "p_time", true, false);
            List<ReportsManager.Periods> lcperiods = new List<ReportsManager.Periods>();
            if ((dtLC == null) || (dtLC.Rows.Count == 0))
            {
              ReportsManager.Periods perd0 = new ReportsManager.Periods();
              perd0.begin = From;
              perd0.end = To;
              lcperiods.Add(perd0);
              return lcperiods;
            }
            string prevval = "";
            string firstval = "";
            bool islconnect = true;
            DateTime errtime = DateTime.MinValue;
            for (int i = 0; i < dtLC.Rows.Count; i++)
            {
              bool islerr = false;
              if (Convert.IsDBNull(dtLC.Rows[i][InSens.sensor_sys_name]))
                islerr = true;
              else
              {
                prevval = dtLC.Rows[i][InSens.sensor_sys_name].ToString();
                if (String.IsNullOrEmpty(prevval))
                  islerr = true;
                else
                {
                  double dtest = WebStatic.StrToDbl(prevval);
                  if ((InSens.Filter_proto == null) || (!InSens.Filter_proto.IsFiltered(dtest)))
                  {
                    // islconnect stays true only when every accepted reading equals the first as
                    // text, which also holds when no readings were accepted; the whole range is
                    // then added as a further span.
                    if (firstval == "") firstval = prevval;
                    if (prevval != firstval)
                      islconnect = false;
                  }
                  else islerr = true;
                }
              }
              // A bad run opens at its first bad row and closes at the time of the next good row;
              // a run still open at the end closes at the last row's time.
              if (islerr)
              {
                if (errtime == DateTime.MinValue)
                  errtime = Convert.ToDateTime(dtLC.Rows[i]["p_time"]);
              }
              else
              {
                if (errtime != DateTime.MinValue)
                {
                  ReportsManager.Periods per = new ReportsManager.Periods();
                  per.begin = errtime;
                  per.end = Convert.ToDateTime(dtLC.Rows[i]["p_time"]);
                  lcperiods.Add(per);
                  errtime = DateTime.MinValue;
                }
              }
            }

            if (errtime != DateTime.MinValue)
            {
              ReportsManager.Periods per = new ReportsManager.Periods();
              per.begin = errtime;
              per.end = Convert.ToDateTime(dtLC.Rows[dtLC.Rows.Count - 1]["p_time"]);
              lcperiods.Add(per);
            }

            if (islconnect)
            {
              ReportsManager.Periods per = new ReportsManager.Periods();
              per.begin = From;
              per.end = To;
              lcperiods.Add(per);
            }
            return lcperiods;
        }
      }
      catch (Exception ex) { worker.AddError("f_sensor_dut GetSensorData, sensor_id=" + sensor_id, ex); }
      // Unknown parameters, and cases that end in an exception, fall back to the base class.
      return base.GetSensorData(From, To, _param);
    }
  }
}
