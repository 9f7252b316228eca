/*
 * Static shortcuts that resolve IBarCodeCommonService from ServiceFactory for the given Context
 * and forward each call unchanged. Callers therefore need no service reference of their own. The
 * helpers add no checks or caching of their own.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.BarCode.Contracts;
using Kingdee.K3.BD.BarCode.Core;

namespace Kingdee.K3.BD.BarCode.ServiceHelper
{
    /// <summary>
    /// 条码命令服务的调用入口
    /// </summary>
    public static class BarCodeCommonServiceHelper
    {
        public static void RepairBarCodeSeq(Context ctx)
        {
            ServiceFactory.GetService<IBarCodeCommonService>(ctx).RepairBarCodeSeq(ctx);
        }

        /// <summary>
        /// formId is passed on as the interface's bill parameter.
        /// </summary>
        public static DynamicObject[] LoadBillData(Context ctx, string formId, int id)
        {
            return ServiceFactory.GetService<IBarCodeCommonService>(ctx).LoadBillData(ctx, formId, id);
        }

        public static BarCodeSysParamsModel GetBarCodeBillSystemParameters(Context ctx, long orgId, string billNo)
        {
            return ServiceFactory.GetService<IBarCodeCommonService>(ctx).GetBarCodeBillSystemParameters(ctx, orgId, billNo);
        }
    }
}
