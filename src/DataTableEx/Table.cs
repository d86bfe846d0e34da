/*
 * Small DataTable helpers: one returns the first row matching a filter expression, the other runs
 * an action on every row.
 */
using System;
using System.Data;

namespace Torvoza.DataTableEx
{
    public static class Table
    {
        /// <summary>
        /// 第一行符合筛选条件的行，没有则为 null
        /// </summary>
        public static DataRow FirstRow(DataTable table, string filter)
        {
            DataRow[] rows = table.Select(filter);
            return rows.Length > 0 ? rows[0] : null;
        }

        public static void ForEachRow(DataTable table, Action<DataRow> action)
        {
            // The action must not add or remove rows of the table, since changing the collection
            // during foreach throws.
            foreach (DataRow row in table.Rows)
            {
                action(row);
            }
        }
    }
}
