// Logs in to CoreService through the gRPC clients of the CoreService client library, prints the values
// that stream back and an access token, then sets proxy settings and prints what the change event reports.
// Usage: dotnet run --project examples/CoreServiceClientExample -- <masterUsername> <companyAccountNumber> <proxyHost> <proxyPort>
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BradaRio.Shared.Api;
using CoreService.Abstractions;
using CoreService.Client;
using Microsoft.Extensions.DependencyInjection;

var services = new ServiceCollection();
services.AddLogging();
services.AddCoreServiceClients("CoreServiceClientExample", useGrpcServices: true);
var provider = services.BuildServiceProvider();

var authentication = provider.GetRequiredService<IAuthenticationService>();
authentication.UserIsLoggedIn.Subscribe(value => Console.WriteLine($"UserIsLoggedIn: {value}"));
authentication.MasterUsername.Subscribe(value => Console.WriteLine($"MasterUsername: {value}"));
authentication.CompanyAccountNumber.Subscribe(value => Console.WriteLine($"CompanyAccountNumber: {value}"));
authentication.ApplicationIdentifier.Subscribe(value => Console.WriteLine($"ApplicationIdentifier: {value}"));

await authentication.Login(args[0], args[1]);
await authentication.UserIsLoggedIn.FirstAsync(loggedIn => loggedIn).Timeout(TimeSpan.FromSeconds(10));
var (accessToken, expirationDate) = await authentication.GetAccessToken();
Console.WriteLine($"Access token: {accessToken}, expires at {expirationDate}");

var proxySettings = provider.GetRequiredService<IProxySettingsService>();
var announced = new TaskCompletionSource();
proxySettings.OnCurrentProxySettingsChanged += (_, _) =>
{
    var current = proxySettings.CurrentProxySettings;
    Console.WriteLine($"CurrentProxySettings: active {current.IsActive}, {current.Host}:{current.Port}");
    if (current.Host == args[2])
    {
        announced.TrySetResult();
    }
};
await proxySettings.SetProxySettings(new IProxySettingsService.ProxySettings { IsActive = true, Host = args[2], Port = ushort.Parse(args[3]) });
await announced.Task.WaitAsync(TimeSpan.FromSeconds(10));
