using System;
using System.Threading;
using System.Threading.Tasks;

namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// A batch of payloads handed out one at a time; Dequeue gives null when the batch is empty.
/// </summary>
public interface IMessageQueueBatch
{
    /// <summary>
    /// Called once per sent payload with its status and, on failure, the exception; may be null.
    /// </summary>
    Func<MessageQueueDeliveryStatus, MessagePayload, Exception, CancellationToken, Task> OnDelivery { get; }

    Task<long> GetCount(CancellationToken cancellationToken);

    Task<MessagePayload> Dequeue(CancellationToken cancellationToken);
}
