using System.Collections.Generic;

namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// Cluster metadata as reported by the broker named in OriginalBrokerId and OriginalBrokerName.
/// </summary>
public interface IMetaData
{
    /// <summary>
    ///     Gets the original broker used to find meta.
    /// </summary>
    int OriginalBrokerId { get; }

    /// <summary>
    ///     Gets the original broker name.
    /// </summary>
    string OriginalBrokerName { get; }

    /// <summary>
    ///     Gets the list of brokers on the network.
    /// </summary>
    IReadOnlyCollection<IBroker> Brokers { get; }

    /// <summary>
    ///     Gets the list of topics on the network.
    /// </summary>
    IReadOnlyCollection<ITopic> Topics { get; }
}
