using System;
using System.Collections.Generic;

namespace OBMENIA.Core.Domain.Entities;

/// <summary>
/// Assignment of players and zones (sound exits) to a specific user within a workspace.
/// </summary>
public class WorkspaceAssignment
{
    /// <summary>
    /// Username of the restricted user this assignment belongs to.
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// List of Player (source) IDs assigned to this user.
    /// </summary>
    public List<Guid> AssignedPlayerIds { get; set; } = new();

    /// <summary>
    /// List of Zone (sound exit channel) IDs assigned to this user.
    /// </summary>
    public List<Guid> AssignedZoneIds { get; set; } = new();
}
