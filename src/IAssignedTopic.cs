using System.Collections.Generic;

namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// A topic name with partition numbers as plain ints.
/// </summary>
public interface IAssignedTopic
{
    /// <summary>
    ///     Gets the name of the topic in the cluster.
    /// </summary>
    string Name { get; }

    /// <summary>
    ///     Gets a list of the partitions within the topic on the cluster.
    /// </summary>
    IReadOnlyCollection<int> Partitions { get; }
}
