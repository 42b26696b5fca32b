/*
 * Tests the FORT-DB protocol worker and the protocol loader: packets are built with FortPacket and
 * fed to checkProtocol, ProcessData and SupportedProtocols. Worker connects the ToDBevent, LogTW
 * and TWanswer callbacks to lists, so each test reads the parsed MTInfo records, log lines and
 * replies from those lists. The loader test copies IxmeTec.dll into the Protocols folder next to
 * the test assembly, and the broken-packet test deletes and then reads razbor_err.txt in the same
 * folder, so both depend on that output directory. The last test round-trips an MTInfo through its
 * text form under ru-RU and restores the thread culture afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using IxmeTec;
using Xunit;

namespace NORTALIN.Tests
{
    /// <summary>
    /// Протокол FORT-DB (Fort_v3.cs, класс Protocols.Protocol в Protocols/FORT.dll) и загрузчик протоколов.
    /// Пакеты собирает FortPacket (там же их разметка).
    /// </summary>
    public class IxmeTecTests
    {
        /// <summary>
        /// BCD form of Imei with two digits per byte: sixteen nibbles carry fifteen digits, so the
        /// first nibble is zero.
        /// </summary>
        static readonly byte[] ImeiBcd = { 0x03, 0x56, 0x93, 0x80, 0x35, 0x64, 0x38, 0x09 };
        const string Imei = "356938035643809";

        /// <summary>
        /// Passing null instead of ImeiBcd gives a packet without a device number; ProcessData then
        /// gives such a record the IMEI of an earlier packet, as the two-packet test checks.
        /// </summary>
        static byte[] Packet(byte type, bool withImei, params byte[][] blocks) { return FortPacket.Packet(type, withImei ? ImeiBcd : null, blocks); }

        // Полный пакет 0x5D со всеми блоками
        static byte[] FullPacket()
        {
            // Several assertions in the two-packet test trace back to these bytes: 0x044C is 1100,
            // so alt is 100; 0x0100 is 256 for cnt1; 0x2710 is 10000 for lls; in the CAN block,
            // 0x3C, 0x03E8 (low byte first) and 0x5A give 60, 1000 and 50.
            return Packet(0x5D, true,
                new byte[] { 0x2F, 0x16, 0x15, 0x03, 0x24, 0x10, 0x20, 0x30,  // дата 15.03.24 10:20:30 (BCD)
                    0x23,                                                      // ориентация ГЛОНАСС: есть спутники
                    0x41, 0x00, 0x55, 0x45, 0x12, 0x34, 0x00, 0x37, 0x36, 0x78, 0x90, // 55°45.1234', 037°36.7890'
                    0x04, 0x56, 0x12, 0x34, 0x04, 0x4C,                        // скорость 45.6, курс 123.4, высота 1100-1000
                    0xE7 },                                                    // спутников 7
                new byte[] { 0x1F, 0x52, 0x12, 0x34, 0x62, 0x24, 0x50 },    // внутр. 12.34 В, внешн. 24.50 В
                new byte[] { 0x4F, 0x11, 0xA0, 0x21, 0x01, 0x31, 0xF6, 0xC2, 0x12, 0x34 }, // di 10100000, do 00000001, therm1 -10, ai2 12.34
                new byte[] { 0x5F, 0x11, 0x02, 0x01, 0x00,                   // cnt1 = 0x0100
                    0x1A, 0x03, 0x12, 0x34, 0x56,                              // rfid = 0x123456
                    0x35, 0x10, 0x27,                                          // lls = 0x2710
                    0x22, 0x05, 0x80, 0x3C, 0xE8, 0x03, 0x5A });               // CAN2: скорость 60, обороты 1000, t 90-40
        }

        // Короткий пакет 0x5A без номера: уровень GSM
        static byte[] GsmPacket() { return Packet(0x5A, false, new byte[] { 0x3F, 0xDF }); }

        /// <summary>
        /// Builds a worker whose callbacks only append to the given lists, so a test can count
        /// records and check that no reply was sent and nothing was logged; the pref argument of
        /// ToDBevent and the id and exception of LogTW are dropped.
        /// </summary>
        static global::Protocols.Protocol Worker(List<MTInfo> records, List<string> log, List<byte[]> answers)
        {
            global::Protocols.Protocol w = new global::Protocols.Protocol();
            w.ToDBevent = (mt, pref) => records.Add(mt);
            w.LogTW = (s, id, ex) => log.Add(s);
            w.TWanswer = b => answers.Add(b);
            return w;
        }

        [Fact] // Задача 1: Fort_v3.checkProtocol узнаёт первый пакет и возвращает IMEI, чужие данные отвергает
        public void Job1_CheckProtocol_FirstPacketGivesImei()
        {
            byte[] p = FullPacket();
            Assert.True(new global::Protocols.Protocol().checkProtocol(p, p.Length, out string imei));
            Assert.Equal(Imei, imei);

            // ASCII NMEA text is not a FORT-DB packet, so checkProtocol must reject it.
            byte[] other = System.Text.Encoding.ASCII.GetBytes("$GPRMC,102030.00,A,5545.1234,N");
            Assert.False(new global::Protocols.Protocol().checkProtocol(other, other.Length, out imei));
            Assert.False(new global::Protocols.Protocol().checkProtocol(p, p.Length - 1, out imei)); // пакет ещё не весь
        }

        [Fact] // Задача 2: ProcessData - два пакета за одно чтение дают две записи MTInfo с датчиками; FORT-DB не подтверждает
        public void Job2_ProcessData_TwoPacketsInOneRead()
        {
            List<MTInfo> rec = new List<MTInfo>(); List<string> log = new List<string>(); List<byte[]> ans = new List<byte[]>();
            global::Protocols.Protocol w = Worker(rec, log, ans);
            byte[] data = FullPacket().Concat(GsmPacket()).ToArray();

            // ProcessData returns the number of bytes it consumed, and it must take the whole
            // buffer even though the buffer holds two packets.
            Assert.Equal(data.Length, w.ProcessData(data, data.Length));
            Assert.Equal(2, rec.Count);
            MTInfo m = rec[0];
            Assert.Equal(Imei, m.IMEI);
            Assert.Equal(new DateTime(2024, 3, 15, 10, 20, 30), m.MTDate);
            // Degrees and minutes become decimal degrees: 55°45.1234' is 55 + 45.1234/60, about
            // 55.752057; the precision argument 6 compares to six decimal places.
            Assert.Equal(55 + 45.1234 / 60, m.getSensorValue("lat"), 6);
            Assert.Equal(37 + 36.789 / 60, m.getSensorValue("lon"), 6);
            Assert.Equal(45.6, m.getSensorValue("speed"), 6);
            Assert.Equal(123.4, m.getSensorValue("angle"), 6);
            Assert.Equal(100, m.getSensorValue("alt"));
            Assert.Equal(7, m.getSensorValue("sat"));
            Assert.Equal(12.34, m.getSensorValue("intpwr"), 6);
            Assert.Equal(24.5, m.getSensorValue("extpwr"), 6);
            // The input byte 0xA0 (10100000) gives di0=1, di1=0, di2=1, so input numbering starts
            // at the most significant bit; di9 lies beyond the byte and reads 0.
            Assert.Equal(new double[] { 1, 0, 1, 0 }, new[] { "di0", "di1", "di2", "di9" }.Select(k => m.getSensorValue(k)));
            // In the same way, the output byte 0x01 sets only its lowest bit, and that bit maps to
            // do7.
            Assert.Equal(1, m.getSensorValue("do7"));
            Assert.Equal(-10, m.getSensorValue("therm1"));
            Assert.Equal(12.34, m.getSensorValue("ai2"), 6);
            Assert.Equal(256, m.getSensorValue("cnt1"));
            Assert.Equal(0x123456, m.getSensorValue("rfid"));
            Assert.Equal(10000, m.getSensorValue("lls"));
            Assert.Equal(new double[] { 60, 1000, 50 }, new[] { "can_speed", "can_rpm", "can_eng_temp" }.Select(k => m.getSensorValue(k)));
            // второй пакет без номера получает IMEI первого, без ориентации ГЛОНАСС спутников 0
            Assert.Equal(Imei, rec[1].IMEI);
            Assert.Equal(100, rec[1].getSensorValue("gsm"), 6);
            Assert.Equal(0, rec[1].getSensorValue("sat"));
            // ProtocolUseConfirm is false, so no acknowledgement goes through TWanswer; the empty
            // log shows that both packets parsed without error.
            Assert.False(w.ProtocolUseConfirm);
            Assert.Empty(ans);
            Assert.Empty(log);

            // последнее известное местоположение (0xB4) в блоке датчиков пропускается, запись остаётся
            byte[] b4 = Packet(0x5D, true, FortPacket.Gps(new DateTime(2024, 3, 15, 10, 20, 30), 55.5, 37.5, 10, 0, 7), new byte[] { 0x1F, 0x52, 0x12, 0x34, 0xB4, 1, 2, 3, 4 });
            // Clears the records so that Assert.Single below counts only the record from the b4
            // packet.
            rec.Clear();
            Assert.Equal(b4.Length, w.ProcessData(b4, b4.Length));
            // intpwr comes before the 0xB4 item and four bytes follow that item; the record still
            // has intpwr, so the rest of the packet parsed.
            Assert.Equal(12.34, Assert.Single(rec).getSensorValue("intpwr"), 6);
        }

        [Fact] // Задача 2: пакет, разорванный между чтениями, ProcessData не собирает: каждое чтение съедается целиком без записи
        public void Job2_ProcessData_PacketSplitAcrossReads()
        {
            List<MTInfo> rec = new List<MTInfo>(); List<string> log = new List<string>();
            global::Protocols.Protocol w = Worker(rec, log, new List<byte[]>());
            byte[] p = FullPacket();
            // The first read stops after 40 bytes, inside the first packet; tail holds the
            // remaining bytes.
            byte[] tail = p.Skip(40).ToArray();

            // Each partial read is reported as fully consumed, so the halves are neither buffered
            // nor joined, and no record comes out.
            Assert.Equal(40, w.ProcessData(p, 40));
            Assert.Equal(tail.Length, w.ProcessData(tail, tail.Length));
            Assert.Empty(rec);
        }

        [Fact] // Задача 2: битый пакет пишется в лог и в razbor_err.txt с HEX принятых байт, следующий пакет разбирается
        public void Job2_ProcessData_BrokenPacketLoggedNextParsed()
        {
            // The error file sits next to the assembly that defines Tworker; deleting it first
            // means the Contains check below sees only text from this run.
            string err = Path.Combine(Path.GetDirectoryName(typeof(Tworker).Assembly.Location), "razbor_err.txt");
            File.Delete(err);
            List<MTInfo> rec = new List<MTInfo>(); List<string> log = new List<string>();
            global::Protocols.Protocol w = Worker(rec, log, new List<byte[]>());
            byte[] broken = Packet(0x5A, false, new byte[] { 0x2F, 0x41, 0x00 }); // координаты обрываются на знаке широты
            byte[] data = broken.Concat(GsmPacket()).ToArray();

            // Even with the broken packet, ProcessData consumes the whole buffer and goes on to
            // parse the following GSM packet, which gives the single record.
            Assert.Equal(data.Length, w.ProcessData(data, data.Length));
            Assert.Single(rec);
            Assert.Equal(100, rec[0].getSensorValue("gsm"), 6);
            // For the one broken packet, the log gets exactly these two lines, in this order.
            Assert.Equal(new[] { "razbor_fort_v3 error", "Ошибка разбора, MTInfo=null" }, log);
            // The HEX dump covers the whole received buffer, both packets, written without dashes.
            Assert.Contains("HEX: " + BitConverter.ToString(data).Replace("-", ""), File.ReadAllText(err));
        }

        [Fact] // Задача 2: координаты числом float (0x42) южнее экватора и западнее Гринвича, скорость с десятыми
        public void Job2_ProcessData_NegativeFloatCoordinates()
        {
            List<MTInfo> rec = new List<MTInfo>();
            global::Protocols.Protocol w = Worker(rec, new List<string>(), new List<byte[]>());
            // Format 0x42 carries the coordinates as floats in ddmm form, which BitConverter
            // writes in host byte order: -5530.0 is 55 degrees 30 minutes, so -55.5, and -3715.0
            // is 37 degrees 15 minutes, so -37.25.
            byte[] item = new byte[] { 0x2F, 0x42 }.Concat(BitConverter.GetBytes(-5530.0f)).Concat(BitConverter.GetBytes(-3715.0f))
                .Concat(new byte[] { 0xC8, 0x01, 0x5A, 0x00, 0x64, 0x00 }).ToArray(); // скорость 456, курс 90, высота 100
            byte[] p = Packet(0x5A, false, item);

            // The return value is ignored here; the test checks only the one record.
            w.ProcessData(p, p.Length);
            Assert.Equal(-55.5, rec[0].getSensorValue("lat"), 6);
            Assert.Equal(-37.25, rec[0].getSensorValue("lon"), 6);
            Assert.Equal(45.6, rec[0].getSensorValue("speed"), 6); //десятые доли скорости (456 / 10.0)
        }

        [Fact] // Задача 3: загрузчик находит FORT-DB в Protocols/, удаляет там IxmeTec.dll, узнаёт протокол и IMEI
        public void Job3_SupportedProtocols_LoadsFortPlugin()
        {
            string bin = Path.GetDirectoryName(typeof(Tworker).Assembly.Location);
            // Puts a copy of IxmeTec.dll among the plugins; overwrite set to true lets the test
            // run again after an earlier copy.
            File.Copy(Path.Combine(bin, "IxmeTec.dll"), Path.Combine(bin, "Protocols", "IxmeTec.dll"), true);
            SupportedProtocols sp = new SupportedProtocols();
            // InitializeProtocols reports how many protocols it loaded and their names, and it
            // removes the IxmeTec.dll copy from Protocols, as the next assertion checks.
            Assert.Equal("1 Protocols: FORT-DB", sp.InitializeProtocols());
            Assert.False(File.Exists(Path.Combine(bin, "Protocols", "IxmeTec.dll")));
            Assert.Equal("FORT-DB", sp.GetListProtoNames());
            // A fresh loader given this name loads the same single protocol.
            Assert.Equal("1 Protocols: FORT-DB", new SupportedProtocols().InitializeProtocols("FORT-DB"));

            Tworker w = sp.getProtocol("FORT-DB");
            Assert.Equal("FORT-DB", w.Name);
            // getProtocol builds a new Tworker on each call, so two calls never return the same
            // object; an unknown name gives null.
            Assert.NotSame(w, sp.getProtocol("FORT-DB"));
            Assert.Null(sp.getProtocol("NONE"));

            byte[] p = FullPacket();
            // The loader's checkProtocol returns the IMEI and the matching worker; when nothing
            // matches, it returns "" and a worker named "unknown".
            Assert.Equal(Imei, sp.checkProtocol(p, p.Length, out Tworker tw));
            Assert.Equal("FORT-DB", tw.Name);
            Assert.Equal("", sp.checkProtocol(new byte[] { 1, 2, 3 }, 3, out tw));
            Assert.Equal("unknown", tw.Name);
            // checkProtocols lists each protocol that accepts the data, which is exactly one here.
            FindedProtos f = Assert.Single(sp.checkProtocols(p, p.Length));
            Assert.Equal("FORT-DB", f.Proto);
            Assert.Equal(Imei, f.IMEI);
        }

        [Fact] // Задача 4: MTInfo.GetStr/GetMTI (строка f_logs_terminal_source) дают ту же запись; getSensorValue
        public void Job4_MTInfo_TextRoundTrip()
        {
            CultureInfo old = Thread.CurrentThread.CurrentCulture;
            // In ru-RU the decimal separator is a comma, so this checks that the text round trip
            // still works; the finally block restores the old culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                MTInfo m = new MTInfo { MTid = 42, MTDate = new DateTime(2024, 3, 15, 10, 20, 30), SRVDate = new DateTime(2024, 3, 15, 10, 21, 0) };
                m.addSensor("lat", 55.752);
                m.addSensor("lls1", 10000);
                // ulong.MaxValue cannot be held exactly by a double, so it is stored and read back
                // through the UInt64 methods.
                m.addSensorUInt64("rfid", 18446744073709551615UL);
                m.addSensor("cellid1", "250,1,7700,12345");

                MTInfo r = MTInfo.GetMTI(m.GetStr());
                Assert.Equal(42UL, r.MTid);
                Assert.Equal(m.MTDate, r.MTDate);
                Assert.Equal(m.SRVDate, r.SRVDate);
                Assert.Equal(55.752, r.getSensorValue("lat"));
                Assert.Equal(10000, r.getSensorValue("lls")); // lls читается и как lls1
                Assert.Equal(18446744073709551615UL, r.getSensorUInt64Value("rfid"));
                Assert.Equal("250,1,7700,12345", r.StringSensors["cellid1"]);
                // Four sensors were added (lat, lls1, rfid and the string sensor cellid1), and all
                // four are counted.
                Assert.Equal(4, r.getSensorsCount());
                // A sensor that was never added reads as NaN, not zero.
                Assert.True(double.IsNaN(r.getSensorValue("speed")));
            }
            finally { Thread.CurrentThread.CurrentCulture = old; }
        }
    }
}
