// Stand-in for the host platform (BOS): form metadata, read from one XML file per form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public class LookUpObject
    {
        public string FormId { get; set; }
    }

    public class EnumItem
    {
        public static readonly DynamicObjectType EnumItemType = new DynamicObjectType("EnumItem");

        public EnumItem(DynamicObject dataEntity)
        {
            DataEntity = dataEntity;
        }

        public DynamicObject DataEntity { get; private set; }

        public string EnumId { get; set; }

        public string Value { get; set; }

        public LocaleValue Caption { get; set; }

        public int Seq { get; set; }
    }

    public class FormMetadata
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public BusinessInfo BusinessInfo { get; set; }
    }

    public class BusinessInfo
    {
        internal readonly List<Entity> Entities = new List<Entity>();

        public Form Form { get; set; }

        public Field MainOrgField
        {
            get { return GetFieldList().FirstOrDefault(f => f.IsMainOrg); }
        }

        public Field GetBillNoField()
        {
            return GetFieldList().FirstOrDefault(f => f.IsBillNo);
        }

        public Field GetBillTypeField()
        {
            return GetFieldList().FirstOrDefault(f => f is BillTypeField);
        }

        public DynamicObjectType GetDynamicObjectType()
        {
            return Entities[0].DynamicObjectType;
        }

        public Entity GetEntity(string key)
        {
            return Entities.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public Field GetField(string key)
        {
            return GetFieldList().FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public List<Field> GetFieldList()
        {
            return Entities.SelectMany(e => e.Fields).ToList();
        }

        public Form GetForm()
        {
            return Form;
        }
    }

    /// <summary>Reads and caches the forms' XML files from the Metadata folders beside the assemblies.</summary>
    public static class MetadataStore
    {
        private static readonly Dictionary<string, FormMetadata> forms = new Dictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads Metadata/{name}.xml from beside the loaded assemblies.</summary>
        internal static XElement LoadFile(string name)
        {
            // Metadata/{name}.xml is looked for beside each loaded assembly and then in the base
            // directory, and the first file found wins. A form with no such file throws
            // KDException. The platform itself keeps form metadata in its database, not in files
            // beside the assemblies.
            string path = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "")
                .Select(a => Path.GetDirectoryName(a.Location))
                .Concat(new[] { AppDomain.CurrentDomain.BaseDirectory })
                .Select(dir => Path.Combine(dir, "Metadata", name + ".xml"))
                .FirstOrDefault(File.Exists);
            if (path == null)
            {
                throw new KDException("Metadata", "No metadata for " + name);
            }
            return XElement.Load(path);
        }

        public static FormMetadata Load(string formId)
        {
            FormMetadata meta;
            if (forms.TryGetValue(formId, out meta))
            {
                return meta;
            }
            XElement form = LoadFile(formId);
            meta = new FormMetadata { Id = (string)form.Attribute("id"), Name = (string)form.Attribute("name"), BusinessInfo = new BusinessInfo() };
            meta.BusinessInfo.Form = new Form
            {
                Sequence = (string)form.Attribute("sequence"),
                LinkSet = new LinkSet { LinkEntitys = form.Elements("Link").Select(l => new LinkEntity { Key = (string)l.Attribute("key") }).ToList() }
            };
            forms[formId] = meta;
            Entity head = null;
            foreach (XElement entityXml in form.Elements("Entity"))
            {
                Entity entity = new Entity
                {
                    Key = (string)entityXml.Attribute("key"),
                    TableName = (string)entityXml.Attribute("table"),
                    PrimaryKey = (string)entityXml.Attribute("pk") ?? "FID",
                    SeqColumn = (string)entityXml.Attribute("seq"),
                    Parent = head == null ? null : (meta.BusinessInfo.GetEntity((string)entityXml.Attribute("parent")) ?? head)
                };
                entity.EntryName = (string)entityXml.Attribute("entryName") ?? (head == null ? meta.Id : entity.Key);
                entity.DynamicObjectType = new DynamicObjectType(entity.EntryName);
                entity.DynamicObjectType.RegisterSimpleProperty("Id", typeof(long));
                if (entity.SeqColumn != null)
                {
                    entity.DynamicObjectType.RegisterSimpleProperty("Seq", typeof(int));
                }
                if (head == null)
                {
                    head = entity;
                }
                else
                {
                    entity.Parent.DynamicObjectType.RegisterCollectionProperty(entity.EntryName, entity.DynamicObjectType);
                }
                meta.BusinessInfo.Entities.Add(entity);
                foreach (XElement fieldXml in entityXml.Elements("Field"))
                {
                    entity.Fields.Add(CreateField(fieldXml, entity));
                }
            }
            foreach (XElement fieldXml in form.Descendants("Field").Where(f => f.Attribute("control") != null))
            {
                meta.BusinessInfo.GetField((string)fieldXml.Attribute("key")).ControlField = meta.BusinessInfo.GetField((string)fieldXml.Attribute("control"));
            }
            return meta;
        }

        private static Field CreateField(XElement xml, Entity entity)
        {
            string kind = (string)xml.Attribute("kind") ?? "Text";
            Field field;
            switch (kind)
            {
                case "BaseData": field = new BaseDataField(); break;
                case "Assistant": field = new AssistantField(); break;
                case "BillType": field = new BillTypeField(); break;
                case "Lot": field = new LotField { InputModel = (LotField.Enum_InputModel)Enum.Parse(typeof(LotField.Enum_InputModel), (string)xml.Attribute("inputModel") ?? "Text") }; break;
                case "FlexGroup": field = new RelatedFlexGroupField(); break;
                case "MulAssistant": field = new MulAssistantField(); break;
                case "CheckBox": field = new CheckBoxField(); break;
                case "Integer": field = new IntegerField(); break;
                case "Decimal": field = new DecimalField(); break;
                case "Qty": field = new QtyField(); break;
                case "Amount": field = new AmountField(); break;
                case "Price": field = new PriceField(); break;
                case "Date": field = new DateTimeField(); break;
                default: field = new Field(); break;
            }
            field.Key = (string)xml.Attribute("key");
            field.PropertyName = (string)xml.Attribute("property") ?? field.Key;
            field.FieldName = (string)xml.Attribute("column") ?? field.Key;
            field.Entity = entity;
            field.ZeroShow = (int?)xml.Attribute("zeroShow") ?? 0;
            field.IsBillNo = (bool?)xml.Attribute("billNo") ?? false;
            field.IsMainOrg = (bool?)xml.Attribute("mainOrg") ?? false;
            string lookup = (string)xml.Attribute("lookup");
            ReferenceField reference = field as ReferenceField;
            if (reference != null)
            {
                reference.LookUp = new LookUpObject { FormId = lookup };
                field.DynamicProperty = entity.DynamicObjectType.RegisterComplexProperty(field.PropertyName, new LazyType(lookup));
                entity.DynamicObjectType.RegisterSimpleProperty(field.PropertyName + "_Id", reference.IdIsText ? typeof(string) : typeof(long));
                if (field is LotField)
                {
                    entity.DynamicObjectType.RegisterSimpleProperty(field.PropertyName + "_Text", typeof(string));
                }
            }
            else
            {
                field.DynamicProperty = entity.DynamicObjectType.RegisterSimpleProperty(field.PropertyName, field.ValueType);
            }
            return field;
        }

        /// <summary>The head type of a looked-up form, read when first asked for.</summary>
        internal class LazyType : DynamicObjectType
        {
            public LazyType(string formId) : base(formId)
            {
            }

            public DynamicObjectType Resolve()
            {
                return Load(Name).BusinessInfo.GetDynamicObjectType();
            }
        }

        internal static DynamicObjectType Resolve(DynamicObjectType type)
        {
            LazyType lazy = type as LazyType;
            return lazy == null ? type : lazy.Resolve();
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class Entity
    {
        public string Key { get; set; }

        public string EntryName { get; set; }

        public string TableName { get; set; }

        public string PrimaryKey { get; set; }

        public string SeqColumn { get; set; }

        public Entity Parent { get; set; }

        public DynamicObjectType DynamicObjectType { get; set; }

        public List<Field> Fields { get; } = new List<Field>();
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form
    {
        /// <summary>The id sequence of the head table, where it is not named after the table.</summary>
        public string Sequence { get; set; }

        public LinkSet LinkSet { get; set; }
    }

    public class LinkSet
    {
        public List<LinkEntity> LinkEntitys { get; set; }
    }

    public class LinkEntity
    {
        public string Key { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
        public string Key { get; set; }

        public string PropertyName { get; set; }

        public string FieldName { get; set; }

        public string TableName
        {
            get { return Entity.TableName; }
        }

        public Entity Entity { get; set; }

        public string EntityKey
        {
            get { return Entity.Key; }
        }

        public DynamicProperty DynamicProperty { get; set; }

        public Field ControlField { get; set; }

        public int ZeroShow { get; set; }

        internal bool IsBillNo { get; set; }

        internal bool IsMainOrg { get; set; }

        internal virtual Type ValueType
        {
            get { return typeof(string); }
        }
    }

    /// <summary>A field that points at another form's object: properties Name and Name_Id.</summary>
    public abstract class ReferenceField : Field
    {
        internal LookUpObject LookUp { get; set; }

        internal virtual bool IdIsText
        {
            get { return false; }
        }

        public DynamicObjectType RefFormDynamicObjectType
        {
            get { return Kingdee.BOS.Core.Metadata.MetadataStore.Resolve(((IComplexProperty)DynamicProperty).ComplexPropertyType); }
        }
    }

    public class BaseDataField : ReferenceField
    {
        public LookUpObject LookUpObject
        {
            get { return LookUp; }
        }
    }

    public class AssistantField : BaseDataField
    {
        internal override bool IdIsText
        {
            get { return true; }
        }
    }

    public class BillTypeField : BaseDataField
    {
        internal override bool IdIsText
        {
            get { return true; }
        }
    }

    public class LotField : BaseDataField
    {
        public enum Enum_InputModel { Manual, SelectOnly, Text }

        public Enum_InputModel InputModel { get; set; }
    }

    public class RelatedFlexGroupField : ReferenceField
    {
        public LookUpObject BDFlexType
        {
            get { return LookUp; }
        }
    }

    public class MulAssistantField : Field
    {
    }

    public class CheckBoxField : Field
    {
        internal override Type ValueType
        {
            get { return typeof(bool); }
        }
    }

    public class IntegerField : Field
    {
        internal override Type ValueType
        {
            get { return typeof(int); }
        }
    }

    public class DecimalField : Field
    {
        internal override Type ValueType
        {
            get { return typeof(decimal); }
        }
    }

    public class QtyField : DecimalField
    {
    }

    public class AmountField : DecimalField
    {
    }

    public class PriceField : DecimalField
    {
    }

    public class DateTimeField : Field
    {
        internal override Type ValueType
        {
            get { return typeof(DateTime?); }
        }
    }
}
