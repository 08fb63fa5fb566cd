/*
 * Fans out domain events in memory: each subscription gets its own bounded channel, stored under a
 * new Guid in a shared concurrent dictionary. PublishAsync writes every event to every registered
 * channel without waiting. Typed subscribers receive all events but yield only those matching
 * TEvent. A subscription removes itself and completes its channel when its enumeration ends, and
 * Dispose completes every channel and clears the dictionary.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using OBMENIA.Core.Abstractions;
using OBMENIA.Core.Events;

namespace OBMENIA.Api.Services;

/// <summary>
/// In-memory implementation of IEventPublisher using Channels for pub/sub communication
/// </summary>
public sealed class EventPublisher : IEventPublisher, IDisposable
{
    private readonly ILogger<EventPublisher> _logger;
    /// <summary>
    /// Keyed by a per-subscription Guid, so two subscriptions to the same event type never
    /// overwrite each other.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Channel<DomainEvent>> _subscribers = new();

    public EventPublisher(ILogger<EventPublisher> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Publishes an event to all subscribers
    /// </summary>
    public Task PublishAsync<TEvent>(TEvent evt, CancellationToken cancellationToken = default)
        where TEvent : DomainEvent
    {
        if (evt is null)
        {
            throw new ArgumentNullException(nameof(evt));
        }

        _logger.LogDebug("Publishing event {EventType} to {SubscriberCount} subscribers",
            evt.EventType, _subscribers.Count);

        // Ids of closed channels are collected during the scan and removed after it.
        var deadSubscribers = new List<Guid>();

        foreach (var (subscriberId, channel) in _subscribers)
        {
            // With DropOldest, a full channel still accepts the write by discarding its oldest
            // item, so TryWrite returns false here only once the channel's writer has been
            // completed.
            if (!channel.Writer.TryWrite(evt))
            {
                _logger.LogWarning("Failed to write event {EventType} to subscriber {SubscriberId} - channel full or closed",
                    evt.EventType, subscriberId);

                // Check if channel is completed/closed
                if (channel.Reader.Completion.IsCompleted)
                {
                    // Reader.Completion finishes only after the writer is completed and the buffer
                    // is drained, so a closed channel with unread events stays registered for now.
                    deadSubscribers.Add(subscriberId);
                }
            }
        }

        // Clean up dead subscribers
        foreach (var subscriberId in deadSubscribers)
        {
            _subscribers.TryRemove(subscriberId, out _);
        }

        // Completes synchronously, and cancellationToken is never checked.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Subscribes to events of a specific type
    /// </summary>
    public async IAsyncEnumerable<TEvent> SubscribeAsync<TEvent>(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        where TEvent : DomainEvent
    {
        var subscriberId = Guid.NewGuid();
        // Once a slow reader is 1000 events behind, the next write evicts the oldest queued event,
        // so publishers never block. SingleWriter is false because concurrent publishes may write
        // to the same channel.
        var channel = Channel.CreateBounded<DomainEvent>(new BoundedChannelOptions(1000)
        {
            FullMode = BoundedChannelFullMode.DropOldest, // Drop oldest events if full
            SingleReader = true,
            SingleWriter = false
        });

        // The iterator body runs only on the first MoveNextAsync, so events published before
        // enumeration starts are never seen.
        _subscribers[subscriberId] = channel;

        _logger.LogInformation("New subscriber {SubscriberId} subscribed to event type {EventType}",
            subscriberId, typeof(TEvent).Name);

        try
        {
            await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
            {
                // Events of other types still occupy capacity and can push out matching ones.
                if (evt is TEvent typedEvent)
                {
                    yield return typedEvent;
                }
            }
        }
        finally
        {
            // Runs on cancellation, on break or on enumerator disposal. Removing the entry first
            // stops further writes before the channel is closed.
            _subscribers.TryRemove(subscriberId, out _);
            channel.Writer.TryComplete();

            _logger.LogInformation("Subscriber {SubscriberId} unsubscribed from event type {EventType}",
                subscriberId, typeof(TEvent).Name);
        }
    }

    /// <summary>
    /// Subscribes to all events
    /// </summary>
    public async IAsyncEnumerable<DomainEvent> SubscribeToAllAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var subscriberId = Guid.NewGuid();
        var channel = Channel.CreateBounded<DomainEvent>(new BoundedChannelOptions(1000)
        {
            FullMode = BoundedChannelFullMode.DropOldest, // Drop oldest events if full
            SingleReader = true,
            SingleWriter = false
        });

        _subscribers[subscriberId] = channel;

        _logger.LogInformation("New subscriber {SubscriberId} subscribed to all events", subscriberId);

        try
        {
            await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return evt;
            }
        }
        finally
        {
            _subscribers.TryRemove(subscriberId, out _);
            channel.Writer.TryComplete();

            _logger.LogInformation("Subscriber {SubscriberId} unsubscribed from all events", subscriberId);
        }
    }

    /// <summary>
    /// Disposes the event publisher and all subscriptions
    /// </summary>
    public void Dispose()
    {
        // Completing each writer lets its reader drain what is buffered and then leave its loop.
        foreach (var channel in _subscribers.Values)
        {
            channel.Writer.TryComplete();
        }

        _subscribers.Clear();

        _logger.LogInformation("EventPublisher disposed - all subscribers disconnected");
    }
}
