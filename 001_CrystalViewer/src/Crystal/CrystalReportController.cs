using System;
using System.Collections.Generic;
using System.Linq;
using CrystalDecisions.CrystalReports.Engine;
using Elderix.Crystal.Model;
using SBO.DataAccess.Hana;

namespace Elderix.Crystal.Control
{
    /// <summary>
    /// Loads report files for the viewer: the parameters a report needs, and the report logged on
    /// to the database with its parameter values set.
    /// </summary>
    public static class CrystalReportController
    {
        public static List<CrystalParameter> GetNeededParameterNamesFromCrystalReportFileEx(string reportPath)
        {
            using (var reportDocument = new ReportDocument())
            {
                reportDocument.Load(reportPath);
                return reportDocument.DataDefinition.ParameterFields
                    .Select(x => new CrystalParameter { Name = x.Name, Type = x.ParameterValueKind })
                    .ToList();
            }
        }

        /// <param name="includeSubreports">The logon and the parameter values go to the subreports too.</param>
        /// <param name="throwOnUnknownParameter">A given parameter that none of these reports holds throws; otherwise it is skipped.</param>
        public static ReportDocument GetReportDocumentEx(string reportPath, string server, string database, string user, string password, bool useIntegratedSecurity,
                                                         Dictionary<string, object> parameters, DatabaseSource databaseSource, bool includeSubreports, bool throwOnUnknownParameter)
        {
            if (databaseSource == DatabaseSource.Hana)
            {
                server = new HanaDataLayerProviderConnectionInformation(server, database, user, password).GetConnectionStringAsCrystalProxy;
            }

            var reportDocument = new ReportDocument();
            reportDocument.Load(reportPath);

            var documents = new List<ReportDocument> { reportDocument };
            if (includeSubreports)
            {
                documents.AddRange(reportDocument.Subreports);
            }

            foreach (var connection in documents.SelectMany(x => x.DataSourceConnections))
            {
                connection.SetConnection(server, database, useIntegratedSecurity);
                connection.SetLogon(user, password);
            }

            foreach (var parameter in parameters ?? new Dictionary<string, object>())
            {
                var holders = documents.Where(x => x.DataDefinition.ParameterFields.Any(y => y.Name == parameter.Key)).ToList();
                if (holders.Count == 0 && throwOnUnknownParameter)
                {
                    throw new ArgumentException("The report has no parameter " + parameter.Key);
                }
                holders.ForEach(x => x.SetParameterValue(parameter.Key, parameter.Value));
            }

            return reportDocument;
        }
    }
}
