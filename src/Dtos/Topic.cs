/*
 * Converts one topic's metadata into a DTO, keeping its name, partitions as Partition objects and
 * any real error.
 */
using System.Collections.Generic;
using System.Linq;
using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka.Dtos
{
    internal class Topic : ITopic
    {
        /// <summary>
        /// Partitions are converted eagerly; without an error, Error stays null.
        /// </summary>
        internal Topic(TopicMetadata topic)
        {
            Name = topic.Topic;
            Partitions = topic.Partitions.Select(i => new Partition(i)).ToList();
            Error = topic.Error is not { IsError: true } ? null : new Error(topic.Error);
        }

        public string Name { get; }

        public IReadOnlyCollection<IPartition> Partitions { get; }

        public IError Error { get; }
    }
}
