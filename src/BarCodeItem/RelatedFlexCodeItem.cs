/*
 * Builds a barcode segment from a flex field on a bill row, such as a stock location or an
 * auxiliary property. FillItemValue reads the Id of the flex object the row references and passes
 * it to GetFlexValues. That method chooses a detail form from the field key and reads the active
 * flex definitions from the database. It then loads the flex detail object and joins the values of
 * every defined flex that the object carries. FormatOriValue fills the whole length with AddChar
 * when the item is not usable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.K3.BD.BarCode.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    /// <summary>
    /// 辅助项码项
    /// </summary>
    internal class RelatedFlexCodeItem : BillFieldCodeItem
    {
        /// <summary>
        /// Kept apart from the base key; the protected constructor leaves it null, so FillItemValue
        /// returns false at once.
        /// </summary>
        private string _billFieldKey;

        private Context _ctx;

        protected RelatedFlexCodeItem() : base("") { }

        public RelatedFlexCodeItem(Context ctx, string billFieldKey) : base(billFieldKey)
        {
            this._billFieldKey = billFieldKey;
            this._ctx = ctx;
        }

        /// <summary>
        /// 填充条码项中的值
        /// </summary>
        /// <param name="rowData"></param>
        /// <returns>是否成功取到值</returns>
        public override bool FillItemValue(ExtendedDataEntity rowData)
        {
            bool rst = false;
            if (string.IsNullOrWhiteSpace(_billFieldKey))
                return rst;

            //取得字段内容
            Field field = BillInfo.GetField(_billFieldKey);
            if (field == null)
                return rst;
            else
            {
                long flexId = 0;
                DynamicObject fieldValue = (DynamicObject)BarCodeCommonService.GetFieldValueFromEntity(field, rowData.DataEntity);

                // A row with no flex reference gives Id 0, and GetFlexValues then returns an empty
                // string.
                flexId = fieldValue != null ? Convert.ToInt64(fieldValue["Id"]) : 0;

                //从辅助属性值中获取数据
                oriValue = GetFlexValues(_ctx, flexId);

                // GetFlexValues returns a joined string, so once the field exists the result is
                // true even when that string is empty.
                if (oriValue != null)
                    rst = true;
            }

            return rst;
        }

        /// <summary>
        /// 原始值转换成生成之后的值
        /// </summary>
        /// <returns></returns>
        protected override string FormatOriValue()
        {
            // Example: with haveItem false, Length 4 and AddChar '0', the result is "0000".
            // Without an AddChar it is empty.
            if (!haveItem)
            {
                string strValue = string.Empty;
                if (this.AddChar != '\0')
                {
                    strValue = new string(this.AddChar, this.Length);
                }

                return strValue;
            }

            return base.FormatOriValue();
        }

        /// <summary>
        /// Walks down from dValue: if its type is the field's entity, it reads the field's property
        /// as text. Otherwise it descends into the first row of the child collection named after
        /// that entity and repeats.
        /// </summary>
        protected void SetOriValue(DynamicObject dValue, Field field)
        {
            DynamicObjectCollection entity = null;

            if (dValue.DynamicObjectType.Name.Equals(field.Entity.EntryName))
            {
                this.oriValue = dValue[field.DynamicProperty.Name].ToString();
            }
            else
            {
                entity = dValue[field.Entity.EntryName] as DynamicObjectCollection;
                SetOriValue(entity[0], field);
            }

        }



        protected string GetFlexValues(Context ctx, long flexID)
        {
            Dictionary<string, string> Fields = null;
            Dictionary<long, DynamicObject> flexValues = new Dictionary<long, DynamicObject>();
            FormMetadata formMetadata = null;

            int type = 0;
            string FormID = "BD_FLEXVALUESDETAIL";
            // The key match ignores case. FSTOCKLOCID gives type 0 and BD_FLEXVALUESDETAIL,
            // FAUXPROPID gives type 1 and BD_FLEXSITEMDETAILV, and any other key keeps type 0 with
            // BD_FLEXVALUESDETAIL.
            switch (_billFieldKey.ToUpperInvariant())
            {
                case "FSTOCKLOCID"://仓位
                    type = 0;
                    FormID = "BD_FLEXVALUESDETAIL";
                    break;
                case "FAUXPROPID"://辅助属性
                    type = 1;
                    FormID = "BD_FLEXSITEMDETAILV";
                    break;
            }

            IViewService viewService = null;

            // Fields and formMetadata are locals that start null, so each call reads the
            // definitions and loads the form metadata again.
            if (Fields == null)
            {
                // The definitions are read with base.Context, while the metadata and view services
                // use the ctx argument.
                Fields = GetFlexValues(base.Context, type);
            }


            if (formMetadata == null)
            {
                IMetaDataService service = ServiceFactory.GetService<IMetaDataService>(ctx);
                formMetadata = (FormMetadata)service.Load(ctx, FormID, true);
                viewService = ServiceFactory.GetService<IViewService>(ctx);
            }

            List<string> flexValueLst = new List<string>();
            //如果客户没有输入辅助属性则忽略
            if (flexID > 0 && Fields.Count > 0)
            {
                DynamicObject flexValue = null;

                // flexValues is created for this call only, so the detail object is always loaded
                // through the view service here.
                flexValues.TryGetValue(flexID, out flexValue);

                if (flexValue == null)
                {
                    flexValue = viewService.LoadSingle(ctx, flexID, formMetadata.BusinessInfo.GetDynamicObjectType());
                    flexValues[flexID] = flexValue;
                   
                }

                foreach (string key in Fields.Keys)
                {
                    //辅助字段的命名规则：辅助属性编码 + "_"
                    string flexKey = key.Substring(1, key.Length - 1);

                    if (flexValue.DynamicObjectType.Properties.ContainsKey(flexKey))
                    {
                        if (flexValue[flexKey] != null)
                        {
                            if (flexValue[flexKey] is DynamicObject)
                            {
                                // A referenced object gives its Number, else FNumber, else
                                // FDataValue; failing all three, DataValue is read.
                                if (((DynamicObject)flexValue[flexKey]).DynamicObjectType.Properties.ContainsKey("Number"))
                                {
                                    flexValueLst.Add(((DynamicObject)flexValue[flexKey])["Number"].ToString());
                                }
                                else if (((DynamicObject)flexValue[flexKey]).DynamicObjectType.Properties.ContainsKey("FNumber"))
                                {
                                    flexValueLst.Add(((DynamicObject)flexValue[flexKey])["FNumber"].ToString());
                                }
                                else if (((DynamicObject)flexValue[flexKey]).DynamicObjectType.Properties.ContainsKey("FDataValue"))
                                {
                                    flexValueLst.Add(((DynamicObject)flexValue[flexKey])["FDataValue"].ToString());
                                }
                                else
                                {
                                    flexValueLst.Add(((DynamicObject)flexValue[flexKey])["DataValue"].ToString());
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(flexValue[flexKey].ToString()))
                            {
                                flexValueLst.Add(flexValue[flexKey].ToString());
                            }

                        }
                    }
                }
            }
            else
            {
                flexValueLst.Add("");
            }

            // Values are joined with no separator, in the order Fields lists its keys.
            return string.Join("", flexValueLst.ToArray());
        }


        public Dictionary<string, string> GetFlexValues(Context ctx, int type = 0)
        {
            Dictionary<string, string> Fields = new Dictionary<string, string>();

            // Type 0 reads T_BAS_FLEXVALUES and any other type reads T_BD_FLEXAUXPROPERTY. Both
            // keep only rows with status 'C' and a non-blank flex number, ordered by FID.
            string sql = type == 0 ? @"  SELECT FFLEXNUMBER AS FKey,FNumber AS FlexValue
                                FROM T_BAS_FLEXVALUES LF 
                                WHERE FDOCUMENTSTATUS = 'C' AND FFLEXNUMBER <> ' ' ORDER BY LF.FID " :

                   @"  SELECT FFLEXNUMBER AS FKey,FNumber AS FlexValue
                                FROM T_BD_FLEXAUXPROPERTY LF
                                WHERE FDOCUMENTSTATUS = 'C' AND FFLEXNUMBER <> ' ' ORDER BY LF.FID ";

            using (IDataReader read = DBUtils.ExecuteReader(ctx, sql))
            {
                while (read.Read())
                {
                    // Dictionary.Add throws if two rows share the same FFLEXNUMBER.
                    Fields.Add(
                    read["FKey"].ToString(),
                    read["FlexValue"].ToString());
                }
                read.Close();
            }
            return Fields;
        }
    }
}
