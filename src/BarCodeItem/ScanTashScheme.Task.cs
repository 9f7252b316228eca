/*
 * Turns one source bill into a barcode scan task inside a single transaction. Unless the task is a
 * check, the pushed target bill is saved first through the platform save service. A failed save
 * throws before any task row is written, so the scope rolls back. It then draws one sequence id
 * for the header row in T_UN_BARCODESCANTASK and a block of ids for T_UN_BARCODESCANTASKENTRY, one
 * per row of the scanned entry collection. Each of those entry rows is tied back to a source
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    internal partial class ScanTashScheme
    {
        /// <summary>
        /// 生成条码任务：保存下推的单据（检查类直接用源单），记录一条扫描任务及单据扫描实体的每一行，返回写入日志的消息
        /// </summary>
        private string BuildTask(Context context, string sourceFormId, string targetFormId, string scanConfigId, bool isCheck, string taskExecObject, string taskItem,
            string createViewEntryKey, string targetEntryKey, string sourceEntryKey, Entity linkEntry, List<Field> targetFieldInfo, DynamicObject sourcebill, DynamicObject targetBill)
        {
            // Required joins a transaction already open around the caller, so the save, the header
            // insert and every entry insert are kept or dropped together. Nothing is kept unless
            // Complete is reached.
            using (KDTransactionScope tx = new KDTransactionScope(TransactionScopeOption.Required))
            {
                if (!isCheck)
                {
                    FormMetadata targetMeta = (FormMetadata)MetaDataServiceHelper.Load(context, targetFormId, true);
                    IOperationResult saved = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>().Save(context, targetMeta.BusinessInfo, new DynamicObject[] { targetBill });
                    if (!saved.IsSuccess)
                    {
                        // Only the first validation error is carried into the exception; a save
                        // that failed with no validation errors throws with an empty message.
                        // Leaving the scope through this throw skips Complete.
                        throw new Exception(saved.ValidationErrors.Count > 0 ? saved.ValidationErrors[0].Message : string.Empty);
                    }
                }
                IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                // One id is drawn for the header. The same value becomes FID of every entry row
                // and appears in the returned message.
                long taskId = dbService.GetSequenceInt64(context, "T_UN_BARCODESCANTASK", 1).First();
                // FBILLFORMID names the form whose rows are scanned: the source form for a check,
                // the target form otherwise. FBILLID always comes from targetBill. FCREATEDATE is
                // the local time of the running process, not UTC.
                DBUtils.Execute(context, @"INSERT INTO T_UN_BARCODESCANTASK(FID,FSCANCONFIGID,FTASKEXECOBJECT,FTASKITEM,FSRCFORMID,FSRCBILLID,FSRCBILLNO,FBILLFORMID,FBILLID,FCREATEDATE)
                    VALUES(@FID,@FSCANCONFIGID,@FTASKEXECOBJECT,@FTASKITEM,@FSRCFORMID,@FSRCBILLID,@FSRCBILLNO,@FBILLFORMID,@FBILLID,@FCREATEDATE)", new List<SqlParam>
                {
                    new SqlParam("@FID", KDDbType.Int64, taskId),
                    new SqlParam("@FSCANCONFIGID", KDDbType.String, scanConfigId),
                    new SqlParam("@FTASKEXECOBJECT", KDDbType.String, taskExecObject),
                    new SqlParam("@FTASKITEM", KDDbType.String, taskItem),
                    new SqlParam("@FSRCFORMID", KDDbType.String, sourceFormId),
                    new SqlParam("@FSRCBILLID", KDDbType.Int64, Convert.ToInt64(sourcebill["Id"])),
                    new SqlParam("@FSRCBILLNO", KDDbType.String, Convert.ToString(sourcebill["Number"])),
                    new SqlParam("@FBILLFORMID", KDDbType.String, isCheck ? sourceFormId : targetFormId),
                    new SqlParam("@FBILLID", KDDbType.Int64, Convert.ToInt64(targetBill["Id"])),
                    new SqlParam("@FCREATEDATE", KDDbType.DateTime, DateTime.Now)
                });
                // 检查类的任务行是源单的分录本身，其余的按关联行找到源单分录
                DynamicObjectCollection rows = (DynamicObjectCollection)targetBill[isCheck ? sourceEntryKey : targetEntryKey];
                // All entry ids are reserved in one call, so entryIds[i] lines up with rows[i].
                // For three rows the entries get FSEQ 1, 2, 3 under the same FID.
                List<long> entryIds = dbService.GetSequenceInt64(context, "T_UN_BARCODESCANTASKENTRY", rows.Count).ToList();
                for (int i = 0; i < rows.Count; i++)
                {
                    // For a non-check row only the first link record's SId is used, so a row with
                    // several link records records just one source entry. An empty link collection
                    // gives null from FirstOrDefault, which Convert.ToInt64 then turns into 0.
                    object srcEntryId = isCheck ? rows[i]["Id"] : ((DynamicObjectCollection)rows[i][linkEntry.Key + "_Link"]).Select(l => l["SId"]).FirstOrDefault();
                    DBUtils.Execute(context, "INSERT INTO T_UN_BARCODESCANTASKENTRY(FENTRYID,FID,FSEQ,FBILLENTRYID,FSRCENTRYID) VALUES(@FENTRYID,@FID,@FSEQ,@FBILLENTRYID,@FSRCENTRYID)", new List<SqlParam>
                    {
                        new SqlParam("@FENTRYID", KDDbType.Int64, entryIds[i]),
                        new SqlParam("@FID", KDDbType.Int64, taskId),
                        new SqlParam("@FSEQ", KDDbType.Int32, i + 1),
                        new SqlParam("@FBILLENTRYID", KDDbType.Int64, Convert.ToInt64(rows[i]["Id"])),
                        new SqlParam("@FSRCENTRYID", KDDbType.Int64, Convert.ToInt64(srcEntryId))
                    });
                }
                // Complete only marks the scope. The actual commit happens when the using block
                // disposes it, after the return value below has been computed.
                tx.Complete();
                // For source bill number A01, task id 1001 and 3 rows the text becomes
                // 源单A01生成条码任务1001（3行）.
                return string.Format(ResManager.LoadKDString("源单{0}生成条码任务{1}（{2}行）", "ScanTashScheme.BuildTask", SubSystemType.BD), sourcebill["Number"], taskId, rows.Count);
            }
        }
    }
}
