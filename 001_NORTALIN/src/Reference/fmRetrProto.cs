/*
 * A serializable enumeration that numbers the relay protocols from 1 to 10.
 */
using System;

namespace NORTALIN.Reference
{
    /// <summary>
    /// Протоколы ретрансляции.
    /// </summary>
    [Serializable]
    public enum fmRetrProto
    {
        Olymp = 1,
        EGTS = 2,
        DoubleGIS = 3,
        /// <summary>
        /// EGTS_285 is a separate member from EGTS, with its own value.
        /// </summary>
        EGTS_285 = 4,
        FORT111 = 5,
        Olymp_ODS = 6,
        WialonIPS = 7,
        WialonRetranslator = 8,
        TeltonikaFM4 = 9,
        JSON = 10
    }
}
