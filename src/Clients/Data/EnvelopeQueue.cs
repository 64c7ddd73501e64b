/*
 * Holds envelopes in a first-in, first-out queue filled once at construction; nothing adds to it
 * later, so Count only falls as Dequeue removes them.
 */
using Weltetor.Wildcat.Kafka;
using System.Collections.Generic;

namespace Weltetor.Wildcat.Kafka.Clients.Data
{
    public class EnvelopeQueue : IEnvelopeQueue
    {
        private readonly Queue<IEnvelope> _envelopes;
        public EnvelopeQueue(IEnumerable<IEnvelope> envelopes)
        {
            this._envelopes = new Queue<IEnvelope>();
            // Enumerates the input once, keeping its order.
            foreach (var envelope in envelopes)
            {
                _envelopes.Enqueue(envelope);
            }
        }

        #region IEnvelopeQueue

        public int Count => _envelopes.Count;

        /// <summary>
        /// Throws InvalidOperationException when the queue is empty, whereas TryPeek returns false
        /// instead.
        /// </summary>
        public IEnvelope Dequeue()
        {
            return _envelopes.Dequeue();
        }

        public bool TryPeek(out IEnvelope result)
        {
            return _envelopes.TryPeek(out result);
        }

        #endregion
    }
}
