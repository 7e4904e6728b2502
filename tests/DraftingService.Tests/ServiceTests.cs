/*
 * Starts the DraftingService in memory through DraftingServiceFactory and checks it from outside.
 * The checks cover the running endpoint, settings written with ISettingsRepository and read back
 * through the API, and the start notification to CoreService. They also cover a clean shutdown
 * while that notification keeps failing, ticks on the uptime SignalR hub, the gRPC drafting status
 * before and after login, and the Swagger request example. All tests share the CoreService of the
 * StandInsFixture, so its login state and notifications carry over between tests.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CoreService.Client;
using CoreService.Models;
using DraftingService.Data;
using DraftingService.Grpc;
using DraftingService.Shared.TickService.Models;
using Google.Protobuf.WellKnownTypes;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraftingService.Tests
{
    /// <summary>
    /// Joining the "StandIns" collection gives every test here the same StandInsFixture instance,
    /// and xUnit does not run tests of one collection in parallel.
    /// </summary>
    [Collection("StandIns")]
    public class ServiceTests
    {
        private readonly StandInsFixture _standIns;

        public ServiceTests(StandInsFixture standIns)
        {
            _standIns = standIns;
        }

        [Fact]
        public async Task Running_answers_ok()
        {
            using var factory = new DraftingServiceFactory();
            var response = await factory.CreateClient().GetAsync("/api/running");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        [Fact]
        public async Task Settings_show_the_keys_and_a_value_of_the_database()
        {
            using var factory = new DraftingServiceFactory();
            // The setting is stored as a JSON string, and the endpoint returns it wrapped as a
            // JSON string token. The read below therefore parses twice: first to unwrap the
            // string, then to read the object.
            factory.Services.GetRequiredService<ISettingsRepository>().SetSetting("Farm", new JObject { ["name"] = "Green acres" }.ToString());
            var client = factory.CreateClient();

            Assert.Equal(new[] { "Farm" }, JArray.Parse(await client.GetStringAsync("/api/settings/")).ToObject<string[]>());
            Assert.Equal("Green acres", (string)JObject.Parse((string)JToken.Parse(await client.GetStringAsync("/api/settings/Farm")))["name"]);
        }

        [Fact]
        public async Task Start_is_notified_to_CoreService()
        {
            using var factory = new DraftingServiceFactory();
            // Creating the client starts the host, but the notification is sent in the background,
            // so the check is polled.
            factory.CreateClient();
            Assert.True(await Eventually.True(() =>
            {
                lock (_standIns.CoreService.Notifications)
                {
                    return _standIns.CoreService.Notifications.Any(n => n.Source == "DraftingService" && n.Type == "Start");
                }
            }));
        }

        [Fact]
        public async Task A_service_waiting_to_notify_its_start_again_stops_cleanly()
        {
            var coreService = new RefusingCoreServiceClient();
            // Every notify call throws here, so the service keeps retrying its start notification.
            // The factory is not wrapped in using, because the test passes only if DisposeAsync
            // completes after the first refusal.
            var factory = new DraftingServiceFactory(configureServices: services => services.AddSingleton<IRemoteCoreServiceClient>(coreService));
            factory.CreateClient();
            await coreService.Refused.Task.WaitAsync(TimeSpan.FromSeconds(10));

            await factory.DisposeAsync();
        }

        [Fact]
        public async Task Uptime_hub_ticks()
        {
            using var factory = new DraftingServiceFactory();
            // Requests go through the test server's in-memory handler, since there is no real
            // socket to connect to.
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(factory.Server.BaseAddress, "hubs/uptime"), HttpTransportType.LongPolling, o => o.HttpMessageHandlerFactory = _ => factory.Server.CreateHandler())
                .Build();
            // TrySetResult keeps only the first tick; later ticks are ignored.
            var tick = new TaskCompletionSource<Tick>();
            connection.On<Tick>(nameof(HubMetodNames.Tick), t => tick.TrySetResult(t));
            await connection.StartAsync();

            var received = await tick.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.True(received.Uptime > TimeSpan.Zero);
            await connection.DisposeAsync();
        }

        [Fact]
        public async Task Grpc_drafting_status_tells_active_and_synchronised()
        {
            // Logging out first makes the service start unsynchronised, so the first status can be
            // checked before login.
            _standIns.CoreService.Logout().Wait();
            using var factory = new DraftingServiceFactory();
            using var channel = GrpcChannel.ForAddress(factory.Server.BaseAddress, new GrpcChannelOptions { HttpHandler = factory.Server.CreateHandler() });
            var client = new Grpc.DraftingService.DraftingServiceClient(channel);

            var before = await client.DraftingStatusAsync(new Empty());
            await _standIns.CoreService.Login("farmer", "42");

            Assert.True(before.Active);
            Assert.False(before.Synchronised);
            // Synchronisation follows login with a delay, so the status is polled until it turns
            // true.
            Assert.True(await Eventually.True(async () => (await client.DraftingStatusAsync(new Empty())).Synchronised));
        }

        [Fact]
        public async Task Swagger_document_carries_the_export_configuration_example()
        {
            using var factory = new DraftingServiceFactory();
            var document = JObject.Parse(await factory.CreateClient().GetStringAsync("/swagger/v1/swagger.json"));
            // Bracket notation is needed because the path and media type keys contain slashes.
            var example = document.SelectToken("paths['/api/drafting/exports/configurations'].post.requestBody.content['application/json'].example");
            Assert.Equal("ProtrackG3Export", (string)example["exportType"]);
        }

        /// <summary>
        /// Completes Refused on the first call and throws on that call and on every later one.
        /// </summary>
        private class RefusingCoreServiceClient : IRemoteCoreServiceClient
        {
            public TaskCompletionSource Refused { get; } = new TaskCompletionSource();

            public Task PostNotify(CoreNotifyDto dto)
            {
                Refused.TrySetResult();
                throw new HttpRequestException("refused");
            }
        }
    }
}
