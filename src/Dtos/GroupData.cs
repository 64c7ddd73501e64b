/*
 * Copies a consumer group listing from Confluent, converting its broker into a Broker.
 */
using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka.Dtos
{
    internal class GroupData : IGroupData
    {
        internal GroupData(GroupInfo data)
        {
            Group = data.Group;
            Broker = new Broker(data.Broker);
            // Error is set only when the group reports a real error; a null error or one with
            // IsError false both give null.
            Error = data.Error is not { IsError: true } ? null : new Error(data.Error);
            State = data.State;
            ProtocolType = data.ProtocolType;
            Protocol = data.Protocol;
        }

        public IBroker Broker { get; }

        public string Group { get; }

        public IError Error { get; }

        public string State { get; }

        public string ProtocolType { get; }

        public string Protocol { get; }
    }
}
