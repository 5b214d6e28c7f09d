/*
 * Builds HANA ODBC connection strings from a server, database, user name and password, which come
 * either from constructor arguments or from a named entry in the application's connectionStrings
 * configuration. Two properties build the strings, one for the HDBODBC driver and one for the
 * B1CRHPROXY driver, and each picks the 32-bit or 64-bit driver name from the process pointer
 * size. Both split a server written as name@node into a DATABASENAME part and a SERVERNODE part.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;

namespace SBO.DataAccess.Hana
{
	public class HanaDataLayerProviderConnectionInformation
	{
		/// <summary>
		/// These keys must appear in the configured connection string exactly as written, because
		/// the dictionary lookup is case-sensitive and "Server=..." would not be found.
		/// </summary>
		private const string ConnectionStringKeyDatabase = "database";
		private const string ConnectionStringKeyPassword = "password";
		private const string ConnectionStringKeyServer = "server";
		private const string ConnectionStringKeyUsername = "username";
		private const string SapHanaDefaultConnection = "SapHanaDefaultConnection";

		public string Database { get; set; }

		public string GetConnectionString
		{
			get
			{
				var server = Server;
				string sourceServer = null;
				// For "SBODEMO@srv01" the index is 7, so SERVERNODE becomes "srv01" and
				// DATABASENAME becomes "SBODEMO". The split is skipped when a file named
				// DISABLE_SERVER_INSTANCE_SPLIT.txt exists in the current working directory.
				var atSignIndex = Server.IndexOf("@", StringComparison.InvariantCulture);
				if (atSignIndex != -1 && Server.Length > atSignIndex && File.Exists("DISABLE_SERVER_INSTANCE_SPLIT.txt") == false)
				{
					server = Server.Substring(atSignIndex + 1);
					sourceServer = Server.Substring(0, atSignIndex);
				}
				var builder = new StringBuilder();
				// IntPtr.Size is 8 in a 64-bit process, so the driver name matches the bitness of
				// the process.
				builder.Append(IntPtr.Size == 8 ? "DRIVER={HDBODBC}" : "DRIVER={HDBODBC32}");
				builder.AppendFormat(";UID={0};PWD={1};SERVERNODE={2}", Username, Password, server);
				if (string.IsNullOrEmpty(Database) == false)
					builder.AppendFormat(";CS=\"{0}\"", Database);
				if (string.IsNullOrEmpty(sourceServer) == false)
					builder.AppendFormat(";DATABASENAME=" + sourceServer);
				builder.AppendFormat(";authenticationMethods=password");
				return builder.ToString();
			}
		}

		public string GetConnectionStringAsCrystalProxy
		{
			get
			{
				var server = Server;
				string sourceServer = null;
				// This is the same split as the plain connection string, but it runs whether or
				// not the DISABLE_SERVER_INSTANCE_SPLIT.txt file exists, and no
				// authenticationMethods entry is added.
				var atSignIndex = Server.IndexOf("@", StringComparison.InvariantCulture);
				if (atSignIndex != -1 && Server.Length > atSignIndex)
				{
					server = Server.Substring(atSignIndex + 1);
					sourceServer = Server.Substring(0, atSignIndex);
				}
				var builder = new StringBuilder();
				builder.Append(IntPtr.Size == 8 ? "DRIVER={B1CRHPROXY}" : "DRIVER={B1CRHPROXY32}");
				builder.AppendFormat(";UID={0};PWD={1};SERVERNODE={2}", Username, Password, server);
				if (string.IsNullOrEmpty(Database) == false)
					builder.AppendFormat(";CS=\"{0}\"", Database);
				if (string.IsNullOrEmpty(sourceServer) == false)
					builder.AppendFormat(";DATABASENAME=" + sourceServer);
				return builder.ToString();
			}
		}

		public string Password { get; set; }

		public string Server { get; set; }

		public string Username { get; set; }

		public HanaDataLayerProviderConnectionInformation(string server, string database, string username, string password)
		{
			Server = server;
			Database = database;
			Username = username;
			Password = password;
		}

		public HanaDataLayerProviderConnectionInformation()
			: this(SapHanaDefaultConnection)
		{
		}

		/// <summary>
		/// Reads the named configuration entry as semicolon-separated key=value pairs, and throws
		/// ConfigurationErrorsException when the entry is missing or blank.
		/// </summary>
		public HanaDataLayerProviderConnectionInformation(string connection)
		{
			var connectionStringSetting = ConfigurationManager.ConnectionStrings[connection];

			if (connectionStringSetting == null)
			{
				throw new ConfigurationErrorsException();
			}
			if (string.IsNullOrWhiteSpace(connectionStringSetting.ConnectionString))
			{
				throw new ConfigurationErrorsException();
			}
			// Keys and values are trimmed. A piece that doesn't split into exactly two parts, such
			// as a value containing '=', is dropped, so GetValue then throws if it held a required
			// key. A key given twice makes ToDictionary throw.
			var values = connectionStringSetting.ConnectionString.Split(';')
				.Select(s => s.Split('='))
				.Where(x => x.Length == 2)
				.ToDictionary(x => x[0].Trim(), x => x[1].Trim());
			Server = GetValue(values, ConnectionStringKeyServer);
			Database = GetValue(values, ConnectionStringKeyDatabase);
			Username = GetValue(values, ConnectionStringKeyUsername);
			Password = GetValue(values, ConnectionStringKeyPassword);
		}

		private static string GetValue(IDictionary<string, string> values, string key)
		{
			if (values.ContainsKey(key))
			{
				return values[key];
			}
			throw new ConfigurationErrorsException();
		}
	}
}
