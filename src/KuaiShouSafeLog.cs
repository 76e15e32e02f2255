/*
 * Reports a seller's login and order-access events to the platform's safe-log upload through
 * ApiEncryptClient, then stores the request JSON it sent against the matching local log row. The
 * constructor resolves ApiInfo for the customer ID once, and both update methods read the seller
 * ID and platform code from it. Each payload carries a millisecond Unix timestamp and the user IP.
 * Any exception during upload or storage is caught and becomes a false return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.Safe;

namespace Torvoza.Kingshop.Api.CentralSafe
{
	public class KuaiShouSafeLog : ISafeLog
	{
		public string KSCustomer_ID { get; set; }
		private readonly ApiInfo apiInfo;
		private readonly ApiEncryptClient apiClient;
		private readonly KS2_SafeLog _DalSafe = new KS2_SafeLog();
		public KuaiShouSafeLog(string kSCustomer_ID)
		{
			KSCustomer_ID = kSCustomer_ID;
			// Looked up once per instance, so a change to the customer's API settings is only
			// picked up by a new instance.
			apiInfo = new Common.Common().GetApiInfo(KSCustomer_ID);
			apiClient = new ApiEncryptClient();
		}

		public bool UpdateLoginLog(int logID, string user_id, string user_ip, string operationContent, DateTime operationTime,
			string macAddress)
		{
			IDictionary<string, object> dic = new Dictionary<string, object>();
			dic["loginResult"] = "success";
			dic["sellerId"] = apiInfo.RealUserId.ConvertToInt64();
			dic["time"] = ConvertTimeStamp(operationTime);
			dic["userIp"] = user_ip;
			var success = true;
			try
			{
				string requestJson;
				// requestJson comes back through the out parameter and is written to the local row
				// only when it is not blank.
				apiClient.UploadSafeLog(KSCustomer_ID, apiInfo.PlatformCode, "login", dic.ToJson(),out requestJson);
				if (!string.IsNullOrWhiteSpace(requestJson))
				{
					_DalSafe.UpdateSafeLogSendJson(logID, requestJson);
				}
			}
			catch (Exception)
			{
				success = false;
			}
			return success;
		}


		public bool UpdateOrderInfoLog(int logID, string user_id, string user_ip, string operationContent, DateTime operationTime, string order_ids,
			string ksServerUrl,
			string macAddress, string fileMD5)
		{
			bool success = true;
			int operationType = ConvertOperationType(operationContent);
			// Printing, previewing or querying first logs a separate "view plaintext" event (type
			// 2) with logID 0, so the JSON it sends is not written to the local entry.
			if (operationType == 1 || operationType == 3)
			{
				// The nested call maps to type 2, so it never recurses again. If it fails, success
				// stays false even when the main upload below succeeds.
				success = UpdateOrderInfoLog(0, user_id, user_ip, "查看订单明文信息", operationTime, order_ids, ksServerUrl, macAddress,
					fileMD5);
			}
			IDictionary<string, object> dic = new Dictionary<string, object>();
			dic["operation"] = ConvertOperationType(operationContent);
			// Empty entries are dropped, so "12,,34" becomes [12, 34].
			dic["order_ids"] = order_ids.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries).ToList().ConvertAll(s => s.ConvertToInt64());
			dic["sellerId"] = apiInfo.RealUserId.ConvertToInt64();
			dic["time"] = ConvertTimeStamp(operationTime);
			dic["url"] = ksServerUrl;
			dic["userIp"] = user_ip;
			try
			{
				string requestJson;
				apiClient.UploadSafeLog(KSCustomer_ID, apiInfo.PlatformCode, "order", dic.ToJson(),out requestJson);
				// When logID is 0 the entry is a derived event with no local row, so the JSON sent is
				// not stored.
				if (logID != 0 && !string.IsNullOrWhiteSpace(requestJson))
				{
					_DalSafe.UpdateSafeLogSendJson(logID, requestJson);
				}
			}
			catch (Exception)
			{
				success = false;
			}

			return success;
		}




		#region 类型转换

		private int ConvertOperationType(string operationContent)
		{
			switch (operationContent)
			{
				case "打印":
				case "预览":
					return 3;
				case "查询":
					return 1;
				case "查看订单明文信息":
					return 2;
				case "查询列表":
					return 7;
				case "导出列表":
					return 9;
				default:
					// Any other text, including null, maps to 11.
					return 11;
			}
		}

		private static long ConvertTimeStamp(DateTime time)
		{
			// For a local time of one second past the epoch in UTC, the result is 1000.
			return	Convert.ToInt64((time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds);
		}
		#endregion
	}
}
