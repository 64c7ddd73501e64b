/*
 * Copies a Confluent error's flags, reason and code into an immutable object, with Code being the
 * ErrorCode enum's numeric value.
 */
using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka.Dtos
{
    internal class Error : IError
    {
        internal Error(Confluent.Kafka.Error error)
        {
            IsError = error.IsError;
            Reason = error.Reason;
            IsFatal = error.IsFatal;
            Code = (int)error.Code;
            IsBrokerError = error.IsBrokerError;
            IsLocalError = error.IsLocalError;
        }

        public bool IsError { get; }

        public string Reason { get; }

        public bool IsFatal { get; }

        public int Code { get; }

        public bool IsBrokerError { get; }

        public bool IsLocalError { get; }
    }
}
