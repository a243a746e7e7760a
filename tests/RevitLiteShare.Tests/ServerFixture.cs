using System;
using System.Threading.Tasks;
using RevitLiteShare.Api;
using ShareServer;
using Xunit;

namespace RevitLiteShare.Tests
{
    /// <summary>The share-server stand-in, started in-process on a free loopback port.</summary>
    public sealed class ServerFixture : IDisposable
    {
        public ShareServerHost Server { get; } = ShareServerHost.Start();

        /// <summary>Logs the demo user in from a bound device, as the login page does after binding.</summary>
        public async Task<ShareApiClient> LoginAsync()
        {
            var api = new ShareApiClient(Server.Url);
            await api.LoginAsync(ShareServerHost.DemoUsername, ShareServerHost.DemoPassword, "TEST-MACHINE", "test-pc", "2025", true);
            return api;
        }

        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
}
