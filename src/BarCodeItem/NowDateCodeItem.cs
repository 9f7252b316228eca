/*
 * Code item whose value is the current local time, taken again on every fill so each row gets the
 * time of filling.
 */
using System;
using Kingdee.BOS.Core;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    /// <summary>
    /// 填充当前日期码项
    /// </summary>
    internal class NowDateCodeItem : CommonCodeItem
    {
        public NowDateCodeItem()
            : base()
        {
            oriValue = DateTime.Now;
        }
        /// <summary>
        /// 填充条码项中的值
        /// </summary>
        /// <param name="rowData"></param>
        /// <returns>是否成功取到值</returns>
        public override bool FillItemValue(ExtendedDataEntity rowData)
        {
            oriValue = DateTime.Now;
            return true;
        }
    }
}
