using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NORTALIN.Base;
using NORTALIN.Web;
using Xunit;
using static NORTALIN.FMUsers;

namespace NORTALIN.Tests
{
    /// <summary>Парк (Fleet) и администратор его компании "webmap" для карты.</summary>
    public class WebMapFixture : IDisposable
    {
        public readonly FMWork W;
        public readonly ulong UserId, GroupId;

        public WebMapFixture()
        {
            W = Fleet.Worker();
            Fleet.InitStatics(W);
            string uid = W.SelectField("f_users", "users_id", "users_name=webmap");
            if (string.IsNullOrEmpty(uid))
            {
                ulong p = new fmPermissionsClass("WebMapPermis", "", fmPermisType.Admin_Company, Fleet.CompanyId).Save(W);
                GroupId = WebFixture.Id(WebStatic.CreateUsersGroup(W, 0, new fmGroupsUsersClass(Fleet.CompanyId, "WebMap", "", p)));
                UserId = WebFixture.Id(WebStatic.CreateUser(W, 0, new fmUsersClass(GroupId, "webmap", "pw", "", "", 0, new DateTime(), 1, "")));
            }
            else
            {
                UserId = ulong.Parse(uid);
                GroupId = WebStatic.getUserGroupIdByUserId(W, UserId);
            }
        }

        public void Dispose() { W.Dispose(); }
    }

    public class WebMapTests : IClassFixture<WebMapFixture>
    {
        readonly WebMapFixture f;
        readonly FMWork w;
        public WebMapTests(WebMapFixture fixture) { f = fixture; w = fixture.W; }

        [Fact] // Задача 3: FOI.getApiMOI — все видимые объекты с места и времени последнего пакета, один объект; WebStatic.getApiMOI передаёт FOI
        public void Job3_ApiMOI()
        {
            ApiObjectsUpdateInfo all = FOI.getApiMOI(w, f.GroupId, DateTime.MinValue);
            Assert.Equal("Ok", all.result);
            Assert.Subset(new HashSet<ulong>(all.objs.Select(o => o.oid)), new HashSet<ulong> { Fleet.Truck1, Fleet.Truck2, Fleet.Car3 });
            ObjUpdInfo t1 = all.objs.Find(o => o.oid == Fleet.Truck1);
            Assert.Equal(Fleet.Day.AddHours(14).ToString(WebStatic.datePatt), t1.dt);
            Assert.Equal(55.5, t1.lat, 3);
            Assert.Equal(37.5, t1.lon, 3);
            Assert.Equal(t1.dt, FOI.getApiMOI(w, f.GroupId, Fleet.Truck1, true).dt);
            Assert.Null(FOI.getApiMOI(w, 987654, Fleet.Truck1, true));

            MethodInfo old = typeof(WebStatic).GetMethod("getApiMOI", new[] { typeof(FMWork), typeof(ulong), typeof(DateTime), typeof(uint), typeof(List<ulong>) });
            ApiObjectsUpdateInfo viaWeb = (ApiObjectsUpdateInfo)old.Invoke(null, new object[] { w, f.GroupId, DateTime.MinValue, 0u, new List<ulong> { Fleet.Truck2 } });
            Assert.Equal(Fleet.Truck2, Assert.Single(viaWeb.objs).oid);
        }

        [Fact] // Задача 3 и ошибка из задачи 11: FOI.getOUI — панель объекта сейчас и в прошлый момент (строка истории даёт место)
        public void Job3_OUI()
        {
            ApiObjInfo now = FOI.getOUI(w, f.GroupId, Fleet.Truck1, DateTime.MinValue, Fleet.Lang);
            Assert.Equal("Ok", now.result);
            Assert.Equal(Fleet.Truck1Name, now.Name);
            Assert.Equal(Fleet.Day.AddHours(14), now.dtt);
            ApiObjInfo past = FOI.getOUI(w, f.GroupId, Fleet.Truck1, Fleet.Day.AddHours(8).AddMinutes(10), Fleet.Lang);
            Assert.Equal("Ok", past.result);
            DateTime at = Fleet.Day.AddHours(8).AddMinutes(10);
            Assert.Equal(at, past.sensors.Find(x => x.sid == Fleet.Sensor(Fleet.Truck1, "gps")).dtt);
            Assert.StartsWith("74.00", past.sensors.Find(x => x.sid == Fleet.Sensor(Fleet.Truck1, "dut")).val);
            Assert.StartsWith("1030", past.sensors.Find(x => x.sid == Fleet.Sensor(Fleet.Truck1, "pulse")).val);
            Assert.Contains(now.sensors, x => x.val == "Москва, Красная площадь");
            Assert.Equal("error", FOI.getOUI(w, 987654, Fleet.Truck1, DateTime.MinValue, Fleet.Lang).result);
        }
    }
}
