/*
 * MediatR request with no parameters and its handler, which returns the drafting data DTO from the
 * drafting API client. Because the request carries nothing, every send makes the same call.
 */
using DraftingService.Utils;
using BradaRio.Shared.Api.Models;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace DraftingService.Commands
{
    public class GetDraftingDataRequest : IRequest<DraftingDataDto>
    {
    }

    public class GetDraftingDataRequestHandler : IRequestHandler<GetDraftingDataRequest, DraftingDataDto>
    {
        private readonly IDraftingApiClient _draftingApiClient;

        public GetDraftingDataRequestHandler(IDraftingApiClient draftingApiClient)
        {
            _draftingApiClient = draftingApiClient;
        }

        public async Task<DraftingDataDto> Handle(GetDraftingDataRequest request, CancellationToken cancellationToken)
        {
            // The call is awaited, so API client failures reach the sender of the request.
            return await _draftingApiClient.GetDraftingData().ConfigureAwait(false);
        }
    }
}
