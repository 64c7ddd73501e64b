/*
 * Wraps a Confluent.Kafka admin client for topic configuration, partition counts, cluster
 * metadata, consumer groups and topic creation and deletion. The constructor builds one admin
 * client from the caller's optional config pairs, passed through the base class's FillInConfig.
 * Every method uses that client and the base Logger. SetTopicConfig first calls GetTopicConfig and
 * then writes the full entry set back with one entry replaced, because the non-incremental
 * AlterConfigs request replaces a topic's whole configuration. Metadata and group listings are
 * mapped into DTOs so callers never see Confluent types.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Weltetor.Wildcat.Kafka.Dtos;
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using Serilog;

namespace Weltetor.Wildcat.Kafka.Clients
{
    public class Admin : Client
    {
        private readonly IAdminClient _adminClient;

        public Admin(IKafkaClientSettings kafkaClientSettings, ILogger logger) : base(logger)
        {
            // With no Configs the admin config starts empty; otherwise it starts from the caller's
            // key/value pairs, before FillInConfig is applied.
            var config = kafkaClientSettings.Configs == null ? new AdminClientConfig() : new AdminClientConfig(kafkaClientSettings.Configs);
            _adminClient = new AdminClientBuilder(FillInConfig(config, kafkaClientSettings)).Build();
        }

        public async Task<Dictionary<string, string>> GetTopicConfig(string topic)
        {
            var topicConfig = new ConfigResource
            {
                Name = topic,
                Type = ResourceType.Topic
            };

            // Only one topic resource is requested, so the response describes at most that topic.
            var response = await _adminClient.DescribeConfigsAsync(new[] { topicConfig }, new DescribeConfigsOptions
            {
                RequestTimeout = System.TimeSpan.FromSeconds(20)
            });

            if (response == null || response.Count == 0)
            {
                // An empty or missing response gives an empty dictionary, never null.
                return new Dictionary<string, string>(0);
            }

            var topicConfigResults = new Dictionary<string, string>(0);

            // Entries is keyed by config name within a resource, so Add sees each name once for
            // the single requested topic.
            foreach (var data in response.SelectMany(i => i.Entries))
            {
                topicConfigResults.Add(data.Value.Name, data.Value.Value);
            }

            return topicConfigResults;
        }

        public async Task SetTopicConfig(string topic, string config, string value)
        {
            var existingConfigs = await GetTopicConfig(topic);
            var configs = new Dictionary<ConfigResource, List<ConfigEntry>>(1);

            // Capacity leaves room for every existing entry plus the one being set.
            var newConfigs = new List<ConfigEntry>(existingConfigs.Count + 1);
            configs.Add(new ConfigResource { Name = topic, Type = ResourceType.Topic }, newConfigs);

            foreach (var existingConfig in existingConfigs)
            {
                newConfigs.Add(new ConfigEntry { Name = existingConfig.Key, Value = existingConfig.Value });
            }

            // Names match without regard to case, so setting "Retention.MS" removes an existing
            // "retention.ms" entry, and the new entry keeps the caller's spelling.
            var existing = newConfigs.FirstOrDefault(i => string.Equals(i.Name, config, System.StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                newConfigs.Remove(existing);
            }

            // The new value is added last, so the list holds one entry for this name.
            newConfigs.Add(new ConfigEntry { Name = config, Value = value });

            Logger.Information("Updating topic: {Name} setting config {ConfigName} = {Value}", topic, config, value);

            // ValidateOnly is false, so the broker applies the change rather than only checking
            // it.
            await _adminClient.AlterConfigsAsync(configs, new AlterConfigsOptions
            {
                RequestTimeout = System.TimeSpan.FromSeconds(20),
                ValidateOnly = false
            });
        }

        public async Task<IMetaData> GetMetadata()
        {
            // GetMetadata blocks the calling thread for up to 20 seconds; Task.FromResult below
            // only wraps the finished result.
            var result = _adminClient.GetMetadata(System.TimeSpan.FromSeconds(20));

            if (result == null)
            {
                return null;
            }

            return await Task.FromResult(new Dtos.MetaData(result));
        }

        public Task SetPartitions(string topic, int partitions)
        {
            // IncreaseTo is the new total partition count, not an increment, and a null
            // ReplicaAssignments leaves replica placement to the cluster.
            var partitionSpec = new PartitionsSpecification
            {
                IncreaseTo = partitions,
                ReplicaAssignments = null,
                Topic = topic
            };

            Logger.Information("Updating topic: {Name} setting partitions: {Value}", topic, partitions);

            // The task is returned without awaiting, so any failure surfaces only when the caller
            // awaits it.
            return _adminClient.CreatePartitionsAsync(new[] { partitionSpec }, new CreatePartitionsOptions
            {
                OperationTimeout = System.TimeSpan.FromSeconds(20),
                RequestTimeout = System.TimeSpan.FromSeconds(20),
                ValidateOnly = false
            });
        }

        public async Task<IReadOnlyCollection<IGroupData>> GetGroupData()
        {
            // ListGroups is synchronous and blocks for up to the 20-second timeout.
            var results = _adminClient.ListGroups(System.TimeSpan.FromSeconds(20));

            if (results == null)
            {
                return null;
            }

            // The groups are copied into a list before return, so the result does not depend on
            // the Confluent list.
            return await Task.FromResult(results.Select(i => new GroupData(i)).ToList());
        }

        public async Task CreateTopic(string name, int partitions, Dictionary<string, string> config)
        {
            var topicSpec = new TopicSpecification { Name = name, NumPartitions = partitions, Configs = config };
            Logger.Information("Creating topic {Name} with {Partitions} paritions", name, partitions);

            try
            {
                // No options are passed, so the client's default timeouts apply here.
                await _adminClient.CreateTopicsAsync(new[] { topicSpec });
            }
            catch (CreateTopicsException ex)
            {
                Logger.Error(ex, "Kafka CreateTopic");

                // Only a lone TopicAlreadyExists result is swallowed, so creating an existing
                // topic succeeds silently after the error is logged; any other outcome is
                // rethrown.
                if (ex.Results != null && ex.Results.Count == 1 && ex.Results.First().Error.Code == ErrorCode.TopicAlreadyExists)
                {
                    return;
                }

                throw;
            }
        }

        public async Task DeleteTopic(IEnumerable<string> topics, System.TimeSpan? requestTimeout, System.TimeSpan? operationTimeout)
        {
            // Null timeouts leave the client's own defaults in place.
            var options = new DeleteTopicsOptions { OperationTimeout = operationTimeout, RequestTimeout = requestTimeout };

            try
            {
                await _adminClient.DeleteTopicsAsync(topics, options);
                // The names are logged only after the delete has completed without an exception.
                Logger.Information("Deleted topic(s): {Name}", string.Join(" ", topics));
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, "Kafka DeleteTopic");
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The admin client is disposed before the base class runs its own disposal.
            _adminClient?.Dispose();
            base.Dispose(disposing);
        }
    }
}
