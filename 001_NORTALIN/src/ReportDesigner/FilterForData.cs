using System.Collections.Generic;
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.geoZones;
using NORTALIN.Reference;

namespace NORTALIN.ReportDesigner
{
    /// <summary>
    /// Фильтр данных элемента отчета: что выбрала фрагментация (объект, датчик, водитель, зона, прицеп)
    /// </summary>
    public class FilterForData
    {
        public FObject obj = null;
        public Fsensor sensor = null;
        public string sensorType = "";      //fuel, distr, therm, addequip...
        public string driverRFID = "";
        public fmGeoZone geoZone = null;
        public fmGeoZone agroZone = null;
        public fmTrailer trailer = null;
        //объекты, данные которых входят в элемент (фрагментации по объектам и агрозонам)
        public Dictionary<ulong, FObject> objectsId = new Dictionary<ulong, FObject>();

        /// <summary>
        /// MemberwiseClone is shallow, so obj, sensor, zones and trailer stay shared. objectsId is
        /// always a new dictionary, so AddObjectId on the clone never touches the original.
        /// </summary>
        public FilterForData Clone(bool withObjects)
        {
            FilterForData clone = (FilterForData)MemberwiseClone();
            clone.objectsId = withObjects ? new Dictionary<ulong, FObject>(objectsId) : new Dictionary<ulong, FObject>();
            return clone;
        }

        public void AddObjectId(FObject o)
        {
            // Keyed by oid: adding the same object again replaces its entry.
            objectsId[o.oid] = o;
        }
    }
}
