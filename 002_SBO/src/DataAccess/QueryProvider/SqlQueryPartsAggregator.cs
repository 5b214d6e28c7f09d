/*
 * Collects the WHERE fragments and parameter values for one query; the generator only reads both
 * lists, and empty lists yield an unfiltered statement.
 */
using System;
using System.Collections.Generic;

namespace SBO.DataAccess.QueryProvider
{
    class SqlQueryPartsAggregator
    {
        public List<String> WhereParts { get; set; }
        public List<IDataLayerCommandParameter> DataLayerParameters { get; set; }

        public SqlQueryPartsAggregator()
        {
            WhereParts = new List<String>();
            DataLayerParameters = new List<IDataLayerCommandParameter>();
        }
    }
}
