/*
 * Domain event listing the ids of zones deleted together. ZoneIds starts as an empty array, not
 * null.
 */
using System;

namespace OBMENIA.Core.Events
{
    public sealed record ZonesDeletedEvent : DomainEvent
    {
        public override string EventType => nameof(ZonesDeletedEvent);

        /// <summary>
        /// Kolekcja identyfikatorów usuniętych stref.
        /// </summary>
        public Guid[] ZoneIds { get; init; } = [];
    }
}
