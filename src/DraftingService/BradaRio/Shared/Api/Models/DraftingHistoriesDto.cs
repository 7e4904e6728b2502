namespace BradaRio.Shared.Api.Models
{
    public class DraftingHistoriesDto
    {
        /// <summary>
        /// Request body for PostDraftingHistory; it is only sent when it holds at least one entry.
        /// </summary>
        public DraftingHistoryDto[] Histories { get; set; }
    }
}
