/*
 * Tests FarmNetworkUpdateHandler. The handler matches module versions and targets known to the
 * cloud against the locally installed modules, downloads an updater and checks its MD5. It then
 * runs msiexec as found on PATH and publishes the outcome as a batch update. One test runs the
 * whole service, with an msiexec from the repository's stubs/bin folder. The others build the
 * handler through Farm with in-memory lists for the cloud and the modules and a download client
 * that always answers with the same bytes. WithPath puts a folder first on PATH for one action and
 * restores the old value afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DraftingService.Handlers;
using DraftingService.Models;
using DraftingService.Services;
using DraftingService.Utils;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using NuGet.Versioning;
using Xunit;
using static DraftingService.Handlers.FarmNetworkUpdateHandler;

namespace DraftingService.Tests
{
    [Collection("StandIns")]
    public class UpdateTests
    {
        /// <summary>
        /// This text is both the downloaded body and the input of the default MD5, so the default
        /// checksum matches the download.
        /// </summary>
        private const string Updater = "the updater";
        private readonly StandInsFixture _standIns;

        public UpdateTests(StandInsFixture standIns)
        {
            _standIns = standIns;
        }

        /// <summary>
        /// Walks up from the test binaries until it reaches the folder that holds Backend.slnx,
        /// which assumes the binaries sit somewhere below it.
        /// </summary>
        private static string RepositoryFolder()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "Backend.slnx")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        /// <summary>Runs the action with the folder first on PATH, where msiexec.exe is looked for.</summary>
        private static async Task WithPath(string folder, Func<Task> action)
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // PATH is process-wide, so it is restored in finally even when the action throws.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            try
            {
                await action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public async Task Update_is_downloaded_checked_installed_and_published()
        {
            const string path = "/bradario/private/farmnetwork/installedmodules/batchupdate";
            await _standIns.CoreService.Login("farmer", "42");
            // Payloads kept before this test are counted first, so Skip(before) below looks only
            // at payloads posted during this run.
            var before = _standIns.Kept(path).Length;
            await WithPath(Path.Combine(RepositoryFolder(), "stubs", "bin"), async () =>
            {
                using var factory = new DraftingServiceFactory();
                factory.CreateClient();
                var log = Path.Combine(factory.Folder, "DraftingService-1.1.0.log");

                // Waits until the log next to the downloaded msi records an install call with /i
                // on that file and /qn.
                Assert.True(await Eventually.True(() => File.Exists(log) && File.ReadAllText(log).Contains($"/i {Path.Combine(factory.Folder, "DraftingService-1.1.0.msi")} /qn")));
                Assert.True(await Eventually.True(() => _standIns.Kept(path).Skip(before).Count(p => p.ToJsonString() == "[{\"moduleId\":1,\"currentVersion\":\"1.0.0\"}]") >= 2));
            });
        }

        /// <summary>
        /// Returns its lists exactly as set by the test and records every batch update payload,
        /// echoing each one back.
        /// </summary>
        private class Cloud : IUpdateApiClient
        {
            public List<FarmNetworkModuleDto> Modules { get; } = new List<FarmNetworkModuleDto>
            {
                new FarmNetworkModuleDto { Id = 1, Name = "DraftingService" },
                new FarmNetworkModuleDto { Id = 2, Name = "Gate" },
            };
            public List<FarmNetworkModuleVersionDto> Versions { get; } = new List<FarmNetworkModuleVersionDto>();
            public List<FarmNetworkInstalledModuleDto> Installed { get; } = new List<FarmNetworkInstalledModuleDto>();
            public List<JArray> Published { get; } = new List<JArray>();

            /// <summary>
            /// Unless given, the checksum is the lowercase hex MD5 of Updater, which matches what
            /// Downloads serves. A dependency range adds one dependency, on module 2.
            /// </summary>
            public void Version(long moduleId, string version, string md5 = null, string dependencyRange = null)
            {
                Versions.Add(new FarmNetworkModuleVersionDto
                {
                    ModuleId = moduleId,
                    Version = NuGetVersion.Parse(version),
                    DownloadUrl = "http://cloud/updater.msi",
                    Md5Checksum = md5 ?? Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Updater))),
                    Dependencies = dependencyRange == null
                        ? new FarmNetworkModuleVersionDependencyDto[0]
                        : new[] { new FarmNetworkModuleVersionDependencyDto { ModuleId = 2, Version = VersionRange.Parse(dependencyRange) } }
                });
            }

            public Task<IEnumerable<FarmNetworkModuleDto>> GetFarmNetworkModules() => Task.FromResult<IEnumerable<FarmNetworkModuleDto>>(Modules);
            public Task<IEnumerable<FarmNetworkModuleVersionDto>> GetFarmNetworkModuleVersions() => Task.FromResult<IEnumerable<FarmNetworkModuleVersionDto>>(Versions);
            public Task<IEnumerable<FarmNetworkInstalledModuleDto>> GetFarmNetworkInstalledModules() => Task.FromResult<IEnumerable<FarmNetworkInstalledModuleDto>>(Installed);

            public Task<JArray> PostBatchUpdate(JArray payload)
            {
                Published.Add(payload);
                return Task.FromResult(payload);
            }
        }

        private class Modules : IInstalledModulesProvider
        {
            public List<(string ModuleName, NuGetVersion ModuleVersion)> Installed { get; } = new List<(string, NuGetVersion)>();
            public IEnumerable<(string ModuleName, NuGetVersion ModuleVersion)> GetInstalledModules() => Installed;
        }

        /// <summary>
        /// Every client answers every request with the Updater text; a new HttpResponseMessage
        /// defaults to status 200.
        /// </summary>
        private class Downloads : IHttpClientFactory
        {
            private class Handler : HttpMessageHandler
            {
                protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                {
                    return Task.FromResult(new HttpResponseMessage { Content = new StringContent(Updater) });
                }
            }

            public HttpClient CreateClient(string name) => new HttpClient(new Handler());
        }

        /// <summary>DraftingService 1.0.0 installed, with 1.1.0 as its target.</summary>
        private static (FarmNetworkUpdateHandler Handler, Cloud Cloud, Modules Modules) Farm(string md5 = null, string dependencyRange = null)
        {
            // Only version 1.1.0 receives the custom checksum and dependency, so only the target
            // version is affected by them.
            var cloud = new Cloud();
            cloud.Version(1, "1.0.0");
            cloud.Version(1, "1.1.0", md5, dependencyRange);
            cloud.Installed.Add(new FarmNetworkInstalledModuleDto { ModuleId = 1, CurrentVersion = NuGetVersion.Parse("1.0.0"), TargetVersion = NuGetVersion.Parse("1.1.0") });
            var modules = new Modules();
            modules.Installed.Add(("DraftingService", NuGetVersion.Parse("1.0.0")));
            // Each handler gets a fresh updater folder, so downloads from different tests do not
            // mix.
            var options = Options.Create(new DraftingServiceOptions { UpdaterFileLocation = DraftingServiceFactory.NewFolder() });
            var handler = new FarmNetworkUpdateHandler(NullLogger<FarmNetworkUpdateHandler>.Instance, cloud, modules, new Downloads(), options);
            return (handler, cloud, modules);
        }

        [Theory]
        [InlineData("dependency missing", UpdateErrors.RequiredDependencyNotInstalled)]
        [InlineData("dependency too old", UpdateErrors.RequiredDependencyVersionConflict)]
        [InlineData("already installed", UpdateErrors.InstalledVersionAlreadyEqualToTargetVersion)]
        public async Task Update_is_not_installable(string farm, UpdateErrors error)
        {
            // "[2.0.0, )" requires module 2 at version 2.0.0 or higher. In the "dependency
            // missing" case module 2 is not installed at all; in "dependency too old" its version
            // 1.0.0 is below that bound.
            var (handler, cloud, modules) = Farm(dependencyRange: farm.StartsWith("dependency") ? "[2.0.0, )" : null);
            if (farm == "dependency too old")
            {
                modules.Installed.Add(("Gate", NuGetVersion.Parse("1.0.0")));
                cloud.Version(2, "1.0.0");
                cloud.Installed.Add(new FarmNetworkInstalledModuleDto { ModuleId = 2, CurrentVersion = NuGetVersion.Parse("1.0.0"), TargetVersion = NuGetVersion.Parse("1.0.0") });
            }
            if (farm == "already installed")
            {
                // The cloud still lists current version 1.0.0, so the error comes from the local
                // version equalling the 1.1.0 target.
                modules.Installed[0] = ("DraftingService", NuGetVersion.Parse("1.1.0"));
            }

            var (installable, errors) = await handler.GetInstallableUpdates();

            Assert.Empty(installable);
            // Exactly one error must be reported, and its value must be the expected UpdateErrors
            // member.
            Assert.Equal(error, Assert.Single(errors).Value);
        }

        [Theory]
        [InlineData("0123456789abcdef0123456789abcdef", "exit 0", UpdateErrors.UpdaterChecksumMismatch)]
        [InlineData(null, "exit 1603", UpdateErrors.UpdaterUnsuccessful)]
        public async Task Failed_update_is_published_with_its_error(string md5, string msiexec, UpdateErrors error)
        {
            var (handler, cloud, _) = Farm(md5);
            var bin = DraftingServiceFactory.NewFolder();
            var installer = Path.Combine(bin, "msiexec.exe");
            // Writes a shell script named msiexec.exe that ends with the given exit command.
            // Setting Unix file modes throws on Windows, so this test needs a Unix-like system.
            File.WriteAllText(installer, "#!/bin/sh\n" + msiexec + "\n");
            File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var installed = 0;
            // HandleAsync returns the number of updates installed; both failure paths must leave
            // it at 0.
            await WithPath(bin, async () => installed = await handler.HandleAsync(CancellationToken.None));

            Assert.Equal(0, installed);
            // The failure is published as the name of the UpdateErrors member in updateStatus of
            // the first entry of the last payload.
            Assert.Equal(error.ToString(), (string)cloud.Published.Last()[0]["updateStatus"]);
        }
    }
}
