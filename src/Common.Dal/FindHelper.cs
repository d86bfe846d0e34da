/*
 * Builds the AND conditions of a search from a condition table with ID and Data columns, and
 * collects one parameter for each condition that has a value. The caller appends GetConditionSQL
 * after an existing WHERE predicate and adds Parameters to its command.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;
using Torvoza.DataTableEx;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 查询条件：Tables[0] 的行 ID/Data，Data 不为空的条件才生效，值作为参数
    /// </summary>
    public class FindHelper
    {
        private readonly DataTable conditions;
        private readonly StringBuilder sbCondition = new StringBuilder();

        public FindHelper(DataSet dsFindCondition)
        {
            conditions = dsFindCondition.Tables[0];
        }

        public List<FindParameter> Parameters { get; } = new List<FindParameter>();

        public void AddCondition(string id, string field, DbType dbType, string operation = "=")
        {
            // Example: a row ExpressNo/SF123 with AddCondition("ExpressNo", "A.ExpressNo",
            // DbType.AnsiString) appends " AND A.ExpressNo = @ExpressNo" and adds a parameter
            // ExpressNo = "SF123". A missing row or empty Data adds nothing.
            DataRow dr = Table.FirstRow(conditions, "ID='" + id + "'");
            string data = dr == null ? string.Empty : ConvertService.ConvertToString(dr["Data"]);
            if (data.Length == 0)
            {
                return;
            }
            sbCondition.AppendLine(" AND " + field + " " + operation + " @" + id);
            Parameters.Add(new FindParameter(id, dbType, data));
        }

        public string GetConditionSQL()
        {
            return sbCondition.ToString();
        }
    }
}
