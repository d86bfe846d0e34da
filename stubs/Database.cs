// Stand-in for Enterprise Library's Microsoft.Practices.EnterpriseLibrary.Data.Database, which no
// registry serves: only the members the data-access code calls. Its connections and commands are the
// SQL Server stand-in in SqlServer/, which runs the T-SQL on PostgreSQL.
using System;
using System.Data;
using System.Data.Common;
using Stubs.SqlServer;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        private readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DbConnection CreateConnection()
        {
            return new TSqlConnection(connectionString);
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return new TSqlCommand { CommandText = query };
        }

        public DbDataAdapter GetDataAdapter()
        {
            return new TSqlDataAdapter();
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>Runs the command on its connection, or on a connection of its own for the call.</summary>
        public DataSet ExecuteDataSet(DbCommand command)
        {
            DataSet ds = new DataSet();
            Run(command, () =>
            {
                using (DbDataAdapter adapter = GetDataAdapter())
                {
                    adapter.SelectCommand = command;
                    adapter.Fill(ds);
                }
            });
            return ds;
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            int rows = 0;
            Run(command, () => rows = command.ExecuteNonQuery());
            return rows;
        }

        private void Run(DbCommand command, Action action)
        {
            if (command.Connection != null)
            {
                action();
                return;
            }
            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                command.Connection = conn;
                try
                {
                    action();
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }
    }
}
