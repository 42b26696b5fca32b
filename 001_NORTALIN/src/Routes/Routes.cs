/*
 * Maps route points to rows of the f_routes_points table and defines data-contract containers for
 * a list of routes. An fmRoutePoint is built either by its constructor or from a DataRow by Parse.
 * Save stores it under a given route id and keeps the id it gets back, and Delete removes the row
 * by that id. Its geo zone is loaded lazily and is not serialized. ApiRoutesList and ApiRoute only
 * hold data, and their constructors start every list empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using NORTALIN.geoZones;
namespace NORTALIN.Routes
{
    /// <summary>
    /// Класс описывает точку в маршруте
    /// </summary>
    [Serializable]
    public class fmRoutePoint
    {
        private ulong route_point_id = 0;
        private ulong route_id = 0;
        private ulong geo_id = 0;

        public ulong Route_point_id { get { return this.route_point_id; } set { this.route_point_id = value; } }
        public ulong Route_id { get { return this.route_id; } }
        public ulong Geo_id { get { return this.geo_id; } set { this.geo_id = value; } }

        /// <summary>
        /// Marked NonSerialized, so after binary deserialization this is null and loadGeoZone has
        /// to build it again.
        /// </summary>
        [NonSerialized]
        internal fmGeoZone geoZone = null;

        public fmRoutePoint() { }
        public fmRoutePoint(ulong _route_id, ulong _geo_id)
        {
            route_id = _route_id;
            geo_id = _geo_id;
        }

        /// <summary>
        /// Overwrites route_id with the argument before inserting, so the object and the stored row
        /// agree. If the insert throws, the error is logged, 0 is returned and route_point_id keeps
        /// its old value.
        /// </summary>
        public ulong Save(FMWork worker, ulong _route_id)
        {
            try
            {
                this.route_id = _route_id;
                this.route_point_id = worker.InsertAndLastId("f_routes_points", new List<string> { "route_id", "geo_id" }, new List<string> { this.route_id.ToString(), this.geo_id.ToString() }, "");
                return this.route_point_id;
            }
            catch (Exception ex)
            {
                worker.AddError("Save() in fmRoutePoint.cs", ex);
                return 0;
            }
        }
        /// <summary>
        /// Deletes by the point_id column, which is the column Parse reads into route_point_id.
        /// Returns whatever worker.Delete returns, or 0 after logging an exception.
        /// </summary>
        public int Delete(FMWork worker)
        {

            try
            {
                int retCode = worker.Delete("f_routes_points", "point_id=" + this.route_point_id, "");
                return retCode;
            }
            catch (Exception ex)
            {
                worker.AddError("Delete() in fmRoutePoint.cs", ex);
                return 0;
            }
        }

        /// <summary>
        /// A missing column or a value that cannot be converted makes this return null instead of
        /// throwing, so callers must check the result for null.
        /// </summary>
        public static fmRoutePoint Parse(DataRow row)
        {
            try
            {
                fmRoutePoint rp = new fmRoutePoint();
                rp.route_point_id = Convert.ToUInt64(row["point_id"]);
                rp.route_id = Convert.ToUInt64(row["route_id"]);
                rp.geo_id = Convert.ToUInt64(row["geo_id"]);
                return rp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the zone only on the first call; later calls reuse the cached instance until the
        /// field is cleared.
        /// </summary>
        internal void loadGeoZone(FMWork worker)
        {
            if (geoZone == null)
                geoZone = new fmGeoZone(worker, this.Geo_id, true);
        }
    }


    [DataContract]
    public class ApiRoutesList
    {
        [DataMember]
        public string result { get; set; }
        [DataMember]
        public List<ApiRoute> routes { get; set; }
        public ApiRoutesList()
        {
            this.routes = new List<ApiRoute>();
        }
    }

    [DataContract]
    public class ApiRoute
    {
        [DataMember]
        public List<ApiRoutePoint> zones { get; set; }
        [DataMember]
        public List<UInt64> objects { get; set; }

        [DataMember]
        public string name { get; set; }

        public ApiRoute()
        {
            this.zones = new List<ApiRoutePoint>();
            this.objects = new List<ulong>();
        }
    }
}
