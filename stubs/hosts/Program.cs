// Stand-in for Google's and Microsoft's services, for the calls that PstEngine makes and no other:
// a CONNECT proxy on loopback (HTTPS_PROXY) hands every tunnel to the Kestrel HTTPS port, whose
// certificate stubs/start makes, and the endpoints in GoogleStub.cs and MicrosoftStub.cs answer by host name.
// Usage: hosts DATA CERT.pem KEY.pem; the proxy's port is written to DATA/hosts.port.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

string data = Path.GetFullPath(args[0]);
var certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);
var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var tokens = new Tokens();
GoogleStub.Map(app, tokens, Path.Combine(data, "gmail"));
MicrosoftStub.Map(app, tokens, Path.Combine(data, "graph"));
await app.StartAsync();

int httpsPort = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
var proxy = new TcpListener(IPAddress.Loopback, 0);
proxy.Start();
File.WriteAllText(Path.Combine(data, "hosts.port.tmp"), ((IPEndPoint)proxy.LocalEndpoint).Port.ToString());
File.Move(Path.Combine(data, "hosts.port.tmp"), Path.Combine(data, "hosts.port"), true);
try
{
    while (true)
        _ = Tunnel(await proxy.AcceptTcpClientAsync(app.Lifetime.ApplicationStopping), httpsPort);
}
catch (OperationCanceledException)
{
}
await app.StopAsync();

static async Task Tunnel(TcpClient client, int httpsPort)
{
    using (client)
    {
        var stream = client.GetStream();
        var request = new StringBuilder();
        var one = new byte[1];
        while (!request.ToString().EndsWith("\r\n\r\n"))
        {
            if (await stream.ReadAsync(one) == 0)
                return;
            request.Append((char)one[0]);
        }
        if (!request.ToString().StartsWith("CONNECT "))
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"));
            return;
        }
        using var server = new TcpClient();
        await server.ConnectAsync(IPAddress.Loopback, httpsPort);
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
        var upstream = server.GetStream();
        await Task.WhenAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
    }
}

// Access tokens that the two token endpoints issued, each with its account (none for an app-only token).
class Tokens
{
    private readonly ConcurrentDictionary<string, (string Issuer, string Account)> issued = new();

    public IResult Issue(string issuer, string account)
    {
        string token = $"{issuer}-{Guid.NewGuid():N}";
        issued[token] = (issuer, account);
        return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3599 });
    }

    public bool Find(HttpRequest request, string issuer, out string account)
    {
        string header = request.Headers.Authorization.ToString();
        (string Issuer, string Account) found = default;
        bool known = header.StartsWith("Bearer ") && issued.TryGetValue(header.Substring(7), out found) && found.Issuer == issuer;
        account = found.Account;
        return known;
    }

    public static void Save(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }
}
