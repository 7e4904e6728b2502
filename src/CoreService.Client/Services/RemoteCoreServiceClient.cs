/*
 * Posts notify payloads to a core service over REST through a Refit client bound to a fixed local
 * address.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Models;
using Microsoft.Extensions.Logging;
using Refit;

namespace CoreService.Client
{
    public interface IRemoteCoreServiceClient
    {
        Task PostNotify(CoreNotifyDto dto);
    }

    public class RemoteCoreServiceClient : IRemoteCoreServiceClient
    {
        private readonly ILogger<RemoteCoreServiceClient> _logger;

        private readonly ICoreApiClient _coreApiClient;
        
        private string BaseUrl => "http://localhost:12001";

        public RemoteCoreServiceClient(
            ILogger<RemoteCoreServiceClient> logger)
        {
            _logger = logger;
            
            // Routes are appended to BaseUrl plus /api, so PostNotify reaches /api/core/notify on
            // that host; each request times out after 10 seconds.
            _coreApiClient = RestService.For<ICoreApiClient>(
                new System.Net.Http.HttpClient
                {
                    BaseAddress = new Uri(BaseUrl + "/api"),
                    Timeout = TimeSpan.FromSeconds(10)
                });
        }
        
        /// <summary>
        /// The body the Refit method returns is discarded; callers see only completion or the
        /// exception.
        /// </summary>
        public async Task PostNotify(CoreNotifyDto dto) => await _coreApiClient.PostNotify(dto).ConfigureAwait(false);
    }
}
