using System.Collections.Generic;

namespace Kingdee.BOS.FullTextSearch.Model
{
    /// <summary>The field descriptions of one object, as uploaded to the search server.</summary>
    public class MetaDts
    {
        public string FormId { get; set; }
        public string EntityCfgFid { get; set; }
        public string PKField { get; set; }
        public List<FieldMetaDts> Fields { get; set; }
    }

    public class FieldMetaDts
    {
        public string Fid { get; set; }
        public string FieldKey { get; set; }
        public string EntityName { get; set; }
        public string FBeginTime { get; set; }
        public string FDataType { get; set; }
        public string FieldName { get; set; }
        public bool FIslang { get; set; }
        public string FPropertyName { get; set; }
        public string FStatus { get; set; }
        public string TableName { get; set; }
        public bool IsBaseDataField { get; set; }
        public string NameField { get; set; }
        public string NumberField { get; set; }
    }

    /// <summary>The changed records of one object, as uploaded to the search server.</summary>
    public class SearchDatasDts
    {
        public MetaDts MetaDts { get; set; }
        public List<SearchDataItemDts> DateItems { get; set; }
    }

    /// <summary>One change log with the record's values; no values for a deleted record.</summary>
    public class SearchDataItemDts
    {
        public DTSLogInfo LogInfo { get; set; }
        public Dictionary<string, object> FieldsValues { get; set; }
    }
}
