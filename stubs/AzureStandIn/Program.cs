// A stand-in for the three Azure servers that New-SonomaSecrets talks to and that can't be had here: Resource
// Manager (management.azure.com) and Azure AD sign-in (login.microsoftonline.com), both plain stand-ins, and Key
// Vault (VAULT.vault.azure.net), a small working replacement. It listens on 127.0.0.1 as an HTTPS proxy: it answers
// CONNECT host:443, speaks TLS with a certificate for that host signed by a CA that it makes at start, and answers
// the HTTP/1.1 requests itself. `AzureStandIn DIRECTORY` writes ca.pem, port and, last, thumbprint (of the
// application certificate that it places in the CurrentUser My store) into DIRECTORY; stubs/run starts it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AzureStandIn
{
    internal static class Program
    {
        private const string ApplicationSubject = "CN=Azure Stand-in Application";
        private static readonly X509Certificate2 CertificateAuthority = CreateCertificateAuthority();
        private static readonly Dictionary<string, X509Certificate2> HostCertificates = new Dictionary<string, X509Certificate2>();
        private static readonly HashSet<string> IssuedTokens = new HashSet<string>();
        private static readonly Dictionary<string, string[]> ResourceKeys = new Dictionary<string, string[]>();
        private static readonly Dictionary<string, string> Secrets = new Dictionary<string, string>();

        private static async Task Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            File.WriteAllText(Path.Combine(args[0], "ca.pem"), CertificateAuthority.ExportCertificatePem());
            File.WriteAllText(Path.Combine(args[0], "port"), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            File.WriteAllText(Path.Combine(args[0], "thumbprint"), PlaceApplicationCertificate().Thumbprint);
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private static X509Certificate2 CreateCertificateAuthority()
        {
            var request = new CertificateRequest("CN=Azure Stand-in CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        /// <summary>
        /// Places an application certificate with its private key in the CurrentUser My store, as registering an
        /// application would, reusing the one placed before.
        /// </summary>
        private static X509Certificate2 PlaceApplicationCertificate()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            var placed = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, ApplicationSubject, false);
            if (placed.Count > 0)
            {
                return placed[0];
            }
            var request = new CertificateRequest(ApplicationSubject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            store.Add(certificate);
            return certificate;
        }

        private static X509Certificate2 GetHostCertificate(string host)
        {
            lock (HostCertificates)
            {
                if (!HostCertificates.TryGetValue(host, out var certificate))
                {
                    var key = RSA.Create(2048);
                    var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName(host);
                    request.CertificateExtensions.Add(names.Build());
                    var serial = RandomNumberGenerator.GetBytes(8);
                    certificate = request.Create(CertificateAuthority, CertificateAuthority.NotBefore, CertificateAuthority.NotAfter, serial).CopyWithPrivateKey(key);
                    HostCertificates[host] = certificate;
                }
                return certificate;
            }
        }

        private static async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var network = client.GetStream();
                    var target = (await ReadHeadAsync(network))[0].Split(' ')[1].Split(':');
                    var host = target[0];
                    await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                    if (host != "login.microsoftonline.com" && host != "management.azure.com" && !host.EndsWith(".vault.azure.net"))
                    {
                        // Not one of the servers that it stands in for (a package registry, say): tunnel through.
                        using var upstream = new TcpClient();
                        await upstream.ConnectAsync(host, int.Parse(target[1]));
                        await Task.WhenAny(network.CopyToAsync(upstream.GetStream()), upstream.GetStream().CopyToAsync(network));
                        return;
                    }
                    using var tls = new SslStream(network);
                    await tls.AuthenticateAsServerAsync(GetHostCertificate(host));
                    while (true)
                    {
                        var head = await ReadHeadAsync(tls);
                        if (head == null)
                        {
                            return;
                        }
                        var headers = head.Skip(1).Select(line => line.Split(':', 2)).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
                        // Bodies are read only by Content-Length, so a chunked request body is not
                        // decoded, though the real servers accept one.
                        var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
                        await tls.ReadExactlyAsync(body);
                        var request = head[0].Split(' ');
                        Console.Error.WriteLine($"{request[0]} https://{host}{request[1]}");
                        var response = Answer(host, request[0], new Uri("https://" + host + request[1]), headers, Encoding.UTF8.GetString(body));
                        await tls.WriteAsync(Encoding.UTF8.GetBytes(response));
                    }
                }
                catch (Exception e)
                {
                    // A closed connection ends the tunnel quietly; anything else is logged.
                    if (!(e is IOException))
                    {
                        Console.Error.WriteLine(e);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a request head byte by byte, so that nothing after it is consumed; null at the end of the stream.
        /// </summary>
        private static async Task<string[]> ReadHeadAsync(Stream stream)
        {
            var head = new StringBuilder();
            var buffer = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(buffer) == 0)
                {
                    return null;
                }
                head.Append((char)buffer[0]);
            }
            return head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Answer(string host, string method, Uri uri, Dictionary<string, string> headers, string body)
        {
            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            headers.TryGetValue("Authorization", out var authorization);
            var token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : null;
            if (host == "login.microsoftonline.com")
            {
                return AnswerSignIn(segments, body);
            }
            if (host.EndsWith(".vault.azure.net"))
            {
                lock (IssuedTokens)
                {
                    // Any token issued by this sign-in passes, whatever its resource; the real Key
                    // Vault checks the token's audience and tenant.
                    if (token == null || !IssuedTokens.Contains(token))
                    {
                        // The challenge names the common authority, where the real vault names the
                        // tenant's own authority.
                        return Respond(401, "{}", "WWW-Authenticate: Bearer authorization=\"https://login.microsoftonline.com/common\", resource=\"https://vault.azure.net\"\r\n");
                    }
                }
                return AnswerKeyVault(host.Split('.')[0], method, segments, body);
            }
            // Resource Manager here accepts any bearer token, even one never issued; the real
            // service validates it.
            return token == null ? Respond(401, "{\"error\":{\"code\":\"AuthenticationFailed\"}}") : AnswerResourceManager(method, segments, body);
        }

        private static string AnswerSignIn(string[] segments, string body)
        {
            if (segments.Last() == "instance")
            {
                return Respond(200, "{\"tenant_discovery_endpoint\":\"https://login.microsoftonline.com/common/.well-known/openid-configuration\"}");
            }
            var form = body.Split('&').Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => WebUtility.UrlDecode(pair[1]));
            // The client assertion only has to be present; its signature is not checked against
            // the application certificate as the real sign-in does.
            if (segments.Last() != "token" || form.GetValueOrDefault("grant_type") != "client_credentials" || !form.ContainsKey("client_assertion"))
            {
                return Respond(400, "{\"error\":\"invalid_request\"}");
            }
            // The access token is a random opaque string, not a JWT as the real service gives. It
            // never expires here despite expires_in.
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            lock (IssuedTokens)
            {
                IssuedTokens.Add(token);
            }
            return Respond(200, new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["resource"] = form.GetValueOrDefault("resource"), ["access_token"] = token }.ToJsonString());
        }

        private static string AnswerKeyVault(string vault, string method, string[] segments, string body)
        {
            // Only secret paths are served, and neither the api-version query nor the secret name
            // rules are checked, unlike the real vault.
            if (segments.Length < 2 || segments[0] != "secrets")
            {
                return Respond(404, "{}");
            }
            var name = vault + "/" + segments[1];
            lock (Secrets)
            {
                if (method == "PUT")
                {
                    Secrets[name] = JsonNode.Parse(body)["value"].GetValue<string>();
                    Console.Error.WriteLine($"Key Vault {vault}: stored secret {segments[1]} = {Secrets[name]}");
                }
                if (!Secrets.TryGetValue(name, out var value))
                {
                    return Respond(404, "{\"error\":{\"code\":\"SecretNotFound\"}}");
                }
                // Each answer gets a new random version, so a GET returns a different id than the
                // PUT did; the real vault keeps one version per stored value.
                var id = $"https://{vault}.vault.azure.net/secrets/{segments[1]}/{Guid.NewGuid():N}";
                return Respond(200, new JsonObject { ["value"] = value, ["id"] = id, ["attributes"] = new JsonObject { ["enabled"] = true } }.ToJsonString());
            }
        }

        /// <summary>
        /// Keeps a primary and a secondary key per resource and answers the key operations of the resource types
        /// that the module rotates, each in its provider's shape.
        /// </summary>
        private static string AnswerResourceManager(string method, string[] segments, string body)
        {
            var provider = Array.FindIndex(segments, segment => segment.Equals("providers", StringComparison.OrdinalIgnoreCase)) + 1;
            if (provider == 0 || segments.Length < provider + 3)
            {
                return Respond(404, "{\"error\":{\"code\":\"NotFound\"}}");
            }
            var operation = method == "GET" ? "get" : segments.Last().ToLowerInvariant();
            var resource = method == "GET" ? segments : segments[..^1];
            var name = resource.Last();
            string[] keys;
            lock (ResourceKeys)
            {
                var path = string.Join("/", resource).ToLowerInvariant();
                if (!ResourceKeys.TryGetValue(path, out keys))
                {
                    // Keys are created for any resource path on first use, so a resource that does
                    // not exist still answers; the real service returns 404 for it.
                    keys = ResourceKeys[path] = new[] { NewKey(), NewKey() };
                }
                if (operation.StartsWith("regeneratekey"))
                {
                    var named = JsonNode.Parse(body).AsObject().First().Value.GetValue<string>().ToLowerInvariant();
                    keys[named == "key1" || named.StartsWith("primary") ? 0 : 1] = NewKey();
                }
                else if (operation != "listkeys" && operation != "get")
                {
                    return Respond(404, "{\"error\":{\"code\":\"NotFound\"}}");
                }
                keys = (string[])keys.Clone();
            }
            switch (segments[provider].ToLowerInvariant())
            {
                case "microsoft.storage":
                    return Respond(200, new JsonObject { ["keys"] = new JsonArray(StorageKey("key1", keys[0]), StorageKey("key2", keys[1])) }.ToJsonString());
                case "microsoft.cache" when operation == "get":
                    // Only hostName, port and sslPort are given in the Redis properties, fewer
                    // than the real resource has.
                    var properties = new JsonObject { ["hostName"] = name + ".redis.cache.windows.net", ["port"] = 6379, ["sslPort"] = 6380 };
                    return Respond(200, new JsonObject { ["id"] = "/" + string.Join("/", resource), ["name"] = name, ["properties"] = properties }.ToJsonString());
                case "microsoft.cache":
                    return Respond(200, new JsonObject { ["primaryKey"] = keys[0], ["secondaryKey"] = keys[1] }.ToJsonString());
                case "microsoft.documentdb":
                    return Respond(200, new JsonObject { ["primaryMasterKey"] = keys[0], ["secondaryMasterKey"] = keys[1] }.ToJsonString());
                // Any other provider gets the Service Bus shaped answer, whatever its real shape.
                default:
                    var namespaceName = resource[provider + 2];
                    var hub = resource[provider + 3].Equals("eventhubs", StringComparison.OrdinalIgnoreCase) ? ";EntityPath=" + resource[provider + 4] : "";
                    var endpoint = $"Endpoint=sb://{namespaceName}.servicebus.windows.net/;SharedAccessKeyName={name};SharedAccessKey=";
                    return Respond(200, new JsonObject
                    {
                        ["primaryConnectionString"] = endpoint + keys[0] + hub,
                        ["secondaryConnectionString"] = endpoint + keys[1] + hub,
                        ["primaryKey"] = keys[0],
                        ["secondaryKey"] = keys[1],
                        ["keyName"] = name
                    }.ToJsonString());
            }
        }

        private static string NewKey()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }

        private static JsonObject StorageKey(string keyName, string value)
        {
            return new JsonObject { ["keyName"] = keyName, ["value"] = value, ["permissions"] = "Full" };
        }

        private static string Respond(int status, string body, string headers = "")
        {
            // The reason phrase is the enum name, so 404 gives NotFound where the real servers
            // send Not Found.
            return $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n{headers}\r\n{body}";
        }
    }
}
