/*
 * One cached query pair, mapped to a user table by B1Table and B1Field attributes and also stored
 * in the XML query cache. XmlSerializer needs the parameterless constructor, and the other
 * constructor leaves Code and Name unset.
 */
using System;

namespace SBO.DataAccess.Hana.Model
{
	[B1Table("@BOY_SBO_QUERYCACHE")]
	[Serializable]
	public class QueryCache : IB1Object
	{
		[B1Field("Code")]
		public string Code { get; set; }

        [B1Field("Name")]
        public string Name { get; set; }

		[B1Field("U_BOY_TSQL")]
		public string Tsql { get; set; }

		[B1Field("U_BOY_HANA")]
		public string Hana { get; set; }

		[B1Field("U_BOY_VERSION")]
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
