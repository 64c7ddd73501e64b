// Starts the stand-in Kafka broker (see InMemoryBroker.cs) on 127.0.0.1 at the port given as the
// argument (default 9092; 0 takes a free port) and serves until stopped.
using KafkaBroker;

using var broker = new InMemoryBroker(args.Length > 0 ? int.Parse(args[0]) : 9092);
Console.WriteLine($"Stand-in Kafka broker listening on {broker.BootstrapServers}");
await Task.Delay(Timeout.Infinite);
