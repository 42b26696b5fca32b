/*
 * Builds a route-monitoring summary in two stages. getObjState turns one object's GPS track into
 * one objectMonInfo per assigned route, holding mileage, speeding runs and SOS-button activations
 * counted over that route's finished visits. getReport lays a combined list of such records out as
 * one table grouped by balance holder. Callers gather getObjState results for their objects and
 * pass them together to getReport. Both methods log exceptions through worker.AddError and still
 * return whatever they had built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.SpeedLimit;
using NORTALIN.Routes;
using NORTALIN.Web;

namespace NORTALIN.RNIS
{
	public class MonitoringRouteReport
	{
		/// <summary>
		/// Returns null when OM has no object with obj_uid. It returns an empty list when there is
		/// no gps sensor or no routes. After an exception it returns the records added before it.
		/// Each route yields exactly one record, even when none of its visits finished.
		/// </summary>
		public static List<MonitoringReport.objectMonInfo> getObjState(FMWork worker,
			DateTime start, DateTime stop, ulong obj_uid,
			ObjectsManager OM,
			bool use_references,
			int min_speed)
		{
			List<MonitoringReport.objectMonInfo> mon_list = new List<MonitoringReport.objectMonInfo>();
			try
			{
				Base.FObject obj = OM.getObject(obj_uid);
				if (obj == null) return null;

				//Принадлежность к балансодержателю
				string owner_name = worker.SelectField("f_rnis_balansowner", "name", "uid=" + obj.RNISOwner, "");
				string gos_num = obj.getObjectProperty("state_number");
				string distr_name = worker.SelectField("f_rnis_district", "name", "uid=" + obj.RNISDistrict, "");
				//Получим трек
				Sensors.Fsensor gpsSensor = obj.sensorManager.getSensor("gps");
				if (gpsSensor != null)
				{
					// The track for the whole period is fetched once and reused: each route
					// matches its visits against it, and each visit cuts its own slice from it.
					ApiTrack track = (ApiTrack)gpsSensor.GetSensorData(start, stop, "track");

					List<NORTALIN.Routes.fmRoute> obj_routes = WebStatic.getRoutesByObjectId(worker, obj.oid);

					//Переберем им все
					for (int i = 0; i < obj_routes.Count; i++)
					{
						List<routeVisits> checkData = obj_routes[i].getRouteVisits(worker, track, 0);
						MonitoringReport.objectMonInfo mon_info = new MonitoringReport.objectMonInfo();
						mon_info.obj_name = obj.object_name;
						mon_info.obj_uid = obj_uid;
						mon_info.owner_name = owner_name;
						mon_info.owner_uid = obj.RNISOwner;
						mon_info.gos_num = gos_num;
						mon_info.distr_name = distr_name;
						mon_info.distr_uid = obj.RNISDistrict;
						mon_info.route_name = obj_routes[i].Name;
						mon_info.route_uid = obj_routes[i].Route_id;
						//Удалим скобки и гос номер спереди
						mon_info.obj_name = mon_info.obj_name.Replace("(" + mon_info.gos_num + ") ", "");

						//Превышения скоростного режима
						for (int k = 0; k < checkData.Count; k++)
						{
							// A visit with no end time is skipped entirely, so it adds nothing to
							// mileage, speeding or SOS counts.
							if (checkData[k].end_time == DateTime.MinValue)
								continue;

							// Mileage comes from the visit's own dist in metres, added as
							// kilometres, not from this slice, so it is added even when the slice
							// has no points.
							ApiTrack subTrack = obj.reports_manager.filterTrackByPeriod(track, checkData[k].start_time, checkData[k].end_time, true);
							if (subTrack.coords != null && subTrack.coords.Count > 0)
							{
								//Ищем по скоростным ограничениям справочника
								if (use_references)
								{
									List<fmSpeedLimit> limits = WebStatic.getSpeedLimitListByObject(worker, obj.oid);
									// alarm only marks being inside a speeding run; the row object
									// is never put in a table. A run is counted once, when it
									// ends.
									ReportStructure.TableRow alarm = null;
									// Each limit scans the whole slice on its own and the runs are
									// summed, so one stretch that breaks two limits counts twice.
									for (int li = 0; li < limits.Count; li++)
									{
										for (int j = 0; j < subTrack.coords.Count; j++)
										{
											TrackPoint tp = subTrack.coords[j];
											if (limits[li].IsAlarm(worker, tp.lat, tp.lon, (int)tp.speed))//превышение
											{
												if (alarm == null)
												{
													alarm = new ReportStructure.TableRow(new List<string>(), new ReportStructure.CSSStyle());
												}

											}
											else
											{
												if (alarm != null)//закончили превышение
												{
													mon_info.speed_alarm++;
													alarm = null;
												}
											}

										}
										//закончили превышение, так как подошел к концу маршрута
										if (alarm != null)//закончили превышение
										{
											mon_info.speed_alarm++;
											alarm = null;
										}
									}
								}
								//Просто по скорости
								else
								{
									ReportStructure.TableRow alarm = null;
									for (int j = 0; j < subTrack.coords.Count; j++)
									{
										TrackPoint tp = subTrack.coords[j];
										// Reaching min_speed already counts as speeding. Example:
										// speeds 50, 70, 75, 40, 80 with min_speed 60 give runs
										// 70–75 and 80, so speed_alarm grows by 2.
										if (tp.speed >= min_speed)//превышение
										{
											if (alarm == null)
											{
												alarm = new ReportStructure.TableRow(new List<string>(), new ReportStructure.CSSStyle());
											}
										}
										else
										{
											if (alarm != null)//закончили превышение
											{
												mon_info.speed_alarm++;
												alarm = null;
											}
										}
									}
									//закончили превышение, так как подошел к концу маршрута
									if (alarm != null)//закончили превышение
									{
										// A run still open at the last point is closed here;
										// without this the trailing run, like the final 80 in the
										// example above, would be lost.
										mon_info.speed_alarm++;
										alarm = null;
									}
								}
							}
							//Пробег
							mon_info.dist += (double)checkData[k].dist / 1000.0;

							//смотрим тревожные кнопки
							List<Sensors.Fsensor> sensors = obj.sensorManager.getSensors("sos", false);
							if (sensors != null && sensors.Count > 0)
							{
								for (int i1 = 0; i1 < sensors.Count; i1++)
								{
									// Every SOS sensor is queried over the visit's interval, and
									// each entry in its Igns list counts as one activation.
									ApiRepDI reps = (ApiRepDI)sensors[i1].GetSensorData(checkData[k].start_time, checkData[k].end_time, "periods");
									if (reps != null)
										mon_info.sos_alarm += reps.Igns.Count;
								}
							}
						}
						mon_list.Add(mon_info);
					}
				}
			}
			catch (Exception e)
			{
				worker.AddError("MonitoringRouteReport getObjState. obj_uid=" + obj_uid, e);
			}
			return mon_list;
			
		}

		/// <summary>
		/// Expects records from getObjState. The header, the per-owner groups and the no-data row
		/// all go into the single table held in items[0].
		/// </summary>
		public static ReportStructure.Structure getReport(FMWork worker,
			DateTime start, DateTime stop, 
			List<MonitoringReport.objectMonInfo> obj_info, Base.fmSession sess)
		{
			List<int> cells = new List<int> { 50, 130, 130, 130, 130, 100, 100, 100 };
			ReportStructure.Structure report_data = new ReportStructure.Structure();
			// The period text shifts the UTC bounds by the session's hour offset. It is set
			// outside the try, so it is present even if building the table fails.
			report_data.rep_data = Web.WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
						" " + Web.WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang);
			try
			{
				// Total width is the sum of cells, 870 here, and is given to the rows that span
				// the table.
				int width = 0;
				foreach (int i in cells)
					width += i;
				//Первая часть
				ReportStructure.Table table = new ReportStructure.Table();
				table.style.font_color = "#4c4c4c";
				table.header = 1;
				ReportStructure.CSSStyle start_css = new ReportStructure.CSSStyle();
				start_css.font_color = "#4c4c4c";
				start_css.font_bold = true;
				start_css.width = width;
				ReportStructure.TableRow start_tr = new ReportStructure.TableRow(
							new List<string>() {  "#",
												  "Балансодержатель", 
												  "Марка и модель ТС",
												  "Гос. номер ТС",
												  "Маршрут", 
												  "Пробег (км)",
												  "Превышений скорости",  
												  "Срабатываний тревожной кнопки"
							}, start_css);
				table.rows.Add(start_tr);
				report_data.items.Add(new ReportStructure.itemClass(table));

				report_data.rep_name = "Отчет по результатам мониторинга (маршруты)";

				//Вторая Часть
				int j = 1;
				List<ulong> owner_uids = new List<ulong>();
				// Grouping is by owner_uid. The first record seen for an owner writes its heading
				// and all of that owner's records. Later records with the same owner are skipped
				// because they were already written.
				foreach (MonitoringReport.objectMonInfo info in obj_info)
				{

					//Проверим наличие записи для балансодержателя
					if (owner_uids.Contains(info.owner_uid))
						continue;

					//Если записи нет, сбросим счетчик
					owner_uids.Add(info.owner_uid);
					// Numbering restarts at 1 for each owner group.
					j = 1;

					List<MonitoringReport.objectMonInfo> obj_infos_list = info.filterByOwner(obj_info);
					//Добавим информацию по подсистеме и балансодержателю

					ReportStructure.CSSStyle subsys_owner_css = new ReportStructure.CSSStyle();
					subsys_owner_css.colspan = cells.Count;
					subsys_owner_css.bg_color = "#D7E4F2";
					subsys_owner_css.font_size = "14";
					subsys_owner_css.width = width;
					// The heading takes the district and owner names from the first record of the
					// group.
					report_data.items[0].table.rows.Add(new ReportStructure.TableRow(new List<string>() { "Муниципальное образование: " + info.distr_name + ", Балансодержатель: " + info.owner_name }, subsys_owner_css));

					//Обработка данных по объектам
					foreach (MonitoringReport.objectMonInfo obj_info1 in obj_infos_list)
					{
						ReportStructure.TableRow onerow = new ReportStructure.TableRow(new List<string>() { j.ToString(), 
																												obj_info1.owner_name, 
																												obj_info1.obj_name,
																												obj_info1.gos_num,
																												obj_info1.route_name,
																												Math.Round(obj_info1.dist, 1).ToString(), 
																												obj_info1.speed_alarm.ToString(), 
																												obj_info1.sos_alarm.ToString() }, new ReportStructure.CSSStyle());
						j++;
						report_data.items[0].table.rows.Add(onerow);
					}
				}

				// With an empty list the loop adds nothing, so only this pink row follows the
				// header.
				if (obj_info.Count == 0)
				{
					ReportStructure.CSSStyle nodata_css = new ReportStructure.CSSStyle();
					nodata_css.colspan = cells.Count;
					nodata_css.font_size = "14";
					nodata_css.width = width;
					nodata_css.bg_color = ReportStructure.CSSStyle.colorToHex(System.Drawing.Color.LightPink);
					report_data.items[0].table.rows.Add(new ReportStructure.TableRow(new List<string>() { "Для указанных ТС отсутствуют назначенные или выполненные маршруты " }, nodata_css));
				}
			}
			catch (Exception e)
			{
				worker.AddError("MonitoringRouteReport getReport", e);
			}
			// Guards the case where an exception came before the table was added to items.
			if (report_data.items.Count > 0)
			{
				report_data.items[0].table.setWidthToCells(cells);
			}
			return report_data;
		}
	}
}
