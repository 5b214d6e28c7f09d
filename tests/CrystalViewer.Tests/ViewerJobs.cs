/*
 * Runs the built viewer as a separate mono process and drives it end to end through a caller stub.
 * Each request is serialised to a JSON file and passed to the caller, and the JSON reply on its
 * standard output is checked together with the exported file, the print job written to a private
 * folder, or the window the viewer opens. RunningViewer is an xUnit class fixture, so one viewer
 * process serves every ViewerJobs test and is killed after them. Parallel runs are turned off for
 * the assembly, so table rebuilds and requests never overlap. CreateTables rebuilds the
 * translation and company tables on the SQL or HANA stub before the tests that read them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using CrystalViewer.Model;
using Elderix.Crystal.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SBO.DataAccess;
using SBO.DataAccess.AdoNet;
using SBO.DataAccess.Hana;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrystalViewer.Tests
{
    /// <summary>
    /// The viewer started as its users start it, on the X display of the tests (Xvfb in CI), with
    /// its print jobs in a folder of its own.
    /// </summary>
    public sealed class RunningViewer : IDisposable
    {
        /// <summary>
        /// The repository root, five folders above the test output folder.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        /// <summary>
        /// The GUID gives each fixture its own folder, which lets the print test expect exactly one
        /// job file in it.
        /// </summary>
        public readonly string PrintFolder = Path.Combine(Path.GetTempPath(), "viewer-print-" + Guid.NewGuid().ToString("N"));
        private readonly Process _viewer;

        public RunningViewer()
        {
            // The name of the output folder's parent (the build configuration) selects the viewer
            // build of the same configuration.
            var configuration = new DirectoryInfo(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."))).Name;
            var start = new ProcessStartInfo("mono", "CrystalViewer.exe")
            {
                WorkingDirectory = Path.Combine(Root, "001_CrystalViewer/bin", configuration, "net48"),
                UseShellExecute = false
            };
            // The viewer writes print jobs into this folder, and the print test reads them from
            // there.
            start.EnvironmentVariables["CRYSTAL_PRINT_FOLDER"] = PrintFolder;
            // LANG=C stops mono from taking its culture from the machine, which is why the Save
            // test expects dates in the invariant short pattern.
            start.EnvironmentVariables["LANG"] = "C";
            _viewer = Process.Start(start);
        }

        public void Dispose()
        {
            // Waiting after Kill ensures the process has exited before the fixture is finished.
            _viewer.Kill();
            _viewer.WaitForExit();
        }
    }

    public class ViewerJobs : IClassFixture<RunningViewer>
    {
        private static readonly string Orders = Path.Combine(CrystalReportControllerTests.Reports, "Orders.rpt");
        private readonly RunningViewer _viewer;

        public ViewerJobs(RunningViewer viewer)
        {
            _viewer = viewer;
        }

        /// <summary>
        /// A new settings object is built on every read, so a change made by one test cannot leak
        /// into another. The port comes from the environment with a default, and host and port are
        /// joined with a comma.
        /// </summary>
        internal static ConnectionSettings Sql => new ConnectionSettings
        {
            Server = "127.0.0.1," + (Environment.GetEnvironmentVariable("SQLSERVER_STUB_PORT") ?? "14333"),
            Database = "SBOTEST", DatabaseUsername = "sa", DatabasePassword = "secret", DatabaseSource = DatabaseSource.Sql
        };

        /// <summary>
        /// The server is written as database@host:port, the form the controller splits into
        /// DATABASENAME and SERVERNODE.
        /// </summary>
        internal static ConnectionSettings Hana => new ConnectionSettings
        {
            Server = "NDB@127.0.0.1:" + (Environment.GetEnvironmentVariable("HANA_PROXY_PORT") ?? "30015"),
            Database = "SBOTEST", DatabaseUsername = "elx", DatabasePassword = "secret", DatabaseSource = DatabaseSource.Hana
        };

        /// <summary>
        /// BEAS_SYS_SPRACHEN and OADM as the ERP has them, with translations into F (French) for
        /// some words and into E alone for others.
        /// </summary>
        internal static void CreateTables(ConnectionSettings settings)
        {
            var sql = settings.DatabaseSource == DatabaseSource.Sql;
            var instance = new DataLayerInstance(sql
                ? (IDataLayerProvider)new AdoNetDataLayerProvider(new AdoNetDataLayerProviderConnectionInformation(settings.Server, settings.Database, settings.DatabaseUsername, settings.DatabasePassword, false))
                : new HanaDataLayerProvider(new HanaDataLayerProviderConnectionInformation(settings.Server, settings.Database, settings.DatabaseUsername, settings.DatabasePassword), new QueryOption(QueryConversion.NoConversion)));
            // The column type matches each dialect, while the quoted identifiers and DROP TABLE IF
            // EXISTS are written once for both.
            var text = sql ? "nvarchar(100)" : "VARCHAR(100)";
            // Dropping first makes each call start from empty tables. Where UserText is set, it
            // replaces ZU: F "page" yields "Feuille". An empty UserText does not: F "order" still
            // yields "Commande".
            foreach (var statement in new[]
            {
                "DROP TABLE IF EXISTS \"BEAS_SYS_SPRACHEN\"",
                "CREATE TABLE \"BEAS_SYS_SPRACHEN\" (\"SPR_ID\" " + text + ", \"VON\" " + text + ", \"ZU\" " + text + ", \"UserText\" " + text + ")",
                "DROP TABLE IF EXISTS \"OADM\"",
                "CREATE TABLE \"OADM\" (\"CompnyName\" " + text + ")",
                "INSERT INTO \"OADM\" (\"CompnyName\") VALUES ('Elderix Demo')",
                "INSERT INTO \"BEAS_SYS_SPRACHEN\" (\"SPR_ID\", \"VON\", \"ZU\", \"UserText\") VALUES ('F', 'orders', 'Commandes', NULL)",
                "INSERT INTO \"BEAS_SYS_SPRACHEN\" (\"SPR_ID\", \"VON\", \"ZU\", \"UserText\") VALUES ('D', 'orders', 'Bestellungen', NULL)",
                "INSERT INTO \"BEAS_SYS_SPRACHEN\" (\"SPR_ID\", \"VON\", \"ZU\", \"UserText\") VALUES ('E', 'customer', 'Customer', NULL)",
                "INSERT INTO \"BEAS_SYS_SPRACHEN\" (\"SPR_ID\", \"VON\", \"ZU\", \"UserText\") VALUES ('F', 'order', 'Commande', '')",
                "INSERT INTO \"BEAS_SYS_SPRACHEN\" (\"SPR_ID\", \"VON\", \"ZU\", \"UserText\") VALUES ('E', 'date', 'Date', NULL)",
                "INSERT INTO \"BEAS_SYS_SPRACHEN\" (\"SPR_ID\", \"VON\", \"ZU\", \"UserText\") VALUES ('F', 'page', 'Page', 'Feuille')",
                "INSERT INTO \"BEAS_SYS_SPRACHEN\" (\"SPR_ID\", \"VON\", \"ZU\", \"UserText\") VALUES ('F', 'quantity', 'Quantité', NULL)",
                "INSERT INTO \"BEAS_SYS_SPRACHEN\" (\"SPR_ID\", \"VON\", \"ZU\", \"UserText\") VALUES ('E', 'item', 'Item', NULL)"
            })
            {
                // NoConversion sends each statement exactly as written.
                instance.ExecuteCommand(statement, SBO.QueryParsingOptions.NoConversion);
            }
        }

        /// <summary>
        /// Hands one request to the caller stub and returns its parsed reply. StringEnumConverter
        /// writes enums by name, matching the plain "GetParameters" string other tests send.
        /// </summary>
        private static JObject Send(object request)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, JsonConvert.SerializeObject(request, Formatting.None, new Newtonsoft.Json.Converters.StringEnumConverter()));
            var start = new ProcessStartInfo(Path.Combine(RunningViewer.Root, "stubs/caller/caller"), file + " 60")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var caller = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the caller while the test waits on it.
                var reply = caller.StandardOutput.ReadToEnd();
                caller.WaitForExit();
                File.Delete(file);
                // A nonzero exit fails the test before the reply is parsed as JSON.
                Assert.Equal(0, caller.ExitCode);
                return JObject.Parse(reply);
            }
        }

        /// <summary>
        /// Builds an anonymous request in language F. Every margin has a distinct value, so the
        /// print job shows whether they arrive in order.
        /// </summary>
        private static object Request(ActionType action, ConnectionSettings connection, string report = null)
        {
            return new
            {
                CrystalReportPath = report ?? Orders,
                Action = action,
                Language = "F",
                ConnectionSettings = connection,
                Parameters = new Dictionary<string, object> { { "DocEntry", 7 }, { "CardCode", "C1" } },
                PrinterSettings = new PrinterSettings
                {
                    PrinterName = "ElderixPrinter",
                    PapersizeWidth = 827, PapersizeHeight = 1169, Papersource = "Tray 2",
                    Leftmargin = 10, Topmargin = 20, Rightmargin = 30, Bottommargin = 40,
                    Landscape = true, Duplex = System.Drawing.Printing.Duplex.Vertical
                },
                SaveSettings = new SaveSettings { Format = CrystalDecisions.Shared.ExportFormatType.PortableDocFormat, SaveAsPath = Path.Combine(Path.GetTempPath(), "viewer-save-" + Guid.NewGuid().ToString("N") + ".pdf") }
            };
        }

        [Fact]
        public void GetParametersListsNamesAndKinds()
        {
            var reply = Send(new { CrystalReportPath = Orders, Action = "GetParameters" });
            Assert.True((bool)reply["Success"]);
            Assert.Equal("GetParameters", (string)reply["Action"]);
            Assert.Equal(new[] { "DocEntry:NumberParameter", "CardCode:StringParameter", "FromDate:DateParameter" },
                reply["Parameters"].Select(x => (string)x["Name"] + ":" + (string)x["Type"]));
        }

        [Fact]
        public void AFailingRequestIsAnsweredWithTheError()
        {
            var reply = Send(Request(ActionType.Save, Sql, Path.Combine(CrystalReportControllerTests.Reports, "Missing.rpt")));
            Assert.False((bool)reply["Success"]);
            // A missing report comes back as a failed reply carrying the exception text, not as a
            // failed caller.
            Assert.StartsWith("Error creating report document: System.IO.FileNotFoundException", (string)reply["ErrorMessage"]);
        }

        [Theory]
        [InlineData("Sql")]
        [InlineData("Hana")]
        public void SaveExportsTheTranslatedReport(string database)
        {
            // The same expectations hold for both database stubs.
            var connection = database == "Sql" ? Sql : Hana;
            CreateTables(connection);
            var request = Request(ActionType.Save, connection);
            var reply = Send(request);
            Assert.True((bool)reply["Success"], (string)reply["ErrorMessage"]);
            // dynamic reads the path back from the anonymous request object.
            var path = (string)((dynamic)request).SaveSettings.SaveAsPath;
            var lines = File.ReadAllLines(path);
            File.Delete(path);
            // Today's date in the invariant short pattern, with slashes escaped for the regular
            // expression.
            var today = DateTime.Today.ToString(CultureInfo.InvariantCulture.DateTimeFormat.ShortDatePattern, CultureInfo.InvariantCulture);
            Assert.Contains("Parameter DocEntry = 7", lines);
            Assert.Contains("Parameter CardCode = C1", lines);
            Assert.Contains("Formula Title_t = \"Commandes\"", lines);
            // For F, a word without an F row takes its E row, as customer, date and item show.
            Assert.Contains("Formula t_customer = \"Customer\"", lines);
            Assert.Matches("^Formula Heading = \"Commande Date: " + today.Replace("/", "\\/") + " \\d\\d:\\d\\d\"$", lines.Single(x => x.StartsWith("Formula Heading")));
            Assert.Contains("Formula Total = {ORDR.DocTotal}", lines);
            Assert.Contains("Text Company = Elderix Demo", lines);
            Assert.Contains("Text Footer_tr = \"Feuille\"", lines);
            // Text with no keyword passes through unchanged.
            Assert.Contains("Text Note = printed by the viewer", lines);
            // Lines indented by two spaces belong to the subreport.
            Assert.Contains("  Formula Quantity_t = \"Quantité\"", lines);
            Assert.Contains("  Text Label_t = \"Item\"", lines);
            Assert.Contains("  Parameter DocEntry = 7", lines);
        }

        [Fact]
        public void PrintSendsTheReportToThePrinterWithThePageSettings()
        {
            CreateTables(Sql);
            Assert.True((bool)Send(Request(ActionType.Print, Sql))["Success"]);
            var job = File.ReadAllLines(Directory.GetFiles(_viewer.PrintFolder).Single());
            // The job starts with the page settings, a blank line and the report title.
            Assert.Equal(new[]
            {
                "Printer: ElderixPrinter", "Paper size: 827 x 1169", "Paper source: Tray 2",
                "Margins: 10 20 30 40", "Landscape: True", "Duplex: Vertical", "", "Report: Open orders"
            }, job.Take(8));
            Assert.Contains("Formula Title_t = \"Commandes\"", job);
        }

        [Fact]
        public void ViewOpensTheReportInTheViewerWindow()
        {
            CreateTables(Sql);
            Assert.True((bool)Send(Request(ActionType.View, Sql))["Success"]);
            var windows = "";
            // Polls xwininfo every 100 ms, up to 50 times, about five seconds, for the viewer
            // window.
            for (var i = 0; i < 50 && !windows.Contains("\"Report viewer\""); i++)
            {
                System.Threading.Thread.Sleep(100);
                var list = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
                windows = list.StandardOutput.ReadToEnd();
                list.WaitForExit();
            }
            Assert.Contains("\"Report viewer\"", windows);
        }
    }
}
