/*
 * Builds the status data the web API returns for tracked objects from the "f_o_i" table: positions
 * and a motion/connection code for every visible object, a speed list, and a per-object panel of
 * formatted sensor values, alarms and properties. The object-list path goes getApiMOI, then
 * fillMOI for each row, then fillGeoMoi, which parses the semicolon-separated "gps" column. The
 * panel path, getOUI and getSensorsInfo, reads the object row through
 * GetObjectNameIMEIwssCompanyID, then formats each sensor. Sensor-class hooks are found by
 * reflection on NORTALIN.Sensors types. Errors are logged through worker.AddError and reported in
 * the result string instead of being thrown.
 */
using System;
using System.Data;
using System.Linq;
using NORTALIN.Base;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Reflection;

namespace NORTALIN.Web {
	/// <summary>
	/// Static entry points. They hold no state between calls, so every call queries the database
	/// again through the passed worker.
	/// </summary>
	public static class FOI
	{
	// get objects updated with "dt_add" field! [new logic an 2013-02-14]

		private const Int64 TenYearsSeconds = 315360000;

		/// <summary>
		/// Resolves the user group's visible object ids and delegates to the overload below.
		/// Failures here are returned as "Error - message" with an empty list and are not logged.
		/// </summary>
		public static ApiObjectsUpdateInfo getApiMOI(FMWork worker, UInt64 id_group_user, DateTime dt)
		{
			try {
				List<UInt64> vis_oids = WebStatic.getVisibleObjects(worker, id_group_user);
				return getApiMOI(worker, id_group_user, dt, vis_oids);
			} catch (Exception ex) {
				ApiObjectsUpdateInfo args_result = new ApiObjectsUpdateInfo();
				args_result.objs = new List<ObjUpdInfo>();
				args_result.result = "Error - " + ex.Message;
				return args_result;
			}
		}

		/// <summary>
		/// Returns one ObjUpdInfo per "f_o_i" row with sid=0 whose oid is in vis_oids. A dt above
		/// DateTime.MinValue limits the rows to those whose dt_add is later than dt, so callers can
		/// poll incrementally. A MinValue dt returns every row.
		/// </summary>
		public static ApiObjectsUpdateInfo getApiMOI(FMWork worker, UInt64 id_group_user, DateTime dt, List<UInt64> vis_oids)
		{
			try {
				ApiObjectsUpdateInfo args_result = new ApiObjectsUpdateInfo();
				args_result.objs = new List<ObjUpdInfo>();
				// An empty visibility list returns an empty objs with result left unset, not "Ok".
				if (vis_oids.Count == 0)
					return args_result;

				// Hashing the ids makes each per-row visibility check constant-time instead of a
				// list scan.
				HashSet<UInt64> vis_oids_h = new HashSet<UInt64>(vis_oids);

				DataTable dt1 = null;
				List<string> fs = new List<string>();
				fs.Add("oid");
				fs.Add("dt");
				fs.Add("dt_add");
				fs.Add("val");
				fs.Add("gps");
				fs.Add("st");
				// Rows must carry dt_add, val, gps and st because fillMOI and fillGeoMoi read
				// those columns by name.
				if (dt > DateTime.MinValue)
					dt1 = worker.SelectTable("f_o_i", fs, "sid=0 and dt_add>"+worker.GetDateTime(dt), false, "");
				else
					dt1 = worker.SelectTable("f_o_i", fs, "sid=0", false, "");

				// Loaded lazily at most once per call, and only if some object lacks coordinates.
				// It is then reused for every later row.
				DataTable dt_stationary_places = null;

				foreach (DataRow dr in dt1.Rows) {
					UInt64 object_id = UInt64.Parse(dr["oid"].ToString());
					if (!vis_oids_h.Contains(object_id))
						continue;

					ObjUpdInfo moi = fillMOI(worker, object_id, dr);

					try {
						// A zero lat or lon, which fillGeoMoi also sets for invalid values, falls
						// back to the object's "stationary_place" property, stored as "lat;lon".
						if (moi.lat == 0 || moi.lon == 0) {
							if (dt_stationary_places == null)
								dt_stationary_places = worker.SelectTable("f_properties", "key=stationary_place and value like %;%", false, "");
							DataRow[] props = dt_stationary_places.Select("object_id="+object_id);
							if (props != null && props.Length > 0) {
								string sp_latlon = props[0]["value"].ToString();
								if (!string.IsNullOrEmpty(sp_latlon)) {
									// Example: "55.75; 37.61" splits into "55.75" and " 37.61".
									// Both are trimmed before conversion.
									string[] s1=sp_latlon.Split(new char[]{';'});
									moi.lat = WebStatic.StrToDbl(s1[0].Trim());
									moi.lon = WebStatic.StrToDbl(s1[1].Trim());
								}
							}
						}
					} catch (Exception ex) {
						worker.AddError("Web.MOI, getApiMOI stationary_place. oid="+object_id.ToString(), ex);
					}

					// Objects are added even when no coordinates could be found. A fallback
					// failure is logged per oid and does not drop the object.
					args_result.objs.Add(moi);
				}

				args_result.result = "Ok";
				return args_result;
			} catch (Exception ex) {
				ApiObjectsUpdateInfo args_result = new ApiObjectsUpdateInfo();
				args_result.objs = new List<ObjUpdInfo>();
				args_result.result = "Error - " + ex.Message;

				worker.AddError("getApiMOI", ex);
				return args_result;
			}
		}

		/// <summary>
		/// Single-object variant. It returns null when the object is not visible (checked only if
		/// requested), when no sid=0 row exists, or on error, which is logged.
		/// </summary>
		public static ObjUpdInfo getApiMOI(FMWork worker, UInt64 id_group_user, UInt64 object_id, bool needCheckVisible)
		{
			if (needCheckVisible)
				if (!WebStatic.IsVisibleObject(worker, id_group_user, object_id))
					return null;

			try {
				List<string> fs = new List<string>();
				fs.Add("dt");
				fs.Add("val");
				fs.Add("gps");
				fs.Add("st");
				// dt_add is not selected. fillMOI does not read it, so the row still suffices.
				DataRow dr = worker.SelectRow("f_o_i", fs, "oid="+object_id+" and sid=0", "oid", false, "");
				if (dr == null)
					return null;

				return fillMOI(worker, object_id, dr);
			} catch (Exception ex) {
				worker.AddError("Web.MOI, getApiMOI", ex);
			}

			return null;
		}

		/// <summary>
		/// Builds an ObjUpdInfo from one "f_o_i" row. It returns null if fillGeoMoi throws.
		/// </summary>
		static ObjUpdInfo fillMOI(FMWork worker, UInt64 object_id, DataRow dr)
		{
			ObjUpdInfo moi = new ObjUpdInfo();
			moi.oid = object_id;
			string val = dr["val"].ToString();
			moi.ldt = Convert.ToDateTime(dr["dt"]);
			moi.st = int.Parse(dr["st"].ToString());

			// The codes 666 and 667 are taken from the "val" text by substring search. When both
			// occur, 666 wins because it is checked last.
			if (!string.IsNullOrEmpty(val)) {
				if (val.Contains("667"))
					moi.move = 667;
				if (val.Contains("666"))
					moi.move = 666;
			}
			try {
				fillGeoMoi(worker, dr, moi);
			} catch (Exception ex) {
				worker.AddError("Web.MOI, getApiMOI obj gps", ex);
				return null;
			}

			if (moi.move == 666 || moi.move == 667) {
				// основной статус 666 или 667 поменять не можем
			} else {
				try {
					// Encodes a three-digit code. The first digit is 1 when more than 3 satellites
					// are reported, otherwise 2. The second digit is 1 when the last data is
					// younger than maxConTime minutes. The third digit is the motion flag.
					string s = "2";
					if (moi.sat > 3)
						s = "1";

					// Example: sat=5, ldt 2 minutes ago, maxConTime=10 gives 120 s < 600 s, so
					// "11". If maxConTime is 0, the second digit is 0 unless ldt lies in the
					// future.
					if ((DateTime.Now.ToUniversalTime()  - moi.ldt).TotalSeconds < moi.maxConTime * 60)
						s += "1";
					else
						s += "0"; // нет связи дольше maxConTime минут

					// Same age test as above. It decides which movement flag supplies the third
					// digit: move (from gps field 7) while connected, move_tek (field 6)
					// otherwise.
					if ((DateTime.Now.ToUniversalTime()  - moi.ldt).TotalSeconds < moi.maxConTime * 60) {
						if (moi.move > 0)
							s += "1"; // едет
						else
							s += "0"; // стоит
					} else {
						// если связи нет, то используем текущий флаг движения
						if (moi.move_tek > 0)
							s += "1"; // едет
						else
							s += "0"; // стоит
					}
					// Example: "1"+"1"+"1" gives 111, and "2"+"0"+"0" gives 200. The surrounding
					// catch keeps the gps-derived move if parsing fails.
					moi.move = int.Parse(s);
				} catch {}
			}
			return moi;
		}

		/// <summary>
		/// Parses "gps" as semicolon-separated fields. The fields are: 0 age of the fix in seconds,
		/// 1 lat, 2 lon, 3 speed (read only by getSpeedInfo), 4 direction, 5 satellites, 6 current
		/// movement flag, 7 movement flag, 8 maxConTime in minutes.
		/// </summary>
		static void fillGeoMoi(FMWork worker, DataRow drt, ObjUpdInfo moi) {

			if (Convert.IsDBNull(drt["gps"]) || string.IsNullOrEmpty(drt["gps"].ToString()))
				return;

			// A null or empty "gps" returns early, leaving position and motion fields untouched.
			string[] s = drt["gps"].ToString().Split(new char[]{';'});
			try {
				// Example: "30;55.7;37.6;40;90;8;1;1;5" gives dtt = ldt minus 30 seconds. A
				// non-numeric field 0 aborts all further parsing and logs the raw gps text.
				Int64 tts = Int64.Parse(s[0]);
				if (tts > TenYearsSeconds)
					moi.dtt = DateTime.MinValue;
				else moi.dtt = moi.ldt.AddSeconds(-tts);

				// Each group has its own try, so a short string still keeps the fields parsed
				// before the missing index.
				try {
					moi.lat = WebStatic.StrToDbl(s[1]);
					if (!SensorManager.IsValidDoubleValue(moi.lat))
						moi.lat = 0;
					moi.lon = WebStatic.StrToDbl(s[2]);
					if (!SensorManager.IsValidDoubleValue(moi.lon))
						moi.lon = 0;
				} catch {}
				try {
					moi.dir = WebStatic.StrToDbl(s[4]);
					if (!SensorManager.IsValidDoubleValue(moi.dir))
						moi.dir = 0;
				} catch {
					moi.dir = 0;
				}
				try {
					moi.sat = int.Parse(s[5]);
				} catch {
					moi.sat = 0;
				}
				// One try covers fields 6–8. If field 7 is missing, move keeps its value and
				// maxConTime keeps its previous value. Move is never overwritten when it already
				// holds 666 or 667 from fillMOI.
				try {
					moi.move_tek = int.Parse(s[6]);
					if (moi.move != 666 && moi.move != 667)
						moi.move = int.Parse(s[7]);
					moi.maxConTime = int.Parse(s[8]);
				} catch {
				}
			}
			catch (Exception ex) {
				worker.AddError(string.Format("Web.MOI, getApiMOI latlon oid={0}, gps={1}", moi.oid, drt["gps"].ToString()), ex);
			}
		}

		/// <summary>
		/// Lists the rounded speed from gps field 3 for each visible object. A null session returns
		/// "NoAuth".
		/// </summary>
		public static ApiObjectsSpeedInfo getSpeedInfo(FMWork worker, fmSession fmsessGlobal)
		{
			ApiObjectsSpeedInfo args_result = new ApiObjectsSpeedInfo();
			DateTime dt = DateTime.UtcNow;
			try {
				args_result.result = "Ok";

				if (fmsessGlobal == null) {
					args_result.result = "NoAuth";
					return args_result;
				}

				// When no rows or no visible objects exist, objects stays null while result is
				// already "Ok".
				DataTable dt1 = worker.SelectTable(new List<string>{"f_o_i"}, new List<string>{"oid", "gps"}, "sid=0", false, "");
				if (dt1 == null)
					return args_result;


				List<UInt64> visobj = fmsessGlobal.GetVisibleObjects(worker);
				if (visobj.Count == 0)
					return args_result;

				args_result.objects = new List<ApiObjSpd>();
				foreach (DataRow dr in dt1.Rows) {
					UInt64 object_id = UInt64.Parse(dr["oid"].ToString());
					// This is a linear search in the visibility list for every row.
					if (!visobj.Contains(object_id))
						continue;

					ApiObjSpd aos = new ApiObjSpd();
					aos.oid = object_id;

					try {
						if (!Convert.IsDBNull(dr["gps"]) && !string.IsNullOrEmpty(dr["gps"].ToString())) {
							string[] s = dr["gps"].ToString().Split(new char[]{';'});
							aos.speed = Math.Round(WebStatic.StrToDbl(s[3]),0);
							// Objects with a rounded speed of 0 are omitted, and so are rows whose
							// gps cannot be parsed. Example: 0.4 rounds to 0 and is skipped.
							if (aos.speed == 0) {
								continue;
							}
							args_result.objects.Add(aos);
						}
					} catch {}

				}
			} catch (Exception e) {
				worker.AddError("getSpeedInfo in NORTALIN.Web.MOI", e);
				args_result.result = "Error";
			}
			return args_result;
		}

		public static ApiObjInfo getOUI(FMWork worker, UInt64 id_group_user, UInt64 object_id, DateTime dat, string lng)
		{
			return getOUI(worker, id_group_user, object_id, dat, lng, true);
		}

		/// <summary>
		/// Builds the info panel for one object. A dat of DateTime.MinValue means current values;
		/// any other dat means the history point at exactly that time. result stays "error" unless
		/// the whole build succeeds, and a partly filled result is returned on exception.
		/// </summary>
		public static ApiObjInfo getOUI(FMWork worker, UInt64 id_group_user, UInt64 object_id, DateTime dat, string lng, bool needCheckVisible)
		{
			ApiObjInfo args_result = new ApiObjInfo();
			args_result.sensors = new List<OIdynamic>();
			args_result.oid = object_id;
			args_result.result = "error";
			try {
				// Computed before dat is overwritten with the stored time below. Every later mode
				// check therefore still reflects the caller's request.
				bool isLastValue = dat == DateTime.MinValue;

				if (needCheckVisible)
					if (!WebStatic.IsVisibleObject(worker, id_group_user, object_id))
					       return args_result;

				List<string> otData = GetObjectNameIMEIwssCompanyID(worker, object_id); // otData[0] - object_name, otData[1] - imei, otData[2] - wss

				args_result.Name = otData[0];
				args_result.IMEI = otData[1];
				string cid = otData[3];
				// The company id is set only in current-value mode. The address client below
				// receives whatever cid holds.
				if (!string.IsNullOrEmpty(cid) && dat == DateTime.MinValue)
					args_result.cid = Convert.ToUInt64(cid);

				bool removeGPSSensor = false;

				args_result.dtt = dat;

				bool isELSYScompany = false;
				bool iselsysycheck = true; // чтоб не опрашивать базу по компаниям

				OIdynamic move = new OIdynamic();

				string o_properties = otData[2];

				WebSimpleObjectSensors oss = new WebSimpleObjectSensors(o_properties);
				oss.lng = lng;
				DataTable dt = null;

				// All "f_o_i" rows of the object are read. The sid=0 row supplies the sensor list,
				// status text and timestamp. The other rows are looked up by sid for address
				// sensors.
				if (isLastValue) {
					dt = worker.SelectTable("f_o_i", "oid="+object_id, false, "");

					string sens_fields = "";
					string val_fields = "";
					try {
						DataRow[] fdt = dt.Select("sid=0");
						if (fdt.Length > 0) {
							sens_fields = fdt[0]["sens"].ToString();
							val_fields = fdt[0]["status"].ToString();
							dat = Convert.ToDateTime(fdt[0]["dt"]);
							args_result.dtt = dat;
						}
					} catch {}

					oss.ParseState(sens_fields, val_fields);
				}

				// ----
				// статус: с флагом движения или простоя
				try {
					// The motion entry is built only for current values, and only when ParseState
					// produced a non-negative movement_span. Its value is that span rendered as
					// time.
					if (isLastValue && oss.movement_span >= 0) {
						if (oss.move_info=="1") {
							// (1) - движение
							move.ico = "move.png";
							move.name = WebStatic.lang.translate("Moving", lng);
						}
						if (oss.move_info=="0") {
							// (0) - остановка
							move.ico = "parking_m.png";
							move.name = WebStatic.lang.translate("Stopping", lng);
						}
						if (oss.FOImovement == "2") {
						}

						move.val = WebStatic.ToStringTime(oss.movement_span, lng);
					}
				} catch {}

				//-------

				DataRow drSideGPS = null;
				// Fallback used when a sensor class has no own static GetParamDstatic. It is
				// resolved by name, so renaming that type or method breaks history mode.
				MethodInfo fDefaultParamDstatic = Type.GetType("NORTALIN.Sensors.Fsensor").GetMethod("GetParamDstaticBase");
				// History mode reads the object's "f_d_<oid>" row whose p_time equals dat exactly.
				// The row may be null, and it is passed to every sensor hook.
				if (!isLastValue) 
					drSideGPS = worker.SelectRow("f_d_"+oss.oid, new List<string>{"*"}, "p_time="+worker.GetDateTime(dat), "p_time", false, "");

				foreach (WebSimpleSensor sensor in oss.sensors) {
					DateTime dt1 = DateTime.UtcNow;

					OIdynamic d = new OIdynamic();

					// A class that is not found under NORTALIN.Sensors yields null. That sensor
					// then gets neither a history value nor the fix hooks.
					Type t1 = Type.GetType("NORTALIN.Sensors."+sensor.s_class);
					// Address sensors are filled only in current-value mode, from the "f_o_i" row
					// with the sensor's sid. In history mode they keep an empty entry.
					if (sensor.s_class == "f_sensor_address") {
						NORTALIN.Sensors.f_sensor_address f = new NORTALIN.Sensors.f_sensor_address();
						FMAclient fma = new FMAclient(worker, args_result.cid, lng);
						f.FMA = fma;

						f.sensor_id = sensor.sid;
						DataRow dr = null;
						if (isLastValue && dt != null) {
							try {
								DataRow[] dm = dt.Select("sid="+f.sensor_id);
								if (dm.Length > 0) {
									dr = dm[0];
								}
							} catch {
							}
						}
						if (dr != null)
							d = f.GetParamDaddress(worker, dr);
					} else {
						if (!isLastValue) {
							if (sensor.s_class == "f_sensor_motohours" || sensor.s_class == "f_sensor_distance") {
								// их нет в каждой таблице f_d_xxxxx
								continue;
							}

							if (t1 != null) {
								// The static hook is invoked with (worker, dat, oss, sid,
								// drSideGPS). A null result drops the sensor from the panel.
								MethodInfo par = t1.GetMethod("GetParamDstatic");
								if (par == null)
									par = fDefaultParamDstatic;

								OIdynamic d1 = new OIdynamic();
								d1 = par.Invoke(null, new object[]{worker, dat, oss, sensor.sid, drSideGPS}) as OIdynamic;
								if (d1 == null) {
									continue;
								}
								d = d1;
							}
						} else {
							// рассчетные в последние значения не передаются
							if (sensor.t_span == Int32.MinValue) {
								// Sensors whose t_span is Int32.MinValue carry no current value
								// and are left out.
								continue;
							}

							// The value time is the stored time minus the sensor's age in seconds.
							// Example: dat 12:00:00 and t_span 90 give 11:58:30.
							d.dtt = dat.AddSeconds(0-sensor.t_span);
							d.st = (int)sensor.st;
						}
					}

					d.haveChart = true;

					d.ico = sensor.s_ico;
					d.sid = sensor.sid;

					if (sensor.s_name.StartsWith("sensor_") && WebStatic.lang != null)
						d.name = WebStatic.lang.translate(sensor.s_name, lng); 
					else
						d.name = sensor.s_name;

					
					
					string val_t1 = sensor.s_units;
					if (val_t1.StartsWith("sensor_") && WebStatic.lang != null)
						val_t1 = WebStatic.lang.translate(val_t1, lng);

					// fixParamDval runs before the value text is formatted, and fixParamDoi runs
					// after it. Either optional static hook can adjust the entry.
					if (t1 != null) {
						MethodInfo fixVal = t1.GetMethod("fixParamDval");
						if (fixVal != null)
							fixVal.Invoke (null, new object[]{worker, d, oss, sensor.sid});
					}
					
					// The unit type chooses the format. d1, d2 and d3 give 1–3 decimals, int and
					// bigint are rounded, "address" keeps the text from GetParamDaddress, and
					// unknown types use 2 decimals.
					switch (sensor.s_units_type) {
					case "tinytext":
						d.val = sensor.tval;
						break;
					case "bool":
						// Units of the form "text0;text1" act as labels. Example: units "Off;On"
						// with val 1 give "On", and val 0 gives "Off".
						if (val_t1.Contains(';')) {
							try {
								if (sensor.val > 0)
									d.val = val_t1.Split(new char[]{';'})[1];
								else d.val = val_t1.Split(new char[]{';'})[0];
							} catch {}
						} else
							d.val = sensor.val.ToString();
						break;
					case "d1":
						d.val = sensor.val.ToString("0.0")+" "+val_t1;
						break;
					case "d2":
						d.val = sensor.val.ToString("0.00")+" "+val_t1;
						break;
					case "d3":
						d.val = sensor.val.ToString("0.000")+" "+val_t1;
						break;
					case "int":
						d.val = Math.Round(sensor.val)+" "+val_t1;
						break;
					case "bigint":
						d.val = Math.Round(sensor.val)+" "+val_t1;
						break;
					case "address":
						break;
					default:
						d.val = sensor.val.ToString("0.00")+" "+val_t1;
						break;
					}

					if (t1 != null) {
						MethodInfo fixVal = t1.GetMethod("fixParamDoi");
						if (fixVal != null)
							fixVal.Invoke (null, new object[]{worker, d, oss, sensor.sid});
					}
					
					// Sensors whose system name is "act" are relabelled only when the object's
					// protocol name contains one of the two checked strings. Values 0–3 map to
					// translated status words, and any other value keeps its number.
					if (!WebStatic.isRNIS) {
						if (WebStatic.getSimpleSensorSysName(sensor.s_col) == "act") {
							// The protocol name is queried at most once if it is found. An empty
							// name leaves the flag set, so the query repeats for each such sensor.
							if (iselsysycheck) {
								string comp_name = worker.SelectField(new List<string>{"f_objects", "f_protocols"}, "f_protocols.protocol_name", string.Format("f_objects.object_id={0} and f_objects.protocol_id=f_protocols.protocol_id", object_id), "");
								if (!string.IsNullOrEmpty(comp_name)) {
									iselsysycheck = false;
									if (comp_name.ToLower().Contains("111 taho") || comp_name.ToLower().Contains("fmb630")) // если протокол подходит
										isELSYScompany = true;
								}
							}

							if (isELSYScompany) {
								string btn = sensor.val.ToString();
								switch (sensor.val.ToString()) {
								case "0":
									btn = WebStatic.lang.translate("StatusRest", lng);
									break;
								case "1":
									btn = WebStatic.lang.translate("StatusAvailability", lng);
									break;
								case "2":
									btn = WebStatic.lang.translate("StatusWork", lng);
									break;
								case "3":
									btn = WebStatic.lang.translate("StatusDriving", lng);
									break;
								}
								d.val = btn;
							}
						}
					}
					args_result.sensors.Add(d);
				}

				// History mode merges alarms active at dat. Type 0 raises matching sensors'
				// status, type 1 adds a zone entry, and type 3 adds a text entry. Current mode
				// adds zone entries from getZOI instead.
				if (!isLastValue) {
					// alarm_sid, alarm_type, alarm_time, alarm_text, alarm_prior
					ApiAlarmsInfo ainfo = WebStatic.getAlarmsInPoint(worker, object_id, dat);
					if (ainfo != null) {
						foreach (ApiAlarm aa in ainfo.alarms) {
							if (aa.atm != aa.ztm && aa.ztm == dat)
								continue; // принадлежность к зоне - показываем только для конца зоны, т.к. средняя точка часто слишком удалена по времени

							if (aa.atype == 0) { // датчиковые
								foreach (OIdynamic od in args_result.sensors) {
									if (od.sid == aa.sid) {
										// The smaller number is kept. Example: sensor st 3 and
										// alarm prior 1 give 1.
										od.st = Math.Min((int)aa.prior, od.st);
									}
								}
							}

							if (aa.atype == 1) { // зоны
								OIdynamic zone = OIdynamic.getAlarmZoneOIdinamic(worker, aa.sid, lng);
								if (zone != null)
									args_result.sensors.Add(zone);
							}

							if (aa.atype == 3) { // не определено - текстовое тревожное состояние
								OIdynamic o = new OIdynamic();
								o.name = aa.text;
								o.st = (int)aa.prior;
								args_result.sensors.Add(o);
							}
						}
					}
				} else {
					args_result.sensors.AddRange(WebStatic.getZOI(worker, object_id, lng));
				}

				OIstatic os = new OIstatic();

				// In RNIS mode, four fixed entries are read from object properties. Otherwise
				// properties come from the object's "wsp" column, with names translated as
				// "property_<name>_name", plus the driver valid at the panel time.
				if (WebStatic.isRNIS) {
					if (args_result.properties == null)
						args_result.properties = new List<OIstatic>();

					os.name = "Гос. номер";
					os.val = BaseManager.getObjetProperty(worker, object_id, "state_number");
					args_result.properties.Add(os);

					os = new OIstatic();
					os.name = "Инвентарный номер";
					os.val = BaseManager.getObjetProperty(worker, object_id, "invent_code");
					args_result.properties.Add(os);

					os = new OIstatic();
					os.name = "SIM 1";
					os.val = BaseManager.getObjetProperty(worker, object_id, "tel_number");
					args_result.properties.Add(os);
					os = new OIstatic();
					os.name = "SIM 2";
					os.val = BaseManager.getObjetProperty(worker, object_id, "tel_number2");
					args_result.properties.Add(os);
				} else {
					WebSimpleProperties o_properties_obj = new WebSimpleProperties(otData[4]);
					args_result.properties = o_properties_obj.props;
					foreach (OIstatic os1 in args_result.properties) {
						os1.name = WebStatic.lang.translate("property_"+os1.name+"_name", lng);
					}

					// In current mode this is the stored "f_o_i" time, or MinValue if there is no
					// sid=0 row. In history mode it is dat.
					DateTime force_dt_drivers = args_result.dtt;
					if (!isLastValue)
						force_dt_drivers = dat;
					
					string driverFIO = NORTALIN.Reference.fmDriver.getDriverFIOForOID(worker, object_id, force_dt_drivers);
					if (!string.IsNullOrEmpty(driverFIO)) {
						os = new OIstatic();
						os.name = WebStatic.lang.translate("DriverFromReference", lng);
						os.val = driverFIO;
						args_result.properties.Add(os);
					}
				}
				if (args_result.properties != null)
					args_result.properties = args_result.properties.OrderBy(x => x.name).ToList();

				if (args_result.sensors != null)
					args_result.sensors = args_result.sensors.OrderBy(x => x.name).ToList();

				// The motion entry is inserted after sorting so that it always stays first.
				if (!string.IsNullOrEmpty(move.name))
					args_result.sensors.Insert(0, move);

				args_result.result = "Ok";

				return args_result;
			} catch (Exception ex) {
				worker.AddError("Web.OUI getOUI("+dat.ToString()+") "+object_id, ex);
			}

			return args_result;
		}

		/// <summary>
		/// Always returns five strings: name, imei, wss, company_id and wsp. Any of them is empty
		/// when the row is missing or reading fails, so callers can index 0–4 safely.
		/// </summary>
		public static List<string> GetObjectNameIMEIwssCompanyID(FMWork worker, UInt64 objectId)
		{
			List<string> otData = new List<string>{"", "", "", "", ""};
			try {
				DataRow dr = worker.SelectRow("f_objects", "object_id="+objectId, "");
				if (dr != null) {
					otData[0] = dr["object_name"].ToString();
					otData[1] = dr["imei"].ToString();
					otData[2] = dr["wss"].ToString();
					otData[3] = dr["company_id"].ToString();
					otData[4] = dr["wsp"].ToString();
				}
			} catch {}
			return otData;
		}

		/// <summary>
		/// Current-value panel for a loaded FObject. It has no motion entry, alarms or properties.
		/// Sensor 0 is skipped, address sensors are taken from the object's sensor manager, and
		/// result becomes "Ok" only on success.
		/// </summary>
		public static ApiObjInfo getSensorsInfo(FMWork worker, fmSession sess, FObject obj, UInt64 company_id)
		{
			ApiObjInfo ret = new ApiObjInfo();
			ret.sensors = new List<OIdynamic>();
			ret.oid = obj.oid;
			try {
				List<string> otData = GetObjectNameIMEIwssCompanyID(worker, obj.oid); // otData[0] - object_name, otData[1] - imei, otData[2] - wss

				ret.Name = otData[0];
				ret.IMEI = otData[1];
				string o_properties = otData[2];

				WebSimpleObjectSensors oss = new WebSimpleObjectSensors(o_properties);
				DataTable dt = worker.SelectTable("f_o_i", "oid="+obj.oid, false, "");
				string sens_fields = "";
				string val_fields = "";
				DateTime dt_fields = DateTime.MinValue;
				try {
					DataRow[] fdt = dt.Select("sid=0");
					if (fdt.Length > 0) {
						sens_fields = fdt[0]["sens"].ToString();
						val_fields = fdt[0]["status"].ToString();
						dt_fields = Convert.ToDateTime(fdt[0]["dt"]);
						ret.dtt = dt_fields;
					}
				} catch {}

				oss.ParseState(sens_fields, val_fields);
				oss.lng = sess.Lang;

				foreach (WebSimpleSensor sensor in oss.sensors) {
					if (sensor.sid != 0) {

						// When "sens" is empty, each sensor's value comes from its own
						// "lastsensorstate" data. If that fails, the value is 0 with a MinValue
						// timestamp.
						if (string.IsNullOrEmpty(sens_fields)) {
							// если в table f_o_i sens, status не заполнены, то перейти на старый метод чтения
							KeyValuePair<DateTime, double> lastVal = new KeyValuePair<DateTime, double>(DateTime.MinValue, 0);
							try {
								NORTALIN.Sensors.Fsensor sensor_obj = obj.sensorManager.getSensor(sensor.sid);
								object lsd = sensor_obj.GetSensorData(DateTime.UtcNow, DateTime.UtcNow, "lastsensorstate");
								if (lsd != null)
									lastVal = (KeyValuePair<DateTime, double>)lsd;
							} catch {}

							sensor.val = lastVal.Value;
							// The age is the stored row time minus the last reading's time.
							// Example: 12:00:00 and 11:59:00 give 60 seconds.
							sensor.t_span = (int)(dt_fields - lastVal.Key).TotalSeconds;
						}

						OIdynamic d = new OIdynamic();
						if (sensor.s_class == "f_sensor_address") {
							NORTALIN.Sensors.f_sensor_address f = (NORTALIN.Sensors.f_sensor_address)obj.sensorManager.getSensor(sensor.sid);
							FMAclient fma = new FMAclient(worker, company_id, sess.Lang);
							f.FMA = fma;
							DataRow dr = null;
							try {
								DataRow[] dm = dt.Select("sid="+f.sensor_id);
								if (dm.Length > 0) {
									dr = dm[0];
								}
							} catch {
							}
							if (dr != null)
								d = f.GetParamDaddress(worker, dr);
						} else {
							// Unlike getOUI, sensors without a current value stay in the list,
							// with no value time set.
							if (sensor.t_span != Int32.MinValue) {
								d.dtt = dt_fields.AddSeconds(0-sensor.t_span);
							}

							d.st = (int)sensor.st;
						}

						d.haveChart = true;

						d.ico = sensor.s_ico;
						d.sid = sensor.sid;
						if (sensor.s_name.StartsWith("sensor_") && WebStatic.lang != null)
							d.name = WebStatic.lang.translate(sensor.s_name, sess.Lang); 
						else
							d.name = sensor.s_name;

						string val_t1 = sensor.s_units;
						if (val_t1.StartsWith("sensor_") && WebStatic.lang != null)
							val_t1 = WebStatic.lang.translate(val_t1, sess.Lang);

						Type t1 = Type.GetType("NORTALIN.Sensors."+sensor.s_class);
						if (t1 != null) {
							MethodInfo fixVal = t1.GetMethod("fixParamDval");
							if (fixVal != null)
								fixVal.Invoke (null, new object[]{worker, d, oss, sensor.sid});
						}

						switch (sensor.s_units_type) {
						case "tinytext":
							d.val = sensor.tval;
							break;
						case "bool":
							if (val_t1.Contains(';')) {
								try {
									if (sensor.val > 0)
										d.val = val_t1.Split(new char[]{';'})[1];
									else d.val = val_t1.Split(new char[]{';'})[0];
								} catch {}
							} else
								d.val = sensor.val.ToString();
							break;
						case "d1":
							d.val = sensor.val.ToString("0.0")+" "+val_t1;
							break;
						case "d2":
							d.val = sensor.val.ToString("0.00")+" "+val_t1;
							break;
						case "d3":
							d.val = sensor.val.ToString("0.000")+" "+val_t1;
							break;
						case "int":
							d.val = Math.Round(sensor.val)+" "+val_t1;
							break;
						case "bigint":
							d.val = Math.Round(sensor.val)+" "+val_t1;
							break;
						case "address":
							break;
						default:
							d.val = sensor.val.ToString("0.00")+" "+val_t1;
							break;
						}

						if (t1 != null) {
							MethodInfo fixVal = t1.GetMethod("fixParamDoi");
							if (fixVal != null)
								fixVal.Invoke (null, new object[]{worker, d, oss, sensor.sid});
						}
						ret.sensors.Add(d);
					}
				}

				// Sorted by translated name, so the order depends on the session language.
				ret.sensors = ret.sensors.OrderBy(x => x.name).ToList();

				ret.result = "Ok";
			} catch (Exception e) {
				worker.AddError("ExtendedDeviceStatusReport.getSensorsInfo. obj_uid="+obj.oid, e);
			}

			return ret;
		}

	}

	/// <summary>
	/// Name/value pair serialized in panel property lists. All three fields start as "", so they
	/// are not null unless a caller assigns null.
	/// </summary>
	[DataContract]
	public class OIstatic {
		[DataMember]
		public string name = "";
		[DataMember]
		public string val = "";
		[DataMember]
		public string icon = "";
	}
}
