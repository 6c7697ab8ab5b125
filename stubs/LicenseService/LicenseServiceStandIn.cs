// Stand-in for the vendor's licence service, not that service: it serves native/config on 127.0.0.1
// and refuses every native/... post (no account, no grant, no activation). It holds no signing key.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class LicenseServiceStandIn
{
    /// <summary>Writes the client's license-service.json pointing at http://127.0.0.1:port/api/ and serves it.</summary>
    public static HttpListener Start(int port, string configPath)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256); // public half only: the private half is dropped unused
        var origin = $"http://127.0.0.1:{port}/";
        var config = JsonSerializer.Serialize(new
        {
            contractVersion = 1, apiBaseUrl = origin + "api/", portalUrl = origin, productId = "FENDELOR.GeoSite",
            environment = "LocalRealTime", developmentOnly = true, secondsPerDay = 86400,
            signing = new { keyId = "stand-in", algorithm = "ES256-P1363", publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), issuer = "FENDELOR-ARCHITECTS-DEV", developmentOnly = true },
            enforceLicense = true, requiresAccount = true
        });
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configPath))!);
        File.WriteAllText(configPath, config);
        var listener = new HttpListener();
        listener.Prefixes.Add(origin);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                var path = context.Request.Url!.AbsolutePath;
                var (status, body) = context.Request.HttpMethod == "GET" && path == "/api/native/config"
                    ? (200, config)
                    : (403, JsonSerializer.Serialize(new { code = path.StartsWith("/api/native/auth/") ? "ACCOUNT_NOT_FOUND" : "LICENSE_NOT_AVAILABLE", message = "This licence service stand-in grants no account, licence or activation." }));
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return listener;
    }

    public static void Main(string[] args)
    {
        var port = int.Parse(args.ElementAtOrDefault(0) ?? Environment.GetEnvironmentVariable("MELTERIO_LICENSE_STANDIN_PORT") ?? "5190");
        var configPath = args.ElementAtOrDefault(1) ?? Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LICENSE_CONFIG") ?? "license-service.json";
        using var listener = Start(port, configPath);
        Console.WriteLine($"Licence service stand-in on http://127.0.0.1:{port}/api/ (refuses everything); client configuration: {Path.GetFullPath(configPath)}");
        Console.WriteLine("Press Enter to stop.");
        Console.ReadLine();
    }
}
