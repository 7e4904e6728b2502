/*
 * Checks which farm network modules on this machine have a server-assigned target version and
 * verifies that installing it keeps every module's dependency ranges satisfied. It then downloads
 * each MSI updater, checks its MD5 and runs it silently with msiexec. HandleAsync drives the run:
 * it publishes current versions, asks GetInstallableUpdates for the candidates, installs them one
 * at a time and publishes again if anything succeeded or failed. Server modules, installed-module
 * records and version records are each fetched once and cached on the instance, while the local
 * installed list stays cached until HandleAsync clears it after installing. Per-module failures
 * collect in Errors, which the install loop and the publish step share.
 */
using DraftingService.Models;
using DraftingService.Services;
using DraftingService.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DraftingService.Handlers
{
    public class FarmNetworkUpdateHandler
    {
        /// <summary>
        /// Each value is stored per module name in Errors and sent by its name in the updateStatus
        /// field of the published payload.
        /// </summary>
        public enum UpdateErrors
        {
            NoError, //No Error - duh
            UnknownModuleName, //The ModuleName wasn't known
            InstalledModuleMissingOnServer, //A module was installed but was not known by the server
            InvalidModuleDataField, //A ModuleDataField was invalid
            InstalledVersionAlreadyEqualToTargetVersion, //The installed version is already equal to the target version
            MissingVersionInformation, //We didn't get the version information for one or more modules
            RequiredDependencyNotInstalled, //A required dependency was not installed
            RequiredDependencyVersionConflict, //A required dependency had the wrong version
            UpdaterChecksumMismatch, //The checksum of the updater did not match
            UpdaterTimeout, //The updater has timed out
            UpdaterUnsuccessful, //The updater was not successful
            DownloadError, //Generic download error
        }

        private readonly IUpdateApiClient _updateApiClient;
        private readonly IInstalledModulesProvider _installedModulesProvider;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IOptions<DraftingServiceOptions> _draftingServiceOptions;
        private readonly ILogger<FarmNetworkUpdateHandler> _logger;

        /// <summary>
        /// Server data caches filled on first use by the getters at the end of the class; because
        /// they use ??=, a null result leaves the field null and the next call asks the server
        /// again.
        /// </summary>
        private IEnumerable<FarmNetworkModuleDto> _modules;
        private IEnumerable<FarmNetworkInstalledModuleDto> _installedModules;
        private IEnumerable<FarmNetworkModuleVersionDto> _versions;
        /// <summary>
        /// Local (name, version) pairs from the provider; set back to null after installs so later
        /// reads pick up the new versions.
        /// </summary>
        private IEnumerable<(string ModuleName, NuGetVersion Version)> _currentlyInstalledModules;

        /// <summary>
        /// Keyed by module name; GetInstallableUpdates adds its findings, the install loop
        /// overwrites an entry by indexer when a download, checksum or msiexec run fails, and
        /// publishing reads it.
        /// </summary>
        public IDictionary<string, UpdateErrors> Errors { get; } = new Dictionary<string, UpdateErrors>();



        public FarmNetworkUpdateHandler(ILogger<FarmNetworkUpdateHandler> logger, IUpdateApiClient updateApiClient, IInstalledModulesProvider installedModulesProvider, IHttpClientFactory httpClientFactory, IOptions<DraftingServiceOptions> draftingServiceOptions)
        {
            _logger = logger;
            _updateApiClient = updateApiClient;
            _installedModulesProvider = installedModulesProvider;
            _httpClientFactory = httpClientFactory;
            _draftingServiceOptions = draftingServiceOptions;
        }

        // ReSharper disable once MemberCanBePrivate.Global
        public async Task PublishCurrentVersionInformationAsync()
        {
            // One JSON object per installed module that the server knows, carrying moduleId,
            // currentVersion and, only when Errors has an entry for that name, updateStatus.
            var payload = new Newtonsoft.Json.Linq.JArray();
            var serverModules = await GetServerFarmNetworkModulesAsync();

            foreach (var installedModule in CurrentlyInstalledModules)
            {
                var module = serverModules.FirstOrDefault(sm => sm.Name == installedModule.ModuleName);
                // Modules installed locally but absent from the server list are left out of the
                // payload.
                if (module == null) continue;
                var jToken = new Newtonsoft.Json.Linq.JObject();

                jToken["moduleId"] = module.Id;
                jToken["currentVersion"] = installedModule.Version.ToString();

                if (Errors.ContainsKey(installedModule.ModuleName))
                {
                    jToken["updateStatus"] = Errors[installedModule.ModuleName].ToString();
                }

                payload.Add(jToken);

            }

            // The whole batch goes out in one call, even when the array is empty.
            await _updateApiClient.PostBatchUpdate(payload);
        }

        // ReSharper disable once MethodTooLong
        public async Task<int> HandleAsync(CancellationToken token)
        {
            var successfullyInstalledUpdates = 0;

            _logger.LogInformation("Pubishing current version information");
            // Runs before GetInstallableUpdates, so the server first sees the versions as they
            // were before any install.
            await PublishCurrentVersionInformationAsync();

            _logger.LogInformation("Start handling updates");
            // newErrors is only counted for the log here; GetInstallableUpdates has already copied
            // it into Errors.
            var (installableUpdates, newErrors) = await GetInstallableUpdates();
            _logger.LogInformation($"Found {installableUpdates.Count} updatable modules");
            _logger.LogInformation($"{newErrors.Count} updatable modules have errors at the moment");

            foreach (var updatable in installableUpdates)
            {
                // Cancellation is checked between modules; a running msiexec is handled by the
                // linked token below.
                token.ThrowIfCancellationRequested();

                // CheckCompatibility already required a version record for this exact target, so
                // the lookup finds it; were it null, the DownloadUrl read inside the try below
                // would end in the DownloadError branch.
                var versionInfo = await GetModuleVersion(updatable.Installed.TargetVersion, updatable.Module);


                // File names embed module and target version, e.g. Foo-2.1.0.msi with log
                // Foo-2.1.0.log, both under UpdaterFileLocation; File.Create overwrites an
                // existing file of that name.
                var msiPath = Path.Combine(_draftingServiceOptions.Value.UpdaterFileLocation,
                    $"{updatable.Module.Name}-{updatable.Installed.TargetVersion}.msi");

                var logPath = Path.Combine(_draftingServiceOptions.Value.UpdaterFileLocation, $"{updatable.Module.Name}-{updatable.Installed.TargetVersion}.log");
                _logger.LogInformation(
                    $"Start downloading updater for module {updatable.Module.Name} of version {updatable.Installed.TargetVersion}");
                
                using (var client = _httpClientFactory.CreateClient())
                {
                    try
                    {
                        var stream = await client.GetStreamAsync(versionInfo.DownloadUrl);
                        using (var fileStream = File.Create(msiPath))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }
                    catch
                    {
                        // continue skips the install for this module only; the loop goes on with
                        // the next one.
                        Errors[updatable.Module.Name] = UpdateErrors.DownloadError;
                        _logger.LogWarning("Unable to download updater for module " + updatable.Module.Name);
                        continue;
                    }
                    using (var csp = MD5.Create())
                    using (var fs = File.OpenRead(msiPath))
                    {
                        // Hashes the file as written to disk, so a truncated copy also fails the
                        // check.
                        var actualHash = csp.ComputeHash(fs);
                        // Bytes 0xAB,0x01 give "AB-01", then "ab01"; the string comparison is
                        // case-sensitive, so Md5Checksum must be lowercase hex without separators
                        // to match.
                        var hashString = BitConverter.ToString(actualHash).Replace("-", "")
                            .ToLowerInvariant();
                        if (hashString != versionInfo.Md5Checksum)
                        {
                            Errors[updatable.Module.Name] = UpdateErrors.UpdaterChecksumMismatch;
                            _logger.LogWarning("Checksum of updater for module " + updatable.Module.Name +
                                               " does not match");
                            continue;
                        }
                    }
                }


                _logger.LogInformation("Download completed, starting update");

                // msiexec /i installs the package, /qn shows no UI, ALLUSERS=1 requests a
                // per-machine install and /L*vx writes a verbose log with extra debug data to
                // logPath.
                var startinfo = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{msiPath}\" /qn ALLUSERS=1 /L*vx \"{logPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WindowStyle = ProcessWindowStyle.Hidden

                };

                // These using declarations are scoped to the loop body, so the process, timer
                // source and registration are disposed before the next module starts.
                using var process = Process.Start(startinfo);
                using var cts = new CancellationTokenSource();
                // Each updater gets 15 minutes; the registration below links the caller's token,
                // so either a timeout or caller cancellation cancels the wait.
                cts.CancelAfter(TimeSpan.FromMinutes(15));
                using var registration = token.Register(() => cts.Cancel()); //Cancel if main cancellation token is cancelled
                
                
                try
                {
                    // A cancelled wait throws instead of returning; the catch swallows it so
                    // HasExited below decides the outcome.
                    await process.WaitForExitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // timed out or cancelled: the process has not exited, handled below
                }

                if (process.HasExited)
                {
                    // Only exit code 0 counts as success; every other msiexec code, including ones
                    // that ask for a reboot, is recorded as UpdaterUnsuccessful.
                    if (process.ExitCode == 0)
                    {
                        _logger.LogInformation("Update complete");
                        successfullyInstalledUpdates += 1;
                    }
                    else
                    {
                        _logger.LogWarning($"Update exited not successful, exitcode was {process.ExitCode}");
                        Errors[updatable.Module.Name] = UpdateErrors.UpdaterUnsuccessful;
                    }
                }
                else
                {
                    _logger.LogWarning("Update timed out");
                    Errors[updatable.Module.Name] = UpdateErrors.UpdaterTimeout;
                    // When the caller cancelled, the process is left running and the run stops at
                    // the next cancellation check; on a plain timeout the whole process tree is
                    // killed.
                    if (!token.IsCancellationRequested)
                    {
                        process.Kill(true);
                    }
                }
            }

            // Throws before the summary and the second publish, so a cancelled run reports nothing
            // further to the server.
            token.ThrowIfCancellationRequested();

            _logger.LogInformation("Handling updates completed");
            foreach (var err in Errors)
            {
                _logger.LogWarning($"Error for module {err.Key} was {err.Value}");
            }
            //Invalidate InstalledModules cache since we could have updated some
            _currentlyInstalledModules = null;
            
            // Republishes only when something was installed or failed; server modules come from
            // the same cache, while installed versions are read again from the provider.
            if (Errors.Count > 0 || successfullyInstalledUpdates > 0)
            {
                _logger.LogInformation("Pubishing updated version information");
                await PublishCurrentVersionInformationAsync();
            }

            return successfullyInstalledUpdates;
        }

        public async Task<(List<(FarmNetworkInstalledModuleDto Installed, FarmNetworkModuleDto Module)> installableUpdates, Dictionary<string, UpdateErrors> newErrors)> GetInstallableUpdates()
        {
            var newErrors = new Dictionary<string, UpdateErrors>();
            var serverModules = await GetServerFarmNetworkModulesAsync();
            var serverModulesNotInstalled = (await GetServerFarmNetworkInstalledModulesAsync()).ToList();

            // Each Do lambda writes a provisional error keyed by module name; modules that get
            // past the next Join have that entry overwritten later, so the entry left over names
            // the stage where a module dropped out: unknown to the server, or no installed-module
            // record on the server.
            var installableUpdates = await CurrentlyInstalledModules
                .Do(x => newErrors[x.ModuleName] = UpdateErrors.UnknownModuleName, true)
                .Join(serverModules, x => x.ModuleName, x => x.Name, (x, module) => (module, x.Version))
                .Do(x => newErrors[x.module.Name] = UpdateErrors.InstalledModuleMissingOnServer, true)
                .Join(await GetServerFarmNetworkInstalledModulesAsync(), x => x.module.Id, x => x.ModuleId, (x, moduleOnServer) => (moduleOnServer, x.Version, x.module))
                .Do(x => serverModulesNotInstalled.Remove(x.moduleOnServer), true)
                .GroupBy(_ => Unit.Default, x => x)
                .Select(x => x.ToList())
                .Do(list =>
                {
                    // Appended entries carry a null local version, so they never equal the target
                    // below and go straight to the compatibility check as new installs.
                    list.AddRange(serverModulesNotInstalled
                        .Join(serverModules, x => x.ModuleId, x => x.Id, (moduleOnServer, module) =>
                            (moduleOnServer, null as NuGetVersion,
                                module)));
                }, true)
                .SelectMany(x=>x)
                .ToAsyncEnumerable()
                .WhereAwait(async x =>
                {
                    // Server reports current equal to target, or sets no target: nothing to do,
                    // and the NoError marker replaces any provisional error.
                    if (x.moduleOnServer.CurrentVersion == x.moduleOnServer.TargetVersion || x.moduleOnServer.TargetVersion == null)
                    {
                        newErrors[x.module.Name] = UpdateErrors.NoError;
                        return false;
                    }

                    // The machine already runs the target while the server's current version
                    // differs, e.g. local 2.1.0, server current 2.0.0, target 2.1.0.
                    if (x.Version == x.moduleOnServer.TargetVersion)
                    {
                        newErrors[x.module.Name] = UpdateErrors.InstalledVersionAlreadyEqualToTargetVersion;
                        return false;
                    }

                    // Checks dependencies as they would be after this single update, with every
                    // other module at its installed version.
                    var error = await CheckCompatibility(x.module.Name, x.moduleOnServer.TargetVersion);

                    if (error != UpdateErrors.NoError)
                    {
                        newErrors[x.module.Name] = error;
                        return false;
                    }

                    newErrors[x.module.Name] = UpdateErrors.NoError; //No error, we know for sure we can install the update

                    return true;
                })
                .Select(x => (x.moduleOnServer, x.module)).ToListAsync();


            // NoError markers are dropped here, so only real problems reach Errors and the
            // returned dictionary.
            newErrors = newErrors.Where(x => x.Value != UpdateErrors.NoError).ToDictionary(x => x.Key, x => x.Value);

            foreach (var item in newErrors)
            {
                //Add items directly to the Errors dictionary
                Errors.Add(item);
            }

            //We now have all installable updates;
            return (installableUpdates, newErrors);
        }

        
        /// <summary>
        /// Resolves a name to the server's installed-module record through the module id; returns
        /// null with a warning when either the module or its record is missing.
        /// </summary>
        private async Task<FarmNetworkInstalledModuleDto> GetInstalledModuleForModuleName(string moduleName)
        {
            var module = await GetModuleForModuleName(moduleName);

            if (module == null)
            {
                return null;
            }

            var installedModule = (await GetServerFarmNetworkInstalledModulesAsync()).FirstOrDefault(m => m.ModuleId == module.Id);
            if (installedModule == null)
            {
                _logger.LogWarning("This applicationId has no entry for module with name " + moduleName + " on the server");
                return null;
            }

            return installedModule;
        }

        /// <summary>
        /// Exact, case-sensitive name match against the cached server modules; returns null with a
        /// warning when absent.
        /// </summary>
        private async Task<FarmNetworkModuleDto> GetModuleForModuleName(string moduleName)
        {
            var module = (await GetServerFarmNetworkModulesAsync()).FirstOrDefault(m => m.Name == moduleName);
            if (module == null)
            {
                _logger.LogWarning("Installed module with name " + moduleName + " is not found on the server");
                return null;
            }

            return module;
        }

        private async Task<UpdateErrors> CheckCompatibility(string moduleName, NuGetVersion targetVersion)
        {
            // Maps module id to the version each module would have and that version's dependency
            // list.
            var state =
                new Dictionary<long, (NuGetVersion version, IEnumerable<FarmNetworkModuleVersionDependencyDto> dependencies)>();
            // The candidate is appended last, so when it is already installed its entry replaces
            // the installed version under the same module id; e.g. installed Foo 1.0 then
            // candidate Foo 2.0 leaves Foo at 2.0 in state.
            foreach (var currentInstalledModule in CurrentlyInstalledModules.Concat(Enumerable.Repeat((ModuleName: moduleName, Version: targetVersion), 1)))
            {
                var module = await GetModuleForModuleName(currentInstalledModule.ModuleName);
                if (module == null)
                {
                    // Any locally installed module unknown to the server fails this check for
                    // every candidate, not just its own.
                    return UpdateErrors.UnknownModuleName;
                }

                var currentVersionInfo = await GetModuleVersion(currentInstalledModule.Version, module);
                if (currentVersionInfo == null)
                {
                    return UpdateErrors.MissingVersionInformation;
                }

                state[currentVersionInfo.ModuleId] = (currentVersionInfo.Version, currentVersionInfo.Dependencies);

            }

            // Every module's dependencies are checked, not only the candidate's, so a candidate
            // that falls outside another module's required range is rejected too.
            foreach (var states in state)
            {
                foreach (var dependency in states.Value.dependencies)
                {
                    if (!state.ContainsKey(dependency.ModuleId))
                    {
                        return UpdateErrors.RequiredDependencyNotInstalled;
                    }

                    // Satisfies tests the version in state against the dependency's range; with a
                    // range of [1.2.0, 2.0.0), 1.5.0 passes and 2.0.0 fails.
                    if (!dependency.Version.Satisfies(state[dependency.ModuleId].version))
                    {
                        return UpdateErrors.RequiredDependencyVersionConflict;
                    }
                }
            }


            return UpdateErrors.NoError;
        }

        /// <summary>
        /// Looks up the server's version record by module id and exact version; returns null when
        /// there is no such record.
        /// </summary>
        private async Task<FarmNetworkModuleVersionDto> GetModuleVersion(NuGetVersion version, FarmNetworkModuleDto module)
        {
            var versions = await GetServerFarmNetworkModuleVersionsAsync();
            return versions.FirstOrDefault(x => x.ModuleId == module.Id && x.Version == version);
        }


        /// <summary>
        /// Fills from the provider on first read; a null from the provider is requested again on
        /// the next read.
        /// </summary>
        private IEnumerable<(string ModuleName, NuGetVersion Version)> CurrentlyInstalledModules => _currentlyInstalledModules ??= _installedModulesProvider.GetInstalledModules();

        /// <summary>
        /// Compares names with string equality, so ordinal and case-sensitive, hashing them with
        /// the string's own hash code.
        /// </summary>
        private class ModuleNameComparer : IEqualityComparer<string>
        {

            public bool Equals(string x, string y)
            {
                return x == y;
            }

            // ReSharper disable once SuggestBaseTypeForParameter
            public int GetHashCode(string obj)
            {
                return obj.GetHashCode();
            }
        }

        /*
         * Caching for the functions below
         */
        private async Task<IEnumerable<FarmNetworkModuleDto>> GetServerFarmNetworkModulesAsync() => _modules ??= await _updateApiClient.GetFarmNetworkModules();
        /// <summary>
        /// Each getter fetches once per instance and nothing resets these caches, so both publishes
        /// and every lookup in one run see the same server state.
        /// </summary>
        private async Task<IEnumerable<FarmNetworkInstalledModuleDto>> GetServerFarmNetworkInstalledModulesAsync() => _installedModules ??= await _updateApiClient.GetFarmNetworkInstalledModules();
        private async Task<IEnumerable<FarmNetworkModuleVersionDto>> GetServerFarmNetworkModuleVersionsAsync() => _versions ??= await _updateApiClient.GetFarmNetworkModuleVersions();
    }
}
