/*
 * Checks the pass that rewrites formula and text fields of the Orders report into a language from
 * the BEAS_SYS_SPRACHEN table and fills in the company name from OADM. Each test first rebuilds
 * the tables on the SQL stub with ViewerJobs.CreateTables, so the expected texts follow the rows
 * inserted there.
 */
using System;
using System.IO;
using System.Linq;
using CrystalDecisions.CrystalReports.Engine;
using CrystalViewer.Control;
using CrystalViewer.Model;
using SBO.DataAccess;
using SBO.DataAccess.AdoNet;
using Xunit;

namespace CrystalViewer.Tests
{
    public class ReplaceSpecialKeywordsControllerTests
    {
        /// <summary>
        /// Loads a fresh copy of the report for each call, so one test's replacements never carry
        /// into another.
        /// </summary>
        private static ReportDocument Replaced(string language)
        {
            var report = new ReportDocument();
            report.Load(Path.Combine(CrystalReportControllerTests.Reports, "Orders.rpt"));
            ReplaceSpecialKeywordsController.CheckAndReplaceSpecialTextIfRequired(report, new CrystalViewModel { Language = language, ConnectionSettings = ViewerJobs.Sql });
            return report;
        }

        private static string Formula(ReportDocument report, string name)
        {
            return report.DataDefinition.FormulaFields.Single(x => x.Name == name).Text;
        }

        [Fact]
        public void GermanAndEnglishDoNotFallBackAndAWordWithoutTranslationIsEmptied()
        {
            ViewerJobs.CreateTables(ViewerJobs.Sql);
            var report = Replaced("D");
            // For D, "orders" has a D row, while "customer" has only an E row and stays as
            // written, so there is no fallback.
            Assert.Equal("\"Bestellungen\"", Formula(report, "Title_t"));
            Assert.Equal("\"customer\"", Formula(report, "t_customer"));
            // No word of Heading has a D row, so its words are emptied and only the separator and
            // today's date remain.
            Assert.StartsWith("\" : " + DateTime.Today.ToShortDateString() + " ", Formula(report, "Heading"));
            // The subreport is rewritten as well.
            Assert.Equal("\"quantity\"", Formula(report.Subreports.Single(), "Quantity_t"));
        }

        [Fact]
        public void WithoutTheTranslationTableTextsStayAndTheCompanyNameIsStillRead()
        {
            ViewerJobs.CreateTables(ViewerJobs.Sql);
            var settings = ViewerJobs.Sql;
            // Dropping the translation table leaves the F replacement with nothing to read, so
            // "orders" stays as written.
            new DataLayerInstance(new AdoNetDataLayerProvider(new AdoNetDataLayerProviderConnectionInformation(settings.Server, settings.Database, settings.DatabaseUsername, settings.DatabasePassword, false)))
                .ExecuteCommand("DROP TABLE BEAS_SYS_SPRACHEN");
            var report = Replaced("F");
            Assert.Equal("\"orders\"", Formula(report, "Title_t"));
            // The company name still comes from OADM.
            Assert.Equal("Elderix Demo", report.ReportDefinition.ReportObjects.OfType<TextObject>().Single(x => x.Name == "Company").Text);
        }
    }
}
