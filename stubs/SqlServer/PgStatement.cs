// Part of the SQL Server stand-in: one statement of a T-SQL batch, translated for PostgreSQL.
using System.Collections.Generic;

namespace Stubs.SqlServer
{
    public sealed class PgStatement
    {
        public string Sql { get; set; }

        /// <summary>A SELECT without INTO: it returns a result set.</summary>
        public bool IsQuery { get; set; }

        /// <summary>INSERT, UPDATE, DELETE or SELECT INTO: its rows count in ExecuteNonQuery.</summary>
        public bool CountsRows { get; set; }

        /// <summary>A procedure call: the '##' names among its parameters are tables it makes.</summary>
        public bool IsCall { get; set; }

        /// <summary>The '##' tables the statement makes.</summary>
        public List<string> Creates { get; } = new List<string>();

        /// <summary>Lower-case name to the first spelling of that word in the statement's text.</summary>
        public Dictionary<string, string> Spellings { get; } = new Dictionary<string, string>();
    }
}
