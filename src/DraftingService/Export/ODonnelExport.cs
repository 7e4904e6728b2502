/*
 * Pairs the shared CSV export base with its own configuration type and adds no behaviour. The
 * constructor passes every service through unchanged with a class-specific logger, so the file
 * name, once-per-alert carry-over and row format come from the base.
 */
using BradaRio.Shared.Api.Models;
using DraftingService.Shared.Export;
using DraftingService.Services;
using BradaRio.Shared.Commands;
using Microsoft.Extensions.Options;
using DraftingService.Utils;
using Microsoft.Extensions.Logging;
using DraftingService.Data;
using BradaRio.Shared.Utils;
using LiteDB;

namespace DraftingService.Export
{
    public class ODonnelExport : MistroAndODonnelBaseExport<ODonnelExportConfiguration>
    {
        public ODonnelExport(IDraftingDataService draftingDataService, IDateTimeOffsetProvider dateTimeOffsetProvider, ScopedMediatorProxy scopedMediatorProxy, IOptions<DraftingServiceOptions> options,
            IDatabase database, ILogger<ODonnelExport> logger) : 
            base(draftingDataService, dateTimeOffsetProvider, scopedMediatorProxy, options, database, logger)
            
        {
        }
    }
}
