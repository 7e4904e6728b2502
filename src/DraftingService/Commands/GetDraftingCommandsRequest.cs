/*
 * MediatR request and handler for fetching drafting commands. The handler passes the request's
 * ScheduleIds straight to the injected drafting API client and returns the array it gets back
 * unchanged.
 */
using DraftingService.Utils;
using BradaRio.Shared.Api.Models;
using MediatR;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DraftingService.Commands
{
    public class GetDraftingCommandsRequest : IRequest<DraftingCommandDto[]>
    {
        /// <summary>
        /// Forwarded to the API client as is; the handler neither checks, filters nor removes
        /// duplicates from it.
        /// </summary>
        public ICollection<long> ScheduleIds { get; set; }
    }

    public class GetDraftingCommandsRequestHandler : IRequestHandler<GetDraftingCommandsRequest, DraftingCommandDto[]>
    {
        private readonly IDraftingApiClient _draftingApiClient;

        public GetDraftingCommandsRequestHandler(IDraftingApiClient draftingApiClient)
        {
            _draftingApiClient = draftingApiClient;
        }

        public async Task<DraftingCommandDto[]> Handle(GetDraftingCommandsRequest request, CancellationToken cancellationToken)
        {
            return await _draftingApiClient.GetDraftingCommands(request.ScheduleIds).ConfigureAwait(false);
        }
    }
}
