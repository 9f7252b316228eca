/*
 * Reads and writes barcode-module data for the platform: rule and bill objects through the
 * metadata and business-data helpers, per-organization settings through a cache with a database
 * fallback, note-print template lists, rule-to-bill links and identifier sequences. The class
 * keeps no fields; shared state lives in named cache regions, each obtained per database ID from
 * the cache manager factory, and in the tables queried here. Settings flow from GetSystemProfile
 * to GetParametersByCategory and setParametersCache, which deserialize parameter rows per
 * organization and store the whole dictionary back under the category key. The bill-filtered
 * GetBarCodeBillSystemParameters builds its model from a settings row that names the bill when one
 * exists, and otherwise from GetSystemProfile values. Several queries choose SQL Server or
 * row-numbered SQL by ctx.DatabaseType, and the sequence repair acts only on Oracle and SQL
 * Server.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Cache;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Serialization;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.Contracts;
using Kingdee.K3.BD.BarCode.Core;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// 服务实现：条码命令服务
    /// </summary>
    [Description("条码命令服务实现")]
    public class BarCodeCommonService : IBarCodeCommonService
    {
     
        /// <summary>
        /// Loads the rule object for one ID with the full dynamic type built from the rule form's
        /// business info, so the result carries every entity the form defines. Unlike LoadBillData,
        /// it reads through BusinessDataServiceHelper.Load rather than LoadFromCache.
        /// </summary>
        public DynamicObject[] GetBarCodeRuleById(Context ctx, long barcodeRuleId)
        {
            FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_BarCodeRule", true);
            DynamicObjectType objType = meta.BusinessInfo.GetDynamicObjectType();

            return BusinessDataServiceHelper.Load(ctx, new object[] { barcodeRuleId }, objType);
        }

        /// <summary>
        /// Loads one object of any form: bill is the form ID whose metadata supplies the dynamic
        /// type, and id is the primary key. It reads through LoadFromCache rather than Load.
        /// </summary>
        public DynamicObject[] LoadBillData(Context ctx, string bill, int id)
        {
            FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(ctx, bill, true);
            DynamicObjectType objType = meta.BusinessInfo.GetDynamicObjectType();

            return BusinessDataServiceHelper.LoadFromCache(ctx, new object[] { id }, objType);
        }

        /// <summary>
        /// Drops cached data in one region of the current database. With the default orgid of -1
        /// the whole key goes; any other value treats the cached entry as a dictionary keyed by
        /// organization ID, the shape setParametersCache stores, and removes only that
        /// organization. A missing cache manager returns at once, and every exception is swallowed,
        /// including one raised when the entry is missing or of another type, so the method never
        /// reports failure.
        /// </summary>
        public void RemoveCache(Context ctx, string region, string key, long orgid = -1)
        {
            IKCacheManager cacheManager = KCacheManagerFactory.Instance.GetCacheManager(region,ctx.DBId);
            if (null == cacheManager)
            {
                return;
            }
            try
            {
                if (orgid == -1)
                {
                    cacheManager.Remove(key);
                }
                else
                {
                    // The dictionary is edited in place and not put back, so the removal reaches
                    // later readers only if Get returned the stored instance.
                    Dictionary<long, DynamicObject> value = cacheManager.Get(key) as Dictionary<long, DynamicObject>;
                    value.Remove(orgid);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 从缓存里面读取数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="region"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private object GetInfoFromCache(Context ctx, string region, string key)
        {
            // Returns the cached value for key in region, or null when the region has no cache
            // manager, the key is absent or Get throws; callers cannot tell these cases apart and
            // treat every one as a miss.
            IKCacheManager cacheManager = KCacheManagerFactory.Instance.GetCacheManager(region,ctx.DBId);
            object val = null;
            if (null == cacheManager)
            {
                return val;
            }
            try
            {
                val = cacheManager.Get(key);
            }
            catch
            {
                val = null;
            }
            return val;
        }

        /// <summary>
        /// 缓存数据到memcache服务器
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="region"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private void SetInfoToCache(Context ctx, string region, string key, object value)
        {
            // A missing cache manager or a failing Put is ignored, so callers cannot assume the
            // value is cached afterwards; GetBarCodeBillSystemParameters reads back and falls back
            // to its own rows for this reason.
            IKCacheManager cacheManager = KCacheManagerFactory.Instance.GetCacheManager(region,ctx.DBId);
            if (null == cacheManager)
            {
                return;
            }
            try
            {
                cacheManager.Put(key, value, null);
            }
            catch
            {
            }

        }     
 
        /// <summary>
        /// 获取条码参数 --  单据过滤
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<DynamicObject> GetBarCodeBillSystemParameters(Context ctx, long orgId)
        {
            // Returns the bill-settings rows of one organization, cached as a List<DynamicObject>
            // under the organization ID in the BarCodeToBillSystemParameters region. A cached
            // value of any other type counts as a miss and is replaced. On a miss the table is
            // read with orgId formatted into the SQL as a number; a null query result returns the
            // empty list without caching anything.
            List<DynamicObject> dyColl = new List<DynamicObject>();
            Object value = GetInfoFromCache(ctx,"BarCodeToBillSystemParameters",orgId.ToString());
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(value) || !(value is List<DynamicObject>))
            {
                #region Sql
                String sql = String.Format(@"SELECT * FROM T_BD_BARCODEBILLSETTING WHERE FORGID={0}", orgId);

                #endregion

                DynamicObjectCollection dic = DBUtils.ExecuteDynamicObject(ctx, sql);

                if (dic == null)
                {
                    return dyColl;
                }
                // The rows are cached as a list so the type test above matches on the next call;
                // caching the DynamicObjectCollection itself would fail the is List<DynamicObject>
                // check and force a reload each time.
                SetInfoToCache(ctx, "BarCodeToBillSystemParameters",orgId.ToString(), dic.ToList());
                // Reads back from the cache; if the Put failed, the loaded rows are used.
                value = GetInfoFromCache(ctx, "BarCodeToBillSystemParameters",orgId.ToString());
                dyColl = value as List<DynamicObject> ?? dic.ToList();
            }
            else
            {
                dyColl = value as List<DynamicObject>;
            }
            return dyColl;
        }


        /// <summary>
        /// 获取条码参数 --  单据过滤
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public BarCodeSysParamsModel GetBarCodeBillSystemParameters(Context ctx, long orgId, String billNo)
        {
            // Builds the scan and print settings for one bill of one organization. The
            // organization's rows are narrowed to those whose FBILLNAME equals billNo; when one
            // matches, the first supplies the values, otherwise they come from the
            // BD_BarCodeParameter system parameters. billNo and orgId are set on the model in both
            // paths.
            List<DynamicObject> dyColl = GetBarCodeBillSystemParameters(ctx, orgId);
            BarCodeSysParamsModel model = new BarCodeSysParamsModel();
            model.billNo = billNo;
            model.orgId = orgId;
            // The first check guards Where against a null list; the second, after filtering, picks
            // the row path or the system-parameter path, so rows for other bills count the same as
            // no rows.
            if (dyColl != null && dyColl.Count > 0)
            {
                dyColl = dyColl.Where(p => Convert.ToString(p["FBILLNAME"]) == billNo).ToList();
            }
            if (dyColl != null && dyColl.Count > 0)
            {
                DynamicObject obj = dyColl[0];

                // Flag columns are read as text, parsed to int and converted to bool, so 0 gives
                // false and any other integer true; for example "1" gives 1 and then true. A null
                // column or non-numeric text throws here instead of taking a default.
                model.IsAllowScanRepeat = Convert.ToBoolean(int.Parse(obj["FBALLOWSCANREPEAT"].ToString()));
                model.IsMergeSameCode = Convert.ToBoolean(int.Parse(obj["FBMERGESAMECODE"].ToString()));
                model.AutoSaveScanRecord = Convert.ToBoolean(int.Parse(obj["FBAUTOSAVESCANRECORD"].ToString()));
                model.AutoSavePrintRecord = Convert.ToBoolean(int.Parse(obj["FBAUTOSAVEPRINTRECOTD"].ToString()));
                model.IsSameCodeRepeatOut = Convert.ToBoolean(int.Parse(obj["FBSAMECODEREPEATOUT"].ToString()));
                // AllowScanCreate, FFIFO and CreateCountRule keep the column's raw text without
                // parsing.
                model.AllowScanCreate = obj["FBALLOWSCANCREATE"].ToString();
                model.FFIFO = obj["FBFIFO"].ToString();
                model.AllowOutQty =Convert.ToBoolean(int.Parse(obj["FBALLOWOUTQTY"].ToString()));
                model.ISUpdateStock =Convert.ToBoolean(int.Parse(obj["FBISUPDATESTOCK"].ToString()));
                model.CreateCountRule = obj["FBCREATECOUNTRULE"].ToString();

                model.IsSameCodeRepeatIn = Convert.ToBoolean(int.Parse(obj["FBSAMECODEREPEATIN"].ToString()));
                model.AutoCreatePaking = Convert.ToBoolean(int.Parse(obj["FBAUTOCREATEPAKING"].ToString()));
                model.AsyncCreateBarCode = Convert.ToBoolean(int.Parse(obj["FBASYNCCREATEBARCODE"].ToString()));

                // AsyncPackage is taken from the FAsyncPackage system parameter even on the row
                // path; Convert.ToBoolean of a null object gives false.
                model.AsyncPackage = Convert.ToBoolean(GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "FAsyncPackage", null));
            }
            else
            {
                // Each call goes through GetSystemProfile, which fetches the category dictionary
                // from the cache again. A key missing or blank in the organization's parameter
                // object, or in organization 0's when that is the fallback, comes back as null
                // because null is the default passed.
                object FAllowScanRepeat = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "AllowScanRepeat", null);
                object FMergeSameCode = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "MergeSameCode", null);
                object FAutoSaveScanRecord = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "AutoSaveScanRecord", null);
                object FAutoSavePrintRecord = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "AutoSavePrintRecord", null);
                object FSameCodeRepeatOut = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "SameCodeRepeatOut", null);
                object FSameCodeRepeatIn = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "SameCodeRepeatIn", null);
                object FAllowScanCreate = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "AllowScanCreate", null);
                object FFIFO = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "FFIFO", null);
                object FAllowOutQty = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "FAllowOutQty", null);
                object FISUpdateStock = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "FISUpdateStock", null);
                object FCreateCountRule = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "FCreateCountRule", null);

                object FAutoCreatePaking = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "FAutoCreatePaking", null);
                object FAsyncCreateBarCode = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "FAsyncCreateBarCode", null);
                object FAsyncPackage = GetSystemProfile(ctx, orgId, "BD_BarCodeParameter", "FAsyncPackage", null);

                // Only when all thirteen values tested here are unset does the model get fixed
                // defaults; FAsyncPackage is not part of the test, and that branch sets
                // AsyncPackage to false whatever its stored value.
                if (FISUpdateStock == null && FCreateCountRule == null &&
                    FAllowScanRepeat == null && FMergeSameCode == null && FAutoSaveScanRecord == null && FAutoSavePrintRecord == null && FSameCodeRepeatOut == null
                    && FAllowScanCreate == null && FFIFO == null && FAllowOutQty == null && FSameCodeRepeatIn == null
                    && FAutoCreatePaking == null && FAsyncCreateBarCode == null)
                {
                    // Defaults with nothing set: the six repeat, merge and auto-save flags are
                    // true, the three text settings are "1", and the five stock, packing and
                    // asynchronous flags are false.
                    model.IsAllowScanRepeat = true;
                    model.IsMergeSameCode = true;
                    model.AutoSaveScanRecord = true;
                    model.AutoSavePrintRecord = true;
                    model.IsSameCodeRepeatOut = true;
                    model.IsSameCodeRepeatIn = true;

                    model.AllowScanCreate = "1";
                    model.FFIFO = "1";
                    model.AllowOutQty = false;
                    model.ISUpdateStock = false;
                    model.CreateCountRule = "1";

                    model.AutoCreatePaking = false;
                    model.AsyncCreateBarCode = false;
                    model.AsyncPackage = false;
                }
                else
                {
                    // Once any tested value is set, an unset flag means false instead of the
                    // default above; with only FFIFO stored, for example, IsAllowScanRepeat
                    // becomes false while AllowScanCreate still falls back to "1".
                    model.IsAllowScanRepeat = (FAllowScanRepeat != null && Convert.ToBoolean(FAllowScanRepeat));
                    model.IsMergeSameCode = (FMergeSameCode != null && Convert.ToBoolean(FMergeSameCode));
                    model.AutoSaveScanRecord = (FAutoSaveScanRecord != null && Convert.ToBoolean(FAutoSaveScanRecord));
                    model.AutoSavePrintRecord = (FAutoSavePrintRecord != null && Convert.ToBoolean(FAutoSavePrintRecord));
                    model.IsSameCodeRepeatOut = (FSameCodeRepeatOut != null && Convert.ToBoolean(FSameCodeRepeatOut));
                    model.IsSameCodeRepeatIn = (FSameCodeRepeatIn != null && Convert.ToBoolean(FSameCodeRepeatIn));
                    model.AllowScanCreate = (FAllowScanCreate == null) ? "1" : Convert.ToString(FAllowScanCreate);
                    model.FFIFO = (FFIFO == null) ? "1" : Convert.ToString(FFIFO);

                    model.AllowOutQty = (FAllowOutQty != null && Convert.ToBoolean(FAllowOutQty));
                    model.ISUpdateStock = (FISUpdateStock != null && Convert.ToBoolean(FISUpdateStock));
                    model.CreateCountRule = (FCreateCountRule == null) ? "1" : Convert.ToString(FCreateCountRule);
                    model.AutoCreatePaking = (FAutoCreatePaking != null && Convert.ToBoolean(FAutoCreatePaking));
                    model.AsyncCreateBarCode = (FAsyncCreateBarCode != null && Convert.ToBoolean(FAsyncCreateBarCode));
                    model.AsyncPackage = (FAsyncPackage != null && Convert.ToBoolean(FAsyncPackage));
                }
            }
            return model;
        }

        /// <summary>
        /// 取值。因为取上级单据体的值，要先判断属于哪个数据包才能取值
        /// </summary>
        public static Object GetFieldValueFromEntity(Field field, DynamicObject entity)
        {
            // Reads a field's value from whichever object in entity's chain owns the field: entity
            // itself, its parent or its grandparent, matched by comparing the field's entity type
            // with each object's DynamicObjectType. This lets a child-entry row read header or
            // parent-entry fields. When no level matches, the result is null, as it is for a null
            // field or entity.
            if (field == null || entity == null)
            {
                return null;
            }

            Object fieldValue = null;

            DynamicObjectType refType = field.Entity.DynamicObjectType;
            if (refType.Equals(entity.DynamicObjectType))
            {
                // A lot field whose input model is not Manual is read from the companion property
                // PropertyName plus "_Text" and returned as a string. This applies only at the
                // entity's own level; parent levels always go through DynamicProperty.
                if (field is LotField && ((LotField)field).InputModel != LotField.Enum_InputModel.Manual)
                {
                    fieldValue = Convert.ToString(entity[field.PropertyName + "_Text"]);
                }
                else
                {
                    fieldValue = field.DynamicProperty.GetValue(entity);
                }

            }
            else
            {
                // The parent is tried first and then the grandparent; a missing grandparent leaves
                // the result null.
                DynamicObject parent = (DynamicObject)entity.Parent;
                if (refType.Equals(parent.DynamicObjectType))
                {
                    fieldValue = field.DynamicProperty.GetValue(parent);
                }
                else
                {
                    parent = (DynamicObject)parent.Parent;
                    if (parent != null)
                    {
                        if (refType.Equals(parent.DynamicObjectType))
                        {
                            fieldValue = field.DynamicProperty.GetValue(parent);
                        }
                    }
                }
            }
            return fieldValue;
        }

        /// <summary>
        /// 获取字段指向基础资料包的值
        /// 一代基础资料没有考虑多子项的情况
        /// </summary>
        public static Object GetItemValueFromBaseData(Field field, DynamicObject basedata)
        {
            // Reads a field from a base-data object, descending into a sub-entity when the field
            // lives there. Types are compared by their string form; when they differ and basedata
            // has a property named after the field's entity type, the first row of that collection
            // is passed back in recursively. An empty collection gives a null first row and so a
            // null result, and a missing property also gives null.
            if (field == null || basedata == null)
            {
                return null;
            }

            Object itemValue = null;

            DynamicObjectType refType = field.Entity.DynamicObjectType;
            //相同包则取值，不相同则取子项
            if (refType.ToString().Equals(basedata.DynamicObjectType.ToString()))
            {
                itemValue = field.DynamicProperty.GetValue(basedata);
            }
            else
            {
                if (basedata.DynamicObjectType.Properties.Contains(refType.ToString()))
                {
                    // The property is cast to DynamicObjectCollection, so a property with that
                    // name must be collection-valued.
                    DynamicObject subItem = ((DynamicObjectCollection)basedata[refType.ToString()]).FirstOrDefault();
                    itemValue = GetItemValueFromBaseData(field, subItem);
                }
            }
            return itemValue;
        }

        /// <summary>
        /// 获取系统参数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="orgId"></param>
        /// <param name="category">分类的key</param>
        /// <param name="key">参数的key</param>
        /// <returns>参数值</returns>
        public object GetSystemProfile(Context ctx, long orgId, string category, string key, object defvalue)
        {
            // Returns one system-parameter value for an organization, or defvalue when the
            // parameter object or the key's value is null, empty or whitespace. An organization
            // missing from the category dictionary triggers a reload for that organization alone;
            // if that still finds nothing, organization 0's entry is used. For example, with rows
            // for organizations 0 and 1 only, a request for organization 5 queries forgid=5, finds
            // no row and answers from organization 0.
            Dictionary<long, DynamicObject> dict = GetParametersByCategory(ctx, category);
            DynamicObject dy = null;
            if (dict.ContainsKey(orgId))
            {
                dy = dict[orgId];
            }
            else
            {
                // The targeted reload adds to the same dictionary instance and writes it back to
                // the cache, so a found organization needs no further query; an organization with
                // no row is queried again on every call.
                setParametersCache(ctx, category, dict, orgId);
                if (dict.ContainsKey(orgId))
                {
                    dy = dict[orgId];
                }
                else if (dy == null && dict.ContainsKey(0))
                {
                    dy = dict[0];
                }
            }
            // A stored null object and a blank value both return defvalue, so an explicitly empty
            // parameter cannot be told apart from a missing one.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dy) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(dy[key]))
                return defvalue;
            else
                return dy[key];
        }

        /// <summary>
        /// Returns the cached organization-to-parameters dictionary for a category from the
        /// Para_Cache_SystemParameterRegion region. A missing entry, an entry of another type or an
        /// empty dictionary all cause a reload of every organization's row, which is written back
        /// to the cache. A category with no rows stays empty and therefore reloads on each call.
        /// </summary>
        private Dictionary<long, DynamicObject> GetParametersByCategory(Context ctx, string category)
        {
            object result = GetInfoFromCache(ctx, "Para_Cache_SystemParameterRegion", category);
            Dictionary<long, DynamicObject> dict = result as Dictionary<long, DynamicObject>;
            if (dict == null || dict.Values.Count < 1)
            {
                dict = new Dictionary<long, DynamicObject>();
                setParametersCache(ctx, category, dict);
            }
            return dict;
        }

        /// <summary>
        /// 缓存数据到memcache服务器
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="category">类型</param>
        /// <param name="dict">值</param>
        /// <param name="orgid">当前组织，为-1时会缓存当前系统参数类型下所有组织的系统参数值</param>
        private void setParametersCache(Context ctx, string category, Dictionary<long, DynamicObject> dict, long orgid = -1)
        {
            // Fills dict with parameter rows for a category and caches dict under the category.
            // The category doubles as a form ID: its metadata supplies the business info the DCXML
            // serializer binds to, so each stored fparameters string is turned back into a
            // DynamicObject of that form's type. With orgid -1 all organizations are read;
            // otherwise only that one.
            IMetaDataService mds = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>();
            FormMetadata meta = (FormMetadata)mds.Load(ctx, category, true);
            BusinessInfo businessInfo = meta.BusinessInfo;
            DcxmlBinder binder = new DynamicObjectDcxmlBinder(businessInfo);
            DcxmlSerializer ser = new DcxmlSerializer(binder);
            // The binder gets a fixed culture instead of the session's, so parsing the stored text
            // does not vary with the user's locale.
            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(2052);
            binder.Culture = ci;

            String sql = "select fid, forgid,fparameters from T_BAS_SYSPARAMETER where fparameterobjid=@objId";
            List<SqlParam> paras = new List<SqlParam>();
            paras.Add(new SqlParam("@objId", System.Data.DbType.String, category));
            // Both the category and the organization reach the query as parameters rather than as
            // SQL text.
            if (orgid != -1)
            {
                sql += " and forgid=@orgId";
                paras.Add(new SqlParam("@orgId", System.Data.DbType.Int64, orgid));
            }
            DataSet data = DBUtils.ExecuteDataSet(ctx, sql, paras);
            foreach (DataRow row in data.Tables[0].Rows)
            {
                Int64 forgid = Convert.ToInt64(row["forgid"]);
                Object fparameters = row["fparameters"];
                DynamicObject dy = null;
                // A row with empty fparameters is still added with a null value, so the
                // organization counts as present and GetSystemProfile returns the default for it
                // instead of falling back to organization 0.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(fparameters))
                {
                    dy = (DynamicObject)ser.DeserializeFromString(fparameters.ToString(), null);
                }
                // Dictionary.Add throws if forgid is already present, so two rows for one
                // organization raise an exception.
                dict.Add(forgid, dy);
            }
            SetInfoToCache(ctx, "Para_Cache_SystemParameterRegion", category, dict);
        }

        /// <summary>
        /// 根据规则ID获取校验位数量
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        public int GetCheckNumByRuleId(Context ctx, long ruleId)
        {
            // Reads FCHECKNUM for a rule; a rule ID with no row gives the default 0.
            string sSql = string.Format(@" SELECT FCHECKNUM FROM T_BD_BARCODERULE WHERE FID = {0} ", ruleId);

            return DBUtils.ExecuteScalar<int>(ctx, sSql, 0);
        }

        /// <summary>
        /// 供前端引用的按照子系统过滤票据模板的静态方法。
        /// </summary>
        public List<EnumItem> GetValidNoteTemplatesBySubSys(Context ctx, string fSubSysID)
        {
            // Lists the note-print templates of one subsystem as enum items captioned in the
            // user's language and sorted by name. The WHERE test on lang.flocaleid keeps only
            // templates with a name row in the user's locale, while a template without an
            // extension row survives through the "is null" branch. The subsystem ID is a
            // parameter; the LCID and model type are numbers formatted into the text.
            List<EnumItem> enumList = new List<EnumItem>();
            StringBuilder strSqlTemp = new StringBuilder();

            strSqlTemp.Append(" select");
            strSqlTemp.Append(" a.fid, lang.fname, ext.flocaleid , ext.fstatus, a.fpackageid from t_meta_objecttype a ");
            strSqlTemp.Append(" left join t_meta_objecttype_l lang on a.fid = lang.fid");
            strSqlTemp.Append(" left join T_META_NOTEPRINTEXTEND ext on a.fid = ext.fid");
            strSqlTemp.Append(" left join t_bos_installedpackage pkg on a.fpackageid = pkg.fpkgid");
            strSqlTemp.Append(" where a.fmodeltypeid = " + 600);
            strSqlTemp.Append(" and a.FSUBSYSID = @FSubSysID");
            strSqlTemp.Append(" and  (ext.flocaleid is null or ext.flocaleid = " + ctx.UserLocale.LCID + ")");
            strSqlTemp.Append(" and lang.flocaleid = " + ctx.UserLocale.LCID);
            strSqlTemp.Append(" order by fname asc");

            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FSubSysID", KDDbType.String, fSubSysID));

            using (IDataReader dr = DBServiceHelper.ExecuteReader(ctx, strSqlTemp.ToString(), pars))
            {
                while (dr.Read())
                {
                    String sTemplateId = DBReaderUtils.GetString(dr, "FId");
                    String sTemplateName = DBReaderUtils.GetString(dr, "FName");

                    // The template ID serves as both EnumId and Value.
                    EnumItem enumItem = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                    enumItem.EnumId = sTemplateId;
                    enumItem.Value = sTemplateId;
                    enumItem.Caption = new LocaleValue(sTemplateName, ctx.UserLocale.LCID);

                    enumList.Add(enumItem);
                }
            }

            return enumList;
        }

        /// <summary>
        /// 供前端引用的按照单据过滤票据模板的静态方法。
        /// </summary>
        public List<EnumItem> GetValidNoteTemplatesByBillId(Context ctx, string billId)
        {
            // Same query and item building as GetValidNoteTemplatesBySubSys, except that templates
            // are matched on FBASEOBJECTID equal to billId, passed as a parameter, and ordered by
            // template ID before name.
            List<EnumItem> enumList = new List<EnumItem>();
            StringBuilder strSqlTemp = new StringBuilder();

            strSqlTemp.Append(" select");
            strSqlTemp.Append(" a.fid, lang.fname, ext.flocaleid , ext.fstatus, a.fpackageid,a.fbaseobjectid from t_meta_objecttype a ");
            strSqlTemp.Append(" left join t_meta_objecttype_l lang on a.fid = lang.fid");
            strSqlTemp.Append(" left join T_META_NOTEPRINTEXTEND ext on a.fid = ext.fid");
            strSqlTemp.Append(" left join t_bos_installedpackage pkg on a.fpackageid = pkg.fpkgid");
            strSqlTemp.Append(" where a.fmodeltypeid = " + 600);
            strSqlTemp.Append(" and a.FBASEOBJECTID = @FBillId");
            strSqlTemp.Append(" and  (ext.flocaleid is null or ext.flocaleid = " + ctx.UserLocale.LCID + ")");
            strSqlTemp.Append(" and lang.flocaleid = " + ctx.UserLocale.LCID);
            strSqlTemp.Append(" order by a.fid asc,fname asc");

            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FBillId", KDDbType.String, billId));

            using (IDataReader dr = DBServiceHelper.ExecuteReader(ctx, strSqlTemp.ToString(), pars))
            {
                while (dr.Read())
                {
                    String sTemplateId = DBReaderUtils.GetString(dr, "FId");
                    String sTemplateName = DBReaderUtils.GetString(dr, "FName");

                    EnumItem enumItem = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                    enumItem.EnumId = sTemplateId;
                    enumItem.Value = sTemplateId;
                    enumItem.Caption = new LocaleValue(sTemplateName, ctx.UserLocale.LCID);

                    enumList.Add(enumItem);
                }
            }

            return enumList;
        } 

        /// <summary>
        /// 通过单据类型获取默认条码规则
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="FormId"></param>
        /// <returns></returns>
        public int GetDefRuleIdbyFormId(Context ctx, string formId)
        {
            #region Sql
            // Finds a rule checked (FISCHECK '1') for a bill form, restricted to rules with
            // FDOCUMENTSTATUS 'C' and FFORBIDSTATUS 'A'. ExecuteScalar takes the first row, so
            // when several rules qualify the one returned depends on the database's row order;
            // none gives 0. UpdateDefFormToRule is the method here that clears this flag.
            string strsql = @"SELECT DISTINCT T.FID  FROM T_BD_BARCODERULETOBILL TB
                                         INNER JOIN T_BD_BARCODERULE T ON TB.FID = T.FID
                                         WHERE FBILLID = @FBILLID AND FISCHECK = '1' AND FDOCUMENTSTATUS = 'C' AND FFORBIDSTATUS = 'A' ";
            int ruleId = DBUtils.ExecuteScalar<int>(ctx, strsql, 0, new SqlParam("@FBILLID", KDDbType.String, formId));

            #endregion


            return ruleId;
        }

        /// <summary>
        /// 保存条码主档中间表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="doBarCode"></param>
        /// <returns></returns>
        public bool SaveBarCodeMainFile(Context ctx, DynamicObject doBarCode)
        {
            // Saves one barcode master record after forcing BarCodeStatus to "C" and ForbidStatus
            // to "A", overwriting the caller's values, and returns the operation's IsSuccess. A
            // null record returns false without calling the service. The object is changed in
            // place, so the caller sees the new statuses even when the save fails.
            if (doBarCode == null)
            {
                return false;
            }

            ISaveService srv = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();

            FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_BarCodeMainFile", true);

            doBarCode["BarCodeStatus"] = "C";
            doBarCode["ForbidStatus"] = "A";

            IOperationResult result = srv.Save(ctx, meta.BusinessInfo, new DynamicObject[] { doBarCode }, null, "");

            return result.IsSuccess;
        }

        /// <summary>
        /// 保存条码主档中间表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="doBarCode"></param>
        /// <returns></returns>
        public bool SaveBarCodeMainFiles(Context ctx, DynamicObjectCollection doBarCodeColl)
        {
            // Saves a collection of barcode master records in one Save call and returns IsSuccess.
            // Unlike SaveBarCodeMainFile it keeps the status fields as given. A null collection
            // returns false; an empty one is still passed to the service.
            if (doBarCodeColl == null)
            {
                return false;
            }

            ISaveService srv = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();
            FormMetadata meta = (FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_BarCodeMainFile", true);
            IOperationResult result = srv.Save(ctx, meta.BusinessInfo, doBarCodeColl.ToArray(), null, "");

            return result.IsSuccess;
        }

        /// <summary>
        /// 获取条码序时簿中的字段信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="sformid"></param>
        /// <param name="sruleid"></param>
        /// <returns></returns>
        public DynamicObjectCollection GetBarCodeItemFieldInfo(Context ctx, string sformid, int sruleid)
        {
            // Lists, for one rule and one bill form, the bill field keys feeding the rule's
            // barcode items, with each item's type and base-data and assistant-data settings. Rule
            // entries reach items through FBARCODEPROPERTYID, and item entries are kept only for
            // the given form, which is a parameter; the int rule ID is formatted into the text.
            // DISTINCT removes repeats when several rule entries point to one item.
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("SELECT DISTINCT TIE.FFIELDKEY ,TI.FTYPE,TI.FBaseData,TI.FBaseDataItem,TI.FAssistantData");
            sbSql.AppendLine("FROM T_BD_BARCODERULEENTRY TRE INNER JOIN T_BD_BARCODERULE TR ON TRE.FID = TR.FID");
            sbSql.AppendLine("INNER JOIN T_BD_BARCODEITEM TI ON TRE.FBARCODEPROPERTYID = TI.FID");
            sbSql.Append("INNER JOIN T_BD_BARCODEITEMENTRY TIE ON TI.FID = TIE.FID AND  TIE.FBILLFORMID = @FBILLFORMID  ");
            sbSql.AppendFormat("WHERE TR.FID = {0}", sruleid);

            List<SqlParam> paras = new List<SqlParam>();
            paras.Add(new SqlParam("@FBILLFORMID", KDDbType.String, sformid));
            return DBUtils.ExecuteDynamicObject(ctx, sbSql.ToString(), null, null, CommandType.Text, paras.ToArray());
        }

        /// <summary>
        /// 获取所有条码主档
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public DynamicObjectCollection GetBarCodeMainFile(Context ctx)
        {
            // Returns all columns of every barcode master row with FDOCUMENTSTATUS 'C' and
            // FFORBIDSTATUS 'A', the values SaveBarCodeMainFile writes; nothing narrows it by
            // organization or material.
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("SELECT * FROM T_BD_BARCODEMAIN WHERE FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A'");
            return DBUtils.ExecuteDynamicObject(ctx, sbSql.ToString());
        }

        /// <summary>
        /// 更新条码规则明细中选择过当前单据的其他规则的当前单据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dBillList"></param>
        /// <returns></returns>
        public bool UpdateDefFormToRule(Context ctx, Dictionary<int, List<string>> dBillList)
        {
            // Clears FISCHECK on the listed bills for each rule, using one MERGE statement per
            // rule with numbered parameters.
            List<int> lRuleIds = dBillList.Select(p => p.Key).ToList();
            // The statements run together as one batch in a single Execute call. For example, {5:
            // ["A","B","A"], 9: ["C"]} gives @FID1=5 with @FBILLID1 holding "A" and "B" after
            // Distinct, and @FID2=9 with @FBILLID2 holding "C". The method returns true whatever
            // the number of changed rows.
            StringBuilder sbSql = new StringBuilder();

            List<SqlParam> list = new List<SqlParam>();
            int index = 1;
            foreach (int ruleId in lRuleIds)
            {
                sbSql.Append(GetUpdateSql(ruleId, dBillList, index));
                list.Add(new SqlParam("@FID" + index, KDDbType.Int32, ruleId));
                list.Add(new SqlParam("@FBILLID" + index, KDDbType.udt_varchartable, dBillList[ruleId].Distinct().ToArray()));
                index++;
            }           

            DBUtils.Execute(ctx, sbSql.ToString(), list);
            return true;
        }

        /// <summary>
        /// Builds the MERGE for one rule: rule-to-bill entries whose FID equals the rule and whose
        /// FBILLID appears in the split bill list get FISCHECK '0'. Only parameter names, suffixed
        /// with index, are formatted into the text, so the values travel as parameters and each
        /// statement in the batch refers to its own pair. The trailing semicolon separates the
        /// concatenated statements.
        /// </summary>
        private string GetUpdateSql(int ruleId, Dictionary<int, List<string>> dBillList, int index)
        {
            return string.Format(@"
            MERGE INTO T_BD_BARCODERULETOBILL IT
            USING (SELECT FENTRYID FROM T_BD_BARCODERULETOBILL T
		            INNER JOIN table(fn_StrSplit({0},',',2)) T1 ON T.FBILLID = T1.FID
		            WHERE T.FID = {1})IT2
            ON (IT.FENTRYID = IT2.FENTRYID) WHEN MATCHED
            THEN UPDATE
            SET IT.FISCHECK = '0' ;
            ", "@FBILLID" + index, "@FID" + index);
        }

        /// <summary>
        /// 在条码规则中选择过需要的单据 
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lFormIds">单据ID集合</param>
        /// <returns></returns>
        public List<string> GetDefFormForRule(Context ctx, List<string> lFormIds)
        {
            // Returns which of the given bill forms already have a checked link (FISCHECK '1') in
            // a rule with FFORBIDSTATUS 'A' and any FDOCUMENTSTATUS except 'Z', a wider status
            // test than GetDefRuleIdbyFormId's 'C'. Input IDs are de-duplicated before going in as
            // a table-valued parameter, and DISTINCT lists each bill once; an empty result means
            // no given bill is linked.
            List<string> lIds = new List<string>();
            String sql = @" SELECT DISTINCT TB.FBILLID AS FFORMID FROM T_BD_BARCODERULEToBill TB
                            INNER JOIN T_BD_BARCODERULE T ON TB.FID = T.FID
                            INNER JOIN table(fn_StrSplit(@FBILLID,',',2)) T1 ON TB.FBILLID = T1.FID
                            WHERE FFORBIDSTATUS = 'A' AND FDOCUMENTSTATUS != 'Z' AND TB.FISCHECK = '1'";
            List<SqlParam> list = new List<SqlParam>();
            list.Add(new SqlParam("@FBILLID", KDDbType.udt_varchartable, lFormIds.Distinct().ToArray()));
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, list))
            {
                while (dr.Read())
                {
                    lIds.Add(dr["FFORMID"].ToString());
                }
            }
            return lIds;
        }        

        /// <summary>
        /// 条码序时簿映射关系
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="sformid"></param>
        /// <param name="sruleid"></param>
        /// <returns></returns>
        public Dictionary<string,string> GetBarCodeItemFieldDic(Context ctx, string sformid, int sruleid)
        {
            // Maps each barcode field key of the rule's items to the bill field it reads on the
            // given form, using the joins of GetBarCodeItemFieldInfo. Rows with a blank key on
            // either side are skipped, and when one barcode key maps to several bill fields the
            // first row read wins; rows (F1, A) then (F1, B) give F1 → A. The query has no ORDER
            // BY, so which row comes first depends on the database.
            Dictionary<string, string> Dic = new Dictionary<string, string>();
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("SELECT DISTINCT TI.FBARCODEFIELDKEY AS FBCFIELDKEY,TIE.FFIELDKEY ");
            sbSql.AppendLine("FROM T_BD_BARCODERULEENTRY TRE INNER JOIN T_BD_BARCODERULE TR ON TRE.FID = TR.FID ");
            sbSql.AppendLine("INNER JOIN T_BD_BARCODEITEM TI ON TRE.FBARCODEPROPERTYID = TI.FID ");
            sbSql.Append("INNER JOIN T_BD_BARCODEITEMENTRY TIE ON TI.FID = TIE.FID AND  TIE.FBILLFORMID = @FBILLFORMID  ");
            sbSql.AppendFormat("WHERE TR.FID = {0}", sruleid);
            List<SqlParam> paras = new List<SqlParam>();
            paras.Add(new SqlParam("@FBILLFORMID", KDDbType.String, sformid));
            using (IDataReader dr = DBUtils.ExecuteReader(ctx,sbSql.ToString(), paras))
            {
                while (dr.Read())
                {
                    if (!Dic.Keys.Contains(dr["FBCFIELDKEY"].ToString())
                        && !string.IsNullOrWhiteSpace(dr["FBCFIELDKEY"].ToString())
                        && !string.IsNullOrWhiteSpace(dr["FFIELDKEY"].ToString()))
                    {
                        Dic.Add(dr["FBCFIELDKEY"].ToString(), dr["FFIELDKEY"].ToString());
                    }
                }
            }
            

            return Dic;
        }

        /// <summary>
        /// True only for a non-empty run of the digits 0 to 9: "0123" matches, "" and "12a" do not.
        /// A null argument makes IsMatch throw.
        /// </summary>
        public bool isNumStr(string sBarCode)
        {
            string pattern = @"^[0-9]+$"; 
            Regex re = new Regex(pattern);
            return re.IsMatch(sBarCode);
        }

        /// <summary>
        /// Computes a modulus-10 check value with weights 3 and 1. Counting from the rightmost
        /// digit, the first, third, fifth and so on go to iEven with weight 3, the rest to iSum
        /// with weight 1, and the result is the distance from the weighted total up to the next
        /// multiple of ten. Example: "123" gives iEven 3+1=4 and iSum 2, total 4*3+2=14, next
        /// multiple 20, so the value is 6, or "06" with inum 2.
        /// </summary>
        public string GetCheckNum(string barNumber,int inum)
        {
            int iSum = 0;
            int iEven = 0;
            int n = 2;
            for (int i = barNumber.Length - 1; i > -1; i--)
            {
                // n starts at 2 so the rightmost digit lands in the weight-3 group; any non-digit
                // character makes Convert.ToInt16 throw, so isNumStr can screen the input first.
                if (n % 2 == 0)
                    iEven += Convert.ToInt16(barNumber.Substring(i, 1));
                else
                    iSum += Convert.ToInt16(barNumber.Substring(i, 1));
                n++;
            }

            // A total already divisible by ten gives 0, as 30 gives 30−30=0. The value is always
            // one digit from 0 to 9, so an inum above 1 only adds leading zeros and PadLeft never
            // shortens it.
            return (Convert.ToInt16(Math.Ceiling(Convert.ToDecimal(iEven * 3 + iSum) / 10) * 10) - (iEven * 3 + iSum)).ToString().PadLeft(inum,'0');
        }

        /// <summary>
        /// 清楚条码规则明细中尾录入条码分割符的值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ruleids"></param>
        /// <returns></returns>
        public bool UpdateRuleSep(Context ctx, List<int> ruleids)
        {
            // For each rule ID, finds the entry with the highest FSEQ among those with FCODEITEM
            // '1' and sets its FSEPERATOR to an empty string, leaving other entries alone.
            // Example: rule 7 with such entries at FSEQ 1 and 3 has only the FSEQ 3 entry cleared.
            // The IDs go in one integer table-valued parameter; the method returns true when
            // Execute reports at least one row and false otherwise.
            string strSql = @"
            MERGE INTO T_BD_BARCODERULEENTRY IT
            USING (SELECT T.FID,MAX(FSEQ) AS  FSEQ FROM T_BD_BARCODERULEENTRY T
		            INNER JOIN TABLE(fn_StrSplit(@FID,',',1)) T1 ON T.FID = T1.FID
		            WHERE FCODEITEM = '1' GROUP BY T.FID )IT2
            ON (IT.FID = IT2.FID AND IT.FSEQ = IT2.FSEQ) WHEN MATCHED
            THEN UPDATE
            SET IT.FSEPERATOR = '' ;";
            List<SqlParam> sqlParams = new List<SqlParam>();
            sqlParams.Add(new SqlParam("@FID", KDDbType.udt_inttable, ruleids.ToArray()));
            int row = DBUtils.Execute(ctx, strSql, sqlParams);
            if (row > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 判断条码单状态是否允许在单据保存
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barCode"></param>
        /// <param name="tarBillFormID"></param>
        /// <returns></returns>
        public bool IsCanOutScan(Context ctx, string barCode, string tarBillFormID)
        {
            // Returns false only when the barcode's stored inventory status is "2" and the target
            // form maps to "2" in BarCodeConst.KEY2INVTYPE, both compared without regard to case.
            // An unknown barcode, which yields an empty status, a form missing from the map or any
            // other pair of values gives true.
            string sBCStatus = GetBarCodeStatusByBarCode(ctx, barCode);
            if (!StringUtils.IsEmpty(sBCStatus))
            {
                if (BarCodeConst.KEY2INVTYPE.ContainsKey(tarBillFormID))
                {
                    if (StringUtils.EqualsIgnoreCase(sBCStatus,"2") &&
                        StringUtils.EqualsIgnoreCase(BarCodeConst.KEY2INVTYPE[tarBillFormID], "2"))
                    {
                        return false;
                    }
                    return true;
                }
            }
            return true;
        }
        /// <summary>
        /// 根据条码获取条码库存状态
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barCode"></param>
        /// <returns></returns>
        private string GetBarCodeStatusByBarCode(Context ctx, string barCode)
        {
            // Reads FBARCODEINVSTATUS for a barcode, returning an empty string when no row exists;
            // with several rows for one barcode, the first row returned is used.
            StringBuilder strSql = new StringBuilder();
            strSql.Append(@"SELECT FBARCODEINVSTATUS From T_BD_BARCODEMAIN WHERE FBARCODE=@FBARCODE;");
            return DBUtils.ExecuteScalar<string>(ctx, strSql.ToString(), string.Empty, new SqlParam("@FBARCODE", KDDbType.String, barCode));
        }
        /// <summary>
        /// 是否第一次入库再出库
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="barCode"></param>
        /// <param name="tarBillFormID"></param>
        /// <returns></returns>
        public bool IsFirstInThenOut(Context ctx, string barCode, string tarBillFormID)
        {
            // Looks up the form ID of the barcode's most recent scan record by FBizDate, and
            // returns false when both that form and tarBillFormID are among the seven forms in
            // Dic. A last scan on SAL_OUTSTOCK with target PUR_MRB gives false; a target outside
            // the set, or a barcode with no scan record, gives true. Only Dic's keys are used, and
            // lookups are case-sensitive, so form IDs must match exactly.
            DatabaseType dataType = ctx.DatabaseType;
            string bfid = string.Empty;
            Dictionary<string, string> Dic = new Dictionary<string, string>();
            Dic.Add("SAL_OUTSTOCK", "SAL_OUTSTOCK");
            Dic.Add("PRD_PickMtrl", "PRD_PickMtrl");
            Dic.Add("PRD_FeedMtrl", "PRD_FeedMtrl");
            Dic.Add("STK_StockCountLoss", "STK_StockCountLoss");
            Dic.Add("PUR_MRB", "PUR_MRB");
            Dic.Add("STK_MisDelivery", "STK_MisDelivery");
            Dic.Add("STK_TRANSFEROUT", "STK_TRANSFEROUT");
            

            // SQL Server keeps the newest row with TOP 1; other databases number rows by FBIZDATE
            // descending and keep row 1, giving the same single row. Rows tied on date leave the
            // choice to the database.
            if (dataType == DatabaseType.MS_SQL_Server)
            {
                String strSql = "SELECT TOP 1 FBILLFORMID FROM t_UN_SCANRSHead WHERE FBARCODE=@FBARCODE ORDER BY FBizDate DESC";

                bfid = DBUtils.ExecuteScalar<string>(ctx, strSql, string.Empty, new SqlParam("@FBARCODE", KDDbType.String, barCode));

            }
            else
            {
                String strSql = " SELECT FBILLFORMID FROM (SELECT ROW_NUMBER() OVER (ORDER BY FBIZDATE DESC) RNO, FBILLFORMID FROM t_UN_SCANRSHead WHERE FBARCODE=@FBARCODE)WHERE RNO <= 1  ORDER BY FBILLFORMID ";

                bfid = DBUtils.ExecuteScalar<string>(ctx, strSql, string.Empty, new SqlParam("@FBARCODE", KDDbType.String, barCode));

            }

            if (!StringUtils.IsEmpty(bfid))
            {
                if (Dic.ContainsKey(bfid) && Dic.ContainsKey(tarBillFormID))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 根据物料和仓库获取最近一次入库时间
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="materialNumber"></param>
        /// <param name="stocknumber"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public string GetBillDateByMaterial(Context ctx, string materialNumber, string stocknumber, string barcode)
        {
            // Returns, as a string, the earliest FBILLDATE among barcode master rows with
            // FBARCODEINVSTATUS 1 for the given material and stock numbers, excluding the barcode
            // passed in; an empty string means no other barcode qualifies. The WHERE tests on the
            // joined numbers drop rows the left joins leave unmatched. After the query, strSql
            // holds the date text rather than SQL.
            DatabaseType dataType = ctx.DatabaseType;
            string strSql = string.Empty;
            SqlParam[] paras = new SqlParam[]
            {
                new SqlParam("@FMATERIALNUMBER", KDDbType.String, materialNumber),
                new SqlParam("@FSTOCKNUMBER", KDDbType.String, stocknumber),
                new SqlParam("@FBARCODE", KDDbType.String, barcode)
            };
            if (dataType == DatabaseType.MS_SQL_Server)
            {
                strSql = "select TOP 1 v1.FBILLDATE  from T_BD_BARCODEMAIN v1\r\n" +
                               "Left Join T_BD_MATERIAL v2 on v1.FMATERIALID=v2.FMATERIALID \r\n" +
                                "Left Join T_BD_STOCK v3 on v1.FSTOCKID=v3.FSTOCKID\r\n" +
                                "WHERE v1.FBARCODEINVSTATUS=1 AND v2.FNUMBER=@FMATERIALNUMBER AND V3.FNUMBER=@FSTOCKNUMBER AND v1.FBARCODE<>@FBARCODE  ORDER BY FBILLDATE ASC";

                strSql =  DBUtils.ExecuteScalar<string>(ctx, strSql, string.Empty, paras);
            }
            else
            {
                strSql = " SELECT FBILLDATE FROM (SELECT ROW_NUMBER() OVER (ORDER BY FBILLDATE ASC) RNO, FBILLDATE \r\n" +
                            "from T_BD_BARCODEMAIN v1\r\n" +
                            "Left Join T_BD_MATERIAL v2 on v1.FMATERIALID=v2.FMATERIALID \r\n" +
                            "Left Join T_BD_STOCK v3 on v1.FSTOCKID=v3.FSTOCKID\r\n" +
                            "WHERE v1.FBARCODEINVSTATUS=1 AND v2.FNUMBER=@FMATERIALNUMBER AND V3.FNUMBER=@FSTOCKNUMBER AND v1.FBARCODE<>@FBARCODE)WHERE RNO <= 1  ORDER BY FBILLDATE ";
                strSql = DBUtils.ExecuteScalar<string>(ctx, strSql, string.Empty, paras);
            }
            return strSql;
        }

        /// <summary>
        /// 通过仓库和库位编码获取库位ID
        /// </summary>
        public long GetStockLocIDByStockID(Context ctx, long lStockID, string stockLocNumber)
        {
            #region SQL
            // Finds a stock location ID from a stock ID and the location's number. Each flex item
            // of the stock maps to a column "FF" plus the flex ID on the flex-value detail table;
            // one join per item fetches that dimension's entry, and the FNumber values joined with
            // the + operator are compared to stockLocNumber. Example: flex IDs 100001 and 100002
            // give joins v1 on t1.FF100001 and v2 on t1.FF100002 and the test
            // v1.FNumber+v2.FNumber=@FSTOCKLOCNUMBER, so the number is the parts run together
            // without separators. No match returns 0.
            Dictionary<string, string> dic = new Dictionary<string, string>();

            long joinIndex = 0;
            string locNumberExpr = string.Empty;

            string sSql = string.Format(@"select FFLEXID from T_BD_STOCKFLEXITEM where FSTOCKID={0}",lStockID);
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sSql))
            {
                while (dr.Read())
                {
                    // Dictionary.Add throws if one FFLEXID is listed twice for the stock; the
                    // values, not the keys, feed the joins below.
                    dic.Add(dr["FFLEXID"].ToString(), "FF" + dr["FFLEXID"].ToString());
                }
                dr.Close();
            }

            StringBuilder strb = new StringBuilder();
            strb.AppendFormat(@"select t.FSTOCKLOCID
                                from T_BD_FLEXVALUESCOM t 
                                left join T_BAS_FLEXVALUESDETAIL t1 on t.FSTOCKLOCID=t1.FID");
 

            // Aliases v1, v2 and so on follow the order dic.Values yields, and the number
            // expression uses the same order, so the expected number has its parts in that order.
            foreach (string flexColumn in dic.Values)
            {
                joinIndex++;
                strb.AppendFormat(" LEFT JOIN T_BAS_FLEXVALUESENTRY v{0} on t1.{1}=v{2}.FENTRYID",joinIndex,flexColumn,joinIndex);

                locNumberExpr += string.Format("v{0}.FNumber+", joinIndex);
            }
            strb.AppendFormat(" Where t.FSTOCKID={0}",lStockID);

            List<SqlParam> paras = new List<SqlParam>();
            // With no flex items the number condition is left off, stockLocNumber is ignored, and
            // the query returns the first location row for the stock, whatever its number.
            if (locNumberExpr.Length > 0)
            {
                // Drops the trailing + left by the loop: "v1.FNumber+v2.FNumber+" becomes
                // "v1.FNumber+v2.FNumber".
                locNumberExpr = locNumberExpr.Substring(0, locNumberExpr.Length - 1);
                strb.AppendFormat(" AND {0}=@FSTOCKLOCNUMBER",locNumberExpr);
                paras.Add(new SqlParam("@FSTOCKLOCNUMBER", KDDbType.String, stockLocNumber));
            }
            #endregion

            long stockLocId = DBUtils.ExecuteScalar<long>(ctx, strb.ToString(), 0, paras.ToArray());
            Logger.Info("BarCodeCommonService GetStockLocIDByStockID", "result:" + stockLocId + "SQL:" + strb.ToString());
            return stockLocId;
        }



        /// <summary>
        /// 修复编码顺序号
        /// </summary>
        /// <param name="ctx"></param>
        public void RepairBarCodeSeq(Context ctx)
        {
            // Moves the Z_BAS_Item sequence or identity past the largest FID in T_BD_BARCODEMAIN.
            // The comparison value is one value requested from the T_BAS_Item sequence through the
            // DB service, and that request happens even when no repair follows. Only the Oracle
            // types and SQL Server are handled; any other database returns unchanged.
            IDBService service = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            long value = service.GetSequenceInt64(ctx, "T_BAS_Item", 1).FirstOrDefault();
            switch (ctx.DatabaseType)
            {
                case DatabaseType.Oracle:
                case DatabaseType.Oracle9:
                case DatabaseType.Oracle10:
                    RepairOracleMaxValue(ctx, "Z_BAS_Item", "T_BD_BARCODEMAIN", value);
                    break;
                //sql server
                case DatabaseType.MS_SQL_Server:
                    RepairSqlMaxValue(ctx, "Z_BAS_Item", "T_BD_BARCODEMAIN", value);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Oracle修复最大值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="seqName"></param>
        /// <param name="tableName"></param>
        /// <param name="seqValue"></param>
        private void RepairOracleMaxValue(Context ctx, string seqName, string tableName, long seqValue)
        {
            // A sequence value already above the table maximum leaves things as they are.
            // Otherwise the increment becomes the gap plus one, one nextval jumps past the
            // maximum, and the increment returns to 1. Example: seqValue 100200 and maxValue
            // 100500 give an increment of 301, so if the sequence last returned 100200 the drawn
            // value is 100501 and later ones continue by 1.
            long maxValue = GetOracleTableMaxSeq(ctx, tableName);
            //当前序列值大于表最大序列值，不需重置
            if (seqValue > maxValue)
            {
                return;
            }
            //差值
            long value = maxValue - seqValue + 1;
            //重置
            string sql = string.Format("/*dialect*/ alter sequence {0} increment by {1}", seqName, value);
            // The order matters: resetting the increment before the nextval would skip the jump,
            // and leaving out the reset would keep the large increment for every later value.
            DBUtils.Execute(ctx, sql);
            //执行作废
            sql = string.Format("/*dialect*/ select {0}.nextval from dual", seqName);
            DBUtils.Execute(ctx, sql);
            //重置为原始状态
            sql = string.Format("/*dialect*/ alter sequence {0} increment by 1", seqName);
            DBUtils.Execute(ctx, sql);
        }

        /// <summary>
        /// SQLServer修复最大值
        /// </summary>
        /// <param name="ctx"></param>
        private void RepairSqlMaxValue(Context ctx, string seqName, string tableName, long seqValue)
        {
            // Reseeds the identity named by seqName to the table maximum plus one when the
            // sequence value is not already above it; maxValue 100500 reseeds to 100501. Name and
            // value are formatted into a dialect statement, so it runs as written on SQL Server.
            long maxValue = GetSqlServerTableMaxSeq(ctx, tableName);
            //当前序列值大于表最大序列值，不需重置
            if (seqValue > maxValue)
            {
                return;
            }
            long value = maxValue + 1;
            //重置
            string resetsql = string.Format("/*dialect*/ DBCC CHECKIDENT ({0}, RESEED, {1})", seqName, value);
            DBUtils.Execute(ctx, resetsql);
        }

        /// <summary>
        /// 获取SqlServer表编码最大值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private long GetSqlServerTableMaxSeq(Context ctx, string tableName)
        {
            // Returns the largest FID in tableName but never less than 100000: an empty table
            // name, an empty table or a value that cannot convert to long all give 100000. A
            // maximum of 42 still returns 100000, while 250000 returns 250000. The table name is
            // formatted into dialect SQL, so it must be a plain table name.
            if (string.IsNullOrEmpty(tableName))
            {
                return 100000;
            }
            string sql = string.Format("/*dialect*/ select max(t.FID) from {0} t", tableName);
            object obj = DBUtils.ExecuteScalar(ctx, sql, (List<SqlParam>)null);
            if (obj == DBNull.Value || obj == null)
            {
                return 100000;
            }
            long dbMax = 100000;
            try
            {
                dbMax = Convert.ToInt64(obj);
            }
            catch { }
            return Math.Max(dbMax, 100000);
        }

        /// <summary>
        /// 获取Oracle表编码最大值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private long GetOracleTableMaxSeq(Context ctx, string tableName)
        {
            // Same computation as GetSqlServerTableMaxSeq with the same 100000 floor and identical
            // SQL; only the Oracle repair path calls it.
            if (string.IsNullOrEmpty(tableName))
            {
                return 100000;
            }
            string sql = string.Format("/*dialect*/ select max(t.FID) from {0} t", tableName);
            object obj = DBUtils.ExecuteScalar(ctx, sql, (List<SqlParam>)null);
            if (obj == DBNull.Value || obj == null)
            {
                return 100000;
            }
            long dbMax = 100000;
            try
            {
                dbMax = Convert.ToInt64(obj);
            }
            catch { }
            return Math.Max(dbMax, 100000);
        }
    }
}
