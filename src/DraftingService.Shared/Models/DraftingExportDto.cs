/*
 * Pairs an export configuration, held by its non-generic interface, with optional last and next
 * export moments, both null by default.
 */
using DraftingService.Shared.Export;
using System;

namespace DraftingService.Shared.Models
{
    public class DraftingExportDto
    {
        public DateTimeOffset? LastExportMoment { get; set; } = null;
        public DateTimeOffset? NextExportMoment { get; set; } = null;

        public IExportConfiguration Configuration { get; set; }
    }
}
