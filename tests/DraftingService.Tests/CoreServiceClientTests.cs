/*
 * Exercises the CoreService client library that AddCoreServiceClients registers with gRPC turned
 * on, against the CoreService state held by StandInsFixture. Each test builds its own container
 * through GrpcClients and resolves the interface it checks. A login is checked through the
 * client's observable properties, each awaited for its first fitting value, and the access token
 * is compared with the one the fixture holds. An empty company account number must surface as an
 * RpcException with InvalidArgument and leave nobody logged in. Proxy settings set through the
 * client must be announced by its change event and reach the fixture's state.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BradaRio.Shared.Api;
using CoreService.Client;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DraftingService.Tests
{
    [Collection("StandIns")]
    public class CoreServiceClientTests
    {
        private readonly StandInsFixture _standIns;

        public CoreServiceClientTests(StandInsFixture standIns)
        {
            _standIns = standIns;
        }

        /// <summary>
        /// Builds a new container on each call, so no two tests share client instances.
        /// </summary>
        private static ServiceProvider GrpcClients()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddCoreServiceClients("Tests", useGrpcServices: true);
            return services.BuildServiceProvider();
        }

        [Fact]
        public async Task Grpc_login_streams_the_values_back_and_gives_a_token()
        {
            await _standIns.CoreService.Logout();
            var authentication = GrpcClients().GetRequiredService<CoreService.Abstractions.IAuthenticationService>();

            await authentication.Login("farmer", "42");

            // The observables may first emit earlier values such as false or null, so each
            // assertion waits for the first value that fits; Timeout turns a value that never
            // arrives into a failure after 10 seconds instead of a hang.
            Assert.True(await authentication.UserIsLoggedIn.FirstAsync(loggedIn => loggedIn).Timeout(TimeSpan.FromSeconds(10)));
            Assert.Equal("farmer", await authentication.MasterUsername.FirstAsync(name => name != null).Timeout(TimeSpan.FromSeconds(10)));
            Assert.Equal("42", await authentication.CompanyAccountNumber.FirstAsync(number => number != null).Timeout(TimeSpan.FromSeconds(10)));
            Assert.Equal(_standIns.CoreService.ApplicationIdentifier, await authentication.ApplicationIdentifier.FirstAsync(id => id != null).Timeout(TimeSpan.FromSeconds(10)));
            var (accessToken, expirationDate) = await authentication.GetAccessToken();
            Assert.Equal(_standIns.CoreService.AccessToken, accessToken);
            Assert.True(expirationDate > DateTimeOffset.UtcNow);
        }

        [Fact]
        public async Task Grpc_login_with_an_empty_field_is_refused()
        {
            await _standIns.CoreService.Logout();
            var authentication = GrpcClients().GetRequiredService<CoreService.Abstractions.IAuthenticationService>();

            // The empty second argument is the company account number; the refusal arrives as a
            // gRPC status exception, not as a return value.
            var refusal = await Assert.ThrowsAsync<RpcException>(() => authentication.Login("farmer", ""));

            Assert.Equal(StatusCode.InvalidArgument, refusal.StatusCode);
            Assert.False(_standIns.CoreService.UserIsLoggedIn);
        }

        [Fact]
        public async Task Proxy_settings_are_set_and_announced()
        {
            var proxySettings = GrpcClients().GetRequiredService<IProxySettingsService>();
            var announced = new TaskCompletionSource<IProxySettingsService.ProxySettings>();
            // The event may fire for other changes too, so only a change carrying the host set
            // below completes the task; TrySetResult lets a repeated matching event pass without
            // throwing.
            proxySettings.OnCurrentProxySettingsChanged += (_, _) =>
            {
                if (proxySettings.CurrentProxySettings.Host == "proxy.farm")
                {
                    announced.TrySetResult(proxySettings.CurrentProxySettings);
                }
            };

            await proxySettings.SetProxySettings(new IProxySettingsService.ProxySettings { IsActive = true, Host = "proxy.farm", Port = 3128 });
            // Bounds the wait at 10 seconds, so a missing announcement fails the test.
            var current = await announced.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.True(current.IsActive);
            Assert.Equal(3128, current.Port);
            Assert.Equal("proxy.farm", _standIns.CoreService.ProxySettings.Host);
        }
    }
}
