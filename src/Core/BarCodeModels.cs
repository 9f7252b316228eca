/*
 * Holds the plain data types shared by the barcode contracts and services. These are enums naming
 * rule and property kinds, a message-only exception, a fixed form-to-stock-direction table, and
 * property bags for creation results, system parameters, rule content items and scan-task schemes.
 * None of the classes validate or compute anything. Every property is an auto-property, so
 * reference-typed ones start as null until whoever builds the object fills them.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.BD.BarCode.Core
{
    /// <summary>
    /// 条码规则类型
    /// </summary>
    public enum BarCodeExplainTypeEnum
    {
        Rule,
        DynamicExp,
        BitchMainComp
    }

    /// <summary>
    /// 条码属性的解析类型
    /// </summary>
    public enum BarCodePropertyTypeEnum
    {
        /// <summary>
        /// Values run from T_MATCHTEXT = 0 to RELATEDFLEXGROUP = 15 in declaration order. Inserting
        /// a member before another changes the number of every later one.
        /// </summary>
        T_MATCHTEXT,
        T_MATCHBASE,
        F_MATCHBASE,
        F_MATCHBILL,
        INT,
        DECIMAL,
        TEXT,
        DATE,
        SEPERATOR,
        FixFlag,
        SerialNumber,
        PackingNum,
        V_Serial,
        UnitConvert,
        SSpec,
        RELATEDFLEXGROUP
    }

    /// <summary>
    /// Carries only a message and no inner exception, so a catch block can tell it apart from other
    /// Exception types by type alone.
    /// </summary>
    public class BarCodeExplainException : Exception
    {
        public BarCodeExplainException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// KEY2INVTYPE uses the default case-sensitive comparer, so STK_InStock and STK_INSTOCK would
    /// be different keys. A form id not listed has no direction, and reading it through the indexer
    /// throws KeyNotFoundException.
    /// </summary>
    public static class BarCodeConst
    {
        /// <summary>
        /// 单据 → 库存方向："1" 入库，"2" 出库
        /// </summary>
        public static readonly Dictionary<string, string> KEY2INVTYPE = new Dictionary<string, string>
        {
            { "STK_InStock", "1" },
            { "PRD_INSTOCK", "1" },
            { "STK_MISCELLANEOUS", "1" },
            { "STK_TRANSFERIN", "1" },
            { "SAL_RETURNSTOCK", "1" },
            { "STK_StockCountGain", "1" },
            { "SAL_OUTSTOCK", "2" },
            { "PRD_PickMtrl", "2" },
            { "PRD_FeedMtrl", "2" },
            { "STK_StockCountLoss", "2" },
            { "PUR_MRB", "2" },
            { "STK_MisDelivery", "2" },
            { "STK_TRANSFEROUT", "2" }
        };
    }

    /// <summary>
    /// Until set, AllDataRight is false and the list properties are null.
    /// </summary>
    public class BarCodeCreateResult
    {
        public bool AllDataRight { get; set; }
        public string ErrInfo { get; set; }
        /// <summary>
        /// A list of pairs rather than a dictionary, so the same int key may appear more than once
        /// and insertion order is kept.
        /// </summary>
        public List<KeyValuePair<int, List<string>>> CodeNumbers { get; set; }
        public List<KeyValuePair<int, Dictionary<string, List<string>>>> BoxContrastNumbers { get; set; }
        public List<string> ExistedNumbers { get; set; }
    }

    public class BarCodeSysParamsModel
    {
        public string billNo { get; set; }
        public long orgId { get; set; }
        public bool IsAllowScanRepeat { get; set; }
        public bool IsMergeSameCode { get; set; }
        public bool AutoSaveScanRecord { get; set; }
        public bool AutoSavePrintRecord { get; set; }
        public bool IsSameCodeRepeatOut { get; set; }
        public bool IsSameCodeRepeatIn { get; set; }
        public string AllowScanCreate { get; set; }
        public string FFIFO { get; set; }
        public bool AllowOutQty { get; set; }
        public bool ISUpdateStock { get; set; }
        public string CreateCountRule { get; set; }
        public bool AutoCreatePaking { get; set; }
        public bool AsyncCreateBarCode { get; set; }
        public bool AsyncPackage { get; set; }
    }

    public class BarCodeRuleContent
    {
        public int Seq { get; set; }
        public DynamicObject BarCodeProperty { get; set; }
        public int CodeLength { get; set; }
        public string ProjectValue { get; set; }
        /// <summary>
        /// AddChar and Seperator are char, so an unset value is '\0', not a space.
        /// </summary>
        public char AddChar { get; set; }
        public string AlignType { get; set; }
        public bool IsCodeItem { get; set; }
        public bool IsSumItem { get; set; }
        public char Seperator { get; set; }
        public string Note { get; set; }
        public DynamicObject Format { get; set; }
        public bool IsFIsPCMatch { get; set; }
        public bool IsFChangePre { get; set; }
    }

    public class BarCodeScanTaskSchemeModel
    {
        public int Id { get; set; }
        public string CreateType { get; set; }
        public string Frequency { get; set; }
        public short Day { get; set; }
        public short Hour { get; set; }
        public short Minute { get; set; }
        public short Second { get; set; }
        public DateTime NextExeTime { get; set; }
    }

    public class BarCodeScanTaskBuildSchRecord
    {
        public string Status { get; set; }
        public string ResultDesc { get; set; }
        public DateTime EndTime { get; set; }
    }
}
