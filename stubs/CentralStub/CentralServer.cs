// Stand-in for the central platform that ApiEncryptClient calls over HTTP. It is not the real
// platform: written from the library's calls, its state kept in memory, each answer computed from
// the request and what earlier requests stored. One line is printed per request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CentralStub
{
    public class CentralServer : IDisposable
    {
        private const long ExpiresIn = 7200000;

        private const string CipherPrefix = "stub:";

        private class Receiver
        {
            public string Shop, OrderId, Name, Address;
            public List<string> Phones = new List<string>();
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string appKey, appSecret;
        private readonly TextWriter output;
        private readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        private readonly List<Receiver> receivers = new List<Receiver>();

        public CentralServer(string prefix, string appKey, string appSecret, TextWriter output)
        {
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            this.appKey = appKey;
            this.appSecret = appSecret;
            this.output = output;
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath, apiName = null;
                JObject answer;
                try
                {
                    if (path == "/api/auth/access-token")
                    {
                        answer = IssueToken(context.Request.QueryString["appKey"], context.Request.QueryString["appSecret"]);
                    }
                    else
                    {
                        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        JObject request = JObject.Parse(body);
                        apiName = (string)request["apiName"];
                        DateTime expires;
                        string token = context.Request.Headers["Access-Token"] ?? "";
                        answer = tokens.TryGetValue(token, out expires) && expires > DateTime.Now
                            ? Answer(path, request)
                            : Error(401, "unknown or expired Access-Token");
                    }
                }
                catch (Exception ex)
                {
                    answer = Error(500, ex.Message);
                }
                output.WriteLine("{0} {1} {2}", path, apiName ?? "-", answer["code"] ?? answer["message"]);
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject IssueToken(string key, string secret)
        {
            if (key != appKey || secret != appSecret)
            {
                return new JObject { ["message"] = "invalid appKey or appSecret" };
            }
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = DateTime.Now.AddMilliseconds(ExpiresIn);
            return new JObject { ["message"] = "OK", ["token"] = token, ["ExpiresIn"] = ExpiresIn };
        }

        private JObject Answer(string path, JObject request)
        {
            string shop = (string)request["ksCustomer_ID"];
            var data = new JArray();
            switch (path)
            {
                case "/api/onlineOrder/batchEncrypt":
                    foreach (JToken item in request["data"])
                    {
                        string content = (string)item["content"];
                        Remember(shop, (string)item["eorderId"], (int)item["contentType"], content);
                        data.Add(new JObject { ["authId"] = item["eorderId"], ["plainText"] = content, ["cipherText"] = Encode(content) });
                    }
                    return Success(data);
                case "/api/onlineOrder/batchDecrypt":
                case "/api/onlineOrder/batchSensitive":
                    foreach (JToken item in request["data"])
                    {
                        string content = (string)item["content"], plain = Decode(content);
                        if (plain == null)
                        {
                            return Error(1001, "not a ciphertext: " + content);
                        }
                        data.Add(new JObject { ["authId"] = item["eorderId"], ["cipherText"] = content, ["plainText"] = path.EndsWith("Decrypt") ? plain : Mask(plain) });
                    }
                    return Success(data);
                case "/api/onlineOrder/batchSearchIndex":
                    foreach (JToken item in request["data"])
                    {
                        string index = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item["contentType"] + ":" + item["content"])));
                        data.Add(new JObject { ["plainText"] = item["content"], ["searchIndex"] = index });
                    }
                    return Success(data);
                case "/api/qimen/order/query":
                    string name = (string)request["name"], tel = (string)request["tel"], mobile = (string)request["mobile"];
                    foreach (Receiver r in receivers.Where(r => r.Shop == shop && ((!string.IsNullOrEmpty(name) && r.Name == name)
                        || r.Phones.Any(p => p == tel || p == mobile))))
                    {
                        data.Add(new JObject { ["orderId"] = r.OrderId });
                    }
                    return Success(data);
                case "/api/qimen/receiverinfo/query":
                    Receiver found = receivers.FirstOrDefault(r => r.Shop == shop && r.OrderId == (string)request["eorderId"]);
                    if (found == null)
                    {
                        return Error(1002, "unknown order");
                    }
                    data.Add(new JObject { ["name"] = found.Name, ["tel"] = found.Phones.FirstOrDefault(), ["mobile"] = found.Phones.LastOrDefault(), ["address"] = found.Address });
                    return Success(data);
                case "/api/ec/callApi":
                    return CallApi((string)request["appKey"], (string)request["apiName"], JObject.Parse((string)request["inParamJson"]));
                default:
                    return Error(404, "unknown path " + path);
            }
        }

        private JObject CallApi(string shop, string apiName, JObject inParam)
        {
            switch (apiName)
            {
                case "order.searchByReceiver":
                    string receiver = (string)inParam["post_receiver"];
                    int type = (int)inParam["post_type"], page = (int)inParam["page"], size = (int)inParam["size"];
                    List<Receiver> matches = receivers.Where(r => r.Shop == shop
                        && (type == 1 ? r.Name != null && r.Name.Contains(receiver) : r.Phones.Contains(receiver))).ToList();
                    var list = new JArray(matches.Skip(page * size).Take(size).Select(r => new JObject { ["order_id"] = r.OrderId }));
                    var outParam = new JObject
                    {
                        ["code"] = 10000,
                        ["msg"] = "success",
                        ["data"] = new JObject { ["total"] = matches.Count, ["shop_order_list"] = list }
                    };
                    return Success(new JArray(new JObject { ["outParam"] = outParam.ToString(Formatting.None) }));
                case "antispam.userLogin":
                case "antispam.orderQuery":
                    JObject eventJson = JObject.Parse((string)inParam["event_json"]);
                    bool noIp = string.IsNullOrEmpty((string)eventJson["ip"]);
                    var decision = new JObject
                    {
                        ["decision"] = noIp ? "REJECT" : "PASS",
                        ["detail"] = noIp ? "event has no ip" : "event accepted",
                        ["hint"] = noIp ? "send the user's ip" : ""
                    };
                    return new JObject { ["code"] = 10000, ["message"] = "success", ["data"] = new JObject { ["decision"] = decision } };
                case "security.log.batch":
                case "order.ordeReportList":
                    output.WriteLine(inParam.ToString(Formatting.None));
                    return new JObject { ["code"] = 0, ["message"] = "OK" };
                default:
                    return Error(1003, "unknown apiName " + apiName);
            }
        }

        private void Remember(string shop, string orderId, int contentType, string content)
        {
            Receiver receiver = receivers.FirstOrDefault(r => r.Shop == shop && r.OrderId == orderId);
            if (receiver == null)
            {
                receiver = new Receiver { Shop = shop, OrderId = orderId };
                receivers.Add(receiver);
            }
            if (contentType == 3 && !receiver.Phones.Contains(content))
            {
                receiver.Phones.Add(content);
            }
            else if (contentType == 2)
            {
                receiver.Name = content;
            }
            else if (contentType == 1)
            {
                receiver.Address = content;
            }
        }

        private static string Encode(string plain)
        {
            return CipherPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));
        }

        private static string Decode(string cipher)
        {
            var bytes = new byte[cipher?.Length ?? 0];
            int length;
            if (cipher == null || !cipher.StartsWith(CipherPrefix) || !Convert.TryFromBase64String(cipher.Substring(CipherPrefix.Length), bytes, out length))
            {
                return null;
            }
            return Encoding.UTF8.GetString(bytes, 0, length);
        }

        private static string Mask(string plain)
        {
            if (plain.Length > 7 && plain.All(char.IsDigit))
            {
                return plain.Substring(0, 3) + new string('*', plain.Length - 7) + plain.Substring(plain.Length - 4);
            }
            return plain.Substring(0, 1) + new string('*', plain.Length - 1);
        }

        private static JObject Success(JArray data)
        {
            return new JObject { ["code"] = 0, ["data"] = data };
        }

        private static JObject Error(int code, string message)
        {
            return new JObject { ["code"] = code, ["message"] = message };
        }
    }
}
