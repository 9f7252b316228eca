/*
 * Builds barcode numbers for a batch of bill entities from rule rows in T_BD_BARCODERULE and
 * T_BD_BARCODERULEENTRY. It can add check digits and a rule-code suffix, and can split item codes
 * into box codes. GetResultByCodeRule drives the run: it loads rule items (LoadCodeRules,
 * BuildCodeItem), concatenates their values and expands flow numbers (CreateBarCodeNum), then for
 * BitchMainComp rules and box codes queues INSERT text per barcode in doBarcodeCollSql
 * (GetMainData, GetBoxMainData, GetPackInfoSQL). UpdateMainData_New2 then removes barcodes already
 * in T_BD_BARCODEMAIN and SaveBarCodeMainFiles_new runs the rest in the same transaction. Instance
 * fields carry rule settings, master-file metadata and the SQL queue between these calls, so
 * InitCodeRuleData must come first and InitMainInfo must come before GetMainData. Separate public
 * methods fill and clear the print pool T_BD_BARCODEPOOL.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.App.Core.BarCodeItem;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.Contracts;
using System.Transactions;

namespace Kingdee.K3.BD.BarCode.App.Core.BarCodeItem
{
    /// <summary>
    /// 条码生成器
    /// </summary>
    public class BarCoder
    {
        #region 成员变量
        /// <summary>
        /// Items of the rule passed to GetResultByCodeRule, in FSEQ order; only LoadCodeRules with
        /// type 0 replaces this list, so per-entity and box rules never overwrite it.
        /// </summary>
        private List<CommonCodeItem> _codeItems;    //条码规则明细集合
        private List<CommonCodeItem> _boxCodeItems;    //条码规则明细集合
        private Context _context = null;    //上下文
        private long _sruleId = 0;  //规则主键
        private long _sBoxRuleId = 0;  //箱码规则主键
        /// <summary>
        /// Check-digit count, rule-code flag and rule number come in three slots filled by
        /// GetCheckNum: plain names for type 0 (the main rule), the New names for type 1 (a rule
        /// set on the entity) and the Box names for any other type (the box rule).
        /// </summary>
        private int _ichecknum = 0;    //需要产生的校验位数
        private int _ichecknumNew = 0;    //需要产生的校验位数
        private int _ichecknumBox = 0;    //需要产生的校验位数
        private bool _isRuleCode = false;   //是否启用规则码
        private bool _isRuleCodeNew = false;   //是否启用规则码
        private bool _isRuleCodeBox = false;   //是否启用规则码
        private string _sRuleNumber = string.Empty; //当前规则编码
        private string _sRuleNumberNew = string.Empty; //当前规则编码
        private string _sRuleNumberBox = string.Empty; //当前规则编码
        protected ExtendedDataEntity[] _entitys = null;
        protected BusinessInfo _billInfo = null;
        /// <summary>
        /// Barcodes that UpdateMainData_New2 found already present in T_BD_BARCODEMAIN; their
        /// queued SQL is dropped and the list is returned to the caller as ExistedNumbers.
        /// </summary>
        private List<string> existedNumbers = new List<string>();//条码已存在的编码
        #endregion

        #region 自动编码生成
        /// <summary>
        /// Returns, for each entity by its index in barCodeDataEntity, the generated item codes
        /// (CodeNumbers) and a map from box code to the item codes it holds (BoxContrastNumbers),
        /// where the key "" holds loose codes. An empty rule ends the run early with AllDataRight
        /// false and an error text; any exception rolls the transaction back and is rethrown.
        /// </summary>
        public BarCodeCreateResult GetResultByCodeRule(Context ctx, BusinessInfo billInfo, long sRuleId, ExtendedDataEntity[] barCodeDataEntity)
        {
            BarCodeCreateResult result = new BarCodeCreateResult();
            List<KeyValuePair<int, List<string>>> codeNumbers = new List<KeyValuePair<int, List<string>>>();
            List<KeyValuePair<int, Dictionary<string, List<string>>>> boxcodeNumbers = new List<KeyValuePair<int, Dictionary<string, List<string>>>>();
            List<KeyValuePair<int, DynamicObject[]>> boxdynamicObjects = null;

            result.AllDataRight = true;
            result.ErrInfo = string.Empty;

            // Must run before LoadCodeRules, because BuildCodeItem and the SQL helpers read
            // _context and _billInfo, which this call sets.
            InitCodeRuleData(ctx, billInfo, sRuleId, barCodeDataEntity);
            //避免并发创建条码出现重复条码
            BarCodeCommonServiceHelper.RepairBarCodeSeq(ctx);
            // Rule loading, sequence allocation and the final batch insert all run in one required
            // transaction, so a failure anywhere leaves no master or packaging rows behind.
            using (SessionScope ss = new SessionScope())
            {
                using (KDTransactionScope tx = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    try
                    {
                        // Type 0 fills _codeItems directly; the return value is not needed here.
                        LoadCodeRules(0,sRuleId);
                        // Nothing has been queued at this point, so completing the scope only ends
                        // it; the caller gets no CodeNumbers.
                        if (_codeItems == null || _codeItems.Count() < 1)
                        {
                            result.AllDataRight = false;
                            result.ErrInfo = ResManager.LoadKDString("当前规则没有设置参与编码的属性项！", "0011022000003198", SubSystemType.BD);
                            tx.Complete();
                            return result;
                        }

                        string strChkNum = string.Empty;
                        //是否启用规则码+检验位数
                        GetCheckNum(ctx, sRuleId,0);
                        bool isEffectMainFiles = false;
                        // Master-file metadata is loaded only when some rule needs master rows;
                        // isEffectMainFiles records that it has been loaded, so later entities do
                        // not load it again.
                        bool isMainComp = IsMainComp(sRuleId);
                        if (isMainComp)
                        {
                            InitMainInfo();
                            isEffectMainFiles = true;
                        }

                        // The same index keys the entries of codeNumbers and boxcodeNumbers, so
                        // the caller can pair both lists with the input entity at that position.
                        int codeIndex = 0;
                        List<string> BarNumber = new List<string>();
                        // Holds the finished codes of the current entity only; it is copied into
                        // the result and cleared at the end of each pass.
                        List<string> dealBarCodeNumbers = new List<string>();
                        List<string> BoxBarNumber = new List<string>();
                        List<string> boxdealBarCodeNumbers = new List<string>();
                        BarCodeCommonService commonService = new BarCodeCommonService();

                        foreach (ExtendedDataEntity entity in barCodeDataEntity)
                        {
                            var existedRuleItemFlag = false;
                            var existedNumber = 0;
                            var existedIsRuleCode = false;
                            var existedNumberRule = string.Empty;
                            var existedDt = false;
                            DynamicObject comEntity = entity.DataEntity;
                            long barcoderuleId = 0;
                            // The property check keeps entity types without a rule column from
                            // failing; those entities always use the main rule.
                            if (comEntity.DynamicObjectType.Properties.Contains("BARCODERULE_Id"))
                            {
                                barcoderuleId = comEntity["BARCODERULE_Id"] != null ? Convert.ToInt64(comEntity["BARCODERULE_Id"]) : 0;
                            }
                            // A rule id equal to sRuleId, or 0, reuses the items already loaded
                            // for the main rule instead of querying them again.
                            if (barcoderuleId != 0 && barcoderuleId != sRuleId)
                            {
                                existedRuleItemFlag = true;
                            }
                            if (existedRuleItemFlag)
                            {
                                // Type 1 returns a fresh list, leaving _codeItems untouched for
                                // the next entities.
                                var items = LoadCodeRules(1, barcoderuleId);
                                if (items == null || items.Count() < 1)
                                {
                                    result.AllDataRight = false;
                                    result.ErrInfo = ResManager.LoadKDString("当前规则没有设置参与编码的属性项！", "0011022000003198", SubSystemType.BD);
                                    result.CodeNumbers = new List<KeyValuePair<int, List<string>>>();
                                    tx.Complete();
                                    return result;
                                }
                                GetCheckNum(ctx, barcoderuleId, 1);
                                // The slot values are copied into locals because the slot fields
                                // are reloaded for each entity and the box step below reuses the
                                // same locals.
                                existedNumber = _ichecknumNew; existedIsRuleCode = _isRuleCodeNew; existedNumberRule = _sRuleNumberNew;
                                existedDt = IsMainComp(barcoderuleId);//是否批量创建主档
                                if (existedDt && !isEffectMainFiles)
                                {
                                    InitMainInfo();
                                    isEffectMainFiles = true;
                                }
                                //获取条码信息
                                CreateBarCodeNum(entity, items, out BarNumber);
                            }
                            else
                            {
                                existedNumber = _ichecknum; existedIsRuleCode = _isRuleCode; existedNumberRule = _sRuleNumber;
                                //获取条码信息
                                CreateBarCodeNum(entity, _codeItems, out BarNumber);
                            }
                            //检验位处理
                            foreach (string number in BarNumber)
                            {
                                strChkNum = string.Empty;
                                // A check digit is added only when the rule asks for one and
                                // commonService.isNumStr accepts the code. The result is code +
                                // check digit, plus "<" + rule number + ">" when the rule-code
                                // flag is on.
                                if (existedNumber > 0 && commonService.isNumStr(number))
                                {
                                    strChkNum = commonService.GetCheckNum(number, existedNumber);
                                }

                                //规则码 编码+检验位+校验规则码
                                if (existedIsRuleCode)
                                    dealBarCodeNumbers.Add(number + strChkNum + "<" + existedNumberRule + ">");
                                else
                                    dealBarCodeNumbers.Add(number + strChkNum);
                            }

                            //增加GS1-128之后，处理主档数据最好放在存储之前
                            if (existedRuleItemFlag)
                            {
                                if (existedDt)
                                    GetMainData(entity, dealBarCodeNumbers, barcoderuleId);
                            }
                            else
                            {
                                if (isMainComp)
                                    GetMainData(entity, dealBarCodeNumbers, sRuleId);
                            }
                            //处理箱码
                            long barcodeboxruleId = 0;
                            // A box rule id read the same way as the item rule id; 0 when the
                            // column is absent or null.
                            if (comEntity.DynamicObjectType.Properties.Contains("BARCODEBOXRULE_Id"))
                            {
                                barcodeboxruleId = comEntity["BARCODEBOXRULE_Id"] != null ? Convert.ToInt64(comEntity["BARCODEBOXRULE_Id"]) : 0;
                            }
                            var field = _billInfo.GetField("FCREATEBOXNUMBER");
                            // FCREATEBOXNUMBER is read for every entity; it also gives the
                            // box-code count inside CreateBarCodeNum when isBox is true.
                            var createBoxNumber = Convert.ToInt32(BarCodeCommonService.GetFieldValueFromEntity(field, entity.DataEntity));
                            // Box codes are made only when the entity asks for at least one box. A
                            // box rule of 0 gives the entity no box codes.
                            BoxBarNumber = new List<string>();
                            if (createBoxNumber > 0)
                            {
                                // When boxes are requested but no box rule is set, BoxBarNumber
                                // stays empty, the loop below adds nothing, and the entity's codes
                                // end up loose.
                                if (barcodeboxruleId != 0)
                                {
                                    var items = LoadCodeRules(1, barcodeboxruleId);
                                    if (items == null || items.Count() < 1)
                                    {
                                        result.AllDataRight = false;
                                        result.ErrInfo = ResManager.LoadKDString("当前包装条码规则没有设置参与编码的属性项！", "0011022000003198", SubSystemType.BD);
                                        result.CodeNumbers = new List<KeyValuePair<int, List<string>>>();
                                        tx.Complete();
                                        return result;
                                    }
                                    // Slot 2 is filled here, and its values replace the item
                                    // rule's check-digit settings in the locals for the box codes.
                                    GetCheckNum(ctx, barcodeboxruleId, 2);
                                    existedNumber = _ichecknumBox; existedIsRuleCode = _isRuleCodeBox; existedNumberRule = _sRuleNumberBox;
                                    // Box codes always get master rows, so the master-file
                                    // metadata is loaded here too when no rule has needed it yet.
                                    if (!isEffectMainFiles)
                                    {
                                        InitMainInfo();
                                        isEffectMainFiles = true;
                                    }
                                    // isBox makes CreateBarCodeNum take the count from
                                    // FCREATEBOXNUMBER instead of FCREATENUMBER.
                                    CreateBarCodeNum(entity, items, out BoxBarNumber, true);
                                }

                                // Box codes get the same check-digit and rule-code suffix
                                // treatment as item codes, but with the box rule's settings.
                                foreach (string number in BoxBarNumber)
                                {
                                    strChkNum = string.Empty;
                                    if (existedNumber > 0 && commonService.isNumStr(number))
                                    {
                                        strChkNum = commonService.GetCheckNum(number, existedNumber);
                                    }
                                    if (existedIsRuleCode)
                                        boxdealBarCodeNumbers.Add(number + strChkNum + "<" + existedNumberRule + ">");
                                    else
                                        boxdealBarCodeNumbers.Add(number + strChkNum);
                                }
                            }



                            // With box codes, GetBoxMainData assigns item codes to boxes and
                            // queues box and packaging SQL. Without them the entity still gets one
                            // entry, under the empty key, holding all its item codes as loose.
                            if (boxdealBarCodeNumbers.Count() > 0)
                            {
                                var dtBarCodeNumber = GetBoxMainData(ctx, entity, boxdealBarCodeNumbers, dealBarCodeNumbers, barcodeboxruleId);
                                boxcodeNumbers.Add(new KeyValuePair<int, Dictionary<string, List<string>>>(codeIndex, dtBarCodeNumber));
                            }
                            else
                            {
                                var dtBarCodeNumber = new Dictionary<string, List<string>>();
                                dtBarCodeNumber.Add("", new List<string>(dealBarCodeNumbers));
                                boxcodeNumbers.Add(new KeyValuePair<int, Dictionary<string, List<string>>>(codeIndex, dtBarCodeNumber));
                            }

                            // A copy is stored because dealBarCodeNumbers is cleared right after
                            // for the next entity.
                            codeNumbers.Add(new KeyValuePair<int, List<string>>(codeIndex, new List<string>(dealBarCodeNumbers)));
                            dealBarCodeNumbers.Clear();
                            boxdealBarCodeNumbers.Clear();
                            codeIndex++;

                        }
                        string strUpdateBarCodeMainError = string.Empty;
                        // Queued SQL exists only when master-file metadata was loaded, since only
                        // GetMainData and GetBoxMainData add to doBarcodeCollSql.
                        if ((isEffectMainFiles && doBarcodeCollSql != null && doBarcodeCollSql.Count() > 0))
                        {
                            // Barcodes already in T_BD_BARCODEMAIN are removed from the queue
                            // first. A box code's key also carries its packaging SQL, so an
                            // existing box code drops both its master row and its packaging rows.
                            SaveBarCodeMainFiles_new(ctx, UpdateMainData_New2(doBarcodeCollSql));
                        }
                        // The result lists are filled only on this successful path; ExistedNumbers
                        // tells the caller which generated codes were not inserted.
                        tx.Complete();
                        result.CodeNumbers = codeNumbers;                  //获取生成的条码
                        result.BoxContrastNumbers = boxcodeNumbers;        //获取生成的箱码
                        result.ExistedNumbers = existedNumbers;     //条码已存在的
                    }
                    catch (Exception ex)
                    {
                        // The scope is disposed without Complete, so the transaction rolls back,
                        // and the exception goes on to the caller after being logged.
                        Logger.Info("BarCoder GetResultByCodeRule", string.Format(ResManager.LoadKDString("生成条码错误:{0}", "c5996434725745c5", SubSystemType.KDC), ex.Message));
                        tx.Dispose();
                        throw ex;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 初始化规则信息
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="sRuleId">规则ID</param>
        private void InitCodeRuleData(Context ctx, BusinessInfo billInfo, long sRuleId, ExtendedDataEntity[] barCodeDataEntity)
        {
            // Only _ichecknum is reset here; the rule-code flag, the rule number and the other
            // slots keep their values until GetCheckNum finds a rule row.
            _context = ctx;
            _sruleId = sRuleId;
            _entitys = barCodeDataEntity;
            _ichecknum = 0;
            _billInfo = billInfo;
        }
        /// <summary>
        /// 获取校验位数
        /// </summary>
        /// <param name="sRuleId">规则ID</param>
        private void GetCheckNum(Context ctx, long ruleId, int type)
        {
            // The type picks the slot: 0 for the main rule, 1 for an entity's own rule, any other
            // value for the box rule. If several rows came back, the last one read would win; with
            // no row the slot keeps its old values.
            string sql = string.Format(" SELECT FCHECKNUM,FIsRuleCode,FNUMBER FROM T_BD_BARCODERULE WHERE FID = {0} ", ruleId);
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    if (type == 0)
                    {
                        _ichecknum = Convert.ToInt32(reader["FCHECKNUM"]);
                        // FIsRuleCode is compared as text, so only the value "1" enables the
                        // rule-code suffix.
                        _isRuleCode = Convert.ToString(reader["FIsRuleCode"]).Equals("1");
                        _sRuleNumber = Convert.ToString(reader["FNUMBER"]);
                    }
                    else if (type == 1)
                    {
                        _ichecknumNew = Convert.ToInt32(reader["FCHECKNUM"]);
                        _isRuleCodeNew = Convert.ToString(reader["FIsRuleCode"]).Equals("1");
                        _sRuleNumberNew = Convert.ToString(reader["FNUMBER"]);
                    }
                    else
                    {
                        _ichecknumBox = Convert.ToInt32(reader["FCHECKNUM"]);
                        _isRuleCodeBox = Convert.ToString(reader["FIsRuleCode"]).Equals("1");
                        _sRuleNumberBox = Convert.ToString(reader["FNUMBER"]);
                    }
                }
            }
        }
        /// <summary>
        /// 是否启用规则码
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        private bool IsRuleCode(Context ctx, long ruleId)
        {
            // "0" is passed as the fallback value, so a rule with no row reads as not enabled.
            string sql = string.Format(" SELECT FIsRuleCode FROM T_BD_BARCODERULE WHERE FID = {0} ", ruleId);
            return DBUtils.ExecuteScalar<string>(ctx, sql, "0").Equals("1");           
        }
        /// <summary>
        /// 加载编码规则
        /// </summary>
        private List<CommonCodeItem> LoadCodeRules(int type, long ruleId)
        {
            // Type 0 resets _codeItems and returns it; any other type builds and returns a
            // separate list. Rows are entry lines of the rule that take part in the code
            // (FCODEITEM = '1'), in FSEQ order. The INNER JOIN drops entries whose property item
            // is missing, and the LEFT JOIN leaves the format value null when no format is set.
            if (type == 0)
                _codeItems = new List<CommonCodeItem>();
            var codeItems = new List<CommonCodeItem>();
            StringBuilder strSQL = new StringBuilder();
            strSQL.AppendLine("SELECT TRE.FSEQ,TRE.FBARCODEPROPERTYID,TRE.FLENGTH,TRE.FFORMAT,TRE.FPROJECTVALUE,");
            strSQL.AppendLine("TRE.FADDCHAR,TRE.FALIGNTYPE,TRE.FSEPERATOR,TRE.FCODEITEM,TRE.FSUMITEM,");
            strSQL.AppendLine("TR.FCHECKNUM,TR.FID,");
            strSQL.AppendLine("TI.FTYPE,");
            strSQL.AppendLine("TI.FBARCODEFIELDKEY AS FFIELDKEY,");
            strSQL.AppendLine("TIF.FFORMATVALUE AS FFORMATNUMBER");
            strSQL.AppendLine("FROM T_BD_BARCODERULEENTRY TRE LEFT JOIN T_BD_BARCODERULE TR ON TRE.FID = TR.FID");
            strSQL.AppendLine("INNER JOIN T_BD_BARCODEITEM TI ON TRE.FBARCODEPROPERTYID = TI.FID");
            strSQL.AppendLine("LEFT JOIN T_BD_BARCODEITEMFORMAT TIF ON TRE.FFORMAT = TIF.FID");
            strSQL.AppendFormat("WHERE TR.FID = {0} ", ruleId); //ruleId
            strSQL.AppendFormat("AND TRE.FCODEITEM = '1' ");
            strSQL.AppendLine("ORDER BY TRE.FSEQ");

            // The query runs with _context, so InitCodeRuleData must have run before this call.
            DataTable dt = DBUtils.ExecuteDataSet(_context, strSQL.ToString()).Tables[0];
            foreach (DataRow row in dt.Rows)
            {
                if (type == 0)
                {
                    _codeItems.Add(this.BuildCodeItem(row));
                }
                else
                {
                    codeItems.Add(this.BuildCodeItem(row));
                }
            }
            if (type == 0)
                return _codeItems;
            else
                return codeItems;
        }

        /// <summary>
        /// 条码编码属性项构造器
        /// </summary>
        /// <param name="reader"></param>
        private CommonCodeItem BuildCodeItem(DataRow reader)
        {
            // Maps one rule entry row to a code item by its FTYPE, compared in upper case, then
            // copies the common settings from the row. An FTYPE not listed here gives null.
            if (reader == null || reader["FTYPE"] == null)
            {
                return null;
            }
            CommonCodeItem item;
            string strType = reader["FTYPE"].ToString();
            switch(strType.ToUpper())
            {
                // BILLTEXT, CONST, NUMBER, SEQ and BOOLE all read a bill field named by FFIELDKEY;
                // a null key gives "" here but "0" for BOOLE.
                case "BILLTEXT":
                    item = new BillFieldCodeItem(reader["FFIELDKEY"] is DBNull ? "" : reader["FFIELDKEY"].ToString());
                    break;

                case "CONST":
                    item = new BillFieldCodeItem(reader["FFIELDKEY"] is DBNull ? "" : reader["FFIELDKEY"].ToString());
                    break;

                case "DATETIME":
                    item = new DateFieldCodeItem(reader["FFIELDKEY"] is DBNull ? "" : reader["FFIELDKEY"].ToString());
                    break;

                case "NUMBER":
                    item = new BillFieldCodeItem(reader["FFIELDKEY"] is DBNull ? "" : reader["FFIELDKEY"].ToString());
                    break;

                case "SEQ":
                    item = new BillFieldCodeItem(reader["FFIELDKEY"] is DBNull ? "" : reader["FFIELDKEY"].ToString());
                    break;

                // Base-data, base-data-item and assistant items get the context and bill info as
                // well as the field key.
                case "BASEDATA":
                    item = new BaseDataCodeItem(_context, reader["FFIELDKEY"] is DBNull ? "" : reader["FFIELDKEY"].ToString(), _billInfo);
                    break;

                case "BASEDATAITEM":
                    item = new BaseDataItemCodeItem(_context, reader["FFIELDKEY"] is DBNull ? "" : reader["FFIELDKEY"].ToString(), _billInfo);
                    break;

                case "ASSISTANTDATA":
                    item = new AssistantCodeItem(_context, reader["FFIELDKEY"] is DBNull ? "" : reader["FFIELDKEY"].ToString(), _billInfo);
                    break;

                case "OTHER":
                    item = new RelatedFlexCodeItem(_context, reader["FFIELDKEY"] is DBNull ? "" : reader["FFIELDKEY"].ToString());
                    break;

                // MANUALENTRY and REGCHAR insert the literal text stored in FPROJECTVALUE.
                case "MANUALENTRY":
                    item = new ConstCodeItem(reader["FPROJECTVALUE"] is DBNull ? "" : reader["FPROJECTVALUE"].ToString());
                    break;

                case "REGCHAR":
                    item = new ConstCodeItem(reader["FPROJECTVALUE"] is DBNull ? "" : reader["FPROJECTVALUE"].ToString());
                    break;

                case "NOWDATE":
                    // The current time is formatted when the item is built, using the item's
                    // format string; with no format, an empty format string is used, which gives
                    // the general date-time pattern.
                    item = new ConstCodeItem(DateTime.Now.ToString(reader["FFORMATNUMBER"] is DBNull ? "" : reader["FFORMATNUMBER"].ToString()));
                    break;

                case "DAYOFYEAR":
                    // Day of year from 1 to 366, not padded here; the 32nd day gives "32".
                    int day = DateTime.Now.DayOfYear;
                    item = new ConstCodeItem(day.ToString());
                    break;

                // Every flow type starts at seed 1 with increment 1. Its Type later selects the
                // date prefix of the flow key in CreateBarCodeNum: YEAR, MONTH or DATE, while
                // LOWNO adds no prefix.
                case "FLOWYEAR":
                    item = new FlowNoCodeItem();
                    ((FlowNoCodeItem)item).Seed = 1;
                    ((FlowNoCodeItem)item).Increment = 1;
                    ((FlowNoCodeItem)item).Type = "YEAR";
                    break;

                case "FLOWMONTH":
                    item = new FlowNoCodeItem();
                    ((FlowNoCodeItem)item).Seed = 1;
                    ((FlowNoCodeItem)item).Increment = 1;
                    ((FlowNoCodeItem)item).Type = "MONTH";
                    break;

                case "FLOWDATE":
                    item = new FlowNoCodeItem();
                    ((FlowNoCodeItem)item).Seed = 1;
                    ((FlowNoCodeItem)item).Increment = 1;
                    ((FlowNoCodeItem)item).Type = "DATE";
                    break;

                case "FLOWNO":
                    item = new FlowNoCodeItem();
                    ((FlowNoCodeItem)item).Seed = 1;
                    ((FlowNoCodeItem)item).Increment = 1;
                    ((FlowNoCodeItem)item).Type = "LOWNO";
                    break;
                case "BOOLE":
                    item = new BillFieldCodeItem(reader["FFIELDKEY"] is DBNull ? "0" : reader["FFIELDKEY"].ToString());
                    break;

                default:
                    item = null;
                    break;
            }
            if (item != null)
            {
                item.CodeRuleId = Convert.ToInt64(reader["FID"]);
                item.Type = reader["FTYPE"].ToString();
                item.Seq = Convert.ToInt32(reader["FSEQ"]);

                // For flow, sequence, day-of-year and constant types, a blank pad character
                // defaults to a space; for all other types it defaults to '\0'.
                if (StringUtils.EqualsIgnoreCase(reader["FTYPE"].ToString(), "FLOWNO")
                        || StringUtils.EqualsIgnoreCase(reader["FTYPE"].ToString(), "FLOWDATE")
                        || StringUtils.EqualsIgnoreCase(reader["FTYPE"].ToString(), "SEQ")
                        || StringUtils.EqualsIgnoreCase(reader["FTYPE"].ToString(), "FLOWMONTH")
                        || StringUtils.EqualsIgnoreCase(reader["FTYPE"].ToString(), "FLOWYEAR")
                        || StringUtils.EqualsIgnoreCase(reader["FTYPE"].ToString(), "DAYOFYEAR")
                        || StringUtils.EqualsIgnoreCase(reader["FTYPE"].ToString(), "CONST"))
                    item.AddChar = Convert.IsDBNull(reader["FADDCHAR"]) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(reader["FADDCHAR"].ToString()) ? ' ' : Convert.ToChar(reader["FADDCHAR"]);
                else
                    item.AddChar = Convert.IsDBNull(reader["FADDCHAR"]) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(reader["FADDCHAR"].ToString()) ? '\0' : Convert.ToChar(reader["FADDCHAR"]);
                item.BillInfo = this._billInfo;
                // FCodeItem and FSumItem default to "0"; CreateBarCodeNum keeps only items with
                // CodeItem "1" and builds the flow key from items with CodeByType "1".
                item.CodeItem = reader["FCodeItem"] is DBNull ? "0" : reader["FCodeItem"].ToString();
                item.CodeByType = reader["FSumItem"] is DBNull? "0" : reader["FSumItem"].ToString();
                item.Context = this._context;
                // A missing alignment means left. CutStyle and AddStyle are "1" only for left
                // alignment and "0" for any other value.
                item.AlignType = (reader["FAlignType"] is DBNull) ? "L" : reader["FAlignType"].ToString();
                item.CutStyle = StringUtils.EqualsIgnoreCase(item.AlignType, "L") ? "1" : "0";
                item.AddStyle = StringUtils.EqualsIgnoreCase(item.AlignType, "L") ? "1" : "0";
                // Length and OldLength both start as FLENGTH; CreateBarCodeNum sets OldLength
                // again just before it expands flow numbers.
                item.Length = Convert.ToInt32(reader["FLENGTH"]);
                item.OldLength = Convert.ToInt32(reader["FLENGTH"]);
                // A '\0' separator means none; CreateBarCodeNum tests for that value.
                item.Seperator = Convert.IsDBNull(reader["FSEPERATOR"]) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(reader["FSEPERATOR"].ToString()) ? '\0' : Convert.ToChar(reader["FSEPERATOR"]);
                item.FormatString = (reader["FFORMATNUMBER"] is DBNull) ? "" : reader["FFORMATNUMBER"].ToString();
                item.MustInput = true;
            }
            return item;
        }

        /// <summary>
        /// 创建条码
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        private bool CreateBarCodeNum(ExtendedDataEntity entity, List<CommonCodeItem> codeItems, out List<string> barNumber, bool isBox = false)
        {
            // Builds one template string from the rule's items in Seq order, with flow items as
            // length placeholders, then returns createNumber codes. It always returns true, and
            // the codes are handed back through barNumber.
            IEnumerable<CommonCodeItem> items = codeItems.Where(p => p.CodeItem == "1").OrderBy(p => p.Seq);
            StringBuilder strBarNumber = new StringBuilder();
            // j is the 1-based position, so a separator is written after every item but the last;
            // with three items, separators follow items one and two only.
            int j = 1;
            int itemscount = items.Count();

            bool isflownumber = false;
            string[] flowNos = null;
            string strFlowCheckNumber = string.Empty;
            foreach (CommonCodeItem i in items)
            {
                // FillItemValue reads the entity first so that FormatValue has a value to pad or
                // cut to the item's length.
                i.FillItemValue(entity);
                i.FormatValue();

                if (i is FlowNoCodeItem)
                {
                    isflownumber = true;
                    // The placeholder is written at the item's Length and replaced after all items
                    // are joined. When several flow items appear, FlowItem keeps the last one.
                    strBarNumber.AppendFormat(FlowNoCodeItem.PlaceHolder, i.Length);
                    FlowItem = i as FlowNoCodeItem;
                }
                else
                {
                    strBarNumber.Append(i.FormatedValue);
                    if (i.CodeByType.Equals("1"))
                    {
                        // Sum-item values are prepended, so the key ends up in reverse item order:
                        // items giving "A1" then "B2" make "B2A1".
                        strFlowCheckNumber = i.FormatedValue + strFlowCheckNumber;
                    }
                }
                if (i.Seperator != '\0' && j < itemscount)
                {
                    strBarNumber.Append(i.Seperator);
                }
                j++;
            }
            // FlowItem is an instance field and keeps its last value between calls; the codes
            // below use it only when this call met a flow item.
            if (FlowItem != null)
            {
                switch (FlowItem.Type.ToUpper())
                {
                    case "YEAR":
                        // The date prefix is added in front of the key; with MONTH and sum items
                        // "A1" then "B2", the key is the four-digit year and two-digit month
                        // followed by "B2A1".
                        strFlowCheckNumber = DateTime.Now.ToString("yyyy") + strFlowCheckNumber;
                        break;
                    case "MONTH":
                        strFlowCheckNumber = DateTime.Now.ToString("yyyyMM") + strFlowCheckNumber;
                        break;
                    case "DATE":
                        strFlowCheckNumber = DateTime.Now.ToString("yyyyMMdd") + strFlowCheckNumber;
                        break;
                    default:
                        break;
                }
            }
            List<string> lstNumbers = new List<string>();

            Field field = null;
            if (isBox)
            {
                field = _billInfo.GetField("FCREATEBOXNUMBER");

            }
            else
            {
                field = _billInfo.GetField("FCREATENUMBER");
            }
            // The count defaults to 1 when the bill has no count field, and values below 1 become
            // 1: 0 gives one code and 5 gives five.
            int createNumber = 1;
            if (field != null)
            {
                createNumber = Convert.ToInt32(BarCodeCommonService.GetFieldValueFromEntity(field, entity.DataEntity));
            }
            createNumber = createNumber < 1 ? 1 : createNumber;
            if (isflownumber)
            {
                if (FlowItem != null)
                {
                    // The placeholder was written with Length; OldLength keeps that length when
                    // GetFormatedNumbers grows the flow number.
                    FlowItem.OldLength = FlowItem.Length;
                    // The flow item is asked for createNumber numbers under the key; each copy of
                    // the template gets the number at the same index.
                    flowNos = FlowItem.GetFormatedNumbers(strFlowCheckNumber, createNumber);
                    for (int i = 0; i < createNumber; i++)
                    {
                        // Replace swaps every occurrence of the placeholder text at OldLength, so
                        // each code gets one flow number in place of the placeholder.
                        lstNumbers.Add(strBarNumber.ToString().Replace(string.Format(FlowNoCodeItem.PlaceHolder, FlowItem.OldLength), flowNos[i]));                     
                    }
                }
            }
            else
            {
                // Without a flow item all createNumber codes are the same text. GetMainData keeps
                // only the first queued row per barcode, so such copies give one master row.
                for (int i = 0; i < createNumber; i++)
                {
                    lstNumbers.Add(strBarNumber.ToString());
                }
            }

            barNumber = lstNumbers;

            return true;
        }
        #endregion

        #region 批量保存
        /// <summary>
        /// True only when the rule's FRuleType equals BitchMainComp, ignoring case; a missing rule
        /// reads as "" and gives false.
        /// </summary>
        private bool IsMainComp(long ruleId)
        {
            bool isMainComp = false;
            string strSql = $@"SELECT FRuleType FROM T_BD_BARCODERULE 
                    WHERE FId = {ruleId}";
            var ruleType = DBUtils.ExecuteScalar<string>(_context, strSql, "");
            if (!string.IsNullOrWhiteSpace(ruleType) && (StringUtils.EqualsIgnoreCase(ruleType, "BitchMainComp")))
            {
                isMainComp = true;
            }
            return isMainComp;
        }

        /// <summary>
        /// Looks up all queued barcodes in one IN query. Those already present are added to
        /// existedNumbers and removed from the dictionary, and the same dictionary is returned for
        /// SaveBarCodeMainFiles_new. Elapsed time is logged.
        /// </summary>
        private Dictionary<string, string> UpdateMainData_New2(Dictionary<string, string> doBarcodeColl)
        {
            var realStart = DateTime.Now;
            var realStop = DateTime.Now;

            var barcodes = doBarcodeColl.Keys.ToList();
            List<object> updatedIds = new List<object>();

            if (barcodes != null && barcodes.Count() > 0)
            {
                // ConvertList2String quotes and escapes each non-blank barcode for the IN list.
                var strIdList = ConvertList2String(barcodes.Distinct().ToList());

                string strSql = $@"
                                        SELECT T.FBARCODE FROM T_BD_BARCODEMAIN T WHERE T.FBARCODE IN({strIdList})";
                using (IDataReader reader = DBUtils.ExecuteReader(_context, strSql))
                {
                    while (reader.Read())
                    {
                        updatedIds.Add(Convert.ToString(reader["FBARCODE"]));
                    }
                }

            }

            if (updatedIds.Count() > 0)
            {
                foreach (var item in updatedIds)
                {
                    // The cast holds because only FBARCODE text is added to updatedIds above.
                    existedNumbers.Add((string)item);
                    doBarcodeColl.Remove((string)item);
                }
            }

            realStop = DateTime.Now;
            var realTimeSpan = realStop - realStart;
            Logger.Info("UpdateMainData_New2", string.Format(ResManager.LoadKDString("耗时：{0}", "fbf96293b9284adf", SubSystemType.KDC), realTimeSpan.ToString("g")));
            return doBarcodeColl;
        }
        /// <summary>
        /// 更新主档数据
        /// </summary>
        /// <param name="doBarcodeColl"></param>
        /// <returns></returns>
        private DynamicObjectCollection UpdateMainData_New(DynamicObjectCollection doBarcodeColl)
        {
            // Checks a collection of master-file objects against T_BD_BARCODEMAIN and throws a
            // KDException naming the duplicates when any barcode already exists; otherwise it
            // returns the collection unchanged.
            var barcodes = doBarcodeColl.Select(p => p["BarCode"].ToString()).ToList();
            List<object> updatedIds = new List<object>();
            List<object> updatedBarCodes = new List<object>();

            if (barcodes != null && barcodes.Count() > 0)
            {
                var strIdList = ConvertList2String(barcodes.Distinct().ToList());

                string strSql = $@"
                                        SELECT T.FID,T.FBARCODE FROM T_BD_BARCODEMAIN T WHERE T.FBARCODE IN({strIdList})";

                using (IDataReader reader = DBUtils.ExecuteReader(_context, strSql))
                {
                    while (reader.Read())
                    {
                        updatedIds.Add(Convert.ToInt32(reader["FID"]));
                        updatedBarCodes.Add(Convert.ToString(reader["FBARCODE"]));
                    }
                }
            }

            if (updatedIds.Count() > 0)
            {
                string exMessage = ResManager.LoadKDString("生成重复条码,如下:", "0011022000003181", SubSystemType.BD) + string.Format(ResManager.LoadKDString("主档条码重复【{0}】", "38f412e8e959430f", SubSystemType.KDC), updatedBarCodes.ToArray());

                throw new KDException("", exMessage);
            }
            return doBarcodeColl;
        }
        /// <summary>
        /// Quotes each non-blank item, doubles single quotes and joins with commas: A1, O'K and a
        /// blank give 'A1','O''K'. A null or all-blank list gives "".
        /// </summary>
        public static string ConvertList2String(List<string> list)
        {
            string s = string.Empty;
            long index = 0;
            if (list != null)
            {
                foreach (var t in list)
                {
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(t))
                    {
                        if (index == 0)
                        {
                            s = "'" + t.Replace("'", "''") + "'";
                        }
                        else
                        {
                            s += ",'" + t.Replace("'", "''") + "'";
                        }
                        index++;
                    }
                }
            }

            return s;

        }
        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal; a null value
        /// becomes "".
        /// </summary>
        private static string EscapeSql(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
        /// <summary>
        /// 更新主档数据
        /// </summary>
        /// <param name="doBarcodeColl"></param>
        /// <returns></returns>
        private DynamicObjectCollection UpdateMainData(DynamicObjectCollection doBarcodeColl)
        {
            // Finds master rows of the current rule whose barcode is in the collection, passing
            // the barcodes as a table-valued parameter split by fn_StrSplit. It loads those rows
            // with dotype, copies matching field values from the new object onto the loaded one
            // and swaps it into the collection. This relies on InitMainInfo having set dotype and
            // barcodeFields.
            var barcodes = doBarcodeColl.Select(p => p["BarCode"].ToString()).ToList();
            List<object> updatedIds = new List<object>();
            List<object> updatedBarCodes = new List<object>();

            if (barcodes != null && barcodes.Count() > 0)
            {
                string strSql = string.Format(@"
                                        SELECT T.FID,T.FBARCODE FROM T_BD_BARCODEMAIN T
                                        INNER JOIN table(fn_StrSplit(@FBARCODE,',',2)) T1 ON T.FBARCODE = T1.FID
                                        WHERE T.FBARCODERULE = {0} ", _sruleId);
                List<SqlParam> paramList = new List<SqlParam>();
                paramList.Add(new SqlParam("@FBARCODE", KDDbType.udt_varchartable, barcodes.Distinct().ToArray()));

                using (IDataReader reader = DBUtils.ExecuteReader(_context, strSql, paramList))
                {
                    while (reader.Read())
                    {
                        updatedIds.Add(Convert.ToInt32(reader["FID"]));
                        updatedBarCodes.Add(Convert.ToString(reader["FBARCODE"]));
                    }
                }
            }

            if (updatedIds.Count() > 0)
            {
                var services = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>();
                var dynamicObjects = services.Load(_context, updatedIds.ToArray(), dotype);

                if (dynamicObjects != null && dynamicObjects.Count() > 0)
                {
                    foreach (var dy in dynamicObjects)
                    {
                        // A loaded row replaces the new object only when both barcode and rule id
                        // match.
                        var barcodeDy = doBarcodeColl.Where(p => p["BarCode"].ToString().Equals(dy["BarCode"]) && Convert.ToInt32(p["BarCodeRule_Id"]) == Convert.ToInt32(dy["BarCodeRule_Id"])).FirstOrDefault();
                        if (barcodeDy != null)
                        {
                            foreach (var field in barcodeFields)
                            {
                                // A value is copied only when both objects have the property and
                                // the field has a column name.
                                if (dy.DynamicObjectType.Properties.ContainsKey(field.PropertyName)
                                    && barcodeDy.DynamicObjectType.Properties.ContainsKey(field.PropertyName)
                                    && !string.IsNullOrWhiteSpace(field.FieldName))
                                {
                                    field.DynamicProperty.SetValue(dy, field.DynamicProperty.GetValue(barcodeDy));
                                }
                            }
                            doBarcodeColl.Remove(barcodeDy);
                            doBarcodeColl.Add(dy);
                        }
                    }
                }
            }
            return doBarcodeColl;
        }
        private void SaveBarCodeMainFiles_new(Context ctx, Dictionary<string, string> doBarCodeColl)
        {
            // A null queue writes nothing; otherwise each value is one SQL text, passed with 300
            // as the batch size.
            if (doBarCodeColl == null)
                return;

            List<string> insertSql = doBarCodeColl.Values.ToList();
            var realStart = DateTime.Now;
            var realStop = DateTime.Now;

            Logger.Error("SaveBarCodeMainFiles_new", $"{ResManager.LoadKDString("开始执行sql，count：", "975a1955d7a146eb", SubSystemType.KDC)}{insertSql.Count()}", null);
            DBUtils.ExecuteBatch(ctx, insertSql, 300);

            realStop = DateTime.Now;
            var realTimeSpan = realStop - realStart;
            Logger.Info("SaveBarCodeMainFiles_new", string.Format(ResManager.LoadKDString("耗时：{0}", "fbf96293b9284adf", SubSystemType.KDC), realTimeSpan.ToString("g")));
        }
        /// <summary>
        /// Saves master-file objects through the save service with the BD_BarCodeMainFile metadata.
        /// On failure SetErrInfo throws, so a result comes back only on success.
        /// </summary>
        private IOperationResult SaveBarCodeMainFiles(Context ctx, DynamicObjectCollection doBarCodeColl)
        {
            if (doBarCodeColl == null)
                return null;

            ISaveService saveService = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();

            FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_BarCodeMainFile", true);
            IOperationResult result = saveService.Save(ctx, meta.BusinessInfo, doBarCodeColl.ToArray());

            if (!result.IsSuccess)
            {
                SetErrInfo(result);
            }
            return result;
        }

        /// <summary>
        /// 清空当前打印单打印条码池
        /// </summary>
        /// <param name="context"></param>
        /// <param name="id"></param>
        public void DeleteBarCodePool(Context context, object id)
        {
            // Removes every pool row whose FPRINTID equals the id as text; the id goes in as a
            // parameter. Errors are logged and rethrown.
            try
            {
                string deletePrintBarcodePoolSql = "delete T_BD_BARCODEPOOL where FPRINTID=@FPRINTID";
                List<SqlParam> paramList = new List<SqlParam>();
                paramList.Add(new SqlParam("@FPRINTID", KDDbType.String, Convert.ToString(id)));
                DBUtils.Execute(context, deletePrintBarcodePoolSql, paramList);
            }
            catch (Exception ex)
            {
                Logger.Error("DeleteBarCodePool", ResManager.LoadKDString("清空当前打印单打印条码池错误：", "3104fe06466847e3", SubSystemType.KDC) + ex.Message, null);
                throw ex;
            }
        }

        /// <summary>
        /// 生成条码池
        /// </summary>
        /// <param name="context"></param>
        /// <param name="printId"></param>
        /// <param name="entries"></param>
        /// <param name="printBarFields"></param>
        /// <param name="scanFormMetaData"></param>
        /// <param name="barcodepooltype"></param>
        /// <param name="barcodeFields"></param>
        public void CreateBarCodePool(Context context, object printId, DynamicObject[] entries, List<Field> printBarFields, FormMetadata scanFormMetaData, DynamicObjectType barcodepooltype, List<Field> barcodeFields, string tableFields)
        {
            // Fills the print pool for one print id in one transaction. BitchMainComp entries are
            // copied from T_BD_BARCODEMAIN by INSERT...SELECT, and DynamicExp entries become new
            // pool objects saved through the save service. Each entry adds PrintNumber rows, and
            // entries with other rule types add none.
            using (SessionScope ss = new SessionScope())
            {
                using (KDTransactionScope tx = new KDTransactionScope(TransactionScopeOption.Required)) 
                {
                    try
                    {
                        Logger.Info("BarCode CreateBarCodePool", ResManager.LoadKDString("生成打印条码池开始", "cd0969a39b09457e", SubSystemType.KDC), false);

                        //生成主档条码池
                        var mainEntries = entries.Where(p => (p["BarCodeRule"] != null) && ((DynamicObject)p["BarCodeRule"])["RuleType"].ToString().Equals("BitchMainComp")).ToList();
                        if (mainEntries.Count() > 0)
                        {
                            // Ids are reserved for the full print total, including entries later
                            // skipped for a blank barcode, so index never runs past the list.
                            // Example: print counts 3 and 2 reserve five ids.
                            int barcodeCount = mainEntries.Sum(p => Convert.ToInt32(p["PrintNumber"]));//打印总数量

                            IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                            List<long> ids = dbService.GetSequenceInt64(context, "T_BD_BARCODEPOOL", barcodeCount).ToList();

                            int index = 0;

                            List<string> insertSql = new List<string>();
                            foreach (var itemDy in mainEntries)
                            {
                                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(itemDy["BarCode"]))
                                {
                                    continue;
                                }
                                string barcode = itemDy["BarCode"].ToString();
                                var printNumber = Convert.ToInt32(itemDy["PrintNumber"]);
                                for (var j = 0; j < printNumber; j++)
                                {
                                    var itemId = ids[index];
                                    // The new id fills both FID and FMasterId, and tableFields is
                                    // used as the same column list on both sides. A barcode with
                                    // no master row selects nothing, so fewer rows are written
                                    // than index counts.
                                    insertSql.Add(string.Format("insert into T_BD_BARCODEPOOL(FID,FMasterId,FPRINTID,{0}) select {1},{1},'{3}',{0} from T_BD_BARCODEMAIN where FBARCODE='{2}';",tableFields,itemId,EscapeSql(barcode),EscapeSql(printId)));
                                    index++;
                                }
                            }
                            if (insertSql.Count() > 0)
                            {
                                // Statements run in batches of 150; the log compares the expected
                                // count with the rows actually affected.
                                int activityCount = DBUtils.ExecuteBatch(context, insertSql, 150);
                                Logger.Info("BarCode CreateBarCodePool", string.Format(ResManager.LoadKDString("生成打印主档条码池结束，应生成条数：{0}，实生成条数：{1}", "a6606bc306ec4839", SubSystemType.KDC), index, activityCount), false);
                            }
                        }


                        //生成动态条码池
                        var dynamicEntries = entries.Where(p => (p["BarCodeRule"] != null) && ((DynamicObject)p["BarCodeRule"])["RuleType"].ToString().Equals("DynamicExp")).ToList();
                        if (dynamicEntries.Count() > 0)
                        {
                            List<DynamicObject> dylist = new List<DynamicObject>();
                            foreach (var itemDy in dynamicEntries)
                            {
                                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(itemDy["BarCode"]))
                                {
                                    continue;
                                }
                                var printNumber = Convert.ToInt32(itemDy["PrintNumber"]);
                                for (var j = 0; j < printNumber; j++)
                                {
                                    DynamicObject newbarcode = new DynamicObject(barcodepooltype);
                                    // Each pool field is paired with the first print field whose
                                    // FieldName or Key matches, ignoring case; null when none
                                    // matches, and such fields are skipped below.
                                    Dictionary<Field, Field> dicfields = new Dictionary<Field, Field>();
                                    foreach (var field in barcodeFields)
                                    {
                                        if (!dicfields.Keys.Contains(field))
                                        {
                                            dicfields.Add(field, printBarFields.Where(p => p.FieldName.EqualsIgnoreCase(field.FieldName) || p.Key.EqualsIgnoreCase(field.Key)).FirstOrDefault());
                                        }
                                    }
                                    foreach (var data in barcodeFields)
                                    {
                                        if ((dicfields[data] != null) && (dicfields[data].DynamicProperty != null))
                                        {
                                            // Lot fields are copied by input mode: in a mode other
                                            // than Text, the lot object is copied, or the "_Text"
                                            // value when there is no object; in Text mode the
                                            // "_Id" value is copied when the source has one.
                                            if (dicfields[data] is LotField)
                                            {
                                                if ((dicfields[data] as LotField).InputModel != LotField.Enum_InputModel.Text)
                                                {
                                                    DynamicObject doLot = null;
                                                    if (dicfields[data].DynamicProperty.GetValue(itemDy) is DynamicObject)
                                                    {
                                                        doLot = (DynamicObject)dicfields[data].DynamicProperty.GetValue(itemDy);
                                                    }
                                                    if (doLot != null)
                                                    {
                                                        newbarcode[data.PropertyName] = doLot;
                                                    }
                                                    else
                                                    {
                                                        if (itemDy.DynamicObjectType.Properties.Contains(dicfields[data].PropertyName + "_Text"))
                                                        {
                                                            newbarcode[data.PropertyName + "_Text"] = Convert.ToString(itemDy[dicfields[data].PropertyName + "_Text"]);
                                                        }

                                                    }
                                                }
                                                else
                                                {
                                                    if(itemDy.DynamicObjectType.Properties.Contains(dicfields[data].PropertyName + "_Id")) {
                                                        newbarcode[data.PropertyName + "_Id"] = itemDy[dicfields[data].PropertyName + "_Id"];
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Other fields copy the value and, when the source
                                                // has an "_Id" companion, that too.
                                                newbarcode[data.PropertyName] = dicfields[data].DynamicProperty.GetValue(itemDy);
                                                if (itemDy.DynamicObjectType.Properties.Contains(dicfields[data].PropertyName + "_Id"))
                                                {
                                                    newbarcode[data.PropertyName + "_Id"] = itemDy[dicfields[data].PropertyName + "_Id"];
                                                }
                                            }
                                        }
                                    }
                                    // Each new pool row starts with forbid status A, the current
                                    // organization as creator and the print id.
                                    newbarcode["ForbidStatus"] = "A";
                                    newbarcode["CreateOrgId_Id"] = context.CurrentOrganizationInfo.ID;
                                    newbarcode["FPrintID"] = printId;
                                    dylist.Add(newbarcode);
                                }
                            }
                            if (dylist.Count() > 0)
                            {
                                IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
                                // Primary keys are set before saving so the objects are inserted
                                // with known ids.
                                dbService.AutoSetPrimaryKey(context, dylist.ToArray(), barcodepooltype);
                                ISaveService saveService = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();
                                IOperationResult result = saveService.Save(context, scanFormMetaData.BusinessInfo, dylist.ToArray());
                                // SetErrInfo throws, so a failed save lands in the catch below and
                                // rolls back both parts.
                                if (!result.IsSuccess)
                                {
                                    SetErrInfo(result);
                                }
                            }
                        }
                        tx.Complete();
                        Logger.Info("BarCode CreateBarCodePool", ResManager.LoadKDString("生成打印条码池结束", "0c1810eb26e34d1e", SubSystemType.KDC), false);
                    }
                    catch(Exception ex)
                    {
                        tx.Dispose();
                        Logger.Error("CreateBarCodePool", ResManager.LoadKDString("生成打印条码池,错误：", "a93a9fc4c15547c2", SubSystemType.KDC)+ex.Message, null);
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Always throws: joins each validation message followed by a line break into one
        /// KDException.
        /// </summary>
        private void SetErrInfo(IOperationResult result)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in result.ValidationErrors)
            {
                sb.Append(item.Message);
                sb.Append("\r\n");
            }
            throw new KDException("", ResManager.LoadKDString("生成主档失败！原因如下：", "0011022000003181", SubSystemType.BD) + sb);
        }

        /// <summary>
        /// 初始化批量生成条码主档数据
        /// </summary>
        private void InitMainInfo()
        {
            // Loads the BD_BarCodeMainFile metadata and its FBillHead entity. GetMainData maps
            // bill fields onto this entity's fields, and barcodeFields takes every field of the
            // current bill. Calling it again reloads everything and starts an empty collection.
            IMetaDataService metaService = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>();
            mainFileFormMetaData = (FormMetadata)metaService.Load(_context, "BD_BarCodeMainFile", true);
            baseInfoEntity = mainFileFormMetaData.BusinessInfo.GetEntity("FBillHead");


            dotype = baseInfoEntity.DynamicObjectType;
            barcodeFields = _billInfo.GetFieldList();
            doBarcodeColl = new DynamicObjectCollection(dotype, null);

        }
        /// <summary>
        /// The last flow item met by CreateBarCodeNum; the flow numbers are expanded through it.
        /// </summary>
        FlowNoCodeItem FlowItem = null;
        private FormMetadata mainFileFormMetaData = null;
        private Kingdee.BOS.Core.Metadata.EntityElement.Entity baseInfoEntity = null;
        private DynamicObjectType dotype = null;
        private DynamicObject doBarcode = null;
        private List<Field> barcodeFields = null;
        private DynamicObjectCollection doBarcodeColl = null;
        /// <summary>
        /// Queue of SQL text keyed by barcode. For a box code the value holds its master insert
        /// followed by its packaging SQL, so keeping or dropping a key keeps or drops all of it.
        /// </summary>
        private Dictionary<string, string> doBarcodeCollSql = new Dictionary<string, string>();

        /// <summary>
        /// 箱码信息处理
        /// </summary>
        private Dictionary<string, List<string>> GetBoxMainData(Context ctx, ExtendedDataEntity entity, List<string> BoxCodeNumbers, List<string> CodeNumbers, long ruleId)
        {
            // Assigns the entity's item codes to its box codes in order, queues the box master
            // rows and packaging SQL, and returns box code to item codes, with leftovers under "".
            // Uses FQTY, FBOXQTY and FCREATENUMBER of the bill.
            var boxCodeNumber = new Dictionary<string, List<string>>();
            //箱码系数=包装数量/包装单位换算率，单条供应商送货单明细数量/箱码系数，得到的整数为1箱，剩余为单码
            var field = _billInfo.GetField("FQTY");
            var boxfield = _billInfo.GetField("FBOXQTY");
            var createfield = _billInfo.GetField("FCREATENUMBER");
            var createbarCodeNumber = Convert.ToDecimal(BarCodeCommonService.GetFieldValueFromEntity(createfield, entity.DataEntity));

            var ruleQty = Convert.ToDecimal(BarCodeCommonService.GetFieldValueFromEntity(boxfield, entity.DataEntity));
            var qty = Convert.ToDecimal(BarCodeCommonService.GetFieldValueFromEntity(field, entity.DataEntity));
            // Box coefficient is how many item codes fit in one box: box quantity divided by the
            // quantity each item code stands for, rounded down. Example: FQTY 100 over
            // FCREATENUMBER 10 gives 10 per code; FBOXQTY 30 / 10 = 3 codes per box. A count below 1
            // counts as 1, as in CreateBarCodeNum, and a zero FQTY gives 0.
            var boxcoefficient = qty == 0 ? 0 : Math.Floor(ruleQty / (qty / Math.Max(createbarCodeNumber, 1)));
            // Without box codes or with a zero coefficient, all codes are returned loose and
            // nothing is queued.
            if (BoxCodeNumbers.Count() == 0 || boxcoefficient == 0)
            {
                boxCodeNumber.Add("", new List<string>(CodeNumbers));
                return boxCodeNumber;
            }
            // Box master rows carry the coefficient in FQTY through the qty argument.
            GetMainData(entity, BoxCodeNumbers, ruleId, true, boxcoefficient);
            // boxcount is the full capacity: 4 boxes at 3 each gives 12. With 10 codes,
            // CodeNumberCount is 10.
            int boxcount = Convert.ToInt32(BoxCodeNumbers.Count() * boxcoefficient);
            int CodeNumberCount = boxcount > CodeNumbers.Count() ? CodeNumbers.Count() : boxcount;//判断剩余单码
            int number = Convert.ToInt32(boxcoefficient);

            IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            // One packaging id per box and one entry id per item code; entryIds shares the index
            // of CodeNumbers, so each code keeps its id whatever box takes it.
            List<long> pks = dbService.GetSequenceInt64(ctx, "t_UN_Packaging", BoxCodeNumbers.Count()).ToList();
            List<long> entryIds = dbService.GetSequenceInt64(ctx, "t_UN_PackagingEntry", CodeNumbers.Count()).ToList();

            for (int i = 0; i < BoxCodeNumbers.Count(); i++)
            {

                var packageBarCode = BoxCodeNumbers[i];
                // Arrays are sized to the coefficient; a short box leaves null codes and zero
                // keys, and GetPackInfoSQL skips the blank codes.
                var packedBarCodes = new string[Convert.ToInt32(boxcoefficient)];
                var primaryEntrykeys = new long[Convert.ToInt32(boxcoefficient)];
                // The last box takes whatever remains up to CodeNumberCount. Example: 10 codes,
                // coefficient 3, box index 3 copies 10 - 9 = 1 code. Boxes beyond the codes stay
                // empty.
                int start = Math.Min(i * number, CodeNumberCount);
                if (i == BoxCodeNumbers.Count() - 1)
                {
                    Array.ConstrainedCopy(CodeNumbers.ToArray(), start, packedBarCodes, 0, CodeNumberCount - start);
                    Array.ConstrainedCopy(entryIds.ToArray(), start, primaryEntrykeys, 0, CodeNumberCount - start);
                }
                else
                {
                    // Math.Min caps each box at the coefficient; once start reaches
                    // CodeNumberCount, the copy length is 0.
                    Array.ConstrainedCopy(CodeNumbers.ToArray(), start, packedBarCodes, 0, Math.Min(number, CodeNumberCount - start));
                    Array.ConstrainedCopy(entryIds.ToArray(), start, primaryEntrykeys, 0, Math.Min(number, CodeNumberCount - start));
                }
                string sql = GetPackInfoSQL(ctx, entity, packedBarCodes.ToList(), packageBarCode, pks[i],primaryEntrykeys.ToList()).ToString();
                // GetMainData has already queued the box's master insert under this key, so the
                // packaging SQL is appended to it.
                if (doBarcodeCollSql.ContainsKey(packageBarCode))
                {
                    doBarcodeCollSql[packageBarCode] = doBarcodeCollSql[packageBarCode] + sql;
                }
                else
                {
                    doBarcodeCollSql.Add(packageBarCode, sql);
                }
                boxCodeNumber.Add(packageBarCode, packedBarCodes.ToList());
            }
            // Codes beyond capacity stay loose: 4 boxes at 3 each with 14 codes leaves 2 under "".
            if (CodeNumbers.Count() > boxcount)
            {
                int count = CodeNumbers.Count() - boxcount;
                var looseBarCodes = new string[count];
                Array.ConstrainedCopy(CodeNumbers.ToArray(), boxcount, looseBarCodes, 0, count);
                boxCodeNumber.Add("", looseBarCodes.ToList());
            }
            return boxCodeNumber;
        }

        /// <summary>
        /// Returns SQL text for one package: a header row, one entry row per non-blank code with
        /// the entity's material, auxiliary property and lot, and an update that sets the entry
        /// count and quantity sum. The text is not run here.
        /// </summary>
        public StringBuilder GetPackInfoSQL(Context ctx, ExtendedDataEntity entity, List<string> ScanInfos, string packageBarCode, long pk, List<long> primaryEntrykeys)
        {
            try
            {
                StringBuilder sqlBuilder = new StringBuilder(); //创建字符串
                DatabaseType dtType = ctx.DatabaseType;
                string formID = "UN_Packaging";
                long userID = ctx.UserId;
                // The same header insert uses getdate() on SQL Server and sysdate on any other
                // database.
                if (dtType == DatabaseType.MS_SQL_Server)
                {
                    sqlBuilder.AppendFormat(@"insert into t_UN_Packaging(FID,FFormID,FModifierID,FModifyDate,FCreatorID,FCreateDate,
                            FPACKAGING) values ({0},'{1}',{2},getdate(),{3},getdate(),
                            '{4}');", pk, formID, userID, userID, EscapeSql(packageBarCode));
                }
                else
                {
                    sqlBuilder.AppendFormat(@"insert into t_UN_Packaging(FID,FFormID,FModifierID,FModifyDate,FCreatorID,FCreateDate,
                            FPACKAGING) values ({0},'{1}',{2},sysdate,{3},sysdate,
                            '{4}');", pk, formID, userID, userID, EscapeSql(packageBarCode));
                }
                DynamicObject dyItem = entity.DataEntity;
                long materialId = 0;
                long auxPropId = 0;
                long lotId = 0;
                string lotText = "";
                if (dyItem != null)
                {
                    // Convert.ToInt64 turns a null value into 0, and a blank lot text becomes "".
                    materialId = Convert.ToInt64(dyItem["MaterialId_Id"]);
                    auxPropId = Convert.ToInt64(dyItem["AuxPropId_Id"]);
                    lotId = Convert.ToInt64(dyItem["LOT_Id"]);
                    lotText = ObjectUtils.IsNullOrEmptyOrWhiteSpace(dyItem["LOT_TEXT"]) ? "" : Convert.ToString(dyItem["LOT_TEXT"]);
                }
                List<string> entryEntitys = new List<string>();
                for (int i = 0; i < ScanInfos.Count; i++)
                {
                    string packEntryBarCode = ScanInfos[i];
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(packEntryBarCode))
                    {
                        continue;
                    }
                    // Entry quantity is always 0, so the FSUMQTY sum below comes out 0 for every
                    // package.
                    decimal packEntryQty = 0;
                    long primaryEntrykey = primaryEntrykeys[i];
                    BarCodeSysParamsModel barCodeParams = BarCodeCommonServiceHelper.GetBarCodeBillSystemParameters(ctx, ctx.CurrentOrganizationInfo.ID, string.Empty);
                    sqlBuilder.AppendFormat(@"insert into t_UN_PackagingEntry(FID,FEntryID,FENTRYBARCODE,FItemID,FAUXPROPID,FLOT,FLOT_TEXT,FQTY)
                                        Values({0},{1},'{2}',{3},{4},{5},'{6}',{7});", pk, primaryEntrykey, EscapeSql(packEntryBarCode), materialId, auxPropId, lotId, EscapeSql(lotText), packEntryQty);
                }
                // The count and sum are recomputed from the entry rows just inserted for this FID.
                sqlBuilder.AppendFormat(@"update t_UN_Packaging set FENTRYCOUNT=(select count(1) from t_UN_PackagingEntry where t_UN_PackagingEntry.FID=t_UN_Packaging.FID),
                                        FSUMQTY=(select sum(FQTY) from t_UN_PackagingEntry where t_UN_PackagingEntry.FID=t_UN_Packaging.FID) where FID={0};", pk);
                return sqlBuilder;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds one INSERT into T_BD_BARCODEMAIN per non-blank code and queues it in
        /// doBarcodeCollSql under the code. The columns are a fixed list, plus FQTY for boxes, then
        /// any bill fields that match master-file fields, with values taken from the entity. Needs
        /// InitMainInfo first for baseInfoEntity and barcodeFields.
        /// </summary>
        private void GetMainData(ExtendedDataEntity entity, List<string> CodeNumbers, long ruleId, bool isBox = false, decimal qty = 0)
        {
            DateTime stepStart = DateTime.Now;
            DateTime stepStop = DateTime.Now;
            var dy = entity.DataEntity;
            IDBService dbService = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();

            List<Field> fields = baseInfoEntity.Fields;

            Dictionary<Field, Field> dic = new Dictionary<Field, Field>();
            string matchValue = string.Empty;
            foreach (Field f in barcodeFields)
            {

                // A bill field without a table is matched by Key, any other by its column name,
                // against master-file fields with a non-blank column name; the entity must also
                // hold the property.
                if (string.IsNullOrEmpty(f.TableName))
                {
                    matchValue = f.Key;
                }
                else
                {
                    matchValue = f.FieldName;
                }
                Field field = fields.Where(p => p.FieldName.EqualsIgnoreCase(matchValue) && !(string.IsNullOrWhiteSpace(p.FieldName))).FirstOrDefault();
                if (field != null && dy.GetDataEntityType().Properties.ContainsKey(f.PropertyName))
                {
                    if (!dic.Keys.Contains(f))
                    {
                        dic.Add(f, field);
                    }

                }
            }
            stepStop = DateTime.Now;
            var realTimeSpan = stepStop - stepStart;
            Logger.Info("GetMainData", string.Format(ResManager.LoadKDString("耗时：{0}", "fbf96293b9284adf", SubSystemType.KDC), realTimeSpan.ToString("g")));
            stepStart = DateTime.Now;
            string[] strFieldList = null;


            if (isBox)
            {
                strFieldList = new string[] { "FID", "FMASTERID", "FDOCUMENTSTATUS", "FFORBIDSTATUS", "FBARCODE", "FCREATEORGID",
                "FPRINTNUMBER", "FBARCODERULE", "FCREATORID", "FMODIFIERID", "FMODIFYDATE", "FLASTPRINTUSERID", "FFORBIDUSERID","FQTY"};
            }
            else
            {
                strFieldList = new string[] { "FID", "FMASTERID", "FDOCUMENTSTATUS", "FFORBIDSTATUS", "FBARCODE", "FCREATEORGID",
                "FPRINTNUMBER", "FBARCODERULE", "FCREATORID", "FMODIFIERID", "FMODIFYDATE", "FLASTPRINTUSERID", "FFORBIDUSERID" };
            }


            // Mapped values are appended to strValues in the same order their columns join
            // strFields. Columns already in the list are skipped, so for boxes a bill FQTY field
            // does not override the coefficient.
            List<string> strFields = new List<string>(strFieldList);
            StringBuilder strValues = new StringBuilder();
            foreach (Field f in dic.Keys)
            {
                if (dic.Keys.Contains(f) && dic[f] != null)
                {
                    if (strFields.Contains(dic[f].FieldName))
                        continue;
                    strFields.Add(dic[f].FieldName);
                    if (f is BaseDataField)
                    {
                        // Assistant and bill-type fields store their id as quoted text, with a
                        // single space when blank.
                        if (f is AssistantField || f is BillTypeField || f.FieldName.EqualsIgnoreCase("FBILLTYPE"))  //原助记码类型没有标识，暂时改为这样
                        {
                            strValues.AppendFormat(",'{0}'", EscapeSql((ObjectUtils.IsNullOrEmptyOrWhiteSpace(dy[f.PropertyName +"_Id"])) ? " " : dy[f.PropertyName + "_Id"]));
                        }
                        else
                        {
                            // Ids of optional sign plus digits go in unquoted, a blank id as 0;
                            // any other id is quoted. "1001" gives 1001, "abc" gives 'abc'.
                            if (Regex.IsMatch(dy[f.PropertyName + "_Id"].ToString(), @"^[+-]?\d*$"))
                            {
                                strValues.AppendFormat(",{0}", (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dy[f.PropertyName + "_Id"])) ? 0 : dy[f.PropertyName + "_Id"]);
                            }
                            else
                            {
                                strValues.AppendFormat(",'{0}'", EscapeSql((ObjectUtils.IsNullOrEmptyOrWhiteSpace(dy[f.PropertyName + "_Id"])) ? " " : dy[f.PropertyName + "_Id"]));
                            }
                            // Lot fields add a second column, the column name plus _TEXT, holding
                            // the lot text.
                            if (f is LotField && dy.GetDataEntityType().Properties.ContainsKey(f.PropertyName + "_Text"))
                            {
                                var lotText = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dy[f.PropertyName + "_Text"])) ? " " : (dy[f.PropertyName + "_Text"]).ToString();
                                strFields.Add(dic[f].FieldName + "_TEXT");
                                strValues.AppendFormat(",'{0}'", EscapeSql(lotText));
                            }
                        }
                    }
                    else if (f is RelatedFlexGroupField)
                    {
                        // Related flex fields write the Id of the related object, or 0 (or
                        // nothing, when the id is not numeric) if there is none.
                        if (Regex.IsMatch(dy[f.PropertyName + "_Id"].ToString(), @"^[+-]?\d*$"))
                        {
                            var itemDynamicObject = dy[f.PropertyName] as DynamicObject;
                            strValues.AppendFormat(",{0}", (ObjectUtils.IsNullOrEmptyOrWhiteSpace(itemDynamicObject)) ? 0 : itemDynamicObject["Id"]);
                        }
                        else
                        {
                            var itemDynamicObject = dy[f.PropertyName] as DynamicObject;
                            strValues.AppendFormat(",{0}", (ObjectUtils.IsNullOrEmptyOrWhiteSpace(itemDynamicObject)) ? "" : itemDynamicObject["Id"]);
                        }
                    }
                    else if(f is DecimalField)
                    {
                        strValues.AppendFormat(",{0}", (ObjectUtils.IsNullOrEmptyOrWhiteSpace(f.DynamicProperty.GetValue(dy))) ? 0 : f.DynamicProperty.GetValue(dy));
                    }
                    else if(f is CheckBoxField)
                    {
                        // Check boxes become '1' or '0'.
                        strValues.AppendFormat(",'{0}'", Convert.ToBoolean(f.DynamicProperty.GetValue(dy)) ? "1":"0");
                    }
                    else if(f is DateTimeField)
                    {
                        var value = f.DynamicProperty.GetValue(dy);
                        if(ObjectUtils.IsNullOrEmptyOrWhiteSpace(value))
                        {
                            strValues.AppendFormat(",NULL");
                        }
                        else
                        {
                            // Oracle gets to_date with an explicit pattern; other databases get
                            // the value's default text in quotes.
                            if (_context.DatabaseType == DatabaseType.Oracle)
                            {
                                strValues.AppendFormat(",to_date('{0}','yyyy-MM-dd HH24:mi:ss')", Convert.ToDateTime(value).ToString("yyyy-MM-dd HH:mm:ss"));
                            }
                            else
                            {
                                strValues.AppendFormat(",'{0}'", f.DynamicProperty.GetValue(dy));
                            }
                        }                        
                    }
                    else
                    {
                        // Any other field is quoted and escaped text, with a single space when
                        // blank.
                        strValues.AppendFormat(",'{0}'", EscapeSql((ObjectUtils.IsNullOrEmptyOrWhiteSpace(f.DynamicProperty.GetValue(dy))) ? " " : f.DynamicProperty.GetValue(dy)));
                    }

                }
            }
            string strFieldNames = string.Join(",", strFields);

            // One id is reserved per code, blanks included, so pks[i] stays aligned with
            // CodeNumbers[i].
            List<long> pks = dbService.GetSequenceInt64(_context, "T_BAS_Item", CodeNumbers.Count()).ToList();
            stepStop = DateTime.Now;
            realTimeSpan = stepStop - stepStart;
            Logger.Info("GetMainData", string.Format(ResManager.LoadKDString("耗时：{0}", "fbf96293b9284adf", SubSystemType.KDC), realTimeSpan.ToString("g")));
            stepStart = DateTime.Now;
            //save the barcode number to the main bar code file         BD_BarCodeMainFile 
            for (int i = 0; i < CodeNumbers.Count(); i++)
            {
                string dybarcodeStr = CodeNumbers[i];
                if (string.IsNullOrWhiteSpace(dybarcodeStr))
                {
                    continue;
                }
                StringBuilder strValue = new StringBuilder( );
                if (isBox)
                {
                    // Values follow the fixed column order: the id twice, status A, forbid status
                    // A, barcode, organization, print number 0, rule, creator, modifier, modify
                    // time, last print user 0, forbid user 0, the box quantity for boxes, then the
                    // mapped values.
                    if (_context.DatabaseType == DatabaseType.Oracle)
                    {
                        strValue.AppendFormat("{0},{0},'A','A','{1}',{2},{3},{4},{5},{6},to_date('{7}','yyyy-MM-dd HH24:mi:ss'),{8},{9},{10}{11}", pks[i], EscapeSql(dybarcodeStr), _context.CurrentOrganizationInfo.ID, 0, ruleId, _context.UserId, _context.UserId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 0, 0, qty, strValues);
                    }
                    else
                    {
                        // Outside Oracle the modify time is DateTime.Now in its default text form.
                        strValue.AppendFormat("{0},{0},'A','A','{1}',{2},{3},{4},{5},{6},'{7}',{8},{9},{10}{11}", pks[i], EscapeSql(dybarcodeStr), _context.CurrentOrganizationInfo.ID, 0, ruleId, _context.UserId, _context.UserId, DateTime.Now.ToString(), 0, 0, qty, strValues);
                    }
                }
                else {
                    if (_context.DatabaseType == DatabaseType.Oracle)
                    {
                        strValue.AppendFormat("{0},{0},'A','A','{1}',{2},{3},{4},{5},{6},to_date('{7}','yyyy-MM-dd HH24:mi:ss'),{8},{9}{10}", pks[i], EscapeSql(dybarcodeStr), _context.CurrentOrganizationInfo.ID, 0, ruleId, _context.UserId, _context.UserId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 0, 0, strValues);
                    }
                    else
                    {
                        strValue.AppendFormat("{0},{0},'A','A','{1}',{2},{3},{4},{5},{6},'{7}',{8},{9}{10}", pks[i], EscapeSql(dybarcodeStr), _context.CurrentOrganizationInfo.ID, 0, ruleId, _context.UserId, _context.UserId, DateTime.Now.ToString(), 0, 0, strValues);
                    }
                }

                string strSql = $"insert into T_BD_BARCODEMAIN({strFieldNames}) values({strValue});";

                // Only the first SQL queued for a barcode is kept, so duplicate codes in one run
                // give a single row.
                if (!doBarcodeCollSql.ContainsKey(dybarcodeStr))
                {
                    doBarcodeCollSql.Add(dybarcodeStr, strSql);
                }
            }
            stepStop = DateTime.Now;
            realTimeSpan = stepStop - stepStart;
            Logger.Info("GetMainData", string.Format(ResManager.LoadKDString("耗时：{0}", "fbf96293b9284adf", SubSystemType.KDC), realTimeSpan.ToString("g")));
        }

        #endregion
    }
}
