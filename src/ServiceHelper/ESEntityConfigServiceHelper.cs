/*
 * A static pass-through that creates a new ESEntityConfigService on each call and returns its
 * configuration for the form id.
 */
using Kingdee.BOS.FullTextSearch.App;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.FullTextSearch.ServiceHelper
{
    public static class ESEntityConfigServiceHelper
    {
        /// <summary>The enabled configuration of an object, or null.</summary>
        public static DynamicObject GetEsEntitySearchCfg(Context ctx, string formId)
        {
            return new ESEntityConfigService().GetEsEntitySearchCfg(ctx, formId);
        }
    }
}
