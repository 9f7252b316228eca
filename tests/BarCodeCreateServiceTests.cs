using System;
using System.Linq;
using Kingdee.BOS.App.Data;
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

        private void Rule(long id, string number, string type, int checkNum, string ruleCode, string segments)
        {
            Sql(string.Format("insert into T_BD_BARCODERULE (FID, FNUMBER, FRULETYPE, FCHECKNUM, FISRULECODE) values ({0}, '{1}', '{2}', {3}, '{4}');", id, number, type, checkNum, ruleCode)
                + segments);
        }

        private ExtendedDataEntity[] Rows(params Action<DynamicObject>[] rows)
        {
            DynamicObject bill = new DynamicObject(print.BusinessInfo.GetDynamicObjectType());
            bill["BillNo"] = "PB01";
            bill["Date"] = new DateTime(2026, 12, 14);
            var entries = (DynamicObjectCollection)bill["FEntity"];
            foreach (var fill in rows)
            {
                DynamicObject row = new DynamicObject(print.BusinessInfo.GetEntity("FEntity").DynamicObjectType);
                row["MaterialId_Id"] = 1001L;
                row["MaterialId"] = BusinessDataServiceHelper.LoadSingle(Ctx, 1001L, ((BaseDataField)print.BusinessInfo.GetField("FMaterialId")).RefFormDynamicObjectType);
                row["CreateNumber"] = 1;
                fill(row);
                entries.Add(row);
            }
            return entries.Select(e => new ExtendedDataEntity(e)).ToArray();
        }

        [Fact]
        public void SegmentsWithSeparatorsPaddingAndFlowNumbers()
        {
            Rule(10, "R10", "Rule", 0, "0", @"insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FFORMAT, FPROJECTVALUE, FADDCHAR, FALIGNTYPE, FSEPERATOR, FCODEITEM, FSUMITEM) values
                (1, 10, 1, 1, 2, 0, 'AB', ' ', 'L', '-', '1', '0'), (2, 10, 2, 2, 6, 0, ' ', '0', 'R', '-', '1', '0'), (3, 10, 3, 3, 3, 0, ' ', ' ', 'L', '-', '1', '1'),
                (4, 10, 4, 4, 4, 0, ' ', '_', 'L', '-', '1', '0'), (5, 10, 5, 6, 6, 1, ' ', ' ', 'L', ' ', '1', '0'), (6, 10, 6, 5, 2, 0, ' ', '0', 'R', ' ', '1', '0');");

            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 10, Rows(r => r["CreateNumber"] = 3));
            var again = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 10, Rows(r => r["CreateNumber"] = 97));

            Assert.True(result.AllDataRight);
            Assert.Equal(new[] { "AB-00PB01-M-0-M8__-26121401", "AB-00PB01-M-0-M8__-26121402", "AB-00PB01-M-0-M8__-26121403" }, result.CodeNumbers.Single().Value);
            Assert.Equal("AB-00PB01-M-0-M8__-261214100", again.CodeNumbers.Single().Value.Last());
            Assert.Equal(3L, DBUtils.ExecuteScalar<long>(Ctx, "select FLENGTH from T_BD_BARCODERULEENTRY where FENTRYID = 6", 0));
            Assert.Empty(result.ExistedNumbers);
        }

        [Fact]
        public void CheckDigitsRuleCodesAndRowRules()
        {
            Rule(20, "R20", "Rule", 1, "1", "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FPROJECTVALUE, FCODEITEM) values (1, 20, 1, 1, 3, '123', '1');");
            Rule(30, "R30", "Rule", 0, "0", "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FPROJECTVALUE, FCODEITEM) values (2, 30, 1, 1, 2, 'ZZ', '1');");

            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 20, Rows(r => r["BARCODERULE_Id"] = 30L, r => { }));

            Assert.Equal("ZZ", result.CodeNumbers[0].Value.Single());
            Assert.Equal("1236<R20>", result.CodeNumbers[1].Value.Single());
            Assert.Equal("", result.BoxContrastNumbers[1].Value.Keys.Single());
        }

        [Fact]
        public void BatchRuleWritesMasterRowsOnce()
        {
            Rule(40, "R40", "BitchMainComp", 0, "0", @"insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FLENGTH, FCODEITEM) values (1, 40, 1, 3, 5, '1'), (2, 40, 2, 5, 3, '1');
                update T_BD_BARCODERULEENTRY set FADDCHAR = '0', FALIGNTYPE = 'R' where FENTRYID = 2 and FID = 40;");
            Sql("insert into T_BD_BARCODEMAIN (FID, FBARCODE) values (1, 'M-001002')");

            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 40, Rows(r => { r["CreateNumber"] = 2; r["LOT_Text"] = "L7"; r["Qty"] = 5m; }));

            Assert.Equal(new[] { "M-001001", "M-001002" }, result.CodeNumbers.Single().Value);
            Assert.Equal(new[] { "M-001002" }, result.ExistedNumbers);
            Assert.Equal("M-001001:1001:L7:40:A", DBUtils.ExecuteScalar<string>(Ctx,
                "select group_concat(FBARCODE || ':' || FMATERIALID || ':' || FLOT_TEXT || ':' || FBARCODERULE || ':' || FDOCUMENTSTATUS) from T_BD_BARCODEMAIN where FID > 1", ""));
        }

        [Fact]
        public void RuleWithoutCodeItemsIsRefused()
        {
            Rule(50, "R50", "Rule", 0, "0", "insert into T_BD_BARCODERULEENTRY (FENTRYID, FID, FSEQ, FBARCODEPROPERTYID, FCODEITEM) values (1, 50, 1, 1, '0');");

            var result = service.BarCodeCreateByRule(Ctx, print.BusinessInfo, 50, Rows(r => { }));

            Assert.False(result.AllDataRight);
            Assert.Equal("当前规则没有设置参与编码的属性项！", result.ErrInfo);
        }

        [Fact]
        public void DeleteBarCodePoolRemovesOnePrintsRows()
        {
            Sql("insert into T_BD_BARCODEPOOL (FID, FPRINTID, FBARCODE) values (1, 'P1', 'A'), (2, 'P1', 'B'), (3, 'P2', 'C')");

            new Kingdee.K3.BD.BarCode.App.Core.BarCodeItem.BarCoder().DeleteBarCodePool(Ctx, "P1");

            Assert.Equal("C", DBUtils.ExecuteScalar<string>(Ctx, "select group_concat(FBARCODE) from T_BD_BARCODEPOOL", ""));
        }
    }
}
