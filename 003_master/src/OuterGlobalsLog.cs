/*
 * Holds one log record and turns it into a single text line, and back again. The line has six
 * fields joined by "~|~". The string constructor reverses Serilize. Text fields are cut to their
 * last 10000 characters whenever they are set.
 */
namespace NORTALIN
{
    /// <summary>
    /// Serilize/DeSerilize log class
    /// </summary>
    [System.Serializable()]
    class fmLogClass
    {

        private string _message = "";
        private string _extension = "";
        private string _description = "";


        public long Uid { get; set; }

        public System.DateTime Time { get; set; }

        public string Module { get; set; }

        public string Message { get { return _message; } set { _message = checkSize(value); } }
        public string Extension { get { return _extension; } set { _extension = checkSize(value); } }
        public string Description { get { return _description; } set { _description = checkSize(value); } }

        public fmLogLevel Level { get; set; }

        /// <summary>
        /// Do not allow more then 10000 symbols
        /// </summary>
        private string checkSize(string value)
        {
            // Keeps the tail: a 10500-character value becomes characters 500 through 10499. A null
            // value throws NullReferenceException.
            if (value.Length > 10000) return value.Substring(value.Length - 10000, 10000); else return value;
        }


        /// <summary>
        /// Serialize into string
        /// </summary>
        public string Serilize()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(this.Time.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.Append("~|~");
                sb.Append(this.Module);
                sb.Append("~|~");
                sb.Append(this.Message);
                sb.Append("~|~");
                sb.Append(this.Description);
                sb.Append("~|~");
                sb.Append(this.Extension);
                sb.Append("~|~");
                // For an enum, GetHashCode returns its numeric value, which the constructor reads
                // back with byte.Parse. Uid is never written, so it does not survive a round trip.
                sb.Append(this.Level.GetHashCode().ToString());
                return sb.ToString();
            }
            catch { }
            return "";
        }




        public fmLogClass() { }
        public fmLogClass(string seri_text)
        {
            string[] s = seri_text.Split(new string[] { "~|~" }, System.StringSplitOptions.None);
            // Any field containing "~|~" splits into more than six parts, and the record cannot
            // then be read back.
            if (s.Length != 6)
                throw new System.Exception();

            // The timestamp uses the invariant culture and has no fractional seconds, so
            // sub-second precision is lost in a round trip.
            this.Time = System.DateTime.ParseExact(s[0], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            this.Module = s[1];
            this.Message = s[2];
            this.Description = s[3];
            this.Extension = s[4];
            this.Level = (fmLogLevel)byte.Parse(s[5]);

        }

    }
}
