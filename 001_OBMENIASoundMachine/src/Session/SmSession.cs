using System.Net.Http;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Enums;
using OBMENIA.SoundMachine.Accounts;
using OBMENIA.SoundMachine.Api;
using Microsoft.Extensions.Logging;

namespace OBMENIA.SoundMachine.Session;

/// <summary>
/// One SoundMachine account's shared login. Lazily signed in on first demand,
/// reused by every player on the account, re-logged-in at most once per
/// <see cref="ReloginWindow"/>. Created only by <see cref="SmSessionManager"/>.
/// </summary>
public sealed class SmSession
{
    /// <summary>
    /// Minimum time between two automatic re-logins. A token rejected again
    /// within this window means another login on the account, so the account
    /// is blocked instead of logging in once more. The block clears on
    /// <see cref="Unblock"/> — the user's explicit start.
    /// </summary>
    public static readonly TimeSpan ReloginWindow = TimeSpan.FromMinutes(10);

    private readonly ISmApi api;
    private readonly ISmCredentialBroker broker;
    private readonly Func<Guid, CancellationToken, Task<SmAccount?>> loadAccount;
    private readonly TimeProvider time;
    private readonly ILogger logger;
    private readonly SemaphoreSlim loginGate = new(1, 1);
    private readonly SemaphoreSlim fillGate = new(1, 1); // one in-flight queue call per account, across its players

    /// <summary>
    /// Read without loginGate on the fast path; written under loginGate, except in Reset and the
    /// compare-and-swap in Invalidate.
    /// </summary>
    private SmCredentials? credentials;
    /// <summary>
    /// Stamped only after a successful re-login, never on first sign-in, so the first rejection
    /// after a fresh session always earns one re-login. Example: re-login at 12:00, rejection at
    /// 12:07 blocks; at 12:11 it signs in again.
    /// </summary>
    private DateTimeOffset? lastRelogin;
    // Reason the account is blocked; null whilst usable. ThrowIfBlocked throws
    // a fresh exception so each failing call reports its own stack.
    private volatile SoundMachineException? blocked;

    /// <summary>The account this session belongs to.</summary>
    public Guid AccountId { get; }

    internal SmSession(Guid accountId, ISmApi api, ISmCredentialBroker broker, Func<Guid, CancellationToken, Task<SmAccount?>> loadAccount, TimeProvider time, ILogger logger)
    {
        AccountId = accountId;
        this.api = api;
        this.broker = broker;
        this.loadAccount = loadAccount;
        this.time = time;
        this.logger = logger;
    }

    /// <summary>Drops the credentials and the block, forcing a fresh login on the next call.</summary>
    public void Reset()
    {
        credentials = null;
        lastRelogin = null;
        blocked = null;
    }

    /// <summary>Once an account is blocked the player stays silent until the user explicitly starts it again.</summary>
    public void Unblock() => blocked = null;

    /// <summary>True once an account is blocked until the user's next explicit start.</summary>
    public bool IsBlocked => blocked is not null;

    /// <summary>
    /// Signs in on demand, performs one request with the shared credentials and
    /// recovers once from a rejected token.
    /// </summary>
    public async Task<SmResult> CallAsync(HttpMethod method, string path, string? body, CancellationToken cancellationToken)
    {
        var creds = await EnsureSignedInAsync(cancellationToken);
        var result = await api.SendAsync(method, path, body, creds, cancellationToken);
        // Only an auth error leads to a re-login; a transient failure still throws Unavailable,
        // without retrying.
        if (!result.IsAuthError)
            return ThrowIfTransient(result);

        // Rejected: obtain a fresh token, but only if nobody already refreshed
        // since we read `creds` — a competing call may have done it meanwhile.
        creds = await RefreshAfterAuthErrorAsync(creds, cancellationToken);

        result = await api.SendAsync(method, path, body, creds, cancellationToken);
        if (result.IsAuthError)
        {
            // Rejected again right after a fresh login: block until the user starts the player again.
            Invalidate(creds);
            // Block stores the reason, so every later call on the account fails in ThrowIfBlocked
            // until Unblock or Reset.
            throw Block(SoundMachineSessionState.AccountInUseElsewhere, "This SoundMachine user is signed in on another computer. Another computer running OBMENIA needs its own SoundMachine account.");
        }

        return ThrowIfTransient(result);
    }

    /// <summary>
    /// The queue fill under one account-wide lock: every player on an account
    /// shares one SoundMachine login, so only one fill runs at a time.
    /// </summary>
    public async Task<SmResult> FillQueueAsync(string path, CancellationToken cancellationToken)
    {
        // Waited outside the try: a wait cancelled here never took the slot and must not release
        // it.
        await fillGate.WaitAsync(cancellationToken);
        try
        {
            return await CallAsync(HttpMethod.Get, path, null, cancellationToken);
        }
        finally
        {
            fillGate.Release();
        }
    }

    /// <summary>
    /// SoundMachine limits the simultaneous audio streams an account accesses.
    /// When the stream is in use elsewhere the start is refused, unless the
    /// caller asked to take the stream over.
    /// </summary>
    public async Task EnsureStreamingAsync(bool takeStream, CancellationToken cancellationToken)
    {
        // Goes through CallAsync, so this check can itself sign in, re-login or throw for a
        // blocked account.
        var recurring = await CallAsync(HttpMethod.Get, "/player/validateplay", null, cancellationToken);
        if (recurring.IsStreamConflict)
        {
            // Refused without blocking the account, so a later start with takeStream can still
            // take the stream.
            if (!takeStream)
                throw new SoundMachineException(SoundMachineSessionState.TakenOver, "Playback from SoundMachine has been stopped because playback was started from another device. SoundMachine limits the number of simultaneous audio streams you can access from its service.");

            var started = await CallAsync(HttpMethod.Get, "/accesstoken/streaming/1", null, cancellationToken);
            if (!started.IsOk)
                throw new SoundMachineException(
                    SoundMachineSessionState.PlaybackRefused,
                    started.ErrorMessage ?? "Could not take over the SoundMachine stream");

            logger.LogInformation("Took the SoundMachine stream for account {AccountId}", AccountId);
            return;
        }

        if (!recurring.IsOk)
        {
            // Anything else the API gives at start is a refusal to play.
            var state = SoundMachineSessionState.PlaybackRefused;
            throw new SoundMachineException(state, recurring.ErrorMessage
                ?? $"SoundMachine refused playback ({recurring.ErrorCode ?? recurring.Status.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
        }
    }

    private async Task<SmCredentials> EnsureSignedInAsync(CancellationToken cancellationToken)
    {
        // Checked before the fast path so a blocked account fails even while credentials are still
        // cached.
        ThrowIfBlocked();
        var current = credentials;
        if (current is not null)
            return current;

        await loginGate.WaitAsync(cancellationToken);
        try
        {
            // Another caller may have signed in, or blocked the account, while this one waited, so
            // both are checked again.
            ThrowIfBlocked();
            return credentials ?? await SignInLockedAsync(cancellationToken);
        }
        finally
        {
            loginGate.Release();
        }
    }

    private async Task<SmCredentials> RefreshAfterAuthErrorAsync(SmCredentials failed, CancellationToken cancellationToken)
    {
        await loginGate.WaitAsync(cancellationToken);
        try
        {
            ThrowIfBlocked();
            var current = credentials;
            if (current is not null && !current.Equals(failed))
                return current; // another player on the account already refreshed

            // Taken before the sign-in, so the window is measured from when the re-login started.
            var now = time.GetUtcNow();
            if (lastRelogin is { } last && now - last < ReloginWindow)
            {
                // Second human logging in elsewhere: stop, say so, say nothing
                // more until the user starts this player again.
                credentials = null;
                throw Block(SoundMachineSessionState.AccountInUseElsewhere, "This SoundMachine user is signed in on another computer. Another computer running OBMENIA needs its own SoundMachine account.");
            }

            logger.LogInformation("SoundMachine token for account {AccountId} rejected; signing in again", AccountId);
            // Cleared first so that if sign-in throws, the next call signs in afresh instead of
            // reusing the rejected token; lastRelogin then stays unchanged.
            credentials = null;
            var fresh = await SignInLockedAsync(cancellationToken);
            lastRelogin = now;
            return fresh;
        }
        finally
        {
            loginGate.Release();
        }
    }

    private async Task<SmCredentials> SignInLockedAsync(CancellationToken cancellationToken)
    {
        // A missing account is reported as invalid credentials but does not block, so the next
        // call tries to load it again.
        var account = await loadAccount(AccountId, cancellationToken)
            ?? throw new SoundMachineException(SoundMachineSessionState.AuthFailed, "SoundMachine account not found — re-add it in Settings.");

        var session = await broker.CreateSessionAsync(account.Username, account.Password, cancellationToken);
        // A success without credentials counts as failure; its FailureState comes from whatever
        // error code the broker gave.
        if (!session.Success || session.Credentials is null)
        {
            var message = session.ErrorMessage ?? "SoundMachine sign-in failed";
            throw session.FailureState switch
            {
                // The user stays blocked until they start over.
                SoundMachineSessionState.AuthFailed => Block(session.FailureState, message),
                // Everything else is reported without blocking.
                _ => new SoundMachineException(session.FailureState, message)
            };
        }

        credentials = session.Credentials;
        logger.LogInformation("Signed in to SoundMachine as {Username} (account {AccountId})", account.Username, AccountId);
        return session.Credentials;
    }

    private SoundMachineException Block(SoundMachineSessionState state, string message)
    {
        // Returned, not thrown, so callers write throw Block(...); the stored exception is only a
        // template for the fresh ones ThrowIfBlocked raises.
        var ex = new SoundMachineException(state, message);
        blocked = ex;
        logger.LogWarning("SoundMachine account {AccountId} blocked until the next explicit start: {State}", AccountId, state);
        return ex;
    }

    private void ThrowIfBlocked()
    {
        if (blocked is { } ex)
            throw new SoundMachineException(ex.State, ex.Message);
    }

    // The exact rejected token goes, not whatever is in the slot now: a
    // competing refresh may have loaded a still-valid one, and clearing that
    // would discard it for no reason.
    private void Invalidate(SmCredentials credentials) =>
        Interlocked.CompareExchange(ref this.credentials, null, credentials);

    private static SmResult ThrowIfTransient(SmResult result)
    {
        // Callers of CallAsync never see a transient result; it becomes an Unavailable exception
        // with the API message or the HTTP status.
        if (result.IsTransient)
            throw new SoundMachineException(
                SoundMachineSessionState.ServiceUnavailable,
                result.ErrorMessage ?? $"SoundMachine unavailable (HTTP {result.Status})");

        return result;
    }
}
