using System.Collections.Generic;

namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// Name and Partitions are nullable, so callers must check both.
/// </summary>
public interface ITopic
{
    /// <summary>
    ///     Gets the topic error.
    /// </summary>
    IError Error { get; }

    /// <summary>
    ///     Gets the name of the topic.
    /// </summary>
    string? Name { get; }

    /// <summary>
    ///     Gets the partitions within the topic.
    /// </summary>
    IReadOnlyCollection<IPartition>? Partitions { get; }
}
