/*
 * Describes a Kafka message envelope: delivery metadata such as topic, partition, offset, retry
 * count and correlation id, plus typed access to a JSON payload. SetLastError lets retry handling
 * record the latest error and try count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Weltetor.Wildcat.Kafka
{
    public interface IEnvelope
    {
        string? EventName { get; }
        IDictionary<string, string> Headers { get; }
        Guid Id { get; }
        string? LastError { get; }
        long Offset { get; }
        int Partition { get; }
        Guid ProducerId { get; }
        DateTime Timestamp { get; }
        string Topic { get; }
        int Tries { get; }
        string? Type { get; }
        System.Version Version { get; }
        CultureInfo Culture { get; }
        Guid XCorrelationId { get; }
        DateTime OriginalTime { get; }

        IReadOnlyCollection<T> GetData<T>();
        void SetLastError(string lastErrorCode, int tries);
        string ToJson();
    }
}
