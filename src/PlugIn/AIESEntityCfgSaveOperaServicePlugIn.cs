/*
 * Runs around saving search object configurations. Before the transaction, each row whose object
 * type has no enabled configuration gets a log table name written into it, so the name is saved
 * with the row. Inside the transaction, the filter metadata cache is cleared for types that
 * already have an enabled configuration, and the form type version of each saved object type is
 * raised. After the transaction, rows flagged with SynStatus "1" have their log table refilled,
 * and the configuration cache is cleared last so later reads load the saved rows.
 */
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.ComponentModel;

namespace Kingdee.BOS.FullTextSearch.App.PlugIn
{
    /// <summary>
    /// 全局搜索对象配置服务插件-保存
    /// </summary>
    [Description("全局搜索对象配置服务插件-保存")]
    public class AIESEntityCfgSaveOperaServicePlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Used by all three hooks. It holds no per-instance state, so the configuration cache it
        /// reads is the only state the hooks share.
        /// </summary>
        private ESEntityConfigService service = new ESEntityConfigService();
        /// <summary>
        /// Property names of the configuration form's data entity, read or written on each saved
        /// row.
        /// </summary>
        private const string CONS_OBJECTTYPEID_ID = "ObjectTypeId_Id";
        private const string CONS_LOGTABLENAME = "LogTableName";
        private const string CONS_SYNSTATUS = "SynStatus";

        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            base.BeforeExecuteOperationTransaction(e);
            if (e.SelectedRows == null)
            {
                return;
            }

            foreach (ExtendedDataEntity extEnty in e.SelectedRows)
            {
                var obj = extEnty.DataEntity;
                var objectTypeId = ObjectUtils.GetString(obj[CONS_OBJECTTYPEID_ID]);

                // Uses the cached pre-save list. An object type with only disabled configurations
                // therefore also reaches CreateSearchObjLogTable, which returns the existing table
                // name instead of creating a new table.
                if (service.GetEsEntitySearchCfg(this.Context, objectTypeId) == null)
                {
                    var formMetadata = new MetaDataService().Load(this.Context, objectTypeId, true) as FormMetadata;
                    // Passing the form's key type makes the log table's FID column match that key.
                    var logTableName = service.CreateSearchObjLogTable(this.Context, objectTypeId, formMetadata.BusinessInfo.GetForm().PkFieldType);
                    obj[CONS_LOGTABLENAME] = logTableName;
                }

            }

        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            base.BeginOperationTransaction(e);
            if (e.DataEntitys == null)
            {
                return;
            }
            //遍历选择的数据行保存后重置同步状态
            foreach (var obj in e.DataEntitys)
            {

                var objectTypeId = ObjectUtils.GetString(obj[CONS_OBJECTTYPEID_ID]);
                if (service.GetEsEntitySearchCfg(this.Context, objectTypeId) != null)
                {
                    //清除缓存过滤实体元数据列表
                    var key = string.Format("portal.so.meta.{0}", objectTypeId);
                    CacheUtil.ClearCache(this.Context.DBId, "FilterEntityMeta", key);
                }
                //存在联动对象升级版本号
                var objectTypeIdS = new List<string>() { objectTypeId };
                // Runs for every saved row, whether or not its type was enabled before.
                FormDBUtils.UpdateFormTypeVersion(objectTypeIdS, Context);
            }
        }

        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            base.AfterExecuteOperationTransaction(e);
            if (e.DataEntitys == null)
            {
                return;
            }

            foreach (var obj in e.DataEntitys)
            {
                //判断是否需要清除日志和重置状态
                if ("1".Equals(ObjectUtils.GetString(obj[CONS_SYNSTATUS])))
                {
                    var objectTypeId = ObjectUtils.GetString(obj[CONS_OBJECTTYPEID_ID]);
                    var logTableName = ObjectUtils.GetString(obj[CONS_LOGTABLENAME]);
                    var formMetadata = new MetaDataService().Load(this.Context, objectTypeId, true) as FormMetadata;
                    service.InitLogData(this.Context, logTableName, formMetadata.BusinessInfo.GetForm().PkFieldName, formMetadata.BusinessInfo.RootTable.Entity.TableName);
                }
            }

            //清除核心对象配置缓存
            CacheUtil.ClearCache(this.Context.DBId, "EsEntitySearchCfg", "EsEntitySearchCfgAll");

        }
    }
}
