/*
 * Domain event carrying an alert's player id, player name and kind.
 */
using System.Text.Json.Serialization;

using OBMENIA.Core.Domain.Enums;

namespace OBMENIA.Core.Events;

/// <summary>
/// An alert was recorded on a player.
/// </summary>
public sealed record PlayerAlertEvent : DomainEvent
{
    public override string EventType => nameof(PlayerAlertEvent);
    public Guid PlayerId { get; init; }
    public string PlayerName { get; init; } = string.Empty;
    /// <summary>
    /// System.Text.Json writes Kind by enum member name, not its numeric value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<PlayerAlertKind>))]
    public PlayerAlertKind Kind { get; init; }
}
