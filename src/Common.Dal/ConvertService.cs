/*
 * Turns database cell values into int or string, treating null and DBNull as 0 or an empty string.
 */
using System;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 数据库值转换：null 和 DBNull 转为 0 或 ""
    /// </summary>
    public static class ConvertService
    {
        public static int ConvertToInt(object value)
        {
            // Any other value goes through Convert.ToInt32, which throws on text that is not a
            // number.
            return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
        }

        public static string ConvertToString(object value)
        {
            return value == null || value is DBNull ? string.Empty : value.ToString();
        }
    }
}
