/*
 * Tracks one enqueued batch. The producer worker counts each message it attempts and marks the
 * batch done, with or without an error, while callers read the count or wait for completion.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

namespace Weltetor.Wildcat.Kafka.Clients.Data;

public class MessageQueueResult : IMessageQueueResult
{
    private volatile bool _isDone;
    private long _count;

    internal MessageQueueResult(IMessageQueueBatch envelopes)
    {
        Envelopes = envelopes;
        _isDone = false;
        _count = 0;
    }

    public long MessagesProcessed => Interlocked.Read(ref _count);

    public bool IsDone => _isDone;

    public Exception Exception { get; private set; }

    internal IMessageQueueBatch Envelopes { get; }

    /// <summary>
    /// Polls the flag every 10 ms. Cancelling the token makes Task.Delay throw rather than keep
    /// waiting.
    /// </summary>
    public async Task WaitForCompletion(CancellationToken cancellationToken)
    {
        while (!_isDone) await Task.Delay(10, cancellationToken);
    }


    internal void Increment()
    {
        Interlocked.Increment(ref _count);
    }

    /// <summary>
    /// Only the first call has effect. Exception is written before the volatile flag, so a reader
    /// that sees IsDone true also sees the error.
    /// </summary>
    internal void SetIsDone(Exception exception = null)
    {
        if (_isDone) return;
        Exception = exception;
        _isDone = true;
    }
}
