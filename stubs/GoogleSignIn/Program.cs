// Stand-in for Google's sign-in servers (accounts.google.com, oauth2.googleapis.com and
// www.googleapis.com), for trying and testing the program where they can't be reached. It is an
// HTTPS proxy on 127.0.0.1 that answers every tunnelled request itself, with a certificate of its
// own CA. Codes and tokens live in memory; it answers only for those it made.
// Usage: dotnet run --project stubs/GoogleSignIn -- PORT CA_FILE
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

// Makes a CA and a certificate for the three host names, opens the listener, and only then writes
// the CA as PEM through a temporary file and a move. Each connection runs on its own task: it
// skips the CONNECT header, completes TLS, reads one request and answers it through Answer, whose
// codes and tokens Make keeps in grants.
var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
var notAfter = notBefore.AddDays(30);
var caRequest = new CertificateRequest("CN=GoogleSignIn stand-in CA", ECDsa.Create(), HashAlgorithmName.SHA256);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var ca = caRequest.CreateSelfSigned(notBefore, notAfter);

var serverKey = ECDsa.Create();
var serverRequest = new CertificateRequest("CN=accounts.google.com", serverKey, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
foreach (var host in new[] { "accounts.google.com", "oauth2.googleapis.com", "www.googleapis.com" })
{
    names.AddDnsName(host);
}
serverRequest.CertificateExtensions.Add(names.Build());
using var server = serverRequest.Create(ca, notBefore, notAfter, RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(serverKey);

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
File.WriteAllText(args[1] + ".tmp", ca.ExportCertificatePem());
File.Move(args[1] + ".tmp", args[1], true);

// What each code, refresh token and access token was made for: the address and the scope.
var grants = new ConcurrentDictionary<string, (string Email, string Scope)>();

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            var network = client.GetStream();
            var connect = new StreamReader(network);
            while (await connect.ReadLineAsync() is { Length: > 0 })
            {
            }
            await network.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());

            using var tls = new SslStream(network);
            await tls.AuthenticateAsServerAsync(server);
            var reader = new StreamReader(tls);
            var target = (await reader.ReadLineAsync()).Split(' ');
            int length = 0;
            string header;
            while ((header = await reader.ReadLineAsync()) is { Length: > 0 })
            {
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    length = int.Parse(header.Substring(15));
                }
            }
            var body = new char[length];
            if (length > 0)
            {
                await reader.ReadBlockAsync(body);
            }

            var url = target[1].Split('?', 2);
            var (status, location, json) = Answer(target[0] + " " + url[0], Form(url.Length > 1 ? url[1] : ""), Form(new string(body)));

            var response = $"HTTP/1.1 {status}\r\nConnection: close\r\n"
                + (location == null ? "" : $"Location: {location}\r\n")
                + (json == null ? "Content-Length: 0\r\n\r\n" : $"Content-Type: application/json\r\nContent-Length: {json.Length}\r\n\r\n{json}");
            await tls.WriteAsync(System.Text.Encoding.ASCII.GetBytes(response));
        }
    });
}

(string Status, string Location, string Json) Answer(string request, Dictionary<string, string> query, Dictionary<string, string> form)
{
    switch (request)
    {
        // Google's endpoint shows a sign-in page; this one redirects at once, and only login_hint
        // decides whether the person signed in.
        case "GET /o/oauth2/v2/auth":
            // With a login_hint the person signs in as that address; without one they declined.
            var answer = query.TryGetValue("login_hint", out var email) ? "code=" + Make(email, query["scope"]) : "error=access_denied";
            return ("302 Found", $"{query["redirect_uri"]}?{answer}&state={Uri.EscapeDataString(query.GetValueOrDefault("state", ""))}", null);

        case "POST /token":
            var grantType = form.GetValueOrDefault("grant_type");
            if ((grantType == "authorization_code" && grants.TryRemove("code " + form.GetValueOrDefault("code"), out var grant))
                || (grantType == "refresh_token" && grants.TryGetValue("refresh " + form.GetValueOrDefault("refresh_token"), out grant)))
            {
                // Google's access tokens expire, but none here ever does, though expires_in is
                // always 3599.
                var token = new Dictionary<string, object>
                {
                    ["access_token"] = Make(grant.Email, grant.Scope, "access "),
                    ["expires_in"] = 3599,
                    ["token_type"] = "Bearer",
                    ["scope"] = grant.Scope
                };
                if (grantType == "authorization_code")
                {
                    token["refresh_token"] = Make(grant.Email, grant.Scope, "refresh ");
                }
                return ("200 OK", null, JsonSerializer.Serialize(token));
            }
            return ("400 Bad Request", null, """{"error":"invalid_grant"}""");

        case "POST /oauth2/v2/tokeninfo":
            if (grants.TryGetValue("access " + query.GetValueOrDefault("access_token"), out grant))
            {
                var info = new { email = grant.Email, verified_email = true, expires_in = 3599, scope = grant.Scope };
                return ("200 OK", null, JsonSerializer.Serialize(info));
            }
            return ("400 Bad Request", null, """{"error":"invalid_token"}""");

        default:
            return ("404 Not Found", null, null);
    }
}

// Makes a random code or token of the given kind for an address and keeps what it was made for.
string Make(string email, string scope, string kind = "code ")
{
    var made = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    grants[kind + made] = (email, scope);
    return made;
}

static Dictionary<string, string> Form(string text)
{
    return text.Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .ToDictionary(pair => Uri.UnescapeDataString(pair[0].Replace('+', ' ')), pair => Uri.UnescapeDataString(pair.Length > 1 ? pair[1].Replace('+', ' ') : ""));
}
