using System;
using System.Collections.Generic;

namespace NORTALIN.RNIS
{
	/// <summary>
	/// Информация по подсистеме
	/// </summary>
	public class SubSystemInfo
	{
		public int obj_count;
		public int speed_count;
		public int alarm_count;
		public double dist;
		public int work_objs;

		/// <summary>
		/// Возвращает информацию по подсистеме за указанное время
		/// </summary>
		public static SubSystemInfo getInfo(FMWork worker, DateTime start_time, DateTime stop_time, ulong subsys_uid)
		{
			SubSystemInfo inf = new SubSystemInfo();
			// A subsys_uid of 0 stands for all subsystems, so the subsys_id condition is dropped.
			string debug_where = string.Format("stat_day >={0} and stat_day <={1} and subsys_id={2}", worker.GetDateTime(start_time), worker.GetDateTime(stop_time), subsys_uid);
			if(subsys_uid==0)//Если выбрали все, то уберем id подсистемы
			debug_where = string.Format("stat_day >={0} and stat_day <={1}", worker.GetDateTime(start_time), worker.GetDateTime(stop_time));

			//Учитывая что f_rnis_stat_subsys хранит info по кол-ву объектов и мы не хотим хранить её уникальной проще взять её записи у которых count != 0
			string obj_count = worker.SelectField("f_rnis_stat_subsys", "obj_count",
			debug_where,
								fmFunctionDB.count, "");
			// TryParse leaves 0 when the query returns null, empty or non-numeric text. The same
			// holds for the sums below.
			int.TryParse(obj_count, out inf.obj_count);

			//Alarms количество
			string alarm_count = worker.SelectField("f_rnis_stat", "alarm_count", debug_where, fmFunctionDB.sum, "");
			int.TryParse(alarm_count, out inf.alarm_count);

			//Speed count количество
			string speed_count = worker.SelectField("f_rnis_stat", "speed_count", debug_where, fmFunctionDB.sum, "");
			int.TryParse(speed_count, out inf.speed_count);

			//Dist
			string dist = worker.SelectField("f_rnis_stat", "dist", debug_where, fmFunctionDB.sum, "");
			double.TryParse(dist, out inf.dist);

			// work_objs is the number of oid values returned for the period. It stays 0 if the
			// list is null.
			List<string> list = worker.SelectList("f_rnis_stat", "oid", debug_where, true, "");
			if (list != null)
				inf.work_objs = list.Count;

			return inf;
		}
	}
}
