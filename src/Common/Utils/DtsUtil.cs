using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.FullTextSearch.Common.Utils
{
    public static class DtsUtil
    {
        public const string DefaultRegion = "default";

        /// <summary>The search server of a region ("ip", "port") from ESServerConfig.json; null when the region is not there.</summary>
        public static JSONObject GetServerConfig(string region)
        {
            string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ESServerConfig.json"));
            Dictionary<string, JSONObject> regions = JsonSerializer.Deserialize<Dictionary<string, JSONObject>>(text);
            return regions.TryGetValue(region, out JSONObject config) ? config : null;
        }
    }
}
