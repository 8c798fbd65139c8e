/*
 * Maps the JSON API that the setup wizard page calls to query and manage a Windows service through
 * the injected WindowsServiceController. Every route that takes a service name falls back to
 * SetupServiceConfig.DefaultServiceName when the name is blank. The uninstall, start, stop and
 * restart routes share Act, which resolves the name, runs the controller method and returns
 * success, exit code and combined output. Shutdown stops this setup host itself.
 */
using System.Runtime.Versioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace TcmbKur.App.Setup;

internal sealed record NameRequest(string Name);

internal sealed record InstallRequest(string Name, string Urls);

/// <summary>
/// Setup uygulamasının yönetim uç noktaları: hizmet durumu,
/// kur/kaldır/başlat/durdur/yeniden başlat ve setup sürecini kapatma.
/// Hiçbir çalışma zamanı kodu (CalsalorServices, DbKurWriter vb.) tetiklenmez.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SetupEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/status", (string? name, WindowsServiceController svc) =>
        {
            // The query string may omit name (null) or send spaces; both query the default, e.g.
            // /api/status alone reports on "ERP TcmbKur".
            var serviceName = string.IsNullOrWhiteSpace(name) ? SetupServiceConfig.DefaultServiceName : name!;
            var state = svc.Query(serviceName).ToString();
            return Results.Json(new { name = serviceName, state });
        });

        app.MapPost("/api/install", (InstallRequest req, WindowsServiceController svc) =>
        {
            var name = string.IsNullOrWhiteSpace(req.Name) ? SetupServiceConfig.DefaultServiceName : req.Name;
            var urls = string.IsNullOrWhiteSpace(req.Urls) ? SetupServiceConfig.DefaultUrls : req.Urls;
            // The service is registered to run the very executable now running setup; a null path
            // throws out of the handler instead of returning the JSON shape below.
            var exePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Çalıştırılabilir yol tespit edilemedi.");
            // urls goes into the service binary path and is also kept separately on the
            // definition.
            var definition = new ServiceDefinition(
                name,
                WindowsServiceController.BuildBinPath(exePath, urls),
                SetupServiceConfig.DisplayName,
                SetupServiceConfig.Description,
                urls);
            var result = svc.Install(definition);
            // Output is stdout followed directly by stderr, with no separator between them.
            return Results.Json(new { success = result.Success, exitCode = result.ExitCode, output = result.StdOut + result.StdErr });
        });

        app.MapPost("/api/uninstall", (NameRequest req, WindowsServiceController svc) =>
            Act(svc.Uninstall, req));

        app.MapPost("/api/start", (NameRequest req, WindowsServiceController svc) =>
            Act(svc.Start, req));

        app.MapPost("/api/stop", (NameRequest req, WindowsServiceController svc) =>
            Act(svc.Stop, req));

        app.MapPost("/api/restart", (NameRequest req, WindowsServiceController svc) =>
            Act(svc.Restart, req));

        // Signals the host to stop, the same call IdleShutdownService makes after the idle
        // timeout.
        app.MapPost("/api/shutdown", (IHostApplicationLifetime life) =>
        {
            life.StopApplication();
            return Results.Json(new { success = true });
        });
    }

    /// <summary>
    /// Takes a controller method as a delegate so the four name-only routes share one name fallback
    /// and one response shape.
    /// </summary>
    private static IResult Act(Func<string, CommandResult> action, NameRequest req)
    {
        var name = string.IsNullOrWhiteSpace(req.Name) ? SetupServiceConfig.DefaultServiceName : req.Name;
        var result = action(name);
        return Results.Json(new { success = result.Success, exitCode = result.ExitCode, output = result.StdOut + result.StdErr });
    }
}
