/*
 * MediatR notification that carries a JSON array and a handler that forwards it to the update API
 * client's batch update. Because it is an INotification, publishing it reaches every registered
 * handler and returns no result to the publisher.
 */
using DraftingService.Utils;
using MediatR;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DraftingService.Commands
{
    public class PostBatchUpdateNotification : INotification
    {
        /// <summary>
        /// Leaves Payload null until it is set; the handler forwards whatever Payload holds, null
        /// included.
        /// </summary>
        public PostBatchUpdateNotification()
        {
        }

        public PostBatchUpdateNotification(JArray payload)
        {
            Payload = payload;
        }

        public JArray Payload { get; set; }
    }

    public class PostBatchUpdateNotificationHandler : INotificationHandler<PostBatchUpdateNotification>
    {
        private readonly IUpdateApiClient _farmNetworkApiClient;

        public PostBatchUpdateNotificationHandler(IUpdateApiClient farmNetworkApiClient)
        {
            _farmNetworkApiClient = farmNetworkApiClient;
        }

        public async Task Handle(PostBatchUpdateNotification notification, CancellationToken cancellationToken)
        {
            await _farmNetworkApiClient.PostBatchUpdate(notification.Payload).ConfigureAwait(false);
        }
    }
}
