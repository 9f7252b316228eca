// Stand-in for the host platform (BOS): bill conversion (push) between two forms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.List
{
    public class ListSelectedRow
    {
        public ListSelectedRow(string primaryKeyValue, string entryPrimaryKeyValue, int rowKey, string formId)
        {
            PrimaryKeyValue = primaryKeyValue;
            EntryPrimaryKeyValue = entryPrimaryKeyValue;
            FormId = formId;
        }

        public string PrimaryKeyValue { get; private set; }

        public string EntryPrimaryKeyValue { get; private set; }

        public string FormId { get; private set; }

        public string EntryEntityKey { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    public class ConvertRuleElement
    {
        public bool IsDefault { get; set; }

        internal string SourceFormId { get; set; }

        internal string TargetFormId { get; set; }

        /// <summary>Source field key → target field key.</summary>
        internal List<KeyValuePair<string, string>> Maps { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs
{
    public class PushArgs
    {
        public PushArgs(ConvertRuleElement rule, ListSelectedRow[] selectedRows)
        {
            Rule = rule;
            SelectedRows = selectedRows;
        }

        public ConvertRuleElement Rule { get; private set; }

        public ListSelectedRow[] SelectedRows { get; private set; }

        public string TargetBillTypeId { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.Operation
{
    public class ConvertOperationResult
    {
        public bool IsSuccess { get; set; }

        public List<ExtendedDataEntity> TargetDataEntities { get; } = new List<ExtendedDataEntity>();

        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class ConvertServiceHelper
    {
        /// <summary>The rules between two forms, read from Metadata/ConvertRules.xml.</summary>
        public static IEnumerable<ConvertRuleElement> GetConvertRules(Context ctx, string sourceFormId, string targetFormId)
        {
            return MetadataStore.LoadFile("ConvertRules").Elements("Rule")
                .Where(r => string.Equals((string)r.Attribute("source"), sourceFormId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((string)r.Attribute("target"), targetFormId, StringComparison.OrdinalIgnoreCase))
                .Select(r => new ConvertRuleElement
                {
                    IsDefault = (bool?)r.Attribute("default") ?? false,
                    SourceFormId = sourceFormId,
                    TargetFormId = targetFormId,
                    Maps = r.Elements("Map").Select(m => new KeyValuePair<string, string>((string)m.Attribute("source"), (string)m.Attribute("target"))).ToList()
                }).ToList();
        }

        /// <summary>
        /// One unsaved target bill per source bill and one row of the target's link entity per
        /// selected source entry, with the mapped fields, the target bill type and a link row
        /// ({entity key}_Link: SBillId, SId) back to the source entry.
        /// </summary>
        public static ConvertOperationResult Push(Context ctx, PushArgs args, object a3)
        {
            // The third argument is never read in this stub, while the platform's Push applies the
            // operation option passed there.
            FormMetadata source = MetadataStore.Load(args.Rule.SourceFormId);
            FormMetadata target = MetadataStore.Load(args.Rule.TargetFormId);
            Entity targetEntry = target.BusinessInfo.GetEntity(target.BusinessInfo.Form.LinkSet.LinkEntitys[0].Key);
            Entity link = target.BusinessInfo.GetEntity(targetEntry.Key + "_Link");
            Field billType = target.BusinessInfo.GetBillTypeField();
            ConvertOperationResult result = new ConvertOperationResult();
            foreach (IGrouping<string, ListSelectedRow> rows in args.SelectedRows.GroupBy(r => r.PrimaryKeyValue))
            {
                DynamicObject bill = OrmStore.Load(ctx, new object[] { rows.Key }, source.BusinessInfo.GetDynamicObjectType()).Single();
                DynamicObject targetBill = new DynamicObject(target.BusinessInfo.GetDynamicObjectType());
                if (billType != null)
                {
                    targetBill[billType.PropertyName + "_Id"] = args.TargetBillTypeId;
                }
                foreach (ListSelectedRow row in rows)
                {
                    Entity sourceEntry = source.BusinessInfo.GetEntity(row.EntryEntityKey);
                    DynamicObject sourceRow = ((DynamicObjectCollection)bill[sourceEntry.EntryName]).Single(e => Convert.ToString(e["Id"]) == row.EntryPrimaryKeyValue);
                    DynamicObject targetRow = new DynamicObject(targetEntry.DynamicObjectType);
                    ((DynamicObjectCollection)targetBill[targetEntry.EntryName]).Add(targetRow);
                    foreach (KeyValuePair<string, string> map in args.Rule.Maps)
                    {
                        Field from = source.BusinessInfo.GetField(map.Key);
                        Field to = target.BusinessInfo.GetField(map.Value);
                        DynamicObject reader = from.Entity == sourceEntry ? sourceRow : bill;
                        DynamicObject writer = to.Entity == targetEntry ? targetRow : targetBill;
                        writer[to.PropertyName] = reader[from.PropertyName];
                        if (to is ReferenceField)
                        {
                            writer[to.PropertyName + "_Id"] = reader[from.PropertyName + "_Id"];
                        }
                    }
                    DynamicObject linkRow = new DynamicObject(link.DynamicObjectType);
                    linkRow["SBillId"] = bill["Id"];
                    linkRow["SId"] = sourceRow["Id"];
                    ((DynamicObjectCollection)targetRow[link.EntryName]).Add(linkRow);
                }
                result.TargetDataEntities.Add(new ExtendedDataEntity(targetBill));
            }
            // IsSuccess is set to true unconditionally and ValidationErrors stays empty in this
            // stub, whereas the platform's push can fail and report its errors there.
            result.IsSuccess = true;
            return result;
        }
    }
}
