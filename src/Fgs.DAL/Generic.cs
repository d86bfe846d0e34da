/*
 * Checks the database catalog for a column of a table.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;

namespace Torvoza.Fgs.DAL
{
    public static class Generic
    {
        /// <summary>
        /// 表中是否有此列（查数据库目录）
        /// </summary>
        public static bool ExistColumn(string tableName, string columnName)
        {
            Database db = DatabaseService.NewDatabase();
            // Both sides are lowered, so the match ignores case. The count is not limited to one
            // schema, so a table of the same name in any schema counts.
            string sql = "SELECT COUNT(1) FROM INFORMATION_SCHEMA.COLUMNS WHERE LOWER(TABLE_NAME) = @TableName AND LOWER(COLUMN_NAME) = @ColumnName";
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName.ToLowerInvariant());
                db.AddInParameter(cmd, "ColumnName", DbType.AnsiString, columnName.ToLowerInvariant());
                return ConvertService.ConvertToInt(db.ExecuteDataSet(cmd).Tables[0].Rows[0][0]) > 0;
            }
        }
    }
}
