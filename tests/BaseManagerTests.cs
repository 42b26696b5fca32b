using System.Collections.Generic;
using Xunit;

namespace NORTALIN.Tests
{
    public class BaseManagerTests
    {
        [Fact] // Задача: база NORTALIN создаётся кодом проекта (CreateBaseTables) со справочными данными (LoadFM3XML)
        public void CreateDatabase_TablesAndReferenceData()
        {
            string dir = TestDb.NewNortalinDatabase("nt_base_create");
            using FMWork worker = new FMWork("tests", dir);
            List<string> tables = worker.ShowTables();
            foreach (string t in new[] { "f_objects", "f_sensors", "f_o_i", "f_logs_api", "f_report_template", "f_composit_sensor", "f_sensor_stops", "f_protocols_states" })
                Assert.Contains(t, tables);
            // Exactly one row is required, so loading the reference data twice would fail this
            // check.
            Assert.True(worker.SelectCount("f_sensors_types", "sensor_type_id", "sensor_sys_name=gps") == 1);
            // The protocol lookup matches the FORT-DB row by name, which the billing tests also
            // use.
            Assert.True(worker.SelectCount("f_protocols", "protocol_id", "protocol_name=FORT-DB") == 1);
            Assert.Null(worker.Add2foi2(1, 4, "sens_st")); //f_o_i с колонкой sens_st, которую пишет Add2foi2(oid, st, sens_st)
        }
    }
}
