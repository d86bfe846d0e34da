/*
 * Writes a new warehouse receipt, with its goods, size detail and SS goods and detail tables, in
 * one transaction. The five caller tables are first copied into temporary tables on one
 * connection. One batch then reads the current highest goods IDs and the target schemas. A second
 * batch inserts from each temporary table into its target, replacing the receipt number and
 * shifting the goods IDs. Commit returns the new number; any failure logs the SQL, rolls back and
 * rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.EIP.Business;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 仓库收退货单
    /// </summary>
    public static class WareReceiveReturn
    {
        #region 保存
        /// <summary>
        /// 保存新的收退货单（PuReceipt、PuReceiptGoods、PuReceiptDetail、PuReceiptSSGoods、PuReceiptSSDetail），
        /// 在一个事务里：新单号，商品行取表中唯一的新ID，尺码明细仍挂在它自己的商品行上。返回新单号
        /// </summary>
        public static string Save(DataSet ds, bool isModify, DbTransaction tran, string userNo)
        {
            // Only a new receipt on its own transaction is written here.
            if (isModify || tran != null)
            {
                throw new NotSupportedException("只支持在自己的事务里新增收退货单");
            }
            // Table i of this list matches result set i + 2 of the schema query below. Every name
            // must exist in ds, or copying it fails.
            string[] tables = { "PuReceipt", "PuReceiptGoods", "PuReceiptDetail", "PuReceiptSSGoods", "PuReceiptSSDetail" };
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            DbTransaction ownTran = null;
            try
            {
                // The number is taken on its own connection before the transaction begins.
                string pureceiptID = IDHelper.GetBillNo("PR", "PuReceipt", "PureceiptID", "", 12);
                conn = db.CreateConnection();
                conn.Open();
                // The temporary tables are created before BeginTransaction and outside it, on the
                // same connection that later runs the inserts.
                Dictionary<string, string> tmpTables = tables.ToDictionary(t => t, t => DatabaseService.DataTableToSqlTmpTable(db, conn, ds.Tables[t]));
                ownTran = conn.BeginTransaction();

                // Provisional goods IDs 1..n move up past the highest ID in their table, in goods and detail rows alike.
                sbSql.Length = 0;
                // Result sets 0 and 1 hold the highest goods IDs, which are 0 for an empty table.
                // Sets 2 to 6 are empty tables that give each target's columns.
                sbSql.AppendLine("SELECT ISNULL(MAX(PureceiptGoodsID),0) FROM PuReceiptGoods");
                sbSql.AppendLine("SELECT ISNULL(MAX(PuReceiptSSGoodsID),0) FROM PuReceiptSSGoods");
                sbSql.AppendLine("SELECT TOP(0) * FROM PuReceipt");
                sbSql.AppendLine("SELECT TOP(0) * FROM PuReceiptGoods");
                sbSql.AppendLine("SELECT TOP(0) * FROM PuReceiptDetail");
                sbSql.AppendLine("SELECT TOP(0) * FROM PuReceiptSSGoods");
                sbSql.AppendLine("SELECT TOP(0) * FROM PuReceiptSSDetail");
                DataSet dsTarget;
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = ownTran;
                    dsTarget = db.ExecuteDataSet(cmd);
                }
                // Keys ignore case, so any casing of these column names in the caller's tables is
                // replaced. Example: a highest PureceiptGoodsID of 500 turns provisional IDs 1 and
                // 2 into 501 and 502. PuReceiptDetail rows carry the same column name, so they get
                // the same shift and stay under their goods row.
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "PureceiptID", "@PureceiptID" },
                    { "PureceiptGoodsID", "PureceiptGoodsID + @GoodsBase" },
                    { "PuReceiptSSGoodsID", "PuReceiptSSGoodsID + @SSGoodsBase" },
                };

                sbSql.Length = 0;
                for (int i = 0; i < tables.Length; i++)
                {
                    // Columns the target table lacks, such as RetailOrderID1, are not written.
                    string[] columns = ds.Tables[tables[i]].Columns.Cast<DataColumn>().Select(c => c.ColumnName)
                        .Where(c => dsTarget.Tables[i + 2].Columns.Contains(c)).ToArray();
                    sbSql.AppendLine("INSERT INTO " + tables[i] + " (" + string.Join(",", columns) + ")");
                    // Columns outside the dictionary are copied unchanged from the temporary
                    // table.
                    sbSql.AppendLine("SELECT " + string.Join(",", columns.Select(c => values.TryGetValue(c, out string value) ? value : c)));
                    sbSql.AppendLine(" FROM [" + tmpTables[tables[i]] + "]");
                }
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = ownTran;
                    // The bill number replaces whatever PureceiptID the caller's rows carried.
                    db.AddInParameter(cmd, "PureceiptID", DbType.AnsiString, pureceiptID);
                    db.AddInParameter(cmd, "GoodsBase", DbType.Int32, ConvertService.ConvertToInt(dsTarget.Tables[0].Rows[0][0]));
                    db.AddInParameter(cmd, "SSGoodsBase", DbType.Int32, ConvertService.ConvertToInt(dsTarget.Tables[1].Rows[0][0]));
                    cmd.ExecuteNonQuery();
                }
                // Nothing is written unless every insert in the batch succeeds.
                ownTran.Commit();
                return pureceiptID;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("WareReceiveReturn(Save)", ex, sbSql.ToString());
                if (ownTran != null)
                    ownTran.Rollback();
                throw;
            }
            finally
            {
                // Closing ends the session, which drops its ## temporary tables once no other
                // session uses them.
                if (conn != null)
                    conn.Close();
            }
        }
        #endregion
    }
}
