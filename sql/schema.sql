-- Schema of the unknown-parcel returns data-access layer, in PostgreSQL's dialect: the given
-- T-SQL is written for SQL Server, which these machines lack, and stubs/SqlServer runs it here.
-- Unquoted names fold to lower case. Flags that the given SQL compares with 0 are integers.
-- Size quantities stand in the columns S1..S10; vGoodsSize says which size each one holds.

CREATE TABLE Warehouse (Warehouse_No varchar(20) PRIMARY KEY, Warehouse_Na varchar(100));
CREATE TABLE Customer (Customer_ID varchar(20) PRIMARY KEY, Abbrev varchar(100));
CREATE TABLE KS2_Customer (KSCustomer_ID varchar(20) PRIMARY KEY, Customer_ID varchar(20), PlatformID int,
  SellerNo varchar(50), SendPerson varchar(50), SendPhone varchar(50), SendMobile varchar(50),
  SendAddress varchar(200), SendZip varchar(20), AppKey varchar(100), RealUserId varchar(100));
CREATE TABLE KS2_Options (KSCustomer_ID varchar(20), Key varchar(50), Data varchar(200), PRIMARY KEY (KSCustomer_ID, Key));
CREATE TABLE ChannelOptions (ChannelID varchar(20), OptionType varchar(20), Name varchar(50), Data varchar(200));
CREATE TABLE KS2_Logistics (LogisticsID varchar(20) PRIMARY KEY, LogisticsName varchar(50), CpCode varchar(20),
  ExpressType varchar(20), ProductCode varchar(20));
CREATE TABLE KS2_ExpressEBillTemplate (CpCode varchar(20), TemplateUrl varchar(200));

CREATE TABLE DictColor (ColorID varchar(20) PRIMARY KEY, Color varchar(50));
CREATE TABLE SizeClassDetail (Size_class varchar(20), Size varchar(20), FieldName varchar(10), PRIMARY KEY (Size_class, Size));
CREATE TABLE Goods (Goods_No varchar(30) PRIMARY KEY, Goods_Name varchar(100), Size_class varchar(20),
  Year varchar(10), Range varchar(50), Season varchar(20), Unit varchar(10), Category varchar(50), Brand varchar(50),
  Pattern varchar(50), Material varchar(50), Authorisation varchar(50), NewOld varchar(20), Sex varchar(10),
  Input_Date timestamp, UnitPrice numeric(18,2), Material1 varchar(50), Material2 varchar(50), Material3 varchar(50),
  ProducingArea varchar(50), ExecuteStandard varchar(50), InsideMaterial varchar(50), FillMaterial varchar(50),
  Reserve1 varchar(50), Reserve2 varchar(50), Reserve3 varchar(50), Reserve4 varchar(50), helpremember varchar(50),
  manufacturer varchar(50), supply_no varchar(50), goodsremark varchar(200), wholesaleprice numeric(18,2),
  dpprice2 numeric(18,2), dpprice3 numeric(18,2), dpprice4 numeric(18,2), dpprice5 numeric(18,2), dpprice6 numeric(18,2), dpprice7 numeric(18,2), dpprice8 numeric(18,2), dpprice9 numeric(18,2), dpprice10 numeric(18,2), dpprice11 numeric(18,2), dpprice12 numeric(18,2),
  TaxRate numeric(18,4), Property varchar(50), XingZhi varchar(50),
  Definition1 varchar(50), Definition2 varchar(50), Definition3 varchar(50), Definition4 varchar(50), Definition5 varchar(50), Definition6 varchar(50), Definition7 varchar(50), Definition8 varchar(50),
  Category2 varchar(50), GoodsDate varchar(20), Designer varchar(50), SafeCategory varchar(50), DpPart varchar(100), SizeTypeID varchar(20));
CREATE TABLE BarCode (BarCode varchar(50) PRIMARY KEY, Goods_No varchar(30), ColorID varchar(20), Long varchar(20), Size varchar(20));
CREATE TABLE StockDetail (Warehouse_No varchar(20), Goods_No varchar(30), ColorID varchar(20), Long varchar(20), S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int);
CREATE VIEW vGoodsSize AS
  SELECT G.Goods_No, D.Size, D.FieldName FROM Goods G INNER JOIN SizeClassDetail D ON D.Size_class = G.Size_class;
CREATE VIEW vGoodsColor AS
  SELECT DISTINCT B.Goods_No, B.ColorID, C.Color FROM BarCode B INNER JOIN DictColor C ON C.ColorID = B.ColorID;

CREATE TABLE KS2_UnknownPuReceiptStatus (ID int PRIMARY KEY, Status varchar(20));
INSERT INTO KS2_UnknownPuReceiptStatus VALUES (0, '未处理'), (1, '已同意'), (2, '已入库'), (3, '待寄回'), (4, '已拒绝'), (5, '已关联订单');
CREATE TABLE KS2_UnknownPuReceipt (UnknownPuReceiptID varchar(20) PRIMARY KEY, CreateTime timestamp, StatusID int NOT NULL DEFAULT 0,
  Customer_ID varchar(20), Warehouse_No varchar(20), PureceiptID varchar(20), LogisticsID varchar(20), ExpressNo varchar(50),
  ReceiveUnit varchar(100), DeliveryName varchar(50), Phone varchar(50), RenoticeID varchar(20), DeliveryState varchar(50),
  DeliveryCity varchar(50), DeliveryDistrict varchar(50), DeliveryAddress varchar(200), Remark varchar(200), UpdateTime timestamp,
  ReturnLogisticsID varchar(20), ReturnExpressNo varchar(50));
CREATE TABLE KS2_UnknownPuReceiptGoods (AutoID int, UnknownPuReceiptID varchar(20), BarCode varchar(50), Goods_No varchar(30),
  ColorID varchar(20), Long varchar(20), Size varchar(20), Quantity int, UnitPrice numeric(18,2), BalancePrice numeric(18,2),
  TotalFee numeric(18,2), PRIMARY KEY (UnknownPuReceiptID, AutoID));
CREATE TABLE KS2_UnknownPuReceiptExpressEBill (UnknownPuReceiptID varchar(20), WaybillCode varchar(50), ShortAddress varchar(100),
  Feature varchar(200), PrintConfig text, ShippingBranchCode varchar(50), ShippingBranchName varchar(100),
  PackageCenterCode varchar(50), PackageCenterName varchar(100));

-- Warehouse return receipts (收退货单) and their supplier-return (SS) lines.
CREATE TABLE PuReceipt (PureceiptID varchar(20) PRIMARY KEY, Warehouse_No varchar(20), Receipt_Date timestamp, Operator varchar(50),
  Remark varchar(200), Type varchar(10), Customer_ID varchar(20), Posted int, ReturnType varchar(20), Waster int, JiZhang int,
  PriceType varchar(20), IsInclueTax int, RenoticeID varchar(20), RetailOrderID varchar(50));
CREATE TABLE PuReceiptGoods (PureceiptGoodsID int PRIMARY KEY, PureceiptID varchar(20), Goods_No varchar(30), Quantity int,
  UnitPrice numeric(18,2), BalancePrice numeric(18,2), Explain varchar(100));
CREATE TABLE PuReceiptDetail (PureceiptGoodsID int, ColorID varchar(20), Long varchar(20), S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int);
CREATE TABLE PuReceiptSSGoods (PuReceiptSSGoodsID int PRIMARY KEY, PureceiptID varchar(20), Goods_No varchar(30), Quantity int,
  UnitPrice numeric(18,2), BalancePrice numeric(18,2), Explain varchar(100), NotTaxPrice numeric(18,2), LowerBalancePrice numeric(18,2));
CREATE TABLE PuReceiptSSDetail (PuReceiptSSGoodsID int, ColorID varchar(20), Long varchar(20), S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int);
CREATE TABLE AccountingList (AccountingListID int, PureceiptID varchar(20), Amount numeric(18,2));
CREATE TABLE Accounting (AccountingListID int, AccountName varchar(50), Amount numeric(18,2));

-- Retail orders, return applies and return notices (退货通知单).
CREATE TABLE KS2_RetailOrder (RetailOrderID varchar(50) PRIMARY KEY, KSCustomer_ID varchar(20), OperatorStatusID int,
  IsMerge int, IsSplit int, BuyerNo varchar(50), ReceiverName varchar(50), ReceiverMobile varchar(50),
  ReceiverAddress varchar(200), ExpressNo varchar(50));
CREATE TABLE KS2_RetailOrderGoods (AutoID int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, RetailOrderID varchar(50),
  BarCode varchar(50), Goods_No varchar(30), ColorID varchar(20), Long varchar(20), Size varchar(20), Quantity int,
  DiscountPrice numeric(18,2));
CREATE TABLE KS2_RenoticeApply (RenoticeApplyID varchar(20) PRIMARY KEY, RetailOrderID varchar(50), RenoticeID varchar(20), Status int);
CREATE TABLE KS2_RenoticeApplyGoods (RenoticeApplyID varchar(20), KSAutoID int, BarCode varchar(50), Goods_No varchar(30),
  ColorID varchar(20), Long varchar(20), Size varchar(20), Quantity int);
CREATE TABLE Renotice (RenoticeID varchar(20) PRIMARY KEY, RetailOrderID varchar(50), Warehouse_No varchar(20), Customer_ID varchar(20),
  ReturnLogisticsName varchar(50), ReturnExpressNo varchar(50), ReturnPostFee numeric(18,2), PostFeeBears varchar(20),
  IsExchange boolean, IsReturnInvoice boolean, Operator varchar(50), CreateTime timestamp);
CREATE TABLE RenoticeGoods (RenoticeGoodsID int PRIMARY KEY, RenoticeID varchar(20), Goods_No varchar(30), Quantity int,
  UnitPrice numeric(18,2), DiscountPrice numeric(18,2), Explain varchar(100));
CREATE TABLE RenoticeDetail (RenoticeGoodsID int, ColorID varchar(20), Long varchar(20), S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int);
CREATE TABLE KS2_ReturnRenotice (RenoticeID varchar(20), BarCode varchar(50), EOrderGoodsID int, Quantity int);
CREATE TABLE KS2_CustomerReNotice (CustomerReNoticeID varchar(20) PRIMARY KEY, RetailOrderID varchar(50));
CREATE TABLE KS2_CustomerReNoticeGoods (CustomerReNoticeID varchar(20), EOrderGoodsID int, Goods_No varchar(30),
  ColorID varchar(20), Long varchar(20), Size varchar(20), Quantity int);

-- p_GetColDataFromSize(colTable, rowTable): makes rowTable from colTable with one row per non-empty
-- size column: the other columns, the Size that vGoodsSize gives that column, and its Quantity.
CREATE PROCEDURE p_GetColDataFromSize(colTable text, rowTable text) LANGUAGE plpgsql AS $$
DECLARE
  others text;
  sizes text;
BEGIN
  SELECT string_agg('C.' || quote_ident(column_name), ',' ORDER BY ordinal_position) FILTER (WHERE column_name !~* '^s[0-9]+$'),
         string_agg(format('(%L, C.%I)', upper(column_name), column_name), ',') FILTER (WHERE column_name ~* '^s[0-9]+$')
    INTO others, sizes
    FROM information_schema.columns WHERE table_name = colTable AND table_schema = current_schema();
  EXECUTE format('CREATE TABLE %I AS SELECT %s, V.Size, Q.Quantity FROM %I C'
    || ' CROSS JOIN LATERAL (VALUES %s) Q (FieldName, Quantity)'
    || ' INNER JOIN vGoodsSize V ON V.Goods_No = C.Goods_No AND V.FieldName = Q.FieldName'
    || ' WHERE COALESCE(Q.Quantity, 0) <> 0', rowTable, others, colTable, sizes);
END $$;
