/*
 * Declares the configuration service: lookup of configurations as a whole, by form id or by id;
 * creation of an object's change-log table for its key type; reset of the sync status, with
 * optional deletion of log data; filling of a log table; listing with the model type; and enabling
 * in batches.
 */
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.FullTextSearch.Contracts
{
    /// <summary>
    /// Global-search object configurations and their change-log tables.
    /// </summary>
    public interface IESEntityConfigService
    {
        DynamicObject[] GetAllEsEntitySearchCfg(Context ctx);

        DynamicObject GetEsEntitySearchCfg(Context ctx, string formId);

        DynamicObject GetEsEntitySearchCfgById(Context ctx, string id);

        string CreateSearchObjLogTable(Context ctx, string objectTypeId, EnumPkFieldType pkFieldType);

        bool ResetSynStatus(Context ctx, string fId, bool iSDelLogData);

        void InitLogData(Context ctx, string logTableName, string metaDataPKfieldName, string metaDataTableName);

        DynamicObjectCollection GetEntityCfgListWithModelType(Context ctx);

        int SetEnableBatch(Context ctx, List<string> list);
    }
}
