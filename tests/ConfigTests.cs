/*
 * Tests the entity search configuration service against a new SQLite database for each fact. xUnit
 * builds a fresh ConfigTests instance per fact, so the ctx field runs TestDb.Create every time and
 * no state carries over between facts. Configurations are written through Host.Save and
 * Host.Delete from the example project. They are then checked through the service's own lookups
 * and by reading T_BOS_ESENTITYCFG, the log tables and sqlite_master directly. In these facts the
 * first object saved gets the log table T_BOS_ESDTSLOG0001 and a second object gets 0002.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FullTextSearch.Example;
using Kingdee.BOS;
using Kingdee.BOS.FullTextSearch.App;
using Kingdee.BOS.FullTextSearch.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace FullTextSearch.Tests
{
    public class ConfigTests
    {
        private readonly Context ctx = TestDb.Create();
        private readonly ESEntityConfigService service = new ESEntityConfigService();

        [Fact]
        public void SaveCreatesLogTableRaisesFormVersionAndFillsLog()
        {
            // With "1" as the fourth argument, the save also fills the log with one row per record
            // of T_DEMO_ORDER. The two field keys become two entry rows.
            DynamicObject cfg = Host.Save(ctx, "C1", "DEMO_ORDER", "1", new[] { "FBillNo", "FCustId" }, "Orders");

            Assert.Equal("T_BOS_ESDTSLOG0001", cfg["LogTableName"]);
            Assert.Equal(2, ((DynamicObjectCollection)cfg["ESEntityCfgEntry"]).Count);
            // FVERSION reads 1 after one save, so the form version was raised once from 0.
            Assert.Equal(1L, ctx.Scalar<long>("SELECT FVERSION FROM T_META_OBJECTTYPE WHERE FID='DEMO_ORDER'"));
            // The join counts log rows whose FID matches an order and whose FSTATUS and FSYNSTATUS
            // are both "0"; the demo data has 3 orders.
            Assert.Equal(3L, ctx.Scalar<long>("SELECT COUNT(*) FROM T_BOS_ESDTSLOG0001 L JOIN T_DEMO_ORDER O ON O.FID=L.FID WHERE L.FSTATUS='0' AND L.FSYNSTATUS='0'"));
        }

        [Fact]
        public void DeleteDropsLogTable()
        {
            Host.Save(ctx, "C1", "DEMO_ORDER", "1", new[] { "FBillNo" }, null);

            Host.Delete(ctx, "C1");

            // sqlite_master lists every table, so a count of 0 shows the log table was dropped and
            // not just emptied.
            Assert.Equal(0L, ctx.Scalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE name='T_BOS_ESDTSLOG0001'"));
            // With no configuration left, the full list is null rather than an empty array.
            Assert.Null(service.GetAllEsEntitySearchCfg(ctx));
        }

        [Fact]
        public void SetEnableBatchEnablesAndRebuildsLog()
        {
            // Saved with "0", the configuration starts disabled, and its log table exists but is
            // empty.
            Host.Save(ctx, "C1", "DEMO_CUSTOMER", "0", new[] { "FNumber" }, null);
            Assert.Equal(0L, ctx.Scalar<long>("SELECT COUNT(*) FROM T_BOS_ESDTSLOG0001"));

            // The unknown id NOSUCH is skipped without error, so only C1 is counted.
            Assert.Equal(1, service.SetEnableBatch(ctx, new List<string> { "C1", "NOSUCH" }));

            // Joining FISENABLE and FSYNSTATUS gives "11", meaning C1 is enabled and its sync
            // status is 1.
            Assert.Equal("11", ctx.Scalar<string>("SELECT FISENABLE || FSYNSTATUS FROM T_BOS_ESENTITYCFG WHERE FID='C1'"));
            // DEMO_CUSTOMER is keyed on FCUSTID, and enabling rebuilt the log with one row for
            // each of its two records.
            Assert.Equal(2L, ctx.Scalar<long>("SELECT COUNT(*) FROM T_BOS_ESDTSLOG0001 L JOIN T_DEMO_CUSTOMER C ON C.FCUSTID=L.FID"));
            Assert.True((bool)service.GetEsEntitySearchCfgById(ctx, "C1")["IsEnable"]);
        }

        [Fact]
        public void ResetSynStatusSetsStatusOneAndClearsLog()
        {
            Host.Save(ctx, "C1", "DEMO_ORDER", "1", new[] { "FBillNo" }, null);
            // The status is forced to 3 so the reset has something to change.
            ctx.Run("UPDATE T_BOS_ESENTITYCFG SET FSYNSTATUS='3'");

            // The second argument asks for the log to be cleared as well.
            Assert.True(service.ResetSynStatus(ctx, "C1", true));

            Assert.Equal("1", ctx.Scalar<string>("SELECT FSYNSTATUS FROM T_BOS_ESENTITYCFG WHERE FID='C1'"));
            Assert.Equal(0L, ctx.Scalar<long>("SELECT COUNT(*) FROM T_BOS_ESDTSLOG0001"));
        }

        [Fact]
        public void ListShowsEnabledConfigurationsWithModelTypeAndNames()
        {
            Host.Save(ctx, "C1", "DEMO_ORDER", "0", new[] { "FBillNo" }, "Orders");
            Host.Save(ctx, "C2", "DEMO_CUSTOMER", "0", new[] { "FNumber" }, "Customers");
            // Only C1 is enabled, so C2 must not appear in the list.
            service.SetEnableBatch(ctx, new List<string> { "C1" });

            DynamicObject row = Assert.Single(service.GetEntityCfgListWithModelType(ctx));

            // The row joins the configuration with the form's name and model type 100, and with
            // the name given as the last argument of Host.Save.
            Assert.Equal(new object[] { "C1", "DEMO_ORDER", "Sales order", 100L, "Orders" },
                new[] { row["FID"], row["FOBJECTTYPEID"], row["FNAME"], row["FMODELTYPEID"], row["CFGRENAME"] });
        }

        [Fact]
        public void LookUpConfigurations()
        {
            Host.Save(ctx, "C1", "DEMO_ORDER", "0", new[] { "FBillNo" }, null);
            Host.Save(ctx, "C2", "DEMO_CUSTOMER", "0", new[] { "FNumber" }, null);
            service.SetEnableBatch(ctx, new List<string> { "C1" });

            DynamicObject[] all = service.GetAllEsEntitySearchCfg(ctx);
            // Both configurations come back, whether enabled or not.
            Assert.Equal(2, all.Length);
            // The second call returns the same array instance, so the list is kept between calls.
            Assert.Same(all, service.GetAllEsEntitySearchCfg(ctx));
            // The lookup by object id ignores case.
            Assert.Equal("C1", service.GetEsEntitySearchCfg(ctx, "demo_order")["Id"]);
            // The static helper returns the very row object held in that list.
            Assert.Same(all[0], ESEntityConfigServiceHelper.GetEsEntitySearchCfg(ctx, "DEMO_ORDER"));
            // C2 exists but was not enabled, and the lookup by object gives null for it.
            Assert.Null(service.GetEsEntitySearchCfg(ctx, "DEMO_CUSTOMER"));
            // The lookup by configuration id ignores case and finds the disabled C2. Its object id
            // is read from the ObjectTypeId_Id property.
            Assert.Equal("DEMO_CUSTOMER", service.GetEsEntitySearchCfgById(ctx, "c2")["ObjectTypeId_Id"]);
        }

        [Fact]
        public void SecondEnabledConfigurationForOneObjectIsRefused()
        {
            Host.Save(ctx, "C1", "DEMO_ORDER", "0", new[] { "FBillNo" }, null);
            Host.Save(ctx, "C2", "DEMO_ORDER", "0", new[] { "FBillNo" }, null);
            // C1 is enabled first, so DEMO_ORDER already has an enabled configuration.
            Assert.Equal(1, service.SetEnableBatch(ctx, new List<string> { "C1" }));

            // Enabling C2 for the same object counts 0 and leaves C2's FISENABLE at "0".
            Assert.Equal(0, service.SetEnableBatch(ctx, new List<string> { "C2" }));
            Assert.Equal("0", ctx.Scalar<string>("SELECT FISENABLE FROM T_BOS_ESENTITYCFG WHERE FID='C2'"));
        }

        [Fact]
        public void LogTableSharedByTwoConfigurationsIsOnlyTruncatedOnDelete()
        {
            Host.Save(ctx, "C1", "DEMO_ORDER", "1", new[] { "FBillNo" }, null);
            // C2, for the same object, reuses C1's log table instead of getting 0002.
            Assert.Equal("T_BOS_ESDTSLOG0001", Host.Save(ctx, "C2", "DEMO_ORDER", "0", new[] { "FBillNo" }, null)["LogTableName"]);

            Host.Delete(ctx, "C2");

            // Deleting C2 empties the shared table. The count still succeeds, so the table remains
            // for C1.
            Assert.Equal(0L, ctx.Scalar<long>("SELECT COUNT(*) FROM T_BOS_ESDTSLOG0001"));
            Host.Delete(ctx, "C1");
            // Deleting the last configuration that uses the table drops it.
            Assert.Equal(0L, ctx.Scalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE name='T_BOS_ESDTSLOG0001'"));
        }

        [Fact]
        public void ResetSynStatusThrowsWhenAskedToClearAndNoLogTableIsRecorded()
        {
            Host.Save(ctx, "C1", "DEMO_ORDER", "0", new[] { "FBillNo" }, null);
            service.SetEnableBatch(ctx, new List<string> { "C1" });
            // Saved after C1 was enabled, C2 records no log table name.
            Assert.Null(Host.Save(ctx, "C2", "DEMO_ORDER", "0", new[] { "FBillNo" }, null)["LogTableName"]);

            // Asking to clear a log when no table is recorded throws. FSYNSTATUS stays "0", so the
            // status was not written before the failure.
            Assert.Throws<Exception>(() => service.ResetSynStatus(ctx, "C2", true));
            Assert.Equal("0", ctx.Scalar<string>("SELECT FSYNSTATUS FROM T_BOS_ESENTITYCFG WHERE FID='C2'"));
        }

        [Fact]
        public void LogTableFidColumnFollowsTheObjectKeyType()
        {
            Host.Save(ctx, "C1", "DEMO_ORDER", "0", new[] { "FBillNo" }, null);
            Host.Save(ctx, "C2", "DEMO_CUSTOMER", "0", new[] { "FNumber" }, null);

            // Orders are keyed by 36-character GUID strings and customers by integers, and each
            // log table's FID column type follows that key.
            Assert.Equal("varchar(36)", ctx.Scalar<string>("SELECT type FROM pragma_table_info('T_BOS_ESDTSLOG0001') WHERE name='FID'"));
            Assert.Equal("bigint", ctx.Scalar<string>("SELECT type FROM pragma_table_info('T_BOS_ESDTSLOG0002') WHERE name='FID'"));
        }
    }
}
