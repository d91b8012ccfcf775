using System;
using System.IO;
using System.Threading.Tasks;
using DradaVia.ChartServer;
using DradaVia.OvaGraphApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradaVia.Tests {
    /// <summary>
    /// One chart server stand-in for the whole test run, on a free port, with its certificate in
    /// the folder test.runsettings names in SSL_CERT_DIR.
    /// </summary>
    public static class ChartServerFixture {
        public const string CERT_DIR = "/tmp/dradavia-chartserver-certs";

        private static readonly Lazy<ChartServerHost> s_host = new Lazy<ChartServerHost>(() => {
            string cert = Path.Combine(CERT_DIR, $"chartserver-{Environment.ProcessId}.pem");
            AppDomain.CurrentDomain.ProcessExit += (s, e) => File.Delete(cert);
            return ChartServerHost.StartAsync(0, cert, Path.Combine(AppContext.BaseDirectory, "chartserver.json")).GetAwaiter().GetResult();
        });

        public static ChartServerHost Host => s_host.Value;

        public static Account Account(string name) => Host.Store.FindAccount("username", name);

        /// <summary>
        /// Points the client at the stand-in with the device keys App sets on Android.
        /// </summary>
        public static void InitClient() {
            OvaGraphRestInterface.Init("127.0.0.1:" + Host.Port);
            OvaGraphRestInterface.ParentDevice = "5";
            OvaGraphRestInterface.ApiKey = "YOUR_ANDROID_API_KEY";
            OvaGraphRestInterface.PublicKey = "YOUR_ANDROID_PUBLIC_KEY";
        }

        public static async Task<System.Net.Cookie> NewLoggedInUserAsync(string name = null) {
            InitClient();
            name = name ?? "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(await OvaGraphRestInterface.CreateUserAsync(name, "secret", name + "@example.com", "First", "Last"));
            var login = await OvaGraphRestInterface.LoginAsync(name, "secret");
            return login.Cookie;
        }
    }
}
