/*
 * Finds enabled entity search configurations that have pending work and pushes that work to a
 * full-text search server through ESFullTextSearchDts. GetDataTasks and GetMetaTasks build task
 * lists from these configurations, and data tasks also carry the unsynced rows of each
 * configuration's log table. ExecuteDataTasks uses BatchLoadData to load the current field values
 * of the logged records, uploads them, and marks the log rows as synced; a row in
 * T_BOS_ESSYNTASKMQ brackets this work. ExecuteMetaTasks and UpdateMetaTasksStatus move a
 * configuration's FSYNSTATUS forward and clear the cached configurations. GetMetaDts builds the
 * field description that both kinds of upload use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Kingdee.BOS.FullTextSearch.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Base;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.FullTextSearch.Dts;
using Kingdee.BOS.Orm;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Core.PlugInProxy;
using Kingdee.BOS.App;

namespace Kingdee.BOS.FullTextSearch.App
{
    /// <summary>
    /// Holds no fields; every method creates its own services and takes the context and tasks as
    /// arguments, so calls share state only through the database and the cache.
    /// </summary>
    public class DTSSearchService : IDTSSearchService
    {
        /// <summary>
        /// Returns one task for each enabled configuration that has at least one log row with
        /// FSYNSTATUS=0; if the server config check fails, it returns an empty list without
        /// touching the database.
        /// </summary>
        public List<DataDTSTask> GetDataTasks(Context ctx)
        {
            List<DataDTSTask> tasks = new List<DataDTSTask>();
            if (!IsCheckESConfigSuccess())
            {
                return tasks;
            }
            try
            {
                DynamicObject[] cfgs = new ESEntityConfigService().GetAllEsEntitySearchCfg(ctx);
                foreach (DynamicObject cfg in cfgs)
                {
                    // Disabled configurations produce no task at all, so their log rows stay
                    // unsynced.
                    if (Convert.ToBoolean(cfg["IsEnable"]))
                    {
                        DataDTSTask task = new DataDTSTask();
                        task.FormId = cfg["ObjectTypeID_Id"].ToString();
                        task.LogTableName = cfg["LogTableName"].ToString();
                        task.EntityCfgFid=cfg["ID"].ToString();
                        tasks.Add(task);
                    }
                }
                // Each task's log table is read separately, after all tasks have been built.
                foreach (DataDTSTask task in tasks)
                {
                    task.LogInfos = new List<DTSLogInfo>();
                    // The log table name comes from configuration and is spliced into the SQL;
                    // ordering by creation time keeps the upload order equal to the change order.
                    // A log table that can't be read leaves its task without logs; the others go on.
                    try
                    {
                        using (IDataReader reader = DBUtils.ExecuteReader(ctx, string.Format("SELECT * FROM {0} WHERE FSYNSTATUS=0 ORDER BY FCREATETIME ASC", task.LogTableName)))
                        {
                            while (reader.Read())
                            {
                                // Convert.ToInt32 throws if FStatus isn't numeric text, which
                                // lands in the catch below and empties this task.
                                DTSLogInfo logInfo = new DTSLogInfo()
                                {
                                    LogID = reader["FLogID"].ToString(),
                                    FID = reader["FID"].ToString(),
                                    Status = Convert.ToInt32(reader["FStatus"].ToString())
                                };

                                task.LogInfos.Add(logInfo);
                            }
                        }
                    }
                    catch
                    {
                        // Clearing the list rather than keeping a partial one means a task is
                        // either read in full or dropped by the filter at the return.
                        task.LogInfos.Clear();
                    }
                }
            }
            catch
            {
                
            }

            // Example: three enabled configurations whose tables hold 4 rows, 0 rows and an
            // unreadable table yield one task with 4 logs.
            return tasks.Where(a => a.LogInfos.Count > 0).ToList();
        }
        /// <summary>
        /// Selects enabled configurations whose SYNSTATUS reads "1"; ExecuteMetaTasks moves such a
        /// configuration to 2, so it isn't picked again once that update has run. On any exception
        /// it returns the tasks gathered so far.
        /// </summary>
        public List<MetaDTSTask> GetMetaTasks(Context ctx)
        {
            List<MetaDTSTask> tasks = new List<MetaDTSTask>();
            if (!IsCheckESConfigSuccess())
            {
                return tasks;
            }
            try
            {
                DynamicObject[] cfgs = new ESEntityConfigService().GetAllEsEntitySearchCfg(ctx);
                foreach (DynamicObject cfg in cfgs)
                {
                    if (Convert.ToBoolean(cfg["IsEnable"]) && cfg["SYNSTATUS"].ToString() == "1")
                    {
                        MetaDTSTask task = new MetaDTSTask();
                        task.FormId = cfg["ObjectTypeID_Id"].ToString();
                        task.EntityCfgFid = cfg["ID"].ToString();
                        tasks.Add(task);
                    }
                }
            }
            catch 
            {
            }
            return tasks;
        }

        /// <summary>
        /// Returns true only when the default region's server config exists and its ip entry is
        /// non-empty; any exception counts as failure, which makes both Get methods return empty
        /// lists.
        /// </summary>
        private bool IsCheckESConfigSuccess()
        {
            try
            {
                JSONObject serverConfig = Kingdee.BOS.FullTextSearch.Common.Utils.DtsUtil.GetServerConfig(Kingdee.BOS.FullTextSearch.Common.Utils.DtsUtil.DefaultRegion);
                if (serverConfig != null &&  serverConfig["ip"].ToString() != "")
                {
                    return true;
                }
            }
            catch 
            {
            }
            return false;
        }
       

        /// <summary>
        /// Runs each task in turn on one shared ESFullTextSearchDts and always returns true; a task
        /// whose marker insert fails is skipped, and its log rows stay at FSYNSTATUS=0 for a later
        /// run.
        /// </summary>
        public bool ExecuteDataTasks(Context ctx, List<DataDTSTask> tasks)
        {
            AbstractFullTextSearchDts dts = new ESFullTextSearchDts();
            
            tasks.ForEach((task) =>
                {
                        //单据删除业务逻辑也用MQ任务表，但是查询到的业务对象表无数据，不会影响同步的逻辑
                        List<SqlParam> paras = new List<SqlParam>();
                        paras.Add(new SqlParam("@FENTITYCFGID", KDDbType.String, task.EntityCfgFid));
                        // A marker row is stamped with FEXPTIME set to its insert time, so this
                        // cutoff removes markers for the same configuration that are more than
                        // five minutes old before a new one is added.
                        paras.Add(new SqlParam("@FEXPTIME", KDDbType.DateTime, DateTime.Now.AddMinutes(-5)));


                        //删除过期的任务记录
                        DBUtils.Execute(ctx, "DELETE FROM T_BOS_ESSYNTASKMQ WHERE FENTITYCFGID=@FENTITYCFGID AND FEXPTIME<@FEXPTIME", paras);
                        // The marker row records the host and the time for this configuration, and
                        // it is deleted again after the log rows are marked.
                        try
                        {
                            paras = new List<SqlParam>();
                            paras.Add(new SqlParam("@FID", KDDbType.String, Guid.NewGuid().ToString()));
                            paras.Add(new SqlParam("@FCREATEDATE", KDDbType.DateTime, DateTime.Now));
                            paras.Add(new SqlParam("@FHOSTNAME", KDDbType.String, LocalComputer.GetHostName()));
                            paras.Add(new SqlParam("@FENTITYCFGID", KDDbType.String, task.EntityCfgFid));
                            paras.Add(new SqlParam("@FEXPTIME", KDDbType.DateTime, DateTime.Now));

                            DBUtils.Execute(ctx, "INSERT INTO T_BOS_ESSYNTASKMQ(FID,FCREATEDATE,FHOSTNAME,FENTITYCFGID,FEXPTIME) VALUES(@FID,@FCREATEDATE,@FHOSTNAME,@FENTITYCFGID,@FEXPTIME)", paras);
                        }
                        catch (Exception)
                        {
                            // Returning from the lambda only ends this task; ForEach moves on to
                            // the next one.
                            return;
                        }

                        // GetMetaDts supplies the synced field list that BatchLoadData uses both
                        // for its select list and for the keys of each value dictionary.
                        MetaDts metaDts = GetMetaDts(ctx, task.FormId);
                        // The dictionary is keyed by the record's Id as a string, so the lookup
                        // below matches only when that text equals the FID read from the log
                        // table.
                        Dictionary<string, Dictionary<string, object>> datas = BatchLoadData(ctx, metaDts, dts, task);

                        SearchDatasDts searchDatas = new SearchDatasDts();
                        searchDatas.MetaDts = metaDts;
                        searchDatas.DateItems = new List<SearchDataItemDts>();
                        foreach (DTSLogInfo logInfo in task.LogInfos)
                        {
                            SearchDataItemDts dataItem = new SearchDataItemDts();
                            dataItem.LogInfo = logInfo;
                            // Statuses other than 0 and 1 still add an item that carries only the
                            // log info, with FieldsValues left unset.
                            switch (logInfo.Status)
                            {
                                case 0://新增
                                case 1://修改
                                    {
                                        if (!datas.Keys.Contains(logInfo.FID))
                                            continue;//如果单据状态已经发生变化格式查询不到该单据，跳过
                                        dataItem.FieldsValues = datas[logInfo.FID];
                                    }
                                    break;

                            }

                            // Only items that reach this line are uploaded, yet the status update
                            // below uses every entry of task.LogInfos, so skipped records are
                            // marked synced too.
                            searchDatas.DateItems.Add(dataItem);
                        }
                        //批量同步到ES服务器

                        dts.UploadDatas(ctx, searchDatas);
                        //修改状态
                        string sql ="";
                        //超过50条用join方式更新，否则用IN方式更新
                        if (task.LogInfos.Count > 50)
                        {
                            // Above 50 logs, the ids go in as one table-valued parameter joined
                            // through a generated EXISTS subquery instead of one parameter per id.
                            string paraName ="@FID";
                            // The format string compares b.FID from this subquery with the log
                            // table's FLOGID column.
                            string whereJoin = Kingdee.BOS.Util.StringUtils.GetSqlWithCardinality(searchDatas.DateItems.Count,paraName,2,false);
                            SqlParam para = new SqlParam(paraName, KDDbType.udt_varchartable,task.LogInfos.Select(a => a.LogID).ToArray() );
                            sql = string.Format("UPDATE {0} SET FSYNSTATUS=1,FSYNTIME=getdate() WHERE EXISTS({1} WHERE b.FID={0}.{2} )", task.LogTableName, whereJoin, "FLOGID");
                            DBUtils.Execute(ctx, sql,para);
                        }
                        else if (task.LogInfos.Count > 0)
                        {
                            // For 1 to 50 logs, each id gets its own parameter; with three logs
                            // the clause becomes FLOGID IN (@FLOGID0,@FLOGID1,@FLOGID2).
                            List<SqlParam> idParas = new List<SqlParam>();
                            List<string> idNames = new List<string>();
                            for (int i = 0; i < task.LogInfos.Count; i++)
                            {
                                string idName = "@FLOGID" + i;
                                idNames.Add(idName);
                                idParas.Add(new SqlParam(idName, KDDbType.String, task.LogInfos[i].LogID));
                            }
                            sql = string.Format("UPDATE {0} SET FSYNSTATUS=1,FSYNTIME=getdate() WHERE FLOGID IN ({1})", task.LogTableName, string.Join(",", idNames.ToArray()));
                            DBUtils.Execute(ctx, sql, idParas);
                        }

                        // Deletes every marker row for the configuration once the log rows are
                        // updated, including rows written from other hosts.
                        paras = new List<SqlParam>();
                        paras.Add(new SqlParam("@FENTITYCFGID", KDDbType.String, task.EntityCfgFid));
                        //删除任务表中状态记录
                        DBUtils.Execute(ctx, "DELETE FROM T_BOS_ESSYNTASKMQ WHERE FENTITYCFGID=@FENTITYCFGID", paras);
                });
            return true;
        }
        /// <summary>
        /// Uploads the metadata of each task's form, then sets FSYNSTATUS=2 and FLASTSYNBEGINTIME
        /// so that GetMetaTasks no longer returns the task; it always returns true.
        /// </summary>
        public bool ExecuteMetaTasks(Context ctx, List<MetaDTSTask> tasks)
        {
            AbstractFullTextSearchDts dts = new ESFullTextSearchDts();
            
            tasks.ForEach((task) =>
                {
                    //同步元数据
                    dts.UploadMeta(ctx, GetMetaDts(ctx, task.FormId));

                    string sql="UPDATE T_BOS_ESEntityCfg SET FSYNSTATUS=2,FLASTSYNBEGINTIME=getdate() WHERE FID=@FID";
                    DBUtils.Execute(ctx,sql, new SqlParam("@FID", KDDbType.String, task.EntityCfgFid));
				    CacheUtil.ClearCache(ctx.DBId, "EsEntitySearchCfg", "EsEntitySearchCfgAll");//清除缓存
                });

            return true;
        }

        /// <summary>
        /// 更新元数据任务状态
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tasks"></param>
        /// <returns></returns>
        public bool UpdateMetaTasksStatus(Context ctx, List<MetaDTSTask> tasks)
        {
            tasks.ForEach((task) =>
                {
                    int syncStatus=0;
                    string syncField="";
                    // TaskStatus 2 gives SET FSYNSTATUS=3,FLASTSYNENDTIME=getdate(); TaskStatus 1
                    // gives SET FSYNSTATUS=2 with no extra column; any other value writes
                    // FSYNSTATUS=0.
                    switch(task.TaskStatus)
                    {
                        case 2:
                            syncStatus = 3;
                            syncField="FLASTSYNENDTIME=getdate()";
                        break;
                        case 1:
                            syncStatus = 2;
                        break;
                    }
                    // The comma is added only when syncField is set, so the SQL stays valid in the
                    // status-only cases.
                    string sql=string.Format("UPDATE T_BOS_ESEntityCfg SET FSYNSTATUS={0}{1} WHERE FID=@FID", syncStatus,ObjectUtils.IsNullOrEmptyOrWhiteSpace(syncField)?"":"," + syncField) ;
                    DBUtils.Execute(ctx,sql, new SqlParam("@FID", KDDbType.String, task.EntityCfgFid));
				    CacheUtil.ClearCache(ctx.DBId, "EsEntitySearchCfg", "EsEntitySearchCfgAll");//清除缓存
                });
           
            return true;
        }

        #region 加载数据
        /// <summary>
        /// Builds a flat dictionary of upload values, keyed by record Id, for every log record not
        /// in status 2 that the form still returns. It returns an empty dictionary when no such
        /// logs exist, before any metadata is loaded.
        /// </summary>
        private Dictionary<string, Dictionary<string,object>> BatchLoadData(Context ctx,MetaDts metaDts,AbstractFullTextSearchDts dts, DataDTSTask task)
        {
            MetaDataService metaService = new MetaDataService();
            IViewService viewService = ServiceFactory.GetViewService(ctx);

            // Several logs for one record repeat its FID here; the repeats only recur in the IN
            // clause and still yield one dictionary entry.
            List<string> ids = task.LogInfos.Where(a => (a.Status != 2)).Select(a => a.FID).ToList();
            if (ids.Count == 0)
            {
                return new Dictionary<string, Dictionary<string, object>>();
            }

            FormMetadata formMeta = (FormMetadata)metaService.Load(ctx, task.FormId);
          
            // The primary key column name of the form's head entity goes straight into the filter
            // text.
            string keyField = formMeta.BusinessInfo.GetForm().PkFieldName;
            string selectFields = "";
            for(int i=0;i < metaDts.Fields.Count; i ++)
            {
                selectFields += metaDts.Fields[i].FieldKey + ",";
            }
            // With fields K1 and K2 the select list becomes "K1,K2"; with no fields it is an empty
            // string.
            selectFields=selectFields.TrimEnd(',');

            string values = "";
            //区分逻辑主键和物理主键
            if (formMeta.BusinessInfo.GetForm().PkFieldType == EnumPkFieldType.Guid)
            {
                 // Guid keys need quoting, so ids a and b become 'a','b', while non-Guid keys are
                 // joined unquoted, as in 1,2.
                 values = "'"+ string.Join("','", ids)+"'";
            }
            else
            {
                values = string.Join(",", ids);
            }

            // Example: with key FID and Guid ids, the head filter reads " FID in ('a','b') ".
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(string.Format(" {0} in ({1}) ",keyField,values));
            DynamicObject[] datas = viewService.Load(ctx, task.FormId, SelectorItemInfo.CreateItems(selectFields), filter);

            string billNoKeyField ="";
            string nameField = "";
            string numberField = "";
            //基础资料的名称、编码字段及单据的单据编号字段使用特定的键名
            bool isbase=(formMeta.BusinessInfo.GetForm() as Form).ElementType==400;
            if (isbase)
            {
                 nameField = formMeta.BusinessInfo.GetForm().NameFieldKey;
                 numberField = formMeta.BusinessInfo.GetForm().NumberFieldKey;
            }
            else //单据
            {
                // When the form has no bill number field, billNoKeyField stays empty and no field
                // is renamed to billno.
                Field billNoField = formMeta.BusinessInfo.GetBillNoField();
                if(billNoField!=null)
                {
                    billNoKeyField =   billNoField.Key;
                }
               
            }

            Dictionary<string, Dictionary<string, object> > retDatas = new Dictionary<string, Dictionary<string, object>>();
            foreach (DynamicObject dynItem in datas)
            {
                
                Dictionary<string, object> retItem = new Dictionary<string, object>();
                // Every value dictionary carries pkid and entityname alongside the field values.
                retItem["pkid"] = dynItem["Id"].ToString();
                retItem["entityname"] = task.FormId;
                //构造模型以设置值
                using (DynamicFormModelProxy modelProxy = DynamicFormModelHelper.CreateModelProxy(ctx, formMeta.BusinessInfo, null))
                {
                    // A model proxy is created and disposed for each record, so GetValue reads
                    // each field through that record's form model.
                    modelProxy.DataObject = dynItem;
                    foreach (FieldMetaDts fieldMetaDts in metaDts.Fields)
                    {
                        if (fieldMetaDts.IsBaseDataField)//如果是基础列属性
                        {
                            Field field = formMeta.BusinessInfo.GetField(fieldMetaDts.FieldKey);
                            if (field as BaseDataField != null)
                            {
                                BaseDataField baseField = (BaseDataField)field;
                                DynamicObject refObj = modelProxy.GetValue(fieldMetaDts.FieldKey) as DynamicObject;
                                if (refObj != null)
                                {
                                    // For a base data field K with number property N and name
                                    // property M, this writes K_id, K.N and K.M; when the
                                    // reference is empty, none of the three keys is written.
                                    retItem[fieldMetaDts.FieldKey + "_id"] = refObj["Id"];//将基础资料Id也上传
                                    retItem[fieldMetaDts.FieldKey + "." + baseField.NumberProperty.Key] = baseField.GetRefPropertyValue2(refObj, baseField.NumberProperty.Key);
                                    retItem[fieldMetaDts.FieldKey + "." + baseField.NameProperty.Key] = baseField.GetRefPropertyValue2(refObj, baseField.NameProperty.Key);
                                }
                            }
                        }
                        else
                        {
                            // A plain field keeps its key unless it is the base data name or
                            // number field or the bill number field; those are stored under name,
                            // number or billno.
                            string dataKey = fieldMetaDts.FieldKey;
                            if (isbase)
                            {
                                if (fieldMetaDts.FieldKey == nameField)
                                {
                                    dataKey = "name";
                                }
                                else if (fieldMetaDts.FieldKey == numberField)
                                {
                                    dataKey = "number";
                                }
                            }
                            else //单据
                            {
                                if (fieldMetaDts.FieldKey == billNoKeyField)
                                {
                                    dataKey = "billno";
                                }
                            }
                            retItem[dataKey] = modelProxy.GetValue(fieldMetaDts.FieldKey);//常规属性
                        }
                    }
                }
                // Each record the view service loads yields one entry, and ExecuteDataTasks skips
                // the logs of records the filter no longer returns.
                retDatas[dynItem["Id"].ToString()] = retItem;
                
            }

            return retDatas;
        } 
        #endregion

        #region 元数据构造
        /// <summary>
        /// Returns null when the form has no search configuration; otherwise it returns a MetaDts
        /// listing the fields marked IsSyn in the configuration entries, in entry order.
        /// </summary>
        private MetaDts GetMetaDts(Context ctx,string formId)
        {
            MetaDataService metaService = new MetaDataService();
            FormMetadata formMeta = (FormMetadata)metaService.Load(ctx, formId);
            DynamicObject tmpCfg = Kingdee.BOS.FullTextSearch.ServiceHelper.ESEntityConfigServiceHelper.GetEsEntitySearchCfg(ctx, formId);
            if (tmpCfg == null)
            {
                return null;
            }

            List<string> fields = new List<string>();
            //查询字段基础信息
            DynamicObjectCollection entrys = tmpCfg["ESEntityCfgEntry"] as DynamicObjectCollection;
            foreach(DynamicObject entry in entrys)
            {
                bool issyn = Convert.ToBoolean(entry["IsSyn"]);
                if (issyn)
                {
                    string fieldKey= entry["FieldKey"].ToString();
                    fields.Add(fieldKey);
                }
            }
            //构造数据
            MetaDts metaDts = new MetaDts();
            metaDts.FormId = formId;
            metaDts.EntityCfgFid = tmpCfg["Id"].ToString();
            metaDts.Fields = new List<FieldMetaDts>();
            metaDts.PKField = formMeta.BusinessInfo.GetForm().PkFieldName;
            foreach (string fieldKey in fields)
            {
                Field field = formMeta.BusinessInfo.GetField(fieldKey);
                // Configured keys that the form metadata doesn't know are dropped without notice.
                if (field != null)
                {
                    // Fid joins the form id and the field key, so form F with field K gives F_K;
                    // FBeginTime is the current local time as text, and every field is typed as
                    // string.
                    FieldMetaDts fieldMetaDts = new FieldMetaDts()
                    {
                        FieldKey = field.Key,
                        EntityName = formId,
                        FBeginTime = System.DateTime.Now.ToString(),
                        FDataType = "string",                                               //一律按照String处理
                        FieldName = field.FieldName,
                        FIslang = field is MultiLangTextField,                              //是否国际化字段
                        FPropertyName = field.Key,
                        FStatus = "ADDED",
                        TableName = field.Entity.TableName,
                        Fid = formId + "_" + field.Key,
                    };
                    // The name and number recorded here are property names, while BatchLoadData
                    // builds its upload keys from the properties' Key values.
                    if(field is  BaseDataField)//基础资料字段,特殊处理,将基础资料专属属性也进行搜索
                    {
                        BaseDataField baseField=(BaseDataField)field;
                        fieldMetaDts.IsBaseDataField=true;
                        fieldMetaDts.NameField=baseField.NameProperty.PropertyName;
                        fieldMetaDts.NumberField=baseField.NumberProperty.PropertyName;
                    }
                    metaDts.Fields.Add(fieldMetaDts);
                }
            }

            return metaDts;
        }
        #endregion
    }
}
