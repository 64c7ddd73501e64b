/*
 * Converts cluster metadata into DTOs, eagerly building a Broker per broker and a Topic per topic.
 */
using System.Collections.Generic;
using System.Linq;
using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka.Dtos
{
    internal class MetaData : IMetaData
    {
        internal MetaData(Metadata metadata)
        {
            Brokers = metadata.Brokers.Select(i => new Broker(i)).ToList();
            // The originating broker's id and name are exposed under the Original names.
            OriginalBrokerId = metadata.OriginatingBrokerId;
            OriginalBrokerName = metadata.OriginatingBrokerName;
            Topics = metadata.Topics.Select(i => new Topic(i)).ToList();
        }

        public int OriginalBrokerId { get; }

        public string OriginalBrokerName { get; }

        public IReadOnlyCollection<IBroker> Brokers { get; }

        public IReadOnlyCollection<ITopic> Topics { get; }
    }
}
