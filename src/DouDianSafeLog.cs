/*
 * Sends login and order-operation risk-control events for one customer to the central API through
 * ApiEncryptClient.CallApi, and records the sent JSON against the local safe-log row when a call
 * succeeds. Each event is serialized twice: an inner object with the identifiers, users,
 * Unix-second time stamp, IP and MAC becomes the string event_json inside an outer object carrying
 * the numeric time. A per-installation CustomerUniqueID, created and stored on first use, is sent
 * as app_key in every event. Every failure is turned into a false return.
 */
using Torvoza.Kingshop.Api.Interface;
using System;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Commons;
using Newtonsoft.Json;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.Api.CentralSafe
{
    public class DouDianSafeLog : ISafeLog
    {
        public string KSCustomer_ID { get; set; }

        private readonly ApiInfo apiInfo;

        private readonly ApiEncryptClient apiClient;

        private string CustomerUniqueID { get; set; }

        private readonly string AppKey = "YOUR_ISV_APP_KEY";

        private readonly KS2_SafeLog _DalSafe = new KS2_SafeLog();
        /// <summary>
        /// Construction loads platform details for the customer and builds an ApiEncryptClient,
        /// which throws if the central options are not set.
        /// </summary>
        public DouDianSafeLog(string kSCustomer_ID)
        {
            KSCustomer_ID = kSCustomer_ID;
            apiInfo = new Common.Common().GetApiInfo(KSCustomer_ID);
            apiClient = new ApiEncryptClient();
            CustomerUniqueID = new NewDal.KS2_Commons().GetOptionsData("CustomerUniqueID").Trim();
            // A blank stored ID is replaced by a new GUID and saved, so later instances read and
            // reuse the same value.
            if (string.IsNullOrWhiteSpace(CustomerUniqueID))
            {
                CustomerUniqueID = Guid.NewGuid().ToString();
                new NewDal.KS2_Commons().SavaOptions("CustomerUniqueID", CustomerUniqueID);
            }
        }

        /// <summary>
        /// 用户登录日志
        /// </summary>
        /// <param name="logID"></param>
        /// <param name="user_id"></param>
        /// <param name="user_ip"></param>
        /// <param name="operationContent"></param>
        /// <param name="operationTime"></param>
        /// <param name="macAddress"></param>
        /// <returns>提交是否成功,中台是否风控需要读取日志处理</returns>
        public bool UpdateLoginLog(int logID, string user_id, string user_ip, string operationContent, DateTime operationTime, string macAddress)
        {
            // The user list holds only apiInfo.RealUserId; both time fields come from the same
            // Unix-second conversion, here as a string.
            var ob1 = new
            {
                app_key = CustomerUniqueID,
                isv_key = AppKey,
                users = new string[] { apiInfo.RealUserId },
                record = true,
                timeStamp = ConvertTimeStamp(operationTime).ToString(),
                user_place = "",
                ip = ConvertService.ConvertToString(user_ip),
                mac = ConvertService.ConvertToString(macAddress),
                login_method = "ISV",
                os_type = "Windows",
            };
            // The same settings are used for the inner and outer objects, so nulls are dropped at
            // both levels and the PropertySortResolver applies to both.
            var jsetting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new PropertySortResolver()
            };

            // event_json is a serialized string, so the outer payload carries it as escaped JSON
            // text.
            var ob2 = new
            {
                time = ConvertTimeStamp(operationTime),
                event_json = JsonConvert.SerializeObject(ob1, jsetting)
            };
            string requestJson = JsonConvert.SerializeObject(ob2, jsetting);

            bool isOk = true;
            try
            {
                // The sent JSON is recorded on the log row only after the call reports success.
                isOk = CallLogApi(requestJson, "antispam.userLogin");
                if (isOk)
                {
                    _DalSafe.UpdateSafeLogSendJson(logID, requestJson);
                }
            }
            catch (Exception)
            {
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// 订单操作日志
        /// </summary>
        /// <param name="logID"></param>
        /// <param name="user_id"></param>
        /// <param name="user_ip"></param>
        /// <param name="operationContent"></param>
        /// <param name="operationTime"></param>
        /// <param name="order_ids">多个订单逗号分隔</param>
        /// <param name="ksServerUrl"></param>
        /// <param name="macAddress"></param>
        /// <returns></returns>
        public bool UpdateOrderInfoLog(int logID, string user_id, string user_ip, string operationContent, DateTime operationTime, string order_ids, string ksServerUrl, string macAddress, string fileMD5)
        {
            bool isOk = true;

            var ob1 = new
            {
                app_key = CustomerUniqueID,
                isv_key = AppKey,
                users = new string[] { apiInfo.RealUserId },
                order_ids = order_ids.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries),
                operation = ConvertOperationType(operationContent),
                timeStamp = ConvertTimeStamp(operationTime).ToString(),
                client_url = ksServerUrl,
                ip = user_ip,
                mac = macAddress,
                os_type = "Windows",
            };
            var jsetting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new PropertySortResolver()
            };

            var ob2 = new
            {
                time = ConvertTimeStamp(operationTime),
                event_json = JsonConvert.SerializeObject(ob1, jsetting)
            };
            string requestJson = JsonConvert.SerializeObject(ob2, jsetting);
            try
            {
                // Same flow as the login event but posted as antispam.orderQuery.
                isOk = CallLogApi(requestJson, "antispam.orderQuery");
                if (isOk)
                {
                    _DalSafe.UpdateSafeLogSendJson(logID, requestJson);
                }
            }
            catch (Exception)
            {
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// 调用中台方法
        /// </summary>
        /// <param name="requestJson"></param>
        /// <param name="apiName"></param>
        /// <returns></returns>
        private bool CallLogApi(string requestJson, string apiName)
        {
            // Returns true whenever the call and the response parsing complete, whatever the
            // decision; only exceptions yield false.
            bool isOk = true;
            try
            {
                string sJson = apiClient.CallApi(KSCustomer_ID, apiInfo.PlatformCode, apiName, requestJson);
                // Template giving JsonToAnonymousType the expected response shape; its values are
                // replaced by the parsed response.
                var obj = new
                {
                    code = 10000,
                    message = "success",
                    data = new
                    {
                        decision = new
                        {
                            decision = "PASS",
                            detail = "detail",
                            hint = "hint"
                        }
                    }
                };
                obj = UstomConvert.JsonToAnonymousType(sJson, obj);
                // A decision other than PASS, compared case-insensitively, is only logged with the
                // request and response; it does not change the return value.
                if (obj != null && obj.data != null && obj.data.decision != null && obj.data.decision.decision.ToUpper() != "PASS")
                {
                    Log.Instance.SaveLog("SafeLogDouDian.CallLogApi", "请求参数：" + requestJson + "  返回结果：" + sJson);
                }
            }
            catch (Exception)
            {
                isOk = false;
            }
            return isOk;
        }

        /// <summary>
        /// Maps operation text to event names: print and preview both map to print_order, and any
        /// other text maps to an empty string.
        /// </summary>
        private string ConvertOperationType(string operationContent)
        {
            switch (operationContent)
            {
                case "打印":
                case "预览":
                    return "print_order";
                case "查询":
                    return "view_order";
                case "查询列表":
                    return "view_order_list";
                case "导出列表":
                    return "export_order_list";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Converts to UTC and counts seconds since the Unix epoch; Convert.ToInt64 rounds the
        /// fractional seconds, so 90.6 seconds after the epoch gives 91.
        /// </summary>
        private static long ConvertTimeStamp(DateTime time)
        {
            return Convert.ToInt64((time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds);
        }
    }
}
