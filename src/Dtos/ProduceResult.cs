/*
 * Collects delivery results for one produce batch, keyed by envelope id and capped at the volume
 * given at construction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Weltetor.Wildcat.Kafka.Dtos
{
    internal class ProduceResult : IProduceResult
    {
        private readonly IDictionary<Guid, IDeliveryResult> _results;
        private readonly int _expectedVolume;

        public ProduceResult(int expectedVolume)
        {
            // A SortedDictionary keeps enumeration and GetFailed in Guid order, not insertion
            // order.
            _results = new SortedDictionary<Guid, IDeliveryResult>();
            _expectedVolume = expectedVolume;
        }

        public bool Successful
        {
            get
            {
                // Fewer results than expected count as unsuccessful; expecting 3 with 2 successful
                // results gives false.
                if (_expectedVolume != _results.Count)
                {
                    return false;
                }

                return _results.All(i => i.Value.Success);
            }
        }


        public IDeliveryResult this[Guid envelopeId]
        {
            get
            {
                if (_results.TryGetValue(envelopeId, out var result))
                {
                    return result;
                }

                return null;
            }
        }

        public void Dispose()
        {
            _results.Clear();
        }

        public IDeliveryResult GetFailed()
        {
            // Returns the first failure in Guid order, or null when none has failed.
            return _results.Select(i => i.Value).FirstOrDefault(i => !i.Success);
        }

        public IEnumerator<KeyValuePair<Guid, IDeliveryResult>> GetEnumerator()
        {
            foreach (var result in _results)
            {
                yield return result;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void AddResult(Guid envelopeId, IDeliveryResult deliveryResult)
        {
            // The cap is checked before the duplicate id check, so once full any further add
            // throws the volume error.
            if (_results.Count >= _expectedVolume)
            {
                throw new InvalidOperationException("More envelopes than expected.");
            }

            if (_results.ContainsKey(envelopeId))
            {
                throw new InvalidOperationException("Envelope id already exists in result.");
            }

            _results.Add(envelopeId, deliveryResult);
        }
    }
}
