/*
 * Print options applied by the Print action. An empty PrinterName keeps the default printer. A
 * custom paper size is used only when both dimensions are positive, and margins are in hundredths
 * of an inch.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CrystalViewer.Model
{
    public class PrinterSettings
    {
        public string PrinterName { get; set; }
        public int PapersizeWidth { get; set; }
        public int PapersizeHeight { get; set; }
        public string Papersource { get; set; }
        public int Leftmargin { get; set; }
        public int Topmargin { get; set; }
        public int Bottommargin { get; set; }
        public int Rightmargin { get; set; }
        public bool Landscape { get; set; }
        [DefaultValue(Duplex.Default)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Duplex Duplex { get; set; }
    }
}
