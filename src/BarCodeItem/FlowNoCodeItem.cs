/*
 * Serial-number code item. Row filling does nothing, and formatting returns PlaceHolder, so the
 * serial number's position in the built code is marked by that text. GetFormatedNumbers then
 * reserves a block of count numbers for one rule, by-value and Type. Inside one transaction it
 * creates or advances the counter row in T_BD_BARCODEFLOWNUM and reads back the new maximum. If
 * that maximum is wider than Length, it also widens the rule's length. Each reserved number is
 * then padded through FormatNumber.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    /// <summary>
    /// 流水号码项
    /// </summary>
    internal class FlowNoCodeItem : CommonCodeItem
    {
        /// <summary>
        /// 初始值
        /// </summary>
        public int Seed { get; set; }

        /// <summary>
        /// 增量
        /// </summary>
        public int Increment { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string Type { get; set; }

        // 占位符
        public static string PlaceHolder
        {
            get{ return  "X#$L({0}G@-+B" ;}
        }

        /// <summary>
        /// 填充条码项中的值
        /// </summary>
        /// <param name="rowData"></param>
        /// <returns>是否成功取到值</returns>
        public override bool FillItemValue(ExtendedDataEntity rowData)
        {
            return true ;
        }

        /// <summary>
        /// 原始值转换成生成之后的值
        /// </summary>
        /// <returns></returns>
        protected override string FormatOriValue()
        {
            // The literal placeholder is returned instead of a number; actual serials come only
            // from GetFormatedNumbers.
            return PlaceHolder;
        }

        /// <summary>
        /// 获取格式化后的流水号
        /// </summary>
        /// <param name="codeByValue"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public virtual string[] GetFormatedNumbers(string codeByValue, int count)
        {
            StringBuilder strSqlBuilder = new StringBuilder();
            if (string.IsNullOrWhiteSpace(codeByValue))
            {
                // Empty or whitespace-only by-values all map to the single-space key, so they
                // share one counter row.
                codeByValue = " ";
            }
            List<SqlParam> paramList = new List<SqlParam>
            {
                new SqlParam("@FBYVALUE", KDDbType.String, codeByValue),
                new SqlParam("@FTYPE", KDDbType.String, Type ?? string.Empty)
            };
            //如果流水号资料不存在，则创建一下
            strSqlBuilder.Append(" IF NOT EXISTS(SELECT 1 FROM T_BD_BARCODEFLOWNUM ");
            // In the composite format, {0} is the rule id, {1} the starting maximum for a new row
            // and {2} the amount to add to an existing row.
            strSqlBuilder.Append(" WHERE FBARCODERULEID = {0} AND FBYVALUE = @FBYVALUE AND FTYPE = @FTYPE ) ");
            strSqlBuilder.AppendLine("  INSERT INTO T_BD_BARCODEFLOWNUM (FID,FBARCODERULEID,FBYVALUE,FNUMMAX,FTYPE)");
            // A new row's FID is one more than the highest FID in the whole table.
            strSqlBuilder.AppendLine("  SELECT ISNULL(MAX(FID), 0) + 1 , {0}, @FBYVALUE, {1}, @FTYPE FROM T_BD_BARCODEFLOWNUM ");
            strSqlBuilder.AppendLine(" ELSE ");
            strSqlBuilder.AppendLine("    UPDATE T_BD_BARCODEFLOWNUM SET FNUMMAX = FNUMMAX + {2} ");
            strSqlBuilder.Append(" WHERE FBARCODERULEID = {0} AND FBYVALUE = @FBYVALUE AND FTYPE = @FTYPE  ");
            //打印的时候不会再次维护位数
            int currentNumber = 0;
            using (KDTransactionScope scope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                // Example: Seed 1, Increment 1, count 5 gives initSeed 5. A new row therefore
                // starts at the last number of the block 1..5, and an existing row advances by 5.
                Int64 initSeed = (count == 1) ? Seed : Seed + (count - 1) * Increment;//初始开始值
                Int64 increment = count * Increment;
                DBUtils.Execute(
                    Context,
                    string.Format(strSqlBuilder.ToString(), this.CodeRuleId, initSeed, increment),
                    paramList);
                strSqlBuilder.Clear();
                strSqlBuilder.Append("SELECT FNUMMAX FROM T_BD_BARCODEFLOWNUM WHERE ");
                strSqlBuilder.AppendFormat("  FBARCODERULEID = {0} AND FBYVALUE = @FBYVALUE AND FTYPE = @FTYPE  ", this.CodeRuleId);
                // The maximum is read back inside the same transaction that advanced it.
                currentNumber = DBUtils.ExecuteScalar<int>(Context, strSqlBuilder.ToString(), 0, paramList.ToArray());
                //如果流水号超过了长度，则更新一下规则上的长度
                if (Length < currentNumber.ToString().Length)
                {
                    this.OldLength = Length;
                    this.Length = currentNumber.ToString().Length;
                    strSqlBuilder.Clear();
                    strSqlBuilder.AppendFormat("UPDATE T_BD_BARCODERULEENTRY SET FLENGTH = {0}", Length);
                    strSqlBuilder.AppendFormat(" WHERE FID = {0} AND FSEQ = {1}", CodeRuleId, Seq);
                    DBUtils.Execute(Context, strSqlBuilder.ToString());
                }
                scope.Complete();
            }
            string[] flowNumbers = new string[count];
            // After the decrement, count is the last index, and that slot gets currentNumber
            // itself. Example: maximum 105, Increment 1, count 5 gives 101, 102, 103, 104, 105.
            count--;
            for (int i = 0; i <= count; i++)
            {
                //值一定要从规则中获取，最大值从数据库流水号档中获取
                flowNumbers[i] = FormatNumber(currentNumber - (count - i) * Increment);
            }
            return flowNumbers;
        }

        /// <summary>
        /// 根据当前值来格式化流水号
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        protected string FormatNumber(int number)
        {
            //返回的数值
            string strResult = "";
            //字符串形式的编号
            string strTmp = "";
            //根据规则先生成正确编码
            strTmp = number.ToString();
            // When AddChar is set, AddStyle "0" pads in front and "1" pads behind. Example: Length
            // 5, number 42, AddChar '0', AddStyle "0" gives "00042".
            if (this.Length == strTmp.Length)
            {
                strResult = strTmp;
            }
            else
            {
                if (AddChar != '\0')
                {
                    if (AddStyle.Equals("0"))
                        strResult = new string(AddChar, Length - strTmp.Length);//计算前面填充字符个数
                    strResult += strTmp;
                    if (AddStyle.Equals("1"))
                        strResult += new string(AddChar, Length - strTmp.Length);//计算后面填充字符个数
                }
                else
                {
                    // Without an AddChar, the number is returned at its natural width.
                    strResult = strTmp;
                }
            }
            return strResult;
        }
    }
}
