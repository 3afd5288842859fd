// Stands in for System.Data.SqlClient, which speaks only to SQL Server: the same names, handing on to MySqlConnector
// and the MariaDB database that db/setup makes.
using MySqlConnector;

namespace System.Data.SqlClient
{
    public class SqlConnection
    {
        internal readonly MySqlConnection Inner;

        public SqlConnection(string connectionString) { Inner = new MySqlConnection(connectionString); }

        public ConnectionState State => Inner.State;
        public void Open() => Inner.Open();
        public void Close() => Inner.Close();
        public SqlTransaction BeginTransaction() => new SqlTransaction(Inner.BeginTransaction());
    }

    public class SqlTransaction
    {
        internal readonly MySqlTransaction Inner;

        internal SqlTransaction(MySqlTransaction inner) { Inner = inner; }

        public void Commit() => Inner.Commit();
        public void Rollback() => Inner.Rollback();
    }

    public class SqlCommand
    {
        readonly MySqlCommand inner;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            inner = new MySqlCommand(cmdText, connection.Inner);
            Parameters = new SqlParameterCollection(inner.Parameters);
        }

        public CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
        /// <summary>
        /// Setting null throws NullReferenceException here, while SqlCommand accepts a null
        /// Transaction.
        /// </summary>
        public SqlTransaction Transaction { set => inner.Transaction = value.Inner; }
        public SqlParameterCollection Parameters { get; }

        public int ExecuteNonQuery()
        {
            AddLeftOutParameters();
            return inner.ExecuteNonQuery();
        }

        public IDataReader ExecuteReader()
        {
            AddLeftOutParameters();
            return inner.ExecuteReader();
        }

        // A procedure's parameter that the caller leaves out goes as NULL, as the SQL Server procedures' NULL defaults did;
        // MySqlConnector would refuse the call.
        void AddLeftOutParameters()
        {
            if (CommandType != CommandType.StoredProcedure) return;
            MySqlCommand all = new MySqlCommand(inner.CommandText, inner.Connection, inner.Transaction) { CommandType = CommandType.StoredProcedure };
            MySqlCommandBuilder.DeriveParameters(all);
            foreach (MySqlParameter p in all.Parameters)
                if (!inner.Parameters.Contains(p.ParameterName))
                    inner.Parameters.AddWithValue(p.ParameterName, DBNull.Value);
        }
    }

    public class SqlParameterCollection
    {
        readonly MySqlParameterCollection inner;

        internal SqlParameterCollection(MySqlParameterCollection inner) { this.inner = inner; }

        public MySqlParameter this[string parameterName] => inner[parameterName];
        public MySqlParameter AddWithValue(string parameterName, object value) => inner.AddWithValue(parameterName, value);
        public void Clear() => inner.Clear();

        public MySqlParameter Add(string parameterName, SqlDbType sqlDbType, int size) =>
            inner.Add(parameterName, sqlDbType == SqlDbType.NVarChar ? MySqlDbType.VarChar : Enum.Parse<MySqlDbType>(sqlDbType.ToString()), size);
    }
}
