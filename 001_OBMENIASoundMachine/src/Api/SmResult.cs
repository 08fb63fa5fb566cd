using System.Text.Json.Nodes;

namespace OBMENIA.SoundMachine.Api;

/// <summary>
/// The outcome of a SoundMachine request. <c>Status</c> is the HTTP status, or 0 for a network-level failure where no response arrived.
/// </summary>
public sealed record SmResult(int Status, JsonNode? Json, string? ErrorCode, string? ErrorMessage)
{
	/// <summary>Whether the request succeeded.</summary>
	public bool IsOk => Status is >= 200 and < 300 && ErrorCode is null;

	/// <summary>SoundMachine's INVALID_AUTH or an HTTP 401.</summary>
	public bool IsAuthError => Status == 401 || ErrorCode == "INVALID_AUTH";

	/// <summary>Another playback pipeline owns the stream: VALIDATION_FAILED (cross-key) or DEVICE_ACTIVE (same key). Terminal — retrying cannot help.</summary>
	public bool IsStreamConflict => ErrorCode is "VALIDATION_FAILED" or "DEVICE_ACTIVE";

	/// <summary>SoundMachine answered, but nothing is scheduled for now. That is an empty list, not a failure.</summary>
	public bool IsNothingScheduled => ErrorMessage?.Contains("No music is assigned to the current schedule", StringComparison.OrdinalIgnoreCase) ?? false;

	/// <summary>A network failure, a 5xx, or 408/429 — worth retrying.</summary>
	public bool IsTransient => Status <= 0 || Status is >= 500 or 408 or 429;

	/// <summary>A request that never reached SoundMachine — DNS, refused, timeout.</summary>
	public static SmResult NetworkError(string message) => new(0, null, null, message);
}
