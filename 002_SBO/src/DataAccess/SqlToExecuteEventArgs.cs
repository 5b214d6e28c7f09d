/*
 * Carries one SQL statement to subscribers of DataLayerInstance.SqlToBeExecutedEvent: the
 * statement as given, its converted form and a provider value. All three are set once in the
 * constructor and are read-only afterwards.
 */
namespace SBO.DataAccess
{
    using System;

    /// <summary>
    /// These arguments describe SQL that is about to be executed, before and after conversion. 
    /// </summary>
    public class SqlToExecuteEventArgs : EventArgs
    {
        public SqlToExecuteEventProvider Provider { get; }

        public string SqlToBeExecuted { get; }

        public string SqlToBeExecutedConverted { get; }

        public SqlToExecuteEventArgs(SqlToExecuteEventProvider provider, string sqlToBeExecuted, string sqlToBeExecutedConverted)
        {
            Provider = provider;
            SqlToBeExecuted = sqlToBeExecuted;
            SqlToBeExecutedConverted = sqlToBeExecutedConverted;
        }
    }
}
