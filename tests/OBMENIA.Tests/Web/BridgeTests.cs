/*
 * Runs the shell's bridges on the console-backed PhotinoWindow, which reads page messages as lines
 * from a StringReader and writes replies to a StringWriter. Each test scripts the page side as
 * JSON lines and either registers handlers or runs the shell. It then waits for the window to
 * close and picks JSON replies out of the output by their type field. Besides JSON, the output
 * holds plain lines such as page names and a final "closed" line.
 */
using System.Text.Json;
using OBMENIA.Audio.Managers;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Stubs.LicenseServer;
using OBMENIA.Tests.Licensing;
using OBMENIA.Web;
using Photino.NET;

namespace OBMENIA.Tests.Web;

/// <summary>The shell's bridges on the console window stand-in: page messages in, replies out.</summary>
public class BridgeTests
{
    private static (PhotinoWindow Window, StringWriter Output) Window(params string[] lines)
    {
        var output = new StringWriter();
        // A newline also follows the last line, so the final message is read as a whole line.
        return (new PhotinoWindow(new StringReader(string.Join('\n', lines) + "\n"), output), output);
    }

    /// <summary>
    /// Only lines starting with { are parsed, because the plain lines between replies would fail
    /// JSON parsing.
    /// </summary>
    private static List<JsonElement> Replies(StringWriter output) => output.ToString()
        .Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Where(l => l.StartsWith('{'))
        .Select(l => JsonDocument.Parse(l).RootElement)
        .ToList();

    private static async Task<JsonElement> WaitFor(StringWriter output, string type)
    {
        // Polls up to 100 times at 50 ms, about five seconds in all, before throwing with the
        // awaited type as the message.
        for (var i = 0; i < 100; i++)
        {
            var reply = Replies(output).FirstOrDefault(r => r.GetProperty("type").GetString() == type);
            // FirstOrDefault yields a default JsonElement when nothing matches, and its kind is
            // Undefined.
            if (reply.ValueKind != JsonValueKind.Undefined)
                return reply;
            await Task.Delay(50);
        }
        throw new TimeoutException(type);
    }

    [Fact]
    public async Task Shell_start_shows_the_licence_page_status_when_unlicensed_and_exits()
    {
        var (window, output) = Window("""{"type":"pageReady"}""", """{"type":"exit"}""");

        // Run gets the scripted window; unlicensed, the page must receive an error-level
        // initStatus and the licence page before exit closes the window.
        OBMENIA.Web.Program.Run(window);

        var init = await WaitFor(output, "initStatus");
        Assert.Equal("error", init.GetProperty("level").GetString());
        Assert.Contains("license.html", output.ToString());
        Assert.EndsWith("closed", output.ToString().TrimEnd());
    }

    [Fact]
    public async Task Licence_page_activation_is_refused_offline_request_written_and_exit_raised()
    {
        await using var server = await LicenseServerStub.StartAsync();
        // The manager points at a local licence server stub that refuses activation and keeps its
        // licence in memory.
        var manager = LicenseTestKit.Manager(server.BaseUrl, new MemoryLicenseStore());
        var reqFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "x.req");
        // The file path is JSON-serialized so that backslashes and quotes in the temp path stay
        // valid inside the message; the $$ raw string takes double braces for interpolation.
        var (window, output) = Window(
            """{"type":"activate","licenseKey":"ABC"}""",
            $$"""{"type":"generateReq","licenseKey":"ABC","filePath":{{JsonSerializer.Serialize(reqFile)}}}""",
            """{"type":"launchApp"}""",
            """{"type":"exit"}""");
        var bridge = new LicenseBridge(manager, _ => { });
        var launched = false;
        bridge.OnLaunchApp += () => launched = true;
        // Wiring OnExit to Close lets the scripted exit message end WaitForClose.
        bridge.OnExit += window.Close;
        bridge.RegisterHandlers(window);

        window.WaitForClose();

        var activate = await WaitFor(output, "activateResult");
        Assert.False(activate.GetProperty("success").GetBoolean());
        Assert.Equal(LicenseServerStub.RefusalMessage, activate.GetProperty("message").GetString());
        Assert.True((await WaitFor(output, "generateReqResult")).GetProperty("success").GetBoolean());
        Assert.True(File.Exists(reqFile));
        // launchApp arrives after a refused activation, and OnLaunchApp must not fire.
        Assert.False(launched);
        Assert.Contains("\nclosed", output.ToString());
    }

    [Fact]
    public void Os_bridge_window_state_round_trips_and_unknown_requests_get_an_error()
    {
        // The window state travels as a JSON string inside the filters field and comes back as a
        // string inside filePath, so the reply is parsed twice.
        var (window, output) = Window(
            """{"type":"setWindowState","requestId":"1","filters":"{\"x\":10,\"y\":20,\"width\":800,\"height\":600,\"isMaximized\":true}"}""",
            """{"type":"getWindowState","requestId":"2"}""",
            """{"type":"activate","requestId":"3"}""");
        // activate is a licence-bridge message that OsBridge does not handle, so it must answer
        // with an error carrying requestId 3.
        OsBridge.RegisterHandlers(window, new AppSettings());

        window.WaitForClose();

        var replies = Replies(output);
        var state = JsonDocument.Parse(replies.Single(r => r.GetProperty("type").GetString() == "getWindowStateResult")
            .GetProperty("filePath").GetString()!).RootElement;
        Assert.Equal((10, 20, 800, 600, true), (state.GetProperty("x").GetInt32(), state.GetProperty("y").GetInt32(),
            state.GetProperty("width").GetInt32(), state.GetProperty("height").GetInt32(), state.GetProperty("isMaximized").GetBoolean()));
        Assert.Contains(replies, r => r.GetProperty("type").GetString() == "error" && r.GetProperty("requestId").GetString() == "3");
    }

    [Fact]
    public void A_setting_the_api_saved_survives_a_dialog_of_the_os_bridge()
    {
        var path = OBMENIA.Web.Program.SettingsPath;
        // The settings file is the app's own, so its content is kept here and then restored, or
        // the file deleted, in finally.
        var before = File.Exists(path) ? File.ReadAllText(path) : null;
        // The shell copy starts from defaults and never sees the values written to disk below.
        var shellCopy = new AppSettings();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new UserSettingsWrapper(new AppSettings { LaunchOnStartup = true, Language = "uk" }),
                UserSettingsJsonContext.Default.UserSettingsWrapper));
            // The line after openFolder serves as the folder chosen in the dialog.
            var (window, _) = Window("""{"type":"openFolder","requestId":"1"}""", "/music");
            // The save callback writes the shell copy, which the dialog changes.
            OsBridge.RegisterHandlers(window, shellCopy, null, () => OBMENIA.Web.Program.SaveSettings(shellCopy));

            window.WaitForClose();

            var saved = JsonSerializer.Deserialize(File.ReadAllText(path), UserSettingsJsonContext.Default.UserSettingsWrapper)!.AppSettings;
            // The saved file must keep LaunchOnStartup and Language from disk while gaining the
            // chosen directory, so saving the shell copy must not overwrite values it never
            // loaded.
            Assert.Equal((true, "uk", "/music"), (saved.LaunchOnStartup, saved.Language, saved.LastUsedDirectory));
        }
        finally
        {
            if (before is null) File.Delete(path);
            else File.WriteAllText(path, before);
        }
    }
}
