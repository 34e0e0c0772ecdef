// Stand-in for the platform's form metadata, read from Metadata/{form id}.json in the output folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public class FormMetadata
    {
        public BusinessInfo BusinessInfo { get; set; }
    }

    public class BusinessInfo
    {
        public Form Form { get; set; }
        public Entity Head { get; set; }
        public List<Entity> Entries { get; set; } = new List<Entity>();

        public EntityTable RootTable => new EntityTable { Entity = Head };

        public Form GetForm()
        {
            return Form;
        }

        public DynamicObjectType GetDynamicObjectType()
        {
            return new DynamicObjectType(this);
        }

        public Field GetField(string key)
        {
            return Entries.Prepend(Head).SelectMany(e => e.Fields).FirstOrDefault(f => StringComparer.OrdinalIgnoreCase.Equals(f.Key, key));
        }

        public Field GetBillNoField()
        {
            return GetField(Form.BillNoFieldKey);
        }
    }

    public class EntityTable
    {
        public Entity Entity { get; set; }
    }

    /// <summary>A filter in plain SQL on the form's head table.</summary>
    public class OQLFilter
    {
        public string Sql { get; private set; }

        public static OQLFilter CreateHeadEntityFilter(string sql)
        {
            return new OQLFilter { Sql = sql };
        }
    }

    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public static List<SelectorItemInfo> CreateItems(string keys)
        {
            return keys.Split(',').Select(k => new SelectorItemInfo(k.Trim())).ToList();
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public enum EnumPkFieldType { Int = 0, Guid = 1, GUID = Guid }

    public class Form
    {
        public string Id { get; set; }
        /// <summary>400 for base data.</summary>
        public int ElementType { get; set; }
        /// <summary>The key column of the head table.</summary>
        public string PkFieldName { get; set; }
        public EnumPkFieldType PkFieldType { get; set; }
        public string NameFieldKey { get; set; }
        public string NumberFieldKey { get; set; }
        public string BillNoFieldKey { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    /// <summary>A table of the form: the head or an entry.</summary>
    public class Entity
    {
        public string Key { get; set; }
        public string TableName { get; set; }
        /// <summary>The key column of an entry table.</summary>
        public string PkFieldName { get; set; }
        public List<Field> Fields { get; set; } = new List<Field>();
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "Type")]
    [JsonDerivedType(typeof(BaseDataField), "BaseData")]
    [JsonDerivedType(typeof(CheckBoxField), "CheckBox")]
    [JsonDerivedType(typeof(MultiLangTextField), "MultiLangText")]
    public class Field
    {
        public string Key { get; set; }
        public string PropertyName { get; set; }
        /// <summary>The column.</summary>
        public string FieldName { get; set; }
        [JsonIgnore]
        public Entity Entity { get; set; }
    }

    /// <summary>A check box: a bool in the row.</summary>
    public class CheckBoxField : Field
    {
    }

    /// <summary>A reference: the row carries {PropertyName}_Id, and {PropertyName} the referenced row of LookupForm.</summary>
    public class BaseDataField : Field
    {
        public string LookupForm { get; set; }

        private BusinessInfo Lookup => new MetaDataService().Load(null, LookupForm).BusinessInfo;

        public Field NumberProperty => Lookup.GetField(Lookup.GetForm().NumberFieldKey);

        public Field NameProperty => Lookup.GetField(Lookup.GetForm().NameFieldKey);

        public object GetRefPropertyValue2(DynamicObject refObj, string key)
        {
            return refObj[Lookup.GetField(key).PropertyName];
        }
    }
}

namespace Kingdee.BOS.Orm
{
    public class MultiLangTextField : Field
    {
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
    }
}
