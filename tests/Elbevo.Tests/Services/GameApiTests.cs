/*
 * Starts a backend on a free loopback port for each test and drives sign-in and Game API calls
 * through the client's PlatformAuthClient, ApiClient and GameApiClient. Every call runs under the
 * engine's synchronization context, which is pumped by hand together with Steam callbacks until
 * the task finishes.
 */
extern alias backend;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Elbevo.Services.Exceptions;
using Elbevo.Services.Implementations;
using Elbevo.Services.Implementations.Steam;
using Elbevo.Services.Models.GameApi;
using Steamworks;
using Xunit;
using Backend = backend::GameApiServer.Backend;

namespace Elbevo.Tests.Services
{
    // Sign-in and the Game API through the client's own classes against the backend stand-in on loopback.
    public class GameApiTests : IDisposable
    {
        private readonly Backend _backend;
        private readonly GameApiClient _client;

        public GameApiTests()
        {
            // Binding to port 0 lets the OS pick a free port, which is read back and released for
            // the backend to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _backend = new Backend(port, System.IO.Path.Combine(AppContext.BaseDirectory, "maps"));
            string baseUrl = "http://127.0.0.1:" + port + "/";
            var platform = new PlatformAuthClient(baseUrl);
            // One PlatformAuthClient instance serves both the ApiClient and the GameApiClient.
            _client = new GameApiClient(new ApiClient(baseUrl, platform), platform);
        }

        public void Dispose()
        {
            _backend.Dispose();
        }

        [Fact]
        public void UnaffordablePurchaseRaisesTheServersMessage()
        {
            var offer = OnMainThread(() => _client.GetOffer());
            // First throws if no item costs more than the balance, which fails the test before the
            // purchase.
            var tooDear = offer.Items.First(item => item.Price > offer.Balance);

            var refusal = Assert.Throws<ApiException>(() => OnMainThread(() => _client.Purchase(tooDear.Id)));

            // The server's refusal text must reach the caller unchanged as the exception message.
            Assert.Equal($"Not enough coins: {tooDear.SkinName} costs {tooDear.Price}, you have {offer.Balance}.", refusal.Message);
        }

        // Runs the work as on Unity's main thread: its continuations and Steam's callbacks take turns on this thread.
        private static T OnMainThread<T>(Func<Task<T>> work)
        {
            var previous = SynchronizationContext.Current;
            // The engine's main-thread context: the one UnityMainThread captures when a player starts.
            var mainThread = UnityEngine.Host.Engine.Context;
            // Continuations of awaits inside work are posted to this context, so they run only
            // when it is drained below.
            SynchronizationContext.SetSynchronizationContext(mainThread);
            try
            {
                var task = work();
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!task.IsCompleted && DateTime.UtcNow < deadline)
                {
                    // Runs the continuations queued so far on this thread, then lets Steam deliver
                    // its callbacks.
                    mainThread.Drain();
                    SteamAPI.RunCallbacks();
                    Thread.Sleep(5);
                }
                // GetResult rethrows the task's own exception instead of wrapping it in an
                // AggregateException, so Assert.Throws<ApiException> sees it. A task still
                // unfinished after 30 seconds gives a TimeoutException.
                return task.IsCompleted ? task.GetAwaiter().GetResult() : throw new TimeoutException();
            }
            finally
            {
                // Restores the caller's context even when the work throws.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
