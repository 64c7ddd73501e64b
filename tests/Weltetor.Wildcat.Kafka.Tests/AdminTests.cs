/*
 * Tests the Admin client against an in-memory broker that BrokerTest starts fresh for each test:
 * creating, configuring, resizing and deleting topics, and reading cluster metadata and consumer
 * group data. Each test creates its topic through Admin, then reads the result back through
 * GetMetadata or GetTopicConfig. The group test also needs a Consumer to subscribe and reach the
 * end of the partition, so that a group exists before GetGroupData is called.
 */
using Confluent.Kafka.Admin;
using Weltetor.Wildcat.Kafka.Clients;
using Xunit;

namespace Weltetor.Wildcat.Kafka.Tests;

public class AdminTests : BrokerTest
{
    [Fact]
    public async Task CreateTopicMakesItOnceAndDeleteTopicRemovesIt()
    {
        await Admin.CreateTopic("orders", 3, new Dictionary<string, string> { ["retention.ms"] = "1000" });
        // A second create with the same name and 5 partitions is expected not to throw, and the
        // checks below show the first call's 3 partitions and config are kept.
        await Admin.CreateTopic("orders", 5, new Dictionary<string, string>());

        var topic = Assert.Single((await Admin.GetMetadata()).Topics, i => i.Name == "orders");
        Assert.Equal(3, topic.Partitions!.Count);
        // Only the entries set at creation come back here, with no broker defaults mixed in.
        Assert.Equal(new Dictionary<string, string> { ["retention.ms"] = "1000" }, await Admin.GetTopicConfig("orders"));

        await Admin.DeleteTopic(new[] { "orders" }, TimeSpan.FromSeconds(5), null);
        Assert.DoesNotContain((await Admin.GetMetadata()).Topics, i => i.Name == "orders");
        // Deleting a topic that no longer exists must throw DeleteTopicsException. The timeout is
        // null here instead of 5 seconds.
        await Assert.ThrowsAsync<DeleteTopicsException>(() => Admin.DeleteTopic(new[] { "orders" }, null, null));
    }

    [Fact]
    public async Task SetTopicConfigChangesOneEntryAndKeepsTheOthers()
    {
        await Admin.CreateTopic("orders", 1, new Dictionary<string, string> { ["retention.ms"] = "1000", ["cleanup.policy"] = "delete" });

        // The key differs from "retention.ms" only in case, yet the expected map below has just
        // "Retention.MS". So the old entry is matched without regard to case and stored under the
        // new spelling.
        await Admin.SetTopicConfig("orders", "Retention.MS", "2000");
        // A key not present before is simply added.
        await Admin.SetTopicConfig("orders", "max.message.bytes", "4096");

        Assert.Equal(new Dictionary<string, string> { ["cleanup.policy"] = "delete", ["Retention.MS"] = "2000", ["max.message.bytes"] = "4096" },
            await Admin.GetTopicConfig("orders"));
    }

    [Fact]
    public async Task SetPartitionsRaisesTheTotalAndRefusesOneNotAbove()
    {
        await Admin.CreateTopic("orders", 2, new Dictionary<string, string>());

        // The argument is the new total, not an increase: 2 partitions become 4.
        await Admin.SetPartitions("orders", 4);
        Assert.Equal(4, (await Admin.GetMetadata()).Topics.Single(i => i.Name == "orders").Partitions!.Count);

        // Asking for the same total of 4 again must throw CreatePartitionsException.
        await Assert.ThrowsAsync<CreatePartitionsException>(() => Admin.SetPartitions("orders", 4));
    }

    [Fact]
    public async Task GetMetadataGivesTheBrokerAndEachPartition()
    {
        await Admin.CreateTopic("orders", 2, new Dictionary<string, string>());

        var metadata = await Admin.GetMetadata();

        var broker = Assert.Single(metadata.Brokers);
        // Broker.Port is the port the broker actually took, since BrokerTest starts it with 0.
        Assert.Equal((1, "127.0.0.1", Broker.Port), (broker.BrokerId, broker.Host, broker.Port));
        var topic = Assert.Single(metadata.Topics);
        Assert.Null(topic.Error);
        // The partitions are sorted because their order in the metadata is not relied on.
        Assert.Equal(new[] { 0, 1 }, topic.Partitions!.Select(i => i.PartitionId).Order());
        Assert.All(topic.Partitions!, p =>
        {
            // With a single broker, id 1 leads every partition and is its only replica and in-sync
            // replica.
            Assert.Equal(1, p.Leader);
            Assert.Equal(new[] { 1 }, p.Replicas);
            Assert.Equal(new[] { 1 }, p.InSyncReplicas);
            Assert.Null(p.Error);
        });
    }

    [Fact]
    public async Task GetGroupDataListsTheGroupOfASubscribedConsumer()
    {
        await Admin.CreateTopic("orders", 1, new Dictionary<string, string>());
        using var consumer = new Consumer(Settings("orders-group"), Serilog.Core.Logger.None);
        consumer.Subscribe("orders");
        // A null result within 20 seconds means the empty partition was reached, so the consumer
        // has joined its group by the time GetGroupData runs.
        Assert.Null(await consumer.Consume(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token));

        var group = Assert.Single(await Admin.GetGroupData());

        // The expected group is stable, has protocol type "consumer", uses the "range" assignor,
        // and is coordinated by broker 1.
        Assert.Equal(("orders-group", 1, "Stable", "consumer", "range"), (group.Group, group.Broker.BrokerId, group.State, group.ProtocolType, group.Protocol));
        Assert.Null(group.Error);
    }
}
