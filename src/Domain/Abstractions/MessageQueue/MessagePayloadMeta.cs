using System;

namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// Where a payload belongs and who read it; Timestamp is local time taken when the payload was
/// made.
/// </summary>
public class MessagePayloadMeta
{
    public MessagePayloadMeta(string topic, int partition, Guid consumerSessionId, object? metadata)
    {
        Topic = topic;
        Partition = partition;
        ConsumerSessionId = consumerSessionId;
        Metadata = metadata;
        Timestamp = DateTime.Now;
    }

    public string Topic { get; }

    public int Partition { get; }

    public Guid ConsumerSessionId { get; }

    public object? Metadata { get; }

    public DateTime Timestamp { get; }
}
