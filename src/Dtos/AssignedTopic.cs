/*
 * Holds a topic name with its assigned partitions reduced to plain partition numbers, read eagerly
 * from the Confluent partition values.
 */
using System.Collections.Generic;
using System.Linq;
using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka.Dtos
{
    internal class AssignedTopic : IAssignedTopic
    {
        internal AssignedTopic(string name, IEnumerable<Confluent.Kafka.Partition> partitions)
        {
            Name = name;
            Partitions = partitions.Select(i => i.Value).ToList();
        }

        public string Name { get; }

        public IReadOnlyCollection<int> Partitions { get; }
    }
}
