/*
 * Sends batches of payloads to Kafka through a single background worker. EnqueueBatch writes a
 * result object into a bounded channel and returns it. The worker reads results in order and
 * produces each message one at a time, awaiting broker delivery before taking the next. A shared
 * gauge rises by a batch's count on enqueue and falls by one per attempted message. Dispose
 * cancels the worker, lets it close and drain the channel, then flushes and disposes the Kafka
 * producer.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Kafka.Clients.Data;
using Confluent.Kafka;
using Serilog;

namespace Weltetor.Wildcat.Kafka.Clients;

/// <summary>
///     Concrete instance of a <see cref="IProducer{TKey,TValue}" />.
/// </summary>
public class Producer : Client
{
    private readonly Channel<MessageQueueResult> _channel;
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly IGauge? _gaugeInQueue;

    private readonly IProducer<byte[], byte[]> _producer; //By default, this is thread safe.
    private volatile bool _disposed;
    private ValueTask _worker;

    public Producer(IKafkaClientSettings kafkaClientSettings, ILogger logger, Guid producerId,
        IMetricsManager? metricsManager)
        : base(logger)
    {
        // A null Configs gives a default config; otherwise the dictionary seeds it. FillInConfig
        // then applies the settings, and the three producer fields below override whatever it set.
        var config = kafkaClientSettings.Configs == null ? new ProducerConfig() : new ProducerConfig(kafkaClientSettings.Configs);
        config = FillInConfig(config, kafkaClientSettings);
        config.Partitioner = kafkaClientSettings.Partitioner;
        config.MessageSendMaxRetries = kafkaClientSettings.MessageSendMaxRetries;
        config.Acks = kafkaClientSettings.Acknowledgements;

        _gaugeInQueue = metricsManager?.GetGauge("kafka_producer_queue");

        // Capacity is at least 100: MaxProducerQueue 20 gives 100, 500 gives 500. With Wait mode,
        // EnqueueBatch stalls while the channel is full instead of dropping batches.
        var options = new BoundedChannelOptions(Math.Max(kafkaClientSettings.MaxProducerQueue, 100))
        {
            SingleReader = true,
            AllowSynchronousContinuations = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        };
        _channel = Channel.CreateBounded<MessageQueueResult>(options);
        ProducerId = producerId;

        // StartWorker runs synchronously only until its first await on the empty channel, so the
        // constructor continues to build the Kafka producer.
        _worker = StartWorker(_cancellationTokenSource.Token);

        _producer = new ProducerBuilder<byte[], byte[]>(config).Build();
    }

    public Guid ProducerId { get; }

    public async Task<IMessageQueueResult> EnqueueBatch(IMessageQueueBatch envelopes, CancellationToken cancellationToken)
    {
        // Once Dispose has begun, new batches are refused with a cancellation exception.
        if (_disposed) throw new TaskCanceledException("Producer has shutdown.");

        var result = new MessageQueueResult(envelopes);

        // The write is started before the count is awaited. That way the gauge is raised even
        // while the write waits for channel space.
        var write = _channel.Writer.WriteAsync(result, cancellationToken);
        if (_gaugeInQueue != null) _gaugeInQueue.Increase(await envelopes.GetCount(cancellationToken));
        await write;

        return result;
    }

    #region IDispose

    protected override void Dispose(bool disposing)
    {
        if (_disposed) return;

        _disposed = true;

        // Cancelling ends the worker's read loop. The worker then completes the writer and
        // drains queued batches.
        _cancellationTokenSource.Cancel();

        // Reader completion requires both a completed writer and an empty channel, so this blocks
        // until the worker has drained every queued batch.
        _channel.Reader.Completion.GetAwaiter().GetResult();
        _worker.GetAwaiter().GetResult();

        // Flush blocks until messages still held by the Kafka client are delivered, before the
        // client is disposed.
        _producer?.Flush();
        _producer?.Dispose();
        _cancellationTokenSource.Dispose();
        base.Dispose(disposing);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Runs on the single reader for the producer's lifetime. Cancellation of the token is the only
    /// way out of the loop. Any other exception, including an OperationCanceledException not caused
    /// by this token, is logged or ignored, and reading restarts.
    /// </summary>
    protected async ValueTask StartWorker(CancellationToken cancellationToken)
    {
        Logger.Information("Producer worker started");
        while (true)
        {
            try
            {
                await foreach (var result in _channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Batches get no token, so a shutdown never cuts off a batch that has already
                    // started.
                    await DoBatch(result, default).ConfigureAwait(false);
                    // Resets the gauge to 0 whenever the channel empties, which corrects any drift
                    // between counts added on enqueue and messages removed.
                    if (_channel.Reader.CanCount && _channel.Reader.Count <= 0) _gaugeInQueue?.Set(0);
                }
            }
            catch (Exception exception)
            {
                if (exception is OperationCanceledException)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Logger.Information("Producer worker shutting down");
                        // Completing the writer first makes a write that races Dispose fail
                        // instead of landing after the drain, where nothing would read it.
                        _channel.Writer.Complete();
                        //waiting for closing.
                        while (_channel.Reader.CanCount && _channel.Reader.Count > 0)
                        {
                            var t = await _channel.Reader.ReadAsync();

                            await DoBatch(t, default).ConfigureAwait(false);
                        }

                        break;
                    }

                    continue;
                }

                Logger.Error(exception, "Producer worker");
            }
        }

        _gaugeInQueue?.Set(0);
        Logger.Information("Producer worker shutdown");
    }

    /// <summary>
    /// Dequeues until a null payload and awaits each send in turn. After every message it polls, so
    /// Kafka delivery events are served during long batches. The result is marked done on success,
    /// or carries the exception if reading the batch fails. Example: 4 messages in 40 ms log an
    /// average of 10 ms.
    /// </summary>
    protected async Task DoBatch(MessageQueueResult messageQueueResult, CancellationToken cancellationToken)
    {
        try
        {
            var stopWatch = Stopwatch.StartNew();
            // The count is read before dequeuing, so a batch reporting 0 is marked done without
            // any Dequeue call.
            var count = await messageQueueResult.Envelopes.GetCount(cancellationToken).ConfigureAwait(false);
            if (count > 0)
            {
                var env = await messageQueueResult.Envelopes.Dequeue(cancellationToken);
                while (env != null)
                {
                    await Produce(messageQueueResult, env, cancellationToken).ConfigureAwait(false);
                    env = await messageQueueResult.Envelopes.Dequeue(cancellationToken).ConfigureAwait(false);
                    Poll();
                }
            }

            stopWatch.Stop();
            messageQueueResult.SetIsDone();
            Logger.Verbose("Produced {BatchCount} messages in {Elasped} ({Average})", count, stopWatch.Elapsed,
                count > 0 ? TimeSpan.FromMilliseconds(stopWatch.Elapsed.TotalMilliseconds / count) : TimeSpan.Zero);
        }
        catch (Exception e)
        {
            messageQueueResult.SetIsDone(e);
            Logger.Error(e, "Batch error");
        }

        Poll();
    }

    protected async Task Produce(MessageQueueResult messageQueueResult,
        MessagePayload payload, CancellationToken cancellationToken)
    {
        try
        {
            // The key and the string form of the value are sent as UTF-8 bytes.
            var message = new Message<byte[], byte[]>
            {
                Key = Encoding.UTF8.GetBytes(payload.Key),
                Value = Encoding.UTF8.GetBytes(payload.Value.ToString())
            };

            message.Headers = new Headers();
            foreach (var kvp in payload.Headers)
                message.Headers.Add(kvp.Key, Encoding.UTF8.GetBytes(kvp.Value));

            // Every message is tagged with this producer's Guid in ASCII, added after the caller's
            // headers.
            message.Headers.Add("ProducerId", Encoding.ASCII.GetBytes(ProducerId.ToString()));

            var response = await _producer
                .ProduceAsync(payload.Metadata.Topic, message, cancellationToken);


            // The Confluent persistence status is cast numerically to the domain delivery status.
            if (messageQueueResult?.Envelopes?.OnDelivery != null)
                await messageQueueResult.Envelopes.OnDelivery((MessageQueueDeliveryStatus)response.Status, payload, null, cancellationToken);
        }
        catch (Exception exception)
        {
            // A failed send is reported through OnDelivery as NoListener with its exception. If
            // the batch has no callback, it is logged. A failure inside the callback is itself
            // logged, so one bad message never stops the batch.
            try
            {
                if (messageQueueResult?.Envelopes?.OnDelivery != null)
                    await messageQueueResult.Envelopes
                        .OnDelivery(MessageQueueDeliveryStatus.NoListener,
                            payload, exception,
                            cancellationToken);
                else
                    Logger.Error(exception, "Error on Produce");
            }
            catch (Exception ex2)
            {
                Logger.Error(ex2, "Error on delivered");
            }
        }
        finally
        {
            // Runs for every attempted message, sent or failed, so MessagesProcessed and the gauge
            // both move once per payload.
            messageQueueResult.Increment();
            _gaugeInQueue?.Decrease(1);
        }
    }

    /// <summary>
    /// Poll with a zero timeout never blocks. It returns the number of events served, so the loop
    /// repeats until nothing is pending.
    /// </summary>
    private void Poll()
    {
        try
        {
            while (_producer.Poll(TimeSpan.Zero) > 0)
            {
            }
        }
        catch (Exception exception)
        {
            Logger.Error(exception, "Error pulling producer");
        }
    }

    #endregion
}
