/*
 * Checks the export configuration endpoints of the DraftingService. Tests cover posting a
 * configuration, listing it with its last and next export moments, deleting it, refusing a bad
 * type or id, the limits on which configurations may be kept together, and keeping them in the
 * database when a second host opens the same folder. Configuration builds the JSON body with a
 * single direction to area 1, and Exports reads the list back through a new client. The first test
 * logs in and waits for drafting data so its export actually runs, while the others log the
 * CoreService out first.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DraftingService.Data;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraftingService.Tests
{
    [Collection("StandIns")]
    public class ExportConfigurationTests
    {
        private readonly StandInsFixture _standIns;

        public ExportConfigurationTests(StandInsFixture standIns)
        {
            _standIns = standIns;
        }

        private static string Configuration(string exportType, Guid id, string folder = "/tmp")
        {
            // The folder defaults to a fixed path; tests that let the export run pass the
            // factory's own folder instead.
            return new JObject { ["exportType"] = exportType, ["id"] = id, ["exportFolder"] = folder, ["directions"] = new JArray(new JObject { ["areaId"] = 1 }) }.ToString();
        }

        private static async Task<JArray> Exports(DraftingServiceFactory factory)
        {
            return JArray.Parse(await factory.CreateClient().GetStringAsync("/api/drafting/exports"));
        }

        [Fact]
        public async Task Configuration_is_posted_listed_with_its_moments_and_deleted()
        {
            await _standIns.CoreService.Login("farmer", "42");
            using var factory = new DraftingServiceFactory();
            var client = factory.CreateClient();
            // Waits until the drafting data is served before posting, so the first run below has
            // data to work on.
            Assert.True(await Eventually.True(async () => (await client.GetAsync("/api/drafting/areas")).IsSuccessStatusCode));
            var id = Guid.NewGuid();

            var posted = await factory.PostJson("/api/drafting/exports/configurations", Configuration("DummyExport", id, factory.Folder));
            // The first run counts as done once lastExportMoment has become a date; before that it
            // holds some other token type.
            Assert.True(await Eventually.True(async () => (await Exports(factory)).Single()["lastExportMoment"].Type == JTokenType.Date));
            var export = (await Exports(factory)).Single();
            // Reads the service's own database to confirm that the run left a state record under
            // the configuration's id.
            var state = factory.Services.GetRequiredService<IDatabase>().GetCollection("DraftingState");
            Assert.NotNull(state.FindById(id));
            var deleted = await client.DeleteAsync($"/api/drafting/exports/configurations/{id}");
            // The first delete returns 200 and empties the state collection; the second finds
            // nothing and returns 404.
            var deletedAgain = await client.DeleteAsync($"/api/drafting/exports/configurations/{id}");

            Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
            Assert.Equal(factory.Folder, (string)export["configuration"]["exportFolder"]);
            // The next moment is the last one plus five minutes: a run at 12:00 on the factory
            // clock gives 12:05.
            Assert.Equal(export["lastExportMoment"].ToObject<DateTimeOffset>().AddMinutes(5), export["nextExportMoment"].ToObject<DateTimeOffset>());
            Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
            Assert.Equal(0, state.Count());
            Assert.Equal(HttpStatusCode.NotFound, deletedAgain.StatusCode);
            Assert.Empty(await Exports(factory));
        }

        [Fact]
        public async Task Unknown_export_type_and_empty_id_are_unprocessable()
        {
            using var factory = new DraftingServiceFactory();

            var unknown = await factory.PostJson("/api/drafting/exports/configurations", Configuration("PaperExport", Guid.NewGuid()));
            // Guid.Empty is refused just like an unknown export type: both give 422 and nothing is
            // listed.
            var emptyId = await factory.PostJson("/api/drafting/exports/configurations", Configuration("DummyExport", Guid.Empty));

            Assert.Equal(HttpStatusCode.UnprocessableEntity, unknown.StatusCode);
            Assert.Equal(HttpStatusCode.UnprocessableEntity, emptyId.StatusCode);
            Assert.Empty(await Exports(factory));
        }

        [Fact]
        public async Task At_most_two_configurations_one_of_them_a_DummyExport_besides_EvvazoGate()
        {
            await _standIns.CoreService.Logout();
            using var factory = new DraftingServiceFactory();
            var mistro = Guid.NewGuid();
            var evvazo = Guid.NewGuid();
            // Posts a configuration and returns the export types now listed, sorted, so each step
            // shows whether the post was kept.
            async Task<string[]> Post(string exportType, Guid id, string folder = "/tmp")
            {
                await factory.PostJson("/api/drafting/exports/configurations", Configuration(exportType, id, folder));
                return (await Exports(factory)).Select(e => (string)e["configuration"]["exportType"]).OrderBy(t => t).ToArray();
            }

            Assert.Equal(new[] { "MistroExport" }, await Post("MistroExport", mistro));
            // Traced through the steps: with MistroExport kept, ODonnelExport is not added;
            // DummyExport is added as the second; ProtrackG1Export is dropped because two are
            // already kept; EvvazoGateExport is still added, giving three.
            Assert.Equal(new[] { "MistroExport" }, await Post("ODonnelExport", Guid.NewGuid()));
            Assert.Equal(new[] { "DummyExport", "MistroExport" }, await Post("DummyExport", Guid.NewGuid()));
            Assert.Equal(new[] { "DummyExport", "MistroExport" }, await Post("ProtrackG1Export", Guid.NewGuid()));
            Assert.Equal(new[] { "DummyExport", "EvvazoGateExport", "MistroExport" }, await Post("EvvazoGateExport", evvazo));
            // Posting an existing id updates that configuration instead of counting as a new one,
            // which the changed folder shows.
            await Post("MistroExport", mistro, "/tmp/changed");
            Assert.Equal("/tmp/changed", (string)(await Exports(factory)).Single(e => (string)e["configuration"]["id"] == mistro.ToString())["configuration"]["exportFolder"]);

            await factory.CreateClient().DeleteAsync($"/api/drafting/exports/configurations/{mistro}");
            await factory.CreateClient().DeleteAsync($"/api/drafting/exports/configurations/{evvazo}");
            // With the other two deleted, a second DummyExport under a new id still leaves a
            // single DummyExport entry.
            Assert.Equal(new[] { "DummyExport" }, await Post("DummyExport", Guid.NewGuid()));
        }

        [Fact]
        public async Task Configurations_are_kept_across_a_restart()
        {
            await _standIns.CoreService.Logout();
            var id = Guid.NewGuid();
            string folder;
            // The first host is disposed when this block ends, before a second one opens the same
            // folder and database file.
            using (var factory = new DraftingServiceFactory())
            {
                folder = factory.Folder;
                await factory.PostJson("/api/drafting/exports/configurations", Configuration("ProtrackG2Export", id));
            }

            // Passing the saved folder makes the new host open the same drafting.db.
            using var restarted = new DraftingServiceFactory(folder);
            var export = (await Exports(restarted)).Single();

            Assert.Equal(id.ToString(), (string)export["configuration"]["id"]);
            Assert.Equal("ProtrackG2Export", (string)export["configuration"]["exportType"]);
        }
    }
}
