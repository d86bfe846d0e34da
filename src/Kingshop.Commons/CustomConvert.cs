using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.Commons
{
    public static class CustomConvert
    {
        /// <summary>
        /// null 和 DBNull 转为 ""
        /// </summary>
        public static string ToString(object value)
        {
            return ConvertService.ConvertToString(value);
        }
    }
}
