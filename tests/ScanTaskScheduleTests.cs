/*
 * Tests the scheduled job that pushes purchase orders in status C into receipts and records
 * barcode scan tasks. Each test seeds schemes with a frequency, next run time and status, plus
 * entries naming the scan config, source and target forms and the push mode. The job then runs
 * twenty seconds after Due. The assertions follow order lines into receipts, task and task-entry
 * rows, one log row per scheme, and each scheme's next run time.
 */
using System;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.K3.BD.BarCode.App.Core;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    public class ScanTaskScheduleTests : DatabaseTest
    {
        private static readonly DateTime Due = new DateTime(2026, 12, 14, 8, 30, 0);

        public ScanTaskScheduleTests()
        {
            Sql(@"insert into T_BD_MATERIAL (FMATERIALID, FNUMBER, FNAME) values (1001, 'M-001', 'Bolt');
                insert into T_BD_BARCODEITEM (FID, FNUMBER, FTYPE) values (4, 'SCAN', 'BASEDATA');
                insert into T_BD_BARCODEITEMENTRY (FENTRYID, FID, FSEQ, FBILLFORMID, FFIELDKEY) values (1, 4, 1, 'PUR_PurchaseOrder', 'FMaterialId'), (2, 4, 2, 'STK_InStock', 'FMaterialId');
                insert into t_UN_ScanConfigBillType (FID, FSOURCEBILLTYPE, FTARGETBILLTYPE) values ('SC1', 'POBT01', 'ISBT01');
                insert into T_PUR_POORDER (FID, FBILLNO, FBILLTYPEID, FDOCUMENTSTATUS, FCLOSESTATUS) values (1, 'PO1', 'POBT01', 'C', 'A'), (2, 'PO2', 'POBT01', 'A', 'A');
                insert into T_PUR_POORDERENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FQTY) values (11, 1, 1, 1001, 5), (12, 1, 2, 1001, 7), (21, 2, 1, 1001, 1);");
        }

        private void Scheme(int id, string frequency, string status, DateTime next, string entries)
        {
            // Entry columns are entry id, scheme id, sequence, scan config, source form, target
            // form, create type, task object, task item and check flag.
            Sql(string.Format("insert into t_UN_SCANTASKSCHEME (FID, FNUMBER, FFREQUENCY, FNEXTEXETIME, FBILLSTATUS) values ({0}, 'S{0}', '{1}', '{2:yyyy-MM-dd HH:mm:ss}', '{3}');", id, frequency, next, status)
                + "insert into t_UN_SCANTASKSCHEMEENTRY (FENTRYID, FID, FSEQ, FSCANCONFIGID, FSOURCEEBILL, FTARGETBILL, FCREATETYPEENTRY, FTASKEXECOBJECTENTRY, FTASKITEMENTRY, FCHECK) values " + entries);
        }

        private void Run()
        {
            new BarCodeBuildTaskScheduleService().Run(Ctx, new Schedule { ExecuteTime = Due.AddSeconds(20) });
        }

        private string Query(string sql)
        {
            return DBUtils.ExecuteScalar<string>(Ctx, sql, "");
        }

        [Fact]
        public void DueActiveSchemePushesTheApprovedBillsAndRecordsTasks()
        {
            Scheme(1, "2", "A", Due, "(1, 1, 1, 'SC1', 'PUR_PurchaseOrder', 'STK_InStock', '1', 'OBJ', 'ITEM', '0')");
            Scheme(2, "2", "A", Due.AddHours(1), "(2, 2, 1, 'SC1', 'PUR_PurchaseOrder', 'STK_InStock', '1', 'OBJ', 'ITEM', '0')");
            // Scheme 2 is due an hour later and scheme 3 has status B, so only scheme 1 runs.
            Scheme(3, "2", "B", Due, "(3, 3, 1, 'SC1', 'PUR_PurchaseOrder', 'STK_InStock', '1', 'OBJ', 'ITEM', '0')");

            Run();

            string receipt = Query("select FID from T_STK_INSTOCK");
            Assert.Equal("ISBT01:1001:5:11,1001:7:12", Query(@"select max(s.FBILLTYPEID) || ':' || group_concat(e.FMATERIALID || ':' || e.FREALQTY || ':' || l.FSID)
                from T_STK_INSTOCK s join T_STK_INSTOCKENTRY e on e.FID = s.FID join T_STK_INSTOCKENTRY_LK l on l.FENTRYID = e.FENTRYID"));
            string task = Query("select FID from T_UN_BARCODESCANTASK");
            Assert.Equal("SC1:OBJ:ITEM:PUR_PurchaseOrder:1:PO1:STK_InStock:" + receipt, Query(@"select FSCANCONFIGID || ':' || FTASKEXECOBJECT || ':' || FTASKITEM || ':' || FSRCFORMID || ':' || FSRCBILLID
                || ':' || FSRCBILLNO || ':' || FBILLFORMID || ':' || FBILLID from T_UN_BARCODESCANTASK"));
            Assert.Equal("11,12", Query("select group_concat(t.FSRCENTRYID) from T_UN_BARCODESCANTASKENTRY t join T_STK_INSTOCKENTRY e on e.FENTRYID = t.FBILLENTRYID"));
            // The log row has status 1 and names the source bill, the task id and its two lines,
            // followed by a success line.
            Assert.Equal("1:1:源单PO1生成条码任务" + task + "（2行）\n执行成功", Query("select group_concat(FSCHEMEID || ':' || FSTATUS || ':' || FRESULTDESC) from T_UN_BARCODESCANTASKCREATELOG"));
            // Frequency 2 moves scheme 1 forward one day from its scheduled time, not from the
            // execution time. Scheme 2 keeps its time.
            Assert.Equal("2026-12-15 08:30:00|2026-12-14 09:30:00", Query("select group_concat(FNEXTEXETIME, '|') from (select FNEXTEXETIME from t_UN_SCANTASKSCHEME where FID < 3 order by FID)"));
        }

        [Fact]
        public void PerLinePushesAndCheckingEntries()
        {
            // Entry 1 pushes with create type 2. Entry 2 is a checking entry with create type 1
            // and item CHECK.
            Scheme(1, "1", "A", Due, @"(1, 1, 1, 'SC1', 'PUR_PurchaseOrder', 'STK_InStock', '2', 'OBJ', 'ITEM', '0'),
                (2, 1, 2, 'SC1', 'PUR_PurchaseOrder', 'STK_InStock', '1', 'OBJ', 'CHECK', '1')");

            Run();

            Assert.Equal("2", Query("select count(*) from T_STK_INSTOCK"));
            Assert.Equal("STK_InStock:1:11,STK_InStock:1:12,PUR_PurchaseOrder:2:21", Query(@"select group_concat(t.FBILLFORMID || ':' || t.FSRCBILLID || ':' || e.FSRCENTRYID)
                from T_UN_BARCODESCANTASK t join T_UN_BARCODESCANTASKENTRY e on e.FID = t.FID"));
            Assert.Equal("21", Query("select e.FBILLENTRYID from T_UN_BARCODESCANTASK t join T_UN_BARCODESCANTASKENTRY e on e.FID = t.FID where t.FTASKITEM = 'CHECK'"));
            // Frequency 1 moves the next run forward seven days.
            Assert.Equal("2026-12-21 08:30:00", Query("select FNEXTEXETIME from t_UN_SCANTASKSCHEME"));
        }

        [Fact]
        public void FailuresEndInTheLog()
        {
            Sql("insert into T_PUR_POORDER (FID, FBILLNO, FBILLTYPEID, FDOCUMENTSTATUS, FCLOSESTATUS) values (3, 'PO3', 'POBT01', 'C', 'A')");
            Scheme(1, "0", "A", Due, "(1, 1, 1, 'SC9', 'PUR_PurchaseOrder', 'STK_InStock', '1', 'OBJ', 'ITEM', '0')");
            Scheme(2, "0", "A", Due, "(2, 2, 1, 'SC1', 'PUR_PurchaseOrder', 'PUR_PurchaseOrder', '1', 'OBJ', 'ITEM', '0')");
            Scheme(3, "0", "A", Due, "(3, 3, 1, 'SC1', 'PUR_PurchaseOrder', 'STK_InStock', '1', 'OBJ', 'ITEM', '0')");

            Run();

            // The unknown config SC9 fails on the missing bill type mapping, and the log still
            // ends with the success line.
            Assert.Equal("生成错误：请在扫描配置维护【单据类型映射关系】\n执行成功", Query("select FRESULTDESC from T_UN_BARCODESCANTASKCREATELOG where FSCHEMEID = 1"));
            Assert.Equal("生成错误：源单和生成单据之间没有默认的单据转换路线。\n执行成功", Query("select FRESULTDESC from T_UN_BARCODESCANTASKCREATELOG where FSCHEMEID = 2"));
            // PO1 is handled first and logs its two lines; then PO3, which has no lines, fails
            // with nothing to push.
            Assert.EndsWith("（2行）\n生成错误：匹配源单，没有要生成下游单据的数据。\n执行成功", Query("select FRESULTDESC from T_UN_BARCODESCANTASKCREATELOG where FSCHEMEID = 3"));
            // Frequency 0 moves every scheme forward one month, to 14 January 2027, even after a
            // failed run.
            Assert.Equal("2027-01-14 08:30:00", Query("select min(FNEXTEXETIME) from t_UN_SCANTASKSCHEME"));
        }
    }
}
