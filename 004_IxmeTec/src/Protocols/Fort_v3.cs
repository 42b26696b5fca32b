/*
 * Recognises and decodes binary packets that start with the byte 0xDA and give their total length
 * as a big-endian value in bytes 3-4. checkProtocol inspects the first packet to accept the stream
 * and reads the device serial from the BCD bytes 6-13. ProcessData then scans each received buffer
 * for 0xDA markers, copies out every complete packet, and passes Razbor_Fort_v3's MTInfo result to
 * ToDB. Razbor_Fort_v3 walks tagged blocks (0x1F, 0x2F, 0x3F, 0x4F, 0x5F), each made of a tag
 * byte, a length byte and then sub-records; the high nibble of a sub-record's first byte picks its
 * kind and the low nibble usually gives a size or an index. An unknown tag, a sub-record that
 * consumes no bytes, a block overrun or any exception makes the parse return null. BCD fields are
 * read by formatting a byte as two hex digits and parsing that text.
 */
using System;
using IxmeTec;

namespace Protocols
{
  /// <summary>
  /// Tworker subclass that plugs this packet format into the base class's hooks for detection
  /// (checkProtocol), stream handling (ProcessData) and creating instances (getNew).
  /// </summary>
  public class Protocol : Tworker
  {
    public Protocol()
    {
      // Name is the label under which the base class knows this protocol, and it is the only state
      // this constructor sets.
      Name = "FORT-DB";
      
    }

    /// <summary>
    /// Returns a freshly constructed Protocol, with Name set by the constructor, rather than this
    /// instance.
    /// </summary>
    public override Tworker getNew()
    {
      return new Protocol();
    }

    


    /// <summary>
    /// Accepts the buffer when it holds more than 5 bytes, starts with 218 (0xDA, the same marker
    /// ProcessData scans for) and declares a length in bytes 3-4 that does not exceed len. On
    /// success the serial from bytes 6-13 is stored in both the out parameter and IMEI. The type
    /// byte at index 5 is not inspected here.
    /// </summary>
    public override bool checkProtocol(byte[] data, int len, out string _IMEI)
    {
      // _IMEI must be assigned on every path, so a rejected buffer leaves it empty.
      _IMEI = "";
      if (len > 5 && data[0] == 218)
      {
        // The length is big-endian and counts the whole packet from its 0xDA byte: bytes 0x00,0x2A
        // give 0*256+42 = 42.
        int packetLen = data[3] * 256 + data[4];
        // The whole first packet must already be in the buffer before the stream is accepted.
        if (packetLen <= len)
        {
          // Each byte becomes two hex digits, so 0x35 yields "35", and the eight bytes give a
          // 16-character string.
          string temp = ConvertBCDtoStr(data[0 + 6]) + ConvertBCDtoStr(data[0 + 7]) + ConvertBCDtoStr(data[0 + 8]) + ConvertBCDtoStr(data[0 + 9]) + ConvertBCDtoStr(data[0 + 10]) + ConvertBCDtoStr(data[0 + 11]) + ConvertBCDtoStr(data[0 + 12]) + ConvertBCDtoStr(data[0 + 13]);
          _IMEI = temp.Substring(1);//первая цифра - это информация о чётности ИМЕР (0 - четное, 1 - не чет)
          // Removing the first of the 16 digits leaves 15, which are kept in both the out value
          // and the inherited IMEI.
          IMEI = _IMEI;
          return true;

        }
      }
      return false;
    }

    /// <summary>
    /// Scans the first len bytes for 0xDA markers and stops at each complete packet to parse it and
    /// store the result. Bytes that are not a marker are stepped over one at a time. Returns the
    /// position where scanning stopped, or 0 after an error outside the per-packet handling.
    /// </summary>
    public override int ProcessData(byte[] data, int len)
    {

      int i = 0;
      // maxiter counts loop passes. It bounds the scan when a packet does not move i forward.
      int maxiter = 0;
      try
      {
        // The raw bytes go to Buff before parsing, and the outer catch clears Buff again on
        // failure.
        Buff.setData(data, len);
        while (i < len)
        {
          maxiter++;
          // A marker is only considered when at least six bytes remain from i, so that the length
          // bytes at i+3 and i+4 exist.
          if ((i + 5 < len) && (data[i] == 0xDA))
          {
            // The length is read the same way as in checkProtocol, relative to the marker at i.
            int packetLen = data[i + 3] * 256 + data[i + 4];
            // Only a packet lying wholly inside the buffer is parsed. Otherwise i jumps to len and
            // the loop ends, so this call leaves the trailing partial packet unparsed.
            if (i + packetLen<=len)
            {
              try
              {
                // The packet is copied out so that Razbor_Fort_v3 sees offsets relative to its own
                // 0xDA byte, as its fixed indexes 3, 4 and 5 require.
                byte[] packet = new byte[packetLen];
                Array.Copy(data, i, packet, 0, packetLen);
                // ToDB receives whatever Razbor_Fort_v3 returns, including null when the packet
                // fails to parse.
                ToDB(Razbor_Fort_v3(packet));
              }
              catch (Exception ex)
              {
                // A failure in one packet is logged, and the scan still moves past that packet by
                // packetLen.
                ToLog("Ошибка обработки пакета", ex);
              }
              // A declared length of 0 leaves i unchanged here, and the maxiter check below is
              // what ends that repetition.
              i = i + packetLen;
            }else
              i = len;

          }
          else i++;
          // Every pass raises maxiter, so the loop is forced to stop after len+1 passes: for len
          // 100, the 101st pass sets i to 100.
          if (maxiter>len)i = len;
        }
      }
      catch (Exception ex)
      {
        // Errors outside the per-packet try, such as from Buff.setData or the marker test, clear
        // Buff and report 0.
        ToLog("Ошибка обработки принятых данных", ex);
        Buff.clear();
        return 0;
      }

      // On a normal exit i always equals len: each step either stays within len (i++ below len, or
      // i+packetLen <= len) or sets i to len.
      return i;
    }

    

    /// <summary>
    /// подучить ASCII строку из BCD байта
    /// </summary>
    /// <param name="BCD">байт</param>
    static string ConvertBCDtoStr(byte BCD)
    { return String.Format("{0:X2}", BCD); }
    
    /// <summary>
    /// конвертировать BCD байт в число 0-99
    /// </summary>
    static int ConvertBCDtoInt(byte BCD)
    {
      // Combines the two decimal digits held in the nibbles, so 0x59 gives 5*10+9 = 59. Nibbles
      // above 9 are not rejected, so 0x1A gives 1*10+10 = 20.
      return ((BCD >> 4) & 0xF) * 10 + (BCD & 0xF);
    }

    /// <summary>
    /// Разбирает пакеты протокола Fort-телематика версии 3.хх
    /// </summary>
    public MTInfo Razbor_Fort_v3(byte[] data)
    {

      // Decodes one packet, which starts at index 0 with its 0xDA byte, into an MTInfo. After the
      // header it walks blocks of tag byte, length byte and body; i tracks the block position and
      // j the offset inside the current body. Returns null if the length field exceeds the array,
      // on an unknown block tag, on a sub-record that consumes nothing, on a body whose records
      // run past its length, or on any exception, which is also logged.
      MTInfo info = new MTInfo();
      // SRVDate is the server's receive time in UTC. It is separate from MTDate, which comes from
      // the device's time records.
      info.SRVDate = DateTime.Now.ToUniversalTime();
      // hassat is set only by a type-2 record of size 3 in a 0x2F block, and it decides the
      // satellite count reported at the end.
      bool hassat = false;
      try
      {
        int packetLen = data[3] * 256 + data[4];
        // A packet shorter than its own length field is rejected before any block is read.
        if (packetLen > data.Length)
        {
          return null;
        }
        // i starts at the type byte, index 5.
        int i = 5;
        // The type byte decides whether an 8-byte BCD serial follows and which value sensor bb
        // gets. Any other type byte adds neither.
        switch (data[5])
        {
          case 0x5D://серйный номер в ответ на команду 0x3A
            info.addSensor("bb", 0);//полный

            // The serial is decoded as in checkProtocol: bytes 6-13 become 16 hex digits.
            string temp1 = ConvertBCDtoStr(data[6]) + ConvertBCDtoStr(data[7]) + ConvertBCDtoStr(data[8]) + ConvertBCDtoStr(data[9]) + ConvertBCDtoStr(data[10]) + ConvertBCDtoStr(data[11]) + ConvertBCDtoStr(data[12]) + ConvertBCDtoStr(data[13]);
            info.IMEI = temp1.Substring(1);//первая цифра - это информация о чётности ИМЕР (0 - четное, 1 - не чет)
            // Skips the eight serial bytes, so i is 13 before the step below.
            i += 8;
            break;
          case 0x5E://серйный номер в ответ на команду 0x3A
            info.addSensor("bb", 1);//сокращ
            string temp2 = ConvertBCDtoStr(data[6]) + ConvertBCDtoStr(data[7]) + ConvertBCDtoStr(data[8]) + ConvertBCDtoStr(data[9]) + ConvertBCDtoStr(data[10]) + ConvertBCDtoStr(data[11]) + ConvertBCDtoStr(data[12]) + ConvertBCDtoStr(data[13]);
            info.IMEI = temp2.Substring(1);//первая цифра - это информация о чётности ИМЕР (0 - четное, 1 - не чет)
            i += 8;
            break;
          case 0x5A://ответ на команду 0x3A
            info.addSensor("bb", 0);//полный
            break;
          case 0x5B://ответ на команду 0x3A
            info.addSensor("bb", 1);//сокращ
            break;

        }

        // Moves i past one more byte, so blocks start at index 14 after a serial and at index 6
        // otherwise.
        i += 1;//контр. сумма
        // Both power sensors are set to 0 up front so that they exist even when no power record
        // follows. A type-5 or type-6 record in a 0x1F block adds them again with the measured
        // value.
        info.addSensor("intpwr", 0);//внутреннее питание
        info.addSensor("extpwr", 0);//внешнее питание
        // Blocks are read until packetLen. Each case must leave i past its own block, or the
        // startblock check below returns null.
        while (i < packetLen)
        {//выбираем данные из пакета в цикле
          int startblock = i;
          
          // The tag byte picks the block kind. Only 0x1F, 0x2F, 0x3F, 0x4F and 0x5F move i.
          switch (data[i])
          {
            case 0x1F:
              {
                i++;
                //блок ИНТЕРНЕТ-ДАТЧИКИ
                int len = data[i++];
                // j is the offset within this block's len-byte body, which starts at i, after the
                // tag and length bytes.
                int j = 0;
                while (j < len)
                {
                  int startblock1 = j;
                  // type is the high nibble of the sub-record's first byte. Most branches below
                  // use the low nibble as a size or an index.
                  byte type = (byte)((data[i + j] & 0xF0) >> 4);
                  // Some records are matched on their whole first byte here. The nibble tests
                  // below still run afterwards, using the type computed before this switch.
                  switch (data[i + j])
                  {
                    case 0x16:
                      {//Время из GPS приемника
                        j++;
                        try
                        {
                          // Six BCD bytes follow in the order day, month, year, hour, minute,
                          // second. A byte with a hex digit above 9, such as 0x3A, makes
                          // Int32.Parse throw.
                          int day = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          int month = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          int year = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          // Two-digit years pivot at 90, so 24 becomes 2024 and 95 becomes 1995.
                          if (year < 90) year += 2000; else year += 1900;
                          int hour = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          int minute = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          int second = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          info.MTDate = new DateTime(year, month, day, hour, minute, second);
                        }
                        catch 
                        {
                          
                          // An unparsable or impossible date falls back to the server's current
                          // UTC time.
                          info.MTDate = DateTime.Now.ToUniversalTime();
                        }
                      }
                      break;
                    case 0x0e:
                      {//время 
                        j++;
                        // Four bytes, least significant first, count seconds from the Unix epoch,
                        // so 3C 00 00 00 gives 60 seconds past it.
                        long time = data[i + j++] + (data[i + j++] * 256) + (data[i + j++] * 256 * 256) + (data[i + j++] * 256 * 256 * 256);
                        // The epoch is built without a Kind, so MTDate here carries
                        // DateTimeKind.Unspecified.
                        DateTime date0 = new DateTime(1970, 1, 1, 0, 0, 0);
                        info.MTDate = date0.AddSeconds(time);
                      }
                      break;
                    // Same layout and fallback as record 0x16.
                    case 0xA6://Время из GPS приемника 2
                      {
                        j++;
                        try
                        {
                          int day = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          int month = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          int year = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          if (year < 90) year += 2000; else year += 1900;
                          int hour = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          int minute = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          int second = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                          info.MTDate = new DateTime(year, month, day, hour, minute, second);
                        }
                        catch 
                        {
                          
                          info.MTDate = DateTime.Now.ToUniversalTime();
                        }
                      }
                      break;
                    case 0xB4://Последняя известная корректное местоположение, и время где они определены
                      // Records B4, A4 and B6 end the scan of this block: setting j to len skips
                      // whatever bytes remain in the body.
                      j = len;//пропускаем остаток блока
                      break;
                    case 0xA4://датчик последних навигационных данных 512
                      j = len;//пропускаем остаток блока
                      break;
                    case 0xB6:
                      j = len;//пропускаем остаток блока
                      break;
                  }
                  
                  // Relay record: a single byte whose low nibble is the value, so 0x23 stores
                  // caseopen 3.
                  if (type == 0x2)//датчик состояния реле
                  {
                    info.addSensor("caseopen", data[i + j] & 0x0F);
                    j += 1;
                  }
                  if (type == 0x3)//Тс //внутренний датчик состояния логический
                  {
                    // The low nibble gives 1 to 4 value bytes, read most significant first: size 2
                    // with bytes 01 02 gives 258. Any other size consumes only this header byte.
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 1)
                    {
                      info.addSensor("state", data[i + j++]);
                    }
                    if (size == 2)
                    {
                      info.addSensor("state", data[i + j++] * 256 + data[i + j++]);
                    }
                    if (size == 3)
                    {
                      info.addSensor("state", data[i + j++] * 256 * 256 + data[i + j++] * 256 + data[i + j++]);
                    }
                    if (size == 4)
                    {
                      info.addSensor("state", data[i + j++] * 256 * 256 * 256 + data[i + j++] * 256 * 256 + data[i + j++] * 256 + data[i + j++]);
                    }
                  }
                  if (type == 0x4)//Тд //внутренний датчик состояния логический
                  {
                    // Same size rule and byte order as type 3, stored as act.
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 1)
                    {
                      info.addSensor("act", data[i + j++]);
                    }
                    if (size == 2)
                    {
                      info.addSensor("act", data[i + j++] * 256 + data[i + j++]);
                    }
                    if (size == 3)
                    {
                      info.addSensor("act", data[i + j++] * 256 * 256 + data[i + j++] * 256 + data[i + j++]);
                    }
                    if (size == 4)
                    {
                      info.addSensor("act", data[i + j++] * 256 * 256 * 256 + data[i + j++] * 256 * 256 + data[i + j++] * 256 + data[i + j++]);
                    }
                  }
                  if (type == 0x5)//Внутреннее питание
                  {
                    // Power is two BCD bytes, whole volts then hundredths: 12 34 gives 12 + 34/100
                    // = 12.34. Sizes other than 2 consume only the header byte.
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 2)
                    {
                      double val = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                      val += ((Double)(Double.Parse(ConvertBCDtoStr(data[i + j++])) / 100.0));
                      info.addSensor("intpwr", val);
                    }
                  }
                  if (type == 0x6)//Внешнее питание
                  {
                    // Same encoding as internal power.
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 2)
                    {
                      double val = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                      val += ((Double)(Double.Parse(ConvertBCDtoStr(data[i + j++])) / 100.0));
                      info.addSensor("extpwr", val);
                    }
                  }
                  if (type == 0x7)//состояние входов
                  {//пока не привязываем
                    // Input bytes are skipped according to size and are not stored.
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 1)
                    {
                      j++;//значения получаем в других пакетах
                    }
                    if (size == 2)
                    {
                      j++;
                      j++;
                    }
                    if (size == 3)
                    {
                      j++;
                      j++;
                      j++;
                    }
                    if (size == 4)
                    {
                      j++;
                      j++;
                      j++;
                      j++;
                    }
                  }
                  // A sub-record that matched no branch leaves j unchanged, and returning null
                  // here stops an endless loop over the same byte.
                  if (startblock1 == j)
                  {//исключаем зацикливание
                    return null;
                  }

                }
                // A last record that ran past len means the records do not fit the declared body,
                // so the packet is rejected. Otherwise i moves on to the next block tag.
                if (len < j)
                {//исключаем зацикливание
                  return null;
                }
                else i += len;
                break;
              }
            case 0x2F:
              {
                i++;
                int len = data[i++];
                int j = 0;
                //GPS
                while (j < len)
                {
                  // GPS block: its sub-records carry the fix time, coordinates, precision and
                  // satellite counts.
                  int startblock1 = j;
                  byte type = (byte)((data[i + j] & 0xF0) >> 4);
                  if (type == 1)
                  {//координаты
                    // Size 6 is a BCD date-time as in the 0x1F block, and size 4 is little-endian
                    // epoch seconds.
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 6)
                    {

                      // Unlike the 0x1F block, a parse failure here leaves MTDate as it was.
                      try
                      {
                        int day = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                        int month = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                        int year = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                        if (year < 90) year += 2000; else year += 1900;
                        int hour = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                        int minute = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                        int second = Int32.Parse(ConvertBCDtoStr(data[i + j++]));
                        info.MTDate = new DateTime(year, month, day, hour, minute, second);
                      }
                      catch 
                      {
                      }
                    }
                    if (size == 4)
                    {
                      long time = data[i + j++] + (data[i + j++] * 256) + (data[i + j++] * 256 * 256) + (data[i + j++] * 256 * 256 * 256);
                      DateTime date0 = new DateTime(1970, 1, 1, 0, 0, 0);
                      info.MTDate = date0.AddSeconds(time);
                    }
                  }

                  if (type == 2)
                  {//ориентация ГЛОНАСС
                    byte size = (byte)(data[i + j++] & 0x0F);
                    // Only the header byte is consumed. Size 3 records that satellite data is
                    // present, through hassat.
                    if (size == 3) hassat = true;//8-битная ориентация




                  }
                  if (type == 3)
                  {//только ГЛОНАСС
                    // Only the header byte is consumed.
                    byte t250 = (byte)(data[i + j++] & 0x0F);
                  }
                  if (type == 4)
                  {
                    // The low nibble selects the coordinate encoding: 1 for BCD fields in 17
                    // bytes, 2 for floats in 15 bytes, both counts including the header.
                    byte t51 = (byte)(data[i + j++] & 0x0F);
                    if (t51 == 1)
                    {
                      int znak = 1;
                      // Latitude takes a sign byte, whose high nibble 1 makes the value negative,
                      // then one BCD degree byte and three BCD minute bytes.
                      if ((byte)(data[i + j++] & 0xF0) == 0x10) znak = -1;//отрицательная широта
                      double lat = 0;
                      lat = Double.Parse(ConvertBCDtoStr(data[i + j++]));
                      string temp2 = ConvertBCDtoStr(data[i + j++]);
                      // The minutes are built as the text MM, separator, mmmm, using the current
                      // culture's separator because Double.Parse here also follows the current
                      // culture.
                      temp2 += System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
                      temp2 += ConvertBCDtoStr(data[i + j++]);
                      temp2 += ConvertBCDtoStr(data[i + j++]);
                      // Example: degree byte 0x55 and minute bytes 45 12 34 give the text 45.1234,
                      // so lat = 55 + 45.1234/60 = 55.75206.
                      lat += (double)(Double.Parse(temp2) / 60.0);
                      info.addSensor("lat", lat * znak);

                      znak = 1;
                      // Longitude's sign shares a byte with its hundreds digit: 0x11 0x37 give
                      // sign -1 and the degree text 0137, which is 137.
                      if ((byte)(data[i + j] & 0xF0) == 0x10) znak = -1;
                      temp2 = ConvertBCDtoStr((byte)(data[i + j++] & 0x0F));
                      temp2 += ConvertBCDtoStr(data[i + j++]);
                      double lon = Double.Parse(temp2);
                      temp2 = ConvertBCDtoStr(data[i + j++]);
                      temp2 += System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
                      temp2 += ConvertBCDtoStr(data[i + j++]);
                      temp2 += ConvertBCDtoStr(data[i + j++]);
                      lon += (double)(Double.Parse(temp2) / 60.0);
                      info.addSensor("lon", lon * znak);
                      // Speed and angle are each two BCD bytes in tenths, so 01 23 gives 123/10 =
                      // 12.3.
                      temp2 = ConvertBCDtoStr(data[i + j++]);
                      temp2 += ConvertBCDtoStr(data[i + j++]);
                      info.addSensor("speed", Double.Parse(temp2) / 10.0);

                      temp2 = ConvertBCDtoStr(data[i + j++]);
                      temp2 += ConvertBCDtoStr(data[i + j++]);
                      info.addSensor("angle", Double.Parse(temp2) / 10.0);

                      // Altitude is a big-endian 16-bit value offset by 1000, so 03 E8 (1000) is
                      // stored as 0.
                      info.addSensor("alt", (data[i + j++] * 256 + data[i + j++]) - 1000);
                    }
                    if (t51 == 2)
                    {
                      //Координаты
                      float lat = System.BitConverter.ToSingle(new byte[] { data[i + j++], data[i + j++], data[i + j++], data[i + j++] }, 0);
                      // Each float is read in the host's byte order and holds degrees*100 plus
                      // minutes: 5545.12 gives cel 55, a remainder of 45.12, and 55 + 45.12/60 =
                      // 55.752.
                      int cel = (int)(lat / 100);
                      lat = lat - cel * 100;
                      info.addSensor("lat", (double)(cel + lat / 60));
                      lat = System.BitConverter.ToSingle(new byte[] { data[i + j++], data[i + j++], data[i + j++], data[i + j++] }, 0);
                      cel = (int)(lat / 100);
                      lat = lat - cel * 100;
                      info.addSensor("lon", (double)(cel + lat / 60));
                      // Speed is an unsigned 16-bit value in tenths, angle an unsigned 16-bit
                      // value and altitude a signed 16-bit value, all in host byte order.
                      info.addSensor("speed", System.BitConverter.ToUInt16(new byte[] { data[i + j++], data[i + j++] }, 0) / 10.0);
                      info.addSensor("angle", (double)System.BitConverter.ToUInt16(new byte[] { data[i + j++], data[i + j++] }, 0));
                      info.addSensor("alt", (double)System.BitConverter.ToInt16(new byte[] { data[i + j++], data[i + j++] }, 0));
                    }
                  }
                  if (type == 10)
                  {
                    // Precision record: size 1 is one byte in tenths (15 gives 1.5), and size 2 is
                    // a big-endian pair in tenths.
                    byte t210 = (byte)(data[i + j++] & 0x0F);
                    if (t210 == 1)
                    {
                      info.addSensor("mdop", (double)(data[i + j++] / 10.0));
                    }
                    if (t210 == 2)
                    {
                      info.addSensor("mdop", (double)(((data[i + j++] * 256) + data[i + j++]) / 10.0));
                    }
                  }
                  if (type == 6)
                  {
                    // Distance is a 4-byte float that follows a header whose low nibble is 0.
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 0)
                    {
                      float dist = System.BitConverter.ToSingle(new byte[] { data[i + j++], data[i + j++], data[i + j++], data[i + j++] }, 0);
                      info.addSensor("dist", dist);
                    }
                  }
                  if (type == 0x0C || type == 0x0D)
                  {
                    // Count records are a single byte whose low five bits hold the count, so 0xC5
                    // gives 5 and 0xD5 gives 21.
                    info.addSensor("vissat", (byte)(data[i + j++] & 0x1F));
                  }
                  if (type == 0x0E || type == 0x0F)
                  {
                    // Same encoding, stored as sat. The value is then subject to the hassat rule
                    // at the end of the method.
                    info.addSensor("sat", (byte)(data[i + j++] & 0x1F));
                  }
                  if (startblock1 == j)
                  {//исключаем зацикливание
                    return null;
                  }


                }
                if (len < j)
                {//исключаем зацикливание
                  return null;
                }
                else i += len;
                break;
              }
            case 0x3F:
              {
                i++;
                int len = data[i++];
                int j = 0;
                //NET
                while (j < len)
                {
                  int startblock1 = j;
                  // Network block: its sub-records carry registration state, Wi-Fi level, cell
                  // identity and GSM level.
                  byte type = (byte)((data[i + j] & 0xF0) >> 4);
                  if (type == 1)
                  {
                    // Only the header byte is consumed. Its size nibble alone sets net to 1 for 4
                    // and to 2 for 6.
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 4)
                    {
                      info.addSensor("net", 1);
                    }
                    if (size == 6)
                    {
                      info.addSensor("net", 2);
                    }
                  }
                  if (type == 2)
                  {

                    // Skips 1 to 4 value bytes without storing them.
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 1)
                    {
                      j++;
                    }
                    if (size == 2)
                    {
                      j++;
                      j++;
                    }
                    if (size == 3)
                    {
                      j++;
                      j++;
                      j++;
                    }
                    if (size == 4)
                    {
                      j++;
                      j++;
                      j++;
                      j++;
                    }
                  }
                  if (type == 3)
                  {
                    // The value is one signed byte, so 0xB5 is stored as -75.
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 1)
                    {
                      //wifi
                      info.addSensor("wifi", (sbyte)data[i + j++]);
                    }

                  }
                  if (type == 4)
                  {
                    // Cell record: the low nibble is the cell index, followed by four 16-bit
                    // values in host byte order, 9 bytes in all.
                    byte cell = (byte)(data[i + j++] & 0x0F);
                    int mcc = (UInt16)System.BitConverter.ToUInt16(new byte[] { data[i + j++], data[i + j++] }, 0);
                    int mnc = (UInt16)System.BitConverter.ToUInt16(new byte[] { data[i + j++], data[i + j++] }, 0);
                    int lac = (UInt16)System.BitConverter.ToUInt16(new byte[] { data[i + j++], data[i + j++] }, 0);
                    int cid = (UInt16)System.BitConverter.ToUInt16(new byte[] { data[i + j++], data[i + j++] }, 0);
                    // An all-zero cell is not stored. Otherwise the sensor cellid plus the index
                    // holds the text mcc,mnc,lac,cid.
                    if (mcc > 0 || mnc > 0 || lac > 0 || cid > 0)
                    {
                      string val = String.Format("{0},{1},{2},{3}", mcc, mnc, lac, cid);
                      info.addSensor("cellid" + cell, val);
                    }
                  }
                  if (type == 0x0c||type == 0x0d)//2 gsm
                  {
                    // GSM level is the low five bits scaled to a percentage, so 31 gives 100 and
                    // 15 gives about 48.4.
                    info.addSensor("gsm", (data[i + j++] & 0x1f) * 100.0 / 31);

                  }
                  if (startblock1 == j)
                  {//исключаем зацикливание
                    return null;
                  }

                }
                if (len < j)
                {//исключаем зацикливание
                  return null;
                }
                else i += len;
                break;
              }
            case 0x4F:
              {
                i++;
                int len = data[i++];
                int j = 0;
                //discret
                for (int k = 0; k < 10; k++)
                {
                  // di0 to di9 are set to 0 each time a 0x4F block appears, before its records are
                  // read.
                  info.addSensor("di" + k, 0);
                }
                while (j < len)
                {
                  int startblock1 = j;
                  byte type = (byte)((data[i + j] & 0xF0) >> 4);
                  // Inputs: each of 1 to 4 bytes becomes 8 binary characters, most significant bit
                  // first, and character k is stored as di k. So 0x81 gives di0 = 1, di1 to di6 =
                  // 0 and di7 = 1.
                  if (type == 1)
                  {
                    byte size = (byte)(data[i + j++] & 0x0F);
                    if (size == 1)
                    {
                      string val = "";
                      val = Convert.ToString(data[i + j++], 2);
                      // Padding to 8 keeps the bit positions aligned: Convert.ToString(5, 2) is
                      // 101 and becomes 00000101.
                      while (val.Length < 8)
                      {
                        val = "0" + val;
                      }
                      for (int k = 0; k < 8; k++)
                      {
                        info.addSensor("di" + k, Int32.Parse(val[k].ToString()));
                      }
                    }
                    if (size == 2)
                    {
                      string val = "";
                      val = Convert.ToString(data[i + j++], 2);
                      while (val.Length < 8)
                      {
                        val = "0" + val;
                      }
                      string val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      for (int k = 0; k < 16; k++)
                      {
                        info.addSensor("di" + k, Int32.Parse(val[k].ToString()));
                      }
                    }
                    if (size == 3)
                    {
                      string val = "";
                      val = Convert.ToString(data[i + j++], 2);
                      while (val.Length < 8)
                      {
                        val = "0" + val;
                      }
                      string val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      for (int k = 0; k < 24; k++)
                      {
                        info.addSensor("di" + k, Int32.Parse(val[k].ToString()));
                      }
                    }
                    if (size == 4)
                    {
                      string val = "";
                      val = Convert.ToString(data[i + j++], 2);
                      while (val.Length < 8)
                      {
                        val = "0" + val;
                      }
                      string val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      for (int k = 0; k < 32; k++)
                      {
                        info.addSensor("di" + k, Int32.Parse(val[k].ToString()));
                      }
                    }
                  }
                  if (type == 2)
                  {
                    //выход
                    byte size = (byte)(data[i + j++] & 0x0F);
                    // Outputs use the same bit layout as the inputs and are stored as do k.
                    if (size == 1)
                    {
                      string val = "";
                      val = Convert.ToString(data[i + j++], 2);
                      while (val.Length < 8)
                      {
                        val = "0" + val;
                      }
                      for (int k = 0; k < 8; k++)
                      {
                        info.addSensor("do" + k, Int32.Parse(val[k].ToString()));
                      }
                    }
                    if (size == 2)
                    {
                      string val = "";
                      val = Convert.ToString(data[i + j++], 2);
                      while (val.Length < 8)
                      {
                        val = "0" + val;
                      }
                      string val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      for (int k = 0; k < 16; k++)
                      {
                        info.addSensor("do" + k, Int32.Parse(val[k].ToString()));
                      }
                    }
                    if (size == 3)
                    {
                      string val = "";
                      val = Convert.ToString(data[i + j++], 2);
                      while (val.Length < 8)
                      {
                        val = "0" + val;
                      }
                      string val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      for (int k = 0; k < 24; k++)
                      {
                        info.addSensor("do" + k, Int32.Parse(val[k].ToString()));
                      }
                    }
                    if (size == 4)
                    {
                      string val = "";
                      val = Convert.ToString(data[i + j++], 2);
                      while (val.Length < 8)
                      {
                        val = "0" + val;
                      }
                      string val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      val1 = "";
                      val1 = Convert.ToString(data[i + j++], 2);
                      while (val1.Length < 8)
                      {
                        val1 = "0" + val1;
                      }
                      val += val1;
                      // The 4-byte case walks k downward, but each do k still takes character k,
                      // so the mapping matches the other sizes.
                      for (int k = 31; k >= 0; k--)
                      {
                        info.addSensor("do" + k, Int32.Parse(val[k].ToString()));
                      }
                    }

                  }
                  if (type == 3)
                  {//therm
                    // Temperature record: the low nibble is the sensor number and the next byte is
                    // signed, so 0xF6 stores -10.
                    byte num = (byte)(data[i + j++] & 0x0F);
                    Double thnum = (SByte)data[i + j++];
                    info.addSensor("therm" + num, thnum);
                  }
                  if (type == 0x0c || type == 0x0d)
                  {
                    //AIN
                    byte num = (byte)(data[i + j++] & 0x1F);
                    // Analog input: the number comes from the header's low five bits, then two BCD
                    // bytes give hundredths, so 12 34 gives 12.34.
                    string temp = ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]);
                    double vol = Double.Parse(temp) / 100.0;
                    info.addSensor("ai" + num, vol);
                  }
                  if (type == 0x0e || type == 0x0f)
                  {
                    byte num = (byte)(data[i + j++] & 0x1F);
                    // Same input numbering as the BCD form, but the value is a 4-byte float in
                    // host byte order.
                    float vals = System.BitConverter.ToSingle(new byte[] { data[i + j++], data[i + j++], data[i + j++], data[i + j++] }, 0);
                    info.addSensor("ai" + num, vals);
                    //real
                  }

                  if (startblock1 == j)
                  {//исключаем зацикливание
                    return null;
                  }
                }
                if (len < j)
                {//исключаем зацикливание
                  return null;
                }
                else i += len;
                break;
              }
            case 0x5F:
              {
                i++;
                int len = data[i++];
                int j = 0;
                //counter
                while (j < len)
                {
                  int startblock1 = j;
                  byte type = (byte)((data[i + j] & 0xF0) >> 4);
                  if (type == 1)
                  {
                    // Counter record: a low nibble of 0 to 9 is the counter number and 0x0A marks
                    // an RFID value. Other numbers consume only the header byte.
                    byte num = (byte)(data[i + j++] & 0x0F);
                    
                    if (num < 10)
                    {
                      // The next byte says how many value bytes follow, read most significant
                      // first: a count of 3 with bytes 01 02 03 gives 65536 + 512 + 3 = 66051. A
                      // count of 0 or 1 reads a single byte.
                      int counts = data[i + j++];
                      long val = 0;
                      for (int k = counts - 1; k > 0; k--)
                      {
                        val = val + (long)(Math.Pow(256, k) * data[i + j++]);
                      }
                      val = val + data[i + j++];
                      info.addSensor("cnt" + num, val);
                    }
                    if (num == 0x0A)
                    {
                      // RFID uses the same length-prefixed, most-significant-first layout, held as
                      // a ulong.
                      int counts = data[i + j++];
                      ulong val = 0;
                      for (int k = counts - 1; k > 0; k--)
                      {
                        val = val + (ulong)Math.Pow(256, k) * data[i + j++];
                      }
                      val = val + data[i + j++];
                      info.addSensor("rfid", val);
                    }


                  }
                  
                  
                  if (type == 2)
                  {//CAN
                    // CAN record: the low nibble selects the layout, and the next byte is its
                    // length, len1. Other layouts and lengths consume only these two bytes.
                    byte can_num = (byte)(data[i + j++] & 0x0F);
                   
                    int len1 = data[i + j++];
                    if (can_num == 1)
                    {

                      // Layout 1 reads 28 bytes in a fixed order: speed, gas, fuel (6 BCD bytes in
                      // tenths), tank1, rpm (2 BCD bytes), a 4-byte weight field, hours (6 BCD
                      // bytes in hundredths), distance (6 BCD bytes in hundredths) and engine
                      // temperature.
                      if (len1 == 28)
                      {
                        info.addSensor("can_speed", data[i + j++]);
                        info.addSensor("can_gas", data[i + j++]);
                        string vals = ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]);
                        // The six bytes give twelve BCD digits, so 00 00 01 23 45 67 gives
                        // 1234567/10 = 123456.7.
                        info.addSensor("can_drt", (double)Double.Parse(vals) / 10.0);
                        byte tank1 = data[i + j++];
                        // A zero tank byte is not stored.
                        if (tank1 > 0)
                        {
                          info.addSensor("can_tank1", tank1);
                        }
                        vals = ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]);
                        info.addSensor("can_rpm", int.Parse(vals));
                        // A nonzero first weight byte carries an index in its high nibble,
                        // followed by a big-endian 24-bit value in tenths. The four bytes are
                        // skipped whether or not a weight is stored.
                        if (data[i + j] != 0)
                        {
                          try
                          {
                            Int32 val1 = data[i + j + 1] * 256 * 256 + data[i + j + 2] * 256 + data[i + j + 3];
                            info.addSensor("can_weight" + (Int32)((data[i + j] & 0xF0) >> 4), val1 / 10.0);
                          }
                          catch {}
                          j++;
                          j++;
                          j++;
                          j++;
                        }
                        else
                        {
                          j++;
                          j++;
                          j++;
                          j++;
                        }
                        vals = ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]);
                        info.addSensor("can_mh", (double)Double.Parse(vals) / 100.0);
                        vals = ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]);
                        info.addSensor("can_dist", (double)Double.Parse(vals) / 100.0);
                        // Engine temperature is offset by 40, so 0x5A (90) gives 50.
                        info.addSensor("can_eng_temp", data[i + j++] - 40);
                      }
                      // Length 20 is read with the same fields in the same order as length 28.
                      if (len1 == 20)
                      {
                        info.addSensor("can_speed", data[i + j++]);
                        info.addSensor("can_gas", data[i + j++]);
                        string vals = ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]);
                        info.addSensor("can_drt", (double)Double.Parse(vals) / 10.0);
                        byte tank1 = data[i + j++];
                        if (tank1 > 0)
                        {
                          info.addSensor("can_tank1", tank1);
                        }
                        vals = ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]);
                        info.addSensor("can_rpm", int.Parse(vals));
                        if (data[i + j] != 0)
                        {
                          try
                          {
                            Int32 val1 = data[i + j + 1] * 256 * 256 + data[i + j + 2] * 256 + data[i + j + 3];
                            info.addSensor("can_weight" + (Int32)((data[i + j] & 0xF0) >> 4), val1 / 10.0);
                          }
                          catch {}
                          j++;
                          j++;
                          j++;
                          j++;
                        }
                        else
                        {

                          j++;
                          j++;
                          j++;
                          j++;
                        }
                        vals = ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]);
                        info.addSensor("can_mh", (double)Double.Parse(vals) / 100.0);
                        vals = ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]) + ConvertBCDtoStr(data[i + j++]);
                        info.addSensor("can_dist", (double)Double.Parse(vals) / 100.0);
                        info.addSensor("can_eng_temp", data[i + j++] - 40);

                      }
                    }
                    if (can_num == 2)
                    {
                      // start_can marks the flag byte, and the weight loop below measures len1
                      // from it.
                      int start_can = j;
                      byte packet_can = data[i + j++];
                      // Flag bits: 0x80 for speed, rpm and temperature, 0x40 for fuel, 0x20 for
                      // hours, 0x10 for distance, bits 1-3 for the tank count and bit 0 for
                      // weights. The fields follow in that order, and multi-byte values come least
                      // significant byte first.
                      if ((packet_can & 0x80) > 0)
                      {
                        info.addSensor("can_speed", (byte)data[i + j++]);
                        // rpm is a little-endian binary value here, unlike the BCD rpm of layout
                        // 1.
                        int vals = data[i + j++] + data[i + j++] * 256;
                        info.addSensor("can_rpm", vals);
                        info.addSensor("can_eng_temp", data[i + j++] - 40);
                      }
                      if ((packet_can & 0x40) > 0)
                      {
                        UInt32 vals = (UInt32)data[i + j++] + (UInt32)data[i + j++] * 256 + (UInt32)data[i + j++] * 256 * 256 + (UInt32)data[i + j++] * 256 * 256 * 256;
                        // Fuel is counted in halves, so 200 gives 100. Hours below are in
                        // twentieths and distance in two-hundredths, so 400 gives 20 and 2.
                        info.addSensor("can_drt", vals / 2.0);
                      }
                      if ((packet_can & 0x20) > 0)
                      {
                        UInt32 vals = (UInt32)data[i + j++] + (UInt32)data[i + j++] * 256 + (UInt32)data[i + j++] * 256 * 256 + (UInt32)data[i + j++] * 256 * 256 * 256;
                        info.addSensor("can_mh", vals / (20.0));
                      }
                      if ((packet_can & 0x10) > 0)
                      {
                        UInt32 vals = (UInt32)data[i + j++] + (UInt32)data[i + j++] * 256 + (UInt32)data[i + j++] * 256 * 256 + (UInt32)data[i + j++] * 256 * 256 * 256;
                        info.addSensor("can_dist", vals / 200.0);
                      }
                      // Bits 1-3 give the number of tank bytes, each scaled by 0.4: flags 0x86
                      // give 3 tanks, and a tank byte of 250 gives 100.
                      byte tank = (byte)((packet_can >> 1) & 0x07);
                      for (int d = 1; d <= tank; d++)
                      {
                        info.addSensor("can_tank" + d, data[i + j++] * 0.4);
                      }
                      if ((packet_can & 0x01) > 0)
                      {
                        int n = 1;
                        // Weights are 3-byte little-endian values in halves, numbered from 1, and
                        // are read until j is len1 bytes past the flag byte.
                        while ((j - start_can) < len1)
                        {
                          try
                          {
                            int val1 = data[i + j++] + data[i + j++] * 256 + data[i + j++] * 256 * 256;
                            info.addSensor("can_weight" + (n++), val1 / 2.0);
                          }
                          catch {}
                        }
                      }

                    }
                  }

                  if (type == 3)
                  {
                    // Only record number 5 is decoded, as a little-endian 16-bit value stored as
                    // lls. Other numbers consume only the header byte.
                    byte num = (byte)(data[i + j++] & 0x0F);
                    if (num == 5)
                    {
                      info.addSensor("lls", data[i + j++] + data[i + j++]*256);
                    }
                  }
                  if (type == 4)
                  {
                    byte num = (byte)(data[i + j++] & 0x0F);
                    // Number 0 is stored under lls1, so lls0 never appears. Values are
                    // little-endian 16-bit.
                    if (num == 0) num = 1;
                    info.addSensor("lls"+num, data[i + j++] + data[i + j++]*256);
                  }                

                  if (startblock1 == j)
                  {//исключаем зацикливание
                    return null;
                  }
                }
                if (len < j)
                {//исключаем зацикливание
                  return null;
                }
                else i += len;
                break;
              }
          }
          // An unknown tag leaves i where it was, so the packet is rejected instead of looping
          // forever.
          if (startblock == i)
          {//исключаем зацикливание
            return null;
          }
        }
        // Without hassat, sat is added as 0 after all blocks have been read.
        if (!hassat) info.addSensor("sat", (double)0.0);
        else
        {
          // With hassat, a reported count below 3 is raised to 3 and a missing count becomes 5.
          // The code treats a null lookup as an absent count.
          if (info.Sensors["sat"] != null)
            if ((double)info.Sensors["sat"] < 3) info.addSensor("sat", (double)3.0);
          if (info.Sensors["sat"] == null) info.addSensor("sat", (double)5.0);
        }
      }
      catch (Exception ex)
      {
        // Any exception, such as reading past the end of the array, is logged and becomes a null
        // result, which ProcessData passes on to ToDB.
        ToLog("razbor_fort_v3 error", ex);
        return null;
      }

      return info;
    }

  }


}
