/*
 * Wraps a DatabaseVersion value that is set once in the constructor and read-only afterwards.
 */
namespace SBO.DataAccess
{
    public class DatabaseVersionInformation
    {
        public DatabaseVersion Version { get; }

        public DatabaseVersionInformation(DatabaseVersion version)
        {
            Version = version;
        }
    }
}
