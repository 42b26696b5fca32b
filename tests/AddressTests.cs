/*
 * Tests address lookup through FMAclient against a local address service listening on the
 * configured FMA_http port. The AddressDb fixture builds one database and worker for the whole
 * class and sets the shared WebStatic.lang once. It starts the python3 service script only when
 * nothing answers on that port, then polls up to 50 × 100 ms = 5 s for it to come up. Every test
 * reuses the fixture worker, so geozones inserted by one test stay visible to the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using NORTALIN.Base;
using NORTALIN.Web;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>База для тестов адресов; запускает заглушку адресного сервиса, если .ci/services её не запустил.</summary>
    public class AddressDb : IDisposable
    {
        public readonly FMWork Worker;

        public AddressDb()
        {
            string dir = TestDb.NewNortalinDatabase("nt_fma_addr");
            Worker = new FMWork("tests", dir);
            // WebStatic.lang is static and shared by every fixture, so it is loaded only when no
            // earlier fixture has already set it.
            if (WebStatic.lang == null)
                WebStatic.lang = new FMLang(Worker, Path.Combine(TestDb.Root, "002_FMLang", "Localization"), "CommonString");
            if (!Listening(Worker.Config.FMA_http))
            {
                Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(TestDb.Root, "stubs", "AddressService", "address_service.py") +
                    "\" \"" + Path.Combine(dir, "config.cfg") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                for (int i = 0; i < 50 && !Listening(Worker.Config.FMA_http); i++) Thread.Sleep(100);
            }
        }

        static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose() => Worker.Dispose();
    }

    public class AddressTests : IClassFixture<AddressDb>
    {
        readonly FMWork worker;
        public AddressTests(AddressDb db) => worker = db.Worker;

        /// <summary>
        /// Point 10.0, 10.0 is far from every place the service knows, so the translated
        /// AddressNotDefined text is expected.
        /// </summary>
        [Fact] // Задача 7 (issue 8): getAddress - ближайшее известное место сервиса; вдали от всех мест - "Адрес не определён"
        public void GetAddress_NearestPlace()
        {
            FMAclient fma = new FMAclient(worker, 0, "ru-ru");
            Assert.Equal("Москва, Красная площадь", fma.getAddress(55.7541, 37.6205));
            Assert.Equal(WebStatic.lang.translate("AddressNotDefined", "ru-ru"), fma.getAddress(10.0, 10.0));
        }

        [Fact] // Задача 7 (issue 8): getGSMStationsInfo - координаты известной соты в виде "широта;долгота;радиус"
        public void GetGSMStationsInfo_KnownCell()
        {
            Assert.Equal("55.75222;37.61556;500", new FMAclient(worker, 0, "ru-ru").getGSMStationsInfo("250", "1", "7840", "20441"));
        }

        [Fact] // Задача 7 (issue 8): геозоны компании для адресов идут перед адресом (вид датчика адреса: LatLon и tval)
        public void GetAddress_CompanyGeozonesFirst()
        {
            // The "База" box spans x 37.6–37.7 and y 55.7–55.8, so the point at lat 55.7541, lon
            // 37.6205 falls inside with x as longitude. "Поле" covers 10.0, 10.0, where the
            // service has no place, so only the zone name comes back. Both rows carry company 7,
            // matching the client created below.
            List<string> cols = new List<string> { "geo_name", "min_x", "max_x", "min_y", "max_y", "company_id", "for_address", "geo_type" };
            worker.Insert("f_geozones", cols, new List<string> { "База", "37.6", "37.7", "55.7", "55.8", "7", "1", "0" });
            worker.Insert("f_geozones", cols, new List<string> { "Поле", "9.9", "10.1", "9.9", "10.1", "7", "1", "0" });
            FMAclient fma = new FMAclient(worker, 7, "ru-ru");
            string tval = "";
            Assert.Equal("База, Москва, Красная площадь", fma.getAddress(FMAclient.getDoubleLatLon(55.7541, 37.6205), ref tval));
            Assert.EndsWith("Москва, Красная площадь", tval);
            Assert.Equal("Поле", fma.getAddress(10.0, 10.0));
        }
    }
}
