namespace SBO.DataAccess
{
    /// <summary>
    /// Defines behavior when adding data to a user table
    /// </summary>
    public enum UserTableAddOption
    {
        /// <summary>
        /// Manual is meant user supplies name and code 
        /// </summary>
        ManualCodeAndName = 1,

        /// <summary>
        /// AddWithGuidAsCodeAndName will generate a GUID and use it for code and name
        /// </summary>
        AddWithGuidAsCodeAndName = 2
    }
}
