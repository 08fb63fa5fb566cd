/*
 * Publish-subscribe contract for domain events: publish one event, or read events as async streams
 * of one DomainEvent type or of all types.
 */
using OBMENIA.Core.Events;

namespace OBMENIA.Core.Abstractions;

public interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent evt, CancellationToken cancellationToken = default)
        where TEvent : DomainEvent;

    IAsyncEnumerable<TEvent> SubscribeAsync<TEvent>(CancellationToken cancellationToken = default)
        where TEvent : DomainEvent;

    IAsyncEnumerable<DomainEvent> SubscribeToAllAsync(CancellationToken cancellationToken = default);
}
