/*
 * Runs the shared data layer suite on HanaDataLayerProvider with T-SQL conversion on, then adds
 * HANA-only tests. They cover the connection string and configuration, version detection, the
 * query cache file, reopening a killed long-lived connection, and a transaction without long-lived
 * connections. Schema is written with quoted identifiers and runs unconverted. Column quotes
 * names, and Native converts T-SQL through Converter so raw queries already match the dialect the
 * provider expects.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Elderix.TSQLToHANA;
using SBO.DataAccess;
using SBO.DataAccess.Hana;
using Xunit;

namespace SBO.Tests
{
    /// <summary>
    /// The data layer's jobs on HanaDataLayerProvider, converting T-SQL, against the HANA stand-in
    /// that .ci/run starts (stubs/Hana: psqlODBC as HDBODBC, through the proxy to PostgreSQL).
    /// </summary>
    public class HanaJobs : DataLayerJobs
    {
        internal static HanaDataLayerProviderConnectionInformation Connection()
        {
            // The server text puts the database name before @ and host:port after it. The port
            // comes from HANA_PROXY_PORT, falling back to 30015.
            return new HanaDataLayerProviderConnectionInformation("NDB@127.0.0.1:" + (Environment.GetEnvironmentVariable("HANA_PROXY_PORT") ?? "30015"), "SBOTEST", "elx", "secret");
        }

        protected override IDataLayerProvider CreateProvider()
        {
            return new HanaDataLayerProvider(Connection(), new QueryOption(QueryConversion.ConvertMsSqlToHana));
        }

        protected override string[] Schema => new[]
        {
            "DROP TABLE IF EXISTS \"@ELX_ITEMS\"",
            "CREATE TABLE \"@ELX_ITEMS\" (\"Code\" VARCHAR(50) PRIMARY KEY, \"Name\" VARCHAR(100), \"U_Qty\" INTEGER, \"U_Price\" DECIMAL(19,6), \"U_Date\" TIMESTAMP, \"U_Active\" VARCHAR(1))",
            "DROP TABLE IF EXISTS \"@ELX_ARCHIVE\"",
            "CREATE TABLE \"@ELX_ARCHIVE\" (\"Code\" VARCHAR(50) PRIMARY KEY, \"Name\" VARCHAR(100), \"U_Qty\" INTEGER, \"U_Price\" DECIMAL(19,6), \"U_Date\" TIMESTAMP, \"U_Active\" VARCHAR(1))",
            "DROP TABLE IF EXISTS \"ELX_ORDR\"",
            "CREATE TABLE \"ELX_ORDR\" (\"DocEntry\" INTEGER, \"CardCode\" VARCHAR(20), \"Comments\" VARCHAR(100))",
            "DROP TABLE IF EXISTS \"ELX_RDR1\"",
            "CREATE TABLE \"ELX_RDR1\" (\"DocEntry\" INTEGER, \"LineNum\" INTEGER, \"ItemCode\" VARCHAR(20), \"Quantity\" DECIMAL(19,6))"
        };

        protected override string Column(string name)
        {
            return "\"" + name + "\"";
        }

        protected override string Native(string tsql)
        {
            return Converter.ConvertToHANA(tsql, true);
        }

        [Fact]
        public void ConnectionInformationSplitsTheServerAndReadsTheConfiguration()
        {
            // The expected string shows the split: the part before @ becomes DATABASENAME,
            // host:port becomes SERVERNODE, and the database argument becomes the quoted CS
            // schema.
            Assert.Equal("DRIVER={HDBODBC};UID=elx;PWD=secret;SERVERNODE=127.0.0.1:30015;CS=\"SBOTEST\";DATABASENAME=NDB;authenticationMethods=password", Connection().GetConnectionString);
            // The parameterless constructor reads its values from configuration; they are expected
            // to equal those Connection passes explicitly.
            var configured = new HanaDataLayerProviderConnectionInformation();
            Assert.Equal(new[] { "NDB@127.0.0.1:30015", "SBOTEST", "elx", "secret" }, new[] { configured.Server, configured.Database, configured.Username, configured.Password });
            var instance = new DataLayerInstance(new HanaDataLayerProvider(configured, new QueryOption(QueryConversion.NoConversion)));
            Assert.Equal(3, instance.GetValueAsInteger("SELECT COUNT(*) FROM \"@ELX_ITEMS\""));
            // An unknown configuration name throws ConfigurationErrorsException.
            Assert.Throws<System.Configuration.ConfigurationErrorsException>(() => new HanaDataLayerProviderConnectionInformation("Missing"));
        }

        [Fact]
        public void DatabaseVersionIsHana()
        {
            Assert.Equal(DatabaseVersion.Hana, Instance.GetDatabaseVersionInformation().Version);
        }

        [Fact]
        public void TSqlIsConvertedThroughTheQueryCacheUnlessNoConversionIsAsked()
        {
            const string tsql = "SELECT Code FROM [@ELX_ITEMS] WHERE ISNULL(U_Qty, 0) > 5 AND LEN(Name) > 5 ORDER BY Code";
            const string hana = "SELECT \"Code\" FROM \"@ELX_ITEMS\" WHERE IFNULL(\"U_Qty\", 0) > 5 AND LENGTH(\"Name\") > 5 ORDER BY \"Code\"";
            Assert.Equal(new[] { "B2", "C3" }, Instance.GetListOfStrings(tsql));
            // Hand-written HANA sent with NoConversion must give the same rows as the converted
            // T-SQL.
            Assert.Equal(Instance.GetListOfStrings(tsql), Instance.GetListOfStrings(hana, QueryParsingOptions.NoConversion));
            Assert.Equal(1, Instance.GetValueAsInteger("SELECT 1"));
            // Sent unconverted, the bracketed T-SQL with ISNULL and LEN fails on HANA.
            Assert.ThrowsAny<Exception>(() => Instance.GetListOfStrings(tsql, QueryParsingOptions.NoConversion));

            // The conversion is recorded in QueryCache.xml under the startup path. The text was
            // queried twice above, yet Single requires exactly one entry, so repeats do not add
            // duplicates.
            var cache = XDocument.Load(Path.Combine(Application.StartupPath, "QueryCache.xml"));
            var entries = cache.Descendants("QueryCache").Where(x => (string)x.Element("Tsql") == tsql).ToList();
            Assert.Equal(hana, (string)entries.Single().Element("Hana"));
        }

        [Fact]
        public void ABrokenLongLivedConnectionIsReopened()
        {
            Assert.True(HanaDataLayerProvider.IsLongLivedConnection());
            Assert.Equal(3, Instance.GetValueAsInteger("SELECT COUNT(*) FROM [@ELX_ITEMS]"));
            // A second connection terminates every other PostgreSQL backend of the same user,
            // breaking the provider's open connection behind the ODBC driver.
            using (var other = new OdbcConnection(Connection().GetConnectionString + ";ApplicationName=other"))
            using (var terminate = new OdbcCommand("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE usename = 'elx' AND pid <> pg_backend_pid()", other))
            {
                other.Open();
                terminate.ExecuteNonQuery();
            }
            // Sets the private static _lastConnectionOkTime to DateTime.MinValue through
            // reflection before querying over the broken connection.
            typeof(HanaDataLayerProvider).GetField("_lastConnectionOkTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            // Both queries must return 3: the first must replace the broken connection instead of
            // failing, and the second confirms the new one keeps working.
            Assert.Equal(3, Instance.GetValueAsInteger("SELECT COUNT(*) FROM [@ELX_ITEMS]"));
            Assert.Equal(3, Instance.GetValueAsInteger("SELECT COUNT(*) FROM [@ELX_ITEMS]"));
        }

        [Fact]
        public void WithoutLongLivedConnectionsATransactionKeepsItsConnectionThroughTheLines()
        {
            // The marker file sits next to the provider's assembly and is deleted in finally, so
            // only this test runs with long-lived connections off.
            var marker = Path.Combine(Path.GetDirectoryName(typeof(HanaDataLayerProvider).Assembly.Location), "DISABLE_LONG_LIVED_CONNECTIONS.txt");
            File.WriteAllText(marker, "");
            try
            {
                Instance.BeginTransaction();
                Instance.ExecuteCommand("DELETE FROM [@ELX_ITEMS] WHERE Code = 'A1'");
                // The generator's header and line queries run inside the open transaction and must
                // still find order 2's line.
                Assert.Equal("C3", Instance.ObjectGenerator<Order>().GetRecords().Single(x => x.DocEntry == 2).Lines.Single().ItemCode);
                Instance.CommitTransaction();
            }
            finally
            {
                File.Delete(marker);
            }
            // After the commit, with the marker gone, the delete has persisted.
            Assert.Equal(2, Instance.GetValueAsInteger("SELECT COUNT(*) FROM [@ELX_ITEMS]"));
        }
    }
}
