/*
 * Talks to a smart device over HTTP through an authenticated, encrypted session, and uses it to
 * switch the device's power or to read its on state and energy figures. Each public request takes
 * _requestLock and calls HandleAuth. When no session exists, HandleAuth runs StartFreshSession,
 * which calls Handshake1 and then Handshake2; both use the seed, auth-hash and cookie fields held
 * on the instance. SendKlapRequest encrypts the JSON through KlapEncryptionSession and posts it
 * with the sequence number in the URL. On a 401 or 403 reply it rebuilds the session once and
 * retries. Successful replies are decrypted, copied into properties and recorded through
 * SaveAuthCache.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.IO;
using System.Text.Unicode;
namespace KasaLib
{
    /// <summary>
    /// One instance serves one device address and holds at most one live session at a time.
    /// </summary>
    public class Kasa
    {
        public bool Online { get; set; } = false;
        /// <summary>
        /// Set from device_on in the get_device_info entry of a GetStatus reply.
        /// </summary>
        public bool isOn { get; set; } = false;
        /// <summary>
        /// The three energy readings come from get_emeter_data and are divided by 1000, so power_mw
        /// 1500 becomes 1.5.
        /// </summary>
        public float Power { get; set; } = 0.0f;
        public float Voltage { get; set; } = 0.0f;
        public float Current { get; set; } = 0.0f;

        /// <summary>
        /// Serializes SetState and GetStatus on this instance, so two requests cannot interleave
        /// sequence numbers or rebuild the session under each other.
        /// </summary>
        private readonly object _requestLock = new object();
        /// <summary>
        /// Sixteen random bytes; StartFreshSession replaces them before every handshake, so the
        /// value set in a constructor is never sent.
        /// </summary>
        private byte[] localseed = Array.Empty<byte>();
        /// <summary>
        /// First 16 bytes of the handshake1 reply.
        /// </summary>
        private byte[] remoteseed = Array.Empty<byte>();
        /// <summary>
        /// Remainder of the handshake1 reply after the 16-byte remote seed; compared against
        /// local_seed_auth_hash.
        /// </summary>
        private byte[] serverhash = Array.Empty<byte>();
        private byte[] local_seed_auth_hash = Array.Empty<byte>();
        /// <summary>
        /// Shared secret mixed into both handshake hashes and the session keys; GenAuthHash yields
        /// 32 bytes.
        /// </summary>
        private byte[] authhash = Array.Empty<byte>();
        /// <summary>
        /// Null until Handshake2 succeeds and again after ClearSession; HandleAuth treats null as
        /// needing a new handshake.
        /// </summary>
        private KlapEncryptionSession EncryptionSession;

        /// <summary>
        /// Copied from the TP_SESSIONID cookie by SendRequest; an empty value makes HandleAuth
        /// start a new session.
        /// </summary>
        private string sessionid = "";
        /// <summary>
        /// MD5 of a random GUID, Base64-encoded: 16 bytes give a 24-character string, fixed for the
        /// life of the instance and sent with every request.
        /// </summary>
        private string terminal_uuid = Convert.ToBase64String(MD5.Create().ComputeHash(Guid.NewGuid().ToByteArray()));

        private string ip = "0.0.0.0";
        private int port = 80;
        /// <summary>
        /// Shared by every HttpClientHandler that SendRequest creates, so cookies set during the
        /// handshake are sent back on later requests.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();
        private string SESSION_COOKIE_NAME = "TP_SESSIONID";
        private string TIMEOUT_COOKIE_NAME = "TIMEOUT";

        /// <summary>
        /// Initializes a new instance of the <see cref="Kasa"/> class using username and password credentials.
        /// </summary>
        /// <param name="ip">IP of target device.</param>
        /// <param name="username">KLAP negotiation username.</param>
        /// <param name="password">KLAP negotiation password.</param>
        public Kasa(string ip, string username, string password)
        {
            // Derives the auth hash from the credentials now; the credentials themselves are not
            // kept.
            localseed = GenerateSecureBytes(16);
            authhash = GenAuthHash(username, password);
            this.ip = ip;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Kasa"/> class using auth hash in hex string.
        /// </summary>
        /// <param name="ip">IP of target device</param>
        /// <param name="strAuthHashHex">Auth Hash stored as hex string</param>
        public Kasa(string ip, string strAuthHashHex = "")
        {
            localseed = GenerateSecureBytes(16);
            // Convert.FromHexString accepts either letter case and throws on an odd length or a
            // non-hex character.
            authhash = Convert.FromHexString(strAuthHashHex);
            this.ip = ip;

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Kasa"/> class using auth hash in byte array.
        /// </summary>
        /// <param name="ip">IP of target device</param>
        /// <param name="authhash">Hex-decoded auth hash.</param>
        public Kasa(string ip, byte[] authhash)
        {
            localseed = GenerateSecureBytes(16);
            // Keeps the caller's array reference, so later changes to that array change the hash
            // used here.
            this.authhash = authhash;
            this.ip = ip;
        }

        /// <summary>
        /// Send handshake1 message
        /// </summary>
        /// <returns>true if successful.</returns>
        private bool Handshake1()
        {
            // The raw 16-byte local seed is the whole request body.
            HttpContent content = new ByteArrayContent(localseed);
            var httpResponseMessage = SendRequest($"http://{ip}:{port}/app/handshake1", content);
            if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
            {
                // Splits the reply into the remote seed and the server hash; a body shorter than
                // 16 bytes makes Array.Copy throw.
                byte[] responseBody = httpResponseMessage.Content.ReadAsByteArrayAsync().Result;
                remoteseed = new byte[16];
                Array.Copy(responseBody, 0, remoteseed, 0, 16);
                // With a SHA-256 server hash the body is 48 bytes, leaving 32 here.
                serverhash = new byte[responseBody.Length - 16];
                Array.Copy(responseBody, 16, serverhash, 0, responseBody.Length - 16);
                // Recomputes the hash the device should have sent, from the same seeds and the
                // locally held auth hash.
                local_seed_auth_hash = handshake1_seed_auth_hash(localseed, remoteseed, authhash);

                // A mismatch means the device holds a different auth hash, so the session is not
                // continued.
                if (!serverhash.SequenceEqual(local_seed_auth_hash))
                {
                    Console.WriteLine($"Handshake1 failed");
                    return false;
                }
                return true;
            }
            // Any status other than 200 fails the handshake without reading the body.
            return false;
        }

        /// <summary>
        /// Second step in the Handshake protooal.
        /// </summary>
        /// <returns>true if handshake2 successful.</returns>
        private bool Handshake2()
        {
            // Proves knowledge of the auth hash by sending SHA-256 of remote seed, local seed and
            // auth hash, in that order.
            HttpContent content = new ByteArrayContent(handshake2_seed_auth_hash(localseed, remoteseed, authhash));
            var httpResponseMessage = SendRequest($"http://{ip}:{port}/app/handshake2", content);
            byte[] responseBody = httpResponseMessage.Content.ReadAsByteArrayAsync().Result;

            if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
            {
                // Keys are derived from the same three inputs the device holds, so both sides end
                // up with matching key, IV and sequence without exchanging them.
                EncryptionSession = new KlapEncryptionSession(localseed, remoteseed, authhash);
            }
            else
            {
                Console.WriteLine($"Handshake2 failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Generate handshake1 seed auth hash.
        /// </summary>
        /// <param name="localseed">Local seed</param>
        /// <param name="remoteseed">Server seed</param>
        /// <param name="authhash">Auth hash</param>
        /// <returns>hashed data in byte array</returns>
        private byte[] handshake1_seed_auth_hash(byte[] localseed, byte[] remoteseed, byte[] authhash)
        {
            using (SHA256 shaM = SHA256.Create())
            {
                // Layout is local seed, remote seed, auth hash: 16 + 16 + 32 = 80 bytes hashed.
                byte[] local_seed_auth_hash = new byte[localseed.Length + authhash.Length + remoteseed.Length];
                Array.Copy(localseed, 0, local_seed_auth_hash, 0, localseed.Length);
                Array.Copy(remoteseed, 0, local_seed_auth_hash, localseed.Length, remoteseed.Length);
                Array.Copy(authhash, 0, local_seed_auth_hash, localseed.Length + remoteseed.Length, authhash.Length);
                return shaM.ComputeHash(local_seed_auth_hash);
            }
        }

        /// <summary>
        /// Generate handshake2 seed auth hash.
        /// </summary>
        /// <param name="localseed">Local seed</param>
        /// <param name="remoteseed">Server seed</param>
        /// <param name="authhash">Auth hash</param>
        /// <returns>hashed data in byte array</returns>
        private byte[] handshake2_seed_auth_hash(byte[] localseed, byte[] remoteseed, byte[] authhash)
        {
            using (SHA256 shaM = SHA256.Create())
            {
                // Same inputs as handshake1 but with the seeds swapped, so the two proofs differ
                // even though they share a secret.
                byte[] remote_seed_auth_hash = new byte[remoteseed.Length + localseed.Length + authhash.Length];
                Array.Copy(remoteseed, 0, remote_seed_auth_hash, 0, remoteseed.Length);
                Array.Copy(localseed, 0, remote_seed_auth_hash, remoteseed.Length, localseed.Length);
                Array.Copy(authhash, 0, remote_seed_auth_hash, remoteseed.Length + localseed.Length, authhash.Length);
                return shaM.ComputeHash(remote_seed_auth_hash);
            }
        }

        /// <summary>
        /// Perform SHA1 operation.
        /// </summary>
        /// <param name="inbyte">byte data for SHA1</param>
        /// <returns></returns>
        private static byte[] _sha1(byte[] inbyte)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(inbyte);
            }
        }

        /// <summary>
        /// Perform SHA256 operation
        /// </summary>
        /// <param name="inbyte">byte data for SHA256</param>
        /// <returns></returns>
        private static byte[] _sha256(byte[] inbyte)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(inbyte);
            }
        }

        /// <summary>
        /// Generate authentication hash.
        /// </summary>
        /// <param name="username">KLAP negotiation username.</param>
        /// <param name="password">KLAP negotiation password.</param>
        /// <returns>byte array of negotiaion username and password.</returns>
        public static byte[] GenAuthHash(string username, string password)
        {
            // Each part is hashed separately before combining, so a username/password boundary
            // cannot shift: two 20-byte SHA-1 digests make 40 bytes, and SHA-256 of those gives
            // 32.
            byte[] usernameBytes = Encoding.UTF8.GetBytes(username);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            byte[] usernameSHA1 = _sha1(usernameBytes);
            byte[] passwordSHA1 = _sha1(passwordBytes);
            byte[] combinedSHA1 = new byte[usernameSHA1.Length + passwordSHA1.Length];

            Array.Copy(usernameSHA1, 0, combinedSHA1, 0, usernameSHA1.Length);
            Array.Copy(passwordSHA1, 0, combinedSHA1, usernameSHA1.Length, passwordSHA1.Length);

            byte[] authhash = _sha256(combinedSHA1);

            return authhash;

        }

        public static string GetAuthHashHex(string username, string password)
        {
            // Produces 64 uppercase hex characters without dashes, which the hex-string
            // constructor accepts.
            return BitConverter.ToString(GenAuthHash(username, password)).Replace("-", "");
        }

        /// <summary>
        /// Sets the current state of the device.
        /// </summary>
        /// <param name="SetState">If true, turn power on; otherwise, turn power off.</param>
        /// <returns>
        /// True if the request succeeded.
        /// </returns>
        public bool SetState(bool SetState)
        {
            lock (_requestLock)
            {
                // HandleAuth handshakes only when no usable session exists.
                if (!HandleAuth() || EncryptionSession == null)
                {
                    return false;
                }

                RequestMethod requestMethod = new RequestMethod
                {
                    method = "set_device_info",
                    request_time_milis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    terminal_uuid = terminal_uuid,
                    _params = new RequestMethod.Params { device_on = SetState }
                };

                // Null properties are omitted, so the body carries only method, time,
                // terminal_uuid and params {"device_on": true|false}.
                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                string jsonString = JsonSerializer.Serialize(requestMethod, options);

                // May discard the session and handshake again once if the device rejects the
                // request.
                using var httpResponseMessage = SendKlapRequest(jsonString);
                // Null means authentication failed, or failed again after the retry.
                if (httpResponseMessage == null)
                {
                    return false;
                }
                if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
                {
                    byte[] responseBody = httpResponseMessage.Content.ReadAsByteArrayAsync().Result;
                    // Decrypt rebuilds the IV from the sequence just used by Encrypt, so it must
                    // run before any other encryption on this session.
                    string decodedJson = EncryptionSession.Decrypt(responseBody);
                    Console.WriteLine("Response: " + decodedJson);

                    Device? device = JsonSerializer.Deserialize<Device>(decodedJson);
                    // Records the current sequence and session cookies under this IP.
                    SaveAuthCache();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Sends web request to device.
        /// </summary>
        /// <param name="requestUrl">Target requested url.</param>
        /// <param name="content">Content to be uploaded.</param>
        /// <returns>response from target.</returns>
        private HttpResponseMessage SendRequest(String requestUrl, HttpContent content)
        {
            // A new handler is built per call, but the shared container carries cookies from one
            // call to the next.
            using (var handler = new HttpClientHandler { CookieContainer = cookies })
            using (var httpClient = new HttpClient(handler))
            {
                // Blocks the calling thread until the reply arrives.
                var response = httpClient.PostAsync(requestUrl, content).GetAwaiter().GetResult();

                // If the reply sets no session cookie, sessionid keeps its previous value.
                foreach (System.Net.Cookie cookie in cookies.GetCookies(new Uri(requestUrl)))
                {
                    if (cookie.Name == SESSION_COOKIE_NAME)
                    {
                        sessionid = cookie.Value;
                    }
                }

                // PostAsync's default completion option buffers the body, so callers can still
                // read the content after the client is disposed.
                return response;
            }
        }

        /// <summary>
        /// Generate random secure in byte array
        /// </summary>
        /// <param name="length">requested byte length</param>
        /// <returns>Random data in byte array.</returns>
        private static byte[] GenerateSecureBytes(int length)
        {
            // Filled from the cryptographic random number generator.
            byte[] bytes = new byte[length];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// Gets the current status of the device.
        /// </summary>
        /// <returns>
        /// True if the request succeeded.
        /// </returns>
        public bool GetStatus()
        {
            lock (_requestLock)
            {
                try
                {
                    if (!HandleAuth() || EncryptionSession == null)
                    {
                        return false;
                    }

                    // Batches five queries into one multipleRequest, so one sequence number covers
                    // them all.
                    RequestMethod requestMethod = new RequestMethod();
                    requestMethod.method = "multipleRequest";
                    requestMethod.request_time_milis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    requestMethod.terminal_uuid = terminal_uuid;
                    requestMethod._params = new RequestMethod.Params();
                    requestMethod._params.requests = new RequestMethod.Request[]
                    {
                        new RequestMethod.Request { method = "get_device_time" },
                        new RequestMethod.Request { method = "get_auto_off_config", _params = new RequestMethod.Params1 { start_index = 0 } },
                        new RequestMethod.Request { method = "get_device_info" },
                        new RequestMethod.Request { method = "get_device_usage" },
                        new RequestMethod.Request { method = "get_emeter_data" }
                    };

                    var options = new JsonSerializerOptions
                    {
                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    };

                    string jsonString = JsonSerializer.Serialize(requestMethod, options);
                    jsonString = jsonString.Replace("_params", "params");

                    using var httpResponseMessage = SendKlapRequest(jsonString);
                    if (httpResponseMessage == null)
                    {
                        Console.WriteLine($"[{ip}] GetStatus failed after authentication retry.");
                        return false;
                    }

                    if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
                    {
                        byte[] responseBody = httpResponseMessage.Content.ReadAsByteArrayAsync().Result;
                        string decodedJson = EncryptionSession.Decrypt(responseBody);
                        Device? device = JsonSerializer.Deserialize<Device>(decodedJson);

                        // A reply without a result or responses list leaves all properties
                        // unchanged.
                        if (device?.result?.responses == null)
                        {
                            Console.WriteLine($"[{ip}] Error: Parsed device response is null or missing responses.");
                            return false;
                        }

                        // Only get_device_info and get_emeter_data are read; the other entries are
                        // ignored, and a repeated method overwrites earlier values.
                        foreach (var response in device.result.responses)
                        {
                            if (response.method == "get_device_info" && response.result != null)
                            {
                                isOn = response.result.device_on;
                            }
                            if (response.method == "get_emeter_data" && response.result != null)
                            {
                                // Converts milli-units: voltage_mv 230500 becomes 230.5 volts.
                                Voltage = response.result.voltage_mv / 1000f;
                                Current = response.result.current_ma / 1000f;
                                Power = response.result.power_mw / 1000f;
                            }
                        }
                        SaveAuthCache();
                        return true;
                    }

                    else
                    {
                        // Reads the body only for the log message; a failure while reading it is
                        // ignored.
                        string responseBodyText = string.Empty;
                        try
                        {
                            responseBodyText = httpResponseMessage.Content.ReadAsStringAsync().Result;
                        }
                        catch { }

                        Console.WriteLine($"[{ip}] GetStatus failed. StatusCode: {httpResponseMessage.StatusCode}, Body: {responseBodyText}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the handshake, decryption or JSON parsing all end as false
                    // rather than reaching the caller.
                    Console.WriteLine($"[{ip}] GetStatus Exception: {ex.Message}");
                    return false;
                }
            }
        }
        /// <summary>
        /// Reuses the current session only when both the encryption session and the session cookie
        /// are present; SendKlapRequest calls this again after the callers have, and that second
        /// call returns at once.
        /// </summary>
        private bool HandleAuth()
        {
            if (EncryptionSession != null && !string.IsNullOrEmpty(sessionid))
            {
                return true;
            }

            return StartFreshSession();
        }

        /// <summary>
        /// A new cookie container drops the old session and timeout cookies, so the next handshake
        /// starts without them.
        /// </summary>
        private void ClearSession()
        {
            EncryptionSession = null;
            sessionid = "";
            cookies = new CookieContainer();
        }

        /// <summary>
        /// Starts a fresh KLAP session using a new local seed.
        /// Used for first connection and for retrying after rejected encrypted requests.
        /// Must not recursively call GetStatus().
        /// </summary>
        private bool StartFreshSession()
        {
            // Cleared first so a failed handshake cannot leave the previous session looking
            // usable.
            ClearSession();
            localseed = GenerateSecureBytes(16);
            // Short-circuits in order: Handshake2 runs only after Handshake1 verifies, and the
            // session cookie must have arrived during these exchanges.
            if (!Handshake1() || !Handshake2() || EncryptionSession == null || string.IsNullOrWhiteSpace(sessionid))
            {
                // Clears again so a half-built state, such as keys without a session cookie, is
                // not reused by HandleAuth.
                ClearSession();
                Console.WriteLine($"[{ip}] Fresh KLAP handshake failed.");
                return false;
            }

            Console.WriteLine($"[{ip}] Fresh KLAP handshake successful; initial sequence={EncryptionSession.GetSeqeunce()}.");
            return true;
        }

        /// <summary>
        /// Sends an encrypted KLAP request.
        /// Important: sequence number is allocated only at the transmission boundary.
        /// This lets us discard a poisoned session and retry without leaving a gap in the passthrough sequence.
        /// </summary>
        private HttpResponseMessage? SendKlapRequest(string json)
        {
            if (!HandleAuth() || EncryptionSession == null)
            {
                return null;
            }

            // At most two sends: the original and one retry on a new session.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                // Encrypt advances the sequence before using it, so every attempt carries a new
                // number; after a fresh session it counts from the newly derived start.
                var encrypted = EncryptionSession.Encrypt(json);
                byte[] payload = encrypted.data;
                int seq = encrypted.seq;

                using var content = new ByteArrayContent(payload);
                var response = SendRequest($"http://{ip}:{port}/app/request?seq={seq}", content);

                // Every status except 401 and 403 is returned as is, errors included; callers
                // check for 200 themselves.
                if (response.StatusCode != HttpStatusCode.Forbidden && response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    return response;
                }

                Console.WriteLine($"[{ip}] KLAP request rejected ({response.StatusCode}), attempt {attempt}/2, seq={seq}.");
                response.Dispose();
                // The rejected session is dropped before deciding whether to retry.
                ClearSession();

                // A second rejection gives up without another handshake.
                if (attempt == 2)
                {
                    return null;
                }

                // On success the loop encrypts again with the new session's keys and sequence.
                if (!StartFreshSession())
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Needs an established session, since it reads the sequence from EncryptionSession.
        /// </summary>
        public void SaveAuthCache()
        {
            // The lock is static because the cache is shared by all instances.
            lock (_authLock)
            {
                // Stores the last sequence used, not the next one.
                AuthCache entry = new AuthCache
                {
                    seq = EncryptionSession.GetSeqeunce(),
                    localseed = localseed,
                    remoteseed = remoteseed,
                    serverhash = serverhash,
                    local_seed_auth_hash = local_seed_auth_hash,
                    sessionid = sessionid,
                    IPAddress = ip
                };
                // Cookies sent without a path are kept under /app, the handshake URLs' path.
                System.Net.Cookie? timeout = cookies.GetCookies(new Uri($"http://{ip}:{port}/app/request"))[TIMEOUT_COOKIE_NAME];
                if (timeout != null)
                {
                    // The TIMEOUT value is taken as seconds, so "86400" sets expiry one day from
                    // now; int.Parse throws on a non-integer value.
                    entry.SessionExpire = DateTime.UtcNow.AddSeconds(int.Parse(timeout.Value));
                }
                // One entry per IP, so instances pointing at the same address overwrite each
                // other.
                authCache[ip] = entry;
            }
        }

        /// <summary>
        /// Static cache is shared by all instances through _authLock; SaveAuthCache fills it after
        /// every successful request, keyed by IP address, and no code reads it.
        /// </summary>
        private static Dictionary<string, AuthCache> authCache = new Dictionary<string, AuthCache>();
        private static readonly object _authLock = new object();
        private static bool _cacheLoaded = false;
        /// <summary>
        /// Snapshot of one session's handshake values, sequence, cookie and expiry.
        /// </summary>
        public class AuthCache
        {
            public int seq { get; set; }
            public byte[] localseed { get; set; } = Array.Empty<byte>();
            public byte[] remoteseed { get; set; } = Array.Empty<byte>();
            public byte[] serverhash { get; set; } = Array.Empty<byte>();
            public byte[] local_seed_auth_hash { get; set; } = Array.Empty<byte>();
            public string sessionid { get; set; } = "";
            /// <summary>
            /// Left at DateTime.MinValue when the device sent no TIMEOUT cookie.
            /// </summary>
            public DateTime SessionExpire { get; set; }
            public string IPAddress { get; set; } = "0.0.0.0";
        }

        public class RequestMethod
        {
            public string? method { get; set; }
            /// <summary>
            /// Unix time in milliseconds.
            /// </summary>
            public long request_time_milis { get; set; }
            public string? terminal_uuid { get; set; }

            [JsonPropertyName("params")]
            public Params? _params { get; set; }
            public class Params
            {
                /// <summary>
                /// Both members are nullable, so with WhenWritingNull only the one that is set
                /// appears in the JSON.
                /// </summary>
                public bool? device_on { get; set; }
                public Request[]? requests { get; set; }
            }
            public class Request
            {
                public string? method { get; set; }

                [JsonPropertyName("params")]
                public Params1? _params { get; set; }
            }
            public class Params1
            {
                /// <summary>
                /// A non-nullable int, so it is always written, including 0.
                /// </summary>
                public int start_index { get; set; }
            }
        }

        /// <summary>
        /// KLAP Encryption Session
        /// Initialization Vector (IV) and Sequence number from handshake2, it must sent along the next message with encrypted data.
        /// </summary>
        public class KlapEncryptionSession
        {
            /// <summary>
            /// Sixteen bytes, so the cipher is AES-128.
            /// </summary>
            private byte[] _key;
            /// <summary>
            /// Twelve-byte IV prefix; GenerateCipher appends the 4-byte sequence to make the full
            /// 16-byte IV.
            /// </summary>
            private byte[] _iv;
            private int _seq;
            private Aes _aes;
            /// <summary>
            /// 28-byte key prepended to the sequence and ciphertext before hashing each outgoing
            /// message.
            /// </summary>
            private byte[] _sig;

            private byte[] local_seed;
            private byte[] remote_seed;
            private byte[] user_hash;

            public KlapEncryptionSession(byte[] local_seed, byte[] remote_seed, byte[] user_hash)
            {
                this.local_seed = local_seed;
                this.remote_seed = remote_seed;
                this.user_hash = user_hash;
                // Key, IV and signing key are each SHA-256 of a different ASCII label followed by
                // local seed, remote seed and user hash, so one set of inputs yields three
                // separate values.
                _key = KeyDerive(local_seed, remote_seed, user_hash);
                var (iv, seq) = IvDerive(local_seed, remote_seed, user_hash);
                _iv = iv;
                _seq = seq;
                // One Aes object serves the whole session; only its IV changes from message to
                // message.
                _aes = Aes.Create();
                _aes.Key = _key;
                _aes.Mode = CipherMode.CBC;
                _aes.Padding = PaddingMode.PKCS7;
                _sig = SigDerive(local_seed, remote_seed, user_hash);
            }

            private byte[] KeyDerive(byte[] local_seed, byte[] remote_seed, byte[] user_hash)
            {
                // SHA-256 of "lsk" plus the three inputs, truncated to its first 16 bytes.
                byte[] payload = Encoding.ASCII.GetBytes("lsk");
                byte[] combined = Combine(payload, local_seed, remote_seed, user_hash);
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(combined);
                    byte[] result = new byte[16];
                    Array.Copy(hash, 0, result, 0, 16);
                    return result;
                }
            }
            private (byte[] iv, int seq) IvDerive(byte[] local_seed, byte[] remote_seed, byte[] user_hash)
            {
                byte[] payload = Encoding.ASCII.GetBytes("iv");
                byte[] combined = Combine(payload, local_seed, remote_seed, user_hash);
                using (SHA256 sha256 = SHA256.Create())
                {
                    var fulliv = sha256.ComputeHash(combined);
                    // Bytes 0 to 11 of the digest form the IV prefix.
                    var iv = new byte[12];
                    Array.Copy(fulliv, 0, iv, 0, 12);
                    // Bytes 28 to 31 are reversed and read with host order, which on little-endian
                    // hosts reads them big-endian: 00 00 01 02 gives 258. A set top bit gives a
                    // negative start.
                    int seq = BitConverter.ToInt32(new byte[] { fulliv[31],fulliv[30],fulliv[29],fulliv[28] }, 0);
                    return (iv, seq);
                }
            }
            private byte[] SigDerive(byte[] local_seed, byte[] remote_seed, byte[] user_hash)
            {
                // Same construction as the key with the label "ldk", keeping 28 of the 32 digest
                // bytes.
                byte[] payload = Encoding.ASCII.GetBytes("ldk");
                byte[] combined = Combine(payload, local_seed, remote_seed, user_hash);
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(combined);
                    byte[] result = new byte[28];
                    Array.Copy(hash, 0, result, 0, 28);
                    return result;
                }
            }
            private void GenerateCipher()
            {
                // 12-byte prefix plus the 4-byte big-endian sequence gives the 16-byte IV that AES
                // needs; it depends only on _seq, so equal sequences give equal IVs.
                byte[] newpayload = Combine(_iv, PackSignedInt(_seq));
                _aes.IV = newpayload;
            }
            public (byte[] data, int seq) Encrypt(object msg)
            {
                // Incremented before use, so a derived start of 1000 sends 1001 first; at
                // int.MaxValue it wraps to int.MinValue in the default unchecked context.
                _seq++;
                GenerateCipher();

                byte[] inpayload;
                if (msg is string text)
                {
                    inpayload = Encoding.UTF8.GetBytes(text);
                }
                else if (msg is byte[] bytes)
                {
                    inpayload = bytes;
                }
                else
                {
                    // Only string, encoded as UTF-8, and byte[] are accepted.
                    throw new ArgumentException("msg must be string or byte[]");
                }
                using (ICryptoTransform encryptor = _aes.CreateEncryptor())
                {
                    // CBC with PKCS7 pads to a multiple of 16, so a 20-byte message encrypts to 32
                    // bytes.
                    byte[] cipher_text = encryptor.TransformFinalBlock(inpayload, 0, inpayload.Length);
                    byte[] newpayload = PackSignedInt(_seq);
                    // The signed input is signing key, then sequence, then ciphertext; binding the
                    // sequence means a message cannot be replayed under another number.
                    byte[] sigpayload = Combine(_sig, newpayload, cipher_text);
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        byte[] hash = sha256.ComputeHash(sigpayload);
                        // Output is a 32-byte SHA-256 hash followed by the ciphertext, plus the
                        // sequence the caller puts in the URL.
                        return (Combine(hash, cipher_text), _seq);
                    }
                }
            }

            public int GetSeqeunce()
            {
                return _seq;
            }
            /// <summary>
            /// Replaces the counter, so the next Encrypt uses seq + 1.
            /// </summary>
            public void SetSeqeunce(int seq)
            {
                _seq = seq;
            }

            /// <summary>
            /// Decrypt returned data.
            /// </summary>
            /// <param name="msg">encrypted incoming data</param>
            /// <returns>data string</returns>
            public string Decrypt(byte[] msg)
            {
                // Does not advance the sequence, so it uses the IV of the most recent Encrypt, the
                // request this reply answers.
                GenerateCipher();
                using (ICryptoTransform decryptor = _aes.CreateDecryptor())
                {
                    // The first 32 bytes, the reply's hash, are skipped; a message shorter than 32
                    // bytes gives a negative length and throws.
                    byte[] inpayload = new byte[msg.Length - 32];
                    Array.Copy(msg, 32, inpayload, 0, inpayload.Length);
                    // A wrong key or IV usually shows up as a CryptographicException from bad
                    // padding.
                    byte[] decData = decryptor.TransformFinalBlock(inpayload, 0, inpayload.Length);
                    return Encoding.UTF8.GetString(decData);
                }
            }

            /// <summary>
            /// Join multiple byte arrays in one with no extra space.
            /// </summary>
            /// <param name="arrays">byte arrays to join</param>
            /// <returns>combined byte array</returns>
            private static byte[] Combine(params byte[][] arrays)
            {
                int len = 0;
                // Totals all lengths first so the result is allocated once; zero arrays give an
                // empty result.
                foreach (var array in arrays) len += array.Length;
                var combined = new byte[len];
                int offset = 0;
                foreach (var array in arrays)
                {
                    Buffer.BlockCopy(array, 0, combined, offset, array.Length);
                    offset += array.Length;
                }
                return combined;
            }
            /// <summary>
            /// Convert int to byte[], most significant byte first
            /// </summary>
            /// <param name="value">int value to convert to byte array</param>
            /// <returns>byte array</returns>
            private static byte[] PackSignedInt(int value)
            {
                // Reversed on little-endian hosts so output is always big-endian.
                byte[] bytes = BitConverter.GetBytes(value);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(bytes);
                // For example 1001 packs as 00 00 03 E9.
                return bytes;
            }
        }
    }
}
