using System;
using System.Collections.Generic;

namespace IxmeTec
{
    /// <summary>
    /// Буфер принятых от терминала байт
    /// </summary>
    public class buffer
    {
        List<byte> data = new List<byte>();

        public void clear() { data.Clear(); }

        /// <summary>
        /// Запомнить принятые байты (их HEX пишется в razbor_err.txt при ошибке разбора)
        /// </summary>
        public void setData(byte[] bytes, int len) { data.Clear(); data.AddRange(new ArraySegment<byte>(bytes, 0, len)); }

        public bool BuffHaveData() { return data.Count > 0; }

        public int getLength() { return data.Count; }

        public byte getByte(int index) { return data[index]; }
    }
}
