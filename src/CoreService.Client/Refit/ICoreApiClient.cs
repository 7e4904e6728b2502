/*
 * Declares the single Refit endpoint that posts a notify payload to the core service.
 */
using System.Threading.Tasks;
using CoreService.Models;
using Refit;

namespace CoreService.Client
{
    public interface ICoreApiClient
    {
        [Post("/core/notify")]
        Task<AuthApplicationIdentifierResponse> PostNotify(CoreNotifyDto dto);
    }
}
