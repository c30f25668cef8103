using System;
using System.Net;
using System.Net.Sockets;
using HereStandIn;
using RaldaNo.HereMap.DataProvider;
using Xunit;

namespace RaldaNo.HereMap.DataProvider.Tests
{
    /// <summary>
    /// Starts the HERE stand-in once for all tests and points HereMapSettings at it.
    /// </summary>
    public sealed class HereServicesFixture : IDisposable
    {
        public const string ApiKey = "test-api-key";

        /// <summary>
        /// Short, so that a test can wait for its tokens to expire.
        /// </summary>
        public static readonly TimeSpan TokenLifetime = TimeSpan.FromSeconds(2);

        public int Port { get; }

        public StandInServer Server { get; private set; }

        public HereServicesFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Restart(ApiKey);
            var defaults = new DefaultHereMapSettings();
            HereMapSettings.Instance.Init(new DefaultHereMapSettings
            {
                ApiKey = ApiKey,
                AuthUrl = OnStandIn(defaults.AuthUrl),
                GeocodeUrl = OnStandIn(defaults.GeocodeUrl),
                ReverseGeocodeUrl = OnStandIn(defaults.ReverseGeocodeUrl),
                RouteUrl = OnStandIn(defaults.RouteUrl),
                MatrixUrl = OnStandIn(defaults.MatrixUrl),
                CenterImageUrl = OnStandIn(defaults.CenterImageUrl),
                RouteImageUrl = OnStandIn(defaults.RouteImageUrl)
            });
        }

        /// <summary>
        /// The default endpoint's path and query on the stand-in.
        /// </summary>
        private string OnStandIn(string url) => Server.BaseUrl + url.Substring(url.IndexOf('/', "https://".Length));

        /// <summary>
        /// Starts the stand-in anew, accepting only the given key; tokens issued before are void.
        /// </summary>
        public void Restart(string apiKey)
        {
            Server?.Dispose();
            Server = new StandInServer(Port, apiKey, TokenLifetime);
            Server.Start();
        }

        public void Dispose() => Server?.Dispose();
    }

    [CollectionDefinition(Name)]
    public class HereServicesCollection : ICollectionFixture<HereServicesFixture>
    {
        public const string Name = "HERE services";
    }
}
