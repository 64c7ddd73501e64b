/*
 * Tests Envelope and EnvelopeQueue without a broker: the defaults filled in for null arguments,
 * typed data, JSON output, the error record and first-in-first-out order. It also checks that bad
 * input is refused with a KafkaException carrying a specific error code.
 */
using Weltetor.Wildcat.Kafka.Clients.Data;
using Weltetor.Wildcat.Kafka.Errors;
using Xunit;

namespace Weltetor.Wildcat.Kafka.Tests;

public class EnvelopeTests
{
    public record Order(int Id, string Name);

    public record Invoice(int Id);

    [Fact]
    public void EnvelopeRoundTripsItsBatchWithDefaultsAndQueuesInOrder()
    {
        // Given null for the version and the next argument, the envelope falls back to version 0.0
        // and culture en-US, as the asserts below show.
        var first = new Envelope("orders", "Created", null, null, new object[] { new Order(1, "a"), new Order(2, "b") });
        var second = new Envelope("orders", "Created", new Version(1, 2), null, new object[] { new Order(3, "c") });

        Assert.Equal(new Version(0, 0), first.Version);
        Assert.Equal("en-US", first.Culture.Name);
        // With nothing else given, the correlation id is expected to equal the envelope's own Id.
        Assert.Equal(first.Id, first.XCorrelationId);
        // Type is the short name of the element type, "Order".
        Assert.Equal("Order", first.Type);
        Assert.Equal(new[] { new Order(1, "a"), new Order(2, "b") }, first.GetData<Order>());
        // ToJson serializes only the data array, keeping the declared property names.
        Assert.Equal("[{\"Id\":3,\"Name\":\"c\"}]", second.ToJson());

        // SetLastError records both the error text and the try count.
        first.SetLastError("Timeout", 4);
        Assert.Equal("Timeout", first.LastError);
        Assert.Equal(4, first.Tries);

        // The queue hands envelopes out in the order given, and TryPeek returns false once it is
        // empty.
        var queue = new EnvelopeQueue(new IEnvelope[] { first, second });
        Assert.Same(first, queue.Dequeue());
        Assert.True(queue.TryPeek(out var next));
        Assert.Same(second, next);
        queue.Dequeue();
        Assert.False(queue.TryPeek(out _));
    }

    [Fact]
    public void EnvelopeRefusesEmptyDataBlankTopicAndMixedTypes()
    {
        // An empty data array, a whitespace topic and data of two record types each throw with
        // their own error code.
        Assert.Equal(ErrorCodes.NoObjectsProvided,
            Assert.Throws<KafkaException>(() => new Envelope("orders", "Created", null, null, Array.Empty<object>())).ErrorCode);
        Assert.Equal(ErrorCodes.InvalidTopic,
            Assert.Throws<KafkaException>(() => new Envelope(" ", "Created", null, null, new object[] { new Order(1, "a") })).ErrorCode);
        Assert.Equal(ErrorCodes.MixedObjectTypes,
            Assert.Throws<KafkaException>(() => new Envelope("orders", "Created", null, null, new object[] { new Order(1, "a"), new Invoice(1) })).ErrorCode);
    }
}
