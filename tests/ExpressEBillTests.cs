/*
 * xUnit tests that drive the express e-bill data-access class against the database. Each test
 * makes fresh receipts through TestData, changes their rows with plain SQL where a case needs it,
 * then reads back through the class under test and compares whole rows as object arrays. Expected
 * values these tests never write, such as sender names, template URLs and shop keys, have to come
 * from rows already in the database. The one test that changes shared option rows puts them back
 * in a finally block, so later tests see them unchanged.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Kingshop.Tests
{
    public class ExpressEBillTests
    {
        /// <summary>
        /// xUnit builds a new test-class instance for each test, so nothing held by this field
        /// carries from one test to the next.
        /// </summary>
        private readonly KS2_UnknownPuReceiptExpressEBill eBill = new KS2_UnknownPuReceiptExpressEBill();

        /// <summary>
        /// Builds the one-column ID table the list methods take, one row per ID; a column added
        /// without a type holds strings.
        /// </summary>
        private static DataTable IDs(params string[] ids)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("UnknownPuReceiptID");
            foreach (string id in ids)
                dt.Rows.Add(id);
            return dt;
        }

        private static string ReturnedBy(string logisticsID)
        {
            string id = TestData.NewReceipt(("G00101M", 1));
            // $1 is the receipt ID and $2 the carrier, matching the order of the arguments after
            // the SQL.
            TestData.Exec("UPDATE KS2_UnknownPuReceipt SET ReturnLogisticsID = $2 WHERE UnknownPuReceiptID = $1", id, logisticsID);
            return id;
        }

        [Fact]
        public void BothSaveFormsAddAStoredWaybill()
        {
            string shortForm = TestData.NewReceipt(("G00101M", 1)), fullForm = TestData.NewReceipt(("G00101M", 1));
            // The four-argument save leaves PrintConfig unset, so the row read below expects
            // DBNull for it.
            eBill.Save(shortForm, "W1", "杭州", "f1");
            eBill.Save(fullForm, "W2", "上海", "f2", "{}", "B01", "西湖网点", "P01", "杭州中心");

            DataTable stored = eBill.GetExpressEBillByUnknownPuReceiptID(shortForm);
            Assert.Equal("KS2_UnknownPuReceiptExpressEBill", stored.TableName);
            DataRow[] rows = new[] { Assert.Single(stored.Rows.Cast<DataRow>()), eBill.GetExpressEBillByUnknownPuReceiptID(fullForm).Rows[0] };
            Assert.Equal(new object[] { "W1", "杭州", "f1", DBNull.Value }, new[] { rows[0]["WaybillCode"], rows[0]["ShortAddress"], rows[0]["Feature"], rows[0]["PrintConfig"] });
            Assert.Equal(new object[] { "W2", "{}", "B01", "西湖网点", "P01", "杭州中心" }, new[] { rows[1]["WaybillCode"], rows[1]["PrintConfig"],
                rows[1]["ShippingBranchCode"], rows[1]["ShippingBranchName"], rows[1]["PackageCenterCode"], rows[1]["PackageCenterName"] });
            // An ID with no waybill gives an empty table, not null.
            Assert.Empty(eBill.GetExpressEBillByUnknownPuReceiptID("none").Rows);
        }

        [Fact]
        public void GetNoExpressUnknownPuReceiptDropsParcelsWithAWaybillAndUnknownIDs()
        {
            string printed = TestData.NewReceipt(("G00101M", 1)), open = TestData.NewReceipt(("G00101M", 1));
            eBill.Save(printed, "W1", "杭州", "");

            // 'none' has no receipt and 'printed' has a waybill, so only 'open' is expected back.
            DataTable left = eBill.GetNoExpressUnknownPuReceipt(IDs(printed, open, "none"));
            Assert.Equal("KS2_UnknownPuReceipt", left.TableName);
            Assert.Equal(open, Assert.Single(left.Rows.Cast<DataRow>())["UnknownPuReceiptID"]);
        }

        [Fact]
        public void SelectByUnknownPuReceiptIDGivesCarrierTemplateAndSender()
        {
            // 'NONE' is expected to match no carrier: its receipt still comes back, with CpCode
            // empty and TemplateUrl null.
            string sf = ReturnedBy("SF"), none = ReturnedBy("NONE");

            DataTable dt = eBill.SelectByUnknownPuReceiptID(IDs(sf, none));
            DataRow row = dt.Select("UnknownPuReceiptID = '" + sf + "'").Single();
            Assert.Equal(new object[] { "SF", "1", "TB", "张三", "13800000000", "0571-88880000", "http://localhost/templates/sf", "SF001" },
                new[] { row["CpCode"], row["ExpressType"], row["OrderChannelsType"], row["SendPerson"], row["SendMobile"], row["SendPhone"], row["TemplateUrl"], row["ProductCode"] });
            row = dt.Select("UnknownPuReceiptID = '" + none + "'").Single();
            Assert.Equal(new object[] { "", DBNull.Value }, new[] { row["CpCode"], row["TemplateUrl"] });
        }

        [Fact]
        public void SFSelectByUnknownPuReceiptIDGivesOneRowAParcelWithTheSender()
        {
            string id = TestData.NewReceipt(("G00101M", 1));

            // The same ID given twice must still yield one row.
            DataRow row = Assert.Single(eBill.SFSelectByUnknownPuReceiptID(IDs(id, id)).Rows.Cast<DataRow>());
            Assert.Equal(new object[] { "王五", "张三", "杭州市西湖区文一路1号", "310000" }, new[] { row["DeliveryName"], row["SendPerson"], row["SendAddress"], row["SendZip"] });
        }

        [Fact]
        public void GetCaiNiaoPrintParameterTakesTheShopsWaybillKeys()
        {
            // Only 'printed' has an e-bill, so the KS2_ExpressEBill table is expected to hold just
            // its row.
            string printed = ReturnedBy("YTO"), open = TestData.NewReceipt(("G00101M", 1));
            eBill.Save(printed, "W1", "杭州", "", "{}", "B01", "网点", "P01", "中心");
            DataSet ds = new DataSet();
            ds.Tables.Add(IDs(printed, open));

            DataRow row = Assert.Single(eBill.GetCaiNiaoPrintParameter(ds).Tables["KS2_ExpressEBill"].Rows.Cast<DataRow>());
            Assert.Equal(new object[] { printed, "YTO", "W1", "2200001", "appkey-ks01", "KS01" },
                new[] { row["UnknownPuReceiptID"], row["CpCode"], row["WaybillCode"], row["RealUserId"], row["AppKey"], row["KSCustomer_ID"] });

            // Moving the shop's waybill options off 'KS01' must turn the keys into empty strings,
            // not nulls; the finally block moves them back for other tests.
            TestData.Exec("UPDATE KS2_Options SET KSCustomer_ID = 'KS01-off' WHERE KSCustomer_ID = 'KS01' AND Key LIKE 'KS2_Waybill%'");
            try
            {
                row = eBill.GetCaiNiaoPrintParameter(ds).Tables[0].Rows[0];
                Assert.Equal(new object[] { "", "" }, new[] { row["RealUserId"], row["AppKey"] });
            }
            finally
            {
                TestData.Exec("UPDATE KS2_Options SET KSCustomer_ID = 'KS01' WHERE KSCustomer_ID = 'KS01-off'");
            }
        }

        [Fact]
        public void SelectSFConfigInfoTakesTheWarehouseOptionFirstAndTheCustomerOptionSecond()
        {
            string id = TestData.NewReceipt(("G00101M", 1));
            TestData.Exec("UPDATE KS2_UnknownPuReceipt SET Customer_ID = 'C02' WHERE UnknownPuReceiptID = $1", id);
            // Deleting first leaves these four rows as C02's only options, whatever an earlier run
            // inserted.
            TestData.Exec("DELETE FROM ChannelOptions WHERE ChannelID = 'C02'");
            TestData.Exec("INSERT INTO ChannelOptions VALUES ('C02', 'Customer', 'SFUrl', 'http://localhost/c02'),"
                + " ('C02', 'Customer', 'AccessCode', 'code-c02'), ('C02', 'Customer', 'IsUseAloneSFConfig', '1'), ('C02', 'Warehouse', 'CheckWork', 'x')");

            // SFUrl and CustID are expected from options not inserted here, even though C02 has
            // its own SFUrl; AccessCode and IsUseAloneSFConfig come from C02's Customer rows, and
            // CheckWork stays null despite C02's Warehouse row.
            DataRow row = Assert.Single(new KS2_UnknownPuReceipt().SelectSFConfigInfo(IDs(id)).Rows.Cast<DataRow>());
            Assert.Equal(new object[] { id, "http://localhost/sf", "0571000001", "code-c02", "1", DBNull.Value },
                new[] { row["UnknownPuReceiptID"], row["SFUrl"], row["CustID"], row["AccessCode"], row["IsUseAloneSFConfig"], row["CheckWork"] });
        }
    }
}
