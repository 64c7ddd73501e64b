/*
 * Tests the Consumer against the in-memory broker: subscribing, manual assignment, seeking,
 * committing and reading offsets. CreateOrders makes the "orders" topic and sends values keyed k1,
 * k2 and so on through BrokerTest.Produce, so in a one-partition topic offset n holds values[n].
 * Consume returns null at the end of a partition, and Next skips those nulls for up to 20 seconds.
 */
using Weltetor.Wildcat.Kafka.Clients;
using Weltetor.Wildcat.Kafka.Dtos;
using Xunit;

namespace Weltetor.Wildcat.Kafka.Tests;

public class ConsumerTests : BrokerTest
{
    /// <summary>
    /// Consumers built with the default group share committed offsets, which the commit test relies
    /// on.
    /// </summary>
    private Consumer NewConsumer(string groupId = "orders-group") => new(Settings(groupId), Serilog.Core.Logger.None);

    private async Task CreateOrders(int partitions, params string[] values)
    {
        await Admin.CreateTopic("orders", partitions, new Dictionary<string, string>());
        await Produce("orders", null, values);
    }

    [Fact]
    public async Task SubscribeThenConsumeGivesEachMessageThenTheEndOfThePartition()
    {
        await CreateOrders(1, "a", "b");
        using var consumer = NewConsumer();

        consumer.Subscribe("orders");
        // Topic names are compared without regard to case, so "ORDERS" adds nothing, and the first
        // spelling is the one listed.
        consumer.Subscribe("ORDERS");
        Assert.Equal(new[] { "orders" }, consumer.SubscribedTopics);

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var first = (await consumer.Consume(timeout.Token))!;
        // Each message's metadata carries the session id of the consumer that read it.
        Assert.Equal(("orders", 0, consumer.ConsumerSessionId), (first.Metadata.Topic, first.Metadata.Partition, first.Metadata.ConsumerSessionId));
        Assert.Equal(("k1", "a", "test"), (first.Key, first.Value, first.Headers["source"]));
        Assert.Equal("b", (await consumer.Consume(timeout.Token))!.Value);
        // After both messages, a third Consume gives null and the consumer reports it is at the
        // end of the partition.
        Assert.Null(await consumer.Consume(timeout.Token));
        Assert.True(consumer.IsAtEof);
    }

    [Fact]
    public async Task CommitStoresTheOffsetAfterTheMessageOnlyForTheConsumerThatReadIt()
    {
        await CreateOrders(1, "a", "b", "c");
        using (var reader = NewConsumer())
        {
            reader.Subscribe("orders");
            // Committing "a" at offset 0 stores offset 1, the one after the message, as the read
            // of "b" at the end shows.
            reader.Commit((await Next(reader)).Metadata);

            using var other = NewConsumer("other-group");
            // SpecialOffset.None starts reading at the given offset 2, so this consumer in another
            // group reads "c".
            other.SetAssignment(new[] { new TopicPartitionOffset("orders", 0, 2, SpecialOffset.None) });
            // The reader commits metadata from a message it did not read. Because the next
            // consumer still starts at "b", this commit must leave the stored offset at 1.
            reader.Commit((await Next(other)).Metadata);
            // A null commit is expected to be accepted without throwing and without changing the
            // stored offset.
            reader.Commit(null);
        }

        using var next = NewConsumer();
        // With SpecialOffset.Stored the offset 0 given here is passed over, and reading starts at
        // the group's committed offset 1, giving "b".
        next.SetAssignment(new[] { new TopicPartitionOffset("orders", 0, 0, SpecialOffset.Stored) });
        Assert.Equal("b", (await Next(next)).Value);
    }

    [Fact]
    public async Task SetAssignmentStartsEachPartitionWhereAskedAndSeekMovesIt()
    {
        await CreateOrders(1, "a", "b", "c");
        await Admin.CreateTopic("audit", 2, new Dictionary<string, string>());
        using var consumer = NewConsumer();

        // "ORDERS" repeats "orders" in another case. The first entry, offset 1 with
        // SpecialOffset.None, wins, which is why the first read is "b" and not "a".
        consumer.SetAssignment(new[]
        {
            new TopicPartitionOffset("orders", 0, 1, SpecialOffset.None),
            new TopicPartitionOffset("ORDERS", 0, 0, SpecialOffset.Beginning),
            new TopicPartitionOffset("audit", 1, 0, SpecialOffset.Beginning)
        });
        // The assignment is reported per topic with its partition list. "audit" shows only
        // partition 1 because only that partition was assigned.
        Assert.Equal(new[] { ("audit", "1"), ("orders", "0") },
            consumer.GetCurrentAssignment().Select(t => (t.Name, string.Join(",", t.Partitions))).Order());
        Assert.Equal("b", (await Next(consumer)).Value);

        // Seeking back to offset 0 makes the next read "a" again.
        consumer.Seek("orders", 0, 0);
        Assert.Equal("a", (await Next(consumer)).Value);
        // Partition 0 of "audit" is not assigned, so seeking it throws.
        Assert.Throws<InvalidOperationException>(() => consumer.Seek("audit", 0, 0));

        // A new assignment replaces the old one. SpecialOffset.End starts after the last message,
        // so Consume gives null at once.
        consumer.SetAssignment(new[] { new TopicPartitionOffset("orders", 0, 0, SpecialOffset.End) });
        Assert.Null(await consumer.Consume(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token));
        Assert.True(consumer.IsAtEof);
    }

    [Fact]
    public async Task GetOffsetsAsksTheBrokerOrReadsTheCachedValues()
    {
        await CreateOrders(1, "a", "b");
        using var consumer = NewConsumer();

        // With a timeout, the broker is asked: the low offset is 0, and the high offset is 2, the
        // offset after the two messages.
        Assert.Equal((0, 2), consumer.GetOffsets("orders", 0, TimeSpan.FromSeconds(5)));
        var unset = Confluent.Kafka.Offset.Unset.Value;
        // A zero timeout reads only cached values, which are Unset before this consumer has
        // fetched anything.
        Assert.Equal((unset, unset), consumer.GetOffsets("orders", 0, TimeSpan.Zero));

        consumer.SetAssignment(new[] { new TopicPartitionOffset("orders", 0, 0, SpecialOffset.Beginning) });
        await Next(consumer);
        await Next(consumer);
        // After both messages have been fetched, the cached values match the broker's (0, 2).
        Assert.Equal((0, 2), consumer.GetOffsets("orders", 0, TimeSpan.Zero));
    }

    [Fact]
    public async Task UnsubscribeDropsOneTopicInAnyCaseOrAll()
    {
        using var consumer = NewConsumer();
        // The two spellings of "orders" collapse into one entry, leaving two topics.
        consumer.Subscribe(new[] { "orders", "audit", "Orders" });
        Assert.Equal(new[] { "audit", "orders" }, consumer.SubscribedTopics.Order());

        // Unsubscribing matches the name in any case.
        consumer.Unsubscribe("ORDERS");
        Assert.Equal(new[] { "audit" }, consumer.SubscribedTopics);
        consumer.Unsubscribe("audit");
        Assert.Empty(consumer.SubscribedTopics);

        consumer.Subscribe("orders");
        // Calling Unsubscribe without a name drops every topic.
        consumer.Unsubscribe();
        Assert.Empty(consumer.SubscribedTopics);
    }
}
