/*
 * Call result that carries a DataSet besides the code.
 */
using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 返回DataSet的调用结果
    /// </summary>
    public class ResultDataSet : Result
    {
        public DataSet Result { get; set; }
    }
}
