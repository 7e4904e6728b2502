/*
 * Specializes the legacy base export for its own configuration type. The constructor forwards
 * every service unchanged and passes a logger typed for this class, so all export behaviour comes
 * from the base class.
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
    public class ProtrackG1Export : ProtrackLegacyBaseExport<ProtrackG1ExportConfiguration>
    {
        public ProtrackG1Export(IDraftingDataService draftingDataService, IDateTimeOffsetProvider dateTimeOffsetProvider, ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options, 
            IDatabase database, ILogger<ProtrackG1Export> logger) : 
            base(draftingDataService, dateTimeOffsetProvider, scopedMediatorProxy, options, database, logger)
        {
        }
    }
}
