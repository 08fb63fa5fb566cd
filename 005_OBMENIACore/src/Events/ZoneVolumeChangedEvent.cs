using OBMENIA.Core.Domain.ValueObjects;
using System;

namespace OBMENIA.Core.Events
{
    /// <summary>
    /// Zdarzenie wygenerowane, gdy zmienia się głośność wyjściowa strefy (Level).
    /// </summary>
    public sealed record ZoneVolumeChangedEvent : DomainEvent
    {
        /// <summary>
        /// The old and new volume travel together, so handlers can react to the change without
        /// querying the zone.
        /// </summary>
        public override string EventType => nameof(ZoneVolumeChangedEvent);

        /// <summary>Identyfikator strefy.</summary>
        public Guid ZoneId { get; init; }
        /// <summary>Stara wartość głośności.</summary>
        public Level OldVolume { get; init; }
        /// <summary>Nowa wartość głośności.</summary>
        public Level NewVolume { get; init; }
    }
}
