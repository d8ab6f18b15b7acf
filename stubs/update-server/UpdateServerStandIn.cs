// Stand-in for the vendor's update server (the real one can't be had here). HTTPS on 127.0.0.1
// with the certificate tls.pfx (trusted for Mono with `cert-sync --user tls.crt`), serving one
// release folder:
//   /api/latest-release.json   the release catalog, or 404 {"error":"no_release"} without release.json
//   /stable/update.json        release.json with each package's url (a file name in the folder)
//                              made absolute and its sizeBytes and sha256 filled in
//   /stable/update.json.sig    Base64 RSA PKCS#1 SHA-256 signature of those bytes, made with
//                              update-signing-key.pem (the stand-in's key) or the key given
//   /stable/<file>             the release folder's files
// Start: mono SyneRexUpdateServer.exe <release folder> [port] [signing key .pem]
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace SyneRex.Stubs;

public sealed class UpdateServerStandIn : IDisposable
{
    private readonly string _releaseFolder;
    private readonly string _signingKeyPem;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;

    public UpdateServerStandIn(string releaseFolder, int port = 0, string? signingKeyPath = null)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        _releaseFolder = Path.GetFullPath(releaseFolder);
        _signingKeyPem = File.ReadAllText(signingKeyPath ?? Path.Combine(here, "update-signing-key.pem"));
        _certificate = new X509Certificate2(Path.Combine(here, "tls.pfx"), string.Empty);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public int Port { get; }

    public string CatalogUrl => $"https://127.0.0.1:{Port}/api/latest-release.json";

    public string ManifestUrl => $"https://127.0.0.1:{Port}/stable/update.json";

    public void Dispose() => _listener.Stop();

    private static void Main(string[] args)
    {
        using var server = new UpdateServerStandIn(args[0], args.Length > 1 ? int.Parse(args[1]) : 0,
            args.Length > 2 ? args[2] : null);
        Console.WriteLine("SYNEREX_RELEASE_CATALOG_URL=" + server.CatalogUrl);
        Console.WriteLine("SYNEREX_UPDATE_MANIFEST_URL=" + server.ManifestUrl);
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return; // stopped
            }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        using (var stream = new SslStream(client.GetStream()))
        {
            try
            {
                await stream.AuthenticateAsServerAsync(_certificate, false, SslProtocols.Tls12, false);
                string path = await ReadRequestPathAsync(stream);
                (int status, byte[] body) = Answer(path);
                byte[] head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\n" +
                    $"Content-Type: application/octet-stream\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, 0, head.Length);
                await stream.WriteAsync(body, 0, body.Length);
                await stream.FlushAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("update server: " + ex.Message);
            }
        }
    }

    private static async Task<string> ReadRequestPathAsync(Stream stream)
    {
        var request = new StringBuilder();
        byte[] buffer = new byte[4096];
        while (!request.ToString().Contains("\r\n\r\n"))
        {
            int count = await stream.ReadAsync(buffer, 0, buffer.Length);
            if (count == 0) break;
            request.Append(Encoding.ASCII.GetString(buffer, 0, count));
        }
        // "GET /stable/update.json HTTP/1.1": the path without its query.
        string[] requestLine = request.ToString().Split(' ');
        return requestLine.Length > 1 ? requestLine[1].Split('?')[0] : string.Empty;
    }

    private (int Status, byte[] Body) Answer(string path)
    {
        bool hasRelease = File.Exists(Path.Combine(_releaseFolder, "release.json"));
        if (path == "/api/latest-release.json")
            return hasRelease ? (200, BuildCatalog()) : (404, Encoding.UTF8.GetBytes("{\"error\":\"no_release\"}"));
        if (path == "/stable/update.json" && hasRelease)
            return (200, BuildManifest());
        if (path == "/stable/update.json.sig" && hasRelease)
            return (200, Encoding.ASCII.GetBytes(Sign(BuildManifest())));
        string file = Path.Combine(_releaseFolder, Path.GetFileName(path));
        return path == "/stable/" + Path.GetFileName(path) && File.Exists(file)
            ? (200, File.ReadAllBytes(file))
            : (404, Encoding.UTF8.GetBytes("{\"error\":\"not_found\"}"));
    }

    private byte[] BuildManifest()
    {
        JsonNode manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(_releaseFolder, "release.json")))!;
        var packages = new List<JsonNode?> { manifest["win7Setup"], manifest["win10Setup"], manifest["mcuFirmware"] };
        if (manifest["mcuFirmwares"] is JsonObject firmwares)
            packages.AddRange(firmwares.Select(entry => entry.Value));
        foreach (JsonNode? package in packages)
        {
            string? name = package?["url"]?.GetValue<string>();
            if (name is null || name.Contains("://")) continue;
            byte[] bytes = File.ReadAllBytes(Path.Combine(_releaseFolder, name));
            package!["url"] = $"https://127.0.0.1:{Port}/stable/{name}";
            package["sizeBytes"] = bytes.LongLength;
            using SHA256 sha = SHA256.Create();
            package["sha256"] = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
        }
        return Encoding.UTF8.GetBytes(manifest.ToJsonString());
    }

    private byte[] BuildCatalog()
    {
        JsonNode manifest = JsonNode.Parse(BuildManifest())!;
        var catalog = new JsonObject
        {
            ["protocolVersion"] = manifest["protocolVersion"]?.GetValue<int>() ?? 1,
            ["releaseVersion"] = manifest["latestVersion"]?.GetValue<string>(),
            ["updateTarget"] = manifest["updateTarget"]?.GetValue<string>() ?? "both",
            ["hostVersion"] = (manifest["hostVersion"] ?? manifest["latestVersion"])?.GetValue<string>(),
            ["mcuVersion"] = manifest["mcuFirmware"]?["version"]?.GetValue<string>() ?? string.Empty,
            ["manifestUrl"] = ManifestUrl,
        };
        return Encoding.UTF8.GetBytes(catalog.ToJsonString());
    }

    private string Sign(byte[] manifest)
    {
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(_signingKeyPem.AsSpan());
        return Convert.ToBase64String(rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}
