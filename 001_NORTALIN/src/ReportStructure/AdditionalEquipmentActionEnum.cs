/*
 * Numbers from 1 to 5 the states a report can give additional equipment, by motion and operation.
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
    public enum AdditionalEquipmentActionEnum
    {
        /// <summary>
        /// Parking with ignition is kept apart from plain Parking, which has value 5.
        /// </summary>
        ParkingWithIgnition = 1,
        ParkingWorking = 2,
        Move = 3,
        MoveWorking = 4,
        Parking = 5        
    }
}
