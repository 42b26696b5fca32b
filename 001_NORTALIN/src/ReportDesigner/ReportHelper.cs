using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using NORTALIN.Sensors;
using NORTALIN.Base;
using NORTALIN.Web;
using NORTALIN.ReportStructure;
using NORTALIN.Reference;
using NORTALIN.geoZones;
using NORTALIN.Agriculture;
using static NORTALIN.ReportsManager;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// One instance serves one object and one report run; its fields hold the shared results that
    /// later data sources reuse instead of requesting again.
    /// </summary>
    public class ReportHelper
    {
		/// <summary>
		/// Copied from settings.from and settings.to in the constructor; every report data request
		/// below uses this same window.
		/// </summary>
		public DateTime start, stop;
		public FObject obj;
		public fmSession sess;
		public ReportSettings settings;

		public Fsensor gpsSens;
		public Fsensor ignSens;
		public Fsensor speedSens;
		public Fsensor gsmSens;
		public Fsensor extPwr;
		public Fsensor intPwr;
		public FMAclient fma;
		/// <summary>
		/// Set from reports_manager.LocalWorker; most calls below reach that worker through
		/// obj.reports_manager directly.
		/// </summary>
		internal FMWork worker;

		public TimeZoneInfo timeZoneInfo = null;
		public List<fmDriver> selectedDrivers = new List<fmDriver>();
		public ApiTrack track = null;
		public ApiStops apiStops = null;
		/// <summary>
		/// Null means "not loaded yet" and is the guard the loaders test, so an empty list means
		/// "loaded, nothing found".
		/// </summary>
		public List<Period> stopsPeriods = null, movesPeriods = null, ignitionPeriods = null, idleIgnitionPeriods = null;
		public List<RFIDPeriods> driversPeriods = null;
		public List<GeoZoneVisit> geozonesPeriods = null;
		/// <summary>
		/// Filled through the out parameter of FuelDistributionReport.getReport; while null it lets
		/// both Count*FuelDistributions methods run.
		/// </summary>
		List<FuelDistributionOperation> distrOperations = null;
		public Fsensor fuelSensorDefault = null, refuelSensorDefault = null, fuelDistribSensorDefault = null;
		/// <summary>
		/// Default of 300 s, replaced in Initialize by the object's min_stop_time in minutes times
		/// 60, then by filter "1" if that is positive.
		/// </summary>
		public int minStopTimeSeconds = 300;		//5 минут
		public int minAlarmDurationSeconds = 0;
		public bool subtractDrains = false;
		public int minIntoZoneDurationSeconds = 0;      //минимальная продолжительность нахождения в зоне

		//кэш для данных датчиков, чтобы не загружать один и тот же датчик несколько раз
		public Hashtable sensorCache = new Hashtable();
		public Hashtable sensorReportCache = new Hashtable();

		/// <summary>
		/// Loaded once for the "addequip" sensor in CountDrainsAndRefuelings and shared by every
		/// fuel sensor passed to getDrains.
		/// </summary>
		public ApiRepDI additSensPeriodsFordDrains = null;
		/// <summary>
		/// Raw motohours response kept because getDrains takes it directly; ignitionPeriods is
		/// derived from its Igns list.
		/// </summary>
		public ApiRepDI ignPeriodsSource = null;
		public RepProbeg repProbeg = null;

		public AgroReportItems agroItems = new AgroReportItems();

		/// <summary>
		/// Initialize reads the object property defaults before ParseFiltersForReports runs, so
		/// filter values override them.
		/// </summary>
		public ReportHelper(ReportSettings settings, FObject obj, fmSession sess)
		{
			start = settings.from;
			stop = settings.to;
			this.obj = obj;
			this.sess = sess;
			this.settings = settings;
			worker = obj.reports_manager.LocalWorker;
			Initialize();
		}

		/// <summary>
		/// For each main period, adds the overlap with each internal period. The result is ordered
		/// by main period, then internal period, and is neither sorted nor merged. Example: main
		/// 10:00–12:00 with internal 11:00–13:00 gives 11:00–12:00 (fourth branch); internal
		/// 09:00–10:30 gives 10:00–10:30 (third branch); internal 10:30–11:00 is added as the same
		/// object. Null lists or any exception end the loop and return what was collected so far.
		/// </summary>
		public static List<Period> getIntersectsPeriods(List<Period> periodsMain, List<Period> periodsInternal)
        {
			List<Period> ret = new List<Period>();
			try
			{
				foreach(Period periodMain in periodsMain)
                {
					foreach(Period periodInternal in periodsInternal)
                    {
						//если другой период внутри первого	или совпадает полностью
						if (periodInternal.start >= periodMain.start && periodInternal.stop <= periodMain.stop)
						{
							// The internal period object itself is added, not a copy.
							ret.Add(periodInternal);
						}
						//если первый период внутри второго
						else if (periodMain.start >= periodInternal.start && periodMain.stop <= periodInternal.stop)
                        {
							// The whole main period is the overlap, so no further internal periods
							// are compared against it.
							ret.Add(periodMain);
							break;
                        }
						//если первый период левее второго
						else if (
							periodInternal.start < periodMain.start
							&& periodInternal.stop < periodMain.stop
							&& periodInternal.stop >= periodMain.start)
                        {
							// Includes internal.stop == main.start, which yields a zero-length
							// period at main.start.
							ret.Add(new Period()
							{
								start = periodMain.start,
								stop = periodInternal.stop
							});
						}
						//если первый период правее второго
						else if (
							periodInternal.start < periodMain.stop
							&& periodInternal.stop > periodMain.stop)
                        {
							ret.Add(new Period()
							{
								start = periodInternal.start,
								stop = periodMain.stop
							});
						}
						//если пересечения нет
						else
                        {

                        }
					}
                }
			}
			catch
            {

            }
			return ret;
        }

		//настройки для отчетов

		//параметры фильтрации, которые можно выставить из доп. настроек в отчетах или фильтров в конструкторе отчетов
		void ParseFiltersForReports()
		{
			// No filters means the defaults from Initialize stay in place.
			if (settings.filters == null || settings.filters.Count == 0) return;
			foreach (Filter f in settings.filters)
            {
				try
				{
					// Ids are strings "1"–"7"; any other id is ignored. A conversion failure is
					// logged through AddError with the filter's sysName and value, and the
					// remaining filters are still processed.
					switch(f.id)
                    {
						case "1":							//минимальная длина остановки
							int minStopTime = Convert.ToInt32(f.value);
							// Zero or negative values are ignored here, keeping the
							// property-derived minimum.
							if (minStopTime > 0) minStopTimeSeconds = minStopTime;
							break;
						case "2":							//минимальная длина тревоги
							int minAlarmDuration = Convert.ToInt32(f.value);
							// Unlike filter "1", any value is taken, including zero.
							minAlarmDurationSeconds = minAlarmDuration;
							break;
						case "3":							//не учитывать сливы
							bool subtr = Convert.ToBoolean(f.value);
							subtractDrains = subtr;
							break;
						case "4":							//минимальная длина захода в зону
							int minIntoZoneDuration = Convert.ToInt32(f.value);
							minIntoZoneDurationSeconds = minIntoZoneDuration;
							break;
						case "5":							//не учитывать заезды по одному следу
							bool disableAgroOverlay = Convert.ToBoolean(f.value);
							agroItems.disableAgroZonesTrackOverlay = disableAgroOverlay;
							break;
						case "6":							//минимальная заполненность агрозоны
							int minAgroSquarePercentage = Convert.ToInt32(f.value);
							agroItems.minAgrozonesSquarePercent = minAgroSquarePercentage;
							break;
						case "7":							//минимальное время между двумя заездами
							int minSecondsBetweenAgroZones = Convert.ToInt32(f.value);
							agroItems.minSecondsBetweenAgroZonesVisits = minSecondsBetweenAgroZones;
							break;
					}
				}
				catch(Exception)
                {
					obj.reports_manager.LocalWorker.AddError("ParseFiltersForReports", f.sysName, f.value);
                }
            }
		}

		/// <summary>
		/// Sensors are resolved once here; a null sensor makes the matching loaders below return
		/// without doing anything.
		/// </summary>
		private void Initialize()
        {
			gpsSens = obj.reports_manager.getSensor4Report("gps");
			ignSens = obj.reports_manager.getSensor4Report("motohours");
			speedSens = obj.sensorManager.getSensor("speed");
			gsmSens = obj.sensorManager.getSensor("gsm");
			intPwr = obj.sensorManager.getSensor("intpwr");
			extPwr = obj.sensorManager.getSensor("extpwr");

			agroItems.trailerWorkSens = obj.reports_manager.getSensor4Report("trailerwork");

			//длина остановки по умолчанию
			try
            {
				// Minutes to seconds, e.g. "10" gives 600. checked turns an overflowing product
				// into an exception, and that or a non-convertible value falls back to 300.
				minStopTimeSeconds = checked(Convert.ToInt32(obj.ObjectProperties["min_stop_time"]) * 60);
            }
			catch
            {
				minStopTimeSeconds = 300;
            }
			fma = new FMAclient(obj.reports_manager.LocalWorker, obj.CompanyId, sess.Lang);

			fuelDistribSensorDefault = obj.reports_manager.getFuelDistribSensorPrior();
			fuelSensorDefault = obj.reports_manager.getSensor4Report("fuel");
			refuelSensorDefault = obj.reports_manager.getSensor4Report("fuelings");
			// Loaded before the filters are parsed so that the filters run last and override
			// earlier settings.
			LoadDrivers();
			ParseFiltersForReports();
		}
		void LoadDrivers()
        {
			selectedDrivers = new List<fmDriver>();
			// An empty list is treated by CountAllDriversPeriods as "no driver filter".
			if (settings.driverUids == null || settings.driverUids.Count == 0) return;
			selectedDrivers = fmDriver.LoadByIds(obj.reports_manager.LocalWorker, settings.driverUids);
        }
		
		/// <summary>
		/// Fills both ignPeriodsSource and ignitionPeriods, converting each RepDIon's dt/endDT into
		/// a Period; the request passes the session time zone as dtz.
		/// </summary>
		public void GetIgnPeriods()
        {
			if (ignSens == null) return;
			if (ignitionPeriods != null) return;
			ignPeriodsSource = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());
			ignitionPeriods = new List<Period>();
			foreach (RepDIon di in ignPeriodsSource.Igns) ignitionPeriods.Add(new Period() { start = di.dt, stop = di.endDT });
		}

		/// <summary>
		/// dataSourceIndex only affects the cache key; every index requests the same sensor over
		/// the same window, so each index gets its own copy.
		/// </summary>
		public void GetIgnChart(int dataSourceIndex)
        {
			if (ignSens == null) return;
			string cacheId = ignSens.sensor_id.ToString() + "-" + "ign" + "-" + dataSourceIndex.ToString();
			if (sensorCache.ContainsKey(cacheId)) return;
			ApiParamValues ignVals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), ignSens);
			SensorCacheData c = new SensorCacheData() { sensorChart = ignVals };
			sensorCache[cacheId] = c;
		}
		/// <summary>
		/// The same load-once pattern as GetIgnChart, applied to the speed sensor; the GPS, GSM and
		/// power chart loaders below repeat it.
		/// </summary>
		public void GetSpeedChart(int dataSourceIndex)
        {
			if (speedSens == null) return;
			string cacheId = speedSens.sensor_id.ToString() + "-" + "speed" + "-" + dataSourceIndex.ToString();
            if (sensorCache.ContainsKey(cacheId)) return;
			ApiParamValues speedVals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), speedSens);
			SensorCacheData c = new SensorCacheData() { sensorChart = speedVals };
			sensorCache[cacheId] = c;
		}
		public void GetGPSChart(int dataSourceIndex)
        {
			if (gpsSens == null) return;
			string cacheId = gpsSens.sensor_id.ToString() + "-" + "gps" + "-" + dataSourceIndex.ToString();
            if (sensorCache.ContainsKey(cacheId)) return;
			ApiParamValues gpsVals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), gpsSens);
			SensorCacheData c = new SensorCacheData() { sensorChart = gpsVals };
			sensorCache[cacheId] = c;
		}
		public void GetGSMChart(int dataSourceIndex)
        {
			if (gsmSens == null) return;
		    string cacheId = gsmSens.sensor_id.ToString() + "-" + "gsm" + "-" + dataSourceIndex.ToString();
            if (sensorCache.ContainsKey(cacheId)) return;
			ApiParamValues gsmVals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), gsmSens);
			SensorCacheData c = new SensorCacheData() { sensorChart = gsmVals };
			sensorCache[cacheId] = c;
		}
		public void GetExtPwrChart(int dataSourceIndex)
        {
			if (extPwr == null) return;
			string cacheId = extPwr.sensor_id.ToString() + "-" + "extpwr" + "-" + dataSourceIndex.ToString();
            if (sensorCache.ContainsKey(cacheId)) return;
			ApiParamValues extVals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), extPwr);
			SensorCacheData c = new SensorCacheData() { sensorChart = extVals };
			sensorCache[cacheId] = c;
		}
		public void GetIntPwrChart(int dataSourceIndex)
        {
			if (intPwr == null) return;
            string cacheId = intPwr.sensor_id.ToString() + "-" + "intpwr" + "-" + dataSourceIndex.ToString();
            if (sensorCache.ContainsKey(cacheId)) return;
            ApiParamValues intVals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), intPwr);
            SensorCacheData c = new SensorCacheData() { sensorChart = intVals };
            sensorCache[cacheId] = c;
        }

		//сведения про остановки
		void GetStops()
        {
			// Stops are requested with minStopTimeSeconds in the query and filtered again with the
			// same threshold; once cached, later changes to the threshold are not applied.
			if(apiStops == null)
            {
				apiStops = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + minStopTimeSeconds.ToString() + ";dtz=" + sess.Time_zone.ToString());
				apiStops.filterByMinTime(minStopTimeSeconds);
            }
        }
		//получить периоды просто движения и остановок
		public void GetMovesAndStopsPeriods()
        {
			GetStops();
			if(stopsPeriods == null || movesPeriods == null)
            {
				// Splits the manager's periods by name: "Moving" goes to movesPeriods and every
				// other name to stopsPeriods, keeping the name.
				List<ReportsManager.Periods> mvPeriods = obj.reports_manager.getMovesAndStopsPeriods(start, stop, apiStops);
				stopsPeriods = new List<Period>();
				movesPeriods = new List<Period>();
				foreach(ReportsManager.Periods p in mvPeriods)
                {
					if (p.name == "Moving") movesPeriods.Add(new Period() { start = p.begin, stop = p.end, name = p.name });
					else stopsPeriods.Add(new Period() { start = p.begin, stop = p.end, name = p.name });
				}
           }
		}
        /// <summary>
        /// Loads each fuel sensor under data source index 0, which also builds its refuel entry
        /// with drains.
        /// </summary>
        public void GetFuelDataForAllSensors()
        {
			List<Fsensor> fuelSensors = obj.reports_manager.getSensorList4Report("fuel");
			foreach(Fsensor fs in fuelSensors)
            {
				GetFuelData(fs, 0);
            }
        }
		/// <summary>
		/// Despite the local name, the sensor list comes from reportType, and reportType is also
		/// the kind part of each cache key.
		/// </summary>
		public void GetDataForAllSensorsByReportType(string reportType, bool needCountPeriodsWork)
        {
			List<Fsensor> fuelSensors = obj.reports_manager.getSensorList4Report(reportType);
			foreach (Fsensor fs in fuelSensors)
			{
				GetDataForSensor(fs, 0, reportType, needCountPeriodsWork);
			}
		}

		public void GetRefuelingsDataForAllSensors()
		{
			List<Fsensor> fuelSensors = obj.reports_manager.getSensorList4Report("fuel");
			foreach (Fsensor fs in fuelSensors)
			{
				GetRefuelingData(fs, 0);
			}
		}

		/// <summary>
		/// Writes a "fuel" entry. For non-DRT sensors it also writes a "refuel" entry with drains
		/// and refuelings, reusing the same values so no second request is made. A DRT sensor is
		/// requested as "graphrt_distr" without dtz and gets no sensorChart.
		/// </summary>
		internal void GetFuelData(Fsensor fuelSens, int dataSourceIndex)
        {
			if (sensorCache.ContainsKey(fuelSens.sensor_id.ToString() + "-" + "fuel" + "-" + dataSourceIndex.ToString())) return;
			ApiParamValues vals = null;
			if (fuelSens.isFuelDRT())
				vals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graphrt_distr", "graphrt_distr", fuelSens);
			else
				vals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), fuelSens);

			SensorCacheData c = new SensorCacheData() { sensorVals = vals, sensor = fuelSens };
			if (!fuelSens.isFuelDRT()) c.sensorChart = vals;
			sensorCache[fuelSens.sensor_id.ToString() + "-" + "fuel" + "-" + dataSourceIndex.ToString()] = c;
			if (!fuelSens.isFuelDRT())
            {
				// An existing refuel entry is kept; only the fuel entry has been refreshed above.
				if (sensorCache.ContainsKey(fuelSens.sensor_id.ToString() + "-" + "refuel" + "-" + dataSourceIndex.ToString())) return;
				SensorCacheData d = new SensorCacheData() { sensorVals = vals, sensor = fuelSens };
				d.sensorChart = vals;
				CountDrainsAndRefuelings(fuelSens, vals, ref d);
				d.needEqualsFuelLevelOnPrevPeriod = IsNeedEqualsFuelLevel(fuelSens);
				sensorCache[fuelSens.sensor_id.ToString() + "-" + "refuel" + "-" + dataSourceIndex.ToString()] = d;
            }
		}
		

		//получить данные с датчика за период
		internal void GetDataForSensor(Fsensor sens, int dataSourceIndex, string reportType, bool needCountPeriods)
        {
			// Key example: sensor 42, reportType "temp", index 0 gives "42-temp-0".
			string cacheId = sens.sensor_id.ToString() + "-" + reportType + "-" + dataSourceIndex.ToString();
			if (sensorCache.ContainsKey(cacheId)) return;
			ApiParamValues vals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), sens);
			SensorCacheData c = new SensorCacheData() { sensorVals = vals, sensor = sens, sensorChart = vals };
			if (needCountPeriods)
            {
				// The as cast gives null if the periods request returns some other type, leaving
				// discreteSensorPeriods empty.
				c.discreteSensorPeriods = obj.reports_manager.getReportData(start, stop, "periods", "periods;dtz=" + sess.Time_zone.ToString(),sens) as ApiRepDI;
			}
			sensorCache[cacheId] = c;
		}
		/// <summary>
		/// Unlike GetFuelData, this does not check isFuelDRT; it always requests "graph" values.
		/// </summary>
		internal void GetRefuelingData(Fsensor fuelSens, int dataSourceIndex)
        {
			if (sensorCache.ContainsKey(fuelSens.sensor_id.ToString() + "-" + "refuel" + "-" + dataSourceIndex.ToString())) return;
			ApiParamValues refuelVals = null;
			refuelVals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), fuelSens);
			SensorCacheData c = new SensorCacheData() { sensorVals = refuelVals, sensor = fuelSens };
			c.sensorChart = refuelVals;
			CountDrainsAndRefuelings(fuelSens, refuelVals, ref c);
			c.needEqualsFuelLevelOnPrevPeriod = IsNeedEqualsFuelLevel(fuelSens);
			sensorCache[fuelSens.sensor_id.ToString() + "-" + "refuel" + "-" + dataSourceIndex.ToString()] = c;
		}

		//для отчетов по датчикам
		internal void GetFuelData(DataSource dataSource)
		{
			Fsensor fs = GetFuelSensorForDataSource(dataSource);
			if (fs == null) return;
			GetFuelData(fs, dataSource.index);
		}
		internal void GetRefuelData(DataSource dataSource)
        {
			Fsensor fs = GetRefuelingSensorForDataSource(dataSource);
			if (fs == null) return;
			GetRefuelingData(fs, dataSource.index);
		}

		/// <summary>
		/// Reads the sensor's equateFuelLevels property; Convert.ToBoolean accepts "true"/"false"
		/// in any letter case, and an empty or unparsable value gives false.
		/// </summary>
		bool IsNeedEqualsFuelLevel(Fsensor sens)
        {
			bool need = false;
			string prop = sens.getSensorsProperty("equateFuelLevels");
			try
			{
				if (!string.IsNullOrEmpty(prop)) need = Convert.ToBoolean(prop);
            }
			catch
            {

            }
			return need;
        }
		internal void GetRefuelingData(DataSource dataSource)
        {
			Fsensor fs = GetRefuelingSensorForDataSource(dataSource);
			if (fs == null) return;
			GetRefuelingData(fs, dataSource.index);
        }

		/// <summary>
		/// The combined list refuelingsAndDrains doubles as the guard, so this runs once per cache
		/// entry. Ignition periods, the track and stops are loaded first because getDrains and
		/// getRefuelings take them as inputs.
		/// </summary>
		internal void CountDrainsAndRefuelings(Fsensor sens, ApiParamValues fuelVals, ref SensorCacheData cache)
        {
			if (cache.refuelingsAndDrains != null) return;
			
			GetIgnPeriods();
			GetTrack();
			GetStops();

			Fsensor fs = obj.reports_manager.getSensor4Report("addequip");
			// One request for the "addequip" sensor is shared by every fuel sensor.
			if (fs != null && additSensPeriodsFordDrains == null) additSensPeriodsFordDrains = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), fs);
			List<RefulDrain> drains = obj.reports_manager.getDrains(sens, fuelVals, ignPeriodsSource, track, apiStops, additSensPeriodsFordDrains);
			List<RefulDrain> refuelings = obj.reports_manager.getRefuelings(sens, fuelVals, track, apiStops);

			List<RefulDrain> refulDrains = new List<RefulDrain>();
			refulDrains.AddRange(drains);
			refulDrains.AddRange(refuelings);
			// The merged list is ordered by start_dt before the manager filters all three lists by
			// ref.
			refulDrains = refulDrains.OrderBy(x => x.start_dt).ToList();
			obj.reports_manager.filterDrainsAndRefuelings(ref refulDrains, ref drains, ref refuelings);
			refulDrains = obj.reports_manager.splitRefulDrainsByDays(refulDrains, sess.Time_zone, fuelVals);
			// After the split by days in the session time zone, entries whose value is not
			// positive are dropped from the combined list only; cache.drains and cache.refuelings
			// keep the unsplit filtered lists.
			refulDrains = refulDrains.Where(x => x.value > 0.0).ToList();

			cache.drains = drains;
			cache.refuelings = refuelings;
			cache.refuelingsAndDrains = refulDrains;
		}
		/// <summary>
		/// Runs the distribution report for this object alone, then gives every distribution sensor
		/// a "&lt;id&gt;-distr-0" entry holding its own operations. The inner
		/// CountFuelDistributions call finds distrOperations already set, so its
		/// CountAllFuelDistributions call returns at once.
		/// </summary>
		public void CountAllFuelDistributions()
        {
			if (distrOperations != null) return;
			ObjectsManager om = new ObjectsManager(obj.reports_manager.LocalWorker, new List<ulong>() { obj.oid }, sess.Lang);
			om.SetWorkReports();

			FuelDistributionReport.getReport(obj.reports_manager.LocalWorker,
				start, stop,
				obj.oid, sess,
				new Structure(),
				om,
				false, false, false,
				true, true, false,
				out distrOperations);
			List<Fsensor> sensors = obj.reports_manager.getFuelDistribSensor();
			foreach (Fsensor sens in sensors)
			{
				string cacheId = string.Format("{0}-distr-{1}", sens.sensor_id, 0);
				// The Hashtable indexer returns null for a missing key, so as gives null and a new
				// entry is created.
				SensorCacheData c = sensorCache[cacheId] as SensorCacheData;
				if(c == null)
                {
					c = new SensorCacheData();
					c.sensor = sens;
					sensorCache[cacheId] = c;
                }
				if (c.distrOperations == null) CountFuelDistributions(c.sensor, new Period() { start = start, stop = stop }, ref c);
            }
		}
		/// <summary>
		/// Shares the distrOperations guard with CountAllFuelDistributions, so whichever runs first
		/// fixes the operations list; the two differ in one getReport flag.
		/// </summary>
		public void CountDefaultSensorFuelDistributions()
		{
			if (distrOperations != null) return;
			ObjectsManager om = new ObjectsManager(obj.reports_manager.LocalWorker, new List<ulong>() { obj.oid }, sess.Lang);
			om.SetWorkReports();

			FuelDistributionReport.getReport(obj.reports_manager.LocalWorker,
				start, stop,
				obj.oid, sess,
				new Structure(),
				om,
				false, false, false,
				false, true, false,
				out distrOperations);
			List<Fsensor> sensors = obj.reports_manager.getFuelDistribSensor();
			// Without a default sensor the operations stay loaded, but no cache entry is created.
			if (fuelDistribSensorDefault == null) return;
			string cacheId = string.Format("{0}-distr-{1}", fuelDistribSensorDefault.sensor_id, 0);
			SensorCacheData c = sensorCache[cacheId] as SensorCacheData;
			if (c == null)
			{
				c = new SensorCacheData();
				c.sensor = fuelDistribSensorDefault;
				sensorCache[cacheId] = c;
			}
			if (c.distrOperations == null) CountFuelDistributions(c.sensor, new Period() { start = start, stop = stop }, ref c);
		}
		/// <summary>
		/// Filters the shared operations by sensor_id; reportPeriod is not consulted.
		/// </summary>
		internal void CountFuelDistributions(Fsensor sens, Period reportPeriod, ref SensorCacheData cache)
		{
			if (cache.distrOperations != null) return;
			CountAllFuelDistributions();
			cache.distrOperations = distrOperations.Where(x => x.sensorId == sens.sensor_id).ToList();
		}
		/// <summary>
		/// Collects RFID periods from every rfid sensor, resolves driver names once per
		/// "&lt;companyId&gt;:&lt;rfid&gt;" key, keeps only selected drivers when any are selected,
		/// drops periods without a name and sorts by start.
		/// </summary>
		public void CountAllDriversPeriods()
        {
			if (driversPeriods != null) return;
			List<Fsensor> rfidSensors = obj.reports_manager.getSensorList4Report("rfid");
			driversPeriods = new List<RFIDPeriods>();
			Hashtable ht = new Hashtable();
			foreach (Fsensor rfidSens in rfidSensors)
			{
				List<RFIDPeriods> driverPeriodsOneSensor = (List<RFIDPeriods>)obj.reports_manager.getReportData(start, stop, "periods", "periods", rfidSens);
				if (driverPeriodsOneSensor == null)
				{
					continue;
				}
				if (driverPeriodsOneSensor.Count == 0)
				{
					continue;
				}
				foreach (RFIDPeriods rfidPer in driverPeriodsOneSensor)
				{
					string hashKey = string.Format("{0}:{1}", obj.CompanyId, rfidPer.rfid);
					if (ht.ContainsKey(hashKey)) rfidPer.fio = ht[hashKey].ToString();
					else
					{
						rfidPer.fio = fmDriver.getNameByRFID(obj.reports_manager.LocalWorker, rfidPer.rfid, obj.CompanyId, true);
						ht[hashKey] = rfidPer.fio;
					}
					// The name lookup above already ran, so skipped periods still fill the local
					// name cache.
					if(selectedDrivers != null && selectedDrivers.Count > 0)
                    {
						if(selectedDrivers.Where(x => x.RFID == rfidPer.rfid && x.Company_id == obj.CompanyId).Count() == 0)
                        {
							continue;
                        }
                    }
					if (!string.IsNullOrEmpty(rfidPer.fio))
					{
						driversPeriods.Add(rfidPer);
					}
				}
			}
			driversPeriods = driversPeriods.OrderBy(x => x.start).ToList();
		}
		/// <summary>
		/// The company comes from the object's group; if that gives 0, it is looked up from the
		/// session's current company. A null culture list becomes empty.
		/// </summary>
		List<fmAgriculture> GetAgroCultures()
        {
			ulong company_id = WebStatic.getCompanyIdByObjectGroupId(obj.reports_manager.LocalWorker, obj.group_id);
			if (company_id == 0) company_id = WebStatic.getCompanyIdByUserId(obj.reports_manager.LocalWorker, sess.Current_company);
			List<fmAgriculture> cultures = WebStatic.getAgricultureList(obj.reports_manager.LocalWorker, company_id);
			if (cultures == null) cultures = new List<fmAgriculture>();
			return cultures;
        }
		/// <summary>
		/// Loads once; with no trailer work sensor, trailerSensorPeriods stays null and agro
		/// entrances are not intersected.
		/// </summary>
		public void CountTrailerSensorPeriods()
        {
			if (agroItems.trailerWorkSens == null) return;
			if (agroItems.trailerSensorPeriods != null) return;
			ApiRepDI trailerPeriods = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), agroItems.trailerWorkSens);
            agroItems.trailerSensorPeriods = new List<Period>();
			foreach (RepDIon periods in trailerPeriods.Igns) agroItems.trailerSensorPeriods.Add(new Period() { start = periods.dt, stop = periods.endDT });
		}
		/// <summary>
		/// For each culture's geozones, turns track entrances into visits, joins visits closer than
		/// minSecondsBetweenAgroZonesVisits, then fills the trailer, distance and worked square.
		/// Visits are finally kept only if they last at least minIntoZoneDurationSeconds and reach
		/// minAgrozonesSquarePercent, and are sorted by start.
		/// </summary>
		public void CountAgrozonesPeriods()
        {
			if (agroItems.agroZonesVisits != null) return;
			agroItems.agroZonesVisits = new List<AgroZoneVisit>();
			GetTrack();
			CountTrailerSensorPeriods();
			List<fmAgriculture> cultures = GetAgroCultures();
            foreach (fmAgriculture agro in cultures)
            {
                foreach (ulong geoZoneUid in agro.GeoZones)
                {
					fmGeoZone gz = new fmGeoZone(obj.reports_manager.LocalWorker, geoZoneUid, true);
					// Zones that load with geo_id 0 are skipped.
					if (gz == null || gz.geo_id == 0) continue;
					List<Period> entrances = Period.ConvertFrom(gz.getZoneEntrances(track));
					// With trailer periods present, only the time the trailer sensor was on counts
					// as being in the zone.
					if(agroItems.trailerSensorPeriods != null && agroItems.trailerSensorPeriods.Count > 0) entrances = getIntersectsPeriods(entrances, agroItems.trailerSensorPeriods);
					List<AgroZoneVisit> entrancesAgro = new List<AgroZoneVisit>();
					foreach(Period enter in entrances)
                    {
						// geo_length is divided by 10000 into the hectare field, e.g. 25000 gives
						// 2.5.
						AgroZoneVisit visit = new AgroZoneVisit()
						{
							cultureName = agro.Name,
							geoZone = gz,
							period = new Period() { start = enter.start, stop = enter.stop },
							geoZoneSquareHa = gz.geo_length / 10000.0
						};
						entrancesAgro.Add(visit);
                    }
					// Joining is done per geozone, before the results are added to the shared
					// list.
					entrancesAgro = AgroZoneVisit.JoinByMinTime(agroItems.minSecondsBetweenAgroZonesVisits, entrancesAgro);

					foreach (AgroZoneVisit azv in entrancesAgro)
                    {
						azv.trailer = WebStatic.getTrailerObjectOnDate(obj.reports_manager.LocalWorker, obj, azv.period.start, azv.period.stop);
						// CountDistance and CountWorkedSquare receive this helper, so they can use
						// its track and settings.
						azv.CountDistance(this);
						azv.CountWorkedSquare(this);
						agroItems.agroZonesVisits.Add(azv);
					}
                }
            }
			agroItems.agroZonesVisits = agroItems.agroZonesVisits.Where(x => x.period.Duration.TotalSeconds >= minIntoZoneDurationSeconds && x.workedSquarePercent >= agroItems.minAgrozonesSquarePercent).OrderBy(x => x.period.start).ToList();
		}
		/// <summary>
		/// Cuts the loaded track to the period and converts its distance by /1000, e.g. 12500 gives
		/// 12.5. It returns 0 when the track is not loaded or is empty, and does not load the track
		/// itself.
		/// </summary>
		public double GetDistanceByPeriod(Period period)
        {
			double r = 0.0;
			if (track == null || track.coords.Count == 0) return r;
			ApiTrack tr = obj.reports_manager.filterTrackByPeriod(track, period.start, period.stop, false);
			r = tr.CountDistance() / 1000.0;
			return r;
        }
		public void CountAllGeozonesPeriods()
        {
			if (geozonesPeriods != null) return;
			// With no zones selected, geozonesPeriods stays null, so callers must expect null as
			// well as an empty list.
			if (settings.zonesUids == null || settings.zonesUids.Count == 0) return;
			geozonesPeriods = new List<GeoZoneVisit>();
			GetTrack();
			List<fmGeoZone> gzs = fmGeoZone.GetList(obj.reports_manager.LocalWorker, settings.zonesUids);
			foreach(fmGeoZone gz in gzs)
            {
				List<PeriodsWithDist> zoneEntrances = gz.getZoneEntrances(track);
				geozonesPeriods.AddRange(GeoZoneVisit.GetFromEntrancesList(zoneEntrances, gz));
			}
			// Visits shorter than minIntoZoneDurationSeconds are dropped, and the rest are sorted
			// across all zones by start time.
			geozonesPeriods = geozonesPeriods.Where(x => x.period.Duration.TotalSeconds >= minIntoZoneDurationSeconds).
				OrderBy(x => x.period.start).ToList();
        }

		/// <summary>
		/// Clips each period to [start, stop]. Window 10:00–12:00: 09:00–11:00 becomes 10:00–11:00;
		/// 09:00–10:00 shrinks to zero length and is dropped; an originally zero-length 11:00–11:00
		/// is kept.
		/// </summary>
		public static List<Period> truncatePeriods(List<Period> periods, DateTime start, DateTime stop)
        {
			List<Period> ret = new List<Period>();
			//предполагается, что периоды упорядочены по возрастанию
            foreach(Period per in periods)
            {
				//если период нужно отбросить
				if (per.stop < start) continue;
				// The break relies on ascending order; an unsorted list can lose later periods
				// that fall inside the window.
				if (per.start > stop) break;
				DateTime s = per.start, e = per.stop;
				bool b = s == e;
				if (s < start) s = start;
				if (e > stop) e = stop;
				if (s == e && !b) continue;
				// Reached only for a period whose start is after its stop.
				if (s > e) continue;
				ret.Add(new Period() { start = s, stop = e, name = per.name });
            }
			return ret;
        }

		/// <summary>
		/// Keeps points whose time falls in [start, stop] and assumes ascending times. With
		/// needEqualByPrevPeriod, the first kept point gets the value of the point before it,
		/// carrying the level over from the earlier period. Example: 09:58=50 and 10:01=48 with a
		/// start of 10:00 gives 10:01=50.
		/// </summary>
		public static ApiParamValues TruncatePointsByPeriod(ApiParamValues vals, DateTime start, DateTime stop, bool needEqualByPrevPeriod = false)
        {
			ApiParamValues ret = new ApiParamValues() { vals = new List<ValuePoint>() };
			if (vals == null || vals.vals.Count == 0) return ret;
			ret.oid = vals.oid;
			bool needEqual = true;
			for(int i = 0; i < vals.vals.Count; i++)
            {
				if (vals.vals[i].time < start) continue;
				if (vals.vals[i].time > stop) break;
				if(needEqualByPrevPeriod)
                {
					if(needEqual)
                    {
						needEqual = false;
						// If the first point in range is also the first point overall, there is no
						// previous value and the point is kept as is.
						if (i > 0)
						{
							ret.vals.Add(new ValuePoint() { time = vals.vals[i].time, val = vals.vals[i - 1].val });
							continue;
						};
                    }
                }
				ret.vals.Add(vals.vals[i]);
            }
			return ret;
        }
		/// <summary>
		/// Without a GPS sensor the track stays null; the track request passes no dtz.
		/// </summary>
		public void GetTrack()
        {
			if (gpsSens == null) return;
			if (track == null) track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
		}
		/// <summary>
		/// Idle periods are stops during which ignition was on. If ignitionPeriods is null, the
		/// intersection helper returns an empty list.
		/// </summary>
		internal void GetIdlePeriods()
        {
			GetIgnPeriods();
			GetMovesAndStopsPeriods();
			if (idleIgnitionPeriods == null) idleIgnitionPeriods = getIntersectsPeriods(stopsPeriods, ignitionPeriods);
		}
		/// <summary>
		/// Each DataSource calls back into this helper, so data already cached by earlier sources
		/// is reused.
		/// </summary>
		public void PrepareDataForReport(List<DataSource> dataSources)
        {
			foreach (DataSource ds in dataSources)
			{
				ds.PrepareDataForReport(this);
			}
		}

		/// <summary>
		/// Only data source index 0 maps to a sensor; any other index gives null, and the callers
		/// then load nothing.
		/// </summary>
		public Fsensor GetFuelSensorForDataSource(DataSource dataSource)
        {
			Fsensor ret = null;
			if(dataSource.index == 0)
            {
				ret = obj.reports_manager.getSensor4Report("fuel");
            }
			return ret;
        }
		public Fsensor GetFuelDistribSensorForDataSource(DataSource dataSource)
		{
			Fsensor ret = null;
			if (dataSource.index == 0)
			{
				ret = obj.reports_manager.getFuelDistribSensorPrior();
			}
			return ret;
		}
		public Fsensor GetRefuelingSensorForDataSource(DataSource dataSource)
        {
			Fsensor ret = null;
			if (dataSource.index == 0)
			{
				ret = obj.reports_manager.getSensor4Report("fuelings");
			}
			return ret;
		}
	}
}
