/*
 * Generates the next bill number for a table column. It reads the current highest number with the
 * same prefix and length, then adds one.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.EIP.Business
{
    public static class IDHelper
    {
        /// <summary>
        /// 新单号：前缀加该列同样长度单号中最大号的下一个号，补零到总长度，如 "T0000000001"。condition 不为空时是附加的筛选条件
        /// </summary>
        public static string GetBillNo(string prefix, string tableName, string fieldName, string condition, int length)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "SELECT MAX(" + fieldName + ") FROM " + tableName + " WHERE " + fieldName + " LIKE @Pattern";
            if (!string.IsNullOrEmpty(condition))
            {
                sql += " AND " + condition;
            }
            try
            {
                // length must be at least prefix.Length, or building the pattern below throws.
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    // '_' matches one character, so only numbers of the full length are compared.
                    db.AddInParameter(cmd, "Pattern", DbType.AnsiString, prefix + new string('_', length - prefix.Length));
                    // Numbers are zero-padded to one length, so the string MAX is also the numeric
                    // maximum.
                    string maxNo = ConvertService.ConvertToString(db.ExecuteDataSet(cmd).Tables[0].Rows[0][0]);
                    // Example: prefix PR, length 12 and maximum PR0000000041 give 41 and return
                    // PR0000000042. With no match, MAX is NULL, the text is empty, number stays 0
                    // and the result is PR0000000001.
                    long.TryParse(maxNo.Length > prefix.Length ? maxNo.Substring(prefix.Length) : "0", out long number);
                    return prefix + (number + 1).ToString().PadLeft(length - prefix.Length, '0');
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("IDHelper(GetBillNo)", ex, sql);
                throw;
            }
        }
    }
}
