/*
 * Holds one DatabaseVersion, fixed at construction because its setter is private.
 */
namespace SBO.DataAccess
{
    public class DatabaseVersionInformation
    {
        public DatabaseVersion Version { get; private set; }

        public DatabaseVersionInformation(DatabaseVersion version)
        {
            Version = version;
        }
    }
}
