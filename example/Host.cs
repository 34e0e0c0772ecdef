/*
 * Drives the module as the platform would, against the database that Open names. Save and Delete
 * build a configuration row and pass it to the module's operation plug-in through RunOperation.
 * RunOperation runs the plug-in's hooks around the host's own SQL writes. Sync runs one scheduler
 * round, meta tasks first and then data tasks. Report runs the sync-log report plug-in into a
 * temporary table, reads that table and drops it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.FullTextSearch.App;
using Kingdee.BOS.FullTextSearch.App.PlugIn;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.Orm.DataEntity;

namespace FullTextSearch.Example
{
    /// <summary>
    /// The platform's part: creates the module's classes and calls them the way the platform does.
    /// </summary>
    public static class Host
    {
        public static Context Open(string db)
        {
            // The locale is fixed to en-US, so the FLOCALEID that Save writes for a name is always
            // its LCID, 1033.
            return new Context { DBId = db, UserLocale = CultureInfo.GetCultureInfo("en-US") };
        }

        /// <summary>Runs the schema scripts: the platform's, the module's and the demo business forms'.</summary>
        public static void Init(Context ctx)
        {
            // The scripts run in this order, each file as a single Execute call; a missing file
            // throws from File.ReadAllText and the later scripts do not run.
            foreach (string script in new[] { "Platform", "FullTextSearch", "Demo" })
            {
                DBUtils.Execute(ctx, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", script + ".sql")));
            }
        }

        /// <summary>The Save operation of BOS_ESEntityCfg; returns the row as saved.</summary>
        public static DynamicObject Save(Context ctx, string id, string objectTypeId, string synStatus, string[] fieldKeys, string name)
        {
            // The stored row is read before anything is written, so the log table name and the
            // enabled flag carry over from the last save. For a new id, stored is null, which
            // gives a null log table name and IsEnable false.
            DynamicObject stored = new ESEntityConfigService().GetEsEntitySearchCfgById(ctx, id);
            DynamicObject cfg = new DynamicObject();
            cfg["Id"] = id;
            cfg["ObjectTypeId_Id"] = objectTypeId;
            cfg["LogTableName"] = stored?["LogTableName"];
            cfg["IsEnable"] = stored != null && (bool)stored["IsEnable"];
            cfg["SynStatus"] = synStatus;
            DynamicObjectCollection entries = new DynamicObjectCollection();
            // Every field key becomes an entry marked for sync; a key given twice gives two
            // entries.
            foreach (string fieldKey in fieldKeys)
            {
                DynamicObject entry = new DynamicObject();
                entry["FieldKey"] = fieldKey;
                entry["IsSyn"] = true;
                entries.Add(entry);
            }
            cfg["ESEntityCfgEntry"] = entries;

            // The lambda reads cfg["LogTableName"] and cfg["IsEnable"] only when RunOperation
            // calls it, after the Before and Begin hooks. Values that the plug-in sets on cfg in
            // those hooks are therefore the ones stored.
            RunOperation(new AIESEntityCfgSaveOperaServicePlugIn(), ctx, cfg, () =>
            {
                SqlParam fid = new SqlParam("@FID", KDDbType.String, id);
                // Old entries and names are deleted first, so a save replaces the field list and
                // the name instead of adding to them.
                DBUtils.Execute(ctx, "DELETE FROM T_BOS_ESENTITYCFGENTRY WHERE FID=@FID; DELETE FROM T_BOS_ESENTITYCFG_L WHERE FID=@FID", fid);
                // The upsert keeps one head row per FID: a new id inserts one, and an existing id
                // has its columns overwritten.
                DBUtils.Execute(ctx, @"INSERT INTO T_BOS_ESENTITYCFG (FID, FOBJECTTYPEID, FLOGTABLENAME, FISENABLE, FSYNSTATUS) VALUES (@FID, @OBJ, @LOG, @EN, @ST)
                    ON CONFLICT (FID) DO UPDATE SET FOBJECTTYPEID=@OBJ, FLOGTABLENAME=@LOG, FISENABLE=@EN, FSYNSTATUS=@ST", fid,
                    new SqlParam("@OBJ", KDDbType.String, objectTypeId), new SqlParam("@LOG", KDDbType.String, cfg["LogTableName"]),
                    new SqlParam("@EN", KDDbType.String, cfg["IsEnable"]), new SqlParam("@ST", KDDbType.String, synStatus));
                foreach (string fieldKey in fieldKeys)
                {
                    DBUtils.Execute(ctx, "INSERT INTO T_BOS_ESENTITYCFGENTRY (FID, FFIELDKEY, FISSYN) VALUES (@FID, @KEY, '1')", fid, new SqlParam("@KEY", KDDbType.String, fieldKey));
                }
                // With no name, no name row is written; because of the delete above, saving
                // without a name clears an earlier one.
                if (name != null)
                {
                    DBUtils.Execute(ctx, "INSERT INTO T_BOS_ESENTITYCFG_L (FID, FLOCALEID, FNAME) VALUES (@FID, @LOCALE, @NAME)", fid,
                        new SqlParam("@LOCALE", KDDbType.String, ctx.UserLocale.LCID), new SqlParam("@NAME", KDDbType.String, name));
                }
            });
            // The row is read again so the caller sees what was stored, including any change made
            // by the After hook.
            return new ESEntityConfigService().GetEsEntitySearchCfgById(ctx, id);
        }

        /// <summary>The Delete operation of BOS_ESEntityCfg.</summary>
        public static void Delete(Context ctx, string id)
        {
            // The plug-in gets a row that carries only Id.
            DynamicObject cfg = new DynamicObject();
            cfg["Id"] = id;
            // The entry and name rows are deleted before the head row, all in one Execute call.
            RunOperation(new AIESEntityCfgDelOperaServicePlugIn(), ctx, cfg, () => DBUtils.Execute(ctx,
                "DELETE FROM T_BOS_ESENTITYCFGENTRY WHERE FID=@FID; DELETE FROM T_BOS_ESENTITYCFG_L WHERE FID=@FID; DELETE FROM T_BOS_ESENTITYCFG WHERE FID=@FID",
                new SqlParam("@FID", KDDbType.String, id)));
        }

        /// <summary>One round of the sync scheduler; returns the tasks it ran.</summary>
        public static List<string> Sync(Context ctx)
        {
            DTSSearchService service = new DTSSearchService();
            List<string> done = new List<string>();
            List<MetaDTSTask> metaTasks = service.GetMetaTasks(ctx);
            // If ExecuteMetaTasks throws, the round stops before any task is marked or any data
            // task runs.
            service.ExecuteMetaTasks(ctx, metaTasks);
            metaTasks.ForEach(task =>
            {
                // Each fetched meta task is set to 2, the uploaded state, before
                // UpdateMetaTasksStatus writes them back.
                task.TaskStatus = 2;
                done.Add("meta " + task.FormId);
            });
            service.UpdateMetaTasksStatus(ctx, metaTasks);
            // Data tasks are fetched only after the meta statuses are written.
            List<DataDTSTask> dataTasks = service.GetDataTasks(ctx);
            service.ExecuteDataTasks(ctx, dataTasks);
            dataTasks.ForEach(task => done.Add(string.Format("data {0}: {1} logs", task.FormId, task.LogInfos.Count)));
            return done;
        }

        /// <summary>Opens the sync-log report: its tree, its titles and its rows by fidentityid.</summary>
        public static (List<TreeNode> Nodes, ReportTitles Titles, DynamicObjectCollection Rows) Report(Context ctx, string node, string status, string from, string to)
        {
            AISynLogListRptPlugIn report = new AISynLogListRptPlugIn { Context = ctx };
            // Initialize runs before the report plug-in is asked for nodes, titles or rows.
            report.Initialize();
            // CurrentGroupID takes the id of a tree node that GetTreeNodes returned; a null node
            // is passed through as it is.
            TreeRptParams filter = new TreeRptParams { CurrentGroupID = node };
            filter.FilterParameter.CustomFilter = new DynamicObject();
            filter.FilterParameter.CustomFilter["FComboStatus"] = status;
            filter.FilterParameter.CustomFilter["FStartDate"] = from;
            filter.FilterParameter.CustomFilter["FEndDate"] = to;
            List<TreeNode> nodes = report.GetTreeNodes(filter);
            ReportTitles titles = report.GetReportTitles(filter);
            // The name is "TMP" followed by 32 uppercase hex digits. Each call gets its own table,
            // so it can be joined into SQL unquoted.
            string tableName = "TMP" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            report.BuilderReportSqlAndTempTable(filter, tableName);
            // The rows are read only after the plug-in has built and filled the table under the
            // given name.
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, "SELECT * FROM " + tableName + " ORDER BY fidentityid");
            // The table is dropped after it is read. If the SELECT throws, the drop does not run
            // and the table stays.
            DBUtils.Execute(ctx, "DROP TABLE " + tableName);
            return (nodes, titles, rows);
        }

        /// <summary>Before, Begin, the host's own write of the rows, After.</summary>
        private static void RunOperation(AbstractOperationServicePlugIn plugIn, Context ctx, DynamicObject row, Action write)
        {
            // Begin and After get the same array, so changes that one hook makes to the row are
            // seen by the other. Before gets the row wrapped as the selected row. If Before or
            // Begin throws, write never runs.
            DynamicObject[] rows = { row };
            plugIn.Context = ctx;
            plugIn.BeforeExecuteOperationTransaction(new BeforeExecuteOperationTransaction { SelectedRows = new[] { new ExtendedDataEntity { DataEntity = row } } });
            plugIn.BeginOperationTransaction(new BeginOperationTransactionArgs { DataEntitys = rows });
            write();
            plugIn.AfterExecuteOperationTransaction(new AfterExecuteOperationTransaction { DataEntitys = rows });
        }
    }
}
