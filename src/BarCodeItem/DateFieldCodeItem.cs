/*
 * Formats a bill date field for a barcode segment. The stored value is parsed as a date and
 * written with FormatString, or as a short date if no format is given. The result is then cut or
 * padded to Length using CutStyle, AddChar and AddStyle.
 */
using System;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    /// <summary>
    /// 日期字段码项
    /// </summary>
    internal class DateFieldCodeItem : BillFieldCodeItem
    {
        public DateFieldCodeItem(string billFieldKey) : base(billFieldKey) { }

        /// <summary>
        /// 原始值转换成生成之后的值
        /// </summary>
        /// <returns></returns>
        protected override string FormatOriValue()
        {
            DateTime dt = DateTime.MinValue;
            string valueByDate = string.Empty;
            if (oriValue != null && !string.IsNullOrEmpty(oriValue.ToString()))
            {
                // If parsing fails, dt stays MinValue, so valueByDate stays empty and only padding
                // (if any) is produced.
                DateTime.TryParse(oriValue.ToString(), out dt);
            }
            if (dt != DateTime.MinValue)
            {
                if (string.IsNullOrWhiteSpace(FormatString))
                {
                    valueByDate = dt.ToShortDateString();
                }
                else
                {
                    valueByDate = dt.ToString(FormatString);
                }
            }
            StringBuilder strValue = new StringBuilder();
            // A Length of 0 means no length rule, so the text is used as it is.
            if (Length == 0)
            {
                strValue.Append(valueByDate);
            }
            else if (Length <= valueByDate.Length)
            {
                // Example: a 10-character date with Length 6 keeps the first 6 characters when
                // CutStyle is "1", and the last 6 otherwise.
                if (CutStyle.Equals("1"))
                {
                    //从头部截取
                    strValue.Append(valueByDate.Substring(0, Length));
                }
                else
                {
                    //从尾部截取
                    strValue.Append(valueByDate.Substring(valueByDate.Length - Length, Length));
                }
            }
            else
            {
                // Example: an 8-character date with Length 10, AddChar '0' and AddStyle "0" gets
                // two '0' in front. With no AddChar, or any other AddStyle, the shorter text is
                // returned unpadded.
                if (AddChar != '\0' && AddStyle.Equals("0"))
                {
                    //在头部插入
                    strValue.Append(new string(AddChar, Length - valueByDate.Length));
                }
                strValue.Append(valueByDate);
                if (AddChar != '\0' && AddStyle.Equals("1"))
                {
                    //尾部插入
                    strValue.Append(new string(AddChar, Length - valueByDate.Length));
                }
            }
            return strValue.ToString();
        }
    }
}
