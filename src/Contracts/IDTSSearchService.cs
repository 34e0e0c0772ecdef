using System.Collections.Generic;
using Kingdee.BOS.FullTextSearch.Model;

namespace Kingdee.BOS.FullTextSearch.Contracts
{
    /// <summary>
    /// Sync of field descriptions and changed records to the search server, called by the sync scheduler.
    /// </summary>
    public interface IDTSSearchService
    {
        List<DataDTSTask> GetDataTasks(Context ctx);

        List<MetaDTSTask> GetMetaTasks(Context ctx);

        bool ExecuteDataTasks(Context ctx, List<DataDTSTask> tasks);

        bool ExecuteMetaTasks(Context ctx, List<MetaDTSTask> tasks);

        bool UpdateMetaTasksStatus(Context ctx, List<MetaDTSTask> tasks);
    }
}
