/*
 * Holds the name, type and value of one search parameter. The name has no @ prefix, and the values
 * cannot change after construction.
 */
using System.Data;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 查询条件的参数
    /// </summary>
    public class FindParameter
    {
        public FindParameter(string name, DbType dbType, object value)
        {
            Name = name;
            DbType = dbType;
            Value = value;
        }

        public string Name { get; }
        public DbType DbType { get; }
        public object Value { get; }
    }
}
