using System;
using System.Collections.Generic;
using System.Linq;

namespace NORTALIN.Tests
{
    /// <summary>
    /// Сборка пакетов FORT-DB (Fort_v3.cs, класс Protocols.Protocol в Protocols/FORT.dll) для тестов.
    /// Пакет, как его разбирает Fort_v3:
    ///   [0]=0xDA; [1..2] не читаются; [3..4] длина всего пакета (старший байт первым); [5] тип пакета:
    ///   0x5D/0x5E: [6..13] серийный номер в BCD (16 цифр, первая - чётность), блоки с байта 14;
    ///   0x5A/0x5B: без номера, блоки с байта 6.
    ///   Блок: id (0x1F питание, 0x2F GPS, 0x3F связь, 0x4F входы/выходы/термо/АЦП, 0x5F счётчики/RFID/CAN/ДУТ),
    ///   байт длины, затем элементы: старшая тетрада - тип, младшая - размер или номер.
    /// </summary>
    public static class FortPacket
    {
        /// <summary>Пакет типа type; imeiBcd - номер (8 байт BCD) или null для пакета без номера.</summary>
        public static byte[] Packet(byte type, byte[] imeiBcd, params byte[][] blocks)
        {
            // Bytes 1 and 2 stay zero because the parser does not read them; bytes 3 and 4 are
            // placeholders until the length is known.
            List<byte> p = new List<byte> { 0xDA, 0, 0, 0, 0, type };
            if (imeiBcd != null) p.AddRange(imeiBcd);
            // The length byte counts only the elements after the id, so a block's content must
            // stay under 256 bytes or the cast wraps it.
            foreach (byte[] b in blocks) { p.Add(b[0]); p.Add((byte)(b.Length - 1)); p.AddRange(b.Skip(1)); }
            // This must run after every byte is appended, because the length covers the whole
            // packet, header included. It is written high byte first: a 300-byte packet gives
            // 0x01, 0x2C.
            p[3] = (byte)(p.Count >> 8); p[4] = (byte)p.Count;
            return p.ToArray();
        }

        /// <summary>Номер из 15 цифр в 8 байт BCD (первая цифра - чётность, здесь 0)</summary>
        public static byte[] ImeiBcd(string imei)
        {
            // The leading "0" is the parity digit, making 16 digits for 8 bytes. A string shorter
            // than 15 digits throws on indexing.
            string s = "0" + imei;
            return Enumerable.Range(0, 8).Select(i => (byte)(((s[2 * i] - '0') << 4) | (s[2 * i + 1] - '0'))).ToArray();
        }

        /// <summary>
        /// Valid only for 0..99: 45 gives 0x45, while 100 or a negative value does not give BCD.
        /// </summary>
        static byte Bcd(int v) { return (byte)(((v / 10) << 4) | (v % 10)); }

        /// <summary>Блок GPS 0x2F: время (0x16, BCD), ориентация ГЛОНАСС (0x23, иначе спутников 0),
        /// координаты 0x41 (градусы и минуты до 0.0001 в BCD), скорость и курс (x10, BCD), высота (+1000), спутники 0xE_.</summary>
        public static byte[] Gps(DateTime t, double lat, double lon, double speed, double angle, int sats)
        {
            // The year keeps two digits, so 2024 is written as 0x24.
            List<byte> b = new List<byte> { 0x2F, 0x16, Bcd(t.Day), Bcd(t.Month), Bcd(t.Year % 100), Bcd(t.Hour), Bcd(t.Minute), Bcd(t.Second), 0x23, 0x41 };
            b.AddRange(Coord(lat, false));
            b.AddRange(Coord(lon, true));
            // Speed and course are scaled by 10 and split into two BCD bytes, so 45.6 gives 456,
            // then 0x04, 0x56. Values of 1000 or more do not fit.
            int sp = (int)Math.Round(speed * 10), an = (int)Math.Round(angle * 10);
            // Altitude is always the raw value 1100. The satellite count shares a byte with the
            // 0xE tag, so it must be 0..15.
            b.AddRange(new[] { Bcd(sp / 100), Bcd(sp % 100), Bcd(an / 100), Bcd(an % 100), (byte)(1100 >> 8), (byte)(1100 & 0xFF), (byte)(0xE0 | sats) });
            return b.ToArray();
        }

        // широта: знак, градусы, минуты, 4 знака долей минуты; долгота: знак с сотнями градусов, градусы, минуты, доли
        static byte[] Coord(double v, bool lon)
        {
            double a = Math.Abs(v);
            int deg = (int)a;
            // Minutes are scaled by 10000. For 55.752, deg = 55 and 0.752 * 60 = 45.12 gives
            // 451200, which becomes bytes 0x45, 0x12, 0x00.
            int min4 = (int)Math.Round((a - deg) * 60 * 10000);
            // The sign sits in the high nibble. For longitude it shares the byte with the hundreds
            // digit, so -137.x gives 0x11.
            byte sign = (byte)(v < 0 ? 0x10 : 0);
            List<byte> r = lon ? new List<byte> { (byte)(sign | deg / 100), Bcd(deg % 100) } : new List<byte> { sign, Bcd(deg) };
            r.AddRange(new[] { Bcd(min4 / 10000), Bcd(min4 / 100 % 100), Bcd(min4 % 100) });
            return r.ToArray();
        }

        /// <summary>Блок входов 0x4F: дискретные входы одним байтом (di0 - старший бит), ai1 (0xC1, x100 в BCD)</summary>
        public static byte[] Inputs(byte di, double ai1)
        {
            // Scaled by 100 into two BCD bytes: 12.34 gives 1234, then 0x12, 0x34. The range is
            // 0..99.99.
            int a = (int)Math.Round(ai1 * 100);
            return new byte[] { 0x4F, 0x11, di, 0xC1, Bcd(a / 100), Bcd(a % 100) };
        }

        /// <summary>Блок счётчиков 0x5F: cnt1 и cnt2 (4 байта, старший первым), RFID (4 байта), ДУТ lls (0x35, младший байт первым)</summary>
        public static byte[] Counters(uint cnt1, uint cnt2, uint rfid, int lls)
        {
            List<byte> b = new List<byte> { 0x5F };
            foreach (var c in new[] { (0x11, cnt1), (0x12, cnt2), (0x1A, rfid) })
                b.AddRange(new[] { (byte)c.Item1, (byte)4 }.Concat(Enumerable.Reverse(BitConverter.GetBytes(c.Item2))));
            // Only the low 16 bits are kept, low byte first: 10000 gives 0x10, 0x27.
            b.AddRange(new byte[] { 0x35, (byte)(lls & 0xFF), (byte)(lls >> 8) });
            return b.ToArray();
        }
    }
}
