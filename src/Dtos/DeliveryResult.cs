/*
 * Reports the outcome of one produced message, built either from a Confluent delivery result or
 * from an exception.
 */
using System;

namespace Weltetor.Wildcat.Kafka.Dtos
{
    public class DeliveryResult : IDeliveryResult
    {
        public DeliveryResult(Confluent.Kafka.DeliveryResult<byte[], byte[]> result)
        {
            // Success is true only for a non-null result with status Persisted. A null result gets
            // the same fallbacks as the exception constructor: partition and offset -1, and
            // DateTime.MinValue.
            Success = result is { Status: Confluent.Kafka.PersistenceStatus.Persisted };
            Topic = result?.Topic;
            Partition = result != null ? result.Partition.Value : -1;
            Offset = result != null ? result.Offset.Value : -1;
            UtcTimestamp = result != null ? result.Timestamp.UtcDateTime : DateTime.MinValue;
        }

        public DeliveryResult(Exception ex)
        {
            Error = ex;
            Success = false;
            Topic = null;
            Partition = -1;
            Offset = -1;
            UtcTimestamp = DateTime.MinValue;
        }

        public bool Success { get; }

        public string Topic { get; }

        public int Partition { get; }

        public long Offset { get; }

        public DateTime UtcTimestamp { get; }

        public Exception Error { get; }
    }
}
