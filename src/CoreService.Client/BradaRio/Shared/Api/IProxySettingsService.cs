using System;
using System.Threading.Tasks;

namespace BradaRio.Shared.Api
{
    public interface IProxySettingsService
    {
        /// <summary>
        /// Raised after CurrentProxySettings has been replaced; handlers read the new value from
        /// that property.
        /// </summary>
        event EventHandler OnCurrentProxySettingsChanged;

        ProxySettings CurrentProxySettings { get; }

        Task SetProxySettings(ProxySettings proxySettings);

        public class ProxySettings
        {
            public bool IsActive { get; set; }
            public string Host { get; set; }
            public ushort Port { get; set; }
        }
    }
}
