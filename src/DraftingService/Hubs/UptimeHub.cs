using Microsoft.AspNetCore.SignalR;

namespace DraftingService.Hubs
{
    /// <summary>
    /// Has no methods: ticks reach clients only through UptimeHostedService's hub context. Clients
    /// connect at /hubs/uptime.
    /// </summary>
    public class UptimeHub : Hub
    {
    }
}
