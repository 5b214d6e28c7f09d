/*
 * Declares two steps that fill a shared results dictionary keyed by string: mapping header records
 * for a type from SQL text, and collecting sub table data.
 */
using System;
using System.Collections.Generic;

namespace SBO.DataAccess
{
    public interface IQueryMapper
    {
        void MapHeaderIntoRecords(Type type, string sql, 
            List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap,
            List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap,
            Dictionary<string, object> results, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps);
        /// <summary>
        /// Takes only sub table maps and results, with no SQL text or type.
        /// </summary>
        void CollectSubTableData(IEnumerable<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap,
            Dictionary<string, object> results);
    }
}
