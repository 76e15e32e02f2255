/*
 * Exercises OrderDecrypt against the central service that the shared fixture points at. Receiver
 * fields are encrypted per shop and platform, then decrypted, masked, indexed for search, looked
 * up by receiver or reported. Most tests call EncryptValue first, so that later calls in the same
 * test find that shop's orders. Two tests change stored options and restore them in finally
 * blocks, so that later tests in the collection still reach the service with the original
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Entity.Central;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Torvoza.Kingshop.Api.CentralSafe.Tests
{
    /// <summary>
    /// Joining the "central" collection gives these tests the shared CentralFixture and runs them
    /// one at a time alongside the other classes in it. This matters because they change
    /// process-wide options and static log lists.
    /// </summary>
    [Collection("central")]
    public class OrderDecryptTests
    {
        private readonly CentralFixture central;

        // The stand-in remembers orders per shop, so each test keeps to a shop of its own.
        private readonly string shop = "shop-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// xUnit constructs the class for every test, so each test gets its own OrderDecrypt and
        /// shop id.
        /// </summary>
        private readonly OrderDecrypt orderDecrypt = new OrderDecrypt();

        public OrderDecryptTests(CentralFixture central)
        {
            this.central = central;
        }

        /// <summary>
        /// Only A2 has a landline ReceiverPhone, which lets tests tell phone handling from mobile
        /// handling; neither order carries keyword fields.
        /// </summary>
        private static List<orderSensitiveInfo> Orders()
        {
            return new List<orderSensitiveInfo>
            {
                new orderSensitiveInfo { OrderNo = "A1", EOrderID = "E1", ReceiverName = "张三", ReceiverMobile = "13800001111", ReceiverAddress = "杭州市文三路1号" },
                new orderSensitiveInfo { OrderNo = "A2", EOrderID = "E2", ReceiverName = "李四", ReceiverPhone = "0571-88886666", ReceiverMobile = "13900002222", ReceiverAddress = "上海市世纪大道2号" }
            };
        }

        [Fact]
        public void InitializeSensitiveValue_puts_placeholders_on_non_blank_receiver_fields_only()
        {
            // The mobile is whitespace and the phone is unset, so both blank cases must come back
            // null. KeyWordByText is set to show that keyword fields are not carried into the
            // result.
            var order = new orderSensitiveInfo { OrderNo = "A1", EOrderID = "E1", ReceiverName = "张三", ReceiverMobile = " ", ReceiverAddress = "杭州", KeyWordByText = "张" };

            orderSensitiveInfo result = orderDecrypt.InitializeSensitiveValue(shop, 36, new List<orderSensitiveInfo> { order }).Single();

            Assert.Equal(("A1", "E1", "***", "***"), (result.OrderNo, result.EOrderID, result.ReceiverName, result.ReceiverAddress));
            Assert.Null(result.ReceiverMobile);
            Assert.Null(result.ReceiverPhone);
            Assert.Null(result.KeyWordByText);
        }

        [Fact]
        public void EncryptValue_then_DecryptValue_gives_back_the_plain_values_and_marks_the_api_log()
        {
            List<orderSensitiveInfo> orders = Orders();
            List<orderSensitiveInfo> encrypted = orderDecrypt.EncryptValue(shop, 36, orders);
            // Only A2 has a phone, so index 1 shows that EncryptValue changed the value rather
            // than echoing it.
            Assert.NotEqual(orders[1].ReceiverPhone, encrypted[1].ReceiverPhone);
            Guid call = Guid.NewGuid();
            var entry = new ApiLogParameter { guid = call };
            // The assertions on entry hold only if DecryptValue finds this log through ApiGuID and
            // this parameter through the call guid, so both are registered before the call.
            SingleInstanceVariable.ApiGuID = Guid.NewGuid();
            SingleInstanceVariable.ApiLogs.Add(new ApiLogModel { ID = SingleInstanceVariable.ApiGuID, Parameter = new List<ApiLogParameter> { entry } });

            List<orderSensitiveInfo> decrypted = orderDecrypt.DecryptValue(shop, 36, encrypted, call);

            // The tuples are compared in order, so the decrypted list must keep the input order
            // and restore all six fields, including A1's null phone.
            Assert.Equal(orders.Select(Receiver), decrypted.Select(Receiver));
            Assert.True(entry.IsSuccess);
            Assert.Equal("/onlineOrder/batchDecrypt", entry.ThirdApiName);
        }

        private static (string, string, string, string, string, string) Receiver(orderSensitiveInfo o)
        {
            return (o.OrderNo, o.EOrderID, o.ReceiverPhone, o.ReceiverMobile, o.ReceiverName, o.ReceiverAddress);
        }

        [Fact]
        public void SensitiveValue_masks_the_encrypted_fields()
        {
            List<orderSensitiveInfo> encrypted = orderDecrypt.EncryptValue(shop, 36, Orders());

            orderSensitiveInfo masked = orderDecrypt.SensitiveValue(shop, 36, encrypted)[1];

            // The landline keeps its first character and stars out the other 12 of its 13
            // characters. The mobile keeps 3 leading and 4 trailing digits, giving 139****2222.
            // The two-character name keeps its first character, giving 李*.
            Assert.Equal(("0************", "139****2222", "李*"), (masked.ReceiverPhone, masked.ReceiverMobile, masked.ReceiverName));
        }

        [Fact]
        public void SearchValue_gives_each_field_the_index_of_its_own_value()
        {
            List<orderSensitiveInfo> orders = Orders();
            // The third entry carries only keywords equal to A1's mobile and name, so its keyword
            // indexes must match A1's field indexes.
            orders.Add(new orderSensitiveInfo { EOrderID = "E3", KeyWordByPhone = "13800001111", KeyWordByText = "张三" });

            List<orderSensitiveInfo> indexes = orderDecrypt.SearchValue(shop, 36, orders);

            // The index must be non-empty and must not be the plain name.
            Assert.False(string.IsNullOrEmpty(indexes[0].ReceiverName) || indexes[0].ReceiverName == "张三");
            Assert.NotEqual(indexes[1].ReceiverPhone, indexes[1].ReceiverMobile);
            Assert.Equal(indexes[0].ReceiverMobile, indexes[2].KeyWordByPhone);
            Assert.Equal(indexes[0].ReceiverName, indexes[2].KeyWordByText);
            Assert.NotEqual(indexes[0].ReceiverName, indexes[1].ReceiverName);
        }

        [Fact]
        public void GetEncryptionOrderIdList_finds_encrypted_orders_by_name_or_mobile()
        {
            // The return value is ignored; the call only gives the shop encrypted orders to
            // search.
            orderDecrypt.EncryptValue(shop, 36, Orders());

            Assert.Equal(new[] { "E1" }, orderDecrypt.GetEncryptionOrderIdList(shop, "xiaodian", new orderSensitiveInfo { ReceiverName = "张三" }));
            Assert.Equal(new[] { "E2" }, orderDecrypt.GetEncryptionOrderIdList(shop, "xiaodian", new orderSensitiveInfo { ReceiverMobile = "13900002222" }));
            // A name that was never encrypted gives an empty list, not null.
            Assert.Empty(orderDecrypt.GetEncryptionOrderIdList(shop, "xiaodian", new orderSensitiveInfo { ReceiverName = "王五" }));
        }

        [Fact]
        public void GetDecryptOrderInfo_gives_the_receiver_with_the_request_s_platform_order_and_account()
        {
            orderDecrypt.EncryptValue(shop, 36, Orders());

            OMSDecryptOrderInfo info = orderDecrypt.GetDecryptOrderInfo(new OMSDecryptOrderInfo { platformCode = "xiaodian", platformID = 36, ksCustomer_ID = shop, EorderId = "E2", oaid = "oaid-2" });

            Assert.Equal(("李四", "0571-88886666", "13900002222", "上海市世纪大道2号"), (info.name, info.tel, info.mobile, info.address));
            // platformID, EorderId and ksCustomer_ID come back as sent in the request.
            Assert.Equal((36, "E2", shop), (info.platformID, info.EorderId, info.ksCustomer_ID));
            // An unknown order id still returns an object, with name left null, so callers must
            // check the fields rather than the object.
            Assert.Null(orderDecrypt.GetDecryptOrderInfo(new OMSDecryptOrderInfo { ksCustomer_ID = shop, EorderId = "E404" }).name);
        }

        [Fact]
        public void XiaoDianSearchByReceiver_merges_the_name_and_mobile_searches()
        {
            orderDecrypt.EncryptValue(shop, 36, Orders());

            // "张" matches A1 by name and the mobile matches A2. The result is sorted before
            // comparing, so the test does not depend on the result order.
            Assert.Equal(new[] { "E1", "E2" }, orderDecrypt.XiaoDianSearchByReceiver(shop, null, null, "张", "13900002222").OrderBy(s => s));
        }

        [Fact]
        public void XiaoDianSearchByReceiver_is_empty_for_a_window_that_ends_before_the_last_60_days()
        {
            orderDecrypt.EncryptValue(shop, 36, Orders());

            // The window ends 61 days back, before the 60-day limit, so nothing comes back even
            // though both values would match.
            Assert.Empty(orderDecrypt.XiaoDianSearchByReceiver(shop, "", DateTime.Now.AddDays(-61).ToString("yyyy-MM-dd HH:mm:ss"), "张", "13900002222"));
        }

        [Fact]
        public void XiaoDianSearchByReceiver_returns_every_page_of_a_name_search_past_100_hits()
        {
            // All 150 names start with 赵. A single page of 100 would fall short, so a count of 150
            // proves that paging continues.
            orderDecrypt.EncryptValue(shop, 36, Enumerable.Range(1, 150).Select(i => new orderSensitiveInfo { EOrderID = "M" + i, ReceiverName = "赵" + i }).ToList());

            Assert.Equal(150, orderDecrypt.XiaoDianSearchByReceiver(shop, null, null, "赵", null).Count);
        }

        [Fact]
        public void XiaoDianOrdeReportList_reaches_the_platform()
        {
            // Written accumulates across the collection, so only the text after this mark belongs
            // to this call.
            int mark = central.Written.Length;

            orderDecrypt.XiaoDianOrdeReportList(shop, new List<string> { "E1", "E2" }, 3);

            string written = central.Written.Substring(mark);
            // Each id becomes its own report entry, in input order, with the same reason number.
            Assert.Contains("{\"reportList\":[{\"order_no\":\"E1\",\"reason_no\":3},{\"order_no\":\"E2\",\"reason_no\":3}]}", written);
            Assert.Contains("order.ordeReportList 0", written);
        }

        [Fact]
        public void Disorder_platforms_match_by_value_where_others_need_the_order_id()
        {
            var orders = new List<orderSensitiveInfo> { new orderSensitiveInfo { OrderNo = "N1", ReceiverName = "王五", ReceiverMobile = "13700003333" } };

            // For both of these platforms, orders without an EOrderID still decrypt back to their
            // plain values.
            foreach (int platformID in new[] { 20, 42 })
            {
                List<orderSensitiveInfo> encrypted = orderDecrypt.EncryptValue(shop, platformID, orders);
                orderSensitiveInfo decrypted = orderDecrypt.DecryptValue(shop, platformID, encrypted, Guid.NewGuid()).Single();
                Assert.Equal(("王五", "13700003333"), (decrypted.ReceiverName, decrypted.ReceiverMobile));
            }
            // On platform 36 the same order, which has no EOrderID, comes back from EncryptValue
            // with a null name.
            Assert.Null(orderDecrypt.EncryptValue(shop, 36, orders).Single().ReceiverName);
        }

        [Fact]
        public void A_nonzero_code_or_a_refused_token_gives_the_input_list_back()
        {
            var notEncrypted = new List<orderSensitiveInfo> { new orderSensitiveInfo { EOrderID = "E9", ReceiverName = "not a ciphertext" } };
            // A value the service cannot decrypt gives back the very same list instance, not a
            // copy.
            Assert.Same(notEncrypted, orderDecrypt.DecryptValue(shop, 36, notEncrypted, Guid.NewGuid()));

            // A wrong secret gets the token refused. The OrderDecrypt below is built after the
            // change, so it uses the changed options.
            CentralFixture.StoreOptions(central.Address, CentralFixture.AppKey, "wrong-secret");
            try
            {
                List<orderSensitiveInfo> orders = Orders();
                Assert.Same(orders, new OrderDecrypt().EncryptValue(shop, 36, orders));
            }
            finally
            {
                CentralFixture.StoreOptions(central.Address, CentralFixture.AppKey, CentralFixture.AppSecret);
            }
        }

        [Theory]
        [InlineData("CentralApiAddress", "ApiAddress")]
        [InlineData("CentralAppKey", "AppKey")]
        [InlineData("CentralAppSecret", "AppSecret")]
        public void ApiEncryptClient_refuses_a_missing_central_option(string option, string named)
        {
            var options = new KS2_Commons();
            string kept = options.GetOptionsData(option);
            // The current value is blanked here, and the finally block puts it back so that later
            // tests still reach the service.
            options.SavaOptions(option, "");
            try
            {
                // The ApiEncryptClient constructor checks the options, and its message names the
                // missing one by its short name.
                Assert.Contains(named, Assert.Throws<Exception>(() => new ApiEncryptClient()).Message);
            }
            finally
            {
                options.SavaOptions(option, kept);
            }
        }
    }
}
