/*
 * Stand-in for the Crystal Reports runtime (CrystalDecisions.CrystalReports.Engine), a renderer
 * that no registry serves. It holds only the members that the viewer calls. A report is a text
 * file, one item a line; blank lines and lines starting with # are skipped:
 *
 *   TITLE <text>                       the report's title
 *   PARAMETER <name> <kind>            a parameter; kind is a ParameterValueKind name
 *   FORMULA <name> = <text>            a formula field, named {@name} in FormulaName
 *   TEXT <name> = <text>               a text object
 *   SUBREPORT <name>                   the items up to the matching END belong to a subreport
 *   END
 *
 * The document keeps its logon and parameter values and renders as text: the title, the
 * connection, each parameter with its value, each formula and text object, then each subreport.
 * ExportToDisk writes that text to the path; PrintToPrinter writes a print job (the printer, the
 * page settings, then the text) into the folder named by the environment variable
 * CRYSTAL_PRINT_FOLDER (default: crystal-print in the temporary folder).
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        private readonly Dictionary<string, object> _parameterValues = new Dictionary<string, object>();

        public ReportDocument()
        {
            DataDefinition = new DataDefinition();
            ReportDefinition = new ReportDefinition();
            Subreports = new List<ReportDocument>();
            // This stub always starts with exactly one connection, whatever the report reads,
            // unlike Crystal, where this list follows the data sources the report file defines.
            DataSourceConnections = new List<IConnectionInfo> { new ConnectionInfo() };
        }

        public string Name { get; private set; }
        public string Title { get; private set; }
        public bool IsLoaded { get; private set; }
        public DataDefinition DataDefinition { get; }
        public ReportDefinition ReportDefinition { get; }
        public List<ReportDocument> Subreports { get; }
        public List<IConnectionInfo> DataSourceConnections { get; }

        public void Load(string filename)
        {
            var lines = new Queue<string>(File.ReadAllLines(filename));
            Name = Path.GetFileNameWithoutExtension(filename);
            Read(lines, false);
            IsLoaded = true;
        }

        private void Read(Queue<string> lines, bool isSubreport)
        {
            while (lines.Count > 0)
            {
                var line = lines.Dequeue().Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                var parts = line.Split(new[] { ' ' }, 2);
                var rest = parts.Length > 1 ? parts[1].Trim() : "";
                var assignment = rest.Split(new[] { '=' }, 2).Select(x => x.Trim()).ToArray();
                switch (parts[0].ToUpperInvariant())
                {
                    case "TITLE":
                        Title = rest;
                        break;
                    case "PARAMETER":
                        var words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        DataDefinition.ParameterFields.Add(new ParameterFieldDefinition(words[0], (ParameterValueKind)Enum.Parse(typeof(ParameterValueKind), words[1])));
                        break;
                    case "FORMULA":
                        DataDefinition.FormulaFields.Add(new FormulaFieldDefinition(assignment[0], assignment.Length > 1 ? assignment[1] : ""));
                        break;
                    case "TEXT":
                        ReportDefinition.ReportObjects.Add(new TextObject(assignment[0], assignment.Length > 1 ? assignment[1] : ""));
                        break;
                    case "SUBREPORT":
                        var subreport = new ReportDocument { Name = rest, IsLoaded = true };
                        subreport.Read(lines, true);
                        Subreports.Add(subreport);
                        break;
                    case "END":
                        if (isSubreport)
                        {
                            return;
                        }
                        throw new FormatException("END without SUBREPORT");
                    default:
                        throw new FormatException("Not a report line: " + line);
                }
            }
            if (isSubreport)
            {
                throw new FormatException("SUBREPORT without END");
            }
        }

        public void SetParameterValue(string name, object value)
        {
            if (DataDefinition.ParameterFields.All(x => x.Name != name))
            {
                throw new ArgumentException("Invalid parameter name: " + name);
            }
            _parameterValues[name] = value;
        }

        public object GetParameterValue(string name)
        {
            object value;
            return _parameterValues.TryGetValue(name, out value) ? value : null;
        }

        public string Render()
        {
            var text = new StringBuilder();
            Render(text, "");
            return text.ToString();
        }

        private void Render(StringBuilder text, string indent)
        {
            CheckLoaded();
            text.AppendLine(indent + "Report: " + (Title ?? Name));
            var connection = DataSourceConnections[0];
            text.AppendLine(indent + "Connection: " + connection.ServerName + " / " + connection.DatabaseName
                + (connection.IntegratedSecurity ? " (integrated security)" : " as " + connection.UserID));
            foreach (var parameter in DataDefinition.ParameterFields)
            {
                text.AppendLine(indent + "Parameter " + parameter.Name + " = " + GetParameterValue(parameter.Name));
            }
            foreach (var formula in DataDefinition.FormulaFields)
            {
                text.AppendLine(indent + "Formula " + formula.Name + " = " + formula.Text);
            }
            foreach (var reportObject in ReportDefinition.ReportObjects.OfType<TextObject>())
            {
                text.AppendLine(indent + "Text " + reportObject.Name + " = " + reportObject.Text);
            }
            foreach (var subreport in Subreports)
            {
                text.AppendLine(indent + "Subreport " + subreport.Name);
                subreport.Render(text, indent + "  ");
            }
        }

        private void CheckLoaded()
        {
            if (!IsLoaded)
            {
                throw new InvalidOperationException("Load report failed.");
            }
        }

        /// <summary>
        /// This stub writes the rendered text whatever formatType asks, unlike Crystal, which
        /// writes the file in the chosen format, such as PDF or Excel.
        /// </summary>
        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            File.WriteAllText(fileName, Render());
        }

        /// <summary>
        /// This stub writes a text file into the print folder instead of sending the job to
        /// printerSettings' printer as Crystal does, and it ignores reformatReportPageSettings.
        /// </summary>
        public void PrintToPrinter(PrinterSettings printerSettings, PageSettings pageSettings, bool reformatReportPageSettings)
        {
            var folder = Environment.GetEnvironmentVariable("CRYSTAL_PRINT_FOLDER") ?? Path.Combine(Path.GetTempPath(), "crystal-print");
            Directory.CreateDirectory(folder);
            var job = new StringBuilder();
            job.AppendLine("Printer: " + printerSettings.PrinterName);
            job.AppendLine("Paper size: " + pageSettings.PaperSize.Width + " x " + pageSettings.PaperSize.Height);
            job.AppendLine("Paper source: " + pageSettings.PaperSource.SourceName);
            job.AppendLine("Margins: " + pageSettings.Margins.Left + " " + pageSettings.Margins.Top + " " + pageSettings.Margins.Right + " " + pageSettings.Margins.Bottom);
            job.AppendLine("Landscape: " + pageSettings.Landscape);
            job.AppendLine("Duplex: " + printerSettings.Duplex);
            job.AppendLine();
            job.Append(Render());
            File.WriteAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".txt"), job.ToString());
        }

        public void Close()
        {
            IsLoaded = false;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class DataDefinition
    {
        public List<FormulaFieldDefinition> FormulaFields { get; } = new List<FormulaFieldDefinition>();
        public List<ParameterFieldDefinition> ParameterFields { get; } = new List<ParameterFieldDefinition>();
    }

    public class ReportDefinition
    {
        public List<ReportObject> ReportObjects { get; } = new List<ReportObject>();
    }

    public class FormulaFieldDefinition
    {
        public FormulaFieldDefinition(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }
        public string FormulaName => "{@" + Name + "}";
        public string Text { get; set; }
    }

    public class ParameterFieldDefinition
    {
        public ParameterFieldDefinition(string name, ParameterValueKind kind)
        {
            Name = name;
            ParameterValueKind = kind;
        }

        public string Name { get; }
        public ParameterValueKind ParameterValueKind { get; }
    }

    public abstract class ReportObject
    {
        public string Name { get; protected set; }
        public abstract ReportObjectKind Kind { get; }
    }

    public class TextObject : ReportObject
    {
        public TextObject(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public override ReportObjectKind Kind => ReportObjectKind.TextObject;
        public string Text { get; set; }
    }
}
