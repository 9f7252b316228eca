// Stand-in for the host platform (BOS): bill conversion (push) between two forms.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;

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
        public static IEnumerable<ConvertRuleElement> GetConvertRules(Context ctx, string sourceFormId, string targetFormId)
        {
            throw new NotSupportedException("Scheduled scan-task build");
        }

        public static ConvertOperationResult Push(Context ctx, PushArgs args, object a3)
        {
            throw new NotSupportedException("Scheduled scan-task build");
        }
    }
}
