/*
 * Starts the data collector as an ASP.NET Core host that can also run as a Windows service.
 * Settings are loaded and the database is initialized before the host exists; those instances and
 * a pre-seeded collector state are then registered as singletons, so controllers, the hub and the
 * polling worker share them. Negotiate authentication feeds a default policy that requires an
 * authenticated user who also passes the allowed-admin check. Kestrel listens on the configured
 * HTTP port, plus an HTTPS port when enabled. A failure at startup or while running writes a crash
 * log and is rethrown.
 */
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Security.Cryptography.X509Certificates;
using FenleLio.RDSM.DataCollector.Hubs;
using FenleLio.RDSM.DataCollector.Services;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollector
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Strip --service so it is not passed to ASP.NET Core as an unknown config key
            var hostArgs = args.Where(a => a != "--service").ToArray();

            // The try block also covers app.Run, so exceptions thrown while hosting reach the
            // crash log as well.
            try
            {
                // Load settings directly — no DI required at this stage
                var settings = DatabaseService.LoadSettingsFromDefaultCfg();
                // The database is initialized before the builder is created, so it is ready before
                // any hosted service or request can touch it.
                var dbForInit = new DatabaseService(settings.CustomDatabasePath);
                dbForInit.Initialize();

                var collectorState = new CollectorState();
                collectorState.UpdateSettings(settings);
                // Polling starts enabled only when AutoStart is set; from here on the flag lives
                // on the shared state, not in the settings object.
                collectorState.IsPolling = settings.AutoStart;

                var builder = WebApplication.CreateBuilder(hostArgs);

                builder.Host.UseWindowsService(o => { o.ServiceName = "FenleLio-RDSM-DC"; });

                // Manually-created instances registered as singletons
                builder.Services.AddSingleton(dbForInit);
                // Because instances are registered, the container hands out these exact objects,
                // so the state seeded above is what the rest of the application sees.
                builder.Services.AddSingleton(collectorState);

                builder.Services.AddAuthentication(NegotiateDefaults.AuthenticationScheme).AddNegotiate();

                builder.Services.AddSingleton<IAuthorizationHandler, AllowedAdminHandler>();
                builder.Services.AddAuthorization(options =>
                {
                    // As the default policy, this applies to any plain [Authorize] with no named
                    // policy, which then needs both a signed-in user and the allowed-admin
                    // requirement.
                    var policy = new AuthorizationPolicyBuilder()
                        .RequireAuthenticatedUser()
                        .AddRequirements(new AllowedAdminRequirement())
                        .Build();
                    options.DefaultPolicy  = policy;
                    // With no fallback policy, endpoints that carry no authorization metadata are
                    // not checked at all.
                    options.FallbackPolicy = null;          // do NOT auto-apply fallback
                });

                builder.Services.AddControllers();
                builder.Services.AddSignalR();
                builder.Services.AddHostedService<PollingWorker>();

                // Kestrel — ports and HTTPS from settings
                builder.WebHost.ConfigureKestrel(kestrel =>
                {
                    // HTTP is always bound on every interface; HTTPS is added beside it, not
                    // instead of it.
                    kestrel.ListenAnyIP(settings.HttpPort);

                    if (settings.UseHttps)
                    {
                        // The certificate is loaded or created while Kestrel is configured, so a
                        // failure here ends startup through the catch below.
                        var cert = CertificateService.GetOrCreate();
                        kestrel.ListenAnyIP(settings.HttpsPort, o => o.UseHttps(cert));
                    }
                });

                var app = builder.Build();

                // Add an NTLM challenge to unauthenticated 401 responses so clients
                // that do not support Negotiate can retry with NTLM.
                app.Use(async (ctx, next) =>
                {
                    // The check runs after the rest of the pipeline, so it sees the final status
                    // code. Headers can only change while the response has not started, and NTLM
                    // is added only to the first challenge, when the client sent no Authorization
                    // header.
                    await next();
                    if (!ctx.Response.HasStarted &&
                        ctx.Response.StatusCode == 401 &&
                        !ctx.Request.Headers.ContainsKey("Authorization"))
                    {
                        // Concat keeps the existing challenge: a header of "Negotiate" becomes the
                        // two values "Negotiate" and "NTLM".
                        ctx.Response.Headers.WWWAuthenticate =
                            Microsoft.Extensions.Primitives.StringValues.Concat(
                                ctx.Response.Headers.WWWAuthenticate, "NTLM");
                    }
                });

                // Authentication must run before authorization. The NTLM middleware above wraps
                // both, so it sees any 401 that either of them produces.
                app.UseAuthentication();
                app.UseAuthorization();
                app.MapControllers();
                app.MapHub<RdsmHub>("/hubs/rdsm");
                app.Run();
            }
            catch (Exception ex)
            {
                // Write crash file
                try
                {
                    var dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "FenleLio RDS Manager Enterprise");
                    Directory.CreateDirectory(dir);
                    // Each crash overwrites the file, so only the most recent crash is kept.
                    File.WriteAllText(Path.Combine(dir, "service-crash.log"),
                        $"Crashed at {DateTime.UtcNow:O}\n\n{ex}");
                }
                catch { /* best effort */ }
                // The exception is rethrown so the failure still ends the process instead of being
                // swallowed by the logging.
                throw;
            }
        }
    }
}
