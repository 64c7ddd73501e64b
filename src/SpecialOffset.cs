namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// None is 0, so a default value means an explicit offset.
/// </summary>
public enum SpecialOffset
{
    /// <summary>
    ///     No special offset.  Indicates a generic topic partition offset is defined.
    /// </summary>
    None,

    /// <summary>
    ///     Indicates the beginning offset of the head of the queue.
    /// </summary>
    Beginning,

    /// <summary>
    ///     Indicates the end offset of the tail.
    /// </summary>
    End,

    /// <summary>
    ///     Indicates the last committed offset.
    /// </summary>
    Stored
}
