using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FullTextSearch.Example;
using Kingdee.BOS;
using Kingdee.BOS.FullTextSearch.App;
using Kingdee.BOS.FullTextSearch.Model;
using Xunit;

namespace FullTextSearch.Tests
{
    /// <summary>The search server stand-in, in-process at the address in ESServerConfig.json.</summary>
    public sealed class SearchServerFixture : IDisposable
    {
        /// <summary>
        /// A new temp folder named by a GUID. The server creates one sub-folder in it per index on
        /// the first PUT.
        /// </summary>
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "fts-search-" + Guid.NewGuid().ToString("N"));
        private readonly SearchServer.SearchServer server;

        public SearchServerFixture()
        {
            // The port must be free when the class starts, or starting the listener fails.
            server = new SearchServer.SearchServer("http://127.0.0.1:9200/", DataDir);
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    public class SyncTests : IClassFixture<SearchServerFixture>
    {
        private const string Order1 = "6f9619ff-8b86-d011-b42d-00c04fc964ff";
        private readonly Context ctx = TestDb.Create();
        private readonly DTSSearchService service = new DTSSearchService();
        private readonly string dataDir;

        public SyncTests(SearchServerFixture server)
        {
            dataDir = server.DataDir;
            // xUnit builds this class for each fact but shares the fixture, so documents left by
            // an earlier fact are deleted here.
            if (Directory.Exists(dataDir))
            {
                Directory.Delete(dataDir, true);
            }
        }

        private void SaveAndEnable(string id, string objectTypeId, params string[] fields)
        {
            // Saved with "0" and then enabled, which rebuilds the log with one row per record of
            // the object.
            Host.Save(ctx, id, objectTypeId, "0", fields, null);
            new ESEntityConfigService().SetEnableBatch(ctx, new List<string> { id });
        }

        private Dictionary<string, JsonElement> Document(string index, string id)
        {
            string file = Path.Combine(dataDir, index, id + ".json");
            // Null means the server holds no such document, either because it was never stored or
            // because it was deleted.
            return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)) : null;
        }

        private string CfgTimes(string id)
        {
            // Each comparison gives 1 or 0, so "210" reads as status 2, begin time set, end time
            // not set.
            return ctx.Scalar<string>("SELECT FSYNSTATUS || (FLASTSYNBEGINTIME IS NOT NULL) || (FLASTSYNENDTIME IS NOT NULL) FROM T_BOS_ESENTITYCFG WHERE FID=@FID",
                new SqlParam("@FID", KDDbType.String, id));
        }

        private long Unsynced(string logTable)
        {
            return ctx.Scalar<long>("SELECT COUNT(*) FROM " + logTable + " WHERE FSYNSTATUS='0'");
        }

        [Fact]
        public void MetaSyncUploadsSyncedFieldsAndMovesStatus()
        {
            // FNoSuch is not a field of DEMO_ORDER, and FBillNo is marked not to sync on the next
            // line, so only FCustId is left to upload.
            SaveAndEnable("C1", "DEMO_ORDER", "FBillNo", "FCustId", "FNoSuch");
            ctx.Run("UPDATE T_BOS_ESENTITYCFGENTRY SET FISSYN='0' WHERE FFIELDKEY='FBillNo'");

            List<MetaDTSTask> tasks = service.GetMetaTasks(ctx);
            MetaDTSTask task = Assert.Single(tasks);
            Assert.Equal(("DEMO_ORDER", "C1"), (task.FormId, task.EntityCfgFid));
            service.ExecuteMetaTasks(ctx, tasks);

            // A single file means a single document in the esfieldmeta index, named by the form id
            // and field key joined with an underscore.
            Assert.Equal(new[] { "DEMO_ORDER_FCustId.json" }, Directory.GetFiles(Path.Combine(dataDir, "esfieldmeta")).Select(Path.GetFileName));
            Dictionary<string, JsonElement> field = Document("esfieldmeta", "DEMO_ORDER_FCustId");
            Assert.Equal("FCUSTID", field["fieldName"].GetString());
            Assert.Equal("Number", field["numberField"].GetString());
            // The run set status 2 and the begin time, left the end time unset, and leaves no
            // further meta task.
            Assert.Equal("210", CfgTimes("C1"));
            Assert.Empty(service.GetMetaTasks(ctx));

            // Task status 2 is written as configuration status 3 with the end time set, 1 as 2 and
            // 0 as 0. The times stay set once written.
            task.TaskStatus = 2;
            service.UpdateMetaTasksStatus(ctx, tasks);
            Assert.Equal("311", CfgTimes("C1"));
            task.TaskStatus = 1;
            service.UpdateMetaTasksStatus(ctx, tasks);
            Assert.Equal("211", CfgTimes("C1"));
            task.TaskStatus = 0;
            service.UpdateMetaTasksStatus(ctx, tasks);
            Assert.Equal("011", CfgTimes("C1"));
        }

        [Fact]
        public void DataSyncUploadsChangedRecordsAndMarksLogs()
        {
            SaveAndEnable("C1", "DEMO_ORDER", "FBillNo", "FCustId");
            SaveAndEnable("C2", "DEMO_CUSTOMER", "FNumber", "FName");

            List<DataDTSTask> tasks = service.GetDataTasks(ctx);
            // Tasks are grouped per form, each carrying its log rows: 3 for orders and 2 for
            // customers.
            Assert.Equal(new[] { "DEMO_ORDER:3", "DEMO_CUSTOMER:2" }, tasks.Select(t => t.FormId + ":" + t.LogInfos.Count));
            service.ExecuteDataTasks(ctx, tasks);

            Dictionary<string, JsonElement> order = Document("demo_order", Order1);
            // Keys come in this order: the record key, the form id, the synced head field under a
            // lower-case key, then the base-data field's id and its lookup's fields prefixed by
            // the field key.
            Assert.Equal(new[] { "pkid", "entityname", "billno", "FCustId_id", "FCustId.FNumber", "FCustId.FName" }, order.Keys);
            // FCustId_id holds the customer key 1, whose number and name are copied from the
            // lookup row.
            Assert.Equal(new[] { Order1, "DEMO_ORDER", "SO0001", "1", "C001", "Northwind Traders" }, order.Values.Select(v => v.ToString()));
            Dictionary<string, JsonElement> customer = Document("demo_customer", "2");
            Assert.Equal(new[] { "2", "DEMO_CUSTOMER", "C002", "Blue Yonder Airlines" },
                new[] { customer["pkid"], customer["entityname"], customer["number"], customer["name"] }.Select(v => v.ToString()));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(dataDir, "demo_order")).Length);
            // After the run, no log row is unsynced and the claim table is empty again.
            Assert.Equal(0L, Unsynced("T_BOS_ESDTSLOG0001") + Unsynced("T_BOS_ESDTSLOG0002"));
            Assert.Equal(0L, ctx.Scalar<long>("SELECT COUNT(*) FROM T_BOS_ESSYNTASKMQ"));
            Assert.Empty(service.GetDataTasks(ctx));

            // With the order log table dropped and one new customer log added, only the customer
            // task comes back, with that one log, so a missing log table does not stop the others.
            ctx.Run("DROP TABLE T_BOS_ESDTSLOG0001; INSERT INTO T_BOS_ESDTSLOG0002 (FLOGID, FID, FSTATUS) VALUES ('K1', 1, '1')");
            Assert.Equal(new[] { "DEMO_CUSTOMER:1" }, service.GetDataTasks(ctx).Select(t => t.FormId + ":" + t.LogInfos.Count));
        }

        [Fact]
        public void DeletedRecordsAreRemovedMissingOnesSkippedAndManyLogsAllMarked()
        {
            SaveAndEnable("C1", "DEMO_ORDER", "FBillNo");
            service.ExecuteDataTasks(ctx, service.GetDataTasks(ctx));
            // FSTATUS "2" on an uploaded order removes its document.
            ctx.Run("INSERT INTO T_BOS_ESDTSLOG0001 (FLOGID, FID, FSTATUS) VALUES ('D1', '" + Order1 + "', '2')");
            for (int i = 0; i < 50; i++)
            {
                // Fifty deletes for records that were never uploaded get 404 from the server and
                // must still be marked synced.
                ctx.Run("INSERT INTO T_BOS_ESDTSLOG0001 (FLOGID, FID, FSTATUS) VALUES ('N" + i + "', 'no-such-" + i + "', '2')");
            }
            // An update for a record that is not in the table stores nothing.
            ctx.Run("INSERT INTO T_BOS_ESDTSLOG0001 (FLOGID, FID, FSTATUS) VALUES ('G1', 'gone', '1')");

            service.ExecuteDataTasks(ctx, service.GetDataTasks(ctx));

            Assert.Null(Document("demo_order", Order1));
            Assert.Null(Document("demo_order", "gone"));
            // Three uploaded orders minus the deleted one leaves two documents.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(dataDir, "demo_order")).Length);
            Assert.Equal(0L, Unsynced("T_BOS_ESDTSLOG0001"));
        }

        [Fact]
        public void ClaimHeldByAnotherServerLeavesLogsUnsyncedUntilItExpires()
        {
            SaveAndEnable("C1", "DEMO_ORDER", "FBillNo");
            // A claim on C1 under another host name, with FEXPTIME at the current time.
            ctx.Run("INSERT INTO T_BOS_ESSYNTASKMQ VALUES ('M1', datetime('now','localtime'), 'other', 'C1', datetime('now','localtime'))");

            service.ExecuteDataTasks(ctx, service.GetDataTasks(ctx));
            // An expiry of the current time still counts as held, so nothing was uploaded and all
            // three logs stay unsynced.
            Assert.Equal(3L, Unsynced("T_BOS_ESDTSLOG0001"));
            Assert.False(Directory.Exists(Path.Combine(dataDir, "demo_order")));

            // Six minutes in the past, the claim counts as expired and the run goes ahead. No
            // claim row is left afterwards.
            ctx.Run("UPDATE T_BOS_ESSYNTASKMQ SET FEXPTIME=datetime('now','localtime','-6 minutes')");
            service.ExecuteDataTasks(ctx, service.GetDataTasks(ctx));
            Assert.Equal(0L, Unsynced("T_BOS_ESDTSLOG0001"));
            Assert.Equal(0L, ctx.Scalar<long>("SELECT COUNT(*) FROM T_BOS_ESSYNTASKMQ"));
        }
    }
}
