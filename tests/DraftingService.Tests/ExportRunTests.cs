/*
 * Runs each export type end to end and checks what a run leaves behind. StartWith logs the
 * CoreService in, starts a DraftingService in its own folder, waits for drafting data, and posts a
 * configuration whose id and export folder it fills in. The first run then happens without further
 * calls, and tests wait for it through Exported. RunAgain moves the FixedClock on and publishes a
 * RunDraftingNotification to force a second run. Checks cover the files written, the posts
 * recorded by StandInsFixture.Kept, and the DraftingHistory and DraftingState collections, and two
 * nested IDraftingApiClient classes hold back the drafting data or refuse the history upload.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using BradaRio.Shared.Api.Models;
using BradaRio.Shared.Commands;
using DraftingService.Commands;
using DraftingService.Data;
using DraftingService.Services;
using DraftingService.Utils;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Refit;
using Xunit;

namespace DraftingService.Tests
{
    [Collection("StandIns")]
    public class ExportRunTests
    {
        private readonly StandInsFixture _standIns;

        public ExportRunTests(StandInsFixture standIns)
        {
            _standIns = standIns;
        }

        /// <summary>A DraftingService logged in, with its drafting data loaded and the configuration posted.</summary>
        private async Task<DraftingServiceFactory> StartWith(JObject configuration, Action<IServiceCollection> configureServices = null, string folder = null)
        {
            await _standIns.CoreService.Login("farmer", "42");
            var factory = new DraftingServiceFactory(folder, configureServices);
            var client = factory.CreateClient();
            Assert.True(await Eventually.True(async () => (await client.GetAsync("/api/drafting/areas")).IsSuccessStatusCode));
            // Overwrites id and folder in the passed object, so callers that reuse an object must
            // pass a copy, and each factory writes into its own folder.
            configuration["id"] = Guid.NewGuid();
            configuration["exportFolder"] = factory.Folder;
            // A post that is not 200 fails the test here rather than as a timeout later.
            Assert.Equal(HttpStatusCode.OK, (await factory.PostJson("/api/drafting/exports/configurations", configuration.ToString())).StatusCode);
            return factory;
        }

        private static async Task<bool> Exported(DraftingServiceFactory factory)
        {
            var exports = JArray.Parse(await factory.CreateClient().GetStringAsync("/api/drafting/exports"));
            // Single throws when more than one export is listed; each factory here holds exactly
            // one configuration.
            return exports.Single()["lastExportMoment"].Type == JTokenType.Date;
        }

        /// <summary>A run past the cooldown, over before it returns.</summary>
        private static Task RunAgain(DraftingServiceFactory factory)
        {
            // Ten minutes clears the five-minute gap between runs: with a last run at 12:00 and a
            // next moment of 12:05, the clock moves to 12:10, so the published notification finds
            // the export due.
            factory.Clock.Now = factory.Clock.Now.AddMinutes(10);
            return factory.Services.GetRequiredService<ScopedMediatorProxy>().Publish(new RunDraftingNotification());
        }

        private static JObject Area(int areaId) => new JObject { ["areaId"] = areaId };

        [Fact]
        public async Task Drafting_data_is_loaded_once_logged_in()
        {
            await _standIns.CoreService.Logout();
            using var factory = new DraftingServiceFactory();
            var client = factory.CreateClient();
            // Before login the times endpoint answers 404, which shows that no drafting data is
            // loaded yet.
            Assert.True(await Eventually.True(async () => (await client.GetAsync("/api/drafting/times")).StatusCode == HttpStatusCode.NotFound));

            await _standIns.CoreService.Login("farmer", "42");

            Assert.True(await Eventually.True(async () => (await client.GetAsync("/api/drafting/areas")).IsSuccessStatusCode));
            Assert.Equal(new[] { "Left pen", "Right pen" }, JArray.Parse(await client.GetStringAsync("/api/drafting/areas")).Select(a => (string)a["name"]));
            Assert.Equal("All day", (string)JArray.Parse(await client.GetStringAsync("/api/drafting/times")).Single()["name"]);
        }

        [Fact]
        public async Task Drafting_data_still_loading_at_logout_does_not_outlast_it()
        {
            await _standIns.CoreService.Login("farmer", "42");
            var cloud = new SlowDataApiClient();
            using var factory = new DraftingServiceFactory(configureServices: services => services.AddSingleton<IDraftingApiClient>(cloud));
            var client = factory.CreateClient();
            // Waits until the service has asked for drafting data, so the logout below lands while
            // the load is still held open.
            await cloud.Asked.Task.WaitAsync(TimeSpan.FromSeconds(15));

            await _standIns.CoreService.Logout();
            Assert.True(await Eventually.True(async () => (await client.GetAsync("/api/auth/login")).StatusCode == HttpStatusCode.NotFound));
            var dataService = factory.Services.GetRequiredService<IDraftingDataService>();
            // Subscribed before Answer is released, so the moment the held-back data arrives is
            // not missed.
            var loaded = dataService.DraftingDataChanged.FirstAsync(_ => dataService.DraftingData != null).ToTask();
            cloud.Answer.SetResult();
            await loaded.WaitAsync(TimeSpan.FromSeconds(15));

            // the logout, seen while the data was loading, still has the last word
            Assert.True(await Eventually.True(async () => (await client.GetAsync("/api/drafting/areas")).StatusCode == HttpStatusCode.NotFound, 5));
        }

        [Fact]
        public async Task DummyExport_writes_a_csv_per_direction_records_history_and_metrics_and_sends_each_alert_once()
        {
            // Counts the metric posts already kept, so only posts made during this test are
            // searched below.
            var metricsBefore = _standIns.Kept("/bradario/private/farmnetwork/installedmodules/batchupdate").Length;
            using var factory = await StartWith(new JObject { ["exportType"] = "DummyExport", ["directions"] = new JArray(Area(1), Area(2)) });
            // Sorted by name, so indexes 0 and 1 are the first run's files in direction order and
            // index 3 is a file from the second run.
            string[] Files() => Directory.GetFiles(factory.Folder, "DummyExport_*.csv").OrderBy(f => f).ToArray();
            var history = factory.Services.GetRequiredService<IDatabase>().GetCollection("DraftingHistory");

            // the run is over once its moment is set (files written, history recorded) and the history is posted
            Assert.True(await Eventually.True(async () => await Exported(factory) && history.Count() == 0));
            // One csv per direction: two directions give two files.
            Assert.Equal(2, Files().Length);
            Assert.Contains("Heat,5001,501,", File.ReadAllText(Files()[0]));
            Assert.Contains("Health,5003,503,", File.ReadAllText(Files()[1]));
            Assert.Contains(_standIns.Kept("/bradario/private/drafting/history"), h => h.ToJsonString().Contains("[5001,5002]"));
            // Among the new metric posts, one must hold an entry whose data has totalNrCowsDrafted
            // 3; the null-conditional skips entries without data.
            Assert.Contains(_standIns.Kept("/bradario/private/farmnetwork/installedmodules/batchupdate").Skip(metricsBefore), m => m.AsArray().Any(e => (int?)e["data"]?["totalNrCowsDrafted"] == 3));

            // past the cooldown the export runs again: the alerts already sent are left out
            await Task.Delay(1100);
            await RunAgain(factory);

            // The second run writes one more file per direction, making four.
            Assert.Equal(4, Files().Length);
            // Nothing new is left for that direction, so its file holds only the header row.
            Assert.Equal("ScheduleName,CowId,CowAnimalNumber,AlertStart", File.ReadAllText(Files()[3]).Trim());
        }

        [Theory]
        [InlineData("MistroExport")]
        [InlineData("ODonnelExport")]
        public async Task Mistro_and_ODonnel_write_BradarioDraftingExport_csv(string exportType)
        {
            using var factory = await StartWith(new JObject { ["exportType"] = exportType, ["oncePerAlertEnabled"] = true, ["left"] = Area(1) });
            // Both export types write this one fixed file name, which each run overwrites.
            var file = Path.Combine(factory.Folder, "BradarioDraftingExport.csv");

            // Uses the synchronous overload of Eventually.True, which wraps Exported's task
            // result.
            Assert.True(await Eventually.True(() => Exported(factory)));
            Assert.Contains("502,Left pen,Heat", File.ReadAllText(file));
            Assert.StartsWith("AnimalNumber,Direction,Reason", File.ReadAllText(file));

            // the next run sends no alert twice, yet the file it overwrites keeps the cows whose alerts are still on
            await RunAgain(factory);
            Assert.Contains("501,Left pen,Heat", File.ReadAllText(file));
            Assert.Contains("502,Left pen,Heat", File.ReadAllText(file));
        }

        [Theory]
        [InlineData("ProtrackG1Export")]
        [InlineData("ProtrackG2Export")]
        public async Task ProtrackG1_and_G2_write_Heatdetect_txt(string exportType)
        {
            using var factory = await StartWith(new JObject { ["exportType"] = exportType, ["oncePerAlertEnabled"] = true, ["left"] = Area(2) });
            var file = Path.Combine(factory.Folder, "Heatdetect.txt");

            Assert.True(await Eventually.True(() => Exported(factory)));
            // The animal number sits between pipe separators with empty fields on each side.
            Assert.Contains("||503||", File.ReadAllText(file));
            Assert.StartsWith("LatestAlertDate|LatestAlertTime|animalnumber|alertlevel|alertduration", File.ReadAllText(file));

            // the next run sends no alert twice, yet the file it overwrites keeps the cow whose alert is still on
            await RunAgain(factory);
            Assert.Contains("||503||", File.ReadAllText(file));
        }

        [Theory]
        [InlineData("MistroExport", "BradarioDraftingExport.csv")]
        [InlineData("ProtrackG1Export", "Heatdetect.txt")]
        public async Task A_file_that_cannot_be_written_is_not_recorded_as_sent(string exportType, string fileName)
        {
            // A directory with the export's file name, made before the service starts, makes
            // writing that file fail.
            var folder = DraftingServiceFactory.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, fileName));
            using var factory = await StartWith(new JObject { ["exportType"] = exportType, ["left"] = Area(1) }, folder: folder);

            Assert.True(await Eventually.True(() => Exported(factory)));
            // The run still sets its moment, but it keeps no state, so nothing counts as sent.
            Assert.Equal(0, factory.Services.GetRequiredService<IDatabase>().GetCollection("DraftingState").Count());
        }

        [Fact]
        public async Task ProtrackG3_posts_the_draft_schedule_of_a_time_with_a_milking_session_only()
        {
            const string gate = "/drafting/api/draftschedule/";
            // Counts the posts already kept, so only posts made by this test count below.
            var before = _standIns.Kept(gate).Length;
            var configuration = new JObject
            {
                ["exportType"] = "ProtrackG3Export",
                ["left"] = Area(1),
                ["draftScheduleApiEndpoint"] = "http://localhost:5000" + gate,
            };
            // Each host gets a deep copy, because StartWith writes id and folder into the object
            // and the later edits to configuration must stay out of this run.
            using (var withoutSession = await StartWith((JObject)configuration.DeepClone()))
            {
                Assert.True(await Eventually.True(() => Exported(withoutSession)));
                // Without a time that carries a milking session, the run completes but posts
                // nothing to the gate.
                Assert.Equal(before, _standIns.Kept(gate).Length);
            }

            // Adds time 100 with session PM; copies made from here on carry it.
            configuration["times"] = new JArray(new JObject { ["timeId"] = 100, ["milkingSession"] = "PM" });
            var refusing = (JObject)configuration.DeepClone();
            // Points this copy at a path whose posts are refused.
            refusing["draftScheduleApiEndpoint"] = "http://localhost:5000/drafting/api/refused/";
            using (var refused = await StartWith(refusing))
            {
                // a schedule the gate refuses is not recorded as sent
                Assert.True(await Eventually.True(() => Exported(refused)));
                Assert.Equal(0, refused.Services.GetRequiredService<IDatabase>().GetCollection("DraftingState").Count());
            }

            // The original object is used last, so StartWith's id and folder edits land on it only
            // now.
            using var factory = await StartWith(configuration);

            Assert.True(await Eventually.True(() => _standIns.Kept(gate).Length > before));
            var posted = _standIns.Kept(gate).Last();
            Assert.Equal("Left", (string)posted["direction"]);
            Assert.Equal("PM", (string)posted["startSession"]);
            // The animals are expected in this order, each with its tag.
            Assert.Equal(new[] { 501, 502 }, posted["animals"].AsArray().Select(a => (int)a["tag"]));
        }

        [Fact]
        public async Task EvvazoGate_posts_the_cows_to_draft_to_its_address()
        {
            const string gate = "/draftingserviceExport";
            var before = _standIns.Kept(gate).Length;
            using var factory = await StartWith(new JObject { ["exportType"] = "EvvazoGateExport", ["right"] = Area(2), ["ipAddress"] = "localhost" });

            Assert.True(await Eventually.True(() => _standIns.Kept(gate).Length > before));
            // The first element of the last post must carry the CowId the test data gives for area
            // 2.
            Assert.Equal(5003, (int)_standIns.Kept(gate).Last()[0]["CowId"]);
        }

        [Fact]
        public async Task History_stays_while_the_cloud_refuses_it()
        {
            var cloud = new RefusingHistoryApiClient();
            using var factory = await StartWith(new JObject { ["exportType"] = "DummyExport", ["directions"] = new JArray(Area(1)) },
                services => services.AddSingleton<IDraftingApiClient>(cloud));

            // Waits for the refused upload; the short delay then gives the service time to finish
            // handling the failure before the history is read.
            await cloud.Refused.Task.WaitAsync(TimeSpan.FromSeconds(15));
            await Task.Delay(200);
            var history = factory.Services.GetRequiredService<IDatabase>().GetCollection("DraftingHistory");
            // The single record left is the unsent history, still holding scheduleId 10 from the
            // test data.
            Assert.Equal(10, (long)history.FindAll().Single()["scheduleId"]);
        }

        [Fact]
        public async Task An_upload_deletes_only_the_history_it_sent()
        {
            var folder = DraftingServiceFactory.NewFolder();
            // Seeds the database file before the service opens it, with one history record the
            // service did not write; disposing closes the file first.
            using (var database = new LiteDatabase($"Filename={Path.Combine(folder, "drafting.db")}"))
            {
                database.GetCollection("DraftingHistory").Insert(new BsonDocument { ["_dataVerson"] = 2 });
            }
            using var factory = await StartWith(new JObject { ["exportType"] = "DummyExport", ["directions"] = new JArray(Area(1)) }, folder: folder);
            var history = factory.Services.GetRequiredService<IDatabase>().GetCollection("DraftingHistory");

            // After the run's upload the count is back to one, so only the seeded record stays.
            Assert.True(await Eventually.True(async () => await Exported(factory) && history.Count() == 1));
            Assert.Equal(2, (int)history.FindAll().Single()["_dataVerson"]);
        }

        private class SlowDataApiClient : IDraftingApiClient
        {
            /// <summary>
            /// Calls that are not held back are forwarded to a Refit client on the local API.
            /// </summary>
            private readonly IDraftingApiClient _cloud = RestService.For<IDraftingApiClient>("http://localhost:5000");

            public TaskCompletionSource Asked { get; } = new TaskCompletionSource();
            public TaskCompletionSource Answer { get; } = new TaskCompletionSource();
            public Task<DraftingCommandDto[]> GetDraftingCommands(System.Collections.Generic.ICollection<long> scheduleIds) => _cloud.GetDraftingCommands(scheduleIds);
            public Task PostDraftingHistory(DraftingHistoriesDto histories) => _cloud.PostDraftingHistory(histories);

            /// <summary>
            /// Signals Asked on the first call, then waits until the test completes Answer, and
            /// only then fetches the data.
            /// </summary>
            public async Task<DraftingDataDto> GetDraftingData()
            {
                Asked.TrySetResult();
                await Answer.Task;
                return await _cloud.GetDraftingData();
            }
        }

        private class RefusingHistoryApiClient : IDraftingApiClient
        {
            private readonly IDraftingApiClient _cloud = RestService.For<IDraftingApiClient>("http://localhost:5000");

            public Task<DraftingCommandDto[]> GetDraftingCommands(System.Collections.Generic.ICollection<long> scheduleIds) => _cloud.GetDraftingCommands(scheduleIds);
            public Task<DraftingDataDto> GetDraftingData() => _cloud.GetDraftingData();
            public TaskCompletionSource Refused { get; } = new TaskCompletionSource();

            /// <summary>
            /// Signals and throws on every upload, so no history is ever confirmed as sent.
            /// </summary>
            public Task PostDraftingHistory(DraftingHistoriesDto histories)
            {
                Refused.TrySetResult();
                throw new HttpRequestException("refused");
            }
        }
    }
}
