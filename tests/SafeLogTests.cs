/*
 * Checks that each platform's safe-log class sends its event to the central service and stores the
 * JSON it sent in a log row. NewSafeLogRow must create the row before each Update call, and
 * SendJson reads the stored JSON back afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Torvoza.Kingshop.Api.CentralSafe.Tests
{
    [Collection("central")]
    public class SafeLogTests
    {
        private readonly CentralFixture central;

        public SafeLogTests(CentralFixture central)
        {
            this.central = central;
        }

        [Fact]
        public void DouDian_login_stores_the_json_sent_under_a_CustomerUniqueID_made_once()
        {
            var options = new KS2_Commons();
            // A blank CustomerUniqueID makes the constructor create one; the later check shows
            // that the update keeps it.
            options.SavaOptions("CustomerUniqueID", "");
            new DouDianSafeLog(CentralFixture.DouDianShop);
            string made = options.GetOptionsData("CustomerUniqueID");
            Assert.True(Guid.TryParse(made, out _));
            CentralFixture.NewSafeLogRow(201);

            Assert.True(new DouDianSafeLog(CentralFixture.DouDianShop).UpdateLoginLog(201, "u1", "127.0.0.1", "登录", DateTime.Now, "00-11-22-33-44-55"));

            Assert.Equal(made, options.GetOptionsData("CustomerUniqueID"));
            // event_json is a JSON string nested inside the stored JSON, hence the double parse.
            JObject sent = JObject.Parse(JObject.Parse(CentralFixture.SendJson(201))["event_json"].ToString());
            Assert.Equal((made, "127.0.0.1", "4001"), ((string)sent["app_key"], (string)sent["ip"], (string)sent["users"][0]));
        }

        [Fact]
        public void DouDian_logs_a_rejected_order_query_and_still_stores_the_json()
        {
            CentralFixture.NewSafeLogRow(202);
            string orderId = Guid.NewGuid().ToString("N");

            // The order string is split on commas into order_ids.
            Assert.True(new DouDianSafeLog(CentralFixture.DouDianShop).UpdateOrderInfoLog(202, "u1", "", "查询", DateTime.Now, orderId + ",A2", "https://erp.test/query", "", ""));

            string stored = CentralFixture.SendJson(202);
            JObject sent = JObject.Parse(JObject.Parse(stored)["event_json"].ToString());
            Assert.Equal("view_order", (string)sent["operation"]);
            Assert.Equal(new[] { orderId, "A2" }, sent["order_ids"].ToObject<string[]>());
            // Files in the Log folder under the run directory must hold both the failing method's
            // name and the stored JSON.
            string logs = string.Concat(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Log")).Select(File.ReadAllText));
            Assert.Contains("SafeLogDouDian.CallLogApi", logs);
            Assert.Contains(stored, logs);
        }

        [Fact]
        public void KuaiShou_login_stores_the_json_sent()
        {
            CentralFixture.NewSafeLogRow(301);

            // One day after the Unix epoch in UTC is sent as 86400000 milliseconds.
            Assert.True(new KuaiShouSafeLog(CentralFixture.KuaiShouShop).UpdateLoginLog(301, "u1", "127.0.0.1", "登录", new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), ""));

            JObject stored = JObject.Parse(CentralFixture.SendJson(301));
            Assert.Equal("login", (string)stored["method"]);
            Assert.Equal("{\"loginResult\":\"success\",\"sellerId\":5002,\"time\":86400000,\"userIp\":\"127.0.0.1\"}", (string)stored["data"]);
        }

        [Fact]
        public void KuaiShou_print_sends_the_view_event_first_and_drops_empty_order_ids()
        {
            CentralFixture.NewSafeLogRow(302);
            int mark = central.Written.Length;

            Assert.True(new KuaiShouSafeLog(CentralFixture.KuaiShouShop).UpdateOrderInfoLog(302, "u1", "127.0.0.1", "打印", DateTime.Now, "1,,2", "https://erp.test/print", "", ""));

            // Lines starting with "{" are the requests sent, and each data field is a JSON string
            // holding the operation.
            int[] operations = central.Written.Substring(mark).Split('\n').Where(line => line.StartsWith("{"))
                .Select(line => (int)JObject.Parse((string)JObject.Parse(line)["data"])["operation"]).ToArray();
            Assert.Equal(new[] { 2, 3 }, operations);
            JObject sent = JObject.Parse((string)JObject.Parse(CentralFixture.SendJson(302))["data"]);
            Assert.Equal(3, (int)sent["operation"]);
            // The empty entry in "1,,2" is dropped, and the ids are sent as numbers.
            Assert.Equal(new long[] { 1, 2 }, sent["order_ids"].ToObject<long[]>());
        }
    }
}
