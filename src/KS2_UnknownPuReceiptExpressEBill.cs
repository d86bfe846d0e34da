/*
 * Reads and writes the express bill records kept for unknown returned parcels, using the
 * Enterprise Library Database wrapper with one new connection per call. Save inserts a bill row
 * with either four or nine parameterised columns, and GetExpressEBillByUnknownPuReceiptID reads
 * the stored rows for one receipt back. GetNoExpressUnknownPuReceipt narrows a caller's ID table
 * to receipts still lacking a bill row. SelectByUnknownPuReceiptID and
 * SFSelectByUnknownPuReceiptID assemble recipient, sender and logistics fields for printing, and
 * GetCaiNiaoPrintParameter joins saved bill rows with per-customer credentials. The batch methods
 * copy the input DataTable into a temporary SQL table and join against it, and every method logs
 * the failing SQL text before rethrowing.
 */
using System;
using System.Text;
using System.Data;
using Torvoza.DataTableEx;
using Torvoza.Kingshop.Commons;
using Torvoza.Common.Dal;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using System.Data.Common;
using Torvoza.Kingshop.Dal.KSCustomer;
using Torvoza.Kingshop.Dal.Tool;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 未知件打印快递单数据层
    /// </summary>
    public class KS2_UnknownPuReceiptExpressEBill
    {
        #region 新增未知件打印快递单信息
        /// <summary>
        /// 功能说明：用于保存未知件快递单基本数据
        /// </summary>
        public void Save(string UnknownPuReceiptID, string WaybillCode, string ShortAddress, string Feature)
        {
            // A fresh Database is obtained on each call, so the class keeps no fields and
            // instances share no state.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                // Placeholders such as @WaybillCode are bound by the AddInParameter calls below,
                // whose names omit the @ prefix.
                sb.AppendLine("INSERT INTO KS2_UnknownPuReceiptExpressEBill (UnknownPuReceiptID,WaybillCode,ShortAddress,Feature)");
                sb.AppendLine("VALUES (@UnknownPuReceiptID,@WaybillCode,@ShortAddress,@Feature)");
                // The connection is opened here and attached to the command, so the insert runs on
                // this connection and is closed when the using block ends.
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = connection;
                        // AnsiString sends each value to the provider as non-Unicode text.
                        db.AddInParameter(dbCommand, "UnknownPuReceiptID", DbType.AnsiString, UnknownPuReceiptID);
                        db.AddInParameter(dbCommand, "WaybillCode", DbType.AnsiString, WaybillCode);
                        db.AddInParameter(dbCommand, "ShortAddress", DbType.AnsiString, ShortAddress);
                        db.AddInParameter(dbCommand, "Feature", DbType.AnsiString, Feature);
                        // The affected-row count is not checked; any database error, such as a
                        // constraint violation, reaches the catch below as an exception.
                        dbCommand.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the SQL text is logged, not the parameter values, because the builder holds
                // just the statement.
                Log.Instance.SaveLog("KS2_UnknownPuReceiptExpressEBill(Save)", ex, sb.ToString());
                // The exception is rethrown after logging, so callers still see the failure.
                throw ex;
            }
        }

        /// <summary>
        /// 功能说明：用于保存未知件快递单基本数据
        /// </summary>
        public void Save(string UnknownPuReceiptID, string WaybillCode, string ShortAddress, string Feature, string PrintConfig, string ShippingBranchCode, string ShippingBranchName, string PackageCenterCode, string PackageCenterName)
        {
            // Same flow as the four-column overload, with the print configuration, shipping branch
            // and package centre columns added.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                // These extra columns are the ones GetCaiNiaoPrintParameter reads back from the
                // bill table.
                sb.AppendLine(@"INSERT INTO KS2_UnknownPuReceiptExpressEBill (UnknownPuReceiptID,WaybillCode,ShortAddress,Feature,PrintConfig,ShippingBranchCode,ShippingBranchName,PackageCenterCode,PackageCenterName)");
                sb.AppendLine(@"VALUES (@UnknownPuReceiptID,@WaybillCode,@ShortAddress,@Feature,@PrintConfig,@ShippingBranchCode,@ShippingBranchName,@PackageCenterCode,@PackageCenterName)");
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = connection;
                        db.AddInParameter(dbCommand, "UnknownPuReceiptID", DbType.AnsiString, UnknownPuReceiptID);
                        db.AddInParameter(dbCommand, "WaybillCode", DbType.AnsiString, WaybillCode);
                        db.AddInParameter(dbCommand, "ShortAddress", DbType.AnsiString, ShortAddress);
                        db.AddInParameter(dbCommand, "Feature", DbType.AnsiString, Feature);
                        db.AddInParameter(dbCommand, "PrintConfig", DbType.AnsiString, PrintConfig);
                        db.AddInParameter(dbCommand, "ShippingBranchCode", DbType.AnsiString, ShippingBranchCode);
                        db.AddInParameter(dbCommand, "ShippingBranchName", DbType.AnsiString, ShippingBranchName);
                        db.AddInParameter(dbCommand, "PackageCenterCode", DbType.AnsiString, PackageCenterCode);
                        db.AddInParameter(dbCommand, "PackageCenterName", DbType.AnsiString, PackageCenterName);
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceiptExpressEBill(Save)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        #region 获取未打印快递单的未知件数据
        /// <summary>
        /// 获取未打印快递单的未知件数据
        /// </summary>
        /// <param name="dtUnknownPuReceipt">未知件数据</param>
        /// <returns>未知件数据</returns>
        public DataTable GetNoExpressUnknownPuReceipt(DataTable dtUnknownPuReceipt)
        {
            // Returns the IDs from the input that exist in KS2_UnknownPuReceipt and have no bill
            // row yet; an empty input gives an empty table.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    // Copies the caller's table into a temporary table and returns its name; the
                    // input must have an UnknownPuReceiptID column, since the index and both
                    // queries use it. Later commands run on this same connection, which is why
                    // each command's Connection is set explicitly.
                    string _tmpTUnknownPuReceipt = DatabaseService.DataTableToSqlTmpTable(db, connection, dtUnknownPuReceipt);
                    // The clustered index on UnknownPuReceiptID serves the EXISTS lookups below.
                    // The helper receives sbSql, so the builder is cleared before the next
                    // statement is written.
                    Tool.CreateClusteredIndex(db, connection, sbSql, _tmpTUnknownPuReceipt, "UnknownPuReceiptID");
                    sbSql.Length = 0;
                    // Deletes from the temporary copy, not from the caller's table, the IDs that
                    // already have a bill. Example: with input IDs A, B and C and a bill saved
                    // only for B, the copy keeps A and C.
                    sbSql.AppendLine("DELETE FROM [" + _tmpTUnknownPuReceipt + "]");
                    // NOLOCK reads without shared locks, so a bill row being inserted at the same
                    // moment may or may not be seen.
                    sbSql.AppendLine(@"WHERE EXISTS(SELECT 1 FROM KS2_UnknownPuReceiptExpressEBill CA WITH(NOLOCK) WHERE CA.UnknownPuReceiptID = [" + _tmpTUnknownPuReceipt + "].UnknownPuReceiptID)");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        db.ExecuteNonQuery(dbCommand);
                    }
                    sbSql.Length = 0;
                    // Checking against KS2_UnknownPuReceipt also drops IDs that are not in that
                    // table, and EXISTS returns each receipt once even if the input repeats it.
                    sbSql.AppendLine(@"SELECT A.UnknownPuReceiptID");
                    sbSql.AppendLine(@" FROM KS2_UnknownPuReceipt A WITH(NOLOCK)");
                    sbSql.AppendLine(@" WHERE EXISTS(SELECT 1 FROM [" + _tmpTUnknownPuReceipt + "] CA WHERE CA.UnknownPuReceiptID = A.UnknownPuReceiptID)");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        DataSet dsUnknownPuReceipt = db.ExecuteDataSet(dbCommand);
                        // The table is renamed so callers can find it by name.
                        dsUnknownPuReceipt.Tables[0].TableName = "KS2_UnknownPuReceipt";
                        return dsUnknownPuReceipt.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceiptExpressEBill(DataTable dtUnknownPuReceipt)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 通过未知件获取打印快递单数据
        /// <summary>
        /// 通过未知件获取打印快递单数据
        /// </summary>
        /// <param name="dtUnknownPuReceipt">未知件数据</param>
        /// <returns>快递单相关数据</returns>
        public DataTable SelectByUnknownPuReceiptID(DataTable dtUnknownPuReceipt)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    // The temporary table holds the caller's IDs for the join below.
                    string _tmpTUnknownPuReceipt = DatabaseService.DataTableToSqlTmpTable(db, connection, dtUnknownPuReceipt);
                    sbSql.Length = 0;
                    // Recipient fields come from the receipt. Logistics fields come through a LEFT
                    // JOIN, so a receipt with no matching return logistics gets empty CpCode and
                    // ExpressType and null LogisticsID and ProductCode. OrderChannelsType is the
                    // same constant in every row.
                    sbSql.AppendLine(@"SELECT A.UnknownPuReceiptID,A.DeliveryState,A.DeliveryCity,A.DeliveryDistrict,A.DeliveryAddress,A.Phone");
                    sbSql.AppendLine(@",A.DeliveryName,Isnull(B.CpCode,'') CpCode,Isnull(B.ExpressType,'') ExpressType,'TB' OrderChannelsType");
                    // Each sender column comes from its own subquery taking MAX over platform 1
                    // customers whose KS2_EExpressNo option is 'True' or '1'. Because each MAX is
                    // taken separately, SendPerson, SendMobile and SendPhone can come from
                    // different customers when several qualify.
                    sbSql.AppendLine(@",(SELECT MAX(CA.SendPerson)");
                    sbSql.AppendLine(@"   FROM KS2_Customer CA");
                    sbSql.AppendLine(@"  LEFT JOIN KS2_Options CB ON CA.KSCustomer_ID=CB.KSCustomer_ID AND CB.[Key]='KS2_EExpressNo' ");
                    // A customer with no option row gets the ISNULL defaults 'False' and '0', so
                    // it fails both tests and is excluded.
                    sbSql.AppendLine(@"  WHERE CA.PlatformID = 1 AND (ISNULL(CB.Data,'False')='True' OR ISNULL(CB.Data,'0')='1')) SendPerson");
                    sbSql.AppendLine(@",(SELECT MAX(CA.SendMobile)");
                    sbSql.AppendLine(@"   FROM KS2_Customer CA");
                    sbSql.AppendLine(@"  LEFT JOIN KS2_Options CB ON CA.KSCustomer_ID=CB.KSCustomer_ID AND CB.[Key]='KS2_EExpressNo' ");
                    sbSql.AppendLine(@"  WHERE CA.PlatformID = 1 AND (ISNULL(CB.Data,'False')='True' OR ISNULL(CB.Data,'0')='1')) SendMobile");
                    sbSql.AppendLine(@",(SELECT MAX(CA.SendPhone)");
                    sbSql.AppendLine(@"   FROM KS2_Customer CA");
                    sbSql.AppendLine(@"  LEFT JOIN KS2_Options CB ON CA.KSCustomer_ID=CB.KSCustomer_ID AND CB.[Key]='KS2_EExpressNo' ");
                    sbSql.AppendLine(@"  WHERE CA.PlatformID = 1 AND (ISNULL(CB.Data,'False')='True' OR ISNULL(CB.Data,'0')='1')) SendPhone");
                    // The template URL is the MAX over templates for the row's CpCode; it is null
                    // when none match or when the logistics join found nothing.
                    sbSql.AppendLine(@", (SELECT MAX(CA.TemplateUrl) FROM KS2_ExpressEBillTemplate CA WHERE CA.CpCode = B.CpCode) TemplateUrl");
                    sbSql.AppendLine(@",B.LogisticsID,B.ProductCode ");
                    sbSql.AppendLine(@"FROM KS2_UnknownPuReceipt A");
                    // An INNER JOIN, unlike EXISTS, returns a receipt once for each time its ID
                    // appears in the input table.
                    sbSql.AppendLine(@"INNER JOIN [" + _tmpTUnknownPuReceipt + "] K ON A.UnknownPuReceiptID = K.UnknownPuReceiptID ");
                    sbSql.AppendLine(@"LEFT JOIN KS2_Logistics B ON A.ReturnLogisticsID  = B.LogisticsID");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        DataSet dsUnknownPuReceiptExpressEBill = DatabaseService.ExecuteDataSetWithKey(dbCommand);
                        return dsUnknownPuReceiptExpressEBill.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceiptExpressEBill(SelectByUnknownPuReceiptID)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 通过未知件获取打印附件单数据
        /// <summary>
        /// 通过未知件获取打印附件单数据
        /// </summary>
        /// <param name="dtUnknownPuReceipt">未知件数据</param>
        /// <returns>附件单相关数据</returns>
        public DataTable SFSelectByUnknownPuReceiptID(DataTable dtUnknownPuReceipt)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    string _tmpTUnknownPuReceipt = DatabaseService.DataTableToSqlTmpTable(db, connection, dtUnknownPuReceipt);
                    sbSql.Length = 0;
                    // DISTINCT removes the duplicate rows that a repeated ID in the input table
                    // would otherwise produce.
                    sbSql.AppendLine("SELECT DISTINCT A.UnknownPuReceiptID,A.DeliveryName,A.Phone");
                    sbSql.AppendLine(",A.DeliveryState,A.DeliveryCity,A.DeliveryDistrict,A.DeliveryAddress");
                    // These sender columns all come from the same customer row, KC.
                    sbSql.AppendLine(",KC.SendPerson,KC.SendMobile,KC.SendPhone,KC.SendZip,KC.SendAddress");
                    sbSql.AppendLine(@"FROM KS2_UnknownPuReceipt A ");
                    sbSql.AppendLine(@"INNER JOIN " + _tmpTUnknownPuReceipt + " K ON A.UnknownPuReceiptID = K.UnknownPuReceiptID ");
                    // The sender row is one platform 1 customer chosen by TOP(1) without ORDER BY,
                    // so which customer is used is not fixed. The join condition ties that row to
                    // every receipt, and the sender columns are null if no such customer exists.
                    sbSql.AppendLine(@"LEFT JOIN (SELECT TOP(1) * FROM  KS2_Customer WHERE PlatformID=1) KC ON KC.PlatformID=1");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        DataSet dsUnknownPuReceiptExpressEBill = DatabaseService.ExecuteDataSetWithKey(dbCommand);
                        return dsUnknownPuReceiptExpressEBill.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceiptExpressEBill(SFSelectByUnknownPuReceiptID)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 获取打印单据
        /// <summary>
        /// 通过未知件获取打印快递单数据
        /// </summary>
        /// <param name="unknownPuReceiptID"></param>
        public DataTable GetExpressEBillByUnknownPuReceiptID(string unknownPuReceiptID)
        {
            string sbSql = string.Empty;
            Database db = DatabaseService.NewDatabase();
            try
            {
                // SELECT * returns the bill table's columns as defined; the result is empty if no
                // bill was saved, and holds several rows if more than one was saved for the ID.
                sbSql = @"SELECT * FROM KS2_UnknownPuReceiptExpressEBill WHERE UnknownPuReceiptID=@UnknownPuReceiptID ";

                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql))
                    {
                        dbCommand.Connection = connection;
                        db.AddInParameter(dbCommand, "UnknownPuReceiptID", DbType.AnsiString, unknownPuReceiptID);
                        DataSet dsKSExpressEBill = db.ExecuteDataSet(dbCommand);
                        // The table is renamed so callers can find it by name.
                        dsKSExpressEBill.Tables[0].TableName = "KS2_UnknownPuReceiptExpressEBill";
                        return dsKSExpressEBill.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_UnknownPuReceiptExpressEBill(GetExpressEBillByUnknownPuReceiptID)", ex, sbSql);
                throw ex;
            }
        }
        #endregion

        #region other
        /// <summary>
        /// 获取菜鸟需要的打印参数,把未知退货单相关信息并附上打印参数传到界面
        /// </summary>
        /// <param name="dsUnknownPuReceiptID"></param>
        public DataSet GetCaiNiaoPrintParameter(DataSet dsUnknownPuReceiptID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sqlCmd = new StringBuilder();
            DataSet dsExpressEBill = new DataSet();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    #region 通过SQL获取所需数据
                    connection.Open();
                    // Only the first table of the DataSet is copied, and it must contain an
                    // UnknownPuReceiptID column.
                    string _tmpTUnknownPuReceiptID = DatabaseService.DataTableToSqlTmpTable(db, connection, dsUnknownPuReceiptID.Tables[0]);
                    sqlCmd.Length = 0;
                    sqlCmd.AppendLine("SELECT A.UnknownPuReceiptID ");
                    sqlCmd.AppendLine("    , D.CpCode");
                    // AppKey and RealUserId are read here only to create the result columns; the
                    // loop below overwrites them with values from GetWaybillAppKey.
                    sqlCmd.AppendLine("    , B.AppKey");
                    sqlCmd.AppendLine("    , B.RealUserId");
                    sqlCmd.AppendLine("    , C.ShortAddress");
                    sqlCmd.AppendLine("    , C.WaybillCode");
                    sqlCmd.AppendLine("    , C.PrintConfig");
                    sqlCmd.AppendLine("    , C.ShippingBranchCode");
                    sqlCmd.AppendLine("    , C.ShippingBranchName");
                    sqlCmd.AppendLine("    , C.PackageCenterCode");
                    sqlCmd.AppendLine("    , C.PackageCenterName");
                    sqlCmd.AppendLine("    , B.KSCustomer_ID");
                    sqlCmd.AppendLine(" FROM KS2_UnknownPuReceipt A WITH(NOLOCK)");
                    // All rows are joined to the same single platform 1 customer row, chosen
                    // without ORDER BY, so KSCustomer_ID is the same throughout the result.
                    sqlCmd.AppendLine(" LEFT JOIN (SELECT TOP(1) * FROM  KS2_Customer WHERE PlatformID=1) B ON B.PlatformID=1");
                    // The INNER JOIN keeps only receipts that already have a saved bill; a receipt
                    // with two bill rows appears twice.
                    sqlCmd.AppendLine(" INNER JOIN KS2_UnknownPuReceiptExpressEBill C WITH(NOLOCK) ON A.UnknownPuReceiptID = C.UnknownPuReceiptID");
                    // CpCode is null when the receipt's return logistics has no match.
                    sqlCmd.AppendLine(" LEFT JOIN KS2_Logistics D WITH(NOLOCK) ON A.ReturnLogisticsID = D.LogisticsID");
                    sqlCmd.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + _tmpTUnknownPuReceiptID + "] CA WHERE CA.UnknownPuReceiptID = A.UnknownPuReceiptID)");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sqlCmd.ToString()))
                    {
                        dbCommand.Connection = connection;
                        dsExpressEBill = db.ExecuteDataSet(dbCommand);
                        // The table is renamed so the caller can find it in the returned DataSet.
                        dsExpressEBill.Tables[0].TableName = "KS2_ExpressEBill";
                    }
                    #endregion

                    #region 通过客户ID获取淘宝AppKey
                    //如果数据数量大于0，则获取此商店的打印淘宝的AppKey和ID
                    if (dsExpressEBill.Tables[0].Rows.Count > 0)
                    {
                        KS2_Customer customer = new KS2_Customer();
                        DataView dv = new DataView(dsExpressEBill.Tables[0]);
                        // Distinct customer IDs mean GetWaybillAppKey is called once per customer
                        // rather than once per row.
                        DataTable dtDistinctKSCustomerId = dv.ToTable(true, new string[] { "KSCustomer_ID" });

                        #region 获取真实用户名和接入密钥
                        //获取真实用户名和接入密钥
                        foreach (DataRow dr in dtDistinctKSCustomerId.Rows)
                        {
                            string KSCustomer_ID = dr["KSCustomer_ID"].ToString().Trim();
                            string realUserId = "";
                            string appKey = "";
                            // realUserId and appKey start empty and are filled through ref;
                            // whatever they hold afterwards is copied into the rows.
                            customer.GetWaybillAppKey(KSCustomer_ID, ref realUserId, ref appKey);
                            // Select finds every result row for this customer, so all of them
                            // receive the same credentials.
                            DataRow[] drExpressEBill = dsExpressEBill.Tables[0].Select(string.Format("KSCustomer_ID='{0}'", KSCustomer_ID));
                            foreach (DataRow row in drExpressEBill)
                            {
                                row["RealUserId"] = realUserId;
                                row["AppKey"] = appKey;
                            }
                        }
                        #endregion
                    }
                    #endregion
                    // The returned DataSet holds one table, KS2_ExpressEBill, with the credentials
                    // already filled in.
                    return dsExpressEBill;
                }
            }
            catch (Exception ex)
            {
                // The logged text is the main query, since the customer lookups do not use this
                // builder.
                Log.Instance.SaveLog("KS2_UnknownPuReceiptExpressEBill.GetCaiNiaoPrintParameter(DataSet dsUnknownPuReceiptID)", ex, sqlCmd.ToString());
                throw ex;
            }
        }
        #endregion
    }
}
