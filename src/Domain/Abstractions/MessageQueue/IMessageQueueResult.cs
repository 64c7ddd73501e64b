/*
 * Callers can poll the sent count, the done flag and any exception, or await WaitForCompletion.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// Progress of one enqueued batch.
/// </summary>
public interface IMessageQueueResult
{
    long MessagesProcessed { get; }

    bool IsDone { get; }

    Exception Exception { get; }

    Task WaitForCompletion(CancellationToken cancellationToken);
}
