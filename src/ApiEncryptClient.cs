/*
 * Wraps the central API's HTTP endpoints used to encrypt, decrypt, index-search and
 * sensitive-word-check order receiver fields, to run the qimen order and receiver queries, and to
 * forward generic platform calls. Every public operation builds an anonymous object, serializes it
 * to JSON and hands it to DoPost, which prefixes "/api" to the path and attaches an access token.
 * GetAccessToken reuses a token cached in CommonGlobal.CentralAccessToken and fetches a new one
 * over DoGet when needed, so the cache is shared by every instance. The base address and
 * credentials come from stored options when an instance is built, and the constructor throws if
 * any of them is empty.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Entity.Central;
using Torvoza.Kingshop.NewDal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Torvoza.Kingshop.Entity.Common;

namespace Torvoza.Kingshop.Api.CentralSafe
{

    /// <summary>
    /// Holds the central base address, key and secret read once at construction; the access token
    /// is not held here but in the shared CommonGlobal cache.
    /// </summary>
    public class ApiEncryptClient
    {
        /// <summary>
        /// WebClient subclass that can apply a custom timeout to each HttpWebRequest it creates;
        /// DoPost uses it, DoGet uses a plain WebClient.
        /// </summary>
        internal class WebClientEx : WebClient
        {
            /// <summary>
            /// Timeout in milliseconds; the default of 0 leaves the request's own timeouts
            /// unchanged.
            /// </summary>
            public int Timeout = 0;

            protected override WebRequest GetWebRequest(Uri address)
            {
                HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
                // Both the connect/response timeout and the stream read/write timeout are set, so
                // a slow response body is bounded by the same limit as the initial response.
                if (Timeout > 0)
                {
                    request.Timeout = Timeout;
                    request.ReadWriteTimeout = Timeout;
                }
                return request;
            }
        }

        /// <summary>
        /// Drops null-valued properties from serialized payloads, so optional fields such as unset
        /// timestamps are omitted instead of being sent as null.
        /// </summary>
        public readonly JsonSerializerSettings jsetting;

        private readonly string BaseUrl;

        private readonly string AppKey;

        private readonly string AppSecret;


        /// <summary>
        /// Reads the three central options through KS2_Commons; any of them being null or empty
        /// makes construction fail, so callers can assume all three are non-empty afterwards.
        /// </summary>
        public ApiEncryptClient()
        {
            var _Dal = new KS2_Commons();
            BaseUrl = _Dal.GetOptionsData("CentralApiAddress");
            AppKey = _Dal.GetOptionsData("CentralAppKey");
            AppSecret = _Dal.GetOptionsData("CentralAppSecret");

            // Checks run in a fixed order, so when several options are missing only the address
            // error is reported.
            if (string.IsNullOrEmpty(BaseUrl))
            {
                throw new Exception("[CentralAPI] 未设置 ApiAddress ");
            }

            if (string.IsNullOrEmpty(AppKey))
            {
                throw new Exception("[CentralAPI] 未设置 AppKey ");
            }

            if (string.IsNullOrEmpty(AppSecret))
            {
                throw new Exception("[CentralAPI] 未设置 AppSecret ");
            }
            jsetting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// 脱敏
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="platformID"></param>
        /// <param name="orderInfos"></param>
        /// <returns></returns>
        public string EncryptValue(string ksCustomer_ID, int platformID, List<orderSensitiveInfo> orderInfos)
        {
            // Sends one batchEncrypt request for all orders: each order adds one entry per
            // non-blank field, in the fixed order phone, mobile, name, address, text keyword,
            // phone keyword, each tagged with its EOrderID. An empty list still sends a request
            // with an empty data array.
            string method = "/onlineOrder/batchEncrypt";
            List<object> dataList = new List<object>();

            for (int i = 0; i < orderInfos.Count; i++)
            {
                // contentType follows the field kind: 3 for phone, mobile and phone keyword, 2 for
                // name and text keyword, 1 for address. For example, an order with only a mobile
                // and an address yields two entries typed 3 and 1.
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverPhone,
                        contentType = 3
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverMobile,
                        contentType = 3
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverName,
                        contentType = 2
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverAddress,
                        contentType = 1
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByText))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].KeyWordByText,
                        contentType = 2
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByPhone))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].KeyWordByPhone,
                        contentType = 3
                    };
                    dataList.Add(data);
                }
            }

            // Envelope shared by every batch call in this class: the customer ID, the platform
            // code resolved from the numeric platform ID, and the flat entry list across all
            // orders.
            var d = new
            {
                ksCustomer_ID = ksCustomer_ID,
                platformCode = ConvertToPlatformCode(platformID),
                data = dataList
            };
            // Returns the raw response text; an empty string comes back when DoPost obtained no
            // token.
            string json = JsonConvert.SerializeObject(d, jsetting);
            string result = DoPost(method, json);
            return result;
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="platformID"></param>
        /// <param name="orderInfos"></param>
        /// <returns></returns>
        public string DecryptValue(string ksCustomer_ID, int platformID, List<orderSensitiveInfo> orderInfos, Guid guid)
        {
            // Like EncryptValue but sends only the four receiver fields, without contentType and
            // without the keyword fields, to batchDecrypt.
            string method = "/onlineOrder/batchDecrypt";
            List<object> dataList = new List<object>();

            for (int i = 0; i < orderInfos.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverPhone
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverMobile
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverName
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverAddress
                    };
                    dataList.Add(data);
                }
            }

            var d = new
            {
                ksCustomer_ID = ksCustomer_ID,
                platformCode = ConvertToPlatformCode(platformID),
                data = dataList
            };
            string json = JsonConvert.SerializeObject(d, jsetting);

            string jsonStr = DoPost(method, json);

            // After the call, finds the in-memory API log whose ID equals
            // SingleInstanceVariable.ApiGuID and stamps every parameter entry carrying the
            // caller's guid with the request time, request JSON, raw response and endpoint path.
            // When no log or no parameter list exists, the null-conditional operators make this a
            // no-op.
            SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID)?.Parameter?.ForEach(s =>
            {
                if (s.guid == guid)
                {
                    s.RequestDateTime = DateTime.Now;
                    s.Result = jsonStr;
                    s.IsSuccess = false;
                    s.RequestParam = json;
                    s.ThirdApiName = method;
                }
            });

            return jsonStr;
        }

        /// <summary>
        /// 查询索引
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="platformID"></param>
        /// <param name="orderInfos"></param>
        /// <returns></returns>
        public string SearchValue(string ksCustomer_ID, int platformID, List<orderSensitiveInfo> orderInfos)
        {
            // Builds batchSearchIndex entries with content and contentType only, with no order ID,
            // so identical values from different orders produce repeated entries.
            string method = "/onlineOrder/batchSearchIndex";
            List<object> dataList = new List<object>();

            for (int i = 0; i < orderInfos.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    var data = new
                    {
                        content = orderInfos[i].ReceiverPhone,
                        contentType = 3
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    var data = new
                    {
                        content = orderInfos[i].ReceiverMobile,
                        contentType = 3
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    var data = new
                    {
                        content = orderInfos[i].ReceiverName,
                        contentType = 2
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    var data = new
                    {
                        content = orderInfos[i].ReceiverAddress,
                        contentType = 1
                    };
                    dataList.Add(data);
                }

                // Here the phone keyword is added before the text keyword, the reverse of
                // EncryptValue's order, which changes the entry sequence in the request.
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByPhone))
                {
                    var data = new
                    {
                        content = orderInfos[i].KeyWordByPhone,
                        contentType = 3
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByText))
                {
                    var data = new
                    {
                        content = orderInfos[i].KeyWordByText,
                        contentType = 2
                    };
                    dataList.Add(data);
                }
            }

            var d = new
            {
                ksCustomer_ID = ksCustomer_ID,
                platformCode = ConvertToPlatformCode(platformID),
                data = dataList
            };
            string json = JsonConvert.SerializeObject(d, jsetting);
            string result = DoPost(method, json);
            return result;
        }

        /// <summary>
        /// 敏感词
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="platformID"></param>
        /// <param name="orderInfos"></param>
        /// <returns></returns>
        public string SensitiveValue(string ksCustomer_ID, int platformID, List<orderSensitiveInfo> orderInfos)
        {
            // Sends the four receiver fields with their order IDs and no contentType to
            // batchSensitive.
            string method = "/onlineOrder/batchSensitive";
            List<object> dataList = new List<object>();

            for (int i = 0; i < orderInfos.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverPhone
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverMobile
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverName
                    };
                    dataList.Add(data);
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    var data = new
                    {
                        eorderId = orderInfos[i].EOrderID,
                        content = orderInfos[i].ReceiverAddress
                    };
                    dataList.Add(data);
                }
            }

            var d = new
            {
                ksCustomer_ID = ksCustomer_ID,
                platformCode = ConvertToPlatformCode(platformID),
                data = dataList
            };

            string json = JsonConvert.SerializeObject(d, jsetting);
            string result = DoPost(method, json);
            return result;
        }

        /// <summary>
        /// 转换平台CODE
        /// </summary>
        /// <param name="platformID"></param>
        /// <returns></returns>
        private string ConvertToPlatformCode(int platformID)
        {
            // Three platforms map to literal codes; every other ID falls back to the PlatformCode
            // of a CentralParameterAttribute on the matching EPlatform member.
            string platformCode = string.Empty;
            switch (platformID)
            {
                case (int)EPlatform.XiaoDian:
                    platformCode = "xiaodian";
                    break;
                case (int)EPlatform.KuaiShou:
                    platformCode = "kuaishou";
                    break;
                case (int)EPlatform.YouZan:
                    platformCode = "youzan";
                    break;
                // An ID that is not an EPlatform member, or a member without the attribute, leaves
                // the code as an empty string, which is still serialized because only nulls are
                // dropped.
                default:
                    if (Enum.IsDefined(typeof(EPlatform), platformID))
                    {
                        var platformEnum = (EPlatform)platformID;
                        var platformAttr = platformEnum.GetEnumAttribute<CentralParameterAttribute>();
                        if (platformAttr != null)
                        {
                            platformCode = platformAttr.PlatformCode;
                        }
                    }
                    break;
            }
            return platformCode;
        }

        /// <summary>
        /// post方式请求接口
        /// </summary>
        /// <param name="method"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        private string DoPost(string method, string json)
        {
            // The address is the path with "/api" in front, e.g. "/onlineOrder/batchEncrypt"
            // becomes BaseUrl + "/api/onlineOrder/batchEncrypt".
            string address = string.Format("/api{0}", method);
            string accessToken = GetAccessToken();
            // An empty token ends the call early with an empty result and no request sent; a
            // failure to obtain a token throws from GetAccessToken instead.
            if (string.IsNullOrEmpty(accessToken)) return "";

            string url = BaseUrl + address;
            using (WebClientEx wc = new WebClientEx())
            {
                wc.Headers.Add("Content-Type", "application/json");
                wc.Headers.Add("Access-Token", accessToken);
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                // 180000 ms is three minutes, applied to both the response wait and body reads.
                wc.Timeout = 180000;
                // UploadData throws a WebException on a non-success HTTP status, so callers see
                // errors as exceptions rather than as a response string.
                byte[] responseBytes = wc.UploadData(url, "POST", bytes);
                string responseString = Encoding.UTF8.GetString(responseBytes);
                // Request and response are written to the log only when the EnableLogRecord
                // setting converts to true; a missing or unconvertible value counts as false.
                if (UstomConvert.ToBool(Commons.Common.GetSettingsValue(ConfigSettingsEnums.EnableLogRecord, ""), false))
                    Log.Instance.SaveLog(url, "请求参数：" + json + "\r\n返回数据+" + responseString);

                return responseString;
            }
        }

        /// <summary>
        /// 获取中台token
        /// </summary>
        /// <returns></returns>
        private string GetAccessToken()
        {
            // The cached token is shared across instances and is reused while its expiry lies more
            // than half an hour ahead.
            if (CommonGlobal.CentralAccessToken != null)
            {
                // Expiry is ApplyTime plus ExpiresIn milliseconds. Example: applied at 10:00 with
                // ExpiresIn 7200000 gives an expiry of 12:00, so the cache is used until 11:30 and
                // a new token is requested after that.
                if (CommonGlobal.CentralAccessToken.ApplyTime.AddMilliseconds(CommonGlobal.CentralAccessToken.ExpiresIn) > DateTime.Now.AddHours(0.5))
                {
                    return CommonGlobal.CentralAccessToken.Token;
                }
            }
            string method = "/auth/access-token";
            Dictionary<string, string> dic = new Dictionary<string, string>
            {
                { "appKey", AppKey },
                { "appSecret", AppSecret }
            };
            // Credentials are sent as query-string parameters on a GET to
            // "/api/auth/access-token".
            string result = DoGet(method, dic);

            JObject jObject;
            try
            {
                // A response that is not JSON turns into an exception carrying the raw text; a
                // JSON array or scalar makes the "as" cast yield null.
                jObject = JsonConvert.DeserializeObject(result) as JObject;
            }
            catch (Exception)
            {
                throw new Exception("解析中台消息失败：" + result);
            }

            // The message is compared case-insensitively with "OK", so "ok" or "Ok" also count as
            // success.
            if (jObject["message"].ToString().ToUpper() == "OK")
            {
                AccessToken at = new AccessToken
                {
                    Token = ConvertService.ConvertToString(jObject["token"]),
                    ExpiresIn = ConvertService.ConvertToInt64(jObject["ExpiresIn"]),
                    ApplyTime = DateTime.Now
                };
                // Replaces the shared cache, and ApplyTime is the local time of receipt, so every
                // instance now reuses this token.
                CommonGlobal.CentralAccessToken = at;
                return at.Token;
            }
            else
            {
                Log.Instance.SaveLog("获取中台Token失败", result);
                throw new Exception("获取中台Token失败");
            }
        }

        /// <summary>
        /// get方式请求接口
        /// </summary>
        /// <param name="method"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        private string DoGet(string method, Dictionary<string, string> param)
        {
            // Builds "key=value&" pairs with only the values URI-escaped, then appends them after
            // a "?".
            string address = string.Format("/api{0}", method);
            StringBuilder builder = new StringBuilder();
            if (param != null && param.Count > 0)
            {
                foreach (var item in param)
                {
                    builder.AppendFormat("{0}={1}&", item.Key, Uri.EscapeDataString(item.Value));
                }
                // Removes the trailing '&', e.g. "appKey=a&appSecret=b&" becomes
                // "appKey=a&appSecret=b"; this runs only when at least one pair was written.
                builder.Length -= 1;
            }
            // With no parameters the URL still ends in a bare "?".
            string url = BaseUrl + address + "?" + builder.ToString();
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                var bytes = wc.DownloadData(url);
                var responseString = Encoding.UTF8.GetString(bytes);
                return responseString;
            }
        }

        /// <summary>
        /// 加密服务查询,外部商家
        /// </summary>
        /// <param name="platformCode"></param>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="name"></param>
        /// <param name="tel"></param>
        /// <param name="mobile"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public string Encryption(string platformCode, string ksCustomer_ID, string name, string tel, string mobile, string startDate, string endDate)
        {
            // Sends the seven filter values as given to "/qimen/order/query" and returns the raw
            // response.
            var method = "/qimen/order/query";
            var data = new
            {
                platformCode = platformCode,
                ksCustomer_ID = ksCustomer_ID,
                name = name,
                tel = tel,
                mobile = mobile,
                startDate = startDate,
                endDate = endDate
            };
            // Serialized with the ToJson extension rather than jsetting, so null handling here
            // follows that extension.
            string json = data.ToJson();

            string result = DoPost(method, json);
            return result;
        }

        /// <summary>
        /// 解密服务查询，外部商家
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public string Decrypt(OMSDecryptOrderInfo info)
        {
            // The order's oaid is sent under the name receiverKey, together with the platform
            // code, customer ID and order ID.
            var method = "/qimen/receiverinfo/query";
            var data = new
            {
                platformCode = info.platformCode,
                ksCustomer_ID = info.ksCustomer_ID,
                receiverKey = info.oaid,
                eorderId = info.EorderId
            };

            string json = data.ToJson();

            string result = DoPost(method, json);
            return result;
        }
        /// <summary>
        /// 中台上传风控日志
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="platformCode"></param>
        /// <param name="method"></param>
        /// <param name="data"></param>
        /// <returns>返回请求JSON：后面传到日志表</returns>
        public string UploadSafeLog(string ksCustomer_ID, string platformCode, string method, string data, out string requestJson)
        {
            // Wraps the caller's method name and data string into one object; data is a string, so
            // it is embedded as an escaped JSON string.
            var ob = new
            {
                method = method,
                data = data
            };
            // The out parameter returns this inner payload, not the outer CallApi envelope that is
            // actually posted.
            requestJson = ob.ToJson();
            return CallApi(ksCustomer_ID, platformCode, "security.log.batch", requestJson);
        }

        /// <summary>
        /// 抖店订单申报举报
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="orderIds"></param>
        /// <param name="reason_no"></param>
        /// <returns></returns>
        public string XiaoDianOrdeReportList(string ksCustomer_ID, List<string> orderIds, int reason_no)
        {
            // One report per order ID, all with the same reason number; duplicate IDs are kept and
            // an empty list sends an empty reportList.
            var reportList = new List<object>();
            foreach (var item in orderIds)
            {
                var report = new
                {
                    order_no = item,
                    reason_no = reason_no
                };
                reportList.Add(report);
            }
            var ob = new
            {
                reportList = reportList
            };
            // Forwarded through CallApi with the fixed platform code "xiaodian".
            string requestJson = JsonConvert.SerializeObject(ob, jsetting);
            return CallApi(ksCustomer_ID, "xiaodian", "order.ordeReportList", requestJson);
        }

        /// <summary>
        /// 查询收货地址订单
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="post_type">1-关键词 2-手机号 </param>
        /// <param name="post_receiver">关键词 or 手机号</param>
        /// <param name="create_time_start">yyyy-MM-dd HH:mm:ss</param>
        /// <param name="create_time_end">yyyy-MM-dd HH:mm:ss</param>
        /// <param name="size"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public List<string> XiaoDianSearchByReceiver(string ksCustomer_ID, int post_type, string post_receiver, DateTime? create_time_start, DateTime? create_time_end, int size, int page, out int total)
        {
            List<string> orders = new List<string>();

            // A null bound stays null and is dropped from the JSON by jsetting, so the search then
            // has no start or end limit.
            long? startTimestamp = null;
            long? endTimestamp = null;
            if (create_time_start != null)
            {
                startTimestamp = Common.Common.ConvertTimeStamp(create_time_start.Value);
            }
            if (create_time_end != null)
            {
                endTimestamp = Common.Common.ConvertTimeStamp(create_time_end.Value);
            }
            var ob = new
            {
                create_time_end = endTimestamp,
                create_time_start = startTimestamp,
                page = page,
                post_receiver = post_receiver,
                post_type = post_type,
                size = size
            };
            string requestJson = JsonConvert.SerializeObject(ob, jsetting);

            // The response has two layers: the central envelope, and the platform's own reply as a
            // JSON string in data[0].outParam.
            string sJson = CallApi(ksCustomer_ID, "xiaodian", "order.searchByReceiver", requestJson);
            JObject jObject;

            try
            {
                jObject = JsonConvert.DeserializeObject(sJson) as JObject;
            }
            catch (Exception)
            {
                throw new Exception("解析中台消息失败：" + sJson);
            }

            // The outer code must be "0" when present; a missing code is not treated as an error.
            if (jObject["code"] != null)
            {
                if (jObject["code"].ToString() != "0") throw new Exception("中台返回错误信息：" + jObject["message"].ToString());
            }
            // Requires a non-empty data array whose first element has outParam; only that first
            // element is read.
            if (!(jObject["data"] != null && jObject["data"].Count() > 0 && jObject["data"][0]["outParam"] != null))
            {
                throw new Exception("中台返回信息为空：" + sJson);
            }

            // outParam holds JSON text, so it is parsed a second time to reach the platform's
            // reply.
            JObject result = JsonConvert.DeserializeObject(jObject["data"][0]["outParam"].ToString()) as JObject;

            // The platform's success code is "10000"; any other value throws with its msg.
            if (result["code"] != null)
            {
                if (result["code"].ToString() != "10000") throw new Exception("抖店返回错误信息：" + result["msg"].ToString());
            }

            // total is the platform's overall match count and is returned through the out
            // parameter, independent of how many IDs this page yields.
            total = ConvertService.ConvertToInt(result["data"]["total"]);
            if (result["data"]["shop_order_list"] != null)
            {
                foreach (var item in result["data"]["shop_order_list"])
                {
                    orders.Add(ConvertService.ConvertToString(item["order_id"]));
                }
            }

            // Empty order IDs are removed and duplicates collapsed, so the returned count can be
            // lower than the page size.
            return orders.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

        }

        /// <summary>
        /// CallApi接口返回(用通用)
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="platformCode"></param>
        /// <param name="apiName"></param>
        /// <param name="inParamJson"></param>
        /// <returns></returns>
        public string CallApi(string ksCustomer_ID, string platformCode, string apiName, string inParamJson)
        {
            // Generic forwarder to "/api/ec/callApi": the customer ID is sent as appKey, and
            // inParamJson, being a string, is embedded as escaped JSON text rather than a nested
            // object.
            var method = "/ec/callApi";
            var ob = new
            {
                appKey = ksCustomer_ID,
                platformCode = platformCode,
                apiName = apiName,
                inParamJson = inParamJson
            };

            string json = JsonConvert.SerializeObject(ob, jsetting);
            return DoPost(method, json);
        }
    }
}
