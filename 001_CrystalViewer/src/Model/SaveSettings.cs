/*
 * Export format and target file path used when the Save action exports the report.
 */
using CrystalDecisions.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CrystalViewer.Model
{
    public class SaveSettings
    {
        public string SaveAsPath { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ExportFormatType Format { get; set; }
    }
}
