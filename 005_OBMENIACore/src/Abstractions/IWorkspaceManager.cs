using OBMENIA.Core.Domain.Entities;

namespace OBMENIA.Core.Abstractions;

/// <summary>
/// Contract for the open workspace: saving and loading files, editing its state, tracking whether
/// it is dirty, and auto-save.
/// </summary>
public interface IWorkspaceManager
{
    Task SaveAsync(string filePath, CancellationToken cancellationToken = default);
    Task<Workspace> LoadAsync(string filePath, CancellationToken cancellationToken = default);

    Task<Workspace> GetCurrentAsync(CancellationToken cancellationToken = default);
    Task RestoreAsync(Workspace workspace, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the current workspace with an empty one.
    /// </summary>
    Task NewAsync(CancellationToken cancellationToken = default);
    Task SetNameAsync(string name, CancellationToken cancellationToken = default);
    Task SetWindowStateAsync(WindowState windowState, CancellationToken cancellationToken = default);
    Task SetLayoutStateAsync(string layoutState, CancellationToken cancellationToken = default);
    Task SetUiStateAsync(UiState uiState, CancellationToken cancellationToken = default);
    /// <summary>Replaces the whole current assignment set — used by the app at startup to
    /// restore the bindings saved with the live workspace.</summary>
    Task SetAssignmentsAsync(List<WorkspaceAssignment> assignments, CancellationToken cancellationToken = default);
    /// <summary>
    /// Flags unsaved changes so the workspace is reported dirty and gets written on the next save.
    /// </summary>
    Task MarkDirtyAsync(CancellationToken cancellationToken = default);

    /// <summary>Name, last-opened-file and dirty state of the workspace
    /// currently open. Used to restore the last workspace at startup.</summary>
    Task<WorkspaceInfo> GetInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>One-shot: what was restored at the last startup, if the
    /// restore had to adjust device assignments because the saved ones are
    /// no longer present. Consuming it clears it — the startup window
    /// shows it once, not on every later open.</summary>
    Task<RestoreMismatchInfo?> ConsumeRestoreMismatchAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Interval is in minutes; call StopAutoSave to end the periodic saves.
    /// </summary>
    void StartAutoSave(int intervalMinutes);
    void StopAutoSave();

    /// <summary>
    /// Compares the devices a workspace is bound to with those present now, without changing
    /// anything.
    /// </summary>
    Task<DeviceMismatchResult> CheckDeviceMismatchAsync(Workspace workspace, CancellationToken cancellationToken = default);

    /// <summary>The auto-managed "last open workspace" file in OBMENIA's app-data directory.
    /// On app shutdown the app writes its current state here; on next launch it loads this file.</summary>
    string DefaultWorkspacePath { get; }
}
