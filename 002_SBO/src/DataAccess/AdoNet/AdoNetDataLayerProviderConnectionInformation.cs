/*
 * Holds the server, database and login details for an ADO.NET connection and turns them into a
 * connection string. All values are read-only and set once in the constructor, and the string is
 * rebuilt from them on each read of GetConnectionString. With integrated security on, SSPI is used
 * and the stored user name and password are left out of the string.
 */
using System.Data.Common;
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
        /// Built anew on every read, and both branches end the string with a semicolon.
        /// </summary>
        public string GetConnectionString
        {
            get
            {
                var builder = new StringBuilder();

                // For example, server srv and database db give Data Source=srv;Initial Catalog=db;
                // followed by Integrated Security = SSPI;.
                if (UseIntegratedSecurity)
                {
                    DbConnectionStringBuilder.AppendKeyValuePair(builder, "Data Source", Server);
                    DbConnectionStringBuilder.AppendKeyValuePair(builder, "Initial Catalog", Database);
                    builder.Append(';');
                    builder.AppendFormat("Integrated Security = SSPI;");
                }
                else
                {
                    // Values are quoted where they need it, so a server, database or credential
                    // that contains a semicolon or an equals sign stays one value.
                    DbConnectionStringBuilder.AppendKeyValuePair(builder, "Data Source", Server);
                    DbConnectionStringBuilder.AppendKeyValuePair(builder, "Initial Catalog", Database);
                    DbConnectionStringBuilder.AppendKeyValuePair(builder, "User Id", Username);
                    DbConnectionStringBuilder.AppendKeyValuePair(builder, "Password", Password);
                    builder.Append(';');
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
