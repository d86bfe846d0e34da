using System;
using System.Data;
using System.Data.Common;

namespace Torvoza.Fgs.DAL
{
    public static class WareReceiveReturn
    {
        public static string Save(DataSet ds, bool isModify, DbTransaction tran, string userNo)
        {
            throw new NotImplementedException();
        }
    }
}
