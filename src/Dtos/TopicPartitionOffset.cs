/*
 * Holds a topic, partition, offset and SpecialOffset exactly as passed to the constructor, with no
 * checks or conversion.
 */
namespace Weltetor.Wildcat.Kafka.Dtos
{
    public class TopicPartitionOffset : ITopicPartitionOffset
    {
        public TopicPartitionOffset(string topic, int partition, long offset, SpecialOffset specialOffset)
        {
            Topic = topic;
            Partition = partition;
            Offset = offset;
            SpecialOffset = specialOffset;
        }

        public string Topic { get; }

        public int Partition { get; }

        public long Offset { get; }

        public SpecialOffset SpecialOffset { get; }
    }
}
