/*
 * Builds SQL around the size columns S1..Sn. GetSizeCount reads the column count from the
 * StockDetail schema. GetListSizeString generates column lists from a count and falls back to
 * GetSizeCount when it gets no count. ConvertSizeRowToCol runs p_GetColDataFromSize on the
 * caller's connection with the caller's table name and a new temporary table name, then returns
 * the new name.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    public static class Commons
    {
        /// <summary>
        /// 数据库的尺码列 S1..Sn 个数（库存明细 StockDetail 的尺码列）
        /// </summary>
        public static int GetSizeCount()
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT TOP(0) * FROM StockDetail"))
            {
                DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                // TOP(0) returns the columns without any rows. Only names made of S or s followed
                // by digits count, so S1..S12 give 12, while Size or SX are skipped. Callers treat
                // the count as the range 1..n, so the numbering is assumed to have no gaps.
                return dt.Columns.Cast<DataColumn>().Count(c => Regex.IsMatch(c.ColumnName, "^[Ss][0-9]+$"));
            }
        }

        /// <summary>
        /// 尺码列列表，如 "B.S1,B.S2"；isSum 时为 "SUM(B.S1) AS S1"，isNull 时空值取 0；sizeCount 为 0 时取全部尺码列
        /// </summary>
        public static string GetListSizeString(int sizeCount, string prefix, bool isSum, bool isNull = false)
        {
            // Zero or a negative count queries the database for the number of size columns, and
            // does so on every call.
            if (sizeCount <= 0)
            {
                sizeCount = GetSizeCount();
            }
            return string.Join(",", Enumerable.Range(1, sizeCount).Select(i =>
            {
                // Example: sizeCount 2, prefix "B.", with isSum and isNull both set, gives
                // "SUM(ISNULL(B.S1,0)) AS S1,SUM(ISNULL(B.S2,0)) AS S2". With neither flag set it
                // gives "B.S1,B.S2".
                string column = isNull ? "ISNULL(" + prefix + "S" + i + ",0)" : prefix + "S" + i;
                return isSum ? "SUM(" + column + ") AS S" + i : column;
            }));
        }

        /// <summary>
        /// 尺码列转行：rowTable 的每个不为空的尺码列一行（其余列、vGoodsSize 的 Size、Quantity），返回新表名
        /// </summary>
        public static string ConvertSizeRowToCol(Database db, DbConnection conn, string rowTable)
        {
            // The new name is a global temporary table, so it must be read on the same connection
            // while that connection is still open. On failure the SQL text is logged and the
            // exception is rethrown.
            string colTable = DatabaseService.NewTempTableName();
            string sql = "EXEC p_GetColDataFromSize @ColTable, @RowTable";
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "ColTable", DbType.AnsiString, rowTable);
                    db.AddInParameter(cmd, "RowTable", DbType.AnsiString, colTable);
                    cmd.ExecuteNonQuery();
                }
                return colTable;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Commons(ConvertSizeRowToCol)", ex, sql);
                throw;
            }
        }
    }
}
