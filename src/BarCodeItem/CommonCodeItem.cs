/*
 * Builds the text of one barcode segment from a bill row: FillItemValue stores a raw value in
 * oriValue, and FormatValue then turns it into FormatedValue by applying FormatString, Length,
 * CutStyle, AddStyle and AddChar. The base class keeps the whole row as the raw value.
 * BillFieldCodeItem reads one field of the bill, BaseDataCodeItem reads the FNumber field of the
 * record a base data field links to, and AssistantCodeItem does the same for assistant data,
 * joining multi-select values with semicolons. Callers must set BillInfo before filling, fill
 * before formatting, and read CodeByValue only after FormatValue has run.
 */
using System;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.ServiceHelper;
using System.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System.Reflection;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    #region 附属码对象-基类
    /// <summary>
    /// 附属码对象
    /// </summary>
    public class CommonCodeItem
    {
        /// <summary>
        /// Cleared by the subclasses when BillFieldKey is not found in BillInfo;
        /// BillFieldCodeItem.FormatOriValue then returns padding only instead of formatting
        /// oriValue.
        /// </summary>
        protected bool haveItem = true;
        /// <summary>
        /// 原始值
        /// </summary>
        protected object oriValue;
        /// <summary>
        /// 条码规则id
        /// </summary>
        /// <value>The code rule id.</value>
        public long CodeRuleId
        {
            get;
            set;
        }
        /// <summary>
        /// 当前对象在条码中的顺序
        /// </summary>
        /// <value>The seq.</value>
        public int Seq
        {
            get;
            set;
        }
        /// <summary>
        /// 绑定需要在该类切换上下文使用的业务信息
        /// </summary>
        public BusinessInfo BillInfo
        {
            get;
            set;
        }
        public virtual Context Context
        {
            get;
            set;
        }

        /// <summary>
        /// 取值格式类型
        /// </summary>
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        /// 取值长度
        /// </summary>
        public int Length
        {
            get;
            set;
        }

        /// <summary>
        /// 原始长度
        /// </summary>
        public int OldLength
        {
            get;
            set;
        }

        /// <summary>
        /// 分隔符
        /// </summary>
        public char Seperator
        {
            get;
            set;
        }

        /// <summary>
        /// 字段添加字符
        /// </summary>
        public char AddChar
        {
            get;
            set;
        }

        /// <summary>
        /// 字段对齐方式
        /// </summary>
        public string AlignType
        {
            get;
            set;
        }

        /// <summary>
        /// 字段截取方式
        /// </summary>
        public string CutStyle
        {
            get;
            set;
        }

        /// <summary>
        /// 字段添加方式
        /// </summary>
        public string AddStyle
        {
            get;
            set;
        }
        /// <summary>
        /// 如果取值类型是字段取值，此属性是对应的字段键
        /// </summary>
        public string CodeItem
        {
            get;
            set;
        }
        /// <summary>
        /// 取值类型
        /// </summary>
        public string CodeByType
        {
            get;
            set;
        }

        /// <summary>
        /// 取值类型是固定值的时对应的固定值
        /// </summary>
        public string CodeByValue
        {
            get
            {
                // Only a CodeByType of "1" exposes the formatted text; any other type yields "".
                // Before FormatValue runs, FormatedValue is still null.
                if (CodeByType.Equals("1"))
                {
                    return FormatedValue;
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// 原始值格式化后的值
        /// </summary>
        public string FormatedValue
        {
            get;
            protected set;
        }

        /// <summary>
        /// 附属码对象的长度格式，例如0.001，表示数值保留小数点后3位
        /// </summary>
        public string FormatString
        {
            get;
            set;
        }

        /// <summary>
        ///  是否必须录入
        /// </summary>
        public bool MustInput
        {
            get;
            set;
        }

        /// <summary>
        /// 填充附属码-行数据值
        /// </summary>
        public virtual bool FillItemValue(ExtendedDataEntity rowData)
        {
            // The base version keeps the whole row entity and always reports success, so
            // formatting works on the entity's ToString text.
            oriValue = rowData;
            return true;
        }
        /// <summary>
        /// 格式化附属码对应的字段值
        /// </summary>
        public void FormatValue()
        {
            // Must follow FillItemValue, because it reads oriValue; the stored result is what
            // CodeByValue returns.
            FormatedValue = FormatOriValue();
        }
        /// <summary>
        /// 格式化对应值
        /// </summary>
        /// <returns></returns>
        protected virtual string FormatOriValue()
        {
            StringBuilder stb = new StringBuilder();
            // A null raw value becomes "", so the length and padding steps still run and an empty
            // segment turns into all padding.
            string fValue = oriValue == null ? "" : oriValue.ToString();
            string format = "f";
            // The case options match in any letter case. The numeric options build a .NET
            // fixed-point specifier "f0" to "f4"; for example "0.01" with "3.14159" gives "f2" and
            // "3.14". Number text is parsed and printed with the current culture.
            switch (FormatString.ToUpper())
            {
                case "ALLUPPERCASE":
                    fValue = fValue.ToUpper();
                    break;
                case "ALLLOWERCASE":
                    fValue = fValue.ToLower();
                    break;
                case "1":
                    if (!string.IsNullOrEmpty(fValue))
                    {
                        format += "0";
                        // "1" means no decimals, so "12.7" becomes "13". An empty value skips
                        // parsing and stays empty.
                        fValue = Convert.ToDouble(fValue).ToString(format);
                    }
                    break;
                case "0.1":
                    if (!string.IsNullOrEmpty(fValue))
                    {
                        format += "1";
                        fValue = Convert.ToDouble(fValue).ToString(format);
                    }
                    break;
                case "0.01":
                    if (!string.IsNullOrEmpty(fValue))
                    {
                        format += "2";
                        fValue = Convert.ToDouble(fValue).ToString(format);
                    }
                    break;
                case "0.001":
                    if (!string.IsNullOrEmpty(fValue))
                    {
                        format += "3";
                        fValue = Convert.ToDouble(fValue).ToString(format);
                    }
                    break;
                case "0.0001":
                    if (!string.IsNullOrEmpty(fValue))
                    {
                        format += "4";
                        fValue = Convert.ToDouble(fValue).ToString(format);
                    }
                    break;
                // Any other FormatString leaves the text unchanged.
                default:
                    break;
            }

            // A Length of 0 means the segment has no fixed width and the text is used as is.
            if (Length == 0)
            {
                stb.Append(fValue);
            }
            else
            {
                // When the text is exactly Length long, both branches below return it unchanged.
                if (Length <= fValue.Length)
                {
                    // With Length 4 and "ABCDEF", CutStyle "1" keeps "ABCD"; any other CutStyle
                    // keeps the right side, "CDEF".
                    if (CutStyle.Equals("1")) //生成的码长大于定义的长度时，直接截取 
                    {
                        stb.Append(fValue.Substring(0, Length));
                    }
                    else  //生成的码长大于定义的长度时， 保留右侧内容 
                    {
                        stb.Append(fValue.Substring(fValue.Length - Length, Length));
                    }
                }
                else //小于时，则添加，
                {
                    // A short value gets Length minus its length fill characters, before it for
                    // AddStyle "0" and after it for "1". For example, Length 5, "42", AddChar '0'
                    // and AddStyle "0" give "00042". Any other AddStyle leaves the value short,
                    // and an AddChar of '\0' pads with spaces.
                    if (AddStyle.Equals("0")) //码在前面添加
                    {
                        if (AddChar != '\0')
                            stb.Append(new string(AddChar, Length - fValue.Length));
                        else
                            stb.Append(new string(' ', Length - fValue.Length));
                    }
                    stb.Append(fValue);
                    if (AddStyle.Equals("1"))  //码在后面添加
                    {
                        if (AddChar != '\0')
                            stb.Append(new string(AddChar, Length - fValue.Length));
                        else
                            stb.Append(new string(' ', Length - fValue.Length));
                    }
                }
            }
            return stb.ToString();
        }
    }
    /// <summary>
    /// 字段对象
    /// 代表来自本单据的字段
    /// </summary>
    class BillFieldCodeItem : CommonCodeItem
    {
        /// <summary>
        /// Key of the field in BillInfo whose value on the row becomes this segment's raw value.
        /// </summary>
        string _billFieldKey;
        public string BillFieldKey
        {
            get
            {
                return _billFieldKey;
            }
            set
            {
                _billFieldKey = value;
            }
        }
        /// <param name="billFieldKey"></param>
        public BillFieldCodeItem(string billFieldKey)
        {
            _billFieldKey = billFieldKey;
        }
        /// <summary>
        /// 取得值
        /// </summary>
        /// <param name="rowData"></param>
        /// <returns></returns>
        public override bool FillItemValue(ExtendedDataEntity rowData)
        {
            // Returns true only when the key is not blank, BillInfo has the field and its value on
            // the row is not null.
            bool flag = false;
            if (!string.IsNullOrWhiteSpace(_billFieldKey))
            {
                Field fieldOne = BillInfo.GetField(_billFieldKey);
                if (fieldOne != null)
                {
                    oriValue = BarCodeCommonService.GetFieldValueFromEntity(fieldOne, rowData.DataEntity);
                    if (oriValue != null)
                    {
                        // For quantity, integer, amount and price fields whose ZeroShow is 0, a
                        // zero becomes "" so the segment is built from padding alone. Check boxes
                        // become "1" or "0".
                        if (fieldOne is QtyField)
                        {
                            QtyField sourceField = fieldOne as QtyField;
                            if ((Convert.ToDecimal(oriValue) == 0) && (sourceField.ZeroShow == 0))
                            {
                                oriValue = "";
                            }
                        }
                        else if (fieldOne is IntegerField)
                        {
                            IntegerField sourceField = fieldOne as IntegerField;
                            if ((Convert.ToDecimal(oriValue) == 0) && (sourceField.ZeroShow == 0))
                            {
                                oriValue = "";
                            }
                        }
                        else if (fieldOne is AmountField)
                        {
                            AmountField sourceField = fieldOne as AmountField;
                            if ((Convert.ToDecimal(oriValue) == 0) && (sourceField.ZeroShow == 0))
                            {
                                oriValue = "";
                            }
                        }
                        else if (fieldOne is PriceField)
                        {
                            PriceField sourceField = fieldOne as PriceField;
                            if ((Convert.ToDecimal(oriValue) == 0) && (sourceField.ZeroShow == 0))
                            {
                                oriValue = "";
                            }
                        }
                        else if (fieldOne is CheckBoxField)
                        {
                            if (Convert.ToBoolean(oriValue))
                            {
                                oriValue = "1";
                            }
                            else
                            {
                                oriValue = "0";
                            }
                        }
                        // Still reports a value when a zero was blanked to "" above.
                        flag = true;
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// 格式化对应值
        /// </summary>
        /// <returns></returns>
        protected override string FormatOriValue()
        {
            string stroriValue = "";
            // When the field was not found, the segment is Length copies of AddChar; for example,
            // Length 3 with '*' gives "***". With no AddChar it is "".
            if (!haveItem)
            {
                if (AddChar != '\0')
                {
                    stroriValue = new string(AddChar, Length);
                }
                return stroriValue;
            }
            return base.FormatOriValue();
        }

        /// <summary>
        /// Walks down from dValue until it reaches an object whose type name equals the field's
        /// entity name, then stores that property's text. At each level it descends into the first
        /// row of the child collection named after that entity.
        /// </summary>
        protected void SetOriValue(DynamicObject dValue, Field field)
        {
            DynamicObjectCollection dyColl = null;
            if (dValue.DynamicObjectType.Name.Equals(field.Entity.EntryName))
            {
                oriValue = dValue[field.DynamicProperty.Name].ToString();

            }
            else
            {
                dyColl = dValue[field.Entity.EntryName] as DynamicObjectCollection;
                SetOriValue(dyColl[0], field);
            }
        }

    }

    #region 基础资料类型码类
    /// <summary>
    /// 基础资料类型字段的编码
    /// </summary>
    class BaseDataCodeItem : BillFieldCodeItem
    {
        /// <summary>
        /// 基础资料的数据键
        /// </summary>
        protected string _sourceTypeId;
        /// <summary>
        /// FNumber field of the linked form's metadata. It stays null when no lookup form or
        /// metadata is found, and FillItemValue then reports no value.
        /// </summary>
        protected Field srcValueField = null;
        /// <summary>
        /// Lets AssistantCodeItem pass an empty key and set up its own lookup.
        /// </summary>
        protected BaseDataCodeItem() : base("")
        {
        }
        /// <param name="ctx"></param>
        /// <param name="billFieldKey"></param>
        /// <param name="billInfo"></param>
        public BaseDataCodeItem(Context ctx, string billFieldKey, BusinessInfo billInfo)
            : base(billFieldKey)
        {
            // Only a base data field sets _sourceTypeId. For any other field no metadata is loaded
            // and Context is left unset here.
            BaseDataField bField = billInfo.GetField(billFieldKey) as BaseDataField;
            if (bField != null)
            {
                _sourceTypeId = bField.LookUpObject.FormId;
            }
            if (!string.IsNullOrEmpty(_sourceTypeId))
            {
                Context = ctx;
                IMetaDataService service = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>();
                // Loads the metadata of the form that the base data field links to, so its FNumber
                // field can read the linked record.
                FormMetadata sourceBillMetadata = service.Load(Context, _sourceTypeId, true) as FormMetadata;
                if (sourceBillMetadata != null)
                {
                    srcValueField = sourceBillMetadata.BusinessInfo.GetField("FNumber");
                }
            }
        }
        /// <summary>
        ///  获取值
        /// </summary>
        /// <param name="rowData"></param>
        /// <returns></returns>
        public override bool FillItemValue(ExtendedDataEntity rowData)
        {
            bool hasOri = false;
            BaseDataField baseDataField = BillInfo.GetField(BillFieldKey) as BaseDataField;
            // A missing field marks the item as absent and clears the key, so FormatOriValue
            // returns padding and this call returns false.
            if (baseDataField == null)
            {
                haveItem = false;
                oriValue = null;
                BillFieldKey = "";
            }
            else
            {
                // A lot field that allows typed input holds plain text, not a linked object, so it
                // is taken as is. A blank text counts as no value.
                if (baseDataField is LotField && (baseDataField as LotField).InputModel != LotField.Enum_InputModel.SelectOnly)
                {
                    oriValue = BarCodeCommonService.GetFieldValueFromEntity(baseDataField, rowData.DataEntity);
                    hasOri = oriValue != null && !string.IsNullOrWhiteSpace(oriValue.ToString());
                }
                else
                {
                    // The value is taken as a linked record; anything else becomes null. The
                    // FNumber value read from it counts only if it is not blank, yet a blank text
                    // still stays in oriValue.
                    oriValue = BarCodeCommonService.GetFieldValueFromEntity(baseDataField, rowData.DataEntity) as DynamicObject;
                    if (oriValue != null && srcValueField != null)
                    {
                        oriValue = srcValueField.DynamicProperty.GetValue((DynamicObject)oriValue);
                        if (oriValue != null && !string.IsNullOrWhiteSpace(oriValue.ToString()))
                        {
                            hasOri = true;
                        }
                    }
                    else
                    {
                        oriValue = null;
                    }
                }
            }
            return hasOri;
        }
    }
    /// <summary>
    /// 辅助资料类型码类
    /// </summary>
    class AssistantCodeItem : BaseDataCodeItem
    {
        /// <param name="ctx"></param>
        /// <param name="billFieldKey"></param>
        /// <param name="billInfo"></param>
        public AssistantCodeItem(Context ctx, string billFieldKey, BusinessInfo billInfo)
        {
            // Built through the protected parameterless constructor, so the key is set through the
            // property. The field's own lookup form only decides whether to load metadata; FNumber
            // is always taken from the BOS_ASSISTANTDATA_SELECT form.
            BillFieldKey = billFieldKey;
            AssistantField bField = billInfo.GetField(billFieldKey) as AssistantField;
            if (bField != null)
            {
                _sourceTypeId = bField.LookUpObject.FormId;
            }
            if (!string.IsNullOrEmpty(_sourceTypeId))
            {
                Context = ctx;
                IMetaDataService service = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>();
                FormMetadata sourceBillMetadata = service.Load(Context, "BOS_ASSISTANTDATA_SELECT", true) as FormMetadata;
                srcValueField = sourceBillMetadata.BusinessInfo.GetField("FNumber");
            }
        }
        /// <summary>
        ///  获取值
        /// </summary>
        /// <param name="rowData"></param>
        /// <returns></returns>
        public override bool FillItemValue(ExtendedDataEntity rowData)
        {
            bool hasOri = false;
            Field keyField = BillInfo.GetField(BillFieldKey);
            if (keyField == null)
            {
                haveItem = false;
                oriValue = null;
                BillFieldKey = "";
            }
            else
            {
                // For a multi-select assistant field, each row's FMulAssistant record gives its
                // FNumber value. For example, A01 and B02 build ";A01;B02", which becomes
                // "A01;B02". Null rows and rows without a linked record are skipped.
                if (keyField is MulAssistantField)
                {
                    oriValue = BarCodeCommonService.GetFieldValueFromEntity(keyField, rowData.DataEntity) as DynamicObjectCollection;
                    if (oriValue != null && srcValueField != null)
                    {
                        StringBuilder tempStr = new StringBuilder();
                        foreach (DynamicObject item in (DynamicObjectCollection)oriValue)
                        {
                            if (item != null)
                            {
                                DynamicObject assistData = item["FMulAssistant"] as DynamicObject;
                                if (assistData != null)
                                {
                                    tempStr.AppendFormat(";{0}", srcValueField.DynamicProperty.GetValue(assistData));
                                }
                            }
                        }
                        // Starting at index 1 drops the leading separator. If no entry was added,
                        // there is no value.
                        if (tempStr.Length > 0)
                        {
                            oriValue = tempStr.ToString(1, tempStr.Length - 1);
                            hasOri = true;
                        }
                        else
                        {
                            oriValue = null;
                        }
                    }
                    else
                    {
                        oriValue = null;
                    }
                }
                else
                {
                    // Single assistant fields go through the BaseDataCodeItem path, which reads
                    // FNumber with the field loaded from the assistant data form.
                    return base.FillItemValue(rowData);
                }
            }
            return hasOri;
        }
    }

    #endregion

    #endregion








}
