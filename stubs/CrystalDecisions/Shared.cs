/*
 * Stand-in for the Crystal Reports runtime (CrystalDecisions.Shared): the kinds and the connection
 * contract that the viewer calls. See ReportDocument.cs for the report format.
 */
namespace CrystalDecisions.Shared
{
    public enum ParameterValueKind
    {
        NumberParameter,
        CurrencyParameter,
        BooleanParameter,
        DateParameter,
        StringParameter,
        DateTimeParameter,
        TimeParameter
    }

    public enum ReportObjectKind
    {
        FieldObject,
        TextObject
    }

    /// <summary>
    /// The stand-in writes the report's text whatever the format.
    /// </summary>
    public enum ExportFormatType
    {
        NoFormat,
        CrystalReport,
        WordForWindows,
        Excel,
        PortableDocFormat,
        CharacterSeparatedValues,
        Text
    }

    public interface IConnectionInfo
    {
        string ServerName { get; }
        string DatabaseName { get; }
        string UserID { get; }
        bool IntegratedSecurity { get; }
        void SetConnection(string server, string database, bool integratedSecurity);
        void SetLogon(string user, string password);
    }

    internal class ConnectionInfo : IConnectionInfo
    {
        public string ServerName { get; private set; }
        public string DatabaseName { get; private set; }
        public string UserID { get; private set; }
        public string Password { get; private set; }
        public bool IntegratedSecurity { get; private set; }

        public void SetConnection(string server, string database, bool integratedSecurity)
        {
            ServerName = server;
            DatabaseName = database;
            IntegratedSecurity = integratedSecurity;
        }

        public void SetLogon(string user, string password)
        {
            UserID = user;
            Password = password;
        }
    }
}
