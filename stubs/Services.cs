// Stand-in for the host platform (BOS): its services, service helpers and small utilities.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>The stand-in's own service for a host interface, else the loaded class that implements it.</summary>
        public static T GetService<T>()
        {
            object service;
            if (!services.TryGetValue(typeof(T), out service))
            {
                Type type = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                    .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                    .First(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
                service = Activator.CreateInstance(type);
                services[typeof(T)] = service;
            }
            return (T)service;
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IDBService
    {
        void AutoSetPrimaryKey(Context ctx, DynamicObject[] dataObjects, DynamicObjectType dt);

        IEnumerable<long> GetSequenceInt64(Context ctx, string tableName, int count);

        void LoadReferenceObject(Context ctx, DynamicObject[] dataObjects, DynamicObjectType dt, bool arg4);
    }

    public interface IMetaDataService
    {
        FormMetadata Load(Context ctx, string formId, bool arg3 = true);
    }

    public interface ISaveService
    {
        IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] dataObjects, object option = null, string operationNumber = "");
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, object[] pkArray, DynamicObjectType type);

        DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type);
    }

    public interface ITimeService
    {
        DateTime GetSystemDateTime(Context ctx);
    }

    public interface IScheduleService
    {
        void Run(Context ctx, Schedule schedule);
    }

    public static class ServiceFactory
    {
        public static T GetService<T>(Context ctx)
        {
            return Kingdee.BOS.App.ServiceHelper.GetService<T>();
        }
    }

    internal class HostServices : IDBService, IMetaDataService, ISaveService, IViewService, ITimeService
    {
        public void AutoSetPrimaryKey(Context ctx, DynamicObject[] dataObjects, DynamicObjectType dt)
        {
            OrmStore.AutoSetPrimaryKey(ctx, dataObjects, dt);
        }

        public IEnumerable<long> GetSequenceInt64(Context ctx, string tableName, int count)
        {
            return OrmStore.GetSequence(ctx, tableName, count);
        }

        public void LoadReferenceObject(Context ctx, DynamicObject[] dataObjects, DynamicObjectType dt, bool arg4)
        {
            OrmStore.LoadReferenceObject(ctx, dataObjects, dt);
        }

        public FormMetadata Load(Context ctx, string formId, bool arg3 = true)
        {
            return MetadataStore.Load(formId);
        }

        public IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] dataObjects, object option = null, string operationNumber = "")
        {
            return OrmStore.Save(ctx, info, dataObjects);
        }

        public DynamicObject[] Load(Context ctx, object[] pkArray, DynamicObjectType type)
        {
            return OrmStore.Load(ctx, pkArray, type);
        }

        public DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type)
        {
            return OrmStore.Load(ctx, new[] { pk }, type).FirstOrDefault();
        }

        public DateTime GetSystemDateTime(Context ctx)
        {
            return DateTime.Now;
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class MetaDataServiceHelper
    {
        public static FormMetadata Load(Context ctx, string formId, bool arg3 = true)
        {
            return MetadataStore.Load(formId);
        }
    }

    public static class BusinessDataServiceHelper
    {
        public static DynamicObject[] Load(Context ctx, object[] pkArray, DynamicObjectType type)
        {
            return OrmStore.Load(ctx, pkArray, type);
        }

        public static DynamicObject[] Load(Context ctx, string formId, object a3, OQLFilter filter)
        {
            return OrmStore.Load(ctx, formId, filter);
        }

        public static DynamicObject[] LoadFromCache(Context ctx, object[] pkArray, DynamicObjectType type)
        {
            // Reads straight from the store on every call, with no cache in between; the
            // platform's LoadFromCache serves repeated reads from its cache.
            return Load(ctx, pkArray, type);
        }

        public static DynamicObject[] LoadFromCache(Context ctx, string formId, object a3, OQLFilter filter)
        {
            return Load(ctx, formId, a3, filter);
        }

        public static DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type)
        {
            return Load(ctx, new[] { pk }, type).FirstOrDefault();
        }
    }

    public static class QueryServiceHelper
    {
        public static DynamicObjectCollection GetDynamicObjectCollection(Context ctx, Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter para, object a3)
        {
            FormMetadata meta = MetadataStore.Load(para.FormId);
            string sql = string.Format("SELECT {0} FROM {1}", string.Join(",", para.SelectItems.Select(s => s.Key)), meta.BusinessInfo.Entities[0].TableName);
            if (!string.IsNullOrWhiteSpace(para.FilterClauseWihtKey))
            {
                sql += " WHERE " + para.FilterClauseWihtKey;
            }
            return Kingdee.BOS.App.Data.DBUtils.ExecuteDynamicObject(ctx, sql);
        }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class SelectorItemInfo
    {
        public string Key { get; set; }

        public static List<SelectorItemInfo> CreateItems(string selectItems)
        {
            return selectItems.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => new SelectorItemInfo { Key = s }).ToList();
        }
    }

    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }

        public List<SelectorItemInfo> SelectItems { get; set; }

        public string FilterClauseWihtKey { get; set; }
    }
}

namespace Kingdee.BOS.Core
{
    public class ExtendedDataEntity
    {
        public ExtendedDataEntity(DynamicObject dataEntity)
        {
            DataEntity = dataEntity;
        }

        public DynamicObject DataEntity { get; private set; }
    }

    public class Schedule
    {
        public DateTime ExecuteTime { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public class ValidationErrorInfo
    {
        public string Message { get; set; }
    }

    public interface IOperationResult
    {
        bool IsSuccess { get; }

        List<ValidationErrorInfo> ValidationErrors { get; }
    }

    public class OperationResult : IOperationResult
    {
        public bool IsSuccess { get; set; }

        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
    }
}

namespace Kingdee.BOS.Cache
{
    public interface IKCacheManager
    {
        object Get(string key);

        void Put(string key, object value, object option);

        void Remove(string key);
    }

    /// <summary>An in-process cache per region and data center.</summary>
    public class KCacheManagerFactory
    {
        public static readonly KCacheManagerFactory Instance = new KCacheManagerFactory();

        private readonly Dictionary<string, IKCacheManager> managers = new Dictionary<string, IKCacheManager>();

        public IKCacheManager GetCacheManager(string region, string dbId)
        {
            string name = region + "|" + dbId;
            IKCacheManager manager;
            if (!managers.TryGetValue(name, out manager))
            {
                manager = new MemoryCache();
                managers[name] = manager;
            }
            return manager;
        }

        private class MemoryCache : IKCacheManager
        {
            private readonly Dictionary<string, object> values = new Dictionary<string, object>();

            public object Get(string key)
            {
                object value;
                return values.TryGetValue(key, out value) ? value : null;
            }

            public void Put(string key, object value, object option)
            {
                values[key] = value;
            }

            public void Remove(string key)
            {
                values.Remove(key);
            }
        }
    }
}

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        public static void Info(string source, string message, bool arg3 = false)
        {
            Console.Error.WriteLine("INFO  [" + source + "] " + message);
        }

        public static void Error(string source, string message, Exception e)
        {
            Console.Error.WriteLine("ERROR [" + source + "] " + message + (e == null ? "" : " " + e));
        }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { BASE, BD, KDC, SCM }

    public static class ResManager
    {
        public static string LoadKDString(string text, string resId, SubSystemType subSystem, params object[] args)
        {
            // Returns the given text unchanged and ignores the resource id, subsystem and args;
            // the platform looks the text up by its resource id in the user's language.
            return text;
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class ObjectUtils
    {
        public static bool IsNullOrEmpty(object value)
        {
            return value == null || value is DBNull || (value is string && ((string)value).Length == 0);
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this object value)
        {
            if (value is char)
            {
                return char.IsWhiteSpace((char)value) || (char)value == '\0';
            }
            return IsNullOrEmpty(value) || (value is string && string.IsNullOrWhiteSpace((string)value));
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsEmpty(string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static bool IsNumeric(string s)
        {
            decimal value;
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }
    }

    public static class DateTimeFormatUtils
    {
        public static bool IsValidDate(DateTime dt)
        {
            return dt > new DateTime(1900, 1, 1) && dt < new DateTime(9999, 12, 31);
        }
    }
}

namespace Kingdee.BOS.Serialization
{
    public class DcxmlBinder
    {
        public CultureInfo Culture { get; set; }

        public bool OnlyDbProperty { get; set; }
    }

    public class DynamicObjectDcxmlBinder : DcxmlBinder
    {
        public DynamicObjectDcxmlBinder(BusinessInfo info)
        {
            BusinessInfo = info;
        }

        public BusinessInfo BusinessInfo { get; private set; }
    }

    /// <summary>Reads a form's head object from plain XML: one element per property.</summary>
    public class DcxmlSerializer
    {
        private readonly DcxmlBinder binder;

        public DcxmlSerializer(DcxmlBinder binder)
        {
            this.binder = binder;
        }

        public object DeserializeFromString(string xml, object a2)
        {
            DynamicObjectType type = ((DynamicObjectDcxmlBinder)binder).BusinessInfo.GetDynamicObjectType();
            DynamicObject obj = new DynamicObject(type);
            foreach (XElement element in XElement.Parse(xml).Elements().Where(e => type.Properties.Contains(e.Name.LocalName)))
            {
                Type valueType = type.Properties[element.Name.LocalName].PropertyType;
                valueType = Nullable.GetUnderlyingType(valueType) ?? valueType;
                obj[element.Name.LocalName] = valueType == typeof(string) || valueType == typeof(DynamicObject)
                    ? (object)element.Value
                    : Convert.ChangeType(element.Value, valueType, binder.Culture ?? CultureInfo.InvariantCulture);
            }
            return obj;
        }
    }
}

namespace Kingdee.BOS.JSON.DynamicObjectSerialization
{
    /// <summary>Writes a data package as a JSON object.</summary>
    public class DcJsonSerializer
    {
        public DcJsonSerializer(Kingdee.BOS.Serialization.DcxmlBinder binder)
        {
        }

        public bool SerializeComplexProperty { get; set; }

        public string SerializeToString(object obj, object a2)
        {
            StringBuilder json = new StringBuilder();
            Write(json, obj, 3);
            return json.ToString();
        }

        private void Write(StringBuilder json, object value, int depth)
        {
            DynamicObject obj = value as DynamicObject;
            if (obj != null)
            {
                json.Append('{');
                bool first = true;
                foreach (DynamicProperty property in obj.DynamicObjectType.Properties)
                {
                    object item = obj[property.Name];
                    if ((item is DynamicObject || item is DynamicObjectCollection) && (!SerializeComplexProperty || depth == 0))
                    {
                        continue;
                    }
                    json.Append(first ? "" : ",").Append(Quote(property.Name)).Append(':');
                    Write(json, item, depth - 1);
                    first = false;
                }
                json.Append('}');
            }
            else if (value is DynamicObjectCollection)
            {
                json.Append('[');
                bool first = true;
                foreach (DynamicObject item in (DynamicObjectCollection)value)
                {
                    json.Append(first ? "" : ",");
                    Write(json, item, depth);
                    first = false;
                }
                json.Append(']');
            }
            else if (value == null)
            {
                json.Append("null");
            }
            else if (value is bool)
            {
                json.Append((bool)value ? "true" : "false");
            }
            else if (value is DateTime)
            {
                json.Append(Quote(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss")));
            }
            else if (value is int || value is long || value is decimal || value is short || value is double)
            {
                json.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else
            {
                json.Append(Quote(Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
        }

        private static string Quote(string text)
        {
            StringBuilder quoted = new StringBuilder("\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') quoted.Append('\\').Append(c);
                else if (c < ' ') quoted.AppendFormat("\\u{0:x4}", (int)c);
                else quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }
    }
}

namespace K3Cloud.Extend.PlugIn.Provider
{
    /// <summary>An outside helper library: loads the bills of a form that match a filter.</summary>
    public class BusinessProvider
    {
        private readonly Kingdee.BOS.Context ctx;

        public BusinessProvider(Kingdee.BOS.Context ctx)
        {
            this.ctx = ctx;
        }

        public IEnumerable<DynamicObject> Load(string formId, string filter)
        {
            return OrmStore.Load(ctx, formId, OQLFilter.CreateHeadEntityFilter(filter));
        }
    }
}
