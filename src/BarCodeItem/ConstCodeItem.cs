/*
 * Code item that always yields the text given to its constructor, whatever row is being filled.
 */
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    /// <summary>
    /// 固定值码项
    /// </summary>
    internal class ConstCodeItem : CommonCodeItem
    {
        /// <summary>
        /// 固定值码项内容
        /// </summary>
        string _constValue = string.Empty;

        public ConstCodeItem(string contValue)
            : base()
        {
            oriValue = contValue;
            _constValue = contValue;
        }

        /// <summary>
        /// 填充条码项中的值
        /// </summary>
        /// <param name="rowData"></param>
        /// <returns>是否成功取到值</returns>
        public override bool FillItemValue(ExtendedDataEntity rowData)
        {
            // Reassigning from _constValue restores the value even if oriValue was changed since
            // construction.
            oriValue = _constValue;
            return true;
        }
    }
}
