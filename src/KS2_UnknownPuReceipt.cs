/*
 * Stores and queries KS2_UnknownPuReceipt bills with their KS2_UnknownPuReceiptGoods lines, moves
 * them through StatusID values, and links them to warehouse receipts (PuReceipt), return notices
 * and retail orders. Save writes a new bill at StatusID 0. AgreeStockIn builds a warehouse receipt
 * through GetPuReceipt and SizeColToRow and sets StatusID 1. RefusalReturn and ModifyPrintInfo set
 * 4, from 0 and from 3. RelateRetailOrder moves 2 to 5 after checking quantities with
 * GetReturnData. Methods build their SQL in a StringBuilder, log that SQL on failure and rethrow,
 * and temp tables named by DatabaseService.NewTempTableName are created and read on one open
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torvoza.Core;
using System.Data.SqlClient;
using System.Data;
using System.Data.Common;
using Torvoza.Common.Dal;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.EIP.Business;
using Torvoza.Kingshop.Dal.KSCustomer;
using Torvoza.Fgs.DAL;
using Torvoza.DataTableEx;
using Torvoza.Kingshop.Dal.RetailOrderProcess;
using Torvoza.Kingshop.Dal.Tool;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// Holds no fields. Methods get their Database and connection either from DatabaseService or
    /// from the caller (SizeColToRow, GetReturnData), so no state is kept between calls.
    /// </summary>
    public class KS2_UnknownPuReceipt
    {
        #region 获取编号
        /// <summary>
        /// 获取编号
        /// </summary>
        public ResultString GetBillNo()
        {
            ResultString result = new ResultString();
            // The new number comes from IDHelper for the UnknownPuReceiptID column of
            // KS2_UnknownPuReceipt, with prefix "T". Save calls this before its transaction
            // begins, so the number is fetched even if the insert that follows fails.
            result.Result = IDHelper.GetBillNo("T", "KS2_UnknownPuReceipt", "UnknownPuReceiptID", "", 11);
            return result;
        }
        #endregion

        #region 查询
        /// <summary>
        /// Lists bills matching the conditions in dsFindCondition. FindHelper maps each condition
        /// key to a column, GetConditionSQL gives the fragment appended after WHERE 1=1, and its
        /// Parameters carry the values bound to the command. The result is one table named
        /// KS2_UnknownPuReceipt, ordered by bill number.
        /// </summary>
        public ResultDataSet Find(DataSet dsFindCondition, string userNo)
        {
            ResultDataSet result = new ResultDataSet();
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            FindHelper findHelper = new FindHelper(dsFindCondition);
            // Condition keys are matched as written here, not by column name: the caller sends
            // "StateID" to filter on A.StatusID.
            findHelper.AddCondition("StateID", "A.StatusID", DbType.AnsiString);
            findHelper.AddCondition("UnknownPuReceiptID", "A.UnknownPuReceiptID", DbType.AnsiString);
            findHelper.AddCondition("LogisticsID", "A.LogisticsID", DbType.AnsiString);
            findHelper.AddCondition("ExpressNo", "A.ExpressNo", DbType.AnsiString);
            findHelper.AddCondition("ReceiveUnit", "A.ReceiveUnit", DbType.AnsiString);
            findHelper.AddCondition("Phone", "A.Phone", DbType.AnsiString);
            findHelper.AddCondition("RenoticeID", "A.RenoticeID", DbType.AnsiString);
            // Both date keys target CreateTime with explicit operators, so DateBegin and DateEnd
            // are inclusive bounds. They are bound as AnsiString and compared with CreateTime by
            // the server.
            findHelper.AddCondition("DateBegin", "A.CreateTime", DbType.AnsiString, ">=");
            findHelper.AddCondition("DateEnd", "A.CreateTime", DbType.AnsiString, "<=");
            findHelper.AddCondition("Remark", "A.Remark", DbType.AnsiString);

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Length = 0;
                    // Customer, Warehouse and Logistics come back as code/name strings built with
                    // +. The names come from LEFT JOINs, so under SQL Server's default null
                    // concatenation a missing name row makes the whole string NULL, not just its
                    // name part.
                    sbSql.AppendLine("SELECT A.UnknownPuReceiptID, A.CreateTime, A.StatusID, C.Status,A.Customer_ID+'/'+D.Abbrev Customer,A.Warehouse_No+'/'+E.Warehouse_Na Warehouse,A.PureceiptID, A.LogisticsID+'/'+ B.LogisticsName Logistics, A.ExpressNo");
                    sbSql.AppendLine(", A.ReceiveUnit, A.DeliveryName, A.Phone, A.RenoticeID,A.DeliveryState,A.DeliveryCity,A.DeliveryDistrict, A.DeliveryAddress, A.Remark, A.UpdateTime,A.ReturnLogisticsID+'/'+F.LogisticsName ReturnLogistics,A.ReturnExpressNo");
                    sbSql.AppendLine(" FROM KS2_UnknownPuReceipt A");
                    sbSql.AppendLine(" LEFT JOIN KS2_Logistics B ON B.LogisticsID = A.LogisticsID");
                    // This join is INNER, so a bill whose StatusID has no row in
                    // KS2_UnknownPuReceiptStatus is left out of the result even when it matches
                    // every condition.
                    sbSql.AppendLine(" INNER JOIN KS2_UnknownPuReceiptStatus C ON A.StatusID = C.ID");
                    sbSql.AppendLine("LEFT JOIN Customer D ON A.Customer_ID = D.Customer_ID");
                    sbSql.AppendLine("LEFT JOIN Warehouse E ON A.Warehouse_No = E.Warehouse_No");
                    sbSql.AppendLine(" LEFT JOIN KS2_Logistics F ON F.LogisticsID = A.ReturnLogisticsID");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(findHelper.GetConditionSQL());
                    sbSql.AppendLine(" ORDER BY A.UnknownPuReceiptID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        foreach (FindParameter fp in findHelper.Parameters)
                        {
                            // Each FindHelper parameter is bound with its own name and DbType; the
                            // condition fragment appended to the SQL refers to these names.
                            db.AddInParameter(cmd, fp.Name, fp.DbType, fp.Value);
                        }

                        DataSet ds = db.ExecuteDataSet(cmd);
                        // ExecuteDataSet names the first result table "Table". Renaming it lets
                        // callers look the table up by the bill table's name.
                        ds.Tables[0].TableName = "KS2_UnknownPuReceipt";
                        result.Result = ds;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // The SQL text built so far is logged with the exception, so a failure can be
                // matched to its statement, and the exception then goes on to the caller. Most
                // methods below handle failures the same way.
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(Find)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 通过ID查询
        /// <summary>
        /// 通过ID查询
        /// </summary>
        public ResultDataSet SelectByID(string unknownPuReceiptID)
        {
            // Reads one bill as two result sets in one batch: table 0 is the header, named
            // KS2_UnknownPuReceipt, and table 1 holds its goods lines, named
            // KS2_UnknownPuReceiptGoods. An unknown ID gives two empty tables rather than an
            // error, since each SELECT still returns its columns.
            ResultDataSet result = new ResultDataSet();
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Length = 0;
                    // Unlike Find, codes and names come back in separate columns: Customer_ID with
                    // Abbrev, Warehouse_No with Warehouse_Na, LogisticsID with LogisticsName, and
                    // ReturnLogisticsID with ReturnLogisticsName.
                    sbSql.AppendLine("SELECT A.UnknownPuReceiptID, A.CreateTime, A.StatusID, C.Status,A.Customer_ID,E.Abbrev,A.Warehouse_No,F.Warehouse_Na,A.PureceiptID, A.LogisticsID,D.LogisticsName, A.ExpressNo");
                    sbSql.AppendLine(", A.ReceiveUnit, A.DeliveryName, A.Phone, A.RenoticeID,A.DeliveryState,A.DeliveryCity,A.DeliveryDistrict, A.DeliveryAddress, A.Remark, A.UpdateTime,A.ReturnLogisticsID,G.LogisticsName ReturnLogisticsName,A.ReturnExpressNo");
                    sbSql.AppendLine(" FROM KS2_UnknownPuReceipt A");
                    sbSql.AppendLine(" INNER JOIN KS2_UnknownPuReceiptStatus C ON A.StatusID = C.ID");
                    sbSql.AppendLine("LEFT JOIN KS2_Logistics D ON A.LogisticsID = D.LogisticsID ");
                    sbSql.AppendLine("LEFT JOIN Customer E ON A.Customer_ID = E.Customer_ID");
                    sbSql.AppendLine("LEFT JOIN Warehouse F ON A.Warehouse_No = F.Warehouse_No");
                    sbSql.AppendLine(" LEFT JOIN KS2_Logistics G ON G.LogisticsID = A.ReturnLogisticsID");
                    sbSql.AppendLine(" WHERE A.UnknownPuReceiptID = @UnknownPuReceiptID");

                    // The second SELECT shares the single @UnknownPuReceiptID parameter bound
                    // below. Its joins to Goods and DictColor are INNER, so a stored line whose
                    // goods number or colour is missing from those tables is not returned.
                    sbSql.AppendLine("SELECT A.AutoID, A.UnknownPuReceiptID, A.BarCode, A.Goods_No, C.Goods_name, A.ColorID, D.color ,A.Long, A.Size, A.Quantity, A.UnitPrice, A.BalancePrice ,A.TotalFee");
                    sbSql.AppendLine(" FROM KS2_UnknownPuReceiptGoods A");
                    sbSql.AppendLine(" INNER JOIN Goods C ON A.Goods_No = C.Goods_no");
                    sbSql.AppendLine(" INNER JOIN DictColor D ON A.ColorID = D.ColorID");
                    sbSql.AppendLine(" WHERE A.UnknownPuReceiptID = @UnknownPuReceiptID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                        DataSet ds = db.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "KS2_UnknownPuReceipt";
                        ds.Tables[1].TableName = "KS2_UnknownPuReceiptGoods";
                        result.Result = ds;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(SelectByID)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 保存
        /// <summary>
        /// Writes one bill from ds, taking header rows from table KS2_UnknownPuReceipt and lines
        /// from KS2_UnknownPuReceiptGoods. With isModify false it numbers the bill and inserts it;
        /// with true it updates the header and replaces the lines. Both tables are first copied to
        /// temp tables. Header and lines are then written in one transaction, so a failing line
        /// insert also undoes the header write. On success it returns an empty Result.
        /// </summary>
        public Result Save(DataSet ds, bool isModify, string userNo)
        {
            Result result = new Result();
            // The header table is checked before any database work. A null ds or a missing header
            // table throws ArgumentOutOfRangeException without opening a connection.
            if (ds == null || ds.Tables["KS2_UnknownPuReceipt"] == null)
            {
                throw new ArgumentOutOfRangeException("ds", "此DataSet不包含表‘KS2_UnknownPuReceipt’");
            }
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            DbTransaction tran = null;
            try
            {
                conn = db.CreateConnection();
                conn.Open();
                DataTable dtExp = ds.Tables["KS2_UnknownPuReceipt"];
                DataTable dtExpd = ds.Tables["KS2_UnknownPuReceiptGoods"];
                if (!isModify)
                {
                    // One number is drawn and written into every header row and every line row, so
                    // an insert call carries one bill. The caller's DataSet is changed in place,
                    // and after the call its rows hold the new number.
                    string newBillNo = GetBillNo().Result;
                    foreach (DataRow drExp in dtExp.Rows)
                    {
                        drExp["UnknownPuReceiptID"] = newBillNo;
                    }
                    foreach (DataRow drExpd in dtExpd.Rows)
                    {
                        drExpd["UnknownPuReceiptID"] = newBillNo;
                    }
                }

                // The temp tables are created on conn before BeginTransaction. The statements
                // below name them in brackets and run on the same connection, which is why conn
                // stays open until the finally block.
                string sqlExp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtExp);
                string sqlExpDetail = DatabaseService.DataTableToSqlTmpTable(db, conn, dtExpd);
                // The transaction covers the header write and the line delete and insert. It does
                // not cover the numbering or the temp table steps above.
                tran = conn.BeginTransaction();
                if (isModify)
                {
                    sbSql.Length = 0;
                    // Setting UnknownPuReceiptID to B.UnknownPuReceiptID leaves it unchanged,
                    // since it is also the join key. CreateTime is copied from the row, so a
                    // modify must send the stored value back. PureceiptID, RenoticeID and the
                    // return logistics columns are not in the SET list and keep their stored
                    // values.
                    sbSql.AppendLine("UPDATE KS2_UnknownPuReceipt SET UnknownPuReceiptID = B.UnknownPuReceiptID");
                    sbSql.AppendLine("                      , CreateTime      = B.CreateTime");
                    sbSql.AppendLine("                      , StatusID        = B.StatusID");
                    sbSql.AppendLine("                      , Customer_ID     = B.Customer_ID");
                    sbSql.AppendLine("                      , Warehouse_No    = B.Warehouse_No");
                    sbSql.AppendLine("                      , LogisticsID     = B.LogisticsID");
                    sbSql.AppendLine("                      , ExpressNo       = B.ExpressNo");
                    sbSql.AppendLine("                      , ReceiveUnit     = B.ReceiveUnit");
                    sbSql.AppendLine("                      , DeliveryName    = B.DeliveryName");
                    sbSql.AppendLine("                      , Phone           = B.Phone");
                    sbSql.AppendLine("                      , DeliveryState   = B.DeliveryState");
                    sbSql.AppendLine("                      , DeliveryCity    = B.DeliveryCity");
                    sbSql.AppendLine("                      , DeliveryDistrict= B.DeliveryDistrict");
                    sbSql.AppendLine("                      , DeliveryAddress = B.DeliveryAddress");
                    sbSql.AppendLine("                      , Remark          = B.Remark");
                    // On modify the header fields, status included, are copied from the supplied
                    // row, keyed by UnknownPuReceiptID. The goods lines follow below.
                    sbSql.AppendLine("                      , UpdateTime      = getdate()");
                    // A temp row with no stored bill of that number matches nothing, so a modify
                    // does not create a bill.
                    sbSql.AppendLine(" FROM KS2_UnknownPuReceipt A INNER JOIN [" + sqlExp + "] B ON A.UnknownPuReceiptID = B.UnknownPuReceiptID");
                }
                else
                {
                    sbSql.Length = 0;
                    // A new bill ignores the supplied CreateTime and StatusID. CreateTime and
                    // UpdateTime take server time, and StatusID is set to 0, the state that
                    // AgreeStockIn and RefusalReturn require.
                    sbSql.AppendLine("INSERT INTO KS2_UnknownPuReceipt (UnknownPuReceiptID,Customer_ID,Warehouse_No,CreateTime, StatusID, LogisticsID, ExpressNo, ReceiveUnit,DeliveryState, DeliveryCity,DeliveryDistrict,DeliveryName, Phone, DeliveryAddress, Remark, UpdateTime)");
                    sbSql.AppendLine("SELECT UnknownPuReceiptID,Customer_ID,Warehouse_No, getdate(), 0, LogisticsID, ExpressNo, ReceiveUnit,DeliveryState,DeliveryCity,DeliveryDistrict, DeliveryName, Phone, DeliveryAddress, Remark, getdate()");
                    sbSql.AppendLine(" FROM [" + sqlExp + "]");
                }
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    // The command is attached to conn and tran by hand, because the temp tables
                    // and the transaction both belong to this connection.
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    cmd.ExecuteNonQuery();
                }
                // Goods lines: on modify the bill's stored lines are deleted first, and the
                // supplied lines are inserted in their place.
                sbSql.Length = 0;
                if (isModify)
                {
                    // The delete finds bills through the header temp table, so only lines of bills
                    // sent in this call are removed. The rows of the goods temp table are then
                    // inserted as their full new set of lines.
                    sbSql.AppendLine("DELETE FROM KS2_UnknownPuReceiptGoods WHERE UnknownPuReceiptID IN (SELECT UnknownPuReceiptID FROM [" + sqlExp + "])");
                }
                // AutoID is copied from the supplied rows, so the caller provides the line IDs.
                // GetPuReceipt later joins its size table back to these lines on AutoID.
                sbSql.AppendLine("INSERT INTO KS2_UnknownPuReceiptGoods (AutoID,UnknownPuReceiptID, BarCode, Goods_No, ColorID, Long, Size, Quantity, UnitPrice, BalancePrice, TotalFee)");
                sbSql.AppendLine("SELECT AutoID,UnknownPuReceiptID, BarCode, Goods_No, ColorID, Long, Size, Quantity, UnitPrice, BalancePrice, TotalFee");
                sbSql.AppendLine(" FROM [" + sqlExpDetail + "]");
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
            catch (Exception ex)
            {
                // Rollback only happens if the failure came after BeginTransaction. A failure
                // while building the temp tables leaves tran null, and there is nothing to undo.
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(Save)", ex, sbSql.ToString());
                if (tran != null)
                    tran.Rollback();
                throw ex;
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
            return result;
        }
        #endregion

        #region 删除
        public Result DeleteByID(string unknownPuReceiptID, string userNo)
        {
            // Deletes a bill, its lines and the warehouse receipt linked to it through
            // PureceiptID, using seven DELETE statements sent as one batch in one transaction with
            // one parameter. Every statement repeats the condition StatusID <> 2, 4 and 5. For a
            // bill in one of those states nothing is removed, and the method still returns a plain
            // Result.
            Result result = new Result();
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            DbTransaction tran = null;
            try
            {
                conn = db.CreateConnection();
                conn.Open();
                tran = conn.BeginTransaction();

                sbSql.Length = 0;
                // Deletes run from the deepest rows up: PuReceiptSSDetail, PuReceiptSSGoods,
                // PuReceiptDetail, PuReceiptGoods and PuReceipt, then the bill's lines and the
                // bill itself. Each statement finds its rows by joining through rows that are
                // deleted later. Deleting a parent first would leave its children with nothing to
                // join to, so they would stay.
                sbSql.AppendLine("DELETE PuReceiptSSDetail FROM PuReceipt A");
                sbSql.AppendLine("INNER JOIN PuReceiptSSGoods B ON A.PureceiptID = B.PureceiptID");
                sbSql.AppendLine("INNER JOIN PuReceiptSSDetail C ON B.PuReceiptSSGoodsID = C.PuReceiptSSGoodsID");
                sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceipt D ON A.PureceiptID = D.PureceiptID");
                sbSql.AppendLine("WHERE D.UnknownPuReceiptID =@UnknownPuReceiptID AND StatusID <> 2 AND StatusID <> 4 AND StatusID <> 5");

                sbSql.AppendLine("DELETE PuReceiptSSGoods FROM PuReceipt A");
                sbSql.AppendLine("INNER JOIN PuReceiptSSGoods B ON A.PureceiptID = B.PureceiptID");
                sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceipt C ON A.PureceiptID = C.PureceiptID");
                sbSql.AppendLine("WHERE C.UnknownPuReceiptID =@UnknownPuReceiptID AND StatusID <> 2 AND StatusID <> 4 AND StatusID <> 5");

                sbSql.AppendLine("DELETE PuReceiptDetail FROM PuReceipt A");
                sbSql.AppendLine("INNER JOIN PuReceiptGoods B ON A.PureceiptID = B.PureceiptID");
                sbSql.AppendLine("INNER JOIN PuReceiptDetail C ON B.PureceiptGoodsID = C.PureceiptGoodsID");
                sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceipt D ON A.PureceiptID = D.PureceiptID");
                sbSql.AppendLine("WHERE D.UnknownPuReceiptID =@UnknownPuReceiptID AND StatusID <> 2 AND StatusID <> 4 AND StatusID <> 5");

                sbSql.AppendLine("DELETE PuReceiptGoods FROM PuReceipt A");
                sbSql.AppendLine("INNER JOIN PuReceiptGoods B ON A.PureceiptID = B.PureceiptID");
                sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceipt C ON A.PureceiptID = C.PureceiptID");
                sbSql.AppendLine("WHERE C.UnknownPuReceiptID =@UnknownPuReceiptID AND StatusID <> 2 AND StatusID <> 4 AND StatusID <> 5");

                sbSql.AppendLine("DELETE PuReceipt FROM PuReceipt A");
                sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceipt B ON B.PureceiptID = A.PureceiptID");
                sbSql.AppendLine("WHERE B.UnknownPuReceiptID =@UnknownPuReceiptID  AND StatusID <> 2 AND StatusID <> 4 AND StatusID <> 5");

                // A bill saved by Save and not yet accepted has no PureceiptID, so the five
                // receipt deletes above match nothing for it and only these last two statements
                // remove rows.
                sbSql.AppendLine("DELETE KS2_UnknownPuReceiptGoods FROM KS2_UnknownPuReceipt A");
                sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceiptGoods B ON A.UnknownPuReceiptID = B.UnknownPuReceiptID");
                sbSql.AppendLine("WHERE A.UnknownPuReceiptID=@UnknownPuReceiptID AND StatusID <> 2 AND StatusID <> 4 AND StatusID <> 5");

                sbSql.AppendLine("DELETE KS2_UnknownPuReceipt WHERE UnknownPuReceiptID = @UnknownPuReceiptID  AND StatusID <> 2 AND StatusID <> 4 AND StatusID <> 5");

                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                    cmd.ExecuteNonQuery();
                }
                // Commit covers all seven deletes. If any statement fails, the catch block rolls
                // back the whole batch.
                tran.Commit();
                return result;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(DeleteByID)", ex, sbSql.ToString());
                if (tran != null)
                    tran.Rollback();
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }
        #endregion

        #region 收退货入库（同意）
        /// <summary>
        /// 收退货入库（同意）
        /// </summary>
        public ResultString AgreeStockIn(string unknownPuReceiptID, string userNo)
        {
            // Accepts a bill into stock. It builds the warehouse receipt DataSet with
            // GetPuReceipt, checks that the bill is in StatusID 0 with no PureceiptID, saves the
            // receipt through WareReceiveReturn.Save, and records the new receipt number on the
            // bill with StatusID 1. Code is 1 on success and -1 with a message when a check or
            // step fails. No transaction spans the receipt save and the bill update.
            ResultString result = new ResultString();
            result.Code = 0;
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    //主表
                    DataSet dsPu = GetPuReceipt(unknownPuReceiptID, userNo);
                    sbSql.Length = 0;
                    // The receipt DataSet is built before this check, on its own connection. If
                    // the check fails, that work is dropped and nothing has been written to the
                    // real tables.
                    sbSql.AppendLine("SELECT COUNT(1)");
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A");
                    sbSql.AppendLine("WHERE A.StatusID = 0 AND ISNULL(A.PureceiptID,'') ='' AND A.UnknownPuReceiptID =@UnknownPuReceiptID");
                    using (DbCommand cmdCheck = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmdCheck.Connection = conn;
                        db.AddInParameter(cmdCheck, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                        int nChange = ConvertService.ConvertToInt(cmdCheck.ExecuteScalar());
                        if (nChange == 0)
                        {
                            result.Code = -1;
                            result.Result = "此三无商品收退货单不是未处理状态！";
                            return result;
                        }
                    }
                    // The returned string is taken as the new receipt number. An empty one stops
                    // the method before the bill is touched.
                    string strPuReceiptID = WareReceiveReturn.Save(dsPu, false, null, userNo);
                    if (string.IsNullOrEmpty(strPuReceiptID))
                    {
                        result.Code = -1;
                        result.Result = "生成仓库收退货单失败，请重试！";
                        return result;
                    }
                    //改变订表收退货状态
                    sbSql.Length = 0;
                    // The WHERE repeats the earlier check, so zero rows change if another call
                    // accepted the bill in between. The receipt saved just above then remains, and
                    // the message carries its number so it can be found.
                    sbSql.AppendLine("UPDATE KS2_UnknownPuReceipt SET StatusID = 1,PureceiptID =@PureceiptID");
                    sbSql.AppendLine("WHERE StatusID = 0 AND ISNULL(PureceiptID,'') ='' AND UnknownPuReceiptID =@UnknownPuReceiptID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                        db.AddInParameter(cmd, "PureceiptID", DbType.AnsiString, strPuReceiptID);
                        int iChanged = cmd.ExecuteNonQuery();
                        if (iChanged == 0)
                        {
                            result.Code = -1;
                            result.Result = string.Format("生成收退货单[{0}]成功，修改三无商品收退货单状态失败，请检查！", strPuReceiptID);
                            return result;
                        }
                    }
                }
                // Code 1 is reached only when the bill update changed a row.
                result.Code = 1;
                return result;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(AgreeStockIn)", ex, sbSql.ToString());
                throw ex;
            }
        }

        //尺码转行
        private string SizeColToRow(Database db, DbConnection conn, DbTransaction tran, string sizeDataTable)
        {
            // Spreads size quantities into columns. The input table has one row per line with Size
            // and Quantity. The output temp table has one row per line with columns S1..Sn, where
            // the line's Quantity sits in the column that vGoodsSize gives for its goods and size
            // and the other size columns are NULL. Example with three sizes: line AutoID 7, size
            // mapped to FieldName S2, Quantity 4 becomes AutoID 7, S1 NULL, S2 4, S3 NULL. Returns
            // the new table name; tran is used when given.
            StringBuilder sbSql = new StringBuilder();
            try
            {
                DbCommand cmd;
                string sSize = "";
                int count = Torvoza.Common.Dal.Commons.GetSizeCount();
                string sSizes = Torvoza.Common.Dal.Commons.GetListSizeString(count, "B.", false);
                string newTableName = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                // SELECT TOP 0 ... INTO only creates the table. The comma join with StockDetail
                // copies no rows but gives the size columns their types, while the key columns
                // take their types from KS2_UnknownPuReceiptGoods.
                sbSql.AppendLine("SELECT TOP 0 A.AutoID,A.UnknownPuReceiptID,A.Goods_No,A.ColorID,A.Long");
                sbSql.AppendLine("      ," + sSizes);
                sbSql.AppendLine(" INTO [" + newTableName + "]");
                sbSql.AppendLine(" FROM KS2_UnknownPuReceiptGoods A,StockDetail B");

                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    if (tran != null)
                    {
                        cmd.Transaction = tran;
                    }
                    cmd.ExecuteNonQuery();
                }

                // One INSERT runs per size position, and it names column S{i}, so the list from
                // GetListSizeString must produce columns named S1..S{count}. A line whose goods
                // and size have no vGoodsSize row with a matching FieldName gets no row at all;
                // one matching two positions gets two rows.
                for (int i = 1; i <= count; i++)
                {
                    sSize = "S" + i.ToString();

                    sbSql.Length = 0;
                    sbSql.AppendLine("INSERT INTO [" + newTableName + "] (AutoID,UnknownPuReceiptID,Goods_No, ColorID, Long,[" + sSize + "])");
                    sbSql.AppendLine(" SELECT A.AutoID,A.UnknownPuReceiptID,A.Goods_No, A.ColorID, A.Long, A.Quantity");
                    sbSql.AppendLine(" FROM [" + sizeDataTable + "] A INNER JOIN vGoodsSize B ON A.Goods_No = B.Goods_No AND A.Size = B.Size");
                    sbSql.AppendLine(" WHERE B.FieldName = @SizeField");

                    using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        // FieldName is compared with the same S{i} text through a parameter, while
                        // the column name itself has to be spliced into the SQL.
                        db.AddInParameter(cmd, "SizeField", DbType.AnsiString, sSize);
                        cmd.Connection = conn;
                        if (tran != null)
                        {
                            cmd.Transaction = tran;
                        }
                        cmd.ExecuteNonQuery();
                    }
                }

                return newTableName;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(SizeColToRow)", ex, sbSql.ToString());
                throw ex;
            }
        }

        //根据三无商品收退货单 生产收退货单dataset
        private DataSet GetPuReceipt(string unknownPuReceiptID, string userNo)
        {
            // Builds a DataSet shaped like a warehouse receipt for the bill, in temp tables and
            // without touching the real tables. Its tables copy PuReceipt, PuReceiptGoods,
            // PuReceiptDetail, PuReceiptSSGoods, PuReceiptSSDetail, AccountingList and Accounting.
            // The first five are filled from the bill and its lines and the last two stay empty.
            // All seven are read back and named after the real tables, and AgreeStockIn hands the
            // result to WareReceiveReturn.Save.
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    //收退货商品sql
                    int count = Torvoza.Common.Dal.Commons.GetSizeCount();
                    string sSizes = Torvoza.Common.Dal.Commons.GetListSizeString(count, "", false);
                    string sSumSizes = "";
                    // sSumSizes sums each size column, reading NULL as 0. With two sizes it is ",
                    // SUM(ISNULL(S1,0)) As S1, SUM(ISNULL(S2,0)) As S2". The ISNULL matters
                    // because SizeColToRow leaves the other size columns of a row NULL, so a size
                    // that no line has would otherwise sum to NULL instead of 0.
                    for (int i = 1; i <= count; i++)
                    {
                        sSumSizes = sSumSizes + string.Format(", SUM(ISNULL(S{0},0)) As S{0}", i.ToString());
                    }

                    #region 创建临时表
                    string newTableName1 = DatabaseService.NewTempTableName();
                    string newTableName2 = DatabaseService.NewTempTableName();
                    string newTableName3 = DatabaseService.NewTempTableName();
                    string newTableName4 = DatabaseService.NewTempTableName();
                    string newTableName5 = DatabaseService.NewTempTableName();
                    string newTableName6 = DatabaseService.NewTempTableName();
                    string newTableName7 = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // TOP(0) * INTO copies each real table's full column set with no rows, so the
                    // DataSet tables carry every column of the real tables, including columns this
                    // method does not fill.
                    sbSql.AppendLine("SELECT TOP(0) * INTO [" + newTableName1 + "] FROM PuReceipt");
                    sbSql.AppendLine("SELECT TOP(0) * INTO [" + newTableName2 + "] FROM PuReceiptGoods");
                    sbSql.AppendLine("SELECT TOP(0) * INTO [" + newTableName3 + "] FROM PuReceiptDetail");
                    sbSql.AppendLine("SELECT TOP(0) * INTO [" + newTableName4 + "] FROM PuReceiptSSGoods");
                    sbSql.AppendLine("SELECT TOP(0) * INTO [" + newTableName5 + "] FROM PuReceiptSSDetail");
                    sbSql.AppendLine("SELECT TOP(0) * INTO [" + newTableName6 + "] FROM AccountingList");
                    sbSql.AppendLine("SELECT TOP(0) * INTO [" + newTableName7 + "] FROM Accounting");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion
                    #region 查询出退货的商品
                    string colTable = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    // The bill's lines go into colTable with Size and Quantity, the shape
                    // SizeColToRow reads. SizeColToRow is called without a transaction, since
                    // nothing here writes to real tables.
                    sbSql.AppendLine("SELECT B.AutoID, A.UnknownPuReceiptID, B.Goods_No, B.ColorID, B.Long, B.Size, B.Quantity ");
                    sbSql.AppendLine("INTO [" + colTable + "]");
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A");
                    sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceiptGoods B ON A.UnknownPuReceiptID =  B.UnknownPuReceiptID");
                    sbSql.AppendLine("WHERE A.UnknownPuReceiptID = @UnknownPuReceiptID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                        cmd.ExecuteNonQuery();
                    }
                    //行转列
                    string rowTable = SizeColToRow(db, conn, null, colTable);
                    #endregion

                    //新增收退货单
                    bool IsInclueTax = Torvoza.Fgs.DAL.Generic.ExistColumn("PuReceipt", "IsInclueTax");
                    // Each optional flag column is added to the column list, with a matching 0 in
                    // the SELECT list, only when PuReceipt has that column. The three checks run
                    // in the same order in both places, which keeps the two lists aligned.
                    bool IsRebate = Torvoza.Fgs.DAL.Generic.ExistColumn("PuReceipt", "IsRebate");
                    bool IsYearPerformance = Torvoza.Fgs.DAL.Generic.ExistColumn("PuReceipt", "IsYearPerformance");

                    sbSql.Length = 0;
                    // The header copies warehouse, customer and remark from the bill, takes
                    // Receipt_Date from server time and Operator from userNo, and fills
                    // PureceiptID, Type, Posted, ReturnType, Waster, JiZhang and PriceType with
                    // fixed literals.
                    sbSql.AppendLine("INSERT INTO [" + newTableName1 + "] (PureceiptID, Warehouse_No, Receipt_Date, Operator,Remark, [Type], Customer_ID");
                    sbSql.AppendLine("         , Posted, ReturnType, Waster, JiZhang, PriceType");
                    if (IsInclueTax)
                    {
                        sbSql.AppendLine(" ,IsInclueTax");
                    }
                    if (IsRebate)
                    {
                        sbSql.AppendLine(",IsRebate");
                    }
                    if (IsYearPerformance)
                    {
                        sbSql.AppendLine(",IsYearPerformance");
                    }
                    sbSql.AppendLine("         )");

                    sbSql.AppendLine("SELECT '新增状态', A.Warehouse_No, GETDATE(), @Operator, A.Remark, '3', A.Customer_id");
                    sbSql.AppendLine("         , 0, '批发', 0, 0, '补货'");
                    if (IsInclueTax)
                    {
                        sbSql.AppendLine(" ,0");
                    }
                    if (IsRebate)
                    {
                        sbSql.AppendLine(" ,0");
                    }
                    if (IsYearPerformance)
                    {
                        sbSql.AppendLine(",0");
                    }
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A");
                    sbSql.AppendLine("WHERE A.UnknownPuReceiptID = @UnknownPuReceiptID");
                    sbSql.AppendLine("");
                    //收退货商品
                    sbSql.AppendLine("INSERT INTO [" + newTableName2 + "](PureceiptGoodsID, Goods_No, Quantity, UnitPrice, BalancePrice");
                    sbSql.AppendLine("         , Explain)");
                    // ROW_NUMBER gives provisional goods IDs 1..n per goods and price. The detail
                    // inserts below join back on Goods_No and prices to pick them up.
                    sbSql.AppendLine("SELECT ROW_NUMBER() OVER ( ORDER BY B.Goods_No), B.Goods_No, sum(B.Quantity), B.UnitPrice, B.BalancePrice");
                    sbSql.AppendLine("         , '三无商品收退货'");
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A ");
                    sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceiptGoods B ON A.UnknownPuReceiptID = B.UnknownPuReceiptID");
                    sbSql.AppendLine("WHERE A.UnknownPuReceiptID = @UnknownPuReceiptID");
                    sbSql.AppendLine(" Group by B.Goods_No, B.UnitPrice, B.BalancePrice");


                    sbSql.AppendLine("");
                    //收退货商品详细
                    sbSql.AppendLine("INSERT INTO [" + newTableName3 + "] (PureceiptGoodsID, ColorID, Long, " + sSizes + ")");
                    sbSql.AppendLine("SELECT D.PureceiptGoodsID, C.ColorID, C.Long" + sSumSizes);
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A");
                    sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceiptGoods B ON A.UnknownPuReceiptID = B.UnknownPuReceiptID");
                    sbSql.AppendLine("INNER JOIN [" + rowTable + "] C ON B.AutoID = C.AutoID");
                    // Each line joins the goods row of its own goods and prices.
                    sbSql.AppendLine("INNER JOIN [" + newTableName2 + "] D ON D.Goods_No = C.Goods_No AND D.UnitPrice = B.UnitPrice AND D.BalancePrice = B.BalancePrice");
                    sbSql.AppendLine("WHERE A.UnknownPuReceiptID = @UnknownPuReceiptID");
                    sbSql.AppendLine(" Group by d.PureceiptGoodsID,c.Goods_No,c.ColorID, c.Long");

                    sbSql.AppendLine("");

                    //新增收退货单退供应商
                    sbSql.AppendLine("INSERT INTO [" + newTableName4 + "] (PuReceiptSSGoodsID, Goods_No, Quantity");
                    sbSql.AppendLine("         , UnitPrice, BalancePrice, Explain, NotTaxPrice, LowerBalancePrice)");
                    sbSql.AppendLine("SELECT ROW_NUMBER() OVER ( ORDER BY B.Goods_No), B.Goods_No, sum(B.Quantity)");
                    sbSql.AppendLine("         , B.UnitPrice, B.BalancePrice, '三无商品收退货', B.BalancePrice, B.BalancePrice");
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A ");
                    sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceiptGoods B ON A.UnknownPuReceiptID = B.UnknownPuReceiptID");
                    sbSql.AppendLine("WHERE A.UnknownPuReceiptID = @UnknownPuReceiptID");
                    sbSql.AppendLine(" Group by B.Goods_No, B.UnitPrice, B.BalancePrice");

                    sbSql.AppendLine("");
                    //退供应商详细
                    sbSql.AppendLine("INSERT INTO [" + newTableName5 + "] (PuReceiptSSGoodsID, ColorID, Long, " + sSizes + ")");
                    sbSql.AppendLine("SELECT D.PuReceiptSSGoodsID, C.ColorID, C.Long" + sSumSizes);
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A ");
                    sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceiptGoods B ON A.UnknownPuReceiptID = B.UnknownPuReceiptID");
                    sbSql.AppendLine("INNER JOIN [" + rowTable + "] C ON B.AutoID = C.AutoID");
                    sbSql.AppendLine("INNER JOIN [" + newTableName4 + "] D ON D.Goods_No = C.Goods_No AND D.UnitPrice = B.UnitPrice AND D.BalancePrice = B.BalancePrice");
                    sbSql.AppendLine("WHERE A.UnknownPuReceiptID = @UnknownPuReceiptID");
                    sbSql.AppendLine(" Group by d.PuReceiptSSGoodsID, c.Goods_No,c.ColorID, c.Long");

                    sbSql.AppendLine("");

                    // All five INSERTs run as one batch with @UnknownPuReceiptID and @Operator.
                    // The temp tables they fill stay on conn for the read-back below.
                    using (DbCommand cmdInsertPu = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmdInsertPu.Connection = conn;
                        db.AddInParameter(cmdInsertPu, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                        db.AddInParameter(cmdInsertPu, "Operator", DbType.AnsiString, userNo);
                        cmdInsertPu.ExecuteNonQuery();
                    }

                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT * FROM [" + newTableName1 + "]");
                    sbSql.AppendLine("SELECT * FROM [" + newTableName2 + "]");
                    sbSql.AppendLine("SELECT * FROM [" + newTableName3 + "]");
                    sbSql.AppendLine("SELECT * FROM [" + newTableName4 + "]");
                    sbSql.AppendLine("SELECT * FROM [" + newTableName5 + "]");
                    sbSql.AppendLine("SELECT * FROM [" + newTableName6 + "]");
                    sbSql.AppendLine("SELECT * FROM [" + newTableName7 + "]");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(cmd);
                        DataTable dtPuReceipt = ds.Tables[0];
                        // When PuReceipt lacks RetailOrderID1, the column is added only to the
                        // in-memory table and each row gets its RetailOrderID value copied in. The
                        // temp table itself is not changed.
                        if (!dtPuReceipt.Columns.Contains("RetailOrderID1"))
                        {
                            dtPuReceipt.Columns.Add("RetailOrderID1", typeof(string));
                            Torvoza.DataTableEx.Table.ForEachRow(dtPuReceipt, r => r["RetailOrderID1"] = r["RetailOrderID"]);
                        }
                        // Names are assigned by position, so they follow the order of the seven
                        // SELECTs above. Reordering one list without the other would mislabel the
                        // tables.
                        ds.Tables[0].TableName = "PuReceipt";
                        ds.Tables[1].TableName = "PuReceiptGoods";
                        ds.Tables[2].TableName = "PuReceiptDetail";
                        ds.Tables[3].TableName = "PuReceiptSSGoods";
                        ds.Tables[4].TableName = "PuReceiptSSDetail";
                        ds.Tables[5].TableName = "AccountingList";
                        ds.Tables[6].TableName = "Accounting";
                        return ds;
                    }
                }


            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(GetPuReceipt)", ex, sbSql.ToString());
                throw ex;
            }
        }

        #endregion

        #region 拒绝退货
        /// <summary>
        /// 拒绝退货
        /// </summary>
        public ResultString RefusalReturn(string unknownPuReceiptID)
        {
            // Refuses a bill by moving StatusID 0 to 4 in one conditional UPDATE. A bill in
            // another state, or an unknown ID, changes no row and gives Code -1 with a message.
            // Success leaves Code 0 and an empty Result, unlike AgreeStockIn, which reports 1.
            ResultString result = new ResultString();
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            result.Code = 0;
            result.Result = string.Empty;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Length = 0;
                    sbSql.AppendLine("UPDATE KS2_UnknownPuReceipt SET StatusID = 4");
                    sbSql.AppendLine("WHERE StatusID = 0 AND UnknownPuReceiptID =@UnknownPuReceiptID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                        int iChanged = cmd.ExecuteNonQuery();
                        if (iChanged == 0)
                        {
                            result.Code = -1;
                            result.Result = "拒绝退货失败，请检查！";
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(RefusalReturn)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 查询可以关联的零售订单
        /// <summary>
        /// Lists retail order lines that a bill can still be linked to, in three steps on one
        /// connection. First, matching order lines go into newTable. Next, the quantity already
        /// claimed per line by KS2_RenoticeApply rows with Status 1 goes into newTable1. Last, the
        /// lines whose ordered quantity exceeds the claimed quantity are returned as
        /// KS2_RelateRetailOrder, with a Selected column set to false.
        /// </summary>
        public ResultDataSet FindRelateRetailOrder(DataSet dsFindCondition, string userNo)
        {
            ResultDataSet result = new ResultDataSet();
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            FindHelper findHelper = new FindHelper(dsFindCondition);
            findHelper.AddCondition("RetailOrderID", "A.RetailOrderID", DbType.AnsiString);
            findHelper.AddCondition("ExpressNo", "A.ExpressNo", DbType.AnsiString);

            DataRow dr;

            string strKeyword = string.Empty;
            // The keyword comes from the row of table 0 whose ID is 'Keyword', with trailing
            // spaces trimmed. An empty keyword adds neither the LIKE clause nor the @Keyword
            // parameter; those two must stay paired.
            if ((dr = Torvoza.DataTableEx.Table.FirstRow(dsFindCondition.Tables[0], "ID='Keyword'")) != null)
            {
                strKeyword = ConvertService.ConvertToString(dr["Data"]).TrimEnd();
            }

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string newTable = DatabaseService.NewTempTableName();
                    string newTable1 = DatabaseService.NewTempTableName();

                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT AutoID,A.RetailOrderID,B.BarCode,B.Goods_No,C.Goods_name,B.ColorID,D.color,B.Long,B.Size,B.Quantity");
                    sbSql.AppendLine("INTO [" + newTable + "]");
                    sbSql.AppendLine("FROM KS2_RetailOrder A");
                    sbSql.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sbSql.AppendLine("LEFT JOIN Goods C ON B.Goods_No = C.Goods_no");
                    sbSql.AppendLine("LEFT JOIN DictColor D ON B.ColorID = D.ColorID");
                    // Orders qualify only with OperatorStatusID 5 and with IsMerge and IsSplit
                    // unset or 0. The FindHelper conditions on order number and express number are
                    // appended after this.
                    sbSql.AppendLine("WHERE 1=1 AND A.OperatorStatusID =5 AND ISNULL(IsMerge,0)=0 AND ISNULL(IsSplit,0)=0");
                    sbSql.AppendLine(findHelper.GetConditionSQL());


                    if (!string.IsNullOrEmpty(strKeyword))
                    {
                        // One keyword is matched as a substring against buyer number, receiver
                        // name, mobile and address, and a match in any of them is enough.
                        sbSql.AppendLine("AND (A.BuyerNo LIKE '%'+@Keyword+'%' OR A.ReceiverName LIKE '%'+@Keyword+'%' OR A.ReceiverMobile LIKE '%'+@Keyword+'%'");
                        sbSql.AppendLine("OR A.ReceiverAddress LIKE '%'+@Keyword+'%')");
                    }

                    sbSql.AppendLine("ORDER BY A.RetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        foreach (FindParameter fp in findHelper.Parameters)
                        {
                            db.AddInParameter(cmd, fp.Name, fp.DbType, fp.Value);
                        }
                        if (!string.IsNullOrEmpty(strKeyword))
                        {
                            db.AddInParameter(cmd, "Keyword", DbType.AnsiString, strKeyword);
                        }
                        cmd.Connection = conn;
                        // ExecuteNonQuery runs the SELECT ... INTO, so no rows come back to the
                        // client at this step.
                        cmd.ExecuteNonQuery();
                    }


                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT B.KSAutoID,SUM(B.Quantity) Quantity,A.RetailOrderID");
                    sbSql.AppendLine("INTO [" + newTable1 + "]");
                    sbSql.AppendLine("FROM KS2_RenoticeApply A");
                    sbSql.AppendLine("INNER JOIN KS2_RenoticeApplyGoods B ON A.RenoticeApplyID=B.RenoticeApplyID");
                    sbSql.AppendLine("INNER JOIN [" + newTable + "] C ON B.KSAutoID=C.AutoID");
                    // Only Status 1 apply quantities count as already claimed against an order
                    // line, summed per line.
                    sbSql.AppendLine("WHERE A.[Status]=1");
                    sbSql.AppendLine("GROUP BY B.KSAutoID,A.RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    //查询可退货商品
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT CAST(0 AS BIT) Selected,A.RetailOrderID,A.BarCode,A.Goods_No,A.Goods_name,A.ColorID,A.color,A.Long,A.Size,A.Quantity");
                    sbSql.AppendLine("FROM [" + newTable + "] A");
                    sbSql.AppendLine("LEFT JOIN [" + newTable1 + "] B ON A.AutoID=B.KSAutoID");
                    // A line with no claimed rows has B.Quantity NULL, which reads as 0, so it is
                    // kept whenever its quantity is positive. Example: ordered 3 with 3 claimed is
                    // dropped; ordered 3 with 1 claimed is kept and still shows Quantity 3, the
                    // ordered amount.
                    sbSql.AppendLine("WHERE ISNULL(A.Quantity,0) > ISNULL(B.Quantity,0)");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        DataSet ds = db.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "KS2_RelateRetailOrder";
                        result.Result = ds;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(FindRelateRetailOrder)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 关联零售单
        /// <summary>
        /// 关联零售单
        /// 1、创建换货通知单或申请单
        /// 2、修改三无收退货单的状态和预通知单号
        /// </summary>
        public ResultString RelateRetailOrder(string retailOrderID, string unknownPuReceiptID, string userNo)
        {
            // Links a bill in StatusID 2 to a retail order. If the order's first open
            // KS2_RenoticeApply (Status 0) holds the bill's quantity for each of the bill's
            // barcodes, its RenoticeID is reused and isReplace is false. Otherwise the bill is
            // checked against GetReturnData and a new return notice is made with
            // KS2_RetailOrderProcess.ReturnRetailOrder. Then one transaction moves the apply to
            // Status 1 and the bill to 5, gives the bill's PuReceipt the order and customer, and
            // resets its PuReceiptSSGoods prices. Any step that changes zero rows rolls back and
            // returns Code -1.
            ResultString result = new ResultString();
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            DbCommand cmd = null;
            StringBuilder sbSql = new StringBuilder();
            DbTransaction tran = null;
            result.Code = 0;
            result.Result = string.Empty;
            bool isReplace = true;
            bool isCommitted = false;
            string renoticeID = string.Empty;
            int iSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
            string sSizes = Torvoza.Common.Dal.Commons.GetListSizeString(iSizeCount, "", false);
            try
            {
                conn = db.CreateConnection();
                conn.Open();
                //先查询是否有状态为待店铺认领的换货通知或申请单
                string tempTable1 = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                // tempTable1 holds the open apply's goods summed per barcode. TOP(1) picks a
                // single Status 0 apply of the order.
                sbSql.AppendLine("SELECT B.BarCode,B.Goods_No,B.ColorID,B.Long,B.Size,SUM(B.Quantity) Quantity");
                sbSql.AppendLine("INTO [" + tempTable1 + "]");
                sbSql.AppendLine("FROM KS2_RenoticeApply A ");
                sbSql.AppendLine("INNER JOIN KS2_RenoticeApplyGoods B ON A.RenoticeApplyID = B.RenoticeApplyID");
                sbSql.AppendLine("WHERE 1=1");
                sbSql.AppendLine("AND A.RenoticeApplyID =(SELECT TOP(1) RenoticeApplyID FROM KS2_RenoticeApply WHERE RetailOrderID=@RetailOrderID AND [Status]=0)");
                sbSql.AppendLine("GROUP BY B.BarCode,B.Goods_No,B.ColorID,B.Long,B.Size");
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    // ExecuteNonQuery on SELECT INTO returns the number of rows written, so a
                    // count above 0 means an open apply with goods exists. With no open apply, or
                    // one without goods, isReplace stays true.
                    int iCount = cmd.ExecuteNonQuery();
                    if (iCount > 0)
                    {
                        isReplace = false;
                    }
                }

                string tempTable2 = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT B.BarCode,B.Goods_No,B.ColorID,B.Long,B.Size,SUM(B.Quantity) Quantity");
                sbSql.AppendLine("INTO [" + tempTable2 + "]");
                sbSql.AppendLine("FROM KS2_UnknownPuReceipt A");
                sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceiptGoods B ON A.UnknownPuReceiptID = B.UnknownPuReceiptID");
                sbSql.AppendLine("WHERE A.UnknownPuReceiptID=@UnknownPuReceiptID");
                sbSql.AppendLine("GROUP BY B.BarCode,B.Goods_No,B.ColorID,B.Long,B.Size");
                // tempTable2 holds the bill's lines summed by barcode, goods, colour, long and
                // size. Both quantity checks below start from this table.
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                    cmd.ExecuteNonQuery();
                }
                if (!isReplace)
                {
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT COUNT(1) ");
                    sbSql.AppendLine("FROM [" + tempTable2 + "] A");
                    // The join starts from the bill's barcodes, so a barcode whose quantity
                    // differs from the apply, or that the apply lacks, switches to a new notice.
                    // Example: bill barcode X with quantity 2 against apply X with quantity 1
                    // gives count 1 and isReplace true. Barcodes that only the apply has are not
                    // counted.
                    sbSql.AppendLine("LEFT JOIN [" + tempTable1 + "] B ON A.BarCode = B.BarCode");
                    sbSql.AppendLine("WHERE ISNULL(B.Quantity,0) <> ISNULL(A.Quantity,0)");
                    using (DbCommand cmd1 = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd1.Connection = conn;
                        int iCount = ConvertService.ConvertToInt(cmd1.ExecuteScalar());
                        if (iCount > 0)
                        {
                            isReplace = true;
                        }
                    }
                }


                if (isReplace)
                {
                    // GetReturnData runs on this connection and returns the name of a temp table
                    // holding the quantity still returnable per order line, with its barcode and
                    // discount price.
                    string ReturnData = GetReturnData(db,conn,retailOrderID);
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT COUNT(1) ");
                    sbSql.AppendLine("FROM [" + tempTable2 + "] A");
                    sbSql.AppendLine("LEFT JOIN [" + ReturnData + "] B ON A.BarCode = B.BarCode");
                    // A bill barcode absent from the returnable data reads as 0, so any positive
                    // quantity of it fails. Example: bill X with quantity 2 against 1 still
                    // returnable gives count 1 and the -1 result. No notice has been made yet at
                    // this point, so there is nothing to clean up.
                    sbSql.AppendLine("WHERE ISNULL(B.Quantity,0) < ISNULL(A.Quantity,0)");

                    using (DbCommand cmd1 = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd1.Connection = conn;
                        int iCount = ConvertService.ConvertToInt(cmd1.ExecuteScalar());
                        if (iCount > 0)
                        {
                            result.Code = -1;
                            result.Result = "零售订单可退货品信息和三无商品收退货单不一致，请检查！";
                            return result;
                        }
                    }

                    //生成预通知单
                    sbSql.Length = 0;
                    // Three result sets feed ReturnRetailOrder. The first is the bill's lines
                    // joined by barcode to the returnable data, which adds the order line ID and
                    // discount price. The second is the bill's logistics name and express number
                    // with ReturnPostFee 0, and the third is the bill's warehouse and customer.
                    sbSql.AppendLine("SELECT C.RetailOrderID,C.EOrderGoodsID,B.Goods_No,B.BarCode,B.ColorID,B.Long,B.Size,B.Quantity,B.UnitPrice,C.DiscountPrice,CAST('三无商品收退货自动生成' AS VARCHAR(50)) Explain");
                    sbSql.AppendLine(",CAST(0 AS BIT) isExchange,CAST(0 AS BIT) IsReturnInvoice");
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A");
                    sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceiptGoods B ON A.UnknownPuReceiptID = B.UnknownPuReceiptID");
                    sbSql.AppendLine("INNER JOIN [" + ReturnData + "] C ON B.Barcode = C.BarCode");
                    sbSql.AppendLine("WHERE A.UnknownPuReceiptID = @UnknownPuReceiptID");
                    sbSql.AppendLine("SELECT B.LogisticsName ReturnLogisticsName,A.ExpressNo ReturnExpressNo,CAST(0 AS INT) ReturnPostFee,CAST('买家承担' AS VARCHAR(20))PostFeeBears");
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A");
                    sbSql.AppendLine("LEFT JOIN KS2_Logistics B ON A.LogisticsID = B.LogisticsID");
                    sbSql.AppendLine("WHERE A.UnknownPuReceiptID=@UnknownPuReceiptID");
                    sbSql.AppendLine("SELECT A.Warehouse_No,A.Customer_ID");
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A");
                    sbSql.AppendLine("WHERE A.UnknownPuReceiptID= @UnknownPuReceiptID");
                    using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                        DataSet dsData = db.ExecuteDataSet(cmd);
                        dsData.Tables[0].TableName = "RetailOrderData";
                        dsData.Tables[1].TableName = "ReturnInfo";
                        // The third set is reshaped into a ReturnCompany table of ID/Data rows
                        // keyed WAREHOUSE_NO and CUSTOMER_ID, which replaces it in dsData. Rows[0]
                        // requires the bill to exist; if it does not, the index throws and the
                        // catch block logs and rethrows.
                        DataTable dta = new DataTable();
                        dta.TableName = "ReturnCompany";
                        dta.Columns.Add("ID");
                        dta.Columns.Add("Data");
                        DataRow drWarehouse = dta.NewRow();
                        drWarehouse["ID"] = "WAREHOUSE_NO";
                        drWarehouse["Data"] = dsData.Tables[2].Rows[0]["Warehouse_No"];
                        dta.Rows.Add(drWarehouse);
                        DataRow drCustomer = dta.NewRow();
                        drCustomer["ID"] = "CUSTOMER_ID";
                        drCustomer["Data"] = dsData.Tables[2].Rows[0]["Customer_ID"];
                        dta.Rows.Add(drCustomer);
                        dsData.Tables.Remove(dsData.Tables[2]);
                        dsData.Tables.Add(dta);
                        // The return notice is created through its own call before the transaction
                        // below opens. If the link does not commit, the finally block deletes it.
                        renoticeID = new KS2_RetailOrderProcess().ReturnRetailOrder(dsData, userNo);
                    }

                }
                else
                {
                    sbSql.Length = 0;
                    // The reused RenoticeID comes from the same TOP(1) open apply tested above.
                    // ExecuteScalar returns the first column of the first joined row.
                    sbSql.AppendLine("SELECT A.RenoticeID");
                    sbSql.AppendLine("FROM KS2_RenoticeApply A ");
                    sbSql.AppendLine("INNER JOIN KS2_RenoticeApplyGoods B ON A.RenoticeApplyID = B.RenoticeApplyID");
                    sbSql.AppendLine("WHERE 1=1");
                    sbSql.AppendLine("AND A.RenoticeApplyID =(SELECT TOP(1) RenoticeApplyID FROM KS2_RenoticeApply WHERE RetailOrderID=@RetailOrderID AND [Status]=0)");

                    using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        renoticeID = ConvertService.ConvertToString(cmd.ExecuteScalar());
                    }
                }
                string puReceiptID = string.Empty;
                sbSql.Length = 0;
                // PureceiptID is the warehouse receipt that AgreeStockIn recorded on the bill. The
                // price update below works on that receipt's PuReceiptSSGoods rows.
                sbSql.AppendLine("SELECT TOP(1) PureceiptID FROM KS2_UnknownPuReceipt WHERE UnknownPuReceiptID =@UnknownPuReceiptID");
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                    puReceiptID = ConvertService.ConvertToString(cmd.ExecuteScalar());

                }
                //生成收退货商品行专列表（包含各个尺码）
                string tempColTable = DatabaseService.NewTempTableName();
                string tempRowTable = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                // tempColTable takes the receipt's PuReceiptSSDetail rows with their size columns.
                // p_GetColDataFromSize fills tempRowTable from it, and the price update reads that
                // table by Goods_No, ColorID, Long, Size and PuReceiptSSGoodsID.
                sbSql.AppendLine("SELECT B.PureceiptID,B.PuReceiptSSGoodsID,B.Goods_No,C.ColorID,C.Long," + sSizes);
                sbSql.AppendLine("INTO [" + tempColTable + "]");
                sbSql.AppendLine("FROM PuReceipt A ");
                sbSql.AppendLine("INNER JOIN PuReceiptSSGoods B ON A.PureceiptID = B.PureceiptID");
                sbSql.AppendLine("INNER JOIN PuReceiptSSDetail C ON B.PuReceiptSSGoodsID = C.PuReceiptSSGoodsID");
                sbSql.AppendLine("WHERE A.PureceiptID=@PureceiptID");
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "PureceiptID", DbType.AnsiString, puReceiptID);
                    cmd.ExecuteNonQuery();
                }
                sbSql.Length = 0;
                sbSql.AppendFormat("exec p_GetColDataFromSize '{0}','{1}'", tempColTable, tempRowTable);
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }



                // Only the four updates below are inside the transaction. The temp tables, and in
                // the replace case the new return notice, were made before it; the notice is
                // handled by the finally block instead.
                tran = conn.BeginTransaction();
                #region //改变预通知单的状态
                sbSql.Length = 0;
                // In both cases this needs a Status 0 apply of the order carrying renoticeID. The
                // guard on Status 0 also means that a second link for the same apply changes no
                // row and stops here.
                sbSql.AppendLine(" UPDATE KS2_RenoticeApply SET [Status] = 1 WHERE RetailOrderID = @RetailOrderID AND RenoticeID =@RenoticeID AND [Status] =0");
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    int changed = cmd.ExecuteNonQuery();
                    if (changed == 0)
                    {
                        // Rolling back and returning leaves isCommitted false, so the finally
                        // block deletes any notice made in this call.
                        tran.Rollback();
                        result.Code = -1;
                        result.Result = "修改申请单状态失败，请检查！";
                        return result;
                    }
                }
                #endregion
                #region //改变三无商品收退货单的状态
                sbSql.Length = 0;
                // Only StatusID 2 moves to 5. A bill in another state stops the link, and the
                // apply update above is rolled back with it.
                sbSql.AppendLine("UPDATE KS2_UnknownPuReceipt SET RenoticeID =@RenoticeID,StatusID = 5");
                sbSql.AppendLine("WHERE StatusID = 2 AND UnknownPuReceiptID =@UnknownPuReceiptID");
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                    int changed = cmd.ExecuteNonQuery();
                    if (changed == 0)
                    {
                        tran.Rollback();
                        result.Code = -1;
                        result.Result = "当前三无商品收退货单不是已入库状态，请检查！";
                        return result;
                    }
                }
                #endregion
                #region//修改收退货单
                sbSql.Length = 0;
                // Customer_ID comes from KS2_Customer through the order's KSCustomer_ID. Both
                // joins are INNER, so an order with no matching customer updates nothing and the
                // receipt is reported as missing.
                sbSql.AppendLine("UPDATE PuReceipt SET RenoticeID =@RenoticeID,RetailOrderID = B.RetailOrderID,Customer_ID = C.Customer_ID");
                sbSql.AppendLine("FROM PuReceipt A ");
                sbSql.AppendLine("INNER JOIN KS2_RetailOrder B ON B.RetailOrderID = @RetailOrderID");
                sbSql.AppendLine("INNER JOIN KS2_Customer C ON B.KSCustomer_ID = C.KSCustomer_ID");
                sbSql.AppendLine("WHERE PureceiptID = @PureceiptID");
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "PureceiptID", DbType.AnsiString, puReceiptID);
                    int changed = cmd.ExecuteNonQuery();
                    if (changed == 0)
                    {
                        tran.Rollback();
                        result.Code = -1;
                        result.Result = string.Format("收退货单号【{0}】不存在，请检查！", puReceiptID);
                        return result;
                    }
                }
                sbSql.Length = 0;
                // Supplier-return prices are reset to the order's discount price per goods,
                // colour, long and size; a line the order lacks keeps its price. Zero rows
                // updated rolls everything back.
                sbSql.AppendLine("UPDATE PuReceiptSSGoods SET BalancePrice = ISNULL(C.DiscountPrice, A.BalancePrice)");
                sbSql.AppendLine("FROM PuReceiptSSGoods A");
                sbSql.AppendLine("INNER JOIN [" + tempRowTable + "] B ON A.PuReceiptSSGoodsID = B.PuReceiptSSGoodsID");
                sbSql.AppendLine("LEFT JOIN KS2_RetailOrderGoods C ON B.Goods_No = C.Goods_No AND B.ColorID = C.ColorID AND B.Long = C.Long AND B.[Size] = C.[Size] AND C.RetailOrderID = @RetailOrderID");
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    int changed = cmd.ExecuteNonQuery();
                    // The count includes rows whose price is set to its old value. A -1 result
                    // here therefore means the receipt has no PuReceiptSSGoods row found in
                    // tempRowTable.
                    if (changed == 0)
                    {
                        tran.Rollback();
                        result.Code = -1;
                        result.Result = string.Format("更新收退货单价格失败，请检查！", puReceiptID);
                        return result;
                    }
                }
                
                #endregion
                // isCommitted is set only after Commit returns, so a failure inside Commit still
                // lets the finally block delete a new notice.
                tran.Commit();
                isCommitted = true;

                return result;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(RelateRetailOrder)", ex, sbSql.ToString());
                if (tran != null)
                    tran.Rollback();
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
                // A notice is deleted only when this call created it (isReplace), the link did not
                // commit and an ID came back. The delete runs after conn is closed, through its
                // own call.
                if (isReplace && !isCommitted && !string.IsNullOrEmpty(renoticeID))
                {
                    new KS2_RetailOrderProcess().DeleteReturnNotice(renoticeID);
                }
            }
        }

        /// <summary>
        /// Builds a temp table of the quantity still returnable for each line of a retail order and
        /// returns its name. It reads the order's Renotice detail, spreads sizes into rows, ties
        /// them to order lines through KS2_ReturnRenotice and barcodes, and then sums signed
        /// quantities per order line. The tables live on conn, so the caller must read them there;
        /// the commands carry no transaction.
        /// </summary>
        public string GetReturnData(Database db, DbConnection conn, string retailOrderID)
        {

            StringBuilder sbSql = new StringBuilder();
            DbCommand cmd = null;
            try
            {
                // The query groups by notice, order, goods, colour and long, so the size list
                // returned here must be aggregate expressions over C's size columns.
                string DetailSizes = Torvoza.Common.Dal.Commons.GetListSizeString(0, "C.", true, true);
                string rowTable = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT A.RenoticeID,A.RetailOrderID,B.Goods_No, C.ColorID, C.Long, " + DetailSizes);
                sbSql.AppendLine(" INTO [" + rowTable + "]");
                sbSql.AppendLine(" FROM Renotice A INNER JOIN RenoticeGoods B ON A.RenoticeID = B.RenoticeID");
                sbSql.AppendLine("                 INNER JOIN RenoticeDetail C ON B.RenoticeGoodsID = C.RenoticeGoodsID");
                sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                sbSql.AppendLine(" GROUP BY  A.RenoticeID,A.RetailOrderID,B.Goods_No,C.ColorID,C.Long");

                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }



                //行转列
                string colTable = Torvoza.Common.Dal.Commons.ConvertSizeRowToCol(db, conn, rowTable);


                string returnData = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT A.RetailOrderID,A.Goods_No,A.ColorID, A.Long,A.[Size]");
                // Quantity comes from KS2_ReturnRenotice when that row has an EOrderGoodsID, and
                // from the notice detail otherwise. Because KR joins on BC.BarCode, a detail row
                // whose goods, colour, long and size have no BarCode row gets no row here, despite
                // the LEFT JOIN.
                sbSql.AppendLine(",ISNULL(CASE WHEN KR.EOrderGoodsID IS NULL THEN A.Quantity ELSE KR.Quantity END,0) AS Quantity,KR.EOrderGoodsID AS EOrderGoodsID");
                sbSql.AppendLine("INTO [" + returnData + "]");
                sbSql.AppendLine("FROM [" + colTable + "] A ");
                sbSql.AppendLine("LEFT JOIN BarCode BC ON A.Goods_No=BC.Goods_No AND A.ColorID=BC.ColorID AND A.Long=BC.Long AND A.[Size]=BC.[Size]");
                sbSql.AppendLine("INNER JOIN KS2_ReturnRenotice KR ON A.RenoticeID=KR.RenoticeID AND KR.BarCode=BC.BarCode");
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
                string order = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT RetailOrderID,A.AutoID AS EOrderGoodsID,Goods_No, ColorID, Long, Size, Quantity ");
                sbSql.AppendLine("INTO [" + order + "]");
                sbSql.AppendLine("       FROM KS2_RetailOrderGoods A ");
                sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                // Rows still without an order line ID take the AutoID of the order line with the
                // same goods, colour, long and size.
                sbSql.AppendLine("UPDATE [" + returnData + "] SET EOrderGoodsID=B.EOrderGoodsID");
                sbSql.AppendLine("FROM [" + returnData + "] A");
                sbSql.AppendLine("INNER JOIN [" + order + "] B ON A.RetailOrderID=B.RetailOrderID AND A.Goods_No=B.Goods_No");
                sbSql.AppendLine("AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
                sbSql.AppendLine("WHERE A.EOrderGoodsID IS NULL");
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }


                

                //计算剩余待退货数量
                string temp = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                // The union sums signed quantities per order line: ordered quantity (+), quantity
                // returned by notices (−), lines of Status 2 applies that have a Renotice (+),
                // customer return notices (−), applies without RenoticeID and not in Status 2 (−),
                // and Status 1 applies with a RenoticeID (−). Example: ordered 3, a notice return
                // of 1 and one open apply of 1 leave 1.
                sbSql.AppendLine("SELECT A.RetailOrderID,A.EOrderGoodsID,A.Goods_No, A.ColorID, A.Long, A.Size, SUM(A.Quantity) AS Quantity");
                // BarCode and DiscountPrice are looked up by the order line ID. A group with no
                // order line gets '' and 0, so RelateRetailOrder's barcode joins cannot match it.
                sbSql.AppendLine("       ,Isnull((SELECT MAX(BarCode) FROM KS2_RetailOrderGoods K WHERE K.AutoID = A.EOrderGoodsID), '') AS BarCode ");
                sbSql.AppendLine("       ,Isnull((SELECT MAX(DiscountPrice) FROM KS2_RetailOrderGoods K WHERE K.AutoID = A.EOrderGoodsID), 0) AS DiscountPrice ");
                sbSql.AppendLine("INTO [" + temp + "]");
                sbSql.AppendLine(" FROM (");
                sbSql.AppendLine("       SELECT RetailOrderID,EOrderGoodsID,Goods_No, ColorID, Long, Size, Quantity ");
                sbSql.AppendLine("      FROM [" + order + "]");
                sbSql.AppendLine("       UNION ALL");
                sbSql.AppendLine("       SELECT RetailOrderID,EOrderGoodsID,Goods_No, ColorID, Long, Size, - Quantity");
                sbSql.AppendLine("       FROM [" + returnData + "]");
                sbSql.AppendLine("       UNION ALL");
                sbSql.AppendLine("       select ra.RetailOrderID,rag.KSAutoID,rag.Goods_No,rag.ColorID,rag.Long,rag.Size,rag.Quantity");
                sbSql.AppendLine("       from KS2_RenoticeApply ra");
                sbSql.AppendLine("       INNER JOIN Renotice ROT ON ra.RenoticeID = ROT.RenoticeID  ");//退货单
                sbSql.AppendLine("       left join KS2_RenoticeApplyGoods rag on ra.RenoticeApplyID = rag.RenoticeApplyID  ");
                sbSql.AppendLine("       where ra.RetailOrderID = @RetailOrderID and ra.[Status]= 2 and isnull(ra.RenoticeID,'')<>''");
                sbSql.AppendLine("       UNION ALL");
                sbSql.AppendLine("       SELECT A.RetailOrderID,B.EOrderGoodsID,B.Goods_No, B.ColorID, B.Long, B.Size, - Quantity");
                sbSql.AppendLine("       FROM KS2_CustomerReNotice A ");
                sbSql.AppendLine("       INNER JOIN KS2_CustomerReNoticeGoods B ON A.CustomerReNoticeID=B.CustomerReNoticeID");
                sbSql.AppendLine("       WHERE A.RetailOrderID = @RetailOrderID");
                sbSql.AppendLine("       UNION ALL");
                sbSql.AppendLine("       SELECT A.RetailOrderID,B.KSAutoID,B.Goods_No, B.ColorID, B.Long, B.Size, - Quantity");
                sbSql.AppendLine("       FROM KS2_RenoticeApply A  ");
                sbSql.AppendLine("       INNER JOIN KS2_RenoticeApplyGoods B ON A.RenoticeApplyID=B.RenoticeApplyID");
                sbSql.AppendLine("       WHERE A.RetailOrderID = @RetailOrderID and isnull(A.RenoticeID,'')='' and A.[Status] <> 2 ");
                sbSql.AppendLine("       UNION ALL");
                sbSql.AppendLine("       SELECT A.RetailOrderID,B.KSAutoID,B.Goods_No, B.ColorID, B.Long, B.Size, - Quantity");
                sbSql.AppendLine("       FROM KS2_RenoticeApply A  ");
                sbSql.AppendLine("       INNER JOIN KS2_RenoticeApplyGoods B ON A.RenoticeApplyID=B.RenoticeApplyID");
                sbSql.AppendLine("       WHERE A.RetailOrderID = @RetailOrderID and A.[Status]=1 AND isnull(A.RenoticeID,'')<>''");
                sbSql.AppendLine("      ) A ");
                sbSql.AppendLine(" GROUP BY A.RetailOrderID,A.EOrderGoodsID,A.Goods_No, A.ColorID, A.Long, A.Size");
                sbSql.AppendLine(" ORDER BY A.RetailOrderID,A.EOrderGoodsID,A.Goods_No, A.ColorID, A.Long, A.Size");
                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    cmd.ExecuteNonQuery();

                    // The returned name refers to a temp table on conn; the order and returnData
                    // tables are left there as well.
                    return temp;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(GetReturnData)", ex, sbSql.ToString());
                throw ex;
            }
        }

        #endregion

        #region 零售退货打印
        /// <summary>
        /// 零售退货打印
        /// </summary>
        public ResultDataSet GetExpreePrintData(string unknownPuReceiptID, string userNo)
        {
            // Returns print data as two tables related on the bill number. KS2_Print holds header
            // rows grouped per bill, with express number, sender, receiver, total fee and
            // quantity. KS2_PrintGoods holds the bill's goods joined to Goods attributes. An empty
            // unknownPuReceiptID adds no filter, so every bill is returned.
            ResultDataSet result = new ResultDataSet();
            Database db = DatabaseService.NewDatabase();

            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Length = 0;
                    // The express number is ReturnExpressNo unless that is empty, in which case it
                    // is the WaybillCode from KS2_UnknownPuReceiptExpressEBill. The GROUP BY
                    // repeats this CASE, because a grouped query can select the expression only if
                    // it groups by the same expression.
                    sbSql.AppendLine("SELECT CASE WHEN ISNULL(A.ReturnExpressNo, '') = '' THEN keb.WaybillCode ELSE A.ReturnExpressNo END AS 快递单,keb.ShortAddress 大头笔信息,A.ReturnLogisticsID 物流公司编号,A.UnknownPuReceiptID 三无商品收退货单号");
                    sbSql.AppendLine("       ,A.DeliveryState 省份 ,A.DeliveryCity 城市,A.DeliveryDistrict 区县,A.DeliveryAddress 收件人详细地址,KC.SendPhone 寄件人电话,KC.SendMobile 寄件人手机,KC.SendAddress 寄件人地址");
                    sbSql.AppendLine("       ,KC.SendPerson 寄件人姓名,KC.SendZip 寄件人邮箱,A.Remark 备注,KC.SellerNo,a.Phone 收件人手机,A.DeliveryName 收件人姓名,SUM(B.TotalFee) 金额,ISNULL(SUM(B.Quantity),0) 订单数量");
                    sbSql.AppendLine("FROM KS2_UnknownPuReceipt A");
                    // The INNER JOIN to the lines means a bill with no lines has no header row.
                    sbSql.AppendLine("INNER JOIN KS2_UnknownPuReceiptGoods B ON A.UnknownPuReceiptID=B.UnknownPuReceiptID");
                    // Sender details come from one KS2_Customer row with PlatformID 1, joined to
                    // every bill by a constant condition. With no such row, those columns are
                    // NULL.
                    sbSql.AppendLine("LEFT JOIN (SELECT TOP(1) * FROM  KS2_Customer WHERE PlatformID=1) KC ON KC.PlatformID=1");
                    sbSql.AppendLine("LEFT JOIN KS2_UnknownPuReceiptExpressEBill keb ON a.UnknownPuReceiptID=keb.UnknownPuReceiptID");
                    sbSql.AppendLine("WHERE 2=2");
                    if(!string.IsNullOrEmpty(unknownPuReceiptID))
                    {
                        sbSql.AppendLine("AND A.UnknownPuReceiptID = @UnknownPuReceiptID");
                    }
                    sbSql.AppendLine("GROUP BY CASE WHEN ISNULL(A.ReturnExpressNo, '') = '' THEN keb.WaybillCode ELSE A.ReturnExpressNo END ,keb.ShortAddress,A.ReturnLogisticsID ,A.UnknownPuReceiptID ");
                    sbSql.AppendLine("       ,A.DeliveryState ,A.DeliveryCity,A.DeliveryDistrict ,A.DeliveryAddress ,KC.SendPhone ,KC.SendMobile ,KC.SendAddress ");
                    sbSql.AppendLine("       ,KC.SendPerson ,KC.SendZip ,A.Remark ,KC.SellerNo,a.Phone ,A.DeliveryName ");


                    sbSql.AppendLine("SELECT A.UnknownPuReceiptID");
                    sbSql.AppendLine("    , A.Goods_No");
                    sbSql.AppendLine("    , A.BarCode");
                    sbSql.AppendLine("    , SUM(A.Quantity) Quantity");
                    sbSql.AppendLine("    , A.Long");
                    sbSql.AppendLine("    , A.ColorID");
                    sbSql.AppendLine("    , (SELECT TOP(1) CA.Color FROM vGoodsColor CA WITH(NOLOCK) WHERE CA.ColorID = A.ColorID) Color");
                    sbSql.AppendLine("    , A.Size");
                    sbSql.AppendLine("    , A.UnitPrice");
                    // #TB is a session temp table, read by the next SELECT in the same batch. It
                    // sums quantity over lines that share bill, goods, barcode, long, colour, size
                    // and unit price, and takes the colour text from vGoodsColor.
                    sbSql.AppendLine(" INTO #TB");
                    sbSql.AppendLine(" FROM KS2_UnknownPuReceiptGoods A WITH(NOLOCK) ");
                    sbSql.AppendLine(" WHERE 1 = 1");
                    if(!string.IsNullOrEmpty(unknownPuReceiptID))
                    {
                        sbSql.AppendLine("AND A.UnknownPuReceiptID = @UnknownPuReceiptID");
                    }
                    sbSql.AppendLine(" GROUP BY A.UnknownPuReceiptID, A.Goods_No, A.BarCode, A.Long, A.ColorID, A.Size, A.UnitPrice");
                    
                    sbSql.AppendLine("SELECT A.UnknownPuReceiptID 三无商品收退货单号, A.Goods_No 货号,g.Goods_Name 货品名称, A.BarCode 条形码");
                    sbSql.AppendLine(",A.Quantity 数量, A.Long 内长, A.ColorID 颜色编号, A.Color 颜色说明, A.Size 尺码, A.UnitPrice 售价");
                    sbSql.AppendLine("       ,g.Year 年份,g.Range 系列,g.Season 季节,g.Unit 单位,g.Category 类别,g.Brand 品牌,g.Pattern 款型");
                    sbSql.AppendLine("       ,g.Material 面料,g.Authorisation 授权,g.NewOld 上货日期,g.Sex 性别,g.Size_class 尺码类别,g.Input_Date 录入日期,g.UnitPrice 吊牌价");
                    sbSql.AppendLine("       ,g.Material1 面料1,g.Material2 面料2,g.Material3 面料3,g.ProducingArea 产地,g.ExecuteStandard 执行标准,g.InsideMaterial 里料成分,g.FillMaterial 填充成分");
                    sbSql.AppendLine("       ,g.Reserve1 折扣类别,g.Reserve2 换货类别,g.Reserve3 保留字段3,g.Reserve4 保留字段4");
                    sbSql.AppendLine("       ,g.helpremember 助记码,g.manufacturer 厂家编号,g.supply_no 供应商,g.goodsremark 货品备注");
                    sbSql.AppendLine("       ,g.wholesaleprice 进货价,g.dpprice2 吊牌价2,g.dpprice3 吊牌价3,g.dpprice4 吊牌价4");
                    sbSql.AppendLine("       ,g.dpprice5 吊牌价5,g.dpprice6 吊牌价6,g.dpprice7 吊牌价7,g.dpprice8 吊牌价8");
                    sbSql.AppendLine("       ,g.dpprice9 吊牌价9,g.dpprice10 吊牌价10,g.dpprice11 吊牌价11,g.dpprice12 吊牌价12");
                    sbSql.AppendLine("       ,g.TaxRate 货品税率,g.Property 货品属性,g.XingZhi 货品性质,g.Definition1 自定义字段1");
                    sbSql.AppendLine("       ,g.Definition2 自定义字段2,g.Definition3 自定义字段3,g.Definition4 自定义字段4,g.Definition5 自定义字段5");
                    sbSql.AppendLine("       ,g.Definition6 自定义字段6,g.Definition7 自定义字段7,g.Definition8 自定义字段8,g.Category2 二级类别");
                    sbSql.AppendLine("       ,g.GoodsDate 货期,g.Designer 设计师,g.SafeCategory 安全类别,g.DpPart 吊牌成份");
                    sbSql.AppendLine("       ,g.SizeTypeID 号型");

                    sbSql.AppendLine(" FROM #TB A");
                    sbSql.AppendLine(" LEFT JOIN Goods g ON A.Goods_No = g.Goods_No");
                    sbSql.AppendLine(" WHERE 1 = 1");
                    if(!string.IsNullOrEmpty(unknownPuReceiptID))
                    {
                        sbSql.AppendLine(" AND A.UnknownPuReceiptID = @UnknownPuReceiptID");
                    }
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        
                        cmd.Connection = conn;
                        if(!string.IsNullOrEmpty(unknownPuReceiptID))
                        {
                            db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                        }
                        DataSet ds = db.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "KS2_Print";
                        ds.Tables[1].TableName = "KS2_PrintGoods";
                        // Relations.Add with two columns also creates, by default, a unique
                        // constraint on the parent column and a foreign key on the child. The
                        // header set must therefore hold one row per bill number and cover every
                        // bill in the goods set, or the call throws.
                        ds.Relations.Add(ds.Tables[0].Columns["三无商品收退货单号"], ds.Tables[1].Columns["三无商品收退货单号"]);
                        result.Result = ds;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(GetExpreePrintData)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 修改退货快递公司
        /// <summary>
        /// 修改退货快递公司
        /// </summary>
        public Result UpdateReturnLogistics(string unknownPuReceiptID, string logistics)
        {
            // Sets the return logistics company of one bill with no status condition. An unknown
            // ID changes nothing and still returns an empty Result.
            Result result = new Result();
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Length = 0;
                    sbSql.AppendLine("UPDATE KS2_UnknownPuReceipt SET ReturnLogisticsID = @ReturnLogisticsID");
                    sbSql.AppendLine("WHERE UnknownPuReceiptID =@UnknownPuReceiptID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                        db.AddInParameter(cmd, "ReturnLogisticsID", DbType.AnsiString, logistics);
                        cmd.ExecuteNonQuery();
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(UpdateReturnLogistics)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 修改打印信息
        /// <summary>
        /// Copies return logistics and express number from the rows of ds.Tables[0]
        /// (UnknownPuReceiptID, LogisticsID, ExpressNo) onto bills in StatusID 3 and moves those
        /// bills to 4. Bills in other states are skipped, and Code is -1 only when no row changed.
        /// Example: three rows, two of them for bills in StatusID 3, update two bills and return
        /// Code 0.
        /// </summary>
        public ResultString ModifyPrintInfo(DataSet ds, string userNo)
        {
            ResultString result = new ResultString();
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            result.Code = 0;
            result.Result = string.Empty;
            try
            {
                conn = db.CreateConnection();
                conn.Open();
                // The temp table is built on conn, which the update must run on; the finally block
                // closes the connection.
                string logisticTable = DatabaseService.DataTableToSqlTmpTable(db, conn, ds.Tables[0]);
                sbSql.Length = 0;
                sbSql.AppendLine("UPDATE A SET ReturnLogisticsID = B.LogisticsID,ReturnExpressNo =B.ExpressNo,StatusID = 4");
                sbSql.AppendLine("FROM KS2_UnknownPuReceipt A");
                sbSql.AppendLine("INNER JOIN [" + logisticTable + "] B ON A.UnknownPuReceiptID =B.UnknownPuReceiptID");
                sbSql.AppendLine("WHERE StatusID = 3");
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    int iChanged = cmd.ExecuteNonQuery();
                    if (iChanged == 0)
                    {
                        result.Code = -1;
                        result.Result = "更新打印信息失败，请检查";
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceipt(ModifyPrintInfo)", ex, sbSql.ToString());
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
            return result;
        }
        #endregion

        #region 查询顺丰快递电子面单配置信息
        /// <summary>
        /// 查询顺丰快递电子面单配置信息
        /// </summary>
        /// <param name="unknownPuReceiptDt">三无商品退换货管理表</param>
        public DataTable SelectSFConfigInfo(DataTable unknownPuReceiptDt)
        {
            // Collects seven named options for each bill in unknownPuReceiptDt, which needs an
            // UnknownPuReceiptID column. Rows of Type '1' come from the bill's warehouse entries
            // in ChannelOptions and rows of Type '2' from its customer entries, with blank Data
            // excluded. These rows are then turned into one row per bill, with one column per
            // option.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                DataTable dtTmpSFConfig;
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tmpTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, unknownPuReceiptDt);

                    sbSql.Clear();
                    sbSql.AppendLine("SELECT a.UnknownPuReceiptID,b.Data,b.Name,'1' [Type] FROM KS2_UnknownPuReceipt a ");
                    sbSql.AppendLine("INNER JOIN " + tmpTableName + " c ON a.UnknownPuReceiptID=c.UnknownPuReceiptID");
                    // The Warehouse branch joins ChannelOptions on Warehouse_No, the Customer
                    // branch on the receipt's Customer_ID.
                    sbSql.AppendLine("LEFT JOIN ChannelOptions b on a.Warehouse_No = b.ChannelID and  b.OptionType = 'Warehouse'");
                    // The WHERE on b.Name also drops bills that have no option rows, so such a
                    // bill gets no row in the result, despite the LEFT JOIN.
                    sbSql.AppendLine("WHERE b.Name in ('IsUseAloneSFConfig','SFUrl','AccessCode','CheckWork','CustID','ExpressType','CodBank')");
                    sbSql.AppendLine("AND ISNULL(b.Data,'')<>''");

                    sbSql.AppendLine("UNION ALL");

                    sbSql.AppendLine("SELECT a.UnknownPuReceiptID,b.Data,b.Name,'2' [Type] FROM KS2_UnknownPuReceipt a ");
                    sbSql.AppendLine("INNER JOIN " + tmpTableName + " c ON a.UnknownPuReceiptID=c.UnknownPuReceiptID");
                    sbSql.AppendLine("LEFT JOIN ChannelOptions b on a.Customer_ID = b.ChannelID and  b.OptionType = 'Customer'");
                    sbSql.AppendLine("WHERE b.Name in ('IsUseAloneSFConfig','SFUrl','AccessCode','CheckWork','CustID','ExpressType','CodBank')");
                    sbSql.AppendLine("AND ISNULL(b.Data,'')<>''");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        dtTmpSFConfig = db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
                // The columns are added without a type, so they default to string.
                // UnknownPuReceiptID is filled from each group's key.
                DataTable dtRetSFConfig = new DataTable();
                dtRetSFConfig.Columns.Add("IsUseAloneSFConfig");
                dtRetSFConfig.Columns.Add("SFUrl");
                dtRetSFConfig.Columns.Add("AccessCode");
                dtRetSFConfig.Columns.Add("CheckWork");
                dtRetSFConfig.Columns.Add("CustID");
                dtRetSFConfig.Columns.Add("ExpressType");
                dtRetSFConfig.Columns.Add("CodBank");
                dtRetSFConfig.Columns.Add("UnknownPuReceiptID");

                // Groups the option rows by bill, and each group becomes one output row.
                var orderSFInfo = from r in dtTmpSFConfig.AsEnumerable()
                                  group r by r["UnknownPuReceiptID"] into s
                                  select s;

                foreach (var i in orderSFInfo)
                {
                    DataRow drTemp = dtRetSFConfig.NewRow();
                    drTemp["UnknownPuReceiptID"] = i.Key;

                    // The second OrderBy replaces the first as the sort, so rows are ordered by
                    // Type alone, '1' before '2', and FirstOrDefault then prefers the warehouse
                    // value. Example: warehouse SFUrl "a" and customer SFUrl "b" give "a"; with
                    // only the customer row the result is "b".
                    List<DataRow> ltData = i.OrderBy(s => s["UnknownPuReceiptID"]).OrderBy(s => s["Type"]).ToList();
                    // An option with no non-empty row makes FirstOrDefault return null, and the ?.
                    // operator passes that null on as the column value.
                    drTemp["IsUseAloneSFConfig"] = ltData.FirstOrDefault(s => CustomConvert.ToString(s["Name"]) == "IsUseAloneSFConfig"
                                                                    && !string.IsNullOrEmpty(CustomConvert.ToString(s["Data"])))?["Data"];
                    drTemp["SFUrl"] = ltData.FirstOrDefault(s => CustomConvert.ToString(s["Name"]) == "SFUrl"
                                                                    && !string.IsNullOrEmpty(CustomConvert.ToString(s["Data"])))?["Data"];
                    drTemp["AccessCode"] = ltData.FirstOrDefault(s => CustomConvert.ToString(s["Name"]) == "AccessCode"
                                                                    && !string.IsNullOrEmpty(CustomConvert.ToString(s["Data"])))?["Data"];
                    drTemp["CheckWork"] = ltData.FirstOrDefault(s => CustomConvert.ToString(s["Name"]) == "CheckWork"
                                                                    && !string.IsNullOrEmpty(CustomConvert.ToString(s["Data"])))?["Data"];
                    drTemp["CustID"] = ltData.FirstOrDefault(s => CustomConvert.ToString(s["Name"]) == "CustID"
                                                                    && !string.IsNullOrEmpty(CustomConvert.ToString(s["Data"])))?["Data"];
                    drTemp["ExpressType"] = ltData.FirstOrDefault(s => CustomConvert.ToString(s["Name"]) == "ExpressType"
                                                                    && !string.IsNullOrEmpty(CustomConvert.ToString(s["Data"])))?["Data"];
                    drTemp["CodBank"] = ltData.FirstOrDefault(s => CustomConvert.ToString(s["Name"]) == "CodBank"
                                                                    && !string.IsNullOrEmpty(CustomConvert.ToString(s["Data"])))?["Data"];
                    dtRetSFConfig.Rows.Add(drTemp);
                }
                return dtRetSFConfig;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion


    }
}
