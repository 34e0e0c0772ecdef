using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.FullTextSearch.Dts
{
    /// <summary>
    /// Uploads to Elasticsearch over HTTP, at the server that ESServerConfig.json names for the default region.
    /// Field descriptions go to one index, each id Fid; a record goes to its form's index, id pkid.
    /// </summary>
    public class ESFullTextSearchDts : AbstractFullTextSearchDts
    {
        private const string MetaIndex = "esfieldmeta";
        private static readonly HttpClient Client = new HttpClient();

        public override void UploadMeta(Context ctx, MetaDts metaDts)
        {
            if (metaDts == null)
            {
                return;
            }
            foreach (FieldMetaDts field in metaDts.Fields)
            {
                Send(HttpMethod.Put, MetaIndex, field.Fid, field);
            }
        }

        public override void UploadDatas(Context ctx, SearchDatasDts searchDatas)
        {
            if (searchDatas.MetaDts == null)
            {
                return;
            }
            string index = searchDatas.MetaDts.FormId.ToLowerInvariant();
            foreach (SearchDataItemDts item in searchDatas.DateItems)
            {
                if (item.FieldsValues != null)
                {
                    Send(HttpMethod.Put, index, item.FieldsValues["pkid"].ToString(), item.FieldsValues);
                }
                else if (item.LogInfo.Status == 2)
                {
                    Send(HttpMethod.Delete, index, item.LogInfo.FID, null);
                }
            }
        }

        /// <summary>Throws when the request fails; deleting a document that the server doesn't hold is no failure.</summary>
        private static void Send(HttpMethod method, string index, string id, object document)
        {
            JSONObject server = DtsUtil.GetServerConfig(DtsUtil.DefaultRegion);
            HttpRequestMessage request = new HttpRequestMessage(method, string.Format("http://{0}:{1}/{2}/_doc/{3}", server["ip"], server["port"], index, WebUtility.UrlEncode(id)));
            if (document != null)
            {
                request.Content = JsonContent.Create(document);
            }
            using HttpResponseMessage response = Client.Send(request);
            if (!(method == HttpMethod.Delete && response.StatusCode == HttpStatusCode.NotFound))
            {
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
