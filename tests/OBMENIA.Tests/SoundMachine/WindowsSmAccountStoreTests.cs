/*
 * Checks that WindowsSmAccountStore keeps accounts in a file that a fresh store instance can read
 * back. A file it cannot read is renamed aside with a .bad suffix and treated as holding no
 * accounts.
 */
using Microsoft.Extensions.Logging.Abstractions;
using OBMENIA.SoundMachine.Accounts;

namespace OBMENIA.Tests.SoundMachine;

public class WindowsSmAccountStoreTests
{
    /// <summary>
    /// Each call names accounts.dat inside its own new GUID-named folder under the temp path, so
    /// tests never share a file; the folder itself is not created here.
    /// </summary>
    private static string TempFile() => Path.Combine(Path.GetTempPath(), "obmenia-sm-" + Guid.NewGuid().ToString("N"), "accounts.dat");

    [Fact]
    public async Task Account_round_trips_through_the_protected_file()
    {
        string path = TempFile();
        var account = new SmAccount { Id = Guid.NewGuid(), DisplayName = "Bar", Username = "u", Password = "p w", CreatedAt = DateTimeOffset.UnixEpoch };
        await new WindowsSmAccountStore(NullLogger<WindowsSmAccountStore>.Instance, path).SaveAsync(account);

        // A second instance reads the file, so the values must come from disk rather than from the
        // instance that saved them.
        var store = new WindowsSmAccountStore(NullLogger<WindowsSmAccountStore>.Instance, path);
        var loaded = await store.GetAsync(account.Id);

        Assert.Equal(("Bar", "u", "p w", DateTimeOffset.UnixEpoch), (loaded!.DisplayName, loaded.Username, loaded.Password, loaded.CreatedAt));
        Assert.True(await store.DeleteAsync(account.Id));
        Assert.Empty(await store.ListAsync());
    }

    [Fact]
    public async Task Unreadable_file_is_set_aside_and_reads_as_empty()
    {
        string path = TempFile();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, "not json");

        // Listing is the first read, and it must move the bad file to path.bad and leave nothing
        // at the original path.
        Assert.Empty(await new WindowsSmAccountStore(NullLogger<WindowsSmAccountStore>.Instance, path).ListAsync());
        Assert.True(File.Exists(path + ".bad"));
        Assert.False(File.Exists(path));
    }
}
