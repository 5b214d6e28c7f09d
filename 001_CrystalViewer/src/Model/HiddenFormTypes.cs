/*
 * ActionType names the four requests the hidden window accepts. ParameterResponse is the reply to
 * GetParameters and lists the parameters the report needs.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CrystalViewer.Model
{
    public enum ActionType
    {
        View,
        Print,
        Save,
        GetParameters,
    }

    internal class ParameterResponse
    {
        public bool Success { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ActionType Action { get; set; }

        public List<ReportParameter> Parameters { get; set; }
    }
}
