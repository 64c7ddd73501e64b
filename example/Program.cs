// Runs the library's jobs against a broker, as a caller would: dotnet run --project example -- 127.0.0.1:9092
using System.Text;
using Example;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Kafka.Clients;
using Weltetor.Wildcat.Kafka.Clients.Data;

// The first command-line argument is the bootstrap address; without one, the local default port is
// used.
var settings = new ClientSettings(args.Length > 0 ? args[0] : "127.0.0.1:9092");
// Serilog's silent logger, which discards every event.
var logger = Serilog.Core.Logger.None;
const string topic = "example-orders";

using var admin = new Admin(settings, logger);

// The topic starts with two partitions. A retention.ms of 60000 keeps records for one minute.
await admin.CreateTopic(topic, 2, new Dictionary<string, string> { ["retention.ms"] = "60000", ["cleanup.policy"] = "delete" });
Console.WriteLine($"Created {topic}, config: {Show(await admin.GetTopicConfig(topic))}");

await admin.SetTopicConfig(topic, "retention.ms", "120000");
Console.WriteLine($"Changed retention.ms, config: {Show(await admin.GetTopicConfig(topic))}");

// Growing the topic from 2 to 3 partitions means the loops below expect three partitions.
await admin.SetPartitions(topic, 3);
var metadata = await admin.GetMetadata();
foreach (var broker in metadata.Brokers) Console.WriteLine($"Broker {broker.BrokerId} at {broker.Host}:{broker.Port}");
foreach (var t in metadata.Topics.Where(i => i.Name == topic)) Console.WriteLine($"Topic {t.Name} has {t.Partitions!.Count} partitions");

using (var producer = new Producer(settings, logger, Guid.NewGuid(), null))
{
    // The keys "order-1" to "order-5" and JSON values are passed as bytes, which MessagePayload
    // decodes back to strings. The null metadata marks these as messages to send.
    var payloads = Enumerable.Range(1, 5).Select(i => new MessagePayload(topic, Encoding.ASCII.GetBytes($"order-{i}"),
        Encoding.UTF8.GetBytes($"{{\"id\":{i}}}"), new Dictionary<string, string> { ["source"] = "example" }, 0, Guid.Empty, null));
    var result = await producer.EnqueueBatch(new MessageQueueQueue(payloads), CancellationToken.None);
    // Awaits the whole batch before the using block disposes the producer, so MessagesProcessed is
    // read after completion.
    await result.WaitForCompletion(CancellationToken.None);
    Console.WriteLine($"Produced {result.MessagesProcessed} messages");
}

using (var consumer = new Consumer(settings, logger))
{
    consumer.Subscribe(topic);
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
    // The loop stops after three end-of-partition results. These need not come from three
    // different partitions.
    for (var ends = 0; ends < 3;)
    {
        var payload = await consumer.Consume(timeout.Token);
        if (payload == null)
        {
            // A null result with no end of partition, such as an empty poll, just loops again.
            if (consumer.IsAtEof) Console.WriteLine($"End of partition ({++ends} of 3)");
            continue;
        }

        Console.WriteLine($"Consumed {payload.Metadata.Topic}/{payload.Metadata.Partition} {payload.Key}: {payload.Value} [{Show(payload.Headers)}]");
        // EnableAutoCommit is false in ClientSettings, so this call is what stores each message's
        // offset for the group.
        consumer.Commit(payload.Metadata);
    }

    for (var partition = 0; partition < 3; partition++)
    {
        // Gives the low and high watermarks of each of the three partitions; the high one is the
        // offset after the last record.
        var (low, high) = consumer.GetOffsets(topic, partition, TimeSpan.FromSeconds(5));
        Console.WriteLine($"Watermark offsets of partition {partition}: {low} to {high}");
    }

    foreach (var group in await admin.GetGroupData())
        Console.WriteLine($"Group {group.Group} on broker {group.Broker.BrokerId}: {group.State}, {group.ProtocolType}/{group.Protocol}");

    consumer.Unsubscribe();
    // After Unsubscribe the count is expected to be zero.
    Console.WriteLine($"Unsubscribed, topics left: {consumer.SubscribedTopics.Count()}");
}

await admin.DeleteTopic(new[] { topic }, null, null);
Console.WriteLine($"Deleted {topic}");

// Example: headers {source: example} print as "source=example", and several entries are joined
// with ", ".
static string Show(IEnumerable<KeyValuePair<string, string>> entries) => string.Join(", ", entries.Select(i => $"{i.Key}={i.Value}"));
