// Stand-in for SQL Server's data adapter: fills through any TSqlCommand, then gives each result
// column back the spelling that the command's own text uses for it (PostgreSQL folds to lower case).
// PostgreSQL reports a column's nullability from its table, also on the outer side of a join where
// SQL Server reports it nullable: a column that comes back with nulls is made nullable, and a key
// that takes it is only unique, not primary, as SQL Server's metadata makes it.
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Stubs.SqlServer
{
    public sealed class TSqlDataAdapter : DbDataAdapter
    {
        protected override int Fill(DataSet dataSet, int startRecord, int maxRecords, string srcTable, IDbCommand command, CommandBehavior behavior)
        {
            int first = dataSet.Tables.Count;
            bool enforce = dataSet.EnforceConstraints;
            dataSet.EnforceConstraints = false;
            int rows = base.Fill(dataSet, startRecord, maxRecords, srcTable, command, behavior);
            for (int i = first; i < dataSet.Tables.Count; i++)
            {
                DataTable table = dataSet.Tables[i];
                DataColumn[] nullable = table.Columns.Cast<DataColumn>().Where(c => !c.AllowDBNull && table.Rows.Cast<DataRow>().Any(r => r.IsNull(c))).ToArray();
                DataColumn[] key = table.PrimaryKey;
                if (key.Intersect(nullable).Any())
                {
                    table.PrimaryKey = null;
                    table.Constraints.Add(new UniqueConstraint(key));
                }
                foreach (DataColumn column in nullable)
                    column.AllowDBNull = true;
            }
            dataSet.EnforceConstraints = enforce;
            PgStatement[] queries = TSqlTranslator.Translate(command.CommandText).Where(s => s.IsQuery).ToArray();
            for (int i = first; i < dataSet.Tables.Count && i - first < queries.Length; i++)
            {
                foreach (DataColumn column in dataSet.Tables[i].Columns)
                {
                    if (queries[i - first].Spellings.TryGetValue(column.ColumnName, out string spelling))
                        column.ColumnName = spelling;
                }
            }
            return rows;
        }
    }
}
