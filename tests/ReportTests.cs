/*
 * Tests Host.Report: the node list of log tables, the rows of the chosen table filtered by sync
 * status and sync-time range, and the titles that echo the filters. Each row is reduced to
 * "fidentityid:FLOGID" so one string checks both the running number and the log.
 */
using System.Linq;
using FullTextSearch.Example;
using Kingdee.BOS;
using Xunit;

namespace FullTextSearch.Tests
{
    public class ReportTests
    {
        private readonly Context ctx = TestDb.Create();

        private string[] Rows(string node, string status, string from, string to)
        {
            return Host.Report(ctx, node, status, from, to).Rows.Select(r => r["fidentityid"] + ":" + r["FLOGID"]).ToArray();
        }

        [Fact]
        public void ReportShowsTreeAndFilteredLogRowsNewestFirst()
        {
            Host.Save(ctx, "C1", "DEMO_ORDER", "0", new[] { "FBillNo" }, null);
            Host.Save(ctx, "C2", "DEMO_CUSTOMER", "0", new[] { "FNumber" }, null);
            ctx.Run(@"INSERT INTO T_BOS_ESDTSLOG0001 (FLOGID, FID, FSTATUS, FSYNSTATUS, FSYNTIME, FCREATETIME) VALUES
                ('L1', 'a', '0', '1', '2026-03-01 10:00:00', '2026-01-01 00:00:00'), ('L2', 'b', '1', '1', '2026-03-02 23:59:59', '2026-01-02 00:00:00'),
                ('L3', 'c', '1', '1', '2026-03-03 00:00:00', '2026-01-03 00:00:00'), ('L4', 'd', '2', '0', NULL, '2026-01-04 00:00:00');
                INSERT INTO T_BOS_ESDTSLOG0002 (FLOGID, FID, FSTATUS) VALUES ('K1', 1, '0')");

            var report = Host.Report(ctx, "T_BOS_ESDTSLOG0002", "All", null, null);

            Assert.Equal(new[] { "T_BOS_ESDTSLOG0001:DEMO_ORDER", "T_BOS_ESDTSLOG0002:DEMO_CUSTOMER" }, report.Nodes.Select(n => n.id + ":" + n.text));
            Assert.Equal(new[] { "1:K1" }, report.Rows.Select(r => r["fidentityid"] + ":" + r["FLOGID"]));
            // With no node, the first log table is shown. L4 to L1 carry falling FCREATETIME
            // values and are numbered 1 to 4 in that order, with L4 first even though it has no
            // sync time.
            Assert.Equal(new[] { "1:L4", "2:L3", "3:L2", "4:L1" }, Rows(null, "All", null, null));
            Assert.Equal(new[] { "1:L3", "2:L2", "3:L1" }, Rows("-1", "1", null, null));
            // The end date covers its whole day: L2, synced at 23:59:59, is kept, while L3, at the
            // next midnight, is not.
            Assert.Equal(new[] { "1:L2" }, Rows("0", "1", "2026-03-02", "2026-03-02"));
            // A node that is not exactly a log table name falls back to the first table. A start
            // date alone leaves out L4, which has no sync time.
            Assert.Equal(new[] { "1:L3", "2:L2" }, Rows("T_BOS_ESDTSLOG0002;DROP", "All", "2026-03-02", null));
            Assert.Equal(new[] { "FComboStatus=1", "FStartDate=2026-03-02", "FEndDate=2026-03-03" },
                Host.Report(ctx, null, "1", "2026-03-02", "2026-03-03").Titles.Select(t => t.Key + "=" + t.Value));
        }
    }
}
