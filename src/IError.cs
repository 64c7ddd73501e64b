namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// Error state shared by groups, topics and partitions. IsError tells whether the other members
/// describe a real error.
/// </summary>
public interface IError
{
    /// <summary>
    ///     Gets if the result is in an error state.
    /// </summary>
    bool IsError { get; }

    /// <summary>
    ///     Gets the error code.
    /// </summary>
    int Code { get; }

    /// <summary>
    ///     Gets the reason a broker or node is in an error state.
    /// </summary>
    string Reason { get; }

    /// <summary>
    ///     Gets if the error is fatal.
    /// </summary>
    bool IsFatal { get; }

    /// <summary>
    ///     Gets if the error is local (i.e. on the producer or consumer rather than
    ///     the broker).
    /// </summary>
    bool IsLocalError { get; }

    /// <summary>
    ///     Gets if the error is broker error.
    /// </summary>
    bool IsBrokerError { get; }
}
