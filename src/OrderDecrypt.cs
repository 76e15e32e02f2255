/*
 * Converts batches of order receiver fields into decrypted, masked, encrypted or search-index
 * values through ApiEncryptClient, and wraps a few single calls for order-id lookups, single-order
 * decryption and shop reports. The four batch methods that call the client all follow one path:
 * send the list, require a JSON reply with "code" equal to "0" and a "data" array, then pass the
 * reply to a private mapper. The mapper walks the orders field by field and pairs each non-blank
 * field with a reply item through a shared cursor. When the reply is empty or bad, or any step
 * throws, the error is logged and the caller gets its own input list back; on success it gets a
 * new list. For platform ids in lstDisorderPlatform, SetDecryptData and SetEncryptData skip
 * positional pairing and look items up by value instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvoza.Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Entity.Central;
using Torvoza.Kingshop.Entity.Common;

namespace Torvoza.Kingshop.Api.CentralSafe
{
    /// <summary>
    /// 订单解密加密服务
    /// </summary>
    public class OrderDecrypt
    {
        /// <summary>
        /// One client per OrderDecrypt instance, used by every method here; all remote encrypt,
        /// decrypt, search and shop calls go through it.
        /// </summary>
        private readonly ApiEncryptClient _apiClientEncrypt = new ApiEncryptClient();

        //乱序平台
        private static readonly List<int> lstDisorderPlatform = new List<int>() { (int)EPlatform.YouZan, 42 };

        #region Erp调用

        /// <summary>
        /// 提取数密文/批量提取数密文
        /// </summary>
        /// <param name="ksCustomer_ID">商家ID</param>
        /// <param name="platformID">平台ID</param>
        /// <param name="orderInfos">待解密订单信息</param>
        /// <param name="guid">本次Api的接口Id</param>
        /// <returns></returns>
        public List<orderSensitiveInfo> DecryptValue(string ksCustomer_ID, int platformID, List<orderSensitiveInfo> orderInfos, Guid guid)
        {
            // Any exception below, from the client call, JSON parsing or the mapper, is logged and
            // ends in returning orderInfos, so on failure the caller gets back the same list
            // instance it passed in, still holding the original values.
            try
            {
                // The guid goes to the client with the batch and is also used below to pick out
                // which logged parameter entries belong to this call.
                string json = _apiClientEncrypt.DecryptValue(ksCustomer_ID, platformID, orderInfos, guid);
                // An empty or whitespace reply is not logged; the input list is returned as is.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return orderInfos;
                }
                // DeserializeObject yields a JObject only for a JSON object; for an array or a
                // bare value the 'as' cast gives null, the indexing on the next line throws, and
                // the catch logs it.
                JObject jObject = JsonConvert.DeserializeObject(json) as JObject;
                // The reply must carry both "code" and "data", and code must print as "0"; a
                // numeric 0 and a string "0" both pass because JToken.ToString gives "0" for each.
                // Anything else is logged with the raw reply text.
                if (jObject["code"] == null || jObject["data"] == null || jObject["code"].ToString() != "0")
                {
                    Log.Instance.SaveLog("CentralSafe.ApiEncryptClient.Decrypt", json);
                    return orderInfos;
                }
                // ApiLogs is shared static state, and the entry is found by
                // SingleInstanceVariable.ApiGuID rather than by the guid parameter, so flagging
                // only reaches the log that global id points at. A missing log or a null Parameter
                // list just skips the flagging.
                ApiLogModel apiLog = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                if (apiLog != null && apiLog.Parameter != null)
                {
                    apiLog.Parameter.ForEach(s =>
                    {
                       // Only parameter entries carrying this call's guid are flagged, and this
                       // happens before mapping, so they stay flagged even if SetDecryptData then
                       // throws.
                       if( s.guid == guid )
                       {
                           s.IsSuccess = true;
                       }
                    });
                }
                // The mapper builds a new list; the input list and its items are not modified.
                return SetDecryptData(orderInfos, jObject, platformID);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("CentralSafe.ApiEncryptClient.Decrypt", ex);
            }
            return orderInfos;
        }

        /// <summary>
        /// 获取脱敏密文/批量获取脱敏密文
        /// </summary>
        /// <param name="ksCustomer_ID">商家ID</param>
        /// <param name="platformID">平台ID</param>
        /// <param name="orderInfos">待解密订单信息</param>
        /// <returns></returns>

        public List<orderSensitiveInfo> SensitiveValue(string ksCustomer_ID, int platformID, List<orderSensitiveInfo> orderInfos)
        {
            try
            {
                // Same flow as DecryptValue, with no guid and no ApiLogs update. The reply is
                // mapped with SetDecryptData, so it must use the same item shape (authId,
                // cipherText, plainText) and the same item order.
                string json = _apiClientEncrypt.SensitiveValue(ksCustomer_ID, platformID, orderInfos);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return orderInfos;
                }
                JObject jObject = JsonConvert.DeserializeObject(json) as JObject;
                if (jObject["code"] == null || jObject["data"] == null || jObject["code"].ToString() != "0")
                {
                    Log.Instance.SaveLog("CentralSafe.ApiEncryptClient.Sensitive", json);
                    return orderInfos;
                }
                return SetDecryptData(orderInfos, jObject, platformID);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("CentralSafe.ApiEncryptClient.Sensitive", ex);
            }
            return orderInfos;
        }
        
        /// <summary>
        /// Masks locally without calling the client, and ksCustomer_ID and platformID are not used.
        /// Each non-blank receiver field becomes "***" in a new list; the catch only comes into
        /// play if orderInfos or one of its items is null, and then orderInfos is returned as
        /// given.
        /// </summary>
        public List<orderSensitiveInfo> InitializeSensitiveValue(string ksCustomer_ID, int platformID, List<orderSensitiveInfo> orderInfos)
        {
            try
            {
                //生成空脱敏数据
                return SetInitializeSensitiveData(orderInfos);    
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("CentralSafe.ApiEncryptClient.InitializeSensitiveValue", ex);
            }
            return orderInfos;
        }

        /// <summary>
        /// 脱敏数据初始化
        /// </summary>
        /// <param name="orderInfos"></param>
        /// <returns></returns>
        private static List<orderSensitiveInfo> SetInitializeSensitiveData(List<orderSensitiveInfo> orderInfos)
        { 
            // Output keeps OrderNo and EOrderID plus only the four receiver fields; blank fields,
            // the keyword fields and every other property of the input item are left unset.
            // Example: an order with a phone and a blank address gets ReceiverPhone "***" and no
            // address.
            List<orderSensitiveInfo> results = new List<orderSensitiveInfo>();
            for (int i = 0; i < orderInfos.Count; i++)
            {
                var resultInfo = new orderSensitiveInfo
                {
                    OrderNo = orderInfos[i].OrderNo,
                    EOrderID = orderInfos[i].EOrderID
                };
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    resultInfo.ReceiverPhone = "***";
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    resultInfo.ReceiverMobile = "***";
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    resultInfo.ReceiverName = "***";
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    resultInfo.ReceiverAddress = "***";
                }
                results.Add(resultInfo);
            }
            return results;
        }

        /// <summary>
        /// 获取订单加密值
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="platformID"></param>
        /// <param name="orderInfos"></param>
        /// <returns></returns>

        public List<orderSensitiveInfo> EncryptValue(string ksCustomer_ID, int platformID, List<orderSensitiveInfo> orderInfos)
        {
            try
            {
                // Same request, check and map flow as SensitiveValue, but the reply is read with
                // plainText as the key and cipherText as the result, and the two keyword fields
                // are mapped too.
                string json = _apiClientEncrypt.EncryptValue(ksCustomer_ID, platformID, orderInfos);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return orderInfos;
                }
                JObject jObject = JsonConvert.DeserializeObject(json) as JObject;
                if (jObject["code"] == null || jObject["data"] == null || jObject["code"].ToString() != "0")
                {
                    Log.Instance.SaveLog("CentralSafe.ApiEncryptClient.Encrypt", json);
                    return orderInfos;
                }
                return SetEncryptData(orderInfos, jObject, platformID);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("CentralSafe.ApiEncryptClient.Encrypt", ex);
            }
            return orderInfos;
        }

        /// <summary>
        /// 获取搜索值
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="platformID"></param>
        /// <param name="orderInfos"></param>
        /// <returns></returns>
        public List<orderSensitiveInfo> SearchValue(string ksCustomer_ID, int platformID, List<orderSensitiveInfo> orderInfos)
        {
            try
            {
                // Search replies carry a searchIndex per item. SetSearchValue takes no platform
                // id, so the listed out-of-order platforms get no special handling on this path.
                string json = _apiClientEncrypt.SearchValue(ksCustomer_ID, platformID, orderInfos);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return orderInfos;
                }
                JObject jObject = JsonConvert.DeserializeObject(json) as JObject;
                if (jObject["code"] == null || jObject["data"] == null || jObject["code"].ToString() != "0")
                {
                    Log.Instance.SaveLog("CentralSafe.ApiEncryptClient.Search", json);
                    return orderInfos;
                }
                return SetSearchValue(orderInfos, jObject);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("CentralSafe.ApiEncryptClient.Encrypt", ex);
            }
            return orderInfos;
        }
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="orderInfos"></param>
        /// <param name="jObject"></param>
        /// <param name="platformID"></param>
        /// <returns></returns>
        private static List<orderSensitiveInfo> SetDecryptData(List<orderSensitiveInfo> orderInfos, JObject jObject, int platformID)
        {
            // The reply's data array is expected to hold one item per non-blank field, in order:
            // for each order, phone, mobile, name, then address, skipping blank ones. Example:
            // order A with phone and address and order B with only mobile map to items 0, 1 and 2.
            List<orderSensitiveInfo> results = new List<orderSensitiveInfo>();
            JToken data = jObject["data"];
            // Materialised once so items can be read by the cursor index j; data itself is still
            // scanned by the fallback lookups.
            var jTokens = data.AsEnumerable().ToList();
            // j is shared across all orders and moves forward once per non-blank field, whether or
            // not a value was found, so a field's position in the request fixes which reply item
            // it is first compared with.
            int j = 0;
            for (int i = 0; i < orderInfos.Count; i++)
            {
                var resultInfo = new orderSensitiveInfo
                {
                    OrderNo = orderInfos[i].OrderNo,
                    EOrderID = orderInfos[i].EOrderID
                };
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    // The positional item is accepted only when its authId equals the order's
                    // EOrderID and its cipherText equals the field. For listed platforms the first
                    // test short-circuits, so jTokens[j] is never read and the reply may be
                    // shorter or in any order. For other platforms, a reply shorter than the
                    // non-blank field count makes jTokens[j] throw, and the caller returns its
                    // input.
                    if (lstDisorderPlatform.Contains(platformID) || orderInfos[i].EOrderID != ConvertService.ConvertToString(jTokens[j]["authId"]) || orderInfos[i].ReceiverPhone!= ConvertService.ConvertToString(jTokens[j]["cipherText"]))
                    {
                        if (lstDisorderPlatform.Contains(platformID))
                        {
                            // Listed platforms: the first item anywhere in data with the same
                            // cipherText wins, regardless of authId. With no match, FirstOrDefault
                            // gives null, the ?. yields null, and ConvertToString is given that
                            // null.
                            resultInfo.ReceiverPhone = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["cipherText"]) == orderInfos[i].ReceiverPhone).FirstOrDefault()?["plainText"]);
                        }
                        else
                        {
                            // Other platforms: among items whose authId is this order's EOrderID,
                            // each one whose cipherText equals the field overwrites the result, so
                            // the last match wins. With no match the field stays unset.
                            data.Where(a => ConvertService.ConvertToString(a["authId"]) == orderInfos[i].EOrderID).ToList().ForEach(x =>
                            {
                                if (orderInfos[i].ReceiverPhone == ConvertService.ConvertToString(x["cipherText"]))
                                {
                                    resultInfo.ReceiverPhone = ConvertService.ConvertToString(x["plainText"]);
                                }
                            });
                        }
                    }
                    else
                    {
                        // Positional item matched, so its plainText is used directly without
                        // scanning data.
                        resultInfo.ReceiverPhone = ConvertService.ConvertToString(jTokens[j]["plainText"]);
                    }
                    // Advanced only inside the non-blank branch, which keeps the cursor aligned
                    // with the fields that were actually sent.
                    j++;
                }

                // Mobile, name and address repeat the phone logic with their own field, each
                // reading the next cursor item.
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    if (lstDisorderPlatform.Contains(platformID) || orderInfos[i].EOrderID != ConvertService.ConvertToString(jTokens[j]["authId"]) || orderInfos[i].ReceiverMobile!= ConvertService.ConvertToString(jTokens[j]["cipherText"]))
                    {
                        if (lstDisorderPlatform.Contains(platformID))
                        {
                            resultInfo.ReceiverMobile = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["cipherText"]) == orderInfos[i].ReceiverMobile).FirstOrDefault()?["plainText"]);
                        }
                        else
                        {
                            data.Where(a => ConvertService.ConvertToString(a["authId"]) == orderInfos[i].EOrderID).ToList().ForEach(x =>
                            {
                                if (orderInfos[i].ReceiverMobile == ConvertService.ConvertToString(x["cipherText"]))
                                {
                                    resultInfo.ReceiverMobile = ConvertService.ConvertToString(x["plainText"]);
                                }
                            });
                        }
                    }
                    else
                    {
                        resultInfo.ReceiverMobile = ConvertService.ConvertToString(jTokens[j]["plainText"]);
                    }
                    j++;
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    if (lstDisorderPlatform.Contains(platformID) || orderInfos[i].EOrderID!= ConvertService.ConvertToString(jTokens[j]["authId"]) || orderInfos[i].ReceiverName != ConvertService.ConvertToString(jTokens[j]["cipherText"]))
                    {
                        if (lstDisorderPlatform.Contains(platformID))
                        {
                            resultInfo.ReceiverName = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["cipherText"]) == orderInfos[i].ReceiverName).FirstOrDefault()?["plainText"]);
                        }
                        else
                        {
                            data.Where(a => ConvertService.ConvertToString(a["authId"]) == orderInfos[i].EOrderID).ToList().ForEach(x =>
                            {
                                if (orderInfos[i].ReceiverName == ConvertService.ConvertToString(x["cipherText"]))
                                {
                                    resultInfo.ReceiverName = ConvertService.ConvertToString(x["plainText"]);
                                }
                            });
                        }
                    }
                    else
                    {
                        resultInfo.ReceiverName = ConvertService.ConvertToString(jTokens[j]["plainText"]);
                    }
                    j++;
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    if (lstDisorderPlatform.Contains(platformID) || orderInfos[i].EOrderID != ConvertService.ConvertToString(jTokens[j]["authId"]) || orderInfos[i].ReceiverAddress!= ConvertService.ConvertToString(jTokens[j]["cipherText"]))
                    {
                        if (lstDisorderPlatform.Contains(platformID))
                        {
                            resultInfo.ReceiverAddress = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["cipherText"]) == orderInfos[i].ReceiverAddress).FirstOrDefault()?["plainText"]);
                        }
                        else
                        {
                            data.Where(a => ConvertService.ConvertToString(a["authId"]) == orderInfos[i].EOrderID).ToList().ForEach(x =>
                            {
                                if (orderInfos[i].ReceiverAddress == ConvertService.ConvertToString(x["cipherText"]))
                                {
                                    resultInfo.ReceiverAddress = ConvertService.ConvertToString(x["plainText"]);
                                }
                            });
                        }
                    }
                    else
                    {
                        resultInfo.ReceiverAddress = ConvertService.ConvertToString(jTokens[j]["plainText"]);
                    }
                    j++;
                }

                // An order with all four fields blank still gets a result entry, so the output has
                // the same count and order as orderInfos.
                results.Add(resultInfo);
            }
            return results;
        }
        /// <summary>
        /// 设置加密数据
        /// </summary>
        /// <param name="orderInfos"></param>
        /// <param name="jObject"></param>
        /// <param name="platformID"></param>
        /// <returns></returns>
        private static List<orderSensitiveInfo> SetEncryptData(List<orderSensitiveInfo> orderInfos, JObject jObject, int platformID)
        {
            // Mirror of SetDecryptData in the other direction: items are matched on plainText and
            // their cipherText is returned. The cursor walks six fields per order, the four
            // receiver fields followed by KeyWordByPhone and KeyWordByText, so the reply must list
            // items in that order.
            List<orderSensitiveInfo> results = new List<orderSensitiveInfo>();
            JToken data = jObject["data"];
            var jTokens = data.AsEnumerable().ToList();
            int j = 0;
            for (int i = 0; i < orderInfos.Count; i++)
            {
                var resultInfo = new orderSensitiveInfo
                {
                    OrderNo = orderInfos[i].OrderNo,
                    EOrderID = orderInfos[i].EOrderID
                };
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    // Same acceptance rule as in decryption: the positional item needs a matching
                    // authId and plainText, and listed platforms always take the value-only lookup
                    // below.
                    if (lstDisorderPlatform.Contains(platformID) || orderInfos[i].EOrderID != ConvertService.ConvertToString(jTokens[j]["authId"]) || orderInfos[i].ReceiverPhone != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        if (lstDisorderPlatform.Contains(platformID))
                        {
                            resultInfo.ReceiverPhone = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverPhone).FirstOrDefault()?["cipherText"]);
                        }
                        else
                        {
                            data.Where(a => ConvertService.ConvertToString(a["authId"]) == orderInfos[i].EOrderID).ToList().ForEach(x =>
                            {
                                if (orderInfos[i].ReceiverPhone == ConvertService.ConvertToString(x["plainText"]))
                                {
                                    resultInfo.ReceiverPhone = ConvertService.ConvertToString(x["cipherText"]);
                                }
                            });
                        }
                    }
                    else
                    {
                        resultInfo.ReceiverPhone = ConvertService.ConvertToString(jTokens[j]["cipherText"]);
                    }
                    j++;
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    if (lstDisorderPlatform.Contains(platformID) || orderInfos[i].EOrderID != ConvertService.ConvertToString(jTokens[j]["authId"]) || orderInfos[i].ReceiverMobile != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        if (lstDisorderPlatform.Contains(platformID))
                        {
                            resultInfo.ReceiverMobile = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverMobile).FirstOrDefault()?["cipherText"]);
                        }
                        else
                        {
                            data.Where(a => ConvertService.ConvertToString(a["authId"]) == orderInfos[i].EOrderID).ToList().ForEach(x =>
                            {
                                if (orderInfos[i].ReceiverMobile == ConvertService.ConvertToString(x["plainText"]))
                                {
                                    resultInfo.ReceiverMobile = ConvertService.ConvertToString(x["cipherText"]);
                                }
                            });
                        }

                    }
                    else
                    {
                        resultInfo.ReceiverMobile = ConvertService.ConvertToString(jTokens[j]["cipherText"]);
                    }
                    j++;
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    if (lstDisorderPlatform.Contains(platformID) || orderInfos[i].EOrderID != ConvertService.ConvertToString(jTokens[j]["authId"]) || orderInfos[i].ReceiverName != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        if (lstDisorderPlatform.Contains(platformID))
                        {
                            resultInfo.ReceiverName = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverName).FirstOrDefault()?["cipherText"]);
                        }
                        else
                        {
                            data.Where(a => ConvertService.ConvertToString(a["authId"]) == orderInfos[i].EOrderID).ToList().ForEach(x =>
                            {
                                if (orderInfos[i].ReceiverName == ConvertService.ConvertToString(x["plainText"]))
                                {
                                    resultInfo.ReceiverName = ConvertService.ConvertToString(x["cipherText"]);
                                }
                            });
                        }
                    }
                    else
                    {
                        resultInfo.ReceiverName = ConvertService.ConvertToString(jTokens[j]["cipherText"]);
                    }
                    j++;
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    if (lstDisorderPlatform.Contains(platformID) || orderInfos[i].EOrderID != ConvertService.ConvertToString(jTokens[j]["authId"]) || orderInfos[i].ReceiverAddress != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        if (lstDisorderPlatform.Contains(platformID))
                        {
                            resultInfo.ReceiverAddress = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverAddress).FirstOrDefault()?["cipherText"]);
                        }
                        else
                        {
                            data.Where(a => ConvertService.ConvertToString(a["authId"]) == orderInfos[i].EOrderID).ToList().ForEach(x =>
                            {
                                if (orderInfos[i].ReceiverAddress == ConvertService.ConvertToString(x["plainText"]))
                                {
                                    resultInfo.ReceiverAddress = ConvertService.ConvertToString(x["cipherText"]);
                                }
                            });
                        }
                    }
                    else
                    {
                        resultInfo.ReceiverAddress = ConvertService.ConvertToString(jTokens[j]["cipherText"]);
                    }
                    j++;
                }

                // The keyword fields are mapped only here and in SetSearchValue; SetDecryptData
                // ignores them and consumes no reply items for them.
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByPhone))
                {
                    if (lstDisorderPlatform.Contains(platformID) || orderInfos[i].EOrderID != ConvertService.ConvertToString(jTokens[j]["authId"]) || orderInfos[i].KeyWordByPhone != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        if (lstDisorderPlatform.Contains(platformID))
                        {
                            resultInfo.KeyWordByPhone = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].KeyWordByPhone).FirstOrDefault()?["cipherText"]);
                        }
                        else
                        {
                            data.Where(a => ConvertService.ConvertToString(a["authId"]) == orderInfos[i].EOrderID).ToList().ForEach(x =>
                            {
                                if (orderInfos[i].KeyWordByPhone == ConvertService.ConvertToString(x["plainText"]))
                                {
                                    resultInfo.KeyWordByPhone = ConvertService.ConvertToString(x["cipherText"]);
                                }
                            });
                        }
                    }
                    else
                    {
                        resultInfo.KeyWordByPhone = ConvertService.ConvertToString(jTokens[j]["cipherText"]);
                    }
                    j++;
                }

                // Last field in the walk, so for each order its item, when present, comes right
                // after KeyWordByPhone's.
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByText))
                {
                    if (lstDisorderPlatform.Contains(platformID) || orderInfos[i].EOrderID != ConvertService.ConvertToString(jTokens[j]["authId"]) || orderInfos[i].KeyWordByText != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        if (lstDisorderPlatform.Contains(platformID))
                        {
                            resultInfo.KeyWordByText = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].KeyWordByText).FirstOrDefault()?["cipherText"]);
                        }
                        else
                        {
                            data.Where(a => ConvertService.ConvertToString(a["authId"]) == orderInfos[i].EOrderID).ToList().ForEach(x =>
                            {
                                if (orderInfos[i].KeyWordByText == ConvertService.ConvertToString(x["plainText"]))
                                {
                                    resultInfo.KeyWordByText = ConvertService.ConvertToString(x["cipherText"]);
                                }
                            });
                        }
                    }
                    else
                    {
                        resultInfo.KeyWordByText = ConvertService.ConvertToString(jTokens[j]["cipherText"]);
                    }
                    j++;
                }
                // As in SetDecryptData, every order yields one entry in input order, with
                // unmatched fields left unset.
                results.Add(resultInfo);
            }
            return results;
        }
        /// <summary>
        /// 获取搜索值
        /// </summary>
        /// <param name="orderInfos"></param>
        /// <param name="jObject"></param>
        /// <returns></returns>
        private static List<orderSensitiveInfo> SetSearchValue(List<orderSensitiveInfo> orderInfos, JObject jObject)
        {
            // Same cursor walk over six fields as SetEncryptData, but matching uses plainText
            // alone, with no authId test and no platform branch, and the result is the item's
            // searchIndex.
            List<orderSensitiveInfo> results = new List<orderSensitiveInfo>();
            JToken data = jObject["data"];
            var jTokens = data.AsEnumerable().ToList();
            int j = 0;
            for (int i = 0; i < orderInfos.Count; i++)
            {
                var resultInfo = new orderSensitiveInfo
                {
                    OrderNo = orderInfos[i].OrderNo,
                    EOrderID = orderInfos[i].EOrderID
                };
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    // When the positional item's plainText differs, all of data is scanned and the
                    // first item with the same plainText supplies searchIndex. If no item has that
                    // plainText, FirstOrDefault returns null and indexing it throws; SearchValue's
                    // catch then logs and returns its input.
                    if (orderInfos[i].ReceiverPhone != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        resultInfo.ReceiverPhone = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverPhone).FirstOrDefault()["searchIndex"]);
                    }
                    else
                    {
                        // Positional match: searchIndex is read straight from item j.
                        resultInfo.ReceiverPhone = ConvertService.ConvertToString(jTokens[j]["searchIndex"]);
                    }
                    j++;
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    if (orderInfos[i].ReceiverMobile != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        resultInfo.ReceiverMobile = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverMobile).FirstOrDefault()["searchIndex"]);
                    }
                    else
                    {
                        resultInfo.ReceiverMobile = ConvertService.ConvertToString(jTokens[j]["searchIndex"]);
                    }
                    j++;
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    if (orderInfos[i].ReceiverName != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        resultInfo.ReceiverName = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverName).FirstOrDefault()["searchIndex"]);
                    }
                    else
                    {
                        resultInfo.ReceiverName = ConvertService.ConvertToString(jTokens[j]["searchIndex"]);
                    }
                    j++;
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    if (orderInfos[i].ReceiverAddress != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        resultInfo.ReceiverAddress = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverAddress).FirstOrDefault()["searchIndex"]);
                    }
                    else
                    {
                        resultInfo.ReceiverAddress = ConvertService.ConvertToString(jTokens[j]["searchIndex"]);
                    }
                    j++;
                }

                // Keyword fields follow the receiver fields and take the next items, in the same
                // order as in SetEncryptData.
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByPhone))
                {
                    if (orderInfos[i].KeyWordByPhone != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        resultInfo.KeyWordByPhone = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].KeyWordByPhone).FirstOrDefault()["searchIndex"]);
                    }
                    else
                    {
                        resultInfo.KeyWordByPhone = ConvertService.ConvertToString(jTokens[j]["searchIndex"]);
                    }
                    j++;
                }

                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByText))
                {
                    if (orderInfos[i].KeyWordByText != ConvertService.ConvertToString(jTokens[j]["plainText"]))
                    {
                        resultInfo.KeyWordByText = ConvertService.ConvertToString(data.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].KeyWordByText).FirstOrDefault()["searchIndex"]);
                    }
                    else
                    {
                        resultInfo.KeyWordByText = ConvertService.ConvertToString(jTokens[j]["searchIndex"]);
                    }
                    j++;
                }

                // One entry per input order, in the same order.
                results.Add(resultInfo);
            }
            return results;
        }
        #endregion

        #region 安全组件调用
        /// <summary>
        /// Passes the receiver name, phone, mobile and the startDate and endDate of info to the
        /// client's Encryption call, and returns the orderId values from the reply. There is no
        /// try/catch here, so client or conversion exceptions reach the caller.
        /// </summary>
        public List<string> GetEncryptionOrderIdList(string ksCustomer_ID, string platformCode, orderSensitiveInfo info)
        {
            var json = _apiClientEncrypt.Encryption(
                platformCode, ksCustomer_ID, info.ReceiverName, info.ReceiverPhone, info.ReceiverMobile, info.startDate, info.endDate);
            // The anonymous object is a shape template for UstomConvert.JsonToAnonymousType: it
            // fixes the expected fields code, msg and a data list of items with orderId, and its
            // code of -500 is a non-zero starting value.
            var reData = new { code = -500, msg = json + "转换失败", data = new List<dynamic> { new { orderId = "" } } };
            reData = UstomConvert.JsonToAnonymousType(json, reData);
            // Any non-zero code is logged with the raw reply and gives an empty list; a zero code
            // with null data also gives an empty list, without logging.
            if (reData.code != 0)
            {
                Log.Instance.SaveLog("Torvoza.Kingshop.Api.CentralSafe.OrderDecrypt.GetEncryptionOrderIdList", "中台返回错误：" + json);
                return new List<string>();
            }
            else if (reData.data == null)
            {
                return new List<string>();
            }
            else
            {
                // Items are typed dynamic, so orderId is read and cast to string at run time.
                return reData.data.Select(s => (string)s.orderId).ToList();
            }
        }
        #endregion

        #region 获取订单发件人信息
        /// <summary>
        /// Sends one order to the client's Decrypt call and returns the first decrypted item,
        /// stamped with the request's identifiers. There is no exception handling here, so client
        /// or conversion errors reach the caller.
        /// </summary>
        public OMSDecryptOrderInfo GetDecryptOrderInfo(OMSDecryptOrderInfo info)
        {
            var json = _apiClientEncrypt.Decrypt(info);//将订单单条信息发送到中台解密接口得到json结果
            var reData = new { code = -500, msg = json + "转换失败", data = new List<OMSDecryptOrderInfo>() };//定义新类实体用于接收返回值解密
            reData = UstomConvert.JsonToAnonymousType(json, reData);//转换模型
            // A non-zero code is logged but not treated as fatal: if data still holds items, the
            // first one is returned.
            if (reData.code != 0)
            {
                Log.Instance.SaveLog("Torvoza.Kingshop.Api.CentralSafe.OrderDecrypt.GetDecryptOrderInfo", "中台返回错误：" + json);
            }
            // Only data[0] is used, and further items in the reply are ignored. The platform id,
            // EorderId and ksCustomer_ID are copied from the request onto it, overwriting whatever
            // the reply held.
            if (reData.data != null && reData.data.Count > 0)
            {
                //对解密返回的订单信息添加平台号，订单号，API账号信息

                reData.data[0].platformID = info.platformID;
                reData.data[0].EorderId = info.EorderId;
                reData.data[0].ksCustomer_ID = info.ksCustomer_ID;
                return reData.data[0];
            }
            else
            {
                // No items gives a fresh OMSDecryptOrderInfo rather than null, with none of the
                // request identifiers copied onto it.
                return new OMSDecryptOrderInfo();
            }
        }
        #endregion

        #region 小店ERP特殊处理
        /// <summary>
        /// 小店ERP处理
        /// </summary>
        public void XiaoDianOrdeReportList(string ksCustomer_ID, List<string> orderIds, int reason_no)
        {
            try
            {
                // The reply is not inspected, and any exception is logged and swallowed, so
                // callers get no signal of failure.
                _apiClientEncrypt.XiaoDianOrdeReportList(ksCustomer_ID, orderIds, reason_no);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("CentralSafe.ApiEncryptClient.XiaoDianOrdeReportList", ex);
            }
        }
        /// <summary>
        /// 小店ERP查询订单
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="start_created"></param>
        /// <param name="end_created"></param>
        /// <param name="receiver_name"></param>
        /// <param name="receiver_mobile"></param>
        /// <returns></returns>
        public List<string> XiaoDianSearchByReceiver(string ksCustomer_ID, string start_created, string end_created, string receiver_name,
            string receiver_mobile)
        {
            // Collects ids from up to two searches into one list, which the private overload fills
            // in place.
            List<string> order_ids = new List<string>();
            DateTime? create_time_start = start_created.ToDateTimeOrNull();
            DateTime? create_time_end = end_created.ToDateTimeOrNull();
            // The window start is clamped to at most 60 days before now: a start that converts to
            // null or lies earlier becomes now minus 60 days. Example: a start 90 days back is
            // moved to 60 days back.
            if (!create_time_start.HasValue || create_time_start < DateTime.Now.AddDays(-60))
            {
                create_time_start = DateTime.Now.AddDays(-60);
            }
            // A missing end means now. The end is not clamped, so a future end is passed on as is.
            if (!create_time_end.HasValue)
            {
                create_time_end = DateTime.Now;
            }
            // An inverted window returns no ids without calling the client, for example an end
            // more than 60 days ago once the start has been clamped.
            if (create_time_end < create_time_start)
            {
                return order_ids;
            }
            // post_type 1 is sent with the receiver name and 0 with the mobile. Each search is
            // skipped inside the overload when its value is blank, so passing neither returns an
            // empty list.
            XiaoDianSearchByReceiver(ksCustomer_ID, 1, receiver_name, order_ids, create_time_start, create_time_end);
            XiaoDianSearchByReceiver(ksCustomer_ID, 0, receiver_mobile, order_ids, create_time_start, create_time_end);
            // Merges both searches, dropping empty ids and duplicates, since one order can match
            // on both name and mobile.
            return order_ids.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
        }

        /// <summary>
        /// Pages through one receiver search 100 ids at a time and appends every page to list. Page
        /// numbers are zero-based: page 0 is fetched first to learn totalCount, then pages 1 up to
        /// the last index.
        /// </summary>
        private void XiaoDianSearchByReceiver(string ksCustomer_ID, int post_type, string post_receiver, List<string> list, DateTime? create_time_start,
            DateTime? create_time_end)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(post_receiver))
                {
                    int page_no = 0;
                    int page_size = 100;
                    int totalCount;
                    // totalCount from this first call alone decides how many more pages are
                    // requested.
                    list.AddRange(_apiClientEncrypt.XiaoDianSearchByReceiver(ksCustomer_ID, post_type, post_receiver, create_time_start, create_time_end,
                        page_size, page_no, out totalCount));
                    page_no = 1;
                    // Last zero-based page index, i.e. ceil(totalCount / 100) - 1. Example: 250
                    // ids give 3 pages and an index of 2, so pages 1 and 2 follow; 100 ids give
                    // index 0 and no more calls; 0 ids give -1.
                    int totalPageCount = (totalCount % page_size == 0 ? totalCount / page_size : totalCount / page_size + 1) - 1;
                    // page_no starts at 1 and only grows, so this condition stays true; the loop
                    // ends through the break once page_no passes totalPageCount.
                    while (page_no > 0)
                    {
                        if (page_no > totalPageCount)
                        {
                            break;
                        }
                        int total;
                        // Pages after the first are requested with the first page's post_type,
                        // and their totals are ignored.
                        list.AddRange(_apiClientEncrypt.XiaoDianSearchByReceiver(ksCustomer_ID, post_type, post_receiver, create_time_start, create_time_end,
                            page_size, page_no, out total));
                        page_no++;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception on any page is logged and swallowed; ids from pages already fetched
                // stay in list, and the public method still returns them.
                Log.Instance.SaveLog("CentralSafe.OrderDecrypt.XiaoDianSearchByReceiver", ex);
            }
        }
        #endregion
    }
}
