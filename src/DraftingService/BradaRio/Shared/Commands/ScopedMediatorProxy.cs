using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace BradaRio.Shared.Commands
{
    /// <summary>
    /// Sends requests and publishes notifications through the mediator of a new scope, for singletons and hosted services.
    /// </summary>
    public class ScopedMediatorProxy
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;

        public ScopedMediatorProxy(IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
        }

        /// <summary>
        /// Each call gets its own scope, so scoped handler dependencies live for this one request
        /// only and are disposed after it.
        /// </summary>
        public async Task<TResponse> Send<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            // Awaited inside the method so the scope is not disposed before the handler finishes.
            return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request, cancellationToken).ConfigureAwait(false);
        }

        public async Task Publish<TNotification>(TNotification notification, CancellationToken cancellationToken = default)
            where TNotification : INotification
        {
            using var scope = _serviceScopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Publish(notification, cancellationToken).ConfigureAwait(false);
        }
    }
}
