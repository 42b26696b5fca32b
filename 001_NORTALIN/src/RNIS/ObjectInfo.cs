using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace NORTALIN.RNIS
{
	/// <summary>
	/// Информация об объекте из РНИС
	/// </summary>
	[Serializable]
	public class RnisObject
	{
		/// <summary>
		/// uid балансодержателя
		/// </summary>
		public ulong owner_id { get; set; }
		/// <summary>
		/// ID группы
		/// </summary>
		public ulong group_id { get; set; }
		/// <summary>
		/// Название балансусодержателя
		/// </summary>
		public string name_owner { get; set; }
		/// <summary>
		/// Инв. номер
		/// </summary>
		public string invent { get; set; }
		/// <summary>
		/// IMEI устройства 
		/// </summary>
		public string imei { get; set; }
		/// <summary>
		/// Имя объекта
		/// </summary>
		public string name { get; set; }
		/// <summary>
		/// Номер
		/// </summary>
		public string number { get; set; }
		/// <summary>
		/// Название группы
		/// </summary>
		public string name_group { get; set; }
		/// <summary>
		/// Any failure is swallowed. Fields read before the failing column keep their values and
		/// the rest stay at their defaults.
		/// </summary>
		public RnisObject(System.Data.DataRow row)
		{
			try
			{
				owner_id = System.Convert.ToUInt64(row["owner_uid"]);
				group_id = System.Convert.ToUInt64(row["group_id"]);
				name_owner = row["name"].ToString();
				invent = row["invent"].ToString();
				imei = row["imei"].ToString();
				number = row["number"].ToString();
				name_group = row["group_name"].ToString();
				name = row["object_name"].ToString();
				// Удаляем из имени объекта часть в скобках
				int index = name.IndexOf('(');
				int index2 = name.IndexOf(')');
				if (index > -1 && index2 > index)
					if(index2 + 1 < name.Length)
						name = name.Remove(index, index2 - index + 1);
			}
			catch { }
		}

		/// <summary>
		/// Все параметры в нижнем регистре!!
		/// </summary>
		public bool isFindText(string val)
		{
			// Only the fields are lowered here, so val must already be lower case or matches are
			// missed.
			if (name_owner.ToLower().Contains(val)
				|| invent.ToLower().Contains(val)
				|| imei.ToLower().Contains(val)
				|| name.ToLower().Contains(val)
				|| number.ToLower().Contains(val)
				|| name_group.ToLower().Contains(val))
				return true;
			return false;
		}
		#region Sort
		public class SortByNameOwner : IComparer<RnisObject>
		{
			public int Compare(RnisObject x, RnisObject y)
			{
				// Uses culture-sensitive string comparison.
				return x.name_owner.CompareTo(y.name_owner);
			}
		}


		#endregion
	}
}
