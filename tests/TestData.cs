/*
 * Test helpers that run SQL against the database named by KINGSHOP_DB and build sample receipts,
 * retail orders and condition tables. Scalar, Values and Exec all go through Run, which opens a
 * fresh connection per call and binds arguments by position. NewReceipt builds its rows through
 * NewReceiptData, then saves them with KS2_UnknownPuReceipt. NewRetailOrder inserts straight into
 * the order tables with Exec.
 */
using System;
using System.Data;
using System.Linq;
using Npgsql;
using Torvoza.Kingshop.NewDal;
using Xunit;

// The jobs share one database and bill numbers; they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kingshop.Tests
{
    /// <summary>Rows for the tests, on the database of KINGSHOP_DB with the sample data.</summary>
    internal static class TestData
    {
        private static T Run<T>(string sql, object[] args, Func<NpgsqlCommand, T> run)
        {
            // The connection and command are disposed as soon as run returns, so run must finish
            // reading its results inside the callback.
            using var conn = new NpgsqlConnection(Environment.GetEnvironmentVariable("KINGSHOP_DB"));
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            foreach (object arg in args)
                cmd.Parameters.Add(new NpgsqlParameter { Value = arg });
            return run(cmd);
        }

        public static object Scalar(string sql, params object[] args) => Run(sql, args, cmd => cmd.ExecuteScalar());

        /// <summary>The first row's values as text, null as "".</summary>
        public static string[] Values(string sql, params object[] args) => Run(sql, args, cmd =>
        {
            using var reader = cmd.ExecuteReader();
            reader.Read();
            return Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i))).ToArray();
        });

        /// <summary>
        /// ExecuteScalar runs the statement and the returned value is discarded.
        /// </summary>
        public static void Exec(string sql, params object[] args) => Scalar(sql, args);

        /// <summary>
        /// Ten hex digits of a new GUID follow the prefix, e.g. Unique("SF") gives "SF" plus 10
        /// characters.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>A new receipt's tables, as a screen fills them: one goods line per sample barcode (goods, colour, size).</summary>
        public static DataSet NewReceiptData(params (string BarCode, int Quantity)[] lines)
        {
            // Takes the table layout from SelectByID with an empty id, then adds one head row with
            // fixed sample values.
            DataSet ds = new KS2_UnknownPuReceipt().SelectByID("").Result;
            DataRow head = ds.Tables["KS2_UnknownPuReceipt"].NewRow();
            head["Customer_ID"] = "C01";
            head["Warehouse_No"] = "W01";
            head["LogisticsID"] = "SF";
            head["ExpressNo"] = Unique("SF");
            head["DeliveryName"] = "王五";
            head["Phone"] = "13700000000";
            head["DeliveryAddress"] = "文三路100号";
            head["Remark"] = "test";
            ds.Tables["KS2_UnknownPuReceipt"].Rows.Add(head);
            int autoID = 0;
            foreach (var (barCode, quantity) in lines)
            {
                DataRow line = ds.Tables["KS2_UnknownPuReceiptGoods"].NewRow();
                // Lines are numbered 1, 2, 3 in the order given.
                line["AutoID"] = ++autoID;
                line["BarCode"] = barCode;
                // The barcode is split by position: the first 4 characters are the goods, the next
                // 2 the colour, and the rest the size. For example, "G00101M" gives "G001", "01"
                // and "M".
                line["Goods_No"] = barCode.Substring(0, 4);
                line["ColorID"] = barCode.Substring(4, 2);
                line["Long"] = "";
                line["Size"] = barCode.Substring(6);
                line["Quantity"] = quantity;
                line["UnitPrice"] = 99m;
                line["BalancePrice"] = 99m;
                // For example, a quantity of 3 gives 297.
                line["TotalFee"] = 99m * quantity;
                ds.Tables["KS2_UnknownPuReceiptGoods"].Rows.Add(line);
            }
            return ds;
        }

        /// <summary>Saves a new receipt with the lines and gives its number.</summary>
        public static string NewReceipt(params (string BarCode, int Quantity)[] lines)
        {
            DataSet ds = NewReceiptData(lines);
            new KS2_UnknownPuReceipt().Save(ds, false, "tester");
            // The number is read from the head row after Save, so the cast relies on Save having
            // set UnknownPuReceiptID there as a string.
            return (string)ds.Tables[0].Rows[0]["UnknownPuReceiptID"];
        }

        /// <summary>A retail order of the sample shop, with one line per sample barcode.</summary>
        public static string NewRetailOrder(int operatorStatusID, int isMerge, params (string BarCode, int Quantity)[] lines)
        {
            string id = Unique("RO");
            // Having no column list, the values fill columns in the table's own order.
            Exec("INSERT INTO KS2_RetailOrder VALUES ($1, 'KS01', $2, $3, 0, $4, '李四', '13900000000', '上海市', $5)",
                id, operatorStatusID, isMerge, "buyer" + id, "EX" + id);
            foreach (var (barCode, quantity) in lines)
            {
                // Goods, colour, long and size are copied from the BarCode table. A barcode
                // missing there adds no line.
                Exec("INSERT INTO KS2_RetailOrderGoods (RetailOrderID, BarCode, Goods_No, ColorID, Long, Size, Quantity, DiscountPrice)"
                    + " SELECT $1, BarCode, Goods_No, ColorID, Long, Size, $3, 88 FROM BarCode WHERE BarCode = $2", id, barCode, quantity);
            }
            return id;
        }

        /// <summary>
        /// Builds one untyped table with text columns ID and Data, one row per pair. No pairs gives
        /// an empty table.
        /// </summary>
        public static DataSet Conditions(params (string ID, string Data)[] rows)
        {
            DataSet ds = new DataSet();
            DataTable dt = ds.Tables.Add();
            dt.Columns.Add("ID");
            dt.Columns.Add("Data");
            foreach (var (id, data) in rows)
                dt.Rows.Add(id, data);
            return ds;
        }
    }
}
