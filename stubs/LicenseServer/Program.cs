// Licence server stand-in (see LicenseServerStub): dotnet run --project stubs/LicenseServer [-- port]
using OBMENIA.Stubs.LicenseServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 5099;
await using var server = await LicenseServerStub.StartAsync(port);
Console.WriteLine($"Licence server stand-in on {server.BaseUrl} - set OBMENIA_LICENSE_API={server.BaseUrl}");
await server.WaitForShutdownAsync();

// Kept internal: the .NET 10 generator would make it public and clash with the API's Program in the tests.
internal partial class Program;
