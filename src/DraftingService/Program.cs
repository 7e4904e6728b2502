using System;
using BradaRio.Shared.Commands;
using CoreService.Client;
using DraftingService.Data;
using DraftingService.Export;
using DraftingService.Handlers;
using DraftingService.HostedServices;
using DraftingService.Hubs;
using DraftingService.Services;
using DraftingService.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NuGet.Protocol;
using Refit;
using Swashbuckle.AspNetCore.Filters;

namespace DraftingService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var services = builder.Services;
            // Bound to options and also read directly below, because the Refit base address is
            // needed before the container exists.
            var draftingServiceSection = builder.Configuration.GetSection("DraftingService");
            services.Configure<DraftingServiceOptions>(draftingServiceSection);
            services.Configure<DatabaseOptions>(builder.Configuration.GetSection("Database"));

            services.AddControllers().AddNewtonsoftJson();
            services.AddSwaggerGen(options => options.ExampleFilters());
            services.AddSwaggerExamplesFromAssemblyOf<Program>();
            services.AddSignalR();
            services.AddGrpc();

            services.AddMediatR(configuration => configuration.RegisterServicesFromAssemblyContaining<Program>());
            // The hosted services, which are singletons, reach the mediator through this proxy.
            services.AddSingleton<ScopedMediatorProxy>();
            services.AddSingleton<IDatabase, Database>();
            services.AddSingleton<ISettingsRepository, SettingsRepository>();
            services.AddSingleton<IDraftingExportsRepository, DraftingExportsRepository>();
            services.AddSingleton<IDraftingConfigurationService, DraftingConfigurationsService>();
            services.AddSingleton<IDraftingDataService, DraftingDataService>();
            services.AddSingleton<IDateTimeOffsetProvider, DateTimeOffsetProvider>();
            services.AddSingleton<ISchedulerProvider, SchedulerProvider>();
            services.AddSingleton<IInstalledModulesProvider, InstalledModulesProvider>();
            // Exports must stay transient: DraftingConfigurationsService resolves one instance per
            // configuration and sets its Configuration, so instances must not be shared.
            services.AddTransient<DeLavalDSGExport>();
            services.AddTransient<DummyExport>();
            services.AddTransient<EvvazoGateExport>();
            services.AddTransient<MistroExport>();
            services.AddTransient<ODonnelExport>();
            services.AddTransient<ProtrackG1Export>();
            services.AddTransient<ProtrackG2Export>();
            services.AddTransient<ProtrackG3Export>();
            // Transient; UpdateHostedService resolves a new one from the root provider on every
            // pass.
            services.AddTransient<FarmNetworkUpdateHandler>();

            services.AddHttpClient();
            // One settings instance for both clients. The converters let NuGetVersion and
            // VersionRange in the FarmNetwork DTOs travel as JSON strings.
            var refitSettings = new RefitSettings(new NewtonsoftJsonContentSerializer(new JsonSerializerSettings
            {
                Converters = { new NuGetVersionConverter(), new VersionRangeConverter() }
            }));
            // Startup fails here if ApiBaseAddress is missing or is not an absolute URI.
            var apiBaseAddress = new Uri(draftingServiceSection[nameof(DraftingServiceOptions.ApiBaseAddress)]);
            services.AddRefitClient<IDraftingApiClient>(refitSettings).ConfigureHttpClient(c => c.BaseAddress = apiBaseAddress);
            services.AddRefitClient<IUpdateApiClient>(refitSettings).ConfigureHttpClient(c => c.BaseAddress = apiBaseAddress);

            services.AddSingleton<IAuthenticationService, AuthenticationService>();
            services.AddCoreServiceClients("DraftingService");
            services.AddSingleton<IRemoteCoreServiceClient, RemoteCoreServiceClient>();

            // Hosted services start in this order. Each StartAsync returns without waiting for its
            // work, so none delays the next.
            services.AddHostedService<DraftingExportService>();
            services.AddHostedService<NotifyStartHostedService>();
            services.AddHostedService<UpdateHostedService>();
            services.AddHostedService<UptimeHostedService>();

            var app = builder.Build();
            app.UseSwagger();
            app.UseSwaggerUI();
            app.MapControllers();
            // Clients connect to this path to receive Tick messages.
            app.MapHub<UptimeHub>("/hubs/uptime");
            app.MapGrpcService<Grpc.DraftingServiceImplementation>();
            app.Run();
        }
    }
}
