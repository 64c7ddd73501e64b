/*
 * Wraps a Confluent.Kafka byte-array consumer so callers get topic messages as MessagePayload
 * objects, and can manage subscriptions or manual partition assignments, seek, read watermarks and
 * commit offsets. The constructor builds the configuration once, turns partition-EOF events on,
 * and stamps a fresh session Guid that goes into every payload it returns. Consume clears and then
 * sets IsAtEof, so a null result means either an end-of-partition event or a failed conversion.
 * Commit acts only on metadata that carries this instance's session Guid and a raw ConsumeResult
 * no older than one minute. Dispose closes the consumer before disposing it.
 */
using System.Text;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Kafka.Dtos;
using Confluent.Kafka;
using Serilog;
using TopicPartitionOffset = Confluent.Kafka.TopicPartitionOffset;

namespace Weltetor.Wildcat.Kafka.Clients;

public class Consumer : Client
{
    private readonly IConsumer<byte[], byte[]> _consumer;
    /// <summary>
    /// Fixed at one minute: the maximum age that payload metadata may have for Commit to act on it.
    /// </summary>
    private readonly TimeSpan _timeout;

    public Consumer(IKafkaClientSettings kafkaClientSettings, ILogger logger)
        : base(logger)
    {
        // Settings' Configs seed the ConsumerConfig when present, and the assignments below
        // replace any group id, auto-commit or offset-reset values given there.
        var conf = kafkaClientSettings.Configs == null
                       ? new ConsumerConfig()
                       : new ConsumerConfig(kafkaClientSettings.Configs);
        conf = FillInConfig(conf, kafkaClientSettings);

        // Without EOF events, Consume would keep blocking at the end of a partition and IsAtEof
        // could never become true.
        conf.EnablePartitionEof = true;
        conf.GroupId = kafkaClientSettings.GroupId;
        conf.EnableAutoCommit = kafkaClientSettings.EnableAutoCommit;
        conf.AutoOffsetReset = kafkaClientSettings.AutoOffsetReset;
        _timeout = TimeSpan.FromMinutes(1);
        // A new Guid for each instance; Commit compares it with the payload metadata, so a payload
        // from another Consumer instance is not committed here.
        ConsumerSessionId = Guid.NewGuid();

        _consumer = new ConsumerBuilder<byte[], byte[]>(conf)
                   .Build();
    }

    public virtual IEnumerable<string> SubscribedTopics => _consumer.Subscription;

    /// <summary>
    /// True only when the latest Consume returned an end-of-partition event; each Consume call
    /// resets it first.
    /// </summary>
    public virtual bool IsAtEof { get; private set; }

    public Guid ConsumerSessionId { get; }

    public virtual async Task<MessagePayload?> Consume(CancellationToken cancellationToken)
    {
        ConsumeResult<byte[], byte[]> consume;

        IsAtEof = false;

        // Blocks until a message, an EOF event or cancellation arrives; the library throws
        // OperationCanceledException when the token is cancelled.
        consume = _consumer.Consume(cancellationToken);

        // A null result is turned into the same exception that cancellation raises, so callers
        // handle a single outcome.
        if (consume == null)
        {
            throw new OperationCanceledException();
        }

        if (Logger is not null && Logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
        {
            // Key and value are decoded as ASCII only for this log line, so bytes above 127 show
            // as '?'; header values in the payload use UTF-8 instead.
            var key = consume.Message?.Key == null ? "null" : Encoding.ASCII.GetString(consume.Message?.Key);
            var message = consume.Message?.Value == null ? "null" : Encoding.ASCII.GetString(consume.Message?.Value);

            var messageTimestampString = consume.Message?.Timestamp.UtcDateTime is null ? "null" : consume.Message?.Timestamp.UtcDateTime.ToString();

            // Wall-clock time since the message timestamp; a message stamped 12:00:00 UTC and read
            // at 12:00:03 UTC logs 00:00:03.
            var latency = consume.Message?.Timestamp.UtcDateTime is not null
                              ? (DateTime.UtcNow - consume.Message?.Timestamp.UtcDateTime)?.ToString()
                              : "00:00:00";

            if (consume.IsPartitionEOF)
            {
                message = "EOF";
            }

            Logger.Verbose(
                "[Consumer] [{Topic}/{Value}] [Consume] [{Timestamp}] [{Latency}] {Key}: {Data}",
                consume.Topic,
                consume.Partition.Value,
                messageTimestampString,
                latency,
                key,
                message);
        }

        // An EOF event carries no message, so it returns null with IsAtEof set; callers tell this
        // apart from a conversion failure by checking IsAtEof.
        if (consume.IsPartitionEOF)
        {
            IsAtEof = true;

            return default;
        }

        try
        {
            // Task.FromResult completes at once, so nothing here really runs asynchronously; the
            // raw ConsumeResult, passed as the last argument, is what Commit later expects to find
            // in the metadata.
            return await Task.FromResult(
                                  new MessagePayload(
                                      consume.Topic,
                                      consume.Message.Key,
                                      consume.Message.Value,
                                      // A repeated header key, such as a forwarded ProducerId,
                                      // keeps its last value.
                                      consume.Message.Headers.GroupBy(i => i.Key)
                                             .ToDictionary(i => i.Key, i => Encoding.UTF8.GetString(i.Last().GetValueBytes())),
                                      consume.Partition,
                                      ConsumerSessionId,
                                      consume))
                             .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Any exception thrown while building the payload is logged, and null is returned with
            // IsAtEof still false.
            Logger.Warning(e, "Failed to convert message result into payload");
        }

        return default;
    }

    public virtual void Commit(MessagePayloadMeta? payloadMeta)
    {
        if (payloadMeta is null)
        {
            Logger.Warning("Trying to commit with null Payload Meta Data.");

            return;
        }

        if (payloadMeta.ConsumerSessionId != ConsumerSessionId)
        {
            Logger.Warning("Trying to commit with different consumer client.");

            return;
        }

        // Metadata that is not a byte-array ConsumeResult is ignored, and nothing is logged.
        if (payloadMeta?.Metadata as ConsumeResult<byte[], byte[]> is not { } consumeResult)
        {
            return;
        }

        // Results with a special offset or partition, such as EOF events, have no real position to
        // commit, so they are skipped.
        if (consumeResult.IsPartitionEOF || consumeResult.Offset.IsSpecial
                                         || consumeResult.Partition.IsSpecial)
        {
            return;
        }

        // Uses local DateTime.Now, so payloadMeta.Timestamp has to be local time too; metadata
        // stamped 61 seconds ago is rejected with a warning.
        if (DateTime.Now - payloadMeta.Timestamp > _timeout)
        {
            Logger.Warning(
                "Message too old {KafkaConsumeDuration} has passed since consume was called max allowed duration is {KafkaConsumeMaxDuration}",
                DateTime.Now - payloadMeta.Timestamp,
                _timeout);

            return;
        }

        try
        {
            // Committing a ConsumeResult stores its offset plus one, which marks that message as
            // processed.
            _consumer.Commit(consumeResult);
        }
        catch (Exception e)
        {
            Logger.Warning(e, "Kafka Commit");
        }
    }

    public virtual void Seek(string topic, int partition, long offset)
    {
        // Only partitions in the current assignment can be sought. The topic match here is
        // case-sensitive, unlike in Subscribe.
        var topicPartition = _consumer.Assignment.FirstOrDefault(i => i.Topic == topic && i.Partition == partition);

        if (topicPartition == null)
        {
            throw new InvalidOperationException("Can only seek on partitions that has been assigned.");
        }

        _consumer.Seek(new TopicPartitionOffset(topicPartition, offset));
    }

    public virtual IReadOnlyCollection<IAssignedTopic> GetCurrentAssignment()
    {
        // Groups the assignment by topic; partitions (a,0), (a,1) and (b,0) give two entries: a
        // with 0 and 1, and b with 0.
        var assignedTopics = new List<IAssignedTopic>();

        foreach (var topic in _consumer.Assignment.Select(i => i.Topic).Distinct())
        {
            assignedTopics.Add(
                new AssignedTopic
                    (topic, _consumer.Assignment.Where(i => i.Topic == topic).Select(i => i.Partition)));
        }

        return assignedTopics;
    }

    public virtual (long minOffset, long maxOffset) GetOffsets(string topic, int partition, TimeSpan timeout)
    {
        WatermarkOffsets w;

        // A zero or negative timeout reads the locally cached watermarks without calling the
        // broker; a positive timeout queries the broker and waits up to that long.
        if (timeout <= TimeSpan.Zero)
        {
            w = _consumer.GetWatermarkOffsets(new TopicPartition(topic, partition));
        }
        else
        {
            w = _consumer.QueryWatermarkOffsets(new TopicPartition(topic, partition), timeout);
        }

        // Low is the first offset still available; High is the offset the next produced message
        // will get.
        return (w.Low.Value, w.High.Value);
    }

    public virtual void SetAssignment(IEnumerable<ITopicPartitionOffset>? topicPartitionOffsets)
    {
        // The old assignment is always dropped first, so an empty or null input leaves the
        // consumer with no partitions assigned.
        _consumer.Unassign();

        var topicPartitionOffset = new List<TopicPartitionOffset>();

        // When entries repeat a topic (ignoring case) and partition, the first one wins;
        // ("Orders",0) followed by ("orders",0) assigns only Orders partition 0.
        foreach (var offset in
                 (topicPartitionOffsets ?? Enumerable.Empty<ITopicPartitionOffset>()).DistinctBy(i => i.Topic.ToLowerInvariant() + "_" + i.Partition))
        {
            var topicPartition = new TopicPartition(offset.Topic, offset.Partition);

            // Only SpecialOffset.None uses the supplied numeric Offset; the other values map to
            // the library's sentinel offsets.
            var partitionOffset = offset.SpecialOffset switch
                                      {
                                          SpecialOffset.Beginning => new TopicPartitionOffset(
                                              topicPartition,
                                              Offset.Beginning),
                                          SpecialOffset.End => new TopicPartitionOffset(topicPartition, Offset.End),
                                          SpecialOffset.Stored => new TopicPartitionOffset(topicPartition,
                                                                      Offset.Stored), SpecialOffset.None
                                              => new TopicPartitionOffset(topicPartition, offset.Offset),
                                          _ => throw new InvalidOperationException("Invalid SpecialOffset")
                                      };
            topicPartitionOffset.Add(partitionOffset);
        }

        // With an empty list Assign is not called, so the Unassign above stays in effect.
        if (topicPartitionOffset.Any())
        {
            _consumer.Assign(topicPartitionOffset);
        }
    }

    public virtual void Subscribe(string topic)
    {
        // Compared ignoring case, so "Orders" counts as already subscribed when "orders" is in the
        // subscription.
        if (_consumer.Subscription.Any(i => string.Equals(i, topic, StringComparison.OrdinalIgnoreCase)))
        {
            Logger.Warning("Already subscribed to {KafkaTopic}", topic);

            return;
        }

        // The library's Subscribe replaces the whole subscription, so the new topic is added to
        // the existing list instead of being passed alone.
        _consumer.Subscribe(_consumer.Subscription.Concat(new[] { topic }).ToList());

        if (Logger is not null && Logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
        {
            Logger.Verbose(
                "[Consumer] [{Topic}] [Subscribe]",
                topic);
        }
    }

    public virtual void Subscribe(IEnumerable<string> topic)
    {
        // This replaces the current subscription. Case-only duplicates are dropped here, but the
        // log loop below still logs every input name, duplicates included.
        _consumer.Subscribe(topic.DistinctBy(i => i.ToLowerInvariant()));

        if (Logger is not null && Logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
        {
            foreach (var t in topic)
            {
                Logger.Verbose(
                    "[Consumer] [{Topic}] [Subscribe]",
                    t);
            }
        }
    }

    public virtual void Unsubscribe(string topic)
    {
        // Copied before Unsubscribe, which clears the subscription this list is read from.
        var topics = _consumer.Subscription.ToList();
        _consumer.Unsubscribe();

        var newTopics = new List<string>();

        foreach (var t in topics)
        {
            // Every topic that matches ignoring case is dropped and logged; all other topics are
            // re-subscribed below.
            if (string.Equals(t, topic, StringComparison.OrdinalIgnoreCase))
            {
                if (Logger is not null && Logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
                {
                    Logger.Verbose(
                        "[Consumer] [{Topic}] [Unsubscribe]",
                        t);
                }

                continue;
            }

            newTopics.Add(t);
        }

        // The client refuses an empty subscription; with no topics left, staying unsubscribed is the
        // result.
        if (newTopics.Count > 0)
        {
            Subscribe(newTopics);
        }
    }

    public virtual void Unsubscribe()
    {
        _consumer.Unsubscribe();

        if (Logger is not null && Logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
        {
            Logger.Verbose("[Consumer] Unsubscribed all");
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Close runs before Dispose, so the consumer leaves its group before its handle is
        // released.
        _consumer?.Close();
        _consumer?.Dispose();

        base.Dispose(disposing);
    }
}
