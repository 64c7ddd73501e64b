/*
 * Exception that carries an ErrorCodes value along with its message.
 */
using System;

namespace Weltetor.Wildcat.Kafka.Errors
{
    public class KafkaException : Exception
    {
        public KafkaException(ErrorCodes errorCode, string message):
            base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}
