namespace SBO.DataAccess.Hana
{
    /// <summary>
    /// Defines how text queries are altered prior to being sent to the Hana server.
    /// </summary>
    public enum QueryConversion
    {
        /// <summary>
        /// The text is sent unaltered to the Hana server.
        /// </summary>
        NoConversion = 0,

        /// <summary>
        /// Transforms MsSQL text into Hana text.
        /// </summary>
        ConvertMsSqlToHana = 1
    }
}
