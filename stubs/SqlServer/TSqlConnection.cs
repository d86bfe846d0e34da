// Stand-in for a SQL Server connection: a PostgreSQL connection (Npgsql) that takes T-SQL commands.
// '##' tables are plain tables here; the connection that made them drops them when it closes.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Stubs.SqlServer
{
    public sealed class TSqlConnection : DbConnection
    {
        private readonly HashSet<string> globalTempTables = new HashSet<string>();

        /// <summary>
        /// Npgsql takes the string unchanged, so it needs Npgsql's keywords, not SQL Server's.
        /// </summary>
        public TSqlConnection(string connectionString)
        {
            Inner = new NpgsqlConnection(connectionString);
        }

        internal NpgsqlConnection Inner { get; }

        public override string ConnectionString
        {
            get { return Inner.ConnectionString; }
            set { Inner.ConnectionString = value; }
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Open() => Inner.Open();

        /// <summary>
        /// Drops its tracked '##' tables on close, while SQL Server keeps such a table as long as
        /// other sessions still reference it.
        /// </summary>
        public override void Close()
        {
            if (Inner.State == ConnectionState.Open && globalTempTables.Count > 0)
            {
                using (var drop = new NpgsqlCommand("DROP TABLE IF EXISTS \"" + string.Join("\",\"", globalTempTables) + "\"", Inner))
                {
                    drop.ExecuteNonQuery();
                }
                globalTempTables.Clear();
            }
            Inner.Close();
        }

        internal void Track(IEnumerable<string> tables) => globalTempTables.UnionWith(tables);

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand() => new TSqlCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
