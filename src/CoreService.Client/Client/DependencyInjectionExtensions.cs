/*
 * Registers the CoreService client pieces in a dependency-injection container. These are a Refit
 * REST client for the authentication API, two gRPC clients, the proxy-settings service, and one of
 * two authentication service implementations chosen by a flag. The implementation is a singleton,
 * so all consumers share one set of login state streams.
 */
using BradaRio.Shared.Api;
using BradaRio.Shared.Grpc;
using CoreService.Abstractions;
using static CoreService.Grpc.AuthenticationService;
using static CoreService.Grpc.ProxySettingsService;
using Microsoft.Extensions.DependencyInjection;
using Refit;
using System;

namespace CoreService.Client
{
    public static class DependencyInjectionExtensions
    {
        /// <summary>
        /// Registering client part for CoreService 
        /// </summary>
        /// <param name="services"></param>
        /// <param name="useGrpcServices">Use GRPC Services instead of Rest HTTP ones [defaults to false]</param>
        public static void AddCoreServiceClients(this IServiceCollection services, string clientName, bool useGrpcServices = false)
        {
            services
                .AddRefitClient<IAuthApiClient>()
                .ConfigureHttpClient(c =>
                {
                    c.BaseAddress = new Uri("http://localhost:12001/api");
                    c.Timeout = TimeSpan.FromSeconds(10);
                });

            // clientName goes to both gRPC registrations, which share one host and port, different
            // from the REST port above.
            services.AddBradaRioGrpcClient<AuthenticationServiceClient>("http://localhost:12101", clientName);
            services.AddBradaRioGrpcClient<ProxySettingsServiceClient>("http://localhost:12101", clientName);

            services.AddSingleton<IProxySettingsService, RemoteProxySettingsService>();
            // Only one IAuthenticationService is registered per call, so the flag decides which
            // implementation every consumer receives.
            if (useGrpcServices)
            {
                services.AddSingleton<IAuthenticationService, RemoteAuthenticationServiceGrpcClient>();
            }
            else
            {
                services.AddSingleton<IAuthenticationService, RemoteAuthenticationServiceClient>();
            }
        }
    }
}
