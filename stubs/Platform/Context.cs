// Stand-in for the platform: the session context and SQL parameters.
using System.Globalization;

namespace Kingdee.BOS
{
    public class Context
    {
        /// <summary>Path of the SQLite database file.</summary>
        public string DBId { get; set; }
        public CultureInfo UserLocale { get; set; }
    }

    public enum KDDbType { String, DateTime, udt_varchartable }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }
}
