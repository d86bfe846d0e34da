// Stand-in for SQL Server's data adapter: fills through any TSqlCommand, then gives each result
// column back the spelling that the command's own text uses for it (PostgreSQL folds to lower case).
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
            int rows = base.Fill(dataSet, startRecord, maxRecords, srcTable, command, behavior);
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
