/*
 * A serializable enumeration of command message kinds, numbered 0x01 to 0x04.
 */
using System;

namespace NORTALIN
{
    [Serializable]
    public enum fmCmdType
    {
        Command = 0x01,
        Answer = 0x02,
        MessageForDriver = 0x03,
        MessageForDispatcher = 0x04
    }

}
