namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// The first three match Confluent.Kafka's PersistenceStatus by number.
/// </summary>
public enum MessageQueueDeliveryStatus
{
    NotPersisted = 0,
    PossiblyPersisted = 1,
    Persisted = 2,

    /// <summary>
    ///     The send failed.
    /// </summary>
    NoListener
}
