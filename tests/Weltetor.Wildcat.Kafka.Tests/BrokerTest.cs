using System.Text;
using Example;
using KafkaBroker;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Kafka.Clients;
using Weltetor.Wildcat.Kafka.Clients.Data;

namespace Weltetor.Wildcat.Kafka.Tests;

/// <summary>
/// Starts the broker stand-in on a free port for each test, with an Admin client on it.
/// </summary>
public abstract class BrokerTest : IDisposable
{
    protected readonly InMemoryBroker Broker = new(0);
    protected readonly Admin Admin;

    protected BrokerTest()
    {
        Admin = new Admin(Settings(), Serilog.Core.Logger.None);
    }

    public void Dispose()
    {
        Admin.Dispose();
        Broker.Dispose();
    }

    protected ClientSettings Settings(string groupId = "orders-group") => new(Broker.BootstrapServers, groupId);

    protected static MessagePayload Payload(string topic, string key, string value) =>
        new(topic, Encoding.ASCII.GetBytes(key), Encoding.UTF8.GetBytes(value), new Dictionary<string, string> { ["source"] = "test" }, 0, Guid.Empty, null);

    /// <summary>
    /// Sends the values, keyed k1, k2, ..., through the library's Producer and waits for the batch.
    /// </summary>
    protected async Task<IMessageQueueResult> Produce(string topic, IMetricsManager? metrics, params string[] values)
    {
        using var producer = new Producer(Settings(), Serilog.Core.Logger.None, Guid.NewGuid(), metrics);
        var result = await producer.EnqueueBatch(new MessageQueueQueue(values.Select((v, i) => Payload(topic, $"k{i + 1}", v))), CancellationToken.None);
        await result.WaitForCompletion(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        return result;
    }

    /// <summary>
    /// The next message, passing over end-of-partition results.
    /// </summary>
    protected static async Task<MessagePayload> Next(Consumer consumer)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
        {
            var payload = await consumer.Consume(timeout.Token);
            if (payload != null) return payload;
        }
    }
}
