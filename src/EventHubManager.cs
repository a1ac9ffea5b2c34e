/*
 * Reads and rotates the keys of one authorization rule on an event hub through
 * EventHubManagementClient. Each string-token method builds a client and delegates to an overload
 * that takes the client. The resourceName tag holds both the namespace and the hub name, split on
 * '/'. The constructor's cancellation token is passed to every call.
 */
using System;
using System.Collections.Generic;
using Microsoft.Azure.Management.EventHub;
using Microsoft.Azure.Management.EventHub.Models;
using Microsoft.Rest;
using System.Threading;
using System.Threading.Tasks;
using Avalanche.Common;

namespace Avalanche.SecretsManager.Core
{
    internal class EventHubManager : IResourceManager
    {
        IDictionary<string, string> _tags;
        CancellationToken _cancellationToken;

        public EventHubManager(IDictionary<string, string> tags, CancellationToken cancellationToken)
        {
            Requires.NotNull(nameof(tags), tags);
            Requires.NotNull(nameof(cancellationToken), cancellationToken);
            _tags = tags;
            _cancellationToken = cancellationToken;
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, string authToken)
        {
            var eventHubManagementClient = InitializeClient(authToken);
            var response = await GetFormattedConnectionStringAsync(keyType, eventHubManagementClient);
            return response;
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, EventHubManagementClient eventHubManagementClient)
        {
            // resourceName must look like "ns1/hub1", which gives namespace "ns1" and hub "hub1".
            // Without a '/', the [1] index throws IndexOutOfRangeException, and any segments after
            // the second are ignored. authorizationRule names the rule on that hub.
            var rules = await eventHubManagementClient.EventHubs.ListKeysAsync(_tags[TagKeys.resourceGroup],
                _tags[TagKeys.resourceName].Split('/')[0], _tags[TagKeys.resourceName].Split('/')[1], _tags[TagKeys.authorizationRule], _cancellationToken);

            // Any keyType other than Primary returns the secondary connection string.
            if (keyType == AccessKeyType.Primary)
            {
                return rules.PrimaryConnectionString;
            }
            else
            {
                return rules.SecondaryConnectionString;
            }
        }

        public async Task<string> RegenerateConnectionStringAsync(string authToken)
        {
            var eventHubManagementClient = InitializeClient(authToken);
            var response = await RegenerateConnectionStringAsync(eventHubManagementClient);
            return response;
        }

        public async Task<string> RegenerateConnectionStringAsync(EventHubManagementClient eventHubManagementClient)
        {
            // The key type follows the secondaryKey tag: a value passing the EqualsIgnoreCase test
            // against "Primary" rotates PrimaryKey, and anything else rotates SecondaryKey.
            var parameters = new RegenerateAccessKeyParameters("Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey]) ? KeyType.PrimaryKey : KeyType.SecondaryKey);
            // Namespace and hub name both come from resourceName, as when reading the keys.
            var rules = await eventHubManagementClient.EventHubs.RegenerateKeysAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName].Split('/')[0],
                _tags[TagKeys.resourceName].Split('/')[1], _tags[TagKeys.authorizationRule], parameters.KeyType, parameters.Key, _cancellationToken);
            // The response holds both connection strings; the one for the key just rotated is
            // returned.
            return "Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey]) ? rules.PrimaryConnectionString : rules.SecondaryConnectionString;
        }

        private EventHubManagementClient InitializeClient(string authToken)
        {
            var tokenCredentials = new TokenCredentials(authToken);
            var client = new EventHubManagementClient(tokenCredentials);
            // SubscriptionId is taken from the tags and must be set before any operation is
            // called.
            client.SubscriptionId = _tags[TagKeys.subscriptionId];
            return client;
        }
    }
}
