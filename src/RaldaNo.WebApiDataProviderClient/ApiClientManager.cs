using System;
using System.Collections.Concurrent;

namespace RaldaNo.WebApiDataProviderClient
{
    /// <summary>
    /// Holds one api client per name, created and initialized on the first request for it.
    /// </summary>
    public class ApiClientManager
    {
        private static readonly Lazy<ApiClientManager> m_Instance = new Lazy<ApiClientManager>(() => new ApiClientManager());

        private readonly ConcurrentDictionary<string, ApiClientDataProvider> m_Clients =
            new ConcurrentDictionary<string, ApiClientDataProvider>();

        private readonly object m_Locker = new object();

        public static ApiClientManager Instance => m_Instance.Value;

        private ApiClientManager()
        {
        }

        /// <summary>
        /// Returns the client registered under the name, registering it first when there is none.
        /// </summary>
        /// <param name="name">Unique name of the client</param>
        /// <param name="initialize">Sets up a new client; runs once per name</param>
        /// <param name="maxConcurrentRequests">Requests the client keeps in flight at most</param>
        /// <param name="logErrors">
        ///   True: a request that fails with an exception is written to the log before the exception
        ///   is passed on. False leaves that to the caller, for callers that log their own failures.
        /// </param>
        public ApiClientDataProvider GetOrRegister(string name,
                                                   Action<ApiClientDataProvider> initialize,
                                                   int maxConcurrentRequests,
                                                   bool logErrors = true)
        {
            if (m_Clients.TryGetValue(name, out var client)) return client;

            // A client whose setup throws is not registered, so a later call tries again.
            lock (m_Locker)
            {
                if (m_Clients.TryGetValue(name, out client)) return client;
                client = new ApiClientDataProvider(name, maxConcurrentRequests, logErrors);
                initialize?.Invoke(client);
                m_Clients[name] = client;
                return client;
            }
        }
    }
}
