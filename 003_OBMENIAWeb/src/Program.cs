using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Licensing;
using OBMENIA.Licensing.Services;
using Photino.NET;

namespace OBMENIA.Web;

/// <summary>
/// The desktop shell: the licence page first (LicenseBridge), then the UI served by the API, which
/// runs as a separate process beside this one (OsBridge answers the page's OS requests).
/// </summary>
public static class Program
{
    internal static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBMENIA", "user-settings.json");

    [STAThread]
    public static void Main(string[] args) => Run(new PhotinoWindow());

    /// <summary>
    /// Shows the window until it closes, then stops the API if it was started.
    /// </summary>
    public static void Run(PhotinoWindow window)
    {
        var settings = new ConfigurationBuilder().AddJsonFile(SettingsPath, optional: true).Build()
            .GetSection("AppSettings").Get<AppSettings>() ?? new AppSettings();
        var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
        using var services = new ServiceCollection().AddLogging().AddLicensing(version).BuildServiceProvider();
        var licenseManager = services.GetRequiredService<LicenseManager>();
        licenseManager.CheckLicenseAsync().GetAwaiter().GetResult();

        window.SetLogVerbosity(0).SetTitle(AppBranding.AppName);
        var bridge = new LicenseBridge(licenseManager, Log);
        Process? api = null;
        void Launch()
        {
            bridge.Disable();
            OsBridge.RegisterHandlers(window, settings, Log, () => SaveSettings(settings));
            api = StartApi(settings);
            window.Load($"http://127.0.0.1:{settings.ApiPort}/");
        }

        bridge.OnLaunchApp += Launch;
        bridge.OnExit += window.Close;
        OsBridge.ReconcileLaunchOnStartup(settings.LaunchOnStartup, Log);
        if (LicenseFeatures.IsOperational(licenseManager))
        {
            Launch();
        }
        else
        {
            bridge.RegisterHandlers(window);
            // The page says when it can receive messages; a message sent earlier would be lost.
            window.RegisterWebMessageReceivedHandler((_, message) =>
            {
                if (message.Contains("pageReady") && ReadType(message) == "pageReady")
                    bridge.SendInitStatus(licenseManager.CurrentStatus, version);
            });
            window.Load(Path.Combine(AppContext.BaseDirectory, "wwwroot", "license.html"));
        }

        window.WaitForClose();
        if (api is { HasExited: false })
            api.Kill(entireProcessTree: true);
    }

    private static string? ReadType(string message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            return doc.RootElement.TryGetProperty("type", out var type) ? type.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts the API executable that is built beside the shell, on the configured port, and waits
    /// until it answers /health.
    /// </summary>
    private static Process StartApi(AppSettings settings)
    {
        var bindHost = settings.ExposeToLocalNetwork ? "0.0.0.0" : "127.0.0.1";
        var apphost = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "OBMENIA.Api.exe" : "OBMENIA.Api");
        var start = File.Exists(apphost)
            ? new ProcessStartInfo(apphost)
            : new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "OBMENIA.Api.dll")]);
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"http://{bindHost}:{settings.ApiPort}");
        start.Environment["OBMENIA_BIND_HOST"] = bindHost;
        start.WorkingDirectory = AppContext.BaseDirectory;
        var process = Process.Start(start)!;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var i = 0; i < 60 && !process.HasExited; i++)
        {
            try
            {
                if (http.GetAsync($"http://127.0.0.1:{settings.ApiPort}/health").GetAwaiter().GetResult().IsSuccessStatusCode)
                    break;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            Thread.Sleep(500);
        }
        return process;
    }

    /// <summary>
    /// Writes what OsBridge changes over the file as it is now, because the API saves its settings
    /// to the same file while the shell runs.
    /// </summary>
    internal static void SaveSettings(AppSettings settings)
    {
        var saved = (File.Exists(SettingsPath)
            ? JsonSerializer.Deserialize(File.ReadAllText(SettingsPath), UserSettingsJsonContext.Default.UserSettingsWrapper)?.AppSettings
            : null) ?? settings;
        saved.LastUsedDirectory = settings.LastUsedDirectory;
        saved.LastWorkspacePath = settings.LastWorkspacePath;
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new UserSettingsWrapper(saved), UserSettingsJsonContext.Default.UserSettingsWrapper));
    }

    private static void Log(string message) => Console.Error.WriteLine(message);
}
