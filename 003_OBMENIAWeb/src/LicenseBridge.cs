/*
 * Connects a licensing page in a Photino web view to the LicenseManager. JSON messages from the
 * page reach HandleMessage through the handler that RegisterHandlers installs. HandleMessage reads
 * each message's "type" field and routes it to activation, trial, offline request or licence file
 * handlers, or to native file dialogs. Every reply goes back through SendResponse as a serialized
 * LicenseResponse. RegisterHandlers must run first, because it stores the window that SendResponse
 * writes to; a successful activation, trial start or licence load sets the flag that lets a later
 * launchApp message raise OnLaunchApp.
 */
namespace OBMENIA.Web;

using System.Text.Json;
using OBMENIA.Licensing.Models;
using OBMENIA.Licensing.Services;
using Photino.NET;

/// <summary>
/// JSON response sent from backend to renderer.
/// </summary>
public class LicenseResponse
{
    /// <summary>
    /// Names the kind of reply, such as "activateResult" or "openFileResult"; the other fields are
    /// filled only by the reply kinds that use them.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Level { get; set; }
    /// <summary>
    /// Carries back the requestId sent with a saveFile or openFile message, or empty when none was
    /// sent, so the page can match a dialog result to its request.
    /// </summary>
    public string? RequestId { get; set; }
    public string? FilePath { get; set; }
    public string[]? Files { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Set only by SendInitStatus, and only when the checked status is TrialExpired.
    /// </summary>
    public bool TrialExpired { get; set; }
}

/// <summary>
/// WebMessageReceived bridge for license management.
/// </summary>
public sealed class LicenseBridge
{
    private readonly LicenseManager _licenseManager;
    private readonly Action<string> _logger;
    /// <summary>
    /// Stored by RegisterHandlers and read by SendResponse; while it is null, responses are dropped
    /// without error.
    /// </summary>
    private PhotinoWindow? _window;
    /// <summary>
    /// Set by a successful activation, trial start or licence file load, and never cleared in this
    /// class; launchApp messages are ignored until it is true.
    /// </summary>
    private bool _activationComplete;
    /// <summary>
    /// Once Disable sets this, HandleMessage returns at once for every incoming message.
    /// </summary>
    private bool _disabled;

    public event Action? OnLaunchApp;
    public event Action? OnExit;

    public LicenseBridge(LicenseManager licenseManager, Action<string> logger)
    {
        _licenseManager = licenseManager;
        _logger = logger;
    }

    public void RegisterHandlers(PhotinoWindow window)
    {
        // Stored before the handler is registered, so replies from the first message already have
        // a window to go to.
        _window = window;

        window.RegisterWebMessageReceivedHandler((sender, message) =>
        {
            // The cast yields null when the sender is not a PhotinoWindow, and HandleMessage then
            // ignores the message.
            HandleMessage(sender as PhotinoWindow, message);
        });
    }

    /// <summary>
    /// Sends initStatus event after page load.
    /// </summary>
    public void SendInitStatus(LicenseCheckResult? checkResult, string version)
    {
        var response = new LicenseResponse
        {
            Type = "initStatus",
            Version = version,
        };

        if (checkResult != null)
        {
            response.Message = checkResult.Message;
            // Trial and any status not listed map to "info"; expired, blocked, revoked and None
            // map to "error". When checkResult is null, only Type and Version are sent and Level
            // stays null.
            response.Level = checkResult.Status switch
            {
                LicenseStatus.Trial => "info",
                LicenseStatus.TrialExpired => "error",
                LicenseStatus.Expired => "error",
                LicenseStatus.Blocked or LicenseStatus.Revoked or LicenseStatus.None => "error",
                _ => "info",
            };

            response.TrialExpired = checkResult.Status == LicenseStatus.TrialExpired;
        }

        SendResponse(response);
    }

    private void HandleMessage(PhotinoWindow? window, string message)
    {
        // Empty messages and messages arriving after Disable get no reply at all, not even an
        // error.
        if (_disabled || window == null || string.IsNullOrEmpty(message))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            // GetProperty throws when "type" is missing, and the catch below turns that into an
            // "error" reply. A type not listed in the switch falls through with no reply.
            var type = root.GetProperty("type").GetString();

            switch (type)
            {
                case "activate":
                    var licenseKey = root.GetProperty("licenseKey").GetString() ?? string.Empty;
                    // The returned task is discarded, so HandleMessage returns before activation
                    // finishes. The async handler catches its own failures and sends its result
                    // when done.
                    _ = HandleActivateAsync(licenseKey);
                    break;

                case "startTrial":
                    _ = HandleStartTrialAsync();
                    break;

                case "purchase":
                    HandlePurchase();
                    break;

                case "generateReq":
                    // Both properties are required; if either is missing, GetProperty throws and
                    // the outer catch replies with type "error" rather than "generateReqResult".
                    var genLicenseKey = root.GetProperty("licenseKey").GetString() ?? string.Empty;
                    var genFilePath = root.GetProperty("filePath").GetString() ?? string.Empty;
                    HandleGenerateReq(genLicenseKey, genFilePath);
                    break;

                case "loadLic":
                    var loadFilePath = root.GetProperty("filePath").GetString() ?? string.Empty;
                    _ = HandleLoadLicAsync(loadFilePath);
                    break;

                case "launchApp":
                    // Prevents launching before a licence or trial has been accepted in this
                    // session.
                    if (!_activationComplete)
                    {
                        break;
                    }
                    OnLaunchApp?.Invoke();
                    break;

                case "exit":
                    OnExit?.Invoke();
                    break;

                case "saveFile":
                    HandleSaveFileDialog(window, root);
                    break;

                case "openFile":
                    HandleOpenFileDialog(window, root);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only parse and dispatch failures land here. Failures inside the async handlers
            // happen after this method has returned and are reported by those handlers.
            _logger($"[LicenseBridge] Error: {ex.Message}");
            SendResponse(new LicenseResponse
            {
                Type = "error",
                Success = false,
                Message = ex.Message,
            });
        }
    }

    private async Task HandleActivateAsync(string licenseKey)
    {
        try
        {
            _logger("[LicenseBridge] Activating license...");

            var result = await _licenseManager.ActivateAsync(licenseKey);

            if (result.Status == LicenseStatus.Valid)
            {
                // Only a Valid status counts as success; every other status returns the manager's
                // message with Success false.
                _activationComplete = true;
                SendResponse(new LicenseResponse
                {
                    Type = "activateResult",
                    Success = true,
                });
            }
            else
            {
                SendResponse(new LicenseResponse
                {
                    Type = "activateResult",
                    Success = false,
                    Message = result.Message,
                });
            }
        }
        catch (Exception ex)
        {
            _logger($"[LicenseBridge] Activation error: {ex.Message}");
            SendResponse(new LicenseResponse
            {
                Type = "activateResult",
                Success = false,
                Message = $"Activation failed: {ex.Message}",
            });
        }
    }

    private async Task HandleStartTrialAsync()
    {
        try
        {
            _logger("[LicenseBridge] Starting trial...");

            var result = await _licenseManager.StartTrialAsync();

            // A trial counts as started only when the returned status is Trial.
            if (result.Status == LicenseStatus.Trial)
            {
                _activationComplete = true;
                SendResponse(new LicenseResponse
                {
                    Type = "trialResult",
                    Success = true,
                    Message = result.Message,
                });
            }
            else
            {
                SendResponse(new LicenseResponse
                {
                    Type = "trialResult",
                    Success = false,
                    Message = result.Message,
                });
            }
        }
        catch (Exception ex)
        {
            _logger($"[LicenseBridge] Trial error: {ex.Message}");
            SendResponse(new LicenseResponse
            {
                Type = "trialResult",
                Success = false,
                Message = $"Trial failed: {ex.Message}",
            });
        }
    }

    private void HandlePurchase()
    {
        try
        {
            // UseShellExecute passes the address to the system's default handler; a failure is
            // only logged, and the page gets no reply.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://shop.example/en/buy/",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            _logger($"[LicenseBridge] Failed to open purchase URL: {ex.Message}");
        }
    }

    private void HandleGenerateReq(string licenseKey, string filePath)
    {
        try
        {
            var reqContent = _licenseManager.GenerateOfflineRequest(licenseKey);
            // WriteAllText replaces any existing file at the path. A failure here or in request
            // generation is reported as generateReqResult with Success false.
            File.WriteAllText(filePath, reqContent);
            _logger($"[LicenseBridge] .req file saved to {filePath}");

            SendResponse(new LicenseResponse
            {
                Type = "generateReqResult",
                Success = true,
            });
        }
        catch (Exception ex)
        {
            _logger($"[LicenseBridge] Failed to generate .req: {ex.Message}");
            SendResponse(new LicenseResponse
            {
                Type = "generateReqResult",
                Success = false,
                Message = ex.Message,
            });
        }
    }

    private async Task HandleLoadLicAsync(string filePath)
    {
        try
        {
            // A missing or unreadable file throws, and the catch replies with loadLicResult,
            // Success false and the exception message.
            var licContent = await File.ReadAllTextAsync(filePath);
            var result = await _licenseManager.LoadOfflineLicenseAsync(licContent);

            if (result.Status == LicenseStatus.Valid)
            {
                _activationComplete = true;
                SendResponse(new LicenseResponse
                {
                    Type = "loadLicResult",
                    Success = true,
                });
            }
            else
            {
                SendResponse(new LicenseResponse
                {
                    Type = "loadLicResult",
                    Success = false,
                    Message = result.Message,
                });
            }
        }
        catch (Exception ex)
        {
            _logger($"[LicenseBridge] Failed to load .lic: {ex.Message}");
            SendResponse(new LicenseResponse
            {
                Type = "loadLicResult",
                Success = false,
                Message = ex.Message,
            });
        }
    }

    private void HandleSaveFileDialog(PhotinoWindow? window, JsonElement root)
    {
        try
        {
            // Each optional field falls back to a default when it is absent or JSON null: an empty
            // request id, a fixed title, and no filters.
            var requestId = root.TryGetProperty("requestId", out var reqIdProp) ? reqIdProp.GetString() ?? "" : "";
            var title = root.TryGetProperty("title", out var titleProp) ? titleProp.GetString() ?? "Save File" : "Save File";
            var filtersString = root.TryGetProperty("filters", out var filtersProp) ? filtersProp.GetString() : null;

            var filters = ParseFilters(filtersString);
            var filePath = window?.ShowSaveFile(title, "", filters);

            // Appends the first pattern of the first filter when the chosen name has none. For
            // example, with filters "Requests|*.req", choosing "license" yields "license.req". A
            // name that already has an extension is left unchanged.
            if (!string.IsNullOrEmpty(filePath) && !Path.HasExtension(filePath) && filters != null && filters.Length > 0 && filters[0].Item2.Length > 0)
            {
                var ext = filters[0].Item2[0];
                if (!string.IsNullOrEmpty(ext))
                {
                    filePath = $"{filePath}.{ext}";
                    _logger($"[LicenseBridge] Manually appended extension: {filePath}");
                }
            }

            SendResponse(new LicenseResponse
            {
                Type = "saveFileResult",
                RequestId = requestId,
                Success = !string.IsNullOrEmpty(filePath),
                FilePath = filePath,
            });
        }
        catch (Exception ex)
        {
            // On failure, nothing is sent back, so no saveFileResult arrives for this requestId.
            _logger($"[LicenseBridge] Save dialog error: {ex.Message}");
        }
    }

    private void HandleOpenFileDialog(PhotinoWindow? window, JsonElement root)
    {
        try
        {
            var requestId = root.TryGetProperty("requestId", out var reqIdProp) ? reqIdProp.GetString() ?? "" : "";
            var title = root.TryGetProperty("title", out var titleProp) ? titleProp.GetString() ?? "Open File" : "Open File";
            var filtersString = root.TryGetProperty("filters", out var filtersProp) ? filtersProp.GetString() : null;

            var filters = ParseFilters(filtersString);
            // The third argument is false, so only one file can be chosen.
            var files = window?.ShowOpenFile(title, "", false, filters);

            SendResponse(new LicenseResponse
            {
                Type = "openFileResult",
                RequestId = requestId,
                Success = files != null && files.Length > 0,
                Files = files,
            });
        }
        catch (Exception ex)
        {
            // As with the save dialog, a failure here is only logged and no openFileResult is
            // sent.
            _logger($"[LicenseBridge] Open dialog error: {ex.Message}");
        }
    }

    private void SendResponse(LicenseResponse response)
    {
        try
        {
            // Serializes through the LicenseBridgeJsonContext serializer context, using its
            // LicenseResponse entry rather than runtime reflection.
            var json = JsonSerializer.Serialize(response, LicenseBridgeJsonContext.Default.LicenseResponse);
            _window?.SendWebMessage(json);
        }
        catch (Exception ex)
        {
            _logger($"[LicenseBridge] Failed to send response: {ex.Message}");
        }
    }

    public void Disable()
    {
        _disabled = true;
    }

    /// <summary>
    /// Converts JS-style filter string to Photino format.
    /// "All files (*.*)|*.*|Licence files|*.req"
    /// → {("All files (*.*)", ["*"]), ("Licence files", ["req"])}
    /// </summary>
    private static (string, string[])[]? ParseFilters(string? filterString)
    {
        if (string.IsNullOrEmpty(filterString))
        {
            return null;
        }

        var result = new List<(string, string[])>();
        var parts = filterString.Split('|');

        // Parts are read in label/pattern pairs; with an odd count, the final unpaired part is
        // ignored. "Text|*.txt|Logs" yields a single "Text" filter.
        for (int i = 0; i < parts.Length - 1; i += 2)
        {
            var label = parts[i].Trim();
            // Several patterns may share one label, separated by semicolons; empty entries such as
            // a trailing ";" are dropped.
            var extPatterns = parts[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries);
            var exts = new string[extPatterns.Length];
            for (int j = 0; j < extPatterns.Length; j++)
            {
                // Strips leading asterisks and then leading dots. For example, " *.txt" becomes
                // "txt" and "*.*" becomes "*".
                exts[j] = extPatterns[j].Trim().TrimStart('*').TrimStart('.');
            }
            result.Add((label, exts));
        }

        // Returns null rather than an empty array when no complete pair was found, so the dialogs
        // get no filters.
        return result.Count > 0 ? result.ToArray() : null;
    }
}
