// Part of the stand-in for a Kafka broker (see InMemoryBroker.cs): each partition's log of record
// batches, kept as the producer sent them, and the Produce, Fetch and ListOffsets requests on it.
using System.Buffers.Binary;

namespace KafkaBroker;

public sealed partial class InMemoryBroker
{
    // Completed and replaced whenever records arrive, to release waiting fetches.
    private TaskCompletionSource _recordsArrived = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// No response with acks 0.
    /// </summary>
    private byte[]? Produce(Reader reader)
    {
        reader.NullableString();
        var acks = reader.Int16();
        reader.Int32();
        var topics = reader.Array(r => (Name: r.String(), Partitions: r.Array(p => (Id: p.Int32(), Records: p.Bytes()))!))!;

        var writer = new Writer();
        lock (_lock)
        {
            writer.Array(topics, (w, topic) => w.String(topic.Name).Array(topic.Partitions, (pw, partition) =>
            {
                var log = FindLog(topic.Name, partition.Id);
                pw.Int32(partition.Id).Int16((short)(log == null ? 3 : 0))
                  .Int64(log?.Append(partition.Records ?? Array.Empty<byte>()) ?? -1).Int64(-1);
            })).Int32(0);

            _recordsArrived.SetResult();
            _recordsArrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        return acks == 0 ? null : writer.ToArray();
    }

    /// <summary>
    /// Returns the batches from the one holding each fetch offset; with none to return, waits until
    /// records arrive or the request's max wait passes.
    /// </summary>
    private async Task<byte[]> Fetch(Reader reader)
    {
        reader.Int32();
        var maxWait = Task.Delay(reader.Int32(), _stop.Token);
        reader.Int32();
        reader.Int32();
        reader.Int8();
        var topics = reader.Array(r => (Name: r.String(),
            Partitions: r.Array(p => (Id: p.Int32(), Offset: p.Int64(), LogStart: p.Int64(), MaxBytes: p.Int32()))!))!;

        while (true)
        {
            Task arrived;
            lock (_lock)
            {
                var found = false;
                var writer = new Writer().Int32(0).Array(topics, (w, topic) => w.String(topic.Name).Array(topic.Partitions, (pw, partition) =>
                {
                    var log = FindLog(topic.Name, partition.Id);
                    var error = log == null ? 3 : partition.Offset < 0 || partition.Offset > log.HighWatermark ? 1 : 0;
                    var records = error == 0 ? log!.Read(partition.Offset, partition.MaxBytes) : Array.Empty<byte>();
                    found |= error != 0 || records.Length > 0;
                    var highWatermark = log?.HighWatermark ?? -1;
                    // High watermark, last stable offset (the same), log start offset, no aborted transactions.
                    pw.Int32(partition.Id).Int16((short)error).Int64(highWatermark).Int64(highWatermark).Int64(0).Int32(-1).Bytes(records);
                }));

                if (found || maxWait.IsCompleted) return writer.ToArray();
                arrived = _recordsArrived.Task;
            }

            await Task.WhenAny(arrived, maxWait);
        }
    }

    /// <summary>
    /// Timestamp -2 asks for the log start (0); any other is answered with the high watermark, the
    /// offset after the latest record.
    /// </summary>
    private byte[] ListOffsets(Reader reader)
    {
        reader.Int32();
        var topics = reader.Array(r => (Name: r.String(), Partitions: r.Array(p => (Id: p.Int32(), Timestamp: p.Int64()))!))!;
        lock (_lock)
        {
            return new Writer().Array(topics, (w, topic) => w.String(topic.Name).Array(topic.Partitions, (pw, partition) =>
            {
                var log = FindLog(topic.Name, partition.Id);
                pw.Int32(partition.Id).Int16((short)(log == null ? 3 : 0)).Int64(-1)
                  .Int64(log == null ? -1 : partition.Timestamp == -2 ? 0 : log.HighWatermark);
            })).ToArray();
        }
    }

    private PartitionLog? FindLog(string topic, int partition)
    {
        return _topics.TryGetValue(topic, out var state) && partition >= 0 && partition < state.Logs.Count ? state.Logs[partition] : null;
    }

    private sealed class PartitionLog
    {
        private readonly List<(long LastOffset, byte[] Batch)> _batches = new();

        /// <summary>
        /// The offset the next record gets.
        /// </summary>
        public long HighWatermark { get; private set; }

        /// <summary>
        /// Stores each v2 record batch as sent, with its base offset (bytes 0-7, outside the CRC) set
        /// to the next offset; returns the first batch's base offset.
        /// </summary>
        public long Append(byte[] records)
        {
            var baseOffset = HighWatermark;
            for (var position = 0; position + 61 <= records.Length;)
            {
                var batch = records.AsSpan(position, 12 + BinaryPrimitives.ReadInt32BigEndian(records.AsSpan(position + 8))).ToArray();
                BinaryPrimitives.WriteInt64BigEndian(batch, HighWatermark);
                var lastOffset = HighWatermark + BinaryPrimitives.ReadInt32BigEndian(batch.AsSpan(23));
                _batches.Add((lastOffset, batch));
                HighWatermark = lastOffset + 1;
                position += batch.Length;
            }

            return baseOffset;
        }

        /// <summary>
        /// The batches from the one holding the offset, at least one and then while under maxBytes.
        /// </summary>
        public byte[] Read(long offset, int maxBytes)
        {
            var records = new MemoryStream();
            foreach (var (lastOffset, batch) in _batches.Where(b => b.LastOffset >= offset))
            {
                if (records.Length > 0 && records.Length + batch.Length > maxBytes) break;
                records.Write(batch);
            }

            return records.ToArray();
        }
    }
}
