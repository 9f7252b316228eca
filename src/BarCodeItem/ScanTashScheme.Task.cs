using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    internal partial class ScanTashScheme
    {
        private string BuildTask(Context context, string sourceFormId, string targetFormId, string scanConfigId, bool isCheck, string taskExecObject, string taskItem,
            string createViewEntryKey, string targetEntryKey, string sourceEntryKey, Entity linkEntry, List<Field> targetFieldInfo, DynamicObject sourcebill, DynamicObject targetBill)
        {
            throw new NotSupportedException("Scheduled scan-task build");
        }
    }
}
