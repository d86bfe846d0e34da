// Example: saves a receipt for a returned parcel with two goods lines, finds it by its express
// number, reads it back by its number and prints what came back. Needs the sample data (sql/sample.sql).
using System;
using System.Data;
using Torvoza.Kingshop.NewDal;

var receipt = new KS2_UnknownPuReceipt();

// An empty read gives the tables with the columns that Save takes.
DataSet ds = receipt.SelectByID("").Result;
DataRow head = ds.Tables["KS2_UnknownPuReceipt"].NewRow();
head["Customer_ID"] = "C01";
head["Warehouse_No"] = "W01";
head["LogisticsID"] = "SF";
head["ExpressNo"] = "SF" + DateTime.Now.ToString("yyyyMMddHHmmss");
head["DeliveryName"] = "王五";
head["Phone"] = "13700000000";
head["DeliveryState"] = "浙江省";
head["DeliveryCity"] = "杭州市";
head["DeliveryDistrict"] = "西湖区";
head["DeliveryAddress"] = "文三路100号";
head["Remark"] = "包裹里没有订单信息";
ds.Tables["KS2_UnknownPuReceipt"].Rows.Add(head);
DataTable goods = ds.Tables["KS2_UnknownPuReceiptGoods"];
goods.Rows.Add(1, null, "G00101M", "G001", "纯棉T恤", "01", "黑色", "", "M", 1, 99m, 99m, 99m);
goods.Rows.Add(2, null, "G00201L", "G002", "休闲长裤", "01", "黑色", "", "L", 2, 199m, 199m, 398m);
receipt.Save(ds, false, "admin");
string id = (string)head["UnknownPuReceiptID"];
Console.WriteLine("Saved " + id);

DataSet condition = new DataSet();
DataTable conditions = condition.Tables.Add();
conditions.Columns.Add("ID");
conditions.Columns.Add("Data");
conditions.Rows.Add("ExpressNo", head["ExpressNo"]);
foreach (DataRow found in receipt.Find(condition, "admin").Result.Tables[0].Rows)
{
    Console.WriteLine("Found " + found["UnknownPuReceiptID"] + " " + found["Status"] + " " + found["Customer"] + " " + found["Logistics"] + " " + found["CreateTime"]);
}

DataSet read = receipt.SelectByID(id).Result;
foreach (DataTable table in read.Tables)
{
    Console.WriteLine(table.TableName + ":");
    foreach (DataRow row in table.Rows)
    {
        Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
    }
}
