using System;
using Microsoft.Extensions.DependencyInjection;

namespace BradaRio.Shared.Grpc
{
    public static class GrpcClientServiceCollectionExtensions
    {
        public static IHttpClientBuilder AddBradaRioGrpcClient<TClient>(this IServiceCollection services, string address, string clientName)
            where TClient : class
        {
            // The name joins clientName and the client type, e.g.
            // "App.AuthenticationServiceClient", so each caller's registration stays distinct.
            return services.AddGrpcClient<TClient>($"{clientName}.{typeof(TClient).Name}", options => options.Address = new Uri(address));
        }
    }
}
