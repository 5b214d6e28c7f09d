/*
 * One cached translation: the normalized T-SQL text, its HANA form and the cache version it was
 * made under; the empty constructor lets XmlSerializer create instances.
 */
using System;

namespace SBO.DataAccess.Hana.Model
{
    [Serializable]
    public class QueryCache
    {
        public string Tsql { get; set; }
        public string Hana { get; set; }
        public int Version { get; set; }

        public QueryCache()
        {
        }

        public QueryCache(string tsql, string hana, int version)
        {
            Tsql = tsql;
            Hana = hana;
            Version = version;
        }
    }
}
