/*
 * Name and value kind of one report parameter, copied from a CrystalParameter. Type is written to
 * JSON as its enum name rather than a number.
 */
using Elderix.Crystal.Model;
using CrystalDecisions.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CrystalViewer.Model
{
    public class ReportParameter
    {
        public string Name { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ParameterValueKind Type { get; set; }

        public ReportParameter(CrystalParameter parameter)
        {
            Name = parameter.Name;
            Type = parameter.Type;
        }

        public ReportParameter()
        {
        }
    }
}
