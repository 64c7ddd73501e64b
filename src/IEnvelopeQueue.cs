/*
 * Declares a consuming view of envelopes: count them, peek without removing, or dequeue.
 */
namespace Weltetor.Wildcat.Kafka
{
    public interface IEnvelopeQueue
    {
        int Count { get; }

        bool TryPeek(out IEnvelope result);
        IEnvelope Dequeue();
    }
}
