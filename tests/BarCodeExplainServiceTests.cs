/*
 * Tests barcode explanation against a fresh database. The database is seeded with two materials
 * that share one number in organisations 1 and 2, barcode items keyed by parse type, and a yyMMdd
 * format. Each test inserts rules and segments through Rule, explains a code with ExplainBarCode
 * or ExplainBarCode_New, then checks three things: the returned entry, the rule id passed back by
 * ref, and the row left in the barcode master table.
 */
using System;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Core;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class BarCodeExplainServiceTests : DatabaseTest
    {
        /// <summary>
        /// xUnit builds a new test object for every fact, so this instance and the seeded database
        /// never carry over between facts.
        /// </summary>
        private readonly BarCodeExplainService service = new BarCodeExplainService();

        public BarCodeExplainServiceTests()
        {
            // The segments below refer to these item ids: 1 material, 2 bill number matched
            // against a bill, 4 date, 5 quantity, 6 bill number as plain text, 7 serial number.
            // Format 1 is yyMMdd.
            Sql(@"insert into T_BD_MATERIAL (FMATERIALID, FNUMBER, FNAME, FUSEORGID) values (1001, 'M-001', 'Bolt', 1), (1002, 'M-001', 'Bolt', 2);
                insert into T_BD_BARCODEITEM (FID, FPARSETYPE, FBARCODEFIELDKEY) values (1, 'T_MATCHBASE', 'FMaterialId'), (2, 'F_MATCHBILL', 'FBillNo'),
                  (4, 'DATE', 'FProductionDate'), (5, 'DECIMAL', 'FQty'), (6, 'T_MATCHTEXT', 'FBillNo'), (7, 'T_MATCHBASE', 'FSerialId');
                insert into T_BD_BARCODEITEMFORMAT (FID, FFORMATVALUE) values (1, 'yyMMdd');");
        }

        /// <summary>
        /// Writes a rule header numbered R plus the id, then its segments from raw VALUES tuples.
        /// The column order is entry id, rule id, sequence, item id, length, format id, pad
        /// character, alignment, separator, code-item flag.
        /// </summary>
        private void Rule(long id, string type, int checkNum, int length, int level, string entries)
        {
            Sql(string.Format("insert into T_BD_BARCODERULE (FID, FNUMBER, FRULETYPE, FCHECKNUM, FBARCODELENGTH, FLEVEL) values ({0}, 'R{0}', '{1}', {2}, {3}, {4});", id, type, checkNum, length, level)
                + "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FFORMAT, FADDCHAR, FALIGNTYPE, FSEPERATOR, FCODEITEM) values " + entries);
        }

        private string MasterRow(string barcode)
        {
            // Gives rule:material:quantity:status for the barcode, or an empty string when no
            // master row exists; the dynamic-rule test relies on that empty result.
            return DBUtils.ExecuteScalar<string>(Ctx, "select FBARCODERULE || ':' || FMATERIALID || ':' || FQTY || ':' || FDOCUMENTSTATUS from T_BD_BARCODEMAIN where FBARCODE = @code", "",
                new Kingdee.BOS.SqlParam("@code", Kingdee.BOS.KDDbType.String, barcode));
        }

        [Fact]
        public void MasterFileRowsAreNarrowedByTheRule()
        {
            // Both rows carry barcode X1, under rules 1 and 2 with quantities 1 and 2, so only the
            // rule id tells them apart.
            Sql("insert into T_BD_BARCODEMAIN (FID, FBARCODE, FBARCODERULE, FMATERIALID, FQTY) values (1, 'X1', 1, 1001, 1), (2, 'X1', 2, 1001, 2)");
            long ruleId = 0;

            var entry = service.ExplainBarCode_New(Ctx, "X1", 2, "", "", ref ruleId);

            Assert.Equal(2m, entry["Qty"]);
            Assert.Equal("M-001", ((DynamicObject)entry["MaterialId"])["Number"]);
            // ExplainBarCode_New passes the rule it used back through ruleId. With rule 0 both
            // rows qualify, so the duplicate-barcode error is raised instead.
            Assert.Equal(2L, ruleId);
            Assert.Equal("在条码主档中存在多条相同的条码，请指定条码规则。", Assert.Throws<BarCodeExplainException>(() => service.ExplainBarCode(Ctx, "X1", 0, "", "")).Message);
        }

        [Fact]
        public void RuleSuffixSplitsTheCodeAndWritesTheMasterFile()
        {
            // Segment 1 is the material, ended by '-'. Segment 2 is six date characters read with
            // format 1. Segment 3 is four quantity characters, right-aligned and padded with '0'.
            Rule(80, "Rule", 0, 0, 0, "(1, 80, 1, 1, 0, 0, ' ', 'L', '-', '1'), (2, 80, 2, 4, 6, 1, ' ', 'L', '-', '1'), (3, 80, 3, 5, 4, 0, '0', 'R', ' ', '1')");
            // The material is matched through this mapping row, so BOLT8 gives material 1001.
            Sql("insert into t_UN_MATERIALMAPENTRY (FENTRYID, FMATERIALID, FMATCHINFO) values (1, 1001, 'BOLT8')");

            // Rule id 0 is passed, and the trailing <R80> selects rule 80; the full text, suffix
            // included, becomes the master-table key.
            var entry = service.ExplainBarCode(Ctx, "BOLT8-261214-0012<R80>", 0, "", "");

            Assert.Equal(1001L, entry["MaterialId_Id"]);
            // 261214 read as yyMMdd gives 14 December 2026, and 0012 with its '0' padding gives
            // 12.
            Assert.Equal(new DateTime(2026, 12, 14), entry["ProductionDate"]);
            Assert.Equal(12m, Convert.ToDecimal(entry["Qty"]));
            Assert.Equal("80:1001:12:C", MasterRow("BOLT8-261214-0012<R80>"));

            // Format 2 has a blank value, yet rule 81 still reads the eight characters 20261214 as
            // 14 December 2026.
            Sql("insert into T_BD_BARCODEITEMFORMAT (FID, FFORMATVALUE) values (2, ' ');");
            Rule(81, "Rule", 0, 0, 0, "(4, 81, 1, 4, 8, 2, ' ', 'L', ' ', '1')");
            Assert.Equal(new DateTime(2026, 12, 14), service.ExplainBarCode(Ctx, "20261214", 81, "", "")["ProductionDate"]);
        }

        [Fact]
        public void CheckDigitIsVerified()
        {
            // Check digits are switched on and the only segment is five characters of text item 6,
            // so the sixth character is the check digit.
            Rule(90, "Rule", 1, 0, 0, "(4, 90, 1, 6, 5, 0, ' ', 'L', ' ', '1')");

            service.ExplainBarCode(Ctx, "123457", 90, "", "");

            // The accepted code writes a master row with material 0 and quantity 0, since only a
            // text item is read.
            Assert.Equal("90:0:0:C", MasterRow("123457"));
            // 123454 differs from the accepted code only in its last digit and is rejected as
            // invalid.
            Assert.Equal("该条形码无效！", Assert.Throws<BarCodeExplainException>(() => service.ExplainBarCode(Ctx, "123454", 90, "", "")).Message);
        }

        [Fact]
        public void DynamicRulesAreTriedByLevel()
        {
            // Both dynamic rules expect eight characters. Rule 100, at level 1, reads three text
            // characters and then five for the material. Rule 101, at level 2, reads the material
            // first.
            Rule(100, "DynamicExp", 0, 8, 1, "(5, 100, 1, 6, 3, 0, ' ', 'L', ' ', '1'), (6, 100, 2, 1, 5, 0, ' ', 'L', ' ', '1')");
            Rule(101, "DynamicExp", 0, 8, 2, "(7, 101, 1, 1, 5, 0, ' ', 'L', ' ', '1'), (8, 101, 2, 6, 3, 0, ' ', 'L', ' ', '1')");
            long ruleId = 0;

            var entry = service.ExplainBarCode_New(Ctx, "M-001ABC", 0, "", "", ref ruleId);

            // Rule 100 would take 01ABC as the material, so the result comes from rule 101. It
            // takes M-001, which resolves to 1001, the organisation-1 row.
            Assert.Equal(1001L, entry["MaterialId_Id"]);
            Assert.Equal(101L, ruleId);
            // A code explained by a dynamic rule leaves no master row.
            Assert.Equal("", MasterRow("M-001ABC"));
            // No dynamic rule has length nine, and the message names that length.
            Assert.Equal("不存在该条码长度【9】的动态解析规则，请指定规则的条码长度！", Assert.Throws<BarCodeExplainException>(() => service.ExplainBarCode(Ctx, "M-001ABCD", 0, "", "")).Message);
        }

        [Fact]
        public void BillNumberItemsNeedTheRulesBill()
        {
            Rule(110, "Rule", 0, 0, 0, "(9, 110, 1, 2, 0, 0, ' ', 'L', '-', '1'), (10, 110, 2, 1, 0, 0, ' ', 'L', ' ', '1')");
            // Rule 110 is bound to BD_BarCodePrint, item 2 reads FBillNo on that form, and bill
            // PB01 exists.
            Sql(@"insert into T_BD_BARCODERULETOBILL (FENTRYID, FID, FSEQ, FBILLID) values (1, 110, 1, 'BD_BarCodePrint');
                insert into T_BD_BARCODEITEMENTRY (FENTRYID, FID, FSEQ, FBILLFORMID, FFIELDKEY) values (1, 2, 1, 'BD_BarCodePrint', 'FBillNo');
                insert into T_BD_BARCODEPRINT (FID, FBILLNO) values (1, 'PB01');");

            var entry = service.ExplainBarCode(Ctx, "PB01-M-001", 110, "BD_BarCodePrint", "");

            Assert.Equal("PB01", entry["BillNo"]);
            // PB02 has no bill, yet the form checks raise their own messages: first no form name,
            // then a form the rule is not bound to.
            Assert.Equal("条码规则中包含单据编号和序号时，需要输入业务对象名称方可进行动态解析！", Assert.Throws<BarCodeExplainException>(() => service.ExplainBarCode(Ctx, "PB02-M-001", 110, "", "")).Message);
            Assert.Equal("条码规则不适用于所选业务对象！", Assert.Throws<BarCodeExplainException>(() => service.ExplainBarCode(Ctx, "PB02-M-001", 110, "SAL_OUTSTOCK", "")).Message);
        }

        [Fact]
        public void SerialNumberFillsItsMasterData()
        {
            // The single serial-number segment has length 0, so the whole code is the serial
            // number.
            Rule(120, "Rule", 0, 0, 0, "(11, 120, 1, 7, 0, 0, ' ', 'L', ' ', '1')");
            Sql(@"insert into T_BD_SERIALMASTER (FSERIALID, FNUMBER, FMATERIALID) values (1, 'SN001', 1001);
                insert into T_BD_SERIALMASTEROTHER (FENTRYID, FSERIALID, FSUPPLYID, FPRODUCEDEPTID, FCUSTID, FLOT, FLOT_TEXT, FAUXPROPID, FSTOCKID, FSTOCKLOCID, FINPUTDATE, FPRODUCEDATE)
                  values (1, 1, 5, 6, 7, 8, 'L8', 400, 9, 300, '2026-12-01', '2026-11-30');
                insert into T_BD_SUPPLIER (FSUPPLIERID, FNUMBER) values (5, 'S5');
                insert into T_BD_DEPARTMENT (FDEPTID, FNUMBER) values (6, 'D6');
                insert into T_BD_CUSTOMER (FCUSTID, FNUMBER) values (7, 'C7');
                insert into T_BD_STOCK (FSTOCKID, FNUMBER) values (9, 'WH9');
                insert into T_BAS_FLEXVALUESDETAIL (FID, FF100001) values (300, 0);
                insert into T_BD_FLEXSITEMDETAILV (FID, FF100001) values (400, 'RED');");

            var entry = service.ExplainBarCode(Ctx, "SN001", 120, "", "");

            // Each reference from the serial's extra row is loaded into the entry: numbers for
            // supplier, department, customer and stock, the lot text, stock location 300 by id,
            // and the auxiliary property's F100001.
            Assert.Equal("M-001|S5|D6|C7|WH9|L8|300|RED", string.Join("|", ((DynamicObject)entry["MaterialId"])["Number"], ((DynamicObject)entry["SupplierId"])["Number"],
                ((DynamicObject)entry["DeptId"])["Number"], ((DynamicObject)entry["CustId"])["Number"], ((DynamicObject)entry["StockId"])["Number"], entry["Lot_Text"],
                ((DynamicObject)entry["StockLocId"])["Id"], ((DynamicObject)entry["AuxPropId"])["F100001"]));
            // Stock date comes from FINPUTDATE and production date from FPRODUCEDATE.
            Assert.Equal(new DateTime(2026, 12, 1), entry["StockDate"]);
            Assert.Equal(new DateTime(2026, 11, 30), entry["ProductionDate"]);
        }

        [Fact]
        public void ExplainToJsonWritesTheEntry()
        {
            Sql("insert into T_BD_BARCODEMAIN (FID, FBARCODE, FBARCODERULE, FMATERIALID) values (1, 'X1', 1, 1001)");

            // A single master row needs no rule choice, and the entry comes back serialised with
            // BarCode and MaterialId_Id properties.
            string json = service.ExplainBarCodeToJsonString(Ctx, "X1", 0, "", "");

            Assert.Contains("\"BarCode\":\"X1\"", json);
            Assert.Contains("\"MaterialId_Id\":1001", json);
        }
    }
}
