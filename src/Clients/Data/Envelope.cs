/*
 * Wraps a batch of same-typed objects as one JSON payload together with its delivery metadata, so
 * it can be sent to and read back from Kafka. The public constructor builds an outgoing envelope:
 * it validates the batch, fills in defaults and serializes the objects at once. The internal
 * constructor rebuilds an envelope from a consumed message by reading known headers, the key and
 * the UTF-8 value. In both cases the JSON string is fixed at construction, and GetData turns it
 * back into objects on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Weltetor.Wildcat.Kafka.Errors;
using Confluent.Kafka;
using Newtonsoft.Json;
using KafkaException = Weltetor.Wildcat.Kafka.Errors.KafkaException;

namespace Weltetor.Wildcat.Kafka.Clients.Data
{
    public class Envelope : IEnvelope
    {
        private readonly string _rawJson;

        public Envelope(string topic, string eventName, System.Version? version, CultureInfo? culture,
                             IReadOnlyCollection<object> data,
                             Guid? correlationId = null, DateTime? orginalTime = null,
                             string? typeName = null)
        {
            if (data == null || !data.Any()) throw new KafkaException(ErrorCodes.NoObjectsProvided, "No data to envelope provided");
            if (string.IsNullOrWhiteSpace(topic)) throw new KafkaException(ErrorCodes.InvalidTopic, "No topic provided");
            // Each object's runtime type is compared by its GUID. Two Order objects give one
            // distinct GUID and pass, while an Order mixed with a Customer gives two and throws. A
            // subclass counts as a different type.
            if (data.Select(i => i.GetType().GUID).Distinct().Count() != 1) throw new KafkaException(ErrorCodes.MixedObjectTypes, "Dtos must be of same type");

            OriginalTime = orginalTime ?? DateTime.UtcNow;
            Topic = topic;
            Id = Guid.NewGuid();
            // Without an explicit typeName, the first element's runtime class name is used, such
            // as "Order".
            Type = string.IsNullOrEmpty(typeName) ? data.First().GetType()?.Name : typeName;
            Version = version ?? new System.Version(0,0);
            Culture = culture  ?? new CultureInfo("en-US");
            Tries = 0;
            EventName = eventName;
            // A new chain of messages starts with its correlation id equal to the envelope's own
            // Id.
            XCorrelationId = correlationId ?? Id;
            ConsumeResult = null;
            // SerializeObject is virtual and runs inside the constructor, so an override runs
            // before a derived class's constructor body and cannot rely on fields that body sets.
            _rawJson = this.SerializeObject(data);
        }

        internal Envelope(ConsumeResult<byte[], byte[]> message)
        {
            Headers = new Dictionary<string, string>();
            if (message.Message?.Headers != null)
            {
                foreach (var hdr in message.Message?.Headers)
                {
                    // Header bytes are read as UTF-8, as the producer writes them. A repeated key
                    // keeps its last value.
                    Headers[hdr.Key] = System.Text.Encoding.UTF8.GetString(hdr.GetValueBytes());
                }
            }

            // Each header below is optional. A value that is absent or does not parse leaves the
            // property at its default instead of failing the read.
            if (this.Headers.TryGetValue("Type", out var headerValue))
            {
                Type = headerValue;
            }

            if (this.Headers.TryGetValue("Version", out headerValue))
            {
                if (System.Version.TryParse(headerValue, out var version))
                {
                    Version = version;
                }
            }

            if (this.Headers.TryGetValue("Culture", out headerValue))
            {
                try
                {
                    Culture = new CultureInfo(headerValue);
                }
                catch (Exception exception)
                {
                    // Only an unknown or null culture name falls back to en-US. Any other
                    // exception from CultureInfo propagates.
                    switch (exception)
                    {
                        case ArgumentNullException _:
                        case CultureNotFoundException _:
                            Culture = new CultureInfo("en-US");
                            break;
                        default:
                            throw;
                    }
                }
            }

            if (this.Headers.TryGetValue("Tries", out headerValue))
            {
                if (int.TryParse(headerValue, out var tries))
                {
                    this.Tries = tries;
                }
            }
            
            if (this.Headers.TryGetValue("LastError", out headerValue))
            {
                if (!string.IsNullOrWhiteSpace(headerValue))
                {
                    LastError = headerValue;
                }
            }

            if (this.Headers.TryGetValue("ProducerId", out headerValue))
            {
                if (Guid.TryParse(headerValue, out var producerId))
                {
                    this.ProducerId = producerId;
                }
            }
            
            // The message key holds the envelope id; a missing key or one that is not a Guid leaves
            // Id as Guid.Empty.
            if (message.Message?.Key != null && Guid.TryParse(System.Text.Encoding.ASCII.GetString(message.Message.Key), out var id))
            {
                Id = id;
            }
            if (this.Headers.TryGetValue("XCorrelationId", out headerValue))
            {
                if (Guid.TryParse(headerValue, out var xcorrelationId))
                {
                    this.XCorrelationId = xcorrelationId;
                }
            }
            if (this.Headers.TryGetValue("EventName", out headerValue))
            {
                if (!string.IsNullOrWhiteSpace(headerValue))
                {
                    EventName = headerValue;
                }
            }


            // An unparseable or missing OriginalTime becomes the time of consumption.
            // RoundtripKind keeps the Utc or Local kind written in the string.
            if (this.Headers.TryGetValue("OriginalTime", out headerValue))
            {
                if (DateTime.TryParse(headerValue, null, DateTimeStyles.RoundtripKind, out var originalDateTime))
                {
                    OriginalTime = originalDateTime;
                }
                else OriginalTime = DateTime.UtcNow;
            }
            else OriginalTime =DateTime.UtcNow;
            Topic = message.Topic;
            Partition = message.Partition;
            // Tries counts the current read on top of the header value: a "Tries" header of 2
            // gives 3, and no header gives 1.
            this.Tries++;
            Timestamp = message.Message.Timestamp.UtcDateTime;
            Offset = message.Offset;
            ConsumeResult = message;
            // The payload is not deserialized here, so a malformed body fails only when GetData is
            // called.
            _rawJson = System.Text.Encoding.UTF8.GetString(message.Message.Value);
        }

        public Guid Id { get; }
        public string Type { get; }
        public System.Version Version { get; }
        public CultureInfo Culture { get; }
        public string Topic { get; }
        public int Partition { get; internal set; }
        public int Tries { get; internal set; }
        public string? LastError { get; private set; }
        public Guid ProducerId { get; internal set; }
        public string EventName { get; }
        public Guid XCorrelationId { get; }
        public DateTime Timestamp { get; }
        public long Offset { get; }
        public IDictionary<string, string> Headers { get; }
        public DateTime OriginalTime { get;  }
        public Action<IEnvelope, IDeliveryResult>? SendCallbackAction { get;  set; }

        /// <summary>
        /// This is null for envelopes built by the public constructor and holds the source message
        /// for consumed ones.
        /// </summary>
        internal ConsumeResult<byte[], byte[]> ConsumeResult { get; }

        public IReadOnlyCollection<T> GetData<T>()
        {
            // The stored JSON is deserialized on each call, so every call returns fresh objects. T
            // must match the shape that was serialized.
            return this.DeserializeObject<T>(_rawJson);
        }

        public string ToJson()
        {
            return _rawJson;
        }

        /// <summary>
        /// Both values are overwritten, not accumulated. The caller supplies the new try count.
        /// </summary>
        public void SetLastError(string lastErrorCode, int tries)
        {
            LastError = lastErrorCode;
            Tries = tries;
        }
        
        protected virtual string SerializeObject(IReadOnlyCollection<object> data)
        {
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// This override point is paired with SerializeObject, and the two must use compatible
        /// formats.
        /// </summary>
        protected virtual IReadOnlyCollection<T> DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<IReadOnlyCollection<T>>(json);
        }
    }
}
