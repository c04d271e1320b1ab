using System;

namespace Solvotor.Opf3.Storages.Oracle
{
	/// <summary>
    /// Represents an Oracle storage.
	/// </summary>
	/// <remarks>
    /// Maps Oracle error codes to the matching storage exceptions.
	/// </remarks>
	public class OracleStorage : SqlStorageBase
	{
        /// <summary>
        /// These codes are compared with OracleException.ErrorCode in ExecuteCommand. Each group
        /// maps to its own storage exception, and any other code becomes StorageException.
        /// </summary>
        private const int _constraintError = 2290;
        private const int _foreignKeyViolation1 = 2291;
        private const int _foreignKeyViolation2 = 2292;
        private const int _primaryKeyViolation = 2437;
        private const int _indexViolation = 1;
        private const int _indexViolation2 = -2146232008;

        private string _sequenceFormat = "{0}Sequence";
        
		#region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="OracleStorage"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public OracleStorage(string connectionString)
            : base(connectionString)
        {
            this.StorageCommandBuilders.Add(new OracleCommandBuilder());
            this.StorageCommandBuilders.Add(new SqlQueryCommandBuilder());            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OracleStorage"/> class.
        /// </summary>
        /// <param name="user">The login.</param>
        /// <param name="password">The password.</param>
        /// <param name="host">The server.</param>
        public OracleStorage(string user, string password, string host)
            : this(String.Format("Server={0};User ID={1};Password={2};Persist Security Info=True", host, user, password))
        {
            // These checks run after the chained constructor has already built the connection
            // string. String.Format turns a null argument into an empty part, so the first failure
            // is raised here.
            if (user == null)
                throw new ArgumentNullException("user");

            if (password == null)
                throw new ArgumentNullException("password");

            if (host == null)
                throw new ArgumentNullException("host");
        }
		#endregion
        /// <summary>
        /// Null is rejected.
        /// </summary>
        public string SequenceFormat { get { return _sequenceFormat; } set { if (value == null) throw new ArgumentNullException("value"); else _sequenceFormat= value; } }
        #region ExecuteCommand
        public override object ExecuteCommand(Query.IQuery query)
        {
            if (query == null)
                throw new ArgumentNullException("query");

            try
            {
                object obj = null;
                // The query is compiled against this storage, so parameter names come from
                // CreateParameter below.
                var cq = query.ToCompiledQuery(this);

                using (var cmd = PrepareCommand(cq))
                {
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    finally
                    {
                        // While a transaction is active, the connection stays open because the
                        // transaction still uses it.
                        if (!this.IsTransactionActive)
                            cmd.Connection.Close();
                    }

                    // For inserts with auto-number items, the value of the first output parameter
                    // is returned. For every other query the result is null.
                    if (query.QueryType == Query.QueryTypes.Insert && cq.AutoNumberItems != null)
                    {             

                        foreach (System.Data.OracleClient.OracleParameter parameter in cmd.Parameters)
                        {                           
                            if (parameter.Direction == System.Data.ParameterDirection.Output)
                            {
                                obj = parameter.Value;                                                            
                                break;
                            }
                        }
                    }                    
                }

                return obj;
            }
            catch (System.Data.OracleClient.OracleException oracleException)
            {
                //Integrity restrictions violated
                if (oracleException.ErrorCode == _constraintError)
                {
                    throw new StorageConstraintException(oracleException.Message, oracleException, query);
                }

                //Foreign key violated
                if (oracleException.ErrorCode == _foreignKeyViolation1 || oracleException.ErrorCode == _foreignKeyViolation2)
                {
                    throw new ForeignKeyViolationException(oracleException.Message, oracleException, query);
                }

                //Primary key violated
                if (oracleException.ErrorCode == _primaryKeyViolation)
                {
                    throw new PrimaryKeyViolationException(oracleException.Message, oracleException, query);
                }

                //Index violated
                if (oracleException.ErrorCode == _indexViolation || oracleException.ErrorCode == _indexViolation2)
                {
                    throw new IndexViolationException(oracleException.Message, oracleException, query);
                }

                // Unmapped codes become a plain StorageException. The original is kept as the
                // inner exception.
                throw new StorageException(oracleException.Message, oracleException, query);
            }
        }
        #endregion
        #region ExecuteReader<T>
        /// <summary>
        /// Executes the query and materializes the result of query to the cache.
        /// </summary>
        /// <typeparam name="T">The persistent type.</typeparam>
        /// <param name="context">The object context.</param>
        /// <param name="query">The SQL query or stored-procedure which contains the query definitions.</param>
        public override ObjectReader<T> ExecuteReader<T>(ObjectContext context, Query.IQuery query)
        {
            try
            {
                return base.ExecuteReader<T>(context, query);
            }
            catch (System.Data.OracleClient.OracleException oracleException)
            {
                // Reader errors are not classified by error code.
                throw new StorageException(oracleException.Message, oracleException, query);
            }            
        }
        #endregion
        #region CreateConnection
        /// <summary>
        /// Creates an new connection.
        /// </summary>
        public override System.Data.IDbConnection CreateConnection()
        {
            var conn = new System.Data.OracleClient.OracleConnection(this.ConnectionString);
            // The connection is returned already open, and the caller is responsible for closing
            // it.
            conn.Open();

            return conn;
        }
        #endregion CreateConnection
        #region CreateCommand
        /// <summary>
        /// Creates an new command.
        /// </summary>
        public override System.Data.IDbCommand CreateCommand()
        {
            return new System.Data.OracleClient.OracleCommand();
        }
        #endregion
        #region CreateParameter
        /// <summary>
        /// Creates an new parameter.
        /// </summary>
        /// <param name="index">Zero index based parameter index, to the resulting query.</param>
        /// <param name="name">The parameter name.</param>
        /// <param name="value">Value of the property to be inserted into the database.</param>
        /// <param name="type">Property type of the value.</param>
        public override System.Data.IDataParameter CreateParameter(int index, ref string name, object value, Type type)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            // "id" becomes ":id". The prefixed name is passed back through ref so the caller can
            // use it in the SQL text.
            name = String.Format(":{0}", name);

            // A null value is sent as DBNull.Value.
            return new System.Data.OracleClient.OracleParameter(name, value == null ? System.DBNull.Value : value);
        }
        #endregion
        #region GetValidFieldName
        /// <summary>
        /// Names are returned unchanged, without quoting.
        /// </summary>
        public override string GetValidFieldName(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            return name;
        }
        #endregion GetValidFieldName
        #region GetValidEntityName
        public override string GetValidEntityName(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            return name;
        }
        #endregion
	}
}
