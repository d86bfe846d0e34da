using System;
using System.Data;
using System.Linq;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Kingshop.Tests
{
    public class ReceiptTests
    {
        private readonly KS2_UnknownPuReceipt receipt = new KS2_UnknownPuReceipt();

        private DataRow Head(string id) => receipt.SelectByID(id).Result.Tables["KS2_UnknownPuReceipt"].Rows[0];

        [Fact]
        public void GetBillNoFollowsTheHighestNumberOfFullLength()
        {
            string no = receipt.GetBillNo().Result;
            Assert.Matches("^T[0-9]{10}$", no);
            TestData.Exec("INSERT INTO KS2_UnknownPuReceipt (UnknownPuReceiptID) VALUES ($1), ('T99999999999')", no);
            try
            {
                Assert.Equal("T" + (long.Parse(no.Substring(1)) + 1).ToString("D10"), receipt.GetBillNo().Result);
            }
            finally
            {
                TestData.Exec("DELETE FROM KS2_UnknownPuReceipt WHERE UnknownPuReceiptID IN ($1, 'T99999999999')", no);
            }
        }

        [Fact]
        public void SaveNewStampsTheNumberAndStartsAtStatusZero()
        {
            DataSet ds = TestData.NewReceiptData(("G00101M", 1), ("G00201L", 2));
            ds.Tables[0].Rows[0]["StatusID"] = 3;
            ds.Tables[0].Rows[0]["CreateTime"] = new DateTime(2000, 1, 1);
            receipt.Save(ds, false, "tester");

            string id = (string)ds.Tables[0].Rows[0]["UnknownPuReceiptID"];
            Assert.All(ds.Tables[1].Rows.Cast<DataRow>(), r => Assert.Equal(id, r["UnknownPuReceiptID"]));
            DataSet read = receipt.SelectByID(id).Result;
            DataRow head = read.Tables["KS2_UnknownPuReceipt"].Rows[0];
            Assert.Equal(0, head["StatusID"]);
            DateTime now = (DateTime)TestData.Scalar("SELECT LOCALTIMESTAMP");
            Assert.InRange((DateTime)head["CreateTime"], now.AddMinutes(-1), now);
            Assert.Equal(new[] { "G00101M", "G00201L" }, read.Tables["KS2_UnknownPuReceiptGoods"].Rows.Cast<DataRow>().Select(r => (string)r["BarCode"]));
        }

        [Fact]
        public void SaveModifiedChangesTheHeaderOnly()
        {
            string id = TestData.NewReceipt(("G00101M", 1));
            DataSet ds = receipt.SelectByID(id).Result;
            ds.Tables[0].Rows[0]["Remark"] = "changed";
            ds.Tables[0].Rows[0]["Phone"] = "13600000000";
            ds.Tables[1].Rows[0]["Quantity"] = 5;
            receipt.Save(ds, true, "tester");

            DataSet read = receipt.SelectByID(id).Result;
            Assert.Equal("changed", read.Tables[0].Rows[0]["Remark"]);
            Assert.Equal("13600000000", read.Tables[0].Rows[0]["Phone"]);
            Assert.Equal(1, read.Tables[1].Rows[0]["Quantity"]);
        }

        [Fact]
        public void FindAppliesEveryConditionWithData()
        {
            string id = TestData.NewReceipt(("G00101M", 1));
            string expressNo = (string)Head(id)["ExpressNo"];
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            string tomorrow = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");

            DataTable found = receipt.Find(TestData.Conditions(("ExpressNo", expressNo), ("StateID", "0"), ("Remark", ""),
                ("DateBegin", today), ("DateEnd", tomorrow)), "tester").Result.Tables["KS2_UnknownPuReceipt"];
            Assert.Equal(id, Assert.Single(found.Rows.Cast<DataRow>())["UnknownPuReceiptID"]);
            Assert.Equal("C01/天猫旗舰店", found.Rows[0]["Customer"]);

            Assert.Empty(receipt.Find(TestData.Conditions(("ExpressNo", expressNo), ("DateBegin", tomorrow)), "tester").Result.Tables[0].Rows);
            Assert.Empty(receipt.Find(TestData.Conditions(("ExpressNo", expressNo), ("StateID", "1")), "tester").Result.Tables[0].Rows);
        }

        [Fact]
        public void SelectByIDReadsHeaderAndGoodsWithTheirNames()
        {
            string id = TestData.NewReceipt(("G00101M", 1), ("G00102M", 1));
            TestData.Exec("UPDATE KS2_UnknownPuReceiptGoods SET ColorID = '99' WHERE UnknownPuReceiptID = $1 AND AutoID = 2", id);

            DataSet ds = receipt.SelectByID(id).Result;
            Assert.Equal("总仓", ds.Tables["KS2_UnknownPuReceipt"].Rows[0]["Warehouse_Na"]);
            DataRow line = Assert.Single(ds.Tables["KS2_UnknownPuReceiptGoods"].Rows.Cast<DataRow>());
            Assert.Equal("纯棉T恤", line["Goods_name"]);
            Assert.Equal("黑色", line["color"]);
        }
    }
}
