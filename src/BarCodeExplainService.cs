/*
 * Turns a scanned barcode string into a filled scan-detail data object. ExplainBarCode and
 * ExplainBarCode_New first look for an active barcode master file record with that barcode and, if
 * one is chosen, copy its non-empty values into the result. Otherwise a rule id comes from the
 * caller, from a trailing "<number>" suffix, or from trying each dynamic rule for the barcode's
 * length in level order. AnalysisBarCode then checks the rule and any check digits, SplitBarCode
 * cuts the barcode into segments, and ExplainSplitBarCode maps them onto fields. A successful
 * parse whose rule type is Rule is saved as a new master file record, and
 * ExplainBarCodeToJsonString serializes a result to JSON.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.JSON.DynamicObjectSerialization;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Serialization;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Contracts;
using Kingdee.K3.BD.BarCode.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 条码解析服务
    /// </summary>
    public class BarCodeExplainService : IBarCodeExplainService
    {
        #region 解析条码
        /// <summary>
        /// 解析条码
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="barcode">条码</param>
        /// <param name="barcodeRule">条码规则ID</param>
        /// <param name="billTypeName">业务对象标识</param>
        /// <param name="billNo">单据编号</param>
        /// <returns>解析后的数据包</returns>
        public DynamicObject ExplainBarCode(Context ctx, string barcode, long barcodeRule, string billTypeName, string billNo)
        {
            // 条码扫描的BarCodeRule元数据
            FormMetadata scanMetaData = (FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_BarCodeScan");
            // 获取条码扫描的解析后的明细行的BarCodeRule元数据，用于保存后续的解析结果
            Entity entity = scanMetaData.BusinessInfo.GetEntity("FScanDetailEntity");
            // 当前动态元数据
            DynamicObjectType objType = entity.DynamicObjectType;
            // 保存解析结果的分录
            DynamicObject doResult = new DynamicObject(objType);

            // 是否主档存在
            bool isExistInMainFile = false;
            // 条码解析类型
            BarCodeExplainTypeEnum ruleEnum = BarCodeExplainTypeEnum.Rule;
            // 解析需要检查的异常
            string exception = string.Empty;
            // Set when no rule id is known after suffix parsing; the barcode is then tried against
            // each dynamic rule of its length.
            bool doDynamicExplain = false;
            // Working copy of the barcode, which loses a trailing "<rule number>" suffix before
            // splitting; barcode itself stays whole for the length lookup, the error texts and the
            // saved master file record.
            string bkBarcode = barcode;

            // Only BarCodeExplainException is caught below, to clear the result before rethrowing;
            // other exception types, such as those from metadata or database calls, pass straight
            // out of this method.
            try
            {
                // 先在主档里面查找
                // 校验条码
                string strWhere = string.Format("FBarCode = '{0}' and FForbidStatus = 'A'", (barcode ?? string.Empty).Replace("'", "''"));
                // Single quotes in the barcode are doubled so the value stays inside the quoted
                // literal of the filter text, e.g. AB'C becomes AB''C. A null barcode searches for
                // an empty string here.
                OQLFilter filter = OQLFilter.CreateHeadEntityFilter(strWhere);

                // Records are matched on the barcode and an FForbidStatus of 'A'; this method
                // reads through the cache, while ExplainBarCode_New reads the same filter with the
                // uncached Load.
                DynamicObject[] doMainFiles = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadFromCache(ctx, "BD_BarCodeMainFile", null, filter);

                DynamicObject doMainFile = null;
                // Exactly one match is used as is. With several matches the caller's rule id
                // narrows the choice; with several matches and no rule id, doMainFile stays null
                // and the rule path below throws the "several identical barcodes" error unless a
                // suffix supplies a rule.
                if (doMainFiles.Length == 1)
                {
                    doMainFile = doMainFiles.FirstOrDefault();
                }
                else if (doMainFiles.Length > 0 && barcodeRule != 0)
                {
                    // barcodeRule is a long, so it is formatted into the filter without quotes;
                    // e.g. rule 1001 appends "and FBarCodeRule = 1001". If none of the records has
                    // that rule, FirstOrDefault yields null and the barcode is parsed by rule
                    // instead.
                    strWhere = string.Format("{0} and FBarCodeRule = {1}", strWhere, barcodeRule);
                    filter = OQLFilter.CreateHeadEntityFilter(strWhere);
                    // 设置解析规则
                    doMainFile = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadFromCache(ctx, "BD_BarCodeMainFile", null, filter).FirstOrDefault();
                }

                // 存在条码主档
                if (doMainFile != null)
                {
                    // Copies master file values into the scan-detail object by property name.
                    // Int32 zeros and nulls are skipped so the target keeps its defaults, and
                    // properties the scan-detail type lacks are ignored.
                    foreach (DynamicProperty dyProp in doMainFile.DynamicObjectType.Properties)
                    {
                        object propValue = dyProp.GetValue(doMainFile);
                        if (propValue is Int32)
                        {
                            int val = Convert.ToInt32(propValue);
                            if (val == 0) continue;
                        }

                        if (propValue != null)
                        {
                            if (doResult.DynamicObjectType.Properties.Contains(dyProp.Name))
                            {
                                doResult[dyProp.Name] = propValue;
                            }
                        }
                    }
                    isExistInMainFile = true;
                }
                else
                { // 主档没有的话，走解析规则
                    // The master file metadata is needed both to map rule items to master file
                    // fields and to build the record saved at the end.
                    FormMetadata mainFileFormMetaData = (FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_BarCodeMainFile");

                    // A barcode ending in '>' may carry its rule number in angle brackets.
                    // Example: "ABC<R01>" has length 8 and '<' at index 3, so len = 8 - 3 - 2 = 3,
                    // the rule number is "R01" and bkBarcode becomes "ABC". A '<' at index 0 is
                    // not treated as a suffix.
                    string endChar = bkBarcode.Substring(bkBarcode.Length - 1, 1);
                    if (endChar == ">")
                    {
                        int startIndex = bkBarcode.LastIndexOf("<");
                        if (startIndex > 0)
                        {
                            int len = bkBarcode.Length - startIndex - 2;
                            string ruleNumber = bkBarcode.Substring(startIndex + 1, len);
                            // This replaces any rule id the caller passed. A rule number with no
                            // matching row returns 0, which sends the barcode to dynamic parsing
                            // below.
                            barcodeRule = GetCodeRuleIdByNumber(ctx, ruleNumber);
                            bkBarcode = bkBarcode.Substring(0, startIndex);
                        }
                    }

                    // A zero rule id with several master file matches cannot be resolved, so it
                    // fails at once instead of trying dynamic rules.
                    if (barcodeRule == 0)
                    {   // 检查条码规则是否存在
                        if (doMainFiles.Length > 1)
                        {
                            throw new BarCodeExplainException(ResManager.LoadKDString("在条码主档中存在多条相同的条码，请指定条码规则。",
                                                  "0011022000003280", SubSystemType.BD));
                        }
                        doDynamicExplain = true;
                    }
                    else
                    {
                        // AnalysisBarCode throws BarCodeExplainException for problems with the
                        // rule itself and reports split or field-mapping failures through
                        // exception; either way this call ends, because only one rule is tried on
                        // this path.
                        AnalysisBarCode(ctx, barcodeRule, billTypeName, ref ruleEnum, bkBarcode, barcode, doResult, mainFileFormMetaData, billNo, ref exception);
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(exception))
                        {
                            throw new BarCodeExplainException(exception);
                        }
                    }

                    if (doDynamicExplain)
                    {
                        // Dynamic rules are selected by the full barcode length; e.g. a
                        // 13-character barcode only tries rules whose FBARCODELENGTH is 13.
                        long len = barcode.Length;
                        // 规则ID 级别
                        Dictionary<string, long> rules = GetAllDynamicAnalyRules(ctx, len);

                        // An empty dictionary means no dynamic rule exists for this length, and
                        // the message names the length.
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(rules) || rules.Count <= 0)
                        {
                            throw new BarCodeExplainException(ResManager.LoadKDString(
                                string.Format(ResManager.LoadKDString("不存在该条码长度【{0}】的动态解析规则，请指定规则的条码长度！", "85de7ffb3f6e496a", SubSystemType.SCM),
                                              len),
                                              "0011022000003172", SubSystemType.BD));
                        }

                        string errorMessage = string.Empty;
                        // Rules are tried one by one; the first that yields no message wins, and
                        // its id stays in barcodeRule for the save below. A thrown
                        // BarCodeExplainException ends the loop at once, so only failures reported
                        // through exception move on to the next rule.
                        foreach (string key in rules.Keys)
                        {
                            barcodeRule = Convert.ToInt64(key);
                            // A key that converts to 0 stops the search with an error instead of
                            // being tried.
                            if (barcodeRule == 0)
                            {
                                // 检查条码规则是否存在
                                if (doMainFiles.Length > 1)
                                {
                                    throw new BarCodeExplainException(ResManager.LoadKDString("在条码主档中存在多条相同的条码，请指定条码规则。",
                                                          "0011022000003280", SubSystemType.BD));
                                }
                                throw new BarCodeExplainException(ResManager.LoadKDString("不存在条码主档，请输入条码规则进行动态解析！",
                                                      "0011022000003172", SubSystemType.BD));
                            }
                            AnalysisBarCode(ctx, barcodeRule, billTypeName, ref ruleEnum, bkBarcode, barcode, doResult, mainFileFormMetaData, billNo, ref exception);
                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(exception))
                            {
                                errorMessage = string.Empty;
                                break;
                            }
                            // After a failed rule its message is kept, exception is reset so the
                            // next attempt starts clean, and doResult is replaced so fields set by
                            // the failed rule do not carry into the next one. If every rule fails,
                            // the last rule's message is thrown.
                            errorMessage = exception;
                            exception = string.Empty;
                            doResult = new DynamicObject(objType);
                        }
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(errorMessage))
                        {
                            throw new BarCodeExplainException(errorMessage);
                        }
                    }

                    // 非主档解析成功的话，则将解析的结果回写到条码主档里面
                    if (ruleEnum == BarCodeExplainTypeEnum.Rule && !isExistInMainFile && doResult != null)
                    {
                        // Runs when ruleEnum is Rule after parsing. A new master file header is
                        // filled from the parsed values, again skipping Int32 zeros and nulls and
                        // copying only names the header type has. The barcode, including any
                        // suffix, and the rule id that was used are then set explicitly.
                        Entity billEntity = mainFileFormMetaData.BusinessInfo.GetEntity("FBillHead");
                        DynamicObject billHeadDO = new DynamicObject(billEntity.DynamicObjectType);

                        foreach (DynamicProperty dyProp in doResult.DynamicObjectType.Properties)
                        {
                            object propValue = dyProp.GetValue(doResult);
                            if (propValue is Int32)
                            {
                                int val = Convert.ToInt32(propValue);
                                if (val == 0) continue;
                            }

                            if (propValue != null)
                            {
                                if (billHeadDO.DynamicObjectType.Properties.Contains(dyProp.Name))
                                {
                                    billHeadDO[dyProp.Name] = propValue;
                                }
                            }
                        }
                        // 条码
                        billHeadDO["BarCode"] = barcode;
                        // 条码规则
                        billHeadDO["BarCodeRule_Id"] = barcodeRule;
                        // A fresh BarCodeCommonService is created for the save; AnalysisBarCode
                        // creates its own instance, so no state passes between them.
                        BarCodeCommonService service = new BarCodeCommonService();
                        service.SaveBarCodeMainFile(ctx, billHeadDO);
                    }
                }

                // 加载动态对象中绑定的参考对象
                IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                // doResult is wrapped in a one-item collection of the scan-detail type because
                // LoadReferenceObject takes an array with its type; the object is filled in place,
                // so the same instance is returned. Both the master file path and the rule path
                // reach this step.
                DynamicObjectCollection objs = new DynamicObjectCollection(objType);
                objs.Add(doResult);
                dbService.LoadReferenceObject(ctx, objs.ToArray(), objType, true);
            }
            catch (BarCodeExplainException ex)
            {
                // The result is dropped before rethrowing, so a failed parse never returns a
                // partly filled object.
                doResult = null;
                throw ex;
            }
            return doResult;
        }

        /// <summary>
        /// 解析条码
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="barcode">条码</param>
        /// <param name="barcodeRule">条码规则ID</param>
        /// <param name="billTypeName">业务对象标识</param>
        /// <param name="billNo">单据编号</param>
        /// <param name="barcodeRuleID">条码规则ID（ref）</param>
        /// <returns>解析后的数据包</returns>
        public DynamicObject ExplainBarCode_New(Context ctx, string barcode, long barcodeRule, string billTypeName, string billNo, ref long barcodeRuleID)
        {
            // Follows the same steps as ExplainBarCode, but reads master file records with the
            // uncached Load, logs the duration of each step, and reports through barcodeRuleID the
            // rule that described the barcode.
            DateTime stepStart = DateTime.Now;
            DateTime stepStop = DateTime.Now;

            stepStart = DateTime.Now;
            // 条码扫描的BarCodeRule元数据
            FormMetadata scanMetaData = (FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_BarCodeScan");
            // 获取条码扫描的解析后的明细行的BarCodeRule元数据，用于保存后续的解析结果
            Entity entity = scanMetaData.BusinessInfo.GetEntity("FScanDetailEntity");
            // 当前动态元数据
            DynamicObjectType objType = entity.DynamicObjectType;
            // 保存解析结果的分录
            DynamicObject doResult = new DynamicObject(objType);
            stepStop = DateTime.Now;

            // Each log entry prints the Seconds and Milliseconds components of the step's
            // TimeSpan.
            TimeSpan ts = stepStop - stepStart;
            Logger.Info(ResManager.LoadKDString("BarCodeExplainService ExplainBarCode 获取BARCODE_SCAN_BILLNAME FormMetadata",
                "f4627f92f56a45d8", SubSystemType.SCM),
                    string.Format(ResManager.LoadKDString("耗时：{0}秒{1}毫秒", "fbf96293b9284adf", SubSystemType.SCM), ts.Seconds, ts.Milliseconds));

            // 是否主档存在
            bool isExistInMainFile = false;
            // 条码解析类型
            BarCodeExplainTypeEnum ruleEnum = BarCodeExplainTypeEnum.Rule;
            // 解析需要检查的异常
            string exception = string.Empty;
            bool doDynamicExplain = false;
            string bkBarcode = barcode;

            try
            {
                stepStart = DateTime.Now;

                // 先在主档里面查找
                // 校验条码
                string strWhere = string.Format("FBarCode = '{0}' and FForbidStatus = 'A'", (barcode ?? string.Empty).Replace("'", "''"));
                OQLFilter filter = OQLFilter.CreateHeadEntityFilter(strWhere);

                // Unlike ExplainBarCode, this reads with Load rather than LoadFromCache.
                DynamicObject[] doMainFiles = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(ctx, "BD_BarCodeMainFile", null, filter);

                stepStop = DateTime.Now;
                ts = stepStop - stepStart;
                Logger.Info(ResManager.LoadKDString("BarCodeExplainService ExplainBarCode 主档解析 doMaterials",
                    "4af2b4b9b5644475", SubSystemType.SCM),
                        string.Format(ResManager.LoadKDString("耗时：{0}秒{1}毫秒", "fbf96293b9284adf", SubSystemType.SCM), ts.Seconds, ts.Milliseconds));


                DynamicObject doMainFile = null;
                // Same choice as ExplainBarCode: a single match is used directly, and several
                // matches are narrowed by the caller's rule id.
                if (doMainFiles.Length == 1)
                {
                    doMainFile = doMainFiles.FirstOrDefault();
                }
                else if (doMainFiles.Length > 0 && barcodeRule != 0)
                {
                    stepStart = DateTime.Now;

                    strWhere = string.Format("{0} and FBarCodeRule = {1}", strWhere, barcodeRule);
                    filter = OQLFilter.CreateHeadEntityFilter(strWhere);
                    // 设置解析规则
                    doMainFile = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(ctx, "BD_BarCodeMainFile", null, filter).FirstOrDefault();

                    stepStop = DateTime.Now;
                    ts = stepStop - stepStart;
                    Logger.Info(ResManager.LoadKDString("BarCodeExplainService ExplainBarCode 主档解析 doMaterials2",
                        "65b4d7882d2f4a8d", SubSystemType.SCM),
                            string.Format(ResManager.LoadKDString("耗时：{0}秒{1}毫秒", "fbf96293b9284adf", SubSystemType.SCM), ts.Seconds, ts.Milliseconds));
                }

                // 存在条码主档
                if (doMainFile != null)
                {
                    stepStart = DateTime.Now;

                    foreach (DynamicProperty dyProp in doMainFile.DynamicObjectType.Properties)
                    {
                        object propValue = dyProp.GetValue(doMainFile);
                        if (propValue is Int32)
                        {
                            int val = Convert.ToInt32(propValue);
                            if (val == 0) continue;
                        }

                        if (propValue != null)
                        {
                            if (doResult.DynamicObjectType.Properties.Contains(dyProp.Name))
                            {
                                doResult[dyProp.Name] = propValue;
                            }
                        }
                    }

                    // barcodeRuleID reports the rule stored on the master file record; if the
                    // record type has no BarCodeRule_Id property, the caller's value is left as it
                    // was.
                    if (DynamicObjectUtils.Contains(doMainFile, "BarCodeRule_Id"))
                    {
                        barcodeRuleID = Convert.ToInt64(doMainFile["BarCodeRule_Id"]);
                    }

                    isExistInMainFile = true;

                    stepStop = DateTime.Now;
                    ts = stepStop - stepStart;
                    Logger.Info(ResManager.LoadKDString("BarCodeExplainService ExplainBarCode 主档解析",
                        "539f42ba9c444c16", SubSystemType.SCM),
                            string.Format(ResManager.LoadKDString("耗时：{0}秒{1}毫秒", "fbf96293b9284adf", SubSystemType.SCM), ts.Seconds, ts.Milliseconds));
                }
                else
                { // 主档没有的话，走解析规则
                    stepStart = DateTime.Now;

                    FormMetadata mainFileFormMetaData = (FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_BarCodeMainFile");

                    stepStop = DateTime.Now;
                    ts = stepStop - stepStart;
                    Logger.Info(ResManager.LoadKDString("BarCodeExplainService ExplainBarCode 获取BARCODE_MAIN_BILLNAME FormMetadata",
                        "871f292887eb429e", SubSystemType.SCM),
                            string.Format(ResManager.LoadKDString("耗时：{0}秒{1}毫秒", "fbf96293b9284adf", SubSystemType.SCM), ts.Seconds, ts.Milliseconds));

                    stepStart = DateTime.Now;

                    // Same "<rule number>" suffix handling as ExplainBarCode: "X9<R2>" has '<' at
                    // index 2, so len = 6 - 2 - 2 = 2, the rule number is "R2" and the working
                    // barcode is "X9".
                    string endChar = bkBarcode.Substring(bkBarcode.Length - 1, 1);
                    if (endChar == ">")
                    {
                        int startIndex = bkBarcode.LastIndexOf("<");
                        if (startIndex > 0)
                        {
                            int len = bkBarcode.Length - startIndex - 2;
                            string ruleNumber = bkBarcode.Substring(startIndex + 1, len);
                            barcodeRule = GetCodeRuleIdByNumber(ctx, ruleNumber);
                            bkBarcode = bkBarcode.Substring(0, startIndex);
                        }
                    }

                    if (barcodeRule == 0)
                    {   // 检查条码规则是否存在
                        if (doMainFiles.Length > 1)
                        {
                            throw new BarCodeExplainException(ResManager.LoadKDString("在条码主档中存在多条相同的条码，请指定条码规则。",
                                                  "0011022000003280", SubSystemType.BD));
                        }
                        doDynamicExplain = true;
                    }
                    else
                    {
                        AnalysisBarCode(ctx, barcodeRule, billTypeName, ref ruleEnum, bkBarcode, barcode, doResult, mainFileFormMetaData, billNo, ref exception);
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(exception))
                        {
                            throw new BarCodeExplainException(exception);
                        }
                    }

                    if (doDynamicExplain)
                    {
                        long len = barcode.Length;
                        // 规则ID 级别
                        Dictionary<string, long> rules = GetAllDynamicAnalyRules(ctx, len);

                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(rules) || rules.Count <= 0)
                        {
                            throw new BarCodeExplainException(ResManager.LoadKDString(
                                string.Format(ResManager.LoadKDString("不存在该条码长度【{0}】的动态解析规则，请指定规则的条码长度！", "85de7ffb3f6e496a", SubSystemType.SCM),
                                              len),
                                              "0011022000003172", SubSystemType.BD));
                        }

                        string errorMessage = string.Empty;
                        // Same first-success search over the dynamic rules; on success barcodeRule
                        // holds the rule that matched.
                        foreach (string key in rules.Keys)
                        {
                            barcodeRule = Convert.ToInt64(key);

                            if (barcodeRule == 0)
                            {
                                // 检查条码规则是否存在
                                if (doMainFiles.Length > 1)
                                {
                                    throw new BarCodeExplainException(ResManager.LoadKDString("在条码主档中存在多条相同的条码，请指定条码规则。",
                                                          "0011022000003280", SubSystemType.BD));
                                }
                                throw new BarCodeExplainException(ResManager.LoadKDString("不存在条码主档，请输入条码规则进行动态解析！",
                                                      "0011022000003172", SubSystemType.BD));
                            }
                            AnalysisBarCode(ctx, barcodeRule, billTypeName, ref ruleEnum, bkBarcode, barcode, doResult, mainFileFormMetaData, billNo, ref exception);
                            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(exception))
                            {
                                errorMessage = string.Empty;
                                break;
                            }
                            errorMessage = exception;
                            exception = string.Empty;
                            doResult = new DynamicObject(objType);
                        }
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(errorMessage))
                        {
                            throw new BarCodeExplainException(errorMessage);
                        }
                    }

                    // Reached only after parsing succeeded, since every failure above throws; the
                    // caller gets the suffix rule, its own rule, or the dynamic rule that matched.
                    barcodeRuleID = barcodeRule;

                    stepStop = DateTime.Now;
                    ts = stepStop - stepStart;
                    Logger.Info(ResManager.LoadKDString("BarCodeExplainService ExplainBarCode 动态解析",
                        "8f32ef163bfa4be4", SubSystemType.SCM),
                            string.Format(ResManager.LoadKDString("耗时：{0}秒{1}毫秒", "fbf96293b9284adf", SubSystemType.SCM), ts.Seconds, ts.Milliseconds));

                    stepStart = DateTime.Now;
                    // 非主档解析成功的话，则将解析的结果回写到条码主档里面
                    if (ruleEnum == BarCodeExplainTypeEnum.Rule && !isExistInMainFile && doResult != null)
                    {
                        // Same write-back to the master file as in ExplainBarCode, timed as its
                        // own step.
                        Entity billEntity = mainFileFormMetaData.BusinessInfo.GetEntity("FBillHead");
                        DynamicObject billHeadDO = new DynamicObject(billEntity.DynamicObjectType);

                        foreach (DynamicProperty dyProp in doResult.DynamicObjectType.Properties)
                        {
                            object propValue = dyProp.GetValue(doResult);
                            if (propValue is Int32)
                            {
                                int val = Convert.ToInt32(propValue);
                                if (val == 0) continue;
                            }

                            if (propValue != null)
                            {
                                if (billHeadDO.DynamicObjectType.Properties.Contains(dyProp.Name))
                                {
                                    billHeadDO[dyProp.Name] = propValue;
                                }
                            }
                        }
                        // 条码
                        billHeadDO["BarCode"] = barcode;
                        // 条码规则
                        billHeadDO["BarCodeRule_Id"] = barcodeRule;
                        BarCodeCommonService service = new BarCodeCommonService();
                        service.SaveBarCodeMainFile(ctx, billHeadDO);
                    }

                    stepStop = DateTime.Now;
                    ts = stepStop - stepStart;
                    Logger.Info(ResManager.LoadKDString("BarCodeExplainService ExplainBarCode 回写到条码主档",
                        "f28bc72a470b4966", SubSystemType.SCM),
                            string.Format(ResManager.LoadKDString("耗时：{0}秒{1}毫秒", "fbf96293b9284adf", SubSystemType.SCM), ts.Seconds, ts.Milliseconds));
                }

                stepStart = DateTime.Now;

                // 加载动态对象中绑定的参考对象
                IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                // Same reference loading as ExplainBarCode; doResult is filled in place.
                DynamicObjectCollection objs = new DynamicObjectCollection(objType);
                objs.Add(doResult);
                dbService.LoadReferenceObject(ctx, objs.ToArray(), objType, true);

                stepStop = DateTime.Now;
                ts = stepStop - stepStart;
                Logger.Info(ResManager.LoadKDString("BarCodeExplainService ExplainBarCode Load相关DynamicObject数据",
                    "9410ae5abbea42ca", SubSystemType.SCM),
                        string.Format(ResManager.LoadKDString("耗时：{0}秒{1}毫秒", "fbf96293b9284adf", SubSystemType.SCM), ts.Seconds, ts.Milliseconds));
            }
            catch (BarCodeExplainException ex)
            {
                // The parse error is logged before the result is cleared and the exception
                // rethrown.
                Logger.Info(ResManager.LoadKDString("BarCodeExplainService ExplainBarCode 异常",
                    "7dd3278b9566498c", SubSystemType.SCM), ex.Message ?? "");

                doResult = null;
                throw ex;
            }
            return doResult;
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 是否需要业务对象解析（包含单据编号和序号）
        /// </summary>
        /// <param name="rules"></param>
        /// <returns>true--需要业务对象解析，false--不需要业务对象解析</returns>
        private bool IsMustHaveBillTypeByRule(Queue<BarCodeRuleContent> rules)
        {
            // Returns true as soon as any rule item's barcode property Id is 2 or 3; the order of
            // the items does not matter, and an empty queue gives false. Enumerating the queue
            // does not dequeue, so contents is still whole for SplitBarCode.
            List<int> filterPropIds = new List<int>();
            filterPropIds.Add(2); // 单据编号
            filterPropIds.Add(3); // 序号
            int curId;
            foreach (var rule in rules)
            {
                curId = Convert.ToInt32(rule.BarCodeProperty["Id"]);
                if (filterPropIds.Contains(curId)) return true;
            }
            return false;
        }

        /// <summary>
        /// 根据条码规则编码获取条码规则ID
        /// </summary>
        /// <returns></returns>
        private int GetCodeRuleIdByNumber(Context ctx, string ruleNumber)
        {
            // Looks up the rule FID by its FNUMBER through a bound parameter. The default 0 is
            // returned when no row matches, which the callers treat as no rule.
            string strSQL = "SELECT FID FROM T_BD_BARCODERULE WHERE FNUMBER=@FNumber";
            SqlParam param = new SqlParam("@FNumber", KDDbType.String, ruleNumber);
            return DBUtils.ExecuteScalar<int>(ctx, strSQL, 0, param);
        }

        #region 根据条码规则解析
        /// <summary>
        /// 根据条码规则解析
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="barcodeRule">条码规则</param>
        /// <param name="billTypeName">业务对象标识</param>
        /// <param name="ruleEnum">条码解析类型（ref）</param>
        /// <param name="bkBarcode">备份条码</param>
        /// <param name="barcode">条码</param>
        /// <param name="doResult">条码解析结果包</param>
        /// <param name="mainFileFormMetaData">条码主档的FormMetadata</param>
        /// <param name="billNo">单据编号</param>
        /// <param name="msg">消息文本（ref）</param>
        private void AnalysisBarCode(Context ctx, long barcodeRule, string billTypeName, ref BarCodeExplainTypeEnum ruleEnum, string bkBarcode,
            string barcode, DynamicObject doResult, FormMetadata mainFileFormMetaData, string billNo, ref string msg)
        {
            // 获取条码规则
            BarCodeCommonService commonService = new BarCodeCommonService();
            // Only the first rule returned for this id is used. If no rule is found, nothing is
            // parsed: msg stays empty and ruleEnum keeps its value, so the caller carries on with
            // an empty result.
            DynamicObject doRule = commonService.GetBarCodeRuleById(ctx, barcodeRule).FirstOrDefault();

            if (doRule != null)
            {
                // 检查是否含有分隔符或固定长度的条码属性
                Queue<BarCodeRuleContent> contents = ConvertToBarCodeRuleContent(doRule);
                // contents is ordered by Seq; it is built once, read by the checks below and then
                // consumed by SplitBarCode.
                if (!IsCanDynamicExplain(contents))
                {
                    throw new BarCodeExplainException(ResManager.LoadKDString("条码规则必须有分隔符或固定长度方可进行动态解析！",
                                                  "0011022000003281", SubSystemType.BD));
                }

                // 业务对象的名称(任意业务对象的FormId)
                #region 业务对象中的必填属性
                if (IsMustHaveBillTypeByRule(contents) && !billTypeName.EqualsIgnoreCase("UN_Packaging"))
                {
                    // Bill-bound items (property ids 2 and 3) need a business object id unless it
                    // is UN_Packaging, which skips this check here and skips bill matching in
                    // ExplainSplitBarCode.
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(billTypeName))
                    {
                        throw new BarCodeExplainException(ResManager.LoadKDString("条码规则中包含单据编号和序号时，需要输入业务对象名称方可进行动态解析！",
                                                           "0011022000003282", SubSystemType.BD));
                    }

                    // 是否适用规则于该单据
                    if (!IsAvailableRuleForBill(doRule, billTypeName))
                    {
                        throw new BarCodeExplainException(ResManager.LoadKDString("条码规则不适用于所选业务对象！",
                                                           "0011022000003283", SubSystemType.BD));
                    }
                }
                #endregion

                #region 条码规则解析
                // The RuleType text is parsed into the enum; only the value Rule makes the callers
                // save a master file record.
                ruleEnum = (BarCodeExplainTypeEnum)Enum.Parse(typeof(BarCodeExplainTypeEnum), doRule["RuleType"].ToString());

                // 存储分割后的条码
                Dictionary<BarCodeRuleContent, string> splitBarCodes = new Dictionary<BarCodeRuleContent, string>();

                #region 校验条码
                // A positive CheckNum means the last CheckNum characters are check digits.
                // Example: with CheckNum 1 and "1234567", endCode is "7" and bkBarcode becomes
                // "123456"; the value GetCheckNum returns for "123456" is compared with "7"
                // ignoring case. A mismatch, or a body that is not numeric, rejects the barcode.
                // bkBarcode is a local copy, so the caller's string is not shortened.
                int checkNum = Convert.ToInt32(doRule["CheckNum"]);
                if (checkNum > 0)
                {
                    string endCode = bkBarcode.Substring(bkBarcode.Length - checkNum);
                    bkBarcode = bkBarcode.Substring(0, bkBarcode.Length - checkNum);
                    if (StringUtils.IsNumeric(bkBarcode))
                    {
                        string checkCode = commonService.GetCheckNum(bkBarcode, checkNum);
                        if (!endCode.EqualsIgnoreCase(checkCode))
                        {
                            throw new BarCodeExplainException(ResManager.LoadKDString("该条形码无效！",
                                                   "0011022000003174", SubSystemType.BD));
                        }
                    }
                    else
                    {
                        throw new BarCodeExplainException(ResManager.LoadKDString("该条形码无效！",
                                                   "0011022000003174", SubSystemType.BD));
                    }
                }
                #endregion

                // 解析规则明细中的编码项数
                int codeItemCount = contents.Count(r => r.IsCodeItem);
                // codeItemCount must be taken before this call, because SplitBarCode dequeues
                // every entry and leaves contents empty. bkBarcode is passed by ref and comes back
                // holding whatever the rule did not consume.
                splitBarCodes = SplitBarCode(contents, ref bkBarcode);
                // Success needs a segment for every code item and no leftover text. Example: two
                // fixed-length items of 4 and 3 with no separator split "ABCD123" into "ABCD" and
                // "123" with nothing left, while "ABCD1234" leaves "4" and the split fails.
                if (splitBarCodes.Count == codeItemCount && ObjectUtils.IsNullOrEmptyOrWhiteSpace(bkBarcode))
                {
                    try
                    {
                        // Any exception raised while mapping segments, not only
                        // BarCodeExplainException, is turned into msg, so the dynamic search in
                        // the callers can move on to the next rule.
                        ExplainSplitBarCode(ctx, doResult, mainFileFormMetaData, splitBarCodes, barcode, billTypeName, billNo);
                    }
                    catch (Exception ex)
                    {
                        msg = ex.Message;
                        return;
                    }
                }
                else
                {
                    // The message carries the full barcode, including any suffix, not the trimmed
                    // working copy.
                    msg = string.Format(ResManager.LoadKDString("按照该条码规则无法拆分条形码【{0}】，解析失败！", "0011022000003175", SubSystemType.BD), barcode);
                    return;
                }
                #endregion
            }
        }
        #endregion

        /// <summary>
        /// 获取所有的动态解析规则(Key-规则ID Value-规则级别)
        /// </summary>
        /// <returns>按级别排好序的解析规则</returns>
        private Dictionary<string, long> GetAllDynamicAnalyRules(Context ctx, long iBarCodeLength)
        {
            // Reads every rule with FRULETYPE DynamicExp, FDOCUMENTSTATUS C and the given
            // FBARCODELENGTH, keyed by FID as a string with FLevel as the value. The length is a
            // long formatted into the SQL text, so no quoting is involved.
            Dictionary<string, long> tmpDic = new Dictionary<string, long>();
            string querySQL = string.Format(@"select FID,FNumber,FLevel from T_BD_BARCODERULE
                        Where  FRULETYPE='DynamicExp' AND FDOCUMENTSTATUS='C' AND FBARCODELENGTH={0}", iBarCodeLength);

            using (IDataReader reader = DBUtils.ExecuteReader(ctx, querySQL))
            {
                while (reader.Read())
                {
                    // Dictionary.Add throws ArgumentException if the same FID is read twice.
                    tmpDic.Add(reader["FID"].ToString(), Convert.ToInt64(reader["FLevel"]));
                }
            }

            // The pairs are sorted by ascending FLevel before being copied into the returned
            // dictionary, and the callers try the rules in the order its keys are enumerated;
            // OrderBy is stable, so equal levels keep the reader's order. Example: levels 3, 1, 2
            // come out as 1, 2, 3.
            return tmpDic.OrderBy(o => o.Value).ToDictionary(p => p.Key, o => o.Value);
        }

        /// <summary>
        /// 物料点检装匹配信息查询
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="itemBarCode">条码</param>
        /// <returns>物料编码</returns>
        private string GetItemMatchInfo(Context ctx, string itemBarCode)
        {
            // Maps a barcode segment to a material number through the FMATCHINFO column of the
            // material map entries, using a bound parameter. With no row the default empty string
            // comes back; with several rows ExecuteScalar yields the value from the first row
            // read.
            string strSQL = @"select V2.FNUMBER from t_UN_MATERIALMAPENTRY V1 LEFT JOIN
                        T_BD_MATERIAL V2 ON V1.FMATERIALID=V2.FMATERIALID
                        Where  FMATCHINFO=@FMatchInfo";
            SqlParam param = new SqlParam("@FMatchInfo", KDDbType.String, itemBarCode);
            return DBUtils.ExecuteScalar<string>(ctx, strSQL, string.Empty, param);
        }
        #endregion

        #region 解析条码为JSON字符串
        /// <summary>
        /// 解析条码，并将解析结果序列化为JSON字符串
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="barcode">条码</param>
        /// <param name="barcodeRule">条码规则ID</param>
        /// <param name="billTypeName">业务对象标识</param>
        /// <param name="billNo">单据编号</param>
        /// <returns>解析结果的JSON字符串</returns>
        public string ExplainBarCodeToJsonString(Context ctx, string barcode, long barcodeRule, string billTypeName, string billNo)
        {
            // Uses ExplainBarCode, the cached variant, so parse errors propagate as
            // BarCodeExplainException and no JSON is produced.
            DynamicObject doResult = ExplainBarCode(ctx, barcode, barcodeRule, billTypeName, billNo);
            string jsonString = string.Empty;
            if (!ObjectUtils.IsNullOrEmpty(doResult))
            {
                // The binder is built on the scan metadata because the result has the scan-detail
                // entity's type. OnlyDbProperty is set to false so properties not stored in the
                // database are included, complex-property serialization is switched off, and a
                // fixed culture is set on the binder.
                FormMetadata scanMetaData = (FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_BarCodeScan");
                DcxmlBinder binder = new DynamicObjectDcxmlBinder(scanMetaData.BusinessInfo);
                binder.OnlyDbProperty = false;
                DcJsonSerializer serializer = new DcJsonSerializer(binder);
                serializer.SerializeComplexProperty = false;
                CultureInfo culture = new CultureInfo(2052);
                binder.Culture = culture;
                jsonString = serializer.SerializeToString(doResult, null);
            }
            return jsonString;
        }
        #endregion

        #region 分割条码
        /// <summary>
        /// 分割条码
        /// </summary>
        /// <param name="ruleContents">条码规则的属性</param>
        /// <param name="barcode">条码（ref）</param>
        /// <returns>分割后的每段对应条码属性</returns>
        private Dictionary<BarCodeRuleContent, string> SplitBarCode(Queue<BarCodeRuleContent> ruleContents, ref string barcode)
        {
            // Reads the ordered rule items once, dequeuing each, and cuts the matching text off
            // the front of barcode. Non-code items consume no characters and add no entry. The
            // loop ends when the queue is empty, which also empties the caller's queue.
            Dictionary<BarCodeRuleContent, string> splitBarCodes = new Dictionary<BarCodeRuleContent, string>();

            do
            {
                string splitCode = string.Empty;
                BarCodeRuleContent entry = ruleContents.Dequeue();
                if (entry.IsCodeItem)
                {
                    if (entry.CodeLength == 0)
                    {
                        // A variable-length item ends at its separator. The segment plus one
                        // separator character, where one follows, is removed, e.g. "A01|B02" with
                        // '|' gives "A01" and leaves "B02". A space separator means "none" and
                        // removes nothing extra.
                        splitCode = barcode.Split(entry.Seperator)[0];
                        splitBarCodes.Add(entry, splitCode);
                        // Math.Min caps the removal at the end of the text. Example: "B02" with
                        // '|' splits to "B02", and 3 + 1 = 4 is capped to 3, so barcode becomes
                        // empty and the caller's leftover check passes.
                        int removeIndex = Math.Min(barcode.Length, splitCode.Length + (entry.Seperator.IsNullOrEmptyOrWhiteSpace() ? 0 : 1));
                        if (barcode.Length >= removeIndex)
                        {
                            barcode = barcode.Remove(0, removeIndex);
                        }
                    }
                    else
                    {
                        // A fixed-length item needs at least CodeLength characters left. When
                        // fewer remain, the item is skipped without an entry, which makes the
                        // segment count fall short and the caller report a failed split.
                        if (barcode.Length >= entry.CodeLength)
                        {
                            splitCode = barcode.Substring(0, entry.CodeLength);

                            string barCodeRuleValue = splitCode;

                            // Pad characters are stripped from the padded side. Left-aligned (L):
                            // "AB00" with pad '0' becomes "LAB00", is trimmed to "LAB", then
                            // becomes "AB". Otherwise the value counts as right-aligned: "00AB"
                            // becomes "00ABR", is trimmed to "ABR", then becomes "AB". A segment
                            // made only of pad characters ends as an empty string.
                            if (!entry.AddChar.IsNullOrEmptyOrWhiteSpace())
                            {
                                if (entry.AlignType.EqualsIgnoreCase("L"))
                                {
                                    barCodeRuleValue = ("L" + splitCode).TrimEnd(entry.AddChar);
                                    barCodeRuleValue = barCodeRuleValue.Substring(1);
                                }
                                else
                                {
                                    barCodeRuleValue = (splitCode + "R").TrimStart(entry.AddChar);
                                    barCodeRuleValue = barCodeRuleValue.Substring(0, barCodeRuleValue.Length - 1);
                                }
                            }

                            // The trimmed value is stored, but the removal below uses the
                            // untrimmed segment length, so the full CodeLength is consumed.
                            splitBarCodes.Add(entry, barCodeRuleValue);

                            // The next segment starts after this one and, if a real separator is
                            // set and the barcode goes on, one separator character.
                            int removeIndex = Math.Min(barcode.Length, splitCode.Length + (entry.Seperator.IsNullOrEmptyOrWhiteSpace() ? 0 : 1));
                            // The extra character is skipped by position and is not compared with
                            // the separator. Example: length 3 with '-' on "A01-B" removes 4
                            // characters and leaves "B".
                            if (barcode.Length >= removeIndex)
                            {
                                barcode = barcode.Remove(0, removeIndex);
                            }
                        }
                    }
                }
            }
            while (ruleContents.Count > 0 && ruleContents.Peek() != null);

            return splitBarCodes;
        }
        #endregion

        #region 关于解析条码数据
        /// <summary>
        /// 根据条码规则解析条码
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="doResult">条码解析的BarCodeRule数据包</param>
        /// <param name="mainFileFormMetaData">条码主档的FormMetadata</param>
        /// <param name="splitBarCodes">解析后的每段条码</param>
        /// <param name="barcode">条码</param>
        /// <param name="billTypeName">业务对象标识</param>
        /// <param name="billNo">单据编号</param>
        private void ExplainSplitBarCode(Context ctx, DynamicObject doResult, FormMetadata mainFileFormMetaData, Dictionary<BarCodeRuleContent, string> splitBarCodes,
            string barcode, string billTypeName, string billNo)
        {
            // For each segment, loads the BD_BarCodeItem record of its barcode property to learn
            // which master file field the segment feeds, then handles the segment by the
            // property's Type. Base data and bill types look up records, number and text types
            // copy or scale the segment, and dates are parsed. Errors are thrown and become the
            // msg of AnalysisBarCode.
            BarCodeCommonService commonService = new BarCodeCommonService();
            string barcodeValue = string.Empty;
            bool isChangePre = false;

            foreach (var barCodeRuleContent in splitBarCodes.Keys)
            {
                string splitCode = string.Empty;
                splitBarCodes.TryGetValue(barCodeRuleContent, out splitCode);

                DynamicObject barcodeProperty = barCodeRuleContent.BarCodeProperty;
                DynamicObject barcodeFormater = barCodeRuleContent.Format;

                int barcodePropId = Convert.ToInt32(barcodeProperty["Id"]);
                // IsFChangePre decides, for INT, DECIMAL and TEXT items, whether the segment is
                // scaled by the format value.
                isChangePre = barCodeRuleContent.IsFChangePre;
                // 获取条码属性的类型
                BarCodePropertyTypeEnum type = (BarCodePropertyTypeEnum)Enum.Parse(typeof(BarCodePropertyTypeEnum), Convert.ToString(barcodeProperty["Type"]), true);

                // 对应条码属性名
                DynamicObject propertyData = commonService.LoadBillData(ctx, "BD_BarCodeItem", barcodePropId).FirstOrDefault();
                // BarCodeFieldKey names the master file field; a key that the master file does not
                // have leaves fieldMetaData null.
                string fieldKey = Convert.ToString(propertyData["BarCodeFieldKey"]);
                var fieldMetaData = mainFileFormMetaData.BusinessInfo.GetField(fieldKey);
                // An empty property name means the master file has no field for this item. Text,
                // number and date items still write to doResult under that empty name.
                string barcodePropName = fieldMetaData != null ? fieldMetaData.PropertyName : string.Empty;

                switch (type)
                {
                    // 按文本进行匹配条码
                    case BarCodePropertyTypeEnum.T_MATCHTEXT:
                        // 按文本形式的解析不需要处理
                        break;
                    // 按基础资料进行匹配条码
                    case BarCodePropertyTypeEnum.T_MATCHBASE:
                        {
                            #region 按基础资料
                            // Base data matching needs a real master file field, because the
                            // lookup form comes from the field's definition; a plain Exception is
                            // thrown here, which AnalysisBarCode turns into msg.
                            if (fieldMetaData == null) throw new Exception(
                                string.Format(ResManager.LoadKDString("条码主档中不存在字段:{0}({1})！", "80edfe710d574bd3", SubSystemType.SCM),
                                              propertyData["Name"], propertyData["BarCodeFieldKey"]));

                            // The field must be a BaseDataField, and its LookUpObject form id
                            // decides which base data form the segment is searched in.
                            string baseDataFormId = (fieldMetaData as Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField).LookUpObject.FormId;

                            ExplainSplitBarCodeOfBaseData(ctx, doResult, splitCode, baseDataFormId, barcodePropName);
                            // 序列号基础资料，需要解析其他属性
                            if (baseDataFormId.EqualsIgnoreCase("BD_OverASerialView"))
                            {
                                // ExplainSerialCode fills the material, partner, lot, department,
                                // stock and date fields from the serial master tables, using the
                                // same segment.
                                ExplainSerialCode(ctx, mainFileFormMetaData, doResult, splitCode);
                            }
                            #endregion
                        }
                        break;
                    // 按基础资料固定属性进行匹配条码
                    case BarCodePropertyTypeEnum.F_MATCHBASE:
                        // This type adds nothing to doResult; its segment is split out but not
                        // stored.
                        break;
                    // 按单据字段进行匹配条码
                    case BarCodePropertyTypeEnum.F_MATCHBILL:
                        {
                            #region 按单据字段
                            // 对接包装模式条码解析
                            if (billTypeName.EqualsIgnoreCase("UN_Packaging")) continue;

                            // For UN_Packaging, the continue above skips the rest of this
                            // segment's handling. GetBillData throws when the business object or
                            // the segment is empty; when no bill has that number, the segment is
                            // ignored.
                            DynamicObject doBillInfo = GetBillData(ctx, billTypeName, splitCode);
                            if (doBillInfo != null)
                            {
                                // 获取单据字段对应值
                                DynamicObject doBillSetting = GetPropertyBillSetting(propertyData, billTypeName);
                                // GetPropertyBillSetting either returns the setting for this
                                // business object or throws, and the segment is stored only if the
                                // bill's field value equals it.
                                ExplainSplitBarCodeOfBill(type, doBillSetting, barcodeFormater, billTypeName, splitCode, barcodePropName, doBillInfo, doResult);
                            }
                            #endregion
                        }
                        break;
                    // 按数值转换进行匹配条码
                    case BarCodePropertyTypeEnum.INT:
                    case BarCodePropertyTypeEnum.DECIMAL:
                    case BarCodePropertyTypeEnum.TEXT:
                        // 数值转换
                        if (isChangePre)
                        {
                            // The FormatValue of the item's format is the multiplier;
                            // ConvertNumFormat multiplies the segment by it and stores the product
                            // as text.
                            barcodeValue = Convert.ToString(barcodeFormater["FormatValue"]) == null ? "1" : Convert.ToString(barcodeFormater["FormatValue"]);
                            doResult[barcodePropName] = ConvertNumFormat(barcodeValue, splitCode);
                        }
                        else
                        {
                            // Without scaling, the raw segment text is stored, so INT and DECIMAL
                            // fields receive a string as well.
                            doResult[barcodePropName] = splitCode;
                        }
                        break;
                    case BarCodePropertyTypeEnum.DATE:
                        {
                            #region 按日期
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(splitCode))
                            {
                                try
                                {
                                    // An empty FormatValue falls back to yyyyMMdd. ParseExact
                                    // requires the segment to match the pattern exactly, and an
                                    // empty segment leaves the field untouched.
                                    barcodeValue = ObjectUtils.IsNullOrEmptyOrWhiteSpace(barcodeFormater["FormatValue"]) ? "yyyyMMdd" : Convert.ToString(barcodeFormater["FormatValue"]);
                                    DateTime dateValue = DateTime.ParseExact(splitCode, barcodeValue, CultureInfo.CurrentCulture);
                                    doResult[barcodePropName] = dateValue;
                                }
                                catch (FormatException)
                                {
                                    // The FormatException is rethrown with a readable message,
                                    // which AnalysisBarCode then turns into msg.
                                    throw new BarCodeExplainException(ResManager.LoadKDString("日期格式有误！请检查", "327008c689f84778", SubSystemType.SCM));
                                }
                            }
                            #endregion
                        }
                        break;
                    // 按分隔符进行匹配条码
                    case BarCodePropertyTypeEnum.SEPERATOR:
                        // Separator, fixed-flag, serial-number, packing, serial, unit and spec
                        // items take part in splitting but set no field here.
                        break;
                    // 按预置标示符匹配条码
                    case BarCodePropertyTypeEnum.FixFlag:
                        break;
                    // 按流水号匹配条码
                    case BarCodePropertyTypeEnum.SerialNumber:
                        break;
                    // 按包装数拆分匹配条码
                    case BarCodePropertyTypeEnum.PackingNum:
                        break;
                    // 按序列号匹配条码
                    case BarCodePropertyTypeEnum.V_Serial:
                        break;
                    // 匹配主辅单位换算关系
                    case BarCodePropertyTypeEnum.UnitConvert:
                        break;
                    // 规格型号匹配条码
                    case BarCodePropertyTypeEnum.SSpec:
                        break;
                    case BarCodePropertyTypeEnum.RELATEDFLEXGROUP:
                        // 部门借助为：BD_OPERATORGROUP
                        // 录入人借助为：POS_BDRFLEXSTAFF
                        string bdFlexType = ((Kingdee.BOS.Core.Metadata.FieldElement.RelatedFlexGroupField)fieldMetaData).BDFlexType.FormId;
                        break;
                }
            }
        }

        /// <summary>
        /// 数值转换
        /// 格式化条码属性中的数字部分(由于流程中会涉及到的数量类型都是DECIMAL类型，这里可以直接转换为浮点数)
        /// </summary>
        /// <param name="sFormat">转换格式</param>
        /// <param name="srcValue">原始值</param>
        /// <returns>转换后的值</returns>
        private string ConvertNumFormat(string sFormat, string srcValue)
        {
            // Multiplies the segment by the format value as decimals parsed with the current
            // culture. Example: segment "125" with format "0.01" gives 1.25, returned as "1.25".
            // If either string is empty or white space, srcValue is returned unchanged;
            // non-numeric text makes Convert.ToDecimal throw FormatException, which ends the
            // segment mapping.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(srcValue) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(sFormat))
            {
                srcValue = Convert.ToString(Convert.ToDecimal(srcValue) * Convert.ToDecimal(sFormat));
            }
            return srcValue;
        }

        /// <summary>
        /// 获取单据数据
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="billTypeName">业务对象标识</param>
        /// <param name="splitCode">分割前的条码</param>
        /// <returns>单据数据包DynamicObject</returns>
        private DynamicObject GetBillData(Context ctx, string billTypeName, string splitCode)
        {
            // The segment is treated as a bill number of billTypeName; both must be non-empty, or
            // the "source bill required" error is thrown.
            string billNo = splitCode;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(billTypeName) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(billNo))
            {
                throw new BarCodeExplainException(ResManager.LoadKDString("条码规则中的条码属性指定了单据的对应字段，需要录入源单才能解析条码！",
                                                  "0011022000003176", SubSystemType.BD));
            }
            // 业务对象的单据编号
            FormMetadata billFormMetaData = (FormMetadata)MetaDataServiceHelper.Load(ctx, billTypeName);
            // The filter uses the key of the bill-number field, with quotes doubled in the value.
            // The first matching bill is returned, or null when none exists, read with the
            // uncached Load.
            Kingdee.BOS.Core.Metadata.FieldElement.Field billNoField = billFormMetaData.BusinessInfo.GetBillNoField();

            string strWhere = string.Format("{0} = '{1}' ", billNoField.Key, billNo.Replace("'", "''"));
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(strWhere);
            DynamicObject doBillInfo = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(ctx, billTypeName, null, filter).FirstOrDefault();
            return doBillInfo;
        }

        /// <summary>
        /// 获取单据单据配置
        /// </summary>
        /// <param name="propertyData">条码属性行数据包</param>
        /// <param name="billFormId">业务对象ID</param>
        /// <returns>单据单据配置</returns>
        private DynamicObject GetPropertyBillSetting(DynamicObject propertyData, string billFormId)
        {
            // Looks through the item's per-business-object settings for the one whose
            // BILLFORMID_ID equals billFormId, ignoring case. The result is a setting or an
            // exception: no match among existing settings throws "not applicable", and an empty
            // billFormId or an empty settings list throws "business object name required".
            DynamicObjectCollection settings = null;
            if (propertyData != null)
            {
                settings = propertyData["BD_BARCODEITEMENTRY"] as DynamicObjectCollection;
            }
            bool isValid = false;
            DynamicObject doBillSetting = null;
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(billFormId) && settings.Count > 0)
            {
                string curFormId;
                foreach (DynamicObject setting in settings)
                {
                    curFormId = Convert.ToString(setting["BILLFORMID_ID"]);
                    if (curFormId.EqualsIgnoreCase(billFormId))
                    {
                        isValid = true;
                        doBillSetting = setting;
                        break;
                    }
                }
                // isValid is false only when no setting matched, so this throws for any non-empty
                // list without a match.
                if (!isValid && settings.Count > 0)
                {
                    throw new BarCodeExplainException(ResManager.LoadKDString("条码属性不适用于业务对象名称！", "0011022000003177", SubSystemType.BD));
                }
            }
            if (doBillSetting == null)
            {
                throw new BarCodeExplainException(ResManager.LoadKDString("需录入业务对象名称，方可解析基础资料属性对应条码！", "0011022000003178", SubSystemType.BD));
            }
            return doBillSetting;
        }

        /// <summary>
        /// 解析序列号
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="doResult"></param>
        /// <param name="barcode"></param>
        private void ExplainSerialCode(Context ctx, FormMetadata mainFileFormMetaData, DynamicObject doResult, string barcode)
        {
            // Looks up the serial number by FNUMBER, bound as a parameter and joined to its
            // other-info row, and uses only the first row. Nothing is written when the serial
            // number is unknown.
            string str = @"SELECT T1.FMATERIALID, T2.FSUPPLYID,T2.FPRODUCEDEPTID,T2.FCUSTID,T2.FLOT,T2.FLOT_TEXT AS FLOTTEXT,
    T2.FAUXPROPID,T2.FSTOCKID,T2.FSTOCKLOCID,T2.FINPUTDATE,T2.FPRODUCEDATE
FROM T_BD_SERIALMASTER T1
JOIN T_BD_SERIALMASTEROTHER T2 ON T1.FSERIALID = T2.FSERIALID 
WHERE T1.FNUMBER = @barcode";
            var serialpar = new SqlParam("@barcode", KDDbType.String, barcode);

            DynamicObject doBarcode = DBUtils.ExecuteDynamicObject(ctx, str, null, null, CommandType.Text, serialpar).FirstOrDefault();
            if (!ObjectUtils.IsNullOrEmpty(doBarcode))
            {
                // A zero id means the value is not set; those fields are skipped below, so any
                // values already in doResult stay.
                long fmaterialId = Convert.ToInt64(doBarcode["FMATERIALID"]);
                long fsupplyId = Convert.ToInt64(doBarcode["FSUPPLYID"]);
                long fcustId = Convert.ToInt64(doBarcode["FCUSTID"]);
                long flotId = Convert.ToInt64(doBarcode["FLOT"]);
                long fdeptId = Convert.ToInt64(doBarcode["FPRODUCEDEPTID"]);
                string flotText = Convert.ToString(doBarcode["FLOTTEXT"]);
                DateTime inputDate = Convert.ToDateTime(doBarcode["FINPUTDATE"]);
                DateTime producedDate = Convert.ToDateTime(doBarcode["FPRODUCEDATE"]);
                long fauxpropId = Convert.ToInt64(doBarcode["FAUXPROPID"]);
                long stockId = Convert.ToInt64(doBarcode["FSTOCKID"]);
                long stockLocId = Convert.ToInt64(doBarcode["FSTOCKLOCID"]);
                IMetaDataService metaDataService = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>();

                // 物料
                if (fmaterialId > 0)
                {
                    // For each base data reference, both the _Id value and the loaded object are
                    // set. The object type comes from the master file field's
                    // RefFormDynamicObjectType, so the field must exist as a BaseDataField in the
                    // master file metadata.
                    doResult["MaterialId_Id"] = fmaterialId;
                    var fieldMeta = mainFileFormMetaData.BusinessInfo.GetField("FMaterialId") as Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField;
                    DynamicObject doRefData = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(ctx, fmaterialId, fieldMeta.RefFormDynamicObjectType);
                    doResult["MaterialId"] = doRefData;
                }
                // 供应商
                if (fsupplyId > 0)
                {
                    doResult["SupplierId_Id"] = fsupplyId;
                    var fieldMeta = mainFileFormMetaData.BusinessInfo.GetField("FSupplierId") as Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField;
                    DynamicObject doRefData = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(ctx, fsupplyId, fieldMeta.RefFormDynamicObjectType);
                    doResult["SupplierId"] = doRefData;
                }
                // 客户
                if (fcustId > 0)
                {
                    doResult["CustId_Id"] = fcustId;
                    var fieldMeta = mainFileFormMetaData.BusinessInfo.GetField("FCustId") as Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField;
                    DynamicObject doRefData = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(ctx, fcustId, fieldMeta.RefFormDynamicObjectType);
                    doResult["CustId"] = doRefData;
                }
                // 批号
                if (flotId > 0)
                {
                    // Lot keeps only its id and the text from the serial record; no lot object is
                    // loaded.
                    doResult["Lot_Id"] = flotId;
                    doResult["Lot_Text"] = flotText;
                }
                // 生产部门
                if (fdeptId > 0)
                {
                    doResult["DeptId_Id"] = fdeptId;
                    var fieldMeta = mainFileFormMetaData.BusinessInfo.GetField("FDeptId") as Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField;
                    DynamicObject doRefData = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(ctx, fdeptId, fieldMeta.RefFormDynamicObjectType);
                    doResult["DeptId"] = doRefData;
                }
                // 辅助属性
                if (fauxpropId > 0)
                {
                    // Auxiliary property and stock location are not cast to BaseDataField; their
                    // object type is read from the field's complex property type instead.
                    doResult["AuxPropId_Id"] = fauxpropId;
                    var fieldMeta = mainFileFormMetaData.BusinessInfo.GetField("FAuxPropId");
                    DynamicObjectType propertyType = (DynamicObjectType)((IComplexProperty)fieldMeta.DynamicProperty).ComplexPropertyType;
                    DynamicObject doRefData = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(ctx, fauxpropId, propertyType);
                    doResult["auxpropId"] = doRefData;
                }
                // 仓库
                if (stockId > 0)
                {
                    doResult["StockId_Id"] = stockId;
                    var fieldMeta = mainFileFormMetaData.BusinessInfo.GetField("FStockId") as Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField;
                    DynamicObject doRefData = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(ctx, stockId, fieldMeta.RefFormDynamicObjectType);
                    doResult["StockId"] = doRefData;
                }
                // 仓位
                if (stockLocId > 0)
                {
                    doResult["StockLocId_Id"] = stockLocId;
                    var fieldMeta = mainFileFormMetaData.BusinessInfo.GetField("FStockLocId");
                    DynamicObjectType propertyType = (DynamicObjectType)((IComplexProperty)fieldMeta.DynamicProperty).ComplexPropertyType;
                    DynamicObject doRefData = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(ctx, stockLocId, propertyType);
                    doResult["StockLocId"] = doRefData;
                }
                // 入库日期
                if (Kingdee.BOS.Util.DateTimeFormatUtils.IsValidDate(inputDate))
                {
                    // Dates are written only when DateTimeFormatUtils accepts them as valid.
                    doResult["StockDate"] = inputDate;
                }
                // 生产日期
                if (Kingdee.BOS.Util.DateTimeFormatUtils.IsValidDate(producedDate))
                {
                    doResult["ProductionDate"] = producedDate;
                }
            }
        }

        /// <summary>
        /// 解析基础资料字段属性
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="doResult"></param>
        /// <param name="propertyData"></param>
        /// <param name="splitCode"></param>
        /// <param name="barcodeProperty"></param>
        /// <param name="fieldPropName">字段属性名</param>
        private static void ExplainSplitBarCodeOfBaseDataItem(Context ctx, DynamicObject doResult, DynamicObject propertyData,
            string splitCode, DynamicObject barcodeProperty, string fieldPropName)
        {
            // Searches, through the cache, the base data form named by the property's BaseData
            // Number for a record whose BaseDataItem field equals the segment, with quotes
            // doubled. A null segment searches for an empty string.
            DynamicObject doBD = barcodeProperty["BaseData"] as DynamicObject;

            // 对应基础资料的类型
            string billNoField = Convert.ToString(propertyData["BaseDataItem"]);

            string strWhere = string.Format("{0} = '{1}' ", billNoField, (splitCode ?? string.Empty).Replace("'", "''"));
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(strWhere);
            DynamicObject doData = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper
                .LoadFromCache(ctx, Convert.ToString(doBD["Number"]), null, filter).FirstOrDefault();
            if (doData != null)
            {
                // A match is stored only under a property doResult has, and the matching _Id
                // property, when present, gets the record's Id. No match leaves doResult
                // unchanged.
                if (!fieldPropName.IsNullOrEmptyOrWhiteSpace() && doResult.DynamicObjectType.Properties.Contains(fieldPropName))
                {
                    // 存储解析结果
                    doResult[fieldPropName] = doData;
                    if (doResult[fieldPropName] is DynamicObject)
                    {
                        string keyField = fieldPropName + "_Id";
                        if (doResult.DynamicObjectType.Properties.Contains(keyField))
                        {
                            doResult[keyField] = doData["Id"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 解析基础资料
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="doResult"></param>
        /// <param name="splitCode"></param>
        /// <param name="baseDataType"></param>
        /// <param name="fieldPropName"></param>
        private void ExplainSplitBarCodeOfBaseData(Context ctx, DynamicObject doResult, string splitCode,
            string baseDataType, string fieldPropName)
        {
            // An empty or white-space segment leaves the field as it is.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(splitCode)) return;

            // 基础资料的编码
            FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(ctx, baseDataType);
            // The form's number field is the search column; if the form has FUseOrgID, the search
            // is also limited to the current organization.
            Kingdee.BOS.Core.Metadata.FieldElement.Field billNoField = formMetadata.BusinessInfo.GetBillNoField();
            Kingdee.BOS.Core.Metadata.FieldElement.Field useOrgField = formMetadata.BusinessInfo.GetField("FUseOrgID");
            string pcString = string.Empty;
            string strWhere = string.Empty;
            // 物料查询：包含条码匹配
            if (baseDataType.EqualsIgnoreCase("BD_MATERIAL"))
            {
                // For materials, a map entry whose FMATCHINFO equals the segment supplies the
                // material number to search for; without such an entry, the segment itself is used
                // as the number.
                pcString = GetItemMatchInfo(ctx, splitCode);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(pcString))
                {
                    strWhere = string.Format("{0} = '{1}' ", billNoField.FieldName, pcString.Replace("'", "''"));
                }
                else
                {
                    strWhere = string.Format("{0} = '{1}' ", billNoField.FieldName, splitCode.Replace("'", "''"));
                }
            }
            else
            {
                strWhere = string.Format("{0} = '{1}' ", billNoField.FieldName, splitCode.Replace("'", "''"));
            }
            if (useOrgField != null)
            {
                // The organization comes from the calling context, so the same segment can resolve
                // to different records in different organizations.
                strWhere += string.Format("AND {0} = '{1}' ", useOrgField.FieldName, ctx.CurrentOrganizationInfo.ID);
            }
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(strWhere);
            // Only the first cached match is used.
            DynamicObject doData = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadFromCache(ctx, baseDataType, null, filter).FirstOrDefault();
            if (doData != null)
            {
                if (!fieldPropName.IsNullOrEmptyOrWhiteSpace() && doResult.DynamicObjectType.Properties.Contains(fieldPropName))
                {
                    // 存储解析结果
                    doResult[fieldPropName] = doData;
                    if (doResult[fieldPropName] is DynamicObject)
                    {
                        string keyField = fieldPropName + "_Id";
                        if (doResult.DynamicObjectType.Properties.Contains(keyField))
                        {
                            doResult[keyField] = doData["Id"];
                        }
                    }
                    // 批号增加解析文本
                    if (fieldPropName == "Lot")
                    {
                        // For Lot, the segment text is also kept in Lot_Text alongside the object.
                        doResult[fieldPropName + "_Text"] = splitCode;
                    }
                }
            }
            else
            {
                // An unknown material always fails; the message shows the segment followed by any
                // mapped number.
                if (baseDataType.EqualsIgnoreCase("BD_MATERIAL"))
                {
                    throw new BarCodeExplainException(ResManager.LoadKDString(
                                                    string.Format(ResManager.LoadKDString("条形码解析失败！基础资料【{0}】的值【{1}】不存在！", "aa4e7c440de24d1e", SubSystemType.SCM), formMetadata.Name, splitCode + pcString),
                                                    "0011022000003179", SubSystemType.BD));
                }
                else
                {
                    // 清空解析结果
                    if (DynamicObjectUtils.Contains(doResult, fieldPropName) && DynamicObjectUtils.Contains(doResult, fieldPropName + "_Id"))
                    {
                        // For other base data a miss is not an error: Lot keeps the segment as
                        // text, and any other field is reset to null and id 0, provided doResult
                        // has both properties.
                        if (fieldPropName == "Lot")
                        {
                            doResult[fieldPropName + "_Text"] = splitCode;
                        }
                        else
                        {
                            doResult[fieldPropName] = null;
                            doResult[fieldPropName + "_Id"] = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 解析单据字段属性
        /// </summary>
        /// <param name="type"></param>
        /// <param name="billSetting"></param>
        /// <param name="barcodeFormater"></param>
        /// <param name="billName"></param>
        /// <param name="splitCode"></param>
        /// <param name="barcodePropName"></param>
        /// <param name="doBillInfo"></param>
        /// <param name="doResult"></param>
        private void ExplainSplitBarCodeOfBill(BarCodePropertyTypeEnum type, DynamicObject billSetting,
            DynamicObject barcodeFormater, string billName, string splitCode, string barcodePropName, DynamicObject doBillInfo, DynamicObject doResult)
        {
            // FieldKey from the item's bill setting selects which bill property is compared with
            // the segment. The first property, in the bill type's order, whose name occurs inside
            // FieldKey is taken; e.g. FieldKey "FSupplierId" matches a property named
            // "SupplierId".
            string fieldKey = Convert.ToString(billSetting["FieldKey"]);
            string curFieldKey = string.Empty;
            string singleFieldValue = string.Empty;
            bool isValid = false;

            foreach (DynamicProperty prop in doBillInfo.DynamicObjectType.Properties)
            {
                if (fieldKey.Contains(prop.Name))
                {
                    curFieldKey = prop.Name;
                    break;
                }
            }
            // A referenced object is compared through its ToString text. An entry collection is
            // never compared, so isValid stays false. A plain value is compared as text ignoring
            // case, and null never matches.
            if (doBillInfo[curFieldKey] is DynamicObject) // 基础资料的情况
            {
                singleFieldValue = Convert.ToString(doBillInfo[curFieldKey]);
                isValid = singleFieldValue.EqualsIgnoreCase(splitCode);
            }
            else if (doBillInfo[curFieldKey] is DynamicObjectCollection) // 分录的情况
            {
            }
            else // 单股值的情况
            {
                if (doBillInfo[curFieldKey] != null)
                {
                    singleFieldValue = Convert.ToString(doBillInfo[curFieldKey]);
                    isValid = singleFieldValue.EqualsIgnoreCase(splitCode);
                }
            }

            // Only a match for F_MATCHBILL stores the segment, and only under a property doResult
            // has.
            if (type == BarCodePropertyTypeEnum.F_MATCHBILL && isValid)
            {
                // 存储解析结果
                if (!barcodePropName.IsNullOrEmptyOrWhiteSpace() && doResult.DynamicObjectType.Properties.Contains(barcodePropName))
                {
                    doResult[barcodePropName] = splitCode;
                }
            }
        }

        /// <summary>
        /// 检查规则是否适用于该单据
        /// </summary>
        /// <param name="doRule"></param>
        /// <param name="billName"></param>
        /// <returns></returns>
        private bool IsAvailableRuleForBill(DynamicObject doRule, string billName)
        {
            // Returns true when any bill entry of the rule has a BillId_Id equal to billName,
            // ignoring case; a rule with no bill entries applies to no business object.
            bool isAvailable = false;
            // 检查规则声明中包含该单据
            DynamicObjectCollection billSettings = doRule["BD_BARCODERULEENTRYToBill"] as DynamicObjectCollection;
            string curFormId;
            foreach (DynamicObject setting in billSettings)
            {
                curFormId = Convert.ToString(setting["BillId_Id"]);
                if (curFormId.EqualsIgnoreCase(billName))
                {
                    isAvailable = true;
                    break;
                }
            }
            return isAvailable;
        }
        #endregion

        #region 规则解析条码->BarCodeRuleContent

        /// <summary>
        /// 将条码规则的字段转换为条码规则操作数
        /// </summary>
        /// <param name="doRule"></param>
        /// <returns></returns>
        private Queue<BarCodeRuleContent> ConvertToBarCodeRuleContent(DynamicObject doRule)
        {
            // Turns each rule entry row into a BarCodeRuleContent and queues the items by
            // ascending Seq, which is the order in which SplitBarCode reads the barcode.
            Queue<BarCodeRuleContent> resultQueue = new Queue<BarCodeRuleContent>();
            List<BarCodeRuleContent> barContents = new List<BarCodeRuleContent>();
            DynamicObjectCollection rules = doRule["BD_BARCODERULEENTRY"] as DynamicObjectCollection;

            BarCodeRuleContent barCont = null;
            foreach (DynamicObject rule in rules)
            {
                string addChar = Convert.ToString(rule["AddChar"]);
                // Blank pad and separator settings become a space, which the later checks treat as
                // no value. Convert.ToChar needs a string of exactly one character, so a longer
                // setting throws FormatException.
                addChar = ObjectUtils.IsNullOrEmptyOrWhiteSpace(addChar) ? " " : addChar;

                string seperator = Convert.ToString(rule["Seperator"]);
                seperator = ObjectUtils.IsNullOrEmptyOrWhiteSpace(seperator) ? " " : seperator;

                barCont = new BarCodeRuleContent()
                {
                    Seq = Convert.ToInt32(rule["Seq"]),
                    BarCodeProperty = rule["BarCodePropertyId"] as DynamicObject,
                    CodeLength = Convert.ToInt32(rule["Length"]),
                    ProjectValue = Convert.ToString(rule["ProjectValue"]),
                    AddChar = Convert.ToChar(addChar),
                    AlignType = Convert.ToString(rule["AlignType"]),
                    IsCodeItem = Convert.ToBoolean(rule["CodeItem"]),
                    IsSumItem = Convert.ToBoolean(rule["SumItem"]),
                    Seperator = Convert.ToChar(seperator),
                    Note = Convert.ToString(rule["Note"]),
                    Format = rule["Format"] as DynamicObject,
                    IsFIsPCMatch = Convert.ToBoolean(rule["FIsPCMatch"]),
                    IsFChangePre = Convert.ToBoolean(rule["FChangePre"])
                };
                barContents.Add(barCont);
            }

            // OrderBy is stable, so entries with equal Seq keep their row order.
            foreach (var item in barContents.OrderBy(r => r.Seq))
            {
                resultQueue.Enqueue(item);
            }
            return resultQueue;
        }

        /// <summary>
        /// 检查是否可以进行动态解析
        /// </summary>
        /// <param name="rules">条码规则项</param>
        /// <returns></returns>
        private bool IsCanDynamicExplain(Queue<BarCodeRuleContent> rules)
        {
            // Finds the highest Seq among code items; a rule with no code items makes Max throw
            // InvalidOperationException, which is not a BarCodeExplainException.
            int maxSeq = rules.Where(p => p.IsCodeItem).Max(t => t.Seq);
            foreach (var item in rules)
            {
                int curSeq = item.Seq;
                // A variable-length code item without a separator has no end marker, so only the
                // last code item may be like that. Example: Seq 1 with length 0 and Seq 2 with
                // length 4, both without a separator, give false; giving Seq 1 a '|' separator, or
                // making the variable item Seq 2, gives true.
                if (item.Seperator.IsNullOrEmptyOrWhiteSpace() && curSeq != maxSeq && item.IsCodeItem && item.CodeLength == 0)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
