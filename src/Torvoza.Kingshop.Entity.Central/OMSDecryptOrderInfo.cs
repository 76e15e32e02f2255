/*
 * Identifies one order by platform code and ID, shop ID, oaid and EorderId, and carries the
 * receiver's name, tel, mobile and address. The example fills only the identifying fields.
 */
namespace Torvoza.Kingshop.Entity.Central
{
    /// <summary>
    /// 外部商家解密订单
    /// </summary>
    public class OMSDecryptOrderInfo
    {
        public string platformCode { get; set; }

        public int platformID { get; set; }

        public string ksCustomer_ID { get; set; }

        public string oaid { get; set; }

        public string EorderId { get; set; }

        public string name { get; set; }

        public string tel { get; set; }

        public string mobile { get; set; }

        public string address { get; set; }
    }
}
