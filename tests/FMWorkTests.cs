using System.IO;
using Xunit;

namespace NORTALIN.Tests
{
    public class FMWorkTests
    {
        [Fact] // Задача: открыть FMWork из config.cfg — создаются f_logs и таблицы шардов, Ping отвечает
        public void OpenFromConfig_CreatesLogAndShardTables()
        {
            string dir = TestDb.NewDatabase("nortalin_t_open");
            FMWork worker = new FMWork("tests", dir);
            Assert.True(worker.Ping());
            Assert.Contains("f_logs", worker.ShowTables());
            Assert.Contains("f_w_shards_rules", worker.ShowTables());
        }
    }
}
