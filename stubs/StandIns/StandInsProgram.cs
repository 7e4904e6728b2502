// Stand-ins for what the DraftingService talks to and that can't be had here:
// - CoreService, another program of the product: REST at http://localhost:12001/api, the SignalR hub
//   /hubs/authentication, and gRPC (HTTP/2, no TLS) at http://localhost:12101. State in memory.
// - The product's cloud API: drafting data and commands, and farm-network modules, versions and installed
//   modules, read from a farm data file given at start (FarmFile, default farm.json beside this program);
//   update downloads served here, their MD5 checksums computed from what is served.
// - The drafting gates: EvvazoGate's POST /draftingserviceExport and the ProtrackG3 draft-schedule POST.
// What is posted to the cloud API and the gates is kept in memory, logged, and shown by a GET on the same path.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using CoreService.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace StandIns
{
    public class StandInsProgram
    {
        public const int CoreServiceRestPort = 12001;
        public const int CoreServiceGrpcPort = 12101;
        public const int CloudApiPort = 5000;

        private static readonly string[] KeptPaths =
        {
            "/bradario/private/drafting/history",
            "/bradario/private/farmnetwork/installedmodules/batchupdate",
            "/draftingserviceExport",
            "/drafting/api/draftschedule/",
        };

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.ListenLocalhost(CoreServiceRestPort, o => o.Protocols = HttpProtocols.Http1);
                kestrel.ListenLocalhost(CoreServiceGrpcPort, o => o.Protocols = HttpProtocols.Http2);
                kestrel.ListenLocalhost(CloudApiPort, o => o.Protocols = HttpProtocols.Http1);
            });
            builder.Services.AddSignalR();
            builder.Services.AddGrpc();
            builder.Services.AddSingleton<CoreServiceState>();
            builder.Services.AddSingleton(new ConcurrentDictionary<string, ConcurrentQueue<JsonNode>>());

            var app = builder.Build();
            var farmFile = app.Configuration["FarmFile"] ?? Path.Combine(AppContext.BaseDirectory, "farm.json");
            var farm = JsonNode.Parse(File.ReadAllText(farmFile));
            var state = app.Services.GetRequiredService<CoreServiceState>();
            var kept = app.Services.GetRequiredService<ConcurrentDictionary<string, ConcurrentQueue<JsonNode>>>();
            var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("StandIns");

            // CoreService
            app.MapHub<AuthenticationHub>("/hubs/authentication");
            app.MapGrpcService<AuthenticationGrpcService>();
            app.MapGrpcService<ProxySettingsGrpcService>();
            app.MapGet("/api/auth/applicationIdentifier", () => new AuthApplicationIdentifierResponse { ApplicationIdentifier = state.ApplicationIdentifier });
            app.MapGet("/api/auth/login", () => state.UserIsLoggedIn
                ? Results.Ok(new AuthLoginDto { MasterUsername = state.MasterUsername, CompanyAccountNumber = state.CompanyAccountNumber })
                : Results.NotFound());
            app.MapPost("/api/auth/login", async (AuthLoginDto dto) =>
            {
                var refusal = await state.Login(dto.MasterUsername, dto.CompanyAccountNumber);
                return refusal == null
                    ? Results.Ok()
                    : Results.ValidationProblem(new Dictionary<string, string[]> { ["login"] = new[] { refusal } }, detail: refusal);
            });
            app.MapDelete("/api/auth/login", async () =>
            {
                await state.Logout();
                return Results.Ok();
            });
            app.MapGet("/api/auth/token", () => state.UserIsLoggedIn
                ? Results.Ok(new TokenDto { AccessToken = state.AccessToken, ExpiresAtUtc = state.AccessTokenExpiresAt })
                : Results.ValidationProblem(new Dictionary<string, string[]>(), detail: "Nobody is logged in"));
            app.MapPost("/api/core/notify", (CoreNotifyDto dto) =>
            {
                logger.LogInformation("Notification from {Source}: {Type}", dto.Source, dto.Type);
                lock (state.Notifications)
                {
                    state.Notifications.Add(dto);
                }
                return new AuthApplicationIdentifierResponse { ApplicationIdentifier = state.ApplicationIdentifier };
            });
            app.MapGet("/api/core/notify", () =>
            {
                lock (state.Notifications)
                {
                    return state.Notifications.ToList();
                }
            });

            // The cloud API
            app.MapGet("/bradario/private/drafting/data", () => new JsonObject
            {
                ["areas"] = farm["areas"]?.DeepClone(),
                ["times"] = farm["times"]?.DeepClone(),
            });
            app.MapGet("/bradario/private/drafting/commands", (long[] scheduleIds) =>
                new JsonArray(farm["commands"].AsArray()
                    .Where(command => scheduleIds.Contains(command["scheduleId"].GetValue<long>()))
                    .Select(command => command.DeepClone())
                    .ToArray()));
            app.MapGet("/bradario/private/farmnetwork/modules", () => farm["modules"]);
            app.MapGet("/bradario/private/farmnetwork/installedmodules", () => farm["installedModules"]);
            app.MapGet("/bradario/private/farmnetwork/moduleversions", (HttpRequest request) =>
                new JsonArray(farm["moduleVersions"].AsArray().Select(version =>
                {
                    var moduleId = version["moduleId"].GetValue<long>();
                    var number = version["version"].GetValue<string>();
                    var copy = version.DeepClone();
                    copy["downloadUrl"] = $"{request.Scheme}://{request.Host}/downloads/{moduleId}/{number}.msi";
                    copy["md5Checksum"] = Convert.ToHexStringLower(MD5.HashData(Download(moduleId, number)));
                    return copy;
                }).ToArray()));
            app.MapGet("/downloads/{moduleId}/{version}.msi", (long moduleId, string version) =>
                Results.File(Download(moduleId, version), "application/x-msi"));

            // What is posted to the cloud API and the gates
            foreach (var path in KeptPaths)
            {
                var queue = kept.GetOrAdd(path, _ => new ConcurrentQueue<JsonNode>());
                app.MapPost(path, async (HttpRequest request) =>
                {
                    var body = await JsonNode.ParseAsync(request.Body);
                    logger.LogInformation("POST {Path}: {Body}", path, body?.ToJsonString());
                    queue.Enqueue(body);
                    return Results.Json(body);
                });
                app.MapGet(path, () => queue.ToArray());
            }

            return app;
        }

        /// <summary>The updater served for a module version.</summary>
        public static byte[] Download(long moduleId, string version)
        {
            return Encoding.UTF8.GetBytes($"Updater of module {moduleId} at version {version}\n");
        }
    }
}
