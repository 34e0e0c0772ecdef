/*
 * Runs during deletion of search object configurations. Inside the operation transaction, for each
 * deleted record it clears the filter metadata cache of its object type and truncates its log
 * table if that table exists. The table is dropped only when no surviving configuration still uses
 * it. The configuration cache is cleared once after the loop, so every lookup inside the loop
 * still sees the records being deleted.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.DataEntity;
using System.Linq;
using System.Text;
using System.Transactions;
using System.ComponentModel;
using Kingdee.BOS.App.Data;

namespace Kingdee.BOS.FullTextSearch.App.PlugIn
{
    /// <summary>
    /// 全局搜索对象配置服务插件-删除
    /// </summary>
    [Description("全局搜索对象配置服务插件-删除")]
    public class AIESEntityCfgDelOperaServicePlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            base.BeforeExecuteOperationTransaction(e);
        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            ESEntityConfigService service = new ESEntityConfigService();
            base.BeginOperationTransaction(e);
            //遍历选择的数据行保存后重置同步状态
            foreach (var dataEntity in e.DataEntitys)
            {
                var entityCfgPKValue = ObjectUtils.GetString(dataEntity["Id"]);
                // Read before the cache is cleared below, so the list still includes the records
                // being deleted, which the drop check relies on.
                DynamicObject[] allObjs = service.GetAllEsEntitySearchCfg(this.Context);
                if (allObjs.Any())
                {
                    var curObj = service.GetEsEntitySearchCfgById(this.Context, entityCfgPKValue);
                    if (curObj != null)
                    {
                        var key = string.Format("portal.so.meta.{0}", curObj["ObjectTypeId_Id"]);
                        CacheUtil.ClearCache(this.Context.DBId, "FilterEntityMeta", key);
                        //需要判断下 是否真的要删除物理表 1、存在多张表时，不删 2、仅剩一行的情况下，才删除
                        var logTableName = ObjectUtils.GetString(curObj["LogTableName"]);
                        StringBuilder sbSql = new StringBuilder();
                        // Example: configurations A and B share T_BOS_ESDTSLOG0001. Deleting A
                        // alone only truncates the table. Deleting both drops it while handling A;
                        // when B is handled, the IF EXISTS check against KSQL_USERTABLES finds no
                        // table and the batch does nothing.
                        sbSql.AppendFormat(@"IF EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME ='{0}') 
                                        BEGIN 
                                         Truncate table {0}  ", logTableName);
                        // The table is dropped only when no configuration outside this delete names the
                        // same log table; otherwise it is only truncated.
                        if (!allObjs.Any(obj => StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(obj["LogTableName"]), logTableName) && !e.DataEntitys.Any(del => StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(obj["Id"]), ObjectUtils.GetString(del["Id"])))))
                        {
                            sbSql.AppendLine(string.Format("  Drop table {0}  ", logTableName));
                        }
                        sbSql.AppendLine(" END");
                        DBUtils.Execute(this.Context, sbSql.ToString());
                    }
                }
            }

            //清除缓存核心对象配置缓存
            CacheUtil.ClearCache(this.Context.DBId, "EsEntitySearchCfg", "EsEntitySearchCfgAll");
        }

        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            base.AfterExecuteOperationTransaction(e);
        }
    }
}
