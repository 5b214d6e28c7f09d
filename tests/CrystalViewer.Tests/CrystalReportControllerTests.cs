/*
 * Tests the Crystal report controller against a stub Orders report. It covers reading the report's
 * parameter list, loading the report with a database logon and parameter values for the main
 * report and optionally its subreport, building the HANA proxy connection string, and an assembly
 * resolver that binds a requested Crystal version to the copy already loaded. The resolver test
 * runs in a separate AppDomain, so the assemblies it loads and the hook it installs go away when
 * that domain is unloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Elderix.Crystal.Control;
using Elderix.Crystal.Model;
using Xunit;

namespace CrystalViewer.Tests
{
    public class CrystalReportControllerTests
    {
        /// <summary>
        /// Climbs five folders from the test output folder to the repository root. The field is
        /// internal so that the other test classes load the same stub reports.
        /// </summary>
        internal static readonly string Reports = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/reports"));
        private static readonly string Orders = Path.Combine(Reports, "Orders.rpt");

        [Fact]
        public void ListsTheReportsParametersWithTheirKinds()
        {
            // Joining name and kind into one string checks order, names and parameter kinds in a
            // single comparison.
            var parameters = CrystalReportController.GetNeededParameterNamesFromCrystalReportFileEx(Orders);
            Assert.Equal(new[] { "DocEntry:NumberParameter", "CardCode:StringParameter", "FromDate:DateParameter" },
                parameters.Select(x => x.Name + ":" + x.Type));
            Assert.Throws<FileNotFoundException>(() => CrystalReportController.GetNeededParameterNamesFromCrystalReportFileEx(Path.Combine(Reports, "Missing.rpt")));
        }

        [Fact]
        public void LogsOnAndSetsParametersInTheReportAndItsSubreports()
        {
            // "Unknown" is not a parameter of the report; this call's final flag is false, so it
            // must load without error, unlike the throwing call in the next test.
            var parameters = new Dictionary<string, object> { { "DocEntry", 7L }, { "CardCode", "C1" }, { "Unknown", 1 } };
            var report = CrystalReportController.GetReportDocumentEx(Orders, "sql01", "SBODEMO", "sa", "secret", false, parameters, DatabaseSource.Sql, true, false);
            var subreport = report.Subreports.Single();
            foreach (var document in new[] { report, subreport })
            {
                // The main report and its subreport must both carry the logon and the DocEntry
                // value.
                var connection = document.DataSourceConnections.Single();
                Assert.Equal(new object[] { "sql01", "SBODEMO", "sa", false }, new object[] { connection.ServerName, connection.DatabaseName, connection.UserID, connection.IntegratedSecurity });
                Assert.Equal(7L, document.GetParameterValue("DocEntry"));
            }
            Assert.Equal("C1", report.GetParameterValue("CardCode"));
            // FromDate is absent from the dictionary, so it stays unset.
            Assert.Null(report.GetParameterValue("FromDate"));
        }

        [Fact]
        public void WithoutSubreportsOnlyTheReportIsSetAndAnUnknownParameterCanThrow()
        {
            // Uses integrated security with no user or password, and passes false as the ninth
            // argument, which leaves the subreport untouched.
            var report = CrystalReportController.GetReportDocumentEx(Orders, "sql01", "SBODEMO", null, null, true,
                new Dictionary<string, object> { { "DocEntry", 7L } }, DatabaseSource.Sql, false, true);
            Assert.True(report.DataSourceConnections.Single().IntegratedSecurity);
            Assert.Equal(7L, report.GetParameterValue("DocEntry"));
            Assert.Null(report.Subreports.Single().GetParameterValue("DocEntry"));
            // The subreport never received a logon, so its server name is still null.
            Assert.Null(report.Subreports.Single().DataSourceConnections.Single().ServerName);
            // The same unknown name as before throws once the final flag is true.
            Assert.Throws<ArgumentException>(() => CrystalReportController.GetReportDocumentEx(Orders, "sql01", "SBODEMO", "sa", "secret", false,
                new Dictionary<string, object> { { "Unknown", 1 } }, DatabaseSource.Sql, true, true));
        }

        [Fact]
        public void HanaLogsOnThroughTheCrystalProxyConnectionString()
        {
            // The part of the server string after @ should become SERVERNODE and the part before
            // it DATABASENAME, while the database argument becomes the quoted CS value.
            var report = CrystalReportController.GetReportDocumentEx(Orders, "NDB@hana01:30015", "SBODEMO", "SYSTEM", "secret", false, null, DatabaseSource.Hana, true, false);
            // Reading the connection from the subreport shows that the proxy string reaches
            // subreports too.
            var server = report.Subreports.Single().DataSourceConnections.Single().ServerName;
            Assert.StartsWith("DRIVER={B1CRHPROXY", server);
            Assert.Contains(";UID=SYSTEM;PWD=secret;SERVERNODE=hana01:30015;CS=\"SBODEMO\";DATABASENAME=NDB", server);
        }

        [Fact]
        public void ResolverLoadsTheCrystalAssemblyThatIsPresentForAnotherVersion()
        {
            // A domain whose own folder lacks the Crystal assembly, which is loaded from elsewhere,
            // as from the global cache; a request by another version then finds no file to bind.
            var folder = Path.Combine(Path.GetTempPath(), "resolver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "crystal"));
            // Every dll and exe is copied, but CrystalDecisions.dll goes into a subfolder, so
            // probing from the new domain's base folder cannot find it by name.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.*").Where(x => x.EndsWith(".dll") || x.EndsWith(".exe")))
            {
                var name = Path.GetFileName(file);
                File.Copy(file, name == "CrystalDecisions.dll" ? Path.Combine(folder, "crystal", name) : Path.Combine(folder, name));
            }
            var domain = AppDomain.CreateDomain("resolver", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                // LoadAnotherVersion runs inside the other domain and reports back only through
                // SetData strings.
                domain.DoCallBack(LoadAnotherVersion);
                Assert.Equal("FileNotFoundException", domain.GetData("before"));
                Assert.Equal(Path.Combine(folder, "crystal", "CrystalDecisions.dll"), domain.GetData("after"));
            }
            finally
            {
                // Unloading first releases the copied assemblies before their folder is deleted.
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Static, so the callback can be marshalled into the other domain without an instance of
        /// the test class.
        /// </summary>
        private static void LoadAnotherVersion()
        {
            const string request = "CrystalDecisions, Version=13.0.2000.0, Culture=neutral, PublicKeyToken=692fbea5521e1304";
            var domain = AppDomain.CurrentDomain;
            // LoadFrom makes the assembly present in the domain, yet a plain Load by display name
            // still probes the base folder.
            Assembly.LoadFrom(Path.Combine(domain.BaseDirectory, "crystal", "CrystalDecisions.dll"));
            try
            {
                Assembly.Load(request);
            }
            catch (Exception exception)
            {
                domain.SetData("before", exception.GetType().Name);
            }
            // After the resolver is set up, the same request must return the copy already loaded
            // from the crystal subfolder.
            AssemblyRedirectForCrystalLoad.SetupResolver();
            domain.SetData("after", Assembly.Load(request).Location);
        }
    }
}
