/*
 * Record type for the company name that replaces a text object reading "companyname".
 */
using SBO;

namespace CrystalViewer.Model
{
    [B1Table("OADM")]
    public class CompanyInformation : IB1Object
    {
        [B1Field("CompnyName")]
        public string CompanyName { get; set; }
    }
}
