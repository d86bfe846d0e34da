/*
 * Creates database objects from one connection string and moves in-memory tables into SQL Server
 * global temporary tables. NewDatabase reads the connection string from the environment on every
 * call. NewTempTableName gives a unique ## name. DataTableToSqlTmpTable uses that name to create
 * and fill a table on a caller's connection, mapping column types through ColumnType.
 * ExecuteDataSetWithKey fills a DataSet along with its primary key schema.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    public static class DatabaseService
    {
        /// <summary>
        /// 数据库，连接字符串取自环境变量 KINGSHOP_DB
        /// </summary>
        public static Database NewDatabase()
        {
            string connectionString = Environment.GetEnvironmentVariable("KINGSHOP_DB");
            // A missing or empty variable fails here, before any connection is made.
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("环境变量 KINGSHOP_DB 没有设置数据库连接字符串");
            }
            return new Database(connectionString);
        }

        /// <summary>
        /// 新的全局临时表名（##）
        /// </summary>
        public static string NewTempTableName()
        {
            // Format N gives 32 hex digits without hyphens, so the name is usable inside brackets
            // as it is. A ## table lasts until the session that created it ends.
            return "##" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 在给定连接上建一个全局临时表，列与类型取自 DataTable，并写入它的行，返回表名。连接未打开时先打开
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            string tableName = NewTempTableName();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                // The temporary table belongs to this connection's session, so the caller must
                // keep the connection open and run later SQL on it.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                DataColumn[] columns = dt.Columns.Cast<DataColumn>().ToArray();
                sbSql.Append("CREATE TABLE [" + tableName + "] (");
                // Example: columns Goods_No (string) and Quantity (int) give CREATE TABLE [##…]
                // ([Goods_No] NVARCHAR(MAX),[Quantity] INT).
                sbSql.Append(string.Join(",", columns.Select(c => "[" + c.ColumnName + "] " + ColumnType(c.DataType).Sql)));
                sbSql.Append(")");
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }

                sbSql.Length = 0;
                sbSql.Append("INSERT INTO [" + tableName + "] (" + string.Join(",", columns.Select(c => "[" + c.ColumnName + "]")) + ")");
                // Parameters are named @P plus the column ordinal, such as @P0 and @P1. They are
                // added in column order, so each Parameters index equals the ordinal used to fill
                // it below.
                sbSql.Append(" VALUES (" + string.Join(",", columns.Select(c => "@P" + c.Ordinal)) + ")");
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    foreach (DataColumn column in columns)
                    {
                        db.AddInParameter(cmd, "P" + column.Ordinal, ColumnType(column.DataType).DbType, null);
                    }
                    // One command is reused and run once per row. An empty DataTable leaves the
                    // table created but empty.
                    foreach (DataRow dr in dt.Rows)
                    {
                        foreach (DataColumn column in columns)
                        {
                            // DBNull values in the row are passed through unchanged.
                            cmd.Parameters[column.Ordinal].Value = dr[column];
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                return tableName;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("DatabaseService(DataTableToSqlTmpTable)", ex, sbSql.ToString());
                throw;
            }
        }

        /// <summary>
        /// Maps a CLR type to the SQL column type and the parameter DbType. Decimals get
        /// DECIMAL(38,10). Strings, and every type not listed, fall to the default case.
        /// </summary>
        private static (string Sql, DbType DbType) ColumnType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return ("BIT", DbType.Boolean);
                case TypeCode.Int16: return ("SMALLINT", DbType.Int16);
                case TypeCode.Int32: return ("INT", DbType.Int32);
                case TypeCode.Int64: return ("BIGINT", DbType.Int64);
                case TypeCode.Decimal: return ("DECIMAL(38,10)", DbType.Decimal);
                case TypeCode.Double: return ("FLOAT", DbType.Double);
                case TypeCode.DateTime: return ("DATETIME", DbType.DateTime);
                default: return ("NVARCHAR(MAX)", DbType.AnsiString);
            }
        }

        /// <summary>
        /// 带主键信息填充 DataSet；命令没有连接时用自己的连接
        /// </summary>
        public static DataSet ExecuteDataSetWithKey(DbCommand cmd)
        {
            Database db = NewDatabase();
            DataSet ds = new DataSet();
            using (DbConnection conn = db.CreateConnection())
            using (DbDataAdapter adapter = db.GetDataAdapter())
            {
                // A command already bound to a connection keeps it. Otherwise the local connection
                // is used, and it is disposed when this method returns.
                if (cmd.Connection == null)
                {
                    cmd.Connection = conn;
                }
                adapter.SelectCommand = cmd;
                // AddWithKey also loads primary key information, so when the source has a key the
                // returned tables have PrimaryKey set and support Rows.Find.
                adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                adapter.Fill(ds);
            }
            return ds;
        }
    }
}
