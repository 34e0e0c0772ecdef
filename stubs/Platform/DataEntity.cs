// Stand-in for the platform's data entities: a row of named properties, looked up without regard to case.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get { return values.TryGetValue(name, out object value) ? value : null; }
            set { values[name] = value; }
        }
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    public class DynamicObjectType
    {
        public DynamicObjectType(BusinessInfo businessInfo)
        {
            BusinessInfo = businessInfo;
        }

        public BusinessInfo BusinessInfo { get; }
    }
}
