using System.Collections.Generic;

namespace Kingdee.BOS.FullTextSearch.Model
{
    /// <summary>The unsynced change logs of one configured object.</summary>
    public class DataDTSTask
    {
        public string FormId { get; set; }
        public string LogTableName { get; set; }
        public string EntityCfgFid { get; set; }
        public List<DTSLogInfo> LogInfos { get; set; }
    }

    /// <summary>The field descriptions of one configured object; TaskStatus 2 when uploaded.</summary>
    public class MetaDTSTask
    {
        public string FormId { get; set; }
        public string EntityCfgFid { get; set; }
        public int TaskStatus { get; set; }
    }

    /// <summary>One change-log row: Status 0 added, 1 changed, 2 deleted.</summary>
    public class DTSLogInfo
    {
        public string LogID { get; set; }
        public string FID { get; set; }
        public int Status { get; set; }
    }
}
