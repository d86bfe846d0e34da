/*
 * Turns returned lines of a retail order into a return notice with goods and size detail plus a
 * pending apply record, and can delete such a notice again. ReturnRetailOrder copies the lines
 * into a temporary table and reads the highest goods ID in a transaction. One batch then writes
 * the notice head, goods grouped by goods number and prices, detail pivoted into S1..Sn, and the
 * apply rows. DeleteReturnNotice removes the same tables, children first. Both methods log, roll
 * back and rethrow on failure.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.DataTableEx;
using Torvoza.EIP.Business;

namespace Torvoza.Kingshop.Dal.RetailOrderProcess
{
    public class KS2_RetailOrderProcess
    {
        #region 零售订单退货
        /// <summary>
        /// 零售订单退货：由 RetailOrderData（订单行的退货商品）、ReturnInfo（退货物流）和 ReturnCompany（ID/Data：WAREHOUSE_NO、CUSTOMER_ID）
        /// 在一个事务里生成退货通知单（Renotice、RenoticeGoods、RenoticeDetail），
        /// 以及带此通知单号、待处理（Status 0）的申请单 KS2_RenoticeApply 和它的商品，返回新的通知单号
        /// </summary>
        public string ReturnRetailOrder(DataSet ds, string userNo)
        {
            DataTable dtGoods = ds.Tables["RetailOrderData"];
            // ReturnInfo must have at least one row; only the first is read.
            DataRow drInfo = ds.Tables["ReturnInfo"].Rows[0];
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            DbTransaction tran = null;
            try
            {
                // Both numbers and the size count are read on their own connections before the
                // transaction starts.
                string renoticeID = IDHelper.GetBillNo("RN", "Renotice", "RenoticeID", "", 12);
                string renoticeApplyID = IDHelper.GetBillNo("RA", "KS2_RenoticeApply", "RenoticeApplyID", "", 12);
                int sizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
                // Each line's quantity goes into the size column that vGoodsSize gives its size.
                string sizeSums = string.Join(",", Enumerable.Range(1, sizeCount).Select(i => "SUM(CASE WHEN V.FieldName = 'S" + i + "' THEN A.Quantity ELSE 0 END)"));
                conn = db.CreateConnection();
                conn.Open();
                // Created on the open connection before BeginTransaction; the batch below reads it
                // through the same connection.
                string goodsTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoods);
                tran = conn.BeginTransaction();

                sbSql.AppendLine("SELECT ISNULL(MAX(RenoticeGoodsID),0) FROM RenoticeGoods");
                int goodsBase;
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    // This is 0 when RenoticeGoods is empty, so the first new goods row gets ID 1.
                    goodsBase = ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }

                sbSql.Length = 0;
                sbSql.AppendLine("INSERT INTO Renotice (RenoticeID, RetailOrderID, Warehouse_No, Customer_ID, ReturnLogisticsName, ReturnExpressNo, ReturnPostFee, PostFeeBears");
                sbSql.AppendLine("         , IsExchange, IsReturnInvoice, Operator, CreateTime)");
                sbSql.AppendLine("VALUES (@RenoticeID, @RetailOrderID, @Warehouse_No, @Customer_ID, @ReturnLogisticsName, @ReturnExpressNo, @ReturnPostFee, @PostFeeBears");
                sbSql.AppendLine("         , @IsExchange, @IsReturnInvoice, @Operator, GETDATE())");
                // One goods row per goods and prices; its detail rows find it by the same order.
                sbSql.AppendLine("INSERT INTO RenoticeGoods (RenoticeGoodsID, RenoticeID, Goods_No, Quantity, UnitPrice, DiscountPrice, Explain)");
                // Example: lines (G001, 99, 99) size M, (G001, 99, 99) size L and (G002, 199, 199)
                // give two goods rows. With base 500 they get IDs 501 and 502, and each row's
                // quantities are summed.
                sbSql.AppendLine("SELECT @GoodsBase + ROW_NUMBER() OVER (ORDER BY Goods_No, UnitPrice, DiscountPrice), @RenoticeID, Goods_No, SUM(Quantity), UnitPrice, DiscountPrice, MAX(Explain)");
                sbSql.AppendLine("FROM [" + goodsTable + "]");
                sbSql.AppendLine("GROUP BY Goods_No, UnitPrice, DiscountPrice");
                sbSql.AppendLine("INSERT INTO RenoticeDetail (RenoticeGoodsID, ColorID, Long, " + Torvoza.Common.Dal.Commons.GetListSizeString(sizeCount, "", false) + ")");
                sbSql.AppendLine("SELECT @GoodsBase + A.GoodsRank, A.ColorID, A.Long, " + sizeSums);
                // DENSE_RANK over the same keys as ROW_NUMBER above gives each line the number of
                // its group. In the example that is 1, 1 and 2, so the detail rows land on 501 and
                // 502.
                sbSql.AppendLine("FROM (SELECT DENSE_RANK() OVER (ORDER BY Goods_No, UnitPrice, DiscountPrice) GoodsRank, Goods_No, ColorID, Long, Size, Quantity FROM [" + goodsTable + "]) A");
                // Each line's size is looked up to find its size column name. A line whose
                // Goods_No and Size have no row in vGoodsSize adds nothing to the detail.
                sbSql.AppendLine("INNER JOIN vGoodsSize V ON V.Goods_No = A.Goods_No AND V.Size = A.Size");
                // One detail row is written per goods row, color and length, with each size's
                // quantity in its own column.
                sbSql.AppendLine("GROUP BY A.GoodsRank, A.ColorID, A.Long");
                sbSql.AppendLine("INSERT INTO KS2_RenoticeApply (RenoticeApplyID, RetailOrderID, RenoticeID, Status)");
                // Status 0 marks the apply as pending, and the apply points to the new notice.
                sbSql.AppendLine("VALUES (@RenoticeApplyID, @RetailOrderID, @RenoticeID, 0)");
                sbSql.AppendLine("INSERT INTO KS2_RenoticeApplyGoods (RenoticeApplyID, KSAutoID, BarCode, Goods_No, ColorID, Long, Size, Quantity)");
                // Every input line is copied without grouping, with its EOrderGoodsID kept as
                // KSAutoID.
                sbSql.AppendLine("SELECT @RenoticeApplyID, EOrderGoodsID, BarCode, Goods_No, ColorID, Long, Size, Quantity FROM [" + goodsTable + "]");
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    db.AddInParameter(cmd, "RenoticeApplyID", DbType.AnsiString, renoticeApplyID);
                    // The order number and the exchange and invoice flags come from the first
                    // goods line. So dtGoods needs at least one row, and all its lines are taken
                    // as one order.
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, dtGoods.Rows[0]["RetailOrderID"]);
                    // ReturnCompany needs rows with ID WAREHOUSE_NO and CUSTOMER_ID. FirstRow
                    // returns null for a missing one, so reading Data then fails.
                    db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, Table.FirstRow(ds.Tables["ReturnCompany"], "ID='WAREHOUSE_NO'")["Data"]);
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, Table.FirstRow(ds.Tables["ReturnCompany"], "ID='CUSTOMER_ID'")["Data"]);
                    db.AddInParameter(cmd, "ReturnLogisticsName", DbType.AnsiString, drInfo["ReturnLogisticsName"]);
                    db.AddInParameter(cmd, "ReturnExpressNo", DbType.AnsiString, drInfo["ReturnExpressNo"]);
                    db.AddInParameter(cmd, "ReturnPostFee", DbType.AnsiString, drInfo["ReturnPostFee"]);
                    db.AddInParameter(cmd, "PostFeeBears", DbType.AnsiString, drInfo["PostFeeBears"]);
                    db.AddInParameter(cmd, "IsExchange", DbType.AnsiString, dtGoods.Rows[0]["isExchange"]);
                    db.AddInParameter(cmd, "IsReturnInvoice", DbType.AnsiString, dtGoods.Rows[0]["IsReturnInvoice"]);
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, userNo);
                    db.AddInParameter(cmd, "GoodsBase", DbType.Int32, goodsBase);
                    cmd.ExecuteNonQuery();
                }
                // The notice, goods, detail and apply rows are committed together.
                tran.Commit();
                return renoticeID;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderProcess(ReturnRetailOrder)", ex, sbSql.ToString());
                if (tran != null)
                    tran.Rollback();
                throw;
            }
            finally
            {
                // Closing ends the session, and with it the temporary goods table.
                if (conn != null)
                    conn.Close();
            }
        }

        /// <summary>
        /// 删除 ReturnRetailOrder 生成的退货通知单，连同它的商品、尺码明细、申请单和申请单商品，在一个事务里
        /// </summary>
        public void DeleteReturnNotice(string renoticeID)
        {
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            DbTransaction tran = null;
            try
            {
                conn = db.CreateConnection();
                conn.Open();
                tran = conn.BeginTransaction();
                // Child rows go first because each subquery finds them through a parent row:
                // detail through its goods, and apply goods through the apply. Those parent rows
                // must still exist when the children are deleted.
                sbSql.AppendLine("DELETE FROM RenoticeDetail WHERE RenoticeGoodsID IN (SELECT RenoticeGoodsID FROM RenoticeGoods WHERE RenoticeID = @RenoticeID)");
                sbSql.AppendLine("DELETE FROM RenoticeGoods WHERE RenoticeID = @RenoticeID");
                sbSql.AppendLine("DELETE FROM Renotice WHERE RenoticeID = @RenoticeID");
                sbSql.AppendLine("DELETE FROM KS2_RenoticeApplyGoods WHERE RenoticeApplyID IN (SELECT RenoticeApplyID FROM KS2_RenoticeApply WHERE RenoticeID = @RenoticeID)");
                sbSql.AppendLine("DELETE FROM KS2_RenoticeApply WHERE RenoticeID = @RenoticeID");
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    // An unknown number deletes nothing and raises no error.
                    cmd.ExecuteNonQuery();
                }
                tran.Commit();
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderProcess(DeleteReturnNotice)", ex, sbSql.ToString());
                if (tran != null)
                    tran.Rollback();
                throw;
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
        }
        #endregion
    }
}
