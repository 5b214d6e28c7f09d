/*
 * Holds a SqlConnection and a SqlTransaction together. Both are set in the constructor and have
 * private setters, so callers can only read them.
 */
using System.Data.SqlClient;

namespace SBO.DataAccess.AdoNet
{
    internal class AdoSqlTransactionContext
    {
        public SqlConnection Connection { get; private set; }
        public SqlTransaction Transaction { get; private set; }

        public AdoSqlTransactionContext(SqlConnection sqlConnection, SqlTransaction sqlTransaction)
        {
            this.Connection = sqlConnection;
            this.Transaction = sqlTransaction;
        }
    }
}
