namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// One group with the broker it belongs to. State and protocol are plain strings.
/// </summary>
public interface IGroupData
{
    /// <summary>
    ///     Gets the broker information which the group belongs to.
    /// </summary>
    IBroker Broker { get; }

    /// <summary>
    ///     Gets the actual group.
    /// </summary>
    string Group { get; }

    /// <summary>
    ///     Gets the group's error.
    /// </summary>
    IError Error { get; }

    /// <summary>
    ///     Gets the state of the group.
    /// </summary>
    string State { get; }

    /// <summary>
    ///     Gets the protocol type
    /// </summary>
    string ProtocolType { get; }

    /// <summary>
    ///     Gets the protocol.
    /// </summary>
    string Protocol { get; }
}
