/*
 * Tests the Producer: sending a batch, tracking its queue gauge, stamping a ProducerId header,
 * flushing on Dispose, and completing a batch whose send fails. The nested Metrics class serves as
 * both the metrics manager and its single gauge. It records the gauge name, its current value and
 * its highest value, so a test can check that the queue gauge rose and then returned to zero.
 */
using System.Text;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Weltetor.Wildcat.Kafka.Clients;
using Weltetor.Wildcat.Kafka.Clients.Data;
using Xunit;

namespace Weltetor.Wildcat.Kafka.Tests;

public class ProducerTests : BrokerTest
{
    [Fact]
    public async Task EnqueueBatchSendsEveryPayloadAndBringsTheQueueGaugeBackToZero()
    {
        await Admin.CreateTopic("orders", 1, new Dictionary<string, string>());
        var metrics = new Metrics();

        // Produce also waits for the batch to complete, allowing up to 20 seconds.
        var result = await Produce("orders", metrics, "a", "b", "c");

        Assert.True(result.IsDone);
        Assert.Equal(3, result.MessagesProcessed);
        // A peak above zero shows the messages were counted into the queue, and a final value of 0
        // shows each was counted out again.
        Assert.Equal(("kafka_producer_queue", true, 0d), (metrics.Name, metrics.Peak > 0, metrics.Value));

        using var consumer = new Consumer(Settings(), Serilog.Core.Logger.None);
        consumer.SetAssignment(new[] { new Dtos.TopicPartitionOffset("orders", 0, 0, SpecialOffset.Beginning) });
        var payload = default(MessagePayload);
        // Reading from offset 0 must give k1 to k3 in the order they were sent.
        foreach (var (key, value) in new[] { ("k1", "a"), ("k2", "b"), ("k3", "c") })
        {
            payload = await Next(consumer);
            Assert.Equal((key, value, "test"), (payload.Key, payload.Value, payload.Headers["source"]));
            // The producer adds a ProducerId header holding a Guid to each message.
            Assert.True(Guid.TryParse(payload.Headers["ProducerId"], out _));
        }

        // Sent on with its headers, a payload carries two ProducerId headers; the reader keeps the last.
        using var forwarder = new Producer(Settings(), Serilog.Core.Logger.None, Guid.NewGuid(), null);
        // The headers reused here already include the first producer's ProducerId.
        var forwarded = new MessagePayload("orders", Encoding.UTF8.GetBytes(payload!.Key!), Encoding.UTF8.GetBytes(payload.Value!), payload.Headers, 0, Guid.Empty, null);
        await forwarder.EnqueueBatch(new MessageQueueQueue(new[] { forwarded }), CancellationToken.None);
        var received = await Next(consumer);
        Assert.Equal(forwarder.ProducerId.ToString(), received.Headers["ProducerId"]);
    }

    [Fact]
    public async Task DisposeSendsWhatIsQueuedAndRefusesLaterBatches()
    {
        await Admin.CreateTopic("orders", 1, new Dictionary<string, string>());
        var producer = new Producer(Settings(), Serilog.Core.Logger.None, Guid.NewGuid(), null);
        var batch = new MessageQueueQueue(new[] { Payload("orders", "k1", "a"), Payload("orders", "k2", "b") });

        // The result is not awaited here; Dispose is expected to finish the send, so the result
        // reads done straight after it.
        var result = await producer.EnqueueBatch(batch, CancellationToken.None);
        producer.Dispose();

        Assert.True(result.IsDone);
        Assert.Equal(2, result.MessagesProcessed);
        using var consumer = new Consumer(Settings(), Serilog.Core.Logger.None);
        // The broker holds both messages: low offset 0 and high offset 2.
        Assert.Equal((0, 2), consumer.GetOffsets("orders", 0, TimeSpan.FromSeconds(5)));
        // Once disposed, the producer refuses new batches with TaskCanceledException.
        await Assert.ThrowsAsync<TaskCanceledException>(() => producer.EnqueueBatch(batch, CancellationToken.None));
    }

    [Fact]
    public async Task AFailedSendIsCountedAndTheBatchCompletes()
    {
        var settings = Settings();
        // With a 500 ms message timeout, the send to the never-created "missing" topic gives up
        // quickly.
        settings.Configs = new Dictionary<string, string> { ["message.timeout.ms"] = "500" };
        using var producer = new Producer(settings, Serilog.Core.Logger.None, Guid.NewGuid(), null);

        var result = await producer.EnqueueBatch(new MessageQueueQueue(new[] { Payload("missing", "k1", "a") }), CancellationToken.None);
        await result.WaitForCompletion(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);

        // The failed message still counts as processed, and the batch completes without an
        // exception.
        Assert.Equal(1, result.MessagesProcessed);
        Assert.Null(result.Exception);
    }

    /// <summary>
    /// The caller's metrics: one gauge, remembering its name and highest value.
    /// </summary>
    private sealed class Metrics : IMetricsManager, IGauge
    {
        public string? Name { get; private set; }
        public double Value { get; private set; }
        public double Peak { get; private set; }

        /// <summary>
        /// Every name returns this same gauge, and only the last name asked for is kept.
        /// </summary>
        public IGauge GetGauge(string name)
        {
            Name = name;
            return this;
        }

        /// <summary>
        /// Increase and Decrease both go through Set, so Peak sees every step.
        /// </summary>
        public void Increase(double value) => Set(Value + value);

        public void Decrease(double value) => Set(Value - value);

        public void Set(double value)
        {
            // The lock keeps Value and Peak updated together.
            lock (this)
            {
                Value = value;
                // Peak only ever grows. For example, the values 1, 2, 3, 2, 1, 0 leave Value at 0
                // and Peak at 3.
                Peak = Math.Max(Peak, value);
            }
        }
    }
}
