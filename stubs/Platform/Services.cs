// Stand-in for the platform's services: metadata, the view service that loads form rows from their
// tables, the form-version update and the model proxy.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Core.PlugInProxy;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Contracts
{
    public interface IMetaDataService
    {
        FormMetadata Load(Context ctx, string id, bool isLoadDefault = true);
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter para);

        DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter);
    }

    public static class ServiceFactory
    {
        public static IViewService GetViewService(Context ctx)
        {
            return new ViewService();
        }
    }

    internal class ViewService : IViewService
    {
        /// <summary>Every row of the form, with all fields and entries.</summary>
        public DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter para)
        {
            return Load(ctx, type.BusinessInfo, "1=1", null);
        }

        /// <summary>The rows that match the filter, with "Id" and the selected fields.</summary>
        public DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter)
        {
            return Load(ctx, new MetaDataService().Load(ctx, formId).BusinessInfo, filter.Sql, selectors.Select(s => s.Key).ToList());
        }

        private static DynamicObject[] Load(Context ctx, BusinessInfo info, string filter, List<string> keys, params SqlParam[] paras)
        {
            string pk = info.Form.PkFieldName;
            DynamicObjectCollection rows = Read(ctx, info.Head, pk, keys, string.Format("SELECT * FROM {0} WHERE {1}", info.Head.TableName, filter), paras);
            if (keys == null)
            {
                foreach (DynamicObject row in rows)
                {
                    foreach (Entity entry in info.Entries)
                    {
                        row[entry.Key] = Read(ctx, entry, entry.PkFieldName, null, string.Format("SELECT * FROM {0} WHERE {1}=@ID ORDER BY {2}", entry.TableName, pk, entry.PkFieldName),
                            new SqlParam("@ID", KDDbType.String, row["Id"]));
                    }
                }
            }
            return rows.ToArray();
        }

        private static DynamicObjectCollection Read(Context ctx, Entity entity, string pk, List<string> keys, string sql, params SqlParam[] paras)
        {
            DynamicObjectCollection rows = new DynamicObjectCollection();
            foreach (DynamicObject record in DBUtils.ExecuteDynamicObject(ctx, sql, paras))
            {
                DynamicObject row = new DynamicObject();
                row["Id"] = record[pk];
                foreach (Field field in entity.Fields.Where(f => keys == null || keys.Contains(f.Key, StringComparer.OrdinalIgnoreCase)))
                {
                    object value = record[field.FieldName];
                    if (field is CheckBoxField)
                    {
                        value = ObjectUtils.GetString(value) == "1";
                    }
                    else if (field is BaseDataField baseField)
                    {
                        row[field.PropertyName + "_Id"] = value;
                        if (baseField.LookupForm == null)
                        {
                            continue;
                        }
                        BusinessInfo lookup = new MetaDataService().Load(ctx, baseField.LookupForm).BusinessInfo;
                        value = Load(ctx, lookup, lookup.Form.PkFieldName + "=@ID", null, new SqlParam("@ID", KDDbType.String, value)).FirstOrDefault();
                    }
                    row[field.PropertyName] = value;
                }
                rows.Add(row);
            }
            return rows;
        }
    }
}

namespace Kingdee.BOS.App.Core
{
    public class MetaDataService : IMetaDataService
    {
        private static readonly ConcurrentDictionary<string, FormMetadata> Forms = new ConcurrentDictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

        public FormMetadata Load(Context ctx, string id, bool isLoadDefault = true)
        {
            return Forms.GetOrAdd(id, key =>
            {
                BusinessInfo info = JsonSerializer.Deserialize<BusinessInfo>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Metadata", key + ".json")), Options);
                foreach (Entity entity in info.Entries.Prepend(info.Head))
                {
                    entity.Fields.ForEach(f => f.Entity = entity);
                }
                return new FormMetadata { BusinessInfo = info };
            });
        }
    }

    public static class FormMetaDataCache
    {
        public static FormMetadata GetCachedFormMetaData(Context ctx, string id)
        {
            return new MetaDataService().Load(ctx, id);
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class FormDBUtils
    {
        /// <summary>Raises the version of each form in T_META_OBJECTTYPE.</summary>
        public static void UpdateFormTypeVersion(List<string> ids, Context ctx)
        {
            ids.ForEach(id => DBUtils.Execute(ctx, "UPDATE T_META_OBJECTTYPE SET FVERSION=FVERSION+1 WHERE FID=@FID", new SqlParam("@FID", KDDbType.String, id)));
        }
    }
}

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        public static T GetService<T>()
        {
            // Any T other than IViewService gets a MetaDataService, so the cast throws for other
            // contracts, unlike the platform, which resolves each contract to its own service.
            object service = typeof(T) == typeof(IViewService) ? new ViewService() : new MetaDataService();
            return (T)service;
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public static class DynamicFormModelHelper
    {
        public static DynamicFormModelProxy CreateModelProxy(Context ctx, BusinessInfo businessInfo, object option)
        {
            return new DynamicFormModelProxy(businessInfo);
        }
    }
}

namespace Kingdee.BOS.App.Core.PlugInProxy
{
    /// <summary>A form model over one row: GetValue reads a field by its key.</summary>
    public sealed class DynamicFormModelProxy : IDisposable
    {
        private readonly BusinessInfo businessInfo;

        public DynamicFormModelProxy(BusinessInfo businessInfo)
        {
            this.businessInfo = businessInfo;
        }

        public DynamicObject DataObject { get; set; }

        public object GetValue(string fieldKey)
        {
            return DataObject[businessInfo.GetField(fieldKey).PropertyName];
        }

        public void Dispose()
        {
        }
    }
}
