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

        public bool BuffHaveData() { return data.Count > 0; }

        public int getLength() { return data.Count; }

        public byte getByte(int index) { return data[index]; }
    }
}
