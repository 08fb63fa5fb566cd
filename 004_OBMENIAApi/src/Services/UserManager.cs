/*
 * Keeps user accounts in an in-memory list mirrored to a JSON file, plus a separate in-memory
 * table of login sessions. The constructor loads the file once. Every user read or write then
 * takes _fileLock, and each change updates the list and rewrites the whole file through SaveUsers
 * before returning. Passwords are stored as base64 of a random salt followed by a PBKDF2-SHA256
 * hash, and are checked by recomputing with that salt. Demoting, disabling or deleting the last
 * enabled human admin is refused, and the AI account has no password, so only its API key
 * identifies it.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain;
using OBMENIA.Core.Domain.Entities;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.Core.Serialization;

namespace OBMENIA.Api.Services;

/// <summary>
/// Manages user accounts and authentication sessions.
/// Persists users to a JSON file and keeps sessions in memory.
/// </summary>
public sealed class UserManager : IUserManager
{
	private readonly ILogger<UserManager> _logger;
	/// <summary>
	/// Guards _users and the file writes together; the session dictionary is concurrent and is used
	/// without this lock.
	/// </summary>
	private readonly Lock _fileLock = new();
	private readonly string _usersFilePath;
	/// <summary>
	/// Replaced as a whole by LoadUsers; elsewhere it is only read or mutated inside _fileLock.
	/// </summary>
	private List<User> _users = [];
	// Set when the users file exists but could not be read; SaveUsers then leaves the file alone.
	private bool _usersFileUnreadable;
	private readonly ConcurrentDictionary<string, AuthSession> _sessions = new();

	/// <summary>
	/// A stored hash is SaltSize + HashSize = 48 bytes, which is 64 base64 characters.
	/// </summary>
	private const int SaltSize = 16;
	private const int HashSize = 32;
	private const int Iterations = 100_000;
	private static readonly HashAlgorithmName HashAlgorithm = HashAlgorithmName.SHA256;

	public UserManager(ILogger<UserManager> logger)
		: this(logger, DefaultUsersFilePath())
	{
	}

	internal UserManager(ILogger<UserManager> logger, string usersFilePath)
	{
		_logger = logger;
		_usersFilePath = usersFilePath;
		// Creates the parent folder up front, so the first SaveUsers can write the file even on a
		// fresh machine.
		Directory.CreateDirectory(Path.GetDirectoryName(usersFilePath)!);
		LoadUsers();
	}

	private static string DefaultUsersFilePath()
	{
		var programData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		return Path.Combine(programData, "OBMENIA", "users.json");
	}

	#region User CRUD

	public Task<IReadOnlyList<User>> GetAllAsync(CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			// ToList hands out a snapshot of the list, so callers can enumerate while others add
			// or remove users; the User objects themselves are shared, not copied.
			return Task.FromResult<IReadOnlyList<User>>(_users.ToList());
		}
	}

	public Task<User?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			return Task.FromResult(_users.FirstOrDefault(u => u.Id == id));
		}
	}

	public Task<User?> GetByUsernameAsync(string username, CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			// Case-insensitive, so "Alice" finds "alice", matching the uniqueness rule in
			// CreateAsync.
			return Task.FromResult(_users.FirstOrDefault(u =>
				u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)));
		}
	}

	public Task<User?> GetByApiKeyAsync(string apiKey, CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			// A disabled user's key matches nothing, so disabling an account also shuts out its
			// API key.
			return Task.FromResult(_users.FirstOrDefault(u =>
				u.ApiKey is not null && u.ApiKey == apiKey && u.IsEnabled));
		}
	}

	public Task<User?> CreateAsync(string username, string password, UserRole role, CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			// Duplicate names return null and nothing is saved.
			if (_users.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
			{
				_logger.LogWarning("Cannot create user: username '{Username}' already exists", username);
				return Task.FromResult<User?>(null);
			}

			var user = new User(Guid.NewGuid(), username, HashPassword(password), role);
			_users.Add(user);
			SaveUsers();

			_logger.LogInformation("Created user '{Username}' with role {Role}", username, role);

			return Task.FromResult<User?>(user);
		}
	}

	public Task<bool> UpdateAsync(Guid id, UserRole? role, bool? isEnabled, List<string>? hiddenFeatures, CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			var user = _users.FirstOrDefault(u => u.Id == id);
			if (user is null)
				return Task.FromResult(false);

			// Don't allow removing the last admin.
			// AI/agent accounts are excluded from this count — they're automation
			// identities, not human administrators, and shouldn't be able to keep
			// the application "alive" when the real admin loses access.
			if (role.HasValue && role.Value != UserRole.Admin && user.Role == UserRole.Admin && !user.IsAiAccount)
			{
				// Example: with enabled human admins A and B, demoting A sees a count of 2 and
				// proceeds; demoting B afterwards sees 1 and is refused.
				var adminCount = _users.Count(u => u.Role == UserRole.Admin && u.IsEnabled && !u.IsAiAccount);
				if (adminCount <= 1)
				{
					_logger.LogWarning("Cannot demote the last admin user '{Username}'", user.Username);
					return Task.FromResult(false);
				}
			}

			if (isEnabled.HasValue && !isEnabled.Value && user.Role == UserRole.Admin && !user.IsAiAccount)
			{
				var adminCount = _users.Count(u => u.Role == UserRole.Admin && u.IsEnabled && !u.IsAiAccount);
				if (adminCount <= 1)
				{
					_logger.LogWarning("Cannot disable the last admin user '{Username}'", user.Username);
					return Task.FromResult(false);
				}
			}

			// Both checks run before any field changes, so a refused call leaves the user
			// untouched; each null argument means "leave as is".
			if (role.HasValue)
				user.Role = role.Value;
			if (isEnabled.HasValue)
				user.IsEnabled = isEnabled.Value;
			if (hiddenFeatures is not null)
				user.HiddenFeatures = HideableFeatures.Normalize(hiddenFeatures);

			SaveUsers();

			_logger.LogInformation("Updated user '{Username}': Role={Role}, Enabled={Enabled}, Hidden={Hidden}",
				user.Username, user.Role, user.IsEnabled, string.Join(",", user.HiddenFeatures));
			return Task.FromResult(true);
		}
	}

	public Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			var user = _users.FirstOrDefault(u => u.Id == id);
			if (user is null)
				return Task.FromResult(false);

			// Don't allow deleting the last admin (AI accounts still don't count — see UpdateAsync).
			if (user.Role == UserRole.Admin && !user.IsAiAccount)
			{
				// If the target is enabled, only enabled human admins count; if it is disabled,
				// every human admin counts. Example: one disabled admin plus one enabled admin
				// gives 2 when deleting the disabled one, so it proceeds.
				var adminCount = _users.Count(u => u.Role == UserRole.Admin && !u.IsAiAccount && (u.IsEnabled || !user.IsEnabled));
				if (adminCount <= 1)
				{
					_logger.LogWarning("Cannot delete the last admin user '{Username}'", user.Username);
					return Task.FromResult(false);
				}
			}

			_users.Remove(user);
			SaveUsers();

			// ToList copies the matches before removal, so the dictionary is not changed while
			// being enumerated; this runs only after the file was saved.
			var sessionsToRemove = _sessions.Values.Where(s => s.UserId == id).ToList();
			foreach (var s in sessionsToRemove)
				_sessions.TryRemove(s.Token, out _);

			_logger.LogInformation("Deleted user '{Username}'", user.Username);
			return Task.FromResult(true);
		}
	}

	public Task<bool> ChangePasswordAsync(Guid id, string newPassword, CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			var user = _users.FirstOrDefault(u => u.Id == id);
			if (user is null)
				return Task.FromResult(false);

			// The AI account keeps its empty hash, so it can never gain a password login.
			if (user.IsAiAccount)
			{
				_logger.LogWarning("Cannot set a password for the AI account '{Username}'", user.Username);
				return Task.FromResult(false);
			}

			user.PasswordHash = HashPassword(newPassword);
			SaveUsers();

			_logger.LogInformation("Changed password for user '{Username}'", user.Username);
			return Task.FromResult(true);
		}
	}

	public Task<string?> RegenerateApiKeyAsync(Guid id, CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			var user = _users.FirstOrDefault(u => u.Id == id);
			if (user is null)
				return Task.FromResult<string?>(null);

			// The previous key stops working at once, because GetByApiKeyAsync compares against
			// the current value only.
			user.ApiKey = GenerateApiKey();
			SaveUsers();

			_logger.LogInformation("Regenerated API key for user '{Username}'", user.Username);
			return Task.FromResult(user.ApiKey);
		}
	}

	public Task<User?> ValidateCredentialsAsync(string username, string password, CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			// Unknown, disabled, AI and wrong-password cases all return the same null, so callers
			// cannot tell them apart.
			var user = _users.FirstOrDefault(u =>
				u.Username.Equals(username, StringComparison.OrdinalIgnoreCase) && u.IsEnabled);

			if (user is null || user.IsAiAccount)
				return Task.FromResult<User?>(null);

			if (!VerifyPassword(password, user.PasswordHash))
				return Task.FromResult<User?>(null);

			return Task.FromResult<User?>(user);
		}
	}

	public Task<User?> GetAiAccountAsync(CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			return Task.FromResult(_users.FirstOrDefault(u => u.IsAiAccount));
		}
	}

	public Task<User> GetOrCreateAiAccountAsync(CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			// At most one AI account is created: an existing one is returned unchanged, with its
			// current key.
			var existing = _users.FirstOrDefault(u => u.IsAiAccount);
			if (existing is not null)
				return Task.FromResult(existing);

			const string baseName = "AI Assistant";
			var name = baseName;
			var suffix = 2;
			// Example: if "AI Assistant" is taken, "AI Assistant 2" is tried, then "AI Assistant
			// 3", and so on.
			while (_users.Any(u => u.Username.Equals(name, StringComparison.OrdinalIgnoreCase)))
			{
				name = $"{baseName} {suffix}";
				suffix++;
			}

			// Created as an admin with an empty hash; the generated API key is its only
			// credential.
			var user = new User(
				Guid.NewGuid(),
				name,
				passwordHash: string.Empty,
				role: UserRole.Admin)
			{
				IsAiAccount = true,
				ApiKey = GenerateApiKey()
			};

			_users.Add(user);
			SaveUsers();

			_logger.LogInformation("Created AI account '{Username}'", name);
			return Task.FromResult(user);
		}
	}

	#endregion

	#region Sessions

	public AuthSession CreateSession(User user)
	{
		// Username and Role are copied from the user at this moment and stored in the session.
		var session = new AuthSession
		{
			Token = GenerateSessionToken(),
			UserId = user.Id,
			Username = user.Username,
			Role = user.Role,
			CreatedAt = DateTime.UtcNow
		};

		// Tokens are 32 random bytes, so the indexer writes a new entry rather than replacing one.
		_sessions[session.Token] = session;
		_logger.LogInformation("Created session for user '{Username}'", user.Username);
		return session;
	}

	public AuthSession? GetSession(string token)
	{
		// Unknown tokens give null; CreatedAt is stored but not checked here.
		_sessions.TryGetValue(token, out var session);
		return session;
	}

	public void InvalidateSession(string token)
	{
		if (_sessions.TryRemove(token, out var session))
			_logger.LogInformation("Invalidated session for user '{Username}'", session.Username);
	}

	public void InvalidateAllSessions()
	{
		// The count is read before Clear, only for the log message.
		var count = _sessions.Count;
		_sessions.Clear();
		_logger.LogInformation("Invalidated {Count} sessions", count);
	}

	#endregion

	#region Password utilities

	public Task<int> GetAdminCountAsync(CancellationToken cancellationToken = default)
	{
		lock (_fileLock)
		{
			// Same predicate the demote and disable checks use, so this reports what those rules
			// count.
			return Task.FromResult(_users.Count(u => u.Role == UserRole.Admin && u.IsEnabled && !u.IsAiAccount));
		}
	}

	private static string HashPassword(string password)
	{
		// A fresh salt per call means the same password yields a different stored string each
		// time.
		var salt = RandomNumberGenerator.GetBytes(SaltSize);
		var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithm, HashSize);
		var combined = new byte[SaltSize + HashSize];
		salt.CopyTo(combined, 0);
		hash.CopyTo(combined, SaltSize);
		return Convert.ToBase64String(combined);
	}

	private static bool VerifyPassword(string password, string storedHash)
	{
		// The stored string decodes to salt then hash; any other length is rejected instead of
		// sliced.
		var combined = Convert.FromBase64String(storedHash);
		if (combined.Length != SaltSize + HashSize)
			return false;

		var salt = combined[..SaltSize];
		var hash = combined[SaltSize..];
		var computed = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithm, HashSize);
		// FixedTimeEquals takes the same time wherever the first differing byte is.
		return CryptographicOperations.FixedTimeEquals(hash, computed);
	}

	private static string GenerateSessionToken()
	{
		// 32 random bytes encode to a 44-character base64 token.
		return Convert.ToBase64String(RandomNumberGenerator.GetBytes(HashSize));
	}

	private static string GenerateApiKey()
	{
		// 24 random bytes become 48 lowercase hex characters after the prefix, 56 characters in
		// all.
		return "obmenia_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
	}

	#endregion

	#region Persistence

	private void LoadUsers()
	{
		try
		{
			if (File.Exists(_usersFilePath))
			{
				var json = File.ReadAllText(_usersFilePath);
				// A JSON null yields an empty list; a missing file leaves the list empty and the
				// flag clear, so the first save creates the file.
				_users = JsonSerializer.Deserialize(json, ObmeniaJsonContext.Default.ListUser) ?? [];
				_logger.LogInformation("Loaded {Count} users from {Path}", _users.Count, _usersFilePath);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to load users from {Path}", _usersFilePath);
			// The list stays empty, and SaveUsers refuses to write it over the unreadable file.
			_users = [];
			_usersFileUnreadable = true;
		}
	}

	private void SaveUsers()
	{
		// Once set, the flag makes every later change throw until the process restarts, and the
		// list in memory stays ahead of the file.
		if (_usersFileUnreadable)
			throw new InvalidOperationException($"{_usersFilePath} could not be read, so it is not overwritten");
		try
		{
			var json = JsonSerializer.Serialize(_users, ObmeniaJsonContext.Default.ListUser);
			// The full list is serialized and written each time, overwriting the previous file.
			File.WriteAllText(_usersFilePath, json);
		}
		catch (Exception ex)
		{
			// Errors are logged and rethrown, so callers do not report success.
			_logger.LogError(ex, "Failed to save users to {Path}", _usersFilePath);
			throw;
		}
	}

	#endregion
}
