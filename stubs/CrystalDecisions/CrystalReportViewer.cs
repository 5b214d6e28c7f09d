/*
 * Stand-in for the Crystal Reports runtime (CrystalDecisions.Windows.Forms): the viewer control
 * shows the rendered text of the ReportDocument given as ReportSource. See ReportDocument.cs.
 */
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;

namespace CrystalDecisions.Windows.Forms
{
    public enum ToolPanelViewType
    {
        None,
        GroupTree,
        ParameterPanel
    }

    /// <summary>
    /// Shows report text in a text box, unlike Crystal's viewer, which draws pages; the other
    /// properties do nothing here.
    /// </summary>
    public class CrystalReportViewer : UserControl
    {
        private readonly TextBox _text = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
        private object _reportSource;

        public CrystalReportViewer()
        {
            Controls.Add(_text);
        }

        public int ActiveViewIndex { get; set; }
        public bool ReuseParameterValuesOnRefresh { get; set; }
        public ToolPanelViewType ToolPanelView { get; set; }

        public object ReportSource
        {
            get { return _reportSource; }
            set
            {
                _reportSource = value;
                _text.Lines = ((value as ReportDocument)?.Render() ?? "").Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.None);
            }
        }
    }
}
