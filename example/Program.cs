// Calls each job of the library once against the central platform at the address given.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Api.CentralSafe;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Entity.Central;
using Torvoza.Kingshop.NewDal;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Main needs exactly three arguments: the base address, the app key and the app secret.
        /// Any other count prints the usage line and returns before the database is touched.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Example http://127.0.0.1:PORT APP_KEY APP_SECRET");
                return;
            }
            var options = new KS2_Commons();
            options.SavaOptions("CentralApiAddress", args[0].TrimEnd('/'));
            options.SavaOptions("CentralAppKey", args[1]);
            options.SavaOptions("CentralAppSecret", args[2]);
            const string shop = "shop-001";
            // Two shop accounts are seeded here; Common.GetApiInfo later reads RealUserId and
            // PlatformCode from this table by shop ID.
            foreach (var account in new[] { new[] { "shop-001", "4001", "xiaodian" }, new[] { "shop-002", "5002", "kuaishou" } })
            {
                DbHelper.ExecuteNonQuery("INSERT OR REPLACE INTO KS2_ShopAccount (KSCustomer_ID, RealUserId, PlatformCode) VALUES (@id, @user, @code)",
                    new SqliteParameter("@id", account[0]), new SqliteParameter("@user", account[1]), new SqliteParameter("@code", account[2]));
            }
            // Log rows 1 and 2 are reset to a NULL SendJson, so any SendJson that PrintSafeLogs
            // shows for them was written after this point.
            foreach (int logID in new[] { 1, 2 })
            {
                DbHelper.ExecuteNonQuery("INSERT OR REPLACE INTO KS2_SafeLog (ID, SendJson) VALUES (@id, NULL)", new SqliteParameter("@id", logID));
            }
            // One ApiLogModel is registered under a fresh SingleInstanceVariable.ApiGuID, holding
            // one parameter keyed by callGuid. The same callGuid goes to DecryptValue, and the
            // first parameter of the last log entry is printed right after that call.
            Guid callGuid = Guid.NewGuid();
            SingleInstanceVariable.ApiGuID = Guid.NewGuid();
            SingleInstanceVariable.ApiLogs.Add(new ApiLogModel
            {
                ID = SingleInstanceVariable.ApiGuID,
                Parameter = new List<ApiLogParameter> { new ApiLogParameter { guid = callGuid } }
            });

            var orders = new List<orderSensitiveInfo>
            {
                new orderSensitiveInfo { OrderNo = "A1", EOrderID = "E1001", ReceiverName = "张三", ReceiverMobile = "13800001111", ReceiverAddress = "杭州市西湖区文三路1号" },
                new orderSensitiveInfo { OrderNo = "A2", EOrderID = "E1002", ReceiverName = "李四", ReceiverPhone = "0571-88886666", ReceiverMobile = "13900002222", ReceiverAddress = "上海市浦东新区世纪大道2号" }
            };
            var orderDecrypt = new OrderDecrypt();
            // 36 is the EPlatform value whose CentralParameter code equals the platform code
            // stored for shop-001. The encrypted list is then fed to the decrypt, sensitive and
            // initialize calls.
            List<orderSensitiveInfo> encrypted = orderDecrypt.EncryptValue(shop, 36, orders);
            Print("EncryptValue", encrypted);
            Print("DecryptValue", orderDecrypt.DecryptValue(shop, 36, encrypted, callGuid));
            Print("API log entry", SingleInstanceVariable.ApiLogs.Last().Parameter[0]);
            Print("SensitiveValue", orderDecrypt.SensitiveValue(shop, 36, encrypted));
            Print("InitializeSensitiveValue", orderDecrypt.InitializeSensitiveValue(shop, 36, encrypted));
            Print("SearchValue", orderDecrypt.SearchValue(shop, 36, orders));
            // The name comes from the first order and the mobile from the second, so the query
            // mixes fields of two different receivers.
            Print("GetEncryptionOrderIdList", orderDecrypt.GetEncryptionOrderIdList(shop, "xiaodian", new orderSensitiveInfo { ReceiverName = "张三", ReceiverMobile = "13900002222" }));
            Print("GetDecryptOrderInfo", orderDecrypt.GetDecryptOrderInfo(new OMSDecryptOrderInfo { platformCode = "xiaodian", platformID = 36, ksCustomer_ID = shop, EorderId = "E1002" }));
            Print("XiaoDianSearchByReceiver", orderDecrypt.XiaoDianSearchByReceiver(shop, null, null, "张", "13900002222"));
            // The call's result is not printed, so the line after it only shows that the call
            // returned.
            orderDecrypt.XiaoDianOrdeReportList(shop, new List<string> { "E1001", "E1002" }, 1);
            Console.WriteLine("XiaoDianOrdeReportList: sent");

            // Each safe-log object is bound to one seeded shop. Log IDs 1 and 2 refer to the rows
            // reset above.
            var douDian = new DouDianSafeLog("shop-001");
            douDian.UpdateLoginLog(1, "u1", "127.0.0.1", "登录", DateTime.Now, "00-11-22-33-44-55");
            douDian.UpdateOrderInfoLog(2, "u1", "127.0.0.1", "打印", DateTime.Now, "E1001,E1002", "https://erp.example/print", "00-11-22-33-44-55", "");
            PrintSafeLogs("DouDianSafeLog");
            var kuaiShou = new KuaiShouSafeLog("shop-002");
            kuaiShou.UpdateLoginLog(1, "u1", "127.0.0.1", "登录", DateTime.Now, "00-11-22-33-44-55");
            kuaiShou.UpdateOrderInfoLog(2, "u1", "127.0.0.1", "查询", DateTime.Now, "1001,1002", "https://erp.example/query", "00-11-22-33-44-55", "");
            PrintSafeLogs("KuaiShouSafeLog");
        }

        /// <summary>
        /// Null properties are dropped from the printed JSON, so fields the code left unset do not
        /// appear.
        /// </summary>
        private static void Print(string title, object value)
        {
            Console.WriteLine(title + ": " + JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        private static void PrintSafeLogs(string title)
        {
            foreach (int logID in new[] { 1, 2 })
            {
                // SendJson is read straight from the table. A missing row gives null, which
                // concatenates as an empty string.
                Console.WriteLine(title + " row " + logID + ": " + DbHelper.ExecuteScalar("SELECT SendJson FROM KS2_SafeLog WHERE ID = @id", new SqliteParameter("@id", logID)));
            }
        }
    }
}
