/*
 * Holds the HANA server, database and credentials, given directly or parsed from a named entry in
 * the application's connectionStrings configuration, and builds ODBC connection strings from them.
 * Parsing splits the stored text on ';' and then '=', and keeps only pairs with exactly two parts.
 * A missing server, database, username or password key throws ConfigurationErrorsException.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;

namespace SBO.DataAccess.Hana
{
    public class HanaDataLayerProviderConnectionInformation
    {
        #region Fields

        private const string ConnectionStringKeyDatabase = "database";
        private const string ConnectionStringKeyPassword = "password";
        private const string ConnectionStringKeyServer = "server";
        private const string ConnectionStringKeyUsername = "username";
        private const string SapHanaDefaultConnection = "SapHanaDefaultConnection";

        #endregion

        #region Constructors

        public HanaDataLayerProviderConnectionInformation(string server, string database, string username, string password)
        {
            Server = server;
            Database = database;
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Reads the configuration entry named SapHanaDefaultConnection.
        /// </summary>
        public HanaDataLayerProviderConnectionInformation() : this(SapHanaDefaultConnection)
        {
        }

        public HanaDataLayerProviderConnectionInformation(string connection)
        {
            var connectionConfiguration = ConfigurationManager.ConnectionStrings[connection];
            // A missing entry and a blank connection string both throw
            // ConfigurationErrorsException.
            if (connectionConfiguration == null)
            {
                throw new ConfigurationErrorsException();
            }
            if (string.IsNullOrWhiteSpace(connectionConfiguration.ConnectionString))
            {
                throw new ConfigurationErrorsException();
            }
            // Keys and values are trimmed, but key lookup stays case-sensitive, so "Server=x" does
            // not satisfy "server". A value containing '=' splits into three parts and is dropped:
            // "password=a=b" is lost, and GetValue then throws. A repeated key makes ToDictionary
            // throw.
            var connectionString =
                connectionConfiguration.ConnectionString.Split(';').Select(s => s.Split('=')).
                    Where(x => x.Length == 2).ToDictionary(x => x[0].Trim(), x => x[1].Trim());
            Server = GetValue(connectionString, ConnectionStringKeyServer);
            Database = GetValue(connectionString, ConnectionStringKeyDatabase);
            Username = GetValue(connectionString, ConnectionStringKeyUsername);
            Password = GetValue(connectionString, ConnectionStringKeyPassword);
        }

        #endregion

        #region Properties

        public string Database { get; set; }

        public string GetConnectionString
        {
            get
            {
                var builder = new StringBuilder();
                // IntPtr.Size is 8 in a 64-bit process, which selects the 64-bit driver name, and
                // the 32-bit name otherwise. A sample result is
                // DRIVER={HDBODBC};UID=u;PWD=p;SERVERNODE=srv;CS="DB".
                builder.Append(IntPtr.Size == 8 ? "DRIVER={HDBODBC}": "DRIVER={HDBODBC32}");
                builder.AppendFormat(";UID={0};PWD={1};SERVERNODE={2}", Username, Password, Server);
                // CS is appended, in quotes, only when Database is non-empty.
                if (!string.IsNullOrEmpty(Database))
                {
                    builder.AppendFormat(";CS=\"{0}\"", Database);
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Same layout as GetConnectionString; only the driver names differ.
        /// </summary>
        public string GetConnectionStringAsCrystalProxy
        {
            get
            {
                var builder = new StringBuilder();
                builder.Append(IntPtr.Size == 8 ? "DRIVER={B1CRHPROXY}" : "DRIVER={B1CRHPROXY32}");
                builder.AppendFormat(";UID={0};PWD={1};SERVERNODE={2}", Username, Password, Server);
                if (!string.IsNullOrEmpty(Database))
                {
                    builder.AppendFormat(";CS=\"{0}\"", Database);
                }

                return builder.ToString();
            }
        }

        public string Password { get; set; }

        public string Server { get; set; }

        public string Username { get; set; }

        #endregion Properties

        #region Methods

        #region Private Methods

        /// <summary>
        /// Throws instead of returning null, which makes all four keys required.
        /// </summary>
        private static string GetValue(IDictionary<string, string> values, string key)
        {
            if (values.ContainsKey(key))
            {
                return values[key];
            }

            throw new ConfigurationErrorsException();
        }

        #endregion

        #endregion
    }
}
