using System;
using System.Collections.Generic;

namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// Per-message delivery results keyed by envelope id.
/// </summary>
public interface IProduceResult : IEnumerable<KeyValuePair<Guid, IDeliveryResult>>,
    IDisposable
{
    /// <summary>
    ///     Gets if all the produced messages were successful.
    /// </summary>
    bool Successful { get; }

    IDeliveryResult this[Guid envelopeId] { get; }

    IDeliveryResult GetFailed();
}
