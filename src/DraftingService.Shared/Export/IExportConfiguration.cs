/*
 * Non-generic contract exposing an export configuration's id and type name.
 */
using System;

namespace DraftingService.Shared.Export {

    public interface IExportConfiguration {

        Guid Id { get; }
        string ExportType { get; }
    }
}
