/*
 * Contract for one scheduled export: its configuration, when it last ran, and the next moment
 * together with the time ID to pass to Export once that moment is due.
 */
using DraftingService.Shared.Export;
using System;
using System.Threading.Tasks;

namespace DraftingService.Export
{
    public interface IBaseExport
    {
        IExportConfiguration Configuration { get; set; }

        DateTimeOffset? LastExportMoment { get; }

        (DateTimeOffset nextMoment, long timeId)? NextExportMoment { get; }

        Task Export(long timeId);

        void NotifyDelete();
    }
}
