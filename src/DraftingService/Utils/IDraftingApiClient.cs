/*
 * Refit interface for the drafting endpoints, all sending Api-Version 1. It fetches commands for
 * given schedule ids, fetches drafting data and posts history.
 */
using Refit;
using BradaRio.Shared.Api.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraftingService.Utils {
    public interface IDraftingApiClient {
        [Get("/bradario/private/drafting/commands")]
        [Headers("Api-Version: 1")]
        Task<DraftingCommandDto[]> GetDraftingCommands([Query(CollectionFormat.Multi)] ICollection<long> scheduleIds);

        [Get("/bradario/private/drafting/data")]
        [Headers("Api-Version: 1")]
        Task<DraftingDataDto> GetDraftingData();

        [Post("/bradario/private/drafting/history")]
        [Headers("Api-Version: 1")]
        Task PostDraftingHistory(DraftingHistoriesDto histories);
    }
}
