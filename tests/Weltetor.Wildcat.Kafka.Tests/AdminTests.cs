using Confluent.Kafka.Admin;
using Example;
using KafkaBroker;
using Weltetor.Wildcat.Kafka.Clients;
using Xunit;

namespace Weltetor.Wildcat.Kafka.Tests;

public sealed class AdminTests : IDisposable
{
    private readonly InMemoryBroker _broker = new(0);
    private readonly Admin _admin;

    public AdminTests()
    {
        _admin = new Admin(new ClientSettings(_broker.BootstrapServers), Serilog.Core.Logger.None);
    }

    public void Dispose()
    {
        _admin.Dispose();
        _broker.Dispose();
    }

    [Fact]
    public async Task CreateTopicMakesItOnceAndDeleteTopicRemovesIt()
    {
        await _admin.CreateTopic("orders", 3, new Dictionary<string, string> { ["retention.ms"] = "1000" });
        await _admin.CreateTopic("orders", 5, new Dictionary<string, string>());

        var topic = Assert.Single((await _admin.GetMetadata()).Topics, i => i.Name == "orders");
        Assert.Equal(3, topic.Partitions!.Count);
        Assert.Equal(new Dictionary<string, string> { ["retention.ms"] = "1000" }, await _admin.GetTopicConfig("orders"));

        await _admin.DeleteTopic(new[] { "orders" }, TimeSpan.FromSeconds(5), null);
        Assert.DoesNotContain((await _admin.GetMetadata()).Topics, i => i.Name == "orders");
        await Assert.ThrowsAsync<DeleteTopicsException>(() => _admin.DeleteTopic(new[] { "orders" }, null, null));
    }

    [Fact]
    public async Task SetTopicConfigChangesOneEntryAndKeepsTheOthers()
    {
        await _admin.CreateTopic("orders", 1, new Dictionary<string, string> { ["retention.ms"] = "1000", ["cleanup.policy"] = "delete" });

        await _admin.SetTopicConfig("orders", "Retention.MS", "2000");
        await _admin.SetTopicConfig("orders", "max.message.bytes", "4096");

        Assert.Equal(new Dictionary<string, string> { ["cleanup.policy"] = "delete", ["Retention.MS"] = "2000", ["max.message.bytes"] = "4096" },
            await _admin.GetTopicConfig("orders"));
    }

    [Fact]
    public async Task SetPartitionsRaisesTheTotalAndRefusesOneNotAbove()
    {
        await _admin.CreateTopic("orders", 2, new Dictionary<string, string>());

        await _admin.SetPartitions("orders", 4);
        Assert.Equal(4, (await _admin.GetMetadata()).Topics.Single(i => i.Name == "orders").Partitions!.Count);

        await Assert.ThrowsAsync<CreatePartitionsException>(() => _admin.SetPartitions("orders", 4));
    }

    [Fact]
    public async Task GetMetadataGivesTheBrokerAndEachPartition()
    {
        await _admin.CreateTopic("orders", 2, new Dictionary<string, string>());

        var metadata = await _admin.GetMetadata();

        var broker = Assert.Single(metadata.Brokers);
        Assert.Equal((1, "127.0.0.1", _broker.Port), (broker.BrokerId, broker.Host, broker.Port));
        var topic = Assert.Single(metadata.Topics);
        Assert.Null(topic.Error);
        Assert.Equal(new[] { 0, 1 }, topic.Partitions!.Select(i => i.PartitionId).Order());
        Assert.All(topic.Partitions!, p =>
        {
            Assert.Equal(1, p.Leader);
            Assert.Equal(new[] { 1 }, p.Replicas);
            Assert.Equal(new[] { 1 }, p.InSyncReplicas);
            Assert.Null(p.Error);
        });
    }
}
