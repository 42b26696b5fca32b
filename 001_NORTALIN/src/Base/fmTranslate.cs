/*
 * Two serializable enumerations with explicit hexadecimal values: the user permission kinds, and
 * the kinds of item a translation applies to.
 */
using System;

namespace NORTALIN.Base
{
    [Serializable]
    public enum fmPermisType
    {
        /// <summary>
        /// Zero means no permission is set; the other values run from 0x01 to 0x0A without gaps.
        /// </summary>
        NotSetted=0x00,
        Admin_Server = 0x01,
        Admin_Company = 0x02,
        User_Exp = 0x03,
        Operator = 0x04,
        Custom = 0x05,
        Dealer = 0x06,
        RNIS_user = 0x07,
        RNIS_chiefe = 0x08,
        RNIS_analithic = 0x09,
        RNIS_operator = 0x0A
    }

    [Serializable]
    public enum fmTranslateType
    {
        Attribute = 0x01,
        Sensor = 0x02,
        Report_sens_types = 0x03
    }
}
