/*
 * Tests BarCodeCommonService's lookups of rules, bills, scans, locations and templates. Each test
 * first writes its rows through Sql, then calls the service with Ctx. Rules() lays down a shared
 * set of barcode rules. Rules 10 and 20 are audited ('C') and enabled ('A'), while rule 30 is
 * neither, and most filter expectations here turn on that difference. Tests that need rules call
 * Rules() first; the others seed only their own tables. Table state is read back with group_concat
 * over rows ordered by id.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.K3.BD.BarCode.App.Core;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class BarCodeCommonServiceTests : DatabaseTest
    {
        private readonly BarCodeCommonService service = new BarCodeCommonService();

        /// <summary>
        /// Links rule 10 to PUR_ReceiveBill and SAL_OUTSTOCK, rule 20 to SAL_OUTSTOCK and rule 30
        /// to STK_InStock, all checked. It maps item 1 to the material field on both bills, and
        /// item 2 to FBillNo and the CONST item 3 to FNote on PUR_ReceiveBill. It gives rule 10
        /// three segments, the third with FCODEITEM '0', and rule 20 one.
        /// </summary>
        private void Rules()
        {
            Sql(@"insert into T_BD_BARCODERULE (FID, FNUMBER, FCHECKNUM, FDOCUMENTSTATUS, FFORBIDSTATUS) values (10, 'R10', 2, 'C', 'A'), (20, 'R20', 0, 'C', 'A'), (30, 'R30', 0, 'A', 'B');
                insert into T_BD_BARCODERULETOBILL (FENTRYID, FID, FBILLID, FISCHECK) values (1, 10, 'PUR_ReceiveBill', '1'), (2, 10, 'SAL_OUTSTOCK', '1'), (3, 20, 'SAL_OUTSTOCK', '1'), (4, 30, 'STK_InStock', '1');
                insert into T_BD_BARCODEITEM (FID, FTYPE, FBARCODEFIELDKEY) values (1, 'BASEDATA', 'FMaterialId'), (2, 'BILLTEXT', 'FBillNo'), (3, 'CONST', ' ');
                insert into T_BD_BARCODEITEMENTRY (FENTRYID, FID, FBILLFORMID, FFIELDKEY) values (1, 1, 'PUR_ReceiveBill', 'FMaterialId'), (2, 2, 'PUR_ReceiveBill', 'FBillNo'), (3, 1, 'SAL_OUTSTOCK', 'FMaterialID'), (4, 3, 'PUR_ReceiveBill', 'FNote');
                insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FSEPERATOR, FCODEITEM) values (1, 10, 1, 1, '-', '1'), (2, 10, 2, 2, '-', '1'), (3, 10, 3, 3, '-', '0'), (4, 20, 1, 1, '-', '1');");
        }

        [Fact]
        public void CheckDigitsAndNumbers()
        {
            Assert.True(service.isNumStr("0123"));
            Assert.False(service.isNumStr("12a"));
            Assert.False(service.isNumStr(""));
            // A one-digit check for "123" is expected to be 6, and a two-digit check for "000" to
            // be "00". In both cases the result has as many digits as were asked for.
            Assert.Equal("6", service.GetCheckNum("123", 1));
            Assert.Equal("00", service.GetCheckNum("000", 2));
            Rules();
            // Rule 10's stored FCHECKNUM is 2. A rule id with no row, such as 99, yields 0 instead
            // of an error.
            Assert.Equal(2, service.GetCheckNumByRuleId(Ctx, 10));
            Assert.Equal(0, service.GetCheckNumByRuleId(Ctx, 99));
        }

        [Fact]
        public void DefaultRuleOfABillIsAnAuditedEnabledCheckedRule()
        {
            Rules();
            Assert.Equal(10, service.GetDefRuleIdbyFormId(Ctx, "PUR_ReceiveBill"));
            // STK_InStock is linked only to rule 30, which is neither audited nor enabled, so no
            // default rule is found and 0 comes back.
            Assert.Equal(0, service.GetDefRuleIdbyFormId(Ctx, "STK_InStock"));
        }

        [Fact]
        public void ItemFieldsOfARuleForABill()
        {
            Rules();
            var info = service.GetBarCodeItemFieldInfo(Ctx, "PUR_ReceiveBill", 10);
            // Lists every item entry of PUR_ReceiveBill under rule 10's segments, including FNote
            // from the CONST item 3, whose segment has FCODEITEM '0'.
            Assert.Equal(new[] { "FBillNo", "FMaterialId", "FNote" }, info.Select(r => (string)r["FFIELDKEY"]).OrderBy(k => k));

            var dic = service.GetBarCodeItemFieldDic(Ctx, "PUR_ReceiveBill", 10);
            // The dictionary keeps only FMaterialId and FBillNo, each keyed by its own field key;
            // FNote from item 3 is left out.
            Assert.Equal(2, dic.Count);
            Assert.Equal("FMaterialId", dic["FMaterialId"]);
            Assert.Equal("FBillNo", dic["FBillNo"]);
        }

        [Fact]
        public void MainFileListsAuditedEnabledRows()
        {
            Sql("insert into T_BD_BARCODEMAIN (FID, FBARCODE, FDOCUMENTSTATUS, FFORBIDSTATUS) values (1, 'A1', 'C', 'A'), (2, 'A2', 'A', 'A'), (3, 'A3', 'C', 'B')");
            // A2 is not audited and A3 is forbidden, so only A1 is listed.
            Assert.Equal(new[] { "A1" }, service.GetBarCodeMainFile(Ctx).Select(r => (string)r["FBARCODE"]));
        }

        [Fact]
        public void UpdateDefFormToRuleUnchecksOnlyEachRulesOwnBills()
        {
            Rules();
            // STK_InStock drops out because its only rule, 30, is not audited and enabled.
            Assert.Equal(new[] { "PUR_ReceiveBill", "SAL_OUTSTOCK" }, service.GetDefFormForRule(Ctx, new List<string> { "PUR_ReceiveBill", "SAL_OUTSTOCK", "STK_InStock" }).OrderBy(s => s));

            // Asks rule 10 to uncheck SAL_OUTSTOCK and rule 20 to uncheck PUR_ReceiveBill. Rule 20
            // has no PUR_ReceiveBill link, so only entry 2 can change.
            service.UpdateDefFormToRule(Ctx, new Dictionary<int, List<string>> { { 10, new List<string> { "SAL_OUTSTOCK" } }, { 20, new List<string> { "PUR_ReceiveBill" } } });

            // FISCHECK by entry reads 1,0,1,1. Entry 2 was cleared, while entry 3 (SAL_OUTSTOCK
            // under rule 20) stays checked, which is why SAL_OUTSTOCK still has a default rule
            // below.
            Assert.Equal("1,0,1,1", DBUtils.ExecuteScalar<string>(Ctx, "select group_concat(FISCHECK) from (select FISCHECK from T_BD_BARCODERULETOBILL order by FENTRYID)", ""));
            Assert.Equal(new[] { "PUR_ReceiveBill", "SAL_OUTSTOCK" }, service.GetDefFormForRule(Ctx, new List<string> { "PUR_ReceiveBill", "SAL_OUTSTOCK" }).OrderBy(s => s));
        }

        [Fact]
        public void UpdateRuleSepClearsTheLastCodeItemSeparator()
        {
            Rules();
            // Rule 10's last code-item segment is seq 2, because seq 3 has FCODEITEM '0'. So entry
            // 2 loses its separator and entry 3 keeps '-'. Rule 20's single segment, entry 4, is
            // cleared too.
            Assert.True(service.UpdateRuleSep(Ctx, new List<int> { 10, 20 }));
            // The empty items between the commas show that the cleared separators are empty
            // strings, since group_concat skips NULL values.
            Assert.Equal("-,,-,", DBUtils.ExecuteScalar<string>(Ctx, "select group_concat(FSEPERATOR) from (select FSEPERATOR from T_BD_BARCODERULEENTRY order by FENTRYID)", ""));
            // A rule id with no segments gives false.
            Assert.False(service.UpdateRuleSep(Ctx, new List<int> { 99 }));
        }

        [Fact]
        public void OutScanAndFirstInThenOut()
        {
            // OUT has inventory status '2' and IN has '1'. S1 was scanned into STK_InStock before
            // SAL_OUTSTOCK, and S2 the other way round.
            Sql(@"insert into T_BD_BARCODEMAIN (FID, FBARCODE, FBARCODEINVSTATUS) values (1, 'OUT', '2'), (2, 'IN', '1');
                insert into t_UN_SCANRSHead (FID, FBILLFORMID, FBARCODE, FBizDate) values (1, 'STK_InStock', 'S1', '2026-01-01'), (2, 'SAL_OUTSTOCK', 'S1', '2026-02-01'), (3, 'SAL_OUTSTOCK', 'S2', '2026-01-01'), (4, 'STK_InStock', 'S2', '2026-03-01');");
            // Only the pairing of OUT (status '2') with SAL_OUTSTOCK is refused; a barcode with no
            // master row is allowed.
            Assert.False(service.IsCanOutScan(Ctx, "OUT", "SAL_OUTSTOCK"));
            Assert.True(service.IsCanOutScan(Ctx, "OUT", "STK_InStock"));
            Assert.True(service.IsCanOutScan(Ctx, "IN", "SAL_OUTSTOCK"));
            Assert.True(service.IsCanOutScan(Ctx, "NONE", "SAL_OUTSTOCK"));

            // S1 with PRD_PickMtrl is the only false case here, and a barcode with no scan rows
            // passes.
            Assert.False(service.IsFirstInThenOut(Ctx, "S1", "PRD_PickMtrl"));
            Assert.True(service.IsFirstInThenOut(Ctx, "S1", "STK_InStock"));
            Assert.True(service.IsFirstInThenOut(Ctx, "S2", "SAL_OUTSTOCK"));
            Assert.True(service.IsFirstInThenOut(Ctx, "NONE", "SAL_OUTSTOCK"));
        }

        [Fact]
        public void BillDateIsTheEarliestInStockOfTheMaterialAndStock()
        {
            Sql(@"insert into T_BD_MATERIAL (FMATERIALID, FNUMBER) values (5, 'M5');
                insert into T_BD_STOCK (FSTOCKID, FNUMBER) values (8, 'S8'), (9, 'S9');
                insert into T_BD_BARCODEMAIN (FID, FBARCODE, FMATERIALID, FSTOCKID, FBARCODEINVSTATUS, FBILLDATE) values
                  (1, 'X', 5, 8, '1', '2026-01-01'), (2, 'Y', 5, 8, '1', '2026-02-01'), (3, 'Z', 5, 8, '2', '2025-01-01'), (4, 'W', 5, 9, '1', '2024-01-01');");
            // Codes X and Y of M5 in S8 have status '1'. Z is older but has status '2', and W sits
            // in S9, so neither counts. Passing X leaves Y's 2026-02-01 as the earliest; passing
            // Q, which has no row, gives X's 2026-01-01.
            Assert.Equal("2026-02-01", service.GetBillDateByMaterial(Ctx, "M5", "S8", "X"));
            Assert.Equal("2026-01-01", service.GetBillDateByMaterial(Ctx, "M5", "S8", "Q"));
            // A stock with no matching rows gives an empty string.
            Assert.Equal("", service.GetBillDateByMaterial(Ctx, "M5", "S7", "Q"));
        }

        [Fact]
        public void StockLocationByItsFlexNumbers()
        {
            // Stock 8 uses flex 100001 alone, and stock 9 uses 100001 then 100002. Flex value
            // entries 1 to 4 carry the numbers A, B, 01 and 02.
            Sql(@"insert into T_BD_STOCKFLEXITEM (FENTRYID, FSTOCKID, FFLEXID) values (1, 8, 100001), (2, 9, 100001), (3, 9, 100002);
                insert into T_BAS_FLEXVALUESENTRY (FENTRYID, FNUMBER) values (1, 'A'), (2, 'B'), (3, '01'), (4, '02');
                insert into T_BAS_FLEXVALUESDETAIL (FID, FF100001, FF100002) values (501, 1, 0), (502, 2, 0), (601, 1, 3), (602, 1, 4);
                insert into T_BD_FLEXVALUESCOM (FSTOCKLOCID, FSTOCKID) values (501, 8), (502, 8), (601, 9), (602, 9);");
            // Location 502 holds entry 2 (B) in FF100001, so B on stock 8 finds 502. On stock 9,
            // A02 joins entry 1 (A) with entry 4 (02) and finds 602, while B01 matches no stored
            // combination and gives 0.
            Assert.Equal(502L, service.GetStockLocIDByStockID(Ctx, 8, "B"));
            Assert.Equal(602L, service.GetStockLocIDByStockID(Ctx, 9, "A02"));
            Assert.Equal(0L, service.GetStockLocIDByStockID(Ctx, 9, "B01"));
        }

        [Fact]
        public void NoteTemplatesBySubSystemAndBill()
        {
            // T1, T2 and T3 have FMODELTYPEID 600; F1 has 100.
            Sql(@"insert into t_meta_objecttype (FID, FPACKAGEID, FMODELTYPEID, FSUBSYSID, FBASEOBJECTID) values ('T2', 'P', 600, 'BD', 'PUR_ReceiveBill'), ('T1', 'P', 600, 'BD', 'SAL_OUTSTOCK'), ('T3', 'P', 600, 'BD', 'SAL_OUTSTOCK'), ('F1', 'P', 100, 'BD', 'SAL_OUTSTOCK');
                insert into t_meta_objecttype_l (FID, FLOCALEID, FNAME) values ('T1', 2052, 'b'), ('T2', 2052, 'a'), ('T3', 1033, 'c'), ('F1', 2052, 'f');
                insert into T_META_NOTEPRINTEXTEND (FID, FLOCALEID) values ('T1', 2052), ('T3', 1033);");
            var bySubSys = service.GetValidNoteTemplatesBySubSys(Ctx, "BD");
            // T3, whose name and print-extend rows are both for locale 1033, drops out, and so
            // does F1. T2 is returned although it has no T_META_NOTEPRINTEXTEND row, and its
            // caption is its name 'a'.
            Assert.Equal(new[] { "T2", "T1" }, bySubSys.Select(e => e.EnumId));
            Assert.Equal("a", bySubSys[0].Caption.Value);
            // By bill, SAL_OUTSTOCK yields T1 alone: T3 is left out as above, and F1 has the other
            // model type.
            Assert.Equal(new[] { "T1" }, service.GetValidNoteTemplatesByBillId(Ctx, "SAL_OUTSTOCK").Select(e => e.EnumId));
        }

        [Fact]
        public void RepairBarCodeSeqTakesOneItemId()
        {
            // Called twice, so the check also covers a repeated run; the T_BAS_Item sequence is
            // expected to stand at 100002 afterwards.
            service.RepairBarCodeSeq(Ctx);
            service.RepairBarCodeSeq(Ctx);
            Assert.Equal(100002L, DBUtils.ExecuteScalar<long>(Ctx, "select FVALUE from T_BAS_SEQUENCE where FNAME = 'T_BAS_Item'", 0));
        }
    }
}
