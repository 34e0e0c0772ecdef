/*
 * Test helpers. Create gives each call its own SQLite file in the temp folder with the schema in
 * place, and Scalar and Run execute SQL on it as extension methods of Context.
 */
using System;
using System.IO;
using FullTextSearch.Example;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;

namespace FullTextSearch.Tests
{
    internal static class TestDb
    {
        /// <summary>A fresh SQLite file with the schema scripts run, as the example's init does.</summary>
        public static Context Create()
        {
            Context ctx = Host.Open(Path.Combine(Path.GetTempPath(), "fts-" + Guid.NewGuid().ToString("N") + ".db"));
            Host.Init(ctx);
            return ctx;
        }

        public static T Scalar<T>(this Context ctx, string sql, params SqlParam[] paras)
        {
            return DBUtils.ExecuteScalar(ctx, sql, default(T), paras);
        }

        public static void Run(this Context ctx, string sql)
        {
            DBUtils.Execute(ctx, sql);
        }
    }
}
