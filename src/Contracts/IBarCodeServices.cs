/*
 * Declares the service contracts of the barcode module: common commands and lookups, barcode
 * creation by rule, barcode parsing, and print bookkeeping. Callers reach implementations through
 * the platform service factory, as BarCodeCommonServiceHelper does for the common service, so
 * nothing here binds a concrete class. Every member takes the caller's Context first, except the
 * two string helpers isNumStr and GetCheckNum.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.BarCode.Core;

namespace Kingdee.K3.BD.BarCode.Contracts
{
    /// <summary>
    /// 条码命令服务
    /// </summary>
    public interface IBarCodeCommonService
    {
        DynamicObject[] GetBarCodeRuleById(Context ctx, long barcodeRuleId);
        DynamicObject[] LoadBillData(Context ctx, string bill, int id);
        /// <summary>
        /// Callers may omit orgid, which then arrives as -1.
        /// </summary>
        void RemoveCache(Context ctx, string region, string key, long orgid = -1);
        List<DynamicObject> GetBarCodeBillSystemParameters(Context ctx, long orgId);
        /// <summary>
        /// Overload of the list-returning form above. It also takes a bill number and returns the
        /// typed BarCodeSysParamsModel, whose properties include billNo and orgId.
        /// </summary>
        BarCodeSysParamsModel GetBarCodeBillSystemParameters(Context ctx, long orgId, string billNo);
        object GetSystemProfile(Context ctx, long orgId, string category, string key, object defvalue);
        int GetCheckNumByRuleId(Context ctx, long ruleId);
        List<EnumItem> GetValidNoteTemplatesBySubSys(Context ctx, string fSubSysID);
        List<EnumItem> GetValidNoteTemplatesByBillId(Context ctx, string billId);
        int GetDefRuleIdbyFormId(Context ctx, string formId);
        bool SaveBarCodeMainFile(Context ctx, DynamicObject doBarCode);
        bool SaveBarCodeMainFiles(Context ctx, DynamicObjectCollection doBarCodeColl);
        DynamicObjectCollection GetBarCodeItemFieldInfo(Context ctx, string sformid, int sruleid);
        DynamicObjectCollection GetBarCodeMainFile(Context ctx);
        bool UpdateDefFormToRule(Context ctx, Dictionary<int, List<string>> dBilllList);
        List<string> GetDefFormForRule(Context ctx, List<string> lFormIds);
        Dictionary<string, string> GetBarCodeItemFieldDic(Context ctx, string sformid, int sruleid);
        bool isNumStr(string sBarCode);
        string GetCheckNum(string barNumber, int inum);
        bool UpdateRuleSep(Context ctx, List<int> ruleids);
        bool IsCanOutScan(Context ctx, string barCode, string tarBillFormID);
        bool IsFirstInThenOut(Context ctx, string barCode, string tarBillFormID);
        string GetBillDateByMaterial(Context ctx, string materialNumber, string stocknumber, string barcode);
        long GetStockLocIDByStockID(Context ctx, long lStockID, string stockLocNumber);
        void RepairBarCodeSeq(Context ctx);
    }

    /// <summary>
    /// 条码生成服务
    /// </summary>
    public interface IBarCodeCreateService
    {
        /// <summary>
        /// Returns a BarCodeCreateResult. Its AllDataRight and ErrInfo properties and its int-keyed
        /// number lists hold the outcome for the given rule and entities.
        /// </summary>
        BarCodeCreateResult BarCodeCreateByRule(Context ctx, BusinessInfo billInfo, long sRuleId, ExtendedDataEntity[] barCodeDataEntity);
    }

    /// <summary>
    /// 条码解析服务
    /// </summary>
    public interface IBarCodeExplainService
    {
        DynamicObject ExplainBarCode(Context ctx, string barcode, long barcodeRule, string billTypeName, string billNo);
        /// <summary>
        /// Unlike ExplainBarCode, this variant takes barcodeRuleID by ref, so the implementation
        /// can hand a rule id back to the caller along with the parsed object.
        /// </summary>
        DynamicObject ExplainBarCode_New(Context ctx, string barcode, long barcodeRule, string billTypeName, string billNo, ref long barcodeRuleID);
        string ExplainBarCodeToJsonString(Context ctx, string barcode, long barcodeRule, string billTypeName, string billNo);
    }

    /// <summary>
    /// 条码打印服务
    /// </summary>
    public interface IBarCodePrintService
    {
        /// <summary>
        /// Printer lookups and SavePrintAddress are keyed by user, organization and client ip
        /// together.
        /// </summary>
        List<EnumItem> GetLocalPrinters(Context ctx, long userId, long orgId, string ip);
        string GetDefaultPrinter(Context ctx, long userId, long orgId, string ip);
        void UpdatePrintCountToMain(Context ctx, string barcode, long userId, DateTime printDt, long ruleId, int printNumber, int printCount);
        int GetPrintCountByBarCode(Context ctx, string barCode);
        DynamicObjectCollection IsPrintedBarCodes(Context ctx, string billNos, string itemIDs, string formID);
        bool IsPrintedBarCode(Context ctx, string billNo, long lItemID, string formID);
        void SavePrintAddress(Context ctx, string printAddress, long userId, long orgId, string ip);
    }
}
