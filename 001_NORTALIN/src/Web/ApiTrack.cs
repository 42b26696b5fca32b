/*
 * Data contracts for track responses. ApiTrack holds TrackPoint coordinates together with photo
 * and sensor events, and TrackPointMM, ApiTrackMM and TrackPointGSM are lighter point forms. Times
 * are kept as DateTime fields and exposed as strings formatted with WebStatic.datePatt, so only
 * the string forms go on the wire. ApiTrack also computes a bounding rectangle and the summed
 * distance, and SensorPoint merges repeated hits per sensor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace NORTALIN.Web
{
    /// <summary>
    /// Элемент трэка
    /// </summary>
    [DataContract]
    public class TrackPoint
    {
        [DataMember]
        public double lat; //Широта

        [DataMember]
        public double lon; //Долгота

        /// <summary>
        /// Not a DataMember; tm carries it, and writing tm parses into it with Convert.ToDateTime.
        /// </summary>
        public DateTime dt = DateTime.MinValue; //Время в зимней зоне:) (2008-11-26 11:16:53)

        [DataMember]
        public string tm { get { return dt.ToString(WebStatic.datePatt); } set { dt = Convert.ToDateTime(value); } }

        /// <summary>
        /// Defaults to the Moving point type, stored as its int value.
        /// </summary>
        [DataMember] //Статус
        public int st = (int)FuelGraphManager.pointType.Moving;

        [DataMember] //Скорость
        public double speed = 0;

        [DataMember] //Направление
        public double dir;

        [DataMember] //Пройденное расстояние
        public double dst;

        /// <summary>
        /// Ширина
        /// </summary>
        [DataMember]
        public double width = 0;

        /// <summary>
        /// Клонирование
        /// </summary>
        /// <returns>Копию экземпляра класса</returns>
        public TrackPoint Clone()
        {
            // Copies each of the eight fields into a new point; all are value types, so the copy
            // is independent of the original.
            TrackPoint point = new TrackPoint();

            point.dir = this.dir;
            point.dst = this.dst;
            point.dt = this.dt;
            point.lat = this.lat;
            point.lon = this.lon;
            point.speed = this.speed;
            point.st = this.st;
            point.width = this.width;

            return point;
        }
    }

    

    /// <summary>
    /// Ответ для запросов GetTrack и buildTrack
    /// </summary>
    [DataContract]
    public class ApiTrack
    {
        [DataMember]
        public ulong oid { get; set; } //Идентификатор машины

        [DataMember]
        public List<TrackPoint> coords { get { return _coords; } set { _coords = value; } }

        [DataMember]
        public List<PhotoPoint> photos { get { return _photos; } set { _photos = value; } }

        [DataMember]
        public List<SensorPoint> sensors { get { return _sensors; } set { _sensors = value; } }

        [DataMember]
        public string result { get; set; } //Код ответа

        List<TrackPoint> _coords = new List<TrackPoint>();
        List<PhotoPoint> _photos = new List<PhotoPoint>();
        List<SensorPoint> _sensors = new List<SensorPoint>();

        /// <summary>
        /// Получение координат вершин прямоугольника покрывающего трэк
        /// </summary>
        /// <param name="min_lat">Минимальная широта</param>
        /// <param name="max_lat">Максимальная широта</param>
        /// <param name="min_lon">Минимальная долгота</param>
        /// <param name="max_lon">Максимальная долгота</param>
        public void getRectangle(out double min_lat, out double max_lat, out double min_lon, out double max_lon)
        {
            // Minimum bounds start at 600, above any valid coordinate, so the first point replaces
            // them; maxima start at 0. Example: points (55.1, 37.5) and (55.3, 37.2) give lat
            // 55.1–55.3 and lon 37.2–37.5. With no points the result is min 600 and max 0.
            max_lat = 0;
            max_lon = 0;
            min_lat = 600;
            min_lon = 600;

            for (int i = 0; i < coords.Count; i++)
            {
                max_lat = Math.Max(max_lat, coords[i].lat);
                min_lat = Math.Min(min_lat, coords[i].lat);
                max_lon = Math.Max(max_lon, coords[i].lon);
                min_lon = Math.Min(min_lon, coords[i].lon);
            }
        }

        /// <summary>
        /// Расчет общего пробега
        /// </summary>
        /// <returns>Пробег в км</returns>
        public double CountDistance()
        {
            // The total is only the sum of each point's dst; an empty track gives 0.
            double ret = 0;

            foreach (TrackPoint temp in coords)
                ret += temp.dst;

            return ret;
        }
    }



    [DataContract]
    public class SensorPointInfo
    {
        [DataMember]
        public string sensorName { get; set; }
        [DataMember]
        public int cnt { get; set; }

        /// <summary>
        /// Not serialized; AddSensorInfo uses it as the key for merging repeated hits of one
        /// sensor.
        /// </summary>
        public ulong sid = 0;
    }

    /// <summary>
    /// Элемент списка сработавших сенсоров
    /// </summary>
    [DataContract]
    public class SensorPoint
    {
        public DateTime dt = DateTime.MinValue;

        [DataMember]
        public string tm { get { return dt.ToString(WebStatic.datePatt); } set { dt = Convert.ToDateTime(value); } }

        [DataMember]
        public double lat { get; set; }

        [DataMember]
        public double lon { get; set; }

        /// <summary>
        /// Перечень сенсоров, причастных к событию
        /// </summary>
        [DataMember]
        public List<SensorPointInfo> sensInfo
        {
            get { return _sensInfo; }
            set { _sensInfo = value; }
        }
        private List<SensorPointInfo> _sensInfo = new List<SensorPointInfo>();

        /// <summary>
        /// Добавление списка сенсоров
        /// </summary>
        /// <param name="sens">Сенсор</param>
        public void AddSensorInfo(Sensors.Fsensor sens)
        {
            // Merges by Sensor_id: the first call for a sensor adds an entry, and later calls
            // increment its cnt and refresh its name. Example: two calls with sensor 12 and one
            // with 15 give entries 12 with cnt 2 and 15 with cnt 1.
            SensorPointInfo si = sensInfo.FirstOrDefault(x => x.sid == sens.Sensor_id);
            if (si == null)
            {
                si = new SensorPointInfo();
                sensInfo.Add(si);
            }
            si.cnt++;
            si.sid = sens.Sensor_id;
            si.sensorName = sens.SensorName;
        }
    }

    /// <summary>
    /// Элемент трэка
    /// </summary>
    [DataContract]
    public class TrackPointMM
    {
        [DataMember]
        public ulong tid = 0; //track_id

        [DataMember]
        public double lat = 0; //Широта 

        [DataMember]
        public double lon = 0; //Долгота 

        [DataMember]
        public double dir = 0; //Направление

        [DataMember]
        public double dst = 0; 

        [DataMember]
        public int st = 0; // Статус

    }

    /// <summary>
    /// Ответ для запросов трека за день
    /// query=getDayTrack_mm
    /// </summary>
    [DataContract]
    public class ApiTrackMM
    {
        [DataMember]
        public ulong oid {get; set; } //Идентификатор машины

        [DataMember]
        public List<TrackPointMM> coords { get { return _coords; } set { _coords = value; } }

        [DataMember]
        public string result { get; set; } //Код ответа

        List<TrackPointMM> _coords = new List<TrackPointMM>();
    }


    /// <summary>
    /// Элемент трека GSM
    /// </summary>
    [DataContract]
    public class TrackPointGSM
    {
        [DataMember]
        public double lat;  //Широта 

        [DataMember]
        public double lon; //Долгота 

        /// <summary>
        /// Not serialized; tm carries it in the WebStatic.datePatt format.
        /// </summary>
        public DateTime dt = DateTime.MinValue; //Время в зимней зоне:) (2008-11-26 11:16:53)

        [DataMember]
        public string tm { get { return dt.ToString(WebStatic.datePatt); } set { dt = Convert.ToDateTime(value); } }

        [DataMember]
        public int radius;	//Радиус ошибки, метров

    }

          /// <summary>
    /// Фоточки
    /// </summary>
    [DataContract]
    public class PhotoPoint
    {
        [DataMember]
        public double lat;  //Широта 
        [DataMember]
        public double lon; //Долгота 

        public DateTime dt = DateTime.MinValue;
           [DataMember]
        public string tm { get { return dt.ToString(WebStatic.datePatt); } set { dt = Convert.ToDateTime(value); } }

        public ulong uid = 0;
        public uint ddt = UInt32.MaxValue;

        [DataMember]
        public string photo_name;
    }
}
