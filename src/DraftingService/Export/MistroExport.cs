/*
 * Binds the shared CSV export base to its own configuration type and adds nothing else. The file
 * name, carry-over and writing all follow the base class, and the constructor only forwards its
 * services with a logger typed for this class.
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
    public class MistroExport : MistroAndODonnelBaseExport<MistroExportConfiguration>
    {
        public MistroExport(IDraftingDataService draftingDataService, IDateTimeOffsetProvider dateTimeOffsetProvider, ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options, 
            IDatabase database, ILogger<MistroExport> logger) : 
            base(draftingDataService, dateTimeOffsetProvider, scopedMediatorProxy, options, database, logger)
        {
        }
    }
}
