using System;
using System.Data;

namespace Torvoza.Kingshop.Dal.RetailOrderProcess
{
    public class KS2_RetailOrderProcess
    {
        public string ReturnRetailOrder(DataSet ds, string userNo)
        {
            throw new NotImplementedException();
        }
    }
}
