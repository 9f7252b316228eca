/*
 * Builds a barcode segment from a base-data field on a bill row. The constructor finds the form
 * that the bill field looks up and loads that form's metadata. From that form it keeps the field
 * with the same key in srcValueField. FillItemValue then reads the referenced base-data object
 * from the row's entity and takes srcValueField's value out of it into oriValue. If any link is
 * missing, no value is produced.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    /// <summary>
    /// 基础资料条码项
    /// </summary>
    internal class BaseDataItemCodeItem : BillFieldCodeItem
    {
        /// <summary>
        /// 源单据类型的FormID（取源扩展属性的动态对象类型）
        /// </summary>
        protected string _sourceTypeId;
        /// <summary>
        /// 源单据的字段（用于从原始基础资料动态对象中取值）
        /// </summary>
        protected Field srcValueField = null;

        public BaseDataItemCodeItem(Context ctx, string billFieldKey, BusinessInfo billInfo)
            : base(billFieldKey)
        {
            //设置源单据类型
            Field field = billInfo.GetField(billFieldKey);
            // If the key is not on the bill, _sourceTypeId and srcValueField stay null, so every
            // later FillItemValue call returns false.
            if (field == null)
                return;
            BaseDataField baseDataField = field.ControlField as BaseDataField;
            if (baseDataField != null)
            {
                _sourceTypeId = baseDataField.LookUpObject.FormId;
            }
            //设置源单据字段
            if (!string.IsNullOrEmpty(_sourceTypeId))
            {
                // Context is only set here when a lookup form was found.
                Context = ctx;
                IMetaDataService iMetaDataService = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>();
                FormMetadata form = iMetaDataService.Load(Context, _sourceTypeId, true) as FormMetadata;
                if (form != null)
                {
                    // The same key is looked up on the base-data form, not the bill; if that form
                    // has no such field, srcValueField stays null and FillItemValue always returns
                    // false.
                    srcValueField = form.BusinessInfo.GetField(billFieldKey);
                }
            }
        }

        /// <summary>
        /// 填充条码项中的值
        /// </summary>
        /// <param name="rowData"></param>
        /// <returns>是否成功取到值</returns>
        public override bool FillItemValue(ExtendedDataEntity rowData)
        {
            bool rst = false;
            //取得字段内容
            Field field = BillInfo.GetField(BillFieldKey);
            if (field == null)
            {
                oriValue = null;
                return rst;
            }
            BaseDataField baseDataField = field.ControlField as BaseDataField;
            if (baseDataField == null)
            {
                // Clearing haveItem and BillFieldKey marks this item unusable rather than just
                // empty.
                haveItem = false;//只要一个条码项有问题，整个条码生成中止，条码置空
                oriValue = null;
                BillFieldKey = "";
                return rst;
            }
            //直接从原始基础资料动态对象中取值，再从基础资料动态对象中取生成条码用的字段对应值
            DynamicObject baseData = BarCodeCommonService.GetFieldValueFromEntity(baseDataField, rowData.DataEntity) as DynamicObject;
            if (baseData != null && srcValueField != null)
            {
                oriValue = BarCodeCommonService.GetItemValueFromBaseData(srcValueField, baseData);
                // A whitespace-only value still counts as failure, although it is kept in
                // oriValue.
                if (oriValue != null && !string.IsNullOrWhiteSpace(oriValue.ToString()))
                {
                    rst = true;
                }
            }
            else
            {
                oriValue = null;
            }
            return rst;
        }
    }
}
