/*
 * Exposes the current drafting data, a change signal that carries no data, and a sync status flag.
 */
using BradaRio.Shared.Api.Models;
using System;
using System.Reactive;

namespace DraftingService.Services
{
    public interface IDraftingDataService
    {
        DraftingDataDto DraftingData { get; }
        IObservable<Unit> DraftingDataChanged { get; }

        bool SyncStatus { get; }
    }
}
