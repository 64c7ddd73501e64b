namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// Identifies one broker by id, with the host and port to reach it.
/// </summary>
public interface IBroker
{
    /// <summary>
    ///     Gets the broker id.
    /// </summary>
    int BrokerId { get; }

    /// <summary>
    ///     Gets the broker hostname.
    /// </summary>
    string Host { get; }

    /// <summary>
    ///     Gets the broker port.
    /// </summary>
    int Port { get; }
}
