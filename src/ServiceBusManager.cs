/*
 * Reads and rotates the keys of a Service Bus namespace authorization rule. Each string-token
 * method builds a ServiceBusManagementClient and delegates to an overload that takes the client.
 * Here resourceName is the namespace name and is not split. The constructor's cancellation token
 * is passed to every call.
 */
using System;
using System.Collections.Generic;
using Microsoft.Rest;
using System.Threading;
using System.Threading.Tasks;
using Avalanche.Common;
using Microsoft.Azure.Management.ServiceBus;
using Microsoft.Azure.Management.ServiceBus.Models;

namespace Avalanche.SecretsManager.Core
{
    internal class ServiceBusManager : IResourceManager
    {
        IDictionary<string, string> _tags;
        CancellationToken _cancellationToken;

        public ServiceBusManager(IDictionary<string, string> tags, CancellationToken cancellationToken)
        {
            Requires.NotNull(nameof(tags), tags);
            Requires.NotNull(nameof(cancellationToken), cancellationToken);
            _tags = tags;
            _cancellationToken = cancellationToken;
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, string authToken)
        {
            var serviceBusManagementClient = InitializeClient(authToken);
            var response = await GetFormattedConnectionStringAsync(keyType, serviceBusManagementClient);
            return response;
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, ServiceBusManagementClient serviceBusManagementClient)
        {
            // The keys of the rule named by authorizationRule are read at namespace level; any
            // keyType other than Primary returns the secondary string.
            var rules = await serviceBusManagementClient.Namespaces.ListKeysAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName], _tags[TagKeys.authorizationRule], _cancellationToken);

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
            var serviceBusManagementClient = InitializeClient(authToken);
            var response = await RegenerateConnectionStringAsync(serviceBusManagementClient);
            return response;
        }

        public async Task<string> RegenerateConnectionStringAsync(ServiceBusManagementClient serviceBusManagementClient)
        {
            // A secondaryKey tag passing the EqualsIgnoreCase test against "Primary" rotates
            // KeyType.PrimaryKey; any other value rotates SecondaryKey.
            var parameters = new RegenerateAccessKeyParameters("Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey]) ? KeyType.PrimaryKey : KeyType.SecondaryKey);
            var rules = await serviceBusManagementClient.Namespaces.RegenerateKeysAsync(
                _tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName], _tags[TagKeys.authorizationRule], parameters, _cancellationToken);
            // The response holds both connection strings; the one for the key just rotated is
            // returned.
            return "Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey]) ? rules.PrimaryConnectionString : rules.SecondaryConnectionString;
        }

        private ServiceBusManagementClient InitializeClient(string authToken)
        {
            var tokenCredentials = new TokenCredentials(authToken);
            var client = new ServiceBusManagementClient(tokenCredentials);
            // SubscriptionId is taken from the tags and must be set before any operation is
            // called.
            client.SubscriptionId = _tags[TagKeys.subscriptionId];
            return client;
        }
    }
}
