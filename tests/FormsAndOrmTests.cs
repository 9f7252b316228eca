/*
 * Tests loading and saving barcode forms through metadata and the ORM, and reading barcode
 * parameters. Rows are seeded with raw SQL, loaded through BarCodeCommonService or the service
 * helpers, and checked field by field, including reference objects and sub-entries. The parameter
 * tests show the lookup order: the bill settings row, then the organisation's profile, then
 * organisation 0's profile, then a default. Cached results hold until RemoveCache drops them.
 */
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.App.Core;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class FormsAndOrmTests : DatabaseTest
    {
        private readonly BarCodeCommonService service = new BarCodeCommonService();

        [Fact]
        public void RuleLoadsWithItsSegmentsAndBills()
        {
            // Segment 2 is inserted before segment 1. Item 1 has FTYPE BASEDATA but parse type
            // T_MATCHBASE, and format 4 is yyyyMMdd.
            Sql(@"insert into T_BD_BARCODERULE (FID, FNUMBER, FRULETYPE, FCHECKNUM) values (10, 'R10', 'Rule', 1);
                insert into T_BD_BARCODEITEM (FID, FNUMBER, FTYPE, FPARSETYPE, FBARCODEFIELDKEY) values (1, 'MAT', 'BASEDATA', 'T_MATCHBASE', 'FMaterialId');
                insert into T_BD_BARCODEITEMFORMAT (FID, FFORMATVALUE) values (4, 'yyyyMMdd');
                insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FFORMAT, FCODEITEM) values (2, 10, 2, 1, 8, 4, '0'), (1, 10, 1, 1, 5, 0, '1');
                insert into T_BD_BARCODERULETOBILL (FENTRYID, FID, FSEQ, FBILLID, FISCHECK) values (1, 10, 1, 'PUR_ReceiveBill', '1');");

            DynamicObject rule = service.GetBarCodeRuleById(Ctx, 10).Single();

            Assert.Equal("Rule", rule["RuleType"]);
            Assert.Equal(1, rule["CheckNum"]);
            var entries = (DynamicObjectCollection)rule["BD_BARCODERULEENTRY"];
            // Segments come back sorted by Seq, whatever the insert order.
            Assert.Equal(new[] { 1, 2 }, entries.Select(e => (int)e["Seq"]));
            Assert.Equal(5, entries[0]["Length"]);
            // The CodeItem text '1' loads as true, and each segment's Parent is the rule itself.
            Assert.True((bool)entries[0]["CodeItem"]);
            Assert.Same(rule, entries[0].Parent);
            // The item's Type property carries the parse type, not FTYPE.
            Assert.Equal("T_MATCHBASE", ((DynamicObject)entries[0]["BarCodePropertyId"])["Type"]);
            // A format id of 0 loads as a null reference, while a real id loads the format object.
            Assert.Null(entries[0]["Format"]);
            Assert.Equal("yyyyMMdd", ((DynamicObject)entries[1]["Format"])["FormatValue"]);
            Assert.Equal("PUR_ReceiveBill", ((DynamicObjectCollection)rule["BD_BARCODERULEENTRYToBill"])[0]["BillId_Id"]);
            // An unknown rule id gives an empty collection, not an error.
            Assert.Empty(service.GetBarCodeRuleById(Ctx, 99));
        }

        [Fact]
        public void BarCodeItemLoadsWithItsBillFields()
        {
            Sql(@"insert into T_BD_BARCODEITEM (FID, FNUMBER, FNAME, FBARCODEFIELDKEY) values (4, 'WT', 'Card', 'FWTCARDNUMBER');
                insert into T_BD_BARCODEITEMENTRY (FENTRYID, FID, FSEQ, FBILLFORMID, FFIELDKEY) values (1, 4, 1, 'FA_CountingReport', 'FCardNo'), (2, 4, 2, 'STK_InStock', 'FNote');");

            DynamicObject item = service.LoadBillData(Ctx, "BD_BarCodeItem", 4).Single();

            Assert.Equal("FWTCARDNUMBER", item["BarCodeFieldKey"]);
            var entries = (DynamicObjectCollection)item["BD_BARCODEITEMENTRY"];
            Assert.Equal(new[] { "FA_CountingReport", "STK_InStock" }, entries.Select(e => (string)e["BILLFORMID_ID"]));
            Assert.Equal("FCardNo", entries[0]["FieldKey"]);
        }

        [Fact]
        public void MainFileRowsAreSavedWithItemIds()
        {
            Sql("insert into T_BD_MATERIAL (FMATERIALID, FNUMBER) values (1001, 'M-001')");
            FormMetadata meta = MetaDataServiceHelper.Load(Ctx, "BD_BarCodeMainFile", true);
            DynamicObject one = new DynamicObject(meta.BusinessInfo.GetDynamicObjectType());
            one["BarCode"] = "X1";
            // Only the material id is set; the MaterialId reference is filled when the row is
            // loaded back.
            one["MaterialId_Id"] = 1001L;
            one["BarCodeStatus"] = "A";
            var many = new DynamicObjectCollection(meta.BusinessInfo.GetDynamicObjectType());
            foreach (string code in new[] { "X2", "X3" })
            {
                DynamicObject row = new DynamicObject(meta.BusinessInfo.GetDynamicObjectType());
                row["BarCode"] = code;
                row["BarCodeStatus"] = "A";
                many.Add(row);
            }

            Assert.True(service.SaveBarCodeMainFile(Ctx, one));
            Assert.True(service.SaveBarCodeMainFiles(Ctx, many));
            Assert.False(service.SaveBarCodeMainFile(Ctx, null));
            Assert.False(service.SaveBarCodeMainFiles(Ctx, null));

            // Ids run from 100001 in save order. The single save leaves document status C and the
            // batch save leaves A, forbid status is A, and an unset material is stored as 0.
            Assert.Equal("100001:X1:C:A:1001,100002:X2:A:A:0,100003:X3:A:A:0", DBUtils.ExecuteScalar<string>(Ctx,
                "select group_concat(FID || ':' || FBARCODE || ':' || FDOCUMENTSTATUS || ':' || FFORBIDSTATUS || ':' || FMATERIALID) from (select * from T_BD_BARCODEMAIN order by FID)", ""));
            DynamicObject loaded = BusinessDataServiceHelper.Load(Ctx, "BD_BarCodeMainFile", null, Kingdee.BOS.Orm.OQLFilter.CreateHeadEntityFilter("FBarCode = 'X1'")).Single();
            Assert.Equal("M-001", ((DynamicObject)loaded["MaterialId"])["Number"]);
        }

        private void Parameters()
        {
            // Organisation 1 has AllowScanRepeat true, FFIFO 2 and a blank FCreateCountRule.
            // Organisation 0 has AllowScanRepeat false, FFIFO 3 and FAsyncPackage true.
            Sql(@"insert into T_BAS_SYSPARAMETER (FID, FORGID, FPARAMETEROBJID, FPARAMETERS) values
                (1, 1, 'BD_BarCodeParameter', '<Parameters><AllowScanRepeat>true</AllowScanRepeat><FFIFO>2</FFIFO><FCreateCountRule> </FCreateCountRule></Parameters>'),
                (2, 0, 'BD_BarCodeParameter', '<Parameters><AllowScanRepeat>false</AllowScanRepeat><FFIFO>3</FFIFO><FAsyncPackage>true</FAsyncPackage></Parameters>');");
        }

        [Fact]
        public void SystemProfileFallsBackToOrganisationZeroAndTheDefault()
        {
            Parameters();
            // AllowScanRepeat comes back as a bool, while FFIFO stays a string.
            Assert.Equal(true, service.GetSystemProfile(Ctx, 1, "BD_BarCodeParameter", "AllowScanRepeat", null));
            Assert.Equal("2", service.GetSystemProfile(Ctx, 1, "BD_BarCodeParameter", "FFIFO", null));
            // A blank value counts as missing, so the passed default 9 is returned.
            Assert.Equal("9", service.GetSystemProfile(Ctx, 1, "BD_BarCodeParameter", "FCreateCountRule", "9"));
            // Organisation 5 has no profile, so organisation 0's value 3 is used.
            Assert.Equal("3", service.GetSystemProfile(Ctx, 5, "BD_BarCodeParameter", "FFIFO", null));
        }

        [Fact]
        public void BillParametersComeFromTheBillRowTheProfileOrTheDefaults()
        {
            // With no settings row and no profile, repeat scanning is allowed and FFIFO is 1.
            Assert.True(service.GetBarCodeBillSystemParameters(Ctx, 2, "SAL_OUTSTOCK").IsAllowScanRepeat);
            Assert.Equal("1", service.GetBarCodeBillSystemParameters(Ctx, 2, "SAL_OUTSTOCK").FFIFO);

            Parameters();
            Sql(@"insert into T_BD_BARCODEBILLSETTING (FID, FORGID, FBILLNAME, FBALLOWSCANREPEAT, FBFIFO, FBISUPDATESTOCK) values (1, 1, 'SAL_OUTSTOCK', 0, '4', 1)");
            Assert.Single(service.GetBarCodeBillSystemParameters(Ctx, 1));

            // The settings row for SAL_OUTSTOCK supplies repeat scanning 0, stock update 1 and
            // FIFO 4. AsyncPackage is false even though organisation 0's profile sets it.
            var byBill = service.GetBarCodeBillSystemParameters(Ctx, 1, "SAL_OUTSTOCK");
            Assert.False(byBill.IsAllowScanRepeat);
            Assert.True(byBill.ISUpdateStock);
            Assert.Equal("4", byBill.FFIFO);
            Assert.False(byBill.AsyncPackage);

            // Without a settings row the organisation-1 profile is used, and its blank count rule
            // falls back to 1.
            var byProfile = service.GetBarCodeBillSystemParameters(Ctx, 1, "STK_InStock");
            Assert.True(byProfile.IsAllowScanRepeat);
            Assert.False(byProfile.IsMergeSameCode);
            Assert.Equal("2", byProfile.FFIFO);
            Assert.Equal("1", byProfile.CreateCountRule);
        }

        [Fact]
        public void RemoveCacheDropsAnOrganisationOrTheWholeEntry()
        {
            Sql("insert into T_BD_BARCODEBILLSETTING (FID, FORGID, FBILLNAME) values (1, 1, 'SAL_OUTSTOCK')");
            // The list for organisation 1 is now cached, so the row inserted next stays hidden.
            Assert.Single(service.GetBarCodeBillSystemParameters(Ctx, 1));
            Sql("insert into T_BD_BARCODEBILLSETTING (FID, FORGID, FBILLNAME) values (2, 1, 'STK_InStock')");
            Assert.Single(service.GetBarCodeBillSystemParameters(Ctx, 1));
            // Removing the organisation-1 key from that cache makes the next call read both rows.
            service.RemoveCache(Ctx, "BarCodeToBillSystemParameters", "1");
            Assert.Equal(2, service.GetBarCodeBillSystemParameters(Ctx, 1).Count);

            Parameters();
            Assert.Equal("2", service.GetSystemProfile(Ctx, 1, "BD_BarCodeParameter", "FFIFO", null));
            Sql("update T_BAS_SYSPARAMETER set FPARAMETERS = '<Parameters><FFIFO>7</FFIFO></Parameters>' where FORGID = 1");
            // The profile value is cached as well, so the update stays hidden until the region
            // entry for this form and organisation is removed.
            Assert.Equal("2", service.GetSystemProfile(Ctx, 1, "BD_BarCodeParameter", "FFIFO", null));
            service.RemoveCache(Ctx, "Para_Cache_SystemParameterRegion", "BD_BarCodeParameter", 1);
            Assert.Equal("7", service.GetSystemProfile(Ctx, 1, "BD_BarCodeParameter", "FFIFO", null));
        }
    }
}
