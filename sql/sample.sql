-- Sample master data for the example and for trying the jobs by hand (PostgreSQL dialect).
INSERT INTO Warehouse VALUES ('W01', '总仓');
INSERT INTO Customer VALUES ('C01', '天猫旗舰店'), ('C02', '京东专卖店');
INSERT INTO KS2_Customer (KSCustomer_ID, Customer_ID, PlatformID, SellerNo, SendPerson, SendPhone, SendMobile, SendAddress, SendZip)
  VALUES ('KS01', 'C01', 1, 'seller01', '张三', '0571-88880000', '13800000000', '杭州市西湖区文一路1号', '310000');
INSERT INTO KS2_Options VALUES ('KS01', 'KS2_EExpressNo', 'True'), ('KS01', 'KS2_WaybillRealUserId', '2200001'),
  ('KS01', 'KS2_WaybillAppKey', 'appkey-ks01');
INSERT INTO KS2_Logistics VALUES ('SF', '顺丰速运', 'SF', '1', 'SF001'), ('YTO', '圆通速递', 'YTO', '1', 'YTO01');
INSERT INTO KS2_ExpressEBillTemplate VALUES ('SF', 'http://localhost/templates/sf'), ('YTO', 'http://localhost/templates/yto');
INSERT INTO ChannelOptions VALUES ('W01', 'Warehouse', 'SFUrl', 'http://localhost/sf'), ('W01', 'Warehouse', 'CustID', '0571000001');
INSERT INTO DictColor VALUES ('01', '黑色'), ('02', '白色');
INSERT INTO SizeClassDetail VALUES ('A', 'S', 'S1'), ('A', 'M', 'S2'), ('A', 'L', 'S3'), ('A', 'XL', 'S4');
INSERT INTO Goods (Goods_No, Goods_Name, Size_class, Year, Season, Unit, Brand, UnitPrice)
  VALUES ('G001', '纯棉T恤', 'A', '2026', '夏', '件', 'KS', 99), ('G002', '休闲长裤', 'A', '2026', '秋', '条', 'KS', 199);
INSERT INTO BarCode VALUES ('G00101S', 'G001', '01', '', 'S'), ('G00101M', 'G001', '01', '', 'M'), ('G00101L', 'G001', '01', '', 'L'),
  ('G00102M', 'G001', '02', '', 'M'), ('G00201M', 'G002', '01', '', 'M'), ('G00201L', 'G002', '01', '', 'L');
INSERT INTO KS2_RetailOrder VALUES ('RO0001', 'KS01', 5, 0, 0, 'buyer01', '李四', '13900000000', '上海市浦东新区世纪大道1号', 'SF1000001');
INSERT INTO KS2_RetailOrderGoods (RetailOrderID, BarCode, Goods_No, ColorID, Long, Size, Quantity, DiscountPrice)
  VALUES ('RO0001', 'G00101M', 'G001', '01', '', 'M', 2, 89), ('RO0001', 'G00201L', 'G002', '01', '', 'L', 1, 179);
