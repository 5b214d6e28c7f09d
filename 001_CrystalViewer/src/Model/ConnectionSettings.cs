/*
 * Database connection details supplied by the caller. DatabaseSource is written as its enum name
 * in JSON and chooses the data layer provider and connection for the report.
 */
using Elderix.Crystal.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CrystalViewer.Model
{
    public class ConnectionSettings
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public string DatabaseUsername { get; set; }
        public string DatabasePassword { get; set; }
        public bool UseIntegratedSecurity { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DatabaseSource DatabaseSource { get; set; }
    }
}
