/*
 * Adapts the HANA provider to the IQueryMapper interface by passing both calls straight to the
 * HanaDataLayerProvider given at construction, which does the header mapping and sub-table
 * collection. The class keeps no state of its own beyond that provider reference.
 */
using System;
using System.Collections.Generic;

namespace SBO.DataAccess.Hana
{
	// ReSharper disable once ClassNeverInstantiated.Global
	internal class HanaDataLayerQueryMapper : IQueryMapper
	{
		private readonly HanaDataLayerProvider _hanaDataLayerProvider;

		public HanaDataLayerQueryMapper(HanaDataLayerProvider hanaDataLayerProvider)
		{
			_hanaDataLayerProvider = hanaDataLayerProvider;
		}

		public void MapHeaderIntoRecords(
			Type type,
			string sql,
			List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap,
			List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap,
			Dictionary<string, object> results,
			List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
		{
			_hanaDataLayerProvider.MapHeaderIntoRecords(type, sql, fieldPropertyMap, subTablePropertyMap, results, subObjectMaps);
		}

		public void CollectSubTableData(IEnumerable<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap,
			Dictionary<string, object> results)
		{
			_hanaDataLayerProvider.CollectSubTableData(subTablePropertyMap, results);
		}
	}
}
