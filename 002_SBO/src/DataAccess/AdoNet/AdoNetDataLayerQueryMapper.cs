/*
 * Adapts an AdoNetDataLayerProvider to IQueryMapper by passing each call, with its arguments
 * unchanged, straight to the provider given at construction. Header mapping and sub-table
 * collection therefore behave exactly as the provider's own methods. The provider reference is its
 * only state.
 */
using System;
using System.Collections.Generic;

namespace SBO.DataAccess.AdoNet
{
    internal class AdoNetDataLayerQueryMapper : IQueryMapper
    {
        private readonly AdoNetDataLayerProvider _adoNetDataLayerProvider;

        public AdoNetDataLayerQueryMapper(AdoNetDataLayerProvider adoNetDataLayerProvider)
        {
            this._adoNetDataLayerProvider = adoNetDataLayerProvider;
        }

        public void MapHeaderIntoRecords(Type type, string sql, List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            this._adoNetDataLayerProvider.MapHeaderIntoRecords(type, sql, fieldPropertyMap, subTablePropertyMap, results, subObjectMaps);
        }

        public void CollectSubTableData(IEnumerable<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results)
        {
            this._adoNetDataLayerProvider.CollectSubTableData(subTablePropertyMap, results);
        }
    }
}
