/*
 * Provides the shared test setup. StandInsFixture starts one StandInsProgram app for the whole
 * "StandIns" collection and exposes its CoreService state and the bodies posted to each path.
 * DraftingServiceFactory hosts the DraftingService's own Program with test settings, its own
 * folder and database, and a FixedClock in place of the time provider. Eventually polls a
 * condition until it holds or a deadline passes. Every test class joins the same collection, so
 * xUnit runs them one after another and they share one CoreService state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DraftingService.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StandIns;
using Xunit;

namespace DraftingService.Tests
{
    /// <summary>The stand-ins on their loopback ports, once for all tests.</summary>
    public class StandInsFixture : IAsyncLifetime
    {
        public WebApplication App { get; private set; }

        public CoreServiceState CoreService => App.Services.GetRequiredService<CoreServiceState>();

        public async Task InitializeAsync()
        {
            // The argument raises the default minimum log level to Warning.
            App = StandInsProgram.Build(new[] { "--Logging:LogLevel:Default=Warning" });
            await App.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await App.DisposeAsync();
            // Root holds every factory folder, so the recursive delete after the app is gone
            // removes all databases and export files at once.
            Directory.Delete(DraftingServiceFactory.Root, true);
        }

        /// <summary>What was posted to a path of the cloud API or a gate.</summary>
        public JsonNode[] Kept(string path)
        {
            // The indexer throws KeyNotFoundException when nothing has been posted to that path
            // yet.
            return App.Services.GetRequiredService<System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentQueue<JsonNode>>>()[path].ToArray();
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandInsFixture>
    {
    }

    public class FixedClock : IDateTimeOffsetProvider
    {
        public FixedClock(DateTimeOffset now)
        {
            Now = now;
        }

        public DateTimeOffset Now { get; set; }
        /// <summary>
        /// UtcNow is derived from Now, so moving Now moves both.
        /// </summary>
        public DateTimeOffset UtcNow => Now.ToUniversalTime();
    }

    /// <summary>The DraftingService through its own Program, on a database and folder of its own, at noon today.</summary>
    public class DraftingServiceFactory : WebApplicationFactory<Program>
    {
        public DraftingServiceFactory(string folder = null, Action<IServiceCollection> configureServices = null)
        {
            Folder = folder ?? NewFolder();
            ConfigureServices = configureServices;
        }

        /// <summary>
        /// Created once by the static initializer, with a unique name under the system temp folder.
        /// </summary>
        public static string Root { get; } = Directory.CreateTempSubdirectory("draftingservice-tests").FullName;

        /// <summary>A new folder under <see cref="Root"/>, which goes when the tests end.</summary>
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        public string Folder { get; }
        /// <summary>
        /// Each factory's clock starts at local noon of the current day and changes only when a
        /// test sets Now.
        /// </summary>
        public FixedClock Clock { get; } = new FixedClock(new DateTimeOffset(DateTime.Today.AddHours(12)));
        private Action<IServiceCollection> ConfigureServices { get; }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // The in-memory values are added last, so they win over the app's own settings: the
            // database sits in Folder, refresh runs hourly and update checks every second.
            builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:DraftingService"] = $"Filename={Path.Combine(Folder, "drafting.db")}",
                ["DraftingService:RefreshInterval"] = "01:00:00",
                ["DraftingService:SoftwareUpdateCheckInterval"] = "00:00:01",
                ["DraftingService:UpdaterFileLocation"] = Folder,
                ["DraftingService:LogFileLocation"] = Folder,
                ["Logging:LogLevel:Default"] = "Warning",
            }));
            builder.ConfigureTestServices(services =>
            {
                // Test services are registered after the app's own, so this clock is the one
                // resolved; the custom registrations come after it and can replace it too.
                services.AddSingleton<IDateTimeOffsetProvider>(Clock);
                ConfigureServices?.Invoke(services);
            });
        }

        public async Task<HttpResponseMessage> PostJson(string path, string json)
        {
            // Each call creates a new client.
            return await CreateClient().PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
        }
    }

    public static class Eventually
    {
        public static async Task<bool> True(Func<Task<bool>> condition, int seconds = 15)
        {
            // With the default 15 seconds and 100 ms pauses this checks about 150 times; the final
            // check after the deadline still passes a condition that turned true at the last
            // moment.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (await condition())
                {
                    return true;
                }
                await Task.Delay(100);
            }
            return await condition();
        }

        public static Task<bool> True(Func<bool> condition, int seconds = 15)
        {
            // The synchronous condition is run inside a completed task on each poll.
            return True(() => Task.FromResult(condition()), seconds);
        }
    }
}
