using System;
using DraftingService.Export;
using DraftingService.Shared.Export;

namespace DraftingService.Utils
{
    public static class ExportTypeHelper
    {
        /// <summary>
        /// "MistroExport" looks up DraftingService.Shared.Export.MistroExportConfiguration; a name
        /// with no such type gives null, not an exception.
        /// </summary>
        public static Type GetActualExportConfigurationType(string exportType)
        {
            return typeof(IExportConfiguration).Assembly.GetType($"DraftingService.Shared.Export.{exportType}Configuration");
        }

        /// <summary>
        /// The same rule applies in the assembly holding IBaseExport, without the suffix.
        /// </summary>
        public static Type GetActualExportType(string exportType)
        {
            return typeof(IBaseExport).Assembly.GetType($"DraftingService.Export.{exportType}");
        }
    }
}
