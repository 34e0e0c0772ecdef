// Stand-in for the platform's plug-in bases: the operation service plug-in and the report service,
// with their arguments. The host (example/, tests/) calls them in the platform's order.
using System.Collections.Generic;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core
{
    public class ExtendedDataEntity
    {
        public DynamicObject DataEntity { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class BeforeExecuteOperationTransaction
    {
        public ExtendedDataEntity[] SelectedRows { get; set; }
    }

    public class BeginOperationTransactionArgs
    {
        public DynamicObject[] DataEntitys { get; set; }
    }

    public class AfterExecuteOperationTransaction
    {
        public DynamicObject[] DataEntitys { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractOperationServicePlugIn
    {
        public Context Context { get; set; }

        public virtual void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
        }

        public virtual void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
        }

        public virtual void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
        }
    }
}

namespace Kingdee.BOS.Contracts.Report
{
    public class ReportProperty
    {
        public ReportType ReportType { get; set; }
        public bool IsGroupSummary { get; set; }
        public bool IsUIDesignerColumns { get; set; }
    }

    public abstract class SysReportBaseService
    {
        public Context Context { get; set; }
        public ReportProperty ReportProperty { get; } = new ReportProperty();
        public bool IsCreateTempTableByPlugin { get; set; }

        public virtual void Initialize()
        {
        }

        /// <summary>The nodes of the report's tree; a node's id comes back as TreeRptParams.CurrentGroupID.</summary>
        public virtual List<TreeNode> GetTreeNodes(IRptParams filter)
        {
            return new List<TreeNode>();
        }

        public virtual ReportTitles GetReportTitles(IRptParams filter)
        {
            return new ReportTitles();
        }

        public virtual void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
        }
    }
}

namespace Kingdee.BOS.Core.Report
{
    public enum ReportType { REPORT_MULTIDIMEN }

    public class ReportTitles : Dictionary<string, string>
    {
        public void AddTitle(string key, string value)
        {
            this[key] = value;
        }
    }

    public class FilterParameter
    {
        public DynamicObject CustomFilter { get; set; }
    }

    public interface IRptParams
    {
        FilterParameter FilterParameter { get; }
    }

    public class TreeRptParams : IRptParams
    {
        public FilterParameter FilterParameter { get; } = new FilterParameter();
        public string CurrentGroupID { get; set; }
    }

    public class TreeNode
    {
        public string id { get; set; }
        public string text { get; set; }
    }
}
