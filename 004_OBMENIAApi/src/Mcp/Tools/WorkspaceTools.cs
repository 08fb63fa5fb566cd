/*
 * Provides two MCP tools for saved workspaces: a read-only one that reports the current workspace
 * or lists saved files, and an admin one that saves the current state or loads a file and restores
 * it. Both dispatch on a case-insensitive action string. Unknown actions and missing arguments
 * come back as error text. File names without the .obmenia extension get it appended and are
 * resolved against an OBMENIA folder under the user's application data directory.
 */
using Microsoft.AspNetCore.Authorization;
using OBMENIA.Api.Auth;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Domain.Entities;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text;

namespace OBMENIA.Api.Mcp.Tools;

/// <summary>
/// MCP tools for managing OBMENIA workspaces (state save/load).
/// </summary>
[McpServerToolType]
public sealed class WorkspaceTools
{
    [Authorize(Policy = "McpViewer")]
    [McpServerTool(Name = "get_workspace_info", Title = "Get Workspace Info", ReadOnly = true, Idempotent = true, Destructive = false)]
    [Description("Gets information about OBMENIA workspaces: the current workspace's name, file and unsaved-changes state, or a list of available workspace files. A workspace holds the complete application state (players, zones, routing, playlists, settings).")]
    public static async Task<string> GetWorkspaceInfo(
        IWorkspaceManager workspaceManager,
        [Description("Action: 'info' for the current workspace's details, or 'list' to list available workspace files. Defaults to 'info'.")] string action = "info")
    {
        // Lower-cased with the invariant culture, so "INFO" or "List" select the same branch as
        // their lower-case forms.
        switch (action.ToLowerInvariant())
        {
            case "info":
                var info = await workspaceManager.GetInfoAsync();
                var infoBuilder = new StringBuilder();
                infoBuilder.AppendLine($"Workspace: {info.Name}");
                // A workspace with no FilePath is reported as (unsaved).
                infoBuilder.AppendLine($"File: {info.FilePath ?? "(unsaved)"}");
                infoBuilder.AppendLine($"Dirty: {info.IsDirty}");
                infoBuilder.AppendLine($"Last saved: {info.LastSaved:yyyy-MM-dd HH:mm:ss}");
                return infoBuilder.ToString();

            case "list":
                var workspaceDir = GetWorkspaceDirectory();
                if (!Directory.Exists(workspaceDir)) return "No workspace directory found. No saved workspaces.";

                // Only files directly in the folder with the .obmenia extension are listed, newest
                // write time first.
                var files = Directory.GetFiles(workspaceDir, "*.obmenia");
                if (files.Length == 0) return "No saved workspaces found.";

                var listBuilder = new StringBuilder();
                listBuilder.AppendLine($"Available workspaces ({files.Length}):");
                foreach (var file in files.OrderByDescending(File.GetLastWriteTime))
                {
                    var fileInfo = new FileInfo(file);
                    // Size uses integer division, so 1,500 bytes shows as 1KB and anything under
                    // 1,024 bytes as 0KB.
                    listBuilder.AppendLine($"  - {fileInfo.Name} (modified: {fileInfo.LastWriteTime:yyyy-MM-dd HH:mm}, size: {fileInfo.Length / 1024}KB)");
                }
                return listBuilder.ToString();

            default:
                return $"Error: Unknown action '{action}'. Valid actions: info, list.";
        }
    }

    [Authorize(Policy = "McpAdmin")]
    [McpServerTool(Name = "manage_workspace", Title = "Manage Workspace", ReadOnly = false, Destructive = true)]
    [Description("Saves the current OBMENIA state to a workspace file, or loads a saved workspace. Loading REPLACES the entire application state (players, zones, routing, playlists, settings). Use 'get_workspace_info' to inspect workspaces without modifying anything.")]
    public static async Task<string> ManageWorkspace(
        IWorkspaceManager workspaceManager,
        [Description("Action: 'save' to save the current workspace, or 'load' to replace all state with a saved workspace.")] string action,
        [Description("For 'save'/'load': filename (e.g. 'my-setup.obmenia'). If omitted for save, saves to the current workspace file.")] string? filename = null)
    {
        var workspaceDir = GetWorkspaceDirectory();

        switch (action.ToLowerInvariant())
        {
            case "save":
                string filePath;
                if (!string.IsNullOrWhiteSpace(filename))
                {
                    // Determine full path
                    if (!filename.EndsWith(".obmenia", StringComparison.OrdinalIgnoreCase))
                        filename += ".obmenia";
                    // A name like "my-setup" has become "my-setup.obmenia" here and is placed
                    // inside the workspace folder.
                    filePath = Path.Combine(workspaceDir, filename);
                }
                else
                {
                    // Use current workspace file
                    var info = await workspaceManager.GetInfoAsync();
                    // Without a filename, the current workspace's file is reused, or
                    // DefaultWorkspacePath when it has no file path.
                    filePath = string.IsNullOrEmpty(info.FilePath)
                        ? workspaceManager.DefaultWorkspacePath
                        : info.FilePath;
                }
                await workspaceManager.SaveAsync(filePath);
                return $"Workspace saved to: {Path.GetFileName(filePath)}.";

            case "load":
                if (string.IsNullOrWhiteSpace(filename))
                    return "Error: 'filename' parameter is required for load action (e.g. 'my-setup.obmenia').";

                if (!filename.EndsWith(".obmenia", StringComparison.OrdinalIgnoreCase))
                    filename += ".obmenia";

                // The workspace folder is tried first; only if no file exists there is the name,
                // with its appended extension, checked as given, relative to the working directory
                // or absolute.
                var loadPath = Path.Combine(workspaceDir, filename);
                if (!File.Exists(loadPath))
                {
                    // Try the path as-is (might be absolute)
                    if (File.Exists(filename))
                        loadPath = filename;
                    else
                        return $"Error: Workspace file '{filename}' not found.";
                }

                // Loading and restoring are separate calls: the workspace returned by LoadAsync is
                // passed to RestoreAsync, and its Name is used in the reply.
                var workspace = await workspaceManager.LoadAsync(loadPath);
                await workspaceManager.RestoreAsync(workspace);
                return $"Workspace '{workspace.Name}' loaded from: {Path.GetFileName(loadPath)}.";

            default:
                return $"Error: Unknown action '{action}'. Valid actions: save, load.";
        }
    }

    /// <summary>
    /// The folder is not created here; the list action reports a missing folder, and save passes
    /// the combined path to SaveAsync as is.
    /// </summary>
    private static string GetWorkspaceDirectory()
    {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appDataPath, "OBMENIA");
    }
}
