/*
 * Call result that carries a string besides the code.
 */
namespace Torvoza.Core
{
    /// <summary>
    /// 返回字符串的调用结果
    /// </summary>
    public class ResultString : Result
    {
        public string Result { get; set; }
    }
}
