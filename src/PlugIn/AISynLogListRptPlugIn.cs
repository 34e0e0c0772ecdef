/*
 * Builds the sync log report for search object configurations. Initialize loads every
 * configuration whose sync status is not 4 and remembers the first one's log table. GetTreeNodes
 * turns these configurations into tree nodes whose ids are log table names.
 * BuilderReportSqlAndTempTable copies rows from the selected node's log table, or from the
 * remembered default, into the report's temporary table. Those rows are filtered by the custom
 * filter's status and sync time range.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.ConvertRule;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace Kingdee.BOS.FullTextSearch.App.PlugIn
{

    /// <summary>
    /// 按对象类型查询日志报表类
    /// </summary>
    [Description("同步日志报表插件"), HotUpdate]
    public class AISynLogListRptPlugIn : SysReportBaseService
    {
        /// <summary>
        /// Filled once in Initialize and read by GetTreeNodes; each element holds the object type
        /// and log table of one configuration.
        /// </summary>
        DynamicObject[] treeDataSource;

        /// <summary>
        /// Stays empty when no configuration is loaded.
        /// </summary>
        private string defaultLogTableName = string.Empty;

        public override void Initialize()
        {
            base.Initialize();
            //多维报表：ReportType.REPORT_MULTIDIMEN； 分组汇总报表：ReportType.REPORT_SUMMARY
            base.ReportProperty.ReportType = ReportType.REPORT_MULTIDIMEN;
            // Tells the framework that BuilderReportSqlAndTempTable fills the temporary table
            // itself.
            IsCreateTempTableByPlugin = true;
            base.ReportProperty.IsGroupSummary = false;
            base.ReportProperty.IsUIDesignerColumns = true;

            GetTreeDataSource();
        }
        void GetTreeDataSource()
        {
            // Skips configurations whose sync status is 4; only the two selected fields are
            // loaded.
            OQLFilter oQLFilter = OQLFilter.CreateHeadEntityFilter("FSynStatus<>4");

            List<SelectorItemInfo> list = new List<SelectorItemInfo>();
            list.Add(new SelectorItemInfo("FObjectTypeId"));
            list.Add(new SelectorItemInfo("FLogTableName"));

            IViewService viewService = ServiceFactory.GetViewService(this.Context);
            treeDataSource = viewService.Load(this.Context, "BOS_ESEntityCfg", list, oQLFilter);
            if (treeDataSource.Length > 0)
            {
                defaultLogTableName = ObjectUtils.GetString(treeDataSource[0]["LogTableName"]);
            }
        }

        /// <summary>
        /// 报表左侧树：每个配置一个节点，节点id为日志表名
        /// </summary>
        public override List<TreeNode> GetTreeNodes(IRptParams filter)
        {
            List<TreeNode> nodes = new List<TreeNode>();
            foreach (DynamicObject cfg in treeDataSource)
            {
                // The node id carries the log table name, so BuilderReportSqlAndTempTable can read
                // from that table directly; the text shows the object type id.
                nodes.Add(new TreeNode { id = ObjectUtils.GetString(cfg["LogTableName"]), text = ObjectUtils.GetString(cfg["ObjectTypeId_Id"]) });
            }
            return nodes;
        }

        /// <summary>
        /// 变更报表标题
        /// </summary>
        /// <param name="filter">过滤条件</param>
        /// <returns></returns>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            ReportTitles reportTitles = new ReportTitles();

            //define report's user filter while REPORT_MULTIDIMEN(多维报表) type report
            DynamicObject customFilter = filter.FilterParameter.CustomFilter;
            // Each title key repeats the filter field name, and Convert.ToString turns a null
            // field into an empty title value.
            if (customFilter != null)
            {
                //字段名不能变，页面设计的left attribute需要一样的
                reportTitles.AddTitle("FComboStatus", Convert.ToString(customFilter["FComboStatus"]));
                reportTitles.AddTitle("FStartDate", Convert.ToString(customFilter["FStartDate"]));
                reportTitles.AddTitle("FEndDate", Convert.ToString(customFilter["FEndDate"]));
            }
            return reportTitles;
        }

        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            StringBuilder sb = new StringBuilder();
            // SELECT INTO creates tableName from the chosen log table. fidentityid numbers rows
            // from the newest FCREATETIME, so the latest entry gets 1.
            sb.AppendFormat("select FLOGID, FID,FSTATUS,FSYNSTATUS,FSYNTIME,FCREATETIME,row_number() over(order by FCREATETIME desc) as fidentityid  into {0} from ", tableName);
            // A node id is used as the table name only when it is set, is not "-1" or "0", and
            // contains only letters, digits and underscores. For example, "T_BOS_ESDTSLOG0003"
            // passes, while an id with a space or quote falls back to the default table.
            if (filter is TreeRptParams && ((TreeRptParams)filter).CurrentGroupID != null && ((TreeRptParams)filter).CurrentGroupID.ToString() != "-1" && ((TreeRptParams)filter).CurrentGroupID.ToString() != "0"
                && Regex.IsMatch(((TreeRptParams)filter).CurrentGroupID.ToString(), "^[A-Za-z0-9_]+$"))
            {
                sb.Append(((TreeRptParams)filter).CurrentGroupID.ToString());
            }
            else 
            {
                // The default table is the first loaded configuration's log table.
                sb.Append(defaultLogTableName);
            }

            sb.Append(" where 1=1 ");

            DynamicObject customFilter = filter.FilterParameter.CustomFilter;
            if (customFilter != null)
            {
                // Any status other than "All" filters FSYNSTATUS exactly, with single quotes
                // doubled inside the literal.
                if (!StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(customFilter["FComboStatus"]),"All"))
                {
                   sb.AppendFormat(" AND FSYNSTATUS='{0}'", ObjectUtils.GetString(customFilter["FComboStatus"]).Replace("'", "''"));
                }
                if (!ObjectUtils.IsNullOrEmpty(customFilter["FStartDate"]))
                {
                    // The start date is inclusive.
                    sb.AppendFormat(" AND FSYNTIME>={0}", GetKSQlFormat(Convert.ToDateTime(customFilter["FStartDate"])));
                }
                if (!ObjectUtils.IsNullOrEmpty(customFilter["FEndDate"])) 
                {
                    // Adding one day keeps the whole end date: rows are kept while FSYNTIME is
                    // before midnight at the start of the following day.
                    sb.AppendFormat(" AND FSYNTIME<{0}", GetKSQlFormat(Convert.ToDateTime(customFilter["FEndDate"]).AddDays(1)));
                }
            }

            // The query's result is not read; its effect is the temporary table created by SELECT
            // INTO.
            DBUtils.ExecuteDynamicObject(this.Context,sb.ToString());
        }
        /// <summary>
        /// Writes a KSQL timestamp literal wrapped in {ts'...'}, with month and day unpadded and a
        /// 24-hour clock. For example, month 3 is written as 3, not 03, and nine in the morning as
        /// 09:00:00.
        /// </summary>
        protected string GetKSQlFormat(DateTime dateTime)
        {
            return "{ts'" + dateTime.ToString("yyyy-M-d HH:mm:ss") + "'}";
        }
    }
}
