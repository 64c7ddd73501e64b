namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// Leader, Replicas and InSyncReplicas hold broker ids, as in IBroker.BrokerId.
/// </summary>
public interface IPartition
{
    /// <summary>
    ///     Gets the error for the partition.
    /// </summary>
    IError Error { get; }

    /// <summary>
    ///     Gets the in-sync replicas (ISR).
    /// </summary>
    int[] InSyncReplicas { get; }

    /// <summary>
    ///     Gets the leader.
    /// </summary>
    int Leader { get; }

    /// <summary>
    ///     Gets the partition identifier.
    /// </summary>
    int PartitionId { get; }

    /// <summary>
    ///     Gets the replicas.
    /// </summary>
    int[] Replicas { get; }
}
