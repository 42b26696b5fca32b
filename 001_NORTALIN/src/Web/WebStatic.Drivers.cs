/*
 * Static query helpers for the web layer. Each one reads data through the FMWork worker
 * (SelectList, SelectTable, SelectField), turns the rows into periods, ID lists, drivers or sensor
 * points, and filters them against company, group and driver data from other WebStatic helpers.
 * Each helper catches its own exceptions and reports them through the worker. What it returns on
 * failure differs: an empty list, an empty string, null, or whatever it had built so far.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web;
using NORTALIN.Web;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using NORTALIN.Sensors;
using System.Linq;

namespace NORTALIN.Web
{
    public static partial class WebStatic
    {
		// Получить периоды потери связи
		public static List<ReportsManager.Periods> getObjectLooseConnectionPeriods(FMWork worker, UInt64 oid, DateTime start, DateTime stop, Int32 min_duration_minutes) {
            // Each entry in the result is a gap between successive point times, or between the
            // interval edges and the first or last point, that is longer than
            // min_duration_minutes. The gap test compares entries in list order, so it relies on
            // the points arriving in time order.
            List<ReportsManager.Periods> rez = new List<ReportsManager.Periods>();

			try {

                // Время точек за период
                List<string> points = worker.SelectList("f_d_" + oid.ToString(), "p_time", String.Format("p_time>={0} and p_time<={1}", worker.GetDateTime(start), worker.GetDateTime(stop)), false, "");
				// With no points at all, the whole requested interval counts as one
				// lost-connection period.
				if (points == null || points.Count == 0) { 
                    ReportsManager.Periods tempPrd = new ReportsManager.Periods();
                    tempPrd.begin = start;
                    tempPrd.end = stop;
                    rez.Add(tempPrd);
                    return rez;
                }
				DateTime last_time = Convert.ToDateTime(points[0]);

                // Worked example: start 10:00, stop 11:00, min 15, points 10:05, 10:40, 10:50. The
                // leading 5 minutes and the trailing 10 are too short. The 10:05 to 10:40 gap (35
                // minutes) is the only period returned.
                if ((last_time - start).TotalMinutes > min_duration_minutes) { 
                    ReportsManager.Periods tempPrd = new ReportsManager.Periods();
                    tempPrd.begin = start;
                    tempPrd.end = last_time;
                    rez.Add(tempPrd);
                }

				// The loop starts at index 1 because the first point has already been checked
				// against start.
				for (int j = 1; j < points.Count; j++) {
                    DateTime curr_time = Convert.ToDateTime(points[j]);
                    if ((curr_time - last_time).TotalMinutes > min_duration_minutes) { 
                        ReportsManager.Periods tempPrd = new ReportsManager.Periods();
                        tempPrd.begin = last_time;
                        tempPrd.end = curr_time;
                        rez.Add(tempPrd);
					}
                    last_time = curr_time;
                }

                if ((stop - last_time).TotalMinutes > min_duration_minutes) { 
                    ReportsManager.Periods tempPrd = new ReportsManager.Periods();
                    tempPrd.begin = last_time;
                    tempPrd.end = stop;
                    rez.Add(tempPrd);
                }

            } catch (Exception ex) {
                worker.AddError(String.Format("getObjectLooseConnectionPeriods({0})", "oid=" + oid.ToString()), ex);
                // A failure returns an empty list, which callers cannot tell apart from "no gaps
                // found".
                return new List<ReportsManager.Periods>();
            }
            return rez;
        }

		// Возвращает email ящика техподдержки для тикета
		public static string getEmailForSupportTicket(FMWork worker, UInt64 id_group_user) {
            string rez = "";
            try {
                // The user group's own support address is preferred. The server-wide supportEmail
                // property is used only when the group is missing or its address is empty.
                var TempUserGroup = FMUsers.fmGroupsUsersClass.Load(worker, id_group_user);
                if (TempUserGroup != null) {
                    rez = TempUserGroup.emailSupport;
                }
                if (string.IsNullOrEmpty(rez)) {
                    rez = getServerProperty(worker, "supportEmail");
                }
            } catch (Exception ex) {
                worker.AddError("getEmailForSupportTicket in WebStatic", ex);
                rez = "";
            }
            return rez;
        }

		// Проверка видимости группы объектов
		public static Boolean isVisibleObjectGroup(FMWork worker, UInt64 id_group_user, UInt64 obj_group_id) {
			// Linear scan over the groups visible to this user group. Matching is by group_id
			// only.
			List<NORTALIN.Base.Fgroup> vis_groups = getVisibleGroups(worker, id_group_user);
			if (vis_groups == null || vis_groups.Count == 0) return false;
			foreach (NORTALIN.Base.Fgroup vis_group in vis_groups) {
				if (vis_group.group_id == obj_group_id) return true;
			}
			return false;
		}

		// Отдать доступные модули для просмотра лога
		public static List<string> getModulesForLog() {
			List<string> rez = new List<string> {
				"MLv3",
				"IIS",
				"Messenger",
				"Alarmer",
				"Translator",
				"Helper",
				"Cleaner",
			};
			// Sorted with the default string comparer so the order does not depend on how the
			// literal is written.
			rez.Sort();
            return rez;
		}

		// Получить список водителей по параметрам. Параметры user как в реф.окне
		public static List<NORTALIN.Reference.fmDriverObj> getDriverListByParams(FMWork worker, DateTime date_from, DateTime date_to, List<UInt64> objects, List<UInt64> drivers, UInt64 current_company) {
			try {
				List<NORTALIN.Reference.fmDriverObj> rez = new List<NORTALIN.Reference.fmDriverObj>();
				string where = "tro.driver_id=t.driver_id and o.object_id=tro.object_id";

				var dateFlag = false;
				var objFlag = false;
				var driverFlag = false;

				// The date filter applies only when both bounds are set. A single default DateTime
				// disables it entirely.
				if (date_from != default(DateTime) && date_to != default(DateTime)) dateFlag = true;
				if (objects != null && objects.Count > 0) objFlag = true;
				if (drivers != null && drivers.Count > 0) driverFlag = true;

				// The " and " separators are added only between clauses that are present, so the
				// WHERE text never ends in a dangling connector.
				if (dateFlag || objFlag || driverFlag) where += " and ";

				if (dateFlag) {
					where += "tro.date>=" + worker.GetDateTime(date_from) + " and tro.date<=" + worker.GetDateTime(date_to);
					if (objFlag || driverFlag) where += " and ";
				}

				if (objFlag) {
					where += "(";
					// Each ID is followed by " or ". The trailing 4-character " or " is then cut
					// off. For example, objects [5,7] gives "(o.object_id=5 or o.object_id=7)".
					for (int i = 0; i < objects.Count; i++) where += "o.object_id=" + objects[i] + " or ";
					where = where.Remove(where.Length - 4);
					where += ")";
					if (driverFlag) where += " and ";
				}

				if (driverFlag) {
					where += "(";
					for (int i = 0; i < drivers.Count; i++) where += "t.driver_id=" + drivers[i] + " or ";
					where = where.Remove(where.Length - 4);
					where += ")";
				}

				DataTable dt = worker.SelectTable(new List<string> { "f_driver_obj as tro", "f_drivers as t", "f_objects as o" }, new List<string> { "tro.*", "t.name as driver_name", "object_name" }, where, false, "");

				if (dt != null && dt.Rows.Count > 0) {

					List<UInt64> driverIds = new List<UInt64>();
					// The query results are narrowed after the fact: a row is kept only if its
					// driver belongs to current_company's driver list and its object is among that
					// company's objects.
					List<UInt64> oidsAccessible = getObjectsIdByCompanyId(worker, current_company, "");
					var lst = getDriversList(worker, current_company);

					foreach (var dr in lst) driverIds.Add(dr.Uid);

					for (int i = 0; i < dt.Rows.Count; i++) {

						NORTALIN.Reference.fmDriverObj drvObj = NORTALIN.Reference.fmDriverObj.Parse(dt.Rows[i]);

						if (!driverIds.Contains(drvObj.Driver_id)) continue;
						else {

							if (!oidsAccessible.Contains(drvObj.Object_id)) continue;

							rez.Add(drvObj);
						}
					}
				}

				return rez;

			} catch (Exception ex) {
				worker.AddError("getDriverListByParams() in WebStatic.cs", ex);
				// Returns null on error, unlike the empty list returned when nothing matches.
				return null;
			}
		}

		// Получить показания датчиков - имя зажигания и массив значений других датчиков на период трека обьекта
		public static List<SensorPoint> GetTrackSensorsPeriods(FMWork worker, NORTALIN.Base.FObject obj, DateTime start, DateTime stop, ApiTrack track) {
			var rez = new List<SensorPoint>();

			// Sensor events are placed on the track, so an empty track yields no points.
			if (track.coords.Count == 0) return rez;

			var sensorCast = obj.sensorManager.getSensorsForTrack();

			if (sensorCast.Count == 0) return rez;

			try {
				foreach (var sensor in sensorCast) {
					// The cast assumes every track sensor returns ApiRepDI for "periods". Any
					// other type throws and is handled by the catch below.
					var gotSens = (ApiRepDI)sensor.GetSensorData(start, stop, "periods");

					if (gotSens == null || gotSens.Igns.Count == 0) continue;

					foreach (var ign in gotSens.Igns) {
						double lat = 0, lon = 0;
						// Takes the first track point at or after the event time. If the track
						// ends before the event, lat/lon stay 0,0.
						foreach (var trPoint in track.coords) {
							if (trPoint.dt >= ign.dt) {
								lat = trPoint.lat;
								lon = trPoint.lon;
								break;
							}
						}

						// Events landing on exactly the same coordinates share one SensorPoint.
						// Its dt is the time of the first event that created it, and later sensors
						// are only appended.
						var sens = rez.FirstOrDefault(x => x.lat == lat && x.lon == lon);

						if (sens == null) {
							sens = new SensorPoint();
							sens.dt = ign.dt;
							sens.lat = lat;
							sens.lon = lon;
							rez.Add(sens);
						}

						sens.AddSensorInfo(sensor);
					}


				}

				// Sorting happens only on success. After an exception the list comes back unsorted
				// and possibly partial.
				rez = rez.OrderBy(x => x.dt).ToList();

			} catch (Exception ex) {
				worker.AddError("GetTrackSensorsPeriods() in WebStatic.cs", ex);
			}

			return rez;
		}

		// Получить ИД компаний с супервойзерами
		public static List<UInt64> GetCompanyIdsWithSuperUsers(FMWork worker) {

			List<UInt64> rez = new List<ulong>();

			try {
				
				var lst = worker.SelectList(new List<string> { "f_users_permissions", "f_users_groups" }, "f_users_groups.users_company_id",
					String.Format("f_users_permissions.users_permissions_type={0} and f_users_permissions.users_permissions_id=f_users_groups.users_permissions_id",
					1), true, "");


				if (lst == null || lst.Count == 0) return rez;

				foreach (var item in lst) rez.Add(Convert.ToUInt64(item));
				
			} catch (Exception ex) {
				worker.AddError("GetCompanyIdsWithSuperUsers in WebStatic.cs", ex);
				// Returns null on error but an empty list when no rows match.
				return null;
			}

			return rez;
		}

		// Достать водителя на дату по РФИД метке. Если метки нет, то по тревел листу. Если и его нет - ничего.
		public static NORTALIN.Reference.fmDriver getDriverOnDate(FMWork worker, NORTALIN.Base.FObject obj, DateTime start, DateTime stop) {

			NORTALIN.Reference.fmDriver rez = null;
			UInt64 driverId = 0;

			try {

				// RFID sensors are tried first, and the first RFID that matches a driver of the
				// object's company wins. The travel-list lookup runs only if no RFID matched.
				var rfidSensors = obj.sensorManager.getSensors("rfid", true);
				var companyId = getCompanyIdByObjectId(worker, obj.oid);
				var drivRfids = worker.SelectList("f_drivers", "rfid", String.Format("company_id={0}", companyId), false, "");

				foreach (var sensor in rfidSensors) {
					var gotRfids = (List<RFIDPeriods>)sensor.GetSensorData(start, stop, "periods");
					if (gotRfids == null) continue;

					foreach (var rfidper in gotRfids) {
						// Only RFIDs registered to a driver of the same company are looked up, so
						// a tag from another company is ignored.
						if (drivRfids.Contains(rfidper.rfid)) {
							var drId = worker.SelectField("f_drivers", "driver_id", String.Format("rfid={0} and company_id={1}", rfidper.rfid, companyId), "");
							if (!String.IsNullOrEmpty(drId)) {
								driverId = Convert.ToUInt64(drId);
								// This break leaves only the inner loop. The check below stops the
								// sensor loop as well.
								break;
							}
						}
					}

					if (driverId != 0) {
						break;
					}
				}

				if (driverId == 0) {
					// The travel-list fallback is queried at stop, not start.
					driverId = NORTALIN.Reference.fmDriverObj.GetDriverIdByPeriod(worker, stop, obj.oid);
				}

				if (driverId != 0) {

					rez = new NORTALIN.Reference.fmDriver();
                    var result = rez.Load(driverId);
					// Load reports success with the string "Ok". Any other result discards the
					// half-loaded driver.
					if (result != "Ok") rez = null;
				}


			} catch (Exception ex) {
				worker.AddError("getDriverOnDate() in WebStatic.cs. obj_id=" + obj.oid + ", date=" + start + " - " + stop, ex);
				return null;
			}

			return rez;
		}

		// Список идентификаторов комбайнов компании
		public static List<UInt64> getOidsHarvesters(FMWork worker, UInt64 companyId ) {
			var rez = new List<UInt64>();
            try
            {
                // An object counts here if it belongs to the company and has a sensor whose type
                // system name is screw.
                var oids = worker.SelectList(new List<string> { "f_objects", "f_sensors", "f_sensors_types" },
                "f_sensors.object_id", "f_sensors_types.sensor_sys_name=" + "screw"
                + " and f_sensors.sensor_type_id=f_sensors_types.sensor_type_id"
                + " and f_objects.object_id=f_sensors.object_id" + " and f_objects.company_id="+ companyId, true, "");
                if(oids == null || oids.Count == 0) return rez;
                foreach (var oid in oids) rez.Add(Convert.ToUInt64(oid));
            } catch (Exception ex)
            {
				// Errors are logged through worker.Add rather than AddError, and whatever IDs were
				// converted before the failure are still returned.
				worker.Add("getOidsHarvesters", "Error!", ex.Message);
			}
            return rez;
		}
    }
}
