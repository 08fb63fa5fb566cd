using System;

namespace OBMENIA.Core.Events
{
    /// <summary>
    /// Zdarzenie wygenerowane, gdy zmieniane są ogólne ustawienia strefy.
    /// </summary>
    public sealed record ZoneSettingsChangedEvent : DomainEvent
    {
        /// <summary>
        /// The event type is the record's own name, so renaming the record changes it.
        /// </summary>
        public override string EventType => nameof(ZoneSettingsChangedEvent);

        /// <summary>Identyfikator zmienianej strefy.</summary>
        public Guid ZoneId { get; init; }
    }
}
