using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka.Dtos
{
    internal class Partition : IPartition
    {
        /// <summary>
        /// Replicas and InSyncReplicas hold the same arrays as the metadata, not copies; without an
        /// error, Error stays null.
        /// </summary>
        internal Partition(PartitionMetadata partition)
        {
            PartitionId = partition.PartitionId;
            Leader = partition.Leader;
            Replicas = partition.Replicas;
            InSyncReplicas = partition.InSyncReplicas;
            Error = partition.Error is not { IsError: true } ? null : new Error(partition.Error);
        }

        public int PartitionId { get; }

        public int Leader { get; }

        public int[] Replicas { get; }

        public int[] InSyncReplicas { get; }

        public IError Error { get; }
    }
}
