/*
 * Holds the configured exports and lets callers add, replace or remove configurations. Refreshed
 * is an observable of Unit, so its subscribers receive a bare signal rather than data.
 */
using DraftingService.Export;
using DraftingService.Shared.Export;
using System;
using System.Collections.Generic;
using System.Reactive;

namespace DraftingService.Services
{
    public interface IDraftingConfigurationService
    {
        IObservable<Unit> Refreshed { get; }

        IEnumerable<IBaseExport> Exports { get; }

        void Refresh(Guid guid = default);

        void UpsertConfiguration(IExportConfiguration configuration);

        void DeleteConfiguration(IExportConfiguration configuration);
    }
}
