/*
 * Builds a report of fuel handed out by tanker vehicles, grouped by the driver whose RFID was
 * recorded for each handout. GetDistributionOperations finds a company's objects that have both an
 * rfid sensor and a fuel_distr sensor. It runs FuelDistributionReport.getReport on each of those
 * objects and collects the resulting FuelDistributionOperation records. getReport is called once
 * per driver with a shared list that caches these records per company. All drivers go into one
 * table kept as the report's first item: the header is added once, then each call appends a driver
 * name row, that driver's operations and a totals row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using NORTALIN.Base;
using NORTALIN.Reference;
using NORTALIN.Sensors;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure {
    /// <summary>
    /// One fuel handout from a distributor to a receiver. Only [DataMember] members are serialized,
    /// so the two DateTime fields travel as the start and stop strings, and distributorId and
    /// distributorName are not serialized at all.
    /// </summary>
    [DataContract]
    public class FuelDistributionOperation {
        [DataMember]
        public ulong sensorId { get; set; }
        /// <summary>
        /// Kept without a time zone shift; getReport adds sess.Time_zone hours only when it shows
        /// the date.
        /// </summary>
        public DateTime startDistribDate;
        public DateTime endDistribDate;
        public ulong distributorId { get; set; }
        public String distributorName { get; set; } = "";
        [DataMember]
        public String start { get { return startDistribDate.ToString(WebStatic.datePatt); }
            set { startDistribDate = Convert.ToDateTime(value); }
        }
        [DataMember]
        public String stop { get { return endDistribDate.ToString(WebStatic.datePatt); }
            set { endDistribDate = Convert.ToDateTime(value); }
        }
        [DataMember]
        public String sensorName { get; set; } = "";
        [DataMember]
        public double distribVolume { get; set; }
        [DataMember]
        public ulong receiverId { get; set; }
        [DataMember]
        public String receiverName { get; set; } = "";
        [DataMember]
        public double receivedVolume { get; set; }
        [DataMember]
        public int deltaPercent { get; set; }
        [DataMember]
        public double deltaLiters { get { return Math.Abs(distribVolume - receivedVolume); } set { } }
        [DataMember]
        public double lat { get; set; }
        [DataMember]
        public double lon { get; set; }
        [DataMember]
        public double startFuelLevel { get; set; }
        [DataMember]
        public double stopFuelLevel { get; set; }
        [DataMember]
        public String driverRfid { get; set; } = "";
        [DataMember]
        public String driverName { get; set; } = "";
        [DataMember]
        public String address { get; set; } = "";
    }

    /// <summary>
    /// Cache entry that holds all handout operations found for one company over the requested
    /// period.
    /// </summary>
    public class FuelDistributionOperationForCompany {
        public ulong companyId;
        public List<FuelDistributionOperation> operations = new List<FuelDistributionOperation>();
    }

    public class DriverFuelDistributionReport {

        /// <summary>
        /// Collects every handout operation of one company's objects between start and stop. The
        /// result is always non-null and may have an empty operations list.
        /// </summary>
        private static FuelDistributionOperationForCompany GetDistributionOperations(FMWork worker, DateTime start, DateTime stop, fmSession sess,
            ulong companyId) {
            FuelDistributionOperationForCompany operres = new FuelDistributionOperationForCompany();
            operres.companyId = companyId;
            // Object ids of the company that carry a sensor whose type has report_type rfid.
            List<String> rfidSensorObjIds = worker.SelectList(
                new List<string> { "f_sensors", "f_sensors_types", "f_objects" }
                , "f_objects.object_id"
                , String.Format("f_sensors_types.sensor_type_id=f_sensors.sensor_type_id and f_objects.company_id={1} and f_objects.object_id=f_sensors.object_id and f_sensors_types.report_type={0}", "rfid", companyId)
                , true
                , "");

            List<String> fuelDistrSensorObjIds = worker.SelectList(
                new List<string> { "f_sensors", "f_sensors_types", "f_objects" }
                , "f_objects.object_id"
                , String.Format("f_sensors_types.sensor_type_id=f_sensors.sensor_type_id and f_objects.company_id={1} and f_objects.object_id=f_sensors.object_id and f_sensors_types.report_type={0}", "fuel_distr", companyId)
                , true
                , "");

            // Keeps only objects found in both lists, so an object needs both an rfid sensor and a
            // fuel_distr sensor to be scanned.
            List<ulong> oids = new List<ulong>();
            foreach (String strOid in fuelDistrSensorObjIds) {
                if (rfidSensorObjIds.Contains(strOid))
                    oids.Add(Convert.ToUInt64(strOid));
            }

            // One ObjectsManager covers all selected objects, and its work reports are set before
            // any per-object report runs.
            ObjectsManager OM = new ObjectsManager(worker, oids, sess.Lang);
            OM.SetWorkReports();

            foreach (ulong objId in oids) {
                List<FuelDistributionOperation> oper = new List<FuelDistributionOperation>();
                // The out parameter replaces the list created above, so the null check below is
                // needed before adding the results.
                FuelDistributionReport.getReport(worker, start, stop, objId, sess, new Structure(), OM, false, false, false, false, true, false, out oper);
                if (oper != null && oper.Count > 0)
                    operres.operations.AddRange(oper);
            }
            return operres;
        }

        /// <summary>
        /// Appends one driver's section to report and returns the same report. distrOperations is
        /// shared across calls: the first driver of a company fills it for that company, and later
        /// drivers of the same company reuse it. Entries are keyed only by company, so a list
        /// should be reused only for one start and stop.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, fmDriver driver, fmSession sess, Structure report, ref List<FuelDistributionOperationForCompany> distrOperations) {
            DateTime distrCalcStart = DateTime.Now;
            DateTime distrCalcEnd = DateTime.Now;


            // Column widths of the eight columns; their sum, 900, becomes the table and title row
            // width.
            List<int> widths = new List<int> { 140, 150, 90, 130, 90, 90, 90, 120 };
            int width = 0;
            foreach (int w in widths) width += w;

            // With no driver the report is returned unchanged, and the cache is not touched.
            if (driver == null)
                return report;

            FMAclient fmac = new FMAclient(worker, driver.Company_id, sess.Lang);

            try {
                // Looks up the company in the cache and computes it only when it is missing,
                // adding it for later calls.
                FuelDistributionOperationForCompany distrOpers = distrOperations.FirstOrDefault(x => x.companyId == driver.Company_id);
                if (distrOpers == null) {
                    distrOpers = GetDistributionOperations(worker, start, stop, sess, driver.Company_id);
                    distrOperations.Add(distrOpers);
                }

                // Exact string match on the RFID, so a driver with no recorded handouts still gets
                // a name row and a totals row of zeros.
                List<FuelDistributionOperation> operations = distrOpers.operations.Where(x => x.driverRfid == driver.RFID).ToList();

                Table table = new Table();
                Boolean addHeaders = false;
                // An empty report means this is the first driver, so the header table, period text
                // and report name are created here only once.
                if (report.items.Count == 0) {
                    addHeaders = true;
                    table.style.font_color = "#4c4c4c";
                    table.header = 1;
                    CSSStyle tblVal = new CSSStyle();
                    tblVal.font_color = "#4c4c4c";
                    tblVal.font_bold = true;
                    tblVal.width = width;

                    TableRow tblRow = new TableRow(new List<string>{WebStatic.lang.translate("Date",sess.Lang),
                                                            WebStatic.lang.translate("FuelDistributor",sess.Lang),
                                                            WebStatic.lang.translate("FuelDistributionVolume",sess.Lang),
                                                            WebStatic.lang.translate("Recipient",sess.Lang),
                                                            WebStatic.lang.translate("FuelReceiveVolume",sess.Lang),
                                                            WebStatic.lang.translate("DeltaPercent",sess.Lang),
                                                            WebStatic.lang.translate("DeltaLiters",sess.Lang),
                                                            WebStatic.lang.translate("Address",sess.Lang)
                }, tblVal);
                    table.rows.Add(tblRow);
                    report.items.Add(new itemClass(table));

                    // Period bounds are shifted by the session time zone for display, and the GMT
                    // label is appended.
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
                    " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("DriverFuelDistributionReport", sess.Lang);
                } else
                    table = report.items[0].table;

                // Driver name row that spans all eight columns.
                CSSStyle cs = new CSSStyle();
                cs.colspan = widths.Count;//ресурсов
                cs.bg_color = "#D7E4F2";
                cs.font_size = "14";
                cs.width = width;//ресурсов
                table.rows.Add(new TableRow(new List<string> { driver.Name}, cs));
                cs.font_size = string.Empty;

                double sumVolumeDistr = 0;
                double sumVolumeRecv = 0;
                foreach (FuelDistributionOperation op in operations) {
                    TableRow row = new TableRow(new List<string>
                    {
                        worker.GetCultureDateTime(op.startDistribDate.AddHours(sess.Time_zone),sess.Lang),
                        op.distributorName,
                        Math.Round(op.distribVolume,1).ToString(),
                        op.receiverName,
                        Math.Round(op.receivedVolume,1).ToString(),
                        op.deltaPercent.ToString(),
                        Math.Round(op.deltaLiters,1).ToString(),
                        op.address
                    }, new CSSStyle());
                    // Rows with a zero longitude get no map link. Coordinates are rounded to 5
                    // places and printed with 6 in en-US format, so the decimal separator is a
                    // dot: 37.6173456 becomes "37.617350".
                    if (op.lon != 0)
                        row.clickData = String.Format("'parking','{0}','{1}','{2}','{3}'", op.distributorId,
                        Math.Round(op.lon, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")),
                        Math.Round(op.lat, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")), widths.Count);
                    table.rows.Add(row);
                    sumVolumeDistr += op.distribVolume;
                    sumVolumeRecv += op.receivedVolume;
                }

                CSSStyle itog = new CSSStyle();
                itog.font_bold = true;
                double volDelta = Math.Abs(sumVolumeDistr - sumVolumeRecv);
                // The percentage difference is relative to the larger total and truncated by the
                // int cast: 200 handed out and 190 received gives 10 * 100 / 200 = 5.
                int percentDelta = 100;
                if(sumVolumeRecv > 0 && sumVolumeDistr > 0) {
                    double maxvol = Math.Max(sumVolumeRecv, sumVolumeDistr);
                    percentDelta = (int)(volDelta * 100 / maxvol);
                }
                // When both totals are zero the difference is 0. When only one total is zero it
                // stays 100.
                if (sumVolumeRecv == 0 && sumVolumeDistr == 0)
                    percentDelta = 0;
                TableRow row1 = new TableRow(new List<string>{
                        WebStatic.lang.translate("InTotal",sess.Lang),
                        "",
                        Math.Round(sumVolumeDistr,1).ToString(),
                        "",
                        Math.Round(sumVolumeRecv,1).ToString(),
                        percentDelta.ToString(),
                        Math.Round(volDelta,1).ToString(),
                        ""
                    }, itog);
                table.rows.Add(row1);
            } catch (Exception e){
                // Errors are logged with the driver id, and the report is returned with whatever
                // rows were already added.
                worker.AddError("getReport in DriverFuelDistributionReport. driverId=" + driver.Uid.ToString(), e);
            }
            return report;
        }
    }
}
