/*
 * Serves rule-based barcode generation for a business object by passing the context, form
 * metadata, selected rule id and data entities to a BarCoder and returning its result unchanged.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Contracts;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.App.Core.BarCodeItem;
using Kingdee.BOS.Core;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 条码生成服务
    /// </summary>
    public class BarCodeCreateService : IBarCodeCreateService
    {
        /// <summary>
        /// 条码生成接口
        /// </summary>
        /// <param name="ctx">上下文环境</param>
        /// <param name="billInfo">业务对象数据</param>
        /// <param name="sRuleId">选择的规则</param>
        /// <param name="barCodeDataEntity">选择的规则具体内容</param>
        /// <returns></returns>
        public BarCodeCreateResult BarCodeCreateByRule(Context ctx, BusinessInfo billInfo, long sRuleId, ExtendedDataEntity[] barCodeDataEntity)
        {
            // A new BarCoder is built on every call, so no BarCoder instance is shared between
            // requests.
            BarCoder barCoder = new BarCoder();
            // Any exception from GetResultByCodeRule propagates to the caller because nothing here
            // catches it.
            return barCoder.GetResultByCodeRule(ctx, billInfo, sRuleId, barCodeDataEntity);
        }
    }
}
