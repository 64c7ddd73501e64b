// Runs the library's jobs against a broker, as a caller would: dotnet run --project example -- 127.0.0.1:9092
using Example;
using Weltetor.Wildcat.Kafka.Clients;

var settings = new ClientSettings(args.Length > 0 ? args[0] : "127.0.0.1:9092");
var logger = Serilog.Core.Logger.None;
const string topic = "example-orders";

using var admin = new Admin(settings, logger);

await admin.CreateTopic(topic, 2, new Dictionary<string, string> { ["retention.ms"] = "60000", ["cleanup.policy"] = "delete" });
Console.WriteLine($"Created {topic}, config: {Show(await admin.GetTopicConfig(topic))}");

await admin.SetTopicConfig(topic, "retention.ms", "120000");
Console.WriteLine($"Changed retention.ms, config: {Show(await admin.GetTopicConfig(topic))}");

await admin.SetPartitions(topic, 3);
var metadata = await admin.GetMetadata();
foreach (var broker in metadata.Brokers) Console.WriteLine($"Broker {broker.BrokerId} at {broker.Host}:{broker.Port}");
foreach (var t in metadata.Topics.Where(i => i.Name == topic)) Console.WriteLine($"Topic {t.Name} has {t.Partitions!.Count} partitions");

await admin.DeleteTopic(new[] { topic }, null, null);
Console.WriteLine($"Deleted {topic}");

static string Show(Dictionary<string, string> config) => string.Join(", ", config.Select(i => $"{i.Key}={i.Value}"));
