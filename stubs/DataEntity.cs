// Stand-in for the host platform (BOS): data packages (dynamic objects and their types).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    public interface IComplexProperty
    {
        DynamicObjectType ComplexPropertyType { get; }
    }

    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
            Properties = new DynamicPropertyCollection();
        }

        public string Name { get; private set; }

        public DynamicPropertyCollection Properties { get; private set; }

        public DynamicProperty RegisterSimpleProperty(string name, Type propertyType)
        {
            return Properties.Add(new DynamicProperty(name, propertyType));
        }

        public DynamicProperty RegisterComplexProperty(string name, DynamicObjectType complexType)
        {
            return Properties.Add(new ComplexProperty(name, complexType));
        }

        public DynamicProperty RegisterCollectionProperty(string name, DynamicObjectType itemType)
        {
            return Properties.Add(new CollectionProperty(name, itemType));
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class DynamicProperty
    {
        public DynamicProperty(string name, Type propertyType)
        {
            Name = name;
            PropertyType = propertyType;
        }

        public string Name { get; private set; }

        public Type PropertyType { get; private set; }

        public object GetValue(DynamicObject obj)
        {
            return obj[Name];
        }

        public void SetValue(DynamicObject obj, object value)
        {
            obj[Name] = value;
        }
    }

    public class ComplexProperty : DynamicProperty, IComplexProperty
    {
        public ComplexProperty(string name, DynamicObjectType complexType) : base(name, typeof(DynamicObject))
        {
            ComplexPropertyType = complexType;
        }

        public DynamicObjectType ComplexPropertyType { get; private set; }
    }

    public class CollectionProperty : DynamicProperty
    {
        public CollectionProperty(string name, DynamicObjectType itemType) : base(name, typeof(DynamicObjectCollection))
        {
            ItemType = itemType;
        }

        public DynamicObjectType ItemType { get; private set; }
    }

    /// <summary>An ordered property list; look-up by name ignores case.</summary>
    public class DynamicPropertyCollection : IEnumerable<DynamicProperty>
    {
        private readonly List<DynamicProperty> list = new List<DynamicProperty>();
        private readonly Dictionary<string, DynamicProperty> byName = new Dictionary<string, DynamicProperty>(StringComparer.OrdinalIgnoreCase);

        internal DynamicProperty Add(DynamicProperty property)
        {
            list.Add(property);
            byName[property.Name] = property;
            return property;
        }

        public DynamicProperty this[string name]
        {
            get
            {
                DynamicProperty property;
                if (!byName.TryGetValue(name, out property))
                {
                    throw new ArgumentException("No property named " + name);
                }
                return property;
            }
        }

        public bool Contains(string name)
        {
            return name != null && byName.ContainsKey(name);
        }

        public bool ContainsKey(string name)
        {
            return Contains(name);
        }

        public IEnumerator<DynamicProperty> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    using Kingdee.BOS.Orm.Metadata.DataEntity;

    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType dt)
        {
            DynamicObjectType = dt;
        }

        public DynamicObjectType DynamicObjectType { get; private set; }

        public object Parent { get; set; }

        public DynamicObjectType GetDataEntityType()
        {
            return DynamicObjectType;
        }

        public object this[string propertyName]
        {
            get
            {
                DynamicProperty property = DynamicObjectType.Properties[propertyName];
                object value;
                if (values.TryGetValue(property.Name, out value))
                {
                    return value;
                }
                CollectionProperty collection = property as CollectionProperty;
                if (collection != null)
                {
                    value = new DynamicObjectCollection(collection.ItemType, this);
                    values[property.Name] = value;
                    return value;
                }
                return Default(property.PropertyType);
            }
            set
            {
                DynamicProperty property = DynamicObjectType.Properties[propertyName];
                values[property.Name] = value;
            }
        }

        private static object Default(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }

    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType dt, object parent = null)
        {
            Parent = parent;
        }

        public object Parent { get; private set; }

        protected override void InsertItem(int index, DynamicObject item)
        {
            if (Parent != null)
            {
                item.Parent = Parent;
            }
            base.InsertItem(index, item);
        }
    }

    public static class DynamicObjectUtils
    {
        public static bool Contains(DynamicObject obj, string propertyName)
        {
            return obj != null && obj.DynamicObjectType.Properties.Contains(propertyName);
        }
    }
}
