// Stand-in for the vendor's licence server (LicenseConstants.ApiBaseUrl), which is never reached from
// here: a loopback HTTP server that answers every route with a refusal in the server's ApiResponse format,
// {"success":false,"error":{"code":"LICENSE_INVALID","message":...}}. It never grants anything.
namespace OBMENIA.Stubs.LicenseServer;

public sealed class LicenseServerStub : IAsyncDisposable
{
    public const string RefusalCode = "LICENSE_INVALID";
    public const string RefusalMessage = "This licence server stand-in grants no licences.";

    private readonly WebApplication _app;

    private LicenseServerStub(WebApplication app) => _app = app;

    /// <summary>Base URL with the bound port, e.g. http://127.0.0.1:5099/.</summary>
    public string BaseUrl => _app.Urls.First().TrimEnd('/') + "/";

    /// <summary>Starts on 127.0.0.1; port 0 takes a free one.</summary>
    public static async Task<LicenseServerStub> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.Run(context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return context.Response.WriteAsJsonAsync(new Refusal(false, new RefusalError(RefusalCode, RefusalMessage)));
        });
        await app.StartAsync();
        return new LicenseServerStub(app);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private sealed record Refusal(bool success, RefusalError error);
    private sealed record RefusalError(string code, string message);
}
