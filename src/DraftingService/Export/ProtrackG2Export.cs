/*
 * Specializes the legacy base export for a second configuration type. The constructor hands every
 * service straight to the base with a logger typed for this class, and all export behaviour stays
 * in the base class.
 */
using BradaRio.Shared.Api.Models;
using BradaRio.Shared.Commands;
using DraftingService.Data;
using DraftingService.Services;
using DraftingService.Shared.Export;
using DraftingService.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DraftingService.Export
{
    public class ProtrackG2Export : ProtrackLegacyBaseExport<ProtrackG2ExportConfiguration>
    {
        public ProtrackG2Export(IDraftingDataService draftingDataService, IDateTimeOffsetProvider dateTimeOffsetProvider, ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options,
               IDatabase database, ILogger<ProtrackG2Export> logger) :
            base(draftingDataService, dateTimeOffsetProvider, scopedMediatorProxy, options, database, logger)
        {
        }
    }
}
