/*
 * Reads a shop's electronic waybill user ID and key from its option rows and writes them into the
 * caller's variables.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Kingshop.Dal.KSCustomer
{
    public class KS2_Customer
    {
        /// <summary>
        /// 店铺电子面单的真实用户ID和AppKey，取自店铺选项 KS2_Options；没有时保持传入的值
        /// </summary>
        public void GetWaybillAppKey(string ksCustomerID, ref string realUserId, ref string appKey)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("SELECT [Key], Data FROM KS2_Options");
            sbSql.AppendLine("WHERE KSCustomer_ID = @KSCustomer_ID AND [Key] IN ('KS2_WaybillRealUserId', 'KS2_WaybillAppKey')");
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);
                    // The IN filter leaves at most the two keys, so any row that is not
                    // KS2_WaybillRealUserId sets appKey. A key with no row leaves its ref value
                    // unchanged. A row with null Data sets the value to an empty string. With
                    // duplicate rows, the last one read wins.
                    foreach (DataRow dr in db.ExecuteDataSet(cmd).Tables[0].Rows)
                    {
                        if (ConvertService.ConvertToString(dr["Key"]) == "KS2_WaybillRealUserId")
                        {
                            realUserId = ConvertService.ConvertToString(dr["Data"]);
                        }
                        else
                        {
                            appKey = ConvertService.ConvertToString(dr["Data"]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the SQL and rethrown. Either ref value may already have
                // been changed by then.
                Log.Instance.SaveLog("KS2_Customer(GetWaybillAppKey)", ex, sbSql.ToString());
                throw;
            }
        }
    }
}
