using System.Collections.Generic;
using System.Linq;
using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka.Dtos
{
    internal class Topic : ITopic
    {
        /// <summary>
        /// Partitions are converted eagerly; a missing topic error stays null.
        /// </summary>
        internal Topic(TopicMetadata topic)
        {
            Name = topic.Topic;
            Partitions = topic.Partitions.Select(i => new Partition(i)).ToList();
            Error = topic.Error == null ? null : new Error(topic.Error);
        }

        public string Name { get; }

        public IReadOnlyCollection<IPartition> Partitions { get; }

        public IError Error { get; }
    }
}
