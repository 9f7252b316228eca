using System;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.K3.BD.BarCode.Contracts;
using Kingdee.K3.BD.BarCode.Core;

namespace Kingdee.K3.BD.BarCode.Example
{
    /// <summary>
    /// Does the host's part: makes the database and a context for it, then calls the module's
    /// services as the platform does.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string path = Path.GetFullPath(args.Length > 0 ? args[0] : "barcode-demo.db");
            if (!File.Exists(path))
            {
                DBUtils.CreateDatabase(path, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo.sql"));
                Console.WriteLine("Created " + path);
            }
            Context ctx = new Context { DBId = path, UserId = 100 };
            ctx.CurrentOrganizationInfo.ID = 1;
            Console.WriteLine("Database " + ctx.DBId + ", organisation " + ctx.CurrentOrganizationInfo.ID);

            // 1. Generate the barcodes of the demo print bill with its rows' rule.
            FormMetadata print = MetaDataServiceHelper.Load(ctx, "BD_BarCodePrint", true);
            DynamicObject bill = BusinessDataServiceHelper.Load(ctx, "BD_BarCodePrint", null, OQLFilter.CreateHeadEntityFilter("FBILLNO = 'PB-DEMO'")).Single();
            ExtendedDataEntity[] rows = ((DynamicObjectCollection)bill["FEntity"]).Select(e => new ExtendedDataEntity(e)).ToArray();
            long ruleId = Convert.ToInt64(rows[0].DataEntity["BARCODERULE_Id"]);
            BarCodeCreateResult created = Kingdee.BOS.App.ServiceHelper.GetService<IBarCodeCreateService>().BarCodeCreateByRule(ctx, print.BusinessInfo, ruleId, rows);
            Console.WriteLine("Generated: " + string.Join(", ", created.CodeNumbers.SelectMany(c => c.Value)) + (created.AllDataRight ? "" : " " + created.ErrInfo));
            Console.WriteLine("Already in the master file: " + string.Join(", ", created.ExistedNumbers));

            // 2. Explain the first generated barcode and print the scan entry as JSON.
            string first = created.CodeNumbers.SelectMany(c => c.Value).First();
            Console.WriteLine("Explained " + first + ": " + Kingdee.BOS.App.ServiceHelper.GetService<IBarCodeExplainService>().ExplainBarCodeToJsonString(ctx, first, ruleId, "BD_BarCodePrint", "PB-DEMO"));

            // 3. Run the scheduled scan-task job once at the demo scheme's due time and print its log.
            DateTime due = DBUtils.ExecuteScalar<DateTime>(ctx, "SELECT FNEXTEXETIME FROM t_UN_SCANTASKSCHEME WHERE FNUMBER = 'DEMO'", DateTime.MinValue);
            new BarCodeBuildTaskScheduleService().Run(ctx, new Schedule { ExecuteTime = due });
            Console.WriteLine("Scan-task job at " + due.ToString("yyyy-MM-dd HH:mm") + ": " + DBUtils.ExecuteScalar<string>(ctx,
                "SELECT FRESULTDESC FROM T_UN_BARCODESCANTASKCREATELOG ORDER BY FBEGINTIME DESC, FID DESC LIMIT 1", string.Empty).Replace("\n", " "));
            return 0;
        }
    }
}
