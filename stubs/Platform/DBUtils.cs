// Stand-in for the platform's data access: runs the platform's SQL, as the module writes it, on the
// SQLite file that Context.DBId names, one connection per call. KDTransactionScope is plain: it enlists nothing.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Transactions;
using Kingdee.BOS.Orm.DataEntity;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paras)
        {
            return Command(Open(ctx), sql, paras).ExecuteReader(CommandBehavior.CloseConnection);
        }

        public static int Execute(Context ctx, string sql, params SqlParam[] paras)
        {
            return Execute(ctx, sql, paras.ToList());
        }

        public static int Execute(Context ctx, string sql, List<SqlParam> paras)
        {
            using SqliteConnection cn = Open(ctx);
            // IF [NOT] EXISTS (query) statement, or IF EXISTS (query) BEGIN statements END
            Match m = Regex.Match(sql, @"^\s*IF\s+(NOT\s+)?EXISTS\s*\(([^)]*)\)\s*(?:BEGIN(.*)END|(.*?))\s*$", Options);
            if (m.Success)
            {
                bool exists = Convert.ToInt64(Command(cn, "SELECT EXISTS(" + m.Groups[2].Value + ")", paras).ExecuteScalar()) == 1;
                if (exists == m.Groups[1].Success)
                {
                    return 0;
                }
                sql = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
            }
            return Command(cn, sql, paras).ExecuteNonQuery();
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paras)
        {
            using SqliteConnection cn = Open(ctx);
            object value = Command(cn, sql, paras).ExecuteScalar();
            return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// This stub ignores batchSize and runs each statement through Execute on its own
        /// connection. The platform's ExecuteBatch sends the statements in groups of that size.
        /// </summary>
        public static void ExecuteBatch(Context ctx, List<string> sqls, int batchSize)
        {
            sqls.ForEach(sql => Execute(ctx, sql));
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, params SqlParam[] paras)
        {
            DynamicObjectCollection rows = new DynamicObjectCollection();
            using IDataReader reader = ExecuteReader(ctx, sql, paras);
            while (reader.Read())
            {
                DynamicObject row = new DynamicObject();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(row);
            }
            return rows;
        }

        public static bool IsExistTable(Context ctx, string tableName)
        {
            return ExecuteScalar(ctx, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@NAME COLLATE NOCASE", 0L,
                new SqlParam("@NAME", KDDbType.String, tableName)) > 0;
        }

        private static SqliteConnection Open(Context ctx)
        {
            SqliteConnection cn = new SqliteConnection("Data Source=" + ctx.DBId);
            cn.Open();
            return cn;
        }

        private static SqliteCommand Command(SqliteConnection cn, string sql, IEnumerable<SqlParam> paras)
        {
            SqliteCommand cmd = cn.CreateCommand();
            cmd.CommandText = Translate(sql);
            foreach (SqlParam para in paras)
            {
                // a udt_varchartable value (string[]) goes in as a JSON array, read back with json_each
                cmd.Parameters.AddWithValue(para.Name, para.Value is string[] values ? JsonSerializer.Serialize(values) : para.Value ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>Turns the platform's SQL into SQLite.</summary>
        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bGETDATE\(\)", "(datetime('now','localtime'))", Options);
            sql = Regex.Replace(sql, @"\bNEWID\(\)", "lower(hex(randomblob(16)))", Options);
            sql = Regex.Replace(sql, @"\bTRUNCATE\s+TABLE\s+(\w+)", "DELETE FROM $1;", Options);
            sql = Regex.Replace(sql, @"^\s*SELECT\s+(.*?)\s+INTO\s+(\w+)\s+FROM\b", "CREATE TABLE $2 AS SELECT $1 FROM", Options);
            sql = Regex.Replace(sql, @"\{ts\s*'([^']*)'\}", m => "'" + DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") + "'", Options);
            sql = Regex.Replace(sql, @"\bKSQL_USERTABLES\b", "(SELECT name KSQL_TABNAME FROM sqlite_master WHERE type='table')", Options);
            return Regex.Replace(sql, @"\bKSQL_INDEXES\b", "(SELECT name KSQL_INDNAME FROM sqlite_master WHERE type='index')", Options);
        }
    }

    /// <summary>Stand-in for the platform's transaction scope: plain, it enlists no connection.</summary>
    public sealed class KDTransactionScope : IDisposable
    {
        public KDTransactionScope(TransactionScopeOption option)
        {
        }

        /// <summary>
        /// Complete commits nothing, and Dispose rolls nothing back. Writes made inside the scope
        /// stay even when the scope ends without Complete, unlike a transaction scope, which undoes
        /// them.
        /// </summary>
        public void Complete()
        {
        }

        public void Dispose()
        {
        }
    }
}
