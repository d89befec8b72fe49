// Stand-in for the smart plug, which nobody here has: it answers the KLAP handshake and requests
// that Kasa sends, on port 80 of a loopback address, with readings fixed at start. State lives in
// memory only.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace KasaLib.Stubs
{
    public class DeviceStub
    {
        private const string SESSION_COOKIE_NAME = "TP_SESSIONID";
        private const string TIMEOUT_COOKIE_NAME = "TIMEOUT";

        private readonly byte[] authhash;
        private readonly int voltage_mv;
        private readonly int current_ma;
        private readonly int power_mw;
        private bool device_on = false;
        private byte[] localseed = Array.Empty<byte>();
        private byte[] remoteseed = Array.Empty<byte>();
        private string sessionid = "";
        private Kasa.KlapEncryptionSession? EncryptionSession;

        private DeviceStub(string username, string password, int voltage_mv, int current_ma, int power_mw)
        {
            authhash = Kasa.GenAuthHash(username, password);
            this.voltage_mv = voltage_mv;
            this.current_ma = current_ma;
            this.power_mw = power_mw;
        }

        /// <summary>
        /// Starts a stand-in device on port 80 of the given loopback address.
        /// </summary>
        /// <returns>The listener; disposing it stops the device.</returns>
        public static IDisposable Start(string ip, string username, string password, int voltage_mv = 230000, int current_ma = 500, int power_mw = 115000)
        {
            var device = new DeviceStub(username, password, voltage_mv, current_ma, power_mw);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://{ip}:80/");
            listener.Start();
            Task.Run(async () =>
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
                    device.Handle(context);
                }
            });
            return listener;
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3 && args.Length != 6)
            {
                Console.WriteLine("usage: DeviceStub IP USERNAME PASSWORD [VOLTAGE_MV CURRENT_MA POWER_MW]");
                Environment.Exit(2);
            }
            using var device = args.Length == 6
                ? Start(args[0], args[1], args[2], int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]))
                : Start(args[0], args[1], args[2]);
            Console.WriteLine($"Stand-in device listening on http://{args[0]}:80/");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Handle(HttpListenerContext context)
        {
            using var response = context.Response;
            var stream = new System.IO.MemoryStream();
            context.Request.InputStream.CopyTo(stream);
            byte[] body = stream.ToArray();
            byte[] reply;
            switch (context.Request.Url?.AbsolutePath)
            {
                case "/app/handshake1":
                    localseed = body;
                    remoteseed = RandomNumberGenerator.GetBytes(16);
                    sessionid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    EncryptionSession = null;
                    reply = remoteseed.Concat(SHA256.HashData(localseed.Concat(remoteseed).Concat(authhash).ToArray())).ToArray();
                    response.AppendCookie(new Cookie(SESSION_COOKIE_NAME, sessionid));
                    response.AppendCookie(new Cookie(TIMEOUT_COOKIE_NAME, "86400"));
                    break;
                case "/app/handshake2":
                    if (!body.SequenceEqual(SHA256.HashData(remoteseed.Concat(localseed).Concat(authhash).ToArray())))
                    {
                        response.StatusCode = 403;
                        return;
                    }
                    EncryptionSession = new Kasa.KlapEncryptionSession(localseed, remoteseed, authhash);
                    reply = Array.Empty<byte>();
                    break;
                case "/app/request":
                    if (EncryptionSession == null || context.Request.Cookies[SESSION_COOKIE_NAME]?.Value != sessionid)
                    {
                        response.StatusCode = 403;
                        return;
                    }
                    int seq = int.Parse(context.Request.QueryString["seq"] ?? "");
                    EncryptionSession.SetSeqeunce(seq);
                    JsonNode? request = JsonNode.Parse(EncryptionSession.Decrypt(body));
                    EncryptionSession.SetSeqeunce(seq - 1);
                    reply = EncryptionSession.Encrypt(Answer(request).ToJsonString()).data;
                    break;
                default:
                    response.StatusCode = 404;
                    return;
            }
            response.OutputStream.Write(reply);
        }

        /// <summary>
        /// Answers one decrypted request: set_device_info switches the device, multipleRequest
        /// gives one entry a requested method, and other methods an empty result.
        /// </summary>
        private JsonObject Answer(JsonNode? request)
        {
            string method = request?["method"]?.GetValue<string>() ?? "";
            JsonNode? parameters = request?["params"];
            if (method == "set_device_info")
            {
                device_on = parameters?["device_on"]?.GetValue<bool>() ?? device_on;
                return new JsonObject { ["error_code"] = 0 };
            }
            var result = new JsonObject();
            if (method == "multipleRequest")
            {
                var responses = new JsonArray();
                foreach (JsonNode? inner in parameters?["requests"]?.AsArray() ?? new JsonArray())
                {
                    var entry = Answer(inner);
                    entry["method"] = inner?["method"]?.GetValue<string>();
                    responses.Add(entry);
                }
                result["responses"] = responses;
            }
            else if (method == "get_device_info")
            {
                result["device_on"] = device_on;
            }
            else if (method == "get_emeter_data")
            {
                result["voltage_mv"] = voltage_mv;
                result["current_ma"] = device_on ? current_ma : 0;
                result["power_mw"] = device_on ? power_mw : 0;
            }
            return new JsonObject { ["result"] = result, ["error_code"] = 0 };
        }
    }
}
