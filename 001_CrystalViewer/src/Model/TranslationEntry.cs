/*
 * One translation row, keyed by LanguageId and WordId. A non-empty UserTranslation is used in
 * preference to Translation.
 */
using SBO;

namespace CrystalViewer.Model
{
    [B1Table("BEAS_SYS_SPRACHEN")]
    public class TranslationEntry : IB1Object
    {
        [B1Field("SPR_ID")]
        public string LanguageId { get; set; }

        [B1Field("VON")]
        public string WordId { get; set; }

        [B1Field("ZU")]
        public string Translation { get; set; }

        [B1Field("UserText")]
        public string UserTranslation { get; set; }
    }
}
