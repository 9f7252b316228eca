/*
 * Runs as a scheduled job that loads barcode scan task schemes, keeps only those whose next
 * execution time matches the schedule's execution time to the minute, and hands them to the same
 * ScanTashScheme instance for execution. When no schemes load, it returns without logging; when
 * none are due, it logs and stops.
 */
namespace Kingdee.K3.BD.BarCode.App.Core
{
    using Kingdee.BOS;
    using Kingdee.BOS.Contracts;
    using Kingdee.BOS.Core;
    using Kingdee.BOS.Log;
    using Kingdee.BOS.Resource;
    using Kingdee.K3.BD.BarCode.App.Core.BarCodeItem;
    using Kingdee.K3.BD.BarCode.Core;
    using System;
    using System.Collections.Generic;

    public class BarCodeBuildTaskScheduleService : IScheduleService
    {
        public void Run(Context ctx, Schedule schedule)
        {
            ScanTashScheme scanTashScheme = new ScanTashScheme();
            List<BarCodeScanTaskSchemeModel> scanTaskSchemes = scanTashScheme.GetScanTaskSchemes(ctx);
            // A null or empty scheme list ends the run before any log entry is written.
            if ((scanTaskSchemes != null) && (scanTaskSchemes.Count != 0))
            {
                Logger.Info("BarCodeBuildTaskScheduleService", ResManager.LoadKDString("定时生成条码扫描方案服务开始执行", "0c9d874abdc04c00", SubSystemType.BASE, new object[0]));
                List<BarCodeScanTaskSchemeModel> dueSchemes = new List<BarCodeScanTaskSchemeModel>();
                foreach (BarCodeScanTaskSchemeModel model in scanTaskSchemes)
                {
                    // Both times are formatted to minute precision, so seconds are ignored:
                    // 10:30:59 matches 10:30:00, but 10:31:00 does not.
                    if (!model.NextExeTime.ToString("yyyyMMddHHmm").Equals(schedule.ExecuteTime.ToString("yyyyMMddHHmm")))
                    {
                        Logger.Info("BarCodeBuildTaskScheduleService", string.Format(ResManager.LoadKDString("下一次执行时间为：{0} ，当前服务时间为：{1}", "c33bd13d25f04d5d", SubSystemType.BASE, new object[0]), model.NextExeTime, schedule.ExecuteTime));
                    }
                    else
                    {
                        dueSchemes.Add(model);
                    }
                }
                if (dueSchemes.Count == 0)
                {
                    Logger.Info("BarCodeBuildTaskScheduleService", ResManager.LoadKDString("定时生成条码扫描方案服务方案执行时间不在计划内，执行结束", "7c07442af51340f8", SubSystemType.BASE, new object[0]));
                }
                else
                {
                    // Only the due subset is passed, together with the schedule, to the instance
                    // that loaded the schemes.
                    scanTashScheme.ExecuteScheme(ctx, schedule, dueSchemes);
                    Logger.Info("BarCodeBuildTaskScheduleService", ResManager.LoadKDString("定时生成条码扫描方案服务执行结束", "f47edb17415748a4", SubSystemType.BASE, new object[0]));
                }
            }
        }
    }
}
