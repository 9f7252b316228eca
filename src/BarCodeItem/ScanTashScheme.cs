/*
 * Runs scheduled barcode-task generation. ExecuteScheme takes the active schemes from
 * GetScanTaskSchemes and, for each one, opens a log row, runs BuildTaskBySingleScheme and then
 * closes the log row and moves the scheme's next run time forward. For each scan-configuration
 * entry of a scheme, the build loads the matching source bills and works out which entities hold
 * the barcode fields. It then passes source lines to CreatePushBuildTask, which either reuses the
 * source bill or pushes it into downstream draft bills through CreatePushDraftBill. Each resulting
 * bill goes to BuildTask, and every message is appended to the same log row, identified by the
 * record id created at the start.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using K3Cloud.Extend.PlugIn.Provider;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    /// <summary>
    /// 生成条码任务
    /// </summary>
    internal partial class ScanTashScheme
    {
        /// <summary>
        /// Reads only schemes whose FBILLSTATUS is 'A' into models. A DBNull in any numeric or date
        /// column makes the Convert calls throw, while a DBNull in FFREQUENCY or FCREATETYPE
        /// becomes an empty string.
        /// </summary>
        public List<BarCodeScanTaskSchemeModel> GetScanTaskSchemes(Context ctx)
        {
            //获取当前启用的调度方案列表
            List<BarCodeScanTaskSchemeModel> schemeList = new List<BarCodeScanTaskSchemeModel>();

            string sql = "SELECT FID,FCREATETYPE,FFREQUENCY,FDAY,FHOUR,FMINUTE,FSECOND,FNEXTEXETIME FROM t_UN_SCANTASKSCHEME WHERE FBILLSTATUS='A'";

            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    var scheme = new BarCodeScanTaskSchemeModel
                    {

                        Day = Convert.ToInt16(reader["FDAY"]),
                        Frequency = Convert.ToString(reader["FFREQUENCY"]),
                        Hour = Convert.ToInt16(reader["FHOUR"]),
                        Id = Convert.ToInt32(reader["FID"]),
                        Minute = Convert.ToInt16(reader["FMINUTE"]),
                        Second = Convert.ToInt16(reader["FSECOND"]),
                        CreateType = Convert.ToString(reader["FCREATETYPE"]),
                        NextExeTime = Convert.ToDateTime(reader["FNEXTEXETIME"])
                    };

                    schemeList.Add(scheme);
                }

                reader.Close();
            }

            return schemeList;
        }

        /// <summary>
        /// 根据不同的运行频率，通过下次运行时间和type,计算当前执行时间或下次执行时间。
        /// </summary>
        /// <param name="strFrequency"></param>
        /// <param name="dtNextExeTime"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private DateTime CalculateExecuteTime(string strFrequency, DateTime dtNextExeTime, string type)
        {
            // DateTime.MaxValue is what an unknown frequency code returns, because no case below
            // matches it. ExecuteScheme then stores that value as the scheme's next run time.
            DateTime nextExeTime = DateTime.MaxValue;

            switch (strFrequency)
            {
                // Code "0" steps by one month. AddMonths clamps to the month end, so the 31st plus
                // one month gives the 30th in a 30-day month. Any type other than "next" steps
                // backward.
                case "0":
                    int addMonths = type.Equals("next") ? 1 : -1;
                    nextExeTime = dtNextExeTime.AddMonths(addMonths);
                    break;
                // Code "1" steps by seven days, forward for "next" and backward for anything else.
                case "1":
                    int addWeeks = type.Equals("next") ? 7 : -7;
                    nextExeTime = dtNextExeTime.AddDays(addWeeks);
                    break;
                // Code "2" steps by one day in the same direction rule.
                case "2":
                    int addDays = type.Equals("next") ? 1 : -1;
                    nextExeTime = dtNextExeTime.AddDays(addDays);
                    break;
            }

            return nextExeTime;
        }

        /// <summary>
        /// 更新调度方案下次运行时间
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="schemeId"></param>
        /// <param name="nextExeTime"></param>
        private void UpdateSchemeNextExeTime(Context ctx, int schemeId, DateTime nextExeTime)
        {
            // Overwrites the stored next run time with no comparison against the old value, so a
            // later call always wins.
            string sql = "UPDATE t_UN_SCANTASKSCHEME SET FNEXTEXETIME=@FNEXTEXETIME WHERE FID=@FID";
            List<SqlParam> lstParam = new List<SqlParam>
            {
                new SqlParam("@FNEXTEXETIME", KDDbType.DateTime,nextExeTime),
                new SqlParam("@FID", KDDbType.Int32, schemeId)
            };

            DBUtils.Execute(ctx, sql, lstParam);

        }

        private void UpdateBuildSchRecordStatus(Context ctx, string strRecordId, BarCodeScanTaskBuildSchRecord vchAutoBuildSchRecordObject)
        {
            // FENDTIME and FSTATUS are overwritten, but FRESULTDESC is appended to. Messages
            // written earlier by UpdateBuildSchRecordDesc during the build are kept ahead of the
            // final result text.
            string sql = "UPDATE T_UN_BARCODESCANTASKCREATELOG SET FENDTIME=@FENDTIME,FSTATUS=@FSTATUS,FRESULTDESC=FRESULTDESC + @FRESULTDESC WHERE FID=@FID";
            List<SqlParam> lstParam = new List<SqlParam>
            {
                new SqlParam("@FENDTIME", KDDbType.DateTime, vchAutoBuildSchRecordObject.EndTime),
                new SqlParam("@FSTATUS", KDDbType.AnsiString, vchAutoBuildSchRecordObject.Status),
                new SqlParam("@FRESULTDESC", KDDbType.String, vchAutoBuildSchRecordObject.ResultDesc),
                new SqlParam("@FID", KDDbType.AnsiString, strRecordId)
            };

            DBUtils.Execute(ctx, sql, lstParam);
        }

        private void UpdateBuildSchRecordDesc(Context ctx, string strRecordId, String ResultDesc)
        {
            // Appends text to the log row's result column. Callers add their own "\n", so the
            // column builds up one message per line over the run.
            string sql = "UPDATE T_UN_BARCODESCANTASKCREATELOG SET FRESULTDESC= FRESULTDESC + @FRESULTDESC WHERE FID=@FID";
            List<SqlParam> lstParam = new List<SqlParam>
            {
                new SqlParam("@FRESULTDESC", KDDbType.String, ResultDesc),
                new SqlParam("@FID", KDDbType.AnsiString, strRecordId)
            };

            DBUtils.Execute(ctx, sql, lstParam);
        }

        private string CreateBuildSchLog(Context ctx, int schemeId)
        {
            // The log row id is a sequential GUID string. It is returned so that every later
            // update of this run can target the same row.
            string vstrRecordId = SequentialGuid.NewGuid().ToString();
            string sql = "INSERT INTO T_UN_BARCODESCANTASKCREATELOG(FID,FSCHEMEID,FBEGINTIME) VALUES(@FID,@FSCHEMEID,@FBEGINTIME)";
            List<SqlParam> lstParam = new List<SqlParam>
            {
                new SqlParam("@FID", KDDbType.AnsiString, vstrRecordId),
                new SqlParam("@FSCHEMEID", KDDbType.Int32, schemeId),
                new SqlParam("@FBEGINTIME", KDDbType.DateTime, DateTime.Now)
            };

            DBUtils.Execute(ctx, sql, lstParam);

            return vstrRecordId;
        }

        /// <summary>
        /// Builds tasks for every scan-configuration entry of one scheme. The whole body sits in
        /// one try, so the first exception stops all remaining entries and bills of this scheme.
        /// That error is appended to the log instead of being rethrown, and a scheme id that loads
        /// nothing does no work.
        /// </summary>
        public void BuildTaskBySingleScheme(Context context, int schemeId, String strRecordId)
        {
            try
            {
                // The scheme id is an int, so formatting it straight into the filter gives a plain
                // numeric comparison such as " FID=12 ".
                var filter = string.Format(" FID={0} ", schemeId);
                OQLFilter sqlFilter = OQLFilter.CreateHeadEntityFilter(filter);
                DynamicObject scheme = BusinessDataServiceHelper.Load(context, "UN_SCANTASKSCHEME", null, sqlFilter).FirstOrDefault();
                if (scheme != null)
                {
                    var strFrequency = scheme["FFrequency"].ToString();
                    var dtNextExeTime = Convert.ToDateTime(scheme["FNextExeTime"]);

                    //根据频率计算上次执行时间
                    DateTime dtLastExeTime = CalculateExecuteTime(strFrequency, dtNextExeTime, "last");
                    // Each row of this entry collection describes one pairing of source bill and
                    // target bill to process.
                    DynamicObjectCollection scanConfigEntries = scheme["UN_SCANTASKSCHEMEEntity"] as DynamicObjectCollection;
                    var business = new BusinessProvider(context);

                    foreach (DynamicObject item in scanConfigEntries)
                    {
                        //扫描配置ID
                        string strscanConfigId = item["FSCANCONFIGID"].ToString();
                        //源单单据类型
                        string sourceBillType = item["FSOURCEEBILL"].ToString();
                        //生成单据类型
                        string createBillType = item["FTARGETBILL"].ToString();
                        //生成条码任务类型
                        string taskCreateType = item["FCreateTypeEntry"].ToString();
                        //对象
                        string taskExecObject = item["FTaskExecObjectEntry"].ToString();
                        //条码任务项目
                        string taskItem = item["FTaskItemEntry"].ToString();
                        // FCHECK decides whether tasks are built on the source bills themselves
                        // (true) or on pushed downstream drafts (false).
                        bool isCheck = Convert.ToBoolean(item["FCHECK"]);
                        StringBuilder filterStr = new StringBuilder();
                        // Stock count input and fixed-asset counting report bills accept statuses
                        // A, D or Z whatever FCHECK says. Other bills with FCHECK take A or D. The
                        // rest must be status C and also close status A.
                        if(StringUtils.EqualsIgnoreCase(sourceBillType, "STK_StockCountInput") || StringUtils.EqualsIgnoreCase(sourceBillType, "FA_CountingReport")){
                            filterStr.Append("FDOCUMENTSTATUS='A' OR FDOCUMENTSTATUS='D' OR FDOCUMENTSTATUS='Z'");
                        }
                        else if (isCheck)
                        {
                            //过滤单据状态
                            filterStr.Append("FDOCUMENTSTATUS='A' OR FDOCUMENTSTATUS='D'");
                        }
                        else
                        {
                            //过滤单据状态
                            filterStr.Append("FDOCUMENTSTATUS='C' AND FCLOSESTATUS='A'");
                        }
                        // Every source bill that passes the status filter is processed, not just
                        // the ones that changed since the last run.
                        DynamicObject[] sourBills = BusinessDataServiceHelper.Load(context, sourceBillType, null, OQLFilter.CreateHeadEntityFilter(filterStr.ToString()));
                        FormMetadata sourMeta = (FormMetadata)MetaDataServiceHelper.Load(context, sourceBillType, true);
                        // This is the barcode item record whose entry rows map each bill form to
                        // the field that holds its scan value.
                        DynamicObject sourceConfigEntry = null;
                        //找匹配ID
                        if (StringUtils.EqualsIgnoreCase(sourceBillType, "FA_CountingReport"))
                        {
                            //通过匹配字段“设备条码”匹配
                            var filterStr1 = string.Format("FBARCODEFIELDKEY='{0}'", "FWTCARDNUMBER");
                            // For fixed-asset counting reports, the barcode item is the one whose
                            // barcode field key is FWTCARDNUMBER.
                            sourceConfigEntry = business.Load("BD_BarCodeItem", filterStr1).FirstOrDefault();
                        }
                        else
                        {
                            //找出扫描字段所在实体
                            sourceConfigEntry = BarCodeCommonServiceHelper.LoadBillData(context, "BD_BarCodeItem", 4).FirstOrDefault();
                        }
                        // If no barcode item was loaded, indexing it here throws, and the outer
                        // catch logs the error.
                        var srcMatchEntry = sourceConfigEntry["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;
                        // The first entry row whose form id matches the source bill, ignoring
                        // case, supplies the field key for the source side.
                        DynamicObject srcFieldMatchItems = srcMatchEntry.Where(p => StringUtils.EqualsIgnoreCase(Convert.ToString(p["BILLFORMID_ID"]), sourceBillType)).FirstOrDefault();
                        if (srcFieldMatchItems == null)
                        {
                            throw new Exception(string.Format(ResManager.LoadKDString("单据{0}在条码属性中不存在", "6b2b287f2de84a90", Kingdee.BOS.Resource.SubSystemType.BD), sourceBillType));
                        }
                        var srcFieldKey = Convert.ToString(srcFieldMatchItems["FieldKey"]);
                        // The field's entity gives two names: EntryName is used to read entry rows
                        // from each loaded source bill, and EntityKey is passed on as the entry
                        // key for push selection.
                        var srcEntity = sourMeta.BusinessInfo.GetField(srcFieldKey).Entity.EntryName;
                        var srcEntryKey = sourMeta.BusinessInfo.GetField(srcFieldKey).EntityKey;
                        FormMetadata targetMeta = (FormMetadata)MetaDataServiceHelper.Load(context, createBillType, true);
                        
                        // The target bill must also have a row in the same barcode item's entry.
                        // Otherwise the scheme stops with the "not in barcode properties" error.
                        var matchItems = srcMatchEntry.Where(p => StringUtils.EqualsIgnoreCase(Convert.ToString(p["BILLFORMID_ID"]), createBillType)).FirstOrDefault();
                        if (matchItems == null)
                        {
                            throw new Exception(string.Format(ResManager.LoadKDString("单据{0}在条码属性中不存在", "6b2b287f2de84a90", Kingdee.BOS.Resource.SubSystemType.BD), createBillType));
                        }
                        var fieldKey = Convert.ToString(matchItems["FieldKey"]);
                        //找出扫描字段所在实体
                        var createEntity = targetMeta.BusinessInfo.GetField(fieldKey).Entity.EntryName;
                        // linkEntry stays null in check mode because no downstream bill is
                        // created.
                        var linkEntry = default(Entity);
                        if (!isCheck)
                        {
                            //找出生成的单据是否有数据关联功能
                            var linkKey = targetMeta.BusinessInfo.GetForm().LinkSet.LinkEntitys[0].Key;
                            linkEntry = targetMeta.BusinessInfo.GetEntity(linkKey);
                        }
                        //获得单据列字段信息
                        var createBackFieldInfos =targetMeta.BusinessInfo.GetFieldList();
                        foreach (DynamicObject sourceBill in sourBills)
                        {
                            //1换1
                            DynamicObjectCollection entry = sourceBill[srcEntity] as DynamicObjectCollection;
                            // Create type "1" sends all lines of a source bill in one push, so one
                            // call can yield a single downstream bill. Any other value calls once
                            // per line, for example three lines give three separate pushes.
                            if (taskCreateType.Equals("1"))
                            {
                                List<Dictionary<string, string>> srcList = new List<Dictionary<string, string>>();
                                foreach (DynamicObject srcLine in entry)
                                {
                                    var select = new Dictionary<string, string>();
                                    // Only the entry Id is carried per line. CreatePushDraftBill
                                    // turns these ids into selected rows for the conversion.
                                    select.Add("SRCENTRYID", srcLine["Id"].ToString());//源单分录ID
                                    srcList.Add(select);
                                }
                                // The argument order maps srcEntryKey to createViewEntryKey,
                                // createEntity to targetEntryKey and srcEntity to sourceEntryKey
                                // in the callee's parameter names.
                                CreatePushBuildTask(context, sourceBillType, createBillType, strscanConfigId, isCheck, taskExecObject, taskItem, srcEntryKey, createEntity, srcEntity, linkEntry, createBackFieldInfos, sourceBill, srcList, strRecordId);
                            }
                            else
                            {
                                foreach (DynamicObject srcLine in entry)
                                {
                                    List<Dictionary<string, string>> srcList = new List<Dictionary<string, string>>();
                                    var select = new Dictionary<string, string>();
                                    select.Add("SRCENTRYID", srcLine["Id"].ToString());//源单分录ID
                                    srcList.Add(select);
                                    // In check mode srcList is ignored downstream, so this
                                    // per-line path calls BuildTask once per line, each time on
                                    // the same source bill.
                                    CreatePushBuildTask(context, sourceBillType, createBillType, strscanConfigId, isCheck, taskExecObject, taskItem, srcEntryKey, createEntity, srcEntity, linkEntry, createBackFieldInfos, sourceBill, srcList, strRecordId);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception vException)
            {
                // Only the exception message is recorded, prefixed by the localized "generation
                // error" text.
                UpdateBuildSchRecordDesc(context, strRecordId, string.Format(ResManager.LoadKDString("生成错误：{0}\n", "a735b08b40ee45a0", Kingdee.BOS.Resource.SubSystemType.BD), vException.Message));
            }
        }
        /// <summary>
        /// 生成条码任务
        /// </summary>
        /// <param name="context"></param>
        /// <param name="sourceFormId"></param>
        /// <param name="targetFormId"></param>
        /// <param name="scanConfigId"></param>
        /// <param name="isCheck"></param>
        /// <param name="taskExecObject"></param>
        /// <param name="taskItem"></param>
        /// <param name="createViewEntryKey"></param>
        /// <param name="targetEntryKey"></param>
        /// <param name="sourceEntryKey"></param>
        /// <param name="targetFieldInfo"></param>
        /// <param name="linkEntry"></param>
        /// <param name="sourcebill"></param>
        /// <param name="srcList"></param>
        /// <param name="strRecordId"></param>
        private void CreatePushBuildTask(Context context, string sourceFormId, string targetFormId, string scanConfigId, bool isCheck, string taskExecObject , string taskItem, string createViewEntryKey, string targetEntryKey, string sourceEntryKey
                                          , Entity linkEntry, List<Field> targetFieldInfo, DynamicObject sourcebill, List<Dictionary<string, string>> srcList, string strRecordId)
        {
            var FSrcBillId = sourcebill["Id"].ToString();
            var FSrcBillNo = sourcebill["Number"].ToString();
            DynamicObject[] targetBill = null;
            // In check mode the source bill itself is the single target. Otherwise the targets are
            // whatever bills the conversion returns.
            if (isCheck)
            {
                targetBill = new DynamicObject[] { sourcebill };
            }
            else
            {
                targetBill = CreatePushDraftBill(context, scanConfigId, srcList, FSrcBillId, sourceFormId, targetFormId, createViewEntryKey);
            }
            //下游单据生成条码任务
            for (var i = 0; i < targetBill.Count(); i++)
            {
                var msg = BuildTask(context, sourceFormId, targetFormId, scanConfigId, isCheck, taskExecObject, taskItem, createViewEntryKey, targetEntryKey, sourceEntryKey, linkEntry, targetFieldInfo, sourcebill, targetBill[i]);
                // Each target bill's BuildTask result is appended as its own line, so one log row
                // collects messages from every bill in the scheme.
                UpdateBuildSchRecordDesc(context, strRecordId, msg + "\n");
            }
        }

        /// <summary>
        /// 生成下游单据
        /// </summary>
        /// <param name="context">上下文</param>
        /// <param name="scanConfigId">扫描配置ID</param>
        /// <param name="srcList">源单分录</param>
        /// <param name="sourceBillId">源单内码</param>
        /// <param name="sourceBillFormId">源单表单编号</param>
        /// <param name="createBillFormId">生成单据表单编号</param>
        /// <param name="srcEntryKey">源单分录标识</param>
        public DynamicObject[] CreatePushDraftBill(Context context, string scanConfigId, List<Dictionary<string, string>> srcList
                                             , string sourceBillId, String sourceBillFormId, String createBillFormId, string srcEntryKey)
        {
            // Throws on any missing mapping, empty selection, missing default rule or failed push.
            // The caller then stops processing the whole scheme.
            try
            {
                var business = new BusinessProvider(context);
                //通过起始单据类型ID获取扫描配置对应的业务类型
                string sourceBillTypes = GetSourceBillTypes(context, sourceBillId, sourceBillFormId, business);
                //获取扫描配置对应的业务类型
                string vstrBillTypes = GetBillTypesByScanConfig(context, scanConfigId, sourceBillTypes);
                if (vstrBillTypes.IsNullOrEmptyOrWhiteSpace())
                {
                    // An empty or whitespace mapped target type means the scan configuration has
                    // no row for this source bill type.
                    throw new Exception(ResManager.LoadKDString("请在扫描配置维护【单据类型映射关系】", "f0b412ab8f244b7b", Kingdee.BOS.Resource.SubSystemType.BD));
                }
                if (srcList.Count == 0)
                {
                    throw new Exception(ResManager.LoadKDString("匹配源单，没有要生成下游单据的数据。", "b895e667e5d14f25", Kingdee.BOS.Resource.SubSystemType.BD));
                }
                var srcSourceBills = new List<ListSelectedRow>();
                foreach (var row in srcList)
                {
                    var FSrcEntryID = Convert.ToInt64(row["SRCENTRYID"]);
                    // Entry ids of zero or below are skipped. A non-numeric id makes
                    // Convert.ToInt64 throw instead.
                    if (FSrcEntryID > 0)
                    {
                        //标志
                        var item = new ListSelectedRow(sourceBillId, FSrcEntryID.ToString(), 0, sourceBillFormId);
                        // The entry key marks which source entity the selected ids belong to, so
                        // the conversion knows which lines to take.
                        item.EntryEntityKey = srcEntryKey;
                        srcSourceBills.Add(item);
                    }
                }
                if (srcSourceBills.Count == 0)
                {
                    throw new Exception(ResManager.LoadKDString("匹配源单，没有要生成下游单据的数据。", "b895e667e5d14f25", Kingdee.BOS.Resource.SubSystemType.BD));
                }
                // Only the rule flagged as default between the two forms is used. Other rules
                // between the same pair are ignored.
                ConvertRuleElement rule = ConvertServiceHelper.GetConvertRules(context, sourceBillFormId, createBillFormId).FirstOrDefault(f => f.IsDefault);
                if (ObjectUtils.IsNullOrEmpty(rule))
                {
                    throw new Exception(ResManager.LoadKDString("源单和生成单据之间没有默认的单据转换路线。", "ff42dd93d5b54cd9", Kingdee.BOS.Resource.SubSystemType.BD));
                }
                var convertArgs = new PushArgs(rule, srcSourceBills.ToArray());
                //下游单据类型
                convertArgs.TargetBillTypeId = vstrBillTypes ?? string.Empty;
                ConvertOperationResult ers = ConvertServiceHelper.Push(context, convertArgs, null);
                if (!ers.IsSuccess)
                {
                    var error = "";
                    if (ers.ValidationErrors.Count > 0)
                    {
                        // Only the first validation message is kept. If there are none, the
                        // exception carries an empty message.
                        error = ers.ValidationErrors[0].Message;
                    }
                    throw new Exception(error);
                }
                //生成下游单据
                return ers.TargetDataEntities.Select(p => p.DataEntity).ToArray();
            }
            catch (Exception exception)
            {
                // Rethrowing as a new Exception keeps only the message text, which is all that the
                // log writers in this class record.
                throw new Exception(exception.Message);
            }
        }

        /// <summary>
        /// 获取扫描配置对应的业务类型
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="scanConfigId"></param>
        /// <param name="srcBillType"></param>
        /// <returns></returns>
        public string GetBillTypesByScanConfig(Context ctx, string scanConfigId, string srcBillType)
        {
            // Returns the target bill type mapped to a scan configuration and source bill type.
            // The caller treats a null, empty or whitespace result the same way, as "no mapping".
            var sql = "SELECT FTARGETBILLTYPE FROM t_UN_ScanConfigBillType Where FID=@FID AND FSOURCEBILLTYPE=@FSOURCEBILLTYPE";
            return DBUtils.ExecuteScalar<string>(ctx, sql, string.Empty,
                new SqlParam("@FID", KDDbType.AnsiString, scanConfigId),
                new SqlParam("@FSOURCEBILLTYPE", KDDbType.AnsiString, srcBillType));
        }

        /// <summary>
        /// 通过起始单据类型ID获取元数据单据类型ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billid"></param>
        /// <param name="billformId"></param>
        /// <returns></returns>
        public string GetSourceBillTypes(Context ctx, string billid, string billformId, BusinessProvider business)
        {
            // Finds the form's bill-type field from metadata and reads that field's id from the
            // bill whose FID matches billid.
            FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(ctx, billformId, true);
            Field field = meta.BusinessInfo.GetBillTypeField();
            var filter = string.Format(" FID='{0}' ", billid);
            DynamicObject obj = business.Load(billformId, filter).FirstOrDefault();
            // When the form has no bill-type field, the result is a single space. That value is
            // then used as the FSOURCEBILLTYPE key in the mapping lookup.
            string billTypeId = " ";
            if (field != null)
            {
                // The reference id is read from the property name plus "_Id". If no bill loaded
                // for billid, obj is null and this line throws.
                billTypeId = Convert.ToString(obj[field.PropertyName + "_Id"]);
            }
            return billTypeId;
        }
        /// <summary>
        /// Runs a query-builder read of the given form. It returns the comma-separated select
        /// items, filtered by a clause written with field keys.
        /// </summary>
        public DynamicObjectCollection Load(Context ctx, string formId, string select, string filter)
        {
            QueryBuilderParemeter para = new QueryBuilderParemeter();
            para.FormId = formId;
            para.SelectItems = SelectorItemInfo.CreateItems(select);
            para.FilterClauseWihtKey = filter;
            return QueryServiceHelper.GetDynamicObjectCollection(ctx, para, null);
        }

        /// <summary>
        /// Handles each scheme in turn and in isolation: a failure in one scheme's build is logged
        /// and the loop moves on to the next scheme.
        /// </summary>
        public void ExecuteScheme(Context ctx, Schedule schedule, List<BarCodeScanTaskSchemeModel> scanTaskSchemes)
        {
            foreach (var schemeModel in scanTaskSchemes)
            {
                var basSchRecordObject = new BarCodeScanTaskBuildSchRecord();
                // The log row is created before the build, so the build can append progress
                // messages to it by id.
                var vstrRecordId = CreateBuildSchLog(ctx, schemeModel.Id);//定时生成条码任务日志

                try
                {
                    BuildTaskBySingleScheme(ctx, schemeModel.Id, vstrRecordId);//生成条码任务
                    // This success text is appended after any error lines already written by
                    // BuildTaskBySingleScheme, because that method catches its own exceptions.
                    basSchRecordObject.ResultDesc = ResManager.LoadKDString("执行成功", "003182000022130", SubSystemType.SCM);
                }
                catch (Exception ex)
                {
                    // The stored message is capped at 500 characters, while the full exception
                    // text goes to the BarCode log.
                    basSchRecordObject.ResultDesc = ex.Message.Length > 500 ? ex.Message.Substring(0, 500) : ex.Message;
                    Logger.Info("BarCode", ResManager.LoadKDString("定时生成条码任务服务执行出现异常：", "003182000022135", SubSystemType.SCM) + ex.ToString());
                }
                finally
                {
                    // The finally block advances every scheme, failed or not, by one period from
                    // the next time read at fetch rather than from now. A daily 08:00 scheme that
                    // ran late is still set to 08:00 the following day.
                    var dtNextExeTime = CalculateExecuteTime(schemeModel.Frequency, schemeModel.NextExeTime, "next");//计算下次执行时间
                    UpdateSchemeNextExeTime(ctx, schemeModel.Id, dtNextExeTime);//更新调度方案下次执行时间
                    // Status "1" is written in every case, so success or failure shows only in the
                    // result text.
                    basSchRecordObject.Status = "1";
                    basSchRecordObject.EndTime = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
                    UpdateBuildSchRecordStatus(ctx, vstrRecordId, basSchRecordObject);//更新定时生成条码任务日志

                }
            }
        }
    }
}
