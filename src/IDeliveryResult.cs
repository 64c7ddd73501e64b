using System;

namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// Outcome of one delivered message. Error is nullable, and Success reports the outcome.
/// </summary>
public interface IDeliveryResult
{
    /// <summary>
    ///     Gets if the delivery was successful.
    /// </summary>
    bool Success { get; }

    /// <summary>
    ///     Gets the topic the message was delivered to.
    /// </summary>
    string Topic { get; }

    /// <summary>
    ///     Gets the topic's partition.
    /// </summary>
    int Partition { get; }

    /// <summary>
    ///     Gets the topic partition's offset.
    /// </summary>
    long Offset { get; }


    /// <summary>
    ///     Gets the UTC time stamp.
    /// </summary>
    DateTime UtcTimestamp { get; }

    /// <summary>
    ///     Gets any deliver errors.
    /// </summary>
    Exception? Error { get; }
}
