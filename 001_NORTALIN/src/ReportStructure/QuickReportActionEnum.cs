/*
 * Numbers from zero the kinds of quick-report interval: parking, movement, refueling and drain.
 */
using NORTALIN.Web;
using EPExcel = OfficeOpenXml.ExcelPackage;
using WC = System.Web.UI.WebControls;
using System.Web.UI.WebControls;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using NORTALIN.Routes;


namespace NORTALIN.ReportStructure
{
    public enum QuickReportActionEnum
    {
        /// <summary>
        /// Parking is zero, so it is also this enum's default value.
        /// </summary>
        Parking = 0,
        Move = 1,
        Refueling = 2,
        Drain = 3
    }
}
