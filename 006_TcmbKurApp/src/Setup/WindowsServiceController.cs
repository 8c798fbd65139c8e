/*
 * Drives the Windows sc.exe tool to install, query, reconfigure, start, stop and remove a service,
 * through an IProcessRunner that the constructor can swap. Static Build* methods produce the
 * argument strings, with each name and path wrapped by Quote. Static Parse* methods read sc's text
 * output back into a ServiceState or a binary path. Query, QueryBinPath and Restart pair a run
 * with a parse, and Install sets the description and failure actions only after create succeeds.
 * RewriteUrls returns null when the new --urls would leave the registered binPath unchanged, so
 * the caller can skip the config call.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;

namespace TcmbKur.App.Setup;

/// <summary>sc.exe sarmalayıcı.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceController
{
    private IProcessRunner _runner;

    /// <summary>
    /// Query checks this exit code before looking at any output and maps it to NotInstalled.
    /// </summary>
    private const int ServiceNotInstalledCode = 1060;  // ERROR_SERVICE_DOES_NOT_EXIST

    public WindowsServiceController(IProcessRunner runner)
    {
        _runner = runner;
    }

    public WindowsServiceController() : this(new DefaultProcessRunner())
    {
    }

    public ServiceState Query(string serviceName)
    {
        CommandResult result = _runner.Run("sc.exe", BuildQueryArgs(serviceName));
        // The order matters here. After the 1060 check, a failed run with no output is Unknown,
        // but a failed run that still printed text is parsed anyway.
        if (result.ExitCode == ServiceNotInstalledCode)
            return ServiceState.NotInstalled;
        if (!result.Success && string.IsNullOrWhiteSpace(result.StdOut))
            return ServiceState.Unknown;
        return ParseState(result.StdOut);
    }

    public CommandResult Install(ServiceDefinition def)
    {
        // If create fails, its result is returned and nothing else runs. Once it succeeds, the
        // results of the description and failure calls are discarded, so the caller sees only the
        // create result.
        CommandResult created = _runner.Run("sc.exe", BuildCreateArgs(def));
        if (!created.Success)
            return created;

        _runner.Run("sc.exe", BuildDescriptionArgs(def.ServiceName, def.Description));
        _runner.Run("sc.exe", BuildFailureArgs(def.ServiceName));
        return created;
    }

    public CommandResult Uninstall(string serviceName)
    {
        _runner.Run("sc.exe", BuildStopArgs(serviceName));   // zaten durmuşsa sessizce başarısız olur
        return _runner.Run("sc.exe", BuildDeleteArgs(serviceName));
    }

    /// <summary>Servisin kayıtlı yürütme dosyası (binPath); kurulu değil/okunamadıysa null.</summary>
    public string QueryBinPath(string serviceName)
    {
        CommandResult result = _runner.Run("sc.exe", BuildQcArgs(serviceName));
        return result.Success ? ParseBinPath(result.StdOut) : null;
    }

    /// <summary>Servisin yürütülebilir yolunu (binPath) değiştirir. start= verilmez — o mevcut başlangıç türünü korur.</summary>
    public CommandResult Reconfigure(string serviceName, string binPath)
        => _runner.Run("sc.exe", BuildConfigArgs(serviceName, binPath));

    public CommandResult Start(string serviceName)
        => _runner.Run("sc.exe", BuildStartArgs(serviceName));

    public CommandResult Stop(string serviceName)
        => _runner.Run("sc.exe", BuildStopArgs(serviceName));

    public CommandResult Restart(string serviceName)
    {
        // The stop result is ignored, and only the start result reaches the caller. sc stop returns
        // once the stop is asked for, so start waits (up to 30 s) until the service has stopped.
        _runner.Run("sc.exe", BuildStopArgs(serviceName));
        // The loop polls at most 60 times with 500 ms between polls. It ends early as soon as
        // Query reports anything other than StopPending or Running, including Unknown or
        // NotInstalled.
        for (int i = 0; i < 60 && Query(serviceName) is ServiceState.StopPending or ServiceState.Running; i++)
            System.Threading.Thread.Sleep(500);
        return _runner.Run("sc.exe", BuildStartArgs(serviceName));
    }

    // ── Komut üreticileri ───────────────────────────────────────────────

    public static string BuildBinPath(string exePath, string urls)
        => Quote(exePath) + " --urls=" + urls;

    /// <summary>
    /// sc expects each key= token to be followed by a space and then its value. start= auto
    /// registers the service for automatic start.
    /// </summary>
    public static string BuildCreateArgs(ServiceDefinition def)
        => $"create {Quote(def.ServiceName)} binPath= {Quote(def.BinPath)} start= auto DisplayName= {Quote(def.DisplayName)}";

    public static string BuildQueryArgs(string name) => "query " + Quote(name);
    /// <summary>
    /// The trailing 8192 is the buffer-size argument of sc qc.
    /// </summary>
    public static string BuildQcArgs(string name) => "qc " + Quote(name) + " 8192";

    public static string BuildConfigArgs(string name, string binPath)
        => "config " + Quote(name) + " binPath= " + Quote(binPath);
    public static string BuildDeleteArgs(string name) => "delete " + Quote(name);
    public static string BuildStartArgs(string name) => "start " + Quote(name);
    public static string BuildStopArgs(string name) => "stop " + Quote(name);

    public static string BuildDescriptionArgs(string name, string description)
        => "description " + Quote(name) + " " + Quote(description);

    /// <summary>
    /// On successive failures the service restarts after 5 s, then 15 s, then 60 s. The failure
    /// count resets after 86400 s (one day).
    /// </summary>
    public static string BuildFailureArgs(string name)
        => "failure " + Quote(name) + " reset= 86400 actions= restart/5000/restart/15000/restart/60000";

    // ── Çıktı ayrıştırıcıları ───────────────────────────────────────────

    /// <summary>"sc query" çıktısı (dil bağımsız; anahtarlar İngilizce).</summary>
    public static ServiceState ParseState(string scQueryStdOut)
    {
        // Splitting on '\n' leaves any '\r', which Trim removes. Only the first line starting with
        // STATE decides the result. For example, "STATE : 4 RUNNING" gives Running, while a STATE
        // line with none of the known words gives Unknown without searching further lines.
        foreach (string line in scQueryStdOut.Split('\n'))
        {
            string t = line.Trim();
            if (!t.StartsWith("STATE", StringComparison.OrdinalIgnoreCase))
                continue;

            string u = t.ToUpperInvariant();
            if (u.Contains("RUNNING")) return ServiceState.Running;
            if (u.Contains("START_PENDING")) return ServiceState.StartPending;
            if (u.Contains("STOP_PENDING")) return ServiceState.StopPending;
            if (u.Contains("PAUSED")) return ServiceState.Paused;
            if (u.Contains("STOPPED")) return ServiceState.Stopped;
            return ServiceState.Unknown;
        }
        return ServiceState.Unknown;
    }

    /// <summary>"sc qc" çıktısından <c>BINARY_PATH_NAME</c>. Yolda <c>--urls=http://+:5025</c> gibi iki nokta olduğundan YALNIZCA ilk iki nokta üstten ayırıcıdır.</summary>
    public static string ParseBinPath(string scQcStdOut)
    {
        foreach (string line in (scQcStdOut ?? "").Split('\n'))
        {
            string t = line.Trim();
            if (!t.StartsWith("BINARY_PATH_NAME", StringComparison.OrdinalIgnoreCase))
                continue;

            int colon = t.IndexOf(':');
            if (colon < 0) continue;

            string value = t.Substring(colon + 1).Trim();   // ilk ':' dan SONRASINI al
            // An empty value after the colon counts as not found.
            return value.Length == 0 ? null : value;
        }
        return null;
    }

    /// <summary>Kayıtlı binPath'teki <c>--urls=…</c> bölümünü verilenle değiştirir.
    /// <b>Değişmeyecekse null</b> — servis yeniden yazılmasın diye.</summary>
    public static string RewriteUrls(string currentBinPath, string urls)
    {
        if (string.IsNullOrWhiteSpace(currentBinPath) || string.IsNullOrWhiteSpace(urls))
            return null;

        string next = TcmbKur.App.Setup.ErisimKapsami.UrlsDegistir(currentBinPath, urls);
        // The comparison trims both sides and ignores case, so a result that differs only in
        // casing or surrounding spaces also returns null.
        return string.Equals(next.Trim(), currentBinPath.Trim(), StringComparison.OrdinalIgnoreCase) ? null : next;
    }

    /// <summary>
    /// Embedded double quotes become \" and the whole value is wrapped in quotes, so names and
    /// paths with spaces reach sc as one argument.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}

/// <summary>sc.exe'nin bildirdiği servis durumu; servis yoksa (hata 1060) <see cref="NotInstalled"/>.</summary>
public enum ServiceState
{
    /// <summary>
    /// Unknown is the first member, so default(ServiceState) is Unknown.
    /// </summary>
    Unknown,
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running,
    Paused,
}
