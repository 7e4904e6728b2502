// Part of the stand-in for CoreService (see StandInsProgram.cs): its state in memory and its SignalR hub.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace StandIns
{
    /// <summary>
    /// CoreService's state in memory: who is logged in, the application identifier made at start,
    /// the proxy settings and the notifications that arrived. Every change goes out on the SignalR hub
    /// and on the gRPC streams.
    /// </summary>
    public class CoreServiceState
    {
        private readonly IHubContext<AuthenticationHub> _hubContext;

        public CoreServiceState(IHubContext<AuthenticationHub> hubContext)
        {
            _hubContext = hubContext;
        }

        public event Action Changed;

        public string ApplicationIdentifier { get; } = Guid.NewGuid().ToString();
        public string MasterUsername { get; private set; }
        public string CompanyAccountNumber { get; private set; }
        public bool UserIsLoggedIn => MasterUsername != null;
        public string AccessToken { get; private set; }
        public DateTimeOffset AccessTokenExpiresAt { get; private set; }
        public CoreService.Grpc.ProxySettingsValue ProxySettings { get; private set; } = new CoreService.Grpc.ProxySettingsValue();
        public List<CoreService.Models.CoreNotifyDto> Notifications { get; } = new List<CoreService.Models.CoreNotifyDto>();

        /// <summary>Returns why the login is refused, or null when it is taken.</summary>
        public async Task<string> Login(string masterUsername, string companyAccountNumber)
        {
            if (string.IsNullOrWhiteSpace(masterUsername))
            {
                return "MasterUsername must not be empty";
            }
            if (string.IsNullOrWhiteSpace(companyAccountNumber))
            {
                return "CompanyAccountNumber must not be empty";
            }

            MasterUsername = masterUsername;
            CompanyAccountNumber = companyAccountNumber;
            AccessToken = Guid.NewGuid().ToString("N");
            AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddHours(1);
            await Announce();
            return null;
        }

        public async Task Logout()
        {
            MasterUsername = null;
            CompanyAccountNumber = null;
            AccessToken = null;
            await Announce();
        }

        public void SetProxySettings(CoreService.Grpc.ProxySettingsValue proxySettings)
        {
            ProxySettings = proxySettings;
            Changed?.Invoke();
        }

        private async Task Announce()
        {
            await _hubContext.Clients.All.SendAsync("MasterUsername", MasterUsername);
            await _hubContext.Clients.All.SendAsync("CompanyAccountNumber", CompanyAccountNumber);
            await _hubContext.Clients.All.SendAsync("ApplicationIdentifier", ApplicationIdentifier);
            await _hubContext.Clients.All.SendAsync("UserIsLoggedIn", UserIsLoggedIn);
            Changed?.Invoke();
        }
    }

    public class AuthenticationHub : Hub
    {
    }
}
