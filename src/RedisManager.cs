/*
 * Reads and rotates Azure Cache for Redis access keys. The management API returns bare keys, not
 * connection strings, so both paths then load the cache instance to build a
 * "host:port,password=...,ssl=...,abortConnect=False" string. Each string-token method builds a
 * RedisManagementClient and delegates to an overload that takes the client interface. The tags
 * supply the subscription, resource group, cache name, key choice and an optional ssl flag.
 */
using System;
using Microsoft.Azure.Management.Redis;
using Microsoft.Azure.Management.Redis.Models;
using Microsoft.Rest;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalanche.Common;

namespace Avalanche.SecretsManager.Core
{
    internal class RedisManager : IResourceManager
    {
        IDictionary<string, string> _tags;
        CancellationToken _cancellationToken;

        public RedisManager(IDictionary<string, string> tags, CancellationToken cancellationToken)
        {
            Requires.NotNull(nameof(tags), tags);
            Requires.NotNull(nameof(cancellationToken), cancellationToken);
            _tags = tags;
            _cancellationToken = cancellationToken;
        }

        public async Task<string> RegenerateConnectionStringAsync(string authToken)
        {
            var redisManagementClient = InitializeClient(authToken);
            var response = await RegenerateConnectionStringAsync(redisManagementClient);
            return response;
        }

        public async Task<string> RegenerateConnectionStringAsync(IRedisManagementClient redisManagementClient)
        {
            // A secondaryKey tag passing the EqualsIgnoreCase test against "Primary" regenerates
            // the primary key; any other value regenerates the secondary.
            var regenerateKeyParam =
                new RedisRegenerateKeyParameters(
                    "Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey])
                        ? RedisKeyType.Primary
                        : RedisKeyType.Secondary);

            var response = await redisManagementClient.Redis.RegenerateKeyAsync(_tags[TagKeys.resourceGroup],
                 _tags[TagKeys.resourceName], regenerateKeyParam, _cancellationToken);

            // The regenerate response carries both keys, so the one matching the key type just
            // rotated is picked.
            var regeneratedKey = "Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey])
                ? response.PrimaryKey
                : response.SecondaryKey;

            // Building the string costs one more remote call, GetAsync, to learn the host name and
            // ports.
            var connectionString = await CreateConnectionString(redisManagementClient, regeneratedKey);
            return connectionString;
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, string authToken)
        {
            var redisManagementClient = InitializeClient(authToken);
            var response = await GetFormattedConnectionStringAsync(keyType, redisManagementClient);
            return response;
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, IRedisManagementClient redisManagementClient)
        {
            // Both branches below overwrite this initial empty value.
            string result = string.Empty;

            var response = await redisManagementClient.Redis.ListKeysAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName], _cancellationToken);

            if (keyType == AccessKeyType.Primary)
            {
                result = response.PrimaryKey;
            }
            else
            {
                result = response.SecondaryKey;
            }
            var connectionString = await CreateConnectionString(redisManagementClient, result);
            return connectionString;
        }

        private RedisManagementClient InitializeClient(string authToken)
        {     
            var tokenCredentials = new TokenCredentials(authToken);
            var client = new RedisManagementClient(tokenCredentials);
            client.SubscriptionId = _tags[TagKeys.subscriptionId];
            return client;
        }

     
        /// <summary>
        /// Combines the instance's host and port with the given key. The ssl tag is optional and
        /// read with TryGetValue, so its absence does not throw the way a missing required tag
        /// does.
        /// </summary>
        private async Task<string> CreateConnectionString(IRedisManagementClient redisManagementClient,string key)
        {
            string connectionString = "";

            var instance = await redisManagementClient.Redis.GetAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName],_cancellationToken);

            string enableSsl;
            // Only an ssl tag passing the EqualsIgnoreCase test against "false" selects the plain
            // Port; a missing tag or any other value uses SslPort. For example, with HostName "h",
            // SslPort 6380 and key "k", the result is
            // "h:6380,password=k,ssl=True,abortConnect=False".
            if(_tags.TryGetValue("ssl", out enableSsl) && "false".EqualsIgnoreCase(enableSsl))
            {
                connectionString = instance.HostName + ':' + instance.Port + ",password=" + key + ",ssl=False,abortConnect=False";
            }
            else
            {
                 connectionString = instance.HostName + ':' + instance.SslPort + ",password=" + key + ",ssl=True,abortConnect=False";
            }

            return connectionString;
        }
    }
}
