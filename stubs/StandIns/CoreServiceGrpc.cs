// Part of the stand-in for CoreService (see StandInsProgram.cs): its two gRPC services.
using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using CoreService.Grpc;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace StandIns
{
    /// <summary>
    /// CoreService's gRPC services over <see cref="CoreServiceState"/>: each stream sends the current value, then each change of it.
    /// </summary>
    public class AuthenticationGrpcService : AuthenticationService.AuthenticationServiceBase
    {
        private readonly CoreServiceState _state;

        public AuthenticationGrpcService(CoreServiceState state)
        {
            _state = state;
        }

        public override Task StreamUserIsLoggedIn(Empty request, IServerStreamWriter<BoolValue> responseStream, ServerCallContext context)
        {
            return Stream(_state, () => new BoolValue { Value = _state.UserIsLoggedIn }, responseStream, context);
        }

        public override Task StreamCompanyAccountNumber(Empty request, IServerStreamWriter<StringValue> responseStream, ServerCallContext context)
        {
            return Stream(_state, () => new StringValue { Value = _state.CompanyAccountNumber ?? "" }, responseStream, context);
        }

        public override Task StreamMasterUsername(Empty request, IServerStreamWriter<StringValue> responseStream, ServerCallContext context)
        {
            return Stream(_state, () => new StringValue { Value = _state.MasterUsername ?? "" }, responseStream, context);
        }

        public override Task StreamApplicationIdentifier(Empty request, IServerStreamWriter<StringValue> responseStream, ServerCallContext context)
        {
            return Stream(_state, () => new StringValue { Value = _state.ApplicationIdentifier }, responseStream, context);
        }

        public override Task<AccessTokenResponse> GetAccessToken(Empty request, ServerCallContext context)
        {
            if (!_state.UserIsLoggedIn)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "Nobody is logged in"));
            }

            return Task.FromResult(new AccessTokenResponse
            {
                AccessToken = _state.AccessToken,
                ExpiresAt = Timestamp.FromDateTimeOffset(_state.AccessTokenExpiresAt)
            });
        }

        public override async Task<Empty> Login(LoginRequest request, ServerCallContext context)
        {
            var refusal = await _state.Login(request.MasterUsername, request.CompanyAccountNumber);
            if (refusal != null)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, refusal));
            }

            return new Empty();
        }

        public static async Task Stream<T>(CoreServiceState state, Func<T> current, IServerStreamWriter<T> responseStream, ServerCallContext context)
        {
            var changes = Channel.CreateUnbounded<bool>();
            Action onChanged = () => changes.Writer.TryWrite(true);
            state.Changed += onChanged;
            try
            {
                var last = current();
                await responseStream.WriteAsync(last);
                while (await changes.Reader.ReadAsync(context.CancellationToken))
                {
                    var value = current();
                    if (!value.Equals(last))
                    {
                        last = value;
                        await responseStream.WriteAsync(value);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                state.Changed -= onChanged;
            }
        }
    }

    public class ProxySettingsGrpcService : ProxySettingsService.ProxySettingsServiceBase
    {
        private readonly CoreServiceState _state;

        public ProxySettingsGrpcService(CoreServiceState state)
        {
            _state = state;
        }

        public override Task StreamProxySettings(Empty request, IServerStreamWriter<ProxySettingsValue> responseStream, ServerCallContext context)
        {
            return AuthenticationGrpcService.Stream(_state, () => _state.ProxySettings, responseStream, context);
        }

        public override Task<Empty> SetProxySettings(ProxySettingsValue request, ServerCallContext context)
        {
            _state.SetProxySettings(request);
            return Task.FromResult(new Empty());
        }
    }
}
