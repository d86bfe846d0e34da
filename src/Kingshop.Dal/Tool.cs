/*
 * Adds a clustered index on one column of a temporary table, using a caller's connection.
 */
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Kingshop.Dal.Tool
{
    public static class Tool
    {
        /// <summary>
        /// 在临时表的列上建聚集索引；SQL 写入给定的 StringBuilder，出错时调用方可记录它
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sbSql, string tableName, string columnName)
        {
            // The builder is cleared first, so this statement replaces the caller's earlier SQL in
            // it. Example: table ##ab12 and column Goods_No give index IX_##ab12_Goods_No.
            sbSql.Length = 0;
            sbSql.AppendLine("CREATE CLUSTERED INDEX [IX_" + tableName + "_" + columnName + "] ON [" + tableName + "] ([" + columnName + "])");
            using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
