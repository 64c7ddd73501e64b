/*
 * Hands out a fixed set of payloads as a batch. It copies them into a FIFO queue and gives them
 * out one at a time. Dequeue yields null once the queue is empty, which is the signal the
 * producer's batch loop stops on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

namespace Weltetor.Wildcat.Kafka.Clients.Data;

public class MessageQueueQueue : IMessageQueueBatch
{
    private readonly Queue<MessagePayload> _envelopes;

    public MessageQueueQueue(IEnumerable<MessagePayload> envelopes)
        : this()
    {
        _envelopes = new Queue<MessagePayload>(envelopes);
    }

    /// <summary>
    /// Leaves _envelopes unset, so a subclass built through this constructor must override GetCount
    /// and Dequeue.
    /// </summary>
    protected MessageQueueQueue()
    {
    }

    /// <summary>
    /// Always null, so the producer logs failed sends of this batch instead of reporting them per
    /// message.
    /// </summary>
    public Func<MessageQueueDeliveryStatus, MessagePayload, Exception, CancellationToken, Task> OnDelivery => null;

    public virtual Task<long> GetCount(CancellationToken cancellationToken)
    {
        return Task.FromResult((long)_envelopes.Count);
    }

    public virtual Task<MessagePayload> Dequeue(CancellationToken cancellationToken)
    {
        if (_envelopes.Count <= 0) return Task.FromResult<MessagePayload>(null);
        return Task.FromResult(_envelopes.Dequeue());
    }
}
