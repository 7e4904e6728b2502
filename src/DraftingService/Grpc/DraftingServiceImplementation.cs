/*
 * Answers the gRPC drafting status call from the injected data service. The service counts as
 * active when that service is present and as synchronised when it also reports SyncStatus.
 */
using System.Threading.Tasks;
using DraftingService.Services;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;

namespace DraftingService.Grpc
{
    public class DraftingServiceImplementation : DraftingService.DraftingServiceBase
    {
        private readonly ILogger<DraftingServiceImplementation> _logger;
        private IDraftingDataService _draftingDataService;

        public DraftingServiceImplementation(ILogger<DraftingServiceImplementation> logger, IDraftingDataService draftingDataService)
        {
            _logger = logger;
            _draftingDataService = draftingDataService;
        }

        /// <summary>
        /// Contains no await, so it completes synchronously. Synchronised can only be true when
        /// Active is true, because it first requires a non-null data service and then SyncStatus.
        /// </summary>
        public override async Task<DraftingStatusResponse> DraftingStatus(Empty request, ServerCallContext context)
        {
            return new DraftingStatusResponse()
            {
                Active = _draftingDataService != null,
                Synchronised = _draftingDataService != null && _draftingDataService.SyncStatus
            };
        }
    }
}
