// Stand-in account server: answers the requests of TeamSession for one account, made from the
// command line, and keeps the vaults and items the client pushes in memory.
//
//   dotnet run --project stubs/AccountServer -- <port> <email> <password> <secret key>
//
// It listens on http://127.0.0.1:<port>/ (the sign-in's server field takes that URL). The SRP
// exchange, the session encryption and the request MAC use the program's own classes, so a wrong
// password, a wrong secret key or a wrong MAC is refused as the real server would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.AccountServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            if (args.Length != 4 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: AccountServer <port> <email> <password> <secret key>");
                Environment.ExitCode = 2;
                return;
            }
            var server = new Server(port, args[1], args[2], args[3]);
            // Written once requests are taken, so that whoever starts the server can wait for it.
            Console.WriteLine($"listening on {server.Url}");
            await server.RunAsync();
        }
    }

    public sealed class Server
    {
        const string MacLabel = "He never wears a Mac, in the pouring rain. Very strange.";

        sealed class Session
        {
            public string Id;
            public bool IsKnownUser;
            public bool IsVerified;
            public SymmetricKey Key;
            public byte[] MacKey;
            public readonly HashSet<int> RequestIds = new HashSet<int>();
        }

        sealed class Vault
        {
            public string Uuid;
            public long ContentVersion;
            public JObject EncryptedAttributes;
            public JObject EncryptedVaultKey;
            public readonly Dictionary<string, JObject> Items = new Dictionary<string, JObject>();
            public readonly Dictionary<string, long> ChangedAt = new Dictionary<string, long>();
            public readonly Dictionary<string, long> DeletedAt = new Dictionary<string, long>();
        }

        readonly HttpListener Listener = new HttpListener();
        readonly string Email;
        readonly SecretKey SecretKey;
        readonly SrpParameters SrpParameters;
        readonly BigInteger Verifier;
        readonly string AccountUuid = Guid.NewGuid().ToString("N");
        readonly string UserUuid = Guid.NewGuid().ToString("N");
        readonly JObject Keyset;
        readonly HashSet<string> Devices = new HashSet<string>();
        readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, Vault> Vaults = new Dictionary<string, Vault>();
        readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        readonly object Lock = new object();

        public string Url { get; }

        /// <summary>
        /// Only the verifier of the password is kept, as a real server keeps it.
        /// </summary>
        public Server(int port, string email, string password, string secretKey)
        {
            Email = email.Trim().ToLowerInvariant();
            SecretKey = SecretKey.TryParse(secretKey) ?? throw new ArgumentException("not a secret key", nameof(secretKey));
            SrpParameters = new SrpParameters { Method = "SRPg-4096", Algorithm = "PBES2g-HS256", Iterations = 100000, Salt = Cryptography.GenerateRandom(16) };
            Verifier = new Srp(Email, password, SecretKey, SrpParameters).Verifier;
            Keyset = CreateKeysetAndPersonalVault(password);
            Url = $"http://127.0.0.1:{port}/";
            Listener.Prefixes.Add(Url);
            Listener.Start();
        }

        public async Task RunAsync()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await Listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    break;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        public void Stop() => Listener.Close();

        void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            byte[] body;
            using (var memoryStream = new MemoryStream())
            {
                request.InputStream.CopyTo(memoryStream);
                body = memoryStream.ToArray();
            }
            int code;
            byte[] answer;
            lock (Lock)
            {
                try
                {
                    (code, answer) = Route(request, body);
                }
                catch (Exception ex)
                {
                    (code, answer) = Error(500, ex.Message);
                }
            }
            Console.WriteLine($"{request.HttpMethod} {request.RawUrl} -> {code}");
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            if (answer != null)
            {
                context.Response.OutputStream.Write(answer, 0, answer.Length);
            }
            context.Response.Close();
        }

        (int, byte[]) Route(HttpListenerRequest request, byte[] body)
        {
            var method = request.HttpMethod;
            var parts = request.Url.AbsolutePath.Trim('/').Split('/').Select(WebUtility.UrlDecode).ToArray();
            var path = string.Join("/", parts.Take(3));
            var sessionId = request.Headers["X-TalroNix-Session-ID"];
            Sessions.TryGetValue(sessionId ?? "", out var session);

            // Before the session is verified: lookup, device and SRP.
            if (method == "GET" && path == "api/v1/auth" && parts.Length == 6)
            {
                return Lookup(parts[3], parts[4], parts[5]);
            }
            if (method == "POST" && path == "api/v1/device" && session != null && session.IsKnownUser)
            {
                var uuid = Json.TryParse(body).GetString("uuid");
                if (uuid != null)
                {
                    Devices.Add(uuid);
                }
                return Plain(new JObject { ["success"] = uuid != null ? 1 : 0 });
            }
            if (method == "POST" && path == "api/v1/auth" && parts.Length == 3 && session != null && session.IsKnownUser)
            {
                return ExchangeKeys(session, Json.TryParse(body));
            }
            if (method == "POST" && path == "api/v1/auth" && parts.Length == 4 && parts[3] == "verify" && session?.Key != null)
            {
                if (!IsMacValid(session, request))
                {
                    return Error(401, "invalid MAC");
                }
                return Verify(session, Decrypt(session, body));
            }

            // Everything else needs a verified session and a valid MAC.
            if (session == null || !session.IsVerified)
            {
                return Error(401, "no session");
            }
            if (!IsMacValid(session, request))
            {
                return Error(401, "invalid MAC");
            }
            switch (method, path)
            {
                case ("GET", "api/v1/overview"):
                    return Secure(session, Overview());
                case ("GET", "api/v1/account"):
                    if (parts.Length == 4 && parts[3] == "attrs")
                    {
                        return Secure(session, Attributes());
                    }
                    if (parts.Length == 4 && parts[3] == "keysets")
                    {
                        return Secure(session, new JObject { ["version"] = 1, ["keysets"] = new JArray(Keyset) });
                    }
                    break;
                case ("GET", "api/v1/templates"):
                    // The categories the program knows, by uuid and names alone.
                    var templates = LocalCategories.GetCategoryRows().Select(x => new JObject { ["uuid"] = x.Uuid, ["singularName"] = x.SingularName, ["pluralName"] = x.PluralName });
                    return Secure(session, new JObject { ["version"] = 1, ["templates"] = new JArray(templates) });
                case ("POST", "api/v1/itemusage"):
                    return Decrypt(session, body) is JArray ? Secure(session, new JObject { ["success"] = 1 }) : Error(400, "no usage");
                case ("GET", "api/v1/vault"):
                    return VaultRequest(session, parts);
                case ("DELETE", "api/v1/vault"):
                    return EmptyTrash(session, parts);
                case ("PATCH", "api/v2/vault"):
                    return PatchItems(session, parts, Decrypt(session, body) as JArray);
                case ("POST", "api/v2/file"):
                    return UploadFile(session, body);
                case ("GET", "api/v2/file"):
                case ("GET", "api/v1/file"):
                    return Files.TryGetValue(parts.Last(), out var bytes) ? (200, bytes) : Error(404, "no file");
            }
            return Error(404, "unknown request");
        }

        #region SIGN IN
        (int, byte[]) Lookup(string email, string secretKeyId, string deviceUuid)
        {
            var session = new Session { Id = Cryptography.GenerateRandom(10).ToBase32() };
            Sessions[session.Id] = session;
            var json = new JObject { ["sessionID"] = session.Id };
            if (email.Trim().ToLowerInvariant() != Email || secretKeyId != SecretKey.Id)
            {
                json["status"] = "not-registered";
                return Plain(json);
            }
            session.IsKnownUser = true;
            if (!Devices.Contains(deviceUuid))
            {
                json["status"] = "device-not-registered";
                return Plain(json);
            }
            json["status"] = "ok";
            json["accountKeyUuid"] = SecretKey.Id;
            json["userAuth"] = new JObject
            {
                ["method"] = SrpParameters.Method,
                ["alg"] = SrpParameters.Algorithm,
                ["iterations"] = SrpParameters.Iterations,
                ["salt"] = SrpParameters.Salt.ToBase64UrlEncoded(),
            };
            return Plain(json);
        }

        /// <summary>
        /// The server side of the client's SRP: B = k·v + g^b, with the session id's number as k,
        /// and the shared value (A·v^u)^b, whose hex text hashed is the session key.
        /// </summary>
        (int, byte[]) ExchangeKeys(Session session, JObject json)
        {
            var userA = json.GetString("userA");
            if (userA == null || json.GetString("sessionID") != session.Id)
            {
                return Error(400, "no A");
            }
            var group = SrpGroup.Group4096;
            var a = userA.ToPositiveBigIntegerFromHex();
            if ((a % group.N).IsZero)
            {
                return Error(400, "A is zero");
            }
            var k = session.Id.ToBytesFromUtf8().ToPositiveBigInteger();
            var b = Cryptography.GenerateRandom(32).ToPositiveBigInteger();
            var userB = ((k * Verifier + BigInteger.ModPow(group.g, b, group.N)) % group.N).ToHex();
            var u = Cryptography.Sha256((userA + userB).ToBytesFromUtf8()).ToPositiveBigInteger();
            var shared = BigInteger.ModPow(a * BigInteger.ModPow(Verifier, u, group.N) % group.N, b, group.N);
            session.Key = new SymmetricKey(session.Id, "A256GCM", Cryptography.Sha256(shared.ToHex().ToBytesFromUtf8()));
            session.MacKey = Cryptography.HmacSha256(session.Key.KeyMaterial, MacLabel.ToBytesFromUtf8());
            return Plain(new JObject { ["userB"] = userB });
        }

        /// <summary>
        /// A client with another password or secret key has another session key: its payload
        /// does not decrypt, and the session stays unverified.
        /// </summary>
        (int, byte[]) Verify(Session session, JToken payload)
        {
            var clientHash = (payload as JObject).GetString("clientVerifyHash");
            var sessionIdHash = Cryptography.Sha256(session.Id.ToBytesFromUtf8());
            var expected = Cryptography.Sha256(Cryptography.Sha256(SecretKey.Id.ToBytesFromUtf8()), sessionIdHash).ToBase64UrlEncoded();
            if (clientHash == null || clientHash != expected)
            {
                return Error(401, "verification failed");
            }
            session.IsVerified = true;
            return Secure(session, new JObject
            {
                ["accountUuid"] = AccountUuid,
                ["userUuid"] = UserUuid,
                ["serverVerifyHash"] = Cryptography.Sha256(sessionIdHash, Cryptography.Sha256(clientHash.ToBytesFromUtf8())).ToBase64UrlEncoded(),
            });
        }

        /// <summary>
        /// "v1|{id}|{MAC}": the first 12 bytes of the HMAC of "{session}|{METHOD}|{host}{path}?{query}|v1|{id}",
        /// the "?" there with or without a query; each id is taken once in a session.
        /// </summary>
        static bool IsMacValid(Session session, HttpListenerRequest request)
        {
            var parts = request.Headers["X-TalroNix-MAC"]?.Split('|');
            if (parts == null || parts.Length != 3 || parts[0] != "v1" || !int.TryParse(parts[1], out var requestId))
            {
                return false;
            }
            var macInput = $"{session.Id}|{request.HttpMethod.ToUpperInvariant()}|{request.Url.Host.ToLowerInvariant()}{request.RawUrl}{(request.Url.Query.Length > 0 ? "" : "?")}|v1|{requestId}";
            var mac = Cryptography.HmacSha256(session.MacKey, macInput.ToBytesFromUtf8()).GetRange(0, 12).ToBase64UrlEncoded();
            return mac == parts[2] && session.RequestIds.Add(requestId);
        }
        #endregion

        #region ACCOUNT AND VAULTS
        /// <summary>
        /// The account's keyset: a symmetric key encrypted with the key derived from password and
        /// secret key ("mp"), an RSA private key encrypted with it, and the public key; and a
        /// personal vault, whose key is encrypted with the public key.
        /// </summary>
        JObject CreateKeysetAndPersonalVault(string password)
        {
            var keysetUuid = Guid.NewGuid().ToString("N");
            var symmetricKey = new SymmetricKey(keysetUuid, "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));
            var derivation = new JObject { ["alg"] = "PBES2g-HS256", ["enc"] = "A256GCM", ["kid"] = "mp", ["p2s"] = Cryptography.GenerateRandom(16).ToBase64UrlEncoded(), ["p2c"] = 100000 };
            var encryptedSymmetricKey = SymmetricKey.Create(new Jwe(derivation), Email, password, SecretKey).Encrypt(symmetricKey.ToJson());
            encryptedSymmetricKey.Merge(derivation);
            using var rsa = RSA.Create(2048);
            var rsaParameters = rsa.ExportParameters(true);
            var publicKey = new JObject { ["kty"] = "RSA", ["kid"] = keysetUuid, ["alg"] = "RSA-OAEP", ["n"] = rsaParameters.Modulus.ToBase64UrlEncoded(), ["e"] = rsaParameters.Exponent.ToBase64UrlEncoded() };
            var privateKey = (JObject)publicKey.DeepClone();
            privateKey["d"] = rsaParameters.D.ToBase64UrlEncoded();
            privateKey["p"] = rsaParameters.P.ToBase64UrlEncoded();
            privateKey["q"] = rsaParameters.Q.ToBase64UrlEncoded();
            privateKey["dp"] = rsaParameters.DP.ToBase64UrlEncoded();
            privateKey["dq"] = rsaParameters.DQ.ToBase64UrlEncoded();
            privateKey["qi"] = rsaParameters.InverseQ.ToBase64UrlEncoded();

            var vaultKey = new SymmetricKey(Guid.NewGuid().ToString("N"), "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));
            var vault = new Vault
            {
                Uuid = Guid.NewGuid().ToString("N"),
                EncryptedAttributes = vaultKey.Encrypt(new JObject { ["name"] = "Personal", ["desc"] = "" }),
                EncryptedVaultKey = Jwe.CreateJson("RSA-OAEP", "A256GCM", keysetUuid, "b5+jwk+json", null, rsa.Encrypt(vaultKey.ToJson().ToString(Formatting.None).ToBytesFromUtf8(), RSAEncryptionPadding.OaepSHA1), 0, null),
            };
            Vaults[vault.Uuid] = vault;
            return new JObject
            {
                ["uuid"] = keysetUuid,
                ["encryptedBy"] = "mp",
                ["sn"] = 1,
                ["encSymKey"] = encryptedSymmetricKey,
                ["encPriKey"] = symmetricKey.Encrypt(privateKey),
                ["pubKey"] = publicKey,
            };
        }

        JObject Overview() => new JObject
        {
            ["accountVersion"] = 1,
            ["userVersion"] = 1,
            ["keysetVersion"] = 1,
            ["templateVersion"] = 1,
            // A billing stand-in answers unpaid: the account shows as frozen ("F").
            ["billingStatus"] = "F",
            // 0 is how the client stores "no freeze time".
            ["accountWillFreezeAt"] = 0,
            ["storageCapacity"] = 1L << 30,
            ["storageUsed"] = Files.Values.Sum(x => (long)x.Length),
            ["itemUsage"] = true,
            ["vaults"] = new JArray(Vaults.Values.Select(x => new JObject
            {
                ["uuid"] = x.Uuid,
                ["attrVersion"] = 1,
                ["accessVersion"] = 1,
                ["contentVersion"] = x.ContentVersion,
            })),
        };

        JObject Attributes() => new JObject
        {
            ["accountUuid"] = AccountUuid,
            ["accountName"] = "Stand-in team",
            ["accountType"] = "B",
            ["accountVersion"] = 1,
            ["email"] = Email,
            ["firstName"] = "",
            ["lastName"] = "",
            ["state"] = "A",
            ["userVersion"] = 1,
        };

        (int, byte[]) VaultRequest(Session session, string[] parts)
        {
            if (!Vaults.TryGetValue(parts.ElementAtOrDefault(3) ?? "", out var vault))
            {
                return Error(404, "no vault");
            }
            // {uuid}: metadata; {uuid}/{content version}/items: the changes since; {uuid}/item/{item uuid}.
            if (parts.Length == 4)
            {
                return Secure(session, new JObject
                {
                    ["uuid"] = vault.Uuid,
                    ["type"] = vault.EncryptedVaultKey != null ? "P" : "E",
                    ["attrVersion"] = 1,
                    ["accessVersion"] = 1,
                    ["keySn"] = 1,
                    // The account's own vault: every permission the program knows, with send item,
                    // import, export and print (0x100000 to 0x800000).
                    ["acl"] = 0xFFFF | 0xF00000,
                    ["encAttrs"] = vault.EncryptedAttributes,
                    ["encVaultKey"] = vault.EncryptedVaultKey,
                });
            }
            if (parts.Length == 6 && parts[5] == "items" && long.TryParse(parts[4], out var since))
            {
                return Secure(session, new JObject
                {
                    ["contentVersion"] = vault.ContentVersion,
                    ["items"] = new JArray(vault.Items.Values.Where(x => vault.ChangedAt[x.GetString("uuid")] > since)),
                    ["deletedItems"] = new JArray(vault.DeletedAt.Where(x => x.Value > since).Select(x => x.Key)),
                });
            }
            if (parts.Length == 6 && parts[4] == "item")
            {
                return vault.Items.TryGetValue(parts[5], out var item) ? Secure(session, new JObject { ["item"] = item }) : Error(404, "no item");
            }
            return Error(404, "unknown vault request");
        }

        /// <summary>
        /// An item is taken when the client's version is the stored one (0 for a new item);
        /// otherwise it fails with "104". A vault the client pushes to for the first time is made.
        /// </summary>
        (int, byte[]) PatchItems(Session session, string[] parts, JArray items)
        {
            if (parts.Length != 6 || parts[5] != "items" || items == null)
            {
                return Error(400, "no items");
            }
            if (!Vaults.TryGetValue(parts[3], out var vault))
            {
                vault = new Vault { Uuid = parts[3] };
                Vaults[vault.Uuid] = vault;
            }
            var updated = new JObject();
            var failed = new JObject();
            foreach (var item in items.OfType<JObject>())
            {
                var uuid = item.GetString("uuid");
                var storedVersion = vault.Items.TryGetValue(uuid ?? "", out var stored) ? stored.GetLong("itemVersion") ?? 0 : 0;
                if (uuid == null || (item.GetLong("itemVersion") ?? 0) != storedVersion)
                {
                    failed[uuid ?? ""] = "104";
                    continue;
                }
                vault.ContentVersion++;
                item["itemVersion"] = storedVersion + 1;
                item["changerUuid"] = UserUuid;
                vault.Items[uuid] = item;
                vault.ChangedAt[uuid] = vault.ContentVersion;
                vault.DeletedAt.Remove(uuid);
                updated[uuid] = storedVersion + 1;
            }
            return Secure(session, new JObject { ["contentVersion"] = vault.ContentVersion, ["updatedItems"] = updated, ["failedItems"] = failed });
        }

        (int, byte[]) EmptyTrash(Session session, string[] parts)
        {
            if (!Vaults.TryGetValue(parts.ElementAtOrDefault(3) ?? "", out var vault))
            {
                return Error(404, "no vault");
            }
            foreach (var uuid in vault.Items.Values.Where(x => x.GetString("trashed") == "Y").Select(x => x.GetString("uuid")).ToList())
            {
                vault.ContentVersion++;
                vault.Items.Remove(uuid);
                vault.ChangedAt.Remove(uuid);
                vault.DeletedAt[uuid] = vault.ContentVersion;
            }
            return Plain(new JObject { ["success"] = 1 });
        }

        (int, byte[]) UploadFile(Session session, byte[] body)
        {
            var fileId = Guid.NewGuid().ToString("N");
            Files[fileId] = body;
            return Secure(session, new JObject
            {
                ["fileId"] = fileId,
                ["signingKey"] = new JObject { ["kid"] = Guid.NewGuid().ToString("N"), ["alg"] = "A256GCM", ["k"] = Cryptography.GenerateRandom(SymmetricKey.KeySize).ToBase64UrlEncoded() },
            });
        }
        #endregion

        #region ANSWERS
        static (int, byte[]) Plain(JObject json) => (200, json.ToString(Formatting.None).ToBytesFromUtf8());

        static (int, byte[]) Error(int code, string reason) => (code, new JObject { ["reason"] = reason }.ToString(Formatting.None).ToBytesFromUtf8());

        /// <summary>
        /// The answer as a JWE of the session key, whose key id is the session id.
        /// </summary>
        static (int, byte[]) Secure(Session session, JObject json) => (200, session.Key.Encrypt(json).ToString(Formatting.None).ToBytesFromUtf8());

        /// <summary>
        /// The payload of a JWE of the session key, or null when it does not decrypt.
        /// </summary>
        static JToken Decrypt(Session session, byte[] body)
        {
            try
            {
                var plain = session.Key.DecryptToBytes(new Jwe(body));
                return plain == null ? null : JToken.Parse(plain.ToStringFromUtf8());
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException || ex is JsonException)
            {
                return null;
            }
        }
        #endregion
    }
}

namespace TalroNix.OnePassword
{
    /// <summary>
    /// What the linked classes read of the program's service root: the key derivation and the
    /// console.
    /// </summary>
    static class The
    {
        public static ServerHost AppHost { get; } = new ServerHost();
        public static ServerConsole Console { get; } = new ServerConsole();
    }

    sealed class ServerConsole
    {
        public void Error(object content) => System.Console.Error.WriteLine(content);
    }

    /// <summary>
    /// The keyset row that AccountEncryption.cs names; the server keeps its keyset as JSON.
    /// </summary>
    sealed class KeysetRow
    {
        public string Uuid { get; set; }
        public string EncSymKey { get; set; }
        public string EncPriKey { get; set; }
    }

    sealed class ServerHost
    {
        public byte[] Pbkdf2Hmac256(string password, byte[] salt, int iterations) => WinApi.Bcrypt.Pbkdf2Hmac256(password, salt, iterations);
    }
}
