// Stand-in for the platform: its cache, string, object, host-name and resource helpers, and its JSON object.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Kingdee.BOS.ServiceHelper
{
    /// <summary>In-process cache, by database, region and key.</summary>
    public static class CacheUtil
    {
        private static readonly ConcurrentDictionary<string, object> Items = new ConcurrentDictionary<string, object>();

        public static object GetCache(string dbId, string region, string key)
        {
            return Items.TryGetValue(dbId + "|" + region + "|" + key, out object value) ? value : null;
        }

        public static void SetCache(string dbId, string region, string key, object value)
        {
            Items[dbId + "|" + region + "|" + key] = value;
        }

        public static void ClearCache(string dbId, string region, string key)
        {
            Items.TryRemove(dbId + "|" + region + "|" + key, out _);
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class ObjectUtils
    {
        public static string GetString(object value)
        {
            return Convert.ToString(value) ?? string.Empty;
        }

        public static bool IsNullOrEmpty(object value)
        {
            return value == null || value is DBNull || value as string == string.Empty;
        }

        public static bool IsNullOrEmptyOrWhiteSpace(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A query over the values of a udt_varchartable parameter: rows of alias b with column FID.</summary>
        public static string GetSqlWithCardinality(int cardinality, string paraName, int type, bool distinct)
        {
            return string.Format("SELECT b.FID FROM (SELECT value FID FROM json_each({0})) b", paraName);
        }
    }
}

namespace Kingdee.BOS.Base
{
    public static class LocalComputer
    {
        public static string GetHostName()
        {
            return Environment.MachineName;
        }
    }
}

namespace Kingdee.BOS.Core.ConvertRule
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HotUpdateAttribute : Attribute
    {
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { INVT }

    public static class ResManager
    {
        /// <summary>Returns the given text: the stand-in holds no translations.</summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem)
        {
            return text;
        }
    }
}

namespace Kingdee.BOS.JSON
{
    public class JSONObject : Dictionary<string, object>
    {
    }
}
