/*
 * Holds one order's identifiers, receiver contact details, search keywords and a date range as
 * plain settable strings.
 */
namespace Torvoza.Kingshop.Api.CentralSafe
{
 public  class orderSensitiveInfo
    {
        public string OrderNo { get; set; }

        public string EOrderID { get; set; }
        /// <summary>
        /// 收货地址
        /// </summary>
        public string ReceiverAddress { get; set; }
        /// <summary>
        /// 收货人姓名
        /// </summary>
        public string ReceiverName { get; set; }
        /// <summary>
        /// 收货人手机
        /// </summary>
        public string ReceiverMobile { get; set; }
        /// <summary>
        /// 收货人电话
        /// </summary>
        public string ReceiverPhone { get; set; }
        /// <summary>
        /// 关键字 
        /// </summary>
        public string KeyWord { get; set; }
 
        public string KeyWordByPhone { get; set; }
		public string KeyWordByText { get; set; }

        public string startDate
        {
            get;set;

        }

        public string endDate
        {

            get;set;

        }


        /// <summary>
        /// MemberwiseClone makes a shallow copy whose properties point to the same string
        /// instances. This is enough because strings cannot be changed in place, so setting a
        /// property on the copy leaves the original unchanged.
        /// </summary>
        public orderSensitiveInfo Clone()
        {
            return this.MemberwiseClone() as orderSensitiveInfo;
        }
    }
}
