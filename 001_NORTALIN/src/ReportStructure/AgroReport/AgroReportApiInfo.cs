/*
 * Data contracts for an agricultural work report: the tracked object, per-period run and work
 * figures with a per-zone breakdown, zone visits with speed alarms, and harvester unload and
 * transport operations. Ratio properties on ReportPeriodWorkInfoApi are worked out on each read
 * from raw fuel, distance, duration and area, so callers fill only the raw values. Totals are
 * built bottom-up: ReportPeriodApi.CountTotalZonesInfo sums a period's zones, then
 * AgroReportApiInfo.CountTotalPeriodsInfo sums the periods, reading each period's zone totals and
 * cost sums, so the zone step must run first. Dates are held as DateTime fields and serialized as
 * strings in WebStatic.datePatt.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using NORTALIN.Web;

namespace NORTALIN.ReportStructure.AgroReport
{
	[DataContract]
	public class ReportObjectInfoApi
	{
		[DataMember]
		public UInt64 objectID { get; set; } = 0;
		[DataMember]
		public string objectName { get; set; } = "";
		[DataMember]
		public string stateNumber { get; set; } = "";
		[DataMember]
		public string IMEI { get; set; } = "";
		/// <summary>
		/// These flags have no DataMember, so the serializer leaves them out. They start as true.
		/// </summary>
		public bool hasGPS = true;
		public bool hasSchedules = true;
		public bool hasAgroCultures = true;
	}

	
	/// <summary>
	/// Holds the work figures for one span. The ratio properties have empty setters, so any value
	/// written to them, including by deserialization, is dropped and worked out again on the next
	/// read.
	/// </summary>
	public class ReportPeriodWorkInfoApi
	{
		[DataMember]
		public double fuelPer100Km { get { return this.distance > 0 ? Math.Round(this.fuel * 100 / this.distance, 2) : 0; } set { } }
		[DataMember]
		public double fuelPer1Hour { get { return this.durationHours > 0 ? Math.Round(this.fuel / (double)((double)this.durationHours), 2) : 0; } set { } }
		[DataMember]
		public double avgSpeed { get { return this.durationHours > 0 ? Math.Round(this.distance / (double)this.durationHours, 2) : 0; } set { } }
		[DataMember]
		public double squarePercent { get { return this._squarePercent; } set { if(double.IsNaN(value)) this._squarePercent = 0; else this._squarePercent = value; } }
		[DataMember]
		public double fuelPer1Ha { get { return this.square > 0 ? Math.Round(this.fuel / this.square, 2) : 0; } set { } }
		[DataMember]
		public double fuel { get; set; } = 0;
		[DataMember]
		public double durationHours { get; set; } = 0;
		/// <summary>
		/// This value has no DataMember, so it is not serialized and no ratio here reads it.
		/// </summary>
		public double moveHours { get; set; } = 0;
		[DataMember]
		public double distance { get; set; } = 0;
		[DataMember]
		public double square { get; set; } = 0;
		private double _squarePercent = 0;
		[DataMember]
		public double motoHours { get; set; } = 0;
	}

	[DataContract]
	public class ReportPeriodApi
	{
		/// <summary>
		/// These are the raw bounds. They stay DateTime.MinValue until set, and the string
		/// properties below only format or parse them.
		/// </summary>
		public DateTime start = DateTime.MinValue;
		public DateTime stop = DateTime.MinValue;
		[DataMember]
		public string startPeiod
		{
			get { return this.start.ToString(WebStatic.datePatt); }
			// Convert.ToDateTime parses with the current culture and throws FormatException on
			// text it cannot read.
			set { this.start = Convert.ToDateTime(value); }
		}
		[DataMember]
		public string stopPeiod
		{
			get { return this.stop.ToString(WebStatic.datePatt); }
			set { this.stop = Convert.ToDateTime(value); }
		}
		public string name { get; set; } = "";
		[DataMember]
		public double fuel { get; set; } = 0;
		[DataMember]
		public double motoHours { get; set; } = 0;
		[DataMember]
		public ReportPeriodWorkInfoApi runInfo = new ReportPeriodWorkInfoApi();
		[DataMember]
		public ReportPeriodWorkInfoApi workInfo = new ReportPeriodWorkInfoApi();
		[DataMember]
		public string trailerName { get; set; } = "";
		[DataMember]
		public double trailerWidth { get; set; } = 0;
		[DataMember]
		public UInt64 trailerId { get; set; }
		[DataMember]
		public List<ReportZoneApi> zonesInfo { get; set; } = new List<ReportZoneApi>();
		[DataMember]
		public ReportZoneApi totalZonesInfo { get; set; } = new ReportZoneApi();

		/// <summary>
		/// These fields are not serialized. After CountTotalZonesInfo they hold rate × worked
		/// hectares summed over zones, not a per-hectare rate. For example, rate 12 on 5 ha plus
		/// rate 10 on 3 ha gives 60 + 30 = 90.
		/// </summary>
		public double NormaFuelBy1Ha = 0;
		public double CostBy1Ha = 0;

		[DataMember]
		public string driverRfid { get; set; } = "";
		[DataMember]
		public string driverFIO { get; set; } = "";

		/// <summary>
		/// Adds onto totalZonesInfo, NormaFuelBy1Ha and CostBy1Ha without resetting them, so a
		/// second call doubles every sum. It must run once per period before CountTotalPeriodsInfo.
		/// </summary>
		public void CountTotalZonesInfo()
		{
			foreach(ReportZoneApi z in this.zonesInfo)
			{
				this.totalZonesInfo.workInfo.distance += z.workInfo.distance;
				this.totalZonesInfo.workInfo.durationHours += z.workInfo.durationHours;
				this.totalZonesInfo.workInfo.fuel += z.workInfo.fuel;
				this.totalZonesInfo.workInfo.square += z.workInfo.square;
				this.totalZonesInfo.workInfo.motoHours += z.workInfo.motoHours;
				this.totalZonesInfo.zoneInfo.square += z.zoneInfo.square;
				// Each zone overwrites the culture name, so the total keeps the last zone's name,
				// or "" when the list is empty.
				this.totalZonesInfo.zoneInfo.cultureName = z.zoneInfo.cultureName;
				this.NormaFuelBy1Ha += z.trailerNormaFuelBy1Ha * z.workInfo.square;
				this.CostBy1Ha += z.trailerCostBy1Ha * z.workInfo.square;
			}
			// With no zone area the percent keeps its earlier value. For example, 40 ha worked of
			// 50 ha of zones gives 80.
			if(this.totalZonesInfo.zoneInfo.square > 0)
				this.totalZonesInfo.workInfo.squarePercent = Math.Round(this.totalZonesInfo.workInfo.square / this.totalZonesInfo.zoneInfo.square * 100, 2);
			// Only the summed hours are rounded, to 2 decimals. The other sums keep full
			// precision.
			this.totalZonesInfo.workInfo.durationHours = Math.Round(this.totalZonesInfo.workInfo.durationHours, 2);
		}

	}

	[DataContract]
	public class ReportZoneInfoApi
	{
		[DataMember]
		public UInt64 id { get; set; } = 0;
		[DataMember]
		public string zoneName { get; set; } = "";
		[DataMember]
		public string cultureName { get; set; } = "";
		[DataMember]
		public double square { get; set; } = 0;
	}
	
	[DataContract]
	public class ReportZoneApi
	{
		[DataMember]
		public ReportZoneInfoApi zoneInfo { get; set; } = new ReportZoneInfoApi();
		[DataMember]
		public ReportPeriodWorkInfoApi workInfo = new ReportPeriodWorkInfoApi();
		[DataMember]
		public string trailerName { get; set; } = "";
		[DataMember]
		public double trailerWidth { get; set; } = 0;
		[DataMember]
		public UInt64 trailerId { get; set; } = 0;
		[DataMember]
		public double trailerMaxSpeed { get; set; } = 0;
		/// <summary>
		/// Per-hectare rates, not serialized. CountTotalZonesInfo weights them by the worked square
		/// of this zone.
		/// </summary>
		public double trailerNormaFuelBy1Ha = 0;
		public double trailerCostBy1Ha = 0;
		[DataMember]
		public List<ReportZoneVisitsApi> zoneVisits { get; set; } = new List<ReportZoneVisitsApi>();
	}
	
	[DataContract]
	public class ReportZoneVisitsApi
	{
		public DateTime startVisit = DateTime.MinValue;
		public DateTime stopVisit = DateTime.MinValue;
		[DataMember]
		public string start
		{
			get { return this.startVisit.ToString(WebStatic.datePatt); }
			set { this.startVisit = Convert.ToDateTime(value); }
		}
		[DataMember]
		public string stop
		{
			get { return this.stopVisit.ToString(WebStatic.datePatt); }
			set { this.stopVisit = Convert.ToDateTime(value); }
		}
		[DataMember]
		public ReportPeriodWorkInfoApi workInfo = new ReportPeriodWorkInfoApi();
		[DataMember]
		public List<ReportZoneAlarmApi> SpeedAlarms { get; set; } = new List<ReportZoneAlarmApi>();
	}

	[DataContract]
	public class ReportZoneAlarmApi
	{
		/// <summary>
		/// None of these three fields is serialized, and GetSpeedAlarms does not set them.
		/// </summary>
		public string trailerName;
		public string zoneName;
		public double trailerAllowedSpeed;
		public DateTime startAlarm = DateTime.MinValue;
		public DateTime stopAlarm = DateTime.MinValue;
		[DataMember]
		public string start
		{
			get { return this.startAlarm.ToString(WebStatic.datePatt); }
			set { this.startAlarm = Convert.ToDateTime(value); }
		}
		[DataMember]
		public string stop
		{
			get { return this.stopAlarm.ToString(WebStatic.datePatt); }
			set { this.stopAlarm = Convert.ToDateTime(value); }
		}
		[DataMember]
		public double maxSpeed { get; set; }
		[DataMember]
		public double distance { get; set; }
		/// <summary>
		/// Maps each SpeedAlarms entry from ReportsManager to a DTO with its max speed, bounds and
		/// distance. The distance is divided by 1000, so 2500 becomes 2.5.
		/// </summary>
		public static List<ReportZoneAlarmApi> GetSpeedAlarms(FMWork worker, double maxAllowedSpeed, ApiTrack track)
		{
			List<SpeedAlarms> AlarmsTrips = ReportsManager.GetSpeedAlarms(worker, track, maxAllowedSpeed);
			List<ReportZoneAlarmApi> res = new List<ReportZoneAlarmApi>();
			foreach(var alarm in AlarmsTrips)
			{
				res.Add(new ReportZoneAlarmApi() {
					maxSpeed = alarm.max_speed,
					startAlarm = alarm.start,
					stopAlarm = alarm.stop,
					distance = alarm.dist / 1000
				});
			}
			return res;
		}
	}

	[DataContract]
	public class AgroReportApiInfo
	{
		[DataMember]
		public ReportObjectInfoApi objectInfo { get; set; } = new ReportObjectInfoApi();
		[DataMember]
		public List<ReportPeriodApi> periodsInfo { get; set; } = new List<ReportPeriodApi>();
		[DataMember]
		public ReportPeriodApi totalPeriodsInfo { get; set; } = new ReportPeriodApi();

		/// <summary>
		/// Adds each period, including its zone totals and cost sums, onto totalPeriodsInfo without
		/// resetting it. The period bounds come from the arguments, not from the periods.
		/// </summary>
		public void CountTotalPeriodsInfo(DateTime startPeriod, DateTime stopPeriod)
		{
			foreach(var period in this.periodsInfo)
			{
				totalPeriodsInfo.fuel += period.fuel;
				totalPeriodsInfo.motoHours += period.motoHours;
				totalPeriodsInfo.runInfo.distance += period.runInfo.distance;
				totalPeriodsInfo.runInfo.durationHours += period.runInfo.durationHours;
				totalPeriodsInfo.runInfo.fuel += period.runInfo.fuel;
				totalPeriodsInfo.runInfo.motoHours += period.runInfo.motoHours;
				totalPeriodsInfo.workInfo.distance += period.workInfo.distance;
				totalPeriodsInfo.workInfo.durationHours += period.workInfo.durationHours;
				totalPeriodsInfo.workInfo.fuel += period.workInfo.fuel;
				totalPeriodsInfo.workInfo.square += period.workInfo.square;
				totalPeriodsInfo.workInfo.motoHours += period.workInfo.motoHours;
				totalPeriodsInfo.totalZonesInfo.zoneInfo.square += period.totalZonesInfo.zoneInfo.square;
				totalPeriodsInfo.totalZonesInfo.workInfo.distance += period.totalZonesInfo.workInfo.distance;
				totalPeriodsInfo.totalZonesInfo.workInfo.durationHours += period.totalZonesInfo.workInfo.durationHours;
				totalPeriodsInfo.totalZonesInfo.workInfo.fuel += period.totalZonesInfo.workInfo.fuel;
				totalPeriodsInfo.totalZonesInfo.workInfo.square += period.totalZonesInfo.workInfo.square;
				totalPeriodsInfo.totalZonesInfo.workInfo.motoHours += period.totalZonesInfo.workInfo.motoHours;
				totalPeriodsInfo.NormaFuelBy1Ha += period.NormaFuelBy1Ha;
				totalPeriodsInfo.CostBy1Ha += period.CostBy1Ha;
			}
			// Divides the periods' worked area by their summed zone area. For example, 120 of 150
			// gives 80. When there is no zone area the percent is left as it was.
			if(totalPeriodsInfo.totalZonesInfo.zoneInfo.square > 0)
				totalPeriodsInfo.workInfo.squarePercent = Math.Round(totalPeriodsInfo.workInfo.square / totalPeriodsInfo.totalZonesInfo.zoneInfo.square * 100, 2);

			totalPeriodsInfo.start = startPeriod;
			totalPeriodsInfo.stop = stopPeriod;
		}
	}

	/// <summary>
	/// Groups unload records and RFID periods under one company id. The type has no DataContract
	/// attributes.
	/// </summary>
	public class HarvesterUnloadsForCompany
	{
		public ulong companyId;
		public List<HarvesterUnloadInfo> unloads = new List<HarvesterUnloadInfo>();
		public List<RFIDPeriods> hppIdents = new List<RFIDPeriods>();
	}

	/// <summary>
	/// Counts and TimeSpans for parking, stops and external power loss. Each TimeSpan is serialized
	/// only as whole seconds through a read-only long property.
	/// </summary>
	[DataContract]
	public class TSAdditionalInfo
	{
		[DataMember]
		public int parkingCount { get; set; } = 0;
		public TimeSpan parkingDurationSpan { get; set; } = new TimeSpan(0, 0, 0);
		[DataMember]
		public long parkingDuration
		{
			get
			{
				// The cast truncates toward zero, so 90.7 seconds becomes 90. checked makes an
				// out-of-range conversion throw OverflowException instead of wrapping.
				checked
				{
					return (long)this.parkingDurationSpan.TotalSeconds;
				}
			}
			set { }
		}

		[DataMember]
		public int stopsCount { get; set; } = 0;
		public TimeSpan durationSpan { get; set; } = new TimeSpan(0, 0, 0);
		[DataMember]
		public long duration
		{
			get
			{
				checked
				{
					return (long)this.durationSpan.TotalSeconds;
				}
			}
			set { }
		}

		[DataMember]
		public int extPwrOffCount { get; set; } = 0;
		public TimeSpan extPwrOffDurationSpan { get; set; } = new TimeSpan(0, 0, 0);
		[DataMember]
		public long extPwrOffDuration
		{
			get
			{
				checked
				{
					return (long)this.extPwrOffDurationSpan.TotalSeconds;
				}
			}
			set { }
		}

		[DataMember]
		public double distKm { get; set; } = 0;
	}
	/// <summary>
	/// Links one unload to the time the unit left the zone and the time it entered the HPP. unload
	/// and addInfo have no initializer, so they are null until set.
	/// </summary>
	[DataContract]
	public class TSOperation
	{
		public DateTime zoneLeaveTime;
		public DateTime HPPEnterTime;
		[DataMember]
		public HarvesterUnloadInfo unload { get; set; }
		[DataMember]
		public TSAdditionalInfo addInfo { get; set; }
		[DataMember]
		public string leaveTime
		{
			get { return this.zoneLeaveTime.ToString(WebStatic.datePatt); }
			set { this.zoneLeaveTime = Convert.ToDateTime(value); }
		}
		[DataMember]
		public string hppTime
		{
			get { return this.HPPEnterTime.ToString(WebStatic.datePatt); }
			set { this.HPPEnterTime = Convert.ToDateTime(value); }
		}
		[DataMember]
		public string hppName { get; set; } = "";

	}
	/// <summary>
	/// Lists the operations of one transport unit, identified by tsId and tsName.
	/// </summary>
	[DataContract]
	public class HarvesterTSInfo
	{
		[DataMember]
		public UInt64 tsId { get; set; } = 0;
		[DataMember]
		public string tsName { get; set; } = "";
		[DataMember]
		public List<TSOperation> operations { get; set; } = new List<TSOperation>();
	}
}
