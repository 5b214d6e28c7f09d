/*
 * The request deserialized from the caller's JSON message. CallerHandle is the window that
 * receives replies, Action selects what is done with the report, and Language selects which
 * translations are applied to its text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CrystalViewer.Model
{
    public class CrystalViewModel
    {
        public int CallerHandle { get; set; }
        public string CrystalReportPath { get; set; }
        
        [JsonConverter(typeof(StringEnumConverter))]
        public ActionType Action { get; set; }
        public string Language { get; set; }

        public ConnectionSettings ConnectionSettings { get; set; }
        public PrinterSettings PrinterSettings { get; set; }
        public SaveSettings SaveSettings { get; set; }
        public bool EnableParameterPrompting { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
    }
}
