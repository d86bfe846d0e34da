/*
 * xUnit tests for the return-receipt data-access class, run against the database. Each test builds
 * receipts, retail orders and return applies through TestData and plain SQL, then calls one
 * method. It checks the ResultString code and message and the rows left in the receipt, warehouse
 * receipt (PuReceipt), return notice (Renotice) and apply tables. The asserts follow the receipt's
 * status: 0 when new, 1 after AgreeStockIn, 2 once stocked in, 4 after a refusal or a print update
 * from 3, and 5 once linked to a retail order.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Kingshop.Tests
{
    public class ReceiptTests
    {
        private readonly KS2_UnknownPuReceipt receipt = new KS2_UnknownPuReceipt();

        /// <summary>
        /// Reads the header row through the class itself; for an unknown ID, Rows[0] throws
        /// IndexOutOfRangeException rather than giving null.
        /// </summary>
        private DataRow Head(string id) => receipt.SelectByID(id).Result.Tables["KS2_UnknownPuReceipt"].Rows[0];

        [Fact]
        public void GetBillNoFollowsTheHighestNumberOfFullLength()
        {
            // Bill numbers are 'T' plus ten digits. Inserting the number just handed out makes it
            // the highest of full length, while 'T99999999999' has eleven digits and must be
            // passed over: after T0000000041 the next call must give T0000000042.
            string no = receipt.GetBillNo().Result;
            Assert.Matches("^T[0-9]{10}$", no);
            TestData.Exec("INSERT INTO KS2_UnknownPuReceipt (UnknownPuReceiptID) VALUES ($1), ('T99999999999')", no);
            try
            {
                Assert.Equal("T" + (long.Parse(no.Substring(1)) + 1).ToString("D10"), receipt.GetBillNo().Result);
            }
            finally
            {
                // Removes both rows even when the assert fails, since they would otherwise raise
                // the numbers later tests get.
                TestData.Exec("DELETE FROM KS2_UnknownPuReceipt WHERE UnknownPuReceiptID IN ($1, 'T99999999999')", no);
            }
        }

        [Fact]
        public void SaveNewStampsTheNumberAndStartsAtStatusZero()
        {
            DataSet ds = TestData.NewReceiptData(("G00101M", 1), ("G00201L", 2));
            // Status 3 and a date in 2000 are set only to show that a new save overrides them: the
            // read-back expects status 0 and a time within the last minute.
            ds.Tables[0].Rows[0]["StatusID"] = 3;
            ds.Tables[0].Rows[0]["CreateTime"] = new DateTime(2000, 1, 1);
            // false is the flag these tests pass for a new receipt; the modified-save test passes
            // true.
            receipt.Save(ds, false, "tester");

            // The save writes the new number into the DataSet's header row, and every goods row
            // must carry it too.
            string id = (string)ds.Tables[0].Rows[0]["UnknownPuReceiptID"];
            Assert.All(ds.Tables[1].Rows.Cast<DataRow>(), r => Assert.Equal(id, r["UnknownPuReceiptID"]));
            DataSet read = receipt.SelectByID(id).Result;
            DataRow head = read.Tables["KS2_UnknownPuReceipt"].Rows[0];
            Assert.Equal(0, head["StatusID"]);
            // The window comes from the database clock, so a gap between the test machine's clock
            // and the server's cannot fail it.
            DateTime now = (DateTime)TestData.Scalar("SELECT LOCALTIMESTAMP");
            Assert.InRange((DateTime)head["CreateTime"], now.AddMinutes(-1), now);
            Assert.Equal(new[] { "G00101M", "G00201L" }, read.Tables["KS2_UnknownPuReceiptGoods"].Rows.Cast<DataRow>().Select(r => (string)r["BarCode"]));
        }

        [Fact]
        public void SaveNewThatFailsOnItsLinesLeavesNoHeader()
        {
            DataSet ds = TestData.NewReceiptData(("G00101M", 1), ("G00201L", 2));
            // The AutoID forced on the second line is expected to make the goods insert throw; the
            // check below then wants no header left, so header and lines are saved together or not
            // at all.
            ds.Tables[1].Rows[1]["AutoID"] = 1;

            Assert.ThrowsAny<Exception>(() => receipt.Save(ds, false, "tester"));
            Assert.Equal(0, Count("KS2_UnknownPuReceipt", (string)ds.Tables[0].Rows[0]["UnknownPuReceiptID"]));
        }

        [Fact]
        public void SaveModifiedWritesTheHeaderAndTheGoodsLines()
        {
            string id = TestData.NewReceipt(("G00101M", 1), ("G00201L", 1));
            DataSet ds = receipt.SelectByID(id).Result;
            ds.Tables[0].Rows[0]["Remark"] = "changed";
            ds.Tables[0].Rows[0]["Phone"] = "13600000000";
            ds.Tables[1].Rows[0]["Quantity"] = 5;
            // RemoveAt takes the row out of the table instead of marking it Deleted, so the single
            // expected line means Save has to drop goods lines no longer in the table.
            ds.Tables[1].Rows.RemoveAt(1);
            receipt.Save(ds, true, "tester");

            DataSet read = receipt.SelectByID(id).Result;
            Assert.Equal("changed", read.Tables[0].Rows[0]["Remark"]);
            Assert.Equal("13600000000", read.Tables[0].Rows[0]["Phone"]);
            Assert.Equal("G00101M 5", string.Join("; ", read.Tables[1].Rows.Cast<DataRow>().Select(r => r["BarCode"] + " " + r["Quantity"])));
        }

        [Fact]
        public void FindAppliesEveryConditionWithData()
        {
            string id = TestData.NewReceipt(("G00101M", 1));
            DataRow head = Head(id);
            // ExpressNo and the creation date come from the stored header, so the conditions match
            // whatever NewReceipt stored.
            string expressNo = (string)head["ExpressNo"];
            string today = ((DateTime)head["CreateTime"]).ToString("yyyy-MM-dd");
            string tomorrow = ((DateTime)head["CreateTime"]).AddDays(1).ToString("yyyy-MM-dd");

            // An empty Remark is expected to be skipped, not matched; the dates span one day from
            // the creation day, and the customer comes back as ID and name joined by '/'.
            DataTable found = receipt.Find(TestData.Conditions(("ExpressNo", expressNo), ("StateID", "0"), ("Remark", ""),
                ("DateBegin", today), ("DateEnd", tomorrow)), "tester").Result.Tables["KS2_UnknownPuReceipt"];
            Assert.Equal(id, Assert.Single(found.Rows.Cast<DataRow>())["UnknownPuReceiptID"]);
            Assert.Equal("C01/天猫旗舰店", found.Rows[0]["Customer"]);

            // Each later call changes one condition so it no longer fits: a start date after the
            // creation day, then status 1 for a status-0 receipt.
            Assert.Empty(receipt.Find(TestData.Conditions(("ExpressNo", expressNo), ("DateBegin", tomorrow)), "tester").Result.Tables[0].Rows);
            Assert.Empty(receipt.Find(TestData.Conditions(("ExpressNo", expressNo), ("StateID", "1")), "tester").Result.Tables[0].Rows);
        }

        [Fact]
        public void SelectByIDReadsHeaderAndGoodsWithTheirNames()
        {
            string id = TestData.NewReceipt(("G00101M", 1), ("G00102M", 1));
            // The second line's color is set to '99', and the read is expected to hold only the
            // first line, with its goods and color names.
            TestData.Exec("UPDATE KS2_UnknownPuReceiptGoods SET ColorID = '99' WHERE UnknownPuReceiptID = $1 AND AutoID = 2", id);

            DataSet ds = receipt.SelectByID(id).Result;
            Assert.Equal("总仓", ds.Tables["KS2_UnknownPuReceipt"].Rows[0]["Warehouse_Na"]);
            DataRow line = Assert.Single(ds.Tables["KS2_UnknownPuReceiptGoods"].Rows.Cast<DataRow>());
            Assert.Equal("纯棉T恤", line["Goods_name"]);
            Assert.Equal("黑色", line["color"]);
        }
    
        private static int Count(string table, string id) =>
            Convert.ToInt32(TestData.Scalar("SELECT COUNT(*) FROM " + table + " WHERE UnknownPuReceiptID = $1", id));

        [Fact]
        public void DeleteByIDRemovesANewReceiptWithItsLines()
        {
            string id = TestData.NewReceipt(("G00101M", 1), ("G00201L", 1));
            // Code 0, and neither header nor goods row is left for a receipt still in status 0.
            Assert.Equal(0, receipt.DeleteByID(id, "tester").Code);
            Assert.Equal(0, Count("KS2_UnknownPuReceipt", id));
            Assert.Equal(0, Count("KS2_UnknownPuReceiptGoods", id));
        }

        [Fact]
        public void DeleteByIDKeepsReceiptsInStatusTwoFourOrFive()
        {
            string id = TestData.NewReceipt(("G00101M", 1));
            // One receipt is moved through each status in turn; DeleteByID still returns 0, yet
            // both rows must remain, so Code alone does not show whether anything was removed.
            foreach (int status in new[] { 2, 4, 5 })
            {
                TestData.Exec("UPDATE KS2_UnknownPuReceipt SET StatusID = $2 WHERE UnknownPuReceiptID = $1", id, status);
                Assert.Equal(0, receipt.DeleteByID(id, "tester").Code);
                Assert.Equal(1, Count("KS2_UnknownPuReceipt", id));
                Assert.Equal(1, Count("KS2_UnknownPuReceiptGoods", id));
            }
        }

        [Fact]
        public void RefusalReturnMovesOnlyANewReceiptToFour()
        {
            string id = TestData.NewReceipt(("G00101M", 1));
            // The first refusal moves status 0 to 4; the second finds status 4 and must fail with
            // -1 and leave it at 4.
            Assert.Equal(0, receipt.RefusalReturn(id).Code);
            Assert.Equal(4, Head(id)["StatusID"]);

            ResultOf(receipt.RefusalReturn(id), -1, "拒绝退货失败，请检查！");
            Assert.Equal(4, Head(id)["StatusID"]);
        }

        private static void ResultOf(Torvoza.Core.ResultString result, int code, string message)
        {
            Assert.Equal(code, result.Code);
            Assert.Equal(message, result.Result);
        }

        [Fact]
        public void UpdateReturnLogisticsSetsTheReturnCourier()
        {
            string id = TestData.NewReceipt(("G00101M", 1));
            // The courier is stored by ID and read back by name: 'YTO' must come back as its
            // courier name.
            receipt.UpdateReturnLogistics(id, "YTO");
            Assert.Equal("圆通速递", Head(id)["ReturnLogisticsName"]);
        }

        [Fact]
        public void ModifyPrintInfoTakesCourierAndWaybillForStatusThree()
        {
            string id = TestData.NewReceipt(("G00101M", 1));
            // ModifyPrintInfo needs status 3; the DataSet's columns carry receipt ID, courier ID
            // and waybill number.
            TestData.Exec("UPDATE KS2_UnknownPuReceipt SET StatusID = 3 WHERE UnknownPuReceiptID = $1", id);
            DataSet ds = new DataSet();
            DataTable dt = ds.Tables.Add();
            dt.Columns.Add("UnknownPuReceiptID");
            dt.Columns.Add("LogisticsID");
            dt.Columns.Add("ExpressNo");
            dt.Rows.Add(id, "YTO", "YT0001");

            Assert.Equal(0, receipt.ModifyPrintInfo(ds, "tester").Code);
            DataRow head = Head(id);
            // Status moves to 4, so the repeated call below finds no status-3 receipt and must
            // return -1.
            Assert.Equal(4, head["StatusID"]);
            Assert.Equal("YTO", head["ReturnLogisticsID"]);
            Assert.Equal("YT0001", head["ReturnExpressNo"]);

            ResultOf(receipt.ModifyPrintInfo(ds, "tester"), -1, "更新打印信息失败，请检查");
        }

        [Fact]
        public void GetExpreePrintDataPrefersTheReturnWaybillOverTheEBill()
        {
            // Two G00101M lines of 1 and 2 plus one G00201L: the print data must merge the G00101M
            // lines into a quantity of 3, with an order total of 4.
            string id = TestData.NewReceipt(("G00101M", 1), ("G00101M", 2), ("G00201L", 1));
            // The e-bill's waybill is 'EB' plus the receipt ID, the only waybill the receipt has
            // at first.
            new KS2_UnknownPuReceiptExpressEBill().Save(id, "EB" + id, "杭州 西湖", "");

            DataSet ds = receipt.GetExpreePrintData(id, "tester").Result;
            DataRow head = Assert.Single(ds.Tables["KS2_Print"].Rows.Cast<DataRow>());
            Assert.Equal("EB" + id, head["快递单"]);
            Assert.Equal(4, Convert.ToInt32(head["订单数量"]));
            DataRow[] goods = head.GetChildRows(ds.Relations[0]);
            Assert.Equal(new[] { 3, 1 }, goods.OrderBy(r => r["条形码"]).Select(r => Convert.ToInt32(r["数量"])));
            Assert.Equal("黑色", goods[0]["颜色说明"]);
            Assert.Equal("纯棉T恤", goods.First(r => (string)r["货号"] == "G001")["货品名称"]);

            // Once a return waybill is set it must win over the e-bill's; an empty ID reads every
            // receipt, so rows are picked out by the receipt-number column.
            TestData.Exec("UPDATE KS2_UnknownPuReceipt SET ReturnExpressNo = 'RET1' WHERE UnknownPuReceiptID = $1", id);
            DataSet all = receipt.GetExpreePrintData("", "tester").Result;
            Assert.Equal("RET1", all.Tables["KS2_Print"].Select("三无商品收退货单号 = '" + id + "'")[0]["快递单"]);
            Assert.Equal(2, all.Tables["KS2_PrintGoods"].Select("三无商品收退货单号 = '" + id + "'").Length);
        }

        [Fact]
        public void FindRelateRetailOrderShowsWhatOpenOrdersCanStillReturn()
        {
            // An order with G00101M 2, G00201L 1 and G00101S 1; the two closed orders below differ
            // from it only in one of the two leading arguments.
            string order = TestData.NewRetailOrder(5, 0, ("G00101M", 2), ("G00201L", 1), ("G00101S", 1));
            string line = TestData.Scalar("SELECT AutoID FROM KS2_RetailOrderGoods WHERE RetailOrderID = $1 AND BarCode = 'G00201L'", order).ToString();
            string full = TestData.Scalar("SELECT AutoID FROM KS2_RetailOrderGoods WHERE RetailOrderID = $1 AND BarCode = 'G00101S'", order).ToString();
            // The first apply has status 1 and claims the whole G00101S line; the second has
            // status 0 and claims the G00201L line, yet G00201L is still expected to show, so only
            // status-1 claims count.
            TestData.Exec("INSERT INTO KS2_RenoticeApply VALUES ($1, $2, NULL, 1), ($1 || 'P', $2, NULL, 0)", "A" + order, order);
            TestData.Exec("INSERT INTO KS2_RenoticeApplyGoods (RenoticeApplyID, KSAutoID, Quantity) VALUES ($1, $2::int, 1), ($1 || 'P', $3::int, 1)",
                "A" + order, full, line);

            // The keyword carries trailing spaces, which must not stop the match.
            DataTable found = receipt.FindRelateRetailOrder(TestData.Conditions(("Keyword", "buyer" + order + "  ")), "tester")
                .Result.Tables["KS2_RelateRetailOrder"];
            Assert.Equal(new[] { "G00101M", "G00201L" }, found.Rows.Cast<DataRow>().Select(r => (string)r["BarCode"]).OrderBy(b => b));
            Assert.Equal(false, found.Rows[0]["Selected"]);

            // The express number has to match too: the right one keeps both lines, another gives
            // none.
            Assert.Equal(2, receipt.FindRelateRetailOrder(TestData.Conditions(("RetailOrderID", order), ("ExpressNo", "EX" + order)), "tester")
                .Result.Tables[0].Rows.Count);
            Assert.Empty(receipt.FindRelateRetailOrder(TestData.Conditions(("RetailOrderID", order), ("ExpressNo", "none")), "tester")
                .Result.Tables[0].Rows);
            foreach (string closed in new[] { TestData.NewRetailOrder(5, 1, ("G00101M", 2)), TestData.NewRetailOrder(4, 0, ("G00101M", 2)) })
                Assert.Empty(receipt.FindRelateRetailOrder(TestData.Conditions(("RetailOrderID", closed)), "tester").Result.Tables[0].Rows);
        }

        [Fact]
        public void AgreeStockInGivesEachGoodsAndPriceRowItsOwnSizes()
        {
            // Lines G00101M 2, G00101L 1 and G00102M 1, the last repriced to 85; success here
            // returns Code 1, not 0.
            string id = TestData.NewReceipt(("G00101M", 2), ("G00101L", 1), ("G00102M", 1));
            TestData.Exec("UPDATE KS2_UnknownPuReceiptGoods SET UnitPrice = 85, BalancePrice = 85 WHERE UnknownPuReceiptID = $1 AND BarCode = 'G00102M'", id);

            Assert.Equal(1, receipt.AgreeStockIn(id, "tester").Code);
            DataRow head = Head(id);
            Assert.Equal(1, head["StatusID"]);
            string pu = (string)head["PureceiptID"];
            Assert.Matches("^PR[0-9]{10}$", pu);
            Assert.Equal(new[] { "W01", "C01", "3", "tester", "0" },
                TestData.Values("SELECT Warehouse_No, Customer_ID, Type, Operator, IsInclueTax FROM PuReceipt WHERE PureceiptID = $1", pu));
            foreach (string goods in new[] { "PuReceiptGoods G INNER JOIN PuReceiptDetail D ON D.PureceiptGoodsID = G.PureceiptGoodsID",
                "PuReceiptSSGoods G INNER JOIN PuReceiptSSDetail D ON D.PuReceiptSSGoodsID = G.PuReceiptSSGoodsID" })
            {
                // Both goods tables need one row per goods and price: at 85.00 the single G00102M
                // with 1 in the second size column, at 99.00 three items split 2 and 1 between the
                // second and third size columns.
                Assert.Equal("G001 85.00 1 02 0 1 0; G001 99.00 3 01 0 2 1", TestData.Scalar("SELECT string_agg(concat_ws(' ', G.Goods_No, G.BalancePrice,"
                    + " G.Quantity, D.ColorID || D.Long, D.S1, D.S2, D.S3), '; ' ORDER BY G.BalancePrice) FROM " + goods + " WHERE G.PureceiptID = $1", pu));
            }

            // The receipt is now in status 1, so a second agree must fail with -1.
            ResultOf(receipt.AgreeStockIn(id, "tester"), -1, "此三无商品收退货单不是未处理状态！");
        }

        [Fact]
        public void DeleteByIDOfAnAgreedReceiptRemovesTheWarehouseReceipt()
        {
            string id = TestData.NewReceipt(("G00101M", 1));
            receipt.AgreeStockIn(id, "tester");
            string pu = (string)Head(id)["PureceiptID"];
            // With one goods line each table holds one row, so the cross join gives exactly the
            // two goods IDs.
            string[] goodsIDs = TestData.Values("SELECT G.PureceiptGoodsID, S.PuReceiptSSGoodsID FROM PuReceiptGoods G, PuReceiptSSGoods S"
                + " WHERE G.PureceiptID = $1 AND S.PureceiptID = $1", pu);

            Assert.Equal(0, receipt.DeleteByID(id, "tester").Code);
            // All six counts must be zero: warehouse receipt, both goods tables, both detail
            // tables, and any receipt row still pointing at that warehouse receipt.
            Assert.Equal(new[] { "0", "0", "0", "0", "0", "0" }, TestData.Values("SELECT (SELECT COUNT(*) FROM PuReceipt WHERE PureceiptID = $1),"
                + " (SELECT COUNT(*) FROM PuReceiptGoods WHERE PureceiptID = $1), (SELECT COUNT(*) FROM PuReceiptSSGoods WHERE PureceiptID = $1),"
                + " (SELECT COUNT(*) FROM PuReceiptDetail WHERE PureceiptGoodsID = $2::int), (SELECT COUNT(*) FROM PuReceiptSSDetail WHERE PuReceiptSSGoodsID = $3::int),"
                + " (SELECT COUNT(*) FROM KS2_UnknownPuReceipt WHERE PureceiptID = $1)", pu, goodsIDs[0], goodsIDs[1]));
        }

        /// <summary>A receipt agreed into stock and then stocked in (status 2), as the warehouse leaves it.</summary>
        private string StockedIn(string customerID, params (string BarCode, int Quantity)[] lines)
        {
            // Sets the customer before agreeing, then sets status 2 with plain SQL instead of a
            // stock-in call.
            string id = TestData.NewReceipt(lines);
            TestData.Exec("UPDATE KS2_UnknownPuReceipt SET Customer_ID = $2 WHERE UnknownPuReceiptID = $1", id, customerID);
            receipt.AgreeStockIn(id, "tester");
            TestData.Exec("UPDATE KS2_UnknownPuReceipt SET StatusID = 2 WHERE UnknownPuReceiptID = $1", id);
            return id;
        }

        /// <summary>
        /// Returns the line's AutoID as text; the SQL that takes it casts it back with ::int.
        /// </summary>
        private static string OrderLine(string order, string barCode) =>
            TestData.Scalar("SELECT AutoID FROM KS2_RetailOrderGoods WHERE RetailOrderID = $1 AND BarCode = $2", order, barCode).ToString();

        [Fact]
        public void RelateRetailOrderMakesAReturnNotice()
        {
            string order = TestData.NewRetailOrder(5, 0, ("G00101M", 3), ("G00201L", 1));
            // The receipt belongs to customer C02 and returns 1 of the order's 3 G00101M.
            string id = StockedIn("C02", ("G00101M", 1));

            Assert.Equal(0, receipt.RelateRetailOrder(order, id, "tester").Code);
            DataRow head = Head(id);
            // Linking moves the receipt to status 5 and stamps on it a notice number of 'RN' plus
            // ten digits.
            Assert.Equal(5, head["StatusID"]);
            string renotice = (string)head["RenoticeID"];
            Assert.Matches("^RN[0-9]{10}$", renotice);
            Assert.Equal(new[] { order, "W01", "C02", "顺丰速运", "tester" },
                TestData.Values("SELECT RetailOrderID, Warehouse_No, Customer_ID, ReturnLogisticsName, Operator FROM Renotice WHERE RenoticeID = $1", renotice));
            // The notice line takes the order's price, 88.00, with its one M-size item in the
            // second size column.
            Assert.Equal(new[] { "G001", "1", "88.00", "0", "1", "0" }, TestData.Values("SELECT G.Goods_No, G.Quantity, G.DiscountPrice, D.S1, D.S2, D.S3"
                + " FROM RenoticeGoods G INNER JOIN RenoticeDetail D ON D.RenoticeGoodsID = G.RenoticeGoodsID WHERE G.RenoticeID = $1", renotice));
            Assert.Equal(new[] { order, "1", OrderLine(order, "G00101M"), "1" }, TestData.Values("SELECT A.RetailOrderID, A.Status, G.KSAutoID, G.Quantity"
                + " FROM KS2_RenoticeApply A INNER JOIN KS2_RenoticeApplyGoods G ON G.RenoticeApplyID = A.RenoticeApplyID WHERE A.RenoticeID = $1", renotice));
            // The warehouse receipt is tied to the notice and order, with customer C01 while the
            // notice has C02; its supplier-return goods carry 88.00, not the 99.00 the
            // AgreeStockIn test expects for G001.
            Assert.Equal(new[] { renotice, order, "C01", "88.00" }, TestData.Values("SELECT P.RenoticeID, P.RetailOrderID, P.Customer_ID, G.BalancePrice"
                + " FROM PuReceipt P INNER JOIN PuReceiptSSGoods G ON G.PureceiptID = P.PureceiptID WHERE P.PureceiptID = $1", head["PureceiptID"]));
        }

        [Fact]
        public void RelateRetailOrderReusesAPendingApplyWhoseGoodsMatch()
        {
            string order = TestData.NewRetailOrder(5, 0, ("G00101M", 3));
            string apply = "A" + order;
            // A pending status-0 apply that already names notice 'N' plus the order and lists
            // G00101M and G00201L with no order-line ID.
            TestData.Exec("INSERT INTO KS2_RenoticeApply VALUES ($1, $2, $3, 0)", apply, order, "N" + order);
            TestData.Exec("INSERT INTO KS2_RenoticeApplyGoods SELECT $1, NULL, BarCode, Goods_No, ColorID, Long, Size, 1 FROM BarCode WHERE BarCode IN ('G00101M', 'G00201L')", apply);
            string id = StockedIn("C01", ("G00101M", 1), ("G00201L", 1));

            // The receipt's goods match the apply's, so its notice is reused: the receipt takes
            // 'N' plus the order, the apply becomes status 1, and no Renotice row is made for the
            // order.
            Assert.Equal(0, receipt.RelateRetailOrder(order, id, "tester").Code);
            Assert.Equal("N" + order, Head(id)["RenoticeID"]);
            Assert.Equal(new[] { "1", "0" }, TestData.Values("SELECT Status, (SELECT COUNT(*) FROM Renotice WHERE RetailOrderID = $2) FROM KS2_RenoticeApply WHERE RenoticeApplyID = $1", apply, order));
            // The goods the order lacks keeps its own supplier-return price.
            Assert.Equal("G001 88.00; G002 99.00", TestData.Scalar("SELECT string_agg(Goods_No || ' ' || BalancePrice, '; ' ORDER BY Goods_No) FROM PuReceiptSSGoods WHERE PureceiptID = $1", Head(id)["PureceiptID"]));
        }

        [Fact]
        public void RelateRetailOrderRefusesMoreThanTheOrderCanStillReturn()
        {
            string order = TestData.NewRetailOrder(5, 0, ("G00101M", 1));
            string id = StockedIn("C01", ("G00101M", 2));

            // The order has 1 G00101M left and the receipt holds 2, so the link fails and writes
            // neither notice nor apply.
            ResultOf(receipt.RelateRetailOrder(order, id, "tester"), -1, "零售订单可退货品信息和三无商品收退货单不一致，请检查！");
            Assert.Equal(2, Head(id)["StatusID"]);
            Assert.Equal(new[] { "0", "0" }, TestData.Values("SELECT (SELECT COUNT(*) FROM Renotice WHERE RetailOrderID = $1), (SELECT COUNT(*) FROM KS2_RenoticeApply WHERE RetailOrderID = $1)", order));
        }

        [Fact]
        public void RelateRetailOrderOfAReceiptNotStockedInRollsBack()
        {
            string order = TestData.NewRetailOrder(5, 0, ("G00101M", 1));
            string id = StockedIn("C01", ("G00101M", 1));
            // Status 1 is before stock-in, so linking must fail and leave status 1.
            TestData.Exec("UPDATE KS2_UnknownPuReceipt SET StatusID = 1 WHERE UnknownPuReceiptID = $1", id);

            ResultOf(receipt.RelateRetailOrder(order, id, "tester"), -1, "当前三无商品收退货单不是已入库状态，请检查！");
            Assert.Equal(1, Head(id)["StatusID"]);
            // The third count looks for notice lines without a notice anywhere in the table, so a
            // line left by the failed link is caught.
            Assert.Equal(new[] { "0", "0", "0" }, TestData.Values("SELECT (SELECT COUNT(*) FROM Renotice WHERE RetailOrderID = $1), (SELECT COUNT(*) FROM KS2_RenoticeApply WHERE RetailOrderID = $1),"
                + " (SELECT COUNT(*) FROM RenoticeGoods G LEFT JOIN Renotice N ON N.RenoticeID = G.RenoticeID WHERE N.RenoticeID IS NULL)", order));
        }

        /// <summary>The order's lines that GetReturnData still leaves to return, and those FindRelateRetailOrder shows.</summary>
        private (string Left, string Shown) StillToReturn(string order)
        {
            // Runs the follow-up query on the same open connection that GetReturnData was given,
            // reading the table whose name it returns.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = db.GetSqlStringCommand("SELECT BarCode, Quantity FROM [" + receipt.GetReturnData(db, conn, order) + "] ORDER BY BarCode"))
                {
                    cmd.Connection = conn;
                    DataTable left = db.ExecuteDataSet(cmd).Tables[0];
                    DataTable shown = receipt.FindRelateRetailOrder(TestData.Conditions(("RetailOrderID", order)), "tester").Result.Tables[0];
                    // Left lists 'barcode:quantity' for every order line; Shown lists the barcodes
                    // FindRelateRetailOrder still offers, sorted.
                    return (string.Join(" ", left.Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1])),
                        string.Join(" ", shown.Rows.Cast<DataRow>().Select(r => r["BarCode"]).OrderBy(b => b)));
                }
            }
        }

        [Fact]
        public void OneOrderLinkedTwiceInTurnCountsEachNoticeOnce()
        {
            string order = TestData.NewRetailOrder(5, 0, ("G00101S", 1), ("G00102M", 3), ("G00201M", 1));

            // The first link returns all but one G00102M, so Left shows G00102M:1 and only that
            // barcode is shown.
            Assert.Equal(0, receipt.RelateRetailOrder(order, StockedIn("C01", ("G00101S", 1), ("G00102M", 2), ("G00201M", 1)), "tester").Code);
            Assert.Equal(("G00101S:0 G00102M:1 G00201M:0", "G00102M"), StillToReturn(order));
            // The second link takes the last G00102M; counting the first notice again would make
            // it fail, as the third link does once nothing is left.
            Assert.Equal(0, receipt.RelateRetailOrder(order, StockedIn("C01", ("G00102M", 1)), "tester").Code);
            Assert.Equal(("G00101S:0 G00102M:0 G00201M:0", ""), StillToReturn(order));
            ResultOf(receipt.RelateRetailOrder(order, StockedIn("C01", ("G00102M", 1)), "tester"), -1, "零售订单可退货品信息和三无商品收退货单不一致，请检查！");
        }

        [Fact]
        public void FindRelateRetailOrderSumsTheClaimsOnALine()
        {
            // The order holds G00101M 3 and G00201L 1; each pass adds a status-1 apply that claims
            // 1 of the G00101M line.
            string order = TestData.NewRetailOrder(5, 0, ("G00101M", 3), ("G00201L", 1));
            string line = OrderLine(order, "G00101M");
            foreach (string apply in new[] { "A", "B", "C" })
            {
                TestData.Exec("INSERT INTO KS2_RenoticeApply VALUES ($1, $2, NULL, 1)", apply + order, order);
                TestData.Exec("INSERT INTO KS2_RenoticeApplyGoods (RenoticeApplyID, KSAutoID, Quantity) VALUES ($1, $2::int, 1)", apply + order, line);
                // Two claims of 1 leave the line of 3 shown once; the third covers it.
                Assert.Equal(apply == "C" ? "G00201L" : "G00101M G00201L", StillToReturn(order).Shown);
            }
        }
}
}
