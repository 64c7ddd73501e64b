namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// Topic, Partition and Offset apply only when SpecialOffset is None. Otherwise the special offset
/// is used.
/// </summary>
public interface ITopicPartitionOffset
{
    /// <summary>
    ///     Gets the topic.  If SpecialOffset is NOT <see cref="None" />, this can be null.
    /// </summary>
    string? Topic { get; }

    /// <summary>
    ///     Gets the partition. If SpecialOffset is NOT <see cref="None" />, this can be null.
    /// </summary>
    int Partition { get; }

    /// <summary>
    ///     Gets the offset to commit.  If SpecialOffset is NOT <see cref="None" />, this can be null.
    /// </summary>
    long Offset { get; }

    /// <summary>
    ///     Gets if the special offset to commit.
    /// </summary>
    SpecialOffset SpecialOffset { get; }
}
