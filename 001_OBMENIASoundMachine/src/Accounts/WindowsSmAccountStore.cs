/*
 * Keeps SoundMachine accounts as JSON in one file encrypted with Windows DPAPI for the current
 * user. Each public operation holds one semaphore while it loads and decrypts the whole file. Save
 * and delete edit the list in memory, then re-encrypt it and write it through a temporary file. A
 * file that cannot be decrypted or parsed is renamed aside and treated as empty.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OBMENIA.SoundMachine.Serialization;

namespace OBMENIA.SoundMachine.Accounts;

/// <summary>
/// DPAPI per-user file at <c>%APPDATA%\OBMENIA\soundmachine-accounts.dat</c>. Other users and other machines cannot read it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsSmAccountStore : ISmAccountStore
{
	private const string FileName = "soundmachine-accounts.dat";
	private readonly string _filePath;
	private readonly ILogger<WindowsSmAccountStore> _logger;
	/// <summary>
	/// Serialises every read-modify-write, so two concurrent saves cannot each load the old list
	/// and overwrite each other's change.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);

	public WindowsSmAccountStore(ILogger<WindowsSmAccountStore> logger, string? filePath = null)
	{
		_logger = logger;
		// A null path falls back to the roaming application data folder; a supplied path is used
		// as given.
		_filePath = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBMENIA", FileName);
	}

	public async Task<IReadOnlyList<SmAccount>> ListAsync(CancellationToken cancellationToken = default)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			return (await LoadAsync(cancellationToken)).Accounts;
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<SmAccount?> GetAsync(Guid id, CancellationToken cancellationToken = default)
	{
		// ListAsync takes and releases the gate itself, and the filter runs after the lock is
		// released. An unknown id yields null.
		return (await ListAsync(cancellationToken)).FirstOrDefault(a => a.Id == id);
	}

	public async Task SaveAsync(SmAccount account, CancellationToken cancellationToken = default)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			var file = await LoadAsync(cancellationToken);
			// Removing by id first makes this an upsert: saving the same Id again replaces the
			// entry and moves it to the end of the list.
			file.Accounts.RemoveAll(a => a.Id == account.Id);
			file.Accounts.Add(account);
			// The caller's token is not passed here, so once the list is edited the encrypted
			// write is not cancelled partway.
			await WriteAsync(file, CancellationToken.None);
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			var file = await LoadAsync(cancellationToken);
			// RemoveAll returns the number removed. Zero means the id was absent, so the file is
			// left untouched and false is returned.
			if (file.Accounts.RemoveAll(a => a.Id == id) == 0)
			{
				return false;
			}

			await WriteAsync(file, CancellationToken.None);
			return true;
		}
		finally
		{
			_gate.Release();
		}
	}

	private async Task<SmAccountFile> LoadAsync(CancellationToken cancellationToken)
	{
		// A missing file is just an empty store, not an error.
		if (!File.Exists(_filePath))
		{
			return new SmAccountFile();
		}

		try
		{
			var cipher = await File.ReadAllBytesAsync(_filePath, cancellationToken);
			var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
			// A JSON null literal deserialises to null and is also read as an empty store.
			return JsonSerializer.Deserialize(plain, SoundMachineJsonContext.Default.SmAccountFile) ?? new SmAccountFile();
		}
		catch (Exception ex) when (ex is CryptographicException or JsonException)
		{
			// Another user/machine, or a corrupt file: set it aside and carry on rather than trapping the user out of accounts forever.
			_logger.LogWarning(ex, "SoundMachine account file is unreadable (other user/machine or corrupt). Moving it to {Path}.bad", _filePath);
			TrySetAside();
			// The next save then writes a fresh store without the set-aside accounts.
			return new SmAccountFile();
		}
	}

	private async Task WriteAsync(SmAccountFile file, CancellationToken cancellationToken)
	{
		// Creates the parent folder on first write, since loading a missing file never creates it.
		Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
		var plain = JsonSerializer.SerializeToUtf8Bytes(file, SoundMachineJsonContext.Default.SmAccountFile);
		var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

		// Write to a temporary file, then move it over the original.
		var tmp = _filePath + ".tmp";
		await File.WriteAllBytesAsync(tmp, cipher, cancellationToken);
		// If the process stops before this move, the previous encrypted file stays intact and only
		// a stray .tmp remains.
		File.Move(tmp, _filePath, overwrite: true);
	}

	private void TrySetAside()
	{
		try
		{
			if (File.Exists(_filePath))
			{
				// Overwrite replaces any earlier .bad file, so only the latest unreadable copy is
				// kept. A failure is logged, not thrown, so loading still returns an empty store.
				File.Move(_filePath, _filePath + ".bad", overwrite: true);
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to move the unreadable SoundMachine account file at {Path}", _filePath);
		}
	}
}
