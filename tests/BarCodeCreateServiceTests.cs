/*
 * Drives BarCodeCreateService.BarCodeCreateByRule and BarCoder's pool methods over print bills
 * built in memory from the BD_BarCodePrint metadata. Rules and barcode master rows are written
 * through Sql. The constructor loads the print form and seeds material 1001 (number M-001,
 * specification M8), plus barcode items 1 to 6, which rule segments point at through
 * FBARCODEPROPERTYID. Rule() adds a rule with its segments, and Rows() builds one bill with one
 * row per fill action. Each test then checks the returned codes, box groupings or error state, or
 * reads the written tables back.
 */
using System;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.App.Core;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class BarCodeCreateServiceTests : DatabaseTest
    {
        private readonly BarCodeCreateService service = new BarCodeCreateService();
        private readonly FormMetadata print;

        public BarCodeCreateServiceTests()
        {
            print = MetaDataServiceHelper.Load(Ctx, "BD_BarCodePrint", true);
            Sql(@"insert into T_BD_MATERIAL (FMATERIALID, FNUMBER, FNAME, FSPECIFICATION) values (1001, 'M-001', 'Bolt', 'M8');
                insert into T_BD_BARCODEITEM (FID, FTYPE, FBARCODEFIELDKEY) values (1, 'MANUALENTRY', ' '), (2, 'BILLTEXT', 'FBillNo'), (3, 'BASEDATA', 'FMaterialId'),
                  (4, 'BASEDATAITEM', 'FSpecification'), (5, 'FLOWNO', ' '), (6, 'DATETIME', 'FDate');
                insert into T_BD_BARCODEITEMFORMAT (FID, FFORMATVALUE) values (1, 'yyMMdd');");
        }

        /// <summary>
        /// Appends the segment SQL to the rule insert, so a rule and its T_BD_BARCODERULEENTRY rows
        /// go in one Sql call. An empty segments string adds a rule with no segments.
        /// </summary>
        private void Rule(long id, string number, string type, int checkNum, string ruleCode, string segments)
        {
            Sql(string.Format("insert into T_BD_BARCODERULE (FID, FNUMBER, FRULETYPE, FCHECKNUM, FISRULECODE) values ({0}, '{1}', '{2}', {3}, '{4}');", id, number, type, checkNum, ruleCode)
                + segments);
        }

        /// <summary>
        /// Every row starts with material 1001 and CreateNumber 1 before its fill action runs. The
        /// bill carries number PB01 and date 2026-12-14, which feed the FBillNo and FDate segments.
        /// </summary>
        private ExtendedDataEntity[] Rows(params Action<DynamicObject>[] rows)
        {
            DynamicObject bill = new DynamicObject(print.BusinessInfo.GetDynamicObjectType());
            bill["BillNo"] = "PB01";
            bill["Date"] = new DateTime(2026, 12, 14);
            var entries = (DynamicObjectCollection)bill["FEntity"];
            var entryType = print.BusinessInfo.GetEntity("FEntity").DynamicObjectType;
            foreach (var fill in rows)
            {
                DynamicObject row = new DynamicObject(entryType);
                row["MaterialId_Id"] = 1001L;
                row["CreateNumber"] = 1;
                fill(row);
                entries.Add(row);
            }
            Kingdee.BOS.App.ServiceHelper.GetService<IDBService>().LoadReferenceObject(Ctx, entries.ToArray(), entryType, false);
            return entries.Select(e => new ExtendedDataEntity(e)).ToArray();
        }

        [Fact]
        public void SegmentsWithSeparatorsPaddingAndFlowNumbers()
        {
            // Segments in FSEQ order: manual 'AB' in 2 followed by '-'; bill number PB01
            // right-aligned in 6 with '0', giving 00PB01; material M-001 cut to 3, giving M-0; and
            // specification M8 left-aligned in 4 with '_', giving M8__. Next comes the date in
            // format 1 (yyMMdd), giving 261214, then the flow number right-aligned in 2 with '0'.
            // A separator of ' ' adds nothing, so the last two segments run together.
            Rule(10, "R10", "Rule", 0, "0", @"insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FFORMAT, FPROJECTVALUE, FADDCHAR, FALIGNTYPE, FSEPERATOR, FCODEITEM, FSUMITEM) values
                (1, 10, 1, 1, 2, 0, 'AB', ' ', 'L', '-', '1', '0'), (2, 10, 2, 2, 6, 0, ' ', '0', 'R', '-', '1', '0'), (3, 10, 3, 3, 3, 0, ' ', ' ', 'L', '-', '1', '1'),
                (4, 10, 4, 4, 4, 0, ' ', '_', 'L', '-', '1', '0'), (5, 10, 5, 6, 6, 1, ' ', ' ', 'L', ' ', '1', '0'), (6, 10, 6, 5, 2, 0, ' ', '0', 'R', ' ', '1', '0');");

            // CreateNumber 3 yields three codes with flow numbers 01 to 03.
            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 10, Rows(r => r["CreateNumber"] = 3));
            var again = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 10, Rows(r => r["CreateNumber"] = 97, r => { }));

            Assert.True(result.AllDataRight);
            // The single row's three codes share the prefix AB-00PB01-M-0-M8__-261214 and differ
            // only in the flow number.
            Assert.Equal(new[] { "AB-00PB01-M-0-M8__-26121401", "AB-00PB01-M-0-M8__-26121402", "AB-00PB01-M-0-M8__-26121403" }, result.CodeNumbers.Single().Value);
            // The second call continues from 04. Its first row's 97 codes run to 100, outgrowing
            // the 2-digit width, and the next row gets 101.
            Assert.Equal("AB-00PB01-M-0-M8__-261214100", again.CodeNumbers[0].Value.Last());
            Assert.Equal("AB-00PB01-M-0-M8__-261214101", again.CodeNumbers[1].Value.Single());
            // The widened width is written back: segment 6's FLENGTH is now 3.
            Assert.Equal(3L, DBUtils.ExecuteScalar<long>(Ctx, "select FLENGTH from T_BD_BARCODERULEENTRY where FENTRYID = 6", 0));
            Assert.Empty(result.ExistedNumbers);
        }

        [Fact]
        public void CheckDigitsRuleCodesAndRowRules()
        {
            // Rule 20 asks for one check digit and has FISRULECODE '1'; rule 30 has neither. Each
            // has only a manual segment.
            Rule(20, "R20", "Rule", 1, "1", "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FPROJECTVALUE, FCODEITEM) values (1, 20, 1, 1, 3, '123', '1');");
            Rule(30, "R30", "Rule", 0, "0", "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FPROJECTVALUE, FCODEITEM) values (2, 30, 1, 1, 2, 'ZZ', '1');");

            // The second row names rule 30 in BARCODERULE_Id, so rule 30 codes it even though the
            // call passes rule 20.
            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 20, Rows(r => { }, r => r["BARCODERULE_Id"] = 30L));

            // The code is 123, plus the check digit 6 (as GetCheckNum gives in the common service
            // tests), plus the rule number in angle brackets.
            Assert.Equal("1236<R20>", result.CodeNumbers[0].Value.Single());
            Assert.Equal("ZZ", result.CodeNumbers[1].Value.Single());
            // Codes that go into no box are listed under the empty key.
            Assert.Equal("", result.BoxContrastNumbers[0].Value.Keys.Single());
        }

        [Fact]
        public void BatchRuleWritesMasterRowsOnce()
        {
            // Rule 40 has type BitchMainComp and codes the material number M-001 in 5, then a flow
            // number right-aligned in 3 with '0', so its codes read M-001001 onwards.
            Rule(40, "R40", "BitchMainComp", 0, "0", @"insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FCODEITEM) values (1, 40, 1, 3, 5, '1'), (2, 40, 2, 5, 3, '1');
                update T_BD_BARCODERULEENTRY set FADDCHAR = '0', FALIGNTYPE = 'R' where FENTRYID = 2 and FID = 40;");
            // M-001002 is already in the master table, so the row's second code collides with it.
            Sql("insert into T_BD_BARCODEMAIN (FID, FBARCODE) values (1, 'M-001002')");

            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 40, Rows(r => { r["CreateNumber"] = 2; r["LOT_Text"] = "L7"; r["Qty"] = 5m; }));

            // Both codes are still returned, and the colliding one is also reported in
            // ExistedNumbers.
            Assert.Equal(new[] { "M-001001", "M-001002" }, result.CodeNumbers.Single().Value);
            Assert.Equal(new[] { "M-001002" }, result.ExistedNumbers);
            // Only M-001001 is added, with the row's material, lot L7, rule 40 and status 'A'. The
            // existing M-001002 row (FID 1) is not written again.
            Assert.Equal("M-001001:1001:L7:40:A", DBUtils.ExecuteScalar<string>(Ctx,
                "select group_concat(FBARCODE || ':' || FMATERIALID || ':' || FLOT_TEXT || ':' || FBARCODERULE || ':' || FDOCUMENTSTATUS) from T_BD_BARCODEMAIN where FID > 1", ""));
        }

        [Fact]
        public void AssistantDataAndFlexSegments()
        {
            // Item 7 reads assistant data; items 8 and 9 read the stock location and the auxiliary
            // property. Location 300 combines flex values 501 (W1) and 502 (S2), and property 400
            // holds RED and XL under FF100001 and FF100002.
            Sql(@"insert into T_BD_BARCODEITEM (FID, FTYPE, FBARCODEFIELDKEY) values (7, 'ASSISTANTDATA', 'FGrade'), (8, 'OTHER', 'FStockLocId'), (9, 'OTHER', 'FAuxPropId');
                insert into T_BAS_ASSISTANTDATAENTRY (FENTRYID, FNUMBER) values ('g1', 'A1');
                insert into T_BAS_FLEXVALUES (FID, FFLEXNUMBER, FNUMBER) values (1, 'FF100001', 'WH'), (2, 'FF100002', 'SHELF');
                insert into T_BAS_FLEXVALUESENTRY (FENTRYID, FID, FNUMBER) values (501, 1, 'W1'), (502, 2, 'S2');
                insert into T_BAS_FLEXVALUESDETAIL (FID, FF100001, FF100002) values (300, 501, 502);
                insert into T_BD_FLEXAUXPROPERTY (FID, FFLEXNUMBER, FNUMBER) values (1, 'FF100001', 'COLOR'), (2, 'FF100002', 'SIZE');
                insert into T_BD_FLEXSITEMDETAILV (FID, FF100001, FF100002) values (400, 'RED', 'XL');");
            Rule(70, "R70", "Rule", 0, "0", @"insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FSEPERATOR, FCODEITEM) values
                (1, 70, 1, 7, 2, '-', '1'), (2, 70, 2, 8, 4, '-', '1'), (3, 70, 3, 9, 5, ' ', '1');");

            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 70, Rows(r => { r["Grade_Id"] = "g1"; r["StockLocId_Id"] = 300L; r["AuxPropId_Id"] = 400L; }));

            // Grade g1 gives its number A1, location 300 joins W1 and S2 into W1S2, and property
            // 400 joins RED and XL into REDXL. Each value fills its segment length exactly.
            Assert.Equal("A1-W1S2-REDXL", result.CodeNumbers.Single().Value.Single());
        }

        [Fact]
        public void BoxCodesPackTheRowsCodes()
        {
            // Master rule 60 codes M-001 plus a 3-digit flow number; box rule 61 codes BX plus a
            // 2-digit flow number.
            Rule(60, "R60", "BitchMainComp", 0, "0", "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FADDCHAR, FALIGNTYPE, FCODEITEM) values (1, 60, 1, 3, 5, ' ', 'L', '1'), (2, 60, 2, 5, 3, '0', 'R', '1');");
            Rule(61, "R61", "Rule", 0, "0", "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FPROJECTVALUE, FADDCHAR, FALIGNTYPE, FCODEITEM) values (3, 61, 1, 1, 2, 'BX', ' ', 'L', '1'), (4, 61, 2, 5, 2, ' ', '0', 'R', '1');");

            // The expectations match 3 codes per box. A quantity of 100 over 10 codes is 10 each,
            // and a box quantity of 30 holds 3 of them, so three boxes take 9 codes.
            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 60, Rows(r =>
            {
                r["CreateNumber"] = 10; r["Qty"] = 100m; r["BoxQty"] = 30m; r["CreateBoxNumber"] = 3; r["BARCODEBOXRULE_Id"] = 61L;
            }));

            var boxes = result.BoxContrastNumbers.Single().Value;
            // The three boxes come first. The tenth code, M-001010, which fits in none of them,
            // sits under the empty key.
            Assert.Equal(new[] { "BX01", "BX02", "BX03", "" }, boxes.Keys);
            Assert.Equal(new[] { "M-001004", "M-001005", "M-001006" }, boxes["BX02"]);
            Assert.Equal(new[] { "M-001010" }, boxes[""]);
            // Each box gets a packaging row with FENTRYCOUNT 3 and a master row whose FQTY is 3.
            Assert.Equal("BX01:3:3,BX02:3:3,BX03:3:3", DBUtils.ExecuteScalar<string>(Ctx,
                "select group_concat(p.FPACKAGING || ':' || p.FENTRYCOUNT || ':' || m.FQTY) from t_UN_Packaging p join T_BD_BARCODEMAIN m on m.FBARCODE = p.FPACKAGING", ""));
            // The highest packed code is M-001009, so M-001010 has no packaging entry.
            Assert.Equal("M-001009", DBUtils.ExecuteScalar<string>(Ctx, "select max(FENTRYBARCODE) from t_UN_PackagingEntry where FITEMID = 1001", ""));
        }

        [Fact]
        public void BoxCodesUnderAPlainRuleWithSpareBoxesMissingBoxRuleOrNoQuantity()
        {
            Rule(60, "R60", "Rule", 0, "0", "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FADDCHAR, FALIGNTYPE, FCODEITEM) values (1, 60, 1, 3, 5, ' ', 'L', '1'), (2, 60, 2, 5, 3, '0', 'R', '1');");
            Rule(61, "R61", "Rule", 0, "0", "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FPROJECTVALUE, FADDCHAR, FALIGNTYPE, FCODEITEM) values (3, 61, 1, 1, 2, 'BX', ' ', 'L', '1'), (4, 61, 2, 5, 2, ' ', '0', 'R', '1');");

            // Row one has 2 codes of 10 each and boxes of 10, so 1 code per box, but asks for 4
            // boxes. Row two has no box rule, and row three has a box rule but no Qty.
            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 60, Rows(
                r => { r["CreateNumber"] = 2; r["Qty"] = 20m; r["BoxQty"] = 10m; r["CreateBoxNumber"] = 4; r["BARCODEBOXRULE_Id"] = 61L; },
                r => { r["Qty"] = 10m; r["BoxQty"] = 10m; r["CreateBoxNumber"] = 2; },
                r => { r["BoxQty"] = 10m; r["CreateBoxNumber"] = 1; r["BARCODEBOXRULE_Id"] = 61L; }));

            var boxes = result.BoxContrastNumbers[0].Value;
            // All four boxes are made although only two codes exist, and BX02 holds the second
            // code.
            Assert.Equal(new[] { "BX01", "BX02", "BX03", "BX04" }, boxes.Keys);
            Assert.Equal(new[] { "M-001002" }, boxes["BX02"]);
            // Rows two and three get no boxes. Their codes M-001003 and M-001004 continue row
            // one's flow number and sit under the empty key.
            Assert.Equal("M-001003", result.BoxContrastNumbers[1].Value[""].Single());
            Assert.Equal("M-001004", result.BoxContrastNumbers[2].Value[""].Single());
            // The spare boxes BX03 and BX04 have FENTRYCOUNT 0 yet FQTY 1, the planned number of
            // codes per box, like the filled ones.
            Assert.Equal("BX01:1:1,BX02:1:1,BX03:0:1,BX04:0:1", DBUtils.ExecuteScalar<string>(Ctx,
                "select group_concat(p.FPACKAGING || ':' || p.FENTRYCOUNT || ':' || m.FQTY) from t_UN_Packaging p join T_BD_BARCODEMAIN m on m.FBARCODE = p.FPACKAGING", ""));
        }

        [Fact]
        public void CreateBarCodePoolCopiesBatchRowsAndSavesDynamicRows()
        {
            // Rules 40 and 41 have no segments; they only give the rows a rule type, BitchMainComp
            // or DynamicExp.
            Rule(40, "R40", "BitchMainComp", 0, "0", "");
            Rule(41, "R41", "DynamicExp", 0, "0", "");
            // C1 is in the master table with lot L1, which the pool rows for the rule-40 row are
            // expected to take.
            Sql("insert into T_BD_BARCODEMAIN (FID, FBARCODE, FMATERIALID, FLOT_TEXT, FBARCODERULE) values (1, 'C1', 1001, 'L1', 40)");
            FormMetadata pool = MetaDataServiceHelper.Load(Ctx, "BD_BarCodePool", true);
            var rows = Rows(r => { r["BARCODERULE_Id"] = 40L; r["BarCode"] = "C1"; r["PrintNumber"] = 2; },
                r => { r["BARCODERULE_Id"] = 41L; r["BarCode"] = "D1"; r["PrintNumber"] = 1; r["Qty"] = 4m; });

            new Kingdee.K3.BD.BarCode.App.Core.BarCodeItem.BarCoder().CreateBarCodePool(Ctx, "P1", rows.Select(r => r.DataEntity).ToArray(),
                print.BusinessInfo.GetEntity("FEntity").Fields, pool, pool.BusinessInfo.GetDynamicObjectType(), pool.BusinessInfo.GetFieldList(), "FBARCODE,FMATERIALID,FLOT_TEXT,FBARCODERULE");

            // C1 appears twice, matching PrintNumber 2, with the master's lot L1. D1 appears once,
            // with rule 41 and a blank lot. Every row carries print id P1.
            Assert.Equal("C1:1001:L1:40:P1,C1:1001:L1:40:P1,D1:1001: :41:P1", DBUtils.ExecuteScalar<string>(Ctx,
                "select group_concat(FBARCODE || ':' || FMATERIALID || ':' || FLOT_TEXT || ':' || FBARCODERULE || ':' || FPRINTID) from (select * from T_BD_BARCODEPOOL order by FBARCODE)", ""));
            // The saved D1 row keeps Qty 4 and gets forbid status 'A' and create org 1.
            Assert.Equal("4:A:1", DBUtils.ExecuteScalar<string>(Ctx, "select FQTY || ':' || FFORBIDSTATUS || ':' || FCREATEORGID from T_BD_BARCODEPOOL where FBARCODE = 'D1'", ""));
        }

        [Fact]
        public void RuleWithoutCodeItemsIsRefused()
        {
            // The rule's only segment has FCODEITEM '0', so it has no segment to code with.
            Rule(50, "R50", "Rule", 0, "0", "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FCODEITEM) values (1, 50, 1, 1, '0');");

            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 50, Rows(r => { }));

            // The refusal is reported through AllDataRight and ErrInfo, not by throwing.
            Assert.False(result.AllDataRight);
            Assert.Equal("当前规则没有设置参与编码的属性项！", result.ErrInfo);
        }

        [Fact]
        public void DeleteBarCodePoolRemovesOnePrintsRows()
        {
            Sql("insert into T_BD_BARCODEPOOL (FID, FPRINTID, FBARCODE) values (1, 'P1', 'A'), (2, 'P1', 'B'), (3, 'P2', 'C')");

            // Only rows with FPRINTID P1 are removed; C, under P2, remains.
            new Kingdee.K3.BD.BarCode.App.Core.BarCodeItem.BarCoder().DeleteBarCodePool(Ctx, "P1");

            Assert.Equal("C", DBUtils.ExecuteScalar<string>(Ctx, "select group_concat(FBARCODE) from T_BD_BARCODEPOOL", ""));
        }
    }
}
