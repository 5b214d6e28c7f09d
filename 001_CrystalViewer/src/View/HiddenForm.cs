/*
 * An invisible window that receives requests from another window as a stream of custom messages,
 * each carrying one character in WParam. Characters accumulate until the launch keyword arrives.
 * The text before the keyword is parsed as a CrystalViewModel and the requested action runs.
 * Replies are sent back to CallerHandle the same way, one character per message, followed by the
 * result keyword. Viewing runs on its own STA thread, which takes ownership of the report.
 * Printing and saving close the report before the reply is sent.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Elderix.Crystal.Control;
using CrystalViewer.Control;
using CrystalViewer.Model;
using Newtonsoft.Json;

namespace CrystalViewer.View
{
    public class HiddenForm : Form
    {
        #region PInvoke Methods

        /// <summary>
        /// SendMessage blocks until the target window has processed each message, so reply
        /// characters arrive in order.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage(int hWnd, int msg, int wParam, IntPtr lParam);

        #endregion

        #region Constants

        /// <summary>
        /// The same message ID is used for incoming request characters and outgoing reply
        /// characters.
        /// </summary>
        private const int MsgId = 0x401;
        /// <summary>
        /// KeywordLaunch marks the end of a request, and KeywordResult marks the end of every
        /// reply.
        /// </summary>
        private const string KeywordLaunch = "BOY_RUN";
        private const string KeywordResult = "BOY_RESULT";

        #endregion

        #region Fields

        /// <summary>
        /// Holds the characters received so far. It is cleared after each complete request, whether
        /// handling succeeded or failed.
        /// </summary>
        private string _pendingLastMessage;

        private System.ComponentModel.IContainer components;

        #endregion

        #region Constructor

        public HiddenForm()
        {
            InitializeComponent();
        }

        #endregion

        #region Events
        /// <summary>
        /// Hiding the window whenever it becomes visible keeps it off screen while its handle stays
        /// alive to receive messages.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            Visible = false;
        }

        #endregion Events

        #region Message Method

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (m.Msg != MsgId)
            {
                return;
            }

            // Each message holds one UTF-16 code unit, so a surrogate pair arrives in two halves.
            var code = m.WParam.ToInt32();
            _pendingLastMessage += code > 0xFFFF ? char.ConvertFromUtf32(code) : ((char)code).ToString();

            // Until the buffer ends with the keyword, the message only adds a character. Once it
            // does, the keyword is cut off and the remaining text is the request.
            if (!_pendingLastMessage.EndsWith(KeywordLaunch))
            {
                return;
            }
            var executeMessage = _pendingLastMessage.Substring(0, _pendingLastMessage.Length - KeywordLaunch.Length);

            // Exceptions from handling are swallowed so the message loop keeps running, and the
            // finally block resets the buffer for the next request.
            try
            {
                OnReceiveMessage(executeMessage);
            }
            catch
            {
                //ignored
            }
            finally
            {
                _pendingLastMessage = "";
            }
        }

        private void OnReceiveMessage(string executeMessage)
        {
            // This call sits outside the try, so a malformed request throws into WndProc, which
            // swallows it, and no reply is sent.
            var viewModel = JsonConvert.DeserializeObject<CrystalViewModel>(executeMessage);
            CrystalDecisions.CrystalReports.Engine.ReportDocument reportDocument = null;

            try
            {
                if (viewModel.Action == ActionType.GetParameters)
                {
                    // GetParameters only reads the report file. It replies with a
                    // ParameterResponse and returns without loading data or sending a ResultModel.
                    var neededParameters = CrystalReportController.GetNeededParameterNamesFromCrystalReportFileEx(viewModel.CrystalReportPath)
                        .Select(x => new ReportParameter(x))
                        .ToList();
                    var prmResponse = new ParameterResponse
                    {
                        Parameters = neededParameters,
                        Success = true,
                        Action = ActionType.GetParameters
                    };

                    var prmResponseString = JsonConvert.SerializeObject(prmResponse) + KeywordResult;

                    for (var i = 0; i < prmResponseString.Length; i++)
                    {
                        // Each char converts implicitly to the int wParam, so one message carries
                        // one UTF-16 code unit.
                        SendMessage(viewModel.CallerHandle, MsgId, prmResponseString[i], IntPtr.Zero);
                    }
                    return;
                }

                reportDocument = CrystalReportController.GetReportDocumentEx(viewModel.CrystalReportPath, viewModel.ConnectionSettings.Server, viewModel.ConnectionSettings.Database,
                                                                                 viewModel.ConnectionSettings.DatabaseUsername, viewModel.ConnectionSettings.DatabasePassword,
                                                                                 viewModel.ConnectionSettings.UseIntegratedSecurity, viewModel.Parameters, viewModel.ConnectionSettings.DatabaseSource, true, false);
                // Translation runs before the switch so the viewer, the printer and the export all
                // see the replaced text.
                ReplaceSpecialKeywordsController.CheckAndReplaceSpecialTextIfRequired(reportDocument, viewModel);

                switch (viewModel.Action)
                {
                    case ActionType.View:
                        // The viewer thread owns the report and closes it when its window closes,
                        // so this branch does not dispose it. The success reply below is sent as
                        // soon as the thread starts.
                        var viewerThread = new Thread(new ViewerWindowOpener
                        {
                            ReportDocument = reportDocument,
                            CallerHandle = viewModel.CallerHandle
                        }.OpenWindow);
                        // WinForms windows need a single-threaded apartment, so the thread is set
                        // to STA before it starts.
                        viewerThread.SetApartmentState(ApartmentState.STA);
                        viewerThread.Start();
                        break;

                    case ActionType.Print:
                        var printerSettings = viewModel.PrinterSettings;
                        var settings = new System.Drawing.Printing.PrinterSettings();

                        // An empty name leaves the settings on the system default printer.
                        if (printerSettings.PrinterName != "")
                        {
                            settings.PrinterName = printerSettings.PrinterName;
                        }

                        settings.Copies = 1;
                        settings.PrintRange = PrintRange.AllPages;
                        // DefaultPageSettings gives a new object on each read, so the page settings
                        // are read once and changed and passed on as that one object.
                        var pageSetting = settings.DefaultPageSettings;

                        // PaperSize dimensions are in hundredths of an inch. The new size is
                        // appended and then selected as the last entry in the list.
                        if (printerSettings.PapersizeWidth > 0 && printerSettings.PapersizeHeight > 0)
                        {
                            settings.PaperSizes.Add(new PaperSize("Size", printerSettings.PapersizeWidth, printerSettings.PapersizeHeight));
                            pageSetting.PaperSize = settings.PaperSizes[settings.PaperSizes.Count - 1];
                        }

                        // A paper source is always added and selected by name, even when the
                        // caller gave none.
                        var paperSource = new PaperSource { SourceName = printerSettings.Papersource };
                        settings.PaperSources.Add(paperSource);
                        pageSetting.PaperSource = paperSource;

                        pageSetting.Margins.Left = printerSettings.Leftmargin;
                        pageSetting.Margins.Right = printerSettings.Rightmargin;
                        pageSetting.Margins.Top = printerSettings.Topmargin;
                        pageSetting.Margins.Bottom = printerSettings.Bottommargin;
                        pageSetting.Landscape = printerSettings.Landscape;
                        settings.Duplex = printerSettings.Duplex;

                        reportDocument.PrintToPrinter(settings, pageSetting, false);
                        reportDocument.Close();
                        reportDocument.Dispose();
                        break;
                    case ActionType.Save:
                        var saveSettings = viewModel.SaveSettings;
                        reportDocument.ExportToDisk(saveSettings.Format, saveSettings.SaveAsPath);
                        reportDocument.Close();
                        reportDocument.Dispose();
                        break;
                    default:
                        // An undefined action is caught below, which closes the report and sends a
                        // failure reply.
                        throw new ArgumentOutOfRangeException();
                }

                SendResponse(viewModel.CallerHandle, new ResultModel
                {
                    Success = true
                });
            }
            catch (Exception exception)
            {
                // The report is null if loading itself failed. The error message carries the full
                // exception text, including the stack trace.
                reportDocument?.Close();
                reportDocument?.Dispose();
                SendResponse(viewModel.CallerHandle, new ResultModel
                {
                    Success = false,
                    ErrorMessage = "Error creating report document: " + exception
                });
            }
        }

        /// <summary>
        /// The reply is serialized to JSON, followed by KeywordResult, and each character is sent
        /// as its own message so the caller can reassemble it the way WndProc does.
        /// </summary>
        private static void SendResponse(int hwndCaller, ResultModel result)
        {
            var resultString = JsonConvert.SerializeObject(result) + KeywordResult;
            for (var i = 0; i < resultString.Length; i++)
            {
                SendMessage(hwndCaller, MsgId, resultString[i], IntPtr.Zero);
            }
        }

        /// <summary>
        /// Carries the report and the reply handle into the viewer thread through its parameterless
        /// OpenWindow method.
        /// </summary>
        private class ViewerWindowOpener
        {
            private CrystalDecisions.CrystalReports.Engine.ReportDocument _reportDocument;
            public CrystalDecisions.CrystalReports.Engine.ReportDocument ReportDocument { set { _reportDocument = value; } }

            public int CallerHandle { get; set; }

            public void OpenWindow()
            {
                try
                {
                    var viewer = new CrystalViewer(){WindowState = FormWindowState.Maximized, Visible = false, ShowInTaskbar = true, TopMost = true};
                    viewer.crystalReportViewerComponent.ReportSource = _reportDocument;
                    // ShowDialog blocks this thread until the user closes the viewer. Cleanup then
                    // runs on this same thread.
                    viewer.ShowDialog();

                    viewer.Close();
                    viewer.Dispose();
                    _reportDocument.Close();
                    _reportDocument.Dispose();

                    GC.Collect();
                }
                catch (Exception exception)
                {
                    // This failure reply can reach the caller after the success reply that
                    // OnReceiveMessage already sent for the same request.
                    SendResponse(CallerHandle, new ResultModel
                    {
                        Success = false,
                        ErrorMessage = "Error showing viewer: " + exception
                    });
                }
            }
        }

        #endregion Message Method

        #region Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Name = "HiddenForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "ElderixBeasCrystalViewer";
            this.ResumeLayout(false);
        }

        #endregion Designer
    }
}
