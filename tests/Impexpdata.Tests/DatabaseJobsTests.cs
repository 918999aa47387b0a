/*
 * Drives DataExchangeService's import and export through SqlClient against the in-memory TDS
 * server, whose codes 1 and 2 are known and all others are not. The server is started once, before
 * either test, and its customers persist across both tests, so each test uses its own Id range
 * (1xx and 2xx) to avoid colliding.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Impexpdata.Core;
using SqlServer;
using Xunit;

namespace Impexpdata.Tests
{
    // Both jobs run against one SQL Server stand-in, started on the port App.config names.
    public class DatabaseJobsTests
    {
        static DatabaseJobsTests()
        {
            var port = int.Parse(new SqlConnectionStringBuilder(Properties.SqlConnectionString).DataSource.Split(',')[1]);
            TdsServer.Start(port, new Dictionary<int, string> { [1] = "Retail", [2] = "Wholesale" });
        }

        [Fact]
        public void ImportCreatesOnlyCustomersNotYetInDatabase()
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "101;Anna;VIP;1", "102;Bob;;9", "103;Carl" });

            Assert.Equal(3, new DataExchangeService().ImportData(path));
            // All three Ids now exist, so importing the same file again adds none.
            Assert.Equal(0, new DataExchangeService().ImportData(path));
        }

        [Fact]
        public void ExportWritesCodeNamesAndStampsExportDate()
        {
            var service = new DataExchangeService();
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "201;Dora;;2", "202;Eve;;7", "203;Finn" });
            service.ImportData(path);

            var count = service.ExportData(path);

            var lines = File.ReadAllLines(path);
            Assert.Equal(lines.Length, count);
            Assert.Contains(lines, line => line.StartsWith("201;Dora;;Wholesale;"));
            // Code 7 is not among the codes given to the server, so its name comes out as this
            // marker.
            Assert.Contains(lines, line => line.StartsWith("202;Eve;;!!! INVALID CODE !!!;"));
            Assert.Contains(lines, line => line.StartsWith("203;Finn;;;"));
            Assert.All(service.GetCustomersFromDatabase(), customer => Assert.NotNull(customer.DateExported));
        }
    }
}
