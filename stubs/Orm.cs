// Stand-in for the host platform (BOS): the ORM over the forms' metadata and the SQLite tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm
{
    public class OQLFilter
    {
        public string FilterText { get; private set; }

        public static OQLFilter CreateHeadEntityFilter(string filter)
        {
            return new OQLFilter { FilterText = filter };
        }
    }

    /// <summary>Loads and saves the data packages of a form, entity by entity.</summary>
    public static class OrmStore
    {
        private const int ReferenceDepth = 3;

        public static FormMetadata FormOf(DynamicObjectType type)
        {
            return MetadataStore.Load(MetadataStore.Resolve(type).Name);
        }

        public static DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type, int depth = ReferenceDepth)
        {
            FormMetadata meta = FormOf(type);
            Entity head = FirstEntity(meta);
            List<DynamicObject> result = new List<DynamicObject>();
            foreach (object id in ids.Where(i => i != null && !(i is DBNull)))
            {
                DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx,
                    string.Format("SELECT * FROM {0} WHERE {1} = @id", head.TableName, head.PrimaryKey), null, null,
                    System.Data.CommandType.Text, new SqlParam("@id", KDDbType.String, id));
                foreach (DynamicObject row in rows)
                {
                    result.Add(Fill(ctx, meta, head, row, depth));
                }
            }
            return result.ToArray();
        }

        public static DynamicObject[] Load(Context ctx, string formId, OQLFilter filter)
        {
            FormMetadata meta = MetadataStore.Load(formId);
            Entity head = FirstEntity(meta);
            string sql = string.Format("SELECT {0} FROM {1}", head.PrimaryKey, head.TableName);
            if (filter != null && !string.IsNullOrWhiteSpace(filter.FilterText))
            {
                sql += " WHERE " + filter.FilterText;
            }
            object[] ids = DBUtils.ExecuteDynamicObject(ctx, sql).Select(r => r[head.PrimaryKey]).ToArray();
            return Load(ctx, ids, head.DynamicObjectType);
        }

        private static Entity FirstEntity(FormMetadata meta)
        {
            return meta.BusinessInfo.Entities[0];
        }

        private static DynamicObject Fill(Context ctx, FormMetadata meta, Entity entity, DynamicObject row, int depth)
        {
            DynamicObject obj = new DynamicObject(entity.DynamicObjectType);
            object id = row[entity.PrimaryKey];
            long number;
            obj["Id"] = long.TryParse(Convert.ToString(id), out number) ? (object)number : id;
            if (entity.SeqColumn != null && row.DynamicObjectType.Properties.Contains(entity.SeqColumn))
            {
                obj["Seq"] = Convert.ToInt32(row[entity.SeqColumn] ?? 0);
            }
            foreach (Field field in entity.Fields)
            {
                if (!row.DynamicObjectType.Properties.Contains(field.FieldName))
                {
                    continue;
                }
                object value = row[field.FieldName];
                ReferenceField reference = field as ReferenceField;
                if (reference == null)
                {
                    obj[field.PropertyName] = ToFieldValue(field, value);
                    continue;
                }
                object refId = reference is AssistantField || reference is BillTypeField ? (object)Convert.ToString(value) : Convert.ToInt64(value ?? 0L);
                obj[field.PropertyName + "_Id"] = refId;
                if (field is LotField && row.DynamicObjectType.Properties.Contains(field.FieldName + "_TEXT"))
                {
                    obj[field.PropertyName + "_Text"] = Convert.ToString(row[field.FieldName + "_TEXT"]);
                }
                if (depth > 0 && !IsEmptyId(refId) && reference.LookUp.FormId != null)
                {
                    obj[field.PropertyName] = Load(ctx, new[] { refId }, reference.RefFormDynamicObjectType, depth - 1).FirstOrDefault();
                }
            }
            foreach (Entity child in meta.BusinessInfo.Entities.Where(e => e.Parent == entity))
            {
                string sql = string.Format("SELECT * FROM {0} WHERE {1} = @id", child.TableName, entity.PrimaryKey);
                if (child.SeqColumn != null)
                {
                    sql += " ORDER BY " + child.SeqColumn;
                }
                DynamicObjectCollection entries = (DynamicObjectCollection)obj[child.EntryName];
                foreach (DynamicObject childRow in DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text, new SqlParam("@id", KDDbType.Int64, id)))
                {
                    entries.Add(Fill(ctx, meta, child, childRow, depth));
                }
            }
            return obj;
        }

        internal static bool IsEmptyId(object id)
        {
            return id == null || string.IsNullOrWhiteSpace(Convert.ToString(id)) || Convert.ToString(id) == "0";
        }

        private static object ToFieldValue(Field field, object value)
        {
            if (value == null)
            {
                return field is CheckBoxField ? (object)false : field is IntegerField ? (object)0 : field is DecimalField ? (object)0m : null;
            }
            if (field is CheckBoxField)
            {
                string text = Convert.ToString(value);
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (field is IntegerField)
            {
                return Convert.ToInt32(value);
            }
            if (field is DecimalField)
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            if (field is DateTimeField)
            {
                return value is DateTime ? value : DateTime.Parse(Convert.ToString(value), CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static void LoadReferenceObject(Context ctx, DynamicObject[] objects, DynamicObjectType type)
        {
            foreach (DynamicObject obj in objects)
            {
                foreach (ComplexProperty property in type.Properties.OfType<ComplexProperty>())
                {
                    object refId = type.Properties.Contains(property.Name + "_Id") ? obj[property.Name + "_Id"] : null;
                    if (!IsEmptyId(refId) && property.ComplexPropertyType.Name != null)
                    {
                        obj[property.Name] = Load(ctx, new[] { refId }, MetadataStore.Resolve(property.ComplexPropertyType)).FirstOrDefault();
                    }
                }
            }
        }

        public static IEnumerable<long> GetSequence(Context ctx, string name, int count)
        {
            List<SqlParam> paras = new List<SqlParam> { new SqlParam("@name", KDDbType.String, name), new SqlParam("@count", KDDbType.Int32, count) };
            using (App.Data.KDTransactionScope scope = new App.Data.KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                // INSERT OR IGNORE is SQLite syntax, so this stub's sequences work only on the
                // SQLite file named by the context's DBId. The platform also runs on SQL Server
                // and Oracle, and neither accepts this statement.
                DBUtils.Execute(ctx, "INSERT OR IGNORE INTO T_BAS_SEQUENCE (FNAME, FVALUE) VALUES (@name, 100000)", paras);
                DBUtils.Execute(ctx, "UPDATE T_BAS_SEQUENCE SET FVALUE = FVALUE + @count WHERE FNAME = @name", paras);
                long last = DBUtils.ExecuteScalar<long>(ctx, "SELECT FVALUE FROM T_BAS_SEQUENCE WHERE FNAME = @name", 0, paras.ToArray());
                scope.Complete();
                return Enumerable.Range(1, count).Select(i => last - count + i).ToList();
            }
        }

        public static void AutoSetPrimaryKey(Context ctx, DynamicObject[] objects, DynamicObjectType type)
        {
            FormMetadata meta = FormOf(type);
            Entity head = FirstEntity(meta);
            foreach (DynamicObject obj in objects.Where(o => Convert.ToInt64(o["Id"]) == 0))
            {
                obj["Id"] = GetSequence(ctx, meta.BusinessInfo.Form.Sequence ?? head.TableName, 1).First();
            }
        }

        public static IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] objects)
        {
            OperationResult result = new OperationResult();
            using (App.Data.KDTransactionScope scope = new App.Data.KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                Entity head = info.Entities[0];
                Dictionary<Entity, HashSet<string>> columns = new Dictionary<Entity, HashSet<string>>();
                foreach (DynamicObject obj in objects)
                {
                    Save(ctx, info, head, obj, null, info.Form.Sequence ?? head.TableName, columns);
                }
                scope.Complete();
            }
            result.IsSuccess = true;
            return result;
        }

        /// <param name="columns">Each entity's table columns, read once per save call.</param>
        private static void Save(Context ctx, BusinessInfo info, Entity entity, DynamicObject obj, object parentId, string sequence, Dictionary<Entity, HashSet<string>> columns)
        {
            if (Convert.ToInt64(obj["Id"]) == 0)
            {
                obj["Id"] = GetSequence(ctx, sequence, 1).First();
            }
            if (!columns.ContainsKey(entity))
            {
                columns[entity] = new HashSet<string>(DBUtils.ExecuteDynamicObject(ctx, "PRAGMA table_info(" + entity.TableName + ")").Select(r => Convert.ToString(r["name"])), StringComparer.OrdinalIgnoreCase);
            }
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            values[entity.PrimaryKey] = obj["Id"];
            if (entity.Parent != null)
            {
                values[entity.Parent.PrimaryKey] = parentId;
            }
            if (entity.SeqColumn != null)
            {
                values[entity.SeqColumn] = obj["Seq"];
            }
            foreach (Field field in entity.Fields)
            {
                if (field is ReferenceField)
                {
                    values[field.FieldName] = obj[field.PropertyName + "_Id"];
                    if (field is LotField)
                    {
                        values[field.FieldName + "_TEXT"] = obj[field.PropertyName + "_Text"];
                    }
                }
                else
                {
                    values[field.FieldName] = obj[field.PropertyName];
                }
            }
            List<string> names = values.Keys.Where(columns[entity].Contains).ToList();
            List<SqlParam> paras = names.Select((n, i) => new SqlParam("@p" + i, KDDbType.String, values[n])).ToList();
            if (DBUtils.Execute(ctx, string.Format("UPDATE {0} SET {1} WHERE {2} = @p0", entity.TableName,
                string.Join(",", names.Select((n, i) => n + " = @p" + i)), entity.PrimaryKey), paras) == 0)
            {
                // A new row takes the table's defaults where the object holds no value.
                List<int> set = Enumerable.Range(0, names.Count).Where(i => values[names[i]] != null).ToList();
                DBUtils.Execute(ctx, string.Format("INSERT INTO {0} ({1}) VALUES ({2})", entity.TableName, string.Join(",", set.Select(i => names[i])),
                    string.Join(",", set.Select(i => "@p" + i))), paras);
            }
            foreach (Entity child in info.Entities.Where(e => e.Parent == entity))
            {
                DBUtils.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1} = @id", child.TableName, entity.PrimaryKey),
                    new List<SqlParam> { new SqlParam("@id", KDDbType.Int64, obj["Id"]) });
                int seq = 1;
                foreach (DynamicObject entry in (DynamicObjectCollection)obj[child.EntryName])
                {
                    if (child.SeqColumn != null && Convert.ToInt32(entry["Seq"]) == 0)
                    {
                        entry["Seq"] = seq;
                    }
                    seq++;
                    Save(ctx, info, child, entry, obj["Id"], child.TableName, columns);
                }
            }
        }
    }
}
