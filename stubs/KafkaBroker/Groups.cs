// Part of the stand-in for a Kafka broker (see InMemoryBroker.cs): consumer groups with the classic
// eager rebalance (join, sync, heartbeat, leave, session expiry) and their committed offsets.
namespace KafkaBroker;

public sealed partial class InMemoryBroker
{
    private const string Empty = "Empty", Preparing = "PreparingRebalance", Completing = "CompletingRebalance", Stable = "Stable";

    private readonly Dictionary<string, Group> _groups = new();

    /// <summary>
    /// Held until every member has joined, or until the largest rebalance timeout drops the rest.
    /// </summary>
    private Task<byte[]> JoinGroup(Reader reader, string clientId, string host)
    {
        var groupId = reader.String();
        // Any session timeout is accepted in this stub, unlike Kafka, which rejects values outside
        // group.min.session.timeout.ms and group.max.session.timeout.ms with error 26.
        var sessionTimeoutMs = reader.Int32();
        var rebalanceTimeoutMs = reader.Int32();
        var memberId = reader.String();
        var protocolType = reader.String();
        var protocols = reader.Array(r => (Name: r.String(), Metadata: r.Bytes() ?? Array.Empty<byte>()))!;

        lock (_lock)
        {
            var group = GetGroup(groupId);
            var member = group.Members.Find(m => m.Id == memberId);
            if (member == null && memberId != "") return Task.FromResult(JoinResponse(25, group, null));
            if (member == null)
            {
                member = new Member($"{clientId}-{Guid.NewGuid()}", clientId, host);
                group.Members.Add(member);
            }

            (member.SessionTimeoutMs, member.RebalanceTimeoutMs, member.Protocols, member.LastSeen) = (sessionTimeoutMs, rebalanceTimeoutMs, protocols, DateTime.UtcNow);
            member.Join = new(TaskCreationOptions.RunContinuationsAsynchronously);
            group.ProtocolType = protocolType;
            var joined = member.Join.Task;
            // Every join starts a rebalance here, even a follower rejoining a Stable group with
            // unchanged protocols, which Kafka answers with the current generation without
            // rebalancing.
            Rebalance(group);
            return joined.WaitAsync(_stop.Token);
        }
    }

    /// <summary>
    /// Followers are held until the leader sends the assignments.
    /// </summary>
    private Task<byte[]> SyncGroup(Reader reader)
    {
        lock (_lock)
        {
            var (group, member, error) = FindMember(reader);
            var assignments = reader.Array(r => (Id: r.String(), Assignment: r.Bytes()))!;
            if (error != 0) return Task.FromResult(SyncResponse(error, null));
            if (group!.State == Completing)
            {
                if (member!.Id != group.Leader)
                {
                    member.Sync = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    return member.Sync.Task.WaitAsync(_stop.Token);
                }

                foreach (var m in group.Members)
                {
                    m.Assignment = assignments.FirstOrDefault(a => a.Id == m.Id).Assignment ?? Array.Empty<byte>();
                    m.Sync?.SetResult(SyncResponse(0, m.Assignment));
                    m.Sync = null;
                }

                group.State = Stable;
            }

            return Task.FromResult(SyncResponse(0, member!.Assignment));
        }
    }

    private byte[] Heartbeat(Reader reader)
    {
        var (_, _, error) = FindMember(reader);
        return new Writer().Int16(error).ToArray();
    }

    private byte[] LeaveGroup(Reader reader)
    {
        var groupId = reader.String();
        var memberId = reader.String();
        lock (_lock)
        {
            _groups.TryGetValue(groupId, out var group);
            var member = group?.Members.Find(m => m.Id == memberId);
            if (member != null) Remove(group!, member);
            return new Writer().Int16((short)(member == null ? 25 : 0)).ToArray();
        }
    }

    /// <summary>
    /// A consumer outside any group (generation -1, no member id) may commit only while the group
    /// has no members.
    /// </summary>
    private byte[] OffsetCommit(Reader reader)
    {
        var groupId = reader.String();
        var generation = reader.Int32();
        var memberId = reader.String();
        reader.Int64();
        var topics = reader.Array(r => (Name: r.String(), Partitions: r.Array(p => (Id: p.Int32(), Offset: p.Int64(), Metadata: p.NullableString()))!))!;
        lock (_lock)
        {
            var group = GetGroup(groupId);
            var member = group.Members.Find(m => m.Id == memberId);
            short error = generation == -1 && memberId == "" ? (short)(group.Members.Count == 0 ? 0 : 25)
                : member == null ? (short)25 : generation != group.Generation ? (short)22 : group.State == Completing ? (short)27 : (short)0;
            if (member != null) member.LastSeen = DateTime.UtcNow;
            if (error == 0)
            {
                foreach (var topic in topics)
                {
                    foreach (var partition in topic.Partitions) group.Offsets[(topic.Name, partition.Id)] = partition.Offset;
                }
            }

            return new Writer().Array(topics, (w, t) => w.String(t.Name).Array(t.Partitions, (pw, p) => pw.Int32(p.Id).Int16(error))).ToArray();
        }
    }

    /// <summary>
    /// Offset -1 where nothing is committed.
    /// </summary>
    private byte[] OffsetFetch(Reader reader)
    {
        var groupId = reader.String();
        var topics = reader.Array(r => (Name: r.String(), Partitions: r.Array(p => p.Int32())!))!;
        lock (_lock)
        {
            _groups.TryGetValue(groupId, out var group);
            return new Writer().Array(topics, (w, t) => w.String(t.Name).Array(t.Partitions, (pw, p) =>
                pw.Int32(p).Int64(group != null && group.Offsets.TryGetValue((t.Name, p), out var offset) ? offset : -1).String("").Int16(0))).ToArray();
        }
    }

    private byte[] ListGroups()
    {
        lock (_lock)
        {
            return new Writer().Int16(0).Array(_groups.Values, (w, g) => w.String(g.Id).String(g.ProtocolType)).ToArray();
        }
    }

    /// <summary>
    /// An unknown group is reported as Dead.
    /// </summary>
    private byte[] DescribeGroups(Reader reader)
    {
        var groupIds = reader.Array(r => r.String())!;
        lock (_lock)
        {
            return new Writer().Array(groupIds, (w, id) =>
            {
                _groups.TryGetValue(id, out var group);
                var protocol = group?.State == Stable ? group.Protocol : "";
                w.Int16(0).String(id).String(group?.State ?? "Dead").String(group?.ProtocolType ?? "").String(protocol)
                 .Array(group?.Members ?? new List<Member>(), (mw, m) => mw.String(m.Id).String(m.ClientId).String(m.Host)
                     .Bytes(m.Protocols.FirstOrDefault(p => p.Name == protocol).Metadata ?? Array.Empty<byte>()).Bytes(m.Assignment));
            }).ToArray();
        }
    }

    /// <summary>
    /// Reads group id, generation and member id, and checks them as Heartbeat and SyncGroup do.
    /// </summary>
    private (Group? Group, Member? Member, short Error) FindMember(Reader reader)
    {
        var groupId = reader.String();
        var generation = reader.Int32();
        var memberId = reader.String();
        lock (_lock)
        {
            _groups.TryGetValue(groupId, out var group);
            var member = group?.Members.Find(m => m.Id == memberId);
            if (member == null) return (group, null, 25);
            member.LastSeen = DateTime.UtcNow;
            return (group, member, (short)(generation != group!.Generation ? 22 : group.State == Preparing ? 27 : 0));
        }
    }

    private Group GetGroup(string groupId)
    {
        if (!_groups.TryGetValue(groupId, out var group)) _groups[groupId] = group = new Group(groupId);
        return group;
    }

    /// <summary>
    /// Starts a rebalance if none is under way, then finishes it once every member has joined;
    /// with force, members that have not joined are dropped first.
    /// </summary>
    private void Rebalance(Group group, bool force = false)
    {
        if (group.State != Preparing)
        {
            group.State = Preparing;
            group.RebalanceStarted = DateTime.UtcNow;
            foreach (var m in group.Members.Where(m => m.Sync != null))
            {
                m.Sync!.SetResult(SyncResponse(27, null));
                m.Sync = null;
            }
        }

        if (force) group.Members.RemoveAll(m => m.Join == null);
        // The rebalance completes as soon as every member has joined, with none of the
        // group.initial.rebalance.delay.ms wait that Kafka applies to a group leaving Empty.
        if (group.Members.Any(m => m.Join == null)) return;
        if (group.Members.Count == 0)
        {
            group.State = Empty;
            return;
        }

        var first = group.Members[0];
        group.Generation++;
        // Kafka picks the protocol by member votes among those all members support and refuses a
        // member with none in common (INCONSISTENT_GROUP_PROTOCOL). This stub takes the first
        // member's first shared protocol, else its first protocol.
        group.Protocol = first.Protocols.Select(p => p.Name).FirstOrDefault(n => group.Members.All(m => m.Protocols.Any(p => p.Name == n))) ?? first.Protocols[0].Name;
        if (group.Members.All(m => m.Id != group.Leader)) group.Leader = first.Id;
        group.State = Completing;
        foreach (var m in group.Members)
        {
            m.Join!.SetResult(JoinResponse(0, group, m));
            m.Join = null;
        }
    }

    private void Remove(Group group, Member member)
    {
        group.Members.Remove(member);
        if (group.Members.Count == 0) group.State = Empty;
        else Rebalance(group);
    }

    /// <summary>
    /// Drops members whose session timed out and ends rebalances that ran past their timeout.
    /// </summary>
    private async Task ExpireLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(100, _stop.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            lock (_lock)
            {
                var now = DateTime.UtcNow;
                foreach (var group in _groups.Values)
                {
                    foreach (var member in group.Members.Where(m => m.Join == null && m.Sync == null && now - m.LastSeen > TimeSpan.FromMilliseconds(m.SessionTimeoutMs)).ToList())
                    {
                        Remove(group, member);
                    }

                    if (group.State == Preparing && now - group.RebalanceStarted > TimeSpan.FromMilliseconds(group.Members.Max(m => m.RebalanceTimeoutMs)))
                    {
                        Rebalance(group, force: true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only the leader's answer lists the members with their metadata for the chosen protocol.
    /// </summary>
    private static byte[] JoinResponse(short error, Group group, Member? member)
    {
        var members = member != null && member.Id == group.Leader ? group.Members : new List<Member>();
        return new Writer().Int16(error).Int32(error == 0 ? group.Generation : -1).String(error == 0 ? group.Protocol : "")
              .String(error == 0 ? group.Leader : "").String(member?.Id ?? "")
              .Array(members, (w, m) => w.String(m.Id).Bytes(m.Protocols.First(p => p.Name == group.Protocol).Metadata))
              .ToArray();
    }

    private static byte[] SyncResponse(short error, byte[]? assignment) => new Writer().Int16(error).Bytes(assignment ?? Array.Empty<byte>()).ToArray();

    private sealed class Group(string id)
    {
        public string Id { get; } = id;
        public string State { get; set; } = Empty;
        public int Generation { get; set; }
        public string? Leader { get; set; }
        public string Protocol { get; set; } = "";
        public string ProtocolType { get; set; } = "";
        public DateTime RebalanceStarted { get; set; }
        public List<Member> Members { get; } = new();
        /// <summary>
        /// Committed offsets are kept for as long as the process runs, unlike Kafka, which drops
        /// them after offsets.retention.minutes.
        /// </summary>
        public Dictionary<(string Topic, int Partition), long> Offsets { get; } = new();
    }

    private sealed class Member(string id, string clientId, string host)
    {
        public string Id { get; } = id;
        public string ClientId { get; } = clientId;
        public string Host { get; } = host;
        public int SessionTimeoutMs { get; set; }
        public int RebalanceTimeoutMs { get; set; }
        public List<(string Name, byte[] Metadata)> Protocols { get; set; } = new();
        public byte[] Assignment { get; set; } = Array.Empty<byte>();
        public DateTime LastSeen { get; set; }

        // Set while the member's JoinGroup or SyncGroup is held.
        public TaskCompletionSource<byte[]>? Join { get; set; }
        public TaskCompletionSource<byte[]>? Sync { get; set; }
    }
}
