// Stand-in for a SQL Server command: its T-SQL batch is translated (TSqlTranslator) and run as one
// NpgsqlBatch, one batch command per statement, each with clones of the parameters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Stubs.SqlServer
{
    /// <summary>
    /// Each run translates the text anew and needs a TSqlConnection as Connection, else it throws;
    /// the '##' tables each statement makes, and for procedure calls the '##' string parameter
    /// values, go to the connection's Track.
    /// </summary>
    public sealed class TSqlCommand : DbCommand
    {
        // Only holds the parameters: NpgsqlParameterCollection has no public constructor.
        private readonly NpgsqlCommand holder = new NpgsqlCommand();

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => holder.Parameters;
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Does nothing in this stub, unlike SqlCommand.Cancel, which tries to stop the running
        /// command.
        /// </summary>
        public override void Cancel() { }

        /// <summary>
        /// Does nothing here; SqlCommand.Prepare makes a prepared version of the command on the
        /// server.
        /// </summary>
        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() => new NpgsqlParameter();

        /// <summary>Rows of INSERT, UPDATE, DELETE and SELECT INTO, as SQL Server counts them; -1 when none ran.</summary>
        public override int ExecuteNonQuery()
        {
            using (NpgsqlBatch batch = CreateBatch(out List<PgStatement> statements))
            {
                batch.ExecuteNonQuery();
                int rows = -1;
                for (int i = 0; i < statements.Count; i++)
                {
                    if (statements[i].CountsRows)
                        rows = Math.Max(rows, 0) + (int)batch.BatchCommands[i].Rows;
                }
                return rows;
            }
        }

        public override object ExecuteScalar()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => CreateBatch(out _).ExecuteReader(behavior);

        private NpgsqlBatch CreateBatch(out List<PgStatement> statements)
        {
            var conn = Connection as TSqlConnection ?? throw new InvalidOperationException("The command has no open connection.");
            statements = TSqlTranslator.Translate(CommandText);
            var batch = new NpgsqlBatch(conn.Inner) { Timeout = CommandTimeout };
            foreach (PgStatement statement in statements)
            {
                var command = new NpgsqlBatchCommand(statement.Sql);
                foreach (NpgsqlParameter parameter in holder.Parameters)
                    command.Parameters.Add(Typed(parameter.Clone()));
                batch.BatchCommands.Add(command);
                conn.Track(statement.Creates);
                if (statement.IsCall)
                    conn.Track(command.Parameters.Select(p => p.Value as string).Where(v => v != null && v.StartsWith("##")));
            }
            return batch;
        }

        // Strings go untyped, so PostgreSQL types them from context as SQL Server converts varchar.
        // SQL Server's datetime has no time zone.
        private static NpgsqlParameter Typed(NpgsqlParameter parameter)
        {
            DbType type = parameter.DbType;
            if (type == DbType.DateTime)
                parameter.NpgsqlDbType = NpgsqlDbType.Timestamp;
            if (type == DbType.AnsiString || type == DbType.String || type == DbType.AnsiStringFixedLength || type == DbType.StringFixedLength)
            {
                object value = parameter.Value;
                parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
                parameter.Value = value == null || value is DBNull ? DBNull.Value : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return parameter;
        }
    }
}
