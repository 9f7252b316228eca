/*
 * Supports barcode printing by listing the printers installed on the machine running this code,
 * with a preferred one placed first, and by storing each user's preferred printer address per
 * organization and client IP. It also adds to the print counters on barcode master rows and checks
 * whether bill and material pairs already have print entries. GetLocalPrinters reads the stored
 * address through GetDefaultPrinter, which reads the row that SavePrintAddress inserts or updates.
 * A single static PrintDocument is shared by all instances and supplies the system default printer
 * name.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.BarCode.Contracts;
using Kingdee.BOS.App;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    public class BarCodePrintService : IBarCodePrintService
    {
        /// <summary>
        /// Created once for the type; a new PrintDocument's PrinterSettings start on the system
        /// default printer, so its name serves as the fallback choice.
        /// </summary>
        private static PrintDocument fPrintDocument = new PrintDocument();

        public static string DefaultPrinter
        {
            get
            {
                return fPrintDocument.PrinterSettings.PrinterName;
            }
        }

        public List<EnumItem> GetLocalPrinters(Context ctx, long userId, long orgId, string ip)
        {
            string defaultPrinter = BarCodePrintService.DefaultPrinter;
            string configuredDefaultPrinter = this.GetDefaultPrinter(ctx, userId, orgId, ip);
            // An empty stored address, which GetDefaultPrinter returns when no row exists, falls
            // back to the system default.
            defaultPrinter = (configuredDefaultPrinter == "" ? defaultPrinter : configuredDefaultPrinter);
            List<EnumItem> enumItems = new List<EnumItem>();
            int seq = 0;
            // The preferred printer is added first with Seq 0 even if it is not installed. If both
            // sources are empty, the installed printers are numbered from 0.
            if (!string.IsNullOrEmpty(defaultPrinter))
            {
                EnumItem item = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                item.EnumId = defaultPrinter;
                item.Value = defaultPrinter;
                item.Caption = new LocaleValue(defaultPrinter, ctx.UserLocale.LCID);
                item.Seq = seq;
                enumItems.Add(item);

                seq++;
            }
            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                // Skips the printer already added so it is not listed twice. For example, with P2
                // preferred and P1, P2, P3 installed, the list becomes P2 (0), P1 (1), P3 (2).
                if (defaultPrinter != printer)
                {
                    EnumItem item = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                    item.EnumId = printer;
                    item.Value = printer;
                    item.Caption = new LocaleValue(printer, ctx.UserLocale.LCID);
                    item.Seq = seq;
                    enumItems.Add(item);

                    seq++;
                }
            }
            return enumItems;
        }


        /// <summary>
        /// 获取用户配置的默认打印地址
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="userId">用户ID</param>
        /// <param name="orgId">组织ID</param>
        /// <param name="ip">客户机IP</param>
        /// <returns></returns>
        public string GetDefaultPrinter(Context ctx, long userId, long orgId, string ip)
        {
            string sqlWherePrintAddress = string.Format("select FPRINTADDRESS from T_BD_BARCODEPRINTADDRESS where FUSERID={0} and FORGID={1} and FIP=@FIP", userId, orgId);
            string strPrintAddress = DBUtils.ExecuteScalar<string>(ctx, sqlWherePrintAddress, null, new SqlParam("@FIP", KDDbType.String, ip));
            // A missing row is turned into an empty string, which GetLocalPrinters reads as "use
            // the system default".
            strPrintAddress = strPrintAddress == null ? "" : strPrintAddress;
            return strPrintAddress;
        }

        /// <summary>
        /// 反写单据条码打印次数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barcode">条码</param>
        /// <param name="userId">打印员</param>
        /// <param name="printDt">打印日期</param>
        /// <param name="ruleId">条码规则ID</param>
        /// <param name="printNumber">打印份数</param>
        /// <param name="printCount">打印次数</param>
        public void UpdatePrintCountToMain(Context ctx, string barcode, long userId, DateTime printDt, long ruleId, int printNumber, int printCount)
        {
            StringBuilder sql = new StringBuilder();
            // A rule ID of 0 means no rule filter, so every row with this barcode is updated.
            // Otherwise only the row under that rule is updated.
            if (ruleId == 0)
            {
                // The time comes from the database server's clock, using getDate() on SQL Server
                // and sysdate on other databases. The counters are added to, not replaced: a row
                // at count 2 and number 6, printed once with 3 copies, becomes 3 and 9.
                if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
                {
                    sql.AppendFormat(@"update T_BD_BARCODEMAIN set FLASTPRINTUSERID={0},FLASTPRINTDATE=getDate(),FPRINTCOUNT=FPRINTCOUNT+{1},FPRINTNUMBER=FPRINTNUMBER+{2} where FBARCODE=@FBARCODE", userId, printCount, printNumber);
                }
                else
                {
                    sql.AppendFormat(@"update T_BD_BARCODEMAIN set FLASTPRINTUSERID={0},FLASTPRINTDATE=sysdate,FPRINTCOUNT=FPRINTCOUNT+{1},FPRINTNUMBER=FPRINTNUMBER+{2} where FBARCODE=@FBARCODE", userId, printCount, printNumber);
                }
            }
            else
            {
                if (ctx.DatabaseType == Kingdee.BOS.DatabaseType.MS_SQL_Server)
                {
                    sql.AppendFormat(@"update T_BD_BARCODEMAIN set FLASTPRINTUSERID={0},FLASTPRINTDATE=getDate(),FPRINTCOUNT=FPRINTCOUNT+{1},FPRINTNUMBER=FPRINTNUMBER+{2} where FBARCODE=@FBARCODE and FBARCODERULE={3}", userId, printCount, printNumber, ruleId);
                }
                else
                {
                    sql.AppendFormat(@"update T_BD_BARCODEMAIN set FLASTPRINTUSERID={0},FLASTPRINTDATE=sysdate,FPRINTCOUNT=FPRINTCOUNT+{1},FPRINTNUMBER=FPRINTNUMBER+{2} where FBARCODE=@FBARCODE and FBARCODERULE={3}", userId, printCount, printNumber, ruleId);
                }
            }
            DBUtils.Execute(ctx, sql.ToString(), new List<SqlParam> { new SqlParam("@FBARCODE", KDDbType.String, barcode) });
        }

        /// <summary>
        /// 获取条码打印次数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barCode">条码</param>
        /// <returns></returns>
        public int GetPrintCountByBarCode(Context ctx, string barCode)
        {
            string strSql = @"SELECT FPRINTCOUNT FROM T_BD_BARCODEMAIN WHERE FBARCODE=@FBARCODE";
            // -1 is given as the default value, so it cannot be confused with any real count of
            // zero or more.
            return DBUtils.ExecuteScalar<int>(ctx, strSql, -1, new SqlParam("@FBARCODE", KDDbType.String, barCode));
        }

        /// <summary>
        /// 判断指定单据源单据是否存在条码
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billNos">单据编号</param>
        /// <param name="itemIDs">物料ID</param>
        /// <param name="formID">单据类型</param>
        /// <returns></returns>
        public DynamicObjectCollection IsPrintedBarCodes(Context ctx, string billNos, string itemIDs, string formID)
        {
            // Bill numbers go inside one pair of quotes that the helpers below split into a quoted
            // list, and material IDs are rebuilt as plain numbers.
            string strSql = string.Format(@"SELECT DISTINCT FBILLCODE,FMATERIALID FROM T_BD_BARCODEPRINTENTRYBILL WHERE FBILLCODE in('{0}') AND FMATERIALID in({1})", QuoteBillNos(billNos), ToIdList(itemIDs));
            return DBUtils.ExecuteDynamicObject(ctx, strSql);
        }

        private static string QuoteBillNos(string billNos)
        {
            // Expects the numbers joined by "','" and doubles any remaining single quote in each
            // one. For example, A','B'C becomes A','B''C, which gives in('A','B''C'). A null or
            // empty input gives in('').
            string[] parts = (billNos ?? string.Empty).Split(new string[] { "','" }, StringSplitOptions.None);
            return string.Join("','", parts.Select(p => p.Replace("'", "''")).ToArray());
        }

        private static string ToIdList(string itemIDs)
        {
            // Trims each entry, drops empty ones and re-prints each as a long. For example, "12,
            // 7,," becomes "12,7". Text that is not a number, or is too large for a long, throws
            // from long.Parse.
            return string.Join(",", (itemIDs ?? string.Empty).Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Select(s => long.Parse(s).ToString())
                .ToArray());
        }

        public bool IsPrintedBarCode(Context ctx, string billNo, long lItemID, string formID)
        {
            string strSql = string.Format(@"SELECT FEntryID FROM T_BD_BARCODEPRINTENTRYBILL WHERE FBILLCODE=@FBILLCODE AND FMATERIALID={0}", lItemID);
            // The query is passed -1 as its default value, so any ID above -1 means at least one
            // entry row matched.
            long entryId = DBUtils.ExecuteScalar<long>(ctx, strSql, -1, new SqlParam("@FBILLCODE", KDDbType.String, billNo));
            bool printed = false;
            if (entryId > -1)
                printed = true;
            return printed;
        }

        /// <summary>
        /// 保存设置的默认打印地址
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="printAddress">打印机地址</param>
        /// <param name="userId">用户ID</param>
        /// <param name="orgId">组织ID</param>
        /// <param name="ip">客户机IP</param>
        public void SavePrintAddress(Context ctx, string printAddress, long userId, long orgId, string ip)
        {
            string sqlWhereExists = string.Format("select FID from T_BD_BARCODEPRINTADDRESS where FUSERID={0} and FORGID={1} and FIP=@FIP", userId, orgId);
            // -1 is the default value here, meaning no row exists yet for this user, organization
            // and IP.
            int lId = DBUtils.ExecuteScalar<int>(ctx, sqlWhereExists, -1, new SqlParam("@FIP", KDDbType.String, ip));
            string sql = string.Empty;
            List<SqlParam> sqlParams = new List<SqlParam>();
            if (lId == -1)
            {
                IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                // Takes one new key from the table's sequence. The insert stores the IP with the
                // address, so later lookups by user, organization and IP find this row.
                long id = dbService.GetSequenceInt64(ctx, "T_BD_BARCODEPRINTADDRESS", 1).FirstOrDefault();
                sql = string.Format("insert into T_BD_BARCODEPRINTADDRESS(FID,FUSERID,FORGID,FPRINTADDRESS,FIP) values ({0},{1},{2},@FPRINTADDRESS,@FIP);", id, userId, orgId);
                sqlParams.Add(new SqlParam("@FPRINTADDRESS", KDDbType.String, printAddress));
                sqlParams.Add(new SqlParam("@FIP", KDDbType.String, ip));
            }
            else
            {
                // Updates by the row's own key, so only the printer address changes and user,
                // organization and IP stay as they were.
                sql = string.Format("update T_BD_BARCODEPRINTADDRESS set FPRINTADDRESS=@FPRINTADDRESS where FID={0};", lId);
                sqlParams.Add(new SqlParam("@FPRINTADDRESS", KDDbType.String, printAddress));
            }
            DBUtils.Execute(ctx, sql, sqlParams);
        }
    }
}
