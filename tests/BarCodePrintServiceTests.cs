/*
 * Tests printer choice and print counting in BarCodePrintService. A saved printer is keyed by
 * user, organisation and client address, and comes back first in the local printer list. Print
 * counts in the barcode master table are raised per barcode, either for one rule or for all rules.
 * Printed bill lines are found by bill code and material together.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.K3.BD.BarCode.App.Core;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class BarCodePrintServiceTests : DatabaseTest
    {
        private readonly BarCodePrintService service = new BarCodePrintService();

        [Fact]
        public void SavedPrinterIsListedFirstAndOnce()
        {
            service.SavePrintAddress(Ctx, "Label-1", 7, 1, "10.0.0.5");

            var printers = service.GetLocalPrinters(Ctx, 7, 1, "10.0.0.5");

            // The saved printer comes first with Seq 0 and appears once even when it is also
            // installed. The installed printers follow, numbered upward without gaps.
            Assert.Equal("Label-1", printers[0].EnumId);
            Assert.Equal(0, printers[0].Seq);
            Assert.Single(printers, p => p.EnumId == "Label-1");
            Assert.Equal(PrinterSettings.InstalledPrinters.Cast<string>().Count(p => p != "Label-1") + 1, printers.Count);
            Assert.Equal(Enumerable.Range(0, printers.Count), printers.Select(p => p.Seq));
        }

        [Fact]
        public void SavePrintAddressInsertsThenUpdates()
        {
            Assert.Equal("", service.GetDefaultPrinter(Ctx, 7, 1, "10.0.0.5"));

            service.SavePrintAddress(Ctx, "Label-1", 7, 1, "10.0.0.5");
            service.SavePrintAddress(Ctx, "Label-2", 7, 1, "10.0.0.5");
            service.SavePrintAddress(Ctx, "Other", 8, 1, "10.0.0.5");

            Assert.Equal("Label-2", service.GetDefaultPrinter(Ctx, 7, 1, "10.0.0.5"));
            Assert.Equal("", service.GetDefaultPrinter(Ctx, 7, 1, "10.0.0.6"));
            // The second save for user 7 replaced the printer rather than adding a row, so the
            // table holds one row per user, with ids starting at 100001.
            Assert.Equal(2L, DBUtils.ExecuteScalar<long>(Ctx, "select count(*) from T_BD_BARCODEPRINTADDRESS", 0));
            Assert.Equal(100001L, DBUtils.ExecuteScalar<long>(Ctx, "select min(FID) from T_BD_BARCODEPRINTADDRESS", 0));
        }

        [Fact]
        public void PrintCountsAreAddedForAllRulesOrOne()
        {
            Sql("insert into T_BD_BARCODEMAIN (FID, FBARCODE, FBARCODERULE, FPRINTCOUNT, FPRINTNUMBER) values (1, 'B1', 10, 2, 0), (2, 'B2', 10, 0, 0), (3, 'B2', 20, 0, 0)");

            // Rule 0 touches every row of B1: its count of 2 rises by the last argument, 1, to 3,
            // and the last print user becomes 7.
            service.UpdatePrintCountToMain(Ctx, "B1", 7, DateTime.Now, 0, 3, 1);
            // Rule 20 touches only the B2 row under that rule, which goes from 0 to 5; the rule 10
            // row stays at 0.
            service.UpdatePrintCountToMain(Ctx, "B2", 7, DateTime.Now, 20, 1, 5);

            Assert.Equal(3, service.GetPrintCountByBarCode(Ctx, "B1"));
            Assert.Equal(0L, DBUtils.ExecuteScalar<long>(Ctx, "select FPRINTCOUNT from T_BD_BARCODEMAIN where FID = 2", -1));
            Assert.Equal(5L, DBUtils.ExecuteScalar<long>(Ctx, "select FPRINTCOUNT from T_BD_BARCODEMAIN where FID = 3", -1));
            Assert.Equal(7L, DBUtils.ExecuteScalar<long>(Ctx, "select FLASTPRINTUSERID from T_BD_BARCODEMAIN where FID = 1", -1));
            // An unknown barcode gives -1, not 0.
            Assert.Equal(-1, service.GetPrintCountByBarCode(Ctx, "NOPE"));
        }

        [Fact]
        public void PrintedBillLinesAreFound()
        {
            Sql("insert into T_BD_BARCODEPRINTENTRYBILL (FENTRYID, FBILLCODE, FMATERIALID) values (0, 'PO1', 5), (3, 'PO''2', 9)");

            // Codes are joined by quote-comma-quote, one contains an apostrophe, and the material
            // list has spaces and empty items; both rows are still found.
            var rows = service.IsPrintedBarCodes(Ctx, "PO1','PO'2", "5, 9,,", "PUR_PurchaseOrder");

            Assert.Equal(2, rows.Count);
            Assert.True(service.IsPrintedBarCode(Ctx, "PO1", 5, "PUR_PurchaseOrder"));
            // Bill and material must match on the same row, so PO1 with material 9 counts as
            // unprinted.
            Assert.False(service.IsPrintedBarCode(Ctx, "PO1", 9, "PUR_PurchaseOrder"));
        }
    }
}
