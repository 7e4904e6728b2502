/*
 * Keeps an in-memory map from configuration id to an export object built from the repository's
 * stored configurations, with each export's concrete type and instance resolved through the
 * service provider. The constructor fills the map once. Upserts must pass an eligibility check,
 * are saved, and then rebuild only that id; deletes notify the export, remove the stored
 * configuration and rebuild that id. Every rebuild ends by emitting on Refreshed so subscribers
 * can reread the exports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using DraftingService.Data;
using DraftingService.Export;
using DraftingService.Shared.Export;
using DraftingService.Utils;

namespace DraftingService.Services
{
    public class DraftingConfigurationsService : IDraftingConfigurationService
    {
        private readonly IDraftingExportsRepository _draftingExportsRepository;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Keyed by configuration Id; the interface exposes only the values.
        /// </summary>
        public IDictionary<Guid, IBaseExport> Exports { get; } = new Dictionary<Guid, IBaseExport>();
        private Subject<Unit> Refreshed { get; } = new Subject<Unit>();

        public DraftingConfigurationsService(IDraftingExportsRepository draftingExportsRepository, IServiceProvider serviceProvider)
        {
            _draftingExportsRepository = draftingExportsRepository;
            _serviceProvider = serviceProvider;
            Refresh();
        }

        IEnumerable<IBaseExport> IDraftingConfigurationService.Exports => Exports.Values;
        IObservable<Unit> IDraftingConfigurationService.Refreshed => Refreshed;

        /// <summary>
        /// Ineligible configurations are dropped silently, with no save and no Refreshed emission.
        /// </summary>
        public void UpsertConfiguration(IExportConfiguration configuration)
        {
            if (!EligibleForInsertIntoDraftingExportsRepository(configuration))
            {
                return;
            }

            _draftingExportsRepository.SaveConfiguration(configuration);
            Refresh(configuration.Id);
        }

        /// <summary>
        /// An existing id (an update) or an EvvazoGateExport always passes; otherwise at most two
        /// configurations may be stored, and with one stored the pair must be one DummyExport plus
        /// one other type. Stored entries of any type, gate exports included, count toward the
        /// limit. Example: with {DummyExport} stored, a new non-dummy passes and a second
        /// DummyExport fails; with one non-dummy stored, another non-dummy fails.
        /// </summary>
        private bool EligibleForInsertIntoDraftingExportsRepository(IExportConfiguration newConfiguration)
        {
            foreach (var configuration in _draftingExportsRepository.GetConfigurations())
            {
                if (configuration.Id == newConfiguration.Id)
                {
                    return true;
                }
            }

            var actualNewExportType = ExportTypeHelper.GetActualExportType(newConfiguration.ExportType);
            if (actualNewExportType.Name == "EvvazoGateExport")
            {
                return true;
            }

            // Check if not more than permitted
            if (_draftingExportsRepository.GetConfigurations().Count() >= 2)
            {
                return false;
            }

            if (_draftingExportsRepository.GetConfigurations().Count() == 0)
            {
                return true;
            }

            // Exactly one configuration is stored at this point.
            if (actualNewExportType.Name == "DummyExport")
            {
                foreach (var configuration in _draftingExportsRepository.GetConfigurations())
                {
                    var actualInsertedExportType = ExportTypeHelper.GetActualExportType(configuration.ExportType);
                    if (actualInsertedExportType.Name == "DummyExport")
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                foreach (var configuration in _draftingExportsRepository.GetConfigurations())
                {
                    var actualInsertedExportType = ExportTypeHelper.GetActualExportType(configuration.ExportType);
                    if (actualInsertedExportType.Name == "DummyExport")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void DeleteConfiguration(IExportConfiguration configuration)
        {
            // NotifyDelete runs before the repository delete, so the export still has its
            // configuration and map entry when it reacts.
            if (Exports.TryGetValue(configuration.Id, out var export))
            {
                export.NotifyDelete();
            }

            _draftingExportsRepository.DeleteConfiguration(configuration);
            Refresh(configuration.Id);
        }

        /// <summary>
        /// A default Guid clears the whole map, and any other id drops only that entry. Every
        /// stored configuration missing from the map is then rebuilt, so a deleted id stays gone
        /// and an upserted id gets a fresh export instance while the other exports keep theirs.
        /// </summary>
        public void Refresh(Guid guid = default)
        {
            if (guid == default)
            {
                Exports.Clear();
            }
            else
            {
                Exports.Remove(guid);
            }

            foreach (var configuration in _draftingExportsRepository.GetConfigurations().Where(c => !Exports.Keys.Contains(c.Id)))
            {
                var exportType = ExportTypeHelper.GetActualExportType(configuration.ExportType);
                // Configurations whose export type cannot be resolved are left out of the map.
                if (exportType == null)
                {
                    continue;
                }

                var export = (IBaseExport) _serviceProvider.GetService(exportType);
                export!.Configuration = configuration;
                Exports[configuration.Id] = export;
            }

            Refreshed.OnNext(Unit.Default);
        }
    }
}
