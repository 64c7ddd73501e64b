// Stand-in for a Kafka broker so that this library can run here: one node (id 1, the controller
// and the leader of every partition), in memory, plain TCP on 127.0.0.1, speaking the subset of the
// Kafka protocol that the library's calls need, at the versions written down for it. Not a Kafka
// broker: no replication, no persistence, no security.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace KafkaBroker;

public sealed partial class InMemoryBroker : IDisposable
{
    private const int NodeId = 1;

    // ApiKey and the one version served of it.
    private static readonly (short Key, short Version)[] ApiVersionsServed =
    {
        (0, 3), (1, 5), (2, 1), (3, 1), (8, 2), (9, 1), (10, 0), (11, 1), (12, 0), (13, 0), (14, 0), (15, 0),
        (16, 0), (18, 0), (19, 4), (20, 0), (32, 0), (33, 0), (37, 0)
    };

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TcpClient> _connections = new();

    // Guards all broker state.
    private readonly object _lock = new();
    private readonly Dictionary<string, TopicState> _topics = new();

    /// <summary>
    /// Listens on 127.0.0.1 at the port (0 takes a free one) and serves until disposed.
    /// </summary>
    public InMemoryBroker(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
        _ = ExpireLoop();
    }

    public string Host => "127.0.0.1";

    public int Port { get; }

    public string BootstrapServers => $"{Host}:{Port}";

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        lock (_connections)
        {
            foreach (var connection in _connections) connection.Dispose();
        }
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception)
            {
                return;
            }

            lock (_connections) _connections.Add(client);
            _ = Serve(client);
        }
    }

    /// <summary>
    /// Answers one connection's requests in the order they arrive.
    /// </summary>
    private async Task Serve(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var host = "/" + ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            var size = new byte[4];
            while (true)
            {
                await stream.ReadExactlyAsync(size, _stop.Token);
                var request = new byte[BinaryPrimitives.ReadInt32BigEndian(size)];
                await stream.ReadExactlyAsync(request, _stop.Token);

                // Header v1; the tag byte of ApiVersions v3's header v2 is never read, as only
                // ApiVersions v0 bodies are.
                var reader = new Reader(request);
                var apiKey = reader.Int16();
                var version = reader.Int16();
                var correlationId = reader.Int32();
                var clientId = reader.NullableString() ?? "";

                var body = await Handle(apiKey, version, clientId, host, reader);
                if (body == null) continue;

                var response = new byte[8 + body.Length];
                BinaryPrimitives.WriteInt32BigEndian(response, 4 + body.Length);
                BinaryPrimitives.WriteInt32BigEndian(response.AsSpan(4), correlationId);
                body.CopyTo(response, 8);
                await stream.WriteAsync(response, _stop.Token);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // The client or the broker closed the connection.
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Closing a connection: {e.Message}");
        }
        finally
        {
            lock (_connections) _connections.Remove(client);
            client.Dispose();
        }
    }

    /// <summary>
    /// The response body, or null where none is sent.
    /// </summary>
    private async Task<byte[]?> Handle(short apiKey, short version, string clientId, string host, Reader reader)
    {
        var served = ApiVersionsServed.Any(i => i.Key == apiKey && i.Version == version) || apiKey == 18;
        if (!served) throw new NotSupportedException($"ApiKey {apiKey} v{version} is not served");

        return apiKey switch
        {
            0 => Produce(reader),
            1 => await Fetch(reader),
            2 => ListOffsets(reader),
            3 => Metadata(reader),
            8 => OffsetCommit(reader),
            9 => OffsetFetch(reader),
            10 => new Writer().Int16(0).Int32(NodeId).String(Host).Int32(Port).ToArray(),
            11 => await JoinGroup(reader, clientId, host),
            12 => Heartbeat(reader),
            13 => LeaveGroup(reader),
            14 => await SyncGroup(reader),
            15 => DescribeGroups(reader),
            16 => ListGroups(),
            18 => ApiVersions(version),
            19 => CreateTopics(reader),
            20 => DeleteTopics(reader),
            32 => DescribeConfigs(reader),
            33 => AlterConfigs(reader),
            _ => CreatePartitions(reader)
        };
    }


    /// <summary>
    /// Only v0 is served: a later version gets UNSUPPORTED_VERSION and the client asks again with v0.
    /// </summary>
    private static byte[] ApiVersions(short version)
    {
        var served = version == 0 ? ApiVersionsServed : new (short Key, short Version)[] { (18, 0) };
        return new Writer()
              .Int16((short)(version == 0 ? 0 : 35))
              .Array(served, (w, i) => w.Int16(i.Key).Int16(i.Version).Int16(i.Version))
              .ToArray();
    }

    /// <summary>
    /// A null topic list means all topics; an unknown topic gets UNKNOWN_TOPIC_OR_PARTITION.
    /// </summary>
    private byte[] Metadata(Reader reader)
    {
        var names = reader.Array(r => r.String());
        var node = new[] { NodeId };
        lock (_lock)
        {
            return new Writer()
                  .Array(node, (w, id) => w.Int32(id).String(Host).Int32(Port).String(null))
                  .Int32(NodeId)
                  .Array(names ?? _topics.Keys.ToList(), (w, name) =>
                   {
                       // The request's allow-auto-creation flag is never read, so an unknown topic
                       // is never created here, whereas Kafka with its default settings creates
                       // it.
                       var partitions = _topics.TryGetValue(name, out var topic) ? Enumerable.Range(0, topic.Logs.Count).ToList() : new List<int>();
                       w.Int16((short)(topic == null ? 3 : 0)).String(name).Bool(false)
                        .Array(partitions, (pw, p) => pw.Int16(0).Int32(p).Int32(NodeId)
                                                        .Array(node, (nw, id) => nw.Int32(id))
                                                        .Array(node, (nw, id) => nw.Int32(id)));
                   })
                  .ToArray();
        }
    }

    private byte[] CreateTopics(Reader reader)
    {
        // Manual replica assignments and, after the list, the timeout are read but ignored here,
        // unlike Kafka, which places partitions by the given assignments and waits up to the
        // timeout.
        var requests = reader.Array(r => (
            Name: r.String(),
            Partitions: r.Int32(),
            ReplicationFactor: r.Int16(),
            Assignments: r.Array(a => (a.Int32(), a.Array(b => b.Int32()))),
            Configs: r.Array(c => (Name: c.String(), Value: c.NullableString()))))!;
        reader.Int32();
        var validateOnly = reader.Bool();

        var results = new List<(string Name, short Error, string? Message)>();
        lock (_lock)
        {
            foreach (var request in requests)
            {
                // -1 takes the broker's default of one partition.
                var partitions = request.Partitions == -1 ? 1 : request.Partitions;
                if (_topics.ContainsKey(request.Name)) results.Add((request.Name, 36, $"Topic '{request.Name}' already exists."));
                else if (partitions <= 0) results.Add((request.Name, 37, "Number of partitions must be larger than 0."));
                else if (request.ReplicationFactor is not (-1 or 1)) results.Add((request.Name, 38, "Replication factor must be 1: there is one broker."));
                else
                {
                    // The configs are stored as sent, with no check of names or values, unlike
                    // Kafka, which rejects an unknown config name with INVALID_CONFIG.
                    if (!validateOnly) _topics[request.Name] = new TopicState(partitions, request.Configs!.ToDictionary(c => c.Name, c => c.Value));
                    results.Add((request.Name, 0, null));
                }
            }
        }

        return new Writer().Int32(0).Array(results, (w, i) => w.String(i.Name).Int16(i.Error).String(i.Message)).ToArray();
    }

    /// <summary>
    /// Drops the topics' committed offsets too, so a topic created again starts afresh.
    /// </summary>
    private byte[] DeleteTopics(Reader reader)
    {
        var names = reader.Array(r => r.String())!;
        lock (_lock)
        {
            foreach (var offsets in _groups.Values.Select(g => g.Offsets))
            {
                foreach (var key in offsets.Keys.Where(k => names.Contains(k.Topic)).ToList()) offsets.Remove(key);
            }

            return new Writer().Array(names, (w, name) => w.String(name).Int16((short)(_topics.Remove(name) ? 0 : 3))).ToArray();
        }
    }

    /// <summary>
    /// Returns the entries that the topic holds; null keys mean all of them.
    /// </summary>
    private byte[] DescribeConfigs(Reader reader)
    {
        var resources = reader.Array(r => (Type: r.Int8(), Name: r.String(), Keys: r.Array(k => k.String())))!;
        lock (_lock)
        {
            return new Writer().Int32(0).Array(resources, (w, resource) =>
            {
                // The resource type is ignored and every resource is looked up as a topic, unlike
                // Kafka, which also describes broker resources.
                _topics.TryGetValue(resource.Name, out var topic);
                // Only the entries stored for the topic come back, unlike Kafka, which also lists
                // every default config of the topic.
                var entries = topic?.Configs.Where(c => resource.Keys == null || resource.Keys.Contains(c.Key)).ToList() ?? new();
                w.Int16((short)(topic == null ? 3 : 0)).String(topic == null ? $"Topic '{resource.Name}' does not exist." : null)
                 .Int8(resource.Type).String(resource.Name)
                 .Array(entries, (ew, e) => ew.String(e.Key).String(e.Value).Bool(false).Bool(false).Bool(false));
            }).ToArray();
        }
    }

    /// <summary>
    /// The sent entries replace the topic's whole config set.
    /// </summary>
    private byte[] AlterConfigs(Reader reader)
    {
        var resources = reader.Array(r => (Type: r.Int8(), Name: r.String(),
            Entries: r.Array(e => (Name: e.String(), Value: e.NullableString()))!))!;
        var validateOnly = reader.Bool();
        lock (_lock)
        {
            return new Writer().Int32(0).Array(resources, (w, resource) =>
            {
                var exists = _topics.TryGetValue(resource.Name, out var topic);
                if (exists && !validateOnly) topic!.Configs = resource.Entries.ToDictionary(e => e.Name, e => e.Value);
                w.Int16((short)(exists ? 0 : 3)).String(exists ? null : $"Topic '{resource.Name}' does not exist.")
                 .Int8(resource.Type).String(resource.Name);
            }).ToArray();
        }
    }

    /// <summary>
    /// Count is the new total, which must be above the current one.
    /// </summary>
    private byte[] CreatePartitions(Reader reader)
    {
        var requests = reader.Array(r => (Name: r.String(), Count: r.Int32(), Assignments: r.Array(a => a.Array(b => b.Int32()))))!;
        reader.Int32();
        var validateOnly = reader.Bool();
        lock (_lock)
        {
            return new Writer().Int32(0).Array(requests, (w, request) =>
            {
                _topics.TryGetValue(request.Name, out var topic);
                if (topic == null) w.String(request.Name).Int16(3).String($"Topic '{request.Name}' does not exist.");
                else if (request.Count <= topic.Logs.Count)
                    w.String(request.Name).Int16(37).String($"Topic currently has {topic.Logs.Count} partitions, which is higher than or equal to the requested {request.Count}.");
                else
                {
                    // The sent assignments are ignored; the new partitions all get node 1 as their
                    // leader.
                    if (!validateOnly) topic.Logs.AddRange(Enumerable.Range(0, request.Count - topic.Logs.Count).Select(_ => new PartitionLog()));
                    w.String(request.Name).Int16(0).String(null);
                }
            }).ToArray();
        }
    }

    private sealed class TopicState(int partitions, Dictionary<string, string?> configs)
    {
        public List<PartitionLog> Logs { get; } = Enumerable.Range(0, partitions).Select(_ => new PartitionLog()).ToList();

        public Dictionary<string, string?> Configs { get; set; } = configs;
    }
}
