/*
 * Keeps the full-text search object configurations (form BOS_ESEntityCfg) and the log table each
 * one uses. Every lookup goes through GetAllEsEntitySearchCfg, which caches all configuration
 * records per database. Code that changes those rows must clear the
 * "EsEntitySearchCfg"/"EsEntitySearchCfgAll" cache entry, as SetEnableBatch does.
 * CreateSearchObjLogTable finds a free numbered log table and builds it with indexes outside any
 * ambient transaction. InitLogData refills a log table with one pending row per source record.
 * ResetSynStatus and SetEnableBatch flag configurations for resynchronisation, and SetEnableBatch
 * also refills the log.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.FullTextSearch.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Transactions;

namespace Kingdee.BOS.FullTextSearch.App
{
    public class ESEntityConfigService : IESEntityConfigService
    {
        /// <summary>
        /// Static, so it serialises log table name probing and creation across every instance of
        /// this service within one process.
        /// </summary>
        public static object lockObject = new object();

        /// <summary>
        /// Returns every configuration record, disabled ones included, from the per-database cache,
        /// and loads them through the view service on a miss. An empty load returns null and is not
        /// cached, so each later call queries again until a record exists; callers must handle
        /// null.
        /// </summary>
        public DynamicObject[] GetAllEsEntitySearchCfg(Context ctx)
        {
            var obj = CacheUtil.GetCache(ctx.DBId, "EsEntitySearchCfg", "EsEntitySearchCfgAll");
            if (obj != null)
                return (DynamicObject[])obj;

            // No filter is set on the parameter, so the load returns all records of the form.
            QueryBuilderParemeter paramter = new QueryBuilderParemeter();
            paramter.FormId = "BOS_ESEntityCfg";
            var form = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, "BOS_ESEntityCfg", true) as FormMetadata;
            DynamicObject[] dynamicObjects = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>().Load(ctx, form.BusinessInfo.GetDynamicObjectType(), paramter);

            if (dynamicObjects != null && dynamicObjects.Length > 0)
            {
                CacheUtil.SetCache(ctx.DBId, "EsEntitySearchCfg", "EsEntitySearchCfgAll", dynamicObjects);
                return dynamicObjects;
            }
            return null;

        }

        /// <summary>
        /// Returns the first enabled configuration whose object type id matches formId, ignoring
        /// case; IsEnable is compared as the string "true". Returns null when nothing is loaded or
        /// nothing matches.
        /// </summary>
        public DynamicObject GetEsEntitySearchCfg(Context ctx, string formId)
        {
            DynamicObject[] array = GetAllEsEntitySearchCfg(ctx);
            if (array != null)
            {
                return (from obj in array
                        where StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(obj["ObjectTypeId_Id"]), formId)
                        where StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(obj["IsEnable"]), "true")
                        select obj).FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Matches on the primary key only and ignores the enable flag, unlike
        /// GetEsEntitySearchCfg.
        /// </summary>
        public DynamicObject GetEsEntitySearchCfgById(Context ctx, string id)
        {
            DynamicObject[] array = GetAllEsEntitySearchCfg(ctx);
            if (array != null)
            {
                return (from obj in array
                        where StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(obj["id"]), id)
                        select obj).FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Returns the log table name for objectTypeId. If any configuration for that type exists,
        /// enabled or not, its stored LogTableName is returned and nothing is created, so
        /// configurations of one object type share a table.
        /// </summary>
        public string CreateSearchObjLogTable(Context ctx, string objectTypeId, EnumPkFieldType pkFieldType)
        {
            DynamicObject[] array = GetAllEsEntitySearchCfg(ctx);
            if (array != null && array.Any(obj => StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(obj["ObjectTypeId_Id"]), objectTypeId)))
            {
                return ObjectUtils.GetString((from obj in array
                                              where StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(obj["ObjectTypeId_Id"]), objectTypeId)
                                              select obj).FirstOrDefault()["LogTableName"]);
            }
            // Probing and creation happen under the lock, so two callers in one process cannot
            // pick the same free name.
            lock (lockObject)
            {
                //1、寻找未被占用的表
                var logTableName = string.Empty;
                StringBuilder sbSql = new StringBuilder();

                // Probes names in order and stops at the first one that does not exist: i = 1
                // gives T_BOS_ESDTSLOG0001 and i = 27 gives T_BOS_ESDTSLOG0027. If 0001 and 0002
                // exist, the new table becomes T_BOS_ESDTSLOG0003.
                for (int i = 1; i <= 5000; i++)
                {
                    logTableName = string.Format("T_BOS_ESDTSLOG{0}", i.ToString().PadLeft(4, '0'));
                    if (!DBUtils.IsExistTable(ctx, logTableName))
                        break;
                }
                //2、创建日志表
                sbSql.AppendFormat(@" CREATE TABLE {0} (
                                 FLOGID       varchar(36)  not null, ", logTableName);

                //兼容不同的主键ID类型
                if (pkFieldType == EnumPkFieldType.GUID)
                {
                    // GUID keys become a 36-character string column and any other key type is
                    // stored as bigint, so FID matches the source form's primary key that
                    // InitLogData copies in.
                    sbSql.Append("FID    varchar(36)     not null default ' ',");
                }
                else
                    sbSql.Append("FID    bigint not null default(0),");
                // FSTATUS and FSYNSTATUS default to ' ' and '0'. FCREATETIME defaults to the
                // insert time and orders the sync log report. FLOGID is the primary key, filled
                // with NEWID() by InitLogData.
                sbSql.AppendFormat(@"FSTATUS           char(1)             not null default ' ',
                                 FSYNSTATUS           char(1)             not null default '0',
                                 FSYNTIME             datetime            null  ,
                                 FCREATETIME          datetime            not null  default  getdate(),
                                 CONSTRAINT PK_{0} PRIMARY KEY (FLOGID)
                              )", logTableName);

                // Suppress runs the DDL outside any ambient transaction, so the table and indexes
                // stay committed even if the calling operation's transaction rolls back.
                using (KDTransactionScope tx1 = new KDTransactionScope(TransactionScopeOption.Suppress))
                {
                    //这种脚本在动态表单插件，万一事务没通过，执行异常，导致创建的表回滚不掉
                    var instructions = new List<string>();
                    instructions.Add(sbSql.ToString());
                    //create table and index
                    //创建索引
                    instructions.Add(string.Format("IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = 'IDX_{0}_FID') CREATE INDEX IDX_{0}_FID  ON {0} (FID);", logTableName));
                    instructions.Add(string.Format("IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = 'IDX_{0}_ST') CREATE INDEX IDX_{0}_ST  ON {0} (FSTATUS);", logTableName));
                    instructions.Add(string.Format("IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = 'IDX_{0}_SYNST') CREATE INDEX IDX_{0}_SYNST  ON {0} (FSYNSTATUS);", logTableName));
                    instructions.Add(string.Format("IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = 'IDX_{0}_CTIME') CREATE INDEX IDX_{0}_CTIME  ON {0} (FCREATETIME);", logTableName));
                    // The CREATE TABLE comes first in the batch and the four index statements
                    // follow it; this order is required because the indexes reference the new
                    // table.
                    DBUtils.ExecuteBatch(ctx, instructions, instructions.Count);
                    tx1.Complete();
                }
                return logTableName;
            }
        }

        /// <summary>
        /// 重置同步状态，一般在明细行改变的时候要使用这个方法！
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="fId">配置主键ID</param>
        /// <param name="iSDelLogData">是否要删除日志表的数据</param>
        /// <returns></returns>
        public bool ResetSynStatus(Context ctx, string fId, bool iSDelLogData)
        {
            // Stays empty unless iSDelLogData is true, and an empty name skips the truncate below.
            var logTableName = string.Empty;
            //0、读取对象配置表配置信息
            if (iSDelLogData)
            {
                var sqlCfg = "Select FLOGTABLENAME From t_BOS_ESEntityCfg Where FID = @FID";
                SqlParam[] paramArrar = { new SqlParam("@FID", KDDbType.String, fId) };
                // ExecuteScalar falls back to the empty string passed as default when no row
                // matches. The next check then throws before anything is updated.
                logTableName = DBUtils.ExecuteScalar<string>(ctx, sqlCfg, string.Empty, paramArrar);
                if (string.IsNullOrEmpty(logTableName))
                {
                    throw new Exception(ResManager.LoadKDString("异常： 找不到日志表", "00215132030036932", SubSystemType.INVT));
                }
            }

            //1、更改为需要同步
            var sqlUpdateSynStatus = "update t_BOS_ESEntityCfg set fsynstatus=1 where fid=@FID";
            SqlParam[] paramArrar1 = { new SqlParam("@FID", KDDbType.String, fId) };
            // RequiresNew commits the status flag and the truncate together in their own
            // transaction, independent of any transaction the caller holds. The method returns
            // true whenever no exception is thrown.
            using (KDTransactionScope tx1 = new KDTransactionScope(TransactionScopeOption.RequiresNew))
            {
                DBUtils.Execute(ctx, sqlUpdateSynStatus, paramArrar1);
                //清除日志表中这部分的数据
                if (!string.IsNullOrEmpty(logTableName))
                {
                    DBUtils.Execute(ctx, string.Format("truncate table {0}", logTableName));
                }
                tx1.Complete();
            }

            return true;
        }

        /// <summary>
        /// 取出符合配置条件的数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="logTableName">日志表名称</param>
        /// <param name="metaDataPKfieldName">元数据主键字段名称</param>
        /// <param name="metaDataTableName">元数据 数据库表名称</param>
        /// <remarks>插入明细数据同理</remarks>
        public void InitLogData(Context ctx, string logTableName, string metaDataPKfieldName, string metaDataTableName)
        {
            //基础数据可以存在多张附表，此时元数据等于含过滤条件的元数据
            var sql = string.Format("INSERT INTO {0}(FLOGID,FID,FSTATUS,FSYNSTATUS,FCREATETIME) SELECT NEWID(),{1},0,0,GETDATE() FROM {2}", logTableName, metaDataPKfieldName, metaDataTableName);

            //1、初始化，清空数据
            DBUtils.Execute(ctx, string.Format("truncate table {0}", logTableName));
            //2、初始化工作
            DBUtils.Execute(ctx, sql);
        }

        /// <summary>
        /// Lists enabled configurations with their object type id, the object type's name and model
        /// type in the user's language, and the configuration's own localized name as CFGRENAME.
        /// CFGRENAME comes through a LEFT JOIN and is null when there is no translation, while a
        /// missing object type name drops the whole row.
        /// </summary>
        public DynamicObjectCollection GetEntityCfgListWithModelType(Context ctx)
        {
            string ksql = string.Format(@" SELECT CFG.FID,CFG.FOBJECTTYPEID,L.FNAME,O.FMODELTYPEID,CFGL.FNAME CFGRENAME FROM T_BOS_ESENTITYCFG CFG 
                            INNER JOIN T_META_OBJECTTYPE O ON CFG.FOBJECTTYPEID=O.FID AND CFG.FISENABLE=1 
                            INNER JOIN T_META_OBJECTTYPE_L L ON L.FID=O.FID AND L.FLOCALEID={0}
                            LEFT JOIN  T_BOS_ESENTITYCFG_L CFGL ON CFGL.FID=CFG.FID AND CFGL.FLOCALEID={0}", ctx.UserLocale.LCID);
            return DBUtils.ExecuteDynamicObject(ctx, ksql);
        }

        /// <summary>
        /// 批量设置启用标识
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public int SetEnableBatch(Context ctx, List<string> list)
        {
            // Counts the configurations actually enabled; a null list returns 0 without touching
            // the cache.
            int effectiveRows = 0;
            if (list == null)
                return effectiveRows;
            foreach (var id in list)
            {
                // Reads from the cached list, which is not refreshed inside this loop, while the
                // validation below queries the table directly.
                DynamicObject obj = GetEsEntitySearchCfgById(ctx, id);
                if (obj != null)
                {
                    var objectTypeId = ObjectUtils.GetString(obj["ObjectTypeId_Id"]);
                    var logTableName = ObjectUtils.GetString(obj["LogTableName"]);
                    var fId = ObjectUtils.GetString(obj["id"]);
                    //一个对象只允许有一个启动，多余的启用都失败
                    var ksqlValidate = "SELECT COUNT(*) FROM T_BOS_ESENTITYCFG WHERE FISENABLE=1 AND FOBJECTTYPEID=@FOBJECTTYPEID AND  FID <> @FID";
                    SqlParam[] paramArrar2 = { new SqlParam("@FOBJECTTYPEID", KDDbType.String, objectTypeId), new SqlParam("@FID", KDDbType.String, fId) };
                    // Counts other enabled configurations of the same object type. Example: ids A
                    // and B in one batch share an object type and neither is enabled. A is enabled
                    // first, so B's count is 1 and B is skipped.
                    var num = DBUtils.ExecuteScalar<int>(ctx, ksqlValidate, 0, paramArrar2);
                    if (num == 0)
                    {
                        //将该行设置为启用状态
                        var ksql = "UPDATE T_BOS_ESENTITYCFG SET FISENABLE=1,FSYNSTATUS=1 WHERE FID=@FID";
                        SqlParam[] paramArrar1 = { new SqlParam("@FID", KDDbType.String, fId) };
                        int rows = DBUtils.Execute(ctx, ksql, paramArrar1);
                        // Only when the update hit a row is the filter metadata cache entry for
                        // the object type cleared and the log table refilled from the form's root
                        // table.
                        if (rows > 0)
                        {
                            //刷新过滤实体元数据列表
                            var key = string.Format("portal.so.meta.{0}", objectTypeId);
                            CacheUtil.ClearCache(ctx.DBId, "FilterEntityMeta", key);

                            //初始化日志数据
                            var formMetadata = FormMetaDataCache.GetCachedFormMetaData(ctx, objectTypeId);
                            this.InitLogData(ctx, logTableName, formMetadata.BusinessInfo.GetForm().PkFieldName, formMetadata.BusinessInfo.RootTable.Entity.TableName);
                            effectiveRows++;
                        }
                    }
                }
            }
            // The cache is cleared only after the loop, so GetEsEntitySearchCfgById returned the
            // pre-batch snapshot throughout; readers after this call see the new enable flags.
            if (effectiveRows > 0) //清空配置
            {
                CacheUtil.ClearCache(ctx.DBId, "EsEntitySearchCfg", "EsEntitySearchCfgAll");
            }
            return effectiveRows;
        }
    }
}
