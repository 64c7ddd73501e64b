using System;
using System.Collections.Generic;
using System.Text;

namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// One message: a UTF-8 key, a UTF-8 value and string headers, with where it came from or goes to
/// in Metadata.
/// </summary>
public class MessagePayload
{
    /// <summary>
    /// Metadata is what the client reading the message keeps to commit it; null for a message to
    /// send.
    /// </summary>
    public MessagePayload(string topic, byte[]? key, byte[]? value, IDictionary<string, string> headers,
        int partition, Guid consumerSessionId, object? metadata)
    {
        Key = key == null ? null : Encoding.UTF8.GetString(key);
        Value = value == null ? null : Encoding.UTF8.GetString(value);
        Headers = headers;
        Metadata = new MessagePayloadMeta(topic, partition, consumerSessionId, metadata);
    }

    public string? Key { get; }

    public string? Value { get; }

    public IDictionary<string, string> Headers { get; }

    public MessagePayloadMeta Metadata { get; }
}
