namespace Torvoza.Core
{
    /// <summary>
    /// 调用结果：Code 0 或 1 为成功，-1 为失败
    /// </summary>
    public class Result
    {
        public int Code { get; set; }
    }
}
