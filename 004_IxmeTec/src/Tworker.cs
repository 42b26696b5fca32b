/*
 * Defines the base protocol handler that protocol DLLs derive from, plus the delegate types it
 * uses to call into the host. The virtual members (checkProtocol, ProcessData, getMessage,
 * SendCommand and others) are do-nothing defaults for subclasses to override. The non-virtual
 * helpers pass records, photos, text, commands, replies and log lines to delegates the host
 * assigns; each delegate is skipped when null, and exceptions are logged. Photos flow as
 * ToNewPhoto, then ToAppendPhoto chunks, then ToEndPhoto, sharing per-instance name, timestamp and
 * offset fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;

namespace IxmeTec
{
    /// <summary>
    /// Command passed to SendCommand and on to TerminalKomSended.
    /// </summary>
    public class Tmsg
    {
        /// <summary>
        /// Message id in table "messages"
        /// </summary>
        public ulong Uid { get; set; }
        /// <summary>
        /// Command text from client
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// The second argument receives proto_pref, or "Retranslator" once ToDB has seen the terminal's
    /// IMEI change.
    /// </summary>
    public delegate void ToDBDelegate(MTInfo _MTInfo, string proto_pref);
    public delegate void ToNewPhotoDelegate(ulong imei, DateTime dt, string file_name, int size);
    public delegate void ToAppendPhotoDelegate(ulong imei, string file_name, int offset, byte[] data, int start, int len);
    public delegate void ToReNamePhotoDelegate(ulong imei, string old_file_name, string new_file_name, DateTime dt, bool EXIFdatetime);
    public delegate string GetFileStringPhotoDelegate(ulong imei, string old_file_name, string new_file_name, DateTime dt, bool copy);

    public delegate void TWanswerDelegate(byte[] bytes);
    public delegate void TWcloseConnDelegate();
    public delegate void LogTWDelegate(string LogString, string IdString, string ex);

    public delegate void TextFromTerminal(ulong objUid, Tworker w, string message);
    public delegate void KomFromTerminal(ulong objUid, Tworker w);
    public delegate void KomSendedToTerminal(ulong objUid, Tmsg command, Tworker w);

    /// <summary>
    /// One instance per connection. SupportedProtocols keeps one registered instance per Name and
    /// creates working copies with getNew.
    /// </summary>
    public class Tworker
    {
        public ToDBDelegate ToDBevent;
        public ToNewPhotoDelegate ToNewPhotoevent;
        public ToAppendPhotoDelegate ToAppendPhotoevent;
        public ToReNamePhotoDelegate ToReNamePhotoevent;
        public GetFileStringPhotoDelegate GetFileStringPhotoevent;
        public TWanswerDelegate TWanswer;
        public TWcloseConnDelegate TWcloseConn;
        public LogTWDelegate LogTW;
        public TextFromTerminal TerminalRecivedText;
        public KomFromTerminal TerminalRecivedKom;
        public KomSendedToTerminal TerminalKomSended;

        /// <summary>
        /// Key used by SupportedProtocols to register and find handlers, and first item of the log
        /// prefix.
        /// </summary>
        public string Name = "unknown";

        //protocol specified prefix
        public string proto_pref = "";

        //разрешить сменить протокол?
        public bool CanChangeProto = false;

        /// <summary>
        /// Fallback IMEI that ToDB uses when neither the record nor LastIMEI has one.
        /// </summary>
        public string IMEI = "";

        /// <summary>
        /// Last non-empty IMEI that a record brought into ToDB.
        /// </summary>
        internal string LastIMEI = "";

        //было изменение IMEI терминала
        public bool IMEIchanged = false;

        /// <summary>
        /// Zero means no object is assigned. ToDB then leaves MTid alone, and the photo methods do
        /// nothing.
        /// </summary>
        public ulong ObjectUid = 0;

        /// <summary>
        /// ToSave dumps its contents as hex next to each logged exception.
        /// </summary>
        public buffer Buff = new buffer();

        public bool ProtocolUseConfirm = false;

        /// <summary>
        /// Photo state shared by ToNewPhoto, ToAppendPhoto and ToEndPhoto; ToNewPhoto and
        /// ToEndPhoto reset it.
        /// </summary>
        private string photo_name = "";
        private string photo_name_real = "";
        private DateTime photo_dt = DateTime.MinValue;
        private int photo_offset = 0;
        private bool photo_appending = false;

        public UInt32 CountSockRecived = 0;
        public UInt32 CountPaket = 0;
        public UInt32 CountBytes = 0;

        public string pass = "";

        private bool wrongObjUid = false;

        /// <summary>
        /// Overrides return a fresh instance of the derived type; SupportedProtocols calls this to
        /// hand out handlers.
        /// </summary>
        public virtual Tworker getNew()
        {
            return new Tworker();
        }

        public virtual string getInfo()
        {
            return "Protocol";
        }

        /// <summary>
        /// The default never matches, so a plain Tworker is never chosen by
        /// SupportedProtocols.checkProtocol.
        /// </summary>
        public virtual bool checkProtocol(byte[] data, int len, out string _IMEI)
        {
            _IMEI = "";
            return false;
        }

        public virtual int ProcessData(byte[] data, int len)
        {
            return 0;
        }

        public virtual void ActionBeforeSessionCloseOnUnauth(byte[] data, int len)
        {
        }

        public virtual byte[] getFirstMessage(string IMEI)
        {
            return null;
        }

        /// <summary>
        /// Wraps the record in a one-item list, so overriding the list overload covers both.
        /// </summary>
        public virtual byte[] getMessage(MTInfo paket)
        {
            return getMessage(new List<MTInfo>() { paket });
        }

        public virtual byte[] getMessage(List<MTInfo> pakets)
        {
            return null;
        }

        public virtual bool checkMessageAnswer(byte[] data, int len)
        {
            return false;
        }

        /// <summary>
        /// The default reports the command as sent through KomSended, yet returns false.
        /// </summary>
        public virtual bool SendCommand(Tmsg command)
        {
            KomSended(command);
            return false;
        }

        public virtual bool CancelCommand()
        {
            return false;
        }

        public virtual bool CanSendCommand()
        {
            return true;
        }

        public void SendAnswer(byte[] data)
        {
            try
            {
                if (TWanswer != null) TWanswer(data);

            }
            catch (Exception ex)
            {
                ToLog("SendAnswer", ex);
            }
        }

        public void CloseConnection()
        {
            try
            {
                if (TWcloseConn != null) TWcloseConn();

            }
            catch (Exception ex)
            {
                ToLog("TWcloseConn", ex);
            }
        }

        /// <summary>
        /// Sets MTid from ObjectUid when assigned and overwrites SRVDate with the current UTC time.
        /// If the record has no IMEI it takes LastIMEI, then the IMEI field. If LastIMEI is "A" and
        /// a record brings "B", IMEIchanged becomes true and LastIMEI becomes "B". Because
        /// IMEIchanged is never reset here, every later record goes out with the "Retranslator"
        /// prefix.
        /// </summary>
        public void ToDB(MTInfo _MTInfo)
        {
            try
            {
                //проверка заполнения MTInfo
                if (_MTInfo == null)
                {
                    ToLog("Ошибка разбора, MTInfo=null");
                    return;
                }
                //назначаем id объекту
                if (ObjectUid != 0)
                {
                    _MTInfo.MTid = ObjectUid;
                    wrongObjUid = false;
                }
                _MTInfo.SRVDate = System.DateTime.Now.ToUniversalTime();
                //если протоколу определен IMEI/Uid
                if (!String.IsNullOrEmpty(_MTInfo.IMEI))
                {
                    //и он не совпадает с ранее лежащим в LastIMEI: значит терминал заменили
                    if (!String.IsNullOrEmpty(LastIMEI) && LastIMEI != _MTInfo.IMEI) IMEIchanged = true;
                    //сохраняем последний IMEI полученный в протоколе
                    LastIMEI = _MTInfo.IMEI;
                }
                else
                {
                    //если нет: смотрим был ли определен IMEI в историческом LastIMEI (одно подключение обычно)
                    if (!String.IsNullOrEmpty(LastIMEI)) _MTInfo.IMEI = LastIMEI;
                    //если ничего нет, и пробразом нет - нет идетификатора устоойства, пробуем по IMEI из конфига
                    else _MTInfo.IMEI = IMEI;
                }

                if (ToDBevent != null)
                {
                    if (!IMEIchanged) ToDBevent(_MTInfo, proto_pref);
                    else ToDBevent(_MTInfo, "Retranslator");
                }
            }
            catch (Exception ex)
            {
                ToLog("ToDB", ex);
            }
        }

        /// <summary>
        /// The exception argument to LogTW is empty. If LogTW throws, the two-argument overload
        /// logs that exception.
        /// </summary>
        public void ToLog(string log)
        {
            try
            {
                if (LogTW != null) LogTW(log, GetPIID(), "");
            }
            catch (Exception ex)
            {
                ToLog("ToLog error", ex);
            }
        }

        /// <summary>
        /// The overloads chain down: name only, then size 0, then dt = MinValue.
        /// </summary>
        public void ToNewPhoto(string file_name)
        {
            try
            {
                if (ObjectUid == 0) return;
                ToNewPhoto(file_name, 0);
            }
            catch (Exception ex)
            {
                ToLog("ToNewPhoto1", ex);
            }
        }

        public void ToNewPhoto(string file_name, int size)
        {
            try
            {
                if (ObjectUid == 0) return;
                ToNewPhoto(DateTime.MinValue, file_name, size);
            }
            catch (Exception ex)
            {
                ToLog("ToNewPhoto2", ex);
            }
        }

        /// <summary>
        /// State is reset before the ObjectUid check, so an unassigned object still drops an
        /// unfinished photo. Without a dt the name is the UTC tick count; with one it is dt as
        /// "yyMMdd_HHmmss". Then ".jpg" is added, or "_" plus file_name when one is given, so dt
        /// plus "a.jpg" gives "yyMMdd_HHmmss_a.jpg".
        /// </summary>
        public void ToNewPhoto(DateTime dt, string file_name, int size)
        {
            try
            {
                photo_name = "";
                photo_name_real = "";
                photo_dt = dt;
                photo_offset = 0;

                if (ObjectUid == 0) return;
                if (!String.IsNullOrEmpty(file_name)) photo_name_real = file_name;
                if (dt == DateTime.MinValue) photo_name = DateTime.UtcNow.Ticks.ToString(); else photo_name = GetPhotoFM3name();
                if (String.IsNullOrEmpty(photo_name_real)) photo_name += ".jpg"; else photo_name += "_" + photo_name_real;
                if (ToNewPhotoevent != null) ToNewPhotoevent(ObjectUid, dt, photo_name, size);
            }
            catch (Exception ex)
            {
                ToLog("ToNewPhoto", ex);
            }
        }

        public void ToAppendPhoto(byte[] data, int start, int len)
        {
            // An offset of -1 selects the running photo_offset.
            ToAppendPhoto(data, start, len, -1);
        }

        /// <summary>
        /// An explicit offset is passed as is and leaves photo_offset unchanged. A negative offset
        /// uses photo_offset and then advances it by len, so chunks of 100 and 50 bytes land at 0
        /// and 100. Without a prior ToNewPhoto the name becomes the tick count with no extension.
        /// </summary>
        public void ToAppendPhoto(byte[] data, int start, int len, int offset)
        {
            try
            {
                if (ObjectUid == 0) return;
                if (String.IsNullOrEmpty(photo_name))
                {
                    photo_name = DateTime.UtcNow.Ticks.ToString();
                }

                // Copies bytes 0 to start+len, so start still indexes the chunk inside the copy.
                // If data is shorter, the exception is logged and nothing is sent.
                byte[] chunk_photo_data = new byte[len + start];
                Buffer.BlockCopy(data, 0, chunk_photo_data, 0, len + start);
                int appendingoffset = photo_offset;
                if (offset >= 0) appendingoffset = offset;

                // Waits up to 20 × 50 ms = 1 s for another append to clear the flag, then goes
                // ahead either way.
                if (photo_appending)
                {
                    int k = 20;
                    while (photo_appending && k > 0)
                    {
                        k--;
                        System.Threading.Thread.Sleep(50);
                    }
                }
                photo_appending = true;
                if (ToAppendPhotoevent != null) ToAppendPhotoevent(ObjectUid, photo_name, appendingoffset, chunk_photo_data, start, len);
                photo_appending = false;
                if (offset < 0) photo_offset += len;
            }
            catch (Exception ex)
            {
                ToLog("ToAppendPhoto", ex);
            }
        }

        /// <summary>
        /// Passes the temporary name and the name given to ToNewPhoto to the rename delegate. It
        /// does nothing when GetFileStringPhotoevent is unset, even though that delegate is not
        /// called here. The finally resets the photo state on every path, including early returns.
        /// </summary>
        public void ToEndPhoto(bool EXIFdatetime)
        {
            try
            {
                {
                    if (ObjectUid == 0) return;
                    if (GetFileStringPhotoevent == null) return;
                    string file_name = photo_name;
                    if (ToReNamePhotoevent != null) ToReNamePhotoevent(ObjectUid, file_name, photo_name_real, photo_dt, EXIFdatetime);
                }

            }
            catch (Exception ex)
            {
                ToLog("ToEndPhoto", ex);
            }
            finally
            {
                photo_name = "";
                photo_name_real = "";
                photo_dt = DateTime.MinValue;
                photo_offset = 0;
            }
        }

        private string GetPhotoFM3name()
        {
            string filename = photo_dt.ToString("yyMMdd_HHmmss");
            return filename;
        }

        /// <summary>
        /// Log prefix "Name, IMEI:x, ID:n".
        /// </summary>
        private string GetPIID()
        {
            string PIID = "";
            try
            {
                PIID = String.Format("{0}, IMEI:{1}, ID:{2}", Name, IMEI, ObjectUid);
            }
            catch
            {
                PIID = "GetPIID error!";
            }

            return PIID;

        }

        /// <summary>
        /// Sends the message and stack to LogTW, and also appends them to the error file. If ex is
        /// null, the resulting exception is written to the file instead.
        /// </summary>
        public void ToLog(string Description, Exception ex)
        {
            try
            {
                string ExceptionString = ex.Message + "\n\tStack: " + ex.StackTrace;
                if (LogTW != null) LogTW(Description, GetPIID(), ExceptionString);

                ToSave(ExceptionString);

            }
            catch (Exception ex1)
            {
                ToSave("ToLog error: " + ex1.ToString());
            }
        }

        public void RecivedText(string text)
        {
            try
            {
                if (TerminalRecivedText != null) TerminalRecivedText(ObjectUid, this, text);
            }
            catch (Exception ex)
            {
                ToLog("RecivedText", ex);
            }
        }

        public void RecivedKom()
        {
            try
            {
                if (TerminalRecivedKom != null) TerminalRecivedKom(ObjectUid, this);
            }
            catch (Exception ex)
            {
                ToLog("RecivedKom", ex);
            }
        }

        public void KomSended(Tmsg command)
        {
            try
            {
                if (TerminalKomSended != null) TerminalKomSended(ObjectUid, command, this);
            }
            catch (Exception ex)
            {
                ToLog("KomSended", ex);
            }
        }

        /// <summary>
        /// Appends one line to razbor_err.txt beside the executing assembly: local time, log
        /// prefix, buffer contents as hex, then the description. Any failure, including a failed
        /// write, is swallowed.
        /// </summary>
        private void ToSave(string Description)
        {
            try
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string FileName = string.Format("{0}{1}razbor_err.txt", path, Path.DirectorySeparatorChar);
                string HexString = "";

                try
                {
                    if (Buff.BuffHaveData())
                    {
                        StringBuilder HexStringBuilder = new StringBuilder();
                        // Two uppercase hex digits per byte, so bytes 0x0A 0xFF give "0AFF".
                        for (int i = 0; i < Buff.getLength(); i++) HexStringBuilder.Append(Buff.getByte(i).ToString("X2"));
                        HexString = HexStringBuilder.ToString();
                    }

                }
                catch
                {
                    HexString = "error hex2str";
                }

                string text = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + GetPIID() + ", HEX: " + HexString + ", DESCR: " + Description;
                File.AppendAllText(FileName, text + Environment.NewLine);
            }
            catch (Exception e)
            {
            }
        }
    }
}
