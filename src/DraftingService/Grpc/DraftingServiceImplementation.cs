using System.Threading.Tasks;
using DraftingService.Grpc;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;

namespace DraftingService.Grpc
{
    public class DraftingServiceImplementation : DraftingService.DraftingServiceBase
    {
        private readonly ILogger<DraftingServiceImplementation> _logger;
        private global::DraftingService.Services.IDraftingDataService _draftingDataService;

        public DraftingServiceImplementation(ILogger<DraftingServiceImplementation> logger, global::DraftingService.Services.IDraftingDataService draftingDataService)
        {
            _logger = logger;
            _draftingDataService = draftingDataService;
        }

        public override async Task<DraftingStatusResponse> DraftingStatus(Empty request, ServerCallContext context)
        {
            return new DraftingStatusResponse()
            {
                Active = _draftingDataService != null ? true : false,
                Synchronised = _draftingDataService != null ? _draftingDataService.SyncStatus : false
            };
        }
    }
}
