/*
 * Window that displays one report in the CrystalReportViewer control. When the window closes, and
 * again when it is disposed, the report in ReportSource is closed and disposed. Any exception from
 * these steps is ignored, including the case where no report was ever set.
 */
using System;
using System.Windows.Forms;

namespace CrystalViewer.View
{
    public partial class CrystalViewer : Form
    {
        public CrystalViewer()
        {
            InitializeComponent();
        }

        private void CrystalViewerFormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                // ReSharper disable once SuspiciousTypeConversion.Global
                var reportDocument = (CrystalDecisions.CrystalReports.Engine.ReportDocument)crystalReportViewerComponent.ReportSource;
                reportDocument.Close();
                reportDocument.Dispose();
            }
            catch
            {
            }
        }

        private void CrystalViewerLoad(object sender, EventArgs e)
        {
            // The opener creates this window with TopMost set so it appears above other windows.
            // Clearing TopMost once loaded and activating the window lets other windows cover it
            // again.
            TopMost = false;
            Activate();
        }

        /// <summary>
        /// Closing the report a second time here, after the FormClosed handler has already done so,
        /// is wrapped in a try so any exception is ignored.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // ReSharper disable once SuspiciousTypeConversion.Global
                var reportDocument = (CrystalDecisions.CrystalReports.Engine.ReportDocument)crystalReportViewerComponent.ReportSource;
                reportDocument.Close();
                reportDocument.Dispose();
            }
            catch (Exception)
            {
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
