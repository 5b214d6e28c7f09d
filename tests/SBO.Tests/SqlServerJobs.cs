/*
 * Runs the shared suite on AdoNetDataLayerProvider, which sends T-SQL as written: Schema uses
 * brackets, Column brackets names and Native returns the text unchanged. It adds tests for
 * connection string forms, a DateAndTime parameter and version mapping. The version test uses
 * SqlServerStandIn to start a second server process reporting another version text, and disposing
 * it kills that process.
 */
using System;
using System.Diagnostics;
using System.IO;
using SBO.DataAccess;
using SBO.DataAccess.AdoNet;
using Xunit;

namespace SBO.Tests
{
    /// <summary>
    /// The data layer's jobs on AdoNetDataLayerProvider, against the SQL Server stand-in that
    /// .ci/run starts (stubs/SqlServer, at SQLSERVER_STUB_PORT).
    /// </summary>
    public class SqlServerJobs : DataLayerJobs
    {
        /// <summary>
        /// Host and port are joined by a comma, as SQL Server's Data Source expects. The port comes
        /// from SQLSERVER_STUB_PORT, falling back to 14333.
        /// </summary>
        internal static readonly string Server = "127.0.0.1," + (Environment.GetEnvironmentVariable("SQLSERVER_STUB_PORT") ?? "14333");

        internal static AdoNetDataLayerProviderConnectionInformation Connection()
        {
            return new AdoNetDataLayerProviderConnectionInformation(Server, "SBOTEST", "sa", "secret", false);
        }

        protected override IDataLayerProvider CreateProvider()
        {
            return new AdoNetDataLayerProvider(Connection());
        }

        protected override string[] Schema => new[]
        {
            "DROP TABLE IF EXISTS [@ELX_ITEMS]",
            "CREATE TABLE [@ELX_ITEMS] (Code nvarchar(50) PRIMARY KEY, Name nvarchar(100), U_Qty int, U_Price numeric(19,6), U_Date datetime, U_Active nvarchar(1))",
            "DROP TABLE IF EXISTS [@ELX_ARCHIVE]",
            "CREATE TABLE [@ELX_ARCHIVE] (Code nvarchar(50) PRIMARY KEY, Name nvarchar(100), U_Qty int, U_Price numeric(19,6), U_Date datetime, U_Active nvarchar(1))",
            "DROP TABLE IF EXISTS ELX_ORDR",
            "CREATE TABLE ELX_ORDR (DocEntry int, CardCode nvarchar(20), Comments nvarchar(100))",
            "DROP TABLE IF EXISTS ELX_RDR1",
            "CREATE TABLE ELX_RDR1 (DocEntry int, LineNum int, ItemCode nvarchar(20), Quantity numeric(19,6))"
        };

        protected override string Column(string name)
        {
            return "[" + name + "]";
        }

        protected override string Native(string tsql)
        {
            return tsql;
        }

        [Fact]
        public void ConnectionStringForms()
        {
            Assert.Equal("Data Source=" + Server + ";Initial Catalog=SBOTEST;User Id=sa;Password=secret;", Connection().GetConnectionString);
            // With integrated security on, user and password are left out and SSPI is used
            // instead.
            Assert.Equal("Data Source=srv;Initial Catalog=SBOTEST;Integrated Security = SSPI;",
                new AdoNetDataLayerProviderConnectionInformation("srv", "SBOTEST", "sa", "secret", true).GetConnectionString);
            // The password contains ; and =, which separate and assign keys in a connection
            // string. The query succeeding shows it reached the server intact.
            var password = new AdoNetDataLayerProviderConnectionInformation(Server, "SBOTEST", "sa", "se;cr=et", false);
            Assert.Equal(1, new DataLayerInstance(new AdoNetDataLayerProvider(password)).GetValueAsInteger(new DataLayerCommand("SELECT 1")));
        }

        [Fact]
        public void DateAndTimeParameterComparesWithDatesWithoutATime()
        {
            var command = new DataLayerCommand("SELECT COUNT(*) FROM [@ELX_ITEMS] WHERE U_Date >= @From");
            // DateAndTime keeps 23:15 on the day before A1's date. A1 and B2 fall after it and
            // C3's NULL drops out, giving 2.
            command.AddParameter("@From", new DateTime(2020, 3, 3, 23, 15, 0), DateTimeParameterOptions.DateAndTime);
            Assert.Equal(2, Instance.GetValueAsInteger(command));
        }

        [Fact]
        public void DatabaseVersionIsMappedFromTheServersText()
        {
            Assert.Equal(DatabaseVersion.MsSql2019, Instance.GetDatabaseVersionInformation().Version);
            // A server reporting a version text the mapping does not know yields
            // DatabaseVersion.Unknown.
            using (var other = SqlServerStandIn.Start("Microsoft SQL Server 2022 (RTM) - 16.0.1000.6"))
            {
                var instance = new DataLayerInstance(new AdoNetDataLayerProvider(new AdoNetDataLayerProviderConnectionInformation(other.Server, "SBOTEST", "sa", "secret", false)));
                Assert.Equal(DatabaseVersion.Unknown, instance.GetDatabaseVersionInformation().Version);
            }
        }
    }

    /// <summary>
    /// A second SQL Server stand-in process, for a server that reports another version.
    /// </summary>
    internal class SqlServerStandIn : IDisposable
    {
        private readonly Process _process;
        public readonly string Server;

        private SqlServerStandIn(Process process, int port)
        {
            _process = process;
            Server = "127.0.0.1," + port;
        }

        public static SqlServerStandIn Start(string version)
        {
            // Derives the port from the process id, giving a value between 14400 and 14899, away
            // from the default port.
            var port = 14400 + Process.GetCurrentProcess().Id % 500;
            // Climbs five directories from the test output folder to reach the repository root
            // holding the stubs folder.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            var start = new ProcessStartInfo("dotnet", Path.Combine(root, "stubs/SqlServer/bin/Release/net10.0/SqlServer.dll")) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["SQLSERVER_STUB_PORT"] = port.ToString();
            // Each port gets its own data directory under the temp path, so this server does not
            // share files with the main one.
            start.EnvironmentVariables["SQLSERVER_STUB_DATA"] = Path.Combine(Path.GetTempPath(), "sqlserver-stand-in-" + port);
            start.EnvironmentVariables["SQLSERVER_STUB_VERSION"] = version;
            var process = Process.Start(start);
            // Blocks until the process writes its first line of output, so callers connect only
            // after it has printed.
            process.StandardOutput.ReadLine();
            return new SqlServerStandIn(process, port);
        }

        public void Dispose()
        {
            // Waits for the killed process to exit so its port is released before later tests run.
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
