/*
 * Checks that ReadImportDataFile keeps only the lines for 7 and 8, dropping the comment, blank,
 * empty-field, non-numeric-Id and empty-Name lines, that absent Notes and CodeId come back null,
 * and that a missing file yields null.
 */
using System.IO;
using Impexpdata.Core;
using Xunit;

namespace Impexpdata.Tests
{
    public class ImportFileTests
    {
        [Fact]
        public void ReadImportDataFileKeepsOnlyValidCustomers()
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, new[]
            {
                "# ID;Name;Notes;CodeId",
                "",
                ";;;",
                "7;Anna;VIP;2",
                "8;Bob",
                "x;Carl;;1",
                "9;;notes;1",
            });

            var customers = new DataExchangeService().ReadImportDataFile(path);

            Assert.Equal(2, customers.Count);
            Assert.Equal((7, "Anna", "VIP", (int?)2), (customers[0].Id, customers[0].Name, customers[0].Notes, customers[0].CodeId));
            Assert.Equal((8, "Bob", (string)null, (int?)null), (customers[1].Id, customers[1].Name, customers[1].Notes, customers[1].CodeId));
            Assert.Null(new DataExchangeService().ReadImportDataFile(path + ".missing"));
        }
    }
}
