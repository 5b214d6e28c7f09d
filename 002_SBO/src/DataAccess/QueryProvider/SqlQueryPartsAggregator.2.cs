/*
 * Collects the WHERE fragments and command parameters for one query. Both lists start empty, and
 * an empty WhereParts makes the generator emit no WHERE clause.
 */
using System.Collections.Generic;

namespace SBO.DataAccess.QueryProvider
{
    internal class SqlQueryPartsAggregator
    {
        public List<string> WhereParts { get; set; }
        public List<IDataLayerCommandParameter> DataLayerParameters { get; set; }
         
        public SqlQueryPartsAggregator()
        {
            WhereParts = new List<string>();
            DataLayerParameters = new List<IDataLayerCommandParameter>();
        }
    }
}
