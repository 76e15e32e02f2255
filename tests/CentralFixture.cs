/*
 * An xUnit collection fixture that starts one CentralServer on a free loopback port and captures
 * everything the server prints. It also stores the server's address and credentials in the local
 * options and seeds two shop accounts. Tests in the "central" collection share this one instance,
 * and its static helpers reset and read KS2_SafeLog rows.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CentralStub;
using Microsoft.Data.Sqlite;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Torvoza.Kingshop.Api.CentralSafe.Tests
{
    /// <summary>
    /// Starts the central stand-in once on a free loopback port and points the stored options at it.
    /// </summary>
    public sealed class CentralFixture : IDisposable
    {
        public const string AppKey = "test-key", AppSecret = "test-secret";
        public const string DouDianShop = "shop-doudian", KuaiShouShop = "shop-kuaishou";

        private readonly StringWriter written = new StringWriter();
        private readonly CentralServer server;

        public string Address { get; }

        public CentralFixture()
        {
            // Binding to port 0 lets the operating system pick a free port. The probe is stopped
            // right away so the HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The StringWriter is wrapped in TextWriter.Synchronized because the server writes
            // from its own task while tests read Written.
            server = new CentralServer(Address + "/", AppKey, AppSecret, TextWriter.Synchronized(written));
            server.Start();
            StoreOptions(Address, AppKey, AppSecret);
            AddShop(DouDianShop, "4001", "xiaodian");
            AddShop(KuaiShouShop, "5002", "kuaishou");
        }

        /// <summary>What the stand-in has printed so far.</summary>
        public string Written => written.ToString();

        public static void StoreOptions(string address, string appKey, string appSecret)
        {
            var options = new KS2_Commons();
            options.SavaOptions("CentralApiAddress", address);
            options.SavaOptions("CentralAppKey", appKey);
            options.SavaOptions("CentralAppSecret", appSecret);
            // The cached token is cleared so that no token issued under earlier settings stays in
            // use.
            CommonGlobal.CentralAccessToken = null;
        }

        public static void NewSafeLogRow(int id)
        {
            DbHelper.ExecuteNonQuery("INSERT OR REPLACE INTO KS2_SafeLog (ID, SendJson) VALUES (@id, NULL)", new SqliteParameter("@id", id));
        }

        public static string SendJson(int id)
        {
            return (string)DbHelper.ExecuteScalar("SELECT SendJson FROM KS2_SafeLog WHERE ID = @id", new SqliteParameter("@id", id));
        }

        private static void AddShop(string id, string realUserId, string platformCode)
        {
            DbHelper.ExecuteNonQuery("INSERT OR REPLACE INTO KS2_ShopAccount (KSCustomer_ID, RealUserId, PlatformCode) VALUES (@id, @user, @code)",
                new SqliteParameter("@id", id), new SqliteParameter("@user", realUserId), new SqliteParameter("@code", platformCode));
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    /// <summary>
    /// Tests marked [Collection("central")] share one CentralFixture, and xUnit does not run tests
    /// of one collection in parallel.
    /// </summary>
    [CollectionDefinition("central")]
    public class CentralCollection : ICollectionFixture<CentralFixture>
    {
    }
}
