/*
 * Adapts a HanaDataLayerProvider to IQueryMapper by passing both calls unchanged to the provider,
 * which does the actual mapping. Results are written into the dictionary the caller supplies
 * rather than returned.
 */
using System;
using System.Collections.Generic;

namespace SBO.DataAccess.Hana
{
    class HanaDataLayerQueryMapper : IQueryMapper
    {
        readonly HanaDataLayerProvider _hanaDataLayerProvider;

        public HanaDataLayerQueryMapper(HanaDataLayerProvider hanaDataLayerProvider)
        {
            _hanaDataLayerProvider = hanaDataLayerProvider;
        }

        public void MapHeaderIntoRecords(Type type, string sql, List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            // Header mapping and sub-table collection fill the same results dictionary the caller
            // passes in.
            _hanaDataLayerProvider.MapHeaderIntoRecords(type, sql, fieldPropertyMap, subTablePropertyMap, results, subObjectMaps);
        }

        public void CollectSubTableData(IEnumerable<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results)
        {   
            _hanaDataLayerProvider.CollectSubTableData(subTablePropertyMap, results);
        }
    }
}
