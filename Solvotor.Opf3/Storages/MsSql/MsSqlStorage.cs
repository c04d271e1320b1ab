using System;
using System.Data;
using System.Data.SqlClient;

namespace Solvotor.Opf3.Storages.MsSql
{
    /// <summary>
    /// Represents a SQL Server storage; its transactions are <see cref="MsSqlTransaction"/>s with
    /// save points.
    /// </summary>
    public class MsSqlStorage : SqlStorageBase
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="MsSqlStorage"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public MsSqlStorage(string connectionString)
            : base(connectionString)
        {
            this.StorageCommandBuilders.Add(new MsSqlCommandBuilder());
            this.StorageCommandBuilders.Add(new SqlQueryCommandBuilder());
        }
        #endregion

        #region CreateTransaction
        protected override SqlTransactionBase CreateTransaction(IDbTransaction transaction)
        {
            return new MsSqlTransaction((SqlTransaction)transaction);
        }
        #endregion

        #region CreateConnection
        /// <summary>
        /// Creates an open connection.
        /// </summary>
        public override IDbConnection CreateConnection()
        {
            SqlConnection conn = new SqlConnection(this.ConnectionString);
            conn.Open();

            return conn;
        }
        #endregion

        #region CreateCommand
        public override IDbCommand CreateCommand()
        {
            return new SqlCommand();
        }
        #endregion

        #region CreateParameter
        /// <summary>
        /// "id" becomes "@id"; a null value is sent as DBNull.Value.
        /// </summary>
        public override IDataParameter CreateParameter(int index, ref string name, object value, Type type)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            name = "@" + name;

            return new SqlParameter(name, value == null ? DBNull.Value : value);
        }
        #endregion

        #region GetValidFieldName / GetValidEntityName
        public override string GetValidFieldName(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            return "[" + name + "]";
        }

        public override string GetValidEntityName(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            return "[" + name + "]";
        }
        #endregion
    }
}
