using System.Text;

namespace SBO.DataAccess.AdoNet
{
    public class AdoNetDataLayerProviderConnectionInformation
    {
        public AdoNetDataLayerProviderConnectionInformation(string server, string database, string username, string password, bool useIntegratedSecurity)
        {
            Server = server;
            Database = database;
            Username = username;
            Password = password;
            UseIntegratedSecurity = useIntegratedSecurity;
        }

        public string Database { get; }

        /// <summary>
        /// Builds a SQL Server connection string. With integrated security the username and
        /// password are ignored.
        /// </summary>
        public string GetConnectionString
        {
            get
            {
                var builder = new StringBuilder();

                if (UseIntegratedSecurity)
                {
                    builder.AppendFormat("Data Source={0};", Server);
                    builder.AppendFormat("Initial Catalog={0};", Database);
                    // SSPI means the Windows identity of the running process is used for login.
                    builder.AppendFormat("Integrated Security = SSPI;");
                }
                else
                {
                    // Values are inserted as they are, with no quoting, so a server, database or
                    // credential that contains a semicolon would split into extra keys.
                    builder.AppendFormat("Data Source={0};", Server);
                    builder.AppendFormat("Initial Catalog={0};", Database);
                    builder.AppendFormat("User Id={0};", Username);
                    builder.AppendFormat("Password={0};", Password);
                }

                return builder.ToString();
            }
        }

        public string Password { get; }

        public string Server { get; }

        public string Username { get; }

        public bool UseIntegratedSecurity { get; }
    }
}
