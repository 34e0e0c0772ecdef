using Kingdee.BOS.FullTextSearch.Model;

namespace Kingdee.BOS.FullTextSearch.Dts
{
    /// <summary>Uploads field descriptions and changed records to a search server.</summary>
    public abstract class AbstractFullTextSearchDts
    {
        public abstract void UploadDatas(Context ctx, SearchDatasDts searchDatas);

        public abstract void UploadMeta(Context ctx, MetaDts metaDts);
    }
}
