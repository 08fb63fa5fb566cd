using Photino.NET;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;
using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Web;

/// <summary>
/// Bridges the JavaScript frontend with Windows OS functions like
/// native file dialogs and window state management via Photino's message passing.
/// </summary>
public static class OsBridge
{
    private static AppSettings? _settings;
    private static Action<string>? _logger;
    private static Action? _saveSettings;
    /// <summary>
    /// Registers the OS bridge with the Photino window.
    /// Must be called after the window is created, before navigation.
    /// </summary>
    public static void RegisterHandlers(PhotinoWindow window, AppSettings settings, Action<string>? logger = null, Action? saveSettings = null)
    {
        _settings = settings;
        _logger = logger;
        _saveSettings = saveSettings;
        // The handler reads the static fields rather than capturing this call's arguments. A later
        // RegisterHandlers call therefore replaces settings and callbacks for every registered
        // window.
        window.RegisterWebMessageReceivedHandler((sender, message) =>
        {
            HandleMessage(sender as PhotinoWindow, message);
        });
    }

    private static void Log(string message)
    {
        // Each message goes to both the injected logger and the console.
        _logger?.Invoke($"[OsBridge] {message}");
        Console.WriteLine($"[OsBridge] {message}");
    }

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Reading and writing both use this value name under the current user's hive, so the setting
    /// is per user.
    /// </summary>
    private const string RunValueName = "OBMENIA";

    private static void HandleMessage(PhotinoWindow? window, string? message)
    {
        // An empty message, or a sender that is not a PhotinoWindow, is dropped without a reply
        // because there is nowhere to send one.
        if (window == null || string.IsNullOrEmpty(message))
            return;

        try
        {
            var request = JsonSerializer.Deserialize<OsRequest>(message, OsBridgeJsonContext.Default.OsRequest);

            // The JSON text "null" deserializes to null, and such a message gets no reply at all.
            if (request == null)
                return;

            var response = request.Type switch
            {
                "openFile"    => HandleOpenFile(window, request),
                "saveFile"    => HandleSaveFile(window, request),
                "openFolder"  => HandleOpenFolder(window, request),
                "getWindowState"  => HandleGetWindowState(window, request),
                "setWindowState"  => HandleSetWindowState(window, request),
                "setWindowTitle"  => HandleSetWindowTitle(window, request),
                "closeWindow"     => HandleCloseWindow(window, request),
                "openExternalUrl" => HandleOpenExternalUrl(request),
                "installClaudeExtension" => HandleInstallClaudeExtension(request),
                "openSoundSettings"      => HandleOpenSoundSettings(request),
                "revealInExplorer"       => HandleRevealInExplorer(request),
                "addFirewallRule"        => HandleAddFirewallRule(request),
                "setLaunchOnStartup"     => HandleSetLaunchOnStartup(request),
                "getLaunchOnStartup"     => HandleGetLaunchOnStartup(request),
                _ => CreateErrorResponse(request.RequestId, $"Unknown request type: {request.Type}")
            };

            // Every handler catches its own exceptions and returns a response, so each parsed
            // request gets exactly one reply.
            var json = JsonSerializer.Serialize(response, OsBridgeJsonContext.Default.OsResponse);
            window.SendWebMessage(json);
        }
        catch (Exception ex)
        {
            Log($"Error handling message: {ex.Message}");
            
            // Send error response
            try
            {
                // The request may not have parsed by this point, so its id is unknown and is left
                // empty.
                var errorResponse = new OsResponse
                {
                    Type = "error",
                    RequestId = "",
                    Success = false,
                    Error = ex.Message
                };
                var json = JsonSerializer.Serialize(errorResponse, OsBridgeJsonContext.Default.OsResponse);
                window.SendWebMessage(json);
            }
            catch
            {
                // Ignore nested errors
            }
        }
    }

    private static OsResponse HandleOpenFile(PhotinoWindow window, OsRequest request)
    {
        try
        {
            // Use the requested path, otherwise the last used or default documents folder
            var defaultPath = !string.IsNullOrEmpty(request.DefaultPath) ? request.DefaultPath : GetDefaultDirectory();

            var files = window.ShowOpenFile(
                title: request.Title ?? "Open File",
                defaultPath: defaultPath,
                multiSelect: request.MultiSelect,
                filters: ParseFilters(request.Filters));

            if (files != null && files.Length > 0)
            {
                // Only the first selection's folder is remembered.
                var directory = Path.GetDirectoryName(files[0]);
                if (_settings != null && !string.IsNullOrEmpty(directory))
                {
                    _settings.LastUsedDirectory = directory;
                    _saveSettings?.Invoke();
                }
            }

            return new OsResponse
            {
                Type = "openFileResult",
                RequestId = request.RequestId ?? "",
                Success = files != null && files.Length > 0,
                Files = files ?? []
            };
        }
        catch (Exception ex)
        {
            Log($"ShowOpenFile exception: {ex.Message}");
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    private static OsResponse HandleSaveFile(PhotinoWindow window, OsRequest request)
    {
        try
        {
            // If defaultPath is provided in the request, use it for initial directory.
            // If not provided or doesn't look like a full path, use the last directory or Documents folder.
            string defaultDir;
            // A value with a separator is treated as a full file path and reduced to its folder. A
            // bare name like "report.obmenia" is ignored and the remembered folder is used instead. A
            // root such as "C:\" has no parent, which gives an empty default.
            if (!string.IsNullOrEmpty(request.DefaultPath) &&
                (request.DefaultPath.Contains(Path.DirectorySeparatorChar) || request.DefaultPath.Contains(Path.AltDirectorySeparatorChar)))
            {
                defaultDir = Path.GetDirectoryName(request.DefaultPath) ?? "";
            }
            else
            {
                defaultDir = GetDefaultDirectory();
            }

            var filters = ParseFilters(request.Filters);
            string? filePath = null;

            try
            {
                filePath = window.ShowSaveFile(
                    title: request.Title ?? "Save File",
                    defaultPath: defaultDir,  // Just the directory path, not including filename
                    filters: filters);

                // Manually append extension if Photino didn't (e.g. Linux)
                if (!string.IsNullOrEmpty(filePath) && !Path.HasExtension(filePath) && filters != null && filters.Length > 0 && filters[0].extensions.Length > 0)
                {
                    // Only the first filter's first extension is used. With filters
                    // "Workspace|*.obmenia" and a chosen "C:\w\proj", the result is "C:\w\proj.obmenia".
                    var ext = filters[0].extensions[0];
                    if (!string.IsNullOrEmpty(ext))
                    {
                        filePath += $".{ext}";
                        Log($"Manually appended extension: {filePath}");
                    }
                }
            }
            catch (Exception ex)
            {
                // A dialog failure is logged and handled like a cancel: filePath stays null, and
                // the response carries Success false with no Error.
                Log($"ShowSaveFile exception: {ex.GetType().Name} - {ex.Message}");
            }

            if (!string.IsNullOrEmpty(filePath))
            {
                var directory = Path.GetDirectoryName(filePath);
                if (_settings != null && !string.IsNullOrEmpty(directory))
                {
                    _settings.LastUsedDirectory = directory;
                    // A save under .obmenia, compared case-insensitively, also records the file as
                    // the last workspace.
                    if (filePath.EndsWith(".obmenia", StringComparison.OrdinalIgnoreCase))
                    {
                        _settings.LastWorkspacePath = filePath;
                    }
                    _saveSettings?.Invoke();
                }
            }

            return new OsResponse
            {
                Type = "saveFileResult",
                RequestId = request.RequestId ?? "",
                Success = !string.IsNullOrEmpty(filePath),
                FilePath = filePath
            };
        }
        catch (Exception ex)
        {
            Log($"HandleSaveFile exception: {ex.Message}");
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    private static OsResponse HandleOpenFolder(PhotinoWindow window, OsRequest request)
    {
        try
        {
            // Use the requested path, otherwise the last used or default documents folder
            var defaultPath = !string.IsNullOrEmpty(request.DefaultPath) ? request.DefaultPath : GetDefaultDirectory();

            var folders = window.ShowOpenFolder(
                title: request.Title ?? "Select Folder",
                defaultPath: defaultPath,
                multiSelect: request.MultiSelect);

            if (folders != null && folders.Length > 0 && _settings != null)
            {
                // For folders the selection itself, not its parent, becomes the remembered
                // directory.
                _settings.LastUsedDirectory = folders[0];
                _saveSettings?.Invoke();
            }

            return new OsResponse
            {
                Type = "openFolderResult",
                RequestId = request.RequestId ?? "",
                Success = folders != null && folders.Length > 0,
                Files = folders
            };
        }
        catch (Exception ex)
        {
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    private static OsResponse HandleGetWindowState(PhotinoWindow window, OsRequest request)
    {
        try
        {
            // Get current window state information
            var state = new WindowStateData(window.Left, window.Top, window.Width, window.Height, window.Maximized);

            // Serialized through the same camelCase context setWindowState reads with
            var stateJson = JsonSerializer.Serialize(state, OsBridgeJsonContext.Default.WindowStateData);

            // getWindowState has no dedicated field, so the state JSON travels in FilePath and the
            // frontend has to parse it a second time.
            return new OsResponse
            {
                Type = "getWindowStateResult",
                RequestId = request.RequestId ?? "",
                Success = true,
                FilePath = stateJson // Using FilePath to pass the JSON data
            };
        }
        catch (Exception ex)
        {
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    private static OsResponse HandleSetWindowState(PhotinoWindow window, OsRequest request)
    {
        try
        {
            // Deserialize the window state data
            if (string.IsNullOrEmpty(request.Filters))
            {
                return CreateErrorResponse(request.RequestId, "Window state data is required");
            }

            // The window state arrives as JSON in Filters, the mirror of getWindowState's use of
            // FilePath.
            var stateData = JsonSerializer.Deserialize<WindowStateData>(request.Filters, OsBridgeJsonContext.Default.WindowStateData);
            if (stateData == null)
            {
                return CreateErrorResponse(request.RequestId, "Invalid window state data");
            }

            // Set window position and size
            window.SetLeft(stateData.X);
            window.SetTop(stateData.Y);
            window.SetWidth(stateData.Width);
            window.SetHeight(stateData.Height);
            window.SetMaximized(stateData.IsMaximized);

            return new OsResponse
            {
                Type = "setWindowStateResult",
                RequestId = request.RequestId ?? "",
                Success = true
            };
        }
        catch (Exception ex)
        {
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    private static OsResponse HandleSetWindowTitle(PhotinoWindow window, OsRequest request)
    {
        try
        {
            // Get the new title from the request
            var title = request.Title;

            if (string.IsNullOrEmpty(title))
            {
                return CreateErrorResponse(request.RequestId, "Window title is required");
            }

            // Set the window title
            window.SetTitle(title);

            Log($"Window title set to: {title}");

            return new OsResponse
            {
                Type = "setWindowTitleResult",
                RequestId = request.RequestId ?? "",
                Success = true
            };
        }
        catch (Exception ex)
        {
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    /// <summary>When true, the window-closing handler permits the close to proceed (set by closeWindow).</summary>
    public static bool AllowClose { get; set; } = false;

    private static OsResponse HandleCloseWindow(PhotinoWindow window, OsRequest request)
    {
        try
        {
            Log("Closing window requested via bridge");
            // The flag is set before Close so the closing handler sees it and lets this close
            // through.
            AllowClose = true;
            window.Close();
            return new OsResponse
            {
                Type = "closeWindowResult",
                RequestId = request.RequestId ?? "",
                Success = true
            };
        }
        catch (Exception ex)
        {
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    private static OsResponse HandleOpenExternalUrl(OsRequest request)
    {
        // Tracked separately so the catch blocks below can include the scheme in
        // diagnostics WITHOUT ever logging the URL's path/query for non-web links.
        string? schemeForLog = null;

        try
        {
            // request.DefaultPath carries the URL.
            var url = request.DefaultPath;
            if (string.IsNullOrWhiteSpace(url))
                return CreateErrorResponse(request.RequestId, "URL is required");

            // Only ever hand off real external web links, or the editor deep
            // links (vscode:/cursor:) to the OS — never an app-internal, file:, or
            // unexpected scheme route.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || !IsAllowedExternalUrlScheme(uri.Scheme))
                return CreateErrorResponse(request.RequestId, "Only http(s), vscode: and cursor: URLs are allowed");

            // Uri lowercases the scheme, so these exact comparisons and the allow-list match
            // whatever casing the caller used.
            var scheme = uri.Scheme;
            var isHttp = scheme == "http" || scheme == "https";
            if (!isHttp)
                schemeForLog = scheme;

            // AbsoluteUri hands the OS the parsed, escaped form rather than the raw string.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });

            Log(schemeForLog == null
                ? $"Opened external URL: {uri}"
                : $"Opened {schemeForLog}: install link");

            return new OsResponse
            {
                Type = "openExternalUrlResult",
                RequestId = request.RequestId ?? "",
                Success = true
            };
        }
        // A failure here (e.g. no app registered to handle the scheme → Win32Exception)
        // is logged and reported back to the caller.
        catch (Win32Exception wex) when (schemeForLog != null)
        {
            // These two filters only match when schemeForLog is set, that is, for vscode: or
            // cursor: links. Failures for http(s) fall through to the last catch.
            Log($"HandleOpenExternalUrl: opening a {schemeForLog}: install link failed (Win32 error {wex.NativeErrorCode})");
            // Rebuilding the exception from the native code yields the plain system text for that
            // error code, which keeps the link out of the message.
            return CreateErrorResponse(request.RequestId, new Win32Exception(wex.NativeErrorCode).Message); // localized OS message, e.g. "No application is associated..."
        }
        catch (Exception ex) when (schemeForLog != null)
        {
            Log($"HandleOpenExternalUrl: opening a {schemeForLog}: install link failed ({ex.GetType().Name})");
            return CreateErrorResponse(request.RequestId, $"Could not open the {schemeForLog}: link");
        }
        catch (Exception ex)
        {
            Log($"HandleOpenExternalUrl exception: {ex.Message}");
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    /// <summary>
    /// External-link schemes openUrl is willing to hand to the OS: plain web links
    /// plus the two editor deep-link schemes (vscode: / cursor:).
    /// </summary>
    internal static bool IsAllowedExternalUrlScheme(string? scheme) =>
        scheme is "http" or "https" or "vscode" or "cursor";

    private static OsResponse HandleInstallClaudeExtension(OsRequest request)
    {
        try
        {
            // The path is resolved from the app's base directory so it does not depend on the
            // working directory.
            var mcpbPath = Path.Combine(AppContext.BaseDirectory, "OBMENIA.mcpb");
            if (!File.Exists(mcpbPath))
                return CreateErrorResponse(request.RequestId, "OBMENIA.mcpb not found");

            // Launch the .mcpb with its default handler (Claude Desktop registers
            // the .mcpb extension). Full path so it resolves regardless of PATH.
            Process.Start(new ProcessStartInfo
            {
                FileName = mcpbPath,
                UseShellExecute = true
            });

            Log($"Opened Claude Desktop extension: {mcpbPath}");
            return new OsResponse
            {
                Type = "installClaudeExtensionResult",
                RequestId = request.RequestId ?? "",
                Success = true
            };
        }
        catch (Win32Exception wex)
        {
            Log($"HandleInstallClaudeExtension: no app for .mcpb ({wex.Message})");
            // A Win32Exception here is taken to mean no handler is registered for .mcpb.
            return CreateErrorResponse(request.RequestId, "Claude Desktop not found");
        }
        catch (Exception ex)
        {
            Log($"HandleInstallClaudeExtension exception: {ex.Message}");
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    /// <summary>Opens Windows Sound settings on the Playback tab.</summary>
    private static OsResponse HandleOpenSoundSettings(OsRequest request)
    {
        try
        {
            // mmsys.cpl ,0 -> the Playback tab (the default output).
            Process.Start(new ProcessStartInfo
            {
                FileName = "rundll32.exe",
                Arguments = "shell32.dll,Control_RunDLL mmsys.cpl,,0",
                UseShellExecute = true
            });

            Log("Opened Windows Sound settings (mmsys.cpl, Playback tab)");
            return new OsResponse
            {
                Type = "openSoundSettingsResult",
                RequestId = request.RequestId ?? "",
                Success = true
            };
        }
        catch (Exception ex)
        {
            Log($"HandleOpenSoundSettings exception: {ex.Message}");
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    /// <summary>
    /// Reveals a file's containing folder in Windows Explorer with the file pre-selected.
    /// Uses <c>explorer /select,"&lt;path&gt;"</c> with <c>UseShellExecute = false</c>.
    /// If the requested path doesn't exist but its parent does, opens just the parent
    /// folder so the user can find the file manually.
    /// </summary>
    private static OsResponse HandleRevealInExplorer(OsRequest request)
    {
        try
        {
            var path = request.DefaultPath;
            if (string.IsNullOrWhiteSpace(path))
                return CreateErrorResponse(request.RequestId, "Path is required");

            // Windows-only feature; other platforms get an error response.
            if (!OperatingSystem.IsWindows())
                return CreateErrorResponse(request.RequestId, "Reveal in Explorer is only supported on Windows");

            // Missing-file fallback: the file may have been moved or deleted.
            // Open the parent folder so the user can take it from there.
            if (!File.Exists(path))
            {
                // A directory path also fails File.Exists and lands here, so its parent opens
                // instead of the directory being selected.
                var parent = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                {
                    // Shell execution of a folder path opens it in the default file browser.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = parent,
                        UseShellExecute = true
                    });
                    Log($"File missing, opened parent folder: {parent}");
                    return new OsResponse
                    {
                        Type = "revealInExplorerResult",
                        RequestId = request.RequestId ?? "",
                        Success = true
                    };
                }
                return CreateErrorResponse(request.RequestId, "File not found");
            }

            // explorer.exe is started directly, with the path quoted after /select so a path with
            // spaces stays one argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = false
            });

            Log($"Revealed in Explorer: {path}");
            return new OsResponse
            {
                Type = "revealInExplorerResult",
                RequestId = request.RequestId ?? "",
                Success = true
            };
        }
        catch (Exception ex)
        {
            Log($"HandleRevealInExplorer exception: {ex.Message}");
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    /// <summary>
    /// Creates Windows Firewall inbound rules scoped to the app's executables so
    /// remote sessions and LAN discovery can reach it.
    ///
    /// Firewall changes require admin. Rather than elevate the whole app, netsh runs
    /// through a one-shot elevated cmd via the UAC "runas" verb.
    ///
    /// Existing rules with the same names are deleted first so repeated runs
    /// never leave duplicate or stale rules behind.
    /// </summary>
    private static OsResponse HandleAddFirewallRule(OsRequest request)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return CreateErrorResponse(request.RequestId, "Firewall rules can only be added on Windows");

            var dir = AppContext.BaseDirectory;
            // API process: TCP <ApiPort> (remote sessions) and UDP <DiscoveryPort> (discovery).
            // Web process: TCP <UiPort>.
            var apiExe = Path.Combine(dir, "OBMENIA.Api.exe");
            var webExe = Path.Combine(dir, "OBMENIA.Web.exe");
            // Without loaded settings the rules fall back to ports 5000 (API), 5001 (UI) and 5002
            // (discovery, UDP).
            var apiPort = _settings?.ApiPort ?? 5000;
            var webPort = _settings?.UiPort ?? 5001;
            var discoveryPort = _settings?.DiscoveryPort ?? 5002;
            // Commands are joined with & so each one runs whatever the previous returned, and a
            // delete that finds no rule does not stop the adds. cmd /c reports the exit code of
            // the last command in the chain. Rule names must match between delete and add, or
            // repeated runs pile up rules.
            var netshCmd =
                $"netsh advfirewall firewall delete rule name=\"OBMENIA API (LAN)\" & " +
                $"netsh advfirewall firewall delete rule name=\"OBMENIA UI (LAN)\" & " +
                $"netsh advfirewall firewall delete rule name=\"OBMENIA Discovery (LAN)\" & " +
                $"netsh advfirewall firewall add rule name=\"OBMENIA API (LAN)\" dir=in action=allow program=\"{apiExe}\" localport={apiPort} protocol=tcp enable=yes & " +
                $"netsh advfirewall firewall add rule name=\"OBMENIA UI (LAN)\" dir=in action=allow program=\"{webExe}\" localport={webPort} protocol=tcp enable=yes & " +
                $"netsh advfirewall firewall add rule name=\"OBMENIA Discovery (LAN)\" dir=in action=allow program=\"{apiExe}\" localport={discoveryPort} protocol=udp enable=yes";

            // The runas verb only takes effect through shell execution, so UseShellExecute must
            // stay true. The whole chain then runs elevated while the app itself does not.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c {netshCmd}",
                UseShellExecute = true,
                Verb = "runas",          // one-shot UAC consent, netsh only
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // With shell execution Process.Start can return null, hence the null checks.
            // WaitForExit blocks this handler until the user answers the prompt and netsh
            // finishes.
            var proc = Process.Start(psi);   // throws Win32Exception if user declines UAC
            proc?.WaitForExit();

            // Surface a failing netsh rather than reporting a silent success.
            if (proc != null && proc.ExitCode != 0)
            {
                Log($"Firewall rule netsh exited with code {proc.ExitCode}");
                return CreateErrorResponse(request.RequestId, $"Firewall command failed (exit {proc.ExitCode})");
            }

            Log($"Added LAN firewall rules (API :{apiPort}, UI :{webPort}, Discovery :{discoveryPort}/udp)");
            return new OsResponse
            {
                Type = "addFirewallRuleResult",
                RequestId = request.RequestId ?? "",
                Success = true
            };
        }
        catch (Win32Exception)
        {
            // User clicked "No" on the UAC prompt — not an error worth a scary toast.
            return CreateErrorResponse(request.RequestId, "Firewall change was cancelled (administrator approval is required).");
        }
        catch (Exception ex)
        {
            Log($"HandleAddFirewallRule exception: {ex.Message}");
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    private static OsResponse HandleSetLaunchOnStartup(OsRequest request)
    {
        try
        {
            // Off Windows this does nothing yet still reports Success and echoes the requested
            // state.
            if (OperatingSystem.IsWindows())
                SetLaunchOnStartup(request.Enabled);

            return new OsResponse
            {
                Type = "setLaunchOnStartupResult",
                RequestId = request.RequestId ?? "",
                Success = true,
                Enabled = request.Enabled
            };
        }
        catch (Exception ex)
        {
            Log($"HandleSetLaunchOnStartup exception: {ex.Message}");
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    private static OsResponse HandleGetLaunchOnStartup(OsRequest request)
    {
        try
        {
            // Off Windows the state always reads as disabled.
            var enabled = OperatingSystem.IsWindows() && IsLaunchOnStartupEnabled();
            return new OsResponse
            {
                Type = "getLaunchOnStartupResult",
                RequestId = request.RequestId ?? "",
                Success = true,
                Enabled = enabled
            };
        }
        catch (Exception ex)
        {
            Log($"HandleGetLaunchOnStartup exception: {ex.Message}");
            return CreateErrorResponse(request.RequestId, ex.Message);
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsLaunchOnStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // A missing key, a missing value, a non-string value or an empty string all read as
        // disabled.
        return key?.GetValue(RunValueName) is string value && !string.IsNullOrEmpty(value);
    }

    [SupportedOSPlatform("windows")]
    private static void SetLaunchOnStartup(bool enabled)
    {
        if (enabled)
        {
            var exePath = Environment.ProcessPath;
            // Without a known process path nothing is written, and any earlier registration stays
            // as it was.
            if (string.IsNullOrEmpty(exePath))
            {
                Log("Cannot enable launch-on-startup: process path is unknown.");
                return;
            }
            // CreateSubKey opens the key or creates it, so enabling works on a profile that has no
            // Run key.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            // The path is quoted so a folder with spaces is not split when Windows runs the entry
            // at sign-in.
            key?.SetValue(RunValueName, $"\"{exePath}\"");
            Log($"Registered launch-on-startup -> {exePath}");
        }
        else
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing Run key (null) and a missing value are both tolerated, so disabling can
            // repeat without error.
            key?.DeleteValue(RunValueName, throwOnMissingValue: false);
            Log("Unregistered launch-on-startup.");
        }
    }

    /// <summary>
    /// Reconciles the OS-side launch-on-startup registration with the desired
    /// setting. This app can be relocated, so the registered exe path can go
    /// stale and must be rewritten. Safe to call before the window exists.
    /// </summary>
    public static void ReconcileLaunchOnStartup(bool desiredEnabled, Action<string>? logger = null)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return;
            // This only fills the logger if none is set. RegisterHandlers later replaces it
            // unconditionally.
            _logger ??= logger;
            // Enabling always rewrites the value with the current process path, which refreshes an
            // entry left behind by a relocated install.
            SetLaunchOnStartup(desiredEnabled);
        }
        catch (Exception ex)
        {
            (logger ?? _logger)?.Invoke($"[OsBridge] ReconcileLaunchOnStartup failed: {ex.Message}");
        }
    }

    private static string GetDefaultDirectory()
    {
        // Use last used directory if available
        var lastDir = _settings?.LastUsedDirectory ?? "";
        // A remembered folder that no longer exists is skipped.
        if (!string.IsNullOrEmpty(lastDir) && Directory.Exists(lastDir))
            return lastDir;

        // Default to MyDocuments\OBMENIA
        var defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OBMENIA");
        // Calling this creates the Documents\OBMENIA folder if it is absent, even when the dialog is
        // then cancelled.
        if (!Directory.Exists(defaultDir))
            Directory.CreateDirectory(defaultDir);
        return defaultDir;
    }

    /// <summary>
    /// Parses filter strings in "Description|*.ext|Description2|*.ext2" format.
    /// </summary>
    private static (string name, string[] extensions)[]? ParseFilters(string? filterString)
    {
        if (string.IsNullOrEmpty(filterString))
            return null;

        var filters = new List<(string name, string[] extensions)>();
        var parts = filterString.Split('|');

        // Entries are read as name/pattern pairs, and an unpaired trailing name is dropped.
        // "Workspace|*.obmenia;*.json|All|*.*" yields ("Workspace", ["obmenia","json"]) and ("All",
        // ["*"]).
        for (int i = 0; i < parts.Length - 1; i += 2)
        {
            var name = parts[i].Trim();
            var extPatterns = parts[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries);
            var extensions = new string[extPatterns.Length];
            for (int j = 0; j < extPatterns.Length; j++)
            {
                // A leading '*' and then a leading '.' are stripped, so "*.obmenia", ".obmenia" and
                // "obmenia" all become "obmenia".
                extensions[j] = extPatterns[j].Trim().TrimStart('*').TrimStart('.');
            }
            filters.Add((name, extensions));
        }

        // Null rather than an empty array is returned when no pair was found, the same as for an
        // empty string.
        return filters.Count > 0 ? filters.ToArray() : null;
    }

    /// <summary>
    /// Type is always "error", so the request's own result type is not echoed, and RequestId is the
    /// only link back to the request.
    /// </summary>
    private static OsResponse CreateErrorResponse(string? requestId, string error)
    {
        return new OsResponse
        {
            Type = "error",
            RequestId = requestId ?? "",
            Success = false,
            Error = error
        };
    }
}

/// <summary>
/// Represents a request from the frontend to perform an OS operation.
/// </summary>
public class OsRequest
{
    /// <summary>
    /// Type selects the handler, and an unrecognized value gets an "Unknown request type" error.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public string? RequestId { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// This carries more than dialog paths: it holds the URL for openExternalUrl and the target for
    /// revealInExplorer.
    /// </summary>
    public string? DefaultPath { get; set; }
    /// <summary>
    /// This also carries the window-state JSON for setWindowState.
    /// </summary>
    public string? Filters { get; set; }
    public bool MultiSelect { get; set; }
    /// <summary>
    /// Only setLaunchOnStartup reads this.
    /// </summary>
    public bool Enabled { get; set; }
}

/// <summary>
/// Represents a response from the OS to the frontend.
/// </summary>
public class OsResponse
{
    public string Type { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string[]? Files { get; set; }
    /// <summary>
    /// This also carries the window-state JSON returned by getWindowState.
    /// </summary>
    public string? FilePath { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Only the launch-on-startup handlers set this.
    /// </summary>
    public bool Enabled { get; set; }
}

/// <summary>
/// Represents window state data for persistence.
/// </summary>
public record WindowStateData(
    int X,
    int Y,
    int Width,
    int Height,
    bool IsMaximized);
