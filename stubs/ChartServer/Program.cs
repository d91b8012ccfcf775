// Stand-in for the charting server that OvaGraphRestInterface talks to (the real one cannot be had
// here). It serves the endpoints the client calls, over HTTPS on 127.0.0.1 with a self-signed
// certificate it makes at start and writes as PEM, checks the signed requests against the device
// keys in its settings file, and keeps accounts, sessions and chart data in memory.
//
//   dotnet run --project stubs/ChartServer -- --port 8443 --cert chartserver.pem [--settings file]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace DradaVia.ChartServer;

public class ChartServerHost
{
    public WebApplication App { get; private set; }
    public ChartStore Store { get; private set; }
    public int Port { get; private set; }

    public static async Task Main(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        var host = await StartAsync(int.Parse(config["port"] ?? "8443"),
                                    config["cert"] ?? "chartserver.pem",
                                    config["settings"] ?? Path.Combine(AppContext.BaseDirectory, "chartserver.json"));
        Console.WriteLine($"Chart server listening on https://127.0.0.1:{host.Port}/ (certificate {Path.GetFullPath(config["cert"] ?? "chartserver.pem")})");
        await host.App.WaitForShutdownAsync();
    }

    /// <summary>
    /// Starts the server on the port given (0 picks a free one) and writes its certificate to
    /// certPath before the first request can arrive.
    /// </summary>
    public static async Task<ChartServerHost> StartAsync(int port, string certPath, string settingsPath)
    {
        var cert = CreateCertificate();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(certPath)));
        File.WriteAllText(certPath, cert.ExportCertificatePem() + "\n");

        var host = new ChartServerHost { Store = new ChartStore(JObject.Parse(File.ReadAllText(settingsPath))), m_certificate = cert };
        await host.ListenAsync(port);
        return host;
    }

    private X509Certificate2 m_certificate;

    /// <summary>
    /// Stops answering, as a server that is down; what it stores is kept.
    /// </summary>
    public Task StopAsync() => App.StopAsync();

    /// <summary>
    /// Answers again on the same port, with the same certificate and store.
    /// </summary>
    public Task StartAgainAsync() => ListenAsync(Port);

    private async Task ListenAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(m_certificate)));
        App = builder.Build();
        Routes.Map(App, Store);
        await App.StartAsync();
        Port = new Uri(App.Urls.First()).Port;
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        // A subject of its own, so that certificates of earlier runs beside it are never taken for it.
        var request = new CertificateRequest($"CN=127.0.0.1, OU=chart server stand-in {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}
