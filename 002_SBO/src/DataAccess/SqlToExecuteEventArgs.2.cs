/*
 * Event data naming the provider involved, the SQL text and its converted form. All three values
 * are fixed at construction and cannot change afterwards.
 */
using System;

namespace SBO.DataAccess
{
    public class SqlToExecuteEventArgs : EventArgs
    {
        public SqlToExecuteEventArgs(SqlToExecuteEventProvider provider, string sqlToBeExecuted, string sqlToBeExecutedConverted)
        {
            Provider = provider;
            SqlToBeExecuted = sqlToBeExecuted;
            SqlToBeExecutedConverted = sqlToBeExecutedConverted;
        }

        public SqlToExecuteEventProvider Provider { get; }
        
        public string SqlToBeExecuted { get; }

        public string SqlToBeExecutedConverted { get; }
    }
}
