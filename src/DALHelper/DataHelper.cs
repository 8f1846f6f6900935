using System;
using System.Diagnostics.Contracts;
using System.Data;
using System.Data.SqlClient;
using DALHelper.Enums;

namespace DALHelper
{
    /// <summary>
    /// Wraps one connection string and runs each call on a fresh open connection; only the
    /// connection from the latest call stays open until Dispose.
    /// </summary>
    public class DataHelper : IDisposable
    {
        protected bool disposed = false;

        /// <summary>
        /// Holds the table from the most recent GetDataTable call and is replaced by the next one.
        /// </summary>
        public DataTable DataTable { get; private set; }

        /// <summary>
        /// Holds the set from the most recent GetDataSet call and is replaced by the next one.
        /// </summary>
        public DataSet DataSet { get; private set; }

        private string _connectionString;


        /// <summary>
        /// Replaced on every call, so it always refers to the latest command built.
        /// </summary>
        private SqlCommand Command { get; set; }
        private SqlConnection Connection { get; set; }

        private String ConnectionString
        {
            get
            {
                Contract.Requires(_connectionString != null);
                Contract.Requires(_connectionString.Length > 0);

                Contract.Ensures(Contract.Result<string>() != null);
                Contract.Ensures(Contract.Result<string>().Length > 0);

                return _connectionString;
            }
            set
            {
                Contract.Requires(value != null);
                Contract.Requires(value.Length > 0);

                _connectionString = value;
                Contract.Ensures(_connectionString != null);
                Contract.Ensures(_connectionString.Length > 0);
            }
        }
        /// <param name="sql">sql text. This is use with combination of Enums.SQLTextType to indicate whether this will be sql text  or a stored procedure name. Default value is stored proc.</param>
        /// <param name="parameterCollection">parameters used by the sql text.</param>
        /// <param name="sqlTextType">Sql Text Type - indicate whether this will be sql text  or a stored procedure name. Default value is stored proc.</param>
        private SqlCommand GetCommand(String sql, SqlParameterCollection parameterCollection = null, SQLTextType sqlTextType = SQLTextType.Stored_Proc)
        {
            Contract.Requires(sql != null);
            Contract.Requires(sql.Length > 0);

            // Each command gets its own newly opened connection, which closes the one used by the
            // previous call.
            Command = new SqlCommand(sql, ConnectDB());
            switch (sqlTextType)
            {
                case SQLTextType.Query:
                    Command.CommandType = CommandType.Text;
                    break;
                case SQLTextType.Stored_Proc:
                // Any value other than Query, including an undefined cast, runs as a stored
                // procedure.
                default:
                    Command.CommandType = CommandType.StoredProcedure;
                    break;
            }

            if ((parameterCollection != null) && (parameterCollection.Count > 0))
            {
                foreach (var param in parameterCollection)
                {
                    // Clones are added because a SqlParameter can belong to only one collection,
                    // so adding the caller's instances would throw. Cloning also leaves the
                    // caller's collection reusable.
                    Command.Parameters.Add(((ICloneable)param).Clone());
                }
            }
            Contract.Ensures(Contract.Result<SqlCommand>() != null);
            Contract.Ensures(Contract.Result<SqlCommand>() == this.Command);

            return Command;
        }


        private SqlConnection ConnectDB()
        {
            Contract.Requires(ConnectionString != null);
            Contract.Requires(ConnectionString.Length > 0);

            // Disposing here keeps at most one open connection per instance. A reader returned by
            // an earlier GetDataReader call becomes unusable once any other call is made.
            Connection?.Dispose();
            Connection = new SqlConnection(ConnectionString);
            // If Open throws, Connection still holds the unopened object, so Dispose can release
            // it.
            Connection.Open();

            Contract.Ensures(Contract.Result<SqlConnection>() != null);

            return Connection;
        }

        /// <param name="connectionString">the connectionString to be used.</param>
        public DataHelper(string  connectionString)
        {
            Contract.Requires(connectionString != null);
            Contract.Requires(connectionString.Length > 0);

            ConnectionString = connectionString;
            Contract.Ensures(ConnectionString != null);
            Contract.Ensures(ConnectionString.Length > 0);
        }

        /// <summary>
        /// Exec SQL using the sql text provided. Parameters and sql Text type are optional.
        /// </summary>
        /// <param name="sql">sql text.</param>
        /// <param name="sqlTextType">indicate whether the sql text given is a query or a stored procedure. Default is stored procedure.</param>
        /// <param name="parameterCollection">parameter colleciton in case parameters are used </param>
        public void ExecSQL(String sql, SqlParameterCollection parameterCollection = null, SQLTextType sqlTextType = SQLTextType.Stored_Proc)
        {
            Contract.Requires(sql != null);
            Contract.Requires(sql.Length > 0);

            Command = GetCommand(sql, parameterCollection, sqlTextType);
            Command.ExecuteNonQuery();
        }


        /// <param name="sql">sql text.</param>
        /// <param name="sqlTextType">indicate whether the sql text given is a query or a stored procedure. Default is stored procedure.</param>
        /// <param name="parameterCollection">parameter colleciton in case parameters are used </param>

        public int  GetRowsAffected(String sql, SqlParameterCollection parameterCollection = null, SQLTextType sqlTextType = SQLTextType.Stored_Proc)
        {
            Contract.Requires(sql != null);
            Contract.Requires(sql.Length > 0);

            Command = GetCommand(sql, parameterCollection, sqlTextType);

            // ExecuteNonQuery returns -1 for statements other than INSERT, UPDATE and DELETE, and
            // when the procedure sets NOCOUNT ON.
            return Command.ExecuteNonQuery();
        }

        /// <param name="sql">sql text.</param>
        /// <param name="sqlTextType">indicate whether the sql text given is a query or a stored procedure. Default is stored procedure.</param>
        /// <param name="parameterCollection">parameter colleciton in case parameters are used </param>
        public DataTable GetDataTable(String sql, SqlParameterCollection parameterCollection = null, SQLTextType sqlTextType = SQLTextType.Stored_Proc)
        {
            Contract.Requires(sql != null);
            Contract.Requires(sql.Length > 0);

            Command = GetCommand(sql, parameterCollection, sqlTextType);
            DataTable = new DataTable();
            DataTable.Load(Command.ExecuteReader());

            return DataTable;
        }

        /// <summary>
        /// Basically returns readeronly usable for read once scanario only. try using DataTable method GetDataTable
        /// </summary>
        /// <param name="sql">sql text.</param>
        /// <param name="sqlTextType">indicate whether the sql text given is a query or a stored procedure. Default is stored procedure.</param>
        /// <param name="parameterCollection">parameter colleciton in case parameters are used </param>
        public SqlDataReader GetDataReader(String sql, SqlParameterCollection parameterCollection = null, SQLTextType sqlTextType = SQLTextType.Stored_Proc)
        {
            Contract.Requires(sql != null);
            Contract.Requires(sql.Length > 0);

            Command = GetCommand(sql, parameterCollection, sqlTextType);
            // The reader uses the connection owned by this instance. It must be read to the end
            // before another call is made or the instance is disposed.
            return Command.ExecuteReader();
           
        }


        /// <param name="sql">sql text.</param>
        /// <param name="sqlTextType">indicate whether the sql text given is a query or a stored procedure. Default is stored procedure.</param>
        /// <param name="parameterCollection">parameter colleciton in case parameters are used </param>
        public DataSet GetDataSet(String sql, SqlParameterCollection parameterCollection = null, SQLTextType sqlTextType = SQLTextType.Stored_Proc)
        {
            Contract.Requires(sql != null);
            Contract.Requires(sql.Length > 0);

            Command = GetCommand(sql, parameterCollection, sqlTextType);
            SqlDataAdapter adapter = new SqlDataAdapter(Command);
            DataSet = new DataSet();
            // The connection is already open, so Fill leaves it open after loading every result
            // set into its own table.
            adapter.Fill(DataSet);

            return DataSet;
        }  

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!this.disposed)
            {
                // Managed objects are released only on the Dispose() path, not when called with
                // false.
                if (disposing)
                {
                    if (Connection != null)
                    {
                        // SqlConnection implements IDisposable Interface as well. Thus calling dispose would destroy the connection
                        Connection.Dispose(); // Note SqlConnection also implements IDisposable Dispose
                        Connection = null;
                    }
                }

                disposed = true;
            }
        }
        #endregion
    }
}
